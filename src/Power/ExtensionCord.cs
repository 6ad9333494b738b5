using MelonLoader;
using UnityEngine;

namespace ValvaRel.Power;

// A short cord carrying a power outlet along with it.
//
// One end is a power outlet, and the other is where it plugs in to take
// power from another one. Its outlet gives out whatever its own plug is
// fed.
//
// It is carried around, so it has a handle the weight is carried from.
public class ExtensionCord : PowerItem
{
    /// <summary>
    /// Also given to the base as the device's mass.
    /// </summary>
    private const float Mass = 0.25f;

    // where the outlet at this end is, and where the cord runs off back
    // from it.
    private static readonly Vector3 SocketFace = new Vector3(0f, 0f, 0.0165f);
    /// <summary>
    /// The plug end, 6.6 cm behind the middle, opposite the outlet at the front.
    /// </summary>
    private static readonly Vector3 CordFrom = new Vector3(0f, 0f, -0.066f);

    public ExtensionCord(GameObject prop, Rigidbody body)
        : base("Extension Cord", prop, body, Mass, 1f, false)
    {
        // the body's own round just behind the outlet.
        var hull = Capsule(new Vector3(0f, 0f, -0.01f), 0.026f, 0.09f, 2);
        shell.RecalculateMass();

        // the handle on the round itself.
        Handle(new Vector3(0f, 0f, -0.036f), Vector3.forward, Vector3.up, 0.024f, 0.02f, hull, true);
        // The handle must be finished before the model and the power points are added.
        HandlesDone();

        // the cord's own mesh, drawn in one call.
        if (Model(frame, "coupler", Tinted()) == null)
            MelonLogger.Warning("Extension cord model is missing (UserData/" + AssetFiles.Root + "/electric/coupler.mesh)");

        // its very own outlet: what it gives out, and where another power
        // thing's own plug is taken from.
        AddSocket(SocketFace, Vector3.forward, Vector3.up);

        // where its own plug comes out, at the back.
        AskForPlug(CordFrom, Vector3.back);
    }

    // its outlet gives out whatever is in its own plug, unchanged.
    public override float Level(int depth) => Fed(depth);

    public override void Tick(float dt)
    {
        // Its only control is the colour button; power passes through without a tick.
        if (ButtonPressed(HoldingHand())) NextColour();
    }
}
