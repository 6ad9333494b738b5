using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.Warehouse;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using ValvaRel.Motor;

namespace ValvaRel
{
    public class PropShell
    {
        /// <summary>
        /// Optional. When on, a pooled prop is given a body of its own. Off by default.
        /// </summary>
        public static bool OwnBodies = false;

        /// <summary>
        /// Give a scanned prop its own body. A new item takes the place of the prop's body, and
        /// the pooled prop goes back to its pool.
        ///
        /// Only Poolees do this. A prop outside a pool is left exactly as it is.
        /// </summary>
        public static void TakeOwnBody(ref GameObject prop, ref Rigidbody body)
        {
            // Nothing happens unless the option is on and both refs are set; the refs are only
            // replaced when a Poolee is found, so callers must not assume they changed.
            if (!OwnBodies || prop == null || body == null) return;
            Poolee pool = prop.GetComponent<Poolee>();
            // The prop itself may not carry the Poolee, so the body's parents are searched as a
            // fallback.
            if (pool == null) pool = body.GetComponentInParent<Poolee>();
            if (pool == null) return;

            GameObject own = new GameObject("ValneLioItem");
            own.layer = body.gameObject.layer;
            own.transform.SetPositionAndRotation(body.position, body.rotation);
            SphereCollider collider = own.AddComponent<SphereCollider>();
            collider.radius = 0.02f;
            Rigidbody owned = own.AddComponent<Rigidbody>();
            owned.mass = 1f;
            owned.angularDrag = 0.5f;
            // The old body is dropped from MotorManager before its pooled object is despawned, so
            // nothing keeps driving a body that has gone back to the pool.
            MotorManager.Forget(body);

            // The refs are swapped only after the despawn, so the caller ends up holding the new
            // item and never the pooled one.
            pool.Despawn();
            prop = own;
            body = owned;
        }

        /// <summary>
        /// The item a body belongs to: the pooled object above it, or else the body's own
        /// game object.
        /// </summary>
        public static GameObject Owner(Rigidbody body)
        {
            if (body == null) return null;
            Poolee pool = body.GetComponentInParent<Poolee>();
            return pool != null ? pool.gameObject : body.gameObject;
        }

        /// <summary>
        /// Remove a body this mod owns, for good.
        /// </summary>
        public static void Discard(GameObject owner)
        {
            if (owner == null) return;
            Poolee pool = owner.GetComponent<Poolee>();
            if (pool != null)
            {
                // Pooled: an active one goes back to its pool; an inactive one is left alone.
                if (owner.activeInHierarchy) pool.Despawn();
                // An inactive pooled object is taken as already back in its pool, and it is never
                // destroyed.
                return;
            }
            Object.Destroy(owner);
        }

        public readonly Rigidbody body;
        public readonly Transform parts;
        public readonly Material template;
        public readonly int layer;

        private readonly System.Collections.Generic.List<Renderer> hiddenRenderers =
            new System.Collections.Generic.List<Renderer>();
        private readonly System.Collections.Generic.List<SphereCollider> shrunkColliders =
            new System.Collections.Generic.List<SphereCollider>();
        private readonly System.Collections.Generic.List<float> shrunkRadii =
            new System.Collections.Generic.List<float>();
        private readonly System.Collections.Generic.List<Collider> disabledColliders =
            new System.Collections.Generic.List<Collider>();

        /// <summary>
        /// When on, the shell's grips are built and refreshed whenever its mass is recalculated.
        /// </summary>
        public bool SurfaceGrips = true;

        private readonly System.Collections.Generic.List<Collider> hiddenReach =
            new System.Collections.Generic.List<Collider>();
        private Grips grips;

        private readonly Vector3 originalScale;
        private readonly float originalMass;

        public PropShell(GameObject prop, Rigidbody body, float scale, float mass, string name)
        {
            this.body = body;
            Transform root = body.transform;

            // Hide every shown renderer of the prop; the first one lends its material.
            foreach (Renderer r in prop.GetComponentsInChildren<Renderer>())
            {
                // Renderers that were already off are skipped, so Restore turns back on only what
                // this shell hid.
                if (r == null || !r.enabled) continue;
                // sharedMaterial is the prop's own material, not a copy; nothing here changes it.
                if (template == null) template = r.sharedMaterial;
                r.enabled = false;
                hiddenRenderers.Add(r);
            }

            // A prop with no mesh at all — an invisible physics handle — would give its shell no
            // material. Borrow the level's, so what is spawned still shows like the level.
            if (template == null) template = LevelTemplate();

            layer = body.gameObject.layer;
            Collider anyCollider = prop.GetComponentInChildren<Collider>();
            // The first collider's layer wins over the body's, so the parts collide the way the
            // prop did.
            if (anyCollider != null) layer = anyCollider.gameObject.layer;

            // The prop's solid colliders are put out of the way until Restore: spheres are
            // shrunk, all others disabled.
            foreach (Collider c in prop.GetComponentsInChildren<Collider>())
            {
                // Triggers and colliders that were already off are left untouched, so Restore
                // cannot turn on anything that was off before.
                if (c == null || c.isTrigger || !c.enabled) continue;
                SphereCollider sphere = c.TryCast<SphereCollider>();
                if (sphere != null)
                {
                    // shrunkColliders and shrunkRadii are parallel lists; both must always be
                    // added to together, because Restore pairs them by index.
                    shrunkColliders.Add(sphere);
                    shrunkRadii.Add(sphere.radius);
                    sphere.radius = 0.005f;
                }
                else
                {
                    c.enabled = false;
                    disabledColliders.Add(c);
                }
            }

            originalScale = root.localScale;
            originalMass = body.mass;
            // The scale multiplies the current one; for example, (1, 1, 1) with a scale of 3
            // becomes (3, 3, 3). Restore puts back originalScale.
            root.localScale = originalScale * scale;
            body.mass = mass;

            GameObject partsGo = new GameObject(name);
            partsGo.layer = layer;
            partsGo.transform.SetParent(root, false);
            // The parts counter the root's world scale, so they are built in world units. Only x
            // is read; a lossy x of 3 gives the parts 1/3. A near-zero scale falls back to 1 to
            // avoid dividing by zero.
            float s = root.lossyScale.x;
            partsGo.transform.localScale = Vector3.one / (s > 0.0001f ? s : 1f);

            parts = partsGo.transform;
        }

        public void RecalculateMass()
        {
            // Centre of mass and inertia are recomputed from the current colliders and mass, so
            // call this after parts are added or changed.
            body.ResetCenterOfMass();
            body.ResetInertiaTensor();

            if (!SurfaceGrips) return;
            // Grips are made lazily on the first call and refreshed on every later one.
            if (grips == null) grips = new Grips(body, parts);
            grips.Refresh();
        }

        /// <summary>
        /// Disable the reach triggers of every grip on the owner, all but the mod's own, so they
        /// cannot be taken hold of. Restore turns them back on.
        /// </summary>
        public void HideBallGrip()
        {
            GameObject owner = Owner(body);
            if (owner == null) return;

            foreach (Grip grip in owner.GetComponentsInChildren<Grip>(true))
            {
                if (grip == null) continue;
                // Everything the mod makes is named with the "ValneLio" prefix; those grips keep
                // their reach.
                if (grip.gameObject.name.StartsWith("ValneLio", System.StringComparison.Ordinal)) continue;

                foreach (Collider c in grip.GetComponents<Collider>())
                {
                    // Only enabled triggers are recorded, so Restore re-enables just what was
                    // turned off here.
                    if (c == null || !c.isTrigger || !c.enabled) continue;
                    c.enabled = false;
                    hiddenReach.Add(c);
                }
            }
        }

        public void LetGo()
        {
            // A failure while letting go is logged as a warning and never thrown to the caller.
            try
            {
                InteractableHost host = body != null ? body.GetComponentInParent<InteractableHost>() : null;
                if (host == null) return;
                foreach (Grip grip in host.GetComponentsInChildren<Grip>(true))
                {
                    // Only grips that are actually held are detached.
                    if (grip != null && grip.attachedHands != null && grip.attachedHands.Count > 0)
                        grip.ForceDetach();
                }
            }
            catch (System.Exception e)
            {
                MelonLoader.MelonLogger.Warning("An item could not be let go of: " + e.Message);
            }
        }

        public void Restore()
        {
            // Grips are cleared first, while the parts they were built on still exist.
            grips?.Clear();
            grips = null;

            Handles.Clear(body);
            MotorManager.Forget(body);
            // Destroy is deferred to the end of the frame, so the parts linger until then.
            if (parts != null) Object.Destroy(parts.gameObject);

            // Radii are put back by index from the parallel list; colliders destroyed in the
            // meantime are skipped.
            for (int i = 0; i < shrunkColliders.Count; i++)
            {
                if (shrunkColliders[i] != null) shrunkColliders[i].radius = shrunkRadii[i];
            }
            foreach (Collider c in disabledColliders)
            {
                if (c != null) c.enabled = true;
            }
            foreach (Collider c in hiddenReach)
            {
                if (c != null) c.enabled = true;
            }
            // Clearing this list lets HideBallGrip be called again after a restore.
            hiddenReach.Clear();
            foreach (Renderer r in hiddenRenderers)
            {
                if (r != null) r.enabled = true;
            }
            // The body may have been destroyed by now; only a live one gets its scale and mass
            // back.
            if (body != null)
            {
                body.transform.localScale = originalScale;
                body.mass = originalMass;
                body.ResetCenterOfMass();
                body.ResetInertiaTensor();
            }
        }

        // ------------------------------------------------------------------
        // SHARED HELPERS

        /// <summary>
        /// The material of the level, to be put over things the mod makes with nothing of its own.
        ///
        /// A rendered prop lends its own, but a prop with no renderer at all has nothing to lend.
        /// Everything in the level that is not the mod's own is built out of materials that came
        /// with it.
        /// </summary>
        private static Material levelTemplate;
        private static Texture2D matteMap;

        public static Material LevelTemplate()
        {
            // The result is cached until ForgetLevel is called.
            if (levelTemplate != null) return levelTemplate;

            Material opaque = null;
            Material standard = null;
            foreach (MeshRenderer renderer in Object.FindObjectsOfType<MeshRenderer>())
            {
                Material material = renderer != null ? renderer.sharedMaterial : null;
                if (material == null || material.shader == null) continue;

                string owner = renderer.transform.root != null ? renderer.transform.root.name : "";
                // Objects whose root carries the mod's "ValneLio" prefix are skipped, so the mod
                // never borrows its own materials.
                if (owner.StartsWith("ValneLio", System.StringComparison.Ordinal)) continue;
                // Transparent or cut-out materials are skipped, so the template always starts out
                // opaque.
                if (!Solid(material)) continue;

                string shader = material.shader.name;
                if (shader == "SLZ/LitMAS/LitMAS Standard")
                {
                    // The standard shader wins over any other lit one.
                    standard = material;
                    // The first standard material ends the search; a generic lit one is only a
                    // fallback, and the first match is kept.
                    break;
                }

                string lowered = shader.ToLowerInvariant();
                // "unlit" also contains "lit", so it has to be excluded on its own.
                if (opaque == null && lowered.Contains("lit") && !lowered.Contains("unlit")
                    && material.HasProperty("_BaseMap"))
                    opaque = material;
            }

            Material chosen = standard != null ? standard : opaque;
            // Resources.FindObjectsOfTypeAll also finds shaders that are loaded but not used by
            // anything in the scene.
            if (chosen == null)
            {
                // Nothing suitable in the level: make a material from the loaded standard shader.
                foreach (Shader shader in Resources.FindObjectsOfTypeAll<Shader>())
                {
                    if (shader != null && shader.name == "SLZ/LitMAS/LitMAS Standard")
                    {
                        chosen = new Material(shader);
                        break;
                    }
                }
            }
            // With neither a material nor the shader, callers get null, and MakeMaterial returns
            // null for it.
            if (chosen == null) return null;

            // Our copy, never the level's own material.
            levelTemplate = new Material(chosen);
            // Made opaque, whatever blending the source used.
            MakeSolid(levelTemplate);
            return levelTemplate;
        }

        /// <summary>
        /// Let the level be asked again, as after it has changed.
        /// </summary>
        public static void ForgetLevel() { levelTemplate = null; }

        // A material is solid when it is drawn in the opaque queues, with an opaque surface
        // and depth writes on.
        private static bool Solid(Material material)
        {
            // 2450 is where Unity's alpha-test queue begins; anything from there up is not taken
            // as opaque. A _Surface above 0.5 means transparent, and a _ZWrite below 0.5 means
            // depth writes are off.
            if (material.renderQueue >= 2450) return false;
            if (material.HasProperty("_Surface") && material.GetFloat("_Surface") > 0.5f) return false;
            if (material.HasProperty("_ZWrite") && material.GetFloat("_ZWrite") < 0.5f) return false;
            return true;
        }

        private static void MakeSolid(Material material)
        {
            if (material.HasProperty("_Surface")) material.SetFloat("_Surface", 0f);
            if (material.HasProperty("_ZWrite")) material.SetFloat("_ZWrite", 1f);
            // Both spellings of the blend properties are set, whichever the shader uses; 1/0 is
            // One/Zero, which means no blending.
            if (material.HasProperty("_BlendSrc")) material.SetFloat("_BlendSrc", 1f);
            if (material.HasProperty("_BlendDst")) material.SetFloat("_BlendDst", 0f);
            if (material.HasProperty("_SrcBlend")) material.SetFloat("_SrcBlend", 1f);
            if (material.HasProperty("_DstBlend")) material.SetFloat("_DstBlend", 0f);
            if (material.HasProperty("_AlphaClip")) material.SetFloat("_AlphaClip", 0f);
            material.DisableKeyword("_SURFACE_TYPE_TRANSPARENT");
            material.DisableKeyword("_ALPHATEST_ON");
            material.DisableKeyword("_ALPHABLEND_ON");
            material.DisableKeyword("_ALPHAPREMULTIPLY_ON");
            material.SetOverrideTag("RenderType", "Opaque");
            // 2000 is Unity's opaque geometry queue.
            material.renderQueue = 2000;
        }

        /// <summary>
        /// A copy of <paramref name="template"/> in one colour. Its base map becomes
        /// <paramref name="albedo"/> (or nothing), and its normal, metallic and detail maps are
        /// removed. The colour goes to "_BaseColor" and "_Color", whichever the shader has.
        /// </summary>
        public static Material MakeMaterial(Material template, Color color, Texture2D albedo = null)
        {
            if (template == null) return null;
            // This is always a new material, so changing it never touches the template.
            Material material = new Material(template);

            foreach (string map in new[] { "_BaseMap", "_MainTex" })
            {
                // A null albedo clears the base map, leaving only the flat colour.
                if (material.HasProperty(map)) material.SetTexture(map, albedo);
            }

            foreach (string map in new[] { "_BumpMap", "_MetallicGlossMap", "_DetailMap" })
            {
                if (material.HasProperty(map)) material.SetTexture(map, null);
            }

            SetColor(material, color);
            return material;
        }

        /// <summary>
        /// MakeMaterial with a matte finish: no metal and little smoothness.
        /// </summary>
        public static Material MakeMatte(Material template, Color color, Texture2D albedo = null)
        {
            Material material = MakeMaterial(template, color, albedo);
            if (material == null) return null;

            if (matteMap == null)
            {
                // 2x2, one colour, shared by every matte material.
                matteMap = new Texture2D(2, 2, TextureFormat.RGBA32, false, true);
                // The shared texture is kept through unused-asset unloads, because every matte
                // material points at it.
                matteMap.hideFlags = HideFlags.DontUnloadUnusedAsset;
                for (int y = 0; y < 2; y++)
                {
                    for (int x = 0; x < 2; x++)
                        matteMap.SetPixel(x, y, new Color(0f, 1f, 0.12f, 1f));
                }
                matteMap.Apply();
            }

            if (material.HasProperty("_MetallicGlossMap")) material.SetTexture("_MetallicGlossMap", matteMap);
            if (material.HasProperty("_Metallic")) material.SetFloat("_Metallic", 0f);
            if (material.HasProperty("_Smoothness")) material.SetFloat("_Smoothness", 0.12f);
            if (material.HasProperty("_Glossiness")) material.SetFloat("_Glossiness", 0.12f);  // older shaders' name for smoothness
            return material;
        }

        public static void SetColor(Material material, Color color)
        {
            if (material == null) return;
            foreach (string prop in new[] { "_BaseColor", "_Color" })
            {
                if (material.HasProperty(prop)) material.SetColor(prop, color);
            }
        }

        /// <summary>
        /// A cube primitive, its own collider included, placed under <paramref name="parent"/>.
        /// Its renderer shows only when <paramref name="visible"/> is set.
        /// </summary>
        public static GameObject MakeBox(Transform parent, Vector3 center, Quaternion rotation, Vector3 size, Material material, int layer, bool visible)
        {
            GameObject go = GameObject.CreatePrimitive(PrimitiveType.Cube);
            // This name carries the mod's prefix, so the object is skipped by the prefix checks.
            go.name = "ValneLioCollider";
            go.layer = layer;
            go.transform.SetParent(parent, false);
            go.transform.localPosition = center;
            go.transform.localRotation = rotation;
            // The size is the cube's local scale, since the primitive is one unit on each side.
            go.transform.localScale = size;

            Renderer r = go.GetComponent<Renderer>();
            if (r != null)
            {
                // A hidden box still keeps its collider.
                r.enabled = visible;
                if (material != null) r.sharedMaterial = material;
            }

            return go;
        }

        /// <summary>
        /// A capsule collider with no mesh, placed under <paramref name="parent"/>.
        /// </summary>
        public static GameObject MakeCapsule(Transform parent, Vector3 center, Quaternion rotation, float radius, float height, int direction, int layer)
        {
            GameObject go = new GameObject("ValneLioCollider");
            go.layer = layer;
            go.transform.SetParent(parent, false);
            go.transform.localPosition = center;
            go.transform.localRotation = rotation;

            CapsuleCollider capsule = go.AddComponent<CapsuleCollider>();
            capsule.radius = radius;
            capsule.height = height;
            capsule.direction = direction;
            return go;
        }

        /// <summary>
        /// A primitive with its own collider thrown away, for decoration.
        /// </summary>
        public static GameObject MakeVisual(PrimitiveType type, string name, Material material, int layer)
        {
            GameObject go = GameObject.CreatePrimitive(type);
            go.name = name;
            go.layer = layer;

            Collider c = go.GetComponent<Collider>();
            // Destroy is deferred, so the collider still exists for the rest of this frame.
            if (c != null) Object.Destroy(c);

            Renderer r = go.GetComponent<Renderer>();
            if (r != null && material != null) r.sharedMaterial = material;
            return go;
        }

        /// <summary>
        /// A piece of modelled geometry with the given mesh and material, placed under
        /// <paramref name="parent"/>.
        /// </summary>
        public static GameObject MakeMesh(Transform parent, Vector3 localPosition, Mesh mesh, Material material, int layer)
        {
            GameObject go = new GameObject("ValneLioModel");
            go.layer = layer;
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPosition;

            MeshFilter filter = go.AddComponent<MeshFilter>();
            filter.sharedMesh = mesh;
            MeshRenderer renderer = go.AddComponent<MeshRenderer>();
            if (material != null) renderer.sharedMaterial = material;
            return go;
        }

        /// <summary>
        /// Stretch a line from one point to another: centred between them, turned toward the
        /// end, and scaled to their distance along its own z axis.
        /// </summary>
        public static void PlaceLine(Transform line, Vector3 from, Vector3 to, float width)
        {
            Vector3 offset = to - from;
            float length = offset.magnitude;
            line.position = (from + to) * 0.5f;
            // A zero-length line keeps its old rotation, because LookRotation has no direction to
            // use.
            if (length > 0.0001f) line.rotation = Quaternion.LookRotation(offset / length);
            // The length is kept at least 0.0001 so the scale is never zero; for example, from (0,
            // 0, 0) to (0, 0, 2) gives a centre of (0, 0, 1) and a z scale of 2. It is set as
            // localScale, so a scaled parent changes the result.
            line.localScale = new Vector3(width, width, Mathf.Max(length, 0.0001f));
        }
    }
}
