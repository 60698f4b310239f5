using Example;
using Operator.Cassette;
using Operator.Recording;
using Xunit;
using static Operator.Tests.CamcorderTests;

namespace Operator.Tests;

public class BountyTests
{
    // Films a bracken standing in front of the player for the given game seconds (on the moon, or in orbit when
    // null), ejects the take and returns its cassette.
    static CassetteItem Film(string? moon, float seconds)
    {
        Host.Fresh();
        if (moon != null) World.Land(moon);
        var cam = InHand();
        World.SpawnEnemy(World.FindEnemy("bracken"));
        World.Key("lmb");
        // At 60 frames per game second, 3 seconds runs 180 frames and 1 second runs 60.
        World.Frames((int)(seconds * 60));
        // The file name is read before ejecting because the cassette is found by it afterwards.
        string file = Field<Recorder>(cam, "_recorder").OutputFileName;
        World.Key("x");
        // The cassette appears some frames after x, so this waits up to 5 real seconds for it.
        Assert.True(Until(() => Tape(file) != null, 5f));
        return Tape(file)!;
    }

    [Fact]
    public void FilmingAnEnemyLongEnoughRaisesTheTapeValue()
    {
        CassetteItem tape = Film("Experimentation", 3f);
        Assert.True(tape.scrapValue > VideoCameraConfig.FlatBaseValue.Value);
        // The bounty breakdown is expected to open with the filmed enemy's entry.
        Assert.StartsWith("e=Flowerman=", tape.BreakdownRaw);
    }

    [Fact]
    public void AGlimpsePaysOnlyTheBaseAndFootageIsWorthlessOnTheCompanyMoonAndInOrbit()
    {
        int glimpse = Film("Experimentation", 1f).scrapValue;
        // A one-second glimpse is expected to pay exactly the base, with no bounty added.
        Assert.Equal(VideoCameraConfig.FlatBaseValue.Value, glimpse);
        // Footage filmed on Gordion or in orbit is worth 1 however long it runs.
        Assert.Equal(1, Film("Gordion", 3f).scrapValue);
        Assert.Equal(1, Film(null, 3f).scrapValue);
    }
}
