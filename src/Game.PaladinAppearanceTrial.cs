/*
 * Two coroutine trials that drive the real game through seeded, private save files and record
 * results with Check. The first gives a fresh paladin real gear and checks renderer snapshots. It
 * toggles default, equipped and selected appearances while checking that items, stats, sockets and
 * RNG stay the same, captures four variants per atlas address into a JSON report, then switches
 * hero and checks the paladin gear is released. The second writes an old-shaped profile, builds a
 * legacy preview loadout per hero and checks that start, exit and re-entry keep each item and
 * never rewrite the source file. Both wait frames between steps so the game can update.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;
using UnityEngine.InputSystem;

namespace SeltaVik {
public partial class Game : MonoBehaviour {
    /// <summary>
    /// Runs the paladin trial inside one try/finally, so the gate flag, the renderer registration,
    /// the level, the hero and the prefs scope are reset on every exit: normal end, yield break or
    /// thrown exception.
    /// </summary>
    private IEnumerator PaladinGearTrial005() {
        yield return Frames(5);
        Log("TEST: seeded private Paladin selected-source176 native gear trial; not earned progression or production acceptance");
        // Created before the try and disposed in the innermost finally, after ClearLevel has run.
        PrefsTestScope001 scope = new PrefsTestScope001();
        string folder = Path.Combine(OutDir(), "fixtures");
        // Guid "N" format gives 32 hex digits with no hyphens, so each run gets its own fixture
        // name.
        string file = Path.Combine(folder, "paladin_gear005_" + Guid.NewGuid().ToString("N") + ".json");
        try {
            Directory.CreateDirectory(folder);
            // The file and its .bak and .tmp siblings must all be absent, so the run never adopts
            // files left by an earlier run.
            if (File.Exists(file) || File.Exists(file + ".bak") || File.Exists(file + ".tmp")) {
                throw new IOException("PaladinGear005 UUID family occupied");
            }
            // CreateNew throws if the file appeared after the check above; the empty body only
            // creates the zero-byte file and closes it before Prefs is pointed at it.
            using (FileStream reservation = new FileStream(file, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
            }
            Prefs.UseFile(file);
            // Progression is reset and gear appearance emptied only after Prefs uses the new file,
            // so neither change reaches another save.
            PrefsTestScope001.FreshProgression();
            Prefs.gearAppearance = new Dictionary<string, object>();
            // Set back to false in the finally block.
            PaladinGearGate005.NativeFixtureApproved = true;
            // Two frames after NewGame, then PendingContinue, then three more frames before the
            // hero is inspected.
            NewGame("paladin");
            yield return Frames(2);
            menus.PendingContinue();
            yield return Frames(3);
            // The bool cast on a Unity object is false for null and for a destroyed object.
            Check((bool)hero && hero.kind == "paladin" && mode == GameMode.Play, "PaladinGear005 actual fresh actor");
            ShowInventory();
            // When this returns true the other trial runs instead; yield break still runs the
            // finally below.
            if (Actor.PaladinNewBankIntent2743(SpriteLibrary.Get("paladin"))) {
                yield return PaladinNewBankGearTrial2725();
                yield break;
            }
            Dictionary<string, object> snapshot = hero.NativePaladinGearSnapshot005();
            // Check only records a result, so the next two checks run even when the load failed.
            Check(J.B(snapshot, "present", false), "PaladinGear005 exact package/shader load");
            // 67108864 is 64 × 1024 × 1024 bytes and 1572864 is 1.5 × 1024 × 1024 bytes.
            Check(Convert.ToInt64(J.Get(snapshot, "atlas_capacity")) == 67108864L, "PaladinGear005 four64MiB raw pages bounded (mobile gate pending)");
            Check(Convert.ToInt64(J.Get(snapshot, "surface_capacity")) == 1572864L, "PaladinGear005 only one1.5MiB active surface/proxy");
            // Stops here when nothing is present, so the equip and capture steps never run without
            // a loaded renderer.
            if (!J.B(snapshot, "present", false)) {
                yield break;
            }
            Dictionary<string, object> registry = GearResourceLease004.NativeSnapshot();
            // The registry must report four pages, four leases and the same capacity as the hero
            // snapshot.
            Check(registry != null && J.I(registry, "pages", 0) == 4 && J.I(registry, "leases", 0) == 4 && Convert.ToInt64(J.Get(registry, "capacity")) == 67108864L, "PaladinGear005 real four-page registry observer is nonnull and exact");
            // Both levels are set to 30 before equipment is recalculated.
            hero.level = hero.tree.level = 30;
            hero.RecalculateEquipment();
            hero.backpackUpgrade = 3;
            Item hammer = ItemCatalog.Make("energy_hammer", 3, false, hero.kind, 30, 30);
            Item plate = ItemCatalog.Make("sanctum_plate", 3, false, hero.kind, 30, 30);
            Check(hero.AddItem(hammer) && hero.Equip(hammer.uid, ""), "PaladinGear005 actual hammer acquisition/equip");
            Check(hero.AddItem(plate) && hero.Equip(plate.uid, ""), "PaladinGear005 actual plate acquisition/equip");
            // bits is a mask: 3 here with both slots, 2 after the weapon look is dropped, 0 after
            // the body look is also dropped, 1 with only the weapon reselected. So 1 is weapon and
            // 2 is body.
            Check(J.I(hero.NativePaladinGearSnapshot005(), "bits", 0) == 3 && J.B(hero.NativePaladinGearSnapshot005(), "visible", false), "PaladinGear005 real equipped both slots visible");
            PaladinGearBindings005(true, "PaladinGear005 equipped");
            // This command-line flag throws right after equip so the finally teardown runs with
            // real gear on the hero.
            if (Array.IndexOf(Environment.GetCommandLineArgs(), "--gear-renderer-inject-failure005") >= 0) {
                throw new InvalidOperationException("PaladinGear005 explicit teardown fault after actual equip");
            }
            // Items, stats, physical state and RNG state are captured here and compared after each
            // appearance toggle, to show a look change alters nothing else.
            string owned = StorageOwned(hero);
            string stats = StorageStats(hero);
            string physical = PaladinGearPhysical005(hero);
            UnityEngine.Random.State rng = UnityEngine.Random.state;
            Check(hero.SetEquipmentDefaultAppearance001(true), "PaladinGear005 paused default toggle");
            PaladinGearBindings005(false, "PaladinGear005 default");
            Check(PaladinGearPhysical005(hero) == physical && StorageOwned(hero) == owned && StorageStats(hero) == stats && UnityEngine.Random.state.Equals(rng), "PaladinGear005 default preserves original sockets/clocks/stats/items/RNG");
            Check(hero.SetEquipmentDefaultAppearance001(false), "PaladinGear005 paused equipped toggle");
            PaladinGearBindings005(true, "PaladinGear005 equipped restored");
            Check(PaladinGearPhysical005(hero) == physical && StorageOwned(hero) == owned && StorageStats(hero) == stats && UnityEngine.Random.state.Equals(rng), "PaladinGear005 restored look preserves physical actor");
            Check(hero.SelectEquipmentAppearance001("weapon", "gear-look.v1/paladin/weapon/energy_hammer/paladin") && hero.SelectEquipmentAppearance001("body", "gear-look.v1/paladin/body/sanctum_plate/paladin"), "PaladinGear005 owned transmog choices");
            Item lowerHammer = ItemCatalog.Make("energy_hammer", 1, false, hero.kind, 30, 30);
            Item lowerPlate = ItemCatalog.Make("sanctum_plate", 1, false, hero.kind, 30, 30);
            Check(hero.AddItem(lowerHammer) && hero.Equip(lowerHammer.uid, "") && hero.AddItem(lowerPlate) && hero.Equip(lowerPlate.uid, ""), "PaladinGear005 actual lower-rarity equip with transmog");
            Check(J.I(hero.NativePaladinGearSnapshot005(), "bits", 0) == 3, "PaladinGear005 both selected appearances retained");
            Check(hero.UseEquippedAppearance001("weapon") && J.I(hero.NativePaladinGearSnapshot005(), "bits", 0) == 2, "PaladinGear005 independent armor-only");
            yield return Shot("paladin_gear005_armor_only", false, false);
            Check(hero.UseEquippedAppearance001("body") && J.I(hero.NativePaladinGearSnapshot005(), "bits", 0) == 0, "PaladinGear005 both original restored");
            Check(hero.SelectEquipmentAppearance001("weapon", "gear-look.v1/paladin/weapon/energy_hammer/paladin") && J.I(hero.NativePaladinGearSnapshot005(), "bits", 0) == 1, "PaladinGear005 independent weapon-only");
            yield return Shot("paladin_gear005_weapon_only", false, false);
            Check(hero.SelectEquipmentAppearance001("body", "gear-look.v1/paladin/body/sanctum_plate/paladin"), "PaladinGear005 combined restored");
            yield return Shot("paladin_gear005_combined", false, false);
            List<object> records = new List<object>();
            Dictionary<string, Sprite> addresses = hero.NativePaladinGearAddresses005();
            Check(addresses.Count == 176, "PaladinGear005 actual selected80static plus96 existing moving addresses;16 unused prone studies excluded");
            foreach (KeyValuePair<string, Sprite> address in addresses) {
                for (int variant = 0; variant <= 3; variant++) {
                    PaladinGearCapture005(address.Value, variant, address.Key, records);
                    // Yields one frame each time the record count reaches a multiple of 48,
                    // spreading captures over frames.
                    if (records.Count % 48 == 0) {
                        yield return null;
                    }
                }
            }
            Check(records.Count == 704, "PaladinGear005176 actual selected atlas addresses times baseline/three independent variants");
            string recordsPath = Path.Combine(OutDir(), "paladin_gpu005_records.json");
            Dictionary<string, object> report = new Dictionary<string, object>();
            report.Add("records", records);
            report.Add("scope", "Direct actual GPU atlas fixtures; no real gameplay attacks or continuous motion inferred");
            // WriteAllText replaces any report from an earlier run at this fixed path.
            File.WriteAllText(recordsPath, Json.Write(report));
            hero.RefreshPaladinGear005();
            // Starting a codebreaker game with the same two-then-three frame wait tests that the
            // paladin equipment is released on a hero switch.
            NewGame("codebreaker");
            yield return Frames(2);
            menus.PendingContinue();
            yield return Frames(3);
            Check((bool)hero && hero.kind == "codebreaker", "PaladinGear005 actual hero switch");
            GearSwitchReleased021("equipment/paladin", "PaladinGear005 actual hero switch");
        } finally {
            PaladinGearGate005.NativeFixtureApproved = false;
            GearRendererRegistry004.Revoke("paladin.modular005/747a3f25");
            mode = GameMode.Menu;
            // The inner finally clears the hero, the companion and the dirty flag and disposes the
            // scope even if ClearLevel throws.
            try {
                ClearLevel();
            } finally {
                hero = null;
                companion = null;
                saveDirty = false;
                scope.Dispose();
                mode = GameMode.Menu;
                hero = null;
            }
        }
    }

    /// <summary>
    /// Writes an old-format source, builds a preview profile beside it and runs each hero through
    /// start, exit and re-entry. Every pass checks kept items and an unchanged source hash.
    /// </summary>
    private IEnumerator PreviewLegacy033(string folder033) {
        // The using block disposes the scope when the coroutine finishes or is disposed early.
        using (PrefsTestScope001 scope = new PrefsTestScope001()) {
            try {
                string source = Path.Combine(folder033, "preview033_" + Guid.NewGuid().ToString("N") + ".json");
                Game.PreviewCreateOld033(source, Game.PreviewOriginalJson033());
                Prefs.UseFile(source);
                PrefsTestScope001.FreshProgression();
                Prefs.Load();
                // Hash taken after Load, so every later check shows that no preview step wrote the
                // source.
                string sourceHash = Game.PreviewHash(source);
                // For a source named preview033_x.json the preview is
                // preview033_x_endgame_preview.json in the same folder.
                string previewPath = Path.Combine(folder033, Path.GetFileNameWithoutExtension(source) + "_endgame_preview.json");
                Dictionary<string, object> profile = J.Obj(Json.Parse(Game.PreviewOriginalJson033()));
                Dictionary<string, object> loadout = new Dictionary<string, object>();
                foreach (string heroKind in EndgamePreview.Heroes) {
                    Dictionary<string, object> equipped = new Dictionary<string, object>();
                    foreach (LegacyItemFixture002.Case fixture in LegacyItemFixture002.Cases()) {
                        if (fixture.hero != heroKind || fixture.set) {
                            continue;
                        }
                        Dictionary<string, object> itemJson = J.Obj(Json.Parse(fixture.json));
                        if (J.I(itemJson, "rarity", 0) != 4) {
                            continue;
                        }
                        string slot = J.S(itemJson, "slot", "");
                        // A ring fills ring_left and a clone fills ring_right with ":right" added
                        // to its uid, so the two rings never share a uid.
                        if (slot == "ring") {
                            slot = "ring_left";
                        }
                        // The first fixture for a slot wins; later fixtures for the same slot are
                        // skipped.
                        if (!equipped.ContainsKey(slot)) {
                            equipped[slot] = itemJson;
                            if (slot == "ring_left") {
                                Dictionary<string, object> rightRing = J.Obj(Json.Clone(itemJson));
                                rightRing["uid"] = J.S(rightRing, "uid", "") + ":right";
                                equipped["ring_right"] = rightRing;
                            }
                        }
                    }
                    // A staff weapon leaves no offhand in the loadout.
                    if (J.S(J.Obj(equipped, "weapon"), "kind", "") == "staff") {
                        equipped.Remove("offhand");
                    }
                    loadout[heroKind] = new Dictionary<string, object> {
                        ["equipped"] = equipped,
                        ["backpack"] = new List<object>(),
                        ["stash"] = new List<object>(),
                        ["gold"] = 321,
                        ["potions"] = 2,
                        ["level"] = 30,
                        ["xp"] = 0,
                        ["tree"] = new Dictionary<string, object>()
                    };
                }
                profile["loadout"] = loadout;
                profile["gateway"] = new Dictionary<string, object> { ["endgame_preview_version"] = 1 };
                profile["endgame"] = new Dictionary<string, object> { ["rank"] = 1, ["xp"] = 0, ["depth"] = 1, ["materials"] = 600 };
                // CreateNew fails if the preview file exists; UTF8Encoding(false) writes no
                // byte-order mark.
                using (FileStream fileStream = new FileStream(previewPath, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                    byte[] bytes = new UTF8Encoding(false).GetBytes(Json.Write(profile));
                    fileStream.Write(bytes, 0, bytes.Length);
                }
                Log("PREVIEW_LEGACY033 fixed_old_shape=1 seeded_NOT_earned=1 profile=" + previewPath);
                foreach (string heroKind in EndgamePreview.Heroes) {
                    Check(StartEndgamePreview(heroKind), "033 existing legacy version-one preview resumes " + heroKind);
                    yield return Frames(3);
                    Dictionary<string, object> expected = J.Obj(J.Obj(loadout, heroKind), "equipped");
                    Check(hero.equipped.Count == expected.Count && hero.level == 30 && hero.gold == 321, "033 legacy kit count/build/gold preserved " + heroKind);
                    foreach (KeyValuePair<string, object> entry in expected) {
                        Dictionary<string, object> saved = J.Obj(entry.Value);
                        string savedJson = Json.Write(saved);
                        // Lacking both keys shows the saved item really has the old shape.
                        Check(!J.Has(saved, "signature_version") && !J.Has(saved, "unique"), "033 genuinely old serialized item shape " + heroKind + "/" + entry.Key);
                        Item value;
                        Check(hero.equipped.TryGetValue(entry.Key, out value) && LegacyItemFixture002.Preserved(value, savedJson), "033 legacy owned values/UID/perks/calibration/rolls preserved " + heroKind + "/" + entry.Key);
                        if (value != null) {
                            Perk perk = ItemCatalog.PerkOf(value, heroKind);
                            // A legacy non-set item must keep signature version 0, no set id and
                            // its original perk at value 2.
                            Check(value.signatureVersion == 0 && value.setId.Length == 0 && perk?.id == LegacyItemFixture002.ExpectedPerk(heroKind, value.kind) && perk?.value == 2, "033 legacy nonset Mythic retains its original perk rank " + heroKind + "/" + entry.Key);
                        }
                    }
                    // Expects false: the legacy kit loads without passing the new preview-item
                    // test.
                    Check(!PreviewFixtureItems.TrueForAllPreviewItems(hero.equipped.Values), "033 legacy owned kit is accepted without claiming the new-kit contract " + heroKind);
                    Check(Game.PreviewHash(source) == sourceHash, "033 seeded original source stays byte-exact during legacy preview " + heroKind);
                    PreviewKitDiagnostics033(heroKind);
                }
                ExitEndgamePreview();
                yield return Frames(3);
                // After exit, Prefs must point back at the source, still unchanged.
                Check(Prefs.FilePath == source && Game.PreviewHash(source) == sourceHash, "033 legacy preview exits to its unchanged private source");
                foreach (string heroKind in EndgamePreview.Heroes) {
                    // Second pass: items must survive the save written by the first exit.
                    Check(StartEndgamePreview(heroKind), "033 legacy kit re-entry after actual save/reload " + heroKind);
                    yield return Frames(2);
                    foreach (KeyValuePair<string, object> entry in J.Obj(J.Obj(loadout, heroKind), "equipped")) {
                        Item restored;
                        Check(hero.equipped.TryGetValue(entry.Key, out restored) && LegacyItemFixture002.Preserved(restored, Json.Write(entry.Value)), "033 legacy items survive actual preview save/re-entry " + heroKind + "/" + entry.Key);
                    }
                }
                ExitEndgamePreview();
                Check(Game.PreviewHash(source) == sourceHash, "033 legacy resume/re-entry never writes its original source");
            } finally {
                // Leaves preview mode if a check threw or the coroutine was stopped before the
                // normal exit.
                if (EndgamePreview.Active) {
                    ExitEndgamePreview();
                }
            }
        }
    }
}
}
