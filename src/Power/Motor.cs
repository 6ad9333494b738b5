using System;
using System.Collections.Generic;
using BoneLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;
using MelonLoader;
using ValvaRel.Tools;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ValvaRel.Power
{
    /// <summary>
    /// Turns what plugs into it.
    ///
    /// The flange is a body of its own, hung on the motor's body by a joint that lets it
    /// turn about its face's axis only. Power goes through that joint's drive and nothing
    /// else, and the button pins what sits against the flange face to the flange.
    /// </summary>
    public class Motor : PowerItem
    {
        private const float Mass        = 1.2f;
        private const float FlangeMass  = 0.25f;
        private const float SpinUp      = 2.5f;            // seconds from stop to top speed
        public static float TopSpeed = 600f;               // rpm
        public static float Torque   = 8f;                 // N*m the drive may put in
        private const float FlangeFace  = 0.0112f;         // what faces the blade, local +z
        private static readonly Vector3 FlangeAt = new Vector3(0f, 0f, 0.052f);  // where the flange sits, local

        private readonly Socket      port;
        private readonly GameObject  flangeObject;
        private readonly Rigidbody   flange;
        private readonly ConfigurableJoint spindle;
        private readonly AudioSource hum;
        private readonly AudioSource noises;
        private readonly List<ConfigurableJoint> held = new List<ConfigurableJoint>();

        // Left alone it spins - the whole point is that it runs.
        public bool On { get; private set; } = true;
        private float speed;

        private static Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Collider> found;

        public Motor(GameObject prop, Rigidbody body) : base("Motor", prop, body, Mass, 1f, false)
        {
            Collider box = Capsule(new Vector3(0f, 0f, -0.003f), 0.035f, 0.09f, 2);
            Box(new Vector3(0f, -0.038f, -0.003f), new Vector3(0.075f, 0.012f, 0.065f));
            shell.RecalculateMass();
            Handle(new Vector3(0f, 0f, -0.008f), Vector3.forward, Vector3.up, 0.035f, 0.018f, box);
            HandlesDone();

            Material paint = ElectricAssets.PaletteMaterial(shell.template, -1);
            if (Model(frame, "motor", paint) == null)
                MelonLogger.Warning("Motor model is missing (UserData/"
                                    + AssetFiles.Root + "/electric/motor.mesh)");

            port = AddPort(new Vector3(0.016f, 0.012f, -0.044f), Vector3.back);
            AskForPlug(new Vector3(0f, -0.016f, -0.057f), Vector3.back);

            // Its own object rather than a child of the frame: the joint needs a body of
            // its own to turn.
            flangeObject = new GameObject("ValneLioMotorFlange");
            flangeObject.layer = layer;
            Vector3 spindleAt = frame.TransformPoint(FlangeAt);
            // The flange takes the frame's pose at the moment of spawn; after that it is placed
            // only by the joint.
            flangeObject.transform.SetPositionAndRotation(spindleAt, frame.rotation);
            Mesh discMesh = ElectricAssets.Mesh("motor_flange");
            if (discMesh != null)
                PropShell.MakeMesh(flangeObject.transform, Vector3.zero, discMesh, paint, layer);

            // A thin convex disc for the flange's shape, kept clear of the motor's own
            // colliders.
            MeshCollider plate = flangeObject.AddComponent<MeshCollider>();
            plate.sharedMesh = Disc(0.032f, -0.004f, FlangeFace);
            plate.convex = true;
            // Without this, the flange disc would collide with the motor housing it is jointed to.
            foreach (Collider own in colliders)
                if (own != null) Physics.IgnoreCollision(plate, own, true);

            flange = flangeObject.AddComponent<Rigidbody>();
            flange.mass = FlangeMass;
            flange.maxAngularVelocity = 150f;
            flange.solverIterations = 20;
            flange.interpolation = RigidbodyInterpolation.Interpolate;
            // The flange starts with the body's velocity, so a motor spawned while moving does not
            // jerk the joint.
            flange.velocity = body.velocity;

            spindle = flangeObject.AddComponent<ConfigurableJoint>();
            spindle.connectedBody = body;
            spindle.autoConfigureConnectedAnchor = false;
            spindle.anchor = Vector3.zero;
            // The connected anchor is set by hand in the body's local space, because automatic
            // configuration is turned off.
            spindle.connectedAnchor = body.transform.InverseTransformPoint(spindleAt);
            spindle.axis = Vector3.forward;          // the flange faces this way
            spindle.secondaryAxis = Vector3.up;      // keeps it from rolling around the face
            spindle.xMotion = spindle.yMotion = spindle.zMotion = ConfigurableJointMotion.Locked;
            // Only the angular X motion, around the joint axis (+z), is free, so the drive turns
            // the flange about its face.
            spindle.angularXMotion = ConfigurableJointMotion.Free;
            spindle.angularYMotion = ConfigurableJointMotion.Locked;
            spindle.angularZMotion = ConfigurableJointMotion.Locked;
            spindle.enableCollision = false;

            // Projection keeps the joint from drifting apart under load.
            spindle.projectionMode     = JointProjectionMode.PositionAndRotation;
            spindle.projectionDistance = 0.002f;
            spindle.projectionAngle    = 1f;

            Drive();

            // The run sound sits on the flange, the switch sounds on the body.
            hum = ElectricAssets.Source(flangeObject, 0.5f, 15f);
            hum.clip = ElectricAssets.Clip("motor_run");
            hum.loop = true; hum.volume = 0f;
            noises = ElectricAssets.Source(body.gameObject, 0.4f, 8f);
        }

        /// <summary>A disc with flat faces at back and front along z, for the flange's
        /// collider.</summary>
        private static Mesh Disc(float radius, float back, float front, int sides = 24)
        {
            Vector3[] ring = new Vector3[sides * 2];
            for (int i = 0; i < sides; i++)
            {
                float a = i * Mathf.PI * 2f / sides;
                ring[i]         = new Vector3(Mathf.Cos(a) * radius, Mathf.Sin(a) * radius, back);
                ring[i + sides] = new Vector3(Mathf.Cos(a) * radius, Mathf.Sin(a) * radius, front);
            }

            List<int> triangles = new List<int>();
            for (int i = 1; i < sides - 1; i++)
            {
                triangles.AddRange(new[] { 0, i + 1, i });            // back, facing -z
                triangles.AddRange(new[] { sides, sides + i, sides + i + 1 });
            }
            for (int i = 0; i < sides; i++)
            {
                int j = (i + 1) % sides;
                triangles.AddRange(new[] { i, j, sides + i, j, sides + j, sides + i });
            }

            Mesh mesh = new Mesh { name = "ValneLioMotorFlangeShape",
                                   vertices = ring, triangles = triangles.ToArray() };
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>Alive only while the flange is there too.</summary>
        public override bool IsAlive => base.IsAlive && flange != null;

        private void Drive()
        {
            JointDrive drive = default;
            drive.positionSpring  = 0f;
            // The damper is what holds the flange to the target speed, capped at Torque.
            drive.positionDamper  = Torque * 2f;
            drive.maximumForce    = Torque;
            spindle.angularXDrive = drive;
        }

        public override void Tick(float dt)
        {
            Hand hand = HoldingHand();
            if (TriggerPulled(hand)) { On = !On; ElectricAssets.Play(noises, "switch",
                                                                     0.6f); }
            if (ButtonPressed(hand)) Grab();

            // Drop joints whose bodies are gone.
            for (int i = held.Count - 1; i >= 0; i--)
                if (held[i] == null) held.RemoveAt(i);

            // How fast the flange turns relative to the body, as a share of top speed.
            float spinning = flange != null ? Mathf.Abs(Vector3.Dot(flange.angularVelocity
                                                                    - body.angularVelocity,
                                                                    frame.forward)) : 0f;
            // Converts rpm to rad/s: 600 rpm is 600 * pi / 30, about 62.8 rad/s.
            float top = TopSpeed * Mathf.PI / 30f;
            // A TopSpeed of zero gives a share of zero instead of dividing by zero.
            float turn = top > 0f ? Mathf.Clamp01(spinning / top) : 0f;

            // The run sound plays while it turns, and climbs in pitch and volume with speed.
            if (hum.clip != null)
            {
                // Start and stop share the 0.02 threshold, so the hum plays whenever the flange
                // turns faster than about 2% of top speed.
                if (turn > 0.02f && !hum.isPlaying) hum.Play();
                else if (turn <= 0.02f && hum.isPlaying) hum.Stop();
                hum.pitch = 0.35f + turn * 0.9f;
                hum.volume = Mathf.Clamp01(turn * 1.4f) * 0.55f;
            }
        }

        public override void FixedTick(float dt)
        {
            if (flange == null) return;

            // Speed is scaled by the power fed, so half power gives half of TopSpeed.
            float wanted = On && PowerItem.Allowed(port) ? Fed(0) * TopSpeed * Mathf.PI / 30f : 0f;
            // The step is top speed over SpinUp per second, so a full ramp takes SpinUp, 2.5 s.
            speed = Mathf.MoveTowards(speed, wanted, TopSpeed * Mathf.PI / 30f * dt / SpinUp);
            // The target is on the joint's X, which is the flange's turning axis.
            spindle.targetAngularVelocity = new Vector3(speed, 0f, 0f);

            // Live sliders: a moved Torque is felt at once, not at the next spawn.
            if (spindle.angularXDrive.maximumForce != Torque) Drive();

            // A sleeping flange answers no drive, so it is kept awake while turning.
            if (speed > 0.01f && flange.IsSleeping()) flange.WakeUp();
        }

        /// <summary>
        /// Pins what sits against the flange face to the flange, up to four bodies, leaving
        /// out the player's rig. Pressed again, it lets go of them all.
        /// </summary>
        private void Grab()
        {
            // A press with anything held releases everything instead of adding more.
            if (held.Count > 0)
            {
                foreach (ConfigurableJoint h in held) if (h != null) Object.Destroy(h);
                held.Clear();
                ElectricAssets.Play(noises, "plug_out", 0.6f);
                return;
            }

            if (found == null) found = new Il2CppReferenceArray<Collider>(32);
            Transform disc = flangeObject.transform;
            // The box sits just in front of the flange face, 8 cm square and 3.6 cm deep, centred
            // 2.32 cm out along local z.
            int count = Physics.OverlapBoxNonAlloc(disc.TransformPoint(new Vector3(0f, 0f, 0.0232f)),
                                                   new Vector3(0.04f, 0.04f, 0.018f), found,
                                                   disc.rotation, ~0, QueryTriggerInteraction.Ignore);

            HashSet<IntPtr> seen = new HashSet<IntPtr>();
            // The count is also capped by the array length, since the non-alloc query fills at
            // most 32.
            for (int i = 0; i < count && i < found.Length; i++)
            {
                Rigidbody rb = found[i] != null ? found[i].attachedRigidbody : null;
                // The motor, its flange and kinematic bodies are never pinned.
                if (rb == null || rb == flange || rb == body || rb.isKinematic) continue;
                if (!seen.Add(rb.Pointer)) continue;

                // Anything belonging to the player rig is left out, so the motor never grips the
                // player.
                if (rb.GetComponentInParent<RigManager>() != null) continue;

                // Locked in every direction to the flange, so it turns with it.
                ConfigurableJoint h = rb.gameObject.AddComponent<ConfigurableJoint>();
                h.connectedBody = flange;
                h.xMotion = h.yMotion = h.zMotion = ConfigurableJointMotion.Locked;
                h.angularXMotion = h.angularYMotion = h.angularZMotion = ConfigurableJointMotion.Locked;
                h.enableCollision = false;
                ValvaRel.Tools.JointFirm.Add(h, true);

                held.Add(h);
                // At most four bodies are pinned per press.
                if (held.Count >= 4) break;
            }

            ElectricAssets.Play(noises, held.Count > 0 ? "plug_in" : "switch", 0.6f);
        }

        public override void Destroy()
        {
            foreach (ConfigurableJoint h in held) if (h != null) Object.Destroy(h);
            held.Clear();
            // The flange is a separate object, not a child of the frame, so it has to be destroyed
            // explicitly along with the joints.
            if (flangeObject != null) Object.Destroy(flangeObject);
            base.Destroy();
        }
    }
}
