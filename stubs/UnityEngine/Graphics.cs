// Stand-in for the Unity engine: renderers, materials, property blocks, shaders, textures and cameras.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, ShadowsOnly = 3 }
    public enum IndexFormat { UInt16, UInt32 }
}

namespace UnityEngine
{
    public enum SkinQuality { Bone4 = 4 }
    public enum TextureFormat { RGBA32 = 4 }

    public class Renderer : Component
    {
        [SerializeField] Material[] m_Materials = new Material[0];
        [field: SerializeField] public bool enabled { get; set; } = true;
        [field: SerializeField] public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        MaterialPropertyBlock block;
        public Material[] sharedMaterials { get => (Material[])m_Materials.Clone(); set => m_Materials = (Material[])value.Clone(); }
        // No camera here: drawn while enabled on an active object with something to draw, unless shadows only.
        public bool isVisible => enabled && gameObject.activeInHierarchy && shadowCastingMode != ShadowCastingMode.ShadowsOnly && HasMesh;
        internal virtual bool HasMesh => true;
        public void GetPropertyBlock(MaterialPropertyBlock properties) => properties.values = block == null ? new Dictionary<int, object>() : new Dictionary<int, object>(block.values);
        public void SetPropertyBlock(MaterialPropertyBlock properties) => (block ??= new MaterialPropertyBlock()).values = new Dictionary<int, object>(properties.values);
    }

    public class SkinnedMeshRenderer : Renderer
    {
        [SerializeField] Mesh m_Mesh;
        [SerializeField] Transform[] m_Bones = new Transform[0];
        [SerializeField] List<float> m_BlendShapeWeights = new List<float>();
        [field: SerializeField] public SkinQuality quality { get; set; }
        [field: SerializeField] public bool updateWhenOffscreen { get; set; }
        [field: SerializeField] public Bounds localBounds { get; set; }
        // Assigning a mesh takes its bounds, as Unity does.
        public Mesh sharedMesh { get => m_Mesh; set { m_Mesh = value; localBounds = value ? value.bounds : default; } }
        public Transform[] bones { get => (Transform[])m_Bones.Clone(); set => m_Bones = (Transform[])value.Clone(); }
        internal override bool HasMesh => m_Mesh;
        /// <summary>
        /// Any index past the stored weights reads 0, and SetBlendShapeWeight grows the list to any
        /// index; unlike Unity, neither call checks the index against the mesh's blend shapes.
        /// </summary>
        public float GetBlendShapeWeight(int index) => index < m_BlendShapeWeights.Count ? m_BlendShapeWeights[index] : 0f;
        public void SetBlendShapeWeight(int index, float value)
        {
            while (m_BlendShapeWeights.Count <= index) m_BlendShapeWeights.Add(0f);
            m_BlendShapeWeights[index] = value;
        }
    }

    public sealed class MaterialPropertyBlock
    {
        internal Dictionary<int, object> values = new Dictionary<int, object>();
        public void SetFloat(int nameID, float value) => values[nameID] = value;
        public float GetFloat(int nameID) => values.TryGetValue(nameID, out object v) && v is float f ? f : 0f;
        public void SetVector(int nameID, Vector4 value) => values[nameID] = value;
        public Vector4 GetVector(int nameID) => values.TryGetValue(nameID, out object v) && v is Vector4 f ? f : default;
    }

    public class Material : Object
    {
        // Two parallel lists rather than a dictionary, so a member-wise copy duplicates them.
        List<int> ids = new List<int>();
        List<object> values = new List<object>();
        // The stand-in draws nothing: the shader is not kept.
        public Material(Shader shader) { }
        public Material(Material source)
        {
            name = source.name;
            ids = new List<int>(source.ids); values = new List<object>(source.values);
        }
        void Set(string name, object value)
        {
            int id = Shader.PropertyToID(name), i = ids.IndexOf(id);
            if (i < 0) { ids.Add(id); values.Add(value); } else values[i] = value;
        }
        object Get(string name) { int i = ids.IndexOf(Shader.PropertyToID(name)); return i < 0 ? null : values[i]; }
        public void SetFloat(string name, float value) => Set(name, value);
        public float GetFloat(string name) => Get(name) is float f ? f : 0f;
        public void SetTexture(string name, Texture value) => Set(name, value);
        public Texture GetTexture(string name) => Get(name) as Texture;
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
    }

    public class Shader : Object
    {
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        static readonly Dictionary<string, Shader> shaders = new Dictionary<string, Shader>();
        public static int PropertyToID(string name)
        {
            if (!ids.TryGetValue(name, out int id)) ids.Add(name, id = ids.Count + 1);
            return id;
        }
        // Every name finds a shader: the stand-in draws nothing.
        public static Shader Find(string name)
        {
            // An unknown name creates and caches a new Shader here; Unity's Find returns null for
            // a shader it does not have.
            if (!shaders.TryGetValue(name, out Shader s)) shaders.Add(name, s = new Shader { name = name });
            return s;
        }
    }

    public class Texture : Object { }

    public class Texture2D : Texture
    {
        Color[] pixels;
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) { pixels = new Color[width * height]; }
        public void SetPixels(Color[] colors) => pixels = (Color[])colors.Clone();
        public Color[] GetPixels() => (Color[])pixels.Clone();
        /// <summary>
        /// Does nothing in this stub; Unity uploads the pixels to the GPU, and with
        /// makeNoLongerReadable set it drops the readable copy, so GetPixels then fails.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public class Camera : Behaviour { }
}
