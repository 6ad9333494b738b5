/*
 * Sets up the mod once at start, then drives its managers on every update and fixed update. Setup
 * narrows the device kinds, applies the Harmony patches, hooks level unloads, registers crates
 * when the warehouse is ready, and builds one menu page that the power, grab-assist and grip code
 * add to. MotorManager.Update runs before PowerManager.Update, so a device built from a crate
 * found this frame already exists when power updates.
 */
using System;
using BoneLib;
using BoneLib.BoneMenu;
using BoneLib.Notifications;
using MelonLoader;
using UnityEngine;
using ValvaRel;
using ValvaRel.Devices;
using ValvaRel.Motor;

[assembly: MelonInfo(typeof(SyleTra.Electricity), "ValneLio Electricity", "1.0.0", "ValneLio")]
[assembly: MelonGame]

namespace SyleTra
{
    /// <summary>
    /// The electricity mod: it limits the devices to its own set, hooks the level and
    /// warehouse events, builds its menu page and drives the managers each frame.
    /// </summary>
    public class Electricity : MelonMod
    {
        static readonly string[] Items =
        {
            "Generator", "Power Strip", "Extension Cord", "Signal Cable", "Dimmer",
            "Lamp", "Bulb", "Motor", "Warning Light", "Electromagnet",
            "Small Electromagnet", "Motion Sensor" };

        public override void OnInitializeMelon()
        {
            AssetFiles.Root = "SyleTra";
            // This keeps only the kinds that Items also names, in PowerManager's own order. It
            // runs before the warehouse hook, so MotorCrate.Register makes crates only for these
            // kinds.
            ValvaRel.Power.PowerManager.Kinds = Array.FindAll(ValvaRel.Power.PowerManager.Kinds, kind => Array.IndexOf(Items, kind) >= 0);
            Grips.Apply(HarmonyInstance);
            ValvaRel.Tools.SpawnPreview.Apply(HarmonyInstance);
            SpawnGuard.Apply(HarmonyInstance);

            Hooking.OnLevelUnloaded += PropShell.ForgetLevel;
            Hooking.OnLevelUnloaded += Grips.ForgetLevel;
            Hooking.OnLevelUnloaded += Handles.ForgetLevel;
            Hooking.OnLevelUnloaded += GrabAssist.ForgetLevel;
            Hooking.OnLevelUnloaded += MotorManager.Clear;
            // Unloading clears the scanned bodies, the claimed parts and the pending part
            // requests.
            Hooking.OnLevelUnloaded += DeviceManager.Clear;

            // Register returns once PartBarcode is set, so a repeated event adds nothing.
            Hooking.OnWarehouseReady += MotorCrate.Register;

            Page root = Page.Root.CreatePage("ValneLio Electricity", new Color(1f, 0.85f, 0.2f));

            ValvaRel.Power.PowerManager.Initialize(root);
            GrabAssist.Initialize(root);
            Grips.Initialize(root);

            MelonLogger.Msg("ValneLio Electricity ready (BoneMenu > ValneLio Electricity)");
        }

        public override void OnUpdate()
        {
            MotorManager.Update();
            ValvaRel.Power.PowerManager.Update();
            ValvaRel.Tools.SpawnPreview.Update();
            Grips.Update();
            GrabAssist.Update();
        }

        public override void OnFixedUpdate()
        {
            ValvaRel.Tools.JointFirm.FixedUpdate();
            ValvaRel.Power.PowerManager.FixedUpdate();
        }
    }
}
