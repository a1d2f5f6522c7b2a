/*
 * Builds one SpriteSet of directional animation clips for each character or enemy kind and caches
 * it for the rest of the run. Get first tries a prebuilt rendered atlas, either a single page or a
 * validated multi-page bank. If none loads, a per-kind builder cuts sprites from its own JSON
 * layout, and ApplyFixes then edits frames from the shared anim_fixes declarations. On either path
 * the optional animation prototype clips are merged next, the preview hooks run, and matching
 * "_emissive" textures are attached using the paths that Load recorded. Parsed JSON, texture paths
 * and staff-tip points live in static dictionaries shared by every set.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SeltaVik
{
    // Loads standard JSON {frames:{anim:[{region,margin,atlas}]}} + atlas PNG from
    // Resources/characters/<kind>/ and builds Sprites per clip.
    public static class SpriteLibrary
    {
        /// <summary>
        /// Built sets keyed by kind. Get hands back the same instance on later calls, so any change
        /// made to a returned set is seen by every later caller.
        /// </summary>
        static readonly Dictionary<string, SpriteSet> cache = new Dictionary<string, SpriteSet>();
        /// <summary>
        /// Parsed JSON keyed by resource path, filled by Data.
        /// </summary>
        static readonly Dictionary<string, object> json = new Dictionary<string, object>();
        /// <summary>
        /// Staff-tip points in normalized sprite space, with y measured up from the bottom, keyed
        /// by sprite and shared across every set. The paged bank loader, the animation prototype
        /// and RegisterAnimationRigStaffTip all write here.
        /// </summary>
        static readonly Dictionary<Sprite, Vector2> prototypeStaffTips = new Dictionary<Sprite, Vector2>();
        /// <summary>
        /// Resource path of each texture loaded through Load or as a bank page. AttachEmissive and
        /// MechEmissive3302 append "_emissive" to it, so a texture absent from this map never gets
        /// an emissive twin.
        /// </summary>
        static readonly Dictionary<Texture2D, string> texturePaths = new Dictionary<Texture2D, string>();
        /// <summary>
        /// Read once from the command line when the class is initialised: 0 turns the prototype
        /// off, while 8 or 12 selects that variant.
        /// </summary>
        static readonly int animationPrototypeVariant = PrototypeVariant();
        /// <summary>
        /// When "--no-fixes" is on the command line, ApplyFixes leaves every built set exactly as
        /// its builder made it.
        /// </summary>
        public static readonly bool DisableFixes = Array.Exists(Environment.GetCommandLineArgs(), a => a == "--no-fixes");
        /// <summary>
        /// Counters across all kinds of declared frame edits that were carried out or skipped over
        /// a bad index or rect guard. A swap or offset entry whose clip is absent adds to neither.
        /// </summary>
        public static int FixesApplied;
        public static int FixesSkipped;

        /// <summary>
        /// AnimationStandingPreview003.TryTip gets the first chance to answer. Otherwise a null
        /// frame returns false, and any other frame is looked up in prototypeStaffTips.
        /// </summary>
        internal static bool TryAnimationPrototypeStaffTip(Sprite frame, out Vector2 tip)
        {
            if (AnimationStandingPreview003.TryTip(frame, out tip)) return true;
            return frame != null && prototypeStaffTips.TryGetValue(frame, out tip);
        }

        /// <summary>
        /// Overwrites any tip already stored for the same sprite.
        /// </summary>
        internal static void RegisterAnimationRigStaffTip(Sprite frame, Vector2 tip)
        {
            prototypeStaffTips[frame] = tip;
        }

        /// <summary>
        /// Each texture loaded here is remembered with its path so an emissive twin can later be
        /// found beside it. A null result is not recorded.
        /// </summary>
        static Texture2D Load(string path)
        {
            var t = Resources.Load<Texture2D>(path);
            if (t != null) texturePaths[t] = path;
            return t;
        }
        /// <summary>
        /// For each frame not already mapped, creates an emissive sprite cut from
        /// "&lt;path&gt;_emissive" with the same rect, pivot and pixels-per-unit, so it overlays
        /// the base frame exactly. Painted hero sets are skipped unless MechEmissive3302 confirms
        /// that every one of their textures has a matching twin.
        /// </summary>
        static void AttachEmissive(SpriteSet set)
        {
            if (set.PaintedHero027 && !MechEmissive3302(set)) return;
            // Per-texture cache of the emissive lookup, misses (null) included, so each atlas is
            // tried at most once per call even though many frames share it.
            var seen = new Dictionary<Texture2D, Texture2D>();
            foreach (var clip in set.clips.Values) foreach (var f in clip.frames)
            {
                // A frame shared between clips, or one already mapped, is handled once.
                if (f == null || set.emissive.ContainsKey(f)) continue;
                var tex = f.texture;
                if (!seen.TryGetValue(tex, out var e))
                {
                    e = texturePaths.TryGetValue(tex, out var p) ? Resources.Load<Texture2D>(p + "_emissive") : null;
                    seen[tex] = e;
                }
                // A twin whose size differs would put f.rect on the wrong pixels, so it is
                // ignored.
                if (e == null || e.width != tex.width || e.height != tex.height) continue;
                // f.pivot is in pixels, and dividing by the rect size gives the normalized pivot
                // that Sprite.Create expects. For a 100x200 rect with pivot (50, 70) that is (0.5,
                // 0.35).
                set.emissive[f] = Sprite.Create(e, f.rect, f.pivot / f.rect.size, f.pixelsPerUnit, 0, SpriteMeshType.FullRect);
            }
        }

        /// <summary>
        /// True only for a lyra_mech painted set that meets three conditions: its S walk clip has
        /// exactly eight frames, and every frame texture has both a recorded path and an emissive
        /// twin of identical size. Any gap returns false.
        /// </summary>
        internal static bool MechEmissive3302(SpriteSet set)
        {
            if (set == null || !set.PaintedHero027For("lyra_mech") ||
                !set.TryGetExact("walk", "S", out var walk) || walk.frames.Length != 8) return false;
            var textures = new HashSet<Texture2D>();
            foreach (var clip in set.clips.Values) foreach (var frame in clip.frames)
            { if (frame != null) textures.Add(frame.texture); }
            // A set with no non-null frames has nothing to match.
            if (textures.Count == 0) return false;
            foreach (var tex in textures)
            {
                if (!texturePaths.TryGetValue(tex, out var path)) return false;
                var emissive = Resources.Load<Texture2D>(path + "_emissive");
                if (emissive == null || emissive.width != tex.width ||
                    emissive.height != tex.height) return false;
            }
            return true;
        }

        /// <summary>
        /// Stores the loaded value per path even when it is null, so each path is loaded at most
        /// once per run.
        /// </summary>
        static object Data(string path) { if (!json.TryGetValue(path, out var d)) json[path] = d = Json.LoadAny(path); return d; }
        /// <summary>
        /// Cuts a sprite, at 1 pixel per world unit, from a region given in top-left-origin atlas
        /// pixels. margin.x and margin.y give how far the region sits inside its untrimmed canvas,
        /// and foot is the anchor in that canvas, also measured from the top. Only the margin's
        /// position is read, never its size.
        /// </summary>
        public static Sprite Frame(Texture2D tex, Rect region, Rect margin, Vector2 foot)
        {
            // Unity texture rects start at the bottom, so y is flipped: in a 1024-high texture, a
            // region at y 100 with height 200 becomes rect y 724.
            var rect = new Rect(region.x, tex.height - region.y - region.height, region.width, region.height);
            // fx is the foot's distance from the region's left edge. fy is its distance up from
            // the region's bottom edge, which lies at margin.y + height in canvas coordinates. A
            // 100x200 region with margin at (10, 20) and foot (60, 150) gives fx 50 and fy 70.
            float fx = foot.x - margin.x, fy = margin.y + region.height - foot.y;
            // Normalizes to a 0..1 pivot: (0.5, 0.35) in that example. A foot outside the region
            // yields a value outside 0..1, which places the anchor beyond the sprite's edge.
            var pivot = new Vector2(fx / region.width, fy / region.height);
            return Sprite.Create(tex, rect, pivot, 1f, 0, SpriteMeshType.FullRect);
        }
        /// <summary>
        /// Same cut as the public overload, but uses the given pixels-per-unit instead of 1.
        /// </summary>
        static Sprite Frame(Texture2D tex, Rect region, Rect margin, Vector2 foot, float pixelsPerUnit)
        {
            var rect = new Rect(region.x, tex.height - region.y - region.height, region.width, region.height);
            float fx = foot.x - margin.x, fy = margin.y + region.height - foot.y;
            var pivot = new Vector2(fx / region.width, fy / region.height);
            return Sprite.Create(tex, rect, pivot, pixelsPerUnit, 0, SpriteMeshType.FullRect);
        }
        /// <summary>
        /// Reads the generic layout, where each JSON key is a clip name and each entry has an atlas
        /// rect and an optional margin. Clips whose names start with walk play at 7 fps and loop,
        /// idle loops at 6 fps, and the rest play once at 6 fps. The foot sits at the centre of the
        /// untrimmed canvas, pushed down by footOffset.
        /// </summary>
        static void AddBaseAtlas(SpriteSet set, string folder, float footOffset)
        {
            var tex = Load(folder + "/atlas"); var spec = J.Obj(Data(folder + "/frames"));
            // A missing atlas leaves the set without these clips but does not stop Get.
            if (tex == null) { Debug.LogError("Missing atlas " + folder); return; }
            foreach (var kv in spec)
            {
                var entries = J.Arr(kv.Value);
                // The contact index is read only from the first entry of each clip.
                var clip = new Clip { fps = kv.Key.StartsWith("walk") ? 7 : 6,
                    loop = kv.Key.StartsWith("idle") || kv.Key.StartsWith("walk"),
                    contact = entries.Count > 0 ? J.I(J.Obj(entries[0]), "contact", -1) : -1,
                    frames = new Sprite[entries.Count] };
                for (int i = 0; i < entries.Count; i++)
                {
                    var e = J.Obj(entries[i]);
                    var atlas = J.R(J.Get(e, "atlas")); var margin = J.Has(e, "margin") ? J.R(J.Get(e, "margin")) : new Rect();
                    // Canvas size before trimming. For example, a 100x200 region with a 20x40
                    // margin size gives 120x240 and a foot at (60, 120 + footOffset).
                    Vector2 full = new Vector2(atlas.width + margin.width, atlas.height + margin.height);
                    clip.frames[i] = Frame(tex, atlas, margin, new Vector2(full.x / 2, full.y / 2 + footOffset));
                }
                set.clips[kv.Key] = clip;
            }
        }
        /// <summary>
        /// Turns one state's spec into clips named state_direction; the spec holds a shared root
        /// foot, fps and contact, plus a frames map keyed by direction. Every direction of the
        /// state gets the same fps, contact and foot, and an existing clip with the same name is
        /// replaced.
        /// </summary>
        static void AddExpanded(SpriteSet set, Dictionary<string, object> spec, Texture2D tex, string state)
        {
            Vector2 root = J.V2(J.Get(spec, "root"));
            foreach (var kv in J.Obj(spec, "frames"))
            {
                var frames = J.Arr(kv.Value);
                var clip = new Clip { fps = J.F(spec, "fps", 8), contact = J.I(spec, "contact", -1), loop = state == "walk" || state == "idle",
                    frames = new Sprite[frames.Count] };
                for (int i = 0; i < frames.Count; i++)
                {
                    var f = J.Obj(frames[i]);
                    clip.frames[i] = Frame(tex, J.R(J.Get(f, "region")), J.R(J.Get(f, "margin")), root);
                }
                set.clips[state + "_" + kv.Key] = clip;
            }
        }
        /// <summary>
        /// Returns the cached set for a kind or builds it. The rendered path returns before
        /// ApplyFixes runs, so anim_fixes declarations apply only to sets made by the named
        /// builders or the enemies default. Both paths merge prototype clips before AttachEmissive,
        /// so prototype frames get emissive twins too.
        /// </summary>
        public static SpriteSet Get(string spriteKind)
        {
            // Cached sets are still passed to ValidateBaseline on every call.
            if (cache.TryGetValue(spriteKind, out var cached)) { AnimationLightstormOwnerBridge019.ValidateBaseline(cached, spriteKind); return cached; }
            var set = new SpriteSet();
            if (ApplyRendered(set, spriteKind))
            {
                ApplyAnimationPrototype(set, spriteKind);
                AnimationRigPreview002.TryApply(set, spriteKind); AnimationStandingPreview003.TryLoad(set, spriteKind); AttachEmissive(set);
                AnimationDariusPreview004.TryLoad(set, spriteKind); AnimationLightstormOwnerBridge019.ValidateBaseline(set, spriteKind);
                cache[spriteKind] = set; return set;
            }
            switch (spriteKind)
            {
                case "seltavik": BuildNightfire(set); break;
                case "angela": BuildLightstorm(set); break;
                case "codebreaker": BuildCodebreaker(set); break;
                case "patchwork_titan": BuildTitan(set); break;
                case "patchwork_fighter": CombatArt.BuildRobot(set); break;
                case "sam_warden69": BuildSam(set); break;
                case "lyra": BuildLyra(set); break;
                case "lyra_mech": BuildLyraMech(set); break;
                case "paladin": BuildPaladin(set); break;
                case "carnage_dragon": BuildFinale(set, false); break;
                case "bleed_gamer": BuildBleed(set, "bleed_gamer", 1.08f); break;
                case "bleed_enforcer": BuildBleed(set, "bleed_enforcer", 1.15f); break;
                case "bleed_trooper": BuildBleed(set, "bleed_trooper", 1.15f); break;
                case "carnage_fusion": BuildFinale(set, true); break;
                // Unknown kinds are read as generic enemies from enemies/<kind>, using the base
                // layout with the foot 76 pixels below centre and scale 0.85.
                default: AddBaseAtlas(set, "enemies/" + spriteKind, 76); set.scale = 0.85f; break;
            }
            ApplyFixes(set, spriteKind);
            ApplyAnimationPrototype(set, spriteKind);
            AnimationRigPreview002.TryApply(set, spriteKind); AnimationStandingPreview003.TryLoad(set, spriteKind); AttachEmissive(set);
            AnimationDariusPreview004.TryLoad(set, spriteKind); AnimationLightstormOwnerBridge019.ValidateBaseline(set, spriteKind);
            // The set is cached only after every step has run, so a builder that throws leaves
            // nothing cached and the next call starts over.
            cache[spriteKind] = set;
            return set;
        }

        /// <summary>
        /// Loads the single-page rendered format, where each clip lists its frames as six numbers:
        /// x, y, width, height and the foot point, all in atlas pixels measured from the top. A
        /// frames file with atlas_pages goes to ApplyRenderedPages instead. Returns false when no
        /// atlas exists, so that Get falls back to the builders.
        /// </summary>
        static bool ApplyRendered(SpriteSet set, string kind)
        {
            var tex = Load("characters/rendered/" + kind + "/atlas");
            // The paged format also names page 0 "atlas", so its absence is reported before
            // falling back.
            if (tex == null) WarnMissingPagedRoot(kind);
            if (tex == null) return false;
            var data = Json.Load("characters/rendered/" + kind + "/frames");
            if (J.Has(data, "atlas_pages")) return ApplyRenderedPages(set, kind, tex, data);
            // Clips are collected first and merged into the set only once all of them are built.
            var built = new Dictionary<string, Clip>();
            foreach (var cv in J.Obj(data, "clips"))
            {
                var def = J.Obj(cv.Value);
                var raw = J.Arr(def, "frames");
                var clip = new Clip { fps = J.F(def, "fps", 8), loop = J.B(def, "loop"),
                    contact = J.I(def, "contact", -1), frames = new Sprite[raw.Count] };
                for (int i = 0; i < raw.Count; i++)
                {
                    var part = J.Arr(raw[i]);
                    var region = new Rect(J.F(part[0]), J.F(part[1]), J.F(part[2]), J.F(part[3]));
                    var sprite = Frame(tex, region, Rect.zero, new Vector2(J.F(part[4]), J.F(part[5])));
                    clip.frames[i] = sprite;
                    // Rendered frames already stand on their foot, so their ground offset is zero.
                    set.groundOffsets[sprite] = 0f;
                }
                built[cv.Key] = clip;
            }
            foreach (var entry in built) set.clips[entry.Key] = entry.Value;
            // Without a scale entry the set keeps its existing scale. Rendered atlases are not
            // luma-keyed.
            set.scale = J.F(data, "scale", set.scale); set.lumaKey = false;
            set.rendered = true;
            return true;
        }
        /// <summary>
        /// Logs only when the frames file exists and declares atlas_pages. Any error while reading
        /// or parsing it is swallowed, so the fallback in Get goes ahead without a message.
        /// </summary>
        static void WarnMissingPagedRoot(string kind)
        {
            try
            {
                var asset = Resources.Load<TextAsset>("characters/rendered/" + kind + "/frames");
                if (asset != null && J.Has(Json.Parse(asset.text) as Dictionary<string, object>,
                    "atlas_pages")) Debug.LogWarning("RENDERED_PAGES_REJECT " + kind + ": page 0 atlas missing");
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Builds clips from a validated multi-page bank, where each frame names the page it sits
        /// on. Validation, painted-bank coverage, page sizes and sprite creation can each reject
        /// the whole bank with a RENDERED_PAGES_REJECT warning and a false result. Nothing is
        /// written into the set or the shared dictionaries until every check has passed.
        /// </summary>
        static bool ApplyRenderedPages(SpriteSet set, string kind, Texture2D first, object data)
        {
            RenderedAtlasPages001.Bank bank;
            string reason;
            // Validation is given the device's maximum texture size and the set's current scale.
            if (!RenderedAtlasPages001.TryValidate(data, SystemInfo.maxTextureSize, set.scale,
                out bank, out reason, kind))
            {
                Debug.LogWarning("RENDERED_PAGES_REJECT " + kind + ": " + reason);
                return false;
            }
            // A painted bank must supply every clip that is already loaded; a bank that
            // omits one is rejected.
            if (bank.PaintedHeroBank != null)
            {
                foreach (var retained in set.clips.Keys)
                    if (!bank.Clips.ContainsKey(retained))
                    {
                        Debug.LogWarning("RENDERED_PAGES_REJECT " + kind + ": painted bank omits existing clip " + retained);
                        return false;
                    }
            }
            string folder = "characters/rendered/" + kind + "/";
            var pages = new Texture2D[bank.Pages.Length];
            for (int i = 0; i < pages.Length; i++)
            {
                var page = bank.Pages[i];
                // Page 0 is the texture ApplyRendered already loaded as atlas; later pages are
                // loaded by the names the bank gives.
                var tex = i == 0 ? first : Resources.Load<Texture2D>(folder + page.Name);
                if (tex == null || !RenderedAtlasPages001.MatchesPage(page, tex.width, tex.height))
                {
                    Debug.LogWarning("RENDERED_PAGES_REJECT " + kind + ": page " + i
                        + " missing or dimensions differ from " + page.Width + "x" + page.Height);
                    return false;
                }
                pages[i] = tex;
            }
            var built = new Dictionary<string, Clip>();
            var created = new List<Sprite>();
            var staffTips = new Dictionary<Sprite, Vector2>();
            try
            {
                foreach (var entry in bank.Clips)
                {
                    var plan = entry.Value;
                    var clip = new Clip { fps = plan.Fps, loop = plan.Loop, contact = plan.Contact,
                        frames = new Sprite[plan.Frames.Length] };
                    for (int i = 0; i < clip.frames.Length; i++)
                    {
                        var frame = plan.Frames[i];
                        // Pivot values are foot pixels from the frame's top-left, as in the
                        // single-page format, but pixels-per-unit comes from the bank.
                        var sprite = Frame(pages[frame.Page],
                            new Rect(frame.X, frame.Y, frame.Width, frame.Height), Rect.zero,
                            new Vector2(frame.PivotX, frame.PivotY), bank.PixelsPerUnit);
                        if (sprite == null) throw new InvalidOperationException("Sprite.Create returned null for " + entry.Key + " frame " + i);
                        clip.frames[i] = sprite;
                        created.Add(sprite);
                        // Staff-tip Y is stored top-down in the bank and flipped to bottom-up
                        // here, so 0.2 becomes 0.8.
                        if (plan.StaffTips != null) staffTips.Add(sprite,
                            new Vector2(plan.StaffTips[i].X, 1f - plan.StaffTips[i].Y));
                    }
                    built.Add(entry.Key, clip);
                }
            }
            catch (Exception exception)
            {
                // Sprites made before the failure are destroyed, because no clip will reference
                // them.
                foreach (var sprite in created) UnityEngine.Object.Destroy(sprite);
                Debug.LogWarning("RENDERED_PAGES_REJECT " + kind + ": sprite construction failed: " + exception.Message);
                return false;
            }
            foreach (var entry in built) set.clips[entry.Key] = entry.Value;
            foreach (var entry in staffTips) prototypeStaffTips[entry.Key] = entry.Value;
            foreach (var sprite in created) set.groundOffsets[sprite] = 0f;
            // Recording every page path lets AttachEmissive look for a twin for each page.
            for (int i = 0; i < pages.Length; i++) texturePaths[pages[i]] = folder + bank.Pages[i].Name;
            // The bank's scale replaces the set's, and the flags mark the set as a paged rendered
            // set.
            set.scale = bank.Scale; set.lumaKey = false; set.rendered = true;
            set.renderedPages2743 = true;
            set.paintedHeroBank027 = bank.PaintedHeroBank;
            set.authoredEnemyDeath3401 = bank.AuthoredDeath;
            return true;
        }

        /// <summary>
        /// No flag gives 0. The flag with nothing after it, or followed by another "--" option,
        /// gives 12. "8" or "12" gives that number, and anything else logs a warning and gives 0.
        /// </summary>
        static int PrototypeVariant()
        {
            var args = Environment.GetCommandLineArgs();
            int index = Array.IndexOf(args, "--animation-prototype");
            if (index < 0) return 0;
            if (index + 1 >= args.Length || args[index + 1].StartsWith("--")) return 12;
            if (args[index + 1] == "8") return 8;
            if (args[index + 1] == "12") return 12;
            Debug.LogWarning("ANIMATION_PROTOTYPE_REJECT: expected --animation-prototype 8 or 12."); return 0;
        }
        /// <summary>
        /// NaN and both infinities fail; every other float passes.
        /// </summary>
        static bool PrototypeFinite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }
        /// <summary>
        /// Overlays directional clips from characters/animation001/&lt;kind&gt; onto a set, using
        /// variants.&lt;8 or 12&gt;.clips when present and the top-level clips otherwise. It runs
        /// only when the command line selected a variant, no other preview mode is requested and
        /// the set is not a painted hero. One bad value rejects the whole overlay, destroys the
        /// sprites made so far and leaves the set untouched. Accepted clips replace same-named
        /// ones, and all other clips stay.
        /// </summary>
        internal static void ApplyAnimationPrototype(SpriteSet set, string kind)
        {
            if (set.PaintedHero027) return;
            if (AnimationLightstormOwnerBridge019.Requested || AnimationRigPreview002.Requested || AnimationStandingPreview003.Requested ||
                AnimationDariusPreview004.Requested || AnimationCompanionPreview005.Requested) return;
            if (animationPrototypeVariant == 0) return;
            string folder = "characters/animation001/" + kind;
            Texture2D atlas = Load(folder + "/atlas");
            if (atlas == null) return;
            var root = Json.Load(folder + "/frames");
            var variant = J.Obj(J.Obj(J.Obj(root, "variants"), animationPrototypeVariant.ToString()), "clips");
            if (variant.Count == 0) variant = J.Obj(root, "clips");
            if (variant.Count == 0) return;
            var built = new Dictionary<string, Clip>();
            var created = new List<Sprite>();
            var staffTips = new Dictionary<Sprite, Vector2>();
            var hips = new Dictionary<Sprite, float>();
            string rejection = "";
            foreach (var clipEntry in variant)
            {
                // Each clip name must end in "_" plus one of Dirs.Names.
                if (!Array.Exists(Dirs.Names, direction => clipEntry.Key.EndsWith("_" + direction)))
                { rejection = clipEntry.Key + " has no supported directional suffix"; break; }
                var definition = J.Obj(clipEntry.Value);
                var rawFrames = J.Arr(definition, "frames");
                var rawTips = J.Arr(definition, "staff_tips");
                bool expectHips = J.Has(definition, "hip_pixels");
                var rawHips = J.Arr(J.Get(definition, "hip_pixels"));
                float fps = J.F(definition, "fps", 8);
                int contact = J.I(definition, "contact", -1);
                float strideWorld = J.F(definition, "stride_world", 0f);
                // Contact may be -1 (none) or a valid frame index, and fps must be a positive
                // finite number.
                if (rawFrames.Count == 0 || !PrototypeFinite(fps) || fps <= 0f ||
                    contact >= rawFrames.Count || contact < -1)
                { rejection = clipEntry.Key + " has invalid clip metadata"; break; }
                // stride_world is checked only when given; without it the clip's strideWorld is 0.
                if (J.Has(definition, "stride_world") && (
                    !PrototypeFinite(strideWorld) || strideWorld <= 0 || strideWorld > 500))
                { rejection = clipEntry.Key + " has an invalid measured gait stride"; break; }
                // Tips are optional except for angela, which needs one per frame. When any tips
                // are given, their count must equal the frame count.
                if ((rawTips.Count > 0 || kind == "angela") && rawTips.Count != rawFrames.Count)
                { rejection = clipEntry.Key + " requires a measured staff tip for every frame"; break; }
                if (rawHips.Count > 0 && rawHips.Count != rawFrames.Count)
                { rejection = clipEntry.Key + " requires one authored hip height per frame"; break; }
                var clip = new Clip { fps = fps, loop = J.B(definition, "loop"), contact = contact,
                    strideWorld = strideWorld, frames = new Sprite[rawFrames.Count] };
                for (int i = 0; i < rawFrames.Count; i++)
                {
                    var part = J.Arr(rawFrames[i]);
                    // This break only leaves the frame loop; the rejection check after the loop
                    // stops the clip loop too.
                    if (part.Count != 6)
                    { rejection = clipEntry.Key + " frame " + i + " requires rect and foot pivot (six values)"; break; }
                    float x = J.F(part[0]), y = J.F(part[1]), width = J.F(part[2]), height = J.F(part[3]);
                    float pivotX = J.F(part[4]), pivotY = J.F(part[5]);
                    // The rect must have positive size and lie fully inside the atlas, and the
                    // foot pivot must lie inside the rect, both in top-left-origin pixels.
                    if (!PrototypeFinite(x) || !PrototypeFinite(y) || !PrototypeFinite(width) ||
                        !PrototypeFinite(height) || !PrototypeFinite(pivotX) ||
                        !PrototypeFinite(pivotY) || width <= 0 || height <= 0 || x < 0 || y < 0 ||
                        x + width > atlas.width || y + height > atlas.height || pivotX < 0 ||
                        pivotY < 0 || pivotX > width || pivotY > height)
                    { rejection = clipEntry.Key + " frame " + i + " has invalid bounds or pivot"; break; }
                    clip.frames[i] = Frame(atlas, new Rect(x, y, width, height), Rect.zero,
                        new Vector2(pivotX, pivotY));
                    created.Add(clip.frames[i]);
                    if (expectHips)
                    {
                        // When rawHips is empty, the hip_pixels value itself is read with J.F and
                        // used for every frame. Each hip must be positive and must not exceed the
                        // frame's pivotY.
                        float hipRaw = rawHips.Count > 0 ? J.F(rawHips[i]) : J.F(J.Get(definition, "hip_pixels"));
                        if (!PrototypeFinite(hipRaw) || hipRaw <= 0 || hipRaw > pivotY)
                        { rejection = clipEntry.Key + " frame " + i + " has an invalid authored hip height"; break; }
                        hips[clip.frames[i]] = hipRaw;
                    }
                    if (rawTips.Count > 0)
                    {
                        var rawTip = J.Arr(rawTips[i]);
                        // A tip that is not a two-number pair becomes NaN and is rejected below.
                        float tipX = rawTip.Count == 2 ? J.F(rawTip[0]) : float.NaN;
                        float tipTop = rawTip.Count == 2 ? J.F(rawTip[1]) : float.NaN;
                        if (!PrototypeFinite(tipX) || !PrototypeFinite(tipTop) || tipX < 0 || tipX > 1 ||
                            tipTop < 0 || tipTop > 1)
                        { rejection = clipEntry.Key + " frame " + i + " has an invalid measured staff tip"; break; }
                        // Stored bottom-up like the bank tips, so a tip 0.25 from the top becomes
                        // y 0.75.
                        staffTips[clip.frames[i]] = new Vector2(tipX, 1 - tipTop);
                    }
                }
                if (rejection.Length > 0) break;
                built[clipEntry.Key] = clip;
            }
            if (rejection.Length > 0)
            {
                // Frames made before the failing check are destroyed, because no clip will
                // reference them.
                foreach (var sprite in created) UnityEngine.Object.Destroy(sprite);
                Debug.LogWarning("ANIMATION_PROTOTYPE_REJECT " + kind + ": " + rejection);
                return;
            }
            foreach (var entry in built)
            {
                set.clips[entry.Key] = entry.Value;
                // Prototype frames are anchored exactly at the foot, so their ground offset is
                // zero.
                foreach (var frame in entry.Value.frames) set.groundOffsets[frame] = 0;
            }
            foreach (var entry in staffTips) prototypeStaffTips[entry.Key] = entry.Value;
            foreach (var entry in hips) set.hipPixels[entry.Key] = entry.Value;
            // ppu is always 1 here because the public Frame overload is used.
            Debug.Log("ANIMATION_PROTOTYPE " + kind + " variant=" + animationPrototypeVariant + " clips=" + built.Count +
                " scale=" + set.scale.ToString("0.0000") + " ppu=1; other baseline clips retained");
        }
        /// <summary>
        /// Applies the edits declared under kinds.&lt;kind&gt; in characters/anim_fixes, in three
        /// passes across all clips: swaps, then copies, then drops and pivot offsets. Each edit is
        /// guarded by the expected rect of the frame it touches. A declaration written for another
        /// atlas layout is therefore skipped and counted rather than changing the wrong frame.
        /// </summary>
        static void ApplyFixes(SpriteSet set, string kind)
        {
            // True when go is a four-number rect matching the sprite's bottom-origin texture rect
            // within 0.6 pixels on each value. A null sprite never matches.
            bool Same(Sprite s, object go) { var a = J.Arr(go); return s != null && a.Count == 4 && Mathf.Abs(s.rect.x - J.F(a[0])) < 0.6f && Mathf.Abs(s.rect.y - J.F(a[1])) < 0.6f && Mathf.Abs(s.rect.width - J.F(a[2])) < 0.6f && Mathf.Abs(s.rect.height - J.F(a[3])) < 0.6f; }
            var decl = J.Obj(J.Obj(J.Obj(Data("characters/anim_fixes")), "kinds"), kind);
            // A kind with no declarations, or the --no-fixes flag, leaves the set as built.
            if (decl.Count == 0 || DisableFixes) return;
            foreach (var clip in decl)
            {
                foreach (var pair in J.Arr(J.Obj(clip.Value), "swap"))
                {
                    // A swap entry is [index, otherClip], optionally followed by the expected
                    // rects of both frames. The frames at that index trade places between the two
                    // clips.
                    var p = J.Arr(pair);
                    int idx = J.I(p[0]);
                    // A missing clip skips the entry without counting it.
                    if (!set.clips.TryGetValue(clip.Key, out var a) || !set.clips.TryGetValue(J.S(p[1]), out var b)) continue;
                    if (idx >= a.frames.Length || idx >= b.frames.Length || (p.Count >= 4 && (!Same(a.frames[idx], p[2]) || !Same(b.frames[idx], p[3])))) { FixesSkipped++; continue; }
                    var tmp = a.frames[idx]; a.frames[idx] = b.frames[idx]; b.frames[idx] = tmp; FixesApplied++;
                }
            }
            foreach (var clip in decl)
            {
                foreach (var c in J.Arr(J.Obj(clip.Value), "copy"))
                {
                    // A copy entry is [index, sourceClip, sourceIndex, expectedRect], and the
                    // expected rect is required because it guards the frame being overwritten.
                    // Afterwards the same sprite appears in both clips.
                    var p = J.Arr(c); int idx = J.I(p[0]), src = J.I(p[2]);
                    if (!set.clips.TryGetValue(clip.Key, out var dst) || !set.clips.TryGetValue(J.S(p[1]), out var a) || idx >= dst.frames.Length || src >= a.frames.Length || !Same(dst.frames[idx], p[3])) { FixesSkipped++; continue; }
                    dst.frames[idx] = a.frames[src]; FixesApplied++;
                }
            }
            foreach (var clip in decl)
            {
                if (!set.clips.TryGetValue(clip.Key, out var a)) continue;
                var pose = J.Obj(clip.Value);
                // drop lists frame indices to remove and drop_rects their expected rects, paired
                // by position. When the counts differ, the drop is ignored without counting.
                var drop = J.Arr(pose, "drop"); var dropRects = J.Arr(pose, "drop_rects");
                if (drop.Count > 0 && drop.Count == dropRects.Count)
                {
                    var rectsOk = true;
                    // One mismatching rect cancels the whole drop for this clip.
                    for (int i = 0; i < drop.Count; i++) { int idx = J.I(drop[i]); if (idx >= a.frames.Length || !Same(a.frames[idx], dropRects[i])) { rectsOk = false; break; } }
                    if (rectsOk) { var ids = new HashSet<int>(); foreach (var d in drop) ids.Add(J.I(d));
                        // Contact moves back by one for each dropped frame before it. With 6
                        // frames, contact 3 and drop [1, 4], the kept frames are 0, 2, 3 and 5,
                        // and contact becomes 2, still the same pose. Dropping the contact frame
                        // itself leaves the index on the next kept frame.
                        var keep = new List<Sprite>(); int contact = a.contact; for (int i = 0; i < a.frames.Length; i++)
                        { if (!ids.Contains(i)) keep.Add(a.frames[i]); else if (a.contact >= 0 && i < a.contact) contact--; }
                        // Contact is clamped into the shortened clip, and a clip without contact
                        // keeps -1.
                        if (a.contact >= 0) a.contact = Mathf.Clamp(contact, 0, keep.Count - 1); a.frames = keep.ToArray(); FixesApplied++; }
                    else { FixesSkipped++; } }
                // Offsets are matched against the frame list after any drop, so their count must
                // equal the post-drop length or the whole list is skipped.
                var offset = J.Arr(pose, "offset"); if (offset.Count == 0) continue;
                if (offset.Count != a.frames.Length) { FixesSkipped++; continue; }
                var rebuilt = new Sprite[a.frames.Length];
                for (int i = 0; i < a.frames.Length; i++)
                {
                    // Each offset entry is [dx, dy, expectedRect, optional ground], where dx and
                    // dy are pixels added to the pivot.
                    var sprite = a.frames[i]; var target = J.Arr(offset[i]); float sourceY = J.F(target[1]); float sourceX = J.F(target[0]);
                    if (sprite == null) { rebuilt[i] = sprite; continue; }
                    if (!Same(sprite, target[2])) { rebuilt[i] = sprite; FixesSkipped++; continue; }
                    // A zero offset keeps the original sprite, but its ground offset below is
                    // still recorded.
                    if (sourceX == 0f && sourceY == 0f) rebuilt[i] = sprite;
                    else
                    {
                        // Shifting by (0, 4) on a 100x200 sprite pivoted at (50, 70) gives (50,
                        // 74), which normalizes to (0.5, 0.37).
                        var pivot = (sprite.pivot + new Vector2(sourceX, sourceY)) / sprite.rect.size;
                        rebuilt[i] = Sprite.Create(sprite.texture, sprite.rect, pivot, sprite.pixelsPerUnit, 0, SpriteMeshType.FullRect);
                        FixesApplied++;
                    }
                    // Ground offset in world units is (declared ground − dy) / pixels-per-unit, so
                    // ground 10 with dy 4 at 1 ppu gives 6. A frame whose guard failed gets no
                    // ground offset.
                    if (target.Count > 3) set.groundOffsets[rebuilt[i]] = (J.F(target[3]) - sourceY) / sprite.pixelsPerUnit;
                }
                a.frames = rebuilt;
            }
        }
        /// <summary>
        /// Combines two expanded layouts, locomotion52 (one texture per state) and then
        /// nightfire68. Because AddExpanded replaces same-named clips, nightfire68 wins wherever
        /// both define a clip.
        /// </summary>
        static void BuildNightfire(SpriteSet set)
        {
            foreach (var kv in J.Obj(J.Obj(Data("characters/locomotion52/frames")), "seltavik"))
                AddExpanded(set, J.Obj(kv.Value), Load("characters/locomotion52/seltavik_" + kv.Key), kv.Key);
            foreach (var kv in J.Obj(Data("characters/nightfire68/frames")))
                AddExpanded(set, J.Obj(kv.Value), Load("characters/nightfire68/" + kv.Key), kv.Key);
            set.scale = 0.84183675f;
        }
        /// <summary>
        /// Starts from the base atlas, then replaces the attack and walk clips from the expanded
        /// sheets, and finally rebuilds idle, hurt and death from the last attack pose.
        /// </summary>
        static void BuildLightstorm(SpriteSet set)
        {
            AddBaseAtlas(set, "characters/angela", 76f);
            var angela = J.Obj(J.Obj(Data("characters/expanded26/frames")), "angela");
            AddExpanded(set, J.Obj(angela, "attack"), Load("characters/expanded26/angela_attack"), "attack");
            // Long attack sheets collapse to a hold on the first pose followed by the final
            // pose; contact lands on the final pose.
            foreach (var direction in Dirs.Names)
            {
                // An attack of 8 or more frames becomes five frames. For example, 10 frames become
                // 0, 0, 9, 9, 9, with contact at index 2, the first showing of the final pose.
                // Shorter attacks are kept as loaded.
                if (set.clips.TryGetValue("attack_" + direction, out var attack) && attack.frames.Length >= 8)
                {
                    var first = attack.frames[0]; var last = attack.frames[attack.frames.Length - 1];
                    attack.frames = new[] { first, first, last, last, last };
                    attack.contact = 2;
                }
            }
            var walk = J.Obj(J.Obj(Data("characters/locomotion34/frames")), "angela");
            AddExpanded(set, walk, Load("characters/locomotion34/angela_walk"), "walk");
            // Runs after the attack collapse, so the pose used is the collapsed clip's last frame.
            // Base-atlas clips with these names are replaced.
            foreach (var direction in Dirs.Names) if (set.clips.TryGetValue("attack_" + direction, out var clip))
            {
                var last = clip.frames[clip.frames.Length - 1];
                set.clips["idle_" + direction] = new Clip { frames = new[] { last }, loop = true, fps = 6 };
                set.clips["hurt_" + direction] = new Clip { frames = new[] { last }, fps = 6 };
                set.clips["death_" + direction] = new Clip { frames = new[] { last }, fps = 6 };
            }
            set.scale = 0.7715827f;
        }
        /// <summary>
        /// Cuts base clips from an atlas whose cells are trimmed by runtime_regions while keeping
        /// the foot where the untrimmed cell would put it. It then overlays expanded attack and
        /// walk clips and builds idle and hurt from the last attack pose.
        /// </summary>
        static void BuildCodebreaker(SpriteSet set)
        {
            Texture2D tex = Load("characters/codebreaker/atlas");
            var data = J.Obj(Data("characters/codebreaker/frames"));
            var runtime = J.Obj(Data("characters/codebreaker/runtime_regions"));
            foreach (var kv in data)
            {
                var frames = J.Arr(kv.Value);
                var runtimeRegions = J.Arr(J.Get(runtime, kv.Key));
                var clip = new Clip { fps = kv.Key.StartsWith("walk") ? 8 : 7,
                    loop = kv.Key.StartsWith("idle") || kv.Key.StartsWith("walk"), frames = new Sprite[frames.Count] };
                for (int i = 0; i < frames.Count; i++)
                {
                    var atlas = J.R(J.Get(J.Obj(frames[i]), "atlas"));
                    // Without a runtime region, the whole atlas cell is used.
                    var visible = i < runtimeRegions.Count ? J.R(runtimeRegions[i]) : new Rect(0, 0, atlas.width, atlas.height);
                    // The trimmed region is offset inside the cell, and the margin's x and y
                    // record that offset so Frame keeps the foot fixed. Cell (200, 300, 100, 150)
                    // with visible (10, 20, 80, 120) gives region (210, 320, 80, 120), margin at
                    // (10, 20) and foot (50, 151). That yields fx 40 (pivot x 0.5) and fy −11, a
                    // foot just below the trimmed region.
                    var region = new Rect(atlas.x + visible.x, atlas.y + visible.y, visible.width, visible.height);
                    var margin = new Rect(visible.x, visible.y, atlas.width - visible.width, atlas.height - visible.height);
                    clip.frames[i] = Frame(tex, region, margin, new Vector2(atlas.width * 0.5f, atlas.height * 0.5f + 76));
                }
                set.clips[kv.Key] = clip;
            }
            var angela = J.Obj(J.Obj(Data("characters/expanded26/frames")), "codebreaker");
            AddExpanded(set, J.Obj(angela, "attack"), Load("characters/expanded26/codebreaker_attack"), "attack");
            var walk = J.Obj(J.Obj(Data("characters/locomotion34/frames")), "codebreaker");
            if (walk.Count > 0) AddExpanded(set, walk, Load("characters/locomotion34/codebreaker_walk"), "walk");
            foreach (var direction in Dirs.Names)
            {
                // Directions with no attack clip, or an empty one, keep their base idle and hurt
                // clips.
                if (!set.clips.TryGetValue("attack_" + direction, out var source) || source.frames.Length == 0) continue;
                var final = source.frames[source.frames.Length - 1];
                set.clips["idle_" + direction] = new Clip { frames = new[] { final }, loop = true, fps = 6 };
                set.clips["hurt_" + direction] = new Clip { frames = new[] { final }, fps = 6 };
            }
            set.scale = 1.155f;
        }

        /// <summary>
        /// Each top-level key in updated67/frames is a state passed to AddExpanded with the shared
        /// atlas. A clip-level loop value then overrides the walk/idle default for every direction
        /// of that state.
        /// </summary>
        static void BuildLyra(SpriteSet set)
        {
            var spec = J.Obj(Data("characters/lyra/updated67/frames"));
            var tex = Load("characters/lyra/updated67/atlas");
            foreach (var kv in spec)
            {
                var clip = J.Obj(kv.Value);
                AddExpanded(set, clip, tex, kv.Key);
                foreach (string d in Dirs.Names) if (set.clips.TryGetValue(kv.Key + "_" + d, out var c)) c.loop = J.B(clip, "loop", c.loop);
            }
            set.scale = 0.75777775f;
        }
        /// <summary>
        /// Every mech cell sits on a 224x192 canvas with the foot at (112, 180).
        /// regions[row][direction] gives each trimmed cell, and slots maps each state to atlas
        /// rows. Walk clips are then replaced from mech_walk6 when that texture loads.
        /// </summary>
        static void BuildLyraMech(SpriteSet set)
        {
            var tex = Load("characters/lyra/mech_atlas");
            var regions = J.Arr(J.Get(J.Obj(J.Obj(Data("characters/lyra/atlas_regions")), "mech"), "regions"));
            // This direction order matches the second index of the regions table.
            string[] dirs = { "S", "SW", "W", "NW", "N", "NE", "E", "SE" };
            var slots = new Dictionary<string, int[]> { ["idle"] = new[] { 0, 1 }, ["walk"] = new[] { 2, 3 },
                ["attack"] = new[] { 4, 5 }, ["hurt"] = new[] { 6 }, ["death"] = new[] { 6, 7 } };
            for (int direction = 0; direction < dirs.Length; direction++) foreach (var slot in slots)
            {
                var clip = new Clip { fps = slot.Key == "walk" ? 8 : slot.Key == "idle" ? 2 : 7,
                    loop = slot.Key == "idle" || slot.Key == "walk", contact = slot.Key == "attack" ? 1 : -1,
                    frames = new Sprite[slot.Value.Length] };
                for (int i = 0; i < slot.Value.Length; i++)
                {
                    var r = J.R(J.Arr(regions[slot.Value[i]])[direction]);
                    // The margin centres the region on x 112 and rests its bottom on y 180. A
                    // 100x150 region gets margin at (62, 30), so fx is 50 and fy is 0, giving
                    // pivot (0.5, 0), the bottom centre.
                    clip.frames[i] = Frame(tex, r, new Rect(112f - r.width * 0.5f, 180f - r.height, 224f - r.width, 192f - r.height), new Vector2(112f, 180f));
                }
                set.clips[slot.Key + "_" + dirs[direction]] = clip;
            }
            var walk = Load("characters/lyra/mech_walk6");
            var walkRegions = J.Arr(J.Obj(Data("characters/lyra/mech_walk6")), "regions");
            // Only as many directions as the file lists are replaced; the rest keep the two-frame
            // walk.
            if (walk != null) for (int direction = 0; direction < dirs.Length && direction < walkRegions.Count; direction++)
            {
                var entries = J.Arr(walkRegions[direction]);
                var frames = new Sprite[entries.Count];
                // These regions are read with no margin, so (112, 180) is measured from each
                // region's own top-left.
                for (int i = 0; i < entries.Count; i++) frames[i] = Frame(walk, J.R(entries[i]), new Rect(), new Vector2(112f, 180f));
                set.clips["walk_" + dirs[direction]] = new Clip { fps = 8, loop = true, frames = frames };
            }
            set.scale = 1.0608889f;
        }

        /// <summary>
        /// Each key in paladin/frames is a direction holding a sheet of poses. row maps each state
        /// to pose indices, so walk cycles 1, 0, 2, 0 and attack plays 3, 3, 4, 0. Expanded attack
        /// and walk sheets then replace those clips where present, and idle becomes the last attack
        /// pose.
        /// </summary>
        static void BuildPaladin(SpriteSet set)
        {
            Texture2D tex = Load("characters/paladin/atlas");
            var data = J.Obj(Data("characters/paladin/frames"));
            var row = new Dictionary<string, int[]> { ["idle"] = new[] { 0 }, ["walk"] = new[] { 1, 0, 2, 0 }, ["attack"] = new[] { 3, 3, 4, 0 }, ["hurt"] = new[] { 0 }, ["death"] = new[] { 5 } };
            foreach (var group in data)
            {
                var raw = J.Arr(group.Value);
                var sheet = new Sprite[raw.Count];
                for (int i = 0; i < raw.Count; i++)
                {
                    var e = J.Obj(raw[i]);
                    var atlas = J.R(J.Get(e, "atlas")); var margin = J.Has(e, "margin") ? J.R(J.Get(e, "margin")) : new Rect();
                    var full = new Vector2(atlas.width + margin.width, atlas.height + margin.height);
                    sheet[i] = Frame(tex, atlas, margin, new Vector2(full.x / 2, full.y / 2 + 120f));
                }
                foreach (var state in row)
                {
                    var clip = new Clip { fps = state.Key == "walk" ? 7 : 6, loop = state.Key == "idle" || state.Key == "walk", frames = new Sprite[state.Value.Length] };
                    // Indices past the end of the sheet fall back to its last pose: with a 4-pose
                    // sheet, death's index 5 uses pose 3.
                    for (int i = 0; i < state.Value.Length; i++) clip.frames[i] = sheet[Mathf.Min(state.Value[i], sheet.Length - 1)];
                    set.clips[state.Key + "_" + group.Key] = clip;
                }
            }
            var angela = J.Obj(J.Obj(Data("characters/expanded26/frames")), "paladin");
            if (J.Has(angela, "attack")) AddExpanded(set, J.Obj(angela, "attack"), Load("characters/expanded26/paladin_attack"), "attack");
            var walk = J.Obj(J.Obj(Data("characters/locomotion34/frames")), "paladin");
            if (walk.Count > 0) AddExpanded(set, walk, Load("characters/locomotion34/paladin_walk"), "walk");
            // Hurt and death stay as built from the pose sheet.
            foreach (var dir in Dirs.Names) if (set.clips.TryGetValue("attack_" + dir, out var atk))
                set.clips["idle_" + dir] = new Clip { frames = new[] { atk.frames[atk.frames.Length - 1] }, loop = true, fps = 6 };
            set.scale = 0.68681246f;
        }

        /// <summary>
        /// Builds the dragon, or the fusion body when fused, from one region list laid out in
        /// blocks of eight. Index q is the base pose for direction q, and q+8, q+16 and q+24 are
        /// the following rows. Death uses the separate death texture with the same eight frames for
        /// every direction, taking the second block of eight when fused.
        /// </summary>
        static void BuildFinale(SpriteSet set, bool fused)
        {
            Texture2D tex = Load("enemies/carnage_finale/" + (fused ? "fusion" : "dragon"));
            Texture2D death = Load("enemies/carnage_finale/death");
            var regions = J.Obj(Data("enemies/carnage_finale/regions"));
            Sprite Cell(Texture2D t, object entry)
            {
                var e = J.Obj(entry); var r = J.R(J.Get(e, "region")); var margin = J.R(J.Get(e, "margin"));
                var full = new Vector2(r.width + margin.width, r.height + margin.height);
                return Frame(t, r, margin, new Vector2(full.x / 2, full.y / 2 + 150));
            }
            var atk = J.Arr(regions, fused ? "fusion" : "dragon");
            var dth = J.Arr(regions, "death");
            string[] dn = { "S", "SW", "W", "NW", "N", "NE", "E", "SE" };
            // Each row is a sequence of block offsets for an extra attack. The unfused form uses
            // the first four rows and the fused form all seven. Row 0 for W (q 2) reads indices 2,
            // 18, 18, 26, 26, 2.
            int[][] cast = { new[] { 0, 16, 16, 24, 24, 0 }, new[] { 0, 0, 16, 24, 16, 0 }, new[] { 0, 16, 0, 24, 16, 0 },
                new[] { 0, 0, 16, 24, 16, 24 }, new[] { 0, 0, 16, 16, 24, 0 }, new[] { 0, 24, 16, 24, 16, 0 }, new[] { 0, 16, 16, 24, 24, 0 } };
            for (int q = 0; q < 8; q++)
            {
                string d = dn[q];
                set.clips["idle_" + d] = new Clip { frames = new[] { Cell(tex, atk[q]) }, loop = true, fps = 5 };
                set.clips["walk_" + d] = new Clip { frames = new[] { Cell(tex, atk[q]), Cell(tex, atk[q + 8]) }, loop = true, fps = 5 };
                set.clips["attack_" + d] = new Clip { frames = new[] { Cell(tex, atk[q]), Cell(tex, atk[q + 16]), Cell(tex, atk[q + 24]), Cell(tex, atk[q]) }, fps = 5, contact = 2 };
                set.clips["hurt_" + d] = new Clip { frames = new[] { Cell(tex, atk[q]) }, fps = 5 };
                var deathFrames = new Sprite[8];
                for (int i = 0; i < 8; i++) deathFrames[i] = Cell(death, dth[i + (fused ? 8 : 0)]);
                set.clips["death_" + d] = new Clip { frames = deathFrames, fps = 7 };
                // Extra attacks are named attack_<c>_<direction> and hit on frame 3.
                for (int c = 0; c < (fused ? 7 : 4); c++)
                {
                    int baseIndex = q;
                    var frames = new Sprite[cast[c].Length];
                    for (int i = 0; i < frames.Length; i++) frames[i] = Cell(tex, atk[baseIndex + cast[c][i]]);
                    set.clips["attack_" + c + "_" + d] = new Clip { frames = frames, fps = 9, contact = 3 };
                }
            }
            set.scale = 512f / 512f;
        }

        /// <summary>
        /// Reads per-state, per-direction pose lists with explicit foot points and no margin. The
        /// hurt clip comes from the hit state, and ability shares the attack's timing and contact.
        /// </summary>
        static void BuildBleed(SpriteSet set, string folder, float scale)
        {
            var tex = Load("enemies/" + folder + "/atlas"); var data = J.Obj(Data("enemies/" + folder + "/frames"));
            var frames = J.Obj(data, "frames");
            Sprite[] Poses(string state, string dir)
            {
                var raw = J.Arr(J.Obj(frames, state), dir);
                var sprites = new Sprite[raw.Count];
                for (int i = 0; i < raw.Count; i++)
                {
                    var e = J.Obj(raw[i]);
                    sprites[i] = Frame(tex, J.R(J.Get(e, "region")), new Rect(), J.V2(J.Get(e, "foot")));
                }
                return sprites;
            }
            float sourceScale = J.F(data, "scale", 1);
            foreach (string d in Dirs.Names)
            {
                set.clips["idle_" + d] = new Clip { frames = Poses("idle", d), loop = true, fps = 5 };
                set.clips["walk_" + d] = new Clip { frames = Poses("walk", d), loop = true, fps = 9 };
                set.clips["attack_" + d] = new Clip { frames = Poses("attack", d), fps = 12, contact = 3 };
                set.clips["ability_" + d] = new Clip { frames = Poses("ability", d), fps = 12, contact = 3 };
                set.clips["hurt_" + d] = new Clip { frames = Poses("hit", d), fps = 12 };
                set.clips["death_" + d] = new Clip { frames = Poses("death", d), fps = 8 };
            }
            // The given scale is divided by the file's source scale, which defaults to 1; for
            // example, 1.15 over a source scale of 2 gives 0.575.
            set.scale = scale / sourceScale;
        }

        /// <summary>
        /// Every clip uses one root foot, (128, 239) unless the file provides one, and contact 1.
        /// Walk clips play at 8 fps and the others at 6, with idle and walk looping.
        /// </summary>
        static void BuildSam(SpriteSet set)
        {
            var data = J.Obj(Data("enemies/sam_warden69/frames"));
            var tex = Load("enemies/sam_warden69/atlas");
            Vector2 root = J.Has(data, "root") ? J.V2(J.Get(data, "root")) : new Vector2(128, 239);
            foreach (var clip in J.Obj(data, "clips"))
            {
                var entries = J.Arr(clip.Value);
                var built = new Clip { fps = clip.Key.StartsWith("walk") ? 8 : 6,
                    loop = clip.Key.StartsWith("idle") || clip.Key.StartsWith("walk"), contact = 1,
                    frames = new Sprite[entries.Count] };
                for (int i = 0; i < entries.Count; i++) built.frames[i] = Frame(tex, J.R(entries[i]), new Rect(), root);
                set.clips[clip.Key] = built;
            }
            set.scale = 96f / 96f;
        }
        /// <summary>
        /// Frames may come from different source images. Each image is loaded once per build, keyed
        /// by its source name with ".jpg" removed, and every frame shares the file's foot_anchor.
        /// </summary>
        static void BuildTitan(SpriteSet set)
        {
            var spec = J.Obj(Data("enemies/patchwork_titan/frames"));
            Vector2 canvasSize = J.V2(J.Get(spec, "canvas")); Vector2 foot = J.V2(J.Get(spec, "foot_anchor"));
            var tex = new Dictionary<string, Texture2D>();
            foreach (var clip in J.Obj(spec, "clips"))
            {
                var entries = J.Arr(clip.Value);
                var built = new Clip { fps = clip.Key.StartsWith("idle") ? 4 : clip.Key.StartsWith("death") ? 8 : 7,
                    loop = clip.Key.StartsWith("idle") || clip.Key.StartsWith("walk"), frames = new Sprite[entries.Count] };
                for (int i = 0; i < entries.Count; i++)
                {
                    var e = J.Obj(entries[i]); string path = J.S(e, "source", "").Replace(".jpg", "");
                    if (!tex.TryGetValue(path, out var t)) tex[path] = t = Load("enemies/patchwork_titan/" + path);
                    built.frames[i] = Frame(t, J.R(J.Get(e, "region")), J.R(J.Get(e, "margin")), foot);
                }
                set.clips[clip.Key] = built;
            }
            set.scale = 1.85f;
            // Titan sets are luma-keyed, unlike rendered sets.
            set.lumaKey = true;
        }
    }
}
