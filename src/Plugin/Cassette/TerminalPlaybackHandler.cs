using UnityEngine;

namespace Operator.Cassette
{
    /// Sits on the terminal and runs its cassette playback once a frame.
    internal sealed class TerminalPlaybackHandler : MonoBehaviour
    {
        private Terminal _terminal;

        internal void Bind(Terminal terminal)
        {
            _terminal = terminal;
        }

        /// Overlay follows the screen, playback keeps its source, a file being waited on is checked,
        /// shared playback's round moves on and a transferred recording stays on its monitor.
        private void Update()
        {
            if (_terminal == null)
            {
                return;
            }

            TerminalCassettePlayback.UpdateLayout(_terminal);
            TerminalCassettePlayback.RefreshPlayback(_terminal);
            TerminalCassettePlayback.UpdatePendingReceive(_terminal);
            TerminalCoWatch.Update();
            TerminalMonitorTransfer.Update();
        }
    }
}
