using System.IO;
using Example;
using Operator.Cassette;
using Operator.Recording;
using Xunit;

namespace Operator.Tests;

// The host alone; a client joining (the netcode stamp, clips sent to it) is in NetworkTests.
public class SharingTests
{
    [Fact]
    public void HostListensToItsLobbyAndFilesItsFootageUnderASafeSaveName()
    {
        Host.Fresh();
        Assert.Equal(new ulong[] { 0 }, LobbyPeers.Listeners);
        Assert.Equal("LCSaveFile1", LobbySaveKey.Current);
        Assert.Equal(Path.Combine(Host.Recordings, "Lobbies", "LCSaveFile1"), Recorder.GetLobbyOutputDirectory());

        // " My:Save?. " gives "My_Save_": colon and question mark become underscores, and the
        // spaces and trailing dot are dropped.
        World.Game.currentSaveFileName = " My:Save?. ";
        Assert.Equal("My_Save_", LobbySaveKey.Current);
        // A device name, even with an extension, gives an empty key.
        World.Game.currentSaveFileName = "con.bak";
        Assert.Equal("", LobbySaveKey.Current);
    }
}
