/*
 * Checks three pure rules without running the game: which clip names pass as a bare file name that
 * is no device, which shell tier a cassette value falls in, and how a bounty breakdown string is
 * parsed into rows. Each test feeds fixed inputs and asserts exact results, with values placed on
 * both sides of every boundary.
 */
using Operator.Cassette;
using Operator.Recording;
using Xunit;

namespace Operator.Tests;

public class RulesTests
{
    [Fact]
    public void ClipNameAcceptsOnlyABareFileNameThatIsNoDevice()
    {
        Assert.True(ClipName.IsSafe("VideoCamera_2026-01-01_10-00-00_c0.mp4"));
        // The expected results show that a device name must match the whole stem: "console.mp4"
        // passes while "con.mp4" fails.
        Assert.True(ClipName.IsSafe("console.mp4"));
        // The bad names cover null, empty, dot names, either path separator, a drive prefix, a
        // control character and device names in either case.
        foreach (string? bad in new[] { null, "", ".", "..", "a/b.mp4", "a\\b.mp4", "C:x.mp4", "a\tb.mp4", "con.mp4", "COM1.mp4" })
            Assert.False(ClipName.IsSafe(bad), bad);
        Assert.True(ClipName.IsDeviceName("aux"));
        Assert.True(ClipName.IsDeviceName("lpt9"));
        // COM0 is expected not to count while COM1 does, so numbered ports start at 1.
        Assert.False(ClipName.IsDeviceName("COM0"));
        Assert.False(ClipName.IsDeviceName("CONSOLE"));
    }

    [Fact]
    public void CassetteTierStartsAtEachThreshold()
    {
        (int value, CassetteTier tier)[] steps =
        {
            (0, CassetteTier.Common), (29, CassetteTier.Common), (30, CassetteTier.Uncommon), (79, CassetteTier.Uncommon),
            (80, CassetteTier.Rare), (149, CassetteTier.Rare), (150, CassetteTier.Legendary), (249, CassetteTier.Legendary),
            (250, CassetteTier.Gold), (399, CassetteTier.Gold), (400, CassetteTier.Holo),
        };
        // Each pair sets the last value of a tier beside the first of the next, e.g. 29 stays
        // Common while 30 turns Uncommon, so an off-by-one at any threshold fails.
        foreach (var (value, tier) in steps)
            Assert.Equal(tier, CassetteShellColor.GetTier(value));
    }

    [Fact]
    public void BountyBreakdownParseKeepsOnlyTrustedFlagsClampsAndSkipsBadRows()
    {
        // Untrusted input turns flags 14 (2|4|8) into 10 (2|8), dropping bit 4, which the trusted
        // call below keeps.
        var row = Assert.Single(EnemyBountyTracker.Parse("e=Bunker Spider=9.25=14=1.25=0.75", trusted: false));
        Assert.Equal(("Bunker Spider", 9.25f, 2 | 8, 1.25f, 0.75f, false), (row.Name, row.Seconds, row.Flags, row.Danger, row.Frame, row.IsBody));
        Assert.Equal(2 | 4 | 8, EnemyBountyTracker.Parse("e=Bunker Spider=9.25=14=1.25=0.75", trusted: true)[0].Flags);

        // Rows are split on ';'. The "b=" row is expected clamped: seconds 99999 to 3600, danger 9
        // to 2 and frame 5 to 1. The junk row, the NaN seconds and the non-numeric flags field
        // each drop their row, leaving one.
        var body = Assert.Single(EnemyBountyTracker.Parse("b=Bob=99999=0=9=5;junk;e=X=NaN=0=1=0;e=Y=1=x=1=0", trusted: false));
        Assert.Equal(("Bob", true, 3600f, 2f, 1f), (body.Name, body.IsBody, body.Seconds, body.Danger, body.Frame));

        // Shorter five- and four-field rows still parse, and frame defaults to 1 in both.
        var legacy = Assert.Single(EnemyBountyTracker.Parse("e=Crawler=3=1=1", trusted: true));
        Assert.Equal((0, 1f), (legacy.Flags, legacy.Frame));
        var oldest = Assert.Single(EnemyBountyTracker.Parse("e=Crawler=3=3", trusted: true));
        Assert.Equal((2, 1f), (oldest.Flags, oldest.Frame));
        // A null string is expected to give an empty list rather than throw.
        Assert.Empty(EnemyBountyTracker.Parse(null!, trusted: true));
    }
}
