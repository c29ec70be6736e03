// Stand-in for UnityEngine's rendering types (Shader, Material, Mesh, renderers, LOD groups) and UnityEngine.Rendering enums: plain data, nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Find never returns null here, unlike Unity's, which gives null for a shader it cannot find;
    /// an unknown name gets a new DontSave Shader of that name, and later calls return that same
    /// object while it lives.
    /// </summary>
    public sealed class Shader : Object
    {
        Shader(string name)
        {
            this.name = name;
        }

        // Every name is found: there is no shader library to miss from.
        public static Shader Find(string name) =>
            Object.LiveOf<Shader>(true).FirstOrDefault(s => s.name == name) ?? new Shader(name) { hideFlags = HideFlags.DontSave };
    }

    public class Material : Object
    {
        readonly Dictionary<string, float> floats = new();

        public Material(Shader shader)
        {
            this.shader = shader;
            name = shader ? shader.name : "";
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            renderQueue = source.renderQueue;
            color = source.color;
            mainTexture = source.mainTexture;
            floats = new Dictionary<string, float>(source.floats);
        }

        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;
        public Color color { get; set; } = Color.white;
        public Texture mainTexture { get; set; }

        public void SetFloat(string name, float value) => floats[name] = value;
        public void SetInt(string name, int value) => floats[name] = value;
        public float GetFloat(string name) => floats.TryGetValue(name, out float v) ? v : 0f;
        public int GetInt(string name) => (int)GetFloat(name);
    }

    public sealed class Mesh : Object
    {
        Vector3[] m_Vertices = Array.Empty<Vector3>();
        int[] m_Triangles = Array.Empty<int>();

        public Vector3[] vertices
        {
            get => (Vector3[])m_Vertices.Clone();
            set
            {
                m_Vertices = (Vector3[])(value ?? Array.Empty<Vector3>()).Clone();
                RecalculateBounds();
            }
        }

        public int[] triangles
        {
            get => (int[])m_Triangles.Clone();
            set
            {
                if (value != null && value.Any(i => i < 0 || i >= m_Vertices.Length))
                {
                    throw new UnityException("Failed setting triangles. Some indices are referencing out of bounds vertices.");
                }
                // Unlike Unity, which recalculates the bounds when triangles are assigned, this
                // setter leaves bounds alone; only the vertices setter or RecalculateBounds
                // updates them here.
                m_Triangles = (int[])(value ?? Array.Empty<int>()).Clone();
            }
        }

        public Vector2[] uv { get; set; } = Array.Empty<Vector2>();
        public Color[] colors { get; set; } = Array.Empty<Color>();
        public Vector3[] normals { get; private set; } = Array.Empty<Vector3>();
        public Bounds bounds { get; set; }

        public void Clear()
        {
            m_Vertices = Array.Empty<Vector3>();
            m_Triangles = Array.Empty<int>();
            uv = Array.Empty<Vector2>();
            colors = Array.Empty<Color>();
            normals = Array.Empty<Vector3>();
            bounds = default;
        }

        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices.ToArray();
        /// <summary>
        /// submesh is ignored, so every call replaces the one triangle list, where Unity sets only
        /// the triangles of that submesh.
        /// </summary>
        public void SetTriangles(List<int> inTriangles, int submesh) => triangles = inTriangles.ToArray();
        public void SetColors(List<Color> inColors) => colors = inColors.ToArray();
        public void RecalculateBounds()
        {
            if (m_Vertices.Length == 0)
            {
                bounds = default;
                return;
            }
            var b = new Bounds(m_Vertices[0], Vector3.zero);
            foreach (Vector3 v in m_Vertices) b.Encapsulate(v);
            bounds = b;
        }

        // Area-weighted face normals summed per vertex.
        public void RecalculateNormals()
        {
            var n = new Vector3[m_Vertices.Length];
            for (int i = 0; i + 2 < m_Triangles.Length; i += 3)
            {
                int a = m_Triangles[i], b = m_Triangles[i + 1], c = m_Triangles[i + 2];
                Vector3 f = Vector3.Cross(m_Vertices[b] - m_Vertices[a], m_Vertices[c] - m_Vertices[a]);
                n[a] += f;
                n[b] += f;
                n[c] += f;
            }
            normals = Array.ConvertAll(n, v => v.normalized);
        }
    }

    public class Renderer : Component
    {
        Material[] m_Materials = Array.Empty<Material>();

        public bool enabled { get; set; } = true;
        public bool receiveShadows { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;

        public Material sharedMaterial
        {
            get => m_Materials.Length > 0 ? m_Materials[0] : null;
            set => m_Materials = new[] { value };
        }

        public Material[] sharedMaterials
        {
            get => (Material[])m_Materials.Clone();
            set => m_Materials = (Material[])(value ?? Array.Empty<Material>()).Clone();
        }

        // The world box of the mesh, when there is one.
        public Bounds bounds
        {
            get
            {
                MeshFilter mf = GetComponent<MeshFilter>();
                if (!mf || !mf.sharedMesh)
                {
                    return new Bounds(transform.position, Vector3.zero);
                }
                Bounds local = mf.sharedMesh.bounds;
                var b = new Bounds(transform.TransformPoint(local.min), Vector3.zero);
                for (int i = 0; i < 8; i++)
                {
                    Vector3 corner = new(i % 2 == 0 ? local.min.x : local.max.x, i / 2 % 2 == 0 ? local.min.y : local.max.y, i / 4 == 0 ? local.min.z : local.max.z);
                    b.Encapsulate(transform.TransformPoint(corner));
                }
                return b;
            }
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }

        public Mesh mesh
        {
            // Unlike Unity, where the first read of mesh makes a copy of the shared mesh for this
            // filter alone, this returns the shared mesh itself, so edits through it reach every
            // filter and renderer that shares it.
            get => sharedMesh;
            set => sharedMesh = value;
        }
    }

    public struct LOD
    {
        public float screenRelativeTransitionHeight;
        public Renderer[] renderers;

        public LOD(float screenRelativeTransitionHeight, Renderer[] renderers)
        {
            this.screenRelativeTransitionHeight = screenRelativeTransitionHeight;
            this.renderers = renderers;
        }
    }

    public sealed class LODGroup : Component
    {
        LOD[] lods = Array.Empty<LOD>();

        public bool enabled { get; set; } = true;

        public LOD[] GetLODs() => lods.Select(l => new LOD(l.screenRelativeTransitionHeight, (Renderer[])l.renderers?.Clone())).ToArray();

        internal override void Remap(Func<object, object> map)
        {
            lods = lods.Select(l => new LOD(l.screenRelativeTransitionHeight, l.renderers?.Select(r => (Renderer)map(r)).ToArray())).ToArray();
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum BlendMode
    {
        Zero = 0,
        One = 1,
        DstColor = 2,
        SrcColor = 3,
        OneMinusDstColor = 4,
        SrcAlpha = 5,
        OneMinusSrcColor = 6,
        DstAlpha = 7,
        OneMinusDstAlpha = 8,
        SrcAlphaSaturate = 9,
        OneMinusSrcAlpha = 10,
    }

    public enum CompareFunction
    {
        Disabled = 0,
        Never = 1,
        Less = 2,
        Equal = 3,
        LessEqual = 4,
        Greater = 5,
        NotEqual = 6,
        GreaterEqual = 7,
        Always = 8,
    }

    public enum CullMode
    {
        Off = 0,
        Front = 1,
        Back = 2,
    }

    public enum ShadowCastingMode
    {
        Off,
        On,
        TwoSided,
        ShadowsOnly,
    }

    public enum LightProbeUsage
    {
        Off = 0,
        BlendProbes = 1,
        UseProxyVolume = 2,
        CustomProvided = 4,
    }

    public enum ReflectionProbeUsage
    {
        Off,
        BlendProbes,
        BlendProbesAndSkybox,
        Simple,
    }
}
