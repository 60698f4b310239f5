using GameNetcodeStuff;

namespace Operator.Recording.Voice;

/// <summary>
/// Whether a flea is clinging to a player's head, which muffles their voice.
/// </summary>
internal static class EnemyVoiceMuffle
{
    private static CentipedeAI? _localFlea;

    public static void SetFlea(CentipedeAI flea) => _localFlea = flea;

    /// <summary>
    /// Only the flea stored here is forgotten, so a different flea letting go does not clear the
    /// one still holding on.
    /// </summary>
    public static void ClearFlea(CentipedeAI flea)
    {
        if (_localFlea == flea) _localFlea = null;
    }

    /// <summary>
    /// The flea that reported holding the local player is checked first;
    /// otherwise every flea is looked through.
    /// </summary>
    public static bool IsLocalFleaMuffled(GameNetcodeStuff.PlayerControllerB? local)
    {
        var flea = _localFlea;
        // A stored flea that has died or moved to someone else falls through to the full scan.
        if (local != null && flea != null && flea.clingingToPlayer == local && !flea.isEnemyDead)
            return true;
        return IsFleaMuffled(local);
    }

    /// <summary>Whether a living flea is clinging to this player.</summary>
    public static bool IsFleaMuffled(PlayerControllerB? player)
    {
        if (player == null) return false;
        var list = CentipedeAI.allCentipedes;
        if (list == null) return false;
        for (var i = 0; i < list.Count; i++)
        {
            var cent = list[i];
            // Null slots and dead fleas are skipped, so a corpse still marked as clinging does not
            // muffle.
            if (cent == null || cent.isEnemyDead) continue;
            if (cent.clingingToPlayer == player) return true;
        }
        return false;
    }
}
