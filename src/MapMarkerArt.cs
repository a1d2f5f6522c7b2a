/*
 * Builds one atlas texture of marker symbols on first use and places map markers so that they
 * don't overlap. EnsureAtlas draws each tile from signed-distance functions, where a positive
 * value means inside, Max joins shapes, Min intersects them and Min with a negated shape cuts it
 * out. The sprites are cached in a static array that every accessor fills on demand. Decorate
 * stacks rim and symbol images onto a plate image, and Badge.SetStyle re-tints a badge that
 * already exists. MapMarkerLayout.Place is called once per marker and records taken rectangles in
 * a list the caller owns, so earlier markers keep their spots.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace SeltaVik
{
    /// <summary>
    /// Shared map marker art. Every marker style reads the same atlas of
    /// signed-distance symbols, drawn onto a common plate and rim.
    /// </summary>
    public static class MapMarkerArt
    {
        /// <summary>
        /// Enum values double as atlas tile indices. Tiles 18 and 19 hold the plate and rim, which
        /// is why Optional is pinned to 20.
        /// </summary>
        public enum Kind
        {
            Equipment, Supplies, Clinic, Storage, Style, Range, Simulator, Transit, Exit, Endgame, Intel,
            Lounge, Team, Player, Objective, Service, Enemy, Boss, Optional = 20
        }
        /// <summary>
        /// With 21 tiles in 5 columns the atlas has (21+4)/5 = 5 rows, so it is 320 by 320 pixels
        /// and its last row holds only tile 20.
        /// </summary>
        const int TileSize = 64, Columns = 5, Tiles = 21;
        static Sprite[] sprites;
        /// <summary>
        /// Reading this builds the atlas if needed; all sprites share one texture, so tile 0 is
        /// enough to reach it.
        /// </summary>
        internal static UnityEngine.Texture2D AtlasTexture { get { EnsureAtlas(); return sprites[0].texture; } }
        public sealed class Badge
        {
            public Image plate, rim, symbol;

            /// <summary>
            /// Uses the same rim alpha of 0.7 as Decorate and leaves the plate untouched.
            /// </summary>
            public void SetStyle(MapData.Style style)
            {
                rim.color = V.A(style.color, 0.7f);
                symbol.sprite = MapMarkerArt.Icon(style.symbol); symbol.color = style.color;
            }
        }
        public static Sprite Icon(Kind kind) { EnsureAtlas(); return sprites[(int)kind]; }
        public static Sprite Plate { get { EnsureAtlas(); return sprites[18]; } }
        public static Sprite Rim { get { EnsureAtlas(); return sprites[19]; } }
        /// <summary>
        /// Replaces the plate's sprite. The rim fills the plate, and the symbol is anchored 8% in
        /// from each side with zero offsets, so both scale with the plate. The returned Badge keeps
        /// the references that SetStyle needs.
        /// </summary>
        public static Badge Decorate(Image plate, MapData.Style style)
        {
            plate.sprite = Plate;
            var badge = new Badge { plate = plate };
            badge.rim = UI.Image(plate.transform, Rim, V.A(style.color, 0.7f), "MapBadgeRim", false);
            UI.Fill(badge.rim.rectTransform, 0f);
            badge.symbol = UI.Image(plate.transform, Icon(style.symbol), style.color, "MapSymbol", false);
            badge.symbol.rectTransform.anchorMin = Vector2.one * 0.08f; badge.symbol.rectTransform.anchorMax = Vector2.one * 0.92f;
            badge.symbol.rectTransform.offsetMin = badge.symbol.rectTransform.offsetMax = Vector2.zero;
            return badge;
        }
        /// <summary>
        /// Matches exact strings only; any other glyph, including null, falls to default and yields
        /// Service.
        /// </summary>
        public static Kind FromGlyph(string glyph)
        {
            switch (glyph)
            {
                case "W": return Kind.Equipment;
                case "S": return Kind.Supplies;
                case "+": return Kind.Clinic;
                case "V": return Kind.Storage;
                case "C": return Kind.Style;
                case "R": return Kind.Range;
                case "B": return Kind.Simulator;
                case "T": return Kind.Transit;
                case "E": return Kind.Exit;
                case "G": return Kind.Endgame;
                case "I": return Kind.Intel;
                case "L": return Kind.Lounge;
                case "H": return Kind.Team;
                case "P": return Kind.Player;
                case "!": return Kind.Objective;
                case "o": return Kind.Optional; case "enemy": return Kind.Enemy; case "boss": return Kind.Boss;
                default: return Kind.Service;
            }
        }
        static void EnsureAtlas()
        {
            // Rebuilds when nothing is cached yet or when Unity's object test reports the first
            // sprite as destroyed.
            if (sprites != null && sprites[0]) return;
            int width = Columns * TileSize, height = (Tiles + Columns - 1) / Columns * TileSize;
            var pixels = new Color32[width * height];
            for (int command = 0; command < Tiles; command++)
                for (int py = 0; py < TileSize; py++)
                    for (int px = 0; px < TileSize; px++)
                    {
                        // Maps pixel centres into [-1, 1], so px 0 gives -0.984 and px 63 gives
                        // 0.984.
                        Vector2 p = new Vector2((px + 0.5f) / TileSize * 2 - 1, (py + 0.5f) / TileSize * 2 - 1);
                        // Tile 19, the rim, is the full plate minus the plate inset by 0.11, a
                        // band about 3.5 pixels wide.
                        float distance = command < 18 || command == 20 ? Shape((Kind)command, p) :
                            command == 18 ? PlateShape(p, 0) : Min(PlateShape(p, 0), -PlateShape(p, 0.11f));
                        // One pixel spans 2/64 units, so distance * 32 is in pixels. The edge gets
                        // alpha 0.5, and half a pixel inside (distance 1/64) reaches 1, which
                        // gives a one-pixel soft edge.
                        float alpha = Mathf.Clamp01(0.5f + distance * TileSize / 2f);
                        // Only the plate bakes in a gradient, from 0.96 at the top-left corner to
                        // 0.64 at the bottom-right. Other tiles stay white so Image.color tints
                        // them fully.
                        float shade = command == 18 ? 0.8f + p.y * 0.12f - p.x * 0.04f : 1;
                        // Tile row is command / 5 and column is command % 5; tile 7, for example,
                        // starts at pixel (128, 64).
                        int atlasY = (command / Columns) * TileSize + py, atlasX = (command % Columns) * TileSize + px;
                        pixels[atlasY * width + atlasX] = new Color(shade, shade, shade, alpha);
                    }
            var texture = new Texture2D(width, height, TextureFormat.RGBA32, false) { name = "MapMarkerSymbols" };
            texture.filterMode = FilterMode.Bilinear; texture.wrapMode = TextureWrapMode.Clamp; texture.hideFlags = HideFlags.HideAndDontSave;
            // Skips mipmaps and releases the CPU copy of the pixels, so the texture cannot be read
            // back afterwards.
            texture.SetPixels32(pixels); texture.Apply(false, true);
            sprites = new Sprite[Tiles];
            for (int i = 0; i < Tiles; i++)
            {
                // Uses the same tile layout as the pixel loop, with a centre pivot and 1 pixel per
                // unit, so each sprite is 64 units wide.
                sprites[i] = Sprite.Create(texture, new Rect((i % Columns) * TileSize, (i / Columns) * TileSize, TileSize, TileSize), Vector2.one * 0.5f, 1, 0, SpriteMeshType.FullRect);
                sprites[i].name = i < 18 || i == 20 ? "MapSymbol:" + ((Kind)i) : i == 18 ? "MapBadgePlate" : "MapBadgeRim"; sprites[i].hideFlags = HideFlags.HideAndDontSave;
            }
        }
        static float Min(float a, float b) { return Mathf.Min(a, b); }
        static float Min(float a, float b, float c) { return Min(a, Min(b, c)); }
        static float Min(float a, float b, float c, float d) { return Min(Min(a, b), Min(c, d)); }
        static float Max(float a, float b) { return Mathf.Max(a, b); }
        static float Max(float a, float b, float c) { return Max(a, Max(b, c)); }
        static float Max(float a, float b, float c, float d) { return Max(Max(a, b), Max(c, d)); }
        static float Max(float a, float b, float c, float d, float e, float f) { return Max(Max(a, b, c), Max(d, e, f)); }
        static float Max(float a, float b, float c, float d, float e, float f, float g) { return Max(Max(a, b, c, d), Max(e, f, g)); }
        /// <summary>
        /// Builds a square of half-size 0.94 - inset with cut corners where |x|+|y| exceeds 1.55.
        /// Multiplying by 0.7071 turns the diagonal term into a true distance, and inset * 1.42
        /// moves the diagonals in by the same inset as the sides.
        /// </summary>
        static float PlateShape(Vector2 p, float inset) { return Min(0.94f - inset - Mathf.Abs(p.x), 0.94f - inset - Mathf.Abs(p.y), (1.55f - inset * 1.42f - Mathf.Abs(p.x) - Mathf.Abs(p.y)) * 0.7071f); }
        /// <summary>
        /// Gives a box centred at (x, y) with half-extents w and h.
        /// </summary>
        static float Box(Vector2 p, float x, float y, float w, float h) { return Min(w - Mathf.Abs(p.x - x), h - Mathf.Abs(p.y - y)); }
        static float Disc(Vector2 p, float x, float y, float r) { return r - Vector2.Distance(p, new Vector2(x, y)); }
        /// <summary>
        /// Gives a band centred on the origin at radius r, with width as its half-thickness.
        /// </summary>
        static float Ring(Vector2 p, float r, float width) { return width - Mathf.Abs(p.magnitude - r); }
        /// <summary>
        /// Gives a capsule: width minus the distance from p to the nearest point of the segment,
        /// with the projection clamped to the segment's ends.
        /// </summary>
        static float Line(Vector2 p, float ax, float ay, float bx, float by, float width)
        {
            Vector2 a = new Vector2(ax, ay), b = new Vector2(bx - ax, by - ay);
            return width - (p - a - b * Mathf.Clamp01(Vector2.Dot(p - a, b) / b.sqrMagnitude)).magnitude;
        }
        /// <summary>
        /// Unsigned distance is the nearest edge distance, taken from Line with zero width and
        /// negated. The sign comes from an even-odd crossing test along +x, and the j/i pairing
        /// closes the last vertex back to the first.
        /// </summary>
        static float Polygon(Vector2 p, Vector2[] points)
        {
            bool inside = false; float distance = float.MaxValue;
            for (int i = 0, j = points.Length - 1; i < points.Length; j = i++)
            {
                Vector2 a = points[j], b = points[i];
                distance = Min(distance, -Line(p, a.x, a.y, b.x, b.y, 0));
                if ((a.y > p.y) != (b.y > p.y) && p.x < (b.x - a.x) * (p.y - a.y) / (b.y - a.y) + a.x) inside = !inside;
            }
            return inside ? distance : -distance;
        }
        /// <summary>
        /// Each case combines primitives; Service and any unlisted kind use default, a smaller
        /// plate with a hole of radius 0.31.
        /// </summary>
        static float Shape(Kind kind, Vector2 p)
        {
            switch (kind)
            {
                case Kind.Equipment: return Max(Polygon(p, sword), Line(p, -.42f, -.55f, -.13f, -.23f, .11f), Line(p, -.44f, -.07f, .03f, -.45f, .1f));
                case Kind.Supplies: return Min(Max(Polygon(p, bottle), Box(p, 0, .55f, .18f, .14f), Box(p, 0, .70f, .27f, .09f)), -Box(p, 0, -.23f, .26f, .075f));
                case Kind.Clinic: return Max(Box(p, 0, 0, .18f, .66f), Box(p, 0, 0, .66f, .18f));
                case Kind.Storage: return Max(Min(Max(Box(p, 0, -0.23f, .64f, .38f), Polygon(p, chestLid)), -Box(p, 0, 0.14f, .70f, .065f)), Box(p, 0, .08f, .12f, .18f));
                case Kind.Style: return Min(Polygon(p, mask), -Line(p, -.48f, .11f, -.22f, .05f, .09f), -Line(p,  .22f, .05f,  .48f, .11f, .09f), -Line(p, -.16f, -.42f, .16f, -.42f, .055f));
                case Kind.Range: return Max(Ring(p, .64f, .090f), Ring(p, .30f, .085f), Disc(p, 0, 0, .10f), Line(p, -.80f, 0, -.61f, 0, .055f), Line(p, .61f, 0, .80f, 0, .055f), Line(p, 0, -.80f, 0, -.61f, .055f), Line(p, 0, .61f, 0, .80f, .055f));
                case Kind.Simulator:
                    // Forms a square frame between half-sizes 0.46 and 0.22, crossed by bars at
                    // offsets -0.29, 0 and 0.29, with the central 0.18 square cleared afterwards.
                    float frame = Min(Box(p, 0, 0, .46f, .46f), -Box(p, 0, 0, .22f, .22f));
                    for (int i = -1; i <= 1; i++) frame = Max(frame, Box(p, i * .29f, 0, .07f, .71f), Box(p, 0, i * .29f, .71f, .07f));
                    return Min(frame, -Box(p, 0, 0, .18f, .18f));
                case Kind.Transit: return Max(Line(p, -.65f, .29f, .59f, .29f, .10f), Line(p, .34f, .53f, .65f, .29f, .10f), Line(p, .34f, .05f, .65f, .29f, .10f), Line(p, -.59f, -.29f, .65f, -.29f, .10f), Line(p, -.65f, -.29f, -.34f, -.05f, .10f), Line(p, -.65f, -.29f, -.34f, -.53f, .10f));
                case Kind.Exit: return Max(Box(p, -.47f, 0, .10f, .69f), Box(p, -.16f, .59f, .40f, .10f), Box(p, -.16f, -.59f, .40f, .10f), Box(p, .14f, .35f, .10f, .24f), Line(p, -.14f, 0, .72f, 0, .09f), Line(p, .48f, .24f, .75f, 0, .09f), Line(p, .48f, -.24f, .75f, 0, .09f));
                // Keeps the ring only where |x| > 0.49, which leaves two side arcs next to the
                // polygon.
                case Kind.Endgame: return Max(Polygon(p, rift), Min(Ring(p, .76f, .065f), Mathf.Abs(p.x) - .49f));
                case Kind.Intel: return Min(Max(Polygon(p, bookLeft), Polygon(p, bookRight), Box(p, 0, -.10f, .055f, .57f)), -Line(p, -.5f, .16f, -.28f, .12f, .05f), -Line(p, .28f, .12f, .5f, .16f, .05f));
                case Kind.Lounge: return Max(Polygon(p, cup), Min(Disc(p, .34f, -.02f, .33f), -Disc(p, .36f, -.02f, .16f)), Line(p, -.52f, -.72f, .34f, -.72f, .065f), Line(p, -.24f, .48f, -.13f, .72f, .065f));
                case Kind.Team: return Max(Disc(p, -.30f, .37f, .23f), Disc(p, .34f, .48f, .18f), Box(p, -.30f, -.36f, .28f, .29f), Disc(p, -.30f, -.16f, .28f), Box(p, .34f, -.20f, .23f, .24f), Disc(p, .34f, -.01f, .23f));
                case Kind.Player: return Polygon(p, arrow);
                case Kind.Objective: return .78f - Mathf.Abs(p.x) - Mathf.Abs(p.y);
                case Kind.Optional: return Ring(p, .64f, .095f);
                case Kind.Enemy: return Polygon(p, hostile);
                case Kind.Boss: return Min(Polygon(p, skull), -Disc(p, -.25f, .02f, .14f), -Disc(p, .25f, .02f, .14f), -Box(p, 0, -.5f, .04f, .20f));
                default: return Min(PlateShape(p, .15f), -Disc(p, 0, 0, .31f));
            }
        }
        /// <summary>
        /// Vertex lists share the tile's [-1, 1] space with y up, as consumed by Polygon.
        /// </summary>
        static readonly Vector2[] sword = { new Vector2(-.24f,-.09f), new Vector2(.34f,.66f), new Vector2(.62f,.73f), new Vector2(.59f,.45f), new Vector2(-.08f,-.25f) };
        static readonly Vector2[] bottle = { new Vector2(-.18f,.43f), new Vector2(.18f,.43f), new Vector2(.18f,.22f), new Vector2(.47f,-.12f), new Vector2(.43f,-.50f), new Vector2(.28f,-.66f), new Vector2(-.28f,-.66f), new Vector2(-.43f,-.50f), new Vector2(-.47f,-.12f), new Vector2(-.18f,.22f) };
        static readonly Vector2[] chestLid = { new Vector2(-.64f,.17f), new Vector2(-.51f,.50f), new Vector2(-.27f,.61f), new Vector2(.27f,.61f), new Vector2(.51f,.50f), new Vector2(.64f,.17f) };
        static readonly Vector2[] mask = { new Vector2(-.73f,.51f), new Vector2(-.15f,.42f), new Vector2(0,.33f), new Vector2(.15f,.42f), new Vector2(.73f,.51f), new Vector2(.58f,-.24f), new Vector2(.25f,-.56f), new Vector2(0,-.70f), new Vector2(-.25f,-.56f), new Vector2(-.58f,-.24f) };
        static readonly Vector2[] arrow = { new Vector2(.77f,0), new Vector2(-.57f,.58f), new Vector2(-.24f,0), new Vector2(-.57f,-.58f) };
        static readonly Vector2[] rift = { new Vector2(-.18f,-.74f), new Vector2(-.42f,-.19f), new Vector2(-.18f,.10f), new Vector2(-.37f,.44f), new Vector2(.14f,.76f), new Vector2(.38f,.23f), new Vector2(.16f,-.06f), new Vector2(.34f,-.43f) };
        static readonly Vector2[] bookLeft = { new Vector2(-.69f,.53f), new Vector2(-.10f,.43f), new Vector2(-.10f,-.60f), new Vector2(-.69f,-.45f) };
        static readonly Vector2[] bookRight = { new Vector2(.69f,.53f), new Vector2(.10f,.43f), new Vector2(.10f,-.60f), new Vector2(.69f,-.45f) };
        static readonly Vector2[] cup = { new Vector2(-.60f,.28f), new Vector2(.32f,.28f), new Vector2(.25f,-.44f), new Vector2(.06f,-.58f), new Vector2(-.32f,-.58f), new Vector2(-.52f,-.43f) };
        static readonly Vector2[] hostile = { new Vector2(0,.76f), new Vector2(.72f,-.13f), new Vector2(.23f,-.02f), new Vector2(0,-.72f), new Vector2(-.23f,-.02f), new Vector2(-.72f,-.13f) };
        static readonly Vector2[] skull = { new Vector2(-.48f,.43f), new Vector2(-.66f,.75f), new Vector2(-.76f,.32f), new Vector2(-.48f,-.29f), new Vector2(-.23f,-.38f), new Vector2(-.20f,-.68f), new Vector2(.20f,-.68f), new Vector2(.23f,-.38f), new Vector2(.48f,-.29f), new Vector2(.76f,.32f), new Vector2(.66f,.75f), new Vector2(.48f,.43f), new Vector2(0,.60f) };
    }
    public static class MapMarkerLayout
    {
        /// <summary>
        /// Makes a square padded by half the gap on each side; halfSize 10 and gap 4 give a box 24
        /// wide, so neighbours one step apart just touch.
        /// </summary>
        public static Rect Bounds(Vector2 center, float halfSize, float gap = 0) { return new Rect(center - Vector2.one * (halfSize + gap * .5f), Vector2.one * (halfSize * 2 + gap)); }
        /// <summary>
        /// Rect.Overlaps uses strict comparisons, so boxes that only share an edge still count as
        /// free.
        /// </summary>
        static bool Free(Vector2 candidate, float halfSize, float gap, List<Rect> used)
        {
            Rect box = Bounds(candidate, halfSize, gap);
            foreach (Rect other in used) if (other.Overlaps(box)) return false;
            return true;
        }
        /// <summary>
        /// Tries the desired point first, then the nearest free lattice cell. On success the padded
        /// box is appended to used; on failure used is left unchanged.
        /// </summary>
        public static bool Place(Vector2 desired, Rect area, float halfSize, float gap, List<Rect> used, out Vector2 position, float circleRadius = 0, bool latticeOnly = false)
        {
            float inset = halfSize + gap * .5f;
            // Holds the allowed centres, so each padded box stays inside area. The size clamps to
            // zero when area is too small, leaving a single row or column.
            var inner = new Rect(area.xMin + inset, area.yMin + inset, Mathf.Max(0, area.width - 2 * inset), Mathf.Max(0, area.height - 2 * inset));
            // The 0.01 slack on the max side absorbs float drift from the lattice steps. The
            // circle, centred at the origin, must contain the box corner farthest from it; inset
            // 12 at (30, 40) needs a radius of at least about 66.8.
            Func<Vector2, bool> inside = at => at.x >= inner.xMin && at.x <= inner.xMax + .01f && at.y >= inner.yMin && at.y <= inner.yMax + .01f && (circleRadius <= 0 || new Vector2(Mathf.Abs(at.x) + inset, Mathf.Abs(at.y) + inset).sqrMagnitude <= circleRadius * circleRadius);
            position = new Vector2(Mathf.Clamp(desired.x, inner.xMin, inner.xMax), Mathf.Clamp(desired.y, inner.yMin, inner.yMax));
            // Pulls the point toward the origin so the corner fits; radius 60 with inset 12 clamps
            // it to length 42.96.
            if (circleRadius > 0 && !inside(position)) position = Vector2.ClampMagnitude(position, Mathf.Max(0, circleRadius - inset * 1.42f));
            // latticeOnly skips this direct attempt even when the spot is free.
            if (!latticeOnly && inside(position) && Free(position, halfSize, gap, used)) { used.Add(Bounds(position, halfSize, gap)); return true; }
            float step = halfSize * 2 + gap;
            bool found = false; float distance = float.MaxValue;
            // With area 0..100, halfSize 10 and gap 4, inner spans 12..88 and step is 24, so the
            // candidates are 12, 36, 60 and 84 on each axis.
            for (float y = inner.yMin; y <= inner.yMax + .01f; y += step)
                for (float x = inner.xMin; x <= inner.xMax + .01f; x += step)
                {
                    var candidate = new Vector2(x, y);
                    if (!inside(candidate) || !Free(candidate, halfSize, gap, used)) continue;
                    // Distance is measured to the unclamped desired point. Strict < keeps the
                    // first candidate on a tie, which is the lowest row and then the lowest
                    // column.
                    float d = (candidate - desired).sqrMagnitude;
                    if (d < distance) { found = true; distance = d; position = candidate; }
                }
            // When nothing is found, position still holds the clamped point from above, which may
            // be occupied.
            if (found) used.Add(Bounds(position, halfSize, gap));
            return found;
        }
    }
}
