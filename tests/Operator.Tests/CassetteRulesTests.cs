/*
 * Checks cassette rules as plain arithmetic without a running game: cassette ids and match keys,
 * the playback clock, the client prepare round, and the letterbox and card layout maths.
 */
using Operator.Cassette;
using Xunit;

namespace Operator.Tests;

public class CassetteRulesTests
{
    [Fact]
    public void CassetteIdsAreStableLabelsAndMatchKeysIgnoreCaseAndPunctuation()
    {
        // The same file name always gives the same id: one of these letters followed by two or
        // three digits. Another name gives another id here.
        string id = CassetteIdGenerator.GenerateId("take-1");
        Assert.Equal(id, CassetteIdGenerator.GenerateId("take-1"));
        Assert.Matches("^[vdtcmrbknpsw][0-9]{2,3}$", id);
        Assert.NotEqual(id, CassetteIdGenerator.GenerateId("take-2"));
        // Match keys drop spaces and punctuation and lower the case, so " V-12!" becomes "v12";
        // null becomes the empty string.
        Assert.Equal("v12", CassetteIdGenerator.ToMatchKey(" V-12!"));
        Assert.Equal("", CassetteIdGenerator.ToMatchKey(null));
    }

    [Fact]
    public void PlaybackClockFreezesWhilePausedAndScalesBySpeed()
    {
        var clock = new PlaybackClock();
        Assert.Equal(0d, clock.Position(5d));
        // Trace: started at 10, the position at 12 is 2; paused at 12, it is still 2 at 20;
        // resumed at 20, it gains 1 by 21 at speed 1 and 2 by 22 at speed 2, giving 5.
        clock.Start(10d);
        Assert.Equal(2d, clock.Position(12d), 6);
        clock.Pause(12d);
        Assert.True(clock.IsPaused);
        Assert.Equal(2d, clock.Position(20d), 6);
        clock.Resume(20d);
        clock.SetSpeed(2f, 21d);
        Assert.Equal(5d, clock.Position(22d), 6);
        // A speed of 100 is clamped to 10, seeking to -1 leaves the position at 5, and a NaN speed
        // in Restore becomes 1.
        clock.SetSpeed(100f, 22d);
        Assert.Equal(10f, clock.Speed);
        clock.Seek(-1d, 22d);
        Assert.Equal(5d, clock.Position(22d), 6);
        clock.Restore(3d, 0d, float.NaN, paused: false);
        Assert.Equal(1f, clock.Speed);
        clock.Stop();
        Assert.Equal(0d, clock.Position(30d));
    }

    [Fact]
    public void PrepareRoundDropsStaleReportsAndCountsOnlyConnectedRequiredClients()
    {
        var round = new PrepareRound();
        round.Begin("a.mp4", new ulong[] { 0, 1, 2 });
        // A report naming another file is ignored. CountWaiting counts only clients that are both
        // required and connected, so for 0, 1 and 5 it finds only client 1 waiting. IsNewWaiting
        // is true only the first time.
        round.MarkReady(1, "old.mp4");
        Assert.False(round.IsReady(1));
        round.MarkReady(0, "a.mp4");
        Assert.Equal(1, round.CountWaiting(new ulong[] { 0, 1, 5 }));
        Assert.True(round.IsNewWaiting(2));
        Assert.False(round.IsNewWaiting(2));
        round.GiveUpPending(new ulong[] { 1 });
        Assert.Equal(1, round.CountWaiting(new ulong[] { 0, 1, 2 }));
        PrepareOutcome outcome = round.Finish();
        Assert.Equal("a.mp4", outcome.FileName);
        Assert.False(round.IsActive);
        // After Finish the round is inactive, and later reports no longer mark anyone ready.
        round.MarkReady(2, "a.mp4");
        Assert.False(round.IsReady(2));
    }

    [Fact]
    public void LetterboxKeepsAspectAndEvenSizesAndCardIsCentred()
    {
        // Fit scales 200x100 into a 100x100 box to 100x50, and a zero source falls back to the
        // box. PickSize shrinks to the bound, keeps the source when the bound is larger, and gives
        // the fallback size for a zero source.
        Assert.Equal((100f, 50f), Letterbox.Fit(200f, 100f, 100f, 100f));
        Assert.Equal((30f, 40f), Letterbox.Fit(0f, 1f, 30f, 40f));
        Assert.Equal((320, 180), Letterbox.PickSize(640, 360, 320, 320, 1, 1));
        Assert.Equal((640, 360), Letterbox.PickSize(640, 360, 1920, 1080, 1, 1));
        Assert.Equal((8, 6), Letterbox.PickSize(0, 360, 1, 1, 8, 6));

        string[] lines = { "ab", "abcd" };
        int scale = CardLayout.FitScale(lines, 230, 1000, 1f, 1f);
        Assert.Equal(10, scale);
        Assert.Equal(1, CardLayout.FitScale(new[] { "" }, 10, 10, 1f, 1f));
        // The line "abcd" is 23 units wide at scale 1 here, so its x is (100 - 23) / 2.
        var (x, y) = CardLayout.LineOrigin("abcd", 1, 2, 1f, 100f, 100f);
        Assert.Equal((100f - 23f) / 2f, x);
        Assert.Equal(42f + 8f, y);
    }
}
