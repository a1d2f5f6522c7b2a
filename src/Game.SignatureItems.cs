/*
 * Self-checks the signature loot tier, exports sprite data for auditing, and supplies helpers for
 * storage tests. SignatureItemChecks walks SignatureCatalog for unique ids and names and the
 * expected counts. It builds and round-trips each class's Legendary and Transcendent items through
 * ToData and FromData, then tests element wording, legacy names and the wear limit of one
 * Transcendent weapon plus one armor or jewelry piece. SpriteAudit is a coroutine that writes
 * sprites.json and textures.json, exports each distinct texture once through ExportTexture, and
 * quits with an exit code based on failures. The Storage helpers give exception-safe runs, sorted
 * snapshots of items and stats, probe rings, grid validation and button lookup.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace SeltaVik
{
    public partial class Game
    {
        // Check the loot catalog end to end: names, perks, unique placings and saves.
        void SignatureItemChecks()
        {
            // Both sets are shared across the two tiers, so a Transcendent that reuses a
            // Legendary's id or name also fails.
            var ids = new HashSet<string>();
            var names = new HashSet<string>();
            foreach (var entry in SignatureCatalog.Legendaries)
            {
                Check(ids.Add(entry.id), "Unique signature perk id " + entry.id);
                Check(names.Add(entry.name), "Unique Legendary name " + entry.name);
            }
            foreach (var entry in SignatureCatalog.Transcendents)
            {
                Check(ids.Add(entry.id), "Unique signature perk id " + entry.id);
                Check(names.Add(entry.name), "Unique Transcendent name " + entry.name);
            }
            Check(SignatureCatalog.Legendaries.Count == 47 && SignatureCatalog.Transcendents.Count == 30,
                "47 Legendaries and 30 Transcendents");

            // Fixed seed, so MakeTranscendent yields the same items on every run.
            var rng = new global::System.Random(4401);
            foreach (var heroId in ItemArt.Classes)
            {
                foreach (string kind in ItemCatalog.LootKinds(heroId))
                {
                    // Every loot kind a class can drop must have its own Legendary entry with at
                    // least one text line.
                    var entry = SignatureCatalog.Legendary(heroId, kind);
                    Check(entry != null && entry.lines.Length != 0, heroId + " " + kind + " has its own Legendary perk");
                    // A rarity-3 item of that kind must take its name and perk id from the
                    // matching catalog entry.
                    var item = ItemCatalog.Make(kind, 3, false, heroId, 30, 30);
                    var perk = ItemCatalog.PerkOf(item, heroId);
                    Check(entry != null && item.name == entry.name && perk != null && perk.id == entry.id,
                        heroId + " " + kind + " Legendary carries its name and perk");
                    // Serializing and parsing again must keep both the name and the resolved perk.
                    var saved = Item.FromData(item.ToData());
                    Check(saved.name == item.name && ItemCatalog.PerkOf(saved, heroId).id == perk.id, heroId + " " + kind + " Legendary round trips");
                }

                // Two weapons plus exactly four armour or jewellery Transcendents.
                var tier = SignatureCatalog.TranscendentsFor(heroId);
                // Counts the Transcendent entries whose item type's slot WeaponSlot accepts; the
                // class must have six entries, exactly two of them weapons, all using the class's
                // own loot kinds.
                int weapons = 0;
                foreach (var entry in tier)
                {
                    Check(System.Array.IndexOf(ItemCatalog.LootKinds(heroId), entry.kind) >= 0,
                        heroId + " Transcendent " + entry.id + " uses a class item kind");
                    if (SignatureCatalog.WeaponSlot(ItemCatalog.Types[entry.kind].slot)) weapons++;
                }
                Check(tier.Count == 6 && weapons == 2, heroId + " has six Transcendents: two weapons, four armor or jewelry");
                var unique = SignatureCatalog.MakeTranscendent(heroId, rng);
                var uniquePerk = ItemCatalog.PerkOf(unique, heroId);
                // A class Transcendent must be IsUnique at rarity 6, carry the hero as perkClass,
                // have an empty setId, and resolve a perk whose id equals its unique field.
                Check(SignatureCatalog.IsUnique(unique) && unique.rarity == 6 && unique.perkClass == heroId
                    && unique.setId == "" && uniquePerk != null && uniquePerk.id == unique.unique,
                    heroId + " Transcendent is a class unique with its own perk");
                var data = Item.FromData(unique.ToData());
                Check(data.unique == unique.unique && data.name == unique.name && SignatureCatalog.IsUnique(data), heroId + " Transcendent round trips");

                // Campaign Mythic gear remains stat-tuned set gear, not the new
                // perk tier.
                var set = SignatureCatalog.CampaignMythic("ring", heroId, 25, 25);
                // A campaign Mythic ring must come out as a rarity-4 piece with a set id, in a set
                // slot, and with no perk.
                Check(set.rarity == 4 && set.setId.Length > 0 && EndgameLoot.SetSlot(set.slot) && ItemCatalog.PerkOf(set, heroId) == null, heroId + " campaign Mythic becomes a set piece without a Legendary perk");
                foreach (var setDef in EndgameLoot.SetsFor(heroId))
                {
                    // Takes the first loot kind whose slot is a set slot, then builds a piece of
                    // each of the class's sets from it; none may resolve a perk.
                    string kind = null;
                    foreach (string candidate in ItemCatalog.LootKinds(heroId))
                        if (EndgameLoot.SetSlot(ItemCatalog.Types[candidate].slot)) { kind = candidate; break; }
                    Check(ItemCatalog.PerkOf(EndgameLoot.SetPiece(kind, heroId, J.S(setDef, "id"), 5), heroId) == null,
                        heroId + " Perfected set piece carries set bonuses, not a Legendary perk");
                }
            }

            // Element rules: never lightning or arcane; never fire for Lightstorm.
            foreach (var e in SignatureCatalog.Legendaries.FindAll(x => x.hero == "angela"))
                Check(!SignatureText(e).Contains("fire") && !SignatureText(e).Contains("ember") && !SignatureText(e).Contains("burn"),
                    "Lightstorm Legendary stays fireless " + e.id);
            // Matches substrings of lower-cased text, so words such as "burning" or "embers" also
            // fail the check.
            foreach (var e in SignatureCatalog.Transcendents.FindAll(x => x.hero == "angela"))
                Check(!SignatureText(e).Contains("fire") && !SignatureText(e).Contains("ember") && !SignatureText(e).Contains("burn"),
                    "Lightstorm Transcendent stays fireless " + e.id);
            // The same substring rule bans "lightning" and "arcane" from every seltavik and
            // paladin entry in both tiers.
            foreach (var e in SignatureCatalog.Legendaries.FindAll(x => x.hero == "seltavik" || x.hero == "paladin"))
                Check(!SignatureText(e).Contains("lightning") && !SignatureText(e).Contains("arcane"), "No lightning or arcane on " + e.hero + " " + e.id);
            foreach (var e in SignatureCatalog.Transcendents.FindAll(x => x.hero == "seltavik" || x.hero == "paladin"))
                Check(!SignatureText(e).Contains("lightning") && !SignatureText(e).Contains("arcane"), "No lightning or arcane on " + e.hero + " " + e.id);

            // Class wand and amulet names; saved legacy names still load as expected.
            Check(ItemCatalog.Make("wand", 1, false, "angela", 20, 20).name.EndsWith("Frost Wand"), "Lightstorm's wand is the Frost Wand");
            // Amulet names depend on the hero kind: "angela" gets Storm Amulet and "seltavik"
            // keeps Ember Amulet.
            Check(ItemCatalog.Make("amulet", 1, false, "angela", 20, 20).name.EndsWith("Storm Amulet"), "Lightstorm's amulets are Storm Amulets");
            Check(ItemCatalog.Make("amulet", 1, false, "seltavik", 20, 20).name.EndsWith("Ember Amulet"), "NightFire keeps the Ember Amulet");
            // An item saved with "Cinder Wand" in its name must load with "Frost Wand" in its
            // place, while the prefix stays.
            var oldWand = new Item { uid = "legacy_wand", kind = "wand", name = "Emberbound Cinder Wand", slot = "weapon", rarity = 1 };
            Check(Item.FromData(oldWand.ToData()).name == "Emberbound Frost Wand", "Saved Cinder Wand loads as a Frost Wand");
            // A legacy bow with perkClass "seltavik" must keep its saved name and still resolve to
            // the ember_barrage perk.
            var oldBow = new Item { uid = "legacy_bow", kind = "bow", name = "Hellforged Longbow", slot = "weapon", rarity = 3, perkClass = "seltavik" };
            Check(Item.FromData(oldBow.ToData()).name == "Hellforged Longbow" && ItemCatalog.PerkOf(Item.FromData(oldBow.ToData()), "seltavik").id == "ember_barrage",
                "Owned legacy Legendary keeps its original name and earned perk");
            LegacySignatureCompatibilityChecks002();

            // Wearing: one Transcendent weapon and one Transcendent armor or jewelry piece.
            hero.backpack.Clear(); hero.equipped.Clear();
            // Four Transcendents from SignatureItem: the checks below treat the first two as the
            // weapon category and the last two as armor or jewelry.
            var weapon = SignatureItem("sunfall");
            var second = SignatureItem("thousand_cinders");
            var gear = SignatureItem("nightfall");
            var earring = SignatureItem("detonate");
            foreach (var piece in new[] { weapon, second, gear, earring })
                Check(hero.AddItem(piece), "Transcendent fits the backpack " + piece.unique);
            Check(hero.Equip(weapon.uid) && hero.perks.ContainsKey("sunfall"), "One Transcendent weapon equips and grants its perk");
            // The refused item must stay where it was, which Source must report as "backpack".
            Check(!hero.Equip(second.uid) && hero.Source(second.uid) == "backpack", "A second Transcendent weapon or offhand is refused");
            var comparison = GearCompare.Evaluate(hero, second, "");
            // GearCompare must refuse it too, and its blockedReason must name the one-Transcendent
            // limit.
            Check(!comparison.canEquip && comparison.blockedReason.Contains("One Transcendent"), "Comparison explains the Transcendent weapon limit");
            Check(hero.Equip(gear.uid) && hero.perks.ContainsKey("nightfall"), "One Transcendent armor or jewelry piece equips beside the weapon");
            Check(!hero.Equip(earring.uid) && !hero.perks.ContainsKey("detonate"), "A second Transcendent armor or jewelry piece is refused");
            // Unequipping the worn armor piece frees its category, so the second one then equips
            // and grants its perk.
            Check(hero.Unequip(gear.uid) && hero.Equip(earring.uid) && hero.perks.ContainsKey("detonate"), "Swapping out the first Transcendent frees the slot category");

            // Existing Perfected set pieces remain explicitly outside this cap.
            var setPiece = EndgameLoot.SetPiece("armor", "seltavik", "seltavik_0", 6);
            // Set pieces are not IsUnique, so this one must equip even with two Transcendents
            // already worn.
            Check(!SignatureCatalog.IsUnique(setPiece) && hero.AddItem(setPiece) && hero.Equip(setPiece.uid), "Older Transcendent set pieces stay wearable outside the limit");
            // Round-trips the hero through Snapshot and Restore; afterwards exactly two IsUnique
            // items and both of their perks must remain.
            var snap = hero.Snapshot(); hero.Restore(snap);
            int uniqueEquipped = 0;
            foreach (var item in hero.equipped.Values) if (SignatureCatalog.IsUnique(item)) uniqueEquipped++;
            Check(uniqueEquipped == 2 && hero.perks.ContainsKey("sunfall") && hero.perks.ContainsKey("detonate"), "Equipped Transcendents and perks survive save and load");
            // Leaves the hero with no gear and recalculated stats for whatever runs next.
            hero.backpack.Clear(); hero.equipped.Clear(); hero.RecalculateEquipment();
            Log("SIGNATURE ITEMS catalog, element rules, names, perks, set pieces, Transcendent drops, limit and save checked");
        }
        static string SignatureText(SignatureCatalog.Entry e)
        {
            // Joins name, perk and every line with spaces, then lower-cases the result, so the
            // element checks ignore case.
            return (e.name + " " + e.perk + " " + string.Join(" ", e.lines)).ToLowerInvariant();
        }

        static Item SignatureItem(string id)
        {
            var entry = SignatureCatalog.Transcendent(id);
            // Makes the entry's kind at rarity 4 for its hero, then raises it to rarity 6 and
            // stamps the unique id and name so IsUnique and the perk lookup treat it as a
            // Transcendent.
            var item = ItemCatalog.Make(entry.kind, 4, false, entry.hero, 30, 30);
            item.rarity = 6;
            item.unique = entry.id;
            item.name = entry.name;
            return item;
        }

        // Walk every sprite library and dump rectangles, pivots, clips and plays.
        System.Collections.IEnumerator SpriteAudit()
        {
            yield return Frames(3);
            string root = OutDir();
            string texDir = System.IO.Path.Combine(root, "textures");
            System.IO.Directory.CreateDirectory(texDir);
            // Fixed kinds come first, then any profile sprite not already listed, so each kind
            // appears once and in a stable order.
            var kinds = new List<string> { "seltavik", "angela", "paladin", "lyra", "lyra_mech",
                "codebreaker", "sam_warden69", "patchwork_titan", "patchwork_fighter",
                "carnage_dragon", "carnage_fusion", "bleed_gamer", "bleed_enforcer", "bleed_trooper" };
            foreach (var profile in GameData.Profiles.Values) if (!kinds.Contains(profile.sprite)) kinds.Add(profile.sprite);
            var textures = new Dictionary<Texture2D, string>();
            var json = new System.Text.StringBuilder("{\n");
            bool firstKind = true;
            foreach (string kind in kinds)
            {
                SpriteSet set = null;
                // A throwing lookup leaves set null, so it records two failures; either way the
                // kind is skipped and the audit goes on.
                try { set = SpriteLibrary.Get(kind); } catch (System.Exception e) { Check(false, "AUDIT " + kind + " failed: " + e.Message); }
                if (set == null) { Check(false, "AUDIT " + kind + " has no sprite set"); continue; }
                // The JSON is built by hand; firstKind, first and firstState put commas only
                // between entries.
                if (!firstKind) json.Append(",\n"); firstKind = false;
                // The "R" round-trip format with invariant culture writes a scale that parses back
                // exactly and always uses a dot decimal.
                json.Append("\"" + kind + "\": {\"scale\": " + set.scale.ToString("R", System.Globalization.CultureInfo.InvariantCulture) + ", \"clips\": {");
                bool first = true;
                foreach (var pair in set.clips)
                {
                    Check(pair.Value.frames.Length > 0, kind + " " + pair.Key + " has frames");
                    if (!first) json.Append(", "); first = false;
                    json.Append("\"" + pair.Key + "\": {\"fps\": " + pair.Value.fps.ToString(System.Globalization.CultureInfo.InvariantCulture)
                        + ", \"loop\": " + (pair.Value.loop ? "true" : "false") + ", \"frames\": [");
                    for (int f = 0; f < pair.Value.frames.Length; ++f)
                    {
                        var sprite = pair.Value.frames[f];
                        if (f > 0) json.Append(", ");
                        // A missing frame is written as null, so later frame positions still match
                        // their index in the clip.
                        if (sprite == null) { Check(false, kind + " " + pair.Key + " frame " + f + " is missing"); json.Append("null"); continue; }
                        // Each texture is exported only once, named t0, t1 and so on in first-seen
                        // order; later frames on the same texture reuse that name.
                        if (!textures.TryGetValue(sprite.texture, out string export)) { export = "t" + textures.Count; textures[sprite.texture] = export; ExportTexture(sprite.texture, System.IO.Path.Combine(texDir, export + ".png")); }
                        var rect = sprite.rect;
                        // Each frame becomes an array: texture name, rect x, y, width and height,
                        // then pivot x and y.
                        json.AppendFormat(System.Globalization.CultureInfo.InvariantCulture, "[\"{0}\", {1}, {2}, {3}, {4}, {5}, {6}]", export, rect.x, rect.y, rect.width, rect.height, sprite.pivot.x, sprite.pivot.y);
                    }
                    json.Append("]}");
                }
                json.Append("}, \"plays\": {"); bool firstState = true;
                // For each audit state and direction, records which named clip set.Get returns,
                // compared by reference; an empty name means no named clip matched.
                foreach (string state in AuditStates) foreach (string dir in Dirs.Names)
                {
                    var clip = set.Get(state, dir);
                    string name = ""; foreach (var pair in set.clips) if (pair.Value == clip) { name = pair.Key; break; }
                    if (!firstState) json.Append(", "); firstState = false;
                    json.Append("\"" + state + "_" + dir + "\": \"" + name + "\"");
                }
                json.Append("}}");
                // Yields once per kind so the work is spread across frames.
                yield return null;
            }
            json.Append("\n}\n");
            var texMap = new System.Text.StringBuilder("{");
            bool firstTex = true;
            // textures.json maps each export name back to the source texture's name.
            foreach (var pair in textures) { if (!firstTex) texMap.Append(", "); firstTex = false; texMap.Append("\"" + pair.Value + "\": \"" + pair.Key.name + "\""); }
            texMap.Append("}");
            System.IO.File.WriteAllText(System.IO.Path.Combine(root, "sprites.json"), json.ToString());
            System.IO.File.WriteAllText(System.IO.Path.Combine(root, "textures.json"), texMap.ToString());
            // SpriteLibrary must report zero skipped animation rectangles.
            Check(SpriteLibrary.FixesSkipped == 0, "animation fix rectangles still match their frames");
            Log((failures == 0 ? "SPRITE_AUDIT_PASS" : "SPRITE_AUDIT_FAIL failures=" + failures) + " kinds " + kinds.Count + " textures " + textures.Count + " fixes applied " + SpriteLibrary.FixesApplied + " skipped " + SpriteLibrary.FixesSkipped);
            // The log is closed before quitting; the exit code is 0 only when no check failed, and
            // 1 otherwise.
            log?.Close();
            Application.Quit(failures == 0 ? 0 : 1);
        }

        // Blit and read one texture to PNG without the GPU-only readable flag.
        static void ExportTexture(Texture2D tex, string path)
        {
            // Blit draws the texture into a temporary 8-bit sRGB render target, which can be read
            // back even when the source texture is not CPU-readable.
            var rt = RenderTexture.GetTemporary(tex.width, tex.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            Graphics.Blit(tex, rt);
            var previous = RenderTexture.active;
            // ReadPixels reads from RenderTexture.active, so active is switched to the temporary
            // target and the previous target is restored afterwards.
            RenderTexture.active = rt;
            var copy = new Texture2D(tex.width, tex.height, TextureFormat.RGBA32, false);
            copy.ReadPixels(new Rect(0, 0, tex.width, tex.height), 0, 0);
            copy.Apply();
            RenderTexture.active = previous;
            // The temporary target goes back to Unity's pool, and the CPU copy is destroyed after
            // encoding, so repeated exports leave nothing behind.
            RenderTexture.ReleaseTemporary(rt);
            System.IO.File.WriteAllBytes(path, copy.EncodeToPNG());
            Object.Destroy(copy);
        }

        // Native helper: run a check and count throws as failures.
        void StorageGuard(System.Action test, string name)
        {
            // Reports the inner exception's type when there is one, since exceptions thrown
            // through reflection Invoke arrive wrapped in TargetInvocationException.
            try { test(); }
            catch (System.Exception exception) { Check(false, name + " exception " + (exception.InnerException ?? exception).GetType().Name); }
        }

        // Every owned item with its location token, sorted for stable comparisons.
        string StorageOwned(Hero player)
        {
            // Each row starts with its location (bag, stash, or equip plus slot key), so the same
            // item in a different place gives a different string.
            var rows = new List<string>();
            foreach (var item in player.backpack) rows.Add("bag:" + Json.Write(item.ToData()));
            foreach (var item in player.stash) rows.Add("stash:" + Json.Write(item.ToData()));
            foreach (var pair in player.equipped) rows.Add("equip:" + pair.Key + ":" + Json.Write(pair.Value.ToData()));
            // Ordinal sort makes the result independent of container order and culture; two
            // snapshots are equal only when the same items sit in the same places.
            rows.Sort(System.StringComparer.Ordinal);
            return string.Join("\n", rows);
        }

        // Stats that loot moves are allowed to change; item counts are not.
        string StorageStats(Hero player)
        {
            // Attributes are copied into a new dictionary, so the serialized snapshot does not
            // depend on the hero's live map.
            return Json.Write(new Dictionary<string, object>
            {
                ["life"] = player.maxHp, ["armor"] = player.armor, ["crit"] = player.crit,
                ["power"] = player.Power(), ["cooldown"] = player.cooldownFactor,
                ["attributes"] = new Dictionary<string, int>(player.attributes), ["tree"] = player.tree.Snapshot(),
            });
        }

        // Uniquely named test ring that teaches fit, save, stacks and journal.
        Item StorageProbe(int number, string prefix)
        {
            // "lyra" heroes get a circuit_ring and every other kind gets a ring; the item is then
            // made recognizable by its uid and name.
            var item = ItemCatalog.Make(hero.kind == "lyra" ? "circuit_ring" : "ring", 1, false, hero.kind, 3, 10);
            // The uid is the prefix followed by the number, and the size is forced to 1×1 so a
            // probe fits any free cell.
            item.uid = prefix + number; item.name = "Storage probe " + number; item.w = item.h = 1;
            // Health is number + 1, so each probe's stats differ; probe 0 has health 1.
            item.health = number + 1;
            return item;
        }

        // Inspect exact grids rather than trusting the UI to have refused first.
        void StoragePlaced(Hero player, string label)
        {
            // One set covers equipped, backpack and stash, so a uid repeated anywhere across them
            // fails.
            var uids = new System.Collections.Generic.HashSet<string>();
            foreach (var item in player.equipped.Values) Check(uids.Add(item.uid), label + " unique equipped UID");
            foreach (var rows in new[] { player.backpack, player.stash })
            {
                // Each grid is checked against its own row capacity; Fits gets the item's
                // position, that capacity and the item's own uid.
                int capacity = rows == player.backpack ? player.BackpackCapacityRows : player.StashCapacityRows;
                foreach (var item in rows)
                {
                    Check(uids.Add(item.uid), label + " unique stored UID " + item.name);
                    Check(ItemCatalog.Fits(rows, item, item.at, capacity, item.uid), label + " bounded, non-overlapping placement " + item.uid);
                }
            }
        }

        // Choose a rendered button whose exact title or stable name identifies it.
        Button StorageButton(Transform parent, string name, string text = null)
        {
            // Searches inactive children too, but keeps only buttons active in the hierarchy;
            // without text it matches the GameObject name, with text the child Text must match
            // exactly.
            foreach (var button in parent.GetComponentsInChildren<Button>(true))
                if (button.gameObject.activeInHierarchy
                    && (text == null ? button.name == name : button.GetComponentInChildren<Text>().text == text))
                    return button;
            // Records a failure and returns null when nothing matches, so callers must handle a
            // null button.
            Check(false, "Storage UI button exists " + (text ?? name)); return null;
        }
    }
}
