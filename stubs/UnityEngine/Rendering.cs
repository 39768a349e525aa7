// Stand-in for Unity's rendering, mesh, material, texture and sprite types (UnityEngine): plain data holders.
using System;
using System.Collections.Generic;
using System.Linq;
using StbImageSharp;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    /// <summary>
    /// Holds rendering state as plain data, and nothing is ever drawn. Material and
    /// MaterialPropertyBlock keep properties in dictionaries keyed by name, and Texture2D keeps one
    /// CPU array of Color32 pixels. Renderer gives itself its own copies of its materials the first
    /// time material or materials is read.
    /// </summary>
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum LightShadows { None, Hard, Soft }
    public enum BlendMode { Zero, One, DstColor, SrcColor, OneMinusDstColor, SrcAlpha, OneMinusSrcColor, DstAlpha, OneMinusDstAlpha, SrcAlphaSaturate, OneMinusSrcAlpha }
}

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, ARGB4444 = 2, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, R16 = 9, DXT1 = 10, DXT5 = 12, RGBA4444 = 13, BGRA32 = 14 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum SpriteMeshType { FullRect, Tight }
    public enum LightType { Spot, Directional, Point, Area, Rectangle = 3, Disc = 4 }
    public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, LineStrip = 4, Points = 5 }
    public enum HumanBodyBones { Hips, LeftUpperLeg, RightUpperLeg, LeftLowerLeg, RightLowerLeg, LeftFoot, RightFoot, Spine, Chest, Neck, Head, LeftShoulder, RightShoulder, LeftUpperArm, RightUpperArm, LeftLowerArm, RightLowerArm, LeftHand, RightHand, UpperChest = 54 }
    public enum AnimatorCullingMode { AlwaysAnimate, CullUpdateTransforms, CullCompletely }
    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }
    public enum SkinQuality { Auto, Bone1, Bone2, Bone4 = 4 }

    public class Shader : Object
    {
        static readonly Dictionary<string, Shader> s_found = new();
        // Property names a material of this shader exposes (the built-in Standard set, URP's for "Universal" shaders).
        internal readonly HashSet<string> m_properties = new() { "_Color", "_MainTex", "_EmissionColor", "_EmissionMap", "_Glossiness", "_Metallic", "_BumpMap", "_Cutoff" };
        public bool isSupported => true;
        public int renderQueue { get; set; } = 2000;
        /// <summary>
        /// Find never returns null: an unknown name still gets a new Shader, cached by name, where
        /// Unity returns null for a shader it cannot find.
        /// </summary>
        public static Shader Find(string name)
        {
            if (s_found.TryGetValue(name, out Shader s) && s) return s;
            s = new Shader { name = name };
            if (name.Contains("Universal")) { s.m_properties.Clear(); s.m_properties.UnionWith(new[] { "_BaseColor", "_BaseMap", "_EmissionColor", "_EmissionMap", "_Smoothness", "_Metallic", "_Cutoff" }); }
            return s_found[name] = s;
        }
        /// <summary>
        /// IDs are string hash codes, so two names can share an ID and the values can differ from
        /// one process run to the next, unlike Unity's unique ID for each name.
        /// </summary>
        public static int PropertyToID(string name) => name.GetHashCode();
    }

    public class Material : Object
    {
        readonly Dictionary<string, object> m_props = new();
        readonly HashSet<string> m_keywords = new();
        public Shader shader { get; set; }
        public int renderQueue { get; set; } = -1;
        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source)
        {
            shader = source.shader; name = source.name; renderQueue = source.renderQueue;
            m_props = new(source.m_props); m_keywords = new(source.m_keywords);
        }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public string[] shaderKeywords { get => m_keywords.ToArray(); set { m_keywords.Clear(); m_keywords.UnionWith(value); } }
        public bool HasProperty(string name) => m_props.ContainsKey(name) || (shader != null && shader.m_properties.Contains(name));
        public void SetColor(string name, Color value) => m_props[name] = value;
        public Color GetColor(string name) => m_props.TryGetValue(name, out object v) && v is Color c ? c : Color.white;
        public void SetFloat(string name, float value) => m_props[name] = value;
        public float GetFloat(string name) => m_props.TryGetValue(name, out object v) && v is float f ? f : 0f;
        public void SetInt(string name, int value) => m_props[name] = (float)value;
        public int GetInt(string name) => (int)GetFloat(name);
        public void SetVector(string name, Vector4 value) => m_props[name] = value;
        public Vector4 GetVector(string name) => m_props.TryGetValue(name, out object v) && v is Vector4 f ? f : default;
        public void SetTexture(string name, Texture value) => m_props[name] = value;
        public Texture GetTexture(string name) => m_props.TryGetValue(name, out object v) ? v as Texture : null;
        public void EnableKeyword(string keyword) => m_keywords.Add(keyword);
        public void DisableKeyword(string keyword) => m_keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => m_keywords.Contains(keyword);
        public void CopyPropertiesFromMaterial(Material m) { foreach (var kv in m.m_props) m_props[kv.Key] = kv.Value; }
    }

    public class MaterialPropertyBlock
    {
        readonly Dictionary<string, object> m_props = new();
        public bool isEmpty => m_props.Count == 0;
        public void Clear() => m_props.Clear();
        public void SetColor(string name, Color value) => m_props[name] = value;
        public Color GetColor(string name) => m_props.TryGetValue(name, out object v) && v is Color c ? c : default;
        public void SetFloat(string name, float value) => m_props[name] = value;
        public float GetFloat(string name) => m_props.TryGetValue(name, out object v) && v is float f ? f : 0f;
        public void SetTexture(string name, Texture value) => m_props[name] = value;
        internal void CopyFrom(MaterialPropertyBlock o) { m_props.Clear(); foreach (var kv in o.m_props) m_props[kv.Key] = kv.Value; }
    }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
        public int anisoLevel { get; set; } = 1;
    }

    public class Texture2D : Texture
    {
        Color32[] m_pixels;
        int m_width, m_height;
        public TextureFormat format { get; private set; }
        public bool isReadable { get; private set; } = true;
        public int mipmapCount { get; private set; }

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            m_width = width; m_height = height; format = textureFormat; mipmapCount = mipChain ? 1 + (int)Math.Log2(Math.Max(1, Math.Max(width, height))) : 1;
            m_pixels = Enumerable.Repeat(new Color32(205, 205, 205, 205), width * height).ToArray();
        }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear) : this(width, height, textureFormat, mipChain) { }

        public override int width { get => m_width; set { } }
        public override int height { get => m_height; set { } }

        static Texture2D s_white;
        public static Texture2D whiteTexture
        {
            get
            {
                if (s_white) return s_white;
                s_white = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite" };
                s_white.SetPixels32(Enumerable.Repeat(new Color32(255, 255, 255, 255), 16).ToArray());
                return s_white;
            }
        }

        // Like Unity, pixel access fails once Apply(makeNoLongerReadable: true) dropped the CPU copy.
        Color32[] Pixels => isReadable ? m_pixels : throw new UnityException($"Texture '{name}' is not readable, the texture memory can not be accessed from scripts.");
        int Index(int x, int y) => Math.Clamp(y, 0, m_height - 1) * m_width + Math.Clamp(x, 0, m_width - 1);
        /// <summary>
        /// GetPixel clamps coordinates to the edge whatever wrapMode is set, where Unity repeats
        /// them under Repeat.
        /// </summary>
        public Color GetPixel(int x, int y) => Pixels[Index(x, y)];
        public void SetPixel(int x, int y, Color color) { if (x >= 0 && y >= 0 && x < m_width && y < m_height) Pixels[Index(x, y)] = color; }
        /// <summary>
        /// Reads the single texel at or below the UV with no blending: for example, u = 0.99 on
        /// width 4 gives x = 3. Unity blends neighbouring texels and follows wrapMode.
        /// </summary>
        public Color GetPixelBilinear(float u, float v) => GetPixel((int)(u * m_width), (int)(v * m_height));
        public Color32[] GetPixels32() => (Color32[])Pixels.Clone();
        public Color32[] GetPixels32(int miplevel) => GetPixels32();
        public void SetPixels32(Color32[] colors) => SetPixels32(colors, 0);
        /// <summary>
        /// miplevel is ignored and only level 0 exists.
        /// </summary>
        public void SetPixels32(Color32[] colors, int miplevel)
        {
            if (colors.Length < Pixels.Length) throw new UnityException("SetPixels32 called with invalid number of pixels in the array");
            Array.Copy(colors, m_pixels, m_pixels.Length);
        }
        public Color[] GetPixels() => Pixels.Select(c => (Color)c).ToArray();
        public void SetPixels(Color[] colors)
        {
            if (colors.Length < Pixels.Length) throw new UnityException("SetPixels called with invalid number of pixels in the array");
            for (int i = 0; i < m_pixels.Length; i++) m_pixels[i] = colors[i];
        }
        // Host-side: the pixels as uploaded, readable or not (not Unity API).
        public Color32[] StandInPixels32() => (Color32[])m_pixels.Clone();
        public void Apply() => Apply(true, false);
        public void Apply(bool updateMipmaps) => Apply(updateMipmaps, false);
        /// <summary>
        /// Apply only drops readability; unlike Unity, it never generates mip levels.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { if (makeNoLongerReadable) isReadable = false; }
        public bool Reinitialize(int width, int height)
        {
            m_width = width; m_height = height; m_pixels = new Color32[width * height];
            return true;
        }
        public void Resize(int width, int height) => Reinitialize(width, height);

        // Decodes PNG/JPG bytes; Unity stores rows bottom-up, so the image is flipped.
        public bool LoadImage(byte[] data) => LoadImage(data, false);
        public bool LoadImage(byte[] data, bool markNonReadable)
        {
            ImageResult img;
            try { img = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            m_width = img.Width; m_height = img.Height; format = TextureFormat.RGBA32;
            m_pixels = new Color32[m_width * m_height];
            for (int y = 0; y < m_height; y++)
                for (int x = 0; x < m_width; x++)
                {
                    int s = ((m_height - 1 - y) * m_width + x) * 4;
                    m_pixels[y * m_width + x] = new Color32(img.Data[s], img.Data[s + 1], img.Data[s + 2], img.Data[s + 3]);
                }
            if (markNonReadable) isReadable = false;
            return true;
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public Vector4 border { get; private set; }
        /// <summary>
        /// bounds is always centred on the origin whatever the pivot, while Unity offsets sprite
        /// bounds by the pivot.
        /// </summary>
        public Bounds bounds => new(Vector3.zero, new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0));
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f, uint extrude = 0, SpriteMeshType meshType = SpriteMeshType.Tight, Vector4 border = default)
            => new() { texture = texture, rect = rect, pivot = Vector2.Scale(pivot, rect.size), pixelsPerUnit = pixelsPerUnit, border = border, name = texture != null ? texture.name : "" };
    }

    public class Mesh : Object
    {
        Vector3[] m_vertices = Array.Empty<Vector3>();
        public Vector3[] vertices { get => (Vector3[])m_vertices.Clone(); set { m_vertices = (Vector3[])value.Clone(); RecalculateBounds(); } }
        public Vector3[] normals { get; set; } = Array.Empty<Vector3>();
        public Vector4[] tangents { get; set; } = Array.Empty<Vector4>();
        public Vector2[] uv { get; set; } = Array.Empty<Vector2>();
        public Vector2[] uv2 { get; set; } = Array.Empty<Vector2>();
        public Color[] colors { get; set; } = Array.Empty<Color>();
        public Color32[] colors32 { get; set; } = Array.Empty<Color32>();
        public int[] triangles { get; set; } = Array.Empty<int>();
        public int vertexCount => m_vertices.Length;
        public int subMeshCount { get; set; } = 1;
        public Bounds bounds { get; set; }
        public bool isReadable => true;
        public bool isDynamic { get; private set; }
        public void MarkDynamic() => isDynamic = true;
        public void Clear() => Clear(true);
        public void Clear(bool keepVertexLayout)
        {
            m_vertices = Array.Empty<Vector3>(); normals = Array.Empty<Vector3>(); uv = Array.Empty<Vector2>(); uv2 = Array.Empty<Vector2>();
            colors = Array.Empty<Color>(); colors32 = Array.Empty<Color32>(); triangles = Array.Empty<int>(); bounds = default;
        }
        public void SetVertices(List<Vector3> v) => vertices = v.ToArray();
        /// <summary>
        /// The submesh index is ignored, so every submesh shares the one triangles array.
        /// </summary>
        public void SetTriangles(int[] t, int submesh) => triangles = t;
        public void SetTriangles(List<int> t, int submesh) => triangles = t.ToArray();
        public void SetUVs(int channel, List<Vector2> uvs) { if (channel == 0) uv = uvs.ToArray(); else uv2 = uvs.ToArray(); }
        public void SetColors(List<Color32> c) => colors32 = c.ToArray();
        public void SetColors(List<Color> c) => colors = c.ToArray();
        public int[] GetTriangles(int submesh) => triangles;
        public void RecalculateBounds()
        {
            if (m_vertices.Length == 0) { bounds = default; return; }
            var b = new Bounds(m_vertices[0], Vector3.zero);
            foreach (Vector3 v in m_vertices) b.Encapsulate(v);
            bounds = b;
        }
        /// <summary>
        /// Every normal is set to up rather than computed from the triangles as Unity does;
        /// RecalculateTangents does nothing.
        /// </summary>
        public void RecalculateNormals() => normals = Enumerable.Repeat(Vector3.up, m_vertices.Length).ToArray();
        public void RecalculateTangents() { }
        public void UploadMeshData(bool markNoLongerReadable) { }

        /// <summary>
        /// A built-in primitive gets only two vertices spanning the shape's half extents, which is
        /// enough for bounds; it has no triangles, unlike Unity's primitive meshes.
        /// </summary>
        internal static Mesh Primitive(PrimitiveType type)
        {
            Vector3 h = type switch
            {
                PrimitiveType.Capsule or PrimitiveType.Cylinder => new(0.5f, 1f, 0.5f),
                PrimitiveType.Plane => new(5f, 0f, 5f),
                PrimitiveType.Quad => new(0.5f, 0.5f, 0f),
                _ => new(0.5f, 0.5f, 0.5f),
            };
            var m = new Mesh { name = type.ToString() };
            m.vertices = new[] { -h, h };
            return m;
        }
    }

    public sealed class MeshFilter : Component
    {
        Mesh m_mesh;
        bool m_instanced;
        public Mesh sharedMesh { get => m_mesh; set { m_mesh = value; m_instanced = false; } }
        // Unity gives the filter its own copy of the shared mesh on first access.
        public Mesh mesh
        {
            get
            {
                if (m_mesh != null && !m_instanced) { string n = m_mesh.name; m_mesh = Instantiate(m_mesh); m_mesh.name = n + " Instance"; }
                m_instanced = true;
                return m_mesh;
            }
            set { m_mesh = value; m_instanced = true; }
        }
    }

    public class Renderer : Component
    {
        Material[] m_materials = Array.Empty<Material>();
        [NonSerialized] MaterialPropertyBlock m_block;
        public bool enabled { get; set; } = true;
        public bool isVisible => enabled && m_gameObject.activeInHierarchy;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public uint renderingLayerMask { get; set; } = 1;
        public bool forceRenderingOff { get; set; }
        public int sortingOrder { get; set; }
        public int sortingLayerID { get; set; }
        public string sortingLayerName { get; set; } = "Default";
        public Material sharedMaterial
        {
            get => m_materials.Length > 0 ? m_materials[0] : null;
            set { if (m_materials.Length == 0) m_materials = new Material[1]; else m_materials = (Material[])m_materials.Clone(); m_materials[0] = value; }
        }
        public Material[] sharedMaterials { get => (Material[])m_materials.Clone(); set => m_materials = (Material[])(value ?? Array.Empty<Material>()).Clone(); }
        // Unity hands each renderer its own copies of its materials when .material(s) is read.
        [NonSerialized] readonly HashSet<Material> m_owned = new();
        public Material material
        {
            get { Instance(); return sharedMaterial; }
            set => sharedMaterial = value;
        }
        public Material[] materials
        {
            get { Instance(); return sharedMaterials; }
            set => sharedMaterials = value;
        }
        void Instance()
        {
            for (int i = 0; i < m_materials.Length; i++)
            {
                Material m = m_materials[i];
                if (m == null || m_owned.Contains(m)) continue;
                m_materials[i] = new Material(m) { name = m.name + " (Instance)" };
                m_owned.Add(m_materials[i]);
            }
        }
        /// <summary>
        /// Only the min and max corners of the mesh box are transformed, so under rotation this box
        /// can be smaller than the world box Unity gives, which encloses all eight corners.
        /// </summary>
        public virtual Bounds bounds
        {
            get
            {
                Mesh mesh = GetComponent<MeshFilter>()?.sharedMesh;
                if (mesh == null) return new(transform.position, Vector3.zero);
                var b = new Bounds(transform.TransformPoint(mesh.bounds.min), Vector3.zero);
                b.Encapsulate(transform.TransformPoint(mesh.bounds.max));
                return b;
            }
        }
        public bool HasPropertyBlock() => m_block != null && !m_block.isEmpty;
        public void GetPropertyBlock(MaterialPropertyBlock dest) { dest.Clear(); if (m_block != null) dest.CopyFrom(m_block); }
        /// <summary>
        /// materialIndex is ignored, so one block serves every material slot.
        /// </summary>
        public void GetPropertyBlock(MaterialPropertyBlock dest, int materialIndex) => GetPropertyBlock(dest);
        public void SetPropertyBlock(MaterialPropertyBlock block) { m_block = new MaterialPropertyBlock(); if (block != null) m_block.CopyFrom(block); }
        public void SetPropertyBlock(MaterialPropertyBlock block, int materialIndex) => SetPropertyBlock(block);
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = Array.Empty<Transform>();
        public Transform rootBone { get; set; }
        public Bounds localBounds { get; set; }
        public SkinQuality quality { get; set; }
        public bool updateWhenOffscreen { get; set; }
        /// <summary>
        /// Copies the shared mesh's rest vertices and triangles; no bone skinning is applied,
        /// unlike Unity.
        /// </summary>
        public void BakeMesh(Mesh mesh) { if (sharedMesh != null) { mesh.vertices = sharedMesh.vertices; mesh.triangles = sharedMesh.triangles; } }
    }

    public class TrailRenderer : Renderer
    {
        readonly List<Vector3> m_points = new();
        public float time { get; set; } = 5f;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float widthMultiplier { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public float minVertexDistance { get; set; } = 0.1f;
        public bool autodestruct { get; set; }
        public bool emitting { get; set; } = true;
        public int numCornerVertices { get; set; }
        public int numCapVertices { get; set; }
        public int positionCount => m_points.Count;
        public void Clear() => m_points.Clear();
        public void AddPosition(Vector3 p) => m_points.Add(p);
        public Vector3 GetPosition(int i) => m_points[i];
    }

    public class Camera : Behaviour
    {
        public static Camera main => FindObjectsByType<Camera>(FindObjectsSortMode.InstanceID).FirstOrDefault(c => c.isActiveAndEnabled && c.CompareTag("MainCamera"));
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public float depth { get; set; }
        public int cullingMask { get; set; } = -1;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
    }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public float spotAngle { get; set; } = 30f;
        public float bounceIntensity { get; set; } = 1f;
        public LightShadows shadows { get; set; }
        public int cullingMask { get; set; } = -1;
        public int renderingLayerMask { get; set; } = 1;
    }

    public struct LOD
    {
        public float screenRelativeTransitionHeight;
        public float fadeTransitionWidth;
        public Renderer[] renderers;
        public LOD(float screenRelativeTransitionHeight, Renderer[] renderers) { this.screenRelativeTransitionHeight = screenRelativeTransitionHeight; this.renderers = renderers; fadeTransitionWidth = 0; }
    }

    public class LODGroup : Component
    {
        LOD[] m_lods = Array.Empty<LOD>();
        public bool enabled { get; set; } = true;
        public Vector3 localReferencePoint { get; set; }
        public float size { get; set; } = 1f;
        public int lodCount => m_lods.Length;
        public LOD[] GetLODs() => (LOD[])m_lods.Clone();
        public void SetLODs(LOD[] lods) => m_lods = (LOD[])lods.Clone();
        /// <summary>
        /// RecalculateBounds and ForceLOD have empty bodies here.
        /// </summary>
        public void RecalculateBounds() { }
        public void ForceLOD(int index) { }
    }
}
