/*
 * Builds grab handles on movable bodies and takes them off again. Pose finds and caches a hand
 * shape by name, first among loaded HandPose objects and then from a handpose asset bundle on
 * disk. Fixed and Sliding both go through Make, which builds a holder object and gives it a
 * trigger capsule, a TargetGrip or CylinderGrip and a ForcePullGrip. Make then hands the holder to
 * the body's InteractableHost, records the grip under the body in made, and registers it with
 * GrabAssist. Clear uses that record to undo one body's handles, and ForgetLevel empties it
 * between levels.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;
using MelonLoader;
using UnityEngine;

namespace ValvaRel
{
    // The grab points on movable objects, made the way the game makes its own:
    //
    //   A child of the object, under InteractableHost.DecorateHostOnChildGrips,
    //   holding a trigger capsule and a grip that uses the game's own hand
    //   shape ("CylinderGripSmall").
    //
    //   Every call is wrapped, so a handle that cannot be made never stops the
    //   caller.
    public static class Handles
    {
        /// <summary>
        /// Poses already found, keyed by the name they were asked for. An entry that now reads as
        /// null is searched for again, because Pose only returns a cached pose that is not null.
        /// </summary>
        static readonly Dictionary<string, HandPose> poses = new Dictionary<string, HandPose>();
        /// <summary>
        /// Names that were not found once. Pose returns null for them at once without searching,
        /// and ForgetLevel does not empty this set.
        /// </summary>
        static readonly HashSet<string> missing = new HashSet<string>();

        // The game's own hand shape by name.  One that is not already loaded is
        // read out of the game's own handpose asset bundles.
        public static HandPose Pose(string name)
        {
            HandPose pose;
            if (poses.TryGetValue(name, out pose) && pose != null)
            {
                return pose;
            }

            if (missing.Contains(name))
            {
                return null;
            }

            try
            {
                // The name is matched without regard to case, and the first match ends the search.
                foreach (UnityEngine.Object o in Resources.FindObjectsOfTypeAll<HandPose>())
                {
                    HandPose found = o != null ? o.TryCast<HandPose>() : null;
                    if (found != null && string.Equals(found.name, name, StringComparison.OrdinalIgnoreCase))
                    {
                        pose = found;
                        break;
                    }
                }

                if (pose == null)
                {
                    // The bundle folder on disk is read only when no loaded pose matches.
                    pose = FromFile(name);
                }
            }
            catch (Exception e)
            {
                MelonLogger.Warning("Handles: the hand shape " + name + " could not be read: " + e.Message);
            }

            if (pose == null)
            {
                missing.Add(name);
                MelonLogger.Warning("Handles: the game's hand shape " + name + " was not found; items keep their old grip");
                return null;
            }

            // This flag keeps Unity's unused-asset cleanup from unloading the pose while it is
            // cached.
            pose.hideFlags = HideFlags.DontUnloadUnusedAsset;
            poses[name] = pose;

            MelonLogger.Msg("Handles: using the game's hand shape " + pose.name);

            return pose;
        }

        static HandPose FromFile(string name)
        {
            string folder = Path.Combine(Application.streamingAssetsPath, "aa", "StandaloneWindows64", "deduped_assets_handpose");
            if (!Directory.Exists(folder))
            {
                return null;
            }

            // Files are matched by the lowercased name, then an underscore and any suffix, for
            // example "cylindergripsmall_*.bundle". Only the first file returned is opened.
            string[] files = Directory.GetFiles(folder, name.ToLowerInvariant() + "_*.bundle");
            if (files.Length == 0)
            {
                return null;
            }

            AssetBundle bundle = AssetBundle.LoadFromFile(files[0]);
            if (bundle == null)
            {
                // The bundle may already be loaded, in which case opening the
                // file again fails; it is then looked for among the loaded ones.
                string which = Path.GetFileName(files[0]).ToLowerInvariant();

                foreach (AssetBundle loaded in AssetBundle.GetAllLoadedAssetBundles_Native())
                {
                    // Any loaded bundle whose name contains the pose name, case ignored, is
                    // searched. The first HandPose in it is returned, whatever that pose's own
                    // name is.
                    if (loaded == null || !loaded.name.ToLowerInvariant().Contains(name.ToLowerInvariant()))
                    {
                        continue;
                    }

                    foreach (UnityEngine.Object made in loaded.LoadAllAssets())
                    {
                        HandPose hand = made != null ? made.TryCast<HandPose>() : null;
                        if (hand != null)
                        {
                            return hand;
                        }
                    }
                }

                MelonLogger.Warning("Handles: " + which + " could not be opened");
                return null;
            }

            HandPose found = null;

            try
            {
                // Here too the first HandPose in the bundle is taken, without checking its name.
                foreach (UnityEngine.Object made in bundle.LoadAllAssets())
                {
                    HandPose hand = made != null ? made.TryCast<HandPose>() : null;
                    if (hand != null)
                    {
                        found = hand;
                        break;
                    }
                }

                return found;
            }
            finally
            {
                // Unload(false) releases the bundle but keeps the assets already loaded from it,
                // so the returned pose stays usable after the finally block.
                bundle.Unload(false);
            }
        }

        // The shape name the game uses for an object it can be held by.
        public const string HandleShape = "CylinderGripSmall";

        private const int GripLayer = 15;

        // A fixed handle - the game's plain TargetGrip - on a holder the caller
        // puts where the handle wants, sized by the radius it wraps.
        public static Grip Fixed(Rigidbody body, Transform parent, Vector3 centre, Vector3 axis, Vector3 across, float radius, float halfLength, IList<Collider> solids, bool eitherWay = true)
        {
            return Make(false, body, parent, centre, axis, across, radius, halfLength, solids, eitherWay);
        }

        // A sliding handle - the game's CylinderGrip - along the holder's axis.
        public static Grip Sliding(Rigidbody body, Transform parent, Vector3 centre, Vector3 axis, Vector3 across, float radius, float halfLength, IList<Collider> solids)
        {
            return Make(true, body, parent, centre, axis, across, radius, halfLength, solids, true);
        }

        static Grip Make(bool sliding, Rigidbody body, Transform parent, Vector3 centre, Vector3 axis, Vector3 across, float radius, float halfLength, IList<Collider> solids, bool eitherWay)
        {
            try
            {
                // The host is looked for from the body upward. Without a host, a pose or a parent,
                // nothing is built and null is returned.
                InteractableHost host = body != null ? body.GetComponentInParent<InteractableHost>() : null;
                HandPose shape = Pose(HandleShape);
                if (host == null || shape == null || parent == null)
                {
                    return null;
                }

                axis = axis.normalized;
                // The across direction is made perpendicular to the axis. If it was parallel to
                // the axis, the projection has almost no length and fails the 0.5 test. World up
                // is then used instead, or world forward when the axis is within about 26 degrees
                // of vertical (|y| of 0.9 or more).
                across = Vector3.ProjectOnPlane(across, axis).normalized;
                if (across.sqrMagnitude < 0.5f)
                {
                    across = Vector3.ProjectOnPlane(Mathf.Abs(axis.y) < 0.9f ? Vector3.up : Vector3.forward, axis).normalized;
                }

                GameObject g = new GameObject("ValneLioHandle");
                // The holder stays inactive while its components are set up. It is activated at
                // the last step, just before the host takes it.
                g.SetActive(false);
                g.layer = GripLayer;
                g.transform.SetParent(parent, false);
                g.transform.localPosition = centre;
                // LookRotation(across, axis) points the holder's local up along the handle axis.
                // That is the capsule's direction 1 and the holder.up that GrabAssist measures
                // along.
                g.transform.localRotation = Quaternion.LookRotation(across, axis);
                g.transform.localScale = Vector3.one;

                // The interaction box the hands are matched against, padded
                // along its run.
                CapsuleCollider zone = g.AddComponent<CapsuleCollider>();
                zone.isTrigger = true;
                zone.direction = 1;
                // The zone is the grip radius plus 2 cm, but never under 3.5 cm, and its height
                // covers the segment plus both caps. For radius 0.01 and halfLength 0.1, the
                // radius is max(0.03, 0.035) = 0.035 and the height is 0.2 + 0.07 = 0.27.
                zone.radius = Mathf.Max(radius + 0.02f, 0.035f);
                zone.height = halfLength * 2f + zone.radius * 2f;

                GameObject targetObject = new GameObject("ValneLioHandleTarget");
                targetObject.transform.SetParent(g.transform, false);
                // This rotation turns the target's forward onto the holder's up, so the target
                // faces along the handle axis.
                targetObject.transform.localRotation = Quaternion.LookRotation(Vector3.up, Vector3.forward);

                TargetGrip grip;
                if (sliding)
                {
                    CylinderGrip cyl = g.AddComponent<CylinderGrip>();
                    cyl.dynamicFriction = 0.7f;
                    cyl.staticFriction = 0.9f;
                    // The sliding limit equals halfLength, which matches the segment length used
                    // for the zone.
                    cyl.limit = halfLength;
                    cyl.hasCapA = true;
                    cyl.hasCapB = true;
                    cyl.ignoreFlipOnZ = false;
                    cyl.rotationalFrictionMult = 1f;
                    cyl.aspectRatio = 2f;
                    cyl.variableRadius = false;
                    cyl.RadiusCurve = new AnimationCurve();
                    grip = cyl;
                }
                else
                {
                    grip = g.AddComponent<TargetGrip>();
                }

                grip.isThrowable = true;
                grip.ignoreGripTargetOnAttach = false;
                grip.handPose = shape;
                grip.primaryMovementAxis = Vector3.forward;
                grip.secondaryMovementAxis = Vector3.up;
                grip.gripOptions = InteractionOptions.IsSwappable;
                grip.priority = 3f;
                grip.minBreakForce = float.PositiveInfinity;
                grip.maxBreakForce = float.PositiveInfinity;
                grip.defaultGripDistance = float.PositiveInfinity;
                grip.radius = radius;
                grip.targetTransform = targetObject.transform;

                grip.rotationLimit = 180f;
                grip.rotationPriorityBuffer = 20f;
                // eitherWay sets targetFlipOnPrimaryAxis, and Sliding always passes true.
                grip.targetFlipOnPrimaryAxis = eitherWay;
                grip.targetFlipOnTertiaryAxis = false;

                // The curve is 0 at 0 degrees and rises to ±30 at ±50 degrees. From there out to
                // ±180 it stays flat at ±30.
                AnimationCurve curve = new AnimationCurve();
                curve.AddKey(-180f, -30f);
                curve.AddKey(-50f, -30f);
                curve.AddKey(0f, 0f);
                curve.AddKey(50f, 30f);
                curve.AddKey(180f, 30f);
                grip.handleAmplifyCurve = curve;

                var shapes = new List<Collider>();

                // Only colliders that are not triggers are kept. A null solids list gives an empty
                // array.
                if (solids != null)
                {
                    foreach (Collider col in solids)
                    {
                        if (col != null && !col.isTrigger)
                        {
                            shapes.Add(col);
                        }
                    }
                }

                // The solid colliders of the body the handle belongs to.
                Il2CppReferenceArray<Collider> additional = new Il2CppReferenceArray<Collider>(shapes.Count);
                for (int i = 0; i < shapes.Count; i++)
                {
                    additional[i] = shapes[i];
                }
                grip.additionalGripColliders = additional;

                // A ForcePullGrip already on the holder is reused; otherwise one is added. Either
                // way it is pointed at this grip.
                ForcePullGrip pull = g.GetComponent<ForcePullGrip>();
                if (pull == null)
                {
                    pull = g.AddComponent<ForcePullGrip>();
                }
                pull._grip = grip;
                pull.maxForce = 200f;
                pull.maxSpeed = 6f;

                g.SetActive(true);
                // The host is decorated only after activation, so the holder it receives is
                // already fully set up and active.
                host.DecorateHostOnChildGrips(g.transform);

                List<Grip> list;
                // Grips are grouped by the body's native pointer, so Clear can find every handle
                // made on that body.
                if (!made.TryGetValue(body.Pointer, out list))
                {
                    made[body.Pointer] = list = new List<Grip>();
                }
                list.Add(grip);

                // The zone is registered at the size set above. GrabAssist keeps that size as the
                // one to restore after widening or shrinking the zone.
                GrabAssist.Register(grip, zone, g.transform, body, radius, halfLength);

                return grip;
            }
            catch (Exception e)
            {
                // The whole exception, not just its message, is logged, and the caller gets null.
                MelonLogger.Warning("Handles: a handle could not be made: " + e);
                return null;
            }
        }

        /// <summary>
        /// Keyed by each body's native pointer, with one list of grips per body.
        /// </summary>
        static readonly Dictionary<IntPtr, List<Grip>> made = new Dictionary<IntPtr, List<Grip>>();

        // Takes every handle made on a body off it again: any hand holding one
        // is detached, the grip leaves the host's list and its object is
        // destroyed.
        public static void Clear(Rigidbody body)
        {
            List<Grip> grips;
            if (body == null || !made.TryGetValue(body.Pointer, out grips))
            {
                return;
            }

            // The record is removed before teardown, so a second Clear on the same body returns at
            // once.
            made.Remove(body.Pointer);

            InteractableHost host = body.GetComponentInParent<InteractableHost>();

            foreach (Grip grip in grips)
            {
                if (grip == null)
                {
                    continue;
                }

                try
                {
                    if (grip.attachedHands != null && grip.attachedHands.Count > 0)
                    {
                        // Any hand holding the grip is let go before the grip leaves the host's
                        // list.
                        grip.ForceDetach();
                    }

                    if (host != null && host._grips != null)
                    {
                        host._grips.Remove(grip);
                    }
                }
                catch (Exception e)
                {
                    MelonLogger.Warning("Handles: a handle did not let go cleanly. " + e.Message);
                }

                // The Destroy call sits outside the try, so it runs even if detaching threw. The
                // destroyed object is the holder, so the zone and the target child go with it.
                UnityEngine.Object.Destroy(grip.gameObject);
            }
        }

        // The level unloads: its bodies are gone, and hand shapes that went
        // with it are dropped so they are looked up again.
        public static void ForgetLevel()
        {
            // Only the record is emptied here, and no objects are destroyed.
            made.Clear();

            List<string> gone = new List<string>();
            foreach (KeyValuePair<string, HandPose> entry in poses)
            {
                // Only poses that now read as null are dropped, so live poses stay cached.
                if (entry.Value == null)
                {
                    gone.Add(entry.Key);
                }
            }
            foreach (string name in gone)
            {
                poses.Remove(name);
            }
        }
    }
}
