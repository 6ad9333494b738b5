using System;
using BoneLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;
using MelonLoader;
using ValvaRel.Devices;
using ValvaRel.Props;
using UnityEngine;

namespace ValvaRel.Power;

/// <summary>A pull-start generator: started by yanking the handle on its starter cord, stopped by its
/// red button or the trigger. It supplies power once it has been running for a moment</summary>
public class Generator : PowerItem
{
    const float Size = 1.2096775f;
    const float Mass = 50f;

    const float HandleMass = 0.3f;          // the round handle, held in the hand
    const float HandleGripScale = 1.3f;     // kept fatter than the tetra so a hand can wrap it
    const float SoftPull = 0.9f;            // pull the handle at least this fast for the engine to have a chance to fire
    public static float HardPull = 3f;      // pulled at least this fast it always starts
    const float PullLength = 0.3f;          // the cord, drawn out as far as this, counts as a pull
    const float CordLength = 0.8f;          // how far the handle can come out

    const float StopReach = 0.03f;          // the radius of the stop button

    public Generator(GameObject prop, Rigidbody body)
        : base("Generator", prop, body, Mass, 1f, false)
    {
        var material = ElectricAssets.Lit(shell.template, "generator", "generator_normal", "generator_mas");
        var clockMaterial = ElectricAssets.Lit(shell.template, "generator_clock", null, null);

        // The engine block in the middle, the big flywheel end on one side
        Box(new Vector3(-0.130f, -0.008f, 0.060f) * Size, new Vector3(0.270f, 0.285f, 0.250f) * Size);
        Box(new Vector3(0.120f, -0.03f, 0.03f) * Size, new Vector3(0.240f, 0.240f, 0.270f) * Size);     // flywheel, fan cover and starter end
        Box(new Vector3(0.125f, 0.067f, 0.0525f) * Size, new Vector3(0.214f, 0.092f, 0.214f) * Size);   // fuel tank on top
        Box(new Vector3(0.13f, 0f, -0.11f) * Size, new Vector3(0.2f, 0.17f, 0.1f) * Size);              // exhaust riser and muffler, out the back

        // Tubular frame: rails over and under along each side, posts up the corners, and
        // cross bars on top at each end
        foreach (float side in new[] { -0.195f, 0.195f })
        {
            Tube(new Vector3(0f, 0.189f, side), 0.600f, 0);      // over the top
            Tube(new Vector3(0f, -0.195f, side), 0.620f, 0);     // underneath
            foreach (float end in new[] { -0.298f, 0.298f })
                Tube(new Vector3(end, -0.003f, side), 0.410f, 1); // up the ends
        }
        foreach (float end in new[] { -0.298f, 0.298f })
            Tube(new Vector3(end, 0.175f, 0f), 0.410f, 2);           // across the width, on top

        shell.RecalculateMass();
        HandlesDone();

        var modelRoot = new GameObject("ValneLioGeneratorModel");
        modelRoot.layer = layer;
        modelRoot.transform.SetParent(frame, false);
        model = modelRoot.transform;
        if (Model(model, "generator", material) == null)
            MelonLogger.Warning("Generator model is missing (UserData/" + AssetFiles.Root + "/electric/generator.mesh)");
        Model(model, "generator_clock", clockMaterial);

        // Two sockets on the side of the frame
        AddSocket(new Vector3(-0.0345f, 0.093f, 0.195f) * Size, Vector3.forward, Vector3.up);
        AddSocket(new Vector3(-0.158f, 0.094f, 0.195f) * Size, Vector3.forward, Vector3.up);

        // More solver iterations for the joints on it
        body.solverIterations = Mathf.Max(body.solverIterations, 20);

        // The engine, where it comes from, and the exhaust that puffs while it runs
        engine = ElectricAssets.Source(modelRoot, 1.5f, 30f);
        engine.loop = true;
        engine.clip = ElectricAssets.Clip("gen_run");
        noises = ElectricAssets.Source(modelRoot, 1.5f, 30f);
        MakeSmoke();

        // The red stop button on the engine; touching it stops the engine
        var stop = PropShell.MakeVisual(PrimitiveType.Cylinder, "ValneLioStopButton", PropShell.MakeMatte(shell.template,
            new Color(0.75f, 0.05f, 0.04f)), layer);
        stop.transform.SetParent(frame, false);
        stop.transform.localPosition = StopButton;
        stop.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
        stop.transform.localScale = new Vector3(StopReach, 0.006f, StopReach);

        // The pull-start handle is a body of its own, asked for here and tied on by its cord
        DeviceManager.RequestPart(frame.TransformPoint(CordPoint + HandleGrip), AttachHandle, () => IsAlive && cord == null && plainHandle == null);
    }

    /// <summary>A frame tube along the given axis: 0 is X, 1 is Y, 2 is Z</summary>
    void Tube(Vector3 centre, float length, int direction)
    {
        var axis = direction == 1 ? Vector3.up : direction == 0 ? Vector3.right : Vector3.forward;
        var col = Capsule(centre * Size, 0.012f * Size, length * Size, direction);
        // The handle spans half the tube length less 5 cm at each end, but never less than
        // 3 cm, so short tubes still get a usable grip.
        Handle(centre * Size, axis, direction == 1 ? Vector3.forward : Vector3.up, 0.012f * Size, Mathf.Max(length * Size * 0.5f - 0.05f, 0.03f), col, true);
    }

    /// <summary>
    /// Once a handle has been made, the generator stays alive only while that handle still exists
    /// and is active; before one arrives the base rule alone applies, so waiting for the part does
    /// not end it.
    /// </summary>
    public override bool IsAlive => base.IsAlive && ((cord == null && plainHandle == null) || (handle != null && handle.gameObject.activeInHierarchy));

    public override float Level(int depth)
    {
        // Power only once it has been running for a moment
        return running && Time.time - runningSince > 0.6f ? 1f : 0f;
    }

    public bool Running => running;

    #region Handle

    Transform model;                                 // the visible model, shaken while running
    Rigidbody handle;
    PropShell handleShell;
    GameObject plainHandle;                          // the cord's end if no prop came
    ConfigurableJoint cord;                          // holds the handle to the case
    bool handleHeld = true;
    Vector3 handleCord;                              // where the cord is tied, on the handle
    Collider handleSolid;                            // the round grip, which yanking on it should not push the box around
    Transform cordLine;                              // the visible stretch of starter cord
    float waited;

    void AttachHandle(GameObject prop, Rigidbody part)
    {
        // A prop arriving after the plain fallback was built, or a second one, is ignored, so
        // there is never more than one cord.
        if (cord != null || plainHandle != null) return;
        try
        {
            handleShell = new PropShell(prop, part, HandleGripScale, HandleMass, "ValneLioGeneratorHandle");
            handleShell.SurfaceGrips = false;
            FinishHandle(part, handleShell.parts, handleShell.template);
            handleShell.RecalculateMass();
            if (Handles.Fixed(part, handleShell.parts, Vector3.zero, HandleBar, HandleStem, 0.0095f, 0.016f, new System.Collections.Generic.List<Collider> { handleSolid }, true) != null)
                handleShell.HideBallGrip();
        }
        catch (Exception e) { MelonLogger.Error("Generator: its pull-start handle could not be made: " + e); }
    }

    void PlainHandle()
    {
        plainHandle = new GameObject("ValneLioGeneratorHandle");
        plainHandle.layer = layer;
        var handle = plainHandle.AddComponent<Rigidbody>();
        handle.mass = HandleMass;
        FinishHandle(handle, plainHandle.transform, shell.template);
        MelonLogger.Warning("Generator: no prop came for the pull-start handle, so it cannot be held");
    }

    void FinishHandle(Rigidbody part, Transform parts, Material template)
    {
        var plug = frame.TransformPoint(CordPoint);
        part.transform.SetPositionAndRotation(frame.TransformPoint(CordPoint + HandleGrip), frame.rotation);
        part.position = frame.TransformPoint(CordPoint + HandleGrip);
        part.rotation = frame.rotation;
        // The handle starts with the case's velocity at that point, so a generator spawned in
        // motion does not jerk it back on the joint.
        part.velocity = body.GetPointVelocity(part.position);
        part.angularVelocity = Vector3.zero;
        part.useGravity = false;
        part.solverIterations = 20;
        handle = part;

        var black = PropShell.MakeMatte(template, new Color(0.08f, 0.08f, 0.08f));

        // The handle, a bar at the far end with the thin rope between it and the housing
        var grip = ElectricAssets.Mesh("generator_handle");
        // The box collider is always made for the grip but shown only when the mesh asset is
        // missing, which keeps a visible handle either way.
        var gripGeometry = PropShell.MakeBox(parts, new Vector3(0.0045f, 0.019f, -0.013f) * Size - HandleGrip, Quaternion.identity, new Vector3(0.035f, 0.05f, 0.05f) * Size, black, layer, grip == null);
        if (grip != null)
            PropShell.MakeMesh(parts, -HandleGrip, grip, black, layer);
        handleSolid = gripGeometry.GetComponent<Collider>();
        // The grip never collides with the case, so pulling does not push the generator around
        // through contact.
        if (handleSolid != null)
            foreach (var c in colliders)
                if (c != null) Physics.IgnoreCollision(handleSolid, c, true);

        // Where the cord comes out, in the handle's own space
        handleCord = part.transform.InverseTransformPoint(plug);

        // Tethered both ways: drawn in onto the housing, free out to the end of the cord, and not
        // colliding with the case
        cord = part.gameObject.AddComponent<ConfigurableJoint>();
        cord.connectedBody = body;
        cord.autoConfigureConnectedAnchor = false;
        cord.anchor = handleCord;
        // Both anchors sit on the same world point at setup, so the rest position is at the case
        // and the cord length starts at zero.
        cord.connectedAnchor = body.transform.InverseTransformPoint(plug);
        cord.xMotion = cord.yMotion = cord.zMotion = ConfigurableJointMotion.Limited;
        cord.angularXMotion = cord.angularYMotion = cord.angularZMotion = ConfigurableJointMotion.Free;
        cord.linearLimit = new SoftJointLimit { limit = CordLength };
        cord.rotationDriveMode = RotationDriveMode.Slerp;
        cord.enableCollision = false;
        Wind(held: false);

        cordLine = PropShell.MakeVisual(PrimitiveType.Cylinder, "ValneLioStarterCord", PropShell.MakeMatte(template,
            new Color(0.55f, 0.52f, 0.45f)), layer).transform;   // thin rope, not grip rubber
    }

    /// <summary>Held in the hand, the handle is only loosely drawn in, so it can be pulled out.
    /// Let go, it is drawn back in to its rest position</summary>
    void Wind(bool held)
    {
        // Only a change of held state rebuilds the drives, so calling this each frame costs
        // nothing. handleHeld starts true so the first call with false sets the drives.
        if (cord == null || held == handleHeld) return;
        handleHeld = held;
        // Held, a weak spring (45) lets the hand pull the handle out; let go, a stiff spring (700)
        // with damping draws it back to its rest point at the case. The rotation drive is off when
        // held so the hand can turn the handle freely.
        var drive = new JointDrive { positionSpring = held ? 45f : 700f, positionDamper = held ? 2f : 30f, maximumForce = float.MaxValue };
        cord.xDrive = cord.yDrive = cord.zDrive = drive;
        cord.slerpDrive = new JointDrive { positionSpring = held ? 0f : 0.6f, positionDamper = held ? 0f : 0.03f, maximumForce = float.MaxValue };
    }

    /// <summary>True when the player's hand is on the handle itself, not just somewhere near a reach check</summary>
    bool HandleInHand()
    {
        if (handle == null) return false;
        foreach (var hand in new[] { Player.LeftHand, Player.RightHand })
        {
            if (hand == null) continue;
            var held = Player.GetObjectInHand(hand);
            if (held != null && held.GetComponentInParent<Rigidbody>() == handle) return true;
        }
        return false;
    }

    Vector3 HandleCordPoint => handle.transform.TransformPoint(handleCord);

    /// <summary>Where the cord is tied on the case, in the starter end of the engine</summary>
    static readonly Vector3 CordPoint = new Vector3(0.2598f, -0.0459f, -0.0184f) * Size;
    /// <summary>Where the hand holds the handle, out the stem and past the bar</summary>
    static readonly Vector3 HandleGrip = new(0.0023f, 0.0383f, -0.0061f);
    static readonly Vector3 HandleBar = new(0.412f, -0.299f, -0.861f);
    static readonly Vector3 HandleStem = new(-0.050f, 0.996f, 0.079f);
    static readonly Vector3 Exhaust = new Vector3(0.020f, -0.030f, -0.155f) * Size;     // bottom of the muffler
    /// <summary>Straight out, slightly up</summary>
    static readonly Vector3 ExhaustOut = new Vector3(-0.25f, 0.35f, -1f);

    #endregion

    #region The stop button

    static readonly Vector3 StopButton = new Vector3(0.188f, -0.0016f, 0.181f) * Size;

    static Il2CppReferenceArray<Collider> touching;

    bool stopTouched;
    bool running;
    float runningSince;
    int tries;                                       // recent pulls that did not catch, for the cough

    bool StopTouched()
    {
        var spot = frame.TransformPoint(StopButton);
        var left = Player.LeftHand;
        var right = Player.RightHand;
        var leftRb = left != null ? left.rb : null;
        var rightRb = right != null ? right.rb : null;
        foreach (var hand in new[] { left, right })
            if (hand != null && hand.palmPositionTransform != null && (hand.palmPositionTransform.position - spot).magnitude < StopReach + 0.02f)
                return true;

        // One shared buffer of 16 for all generators; any more colliders in the sphere are left
        // unchecked.
        touching ??= new Il2CppReferenceArray<Collider>(16);
        var count = Physics.OverlapSphereNonAlloc(spot, StopReach, touching, ~0, QueryTriggerInteraction.Ignore);
        for (int i = 0; i < count; i++)
        {
            var rb = touching[i] != null ? touching[i].attachedRigidbody : null;
            if (rb != null && (rb == leftRb || rb == rightRb))
                return true;
        }
        return false;
    }

    #endregion

    #region Pulling it over, and the smoke

    bool pulling;                                    // the handle has come out past the cord's rest length
    bool armed = true;                               // it has to be back in for another pull
    float pulledFastest;                             // the fastest the handle was travelling while it was out
    float lastOut;

    public override void Tick(float dt)
    {
        if (cord == null && plainHandle == null)
        {
            // A few seconds for a prop to arrive as the handle, before a plain one is made
            waited += dt;
            // After 4 seconds with no prop a plain, ungrippable handle is made; PlainHandle sets
            // plainHandle, so this runs once.
            if (waited > 4f) PlainHandle();
        }

        Wind(HandleInHand());
        if (cordLine != null && handle != null)
        {
            var a = frame.TransformPoint(CordPoint);
            var b = HandleCordPoint;
            var between = b - a;
            var length = between.magnitude;
            // Below 12 mm the cord is hidden, which also keeps the direction division away from a
            // length of zero.
            var shown = length > 0.012f;
            if (cordLine.gameObject.activeSelf != shown) cordLine.gameObject.SetActive(shown);
            if (shown)
            {
                cordLine.position = (a + b) * 0.5f;
                cordLine.rotation = Quaternion.FromToRotation(Vector3.up, between / length);
                // A Unity cylinder is two units tall, so a Y scale of half the length makes it
                // span from tie point to handle.
                cordLine.localScale = new Vector3(0.004f, length * 0.5f, 0.004f);
            }
        }

        var touchingStop = StopTouched();
        // Only the first frame of a touch stops it, so a hand resting on the button does not count
        // as more presses. The trigger stops it on each fresh pull.
        var stopHit = touchingStop && !stopTouched;
        stopTouched = touchingStop;
        if (stopHit || TriggerPulled(HoldingHand()))
        {
            ElectricAssets.Play(noises, "switch", 0.7f);
            Stop();
        }

        // The steady run loop waits until the start clip has nearly finished, so the two do not
        // overlap; loopAt is -1 whenever no loop is pending, and Stop and Start both set it so a
        // stale time cannot restart the sound.
        if (running && loopAt > 0f && Time.time >= loopAt)
        {
            loopAt = -1f;
            if (engine.clip != null) { engine.volume = 0.75f; engine.Play(); }
        }

        if (running)
        {
            // The engine's own idle, which never settles
            engine.pitch = 1f + Mathf.Sin(Time.time * 1.3f) * 0.015f + Mathf.Sin(Time.time * 3.7f) * 0.008f;

            // While running, the model shakes a little
            shakeTime += dt;
            // The shake is a few tenths of a millimetre at fast, unrelated frequencies, so it
            // reads as vibration rather than drift. It moves only the visible model, never the
            // colliders.
            model.localPosition = new Vector3(Mathf.Sin(shakeTime * 188f), Mathf.Sin(shakeTime * 151f + 1f), Mathf.Sin(shakeTime * 173f + 2f)) * 0.00035f;
        }
        else if (model.localPosition != Vector3.zero)
        {
            // And once it is stopped, it sits still
            model.localPosition = Vector3.zero;
        }
    }

    float shakeTime;

    public override void FixedTick(float dt)
    {
        if (handle == null || cord == null) return;

        var cordPoint = HandleCordPoint;
        var length = (cordPoint - frame.TransformPoint(CordPoint)).magnitude;
        // Speed is the rate the cord grows per physics step, so a handle swung around the tie
        // point at a fixed distance reads as zero, not as a pull.
        var speed = (length - lastOut) / dt;
        lastOut = length;

        // Wound back in, ready for the next pull
        if (!armed) { if (length < 0.1f) armed = true; return; }
        if (!pulling)
        {
            // A pull starts with the held handle out past the rest length, travelling out
            if (handleHeld && length > 0.06f && speed > 0.2f)
            {
                pulling = true;
                pulledFastest = 0f;
            }
            return;
        }

        // The fastest speed over the whole stroke counts, not the speed at the end, so slowing
        // down near full length does not spoil a quick yank.
        pulledFastest = Mathf.Max(pulledFastest, speed);
        // PullLength (0.3) is well short of CordLength (0.8), so a pull is counted before the
        // joint limit stops the handle.
        if (length >= PullLength)
        {
            pulling = false;
            armed = false;
            Pulled(pulledFastest);
        }
        // Gone back in early, or let go
        else if (length < 0.04f || !handleHeld)
        {
            pulling = false;
        }
    }

    void Pulled(float speed)
    {
        ElectricAssets.Play(noises, "gen_pull", Mathf.Clamp(0.5f + speed * 0.15f, 0.5f, 1f), Mathf.Clamp(0.8f + speed * 0.1f, 0.85f, 1.25f));
        // Every completed pull makes its sound, but pulls while running or slower than SoftPull
        // are not counted as tries and cannot cough. At speed 2 the volume is 0.8 and the pitch
        // 1.0; at speed 0 the pitch is clamped up to 0.85.
        if (running || speed < SoftPull) return;

        // A pull counts as a try either way; tries more than 20 seconds apart start over
        if (Time.time - lastTry > 20f) tries = 0;
        lastTry = Time.time;
        tries++;
        // A hard pull always catches, and so does a second try; otherwise it is a chance
        if (speed >= HardPull || tries >= 2 || UnityEngine.Random.value < 0.45f) Start();
        else Cough();
    }

    float lastTry = -100f;

    void Start()
    {
        running = true;
        runningSince = Time.time;
        tries = 0;
        // Takes, then puffs and settles
        var startClip = ElectricAssets.Clip("gen_start");
        ElectricAssets.Play(noises, "gen_start", 0.9f);
        // The loop is due 0.08 s before the start clip ends, to cover the gap between them; with
        // no start clip it is due at once, on the next frame.
        loopAt = Time.time + (startClip != null ? startClip.length - 0.08f : 0f);
        Puff(14, 0.9f);
        UpdateSmoke();
        MelonLogger.Msg("Generator started");
    }

    void Cough()
    {
        ElectricAssets.Play(noises, "gen_cough", 0.85f);
        Puff(3, 0.5f);
    }

    public void Stop()
    {
        if (!running) return;
        running = false;
        loopAt = -1f;
        if (engine != null) engine.Stop();
        UpdateSmoke();
        ElectricAssets.Play(noises, "gen_stop", 0.85f);
        MelonLogger.Msg("Generator stopped");
    }

    void MakeSmoke()
    {
        // Simple particles, made in code - nothing to prefab
        try
        {
            var smokeObject = new GameObject("ValneLioGeneratorSmoke");
            smokeObject.layer = layer;
            smokeObject.transform.SetParent(frame, false);
            smokeObject.transform.localPosition = Exhaust;
            smokeObject.transform.localRotation = Quaternion.LookRotation(ExhaustOut.normalized, Vector3.up);
            smoke = smokeObject.AddComponent<ParticleSystem>();
            // The system is stopped while it is set up, since some main module settings cannot
            // change while it plays. It then plays with a rate of zero, so only Puff's bursts and
            // UpdateSmoke's running rate emit.
            smoke.Stop();
            var main = smoke.main;
            main.loop = true;
            main.playOnAwake = false;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.startLifetime = new ParticleSystem.MinMaxCurve(1.4f, 2.4f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.12f, 0.3f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.04f, 0.08f);
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            main.startColor = new ParticleSystem.MinMaxGradient(new Color(0.42f, 0.42f, 0.42f, 0.22f), new Color(0.55f, 0.55f, 0.55f, 0.3f));
            main.gravityModifier = new ParticleSystem.MinMaxCurve(-0.025f);       // drifts up
            main.maxParticles = 200;
            var shape = smoke.shape;
            shape.shapeType = ParticleSystemShapeType.Cone;
            shape.angle = 12f;
            shape.radius = 0.01f;
            smoke.emission.rateOverTime = new ParticleSystem.MinMaxCurve(0f);
            var renderer = smokeObject.GetComponent<ParticleSystemRenderer>();
            renderer.renderMode = ParticleSystemRenderMode.Billboard;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            var smokeMaterial = PropsManager.Unlit(ElectricAssets.Texture("smoke", false), 3000);  // smoke is translucent
            if (smokeMaterial != null) renderer.sharedMaterial = smokeMaterial;
            // But each one swells and thins as it goes, so not all at the same size at once
            try
            {
                var size = smoke.sizeOverLifetime;
                size.enabled = true;
                size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 0.6f, 1f, 3.2f));
                var colour = smoke.colorOverLifetime;
                colour.enabled = true;
                var fade = new Gradient();
                fade.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                    new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.12f), new GradientAlphaKey(0.6f, 0.5f), new GradientAlphaKey(0f, 1f) });
                colour.color = new ParticleSystem.MinMaxGradient(fade);
            }
            catch (Exception e) { MelonLogger.Warning("Generator smoke: puffs will not swell or fade: " + e.Message); }
            smoke.Play();
        }
        catch (Exception e)
        {
            smoke = null;
            MelonLogger.Warning("Generator smoke unavailable: " + e.Message);
        }
    }

    void Puff(int count, float strength)
    {
        if (smoke == null) return;
        try
        {
            var burst = new ParticleSystem.EmitParams();
            for (int i = 0; i < count; i++)
            {
                // Puff bursts scale size and opacity with strength: a cough at 0.5 gives puffs
                // half as big and half as dense as a full start.
                burst.startSize = UnityEngine.Random.Range(0.06f, 0.11f) * strength;
                burst.startColor = new Color(0.32f, 0.32f, 0.32f, 0.35f * strength);
                smoke.Emit(burst, 1);
            }
        }
        catch (Exception e) { MelonLogger.Warning("Generator smoke: " + e.Message); }
    }

    void UpdateSmoke()
    {
        if (smoke == null) return;
        try
        {
            smoke.emission.rateOverTime = new ParticleSystem.MinMaxCurve(running ? 7f : 0f);
        }
        catch (Exception e) { MelonLogger.Warning("Generator smoke: " + e.Message); }
    }

    #endregion

    AudioSource engine, noises;
    ParticleSystem smoke;
    float loopAt = -1f;

    public override void Destroy()
    {
        running = false;
        if (cordLine != null) UnityEngine.Object.Destroy(cordLine.gameObject);
        if (plainHandle != null)
            UnityEngine.Object.Destroy(plainHandle);
        else if (handle != null) { handleShell?.Restore(); DeviceManager.ReleasePart(handle); }
        base.Destroy();
    }
}
