/*
 * Places and runs the boss's timed arena hazards: each one warns for `warning` seconds, is lit for
 * `lifetime` seconds, and can hurt the hero once it is lit. Create builds a GameObject with glow,
 * strip and marker renderers and registers it with the game, whose per-frame Tick ages the hazard,
 * fires its one-time activation, tests Threatens plus line of sight to deal damage, and then
 * redraws through Draw. MakeOneShot022 swaps in lethal damage and its own warning art, while
 * SetCover022 and SetHavens022 add safe spots that Threatens, IsSafe022 and SafePoint022 take into
 * account. Generated textures and loaded strips are cached in statics shared by all instances, and
 * PendingPortals counts portals between Create and End.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SeltaVik {
// Painted arena hazards for the finale: a readable warning frame first, dangerous once lit.
public class FinaleHazard : MonoBehaviour {
    /// <summary>
    /// Selects behaviour in Build, Threatens, Draw and SafePoint022; the cases handled are "beam",
    /// "ring", "scythe", "purge", "deletion", "lock", "portal", "star" and "fracture", and any
    /// other value is a plain disc of `radius`.
    /// </summary>
    public string shape = "beam";
    /// <summary>
    /// Incremented in Create for each portal and decremented in End, floored at zero.
    /// </summary>
    public static int PendingPortals;
    /// <summary>
    /// Passed to owner.SpawnMutation when a portal activates.
    /// </summary>
    public string summonKind = "wolf";
    Foe owner;
    /// <summary>
    /// Unit direction; Create normalizes it and falls back to right when the given vector is near
    /// zero.
    /// </summary>
    Vector2 aim = Vector2.right;
    float radius;
    /// <summary>
    /// `width` is the half-thickness of the beam and ring bands in Threatens; `age` counts seconds
    /// since creation and is advanced only in Tick.
    /// </summary>
    float width = 68f, damage, warning, lifetime, age;
    /// <summary>
    /// Age at which a fracture next clears `hit`; it starts at 0, so the first lit tick arms the
    /// first pulse.
    /// </summary>
    float pulseAt;
    /// <summary>
    /// Set once the hero is damaged, which blocks further hits apart from fracture pulses.
    /// </summary>
    bool hit;
    /// <summary>
    /// Set on the first tick at or past `warning`, so the burst, sound, one-shot callback and
    /// portal spawn run once.
    /// </summary>
    bool activated;
    Color tint;
    SpriteRenderer fx, glow;
    /// <summary>
    /// Eight frame sprites per shape key, filled lazily by Frame and kept even when no texture was
    /// found.
    /// </summary>
    static readonly Dictionary<string, Sprite[]> strips = new Dictionary<string, Sprite[]>();
    /// <summary>
    /// Set by Frame when it swapped in the painted texture for that key; Build reads them to choose
    /// the sprite material.
    /// </summary>
    static bool paintedScythe1531, paintedBeam1553, paintedPortal1562, paintedStar1571, paintedFracture1571;
    /// <summary>
    /// One painted body per ring mark, same index as `marks`; null when the painted frames failed
    /// their checks.
    /// </summary>
    SpriteRenderer[] ringBodies1562;
    Sprite[] ringFrames1562;
    /// <summary>
    /// Square markers laid along the ring's arc or the scythe's edge.
    /// </summary>
    readonly List<SpriteRenderer> marks = new List<SpriteRenderer>();
    /// <summary>
    /// DrawOneShot022 styles these by index, so the order they are added in MakeOneShot022 matters.
    /// </summary>
    readonly List<SpriteRenderer> oneShotArt022 = new List<SpriteRenderer>();
    /// <summary>
    /// One slot per `cover022` point, null where a marker was not allowed, so indexes line up with
    /// `cover022`.
    /// </summary>
    readonly List<SpriteRenderer> coverTargets1824 = new List<SpriteRenderer>();
    /// <summary>
    /// Keyed by the clamped, rounded half-angle in degrees.
    /// </summary>
    static readonly Dictionary<int, Sprite> dangerWedges1793 = new Dictionary<int, Sprite>();
    // One-shot mode: `lethal022` makes the hit deal at least the hero's whole pool many times over.
    // `safeHalfDeg022` is a purge's protected arc, `havens022` are safe points of a deletion ring,
    // and `trackFor022` lets a lock follow the hero for that many seconds of its warning.
    bool lethal022;
    float safeHalfDeg022;
    float trackFor022;
    /// <summary>
    /// Distance around each haven inside which Threatens reports no danger.
    /// </summary>
    float havenRadius022 = 0f;
    public bool IsOneShot022 { get { return lethal022; } }
    public bool OneShotPending022 { get { return lethal022 && !activated; } }
    /// <summary>
    /// A Time.time stamp raised by every warning deletion clock in Tick; nothing here lowers it.
    /// </summary>
    public static float CoverAlertUntil022;
    List<Vector2> cover022;   // lee points behind the monoliths
    List<Vector2> havens022; // safe points under a deletion ring
    List<Vector2> monoliths022; // the cover shadows are drawn over these centres
    SpriteRenderer[] oneShotBodies1568;
    Sprite[] oneShotFrames1568;
    float[] purgeBodyAngles1568;
    static Sprite dangerBed1793;
    /// <summary>
    /// Owner and world at the time markers were built; CoverTargetAllowed1824 refuses once either
    /// has changed.
    /// </summary>
    Foe coverTargetOwner1824;
    World coverTargetWorld1824;
    static Sprite coverTargetGlyph1824;
    /// <summary>
    /// True only when both coordinates are neither NaN nor infinite.
    /// </summary>
    static bool FiniteCoverPoint1824(Vector2 p) {
        return !float.IsNaN(p.x) && !float.IsInfinity(p.x) && !float.IsNaN(p.y) && !float.IsInfinity(p.y);
    }

    // A cover marker is shown only while the deletion clock is still warning and the point is
    // clear, hidden from the hazard's centre and safe.
    bool CoverTargetAllowed1824(Vector2 p) {
        // Requires a one-shot deletion whose owner and world are unchanged and alive, with the
        // realm active, the finale not advancing, and a living hero.
        if (!lethal022 || shape != "deletion" || owner == null || owner != coverTargetOwner1824
            || owner.dead || owner.finaleNext >= 0 || owner.game == null || owner.game.world == null
            || owner.game.world != coverTargetWorld1824 || !coverTargetWorld1824.RealmActive022
            || owner.game.hero == null || owner.game.hero.dead) return false;
        // The point and centre must be finite, and age must lie in [0, warning) with a positive
        // warning.
        if (!FiniteCoverPoint1824(p) || !FiniteCoverPoint1824(transform.position) || float.IsNaN(age) || float.IsInfinity(age) ||
            float.IsNaN(warning) || float.IsInfinity(warning) || age < 0f || warning <= 0f || age >= warning) return false;
        // Needs 14 units of free body space at the point, a blocked line from the hazard centre,
        // and IsSafe022 to hold.
        return coverTargetWorld1824.BodyClear(p, 14f) && !coverTargetWorld1824.ClearSight(transform.position, p) && IsSafe022(p);
    }
    /// <summary>
    /// Generates the marker once: a 64×64 white texture whose alpha draws a small centre cross and
    /// four corner brackets.
    /// </summary>
    static Sprite CoverTargetGlyph1824() {
        if (coverTargetGlyph1824) return coverTargetGlyph1824;
        var t = new Texture2D(64, 64, TextureFormat.RGBA32, false);
        t.wrapMode = TextureWrapMode.Clamp; t.filterMode = FilterMode.Bilinear; t.name = "CoverTarget1824";
        var px = new Color32[64 * 64];
        for (int y = 0; y < 64; y++) for (int x = 0; x < 64; x++) {
            // nx and ny are distances from the centre in [0,1]; pixel 0 maps to |0.5/64·2−1| ≈
            // 0.984.
            var nx = Mathf.Abs((x + 0.5f) / 64f * 2f - 1f); var ny = Mathf.Abs((y + 0.5f) / 64f * 2f - 1f);
            // Two bars of half-thickness .055 and half-length .18 form the cross.
            bool cross = (nx < 0.055f && ny < 0.18f) || (ny < 0.055f && nx < 0.18f);
            bool corners = (nx > 0.55f && nx < 0.78f && ny > 0.68f && ny < 0.78f) || (ny > 0.55f && ny < 0.78f && nx > 0.68f && nx < 0.78f);
            px[y * 64 + x] = new Color32(255, 255, 255, (byte)(cross || corners ? 255 : 0));
        }
        // Uploads the pixels and makes the texture non-readable.
        t.SetPixels32(px); t.Apply(false, true);
        // One pixel per unit, so the raw size is 64 units until Art.Fit scales it.
        return coverTargetGlyph1824 = Sprite.Create(t, new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f), 1f);
    }
    // Rebuilds the whole set of cover markers; points that are not allowed keep a null slot.
    void BuildCoverTargets1824() {
        // Markers from an earlier call are disabled and destroyed before the list is rebuilt.
        foreach (var old in coverTargets1824) if (old) { old.enabled = false; GameObject.Destroy(old.gameObject); }
        coverTargets1824.Clear();
        coverTargetOwner1824 = owner;
        coverTargetWorld1824 = owner != null && owner.game != null ? owner.game.world : null;
        if (cover022 == null) return;
        foreach (var p in cover022) {
            SpriteRenderer r = null;
            if (CoverTargetAllowed1824(p)) {
                // Markers start disabled; DrawCoverTargets1824 shows them each frame.
                r = Art.Renderer(transform, "CoverTarget1824", CoverTargetGlyph1824(), Art.AdditiveMat, 29960);
                r.gameObject.layer = Presentation.FxLayer; r.transform.position = p; Art.Fit(r, Vector2.one * 96f);
                r.color = V.A(V.Hex("d8ffff"), 0.95f); r.enabled = false;
            }
            coverTargets1824.Add(r);
        }
    }
    void DrawCoverTargets1824(bool waiting) {
        // If `cover022` no longer matches the marker count, every marker stays hidden.
        bool complete = cover022 != null && coverTargets1824.Count == cover022.Count;
        for (int i = 0; i < coverTargets1824.Count; i++) {
            var r = coverTargets1824[i]; if (!r) continue;
            // Re-checked every draw because age, hero and world change over the warning.
            bool show = waiting && complete && CoverTargetAllowed1824(cover022[i]);
            r.enabled = show; if (show) r.transform.position = cover022[i];
        }
    }
    /// <summary>
    /// Hermite ramp from edge0 to edge1; with edge0 &gt; edge1 it runs in reverse, so (half,
    /// half−.1, angle) is 0 at the wedge edge and 1 from .1 rad inside it.
    /// </summary>
    static float WarningSmooth1793(float edge0, float edge1, float x) {
        return Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((x - edge0) / (edge1 - edge0)));
    }
    // A cached wedge texture for the given half-angle in degrees.
    static Sprite DangerWedge1793(float halfDeg) {
        // Clamped to 15–175 whole degrees, so at most 161 sprites are cached; 40.4 becomes 40.
        int degrees = Mathf.Clamp(Mathf.RoundToInt(halfDeg), 15, 175);
        Sprite ready;
        // The `ready` test rebuilds a cached sprite that Unity has since destroyed.
        if (dangerWedges1793.TryGetValue(degrees, out ready) && ready) return ready;
        float half = degrees * Mathf.Deg2Rad;
        // u and v run over [-1,1]; the wedge opens along +u, symmetric about that axis.
        return dangerWedges1793[degrees] = WarningTexture1793(256, (u, v) => {
            float radius = Mathf.Sqrt(u * u + v * v);
            float angle = Mathf.Abs(Mathf.Atan2(v, u));
            if (radius > .99f || angle > half) return 0f;
            float edge = WarningSmooth1793(half, half - .1f, angle);
            float inner = WarningSmooth1793(0f, .14f, radius);
            // Diagonal stripes from sin((u−v)·40) vary brightness between .76 and 1.
            float crest = .76f + .24f * Mathf.Sin((u - v) * 40f);
            // Brighter toward the rim via radius², faded out near the centre by `inner` and past
            // .93–.99 by the outer ramp.
            float peak = (.18f + .82f * radius * radius) * edge * crest * WarningSmooth1793(.99f, .93f, radius) * inner;
            // Where the peak would round to a zero alpha byte, the pixel stays transparent, so the
            // skin term only fills visible parts.
            if (Mathf.RoundToInt(Mathf.Clamp01(peak) * 255f) == 0) return 0f; // below the displayed alpha
            // A striped base between .62 and .90, scaled by the same edge and centre fades.
            float skin = (.62f + .28f * (.5f + .5f * Mathf.Sin((u - v) * 40f))) * edge * inner;
            return Mathf.Max(peak, skin);
        });
    }
    static Sprite DangerBed1793() {
        if (dangerBed1793) return dangerBed1793;
        // Alpha is limited to the glow's shape: glow pixels with zero alpha stay empty, others
        // take the larger of stripe and glow alpha.
        return dangerBed1793 = WarningTexture1793(64, (u, v) => .66f + .24f * (.5f + .5f * Mathf.Sin((u - v) * 40f)),
            Art.Glow.texture.GetPixels32());
    }
    /// <summary>
    /// Builds a white texture whose alpha comes from `alpha(u, v)` over [-1,1] coordinates,
    /// optionally shaped by `support`.
    /// </summary>
    static Sprite WarningTexture1793(int size, System.Func<float, float, float> alpha, Color32[] support = null) {
        var t = new Texture2D(size, size, TextureFormat.RGBA32, false);
        t.wrapMode = TextureWrapMode.Clamp; t.filterMode = FilterMode.Bilinear; t.name = "FinaleWarning1793";
        var px = new Color32[size * size];
        for (int y = 0; y < size; y++) for (int x = 0; x < size; x++) {
            // At size 64, x = 0 maps to −0.984 and x = 63 to 0.984.
            float dx = (x + .5f) / size * 2f - 1f, dy = (y + .5f) / size * 2f - 1f;
            float a = Mathf.Clamp01(alpha(dx, dy));
            // Indexes `support` as a size×size grid, so it must hold at least that many pixels in
            // that layout.
            if (support != null) a = support[y * size + x].a == 0 ? 0f : Mathf.Max(a, support[y * size + x].a / 255f);
            px[y * size + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(a * 255f));
        }
        // The texture stays readable only when `support` was given.
        t.SetPixels32(px); t.Apply(false, support == null);
        return Sprite.Create(t, new Rect(0,0,size,size), new Vector2(.5f,.5f));
    }
    public static FinaleHazard Create(Foe boss, string shape, Vector2 at, Vector2 aim, float radius, float damage, float warning, float lifetime, Color tint,
                                      float width = 68f) {
        var root = new GameObject("Finale_" + shape);
        // Shares the boss's parent and is placed at `at` in world space.
        root.transform.SetParent(boss.transform.parent, false); root.transform.position = at;
        var h = root.AddComponent<FinaleHazard>();
        h.owner = boss; h.shape = shape; h.aim = aim.sqrMagnitude > .001f ? aim.normalized : Vector2.right;
        h.radius = radius; h.damage = damage; h.warning = warning; h.lifetime = lifetime; h.tint = tint; h.width = width;
        // Creates the renderers and draws the age-0 warning frame.
        h.Build();
        boss.game.RegisterHazard(h);
        if (shape == "portal") PendingPortals++;
        return h;
    }
    /// <summary>
    /// Returns frame `index` of an eight-frame horizontal strip; each frame is an eighth of the
    /// texture width, so a 4096-wide painted strip gives 512-pixel frames.
    /// </summary>
    static Sprite Frame(string key, int index) {
        if (!strips.TryGetValue(key, out var frames)) {
            frames = new Sprite[8];
            var h = Resources.Load<Texture2D>("vfx/finale35/" + key);
            // Painted strips replace the default strip when they are present at the expected size.
            if (key == "scythe") {
                var scythe = Resources.Load<Texture2D>("vfx/finale1531_scythe");
                if (scythe != null && scythe.width == 4096 && scythe.height == 512) { h = scythe; paintedScythe1531 = true; }
            }
            if (key == "beam") {
                var beam = Resources.Load<Texture2D>("vfx/finale1553_beam");
                if (beam != null && beam.width == 4096 && beam.height == 512) { h = beam; paintedBeam1553 = true; }
            }
            if (key == "portal") {
                var portal = Resources.Load<Texture2D>("vfx/finale1562_portal");
                if (portal != null && portal.width == 4096 && portal.height == 512) { h = portal; paintedPortal1562 = true; }
            }
            if (key == "star" || key == "fracture") {
                var crystal = Resources.Load<Texture2D>("vfx/finale1571_ground_crystal");
                if (crystal != null && crystal.width == 4096 && crystal.height == 512) {
                    h = crystal;
                    if (key == "star") paintedStar1571 = true; else paintedFracture1571 = true;
                }
            }
            // With no texture the frames stay null yet are cached, so later calls do not retry the
            // load.
            if (h != null)
                for (int i = 0; i < 8; i++) frames[i] = Sprite.Create(h, new Rect(i * h.width / 8f, 0, h.width / 8f, h.height),
                    new Vector2(.5f,.5f));
            strips[key] = frames;
        }
        // Indexes outside 0–7 are clamped.
        return frames[Mathf.Clamp(index, 0, 7)];
    }
    void Build() {
        int sort = -30780;
        // A beam uses a square that Draw stretches along the aim; other shapes use a round glow.
        glow = Art.Renderer(transform, "Glow", shape == "beam" ? Art.Square : Art.Glow, Art.AdditiveMat, sort);
        // Frame runs before the flag test in this argument list, so a painted strip loaded here
        // already selects the sprite material.
        fx = Art.Renderer(transform, "Fx", Frame(shape, 0), shape == "scythe" && paintedScythe1531 || shape == "beam" && paintedBeam1553 ||
            shape == "portal" && paintedPortal1562 || shape == "star" && paintedStar1571 || shape == "fracture" && paintedFracture1571 ? Art.SpriteMat : Art.AdditiveMat, sort + 1);
        // Ring gets 18 marks, scythe 14, other shapes none.
        int seven = shape == "ring" ? 18 : shape == "scythe" ? 14 : 0;
        for (int i = 0; i < seven; i++) marks.Add(Art.Renderer(transform, "Mark", Art.Square, Art.AdditiveMat, sort + 2));
        if (shape == "ring") {
            var painted = ProjectileBodies1336.Impact(true);
            // Painted frames are used only if there are exactly 16, each from a 1024×1024 texture
            // with a 254×254 rect; otherwise plain marks stay.
            bool paintedBody = painted != null && painted.Length == 16;
            if (paintedBody) foreach (var f in painted)
                if (!f || !f.texture || f.texture.width != 1024 || f.texture.height != 1024 ||
                    f.rect.width != 254f || f.rect.height != 254f) { paintedBody = false; break; }
            if (paintedBody) {
                ringFrames1562 = painted;
                ringBodies1562 = new SpriteRenderer[marks.Count];
                for (int i = 0; i < ringBodies1562.Length; i++) {
                    ringBodies1562[i] = Art.Renderer(transform, "RingBody1562", painted[0], Art.SpriteMat, sort + 1);
                    ringBodies1562[i].enabled = false; // hidden until the ring fires
                }
            }
        }
        // Light radius is 1.4× the hazard radius, capped at 500.
        Lights.Attach(transform, tint, Mathf.Min(radius * 1.4f, 500f), 0.45f);
        Draw();
    }
    /// <summary>
    /// Returns false once the hazard has ended, after which it has already been destroyed.
    /// </summary>
    public bool Tick(float dt) {
        // Unity's overloaded == catches a component that was destroyed but is still referenced.
        if (this == null) return false;
        // Ends with the owner missing or dead, finaleNext at 0 or above, or the hero dead.
        if (owner == null || owner.dead || owner.finaleNext >= 0 || owner.game.hero.dead) {
            End(); return false;
        }
        var g = owner.game;
        age += dt;
        // Moves at most 900 units per second toward the hero until `trackFor022` seconds of age.
        if (shape == "lock" && age < trackFor022) // the lock follows the hero while tracking
            transform.position = Vector2.MoveTowards(transform.position, g.hero.Position, dt * 900f);
        // A deletion clock keeps the cover alert up until shortly after it lands.
        if (shape == "deletion" && age < warning)
            CoverAlertUntil022 = Mathf.Max(CoverAlertUntil022, Time.time + (warning - age) + .3f);
        if (age >= warning) {
            if (!activated) {
                activated = true;
                // Burst radius is capped at 160 and raised 20 units above the centre.
                g.Burst((Vector2)transform.position + new Vector2(0, 20), Mathf.Min(radius, 160), tint, .5f, 5);
                g.sound.Play(shape == "portal" ? "spell" : "boss");
                if (lethal022) owner.OneShotFired022();
                // A portal spawns its summon and ends on activation without ever dealing damage.
                if (shape == "portal") { owner.SpawnMutation(summonKind, transform.position); End(); return false; }
            }
            // With warning 1.5 and lifetime 2 the hazard ends at the first tick past age 3.5.
            if (age > warning + lifetime) { End(); return false; }
            // Fractures hit again every second while lit.
            if (shape == "fracture" && age >= pulseAt) { hit = false; pulseAt = age + 1f; }
            var hero = g.hero;
            // Both the shape test and a clear line from the centre to the hero are needed.
            if (!hit && Threatens(hero.Position)
                && g.world.ClearSight(transform.position, hero.Position)) {
                // Only a hit that lands counts; a hazard behind a wall deals nothing.
                hit = true; float pre = hero.hp;
                // A one-shot deals at least 100× the hero's max hp.
                hero.TakeDamage(lethal022 ? Mathf.Max(damage, hero.maxHp * 100f) : damage,
                    transform.position, false, "magic");
                // Grants .28 s of invincibility only if hp actually fell and the hero lived,
                // keeping any longer value.
                if (hero.hp < pre && !hero.dead) // a short grace after a survived hit
                    hero.invincible = Mathf.Max(hero.invincible, .28f);
            }
        }
        Draw();
        return true;
    }
    void End() {
        if (shape == "portal") PendingPortals = Mathf.Max(0, PendingPortals - 1);
        Destroy(gameObject);
    }
    /// <summary>
    /// `d` is the offset from the hazard centre; `at` itself is compared only against havens.
    /// </summary>
    bool Threatens(Vector2 at) {
        Vector2 d = at - (Vector2)transform.position;
        switch (shape) {
            // The beam covers the segment from 55 to `radius` along the aim; with radius 600 and
            // width 68, the offset (300, 60) is 60 away and is hit.
            case "beam": return Vector2.Distance(V.ClosestOnSegment(d, aim * 55f, aim * radius), d) < width;
            case "ring": // a gap around the aim gives a safe side to commit to
                // No danger within .72 rad (about 41°) either side of the aim.
                if (Mathf.Abs(Mathf.DeltaAngle(V.Angle(d) * Mathf.Rad2Deg, V.Angle(aim) * Mathf.Rad2Deg)) < .72f * Mathf.Rad2Deg) return false;
                // The band expands from 75 to `radius` over the lifetime; before the warning ends
                // the clamp keeps it at 75.
                float r = Mathf.Lerp(75f, radius, Mathf.Clamp01((age - warning) / lifetime));
                return Mathf.Abs(d.magnitude - r) < width;
            case "scythe":
                // A cone of about ±73.7° around the aim, since acos(.28) ≈ 73.7°.
                return d.magnitude < radius && Vector2.Dot(aim, d.normalized) > .28f;
            case "purge": // everything except the marked wedge is afire
                return d.magnitude < radius &&
                    Mathf.Abs(Mathf.DeltaAngle(V.Angle(d) * Mathf.Rad2Deg, V.Angle(aim) * Mathf.Rad2Deg)) > safeHalfDeg022;
            case "deletion": // havens are safe to their own radius
                // Any haven within `havenRadius022` cancels the threat before the disc test.
                if (havens022 != null) foreach (var haven in havens022)
                    if (Vector2.Distance(at, haven) < havenRadius022) return false;
                return d.magnitude < radius;
            default: return d.magnitude < radius;
        }
    }

    // Turns this hazard into a one-shot kill with its own warning art.
    public void MakeOneShot022(float safeHalfDeg) {
        lethal022 = true; safeHalfDeg022 = safeHalfDeg;
        // Hides the normal strip; only a deletion keeps its glow, retextured below.
        glow.enabled = shape == "deletion"; fx.enabled = false;
        int sort = -30780;
        if (shape == "purge") {
            // The danger arc is split into four wedges; with safeHalfDeg 40, span is 70 and wedge
            // centres sit at aim + 75°, 145°, 215° and 285°, the last ending at 320°.
            float span = (360f - 2f * safeHalfDeg) / 4f;
            purgeBodyAngles1568 = new float[4];
            for (int i = 0; i < 4; i++) {
                var wedge = Art.Renderer(transform, "PurgeDanger", DangerWedge1793(span * .5f), Art.AdditiveMat, sort + 2);
                float deg = V.Angle(aim) * Mathf.Rad2Deg + safeHalfDeg + span * (i + .5f);
                purgeBodyAngles1568[i] = deg;
                wedge.transform.localRotation = Quaternion.Euler(0, 0, deg);
                oneShotArt022.Add(wedge);
            }
            // Added after the four danger wedges, so the safe wedge is index 4 and the rim index
            // 5.
            var safe = Art.Renderer(transform, "PurgeSafe", HostileVfx.WedgeFor(safeHalfDeg), Art.AdditiveMat, sort + 3);
            var rim = Art.Renderer(transform, "PurgeSafeRim", HostileVfx.WedgeRimFor(safeHalfDeg), Art.AdditiveMat, sort + 4);
            foreach (var r in new[] { safe, rim }) {
                r.transform.localRotation = Quaternion.Euler(0, 0, V.Angle(aim) * Mathf.Rad2Deg);
                oneShotArt022.Add(r);
            }
        } else if (shape == "lock") {
            // Order is ring at index 0, ticks at 1–4, core at 5, matching DrawOneShot022.
            oneShotArt022.Add(Art.Renderer(transform, "LockRing", Art.Ring, Art.AdditiveMat, sort + 3));
            for (int i = 0; i < 4; i++) {
                var tick = Art.Renderer(transform, "LockTick", Art.Square, Art.AdditiveMat, sort + 4);
                tick.transform.localRotation = Quaternion.Euler(0, 0, i * 90);
                oneShotArt022.Add(tick);
            }
            oneShotArt022.Add(Art.Renderer(transform, "LockCore", Art.Glow, Art.AdditiveMat, sort + 2));
        } else if (shape == "deletion") {
            glow.sprite = DangerBed1793();
            // The wave is index 0; cover shadows and haven rings added later follow it.
            oneShotArt022.Add(Art.Renderer(transform, "DeletionWave", HostileVfx.ShockThin, Art.AdditiveMat, sort + 4));
        }
        var painted = ProjectileBodies1336.Impact(true);
        bool paintedBody = painted != null && painted.Length == 16;
        if (paintedBody) foreach (var f in painted)
            if (!f || !f.texture || f.texture.width != 1024 || f.texture.height != 1024 ||
                f.rect.width != 254f || f.rect.height != 254f) { paintedBody = false; break; }
        // Body counts: four for a purge, one for a lock, twelve for a deletion, none for other
        // shapes.
        int bodies = shape == "purge" ? 4 : shape == "lock" ? 1 : shape == "deletion" ? 12 : 0;
        if (paintedBody && bodies > 0) {
            oneShotFrames1568 = painted;
            oneShotBodies1568 = new SpriteRenderer[bodies];
            for (int i = 0; i < bodies; i++) {
                oneShotBodies1568[i] = Art.Renderer(transform, "OneShotBody1568", painted[0], Art.SpriteMat, sort);
                oneShotBodies1568[i].enabled = false;
            }
        }
        Draw();
    }
    public void TrackHero022(float seconds) { trackFor022 = seconds; }
    /// <summary>
    /// Copies both lists and draws a shadow wedge on each monolith, pointing away from the hazard
    /// centre, then rebuilds the cover markers.
    /// </summary>
    public void SetCover022(List<Vector2> leePoints, List<Vector2> monolithCentres) {
        cover022 = new List<Vector2>(leePoints);
        monoliths022 = new List<Vector2>(monolithCentres);
        int sort = -30777;
        foreach (var m in monoliths022) {
            var shadow = Art.Renderer(transform, "CoverShadow", HostileVfx.WedgeFor(16f), Art.AdditiveMat, sort);
            Vector2 d = m - (Vector2)transform.position;
            shadow.transform.position = m;
            shadow.transform.localRotation = Quaternion.Euler(0, 0, V.Angle(d) * Mathf.Rad2Deg);
            Art.Fit(shadow, Vector2.one * 460f);
            oneShotArt022.Add(shadow);
        }
        BuildCoverTargets1824();
        Draw();
    }
    public void SetHavens022(List<Vector2> havens, float havenRadius) {
        havens022 = new List<Vector2>(havens);
        havenRadius022 = havenRadius;
        int sort = -30777;
        foreach (var p in havens022) {
            var mark = Art.Renderer(transform, "Haven", Art.Ring, Art.AdditiveMat, sort);
            mark.transform.position = p;
            // Each haven ring is fitted to 2.1× the safe radius.
            Art.Fit(mark, Vector2.one * havenRadius * 2.1f);
            oneShotArt022.Add(mark);
        }
        Draw();
    }
    // Whether the hero escapes standing still at `p`.
    public bool IsSafe022(Vector2 p) { return !Threatens(p) || (owner != null && !owner.game.world.ClearSight(transform.position, p)); }
    // The nearest point that is safe from this one-shot, or null when the shape offers none.
    public Vector2? SafePoint022(Vector2 from) {
        Vector2 centre = transform.position;
        Vector2 d = from - centre;
        switch (shape) {
            case "purge": {
                // Distance is clamped to 140–420 and the angle to within safeHalfDeg − 14 (at
                // least 4) of the aim; with safeHalfDeg 40, a hero 90° off at 600 is sent to aim +
                // 26° at 420.
                float dist = Mathf.Clamp(d.magnitude, 140f, 420f);
                float mid = V.Angle(aim) * Mathf.Rad2Deg;
                float limit = Mathf.Max(4f, safeHalfDeg022 - 14f);
                float off = Mathf.Clamp(Mathf.DeltaAngle(mid, V.Angle(d) * Mathf.Rad2Deg), -limit, limit);
                return centre + V.FromAngle((mid + off) * Mathf.Deg2Rad) * dist;
            }
            case "lock":
                // Straight out from the centre along the hero's direction, 70 units past the
                // radius.
                return centre + (d.sqrMagnitude > 1f ? d.normalized : Vector2.right) * (radius + 70f);
            case "deletion": {
                // Havens are preferred over cover points; the nearest is picked by squared
                // distance and is not rechecked with IsSafe022.
                var options = havens022 ?? cover022;
                if (options == null || options.Count == 0) return null;
                var best = options[0];
                foreach (var p in options) if ((p - from).sqrMagnitude < (best - from).sqrMagnitude) best = p;
                return best;
            }
            default: return null;
        }
    }
    /// <summary>
    /// Distance the hero must travel to be safe; 0 when already safe or when the shape offers no
    /// point.
    /// </summary>
    public float OneShotEscape022(Vector2 point) {
        if (IsSafe022(point)) return 0f;
        var e = SafePoint022(point);
        return e == null ? 0f : Vector2.Distance(point, e.Value);
    }
    void DrawOneShot022(bool waiting, float progress) {
        DrawCoverTargets1824(waiting);
        // Progress through the lit phase, with the lifetime floored at .05.
        float a = Mathf.Clamp01((age - warning) / Mathf.Max(.05f, lifetime));
        // The pulse doubles its speed past 70% of the warning.
        float pulse = .5f + .5f * Mathf.Sin(age * (progress > .7f ? 18 : 9));
        Color red = V.Hex("ff3b2b"), blue = V.Hex("58e6ff");
        if (oneShotBodies1568 != null) for (int i = 0; i < oneShotBodies1568.Length; i++) {
            var body = oneShotBodies1568[i];
            body.enabled = !waiting;
            if (waiting) continue;
            // Steps through the 16 frames over the lifetime.
            body.sprite = oneShotFrames1568[Mathf.Clamp((int)(a * 16f), 0, 15)];
            body.color = V.A(red, .7f * (1f - a));
            if (shape == "purge") {
                float deg = purgeBodyAngles1568[i];
                body.transform.localPosition = V.FromAngle(deg * Mathf.Deg2Rad) * (radius * .45f);
                body.transform.localRotation = Quaternion.Euler(0, 0, deg);
                Art.Fit(body, Vector2.one * Mathf.Min(radius * .32f, 360f));
            } else if (shape == "lock") {
                body.transform.localPosition = Vector2.zero; Art.Fit(body, Vector2.one * radius * 1.2f);
            } else if (shape == "deletion") { // a ring of marks closing inward
                float ang = i * Mathf.PI * 2f / oneShotBodies1568.Length;
                body.transform.localPosition = V.FromAngle(ang) * Mathf.Lerp(100f, radius, a);
                body.transform.localRotation = Quaternion.Euler(0, 0, ang * Mathf.Rad2Deg);
                Art.Fit(body, Vector2.one * Mathf.Min(radius * .15f, 200f));
            }
        }
        switch (shape) {
            case "purge": { // everything except one wedge is about to burn
                float danger = radius / .97f;
                for (int i = 0; i < oneShotArt022.Count; i++) {
                    var r = oneShotArt022[i];
                    Art.Fit(r, Vector2.one * danger * 2f);
                    // Indexes 4 and beyond are the safe wedge and its rim; the others are the
                    // danger wedges.
                    bool safe = i >= 4;
                    r.color = safe
                        ? V.A(blue, waiting ? (i == 4 ? .32f : .55f + .3f * pulse) : .4f * (1f - a))
                        : V.A(red, waiting ? .14f + .34f * progress * (.6f + .4f * pulse) : .85f * (1f - a));
                }
                break;
            }
            case "lock": { // the ring closes on the hero; the ticks mark the way out
                bool close = age >= trackFor022;
                Color c = close ? Color.Lerp(red, Color.white, .35f + .3f * pulse) : V.A(red, .55f + .3f * pulse);
                // While tracking, reach shrinks from 2.5× to 2× the radius; once lit it grows to
                // 4× by the end.
                float reach = radius * 2f * (waiting ? (close ? 1f : 1.25f - .25f * Mathf.Clamp01(age / Mathf.Max(.1f, trackFor022))) : 1f + a);
                for (int i = 0; i < oneShotArt022.Count; i++) {
                    var r = oneShotArt022[i];
                    if (i == 0) { Art.Fit(r, Vector2.one * reach); r.color = V.A(c, waiting ? c.a : 1f - a); continue; }
                    if (i <= 4) { // one tick on each cardinal
                        float ang = (i - 1) * Mathf.PI * .5f;
                        // Ticks sit at .62 of the ring's reach, one per cardinal direction.
                        r.transform.localPosition = V.FromAngle(ang) * reach * .62f;
                        Art.Fit(r, new Vector2(reach * .22f, close ? 7f : 4f));
                        r.color = V.A(c, waiting ? .9f : 1f - a);
                        continue;
                    }
                    Art.Fit(r, Vector2.one * reach * .9f);
                    r.color = V.A(red, waiting ? .1f + .25f * progress : .8f * (1f - a));
                }
                break;
            }
            case "deletion": { // the ring and the safe marks light together
                glow.transform.localPosition = Vector2.zero;
                Art.Fit(glow, Vector2.one * radius * 2f * 1.25f);
                glow.color = V.A(red, waiting ? .06f + .3f * progress * (.7f + .3f * pulse) : .5f * (1f - a));
                for (int i = 0; i < oneShotArt022.Count; i++) {
                    var r = oneShotArt022[i];
                    if (i == 0) { // the wave appears once the ring fires
                        // The wave has zero size and alpha while waiting, then expands from 200 to
                        // twice the radius.
                        Art.Fit(r, Vector2.one * (waiting ? 0f : Mathf.Lerp(200f, radius * 2f, a)));
                        r.color = V.A(Color.Lerp(red, Color.white, .4f), waiting ? 0f : 1f - a);
                    } else {
                        r.color = V.A(blue, waiting ? .3f + .45f * pulse * progress : .35f * (1f - a));
                        // Entries after the wave are shown only when no cover points are set.
                        r.enabled = cover022 == null || cover022.Count == 0;
                    }
                }
                break;
            }
        }
    }
    void Draw() {
        bool warn = age < warning;
        // Rises from 0 to 1 over the warning.
        float warmth = Mathf.Clamp01(age / Mathf.Max(warning, .01f));
        Color c = warn ? V.A(tint, .34f + warmth * .38f) : V.A(V.Lighten(tint, 0.3f), .78f);
        // Fracture and portal loop at 12 frames per second; other shapes play the eight frames
        // once over the lifetime, so with lifetime 1 at .5 s lit the index is 4.
        int index = warn ? 0 : shape == "fracture" || shape == "portal" ? (int)((age - warning) * 12) % 8
                                                                    : Mathf.Clamp((int)((age - warning) / Mathf.Max(.08f, lifetime) * 8), 0, 7);
        if (lethal022) { DrawOneShot022(warn, warmth); return; }
        if ((shape == "portal" && paintedPortal1562) & warn)
            // a painted portal plays its strip during the warning
            index = Mathf.Clamp((int)(warmth * 8), 0, 7);
        fx.sprite = Frame(shape, index);
        fx.color = V.A(Color.Lerp(Color.white, tint, .8f), warn ? .22f : .7f);
        float a = shape == "beam" || shape == "scythe" ? V.Angle(aim) * Mathf.Rad2Deg : 0f;
        switch (shape) {
            case "beam": {
                // The glow spans from 55 to `radius`; radius 655 gives length 600 centred 355
                // along the aim.
                float len = radius - 55; var mid = aim * (radius + 55) * .5f;
                glow.transform.localPosition = mid; glow.transform.localRotation = Quaternion.Euler(0, 0, a);
                Art.Fit(glow, new Vector2(len, width * 2)); glow.color = V.A(tint, warn ? .12f + .2f * warmth : .4f);
                fx.transform.localPosition = mid; fx.transform.localRotation = Quaternion.Euler(0, 0, a);
                Art.Fit(fx, new Vector2(len, width * 3.6f));
                break;
            }
            case "ring": {
                float r = warn ? radius : Mathf.Lerp(75f, radius, Mathf.Clamp01((age - warning) / lifetime));
                glow.enabled = false; fx.enabled = false;
                // Marks cover the arc outside the same .72 rad gap that Threatens leaves open.
                float from = V.Angle(aim) + .72f, to = V.Angle(aim) + Mathf.PI * 2f - .72f;
                for (int i = 0; i < marks.Count; i++) {
                    // Dividing by count − 1 puts the first and last marks exactly on the gap's
                    // edges.
                    float at = Mathf.Lerp(from, to, i / (marks.Count - 1f));
                    var pos = V.FromAngle(at);
                    marks[i].transform.localPosition = pos * r; marks[i].transform.localRotation = Quaternion.Euler(0, 0, at * Mathf.Rad2Deg);
                    Art.Fit(marks[i], new Vector2(warn ? 18 : 30, warn ? 5 : width * .6f)); marks[i].color = c;
                    if (ringBodies1562 != null) { // painted shell over each mark once lit
                        var body = ringBodies1562[i];
                        body.enabled = !warn;
                        if (!warn) {
                            body.sprite = ringFrames1562[Mathf.Clamp((int)((age - warning) / Mathf.Max(.08f, lifetime) * 16), 0, 15)];
                            body.transform.localPosition = marks[i].transform.localPosition;
                            body.transform.localRotation = marks[i].transform.localRotation;
                            Art.Fit(body, new Vector2(30, width * .6f)); body.color = c;
                        }
                    }
                }
                break;
            }
            case "scythe":
                glow.enabled = false;
                fx.transform.localRotation = Quaternion.Euler(0, 0, a); fx.transform.localPosition = aim * radius * .5f;
                Art.Fit(fx, Vector2.one * radius * 1.4f);
                // ±1.28 rad (about ±73°) roughly matches the scythe's cone in Threatens.
                float lo = V.Angle(aim) - 1.28f, hi = V.Angle(aim) + 1.28f; // marks along the cleave's edge
                for (int i = 0; i < marks.Count; i++) { float at = Mathf.Lerp(lo, hi, i/(marks.Count-1f));
                    marks[i].transform.localPosition = V.FromAngle(at) * radius;
                    marks[i].transform.localRotation = Quaternion.Euler(0,0,at*Mathf.Rad2Deg+90);
                    Art.Fit(marks[i], new Vector2(radius*.2f, warn?4:12)); marks[i].color = c; }
                break;
            default: // a ground circle
                glow.transform.localPosition = Vector2.zero;
                Art.Fit(glow, Vector2.one * radius * 2.2f);
                glow.color = V.A(tint, warn ? .1f + .25f * warmth : .45f);
                // A star's strip descends from 200 units above the centre onto it during the
                // warning.
                fx.transform.localPosition = new Vector3(0, shape == "star" && warn ? 200f * (1f - warmth) : 0f);
                Art.Fit(fx, Vector2.one * radius * 2.25f);
                break;
        }
    }
}
}
