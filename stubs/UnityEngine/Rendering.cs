// Stand-in for Unity: textures with real pixels, sprites, materials, shaders, cameras and renderers.
// Nothing is drawn: renderers, meshes, particles and command buffers keep their values.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum TextureFormat
    {
        Alpha8 = 1, ARGB4444 = 2, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, R16 = 9, DXT1 = 10, DXT5 = 12,
        RGBA4444 = 13, BGRA32 = 14, RHalf = 15, RGHalf = 16, RGBAHalf = 17, RFloat = 18, RGFloat = 19, RGBAFloat = 20,
        BC4 = 26, BC5 = 27, BC6H = 24, BC7 = 25, ETC_RGB4 = 34, ETC2_RGB = 45, ETC2_RGBA8 = 47, ASTC_4x4 = 48, ASTC_8x8 = 51, R8 = 63
    }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Default = 7, ARGBFloat = 11, R8 = 16, DefaultHDR = 9 }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }
    public enum ColorSpace { Uninitialized = -1, Gamma = 0, Linear = 1 }
    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }
    public enum SpriteMeshType { FullRect, Tight }

    public partial class Texture : Object
    {
        internal int m_Width, m_Height;
        /// <summary>
        /// Every format keeps its pixels as Color32, 8 bits per channel. So a texture made as
        /// RGBAFloat or RGBAHalf cannot hold values outside 0..1 or finer steps, unlike Unity's
        /// float and half textures.
        /// </summary>
        internal Color32[] m_Pixels;
        public virtual int width { get { return m_Width; } set { m_Width = value; } }
        public virtual int height { get { return m_Height; } set { m_Height = value; } }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
        public int anisoLevel { get; set; } = 1;
        public virtual int mipmapCount { get { return 1; } }
        public virtual bool isReadable { get { return true; } }
        public virtual GraphicsFormat graphicsFormat { get { return GraphicsFormat.R8G8B8A8_UNorm; } }
        public bool isDataSRGB { get { return GraphicsFormatUtility.IsSRGBFormat(graphicsFormat); } }

        internal Color32[] Pixels
        {
            get
            {
                if (m_Pixels == null || m_Pixels.Length != m_Width * m_Height) m_Pixels = new Color32[Math.Max(0, m_Width * m_Height)];
                return m_Pixels;
            }
        }
        internal override void DestroyNow() { m_Pixels = null; base.DestroyNow(); }

        // Nearest-pixel copy of a whole texture onto another of any size.
        internal static void CopyScaled(Texture src, Texture dst)
        {
            var s = src.Pixels; var d = dst.Pixels;
            if (src.m_Width == dst.m_Width && src.m_Height == dst.m_Height) { Array.Copy(s, d, s.Length); return; }
            if (src.m_Width == 0 || src.m_Height == 0) return;
            for (int y = 0; y < dst.m_Height; y++)
            {
                int sy = y * src.m_Height / dst.m_Height;
                for (int x = 0; x < dst.m_Width; x++) d[y * dst.m_Width + x] = s[sy * src.m_Width + x * src.m_Width / dst.m_Width];
            }
        }
        internal void Fill(Color32 c) { var p = Pixels; for (int i = 0; i < p.Length; i++) p[i] = c; }
    }

    public partial class Texture2D : Texture
    {
        TextureFormat m_Format;
        bool m_MipChain, m_Linear, m_Readable = true;
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            m_Width = width; m_Height = height; m_Format = textureFormat; m_MipChain = mipChain; m_Linear = linear;
            Fill(new Color32(205, 205, 205, 205));
        }
        public TextureFormat format { get { return m_Format; } }
        public override int mipmapCount
        {
            get
            {
                if (!m_MipChain) return 1;
                int n = 1, s = Math.Max(m_Width, m_Height);
                while (s > 1) { s >>= 1; n++; }
                return n;
            }
        }
        public override bool isReadable { get { return m_Readable; } }
        public override GraphicsFormat graphicsFormat
        {
            get
            {
                switch (m_Format)
                {
                    case TextureFormat.RGB24: return m_Linear ? GraphicsFormat.R8G8B8_UNorm : GraphicsFormat.R8G8B8_SRGB;
                    case TextureFormat.BGRA32: return m_Linear ? GraphicsFormat.B8G8R8A8_UNorm : GraphicsFormat.B8G8R8A8_SRGB;
                    case TextureFormat.RGBAFloat: return GraphicsFormat.R32G32B32A32_SFloat;
                    case TextureFormat.RGBAHalf: return GraphicsFormat.R16G16B16A16_SFloat;
                    case TextureFormat.DXT1: return m_Linear ? GraphicsFormat.RGBA_DXT1_UNorm : GraphicsFormat.RGBA_DXT1_SRGB;
                    case TextureFormat.DXT5: return m_Linear ? GraphicsFormat.RGBA_DXT5_UNorm : GraphicsFormat.RGBA_DXT5_SRGB;
                    // Formats with no case here, such as Alpha8, R8 or BC7, report an 8-bit RGBA
                    // GraphicsFormat. Unity reports a format that matches each one.
                    default: return m_Linear ? GraphicsFormat.R8G8B8A8_UNorm : GraphicsFormat.R8G8B8A8_SRGB;
                }
            }
        }
        internal bool Linear { get { return m_Linear; } }


        internal void SetSize(int w, int h, TextureFormat f) { m_Width = w; m_Height = h; m_Format = f; m_Pixels = null; }
        internal void MarkNonReadable() { m_Readable = false; }
        void CheckReadable() { if (!m_Readable) throw new UnityException("Texture '" + name + "' is not readable, the texture memory can not be accessed from scripts."); }

        /// <summary>
        /// Apply uploads nothing here, because every reader uses the same pixel array and sees
        /// writes at once. In Unity, rendering sees pixel writes only after Apply.
        /// </summary>
        public void Apply() { }
        public void Apply(bool updateMipmaps) { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { if (makeNoLongerReadable) m_Readable = false; }

        public Color GetPixel(int x, int y)
        {
            CheckReadable();
            if (m_Width == 0 || m_Height == 0) return Color.clear;
            if (wrapMode == TextureWrapMode.Repeat) { x = ((x % m_Width) + m_Width) % m_Width; y = ((y % m_Height) + m_Height) % m_Height; }
            else { x = Mathf.Clamp(x, 0, m_Width - 1); y = Mathf.Clamp(y, 0, m_Height - 1); }
            return Pixels[y * m_Width + x];
        }
        public Color[] GetPixels() { return GetPixels(0, 0, m_Width, m_Height); }
        /// <summary>
        /// miplevel is ignored and level 0 comes back at full size, whereas Unity returns the
        /// smaller array of the requested mip. The miplevel overloads of GetPixels32, SetPixels and
        /// SetPixels32 ignore it the same way.
        /// </summary>
        public Color[] GetPixels(int miplevel) { return GetPixels(); }
        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight)
        {
            CheckReadable();
            var r = new Color[blockWidth * blockHeight]; var p = Pixels;
            for (int j = 0; j < blockHeight; j++) for (int i = 0; i < blockWidth; i++) r[j * blockWidth + i] = p[(y + j) * m_Width + x + i];
            return r;
        }
        public Color32[] GetPixels32() { CheckReadable(); return (Color32[])Pixels.Clone(); }
        public Color32[] GetPixels32(int miplevel) { return GetPixels32(); }
        public void SetPixel(int x, int y, Color color)
        {
            CheckReadable();
            if (x < 0 || y < 0 || x >= m_Width || y >= m_Height) return;
            Pixels[y * m_Width + x] = color;
        }
        public void SetPixels(Color[] colors) { SetPixels(0, 0, m_Width, m_Height, colors); }
        public void SetPixels(Color[] colors, int miplevel) { SetPixels(colors); }
        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors)
        {
            CheckReadable();
            if (colors == null || colors.Length < blockWidth * blockHeight) throw new ArgumentException("Array size must be at least width*height");
            var p = Pixels;
            for (int j = 0; j < blockHeight; j++) for (int i = 0; i < blockWidth; i++) p[(y + j) * m_Width + x + i] = colors[j * blockWidth + i];
        }
        public void SetPixels32(Color32[] colors) { SetPixels32(0, 0, m_Width, m_Height, colors); }
        public void SetPixels32(Color32[] colors, int miplevel) { SetPixels32(colors); }
        public void SetPixels32(int x, int y, int blockWidth, int blockHeight, Color32[] colors)
        {
            CheckReadable();
            if (colors == null || colors.Length < blockWidth * blockHeight) throw new ArgumentException("Array size must be at least width*height");
            var p = Pixels;
            for (int j = 0; j < blockHeight; j++) Array.Copy(colors, j * blockWidth, p, (y + j) * m_Width + x, blockWidth);
        }

        // Copies from RenderTexture.active (bottom-left origin) into this texture at destX, destY.
        public void ReadPixels(Rect source, int destX, int destY) { ReadPixels(source, destX, destY, true); }
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            Texture src = RenderTexture.active;
            if (src == null) src = Screen.FrameBuffer;
            int sx = (int)source.x, sy = (int)source.y, w = (int)source.width, h = (int)source.height;
            var s = src.Pixels; var d = Pixels;
            for (int j = 0; j < h; j++)
            {
                int ry = sy + j, dy = destY + j;
                if (ry < 0 || ry >= src.m_Height || dy < 0 || dy >= m_Height) continue;
                for (int i = 0; i < w; i++)
                {
                    int rx = sx + i, dx = destX + i;
                    if (rx < 0 || rx >= src.m_Width || dx < 0 || dx >= m_Width) continue;
                    d[dy * m_Width + dx] = s[ry * src.m_Width + rx];
                }
            }
        }

        internal override Object CloneObject()
        {
            var c = (Texture2D)base.CloneObject();
            c.m_Pixels = m_Pixels == null ? null : (Color32[])m_Pixels.Clone();
            return c;
        }
    }


    public partial class RenderTexture : Texture
    {
        static RenderTexture s_Active;
        bool m_Created;
        RenderTextureReadWrite m_ReadWrite;
        public static RenderTexture active { get { return s_Active; } set { s_Active = value; } }

        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default, RenderTextureReadWrite.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) : this(width, height, depth, format, RenderTextureReadWrite.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            m_Width = width; m_Height = height; this.depth = depth; this.format = format == RenderTextureFormat.Default ? RenderTextureFormat.ARGB32 : format; m_ReadWrite = readWrite;
        }
        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }
        public int antiAliasing { get; set; } = 1;
        public bool autoGenerateMips { get; set; } = true;
        public bool useMipMap { get; set; }
        public bool sRGB { get { return m_ReadWrite != RenderTextureReadWrite.Linear && QualitySettings.activeColorSpace == ColorSpace.Linear; } }
        /// <summary>
        /// The reported format depends only on sRGB, so an ARGBHalf or ARGBFloat render texture
        /// still reports 8-bit RGBA, unlike Unity.
        /// </summary>
        public override GraphicsFormat graphicsFormat { get { return sRGB ? GraphicsFormat.R8G8B8A8_SRGB : GraphicsFormat.R8G8B8A8_UNorm; } }
        public bool Create() { if (!m_Created) { m_Created = true; Fill(new Color32(0, 0, 0, 0)); } return true; }
        public bool IsCreated() { return m_Created; }
        public void Release() { m_Created = false; m_Pixels = null; }

        static readonly List<RenderTexture> s_Pool = new List<RenderTexture>();
        public static RenderTexture GetTemporary(int width, int height) { return GetTemporary(width, height, 0, RenderTextureFormat.Default, RenderTextureReadWrite.Default); }
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer) { return GetTemporary(width, height, depthBuffer, RenderTextureFormat.Default, RenderTextureReadWrite.Default); }
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format) { return GetTemporary(width, height, depthBuffer, format, RenderTextureReadWrite.Default); }
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            var f = format == RenderTextureFormat.Default ? RenderTextureFormat.ARGB32 : format;
            foreach (var p in s_Pool)
                if (p && p.m_Width == width && p.m_Height == height && p.depth == depthBuffer && p.format == f && p.m_ReadWrite == readWrite)
                { s_Pool.Remove(p); return p; }
            var rt = new RenderTexture(width, height, depthBuffer, format, readWrite);
            rt.Create();
            return rt;
        }
        /// <summary>
        /// A released texture stays in the pool until a matching GetTemporary takes it back. Unity
        /// also frees temporaries that go unused for a few frames.
        /// </summary>
        public static void ReleaseTemporary(RenderTexture temp) { if (temp && !s_Pool.Contains(temp)) s_Pool.Add(temp); }
        internal override void DestroyNow() { m_Created = false; if (s_Active == this) s_Active = null; base.DestroyNow(); }
    }

    public partial class Sprite : Object
    {
        Texture2D m_Texture;
        Rect m_Rect;
        Vector2 m_Pivot;
        float m_PixelsPerUnit;
        Vector4 m_Border;
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) { return Create(texture, rect, pivot, 100f, 0, SpriteMeshType.Tight, Vector4.zero); }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) { return Create(texture, rect, pivot, pixelsPerUnit, 0, SpriteMeshType.Tight, Vector4.zero); }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude) { return Create(texture, rect, pivot, pixelsPerUnit, extrude, SpriteMeshType.Tight, Vector4.zero); }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType) { return Create(texture, rect, pivot, pixelsPerUnit, extrude, meshType, Vector4.zero); }
        // pivot is given relative to the rect (0..1); Sprite.pivot reports it in pixels.
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border)
        {
            if (texture == null) return null;
            if (rect.xMin < 0 || rect.yMin < 0 || rect.xMax > texture.width || rect.yMax > texture.height)
                throw new ArgumentException("Could not create sprite (" + rect.x + ", " + rect.y + ", " + rect.width + ", " + rect.height + ") from a " + texture.width + "x" + texture.height + " texture.");
            return new Sprite { m_Texture = texture, m_Rect = rect, m_Pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), m_PixelsPerUnit = pixelsPerUnit, m_Border = border };
        }
        public Texture2D texture { get { return m_Texture; } }
        public Rect rect { get { return m_Rect; } }
        public Rect textureRect { get { return m_Rect; } }
        public Vector2 pivot { get { return m_Pivot; } }
        public float pixelsPerUnit { get { return m_PixelsPerUnit; } }
        public Vector4 border { get { return m_Border; } }
        public bool packed { get { return false; } }
        public Bounds bounds
        {
            get
            {
                var size = new Vector3(m_Rect.width / m_PixelsPerUnit, m_Rect.height / m_PixelsPerUnit, 0);
                var center = new Vector3((m_Rect.width / 2f - m_Pivot.x) / m_PixelsPerUnit, (m_Rect.height / 2f - m_Pivot.y) / m_PixelsPerUnit, 0);
                return new Bounds(center, size);
            }
        }
    }

    public partial class Shader : Object
    {
        static readonly Dictionary<string, int> s_Ids = new Dictionary<string, int>();
        static readonly Dictionary<string, Shader> s_ByName = new Dictionary<string, Shader>();
        static readonly HashSet<string> s_BuiltIn = new HashSet<string> { "Sprites/Default" };
        const string BuiltInSource = "Properties {\n_MainTex (\"Sprite Texture\", 2D) = \"white\" {}\n_Color (\"Tint\", Color) = (1,1,1,1)\n_RendererColor (\"RendererColor\", Color) = (1,1,1,1)\n}";
        internal static readonly Dictionary<int, object> s_Globals = new Dictionary<int, object>();
        internal string m_Source;
        // Property defaults declared in the shader's Properties block.
        internal readonly Dictionary<int, object> m_Defaults = new Dictionary<int, object>();

        public static int PropertyToID(string name)
        {
            if (!s_Ids.TryGetValue(name, out int id)) { id = s_Ids.Count + 1; s_Ids[name] = id; }
            return id;
        }
        /// <summary>
        /// isSupported is always true in this stub; Unity returns false for a shader the current
        /// GPU cannot run.
        /// </summary>
        public bool isSupported { get { return true; } }

        internal static Shader FromSource(string path, string source)
        {
            var s = new Shader { m_Source = source };
            s.name = DeclaredName(source) ?? Path.GetFileNameWithoutExtension(path);
            s.ReadProperties();
            if (!s_ByName.ContainsKey(s.name)) s_ByName[s.name] = s;
            return s;
        }
        static string DeclaredName(string source)
        {
            int i = source.IndexOf("Shader", StringComparison.Ordinal);
            if (i < 0) return null;
            int a = source.IndexOf('"', i), b = a < 0 ? -1 : source.IndexOf('"', a + 1);
            return b < 0 ? null : source.Substring(a + 1, b - a - 1);
        }
        void ReadProperties()
        {
            int start = m_Source.IndexOf("Properties", StringComparison.Ordinal);
            if (start < 0) return;
            int open = m_Source.IndexOf('{', start);
            if (open < 0) return;
            int depth = 0, end = open;
            for (; end < m_Source.Length; end++)
            {
                if (m_Source[end] == '{') depth++;
                else if (m_Source[end] == '}' && --depth == 0) break;
            }
            string block = m_Source.Substring(open + 1, Math.Max(0, end - open - 1));
            var rx = new System.Text.RegularExpressions.Regex(@"(?m)^\s*(?:\[[^\]]*\]\s*)*(\w+)\s*\(\s*""[^""]*""\s*,\s*(\w+)[^)]*(?:\([^)]*\))?[^)]*\)\s*=\s*([^\r\n]*)");
            foreach (System.Text.RegularExpressions.Match m in rx.Matches(block))
            {
                string kind = m.Groups[2].Value, value = m.Groups[3].Value.Trim();
                object v = null;
                var nums = new List<float>();
                foreach (var part in value.Trim('(', ')', ' ').Split(','))
                    if (float.TryParse(part.Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float f)) nums.Add(f);
                if (kind == "Color" && nums.Count == 4) v = new Color(nums[0], nums[1], nums[2], nums[3]);
                else if (kind == "Vector" && nums.Count == 4) v = new Vector4(nums[0], nums[1], nums[2], nums[3]);
                else if ((kind == "Float" || kind == "Range" || kind == "Int" || kind == "Integer") && nums.Count >= 1) v = nums[0];
                m_Defaults[PropertyToID(m.Groups[1].Value)] = v;
            }
        }
        // A shader by name: one of the game's .shader files under Resources/, or a built-in one.
        public static Shader Find(string name)
        {
            if (s_ByName.TryGetValue(name, out var s) && s) return s;
            Resources.LoadAllShaders();
            if (s_ByName.TryGetValue(name, out s) && s) return s;
            // Sprites/Default is the only built-in name here, so other built-in names such as
            // Standard give null unless loaded sources declare them. Unity finds its own built-in
            // shaders.
            if (!s_BuiltIn.Contains(name)) return null;
            s = new Shader { m_Source = BuiltInSource };
            s.name = name;
            s.ReadProperties();
            s_ByName[name] = s;
            return s;
        }
        public static void SetGlobalColor(string name, Color value) { s_Globals[PropertyToID(name)] = value; }
        public static void SetGlobalColor(int nameID, Color value) { s_Globals[nameID] = value; }
        public static void SetGlobalFloat(string name, float value) { s_Globals[PropertyToID(name)] = value; }
        public static void SetGlobalFloat(int nameID, float value) { s_Globals[nameID] = value; }
        public static void SetGlobalVector(string name, Vector4 value) { s_Globals[PropertyToID(name)] = value; }
        public static void SetGlobalVector(int nameID, Vector4 value) { s_Globals[nameID] = value; }
    }

    // Property values keyed by Shader.PropertyToID; shared by Material and MaterialPropertyBlock.
    internal class PropertyStore
    {
        internal readonly Dictionary<int, object> values = new Dictionary<int, object>();
        internal T Get<T>(int id, T fallback) { return values.TryGetValue(id, out var v) && v is T t ? t : fallback; }
        internal PropertyStore Clone() { var c = new PropertyStore(); foreach (var kv in values) c.values[kv.Key] = kv.Value is Array a ? a.Clone() : kv.Value; return c; }
    }

    public partial class Material : Object
    {
        Shader m_Shader;
        internal PropertyStore m_Props = new PropertyStore();
        readonly List<string> m_Keywords = new List<string>();
        public Material(Shader shader) { m_Shader = shader; name = shader != null ? shader.name : ""; }
        public Material(Material source)
        {
            m_Shader = source.m_Shader; m_Props = source.m_Props.Clone(); m_Keywords.AddRange(source.m_Keywords);
            renderQueue = source.renderQueue; name = source.name;
        }
        public Shader shader { get { return m_Shader; } set { m_Shader = value; } }
        public int renderQueue { get; set; } = 3000;
        /// <summary>
        /// passCount is always 1 whatever the shader source holds; Unity counts the shader's
        /// passes.
        /// </summary>
        public int passCount { get { return 1; } }
        public string[] shaderKeywords { get { return m_Keywords.ToArray(); } set { m_Keywords.Clear(); if (value != null) m_Keywords.AddRange(value); } }
        public Color color { get { return GetColor("_Color"); } set { SetColor("_Color", value); } }
        public Texture mainTexture { get { return GetTexture("_MainTex"); } set { SetTexture("_MainTex", value); } }

        public bool HasProperty(string name) { return HasProperty(Shader.PropertyToID(name)); }
        /// <summary>
        /// Here a property set on the material counts even when the shader does not declare it.
        /// Unity's HasProperty checks only the shader's own properties.
        /// </summary>
        public bool HasProperty(int nameID) { return m_Props.values.ContainsKey(nameID) || (m_Shader != null && m_Shader.m_Defaults.ContainsKey(nameID)); }
        T Get<T>(int id, T fallback)
        {
            if (m_Props.values.TryGetValue(id, out var v) && v is T t) return t;
            return m_Shader != null && m_Shader.m_Defaults.TryGetValue(id, out v) && v is T d ? d : fallback;
        }
        public void SetColor(string name, Color value) { m_Props.values[Shader.PropertyToID(name)] = value; }
        public void SetColor(int nameID, Color value) { m_Props.values[nameID] = value; }
        public Color GetColor(string name) { return GetColor(Shader.PropertyToID(name)); }
        public Color GetColor(int nameID) { return Get(nameID, Color.white); }
        public void SetFloat(string name, float value) { m_Props.values[Shader.PropertyToID(name)] = value; }
        public void SetFloat(int nameID, float value) { m_Props.values[nameID] = value; }
        public float GetFloat(string name) { return GetFloat(Shader.PropertyToID(name)); }
        public float GetFloat(int nameID) { return Get(nameID, 0f); }
        public void SetVector(string name, Vector4 value) { m_Props.values[Shader.PropertyToID(name)] = value; }
        public void SetVector(int nameID, Vector4 value) { m_Props.values[nameID] = value; }
        public Vector4 GetVector(string name) { return GetVector(Shader.PropertyToID(name)); }
        public Vector4 GetVector(int nameID) { return Get(nameID, Vector4.zero); }
        public void SetTexture(string name, Texture value) { m_Props.values[Shader.PropertyToID(name)] = value; }
        public void SetTexture(int nameID, Texture value) { m_Props.values[nameID] = value; }
        public Texture GetTexture(string name) { return GetTexture(Shader.PropertyToID(name)); }
        public Texture GetTexture(int nameID) { return Get<Texture>(nameID, null); }
        public void SetMatrix(string name, Matrix4x4 value) { m_Props.values[Shader.PropertyToID(name)] = value; }
        public void SetMatrix(int nameID, Matrix4x4 value) { m_Props.values[nameID] = value; }
        internal override Object CloneObject() { var c = (Material)base.CloneObject(); c.m_Props = m_Props.Clone(); return c; }
    }

    public sealed class MaterialPropertyBlock
    {
        readonly PropertyStore m_Props = new PropertyStore();
        public bool isEmpty { get { return m_Props.values.Count == 0; } }
        public void Clear() { m_Props.values.Clear(); }
        internal MaterialPropertyBlock CopyTo(MaterialPropertyBlock dst)
        {
            dst.m_Props.values.Clear();
            foreach (var kv in m_Props.values) dst.m_Props.values[kv.Key] = kv.Value;
            return dst;
        }
        public void SetColor(string name, Color value) { m_Props.values[Shader.PropertyToID(name)] = value; }
        public void SetColor(int nameID, Color value) { m_Props.values[nameID] = value; }
        public Color GetColor(string name) { return GetColor(Shader.PropertyToID(name)); }
        public Color GetColor(int nameID) { return m_Props.Get(nameID, Color.clear); }
        public void SetFloat(string name, float value) { m_Props.values[Shader.PropertyToID(name)] = value; }
        public void SetFloat(int nameID, float value) { m_Props.values[nameID] = value; }
        public float GetFloat(string name) { return GetFloat(Shader.PropertyToID(name)); }
        public float GetFloat(int nameID) { return m_Props.Get(nameID, 0f); }
        public void SetVector(string name, Vector4 value) { m_Props.values[Shader.PropertyToID(name)] = value; }
        public void SetVector(int nameID, Vector4 value) { m_Props.values[nameID] = value; }
        public Vector4 GetVector(string name) { return GetVector(Shader.PropertyToID(name)); }
        public Vector4 GetVector(int nameID) { return m_Props.Get(nameID, Vector4.zero); }
        public void SetTexture(string name, Texture value) { m_Props.values[Shader.PropertyToID(name)] = value; }
        public void SetTexture(int nameID, Texture value) { m_Props.values[nameID] = value; }
        public Texture GetTexture(string name) { return GetTexture(Shader.PropertyToID(name)); }
        public Texture GetTexture(int nameID) { return m_Props.Get<Texture>(nameID, null); }
        public void SetMatrix(string name, Matrix4x4 value) { m_Props.values[Shader.PropertyToID(name)] = value; }
        public void SetMatrix(int nameID, Matrix4x4 value) { m_Props.values[nameID] = value; }
        public void SetVectorArray(string name, Vector4[] values) { m_Props.values[Shader.PropertyToID(name)] = (Vector4[])values.Clone(); }
        public void SetVectorArray(int nameID, Vector4[] values) { m_Props.values[nameID] = (Vector4[])values.Clone(); }
        public void SetVectorArray(string name, List<Vector4> values) { m_Props.values[Shader.PropertyToID(name)] = values.ToArray(); }
        public void SetVectorArray(int nameID, List<Vector4> values) { m_Props.values[nameID] = values.ToArray(); }
    }

    public partial class Camera : Behaviour
    {
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public float depth { get; set; }
        public Color backgroundColor { get; set; } = new Color(0.192156866f, 0.3019608f, 0.4745098f, 0f);
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public int cullingMask { get; set; } = -1;
        public RenderTexture targetTexture { get; set; }
        public int targetDisplay { get; set; }
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public Rect rect { get; set; } = new Rect(0, 0, 1, 1);
        float m_Aspect = -1;
        public float aspect { get { return m_Aspect > 0 ? m_Aspect : pixelHeight > 0 ? (float)pixelWidth / pixelHeight : 1f; } set { m_Aspect = value; } }
        int TargetWidth { get { return targetTexture != null ? targetTexture.width : Screen.width; } }
        int TargetHeight { get { return targetTexture != null ? targetTexture.height : Screen.height; } }
        public Rect pixelRect
        {
            get { var r = rect; return new Rect(r.x * TargetWidth, r.y * TargetHeight, r.width * TargetWidth, r.height * TargetHeight); }
            set { rect = new Rect(value.x / TargetWidth, value.y / TargetHeight, value.width / TargetWidth, value.height / TargetHeight); }
        }
        public int pixelWidth { get { return (int)pixelRect.width; } }
        public int pixelHeight { get { return (int)pixelRect.height; } }
        public Matrix4x4 worldToCameraMatrix
        {
            get
            {
                var flip = Matrix4x4.Scale(new Vector3(1, 1, -1));
                return flip * Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one).inverse;
            }
        }
        public Matrix4x4 projectionMatrix
        {
            get
            {
                if (orthographic) { float h = orthographicSize, w = h * aspect; return Matrix4x4.Ortho(-w, w, -h, h, nearClipPlane, farClipPlane); }
                float f = 1f / Mathf.Tan(fieldOfView * Mathf.Deg2Rad / 2f), n = nearClipPlane, fa = farClipPlane;
                var m = new Matrix4x4();
                m.m00 = f / aspect; m.m11 = f; m.m22 = -(fa + n) / (fa - n); m.m23 = -2f * fa * n / (fa - n); m.m32 = -1f;
                return m;
            }
        }
        public void CopyFrom(Camera other)
        {
            orthographic = other.orthographic; orthographicSize = other.orthographicSize; fieldOfView = other.fieldOfView;
            nearClipPlane = other.nearClipPlane; farClipPlane = other.farClipPlane; depth = other.depth;
            backgroundColor = other.backgroundColor; clearFlags = other.clearFlags; cullingMask = other.cullingMask;
            targetTexture = other.targetTexture; targetDisplay = other.targetDisplay; allowHDR = other.allowHDR; allowMSAA = other.allowMSAA;
            rect = other.rect; m_Aspect = other.m_Aspect;
            transform.SetPositionAndRotation(other.transform.position, other.transform.rotation);
        }
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            var v = worldToCameraMatrix.MultiplyPoint3x4(position);
            var c = projectionMatrix * new Vector4(v.x, v.y, v.z, 1f);
            float w = c.w == 0 ? 1 : c.w;
            return new Vector3((c.x / w + 1f) / 2f, (c.y / w + 1f) / 2f, -v.z);
        }
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            var vp = WorldToViewportPoint(position); var r = pixelRect;
            return new Vector3(r.x + vp.x * r.width, r.y + vp.y * r.height, vp.z);
        }
        public Vector3 ViewportToWorldPoint(Vector3 position)
        {
            var ndc = new Vector3(position.x * 2f - 1f, position.y * 2f - 1f, 0);
            Vector3 camPoint;
            if (orthographic) camPoint = new Vector3(ndc.x * orthographicSize * aspect, ndc.y * orthographicSize, -position.z);
            else
            {
                float t = Mathf.Tan(fieldOfView * Mathf.Deg2Rad / 2f);
                camPoint = new Vector3(ndc.x * t * aspect * position.z, ndc.y * t * position.z, -position.z);
            }
            return worldToCameraMatrix.inverse.MultiplyPoint3x4(camPoint);
        }
        public Vector3 ScreenToWorldPoint(Vector3 position)
        {
            var r = pixelRect;
            return ViewportToWorldPoint(new Vector3((position.x - r.x) / r.width, (position.y - r.y) / r.height, position.z));
        }
        // Nothing is drawn: the target is cleared to the background colour.
        public void Render()
        {
            Texture target = targetTexture != null ? (Texture)targetTexture : Screen.FrameBuffer;
            if (targetTexture != null && !targetTexture.IsCreated()) targetTexture.Create();
            // A Skybox clear fills the target with backgroundColor, and the whole target is filled
            // whatever rect says. Unity draws the skybox and clears only the camera's viewport.
            if (clearFlags == CameraClearFlags.SolidColor || clearFlags == CameraClearFlags.Skybox) target.Fill(backgroundColor);
        }
    }

    public partial class Renderer : Component
    {
        bool m_Enabled = true;
        Material[] m_Materials = new Material[0];
        MaterialPropertyBlock m_Block;
        public bool enabled { get { return m_Enabled; } set { m_Enabled = value; } }
        public Material sharedMaterial { get { return m_Materials.Length > 0 ? m_Materials[0] : null; } set { if (m_Materials.Length == 0) m_Materials = new Material[1]; m_Materials[0] = value; } }
        public Material[] sharedMaterials { get { return (Material[])m_Materials.Clone(); } set { m_Materials = value == null ? new Material[0] : (Material[])value.Clone(); } }
        public Material material
        {
            get
            {
                var m = sharedMaterial;
                if (m != null && !m_OwnMaterial) { m = new Material(m) { name = m.name + " (Instance)" }; sharedMaterial = m; m_OwnMaterial = true; }
                return m;
            }
            set { sharedMaterial = value; m_OwnMaterial = false; }
        }
        bool m_OwnMaterial;
        public int sortingOrder { get; set; }
        public int sortingLayerID { get; set; }
        public string sortingLayerName { get { return SortingLayer.IDToName(sortingLayerID); } set { sortingLayerID = SortingLayer.NameToID(value); } }
        /// <summary>
        /// Here isVisible only checks enabled and active state; in Unity it is true only while some
        /// camera sees the renderer.
        /// </summary>
        public bool isVisible { get { return m_Enabled && gameObject.activeInHierarchy; } }
        public bool receiveShadows { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;
        public virtual Bounds bounds { get { return new Bounds(transform.position, Vector3.zero); } }
        public void GetPropertyBlock(MaterialPropertyBlock properties) { if (m_Block != null) m_Block.CopyTo(properties); else properties.Clear(); }
        // Blocks are only set renderer-wide, so a material slot's own block is always empty.
        public void GetPropertyBlock(MaterialPropertyBlock properties, int materialIndex) { properties.Clear(); }
        public void SetPropertyBlock(MaterialPropertyBlock properties) { m_Block = properties == null ? null : properties.CopyTo(new MaterialPropertyBlock()); }

        // World-space box of a local rectangle under this transform.
        internal Bounds WorldBounds(Vector3 localMin, Vector3 localMax)
        {
            var t = transform;
            var b = new Bounds(t.TransformPoint(localMin), Vector3.zero);
            b.Encapsulate(t.TransformPoint(new Vector3(localMax.x, localMin.y, localMin.z)));
            b.Encapsulate(t.TransformPoint(new Vector3(localMin.x, localMax.y, localMin.z)));
            b.Encapsulate(t.TransformPoint(localMax));
            return b;
        }
    }

    public static class SortingLayer
    {
        public static int NameToID(string name) { return name == "Default" || string.IsNullOrEmpty(name) ? 0 : Shader.PropertyToID("SortingLayer:" + name); }
        /// <summary>
        /// Every ID but 0 gives an empty name here. So sortingLayerName reads back empty after
        /// being set to any layer other than Default, while Unity returns the layer's name.
        /// </summary>
        public static string IDToName(int id) { return id == 0 ? "Default" : ""; }
    }

    public partial class SpriteRenderer : Renderer
    {
        static Material s_Default;
        // New sprite renderers share the built-in Sprites-Default material.
        public SpriteRenderer()
        {
            if (!s_Default) s_Default = new Material(Shader.Find("Sprites/Default")) { name = "Sprites-Default" };
            sharedMaterial = s_Default;
        }
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
        public bool flipX { get; set; }
        public bool flipY { get; set; }
        public override Bounds bounds
        {
            get
            {
                if (sprite == null) return new Bounds(transform.position, Vector3.zero);
                var b = sprite.bounds;
                Vector3 min = b.min, max = b.max;
                if (flipX) { float a = -max.x; max.x = -min.x; min.x = a; }
                if (flipY) { float a = -max.y; max.y = -min.y; min.y = a; }
                return WorldBounds(min, max);
            }
        }
    }

    public partial class MeshRenderer : Renderer
    {
        public override Bounds bounds
        {
            get
            {
                var f = GetComponent<MeshFilter>();
                if (f == null || f.sharedMesh == null) return new Bounds(transform.position, Vector3.zero);
                var b = f.sharedMesh.bounds;
                return WorldBounds(b.min, b.max);
            }
        }
    }

    public partial class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
        public Mesh mesh
        {
            get { if (sharedMesh != null && !m_Own) { sharedMesh = UnityEngine.Object.Instantiate(sharedMesh); m_Own = true; } return sharedMesh; }
            set { sharedMesh = value; m_Own = false; }
        }
        bool m_Own;
    }

    public partial class Mesh : Object
    {
        Vector3[] m_Vertices = new Vector3[0];
        int[] m_Triangles = new int[0];
        Vector2[] m_UV = new Vector2[0];
        Color[] m_Colors = new Color[0];
        public Bounds bounds { get; set; }
        public Vector3[] vertices { get { return (Vector3[])m_Vertices.Clone(); } set { m_Vertices = value == null ? new Vector3[0] : (Vector3[])value.Clone(); RecalculateBounds(); } }
        public int[] triangles { get { return (int[])m_Triangles.Clone(); } set { m_Triangles = value == null ? new int[0] : (int[])value.Clone(); } }
        public Vector2[] uv { get { return (Vector2[])m_UV.Clone(); } set { m_UV = value == null ? new Vector2[0] : (Vector2[])value.Clone(); } }
        public Color[] colors { get { return (Color[])m_Colors.Clone(); } set { m_Colors = value == null ? new Color[0] : (Color[])value.Clone(); } }
        public Color32[] colors32
        {
            get { var r = new Color32[m_Colors.Length]; for (int i = 0; i < r.Length; i++) r[i] = m_Colors[i]; return r; }
            set { m_Colors = new Color[value == null ? 0 : value.Length]; for (int i = 0; i < m_Colors.Length; i++) m_Colors[i] = value[i]; }
        }
        public int vertexCount { get { return m_Vertices.Length; } }
        /// <summary>
        /// The submesh index is ignored, and the call replaces the single triangle list. Unity
        /// keeps one index list per submesh.
        /// </summary>
        public void SetTriangles(int[] triangles, int submesh) { this.triangles = triangles; }
        public void SetTriangles(List<int> triangles, int submesh) { this.triangles = triangles.ToArray(); }
        public void MarkDynamic() { }
        /// <summary>
        /// UploadMeshData does nothing here, so the mesh arrays stay readable even after passing
        /// true. Unity frees the CPU copy and makes the mesh unreadable.
        /// </summary>
        public void UploadMeshData(bool markNoLongerReadable) { }
        public void Clear() { m_Vertices = new Vector3[0]; m_Triangles = new int[0]; m_UV = new Vector2[0]; m_Colors = new Color[0]; bounds = new Bounds(); }
        public void RecalculateBounds()
        {
            if (m_Vertices.Length == 0) { bounds = new Bounds(); return; }
            var b = new Bounds(m_Vertices[0], Vector3.zero);
            foreach (var v in m_Vertices) b.Encapsulate(v);
            bounds = b;
        }
        internal override Object CloneObject()
        {
            var c = (Mesh)base.CloneObject();
            c.m_Vertices = (Vector3[])m_Vertices.Clone(); c.m_Triangles = (int[])m_Triangles.Clone();
            c.m_UV = (Vector2[])m_UV.Clone(); c.m_Colors = (Color[])m_Colors.Clone();
            return c;
        }
    }


    public partial class LineRenderer : Renderer
    {
        Vector3[] m_Positions = new Vector3[0];
        public int positionCount { get { return m_Positions.Length; } set { Array.Resize(ref m_Positions, Math.Max(0, value)); } }
        public void SetPosition(int index, Vector3 position) { m_Positions[index] = position; }
        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float widthMultiplier { get; set; } = 1f;
        public AnimationCurve widthCurve { get; set; } = new AnimationCurve(new Keyframe(0, 1));
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public Gradient colorGradient { get; set; } = new Gradient();
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }
    }

    public partial class TrailRenderer : Renderer
    {
        public float time { get; set; } = 5f;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float widthMultiplier { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public float minVertexDistance { get; set; } = 0.1f;
        public int numCapVertices { get; set; }
        public bool emitting { get; set; } = true;
        public void Clear() { }
    }

    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Circle = 10, Edge = 12, Rectangle = 18 }
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }

    // Adding a particle system adds its renderer, as in Unity.
    [RequireComponent(typeof(ParticleSystemRenderer))]
    public partial class ParticleSystem : Component
    {
        // Module values live here; the module structs are handles onto them, as in Unity.
        internal class Data
        {
            public float duration = 5f, noiseStrength = 1f, noiseFrequency = 0.5f;
            public MinMaxCurve startLifetime = 5f, startSpeed = 5f, startSize = 1f, rateOverTime = 10f, velX, velY, velZ;
            public MinMaxGradient startColor = new MinMaxGradient(Color.white), colorOverLifetime = new MinMaxGradient(Color.white);
            public bool loop = true, playOnAwake = true, emissionEnabled = true, shapeEnabled = true, colEnabled, noiseEnabled, velEnabled;
            public int maxParticles = 1000;
            public ParticleSystemSimulationSpace simulationSpace, velSpace;
            public ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
            public Vector3 shapeScale = Vector3.one;
        }
        internal readonly Data m_Data = new Data();
        bool m_Playing;
        public bool isPlaying { get { return m_Playing; } }
        public void Play() { m_Playing = true; }
        public void Stop() { m_Playing = false; }
        /// <summary>
        /// Both arguments are ignored, so child systems are not stopped even when withChildren is
        /// true, unlike Unity.
        /// </summary>
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior) { m_Playing = false; }
        public MainModule main { get { return new MainModule(m_Data); } }
        public EmissionModule emission { get { return new EmissionModule(m_Data); } }
        public ShapeModule shape { get { return new ShapeModule(m_Data); } }
        public ColorOverLifetimeModule colorOverLifetime { get { return new ColorOverLifetimeModule(m_Data); } }
        public NoiseModule noise { get { return new NoiseModule(m_Data); } }
        public VelocityOverLifetimeModule velocityOverLifetime { get { return new VelocityOverLifetimeModule(m_Data); } }

        public struct MinMaxCurve
        {
            public float constant, constantMin, constantMax;
            public MinMaxCurve(float constant) { this.constant = constant; constantMin = constantMax = constant; }
            public MinMaxCurve(float min, float max) { constant = max; constantMin = min; constantMax = max; }
            public static implicit operator MinMaxCurve(float constant) { return new MinMaxCurve(constant); }
        }
        public struct MinMaxGradient
        {
            public Color color, colorMin, colorMax;
            public Gradient gradient;
            public MinMaxGradient(Color color) { this.color = colorMin = colorMax = color; gradient = null; }
            public MinMaxGradient(Color min, Color max) { color = max; colorMin = min; colorMax = max; gradient = null; }
            public MinMaxGradient(Gradient gradient) { color = colorMin = colorMax = Color.white; this.gradient = gradient; }
            public static implicit operator MinMaxGradient(Color color) { return new MinMaxGradient(color); }
            public static implicit operator MinMaxGradient(Gradient gradient) { return new MinMaxGradient(gradient); }
        }
        public struct MainModule
        {
            readonly Data d;
            internal MainModule(Data d) { this.d = d; }
            public float duration { get { return d.duration; } set { d.duration = value; } }
            public bool loop { get { return d.loop; } set { d.loop = value; } }
            public bool playOnAwake { get { return d.playOnAwake; } set { d.playOnAwake = value; } }
            public int maxParticles { get { return d.maxParticles; } set { d.maxParticles = value; } }
            public ParticleSystemSimulationSpace simulationSpace { get { return d.simulationSpace; } set { d.simulationSpace = value; } }
            public MinMaxCurve startLifetime { get { return d.startLifetime; } set { d.startLifetime = value; } }
            public MinMaxCurve startSpeed { get { return d.startSpeed; } set { d.startSpeed = value; } }
            public MinMaxCurve startSize { get { return d.startSize; } set { d.startSize = value; } }
            public MinMaxGradient startColor { get { return d.startColor; } set { d.startColor = value; } }
        }
        public struct EmissionModule
        {
            readonly Data d;
            internal EmissionModule(Data d) { this.d = d; }
            public bool enabled { get { return d.emissionEnabled; } set { d.emissionEnabled = value; } }
            public MinMaxCurve rateOverTime { get { return d.rateOverTime; } set { d.rateOverTime = value; } }
        }
        public struct ShapeModule
        {
            readonly Data d;
            internal ShapeModule(Data d) { this.d = d; }
            public bool enabled { get { return d.shapeEnabled; } set { d.shapeEnabled = value; } }
            public ParticleSystemShapeType shapeType { get { return d.shapeType; } set { d.shapeType = value; } }
            public Vector3 scale { get { return d.shapeScale; } set { d.shapeScale = value; } }
        }
        public struct ColorOverLifetimeModule
        {
            readonly Data d;
            internal ColorOverLifetimeModule(Data d) { this.d = d; }
            public bool enabled { get { return d.colEnabled; } set { d.colEnabled = value; } }
            public MinMaxGradient color { get { return d.colorOverLifetime; } set { d.colorOverLifetime = value; } }
        }
        public struct NoiseModule
        {
            readonly Data d;
            internal NoiseModule(Data d) { this.d = d; }
            public bool enabled { get { return d.noiseEnabled; } set { d.noiseEnabled = value; } }
            /// <summary>
            /// Only the constant is kept, so a curve set as (0.5, 2) reads back as 2 for both min
            /// and max. Unity keeps the whole curve.
            /// </summary>
            public MinMaxCurve strength { get { return d.noiseStrength; } set { d.noiseStrength = value.constant; } }
            public MinMaxCurve frequency { get { return d.noiseFrequency; } set { d.noiseFrequency = value.constant; } }
        }
        public struct VelocityOverLifetimeModule
        {
            readonly Data d;
            internal VelocityOverLifetimeModule(Data d) { this.d = d; }
            public bool enabled { get { return d.velEnabled; } set { d.velEnabled = value; } }
            public ParticleSystemSimulationSpace space { get { return d.velSpace; } set { d.velSpace = value; } }
            public MinMaxCurve x { get { return d.velX; } set { d.velX = value; } }
            public MinMaxCurve y { get { return d.velY; } set { d.velY = value; } }
            public MinMaxCurve z { get { return d.velZ; } set { d.velZ = value; } }
        }
    }

    public partial class ParticleSystemRenderer : Renderer
    {
    }

    public static class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest) { Blit(source, dest, null, -1); }
        public static void Blit(Texture source, RenderTexture dest, Material mat) { Blit(source, dest, mat, -1); }
        // Copies the pixels (nearest, scaled to the destination); the material is not run.
        public static void Blit(Texture source, RenderTexture dest, Material mat, int pass)
        {
            Texture d = dest != null ? (Texture)dest : Screen.FrameBuffer;
            if (dest != null && !dest.IsCreated()) dest.Create();
            if (source != null) Texture.CopyScaled(source, d);
        }
        public static void ExecuteCommandBuffer(CommandBuffer buffer) { buffer.Execute(); }
    }

    public static class GL
    {
        public static bool sRGBWrite { get; set; }
        /// <summary>
        /// The matrix comes back unchanged. Unity adjusts it for the graphics API, such as its clip
        /// depth range or a flipped Y when rendering into a texture.
        /// </summary>
        public static Matrix4x4 GetGPUProjectionMatrix(Matrix4x4 proj, bool renderIntoTexture) { return proj; }
    }

    public static class ImageConversion
    {
        // Unity rows run bottom-up; image files top-down.
        static byte[] Rows(Texture2D tex, int channels)
        {
            int w = tex.width, h = tex.height; var p = tex.Pixels; var b = new byte[w * h * channels];
            for (int y = 0; y < h; y++)
            {
                int src = (h - 1 - y) * w, dst = y * w * channels;
                for (int x = 0; x < w; x++)
                {
                    var c = p[src + x]; int o = dst + x * channels;
                    b[o] = c.r; b[o + 1] = c.g; b[o + 2] = c.b; if (channels == 4) b[o + 3] = c.a;
                }
            }
            return b;
        }
        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            int ch = tex.format == TextureFormat.RGB24 ? 3 : 4;
            using (var ms = new MemoryStream())
            {
                new StbImageWriteSharp.ImageWriter().WritePng(Rows(tex, ch), tex.width, tex.height, ch == 3 ? StbImageWriteSharp.ColorComponents.RedGreenBlue : StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, ms);
                return ms.ToArray();
            }
        }
        public static byte[] EncodeToJPG(this Texture2D tex) { return EncodeToJPG(tex, 75); }
        public static byte[] EncodeToJPG(this Texture2D tex, int quality)
        {
            using (var ms = new MemoryStream())
            {
                new StbImageWriteSharp.ImageWriter().WriteJpg(Rows(tex, 3), tex.width, tex.height, StbImageWriteSharp.ColorComponents.RedGreenBlue, ms, quality);
                return ms.ToArray();
            }
        }
        public static bool LoadImage(this Texture2D tex, byte[] data) { return LoadImage(tex, data, false); }
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (data == null || data.Length == 0) return false;
            StbImageSharp.ImageResult img;
            try { img = StbImageSharp.ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            // Any image the decoder reads is accepted, and only a JPEG start marker picks RGB24,
            // so a PNG lands as RGBA32. Unity accepts only PNG and JPG and loads PNG as ARGB32.
            bool jpg = data.Length > 2 && data[0] == 0xFF && data[1] == 0xD8;
            tex.SetSize(img.Width, img.Height, jpg ? TextureFormat.RGB24 : TextureFormat.RGBA32);
            var p = tex.Pixels; int w = img.Width, h = img.Height; var b = img.Data;
            for (int y = 0; y < h; y++)
            {
                int row = (h - 1 - y) * w * 4;
                for (int x = 0; x < w; x++) { int o = row + x * 4; p[y * w + x] = new Color32(b[o], b[o + 1], b[o + 2], b[o + 3]); }
            }
            if (markNonReadable) tex.MarkNonReadable();
            return true;
        }
    }

    public static class QualitySettings
    {
        /// <summary>
        /// Settable here; in Unity activeColorSpace is read-only and follows the project's colour
        /// space setting.
        /// </summary>
        public static ColorSpace activeColorSpace { get; set; } = ColorSpace.Linear;
        public static int vSyncCount { get; set; } = 1;
        public static int antiAliasing { get; set; }
    }

    public static class SystemInfo
    {
        public static string graphicsDeviceName { get { return "Stand-in renderer"; } }
        public static GraphicsDeviceType graphicsDeviceType { get { return GraphicsDeviceType.Null; } }
        public static int maxTextureSize { get { return 16384; } }
        /// <summary>
        /// This gives only the .NET architecture name, such as X64; Unity reports the processor's
        /// model name.
        /// </summary>
        public static string processorType { get { return System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture.ToString(); } }
    }

    public struct FrameTiming
    {
        public ulong frameStartTimestamp;
        public double cpuFrameTime, cpuMainThreadFrameTime, cpuRenderThreadFrameTime, gpuFrameTime;
    }

    public static class FrameTimingManager
    {
        public static void CaptureFrameTimings() { }
        // No GPU timings are kept.
        public static uint GetLatestTimings(uint numFrames, FrameTiming[] timings) { return 0; }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum LightProbeUsage { Off = 0, BlendProbes = 1, UseProxyVolume = 4, CustomProvided = 8 }
    public enum ReflectionProbeUsage { Off, BlendProbes, BlendProbesAndSkybox, Simple }
    public enum GraphicsDeviceType { Direct3D11 = 2, Null = 4, OpenGLES3 = 11, Metal = 16, OpenGLCore = 17, Direct3D12 = 18, Vulkan = 21 }

    public struct RenderTargetIdentifier
    {
        internal RenderTexture m_Texture;
        public RenderTargetIdentifier(RenderTexture tex) { m_Texture = tex; }
        public static implicit operator RenderTargetIdentifier(RenderTexture tex) { return new RenderTargetIdentifier(tex); }
    }

    // Keeps its commands; running it clears render targets and draws nothing.
    public class CommandBuffer : IDisposable
    {
        readonly List<Action> m_Commands = new List<Action>();
        RenderTexture m_Target;
        public string name { get; set; } = "";
        public void Clear() { m_Commands.Clear(); }
        public void Release() { m_Commands.Clear(); }
        public void Dispose() { Release(); }
        public void SetRenderTarget(RenderTargetIdentifier rt) { var t = rt.m_Texture; m_Commands.Add(() => m_Target = t); }
        public void ClearRenderTarget(bool clearDepth, bool clearColor, Color backgroundColor)
        {
            m_Commands.Add(() =>
            {
                if (!clearColor) return;
                if (m_Target != null) { if (!m_Target.IsCreated()) m_Target.Create(); m_Target.Fill(backgroundColor); }
                else Screen.FrameBuffer.Fill(backgroundColor);
            });
        }
        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material) { m_Commands.Add(() => { }); }
        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int submeshIndex) { m_Commands.Add(() => { }); }
        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int submeshIndex, int shaderPass) { m_Commands.Add(() => { }); }
        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int submeshIndex, int shaderPass, MaterialPropertyBlock properties) { m_Commands.Add(() => { }); }
        internal void Execute()
        {
            m_Target = null;
            foreach (var c in m_Commands) c();
        }
    }
}

namespace UnityEngine.Experimental.Rendering
{
    public enum GraphicsFormat
    {
        None = 0, R8G8B8_SRGB = 29, R8G8B8A8_SRGB = 8, R8G8B8_UNorm = 24, R8G8B8A8_UNorm = 4, B8G8R8A8_SRGB = 88, B8G8R8A8_UNorm = 87,
        R16G16B16A16_SFloat = 48, R32G32B32A32_SFloat = 52, RGBA_DXT1_SRGB = 96, RGBA_DXT1_UNorm = 97, RGBA_DXT5_SRGB = 100, RGBA_DXT5_UNorm = 101
    }

    public static class GraphicsFormatUtility
    {
        public static bool IsSRGBFormat(GraphicsFormat format) { return format.ToString().Contains("SRGB"); }
        public static bool IsCompressedFormat(GraphicsFormat format) { return format.ToString().Contains("DXT"); }
    }
}
