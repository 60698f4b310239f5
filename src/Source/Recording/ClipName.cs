using System;

namespace Operator.Recording
{
    /// <summary>
    /// Checks on a clip's file name before it is joined onto a recordings folder. Names come
    /// from other players and from save files, so only a bare file name passes.
    /// </summary>
    internal static class ClipName
    {
        private static readonly char[] Invalid = { '"', '*', '/', ':', '<', '>', '?', '\\', '|' };

        private static readonly string[] Devices = { "CON", "PRN", "AUX", "NUL" };

        /// <summary>
        /// True for a plain file name such as <c>VideoCamera_2026-01-01_10-00-00_c0.mp4</c>: no
        /// folder separators, no "..", no characters a file name cannot hold, not a device name.
        /// </summary>
        internal static bool IsSafe(string? name)
        {
            if (string.IsNullOrEmpty(name) || name == "." || name.Contains("..")) return false;
            foreach (char c in name)
                if (c < ' ' || Array.IndexOf(Invalid, c) >= 0) return false;
            int dot = name.IndexOf('.');
            return !IsDeviceName(dot < 0 ? name : name.Substring(0, dot));
        }

        /// <summary>
        /// True when the stem is one of Windows' reserved device names, which open the device
        /// instead of a file whatever extension follows.
        /// </summary>
        internal static bool IsDeviceName(string stem)
        {
            if (string.IsNullOrEmpty(stem)) return false;
            string s = stem.ToUpperInvariant();
            if (Array.IndexOf(Devices, s) >= 0) return true;
            return s.Length == 4 && (s.StartsWith("COM", StringComparison.Ordinal) || s.StartsWith("LPT", StringComparison.Ordinal))
                && s[3] >= '1' && s[3] <= '9';
        }
    }
}
