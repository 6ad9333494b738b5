/*
 * Replaces the spawn gun's preview for registered crates with a model of the item itself. Apply
 * patches the gun's preview-mesh step and its held update. Update also sweeps the level's guns
 * once a second and writes the model into their placer previews, with an empty mesh hiding the
 * usual preview. A model comes from Register or from a kept file read by RegisterKept. Otherwise
 * Built queues a freshly built prop and Take captures it, writes it to a binary file and reads it
 * back. Any error in Update turns the feature off for the rest of the session.
 */
using BoneLib;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Bonelab;
using Il2CppSLZ.Marrow.Warehouse;
using MelonLoader;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace ValvaRel.Tools
{
    /// <summary>Shows what is in the spawn gun's hand, instead of the cubes around it.</summary>
    public static class SpawnPreview
    {
        public static void Apply(Harmony harmony)
        {
            try
            {
                MethodInfo method = null;
                // Scans SpawnGun's instance methods for one whose name starts with this prefix and
                // that takes a single Mesh. Only the first match is patched.
                foreach (MethodInfo overload in typeof(SpawnGun).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    ParameterInfo[] parameters = overload.GetParameters();
                    if (overload.Name.StartsWith("_SetPreviewMesh_b__", StringComparison.Ordinal)
                        && parameters.Length == 1 && parameters[0].ParameterType == typeof(Mesh))
                    {
                        method = overload;
                        break;
                    }
                }
                if (method != null)
                {
                    // The prefix swaps the mesh argument before the gun uses it.
                    harmony.Patch(method, prefix: new HarmonyMethod(typeof(SpawnPreview), nameof(ReceivedPrefix)));
                    MelonLogger.Msg("Spawn preview: the spawn gun is handed the mod's models (" + method.Name + ")");
                }
                else
                {
                    MelonLogger.Warning("Spawn preview: the spawn gun's preview step was not found");
                }
                // The held-update postfix is patched on its own. If that method is not found, the
                // prefix and Update's sweep still work.
                MethodInfo heldUpdate = AccessTools.DeclaredMethod(typeof(SpawnGun), "OnHandAttachedUpdate", new[] { typeof(Il2CppSLZ.Marrow.Hand) });
                if (heldUpdate != null)
                    harmony.Patch(heldUpdate, postfix: new HarmonyMethod(typeof(SpawnPreview), nameof(HeldPostfix)));
            }
            catch (Exception ex)
            {
                MelonLogger.Warning("Spawn preview: the spawn gun could not be patched: " + ex.Message);
            }
        }

        /// <summary>True when the spawn gun holds one of our crates.</summary>
        static bool Ours(SpawnGun gun, out Mesh model)
        {
            model = null;
            SpawnableCrate crate = gun != null ? gun._selectedCrate : null;
            // Only crates registered through Register or RegisterKept count, matched by barcode
            // ID.
            if (crate == null || crate.Barcode == null || !crates.ContainsKey(crate.Barcode.ID))
                return false;
            // A registered crate with no model yet still counts. It gets the empty mesh, so
            // neither the usual preview nor a model shows.
            if (!models.TryGetValue(crate.Barcode.ID, out model) || model == null)
                model = Nothing();
            return true;
        }

        static Mesh nothing;

        /// <summary>An empty mesh, so the cube around the model does not show.</summary>
        static Mesh Nothing()
        {
            // The empty mesh is made once and reused. DontUnloadUnusedAsset keeps
            // Resources.UnloadUnusedAssets from freeing it.
            if (nothing == null)
            {
                nothing = new Mesh();
                nothing.name = "ValneLioNoPreview";
                nothing.hideFlags = HideFlags.DontUnloadUnusedAsset;
            }
            return nothing;
        }

        static void ReceivedPrefix(SpawnGun __instance, ref Mesh mesh)
        {
            // Errors are swallowed so that a failure here does not stop the gun's own preview
            // step.
            try
            {
                // Other crates keep the mesh the gun was handed.
                if (Ours(__instance, out Mesh model))
                    mesh = model;
            }
            catch { }
        }

        /// <summary>While the gun is held, puts the model into its placer previews.</summary>
        static void HeldPostfix(SpawnGun __instance)
        {
            try
            {
                if (!Ours(__instance, out Mesh model))
                    return;
                // Both placer previews get the same model, and Put skips the write when that model
                // is already set.
                Put(__instance.placerPreviewMesh, model);
                Put(__instance.placerPreviewMesh2, model);
            }
            catch { }
        }

        /// <summary>Gives a crate a preview that shows the model, sized to it.</summary>
        public static void Register(SpawnableCrate crate, Mesh model)
        {
            if (crate == null || crate.Barcode == null || model == null)
                return;
            // A later call for the same barcode replaces the earlier model.
            models[crate.Barcode.ID] = model;
            crates[crate.Barcode.ID] = crate;
            try
            {
                // The crate's bounds become the model's local bounds. If that fails, it is only
                // logged and the model stays registered.
                crate.ColliderBounds = model.bounds;
            }
            catch (Exception ex)
            {
                MelonLogger.Warning("Spawn preview: the size of " + crate.Title + " could not be set: " + ex.Message);
            }
        }

        /// <summary>A crate without a model yet; its preview is read from the kept file, if there is one.</summary>
        public static void RegisterKept(SpawnableCrate crate)
        {
            // Skipped once a model is known, so the file never overwrites a captured or registered
            // model.
            if (crate == null || crate.Barcode == null || models.ContainsKey(crate.Barcode.ID))
                return;
            crates[crate.Barcode.ID] = crate;
            try
            {
                // When no mesh comes back, the crate stays registered without a model, so Built
                // can still queue a capture.
                Mesh mesh = AssetFiles.ReadMesh(FileOf(crate.Title), "ValneLioPreview_" + crate.Title);
                if (mesh != null)
                    Register(crate, mesh);
            }
            catch (Exception ex)
            {
                MelonLogger.Warning("Spawn preview: the kept model of " + crate.Title + " could not be read: " + ex.Message);
            }
        }

        static readonly Dictionary<string, Mesh> models = new();
        /// <summary>
        /// Every crate this class knows of, with or without a model, keyed by barcode ID. Built
        /// ignores any barcode that is not found here.
        /// </summary>
        static readonly Dictionary<string, SpawnableCrate> crates = new();

        /// <summary>Where the crates' models are kept.</summary>
        static string Folder => AssetFiles.Folder("previews");

        static string FileOf(string title)
        {
            // Lowercases the title and turns each character that is not a letter or digit into an
            // underscore. "Big Lamp!" becomes big_lamp_.mesh in the previews folder.
            char[] name = title.ToLowerInvariant().ToCharArray();
            for (int i = 0; i < name.Length; i++)
            {
                if (!char.IsLetterOrDigit(name[i]))
                    name[i] = '_';
            }
            return Path.Combine(Folder, new string(name) + ".mesh");
        }

        /// <summary>A freshly built prop, to take the preview mesh from.</summary>
        public static void Built(string barcode, GameObject prop)
        {
            // Nothing is queued after a failure, for a null prop, or when the barcode already has
            // a model.
            if (failed || prop == null || models.ContainsKey(barcode))
                return;
            if (!crates.TryGetValue(barcode, out SpawnableCrate crate))
                return;
            // At most one capture waits per barcode, and later builds are ignored until it runs.
            foreach (Waiting already in waiting)
            {
                if (already.barcode == barcode)
                    return;
            }
            // The capture is put off by two seconds of game time, and Update takes it once
            // Time.time reaches this.
            waiting.Add(new Waiting
            {
                barcode = barcode,
                title = crate.Title,
                prop = prop,
                at = Time.time + 2f
            });
        }

        /// <summary>Takes a drawable model into the crate's preview, and keeps it for the next run.</summary>
        static void Take(Waiting wanted)
        {
            try
            {
                // Points are stored relative to the root's position and rotation, so the file
                // holds the prop in its own frame. The root's scale is not undone.
                Transform root = wanted.prop.transform;
                Quaternion toLocal = Quaternion.Inverse(root.rotation);
                Vector3 origin = root.position;
                List<Transform> parts = new() { root };
                // The first Rigidbody under the prop is treated as the prop's own and is never
                // added as an attached part.
                Rigidbody own = wanted.prop.GetComponentInChildren<Rigidbody>();
                // Looks within 2 m for other bodies jointed to anything under the prop, skipping
                // the player's rig. Their transforms are added so that attached parts appear in
                // the preview too.
                foreach (Collider touching in Physics.OverlapSphere(origin, 2f))
                {
                    Rigidbody other = touching != null ? touching.attachedRigidbody : null;
                    if (other == null || other == own || other.GetComponentInParent<Il2CppSLZ.Marrow.RigManager>() != null)
                        continue;
                    foreach (Joint joint in other.GetComponents<Joint>())
                    {
                        if (joint == null || joint.connectedBody == null || !joint.connectedBody.transform.IsChildOf(root))
                            continue;
                        if (!parts.Contains(other.transform))
                            parts.Add(other.transform);
                    }
                }
                List<Vector3> points = new();
                List<Vector3> normals = new();
                List<Vector2> places = new();
                List<int> corners = new();
                foreach (Transform part in parts)
                {
                    foreach (MeshFilter filter in part.GetComponentsInChildren<MeshFilter>())
                    {
                        Renderer shown = filter != null ? filter.GetComponent<Renderer>() : null;
                        if (shown == null || !shown.enabled || filter.sharedMesh == null)
                            continue;
                        string shape = filter.gameObject.name;
                        // Objects whose names contain Grip, Collider or Icon are left out of the
                        // model.
                        if (shape.Contains("Grip") || shape.Contains("Collider") || shape.Contains("Icon"))
                            continue;
                        Add(filter.sharedMesh, filter.transform, toLocal, origin, points, normals, places, corners);
                    }
                    foreach (SkinnedMeshRenderer skinned in part.GetComponentsInChildren<SkinnedMeshRenderer>())
                    {
                        if (skinned == null || !skinned.enabled || skinned.sharedMesh == null)
                            continue;
                        // Each skinned mesh is baked in its current pose into a temporary mesh,
                        // copied, and then destroyed.
                        Mesh frozen = new();
                        skinned.BakeMesh(frozen);
                        Add(frozen, skinned.transform, toLocal, origin, points, normals, places, corners);
                        UnityEngine.Object.Destroy(frozen);
                    }
                }
                // Fewer than three points or indices cannot form a triangle, so nothing is
                // written. No model is registered, and a later build can queue another capture.
                if (points.Count < 3 || corners.Count < 3)
                {
                    MelonLogger.Msg("Spawn preview: nothing drawn was found of " + wanted.title + "; it keeps the usual preview");
                    return;
                }
                if (points.Count > 60000)
                {
                    MelonLogger.Msg("Spawn preview: " + wanted.title + " is too detailed to keep a preview of (" + points.Count + " points)");
                    return;
                }
                Directory.CreateDirectory(Folder);
                string path = FileOf(wanted.title);
                // File layout: the point count and the index count as ints, then for each point
                // three position, three normal and two UV floats, then every index as an int.
                using (BinaryWriter writer = new(File.Create(path)))
                {
                    writer.Write(points.Count);
                    writer.Write(corners.Count);
                    for (int i = 0; i < points.Count; i++)
                    {
                        writer.Write(points[i].x); writer.Write(points[i].y); writer.Write(points[i].z);
                        writer.Write(normals[i].x); writer.Write(normals[i].y); writer.Write(normals[i].z);
                        writer.Write(places[i].x); writer.Write(places[i].y);
                    }
                    foreach (int corner in corners)
                        writer.Write(corner);
                }
                // The preview mesh is read from the file just written, the same file that
                // RegisterKept reads on later runs.
                Mesh mesh = AssetFiles.ReadMesh(path, "ValneLioPreview_" + wanted.title);
                if (mesh != null && crates.TryGetValue(wanted.barcode, out SpawnableCrate crate))
                {
                    Register(crate, mesh);
                    MelonLogger.Msg("Spawn preview: " + wanted.title + " now shows as itself (" + points.Count + " points, kept for next time)");
                }
            }
            catch (Exception ex)
            {
                MelonLogger.Warning("Spawn preview: the model of " + wanted.title + " could not be taken: " + ex.Message);
            }
        }

        /// <summary>One drawn piece's model, with its points carried into the prop's own frame.</summary>
        static void Add(Mesh mesh, Transform at, Quaternion back, Vector3 origin,
            List<Vector3> points, List<Vector3> normals, List<Vector2> places, List<int> corners)
        {
            // A mesh whose data cannot be read from script adds nothing.
            if (!mesh.isReadable)
                return;
            Il2CppStructArray<Vector3> vertices = mesh.vertices;
            Il2CppStructArray<Vector3> meshNormals = mesh.normals;
            Il2CppStructArray<Vector2> uv = mesh.uv;
            Il2CppStructArray<int> triangles = mesh.triangles;
            if (vertices == null || triangles == null || vertices.Length == 0)
                return;
            // This mesh's indices are offset by the number of points already gathered.
            int first = points.Count;
            bool haveNormals = meshNormals != null && meshNormals.Length == vertices.Length;
            bool haveUv = uv != null && uv.Length == vertices.Length;
            for (int i = 0; i < vertices.Length; i++)
            {
                // Each point goes to world space through the piece's transform, then relative to
                // the root's position and rotation.
                points.Add(back * (at.TransformPoint(vertices[i]) - origin));
                // Missing or mismatched normals default to up and UVs to zero, which keeps the
                // three lists the same length.
                normals.Add(haveNormals ? (back * at.TransformDirection(meshNormals[i])).normalized : Vector3.up);
                places.Add(haveUv ? uv[i] : Vector2.zero);
            }
            Vector3 scale = at.lossyScale;
            // A negative product of the scale axes means the piece is mirrored, so the second and
            // third corners are swapped to keep the faces pointing outward. With 100 points
            // already gathered, triangle (0,1,2) becomes (100,102,101).
            bool turned = scale.x * scale.y * scale.z < 0f;
            // Trailing indices that do not fill a whole triangle are dropped.
            for (int corner = 0; corner + 2 < triangles.Length; corner += 3)
            {
                corners.Add(first + triangles[corner]);
                corners.Add(first + triangles[turned ? corner + 2 : corner + 1]);
                corners.Add(first + triangles[turned ? corner + 1 : corner + 2]);
            }
        }

        public static void Update()
        {
            if (failed)
                return;
            try
            {
                // Walked backwards, since due entries are removed along the way.
                for (int i = waiting.Count - 1; i >= 0; i--)
                {
                    Waiting wanted = waiting[i];
                    if (Time.time < wanted.at)
                        continue;
                    waiting.RemoveAt(i);
                    // A prop that was destroyed, deactivated or already modelled in the meantime
                    // is dropped without a capture.
                    if (wanted.prop != null && wanted.prop.activeInHierarchy && !models.ContainsKey(wanted.barcode))
                        Take(wanted);
                }
                if (crates.Count == 0)
                    return;
                // The gun list is refreshed at most once a second. Destroyed guns left in the
                // array compare equal to null and are skipped below.
                if (guns == null || Time.time > nextLook)
                {
                    nextLook = Time.time + 1f;
                    guns = UnityEngine.Object.FindObjectsOfType<SpawnGun>();
                }
                foreach (SpawnGun gun in guns)
                {
                    if (gun == null || !gun.gameObject.activeInHierarchy)
                        continue;
                    if (!Ours(gun, out Mesh model))
                        continue;
                    Put(gun.placerPreviewMesh, model);
                    Put(gun.placerPreviewMesh2, model);
                    // The usual preview is blanked while the placer previews show the model.
                    Put(gun.previewMesh, Nothing());
                }
            }
            catch (Exception ex)
            {
                // Once set, failed stops Update and Built from doing anything for the rest of the
                // session.
                failed = true;
                MelonLogger.Warning("Spawn preview: turned off, the spawn gun shows its usual shape: " + ex.Message);
            }
        }

        static float nextLook;
        /// <summary>The spawn guns in the level, looked for now and again rather than on every frame.</summary>
        static Il2CppArrayBase<SpawnGun> guns;
        static bool failed;
        /// <summary>
        /// Captures queued by Built, each taken by Update when its time comes.
        /// </summary>
        static readonly List<Waiting> waiting = new();

        class Waiting
        {
            public string barcode;
            public string title;
            public GameObject prop;
            public float at;
        }

        static void Put(MeshFilter filter, Mesh model)
        {
            // Writes only when the mesh differs, since Update and the held postfix call this over
            // and over.
            if (filter != null && filter.sharedMesh != model)
                filter.sharedMesh = model;
        }
    }
}
