using BoneLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;
using MelonLoader;
using ValvaRel.Tools;
using UnityEngine;

namespace ValvaRel.Power
{
    /// <summary>
    /// A lamp on a stand. With power it shines; without, it is a prop.
    ///
    /// The trigger switches it and the button changes its colour.
    /// </summary>
    public class Lamp : PowerItem
    {
        private const float Mass = 2.5f;

        private readonly Glow            glow;
        private readonly AudioSource     sound;

        public bool On { get; private set; } = true;

        public Lamp(GameObject prop, Rigidbody body) : base("Lamp", prop, body, Mass, 1f, false)
        {
            // The foot, the stem, the neck and the shade.
            Box(new Vector3(0f, 0.0065f, 0f), new Vector3(0.096f, 0.013f, 0.096f));
            // The stem and neck are kept because the handles below are attached to them.
            Collider stem = Capsule(new Vector3(0f, 0.136f, 0f), 0.056f, 0.25f, 1);
            Collider neck = Capsule(new Vector3(0f, 0.285f, 0f), 0.013f, 0.08f, 1);
            Box(new Vector3(0f, 0.37f, 0f), new Vector3(0.2f, 0.19f, 0.2f));
            // Mass is recalculated only after all four colliders exist, so the shell takes in the
            // whole shape.
            shell.RecalculateMass();

            // Grabbed at the neck or the stem.
            Handle(new Vector3(0f, 0.285f, 0f), Vector3.up, Vector3.forward, 0.013f, 0.02f, neck);
            Handle(new Vector3(0f, 0.13f, 0f), Vector3.up, Vector3.forward, 0.05f, 0.07f, stem);
            HandlesDone();

            Material look = ElectricAssets.Lit(shell.template, "lamp", "lamp_normal", null);
            GameObject model = Model(frame, "lamp", look);
            if (model == null)
                MelonLogger.Warning("Lamp model is missing (UserData/"
                                    + AssetFiles.Root + "/electric/lamp.mesh)");

            // The light hangs off an object of its own inside the shade.
            GameObject bulb = new GameObject("ValneLioLampBulb");
            bulb.layer = layer;
            bulb.transform.SetParent(frame, false);
            // The bulb is placed inside the shade; Glow adds its light as a child of this object,
            // so the light moves with the frame.
            bulb.transform.localPosition = Bulb;
            glow = new Glow(model != null ? model.GetComponent<Renderer>() : null, look,
                            ElectricAssets.Texture("lamp_glow", false),
                            new Color(1f, 0.82f, 0.6f), bulb.transform, 1f, Range);

            // The wire goes in through the base, behind.
            sound = ElectricAssets.Source(bulb, 0.3f, 8f);
            AskForPlug(CordFrom, Vector3.back);
        }

        public override void Tick(float dt)
        {
            Hand hand = HoldingHand();
            // Each pull flips the state, and the click plays whether or not there is power.
            if (TriggerPulled(hand)) { On = !On; ElectricAssets.Play(sound, "switch", 0.6f,
                                                                     0.85f); }
            if (ButtonPressed(hand)) NextColour();

            // Switched off, the lamp fades down through Glow rather than going dark at once;
            // Brightness and Range are read every frame, so changing them takes effect live.
            glow.Set(On ? Fed(0) : 0f, dt, Brightness, Range);
        }

        private static readonly Vector3 Bulb    = new Vector3(0f, 0.34f, 0f);  // inside the shade
        private static readonly Vector3 CordFrom = new Vector3(0f, 0.008f, -0.047f);

        /// <summary>Intensity multiplier and reach, applied to the bulb every frame.</summary>
        public static float Brightness = 1.6f;
        public static float Range      = 6f;
    }
}
