/*
 * Checks the powered devices (motor, warning light, motion sensor and electromagnets), fed from a
 * running generator and linked by signal cables and a switch. Each test starts a new level, spawns
 * devices through Play, plugs them in by hand and runs game time. It then judges the result by the
 * joints, lights, sounds and signals the devices leave in the scene. Small helpers find a motor's
 * spindle joint, spawn baseballs as bodies to act on, and build a switch on one.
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
    public class DeviceTests
    {
        /// <summary>
        /// The spindle is the one ConfigurableJoint named ValneLioMotorFlange whose connected body
        /// is the motor's; Single throws if there is none or more than one.
        /// </summary>
        static ConfigurableJoint Spindle(Motor motor) =>
            Object.FindObjectsOfType<ConfigurableJoint>().Single(j => j.name == "ValneLioMotorFlange" && j.connectedBody == motor.body);

        static Transform Flange(Motor motor) => Spindle(motor).transform;

        /// <summary>A baseball spawned at a place, as something for a device to work on.</summary>
        static Rigidbody Ball(Vector3 at)
        {
            HelperMethods.SpawnCrate(Game.BaseballBarcode, at, Quaternion.identity, Vector3.one, false);
            // The ball is found again as the last Baseball poolee standing at that position, so
            // two spawned at one spot give the later one.
            return Object.FindObjectsOfType<Poolee>().Last(p => p.SpawnableCrate.Title == "Baseball" && p.transform.position == at).GetComponent<Rigidbody>();
        }

        /// <summary>A switch, built on a baseball through the public Build.</summary>
        static WallSwitch Switch(Vector3 at)
        {
            var ball = Ball(at);
            PowerManager.Build("Switch", ball.gameObject, ball);
            // The last Switch in PowerManager.Items is taken as the one just built.
            return (WallSwitch)PowerManager.Items.Last(i => i.kind == "Switch");
        }

        [Fact]
        public void Motor_RampsToFeedTimesTopSpeedOverItsSpinUp_TriggerSwitchesIt()
        {
            Play.NewLevel();
            var motor = Play.SpawnAt<Motor>("Motor", 0.5f);
            var generator = Play.RunningGenerator();
            Play.PlugInto(Game.Right, motor.plugs[0], generator.sockets[0]);
            // TopSpeed is read as revolutions per minute: times π / 30 gives radians per second,
            // so 60 gives about 6.28.
            float top = Motor.TopSpeed * Mathf.PI / 30f;
            var start = Spindle(motor).targetAngularVelocity.x;
            Game.Run(1f);
            // In the first second the target rises by a 2.5th of top speed, a linear ramp over a
            // 2.5 s spin-up; precision 0 compares only after rounding to whole numbers.
            Assert.Equal(top / 2.5f, Spindle(motor).targetAngularVelocity.x - start, 0);
            Game.Run(2.5f);
            // After 3.5 s in all the ramp is done, and the target equals top speed to two
            // decimals.
            Assert.Equal(top, Spindle(motor).targetAngularVelocity.x, 2);

            Play.Take(Game.Right, Play.Handle(motor.body).position);
            Play.Click(Game.Right);
            // 2.6 s after the click, a little over the spin-up, the motor is off and its target is
            // back to zero.
            Game.Run(2.6f);
            Assert.False(motor.On);
            Assert.Equal(0f, Spindle(motor).targetAngularVelocity.x);
        }

        [Fact]
        public void Motor_BPinsUpToFourBodiesInFrontOfItsFlange_BAgainLetsGo()
        {
            Play.NewLevel();
            var motor = Play.SpawnAt<Motor>("Motor", 0.5f);
            Play.Take(Game.Right, Play.Handle(motor.body).position);
            var front = Flange(motor).TransformPoint(new Vector3(0f, 0f, 0.03f));
            // Five balls lie 3 cm before the flange, 2 mm apart along x, and a sixth lies 0.5 m
            // out along the flange's forward axis.
            var balls = Enumerable.Range(0, 5).Select(i => Ball(front + Vector3.right * (0.002f * i))).ToList();
            balls.Add(Ball(front + Flange(motor).forward * 0.5f));
            Game.Right.PressB();
            Game.Run(0.1f);
            var pinned = balls.Where(b => b.GetComponents<ConfigurableJoint>().Any(j => j.connectedBody == Spindle(motor).GetComponent<Rigidbody>())).ToList();
            // Exactly four balls get a joint to the spindle's body, and the far ball is not among
            // them.
            Assert.Equal(4, pinned.Count);
            Assert.DoesNotContain(balls.Last(), pinned);

            Game.Right.PressB();
            Game.Run(0.1f);
            // A second B leaves no ConfigurableJoint on any ball, pinned or not.
            Assert.All(balls, b => Assert.Empty(b.GetComponents<ConfigurableJoint>()));
        }

        [Fact]
        public void SignalCable_FromASwitch_LetsTheMotorRunOnlyWhileTheSwitchSaysOn()
        {
            Play.NewLevel();
            var motor = Play.SpawnAt<Motor>("Motor", 0.5f);
            var cable = Play.SpawnAt<SignalCable>("Signal Cable", -0.3f);
            var wallSwitch = Switch(new Vector3(1.2f, 1.2f, 0.6f));
            var generator = Play.RunningGenerator();
            Play.PlugInto(Game.Right, motor.plugs[0], generator.sockets[0]);
            Play.PlugInto(Game.Right, cable.plugs[0], wallSwitch.sockets[0]);
            Play.PlugInto(Game.Right, cable.plugs[1], motor.sockets[0]);
            Game.Run(3f);
            Assert.False(wallSwitch.SignalOut);
            // The switch starts off, so after 3 s of feed the motor's target is still zero.
            Assert.Equal(0f, Spindle(motor).targetAngularVelocity.x);

            // A touch on the switch's front flips it on; the motor runs.
            var front = wallSwitch.frame.TransformPoint(new Vector3(0f, 0f, 0.02f));
            Game.Left.MoveTo(front);
            Game.Run(0.1f);
            Game.Left.MoveTo(front + Vector3.up * 0.3f);
            Game.Run(0.5f);
            Assert.True(wallSwitch.On);
            Assert.True(cable.Carries);
            Assert.True(Spindle(motor).targetAngularVelocity.x > 0f);

            // The trigger while it is held flips it off again; the hand takes it from behind.
            Play.Take(Game.Left, Play.Handle(wallSwitch.body).position - wallSwitch.frame.forward * 0.05f);
            Play.Click(Game.Left);
            // These are read right after Click with no Run between: by the time Click returns, the
            // switch already says off and the cable carries nothing.
            Assert.False(wallSwitch.SignalOut);
            Assert.False(cable.Carries);

            // A hand resting on its front while the holder lets go leaves it as it was.
            Game.Right.MoveTo(front);
            Game.Run(0.1f);
            Play.Drop(Game.Left);
            Game.Run(0.2f);
            Assert.False(wallSwitch.On);
        }

        [Fact]
        public void WarningLight_FedAndOn_LightsTurnsAndSounds_AndASensorOnItsPortWorksIt()
        {
            Play.NewLevel();
            var beacon = Play.SpawnAt<WarningLight>("Warning Light", 0.5f);
            var generator = Play.RunningGenerator();
            Play.PlugInto(Game.Right, beacon.plugs[0], generator.sockets[0]);
            var turner = beacon.body.GetComponentsInChildren<Transform>().First(t => t.name == "ValneLioBeaconTurner");
            var turned = turner.localRotation;
            Game.Run(0.5f);
            var beams = beacon.body.GetComponentsInChildren<Light>().Where(l => l.type == LightType.Spot).ToList();
            Assert.Equal(2, beams.Count);
            // Both spot beams run at WarningLight.Brightness to two decimals, and the turner's
            // local rotation has changed within 0.5 s.
            Assert.All(beams, b => Assert.Equal(WarningLight.Brightness, b.intensity, 2));
            Assert.NotEqual(turned, turner.localRotation);
            var loops = beacon.body.GetComponentsInChildren<AudioSource>().Where(a => a.loop && a.isPlaying).ToList();
            Assert.Equal(2, loops.Count);
            // Two looping sources play, and one of them is the beacon_alarm clip at AlarmVolume.
            Assert.Contains(loops, a => a.clip.name.EndsWith("beacon_alarm") && Mathf.Approximately(a.volume, WarningLight.AlarmVolume));

            // A sensor's cable in its port: lit only while something moves before the sensor.
            var sensor = Play.SpawnAt<MotionSensor>("Motion Sensor", -0.5f);
            var cable = Play.SpawnAt<SignalCable>("Signal Cable", -1f);
            Play.PlugInto(Game.Right, cable.plugs[0], sensor.sockets[0]);
            // The cable's far plug goes into the beacon's one socket of kind Signal; Single throws
            // if there were none or several.
            Play.PlugInto(Game.Right, cable.plugs[1], beacon.sockets.Single(s => s.kind == SocketKind.Signal));
            Game.Run(MotionSensor.HoldTime + 0.5f);
            // After a hold time and half a second with nothing moving, the sensor's signal has the
            // first beam off, though the beacon is still fed.
            Assert.False(beams[0].enabled);
            var before = sensor.frame.TransformPoint(new Vector3(0f, 0f, 0.6f));
            Game.Left.MoveTo(before);
            Game.Run(0.1f);
            // The hand sweeps 0.3 m sideways across the sensor's front, 0.6 m out, over 0.3 s.
            Game.Left.MoveTo(before + sensor.frame.right * 0.3f, 0.3f);
            Game.Run(0.6f);
            Assert.True(sensor.SignalOut);
            Assert.True(beams[0].enabled);
        }

        [Fact]
        public void WarningLight_StaysDarkOnAFifthOfPowerOrLess_AndItsTriggerSwitchesIt()
        {
            Play.NewLevel();
            var beacon = Play.SpawnAt<WarningLight>("Warning Light", 0.5f);
            var dimmer = Play.SpawnAt<Dimmer>("Dimmer", 1.5f);
            var generator = Play.RunningGenerator();
            Play.PlugInto(Game.Right, dimmer.plugs[0], generator.sockets[0]);
            Play.PlugInto(Game.Right, beacon.plugs[0], dimmer.sockets[0]);
            Game.Run(0.3f);
            var beam = beacon.body.GetComponentsInChildren<Light>().First(l => l.type == LightType.Spot);
            Assert.True(beam.enabled);

            Play.Take(Game.Right, Play.Handle(dimmer.body).position);
            // The trigger is held while frames run one at a time, and it is let go as soon as the
            // setting is 0.2 or less.
            Game.Right.Trigger(1f);
            while (dimmer.Setting > 0.2f) Game.Frame();
            Game.Right.Trigger(0f);
            Play.Drop(Game.Right);
            Game.Run(0.3f);
            Assert.True(beacon.Fed() > 0.03f);
            // Fed is still above 0.03, yet the beam is dark: at a fifth of power or less the light
            // stays off.
            Assert.False(beam.enabled);

            Play.Take(Game.Right, Play.Handle(dimmer.body).position);
            Game.Right.Trigger(1f);
            Game.Run(2f);
            Game.Right.Trigger(0f);
            Play.Drop(Game.Right);
            Game.Run(0.3f);
            Assert.True(beam.enabled);
            Play.Take(Game.Right, Play.Handle(beacon.body).position);
            Play.Click(Game.Right);
            Game.Run(0.3f);
            Assert.False(beacon.On);
            Assert.False(beam.enabled);
        }

        [Fact]
        public void MotionSensor_AMovingHandInItsConeTurnsItOnForTheHoldTime_WithLedAndBeep()
        {
            Play.NewLevel();
            var sensor = Play.SpawnAt<MotionSensor>("Motion Sensor", 0.5f);
            Game.Run(MotionSensor.HoldTime + 0.5f);
            Assert.False(sensor.SignalOut);
            // Beside the cone, a moving hand is not seen.
            var aside = sensor.frame.TransformPoint(new Vector3(0f, 0f, -0.5f));
            // The point 0.5 m back along the frame's z axis lies outside the cone.
            Game.Left.MoveTo(aside);
            Game.Run(0.1f);
            Game.Left.MoveTo(aside + Vector3.up * 0.3f, 0.3f);
            Game.Run(0.5f);
            Assert.False(sensor.SignalOut);

            var before = sensor.frame.TransformPoint(new Vector3(0f, 0f, 0.8f));
            Game.Left.MoveTo(before);
            Game.Run(MotionSensor.HoldTime + 0.5f);
            // A hand held still 0.8 m in front for longer than the hold time gives no signal, so
            // only movement counts.
            Assert.False(sensor.SignalOut);
            // Play.Mark notes where the log stands, so the beep check below sees only lines
            // written after it.
            int mark = Play.Mark;
            Game.Left.MoveTo(before + Vector3.up * 0.3f, 0.3f);
            Game.Run(0.5f);
            Assert.True(sensor.SignalOut);
            Assert.True(Play.Glowing(sensor));
            Assert.True(Play.Logged(mark, "beep"));
            Game.Run(MotionSensor.HoldTime);
            // After a further HoldTime the signal and the LED are off again.
            Assert.False(sensor.SignalOut);
            Assert.False(Play.Glowing(sensor));
        }
    
        /// <summary>
        /// The one joint on thing whose connected body is the magnet's, or null; SingleOrDefault
        /// throws if there are two.
        /// </summary>
        static ConfigurableJoint HeldBy(Rigidbody thing, PowerItem magnet) =>
            thing.GetComponents<ConfigurableJoint>().SingleOrDefault(j => j.connectedBody == magnet.body);

        [Fact]
        public void Electromagnet_PullsMetalInRange_HoldsItAtTheFace_AndLetsGoWithoutPower()
        {
            Play.NewLevel();
            var magnet = Play.SpawnAt<Electromagnet>("Electromagnet", 0f);
            var generator = Play.RunningGenerator(-2f);
            Play.PlugInto(Game.Right, magnet.plugs[0], generator.sockets[0]);
            // The magnet's face lies 0.103 m below its frame's origin, along the frame's y axis.
            var face = magnet.frame.TransformPoint(new Vector3(0f, -0.103f, 0f));
            var bar = Object.FindObjectsOfType<Rigidbody>().Single(b => b.name == "Steel Bar");
            var ball = Ball(face + Vector3.down * 0.6f + Vector3.right * 0.3f);
            bar.position = face + Vector3.down * 0.6f;
            Game.Run(0.2f);
            Assert.True(bar.velocity.y > 0.1f);
            // The bar 0.6 m under the face is moving up within 0.2 s, while the baseball 0.3 m to
            // its side has not moved at all.
            Assert.Equal(Vector3.zero, ball.velocity);

            bar.position = face + Vector3.down * 0.02f;
            Game.Run(0.1f);
            // At 2 cm from the face the bar is held by a joint to the magnet's body.
            Assert.NotNull(HeldBy(bar, magnet));

            // Losing power lets go of all.
            Play.Take(Game.Right, Play.Handle(generator.body).position);
            Play.Click(Game.Right);
            Play.Drop(Game.Right);
            Game.Run(0.1f);
            Assert.True(HeldBy(bar, magnet) == null);
        }

        [Fact]
        public void Electromagnet_PullsAnyBodyOnlyWhileMetalOnlyIsOff_AndItsTriggerLetsGo()
        {
            Play.NewLevel();
            var magnet = Play.SpawnAt<Electromagnet>("Electromagnet", 0f);
            var generator = Play.RunningGenerator(-2f);
            Play.PlugInto(Game.Right, magnet.plugs[0], generator.sockets[0]);
            var face = magnet.frame.TransformPoint(new Vector3(0f, -0.103f, 0f));
            var ball = Ball(face + Vector3.down * 0.01f);
            Game.Run(0.1f);
            // While pull only metal is at 1, a baseball 1 cm from the face is not held.
            Assert.Null(HeldBy(ball, magnet));
            Game.Set("ValneLio Electricity/Electricity/Settings/Magnets: pull only metal", 0f);
            try
            {
                Game.Run(0.1f);
                Assert.NotNull(HeldBy(ball, magnet));
                Play.Take(Game.Left, Play.Handle(magnet.body).position);
                Play.Click(Game.Left);
                Game.Run(0.1f);
                Assert.False(magnet.On);
                Assert.True(HeldBy(ball, magnet) == null);
            }
            finally { Game.Set("ValneLio Electricity/Electricity/Settings/Magnets: pull only metal", 1f); }
        }

        [Fact]
        public void SmallElectromagnet_IsOnWhileItsTriggerIsHeld()
        {
            Play.NewLevel();
            var magnet = Play.SpawnAt<Electromagnet>("Small Electromagnet", 0.5f);
            var generator = Play.RunningGenerator();
            Play.PlugInto(Game.Right, magnet.plugs[0], generator.sockets[0]);
            Play.Take(Game.Left, Play.Handle(magnet.body).position);
            var motor = Play.SpawnAt<Motor>("Motor", 1.5f);
            var face = magnet.frame.TransformPoint(new Vector3(0f, 0.07f, 0.1431f));

            // The trigger has a gap: 0.5 leaves the magnet off and 0.7 turns it on, while once it
            // is on, 0.4 keeps it on and 0.3 turns it off.
            Game.Left.Trigger(0.5f);
            Game.Run(0.1f);
            Assert.False(magnet.On);
            Game.Left.Trigger(0.7f);
            Game.Run(0.1f);
            Assert.True(magnet.On);
            // The motor is placed 1 cm out along the magnet's forward axis from the face point,
            // close enough to be held.
            motor.body.position = face + magnet.frame.forward * 0.01f;
            Game.Run(0.1f);
            Assert.NotNull(HeldBy(motor.body, magnet));
            Game.Left.Trigger(0.4f);
            Game.Run(0.1f);
            Assert.True(magnet.On);
            Game.Left.Trigger(0.3f);
            Game.Run(0.1f);
            Assert.False(magnet.On);
            // Switching off at 0.3 also lets go of the motor.
            Assert.True(HeldBy(motor.body, magnet) == null);
        }
    }
}
