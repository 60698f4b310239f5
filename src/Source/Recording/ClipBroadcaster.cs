using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Operator.Cassette;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using static Operator.Plugin;

namespace Operator.Recording
{
    /// <summary>
    /// Sends a finished recording to every other player over Netcode custom named messages. The
    /// file is read once and sent in 32 KB chunks. A client's chunks go to the host, which forwards
    /// them to everyone else.
    ///
    /// Sends are flow controlled. Receivers acknowledge every few chunks. The host works out the
    /// lowest count across the recipients and passes it to the sender. The sender waits whenever it
    /// is <see cref="FlowWindowChunks"/> ahead of that, and stops waiting after
    /// <see cref="FlowStallTimeout"/>.
    ///
    /// Receivers write each chunk into a .part file at its offset and rename the file once every
    /// chunk is there. Missing chunks are asked for again through the host. The host resends them
    /// itself or forwards the request to whoever sent the clip. Names are checked and at most 16
    /// clips are tracked at once.
    /// </summary>
    internal sealed class ClipBroadcaster : MonoBehaviour
    {
        // Every message name, so all of them can be unregistered together.
        private static readonly string[] AllMessages =
        {
            MsgBegin, MsgChunk, MsgEnd, MsgAck, MsgFloor, MsgAbort, MsgResend, MsgForward
        };

        /// <summary>
        /// Every name here must match on both ends, since a peer only gets a message whose handler
        /// it has registered under the same string.
        /// </summary>
        private const string MsgBegin = "Op_Clip_Begin";
        private const string MsgChunk = "Op_Clip_Chunk";
        private const string MsgEnd = "Op_Clip_End";
        private const string MsgAck = "Op_Clip_Ack";
        private const string MsgFloor = "Op_Clip_Floor";
        private const string MsgAbort = "Op_Clip_Abort";
        private const string MsgResend = "Op_Clip_Resend";
        private const string MsgForward = "Op_Clip_Forward";

        /// <summary>
        /// Receivers place each chunk at chunkId * ChunkSize, so every peer has to use the same
        /// value or the pieces land at the wrong offsets.
        /// </summary>
        private const int ChunkSize = 32 * 1024;
        private const float FlowPollInterval = 0.05f;
        /// <summary>
        /// Ten chunks a second means 0.1 s between chunks, so one clip goes out at no more than
        /// about 320 KB/s.
        /// </summary>
        private const int ChunkBroadcastsPerSecond = 10;
        /// <summary>
        /// How many chunks the sender may run ahead of the slowest recipient before it waits for
        /// acknowledgements.
        /// </summary>
        private static readonly int FlowWindowChunks = 8;
        /// <summary>
        /// Receivers send an acknowledgement every few chunks instead of after each one. The last
        /// one, sent when the clip is whole, always goes out.
        /// </summary>
        private static readonly int AckIntervalChunks = 4;
        /// <summary>
        /// How long the sender will wait on one chunk before it stops waiting and carries on. The
        /// floor only advances when every recipient acknowledges, and a client that has left, or a
        /// network that is dropping its traffic, will never do that, so without this a single
        /// disconnect would stall that clip for the rest of the game.
        /// </summary>
        private static readonly float FlowStallTimeout = 30f;
        /// <summary>
        /// Caps how many chunk ids go in one request for chunks again. ReadIntArray refuses any
        /// larger count, so both ends depend on it.
        /// </summary>
        private static readonly int MaxResendChunks = 256;
        private static readonly float RetryDelay = 2f;
        private static readonly int MaxRetries = 8;
        /// <summary>
        /// Upper bound on how long a clip can go without any chunk arriving before the receiver gives
        /// up and releases it.
        /// </summary>
        private static readonly float RecoveryTimeout = 120f;
        /// <summary>
        /// How long the sender keeps clip bytes cached for requests for chunks again, on top of the
        /// time spent transferring, since those arrive afterwards.
        /// </summary>
        private static readonly float SenderCacheTime = 180f;

        public static ClipBroadcaster Instance { get; private set; }

        internal bool TryGetIncomingProgress(string fileName, out int received, out int expected)
        {
            // Both outs are zero whenever this returns false.
            received = 0;
            expected = 0;
            if (string.IsNullOrEmpty(fileName)) return false;
            if (!_incoming.TryGetValue(fileName, out var clip) || clip == null) return false;
            received = clip.ReceivedIds.Count;
            expected = clip.ExpectedChunks;
            return true;
        }

        internal bool HasIncoming => _incoming.Count > 0;

        /// <summary>Chunks received plus chunks acknowledged, across the clips in flight.</summary>
        internal int ProgressChunks()
        {
            var total = 0;
            // On the host this also counts the acknowledgements it has gathered for clips it is
            // sending or forwarding, so it can exceed the chunks actually received here.
            foreach (var clip in _incoming.Values) total += clip.ReceivedIds.Count;
            foreach (var receivers in _ackByReceiver.Values)
                foreach (var count in receivers.Values) total += count;
            return total;
        }

        /// <summary>
        /// Returns the single instance. On first use it creates a hidden object that survives
        /// scene loads to hold it.
        /// </summary>
        public static ClipBroadcaster GetOrCreate()
        {
            // The hide flags keep the object out of the hierarchy and out of scene saves.
            // DontDestroyOnLoad keeps it alive across scene loads.
            if (Instance != null) return Instance;
            var go = new GameObject("OperatorClipBroadcaster");
            UnityEngine.Object.DontDestroyOnLoad(go);
            go.hideFlags = HideFlags.HideAndDontSave;
            Instance = go.AddComponent<ClipBroadcaster>();
            return Instance;
        }

        private static NetworkManager Net => NetworkManager.Singleton;
        private static CustomMessagingManager Cmm => Net.CustomMessagingManager;
        private static bool IsServer => Net.IsServer;
        private static ulong LocalId => Net.LocalClientId;

        public bool IsReady => _registered && Cmm != null;

        public void Register()
        {
            var cmm = Cmm;
            // Calling this again is harmless. Nothing is registered twice, and nothing is
            // registered before the messaging manager exists.
            if (cmm == null || _registered) return;
            cmm.RegisterNamedMessageHandler(MsgBegin, OnBegin);
            cmm.RegisterNamedMessageHandler(MsgChunk, OnChunk);
            cmm.RegisterNamedMessageHandler(MsgEnd, OnEnd);
            cmm.RegisterNamedMessageHandler(MsgFloor, OnFloor);
            cmm.RegisterNamedMessageHandler(MsgAbort, OnAbort);
            cmm.RegisterNamedMessageHandler(MsgForward, OnForward);
            // Only the host receives these. A client does not need the handler, and a message sent
            // to a handler that is not there goes nowhere.
            if (IsServer)
            {
                cmm.RegisterNamedMessageHandler(MsgAck, OnAck);
                cmm.RegisterNamedMessageHandler(MsgResend, OnResendRequest);
            }
            _registered = true;
        }

        public void Unregister()
        {
            var cmm = Cmm;
            if (cmm != null)
            {
                foreach (var name in AllMessages)
                {
                    // Each name is unregistered on its own, so one failure does not leave the rest
                    // registered.
                    try { cmm.UnregisterNamedMessageHandler(name); }
                    catch { /* best effort, the session is over anyway */ }
                }
            }
            _registered = false;
            // This stops the pump and every monitor coroutine. The pump flag is then cleared by
            // hand, because the coroutine never reaches its own reset, and the next BeginBroadcast
            // could not start a new pump without it.
            StopAllCoroutines();
            _broadcastPumpRunning = false;
            foreach (var clip in _incoming.Values)
            {
                try { clip.Stream?.Dispose(); }
                catch { /* already gone */ }
            }
            _incoming.Clear();
            _monitoring.Clear();
            _pendingBroadcasts.Clear();
            _outgoingCache.Clear();
            _senderByFile.Clear();
            _recipients.Clear();
            _sendFloor.Clear();
            _ackByReceiver.Clear();
            _lastFloorSent.Clear();
            _beginTime.Clear();
        }

        /// <summary>
        /// Records who is expected to take <paramref name="fileName"/>, taken from
        /// <see cref="LobbyPeers.Listeners"/> with the sender left out, and when the clip began.
        /// </summary>
        private void SetRecipients(string fileName, ulong sender)
        {
            // Recipient lists are kept only on the host. On a client this does nothing.
            if (!IsServer) return;
            var set = new HashSet<ulong>();
            foreach (var id in LobbyPeers.Listeners)
            {
                if (id == sender) continue;
                set.Add(id);
            }
            _recipients[fileName] = set;
            _beginTime[fileName] = Time.realtimeSinceStartup;
        }

        /// <summary>Whether anyone besides the local peer is connected to receive a clip.</summary>
        private static bool AnyoneToSendTo()
        {
            var net = NetworkManager.Singleton;
            if (!net.IsListening) return false;
            // The count includes the local peer, so more than one means someone else is there.
            try { return net.ConnectedClientsIds.Count > 1; }
            catch { return false; }
        }

        /// <summary>Reads the finished file and queues it to be sent to everyone else.</summary>
        public void BeginBroadcast(string filePath)
        {
            if (!IsReady)
            {
                Log.LogWarning("Clip transfer was not ready, recording was not sent.");
                return;
            }
            if (!File.Exists(filePath))
            {
                Log.LogWarning($"Could not send recording, file not found: {filePath}");
                return;
            }
            // When nobody else is connected, nothing is sent and nothing is logged.
            if (!AnyoneToSendTo()) return;

            byte[] bytes;
            try
            {
                bytes = File.ReadAllBytes(filePath);
            }
            catch (Exception e)
            {
                Log.LogWarning($"Failed to read recording to send it: {e.Message}");
                return;
            }

            var fileName = Path.GetFileName(filePath);
            // Only one transfer per name at a time. The cache entry lasts until the eviction
            // coroutine removes it, so the same name sent again within that time is skipped.
            if (_outgoingCache.ContainsKey(fileName))
            {
                Log.LogDebug($"Already sending '{fileName}', skipping.");
                return;
            }

            // Rounds up. 100000 bytes gives (100000 + 32767) / 32768 = 4 chunks, the last holding
            // 1696 bytes. An empty file gives 0 and is refused.
            var chunkCount = (bytes.Length + ChunkSize - 1) / ChunkSize;
            if (chunkCount <= 0 || chunkCount > Constants.ClipTransfer.MaxChunks)
            {
                Log.LogWarning($"Could not send '{fileName}', {bytes.Length} bytes is out of range.");
                return;
            }

            // The bytes are cached before the clip is queued, so requests for chunks again can be
            // answered as soon as sending starts.
            _outgoingCache[fileName] = bytes;
            _pendingBroadcasts.Enqueue((fileName, bytes, chunkCount));
            Log.LogDebug($"Queued '{fileName}' to send, {bytes.Length / 1024} KB in {chunkCount} chunks.");

            if (!_broadcastPumpRunning)
            {
                _broadcastPumpRunning = true;
                StartCoroutine(BroadcastPumpCoroutine());
            }
        }

        private IEnumerator BroadcastPumpCoroutine()
        {
            while (_pendingBroadcasts.Count > 0)
            {
                var (fileName, bytes, chunkCount) = _pendingBroadcasts.Dequeue();
                // Clips go out one after another. The next one starts only after the previous
                // clip's End has been announced.
                yield return SendChunksCoroutine(fileName, bytes, chunkCount);
            }
            _broadcastPumpRunning = false;
        }

        /// <summary>
        /// Sends the chunks at a paced rate and waits whenever it is a full window ahead of the
        /// slowest recipient.
        /// </summary>
        private IEnumerator SendChunksCoroutine(string fileName, byte[] bytes, int chunkCount)
        {
            // Recorded as the owner so that RefreshFloor, on the host, writes the floor straight
            // into _sendFloor for this clip.
            _senderByFile[fileName] = LocalId;
            // Clears any floor or acknowledgements left from an earlier clip with the same name.
            // Without this, an old floor could let the new clip run ahead of its window.
            CleanupFlowState(fileName);
            SetRecipients(fileName, LocalId);
            AnnounceBegin(fileName, chunkCount, LocalId);

            var flowPoll = new WaitForSeconds(FlowPollInterval);
            var sendPace = new WaitForSeconds(1f / Mathf.Max(1, ChunkBroadcastsPerSecond));
            var stallReported = false;

            for (var i = 0; i < chunkCount; i++)
            {
                // int.MaxValue means GetAckFloor found no recipient to count, so nobody is left to
                // wait for.
                if (GetSendFloor(fileName) == int.MaxValue)
                {
                    Log.LogDebug($"Nobody is left to receive '{fileName}', stopping at chunk {i}.");
                    break;
                }

                var blockedSince = Time.realtimeSinceStartup;
                // Waits while this chunk is a full window past the floor. With a floor of 4, chunk
                // 12 waits (12 - 4 = 8) and chunk 11 does not. Once stallReported is set, the rest
                // of the clip is sent without waiting at all.
                while (!stallReported && i - GetSendFloor(fileName) >= FlowWindowChunks)
                {
                    if (Time.realtimeSinceStartup - blockedSince > FlowStallTimeout)
                    {
                        // Reported once per clip. After that the sender only carries on.
                        if (!stallReported)
                        {
                            stallReported = true;
                            Log.LogWarning($"Sending '{fileName}' has stalled at chunk {i} of {chunkCount}. A player is not keeping up.");
                        }
                        break;
                    }
                    yield return flowPoll;
                }
                SendOneChunk(fileName, i, bytes);
                // The pace applies even when the window is open, so a clip never goes out faster
                // than ChunkBroadcastsPerSecond.
                yield return sendPace;
            }

            AnnounceEnd(fileName, LocalId);
            // Keep the bytes around for a while so recovery requests can still be answered.
            StartCoroutine(EvictSenderCacheCoroutine(fileName));
        }

        /// <summary>The chunk count every recipient has confirmed. 0 until one is reported.</summary>
        private int GetSendFloor(string fileName)
        {
            return _sendFloor.TryGetValue(fileName, out var floor) ? floor : 0;
        }

        private void SendOneChunk(string fileName, int chunkId, byte[] bytes)
        {
            // Ids outside the file are dropped. Chunk 3 of a 100000-byte file starts at 98304 and
            // is 1696 bytes long.
            var offset = chunkId * ChunkSize;
            if (offset < 0 || offset >= bytes.Length) return;
            var length = Math.Min(ChunkSize, bytes.Length - offset);
            var slice = new byte[length];
            Buffer.BlockCopy(bytes, offset, slice, 0, length);

            // Name, then the 4-byte chunk id, then the 4-byte length, then the data. OnChunk reads
            // the fields in the same order.
            var size = FastBufferWriter.GetWriteSize(fileName, false) + 4 + 4 + length;
            using var writer = new FastBufferWriter(size, Allocator.Temp);
            writer.WriteValueSafe(fileName, false);
            writer.WriteValueSafe(chunkId);
            writer.WriteValueSafe(length);
            writer.WriteBytesSafe(slice, length, 0);
            // On the host, the local apply finds no incoming clip under its own name, because
            // ApplyBegin skips clips this peer sent, so nothing is written locally.
            Relay(MsgChunk, writer, ApplyChunk, fileName, chunkId, slice);
        }

        private IEnumerator EvictSenderCacheCoroutine(string fileName)
        {
            yield return new WaitForSeconds(SenderCacheTime);
            _outgoingCache.Remove(fileName);
            // If recipients are still behind when the cache goes, recovery itself is broken and
            // holding on would only leak, so let them go at a longer timeout instead.
            var extraWaits = 0;
            // Only the host keeps recipient lists, so a client waits out the first delay only. The
            // host keeps waiting while recipients remain, up to MaxEvictWaits extra delays.
            while (IsServer && _recipients.TryGetValue(fileName, out var left) && left.Count > 0
                   && extraWaits < Constants.ClipTransfer.MaxEvictWaits)
            {
                yield return new WaitForSeconds(SenderCacheTime);
                extraWaits++;
            }
            CleanupFlowState(fileName);
            _senderByFile.Remove(fileName);
        }

        private void CleanupFlowState(string fileName)
        {
            _sendFloor.Remove(fileName);
            _ackByReceiver.Remove(fileName);
            _lastFloorSent.Remove(fileName);
            _beginTime.Remove(fileName);
            _recipients.Remove(fileName);
        }

        // ---------------------------------------------------------------------------------------
        // Routing: the server's traffic goes to every client, a client's goes to the server
        // ---------------------------------------------------------------------------------------

        private static void SendToServer(string message, FastBufferWriter writer, NetworkDelivery delivery)
        {
            var cmm = Cmm;
            if (cmm == null) return;
            cmm.SendNamedMessage(message, NetworkManager.ServerClientId, writer, delivery);
        }

        private static void SendToEveryClient(string message, FastBufferWriter writer, NetworkDelivery delivery)
        {
            var cmm = Cmm;
            if (cmm == null) return;
            foreach (var id in Net.ConnectedClientsIds)
            {
                // The host does not send to itself. The client that sent the clip does get its own
                // traffic back, and the Apply methods ignore it.
                if (id == Net.LocalClientId) continue;
                cmm.SendNamedMessage(message, id, writer, delivery);
            }
        }

        private void Relay(string message, FastBufferWriter writer, Action<ulong, string, int, byte[]> localApply,
            string fileName, int chunkId, byte[] data)
        {
            if (IsServer)
            {
                // Fragmented delivery lets a 32 KB chunk exceed a single packet. Sequenced
                // delivery keeps Begin, the chunks and End in the order they were sent.
                SendToEveryClient(message, writer, NetworkDelivery.ReliableFragmentedSequenced);
                localApply(LocalId, fileName, chunkId, data);
            }
            else
            {
                SendToServer(message, writer, NetworkDelivery.ReliableFragmentedSequenced);
            }
        }

        private void AnnounceBegin(string fileName, int chunkCount, ulong sender)
        {
            // Name, then the 4-byte chunk count, then the 8-byte sender id.
            var size = FastBufferWriter.GetWriteSize(fileName, false) + 4 + 8;
            using var writer = new FastBufferWriter(size, Allocator.Temp);
            writer.WriteValueSafe(fileName, false);
            writer.WriteValueSafe(chunkCount);
            writer.WriteValueSafe(sender);
            if (IsServer)
            {
                SendToEveryClient(MsgBegin, writer, NetworkDelivery.ReliableFragmentedSequenced);
                ApplyBegin(fileName, chunkCount, sender);
            }
            else
            {
                SendToServer(MsgBegin, writer, NetworkDelivery.ReliableFragmentedSequenced);
            }
        }

        private void AnnounceEnd(string fileName, ulong sender)
        {
            var size = FastBufferWriter.GetWriteSize(fileName, false) + 8;
            using var writer = new FastBufferWriter(size, Allocator.Temp);
            writer.WriteValueSafe(fileName, false);
            writer.WriteValueSafe(sender);
            if (IsServer)
            {
                SendToEveryClient(MsgEnd, writer, NetworkDelivery.ReliableFragmentedSequenced);
                ApplyEnd(fileName, sender);
            }
            else
            {
                SendToServer(MsgEnd, writer, NetworkDelivery.ReliableFragmentedSequenced);
            }
        }

        // ---------------------------------------------------------------------------------------
        // Incoming messages
        //
        // The host forwards a client's traffic to everyone else, provided that client owns the
        // clip. Every peer applies what it did not send itself.
        // ---------------------------------------------------------------------------------------

        private void OnBegin(ulong from, FastBufferReader reader)
        {
            reader.ReadValueSafe(out string fileName, false);
            reader.ReadValueSafe(out int chunkCount);
            reader.ReadValueSafe(out ulong sender);

            // A client must not be able to name a sender it is not, or spoof someone else's clip.
            if (!ClipName.IsSafe(fileName))
            {
                Log.LogWarning($"Refused an unsafe clip name from client {from}.");
                return;
            }

            if (chunkCount <= 0 || chunkCount > Constants.ClipTransfer.MaxChunks) return;

            // For a client's clip the sender on the wire is replaced by the client the message
            // came from, so the value that client wrote is never used.
            if (IsServer && from != NetworkManager.ServerClientId)
            {
                if (!IsOwner(fileName, from)) return;
                sender = from;
                _senderByFile[fileName] = sender;
                // The flow state is reset before the new recipient list is taken, just as it is
                // when the host sends its own clip.
                CleanupFlowState(fileName);
                SetRecipients(fileName, sender);
                var size = FastBufferWriter.GetWriteSize(fileName, false) + 4 + 8;
                using var writer = new FastBufferWriter(size, Allocator.Temp);
                writer.WriteValueSafe(fileName, false);
                writer.WriteValueSafe(chunkCount);
                writer.WriteValueSafe(sender);
                SendToEveryClient(MsgBegin, writer, NetworkDelivery.ReliableFragmentedSequenced);
            }

            // The host's forward also reaches the client that sent the clip, and ApplyBegin drops
            // it there because the sender is the local peer.
            ApplyBegin(fileName, chunkCount, sender);
        }

        private void OnChunk(ulong from, FastBufferReader reader)
        {
            reader.ReadValueSafe(out string fileName, false);
            reader.ReadValueSafe(out int chunkId);
            reader.ReadValueSafe(out int length);
            // The length comes off the wire, so it is checked before the buffer is allocated.
            if (length < 0 || length > ChunkSize) return;
            var data = new byte[length];
            reader.ReadBytesSafe(ref data, length, 0);

            if (IsServer && from != NetworkManager.ServerClientId)
            {
                if (!IsOwner(fileName, from)) return;
                var size = FastBufferWriter.GetWriteSize(fileName, false) + 4 + 4 + length;
                using var writer = new FastBufferWriter(size, Allocator.Temp);
                writer.WriteValueSafe(fileName, false);
                writer.WriteValueSafe(chunkId);
                writer.WriteValueSafe(length);
                writer.WriteBytesSafe(data, length, 0);
                SendToEveryClient(MsgChunk, writer, NetworkDelivery.ReliableFragmentedSequenced);
            }

            // On the client that sent the clip, its own chunks come back from the host and are
            // dropped here because it has no incoming entry for them.
            ApplyChunk(from, fileName, chunkId, data);
        }

        private void OnEnd(ulong from, FastBufferReader reader)
        {
            reader.ReadValueSafe(out string fileName, false);
            reader.ReadValueSafe(out ulong sender);

            if (IsServer && from != NetworkManager.ServerClientId)
            {
                if (!IsOwner(fileName, from)) return;
                sender = from;
                _senderByFile[fileName] = sender;
                var size = FastBufferWriter.GetWriteSize(fileName, false) + 8;
                using var writer = new FastBufferWriter(size, Allocator.Temp);
                writer.WriteValueSafe(fileName, false);
                writer.WriteValueSafe(sender);
                SendToEveryClient(MsgEnd, writer, NetworkDelivery.ReliableFragmentedSequenced);
                // The host holds no bytes for a client's clip. This still gives the flow state and
                // sender entry a lifetime, removing them once the waits run out.
                StartCoroutine(EvictSenderCacheCoroutine(fileName));
            }

            ApplyEnd(fileName, sender);
        }

        /// <summary>
        /// A name already in use belongs to the client that began it. A new name is accepted only
        /// while fewer than 16 are tracked.
        /// </summary>
        private bool IsOwner(string fileName, ulong clientId)
        {
            if (_senderByFile.TryGetValue(fileName, out var owner)) return owner == clientId;
            // A name that is not yet known takes one of the limited slots. Every name then stays
            // until an eviction coroutine removes it.
            return _senderByFile.Count < Constants.ClipTransfer.MaxActiveClips;
        }

        private void ApplyBegin(string fileName, int chunkCount, ulong senderClientId)
        {
            // The sender's own Begin, echoed back by the host, ends here.
            if (LocalId == senderClientId) return;
            // A clip already being received under the same name carries on, and the new
            // announcement is ignored.
            if (_incoming.ContainsKey(fileName)) return;
            if (_incoming.Count >= Constants.ClipTransfer.MaxActiveClips)
            {
                Log.LogDebug($"Ignored '{fileName}', already receiving {_incoming.Count} clips.");
                return;
            }

            if (chunkCount <= 0 || chunkCount > Constants.ClipTransfer.MaxChunks)
            {
                Log.LogWarning($"Refused '{fileName}', {chunkCount} chunks is out of range.");
                AnnounceSkipped(fileName);
                return;
            }
            if (!ClipName.IsSafe(fileName))
            {
                AnnounceSkipped(fileName);
                return;
            }

            try
            {
                var dir = Path.Combine(Recorder.GetOutputDirectory(), "Received");
                Directory.CreateDirectory(dir);
                // The file name carries the sender's id, so the same name from two senders does
                // not collide. Client 3 sending "take.ogg" writes "client3_take.ogg".
                var finalPath = Path.Combine(dir, $"client{senderClientId}_{fileName}");
                var partPath = finalPath + ".part";
                // FileMode.Create cuts short any .part file left from an earlier attempt with the
                // same name.
                var stream = new FileStream(partPath, FileMode.Create, FileAccess.Write, FileShare.None);
                // Receivers record the sender too, because OnAbort checks it.
                _senderByFile[fileName] = senderClientId;
                _incoming[fileName] = new IncomingClip
                {
                    ExpectedChunks = chunkCount,
                    SenderClientId = senderClientId,
                    Stream = stream,
                    PartPath = partPath,
                    FinalPath = finalPath,
                    LastActivity = Time.realtimeSinceStartup
                };
                Log.LogDebug($"Incoming clip '{fileName}' from client {senderClientId}, {chunkCount} chunks.");

                // A name can only have one monitor. A clip that begins again under a name still
                // being watched reuses the running monitor.
                if (_monitoring.Add(fileName))
                    StartCoroutine(MonitorIncomingCoroutine(fileName));
            }
            catch (Exception e)
            {
                if (!DiskSpace.ReportIfOutOfSpace(e, $"'{fileName}'"))
                    Log.LogError($"Failed to open receive file for '{fileName}': {e.Message}");
                AnnounceSkipped(fileName);
            }
        }

        private void ApplyChunk(ulong _, string fileName, int chunkId, byte[] data)
        {
            if (!_incoming.TryGetValue(fileName, out var clip) || clip?.Stream == null) return;
            if (chunkId < 0 || chunkId >= clip.ExpectedChunks) return;
            try
            {
                // Chunks are placed by id, so they can arrive in any order or more than once. A
                // repeat overwrites the same bytes and is counted once by the set. The cast to
                // long keeps the offset from overflowing.
                clip.Stream.Seek((long)chunkId * ChunkSize, SeekOrigin.Begin);
                clip.Stream.Write(data, 0, data.Length);
                clip.ReceivedIds.Add(chunkId);
                clip.LastActivity = Time.realtimeSinceStartup;

                if (clip.ReceivedIds.Count >= clip.ExpectedChunks)
                {
                    // The clip is finalized as soon as its last chunk lands. It does not wait for
                    // the next pass of the monitor.
                    MaybeSendAck(fileName, clip, force: true);
                    FinalizeIncoming(fileName, clip);
                }
                else
                {
                    MaybeSendAck(fileName, clip, force: false);
                }
            }
            catch (Exception e)
            {
                if (!DiskSpace.ReportIfOutOfSpace(e, $"'{fileName}'"))
                    Log.LogError($"Failed to write chunk {chunkId} of '{fileName}': {e.Message}");
                // A write that fails abandons the clip, which also takes this peer off the
                // recipient list.
                CleanupIncoming(fileName, clip);
            }
        }

        private void ApplyEnd(string fileName, ulong senderClientId)
        {
            if (LocalId == senderClientId) return;
            if (!_incoming.TryGetValue(fileName, out var clip) || clip == null) return;
            clip.EndSignaled = true;
            // The last chunk may arrive before End. In that case ApplyChunk has already finalized
            // the clip and removed it, so the lookup above fails.
            if (clip.ReceivedIds.Count >= clip.ExpectedChunks)
                FinalizeIncoming(fileName, clip);
        }

        // ---------------------------------------------------------------------------------------
        // Flow control
        // ---------------------------------------------------------------------------------------

        /// <summary>
        /// Receiver to host. Sent every <see cref="AckIntervalChunks"/> chunks and once the clip is
        /// whole, and also on every pass of the monitor.
        /// </summary>
        private void MaybeSendAck(string fileName, IncomingClip clip, bool force)
        {
            var count = clip.ReceivedIds.Count;
            // With the last acknowledgement at 4, a count of 7 sends nothing, since 7 - 4 is below
            // 4, and a count of 8 sends one.
            if (!force && count - clip.LastAckedCount < AckIntervalChunks) return;
            clip.LastAckedCount = count;

            if (IsServer)
            {
                ApplyAck(fileName, LocalId, count);
                return;
            }
            var size = FastBufferWriter.GetWriteSize(fileName, false) + 4;
            using var writer = new FastBufferWriter(size, Allocator.Temp);
            writer.WriteValueSafe(fileName, false);
            writer.WriteValueSafe(count);
            // An acknowledgement is a single small message, so plain reliable delivery is enough.
            SendToServer(MsgAck, writer, NetworkDelivery.Reliable);
        }

        private void OnAck(ulong from, FastBufferReader reader)
        {
            reader.ReadValueSafe(out string fileName, false);
            reader.ReadValueSafe(out int count);
            // Acknowledgements for names the host is not tracking are dropped, so they cannot
            // create entries.
            if (!_senderByFile.ContainsKey(fileName)) return;
            ApplyAck(fileName, from, count);
        }

        /// <summary>
        /// Host only. Counts never go down, so a stale ack cannot reopen the floor, and an ack from
        /// a client already removed from the recipient list cannot either.
        /// </summary>
        private void ApplyAck(string fileName, ulong receiverId, int count)
        {
            if (!IsServer) return;
            if (!_ackByReceiver.TryGetValue(fileName, out var byReceiver) || byReceiver == null)
            {
                byReceiver = new Dictionary<ulong, int>();
                _ackByReceiver[fileName] = byReceiver;
            }
            // Only a higher count is stored. An acknowledgement that arrives late cannot lower a
            // receiver's count.
            if (!byReceiver.TryGetValue(receiverId, out var previous) || count > previous)
                byReceiver[receiverId] = count;
            // A count of MaxChunks is what AnnounceSkipped sends. It takes that receiver off the
            // list, so a receiver that has finished or given up is no longer waited for.
            if (count >= Constants.ClipTransfer.MaxChunks) DropRecipient(fileName, receiverId);
            RefreshFloor(fileName);
        }

        private void AnnounceDone(string fileName, IncomingClip clip)
        {
            AnnounceSkipped(fileName);
        }

        /// <summary>
        /// A receiver that skipped or abandoned a clip must not hold everyone else back, so it counts
        /// every chunk as read.
        /// </summary>
        private void AnnounceSkipped(string fileName)
        {
            if (IsServer)
            {
                // The host takes itself off the recipient list directly.
                DropRecipient(fileName, LocalId);
                return;
            }
            var size = FastBufferWriter.GetWriteSize(fileName, false) + 4;
            using var writer = new FastBufferWriter(size, Allocator.Temp);
            writer.WriteValueSafe(fileName, false);
            // Reporting MaxChunks, more than any real clip can reach, is how the host knows this
            // receiver is done with the clip.
            writer.WriteValueSafe(Constants.ClipTransfer.MaxChunks);
            SendToServer(MsgAck, writer, NetworkDelivery.Reliable);
        }

        /// <summary>Host only.</summary>
        private void DropRecipient(string fileName, ulong clientId)
        {
            if (!IsServer) return;
            if (!_recipients.TryGetValue(fileName, out var set) || set == null) return;
            if (!set.Remove(clientId)) return;
            RefreshFloor(fileName);
        }

        /// <summary>
        /// Host only. Works out how far the schedule may run. When that has changed, it sends the
        /// figure to the sender, which is what paces it. Called from acknowledgements, recipient
        /// changes and a periodic poll.
        /// </summary>
        private void RefreshFloor(string fileName)
        {
            if (!IsServer) return;
            var floor = GetAckFloor(fileName);
            // ulong.MaxValue marks a clip whose sender is unknown. In that case nothing is sent.
            ulong sender = _senderByFile.TryGetValue(fileName, out var s) ? s : ulong.MaxValue;

            // When the host is the sender, the floor is stored directly.
            if (sender == LocalId)
            {
                // The host's own send loop reads this directly, so no message is needed.
                _sendFloor[fileName] = floor;
                return;
            }

            if (sender == ulong.MaxValue) return;
            // A sender that has left is not sent a floor.
            if (!Enumerable.Contains(Net.ConnectedClientsIds, sender)) return;
            // The floor is sent only when it changes. Without this check, the 50 ms poll would
            // send it again on every pass.
            if (_lastFloorSent.TryGetValue(fileName, out var last) && last == floor) return;
            // Stored before sending, so a failed send is not retried until the floor changes
            // again.
            _lastFloorSent[fileName] = floor;

            var size = FastBufferWriter.GetWriteSize(fileName, false) + 4;
            using var writer = new FastBufferWriter(size, Allocator.Temp);
            writer.WriteValueSafe(fileName, false);
            writer.WriteValueSafe(floor);
            Cmm?.SendNamedMessage(MsgFloor, sender, writer, NetworkDelivery.Reliable);
        }

        /// <summary>
        /// How many chunks every connected recipient has confirmed. A recipient that has not
        /// reported yet counts as being at zero. Once <see cref="FlowStallTimeout"/> has passed since
        /// the clip began, a silent recipient is left out instead. Returns int.MaxValue when nobody
        /// is counted.
        /// </summary>
        private int GetAckFloor(string fileName)
        {
            _ackByReceiver.TryGetValue(fileName, out var byReceiver);
            ulong sender = _senderByFile.TryGetValue(fileName, out var s) ? s : ulong.MaxValue;
            _recipients.TryGetValue(fileName, out var set);

            var stalled = _beginTime.TryGetValue(fileName, out var started)
                        && Time.realtimeSinceStartup - started > FlowStallTimeout;

            var floor = int.MaxValue;
            var counted = false;
            foreach (var id in Net.ConnectedClientsIds)
            {
                // The sender never counts as its own recipient. When no list exists for the clip,
                // every other connected client is counted.
                if (id == sender) continue;
                if (set != null && !set.Contains(id)) continue;
                int count;
                if (byReceiver == null || !byReceiver.TryGetValue(id, out count))
                {
                    if (stalled) continue;
                    count = 0;
                }
                counted = true;
                if (count < floor) floor = count;
            }
            // With acknowledgements at 8 and 4 and a third recipient silent, the floor is 0. After
            // the stall timeout the silent one is left out and the floor becomes 4.
            return counted ? floor : int.MaxValue;
        }

        private void OnFloor(ulong from, FastBufferReader reader)
        {
            reader.ReadValueSafe(out string fileName, false);
            reader.ReadValueSafe(out int floor);
            // Only the host is allowed to set the floor.
            if (from != NetworkManager.ServerClientId) return;
            // Only clips this peer is sending take a floor. A floor for any other name is ignored.
            if (!_outgoingCache.ContainsKey(fileName)) return;
            _sendFloor[fileName] = floor;
        }

        private void Update()
        {
            // Polling the floors lets a recipient that has gone silent past the stall timeout stop
            // holding the sender back.
            if (!IsServer || _recipients.Count == 0) return;
            if (Time.realtimeSinceStartup < _nextFloorPoll) return;
            _nextFloorPoll = Time.realtimeSinceStartup + FlowPollInterval;
            try
            {
                foreach (var name in _recipients.Keys) RefreshFloor(name);
            }
            catch (Exception e)
            {
                Log.LogWarning($"Could not refresh the clip send floor: {e.Message}");
                // After a failure the poll waits 30 s instead of trying again on every frame.
                _nextFloorPoll = Time.realtimeSinceStartup + 30f;
            }
        }

        // ---------------------------------------------------------------------------------------
        // Recovery
        // ---------------------------------------------------------------------------------------

        /// <summary>
        /// Watches a clip while it is being received. The clip is finalized once whole and
        /// acknowledged on every pass. Missing chunks are asked for again once nothing has arrived
        /// for a while. The clip is abandoned when its sender leaves, when nothing arrives for too
        /// long, or after too many attempts.
        /// </summary>
        private IEnumerator MonitorIncomingCoroutine(string fileName)
        {
            var wait = new WaitForSeconds(RetryDelay);
            var startTime = Time.realtimeSinceStartup;
            var attempts = 0;
            var lastCount = -1;
            try
            {
                while (true)
                {
                    yield return wait;
                    // The clip is gone because it was finalized, abandoned or aborted elsewhere,
                    // so the monitor stops.
                    if (!_incoming.TryGetValue(fileName, out var clip) || clip == null) break;
                    if (clip.ReceivedIds.Count >= clip.ExpectedChunks)
                    {
                        FinalizeIncoming(fileName, clip);
                        break;
                    }
                    // Only the host can tell that the sender has left, because it sees the
                    // connected clients list.
                    if (IsServer && clip.SenderClientId != LocalId
                        && !Enumerable.Contains(Net.ConnectedClientsIds, clip.SenderClientId))
                    {
                        Log.LogWarning($"Client {clip.SenderClientId} left, aborting '{fileName}' at {clip.ReceivedIds.Count} of {clip.ExpectedChunks} chunks.");
                        BroadcastAbort(fileName);
                        break;
                    }

                    // A larger clip gets more time to finish, a third of a second per chunk.
                    var allowance = clip.ExpectedChunks / Constants.ClipTransfer.MinRecoveryRate;
                    // Silence is timed from the last chunk that arrived. The slowness limit is
                    // timed from when the monitor started.
                    var silent = Time.realtimeSinceStartup - clip.LastActivity > RecoveryTimeout;
                    var tooSlow = Time.realtimeSinceStartup - startTime > RecoveryTimeout + allowance;
                    if (silent || tooSlow)
                    {
                        var elapsed = Time.realtimeSinceStartup - startTime;
                        var reason = silent ? "no chunk arrived" : "too slow to finish";
                        Log.LogError($"Gave up on clip '{fileName}' after {elapsed:F0}s, {reason} ({clip.ReceivedIds.Count} of {clip.ExpectedChunks} chunks).");
                        CleanupIncoming(fileName, clip);
                        break;
                    }

                    // This acknowledgement is sent on every pass, even when nothing new has
                    // arrived, so an acknowledgement that was lost is sent again.
                    MaybeSendAck(fileName, clip, force: true);
                    // Chunks are still arriving, so nothing is requested again yet.
                    if (Time.realtimeSinceStartup - clip.LastActivity < RetryDelay) continue;

                    // Attempts are only counted once the sender has finished, and start over
                    // whenever more chunks have arrived since the last one.
                    if (clip.EndSignaled)
                    {
                        if (clip.ReceivedIds.Count > lastCount)
                        {
                            lastCount = clip.ReceivedIds.Count;
                            attempts = 0;
                        }
                        attempts++;
                        if (attempts > MaxRetries)
                        {
                            Log.LogError($"Clip '{fileName}' failed after {MaxRetries} recovery attempts, {clip.ReceivedIds.Count} of {clip.ExpectedChunks} chunks arrived.");
                            CleanupIncoming(fileName, clip);
                            break;
                        }
                    }

                    var missing = new List<int>();
                    // Only the first MaxResendChunks missing ids are asked for. Later ones are
                    // requested on the next passes once these arrive.
                    for (var id = 0; id < clip.ExpectedChunks && missing.Count < MaxResendChunks; id++)
                    {
                        if (!clip.ReceivedIds.Contains(id)) missing.Add(id);
                    }
                    if (missing.Count == 0)
                    {
                        FinalizeIncoming(fileName, clip);
                        break;
                    }

                    var state = clip.EndSignaled ? $"attempt {attempts}/{MaxRetries}" : "stalled";
                    Log.LogDebug($"Clip '{fileName}' at {clip.ReceivedIds.Count} of {clip.ExpectedChunks} chunks, requesting {missing.Count} again ({state}).");
                    RequestMissingChunks(fileName, missing.ToArray());
                }
            }
            finally
            {
                // Runs however the loop ends, including when the coroutine is stopped, so the name
                // can be monitored again.
                _monitoring.Remove(fileName);
            }
        }

        /// <summary>Host only. Tells everyone that a clip is abandoned because its sender left.</summary>
        private void BroadcastAbort(string fileName)
        {
            var size = FastBufferWriter.GetWriteSize(fileName, false);
            using var writer = new FastBufferWriter(size, Allocator.Temp);
            writer.WriteValueSafe(fileName, false);
            SendToEveryClient(MsgAbort, writer, NetworkDelivery.Reliable);
            ApplyAbort(fileName);
        }

        private void OnAbort(ulong from, FastBufferReader reader)
        {
            reader.ReadValueSafe(out string fileName, false);
            // Only the host or the clip's own sender may abort it.
            var fromSender = _senderByFile.TryGetValue(fileName, out var sender) && sender == from;
            // A sender recorded from a client's own Begin lets that client abort its clip
            // directly, as well as the host.
            if (from != NetworkManager.ServerClientId && !fromSender) return;
            ApplyAbort(fileName);
        }

        private void ApplyAbort(string fileName)
        {
            if (!_incoming.TryGetValue(fileName, out var clip) || clip == null) return;
            Log.LogWarning($"Clip '{fileName}' was aborted because sender left.");
            CleanupIncoming(fileName, clip);
        }

        /// <summary>Asks again for the listed chunks. The request goes through the host.</summary>
        private void RequestMissingChunks(string fileName, int[] missingIds)
        {
            if (missingIds == null || missingIds.Length == 0) return;
            if (IsServer)
            {
                ServerRouteResend(fileName, missingIds);
                return;
            }
            var size = FastBufferWriter.GetWriteSize(fileName, false) + 4 + missingIds.Length * 4;
            using var writer = new FastBufferWriter(size, Allocator.Temp);
            writer.WriteValueSafe(fileName, false);
            writer.WriteValueSafe(missingIds.Length);
            foreach (var id in missingIds) writer.WriteValueSafe(id);
            SendToServer(MsgResend, writer, NetworkDelivery.ReliableFragmentedSequenced);
        }

        private void OnResendRequest(ulong from, FastBufferReader reader)
        {
            // Registered on the host only, so this always runs on the server.
            var missingIds = ReadIntArray(reader, out var fileName);
            ServerRouteResend(fileName, missingIds);
        }

        /// <summary>
        /// Host only. The host is the sender for its own clips and resends them from the bytes it
        /// still has cached. It holds nothing for anyone else's clip, so it forwards the request to
        /// that clip's sender.
        /// </summary>
        private void ServerRouteResend(string fileName, int[] missingIds)
        {
            if (!IsServer || missingIds.Length == 0) return;
            if (!_senderByFile.TryGetValue(fileName, out var sender))
            {
                Log.LogDebug($"Resend requested for '{fileName}' but no sender is known.");
                return;
            }
            if (sender == LocalId)
            {
                ResendChunks(fileName, missingIds);
                return;
            }

            var size = FastBufferWriter.GetWriteSize(fileName, false) + 4 + missingIds.Length * 4;
            using var writer = new FastBufferWriter(size, Allocator.Temp);
            writer.WriteValueSafe(fileName, false);
            writer.WriteValueSafe(missingIds.Length);
            foreach (var id in missingIds) writer.WriteValueSafe(id);
            Cmm?.SendNamedMessage(MsgForward, sender, writer, NetworkDelivery.ReliableFragmentedSequenced);
        }

        private void OnForward(ulong from, FastBufferReader reader)
        {
            var missingIds = ReadIntArray(reader, out var fileName);
            ResendChunks(fileName, missingIds);
        }

        private static int[] ReadIntArray(FastBufferReader reader, out string fileName)
        {
            reader.ReadValueSafe(out fileName, false);
            reader.ReadValueSafe(out int count);
            // The count comes off the wire, so it is bounded before anything is allocated.
            if (count < 0 || count > MaxResendChunks) return Array.Empty<int>();
            // The count was bounded above, so the allocation is at most MaxResendChunks ints.
            var ids = new int[count];
            for (var i = 0; i < count; i++)
                reader.ReadValueSafe(out ids[i]);
            return ids;
        }

        private void ResendChunks(string fileName, int[] missingIds)
        {
            if (!_outgoingCache.TryGetValue(fileName, out _))
            {
                Log.LogDebug($"Cannot resend '{fileName}', its bytes are no longer cached.");
                return;
            }
            StartCoroutine(ResendChunksCoroutine(fileName, missingIds));
        }

        /// <summary>Sends one chunk per frame instead of sending them all at once.</summary>
        private IEnumerator ResendChunksCoroutine(string fileName, int[] missingIds)
        {
            foreach (var id in missingIds)
            {
                // The cache can be evicted while resending is in progress. In that case the
                // remaining ids are dropped.
                if (!_outgoingCache.TryGetValue(fileName, out var bytes) || bytes == null) yield break;
                SendOneChunk(fileName, id, bytes);
                // Yields after each chunk so that a large request does not flood the connection in
                // a single frame.
                yield return null;
            }
        }

        /// <summary>Closes the part file and moves it to its final name.</summary>
        private void FinalizeIncoming(string fileName, IncomingClip clip)
        {
            // Removed first so that a second call from ApplyEnd or from the monitor finds nothing
            // and does not finalize the clip again.
            _incoming.Remove(fileName);
            // A finished clip is reported the same way as a skipped one. This takes the peer off
            // the recipient list, so it no longer holds the sender back.
            AnnounceDone(fileName, clip);
            // On a receiver this later clears the sender entry for the name, which frees the slot
            // for a new clip under the same name.
            StartCoroutine(EvictSenderCacheCoroutine(fileName));
            try
            {
                clip.Stream?.Flush();
                clip.Stream?.Dispose();
                clip.Stream = null;
                // File.Move does not overwrite an existing file, so an earlier copy with the same
                // name is deleted first.
                if (File.Exists(clip.FinalPath)) File.Delete(clip.FinalPath);
                File.Move(clip.PartPath, clip.FinalPath);
                var length = new FileInfo(clip.FinalPath).Length;
                Log.LogInfo($"Received clip from client {clip.SenderClientId}: '{Path.GetFileName(clip.FinalPath)}' ({length / 1024} KB).");
            }
            catch (Exception e)
            {
                Log.LogError($"Failed to finalize received clip '{fileName}': {e.Message}");
            }
        }

        /// <summary>Drops a clip that will not complete and deletes its part file.</summary>
        private void CleanupIncoming(string fileName, IncomingClip clip)
        {
            _incoming.Remove(fileName);
            AnnounceDone(fileName, clip);
            StartCoroutine(EvictSenderCacheCoroutine(fileName));
            try
            {
                clip.Stream?.Dispose();
                clip.Stream = null;
                if (File.Exists(clip.PartPath)) File.Delete(clip.PartPath);
            }
            catch (Exception e)
            {
                Log.LogDebug($"Could not clean up partial file for '{fileName}': {e.Message}");
            }
        }

        private void OnDestroy()
        {
            // Streams are closed, but the .part files are left on disk.
            foreach (var clip in _incoming.Values)
            {
                try { clip.Stream?.Dispose(); }
                catch { /* already gone */ }
            }
            _incoming.Clear();
            // Cleared only if it still points here, so that another instance is not unset.
            if (Instance == this) Instance = null;
        }

        private readonly Dictionary<string, IncomingClip> _incoming = new Dictionary<string, IncomingClip>();
        private readonly HashSet<string> _monitoring = new HashSet<string>();

        // Sender end: the queue and the bytes being sent.
        private readonly Queue<(string FileName, byte[] Bytes, int ChunkCount)> _pendingBroadcasts
            = new Queue<(string, byte[], int)>();
        private readonly Dictionary<string, byte[]> _outgoingCache = new Dictionary<string, byte[]>();

        // Who sent each clip. IsOwner keeps it at 16 names or fewer.
        private readonly Dictionary<string, ulong> _senderByFile = new Dictionary<string, ulong>();

        /// <summary>
        /// Who a clip is expected to reach, taken from <see cref="LobbyPeers.Listeners"/>.
        /// </summary>
        private readonly Dictionary<string, HashSet<ulong>> _recipients = new Dictionary<string, HashSet<ulong>>();

        private readonly Dictionary<string, int> _sendFloor = new Dictionary<string, int>();

        // Host side of the acknowledgements: who has confirmed how far, and what each sender was
        // last told about it.
        private readonly Dictionary<string, Dictionary<ulong, int>> _ackByReceiver
            = new Dictionary<string, Dictionary<ulong, int>>();
        private readonly Dictionary<string, int> _lastFloorSent = new Dictionary<string, int>();
        private readonly Dictionary<string, float> _beginTime = new Dictionary<string, float>();
        private bool _broadcastPumpRunning;
        private bool _registered;
        private float _nextFloorPoll;

        private sealed class IncomingClip
        {
            public int ExpectedChunks;
            public readonly HashSet<int> ReceivedIds = new HashSet<int>();
            public ulong SenderClientId;
            public FileStream Stream;
            /// <summary>
            /// The paths start empty and are set by ApplyBegin before any chunk is written.
            /// </summary>
            public string PartPath = string.Empty;
            public string FinalPath = string.Empty;
            public float LastActivity;
            /// <summary>
            /// This is the count that was last reported to the host, which MaybeSendAck uses to
            /// space its messages out.
            /// </summary>
            public int LastAckedCount;
            public bool EndSignaled;
        }
    }
}
