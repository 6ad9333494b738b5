using ValvaRel.Tools;
using UnityEngine;

namespace ValvaRel.Power
{
    /// <summary>
    /// Rises and falls rather than snapping: a bulb that just existed would look like
    /// somebody threw a switch that was not there.
    /// </summary>
    public class Glow
    {
        private const float TimeTo = 0.12f;     // seconds from dark to full

        private readonly Renderer  look;
        private readonly Material  off;
        private readonly Material  on;
        private readonly Color     colour;
        private readonly Light     light;
        private readonly float     brightness;
        private float now;
        private float shown = -1f;

        public Glow(Renderer look, Material off, Texture2D glowMap, Color colour,
                    Transform at, float brightness, float range)
        {
            this.look = look; this.off = off; this.colour = colour;
            this.brightness = brightness;
            on = ElectricAssets.Glowing(off, glowMap, colour);

            GameObject bulb = new GameObject("ValneLioLampLight");
            bulb.layer = at.gameObject.layer;
            bulb.transform.SetParent(at, false);
            light = bulb.AddComponent<Light>();
            light.type      = LightType.Point;
            light.color     = colour;
            light.range     = range;
            light.shadows   = LightShadows.None;
            light.enabled   = false;
        }

        /// <summary>The light's own transform.</summary>
        public Transform Bulb => light != null ? light.transform : null;

        public void Set(float level, float dt, float scale = 1f, float range = -1f)
        {
            // The level moves at 1/TimeTo per second, so going from dark to full takes 0.12 s
            // whatever the frame rate.
            now = Mathf.MoveTowards(now, level, dt / TimeTo);
            if (light == null) return;
            // A positive range replaces the current one.
            if (range > 0f) light.range = range;
            // Squaring makes the fade look smoother: at half level the light is at a quarter, and
            // 0.25 at 0.5.
            float t = now * now;
            light.enabled   = t > 0.001f;
            light.intensity = brightness * scale * t;

            // Materials are only changed when the visible level moves by at least 0.01, which
            // saves a material write every frame; shown begins at -1 so the first call always
            // writes.
            if (Mathf.Abs(t - shown) < 0.01f || look == null || on == null) return;
            shown = t;
            // Under the cutoff the plain material goes back on, so a dark lamp shows no emission.
            if (t <= 0.001f) { look.sharedMaterial = off; return; }
            look.sharedMaterial = on;
            // Brightness follows the power, so a dying machine is visibly dying.
            if (on.HasProperty("_EmissionColor"))
                on.SetColor("_EmissionColor", colour * (1.8f * t));
        }
    }
}
