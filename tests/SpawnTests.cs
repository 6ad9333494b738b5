/*
 * Tests spawning, the spawn guard, removal and level changes for the mod's devices. Each test
 * starts a new level, spawns through the play helpers or menu presses, and then checks
 * PowerManager.Items, the built bodies and plugs, and the log. The remove test also checks that a
 * removed device's baseball body is stripped, handed back, and reused by the next spawn.
 */
using System.Linq;
using BoneLib;
using Il2CppSLZ.Marrow.Pool;
using StandIn;
using UnityEngine;
using ValvaRel.Power;
using Xunit;

namespace Tests
{
    public class SpawnTests
    {
        /// <summary>
        /// Every spawnable kind, twelve in all. The menu test expects the same count on the Spawn
        /// page.
        /// </summary>
        static readonly string[] Kinds = { "Generator", "Power Strip", "Extension Cord", "Dimmer", "Lamp", "Bulb", "Motor",
                                           "Warning Light", "Electromagnet", "Small Electromagnet", "Motion Sensor", "Signal Cable" };
        /// <summary>
        /// Kinds that get a corded plug with its own body. Generator, Bulb and Motion Sensor are
        /// not in this list.
        /// </summary>
        static readonly string[] Corded = { "Power Strip", "Extension Cord", "Dimmer", "Lamp", "Motor", "Warning Light",
                                            "Electromagnet", "Small Electromagnet", "Signal Cable" };

        [Fact]
        public void Spawn_BuildsEachKindInFrontOfTheHead_WithItsCordedPlug()
        {
            Play.NewLevel();
            foreach (var kind in Kinds)
            {
                // Log position before this spawn, so the built message is only looked for in lines
                // logged after it.
                int mark = Play.Mark;
                Play.Spawn(kind);
                Assert.True(Play.Logged(mark, kind + " built"), kind);
                var item = Play.Item(kind);
                Assert.True((item.body.position - Player.Head.position).magnitude < 1.6f, kind);
                if (!Corded.Contains(kind)) continue;
                // The corded plug is the last in the list. It must be built and have a body
                // separate from the device's.
                var plug = item.plugs.Last();
                Assert.True(plug.Built && plug.body != null && plug.body != item.body, kind);
                Assert.NotNull(plug.cable);
                Assert.True(plug.cable.IsAlive, kind);
            }
            // One item per kind means no spawn built twice or left an item unregistered.
            Assert.Equal(Kinds.Length, PowerManager.Items.Count);

            // With own bodies on, the new body takes the layer of the baseball it replaces.
            ValvaRel.PropShell.OwnBodies = true;
            try { Play.Spawn("Lamp"); }
            finally { ValvaRel.PropShell.OwnBodies = false; }
            var own = Play.Item("Lamp").body.gameObject;
            Assert.Equal("ValneLioItem", own.name);
            // Every Poolee found, inactive ones included, must share the new body's layer.
            Assert.All(Resources.FindObjectsOfTypeAll<Poolee>(), p => Assert.Equal(p.gameObject.layer, own.layer));
        }

        [Fact]
        public void Spawn_BeforeTheWarehouseIsReady_OnlyNotifies()
        {
            Play.NewLevel();
            // Spawning before the warehouse is ready only shows a popup and builds nothing.
            Assert.Contains(Play.EarlySpawn, l => l.Contains("(popup) ValneLio Electricity: The mod's spawnables are not ready yet"));
            Assert.DoesNotContain(Play.EarlySpawn, l => l.Contains("built"));
        }

        [Fact]
        public void SpawnGuard_HidesTheModsCrateAsItAppears_AndLeavesOthers()
        {
            Play.NewLevel();
            Game.Press("ValneLio Electricity/Electricity/Spawn/Motor");
            var spawned = Object.FindObjectsOfType<Poolee>().Single(p => p.SpawnableCrate.Title == "Motor");
            // Passing true includes inactive renderers, so every renderer of the mod's crate must
            // have rendering forced off.
            Assert.All(spawned.GetComponentsInChildren<Renderer>(true), r => Assert.True(r.forceRenderingOff));

            // A baseball spawned directly is not the mod's crate. It must stay visible and, after
            // half a second, not be taken as a device body.
            HelperMethods.SpawnCrate(Game.BaseballBarcode, new Vector3(1f, 1f, 1f), Quaternion.identity, Vector3.one, false);
            var ball = Object.FindObjectsOfType<Poolee>().Single(p => p.SpawnableCrate.Title == "Baseball");
            Assert.All(ball.GetComponentsInChildren<Renderer>(true), r => Assert.False(r.forceRenderingOff));
            Game.Run(0.5f);
            Assert.Null(PowerManager.Items.FirstOrDefault(i => i.body == ball.GetComponent<Rigidbody>()));
        }

        [Fact]
        public void RemoveAll_TakesEveryDeviceApart_AndSendsItsBaseballBack()
        {
            Play.NewLevel();
            Play.Spawn("Lamp");
            Play.Spawn("Generator");
            // Collects every plug body plus each device body. Three means the lamp body, its one
            // corded plug and the generator body.
            var bodies = PowerManager.Items.SelectMany(i => i.plugs.Select(p => p.body).Append(i.body)).ToList();
            Assert.Equal(3, bodies.Count);

            Game.Press("ValneLio Electricity/Electricity/Remove all electricity items");
            Game.Run(0.2f);
            Assert.Empty(PowerManager.Items);
            foreach (var body in bodies)
            {
                Assert.False(body.gameObject.activeSelf);
                // After removal no child whose name starts with ValneLio may remain, and every
                // renderer must be enabled again.
                Assert.DoesNotContain(Enumerable.Range(0, body.transform.childCount).Select(body.transform.GetChild), c => c.name.StartsWith("ValneLio"));
                Assert.All(body.GetComponentsInChildren<Renderer>(true), r => Assert.True(r.enabled));
            }

            // The pool gives the same baseball back for the next spawn, and it is built again.
            Play.Spawn("Lamp");
            Assert.Contains(Play.Item("Lamp").body, bodies);
        }

        [Fact]
        public void LevelChange_ForgetsTheOldLevel_AndSpawningBuildsAgain()
        {
            Play.NewLevel();
            Play.Spawn("Power Strip");
            Assert.Single(PowerManager.Items);

            // A level change must empty the items list, and the next spawn must build a working
            // strip with its plug.
            Game.ChangeLevel();
            Assert.Empty(PowerManager.Items);
            Play.Spawn("Power Strip");
            var strip = Play.Item("Power Strip");
            Assert.Single(PowerManager.Items);
            Assert.True(strip.IsAlive && strip.plugs.Single().Built);
        }
    }
}
