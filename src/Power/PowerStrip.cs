namespace ValvaRel.Power;

/// <summary>
/// Four power sockets in a row and a little switch, so one cord feeds four things.
/// Grip it and pull the trigger to switch it on and off; B gives it and its cord the next colour.
/// </summary>
public class PowerStrip : PowerItem
{
    private const float Mass = 0.7f;
    private const float Tilt = 7f;   // degrees, the rocker's rest above and below flat

    private static readonly float[] SocketsAlong = { -0.1066f, -0.0467f, 0.0135f, 0.0734f };
    private static readonly UnityEngine.Vector3 SwitchAt = new(0.1175f, 0.0175f, -0.0004f);
    private static readonly UnityEngine.Vector3 CordFrom = new(0.134f, -0.01f, 0f);   // the cord comes off the end

    private readonly UnityEngine.Transform rocker;
    private readonly UnityEngine.Renderer rockerRenderer;
    private readonly UnityEngine.Material rockerDark, rockerGlowing;
    private readonly UnityEngine.AudioSource sound;
    private bool lit;

    public bool On { get; private set; } = true;

    public PowerStrip(UnityEngine.GameObject prop, UnityEngine.Rigidbody body) : base("Power Strip", prop, body, Mass, 1f, false)
    {
        // Its own box is the hand's contact for the handle, so the box is made first.
        var box = Box(UnityEngine.Vector3.zero, new UnityEngine.Vector3(0.277f, 0.039f, 0.071f));   // the strip's length by its height by its depth
        // Mass is worked out once the collider exists, before the grip is added.
        shell.RecalculateMass();
        // A sliding grip along the strip's length.
        Handle(UnityEngine.Vector3.zero, UnityEngine.Vector3.right, UnityEngine.Vector3.up, 0.024f, 0.105f, box);
        HandlesDone();
        if (Model(frame, "strip", Tinted()) == null) MelonLoader.MelonLogger.Warning("Power strip model is missing (UserData/" + AssetFiles.Root + "/electric/strip.mesh)");

        foreach (var along in SocketsAlong)
            AddSocket(new UnityEngine.Vector3(along, 0, 0.0008f), UnityEngine.Vector3.up, UnityEngine.Vector3.right);   // the socket sits on the top face

        // The little switch: a rocker that glows red while the strip passes power, the same for every strip.
        rockerDark = ElectricAssets.PaletteMaterial(shell.template, -1);
        rockerGlowing = ElectricAssets.Glowing(rockerDark, null, new UnityEngine.Color(1f, 0.12f, 0.06f) * 1.6f);
        var rockerParts = new UnityEngine.GameObject("ValneLioStripSwitch") { layer = layer };
        rockerParts.transform.SetParent(frame, false);
        rockerParts.transform.localPosition = SwitchAt;
        var rockerMesh = Model(rockerParts.transform, "strip_switch", rockerDark);
        if (rockerMesh != null) { rocker = rockerParts.transform; rockerRenderer = rockerMesh.GetComponent<UnityEngine.Renderer>(); }
        // Sets the rocker to match On, which starts true.
        Rock();

        sound = ElectricAssets.Source(body.gameObject, 0.3f, 8f);
        // The cord goes on last, after colliders and the handle, as HandlesDone requires.
        AskForPlug(CordFrom, UnityEngine.Vector3.right);
    }

    /// <summary>
    /// Switched off, the strip passes 0 whatever its feed gives.
    /// </summary>
    public override float Level(int depth) => On ? Fed(depth) : 0f;

    public override void Tick(float dt)
    {
        var hand = HoldingHand();
        if (TriggerPulled(hand)) { On = !On; Rock(); ElectricAssets.Play(sound, "switch", 0.7f, 1f); }
        if (ButtonPressed(hand)) NextColour();
        // The glow follows real output, so a strip switched on but unfed stays dark.
        bool glow = Level(0) > 0.01f;
        // The material changes only when the state flips, not every frame.
        if (glow != lit && rockerRenderer != null && rockerGlowing != null) { lit = glow; rockerRenderer.sharedMaterial = glow ? rockerGlowing : rockerDark; }
    }

    private void Rock()
    {
        if (rocker != null) rocker.localRotation = UnityEngine.Quaternion.Euler(On ? Tilt : -Tilt, 0, 0);
    }
}
