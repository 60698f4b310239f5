// Stand-in for GeneralImprovements (ShaosilGaming): the extra ship monitors it puts up once the round starts, each redrawn when its text changes, and the MonitorsAPI other mods read.
using System.Collections.Generic;
using BepInEx;
using GeneralImprovements.API;
using UnityEngine;

namespace GeneralImprovements
{
    /// <summary>
    /// Only the extra ship monitors are imitated; the real plugin also brings many other gameplay
    /// and ship changes, each set in its own config.
    /// </summary>
    [BepInPlugin("ShaosilGaming.GeneralImprovements", "GeneralImprovements", "1.4.10")]
    public sealed class GeneralImprovementsPlugin : BaseUnityPlugin
    {
        private StartOfRound builtFor;

        private void LateUpdate()
        {
            StartOfRound round = StartOfRound.Instance;
            if (round != null && round != builtFor && round.elevatorTransform != null)
            {
                builtFor = round;
                MonitorsAPI.Build(round.elevatorTransform);
                Logger.LogInfo($"Set up {MonitorsAPI.NumMonitorsActive} ship monitors.");
            }
            MonitorsAPI.Refresh();
        }
    }
}

namespace GeneralImprovements.API
{
    public static class MonitorsAPI
    {
        internal const int Count = 4;
        private static readonly List<MonitorInfo> monitors = new List<MonitorInfo>();

        public static int NumMonitorsActive => Live().Count;

        public static MonitorInfo GetMonitorAtIndex(int index)
        {
            List<MonitorInfo> live = Live();
            return index >= 0 && index < live.Count ? live[index] : null;
        }

        private static List<MonitorInfo> Live()
        {
            monitors.RemoveAll(m => m.MeshRenderer == null);
            return monitors;
        }

        // Monitors where the game's are: the first takes the place and model of the ship's monitor, the others sit beside
        // and below it (on the ship when it has none); each a frame and a screen slot showing the mod's own picture.
        internal static void Build(Transform ship)
        {
            monitors.Clear();
            ManualCameraRenderer map = StartOfRound.Instance != null ? StartOfRound.Instance.mapScreen : null;
            MeshRenderer vanilla = map != null ? map.mesh : null;
            var wall = new GameObject("GeneralImprovementsMonitors").transform;
            wall.SetParent(vanilla != null ? vanilla.transform.parent : ship, false);
            if (vanilla != null) wall.SetPositionAndRotation(vanilla.transform.position, vanilla.transform.rotation);
            Mesh model = vanilla != null ? vanilla.GetComponent<MeshFilter>()?.sharedMesh : null;
            if (model == null)
            {
                model = new Mesh { name = "MonitorScreen" };
                model.vertices = new[] { new Vector3(-0.4f, -0.25f, 0f), new Vector3(0.4f, -0.25f, 0f), new Vector3(-0.4f, 0.25f, 0f), new Vector3(0.4f, 0.25f, 0f) };
            }
            for (int i = 0; i < Count; i++)
            {
                var holder = new GameObject("Monitor" + (i + 1)).transform;
                holder.SetParent(wall, false);
                holder.localPosition = new Vector3((i % 2) * -0.9f, (i / 2) * -0.6f, 0f);
                var screen = new GameObject("Screen", typeof(MeshFilter), typeof(MeshRenderer));
                screen.transform.SetParent(holder, false);
                screen.GetComponent<MeshFilter>().sharedMesh = model;
                var info = new MonitorInfo
                {
                    MeshRenderer = screen.GetComponent<MeshRenderer>(),
                    ScreenMaterialIndex = 1,
                    AssignedMaterial = new Material(Shader.Find("HDRP/Unlit")) { name = "GIMonitor" + (i + 1), mainTexture = new RenderTexture(256, 160, 0) },
                };
                info.MeshRenderer.sharedMaterials = new[] { new Material(Shader.Find("HDRP/Lit")) { name = "MonitorFrame" }, info.AssignedMaterial };
                monitors.Add(info);
            }
        }

        // Each monitor's text follows the round; a changed text queues a redraw, and queued monitors redraw.
        internal static void Refresh()
        {
            List<MonitorInfo> live = Live();
            for (int i = 0; i < live.Count; i++)
            {
                string text = TextFor(i);
                if (text != live[i].Text) live[i].QueueRender(text);
                live[i].Render();
            }
        }

        private static string TextFor(int index)
        {
            TimeOfDay time = TimeOfDay.Instance;
            StartOfRound round = StartOfRound.Instance;
            switch (index)
            {
                case 0: return time != null ? $"PROFIT QUOTA:\n{time.quotaFulfilled} / {time.profitQuota}" : "";
                case 1: return time != null ? $"DEADLINE:\n{time.daysUntilDeadline} DAYS" : "";
                case 2: return round == null || round.inShipPhase || round.currentLevel == null ? "IN ORBIT" : round.currentLevel.PlanetName;
                default: return round != null ? $"DAYS SPENT:\n{round.gameStats.daysSpent}" : "";
            }
        }

        public sealed class MonitorInfo
        {
            private bool queued;

            public MeshRenderer MeshRenderer { get; internal set; }
            public int ScreenMaterialIndex { get; internal set; }
            public Material AssignedMaterial { get; internal set; }
            // A picture another mod put on this monitor; shown instead of the mod's own when it redraws.
            internal Material OverwrittenMaterial { get; set; }
            public string Text { get; private set; } = "";

            public void QueueRender(string text)
            {
                if (!string.IsNullOrEmpty(text)) Text = text;
                queued = true;
            }

            internal void Render()
            {
                if (!queued || MeshRenderer == null) return;
                queued = false;
                Material[] materials = MeshRenderer.sharedMaterials;
                materials[ScreenMaterialIndex] = OverwrittenMaterial != null ? OverwrittenMaterial : AssignedMaterial;
                MeshRenderer.sharedMaterials = materials;
            }
        }
    }
}
