using System;
using System.Reflection;
using HarmonyLib;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.Warehouse;
using MelonLoader;
using UnityEngine;

namespace ValvaRel
{
    //
    // Hides the mod's own spawnables as the pool spawns them. A postfix on Poolee's
    // parameterless OnSpawnEvent / OnSpawn checks the spawnable crate's barcode. For a
    // crate of the motor's, every renderer that is not under one of the mod's own objects
    // is switched off, and every body without a build parented under it is released from
    // the motor manager.
    //
    public static class SpawnGuard
    {
        /// <summary>
        /// Tries both method names. One that is absent is skipped and one that fails is logged, so
        /// either patch can be in place without the other.
        /// </summary>
        public static void Apply(Harmony harmony)
        {
            int patched = 0;
            foreach (string name in new[] { "OnSpawnEvent", "OnSpawn" })
            {
                try
                {
                    // Type.EmptyTypes matches only the parameterless overload, and DeclaredMethod
                    // looks only at methods declared on Poolee itself.
                    MethodInfo? target = AccessTools.DeclaredMethod(typeof(Poolee), name, Type.EmptyTypes);
                    if (target == null) continue;
                    harmony.Patch(target, postfix: new HarmonyMethod(typeof(SpawnGuard), nameof(Spawned)));
                    patched++;
                }
                catch (Exception ex)
                {
                    MelonLogger.Warning($"Spawn guard: Poolee.{name} could not be patched: {ex.Message}");
                }
            }

            if (patched > 0) MelonLogger.Msg("Spawn guard: the mod's spawnables are hidden as they appear");
            else MelonLogger.Warning("Spawn guard: not in place; a baseball may show for a moment when one of the mod's things is spawned");
        }

        /// <summary>
        /// Harmony fills __instance by parameter name. Every exception is caught and logged so
        /// nothing thrown here reaches the game's spawn path.
        /// </summary>
        private static void Spawned(Poolee __instance)
        {
            try
            {
                if (__instance == null) return;

                SpawnableCrate crate = __instance.SpawnableCrate;
                if (crate == null || crate.Barcode == null) return;
                // Only crates whose barcode ID the motor claims are touched; every other spawn
                // passes through unchanged.
                if (!Motor.MotorCrate.IsOurs(crate.Barcode.ID)) return;

                // The true argument includes inactive children, so parts activated later are
                // already hidden. forceRenderingOff leaves the renderer component enabled.
                foreach (Renderer r in __instance.GetComponentsInChildren<Renderer>(true))
                    if (r != null && !Ours(r.transform, __instance.transform))
                        r.forceRenderingOff = true;

                Rigidbody[] bodies = __instance.GetComponentsInChildren<Rigidbody>(true);
                // A body with a direct child named ValneLio carries a build and stays with the
                // motor manager.
                foreach (Rigidbody rb in bodies)
                    if (rb != null && !Built(rb)) Motor.MotorManager.Forget(rb);
            }
            catch (Exception ex)
            {
                MelonLogger.Warning($"Spawn guard: {ex.Message}");
            }
        }

        // Whether the transform, or any parent of it below the root, carries one of the
        // mod's own names.
        private static bool Ours(Transform at, Transform root)
        {
            // The walk stops before root, so the root's own name is never checked and a renderer
            // on the Poolee object itself never counts as ours.
            for (Transform t = at; t != null && t != root; t = t.parent)
                if (t.name.StartsWith("ValneLio", StringComparison.Ordinal)) return true;
            return false;
        }

        // Whether the body has one of the mod's own objects as a direct child.
        private static bool Built(Rigidbody body)
        {
            Transform t = body.transform;
            for (int i = 0; i < t.childCount; i++)
            {
                Transform child = t.GetChild(i);
                if (child != null && child.name.StartsWith("ValneLio", StringComparison.Ordinal)) return true;
            }
            return false;
        }
    }
}
