using System.Collections.Generic;

namespace Operator.Cassette
{
    // The prepare round engine, pure logic.
    // Keeping it away from the network lets every branch be tested directly: who is still waiting, that the caption changes only on a count change, and that a stale ready is dropped.
    internal sealed class PrepareRound
    {
        // The name being staged in this round; empty outside a round.
        internal string FileName { get; private set; } = string.Empty;
        /// <summary>
        /// An empty name means no round, so a Begin with an empty name leaves the round inactive
        /// and every report is dropped.
        /// </summary>
        internal bool IsActive => FileName.Length > 0;

        // A round over a file; FileName identifies the round, so a ready report under a stale name is dropped.
        internal void Begin(string fileName, IEnumerable<ulong> clients)
        {
            // Clearing first keeps readies and write-offs from the previous round out of this one,
            // and resets the caption count so it is sent again.
            Clear();
            FileName = fileName;
            foreach (ulong id in clients) _clients.Add(id);
        }

        internal void Clear()
        {
            FileName = string.Empty;
            _clients.Clear();
            _ready.Clear();
            _gaveUp.Clear();
            // -1 never equals a real count, so the first IsNewWaiting of a round always returns
            // true.
            _lastWaiting = -1;
        }

        // Whether this client has reported ready in the current round.
        internal bool IsReady(ulong clientId) => _ready.Contains(clientId);

        // A ready report under the current round.
        // A report under a stale name or outside a round is discarded.
        internal void MarkReady(ulong clientId, string fileName)
        {
            if (!IsActive || fileName != FileName) return;
            _ready.Add(clientId);
        }

        // A client that will not become ready, so the round ends without it.
        // Same staleness rule as a ready report; idempotent.
        internal void MarkGaveUp(ulong clientId, string fileName)
        {
            if (!IsActive || fileName != FileName) return;
            _gaveUp.Add(clientId);
        }

        // Writes off every required client among the connected ones that has not reported ready.
        internal void GiveUpPending(IEnumerable<ulong> connected)
        {
            // Only connected clients are written off; a required client that has left is put in
            // neither set.
            foreach (ulong id in connected)
            {
                // A client already written off is added again without effect, since these are
                // sets.
                if (_clients.Contains(id) && !_ready.Contains(id)) _gaveUp.Add(id);
            }
        }

        // How many required clients are connected and neither ready nor written off.
        internal int CountWaiting(IEnumerable<ulong> connected)
        {
            int waiting = 0;
            foreach (ulong id in connected)
            {
                // Example: required {1,2,3}, connected {1,2,4}, ready {1} gives 1, client 2;
                // client 3 has left and client 4 was never required.
                if (_clients.Contains(id) && !_ready.Contains(id) && !_gaveUp.Contains(id)) waiting++;
            }
            return waiting;
        }

        // True when the count moved, so the caption is sent again only on a change rather than every poll.
        internal bool IsNewWaiting(int waiting)
        {
            if (waiting == _lastWaiting) return false;
            _lastWaiting = waiting;
            return true;
        }

        // The round's outcome: who reported ready, who was written off, and which file.
        // The lists are copies, since the round is cleared right after.
        internal PrepareOutcome Finish()
        {
            PrepareOutcome outcome = new PrepareOutcome(FileName, new List<ulong>(_ready), new List<ulong>(_gaveUp));
            Clear();
            return outcome;
        }

        private readonly HashSet<ulong> _clients = new HashSet<ulong>();
        private readonly HashSet<ulong> _ready = new HashSet<ulong>();
        private readonly HashSet<ulong> _gaveUp = new HashSet<ulong>();
        private int _lastWaiting = -1;
    }
}
