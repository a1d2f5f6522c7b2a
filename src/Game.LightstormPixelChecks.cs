/*
 * Runs in-game self-checks and campaign transitions for the game. The legacy item check builds
 * inactive temporary heroes from fixture JSON for old items. It verifies that their perks, set
 * ranks and stats survive equipping and a save round trip, then puts the profile memory back and
 * confirms the profile file is unchanged. The pixel helpers read render textures back to the CPU,
 * and the staff sampling method uses them to compare isolated and composed renders frame by frame.
 * The campaign methods gate entry, start New Game Plus and farming runs, and finish them. They
 * share `Prefs`, `chosen`, `hero`, `FarmingActive` and `replayObservedSeconds`, and they roll
 * prefs back whenever a save fails.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace SeltaVik
{
    public partial class Game : MonoBehaviour
    {
        private void LegacySignatureCompatibilityChecks002()
        {
            // Refuses to run against a profile whose file name matches the regular save name, or
            // while the endgame preview is active, because the method goes on to create heroes and
            // equip items. It records a failed check rather than silently skipping.
            if (System.IO.Path.GetFileName(Prefs.FilePath) == "seltavik_save.json" || EndgamePreview.Active)
            { Check(false, "Legacy item fixture requires native LootMap's isolated test namespace"); return; }
            // Captures the selected hero, the chosen kind, a JSON snapshot, the prefs, the save
            // flags and the raw file text, so that the checks after the `finally` block can prove
            // nothing leaked.
            Hero mine = hero; string previous = chosen;
            string heroBefore = Json.Write(mine.Snapshot());
            var prefsBefore = NgCapturePrefs001(); bool dirtyBefore = saveDirty; float timerBefore = saveTimer;
            string file = Prefs.FilePath; string fileBefore = System.IO.File.Exists(file) ? System.IO.File.ReadAllText(file) : null;
            // Every temporary GameObject is added here, so that the `finally` block can destroy it
            // even when a check throws partway through.
            var created = new List<GameObject>(); int cases = 0;
            try
            {
                foreach (string kind in LegacyItemFixture002.Heroes)
                {
                    // The object is deactivated before the Hero component is added, and Unity
                    // defers `Awake`/`OnEnable` on inactive objects, so the fixture hero never
                    // runs as a live scene participant.
                    var go = new GameObject("LegacyItemFixture002_" + kind); go.SetActive(false); created.Add(go);
                    Hero h = go.AddComponent<Hero>(); h.Setup(this, kind);
                    foreach (var fixture in LegacyItemFixture002.Cases())
                    {
                        // Each fixture belongs to exactly one hero kind, and only the fixtures for
                        // the current temporary hero are exercised here.
                        if (fixture.hero != kind) continue;
                        // The fixture is parsed into a raw dictionary only to prove that the
                        // stored JSON truly predates both new fields. The item itself is built
                        // from a separate parse on the next line.
                        var raw = J.Obj(Json.Parse(fixture.json));
                        Check(!J.Has(raw, "signature_version") && !J.Has(raw, "unique"), "Actual old shape lacks both new fields " + fixture.label);
                        Item old = Item.FromData(Json.Parse(fixture.json));
                        // `Preserved` compares the loaded item with the fixture text. A
                        // `signatureVersion` of 0 is how an old item is told apart from version 1
                        // items.
                        Check(LegacyItemFixture002.Preserved(old, fixture.json) && old.signatureVersion == 0, "Old identity/rolls/name/calibration/tiers/rerolls retained " + fixture.label);
                        // The expected perk and rank come from the fixture helper rather than
                        // `ItemCatalog`, so a catalog change that alters old items fails here
                        // instead of matching itself.
                        string oldPerk = LegacyItemFixture002.ExpectedPerk(kind, old.kind); int oldRank = LegacyItemFixture002.ExpectedRank(old.rarity);
                        Perk oldPassive = ItemCatalog.PerkOf(old, kind);
                        Check(oldPassive != null && oldPassive.id == oldPerk && oldPassive.value == oldRank, "Independent old perk/rank " + fixture.label);
                        // An old item is bound to its original hero class, so asking for its perk
                        // under any other hero must return null.
                        foreach (string other in LegacyItemFixture002.Heroes) if (other != kind) Check(ItemCatalog.PerkOf(old, other) == null, "Old class binding rejects other hero " + fixture.label + " / " + other);
                        // `BindPerk` is run on purpose, and the next check proves that it leaves
                        // the old item's stored values untouched.
                        ItemCatalog.BindPerk(old, kind);
                        Check(LegacyItemFixture002.Preserved(old, fixture.json), "Binding owned old gear does not apply new names/version " + fixture.label);
                        // The loadout built from the fixture must place the item in the backpack
                        // first. Equipping it with an empty slot string must then succeed.
                        h.Restore(LegacyItemFixture002.Loadout(fixture)); Check(h.Source(old.uid) == "backpack" && h.Equip(old.uid, ""), "Actual old JSON Restore/Equip succeeds " + fixture.label);
                        h.RecalculateEquipment(); Item equipped = h.ItemById(old.uid);
                        // After recalculation the hero must hold exactly one perk, the old one at
                        // its old rank, so no new signature perk is added on top.
                        Check(h.perks.Count == 1 && h.perks.TryGetValue(oldPerk, out int rank) && rank == oldRank, "Actual own Hero recalculation keeps old perk only " + fixture.label);
                        Check(LegacyItemFixture002.Preserved(equipped, fixture.json), "Actual equipped old item values retained " + fixture.label);
                        Check(!SignatureCatalog.IsUnique(equipped), "Old pink/set gear gets no new unique limit " + fixture.label);
                        // Set membership is checked only for fixtures flagged as set pieces. One
                        // equipped piece must count as rank 1 in `SetRanks`.
                        if (fixture.set) { Check(h.SetRanks.TryGetValue(equipped.setId, out int pieces) && pieces == 1, "Actual original set membership retained " + fixture.label); }
                        // Reads Hero's private `perfected` set through reflection. If that field
                        // is renamed or retyped, `GetField` returns null and this line throws
                        // instead of failing a check.
                        var perfected = (HashSet<string>)typeof(Hero).GetField("perfected", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(h);
                        // The "execution" entry must be present exactly when the old item's rarity
                        // is 5, and absent for every other rarity.
                        Check(perfected.Contains("execution") == (old.rarity == 5), "Actual old Perfected perk retained " + fixture.label);
                        // The snapshot is written to JSON text and parsed back before `Restore`,
                        // so the reload goes through the same string form a save file would. The
                        // stats string is taken before and after for comparison.
                        string before = LegacyHeroStats002(h); var save = h.Snapshot(); h.Restore(J.Obj(Json.Parse(Json.Write(save))));
                        string afterRun = LegacyHeroStats002(h);
                        Check(afterRun == before && LegacyItemFixture002.Preserved(h.ItemById(old.uid), fixture.json), "Actual save JSON/Restore keeps own stats and old item " + fixture.label);
                        // The reload must also keep gold at 321 and potions at 2 alongside the
                        // perk rank, which shows that non-item build values survive.
                        Check(h.perks.TryGetValue(oldPerk, out rank) && rank == oldRank && h.gold == 321 && h.potions == 2, "Actual reload retains perk rank and non-item build values " + fixture.label);
                        cases++;
                    }
                    // Freshly made items for every loot kind of the hero must come out as version
                    // 1, survive a JSON round trip byte for byte, and carry the Legendary
                    // signature perk listed for that hero and loot kind.
                    foreach (string loot in ItemCatalog.LootKinds(kind))
                    {
                        Item first = ItemCatalog.Make(loot, 3, false, kind, 30, 30); Item second = Item.FromData(Json.Parse(Json.Write(first.ToData())));
                        SignatureCatalog.Entry spec = SignatureCatalog.Legendary(kind, loot);
                        Check(first.signatureVersion == 1 && second.signatureVersion == 1 && Json.Write(first.ToData()) == Json.Write(second.ToData()) && spec != null && ItemCatalog.PerkOf(second, kind)?.id == spec.id, "Separate NEW v1 Legendary creation/roundtrip " + kind + " / " + loot);
                    }
                }
            }
            finally
            {
                // Each object is deactivated before `Destroy` because Unity defers destruction
                // until the end of the frame. Deactivating stops the objects from acting in
                // between.
                foreach (var fixtureObject in created) { fixtureObject.SetActive(false); UnityEngine.Object.Destroy(fixtureObject); }
                // Prefs and the save dirty flag and timer are restored even when a check throws,
                // so that a failed run cannot schedule a save of fixture data.
                NgRestorePrefs001(prefsBefore); saveDirty = dirtyBefore; saveTimer = timerBefore;
            }
            // These checks run after the `finally` block, so they judge the restored state: the
            // same hero object, the same chosen kind, an identical snapshot and equivalent prefs.
            Check(hero == mine && chosen == previous && Json.Write(mine.Snapshot()) == heroBefore && NgPrefsEquivalent001(prefsBefore), "Legacy temporary heroes leave selected hero and profile memory exact");
            // If no file existed before, none may exist now. Otherwise its text must match
            // exactly.
            Check(Prefs.FilePath == file && (fileBefore == null ? !System.IO.File.Exists(file) : System.IO.File.ReadAllText(file) == fileBefore), "Legacy item method writes no profile file");
            Log("LEGACY_SIGNATURE_COMPATIBILITY002 cases=" + cases + " true_missing_fields=1 actual_inactive_hero_APIs=1 native_fixture_only=1");
        }
        /// <summary>
        /// Serializes the stats that recalculation derives into one JSON string, so that before and
        /// after states can be compared with a single string equality.
        /// </summary>
        private static string LegacyHeroStats002(Hero h)
        { return Json.Write(new Dictionary<string, object> { { "max_hp", h.maxHp }, { "armor", h.armor }, { "bonus", h.bonus }, { "crit", h.crit }, { "cooldown", h.cooldownFactor }, { "attributes", h.attributes }, { "perks", h.perks }, { "set_ranks", h.SetRanks } }); }
        /// <summary>
        /// Copies the pixels of a render texture into a temporary readable texture and returns them
        /// in Unity's bottom-up row order. When `capture` is given, it also writes a PNG named
        /// after it into `OutDir`. The previously active render target is always restored, and the
        /// temporary texture is always destroyed.
        /// </summary>
        private Color32[] LightstormReadPixels016(RenderTexture surface, string capture = null)
        {
            var previous = RenderTexture.active;
            Texture2D sample = null;
            try
            {
                // The readback texture is RGBA32 with no mipmaps and has the same size as the
                // surface, so the returned array has exactly width × height entries.
                sample = new Texture2D(surface.width, surface.height, TextureFormat.RGBA32, false);
                RenderTexture.active = surface;
                // `ReadPixels` copies from `RenderTexture.active`, which is why the surface is
                // made active on the line before.
                sample.ReadPixels(new Rect(0, 0, sample.width, sample.height), 0, 0); sample.Apply();
                Color32[] pixels = sample.GetPixels32();
                if (capture != null)
                    System.IO.File.WriteAllBytes(System.IO.Path.Combine(OutDir(), capture + ".png"), sample.EncodeToPNG());
                return pixels;
            }
            finally
            {
                // Putting the earlier active target back keeps this readback from redirecting
                // later rendering or other `ReadPixels` calls.
                RenderTexture.active = previous;
                if (sample) UnityEngine.Object.Destroy(sample);
            }
        }
        /// <summary>
        /// Blits any texture, including a non-readable one, into a temporary sRGB render texture
        /// and reads it back, so that atlas alpha can be inspected on the CPU. Point filtering
        /// keeps each source texel from blending with its neighbours.
        /// </summary>
        private Color32[] LightstormTexturePixels016(Texture texture)
        {
            var linear = new RenderTexture(texture.width, texture.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB) { filterMode = FilterMode.Point };
            linear.Create();
            var previous = RenderTexture.active;
            bool previousWrite = GL.sRGBWrite;
            try
            {
                // sRGB writes are enabled only when the project uses the linear colour space and
                // the target is sRGB. The previous global setting is restored in the `finally`
                // block because it affects all later rendering.
                GL.sRGBWrite = QualitySettings.activeColorSpace == ColorSpace.Linear && linear.sRGB;
                Graphics.Blit(texture, linear);
                return LightstormReadPixels016(linear);
            }
            finally
            { RenderTexture.active = previous; GL.sRGBWrite = previousWrite; linear.Release(); UnityEngine.Object.Destroy(linear); }
        }
        /// <summary>
        /// Returns true if any pixel in a square of the given radius around `source` reaches the
        /// alpha threshold. `source` uses top-down coordinates and is flipped to the bottom-up rows
        /// of the array; for example, with height 320, y=10 becomes row 309. The square is clamped
        /// at the canvas edges.
        /// </summary>
        private static bool LightstormPixelNear016(Color32[] pixels, int width, int height, Vector2 source, int radius = 2, int alpha = 24)
        {
            int x = Mathf.RoundToInt(source.x), y = height - 1 - Mathf.RoundToInt(source.y);
            for (int py = Mathf.Max(0, y - radius); py <= Mathf.Min(height - 1, y + radius); py++)
                for (int px = Mathf.Max(0, x - radius); px <= Mathf.Min(width - 1, x + radius); px++)
                    if (pixels[py * width + px].a >= alpha) return true;
            return false;
        }
        /// <summary>
        /// Counts how many pixels in the 5×5 square around a foot target are opaque in the isolated
        /// leg render and still show a similar colour in the composed frame. The canvas is fixed at
        /// 256×320. For example, isolated (200,100,50,a255) against composed (190,110,60,a250)
        /// gives a distance of 30, which matches. A composed alpha of 240 is skipped, because 240+8
        /// &lt; 255.
        /// </summary>
        private static int LightstormSoleColorMatches016(Color32[] isolated, Color32[] composed, Vector2 target)
        {
            // 319 is the last row of the 320-high canvas, so this flips the top-down target y into
            // the array's bottom-up rows.
            int x = Mathf.RoundToInt(target.x), y = 319 - Mathf.RoundToInt(target.y), matches = 0;
            for (int py = Mathf.Max(0, y - 2); py <= Mathf.Min(320 - 1, y + 2); py++)
            for (int px = Mathf.Max(0, x - 2); px <= Mathf.Min(256 - 1, x + 2); px++)
            {
                Color32 one = isolated[py * 256 + px], full = composed[py * 256 + px];
                // Pixels that are faint in the leg render are ignored. So are pixels that the
                // composed frame covers with noticeably less opacity, since those count as erased
                // rather than mismatched.
                if (one.a <= 40 || full.a + 8 < one.a) continue;
                int distance = Mathf.Abs(one.r - full.r) + Mathf.Abs(one.g - full.g) + Mathf.Abs(one.b - full.b);
                if (distance < 45) matches++;
            }
            return matches;
        }
        /// <summary>
        /// Renders only the hero's body renderer through a temporary disabled camera into a 256×320
        /// target. It then counts pixels with alpha above 40, to prove that the real renderer shows
        /// the composed surface. The layer, camera and target are always undone.
        /// </summary>
        private void LightstormActualBodyCapture016(WholeFigureSurface029 owner, string capture)
        {
            SpriteRenderer bodyRenderer = MotionGet<SpriteRenderer>(hero, "body");
            var bodyBlock = new MaterialPropertyBlock(); bodyRenderer.GetPropertyBlock(bodyBlock);
            // The renderer must be enabled, show the owner's sprite, and have the owner's surface
            // bound as `_MainTex` in its property block. Otherwise the capture would not be
            // testing that surface.
            Check(bodyRenderer.enabled && bodyRenderer.sprite == owner.Visual && bodyBlock.GetTexture("_MainTex") == (Texture)owner.Surface, capture + " actual renderer owns its surface");
            var target = new RenderTexture(256, 320, 16, RenderTextureFormat.ARGB32); target.Create();
            GameObject observer = null; int originalLayer = bodyRenderer.gameObject.layer;
            try
            {
                observer = new GameObject("Lightstorm016 actual body camera");
                var camera = observer.AddComponent<Camera>(); camera.enabled = false; camera.orthographic = true;
                // `orthographicSize` is half the view height, so 0.52 of the full bounds height
                // gives a view 1.04 times as tall as the body, a 2% margin at top and bottom. The
                // aspect of 0.8 matches the 256×320 target.
                camera.orthographicSize = bodyRenderer.bounds.size.y * 0.52f; camera.aspect = 256f / 320f;
                // A culling mask of -2147483648 has only bit 31 set, so the camera sees layer 31
                // alone. That is the layer the body renderer is moved to just before rendering.
                camera.clearFlags = CameraClearFlags.SolidColor; camera.backgroundColor = Color.clear; camera.cullingMask = -2147483648;
                camera.transform.position = new Vector3(bodyRenderer.bounds.center.x, bodyRenderer.bounds.center.y, -20f);
                camera.nearClipPlane = 0.01f; camera.farClipPlane = 100f; camera.targetTexture = target;
                // The camera is disabled, so `Render` draws exactly one frame on demand. The layer
                // change is reverted in the `finally` block.
                bodyRenderer.gameObject.layer = 31; camera.Render();
                Color32[] frame = LightstormReadPixels016(target, capture + "_body"); int composed = 0;
                for (int i = 0; i < frame.Length; i++) if (frame[i].a > 40) composed++;
                Check(composed > 500, capture + " actual camera renders the composed hero; pixels=" + composed);
            }
            finally
            {
                bodyRenderer.gameObject.layer = originalLayer;
                if (observer) UnityEngine.Object.Destroy(observer);
                target.Release(); UnityEngine.Object.Destroy(target);
            }
        }
        /// <summary>
        /// For the "angela" hero, samples every view and motion mode of the complete staff figure.
        /// For each frame it checks that opaque weapon texels land in the rendered surface, clear
        /// the canvas edge and are not erased by the full composite. It also checks that the tip
        /// sits above the grip and that the painted soles keep their colours. The results go into a
        /// JSON report, and the hero's sampling state is always restored at the end.
        /// </summary>
        private void MotionLightstormPixels016()
        {
            if (hero.kind != "angela") return;
            // Heroes that use the painted sprite route go to the painted staff check instead, and
            // this method does not run.
            if (SpriteLibrary.Get("angela").PaintedHero027For("angela")) { MotionPaintedStaff027(); return; }
            // The failed check is recorded first, and the method returns before any owner or
            // motion member is used.
            Check(hero.CompleteStaff029Visible, "Lightstorm016 production complete owner exists");
            if (!hero.CompleteStaff029Visible) return;
            // The gameplay snapshot is compared after every sample, so pose sampling is proven to
            // leave gameplay state unchanged.
            var gameplay = MotionGameplaySnapshot(); var samples = new List<object>();
            // Caches each role texture's pixels, so that the costly blit and readback happens once
            // per texture rather than once per frame.
            var texturePixels = new Dictionary<Texture, Color32[]>();
            try
            {
                // There are 8 views, and each has 16 walk frames plus 12 frames for each cast
                // mode, giving 8 × 40 = 320 samples in all.
                for (int viewIndex = 0; viewIndex < 8; viewIndex++)
                foreach (string mode in new[] { "walk", "stationary_cast", "moving_cast" })
                {
                    // As written, `casting` is false only for `stationary_cast`, and `moving` is
                    // false only for `walk`.
                    int count = mode == "walk" ? 16 : 12; bool casting = mode != "stationary_cast"; bool moving = mode != "walk";
                    for (int index = 0; index < count; index++)
                    {
                        // Walk frames step the phase by 1/32, up to 15/32. Cast frames step it by
                        // 1/24, up to 11/24. The action position is the frame index when `moving`
                        // is true, and 0 otherwise.
                        float phase = mode == "walk" ? index / 32f : index / 24f; float action = moving ? index : 0;
                        // Each view index turns the facing by 45 degrees. Index 0 gives (0,-1),
                        // index 2 gives about (-1,0), and index 4 gives about (0,1).
                        Vector2 facing = new Vector2(-Mathf.Sin(viewIndex * Mathf.PI / 4), -Mathf.Cos(viewIndex * Mathf.PI / 4));
                        string capture = "Lightstorm016 " + LightstormCompleteCatalog029.Views[viewIndex] + " " + mode + " " + index;
                        Check(hero.RenderCompleteStaffSampleForReview016(viewIndex, phase, facing, casting, moving, action), capture + " live pose sampled");
                        var owner = hero.CompleteStaffOwnerForReview016; var motion = hero.CompleteStaffMotionForReview016;
                        bool walkCapture = mode == "walk" && (index == 0 || index == 8);
                        bool castCapture = mode != "walk" && (index == 0 || index == 5 || index == 6 || index == 11);
                        bool movingCapture = viewIndex == 4 && mode == "moving_cast" && index == 4;
                        // PNGs are written only for selected key frames. Every other frame is
                        // checked in memory only.
                        bool capturePixels = walkCapture || castCapture || movingCapture;
                        string stem = "lightstorm016_" + LightstormCompleteCatalog029.Views[viewIndex] + "_" + mode + "_" + index.ToString("00");
                        // Role index 3 is used for the role lookup, the isolated render and
                        // `Affines[3]` below. All three must refer to the same role for the pixel
                        // mapping to be valid.
                        var role = owner.RoleForReview016(viewIndex, 3);
                        Color32[] roleAlphaPixels;
                        if (!texturePixels.TryGetValue(role.Texture, out roleAlphaPixels)) texturePixels[role.Texture] = roleAlphaPixels = LightstormTexturePixels016(role.Texture);
                        int weaponPixels = 0, weaponMissing = 0, paintOnEdge = 0; Vector2 paintMin = new Vector2(float.MaxValue, float.MaxValue), paintMax = new Vector2(float.MinValue, float.MinValue);
                        Color32[] isolation = null;
                        try
                        {
                            owner.RenderRoleForReview016(viewIndex, 3);
                            isolation = LightstormReadPixels016(owner.Surface, capturePixels ? stem + "_staff" : null);
                            var top = role.LogicalTopDown; var atlasTop = role.AtlasTopDown;
                            for (int y = 0; y < (int)top.height; y++) for (int x = 0; x < (int)top.width; x++)
                            {
                                // Converts a logical top-down texel inside the atlas rectangle to
                                // the texture's bottom-up row. For example, with texture height
                                // 512, `atlasTop.y` 10 and y 0, the result is row 501.
                                int atlasY = role.Texture.height - 1 - (int)atlasTop.y - y, alphaIndex = atlasY * role.Texture.width + (int)atlasTop.x + x;
                                if (roleAlphaPixels[alphaIndex].a < 128) continue;
                                // Each texel with alpha of at least 128 is mapped through the pose
                                // affine at its centre, hence the +0.5, to find where it should be
                                // drawn on the surface.
                                weaponPixels++; var drawn = LightstormMotion016.Apply(motion.Pose.Affines[3], new Vector2(top.x + x + .5f, top.y + y + .5f));
                                paintMin = Vector2.Min(paintMin, drawn); paintMax = Vector2.Max(paintMax, drawn);
                                // A drawn texel counts as missing if nothing with alpha of at
                                // least 24 lies within one pixel of it in the isolated render.
                                if (!LightstormPixelNear016(isolation, 256, 320, drawn, 1, 24)) weaponMissing++;
                            }
                            // Counts visible isolated paint inside the 2-pixel border of the
                            // 256×320 canvas, which would mean the staff touches the edge and may
                            // be clipped.
                            for (int y = 0; y < 320; y++) for (int x = 0; x < 256; x++)
                                if ((x < 2 || x > 253 || y < 2 || y > 317) && isolation[y * 256 + x].a > 24) paintOnEdge++;
                        }
                        finally
                        {
                            // The full pose is re-rendered even if the isolated pass throws, so
                            // the shared surface always goes back to the composed figure.
                            owner.Render(viewIndex, motion.Pose, motion);
                        }
                        var composed = LightstormReadPixels016(owner.Surface, capturePixels ? stem + "_surface" : null);
                        int complete = 0;
                        // A pixel counts as erased when the staff is clearly opaque alone but the
                        // composed frame is more than 8 alpha units less opaque there.
                        for (int i = 0; i < isolation.Length; i++)
                            if (isolation[i].a > 40 && composed[i].a + 8 < isolation[i].a) complete++;
                        var soleMatches = new int[2];
                        try
                        {
                            // Each leg is rendered alone, and its colours around the target foot
                            // are compared with the composed frame captured above. The `finally`
                            // block then puts the composite back.
                            for (int leg = 0; leg < 2; leg++)
                            { owner.RenderPaintedLegForReview016(viewIndex, leg); var legPixels = LightstormReadPixels016(owner.Surface, capturePixels ? stem + "_leg" + leg : null); soleMatches[leg] = LightstormSoleColorMatches016(legPixels, composed, motion.TargetFeet[leg]); }
                        }
                        finally { owner.Render(viewIndex, motion.Pose, motion); }
                        Check(weaponPixels > 100 && weaponMissing == 0, capture + " every selected opaque weapon pixel remains in the GPU pole; expected=" + weaponPixels + " missing=" + weaponMissing);
                        Check(paintOnEdge == 0 && complete == 0, capture + " full pole/head have clearance and remain in the final five-role surface; edge=" + paintOnEdge + " erased=" + complete);
                        // Positions are top-down, so a tip y more than 10 below the grip y means
                        // the tip is drawn above the hand.
                        Check(motion.Pose.Tip.y < motion.Grip.y - 10f, capture + " glowing tip points upward");
                        for (int leg = 0; leg < 2; leg++) Check(soleMatches[leg] > 0, capture + " actual isolated painted sole " + leg + " retains matching colors in the final figure; matches=" + soleMatches[leg]);
                        // For cast modes, the motion's action position must equal the frame index
                        // passed in, within 0.0001.
                        if (mode != "walk") MotionNear(motion.ActionPosition, action, capture + " existing twelve-row action mapping", 0.0001f);
                        if (capturePixels) LightstormActualBodyCapture016(owner, stem);
                        MotionGameplayUnchanged(gameplay, capture + " presentation only");
                        samples.Add(new Dictionary<string, object> { { "view", LightstormCompleteCatalog029.Views[viewIndex] }, { "mode", mode }, { "index", index }, { "physical_phase", phase }, { "visual_phase", motion.Phase }, { "action_position", motion.ActionPosition }, { "selected_weapon_role", role.LogicalRgbaSha }, { "source_opaque_weapon_pixels", weaponPixels }, { "missing_painted_weapon_pixels", weaponMissing }, { "paint_on_canvas_edge", paintOnEdge }, { "weapon_pixels_erased_in_full_surface", complete }, { "weapon_painted_bounds", new[] { paintMin.x, paintMin.y, paintMax.x, paintMax.y } }, { "source_soles", new[] { motion.SourceFeet[0].x, motion.SourceFeet[0].y, motion.SourceFeet[1].x, motion.SourceFeet[1].y } }, { "target_soles", new[] { motion.TargetFeet[0].x, motion.TargetFeet[0].y, motion.TargetFeet[1].x, motion.TargetFeet[1].y } }, { "painted_sole_color_matches", soleMatches } });
                    }
                }
                // The report is written only after all 320 samples pass through without an
                // exception.
                string path = System.IO.Path.Combine(OutDir(), "lightstorm_motion_pixels016.json");
                System.IO.File.WriteAllText(path, Json.Write(new Dictionary<string, object> { { "scope", "Actual production surface/body GPU samples; original source pixels, build/contact/ability clocks preserved. Explicit complete body0 visual reuse, two steps per physical stride; no authored-eight-new-poses/manual-clear/AAA/performance/device claim." }, { "samples", samples } }));
            }
            finally { hero.RestoreCompleteStaffSampleAfterReview016(); }
        }
        /// <summary>
        /// True while a campaign farming run is in progress. The farm and observation methods below
        /// both read it and set it.
        /// </summary>
        public bool FarmingActive { get; internal set; }
        /// <summary>
        /// Returns true when campaign entry must stop, after setting and showing the notice. A held
        /// forward-route save takes precedence over the legacy review hold.
        /// </summary>
        bool LegacyCampaignEntryBlocked003(string heroKind, bool destructive)
        {
            if (Prefs.ForwardRouteHeld024)
            { pendingNotice = "The original checkpoint is awaiting its protected forward-route save. Its build, account, choices and earned rewards are retained. No conversion XP or clear was granted. Retry completes the same source-bound transaction before play."; Toast(pendingNotice); return true; }
            // Entry is allowed only when no legacy profile write is held and this hero kind needs
            // no legacy review.
            if (!Prefs.LegacyProfileWriteHeld003 && !CampaignProgression.NeedsLegacyReview(heroKind)) return false;
            pendingNotice = "This shared profile contains an older Inferno character awaiting protected migration or recovery review. Existing Inferno access will be retained for valid owned characters, without checkpoint replay or inferred new clears. Its exact save and backup, builds and account records remain held until the atomic migration and recovery protection succeed. Missing or invalid active ownership requires recovery review.";
            Toast(pendingNotice); return true;
        }
        /// <summary>
        /// Returns the first blocking reason in a fixed priority order, and an empty string when
        /// the transition is allowed. For example, a dead hero in combat reports the safehouse
        /// message, because that test comes before the combat one.
        /// </summary>
        public bool CampaignTransitionSafe(out string reason)
        { reason = Prefs.ForwardRouteHeld024 ? "The original checkpoint is awaiting its protected forward-route save. Its build, account, choices and earned rewards are retained. No conversion XP or clear was granted. Retry completes the same source-bound transaction before play." : Prefs.LegacyProfileWriteHeld003 ? "This shared profile contains an older Inferno character awaiting protected migration or recovery review. Existing Inferno access will be retained for valid owned characters, without checkpoint replay or inferred new clears. Its exact save and backup, builds and account records remain held until the atomic migration and recovery protection succeed. Missing or invalid active ownership requires recovery review." : BrowserPersistence002.StorageUnavailable ? BrowserPersistence002.Notice : BrowserCommitBusy002 ? "Wait for the browser commitment/recovery transaction to finish." : hero == null || hero.dead ? "Load your character and reach a safehouse first." : InDeadnet || InSlam ? "Finish or leave the active endgame run first." : FarmingActive ? "Finish or leave the farming run first." : encounterActive || Enemies().Count > 0 || LookoutPractice ? "Reach safety outside combat first." : !InHaven && mode != GameMode.Complete ? "Begin New Game Plus from either safehouse." : ""; return reason.Length == 0; }
        public bool BeginInfernoNewGamePlus()
        {
            // The commitment journal check comes first, so a pending commitment is reported ahead
            // of any general transition reason.
            string committed; if (!CampaignCommitmentJournal001.CanContinue(chosen, out committed)) { Toast(committed); return false; }
            if (!CampaignTransitionSafe(out string reason)) { Toast(reason); return false; }
            // Prefs are captured before the current hero's snapshot is written into loadouts, so a
            // failed Inferno start can roll back both.
            var before = CampaignProgression.CapturePrefs(); Prefs.loadouts[chosen] = hero.Snapshot();
            // `reason` is reused. On success it may still hold an informational message, which is
            // shown after the run starts.
            if (!CampaignProgression.TryBeginInferno(chosen, out reason)) { CampaignProgression.RestorePrefs(before); Toast(reason); return false; }
            // Clearing the farming flag and the observed time before `StartRun` keeps a previous
            // farm from carrying into the Inferno run.
            FarmingActive = false; replayObservedSeconds = 0f; StartRun(chosen, Prefs.stage, Prefs.encounter, true);
            if (reason.Length > 0) Toast(reason); return true;
        }
        public void ContinueHeroCampaign(string heroKind)
        {
            // The gates run in order: legacy hold, browser transaction, commitment journal, replay
            // route readiness. Each returns early after its own notice.
            if (LegacyCampaignEntryBlocked003(heroKind, false)) return;
            if (BrowserCommitBusy002 || BrowserCampaignBlocked002()) return;
            if (!CampaignCommitmentJournal001.CanContinue(heroKind, out string committed)) { Toast(committed); return; }
            if (!ReplayRouteReady003(heroKind, CampaignProgression.HasFarmingRun(heroKind))) return;
            // Switching heroes during play saves the current hero first. If that save fails, the
            // switch is abandoned so no progress is lost.
            if (hero != null && chosen != heroKind && mode != GameMode.Menu && mode != GameMode.Select)
            { SaveLoadout(true); if (!Prefs.LastSaveSucceeded) { Toast("Your current hero could not be saved; no character switch was made."); return; } }
            // When the forward-route protection takes over, this call stops. The callback it is
            // given re-runs this same method once protection allows it.
            if (ProtectOriginalForward024(heroKind, () => ContinueHeroCampaign(heroKind))) return;
            CampaignProgression.Activate(heroKind); FarmingActive = CampaignProgression.HasFarmingRun(heroKind);
            // Resumes the observed time from the farming run record when one exists, and from the
            // hero's campaign record otherwise. Negative stored values are clamped to 0.
            replayObservedSeconds = Mathf.Max(0f, J.F(FarmingActive ? J.Obj(CampaignProgression.Record(heroKind), "farming_run") : CampaignProgression.Record(heroKind), "observed_seconds", 0f));
            StartRun(heroKind, Prefs.stage, Prefs.encounter, true);
        }
        /// <summary>
        /// Starts a farming replay of an already cleared normal chapter (0 to 5). Prefs are
        /// captured before anything is written, so a failed save leaves the hub unchanged.
        /// </summary>
        public bool BeginCampaignFarm(int chapterIndex)
        {
            string committed; if (!CampaignCommitmentJournal001.CanContinue(chosen, out committed)) { Toast(committed); return false; }
            // When the transition is safe but the account is not eligible, `reason` is empty, so
            // the progression gate explanation is shown instead.
            if (!CampaignTransitionSafe(out string reason) || !EndgameAccount.Eligible(hero)) { Toast(reason.Length > 0 ? reason : CampaignProgression.GateExplanation(chosen)); return false; }
            if (chapterIndex < 0 || chapterIndex > 5 || !CampaignProgression.NormalChapterUnlocked(chosen, chapterIndex)) { Toast("Clear this chapter with this character before farming it."); return false; }
            var before = CampaignProgression.CapturePrefs(); Prefs.loadouts[chosen] = hero.Snapshot(); CampaignProgression.Checkpoint();
            var record = CampaignProgression.Record(chosen); var returnContext = CampaignProgression.CaptureContext();
            // The run gets a unique id (32 hex digits from format "N"), a fresh context starting
            // at encounter 0, and the context to return to on exit.
            record["farming_run"] = new Dictionary<string, object> { { "id", Guid.NewGuid().ToString("N") }, { "chapter", chapterIndex }, { "observed_seconds", 0f }, { "route_schema", 2 }, { "return_context", returnContext }, { "started_difficulty", Difficulty.Current }, { "context", new Dictionary<string, object> { { "stage", chapterIndex }, { "encounter", 0 }, { "seeds", new Dictionary<string, object>() }, { "claimed", new List<object>() }, { "narrative", new Dictionary<string, object>() }, { "gateway", new Dictionary<string, object>() } } } };
            CampaignProgression.Activate(chosen); Prefs.Save(false);
            // The farm is marked active only after the save succeeds. On failure the captured
            // prefs are restored and no run starts.
            if (!Prefs.LastSaveSucceeded) { CampaignProgression.RestorePrefs(before); Toast("Farming entry could not be saved; your hub is unchanged."); return false; }
            FarmingActive = true; replayObservedSeconds = 0f; StartRun(chosen, chapterIndex, 0, true); return true;
        }
        public void LeaveCampaignFarm()
        {
            // Leaving passes `cleared` as false, so no reward is banked, but the return context is
            // still restored.
            if (!FarmingActive || hero == null) return; FinishCampaignFarm(false);
        }
        void FinishCampaignFarm(bool cleared)
        {
            // Without a `farming_run` record there is nothing to finish, and the method returns
            // immediately.
            var record = CampaignProgression.Record(chosen); var active = J.Obj(record, "farming_run"); if (active.Count == 0) return;
            // Captures prefs and Unity's random state, so that a failed save can undo both along
            // with the farming flag.
            var before = CampaignProgression.CapturePrefs(); var rngBefore = UnityEngine.Random.state; var heroSnapshot = hero.Snapshot(); Prefs.loadouts[chosen] = heroSnapshot;
            // The reward is banked at most once per run, guarded by `reward_claimed`. A retry
            // after a failed save is rolled back to the captured prefs and may bank again.
            if (cleared && !J.B(active, "reward_claimed"))
            {
                string rewardId = "campaign-farm:" + chosen + ":" + J.S(active, "id"); int cycle = 1;
                // Seeding from the stage makes the loot roll repeatable for a given stage. The
                // banked amount is 12 + 2 × stage clamped to 0 to 5; for example, stage 3 gives 18
                // and stage 9 gives 22.
                var area = new System.Random(SeedFor(stage));
                var exceptional = EndgameLoot.Make(chosen, cycle, area, "", 3);
                EndgameAccount.Bank(rewardId, new[] { exceptional }, 12 + Mathf.Clamp(stage, 0, 5) * 2);
                active["reward_claimed"] = true;
                record["last_farm_observation"] = new Dictionary<string, object> { { "chapter", stage }, { "active_seconds", replayObservedSeconds }, { "automated", automated }, { "reward_id", rewardId } };
            }
            // The return context is read before `farming_run` is removed, since it lives inside
            // that record.
            var restore = J.Obj(active, "return_context"); record.Remove("farming_run"); FarmingActive = false; CampaignProgression.RestoreContext(restore);
            // If the save fails, prefs, the farming flag and the random state go back to their
            // captured values, the player stays in the run, and no new run starts.
            Prefs.Save(false); if (!Prefs.LastSaveSucceeded) { CampaignProgression.RestorePrefs(before); FarmingActive = true; UnityEngine.Random.state = rngBefore; Toast("Extraction could not be saved. Your run and reward remain pending; retry from safety."); return; }
            StartRun(chosen, Prefs.stage, Prefs.encounter, true);
        }
        /// <summary>
        /// Accumulates time only while farming or on an Inferno campaign. It writes into the
        /// farming run record when farming, otherwise into the hero's campaign record, and that
        /// value is where `ContinueHeroCampaign` resumes from.
        /// </summary>
        void TickCampaignObservation(float dt)
        { if (!FarmingActive && !CampaignProgression.IsInferno(chosen)) return; replayObservedSeconds += dt; var record = CampaignProgression.Record(chosen); (FarmingActive ? J.Obj(record, "farming_run") : record)["observed_seconds"] = replayObservedSeconds; }
    }
}
