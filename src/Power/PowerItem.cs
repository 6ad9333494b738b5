namespace ValvaRel.Power;

/// <summary>
/// Common shell of every electrical item: a PropShell on its rigidbody, its colliders, its sockets, and the
/// plugs on the cords that come off it.
/// </summary>
public abstract class PowerItem
{
    public readonly string kind;
    public readonly UnityEngine.Rigidbody body;
    public readonly PropShell shell;
    public UnityEngine.Transform frame { get; protected set; }        // the axes the sockets and cords are worked out in
    public Plug feed;                                                 // the cord that brings this item its power, or null
    public int Colour { get; private set; }                           // index into ElectricAssets.Colours: this item's own cords are this colour

    public readonly System.Collections.Generic.List<Socket> sockets = new();
    public readonly System.Collections.Generic.List<UnityEngine.Collider> colliders = new();
    public readonly System.Collections.Generic.List<Plug> plugs = new();
    protected readonly System.Collections.Generic.List<UnityEngine.Material> tinted = new();   // materials this item shares colour with
    protected readonly int layer;
    protected UnityEngine.Material cordMaterial;
    private bool triggerWas, buttonWas;
    private static Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<UnityEngine.Collider> touching;
    private int handleCount;

    protected PowerItem(string kind, UnityEngine.GameObject prop, UnityEngine.Rigidbody body, float mass, float gripScale = 1f, bool surfaceGrips = true)
    {
        this.kind = kind;
        this.body = body;
        shell = new PropShell(prop, body, gripScale, mass, "ValneLio" + kind.Replace(" ", ""));
        shell.SurfaceGrips = surfaceGrips;
        frame = shell.parts;
        layer = shell.layer;
        // Each item starts with the colour "new cords" asks for; Paint changes this item and its own cords, never the rest.
        Colour = PowerManager.ColourForNew();
        cordMaterial = ElectricAssets.CordMaterial(shell.template, ElectricAssets.Colours[Colour].Item2);
    }

    /// <summary>This item and every cord on it still exist.</summary>
    public virtual bool IsAlive
    {
        get
        {
            if (body == null || !body.gameObject.activeInHierarchy) return false;
            foreach (var plug in plugs) if (!plug.IsAlive) return false;
            return true;
        }
    }

    /// <summary>How bright/fast/on this item is right now, 0 .. 1. Used by whatever hangs off its power.</summary>
    public virtual float Level(int depth) => 0f;

    /// <summary>The level of whatever is delivering this item's power, or 0.</summary>
    public float Fed(int depth = 0)
    {
        // The depth cap stops a loop of cords, an item fed from something it feeds, from recursing
        // forever: past 16 hops the level reads as 0.
        if (depth > 16 || feed is null || feed.socket is null) return 0f;
        return feed.socket.owner.Level(depth + 1);
    }

    /// <summary>For a switch or sensor: whether its signal output says on.</summary>
    public virtual bool SignalOut => false;

    /// <summary>Whether a signal cable may carry power: everything else passes, a cord off a switch or sensor only if that says on.</summary>
    protected static bool Wired(Socket port) => port is not null && port.plug is not null;
    protected static bool Allowed(Socket port)
    {
        if (!Wired(port)) return true;
        return port.plug.owner is SignalCable cable && cable.Carries;
    }

    public virtual void Tick(float dt) { }
    public virtual void FixedTick(float dt) { }

    protected Il2CppSLZ.Marrow.Hand HoldingHand() => HandHold.HandOn(body);

    /// <summary>Edge detection for the trigger, which is held down while the item is gripped.</summary>
    protected bool TriggerPulled(Il2CppSLZ.Marrow.Hand hand)
    {
        // Two thresholds give hysteresis: the pull must pass 0.75 to count, then stays held until
        // it falls under 0.4, so a trigger resting near one value does not flicker on and off.
        bool now = hand != null && hand.Controller != null && hand.Controller._primaryAxis > (triggerWas ? 0.4f : 0.75f);
        // True only on the frame the trigger first counts as pulled; holding it gives no repeat.
        bool pulled = now && !triggerWas;
        triggerWas = now;
        return pulled;
    }

    protected bool ButtonPressed(Il2CppSLZ.Marrow.Hand hand)
    {
        // Same edge detection as the trigger, but the B button is already on or off, so it needs
        // no thresholds.
        bool now = hand != null && hand.Controller != null && hand.Controller.GetBButton();
        bool pressed = now && !buttonWas;
        buttonWas = now;
        return pressed;
    }

    /// <summary>
    /// Whether one of the player's hands is touching the given point: either its palm is within reach, or one of
    /// the hand's own colliders overlaps the sphere.
    /// </summary>
    protected static bool Touched(UnityEngine.Vector3 at, float radius)
    {
        // The hands' own rigidbodies, to tell their colliders from anything else the sphere
        // overlaps.
        var left = BoneLib.Player.LeftHand != null ? BoneLib.Player.LeftHand.rb : null;
        var right = BoneLib.Player.RightHand != null ? BoneLib.Player.RightHand.rb : null;
        foreach (var hand in new[] { BoneLib.Player.LeftHand, BoneLib.Player.RightHand })
            if (hand != null && hand.palmPositionTransform != null && (hand.palmPositionTransform.position - at).magnitude < radius + 0.02f)
                return true;
        // One shared buffer of 16 serves every call; overlaps past 16 are not seen.
        touching ??= new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<UnityEngine.Collider>(16);
        int hits = UnityEngine.Physics.OverlapSphereNonAlloc(at, radius, touching, -1, UnityEngine.QueryTriggerInteraction.Ignore);
        for (int i = 0; i < hits; i++)
        {
            var owner = touching[i] == null ? null : touching[i].attachedRigidbody;
            if (owner != null && (owner == left || owner == right)) return true;
        }
        return false;
    }

    /// <summary>Recolours the jointed parts and every cord on the item.</summary>
    public void Paint(int colour)
    {
        // Wraps any int, negative too, into the palette: with 8 colours, -1 gives ((-1 % 8) + 8) %
        // 8 = 7 and 9 gives 1.
        Colour = ((colour % ElectricAssets.Colours.Length) + ElectricAssets.Colours.Length) % ElectricAssets.Colours.Length;
        PropShell.SetColor(cordMaterial, ElectricAssets.Colours[Colour].Item2);
        foreach (var material in tinted) ElectricAssets.Repaint(material, Colour);
    }

    public void NextColour() => Paint(Colour + 1);

    /// <summary>A copy of the palette material for one of this item's own parts, remembered so Paint repaints it too.</summary>
    public UnityEngine.Material Tinted()
    {
        var material = ElectricAssets.PaletteMaterial(shell.template, Colour);
        // Only materials actually made are remembered, so Paint never reaches a null.
        if (material != null) tinted.Add(material);
        return material;
    }

    /// <summary>
    /// Adds a handle grip along the given axis, sliding or fixed, with the given collider as what the hand touches.
    /// </summary>
    protected void Handle(UnityEngine.Vector3 centre, UnityEngine.Vector3 axis, UnityEngine.Vector3 across, float radius, float half, UnityEngine.Collider solid, bool sliding = true)
    {
        var contacts = new System.Collections.Generic.List<UnityEngine.Collider> { solid };
        if ((sliding ? Handles.Sliding(body, frame, centre, axis, across, radius, half, contacts)
                     : Handles.Fixed(body, frame, centre, axis, across, radius, half, contacts, true)) != null)
            handleCount++;
    }

    /// <summary>Call after the item's colliders are made and before its plugs: hides the ball grip if a handle was made, else puts the surface grips back.</summary>
    protected void HandlesDone()
    {
        // Any handle replaces the ball grip; the surface grips stay off as the constructor asked.
        if (handleCount > 0) { shell.HideBallGrip(); return; }
        // No handle grip after all: the hull's own surface grip goes back on.
        if (!shell.SurfaceGrips) { shell.SurfaceGrips = true; shell.RecalculateMass(); }
    }

    protected UnityEngine.Collider Box(UnityEngine.Vector3 centre, UnityEngine.Vector3 size, UnityEngine.Quaternion? turn = null)
    {
        var c = PropShell.MakeBox(frame, centre, turn ?? UnityEngine.Quaternion.identity, size, null, layer, false).GetComponent<UnityEngine.Collider>();
        if (c != null) colliders.Add(c);
        return c;
    }

    protected UnityEngine.Collider Capsule(UnityEngine.Vector3 centre, float radius, float height, int direction = 1)
    {
        var c = PropShell.MakeCapsule(frame, centre, UnityEngine.Quaternion.identity, radius, height, direction, layer).GetComponent<UnityEngine.Collider>();
        if (c != null) colliders.Add(c);
        return c;
    }

    protected UnityEngine.Collider Sphere(UnityEngine.Vector3 centre, float radius)
    {
        var holder = new UnityEngine.GameObject("ValneLioCollider") { layer = layer };
        holder.transform.SetParent(frame, false);
        holder.transform.localPosition = centre;
        var c = holder.AddComponent<UnityEngine.SphereCollider>();
        c.radius = radius;
        colliders.Add(c);
        return c;
    }

    protected UnityEngine.GameObject Model(UnityEngine.Transform parent, string mesh, UnityEngine.Material material, UnityEngine.Vector3? at = null)
    {
        var m = ElectricAssets.Mesh(mesh);
        return m == null ? null : PropShell.MakeMesh(parent, at ?? UnityEngine.Vector3.zero, m, material, layer);
    }

    protected Socket AddSocket(UnityEngine.Vector3 face, UnityEngine.Vector3 normal, UnityEngine.Vector3 up)
    {
        var s = new Socket(this, SocketKind.Power, false, face, normal, up);
        sockets.Add(s);
        return s;
    }

    /// <summary>A signal port. Its up is world up, or forward when its normal lies along up.</summary>
    protected Socket AddPort(UnityEngine.Vector3 face, UnityEngine.Vector3 normal, bool output = false)
    {
        // A normal within about 25 degrees of vertical would leave world up almost along the cord
        // and the roll undefined, so forward is used instead.
        var up = UnityEngine.Mathf.Abs(UnityEngine.Vector3.Dot(normal.normalized, UnityEngine.Vector3.up)) < 0.9f ? UnityEngine.Vector3.up : UnityEngine.Vector3.forward;
        // The port's face is pushed 3 mm out along its normal, off the surface of the item.
        var s = new Socket(this, SocketKind.Signal, output, face + normal.normalized * 0.003f, normal, up);
        sockets.Add(s);
        return s;
    }

    protected void AskForPlug(UnityEngine.Vector3 cordFrom, UnityEngine.Vector3 cordOut)
    {
        var plug = Plug.Corded(this, PlugShape.Power, body, frame, cordFrom, cordOut, cordMaterial);
        // A cord that could not be made leaves the item with no feed.
        if (plug is null) return;
        feed = plug;
        plugs.Add(plug);
    }

    public virtual void Destroy()
    {
        // Cords first, so that no socket is left pointing at a plug that has gone.
        foreach (var socket in sockets) socket.plug?.Unplug(false);
        // Plugs are destroyed after the sockets let go of theirs, and the list is emptied so
        // IsAlive and the ticks see no stale plug.
        foreach (var plug in plugs) plug.Destroy();
        plugs.Clear();
        feed = null;
        if (body != null)
        {
            shell.Restore();
            // Only a prop still active is discarded; one already gone from the scene is left
            // alone.
            if (body.gameObject.activeInHierarchy) PropShell.Discard(PropShell.Owner(body));
        }
    }
}
