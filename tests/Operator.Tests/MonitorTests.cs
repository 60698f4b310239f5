/*
 * Checks the terminal's transfer command, which moves a playing tape onto the ship's map screen by
 * swapping in the recorder's screen material, lighting it and routing its sound through the ship
 * speaker. The tests also cover each way the screen is handed back.
 */
using Example;
using Operator.Cassette;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;
using Xunit;

namespace Operator.Tests;

public class MonitorTests
{
    /// <summary>
    /// Material slot 1 of the map screen mesh is the slot the transfer replaces, and these tests
    /// inspect it.
    /// </summary>
    private static Material Screen => World.MapScreen.mesh.sharedMaterials[1];

    [Fact]
    public void TransferMovesThePlayingTapeOntoTheShipMonitorWithItsLightAndTheSpeakerAndStopGivesItBack()
    {
        Host.Fresh();
        TerminalTests.SavedTape("m34", 3);
        // Kept to check that stopping restores this exact material object, not just one with the
        // same name.
        Material map = Screen;
        TerminalTests.Type("play m34", 5);
        Assert.Contains("TRANSFERRED TO SHIP MONITOR", TerminalTests.Type("transfer", 5));
        Assert.True(TerminalMonitorTransfer.IsActive);
        Assert.False(TerminalCassettePlayback.IsPlaying);
        Assert.Equal(ScreenMaterial.Name, Screen.name);
        Assert.True(GameObject.Find("OperatorScreenLight(Clone)").GetComponent<HDAdditionalLightData>().intensity > 0f);
        Assert.Same(World.Round.speakerAudioSource.transform, GameObject.Find("OperatorMonitorPlaybackAudio").transform.parent);
        TerminalTests.Type("stop", 3);
        Assert.False(TerminalMonitorTransfer.IsActive);
        Assert.Same(map, Screen);
        Assert.Null(GameObject.Find("OperatorScreenLight(Clone)"));
    }

    [Fact]
    public void MonitorTakesItsScreenBackWhenTheGameRedrawsItAndGivesItUpAtTheTapesEnd()
    {
        Host.Fresh();
        TerminalTests.SavedTape("m56", 1);
        TerminalTests.Type("play m56", 5);
        TerminalTests.Type("transfer", 2);
        // Imitates the game redrawing the screen by putting its off material back, and within 20
        // frames the transfer must take the slot back.
        World.MapScreen.mesh.sharedMaterials = new[] { World.MapScreen.mesh.sharedMaterials[0], World.MapScreen.offScreenMat };
        World.Frames(20);
        Assert.Equal(ScreenMaterial.Name, Screen.name);
        // The short tape runs out during these frames, and the transfer then gives the screen up.
        World.Frames(60);
        Assert.False(TerminalMonitorTransfer.IsActive);
        Assert.NotEqual(ScreenMaterial.Name, Screen.name);
    }

    [Fact]
    public void TransferNeedsAPlayingTapeAndANewPlayOrTheShipLeavingTakesTheTapeOffTheMonitor()
    {
        Host.Fresh();
        TerminalTests.SavedTape("m78", 20);
        Assert.Contains("NOTHING PLAYING TO TRANSFER", TerminalTests.Type("transfer", 2));
        Assert.False(TerminalMonitorTransfer.IsActive);
        TerminalTests.Type("play m78", 5);
        TerminalTests.Type("transfer", 2);
        // Playing again during a transfer takes the tape off the monitor and plays it on the
        // terminal instead.
        TerminalTests.Type("play m78", 5);
        Assert.False(TerminalMonitorTransfer.IsActive);
        Assert.True(TerminalCassettePlayback.IsPlaying);
        TerminalTests.Type("transfer", 2);
        World.Land("Experimentation");
        World.Leave();
        Assert.False(TerminalMonitorTransfer.IsActive);
    }
}
