using System;
using System.IO;
using System.Threading;

namespace Operator.Recording
{
    /// <summary>
    /// Tells the player once per take that the drive is full, whether ffmpeg or a clip being
    /// received ran into it, instead of one error per failed write.
    /// </summary>
    internal static class DiskSpace
    {
        // ERROR_HANDLE_DISK_FULL and ERROR_DISK_FULL as HRESULTs, and ENOSPC.
        private const int HandleDiskFull = unchecked((int)0x80070027);
        private const int DiskFull = unchecked((int)0x80070070);
        private const int NoSpaceErrno = 28;

        // Set once the full drive was told; ffmpeg's stderr reader and the main thread both report.
        private static int _reported;

        /// <summary>Called as a take starts, so a drive that fills again is told again.</summary>
        internal static void ClearReport()
        {
            Interlocked.Exchange(ref _reported, 0);
        }

        /// <summary>ffmpeg wrote "No space left on device".</summary>
        internal static void ReportEncoderOutOfSpace()
        {
            Report("the recording");
        }

        /// <summary>True when the exception is a full drive, which is then told once; false for anything else.</summary>
        internal static bool ReportIfOutOfSpace(Exception e, string what)
        {
            for (Exception? x = e; x != null; x = x.InnerException)
            {
                if (x is IOException && (x.HResult == DiskFull || x.HResult == HandleDiskFull || x.HResult == NoSpaceErrno))
                {
                    Report(what);
                    return true;
                }
            }
            return false;
        }

        private static void Report(string what)
        {
            if (Interlocked.Exchange(ref _reported, 1) != 0) return;
            Plugin.Log.LogError($"Drive is full, could not write {what}. Free some space to keep recording.");
        }
    }
}
