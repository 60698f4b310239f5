/*
 * Decides whether footage recorded right now is worth nothing. This is true in orbit when the
 * config allows it, and otherwise when the current level counts as a company moon. The
 * classification is cached per level object and recomputed only when StartOfRound points at a
 * different one. Forget clears the cache so the next call reclassifies. Any exception yields
 * false, so the footage keeps its value.
 */
using System;
using Dawn;

namespace Operator.Cassette;

internal static class CompanyMoon
{
    private static SelectableLevel? _lastLevel;
    private static bool _isCompany;

    internal static bool IsFootageWorthless()
    {
        try
        {
            var start = StartOfRound.Instance;

            // In orbit there is no planet to blame
            if (start.inShipPhase && VideoCameraConfig.WorthlessOrbitFootage.Value)
                return true;

            var level = start.currentLevel;
            if (level == null) return false;

            // The check is a reference comparison, so classification reruns only when the level
            // instance itself changes.
            if (!ReferenceEquals(level, _lastLevel))
            {
                _lastLevel = level;
                _isCompany = Classify(level);
                Plugin.Log.LogDebug(_isCompany
                    ? $"{level.PlanetName} is company moon so footage from it is worth nothing"
                    : $"{level.PlanetName} is an ordinary moon");
            }
            return _isCompany;
        }
        catch
        {
            return false;
        }
    }

    private static bool Classify(SelectableLevel level)
    {
        // Exclusion wins over forcing, and both override the built-in checks below.
        if (Matches(level, VideoCameraConfig.WorthlessMoonsExcluded.Value)) return false;
        if (Matches(level, VideoCameraConfig.WorthlessMoonsForced.Value)) return true;

        if (string.Equals(level.sceneName, "CompanyBuilding", StringComparison.Ordinal)) return true;

        // nothing ever spawns there
        if (!level.spawnEnemiesAndScrap) return true;

        // covers moons tagged as company moons in DawnLib
        try
        {
            // A failing DawnLib lookup is swallowed, and the level is then treated as ordinary.
            var info = level.GetDawnInfo();
            if (info is { } && info.HasTag(Tags.Company)) return true;
        }
        catch
        {
        }

        return false;
    }

    // Compared to the scene name, the planet name, and the name with its number stripped,
    // e.g. "71 Gordion" -> "Gordion".
    private static bool Matches(SelectableLevel level, string raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return false;

        var planet = level.PlanetName ?? string.Empty;
        var dash = planet.IndexOf(' ');
        // Only the text up to the first space is dropped. For a name with no space, the same
        // string is compared twice.
        var bare = dash >= 0 ? planet.Substring(dash + 1) : planet;

        // Config lists are comma-separated, empty entries are skipped and case is ignored.
        foreach (var part in raw.Split(','))
        {
            var name = part.Trim();
            if (name.Length == 0) continue;
            if (string.Equals(name, level.sceneName, StringComparison.OrdinalIgnoreCase)) return true;
            if (string.Equals(name, planet, StringComparison.OrdinalIgnoreCase)) return true;
            if (string.Equals(name, bare, StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }

    internal static void Forget()
    {
        _lastLevel = null;
        _isCompany = false;
    }
}
