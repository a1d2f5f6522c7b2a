/*
 * Visual effects and a gadget for the game scene. Spark.Create fills in a burst's settings, then
 * Build makes its child renderers and light. The spark is added to a static registry that
 * ObscuresHero checks. Each frame a caller must call Tick, which returns false once the spark has
 * destroyed itself. Afterimage follows the same Tick contract. The appearance catalog is built
 * lazily and can be rebuilt with coverage data. Drone runs each tick inside the game's side-op
 * provenance context.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SeltaVik
{
    // A burst of light: a tile or flipbook, motes spreading from it, and a lamp.
    public class Spark : MonoBehaviour
    {
        /// <summary>
        /// Create raises this count, and Tick lowers it when the spark expires.
        /// </summary>
        public static int live; // diagnostic: live spark count
        private Game game;
        private float radius;
        /// <summary>
        /// Age accumulates Tick's dt, and age divided by duration gives the 0..1 progress that
        /// drives all of Draw.
        /// </summary>
        private float duration, age;
        /// <summary>
        /// In radians; every rotation converts it with Rad2Deg.
        /// </summary>
        private float angle;
        private Color color;
        private int tile;
        private bool compact;
        private bool charging;
        /// <summary>
        /// Set in Create when the colour's blue exceeds its red, and picks the arcane flipbook,
        /// tiles and impact art.
        /// </summary>
        private bool arcane;
        private bool directionalStaff3458;
        private bool paintedRing3934, dariusMote4423;
        /// <summary>
        /// Read only while charging, to move the burst with this actor each tick.
        /// </summary>
        private Actor follow;
        private Vector2 followOffset;
        private SpriteRenderer glow, art, accent, lamp;
        /// <summary>
        /// Parallel to moteDirections: the mote at index i flies along direction i.
        /// </summary>
        private readonly List<SpriteRenderer> motes = new List<SpriteRenderer>();
        private readonly List<Vector2> moteDirections = new List<Vector2>();
        /// <summary>
        /// Set only on the impact-tile path, and Draw indexes frames 0 to 15, so the array needs at
        /// least 16 sprites.
        /// </summary>
        private Sprite[] flipbook;
        private bool neutralImpact1336;
        private Sprite[] groundFrames1343, accentFrames1343;
        /// <summary>
        /// Changes the charge's shrink range and alpha curve in Draw, and applies only while motion
        /// effects are enabled.
        /// </summary>
        private bool LightstormCharge3458 { get { return charging && follow is Hero && ((Hero)follow).kind == "angela" && Prefs.motionEffects; } }
        /// <summary>
        /// Create adds every spark here and OnDestroy removes it, so the list holds only live
        /// bursts apart from ones pruned late.
        /// </summary>
        private static readonly List<Spark> visibleBursts = new List<Spark>();

        public static bool ObscuresHero(Hero hero)
        {
            // Destroyed Unity objects compare equal to null, so any entry still listed after
            // destruction is dropped here.
            visibleBursts.RemoveAll(delegate (Spark s) { return s == null; });
            foreach (Spark burst in visibleBursts)
                if (burst.OverHero(hero)) return true;
            return false;
        }

        private bool OverHero(Hero hero)
        {
            // Charging and compact bursts never count as covering the hero.
            if (hero == null || charging || compact) return false;
            // Only impact tiles 2, 3 and 6 qualify. With radius 50 the hero must be within 50 ×
            // 1.3 + 45 = 110 units of the burst.
            return (tile == 2 || tile == 3 || tile == 6)
                && Vector2.Distance(transform.position, hero.Center) < radius * 1.3f + 45f;
        }

        /// <summary>
        /// Reports whether a large impact burst overlaps a visible foe's body sprite, so Draw can
        /// dim the burst.
        /// </summary>
        private bool OverVisibleFoe3634()
        {
            if (game == null || charging || compact || radius <= 0f) return false;
            if (tile != 2 && tile != 3 && tile != 6) return false;
            // A hidden flipbook or a renderer that FxGuidance3310R4 marks as protected turns the
            // check off.
            if (art == null || !art.enabled || !art.gameObject.activeInHierarchy
                || FxGuidance3310R4.IsProtected(art) || FxGuidance3310R4.IsProtected(glow)) return false;
            Vector2 center = transform.position;
            float reach = radius * 1.3f;
            // Range is a cheap squared-distance prefilter, and reach is the half-size of the
            // overlap square. With radius 40, reach is 52 and range is 97.
            float range = reach + 45f;
            for (int i = 0; i < game.foes.Count; i++)
            {
                Foe foe = game.foes[i];
                if (foe == null || foe.dead || !foe.gameObject.activeInHierarchy) continue;
                if ((center - foe.Center).sqrMagnitude >= range * range) continue;
                // Foes with no child named "Body" carrying a SpriteRenderer are skipped.
                Transform body = foe.transform.Find("Body");
                SpriteRenderer sprite = body != null ? body.GetComponent<SpriteRenderer>() : null;
                // Ignores sprites that the camera does not see and sprites that are almost fully
                // transparent (alpha at most 0.05).
                if (sprite == null || !sprite.enabled || !sprite.gameObject.activeInHierarchy || sprite.sprite == null
                    || !sprite.isVisible || sprite.color.a <= 0.05f) continue;
                Bounds bounds = sprite.bounds;
                // Degenerate bounds of 1 unit or less on either axis are skipped.
                if (bounds.size.x <= 1f || bounds.size.y <= 1f) continue;
                // Axis-aligned overlap test between the square of half-size reach around the burst
                // and the sprite's bounds.
                if (center.x + reach > bounds.min.x && center.x - reach < bounds.max.x
                    && center.y + reach > bounds.min.y && center.y - reach < bounds.max.y) return true;
            }
            return false;
        }

        private void OnDestroy() { visibleBursts.Remove(this); }

        /// <summary>
        /// Parents without keeping world position, then sets the world position explicitly.
        /// </summary>
        public static Spark Create(Game g, Transform parent, Vector2 pos, float radius, Color color,
                                   float duration, int tile, float angle, bool charging = false,
                                   Actor follow = null, Vector2 followOffset = default(Vector2),
                                   bool directionalStaff3458 = false, bool paintedRing3934 = false)
        {
            GameObject o = new GameObject("Spark");
            o.transform.SetParent(parent, false);
            o.transform.position = pos;
            Spark s = o.AddComponent<Spark>();
            s.game = g; s.radius = radius; s.color = color; s.duration = duration; s.tile = tile; s.angle = angle;
            s.charging = charging; s.follow = follow; s.followOffset = followOffset;
            // The directional staff style only survives when not charging and when the game's hero
            // has kind "angela". It then clamps radius to 12–48 and duration to 0.06–0.22 s.
            s.directionalStaff3458 = directionalStaff3458 && !charging && g.hero != null && g.hero.kind == "angela";
            if (s.directionalStaff3458) { s.radius = Mathf.Clamp(radius, 12f, 48f); s.duration = Mathf.Clamp(duration, 0.06f, 0.22f); }
            // && binds tighter than ||, and the raw arguments are tested. Radius 60 and duration
            // 0.3 is compact. Radius 60 and duration 0.38 is not, because the second clause needs
            // radius 40 or less.
            s.compact = s.directionalStaff3458 || radius <= 65f && duration <= 0.35f || radius <= 40f && duration <= 0.4f;
            s.arcane = color.b > color.r;
            s.paintedRing3934 = paintedRing3934;
            // Build reads tile, charging, compact, arcane, angle and paintedRing3934, so every
            // field must be set before this call.
            s.Build();
            g.DiagnosticStaffSpark012(s);
            visibleBursts.Add(s);
            live++;
            return s;
        }

        /// <summary>
        /// Same as Create, then flags the motes for ApplyDariusMote4423. The flag is set only for a
        /// "paladin" hero, with a painted ring or protocol activation, on non-charging,
        /// non-compact, non-directional, non-arcane tile 4 bursts.
        /// </summary>
        internal static Spark CreateDariusMotes4423(Game g, Transform parent, Vector2 pos, float radius, Color color,
                                   float duration, int tile, float angle, bool charging = false,
                                   Actor follow = null, Vector2 followOffset = default(Vector2),
                                   bool directionalStaff3458 = false, bool paintedRing3934 = false, bool protocolActivation = false)
        {
            Spark s = Create(g, parent, pos, radius, color, duration, tile, angle, charging, follow, followOffset,
                directionalStaff3458, paintedRing3934);
            if (s != null) s.dariusMote4423 = g != null && g.hero != null && g.hero.kind == "paladin" &&
                ((paintedRing3934 || protocolActivation) &&
                s.tile == 4 && !s.charging &&
                !s.compact && !s.directionalStaff3458 && !s.arcane);
            return s;
        }

        /// <summary>
        /// True when charging while following a Hero of kind "seltavik".
        /// </summary>
        private bool BowCharge3164 { get { return charging && follow is Hero && ((Hero)follow).kind == "seltavik"; } }

        private void Build()
        {
            // Sorting order for the glow. The art, accent and motes use depth +1, +2 and +3 so
            // they stack above it. Bow charges and the non-charging ground tiles 4, 5 and 11 sort
            // far back at -30700.
            int depth = BowCharge3164 ? -30700 : 26010;
            if (!charging && (tile == 4 || tile == 5 || tile == 11)) depth = -30700;
            glow = Art.Renderer(transform, "Glow", Art.Glow, Art.AdditiveMat, depth);
            // Impact tiles 2, 3, 6 and 11 play a flipbook. All other tiles and every charge use a
            // spinning tile sprite.
            if (!charging && (tile == 2 || tile == 3 || tile == 6 || tile == 11))
            {
                // Lengthens short impacts to a minimum life: 0.1 s if compact, 0.48 s for tile 6,
                // otherwise 0.62 s.
                duration = Mathf.Max(duration, compact ? 0.1f : tile == 6 ? 0.48f : 0.62f);
                Sprite[] neutral = ProjectileBodies1336.Impact(arcane);
                neutralImpact1336 = neutral != null;
                flipbook = neutral ?? Art.Flipbook(arcane);
                art = Art.Renderer(transform, "Flipbook", flipbook[0], Art.SpriteMat, depth + 1);
                // With radius 40, tile 11 gives a flattened 80 × 44 frame, while tile 2 gives 72 ×
                // 72.
                float size = radius * (compact ? 1.35f : tile == 11 ? 2f : 1.8f);
                Art.Fit(art, new Vector2(size, tile == 11 ? size * 0.55f : size));
                art.transform.localRotation = Quaternion.Euler(0, 0, angle * Mathf.Rad2Deg);
                if (neutralImpact1336)
                    ProjectileBodies1336.Place(art, arcane ? "arcane_impact" : "fire_impact",
                        new Vector2(size, tile == 11 ? size * 0.55f : size), Vector3.zero, angle * Mathf.Rad2Deg);
            }
            else
            {
                art = Art.Renderer(transform, "Tile", Art.Tile(tile), Art.AdditiveMat, depth + 1);
                if (charging) accent = Art.Renderer(transform, "Accent", Art.Tile(arcane ? 6 : 7), Art.AdditiveMat, depth + 2);
                // Ground frames are skipped for charges except on tile 5. When frames exist, they
                // replace the tile and switch to the sprite material.
                groundFrames1343 = charging && tile != 5 ? null : GroundBodies1343.For(tile);
                if (groundFrames1343 != null) { art.sprite = groundFrames1343[0]; art.sharedMaterial = Art.SpriteMat; }
                accentFrames1343 = accent != null ? GroundBodies1343.For(arcane ? 6 : 7) : null;
                if (accentFrames1343 != null) { accent.sprite = accentFrames1343[0]; accent.sharedMaterial = Art.SpriteMat; }
            }
            // Compact bursts get 2 motes, charges 4 and others 5.
            int moteCount = compact ? 2 : charging ? 4 : 5;
            for (int i = 0; i < moteCount; i++)
            {
                SpriteRenderer mote = Art.Renderer(transform, "Mote", Art.Tile(arcane ? 3 : 7), Art.AdditiveMat, depth + 3);
                motes.Add(mote);
                // Each mote's direction is 2.399 radians further round than the previous one, and
                // the whole set is turned by angle.
                moteDirections.Add(V.FromAngle(i * 2.399f + angle));
            }
            // The same set that sorts at -30700 keeps its layer, and every other burst moves
            // entirely onto the effects layer.
            if (!(BowCharge3164 || !charging && (tile == 4 || tile == 5 || tile == 11)))
                Lights.SetLayerRecursive(gameObject, Presentation.FxLayer);
            // Light range is at least 60, or 2.4 × radius if that is larger. Draw keeps the same
            // range and sets intensity.
            lamp = Lights.Attach(transform, color, Mathf.Max(60f, radius * 2.4f), 1f);
            // Drawn once now so the first rendered frame is already correct before any Tick.
            Draw();
        }

        /// <summary>
        /// After a false return the object is already destroyed and the caller should drop its
        /// reference.
        /// </summary>
        public bool Tick(float dt)
        {
            if (charging && follow != null)
            {
                // A charge sticks to the hammer head when TryHammerHead finds one. Otherwise an
                // "angela" hero uses its cast origin and any other actor uses position plus
                // offset.
                if (!AnimationDariusPreview004.TryHammerHead(follow, out Vector2 hammerHead))
                    transform.position = follow is Hero && ((Hero)follow).kind == "angela"
                        ? ((Hero)follow).CastOrigin : follow.Position + followOffset;
                else transform.position = hammerHead;
            }
            age += dt;
            // Duration here may already have been raised by Build's minimums.
            if (age >= duration) { live--; Destroy(gameObject); return false; }
            Draw();
            return true;
        }

        private void Draw()
        {
            // The 0.01 floor keeps the division finite for a zero duration.
            float p = Mathf.Clamp01(age / Mathf.Max(duration, 0.01f));
            // Alpha falls as (1−p)^1.5, so at p = 0.5 it is about 0.35.
            float a = Mathf.Pow(1f - p, 1.5f);
            // Dims to 35% while the burst covers the hero or a visible foe.
            float visible = OverHero(game.hero) || OverVisibleFoe3634() ? 0.35f : 1f;
            a *= visible;
            // Eases out from 0.38r to 1.28r. At p = 0.5 the size is r × (0.38 + 0.9 × 0.875) ≈
            // 1.17r.
            float size = radius * (0.38f + 0.9f * (1 - Mathf.Pow(1 - p, 3)));
            // Charges invert the motion: they shrink from 1.35r to 0.42r while alpha rises from
            // 0.2 to 0.85. The "angela" variant shrinks from 1.05r to 0.35r, with alpha 0.65 to
            // 0.95.
            if (charging) { size = radius * Mathf.Lerp(LightstormCharge3458 ? 1.05f : 1.35f, LightstormCharge3458 ? 0.35f : 0.42f, p); a = LightstormCharge3458 ? 0.65f + p * 0.3f : 0.2f + p * 0.65f; }
            glow.color = V.A(color, a * 0.14f);
            Art.Fit(glow, Vector2.one * radius * 2);
            VfxMotion2400.Apply(glow, p, VfxMotion2400.Family.Glow);
            if (lamp != null) Lights.Set(lamp, color, Mathf.Max(60f, radius * 2.4f), (charging ? 0.2f : 0.35f) * a);
            if (flipbook != null)
            {
                // p × 15 floored picks frames 0 to 15. The clamp covers p = 1 and any rounding
                // past the ends.
                int frame = Mathf.Clamp(Mathf.FloorToInt(p * 15), 0, 15);
                art.sprite = flipbook[frame];
                float fade = V.Smoothstep(1f, 0.68f, p) * (compact ? 0.65f : 1f);
                // Tiles 11 and 6 get fixed tints, neutral impact art is tinted from the burst
                // colour, and anything else stays white.
                Color imageColor = tile == 11 ? new Color(0.62f, 0.56f, 0.48f, 0.8f) :
                    tile == 6 ? new Color(0.64f, 0.57f, 0.94f, 0.85f) :
                    neutralImpact1336 ? ProjectileBodies1336.Tint(color, 0.25f) : Color.white;
                // While dimmed, the RGB is darkened to 35% here and the alpha is also multiplied
                // by visible below.
                if (visible < 1f) imageColor = new Color(imageColor.r * 0.35f, imageColor.g * 0.35f,
                    imageColor.b * 0.35f, imageColor.a);
                art.color = V.A(imageColor, imageColor.a * fade * visible);
            }
            else
            {
                // Non-charging ground tiles 4 and 5 are drawn flattened, at about half their width
                // in height.
                Vector2 artSize = new Vector2(size * 2, size * ((tile == 4 || tile == 5) && !charging ? 1.05f : 2f));
                // The staff style becomes a thin beam 2.2 × 0.3 size, pushed forward along angle
                // by 0.65 size.
                if (directionalStaff3458)
                {
                    artSize = new Vector2(size * 2.2f, size * 0.3f);
                    art.transform.localPosition = V.FromAngle(angle) * (size * 0.65f);
                }
                Art.Fit(art, artSize);
                art.color = directionalStaff3458 ? V.A(V.Lighten(color, 0.3f), a * 0.9f) : V.A(Color.white, a * 0.75f);
                // Spins over time at +0.75 rad/s while charging and −0.25 rad/s otherwise. The
                // beam keeps a fixed angle.
                art.transform.localRotation = Quaternion.Euler(0, 0,
                    (directionalStaff3458 ? angle : angle + age * (charging ? 0.75f : -0.25f)) * Mathf.Rad2Deg);
                if (groundFrames1343 != null)
                {
                    // Ground frames override the sprite, the placement and the colour set just
                    // above.
                    art.sprite = groundFrames1343[GroundBodies1343.Frame(tile, age, p)];
                    GroundBodies1343.Place(art, tile, artSize, Vector3.zero,
                        (angle + age * (charging ? 0.75f : -0.25f)) * Mathf.Rad2Deg);
                    art.color = V.A(ProjectileBodies1336.Tint(color, 0.25f), a * 0.75f);
                }
                else if (paintedRing3934 && Prefs.motionEffects && !charging && !compact && !directionalStaff3458 && tile == 4 && art.sprite == Art.Tile(4) && !FxGuidance3310R4.IsProtected(art))
                    VfxMotion2400.ApplySparkRing3934(art, p);
                else VfxMotion2400.Apply(art, p, directionalStaff3458 ? VfxMotion2400.Family.Beam
                    : tile == 4 ? VfxMotion2400.Family.Ring : tile == 5 ? VfxMotion2400.Family.Ring
                    : VfxMotion2400.Family.Debris);
                // Only charges have an accent, raised by 0.2 size above the centre.
                if (accent != null)
                {
                    accent.transform.localPosition = new Vector3(0, size * 0.2f);
                    Art.Fit(accent, new Vector2(size * 1.7f, size * 2.3f));
                    accent.color = V.A(Color.white, 0.55f * a);
                    if (accentFrames1343 != null)
                    {
                        int accentTile = arcane ? 6 : 7;
                        // Accent frames loop on age rather than progress, so they keep cycling for
                        // the whole charge.
                        accent.sprite = accentFrames1343[GroundBodies1343.Loop(age)];
                        GroundBodies1343.Place(accent, accentTile, new Vector2(size * 1.7f, size * 2.3f),
                            new Vector3(0, size * 0.2f), 0f);
                        accent.color = V.A(ProjectileBodies1336.Tint(color, 0.25f), 0.55f * a);
                    }
                    else VfxMotion2400.Apply(accent, p, VfxMotion2400.Family.Energy);
                }
            }
            for (int i = 0; i < motes.Count; i++)
            {
                Vector2 d = moteDirections[i];
                // Orbit radii cycle through 0.65r, 0.84r, 1.03r and 1.22r, and the fifth mote
                // starts the cycle again.
                float orbit = radius * (0.65f + (i % 4) * 0.19f);
                // Charging motes travel inward as p grows. Other motes fly outward with an
                // ease-out and also drop by p² × 28, which is 28 units at the end.
                float travel = charging ? (1f - p) : (1f - Mathf.Pow(1f - p, 2f));
                Vector2 offset = d * orbit * travel + new Vector2(0, charging ? 0 : -p * p * 28f);
                // Beam motes cluster ahead of the beam with only 20% of their normal spread.
                if (directionalStaff3458) offset = V.FromAngle(angle) * (size * 0.7f) + d * orbit * travel * 0.2f;
                // Charging motes grow from 5 to 13. Others shrink from 14 to 3, and each is
                // stretched 2.2 times along its direction.
                float mote = charging ? Mathf.Lerp(5, 13, p) : Mathf.Lerp(14, 3, p);
                motes[i].transform.localPosition = offset;
                motes[i].transform.localRotation = Quaternion.Euler(0, 0, V.Angle(d) * Mathf.Rad2Deg);
                Art.Fit(motes[i], new Vector2(mote * 2.2f, mote));
                motes[i].color = V.A(V.Lighten(color, 0.35f), a * 0.75f);
                if (dariusMote4423)
                    VfxMotion2400.ApplyDariusMote4423(motes[i], p, true);
                else VfxMotion2400.Apply(motes[i], p, VfxMotion2400.Family.Flare);
            }
        }
    }

    // A translucent after-image of an actor's art, for dashes and casts.
    public class Afterimage : MonoBehaviour
    {
        private SpriteRenderer art;
        private float age;

        public static Afterimage Create(Transform parent, SpriteRenderer source, Color tint)
        {
            GameObject o = new GameObject("Afterimage");
            o.transform.SetParent(parent, false);
            o.transform.position = source.transform.position;
            // The source's world scale becomes this object's local scale.
            o.transform.localScale = source.transform.lossyScale;
            Afterimage a = o.AddComponent<Afterimage>();
            a.art = o.AddComponent<SpriteRenderer>();
            a.art.sprite = source.sprite;
            a.art.flipX = source.flipX;
            a.art.sharedMaterial = Art.AdditiveMat;
            // Same back sorting order as ground effects, so the copy draws behind most scene art.
            a.art.sortingOrder = -30700;
            a.art.color = tint;
            o.layer = source.gameObject.layer;
            return a;
        }

        public bool Tick(float dt)
        {
            age += dt;
            if (age > 0.3f) { Destroy(gameObject); return false; }
            // The first Tick overwrites the tint's alpha with 0.45, falling linearly to 0 at 0.3
            // s.
            Color c = art.color; c.a = 0.45f * (1f - age / 0.3f); art.color = c;
            return true;
        }
    }

    // Every catalogued owner/slot/kind/collection design that an owner's compatible items can show.
    public static class EquipmentAppearanceCatalog001
    {
        private static AppearanceCatalog001 current;
        /// <summary>
        /// Built on first access with no coverage data, and kept until
        /// PublishVerifiedRendererCoverage replaces it.
        /// </summary>
        public static AppearanceCatalog001 Current { get { return current ?? (current = Build(null)); } }
        private static AppearanceCatalog001 Build(Dictionary<string, string[]> verifiedFormCoverage)
        {
            AppearanceCatalog001 catalog = new AppearanceCatalog001();
            foreach (string owner in EquipmentAppearance001.Heroes)
                foreach (KeyValuePair<string, ItemCatalog.Type> type in ItemCatalog.Types)
                {
                    // One probe item per owner and type, reused for both rarities.
                    Item item=new Item{kind=type.Key,slot=type.Value.slot,perkClass=owner};
                    if (!ItemCatalog.Compatible(item,owner)) continue;
                    // Rarities 0 and 3 sample the collections an item can show.
                    foreach (int rarity in new int[]{0,3})
                    {
                        item.rarity=rarity;
                        string collection=ItemArt.Collection(item);
                        string key=EquipmentAppearance001.DesignKey(owner,item.slot,item.kind,collection);
                        // When both rarities map to the same design key, the first design wins and
                        // the duplicate is skipped.
                        if (catalog.Find(key)!=null) continue;
                        string[] covered=null;
                        // Covered stays null when no map was given or the key is absent.
                        verifiedFormCoverage?.TryGetValue(key,out covered);
                        catalog.Add(new AppearanceDesign001(owner,item.slot,item.kind,collection,
                            type.Value.name+(collection=="base"?" / Standard":" / Signature"),covered));
                    }
                }
            return catalog;
        }
        /// <summary>
        /// Rebuilds the whole catalog with the coverage map and replaces the cached one.
        /// </summary>
        internal static void PublishVerifiedRendererCoverage(Dictionary<string, string[]> forms)
        { current=Build(forms); }
    }

    // Lyra's tactical drone: hunts the nearest foe and detonates into a zone.
    public class Drone : MonoBehaviour
    {
        private Game game;
        private Hero owner;
        private Vector2 position, goal;
        private float damage, age;
        /// <summary>
        /// Public so callers can change them after Create. The fuse is in seconds, and repeats
        /// counts the explosions before the drone is removed.
        /// </summary>
        public float fuse = 2f, blastRadius = 145f;
        public int repeats = 1;
        private bool detonated, done;
        private int provenance2400;
        private SpriteRenderer art, glow, lamp;

        public static Drone Create(Game g, Hero hero, Vector2 from, Vector2 target, float damage)
        {
            GameObject o = new GameObject("Drone");
            o.transform.SetParent(hero.transform.parent, false);
            Drone d = o.AddComponent<Drone>();
            d.game = g; d.owner = hero;
            // The start point is swept from the hero toward the requested spot with radius 8.
            d.position = g.world.Sweep(hero.Position, from, 8f); d.goal = target; d.damage = damage;
            // Captured at creation and re-entered on every Tick.
            d.provenance2400 = g.SideOpProvenance;
            o.transform.position = d.position;
            d.glow = Art.Renderer(o.transform, "Glow", Art.Glow, Art.AdditiveMat, 26000);
            d.glow.transform.localPosition = new Vector3(0, 70f); d.glow.color = new Color(0.75f, 0.5f, 1f, 0.45f); Art.Fit(d.glow, new Vector2(80f, 80f));
            d.art = Art.Renderer(o.transform, "Art", Art.Cell("characters/lyra/tech_icons", 2, 4, 2), Art.SpriteMat, 26001);
            d.art.transform.localPosition = new Vector3(0, 70f); if (d.art.sprite != null) Art.Fit(d.art, new Vector2(54f, 54f));
            d.lamp = Lights.Attach(o.transform, new Color(0.75f, 0.5f, 1f), 140f, 0.5f, new Vector2(0, 70f));
            return d;
        }

        public void Tick(float dt)
        {
            if (done || game == null) return;
            // Finally restores the previous context even if the tick throws.
            int oldContext = game.SideOpProvenanceEnter(provenance2400);
            try { TickNow2400(dt); }
            finally { game.SideOpProvenanceExit(oldContext); }
        }

        private void TickNow2400(float dt)
        {
            age += dt; fuse -= dt;
            Foe target = null; float best = 220f;
            foreach (Foe f in game.Enemies())
            {
                // Distances are measured from the goal until the drone is within 20 units of it
                // (squared distance 400), then from the drone itself. Only foes nearer than 220
                // become targets.
                float d = Vector2.Distance(f.Position, (position - goal).sqrMagnitude < 400 ? position : goal);
                if (d < best) { best = d; target = f; }
            }
            Vector2 aim = target != null ? target.Position : goal;
            // Moves at most 270 units per second toward the target, or toward the goal if no
            // target was found.
            position = game.world.Move(position, Vector2.ClampMagnitude(aim - position, 270f * dt), 8f);
            transform.position = position;
            art.transform.localPosition = new Vector3(0, 70f + Mathf.Sin(age * 12f) * 4f);
            art.sortingOrder = Depth.Of(position.y) + 1;
            glow.color = new Color(0.75f, 0.5f, 1f, 0.35f + 0.2f * Mathf.Sin(age * 18f));
            // Glow progress is the elapsed share of the total fuse. After 1 s with 1 s of fuse
            // left it is 0.5.
            VfxMotion2400.Apply(glow, Mathf.Clamp01(age / Mathf.Max(age + fuse, 0.01f)), VfxMotion2400.Family.Glow);
            // Reads as (not detonated, with a target in contact) or fuse expired. After the first
            // blast only the fuse can trigger the repeats.
            if (!detonated && target != null && Vector2.Distance(position, target.Position) < 34f + target.HitRadius || fuse <= 0f)
                Explode();
        }

        public void Explode()
        {
            if (done) return; bool hit = false;
            // The resource refund requires at least one foe inside the blast with clear line of
            // sight. The zone damage is applied regardless.
            foreach (Foe f in game.Enemies())
                if (Vector2.Distance(f.Position, position) < blastRadius && game.world.ClearSight(position, f.Position)) { hit = true; break; }
            game.Zone(position, blastRadius, damage, 0f, 0.2f, false, "nova", "magic");
            game.Burst(position + new Vector2(0, 40), blastRadius * 0.85f, new Color(0.75f, 0.5f, 1f), 0.5f);
            game.sound.Play("impact");
            // Refunds 6 resource, capped at 100, to a living owner.
            if (hit && owner != null && !owner.dead) owner.resource = Mathf.Min(100f, owner.resource + 6);
            detonated = true;
            // With repeats 3, the drone explodes, waits 0.45 s, explodes, waits 0.45 s, explodes
            // again, and is then destroyed.
            if (--repeats > 0) fuse = 0.45f;
            else { done = true; Destroy(gameObject); }
        }
    }
}
