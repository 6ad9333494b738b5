using System.Collections.Generic;
using BoneLib;
using BoneLib.BoneMenu;
using Il2CppSLZ.Marrow.Pool;
using MelonLoader;
using UnityEngine;

namespace ValvaRel.Motor
{
    /// <summary>
    /// Finds when a mod crate is spawned and builds its device on it.
    /// The prop scan is how every spawn path is caught, so the manager never has to
    /// hook SpawnCrate itself.
    /// </summary>
    public static class MotorManager
    {
        /// <summary>Bodies already scanned, so a crate is not built twice.</summary>
        static readonly HashSet<int> scannedBodies = new HashSet<int>();

        static float nextScan;

        /// <summary>Scan for a mod crate at a fixed cadence rather than every frame.</summary>
        const float ScanInterval = 0.05f;
        const float ScanRadius = 30f;

        /// <summary>Called every update.</summary>
        public static void Update()
        {
            // Nothing is scanned until registration has made the part barcode known.
            if (!MotorCrate.Ready || Time.time < nextScan)
                return;

            nextScan = Time.time + ScanInterval;

            Transform head = Player.Head;
            if (head == null)
                return;

            // Only bodies within 30 m of the head are seen, so spawns further away wait until the
            // player comes near.
            foreach (Collider collider in Physics.OverlapSphere(head.position, ScanRadius))
            {
                if (collider == null)
                    continue;

                Rigidbody body = collider.attachedRigidbody;
                // Add returns false for a body already seen, so every body is checked just once
                // until Forget or Clear.
                if (body == null || !scannedBodies.Add(body.GetInstanceID()))
                    continue;

                Poolee poolee = body.GetComponentInParent<Poolee>();
                if (poolee == null || poolee.SpawnableCrate == null || poolee.SpawnableCrate.Barcode == null)
                    continue;

                string barcode = poolee.SpawnableCrate.Barcode.ID;
                if (!MotorCrate.Builders.TryGetValue(barcode, out System.Action<GameObject, Rigidbody> build))
                    continue;

                GameObject prop = poolee.gameObject;
                Rigidbody owned = body;
                // May swap both prop and body for the shell's own, and build then gets the swapped
                // pair.
                PropShell.TakeOwnBody(ref prop, ref owned);

                build(prop, owned);
                Tools.SpawnPreview.Built(barcode, prop);
            }
        }

        /// <summary>Let a body be scanned once more.</summary>
        public static void Forget(Rigidbody body)
        {
            if (body != null)
                scannedBodies.Remove(body.GetInstanceID());
        }

        public static void Clear()
        {
            scannedBodies.Clear();
        }
    }
}
