// Stand-in for Unity's rendering objects (Shader, Material, MaterialPropertyBlock, Texture2D, Sprite, Mesh, renderers, Light, Camera): no renderer; they keep their settings as data.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine;

public sealed class Shader : Object
{
    private static readonly Dictionary<string, Shader> s_Shaders = new();
    private static readonly Dictionary<string, int> s_Ids = new();

    // The stand-in knows every shader: Find gives one shader object per non-empty name.
    public static Shader Find(string name)
    {
        if (string.IsNullOrEmpty(name)) return null;
        if (!s_Shaders.TryGetValue(name, out var shader) || shader.m_Destroyed) s_Shaders[name] = shader = new Shader { name = name };
        return shader;
    }
    public static int PropertyToID(string name) => s_Ids.TryGetValue(name, out int id) ? id : s_Ids[name] = s_Ids.Count + 1;
    // Particle, sprite and transparent shaders draw in the transparent queue.
    public bool isSupported => true;
    public int renderQueue => new[] { "Particle", "Sprite", "Transparent" }.Any(k => name.Contains(k)) ? 3000 : 2000;
}

public class Material : Object
{
    private Dictionary<int, float> m_Floats = new();
    private Dictionary<int, Color> m_Colors = new();
    private Dictionary<int, Texture> m_Textures = new();
    private List<string> m_Keywords = new();
    private int m_RenderQueue = -1;

    public Material(Shader shader) { this.shader = shader; }
    public Material(Material source)
    {
        name = source.name;
        shader = source.shader;
        m_Floats = new(source.m_Floats);
        m_Colors = new(source.m_Colors);
        m_Textures = new(source.m_Textures);
        m_Keywords = new(source.m_Keywords);
        m_RenderQueue = source.m_RenderQueue;
    }

    public Shader shader { get; set; }
    public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
    public Texture mainTexture { get => m_Textures.GetValueOrDefault(Shader.PropertyToID("_MainTex")); set => m_Textures[Shader.PropertyToID("_MainTex")] = value; }
    public int renderQueue { get => m_RenderQueue >= 0 ? m_RenderQueue : shader?.renderQueue ?? 2000; set => m_RenderQueue = value; }
    // A property exists once it has been set on the material (or the one it was copied from).
    public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));
    public bool HasProperty(int nameID) => m_Floats.ContainsKey(nameID) || m_Colors.ContainsKey(nameID) || m_Textures.ContainsKey(nameID);
    public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
    public void SetFloat(int nameID, float value) => m_Floats[nameID] = value;
    public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
    public float GetFloat(int nameID) => m_Floats.GetValueOrDefault(nameID);
    public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
    public void SetColor(int nameID, Color value) => m_Colors[nameID] = value;
    public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
    public Color GetColor(int nameID) => m_Colors.GetValueOrDefault(nameID);
    public void EnableKeyword(string keyword) { if (!m_Keywords.Contains(keyword)) m_Keywords.Add(keyword); }
    public void DisableKeyword(string keyword) => m_Keywords.Remove(keyword);
    public bool IsKeywordEnabled(string keyword) => m_Keywords.Contains(keyword);
}

public sealed class MaterialPropertyBlock
{
    internal Dictionary<int, object> m_Values = new();
    public void SetFloat(int nameID, float value) => m_Values[nameID] = value;
    public void SetColor(int nameID, Color value) => m_Values[nameID] = value;
}

public enum TextureFormat { RGBA32 = 4 }
public enum TextureWrapMode { Clamp = 1 }

public class Texture : Object
{
    public TextureWrapMode wrapMode { get; set; }
}

public sealed class Texture2D : Texture
{
    private Color[] m_Pixels;
    private int m_Width;

    /// <summary>
    /// textureFormat and mipChain are ignored here, unlike Unity, which allocates the texture in
    /// that format with or without mipmaps.
    /// </summary>
    public Texture2D(int width, int height, TextureFormat textureFormat = TextureFormat.RGBA32, bool mipChain = true)
    {
        m_Width = width;
        m_Pixels = Enumerable.Repeat(Color.white, width * height).ToArray();
    }
    public void SetPixel(int x, int y, Color color) => m_Pixels[y * m_Width + x] = color;
    public void Apply(bool updateMipmaps) { }
}

public sealed class Sprite : Object
{
    public Texture2D texture { get; private set; }
    public Rect rect { get; private set; }
    /// <summary>
    /// The pivot argument is dropped, while Unity keeps it on the sprite.
    /// </summary>
    public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new() { texture = texture, rect = rect };
}

public sealed class Mesh : Object
{
    private Vector3[] m_Vertices = new Vector3[0], m_Normals = new Vector3[0];
    private Vector2[] m_UV = new Vector2[0];
    private Color[] m_Colors = new Color[0];
    private int[] m_Triangles = new int[0];
    private Matrix4x4[] m_BindPoses = new Matrix4x4[0];

    /// <summary>
    /// Always true in this stub; in Unity an imported mesh without read/write enabled reports
    /// false.
    /// </summary>
    public bool isReadable => true;
    public int vertexCount => m_Vertices.Length;
    /// <summary>
    /// Always 0 here, where Unity counts the blend shapes the mesh has.
    /// </summary>
    public int blendShapeCount => 0;
    public Bounds bounds { get; set; }
    public Vector3[] vertices { get => (Vector3[])m_Vertices.Clone(); set => m_Vertices = (Vector3[])value.Clone(); }
    public Vector3[] normals { get => (Vector3[])m_Normals.Clone(); set => m_Normals = (Vector3[])value.Clone(); }
    public Vector2[] uv { get => (Vector2[])m_UV.Clone(); set => m_UV = (Vector2[])value.Clone(); }
    public Color[] colors { get => (Color[])m_Colors.Clone(); set => m_Colors = (Color[])value.Clone(); }
    public Matrix4x4[] bindposes { get => (Matrix4x4[])m_BindPoses.Clone(); set => m_BindPoses = (Matrix4x4[])value.Clone(); }
    // Assigning triangles recalculates the bounds, as in Unity.
    public int[] triangles
    {
        get => (int[])m_Triangles.Clone();
        set { m_Triangles = (int[])value.Clone(); RecalculateBounds(); }
    }
    public void RecalculateBounds()
    {
        var b = new Bounds(m_Vertices.FirstOrDefault(), Vector3.zero);
        foreach (var v in m_Vertices) b.Encapsulate(v);
        bounds = b;
    }
    public void RecalculateNormals()
    {
        var n = new Vector3[m_Vertices.Length];
        for (int i = 0; i + 2 < m_Triangles.Length; i += 3)
        {
            int a = m_Triangles[i], b = m_Triangles[i + 1], c = m_Triangles[i + 2];
            Vector3 face = Vector3.Cross(m_Vertices[b] - m_Vertices[a], m_Vertices[c] - m_Vertices[a]);
            n[a] += face; n[b] += face; n[c] += face;
        }
        m_Normals = n.Select(v => v.normalized).ToArray();
    }

    // Placeholder mesh of the stand-in asset bundles: a box.
    internal static Mesh CreateBox(string name, Vector3 size)
    {
        var v = new Vector3[8];
        for (int i = 0; i < 8; i++) v[i] = Vector3.Scale(size * 0.5f, new Vector3((i & 1) * 2 - 1, (i & 2) - 1, (i & 4) / 2 - 1));
        var mesh = new Mesh { name = name, vertices = v, uv = new Vector2[8] };
        mesh.triangles = new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 };
        mesh.RecalculateNormals();
        return mesh;
    }
}

public class Renderer : Component
{
    private Material[] m_Materials = new Material[0];
    private MaterialPropertyBlock m_PropertyBlock = new();
    [NonSerialized] private readonly HashSet<Material> m_Instances = new(ReferenceEqualityComparer.Instance);

    public bool enabled { get; set; } = true;
    public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
    public bool receiveShadows { get; set; } = true;
    public Material sharedMaterial
    {
        get => m_Materials.FirstOrDefault();
        set { if (m_Materials.Length == 0) m_Materials = new[] { value }; else m_Materials[0] = value; }
    }
    public Material[] sharedMaterials { get => (Material[])m_Materials.Clone(); set => m_Materials = (Material[])value.Clone(); }
    // Reading material(s) gives this renderer its own copies, as in Unity.
    public Material material
    {
        get => m_Materials.Length == 0 ? null : m_Materials[0] = Instanced(m_Materials[0]);
        set => sharedMaterial = value;
    }
    public Material[] materials
    {
        get => (Material[])(m_Materials = m_Materials.Select(Instanced).ToArray()).Clone();
        set => sharedMaterials = value;
    }
    private Material Instanced(Material m)
    {
        if (m is null || m_Instances.Contains(m)) return m;
        var copy = new Material(m) { name = m.name + " (Instance)" };
        m_Instances.Add(copy);
        return copy;
    }
    public void SetPropertyBlock(MaterialPropertyBlock properties) => m_PropertyBlock.m_Values = new(properties.m_Values);
    public void GetPropertyBlock(MaterialPropertyBlock properties) => properties.m_Values = new(m_PropertyBlock.m_Values);

    // Bounds in the renderer's own space (the mesh bounds unless set).
    public Bounds localBounds { get => m_LocalBounds ?? DefaultLocalBounds(); set => m_LocalBounds = value; }
    private Bounds? m_LocalBounds;
    internal virtual Bounds DefaultLocalBounds() => default;
    internal virtual Transform BoundsSpace => transform;
    // World-space box around localBounds.
    public Bounds bounds => Physics.TransformBounds(BoundsSpace.localToWorldMatrix, localBounds);
}

public class MeshRenderer : Renderer
{
    internal override Bounds DefaultLocalBounds() => GetComponent<MeshFilter>()?.sharedMesh?.bounds ?? default;
}

public sealed class MeshFilter : Component
{
    public Mesh sharedMesh { get; set; }
}

public class SkinnedMeshRenderer : Renderer
{
    private Transform[] m_Bones = new Transform[0];
    private Dictionary<int, float> m_BlendShapeWeights = new();

    public Mesh sharedMesh { get; set; }
    public Transform[] bones { get => (Transform[])m_Bones.Clone(); set => m_Bones = (Transform[])value.Clone(); }
    public Transform rootBone { get; set; }
    /// <summary>
    /// Weights are only stored here; BakeMesh ignores them, where Unity applies the blend shapes
    /// when baking.
    /// </summary>
    public void SetBlendShapeWeight(int index, float value) => m_BlendShapeWeights[index] = value;
    // No skinning: the baked mesh is the shared mesh (scaled by the renderer's scale with useScale).
    public void BakeMesh(Mesh mesh, bool useScale)
    {
        Vector3 scale = useScale ? transform.lossyScale : Vector3.one;
        mesh.vertices = sharedMesh.vertices.Select(v => Vector3.Scale(v, scale)).ToArray();
        mesh.normals = sharedMesh.normals;
        mesh.uv = sharedMesh.uv;
        mesh.colors = sharedMesh.colors;
        mesh.triangles = sharedMesh.triangles;
    }
    internal override Bounds DefaultLocalBounds() => sharedMesh?.bounds ?? default;
    internal override Transform BoundsSpace => rootBone ?? transform;
}

public sealed class TrailRenderer : Renderer
{
    public float time { get; set; } = 5f;
    public float minVertexDistance { get; set; } = 0.1f;
    public AnimationCurve widthCurve { get; set; } = new(new Keyframe(0f, 1f));
    public Gradient colorGradient { get; set; } = new();
    public bool emitting { get; set; } = true;
    /// <summary>
    /// Empty, as the stub keeps no trail points; Unity removes all points of the trail.
    /// </summary>
    public void Clear() { }
}

public sealed class LineRenderer : Renderer
{
    public Gradient colorGradient { get; set; } = new();
}

public enum LightType { Point = 2 }
public enum LightShadows { None = 0}

public sealed class Light : Behaviour
{
    public LightType type { get; set; } = LightType.Point;
    public Color color { get; set; } = Color.white;
    public float intensity { get; set; } = 1f;
    public float range { get; set; } = 10f;
    public LightShadows shadows { get; set; }
}

public sealed class Camera : Behaviour
{
    // The first enabled camera tagged MainCamera.
    public static Camera main => Registry.Find(typeof(Camera), false).Cast<Camera>().FirstOrDefault(c => c.enabled && c.gameObject.CompareTag("MainCamera"));
}
