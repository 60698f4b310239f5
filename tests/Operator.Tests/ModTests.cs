using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Example;
using LethalConfig;
using Operator.Cassette;
using Xunit;

namespace Operator.Tests;

// The other mods are installed at boot and this process's world has LethalConfig alone (Host), so the mod tests run the
// example with every mod in a child process, once: one player's script, and each test checks its mod's part of what was
// printed (with the levels of a take measured on the tape). Mirage with its mimicry muted runs in a child of its own.
public class ModTests
{
    private static readonly string[] Mods =
    {
        "GeneralImprovements", "OpenBodyCams", "SelfSortingStorage", "LethalSponge", "MoreShipUpgrades", "Mirage",
        "loaforcsSoundAPI", "JLL", "CullFactory", "BetterScanVision", "LethalConfig",
    };

    /// <summary>
    /// Runs the child on first use only, so every test reads the same output; a failed run is
    /// cached by Lazy and fails them all.
    /// </summary>
    private static readonly Lazy<List<string>> Printed = new(RunWithEveryMod);

    [Fact]
    public void SelfSortingStorageKeepsTheTakeOfACamcorderStoredWhileRecording()
    {
        List<string> after = After("interacted with SmartCupboardTake");
        Assert.Contains(after, line => line.Contains("Resume Recording : [LMB]"));
        Assert.Contains(after, line => line.Contains("Terminal: 'play "));
        // Searched across the whole run: no take may be dropped at any point.
        Assert.DoesNotContain(Printed.Value, line => line.Contains("Dropped a finished take"));
    }

    [Fact]
    public void GeneralImprovementsMonitorShowsTheTransferredTapeAndGetsItsOwnPictureBack()
    {
        Assert.Contains("TRANSFERRED TO SHIP MONITOR.", Printed.Value);
        // The script reads the monitors twice: once during the transfer, then again after stop.
        Assert.Equal(new[] { "monitor 4: OperatorMonitorVideo (OperatorMonitorRT)", "monitor 4: GIMonitor4" }, Lines("monitor 4:"));
        Assert.Equal(new[] { "map screen: MapScreenOn", "map screen: MapScreenOn" }, Lines("map screen:"));
    }

    [Fact]
    public void OpenBodyCamsScreenSharesTheTapeUnderItsGuardAndGetsItsCameraBack()
    {
        Assert.Contains(Printed.Value, line => line.EndsWith("Patched OpenBodyCams."));
        Assert.Equal(new[] { "monitor 2 (body cam): BodyCamMonitorOn (OperatorMonitorRT)", "monitor 2 (body cam): BodyCamMonitorOn (BodyCamTexture)" },
            Lines("monitor 2 (body cam):"));
    }

    [Fact]
    public void LethalConfigMenuListsTheSettingsOfEachKind()
    {
        List<string> menu = Lines("  [");
        Assert.Contains("  [1. General] StoreCost: IntSliderConfigItem", menu);
        Assert.Contains("  [5. Recording] FfmpegExePath: TextInputFieldConfigItem", menu);
        Assert.Contains("  [5. Recording] Enabled: BoolCheckBoxConfigItem", menu);
        Assert.Contains("  [5. Recording] Resolution: EnumDropDownConfigItem`1", menu);
    }

    [Fact]
    public void MiragesMimicVoiceReachesTheTapeUnlessVoiceMimicryIsMuted()
    {
        // The 1 kHz tone must be between -45 and 0 dB with mimicry on, and below -60 dB when
        // muted, in a child with Mirage alone.
        Assert.InRange(Level(Printed.Value, 1000), -45, 0);
        using var muted = new Child(true, "Mirage");
        muted.Type("buy camcorder", "grab camcorder");
        muted.Until("Using FFmpeg");
        muted.Type("land Vow", "enter");
        muted.FilmThumper();
        Assert.True(Level(muted.Quit(), 1000) < -60);
    }

    [Fact]
    public void SoundApisPackReachesTheTapeInPlaceOfTheThumpersHum()
    {
        Assert.InRange(Level(Printed.Value, 2500), -45, 0);
        Assert.True(Level(Printed.Value, 220) < -55);
    }

    [Fact]
    public void LethalSpongeSimplifiesOtherItemsButNotTheCamcorder()
    {
        Assert.Contains(Printed.Value, line => line.EndsWith("Decimated BoomboxMesh of BoomboxItem(Clone): 4 to 2 vertices"));
        Assert.DoesNotContain(Printed.Value, line => line.Contains("Decimated CameraBodyMesh"));
    }

    [Fact]
    public void LithiumBatteriesMakeTheCamcordersBatteryDrainSlower()
    {
        Assert.Contains("Lithium Batteries upgraded to level 1.", Printed.Value);
        // Three readings: at start, after 600 frames, and 600 frames after the upgrade. The result
        // is drain after over drain before; e.g. 100 → 90 → 82 gives 8/10 = 0.8.
        float[] battery = Lines("battery of the Camcorder: ").Select(line => float.Parse(line.Split(": ")[1].TrimEnd('%'), CultureInfo.InvariantCulture)).ToArray();
        Assert.Equal(3, battery.Length);
        Assert.InRange((battery[1] - battery[2]) / (battery[0] - battery[1]), 0.75f, 0.85f);
    }

    [Fact]
    public void CullFactoryBetterScanVisionAndJllTreatTheCamcordersCameraForItsFeed()
    {
        List<string> inside = After("inside the facility");
        Assert.Contains("camera MainCamera: scan light dimmer 1.0, rain cloud 1.6 m away, 3 of 4 tiles on", inside);
        Assert.Contains("camera Camera: scan light dimmer 0.0, rain cloud 0.0 m away, 2 of 4 tiles on", inside);
    }

    [Fact]
    public void WithLethalConfigAloneNoOtherModIsFoundAndATransferGoesToTheGamesMapScreen()
    {
        Host.Fresh();
        // LethalConfig is the one mod in this process, so its menu is filled and no other mod's
        // type resolves.
        Assert.NotEmpty(LethalConfigManager.Items);
        foreach (string type in new[] { "GeneralImprovements.API.MonitorsAPI", "OpenBodyCams.API.BodyCam", "SelfSortingStorage.Cupboard.SmartCupboard",
                     "Scoops.service.MeshService", "MoreShipUpgrades.UpgradeComponents.TierUpgrades.Items.LithiumBatteries", "Mirage.Domain.Setting",
                     "loaforcsSoundAPI.Core.AudioSourceAdditionalData", "JLL.Components.JClientAttatchedObject",
                     "CullFactory.Behaviours.API.CameraCullingOptions", "BetterScanVision.PlayerControllerBPatches" })
            Assert.Null(Compat.SoftDependency.FindType("", type));
        // Without GeneralImprovements there is a single monitor, and the transfer lands on the map
        // screen.
        Assert.Equal(1, ShipMonitors.MonitorCount);
        TerminalTests.SavedTape("m90", 3);
        TerminalTests.Type("play m90", 5);
        Assert.Contains("TRANSFERRED TO SHIP MONITOR", TerminalTests.Type("transfer", 5));
        Assert.Equal(ScreenMaterial.Name, World.MapScreen.mesh.sharedMaterials[1].name);
    }

    private static List<string> Lines(string start) => Printed.Value.Where(line => line.StartsWith(start)).ToList();

    /// <summary>
    /// Everything from the first line holding marker onward, that line included.
    /// </summary>
    private static List<string> After(string marker) => Printed.Value.SkipWhile(line => !line.Contains(marker)).ToList();

    /// <summary>
    /// Takes the last line for that band. Split on spaces, "tape at 1000 Hz: -30.5 dB" puts the
    /// level at index 4.
    /// </summary>
    private static double Level(List<string> printed, int hz) =>
        double.Parse(printed.Last(line => line.StartsWith($"tape at {hz} Hz: ")).Split(' ')[4], CultureInfo.InvariantCulture);

    // The player buys a camcorder, spawns a boombox, reads the camcorder's battery over ten seconds before and after buying
    // Lithium Batteries at the terminal, records a take and ejects it, lands, enters the facility and looks at what each
    // camera draws with, films a thumper there, records again and stores the camcorder in the Smart Cupboard mid-take,
    // takes it back and ejects that take, then plays the first tape at the terminal, transfers it to the monitors and
    // stops it.
    private static List<string> RunWithEveryMod()
    {
        using var example = new Child(false, Mods);
        example.Type("config", "buy camcorder", "grab camcorder");
        example.Until("Using FFmpeg");
        // The battery is read at start, after 600 frames, and 600 frames after buying Lithium
        // Batteries.
        example.Type("spawn boombox", "battery", "frames 600", "battery", "terminal lithium", "frames 600", "battery");
        example.Type("key lmb", "wait 1.5", "key x", "grab cassette");
        example.GrabCassette();
        // The tape's id is taken from the terminal's "play <id>" hint.
        string id = Regex.Match(example.Printed.Last(line => line.Contains("Terminal: 'play ")), "'play (\\w+)'").Groups[1].Value;
        // Until only reads new lines, so it must not wait for a finalize line that was already
        // taken.
        if (!example.Printed.Any(line => line.Contains("Recording finalized"))) example.Until("Recording finalized");
        example.Type("land Experimentation", "enter", "slot 1", "wait 0.5", "cameras");
        example.FilmThumper();
        example.Type("slot 1", "key lmb", "wait 1.5", "interact SmartCupboard", "interact SmartCupboardTake", "grab camcorder", "key x", "grab cassette");
        example.GrabCassette();
        example.Type($"terminal play {id}");
        example.Until("PLAYING [");
        example.Type("terminal transfer", "frames 5", "monitors", "terminal stop", "frames 2", "monitors");
        return example.Quit();
    }

    // The example in a child process, in a game folder of its own with Host's recorder settings, three blanks and Mirage's
    // "Mute voice mimic" as given, with these mods installed.
    private sealed class Child : IDisposable
    {
        internal readonly List<string> Printed = new();
        private readonly string _root = Path.Combine(Path.GetTempPath(), "operator-tests", Guid.NewGuid().ToString("N"));
        private readonly BlockingCollection<string> _lines = new();
        /// <summary>
        /// One 90 s budget covers the child's whole life and is shared by every Until and Quit.
        /// </summary>
        private readonly DateTime _deadline = DateTime.UtcNow.AddSeconds(90);
        private readonly Process _example;

        internal Child(bool muteMimic, params string[] mods)
        {
            string config = Directory.CreateDirectory(Path.Combine(_root, "BepInEx", "config")).FullName;
            File.WriteAllText(Path.Combine(config, "com.ralnotra.operator.cfg"),
                $"[5. Recording]\nFfmpegExePath = {Host.Ffmpeg}\nOutputDirectoryOverride = {Path.Combine(_root, "Recordings")}\n[8. Economy]\nBlankCassettesPerOrbit = 3\n");
            File.WriteAllText(Path.Combine(config, "qwbarch.Mirage.cfg"), $"[General]\nMute voice mimic = {muteMimic.ToString().ToLowerInvariant()}\n");
            var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (string arg in new[] { typeof(World).Assembly.Location, _root, "--port", "0" }.Concat(mods)) start.ArgumentList.Add(arg);
            _example = Process.Start(start)!;
            // A null line ends stdout, and completing the queue makes TryTake return false at once
            // instead of running out the deadline.
            _example.OutputDataReceived += (_, e) => { if (e.Data != null) _lines.Add(e.Data); else _lines.CompleteAdding(); };
            _example.ErrorDataReceived += (_, e) => { if (e.Data != null) _lines.Add(e.Data); };
            _example.BeginOutputReadLine();
            _example.BeginErrorReadLine();
        }

        /// <summary>
        /// Never negative, since TryTake rejects a negative timeout.
        /// </summary>
        private TimeSpan Left() => _deadline > DateTime.UtcNow ? _deadline - DateTime.UtcNow : TimeSpan.Zero;

        internal string Until(params string[] texts)
        {
            // Every line read is kept, matched or not, and the first line holding any of texts is
            // returned.
            while (_lines.TryTake(out string? line, Left()))
            {
                Printed.Add(line);
                if (texts.Any(line.Contains)) return line;
            }
            // Reached at the deadline or when output ends.
            throw new Exception($"the example never printed '{texts[0]}':\n" + string.Join("\n", Printed));
        }

        internal void Type(params string[] commands)
        {
            foreach (string command in commands) _example.StandardInput.WriteLine(command);
            _example.StandardInput.Flush();
        }

        // The ejected tape comes out a moment later: the player reaches for it until it is there.
        internal void GrabCassette()
        {
            // Up to ten tries, 30 frames apart; each Until consumes output up to the next answer
            // to a grab.
            for (int i = 0; i < 10 && !Until("holding Cassette", "nothing to grab").StartsWith("holding"); i++) Type("frames 30", "grab cassette");
        }

        // Inside the facility, with the camcorder in hand, a take while a thumper appears (it hums; with Mirage it mimics
        // the crewmate's 1 kHz voice, with loaforcsSoundAPI's pack its hum is a 2.5 kHz tone). Printed: the take's level
        // in dB around 220 Hz, 1 kHz and 2.5 kHz, by ffmpeg.
        internal void FilmThumper()
        {
            Type("slot 1", "key lmb", "wait 1", "enemy thumper", "wait 3", "key x");
            string take = Regex.Match(Until("Recording finalized"), "'(.+?)'").Groups[1].Value;
            string file = Directory.GetFiles(Path.Combine(_root, "Recordings"), take, SearchOption.AllDirectories).Single();
            foreach (int hz in new[] { 220, 1000, 2500 })
            {
                // Two 10 Hz-wide bandpasses narrow the sound to the band, volumedetect prints
                // mean_volume on stderr, and -f null - writes no file.
                var ffmpeg = Process.Start(new ProcessStartInfo(Host.Ffmpeg, $"-nostdin -i \"{file}\" -af bandpass=f={hz}:w=10,bandpass=f={hz}:w=10,volumedetect -f null -") { RedirectStandardError = true })!;
                // Stderr is read to its end before WaitForExit, so ffmpeg cannot stall on a full
                // pipe.
                string level = Regex.Match(ffmpeg.StandardError.ReadToEnd(), "mean_volume: (\\S+) dB").Groups[1].Value;
                ffmpeg.WaitForExit();
                Printed.Add($"tape at {hz} Hz: {level} dB");
            }
        }

        internal List<string> Quit()
        {
            // After quit, drain until the output ends or the deadline passes.
            Type("quit");
            while (_lines.TryTake(out string? line, Left())) Printed.Add(line);
            return Printed;
        }

        public void Dispose()
        {
            // The child gets ten seconds to exit after quit, then the whole tree is killed; a
            // folder still in use is left behind.
            if (!_example.WaitForExit(10000)) _example.Kill(entireProcessTree: true);
            try { Directory.Delete(_root, true); } catch (IOException) { }
        }
    }
}
