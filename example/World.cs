// The host example's world: BepInEx's start (the Chainloader on the folder of Operator.dll), the game's ship world built
// in code from the stand-ins, and the player's actions on it. The example program and the tests drive it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using Dawn;
using Dissonance;
using Dissonance.Audio.Playback;
using GameNetcodeStuff;
using TMPro;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.UI;
using UnityEngine.Video;

namespace Example
{
    /// <summary>
    /// Holds the whole scene in static state. Boot runs once. Each action then runs at least one
    /// frame through Tick so its effects show. Reload runs Build and Host again, which replaces
    /// every object property.
    /// </summary>
    public static class World
    {
        // Where the world prints what the player sees (HUD tips, control tips); tests may collect it instead.
        public static Action<string> Output = Console.WriteLine;
        /// <summary>
        /// Given to the terminal on every Build. It must be set before Boot, or before a Reload, to
        /// take effect.
        /// </summary>
        public static int StartCredits = 1000;
        // The lobby's address and port: the host listens there (no port: a lobby of one), a client (Joining) joins there;
        // NoStamp joins with the game's connection data alone, as a client without the plug-in's netcode stamp.
        public static string Address = "127.0.0.1";
        /// <summary>
        /// Zero means no UnityTransport is added, so nothing listens. The program sets it before
        /// Boot.
        /// </summary>
        public static ushort Port;
        public static bool Joining, NoStamp;

        /// <summary>
        /// Build sets all of these and a rebuild replaces them. Callers should read them again
        /// after Reload instead of keeping references.
        /// </summary>
        public static NetworkManager Network { get; private set; }
        public static GameNetworkManager Game { get; private set; }
        public static StartOfRound Round { get; private set; }
        public static RoundManager Rounds { get; private set; }
        public static TimeOfDay Time { get; private set; }
        /// <summary>
        /// Stays null unless JLL is installed, because only JllRainCloud creates the cloud.
        /// </summary>
        public static GameObject RainCloud { get; private set; }
        public static DunGen.Dungeon Facility { get; private set; }
        public static HUDManager Hud { get; private set; }
        public static SoundManager Sound { get; private set; }
        public static Terminal Terminal { get; private set; }
        public static TVScript Tv { get; private set; }
        public static ManualCameraRenderer MapScreen { get; private set; }
        public static PlayerControllerB Player { get; private set; }
        // Another player of the lobby, made when first needed.
        public static PlayerControllerB Crewmate => crewmate != null ? crewmate : (crewmate = BuildCrewmate());
        public static DissonanceComms Comms { get; private set; }
        public static Transform Ship { get; private set; }
        public static NetworkObject Table { get; private set; }
        /// <summary>
        /// These three lists are filled once by RegisterVanillaContent and kept across rebuilds.
        /// Each Build reads them.
        /// </summary>
        public static readonly List<SelectableLevel> Levels = new List<SelectableLevel>();
        public static readonly List<EnemyType> EnemyTypes = new List<EnemyType>();
        public static readonly List<Item> VanillaItems = new List<Item>();
        /// <summary>
        /// The file sits in BepInEx's config folder under the game root. It may not exist until a
        /// plug-in writes it.
        /// </summary>
        public static string ConfigFile => Path.Combine(Paths.ConfigPath, "com.ralnotra.operator.cfg");

        /// <summary>
        /// Every top-level object made by Root. Build switches them on, and Reload destroys them.
        /// </summary>
        static readonly List<GameObject> roots = new List<GameObject>();
        /// <summary>
        /// One entry per item the store sells. An entry's position in this list equals its bought
        /// node's buyItemIndex and its index in the terminal's buyableItemsList, which is how
        /// DeliverOrders maps an order back to an item.
        /// </summary>
        static readonly List<(Item item, DawnShopItemInfo shop, TerminalNode confirm, TerminalNode bought)> store = new List<(Item, DawnShopItemInfo, TerminalNode, TerminalNode)>();
        /// <summary>
        /// The key with underscores turned into spaces; for example, "bunker_spider" becomes
        /// "bunker spider". FindEnemy matches on it.
        /// </summary>
        static readonly Dictionary<EnemyType, string> enemyKeys = new Dictionary<EnemyType, string>();
        static TerminalNode storeNode;
        /// <summary>
        /// The control tip text last printed. Tick prints only when the text changes.
        /// </summary>
        static string shownTips = "";
        /// <summary>
        /// Cleared on every Build, so the next read of Crewmate builds a new crewmate in the new
        /// ship.
        /// </summary>
        static PlayerControllerB crewmate;

        // BepInEx's part, then the game's: the plug-ins load (DawnLib and InputUtils always, the mods named if their
        // stand-ins exist), the vanilla content registers and freezes, the ship world is built and hosted.
        public static void Boot(string gameRoot, params string[] mods)
        {
            // A full path, so a relative folder such as "game" resolves against the working
            // directory before anything else reads it.
            Paths.GameRootPath = Path.GetFullPath(gameRoot);
            Directory.CreateDirectory(Paths.GameRootPath);
            DawnLib.PersistentDataPath = Path.Combine(Paths.GameRootPath, "DawnData");
            // The engine loop is started and run for one frame before any plug-in loads.
            EngineLoop.Init();
            EngineLoop.Tick();
            // The plug-in folder is the one holding this assembly. The types from Installed are
            // loaded as well.
            Chainloader.Start(Path.GetDirectoryName(typeof(World).Assembly.Location), Installed(mods));
            // Must come before Build, which reads the registered items and DawnLib's network
            // prefabs.
            RegisterVanillaContent();
            if (Has("loaforcsSoundAPI")) SoundPack();
            Build();
            Host();
        }

        // The sound pack that comes with loaforcsSoundAPI here: the thumper's hum sounds as a 2.5 kHz tone.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        static void SoundPack() => loaforcsSoundAPI.SoundAPIPlugin.AddReplacement("CrawlerHum", Tone("PackHum", 2500f, 1f));

        // The stand-in plug-ins to load beside the folder's: the required libraries and the named mods, each of the other
        // mods from its own assembly in mods/, named after it.
        static Type[] Installed(string[] mods)
        {
            // The two library GUIDs are always wanted. Each mod argument is added, whether it is a
            // GUID or a plug-in name.
            var wanted = new List<string> { "com.github.teamxiaolan.dawnlib", "com.rune580.LethalCompanyInputUtils" };
            wanted.AddRange(mods);
            var found = new List<Type>();
            // Plug-in types inside BepInEx's own assembly are scanned too, alongside any mod
            // assemblies found below.
            var assemblies = new List<Assembly> { typeof(BaseUnityPlugin).Assembly };
            // The mods folder must exist beside this assembly, because GetFiles throws when it
            // does not.
            string[] dlls = Directory.GetFiles(Path.Combine(Path.GetDirectoryName(typeof(World).Assembly.Location), "mods"), "*.dll");
            foreach (string m in mods)
            {
                // The file name is compared case-insensitively, so "mirage" loads Mirage.dll. A
                // mod without a matching file can still be found in the other scanned assemblies.
                string dll = dlls.FirstOrDefault(f => Path.GetFileNameWithoutExtension(f).Equals(m, StringComparison.OrdinalIgnoreCase));
                if (dll != null) assemblies.Add(Assembly.LoadFrom(dll));
            }
            // Every non-abstract type is kept whose plug-in GUID or name matches any wanted entry.
            foreach (Type t in assemblies.SelectMany(Types))
                if (!t.IsAbstract && wanted.Any(w => Named(t, w))) found.Add(t);
            foreach (string m in mods)
                if (!found.Any(t => Named(t, m))) Output($"no stand-in for the mod '{m}'");
            return found.ToArray();
        }

        // Whether the mod of this plug-in name is installed.
        public static bool Has(string mod) => Chainloader.PluginInfos.Values.Any(p => p.Metadata.Name == mod);

        /// <summary>
        /// A type without a BepInPlugin attribute never matches. Otherwise the GUID and the name
        /// are both compared case-insensitively.
        /// </summary>
        static bool Named(Type plugin, string name)
        {
            var meta = plugin.GetCustomAttribute<BepInPlugin>();
            return meta != null && (name.Equals(meta.GUID, StringComparison.OrdinalIgnoreCase) || name.Equals(meta.Name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// When some types fail to load, the ones that did load are still returned, so a single
        /// broken dependency does not hide a whole assembly.
        /// </summary>
        static IEnumerable<Type> Types(Assembly a)
        {
            try { return a.GetTypes(); }
            catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); }
        }

        // What DawnLib registers of the game's own content, then freezes as the game finishes loading.
        static void RegisterVanillaContent()
        {
            // Frozen content cannot take new entries. Returning here also keeps the static lists
            // from getting duplicates if this runs twice.
            if (LethalContent.Enemies.IsFrozen) return;
            (string name, string key, float power, bool outside, bool day, Type ai)[] enemies =
            {
                ("Bunker Spider", "bunker_spider", 3f, false, false, typeof(EnemyAI)), ("Hoarding bug", "hoarding_bug", 1f, false, false, typeof(EnemyAI)),
                ("Flowerman", "bracken", 3f, false, false, typeof(EnemyAI)), ("Centipede", "snare_flea", 1f, false, false, typeof(CentipedeAI)),
                ("Crawler", "thumper", 3f, false, false, typeof(EnemyAI)), ("Girl", "ghost_girl", 2f, false, false, typeof(DressGirlAI)),
                ("MouthDog", "eyeless_dog", 2f, true, false, typeof(EnemyAI)), ("Manticoil", "manticoil", 1f, true, true, typeof(EnemyAI)),
            };
            // Each row becomes an EnemyType with a built body, is added to EnemyTypes with its
            // spaced key, and is registered under the "lethal_company" namespace with the
            // underscored key.
            foreach (var e in enemies)
            {
                var type = ScriptableObject.CreateInstance<EnemyType>();
                type.name = type.enemyName = e.name;
                type.PowerLevel = e.power;
                type.isOutsideEnemy = e.outside;
                type.isDaytimeEnemy = e.day;
                type.enemyPrefab = EnemyPrefab(e.name, e.ai);
                EnemyTypes.Add(type);
                enemyKeys[type] = e.key.Replace('_', ' ');
                LethalContent.Enemies.Register(new DawnEnemyInfo(NamespacedKey<DawnEnemyInfo>.From("lethal_company", e.key), type));
            }
            (string name, string scene, bool spawns)[] moons = { ("41 Experimentation", "Level1Experimentation", true), ("220 Assurance", "Level2Assurance", true), ("56 Vow", "Level3Vow", true), ("71 Gordion", "CompanyBuilding", false) };
            // levelID is the moon's index in Levels. Land passes it to ChangeLevel, and Build
            // copies Levels into Round.levels in the same order.
            for (int i = 0; i < moons.Length; i++)
            {
                var level = ScriptableObject.CreateInstance<SelectableLevel>();
                level.name = level.PlanetName = moons[i].name;
                level.sceneName = moons[i].scene;
                level.levelID = i;
                level.spawnEnemiesAndScrap = moons[i].spawns;
                Levels.Add(level);
                // The key is the name without its number: "41 Experimentation" becomes
                // "experimentation".
                var key = NamespacedKey<DawnMoonInfo>.From("lethal_company", moons[i].name.Split(' ')[1].ToLowerInvariant());
                // The one moon that spawns nothing is registered with the Company tag.
                LethalContent.Moons.Register(moons[i].spawns ? new DawnMoonInfo(key, level) : new DawnMoonInfo(key, level, Tags.Company));
            }
            var boombox = Prefab("BoomboxItem", typeof(BoomboxItem), typeof(AudioSource));
            boombox.GetComponent<BoomboxItem>().stopAudios = new[] { Clip("BoomboxStop", 0.5f) };
            // its two speaker grilles, two points each, which LethalSponge's vertex clustering merges
            boombox.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = "BoomboxMesh", vertices = new[] { new Vector3(-0.13f, 0.02f, 0.08f), new Vector3(-0.11f, 0.04f, 0.08f), new Vector3(0.11f, 0.02f, 0.08f), new Vector3(0.13f, 0.04f, 0.08f) } };
            // The Boombox costs 60 credits as an item, and its shop entry below also prices it at
            // 60.
            Item boomboxItem = ItemKind("Boombox", boombox, 60);
            VanillaItems.Add(boomboxItem);
            LethalContent.Items.Register(new DawnItemInfo(NamespacedKey<DawnItemInfo>.From("lethal_company", "boombox"), boomboxItem, new DawnShopItemInfo(new FuncProvider<int>(() => 60))));
            // Freezing comes after every registration, since frozen content takes no more, and the
            // check at the top relies on it.
            LethalContent.Enemies.Freeze();
            LethalContent.Moons.Freeze();
            LethalContent.Items.Freeze();
        }

        // An enemy body: collider on the Enemies layer, a renderer with real bounds, its AI, a scan node.
        static GameObject EnemyPrefab(string name, Type ai)
        {
            // The AI type passed in must derive from EnemyAI, because the added component is cast
            // to EnemyAI below.
            var go = Prefab(name, ai);
            go.layer = LayerMask.NameToLayer("Enemies");
            var box = go.AddComponent<BoxCollider>();
            // A box 1.5 m tall centred at 0.75 m stands on the object's origin. The mesh bounds
            // below use the same box.
            box.center = new Vector3(0f, 0.75f, 0f);
            box.size = new Vector3(1f, 1.5f, 1f);
            var model = Child(go.transform, "model", typeof(MeshFilter), typeof(MeshRenderer));
            model.GetComponent<MeshFilter>().sharedMesh = new Mesh { name = name + "Mesh", bounds = new Bounds(new Vector3(0f, 0.75f, 0f), new Vector3(1f, 1.5f, 1f)) };
            model.GetComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("HDRP/Lit"));
            var ainstance = (EnemyAI)go.GetComponent(ai);
            // The eye sits 1.2 m up and 0.3 m forward of the origin.
            ainstance.eye = Child(go.transform, "Eye").transform;
            ainstance.eye.localPosition = new Vector3(0f, 1.2f, 0.3f);
            // the creature's noise: a looping hum, so that a take near it carries the game's sound
            var noise = go.AddComponent<AudioSource>();
            // A one-second 220 Hz tone, looped and fully 3D, so its loudness depends on the
            // listener's distance.
            noise.clip = Tone(name + "Hum", 220f, 1f);
            noise.loop = true;
            noise.playOnAwake = true;
            noise.spatialBlend = 1f;
            var scan = Child(go.transform, "ScanNode", typeof(ScanNodeProperties));
            scan.GetComponent<ScanNodeProperties>().headerText = name;
            scan.GetComponent<ScanNodeProperties>().nodeType = 1;
            return go;
        }

        // A prefab asset made in code: outside the scene, with a NetworkObject and the given components.
        static GameObject Prefab(string name, params Type[] components)
        {
            // Marked as a prefab, so it stays outside the scene and only its copies become live.
            var go = new GameObject(name);
            EngineLoop.MarkPrefab(go);
            // The NetworkObject is added before the given components.
            go.AddComponent<NetworkObject>();
            foreach (Type t in components) go.AddComponent(t);
            return go;
        }

        /// <summary>
        /// Links the item and its prefab in both directions. The prefab must already have a
        /// GrabbableObject, since the last step writes into it.
        /// </summary>
        static Item ItemKind(string name, GameObject prefab, int cost)
        {
            var item = ScriptableObject.CreateInstance<Item>();
            item.name = item.itemName = name;
            item.spawnPrefab = prefab;
            item.creditsWorth = cost;
            item.toolTips = new string[0];
            prefab.layer = LayerMask.NameToLayer("Props");
            prefab.AddComponent<BoxCollider>().size = new Vector3(0.3f, 0.3f, 0.3f);
            prefab.AddComponent<MeshRenderer>();
            prefab.GetComponent<GrabbableObject>().itemProperties = item;
            return item;
        }

        /// <summary>
        /// A silent 48 kHz mono clip; for example, 0.5 s gives 24000 samples.
        /// </summary>
        static AudioClip Clip(string name, float seconds) => AudioClip.Create(name, (int)(seconds * 48000), 1, 48000, false);

        // A plain tone at 0.3 of full scale: the sound's art here.
        static AudioClip Tone(string name, float hz, float seconds)
        {
            // Each sample is 0.3·sin(2π·hz·i/48000). For 1 s at 48 kHz that is 48000 samples; at
            // 1000 Hz the wave repeats every 48 samples.
            var samples = new float[(int)(seconds * 48000)];
            for (int i = 0; i < samples.Length; i++) samples[i] = 0.3f * Mathf.Sin(2f * Mathf.PI * hz * i / 48000f);
            var clip = AudioClip.Create(name, samples.Length, 1, 48000, false);
            clip.SetData(samples, 0);
            return clip;
        }

        /// <summary>
        /// Roots start inactive, so components added under them do not wake until Build switches
        /// the roots on.
        /// </summary>
        static GameObject Root(string name)
        {
            var go = new GameObject(name);
            go.SetActive(false);
            roots.Add(go);
            return go;
        }

        /// <summary>
        /// Walks a slash-separated path, reusing children that already exist by name and creating
        /// the rest. A component is added only if it is missing, so asking for the same path twice
        /// returns the same object.
        /// </summary>
        static GameObject Child(Transform parent, string path, params Type[] components)
        {
            Transform t = parent;
            foreach (string part in path.Split('/'))
            {
                Transform next = t.Find(part);
                if (next == null)
                {
                    next = new GameObject(part).transform;
                    next.SetParent(t, false);
                }
                t = next;
            }
            foreach (Type c in components) if (t.GetComponent(c) == null) t.gameObject.AddComponent(c);
            return t.gameObject;
        }

        /// <summary>
        /// Sets the local position on every call, even when the object already existed, then
        /// returns the existing component of that type or adds one.
        /// </summary>
        static T Add<T>(Transform parent, string path, Vector3 localPosition = default) where T : Component
        {
            var go = Child(parent, path);
            go.transform.localPosition = localPosition;
            return go.GetComponent<T>() ?? go.AddComponent<T>();
        }

        /// <summary>
        /// Each volume gets a new empty profile. Weight 0 by default leaves the volume with no
        /// effect.
        /// </summary>
        static Volume Volume(Transform parent, string name, float weight = 0f)
        {
            var v = Add<Volume>(parent, name);
            v.sharedProfile = ScriptableObject.CreateInstance<VolumeProfile>();
            v.weight = weight;
            return v;
        }

        /// <summary>
        /// Every light also gets HDRP's additional light data, which Program's Cameras reads for
        /// the scan light's dimmer.
        /// </summary>
        static Light Lamp(Transform parent, string path, LightType type, float intensity)
        {
            var light = Add<Light>(parent, path);
            light.type = type;
            light.intensity = intensity;
            light.gameObject.AddComponent<HDAdditionalLightData>();
            return light;
        }

        // The ship world, built with its objects inactive so that every field is set before Awake, then switched on
        // root by root as a scene loads.
        public static void Build()
        {
            // Cleared so a rebuild starts fresh. BuildNodes fills the store again while the
            // terminal is built.
            roots.Clear();
            store.Clear();
            Network = Root("NetworkManager").AddComponent<NetworkManager>();
            // Only a lobby gets a transport, and Host sets the address on this same component.
            if (Port != 0) Network.NetworkConfig.NetworkTransport = Network.gameObject.AddComponent<UnityTransport>();
            // The local client's own connection is not announced, only other players.
            Network.OnClientConnectedCallback += id => { if (id != Network.LocalClientId) Output($"player {id} joined"); };
            Network.OnClientDisconnectCallback += id => Output(id == Network.LocalClientId ? "disconnected: " + Network.DisconnectReason : $"player {id} left");
            // Prefabs are registered before hosting, so spawned copies of them can go over the
            // network.
            foreach (GameObject prefab in DawnLib.NetworkPrefabs) Network.AddNetworkPrefab(prefab);
            foreach (Item item in VanillaItems) Network.AddNetworkPrefab(item.spawnPrefab);
            Game = Root("GameNetworkManager").AddComponent<GameNetworkManager>();
            Game.saveFolder = Path.Combine(Paths.GameRootPath, "Saves");

            // ---- the round: StartOfRound, RoundManager, TimeOfDay and the weather, build mode, voice ----
            var systems = Root("Systems").transform;
            // StartOfRound, RoundManager, TimeOfDay and the build mode manager share one
            // GameObject and one NetworkObject.
            var game = Child(systems, "GameSystems", typeof(NetworkObject)).transform;
            Round = game.gameObject.AddComponent<StartOfRound>();
            Rounds = game.gameObject.AddComponent<RoundManager>();
            Time = game.gameObject.AddComponent<TimeOfDay>();
            game.gameObject.AddComponent<ShipBuildModeManager>();
            var build = game.GetComponent<ShipBuildModeManager>();
            // Child reuses "GhostObject", so the filter and the renderer end up on the same
            // object; the same holds for "SelectionOutline".
            build.ghostObjectMesh = Add<MeshFilter>(game, "GhostObject");
            build.ghostObjectRenderer = Add<MeshRenderer>(game, "GhostObject");
            build.selectionOutlineMesh = Add<MeshFilter>(game, "SelectionOutline");
            build.selectionOutlineRenderer = Add<MeshRenderer>(game, "SelectionOutline");
            // The round, the round manager and the time of day all start on the first moon,
            // Levels[0].
            Round.levels = Levels.ToArray();
            Round.currentLevel = Levels[0];
            Round.allItemsList = ScriptableObject.CreateInstance<AllItemsList>();
            // Only registered entries with an Item are listed. FindItem searches this list.
            foreach (DawnItemInfo info in LethalContent.Items.Values) if (info.Item != null) Round.allItemsList.itemsList.Add(info.Item);
            Round.unlockablesList = ScriptableObject.CreateInstance<UnlockablesList>();
            var microwave = Prefab("MicrowaveCounter", typeof(MicrowaveItem));
            var whir = Add<AudioSource>(microwave.transform, "Whirring");
            whir.clip = Clip("MicrowaveWhir", 2f);
            microwave.GetComponent<MicrowaveItem>().whirringAudio = whir;
            microwave.GetComponent<MicrowaveItem>().microwaveClose = Clip("MicrowaveClose", 0.5f);
            Round.unlockablesList.unlockables.Add(new UnlockableItem { unlockableName = "Microwave", prefabObject = microwave, unlockableType = 1 });
            // The television is already unlocked and has no prefab, because BuildTv places it in
            // the ship directly.
            Round.unlockablesList.unlockables.Add(new UnlockableItem { unlockableName = "Television", unlockableType = 1, alreadyUnlocked = true });
            Round.blackSkyVolume = Volume(game, "BlackSkyVolume");
            Rounds.currentLevel = Levels[0];
            Rounds.playersManager = Round;
            Rounds.PressButtonSFX1 = Clip("PressButton1", 0.2f);
            Rounds.PressButtonSFX2 = Clip("PressButton2", 0.2f);
            Rounds.indoorFog = Add<LocalVolumetricFog>(game, "IndoorFog");
            Rounds.spawnedScrapContainer = Child(game, "SpawnedScrap").transform;
            Time.currentLevel = Levels[0];
            var weather = Child(game, "TimeAndWeather").transform;
            Time.sunDirect = Lamp(weather, "SunDirect", LightType.Directional, 8f);
            Time.sunIndirect = Lamp(weather, "SunIndirect", LightType.Directional, 1f);
            Time.MeteorWeather = Add<MeteorShowers>(weather, "MeteorShower");
            string[] weathers = { "DustClouds", "Rainy", "Stormy", "Foggy", "Flooded", "Eclipsed" };
            Time.effects = new WeatherEffect[weathers.Length];
            for (int i = 0; i < weathers.Length; i++)
            {
                // The rain effect's object is named "RainParticleContainer", and the others are
                // named "<weather>Effect"; for example, "Foggy" becomes "FoggyEffect". The array
                // order matters, because JllRainCloud takes entry 1, which is Rainy.
                var effect = Child(weather, weathers[i] == "Rainy" ? "RainParticleContainer" : weathers[i] + "Effect");
                effect.SetActive(false);
                Time.effects[i] = new WeatherEffect { name = weathers[i], effectObject = effect };
            }
            // Child finds the RainParticleContainer made above, so the looping ambience sits
            // inside the rain effect and goes off with it.
            Add<AudioSource>(weather, "RainParticleContainer/RainAmbience").loop = true;
            if (Has("JLL")) RainCloud = JllRainCloud(Time.effects[1], weather);
            var comms = Child(systems, "DissonanceSetup");
            Comms = comms.AddComponent<DissonanceComms>();
            var voicePrefab = new GameObject("VoicePlayback");
            // The playback prefab is kept out of the scene, so only its copies for each speaker
            // play.
            EngineLoop.MarkPrefab(voicePrefab);
            // a voice is heard in 3D, to 50 m as in the game
            var voiceSource = voicePrefab.AddComponent<AudioSource>();
            voiceSource.spatialBlend = 1f;
            voiceSource.rolloffMode = AudioRolloffMode.Linear;
            voiceSource.maxDistance = 50f;
            voicePrefab.AddComponent<SamplePlaybackComponent>();
            voicePrefab.AddComponent<VoicePlayback>();
            Comms.PlaybackPrefab = voicePrefab;
            Round.voiceChatModule = Comms;

            // ---- the ship: floor and room, speaker, monitor, terminal, TV, a table ----
            var environment = Root("Environment").transform;
            Ship = Child(environment, "HangarShip").transform;
            Round.elevatorTransform = Ship;
            Round.propsContainer = Child(environment, "PropsContainer").transform;
            var floor = Add<BoxCollider>(Ship, "Floor");
            floor.gameObject.layer = LayerMask.NameToLayer("Room");
            floor.center = new Vector3(0f, -0.5f, 0f);
            // A floor 12 m wide and 20 m long, 1 m thick, centred at -0.5 m so its top is at y =
            // 0.
            floor.size = new Vector3(12f, 1f, 20f);
            // The trigger is 4 m tall and centred 2 m up, so it spans y 0 to 4 over the floor's
            // 12×20 area. The same collider serves as both the inner room and the ship bounds.
            var room = Add<BoxCollider>(Ship, "ShipInnerRoomBounds", new Vector3(0f, 2f, 0f));
            room.size = new Vector3(12f, 4f, 20f);
            room.isTrigger = true;
            room.gameObject.layer = LayerMask.NameToLayer("Triggers");
            Round.shipInnerRoomBounds = room;
            Round.shipBounds = room;
            Round.speakerAudioSource = Add<AudioSource>(Ship, "SpeakerAudio", new Vector3(0f, 3f, 4f));
            // A blend of 0 makes the ship's speaker 2D, heard at the same level anywhere.
            Round.speakerAudioSource.spatialBlend = 0f;

            // the monitor wall: the map screen's mesh with the game's on/off pictures; the screen sits where the
            // monitor light's anchor expects it
            var wall = Child(Ship, "ShipModels2b/MonitorWall").transform;
            wall.localPosition = new Vector3(-3f, 3f, 6f);
            var monitor = Child(wall, "Cube.001", typeof(MeshFilter), typeof(MeshRenderer)).transform;
            // The screen's local offset is the difference between the two constants, so the
            // vanilla screen centre added back lands on the monitor light's position.
            monitor.localPosition = MonitorPlacement.ScreenLightLocalPosition - MonitorPlacement.VanillaScreenLocalCenter;
            var mapCam = Child(systems, "MapCamera", typeof(NetworkObject));
            MapScreen = mapCam.AddComponent<ManualCameraRenderer>();
            MapScreen.cam = MapScreen.mapCamera = mapCam.AddComponent<Camera>();
            // The map camera draws into a 256×256 texture instead of to the display.
            MapScreen.cam.targetTexture = new RenderTexture(256, 256, 0) { name = "MapTexture" };
            MapScreen.mesh = monitor.GetComponent<MeshRenderer>();
            Round.mapScreen = MapScreen;
            MapScreen.onScreenMat = new Material(Shader.Find("HDRP/Unlit")) { name = "MapScreenOn" };
            MapScreen.offScreenMat = new Material(Shader.Find("HDRP/Unlit")) { name = "MapScreenOff" };
            // Index 0 is the frame and index 1 is the screen, which starts showing the "on"
            // material. Program's Monitors reads index 1.
            MapScreen.mesh.sharedMaterials = new[] { new Material(Shader.Find("HDRP/Lit")) { name = "MonitorFrame" }, MapScreen.onScreenMat };

            Terminal = BuildTerminal(Ship);
            Tv = BuildTv(Ship);
            var table = Child(Ship, "Table", typeof(NetworkObject), typeof(BoxCollider));
            table.transform.localPosition = new Vector3(2.5f, 0f, 2f);
            table.layer = LayerMask.NameToLayer("Colliders");
            table.GetComponent<BoxCollider>().center = new Vector3(0f, 0.4f, 0f);
            // A collider 0.8 m tall centred at 0.4 m, so the table top is at 0.8 m, the height
            // Place uses.
            table.GetComponent<BoxCollider>().size = new Vector3(1.2f, 0.8f, 0.8f);
            Table = table.GetComponent<NetworkObject>();

            // ---- the facility below the moon: DunGen's dungeon, four tiles in a row; you come in 0.3 m before the door
            // between the entrance and the hall ----
            Facility = Root("Facility").AddComponent<DunGen.Dungeon>();
            // The facility sits 200 m below the ship, so its tiles and the ship do not overlap.
            Facility.transform.position = new Vector3(0f, -200f, 0f);
            // Each tile is 6×4 m, and its length and centre come from its z span; for example,
            // Entrance spans -5 to 0.3, so it is 5.3 m long with its centre at -2.35. Enter puts
            // the player at the facility's origin, z = 0, which is 0.3 m before the Entrance–Hall
            // boundary.
            foreach (var (name, from, to) in new[] { ("Stairwell", -15f, -5f), ("Entrance", -5f, 0.3f), ("Hall", 0.3f, 10.3f), ("Room", 10.3f, 20.3f) })
                Add<MeshRenderer>(Facility.transform, name, new Vector3(0f, 2f, (from + to) / 2f)).localBounds = new Bounds(Vector3.zero, new Vector3(6f, 4f, to - from));

            // ---- the local player ----
            Player = BuildPlayer(Ship);
            crewmate = null;
            // Only the local player is listed at first. BuildCrewmate replaces the array once a
            // second player is needed.
            Round.allPlayerScripts = new[] { Player };
            Round.localPlayerController = Player;
            Round.activeCamera = Player.gameplayCamera;
            Game.localPlayerController = Player;
            Comms.LocalPlayerName = Player.playerUsername;

            // ---- the HUD and the sound manager ----
            var ui = Root("UI").transform;
            Hud = BuildHud(ui);
            Sound = Child(ui, "SoundManager").AddComponent<SoundManager>();
            // Each name must be a public field of SoundManager. Otherwise GetField returns null
            // and the SetValue call throws.
            foreach (string s in new[] { "ambienceAudioNonDiagetic", "musicSource", "highAction1", "highAction2", "lowAction", "heartbeatSFX", "poisonAudio", "ringingEarsAudio", "ringingEarsAudio2", "tempAudio1", "tempAudio2" })
                typeof(SoundManager).GetField(s).SetValue(Sound, Add<AudioSource>(Sound.transform, s));

            // Switching the roots on last means every Awake sees its fields already set.
            foreach (GameObject root in roots) root.SetActive(true);
            // The tip handler is attached after activation, and each tip is printed through Output
            // with its warning flag.
            Hud.TipDisplayed += (header, body, warning) => Output($"[tip{(warning ? " warning" : "")}] {header}: {body}");
        }

        static Terminal BuildTerminal(Transform ship)
        {
            var go = Child(ship, "Terminal", typeof(AudioSource));
            go.transform.localPosition = new Vector3(-3f, 0f, 2f);
            var terminal = go.AddComponent<Terminal>();
            terminal.terminalAudio = go.GetComponent<AudioSource>();
            // Set on each build, so a rebuilt terminal starts again from StartCredits.
            terminal.groupCredits = StartCredits;
            var canvas = Ui(go.transform, "Canvas", typeof(Canvas));
            terminal.terminalUIScreen = canvas.GetComponent<Canvas>();
            terminal.terminalUIScreen.renderMode = RenderMode.WorldSpace;
            ((RectTransform)canvas.transform).sizeDelta = new Vector2(590f, 500f);
            var scroll = Ui(canvas.transform, "Scroll View", typeof(ScrollRect));
            ((RectTransform)scroll.transform).sizeDelta = new Vector2(560f, 430f);
            terminal.screenText = Ui(scroll.transform, "InputField (TMP)", typeof(TMP_InputField)).GetComponent<TMP_InputField>();
            terminal.screenText.textComponent = Ui(terminal.screenText.transform, "Text", typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>();
            // The font asset is made in code, with the face metrics given below; no font file is
            // loaded.
            terminal.screenText.textComponent.font = ScriptableObject.CreateInstance<TMP_FontAsset>();
            terminal.screenText.textComponent.font.name = "3270-Regular SDF";
            terminal.screenText.textComponent.font.faceInfo = new UnityEngine.TextCore.FaceInfo { familyName = "3270", pointSize = 90f, lineHeight = 115f, ascentLine = 85f, descentLine = -30f };
            terminal.screenText.textComponent.fontSize = 15f;
            terminal.topRightText = Ui(canvas.transform, "TopRightText", typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>();
            var image = Ui(canvas.transform, "Image", typeof(RawImage), typeof(VideoPlayer));
            terminal.terminalImage = image.GetComponent<RawImage>();
            // The terminal's picture and video start disabled, and the player does not start
            // playing on its own.
            terminal.terminalImage.enabled = false;
            terminal.videoPlayer = image.GetComponent<VideoPlayer>();
            terminal.videoPlayer.playOnAwake = false;
            terminal.videoPlayer.enabled = false;
            terminal.terminalNodes = BuildNodes();
            return terminal;
        }

        // A UI object: a RectTransform under its parent, then its components.
        static GameObject Ui(Transform parent, string name, params Type[] components)
        {
            // The RectTransform is given at creation, so the UI object is laid out as a UI element
            // from the start.
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            foreach (Type c in components) go.AddComponent(c);
            return go;
        }

        static TerminalNode Node(string text)
        {
            var node = ScriptableObject.CreateInstance<TerminalNode>();
            node.displayText = text;
            // Every page clears the previous text, so the screen after a submit shows only the new
            // page.
            node.clearPreviousText = true;
            return node;
        }

        static TerminalKeyword Word(string word, TerminalNode result = null, bool verb = false)
        {
            var keyword = ScriptableObject.CreateInstance<TerminalKeyword>();
            keyword.name = keyword.word = word;
            keyword.specialKeywordResult = result;
            keyword.isVerb = verb;
            return keyword;
        }

        // The game's pages: the welcome and help pages, the store and its buy / confirm / deny nodes for every item
        // that the store sells (the game's own and those registered through DawnLib with a shop entry), other.
        static TerminalNodesList BuildNodes()
        {
            var nodes = ScriptableObject.CreateInstance<TerminalNodesList>();
            var help = Node(">MOONS\nTo see the list of moons the autopilot can route to.\n\n>STORE\nTo see the company store's selection of useful items.\n\n>OTHER\nTo see the list of other commands.\n\n");
            var welcome = Node("Welcome to the FORTUNE-9 OS\n\tCourtesy of the Company\n\nType \"Help\" for a list of commands.\n\n");
            var poor = Node("You could not afford these items!\nYour balance is [playerCredits].\n\n");
            var deny = Node("Cancelled order.\n\n");
            var other = Node(">OTHER COMMANDS\n\n>VIEW MONITOR\nTo toggle on AND off the main monitor's map cam\n\n>SCAN\nTo scan for the number of items left on the current planet.\n\n");
            // Lists the moon names without numbers, one per line, such as "* Experimentation".
            var moons = Node(">MOONS\n\n" + string.Concat(Levels.Select(l => "* " + l.PlanetName.Split(' ')[1] + "\n")) + "\n");
            // Left empty here. RefreshStore writes the page once the store entries exist.
            storeNode = Node("");
            nodes.specialNodes.AddRange(new[] { welcome, help, poor });
            var buy = Word("buy", null, true);
            var confirm = Word("confirm");
            var denyWord = Word("deny");
            var keywords = new List<TerminalKeyword> { Word("help", help), Word("store", storeNode), Word("other", other), Word("moons", moons), buy, confirm, denyWord };
            var nouns = new List<CompatibleNoun>();
            // Only registered entries with both a shop entry and an Item are sold. Each gets a
            // noun, a confirmation page and an order page.
            foreach (DawnItemInfo info in LethalContent.Items.Values.Where(i => i.ShopInfo != null && i.Item != null))
            {
                var bought = Node("");
                // The index this entry is about to take in the store list. The first item sold
                // gets 0.
                bought.buyItemIndex = store.Count;
                var ask = Node("");
                ask.isConfirmationNode = true;
                ask.overrideOptions = true;
                // The confirmation page accepts only "confirm", which leads to the order page, and
                // "deny", which leads to the cancel page.
                ask.terminalOptions = new[] { new CompatibleNoun(confirm, bought), new CompatibleNoun(denyWord, deny) };
                // Lower case with spaces turned into hyphens: an item named "Big Box" is typed as
                // "big-box". "buy" is the default verb, so the noun alone also starts a purchase.
                var noun = Word(info.Item.itemName.ToLowerInvariant().Replace(" ", "-"));
                noun.defaultVerb = buy;
                keywords.Add(noun);
                nouns.Add(new CompatibleNoun(noun, ask));
                store.Add((info.Item, info.ShopInfo, ask, bought));
            }
            buy.compatibleNouns = nouns.ToArray();
            nodes.allKeywords = keywords.ToArray();
            // Runs here, before BuildTerminal returns, so the Terminal property still refers to
            // the previous terminal or is null. The item list is set again on the next Type.
            RefreshStore();
            return nodes;
        }

        // The prices come from the shop entries each time (DawnLib's cost providers may change them).
        public static void RefreshStore()
        {
            var page = "Welcome to the Company store.\nUse words BUY and INFO on any item.\nOrder items in bulk by typing a number.\n____________________________\n\n";
            foreach (var s in store)
            {
                // The price is read from the shop entry on every refresh. The store page and both
                // nodes of the item then carry the same cost.
                int cost = s.shop.Cost;
                page += $"* {s.item.itemName}  //  Price: ${cost}\n";
                s.confirm.itemCost = s.bought.itemCost = cost;
                s.confirm.displayText = $"You have requested to order {s.item.itemName}. Total cost of items: ${cost}.\n\nPlease CONFIRM or DENY.\n\n";
                s.bought.displayText = $"Ordered {s.item.itemName}. Your new balance is [playerCredits].\n\nOur contractors enjoy fast, free shipping while on the job! Any purchased items will arrive hourly at your approximate location.\n\n";
            }
            if (storeNode != null) storeNode.displayText = page + "\n";
            // Both checks guard the first build, when neither the store node nor the terminal
            // exists yet. Type calls this before every submit, so the list used by DeliverOrders
            // is current.
            if (Terminal != null) Terminal.buyableItemsList = store.Select(s => s.item).ToArray();
        }

        // With JLL installed, the rain carries a JLL piece: a cloud that JLL keeps on the local player.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        static GameObject JllRainCloud(WeatherEffect rain, Transform weather)
        {
            // The rain effect gets a permanent object holding a follower whose target is the
            // cloud.
            rain.effectPermanentObject = Child(weather, "RainPermanent");
            var cloud = Child(weather, "RainCloud");
            Add<JLL.Components.JClientAttatchedObject>(rain.effectPermanentObject.transform, "FollowPlayer").target = cloud;
            return cloud;
        }

        static TVScript BuildTv(Transform ship)
        {
            var tvRoot = Child(ship, "TelevisionContainer", typeof(AutoParentToShip), typeof(PlaceableShipObject));
            // The container carries both the placing and the auto-parenting components, so build
            // mode moves the whole TV with its button.
            tvRoot.transform.localPosition = new Vector3(3f, 1f, 6f);
            var tvGo = Child(tvRoot.transform, "Television", typeof(NetworkObject), typeof(MeshFilter), typeof(MeshRenderer), typeof(AudioSource), typeof(VideoPlayer));
            var tv = tvGo.AddComponent<TVScript>();
            tv.tvMesh = tvGo.GetComponent<MeshRenderer>();
            tv.tvOnMaterial = new Material(Shader.Find("HDRP/Unlit")) { name = "TVOnMat" };
            tv.tvOffMaterial = new Material(Shader.Find("HDRP/Lit")) { name = "TVOffMat" };
            // Index 1 is the screen and starts off. The "on" material shows the video's render
            // texture.
            tv.tvMesh.sharedMaterials = new[] { new Material(Shader.Find("HDRP/Lit")) { name = "TVBody" }, tv.tvOffMaterial };
            tv.tvSFX = tvGo.GetComponent<AudioSource>();
            tv.tvSFX.spatialBlend = 1f;
            tv.video = tvGo.GetComponent<VideoPlayer>();
            tv.video.playOnAwake = false;
            tv.video.renderMode = VideoRenderMode.RenderTexture;
            tv.video.targetTexture = new RenderTexture(640, 480, 0) { name = "TVRenderTexture" };
            tv.tvOnMaterial.SetTexture("_UnlitColorMap", tv.video.targetTexture);
            tv.tvAudioClips = new[] { Clip("TVClip1", 5f) };
            tv.tvLight = Lamp(tvGo.transform, "TVLight", LightType.Point, 2f);
            // The TV light starts off.
            tv.tvLight.enabled = false;
            var power = Add<InteractTrigger>(tvRoot.transform, "TVPowerButton", new Vector3(0.4f, 0f, 0.1f));
            power.hoverTip = "Switch TV : [E]";
            power.hoverIcon = Sprite.Create(new Texture2D(4, 4), new Rect(0, 0, 4, 4), new Vector2(0.5f, 0.5f));
            // Each interaction flips the TV's current on state.
            power.onInteract.AddListener(_ => tv.TurnTVOnOff(!tv.tvOn));
            var placeable = tvRoot.GetComponent<PlaceableShipObject>();
            placeable.parentObject = tvRoot.GetComponent<AutoParentToShip>();
            placeable.mainMesh = tvGo.GetComponent<MeshFilter>();
            // The mesh has bounds only; the placing code works from the mesh's size.
            placeable.mainMesh.sharedMesh = new Mesh { name = "TelevisionMesh", bounds = new Bounds(Vector3.zero, new Vector3(1f, 0.6f, 0.2f)) };
            return tv;
        }

        static PlayerControllerB BuildPlayer(Transform ship, string name = "Player")
        {
            var go = Child(ship, name, typeof(NetworkObject), typeof(CharacterController), typeof(Animator));
            go.layer = LayerMask.NameToLayer("Player");
            var player = go.AddComponent<PlayerControllerB>();
            player.playerUsername = name;
            // The player starts inside the ship and outside the facility.
            player.isInHangarShipRoom = player.isInElevator = true;
            player.isInsideFactory = false;
            player.thisController = go.GetComponent<CharacterController>();
            player.thisController.center = new Vector3(0f, 1f, 0f);
            player.playerBodyAnimator = go.GetComponent<Animator>();
            player.thisPlayerBody = go.transform;
            var model = Child(go.transform, "ScavengerModel/LOD1", typeof(SkinnedMeshRenderer));
            // The body model sits on a layer named for not being rendered.
            model.layer = LayerMask.NameToLayer("EnemiesNotRendered");
            player.thisPlayerModel = model.GetComponent<SkinnedMeshRenderer>();
            player.playerModelArmsMetarig = Child(go.transform, "ScavengerModel/metarig").transform;
            player.serverItemHolder = Child(go.transform, "ScavengerModel/metarig/spine/hand.R/ServerItemHolder").transform;
            // Moves the hand, and the item holder with it, 1.1 m up and 0.3 m out to the right
            // front.
            player.serverItemHolder.parent.localPosition = new Vector3(0.3f, 1.1f, 0.3f);
            player.rightArmProceduralRig = Add<UnityEngine.Animations.Rigging.Rig>(go.transform, "ScavengerModel/metarig/Rig 1");
            var eye = Child(go.transform, "ScavengerModel/metarig/CameraContainer").transform;
            eye.localPosition = new Vector3(0f, 1.6f, 0f);
            var camera = Child(eye, "MainCamera", typeof(Camera), typeof(HDAdditionalCameraData), typeof(AudioListener));
            player.gameplayCamera = camera.GetComponent<Camera>();
            // The camera has a 66° field of view and a near plane of 5 cm, so items held close are
            // still drawn.
            player.gameplayCamera.fieldOfView = 66f;
            player.gameplayCamera.nearClipPlane = 0.05f;
            player.playerEye = camera.transform;
            player.localArmsTransform = Child(camera.transform, "HUDHelmetPosition/ScavengerArms").transform;
            player.localArmsRotationTarget = Child(camera.transform, "HUDHelmetPosition/ScavengerArms/ArmsRotationTarget").transform;
            player.localItemHolder = Child(camera.transform, "HUDHelmetPosition/ScavengerArms/LocalItemHolder").transform;
            player.localItemHolder.localPosition = new Vector3(0.25f, -0.3f, 0.5f);
            player.nightVision = Lamp(camera.transform, "NightVision", LightType.Point, 0.5f);
            player.nightVisionRadar = Lamp(camera.transform, "NightVisionRadar", LightType.Point, 0.5f);
            player.quickMenuManager = Child(go.transform, "QuickMenu").AddComponent<QuickMenuManager>();
            return player;
        }

        // Another player of the lobby (client 1), whose game runs elsewhere: the body stands in the ship with its camera and
        // ears off here, and Dissonance plays the voice that reaches this machine.
        static PlayerControllerB BuildCrewmate()
        {
            // Kept inactive while the body is built, like the roots, so Awake runs only once every
            // field is set.
            var crew = Child(Ship, "Crew");
            crew.SetActive(false);
            PlayerControllerB player = BuildPlayer(crew.transform, "Crewmate");
            player.gameplayCamera.enabled = false;
            player.gameplayCamera.GetComponent<AudioListener>().enabled = false;
            crew.SetActive(true);
            // The crewmate's object belongs to client 1, and both of its ids say so.
            player.NetworkObject.ChangeOwnership(1);
            player.playerClientId = player.actualClientId = 1;
            // The array is replaced with both players before the voice objects are refreshed.
            Round.allPlayerScripts = new[] { Player, player };
            Comms.AddRemotePlayer(player.playerUsername);
            Round.RefreshPlayerVoicePlaybackObjects();
            // The voice source moves to the crewmate's eye, so the voice comes from head height.
            player.currentVoiceChatAudioSource.transform.SetParent(player.playerEye, false);
            return player;
        }

        static HUDManager BuildHud(Transform ui)
        {
            var go = Child(ui, "HUDManager", typeof(AudioSource));
            var hud = go.AddComponent<HUDManager>();
            hud.UIAudio = go.GetComponent<AudioSource>();
            hud.UICamera = Add<Camera>(ui, "UICamera");
            // The UI camera exists but does not render.
            hud.UICamera.enabled = false;
            hud.controlTipLines = Enumerable.Range(0, 4).Select(i => Add<TextMeshProUGUI>(go.transform, "ControlTip" + (i + 1))).ToArray();
            hud.tipsPanelHeader = Add<TextMeshProUGUI>(go.transform, "TipsPanel/Header");
            hud.tipsPanelBody = Add<TextMeshProUGUI>(go.transform, "TipsPanel/Body");
            hud.itemSlotIcons = Enumerable.Range(0, 4).Select(i => Add<Image>(go.transform, $"Inventory/Slot{i}/Icon")).ToArray();
            hud.itemSlotIconFrames = Enumerable.Range(0, 4).Select(i => Add<Image>(go.transform, $"Inventory/Slot{i}")).ToArray();
            hud.itemOnlySlotIcon = Add<Image>(go.transform, "Inventory/UtilitySlot/Icon");
            hud.dialogueBleeps = Enumerable.Range(1, 6).Select(i => Clip("ComputerBeep" + i, 0.2f)).ToArray();
            var volumes = Child(ui, "Volumes").transform;
            hud.playerGraphicsVolume = Volume(volumes, "PlayerGraphics", 1f);
            // The player graphics volume is fully weighted, with a depth of field whose near focus
            // ends at 3 m.
            hud.playerGraphicsVolume.sharedProfile.Add<DepthOfField>(true).nearFocusEnd.value = 3f;
            hud.drunknessFilter = Volume(volumes, "Drunkness");
            hud.poisonFilter = Volume(volumes, "Poison");
            hud.insanityScreenFilter = Volume(volumes, "Insanity");
            hud.flashbangScreenFilter = Volume(volumes, "Flashbang");
            hud.CadaverBloomFilter = Volume(volumes, "CadaverBloom");
            hud.underwaterScreenFilter = Volume(volumes, "Underwater");
            return hud;
        }

        // The host: NetworkManager starts as host (spawning the scene's network objects, listening on Address:Port),
        // the ship's saved items come back, and the first frames run. Joining, this process joins that host instead
        // and its world (ship, terminal, player) stays its own.
        public static void Host()
        {
            // A client joins here. The host branch below also loads the saved ship items.
            if (Joining)
            {
                bool joined;
                if (NoStamp)
                {
                    Network.GetComponent<UnityTransport>().SetConnectionData(Address, Port);
                    // Without the netcode stamp, the connection data is just the game's version
                    // number in ASCII.
                    Network.NetworkConfig.ConnectionData = System.Text.Encoding.ASCII.GetBytes(Game.gameVersionNum.ToString());
                    joined = Network.StartClient();
                    Game.disconnectionReasonMessage = Network.DisconnectReason;
                }
                else joined = Game.JoinLobby(Address, Port);
                // The outcome is printed either way, with the disconnection reason when joining
                // fails.
                Output(joined ? $"joined {Address}:{Port} as player {Network.LocalClientId}" : $"could not join {Address}:{Port}: {Game.disconnectionReasonMessage}");
            }
            else
            {
                // With port 0 no transport exists, so no address is set and the host stays alone.
                if (Port != 0) Network.GetComponent<UnityTransport>().SetConnectionData(Address, Port);
                if (!Game.StartHost()) Output("could not start the host");
                // The ship's saved items come back once hosting has started.
                Round.LoadShipGrabbableItems();
            }
            // Two frames let the newly started objects run before Boot or Reload returns.
            Frames(2);
        }

        // ---- frames ----

        public static void Frames(int count)
        {
            // Runs frames one after another with no pause, however many are asked for.
            for (int i = 0; i < count; i++) Tick();
        }

        // Frames in real time, about 60 a second (the recorder, the mixer and ffmpeg run in real time).
        public static void Wait(float seconds)
        {
            // Each frame aims for 1000/60 ≈ 16.7 ms and sleeps only for the time left. A slow
            // frame gets no sleep, and the loop stops at the deadline, so Wait(0.2f) runs about 12
            // frames.
            var until = DateTime.UtcNow.AddSeconds(seconds);
            while (DateTime.UtcNow < until)
            {
                var next = DateTime.UtcNow.AddMilliseconds(1000.0 / 60.0);
                Tick();
                var rest = next - DateTime.UtcNow;
                if (rest > TimeSpan.Zero) System.Threading.Thread.Sleep(rest);
            }
        }

        static void Tick()
        {
            EngineLoop.Tick();
            if (Hud == null) return;
            // The non-empty control tip lines are joined with " | ".
            string tips = string.Join(" | ", Hud.controlTipLines.Where(t => t != null && !string.IsNullOrEmpty(t.text)).Select(t => t.text));
            // Printed only on a change. An empty text after some tips prints "(none)".
            if (tips != shownTips)
            {
                shownTips = tips;
                Output("[control tips] " + (tips.Length > 0 ? tips : "(none)"));
            }
        }

        // ---- the player's actions ----

        // A key or button by control path ("<Keyboard>/x", "<Mouse>/leftButton") or short name ("x", "lmb", "space").
        public static string KeyPath(string key)
        {
            // "Space" becomes "<Keyboard>/space", "lmb" becomes "<Mouse>/leftButton", and a full
            // path starting with "<" passes through unchanged.
            key = key.Trim();
            if (key.StartsWith("<")) return key;
            switch (key.ToLowerInvariant())
            {
                case "lmb": case "leftbutton": case "mouse": return "<Mouse>/leftButton";
                case "rmb": case "rightbutton": return "<Mouse>/rightButton";
                default: return "<Keyboard>/" + key.ToLowerInvariant();
            }
        }

        /// <summary>
        /// Pressing leaves the terminal first, so keys act on the player. Releasing does not, and
        /// each call runs a frame.
        /// </summary>
        public static void Hold(string key) { LeaveTerminal(); InputHost.Press(KeyPath(key)); Tick(); }
        public static void Release(string key) { InputHost.Release(KeyPath(key)); Tick(); }

        public static void Key(string key)
        {
            // A key press is a press frame followed by a release frame.
            Hold(key);
            Release(key);
        }

        static void LeaveTerminal()
        {
            // Only leaves when the terminal is in use, so other actions may call this freely.
            if (Terminal != null && Terminal.terminalInUse) Terminal.QuitTerminal();
        }

        // Types a line at the terminal and submits it; the player stays at the terminal until another action.
        public static string Type(string line)
        {
            // The refresh comes first so prices and the item list match the shop entries before
            // the line is parsed.
            RefreshStore();
            Terminal.TypeAndSubmit(line);
            Tick();
            // Orders made by this line arrive now instead of waiting for a dropship.
            DeliverOrders();
            return Terminal.screenText.text;
        }

        // The dropship's part: ordered items arrive in the ship at once.
        public static void DeliverOrders()
        {
            // Indexes outside the item list are skipped. The list is then cleared, so each order
            // is delivered once.
            foreach (int index in Terminal.orderedItemsFromTerminal)
                if (index >= 0 && index < Terminal.buyableItemsList.Length) Output("delivered " + Spawn(Terminal.buyableItemsList[index]).itemProperties.itemName);
            Terminal.orderedItemsFromTerminal.Clear();
        }

        public static Item FindItem(string name)
        {
            // An exact name wins. Otherwise the first name containing the text is used, so "box"
            // finds "Boombox".
            var all = Round.allItemsList.itemsList.Where(i => i != null).ToList();
            return all.FirstOrDefault(i => i.itemName.Equals(name, StringComparison.OrdinalIgnoreCase))
                ?? all.FirstOrDefault(i => i.itemName.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        // An item appears in the ship in front of the player and falls to the floor.
        public static GrabbableObject Spawn(Item kind)
        {
            // The point 1.5 m ahead of the player, in ship-local space, shifted up to 0.3 m
            // sideways and 1 m up so the item falls to the floor.
            var spot = Ship.InverseTransformPoint(Player.transform.position + Player.transform.forward * 1.5f) + new Vector3(UnityEngine.Random.Range(-0.3f, 0.3f), 1f, 0f);
            var go = UnityEngine.Object.Instantiate(kind.spawnPrefab, Ship);
            go.transform.localPosition = spot;
            var item = go.GetComponent<GrabbableObject>();
            item.isInShipRoom = item.isInElevator = true;
            item.isInFactory = false;
            // Scrap gets a random value between the item's minimum and maximum.
            if (kind.isScrap) item.SetScrapValue(UnityEngine.Random.Range(kind.minValue, kind.maxValue));
            // Spawned on the network only after its position and flags are set.
            go.GetComponent<NetworkObject>().Spawn();
            Tick();
            return item;
        }

        public static GrabbableObject Grab(string name = null)
        {
            LeaveTerminal();
            // Picks the nearest item that is not held or pocketed and can be grabbed. The name
            // matches as a part, and a null or empty name accepts any item.
            var item = UnityEngine.Object.FindObjectsOfType<GrabbableObject>()
                .Where(g => !g.isHeld && !g.isPocketed && g.grabbable && g.itemProperties != null && (string.IsNullOrEmpty(name) || g.itemProperties.itemName.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0))
                .OrderBy(g => Vector3.Distance(g.transform.position, Player.transform.position)).FirstOrDefault();
            // Returns null when nothing matched or when the player refused the grab.
            if (item == null || !Player.GrabObject(item)) return null;
            Tick();
            return item;
        }

        public static void Slot(int slot)
        {
            LeaveTerminal();
            Player.SwitchToItemSlot(slot);
            Tick();
        }

        public static GrabbableObject Drop()
        {
            LeaveTerminal();
            // Read before the discard, so the dropped item can be returned. It is null with empty
            // hands.
            var item = Player.currentlyHeldObjectServer;
            Player.DiscardHeldObject();
            Tick();
            return item;
        }

        // Sets the held item on the ship's table.
        public static GrabbableObject Place()
        {
            LeaveTerminal();
            var item = Player.currentlyHeldObjectServer;
            // Placed on the table at 0.8 m, the table's top, shifted up to 0.4 m sideways.
            Player.DiscardHeldObject(true, Table, new Vector3(UnityEngine.Random.Range(-0.4f, 0.4f), 0.8f, 0f));
            Tick();
            return item;
        }

        public static InteractTrigger Interact(string objectName)
        {
            LeaveTerminal();
            // The first trigger whose object name matches exactly, ignoring case. A partial name
            // finds nothing.
            var trigger = UnityEngine.Object.FindObjectsOfType<InteractTrigger>().FirstOrDefault(t => t.name.Equals(objectName, StringComparison.OrdinalIgnoreCase));
            if (trigger == null) return null;
            trigger.Interact(Player.transform);
            Tick();
            return trigger;
        }

        public static SelectableLevel Land(string moon)
        {
            // Any part of the planet name matches. Landing is refused with null unless the ship is
            // in orbit.
            var level = Levels.FirstOrDefault(l => l.PlanetName.IndexOf(moon, StringComparison.OrdinalIgnoreCase) >= 0);
            if (level == null || !Round.inShipPhase) return null;
            Round.ChangeLevel(level.levelID);
            Round.StartGame();
            Tick();
            return level;
        }

        // The ship takes off and reaches orbit (the day ends and the game saves).
        public static void Leave()
        {
            Round.LeaveMoon();
            // Runs up to 600 frames until the round is back in orbit, and returns then even if it
            // never got there.
            for (int i = 0; i < 600 && !Round.inShipPhase; i++) Tick();
        }

        public static void NewQuota()
        {
            Time.SetNewProfitQuota();
            Tick();
        }

        // Build mode: you pick up the TV, the game's ghost shows it (and what joins the ghost), and you set it down at `to` in
        // the ship. Returns the ghost's meshes that showed.
        public static string MoveTv(Vector3 to)
        {
            // The TV's placeable is its container. Entering build mode, then a frame, lets the
            // ghost show before its renderers are read.
            var placeable = Tv.GetComponentInParent<PlaceableShipObject>();
            ShipBuildModeManager.Instance.EnterBuildMode(placeable);
            Tick();
            // Lists each enabled renderer under the ghost together with its mesh name.
            string ghost = string.Join(", ", ShipBuildModeManager.Instance.ghostObjectRenderer.GetComponentsInChildren<MeshRenderer>()
                .Where(r => r.enabled).Select(r => $"{r.name} ({r.GetComponent<MeshFilter>().sharedMesh.name})"));
            // The ship-local target is turned into world space, and the TV is set down with zero
            // rotation.
            ShipBuildModeManager.Instance.PlaceShipObject(Ship.TransformPoint(to), Vector3.zero, placeable);
            Tick();
            return ghost;
        }

        // By the game's enemy name or the common one ("Flowerman" or "bracken"), whole or a part.
        public static EnemyType FindEnemy(string name) =>
            EnemyTypes.FirstOrDefault(e => e.enemyName.Equals(name, StringComparison.OrdinalIgnoreCase) || enemyKeys[e].Equals(name, StringComparison.OrdinalIgnoreCase))
            ?? EnemyTypes.FirstOrDefault(e => e.enemyName.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0 || enemyKeys[e].IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0);

        // An enemy appears on the floor four metres in front of the player's camera.
        public static EnemyAI SpawnEnemy(EnemyType type)
        {
            // The camera's forward is flattened to the ground, so looking down still puts the
            // enemy 4 m out on level ground.
            Transform cam = Player.gameplayCamera.transform;
            Vector3 ahead = cam.forward;
            ahead.y = 0f;
            Vector3 at = Player.transform.position + ahead.normalized * 4f;
            EnemyAI enemy = Rounds.SpawnEnemy(type, at);
            // The enemy faces back along that direction, towards the player.
            enemy.transform.rotation = Quaternion.LookRotation(-ahead.normalized);
            enemy.isOutside = type.isOutsideEnemy;
            // Spawned on the network only if the enemy's object is not already spawned.
            if (enemy.NetworkObject != null && !enemy.NetworkObject.IsSpawned) enemy.NetworkObject.Spawn();
            if (Has("Mirage")) Mimic(enemy);
            Tick();
            return enemy;
        }

        // With Mirage installed the enemy mimics a player: Mirage streams the crewmate's recorded voice from it.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        static void Mimic(EnemyAI enemy) => Mirage.Unity.VoiceStream.Mimic(enemy, Voice());

        // A player's voice here: a plain 1 kHz tone of three seconds.
        static AudioClip Voice() => Tone("Voice", 1000f, 3f);

        // The crewmate stands `metres` in front of you, facing you, and speaks for three seconds: their voice, a plain 1 kHz
        // tone, arrives as Dissonance's speech session, which their voice playback plays.
        public static PlayerControllerB Speak(float metres)
        {
            // Flattened the same way as for enemies. The crewmate shares the player's
            // inside-or-outside state, so both are heard in the same place.
            Vector3 ahead = Player.gameplayCamera.transform.forward;
            ahead.y = 0f;
            Crewmate.transform.SetPositionAndRotation(Player.transform.position + ahead.normalized * metres, Quaternion.LookRotation(-ahead.normalized));
            Crewmate.isInsideFactory = Player.isInsideFactory;
            AudioClip said = Voice();
            // The tone's samples are copied out and written to the crewmate's speech session in
            // one piece.
            var voice = new float[said.samples];
            said.GetData(voice, 0);
            ((VoicePlayback)Crewmate.voicePlayerState.Playback).Session.Write(voice, voice.Length);
            Tick();
            return Crewmate;
        }

        public static EnemyAI KillNearestEnemy()
        {
            // The nearest enemy that is spawned and alive. Null means no enemy is left.
            var enemy = Rounds.SpawnedEnemies.Where(e => e != null && !e.isEnemyDead)
                .OrderBy(e => Vector3.Distance(e.transform.position, Player.transform.position)).FirstOrDefault();
            if (enemy == null) return null;
            enemy.KillEnemy(false);
            Tick();
            return enemy;
        }

        // After landing, into the facility: you stand at its entrance, facing the hall.
        public static bool Enter()
        {
            // Refused in orbit. After landing the player moves to the facility origin and its
            // flags switch from the ship to inside.
            if (Round.inShipPhase) return false;
            Player.transform.SetPositionAndRotation(Facility.transform.position, Facility.transform.rotation);
            Player.isInsideFactory = true;
            Player.isInHangarShipRoom = Player.isInElevator = false;
            Tick();
            return true;
        }

        public static void Damage(int amount)
        {
            Player.DamagePlayer(amount, true, true, CauseOfDeath.Bludgeoning);
            Tick();
        }

        public static void Die()
        {
            Player.KillPlayer(Vector3.zero, true, CauseOfDeath.Unknown);
            Tick();
        }

        public static void Save()
        {
            Game.SaveGame();
            Tick();
        }

        // The lobby closes and the save is hosted again: disconnect (the network destroys the objects it spawned, as
        // NGO does at shutdown), the scene is unloaded and built anew, the ship's items come back from the save file.
        public static void Reload()
        {
            // Collects what the network spawned outside the built roots, plus every item and
            // enemy, before disconnecting.
            var spawned = UnityEngine.Object.FindObjectsOfType<NetworkObject>().Where(n => n.IsSpawned && !roots.Contains(n.transform.root.gameObject)
                || n.GetComponent<GrabbableObject>() != null || n.GetComponent<EnemyAI>() != null).ToList();
            Game.Disconnect();
            // These are destroyed first and the roots after, each followed by a frame, before the
            // world is built and hosted again.
            foreach (NetworkObject n in spawned) UnityEngine.Object.Destroy(n.gameObject);
            Tick();
            foreach (GameObject root in roots.ToArray()) if (root != null) UnityEngine.Object.Destroy(root);
            Tick();
            Build();
            Host();
        }

        public static void Quit()
        {
            // Quitting is requested, and one more frame lets the engine act on it.
            Application.Quit();
            Tick();
        }

        // The placement of the vanilla monitor's screen and of the monitor light, as the plug-in's constants give them.
        static class MonitorPlacement
        {
            public static readonly Vector3 ScreenLightLocalPosition = new Vector3(-0.17513478f, -1.8971599f, -2.1490002f);
            public static readonly Vector3 VanillaScreenLocalCenter = new Vector3(-0.1885279f, 0.9308863f, -0.0623014f);
        }
    }
}
