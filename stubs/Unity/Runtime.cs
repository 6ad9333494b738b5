// Stand-in for the rest of the Unity engine the mod calls (UnityEngine): time, sound, particles,
// curves, the application's folders and asset bundles. A stand-in: no sound is heard and no
// particle is drawn; what would be heard or seen is kept as state, and a sound played once prints
// a line.
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public static class Time
    {
        /// <summary>Set by the game driver each frame and each fixed step.</summary>
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; } = 1f / 60f;
        public static float fixedDeltaTime { get; set; } = 0.02f;
    }

    public static class Application
    {
        public static string streamingAssetsPath => System.IO.Path.Combine(Environment.CurrentDirectory, "StandInGame_Data", "StreamingAssets");
    }

    public class AssetBundle : Object
    {
        /// <summary>No bundles are loaded here.</summary>
        public static AssetBundle LoadFromFile(string path) => null;
        public static Il2CppReferenceArray<AssetBundle> GetAllLoadedAssetBundles_Native() => new AssetBundle[0];
        public Il2CppReferenceArray<Object> LoadAllAssets() => new Object[0];
        public void Unload(bool unloadAllLoadedObjects) { }
    }

    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public class AudioClip : Object
    {
        float[] data = new float[0];

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };

        public bool SetData(Il2CppStructArray<float> values, int offsetSamples)
        {
            float[] from = values;
            if (from == null) return false;
            Array.Copy(from, 0, data, offsetSamples * channels, Math.Min(from.Length, data.Length - offsetSamples * channels));
            return true;
        }
    }

    public class AudioSource : Behaviour
    {
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public AudioRolloffMode rolloffMode { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public float dopplerLevel { get; set; } = 1f;
        public AudioClip clip { get; set; }
        public bool loop { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool isPlaying { get; private set; }

        /// <summary>The clip heard last through PlayOneShot, and how.</summary>
        public AudioClip LastShot { get; private set; }
        public float LastShotVolume { get; private set; }
        public float LastShotPitch { get; private set; }

        /// <summary>
        /// Unlike Unity, where isPlaying turns false once a clip that does not loop reaches its
        /// end, here it stays true until Stop is called.
        /// </summary>
        public void Play() { if (clip != null) isPlaying = true; }
        public void Stop() => isPlaying = false;

        public void PlayOneShot(AudioClip shot, float volumeScale = 1f)
        {
            if (shot == null) return;
            LastShot = shot;
            LastShotVolume = volumeScale;
            LastShotPitch = pitch;
            // Unity's PlayOneShot writes nothing to the log; in this stub every shot that is not
            // null becomes a line through Debug.Log, so it also reaches Debug.Logged.
            Debug.Log($"(sound) {shot.name} vol {volumeScale:0.00} pitch {pitch:0.00}");
        }
    }

    /// <summary>Where the engine's own lines go: the console, and the game driver's log.</summary>
    public static class Debug
    {
        public static event Action<string> Logged;
        public static void Log(object message)
        {
            var line = message?.ToString() ?? "";
            Console.WriteLine(line);
            Logged?.Invoke(line);
        }
    }

    public struct Keyframe { public float time, value; public Keyframe(float time, float value) { this.time = time; this.value = value; } }

    public class AnimationCurve
    {
        readonly List<Keyframe> keys = new List<Keyframe>();
        public AnimationCurve(params Keyframe[] keys) { foreach (var k in keys) AddKey(k.time, k.value); }
        public int length => keys.Count;
        /// <summary>
        /// A second key at a time already on the curve is added as well, and the index of the first
        /// key with that time is returned; Unity adds no key in that case and returns -1.
        /// </summary>
        public int AddKey(float time, float value)
        {
            keys.Add(new Keyframe(time, value));
            keys.Sort((a, b) => a.time.CompareTo(b.time));
            return keys.FindIndex(k => k.time == time);
        }
        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd) =>
            new AnimationCurve(new Keyframe(timeStart, valueStart), new Keyframe(timeEnd, valueEnd));
    }

    public struct GradientColorKey { public Color color; public float time; public GradientColorKey(Color color, float time) { this.color = color; this.time = time; } }
    public struct GradientAlphaKey { public float alpha, time; public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; } }

    public class Gradient
    {
        public GradientColorKey[] colorKeys { get; private set; } = new GradientColorKey[0];
        public GradientAlphaKey[] alphaKeys { get; private set; } = new GradientAlphaKey[0];
        public void SetKeys(GradientColorKey[] colours, GradientAlphaKey[] alphas) { colorKeys = colours; alphaKeys = alphas; }
    }

    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5 }
    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh, None }

    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
    }

    /// <summary>Keeps its settings and counts what it emits; nothing moves.</summary>
    public class ParticleSystem : Component
    {
        public struct MinMaxCurve
        {
            public float constantMin, constantMax, curveMultiplier;
            public AnimationCurve curve;
            public MinMaxCurve(float constant) { constantMin = constantMax = constant; curveMultiplier = 0f; curve = null; }
            public MinMaxCurve(float min, float max) { constantMin = min; constantMax = max; curveMultiplier = 0f; curve = null; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) { constantMin = constantMax = 0f; curveMultiplier = multiplier; this.curve = curve; }
        }

        public struct MinMaxGradient
        {
            public Color colorMin, colorMax;
            public Gradient gradient;
            public MinMaxGradient(Color colour) { colorMin = colorMax = colour; gradient = null; }
            public MinMaxGradient(Color min, Color max) { colorMin = min; colorMax = max; gradient = null; }
            public MinMaxGradient(Gradient gradient) { colorMin = colorMax = Color.white; this.gradient = gradient; }
        }

        public struct EmitParams { public float startSize; public Color startColor; }

        public class MainModule
        {
            public bool loop, playOnAwake;
            public ParticleSystemSimulationSpace simulationSpace;
            public MinMaxCurve startLifetime, startSpeed, startSize, startRotation, gravityModifier;
            public MinMaxGradient startColor;
            public int maxParticles = 1000;
        }

        public class ShapeModule { public ParticleSystemShapeType shapeType; public float angle, radius; }
        public class EmissionModule { public bool enabled = true; public MinMaxCurve rateOverTime; }
        public class SizeOverLifetimeModule { public bool enabled; public MinMaxCurve size; }
        public class ColorOverLifetimeModule { public bool enabled; public MinMaxGradient color; }

        public MainModule main { get; } = new MainModule();
        public ShapeModule shape { get; } = new ShapeModule();
        public EmissionModule emission { get; } = new EmissionModule();
        public SizeOverLifetimeModule sizeOverLifetime { get; } = new SizeOverLifetimeModule();
        public ColorOverLifetimeModule colorOverLifetime { get; } = new ColorOverLifetimeModule();

        public bool isPlaying { get; private set; }
        /// <summary>Every particle emitted by a burst so far.</summary>
        public int Emitted { get; private set; }

        internal override void Added() { if (GetComponent<ParticleSystemRenderer>() == null) gameObject.AddComponent<ParticleSystemRenderer>(); }

        public void Play() => isPlaying = true;
        public void Stop() => isPlaying = false;
        /// <summary>
        /// The EmitParams are ignored and no particle is made, where Unity would spawn count
        /// particles with the size and colour set in them.
        /// </summary>
        public void Emit(EmitParams emitParams, int count) => Emitted += Math.Max(0, count);
    }
}
