// Stand-in for BepInEx.Bootstrap.Chainloader: loads the plug-in assemblies of a folder and starts each plug-in.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        private static readonly ManualLogSource Log = Logging.Logger.CreateLogSource("BepInEx");

        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new();

        public static GameObject ManagerObject { get; private set; }

        // Loads every plug-in found in the assemblies of the folder, and the stand-in plug-ins that the host
        // names as installed (they live in the stand-in assembly, which is not scanned), in dependency order,
        // and adds each to the manager object so that its Awake runs.
        public static void Start(string pluginFolder, params Type[] installed)
        {
            // Assemblies in the folder are loaded and scanned, and a plug-in is started only if it
            // has a BepInPlugin attribute. Unlike BepInEx, this stub does not look at
            // BepInIncompatibility or BepInProcess attributes.
            var found = new List<(Type Type, BepInPlugin Meta, string Location)>();
            var types = Directory.GetFiles(pluginFolder, "*.dll").Select(Load)
                .Where(a => a != null && a != typeof(BaseUnityPlugin).Assembly).SelectMany(Types).Concat(installed);
            foreach (Type type in types)
            {
                if (type.IsAbstract || !typeof(BaseUnityPlugin).IsAssignableFrom(type)) continue;
                var meta = type.GetCustomAttribute<BepInPlugin>();
                if (meta != null && !PluginInfos.ContainsKey(meta.GUID) && found.All(f => f.Meta.GUID != meta.GUID))
                    found.Add((type, meta, type.Assembly.Location));
            }

            if (ManagerObject == null)
            {
                ManagerObject = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
            }

            var pending = found.ToList();
            while (pending.Count > 0)
            {
                var ready = pending.FirstOrDefault(p => Dependencies(p.Type).All(d => pending.All(q => q.Meta.GUID != d.DependencyGUID)));
                if (ready.Type == null) ready = pending[0];
                pending.Remove(ready);

                // Only a hard dependency that is absent from PluginInfos blocks a plug-in here.
                // BepInEx also refuses a plug-in whose dependency is present but older than the
                // dependency's MinimumVersion.
                var missing = Dependencies(ready.Type).FirstOrDefault(d => d.Flags == BepInDependency.DependencyFlags.HardDependency && !PluginInfos.ContainsKey(d.DependencyGUID));
                if (missing != null)
                {
                    Log.LogError($"Could not load [{ready.Meta.Name} {ready.Meta.Version}] because it has a missing dependency: {missing.DependencyGUID}");
                    continue;
                }

                PluginInfos[ready.Meta.GUID] = new PluginInfo { Metadata = ready.Meta, Location = ready.Location };
                Log.LogInfo($"Loading [{ready.Meta.Name} {ready.Meta.Version}]");
                // The component that AddComponent returns is not stored on the PluginInfo. BepInEx
                // keeps it as the PluginInfo's Instance.
                try { ManagerObject.AddComponent(ready.Type); }
                catch (Exception e)
                {
                    PluginInfos.Remove(ready.Meta.GUID);
                    Log.LogError($"Error loading [{ready.Meta.Name}]: {e}");
                }
            }
            Log.LogMessage("Chainloader startup complete");
        }

        private static IEnumerable<BepInDependency> Dependencies(Type type) => type.GetCustomAttributes<BepInDependency>();

        private static Type[] Types(Assembly assembly)
        {
            try { return assembly.GetTypes(); }
            catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null).ToArray(); }
        }

        private static Assembly Load(string path)
        {
            try
            {
                string name = AssemblyName.GetAssemblyName(path).Name;
                return AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name) ?? Assembly.LoadFrom(path);
            }
            catch (Exception) { return null; }
        }
    }
}
