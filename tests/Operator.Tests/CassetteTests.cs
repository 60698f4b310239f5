/*
 * Host-game tests of the cassette life cycle. X ejects a take as a CassetteItem whose id is
 * GenerateId of the recorder's output file name. Only one blank is allowed per orbit. Ejected
 * tapes come back after save and reload. A take ended by a dead battery stays in the camera as a
 * pending cassette, even across a reload. Tapes are found by file name through the CamcorderTests
 * helpers.
 */
using System.Linq;
using Example;
using Operator.Cassette;
using Operator.Recording;
using Unity.Netcode;
using Xunit;
using static Operator.Tests.CamcorderTests;

namespace Operator.Tests;

public class CassetteTests
{
    /// <summary>
    /// Points the gameplay camera at the camcorder so X reaches a camera lying on the floor; the
    /// two frames let the new aim take effect.
    /// </summary>
    static void AimAt(VideoCameraItem cam)
    {
        World.Player.gameplayCamera.transform.LookAt(cam.transform);
        World.Frames(2);
    }

    [Fact]
    public void XEjectsTheTakeFromACameraOnTheFloorAsACassetteWithItsIdAndValue()
    {
        Host.Fresh();
        var cam = InHand();
        World.Key("lmb");
        World.Wait(1f);
        World.Key("lmb");
        // The file name is read after the second click has stopped the take; it links the camera
        // to the cassette found later.
        string file = Field<Recorder>(cam, "_recorder").OutputFileName;
        World.Drop();
        World.Frames(60);
        AimAt(cam);
        World.Key("x");
        Assert.True(Until(() => Tape(file) != null, 5f));
        CassetteItem tape = Tape(file)!;
        Assert.Equal(CassetteIdGenerator.GenerateId(file), tape.CassetteId);
        Assert.True(tape.scrapValue >= 1);
        Assert.False(Var(cam, "_hasPendingCassette"));
        // After the eject the camera holds no pending cassette and has no blanks left.
        Assert.Equal(0, Field<NetworkVariable<int>>(cam, "_blanksRemaining").Value);
    }

    [Fact]
    public void OneBlankPerOrbitThenNoCassettesUntilTheShipIsBackInOrbit()
    {
        Host.Fresh();
        World.Land("Experimentation");
        var cam = InHand();
        World.Key("lmb");
        World.Wait(0.6f);
        string file = Field<Recorder>(cam, "_recorder").OutputFileName;
        World.Key("x");
        // The test waits for encoding to finish before clicking again. The next click then shows
        // "No cassettes" and does not start recording, until leaving the moon brings the ship back
        // to orbit.
        Assert.True(Until(() => Tape(file) is { IsEncoding: false }, 10f));
        World.Key("lmb");
        Assert.True(Host.Saw("No cassettes"));
        Assert.False(Var(cam, "_recordingState"));
        World.Leave();
        World.Key("lmb");
        Assert.True(Var(cam, "_recordingState"));
    }

    [Fact]
    public void EjectedCassettesAreSavedAndLoadedBack()
    {
        Host.Fresh();
        var cam = InHand();
        World.Key("lmb");
        World.Wait(1f);
        string file = Field<Recorder>(cam, "_recorder").OutputFileName;
        World.Key("x");
        Assert.True(Until(() => Tape(file) is { IsEncoding: false }, 10f));
        CassetteItem tape = Tape(file)!;
        World.Save();
        World.Reload();
        CassetteItem loaded = Tape(file)!;
        Assert.NotSame(tape, loaded);
        // Compares as one tuple so a mismatch in id, value or duration shows all three values.
        Assert.Equal((tape.CassetteId, tape.scrapValue, tape.Duration), (loaded.CassetteId, loaded.scrapValue, loaded.Duration));
    }

    [Fact]
    public void ATakeFinishedByADeadBatteryStaysInTheCameraThroughSaveAndLoad()
    {
        Host.Fresh();
        var cam = InHand();
        World.Key("lmb");
        World.Wait(1f);
        string file = Field<Recorder>(cam, "_recorder").OutputFileName;
        // Draining the battery nearly to zero ends the take. The camera then keeps it as a pending
        // cassette and spawns no item, so Tape returns null.
        cam.insertedBattery.charge = 0.0001f;
        Assert.True(Until(() => Var(cam, "_hasPendingCassette"), 10f));
        Assert.Null(Tape(file));
        World.Drop();
        World.Save();
        int handle = cam.SaveHandle;
        World.Reload();

        // Reloading recreates the objects, so the camera is found again by its SaveHandle instead
        // of by reference.
        var loaded = UnityEngine.Object.FindObjectsOfType<VideoCameraItem>().Single(c => c.SaveHandle == handle);
        Assert.True(loaded.insertedBattery.empty);
        Assert.True(Var(loaded, "_hasPendingCassette"));
        AimAt(loaded);
        World.Key("x");
        Assert.True(Until(() => Tape(file) != null, 5f));
        Assert.Equal(CassetteIdGenerator.GenerateId(file), Tape(file)!.CassetteId);

        // DawnLib's own setting decides whether the camcorder is saved with its tape
        var itemSaving = BepInEx.Bootstrap.Chainloader.PluginInfos["com.github.teamxiaolan.dawnlib"].Instance.Config.Bind("Dawn Save System", "Item Saving", true);
        // IsDawnItemSaving follows the bound "Item Saving" entry both ways.
        Assert.True(CameraPersistence.IsDawnItemSaving());
        itemSaving.Value = false;
        Assert.False(CameraPersistence.IsDawnItemSaving());
        itemSaving.Value = true;
    }
}
