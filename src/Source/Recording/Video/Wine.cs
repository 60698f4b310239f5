using System;
using System.Runtime.InteropServices;

namespace Operator.Recording;

/// <summary>
/// Whether the game is running under wine (Proton) rather than on native
/// Windows, found through the export that only wine's ntdll has.
/// </summary>
internal static class Wine
{
    /// <summary>
    /// Without ExactSpelling, CharSet.Ansi makes the runtime bind GetModuleHandleA.
    /// </summary>
    [DllImport("kernel32", CharSet = CharSet.Ansi)]
    private static extern IntPtr GetModuleHandle(string name);

    /// <summary>
    /// GetProcAddress has only an ANSI export, so the exact name is bound.
    /// </summary>
    [DllImport("kernel32", ExactSpelling = true, CharSet = CharSet.Ansi)]
    private static extern IntPtr GetProcAddress(IntPtr module, string name);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate IntPtr VersionCall();

    /// <summary>
    /// wine_get_version is looked up at run time rather than imported, so
    /// native Windows does not fail to resolve it.
    /// </summary>
    public static bool IsRunning => Found.Value != null;
    public static string Version => Found.Value ?? "";

    /// <summary>
    /// Detection runs once, on first use.
    /// </summary>
    private static readonly Lazy<string?> Found = new(Detect);

    private static string? Detect()
    {
        IntPtr module;
        IntPtr proc;
        try
        {
            module = GetModuleHandle("ntdll.dll");
            // If ntdll is not loaded or lacks the export, this is not wine.
            if (module == IntPtr.Zero) return null;
            proc = GetProcAddress(module, "wine_get_version");
            if (proc == IntPtr.Zero) return null;
        }
        catch (Exception)
        {
            // Nothing to call into — a native Windows process.
            return null;
        }
        try
        {
            var call = Marshal.GetDelegateForFunctionPointer<VersionCall>(proc);
            // A null version string still counts as wine, reported as "unknown".
            return Marshal.PtrToStringAnsi(call()) ?? "unknown";
        }
        catch (Exception)
        {
            // A pointer was there but could not be read as expected — report
            // wine with a version we could not name rather than crash.
            return "unknown";
        }
    }
}
