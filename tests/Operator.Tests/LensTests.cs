/*
 * Puts a held camcorder through damage, a new quota, a fall and an orbit, reading the front lens
 * crack stage from the camera's private network variable after each step.
 */
using System.Reflection;
using Example;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace Operator.Tests;

public class LensTests
{
    private static int Cracks(VideoCameraItem camera) =>
        ((NetworkVariable<int>)typeof(VideoCameraItem).GetField("_crackStageFront", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(camera)!).Value;

    private static AudioSource CrackSound(VideoCameraItem camera) =>
        (AudioSource)typeof(VideoCameraItem).GetField("_crackAudioSource", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(camera)!;

    [Fact]
    public void HitsAndFallsCrackTheLensWithASoundAndItIsRepairedEachQuotaOrOrbit()
    {
        Host.Fresh();
        World.Land("Experimentation");
        var camera = (VideoCameraItem)World.Spawn(World.FindItem("Camcorder"));
        World.Player.GrabObject(camera);
        World.Frames(1);
        // Damage one point below the configured threshold must leave the lens whole, while damage
        // at the threshold cracks it once and plays the crack sound.
        World.Damage(VideoCameraConfig.CrackDamageThreshold.Value - 1);
        Assert.Equal(0, Cracks(camera));
        World.Damage(VideoCameraConfig.CrackDamageThreshold.Value);
        Assert.Equal(1, Cracks(camera));
        Assert.True(CrackSound(camera).isPlaying);
        World.NewQuota();
        Assert.Equal(0, Cracks(camera));

        // Raising the player six units and dropping the camera makes it fall, and sixty frames
        // give it time to land and crack.
        World.Player.transform.position += Vector3.up * 6f;
        World.Frames(1);
        World.Drop();
        World.Frames(60);
        Assert.Equal(1, Cracks(camera));
        LensRepair before = VideoCameraConfig.LensRepair.Value;
        // The repair mode is config shared by the whole process, so the finally restores it for
        // later tests.
        try
        {
            VideoCameraConfig.LensRepair.Value = LensRepair.EachOrbit;
            World.Leave();
            Assert.Equal(0, Cracks(camera));
        }
        finally { VideoCameraConfig.LensRepair.Value = before; }
    }
}
