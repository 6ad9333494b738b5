using BoneLib;
using BoneLib.BoneMenu;
using Il2CppSLZ.Marrow;
using MelonLoader;
using UnityEngine;

namespace ValvaRel.Power
{
    /// <summary>
    /// A warning light: a dome that turns.
    ///
    /// It has its own on and off, switched by the trigger of the hand holding it, and it
    /// only lights when that is on and power reaches it.
    /// </summary>
    public class WarningLight : PowerItem
    {
        /// <summary>Intensity of the beams at full power.</summary>
        public static float Brightness = 5f;

        /// <summary>Whether the alarm plays while the lamp turns.</summary>
        public static bool Alarm = true;

        /// <summary>The alarm's volume, from 0 to 1.</summary>
        public static float AlarmVolume = 0.5f;

        private const float Mass = 0.6f;

        /// <summary>Turns per second at full power.</summary>
        private const float Speed = 2.2f;

        static readonly Vector3 LampAt = new Vector3(0f, 0.085f, 0f);
        static readonly Color Amber = new Color(1f, 0.55f, 0.08f);

        /// <summary>
        /// Two spot lights facing opposite ways on the turner, so they turn as a unit.
        /// </summary>
        readonly Light[] beams = new Light[2];
        readonly AudioSource alarm;
        readonly AudioSource whir;
        readonly Socket port;
        readonly Transform turner;
        readonly Light glow;
        readonly Renderer dome;
        readonly Material domeOff;
        readonly Material domeOn;
        readonly AudioSource sound;

        float angle;
        float bright;
        bool shownOn;

        /// <summary>
        /// Starts on, so a fed light turns as soon as power arrives with no trigger pull needed.
        /// </summary>
        public bool On { get; private set; } = true;

        public WarningLight(GameObject prop, Rigidbody body) : base("Warning Light", prop, body, Mass)
        {
            Collider foot = Box(new Vector3(0f, 0.020f, 0f),
                new Vector3(0.112f, 0.040f, 0.112f));
            Collider nose = Capsule(new Vector3(0f, 0.0975f, 0f), 0.045f, 0.115f);
            // Mass is recalculated after both colliders exist so it covers the base and the nose.
            shell.RecalculateMass();
            Handle(new Vector3(0f, 0.080f, 0f), Vector3.up, Vector3.forward, 0.045f, 0.02f, nose);
            Handle(new Vector3(0f, 0.022f, 0f), Vector3.up, Vector3.forward, 0.050f, 0.004f, foot);
            HandlesDone();

            // The lens is the glowing dome, drawn on its own.
            var paint = ElectricAssets.PaletteMaterial(shell.template, -1);
            if (Model(frame, "beacon", paint) == null)
                MelonLogger.Warning($"Warning light model is missing (UserData/{AssetFiles.Root}/electric/beacon.mesh)");

            domeOff = ElectricAssets.PaletteMaterial(shell.template, -1);
            domeOn = ElectricAssets.Glowing(domeOff, null, Amber);
            GameObject domeObject = Model(frame, "beacon_dome", domeOff);
            dome = domeObject != null ? domeObject.GetComponent<Renderer>() : null;

            // The port is kept because it alone decides whether power may reach the lamp.
            port = AddPort(new Vector3(0f, 0.026f, 0.048f), Vector3.forward, false);
            AskForPlug(new Vector3(0f, 0.020f, -0.057f), -Vector3.forward);

            var turnerObj = new GameObject("ValneLioBeaconTurner");
            turnerObj.layer = layer;
            turnerObj.transform.SetParent(frame, false);
            turnerObj.transform.localPosition = LampAt;
            turner = turnerObj.transform;

            // Beam 0 faces +X and beam 1 faces -X, opposite each other on the turner.
            for (int b = 0; b < 2; b++)
            {
                var beamObject = new GameObject("ValneLioBeaconBeam") { layer = layer };
                beamObject.transform.SetParent(turner, false);
                beamObject.transform.localRotation = Quaternion.LookRotation(b == 0 ? Vector3.right : Vector3.left);
                Light beam = beamObject.AddComponent<Light>();
                beam.type = LightType.Spot;
                beam.spotAngle = 38f;
                beam.range = 12f;
                beam.color = Amber;
                beam.shadows = LightShadows.None;
                beam.enabled = false;
                beams[b] = beam;
            }

            var glowObj = new GameObject("ValneLioBeaconGlow");
            glowObj.layer = layer;
            glowObj.transform.SetParent(turner, false);
            glow = glowObj.AddComponent<Light>();
            glow.type = LightType.Point;
            glow.range = 1.5f;
            glow.color = Amber;
            glow.shadows = LightShadows.None;
            glow.enabled = false;

            sound = ElectricAssets.Source(body.gameObject, 0.3f, 8f);

            // Both loops hang on the turner; the alarm carries to 20 m, the whir only to 4 m.
            alarm = Loop(turnerObj, "beacon_alarm", 0.6f, 20f);
            whir = Loop(turnerObj, "beacon_whir", 0.2f, 4f);
        }

        static AudioSource Loop(GameObject on, string clip, float near, float far)
        {
            AudioSource source = ElectricAssets.Source(on, near, far);
            source.clip = ElectricAssets.Clip(clip);
            source.loop = true;
            // Loops start silent and are started by Sound only once their level passes 0.005.
            source.volume = 0f;
            return source;
        }

        /// <summary>Run a prepared loop at a level, and stop it at silence.</summary>
        static void Sound(AudioSource source, float volume, float pitch)
        {
            if (source == null || source.clip == null) return;

            // Below 0.005 the source is stopped rather than left playing at a near-zero volume.
            bool ringing = volume > 0.005f;
            if (ringing && !source.isPlaying) source.Play();
            else if (!ringing && source.isPlaying) source.Stop();

            source.volume = volume;
            source.pitch = pitch;
        }

        public override void Tick(float dt)
        {
            Hand holder = HoldingHand();

            if (TriggerPulled(holder))
            {
                On = !On;
                ElectricAssets.Play(sound, "switch", 0.6f);
            }

            if (ButtonPressed(holder))
                NextColour();

            // Feed at or under 0.2 counts as none, so weak power leaves the lamp dark instead of
            // dim.
            float next = On && Allowed(port) ? Fed(0) : 0f;
            // The level moves at most dt/0.2 per tick, a full fade taking 0.2 s; at 60 fps that is
            // about 0.083 per tick.
            bright = Mathf.MoveTowards(bright, next > 0.2f ? next : 0f, dt / 0.2f);

            bool lit = bright > 0.01f;
            foreach (Light beam in beams)
            {
                beam.enabled = lit;
                beam.intensity = Brightness * bright;
            }
            glow.enabled = lit;
            glow.intensity = 0.6f * bright;

            Sound(whir, lit ? 0.35f * bright : 0f, 0.6f + 0.4f * bright);
            // The alarm is silent up to level 0.3 and full at 1; at 0.65 it plays at half of
            // AlarmVolume.
            Sound(alarm, lit && Alarm ? Mathf.Clamp01(AlarmVolume) * Mathf.Clamp01((bright - 0.3f) / 0.7f) : 0f, 1f);

            if (!lit)
            {
                // The material is only written on a change, so a dark lamp does not reassign it
                // every tick.
                if (shownOn && dome != null)
                    dome.sharedMaterial = domeOff;
                shownOn = false;
                return;
            }

            // At full level this turns 2.2 × 360 = 792 degrees a second; the modulo keeps angle
            // within 0 to 360.
            angle = (angle + Speed * 360f * bright * dt) % 360f;
            turner.localRotation = Quaternion.Euler(0f, angle, 0f);

            // Swap to the lit dome at the same lamp level that starts the beams,
            // so the two turn on together.
            if (dome == null || domeOn == null)
                return;

            if (!shownOn)
            {
                dome.sharedMaterial = domeOn;
                shownOn = true;
            }

            // Bright where the lens is pointed at you: the beam's angle to your direction.
            Transform head = Player.Head;
            float facing = 0.5f;
            if (head != null)
            {
                // Flattened onto the lamp's base plane, so head height does not change the facing.
                Vector3 toward = Vector3.ProjectOnPlane(head.position - turner.position, frame.up).normalized;
                // Abs makes both opposing beams count, so the lens swells twice per turn.
                facing = Mathf.Abs(Vector3.Dot(turner.right, toward));
            }

            // Facing to the 6th power gives a short flash: at facing 1 the swell is 1.95, at 0.5
            // only about 0.38.
            float swell = 0.35f + 1.6f * Mathf.Pow(facing, 6f);
            if (domeOn.HasProperty("_EmissionColor"))
                domeOn.SetColor("_EmissionColor", Amber * (swell * bright));
        }
    }
}
