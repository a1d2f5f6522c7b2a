// Stand-in for Unity's uGUI: graphics (Graphic, Image, RawImage, Text), fonts and text measuring, mesh effects and masks.
// Nothing is drawn. Text is measured by a simple deterministic rule: each visible character advances a fraction of
// its font size by character class, near the widths of an Arial-like proportional font (bold a little wider), rich
// text <size=N> and <b> tags set the size and weight, a line is 1.15 times its largest font size high times
// lineSpacing, and Wrap breaks lines at spaces to fit the rect width.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    /// <summary>
    /// Imitates uGUI for code that measures text and builds meshes without drawing anything.
    /// TextGenerator turns a string into glyphs with fixed advances, groups them into lines and
    /// sums the line heights. Text feeds it settings built from its own properties and its canvas's
    /// scale factor. Graphics mark themselves dirty, build a quad through VertexHelper and let
    /// enabled mesh effects append shadow copies. Raycast filtering walks up the parents through
    /// canvas groups and masks.
    /// </summary>
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum VerticalWrapMode { Truncate, Overflow }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

    public sealed class Font : Object
    {
        public Font() { }
        public Font(string name) { this.name = name; }
        public int fontSize { get; private set; }
        public static Font CreateDynamicFontFromOSFont(string fontname, int size) { return new Font(fontname) { fontSize = size }; }
        public static Font CreateDynamicFontFromOSFont(string[] fontnames, int size)
        {
            // Only the first name is kept; Unity treats the other names in the list as fallback
            // fonts, and this stub drops them.
            return CreateDynamicFontFromOSFont(fontnames != null && fontnames.Length > 0 ? fontnames[0] : "", size);
        }
    }

    public struct TextGenerationSettings
    {
        public Font font;
        public Color color;
        public int fontSize;
        public float lineSpacing;
        public bool richText;
        public float scaleFactor;
        public FontStyle fontStyle;
        public TextAnchor textAnchor;
        public bool resizeTextForBestFit;
        public int resizeTextMinSize;
        public int resizeTextMaxSize;
        public VerticalWrapMode verticalOverflow;
        public HorizontalWrapMode horizontalOverflow;
        public Vector2 generationExtents;
        public Vector2 pivot;
    }

    // Sizes are in pixels: the settings' font sizes and extents times scaleFactor.
    public sealed class TextGenerator
    {
        static readonly Regex s_Tag = new Regex("\\G</?(b|i|color|size|material)(=[^>]*)?>", RegexOptions.Compiled);
        public int lineCount { get; private set; }
        public int fontSizeUsedForBestFit { get; private set; }

        struct Glyph { public char c; public float size, advance; }

        static float Scale(TextGenerationSettings s) { return s.scaleFactor > 0 ? s.scaleFactor : 1; }
        static float LineHeight(float size, TextGenerationSettings s) { return size * 1.15f * (s.lineSpacing != 0 ? s.lineSpacing : 1); }

        // Advance widths as fractions of the font size by character class: narrow letters and punctuation, wide
        // letters, capitals, digits and the rest.
        static float Advance(char c)
        {
            if (" iljtfrI.,:;'!|-()[]/\\\"`•".IndexOf(c) >= 0) return .28f;
            if ("mwMW%@—→".IndexOf(c) >= 0) return .86f;
            if (c >= 'A' && c <= 'Z') return .68f;
            if (c >= '0' && c <= '9') return .56f;
            return .53f;
        }

        // The visible characters with their font sizes and advances at a base size; with rich text the tags are
        // hidden, <size=N> sets the size (scaled as the base size is) and <b> the weight.
        static List<Glyph> Glyphs(string text, TextGenerationSettings s, float size)
        {
            text = text ?? "";
            var glyphs = new List<Glyph>(text.Length);
            var sizes = new Stack<float>();
            int bold = s.fontStyle == FontStyle.Bold || s.fontStyle == FontStyle.BoldAndItalic ? 1 : 0;
            for (int i = 0; i < text.Length;)
            {
                float current = sizes.Count > 0 ? sizes.Peek() : size;
                Match tag = s.richText && text[i] == '<' ? s_Tag.Match(text, i) : null;
                if (tag != null && tag.Success)
                {
                    bool close = text[i + 1] == '/';
                    if (tag.Groups[1].Value == "size")
                    {
                        if (close) { if (sizes.Count > 0) sizes.Pop(); }
                        else sizes.Push(float.TryParse(tag.Groups[2].Value.TrimStart('='), NumberStyles.Float, CultureInfo.InvariantCulture, out float n) ? n * Scale(s) : current);
                    }
                    else if (tag.Groups[1].Value == "b") bold = Math.Max(0, bold + (close ? -1 : 1));
                    i += tag.Length;
                    continue;
                }
                glyphs.Add(new Glyph { c = text[i], size = current, advance = current * Advance(text[i]) * (bold > 0 ? 1.08f : 1) });
                i++;
            }
            return glyphs;
        }

        // The lines that the glyphs take, each as (width, largest font size on it); wrapWidth <= 0 breaks only at
        // newlines. An empty line takes the size of its newline.
        static List<Vector2> Lines(List<Glyph> glyphs, float wrapWidth)
        {
            var lines = new List<Vector2>();
            if (glyphs.Count == 0) return lines;
            float line = -1, height = 0, space = 0, empty = glyphs[0].size;
            int start = 0;
            for (int k = 0; k <= glyphs.Count; k++)
            {
                char c = k < glyphs.Count ? glyphs[k].c : '\n';
                if (c != ' ' && c != '\n') continue;
                float w = 0;
                for (int j = start; j < k; j++) w += glyphs[j].advance;
                if (line >= 0 && (wrapWidth <= 0 || line + space + w <= wrapWidth))
                {
                    line += space + w;
                    for (int j = start; j < k; j++) height = Math.Max(height, glyphs[j].size);
                }
                else
                {
                    if (line >= 0) { lines.Add(new Vector2(line, height > 0 ? height : empty)); height = 0; }
                    // A word wider than the line is broken between characters.
                    line = 0;
                    for (int j = start; j < k; j++)
                    {
                        if (wrapWidth > 0 && line > 0 && line + glyphs[j].advance > wrapWidth) { lines.Add(new Vector2(line, height)); line = 0; height = 0; }
                        line += glyphs[j].advance;
                        height = Math.Max(height, glyphs[j].size);
                    }
                }
                if (k < glyphs.Count) empty = glyphs[k].size;
                space = c == ' ' ? glyphs[k].advance : 0;
                if (c == '\n') { lines.Add(new Vector2(line, height > 0 ? height : empty)); line = -1; height = 0; }
                start = k + 1;
            }
            return lines;
        }

        static float Height(List<Vector2> lines, TextGenerationSettings s)
        {
            float height = 0;
            foreach (Vector2 line in lines) height += LineHeight(line.y, s);
            return height;
        }

        public float GetPreferredWidth(string str, TextGenerationSettings settings)
        {
            float max = 0;
            foreach (Vector2 line in Lines(Glyphs(str, settings, settings.fontSize * Scale(settings)), 0)) max = Math.Max(max, line.x);
            return max;
        }
        public float GetPreferredHeight(string str, TextGenerationSettings settings)
        {
            float scale = Scale(settings);
            float wrap = settings.horizontalOverflow == HorizontalWrapMode.Wrap ? settings.generationExtents.x * scale : 0;
            return Height(Lines(Glyphs(str, settings, settings.fontSize * scale), wrap), settings);
        }

        // Lays the text out in the extents: best fit picks the largest size between the min and max sizes that fits.
        public bool Populate(string str, TextGenerationSettings settings)
        {
            // Only lineCount and fontSizeUsedForBestFit are filled, and the result is always true;
            // Unity also produces the vertices, characters and line infos, and its Populate can
            // return false when generation fails.
            float scale = Scale(settings);
            float width = settings.generationExtents.x * scale, height = settings.generationExtents.y * scale;
            float wrap = settings.horizontalOverflow == HorizontalWrapMode.Wrap ? width : 0;
            int size = Mathf.RoundToInt(settings.fontSize * scale);
            List<Vector2> lines = Lines(Glyphs(str, settings, size), wrap);
            if (settings.resizeTextForBestFit)
            {
                int min = Mathf.RoundToInt(settings.resizeTextMinSize * scale), max = Mathf.RoundToInt(settings.resizeTextMaxSize * scale);
                for (size = max; size >= min; size--)
                {
                    lines = Lines(Glyphs(str, settings, size), wrap);
                    float widest = 0;
                    foreach (Vector2 line in lines) widest = Math.Max(widest, line.x);
                    if (widest <= width && Height(lines, settings) <= height) break;
                }
                if (size < min) { size = min; lines = Lines(Glyphs(str, settings, size), wrap); }
            }
            int count = lines.Count;
            if (settings.verticalOverflow == VerticalWrapMode.Truncate)
            {
                float used = 0;
                for (count = 0; count < lines.Count; count++)
                {
                    used += LineHeight(lines[count].y, settings);
                    if (used > height + .001f) break;
                }
            }
            lineCount = count;
            fontSizeUsedForBestFit = size;
            return true;
        }
    }
}

namespace UnityEngine.UI
{
    // Min, preferred and flexible sizes that layout groups and fitters read; a negative value means "not set".
    internal interface ILayoutElement
    {
        float minWidth { get; }
        float preferredWidth { get; }
        float flexibleWidth { get; }
        float minHeight { get; }
        float preferredHeight { get; }
        float flexibleHeight { get; }
        int layoutPriority { get; }
    }

    [RequireComponent(typeof(RectTransform)), RequireComponent(typeof(CanvasRenderer))]
    public abstract class Graphic : UIBehaviour
    {
        static Texture2D s_WhiteTexture;
        Color m_Color = Color.white;
        Material m_Material;

        public virtual Color color
        {
            get { return m_Color; }
            set { if (m_Color == value) return; m_Color = value; SetVerticesDirty(); }
        }
        public bool raycastTarget { get; set; } = true;
        /// <summary>
        /// A null material stays null here, whereas Unity's getter falls back to the graphic's
        /// default UI material.
        /// </summary>
        public virtual Material material { get { return m_Material; } set { m_Material = value; SetMaterialDirty(); } }
        public virtual Texture mainTexture { get { return WhiteTexture; } }
        internal static Texture2D WhiteTexture
        {
            get
            {
                if (s_WhiteTexture == null)
                {
                    s_WhiteTexture = new Texture2D(1, 1) { name = "UnityWhite" };
                    s_WhiteTexture.SetPixel(0, 0, Color.white);
                    s_WhiteTexture.Apply();
                }
                return s_WhiteTexture;
            }
        }
        public RectTransform rectTransform { get { return transform as RectTransform; } }
        public CanvasRenderer canvasRenderer { get { return GetComponent<CanvasRenderer>(); } }
        // The nearest enabled canvas above or on this object.
        public Canvas canvas
        {
            get
            {
                for (var t = transform; t != null; t = t.parent)
                {
                    var c = t.GetComponent<Canvas>();
                    if (c != null && c.isActiveAndEnabled) return c;
                }
                return null;
            }
        }

        public virtual void SetAllDirty() { SetLayoutDirty(); SetVerticesDirty(); SetMaterialDirty(); }
        /// <summary>
        /// SetLayoutDirty and SetMaterialDirty are empty in this stub; Unity's SetLayoutDirty marks
        /// the RectTransform for a layout rebuild, and its SetMaterialDirty registers the graphic
        /// for a material update.
        /// </summary>
        public virtual void SetLayoutDirty() { }
        public virtual void SetVerticesDirty() { CanvasUpdate.s_DirtyGraphics.Add(this); }
        public virtual void SetMaterialDirty() { }

        protected override void OnEnable()
        {
            base.OnEnable();
            SetAllDirty();
        }

        // The graphic's own mesh: a quad over its rect in its colour.
        protected virtual void OnPopulateMesh(VertexHelper vh)
        {
            Rect r = GetPixelAdjustedRect();
            Color32 c = color;
            vh.Clear();
            vh.AddVert(new Vector3(r.xMin, r.yMin), c, new Vector2(0, 0));
            vh.AddVert(new Vector3(r.xMin, r.yMax), c, new Vector2(0, 1));
            vh.AddVert(new Vector3(r.xMax, r.yMax), c, new Vector2(1, 1));
            vh.AddVert(new Vector3(r.xMax, r.yMin), c, new Vector2(1, 0));
            vh.AddTriangle(0, 1, 2);
            vh.AddTriangle(2, 3, 0);
        }
        internal void Rebuild(VertexHelper vh)
        {
            vh.Clear();
            OnPopulateMesh(vh);
            foreach (var effect in GetComponents<BaseMeshEffect>()) if (effect.enabled) effect.ModifyMesh(vh);
        }

        /// <summary>
        /// Returns the rect unchanged; Unity rounds it to whole pixels when the canvas is set to
        /// pixel perfect.
        /// </summary>
        public Rect GetPixelAdjustedRect() { return rectTransform.rect; }

        // The cross-fade lands at once: nothing is drawn, so only the renderer's colour is kept.
        public virtual void CrossFadeColor(Color targetColor, float duration, bool ignoreTimeScale, bool useAlpha)
        {
            CrossFadeColor(targetColor, duration, ignoreTimeScale, useAlpha, true);
        }
        public virtual void CrossFadeColor(Color targetColor, float duration, bool ignoreTimeScale, bool useAlpha, bool useRGB)
        {
            var cr = canvasRenderer;
            if (cr == null || (!useRGB && !useAlpha)) return;
            Color current = cr.GetColor();
            if (useRGB) { current.r = targetColor.r; current.g = targetColor.g; current.b = targetColor.b; }
            if (useAlpha) current.a = targetColor.a;
            cr.SetColor(current);
        }

        // Whether the filters on this object and its parents (canvas groups, masks, ICanvasRaycastFilter
        // components) let a raycast at the screen point hit this graphic.
        internal bool PassesRaycastFilters(Vector2 sp, Camera eventCamera)
        {
            bool ignoreParentGroups = false;
            for (var t = transform; t != null; t = t.parent)
                foreach (var component in t.gameObject.ComponentList)
                {
                    if (component.m_Destroyed || !(component is ICanvasRaycastFilter filter)) continue;
                    bool valid = true;
                    if (component is CanvasGroup group)
                    {
                        if (!group.enabled) continue;
                        if (!ignoreParentGroups && group.ignoreParentGroups) { ignoreParentGroups = true; valid = filter.IsRaycastLocationValid(sp, eventCamera); }
                        else if (!ignoreParentGroups) valid = filter.IsRaycastLocationValid(sp, eventCamera);
                    }
                    else valid = filter.IsRaycastLocationValid(sp, eventCamera);
                    if (!valid) return false;
                }
            return true;
        }
    }

    /// <summary>
    /// Empty in this stub; Unity's MaskableGraphic adds the maskable flag, stencil masking,
    /// RectMask2D clipping and cull state.
    /// </summary>
    public abstract class MaskableGraphic : Graphic
    {
    }

    public class Image : MaskableGraphic, ILayoutElement
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public enum FillMethod { Horizontal, Vertical, Radial90, Radial180, Radial360 }
        public enum OriginHorizontal { Left, Right }
        public enum OriginVertical { Bottom, Top }
        public enum Origin90 { BottomLeft, TopLeft, TopRight, BottomRight }
        public enum Origin180 { Bottom, Left, Top, Right }
        public enum Origin360 { Bottom, Right, Top, Left }

        Sprite m_Sprite;
        float m_FillAmount = 1, m_PixelsPerUnitMultiplier = 1;

        public Sprite sprite
        {
            get { return m_Sprite; }
            set { if (m_Sprite == value) return; m_Sprite = value; SetAllDirty(); }
        }
        public Type type { get; set; }
        public bool preserveAspect { get; set; }
        public FillMethod fillMethod { get; set; } = FillMethod.Radial360;
        public float fillAmount
        {
            get { return m_FillAmount; }
            set { float v = Mathf.Clamp01(value); if (m_FillAmount == v) return; m_FillAmount = v; SetVerticesDirty(); }
        }
        public bool fillClockwise { get; set; } = true;
        public int fillOrigin { get; set; }
        public float pixelsPerUnitMultiplier { get { return m_PixelsPerUnitMultiplier; } set { m_PixelsPerUnitMultiplier = Mathf.Max(.01f, value); } }
        // Sprite pixels per canvas unit: the sprite's pixelsPerUnit over the canvas reference of 100.
        public float pixelsPerUnit { get { return (m_Sprite != null ? m_Sprite.pixelsPerUnit : 100f) / 100f; } }

        public override Texture mainTexture
        {
            get
            {
                if (m_Sprite != null) return m_Sprite.texture;
                if (material != null && material.mainTexture != null) return material.mainTexture;
                return WhiteTexture;
            }
        }

        Vector2 NativeSize()
        {
            if (m_Sprite == null) return Vector2.zero;
            if (type == Type.Sliced || type == Type.Tiled)
            {
                Vector4 b = m_Sprite.border;
                return new Vector2(b.x + b.z, b.y + b.w) / pixelsPerUnit;
            }
            return m_Sprite.rect.size / pixelsPerUnit;
        }
        public float minWidth { get { return 0; } }
        public float preferredWidth { get { return NativeSize().x; } }
        public float flexibleWidth { get { return -1; } }
        public float minHeight { get { return 0; } }
        public float preferredHeight { get { return NativeSize().y; } }
        public float flexibleHeight { get { return -1; } }
        public int layoutPriority { get { return 0; } }
    }

    public class RawImage : MaskableGraphic
    {
        Texture m_Texture;
        public Texture texture
        {
            get { return m_Texture; }
            set { if (m_Texture == value) return; m_Texture = value; SetVerticesDirty(); }
        }
        public Rect uvRect { get; set; } = new Rect(0, 0, 1, 1);
        public override Texture mainTexture { get { return m_Texture != null ? m_Texture : WhiteTexture; } }
    }

    /// <summary>
    /// Text keeps Graphic's single quad as its mesh; Unity's Text builds one quad per visible glyph
    /// from its text generator.
    /// </summary>
    public class Text : MaskableGraphic, ILayoutElement
    {
        string m_Text = "";
        TextGenerator m_Cache, m_LayoutCache;

        public virtual string text
        {
            get { return m_Text; }
            set { value = value ?? ""; if (m_Text == value) return; m_Text = value; SetVerticesDirty(); }
        }
        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public HorizontalWrapMode horizontalOverflow { get; set; }
        public VerticalWrapMode verticalOverflow { get; set; }
        public float lineSpacing { get; set; } = 1;
        public bool supportRichText { get; set; } = true;
        public bool resizeTextForBestFit { get; set; }
        public int resizeTextMinSize { get; set; } = 10;
        public int resizeTextMaxSize { get; set; } = 40;

        public float pixelsPerUnit
        {
            get
            {
                var c = canvas;
                return c != null ? c.scaleFactor : 1;
            }
        }

        public TextGenerationSettings GetGenerationSettings(Vector2 extents)
        {
            return new TextGenerationSettings
            {
                generationExtents = extents,
                font = font,
                color = color,
                fontSize = fontSize,
                fontStyle = fontStyle,
                lineSpacing = lineSpacing,
                richText = supportRichText,
                scaleFactor = pixelsPerUnit,
                textAnchor = alignment,
                horizontalOverflow = horizontalOverflow,
                verticalOverflow = verticalOverflow,
                resizeTextForBestFit = resizeTextForBestFit,
                resizeTextMinSize = resizeTextMinSize,
                resizeTextMaxSize = resizeTextMaxSize,
                pivot = rectTransform.pivot,
            };
        }

        // The generator for the text as laid out in its rect; it is filled each time it is read.
        public TextGenerator cachedTextGenerator
        {
            get
            {
                // Unity fills this generator when the mesh is rebuilt, not each time the property
                // is read.
                if (m_Cache == null) m_Cache = new TextGenerator();
                m_Cache.Populate(m_Text, GetGenerationSettings(GetPixelAdjustedRect().size));
                return m_Cache;
            }
        }
        public TextGenerator cachedTextGeneratorForLayout { get { return m_LayoutCache ?? (m_LayoutCache = new TextGenerator()); } }

        public float minWidth { get { return 0; } }
        public float preferredWidth { get { return cachedTextGeneratorForLayout.GetPreferredWidth(m_Text, GetGenerationSettings(Vector2.zero)) / pixelsPerUnit; } }
        public float flexibleWidth { get { return -1; } }
        public float minHeight { get { return 0; } }
        public float preferredHeight
        {
            get { return cachedTextGeneratorForLayout.GetPreferredHeight(m_Text, GetGenerationSettings(new Vector2(GetPixelAdjustedRect().size.x, 0))) / pixelsPerUnit; }
        }
        public float flexibleHeight { get { return -1; } }
        public int layoutPriority { get { return 0; } }
    }

    /// <summary>
    /// Holds only positions, colours and the first UV set; Unity's VertexHelper also keeps normals,
    /// tangents and more UV channels, and can fill a Mesh.
    /// </summary>
    public class VertexHelper : IDisposable
    {
        readonly List<Vector3> m_Positions = new List<Vector3>();
        readonly List<Color32> m_Colors = new List<Color32>();
        readonly List<Vector4> m_Uv0 = new List<Vector4>();
        readonly List<int> m_Indices = new List<int>();

        public int currentVertCount { get { return m_Positions.Count; } }
        public int currentIndexCount { get { return m_Indices.Count; } }
        public void Clear() { m_Positions.Clear(); m_Colors.Clear(); m_Uv0.Clear(); m_Indices.Clear(); }
        public void AddVert(Vector3 position, Color32 color, Vector4 uv0)
        {
            m_Positions.Add(position);
            m_Colors.Add(color);
            m_Uv0.Add(uv0);
        }
        public void AddTriangle(int idx0, int idx1, int idx2) { m_Indices.Add(idx0); m_Indices.Add(idx1); m_Indices.Add(idx2); }
        public void Dispose() { Clear(); }

        // Appends a copy of the first `count` vertices and their triangles, moved and recoloured (for Shadow).
        internal void AddCopy(int count, int indexCount, Vector2 offset, Color32 color, bool useGraphicAlpha)
        {
            int start = m_Positions.Count;
            for (int i = 0; i < count; i++)
            {
                Color32 c = color;
                if (useGraphicAlpha) c.a = (byte)(c.a * m_Colors[i].a / 255);
                AddVert(m_Positions[i] + (Vector3)offset, c, m_Uv0[i]);
            }
            for (int i = 0; i < indexCount; i++) m_Indices.Add(m_Indices[i] + start);
        }
    }

    public abstract class BaseMeshEffect : UIBehaviour
    {
        public Graphic graphic { get { return GetComponent<Graphic>(); } }
        public abstract void ModifyMesh(VertexHelper vh);
    }

    public class Shadow : BaseMeshEffect
    {
        public Color effectColor { get; set; } = new Color(0f, 0f, 0f, .5f);
        public Vector2 effectDistance { get; set; } = new Vector2(1f, -1f);
        public bool useGraphicAlpha { get; set; } = true;

        // The shadow is a copy of the graphic's mesh behind it, moved by effectDistance.
        public override void ModifyMesh(VertexHelper vh)
        {
            if (!IsActive()) return;
            vh.AddCopy(vh.currentVertCount, vh.currentIndexCount, effectDistance, effectColor, useGraphicAlpha);
        }
    }

    public class Outline : Shadow
    {
        // Four copies, one at each diagonal of effectDistance.
        public override void ModifyMesh(VertexHelper vh)
        {
            if (!IsActive()) return;
            int verts = vh.currentVertCount, indices = vh.currentIndexCount;
            Vector2 d = effectDistance;
            foreach (var offset in new[] { d, new Vector2(d.x, -d.y), new Vector2(-d.x, d.y), -d })
                vh.AddCopy(verts, indices, offset, effectColor, useGraphicAlpha);
        }
    }

    [RequireComponent(typeof(RectTransform))]
    public class Mask : UIBehaviour, ICanvasRaycastFilter
    {
        public bool showMaskGraphic { get; set; } = true;
        public RectTransform rectTransform { get { return transform as RectTransform; } }
        public Graphic graphic { get { return GetComponent<Graphic>(); } }
        public virtual bool IsRaycastLocationValid(Vector2 sp, Camera eventCamera)
        {
            if (!isActiveAndEnabled) return true;
            return RectTransformUtility.RectangleContainsScreenPoint(rectTransform, sp, eventCamera);
        }
    }

    [RequireComponent(typeof(RectTransform))]
    public class RectMask2D : UIBehaviour, ICanvasRaycastFilter
    {
        public RectTransform rectTransform { get { return transform as RectTransform; } }
        public virtual bool IsRaycastLocationValid(Vector2 sp, Camera eventCamera)
        {
            if (!isActiveAndEnabled) return true;
            return RectTransformUtility.RectangleContainsScreenPoint(rectTransform, sp, eventCamera);
        }
    }
}
