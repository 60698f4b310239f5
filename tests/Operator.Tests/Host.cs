using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Logging;
using Example;
using Xunit;

// The world and the plug-in are one per process, as in the game: the tests take turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Operator.Tests;

// Boots the plug-in once, the way the example does, with LethalConfig the one other mod installed, in a game folder of
// its own whose config points the recorder at this machine's ffmpeg and a recordings folder; each test then gets a fresh
// lobby with an empty ship.
internal static class Host
{
    /// <summary>
    /// Lines from the game's output and from the log, kept under one lock since both add to the
    /// list.
    /// </summary>
    internal static readonly List<string> Seen = new();
    private static string? _root;

    internal static string Root => _root ?? throw new InvalidOperationException("not booted");
    internal static string Recordings => Path.Combine(Root, "Recordings");

    internal static void Fresh()
    {
        // Boot happens once per process; later calls only clear the save and reload.
        if (_root == null)
        {
            _root = Path.Combine(Path.GetTempPath(), "operator-tests", Guid.NewGuid().ToString("N"));
            string config = Path.Combine(_root, "BepInEx", "config");
            Directory.CreateDirectory(config);
            // The config is written before boot so the plug-in reads it on start.
            File.WriteAllText(Path.Combine(config, "com.ralnotra.operator.cfg"),
                $"[5. Recording]\nFfmpegExePath = {Ffmpeg}\nOutputDirectoryOverride = {Path.Combine(_root, "Recordings")}\n");
            World.Output = line => { lock (Seen) Seen.Add(line); };
            Logger.LogWritten += (level, source, line) => { lock (Seen) Seen.Add($"[{level}] {line}"); };
            World.Boot(_root, "LethalConfig");
            // Blocks until the ffmpeg lookup is done, so the first test can already record.
            Recording.FfmpegLocator.InitAsync().Wait();
        }
        else
        {
            // an empty ship: the save an earlier test left (World.Leave saves the game) would bring its items back
            if (File.Exists(World.Game.SaveFilePath)) File.Delete(World.Game.SaveFilePath);
            World.Reload();
        }
        // After this, Saw only sees lines from the current test.
        lock (Seen) Seen.Clear();
    }

    internal static bool Saw(string text)
    {
        lock (Seen) return Seen.Exists(line => line.Contains(text));
    }

    /// <summary>
    /// Splits PATH on ':' and takes the first folder holding a file named ffmpeg, falling back to
    /// /usr/bin/ffmpeg.
    /// </summary>
    internal static string Ffmpeg =>
        Environment.GetEnvironmentVariable("PATH")!.Split(':') is var dirs && Array.Find(dirs, d => File.Exists(Path.Combine(d, "ffmpeg"))) is string dir
            ? Path.Combine(dir, "ffmpeg") : "/usr/bin/ffmpeg";
}
