/*
 * Runs a live host game through the World and Host helpers to check the camcorder in hand. Its
 * feed camera must render into the texture the screen material shows, its battery must drain,
 * holding R must narrow the field of view, and F and T must set two networked flags. The static
 * helpers here reach private fields by reflection and poll in real time, and other test classes
 * import them with using static.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Example;
using Operator.Cassette;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace Operator.Tests;

public class CamcorderTests
{
    /// <summary>
    /// Reads a private instance field by name; a renamed field makes GetField return null, and the
    /// dereference then throws, so the test fails at once rather than reading a wrong value.
    /// </summary>
    internal static T Field<T>(VideoCameraItem cam, string name) =>
        (T)typeof(VideoCameraItem).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(cam)!;

    internal static bool Var(VideoCameraItem cam, string name) => Field<NetworkVariable<bool>>(cam, name).Value;

    // A camcorder spawned in front of the player, landed, and taken in hand.
    internal static VideoCameraItem InHand()
    {
        var cam = (VideoCameraItem)World.Spawn(World.FindItem("Camcorder"));
        World.Frames(60);
        World.Grab("Camcorder");
        return cam;
    }

    // Runs frames in real time until done, at most the given seconds.
    internal static bool Until(Func<bool> done, float seconds)
    {
        // Uses a real-time Stopwatch rather than a frame count, so the bound holds however long
        // frames take. The final call to done counts a condition met during the last wait; with 5
        // seconds and 0.05 s waits that is about 100 polls.
        var clock = Stopwatch.StartNew();
        while (!done() && clock.Elapsed.TotalSeconds < seconds) World.Wait(0.05f);
        return done();
    }

    internal static CassetteItem? Tape(string file) =>
        UnityEngine.Object.FindObjectsOfType<CassetteItem>().FirstOrDefault(c => c.FileName == file);

    [Fact]
    public void CamcorderInHandShowsItsLiveFeedAndZoomsFlipsAndSwitchesNightVision()
    {
        Host.Fresh();
        var cam = InHand();
        int renders = 0;
        // Counts only cameras parented under this camcorder, so other cameras in the scene can't
        // make renders positive; the handler is unsubscribed once the 60 frames have run.
        Action<ScriptableRenderContext, Camera> count = (_, c) => { if (c.GetComponentInParent<VideoCameraItem>() == cam) renders++; };
        RenderPipelineManager.beginCameraRendering += count;
        World.Frames(60);
        RenderPipelineManager.beginCameraRendering -= count;
        var feed = Field<Camera>(cam, "_camera");
        Assert.True(renders > 0);
        Assert.Same(feed.targetTexture, Field<Material>(cam, "_screenMaterial").mainTexture);
        Assert.True(Host.Saw("Start Recording : [LMB]"));
        Assert.True(cam.insertedBattery.charge < 1f);

        World.Hold("r");
        World.Frames(20);
        World.Release("r");
        Assert.True(feed.fieldOfView < 60f);
        World.Key("f");
        World.Key("t");
        Assert.True(Var(cam, "_cameraMode"));
        Assert.True(Var(cam, "_nightVisionOn"));
    }
}
