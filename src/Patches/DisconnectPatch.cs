/*
 * Before GameNetworkManager.Disconnect runs, this deletes or prunes cassette files, then
 * unregisters the mod's network handlers and shuts down the cassette taker manager. Each stage has
 * its own try/catch, so a failure in file cleanup does not stop handler unregistration. Any
 * exception only logs a warning and never blocks the disconnect.
 */
using HarmonyLib;
using Unity.Netcode;

namespace Operator.Patches
{
    [HarmonyPatch(typeof(GameNetworkManager), nameof(GameNetworkManager.Disconnect))]
    internal static class DisconnectPatch
    {
        [HarmonyPrefix]
        private static void Prefix()
        {
            try
            {
                Cassette.CassetteLibrary.CleanupUnsaved();
                Cassette.CassetteLibrary.CleanupPartFiles("Disconnect");
                Cassette.CassetteLibrary.PruneAllReceived();
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogWarning($"Failed to clean up cassette files after disconnecting: {ex.Message}");
            }

            // Handlers are unregistered only while a NetworkManager exists. The file cleanup above
            // runs either way.
            NetworkManager? network = NetworkManager.Singleton;
            if (network == null)
            {
                return;
            }

            // An exception here skips the remaining calls in this block.
            try
            {
                Cassette.TerminalMonitorTransfer.Unregister();
                Recording.ClipBroadcaster.Instance?.Unregister();
                Cassette.TerminalCoWatch.Unregister();
                Cassette.TelevisionCoWatch.Unregister();
                Cassette.LobbySaveKey.Unregister();
                StoreCostSync.Unregister();
                Cassette.CassetteTakerManager.Shutdown();
                Cassette.LobbyPeers.Unregister();
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogWarning($"Failed to unregister network handlers after disconnecting: {ex.Message}");
            }
        }
    }
}
