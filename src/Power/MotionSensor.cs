using System;
using System.Collections.Generic;
using ValvaRel.Tools;
using UnityEngine;

namespace ValvaRel.Power
{
    /// <summary>
    /// The player's head and hands, and anything with a Rigidbody and real speed, inside a
    /// cone in front of the lens. It is a presence alarm, not a defence.
    /// </summary>
    public class MotionSensor : PowerItem
    {
        private const float Mass = 0.2f;

        // Where the lens looks from, model-local.
        private static readonly Vector3 Lens = new Vector3(0f, 0.012f, 0.03f);

        // Where the indicator sits, model-local.
        private static readonly Vector3 LedAt = new Vector3(0.022f, -0.033f, 0.0225f);

        private readonly Renderer    led;
        private readonly Material    ledOff;
        private readonly Material    ledOn;
        private readonly AudioSource sound;

        private float nextLook;
        private float lastSeen = -100f;
        private bool  seeing;

        // Where head and hands were at the last look, so their speed can be measured.
        private readonly Vector3[] were = new Vector3[3];
        private bool haveWere;

        // OverlapSphere returns an array, and this runs several times a second for the
        // whole session - the reusable one is the only allocation this needs.
        private static Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Collider> found;
        private readonly HashSet<IntPtr> looked = new HashSet<IntPtr>();

        // The knobs.
        public static float Range    = 5f;
        public static float HoldTime = 3f;
        private const float Cone     = 60f;      // degrees either side of the lens
        private const float Moving   = 0.3f;     // m/s, the least speed that counts
        private const float LookEvery = 0.2f;

        public MotionSensor(GameObject prop, Rigidbody body) : base("Motion Sensor", prop, body, Mass, 1f, false)
        {
            // One box for the whole sensor, and a handle round it.
            Collider box = Box(Vector3.zero, new Vector3(0.07f, 0.09f, 0.045f));
            shell.RecalculateMass();
            Handle(Vector3.zero, Vector3.up, Vector3.forward, 0.027f, 0.025f, box);
            HandlesDone();

            Material casing = ElectricAssets.PaletteMaterial(shell.template, -1);
            if (Model(frame, "sensor", casing) == null)
                MelonLoader.MelonLogger.Warning("Motion sensor model is missing (UserData/"
                                                + AssetFiles.Root + "/electric/sensor.mesh)");

            // The LED is dark when off and glows red when on.
            ledOff = ElectricAssets.PaletteMaterial(shell.template, -1);
            ledOn  = ElectricAssets.Glowing(ledOff, null, new Color(1f, 0.05f, 0.03f) * 3f);

            GameObject eye = Model(frame, "sensor_led", ledOff, LedAt);
            led = eye != null ? eye.GetComponent<Renderer>() : null;

            // One port, underneath.
            AddPort(new Vector3(0f, -0.045f, 0f), Vector3.down, true);

            sound = ElectricAssets.Source(body.gameObject, 0.3f, 6f);
        }

        /// <summary>
        /// The signal stays high for HoldTime seconds after the last sighting, so a short movement
        /// still gives a steady pulse.
        /// </summary>
        public override bool SignalOut => Time.time - lastSeen < HoldTime;

        public override void Tick(float dt)
        {
            if (Time.time >= nextLook)
            {
                // The real gap since the last look, not the cadence.
                float since = LookEvery + (Time.time - nextLook);
                nextLook = Time.time + LookEvery;
                // A look that finds nothing leaves lastSeen unchanged, so the hold runs out by
                // itself.
                if (Look(since)) lastSeen = Time.time;
            }

            bool showing = SignalOut;
            // The LED and beep change only on an edge, so the beep sounds once for each new
            // detection.
            if (showing == seeing) return;
            seeing = showing;
            if (led != null && ledOn != null) led.sharedMaterial = showing ? ledOn : ledOff;
            if (showing) ElectricAssets.Play(sound, "beep", 0.35f);
        }

        /// <summary>
        /// One look: the head or a hand that moved fast enough since the last look and is in
        /// view counts, and so does any moving body in range and in view.
        /// </summary>
        private bool Look(float since)
        {
            Vector3 eye = frame.TransformPoint(Lens);
            Vector3 ahead = frame.forward;

            Transform head = BoneLib.Player.Head;
            Vector3[] hands =
            {
                head != null                                ? head.position              : Vector3.zero,
                BoneLib.Player.LeftHand  != null            ? BoneLib.Player.LeftHand.transform.position : Vector3.zero,
                BoneLib.Player.RightHand != null            ? BoneLib.Player.RightHand.transform.position : Vector3.zero,
            };

            bool hand = false;
            if (haveWere)
                for (int i = 0; i < 3; i++)
                {
                    // A missing head or hand reads as zero and is skipped, now or at the last look,
                    // so it is never taken for a jump to or from the origin.
                    if (hands[i] == Vector3.zero || were[i] == Vector3.zero) continue;
                    float speed = (hands[i] - were[i]).magnitude / Mathf.Max(since, 0.01f);
                    // A head or hand held still must not keep the indicator on, so only
                    // the move counts.
                    if (speed < Moving) continue;
                    if (InView(eye, ahead, hands[i])) hand = true;
                }
            // Positions are stored even when they are missing; the first look only primes them,
            // because no earlier positions exist yet.
            for (int i = 0; i < 3; i++) were[i] = hands[i];
            haveWere = true;
            // A moving head or hand in view ends the look before the more costly physics query
            // runs.
            if (hand) return true;

            if (found == null) found = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Collider>(128);
            // Only the Default layer is searched, and triggers are ignored; at most 128 colliders
            // are examined per look.
            int count = Physics.OverlapSphereNonAlloc(eye, Range, found,
                                                      1 /* Default */,
                                                      QueryTriggerInteraction.Ignore);
            looked.Clear();
            for (int i = 0; i < count; i++)
            {
                Rigidbody rb = found[i] != null ? found[i].attachedRigidbody : null;
                // The sensor's own body and kinematic bodies never count, since a kinematic
                // velocity says nothing here.
                if (rb == null || rb == base.body || rb.isKinematic) continue;
                // A body with several colliders is tested once per look.
                if (!looked.Add(rb.Pointer)) continue;
                if (rb.velocity.magnitude < Moving) continue;
                if (InView(eye, ahead, rb.worldCenterOfMass)) return true;
            }
            return false;
        }

        private static bool InView(Vector3 eye, Vector3 ahead, Vector3 point)
        {
            Vector3 to = point - eye;
            float distance = to.magnitude;
            // Points closer than 5 cm, or at Range and beyond, are out of view.
            if (distance <= 0.05f || distance >= Range) return false;
            // The cone is a half-angle, so the whole field is 120 degrees.
            return Vector3.Angle(ahead, to) < Cone;
        }
    }
}
