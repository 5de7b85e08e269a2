// A plain stand-in for Unity (UnityEngine): rendering types as data holders; nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum TextureFormat { RGBA32 = 4, ARGB32 = 5 }

    public class Texture : Object
    {
        public int width, height;
        public FilterMode filterMode = FilterMode.Bilinear;
        public TextureWrapMode wrapMode;
    }

    // Keeps its pixels, row by row from the bottom as Unity's.
    public class Texture2D : Texture
    {
        public Color[] m_pixels;
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width; this.height = height;
            m_pixels = new Color[width * height];
        }
        /// <summary>
        /// An out-of-range coordinate is dropped here, unlike Unity, which clamps or repeats it
        /// according to the texture's wrap mode.
        /// </summary>
        public void SetPixel(int x, int y, Color c) { if (x >= 0 && y >= 0 && x < width && y < height) m_pixels[y * width + x] = c; }
        public void SetPixels(Color[] colors) => Array.Copy(colors, m_pixels, m_pixels.Length);
        /// <summary>
        /// Does nothing here; in Unity, Apply uploads the pixels set so far to the GPU, and the set
        /// pixels are not used for rendering until it is called.
        /// </summary>
        public void Apply() { }
    }

    public class RenderTexture : Texture
    {
        public int antiAliasing = 1;
        public RenderTexture(int width, int height, int depth) { this.width = width; this.height = height; }
        /// <summary>
        /// Does nothing here; in Unity, Release frees the render texture's GPU memory.
        /// </summary>
        public void Release() { }
    }

    public class Sprite : Object
    {
        public Texture2D texture;
        public Rect textureRect;
    }

    public class Shader : Object
    {
        internal static readonly List<Shader> s_all = new List<Shader>();
        // A shader of that name (the same one each time).
        public static Shader Find(string name)
        {
            // A name that was never seen gives a new shader here, unlike Unity, where Find returns
            // null for a shader it cannot find.
            var s = s_all.FirstOrDefault(x => x.name == name);
            if (s == null) s_all.Add(s = new Shader { name = name });
            return s;
        }
    }

    // Keeps the properties set on it; a property is there once it has been set.
    public class Material : Object
    {
        public Shader shader;
        public int renderQueue = 2000;
        public Dictionary<string, object> m_properties = new Dictionary<string, object>();
        public Material(Shader shader) { this.shader = shader; name = shader?.name ?? ""; }
        public Material(Material source) { shader = source.shader; renderQueue = source.renderQueue; name = source.name; m_properties = new Dictionary<string, object>(source.m_properties); }
        public Texture mainTexture { get => m_properties.TryGetValue("_MainTex", out var t) ? (Texture)t : null; set => m_properties["_MainTex"] = value; }
        /// <summary>
        /// True only once the property has been set on this material, unlike Unity, where
        /// HasProperty reports whether the material's shader declares the property, set or not.
        /// </summary>
        public bool HasProperty(string property) => m_properties.ContainsKey(property);
        public void SetColor(string property, Color c) => m_properties[property] = c;
        public void SetFloat(string property, float f) => m_properties[property] = f;
        public void SetTexture(string property, Texture t) => m_properties[property] = t;
    }

    public struct Bounds
    {
        public Vector3 center, extents;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; extents = size * 0.5f; }
        public Vector3 size => extents * 2f;
        Vector3 min => center - extents;
        Vector3 max => center + extents;
        public void Encapsulate(Vector3 p)
        {
            Vector3 lo = Vector3.Min(min, p), hi = Vector3.Max(max, p);
            extents = (hi - lo) * 0.5f; center = lo + extents;
        }
        public void Encapsulate(Bounds b) { Encapsulate(b.min); Encapsulate(b.max); }
        // The box's corners carried through a matrix, bounded.
        internal Bounds Through(Matrix4x4 m)
        {
            var b = new Bounds(m.MultiplyPoint3x4(min), Vector3.zero);
            for (int i = 1; i < 8; i++)
                b.Encapsulate(m.MultiplyPoint3x4(new Vector3((i & 1) != 0 ? max.x : min.x, (i & 2) != 0 ? max.y : min.y, (i & 4) != 0 ? max.z : min.z)));
            return b;
        }
    }

    public struct BoneWeight
    {
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
        public float weight0, weight1, weight2, weight3;
    }

    // Setting the vertices works out the bounds, as Unity does.
    public class Mesh : Object
    {
        [SerializeField] Vector3[] m_vertices = new Vector3[0];
        public Bounds bounds;
        public BoneWeight[] boneWeights = new BoneWeight[0];
        public Matrix4x4[] bindposes = new Matrix4x4[0];
        public bool isReadable = true;
        public int vertexCount => m_vertices.Length;
        public Vector3[] vertices
        {
            get => (Vector3[])m_vertices.Clone();
            set
            {
                m_vertices = (Vector3[])value.Clone();
                bounds = new Bounds(value.Length > 0 ? value[0] : Vector3.zero, Vector3.zero);
                foreach (var v in value) bounds.Encapsulate(v);
            }
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public enum RigidbodyConstraints { None = 0, FreezeAll = 126 }
    public class Rigidbody : Component
    {
        public bool useGravity = true, isKinematic;
        public RigidbodyConstraints constraints;
    }
    public class Collider : Component { }
    public class Joint : Component { }

    public class Renderer : Component
    {
        public bool enabled = true, receiveShadows = true;
        public Rendering.ShadowCastingMode shadowCastingMode = Rendering.ShadowCastingMode.On;
        public Material sharedMaterial;
        [SerializeField] bool m_instanced;
        // The renderer's own copy of its material, made on first use, as Unity does.
        public Material material
        {
            get
            {
                if (!m_instanced && sharedMaterial != null) { sharedMaterial = new Material(sharedMaterial) { name = sharedMaterial.name + " (Instance)" }; m_instanced = true; }
                return sharedMaterial;
            }
            set { sharedMaterial = value; m_instanced = true; }
        }
        // The world box of what it draws: its mesh's bounds carried through its transform.
        public Bounds bounds
        {
            get
            {
                Mesh mesh = this is SkinnedMeshRenderer s ? s.sharedMesh : this is MeshRenderer ? GetComponent<MeshFilter>()?.sharedMesh : null;
                if (mesh == null) return new Bounds(transform.position, Vector3.zero);
                return mesh.bounds.Through(Matrix4x4.TRS(transform.position, transform.rotation, transform.lossyScale));
            }
        }
    }
    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;
        public Transform[] bones = new Transform[0];
        public Transform rootBone;
    }
    public class LineRenderer : Renderer
    {
        public Vector3[] m_positions = new Vector3[0];
        public float widthMultiplier = 1f;
        public bool useWorldSpace = true;
        public int numCapVertices;
        public int positionCount { get => m_positions.Length; set => Array.Resize(ref m_positions, value); }
        public void SetPosition(int index, Vector3 position) => m_positions[index] = position;
    }
    public class TrailRenderer : Renderer { }

    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None, Hard, Soft }
    public class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public Color color = Color.white;
        public float intensity = 1f, range = 10f;
        public LightShadows shadows;
    }

    public enum CameraClearFlags { Skybox = 1, SolidColor = 2 }
    // Render draws nothing.
    public class Camera : Behaviour
    {
        public RenderTexture targetTexture;
        public CameraClearFlags clearFlags = CameraClearFlags.Skybox;
        public Color backgroundColor;
        public float fieldOfView = 60f, nearClipPlane = 0.3f, farClipPlane = 1000f;
        public bool allowHDR = true, allowMSAA = true;
        public void Render() { }
    }

    public static class RenderSettings
    {
        public static bool fog = true;
        public static Rendering.AmbientMode ambientMode;
        public static Color ambientLight = new Color(0.2f, 0.2f, 0.2f);
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Direct3D11 = 2, Null = 4 }
    public enum ShadowCastingMode { Off, On }
    public enum AmbientMode { Skybox = 0, Flat = 3 }
}
