using System;
using System.IO;
using System.Linq;
using Il2CppSLZ.Marrow;
using StandIn;
using UnityEngine;
using ValvaRel.Power;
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
                    Game.Start(typeof(SyleTra.Electricity).Assembly, GameFolder());
                    // A spawn pressed at once, while the warehouse still loads.
                    int mark = Mark;
                    Spawn("Lamp", 0f);
                    EarlySpawn = Since(mark);
                    Game.Run(1f);
                    // The gun takes up a crate of ours that has no model yet.
                    Game.SelectCrate("Small Electromagnet");
                    EarlyPreview = Game.Gun.previewMesh.sharedMesh;
                }
            }
            Game.ChangeLevel();
            Game.Frame();
        }

        /// <summary>
        /// A game folder of its own for this run: the mod's art as a player may have it, one file
        /// lost, one broken and one picture that does not decode, and a preview kept by an earlier run.
        /// </summary>
        static string GameFolder()
        {
            var folder = Path.Combine(Path.GetTempPath(), "electricity-tests-" + Environment.ProcessId);
            var art = Path.Combine(folder, "UserData", "SyleTra", "electric");
            Directory.CreateDirectory(art);
            foreach (var file in Directory.GetFiles(Path.Combine(Root, "UserData", "SyleTra", "electric")))
                File.Copy(file, Path.Combine(art, Path.GetFileName(file)), true);
            File.Delete(Path.Combine(art, "magnet_hum.wav"));
            File.WriteAllBytes(Path.Combine(art, "generator_clock.mesh"), new byte[] { 1, 2, 3, 4 });
            File.WriteAllText(Path.Combine(art, "generator.png"), "not a picture");
            var previews = Path.Combine(folder, "UserData", "SyleTra", "previews");
            if (Directory.Exists(previews)) Directory.Delete(previews, true);
            Directory.CreateDirectory(previews);
            File.Copy(Path.Combine(art, "lamp.mesh"), Path.Combine(previews, "warning_light.mesh"));
            return folder;
        }

        public static string Previews => Path.Combine(MelonLoader.Utils.MelonEnvironment.UserDataDirectory, "SyleTra", "previews");

        /// <summary>What the gun showed for a crate of ours with no model, as the game started.</summary>
        public static Mesh EarlyPreview { get; private set; }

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

        /// <summary>Spawns a kind with the head at x, so devices stand apart.</summary>
        public static T SpawnAt<T>(string kind, float x) where T : PowerItem
        {
            Game.Head(new Vector3(x, 1.6f, 0f));
            Spawn(kind);
            Game.Head(new Vector3(0f, 1.6f, 0f));
            return (T)Item(kind);
        }

        /// <summary>A generator spawned with the head at x, started by a hard pull and giving power.</summary>
        public static Generator RunningGenerator(float x = -1.5f)
        {
            var generator = SpawnAt<Generator>("Generator", x);
            Pull(Game.Left, generator, 4f);
            Game.Run(0.7f);
            return generator;
        }

        /// <summary>The light built under a body.</summary>
        public static Light LightOf(PowerItem item) => item.body.GetComponentInChildren<Light>(true);

        /// <summary>Whether a part of the item shows a glowing material.</summary>
        public static bool Glowing(PowerItem item) =>
            item.body.GetComponentsInChildren<Renderer>().Any(r => r.sharedMaterial != null && r.sharedMaterial.IsKeywordEnabled("_EMISSION"));

        /// <summary>The first handle made on a body.</summary>
        public static Transform Handle(Rigidbody body) =>
            body.GetComponentsInChildren<Grip>().First(g => g.name == "ValneLioHandle").transform;

        /// <summary>The hand goes to a place, then closes.</summary>
        public static void Take(PlayerHand hand, Vector3 at)
        {
            hand.Grip(0f);
            hand.MoveTo(at);
            Game.Run(0.1f);
            hand.Grip(1f);
            Game.Run(0.1f);
        }

        public static void Drop(PlayerHand hand)
        {
            hand.Grip(0f);
            hand.Trigger(0f);
            Game.Run(0.1f);
        }

        /// <summary>A pull of the trigger, and its release.</summary>
        public static void Click(PlayerHand hand)
        {
            hand.Trigger(1f);
            Game.Run(0.05f);
            hand.Trigger(0f);
            Game.Run(0.05f);
        }

        /// <summary>Carries what the hand holds so that its body takes that pose.</summary>
        public static void Carry(PlayerHand hand, Rigidbody body, Vector3 position, Quaternion rotation, float seconds = 0.3f)
        {
            var h = hand.Hand.transform;
            var turn = Quaternion.Inverse(h.rotation) * body.rotation;
            var at = Quaternion.Inverse(h.rotation) * (body.position - h.position);
            h.rotation = rotation * Quaternion.Inverse(turn);
            hand.MoveTo(position - h.rotation * at, seconds);
            Game.Run(seconds + 0.05f);
        }

        /// <summary>Takes a plug by its handle, holds its pins to the socket, and pulls the trigger.</summary>
        public static void PlugInto(PlayerHand hand, Plug plug, Socket socket)
        {
            Take(hand, Handle(plug.body).position);
            var turn = Quaternion.LookRotation(-socket.Normal, socket.Up) * Quaternion.Inverse(Quaternion.Inverse(plug.body.rotation) * plug.Origin.rotation);
            var pins = Quaternion.Inverse(plug.body.rotation) * (plug.Origin.TransformPoint(new Vector3(0f, 0f, plug.shape.pinReach)) - plug.body.position);
            Carry(hand, plug.body, socket.Face + socket.Normal * 0.03f - turn * pins, turn);
            Click(hand);
            Drop(hand);
        }

        /// <summary>Pulls a generator's starter handle out by 0.45 m at the speed given, then back in.</summary>
        public static void Pull(PlayerHand hand, Generator generator, float speed)
        {
            var handle = UnityEngine.Object.FindObjectsOfType<Rigidbody>()
                .Where(b => b.GetComponentsInChildren<Transform>().Any(t => t.name == "ValneLioGeneratorHandle"))
                .OrderBy(b => (b.position - generator.body.position).magnitude).First();
            Take(hand, handle.position);
            var start = hand.Palm;
            var away = handle.position - generator.body.position;
            away.y = 0f;
            hand.MoveTo(start + away.normalized * 0.45f, 0.45f / speed);
            Game.Run(0.45f / speed + 0.05f);
            hand.MoveTo(start, 0.5f);
            Game.Run(0.55f);
            Drop(hand);
        }

        /// <summary>How many lines the log holds now, to read what comes after.</summary>
        public static int Mark => Game.Log.Count;

        public static string[] Since(int mark) { lock (Game.Log) return Game.Log.Skip(mark).ToArray(); }

        public static bool Logged(int mark, string text) => Since(mark).Any(line => line.Contains(text));
    }
}
