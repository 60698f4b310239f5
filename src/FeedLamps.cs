/*
 * Chooses up to four scene lights that reach the camera position and hands their camera-local
 * directions, angular radii and compressed colours to a material as shader arrays. Update drives
 * each step: a shared light cache is rebuilt on one timer, and lights are ranked by luminance on
 * another. One slot per frame gets a line-of-sight cast, then Publish fades each slot's weight
 * toward its visibility and packs the results. Apply copies the packed arrays to a material, and
 * Eval is the common test for whether a light reaches a point and how strongly.
 */
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;

namespace Operator;

internal sealed class FeedLamps
{
    private static readonly int DirId = Shader.PropertyToID("_LampDir");
    private static readonly int ColorId = Shader.PropertyToID("_LampColor");
    private static readonly int CountId = Shader.PropertyToID("_LampCount");

    private const int Slots = 4;
    /// <summary>
    /// Parallel per-slot arrays: _weight is a 0..1 fade and _visible is the last sight result.
    /// _dirs and _colors are packed from index 0 for the first _count lights, not by slot.
    /// </summary>
    private readonly Entry[] _picks = new Entry[Slots];
    private readonly float[] _weight = new float[Slots];
    private readonly bool[] _visible = new bool[Slots];
    private readonly Vector4[] _dirs = new Vector4[Slots];
    private readonly Vector4[] _colors = new Vector4[Slots];
    private readonly List<(float priority, Entry entry)> _ranked = new();

    /// <summary>
    /// Static, so every instance shares one cache and one refresh time.
    /// </summary>
    private static readonly List<Entry> Cache = new();
    private static float _cacheAt = -100f;
    /// <summary>
    /// Round-robin slot index for CheckSight, kept between frames.
    /// </summary>
    private int _cursor;
    private int _count;
    private float _rankAt = -100f;
    /// <summary>
    /// Stored because Rank, Sight and Publish all pass it to Eval, which rejects the sun indoors.
    /// </summary>
    private bool _outside;

    public void Update(Camera cam, Transform item, Transform holder, bool outside)
    {
        float time = Time.time;
        if (time - _cacheAt > Constants.Cracks.LampRescan)
        {
            RefreshCache(time);
        }

        Transform view = cam.transform;
        Vector3 pos = view.position;
        int mask = StartOfRound.Instance.collidersAndRoomMaskAndDefault;
        _outside = outside;

        if (time - _rankAt > Constants.Cracks.LampRank)
        {
            // Ranking runs only every LampRank seconds, while CheckSight and Publish run every
            // call.
            Rank(pos, item, view, holder, mask, time);
        }
        CheckSight(pos, mask);
        Publish(view, pos);
    }

    public void Apply(Material mat)
    {
        mat.SetVectorArray(DirId, _dirs);
        mat.SetVectorArray(ColorId, _colors);
        // Only the first _count entries of the arrays hold current lights.
        mat.SetFloat(CountId, _count);
    }

    public void Clear(Material mat)
    {
        // Only the count is reset; the arrays keep stale values until the next Publish rebuilds
        // them.
        _count = 0;
        mat.SetFloat(CountId, 0f);
    }

    private static void RefreshCache(float now)
    {
        _cacheAt = now;
        Cache.Clear();
        // Only directional, point and spot lights enter the cache; other light types are skipped.
        foreach (var light in UnityEngine.Object.FindObjectsOfType<Light>())
        {
            if (light.type != LightType.Directional && light.type != LightType.Point && light.type != LightType.Spot)
            {
                continue;
            }
            string name = light.name;
            if (name.StartsWith("VC_") || name.StartsWith("OperatorIr"))
            {
                continue;
            }
            // Data may be null, in which case Eval uses a dimmer of 1.
            Cache.Add(new Entry { Light = light, Data = light.GetComponent<HDAdditionalLightData>() });
        }
    }

    private static bool IsOwn(Light light, Transform item, Transform view, Transform holder)
    {
        Transform t = light.transform;
        // A light parented under the held item, the camera or the holder is treated as the
        // camera's own and never lights its feed.
        return t.IsChildOf(item) || t.IsChildOf(view) || (holder != null && t.IsChildOf(holder));
    }

    private void Rank(Vector3 pos, Transform item, Transform view, Transform holder, int mask, float now)
    {
        _rankAt = now;
        _ranked.Clear();
        var sun = TimeOfDay.Instance.sunDirect;
        foreach (var entry in Cache)
        {
            var light = entry.Light;
            // Destroyed lights and any directional light other than the current sun are skipped.
            if (light == null || (light.type == LightType.Directional && light != sun))
            {
                continue;
            }
            if (!Eval(entry, pos, _outside, out _, out _, out Vector3 luminance))
            {
                continue;
            }
            if (IsOwn(light, item, view, holder))
            {
                continue;
            }
            // Priority is the Rec. 709 luminance of the response-weighted colour, so the visually
            // brightest light ranks first.
            _ranked.Add((luminance.x * 0.2126f + luminance.y * 0.7152f + luminance.z * 0.0722f, entry));
        }
        // Descending order, so the top four entries become the picks.
        _ranked.Sort((a, b) => b.priority.CompareTo(a.priority));

        // Snapshots the old picks so a light that stays in the top four keeps its weight and
        // visibility even if its slot moves. For example, a light at weight 0.6 moving from slot 2
        // to slot 0 stays at 0.6 instead of popping.
        var oldPicks = (Entry[])_picks.Clone();
        var oldWeight = (float[])_weight.Clone();
        var oldVisible = (bool[])_visible.Clone();
        for (int i = 0; i < Slots; i++)
        {
            // If fewer than four lights rank, the remaining slots get a default Entry with a null
            // Light.
            _picks[i] = i < _ranked.Count ? _ranked[i].entry : default;
            _weight[i] = 0f;
            _visible[i] = false;
            var light = _picks[i].Light;
            if (light == null)
            {
                continue;
            }
            int j = Array.FindIndex(oldPicks, o => o.Light == light);
            if (j >= 0)
            {
                _weight[i] = oldWeight[j];
                _visible[i] = oldVisible[j];
                continue;
            }
            // A newly picked light starts at weight 0 but gets an immediate sight test, so it can
            // begin fading in this frame.
            Sight(i, pos, mask);
        }
    }

    private void CheckSight(Vector3 pos, int mask)
    {
        for (int slot = 0; slot < Slots; slot++)
        {
            // Advances before testing and skips empty slots, so at most one cast runs per call and
            // nothing runs when all slots are empty.
            _cursor = (_cursor + 1) % Slots;
            if (_picks[_cursor].Light == null)
            {
                continue;
            }
            Sight(_cursor, pos, mask);
            return;
        }
    }

    private void Sight(int slot, Vector3 pos, int mask)
    {
        var entry = _picks[slot];
        var light = entry.Light;
        if (light == null || !Eval(entry, pos, _outside, out Vector3 dir, out _, out _))
        {
            _visible[slot] = false;
            return;
        }
        if (light.type == LightType.Directional)
        {
            // The sun counts as visible unless a ray 500 units toward it hits something.
            _visible[slot] = !Physics.Raycast(pos, dir, 500f, mask, QueryTriggerInteraction.Ignore);
            return;
        }
        // The cast stops 0.3 units short of the light, on the camera side, so geometry right at
        // the light's position does not count as blocking.
        Vector3 target = light.transform.position - dir * 0.3f;
        _visible[slot] = !Physics.Linecast(pos, target, mask, QueryTriggerInteraction.Ignore);
    }

    private void Publish(Transform view, Vector3 pos)
    {
        int n = 0;
        // The per-frame weight step, so a full fade takes 1 / LampFade seconds.
        float fade = Time.deltaTime * Constants.Cracks.LampFade;
        const float reinhardWhite = 1.5f;

        Array.Clear(_dirs, 0, Slots);
        Array.Clear(_colors, 0, Slots);
        for (int i = 0; i < Slots; i++)
        {
            var entry = _picks[i];
            if (entry.Light == null)
            {
                continue;
            }
            if (!Eval(entry, pos, _outside, out Vector3 dir, out float radius, out Vector3 lum))
            {
                // A light that stops passing Eval fades out without being published.
                _weight[i] = Mathf.MoveTowards(_weight[i], 0f, fade);
                continue;
            }
            _weight[i] = Mathf.MoveTowards(_weight[i], _visible[i] ? 1f : 0f, fade);
            if (_weight[i] <= 0.001f)
            {
                continue;
            }
            lum *= _weight[i];
            float peak = Mathf.Max(lum.x, Mathf.Max(lum.y, lum.z));
            if (peak > 0f)
            {
                // Scales all channels by the same factor so the peak maps to 1.5·(1 −
                // e^(−peak/1.5)), which approaches 1.5 and keeps the hue. For example, a peak of
                // 1.5 becomes 0.948, a scale of 0.632.
                lum *= reinhardWhite * (1f - Mathf.Exp(-peak / reinhardWhite)) / peak;
            }
            Vector3 local = view.InverseTransformDirection(dir);
            // The w component carries the angular radius in radians.
            _dirs[n] = new Vector4(local.x, local.y, local.z, radius);
            _colors[n] = new Vector4(lum.x, lum.y, lum.z, 0f);
            n++;
        }
        _count = n;
    }

    private static bool Eval(Entry entry, Vector3 pos, bool outside, out Vector3 dir, out float radius, out Vector3 color)
    {
        // Outputs are set first so every false return leaves them defined.
        dir = Vector3.forward;
        radius = 0f;
        color = Vector3.zero;
        var light = entry.Light;
        if (light == null || !light.isActiveAndEnabled)
        {
            return false;
        }
        float dimmer = entry.Data != null ? entry.Data.lightDimmer : 1f;
        float response;

        if (light.type == LightType.Directional)
        {
            if (!outside)
            {
                return false;
            }
            // Points from the camera toward the sun, opposite to the light's forward axis.
            dir = -light.transform.forward;
            radius = Constants.Cracks.SunRadius * Mathf.Deg2Rad;
            // The 1 − exp curve saturates with intensity, so response approaches SunGain.
            response = (1f - Mathf.Exp(-light.intensity * dimmer / Constants.Cracks.SunRef)) * Constants.Cracks.SunGain;
        }
        else
        {
            Vector3 offset = light.transform.position - pos;
            float dist = offset.magnitude;
            // Lights closer than LampNear or at or beyond their range are rejected.
            if (dist < Constants.Cracks.LampNear || dist >= light.range)
            {
                return false;
            }
            dir = offset / dist;
            if (light.type == LightType.Spot)
            {
                // Cone half-angle plus a 5° margin. For example, spotAngle 60 gives cos(35°) ≈
                // 0.819, so the camera must lie within 35° of the spot axis.
                float cutoff = Mathf.Cos((light.spotAngle * 0.5f + 5f) * Mathf.Deg2Rad);
                if (Vector3.Dot(light.transform.forward, -dir) < cutoff)
                {
                    return false;
                }
            }
            // t = (dist / range)^4, and falloff = (1 − t)² / max(dist², 1). For example, dist 5
            // and range 10 give t = 0.0625 and falloff ≈ 0.879 / 25 ≈ 0.035. The max keeps falloff
            // from growing without bound under 1 unit.
            float t = dist / light.range;
            t *= t;
            t *= t;
            float falloff = (1f - t) * (1f - t) / Mathf.Max(dist * dist, 1f);
            response = (1f - Mathf.Exp(-light.intensity * dimmer / Constants.Cracks.LampRef)) * falloff * Constants.Cracks.LampGain;
            // Apparent size shrinks with distance as atan(LampSize / dist), clamped between the
            // min and max degrees converted to radians.
            radius = Mathf.Clamp(Mathf.Atan(Constants.Cracks.LampSize / dist), Constants.Cracks.LampMinRadius * Mathf.Deg2Rad, Constants.Cracks.LampMaxRadius * Mathf.Deg2Rad);
        }
        // Contributions too weak to matter are treated as not reaching the point at all.
        if (response < Constants.Cracks.LampFloor)
        {
            return false;
        }
        Color linear = light.color.linear;
        if (light.useColorTemperature)
        {
            // With colour temperature on, the linear colour is tinted by the temperature's RGB.
            linear *= Mathf.CorrelatedColorTemperatureToRGB(light.colorTemperature);
        }
        color = new Vector3(linear.r, linear.g, linear.b) * response;
        return true;
    }

    private struct Entry
    {
        public Light Light;
        public HDAdditionalLightData Data;
    }
}
