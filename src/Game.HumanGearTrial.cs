using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
#if UNITY_EDITOR
using UnityEditor;
#endif
using UnityEngine;
using UnityEngine.UI;

namespace SeltaVik
{
    public partial class Game : MonoBehaviour
    {
        void HumanGearBindings005(bool replaced, string label)
        {
            var first = hero.NativeHumanGearSnapshot005();
            RenderTexture surface = hero.NativeHumanGearSurface005;
            foreach (string name in new[] { "body_binding", "outline_binding", "shadow_binding" })
            {
                Dictionary<string, object> binding = J.Obj(J.Get(first, name));
                string expected = replaced && surface ? surface.GetEntityId().ToString() : J.S(binding, "sprite_texture", "");
                Check(binding.Count > 0 && expected.Length > 0 && J.S(binding, "resolved_main", "") == expected, label + " " + name + " actual source/surface equality");
            }
        }

        void HumanGearCapture005(Sprite source, Sprite gait, int bits, string address, List<object> records)
        {
            if (!hero.NativeHumanGearRender005(source, gait, gait ? 102.08f : 0f, bits))
            {
                Check(false, "HumanGear005 registered actual GPU address " + address);
                return;
            }
            RenderTexture target = hero.NativeHumanGearSurface005;
            if (!target || target.width != 256 || target.height != 256)
            {
                Check(false, "HumanGear005 bounded GPU target " + address);
                return;
            }
            if (gait)
            {
                Check(hero.NativeHumanGearLowerFrame016(gait, bits) != null && hero.NativeHumanGearActionFrame016(source, bits) != null, "LowerGait016 exact selected gait and ACTION pins " + address);
            }
            object joinProof = gait ? hero.NativeHumanGearBodyJoin018(source, gait, bits) : null;
            bool joinExpected = gait && hero.kind == "codebreaker" &&
                ((address.StartsWith("moving_E_r", StringComparison.Ordinal) &&
                (!address.StartsWith("moving_E_r06", StringComparison.Ordinal) || address.EndsWith("_g01", StringComparison.Ordinal) || address.EndsWith("_g02", StringComparison.Ordinal))) ||
                address.StartsWith("moving_NE_r", StringComparison.Ordinal) && !address.StartsWith("moving_NE_r06", StringComparison.Ordinal));
            Check((joinExpected) == (joinProof != null), "BodyJoin018 exact eligible moving pair descriptor " + address);
            string root = Path.Combine(OutDir(), hero.kind + "_human_gpu005");
            Directory.CreateDirectory(root);
            string file = address + "_bits" + bits + ".png";
            RenderTexture previous = RenderTexture.active;
            Texture2D texture = new Texture2D(256, 256, TextureFormat.RGBA32, false, false);
            Dictionary<string, object> raster = null;
            try
            {
                RenderTexture.active = target;
                texture.ReadPixels(new Rect(0f, 0f, 1536.0f / 6f, 1536.0f / 6f), 0, 0);
                texture.Apply();
                File.WriteAllBytes(Path.Combine(root, file), texture.EncodeToPNG());
                raster = GearRasterObservation005(texture, address, bits);
                if (gait && hero.kind == "codebreaker" && address.StartsWith("moving_NE_r06_", StringComparison.Ordinal))
                {
                    var pixels = texture.GetPixels32();
                    int maxAlpha = 0;
                    for (int y = 0; y < 256; y++) maxAlpha = Mathf.Max(maxAlpha, pixels[y * 256 + (256 - 1)].a);
                    raster["registration018_last_column_max_alpha"] = maxAlpha;
                    Check(maxAlpha == 0, "Registration018 actual GPU transparent right sampling column " + address + " bits" + bits);
                }
            }
            finally { RenderTexture.active = previous; Destroy(texture); }
            records.Add(new Dictionary<string, object> {
                { "address", address }, { "bits", bits }, { "file", hero.kind + "_human_gpu005/" + file },
                { "display_source", source.GetEntityId().ToString() }, { "source_atlas", source.texture.name },
                { "source_rect", new[] { source.rect.x, source.rect.y, source.rect.width, source.rect.height } },
                { "lower_gait016", gait ? (object)hero.NativeHumanGearLowerFrame016(gait, bits) : null },
                { "action_continuation016", gait ? (object)hero.NativeHumanGearActionFrame016(source, bits) : null },
                { "body_join018", joinProof },
                { "gait", gait ? (object)gait.GetEntityId().ToString() : null },
                { "gait_rect", gait ? new[] { gait.rect.x, gait.rect.y, gait.rect.width, gait.rect.height } : null },
                { "hip", gait ? 102.08f : 0f }, { "raster005", raster }
            });
        }

        IEnumerator HumanGearTrialCore005(string kind)
        {
            if (kind != "codebreaker" && kind != "lyra")
                throw new InvalidOperationException("Only fixed complete Codebreaker/Lyra native fixtures are available");
            yield return Frames(5);
            Log("TEST: seeded private actual-source human gear trial; not earned progression or production acceptance");
            CheckPaintedColourContract014();
            var scope = new PrefsTestScope001();
            string fixtures = Path.Combine(OutDir(), "fixtures");
            string path = Path.Combine(fixtures, "human_gear005_" + kind + "_" + Guid.NewGuid().ToString("N") + ".json");
            try
            {
                Directory.CreateDirectory(fixtures);
                if (File.Exists(path) || File.Exists(path + ".bak") || File.Exists(path + ".tmp"))
                    throw new IOException("HumanGear005 UUID family occupied");
                using (new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { }
                Prefs.UseFile(path);
                PrefsTestScope001.FreshProgression();
                Prefs.gearAppearance = new Dictionary<string, object>();
                HumanGearGate005.NativeFixtureHero = kind;
                HumanGearGate005.NativeFixtureApproved = true;
                NewGame(kind); yield return Frames(2); menus.PendingContinue(); yield return Frames(3);
                Check(hero && hero.kind == kind && mode == GameMode.Play, "HumanGear005 actual fresh actor");
                ShowInventory();

                var before = hero.NativeHumanGearSnapshot005();
                Check(J.B(before, "present", false), "HumanGear005 exact package/shader load");
                Check(Convert.ToInt64(J.Get(before, "atlas_capacity")) > 0 && Convert.ToInt64(J.Get(before, "atlas_capacity")) <= 33554432L, "HumanGear005 complete bounded atlas resources (mobile gate pending)");
                Check(Convert.ToInt64(J.Get(before, "surface_capacity")) == 1572864L, "HumanGear005 only one1.5MiB active surface/proxy");
                if (J.B(before, "present", false))
                {
                    var observer = GearResourceLease004.NativeSnapshot();
                    Check(observer != null && J.I(observer, "pages", 0) == J.I(before, "original_page_count", 0) + (J.B(J.Obj(J.Get(before, "lower_gait016")), "present", false) ? 1 : 0)
                        && J.I(observer, "pages", 0) >= 1 && J.I(observer, "pages", 0) <= 3 && J.I(observer, "leases", 0) == J.I(observer, "pages", 0)
                        && Convert.ToInt64(J.Get(observer, "capacity")) == Convert.ToInt64(J.Get(before, "atlas_capacity")),
                        "HumanGear005 real complete page registry observer is nonnull and exact");
                    hero.tree.level = hero.level = 30; hero.RecalculateEquipment(); hero.backpackUpgrade = 3;
                    string weapon = kind == "lyra" ? "blaster" : "baton", body = kind == "lyra" ? "tech_jacket" : "armor";
                    string weaponKey = "gear-look.v1/" + kind + "/weapon/" + weapon + "/" + kind, bodyKey = "gear-look.v1/" + kind + "/body/" + body + "/" + kind;
                    var weaponItem = ItemCatalog.Make(weapon, 3, false, hero.kind, 30, 30);
                    var bodyItem = ItemCatalog.Make(body, 3, false, hero.kind, 30, 30);
                    Check(hero.AddItem(weaponItem) && hero.Equip(weaponItem.uid, ""), "HumanGear005 actual class weapon acquisition/equip");
                    Check(hero.AddItem(bodyItem) && hero.Equip(bodyItem.uid, ""), "HumanGear005 actual class body acquisition/equip");
                    Check(J.I(hero.NativeHumanGearSnapshot005(), "bits", 0) == 3 && J.B(hero.NativeHumanGearSnapshot005(), "visible", false), "HumanGear005 real equipped both slots visible");
                    HumanGearBindings005(true, "HumanGear005 equipped");
                    if (Array.IndexOf(Environment.GetCommandLineArgs(), "--gear-renderer-inject-failure005") >= 0)
                        throw new InvalidOperationException("HumanGear005 explicit teardown fault after actual equip");
                    string owned = StorageOwned(hero), stats = StorageStats(hero), physical = HumanGearPhysical005(hero);
                    var state = UnityEngine.Random.state;
                    Check(hero.SetEquipmentDefaultAppearance001(true), "HumanGear005 paused default toggle");
                    HumanGearBindings005(false, "HumanGear005 default");
                    Check(HumanGearPhysical005(hero) == physical && StorageOwned(hero) == owned && StorageStats(hero) == stats && UnityEngine.Random.state.Equals(state), "HumanGear005 default preserves original sockets/clocks/stats/items/RNG");
                    Check(hero.SetEquipmentDefaultAppearance001(false), "HumanGear005 paused equipped toggle");
                    HumanGearBindings005(true, "HumanGear005 equipped restored");
                    Check(HumanGearPhysical005(hero) == physical && StorageOwned(hero) == owned && StorageStats(hero) == stats && UnityEngine.Random.state.Equals(state), "HumanGear005 restored look preserves physical actor");
                    Check(hero.SelectEquipmentAppearance001("weapon", weaponKey) && hero.SelectEquipmentAppearance001("body", bodyKey), "HumanGear005 owned transmog choices");
                    var lesserWeapon = ItemCatalog.Make(weapon, 1, false, hero.kind, 30, 30);
                    var lesserBody = ItemCatalog.Make(body, 1, false, hero.kind, 30, 30);
                    Check(hero.AddItem(lesserWeapon) && hero.Equip(lesserWeapon.uid, "") && hero.AddItem(lesserBody) && hero.Equip(lesserBody.uid, ""), "HumanGear005 actual lower-rarity equip with transmog");
                    Check(J.I(hero.NativeHumanGearSnapshot005(), "bits", 0) == 3, "HumanGear005 both selected appearances retained");
                    Check(hero.UseEquippedAppearance001("weapon") && J.I(hero.NativeHumanGearSnapshot005(), "bits", 0) == 2, "HumanGear005 independent armor-only");
                    yield return Shot(kind + "_human_gear005_armor_only", false, false);
                    Check(hero.UseEquippedAppearance001("body") && J.I(hero.NativeHumanGearSnapshot005(), "bits", 0) == 0, "HumanGear005 both original restored");
                    Check(hero.SelectEquipmentAppearance001("weapon", weaponKey) && J.I(hero.NativeHumanGearSnapshot005(), "bits", 0) == 1, "HumanGear005 independent weapon-only");
                    yield return Shot(kind + "_human_gear005_weapon_only", false, false);
                    Check(hero.SelectEquipmentAppearance001("body", bodyKey), "HumanGear005 combined restored");
                    yield return Shot(kind + "_human_gear005_combined", false, false);
                    var records = new List<object>();
                    var addresses = hero.NativeHumanGearAddresses005(false);
                    var gaits = hero.NativeHumanGearAddresses005(true);
                    int statics = kind == "lyra" ? 80 : 8 * 4 * 3;
                    Check(addresses != null && addresses.Count == statics && gaits != null && gaits.Count == 8 * 4, "HumanGear005 exact actual selected static and gait addresses");
                    var source = hero.NativeHumanGearSource005;
                    var gaitSnapshot = J.Obj(J.Get(hero.NativeHumanGearSnapshot005(), "lower_gait016"));
                    Check(J.B(gaitSnapshot, "present", false) && J.I(gaitSnapshot, "records", 0) == 32 && J.I(gaitSnapshot, "action_records", 0) == 24 && Convert.ToInt64(J.Get(gaitSnapshot, "capacity")) == 2097152L, "LowerGait016 exact32 gait+24 ACTION accounted source owners");
                    if (J.B(gaitSnapshot, "present", false) && addresses != null && gaits != null && addresses.TryGetValue("W_r05", out var movingStatic) && gaits.TryGetValue("W_r02", out var movingGait))
                    {
                        string beforePhysical = HumanGearPhysical005(hero), beforeSource = hero.NativeHumanGearSourceState016();
                        using (var split = hero.NativeHumanGearBeginSplit016(movingStatic, movingGait))
                        {
                            HumanGearBindings005(true, "LowerGait016 private moving equipped");
                            string physicalBefore = HumanGearPhysical005(hero), ownedBefore = StorageOwned(hero), statsBefore = StorageStats(hero);
                            var stateBefore = UnityEngine.Random.state;
                            Check(hero.SetEquipmentDefaultAppearance001(true), "LowerGait016 real paused moving default API");
                            var defaultMoving = hero.NativeHumanGearSnapshot005();
                            Check(J.I(defaultMoving, "bits", 0) == 0 && J.B(defaultMoving, "visible", false) && J.B(defaultMoving, "corrected_default_moving", false), "LowerGait016 default moving keeps corrected same surface");
                            HumanGearBindings005(true, "LowerGait016 moving default");
                            Check(HumanGearPhysical005(hero) == physicalBefore && StorageOwned(hero) == ownedBefore && StorageStats(hero) == statsBefore && UnityEngine.Random.state.Equals(stateBefore), "LowerGait016 default source pair preserves physical sockets/clocks/items/stats/RNG");
                            Check(hero.SetEquipmentDefaultAppearance001(false), "LowerGait016 real paused moving equipped API");
                            HumanGearBindings005(true, "LowerGait016 moving equipped restored");
                            Check(HumanGearPhysical005(hero) == physicalBefore && StorageOwned(hero) == ownedBefore && StorageStats(hero) == statsBefore && UnityEngine.Random.state.Equals(stateBefore), "LowerGait016 restored look preserves original physical source pair");
                        }
                        Check(HumanGearPhysical005(hero) == beforePhysical && hero.NativeHumanGearSourceState016() == beforeSource, "LowerGait016 forced source scope restores exact original action/gait/hip/physical state");
                        HumanGearBindings005(true, "LowerGait016 forced scope original selected bindings restored");
                    }
                    if (kind == "codebreaker" && addresses != null && gaits != null && addresses.TryGetValue("E_r07", out var bodyJoinStatic) && gaits.TryGetValue("E_r02", out var bodyJoinGait))
                    {
                        string beforePhysical = HumanGearPhysical005(hero), beforeSource = hero.NativeHumanGearSourceState016();
                        using (var split = hero.NativeHumanGearBeginSplit016(bodyJoinStatic, bodyJoinGait))
                        {
                            HumanGearBindings005(true, "BodyJoin018 private E recovery/raised-gait equipped");
                            string physicalBefore = HumanGearPhysical005(hero), ownedBefore = StorageOwned(hero), statsBefore = StorageStats(hero);
                            var stateBefore = UnityEngine.Random.state;
                            var equippedJoin = hero.NativeHumanGearSnapshot005();
                            Check(hero.NativeHumanGearBodyJoin018(bodyJoinStatic, bodyJoinGait, 3) != null, "BodyJoin018 exact E7/g2 equipped descriptor");
                            Check(hero.SetEquipmentDefaultAppearance001(true), "BodyJoin018 real default appearance API");
                            HumanGearBindings005(true, "BodyJoin018 moving default actual complete three bindings");
                            var defaultJoin = hero.NativeHumanGearSnapshot005();
                            Check(J.I(defaultJoin, "bits", 0) == 0 && J.B(defaultJoin, "visible", false) && J.B(defaultJoin, "corrected_default_moving", false) && hero.NativeHumanGearBodyJoin018(bodyJoinStatic, bodyJoinGait, 0) != null, "BodyJoin018 moving default preserves exact original garment join");
                            long joinCount = Convert.ToInt64(J.Get(defaultJoin, "render_count"));
                            hero.RefreshHumanGear005();
                            Check(Convert.ToInt64(J.Get(hero.NativeHumanGearSnapshot005(), "render_count")) == joinCount, "BodyJoin018 identical active pair refresh adds no GPU draw");
                            Check(HumanGearPhysical005(hero) == physicalBefore && StorageOwned(hero) == ownedBefore && StorageStats(hero) == statsBefore && UnityEngine.Random.state.Equals(stateBefore), "BodyJoin018 source join preserves physical sources/clocks/items/stats/RNG");
                            Check(hero.SetEquipmentDefaultAppearance001(false), "BodyJoin018 real equipped appearance API");
                            HumanGearBindings005(true, "BodyJoin018 equipped complete three bindings restored");
                            Check(HumanGearPhysical005(hero) == physicalBefore && StorageOwned(hero) == ownedBefore && StorageStats(hero) == statsBefore && UnityEngine.Random.state.Equals(stateBefore),
                                "BodyJoin018 restored selection preserves authoritative physical state");
                            string bodyJoinProbe = Path.Combine(OutDir(), "codebreaker_body_join018_probe.json");
                            File.WriteAllText(bodyJoinProbe, Json.Write(new Dictionary<string, object> {
                                { "scope", "Forced private E ACTION7/GAIT2 source pair; zero-delta presentation API probe, not genuine combat" },
                                { "equipped", equippedJoin }, { "default", defaultJoin },
                                { "default_body_join018", hero.NativeHumanGearBodyJoin018(bodyJoinStatic, bodyJoinGait, 0) },
                                { "same_pair_repeat_draw_unchanged", true }, { "physical_sources_clocks_items_stats_rng_preserved", true } }));
                        }
                        Check(HumanGearPhysical005(hero) == beforePhysical && hero.NativeHumanGearSourceState016() == beforeSource, "BodyJoin018 forced pair scope restores exact original source/hip/physical state");
                        HumanGearBindings005(true, "BodyJoin018 prior selected bindings restored");
                    }
                    if (kind == "codebreaker" && addresses != null && gaits != null && addresses.TryGetValue("NE_r06", out var reg018Static) && gaits.TryGetValue("NE_r03", out var reg018Gait))
                    {
                        string beforePhysical = HumanGearPhysical005(hero), beforeSource = hero.NativeHumanGearSourceState016();
                        using (var split = hero.NativeHumanGearBeginSplit016(reg018Static, reg018Gait))
                        {
                            HumanGearBindings005(true, "Registration018 private NE6/g3 equipped");
                            string physicalBefore = HumanGearPhysical005(hero), ownedBefore = StorageOwned(hero), statsBefore = StorageStats(hero);
                            var stateBefore = UnityEngine.Random.state;
                            Check(J.I(J.Obj(hero.NativeHumanGearActionFrame016(reg018Static, 3)), "moving_only_presentation_offset_x018", 0) == 30, "Registration018 literal selected source presentation offset");
                            Check(hero.SetEquipmentDefaultAppearance001(true), "Registration018 actual saved default API");
                            HumanGearBindings005(true, "Registration018 moving default three actual bindings");
                            var defaultHand = hero.NativeHumanGearSnapshot005();
                            Check(J.I(defaultHand, "bits", 0) == 0 && J.B(defaultHand, "visible", false) && J.B(defaultHand, "corrected_default_moving", false), "Registration018 default moving same corrected surface");
                            Check(HumanGearPhysical005(hero) == physicalBefore && StorageOwned(hero) == ownedBefore && StorageStats(hero) == statsBefore && UnityEngine.Random.state.Equals(stateBefore), "Registration018 exact physical sources/clocks/items/stats/RNG");
                            Check(hero.SetEquipmentDefaultAppearance001(false), "Registration018 actual saved equipped API");
                            HumanGearBindings005(true, "Registration018 actual equipped bindings restored");
                            Check(HumanGearPhysical005(hero) == physicalBefore && StorageOwned(hero) == ownedBefore && StorageStats(hero) == statsBefore && UnityEngine.Random.state.Equals(stateBefore),
                                "Registration018 restored authoritative state exact");
                            string handProbe = Path.Combine(OutDir(), "codebreaker_registration018_probe.json");
                            File.WriteAllText(handProbe, Json.Write(new Dictionary<string, object> {
                                { "scope", "Private forced NE ACTION6/GAIT3, zero-delta saved appearance API; not genuine movement/combat" },
                                { "default", defaultHand }, { "registration018", hero.NativeHumanGearActionFrame016(reg018Static, 0) },
                                { "physical_sources_clocks_items_stats_rng_preserved", true } }));
                        }
                        Check(HumanGearPhysical005(hero) == beforePhysical && hero.NativeHumanGearSourceState016() == beforeSource, "Registration018 forced pair restores exact prior source/hip/physical state");
                        HumanGearBindings005(true, "Registration018 prior selected bindings restored");
                    }
                    Check(source.TryGetExact("idle", "S", out var exact) && exact.frames.Length != 0, "HumanGear005 real idle cache source");
                    if (exact != null && exact.frames.Length != 0)
                    {
                        Check(hero.NativeHumanGearRender005(exact.frames[0], null, 0f, 0), "HumanGear005 direct baseline cache sample");
                        long count = Convert.ToInt64(J.Get(hero.NativeHumanGearSnapshot005(), "render_count"));
                        Check(hero.NativeHumanGearRender005(exact.frames[0], null, 0f, 0) && Convert.ToInt64(J.Get(hero.NativeHumanGearSnapshot005(), "render_count")) == count, "HumanGear005 identical sample adds no draw");
                        Check(hero.NativeHumanGearRender005(exact.frames[0], null, 0f, 1) && Convert.ToInt64(J.Get(hero.NativeHumanGearSnapshot005(), "render_count")) == count + 1, "HumanGear005 independent slot change adds exactly one draw");
                    }
                    if (addresses != null && gaits != null)
                    {
                        foreach (var row in addresses)
                            for (int bits = 0; bits <= 3; bits++) { HumanGearCapture005(row.Value, null, bits, "static_" + row.Key, records); if (records.Count % 48 == 0) yield return null; }
                        string[] views = { "S", "SW", "W", "NW", "N", "NE", "E", "SE" };
                        for (int bits = 0; bits < views.Length; bits++)
                        {
                            string view = views[bits];
                            for (int action = 5; action <= 7; action++) for (int gait = 1; gait <= 4; gait++) for (int b = 0; b <= 3; b++)
                                    {
                                        string runAddress = view + "_r" + action.ToString("00"), gaitAddress = view + "_r" + gait.ToString("00");
                                        if (!addresses.TryGetValue(runAddress, out var s) || !gaits.TryGetValue(gaitAddress, out var g))
                                        { Check(false, "HumanGear005 missing actual moving source pair " + runAddress + "/" + gaitAddress); continue; }
                                        HumanGearCapture005(s, g, b, "moving_" + runAddress + "_g" + gait.ToString("00"), records);
                                        if (records.Count % 48 == 0) yield return null;
                                    }
                        }
                    }
                    Check(records.Count == (statics + 8 * 3 * 4) * 4, "HumanGear005 actual selected static plus96 moving pairs times baseline/three independent variants");
                    int joins = 0;
                    foreach (object raw in records) if (J.Obj(J.Get(J.Obj(raw), "body_join018")).Count > 0) joins++;
                    Check(joins == (kind == "codebreaker" ? 18 * 4 : 0), "BodyJoin018 exactly18 paired sources timesfourbits; all unrelated/standing descriptors absent");
                    string bodyJoinRecords = Path.Combine(OutDir(), kind + "_human_gpu005_records.json");
                    File.WriteAllText(bodyJoinRecords, Json.Write(new Dictionary<string, object> { { "records", records }, { "scope", "Direct actual GPU source fixtures; no earned progress, genuine releases or continuous motion inferred" } }));
                    hero.RefreshHumanGear005();
                    string physicalFallback = HumanGearPhysical005(hero), ownedFallback = StorageOwned(hero), statsFallback = StorageStats(hero), sourceFallback = hero.NativeHumanGearSourceState016();
                    var irngFallback = UnityEngine.Random.state;
                    var fallback = hero.NativeHumanGearStickyFallback016();
                    Check(J.B(fallback, "failure_latched", false) && J.B(fallback, "unsupported_rejected", false) && J.B(fallback, "supported_moving_rejected", false)
                        && J.B(fallback, "fixture_sample_rejected", false) && J.B(fallback, "binding_rejected", false) && J.B(fallback, "plan_change_cannot_resume", false)
                        && J.B(fallback, "render_and_bind_counts_unchanged", false),
                        "LowerGait016 actual sticky failure rejects later same-owner samples");
                    HumanGearBindings005(false, "LowerGait016 intentional unsupported source restores actual baseline body/outline/shadow");
                    Check(HumanGearPhysical005(hero) == physicalFallback && StorageOwned(hero) == ownedFallback && StorageStats(hero) == statsFallback && hero.NativeHumanGearSourceState016() == sourceFallback && UnityEngine.Random.state.Equals(irngFallback), "LowerGait016 failure probe preserves authoritative sources/clocks/items/stats/RNG");
                    File.WriteAllText(Path.Combine(OutDir(), kind + "_human_lower_fallback016.json"), Json.Write(fallback));

                    NewGame("seltavik"); yield return Frames(2); menus.PendingContinue(); yield return Frames(3);
                    Check(hero && hero.kind == "seltavik", "HumanGear005 actual hero switch");
                    GearSwitchReleased021("equipment/" + kind, "HumanGear005 actual hero switch");
                }
            }
            finally
            {
                HumanGearGate005.NativeFixtureApproved = false;
                HumanGearGate005.NativeFixtureHero = null;
                RevokeHumanFixtureCoverage005();
                mode = GameMode.Menu;
                try { ClearLevel(); }
                finally
                {
                    hero = null;
                    companion = null;
                    saveDirty = false;
                    scope.Dispose();
                    mode = GameMode.Menu;
                    hero = null;
                }
            }
        }
    }
}
