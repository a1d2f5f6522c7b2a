/*
 * Draws a shield-shaped badge procedurally into two cached sprites: a solid body layer and a white
 * glow layer. Polygons and rings are rasterised with 4x4 supersampling and composited with
 * straight alpha. The file also builds the UI mesh for an equipment slot cell from atlas sprites:
 * tinted interior fills, four corner quads, tiled edge rails and, for an empty slot, a line
 * silhouette chosen by slot name. It holds the desktop and mobile slot layouts that use those slot
 * names as well. Badge shapes are written in an 80x84 design grid, and a cell draws nothing until
 * Configure has supplied its atlas and interior sprite.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.UI;

namespace SeltaVik
{
    public static class OverclockBadgeArt
    {
        /// <summary>
        /// Every design coordinate and radius passed to Poly and Ring is multiplied by this factor,
        /// so the 80x84 grid becomes a 240x252 pixel texture.
        /// </summary>
        private const int Scale = 3;
        private static readonly Color Edge = V.Hex("657078");
        private static readonly Color Metal = V.Hex("252b31");
        private static readonly Color Dark = V.Hex("090c10");
        private static readonly Color Tab = V.Hex("414950");
        private static Sprite body;
        private static Sprite glow;

        /// <summary>
        /// Either getter triggers Build, so the first access builds both sprites and later accesses
        /// return the cached ones.
        /// </summary>
        public static Sprite Body { get { Build(); return body; } }
        public static Sprite Glow { get { Build(); return glow; } }

        private static void Build()
        {
            // The body sprite serves as the already-built flag, and glow is assigned in the same
            // call right after it.
            if (body != null) return;
            const int w = 80 * Scale, h = 84 * Scale;
            var b = new Color[w * h];
            var g = new Color[w * h];
            // Shapes are composited in the order drawn, so an Edge polygon followed by a slightly
            // inset Metal or Dark polygon leaves only a thin outline of the first colour showing.
            // Solid shapes go into b, and white highlights go into g.
            Poly(b, w, h, Edge, (4,12), (18,2), (62,2), (76,12), (75,64), (40,84), (5,64));
            Poly(b, w, h, Metal, (7,14), (20,5), (60,5), (73,14), (71,62), (40,79), (9,62));
            Poly(b, w, h, Tab, (0,25), (16,20), (16,33), (3,37));
            Poly(b, w, h, Tab, (80,25), (64,20), (64,33), (77,37));
            Disc(b, w, h, 40, 24, 20, Dark);
            Ring(b, w, h, 40, 24, 19, 21, Edge);
            // Each of the eight arcs spans 29.8 degrees, starting 3.4 degrees past a multiple of
            // 45, which leaves gaps of 15.2 degrees. For example, i = 1 covers 48.4 to 78.2.
            for (int i = 0; i < 8; i++)
            {
                float a = i * 45f;
                Ring(g, w, h, 40, 24, 15, 17, Color.white, a + 3.4f, a + 33.2f);
            }
            Poly(g, w, h, Color.white, (48,7), (27,25), (39,25), (30,40), (55,19), (43,19));
            Poly(b, w, h, Edge, (2,35), (78,35), (73,48), (7,48));
            Poly(b, w, h, Dark, (5,37), (75,37), (70,46), (10,46));
            Poly(b, w, h, Edge, (15,49), (65,49), (71,55), (71,69), (62,75), (18,75), (9,69), (9,55));
            Poly(b, w, h, Dark, (17,51), (63,51), (68,56), (68,68), (61,72), (19,72), (12,68), (12,56));
            // Mirrors three slanted stripes about x = 40. For side = -1 and i = 0 the corners are
            // (10,38), (9,38), (11,43) and (12,43). For side = 1 they are (70,38), (71,38),
            // (69,43) and (68,43), and each further i shifts the stripe 2 units outward.
            foreach (int side in new[] { -1, 1 })
                for (int i = 0; i < 3; i++)
                    Poly(g, w, h, Color.white, (40 + side * (30 + i * 2), 38), (40 + side * (30 + i * 2) + side, 38), (40 + side * (28 + i * 2) + side, 43), (40 + side * (28 + i * 2), 43));
            // The half-unit x values give a strip one design unit (3 pixels) wide at 80% opacity.
            Poly(g, w, h, new Color(1, 1, 1, 0.8f), (8.5f,14), (9.5f,14), (9.5f,32), (8.5f,32));
            Poly(g, w, h, new Color(1, 1, 1, 0.8f), (70.5f,14), (71.5f,14), (71.5f,32), (70.5f,32));
            Poly(g, w, h, Color.white, (37,77), (43,77), (40,81));
            body = Make(b, w, h, "OverclockBody");
            glow = Make(g, w, h, "OverclockGlow");
        }

        /// <summary>
        /// Build indexes rows with y = 0 at the top, while Texture2D.SetPixels treats row 0 as the
        /// bottom. Rows are therefore copied in reverse so the shield point at y = 84 ends up at
        /// the bottom of the sprite.
        /// </summary>
        private static Sprite Make(Color[] px, int w, int h, string name)
        {
            var t = new Texture2D(w, h, TextureFormat.RGBA32, false) { name = name };
            t.wrapMode = TextureWrapMode.Clamp; t.filterMode = FilterMode.Bilinear;
            var flipped = new Color[px.Length];
            for (int y = 0; y < h; y++)
                Array.Copy(px, y * w, flipped, (h - 1 - y) * w, w);
            t.SetPixels(flipped);
            // Uploads without generating mipmaps and marks the texture no longer readable, which
            // releases the CPU-side pixel copy.
            t.Apply(false, true);
            return Sprite.Create(t, new Rect(0, 0, w, h), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect);
        }

        /// <summary>
        /// Scales the points, scans their bounding box padded by one pixel and clamped to the
        /// texture, and counts which of 16 subsamples per pixel fall inside the polygon. The
        /// fraction covered, hit/16, becomes the blend coverage, so edge pixels are antialiased.
        /// </summary>
        private static void Poly(Color[] px, int w, int h, Color color, params (float x, float y)[] points)
        {
            var scaled = new List<Vector2>();
            foreach (var p in points) scaled.Add(new Vector2(p.x * Scale, p.y * Scale));
            float minX = float.MaxValue, minY = float.MaxValue, maxX = float.MinValue, maxY = float.MinValue;
            foreach (var p in scaled) { minX = Mathf.Min(minX, p.x); minY = Mathf.Min(minY, p.y); maxX = Mathf.Max(maxX, p.x); maxY = Mathf.Max(maxY, p.y); }
            for (int y = Mathf.Max(0, (int)minY - 1); y <= Mathf.Min(h - 1, (int)maxY + 1); y++)
                for (int x = Mathf.Max(0, (int)minX - 1); x <= Mathf.Min(w - 1, (int)maxX + 1); x++)
                {
                    int hit = 0;
                    for (int sy = 0; sy < 4; sy++) for (int sx = 0; sx < 4; sx++)
                            if (Inside(new Vector2(x + (sx + .5f) / 4f, y + (sy + .5f) / 4f), scaled)) hit++;
                    if (hit > 0) Blend(px, x + y * w, color, hit / 16f);
                }
        }

        private static void Disc(Color[] px, int w, int h, float cx, float cy, float r, Color color)
            => Ring(px, w, h, cx, cy, 0, r, color, 0, 360);

        /// <summary>
        /// Fills the annulus between the inner and outer radii, optionally limited to an angular
        /// range. Disc passes inner = 0 and a full 360 degrees to get a filled circle. Coverage is
        /// counted over 4x4 subsamples exactly as in Poly.
        /// </summary>
        private static void Ring(Color[] px, int w, int h, float cx, float cy, float inner, float outer, Color color, float fromDeg = 0, float toDeg = 360)
        {
            cx *= Scale; cy *= Scale; inner *= Scale; outer *= Scale;
            for (int y = Mathf.Max(0, (int)(cy - outer) - 1); y <= Mathf.Min(h - 1, (int)(cy + outer) + 1); y++)
                for (int x = Mathf.Max(0, (int)(cx - outer) - 1); x <= Mathf.Min(w - 1, (int)(cx + outer) + 1); x++)
                {
                    int hit = 0;
                    for (int sy = 0; sy < 4; sy++) for (int sx = 0; sx < 4; sx++)
                        {
                            float dx = x + (sx + .5f) / 4f - cx, dy = y + (sy + .5f) / 4f - cy;
                            float d = Mathf.Sqrt(dx * dx + dy * dy);
                            // A sample on exactly the inner or outer radius still counts, so the
                            // bounds are inclusive.
                            if (d < inner || d > outer) continue;
                            float a = Mathf.Repeat(Mathf.Atan2(dy, dx) * Mathf.Rad2Deg, 360f);
                            // The range check runs only when the span is under 360 degrees. A
                            // sample is kept when its angle, or that angle plus 360, lies within
                            // the start angle (fromDeg wrapped into 0 to 360) plus the span. The
                            // second form handles arcs crossing 0 degrees: for 350 to 380, an
                            // angle of 10 fails the first test but 370 passes the second.
                            if (toDeg - fromDeg < 360 && !(a >= Mathf.Repeat(fromDeg, 360) && a <= Mathf.Repeat(fromDeg, 360) + (toDeg - fromDeg) || a + 360f >= Mathf.Repeat(fromDeg, 360) && a + 360f <= Mathf.Repeat(fromDeg, 360) + (toDeg - fromDeg))) continue;
                            hit++;
                        }
                    if (hit > 0) Blend(px, x + y * w, color, hit / 16f);
                }
        }

        /// <summary>
        /// Composites color over the existing pixel with straight (non-premultiplied) alpha, after
        /// scaling the source alpha by coverage. White at alpha 0.5 over opaque black gives alpha 1
        /// and rgb 0.5. A fully transparent destination simply takes the source colour.
        /// </summary>
        private static void Blend(Color[] px, int i, Color color, float coverage)
        {
            float a = color.a * coverage;
            var d = px[i];
            float alpha = a + d.a * (1 - a);
            // Returns early when both alphas are zero, which also keeps the colour division below
            // from dividing by zero.
            if (alpha <= 0) return;
            Vector3 rgb = (new Vector3(color.r, color.g, color.b) * a + new Vector3(d.r, d.g, d.b) * d.a * (1 - a)) / alpha;
            px[i] = new Color(rgb.x, rgb.y, rgb.z, alpha);
        }

        /// <summary>
        /// Uses the even-odd rule: it casts a ray from p toward +x and toggles for each edge
        /// crossed. Only edges whose endpoints straddle p.y are tested, so a horizontal edge never
        /// reaches the division.
        /// </summary>
        private static bool Inside(Vector2 p, List<Vector2> poly)
        {
            bool inside = false;
            for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
                if ((poly[i].y > p.y) != (poly[j].y > p.y)
                    && p.x < (poly[j].x - poly[i].x) * (p.y - poly[i].y) / (poly[j].y - poly[i].y) + poly[i].x)
                    inside = !inside;
            return inside;
        }
    }

    /// <summary>
    /// Draws a framed slot cell entirely from sprites sharing one atlas. Overriding mainTexture
    /// makes the renderer bind that atlas, so every UV computed here refers to it.
    /// </summary>
    public sealed class PremiumCell003 : MaskableGraphic
    {
        private Texture2D atlas;
        private Sprite centre, tl, tr, bl, br, top, bottom, left, right;
        private Color ink, edge;
        private string category;
        private bool empty;

        public override Texture mainTexture => atlas != null ? (Texture)atlas : base.mainTexture;

        /// <summary>
        /// Expects at least four corners in the order top-left, top-right, bottom-left,
        /// bottom-right, and at least four rails in the order top, bottom, left, right. A null item
        /// marks the cell empty, which enables the silhouette.
        /// </summary>
        public void Configure(Texture2D texture, Sprite interior, Sprite[] corners, Sprite[] rails, HeroUiTheme001 theme, Item item, string slot)
        {
            atlas = texture; centre = interior;
            tl = corners[0]; tr = corners[1]; bl = corners[2]; br = corners[3];
            top = rails[0]; bottom = rails[1]; left = rails[2]; right = rails[3];
            ink = theme.Ink; edge = theme.Edge; category = slot; empty = item == null;
            // SetAllDirty makes the UI system rebuild the mesh with the new sprites.
            raycastTarget = false; color = Color.white; SetAllDirty();
        }

        protected override void OnPopulateMesh(VertexHelper mesh)
        {
            mesh.Clear();
            if (atlas == null || centre == null) return;
            Rect r = GetPixelAdjustedRect();
            if (r.width <= 0 || r.height <= 0) return;
            // Corner size is a quarter of the shorter side, capped at 20, and rail thickness is
            // 8.5% of it, capped at 5. For a 70x70 cell that gives corner 17.5 and rail 5; for
            // 44x44 it gives 11 and 3.74.
            float minSide = Mathf.Min(r.width, r.height), corner = Mathf.Min(minSide * .25f, 20f), rail = Mathf.Min(minSide * .085f, 5f);
            // Two interior layers are drawn: one inset by 1 pixel, then one inset by the rail
            // thickness and tinted from the theme ink.
            Quad(mesh, new Rect(r.xMin + 1f, r.yMin + 1f, r.width - 2f, r.height - 2f), centre, V.A(Color.white, .78f));
            Quad(mesh, new Rect(r.xMin + rail, r.yMin + rail, r.width - 2f * rail, r.height - 2f * rail), centre, V.A(ink, .68f));
            Quad(mesh, new Rect(r.xMin, r.yMax - corner, corner, corner), tl, Color.white);
            Quad(mesh, new Rect(r.xMax - corner, r.yMax - corner, corner, corner), tr, Color.white);
            Quad(mesh, new Rect(r.xMin, r.yMin, corner, corner), bl, Color.white);
            Quad(mesh, new Rect(r.xMax - corner, r.yMin, corner, corner), br, Color.white);
            // Because corner is at most a quarter of the shorter side, each rail keeps at least
            // half of its side's length between the corners.
            Rail(mesh, new Rect(r.xMin + corner, r.yMax - rail, r.width - corner * 2f, rail), top, true);
            Rail(mesh, new Rect(r.xMin + corner, r.yMin, r.width - corner * 2f, rail), bottom, true);
            Rail(mesh, new Rect(r.xMin, r.yMin + corner, rail, r.height - corner * 2f), left, false);
            Rail(mesh, new Rect(r.xMax - rail, r.yMin + corner, rail, r.height - corner * 2f), right, false);
            if (empty && !string.IsNullOrEmpty(category))
                Silhouette(mesh, r);
        }

        /// <summary>
        /// Converts the sprite's pixel rect to atlas UVs. A uvFraction below 1 shortens the UV
        /// range along one axis so a partial tile is cropped rather than squashed. Vertices go
        /// bottom-left, top-left, top-right, bottom-right and form two triangles.
        /// </summary>
        private void Quad(VertexHelper mesh, Rect rect, Sprite sprite, Color tint, float uvFraction = 1f, bool uvHorizontal = true)
        {
            if (rect.width <= 0 || rect.height <= 0) return;
            Rect uv = sprite.rect;
            float w = atlas.width, h = atlas.height;
            Vector2 min = new Vector2(uv.xMin / w, uv.yMin / h), max = new Vector2(uv.xMax / w, uv.yMax / h);
            if (uvFraction < 1f)
            {
                if (uvHorizontal) max.x = Mathf.Lerp(min.x, max.x, uvFraction);
                else max.y = Mathf.Lerp(min.y, max.y, uvFraction);
            }
            int v = mesh.currentVertCount;
            mesh.AddVert(new Vector3(rect.xMin, rect.yMin), tint, min);
            mesh.AddVert(new Vector3(rect.xMin, rect.yMax), tint, new Vector2(min.x, max.y));
            mesh.AddVert(new Vector3(rect.xMax, rect.yMax), tint, max);
            mesh.AddVert(new Vector3(rect.xMax, rect.yMin), tint, new Vector2(max.x, min.y));
            mesh.AddTriangle(v, v + 1, v + 2); mesh.AddTriangle(v, v + 2, v + 3);
        }

        /// <summary>
        /// The tile length keeps the sprite's aspect ratio at the rail's thickness. For a
        /// horizontal rail 5 high, an 8x4 sprite gives 10-unit tiles, so a 35-unit rail draws tiles
        /// of 10, 10, 10 and 5, the last with uvFraction 0.5.
        /// </summary>
        private void Rail(VertexHelper mesh, Rect r, Sprite sprite, bool horizontal)
        {
            if (r.width <= 0 || r.height <= 0) return;
            float length = horizontal ? r.width : r.height;
            float tile = horizontal ? r.height * sprite.rect.width / sprite.rect.height : r.width * sprite.rect.height / sprite.rect.width;
            for (float offset = 0; offset < length; offset += tile)
            {
                float size = Mathf.Min(tile, length - offset);
                Rect child = horizontal ? new Rect(r.x + offset, r.y, size, r.height) : new Rect(r.x, r.y + offset, r.width, size);
                Quad(mesh, child, sprite, V.A(Color.white, .86f), size / tile, horizontal);
            }
        }

        /// <summary>
        /// Points are in cell-relative units: they are scaled by 54% of the shorter side around a
        /// centre raised 2.5% of the height. The line is a quad offset along the normal by at least
        /// 0.65, or 1.2% of the shorter side, on each side. Every vertex samples the centre of the
        /// interior sprite, so the stroke colour comes from the edge tint. In a 70x70 cell the
        /// scale is 37.8 and the offset 0.84.
        /// </summary>
        private void Segment(VertexHelper mesh, Rect r, Vector2 a, Vector2 b)
        {
            float size = Mathf.Min(r.width, r.height) * .54f; Vector2 z = r.center + new Vector2(0, r.height * .025f);
            a = z + a * size; b = z + b * size;
            Vector2 normal = new Vector2(-(b - a).y, (b - a).x).normalized * Mathf.Max(.65f, Mathf.Min(r.width, r.height) * .012f);
            Vector2 uv = centre.rect.center / new Vector2(atlas.width, atlas.height);
            Color c = V.A(edge, .28f); int v = mesh.currentVertCount;
            mesh.AddVert(a - normal, c, uv); mesh.AddVert(a + normal, c, uv); mesh.AddVert(b + normal, c, uv); mesh.AddVert(b - normal, c, uv);
            mesh.AddTriangle(v, v + 1, v + 2); mesh.AddTriangle(v, v + 2, v + 3);
        }

        /// <summary>
        /// Joins consecutive points with segments; closed outlines repeat their first point at the
        /// end.
        /// </summary>
        private void Path(VertexHelper mesh, Rect r, params Vector2[] points)
        {
            for (int i = 1; i < points.Length; i++) Segment(mesh, r, points[i - 1], points[i]);
        }

        private static Vector2 P(float x, float y) => new Vector2(x, y);
        private void Silhouette(VertexHelper mesh, Rect r)
        {
            // Any category not listed here draws nothing.
            switch (category)
            {
                case "head": Path(mesh, r, P(-.34f, -.30f), P(-.40f, .04f), P(-.25f, .38f), P(.25f, .38f), P(.40f, .04f), P(.34f, -.30f)); Path(mesh, r, P(-.30f, .04f), P(.30f, .04f)); Path(mesh, r, P(0, .03f), P(0, -.34f)); break;
                case "amulet": Path(mesh, r, P(-.36f, .38f), P(-.22f, .06f), P(0, -.12f), P(.22f, .06f), P(.36f, .38f)); Path(mesh, r, P(0, -.06f), P(-.17f, -.26f), P(0, -.45f), P(.17f, -.26f), P(0, -.06f)); break;
                case "weapon": Path(mesh, r, P(-.28f, -.38f), P(.22f, .33f), P(.36f, .46f), P(.37f, .25f), P(-.13f, -.46f)); Path(mesh, r, P(-.32f, -.16f), P(.02f, -.39f)); break;
                case "body": Path(mesh, r, P(-.17f, .40f), P(-.42f, .25f), P(-.31f, .03f), P(-.25f, -.36f), P(.25f, -.36f), P(.31f, .03f), P(.42f, .25f), P(.17f, .40f)); Path(mesh, r, P(-.17f, .40f), P(0, .22f), P(.17f, .40f)); Path(mesh, r, P(0, .18f), P(0, -.24f)); break;
                case "offhand": Path(mesh, r, P(0, .45f), P(-.39f, .25f), P(-.31f, -.15f), P(0, -.45f), P(.31f, -.15f), P(.39f, .25f), P(0, .45f)); Path(mesh, r, P(0, .25f), P(0, -.25f)); break;
                case "hands": Path(mesh, r, P(-.28f, -.38f), P(-.34f, .20f), P(-.17f, .35f), P(.07f, .30f), P(.22f, .10f), P(.39f, .03f), P(.29f, -.24f), P(.05f, -.38f), P(-.28f, -.38f)); break;
                case "belt": Path(mesh, r, P(-.48f, .13f), P(-.18f, .13f), P(-.18f, -.13f), P(-.48f, -.13f)); Path(mesh, r, P(-.18f, .23f), P(.18f, .23f), P(.18f, -.23f), P(-.18f, -.23f), P(-.18f, .23f)); Path(mesh, r, P(.18f, .13f), P(.48f, .13f), P(.48f, -.13f), P(.18f, -.13f)); break;
                case "feet": Path(mesh, r, P(-.22f, .40f), P(.17f, .40f), P(.14f, -.08f), P(.43f, -.24f), P(.40f, -.39f), P(-.29f, -.39f), P(-.29f, -.20f), P(-.22f, .40f)); break;
                case "ring": case "ring_left": case "ring_right":
                    Vector2 previous = P(.31f, 0);
                    // Sixteen chords of pi/8 each, starting from (.31, 0), close a circle of
                    // radius .31.
                    for (int i = 1; i <= 16; i++) { float a = i * Mathf.PI / 8f; Vector2 next = P(Mathf.Cos(a) * .31f, Mathf.Sin(a) * .31f); Segment(mesh, r, previous, next); previous = next; }
                    Path(mesh, r, P(-.12f, .30f), P(0, .45f), P(.12f, .30f)); break;
            }
        }

    }

    public static class PremiumEquipmentLayout001
    {
        /// <summary>
        /// Maps each of the ten slot names to a rect. The rings appear only as ring_left and
        /// ring_right.
        /// </summary>
        public static readonly Dictionary<string, Rect> DesktopSlots = new Dictionary<string, Rect>
        {
            ["head"] = new Rect(-170, 120, 70, 70), ["amulet"] = new Rect(100, 120, 70, 70),
            ["weapon"] = new Rect(-184, -24, 76, 122), ["offhand"] = new Rect(108, -24, 76, 122),
            ["hands"] = new Rect(-168, -136, 76, 72), ["feet"] = new Rect(92, -136, 76, 72),
            ["body"] = new Rect(-42, -173, 84, 92), ["belt"] = new Rect(-42, -230, 84, 44),
            ["ring_left"] = new Rect(-113, -212, 50, 50), ["ring_right"] = new Rect(63, -212, 50, 50),
        };
        /// <summary>
        /// Holds the same ten slots as the desktop table, each paired with a rect and a short
        /// label.
        /// </summary>
        public static readonly (string slot, Rect rect, string label)[] MobileSlots =
        {
            ("head", new Rect(100, 0, 44, 44), "HEAD"), ("amulet", new Rect(150, 0, 44, 44), "AMU"),
            ("weapon", new Rect(0, 48, 44, 88), "MAIN"), ("body", new Rect(100, 178, 44, 44), "BODY"),
            ("offhand", new Rect(200, 48, 44, 88), "OFF"), ("hands", new Rect(0, 146, 44, 44), "HND"),
            ("ring_left", new Rect(50, 0, 44, 44), "L"), ("belt", new Rect(50, 178, 44, 44), "BELT"),
            ("ring_right", new Rect(150, 178, 44, 44), "R"), ("feet", new Rect(200, 146, 44, 44), "FEET"),
        };
        /// <summary>
        /// The two ring slots get fixed labels. Any other name has underscores turned into spaces
        /// and is upper-cased, so "offhand" becomes "OFFHAND". slot must not be null, since Replace
        /// is called on it.
        /// </summary>
        public static string ShortLabel(string slot) => slot == "ring_left" ? "L RING" : slot == "ring_right" ? "R RING" : slot.Replace('_', ' ').ToUpperInvariant();
    }
}
