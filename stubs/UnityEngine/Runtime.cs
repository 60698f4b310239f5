// Stand-in for UnityEngine's Time, Debug, Application, Random, LayerMask, the inspector attributes and the profiler API (Unity engine).
using System;
using System.Diagnostics;

namespace UnityEngine
{
    public static class Time
    {
        static readonly Stopwatch clock = Stopwatch.StartNew();

        public static double timeAsDouble { get; internal set; }
        public static float time => (float)timeAsDouble;
        public static float deltaTime { get; internal set; } = 0.02f;
        public static double unscaledTimeAsDouble { get; internal set; }
        public static float unscaledTime => (float)unscaledTimeAsDouble;
        public static float unscaledDeltaTime { get; internal set; } = 0.02f;
        public static double realtimeSinceStartupAsDouble => clock.Elapsed.TotalSeconds;
        /// <summary>
        /// The stopwatch starts when this class's static fields are initialized (at the latest on
        /// first use of Time), not at process start as Unity's clock does.
        /// </summary>
        public static float realtimeSinceStartup => (float)clock.Elapsed.TotalSeconds;
        public static int frameCount { get; internal set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float timeScale { get; set; } = 1f;
    }

    public static class Debug
    {
        // A development build; the host may set it.
        public static bool isDebugBuild { get; set; }

        /// <summary>
        /// Messages go only to standard output, with a level prefix and no stack trace or context
        /// object, unlike Unity's log.
        /// </summary>
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
        public static void LogError(object message) => Console.WriteLine("Error: " + message);
        public static void LogException(Exception exception) => Console.WriteLine("Exception: " + exception);
    }

    public static class Application
    {
        public static event Action quitting;

        // The host quits through here: raises quitting.
        public static void Quit() => quitting?.Invoke();
    }

    public static class Random
    {
        static readonly System.Random rng = new System.Random();

        static float Next() { lock (rng) return (float)rng.NextDouble(); }

        public static float value => Next();
        /// <summary>
        /// NextDouble never returns 1, so maxInclusive is never produced and value stays below 1,
        /// whereas Unity's float Range and value can return the maximum.
        /// </summary>
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * Next();
        public static int Range(int minInclusive, int maxExclusive)
        {
            if (maxExclusive <= minInclusive) return minInclusive;
            lock (rng) return minInclusive + (int)(rng.NextDouble() * ((long)maxExclusive - minInclusive));
        }

        public static Vector3 insideUnitSphere
        {
            get
            {
                Vector3 v;
                do v = new Vector3(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f)); while (v.sqrMagnitude > 1f);
                return v;
            }
        }
    }

    public struct LayerMask
    {
        // The game's layers (Lethal Company's project settings).
        static readonly string[] names =
        {
            "Default", "TransparentFX", "Ignore Raycast", "Player", "Water", "UI", "Props", "HelmetVisor",
            "Room", "InteractableObject", "Foliage", "Colliders", "PhysicsObject", "Triggers", "MapRadar", "NavigationSurface",
            "RoomLight", "Anomaly", "LineOfSight", "Enemies", "PlayerRagdoll", "MapHazards", "ScanNode", "EnemiesNotRendered",
            "MiscLevelGeometry", "Terrain", "PlaceableShipObjects", "PlacementBlocker", "Railing", "DecalStickableSurface", "Vehicle", ""
        };

        public int value { get; set; }

        public static implicit operator int(LayerMask mask) => mask.value;
        public static implicit operator LayerMask(int intVal) => new LayerMask { value = intVal };

        public static int NameToLayer(string layerName) => string.IsNullOrEmpty(layerName) ? -1 : Array.IndexOf(names, layerName);

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (var n in layerNames)
            {
                int layer = NameToLayer(n);
                if (layer >= 0) mask |= 1 << layer;
            }
            return mask;
        }
    }

    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed class HideInInspector : Attribute { }
    [AttributeUsage(AttributeTargets.Class)] public sealed class DisallowMultipleComponent : Attribute { }

    public class PropertyAttribute : Attribute { }

    public sealed class HeaderAttribute : PropertyAttribute
    {
        public readonly string header;
        public HeaderAttribute(string header) { this.header = header; }
    }

    public sealed class TooltipAttribute : PropertyAttribute
    {
        public readonly string tooltip;
        public TooltipAttribute(string tooltip) { this.tooltip = tooltip; }
    }

    public sealed class RangeAttribute : PropertyAttribute
    {
        public readonly float min, max;
        public RangeAttribute(float min, float max) { this.min = min; this.max = max; }
    }
}

namespace UnityEngine.Serialization
{
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public sealed class FormerlySerializedAsAttribute : Attribute
    {
        public string oldName { get; }
        public FormerlySerializedAsAttribute(string oldName) { this.oldName = oldName; }
    }
}

namespace UnityEngine.Profiling
{
    // src/ only imports the namespace.
    public static class Profiler { }
}

namespace Unity.Profiling
{
    using System.Collections.Generic;

    // No profiler here: a marker is a name with a non-zero handle; samples record nothing.
    public struct ProfilerMarker
    {
        static readonly Dictionary<string, IntPtr> handles = new Dictionary<string, IntPtr>();

        public IntPtr Handle { get; }

        public ProfilerMarker(string name)
        {
            lock (handles)
            {
                if (!handles.TryGetValue(name, out var h)) handles[name] = h = new IntPtr(handles.Count + 1);
                Handle = h;
            }
        }
    }
}

namespace Unity.Profiling.LowLevel.Unsafe
{
    public static class ProfilerUnsafeUtility
    {
        public static void BeginSample(IntPtr markerPtr) { }
        public static void EndSample(IntPtr markerPtr) { }
    }
}
