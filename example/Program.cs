// The host example: starts the frame loop and BepInEx's Chainloader on the folder that holds Operator.dll, then
// reads one player action per line from standard input.
using System;
using System.IO;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

namespace Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            Paths.GameRootPath = Path.GetFullPath(args.Length > 0 ? args[0] : "game");
            Directory.CreateDirectory(Paths.GameRootPath);
            EngineLoop.Tick();
            Chainloader.Start(Path.GetDirectoryName(typeof(Program).Assembly.Location));
            EngineLoop.Tick();
            Console.WriteLine("ready");

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string[] words = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0 || words[0].StartsWith("#")) continue;
                string rest = words.Length > 1 ? words[1] : "";
                switch (words[0])
                {
                    case "frames":
                        Frames(int.Parse(rest));
                        break;
                    case "wait":
                        Wait(float.Parse(rest, System.Globalization.CultureInfo.InvariantCulture));
                        break;
                    case "quit":
                        Application.Quit();
                        EngineLoop.Tick();
                        return 0;
                    default:
                        Console.WriteLine($"unknown command: {words[0]}");
                        break;
                }
            }
            Application.Quit();
            return 0;
        }

        private static void Frames(int count)
        {
            for (int i = 0; i < count; i++) EngineLoop.Tick();
            Console.WriteLine($"frame {Time.frameCount}");
        }

        // Runs frames in real time (for the recorder and the mixer), about 60 a second.
        private static void Wait(float seconds)
        {
            var until = DateTime.UtcNow.AddSeconds(seconds);
            while (DateTime.UtcNow < until)
            {
                EngineLoop.Tick();
                Thread.Sleep(16);
            }
            Console.WriteLine($"frame {Time.frameCount}");
        }
    }
}
