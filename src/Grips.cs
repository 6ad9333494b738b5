using System;
using System.Collections.Generic;
using System.Reflection;
using BoneLib.BoneMenu;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Interaction;
using Il2CppSLZ.Marrow;
using UnityEngine;

namespace ValvaRel
{
    // Lets a player take hold of an item anywhere on it. This adds, beside each
    // solid, non-trigger part of the item's body, a grip whose reach collider is
    // spelled out from the part's own collider. The game's catch, hover, carry,
    // pose and let-go all run unchanged, just with more points to take it at.
    public partial class Grips
    {
        public static bool Enabled = true;

        // Whether each added grip carries a small grab dot of its own.
        public static bool ShowDot = true;

        private const int GripLayer = 15; // Interactable
        private static bool patched;

        // Meshes are read once and shared between every item that uses them.
        private static readonly Dictionary<nint, Skin> skins = new Dictionary<nint, Skin>();

        // A point on a part wants a grip a little out from it. A mesh hit may
        // lie this far behind the collider hit and still be taken.
        private const float Clearance = 0.004f;
        private const float ModelDepth = 0.06f;

        private const float PassLingers = 0.25f;
        private const float Touch = 0.045f;

        private static readonly Dictionary<nint, Surface> byGrip = new Dictionary<nint, Surface>();
        private static readonly Dictionary<nint, Surface> byHolder = new Dictionary<nint, Surface>();

        private static readonly Dictionary<nint, Grips> byBody = new Dictionary<nint, Grips>();

        private class Surface { public Collider solid, reach; public GameObject holder; public GenericGrip grip; public Transform dot; public InteractableIcon icon; public Grips owner; }

        private class Skin { public Vector3[] points; public int[] corners; public Bounds bounds; }

        private class Model { public Transform at; public Skin skin; }

        private class Pass
        {
            public nint held;
            public Grips item;
            public float endAt = -1f;
            public readonly List<Collider> hand = new List<Collider>();
            public readonly List<Collider> solids = new List<Collider>();
        }

        private readonly List<Surface> surfaces = new List<Surface>();
        private readonly Rigidbody body;
        private readonly Transform parts;

        // Other bodies that belong to this item.
        private readonly List<Rigidbody> joined = new List<Rigidbody>();
        private readonly InteractableHost host;
        private readonly Grip template;

        // The item's meshes are read once in a while and reused every frame
        // after, not taken again every frame.
        private readonly List<Model> models = new List<Model>();
        private float modelsReadAt = -100f;

        public static void Initialize(Page root)
        {
            var page = root.CreatePage("Grips", Color.white);
            page.CreateBool("Grab items anywhere", Color.white, Enabled, v => Enabled = v);
            page.CreateBool("Show the grab dot", Color.white, ShowDot, v => ShowDot = v);
        }

        // Where the hand hovers an added grip is written into the grip's own
        // hover state, so the hand is placed on the surface near the palm.
        public static void Apply(HarmonyLib.Harmony harmony)
        {
            try
            {
                harmony.Patch(AccessTools.DeclaredMethod(typeof(GenericGrip), "OnHandHoverUpdate", new[] { typeof(Hand) }),
                    prefix: new HarmonyMethod(typeof(Grips), nameof(HoverPrefix)));
                patched = true;
                MelonLoader.MelonLogger.Msg($"Grips: hand placement on the surface is in.");
            }
            catch (Exception ex) { MelonLoader.MelonLogger.Warning($"Grips: hand placement on the surface unavailable. {ex.Message}"); }
        }

        private static void HoverPrefix(GenericGrip __instance, Hand hand)
        {
            try
            {
                // Exceptions are swallowed here so a failure in this prefix never stops the game's
                // own hover update running.
                if (byGrip.Count == 0 || __instance == null || hand == null) return;
                if (!byGrip.TryGetValue(__instance.Pointer, out var surface) || surface.owner == null) return;
                if (!surface.owner.Rest(hand, out var point, out var normal)) return;

                if (surface.dot != null) surface.dot.position = point;

                if (__instance.genericHandStates == null
                    || !__instance.genericHandStates.TryGetValue(hand, out var state) || state == null) return;
                var space = __instance.transform;
                // The hover point is pushed out along the normal by Clearance so the hand rests
                // just off the surface rather than in it.
                state.raycastPoint = space.InverseTransformPoint(point + normal * Clearance);
                state.raycastNormal = space.InverseTransformDirection(normal);
                state.isRaycastHit = true;
            }
            catch { }
        }

        public void Join(Rigidbody other) { if (other != null && !joined.Contains(other)) joined.Add(other); }

        public static bool IsSurface(GameObject held) => held != null && byHolder.ContainsKey(held.Pointer);

        // The distance from a point to the nearest of the item's grips.
        private float Apart(Vector3 point)
        {
            float best = float.PositiveInfinity;
            foreach (var surface in surfaces)
            {
                if (surface.reach == null) continue;
                var d = (surface.reach.ClosestPoint(point) - point).sqrMagnitude;
                if (d < best) best = d;
            }
            return Mathf.Sqrt(best);
        }

        // Turns this item's grab dots, and its catch's own icon, on or off.
        private void Dots(bool shown)
        {
            foreach (var surface in surfaces)
                if (surface.icon != null && surface.icon.enabled != shown) surface.icon.enabled = shown;
            var catchIcon = template != null ? template.GetComponent<InteractableIcon>() : null;
            if (catchIcon != null && catchIcon.enabled != shown) catchIcon.enabled = shown;
        }

        /// <summary>
        /// Index 0 is the left hand and 1 the right, as in Update and Clear.
        /// </summary>
        private static bool InHand(Grips item) => passes[0].item == item || passes[1].item == item;

        // Icons are hidden on an item while a hand carries it and shown again
        // once neither hand does.
        private static void TendDots()
        {
            foreach (var pass in passes)
            {
                if (pass.item != null && !dotless.Contains(pass.item))
                {
                    pass.item.Dots(false);
                    dotless.Add(pass.item);
                }
            }
            // Iterates backwards so RemoveAt does not skip entries.
            for (var i = dotless.Count - 1; i >= 0; i--)
            {
                if (!InHand(dotless[i]))
                {
                    dotless[i].Dots(true);
                    dotless.RemoveAt(i);
                }
            }
        }

        // The other hand's item is ignored by this hand while this hand is not
        // touching it, so this hand does not take it away.
        private static void Bar(Hand hand, int index)
        {
            var other = passes[1 - index].item;
            // No hand is barred from an item it holds itself, nor from an item the other hand has
            // let go of, while that let-go pass is still lingering.
            if (other != null && (passes[index].item == other || passes[1 - index].endAt > 0f)) other = null;
            var apart = false;
            if (other != null && hand != null && hand.palmPositionTransform != null)
                apart = other.Apart(hand.palmPositionTransform.position) > Touch;
            var item = apart ? other : null;
            // The ignore list is only rebuilt when the barred item changes, not every frame.
            if (item == barredFor[index]) return;

            Unbar(hand, index);
            if (item == null || hand == null || hand.ignoredRecievers == null) return;
            foreach (var surface in item.surfaces)
            {
                if (surface.grip == null) continue;
                var receiver = surface.grip.Cast<HandReciever>();
                // Only receivers this call actually added are recorded, so Unbar never removes an
                // entry some other code put in the ignore list.
                if (hand.ignoredRecievers.Add(receiver)) barred[index].Add(receiver);
            }
            if (item.template != null)
            {
                var catchReceiver = item.template.Cast<HandReciever>();
                if (hand.ignoredRecievers.Add(catchReceiver)) barred[index].Add(catchReceiver);
            }
            barredFor[index] = item;
        }

        private static void Unbar(Hand hand, int index)
        {
            if (hand != null && hand.ignoredRecievers != null)
            {
                foreach (var receiver in barred[index])
                    if (receiver != null) hand.ignoredRecievers.Remove(receiver);
            }
            barred[index].Clear();
            barredFor[index] = null;
        }

        // Every solid collider of the item: its own body, the bodies joined to
        // it and those of other items jointed onto it.
        private List<Collider> Whole()
        {
            var bodies = new List<Rigidbody> { body };
            foreach (var other in joined)
                if (other != null && !bodies.Contains(other)) bodies.Add(other);
            foreach (var joint in body.GetComponents<UnityEngine.Joint>())
            {
                var connected = joint != null ? joint.connectedBody : null;
                if (connected != null && !bodies.Contains(connected)) bodies.Add(connected);
            }
            foreach (var grips in byBody.Values)
            {
                // Other items are added only when one of their joints connects to this body.
                if (grips == this || grips.body == null || bodies.Contains(grips.body)) continue;
                foreach (var joint in grips.body.GetComponents<UnityEngine.Joint>())
                {
                    if (joint != null && joint.connectedBody == body)
                    {
                        bodies.Add(grips.body);
                        break;
                    }
                }
            }

            var solids = new List<Collider>();
            foreach (var part in bodies)
                foreach (var collider in part.GetComponentsInChildren<Collider>())
                    if (collider != null && !collider.isTrigger && collider.attachedRigidbody == part) solids.Add(collider);
            return solids;
        }

        private static void Set(Pass pass, bool ignore)
        {
            foreach (var handCollider in pass.hand)
            {
                if (handCollider == null) continue;
                foreach (var solid in pass.solids)
                    if (solid != null) Physics.IgnoreCollision(handCollider, solid, ignore);
            }
        }

        private static void End(Pass pass)
        {
            // Collisions between hand and item are restored only if the pass still has an item;
            // End leaves every field in its idle state.
            if (pass.item != null) Set(pass, false);
            pass.item = null;
            pass.endAt = -1f;
            pass.hand.Clear();
            pass.solids.Clear();
        }

        private static readonly Pass[] passes = { new Pass(), new Pass() };

        // What each hand has been told to ignore.
        private static readonly List<HandReciever>[] barred = { new List<HandReciever>(), new List<HandReciever>() };

        private static readonly Grips[] barredFor = new Grips[2];

        // Items whose icons are hidden while held.
        private static readonly List<Grips> dotless = new List<Grips>();

        private void ReadModels()
        {
            // Meshes are re-read at most once a second.
            if (Time.time - modelsReadAt < 1f) return;
            modelsReadAt = Time.time;
            models.Clear();
            if (parts == null) return;
            foreach (var filter in parts.GetComponentsInChildren<MeshFilter>())
            {
                var mesh = filter != null ? filter.sharedMesh : null;
                if (mesh == null) continue;
                var render = filter.GetComponent<Renderer>();
                if (render == null || !render.enabled) continue;

                // A mesh under a rigidbody of its own is carried separately.
                var owner = filter.GetComponentInParent<Rigidbody>();
                // A mesh whose nearest rigidbody is not this body moves separately and is left
                // out.
                if (owner != body) continue;
                if (!skins.TryGetValue(mesh.Pointer, out var skin))
                {
                    skin = null;
                    // Only a mesh the CPU may read can be used.
                    try
                    {
                        if (mesh.isReadable)
                        {
                            Vector3[] points = mesh.vertices;
                            int[] corners = mesh.triangles;
                            // Meshes with 12 triangles or fewer are not used; a failed or
                            // unreadable read caches null, so that mesh is never tried again.
                            if (points != null && corners != null && corners.Length > 36) skin = new Skin { points = points, corners = corners, bounds = mesh.bounds };
                        }
                    }
                    catch { }
                    // Cached by mesh pointer, including null, and shared across every item until
                    // ForgetLevel clears it, since a later mesh may take a gone one's address.
                    skins[mesh.Pointer] = skin;
                }
                if (skin != null) models.Add(new Model { at = filter.transform, skin = skin });
            }
        }

        // Where the hand meets the item: a ray from beyond the palm toward the
        // nearest part, tested against the grips' reach colliders and the
        // item's readable meshes.
        private bool Rest(Hand hand, out Vector3 point, out Vector3 normal)
        {
            point = Vector3.zero;
            normal = Vector3.up;
            var palm = hand.palmPositionTransform;
            if (palm == null) return false;
            var from = palm.position;

            // The part nearest the hand itself.
            var best = float.PositiveInfinity;
            var nearest = from;
            Collider owner = null;
            foreach (var surface in surfaces)
            {
                if (surface.reach == null) continue;
                var p = surface.reach.ClosestPoint(from);
                var d = (p - from).sqrMagnitude;
                if (d < best) { best = d; nearest = p; owner = surface.reach; }
            }
            if (owner == null) return false;
            best = Mathf.Sqrt(best);

            Vector3 look;
            float distance;
            // Within 1 cm the direction to the nearest point is too short to trust, so the ray
            // aims at the bounds' centre and starts beyond the bounds' half-diagonal.
            if (best > 0.01f)
            {
                // Toward the part's nearest point.
                look = (nearest - from) / best;
                distance = 0.08f;
            }
            else
            {
                // The palm is inside the part: toward its bounds' centre.
                var bounds = owner.bounds;
                look = bounds.center - from;
                if (look.sqrMagnitude < 1e-6f) return false;
                look.Normalize();
                distance = bounds.extents.magnitude + 0.05f;
            }
            // The ray starts distance behind the palm so a palm already touching or inside the part
            // still sees the surface in front of it. Span reaches 0.30 past the nearest point;
            // with the palm 0.10 away, distance 0.08 gives span 0.48.
            var start = from - look * distance;
            var span = distance + best + 0.30f;
            var ray = new Ray(start, look);
            var colliderDistance = float.PositiveInfinity;
            var colliderNormal = -look;
            foreach (var surface in surfaces)
            {
                if (surface.reach != null && surface.reach.Raycast(ray, out var cast, span) && cast.distance < colliderDistance)
                {
                    colliderDistance = cast.distance;
                    colliderNormal = cast.normal;
                }
            }

            ReadModels();
            var meshDistance = float.PositiveInfinity;
            var meshNormal = -look;
            foreach (var model in models)
            {
                if (model.at != null && Meet(model, start, look, span, out var met, out var facing) && met < meshDistance)
                {
                    meshDistance = met;
                    meshNormal = facing;
                }
            }

            // The mesh wins unless it lies well behind the collider hit.
            if (meshDistance < float.PositiveInfinity && (colliderDistance == float.PositiveInfinity || meshDistance <= colliderDistance + ModelDepth))
            {
                distance = meshDistance;
                normal = meshNormal;
            }
            else if (colliderDistance < float.PositiveInfinity)
            {
                distance = colliderDistance;
                normal = colliderNormal;
            }
            else return false;

            // The normal is turned to face back toward the palm, because the mesh test accepts
            // triangles from either side.
            if (Vector3.Dot(normal, look) > 0f) normal = -normal;
            normal.Normalize();
            point = start + look * distance;
            return true;
        }

        // Where a ray of the given length meets a mesh, tested per triangle in
        // the mesh's own space, from either side.
        private static bool Meet(Model model, Vector3 from, Vector3 look, float length, out float met, out Vector3 facing)
        {
            met = 0f;
            facing = Vector3.up;
            var space = model.at;

            // The ray as the mesh keeps it.
            var start = space.InverseTransformPoint(from);
            // The path is carried into mesh space as a segment, not a unit direction, so a scaled
            // transform keeps the fractions right and met converts back by multiplying with the
            // world length.
            var path = space.InverseTransformPoint(from + look * length) - start;

            // Its box first, which is cheaper.
            var bounds = model.skin.bounds;
            var low = bounds.min;
            var high = bounds.max;

            var near = 0f;
            var far = 1f;
            for (var i = 0; i < 3; i++)
            {
                var origin = start[i];
                var extent = path[i];
                // A path with no extent on this axis can only meet the box if its start already
                // lies inside the slab on that axis.
                if (Mathf.Abs(extent) < 1e-9f)
                {
                    if (origin < low[i] || origin > high[i]) return false;
                    continue;
                }
                // Slab test: near and far stay within 0..1 of the segment, and an empty overlap on
                // any axis means the segment misses the box and no triangle is tested.
                var enter = (low[i] - origin) / extent;
                var exit = (high[i] - origin) / extent;
                if (enter > exit) { var swap = enter; enter = exit; exit = swap; }
                near = Mathf.Max(near, enter);
                far = Mathf.Min(far, exit);
                if (near > far) return false;
            }

            var vertices = model.skin.points;
            var corners = model.skin.corners;
            var nearest = float.PositiveInfinity;
            var normal = Vector3.zero;
            for (var c = 0; c + 2 < corners.Length; c += 3)
            {
                var first = vertices[corners[c]];
                var edge1 = vertices[corners[c + 1]] - first;
                var edge2 = vertices[corners[c + 2]] - first;
                var cross = Vector3.Cross(path, edge2);
                var determinant = Vector3.Dot(edge1, cross);
                // Rays parallel to the triangle's plane give a near-zero determinant and are
                // skipped rather than divided by. Neither face is culled, so a ray meets the mesh
                // from either side.
                if (determinant > -1e-12f && determinant < 1e-12f) continue;
                var inverse = 1f / determinant;
                var offset = start - first;
                var u = Vector3.Dot(offset, cross) * inverse;
                if (u < 0f || u > 1f) continue;
                var offsetCross = Vector3.Cross(offset, edge1);
                var v = Vector3.Dot(path, offsetCross) * inverse;
                if (v < 0f || u + v > 1f) continue;
                var fraction = Vector3.Dot(edge2, offsetCross) * inverse;
                // Fraction is the hit's share of the path, from 0 to 1; keeping only the smallest
                // keeps the hit nearest the start. Met is that fraction times length, so 0.25 of a
                // 0.5 m ray gives 0.125 m.
                if (fraction < 0f || fraction > 1f || fraction >= nearest) continue;
                nearest = fraction;
                normal = Vector3.Cross(edge1, edge2);
            }
            if (nearest == float.PositiveInfinity || normal.sqrMagnitude < 1e-20f) return false;
            met = nearest * length;
            facing = space.TransformDirection(normal.normalized).normalized;
            return true;
        }

        public Grips(Rigidbody body, Transform parts)
        {
            this.body = body;
            this.parts = parts;
            host = body != null ? body.GetComponentInParent<InteractableHost>() : null;
            if (host != null) template = host.GetComponentInChildren<Grip>();
            if (body != null) byBody[body.Pointer] = this;
        }

        public void Refresh()
        {
            if (!Enabled || failed || host == null || template == null || parts == null) return;
            try
            {
                for (var i = surfaces.Count - 1; i >= 0; i--)
                    if (surfaces[i].solid == null || !surfaces[i].solid.enabled) { Remove(surfaces[i]); surfaces.RemoveAt(i); }

                var live = new List<Collider>();
                foreach (var collider in parts.GetComponentsInChildren<Collider>())
                {
                    if (collider == null || collider.isTrigger || !collider.enabled) continue;
                    if (collider.attachedRigidbody != body) continue;
                    live.Add(collider);
                }

                var added = false;
                foreach (var solid in live)
                {
                    // At most one grip per part, matched by collider.
                    if (surfaces.Exists(s => s.solid == solid)) continue;
                    var surface = Add(solid);
                    if (surface != null) { surfaces.Add(surface); added = true; }
                }

                // Every grip not held gets the item's current parts as its
                // additional colliders.
                if (added || live.Count > 0)
                {
                    var colliders = new Il2CppReferenceArray<Collider>(live.Count);
                    for (var i = 0; i < live.Count; i++) colliders[i] = live[i];
                    // Only grips with no hand attached get the new array, so a held grip keeps the
                    // colliders it was grabbed with.
                    foreach (var surface in surfaces) if (surface.grip != null && surface.grip.attachedHands.Count == 0) surface.grip.additionalGripColliders = colliders;
                }
            }
            catch (Exception ex)
            {
                // A single failure switches every item off for the rest of the level; ForgetLevel
                // clears the flag.
                failed = true;
                MelonLoader.MelonLogger.Warning($"Grips: could not be added, items keep their centre grip only. {ex.Message}");
            }
        }

        // A grip for one part, placed beside it under the part's parent.
        private Surface Add(Collider solid)
        {
            var transform = solid.transform;
            var home = transform.parent != null ? transform.parent : transform;
            var holder = new GameObject("ValneLioGrip");
            // The holder stays inactive while it is built, so its components only wake up once
            // they are fully set up.
            holder.SetActive(false);
            holder.layer = GripLayer;

            holder.transform.SetParent(home, false);
            holder.transform.localPosition = transform.localPosition;
            holder.transform.localRotation = transform.localRotation;
            holder.transform.localScale = Vector3.one;

            // A part at the hierarchy root has no parent to carry its scale, so unit scale is used
            // there.
            var reach = Reach(holder, solid, home == transform ? Vector3.one : transform.localScale);
            if (reach == null) { UnityEngine.Object.Destroy(holder); return null; }
            reach.isTrigger = true;

            var grip = holder.AddComponent<GenericGrip>();
            grip.isThrowable = true;
            grip.handPose = SurfacePose();
            grip.gripOptions = InteractionOptions.Interactable;
            grip.priority = 2f;
            // Infinite break forces and grip distance mean these grips never let go because of
            // force or distance.
            grip.minBreakForce = float.PositiveInfinity;
            grip.maxBreakForce = float.PositiveInfinity;
            grip.defaultGripDistance = float.PositiveInfinity;
            grip.radius = 0f;

            var surface = new Surface { solid = solid, reach = reach, holder = holder, grip = grip, owner = this };

            // A grab dot copied from the catch's own icon, targeting a child
            // transform that follows the hand.
            var catchIcon = template.GetComponent<InteractableIcon>();
            if (ShowDot && catchIcon != null)
            {
                var dotSpace = new GameObject("ValneLioGripDot");
                dotSpace.layer = GripLayer;
                dotSpace.transform.SetParent(holder.transform, false);
                surface.dot = dotSpace.transform;

                var dot = holder.AddComponent<InteractableIcon>();
                dot.targetCenter = dotSpace.transform;
                dot.gripIconType = catchIcon.gripIconType;
                dot.LocalOverride = catchIcon.LocalOverride;
                dot.IconTex = catchIcon.IconTex;
                dot.IconSize = catchIcon.IconSize;
                dot.AnimationDuration = catchIcon.AnimationDuration;
                surface.icon = dot;
            }

            holder.SetActive(true);
            // The host is told of the new grip only after the holder becomes active.
            host.DecorateHostOnChildGrips(holder.transform);
            byHolder[holder.Pointer] = surface;
            byGrip[grip.Pointer] = surface;
            return surface;
        }

        // A trigger collider matching the part's own shape and size, carried
        // through the part's scale.
        private static Collider Reach(GameObject holder, Collider solid, Vector3 scale)
        {
            scale = new Vector3(Mathf.Abs(scale.x), Mathf.Abs(scale.y), Mathf.Abs(scale.z));
            var box = solid.TryCast<BoxCollider>();
            if (box != null)
            {
                var reach = holder.AddComponent<BoxCollider>();
                reach.center = Vector3.Scale(box.center, scale);
                reach.size = Vector3.Scale(box.size, scale);
                return reach;
            }
            var sphere = solid.TryCast<SphereCollider>();
            if (sphere != null)
            {
                var reach = holder.AddComponent<SphereCollider>();
                reach.center = Vector3.Scale(sphere.center, scale);
                reach.radius = sphere.radius * Mathf.Max(scale.x, Mathf.Max(scale.y, scale.z));
                return reach;
            }
            var capsule = solid.TryCast<CapsuleCollider>();
            if (capsule != null)
            {
                var along = capsule.direction;
                // Capsule radius scales by the larger of the two axes across the capsule, and its
                // height by the axis along it.
                var across = Mathf.Max(scale[(along + 1) % 3], scale[(along + 2) % 3]);
                var reach = holder.AddComponent<CapsuleCollider>();
                reach.center = Vector3.Scale(capsule.center, scale);
                reach.direction = along;
                reach.radius = capsule.radius * across;
                reach.height = capsule.height * scale[along];
                return reach;
            }

            // A mesh collider is copied as a convex one at the part's scale.
            var mesh = solid.TryCast<MeshCollider>();
            if (mesh != null && mesh.sharedMesh != null)
            {
                // A convex mesh cannot be scaled by value, so the holder takes the part's local
                // scale instead, unless the part has no parent.
                holder.transform.localScale = solid.transform.parent != null ? solid.transform.localScale : Vector3.one;
                var reach = holder.AddComponent<MeshCollider>();
                reach.sharedMesh = mesh.sharedMesh;
                reach.convex = true;
                return reach;
            }
            return null;
        }

        // The hand pose of the first other generic grip found that has one, or
        // the catch's own pose if none is found.
        private HandPose SurfacePose()
        {
            // The pose is found once and cached for every item until ForgetLevel clears it.
            if (surfacePose != null) return surfacePose;
            try
            {
                foreach (var grip in Resources.FindObjectsOfTypeAll<GenericGrip>())
                {
                    // Grips this class created are skipped by name so they never copy each other's
                    // pose.
                    if (grip == null || grip.handPose == null || grip.gameObject.name == "ValneLioGrip") continue;
                    surfacePose = grip.handPose;
                    MelonLoader.MelonLogger.Msg($"Grips: surface hand pose taken from {grip.gameObject.name}");
                    return surfacePose;
                }
            }
            catch (Exception ex) { MelonLoader.MelonLogger.Warning($"Grips: no surface hand pose found. {ex.Message}"); }
            return template.handPose;
        }

        private static HandPose surfacePose;
        private static bool failed;

        private void Remove(Surface surface)
        {
            if (surface.holder != null) byHolder.Remove(surface.holder.Pointer);
            if (surface.grip != null) byGrip.Remove(surface.grip.Pointer);
            surface.owner = null;
            try
            {
                if (surface.grip != null)
                {
                    if (surface.grip.attachedHands != null && surface.grip.attachedHands.Count > 0)
                        surface.grip.ForceDetach();
                    // The grip is dropped from the host's list so the host no longer refers to it.
                    if (host != null && host._grips != null) host._grips.Remove(surface.grip);
                }
            }
            catch (Exception ex) { MelonLoader.MelonLogger.Warning($"Grips: a grip did not let go cleanly. {ex.Message}"); }
            if (surface.holder != null) GameObject.Destroy(surface.holder);
        }

        public void Clear()
        {
            foreach (var surface in surfaces) Remove(surface);
            surfaces.Clear();
            if (body != null) byBody.Remove(body.Pointer);

            // Passes, bars and hidden icons that point at this item are undone so none outlives
            // it.
            foreach (var pass in passes) if (pass.item == this) End(pass);
            try
            {
                if (barredFor[0] == this) Unbar(BoneLib.Player.LeftHand, 0);
                if (barredFor[1] == this) Unbar(BoneLib.Player.RightHand, 1);

                if (dotless.Remove(this)) Dots(true);
            }
            catch { }
        }

        public static void Update()
        {
            try
            {
                if (byBody.Count > 0 || passes[0].item != null || passes[1].item != null)
                {
                    Track(BoneLib.Player.LeftHand, passes[0]);
                    Track(BoneLib.Player.RightHand, passes[1]);

                    TendDots();
                    Bar(BoneLib.Player.LeftHand, 0);
                    Bar(BoneLib.Player.RightHand, 1);
                }
            }
            catch { }

            // Without the hover patch the dot is placed here instead.
            if (patched || byHolder.Count == 0) return;
            try { Place(BoneLib.Player.LeftHand); Place(BoneLib.Player.RightHand); }
            catch { }
        }

        private static void Place(Hand hand)
        {
            if (hand == null || hand.palmPositionTransform == null) return;
            var receiver = hand.HoveringReceiver;
            if (receiver == null) return;
            if (!byHolder.TryGetValue(receiver.gameObject.Pointer, out var surface)) return;
            if (surface.dot == null || surface.reach == null) return;
            surface.dot.position = surface.reach.ClosestPoint(hand.palmPositionTransform.position);
        }

        // Started from zero on a level change.
        public static void ForgetLevel()
        {
            // The maps are emptied without destroying anything, since the level's objects are
            // going away anyway.
            byHolder.Clear();
            byGrip.Clear();
            byBody.Clear();
            dotless.Clear();
            for (var i = 0; i < 2; i++)
            {
                barred[i].Clear();
                barredFor[i] = null;
            }
            foreach (var pass in passes)
            {
                pass.item = null;
                pass.held = IntPtr.Zero;
                pass.endAt = -1f;
                pass.hand.Clear();
                pass.solids.Clear();
            }
            surfacePose = null;
            skins.Clear();
            failed = false;
        }
    }
}
