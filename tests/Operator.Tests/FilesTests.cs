/*
 * Checks where recording files live and when they are removed. Disconnecting and quitting delete
 * leftover takes. A fresh lobby drops lobby takes that no tape refers to. The terminal's save and
 * delete commands move and remove a tape's file. The sweep methods honour the keep settings and
 * touch only names that follow the recorder's pattern.
 */
using System.IO;
using System.Linq;
using Example;
using Operator.Cassette;
using Operator.Recording;
using UnityEngine;
using Xunit;

namespace Operator.Tests;

public class FilesTests
{
    /// <summary>
    /// Creates the folder if needed and writes a placeholder take, returning its full path.
    /// </summary>
    private static string Leftover(string folder, string name)
    {
        Directory.CreateDirectory(folder);
        string path = Path.Combine(folder, name);
        File.WriteAllText(path, "take");
        return path;
    }

    // The player records a second with the camcorder and ejects the tape (X).
    private static CassetteItem RecordTape()
    {
        // Existing cassettes are noted so that Except finds the new one. The loop waits up to 100
        // × 0.05 s for a named cassette that has finished encoding; if none appears it returns
        // null.
        var before = Object.FindObjectsOfType<CassetteItem>();
        World.Spawn(World.FindItem("Camcorder"));
        World.Grab("Camcorder");
        World.Key("lmb");
        World.Wait(1f);
        World.Key("x");
        CassetteItem? tape = null;
        for (int i = 0; i < 100 && tape == null; i++)
        {
            World.Wait(0.05f);
            tape = Object.FindObjectsOfType<CassetteItem>().Except(before).FirstOrDefault(c => c.FileName.Length > 0 && !c.IsEncoding);
        }
        return tape!;
    }

    [Fact]
    public void LeftoverTakesGoWhenTheLobbyClosesOpensAndTheGameQuitsButTapesInTheShipKeepTheirClips()
    {
        Host.Fresh();
        string unsaved = Leftover(Recorder.GetUnsavedOutputDirectory(), "VideoCamera_2026-01-01_09-00-00_c0.mp4");
        string received = Leftover(Path.Combine(Host.Recordings, "Received"), "client1_VideoCamera_2026-01-01_09-00-01_c1.mp4");
        string part = Leftover(Host.Recordings, "VideoCamera_2026-01-01_09-00-02_c0.mp4.part");
        // Disconnecting deletes unsaved, received and partial files alike.
        World.Game.Disconnect();
        Assert.False(File.Exists(unsaved) || File.Exists(received) || File.Exists(part));
        // After a fresh host and 200 frames, a lobby take with no cassette is deleted, while one
        // referenced by a loose tape is kept.
        string orphan = Leftover(Recorder.GetLobbyOutputDirectory(), "VideoCamera_2026-01-01_09-00-03_c0.mp4");
        Host.Fresh();
        string kept = Path.Combine(Recorder.GetLobbyOutputDirectory(), DeckTests.LooseTape("k10", 1).FileName);
        World.Frames(200);
        Assert.False(File.Exists(orphan));
        Assert.True(File.Exists(kept));
        // The files are recreated so that quitting is shown to remove them on its own.
        Leftover(Recorder.GetUnsavedOutputDirectory(), Path.GetFileName(unsaved));
        Leftover(Path.Combine(Host.Recordings, "Received"), Path.GetFileName(received));
        World.Quit();
        Assert.False(File.Exists(unsaved) || File.Exists(received));
    }

    [Fact]
    public void SaveMovesARecordedTakeOutOfTheLobbyFolderAndDeleteRemovesIt()
    {
        Host.Fresh();
        CassetteItem tape = RecordTape();
        // A new take lives under Lobbies/<save name>; "save" moves it to the recordings root and
        // reports the id in upper case, and "delete" removes both the file and the library entry.
        string inLobby = Path.Combine(Host.Recordings, "Lobbies", World.Game.currentSaveFileName, tape.FileName);
        string saved = Path.Combine(Host.Recordings, tape.FileName);
        Assert.True(File.Exists(inLobby));
        Assert.Contains($"SAVED [{tape.CassetteId.ToUpperInvariant()}] TO LIBRARY", TerminalTests.Type("save " + tape.CassetteId, 1));
        Assert.False(File.Exists(inLobby));
        Assert.True(File.Exists(saved));
        Assert.Contains("DELETED [", TerminalTests.Type("delete " + tape.CassetteId, 1));
        Assert.False(File.Exists(saved));
        Assert.False(CassetteLibrary.All.ContainsKey(tape.CassetteId));
    }

    [Fact]
    public void SweepsTakeOnlyTheRecordersOwnUnreferencedFilesAndHonourTheKeepSettings()
    {
        Host.Fresh();
        CassetteItem tape = DeckTests.LooseTape("k20", 1);
        string received = Path.Combine(Host.Recordings, "Received");
        string referenced = Leftover(received, "client1_" + tape.FileName);
        string loose = Leftover(received, "client1_VideoCamera_2026-01-01_09-10-00_c1.mp4");
        string notOurs = Leftover(Host.Recordings, "notes.mp4.part");
        string lobbyPart = Leftover(Recorder.GetLobbyOutputDirectory(), "client2_VideoCamera_2026-01-01_09-10-01_c2.mp4.part");
        string unsaved = Leftover(Recorder.GetUnsavedOutputDirectory(), "VideoCamera_2026-01-01_09-10-02_c0.mp4");
        // With both keep settings on, the sweeps leave the loose received clip and the unsaved
        // take. The finally block resets the settings even if an assert fails.
        VideoCameraConfig.KeepReceivedClips.Value = true;
        VideoCameraConfig.KeepUnsavedPerLobby.Value = false;
        try
        {
            CassetteLibrary.PruneAllReceived();
            CassetteLibrary.CleanupUnsaved();
            Assert.True(File.Exists(loose) && File.Exists(unsaved));
        }
        finally
        {
            VideoCameraConfig.KeepReceivedClips.Value = false;
            VideoCameraConfig.KeepUnsavedPerLobby.Value = true;
        }
        // With the settings back, the sweeps delete the unreferenced received clip and the lobby
        // .part file. They keep the clip a tape refers to and "notes.mp4.part", which doesn't
        // match the recorder's naming.
        CassetteLibrary.PruneAllReceived();
        CassetteLibrary.CleanupPartFiles("test");
        Assert.False(File.Exists(loose) || File.Exists(lobbyPart));
        Assert.True(File.Exists(referenced) && File.Exists(notOurs));
        // A name that climbs out of the folder with "../" deletes nothing and returns 0.
        Assert.Equal(0, CassetteLibrary.DeleteRecordingFiles("../" + tape.FileName));
    }
}
