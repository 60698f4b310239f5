// The host example: boots BepInEx and the ship world (World), then reads one player action per line from standard input
// and prints what the player sees. Usage: Example [GAME_FOLDER] [--port N | --join ADDRESS:PORT [--nostamp]] [MOD...]
// (the other mods by plug-in name, LethalConfig also by GUID). It hosts a lobby on 127.0.0.1:7777 (--port 0: alone) or
// joins one as a client.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using GeneralImprovements.API;
using LethalConfig;
using OpenBodyCams.API;
using UnityEngine;
using UnityEngine.Video;

namespace Example
{
    /// <summary>
    /// Reads the command line into World's static settings, boots the world once, then runs one
    /// command per input line until "quit" or the end of input, and shuts the world down.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Options may come in any order. Whatever is not an option stays positional: the first
        /// positional value is the game folder and the others are mod names. Main returns 0 whether
        /// the loop ended by "quit" or by end of input.
        /// </summary>
        public static int Main(string[] args)
        {
            // For example, "Example game BetterScanVision --port 0" leaves rest = ["game",
            // "BetterScanVision"] and Port = 0.
            var rest = new List<string>();
            // Set before parsing so that a later --port or --join can override it. With --port 0
            // the world is never listened on and only moves when a command runs.
            World.Port = 7777;
            for (int i = 0; i < args.Length; i++)
            {
                // The ++i consumes the value, so the number is not also taken as a positional
                // argument. A value that is not a number from 0 to 65535 makes ushort.Parse throw
                // before anything boots.
                if (args[i] == "--port" && i + 1 < args.Length) World.Port = ushort.Parse(args[++i]);
                else if (args[i] == "--join" && i + 1 < args.Length)
                {
                    string[] at = args[++i].Split(':');
                    World.Joining = true;
                    World.Address = at[0];
                    World.Port = ushort.Parse(at[1]);
                }
                else if (args[i] == "--nostamp") World.NoStamp = true;
                else rest.Add(args[i]);
            }
            // With no positional arguments the game folder is "game", relative to the working
            // directory, and no extra mods are asked for.
            World.Boot(rest.Count > 0 ? rest[0] : "game", rest.Skip(1).ToArray());
            Console.WriteLine("ready");
            // In a lobby the world runs in real time between commands, so that the other players' messages are handled.
            var lines = new BlockingCollection<string>();
            // ReadLine blocks, so a separate thread reads input while the main thread keeps
            // running frames. IsBackground lets the process end while that thread still waits for
            // input.
            new System.Threading.Thread(() =>
            {
                string read;
                while ((read = Console.ReadLine()) != null) lines.Add(read);
                // Once the queue is drained after this, IsCompleted turns true and the main loop
                // ends as if "quit" had been typed.
                lines.CompleteAdding();
            }) { IsBackground = true }.Start();
            while (!lines.IsCompleted)
            {
                // In a lobby the wait is 16 ms, about one frame at 60 per second. On a timeout one
                // frame runs so network messages keep flowing. With port 0 the timeout is -1,
                // which waits until a line comes, so the world only advances through commands.
                if (!lines.TryTake(out string line, World.Port != 0 ? 16 : -1))
                {
                    if (World.Port != 0) World.Frames(1);
                    continue;
                }
                // The split gives at most two parts: the command word and everything after it. The
                // argument is trimmed again when it is passed on, so it carries no surrounding
                // spaces.
                string[] words = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
                // Blank lines and lines starting with # are skipped, so scripts fed on standard
                // input can carry comments.
                if (words.Length == 0 || words[0].StartsWith("#")) continue;
                if (words[0] == "quit") break;
                // A command that throws prints its name and the exception, and the loop goes on to
                // the next line.
                try { Run(words[0], words.Length > 1 ? words[1].Trim() : ""); }
                catch (Exception e) { Console.WriteLine($"{words[0]} failed: {e}"); }
            }
            // Both "quit" and end of input reach this point, so the world is always told to quit
            // before Main returns.
            World.Quit();
            return 0;
        }

        /// <summary>
        /// Each command calls one World action and prints a single line describing the result. The
        /// player is read before the action runs, so a command that rebuilds the world, such as
        /// "load", must not read it afterwards.
        /// </summary>
        static void Run(string command, string rest)
        {
            PlayerControllerB player = World.Player;
            switch (command)
            {
                // "frames N" runs exactly N frames, however long they take, then prints Unity's
                // frame counter.
                case "frames":
                    World.Frames(int.Parse(rest));
                    Console.WriteLine($"frame {UnityEngine.Time.frameCount}");
                    break;
                case "wait":
                    // The invariant culture makes "0.5" parse the same way under any locale.
                    // Unlike "frames", this advances by real time.
                    World.Wait(float.Parse(rest, CultureInfo.InvariantCulture));
                    Console.WriteLine($"frame {UnityEngine.Time.frameCount}");
                    break;
                case "key": World.Key(rest); break;
                case "hold": World.Hold(rest); break;
                case "release": World.Release(rest); break;
                // The screen text after submitting is printed between the [terminal] markers that
                // Screen adds.
                case "terminal": Screen(World.Type(rest)); break;
                case "buy":
                    // A purchase is two terminal lines. Each Type call also delivers orders, so
                    // the item appears when the confirm screen is printed.
                    Screen(World.Type("buy " + rest));
                    Screen(World.Type("confirm"));
                    break;
                case "spawn":
                    Item kind = World.FindItem(rest);
                    // FindItem tries an exact name before a partial one. The printed name comes
                    // from the spawned object, so it shows which item a partial name matched.
                    Console.WriteLine(kind == null ? $"no item '{rest}'" : $"spawned {World.Spawn(kind).itemProperties.itemName}");
                    break;
                case "grab":
                    GrabbableObject grabbed = World.Grab(rest);
                    // Slots print 1-based to match the "slot" command's input.
                    Console.WriteLine(grabbed == null ? "nothing to grab" : $"holding {grabbed.itemProperties.itemName} in slot {player.currentItemSlot + 1}");
                    break;
                case "battery":
                    GrabbableObject held = player.currentlyHeldObjectServer;
                    // The charge is a fraction printed as a percentage; for example, 0.5 prints as
                    // "50.000%". Items that need no battery are reported the same as an empty
                    // hand.
                    Console.WriteLine(held == null || !held.itemProperties.requiresBattery ? "no battery in hand" : $"battery of the {held.itemProperties.itemName}: {held.insertedBattery.charge * 100f:0.000}%");
                    break;
                case "slot":
                    // The user types 1 to 4, and the game counts slots from 0.
                    World.Slot(int.Parse(rest) - 1);
                    Console.WriteLine($"slot {player.currentItemSlot + 1}: {(player.currentlyHeldObjectServer != null ? player.currentlyHeldObjectServer.itemProperties.itemName : "empty")}");
                    break;
                case "drop":
                case "place":
                    // Both commands share one case. The item is read before it leaves the hand, so
                    // the name can still be printed afterwards.
                    GrabbableObject item = command == "drop" ? World.Drop() : World.Place();
                    Console.WriteLine(item == null ? "nothing in hand" : $"{(command == "drop" ? "dropped" : "placed")} {item.itemProperties.itemName}");
                    break;
                case "interact":
                    InteractTrigger trigger = World.Interact(rest);
                    Console.WriteLine(trigger == null ? $"no trigger '{rest}'" : $"interacted with {trigger.name} ({trigger.hoverTip})");
                    break;
                case "land":
                    SelectableLevel level = World.Land(rest);
                    Console.WriteLine(level == null ? $"cannot land on '{rest}'" : $"landed on {level.PlanetName}");
                    break;
                case "leave":
                    World.Leave();
                    Console.WriteLine($"in orbit, day {World.Round.gameStats.daysSpent}, {World.Time.daysUntilDeadline} days to the deadline");
                    break;
                case "quota":
                    World.NewQuota();
                    Console.WriteLine($"new quota ${World.Time.profitQuota}, credits ${World.Terminal.groupCredits}");
                    break;
                case "enemy":
                    EnemyType type = World.FindEnemy(rest);
                    Console.WriteLine(type == null ? $"no enemy '{rest}'" : $"{World.SpawnEnemy(type).enemyType.enemyName} appears in front of you");
                    break;
                case "build":
                    // "build 1 0 2" gives (1, 0, 2) in ship-local coordinates. Fewer than three
                    // numbers makes the index fail, and Main prints the failure.
                    float[] to = rest.Split(' ').Select(v => float.Parse(v, CultureInfo.InvariantCulture)).ToArray();
                    Console.WriteLine("ghost: " + World.MoveTv(new Vector3(to[0], to[1], to[2])));
                    // Both positions are turned back into ship-local space, so they can be
                    // compared directly with the numbers typed. The deck is looked up by object
                    // name.
                    Console.WriteLine($"placed the TV at {World.Ship.InverseTransformPoint(World.Tv.transform.position)}, the deck at {World.Ship.InverseTransformPoint(GameObject.Find("CassetteTakerDeck").transform.position)}");
                    break;
                case "speak":
                    // The argument doubles as the distance in metres and as the text echoed back.
                    Console.WriteLine($"{World.Speak(float.Parse(rest, CultureInfo.InvariantCulture)).playerUsername} speaks {rest} m in front of you");
                    break;
                case "kill":
                    EnemyAI killed = World.KillNearestEnemy();
                    Console.WriteLine(killed == null ? "no enemy to kill" : $"killed {killed.enemyType.enemyName}");
                    break;
                case "damage":
                    World.Damage(int.Parse(rest));
                    // Health is read after the damage. A hit that kills reports death instead of
                    // health.
                    Console.WriteLine(player.isPlayerDead ? "you died" : $"health {player.health}");
                    break;
                case "die":
                    World.Die();
                    // Any player still alive after Die is reported as being in orbit.
                    Console.WriteLine(player.isPlayerDead ? "you died" : "you cannot die here (in orbit)");
                    break;
                case "save":
                    World.Save();
                    Console.WriteLine($"saved {World.Game.currentSaveFileName}");
                    break;
                case "load":
                    World.Reload();
                    // The count comes from the rebuilt round, after Reload has restored the ship's
                    // items from the save file.
                    Console.WriteLine($"loaded {World.Game.currentSaveFileName}: {World.Round.GetShipItems().Count} items in the ship");
                    break;
                case "players":
                    Console.WriteLine($"players: {string.Join(", ", World.Network.ConnectedClientsIds)} (you are {World.Network.LocalClientId})");
                    break;
                case "screens":
                    // Only players that are currently playing are listed, each with the file name
                    // of its URL and its playback time.
                    var playing = UnityEngine.Object.FindObjectsOfType<VideoPlayer>().Where(v => v.isPlaying).ToList();
                    if (playing.Count == 0) Console.WriteLine("nothing plays");
                    foreach (VideoPlayer v in playing) Console.WriteLine($"{v.name} plays {Path.GetFileName(v.url)} at {v.time:0.0} s");
                    break;
                case "config":
                    // The path is printed even when the file is absent, with a note that it has
                    // not been written yet.
                    Console.WriteLine($"{World.ConfigFile}{(File.Exists(World.ConfigFile) ? "" : " (not written)")}");
                    foreach (var entry in LethalConfigManager.Items) Console.WriteLine("  " + entry);
                    break;
                case "monitors":
                    Monitors();
                    break;
                case "enter":
                    Console.WriteLine(World.Enter() ? "inside the facility" : "you cannot enter from orbit");
                    break;
                case "cameras":
                    Cameras();
                    break;
                default: Console.WriteLine($"unknown command: {command}"); break;
            }
        }

        // The ship's screens and what each shows: the game's map screen, and GeneralImprovements' monitors and OpenBodyCams'
        // screen when the mods are installed.
        static void Monitors()
        {
            // Each entry is a display name, the renderer, and the index of the material that holds
            // the picture. The map screen uses index 1 because its index 0 is the monitor frame.
            var screens = new List<(string name, Renderer renderer, int slot)> { ("map screen", World.MapScreen.mesh, 1) };
            // Each mod's types are touched only inside their own methods, and those methods are
            // called only after Has confirms the mod is loaded.
            if (World.Has("GeneralImprovements")) GeneralImprovementsMonitors(screens);
            // The body cam renderer is kept so its line can be labelled, even when a monitor
            // already lists it.
            Renderer bodyCam = World.Has("OpenBodyCams") ? BodyCamScreen(screens) : null;
            foreach (var (name, renderer, slot) in screens)
            {
                // An index beyond the renderer's material count prints "nothing" instead of
                // failing.
                Material shown = slot < renderer.sharedMaterials.Length ? renderer.sharedMaterials[slot] : null;
                Texture picture = shown != null ? shown.mainTexture : null;
                // The texture name is appended only when there is a texture and its name is not
                // empty.
                Console.WriteLine($"{name}{(renderer == bodyCam ? " (body cam)" : "")}: {(shown != null ? shown.name : "nothing")}{(picture != null && picture.name.Length > 0 ? $" ({picture.name})" : "")}");
            }
        }

        // What each camera draws with in the next fifth of a second: BetterScanVision's light, how far the rain cloud is and
        // how many of the facility's tiles are left on (CullFactory culls the others).
        static void Cameras()
        {
            // Lines are collected during rendering and printed afterwards. Many frames give the
            // same line, and Distinct collapses those repeats.
            var seen = new List<string>();
            // The tile renderers are gathered once. Each render counts those not switched off with
            // forceRenderingOff.
            Renderer[] tiles = World.Facility.GetComponentsInChildren<Renderer>();
            Action<UnityEngine.Rendering.ScriptableRenderContext, Camera> look = (_, camera) =>
            {
                // The light is searched for on every camera render, so a light created or removed
                // during the wait is still seen. No light means no scan entry on the line.
                Light scan = UnityEngine.Object.FindObjectsOfType<Light>().FirstOrDefault(l => l.name == "BetterScanVisionLight");
                var dimmer = scan != null ? scan.GetComponent<UnityEngine.Rendering.HighDefinition.HDAdditionalLightData>() : null;
                seen.Add($"camera {camera.name}:{(scan != null ? $" scan light {(scan.enabled ? $"dimmer {dimmer.lightDimmer:0.0}" : "off")}" : "")}"
                    + (World.RainCloud != null ? $", rain cloud {Vector3.Distance(World.RainCloud.transform.position, camera.transform.position):0.0} m away" : "")
                    + $", {tiles.Count(t => !t.forceRenderingOff)} of {tiles.Length} tiles on");
            };
            // The handler is attached only for the 0.2 s wait and removed right after, so it never
            // fires on later frames.
            UnityEngine.Rendering.RenderPipelineManager.beginCameraRendering += look;
            World.Wait(0.2f);
            UnityEngine.Rendering.RenderPipelineManager.beginCameraRendering -= look;
            foreach (string line in seen.Distinct()) Console.WriteLine(line);
        }

        // These two touch a mod's stand-in, so only when that mod is installed.
        [MethodImpl(MethodImplOptions.NoInlining)]
        static void GeneralImprovementsMonitors(List<(string name, Renderer renderer, int slot)> screens)
        {
            // One entry per active monitor, numbered from 1, each with its own renderer and screen
            // material index.
            for (int i = 0; i < MonitorsAPI.NumMonitorsActive; i++)
                screens.Add(($"monitor {i + 1}", MonitorsAPI.GetMonitorAtIndex(i).MeshRenderer, MonitorsAPI.GetMonitorAtIndex(i).ScreenMaterialIndex));
        }

        /// <summary>
        /// The renderer is null when there is no main body cam. It is added only when no monitor
        /// already lists it, so the same screen is not printed twice.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static Renderer BodyCamScreen(List<(string name, Renderer renderer, int slot)> screens)
        {
            Renderer bodyCam = BodyCam.MainBodyCam != null ? BodyCam.MainBodyCam.MonitorRenderer : null;
            if (bodyCam != null && !screens.Any(s => s.renderer == bodyCam)) screens.Add(("body cam screen", bodyCam, 0));
            return bodyCam;
        }

        /// <summary>
        /// Only leading and trailing newlines are trimmed, so the indentation inside the screen
        /// text is kept.
        /// </summary>
        static void Screen(string text) => Console.WriteLine("[terminal]\n" + text.Trim('\n') + "\n[/terminal]");
    }
}
