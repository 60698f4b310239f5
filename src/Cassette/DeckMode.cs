namespace Operator.Cassette
{
    /// <summary>
    /// What the deck's display shows. NoTape is the default mode, which shows the clock.
    /// </summary>
    internal enum DeckMode
    {
        NoTape,
        NoPower,
        Advancing,
        Stopped,
        Paused,
        Playing
    }
}
