/*
 * Samples a camera every quarter second to record how long each spawned enemy and each player
 * corpse stays visible, how well the enemy is framed, whether it died soon after being seen, and
 * whether it shared the frame with another bountied type. Finalize turns these per-instance
 * records into EnemyRow values, which Serialize and Parse carry through a ';'/'=' text form.
 * GetValue merges rows per enemy type, multiplies each type's configured bounty by danger and
 * summed bonuses, then shrinks the total once per distinct filmed body. Claim stamps first-footage
 * flags against the save through FirstFootage. The static level-scrap total sets the danger
 * stamped on each newly seen enemy.
 */
using System;
using System.Collections.Generic;
using System.Text;
using GameNetcodeStuff;
using Operator;
using UnityEngine;

namespace Operator.Cassette;

/// <summary>
/// Per-enemy-type bounty: anything with a bounty in CassetteBountyConfig pays, scaled by danger.
/// </summary>
internal sealed class EnemyBountyTracker
{
    // Flag bits of a ledger row.
    const int OldCloseFlag = 1;
    const int KillFlag = 1 << 1;
    const int FirstFlag = 1 << 2;
    const int SharedFlag = 1 << 3;
    /// <summary>
    /// ClientFlags leaves out FirstFlag, so Parse without its second argument set to true strips
    /// first-footage marks, and OldCloseFlag is never kept in any parsed row.
    /// </summary>
    const int ClientFlags = KillFlag | SharedFlag;
    /// <summary>
    /// Immutable per-target row; WithFlags and WithDanger return copies that differ in one field.
    /// Body rows built by Finalize carry the player name, flags 0, danger 1 and frame 0.
    /// </summary>
    public readonly struct EnemyRow
    {
        /// <summary>
        /// True for a dead player's body, which sits outside the enemy bounty and lowers the
        /// tape's value instead.
        /// </summary>
        public readonly bool IsBody;
        public readonly string Name;
        public readonly float Seconds;
        /// <summary>2 killed, 4 first footage, 8 shared; legacy rows used 1 for close.</summary>
        public readonly int Flags;
        /// <summary>Legacy packed rows did not carry frame or danger.</summary>
        public readonly float Danger;
        /// <summary>
        /// Best framing score seen, from GetFrameScore; Parse clamps it to 0..1.
        /// </summary>
        public readonly float Frame;
        public EnemyRow(bool isBody, string name, float seconds, int flags, float danger, float frame)
        {
            IsBody = isBody;
            Name = name;
            Seconds = seconds;
            Flags = flags;
            Danger = danger;
            Frame = frame;
        }
        public EnemyRow WithFlags(int flags) => new EnemyRow(IsBody, Name, Seconds, flags, Danger, Frame);
        public EnemyRow WithDanger(float danger) => new EnemyRow(IsBody, Name, Seconds, Flags, danger, Frame);
    }

    /// <summary>
    /// Holds the row list it is given by reference and only adds the text form.
    /// </summary>
    public readonly struct BountyTotals
    {
        public readonly IReadOnlyList<EnemyRow> Rows;
        public BountyTotals(IReadOnlyList<EnemyRow> rows)
        {
            Rows = rows;
        }

        /// <summary>Compact ASCII round-trip instead of JSON:
        /// <c>e=Bunker Spider=9.25=2=1.25=0.75</c>, rows separated by ';'.</summary>
        public string Serialize()
        {
            // Capacity is a rough guess of 40 characters per row.
            StringBuilder s = new StringBuilder(Rows.Count * 40);
            for (int i = 0; i < Rows.Count; i++)
            {
                EnemyRow row = Rows[i];
                if (i > 0) s.Append(';');
                // Field order is kind, name, seconds, flags, danger, frame, which Parse reads
                // back; for example a body filmed 3.5 s gives b=Player=3.50=0=1.00=0.00.
                s.Append(row.IsBody ? 'b' : 'e').Append('=')
                 .Append(CleanName(row.Name)).Append('=')
                 .Append(Fixed(row.Seconds)).Append('=')
                 .Append(row.Flags.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append('=')
                 .Append(Fixed(row.Danger)).Append('=')
                 .Append(Fixed(row.Frame));
            }

            return s.ToString();
        }
        /// <summary>
        /// Two decimals in the invariant culture, so 9.256 becomes "9.26" with a dot in every
        /// locale, matching the invariant parsing in Parse.
        /// </summary>
        static string Fixed(float v) => v.ToString("F2",
            System.Globalization.CultureInfo.InvariantCulture);
        /// <summary>
        /// Null or empty names become "Unknown", and the separators are swapped out so a name
        /// cannot split a row or a field: "A;B=C" is written as "A,B_C".
        /// </summary>
        static string CleanName(string s) => string.IsNullOrEmpty(s)
            ? "Unknown"
            : s.Replace(';', ',').Replace('=', '_');
    }

    /// <summary>
    /// Per-type merge built by GetTypes: flags are OR-ed, danger and frame keep their maximum.
    /// </summary>
    readonly struct TypeShot
    {
        public readonly int Flags;
        public readonly float Danger;
        public readonly float Frame;
        public TypeShot(int flags, float danger, float frame)
        {
            Flags = flags;
            Danger = danger;
            Frame = frame;
        }
    }

    internal static string Serialize(IReadOnlyList<EnemyRow> rows)
    {
        return new BountyTotals(rows).Serialize();
    }

    /// <summary>
    /// Malformed entries are skipped, not fatal. An entry needs 4 to 6 fields: kind, name, seconds,
    /// flags, then optional danger (default 1) and frame (default 0).
    /// </summary>
    internal static List<EnemyRow> Parse(string breakdown, bool trusted = false)
    {
        List<EnemyRow> rows = new List<EnemyRow>();
        if (string.IsNullOrEmpty(breakdown)) return rows;

        string[] entries = breakdown.Split(';');
        // The MaxRows cap counts accepted rows only, so skipped entries do not use up the limit.
        for (int i = 0; i < entries.Length && rows.Count < Constants.Bounty.MaxRows; i++)
        {
            string[] f = entries[i].Split('=');
            if (f.Length < 4 || f.Length > 6) continue;
            // NaN seconds are dropped; infinities pass here and are clamped below, +∞ to
            // MaxRowTime and −∞ to 0.
            if (!float.TryParse(f[2], System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out float secs) ||
                float.IsNaN(secs)) continue;
            int packed = 0;
            if (!int.TryParse(f[3], System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out packed)) continue;
            float danger = 1f;
            if (f.Length >= 5 &&
                !float.TryParse(f[4], System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out danger))
                continue;
            float frame = 0f;
            if (f.Length == 6 &&
                !float.TryParse(f[5], System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out frame))
                continue;
            if (float.IsNaN(danger) || float.IsNaN(frame)) continue;
            // Rows with fewer than six fields that have bit 1 set get full framing, so "e=X=5=1"
            // ends with frame 1 and flags 0.
            if (f.Length < 6 && (packed & OldCloseFlag) != 0) frame = 1f;
            // Any kind other than "b" counts as an enemy. Flags are masked: packed 7 becomes 2
            // normally and 6 when the second argument is true.
            rows.Add(new EnemyRow(
                f[0] == "b",
                f[1],
                Mathf.Clamp(secs, 0f, Constants.Bounty.MaxRowTime),
                packed & (trusted
                    ? KillFlag | FirstFlag | SharedFlag
                    : ClientFlags),
                Mathf.Clamp(danger, Constants.Bounty.MinDanger, Constants.Bounty.MaxDanger),
                Mathf.Clamp01(frame)));
        }
        return rows;
    }

    /// <summary>
    /// Rows shorter than MinSecondsForBounty are ignored. Bodies are counted by distinct name,
    /// case-insensitively, so two rows for the same player count once. Enemy rows are kept only for
    /// types whose configured bounty is positive.
    /// </summary>
    static Dictionary<string, TypeShot> GetTypes(IReadOnlyList<EnemyRow> rows, out int bodies)
    {
        float minSeconds = VideoCameraConfig.MinSecondsForBounty.Value;
        Dictionary<string, TypeShot> best = new Dictionary<string, TypeShot>(StringComparer.OrdinalIgnoreCase);
        HashSet<string> bodyTypes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < rows.Count; i++)
        {
            EnemyRow row = rows[i];
            if (row.Seconds < minSeconds) continue;
            if (row.IsBody)
            {
                bodyTypes.Add(row.Name);
                continue;
            }

            bool payable = CassetteBountyConfig.TryGetBounty(row.Name, out int bounty) && bounty > 0;
            if (!payable) continue;

            // A missing key yields a default TypeShot with flags, danger and frame 0, so the first
            // row's values pass through the OR and Max unchanged.
            best.TryGetValue(row.Name, out TypeShot prev);
            int flags = prev.Flags | row.Flags;
            best[row.Name] = new TypeShot(flags,
                Mathf.Max(prev.Danger, row.Danger),
                Mathf.Max(prev.Frame, row.Frame));
        }
        bodies = bodyTypes.Count;
        return best;
    }

    /// <summary>
    /// Bonuses add to one multiplier rather than compounding. For example, bounty 100, danger 1.5,
    /// frame 0.5 and only the kill flag adds 100 × 1.5 × (1 + 0.5·FramingBonus + KillBonus).
    /// </summary>
    internal static int GetValue(IReadOnlyList<EnemyRow> rows)
    {
        Dictionary<string, TypeShot> best = GetTypes(rows, out int bodies);

        float total = 0f;
        foreach (KeyValuePair<string, TypeShot> kv in best)
        {
            CassetteBountyConfig.TryGetBounty(kv.Key, out int bounty);
            float mult = 1f + Constants.Bounty.FramingBonus * kv.Value.Frame;
            if ((kv.Value.Flags & KillFlag) != 0) mult += Constants.Bounty.KillBonus;   // killed it
            if ((kv.Value.Flags & FirstFlag) != 0) mult += Constants.Bounty.FirstFootageBonus;   // first footage of this type
            if ((kv.Value.Flags & SharedFlag) != 0) mult += Constants.Bounty.SharedShotBonus;  // 2+ types in one clip
            total += bounty * kv.Value.Danger * mult;
        }

        // The penalty is a percent clamped to the config range and turned into the fraction kept
        // per body; a penalty of 20 keeps 0.8.
        float penaltyKeep = 1f - Mathf.Clamp(VideoCameraConfig.DeadBodyPenalty.Value, Constants.ConfigRanges.DeadBodyPenaltyMin, Constants.ConfigRanges.DeadBodyPenaltyMax) / 100f;
        // The cut compounds per distinct body: two bodies at 20 keep 0.8² = 0.64 of the total, and
        // no bodies keep all of it.
        total *= Mathf.Pow(penaltyKeep, bodies);

        // Max keeps the rounded bounty part from going negative, so the flat base is the lowest
        // result.
        return VideoCameraConfig.FlatBaseValue.Value + Mathf.Max(0, Mathf.RoundToInt(total));
    }

    /// <summary>A copy with every enemy row set to the given danger; body rows stay as they are.</summary>
    internal static List<EnemyRow> SetDanger(IReadOnlyList<EnemyRow> rows, float danger)
    {
        // Builds a new list and leaves the input untouched.
        List<EnemyRow> scaled = new List<EnemyRow>(rows.Count);
        for (int i = 0; i < rows.Count; i++)
            scaled.Add(rows[i].IsBody ? rows[i] : rows[i].WithDanger(danger));
        return scaled;
    }

    /// <summary>Only the rows filmed at least the minimum seconds.</summary>
    internal static List<EnemyRow> Counted(IReadOnlyList<EnemyRow> rows)
    {
        // Uses the same threshold as GetTypes and Claim; a row at exactly the minimum is kept.
        float minSeconds = VideoCameraConfig.MinSecondsForBounty.Value;
        List<EnemyRow> kept = new List<EnemyRow>(rows.Count);
        for (int i = 0; i < rows.Count; i++)
            if (rows[i].Seconds >= minSeconds) kept.Add(rows[i]);
        return kept;
    }

    /// <summary>
    /// First Footage decides once, when the tape is finished. Marks from prior rows count;
    /// only newly credited types mark the save. Only the first counted row of a type keeps the flag.
    /// </summary>
    internal static List<EnemyRow> Claim(IReadOnlyList<EnemyRow> rows, IReadOnlyList<EnemyRow> prior = null)
    {
        // Types already flagged in prior or current rows start out credited, so they never trigger
        // a save check or a new mark.
        HashSet<string> credited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (prior != null)
            foreach (EnemyRow r in prior)
                if (!r.IsBody && ((r.Flags & FirstFlag) != 0))
                    credited.Add(r.Name);

        foreach (EnemyRow r in rows)
            if (!r.IsBody && ((r.Flags & FirstFlag) != 0))
                credited.Add(r.Name);

        // Types newly credited by this call; they are written to the save at the end.
        List<string> previously = new List<string>();
        // Only payable types filmed long enough are checked. IsNew is false when no save can be
        // read, so nothing new is credited then.
        foreach (string type in GetTypes(rows, out _).Keys)
        {
            if (credited.Contains(type) || !FirstFootage.IsNew(type)) continue;
            credited.Add(type);
            previously.Add(type);
        }

        float minSeconds = VideoCameraConfig.MinSecondsForBounty.Value;
        List<EnemyRow> final = new List<EnemyRow>(rows.Count);
        // Types that have already received the flag in this pass. Because of short-circuiting, Add
        // runs only for counted, credited rows, so a short or unpaid earlier row does not use up
        // the type's flag.
        HashSet<string> shared = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (EnemyRow r in rows)
        {
            bool counted = !r.IsBody && r.Seconds >= minSeconds &&
                           CassetteBountyConfig.TryGetBounty(r.Name, out int bounty) && bounty > 0;
            bool claimed = counted && credited.Contains(r.Name) && shared.Add(r.Name);
            // Every other row has the bit cleared, bodies included. With a 1 s minimum, rows
            // Spider 0.5 s, 4 s and 6 s for a new type give the flag only to the 4 s row.
            final.Add(claimed ? r.WithFlags(r.Flags | FirstFlag) : r.WithFlags(r.Flags & ~FirstFlag));
        }

        // The save is touched once, after all flags are set, and only when something new was
        // credited.
        if (previously.Count > 0) FirstFootage.Mark(previously);
        return final;
    }

    // Scrap left on the level gauges the danger.
    static float _levelScrap;
    /// <summary>
    /// Static, so it is shared by all tracker instances. It stays at its last count until
    /// ClearLevelScrap or CountLevelScrap runs again.
    /// </summary>
    internal static float LevelScrap => _levelScrap;

    internal static void ClearLevelScrap()
    {
        _levelScrap = 0f;
    }

    /// <summary>Sums the value of scrap still lying on the level.</summary>
    internal static void CountLevelScrap()
    {
        // Scrap in the ship room, in the elevator, or held by a player does not count as left on
        // the level.
        float total = 0f;
        foreach (GrabbableObject g in UnityEngine.Object.FindObjectsOfType<GrabbableObject>())
        {
            if (g == null || g.itemProperties == null || !g.itemProperties.isScrap) continue;
            if (g.isInShipRoom || g.isInElevator || g.isHeld) continue;
            total += g.scrapValue;
        }

        _levelScrap = total;
    }

    internal static float GetDanger()
    {
        // No counted scrap gives a neutral danger of 1. Otherwise scrap worth twice
        // DangerReference gives 2, clamped to the danger range.
        if (_levelScrap <= 0f) return 1f;
        return Mathf.Clamp(_levelScrap / Constants.Bounty.DangerReference, Constants.Bounty.MinDanger, Constants.Bounty.MaxDanger);
    }

    /// <summary>
    /// Records are keyed by Unity instance id, one per enemy or body, and last for the tracker's
    /// life. _seen is rebuilt each sample for MarkShared.
    /// </summary>
    readonly Dictionary<int, EnemyRecord> _records = new Dictionary<int, EnemyRecord>();
    readonly Dictionary<int, BodyRecord> _bodies = new Dictionary<int, BodyRecord>();
    readonly List<EnemyRecord> _seen = new List<EnemyRecord>();
    readonly Camera _camera;
    readonly float _sampleInterval;
    float _sampleAccum;
    /// <summary>
    /// Set by any Update that gets past the camera and worthless-footage checks, even before a full
    /// interval has built up. Finalize returns no rows until it is set.
    /// </summary>
    bool _banked;

    /// <summary>
    /// Per-instance accumulators. Renderers are looked up on the first sighting and then reused.
    /// </summary>
    sealed class EnemyRecord
    {
        public float Seconds;
        public float LastSeenTime;
        public float Frame;
        /// <summary>Seen in the same sample as another bountied type.</summary>
        public bool Shared;
        public bool Killed;
        public string TypeName = "Unknown";
        /// <summary>Danger when the enemy was first filmed.</summary>
        public float Danger = 1f;
        public Renderer[] Renderers;
    }

    sealed class BodyRecord
    {
        public float Seconds;
        public string PlayerName = "Player";
    }

    public EnemyBountyTracker(Camera camera)
    {
        _camera = camera;
        // The sampling interval is fixed at a quarter second.
        _sampleInterval = 0.25f;
    }

    /// <summary>
    /// Each sample credits the whole accumulated time to every visible target: three 0.1 s frames
    /// reach 0.3 ≥ 0.25, and each enemy seen then gains 0.3 s.
    /// </summary>
    public void Update(float dt)
    {
        if (_camera == null) return;
        // Footage filmed while it is worthless counts toward nothing.
        if (CompanyMoon.IsFootageWorthless()) { _sampleAccum = 0f; return; }
        _banked = true;

        _sampleAccum += dt;
        if (_sampleAccum < _sampleInterval) return;
        float sampleDt = _sampleAccum;
        _sampleAccum = 0f;

        // The frustum and camera position are computed once per sample and shared by the body and
        // enemy checks.
        var frustum = GeometryUtility.CalculateFrustumPlanes(_camera);
        Vector3 camPos = _camera.transform.position;

        StartOfRound round = StartOfRound.Instance;
        // A mask of 0 skips the line-of-sight test entirely.
        int losMask = round.collidersAndRoomMaskAndDefault;
        float now = Time.time;

        // Bodies are handled before enemies, so they still count when SpawnedEnemies is null.
        TrackDeadBodies(round, frustum, camPos, losMask, sampleDt);

        // Enemies. DeadBodyInfo (player ragdolls) is separate and is not in this list.
        RoundManager rm = RoundManager.Instance;
        if (rm.SpawnedEnemies == null) return;

        // Cleared so shared marks reflect only enemies visible in this sample.
        _seen.Clear();
        foreach (EnemyAI enemy in rm.SpawnedEnemies)
        {
            if (enemy == null) continue;

            int id = enemy.GetInstanceID();
            _records.TryGetValue(id, out EnemyRecord record);

            // Dead enemies never gain seconds. A kill counts only if the enemy was recorded and
            // last seen within KillWindow, so an enemy first seen after death earns nothing.
            if (enemy.isEnemyDead)
            {
                // Died while on the clip: stamp the kill flag. Keeps the record open so the
                // ragdoll's continued visibility does not spawn a separate entry or keep adding
                // seconds.
                if (record != null && !record.Killed &&
                    now - record.LastSeenTime <= Constants.Bounty.KillWindow)
                    record.Killed = true;
                continue;
            }

            Bounds? boundsNullable = TryGetWorldBounds(enemy);
            // Tests run in order: bounds, frustum, distance, then a linecast to the bounds centre.
            // An enemy whose centre is blocked is skipped even if part of it shows.
            if (boundsNullable == null || !GeometryUtility.TestPlanesAABB(frustum, boundsNullable.Value)) continue;
            Bounds bounds = boundsNullable.Value;

            float distToCenter = Vector3.Distance(camPos, bounds.center);
            if (distToCenter > Constants.Bounty.MaxDistance) continue;
            if (losMask != 0 && Physics.Linecast(camPos, bounds.center, losMask, QueryTriggerInteraction.Ignore)) continue;

            if (record == null)
            {
                // Danger is fixed at first sighting from the current scrap count; later counts do
                // not change it.
                record = new EnemyRecord { TypeName = GetTypeName(enemy), Danger = GetDanger() };
                _records[id] = record;
            }
            if (record.Renderers == null) record.Renderers = GetRenderers(enemy);
            float frame = GetFrameScore(GetCoverage(record.Renderers, bounds));
            // Framing keeps the best value across samples.
            if (frame > record.Frame) record.Frame = frame;
            record.Seconds += sampleDt;
            record.LastSeenTime = now;
            // Only payable types enter _seen, so enemies without a bounty cannot trigger the
            // shared bonus.
            if (CassetteBountyConfig.TryGetBounty(record.TypeName, out int bounty) && bounty > 0)
                _seen.Add(record);
        }

        MarkShared();
    }

    /// <summary>Stamped on the records just sampled: a type here is on screen with another type
    /// in the frame this pass, which is what the shared bonus pays for.</summary>
    void MarkShared()
    {
        // Needs at least two sampled records with at least two distinct type names; two enemies of
        // one type do not qualify. Once set, Shared is never cleared.
        if (_seen.Count < 2) return;
        bool mixed = false;
        for (int i = 1; i < _seen.Count && !mixed; i++)
            mixed = !string.Equals(_seen[i].TypeName, _seen[0].TypeName, StringComparison.OrdinalIgnoreCase);
        if (!mixed) return;
        foreach (EnemyRecord record in _seen) record.Shared = true;
    }

    /// <summary>
    /// Inactive children are included, so renderers that turn on later are found; GetCoverage
    /// filters by state each time.
    /// </summary>
    static Renderer[] GetRenderers(EnemyAI enemy)
    {
        List<Renderer> renderers = new List<Renderer>();
        foreach (Renderer renderer in enemy.GetComponentsInChildren<Renderer>(true))
            if (renderer is MeshRenderer or SkinnedMeshRenderer)
                renderers.Add(renderer);
        return renderers.ToArray();
    }

    /// <summary>
    /// Unites the enabled, active renderers on layers the camera draws, falling back to the
    /// collider bounds if none qualify. Projects the 8 corners into viewport space and returns the
    /// on-screen area as a 0..1 share of the screen: x 0.5..1.3 and y 0.2..0.6 clip to 0.5 × 0.4 =
    /// 0.2.
    /// </summary>
    float GetCoverage(Renderer[] renderers, Bounds fallback)
    {
        bool any = false;
        Bounds clipped = fallback;
        foreach (Renderer renderer in renderers)
        {
            if (renderer == null || !renderer.enabled || !renderer.gameObject.activeInHierarchy) continue;
            if ((_camera.cullingMask & (1 << renderer.gameObject.layer)) == 0) continue;
            if (!any) { clipped = renderer.bounds; any = true; }
            else clipped.Encapsulate(renderer.bounds);
        }

        Vector3 center = clipped.center;
        Vector3 extents = clipped.extents;
        float minX = 1f, minY = 1f, maxX = 0f, maxY = 0f;
        bool visible = false;
        // Bits 0, 1 and 2 of i pick the sign on x, y and z, covering all eight corners.
        for (int i = 0; i < 8; i++)
        {
            Vector3 corner = center + new Vector3(
                (i & 1) == 0 ? -extents.x : extents.x,
                (i & 2) == 0 ? -extents.y : extents.y,
                (i & 4) == 0 ? -extents.z : extents.z);
            Vector3 viewport = _camera.WorldToViewportPoint(corner);
            if (viewport.z <= 0f) return 1f; // center stayed in view, so this close is full framing
            visible = true;
            minX = Mathf.Min(minX, viewport.x);
            minY = Mathf.Min(minY, viewport.y);
            maxX = Mathf.Max(maxX, viewport.x);
            maxY = Mathf.Max(maxY, viewport.y);
        }
        if (!visible) return 0f;
        float left = Mathf.Max(minX, 0f), bottom = Mathf.Max(minY, 0f);
        float right = Mathf.Min(maxX, 1f), top = Mathf.Min(maxY, 1f);
        return Mathf.Max(0f, right - left) * Mathf.Max(0f, top - bottom);
    }

    /// <summary>
    /// Piecewise-linear lookup that expects FramingKeys sorted by ascending x with at least one
    /// key. With keys (0.1, 0.2) and (0.3, 0.6), coverage 0.2 gives t = 0.5 and a score of 0.4.
    /// Coverage above the last key gets the last y.
    /// </summary>
    static float GetFrameScore(float coverage)
    {
        Vector2[] keys = Constants.Bounty.FramingKeys;
        if (coverage <= keys[0].x) return keys[0].y; // a head, a claw, the underside: a nosy peek
        for (int i = 1; i < keys.Length; i++)
        {
            if (coverage > keys[i].x) continue;
            float t = Mathf.InverseLerp(keys[i - 1].x, keys[i].x, coverage);
            return Mathf.Lerp(keys[i - 1].y, keys[i].y, t);
        }
        return keys[keys.Length - 1].y;
    }

    /// <summary>
    /// Bodies pass the same frustum, distance and line-of-sight tests as enemies but gain only
    /// seconds, with no framing or kill tracking. They are keyed by the DeadBodyInfo instance.
    /// </summary>
    void TrackDeadBodies(StartOfRound round, Plane[] planes, Vector3 camPos, int losMask, float sampleDt)
    {
        // Player ragdolls are DeadBodyInfo, which EnemyAI.isEnemyDead never covers; filmed bodies
        // lower the tape's value.
        if (round.allPlayerScripts == null) return;

        foreach (PlayerControllerB player in round.allPlayerScripts)
        {
            if (player == null) continue;
            DeadBodyInfo body = player.deadBody;
            if (body == null || !body.gameObject.activeInHierarchy) continue;
            if (body.isInShip || body.deactivated) continue;
            if (body.grabBodyObject != null && body.grabBodyObject.isHeld) continue; // being carried

            Bounds? boundsNullable = TryGetBodyBounds(body);
            if (boundsNullable == null || !GeometryUtility.TestPlanesAABB(planes, boundsNullable.Value)) continue;
            Bounds bounds = boundsNullable.Value;

            float distToCenter = Vector3.Distance(camPos, bounds.center);
            if (distToCenter > Constants.Bounty.MaxDistance) continue;
            if (losMask != 0 && Physics.Linecast(camPos, bounds.center, losMask, QueryTriggerInteraction.Ignore)) continue;

            int id = body.GetInstanceID();
            if (!_bodies.TryGetValue(id, out BodyRecord record))
            {
                record = new BodyRecord { PlayerName = GetPlayerName(player) };
                _bodies[id] = record;
            }
            record.Seconds += sampleDt;
        }
    }

    /// <summary>
    /// Does not reset any state, so calling it again rebuilds the same rows. FirstFlag is left
    /// unset here for Claim to decide.
    /// </summary>
    public BountyTotals Finalize()
    {
        List<EnemyRow> rows = new List<EnemyRow>();
        if (!_banked) return new BountyTotals(rows);
        foreach (KeyValuePair<int, EnemyRecord> kv in _records)
        {
            EnemyRecord r = kv.Value;
            if (r.Seconds <= 0) continue;
            int flags = (r.Killed ? KillFlag : 0) | (r.Shared ? SharedFlag : 0);
            rows.Add(new EnemyRow(false, r.TypeName, r.Seconds, flags, r.Danger, r.Frame));
        }
        foreach (KeyValuePair<int, BodyRecord> kv in _bodies)
        {
            BodyRecord b = kv.Value;
            if (b.Seconds <= 0) continue;
            rows.Add(new EnemyRow(true, b.PlayerName, b.Seconds, 0, 1f, 0f));
        }
        return new BountyTotals(rows);
    }

    /// <summary>
    /// The name returned here is the key for bounty lookups. enemyName comes first, then the asset
    /// name, then "Unknown".
    /// </summary>
    static string GetTypeName(EnemyAI enemy)
    {
        if (enemy.enemyType != null && !string.IsNullOrWhiteSpace(enemy.enemyType.enemyName))
            return enemy.enemyType.enemyName;
        return enemy.enemyType != null ? enemy.enemyType.name : "Unknown";
    }

    static string GetPlayerName(PlayerControllerB player)
    {
        if (!string.IsNullOrWhiteSpace(player.playerUsername)) return player.playerUsername;
        return "Player";
    }

    /// <summary>
    /// Prefers the skinned mesh, then any renderer, then a collider; null makes the caller skip the
    /// body.
    /// </summary>
    static Bounds? TryGetBodyBounds(DeadBodyInfo body)
    {
        SkinnedMeshRenderer skinned = body.GetComponentInChildren<SkinnedMeshRenderer>();
        if (skinned != null) return skinned.bounds;

        Renderer renderer = body.GetComponentInChildren<Renderer>();
        if (renderer != null) return renderer.bounds;

        Collider collider = body.GetComponentInChildren<Collider>();
        if (collider != null) return collider.bounds;

        return null;
    }

    /// <summary>
    /// For enemies the collider comes first, on the root and then on children, and a renderer is
    /// the fallback.
    /// </summary>
    static Bounds? TryGetWorldBounds(EnemyAI enemy)
    {
        Collider collider = enemy.GetComponent<Collider>();
        if (collider == null) collider = enemy.GetComponentInChildren<Collider>();
        if (collider != null) return collider.bounds;

        Renderer renderer = enemy.GetComponentInChildren<Renderer>();
        if (renderer != null) return renderer.bounds;

        return null;
    }
}
