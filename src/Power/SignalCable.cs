namespace ValvaRel.Power;

/// <summary>
/// A signal cable with a connector at each end: it carries a switch's or a motion sensor's state to whatever
/// it works. On its own it gives and needs nothing.
/// </summary>
public class SignalCable : PowerItem
{
    private readonly Plug first, second;

    public SignalCable(UnityEngine.GameObject prop, UnityEngine.Rigidbody body)
        : base("Signal Cable", prop, body, PlugShape.Signal.mass, PlugShape.Signal.gripScale, false)
    {
        // The connector frame: everything is built in its axes, offset so the grip point sits at the shell's origin.
        var parts = new UnityEngine.GameObject("ValneLioPlugOrigin") { layer = layer };
        frame = parts.transform;
        frame.SetParent(shell.parts, false);
        // Shifting the frame by minus the grip point puts the connector's grip at the shell's
        // origin.
        frame.localPosition = -PlugShape.Signal.gripAt;

        var material = Tinted();
        foreach (var (at, size) in PlugShape.Signal.boxes) Box(at, size);
        shell.RecalculateMass();
        if (Model(frame, "connector", material) == null) MelonLoader.MelonLogger.Warning("Signal connector model is missing (UserData/" + AssetFiles.Root + "/electric/connector.mesh)");

        // A fixed handle grip on the connector; when it is made, the ball grip is hidden.
        bool gripDone = Handles.Fixed(body, frame, PlugShape.Signal.gripAt, UnityEngine.Vector3.forward, UnityEngine.Vector3.up,
            PlugShape.Signal.gripRadius, PlugShape.Signal.gripHalf, colliders, true) != null;
        // The ball grip is hidden only if the handle was made, else it is left as the way to hold
        // the cable.
        if (gripDone) shell.HideBallGrip();

        // The first plug is this prop's own connector; the second is the one at the end of its cord.
        first = new Plug(this, PlugShape.Signal, frame, colliders, gripDone);
        plugs.Add(first);
        // A second end that could not be made leaves a cable with one connector; Carries then
        // looks at the first only.
        second = Plug.Corded(this, PlugShape.Signal, body, frame, PlugShape.Signal.tail, PlugShape.Signal.tailOut, cordMaterial);
        if (second is not null) plugs.Add(second);
    }

    /// <summary>Whether either end sits in the output of a switch or sensor that says on.</summary>
    public bool Carries => Says(first) || Says(second);

    /// <summary>
    /// True only when that end sits in an output socket whose owner says on; a null end or an input
    /// socket gives false.
    /// </summary>
    private static bool Says(Plug end) => end?.socket is { output: true, owner: { SignalOut: true } };
}
