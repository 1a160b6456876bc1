// Stand-in for the Unity engine: renderers, materials, shaders and drawing; draws are recorded, nothing is rasterised.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity's renderers, materials, shaders and draw calls without drawing anything.
    /// Materials keep property values keyed by Shader.PropertyToID and declare each one on their
    /// shader as it is set. Graphics draw calls append a DrawRecord to Graphics.FrameDraws, which
    /// BeginFrame empties. CommandBuffer keeps its own records, which reach that list only when
    /// ExecuteCommandBuffer copies them there.
    /// </summary>
    public class Renderer : Component
    {
        private Material[] materials = new Material[0];
        private bool boundsOverridden;
        private Bounds boundsOverride;
        private MaterialPropertyBlock propertyBlock;

        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public bool receiveShadows { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;
        public uint renderingLayerMask { get; set; } = 1u;
        public int lightmapIndex { get; set; } = -1;

        public Material[] sharedMaterials
        {
            get => (Material[])materials.Clone();
            set => materials = value == null ? new Material[0] : (Material[])value.Clone();
        }

        // Reads and writes slot 0, as in Unity.
        public Material sharedMaterial
        {
            get => materials.Length > 0 ? materials[0] : null;
            set
            {
                if (materials.Length == 0)
                    materials = new Material[1];
                materials[0] = value;
            }
        }

        public Matrix4x4 localToWorldMatrix => transform.localToWorldMatrix;

        // World-space bounds of the mesh under the transform, unless overridden by the setter.
        public Bounds bounds
        {
            get
            {
                if (boundsOverridden)
                    return boundsOverride;
                Mesh mesh = GetComponent<MeshFilter>()?.sharedMesh;
                if (mesh == null)
                    return new Bounds(transform.position, new Vector3(0f, 0f, 0f));
                return Mesh.TransformBounds(mesh.bounds, transform.localToWorldMatrix);
            }
            set
            {
                boundsOverride = value;
                boundsOverridden = true;
            }
        }

        public void GetSharedMaterials(List<Material> m)
        {
            m.Clear();
            m.AddRange(materials);
        }

        public bool HasPropertyBlock() => propertyBlock != null && !propertyBlock.isEmpty;

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            propertyBlock = properties?.Copy();
        }

        // Up to two enabled probes whose bounds touch the renderer's, most important first; equal
        // importance blends by overlap volume, otherwise the first takes the full weight.
        public void GetClosestReflectionProbes(List<ReflectionProbeBlendInfo> result)
        {
            result.Clear();
            Bounds own = bounds;
            List<(ReflectionProbe probe, float overlap)> hits = new List<(ReflectionProbe, float)>();
            foreach (ReflectionProbe probe in Object.LiveObjects.OfType<ReflectionProbe>())
            {
                if (!probe.isActiveAndEnabled)
                    continue;
                Bounds b = probe.bounds;
                if (!b.Intersects(own))
                    continue;
                Vector3 bMin = b.min, bMax = b.max, oMin = own.min, oMax = own.max;
                float overlap = Math.Max(0f, Math.Min(bMax.x, oMax.x) - Math.Max(bMin.x, oMin.x))
                    * Math.Max(0f, Math.Min(bMax.y, oMax.y) - Math.Max(bMin.y, oMin.y))
                    * Math.Max(0f, Math.Min(bMax.z, oMax.z) - Math.Max(bMin.z, oMin.z));
                hits.Add((probe, overlap));
            }
            hits = hits.OrderByDescending(h => h.probe.importance).ThenByDescending(h => h.overlap).Take(2).ToList();
            if (hits.Count == 0)
                return;
            if (hits.Count == 1 || hits[0].probe.importance != hits[1].probe.importance)
            {
                result.Add(new ReflectionProbeBlendInfo { probe = hits[0].probe, weight = 1f });
                if (hits.Count > 1)
                    result.Add(new ReflectionProbeBlendInfo { probe = hits[1].probe, weight = 0f });
                return;
            }
            float total = hits[0].overlap + hits[1].overlap;
            float first = total > 0f ? hits[0].overlap / total : 0.5f;
            result.Add(new ReflectionProbeBlendInfo { probe = hits[0].probe, weight = first });
            result.Add(new ReflectionProbeBlendInfo { probe = hits[1].probe, weight = 1f - first });
        }
    }

    public class MeshRenderer : Renderer
    {
        public Mesh additionalVertexStreams { get; set; }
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

    public class LODGroup : Component
    {
        private LOD[] lods = new LOD[0];

        public bool enabled { get; set; } = true;

        public LOD[] GetLODs() => (LOD[])lods.Clone();

        public void SetLODs(LOD[] value)
        {
            lods = value == null ? new LOD[0] : (LOD[])value.Clone();
        }
    }

    public class Texture : Object
    {
    }

    public enum RenderTextureFormat
    {
        ARGB32 = 0,
        Depth = 1,
        ARGBHalf = 2,
        Default = 7,
        DefaultHDR = 9
    }

    public enum RenderTextureReadWrite
    {
        Default = 0,
        Linear = 1,
        sRGB = 2
    }

    public class RenderTexture : Texture
    {
        /// <summary>
        /// Size, depth, format and read/write mode are ignored, and each call makes a new texture;
        /// Unity allocates the requested size and format and reuses released temporaries from a
        /// pool.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0,
            RenderTextureFormat format = RenderTextureFormat.Default,
            RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default)
        {
            return new RenderTexture { name = "TempBuffer" };
        }

        /// <summary>
        /// Does nothing, whereas Unity returns the texture to the temporary pool.
        /// </summary>
        public static void ReleaseTemporary(RenderTexture temp)
        {
        }
    }

    public enum MaterialGlobalIlluminationFlags
    {
        None = 0,
        RealtimeEmissive = 1,
        BakedEmissive = 2,
        AnyEmissive = 3,
        EmissiveIsBlack = 4
    }

    // Shader.Find gives one Shader per name. A shader's property list grows as materials using it
    // set properties, which stands in for the properties a real shader declares.
    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> byName = new Dictionary<string, Shader>(StringComparer.Ordinal);
        private static readonly Dictionary<string, int> propertyIds = new Dictionary<string, int>(StringComparer.Ordinal);
        private readonly List<(int id, ShaderPropertyType type)> properties = new List<(int, ShaderPropertyType)>();

        private Shader()
        {
        }

        /// <summary>
        /// These are fixed values here; Unity reports real hardware support and the render queue
        /// the shader declares.
        /// </summary>
        public bool isSupported => true;
        public int renderQueue => (int)RenderQueue.Geometry;

        /// <summary>
        /// Any non-null name gives a shader, made on first request; Unity's Shader.Find returns
        /// null for a shader it does not have.
        /// </summary>
        public static Shader Find(string name)
        {
            if (name == null)
                return null;
            if (!byName.TryGetValue(name, out Shader shader) || shader == null)
            {
                shader = new Shader { name = name };
                byName[name] = shader;
            }
            return shader;
        }

        public static int PropertyToID(string name)
        {
            if (!propertyIds.TryGetValue(name, out int id))
            {
                id = propertyIds.Count + 1;
                propertyIds[name] = id;
            }
            return id;
        }

        public int GetPropertyCount() => properties.Count;
        public int GetPropertyNameId(int propertyIndex) => properties[propertyIndex].id;
        public ShaderPropertyType GetPropertyType(int propertyIndex) => properties[propertyIndex].type;

        internal bool Declares(int id) => properties.Exists(p => p.id == id);

        internal void Declare(int id, ShaderPropertyType type)
        {
            if (!Declares(id))
                properties.Add((id, type));
        }
    }

    public class Material : Object
    {
        private Dictionary<int, object> values = new Dictionary<int, object>();
        private List<string> keywords = new List<string>();
        private Dictionary<string, string> tags = new Dictionary<string, string>(StringComparer.Ordinal);
        private int customRenderQueue = -1;

        public Material(Shader shader)
        {
            if (shader == null)
                throw new ArgumentNullException(nameof(shader));
            this.shader = shader;
        }

        public Material(Material source)
        {
            if (source == null)
                throw new ArgumentNullException(nameof(source));
            name = source.name;
            CopyFrom(source);
        }

        public Shader shader { get; set; }
        public bool enableInstancing { get; set; }
        public bool doubleSidedGI { get; set; }
        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; } = MaterialGlobalIlluminationFlags.EmissiveIsBlack;
        /// <summary>
        /// Fixed at 1 here; Unity counts the passes of the shader's active subshader.
        /// </summary>
        public int passCount => 1;

        // -1 means "from the shader", as in Unity.
        public int renderQueue
        {
            get => customRenderQueue >= 0 ? customRenderQueue : shader != null ? shader.renderQueue : (int)RenderQueue.Geometry;
            set => customRenderQueue = value;
        }

        public Color color
        {
            get => GetColor("_Color");
            set => SetColor("_Color", value);
        }

        public string[] shaderKeywords
        {
            get => keywords.ToArray();
            set => keywords = value == null ? new List<string>() : value.Distinct().ToList();
        }

        public void EnableKeyword(string keyword)
        {
            if (!keywords.Contains(keyword))
                keywords.Add(keyword);
        }

        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => keywords.Contains(keyword);

        public bool HasProperty(string name)
        {
            int id = Shader.PropertyToID(name);
            return values.ContainsKey(id) || (shader != null && shader.Declares(id));
        }

        public void SetColor(string name, Color value) => Set(Shader.PropertyToID(name), value, ShaderPropertyType.Color);
        public void SetFloat(string name, float value) => Set(Shader.PropertyToID(name), value, ShaderPropertyType.Float);
        // SetInt stores a float property, as Unity's legacy SetInt does.
        public void SetInt(string name, int value) => Set(Shader.PropertyToID(name), (float)value, ShaderPropertyType.Float);
        public void SetTexture(string name, Texture value) => Set(Shader.PropertyToID(name), value, ShaderPropertyType.Texture);

        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public Color GetColor(int nameID) => Get<Color>(nameID);
        public Vector4 GetVector(int nameID) => Get<Vector4>(nameID);
        public float GetFloat(int nameID) => Get<float>(nameID);
        public int GetInteger(int nameID) => (int)Get<float>(nameID);
        public Texture GetTexture(string name) => GetTexture(Shader.PropertyToID(name));
        public Texture GetTexture(int nameID) => Get<Texture>(nameID);
        /// <summary>
        /// Both ignore the ID and give the identity offset and scale; Unity returns the values
        /// stored for that texture property.
        /// </summary>
        public Vector2 GetTextureOffset(int nameID) => new Vector2(0f, 0f);
        public Vector2 GetTextureScale(int nameID) => new Vector2(1f, 1f);

        /// <summary>
        /// Reads only tags set through SetOverrideTag and ignores searchFallbacks; Unity also finds
        /// tags declared in the shader's subshader.
        /// </summary>
        public string GetTag(string tag, bool searchFallbacks, string defaultValue = "")
        {
            return tags.TryGetValue(tag, out string value) ? value : defaultValue;
        }

        public void SetOverrideTag(string tag, string val)
        {
            if (string.IsNullOrEmpty(val))
                tags.Remove(tag);
            else
                tags[tag] = val;
        }

        /// <summary>
        /// Fixed values: passes have no names, every pass counts as enabled, and SetPass reports
        /// success without changing any GPU state.
        /// </summary>
        public string GetPassName(int pass) => "";
        public bool GetShaderPassEnabled(string passName) => true;
        public bool SetPass(int pass) => true;

        protected internal override Object CloneForInstantiate()
        {
            Material copy = (Material)base.CloneForInstantiate();
            copy.CopyFrom(this);
            return copy;
        }

        private void CopyFrom(Material source)
        {
            shader = source.shader;
            values = new Dictionary<int, object>(source.values);
            keywords = new List<string>(source.keywords);
            tags = new Dictionary<string, string>(source.tags, StringComparer.Ordinal);
            customRenderQueue = source.customRenderQueue;
            enableInstancing = source.enableInstancing;
            doubleSidedGI = source.doubleSidedGI;
            globalIlluminationFlags = source.globalIlluminationFlags;
        }

        private void Set(int id, object value, ShaderPropertyType type)
        {
            values[id] = value;
            shader?.Declare(id, type);
        }

        private T Get<T>(int id) => values.TryGetValue(id, out object value) && value is T t ? t : default;
    }

    public sealed class MaterialPropertyBlock
    {
        private Dictionary<int, object> values = new Dictionary<int, object>();

        public bool isEmpty => values.Count == 0;

        public void Clear() => values.Clear();

        public void SetInt(int nameID, int value) => values[nameID] = (float)value;
        public void SetVector(string name, Vector4 value) => values[Shader.PropertyToID(name)] = value;
        public void SetVector(int nameID, Vector4 value) => values[nameID] = value;
        public void SetTexture(string name, Texture value) => values[Shader.PropertyToID(name)] = value;
        public void SetTexture(int nameID, Texture value) => values[nameID] = value;
        public void SetVectorArray(int nameID, Vector4[] values) => this.values[nameID] = (Vector4[])values.Clone();

        public Vector4 GetVector(int nameID) => Get<Vector4>(nameID);
        public Texture GetTexture(int nameID) => Get<Texture>(nameID);

        public void GetVectorArray(string name, List<Vector4> values)
        {
            values.Clear();
            Vector4[] stored = Get<Vector4[]>(Shader.PropertyToID(name));
            if (stored != null)
                values.AddRange(stored);
        }

        // Writes the seven unity_SH* vector arrays from the probes, as Unity's built-in shaders read them.
        public void CopySHCoefficientArraysFrom(SphericalHarmonicsL2[] lightProbes, int sourceStart, int destStart, int count)
        {
            string[] names = { "unity_SHAr", "unity_SHAg", "unity_SHAb", "unity_SHBr", "unity_SHBg", "unity_SHBb", "unity_SHC" };
            Vector4[][] arrays = new Vector4[7][];
            for (int k = 0; k < 7; k++)
            {
                Vector4[] old = Get<Vector4[]>(Shader.PropertyToID(names[k])) ?? new Vector4[0];
                arrays[k] = new Vector4[Math.Max(old.Length, destStart + count)];
                Array.Copy(old, arrays[k], old.Length);
            }
            for (int i = 0; i < count; i++)
            {
                SphericalHarmonicsL2 sh = lightProbes[sourceStart + i];
                int d = destStart + i;
                for (int c = 0; c < 3; c++)
                {
                    arrays[c][d] = new Vector4(sh[c, 3], sh[c, 1], sh[c, 2], sh[c, 0] - sh[c, 6]);
                    arrays[c + 3][d] = new Vector4(sh[c, 4], sh[c, 5], sh[c, 6] * 3f, sh[c, 7]);
                }
                arrays[6][d] = new Vector4(sh[0, 8], sh[1, 8], sh[2, 8], 1f);
            }
            for (int k = 0; k < 7; k++)
                values[Shader.PropertyToID(names[k])] = arrays[k];
        }

        internal MaterialPropertyBlock Copy() => new MaterialPropertyBlock { values = new Dictionary<int, object>(values) };

        private T Get<T>(int id) => values.TryGetValue(id, out object value) && value is T t ? t : default;
    }

    // What one draw call submitted (stand-in extra: the host reads Graphics.FrameDraws).
    public sealed class DrawRecord
    {
        public string kind;
        public Mesh mesh;
        public int subMeshIndex;
        public Material material;
        public int instanceCount;
        public int layer;
        public Camera camera;
    }

    public struct RenderParams
    {
        public RenderParams(Material mat)
        {
            this = default;
            material = mat;
            layer = 0;
            shadowCastingMode = ShadowCastingMode.On;
            receiveShadows = true;
            lightProbeUsage = LightProbeUsage.BlendProbes;
            reflectionProbeUsage = ReflectionProbeUsage.BlendProbes;
        }

        public Material material { get; set; }
        public int layer { get; set; }
        public Camera camera { get; set; }
        public Bounds worldBounds { get; set; }
        public MaterialPropertyBlock matProps { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; }
        public bool receiveShadows { get; set; }
        public LightProbeUsage lightProbeUsage { get; set; }
        public ReflectionProbeUsage reflectionProbeUsage { get; set; }
    }

    public sealed class LightProbeProxyVolume : Behaviour
    {
    }

    public static class Graphics
    {
        public static readonly List<DrawRecord> FrameDraws = new List<DrawRecord>();

        internal static void BeginFrame()
        {
            FrameDraws.Clear();
        }

        internal static void Record(string kind, Mesh mesh, int subMeshIndex, Material material, int instanceCount, int layer, Camera camera)
        {
            if (mesh == null)
                throw new ArgumentNullException(nameof(mesh));
            if (material == null)
                throw new ArgumentNullException(nameof(material));
            FrameDraws.Add(new DrawRecord
            {
                kind = kind, mesh = mesh, subMeshIndex = subMeshIndex, material = material,
                instanceCount = instanceCount, layer = layer, camera = camera
            });
        }

        /// <summary>
        /// Only the mesh, submesh, material, layer and camera are recorded, as one instance; the
        /// matrix, property block, shadow and probe arguments, which Unity renders with, are
        /// dropped.
        /// </summary>
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera = null,
            int submeshIndex = 0, MaterialPropertyBlock properties = null,
            ShadowCastingMode castShadows = ShadowCastingMode.On, bool receiveShadows = true,
            Transform probeAnchor = null, LightProbeUsage lightProbeUsage = LightProbeUsage.BlendProbes,
            LightProbeProxyVolume lightProbeProxyVolume = null)
        {
            Record("DrawMesh", mesh, submeshIndex, material, 1, layer, camera);
        }

        public static void DrawMeshInstanced(Mesh mesh, int submeshIndex, Material material, Matrix4x4[] matrices,
            int count, MaterialPropertyBlock properties = null, ShadowCastingMode castShadows = ShadowCastingMode.On,
            bool receiveShadows = true, int layer = 0, Camera camera = null,
            LightProbeUsage lightProbeUsage = LightProbeUsage.BlendProbes, LightProbeProxyVolume lightProbeProxyVolume = null)
        {
            // Unity also throws when the material does not have enableInstancing set; this stub
            // checks only the count.
            if (count < 0 || count > Math.Min(1023, matrices.Length))
                throw new ArgumentOutOfRangeException(nameof(count));
            Record("DrawMeshInstanced", mesh, submeshIndex, material, count, layer, camera);
        }

        public static void RenderMeshInstanced<T>(in RenderParams rparams, Mesh mesh, int submeshIndex, T[] instanceData,
            int instanceCount = -1, int startInstance = 0) where T : unmanaged
        {
            // The per-instance data is not kept, only the count. A negative instanceCount takes
            // every entry from startInstance onward, so 10 entries from index 4 give 6.
            int count = instanceCount < 0 ? instanceData.Length - startInstance : instanceCount;
            Record("RenderMeshInstanced", mesh, submeshIndex, rparams.material, count, rparams.layer, rparams.camera);
        }

        public static void ExecuteCommandBuffer(CommandBuffer buffer)
        {
            foreach (DrawRecord draw in buffer.draws)
                Record(draw.kind, draw.mesh, draw.subMeshIndex, draw.material, draw.instanceCount, draw.layer, draw.camera);
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode
    {
        Off = 0,
        On = 1,
        TwoSided = 2,
        ShadowsOnly = 3
    }

    public enum LightProbeUsage
    {
        Off = 0,
        BlendProbes = 1,
        UseProxyVolume = 2,
        CustomProvided = 4
    }

    public enum ReflectionProbeUsage
    {
        Off = 0,
        BlendProbes = 1,
        BlendProbesAndSkybox = 2,
        Simple = 3
    }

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
        OneMinusSrcAlpha = 10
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
        Always = 8
    }

    public enum CullMode
    {
        Off = 0,
        Front = 1,
        Back = 2
    }

    public enum RenderQueue
    {
        Background = 1000,
        Geometry = 2000,
        AlphaTest = 2450,
        GeometryLast = 2500,
        Transparent = 3000,
        Overlay = 4000
    }

    public enum ShaderPropertyType
    {
        Color = 0,
        Vector = 1,
        Float = 2,
        Range = 3,
        Texture = 4,
        Int = 5
    }

    public enum GraphicsDeviceType
    {
        Direct3D11 = 2,
        Null = 4,
        Metal = 16,
        OpenGLCore = 17,
        Direct3D12 = 18,
        Vulkan = 21
    }

    // Third-order spherical harmonics: 9 coefficients for each of r, g and b.
    public unsafe struct SphericalHarmonicsL2 : IEquatable<SphericalHarmonicsL2>
    {
        private fixed float coefficients[27];

        public float this[int rgb, int coefficient]
        {
            get
            {
                Check(rgb, coefficient);
                return coefficients[rgb * 9 + coefficient];
            }
            set
            {
                Check(rgb, coefficient);
                coefficients[rgb * 9 + coefficient] = value;
            }
        }

        public bool Equals(SphericalHarmonicsL2 other)
        {
            for (int i = 0; i < 27; i++)
                if (coefficients[i] != other.coefficients[i])
                    return false;
            return true;
        }

        public override bool Equals(object obj) => obj is SphericalHarmonicsL2 other && Equals(other);

        public override int GetHashCode()
        {
            HashCode hash = new HashCode();
            for (int i = 0; i < 27; i++)
                hash.Add(coefficients[i]);
            return hash.ToHashCode();
        }

        public static bool operator ==(SphericalHarmonicsL2 a, SphericalHarmonicsL2 b) => a.Equals(b);
        public static bool operator !=(SphericalHarmonicsL2 a, SphericalHarmonicsL2 b) => !a.Equals(b);

        private static void Check(int rgb, int coefficient)
        {
            if (rgb < 0 || rgb > 2 || coefficient < 0 || coefficient > 8)
                throw new IndexOutOfRangeException();
        }
    }

    public struct ReflectionProbeBlendInfo
    {
        public ReflectionProbe probe;
        public float weight;
    }

    // Records its draws; Graphics.ExecuteCommandBuffer adds them to the frame's draws.
    public class CommandBuffer
    {
        internal readonly List<DrawRecord> draws = new List<DrawRecord>();
        private Matrix4x4? view;

        public string name { get; set; }

        public void Clear() { draws.Clear(); view = null; }
        public void Release() { draws.Clear(); view = null; }

        /// <summary>
        /// Ignored here; Unity sends the buffer's later draws to this texture.
        /// </summary>
        public void SetRenderTarget(RenderTexture rt)
        {
        }

        public void SetViewProjectionMatrices(Matrix4x4 view, Matrix4x4 proj)
        {
            // Only the view matrix is kept, for the clipping in Add; the projection is dropped.
            this.view = view;
        }

        public void ClearRenderTarget(bool clearDepth, bool clearColor, Color backgroundColor, float depth = 1f)
        {
        }

        /// <summary>
        /// shaderPass and the property block are dropped here; Unity draws with them.
        /// </summary>
        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int submeshIndex = 0, int shaderPass = -1,
            MaterialPropertyBlock properties = null)
        {
            Add(mesh, submeshIndex, material, 1, new[] { matrix });
        }

        public void DrawMeshInstanced(Mesh mesh, int submeshIndex, Material material, int shaderPass, Matrix4x4[] matrices,
            int count = -1, MaterialPropertyBlock properties = null)
        {
            Add(mesh, submeshIndex, material, count < 0 ? matrices.Length : count, matrices);
        }

        private void Add(Mesh mesh, int subMeshIndex, Material material, int instanceCount, Matrix4x4[] matrices)
        {
            if (mesh == null)
                throw new ArgumentNullException(nameof(mesh));
            if (material == null)
                throw new ArgumentNullException(nameof(material));
            // With a view set, a draw whose mesh lies wholly behind it (view space looks down -Z)
            // at every instance is clipped away.
            if (view.HasValue && matrices.Take(instanceCount).All(m => Behind(mesh.bounds, view.Value * m)))
                return;
            draws.Add(new DrawRecord { kind = "CommandBuffer", mesh = mesh, subMeshIndex = subMeshIndex, material = material, instanceCount = instanceCount });
        }

        private static bool Behind(Bounds bounds, Matrix4x4 toView)
        {
            for (int i = 0; i < 8; i++)
                if (toView.MultiplyPoint(bounds.center + Vector3.Scale(bounds.extents, new Vector3((i & 1) * 2 - 1, (i & 2) - 1, (i & 4) / 2 - 1))).z <= 0f)
                    return false;
            return true;
        }
    }
}
