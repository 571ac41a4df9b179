using System;
using System.IO;
using Host;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Game.Tests
{
    /// Starts the game through the host at a scene, with a fresh PlayerPrefs file, and plays commands.
    public static class Play
    {
        /// Closes the dialogue's line: the first press shows it whole, the second goes on.
        public const string Dismiss = "press e\nwait 3\npress e\nwait 3";

        /// <summary>
        /// A fresh temp prefs file is used for each start so saved state can't leak between tests.
        /// Passing a path lets a test reuse it across starts.
        /// </summary>
        public static void Start(string scene = "Bootstrap", string prefs = null)
        {
            PlayerPrefs.FilePath = prefs ?? Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".prefs");
            Program.Start(scene);
        }

        /// Starts the level with the Orchestrator's Debug start (its items, money and buildings) instead of the story.
        public static void Debug(string prefs = null)
        {
            // The flag is reset in finally so that later starts play the story even if this start
            // throws.
            Scenes.DebugStart = true;
            try
            {
                Start("LevelGame", prefs);
            }
            finally
            {
                Scenes.DebugStart = false;
            }
        }

        /// Runs the commands, one a line, and returns what the screen commands printed.
        public static string Run(string commands)
        {
            var output = new StringWriter();
            var console = Console.Out;
            // Console output is captured so the screen commands' text can be returned. The
            // original writer is restored in finally.
            Console.SetOut(output);
            try
            {
                // Any command that fails fails the test, with the command line as the message.
                foreach (var line in commands.Split('\n')) Assert.True(Program.Run(line), line);
            }
            finally
            {
                Console.SetOut(console);
            }
            return output.ToString();
        }
    }
}
