// Stand-in for the game engine's Mesh, MeshFilter and renderers: plain data holders.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        List<int>[] subs = { new List<int>() };

        /// <summary>
        /// The getter hands out the stored array, so writing into it changes the mesh; Unity's
        /// vertices getter returns a fresh copy on each call.
        /// </summary>
        public Vector3[] vertices { get; private set; } = new Vector3[0];
        public Vector3[] normals { get; private set; } = new Vector3[0];
        public Vector2[] uv { get; private set; } = new Vector2[0];
        public Bounds bounds { get; private set; }
        public int vertexCount => vertices.Length;

        public int subMeshCount
        {
            get => subs.Length;
            set { var n = new List<int>[value]; for (int i = 0; i < value; i++) n[i] = i < subs.Length ? subs[i] : new List<int>(); subs = n; }
        }
        public int[] triangles { get { var all = new List<int>(); foreach (List<int> s in subs) all.AddRange(s); return all.ToArray(); } }

        public void SetVertices(List<Vector3> v) { vertices = v.ToArray(); }
        public void SetNormals(List<Vector3> n) { normals = n.ToArray(); }
        /// <summary>
        /// UV channels other than 0 are dropped; Unity stores each channel.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> u) { if (channel == 0) uv = u.ToArray(); }
        /// <summary>
        /// Neither checks indices against the vertex count nor recalculates bounds; Unity's
        /// SetTriangles does both by default.
        /// </summary>
        public void SetTriangles(List<int> t, int submesh) { subs[submesh] = new List<int>(t); }
        public int[] GetTriangles(int submesh) => subs[submesh].ToArray();
        public void RecalculateTangents() { }
        public void RecalculateBounds()
        {
            if (vertices.Length == 0) { bounds = default; return; }
            Vector3 min = vertices[0], max = vertices[0];
            foreach (Vector3 v in vertices) { min = Vector3.Min(min, v); max = Vector3.Max(max, v); }
            bounds = new Bounds((min + max) * 0.5f, max - min);
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        Material[] _materials = new Material[0];

        public bool enabled { get; set; } = true;
        /// <summary>
        /// Defaults to Off, the enum's zero value; a renderer added in Unity casts shadows (On) by
        /// default.
        /// </summary>
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; }
        public Material[] sharedMaterials { get => (Material[])_materials.Clone(); set => _materials = value == null ? new Material[0] : (Material[])value.Clone(); }
        public Material sharedMaterial
        {
            get => _materials.Length > 0 ? _materials[0] : null;
            set { if (_materials.Length == 0) _materials = new Material[1]; _materials[0] = value; }
        }
    }

    public sealed class MeshRenderer : Renderer { }

    public sealed class Shader : Object
    {
        /// <summary>
        /// Always returns a new shader; Unity returns null for a name it can't find.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Material : Object
    {
        readonly Dictionary<string, object> props = new Dictionary<string, object>();

        public Material(Shader shader) { this.shader = shader; name = shader?.name ?? ""; }

        public Shader shader { get; set; }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }

        /// <summary>
        /// True for any name; Unity checks whether the material's shader has the property.
        /// </summary>
        public bool HasProperty(string name) => true;
        public void CopyPropertiesFromMaterial(Material source) { foreach (var kv in source.props) props[kv.Key] = kv.Value; }
        public void EnableKeyword(string keyword) { }
        public void SetColor(string name, Color c) { props[name] = c; }
        public void SetFloat(string name, float v) { props[name] = v; }
        public void SetTexture(string name, Texture t) { props[name] = t; }
        public Color GetColor(string name) => props.TryGetValue(name, out object v) && v is Color c ? c : Color.white;
        public Texture GetTexture(string name) => props.TryGetValue(name, out object v) ? v as Texture : null;
    }

    public class Texture : Object
    {
        public int width { get; internal set; }
        public int height { get; internal set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public int anisoLevel { get; set; } = 1;
    }

    public sealed class Texture2D : Texture
    {
        Color32[] pixels;

        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
            pixels = new Color32[width * height];
        }

        public static Texture2D whiteTexture
        {
            get { var t = new Texture2D(4, 4, TextureFormat.RGBA32, false); for (int i = 0; i < t.pixels.Length; i++) t.pixels[i] = new Color32(255, 255, 255, 255); return t; }
        }

        public void SetPixel(int x, int y, Color c) { pixels[y * width + x] = c; }
        public void SetPixels32(Color32[] colors) { pixels = (Color32[])colors.Clone(); }
        public Color32[] GetPixels32() => (Color32[])pixels.Clone();
        public void Apply() { }
        public void Apply(bool updateMipmaps) { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public enum TextureFormat { RGBA32 = 4, ARGB32 = 5 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum HideFlags { None = 0, HideAndDontSave = 61 }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
}
