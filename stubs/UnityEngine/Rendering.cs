// Stand-in for UnityEngine's rendering types (the real engine cannot be had here): meshes, renderers,
// materials, shaders, textures, image loading, cameras, lights, IMGUI and the screen. Nothing is drawn;
// values are stored and read back, and mesh, bounds and image-header math is done as Unity documents it.
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1, ShadowsOnly = 3 }

    public enum CullMode { Off = 0 }

    public enum CompareFunction { Always = 8 }

    public enum IndexFormat { UInt16 = 0, UInt32 = 1 }
}

namespace UnityEngine
{
    public enum FilterMode { Point = 0, Bilinear = 1 }

    public enum TextureWrapMode { Repeat = 0, Clamp = 1 }

    public enum TextureFormat { RGBA32 = 4 }

    public enum LightType { Point = 2 }

    public enum LightShadows { None = 0 }

    public enum SkinQuality { }

    public enum StereoTargetEyeMask { Both = 3 }

    public enum ScaleMode { ScaleToFit = 2 }

    public sealed class Mesh : Object
    {
        Vector3[] _vertices = new Vector3[0];
        Vector3[] _normals = new Vector3[0];
        Vector2[] _uv = new Vector2[0];
        List<int[]> _subMeshes = new List<int[]> { new int[0] };
        static readonly Dictionary<PrimitiveType, Mesh> Primitives = new Dictionary<PrimitiveType, Mesh>();

        public IndexFormat indexFormat { get; set; }
        public Bounds bounds { get; set; }
        public int vertexCount => _vertices.Length;

        public Il2CppStructArray<Vector3> vertices
        {
            get => new Il2CppStructArray<Vector3>((Vector3[])_vertices.Clone());
            set
            {
                Vector3[] v = value;
                if (v.Length > 65535 && indexFormat == IndexFormat.UInt16) { Error("Mesh.vertices is too large. A mesh may not have more than 65535 vertices with 16-bit indices."); return; }
                if (MaxIndex() >= v.Length) { Error("Mesh.vertices is too small. The supplied vertex array has less vertices than are referenced by the triangles array."); return; }
                if (_normals.Length != 0) Array.Resize(ref _normals, v.Length);
                if (_uv.Length != 0) Array.Resize(ref _uv, v.Length);
                _vertices = v;
            }
        }

        public Il2CppStructArray<Vector3> normals
        {
            get => new Il2CppStructArray<Vector3>((Vector3[])_normals.Clone());
            set
            {
                Vector3[] n = value;
                if (n.Length != 0 && n.Length != _vertices.Length) { Error("Mesh.normals is out of bounds. The supplied array needs to be the same size as the Mesh.vertices array."); return; }
                _normals = n;
            }
        }

        public Il2CppStructArray<Vector2> uv
        {
            get => new Il2CppStructArray<Vector2>((Vector2[])_uv.Clone());
            set
            {
                Vector2[] u = value;
                if (u.Length != 0 && u.Length != _vertices.Length) { Error("Mesh.uv is out of bounds. The supplied array needs to be the same size as the Mesh.vertices array."); return; }
                _uv = u;
            }
        }

        public Il2CppStructArray<int> triangles
        {
            get
            {
                var all = new List<int>();
                foreach (var s in _subMeshes) all.AddRange(s);
                return new Il2CppStructArray<int>(all.ToArray());
            }
            set
            {
                int[] t = value;
                if (!ValidTriangles(t)) return;
                _subMeshes = new List<int[]> { t };
                RecalculateBounds();
            }
        }

        public int subMeshCount
        {
            get => _subMeshes.Count;
            set
            {
                while (_subMeshes.Count > value) _subMeshes.RemoveAt(_subMeshes.Count - 1);
                while (_subMeshes.Count < value) _subMeshes.Add(new int[0]);
            }
        }

        public void Clear()
        {
            _vertices = new Vector3[0];
            _normals = new Vector3[0];
            _uv = new Vector2[0];
            _subMeshes = new List<int[]> { new int[0] };
            bounds = default;
        }

        /// <summary>
        /// MarkDynamic has no effect in this stub, unlike Unity, where it marks the mesh as one
        /// that will be updated often so the engine can tune its buffers for frequent changes.
        /// </summary>
        public void MarkDynamic()
        {
        }

        public void RecalculateBounds()
        {
            if (_vertices.Length == 0) { bounds = new Bounds(Vector3.zero, Vector3.zero); return; }
            Vector3 min = _vertices[0], max = _vertices[0];
            foreach (var v in _vertices) { min = Vector3.Min(min, v); max = Vector3.Max(max, v); }
            bounds = new Bounds((min + max) * 0.5f, max - min);
        }

        public void RecalculateNormals()
        {
            var n = new Vector3[_vertices.Length];
            foreach (var t in _subMeshes)
                for (int i = 0; i + 2 < t.Length; i += 3)
                {
                    Vector3 a = _vertices[t[i]], b = _vertices[t[i + 1]], c = _vertices[t[i + 2]];
                    // The unnormalised cross product is twice the triangle area, which gives the
                    // area weighting.
                    Vector3 face = Vector3.Cross(b - a, c - a);
                    n[t[i]] = n[t[i]] + face; n[t[i + 1]] = n[t[i + 1]] + face; n[t[i + 2]] = n[t[i + 2]] + face;
                }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            _normals = n;
        }

        int MaxIndex()
        {
            int max = -1;
            foreach (var t in _subMeshes) foreach (int i in t) if (i > max) max = i;
            return max;
        }

        bool ValidTriangles(int[] t)
        {
            if (t.Length % 3 != 0) { Error("Failed setting triangles. The number of supplied triangle indices must be a multiple of 3."); return false; }
            foreach (int i in t)
                if (i < 0 || i >= _vertices.Length) { Error("Failed setting triangles. Some indices are referencing out of bounds vertices."); return false; }
            return true;
        }

        static void Error(string message) => Console.Error.WriteLine("[UnityEngine] " + message);

        internal static Mesh Primitive(PrimitiveType type)
        {
            if (Primitives.TryGetValue(type, out var cached) && cached != null) return cached;
            var v = new List<Vector3>(); var n = new List<Vector3>(); var u = new List<Vector2>(); var t = new List<int>();
            switch (type)
            {
                case PrimitiveType.Quad:
                    AddFace(v, n, u, t, Vector3.zero, new Vector3(1f, 0f, 0f), new Vector3(0f, 1f, 0f), new Vector3(0f, 0f, -1f));
                    break;
                case PrimitiveType.Plane:
                    AddFace(v, n, u, t, Vector3.zero, new Vector3(10f, 0f, 0f), new Vector3(0f, 0f, 10f), new Vector3(0f, 1f, 0f));
                    break;
                case PrimitiveType.Sphere:
                    AddSphere(v, n, u, t);
                    break;
                default:
                    // Capsule and cylinder reuse a box with their 1 x 2 x 1 extent.
                    float h = type == PrimitiveType.Cube ? 0.5f : 1f;
                    Vector3 x = new Vector3(1f, 0f, 0f), y = new Vector3(0f, 2f * h, 0f), z = new Vector3(0f, 0f, 1f);
                    AddFace(v, n, u, t, new Vector3(0f, 0f, -0.5f), x, y, new Vector3(0f, 0f, -1f));
                    AddFace(v, n, u, t, new Vector3(0f, 0f, 0.5f), x * -1f, y, new Vector3(0f, 0f, 1f));
                    AddFace(v, n, u, t, new Vector3(0.5f, 0f, 0f), z, y, new Vector3(1f, 0f, 0f));
                    AddFace(v, n, u, t, new Vector3(-0.5f, 0f, 0f), z * -1f, y, new Vector3(-1f, 0f, 0f));
                    AddFace(v, n, u, t, new Vector3(0f, h, 0f), x, z, new Vector3(0f, 1f, 0f));
                    AddFace(v, n, u, t, new Vector3(0f, -h, 0f), x, z * -1f, new Vector3(0f, -1f, 0f));
                    break;
            }
            var mesh = new Mesh { name = type.ToString() };
            mesh.vertices = v.ToArray(); mesh.normals = n.ToArray(); mesh.uv = u.ToArray(); mesh.triangles = t.ToArray();
            Primitives[type] = mesh;
            return mesh;
        }

        // A rectangle centred on c spanning the edge vectors su and sv, wound clockwise as seen
        // from the side its normal points to (Unity's front face).
        static void AddFace(List<Vector3> v, List<Vector3> n, List<Vector2> u, List<int> t, Vector3 c, Vector3 su, Vector3 sv, Vector3 normal)
        {
            int b = v.Count;
            v.Add(c - su * 0.5f - sv * 0.5f); v.Add(c + su * 0.5f - sv * 0.5f);
            v.Add(c - su * 0.5f + sv * 0.5f); v.Add(c + su * 0.5f + sv * 0.5f);
            for (int i = 0; i < 4; i++) n.Add(normal);
            u.Add(new Vector2(0f, 0f)); u.Add(new Vector2(1f, 0f)); u.Add(new Vector2(0f, 1f)); u.Add(new Vector2(1f, 1f));
            AddTriangle(v, t, b, b + 3, b + 1, normal);
            AddTriangle(v, t, b + 3, b, b + 2, normal);
        }

        static void AddTriangle(List<Vector3> v, List<int> t, int a, int b, int c, Vector3 outward)
        {
            Vector3 face = Vector3.Cross(v[b] - v[a], v[c] - v[a]);
            if (face.sqrMagnitude < 1e-12f) return;
            if (Vector3.Dot(face, outward) < 0f) { int s = b; b = c; c = s; }
            t.Add(a); t.Add(b); t.Add(c);
        }

        static void AddSphere(List<Vector3> v, List<Vector3> n, List<Vector2> u, List<int> t)
        {
            const int lat = 8, lon = 12;
            // One vertex at each pole, and rings of lon + 1 vertices (the seam is doubled for the uvs).
            v.Add(new Vector3(0f, 0.5f, 0f)); n.Add(new Vector3(0f, 1f, 0f)); u.Add(new Vector2(0.5f, 1f));
            for (int i = 1; i < lat; i++)
            {
                float theta = Mathf.PI * i / lat;
                for (int j = 0; j <= lon; j++)
                {
                    float phi = 2f * Mathf.PI * j / lon;
                    var dir = new Vector3(Mathf.Sin(theta) * Mathf.Cos(phi), Mathf.Cos(theta), Mathf.Sin(theta) * Mathf.Sin(phi));
                    v.Add(dir * 0.5f); n.Add(dir); u.Add(new Vector2((float)j / lon, 1f - (float)i / lat));
                }
            }
            int bottom = v.Count;
            v.Add(new Vector3(0f, -0.5f, 0f)); n.Add(new Vector3(0f, -1f, 0f)); u.Add(new Vector2(0.5f, 0f));
            for (int j = 0; j < lon; j++)
            {
                AddTriangle(v, t, 0, 1 + j, 2 + j, n[0]);
                int last = 1 + (lat - 2) * (lon + 1) + j;
                AddTriangle(v, t, bottom, last, last + 1, n[bottom]);
            }
            for (int i = 0; i < lat - 2; i++)
                for (int j = 0; j < lon; j++)
                {
                    int a = 1 + i * (lon + 1) + j, b = a + 1, c = a + lon + 1, d = c + 1;
                    AddTriangle(v, t, a, b, c, n[a] + n[b] + n[c]);
                    AddTriangle(v, t, b, d, c, n[b] + n[d] + n[c]);
                }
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
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        /// <summary>
        /// In this stub isVisible is just enabled plus active in the hierarchy. In Unity it is true
        /// only while some camera actually renders the renderer, so a renderer outside every view
        /// reads false there but true here.
        /// </summary>
        public bool isVisible => enabled && gameObject.activeInHierarchy;
        /// <summary>
        /// Always false in this stub, unlike Unity, where renderers combined by static batching
        /// report true.
        /// </summary>
        public bool isPartOfStaticBatch => false;

        public Material sharedMaterial
        {
            get => _materials.Length > 0 ? _materials[0] : null;
            set
            {
                if (_materials.Length == 0) _materials = new Material[1];
                _materials[0] = value;
            }
        }

        public Il2CppReferenceArray<Material> sharedMaterials
        {
            get => new Il2CppReferenceArray<Material>((Material[])_materials.Clone());
            set => _materials = value;
        }

        public Bounds bounds
        {
            get
            {
                if (!LocalBounds(out var local, out var space)) return new Bounds(transform.position, Vector3.zero);
                return Collider.WorldBox(local.center, local.extents, p => space != null ? space.TransformPoint(p) : p);
            }
        }

        // The box in the renderer's local space and the transform that places it in the world
        // (null when the box is already in world space).
        internal virtual bool LocalBounds(out Bounds local, out Transform space)
        {
            var filter = GetComponent<MeshFilter>();
            space = transform;
            local = default;
            if (filter == null || filter.sharedMesh == null) return false;
            local = filter.sharedMesh.bounds;
            return true;
        }

        protected internal override void OnCloned()
        {
            base.OnCloned();
            _materials = (Material[])_materials.Clone();
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class SkinnedMeshRenderer : Renderer
    {
        Transform[] _bones = new Transform[0];
        Bounds? _localBounds;

        public Mesh sharedMesh { get; set; }
        public Transform rootBone { get; set; }
        public SkinQuality quality { get; set; }
        public bool updateWhenOffscreen { get; set; }

        public Il2CppReferenceArray<Transform> bones
        {
            get => new Il2CppReferenceArray<Transform>((Transform[])_bones.Clone());
            set => _bones = value == null ? new Transform[0] : (Transform[])value;
        }

        public Bounds localBounds
        {
            get => _localBounds ?? (sharedMesh != null ? sharedMesh.bounds : default);
            set => _localBounds = value;
        }

        internal override bool LocalBounds(out Bounds local, out Transform space)
        {
            space = rootBone != null ? rootBone : transform;
            local = localBounds;
            return _localBounds.HasValue || sharedMesh != null;
        }
    }

    public class LineRenderer : Renderer
    {
        Vector3[] _positions = new Vector3[0];

        public bool useWorldSpace { get; set; } = true;
        public float widthMultiplier { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public int numCapVertices { get; set; }

        public int positionCount
        {
            get => _positions.Length;
            set => Array.Resize(ref _positions, Math.Max(0, value));
        }

        public void SetPosition(int index, Vector3 position)
        {
            if (index < 0 || index >= _positions.Length) { Console.Error.WriteLine("[UnityEngine] LineRenderer.SetPosition index out of bounds!"); return; }
            _positions[index] = position;
        }

        internal override bool LocalBounds(out Bounds local, out Transform space)
        {
            space = useWorldSpace ? null : transform;
            local = default;
            if (_positions.Length == 0) return false;
            Vector3 min = _positions[0], max = _positions[0];
            foreach (var p in _positions) { min = Vector3.Min(min, p); max = Vector3.Max(max, p); }
            local = new Bounds((min + max) * 0.5f, max - min);
            return true;
        }

        protected internal override void OnCloned()
        {
            base.OnCloned();
            _positions = (Vector3[])_positions.Clone();
        }
    }

    public sealed class Shader : Object
    {
        static readonly HashSet<string> BuiltIn = new HashSet<string>
        {
            "Universal Render Pipeline/Lit (PBR Workflow)", "Universal Render Pipeline/Lit", "Universal Render Pipeline/Unlit",
            "Unlit/Texture", "Unlit/Transparent", "Unlit/Color", "UI/Default", "Sprites/Default",
        };
        static readonly Dictionary<string, Shader> Found = new Dictionary<string, Shader>();
        static readonly Dictionary<string, int> Ids = new Dictionary<string, int>();

        internal Shader(string name)
        {
            this.name = name;
        }

        /// <summary>
        /// Always true in this stub, unlike Unity, which reports false when the shader cannot run
        /// on the current graphics hardware.
        /// </summary>
        public bool isSupported => true;

        public static Shader Find(string name)
        {
            if (!BuiltIn.Contains(name)) return null;
            if (Found.TryGetValue(name, out var shader) && shader != null) return shader;
            return Found[name] = new Shader(name);
        }

        public static int PropertyToID(string name)
        {
            if (!Ids.TryGetValue(name, out int id)) Ids[name] = id = Ids.Count + 1;
            return id;
        }
    }

    public class Material : Object
    {
        Dictionary<int, float> _floats = new Dictionary<int, float>();
        Dictionary<int, Color> _colors = new Dictionary<int, Color>();
        Dictionary<int, Texture> _textures = new Dictionary<int, Texture>();
        Dictionary<int, Vector2> _scales = new Dictionary<int, Vector2>();
        Dictionary<int, Vector2> _offsets = new Dictionary<int, Vector2>();
        HashSet<string> _keywords = new HashSet<string>();
        int _renderQueue = -1;

        public Material(Shader shader)
        {
            if (shader == null) throw new ArgumentNullException(nameof(shader));
            this.shader = shader;
        }

        public Material(Material source)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            shader = source.shader;
            name = source.name;
            _floats = new Dictionary<int, float>(source._floats);
            _colors = new Dictionary<int, Color>(source._colors);
            _textures = new Dictionary<int, Texture>(source._textures);
            _scales = new Dictionary<int, Vector2>(source._scales);
            _offsets = new Dictionary<int, Vector2>(source._offsets);
            _keywords = new HashSet<string>(source._keywords);
            _renderQueue = source._renderQueue;
        }

        public Shader shader { get; set; }

        // -1 means "use the shader's queue", which is Geometry (2000) for every shader here.
        public int renderQueue
        {
            get => _renderQueue < 0 ? 2000 : _renderQueue;
            set => _renderQueue = value;
        }

        public Texture mainTexture
        {
            get => GetTexture("_MainTex");
            set => SetTexture("_MainTex", value);
        }

        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));

        /// <summary>
        /// This stub answers from values stored on this material. A property counts only after one
        /// of the Set calls (or the copy constructor) has put it in one of the dictionaries. Unity
        /// answers from the properties the shader declares, so a declared but never-set property
        /// reads true there and false here.
        /// </summary>
        public bool HasProperty(int nameID) => _floats.ContainsKey(nameID) || _colors.ContainsKey(nameID) || _textures.ContainsKey(nameID)
            || _scales.ContainsKey(nameID) || _offsets.ContainsKey(nameID);

        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public void SetFloat(int nameID, float value) => _floats[nameID] = value;
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public float GetFloat(int nameID) => _floats.TryGetValue(nameID, out var v) ? v : 0f;

        // Unity keeps integer properties as floats, so SetInt and SetFloat share one store.
        public void SetInt(string name, int value) => SetFloat(name, value);

        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public void SetColor(int nameID, Color value) => _colors[nameID] = value;
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public Color GetColor(int nameID) => _colors.TryGetValue(nameID, out var v) ? v : default;

        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);
        public void SetTexture(int nameID, Texture value) => _textures[nameID] = value;
        public Texture GetTexture(string name) => GetTexture(Shader.PropertyToID(name));
        public Texture GetTexture(int nameID) => _textures.TryGetValue(nameID, out var v) ? v : null;

        public void SetTextureScale(string name, Vector2 value) => _scales[Shader.PropertyToID(name)] = value;
        public void SetTextureOffset(string name, Vector2 value) => _offsets[Shader.PropertyToID(name)] = value;

        public void EnableKeyword(string keyword) => _keywords.Add(keyword);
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
        static Texture2D _white, _black;
        internal Color32[] pixels;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true)
        {
        }

        /// <summary>
        /// textureFormat and mipChain are ignored in this stub, unlike Unity, which uses them to
        /// choose the pixel format and whether mipmaps are allocated. Every texture here holds one
        /// Color32 per pixel.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            Reinitialize(width, height, default);
        }

        public static Texture2D whiteTexture => _white != null ? _white : _white = Filled("UnityWhite", new Color32(255, 255, 255, 255));
        public static Texture2D blackTexture => _black != null ? _black : _black = Filled("UnityBlack", new Color32(0, 0, 0, 0));

        static Texture2D Filled(string name, Color32 c)
        {
            var t = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = name };
            t.Reinitialize(4, 4, c);
            return t;
        }

        internal void Reinitialize(int w, int h, Color32 fill)
        {
            width = w;
            height = h;
            pixels = new Color32[w * h];
            Array.Fill(pixels, fill);
        }

        public void SetPixels32(Il2CppStructArray<Color32> colors)
        {
            Color32[] c = colors;
            if (c.Length != width * height) throw new ArgumentException("SetPixels32 called with invalid number of pixels in the array");
            pixels = c;
        }

        public Il2CppStructArray<Color32> GetPixels32() => new Il2CppStructArray<Color32>((Color32[])pixels.Clone());

        public void SetPixel(int x, int y, Color color)
        {
            if (x < 0 || y < 0 || x >= width || y >= height) return;
            pixels[y * width + x] = color;
        }

        /// <summary>
        /// Both Apply overloads do nothing in this stub, unlike Unity, which uploads pixel changes
        /// to the GPU. Pixels written with SetPixel or SetPixels32 are visible to GetPixels32 at
        /// once, without calling Apply.
        /// </summary>
        public void Apply()
        {
        }

        public void Apply(bool updateMipmaps)
        {
        }
    }

    public static class ImageConversion
    {
        public static bool LoadImage(Texture2D tex, Il2CppStructArray<byte> data) => LoadImage(tex, data, false);

        /// <summary>
        /// Unlike Unity, which decodes the image into the texture's pixels, this stub only reads
        /// the width and height from the header, resizes the texture and fills it with opaque
        /// white. markNonReadable is ignored. A PNG must have IHDR as its first chunk. A JPEG is
        /// walked marker by marker until a C0 to C2 frame header supplies the height and then the
        /// width.
        /// </summary>
        public static bool LoadImage(Texture2D tex, Il2CppStructArray<byte> data, bool markNonReadable)
        {
            byte[] b = data.Items;
            if (!PngSize(b, out int w, out int h) && !JpegSize(b, out w, out h)) return false;
            tex.Reinitialize(w, h, new Color32(255, 255, 255, 255));
            return true;
        }

        static bool PngSize(byte[] b, out int w, out int h)
        {
            w = h = 0;
            byte[] sig = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
            if (b.Length < 24) return false;
            for (int i = 0; i < 8; i++) if (b[i] != sig[i]) return false;
            if (b[12] != 'I' || b[13] != 'H' || b[14] != 'D' || b[15] != 'R') return false;
            w = (b[16] << 24) | (b[17] << 16) | (b[18] << 8) | b[19];
            h = (b[20] << 24) | (b[21] << 16) | (b[22] << 8) | b[23];
            return w > 0 && h > 0;
        }

        static bool JpegSize(byte[] b, out int w, out int h)
        {
            w = h = 0;
            if (b.Length < 4 || b[0] != 0xFF || b[1] != 0xD8) return false;
            int p = 2;
            while (p + 3 < b.Length)
            {
                if (b[p] != 0xFF) return false;
                byte m = b[p + 1];
                if (m == 0xFF) { p++; continue; }
                // Markers without a length field.
                if (m == 0x01 || (m >= 0xD0 && m <= 0xD8)) { p += 2; continue; }
                // End of image or start of scan before any frame header.
                if (m == 0xD9 || m == 0xDA) return false;
                int len = (b[p + 2] << 8) | b[p + 3];
                if (len < 2) return false;
                if (m >= 0xC0 && m <= 0xC2)
                {
                    if (p + 8 >= b.Length) return false;
                    h = (b[p + 5] << 8) | b[p + 6];
                    w = (b[p + 7] << 8) | b[p + 8];
                    return w > 0 && h > 0;
                }
                p += 2 + len;
            }
            return false;
        }
    }

    public sealed class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;
        /// <summary>
        /// aspect starts at a fixed 16:9 in this stub and does not follow the screen, unlike Unity,
        /// where it is computed from the screen's aspect ratio until it is set explicitly.
        /// </summary>
        public float aspect { get; set; } = 16f / 9f;
        public float nearClipPlane { get; set; } = 0.01f;
        public int cullingMask { get; set; } = -1;
        public bool stereoEnabled { get; set; }
        public StereoTargetEyeMask stereoTargetEye { get; set; } = StereoTargetEyeMask.Both;

        public static Camera main
        {
            get
            {
                foreach (var cam in FindObjectsOfType<Camera>())
                    if (cam.enabled && cam.gameObject.tag == "MainCamera") return cam;
                return null;
            }
        }

        public static Il2CppReferenceArray<Camera> allCameras
        {
            get
            {
                var list = new List<Camera>();
                foreach (var cam in FindObjectsOfType<Camera>())
                    if (cam.enabled) list.Add(cam);
                return new Il2CppReferenceArray<Camera>(list.ToArray());
            }
        }
    }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float range { get; set; } = 10f;
        public float intensity { get; set; } = 1f;
        public LightShadows shadows { get; set; } = LightShadows.None;
    }

    public static class GUI
    {
        internal static Texture LastDrawn;
        internal static int LastDrawnFrame = -1;
        internal static Rect LastDrawnRect;
        internal static ScaleMode LastDrawnScaleMode;

        /// <summary>
        /// Nothing is drawn in this stub, unlike Unity. The call only records the texture,
        /// rectangle, scale mode and Time.frameCount, overwriting the previous call, so only the
        /// most recent draw can be read back through the internal LastDrawn fields.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode)
        {
            LastDrawn = image;
            LastDrawnFrame = Time.frameCount;
            LastDrawnRect = position;
            LastDrawnScaleMode = scaleMode;
        }
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed at 1920 by 1080 in this stub unless changed internally, unlike Unity, where width
        /// and height report the current window or display resolution.
        /// </summary>
        public static int width { get; internal set; } = 1920;
        public static int height { get; internal set; } = 1080;
    }
}
