using System;
using System.Collections.Generic;
using UnityEngine;

namespace SeltaVik
{
    /// <summary>
    /// Sprites, materials and the body font. Plain shapes are drawn here once; painted art comes
    /// from Resources and is null when its file is absent. Everything is cached, so each member
    /// returns the same instance on every call.
    /// </summary>
    public static class Art
    {
        static Sprite square, softSquare, glow, disc, ring, pill, orb, hex, chevron;

        /// <summary>Solid white, for flat panels, bars and lines.</summary>
        public static Sprite Square => square != null ? square : square = Make("ArtSquare", 4, 4, (u, v, px) => 1f);
        /// <summary>White square whose edges fade over the outer eighth.</summary>
        public static Sprite SoftSquare => softSquare != null ? softSquare : softSquare = Make("ArtSoftSquare", 64, 64,
            (u, v, px) => Mathf.Clamp01((1f - Mathf.Abs(u)) * 4f) * Mathf.Clamp01((1f - Mathf.Abs(v)) * 4f));
        /// <summary>Soft radial light, 64×64 and readable (FinaleHazard samples its pixels).</summary>
        public static Sprite Glow => glow != null ? glow : glow = Make("ArtGlow", 64, 64, (u, v, px) =>
        {
            float r = u * u + v * v;
            return r >= 1f ? 0f : (1f - r) * (1f - r);
        });
        public static Sprite Disc => disc != null ? disc : disc = Make("ArtDisc", 64, 64,
            (u, v, px) => Edge(1f - Mathf.Sqrt(u * u + v * v), px));
        /// <summary>A thin circle whose line runs from 0.82 to 0.98 of the radius.</summary>
        public static Sprite Ring => ring != null ? ring : ring = Make("ArtRing", 64, 64,
            (u, v, px) => Edge(.08f - Mathf.Abs(Mathf.Sqrt(u * u + v * v) - .9f), px));
        /// <summary>A capsule twice as wide as it is tall.</summary>
        public static Sprite Pill => pill != null ? pill : pill = Make("ArtPill", 64, 32,
            (u, v, px) => Edge(1f - new Vector2(Mathf.Max(0f, Mathf.Abs(u) * 2f - 1f), v).magnitude, px));
        /// <summary>A disc shaded as a sphere lit from the upper left, to be tinted.</summary>
        public static Sprite Orb => orb != null ? orb : orb = Make("ArtOrb", 64, 64,
            (u, v, px) => Edge(1f - Mathf.Sqrt(u * u + v * v), px),
            (u, v) => .45f + .55f * Mathf.Clamp01(1f - new Vector2(u + .35f, v - .4f).magnitude * .8f));
        /// <summary>A flat-topped hexagon.</summary>
        public static Sprite Hex => hex != null ? hex : hex = Make("ArtHex", 64, 64,
            (u, v, px) => Edge(1f - Mathf.Max(Mathf.Abs(u) * .866f + Mathf.Abs(v) * .5f, Mathf.Abs(v)), px));
        /// <summary>A chevron pointing along +x, so a rotation by the travel angle aims it.</summary>
        public static Sprite Chevron => chevron != null ? chevron : chevron = Make("ArtChevron", 64, 64, (u, v, px) =>
        {
            float d = Mathf.Min(Segment(new Vector2(u, v), new Vector2(-.45f, .75f), new Vector2(.45f, 0f)),
                Segment(new Vector2(u, v), new Vector2(.45f, 0f), new Vector2(-.45f, -.75f)));
            return Edge(.2f - d, px);
        });

        // One pixel of anti-aliasing: d is the distance inside the shape in -1..1 units and px is
        // the size of one pixel in the same units.
        static float Edge(float d, float px) { return Mathf.Clamp01(.5f + d / px); }
        static float Segment(Vector2 p, Vector2 a, Vector2 b)
        {
            Vector2 ab = b - a;
            float t = Mathf.Clamp01(Vector2.Dot(p - a, ab) / ab.sqrMagnitude);
            return Vector2.Distance(p, a + ab * t);
        }

        /// <summary>
        /// Draws a white sprite of w×h pixels. u and v run from -1 to 1 across pixel centres, rows
        /// count from the bottom, and shade darkens the white where given. Centre pivot, one pixel
        /// per unit, readable.
        /// </summary>
        static Sprite Make(string name, int w, int h, Func<float, float, float, float> alpha, Func<float, float, float> shade = null)
        {
            var t = new Texture2D(w, h, TextureFormat.RGBA32, false) { name = name, wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
            var px = new Color32[w * h];
            float pixel = 2f / Mathf.Min(w, h);
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    float u = (x + .5f) / w * 2f - 1f, v = (y + .5f) / h * 2f - 1f;
                    float s = shade != null ? shade(u, v) : 1f;
                    px[y * w + x] = new Color(s, s, s, Mathf.Clamp01(alpha(u, v, pixel)));
                }
            t.SetPixels32(px);
            t.Apply(false, false);
            var sprite = Sprite.Create(t, new Rect(0, 0, w, h), new Vector2(.5f, .5f), 1f, 0, SpriteMeshType.FullRect);
            sprite.name = name;
            return sprite;
        }

        static readonly Dictionary<string, Sprite> plain = new Dictionary<string, Sprite>();
        static readonly Dictionary<string, Sprite> cells = new Dictionary<string, Sprite>();

        /// <summary>
        /// The whole texture at a Resources path as one centred sprite. Misses are cached too, so
        /// an absent file is looked up once.
        /// </summary>
        public static Sprite Plain(string path)
        {
            if (plain.TryGetValue(path, out Sprite cached)) return cached;
            var t = Resources.Load<Texture2D>(path);
            Sprite sprite = t != null ? Sprite.Create(t, new Rect(0, 0, t.width, t.height), new Vector2(.5f, .5f)) : null;
            plain[path] = sprite;
            return sprite;
        }

        /// <summary>
        /// Cell index of a sheet cut into columns × rows equal cells, counted left to right from
        /// the top row. Centre pivot, one pixel per unit; null when the sheet is absent.
        /// </summary>
        public static Sprite Cell(string path, int index, int columns, int rows)
        {
            string key = path + "#" + index + "/" + columns + "x" + rows;
            if (cells.TryGetValue(key, out Sprite cached)) return cached;
            var t = Resources.Load<Texture2D>(path);
            Sprite sprite = null;
            if (t != null)
            {
                float w = t.width / (float)columns, h = t.height / (float)rows;
                sprite = Sprite.Create(t, new Rect(index % columns * w, t.height - (index / columns + 1) * h, w, h), new Vector2(.5f, .5f), 1f);
            }
            cells[key] = sprite;
            return sprite;
        }

        /// <summary>A rect of the texture at path (texture pixels, y up), one pixel per unit.</summary>
        public static Sprite Region(string path, Rect rect, Vector2 pivot)
        {
            var t = Resources.Load<Texture2D>(path);
            return t != null ? Sprite.Create(t, rect, pivot, 1f) : null;
        }

        static Sprite[] tiles;

        /// <summary>
        /// The twelve combat effect tiles of vfx/combat_atlas (1448×1086): four columns of 358×333
        /// cells at x = 2 + 362·column, three rows from the top at y = 752, 415 and 78. Tile 4 is
        /// (2, 415). Centre pivot, one pixel per unit. Null when the atlas is absent.
        /// </summary>
        public static Sprite Tile(int index)
        {
            if (tiles == null)
            {
                tiles = new Sprite[12];
                var t = Resources.Load<Texture2D>("vfx/combat_atlas");
                if (t != null)
                    for (int i = 0; i < tiles.Length; i++)
                        tiles[i] = Sprite.Create(t, new Rect(2 + i % 4 * 362, 752 - i / 4 * 337, 358, 333), new Vector2(.5f, .5f), 1f);
            }
            return index >= 0 && index < tiles.Length ? tiles[index] : null;
        }

        static readonly Sprite[][] flipbooks = new Sprite[2][];

        /// <summary>
        /// Sixteen impact frames from the 4×4 sheet vfx/fire_impact_flipbook or
        /// vfx/arcane_impact_flipbook, row 0 at the top. The array always holds 16 entries; they
        /// are null when the sheet is absent.
        /// </summary>
        public static Sprite[] Flipbook(bool arcane)
        {
            int k = arcane ? 1 : 0;
            if (flipbooks[k] != null) return flipbooks[k];
            var frames = new Sprite[16];
            var t = Resources.Load<Texture2D>(arcane ? "vfx/arcane_impact_flipbook" : "vfx/fire_impact_flipbook");
            if (t != null)
            {
                float w = t.width / 4f, h = t.height / 4f;
                for (int i = 0; i < 16; i++)
                    frames[i] = Sprite.Create(t, new Rect(i % 4 * w, t.height - (i / 4 + 1) * h, w, h), new Vector2(.5f, .5f), 1f);
            }
            return flipbooks[k] = frames;
        }

        /// <summary>Item and supply icons (potion, cache, cache_open, gear kinds, "_drop" names) from the item atlases.</summary>
        public static Sprite Item(string kind) { return ItemArt.Base(kind); }
        public static Sprite Portrait(string kind) { return Plain("ui/portraits/" + kind); }
        /// <summary>Ability icon i of a hero: 0 is the primary attack, 1 to 5 the skills, 6 on the branch skills.</summary>
        public static Sprite Ability(string kind, int index) { return Plain("ui/abilities/" + kind + "_" + index); }
        public static Sprite CoreIcon(string kind, int index) { return Plain("ui/cores/" + kind + "_" + index); }
        /// <summary>HUD frame art: 3 the round orb and portrait bezel, 4 the square slot frame, 5 the minimap bezel.</summary>
        public static Sprite Chrome(int index) { return Plain("ui/chrome/chrome_" + index); }
        public static Sprite Pickup(string kind) { return Plain("items/pickups/" + kind); }

        static Material spriteMat, additiveMat, glowMat, characterMat, lightningCharacterMat, playerSilhouetteMat, fxEraserMat3310R4;
        static readonly Dictionary<string, Material> characterMaterials = new Dictionary<string, Material>();

        // A shader is found by name, else loaded from its file under Resources/Shaders.
        static Material WithShader(string shader, string file)
        {
            return new Material(Shader.Find(shader) ?? Resources.Load<Shader>("Shaders/" + file));
        }
        /// <summary>Alpha-blended sprites.</summary>
        public static Material SpriteMat => spriteMat != null ? spriteMat : spriteMat = WithShader("Inferno/Sprite", "InfernoSprite");
        /// <summary>Additive light for effects.</summary>
        public static Material AdditiveMat => additiveMat != null ? additiveMat : additiveMat = WithShader("Inferno/Additive", "InfernoAdditive");
        /// <summary>Additive glow for lines, trails and particles.</summary>
        public static Material GlowMat => glowMat != null ? glowMat : glowMat = WithShader("Inferno/Additive", "InfernoAdditive");
        /// <summary>Painted characters.</summary>
        public static Material CharacterMat => characterMat != null ? characterMat : characterMat = WithShader("Inferno/Character", "InfernoCharacter");
        /// <summary>The character material with the lightning weapon on (_LightningWeapon 1).</summary>
        public static Material LightningCharacterMat
        {
            get
            {
                if (lightningCharacterMat == null)
                {
                    lightningCharacterMat = new Material(CharacterMat);
                    lightningCharacterMat.SetFloat("_LightningWeapon", 1f);
                }
                return lightningCharacterMat;
            }
        }
        /// <summary>The hero's outline, drawn when the hero is hidden behind scenery.</summary>
        public static Material PlayerSilhouetteMat => playerSilhouetteMat != null ? playerSilhouetteMat : playerSilhouetteMat = WithShader("Inferno/PlayerSilhouette", "InfernoPlayerSilhouette");
        /// <summary>Erases effects drawn over the hero's body.</summary>
        public static Material FxEraserMat3310R4 => fxEraserMat3310R4 != null ? fxEraserMat3310R4 : fxEraserMat3310R4 = WithShader("Inferno/FxEraser3310R4", "InfernoFxEraser3310R4");

        /// <summary>
        /// One character material per sprite kind and key mode. Luma-keyed banks have a dark
        /// background that the shader keys out (_LumaKey 1).
        /// </summary>
        public static Material CharacterMaterial(string kind, bool lumaKey)
        {
            string key = kind + (lumaKey ? ":luma" : "");
            if (!characterMaterials.TryGetValue(key, out Material m) || m == null)
            {
                m = new Material(CharacterMat);
                m.SetFloat("_LumaKey", lumaKey ? 1f : 0f);
                characterMaterials[key] = m;
            }
            return m;
        }

        static Font body;
        /// <summary>The font of every UI text.</summary>
        public static Font Body => body != null ? body : body = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");

        /// <summary>A sprite renderer on a new child of parent.</summary>
        public static SpriteRenderer Renderer(Transform parent, string name, Sprite sprite, Material material, int order = 0)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            var r = go.AddComponent<SpriteRenderer>();
            r.sprite = sprite;
            r.sharedMaterial = material;
            r.sortingOrder = order;
            return r;
        }

        /// <summary>
        /// Scales the renderer so its sprite spans size world units (before parent scale). A
        /// renderer without a sprite is left as it is.
        /// </summary>
        public static void Fit(SpriteRenderer r, Vector2 size)
        {
            if (r.sprite == null) return;
            Vector3 s = r.sprite.bounds.size;
            r.transform.localScale = new Vector3(size.x / s.x, size.y / s.y, 1f);
        }
    }
}
