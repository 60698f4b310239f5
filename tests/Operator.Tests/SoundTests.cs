/*
 * Checks what reaches a recorded tape's audio: game sounds by distance and underwater, another
 * player's voice by distance, and filtering on the holder's voice. StartRecording saves two config
 * values in a field and sets a plain mic and no overlay, and each test calls Restore in a finally
 * block to put them back. Loudness is read from AudioCapture.RecordedPeak01, which is zeroed
 * before a sound and read after a wait.
 */
using System;
using System.Linq;
using System.Reflection;
using Example;
using Operator.Recording;
using Operator.Recording.Voice;
using UnityEngine;
using Xunit;

namespace Operator.Tests;

public class SoundTests
{
    /// <summary>
    /// Holds the mic character and overlay style from before StartRecording, for Restore to put
    /// back.
    /// </summary>
    private (RecordedMicCharacter Mic, CameraOverlayStyle Overlay) _settings;

    // Records with a plain mic (no compressor) and no audio meter on the screen (the meter drains the peak).
    private VideoCameraItem StartRecording()
    {
        _settings = (VideoCameraConfig.MicCharacter.Value, VideoCameraConfig.Overlay.Value);
        VideoCameraConfig.MicCharacter.Value = RecordedMicCharacter.Off;
        VideoCameraConfig.Overlay.Value = CameraOverlayStyle.None;
        var camera = (VideoCameraItem)World.Spawn(World.FindItem("Camcorder"));
        World.Player.GrabObject(camera);
        World.Frames(1);
        World.Key("lmb");
        // Polls the log for up to 50 tenths of a second for the video pipe to open, then waits 0.2
        // s more before returning.
        for (int i = 0; i < 50 && !Host.Saw("opened its video pipe"); i++) World.Wait(0.1f);
        World.Wait(0.2f);
        return camera;
    }

    private void Restore()
    {
        VideoCameraConfig.MicCharacter.Value = _settings.Mic;
        VideoCameraConfig.Overlay.Value = _settings.Overlay;
    }

    // The loudest sample on the tape's game audio while a tenth of a second 3.1 kHz tone plays at a point.
    private static float PeakOnTape(Vector3 at)
    {
        // 4800 mono samples at 48000 Hz last 0.1 s. The amplitude of 0.5 keeps the 3100 Hz sine at
        // half scale.
        var clip = AudioClip.Create("Tone", 4800, 1, 48000, false);
        clip.SetData(Enumerable.Range(0, 4800).Select(i => 0.5f * MathF.Sin(2 * MathF.PI * 3100 * i / 48000f)).ToArray(), 0);
        var source = new GameObject("Speaker").AddComponent<AudioSource>();
        source.transform.position = at;
        // A spatial blend of 1 makes the source fully 3D, so its loudness depends on its distance
        // from the listener.
        source.spatialBlend = 1f;
        // The peak is zeroed just before playing, so the value read 0.3 s later reflects only this
        // tone. The later 0.2 s wait lets it die out before the next call.
        AudioCapture.RecordedPeak01 = 0f;
        source.PlayOneShot(clip);
        World.Wait(0.3f);
        float peak = AudioCapture.RecordedPeak01;
        UnityEngine.Object.Destroy(source.gameObject);
        World.Wait(0.2f);
        return peak;
    }

    [Fact]
    public void GameSoundsNearTheCameraReachTheTapeFadeWithDistanceAndGoDullUnderwater()
    {
        Host.Fresh();
        var water = new GameObject("Water");
        try
        {
            VideoCameraItem camera = StartRecording();
            Vector3 ahead = camera.transform.forward;
            // The tone plays 1 m, 5 m and 60 m ahead of the camera.
            float near = PeakOnTape(camera.transform.position + ahead);
            float mid = PeakOnTape(camera.transform.position + ahead * 5f);
            float far = PeakOnTape(camera.transform.position + ahead * 60f);
            Assert.True(near > 0.3f, $"near {near}");
            // mid must lie between far plus 0.03 and half of near, e.g. near 0.4 and far 0.02
            // allow 0.05 to 0.2.
            Assert.InRange(mid, far + 0.03f, near / 2f);
            Assert.True(far < 0.06f, $"far {far}");

            water.transform.position = camera.transform.position;
            // A 10 m trigger box marked as water is placed around the camera.
            water.AddComponent<QuicksandTrigger>().isWater = true;
            var volume = water.AddComponent<BoxCollider>();
            volume.isTrigger = true;
            volume.size = new Vector3(10f, 10f, 10f);
            // The camera looks for water every 5 s; look now.
            typeof(VideoCameraItem).GetField("_waterVolumesAt", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, -1f);
            World.Wait(0.5f);
            // Underwater, the near tone must fall below a quarter of its open-air peak.
            Assert.True(PeakOnTape(camera.transform.position + ahead) < near / 4f);
        }
        finally
        {
            UnityEngine.Object.Destroy(water);
            Restore();
        }
    }

    [Fact]
    public void AnotherPlayersVoiceReachesTheTapeNearTheCameraAndNotFromFarAway()
    {
        Host.Fresh();
        try
        {
            StartRecording();
            World.Speak(2f);
            // The 0.3 s wait lets the voice start before the peak is zeroed and measured over the
            // next 0.5 s.
            World.Wait(0.3f);
            AudioCapture.RecordedPeak01 = 0f;
            World.Wait(0.5f);
            float near = AudioCapture.RecordedPeak01;
            World.Speak(80f);
            World.Wait(0.3f);
            AudioCapture.RecordedPeak01 = 0f;
            World.Wait(0.5f);
            float far = AudioCapture.RecordedPeak01;
            Assert.True(near > 0.1f, $"near {near}");
            Assert.True(far < 0.01f, $"far {far}");
        }
        finally { Restore(); }
    }

    [Fact]
    public void HoldersVoiceOnTapeIsMuffledByAFleaAndUnderwater()
    {
        Host.Fresh();
        try
        {
            StartRecording();
            // Exactly one voice chain is expected, and the cutoff of its low-pass filter is what
            // measures the muffling.
            AudioLowPassFilter voice = UnityEngine.Object.FindObjectsOfType<VoiceChainController>().Single().GetComponent<AudioLowPassFilter>();
            var flea = (CentipedeAI)World.SpawnEnemy(World.FindEnemy("Centipede"));
            flea.ClingToPlayer(World.Player);
            World.Frames(60);
            // With the centipede clinging, the cutoff is expected between 490 and 600 Hz, and
            // above 15000 Hz once it lets go.
            Assert.InRange(voice.cutoffFrequency, 490f, 600f);
            flea.StopClingingToPlayer(false);
            World.Frames(60);
            Assert.True(voice.cutoffFrequency > 15000f);

            // Underwater is set up by raising the player's flag and giving the player a 4 m
            // trigger as its underwater collider.
            World.Player.isUnderwater = true;
            var water = World.Player.gameObject.AddComponent<BoxCollider>();
            water.isTrigger = true;
            water.size = new Vector3(4f, 4f, 4f);
            World.Player.underwaterCollider = water;
            World.Frames(60);
            Assert.InRange(voice.cutoffFrequency, 590f, 700f);
        }
        finally { Restore(); }
    }
}
