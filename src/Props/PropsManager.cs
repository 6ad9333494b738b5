using System.Collections.Generic;
using MelonLoader;
using UnityEngine;

namespace ValvaRel.Props
{
    public static class PropsManager
    {
        /// <summary>
        /// An unlit material that draws the texture as it is. Its colour is pure white,
        /// so the texture's alpha is honored.
        /// </summary>
        public static Material Unlit(Texture texture, int queue)
        {
            // The shader table is filled once, on the first call, from every loaded shader and
            // keyed by name.
            if (shaders.Count == 0)
                foreach (Shader loaded in Resources.FindObjectsOfTypeAll<Shader>())
                    if (loaded != null && !shaders.ContainsKey(loaded.name))
                        shaders[loaded.name] = loaded;

            // Tried in order, and the first shader found wins, so earlier entries are preferred.
            string[] candidates = {
                    // The legacy particle shader: it blends alpha but writes no depth, so it
                    // sorts in the transparent queue.
                    "Legacy Shaders/Particles/Alpha Blended",
                    "Sprites/Default",
                    "Universal Render Pipeline/Particles/Unlit",
                    "Universal Render Pipeline/Unlit",
                };

            foreach (string name in candidates)
            {
                // A shader gone with an old level is looked up again.
                if (!shaders.TryGetValue(name, out Shader shader) || shader == null)
                    shader = Shader.Find(name);
                if (shader == null)
                    continue;

                var material = new Material(shader);

                // URP shaders read _BaseMap and _BaseColor, the legacy ones _MainTex and _Color;
                // whichever exists is set.
                foreach (string property in new[] { "_BaseMap", "_MainTex" })
                    if (material.HasProperty(property))
                        material.SetTexture(property, texture);

                foreach (string color in new[] { "_BaseColor", "_Color" })
                    if (material.HasProperty(color))
                        material.SetColor(color, Color.white);

                // URP unlit ships opaque, so the transparent areas of the texture come out
                // black. Flip it to a transparent surface that blends on its alpha.
                if (shader.name.StartsWith("Universal Render Pipeline", System.StringComparison.Ordinal))
                {
                    if (material.HasProperty("_Surface")) material.SetFloat("_Surface", 1f);
                    if (material.HasProperty("_Blend")) material.SetFloat("_Blend", 0f);
                    if (material.HasProperty("_SrcBlend")) material.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
                    if (material.HasProperty("_DstBlend")) material.SetFloat("_DstBlend", (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
                    if (material.HasProperty("_ZWrite")) material.SetFloat("_ZWrite", 0f);
                    // These pick the shader variant; setting the floats alone leaves the
                    // opaque variant in place.
                    material.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
                    material.EnableKeyword("_ALPHABLEND_ON");
                    material.SetOverrideTag("RenderType", "Transparent");
                }

                // The queue is set after the surface keywords, so the caller's queue is the one
                // that stays.
                material.renderQueue = queue;

                return material;
            }

            // Null when none of the candidate shaders exists; callers must check.
            return null;
        }

        private static readonly Dictionary<string, Shader> shaders = new Dictionary<string, Shader>();
    }
}
