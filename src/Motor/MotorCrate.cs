using System.Collections.Generic;
using MelonLoader;
using UnityEngine;

namespace ValvaRel.Motor
{
    /// <summary>
    /// Registers this mod's spawnables with the warehouse under a pallet of its own.
    /// Every crate borrows the baseball crate's asset references and is then given its
    /// own name.
    /// </summary>
    public static class MotorCrate
    {
        private const string Baseball = "c1534c5a-837c-43ca-b4b5-33d842617365";

        /// <summary>The barcode of the part crate that plugs and handles spawn as.</summary>
        public static string PartBarcode { get; private set; }

        /// <summary>Whether parts can be spawned at all, so a caller can fall back.</summary>
        public static bool Ready => PartBarcode != null;

        private static Il2CppSLZ.Marrow.Warehouse.Pallet pallet;

        /// <summary>
        /// Called once the marrow warehouse is up, to add the mod's spawnables.
        /// </summary>
        public static void Register()
        {
            try
            {
                Il2CppSLZ.Marrow.Warehouse.AssetWarehouse warehouse = Il2CppSLZ.Marrow.Warehouse.AssetWarehouse.Instance;
                // Ready is true after a first run, so a repeat warehouse event does not register
                // twice.
                if (warehouse == null || Ready)
                    return;

                if (!warehouse.TryGetCrate(new Il2CppSLZ.Marrow.Warehouse.Barcode(Baseball), out Il2CppSLZ.Marrow.Warehouse.SpawnableCrate baseball) || baseball == null)
                {
                    MelonLogger.Warning("Electricity: spawnables not registered, the baseball crate was not found");
                    return;
                }

                pallet = Il2CppSLZ.Marrow.Warehouse.Pallet.CreatePallet("ValneLio Electricity", "EXAMPLEAUTHOR", true);
                // Kept from being unloaded with unused assets, as the pallet has no asset file of
                // its own.
                pallet.hideFlags = HideFlags.DontUnloadUnusedAsset;

                // Keyed by display name.
                var lookup = new Dictionary<string, Il2CppSLZ.Marrow.Warehouse.SpawnableCrate>();

                // One crate per enabled device kind, so the kinds must be filtered before this
                // runs.
                foreach (string kind in Power.PowerManager.Kinds)
                    lookup[kind] = MakeCrate(baseball, kind, Power.PowerManager.Describe(kind));

                // One shape serves every plug and every handle, so it stays hidden from the
                // spawn menu.
                Il2CppSLZ.Marrow.Warehouse.SpawnableCrate part = MakeCrate(
                    baseball,
                    "Electricity Part",
                    "Internal: the base of a plug or a handle.");
                // Redacted keeps the part crate out of the spawn menu while it can still be
                // spawned by barcode.
                part.Redacted = true;

                // The pallet is added before its crates are; crates already in the warehouse are
                // skipped.
                warehouse.AddPallet(pallet);

                foreach (Il2CppSLZ.Marrow.Warehouse.SpawnableCrate crate in crates)
                    if (!warehouse.HasCrate(crate.Barcode))
                        warehouse.AddCrate(crate);

                // PartBarcode is set only once everything is added, so Ready turns true only on
                // success.
                PartBarcode = part.Barcode.ID;
                Builders[PartBarcode] = Devices.DeviceManager.BuildPart;

                foreach (KeyValuePair<string, Il2CppSLZ.Marrow.Warehouse.SpawnableCrate> entry in lookup)
                {
                    // Copied into a local so each builder lambda captures its own kind.
                    string kind = entry.Key;
                    string barcode = entry.Value.Barcode.ID;
                    Power.PowerManager.Barcodes[kind] = barcode;

                    Builders[barcode] = (prop, body) => Power.PowerManager.Build(kind, prop, body);

                    // The spawn preview gets the device's own model.
                    string meshName = kind switch
                    {
                        "Generator" => "generator",
                        "Power Strip" => "strip",
                        "Lamp" => "lamp",
                        "Extension Cord" => "coupler",
                        "Electromagnet" => "magnet_large",
                        "Motion Sensor" => "sensor",
                        _ => null,
                    };
                    if (meshName != null)
                        Tools.SpawnPreview.Register(entry.Value, Power.ElectricAssets.Mesh(meshName));
                }

                foreach (Il2CppSLZ.Marrow.Warehouse.SpawnableCrate crate in crates)
                    if (!crate.Redacted) Tools.SpawnPreview.RegisterKept(crate);

                MelonLogger.Msg("Electricity: " + lookup.Count + " spawnables registered");
            }
            catch (System.Exception exception)
            {
                MelonLogger.Error($"Electricity: spawnables not registered: {exception}");
            }
        }

        /// <summary>
        /// Keyed by crate barcode; the scanner builds only props whose barcode is listed here.
        /// </summary>
        public static readonly Dictionary<string, System.Action<GameObject, Rigidbody>> Builders = new Dictionary<string, System.Action<GameObject, Rigidbody>>();

        private static readonly List<Il2CppSLZ.Marrow.Warehouse.SpawnableCrate> crates = new List<Il2CppSLZ.Marrow.Warehouse.SpawnableCrate>();

        /// <summary>
        /// Whether a barcode is one of this mod's spawnables rather than one from another
        /// mod. Keyed by barcode, because that is what is unique.
        /// </summary>
        public static bool IsOurs(string barcode)
            => barcode != null && Builders.ContainsKey(barcode);

        /// <summary>
        /// The baseball crate already carries the asset references this mod needs, so the
        /// new crate copies those rather than filling the asset reference fields directly.
        /// </summary>
        private static Il2CppSLZ.Marrow.Warehouse.SpawnableCrate MakeCrate(
            Il2CppSLZ.Marrow.Warehouse.SpawnableCrate baseball,
            string title,
            string description)
        {
            // Built with the baseball's main asset, so the spawn gives the baseball prop, which
            // the builder then turns into the device.
            Il2CppSLZ.Marrow.Warehouse.SpawnableCrate crate = Il2CppSLZ.Marrow.Warehouse.Crate.CreateCrateT<Il2CppSLZ.Marrow.Warehouse.SpawnableCrate>(pallet, title, baseball.MainAsset);
            crate.hideFlags = HideFlags.DontUnloadUnusedAsset;
            crate.Description = description;

            crate.MainGameObject = baseball.MainGameObject;
            crate.PreviewMesh = baseball.PreviewMesh;
            crate.ColliderBounds = baseball.ColliderBounds;
            crate.Tags = baseball.Tags;
            crate.BoneTags = baseball.BoneTags;
            crate.Unlockable = false;
            crate.Redacted = false;

            // Each crate is added to the pallet only once, and also kept in the mod's own list for
            // registering and previews.
            if (!pallet.Crates.Contains(crate))
                pallet.Crates.Add(crate);

            crates.Add(crate);

            return crate;
        }
    }
}
