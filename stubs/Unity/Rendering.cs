// Stand-in for the Unity engine's assets and drawing (UnityEngine, UnityEngine.Rendering):
// meshes, renderers, shaders, materials, textures, lights and primitives. A stand-in: nothing is
// drawn; what would be seen is kept as state the game driver can print.
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine.Rendering
{
    /// <summary>
    /// Meshes, textures and materials keep their data in managed arrays and dictionaries, and mesh
    /// arrays are copied on every get and set. CreatePrimitive builds one cached mesh per primitive
    /// type from rings of points swept round the y axis, then adds a filter, a renderer and a
    /// collider.
    /// </summary>
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum BlendMode { Zero = 0, One = 1, DstColor = 2, SrcColor = 3, OneMinusDstColor = 4, SrcAlpha = 5, OneMinusSrcColor = 6, DstAlpha = 7, OneMinusDstAlpha = 8, SrcAlphaSaturate = 9, OneMinusSrcAlpha = 10 }
}

namespace UnityEngine
{
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum LightType { Spot, Directional, Point, Area }
    public enum LightShadows { None, Hard, Soft }
    [Flags] public enum MaterialGlobalIlluminationFlags { None = 0, RealtimeEmissive = 1, BakedEmissive = 2, EmissiveIsBlack = 4 }

    public class Mesh : Object
    {
        Vector3[] points = new Vector3[0], normalsOf = new Vector3[0];
        Vector2[] uvOf = new Vector2[0];
        int[] corners = new int[0];

        /// <summary>
        /// Unity reports false for meshes that are not readable from script, but this stub always
        /// reports true.
        /// </summary>
        public bool isReadable => true;
        public Bounds bounds { get; set; }
        public int vertexCount => points.Length;

        public Il2CppStructArray<Vector3> vertices { get => (Vector3[])points.Clone(); set => points = Copy(value); }
        public Il2CppStructArray<Vector3> normals { get => (Vector3[])normalsOf.Clone(); set => normalsOf = Copy(value); }
        public Il2CppStructArray<Vector2> uv { get => (Vector2[])uvOf.Clone(); set => uvOf = Copy(value); }
        /// <summary>
        /// Unity recalculates bounds when triangles are assigned, but this stub does not. Unity
        /// also logs an error for an index past the vertices or a count that is not a multiple of
        /// 3, whereas this stub throws on the first case and accepts any count.
        /// </summary>
        public Il2CppStructArray<int> triangles
        {
            get => (int[])corners.Clone();
            set
            {
                var t = Copy(value);
                foreach (var i in t)
                    if (i < 0 || i >= points.Length) throw new ArgumentException("Mesh.triangles: an index points past the vertices");
                corners = t;
            }
        }

        static T[] Copy<T>(Il2CppStructArray<T> from) where T : struct => from is null ? new T[0] : (T[])((T[])from).Clone();

        public void Clear() { points = new Vector3[0]; normalsOf = new Vector3[0]; uvOf = new Vector2[0]; corners = new int[0]; }
        public void MarkDynamic() { }

        public void RecalculateBounds()
        {
            if (points.Length == 0) { bounds = new Bounds(); return; }
            var b = new Bounds(points[0], Vector3.zero);
            foreach (var p in points) b.Encapsulate(p);
            bounds = b;
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        Il2CppReferenceArray<Material> materials_ = new Il2CppReferenceArray<Material>(0);

        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;

        public Material sharedMaterial
        {
            get => materials_.Length > 0 ? materials_[0] : null;
            set => materials_ = new Il2CppReferenceArray<Material>(new[] { value });
        }

        public Il2CppReferenceArray<Material> sharedMaterials
        {
            get => new Il2CppReferenceArray<Material>(((Material[])materials_).ToArray());
            set => materials_ = new Il2CppReferenceArray<Material>(((Material[])value ?? new Material[0]).ToArray());
        }

        /// <summary>Whether it would be drawn now.</summary>
        public bool Shown => enabled && !forceRenderingOff && gameObject.activeInHierarchy;
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }

        public void BakeMesh(Mesh into)
        {
            if (sharedMesh == null || into == null) return;
            into.Clear();
            into.vertices = sharedMesh.vertices;
            into.normals = sharedMesh.normals;
            into.uv = sharedMesh.uv;
            into.triangles = sharedMesh.triangles;
            into.RecalculateBounds();
        }
    }

    public class Shader : Object
    {
        internal readonly HashSet<string> properties;

        public Shader(string name, params string[] properties)
        {
            this.name = name;
            this.properties = new HashSet<string>(properties);
        }

        /// <summary>
        /// Unity finds shaders included in the build, but this stub finds only a live Shader
        /// constructed with that name and otherwise gives null.
        /// </summary>
        public static Shader Find(string name) => All<Shader>().FirstOrDefault(s => s.name == name);
    }

    public class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
    }

    public class Texture2D : Texture
    {
        Color[] pixels;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true, false) { }
        /// <summary>
        /// Unity honours the format, the mip chain and the linear flag, but this stub ignores all
        /// three and stores every pixel as a Color.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain, bool linear = false)
        {
            Resize(width, height);
        }

        internal void Resize(int w, int h)
        {
            width = Math.Max(1, w);
            height = Math.Max(1, h);
            pixels = new Color[width * height];
        }

        static Texture2D white;
        public static Texture2D whiteTexture
        {
            get
            {
                if (white == null)
                {
                    white = new Texture2D(4, 4) { name = "UnityWhite", hideFlags = HideFlags.DontUnloadUnusedAsset };
                    for (var i = 0; i < white.pixels.Length; i++) white.pixels[i] = Color.white;
                }
                return white;
            }
        }

        public void SetPixel(int x, int y, Color c) { if (x >= 0 && y >= 0 && x < width && y < height) pixels[y * width + x] = c; }
        /// <summary>
        /// Unity wraps out-of-range coordinates by the texture's wrap mode, which is Repeat by
        /// default, but this stub always clamps to the edge.
        /// </summary>
        public Color GetPixel(int x, int y) => pixels[Math.Clamp(y, 0, height - 1) * width + Math.Clamp(x, 0, width - 1)];
        public Color[] GetPixels() => (Color[])pixels.Clone();
        public void SetPixels(Color[] colours)
        {
            if (colours == null || colours.Length != pixels.Length) throw new ArgumentException("SetPixels: the count of pixels does not match the texture's size");
            colours.CopyTo(pixels, 0);
        }
        public void Apply() { }
    }

    public class Material : Object
    {
        readonly Dictionary<string, Texture> textures = new Dictionary<string, Texture>();
        readonly Dictionary<string, Color> colours = new Dictionary<string, Color>();
        readonly Dictionary<string, float> floats = new Dictionary<string, float>();
        readonly Dictionary<string, string> tags = new Dictionary<string, string>();
        readonly HashSet<string> keywords = new HashSet<string>();

        public Material(Shader shader) { this.shader = shader; name = shader != null ? shader.name : ""; renderQueue = 2000; }
        public Material(Material from)
        {
            shader = from.shader;
            name = from.name;
            renderQueue = from.renderQueue;
            globalIlluminationFlags = from.globalIlluminationFlags;
            foreach (var e in from.textures) textures[e.Key] = e.Value;
            foreach (var e in from.colours) colours[e.Key] = e.Value;
            foreach (var e in from.floats) floats[e.Key] = e.Value;
            foreach (var e in from.tags) tags[e.Key] = e.Value;
            keywords.UnionWith(from.keywords);
        }

        public Shader shader { get; set; }
        public int renderQueue { get; set; }
        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; }

        public bool HasProperty(string property) => shader != null && shader.properties.Contains(property);
        public void SetTexture(string property, Texture value) => textures[property] = value;
        public Texture GetTexture(string property) => textures.TryGetValue(property, out var t) ? t : null;
        public void SetColor(string property, Color value) => colours[property] = value;
        public Color GetColor(string property) => colours.TryGetValue(property, out var c) ? c : Color.black;
        public void SetFloat(string property, float value) => floats[property] = value;
        public float GetFloat(string property) => floats.TryGetValue(property, out var f) ? f : 0f;
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => keywords.Contains(keyword);
        public void SetOverrideTag(string tag, string value) => tags[tag] = value;
    }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float range { get; set; } = 10f;
        public float intensity { get; set; } = 1f;
        public float spotAngle { get; set; } = 30f;
        public LightShadows shadows { get; set; }
    }

    public static class ImageConversion
    {
        /// <summary>Decodes a PNG or JPEG into the texture's size and pixels, bottom row first.</summary>
        public static bool LoadImage(Texture2D texture, byte[] data)
        {
            if (texture == null || data == null) return false;
            StbImageSharp.ImageResult image;
            try { image = StbImageSharp.ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            if (image == null) return false;
            texture.Resize(image.Width, image.Height);
            for (int y = 0; y < image.Height; y++)
                for (int x = 0; x < image.Width; x++)
                {
                    int at = ((image.Height - 1 - y) * image.Width + x) * 4;
                    texture.SetPixel(x, y, new Color(image.Data[at] / 255f, image.Data[at + 1] / 255f, image.Data[at + 2] / 255f, image.Data[at + 3] / 255f));
                }
            texture.Apply();
            return true;
        }
    }

    /// <summary>The shapes GameObject.CreatePrimitive gives, each with the collider Unity gives it.</summary>
    static class Primitives
    {
        static readonly Dictionary<PrimitiveType, Mesh> meshes = new Dictionary<PrimitiveType, Mesh>();

        internal static GameObject Make(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = Shape(type);
            go.AddComponent<MeshRenderer>();
            switch (type)
            {
                case PrimitiveType.Cube: go.AddComponent<BoxCollider>(); break;
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                // Unity gives Plane and Quad a MeshCollider, but this stub gives them a capsule
                // like Cylinder and Capsule.
                default: go.AddComponent<CapsuleCollider>().height = 2f; break;
            }
            return go;
        }

        static Mesh Shape(PrimitiveType type)
        {
            if (meshes.TryGetValue(type, out var made) && made != null) return made;
            var points = new List<Vector3>();
            var corners = new List<int>();
            // Rings of points round the y axis, each ring (height, radius); a cube is four sides.
            (float y, float r)[] rings = type switch
            {
                PrimitiveType.Cube => new[] { (-0.5f, 0f), (-0.5f, 0.7071f), (0.5f, 0.7071f), (0.5f, 0f) },
                PrimitiveType.Sphere => new[] { (-0.5f, 0f), (-0.354f, 0.354f), (0f, 0.5f), (0.354f, 0.354f), (0.5f, 0f) },
                _ => new[] { (-1f, 0f), (-1f, 0.5f), (1f, 0.5f), (1f, 0f) },
            };
            int sides = type == PrimitiveType.Cube ? 4 : 12;
            float turn = type == PrimitiveType.Cube ? Mathf.PI / 4f : 0f;
            foreach (var (y, r) in rings)
                for (int s = 0; s < sides; s++)
                {
                    float a = turn + s * Mathf.PI * 2f / sides;
                    points.Add(new Vector3(Mathf.Cos(a) * r, y, Mathf.Sin(a) * r));
                }
            for (int ring = 0; ring + 1 < rings.Length; ring++)
                for (int s = 0; s < sides; s++)
                {
                    int a = ring * sides + s, b = ring * sides + (s + 1) % sides;
                    corners.AddRange(new[] { a, a + sides, b, b, a + sides, b + sides });
                }
            var mesh = new Mesh { name = type.ToString(), hideFlags = HideFlags.DontUnloadUnusedAsset };
            mesh.vertices = points.ToArray();
            mesh.normals = points.Select(p => p.normalized).ToArray();
            // Unity's primitives carry real texture coordinates, but these are all zero.
            mesh.uv = new Vector2[points.Count];
            mesh.triangles = corners.ToArray();
            mesh.RecalculateBounds();
            return meshes[type] = mesh;
        }
    }
}
