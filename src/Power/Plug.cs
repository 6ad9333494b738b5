using System.Collections.Generic;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Data;
using Il2CppSLZ.Marrow.Warehouse;
using MelonLoader;
using ValvaRel.Devices;
using ValvaRel.Props;
using UnityEngine;

namespace ValvaRel.Power
{
    // what a plug's body is made of. the two kinds are the same sort of thing (a metal pin
    // held by a flared sleeve you hold) at different scales, so the body and everything that
    // runs it is one class, with this as the dimensions: the power plug is hand-size and
    // mains-equipment-looking, the signal connector rides about a quarter of that.
    public class PlugShape
    {
        public SocketKind kind;
        public string mesh;              // which of the pack's bits it is, "world"-relative
        public bool tinted;              // taken in a colour the player picks (connectors are colour-coded)
        public float mass;
        public float gripScale;
        public Vector3 gripAt;            // grip centre in the part's space (z toward the free end)
        public float pinReach;            // how far a free plug's pin reaches past the shell
        public Vector3 tail;              // restored tether anchor in the part's space (cord hangs behind
        public Vector3 tailOut;           // ...and carries away this way); -z is "behind" now the nose is +z
        public float reach;               // seating range
        public float aim;                 // how straight the socket must be faced to take notice
        public float cordThickness;
        public float gripRadius, gripHalf;
        public (Vector3 centre, Vector3 size)[] boxes;

        // the mains plug: gripped by its sleeve, with the pin coming out of one end.
        public static readonly PlugShape Power = new PlugShape
        {
            kind = SocketKind.Power, mesh = "plug", mass = 0.3f, gripScale = 1.3f,
            gripAt = new Vector3(0f, -0.006f, -0.064f), pinReach = 0.0146f,
            tail = new Vector3(0f, -0.0152f, -0.0745f), tailOut = new Vector3(0f, -0.31f, -0.95f),
            reach = 0.11f, aim = 70f, cordThickness = 0.0045f,
            gripRadius = 0.0125f, gripHalf = 0.016f,
            boxes = new[]
            {
                (new Vector3(0, 0,     -0.011f), new Vector3(0.044f, 0.044f, 0.022f)),  // sleeve
                (new Vector3(0, -0.006f, -0.05f), new Vector3(0.026f, 0.024f, 0.05f)),  // pins
            },
        };

        // the signal connector: tinted the channel's colour (the player picks it by pressing
        // the button while holding the plug).
        public static readonly PlugShape Signal = new PlugShape
        {
            kind = SocketKind.Signal, mesh = "connector", tinted = true, mass = 0.08f, gripScale = 1f,
            gripAt = new Vector3(0f, 0f, -0.038f), pinReach = 0.0128f,
            tail = new Vector3(0f, 0f, -0.039f), tailOut = Vector3.back,
            reach = 0.08f, aim = 70f,
            cordThickness = 0.0028f, gripRadius = 0.0088f, gripHalf = 0.011f,
            boxes = new[] { (new Vector3(0, 0, -0.018f), new Vector3(0.017f, 0.017f, 0.036f)) },
        };
    }

    // one plug: the part you hold out, a cord back to where it came from (for corded kinds),
    // and whatever it is plugged into. every kind of cord in the mod is this.
    public class Plug
    {
        private const float SlideTime = 0.12f;
        private const float ClearOf = 0.08f;

        public readonly PowerItem owner;     // the plug's own home: the column its cord runs up, and
                                              // the end the player pays for when it leaves home
        public readonly PlugShape shape;
        private readonly bool own;           // a plug the rig came supplied with: it is already built

        private readonly Rigidbody startBody;
        private readonly Transform startFrame;
        private readonly Vector3 startAt;
        private readonly Vector3 startOut;
        private readonly Material cordMaterial;

        public Rigidbody body;
        private PropShell shell;
        private Transform origin;             // the part's own root, in its colliders' space
        private Transform model;
        private AudioSource sound;
        private HandHold hold;

        public Cable cable;
        public Socket socket;                 // what this is plugged into, if anything
        private ConfigurableJoint joint;
        private Socket leaving;               // just unplugged: no colliding with it until clear
        private readonly float askedAt;

        private bool buttonWas, triggerWas;
        private Vector3 slideFrom;
        private Quaternion slideTurn;
        private float slideLeft;

        // the pointer, while it is held about to plug something: where the new free end is,
        // and a marker lying on the thing it would take notice of. vanishes otherwise.
        private const float GuideReach = 0.3f;
        private Transform guide;
        private Renderer guideLook;
        private static Material guideFaint, guideReady;

        public bool Built { get; private set; }

        private List<Collider> colliders = new List<Collider>();

        // a corded plug's body is one that does not exist yet, so it is asked of the pack and
        // built when it arrives.
        private Plug(PowerItem owner, PlugShape shape, Rigidbody startBody, Transform startFrame,
                     Vector3 startAt, Vector3 startOut, Material cordMaterial)
        {
            this.owner = owner;
            this.shape = shape;
            this.startBody = startBody;
            this.startFrame = startFrame;
            this.startAt = startAt;
            this.startOut = startOut;
            this.cordMaterial = cordMaterial;
            askedAt = Time.time;
        }

        // a body the rig came with: the machine's own corded plug, or a free plug on a free
        // part. everything about it is already true when this is called.
        public Plug(PowerItem owner, PlugShape shape, Transform origin,
                    List<Collider> colliders, bool hasHandle)
        {
            this.owner = owner;
            this.shape = shape;
            own = true;
            body = owner.body;
            shell = owner.shell;
            this.origin = origin;
            this.colliders = colliders;
            askedAt = Time.time;
            sound = ElectricAssets.Source(body.gameObject, 0.4f, 8f);
            if (!hasHandle) hold = new HandHold(body, origin, shape.gripAt, colliders,
                                                () => HandHold.PlugDepth, () => HandHold.PlugTilt);
            Built = true;
        }

        // the corded kind: pull the cord out of the column behind it and hand the player the
        // free end, already made. (null when the pack cannot be had - the machine is whole
        // without it, the cord simply has no plug yet)
        public static Plug Corded(PowerItem owner, PlugShape shape, Rigidbody startBody,
                                  Transform startFrame, Vector3 at, Vector3 outward, Material cordMaterial)
        {
            var plug = new Plug(owner, shape, startBody, startFrame, at, outward, cordMaterial);
            // The part is asked for a GuideReach beyond the cord's start and 0.05 up; the last
            // delegate lets the request lapse once the machine is gone or the plug is already
            // built.
            if (!DeviceManager.RequestPart(startFrame.TransformPoint(at + outward.normalized * GuideReach)
                                              + Vector3.up * 0.05f, plug.Build,
                                           () => owner.body != null && owner.body.gameObject.activeInHierarchy
                                                 && !plug.Built))
            {
                MelonLogger.Warning(owner.kind + ": the mod's spawnable pack is missing, so its plug "
                                    + "cannot be made");
                return null;
            }
            return plug;
        }

        /// <summary>
        /// A body the rig supplied and a part still being waited for both count as alive; only a
        /// built part whose body is gone or inactive does not.
        /// </summary>
        public bool IsAlive => own || !Built || (body != null && body.gameObject.activeInHierarchy);

        // the part refused to appear, for as long as someone would wait for it.
        public bool NeverCame => !own && !Built && Time.time - askedAt > 12f;

        // where pieces mounted on this plug (its cable's end) go: the nose end.
        public Transform Origin => origin;

        private void Build(GameObject prop, Rigidbody part)
        {
            // A part arriving after the plug is built is ignored.
            if (Built) return;
            try
            {
                shell = new PropShell(prop, part, shape.gripScale, shape.mass,
                                      shape.kind == SocketKind.Power ? "ValneLioPlug" : "ValneLioConnector");
                shell.SurfaceGrips = false;      // metal, but no surface grips to grab by
                body = part;
                var o = new GameObject("ValneLioPlugOrigin"); o.layer = shell.layer;
                origin = o.transform; origin.SetParent(shell.parts, false);
                // The origin sits opposite the grip offset so the grip point falls on the part's
                // root.
                origin.localPosition = -shape.gripAt;

                var paint = shape.tinted ? owner.Tinted() : ElectricAssets.PaletteMaterial(shell.template, -1);
                var mesh = ElectricAssets.Mesh(shape.mesh);
                // With no mesh, the boxes themselves are made visible instead.
                bool fallback = mesh == null;
                foreach (var (centre, size) in shape.boxes)
                {
                    var c = PropShell.MakeBox(origin, centre, Quaternion.identity, size, paint,
                                              shell.layer, fallback).GetComponent<Collider>();
                    if (c != null) colliders.Add(c);
                }
                shell.RecalculateMass();

                var m = new GameObject("ValneLioPlugModel"); m.layer = shell.layer;
                model = m.transform; model.SetParent(origin, false);
                if (!fallback) PropShell.MakeMesh(model, Vector3.zero, mesh, paint, shell.layer);

                // A new free end starts moving with the body its cord comes from, not still in the
                // air.
                part.velocity = startBody != null ? startBody.velocity : Vector3.zero;
                part.angularVelocity = Vector3.zero;
                part.solverIterations = Mathf.Max(part.solverIterations, 20);
                sound = ElectricAssets.Source(part.gameObject, 0.4f, 8f);
                // A fixed handle replaces the ball grip when one can be made; otherwise the plug
                // falls back to a hand hold.
                if (Handles.Fixed(part, origin, shape.gripAt, Vector3.forward, Vector3.up,
                                  shape.gripRadius, shape.gripHalf, colliders, eitherWay: true) != null)
                    shell.HideBallGrip();
                else
                    hold = new HandHold(part, origin, shape.gripAt, colliders,
                                        () => HandHold.PlugDepth, () => HandHold.PlugTilt);
                cable = new Cable(startBody, startFrame, startAt, startOut, part, origin,
                                  shape.tail, shape.tailOut, cordMaterial, shell.layer,
                                  shape.cordThickness);
                Built = true;
            }
            catch (System.Exception e)
            {
                MelonLogger.Error(owner.kind + ": its plug could not be made: " + e);
            }
        }

        // ---------------------------------------------------- per-frame (Update)

        public void Tick(float dt)
        {
            if (!Built || body == null) return;
            // The hold only applies while the plug is unseated.
            hold?.Tick(dt, socket == null);
            var hand = HandHold.HandOn(body);

            // the connector takes whatever colour its machine says (the player presses B to
            // change that machine's line).
            bool b = hand != null && hand.Controller != null && hand.Controller.GetBButton();
            // Only the press itself changes colour, not each frame it is held.
            if (b && !buttonWas) owner.NextColour();
            buttonWas = b;

            // a fresh squeeze of the trigger: pulls a seated plug back out, or seats a free one
            // in the socket it is pointing at.
            bool pulled = Pulled(hand);

            Slide(dt);
            cable?.Update();
            // Clear runs before the seated check so a socket just left is restored even while the
            // plug is free.
            Clear();

            if (socket != null)
            {
                Guide(null, false);          // a seated plug marks nothing
                // the socket's body gone or the joint lost: the plug comes loose.
                if (joint == null || socket.owner.body == null || !socket.owner.body.gameObject.activeInHierarchy)
                {
                    Unplug(noisy: true);
                    hold?.Again();
                    return;
                }
                if (pulled)                                    // tug it back out
                {
                    Unplug(noisy: true);
                    hold?.Again();
                }
                return;
            }

            if (hand == null) { Guide(null, false); return; }
            float nearest;
            var best = Best(GuideReach, out nearest);
            // The guide looks up to GuideReach (0.3) but only turns ready inside the shape's
            // seating reach, e.g. 0.11 for power.
            bool ready = best != null && nearest < shape.reach;
            Guide(best, ready);
            if (ready && pulled) Seat(best);
        }

        // the trigger's own rising edge: pulled while it is, released since pulled. the
        // hysteresis separates "a push, not a pull" from "a hand working the trigger"
        // without needing to know which is in the fingers.
        private bool Pulled(Hand hand)
        {
            float squeeze = hand != null && hand.Controller != null ? hand.Controller._primaryAxis : 0f;
            bool was = triggerWas;
            // The trigger counts as held above 0.75 when it was released, and only drops back
            // below 0.4 once held, so a value wavering around one threshold cannot make a second
            // fresh pull; e.g. 0.8 then 0.5 stays one pull.
            triggerWas = squeeze > (was ? 0.4f : 0.75f);
            return triggerWas && !was;
        }

        // un-ignore the socket the plug just left once it is clear of it.
        private void Clear()
        {
            if (leaving == null) return;
            bool gone = leaving.owner.body == null || !leaving.owner.body.gameObject.activeInHierarchy;
            // A vanished socket body or origin ends the wait at once; only a live body has its
            // collisions restored.
            if (gone || origin == null || (origin.position - leaving.Face).magnitude > ClearOf)
            {
                if (!gone) Ignore(leaving.owner, false);
                leaving = null;
            }
        }

        // where the connector's pins are, and what is the nearest socket they point at a
        // little way out: that is the answer to "which one do I mean".
        private Socket Best(float within, out float nearest)
        {
            Socket best = null;
            // Starting nearest at the search limit means only sockets closer than within are ever
            // taken.
            nearest = within;
            var pins = origin.TransformPoint(new Vector3(0, 0, shape.pinReach));
            var aim = origin.forward;
            foreach (var item in PowerManager.Items)
            {
                foreach (var sk in item.sockets)
                {
                    // Only free sockets of the plug's own kind count.
                    if (sk.kind != shape.kind || sk.plug != null) continue;
                    if (own && sk.owner == owner) continue;          // a built-in plug skips its own machine's sockets
                    var gap = (pins - sk.Face).magnitude;
                    // The socket must face back along the plug's aim within shape.aim degrees (70
                    // for both kinds).
                    if (gap >= nearest || Vector3.Angle(aim, -sk.Normal) > shape.aim) continue;
                    nearest = gap;
                    best = sk;
                }
            }
            return best;
        }

        // the pointer: a flat ring lying in the seat of whatever the free plug is about to
        // fit, drawn bright when a squeeze now would take it. small parts to lay, not a
        // floating arrow (which read as a thing in the scene rather than about the plug).
        private void Guide(Socket at, bool ready)
        {
            if (at == null)
            {
                if (guide != null && guide.gameObject.activeSelf) guide.gameObject.SetActive(false);
                return;
            }
            if (guide == null)
            {
                // The two guide materials are shared by every plug and made once.
                guideFaint = guideFaint != null ? guideFaint : GuideMaterial(new Color(0.45f, 1f, 0.55f, 0.28f));
                guideReady = guideReady != null ? guideReady : GuideMaterial(new Color(0.55f, 1f, 0.6f, 0.75f));
                guide = PropShell.MakeVisual(PrimitiveType.Cylinder, "ValneLioSocketGuide",
                                             guideFaint, 0).transform;
                guideLook = guide.GetComponent<Renderer>();
            }
            if (!guide.gameObject.activeSelf) guide.gameObject.SetActive(true);
            var paint = ready ? guideReady : guideFaint;
            if (guideLook != null && paint != null && guideLook.sharedMaterial != paint) guideLook.sharedMaterial = paint;
            float radius = shape.kind == SocketKind.Power ? 0.046f : 0.026f;
            // a little breathing while nothing is within reach, to stand out from the rest of the scene.
            float breath = ready ? 1.08f : 1f + Mathf.Sin(Time.time * 7f) * 0.06f;
            // The disc sits 0.003 out from the face so it does not flicker into the panel.
            guide.position = at.Face + at.Normal * 0.003f;                         // laid just clear of the panel
            guide.rotation = Quaternion.FromToRotation(Vector3.up, at.Normal);
            guide.localScale = new Vector3(radius * breath, 0.0008f, radius * breath);   // thin disc
        }

        private static Material GuideMaterial(Color colour)
        {
            var m = PropsManager.Unlit(Texture2D.whiteTexture, 3100);
            foreach (string p in new[] { "_TintColor", "_Color", "_BaseColor" })
                if (m != null && m.HasProperty(p)) m.SetColor(p, colour);
            return m;
        }

        private void Slide(float dt)
        {
            if (slideLeft <= 0f || model == null) return;
            slideLeft -= dt;
            // f runs 0 to 1 over SlideTime (0.12 s); the ease 1-(1-f)^2 starts fast and slows into
            // place, e.g. f=0.5 gives 0.75.
            float f = Mathf.Clamp01(1f - slideLeft / SlideTime);
            float eased = 1f - (1f - f) * (1f - f);
            model.localPosition = Vector3.Lerp(slideFrom, Vector3.zero, eased);
            model.localRotation = Quaternion.Slerp(slideTurn, Quaternion.identity, eased);
        }

        // the cable's own step, run in the physics step.
        public void FixedTick(float dt)
        {
            if (Built) cable?.Step(dt);
        }

        // plug into a socket: snap home (a joint doing the holding, since the plug is
        // somebody's free-moving part) and let it slide in rather than teleport.
        private void Seat(Socket into)
        {
            var other = into.owner.body;
            if (other == null) return;
            // seating settles the plug's pose against the socket's panel: facing into it, the
            // plug's UP along the socket's UP (or against it, whichever is nearer) so it meets
            // the socket in the right rotation, not just the right place.
            var from = origin.position;
            var turned = origin.rotation;
            var up = into.Up;
            if (shape.kind == SocketKind.Signal)
            {
                // a connector keeps its own UP, laid onto the socket's face, where it can.
                var onFace = Vector3.ProjectOnPlane(origin.up, into.Normal);
                // A connector held nearly face-on has almost no up left on the face, so below a
                // squared length of 0.01 it takes the socket's own up instead.
                if (onFace.sqrMagnitude > 0.01f) up = onFace.normalized;
            }
            else if (Vector3.Dot(origin.up, into.Up) < 0f)
            {
                up = -into.Up;
            }
            // The plug's pose is turned so its nose faces into the socket, then the origin's own
            // local rotation is undone, because origin sits under the body and it is the body that
            // gets placed.
            var want = Quaternion.LookRotation(-into.Normal, up) * Quaternion.Inverse(origin.localRotation);
            // The body is put where the origin lands exactly on the socket face: the face minus
            // the origin's offset, rotated into the new pose.
            var at = into.Face - want * origin.localPosition;
            // Transform, rigidbody pose and velocities are all set together so the physics step
            // starts from the seated pose and moves with the socket's body rather than flying off
            // from the old motion.
            body.transform.SetPositionAndRotation(at, want);
            body.position = at;
            body.rotation = want;
            body.velocity = other.GetPointVelocity(at);
            body.angularVelocity = other.angularVelocity;
            if (model != null)
            {
                // The model is put back at the old pose relative to the new origin and eased home
                // by Slide; the offset is capped at 0.05 so a seat from the far end of reach does
                // not swing the mesh far.
                slideFrom = Vector3.ClampMagnitude(origin.InverseTransformPoint(from), 0.05f);
                slideTurn = Quaternion.Inverse(origin.rotation) * turned;
                model.localPosition = slideFrom;
                model.localRotation = slideTurn;
                slideLeft = SlideTime;
            }
            // A fully locked joint with unbreakable force and torque holds the plug, so it only
            // leaves by Unplug; projection pulls it back if the solver lets it drift more than
            // 0.002 or 1 degree.
            joint = body.gameObject.AddComponent<ConfigurableJoint>();
            joint.connectedBody = other;
            joint.xMotion = joint.yMotion = joint.zMotion = ConfigurableJointMotion.Locked;
            joint.angularXMotion = joint.angularYMotion = joint.angularZMotion = ConfigurableJointMotion.Locked;
            joint.enableCollision = false;
            joint.projectionMode = JointProjectionMode.PositionAndRotation;
            joint.projectionDistance = 0.002f;
            joint.projectionAngle = 1f;
            joint.breakForce = float.PositiveInfinity;
            joint.breakTorque = float.PositiveInfinity;
            // An earlier socket still being ignored is let go here unless it belongs to the same
            // machine being seated into, which stays ignored below.
            if (leaving != null && leaving.owner != into.owner) Ignore(leaving.owner, false);
            leaving = null;
            // The plug's colliders and the socket machine's colliders stop touching so the seated
            // pins do not push the two bodies apart.
            Ignore(into.owner, true);
            into.plug = this;
            socket = into;
            ElectricAssets.Play(sound, "plug_in", shape.kind == SocketKind.Power ? 0.8f : 0.5f,
                                shape.kind == SocketKind.Power ? 1f : 1.4f);
            // The hand is released because the grab was taken in the pose before the snap and
            // cannot follow it.
            shell.LetGo();        // grabbed in the hand you are seating it with: the grab cannot hold through its take-off pose
            hold?.Let();
        }

        // comes loose: the joint goes, and the socket it left is not collided with until
        // the plug is clear of it.
        public void Unplug(bool noisy)
        {
            if (socket == null) return;
            if (joint != null) Object.Destroy(joint);
            joint = null;
            // Only one socket is tracked as left; a previous one on another machine is restored
            // now or it would stay ignored for good.
            if (leaving != null && leaving.owner != socket.owner) Ignore(leaving.owner, false);
            // The socket just left stays ignored until Clear sees the origin more than ClearOf
            // (0.08) from its face, so the plug is not kicked out by its own socket on the way
            // out.
            leaving = socket;
            // The socket is cleared only if it still points at this plug.
            if (socket.plug == this) socket.plug = null;
            socket = null;
            if (noisy) ElectricAssets.Play(sound, "plug_out", shape.kind == SocketKind.Power ? 0.8f : 0.5f,
                                           shape.kind == SocketKind.Power ? 1f : 1.4f);
        }

        private void Ignore(PowerItem item, bool ignore)
        {
            foreach (var a in colliders)
            {
                if (a == null) continue;
                foreach (var b in item.colliders)
                    if (b != null) Physics.IgnoreCollision(a, b, ignore);
            }
        }

        public void Destroy()
        {
            if (guide != null) Object.Destroy(guide.gameObject);
            Unplug(noisy: false);
            // Unplug above may leave a socket ignored; it is restored here if its body still
            // exists.
            if (leaving != null && leaving.owner.body != null) Ignore(leaving.owner, false);
            leaving = null;
            hold?.Let();
            cable?.Destroy();
            cable = null;
            // Only a requested part is handed back; a supplied body belongs to its rig.
            if (!own && body != null)
            {
                shell?.Restore();
                DeviceManager.ReleasePart(body);
            }
            body = null;
        }
    }
}
