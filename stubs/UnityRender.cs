// Stand-in for Unity's rendering (UnityEngine): written for this project from what src/ calls, not Unity's code.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum AmbientMode { Skybox, Flat = 3 }
    public enum ShadowCastingMode { Off, On }
}

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, SolidColor }
    public enum LightType { Directional = 1, Point }
    public enum RenderTextureFormat { ARGB32 }
    public enum RenderTextureReadWrite { sRGB = 2 }
    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat }

    public sealed class Mesh : Object
    {
        private Vector3[] _v = new Vector3[0], _n = new Vector3[0];
        private Vector2[] _uv = new Vector2[0];
        private int[][] _subs = { new int[0] };

        public Bounds bounds;
        public bool isReadable { get; private set; } = true;

        // Unity's way to drop the CPU copy: the mesh stays drawable but can no longer be read.
        public void UploadMeshData(bool markNoLongerReadable) { if (markNoLongerReadable) isReadable = false; }

        private T[] Read<T>(T[] a, string what)
        {
            // Unity logs this message as an error and returns an empty array instead of throwing.
            // So code that reads an unreadable mesh stops here, where in Unity it would go on with
            // no data.
            if (!isReadable)
                throw new InvalidOperationException($"Not allowed to access {what} on mesh '{name}' (isReadable is false; Read/Write must be enabled in import settings)");
            return (T[])a.Clone();
        }

        public Vector3[] vertices { get => Read(_v, "vertices"); set => _v = (Vector3[])value.Clone(); }
        public Vector2[] uv { get => Read(_uv, "uv"); set => _uv = (Vector2[])value.Clone(); }
        public int vertexCount => _v.Length;

        // All submeshes' triangles one after another; setting makes a single submesh.
        public int[] triangles
        {
            get => Read(_subs.SelectMany(s => s).ToArray(), "triangles");
            set { subMeshCount = 1; SetTriangles(value, 0); }
        }
        public int subMeshCount
        {
            get => _subs.Length;
            set { Array.Resize(ref _subs, Math.Max(1, value)); for (int i = 0; i < _subs.Length; i++) _subs[i] ??= new int[0]; }
        }
        public int[] GetTriangles(int submesh) => Read(_subs[submesh], "triangles");
        public void SetTriangles(int[] triangles, int submesh)
        {
            if (submesh < 0 || submesh >= _subs.Length) throw new ArgumentOutOfRangeException(nameof(submesh));
            if (triangles.Length % 3 != 0 || triangles.Any(i => i < 0 || i >= _v.Length))
            {
                Console.WriteLine("[Error  : Unity] Failed setting triangles. Some indices are referencing out of bounds vertices.");
                return;
            }
            _subs[submesh] = (int[])triangles.Clone();
            RecalculateBounds();
        }

        public void RecalculateBounds()
        {
            bounds = _v.Length == 0 ? default : new Bounds(_v[0], Vector3.zero);
            foreach (Vector3 p in _v) bounds.Encapsulate(p);
        }

        // Each vertex gets the average of the unit normals of the faces it belongs to (clockwise faces the viewer).
        public void RecalculateNormals()
        {
            var n = new Vector3[_v.Length];
            foreach (int[] s in _subs)
                for (int t = 0; t + 2 < s.Length; t += 3)
                {
                    Vector3 f = Vector3.Cross(_v[s[t + 1]] - _v[s[t]], _v[s[t + 2]] - _v[s[t]]).normalized;
                    n[s[t]] += f; n[s[t + 1]] += f; n[s[t + 2]] += f;
                }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            _n = n;
        }

        public void MarkDynamic() { }

        protected internal override void OnCloned()
        {
            _v = (Vector3[])_v.Clone();
            _n = (Vector3[])_n.Clone();
            _uv = (Vector2[])_uv.Clone();
            _subs = _subs.Select(s => (int[])s.Clone()).ToArray();
        }

        // For SkinnedMeshRenderer.BakeMesh, which reads even an unreadable mesh.
        internal void BakeFrom(Mesh m, Vector3 scale)
        {
            _v = m._v.Select(p => Vector3.Scale(p, scale)).ToArray();
            _n = (Vector3[])m._n.Clone();
            _uv = (Vector2[])m._uv.Clone();
            _subs = m._subs.Select(s => (int[])s.Clone()).ToArray();
            isReadable = true;
            RecalculateBounds();
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        private Material[] _mats = new Material[0];

        public Material[] sharedMaterials { get => (Material[])_mats.Clone(); set => _mats = value != null ? (Material[])value.Clone() : new Material[0]; }
        public Material sharedMaterial
        {
            get => _mats.Length > 0 ? _mats[0] : null;
            set { if (_mats.Length == 0) _mats = new Material[1]; _mats[0] = value; }
        }

        internal virtual Mesh DrawnMesh => null;

        // The world-space box around the mesh's bounds.
        public Bounds bounds
        {
            get
            {
                Mesh m = DrawnMesh;
                if (m == null) return new Bounds(transform.position, Vector3.zero);
                Matrix4x4 w = transform.localToWorldMatrix;
                Bounds l = m.bounds, r = new Bounds(w.MultiplyPoint3x4(l.min), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    r.Encapsulate(w.MultiplyPoint3x4(new Vector3(
                        (i & 1) == 0 ? l.min.x : l.max.x, (i & 2) == 0 ? l.min.y : l.max.y, (i & 4) == 0 ? l.min.z : l.max.z)));
                return r;
            }
        }
    }

    public class MeshRenderer : Renderer
    {
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        public bool receiveShadows = true;
        internal override Mesh DrawnMesh => GetComponent<MeshFilter>()?.sharedMesh;
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;
        internal override Mesh DrawnMesh => sharedMesh;

        // The shared mesh at the renderer's scale, into a readable mesh (no bones here to pose it).
        public void BakeMesh(Mesh mesh)
        {
            if (mesh == null) throw new ArgumentNullException(nameof(mesh));
            mesh.BakeFrom(sharedMesh ?? new Mesh(), transform.lossyScale);
        }
    }

    public class ParticleSystemRenderer : Renderer { }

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
        public bool enabled = true;
        private LOD[] _lods = new LOD[0];
        public void SetLODs(LOD[] lods) => _lods = (LOD[])lods.Clone();
        public LOD[] GetLODs() => (LOD[])_lods.Clone();
    }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> Known = new Dictionary<string, Shader>();
        /// <summary>
        /// Every shader here reports only these properties, so HasProperty is false for any other
        /// name, even on "Standard", which in Unity has many more.
        /// </summary>
        internal string[] props = { "_Color", "_MainTex" };
        private Shader() { }

        // The shaders the stand-in knows; "Unlit/Texture" has no _Color.
        public static Shader Find(string name)
        {
            lock (Known)
            {
                if (Known.TryGetValue(name, out Shader s)) return s;
                if (!new[] { "Sprites/Default", "Standard", "Custom/Piece", "Custom/Creature", "Unlit/Transparent", "Unlit/Texture" }.Contains(name))
                    return null;
                s = new Shader { name = name };
                if (name == "Unlit/Texture") s.props = new[] { "_MainTex" };
                return Known[name] = s;
            }
        }
    }

    public class Material : Object
    {
        private Dictionary<string, Color> _colors = new Dictionary<string, Color>();
        private Dictionary<string, Texture> _texs = new Dictionary<string, Texture>();
        public Shader shader;
        public Vector2 mainTextureScale = Vector2.one, mainTextureOffset;

        public Material(Shader shader) { this.shader = shader ?? throw new ArgumentNullException(nameof(shader)); }
        public Material(Material source)
        {
            name = source.name;
            shader = source.shader;
            _colors = new Dictionary<string, Color>(source._colors);
            _texs = new Dictionary<string, Texture>(source._texs);
            mainTextureScale = source.mainTextureScale;
            mainTextureOffset = source.mainTextureOffset;
        }

        public bool HasProperty(string name) => shader != null && shader.props.Contains(name);
        public Color GetColor(string name) => _colors.TryGetValue(name, out Color c) ? c : Color.white;
        public void SetColor(string name, Color value) => _colors[name] = value;
        public Texture GetTexture(string name) => _texs.TryGetValue(name, out Texture t) ? t : null;
        public void SetTexture(string name, Texture value) => _texs[name] = value;
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }

        protected internal override void OnCloned()
        {
            _colors = new Dictionary<string, Color>(_colors);
            _texs = new Dictionary<string, Texture>(_texs);
        }
    }

    // Textures keep their pixels on the CPU; row 0 is the bottom row, as in Unity.
    public class Texture : Object
    {
        internal int w, h;
        internal Color[] px;
        public TextureWrapMode wrapMode;
        public int width => w;
        public int height => h;

        internal Texture(int width, int height)
        {
            w = width;
            h = height;
            px = new Color[width * height];
        }
        protected internal override void OnCloned() { px = (Color[])px.Clone(); }
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height) : base(width, height) { }
        /// <summary>
        /// The format and mip flag are ignored, and pixels stay as full-precision Color. Unity
        /// stores an RGBA32 texture at 8 bits a channel, so values read back here keep precision
        /// that Unity would round away.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : base(width, height) { }

        // A placeholder of one colour, for the stand-in's world.
        public static Texture2D Blank(string name, int width, int height, Color color)
        {
            var t = new Texture2D(width, height) { name = name };
            Array.Fill(t.px, color);
            return t;
        }

        private int At(int x, int y)
        {
            if (wrapMode == TextureWrapMode.Repeat) { x = ((x % w) + w) % w; y = ((y % h) + h) % h; }
            else { x = Mathf.Clamp(x, 0, w - 1); y = Mathf.Clamp(y, 0, h - 1); }
            return y * w + x;
        }
        public Color GetPixel(int x, int y) => px[At(x, y)];
        public void SetPixel(int x, int y, Color color) => px[At(x, y)] = color;
        /// <summary>
        /// Empty because nothing is uploaded. Blit reads the px array directly, so a SetPixel
        /// change shows at once, where Unity needs Apply before a blit sees it.
        /// </summary>
        public void Apply() { }

        // Copies a rectangle of RenderTexture.active to (destX, destY); pixels outside either texture are skipped.
        public void ReadPixels(Rect source, int destX, int destY)
        {
            RenderTexture rt = RenderTexture.active;
            // With no active RenderTexture, Unity reads from the screen instead of throwing.
            if (rt == null) throw new InvalidOperationException("ReadPixels: no RenderTexture is active");
            int sx = (int)source.x, sy = (int)source.y;
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                {
                    int fx = sx + x, fy = sy + y, tx = destX + x, ty = destY + y;
                    if (fx >= 0 && fy >= 0 && fx < rt.w && fy < rt.h && tx >= 0 && ty >= 0 && tx < w && ty < h)
                        px[ty * w + tx] = rt.px[fy * rt.w + fx];
                }
        }

        // RGBA, 8 bits a channel; PNG rows run top to bottom.
        public byte[] EncodeToPNG()
        {
            var data = new byte[w * h * 4];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    Color32 c = px[(h - 1 - y) * w + x];
                    int i = (y * w + x) * 4;
                    data[i] = c.r; data[i + 1] = c.g; data[i + 2] = c.b; data[i + 3] = c.a;
                }
            using var s = new MemoryStream();
            new StbImageWriteSharp.ImageWriter().WritePng(data, w, h, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, s);
            return s.ToArray();
        }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active;
        public int depth;

        public RenderTexture(int width, int height, int depth) : base(width, height) { this.depth = depth; }

        /// <summary>
        /// Each call makes a new texture, never one from a pool, and the format and read-write
        /// arguments are ignored. ReleaseTemporary below does nothing, where Unity puts the texture
        /// back in a pool that a later GetTemporary call may hand out again.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format)
            => new RenderTexture(width, height, depthBuffer);
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite)
            => new RenderTexture(width, height, depthBuffer);
        public static void ReleaseTemporary(RenderTexture temp) { }
    }

    public static class Graphics
    {
        // Stretches the source over the destination (nearest pixel) and leaves the destination active, as Unity does.
        public static void Blit(Texture source, RenderTexture dest)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            for (int y = 0; y < dest.h; y++)
                for (int x = 0; x < dest.w; x++)
                    dest.px[y * dest.w + x] = source.px[(y * source.h / dest.h) * source.w + x * source.w / dest.w];
            RenderTexture.active = dest;
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        private Sprite() { }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
            => new Sprite { texture = texture, rect = rect };
    }

    public class Camera : Behaviour
    {
        public int cullingMask = -1;
        public CameraClearFlags clearFlags = CameraClearFlags.Skybox;
        public Color backgroundColor = new Color(0.19f, 0.3f, 0.47f, 0f);
        public float fieldOfView = 60f, nearClipPlane = 0.3f, farClipPlane = 1000f;
        public bool allowHDR = true, allowMSAA = true;
        public RenderTexture targetTexture;

        // Not a renderer: the target is only cleared to the background colour.
        public void Render() { if (targetTexture != null) Array.Fill(targetTexture.px, backgroundColor); }
    }

    public class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public int cullingMask = -1;
        public float intensity = 1f;
        public Color color = Color.white;
    }

    public static class RenderSettings
    {
        public static Color ambientLight = new Color(0.2f, 0.2f, 0.2f);
        public static AmbientMode ambientMode = AmbientMode.Skybox;
        public static bool fog;
    }

    public struct LayerMask
    {
        private static readonly string[] Names = new string[32];
        static LayerMask()
        {
            Names[0] = "Default"; Names[1] = "TransparentFX"; Names[2] = "Ignore Raycast"; Names[4] = "Water"; Names[5] = "UI";
        }
        // The stand-in's world names its own layers here, as a project's tag manager would.
        public static void SetLayerName(int layer, string name) => Names[layer] = name;
        public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? Names[layer] ?? "" : "";
    }
}
