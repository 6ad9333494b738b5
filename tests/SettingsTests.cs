/*
 * Tests that changing the mod's settings sliders and toggles reaches devices that were built
 * before the change. Each test builds a level, spawns and plugs in devices, and lets the game run.
 * Only then does it change settings through With and check the live lights, joints, audio sources
 * and signals. With restores every touched setting afterwards, so later tests start from the
 * values that were there before.
 */
using System.Collections.Generic;
using System.Linq;
using StandIn;
using UnityEngine;
using ValvaRel.Power;
using Xunit;

namespace Tests
{
    public class SettingsTests
    {
        /// <summary>
        /// Menu path prefix for the settings page. Each key passed to With is appended to it to
        /// find or set one element.
        /// </summary>
        const string Settings = "ValneLio Electricity/Electricity/Settings/";

        /// <summary>Sets sliders and toggles, runs the check, and puts them back as they were.</summary>
        static void With(Dictionary<string, float> values, System.Action check)
        {
            // Builds the full dictionary of old values before anything is set. A float element
            // keeps its value, and a bool element is stored as 1 or 0. Any other element throws
            // ArgumentException naming the key, so nothing has been changed yet when it throws.
            var old = values.Keys.ToDictionary(k => k, k => Game.Menu.Find(Settings + k) switch
            {
                BoneLib.BoneMenu.FloatElement f => f.Value,
                BoneLib.BoneMenu.BoolElement b => b.Value ? 1f : 0f,
                _ => throw new System.ArgumentException(k),
            });
            // The finally block puts the old values back even when an assertion inside check
            // throws, so a failing test does not leave changed settings behind.
            try
            {
                foreach (var v in values) Game.Set(Settings + v.Key, v.Value);
                check();
            }
            finally { foreach (var v in old) Game.Set(Settings + v.Key, v.Value); }
        }

        [Fact]
        public void Settings_LightAndMotorSlidersChangeDevicesAlreadyBuilt()
        {
            Play.NewLevel();
            var strip = Play.SpawnAt<PowerStrip>("Power Strip", 0f);
            var lamp = Play.SpawnAt<Lamp>("Lamp", 0.75f);
            var bulb = Play.SpawnAt<Bulb>("Bulb", -0.75f);
            var motor = Play.SpawnAt<Motor>("Motor", 1.5f);
            var beacon = Play.SpawnAt<WarningLight>("Warning Light", 2.25f);
            var generator = Play.RunningGenerator();
            Play.PlugInto(Game.Right, strip.plugs[0], generator.sockets[0]);
            Play.PlugInto(Game.Right, lamp.plugs[0], strip.sockets[0]);
            Play.PlugInto(Game.Right, motor.plugs[0], strip.sockets[1]);
            Play.PlugInto(Game.Right, beacon.plugs[0], strip.sockets[2]);
            Play.PlugInto(Game.Right, bulb.plugs[0], generator.sockets[1]);
            // Runs three seconds with everything plugged in before the motor joint, beacon light
            // and alarm are looked up.
            Game.Run(3f);
            // Single throws unless exactly one joint has this name, which holds because only one
            // motor is spawned.
            var spindle = Object.FindObjectsOfType<ConfigurableJoint>().Single(j => j.name == "ValneLioMotorFlange");
            var beam = beacon.body.GetComponentsInChildren<Light>().First(l => l.type == LightType.Spot);
            var alarm = beacon.body.GetComponentsInChildren<AudioSource>().Single(a => a.clip != null && a.clip.name.EndsWith("beacon_alarm"));

            With(new Dictionary<string, float>
            {
                ["Lamp: brightness"] = 3.2f, ["Lamp: reach of its light (m)"] = 12f, ["Bulb: brightness"] = 2.4f,
                ["Motor: top speed (turns a minute)"] = 1200f, ["Motor: turning force (N m)"] = 20f,
                ["Warning light: brightness"] = 10f, ["Warning light: alarm volume"] = 0.8f,
            }, () =>
            {
                // Runs 2.6 seconds after the new values are set, so the assertions show what built
                // devices picked up while running.
                Game.Run(2.6f);
                Assert.Equal(3.2f, Play.LightOf(lamp).intensity, 2);
                Assert.Equal(12f, Play.LightOf(lamp).range);
                Assert.Equal(2.4f, Play.LightOf(bulb).intensity, 2);
                // Turns a minute become radians a second by multiplying by π/30: 1200 gives 40π,
                // about 125.7, checked to one decimal place.
                Assert.Equal(1200f * Mathf.PI / 30f, spindle.targetAngularVelocity.x, 1);
                Assert.Equal(20f, spindle.angularXDrive.maximumForce);
                Assert.Equal(10f, beam.intensity, 2);
                Assert.Equal(0.8f, alarm.volume, 2);
            });
            // The alarm sound toggle is a bool element, so 0 switches it off. With stores its old
            // state as 1 or 0 and sets it back.
            With(new Dictionary<string, float> { ["Warning light: alarm sound"] = 0f }, () =>
            {
                Game.Run(0.1f);
                Assert.False(alarm.isPlaying);
            });
        }

        [Fact]
        public void Settings_GeneratorSensorAndMagnetSlidersChangeDevicesAlreadyBuilt()
        {
            Play.NewLevel();
            var generator = Play.SpawnAt<Generator>("Generator", -1.5f);
            var sensor = Play.SpawnAt<MotionSensor>("Motion Sensor", 0.5f);
            var magnet = Play.SpawnAt<Electromagnet>("Electromagnet", 2.5f);
            // With the hard pull threshold lowered to 1 m/s, a 2 m/s pull is over it and must
            // start the generator.
            With(new Dictionary<string, float> { ["Generator: hard pull starts it (m/s)"] = 1f }, () =>
            {
                Play.Pull(Game.Left, generator, 2f);
                Assert.True(generator.Running);
            });
            Game.Run(0.7f);
            Play.PlugInto(Game.Right, magnet.plugs[0], generator.sockets[0]);
            var bar = Object.FindObjectsOfType<Rigidbody>().Single(b => b.name == "Steel Bar");
            // Point 0.103 m below the magnet's frame origin, used as the magnet's face.
            var face = magnet.frame.TransformPoint(new Vector3(0f, -0.103f, 0f));

            // Measures pull as speed gained. It stops the bar, puts it 0.6 m below the face, runs
            // 0.2 s and returns the bar's speed.
            float Pulled()
            {
                bar.velocity = Vector3.zero;
                bar.position = face + Vector3.down * 0.6f;
                Game.Run(0.2f);
                return bar.velocity.magnitude;
            }
            float full = Pulled();
            // Half strength must give between 40% and 60% of the full speed. For example, a full
            // speed of 3 m/s must fall between 1.2 and 1.8.
            With(new Dictionary<string, float> { ["Magnets: strength"] = 0.5f }, () => Assert.InRange(Pulled(), full * 0.4f, full * 0.6f));

            // Out of a shortened range, and past a shortened hold, the sensor says nothing.
            Game.Run(MotionSensor.HoldTime + 0.5f);
            // 1.5 m ahead of the sensor along its local z, outside the 1 m range set below.
            var far = sensor.frame.TransformPoint(new Vector3(0f, 0f, 1.5f));
            With(new Dictionary<string, float> { ["Motion sensor: range (m)"] = 1f, ["Motion sensor: stays on for (s)"] = 0.5f }, () =>
            {
                Game.Left.MoveTo(far);
                Game.Run(1f);
                // Moves the hand 0.3 m up at the far point. Motion there must not turn the signal
                // on.
                Game.Left.MoveTo(far + Vector3.up * 0.3f, 0.3f);
                Game.Run(0.4f);
                Assert.False(sensor.SignalOut);
                // 0.5 m ahead is inside the 1 m range, so the same motion there must switch the
                // signal on.
                var near = sensor.frame.TransformPoint(new Vector3(0f, 0f, 0.5f));
                Game.Left.MoveTo(near + Vector3.up * 0.3f, 0.3f);
                Game.Run(0.4f);
                Assert.True(sensor.SignalOut);
                // 0.7 s more is past the 0.5 s hold, so the signal must be off again.
                Game.Run(0.7f);
                Assert.False(sensor.SignalOut);
            });
        }
    }
}
