using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;
using MelonLoader;
using ValvaRel.Guns;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ValvaRel.Power;

// For pulling metal to where it is wanted.
//
// The big one hangs under a trolley that is pushed along a line, and is
// switched on and off by the trigger. The small one is held in the hand
// and is switched on by the stick while it is pushed.
public class Electromagnet : PowerItem
{
    // whether it takes hold of metal only. If not, it works on whatever is
    // not fixed down.
    public static bool MetalOnly = true;

    // how much it pulls with, relative to its size.
    public static float Strength = 1f;

    /// <summary>
    /// Whether each body is metal, by native pointer, kept until ForgetLevel clears it for a new
    /// level.
    /// </summary>
    private static readonly Dictionary<nint, bool> metal = new();

    private readonly bool small;

    private readonly Vector3 face;
    private readonly Vector3 facing;
    private readonly float range;
    private readonly float faceRadius;
    private readonly float pull;
    private readonly float mostForce;
    private readonly float holdForce;

    private readonly Socket port;       // the big one's only
    private readonly HandHold hold;     // the small one
    private readonly AudioSource hum;
    private readonly AudioSource noises;

    /// <summary>
    /// One result buffer shared by every magnet; up to 128 colliders are seen per scan and any more
    /// are ignored.
    /// </summary>
    private static Il2CppReferenceArray<Collider> found;
    private readonly Dictionary<nint, ConfigurableJoint> stuck = new();
    /// <summary>
    /// Bodies already handled this scan, since one body may show several colliders.
    /// </summary>
    private readonly HashSet<nint> seen = new();

    private bool active;
    private float level;
    private bool skip;

    public bool On { get; private set; }

    public Electromagnet(GameObject prop, Rigidbody body, bool small)
        : base(small ? "Small Electromagnet" : "Electromagnet",
               prop, body,
               small ? 2.5f : 150f,
               small ? 1.3f : 1f,
               !small)
    {
        this.small = small;

        // both of them: colour follows the device's palette like the rest.
        var finish = ElectricAssets.PaletteMaterial(shell.template);

        if (small)
        {
            // a magnet held in the hand, built on its own origin under the
            // shell's parts. The face is the end the steel is on.
            var origin = new GameObject("ValneLioMagnetOrigin");
            origin.layer = layer;
            frame = origin.transform;
            frame.SetParent(shell.parts, false);

            var grip = Box(Vector3.zero, new Vector3(0.032f, 0.11f, 0.042f),
                           Quaternion.Euler(-14f, 0f, 0f));
            var cover = Capsule(new Vector3(0f, 0.07f, -0.01f), 0.03f, 0.15f, 2);
            // The face end; its front lies at z 0.15, which is where the face point below sits.
            Capsule(new Vector3(0f, 0.07f, 0.1f), 0.05f, 0.1f, 2);
            shell.RecalculateMass();

            // its own grip on the handle.
            bool gripMade = Handles.Fixed(body, frame, Vector3.zero,
                Quaternion.Euler(-14f, 0f, 0f) * Vector3.up, Vector3.forward,
                0.018f, 0.035f, new List<Collider> { grip, }, true) != null;

            // the cover, gripped along its whole side.
            Handles.Sliding(body, frame, new Vector3(0f, 0.07f, -0.02f),
                Vector3.forward, Vector3.up, 0.03f, 0.04f, new List<Collider> { cover });
            // Only a fixed handgrip means the ball grip can be hidden. Without
            // it, the hand hold below does the work.
            if (gripMade) shell.HideBallGrip();

            // the body straight into the device's own mesh.
            if (Model(frame, "magnet_small", finish) == null)
                MelonLogger.Warning("Small electromagnet model is missing (UserData/" + AssetFiles.Root + "/electric/magnet_small.mesh)");

            // The hand hold is only made when the fixed grip failed, and then it is also the only
            // one ticked.
            if (!gripMade)
            {
                hold = new HandHold(body, frame, Vector3.zero,
                    colliders,
                    () => 1f,
                    () => -ToolGunManager.Pitch);
            }

            // where the device plugs in to take power.
            AskForPlug(new Vector3(0, -0.068f, -0.013f), Vector3.down);

            face = new Vector3(0f, 0.07f, 0.1431f);
            facing = Vector3.forward;
            range = 0.9f;
            faceRadius = 0.045f;
            pull = 35f;
            mostForce = 350f;
            holdForce = 1500f;
        }
        else
        {
            // the big one's round steel, four boxes turned about its middle.
            for (int i = 0; i < 4; i++)
                Box(Vector3.zero, new Vector3(0.6f, 0.2f, 0.25f),
                    Quaternion.Euler(0f, i * 45f, 0f));

            Box(new Vector3(0f, 0.165f, 0f), new Vector3(0.13f, 0.13f, 0.17f));
            var trolley = Capsule(new Vector3(0f, 0.2f, 0f), 0.045f, 0.14f, 0);

            // it slides along its own X, so the trolley is grabbed and
            // pushed along that line.
            Handles.Sliding(body, frame,
                new Vector3(0f, 0.2f, 0f), Vector3.right, Vector3.up,
                0.045f, 0.04f, new List<Collider> { trolley });

            // the control pendant.
            Box(new Vector3(0.17f, 0.132f, 0f), new Vector3(0.12f, 0.06f, 0.09f));

            shell.RecalculateMass();
            // the whole crane from one mesh, drawn once: the steel of it and
            // the box its control rests in.
            if (Model(frame, "magnet_large", finish) == null)
                MelonLogger.Warning("Electromagnet model is missing (UserData/" + AssetFiles.Root + "/electric/magnet_large.mesh)");

            // its power point is on the pendant, and its cord comes out of that.
            port = AddPort(new Vector3(0.17f, 0.132f, 0.045f), Vector3.forward);
            AskForPlug(new Vector3(0.252f, 0.132f, 0f), Vector3.right);

            // heavy things swing it about, so it is given more solver
            // iterations to keep it steady.
            body.solverIterations = Mathf.Max(body.solverIterations, 20);

            // it pulls down out of its underside, and starts switched on.
            face = new Vector3(0f, -0.103f, 0f);
            facing = Vector3.down;
            range = 2f;
            faceRadius = 0.28f;
            pull = 60f;
            mostForce = 9000f;
            holdForce = 40000f;
            // The big one starts on; the small one is off until its stick is pushed.
            On = true;
        }

        // where they run sound out of themselves, so the machine is heard
        // as well as seen.
        hum = ElectricAssets.Source(body.gameObject, 0.6f, small ? 10f : 20f);
        hum.clip = ElectricAssets.Clip("magnet_hum");
        hum.loop = true;
        hum.volume = 0f;
        noises = ElectricAssets.Source(body.gameObject, 0.6f, 12f);
    }

    public override void Tick(float dt)
    {
        if (small)
        {
            hold?.Tick(dt, true);
            // the stick switches it on, with a little give either way so it
            // does not flicker.
            var hand = HoldingHand();
            float push = hand != null && hand.Controller != null ? hand.Controller._primaryAxis : 0f;
            // It turns on past 0.6 and only turns off below 0.35, so a stick resting between stays
            // as it was.
            On = push > (On ? 0.35f : 0.6f);
        }
        else
        {
            var hand = HoldingHand();
            if (TriggerPulled(hand))
            {
                On = !On;
                ElectricAssets.Play(noises, "switch", 0.7f);
            }
        }

        // the colour, from a button on either kind.
        if (ButtonPressed(HoldingHand())) NextColour();

        // With no port, as on the small one, only Allowed decides. Power is scaled by the global
        // Strength.
        level = On && PowerItem.Allowed(port) ? Fed(0) * Strength : 0f;

        // Below 0.02 counts as off, and dropping to off lets go of everything held.
        var run = level > 0.02f;
        if (run != active)
        {
            active = run;
            // Held things are let go before the clonk, on the same tick that power is lost.
            if (!run) Drop();
            // a contactor closes and opens with a clonk either time.
            ElectricAssets.Play(noises, run ? "plug_in" : "plug_out",
                0.7f, small ? 0.7f : 0.45f);
        }

        // the hum runs while it is on, as loud as the power it gets.
        if (hum.clip != null)
        {
            if (active && !hum.isPlaying) hum.Play();
            else if (!active && hum.isPlaying) hum.Stop();

            hum.volume = active ? Mathf.Clamp01(level) * 0.45f : 0f;
        }
    }

    public override void FixedTick(float dt)
    {
        if (!active) return;

        // it runs at half rate, with twice the step to keep the total the
        // same.
        skip = !skip;
        // Every other physics step does nothing; the step is doubled on the rest, so the impulse
        // over time stays the same.
        if (skip) return;
        dt *= 2f;

        List<nint> gone = null;
        // Joints that broke or were destroyed are dropped from the list so that body can be stuck
        // again.
        foreach (var kv in stuck)
            if (kv.Value == null) (gone ??= new()).Add(kv.Key);
        if (gone != null) foreach (var key in gone) stuck.Remove(key);

        var at = frame.TransformPoint(face);
        var dir = frame.TransformDirection(facing);

        if (found == null) found = new Il2CppReferenceArray<Collider>(128);
        // The sphere sits 0.45 of the range out along the face direction with a 0.6 range radius,
        // so for the big one, range 2, it centres 0.9 ahead with radius 1.2, reaching a little
        // behind the face.
        int count = Physics.OverlapSphereNonAlloc(at + dir * (range * 0.45f),
            range * 0.6f, found, -1, QueryTriggerInteraction.Ignore);

        seen.Clear();
        for (int i = 0; i < count; i++)
        {
            var col = found[i];
            var rigid = col != null ? col.attachedRigidbody : null;
            // Kinematic bodies cannot be moved by force, and the magnet's own body is never a
            // target.
            if (rigid == null || rigid == body || rigid.isKinematic) continue;
            // Each body is handled once per scan, and a body already stuck is not pulled again.
            if (!seen.Add(rigid.Pointer) || stuck.ContainsKey(rigid.Pointer)) continue;
            if (Own(rigid)) continue;

            // something belonging to a rig is not for carrying about:
            // it would fall out of the rig's own joints.
            if (rigid.GetComponentInParent<RigManager>() != null) continue;

            // only what is magnetic is taken, unless metal-only is off.
            if (MetalOnly && !IsMetal(rigid)) continue;

            var nearest = col.ClosestPoint(at);
            var from = at - nearest;
            // Depth is how far the nearest point lies behind the face plane; anything more than 3
            // cm behind is ignored.
            float depth = -Vector3.Dot(from, dir);
            if (depth < -0.03f) continue;

            float distance = from.magnitude;
            if (distance > range) continue;

            // how near, off the centre line of its own face: a thing close
            // on the line is what the end of the steel reaches.
            float off = Vector3.ProjectOnPlane(nearest - at, dir).magnitude;

            // Within 2.5 cm of the face plane and inside the face radius plus 4 cm, it is held by
            // a joint instead of pulled.
            if (depth < 0.025f && off < faceRadius + 0.04f)
            {
                Stick(rigid);
            }
            else
            {
                // Weakness runs from 1 at the face to 0 at full range and is squared: halfway
                // gives a quarter of the pull.
                float weakness = 1f - distance / range;
                // farther things are pulled more weakly, and nothing harder
                // than the most it can.
                float force = Mathf.Min(rigid.mass * pull * weakness * weakness * level,
                                        mostForce * level);
                var pullDir = (at - rigid.worldCenterOfMass).normalized;

                // Impulse times dt, so the force acts as a steady push over the step.
                rigid.AddForce(pullDir * force * dt, ForceMode.Impulse);

                // the same force goes back into the magnet, the other way.
                body.AddForceAtPosition(-pullDir * force * dt, at, ForceMode.Impulse);
            }
        }
    }

    private void Stick(Rigidbody thing)
    {
        var joint = thing.gameObject.AddComponent<ConfigurableJoint>();
        joint.connectedBody = body;

        joint.xMotion = ConfigurableJointMotion.Locked;
        joint.yMotion = ConfigurableJointMotion.Locked;
        joint.zMotion = ConfigurableJointMotion.Locked;
        joint.angularXMotion = ConfigurableJointMotion.Locked;
        joint.angularYMotion = ConfigurableJointMotion.Locked;
        joint.angularZMotion = ConfigurableJointMotion.Locked;
        // No collision between the held thing and the magnet, so they do not push each other
        // apart.
        joint.enableCollision = false;

        // how strong the hold is, and how easily it lets go:
        // pulling a thing off again takes about this much.
        joint.breakForce = holdForce * Mathf.Max(level, 0.1f);
        joint.breakTorque = holdForce * 0.3f * Mathf.Max(level, 0.1f);
        ValvaRel.Tools.JointFirm.Add(joint);

        // Keyed by the held body so it is skipped in the next scans.
        stuck[thing.Pointer] = joint;
        ElectricAssets.Play(noises, "plug_in", 0.5f, small ? 0.6f : 0.4f);
    }

    private void Drop()
    {
        foreach (var joint in stuck.Values)
            if (joint != null) Object.Destroy(joint);
        stuck.Clear();
    }

    // whether a body is one of the plugs of these things. Their own
    // bodies are not for carrying about.
    private static bool Own(Rigidbody thing)
    {
        foreach (var p in PowerManager.Items)
            foreach (var plug in p.plugs)
                if (plug.body == thing) return true;
        return false;
    }

    // Whether a body is made of metal, so the magnet lifts it.
    //
    // The devices here are known by their kind. Anything else is read off
    // the names of the surfaces on its impact properties first, and then
    // off the physics materials of its colliders.
    private static bool IsMetal(Rigidbody thing)
    {
        // Cached either way, including false, so each body is worked out once per level.
        if (metal.TryGetValue(thing.Pointer, out bool known)) return known;

        // the devices are known where they are kept.
        bool yes = false;
        foreach (var other in PowerManager.Items)
            if (other.body == thing)
            {
                // Among the devices, only these kinds count as metal.
                yes = other is Generator || other is Motor || other is Electromagnet || other is WarningLight;
                metal[thing.Pointer] = yes;
                return yes;
            }

        try
        {
            foreach (var props in thing.GetComponentsInChildren<ImpactProperties>())
            {
                if (props == null) continue;
                var data = props.surfaceData;
                // The cached surface is used when the assigned one is empty.
                if (data == null) data = props._cachedSurfaceData;
                string name = data != null ? data.name : "";
                if (data != null && data.physicMaterial != null)
                    name += " " + data.physicMaterial.name;
                if (Metallic(name)) { yes = true; break; }
            }

            // a part can carry no surface at all while still being metal.
            // The physics material it collides with is then what it is
            // made of.
            if (!yes)
                foreach (var col in thing.GetComponentsInChildren<Collider>())
                    if (col != null && col.sharedMaterial != null
                        && Metallic(col.sharedMaterial.name)) { yes = true; break; }
        }
        catch { }

        metal[thing.Pointer] = yes;
        return yes;
    }

    // whether a name is a metal, as the surfaces and their physics
    // materials are named.
    private static bool Metallic(string name)
    {
        name = (name ?? "").ToLowerInvariant();
        // Substring match, lower-case, so "Aluminium" and "SteelBeam" both match.
        foreach (var word in new[] { "metal", "steel", "iron", "alumin", "chrome", "copper", "brass" })
            if (name.Contains(word)) return true;
        return false;
    }

    public static void ForgetLevel() => metal.Clear();

    public override void Destroy()
    {
        // Held things are let go before the base tears the device down.
        Drop();
        hold?.Let();
        base.Destroy();
    }
}
