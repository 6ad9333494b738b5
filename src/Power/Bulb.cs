using System;
using UnityEngine;

namespace ValvaRel.Power
{
    /// <summary>A bulb on its own socket, switched by a rocker on the body.</summary>
    public class Bulb : PowerItem
    {
        public Bulb(GameObject prop, Rigidbody body) : base("Bulb", prop, body, Mass, 1.3f)
        {
            // Everything hangs off this frame, moved back by the socket anchor so the socket face
            // sits at the prop's origin.
            GameObject origin = new("ValneLioBulbOrigin");
            origin.layer = layer;
            frame = origin.transform;
            frame.SetParent(shell.parts, false);
            frame.localPosition = -Holder;
            // Collider sizes and positions are in the frame's space, in metres.
            Box(new Vector3(0f, -0.004f, -0.011f), new Vector3(0.034f, 0.046f, 0.022f));
            Capsule(new Vector3(0f, -0.004f, -0.044f), 0.022f, 0.07f);
            Capsule(new Vector3(0f, 0.012f + 0.060f, -0.044f), 0.0225f, 0.09f);
            // Mass is recalculated once all the colliders above have been added.
            shell.RecalculateMass();
            Material accent = ElectricAssets.PaletteMaterial(shell.template, -1);
            GameObject model = Model(frame, "bulb", accent);
            // Without the model the bulb still works, shown only by the parts that load.
            if (model == null)
                MelonLoader.MelonLogger.Warning("Bulb model is missing (UserData/" + AssetFiles.Root + "/electric/bulb.mesh)");
            Material metal = ElectricAssets.PaletteMaterial(shell.template, -1);
            GameObject globe = Model(frame, "bulb_globe", metal);
            GameObject rocker = new("ValneLioBulbRocker");
            rocker.layer = layer;
            rocker.transform.SetParent(frame, false);
            rocker.transform.localPosition = RockerAt;
            this.rocker = rocker.transform;
            Model(this.rocker, "bulb_rocker", accent);
            GameObject light = new("ValneLioBulbLight");
            light.layer = layer;
            light.transform.SetParent(frame, false);
            light.transform.localPosition = Light;
            // The glow lights the globe's renderer when its model loaded; without it only the
            // light is driven.
            glow = new Glow(globe != null ? globe.GetComponent<Renderer>() : null, metal, null,
                new Color(1f, 0.93f, 0.82f), light.transform, 1f, Range);
            sound = ElectricAssets.Source(light, 0.3f, 8f);
            // Sets the rocker to match On, which starts true.
            Rock();
            bool baseGrip = Handles.Fixed(body, frame, new Vector3(0f, -0.004f, -0.044f), Vector3.up,
                Vector3.forward, 0.022f, 0.024f, colliders, true) != null;
            // When the base grip was made the shell's ball grip is hidden, so the bulb is held by
            // its base alone.
            if (baseGrip)
                shell.HideBallGrip();
            feed = new Plug(this, Shape, frame, colliders, baseGrip);
            plugs.Add(feed);
        }

        /// <summary>Whether the bulb is switched on.</summary>
        public bool On { get; private set; } = true;

        void Rock()
        {
            // The rocker tips 9 degrees one way when on and 9 degrees the other way when off.
            rocker.localRotation = Quaternion.Euler(0f, 0f, On ? 9f : -9f);
        }

        public override void Tick(float dt)
        {
            // A press flips the state once per press, with a click played.
            if (ButtonPressed(HoldingHand()))
            {
                On = !On;
                Rock();
                ElectricAssets.Play(sound, "switch", 0.5f, 1.2f);
            }
            // Switched off means no light whatever the feed; on, it follows what is fed.
            glow.Set(On ? Fed() : 0f, dt, Brightness, Range);
        }

        const float Mass = 0.15f;

        /// <summary>The socket-face anchor in the prop's frame — on the base's back face.</summary>
        static readonly Vector3 Holder = new(0f, 0f, -0.044f);
        /// <summary>Where the lit part sits: just above the base.</summary>
        static readonly Vector3 Light = new(0f, 0.0935f, -0.044f);
        /// <summary>Where the rocker sits: off to the side of the base.</summary>
        static readonly Vector3 RockerAt = new(0.012f + 0.0135f, -0.012f, -0.044f);

        /// <summary>Brightness of the glow when the bulb is on.</summary>
        public static float Brightness = 1.2f;

        /// <summary>Reach of the bulb's light.</summary>
        public static float Range = 5f;

        static readonly PlugShape Shape = new PlugShape
        {
            kind = SocketKind.Power,
            gripAt = Holder,
            pinReach = 0.019f,
            reach = 0.11f,
            aim = 70f
        };

        readonly Glow glow;
        readonly Transform rocker;
        readonly AudioSource sound;
    }
}
