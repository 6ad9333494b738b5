/*
 * Checks two hand aids on spawned devices. Easy grab lights the handle within reach of an open
 * hand, shows a dot beside it and gives that handle when the hand closes. Surface grips let a hand
 * take an item anywhere on its colliders and shut out the other hand until it touches. Small
 * finders pick out the dot, the glow material, a lamp's lowest handle and a bulb's surface grips
 * by their object names. Menu settings are changed inside try blocks and restored in finally,
 * because every test shares one running game.
 */
using System.Linq;
using BoneLib;
using Il2CppSLZ.Interaction;
using Il2CppSLZ.Marrow;
using StandIn;
using UnityEngine;
using ValvaRel;
using ValvaRel.Power;
using Xunit;

namespace Tests
{
    public class GripTests
    {
        /// <summary>
        /// Prefix of every menu path used here.
        /// </summary>
        const string Menu = "ValneLio Electricity/";

        /// <summary>
        /// Resources.FindObjectsOfTypeAll includes inactive objects, so the dot is found while
        /// hidden; gives null if none exists.
        /// </summary>
        static GameObject Dot() => Resources.FindObjectsOfTypeAll<Transform>().FirstOrDefault(t => t.name == "ValneLioGrabDot")?.gameObject;
        /// <summary>
        /// An item is lit when any renderer under its body carries the ValneLioGrabGlow material;
        /// empty material slots are skipped.
        /// </summary>
        static bool Lit(PowerItem item) => item.body.GetComponentsInChildren<MeshRenderer>()
            .Any(r => r.sharedMaterials.Any(m => m != null && m.name == "ValneLioGrabGlow"));
        /// <summary>
        /// The ValneLioHandle grip lowest in world height counts as the stem; First throws if the
        /// lamp has none.
        /// </summary>
        static Grip Stem(Lamp lamp) => lamp.body.GetComponentsInChildren<Grip>().Where(g => g.name == "ValneLioHandle")
            .OrderBy(g => g.transform.position.y).First();

        /// <summary>A point on the bulb's globe, and the globe's own surface grip.</summary>
        static Vector3 Globe(Bulb bulb) => bulb.frame.TransformPoint(new Vector3(0f, 0.1f, -0.044f));
        /// <summary>
        /// Only GenericGrip components named ValneLioGrip count, so ordinary handles under the same
        /// body are left out.
        /// </summary>
        static GenericGrip[] Surfaces(PowerItem item) => item.body.GetComponentsInChildren<GenericGrip>().Where(g => g.name == "ValneLioGrip").ToArray();

        [Fact]
        public void EasyGrab_LightsTheHandleInReach_ShowsTheDot_AndClosingTheHandGivesIt()
        {
            Play.NewLevel();
            var lamp = Play.SpawnAt<Lamp>("Lamp", 0f);
            var stem = Stem(lamp);
            // The palm sits 10 cm to the lamp's right of the stem; the dot is expected halfway, 5
            // cm from the stem, to within 1 cm.
            var palm = stem.transform.position + lamp.frame.right * 0.1f;
            Game.Right.MoveTo(palm);
            Game.Run(0.1f);
            Assert.True(Lit(lamp));
            Assert.True(Dot().activeSelf);
            Assert.True((Dot().transform.position - (stem.transform.position + lamp.frame.right * 0.05f)).magnitude < 0.01f);

            // A full grip and 0.5 s of play must put the stem object itself in the right hand and
            // hide the dot.
            Game.Right.Grip(1f);
            Game.Run(0.5f);
            Assert.Same(stem.gameObject, Player.GetObjectInHand(Player.RightHand));
            Assert.False(Dot().activeSelf);
            Play.Drop(Game.Right);
        }

        [Fact]
        public void EasyGrab_TheMenuTurnsItOffAndSetsItsReach_AndAHandHoldingSomethingIsNotSteered()
        {
            Play.NewLevel();
            var lamp = Play.SpawnAt<Lamp>("Lamp", 0f);
            // 12 cm from the stem lies inside the 15 cm reach the finally block restores, and
            // outside a 4 cm one.
            var palm = Stem(lamp).transform.position + lamp.frame.right * 0.12f;
            Game.Right.MoveTo(palm);
            Game.Run(0.1f);
            Assert.True(Lit(lamp));
            try
            {
                // A reach under the palm's 12 cm distance unlights the lamp after 0.1 s.
                Game.Set(Menu + "Easy grab/Reach (cm)", 4f);
                Game.Run(0.1f);
                Assert.False(Lit(lamp));
                Game.Set(Menu + "Easy grab/Reach (cm)", 15f);
                // With reach back at 15 cm, pressing the smart-grab entry must leave neither glow
                // nor dot; finally sets it back to 1.
                Game.Press(Menu + "Easy grab/Take the lit handle (smart grab)");
                Game.Run(0.1f);
                Assert.False(Lit(lamp));
                Assert.False(Dot().activeSelf);
            }
            finally
            {
                // Restored even when an assert fails, since later tests run in this same game with
                // these settings.
                Game.Set(Menu + "Easy grab/Reach (cm)", 15f);
                Game.Set(Menu + "Easy grab/Take the lit handle (smart grab)", 1f);
            }

            // A hand already carrying the gun is not steered to the lamp.
            Play.Take(Game.Right, Game.Gun.transform.position);
            // Confirms the take filled the hand, so the dark lamp below is owed to the busy hand
            // and not to an empty take.
            Assert.NotNull(Player.GetObjectInHand(Player.RightHand));
            Game.Right.MoveTo(palm);
            Game.Run(0.1f);
            Assert.False(Lit(lamp));
            Assert.False(Dot().activeSelf);
        }

        [Fact]
        public void Grips_TakeAnItemAnywhere_PlaceTheHandOnItsSurface_AndBarTheOtherHand()
        {
            Play.NewLevel();
            var bulb = Play.SpawnAt<Bulb>("Bulb", 0f);
            var left = Player.LeftHand;
            // Taking at a point on the globe, away from any handle, must yield a surface grip.
            Play.Take(Game.Right, Globe(bulb));
            var held = Player.GetObjectInHand(Player.RightHand);
            Assert.True(Grips.IsSurface(held));
            var grip = held.GetComponent<GenericGrip>();
            // placed is where the grip set the right hand; it must lie within 6 mm of the nearest
            // bulb collider, and the ValneLioGripDot under the held object within 6 mm of it.
            var placed = grip.genericHandStates[Player.RightHand].placed;
            var solid = bulb.colliders.OrderBy(c => (c.ClosestPoint(placed) - placed).magnitude).First();
            Assert.True((solid.ClosestPoint(placed) - placed).magnitude < 0.006f);
            var dot = held.GetComponentsInChildren<Transform>().Single(t => t.name == "ValneLioGripDot");
            Assert.True((dot.position - placed).magnitude < 0.006f);
            // While the bulb is held, each surface grip's InteractableIcon is off.
            Assert.All(Surfaces(bulb), g => Assert.False(g.GetComponent<InteractableIcon>().enabled));

            // The carrying hand passes through the item.
            var hand = Player.RightHand.rb.GetComponent<Collider>();
            // Every bulb collider ignores the right hand's collider while that hand carries it.
            Assert.All(bulb.colliders, c => Assert.True(Physics.GetIgnoreCollision(hand, c)));

            // The other hand, near but not touching, cannot take it; touching, it can.
            Game.Left.MoveTo(Globe(bulb) + Vector3.right * 0.1f);
            Game.Run(0.1f);
            // 10 cm off the globe the left hand is near but not touching, so every surface grip is
            // in its ignoredRecievers; at 2 cm it touches and they are taken off.
            Assert.All(Surfaces(bulb), g => Assert.Contains(g, left.ignoredRecievers));
            Game.Left.MoveTo(Globe(bulb) + Vector3.right * 0.02f);
            Game.Run(0.1f);
            Assert.All(Surfaces(bulb), g => Assert.DoesNotContain(g, left.ignoredRecievers));
        }

        [Fact]
        public void Grips_ThePassLingersAfterTheHandLetsGo_ThenCollisionsAndDotsComeBack()
        {
            Play.NewLevel();
            var bulb = Play.SpawnAt<Bulb>("Bulb", 0f);
            Play.Take(Game.Right, Globe(bulb));
            var hand = Player.RightHand.rb.GetComponent<Collider>();
            Game.Left.MoveTo(Globe(bulb) + Vector3.right * 0.1f);
            // The right hand opens while the left waits 10 cm away.
            Game.Right.Grip(0f);
            Game.Run(0.1f);
            // 0.1 s after letting go, the right hand still passes through the bulb, yet the left
            // hand is no longer barred.
            Assert.All(bulb.colliders, c => Assert.True(Physics.GetIgnoreCollision(hand, c)));
            Assert.All(Surfaces(bulb), g => Assert.DoesNotContain(g, Player.LeftHand.ignoredRecievers));
            // After 0.4 s in all, collisions with every collider return and the surface grips show
            // their icons again.
            Game.Run(0.3f);
            Assert.All(bulb.colliders, c => Assert.False(Physics.GetIgnoreCollision(hand, c)));
            Assert.All(Surfaces(bulb), g => Assert.True(g.GetComponent<InteractableIcon>().enabled));
        }

        [Fact]
        public void Grips_TheMenuTogglesSurfaceGripsAndTheirDot()
        {
            Play.NewLevel();
            // With default settings each surface grip on a new bulb has an InteractableIcon.
            Assert.All(Surfaces(Play.SpawnAt<Bulb>("Bulb", 0f)), g => Assert.NotNull(g.GetComponent<InteractableIcon>()));
            try
            {
                // The dot setting acts on bulbs spawned afterwards: at x 1 the surface grips still
                // exist but carry no icon.
                Game.Set(Menu + "Grips/Show the grab dot", 0f);
                var plain = Surfaces(Play.SpawnAt<Bulb>("Bulb", 1f));
                Assert.NotEmpty(plain);
                Assert.All(plain, g => Assert.Null(g.GetComponent<InteractableIcon>()));
                // With grab-anywhere off, a bulb spawned at x -1 gets no surface grips at all.
                Game.Set(Menu + "Grips/Grab items anywhere", 0f);
                Assert.Empty(Surfaces(Play.SpawnAt<Bulb>("Bulb", -1f)));
            }
            finally
            {
                // Both grip settings go back to on for the tests that follow.
                Game.Set(Menu + "Grips/Show the grab dot", 1f);
                Game.Set(Menu + "Grips/Grab items anywhere", 1f);
            }
        }
    }
}
