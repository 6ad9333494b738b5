/*
 * Checks device colours and cords: B stepping a colour, the menu choosing colours for new items,
 * and a cord's length as a plug is pulled, capped and reeled in. Menu options are changed through
 * Game.Press and Game.Set, and tests that change a setting set it again in a finally block.
 */
using System.Linq;
using StandIn;
using UnityEngine;
using ValvaRel.Power;
using Xunit;

namespace Tests
{
    public class CordTests
    {
        /// <summary>
        /// Prefix of the mod's menu paths; each option used below is this plus a page and a label.
        /// </summary>
        const string Menu = "ValneLio Electricity/Electricity/";

        [Fact]
        public void Colours_BOnAHeldDeviceOrItsPlugStepsItsColourAndItsCords()
        {
            Play.NewLevel();
            var strip = Play.SpawnAt<PowerStrip>("Power Strip", 0.5f);
            var cord = Object.FindObjectsOfType<MeshRenderer>().Single(r => r.name == "ValneLioCord");
            int colour = strip.Colour;
            Play.Take(Game.Right, Play.Handle(strip.body).position);
            Game.Right.PressB();
            Game.Run(0.1f);
            // Colours wrap: with the colour at the last index, (colour + 1) % Length gives 0, and
            // the cord's _BaseColor must follow at once.
            Assert.Equal((colour + 1) % ElectricAssets.Colours.Length, strip.Colour);
            Assert.Equal(ElectricAssets.Colours[strip.Colour].tint, cord.sharedMaterial.GetColor("_BaseColor"));
            Play.Drop(Game.Right);

            Play.Take(Game.Right, Play.Handle(strip.plugs[0].body).position);
            Game.Right.PressB();
            Game.Run(0.1f);
            // B with the plug held steps the same device's colour again, two past where it
            // started.
            Assert.Equal((colour + 2) % ElectricAssets.Colours.Length, strip.Colour);
            Assert.Equal(ElectricAssets.Colours[strip.Colour].tint, cord.sharedMaterial.GetColor("_BaseColor"));
        }

        [Fact]
        public void Colours_TheMenuPicksTheColourNewItemsStartWith_OrTheNextEachTime()
        {
            Play.NewLevel();
            try
            {
                Game.Press(Menu + "Cord colours/New cords: Red");
                Assert.Equal("Red", ElectricAssets.Colours[Play.SpawnAt<Lamp>("Lamp", 0f).Colour].name);
                Assert.Equal("Red", ElectricAssets.Colours[Play.SpawnAt<Lamp>("Lamp", 1f).Colour].name);
                // From here each new lamp takes the colour after the previous lamp's, for example
                // 3 then 4, wrapping at the end of the list.
                Game.Set(Menu + "Cord colours/Each new cord a different colour", 1f);
                int first = Play.SpawnAt<Lamp>("Lamp", -1f).Colour;
                Assert.Equal((first + 1) % ElectricAssets.Colours.Length, Play.SpawnAt<Lamp>("Lamp", -2f).Colour);
            }
            finally { Game.Set(Menu + "Cord colours/Each new cord a different colour", 1f); }
        }

        [Fact]
        public void Cords_GrowWhenPulledUpToTheLongest_TakeInTheSlack_AndLieOnTheFloor()
        {
            Play.NewLevel();
            Game.Head(new Vector3(0f, 0.6f, 0f));
            Play.Spawn("Lamp");
            Game.Head(new Vector3(0f, 1.6f, 0f));
            var lamp = Play.Item("Lamp");
            var plug = lamp.plugs[0];
            Assert.Equal(Cable.Shortest, plug.cable.Length);
            var tube = Object.FindObjectsOfType<MeshFilter>().Single(f => f.name == "ValneLioCord").sharedMesh;
            // The cord's mesh reaches down to within 1 cm of the floor at y = 0.
            Assert.InRange(tube.bounds.min.y, 0f, 0.01f);

            try
            {
                Play.Take(Game.Right, Play.Handle(plug.body).position);
                Game.Right.MoveTo(Game.Right.Palm + Vector3.right * 3f, 1f);
                Game.Run(1.1f);
                var span = (plug.body.position - lamp.body.position).magnitude;
                // After the plug is pulled 3 m away, the cord is at least the span between plug
                // and lamp and at most 10 % longer.
                Assert.InRange(plug.cable.Length, span, span * 1.1f);

                Game.Set(Menu + "Cords and plugs/Cord: longest it pulls out (m)", 2f);
                Game.Run(0.1f);
                // Lowering the longest length to 2 m leaves the already pulled-out cord at exactly
                // 2 m.
                Assert.Equal(2f, plug.cable.Length);

                Game.Right.MoveTo(lamp.body.position + Vector3.right * 0.5f, 0.5f);
                Game.Run(0.6f);
                Game.Press(Menu + "Cords and plugs/Cords: take in the slack");
                Game.Run(0.1f);
                // With the plug brought back to 0.5 m from the lamp, taking in the slack returns
                // the cord to Cable.Shortest.
                Assert.Equal(Cable.Shortest, plug.cable.Length);
            }
            finally { Game.Set(Menu + "Cords and plugs/Cord: longest it pulls out (m)", 10f); }
        }
    }
}
