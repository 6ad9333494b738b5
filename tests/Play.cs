using System;
using System.IO;
using System.Linq;
using StandIn;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>The one started game the tests share, as the game driver starts the mod.</summary>
    public static class Play
    {
        static readonly object gate = new object();

        /// <summary>The repository's root, the game's folder, whose UserData holds the mod's art.</summary>
        public static string Root
        {
            get
            {
                var at = new DirectoryInfo(AppContext.BaseDirectory);
                while (at != null && !File.Exists(Path.Combine(at.FullName, "Electricity.sln"))) at = at.Parent;
                return at?.FullName ?? Environment.CurrentDirectory;
            }
        }

        /// <summary>Starts the game once; each test then begins with a level change.</summary>
        public static void NewLevel()
        {
            lock (gate)
            {
                if (!Game.Started)
                {
                    Game.Start(typeof(SyleTra.Electricity).Assembly, Root);
                    // A spawn pressed at once, while the warehouse still loads.
                    int mark = Mark;
                    Spawn("Lamp", 0f);
                    EarlySpawn = Since(mark);
                    Game.Run(1f);
                }
            }
            Game.ChangeLevel();
            Game.Frame();
        }

        /// <summary>What the log said for a spawn pressed as the game started.</summary>
        public static string[] EarlySpawn { get; private set; }

        /// <summary>Presses Spawn for a kind in the menu, then lets the game run.</summary>
        public static void Spawn(string kind, float seconds = 0.5f)
        {
            Game.Press("ValneLio Electricity/Electricity/Spawn/" + kind);
            Game.Run(seconds);
        }

        /// <summary>The built device of a kind, the newest.</summary>
        public static ValvaRel.Power.PowerItem Item(string kind) =>
            ValvaRel.Power.PowerManager.Items.LastOrDefault(i => i.kind == kind);

        /// <summary>How many lines the log holds now, to read what comes after.</summary>
        public static int Mark => Game.Log.Count;

        public static string[] Since(int mark) { lock (Game.Log) return Game.Log.Skip(mark).ToArray(); }

        public static bool Logged(int mark, string text) => Since(mark).Any(line => line.Contains(text));
    }
}
