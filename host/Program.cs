// The host: plays Unity's part for the game's scripts. It builds the scenes, runs the frames under a script of
// commands (standard input, or the file named as the argument) and prints the screen as text.
using System;
using System.IO;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

namespace Host
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string scene = nameof(GameScene.Bootstrap);
            string script = null;
            PlayerPrefs.FilePath = "HeartOfTheForge.prefs";
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--scene") scene = args[++i];
                else if (args[i] == "--prefs") PlayerPrefs.FilePath = args[++i];
                else if (args[i] == "--debug") Scenes.DebugStart = true;
                else script = args[i];
            }
            Start(scene);
            using (var reader = script == null ? Console.In : new StreamReader(script))
            {
                string line;
                while (!Application.QuitRequested && (line = reader.ReadLine()) != null)
                {
                    if (!Run(line)) Console.Error.WriteLine($"unknown command: {line}");
                }
            }
            PlayerPrefs.Save();
            return 0;
        }

        /// Starts the game afresh: the persistent services of Bootstrap, then the named scene, as the editor's play button
        /// does with the services already loaded.
        public static void Start(string scene)
        {
            PlayerPrefs.Reload();
            Scenes.Register();
            Data.Clear();
            EngineLoop.Reset();
            SceneManager.LoadNow(0);
            int index = Array.IndexOf(Scenes.Names, scene);
            if (index > 0) SceneManager.LoadNow(index);
        }

        public static void Frames(int count)
        {
            for (int i = 0; i < count && !Application.QuitRequested; i++) EngineLoop.RunFrame();
        }

        /// Runs one command of the script; false when it is not a command.
        public static bool Run(string line)
        {
            var parts = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0 || parts[0].StartsWith("#")) return true;
            string arg = parts.Length > 1 ? parts[1].Trim() : "";
            bool padPrefix = arg.StartsWith("pad ");
            bool pad = padPrefix || parts[0] == "pad";
            string button = padPrefix ? arg.Substring(4).Trim() : arg;
            switch (parts[0])
            {
                case "wait":
                    Frames(int.Parse(arg));
                    return true;
                case "press":
                case "pad":
                    Set(pad, button, true);
                    Frames(1);
                    Set(pad, button, false);
                    Frames(1);
                    return true;
                case "hold":
                case "release":
                    Set(pad, button, parts[0] == "hold");
                    return true;
                case "click":
                    if (!ScreenPrinter.Click(arg)) Console.WriteLine($"[click] nothing named {arg}");
                    Frames(1);
                    return true;
                case "screen":
                    Console.Write(ScreenPrinter.Print());
                    Console.WriteLine(Scenes.WorldLine());
                    return true;
                case "quit":
                    Application.Quit();
                    return true;
            }
            return false;
        }

        private static void Set(bool pad, string name, bool down)
        {
            if (pad) InputHost.SetPad(name, down);
            else InputHost.SetKey(name, down);
        }
    }
}
