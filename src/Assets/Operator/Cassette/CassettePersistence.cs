using Dawn;

namespace Operator.Cassette;

/// <summary>
/// Reads and writes cassette save state in the current DawnLib save, keyed by
/// a handle allocated per cassette.
/// </summary>
internal static class CassettePersistence
{
    /// <summary>
    /// Keys here use this namespace, not the ContentNamespace used by CassetteLibrary.
    /// </summary>
    private const string Ns = "ralnotra";

    private static readonly NamespacedKey NextHandleKey = NamespacedKey.From(Ns, "cassette_next_handle");

    /// <summary>True while a save is loaded.</summary>
    public static bool IsAvailable => TryGetSave(out _);

    /// <summary>
    /// Both a null result and a throw mean no save is loaded.
    /// </summary>
    private static bool TryGetSave(out PersistentDataContainer save)
    {
        save = null;

        try
        {
            PersistentDataContainer? container = DawnLib.GetCurrentSave();
            if (container == null) return false;
            save = container;
            return true;
        }
        catch
        {
            // GetCurrentSave may throw outside a loaded save. Treat that as "no save right now".
            return false;
        }
    }

    /// <summary>Issues the next free handle for a new cassette and reserves it.</summary>
    public static int AllocateHandle()
    {
        // 0 means no handle. Store and TryLoad reject handles of 0 or below, so a cassette made
        // with no save loaded is never stored.
        if (!TryGetSave(out PersistentDataContainer save)) return 0;

        int next = 1;
        // A missing counter, or a stored value below 1, starts at 1.
        if (save.TryGet(NextHandleKey, out int stored) && stored >= 1)
        {
            next = stored;
        }

        // The next value is written before returning, so calls within one save never hand out the
        // same handle. With 5 stored, this returns 5 and stores 6.
        save.Set(NextHandleKey, next + 1);
        return next;
    }

    /// <summary>Writes a cassette's save state under its handle.</summary>
    public static void Store(int handle, CassetteSaveData data)
    {
        if (handle <= 0 || data == null) return;
        if (!TryGetSave(out PersistentDataContainer save)) return;

        // Overwrites whatever was stored under this handle.
        save.Set(EntryKey(handle), data);
    }

    /// <summary>Reads a cassette's save state back by its handle, nothing stored under it is not an error.</summary>
    public static bool TryLoad(int handle, out CassetteSaveData data)
    {
        data = null;
        if (handle <= 0) return false;
        if (!TryGetSave(out PersistentDataContainer save)) return false;

        if (save.TryGet(EntryKey(handle), out CassetteSaveData? found) && found != null)
        {
            data = found;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Handle 7 is stored as "cassette.7".
    /// </summary>
    private static NamespacedKey EntryKey(int handle) => NamespacedKey.From(Ns, $"cassette.{handle}");
}
