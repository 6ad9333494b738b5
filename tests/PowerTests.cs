/*
 * Tests the power network from plug to light. Devices are spawned apart along x, joined with
 * Play.PlugInto, and fed by a generator from Play.RunningGenerator. Plugging is checked through
 * the one socket guide renderer, whose alpha rises as a plug nears a socket, and through the links
 * and joint a seat makes. A trigger click with the plug held seats it, and a second click unplugs
 * it. The rest read Level and Fed along chains and switch strips, dimmers, lamps and bulbs with
 * clicks, holds or B. They then compare the built light's enabled state, range and intensity.
 */
using System.Linq;
using BoneLib;
using StandIn;
using UnityEngine;
using ValvaRel.Power;
using Xunit;

namespace Tests
{
    public class PowerTests
    {
        /// <summary>
        /// Single fails unless exactly one renderer named ValneLioSocketGuide is loaded, inactive
        /// ones included, so every socket shares that one guide.
        /// </summary>
        static Renderer Guide() => Resources.FindObjectsOfTypeAll<Renderer>().Single(r => r.name == "ValneLioSocketGuide");
        /// <summary>
        /// Alpha of the guide material's _BaseColor, read as the guide's strength.
        /// </summary>
        static float Alpha(Renderer r) => r.sharedMaterial.GetColor("_BaseColor").a;

        [Fact]
        public void Plugging_GuideShowsFaintThenReady_TriggerSeatsAndUnplugs()
        {
            Play.NewLevel();
            // Strip at -0.75 and lamp at 0.75 stand 1.5 m apart.
            var strip = Play.SpawnAt<PowerStrip>("Power Strip", -0.75f);
            var lamp = Play.SpawnAt<Lamp>("Lamp", 0.75f);
            var plug = lamp.plugs[0];
            var socket = strip.sockets[2];
            Play.Take(Game.Right, Play.Handle(plug.body).position);
            // Points forward along -Normal with the socket's up; unlike PlugInto it does not
            // correct for the plug origin's turn against the body.
            var turn = Quaternion.LookRotation(-socket.Normal, socket.Up);

            // At 25 cm out the guide is faint, alpha 0.28 to two places; at 5 cm it reads 0.75 and
            // sits within 1 cm of the socket face.
            Play.Carry(Game.Right, plug.body, socket.Face + socket.Normal * 0.25f, turn);
            Assert.True(Guide().Shown);
            Assert.Equal(0.28f, Alpha(Guide()), 2);
            Play.Carry(Game.Right, plug.body, socket.Face + socket.Normal * 0.05f, turn);
            Assert.Equal(0.75f, Alpha(Guide()), 2);
            Assert.True((Guide().transform.position - socket.Face).magnitude < 0.01f);

            // The click seats the plug: the plug and socket link to each other, a
            // ConfigurableJoint to the strip locks x motion, the hand lets go and the guide hides.
            Play.Click(Game.Right);
            Assert.Same(socket, plug.socket);
            Assert.Same(plug, socket.plug);
            // Single also shows there is only one joint to the strip body.
            var joint = plug.body.GetComponents<ConfigurableJoint>().Single(j => j.connectedBody == strip.body);
            Assert.Equal(ConfigurableJointMotion.Locked, joint.xMotion);
            Assert.Null(Player.GetObjectInHand(Player.RightHand));
            Assert.False(Guide().Shown);

            Play.Drop(Game.Right);
            Play.Take(Game.Right, Play.Handle(plug.body).position);
            // A click while holding a seated plug unplugs it, clearing both links.
            Play.Click(Game.Right);
            Assert.Null(plug.socket);
            Assert.Null(socket.plug);
            // Uses Unity's overloaded ==, which is true once the joint is destroyed, where
            // Assert.Null would still see the reference.
            Assert.True(joint == null);
        }

        [Fact]
        public void Plugging_PassesOverSocketsOfAnotherKindAndTakenOnes()
        {
            Play.NewLevel();
            var strip = Play.SpawnAt<PowerStrip>("Power Strip", -0.75f);
            var sensor = Play.SpawnAt<MotionSensor>("Motion Sensor", 0.75f);
            var lamp = Play.SpawnAt<Lamp>("Lamp", 1.5f);
            var other = Play.SpawnAt<Lamp>("Lamp", -1.5f);
            var third = Play.SpawnAt<Lamp>("Lamp", 2.25f);
            // The other lamp's plug takes socket 0 first, so that socket is taken for the next
            // try.
            Play.PlugInto(Game.Right, other.plugs[0], strip.sockets[0]);
            Assert.Same(strip.sockets[0], other.plugs[0].socket);

            // A power plug held to the taken socket, or to the sensor's signal port, takes neither.
            Play.PlugInto(Game.Right, lamp.plugs[0], strip.sockets[0]);
            // Requires only that the lamp plug is not in socket 0 and that socket 0 still holds
            // the first plug.
            Assert.NotSame(strip.sockets[0], lamp.plugs[0].socket);
            Assert.Same(other.plugs[0], strip.sockets[0].plug);
            // Both sides of the sensor's socket 0 stay empty after a power plug is held to it.
            Play.PlugInto(Game.Right, third.plugs[0], sensor.sockets[0]);
            Assert.Null(third.plugs[0].socket);
            Assert.Null(sensor.sockets[0].plug);
        }
    
        [Fact]
        public void Power_FlowsFromGeneratorThroughStripCordAndDimmerToALamp()
        {
            Play.NewLevel();
            var strip = Play.SpawnAt<PowerStrip>("Power Strip", -0.5f);
            var cord = Play.SpawnAt<ExtensionCord>("Extension Cord", 0.25f);
            var dimmer = Play.SpawnAt<Dimmer>("Dimmer", 1f);
            var lamp = Play.SpawnAt<Lamp>("Lamp", 1.75f);
            // The generator spawns at its default x of -1.5; the plugging below builds generator,
            // strip, cord, dimmer, lamp in that order.
            var generator = Play.RunningGenerator();
            Play.PlugInto(Game.Right, strip.plugs[0], generator.sockets[0]);
            Play.PlugInto(Game.Right, cord.plugs[0], strip.sockets[0]);
            Play.PlugInto(Game.Right, dimmer.plugs[0], cord.sockets[0]);
            Play.PlugInto(Game.Right, lamp.plugs[0], dimmer.sockets[0]);
            // Fed of 1 and intensity equal to Lamp.Brightness to three places show the full level
            // crosses every link, the dimmer at its starting setting included.
            Game.Run(0.3f);
            Assert.Equal(1f, lamp.Fed());
            Assert.True(Play.LightOf(lamp).enabled);
            Assert.Equal(Lamp.Brightness, Play.LightOf(lamp).intensity, 3);

            // The extension cord gives what its plug is fed: taken out, the lamp goes dark.
            Play.Take(Game.Right, Play.Handle(cord.plugs[0].body).position);
            // Clicking the held cord plug unplugs it from the strip; after Drop the cord's
            // Level(0) and the lamp's feed already read 0.
            Play.Click(Game.Right);
            Play.Drop(Game.Right);
            Assert.Equal(0f, cord.Level(0));
            Assert.Equal(0f, lamp.Fed());
            Assert.False(Play.LightOf(lamp).enabled);
        }

        [Fact]
        public void Power_ALoopOfCordsReadsNothing()
        {
            Play.NewLevel();
            var first = Play.SpawnAt<ExtensionCord>("Extension Cord", -0.5f);
            var second = Play.SpawnAt<ExtensionCord>("Extension Cord", 0.5f);
            // Each cord's plug goes into the other's socket, a loop with no generator.
            Play.PlugInto(Game.Right, first.plugs[0], second.sockets[0]);
            Play.PlugInto(Game.Right, second.plugs[0], first.sockets[0]);
            Assert.Same(second.sockets[0], first.plugs[0].socket);
            Assert.Same(first.sockets[0], second.plugs[0].socket);
            // Both links hold, yet both reads return 0.
            Assert.Equal(0f, first.Level(0));
            Assert.Equal(0f, second.Fed());
        }

        [Fact]
        public void PowerStrip_TriggerSwitchesIt_TheRockerTiltsAndGlowsOnlyWhilePassingPower()
        {
            Play.NewLevel();
            var strip = Play.SpawnAt<PowerStrip>("Power Strip", 0.5f);
            // The first ValneLioStripSwitch transform under the strip; its local rotation is
            // compared on and off.
            var rocker = strip.body.GetComponentsInChildren<Transform>().First(t => t.name == "ValneLioStripSwitch");
            Game.Run(0.1f);
            // A new strip starts on but does not glow without feed.
            Assert.True(strip.On);
            Assert.False(Play.Glowing(strip));
            var generator = Play.RunningGenerator();
            Play.PlugInto(Game.Right, strip.plugs[0], generator.sockets[0]);
            Assert.Equal(1f, strip.Level(0));
            Assert.True(Play.Glowing(strip));
            // Rocker pose while on and passing power.
            var onTilt = rocker.localRotation;

            Play.Take(Game.Right, Play.Handle(strip.body).position);
            // A click with the strip body held turns it off: level 0, no glow, rocker turned more
            // than 13 degrees.
            Play.Click(Game.Right);
            Assert.False(strip.On);
            Assert.Equal(0f, strip.Level(0));
            Assert.False(Play.Glowing(strip));
            Assert.True(Quaternion.Angle(onTilt, rocker.localRotation) > 13f);
        }
    
        [Fact]
        public void Dimmer_TapSwitches_HoldTurnsTheKnob_OutputIsFeedTimesSetting()
        {
            Play.NewLevel();
            var dimmer = Play.SpawnAt<Dimmer>("Dimmer", 0f);
            var lamp = Play.SpawnAt<Lamp>("Lamp", 1f);
            var generator = Play.RunningGenerator();
            Play.PlugInto(Game.Right, dimmer.plugs[0], generator.sockets[0]);
            Play.PlugInto(Game.Right, lamp.plugs[0], dimmer.sockets[0]);
            Assert.Equal(1f, lamp.Fed());
            Assert.True(Play.Glowing(dimmer));

            Play.Take(Game.Right, Play.Handle(dimmer.body).position);
            // Each short click toggles: off drops the lamp's feed to 0 and the glow, the next
            // click gives full feed again.
            Play.Click(Game.Right);
            Assert.Equal(0f, lamp.Fed());
            Assert.False(Play.Glowing(dimmer));
            Play.Click(Game.Right);
            Assert.Equal(1f, lamp.Fed());

            // A hold turns the knob down from its top end, the next hold back up.
            Game.Right.Trigger(1f);
            // Holding 1.2 s turns the knob down from its top to between 0.5 and 0.7, and the
            // lamp's feed equals the setting to three places.
            Game.Run(1.2f);
            Game.Right.Trigger(0f);
            Game.Run(0.1f);
            Assert.InRange(dimmer.Setting, 0.5f, 0.7f);
            Assert.Equal(dimmer.Setting, lamp.Fed(), 3);
            Game.Run(0.5f);
            // After 0.5 s more, intensity is Brightness times the setting squared: a setting of
            // 0.6 gives 0.36 of full.
            Assert.Equal(Lamp.Brightness * dimmer.Setting * dimmer.Setting, Play.LightOf(lamp).intensity, 2);
            var turned = dimmer.Setting;
            // The next hold turns the other way, so 0.5 s raises the setting above its last value.
            Game.Right.Trigger(1f);
            Game.Run(0.5f);
            Game.Right.Trigger(0f);
            Game.Run(0.1f);
            Assert.True(dimmer.Setting > turned);

            // Turned down under 0.03 it passes nothing.
            Game.Right.Trigger(1f);
            while (dimmer.Setting >= 0.03f) Game.Frame();
            Game.Right.Trigger(0f);
            Game.Run(0.1f);
            // The frame loop stops just under 0.03; the setting is still above 0, yet the lamp's
            // feed is 0.
            Assert.True(dimmer.Setting > 0f);
            Assert.Equal(0f, lamp.Fed());
        }

        [Fact]
        public void Lamp_LightsWhileOnAndFed_TheTriggerSwitchesIt()
        {
            Play.NewLevel();
            var lamp = Play.SpawnAt<Lamp>("Lamp", 0.5f);
            // A lamp with no feed keeps its light off.
            Game.Run(0.3f);
            Assert.False(Play.LightOf(lamp).enabled);
            var generator = Play.RunningGenerator();
            Play.PlugInto(Game.Right, lamp.plugs[0], generator.sockets[0]);
            Game.Run(0.3f);
            Assert.True(Play.LightOf(lamp).enabled);
            // The built light's range matches Lamp.Range.
            Assert.Equal(Lamp.Range, Play.LightOf(lamp).range);

            Play.Take(Game.Right, Play.Handle(lamp.body).position);
            // A click with the lamp held turns it off and the light goes out; a second click
            // lights it again.
            Play.Click(Game.Right);
            Game.Run(0.3f);
            Assert.False(lamp.On);
            Assert.False(Play.LightOf(lamp).enabled);
            Play.Click(Game.Right);
            Game.Run(0.3f);
            Assert.True(Play.LightOf(lamp).enabled);
        }

        [Fact]
        public void Bulb_GoesIntoASocketWithTheTrigger_BSwitchesIt()
        {
            Play.NewLevel();
            var bulb = Play.SpawnAt<Bulb>("Bulb", 0.5f);
            var generator = Play.RunningGenerator();
            // The bulb goes into the generator's second socket, index 1.
            Play.PlugInto(Game.Right, bulb.plugs[0], generator.sockets[1]);
            Assert.Same(generator.sockets[1], bulb.plugs[0].socket);
            Game.Run(0.3f);
            Assert.True(Play.LightOf(bulb).enabled);

            Play.Take(Game.Right, Play.Handle(bulb.body).position);
            // While the bulb is held, B switches it and the trigger is left for unplugging.
            Game.Right.PressB();
            Game.Run(0.3f);
            Assert.False(bulb.On);
            Assert.False(Play.LightOf(bulb).enabled);
            Game.Right.PressB();
            Game.Run(0.3f);
            Assert.True(Play.LightOf(bulb).enabled);

            // A trigger click with the bulb held takes it out of the socket, and the light goes
            // off.
            Play.Click(Game.Right);
            Game.Run(0.3f);
            Assert.Null(bulb.plugs[0].socket);
            Assert.False(Play.LightOf(bulb).enabled);
        }
    }
}
