/*
 * Drives the generator through the shared test game. Each test starts a new level, spawns a
 * generator from the menu and works its pull-start handle through Play.Pull. It then checks
 * Running, Level(0) and the log lines written since a Play.Mark. How fast the handle is pulled
 * decides whether the generator starts. It is stopped from the menu, by a touch of its stop
 * button, or by the trigger while its body handle is held.
 */
using System.Linq;
using StandIn;
using UnityEngine;
using ValvaRel.Power;
using Xunit;

namespace Tests
{
    public class GeneratorTests
    {
        /// <summary>
        /// Runs 0.3 s after the spawn press so the generator is built before Item looks it up; the
        /// cast expects Item to return a Generator for this kind.
        /// </summary>
        static Generator Spawned()
        {
            Play.NewLevel();
            Play.Spawn("Generator", 0.3f);
            return (Generator)Play.Item("Generator");
        }

        [Fact]
        public void Generator_HardPullStartsIt_PowerFollows_AndTheMenuStopsIt()
        {
            var generator = Spawned();
            // Taking the mark before the pull makes Logged read only lines from this pull and the
            // menu stop after it.
            int mark = Play.Mark;
            // At 4 m/s the 0.45 m pull out takes about 0.11 s, a hard pull.
            Play.Pull(Game.Right, generator, 4f);
            Assert.True(Play.Logged(mark, "Generator started"));
            Assert.True(generator.Running);
            // Level(0) is read only after 0.7 s more play, the same wait RunningGenerator uses
            // before a generator counts as giving power.
            Game.Run(0.7f);
            Assert.Equal(1f, generator.Level(0));

            Game.Press("ValneLio Electricity/Electricity/Stop all generators");
            Assert.True(Play.Logged(mark, "Generator stopped"));
            Assert.Equal(0f, generator.Level(0));
        }
    
        [Fact]
        public void Generator_SlowPullNeverStartsIt_TwoMediumPullsDo()
        {
            var generator = Spawned();
            // At 0.6 m/s each 0.45 m pull takes 0.75 s; even two of them leave it off.
            Play.Pull(Game.Right, generator, 0.6f);
            Play.Pull(Game.Right, generator, 0.6f);
            Assert.False(generator.Running);

            // At 2 m/s a pull takes 0.225 s, and Running is asserted only after the second such
            // pull.
            Play.Pull(Game.Right, generator, 2f);
            Play.Pull(Game.Right, generator, 2f);
            Assert.True(generator.Running);
        }

        [Fact]
        public void Generator_StopsAtATouchOfItsButton_OrItsTriggerWhileHeld()
        {
            var generator = Spawned();
            Play.Pull(Game.Right, generator, 4f);
            // Single fails unless exactly one ValneLioStopButton transform exists.
            var button = Object.FindObjectsOfType<Transform>().Single(t => t.name == "ValneLioStopButton");
            // Only moving the open left hand onto the button and 0.1 s of play, with no grip or
            // trigger, must stop it.
            Game.Left.MoveTo(button.position);
            Game.Run(0.1f);
            Assert.False(generator.Running);

            // The hand goes 0.5 m above the button first, so the restarted generator is not
            // stopped again by that touch.
            Game.Left.MoveTo(button.position + Vector3.up * 0.5f);
            Play.Pull(Game.Right, generator, 4f);
            Assert.True(generator.Running);
            // The left hand takes the generator body's first handle, not the starter handle, and a
            // trigger click stops it.
            Play.Take(Game.Left, Play.Handle(generator.body).position);
            Play.Click(Game.Left);
            Assert.False(generator.Running);
        }

        [Fact]
        public void Generator_WithNoPartForItsHandle_MakesAPlainOneAfterFourSeconds()
        {
            Play.NewLevel();
            // Steps single frames until the item exists instead of a fixed run, so the part can be
            // despawned before anything is built on it.
            Game.Press("ValneLio Electricity/Electricity/Spawn/Generator");
            while (Play.Item("Generator") == null) Game.Frame();
            // The part asked for goes away before it is built on.
            foreach (var part in Object.FindObjectsOfType<Il2CppSLZ.Marrow.Pool.Poolee>().Where(p => p.SpawnableCrate.Title == "Electricity Part"))
                part.Despawn();
            int mark = Play.Mark;
            // After 3.5 s the message must still be absent, and after 4.5 s in all it must be
            // there, bracketing the four-second wait.
            Game.Run(3.5f);
            Assert.False(Play.Logged(mark, "no prop came for the pull-start handle"));
            Game.Run(1f);
            Assert.True(Play.Logged(mark, "Generator: no prop came for the pull-start handle, so it cannot be held"));
            // Exactly one fallback handle body must exist, and the generator must still be alive.
            Assert.Single(Object.FindObjectsOfType<Rigidbody>(), b => b.name == "ValneLioGeneratorHandle");
            Assert.True(Play.Item("Generator").IsAlive);
        }
    }
}
