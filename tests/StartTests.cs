/*
 * Tests that start-up logs each patch message before the ready line and the spawnables count after
 * it, then walks the BoneMenu tree. It checks the order of the top pages and how many elements
 * each subpage holds.
 */
using System.Linq;
using BoneLib.BoneMenu;
using StandIn;
using Xunit;

namespace Tests
{
    public class StartTests
    {
        [Fact]
        public void Start_PatchesHooksAndBuildsTheMenu()
        {
            Play.NewLevel();
            var log = Play.Since(0);
            // Index of the ready line. It must be above 0, so that patch lines can come before it.
            int ready = System.Array.FindIndex(log, l => l.Contains("ValneLio Electricity ready (BoneMenu > ValneLio Electricity)"));
            Assert.True(ready > 0);
            foreach (var patch in new[] { "Grips: hand placement on the surface is in.", "Spawn preview: the spawn gun is handed the mod's models",
                                          "Spawn guard: the mod's spawnables are hidden as they appear" })
                Assert.Contains(log.Take(ready), l => l.Contains(patch));
            Assert.Contains(log.Skip(ready), l => l.EndsWith("Electricity: 12 spawnables registered"));

            var mod = (Page)Game.Menu.Find("ValneLio Electricity");
            Assert.Equal(new[] { "Electricity", "Easy grab", "Grips" }, mod.Elements.Select(e => e.ElementName));
            var electricity = (Page)mod.Find("Electricity");
            Assert.Equal(new[] { "Spawn", "Cord colours", "Cords and plugs", "Settings", "Stop all generators", "Remove all electricity items" },
                         electricity.Elements.Select(e => e.ElementName));
            // Twelve spawn entries, one for each spawnable registered.
            Assert.Equal(12, ((Page)electricity.Find("Spawn")).Elements.Count);
            Assert.Equal(11, ((Page)electricity.Find("Cord colours")).Elements.Count);
            Assert.Equal(4, ((Page)electricity.Find("Cords and plugs")).Elements.Count);
            Assert.Equal(13, ((Page)electricity.Find("Settings")).Elements.Count);
            Assert.Equal(3, ((Page)mod.Find("Easy grab")).Elements.Count);
            Assert.Equal(2, ((Page)mod.Find("Grips")).Elements.Count);
        }
    }
}
