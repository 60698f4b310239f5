namespace Operator.Cassette;

// A cassette's rarity by its value, lowest first; the shell's colour band is picked by its number.
internal enum CassetteTier
{
    Common,
    Uncommon,
    Rare,
    Legendary,
    Gold,
    /// <summary>
    /// SetBand's texture holds eight bands, so at most eight tiers fit.
    /// </summary>
    Holo
}
