/*
 * Runs an in-game coroutine test of the hero's gear renderer against a private preferences file.
 * It starts a fresh game, equips items, and switches between default, equipped and transmog looks.
 * Around each switch it compares serialized physical state, items, stats and RNG. It then renders
 * every static and moving sprite frame in four gear-bit variants, reads each back from the GPU
 * into a PNG, and writes JSON receipts. Finally it probes a latched failure, switches hero, and
 * checks that leases and surfaces are released; two small helpers check UI rect overlap and
 * safe-area placement.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;

namespace SeltaVik {
    public partial class Game : MonoBehaviour {
        /// <summary>
        /// Serializes the hero's position, motion, combat timing and frame state into one JSON
        /// string, so callers detect any change by comparing two strings taken before and after an
        /// appearance switch. Vectors are stored as two-element arrays, and full_frame comes from
        /// the native snapshot's physical_full_frame entry, so a frame change shows up as well.
        /// </summary>
        static string GearPhysicalState004(Hero h) {
            Dictionary<string, object> d = new Dictionary<string, object>();
            d["position"] = new object[] { h.Position.x, h.Position.y };
            d["velocity"] = new object[] { h.velocity.x, h.velocity.y };
            d["facing"] = new object[] { h.facing.x, h.facing.y };
            d["attack_facing"] = new object[] { h.attackFacing.x, h.attackFacing.y };
            d["cast_origin"] = new object[] { h.CastOrigin.x, h.CastOrigin.y };
            d["hp"] = h.hp; d["max_hp"] = h.maxHp; d["armor"] = h.armor;
            d["radius"] = h.radius; d["dead"] = h.dead;
            d["attack_anim"] = h.attackAnim; d["attack_length"] = h.attackLength;
            d["release_fraction"] = h.releaseFraction; d["stagger"] = h.stagger;
            d["impact_pause"] = h.impactPause; d["hit_flash"] = h.hitFlash;
            d["invincible"] = h.invincible;
            d["full_frame"] = h.NativeGearSnapshot004()["physical_full_frame"];
            return Json.Write(d);
        }
        /// <summary>
        /// Renders one action sprite at the given gear bits, with an optional gait sprite and its
        /// hip height for the legs. It saves the 256x256 result as a PNG under gpu/ and appends one
        /// receipt to records. It returns false without adding a record if rendering fails or the
        /// surface is not exactly 256x256, and that missing record is what makes the caller's final
        /// count check fail.
        /// </summary>
        bool GearGpuCapture004(Sprite action, Sprite gait, float hip, int bits, string address, List<object> records) {
            if (!hero.NativeGearRender004(action, gait, hip, bits)) {
                Check(false, "Gear004 exact GPU source " + address);
                return false;
            }
            RenderTexture surface = hero.NativeGearSurface004;
            if (!surface || surface.width != 256 || surface.height != 256) {
                Check(false, "Gear004 whole256 surface " + address);
                return false;
            }
            string variant;
            // Values 0, 1 and 2 name the baseline, bow and armor-only looks, and any other value,
            // including 3, becomes bow_armor. For example, address attack_W_02 with bits 3 gives
            // the file attack_W_02_bow_armor.png.
            switch (bits) {
                case 0: variant = "baseline"; break;
                case 1: variant = "bow"; break;
                case 2: variant = "armor_only"; break;
                default: variant = "bow_armor"; break;
            }
            string fileName = address + "_" + variant + ".png";
            string dir = Path.Combine(OutDir(), "gpu");
            Directory.CreateDirectory(dir);
            // ReadPixels copies from whichever RenderTexture is active, so the previous target is
            // saved here. The finally block puts it back and destroys the readback texture even if
            // encoding or writing throws.
            RenderTexture previous = RenderTexture.active;
            Texture2D readback = new Texture2D(256, 256, TextureFormat.RGBA32, false, false);
            Dictionary<string, object> raster = null;
            try {
                RenderTexture.active = surface;
                readback.ReadPixels(new Rect(0f, 0f, 256f, 256f), 0, 0);
                readback.Apply();
                File.WriteAllBytes(Path.Combine(dir, fileName), readback.EncodeToPNG());
                // The raster observation reads the same readback texture, so it must run before
                // the finally block destroys it.
                raster = GearRasterObservation005(readback, address, bits);
            } finally {
                RenderTexture.active = previous;
                Destroy(readback);
            }
            // The receipt stores the path relative to the output folder and the entity ids of both
            // source sprites. The gait id is an empty string when no gait sprite is given.
            records.Add(new Dictionary<string, object> {
                {"address", address}, {"bits", bits}, {"file", "gpu/" + fileName},
                {"source_action_id", action.GetEntityId().ToString()},
                {"source_gait_id", gait ? gait.GetEntityId().ToString() : ""},
                {"hip", hip}, {"raster005", raster}
            });
            return true;
        }
        /// <summary>Intentional failure-injection probe: Codebreaker switching,
        /// authoritative clocks, and baseline restoration.</summary>
        IEnumerator GearRendererTrialCore005() {
            yield return Frames(5);
            Log("TEST: actual portable gear renderer, isolated source-raster and paused Inventory fixtures");
            // Force PlayerLoader/Prefs initialization before installing private
            // files so its deferred singleton load cannot overwrite this scope.
            _ = Prefs.FilePath;
            // The scope is created after Prefs.FilePath has been read, which forces the deferred
            // load to happen before the private file is installed.
            PrefsTestScope001 prefsScope = new PrefsTestScope001();
            string fixtures = Path.Combine(OutDir(), "fixtures");
            Directory.CreateDirectory(fixtures);
            string prefsPath = Path.Combine(fixtures, "gear_renderer005_" + Guid.NewGuid().ToString("N") + ".json");
            // A fresh GUID name makes the preferences file unique to this run. The check also
            // rejects leftover .bak and .tmp siblings of that name.
            if (File.Exists(prefsPath) || File.Exists(prefsPath + ".bak") || File.Exists(prefsPath + ".tmp"))
                throw new IOException("Gear005 private family is occupied");
            // CreateNew throws if the file appeared after the check, so this run alone creates the
            // empty file. The handle is closed at once so Prefs can open the file.
            using (new FileStream(prefsPath, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { }
            // Preferences are pointed at the private file first, so the progression and gear-look
            // resets that follow are made while that file is the target.
            Prefs.UseFile(prefsPath);
            PrefsTestScope001.FreshProgression();
            Prefs.gearAppearance = new Dictionary<string, object>();
            // Opens the native fixture gate for this run. The outer finally sets it back to false.
            GearReviewGate004.NativeFixtureApproved = true;
            List<object> records = new List<object>();
            // In an iterator, the finally blocks run when the coroutine completes or its
            // enumerator is disposed. So the gate, the menu mode and the preferences scope are
            // restored even if the run stops early or an exception escapes.
            try {
                NewGame("seltavik");
                yield return Frames(2);
                // Resuming the pending continue and waiting three more frames lets the hero spawn
                // and play mode start before the checks read them.
                menus.PendingContinue();
                yield return Frames(3);
                Check(hero != null && hero.kind == "seltavik" && mode == GameMode.Play, "Gear004 real fresh NightFire");
                ShowInventory();
                SpriteSet source = hero.NativeGearSource004;
                Check(source != null, "Gear004 actual original SpriteSet available");
                Dictionary<string, object> first = hero.NativeGearSnapshot004();
                Check(J.B(first, "present", false), "Gear004 resources and shader loaded");
                Check(J.I(first, "atlas_capacity", 0) == 17825792, "NF018 bounded main16MiB plus1MiB actual gait lower page");
                Dictionary<string, object> leg017 = hero.NativeNightFireLegRepair017();
                // Every field of the leg repair report must match the expected values. The hash is
                // compared as stored text, and no_new_erase must be false while the other flags
                // must be true.
                Check(leg017 != null && J.S(leg017, "manifest_sha256", "") == "f508998e43c7ebc9e4f7a4043d416b32ac8c1a14b83206a28319b0cb7472c264" && J.I(leg017, "addresses", 0) == 32 && J.I(leg017, "nonempty_modules", 0) == 64 && J.I(leg017, "capacity", 0) == 1048576 && J.I(leg017, "source_pixels", 0) == 27057 && J.I(leg017, "generated_admitted_pixels", 0) == 9507 && J.B(leg017, "no_idle_leg_donor", false) && J.B(leg017, "complete_lower_pairs", false) && !J.B(leg017, "no_new_erase", false) && J.B(leg017, "standing_roles_unchanged", false), "NF018 actual loaded complete gait source/donor pairs/import/lease");
                Check(J.I(first, "surface_capacity", 0) == 1572864, "Gear004 bounded active wholefigure surface");
                // The rest of the run needs both the source sprite set and loaded gear resources.
                // Without them it goes straight to cleanup, and the failed checks above stay
                // recorded.
                if (source != null && J.B(first, "present", false)) {
                    GearPoseCacheChecks005(source);
                    Hero hp = hero;
                    hero.tree.level = 30;
                    hp.level = 30;
                    // Both levels are set to 30 to match the level 30 passed to ItemCatalog.Make
                    // below, and equipment is recalculated before any item is added.
                    hero.RecalculateEquipment();
                    Item bowItem = ItemCatalog.Make("bow", 3, false, hero.kind, 30, 30);
                    Item armorItem = ItemCatalog.Make("armor", 3, false, hero.kind, 30, 30);
                    Check(hero.AddItem(bowItem) && hero.Equip(bowItem.uid, ""), "Gear004 actual signature bow acquisition/equip");
                    Check(hero.AddItem(armorItem) && hero.Equip(armorItem.uid, ""), "Gear004 actual signature armor acquisition/equip");
                    // bits is 3 only when weapon and armor are both drawn. The UseEquipped checks
                    // further down show that clearing the weapon leaves 2 and clearing the body
                    // leaves 0, so value 1 is the weapon and 2 is the armor.
                    Check(J.I(hero.NativeGearSnapshot004(), "bits", 0) == 3, "Gear004 independent equipped weapon and armor active");
                    GearChannelBindings004(true, "Gear004 combined equip");
                    // Explicit private fixture failure for NF016's source-restore
                    // path. This branch cannot run in normal player launch.
                    if (Array.IndexOf<string>(Environment.GetCommandLineArgs(), "--gear-renderer-inject-failure005") >= 0)
                        throw new InvalidOperationException("Gear005 explicit private fixture failure after actual equip");
                    string items = StorageOwned(hero);
                    string stats = StorageStats(hero);
                    // Prove both Inventory defaults retain the equipped actions,
                    // sockets, physical frame and every declarative clock.
                    string physical = GearPhysicalState004(hero); var rngEquipped = UnityEngine.Random.state;
                    Check(hero.SetEquipmentDefaultAppearance001(true), "Gear004 real Inventory default toggle");
                    Check(J.I(hero.NativeGearSnapshot004(), "bits", 0) == 0 && !J.B(hero.NativeGearSnapshot004(), "visible", false), "Gear004 default restores source actor immediately while paused");
                    GearChannelBindings004(false, "Gear004 paused default");
                    Check(GearPhysicalState004(hero) == physical, "Gear004 default keeps original physics/socket/frame/clocks");
                    Check(StorageOwned(hero) == items && StorageStats(hero) == stats && UnityEngine.Random.state.Equals(rngEquipped), "Gear004 default appearance preserves items/stats/tree/RNG");
                    yield return Shot("gear004_default_world", false, false);
                    // The physical state and RNG are captured again after the screenshot, and
                    // these new values are what the equipped-look restore is compared against.
                    physical = GearPhysicalState004(hero); rngEquipped = UnityEngine.Random.state;
                    Check(hero.SetEquipmentDefaultAppearance001(false), "Gear004 restore equipped look");
                    Check(J.I(hero.NativeGearSnapshot004(), "bits", 0) == 3 && J.B(hero.NativeGearSnapshot004(), "visible", false), "Gear004 paused equipped appearance immediately rendered");
                    GearChannelBindings004(true, "Gear004 paused equipped look");
                    Check(GearPhysicalState004(hero) == physical, "Gear004 equipped look keeps original physics/socket/frame/clocks");
                    Check(StorageOwned(hero) == items && StorageStats(hero) == stats && UnityEngine.Random.state.Equals(rngEquipped), "Gear004 appearance preserves items/stats/tree/RNG");
                    yield return Shot("gear004_signature_world", false, false);
                    Check(hero.SelectEquipmentAppearance001("weapon", "gear-look.v1/seltavik/weapon/bow/seltavik"), "Gear004 actual owned weapon transmog");
                    Check(hero.SelectEquipmentAppearance001("body", "gear-look.v1/seltavik/body/armor/seltavik"), "Gear004 actual owned armor transmog");
                    // Turning default on and off again must keep both selected transmogs, which
                    // the next check confirms.
                    Check(hero.SetEquipmentDefaultAppearance001(true) && hero.SetEquipmentDefaultAppearance001(false), "Gear004 default roundtrip retains selected transmog");
                    Check(hero.HasEquipmentTransmogSelection001("weapon") && hero.HasEquipmentTransmogSelection001("body"), "Gear004 both saved transmog choices retained");
                    // Exercise standard equipment with the transmogs still selected.
                    hero.backpackUpgrade = 3;
                    Item bowApp = ItemCatalog.Make("bow", 1, false, hero.kind, 30, 30);
                    Item armorApp = ItemCatalog.Make("armor", 1, false, hero.kind, 30, 30);
                    Check(hero.AddItem(bowApp) && hero.Equip(bowApp.uid, ""), "Gear004 real standard bow equip");
                    Check(hero.AddItem(armorApp) && hero.Equip(armorApp.uid, ""), "Gear004 real standard armor equip");
                    // Standard-tier items are now equipped, yet bits stays 3 because the selected
                    // transmogs decide what is drawn.
                    Check(J.I(hero.NativeGearSnapshot004(), "bits", 0) == 3, "Gear004 selected independent transmog overrides equipped art");
                    Check(hero.UseEquippedAppearance001("weapon") && J.I(hero.NativeGearSnapshot004(), "bits", 0) == 2, "Gear004 weapon UseEquipped restores only original bow");
                    Check(hero.UseEquippedAppearance001("body") && J.I(hero.NativeGearSnapshot004(), "bits", 0) == 0, "Gear004 armor UseEquipped restores only original armor");
                    GearChannelBindings004(false, "Gear004 independent clear");
                    // From bits 0, selecting only the weapon look must give 1. Adding the body
                    // look then gives 3, and clearing the weapon drops it back to 2.
                    Check(hero.SelectEquipmentAppearance001("weapon", "gear-look.v1/seltavik/weapon/bow/seltavik") && J.I(hero.NativeGearSnapshot004(), "bits", 0) == 1, "Gear004 bow-only transmog on actual standard equipment");
                    yield return Shot("gear004_weapon_only_world", false, false);
                    Check(hero.SelectEquipmentAppearance001("body", "gear-look.v1/seltavik/body/armor/seltavik") && J.I(hero.NativeGearSnapshot004(), "bits", 0) == 3, "Gear004 independently adds armor");
                    Check(hero.UseEquippedAppearance001("weapon") && J.I(hero.NativeGearSnapshot004(), "bits", 0) == 2, "Gear004 armor-only transmog keeps original bow");
                    yield return Shot("gear004_armor_only_world", false, false);
                    Check(hero.SelectEquipmentAppearance001("weapon", "gear-look.v1/seltavik/weapon/bow/seltavik"), "Gear004 restores combined transmog");
                    // NF016 exact source split: pause, select the real shipped
                    // attack in the private player state, replace only the legs
                    // with a complete real walk frame, then restore both.  No
                    // screenshot/GPU claim is made outside this same-asset range.
                    bool actionOk = source.TryGetExact("attack", "W", out Clip movingAction) && movingAction.frames.Length > 2;
                    bool gaitOk = source.TryGetExact("walk", "W", out Clip movingGait) && movingGait.frames.Length > 1;
                    Check(actionOk && gaitOk, "NF016 exact private forced moving pair");
                    // Repeats the frame-count tests, so if the check above failed the split is
                    // skipped instead of indexing out of range.
                    if (movingAction != null && movingAction.frames.Length > 2 && movingGait != null && movingGait.frames.Length > 1) {
                        Dictionary<string, object> before = hero.NativeGearSnapshot004();
                        string movingPhysical = GearPhysicalState004(hero);
                        Sprite gaitFrame = movingGait.frames[1];
                        // Uses the hip height from the sprite set's table if it has one. Otherwise
                        // it takes 0.44 of the distance from pivot to sprite top. For example, a
                        // sprite 64 pixels tall with pivot y 20 gives (64 - 20) x 0.44 = 19.36.
                        float gaitHip = source.hipPixels.TryGetValue(gaitFrame, out float actualHip)
                            ? actualHip
                            : (gaitFrame.rect.height - gaitFrame.pivot.y) * 0.44f;
                        Dictionary<string, object> after;
                        // Disposing the split at the end of the using block puts back the original
                        // action and gait. The snapshot and physical state captured just before
                        // are compared with those after.
                        using (hero.NativeNightFireBeginSplit016(movingAction.frames[2], gaitFrame, gaitHip)) {
                            GearChannelBindings004(true, "NF016 private moving equipped");
                            string equippedPhysical = GearPhysicalState004(hero);
                            string equippedItems = StorageOwned(hero);
                            string equippedStats = StorageStats(hero);
                            UnityEngine.Random.State equippedRng = UnityEngine.Random.state;
                            Check(hero.SetEquipmentDefaultAppearance001(true), "NF016 actual paused default moving API");
                            Dictionary<string, object> defaultMovingState = hero.NativeGearSnapshot004();
                            // While the split is active, the default look must still render, with
                            // bits 0 and corrected_default_moving reported as true.
                            Check(J.I(defaultMovingState, "bits", 0) == 0 && J.B(defaultMovingState, "visible", false) && J.B(defaultMovingState, "corrected_default_moving", false), "NF016 default moving uses cleaned lower with original action bow");
                            GearChannelBindings004(true, "NF016 default moving original bow");
                            Check(GearPhysicalState004(hero) == equippedPhysical && StorageOwned(hero) == equippedItems && StorageStats(hero) == equippedStats && UnityEngine.Random.state.Equals(equippedRng), "NF016 preserves original action sockets/clocks/items/stats/RNG");
                            Check(hero.SetEquipmentDefaultAppearance001(false), "NF016 actual paused equipped restore API");
                            GearChannelBindings004(true, "NF016 restored equipped moving");
                            Check(GearPhysicalState004(hero) == equippedPhysical, "NF016 restore keeps original forced physical pair");
                        }
                        after = hero.NativeGearSnapshot004();
                        Check(J.S(after, "original_action", "") == J.S(before, "original_action", "") && J.S(after, "original_gait", "") == J.S(before, "original_gait", "") && GearPhysicalState004(hero) == movingPhysical, "NF016 private source scope restores original standing sample and physical frame");
                    }
                    // Complete corrected sample set: every supplemental
                    // private state/view/addressed frame and every moving
                    // action/view/frame against every gait slot.  All four
                    // independent bits that reach the shader are measured,
                    // including a physical bow on every action frame.
                    foreach (string state in new[] { "idle", "walk", "attack", "rapid_fire", "hurt", "death" })
                    foreach (string view in Dirs.Names) {
                        // Every state and direction must have an exact clip. A missing one is
                        // recorded as a failed check and skipped.
                        Check(source.TryGetExact(state, view, out Clip clip), "Gear004 actual clip " + state + "_" + view);
                        if (clip == null) continue;
                        for (int frame = 0; frame < clip.frames.Length; ++frame)
                        for (int bits = 0; bits <= 3; ++bits) {
                            // Static samples pass no gait sprite and hip 0. The address is
                            // state_view_frame with a two-digit frame, for example hurt_<view>_03.
                            GearGpuCapture004(clip.frames[frame], null, 0f, bits, state + "_" + view + "_" + frame.ToString("00"), records);
                            // Yields one frame each time the receipt count reaches a multiple of
                            // 48, which spreads the captures over frames. A failed capture leaves
                            // the count unchanged, so the loop can yield again on the same
                            // multiple.
                            if (records.Count % 48 == 0) yield return null;
                        }
                    }
                    foreach (string state in new[] { "attack", "rapid_fire" })
                    foreach (string view in Dirs.Names) {
                        source.TryGetExact(state, view, out Clip clip);
                        source.TryGetExact("walk", view, out Clip walk);
                        // Moving samples pair every attack or rapid_fire frame with every walk
                        // frame of the same direction. If either clip is missing, the check fails
                        // and that direction is skipped.
                        if (clip == null || walk == null) { Check(false, "Gear004 complete moving " + state + "_" + view); continue; }
                        for (int actionFrame = 0; actionFrame < clip.frames.Length; ++actionFrame)
                        for (int gaitFrame = 0; gaitFrame < walk.frames.Length; ++gaitFrame) {
                            Sprite gaitSprite = walk.frames[gaitFrame];
                            // Uses the same hip rule as the forced split above: the table value if
                            // present, otherwise 0.44 of the pivot-to-top height.
                            float hip = source.hipPixels.TryGetValue(gaitSprite, out float actualHip)
                                ? actualHip : (gaitSprite.rect.height - gaitSprite.pivot.y) * 0.44f;
                            for (int bits = 0; bits <= 3; ++bits) {
                                GearGpuCapture004(clip.frames[actionFrame], gaitSprite, hip, bits,
                                    state + "_" + view + "_" + actionFrame.ToString("00") + "_gait_" + gaitFrame.ToString("00"), records);
                                if (records.Count % 48 == 0) yield return null;
                            }
                        }
                    }
                    // 136 static and 288 moving samples, each in four variants.
                    // A missing receipt fails.
                    Check(records.Count == 1696, "Gear004 actual136static+288moving times baseline and3 independent GPU variants");
                    // The leg repair report and all receipts are written as JSON in the output
                    // folder, beside the gpu folder that holds the PNGs.
                    File.WriteAllText(Path.Combine(OutDir(), "nightfire_source_leg017.json"), Json.Write(hero.NativeNightFireLegRepair017()));
                    string record = Path.Combine(OutDir(), "gpu_records.json");
                    File.WriteAllText(record, Json.Write(new Dictionary<string, object> {
                        {"records", records}, {"scope", "Direct actual GPU source fixtures; no gameplay action or release is inferred"}
                    }));
                    // Published-owner capability is separate from plan validity.
                    // Failure of the forced private leg source still latches the
                    // exact source revision and restores the original owner.
                    hero.RefreshGear004();
                    Check(EquipmentAppearanceCatalog001.Current.Find("gear-look.v1/seltavik/weapon/bow/seltavik").RendererReady("human"), "NF017 actual healthy owner publishes accepted capability before intentional failure");
                    // These values are captured just before the probe. Afterwards the probe must
                    // leave physical state, items, stats, the native source state and RNG exactly
                    // as they were.
                    string unstickPhysical = GearPhysicalState004(hero);
                    string unstickItems = StorageOwned(hero);
                    string unstickStats = StorageStats(hero);
                    string unstickSource = hero.NativeNightFireSourceState017();
                    UnityEngine.Random.State unstickRng = UnityEngine.Random.state;
                    Dictionary<string, object> sticky = hero.NativeNightFireStickyFallback017();
                    // Every flag in the report must be true for the check to pass, and a missing
                    // key reads as false.
                    Check(J.B(sticky, "failure_latched", false) && J.B(sticky, "unsupported_rejected", false) && J.B(sticky, "supported_moving_rejected", false) && J.B(sticky, "fixture_sample_rejected", false) && J.B(sticky, "binding_rejected", false) && J.B(sticky, "plan_change_cannot_resume", false) && J.B(sticky, "render_and_bind_counts_unchanged", false) && J.B(sticky, "private_default_choice_restored", false), "NF017 actual sticky failure rejects later same-owner samples and saved plan revival");
                    // After the probe, the body, outline and shadow channel bindings must be back
                    // on baseline.
                    GearChannelBindings004(false, "NF017 intentional unsupported source restores baseline body/outline/shadow");
                    Check(GearPhysicalState004(hero) == unstickPhysical && StorageOwned(hero) == unstickItems && StorageStats(hero) == unstickStats && hero.NativeNightFireSourceState017() == unstickSource && UnityEngine.Random.state.Equals(unstickRng), "NF017 failure probe preserves authoritative sources/clocks/items/stats/RNG");
                    File.WriteAllText(Path.Combine(OutDir(), "nightfire_sticky_fallback017.json"), Json.Write(sticky));
                    // Real hero switch rebuilds roster and catalog state. The
                    // intentional failure must still be rejected and its lease
                    // released without disturbing this test's loaded files.
                    NewGame("codebreaker");
                    yield return Frames(2);
                    menus.PendingContinue();
                    yield return Frames(3);
                    Check(hero != null && hero.kind == "codebreaker", "Gear004 actual hero switch");
                    // Both looks must still report not renderer-ready after the switch, showing
                    // that rebuilding the catalog does not clear the latched failure.
                    Check(!EquipmentAppearanceCatalog001.Current.Find("gear-look.v1/seltavik/weapon/bow/seltavik").RendererReady("human") && !EquipmentAppearanceCatalog001.Current.Find("gear-look.v1/seltavik/body/armor/seltavik").RendererReady("human"), "NF017 intentionally failed capability stays revoked after hero switch");
                    GearSwitchReleased021("equipment/nightfire", "Gear004 switched hero");
                }
            } finally {
                GearReviewGate004.NativeFixtureApproved = false;
                mode = GameMode.Menu;
                // ClearLevel runs inside its own try, so the hero, companion and dirty flag are
                // cleared and the preferences scope is disposed even if clearing the level throws.
                try { ClearLevel(); }
                finally {
                    hero = null; companion = null; saveDirty = false;
                    prefsScope.Dispose();
                    mode = GameMode.Menu; hero = null;
                }
            }
            Log("LIMIT: native synthetic-input GPU and Inventory fixtures; source comparison/art/browser acceptance, physical hardware and human clear are separate");
        }
        /// <summary>
        /// Passes only if the lease snapshot exists and no leased path begins with previousRoot.
        /// The prefix test is ordinal, so case must match. Because it is a prefix test,
        /// equipment/nightfire/a and also equipment/nightfire2 both count as stale for the root
        /// equipment/nightfire. It then requires at most one live gear surface.
        /// </summary>
        void GearSwitchReleased021(string previousRoot, string label) {
            Dictionary<string, object> snapshot = GearResourceLease004.NativeSnapshot();
            bool stale = false;
            foreach (object item in J.Arr(snapshot, "paths"))
                if (J.S(J.Obj(item), "path", "").StartsWith(previousRoot, StringComparison.Ordinal)) stale = true;
            Check(snapshot != null && !stale, label + " releases every page lease under " + previousRoot);
            // Only the currently loaded hero may own a surface.
            Check(GearSurface004.LiveSurfaces <= 1, label + " keeps at most the active hero's own surface");
        }
        /// <summary>
        /// Checks each unordered pair once, so n rects give n(n-1)/2 checks: 4 rects give 6, and an
        /// empty or one-item list checks nothing. Unity's Rect.Overlaps uses strict comparisons, so
        /// rects that only share an edge pass.
        /// </summary>
        void NonoverlapChecks(IReadOnlyList<Rect> bounds, string context) {
            for (int first = 0; first < bounds.Count; ++first)
                for (int second = first + 1; second < bounds.Count; ++second)
                    Check(!bounds[first].Overlaps(bounds[second]), context + " badges " + first + "/" + second + " are separate");
        }
        /// <summary>
        /// GetWorldCorners fills bottom-left, top-left, top-right, bottom-right, so corners[0] and
        /// corners[2] are the minimum and maximum points. These are compared with Screen.safeArea,
        /// allowing one unit of tolerance on each side.
        /// </summary>
        void GuideSafeArea(HubGuideScreen screen, string context) {
            Vector3[] corners = new Vector3[4];
            screen.SafePanel.GetWorldCorners(corners);
            Rect area = Screen.safeArea;
            Check(corners[0].x >= area.xMin - 1f && corners[0].y >= area.yMin - 1f && corners[2].x <= area.xMax + 1f && corners[2].y <= area.yMax + 1f, context + " guide inside safe area");
            // GetComponentsInChildren without arguments skips inactive objects, so hidden buttons
            // are not measured. The corners array is reused for each button.
            foreach (Button b in screen.GetComponentsInChildren<Button>()) {
                ((RectTransform)b.transform).GetWorldCorners(corners);
                Check(corners[0].x >= area.xMin - 1f && corners[0].y >= area.yMin - 1f && corners[2].x <= area.xMax + 1f && corners[2].y <= area.yMax + 1f, context + " fixed action " + b.name);
                // Height is the top-right y minus the bottom-left y in world units, and it must be
                // at least 43.
                Check(corners[2].y - corners[0].y >= 43f, context + " action has usable touch height " + b.name);
            }
        }
    }
}
