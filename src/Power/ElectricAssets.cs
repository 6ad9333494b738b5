using System.Collections.Generic;
using System.IO;
using MelonLoader;
using UnityEngine;

namespace ValvaRel.Power;

// The models, pictures and noises the electricity is made of.
//
// These do not come from the game. They are read from the mod's own
// "electric" folder under UserData.
//
// Every reader gives back nothing when a file is missing, and whatever
// is on screen then stays with its own tint.
public static class ElectricAssets
{
    private static readonly Dictionary<string, Mesh> meshes = new();
    private static readonly Dictionary<string, Texture2D> textures = new();
    private static readonly Dictionary<string, AudioClip> clips = new();
    /// <summary>
    /// Files already reported as missing or unreadable, so each is warned about once only.
    /// </summary>
    private static readonly HashSet<string> missing = new();

    public static string Folder => AssetFiles.Folder("electric");

    public static Mesh Mesh(string name)
    {
        // A cached null is read again on the next ask, so a file put in the folder later is picked
        // up without a restart.
        if (!meshes.TryGetValue(name, out var m) || m == null)
        {
            m = Read<Mesh>(name + ".mesh",
                path => AssetFiles.ReadMesh(path, "ValneLioElectric_" + name));
            meshes[name] = m;
        }
        return m;
    }

    public static Texture2D Texture(string name, bool data = false)
    {
        if (!textures.TryGetValue(name, out var t) || t == null)
        {
            t = Read<Texture2D>(name + ".png",
                path => AssetFiles.ReadTexture(path, data));
            textures[name] = t;
        }
        return t;
    }

    public static AudioClip Clip(string name)
    {
        if (!clips.TryGetValue(name, out var c) || c == null)
        {
            c = Read<AudioClip>(name + ".wav",
                path => AssetFiles.ReadWav(path, "ValneLioElectric_" + name));
            clips[name] = c;
        }
        return c;
    }

    // one miss is one line of the log, however many times anything asks for
    // the file.
    private static T Read<T>(string file, System.Func<string, T> read) where T : class
    {
        try
        {
            var v = read(Path.Combine(Folder, file));
            // The set is checked only when the read gives nothing, so a file that reads fine later
            // is never logged.
            if (v == null && missing.Add(file))
                MelonLogger.Warning("Electricity: missing UserData/" + AssetFiles.Root + "/electric/" + file);
            return v;
        }
        catch (System.Exception e)
        {
            // An exception counts as a miss too: the caller gets null and the warning shares the
            // once-only rule.
            if (missing.Add(file))
                MelonLogger.Warning("Electricity: could not read " + file + ": " + e.Message);
            return null;
        }
    }

    // an object's own material with a picture and a relief put on it, so
    // every device is built from art the player can change.
    public static Material Lit(Material template, string albedo,
                               string normal = null, string mas = null)
    {
        // A matte material when no metal-smoothness map is asked for, otherwise the full one, both
        // with the picture on white.
        var m = mas == null
            ? PropShell.MakeMatte(template, Color.white, Texture(albedo))
            : PropShell.MakeMaterial(template, Color.white, Texture(albedo));
        if (m == null) return null;
        // Relief and metal maps are read as data textures, not colour, and each is skipped if the
        // file or the shader slot is missing.
        var n = normal != null ? Texture(normal, true) : null;
        if (n != null && m.HasProperty("_BumpMap")) { m.SetTexture("_BumpMap", n); m.EnableKeyword("_NORMALMAP"); }
        var s = mas != null ? Texture(mas, true) : null;
        if (s != null && m.HasProperty("_MetallicGlossMap")) m.SetTexture("_MetallicGlossMap", s);
        return m;
    }

    // the same object's material, switched on: a light-bearing picture is
    // what makes part of a device give out its own light.
    public static Material Glowing(Material from, Texture2D map, Color colour)
    {
        if (from == null) return null;
        // A copy, so the source material on other parts keeps its own look.
        var m = new Material(from);
        if (m.HasProperty("_EmissionMap")) m.SetTexture("_EmissionMap", map);
        if (m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", colour);
        if (m.HasProperty("_Emission")) m.SetFloat("_Emission", 1f);
        m.EnableKeyword("_EMISSION");
        m.globalIlluminationFlags = MaterialGlobalIlluminationFlags.RealtimeEmissive;
        return m;
    }

    // The colours a device can be spray-painted. Each colour here is a copy
    // of the picture with a block of that colour in one corner.
    public static readonly (string name, Color tint)[] Colours =
    {
        ("White",  new Color(0.92f, 0.92f, 0.9f)),
        ("Black",  new Color(0.07f, 0.07f, 0.08f)),
        ("Grey",   new Color(0.42f, 0.43f, 0.45f)),
        ("Orange", new Color(1.00f, 0.42f, 0.02f)),
        ("Red",    new Color(0.82f, 0.05f, 0.04f)),
        ("Blue",   new Color(0.06f, 0.26f, 0.90f)),
        ("Green",  new Color(0.06f, 0.58f, 0.18f)),
        ("Yellow", new Color(1.00f, 0.82f, 0.02f)),
        ("Purple", new Color(0.45f, 0.12f, 0.75f)),
        ("Beige",  new Color(0.90f, 0.78f, 0.60f)),
    };

    private static readonly Dictionary<int, Texture2D> tinted = new();

    // the device's own picture, with the block for the colour it wears;
    // colour -1 is the picture as it is.
    public static Texture2D Palette(int colour)
    {
        var basePic = Texture("palette");
        // Out-of-range colours, including -1, and a missing picture give back the base picture, or
        // null, untinted.
        if (colour < 0 || colour >= Colours.Length || basePic == null) return basePic;
        // Each colour is built once and kept, so repainting does not make a new texture every
        // time.
        if (tinted.TryGetValue(colour, out var made) && made != null) return made;
        try
        {
            made = new Texture2D(basePic.width, basePic.height, TextureFormat.RGBA32, false);
            // Kept through unused-asset unloads, since the cache holds it past scene changes.
            made.hideFlags = HideFlags.DontUnloadUnusedAsset;
            made.SetPixels(basePic.GetPixels());
            // the block of colour, in the corner.
            var strip = basePic.width / 8;
            var tint = Colours[colour].tint;
            for (int y = basePic.height - strip; y < basePic.height; y++)
                for (int x = 0; x < strip; x++) made.SetPixel(x, y, tint);
            made.Apply();
            tinted[colour] = made;
            return made;
        }
        catch (System.Exception e)
        {
            MelonLogger.Warning("Electricity: a colour could not be made: " + e.Message);
            // On failure the plain picture is given back and nothing is cached, so the next call
            // tries again.
            return basePic;
        }
    }

    // A part's own material with the device's picture on it.
    public static Material PaletteMaterial(Material template, int colour = -1)
    {
        var m = PropShell.MakeMaterial(template, Color.white, Palette(colour));
        // The metal map is shared by every colour; only the picture changes.
        var mas = Texture("palette_mas", true);
        if (m != null && mas != null && m.HasProperty("_MetallicGlossMap"))
            m.SetTexture("_MetallicGlossMap", mas);
        return m;
    }

    // swap the colour of a material already made from the picture.
    public static void Repaint(Material material, int colour)
    {
        var p = Palette(colour);
        if (material == null || p == null) return;
        // Both names are set, so this works whichever of the two texture slots the shader uses.
        foreach (var prop in new[] { "_BaseMap", "_MainTex" })
            if (material.HasProperty(prop)) material.SetTexture(prop, p);
    }

    // the smooth flat of the colouring, one texture shared by every cord so
    // it costs nothing each one more.
    private static Texture2D smooth;

    // A cable's own colour, flat and smooth like its shape: not a rusting
    // picture, a painted one with no grit, and not a metal either, since a
    // metal takes its colour off the light around it rather than keeping it.
    public static Material CordMaterial(Material template, Color colour)
    {
        var m = PropShell.MakeMaterial(template, colour);
        if (m == null) return null;
        if (smooth == null)
        {
            // Made linear, so the 0.48 smoothness is read as it stands and not gamma-corrected.
            smooth = new Texture2D(2, 2, TextureFormat.RGBA32, false, true);
            smooth.hideFlags = HideFlags.DontUnloadUnusedAsset;
            // a flat, non-metal, fairly smooth.
            for (int i = 0; i < 4; i++) smooth.SetPixel(i % 2, i / 2, new Color(0f, 1f, 0.48f, 1f));
            smooth.Apply();
        }
        if (m.HasProperty("_MetallicGlossMap")) m.SetTexture("_MetallicGlossMap", smooth);
        if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", 0f);
        if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", 0.48f);
        return m;
    }

    // an audio source that sits in the world, so a machine that runs gives
    // out sound out of itself, loudest near it.
    public static AudioSource Source(GameObject on, float near, float far)
    {
        var s = on.AddComponent<AudioSource>();
        s.playOnAwake = false;
        // Fully 3D, with linear fall-off from near to far, and no pitch shift as things move.
        s.spatialBlend = 1f;
        s.rolloffMode = AudioRolloffMode.Linear;
        s.minDistance = near;
        s.maxDistance = far;
        s.dopplerLevel = 0f;
        return s;
    }

    public static void Play(AudioSource source, string clip, float volume, float pitch = 1f)
    {
        var c = Clip(clip);
        // A missing clip or source makes this a silent no-op.
        if (source == null || c == null) return;
        source.pitch = pitch;
        source.PlayOneShot(c, volume);
    }

}
