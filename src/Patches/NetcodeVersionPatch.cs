/*
 * Stamps a netcode version into the connection payload a client sends, and makes the host refuse
 * otherwise-approved clients whose stamp differs. VersionStampPatch appends ",opnet:12" to
 * whatever ConnectionData the game has already set. VersionCheckPatch runs after the game's own
 * approval, reads that entry back out of the request payload, and turns an approval into a refusal
 * with a reason. The two classes keep separate copies of the marker and number, and these must
 * match for peers on the same build to connect.
 */
using System;
using System.Text;
using HarmonyLib;
using Unity.Netcode;

namespace Operator.Patches
{
    [HarmonyPatch(typeof(GameNetworkManager), "SetConnectionDataBeforeConnecting")]
    internal static class VersionStampPatch
    {
        private const string NetVersionMarker = "opnet:";
        private const int NetVersion = 12;

        [HarmonyPostfix]
        private static void Postfix()
        {
            try
            {
                NetworkManager network = NetworkManager.Singleton;
                byte[]? existing = network.NetworkConfig.ConnectionData;
                // Existing data is kept as a prefix so the game's own payload still reaches the
                // host. With no existing data the result starts with a comma, e.g. ",opnet:12".
                string prefix = existing != null && existing.Length > 0 ? Encoding.ASCII.GetString(existing) : string.Empty;
                network.NetworkConfig.ConnectionData = Encoding.ASCII.GetBytes(
                    prefix + "," + NetVersionMarker + NetVersion);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"Failed to stamp netcode version, an Operator host will refuse this client: {ex}");
            }
        }
    }

    [HarmonyPatch(typeof(GameNetworkManager), "ConnectionApproval")]
    internal static class VersionCheckPatch
    {
        private const string NetVersionMarker = "opnet:";
        private const int NetVersion = 12;

        [HarmonyPostfix]
        private static void Postfix(NetworkManager.ConnectionApprovalRequest request,
                                    NetworkManager.ConnectionApprovalResponse response)
        {
            try
            {
                // Clients the game has already refused are left as they are.
                if (!response.Approved)
                {
                    return;
                }
                // The host's own connection is never checked.
                if (request.ClientNetworkId == NetworkManager.Singleton.LocalClientId)
                {
                    return;
                }
                int clientVersion = ReadVersion(request.Payload);
                if (clientVersion == NetVersion)
                {
                    return;
                }

                response.Approved = false;
                // A result of -1 means no readable stamp, so the client is told it is on an older
                // build.
                response.Reason = clientVersion < 0
                    ? $"The host is running Operator netcode {NetVersion} while you are on an older build."
                    : $"The host is running Operator netcode {NetVersion} while you are on {clientVersion}.";
                Plugin.Log.LogWarning($"Refused client {request.ClientNetworkId} on netcode {clientVersion}.");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"Failed to check netcode version of joining client: {ex.Message}");
            }
        }

        /// <summary>
        /// Returns the number after the first "opnet:" entry in the comma-separated ASCII payload.
        /// Returns -1 for an empty or null payload, a missing entry, or an unparsable number. For
        /// example, "abc,opnet:12" gives 12 and "opnet:x" gives -1.
        /// </summary>
        private static int ReadVersion(byte[]? payload)
        {
            if (payload == null || payload.Length == 0)
            {
                return -1;
            }
            foreach (string entry in Encoding.ASCII.GetString(payload).Split(','))
            {
                if (entry.StartsWith(NetVersionMarker, StringComparison.Ordinal))
                {
                    return int.TryParse(entry.AsSpan(NetVersionMarker.Length), out int value) ? value : -1;
                }
            }
            return -1;
        }
    }
}
