using BoneLib.BoneMenu;
using Il2CppSLZ.Marrow;
using MelonLoader;
using UnityEngine;

namespace ValvaRel.Power
{
    /// <summary>
    /// A wall switch: a box with a rocker that tilts to on and off.
    ///
    /// A touch or the trigger of the hand holding it flips it, and its state goes out
    /// as its signal.
    /// </summary>
    public class WallSwitch : PowerItem
    {
        /// <summary>
        /// The wall switch adds only a light weight to whatever it is stuck on.
        /// </summary>
        private const float Mass = 0.15f;
        private const float Tilt = 8f;

        readonly Transform rocker;

        /// <summary>
        /// The rocker sits just proud of the box face; PressAt lies further out, where a fingertip
        /// meets it.
        /// </summary>
        static readonly Vector3 RockerAt = new Vector3(0f, 0f, 0.007f);
        static readonly Vector3 PressAt = new Vector3(0f, 0f, 0.02f);

        readonly AudioSource sound;

        bool touched;

        public bool On { get; private set; }

        public override bool SignalOut => On;

        /// <summary>
        /// The box collider doubles as the handle's collider, so both must be built before
        /// HandlesDone.
        /// </summary>
        public WallSwitch(GameObject prop, Rigidbody body) : base("Switch", prop, body, Mass)
        {
            Collider box = Box(new Vector3(0f, 0f, -0.0085f), new Vector3(0.088f, 0.088f, 0.043f));
            shell.RecalculateMass();
            Handle(new Vector3(0f, 0f, -0.012f), Vector3.up, Vector3.right, 0.026f, 0.022f, box);
            HandlesDone();

            var paint = ElectricAssets.PaletteMaterial(shell.template, -1);
            if (Model(frame, "switch", paint) == null)
                MelonLogger.Warning($"Switch model is missing (UserData/{AssetFiles.Root}/electric/switch.mesh)");

            var rockerObj = new GameObject("ValneLioSwitchRocker");
            rockerObj.layer = layer;
            rockerObj.transform.SetParent(frame, false);
            rockerObj.transform.localPosition = RockerAt;
            rocker = rockerObj.transform;
            Model(rocker, "switch_rocker", paint);

            AddPort(new Vector3(0f, -0.042f, -0.017f), Vector3.down, true);

            sound = ElectricAssets.Source(body.gameObject, 0.3f, 8f);
            // Sets the rocker to match the starting off state, leaning by +Tilt.
            Rock();
        }

        public override void Tick(float dt)
        {
            Hand holder = HoldingHand();

            // A hand going near the switch flips it once, on the way in. While the hand
            // stays there it does nothing, so the switch is not flipped back by the hand
            // still sitting on it.
            bool near = Touched(frame.TransformPoint(PressAt), 0.022f);
            // A held switch ignores touch and answers only its holder's trigger, so gripping it
            // cannot flip it; the touch is still remembered, so letting go does not flip it either.
            bool pressed = holder == null && near && !touched || TriggerPulled(holder);
            // Stored after the test, so the next tick sees whether the hand was already there.
            touched = near;
            if (!pressed)
                return;

            On = !On;
            Rock();
            ElectricAssets.Play(sound, "switch", 0.7f);
        }

        /// The rocker leans, it does not turn over.
        void Rock() => rocker.localRotation = Quaternion.Euler(On ? -Tilt : Tilt, 0f, 0f);
    }
}
