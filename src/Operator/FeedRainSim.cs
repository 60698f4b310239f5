using System.Collections.Generic;
using UnityEngine;
namespace Operator
{
    // Feed rain as a tiny 2D simulation. Every drop is one of three kinds:
    //  static  - a clinging bead on the glass.
    //  slider  - a driven drop racing down the glass, leaving a wet trail,
    //            absorbing statics in its path.
    //  bead    - a trail fragment, trimmed in size until it dries.
    // Nothing spawns while drying.
    // At most MaxGpuDrops are rendered, packed into two float4s per drop.
    internal sealed class FeedRainSim
    {
        internal const int CanvasW = 800;
        internal const int CanvasH = 450;

        internal const int MaxGpuDrops = 512;
        private const int MaxStatic = 230;
        private const int MaxBead = 220;
        private const int MaxSlider = 22;
            private const float StaticPerSec = 16f;
            private const float SliderPerSec = 1.2f;
            private const float SpawnMin = 3.2f;   // ton
            private const float SpawnMax = 8f;     // ton
            private const float SpawnBias = 1.7f;  // pow bias: most small, few big
            private const float BigChance = 0.06f; // rare fat drop (super-static / blob)
            private const float BigMin = 8f;
            private const float BigMax = 11f;
            private const float SliderSpawnMin = 7f;
            private const float SliderSpawnMax = 11f;
            private const float KillRadius = 1.1f;    // < this = subpixel, gone
            private const float MaxRadius = 24f;
        private const float WetAreaR2Cap = 25000f; // sum of r^2 over static+bead
        private const float BirthTime = 0.28f; // surface-tension snap

        // Splat: a drop's scale overshoots on birth and then settles back to
        // its resting scale; the value is the peak over the resting scale.
        private const float SplatOvershoot = 1.15f;
        private const float DieTime = 0.20f;
        const float MergeDieTime = 0.13f;
        const float MaxStaticDwell = 11f;

        // trigger
        const float RunSize = 12.5f;
        const float RunChancePerSec = 0.5f;

        // merging
        const float MergeGap = 0.72f;       // fraction of r_a + r_b that triggers a merge
        const float MergeInterval = 0.12f;  // seconds between merge passes - the visible pace

        // drying
        const float AbsorbGain = 0.55f;
        const float WetShrinkPerSec = 0.12f;
        const float WetShrinkAbs = 1.1f;
        const float BeadShrinkPerSec = 1f;
        const float DryKFactor = 2.2f;
        const float BeadDryMul = 1.6f;
        const float DripChancePerSec = 0.06f;
        const float DripMinSize = 6f;
        // slider kinematics
        const float TerminalBase = 40f;    // px/s terminal
        const float TerminalSizeK = 4.5f; // px/s terminal per px of size above RefSize
        const float TerminalRefSize = 6f;
        const float FallTau = 0.9f;        // velocity relax
        const float SideTau = 0.35f;       // sideways relax
        const float MeanderFreqMin = 0.8f;
        const float MeanderFreqMax = 2.2f;
        const float MeanderAmpMin = 6f;
        const float MeanderAmpMax = 22f; // px
        const float StallSize = 4.2f;
        const float SlowSpeed = 7f; // px/s
        const float StallAfter = 1.1f;
        const float OffscreenMargin = 40f;

        // crack hugging
        const int CrackOnThreshold = 14;
        const float CrackProbePx = 6f;
        const float CrackFollowPx = 26f;
        const float CrackHugSlow = 0.8f;    // speed multiplier on a crack
        const float CrackWetSpacing = 0.65f; // trail spacing multiplier on a crack

        // release / edge geometry
        const float FrameReleaseFrac = 0.7f;
        const float FrameEdgeMargin = 20f;
        const float StaticEdgeMargin = 22f;
        const float CurveGain = 7f;   // row-position nudge
        const float TrailSpacing = 9f;
        const float TrailSpacingJitter = 0.3f;
        const float TrailBeadFrac = 0.25f;
        const float WeightLossPerBead = 0.012f; // size fraction lost per trail drop
        const float AspectMin = 0.72f;
        const float AspectMax = 1.35f;
        const float BigAspectMin = 1.15f;
        const float BigAspectMax = 1.6f;
        const float StaticTilt = 0.45f;
        const float SliderStretchK = 0.006f;
        const float SliderStretchMax = 0.75f;

        private enum Kind { Static, Slider, Bead }

        private sealed class Drop
        {
            public Kind Kind;
            public Vector2 Pos;   // ellipse center, layout px (800x450 space)
            public Vector2 Vel;   // layout px/s (sliders only)
            public float Size;    // base radius, layout px (visual size = Size * Aspect)
            public float Age;     // seconds on glass (statics)
            public float Aspect;  // semi-x over semi-y, resting and unstretched
            public float Rot;     // resting tilt, radians
            public float Seed;    // 0..~1000 stable shape seed
            public float Birth = 0f; // 0..1 snap-in
            public float Die = -1f;  // >=0 = dying, counts down to 0
            public float DieRate;    // 1/seconds, set once at StartDie: die -= DieRate * dt
            public float MeanderPhase, MeanderFreq, MeanderAmp; // sliders
            public float TravelAcc; // sliders: px traveled since the last trail drop
            public float NextTrailAt; // sliders: px until the next trail drop
            public float SlowTime;  // sliders: seconds spent barely moving
        }

        private readonly List<Drop> _statics = new List<Drop>(MaxStatic);
        private readonly List<Drop> _sliders = new List<Drop>(MaxSlider);
        private readonly List<Drop> _beads = new List<Drop>(MaxBead);
        private readonly Stack<Drop> _pool = new Stack<Drop>();

        private float _staticBudget;
        private float _sliderBudget;
        private float _mergeTimer;
        private float _wetR2;

        public readonly Vector4[] GpuData = new Vector4[MaxGpuDrops * 2];
        public int DropCount { get; private set; }
        public readonly FeedCrackFlow CrackFlow = new FeedCrackFlow();

        private bool HasRoom => _wetR2 < WetAreaR2Cap;

        public void Reset()
        {
            RecycleAll(_statics);
            RecycleAll(_sliders);
            RecycleAll(_beads);
            _staticBudget = 0f;
            _sliderBudget = 0f;
            _mergeTimer = 0f;
            DropCount = 0;
        }

        public void Update(float dt, float density, bool drying, float dryTime,
            float dropSizeMul, float slideMul, float windX, float fallMul)
        {
            // Clamps a long frame to 0.1 s so a hitch can't burst out spawns or fling sliders
            // across the glass in one step.
            dt = Mathf.Min(dt, 0.1f);
            // Proportional dry rate per second; a dryTime under 1 s counts as 1. E.g. dryTime 4
            // gives 2.2 / 4 = 0.55, so a drop sheds 55% of its size per second on top of the fixed
            // loss.
            float dryK = drying ? DryKFactor / Mathf.Max(dryTime, 1f) : 0f;

            // Spawning only while the feed is alive.
            if (!drying && density > 0.001f)
            {
                // Fractional spawns carry over: density 1 at 60 fps adds 16 / 60 ≈ 0.27 a frame,
                // about one static every fourth frame.
                _staticBudget += dt * StaticPerSec * density;
                while (_staticBudget >= 1f)
                {
                    // The budget is spent even when the cap or HasRoom blocks the spawn, so a full
                    // glass doesn't bank up a burst for later.
                    _staticBudget -= 1f;
                    if (_statics.Count < MaxStatic && HasRoom) SpawnStatic(dropSizeMul);
                }
                _sliderBudget += dt * SliderPerSec * density;
                while (_sliderBudget >= 1f)
                {
                    _sliderBudget -= 1f;
                    if (_sliders.Count < MaxSlider) SpawnSlider(dropSizeMul);
                }
            }

            // Statics go first so a drop promoted this frame already moves with the sliders;
            // sliders go before beads so fresh trail beads shrink in the same frame.
            UpdateStatics(dt, drying, dryK, dropSizeMul);
            UpdateSliders(dt, dryK, slideMul, windX, fallMul);
            UpdateBeads(dt, dryK);

            _mergeTimer -= dt;
            if (_mergeTimer <= 0f)
            {
                // Merging runs on its own 0.12 s clock, not every frame, so drops coalesce step by
                // step at any frame rate.
                _mergeTimer = MergeInterval;
                MergeStatics();
            }

            // Also refreshes _wetR2, so HasRoom on the next frame sees this frame's wet area.
            PackGpuData();
        }
        // Sim-tick death ramp: `d.Die -= DieRate * dt` once per frame, so a
        // death always takes the same wall-clock time regardless of dt (and
        // thus of the host's frame rate). DieRate is fixed once at StartDie
        // by whoever initiates it; this just applies it.
        private static bool UpdateDeath(Drop d, float dt)
        {
            if (d.Die < 0f) return false;
            d.Die -= d.DieRate * dt;
            return d.Die <= 0f;
        }

        private static void StartDie(Drop d, float time)
        {
            // A drop already dying keeps its first rate. E.g. time 0.2 gives DieRate 5, so the
            // countdown from 1 reaches 0 in 0.2 s.
            if (d.Die >= 0f) return;
            d.Die = 1f;
            d.DieRate = 1f / time;
        }

            private void UpdateStatics(float dt, bool drying, float dryK, float sz)
        {
            // Walked backwards because Recycle and RemoveAt drop index i without shifting the
            // entries still to visit.
            for (int i = _statics.Count - 1; i >= 0; i--)
            {
                var d = _statics[i];

                if (UpdateDeath(d, dt)) { Recycle(_statics, i); continue; }

                d.Birth = Mathf.Min(d.Birth + dt / BirthTime, 1f);
                d.Age += dt;

                // An old static fades out after 11 s on the glass, whatever its size.
                if (d.Age > MaxStaticDwell && d.Die < 0f) { StartDie(d, DieTime); continue; }

                // Wetness ledger: the bead shrinks every frame, on the drying curve while drying.
                if (drying)
                {
                        // While drying the fixed loss is 0.55 px/s and the proportional part is
                        // dryK.
                        d.Size -= (AbsorbGain + d.Size * dryK) * dt;
                }
                else
                {
                        // Fixed plus proportional loss: a size-8 bead loses 1.1 + 8 × 0.12 = 2.06
                        // px/s.
                        d.Size -= (WetShrinkAbs + d.Size * WetShrinkPerSec) * dt;
                }

                if (d.Size < KillRadius) { StartDie(d, DieTime); continue; }
                float runSize = RunSize * sz;
                // The run threshold scales with dropSizeMul but stays under 85% of MaxRadius: sz 1
                // gives 12.5, sz 2 caps at 20.4.
                float vis = Mathf.Min(runSize, MaxRadius * 0.85f);

                // Promotion: run => slider on its own schedule; while drying a fat drop drips.
                bool promote = drying
                    ? d.Size >= (DripMinSize * sz) && Random.value < DripChancePerSec * dt
                    : d.Size >= vis && Random.value < RunChancePerSec * dt;
                // The per-second chance is scaled by dt, so promotions keep the same rate at any
                // frame rate (0.5/s is about 0.008 a frame at 60 fps). With the slider list full
                // the static stays and retries next frame.
                if (promote && _sliders.Count < MaxSlider)
                {
                    // RemoveAt, not Recycle: the same Drop object moves to _sliders, keeping its
                    // size, position and seed.
                    _statics.RemoveAt(i);
                    ToSlider(d);
                }
            }
        }

            private void UpdateSliders(float dt, float dryK, float slideMul, float windX, float fallMul)
        {
            for (int i = _sliders.Count - 1; i >= 0; i--)
            {
                var d = _sliders[i];

                if (UpdateDeath(d, dt)) { Recycle(_sliders, i); continue; }

                d.Birth = Mathf.Min(d.Birth + dt / BirthTime, 1f);

                if (dryK > 0f)
                {
                        // Sliders dry at half the proportional rate and have no fixed loss; trail
                        // beads take their weight instead.
                        d.Size -= d.Size * dryK * 0.5f * dt;
                }
                if (d.Size < KillRadius) { StartDie(d, DieTime); continue; }

                // Crack hug: sample the field ahead of the drop. A hot cell
                // pulls the drop down the seam and relaxes the swerve, so it
                // runs the crack; the hottest probe steers it round corners.
                // Ahead wins ties, then right.
                bool onCrack = false;
                float heading = 0f;
                if (CrackFlow.Active
                    && CrackFlow.Sample(d.Pos.x, d.Pos.y) > CrackOnThreshold)
                {
                        int ahead = CrackFlow.Sample(d.Pos.x, d.Pos.y - CrackProbePx);
                        int left = CrackFlow.Sample(d.Pos.x - CrackProbePx, d.Pos.y - CrackProbePx);
                        int right = CrackFlow.Sample(d.Pos.x + CrackProbePx, d.Pos.y - CrackProbePx);

                        int best = Mathf.Max(ahead, Mathf.Max(left, right));
                        if (best > CrackOnThreshold)
                    {
                        onCrack = true;
                        heading = best == ahead ? 0f : (best == right ? CrackFollowPx : -CrackFollowPx);
                    }
                }

                // E.g. size 10, slideMul 1: 40 + 4.5 × 4 = 58 px/s, or 46.4 px/s on a crack. Drops
                // of size 6 or less share the 40 px/s base.
                float terminal = (TerminalBase + TerminalSizeK * Mathf.Max(d.Size - TerminalRefSize, 0f)) * slideMul * (onCrack ? CrackHugSlow : 1f);
                // Frame-rate independent relax toward terminal: at 60 fps, 1 − e^(−0.0167 / 0.9) ≈
                // 0.018 of the gap a frame.
                float ky = 1f - Mathf.Exp(-dt / FallTau);
                // Negative y is downward; sliders spawn near y = CanvasH and leave past y =
                // -OffscreenMargin.
                d.Vel.y = Mathf.Lerp(d.Vel.y, -terminal * fallMul, ky);


                // Row position curves the runs.
                d.MeanderPhase += d.MeanderFreq * dt;
                // Sideways bias linear in x: −14 × slideMul px/s at x 0, 0 at the centre, +14 at x
                // 800, so runs splay outward.
                float rowPhase = (d.Pos.x / CanvasW - 0.5f) * 2f * CurveGain * slideMul;
                float targetVx;
                if (onCrack)
                {
                        // On a crack the wind counts at 0.3 and there's no meander; heading (0 or
                        // ±26 px/s) does the steering.
                        targetVx = windX * TrailSpacingJitter + heading;
                }
                else
                {
                        targetVx = windX + rowPhase + Mathf.Sin(d.MeanderPhase) * d.MeanderAmp;
                }
                float kx = 1f - Mathf.Exp(-dt / SideTau);
                d.Vel.x = Mathf.Lerp(d.Vel.x, targetVx, kx);

                Vector2 step = d.Vel * dt;
                d.Pos += step;

                // Sliders more than 40 px off the canvas go back to the pool.
                if (d.Pos.x < -OffscreenMargin || d.Pos.x > CanvasW + OffscreenMargin || d.Pos.y < -OffscreenMargin || d.Pos.y > CanvasH + OffscreenMargin) { Recycle(_sliders, i); continue; }

                // Prune: every static it overlaps folds into it.
                     AbsorbStatics(d);

                // Trail spacing is arc length traveled; on a crack the
                // spacing tightens into a closer rosary.
                d.TravelAcc += step.magnitude;
                // A loop, not an if: a fast frame can cover several spacings and lay more than one
                // bead. Spacing is 9 px × 0.7..1.3, i.e. 6.3..11.7 px, and 0.65 of that on a
                // crack.
                while (d.TravelAcc >= d.NextTrailAt)
                {
                    d.TravelAcc -= d.NextTrailAt;
                    d.NextTrailAt = TrailSpacing * (onCrack ? CrackWetSpacing : 1f) * Random.Range(0.7f, 1.3f);
                    Vector2 dir = d.Vel.sqrMagnitude > 1e-4f ? d.Vel.normalized : Vector2.down;
                    // The bead lands 0.9 radius behind the drop along its motion; a near-still
                    // drop falls back to straight down.
                    Vector2 bp = d.Pos - dir * (d.Size * 0.9f);
                    // E.g. size 10 gives a bead of 1.75..2.9 px. A bead under KillRadius or past
                    // MaxBead is skipped, yet the slider still loses the weight below.
                    SpawnBead(bp, d.Size * TrailBeadFrac * Random.Range(0.7f, 1.15f), d.Seed);
                    // Each bead costs 1.2% of size; about 58 beads halve a drop (0.988^58 ≈ 0.5).
                    d.Size *= 1f - WeightLossPerBead;
                }

                d.SlowTime = d.Vel.magnitude < SlowSpeed ? d.SlowTime + dt : 0f;
                // A slider under 4.2 px, or crawling under 7 px/s for over 1.1 s, settles only
                // inside the static band and with room in _statics; otherwise it keeps going.
                if (d.Size < StallSize || d.SlowTime > StallAfter)
                {
                    float stallY = d.Pos.y;
                    if (_statics.Count < MaxStatic && stallY >= StaticEdgeMargin && stallY <= CanvasH - StaticEdgeMargin) { _sliders.RemoveAt(i); ToStatic(d); }
                }
            }
        }

        private void UpdateBeads(float dt, float dryK)
        {
            for (int i = _beads.Count - 1; i >= 0; i--)
            {
                var d = _beads[i];

                if (UpdateDeath(d, dt)) { Recycle(_beads, i); continue; }

                // Beads snap in twice as fast as other drops.
                d.Birth = Mathf.Min(d.Birth + dt / (BirthTime * 0.5f), 1f);
                // Beads shrink at least 1 px/s even when not drying, so a 2 px bead reaches
                // KillRadius in about 0.9 s; drying adds 1.6× the dryK rate.
                d.Size -= (BeadShrinkPerSec + d.Size * dryK * BeadDryMul) * dt;
                if (d.Size < KillRadius) { StartDie(d, DieTime); continue; }
            }
        }

        private void AbsorbStatics(Drop s)
        {
            for (int i = _statics.Count - 1; i >= 0; i--)
            {
                var b = _statics[i];
                // A static already fading isn't absorbed a second time.
                if (b.Die >= 0f) continue;
                // Absorb reach is 0.8 of the radii sum, wider than the 0.72 static-to-static
                // merge.
                float gap = 0.8f * (s.Size + b.Size);
                if ((b.Pos - s.Pos).sqrMagnitude < gap * gap)
                {
                    // Only 55% of the static's r² is gained: size 8 absorbing size 4 gives √(64 +
                    // 0.55 × 16) ≈ 8.53.
                    s.Size = Mathf.Min(Mathf.Sqrt(s.Size * s.Size + AbsorbGain * b.Size * b.Size), MaxRadius); // mass adds
                    StartDie(b, MergeDieTime);
                }
            }
        }

        private void MergeStatics()
        {
            // n is fixed up front; StartDie only flags drops, so the list keeps its length during
            // the pass.
            int n = _statics.Count;
            for (int a = 0; a < n; a++)
            {
                var da = _statics[a];
                // Only fully born statics merge, so a fresh splat finishes its snap-in first.
                if (da.Die >= 0f || da.Birth < 1f) continue;
                for (int b = a + 1; b < n; b++)
                {
                    var db = _statics[b];
                    if (db.Die >= 0f || db.Birth < 1f) continue;
                    float gap = MergeGap * (da.Size + db.Size);
                    if ((da.Pos - db.Pos).sqrMagnitude >= gap * gap) continue;

                    // Bigger swallows the smaller; mass conserves.
                    var big = da.Size >= db.Size ? da : db;
                    var small = big == da ? db : da;
                    float a2 = big.Size * big.Size, b2 = small.Size * small.Size;
                    // The survivor shifts toward the smaller by 0.6 of the smaller's area share:
                    // equal sizes move it 0.3 of the way.
                    big.Pos = Vector2.Lerp(big.Pos, small.Pos, 0.6f * b2 / (a2 + b2));
                    // Areas add: radii 6 and 8 make 10, capped at MaxRadius.
                    big.Size = Mathf.Min(Mathf.Sqrt(a2 + b2), MaxRadius);
                    StartDie(small, MergeDieTime);
                    if (big == db) break; // da is dying; it takes no more pairs
                }
            }
        }

        private void SpawnStatic(float sz)
        {
            bool blob = Random.value < BigChance;
            // The pow bias skews toward small: a roll of 0.5 becomes 0.31, giving 3.2 + 0.31 × 4.8
            // ≈ 4.7 before dropSizeMul.
            float ton = blob ? Mathf.Lerp(BigMin, BigMax, Random.value) : Mathf.Lerp(SpawnMin, SpawnMax, Mathf.Pow(Random.value, SpawnBias));
            var d = Get();
            d.Kind = Kind.Static;
            float cx = Random.Range(0f, CanvasW);
            // No horizontal edge exclusion.
            d.Pos = new Vector2(cx, Random.Range(StaticEdgeMargin, CanvasH - StaticEdgeMargin));
            d.Vel = Vector2.zero;
            d.Size = ton * sz;
            d.Aspect = blob ? Random.Range(BigAspectMin, BigAspectMax) : Random.Range(AspectMin, AspectMax);
            d.Rot = Random.Range(-StaticTilt, StaticTilt);
            _statics.Add(d);

            if (blob)
            {
                // super-static: a little satellite cluster, caught at the seed.
                int k = Random.Range(2, 5);
                // Satellites stop at MaxStatic but aren't checked against HasRoom.
                for (int i = 0; i < k && _statics.Count < MaxStatic; i++)
                {
                    var c = Get();
                    c.Kind = Kind.Static;
                    float ang = Random.value * 6.2832f;
                    // Satellites sit 1.6..2.6 parent radii out, clamped onto the canvas and into
                    // the static band.
                    float rad = d.Size * Random.Range(1.6f, 2.6f);
                    float sx = Mathf.Clamp(d.Pos.x + Mathf.Cos(ang) * rad, 0f, CanvasW);
                    c.Pos = new Vector2(sx, Mathf.Clamp(d.Pos.y + Mathf.Sin(ang) * rad, StaticEdgeMargin, CanvasH - StaticEdgeMargin));
                    c.Vel = Vector2.zero;
                    c.Size = Random.Range(1.6f, 2.6f) * sz;
                    c.Aspect = Random.Range(0.8f, 1.2f);
                    c.Rot = Random.Range(-StaticTilt, StaticTilt);
                    _statics.Add(c);
                }
            }
        }

        private void SpawnSlider(float sz)
        {
            var d = Get();
            d.Kind = Kind.Slider;
            float sx = Random.Range(FrameEdgeMargin, CanvasW - FrameEdgeMargin);
            // 70% release within 10 px of y = CanvasH; the rest start anywhere from 202.5 up to
            // CanvasH.
            d.Pos = Random.value < FrameReleaseFrac
                ? new Vector2(sx, CanvasH - Random.Range(2f, 10f))
                : new Vector2(sx, Random.Range(202.5f, CanvasH));
            d.Vel = new Vector2(0f, -12f);
            d.Size = Mathf.Lerp(SliderSpawnMin, SliderSpawnMax, Random.value) * sz;
            // Aspect range 0.9..1.05.
            d.Aspect = Random.Range(FallTau, 1.05f);
            InitMeander(d);
            _sliders.Add(d);
        }

        private void SpawnBead(Vector2 pos, float size, float parentSeed)
        {
            if (size < KillRadius || _beads.Count >= MaxBead) return;
            var d = Get();
            d.Kind = Kind.Bead;
            d.Pos = pos;
            d.Vel = Vector2.zero;
            d.Size = size;
            d.Aspect = Random.Range(0.85f, 1f);
            d.Rot = 0f;
            d.Seed = parentSeed + Random.value * 37f;
            _beads.Add(d);
        }

        // A promoted static becomes a released slider where it sits.
        private void ToSlider(Drop d)
        {
            d.Kind = Kind.Slider;
            d.Vel = new Vector2(0f, -12f);
            // Aspect eases 70% of the way to 0.95, rounding the drop for the run.
            d.Aspect = Mathf.Lerp(d.Aspect, 0.95f, FrameReleaseFrac);
            d.TravelAcc = 0f;
            // The first trail bead comes after 9 px of travel.
            d.NextTrailAt = TrailSpacing;
            d.SlowTime = 0f;
            InitMeander(d);
            _sliders.Add(d);
        }

        // A slider that lost its legs settles where it sits.
        private void ToStatic(Drop d)
        {
            d.Kind = Kind.Static;
            d.Vel = Vector2.zero;
            d.Age = 0f;
            d.Rot = Random.Range(-StaticTilt, StaticTilt);
            _statics.Add(d);
        }

        // Random phase, rate and sideways amplitude per run.
        private void InitMeander(Drop d)
        {
            d.MeanderPhase = Random.value * 6.2832f;
            d.MeanderFreq = Random.Range(MeanderFreqMin, MeanderFreqMax);
            d.MeanderAmp = Random.Range(MeanderAmpMin, MeanderAmpMax);
        }

        // ---------------------------------------------------------------------

        private Drop Get()
        {
            // Only lifecycle fields and the seed are reset; callers set kind, position, velocity,
            // size and shape.
            var d = _pool.Count > 0 ? _pool.Pop() : new Drop();
            d.Birth = 0f;
            d.Die = -1f;
            d.Age = 0f;
            d.TravelAcc = 0f;
            d.NextTrailAt = TrailSpacing;
            d.SlowTime = 0f;
            d.Seed = Random.Range(1f, 997f);
            return d;
        }

        private void Recycle(List<Drop> list, int i)
        {
            _pool.Push(list[i]);
            list.RemoveAt(i);
        }

        private void RecycleAll(List<Drop> list)
        {
            foreach (var d in list) _pool.Push(d);
            list.Clear();
        }

        // ----- GPU pack ---------------------------------------------------------

        private void PackGpuData()
        {
            // Wet area counts statics and beads only, so sliders never hold back spawning. The
            // 25000 cap is e.g. about 390 drops of radius 8.
            _wetR2 = 0f;
            for (int i = 0; i < _statics.Count; i++) _wetR2 += _statics[i].Size * _statics[i].Size;
            for (int i = 0; i < _beads.Count; i++) _wetR2 += _beads[i].Size * _beads[i].Size;

            // Pack order is statics, beads, sliders; the list caps sum to 230 + 220 + 22 = 472,
            // under MaxGpuDrops.
            int packed = 0;
            packed = PackList(_statics, packed);
            packed = PackList(_beads, packed);
            packed = PackList(_sliders, packed);
            DropCount = packed;
        }

        private int PackList(List<Drop> list, int n)
        {
            for (int i = 0; i < list.Count && n < MaxGpuDrops; i++)
            {
                var d = list[i];
                // Smoothstep of the death countdown: Die 0.5 gives 0.5, easing to 0 at the end.
                float eff = d.Die >= 0f ? (d.Die * d.Die * (3f - 2f * d.Die)) : 1f;
                float sat = BirthScale(d.Birth) * eff;
                // Skipped drops take no slot, so DropCount counts only the packed ones.
                if (sat <= 0.01f) continue;

                // A released slider rides its fall: the body stretches
                // along its velocity and the ellipse turns with the slide.
                float rx = d.Size * d.Aspect;
                float ry = d.Size;
                float rt = d.Rot;
                if (d.Kind == Kind.Slider)
                {
                    // E.g. 58 px/s gives k ≈ 0.35: 35% longer and about 10% narrower. k caps at
                    // 0.75 from 125 px/s.
                    float k = Mathf.Min(d.Vel.magnitude * SliderStretchK, SliderStretchMax);
                    ry *= 1f + k;
                    rx *= 1f - k * TrailSpacingJitter;
                    // The long axis points along the velocity; a slider's resting Rot isn't used.
                    rt = Mathf.Atan2(d.Vel.y, d.Vel.x) + Mathf.PI * 0.5f;
                }

                // Two float4s per drop: centre and scaled radii, then cos and sin of rotation,
                // seed and a constant 1.
                GpuData[n * 2] = new Vector4(d.Pos.x, d.Pos.y, rx * sat, ry * sat);
                GpuData[n * 2 + 1] = new Vector4(Mathf.Cos(rt), Mathf.Sin(rt), d.Seed, 1f);
                n++;
            }
            return n;
        }

        // Snap-in over BirthTime: eases up to the SplatOvershoot peak at
        // AbsorbGain of the way, then settles back to the resting scale.
        private static float BirthScale(float birth)
        {
            // E.g. birth 0.275 gives g 0.5, smoothstep 0.5, scale 0.575.
            if (birth >= 1f) return 1f;
            if (birth < AbsorbGain)
            {
                float g = birth / AbsorbGain;
                return g * g * (3f - 2f * g) * SplatOvershoot;
            }
            float x = (birth - AbsorbGain) / (1f - AbsorbGain);
            x = x * x * (3f - 2f * x);
            return Mathf.Lerp(SplatOvershoot, 1f, x);
        }
    }
}
