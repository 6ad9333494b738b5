using System;
using System.IO;
using System.Text;
using MelonLoader.Utils;
using UnityEngine;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace ValvaRel
{
    //
    // Files the mod reads at runtime from its data folder in the game's UserData:
    // meshes, pictures and WAV sounds.
    //
    public static class AssetFiles
    {
        // The data folder's name under UserData.
        public static string Root = "ValneLioMotor";

        public static string Folder(string name)
        {
            // For example, Folder("a.png") gives UserData/ValneLioMotor/a.png.
            return Path.Combine(MelonEnvironment.UserDataDirectory, Root, name);
        }

        //
        // A mesh: the vertex count and the index count, then per vertex its position,
        // normal and texture coordinate, then the triangle indices. Null when the file
        // is absent.
        //
        public static Mesh? ReadMesh(string path, string name)
        {
            // Only a missing file gives null; a short file makes the reader throw.
            if (!File.Exists(path)) return null;

            using (BinaryReader r = new BinaryReader(File.OpenRead(path)))
            {
                // Layout: two little-endian int32 counts, then 32 bytes per vertex (eight floats),
                // then 4 bytes per index. For example, 3 vertices and 3 indices make 8 + 96 + 12 =
                // 116 bytes.
                int vertices = r.ReadInt32();
                int indices = r.ReadInt32();
                Vector3[] v = new Vector3[vertices];
                Vector3[] n = new Vector3[vertices];
                Vector2[] uv = new Vector2[vertices];
                for (int i = 0; i < vertices; i++)
                {
                    v[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                    n[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                    uv[i] = new Vector2(r.ReadSingle(), r.ReadSingle());
                }
                int[] t = new int[indices];
                for (int i = 0; i < indices; i++) t[i] = r.ReadInt32();

                Mesh m = new Mesh();
                m.name = name;
                // Keeps Unity's unused-asset unloading from freeing the mesh while no scene object
                // holds it.
                m.hideFlags = HideFlags.DontUnloadUnusedAsset;
                m.vertices = new Il2CppStructArray<Vector3>(v);
                m.normals = new Il2CppStructArray<Vector3>(n);
                m.uv = new Il2CppStructArray<Vector2>(uv);
                // Triangles are set after the vertices because Unity checks each index against the
                // vertex count already set.
                m.triangles = new Il2CppStructArray<int>(t);
                m.RecalculateBounds();
                return m;
            }
        }

        // A picture in one of the formats UnityEngine can decode itself, PNG or JPEG.
        // Null when the file is absent or does not decode. 'data' marks a picture that is not a colour
        // picture, such as a normal map, read linear rather than as sRGB.
        public static Texture2D? ReadTexture(string path, bool data = false)
        {
            if (!File.Exists(path)) return null;

            // The 2x2 size is a placeholder that LoadImage replaces. The data path asks for
            // mipmaps and linear colour space.
            Texture2D tex = data
                ? new Texture2D(2, 2, TextureFormat.RGBA32, true, true)
                : new Texture2D(2, 2);
            tex.hideFlags = HideFlags.DontUnloadUnusedAsset;

            // Bytes that do not decode give null, as an absent file does.
            if (ImageConversion.LoadImage(tex, File.ReadAllBytes(path)))
                return tex;
            UnityEngine.Object.Destroy(tex);
            return null;
        }

        //
        // A RIFF WAV file of PCM16 samples, described by the 'fmt ' chunk; 'data' need
        // not be the last chunk. Null when the file is absent, has no data chunk, or is
        // not 16-bit.
        //
        public static AudioClip? ReadWav(string path, string name)
        {
            if (!File.Exists(path)) return null;
            byte[] file = File.ReadAllBytes(path);

            int channels = 0;
            int rate = 0;
            int bits = 0;
            int dataAt = -1;
            int dataBytes = 0;

            // Each chunk starts with a 4-byte ID and a 4-byte little-endian size. Inside 'fmt ',
            // channels sit at body offset 2, rate at 4 and bits per sample at 14.
            int at = 12;   // RIFF + size + WAVE
            while (at + 8 <= file.Length)
            {
                string id = Encoding.ASCII.GetString(file, at, 4);
                int size = BitConverter.ToInt32(file, at + 4);
                if (id == "fmt ")
                {
                    channels = BitConverter.ToInt16(file, at + 10);
                    rate = BitConverter.ToInt32(file, at + 12);
                    bits = BitConverter.ToInt16(file, at + 22);
                }
                else if (id == "data")
                {
                    dataAt = at + 8;
                    // Clamped to the bytes actually present, so a truncated file yields a shorter
                    // clip.
                    dataBytes = Math.Min(size, file.Length - dataAt);
                    break;
                }
                // Chunks are padded to an even length; a chunk of size 5 advances 8 + 5 + 1 = 14
                // bytes.
                at += 8 + size + (size & 1);
            }
            if (dataAt < 0 || channels <= 0 || bits != 16) return null;

            int samples = dataBytes / 2;
            float[] pcm = new float[samples];
            for (int i = 0; i < samples; i++)
                pcm[i] = BitConverter.ToInt16(file, dataAt + i * 2) / 32768f;

            // Length is given per channel: 1000 stereo samples make a 500-frame clip. The clip is
            // not streamed.
            AudioClip clip = AudioClip.Create(name, samples / channels, channels, rate, false);
            clip.SetData(new Il2CppStructArray<float>(pcm), 0);
            clip.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return clip;
        }
    }
}
