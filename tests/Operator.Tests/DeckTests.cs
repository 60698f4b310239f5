/*
 * Tests the cassette deck next to the ship's TV. It covers inserting a tape, playback on the TV
 * with its material and light, the pause and speed keys, stopping at the tape's end, the emissive
 * read-out and the volume knob, and moving the deck with the TV in build mode. LooseTape is shared
 * with FilesTests.
 */
using System.Linq;
using Example;
using Operator.Cassette;
using Operator.Recording;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Video;
using Xunit;

namespace Operator.Tests;

public class DeckTests
{
    // An ejected tape lying in the ship: its take in the lobby folder, the cassette item spawned and labelled by the host.
    internal static CassetteItem LooseTape(string id, double seconds)
    {
        // The take is written to the lobby folder first, so the metadata set next names a file
        // that exists. The cassette then gets the given id, that file name and the given duration,
        // and one frame lets the change apply.
        string name = TerminalTests.WriteTake(Recorder.GetLobbyOutputDirectory(), seconds);
        var tape = World.Spawn(World.FindItem("Cassette")).GetComponent<CassetteItem>();
        tape.ServerSetMetadata(id, name, "2026-01-01 10:00", (float)seconds, 9, string.Empty, false);
        World.Frames(1);
        return tape;
    }

    // The player picks that tape up and puts it in the deck's slot.
    private static CassetteItem Insert(string id, double seconds)
    {
        CassetteItem tape = LooseTape(id, seconds);
        // The tape must be in hand for a frame before the "insert" interaction.
        World.Player.GrabObject(tape);
        World.Frames(1);
        World.Interact("insert");
        return tape;
    }

    // The player looks at a part of the deck from a metre in front of it and turns the mouse wheel down a notch.
    private static void ScrollLookingAt(Transform part)
    {
        // Places the camera one metre along the parent's forward axis, facing back along it, so
        // the view looks straight at the part; -120 on the wheel is one notch down.
        World.Player.gameplayCamera.transform.SetPositionAndRotation(part.position + part.parent.forward, Quaternion.LookRotation(-part.parent.forward));
        InputHost.Scroll(new Vector2(0f, -120f));
        World.Frames(1);
    }

    // The first pixel of the progress bar along the bottom of the deck's 840x160 read-out (row 135 from the top).
    private const int ProgressBarStart = (160 - 1 - 135) * 840 + 20;

    private static VideoPlayer TvPlayer() => GameObject.Find("OperatorTelevisionPlayback").GetComponent<VideoPlayer>();

    [Fact]
    public void DeckPlaysAnInsertedTapeOnTheTvWithItsLightAndEjectsItBackAsAnItem()
    {
        Host.Fresh();
        CassetteItem tape = Insert("t21", 3);
        // Unity's == reports a destroyed object as null, so inserting removed the tape item.
        Assert.True(tape == null);
        World.Interact("TVPowerButton");
        World.Interact("startstop");
        World.Frames(10);
        Assert.True(TvPlayer().isPlaying);
        // During playback the TV's second material is a "(cassette)" one and the light uses the
        // backlight colour; stopping restores tvOnMaterial and white light.
        Assert.EndsWith("(cassette)", World.Tv.tvMesh.sharedMaterials[1].name);
        Assert.True(World.Tv.tvLight.enabled);
        Assert.Equal(Constants.Television.BacklightColor, World.Tv.tvLight.color);
        World.Interact("startstop");
        World.Frames(2);
        Assert.Same(World.Tv.tvOnMaterial, World.Tv.tvMesh.sharedMaterials[1]);
        Assert.Equal(Color.white, World.Tv.tvLight.color);
        World.Interact("insert");
        World.Frames(2);
        // Ejecting spawns exactly one cassette with the id and unloads the TV playback.
        Assert.Single(Object.FindObjectsOfType<CassetteItem>(), c => c.CassetteId == "t21");
        Assert.False(TelevisionPlayback.HasLoaded);
    }

    [Fact]
    public void DeckKeysPauseAndStepTheSpeedWithinItsDetentsAndTheTapesEndStopsIt()
    {
        Host.Fresh();
        Insert("t43", 1);
        World.Interact("TVPowerButton");
        World.Interact("startstop");
        World.Frames(5);
        World.Interact("pasres");
        // The position taken at the pause must not change over the next 20 frames.
        double at = TelevisionPlayback.Position;
        World.Frames(20);
        Assert.False(TvPlayer().isPlaying);
        Assert.Equal(at, TelevisionPlayback.Position);
        World.Interact("pasres");
        // One step up from 1 gives 1.5; three steps down from there end at 0.5.
        World.Interact("speedu");
        Assert.Equal(1.5f, TvPlayer().playbackSpeed);
        for (int i = 0; i < 3; i++) World.Interact("speedd");
        Assert.Equal(0.5f, TelevisionPlayback.CurrentSpeed);
        // These frames run past the end of the 1-second tape: the play request clears, but the
        // clip stays loaded.
        World.Frames(200);
        Assert.False(TelevisionPlayback.IsPlayRequested);
        Assert.True(TelevisionPlayback.HasLoaded);
    }

    [Fact]
    public void DeckDisplayIsDarkWithoutPowerShowsProgressWhilePlayingAndTheKnobTurnsTheVolume()
    {
        Host.Fresh();
        Insert("t65", 3);
        var deck = CassetteTakerManager.ActiveDeck.transform;
        var display = (Texture2D)deck.Find("display").GetComponent<MeshRenderer>().sharedMaterial.GetTexture("_EmissiveColorMap");
        // With the TV off, no pixel of the read-out has any red.
        Assert.DoesNotContain(display.GetPixels32(), p => p.r > 0);
        World.Interact("TVPowerButton");
        World.Interact("startstop");
        World.Frames(100);
        Assert.Equal(255, display.GetPixels32()[ProgressBarStart].r);
        // Scrolling over a speed key leaves the volume at 1, while one notch over the knob lowers
        // it to 0.9 and the audio source follows.
        ScrollLookingAt(deck.Find("speedu"));
        Assert.Equal(1f, TelevisionPlayback.LocalVolume);
        ScrollLookingAt(deck.Find("volume"));
        Assert.Equal(0.9f, TelevisionPlayback.LocalVolume, 3);
        Assert.Equal(0.9f, GameObject.Find("OperatorTelevisionPlaybackAudio").GetComponent<AudioSource>().volume, 3);
    }

    [Fact]
    public void BuildModeGhostShowsTheDeckWithTheTvAndTheDeckMovesWithIt()
    {
        Host.Fresh();
        Transform deck = GameObject.Find("CassetteTakerDeck").transform;
        Vector3 offset = deck.position - World.Tv.transform.position;
        // MoveTv returns the ghost objects and meshes shown. The deck ghost's renderer is off, the
        // TV lands at the ship-local point, and the deck keeps its offset from the TV.
        Assert.Equal("GhostObject (TelevisionMesh), DeckGhost (DeckGhostMesh)", World.MoveTv(new Vector3(-2f, 1f, 4f)));
        Assert.False(GameObject.Find("DeckGhost").GetComponent<MeshRenderer>().enabled);
        Assert.Equal(World.Ship.TransformPoint(new Vector3(-2f, 1f, 4f)), World.Tv.transform.position);
        Assert.Equal(offset, deck.position - World.Tv.transform.position);
    }
}
