using System;
using System.Collections.Generic;
using BoneLib;
using BoneLib.BoneMenu;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;
using MelonLoader;
using UnityEngine;

namespace ValvaRel
{
    // Closing an empty hand near one of the handles made on a moved body puts
    // that handle in the hand.  The nearest handle within reach is lit, a dot
    // marks the spot on it, and the zone round it is widened while a free hand
    // is near.
    public static class GrabAssist
    {
        /// <summary>
        /// Hysteresis in metres: the handle already chosen counts as 2.5 cm nearer, so two handles
        /// at nearly the same distance do not flicker between them.
        /// </summary>
        private const float Keep = 0.025f;
        /// <summary>
        /// Seconds the game's own grab is given before the assist steps in.
        /// </summary>
        private const float GameFirst = 0.12f;

        public static bool Enabled = true;
        public static bool ShowTarget = true;
        public static float Reach = 0.15f;

        private class Entry
        {
            public Grip grip;
            public CapsuleCollider zone;
            public float zoneRadius;
            public float zoneHeight;
            public Transform holder;
            public Rigidbody body;
            public float radius;
            public float half;

            // 0 as made, 1 widened for a hand, 2 shrunk. Last frame's state,
            // so the collider is written back only when it changes.
            public int state;

            // The renderers the glow is put on when the handle is lit.
            public List<Renderer> look;
            public bool lit;
        }

        static readonly List<Entry> handles = new List<Entry>();
        static readonly Entry[] target = new Entry[2];
        static readonly Vector3[] spots = new Vector3[2];
        static readonly Vector3[] palms = new Vector3[2];
        static readonly bool[] free = new bool[2];
        static readonly bool[] down = new bool[2];
        /// <summary>
        /// -1 means no take is pending for that hand.
        /// </summary>
        static readonly float[] takeAt = { -1f, -1f };
        static readonly int[] tries = new int[2];

        // The handle the grip was started on.
        static readonly Entry[] aimed = new Entry[2];
        static readonly Transform[] dots = new Transform[2];

        public static void Initialize(Page root)
        {
            Page page = root.CreatePage("Easy grab", new Color(0.5f, 1f, 0.9f));

            page.CreateBool("Take the lit handle (smart grab)", Color.white, Enabled,
                new Action<bool>(v => { Enabled = v; }));

            page.CreateBool("Light up what the hand will take", Color.white, ShowTarget,
                new Action<bool>(v => { ShowTarget = v; }));

            page.CreateFloat("Reach (cm)", Color.white, Reach * 100f, 1f, 4f, 30f,
                new Action<float>(v => { Reach = v / 100f; }));
        }

        // A handle just made comes with the zone round it, sized for the
        // segment it wraps.
        public static void Register(Grip grip, CapsuleCollider zone, Transform holder, Rigidbody body, float radius, float half)
        {
            handles.Add(new Entry
            {
                grip = grip,
                zone = zone,
                zoneRadius = zone != null ? zone.radius : 0,
                zoneHeight = zone != null ? zone.height : 0,
                holder = holder,
                body = body,
                radius = radius,
                half = half
            });
        }

        public static void ForgetLevel()
        {
            handles.Clear();
            for (int h = 0; h < 2; h++)
            {
                target[h] = null;
                aimed[h] = null;
                takeAt[h] = -1;
                dots[h] = null;
            }
            dotMaterial = null;
            glowMaterial = null;
        }

        static Material dotMaterial;
        static Material glowMaterial;

        public static void Update()
        {
            // Runs backwards so RemoveAt does not skip the entry after a removed one.
            for (int i = handles.Count - 1; i >= 0; i--)
            {
                Entry entry = handles[i];
                if (entry.grip == null || entry.holder == null || entry.body == null)
                {
                    handles.RemoveAt(i);
                }
            }

            for (int h = 0; h < 2; h++)
            {
                try
                {
                    Choose(h, h == 0 ? Player.LeftHand : Player.RightHand);
                }
                catch (Exception e)
                {
                    MelonLogger.Warning("Easy grab: " + e.Message);
                    target[h] = null;
                    free[h] = false;
                }
            }

            // The bodies whose handles are lit, one per hand.
            Rigidbody wantedLeft = ShowTarget && Enabled && target[0] != null ? target[0].body : null;
            Rigidbody wantedRight = ShowTarget && Enabled && target[1] != null ? target[1].body : null;

            foreach (Entry entry in handles)
            {
                try
                {
                    Zone(entry);
                    Light(entry, entry.body == wantedLeft || entry.body == wantedRight);
                }
                catch (Exception e)
                {
                    MelonLogger.Warning("Easy grab: " + e.Message);
                }
            }

            for (int h = 0; h < 2; h++)
            {
                Dot(h, ShowTarget && Enabled ? target[h] : null, spots[h]);
                try
                {
                    Catch(h, h == 0 ? Player.LeftHand : Player.RightHand);
                }
                catch (Exception e)
                {
                    MelonLogger.Warning("Easy grab: " + e.Message);
                    takeAt[h] = -1;
                }
            }
        }

        // The handle this hand would take: the nearest active, unheld handle
        // within reach, with the one already chosen kept a little longer.
        static void Choose(int h, Hand hand)
        {
            free[h] = false;
            if (hand == null || hand.palmPositionTransform == null || !Enabled)
            {
                target[h] = null;
                return;
            }

            palms[h] = hand.palmPositionTransform.position;

            // Only a hand carrying nothing is steered.
            bool carrying = hand.HasAttachedObject() || Player.GetObjectInHand(hand) != null;
            free[h] = !carrying;

            // If the hand hovers something of the game's own, the game's grab is left alone and
            // nothing is chosen.
            if (carrying || !Ours(hand.HoveringReceiver))
            {
                free[h] = false;
                target[h] = null;
                return;
            }

            Entry best = null;
            // Only handles strictly nearer than Reach can win; with none inside, the target
            // becomes null.
            float bestApart = Reach;
            Vector3 spot = Vector3.zero;

            foreach (Entry entry in handles)
            {
                // A handle already in a hand is not taken.
                if (!entry.holder.gameObject.activeInHierarchy || Held(entry))
                {
                    continue;
                }

                Vector3 where;
                float apart = Apart(entry, palms[h], out where);

                if (entry == target[h])
                {
                    apart -= Keep;
                }

                if (apart < bestApart)
                {
                    bestApart = apart;
                    best = entry;
                    spot = where;
                }
            }

            target[h] = best;
            spots[h] = spot;
        }

        static bool Held(Entry entry)
        {
            return entry.grip.attachedHands != null && entry.grip.attachedHands.Count > 0;
        }

        // Whether what the hand hovers leaves the choice to the assist: nothing,
        // one of our own objects, or a body that carries handles of ours.
        static bool Ours(HandReciever reaching)
        {
            if (reaching == null)
            {
                return true;
            }

            // Objects this mod makes all carry names starting "ValneLio".
            if (reaching.gameObject.name.StartsWith("ValneLio", StringComparison.Ordinal))
            {
                return true;
            }

            Rigidbody body = reaching.GetComponentInParent<Rigidbody>();
            if (body == null)
            {
                return false;
            }

            foreach (Entry entry in handles)
            {
                if (entry.body == body)
                {
                    return true;
                }
            }

            return false;
        }

        // From the palm to the outline of the handle's cylinder: its segment's
        // nearest point, taken out by the radius. spot is the point on the
        // outline nearest the palm.
        static float Apart(Entry entry, Vector3 palm, out Vector3 spot)
        {
            Vector3 centre = entry.holder.position;
            Vector3 axis = entry.holder.up;
            float t = Mathf.Clamp(Vector3.Dot(palm - centre, axis), -entry.half, entry.half);
            Vector3 along = centre + axis * t;

            Vector3 outward = palm - along;
            // At the segment itself there is no outward direction, so the spot stays on the axis
            // point instead of normalizing a zero vector.
            spot = outward.sqrMagnitude > 0.00000001f ? along + outward.normalized * entry.radius : along;

            // A palm inside the handle's cylinder reads as distance 0, never negative.
            return Mathf.Max(0f, outward.magnitude - entry.radius);
        }

        // The interaction zone of a handle:
        //
        //   - the chosen handle of a free hand: widened to reach the hand.
        //   - another handle near a free hand: shrunk, so it catches nothing.
        //   - otherwise: back to the size it was made with.
        //
        // Only changes are written.
        static void Zone(Entry entry)
        {
            if (entry.zone == null)
            {
                return;
            }

            // 0 as made, 1 widened, 2 shrunk.
            int mode = 0;
            float radius = entry.zoneRadius;

            if (Enabled && !Held(entry))
            {
                for (int h = 0; h < 2; h++)
                {
                    if (!free[h])
                    {
                        continue;
                    }

                    Vector3 where;
                    float apart = Apart(entry, palms[h], out where);
                    if (entry == target[h])
                    {
                        mode = 1;
                        // Wide enough to just cover the palm, 1.2 cm past it, but never past Reach
                        // plus 2 cm beyond the handle's surface; never smaller than the made size.
                        radius = Mathf.Max(radius, Mathf.Min(apart + entry.radius + 0.012f, Reach + entry.radius + 0.02f));
                    }
                    else if (mode == 0 && apart < Reach + 0.08f)
                    {
                        mode = 2;
                    }
                }
            }

            if (mode == 1)
            {
                Set(entry.zone, radius, entry.half * 2f + radius * 2f);
            }
            else if (mode == 2)
            {
                // A near-zero zone keeps the game's own grab from landing on a handle the assist
                // did not choose.
                Set(entry.zone, 0.002f, entry.half * 2f + 0.004f);
            }
            else if (entry.state != 0)
            {
                Set(entry.zone, entry.zoneRadius, entry.zoneHeight);
            }

            entry.state = mode;
        }

        static void Set(CapsuleCollider zone, float radius, float height)
        {
            // Writes under half a millimetre are skipped, since each write to a collider's shape
            // costs physics work.
            if (Mathf.Abs(zone.radius - radius) > 0.0005f)
            {
                zone.radius = radius;
            }
            if (Mathf.Abs(zone.height - height) > 0.0005f)
            {
                zone.height = height;
            }
        }

        // A hand closing near a chosen handle: after a short wait, left to the
        // game's own grab, the handle is given to the hand, with one retry.
        static void Catch(int h, Hand hand)
        {
            if (hand == null || !Enabled)
            {
                takeAt[h] = -1;
                return;
            }

            // Two thresholds: the grip counts as closed above 0.6 and as still closed until it
            // drops below 0.35, so a force hovering near one value does not toggle.
            bool now = (hand.Controller != null ? hand.Controller.GetGripForce() : 0f) > (down[h] ? 0.35f : 0.6f);
            bool fresh = now && !down[h];
            down[h] = now;

            // Opening the hand cancels any pending take and resets the retry count.
            if (!now)
            {
                takeAt[h] = -1;
                tries[h] = 0;
                return;
            }

            // The handle chosen when the grip started is the one it goes to.
            if (fresh && target[h] != null)
            {
                aimed[h] = target[h];
                tries[h] = 0;
                takeAt[h] = Time.time + GameFirst;
            }

            if (takeAt[h] < 0 || Time.time < takeAt[h])
            {
                return;
            }

            Entry entry = aimed[h];
            // If the game's own grab already gave the hand something, or the handle was taken
            // meanwhile, the assist drops the take.
            if (entry == null || entry.grip == null || hand.HasAttachedObject() || Player.GetObjectInHand(hand) != null || Held(entry))
            {
                takeAt[h] = -1;
                aimed[h] = null;
                tries[h] = 0;
                return;
            }

            // The next attempt, if any, comes 0.25 s later; after the second attempt the take ends
            // whatever the result.
            takeAt[h] = Time.time + 0.25f;
            Take(hand, entry, tries[h]++);

            if (tries[h] > 1)
            {
                takeAt[h] = -1;
                aimed[h] = null;
                tries[h] = 0;
            }
        }

        // Two ways of giving the hand the grip: first through hover and
        // AttachObject, then through Snatch.
        static void Take(Hand hand, Entry entry, int attempt)
        {
            try
            {
                if (attempt == 0)
                {
                    entry.grip.OnHandHoverBegin(hand);
                    entry.grip.OnHandHoverUpdate(hand);
                    hand.AttachObject(entry.grip.gameObject);
                }
                else
                {
                    entry.grip.Snatch(hand, false);
                    MelonLogger.Msg("Easy grab: the hand was handed the lit handle");
                }
            }
            catch (Exception e)
            {
                MelonLogger.Warning("Easy grab: try " + (attempt + 1) + " did not take: " + e.Message);
            }
        }

        // The lit handle's body gets one shared glow material added to the
        // shared materials of its model renderers, and taken out again when it
        // is no longer lit.
        static void Light(Entry entry, bool on)
        {
            if (!on && !entry.lit)
            {
                return;
            }

            if (entry.look == null)
            {
                entry.look = new List<Renderer>();

                foreach (MeshRenderer renderer in entry.body.GetComponentsInChildren<MeshRenderer>(true))
                {
                    if (renderer != null && renderer.gameObject.name.StartsWith("ValneLioModel", StringComparison.Ordinal))
                    {
                        entry.look.Add(renderer);
                    }
                }
            }

            Material glow = Glow();
            if (glow == null)
            {
                return;
            }

            // The tint pulses while lit.
            if (on)
            {
                glow.SetColor(GlowColour(glow), new Color(0.6f, 0.95f, 1f, 0.16f + 0.08f * Mathf.Sin(Time.time * 6f)));
            }

            foreach (Renderer renderer in entry.look)
            {
                if (renderer == null)
                {
                    continue;
                }

                Il2CppReferenceArray<Material> now = renderer.sharedMaterials;
                var shared = new List<Material>();
                bool there = false;

                // The glow is kept out of the copy, so turning it on adds it exactly once and
                // turning it off removes every copy.
                for (int i = 0; i < now.Length; i++)
                {
                    if (now[i] == glow)
                    {
                        there = true;
                    }
                    else
                    {
                        shared.Add(now[i]);
                    }
                }

                // Renderers already in the wanted state are not reassigned.
                if (on == there)
                {
                    continue;
                }

                if (on)
                {
                    shared.Add(glow);
                }

                Il2CppReferenceArray<Material> result = new Il2CppReferenceArray<Material>(shared.Count);
                for (int i = 0; i < shared.Count; i++)
                {
                    result[i] = shared[i];
                }
                renderer.sharedMaterials = result;
            }

            entry.lit = on;
        }
        static Material Glow()
        {
            if (glowMaterial == null)
            {
                // 3050 is the render queue the material is drawn in.
                glowMaterial = Props.PropsManager.Unlit(Texture2D.whiteTexture, 3050);
                if (glowMaterial != null)
                {
                    glowMaterial.name = "ValneLioGrabGlow";
                }
            }
            return glowMaterial;
        }

        // A glow material's own colour property, for the per-frame tint.
        static string GlowColour(Material material)
        {
            foreach (string property in new[] { "_TintColor", "_Color", "_BaseColor" })
            {
                if (material.HasProperty(property))
                {
                    return property;
                }
            }
            // When none of the names is present, "_Color" is used anyway.
            return "_Color";
        }

        // Where the assist will take a handle: a small pulsing sphere on the
        // handle's outline, one per hand.
        static void Dot(int h, Entry entry, Vector3 at)
        {
            Transform dot = dots[h];

            if (entry == null)
            {
                if (dot != null && dot.gameObject.activeSelf)
                {
                    dot.gameObject.SetActive(false);
                }
                return;
            }

            if (dot == null)
            {
                if (dotMaterial == null)
                {
                    dotMaterial = Props.PropsManager.Unlit(Texture2D.whiteTexture, 3100);
                    foreach (string property in new[] { "_TintColor", "_Color", "_BaseColor" })
                    {
                        if (dotMaterial != null && dotMaterial.HasProperty(property))
                        {
                            dotMaterial.SetColor(property, new Color(0.55f, 1f, 0.95f, 0.55f));
                        }
                    }
                }
                GameObject made = PropShell.MakeVisual(PrimitiveType.Sphere, "ValneLioGrabDot", dotMaterial, 0);
                dots[h] = dot = made.transform;
            }

            if (!dot.gameObject.activeSelf)
            {
                dot.gameObject.SetActive(true);
            }
            dot.position = at;
            // About 9 mm across, pulsing by 1 mm six radians per second, in step with the glow
            // tint.
            dot.localScale = Vector3.one * (0.009f + Mathf.Sin(Time.time * 6f) * 0.001f);
        }
    }
}
