/*
 * Drives the hero's real Cast, equip, projectile and damage paths in a gated test session, and
 * checks signature perk effects through private Hero fields that are read and written by
 * reflection. SignatureEffectChecks003 first runs an Overcharge sequence on an "angela" hero. It
 * then runs a "paladin" sequence covering Merciful Hand healing, Witnessed bonuses, Fortress
 * arming, old-shaped Citadel gear and the ordering of invincibility against damage.
 * SigFixtureHero003 rebuilds a clean level-30 hero with no foes or gear before each sequence.
 * SigFixtureCast003 clears the hero's timers, cooldown and resource so each cast is accepted, then
 * forces the private ReleaseAction.
 */
using UnityEngine;

namespace SeltaVik
{
    public partial class Game
    {
        // Construct paid presentation-free actions through the normal cooldown/costs.
        void SignatureEffectChecks003()
        {
            // Runs only when the process has the exact --loot-map-test argument, the preferences
            // file does not use the regular save name, and no endgame preview is active; otherwise
            // it records one failed Check and returns before changing any state.
            if (!System.Array.Exists(System.Environment.GetCommandLineArgs(),
                arg003 => arg003 == "--loot-map-test") ||
                System.IO.Path.GetFileName(Prefs.FilePath) == "seltavik_save.json" ||
                EndgamePreview.Active) { Check(false, "Signature effects003 requires actual isolated native test dispatch"); return; }
            // The automated flag and Unity's random state are captured before the try, so the
            // finally block can put both back whether the checks pass or throw.
            bool oldAutomated = automated;
            Random.State rngState = Random.state;
            try
            {
                automated = true;
                SigFixtureHero003("angela");
                // The loop count covers 300 resource at the current slot-3 cost, plus one cast; a
                // cost of 25 gives 12 + 1 = 13 casts, spending 325 before the hood is owned.
                float spend003 = hero.CostOf(3);
                for (int i = 0; i < Mathf.CeilToInt(300 / spend003) + 1; ++i) SigFixtureCast003(3);
                // overchargeSpent must stay near zero, showing that spending made without the perk
                // is not banked.
                Check(Mathf.Abs(SigRead003<float>(hero, "overchargeSpent")) < .001f, "003 actual casts without hood do not bank Overcharge");
                var hood003 = SignatureItem("overcharge");
                Check(hero.AddItem(hood003) && hero.Equip(hood003.uid) && hero.perks.ContainsKey("overcharge"), "003 actual Overcharge hood equips");
                // A slot-0 cast right after equipping must neither start a storm nor set
                // overcharged, because all earlier spending happened without the hood.
                SigFixtureCast003(0);
                Check(SigRead003<float>(hero, "ballStormLife") <= 0 && !SigRead003<bool>(hero, "overcharged"), "003 actual newly equipped hood cannot use pre-equip spending");
                // Clears the banked total so the next loop measures only spending made while the
                // hood is worn.
                SigWrite003(hero, "overchargeSpent", 0f);
                // Casts until the summed cost reaches 300, the amount the next check expects to
                // set overcharged.
                for (float spent = 0; spent < 300; ) { spent += hero.CostOf(3); SigFixtureCast003(3); }
                Check(SigRead003<bool>(hero, "overcharged"), "003 actual equipped300 spending arms Overcharge");
                Check(hero.Unequip(hood003.uid) && !hero.perks.ContainsKey("overcharge"), "003 actual Overcharge hood unequips");
                // After unequipping, the charge must stay stored in overcharged, but a slot-0 cast
                // must not turn it into a Ball Storm.
                SigFixtureCast003(0);
                Check(SigRead003<bool>(hero, "overcharged") && SigRead003<float>(hero, "ballStormLife") <= 0, "003 unequipped stored charge cannot create a new storm");
                Check(hero.Equip(hood003.uid), "003 earned hood charge re-equips");
                // With the hood back on, one slot-0 cast must consume the stored charge, clearing
                // overcharged and setting ballStormLife to exactly 6.
                SigFixtureCast003(0);
                Check(!SigRead003<bool>(hero, "overcharged") && SigRead003<float>(hero, "ballStormLife") == 6, "003 actual owned charge creates Ball Storm once");
// Paladin signatures use gained HP, witnessed targets and owner-tagged Shields.
                SigFixtureHero003("paladin");
                // A rarity-3 oath_gauntlets item for the paladin, which must grant merciful_hand
                // when equipped.
                var gauntlet003 = ItemCatalog.Make("oath_gauntlets", 3, false, "paladin", 30, 30);
                Check(hero.AddItem(gauntlet003) && hero.Equip(gauntlet003.uid) && hero.perks.ContainsKey("merciful_hand"), "003 actual Merciful Hand Legendary equips");
                SigFixtureCast003(3);
                int holyShots003 = 0;
                // Counts live projectiles whose Source and skillTag show that they came from the
                // slot-3 cast.
                foreach (var shot003 in projectiles) if (shot003.active && shot003.Source == "paladin" && shot003.skillTag == "holy_launcher") holyShots003++;
                Check(holyShots003 > 0, "003 actual Holy Launcher factory tags its own projectiles");
                // Retires every active projectile so later counts and contacts start from an empty
                // field.
                foreach (var shot003 in projectiles) if (shot003.active) shot003.Retire();
                var pest003 = SpawnEnemy("wolf", hero.Position, false);
                // Huge HP and 100 armor, with block and invincibility cleared, so a hit always
                // lands, never kills the wolf, and shows post-armor HP loss.
                pest003.hp = pest003.maxHp = 10000; pest003.armor = 100f; pest003.blockTime = 0; pest003.invincible = 0;
                // Half HP leaves room for healing to show; beforeHeal003 holds that starting
                // value.
                float beforeHeal003 = hero.hp = hero.maxHp * .5f;
                var launch003 = Shoot(pest003.Position, Vector2.right, 100f, false, 1, false, "paladin");
                launch003.skillTag = "holy_launcher";
                // One short Tick at the target's position makes contact; the hero's gain must be
                // 3% of the HP the wolf actually lost, so a loss of 40 heals 1.2, not 3% of the
                // raw 100.
                float before003 = pest003.hp; launch003.Tick(.01f);
                float applied003 = before003 - pest003.hp;
                Check(applied003 > 0 && Mathf.Abs(hero.hp - beforeHeal003 - applied003 * .03f) < .001f, "003 actual projectile+Foe+Actor contact heals only post-armor HP loss");
                var visor003 = ItemCatalog.Make("oath_visor", 3, false, "paladin", 30, 30);
                Check(hero.AddItem(visor003) && hero.Equip(visor003.uid), "003 actual Bear Witness visor equips");
                // Marking the wolf elite lets a paladin projectile contact register it in the
                // private witnessed dictionary now that the visor is worn.
                pest003.elite = true;
                var mark003 = Shoot(pest003.Position, Vector2.right, 1f, false, 1, false, "paladin");
                mark003.Tick(.01f); mark003.Retire();
                Check(SigRead003<System.Collections.Generic.Dictionary<Foe,float>>(hero, "witnessed").ContainsKey(pest003), "003 actual elite contact creates Witnessed association");
                // Every other tag, including the empty one, must leave SkillHit's 100 damage
                // unchanged against the witnessed target.
                foreach (string tag003 in new[] { "sustained", "fortress", "martyr", "returning", "primary", "" })
                {
                    var other003 = Shoot(pest003.Position, Vector2.right, 100f, false, 1, false, "paladin");
                    other003.skillTag = tag003;
                    Check(Mathf.Abs(hero.SkillHit(pest003, other003, 100f) - 100f) < .001f, "003 actual witnessed modifier excludes unrelated projectile " + tag003);
                    other003.Retire();
                }
                var holy003 = Shoot(pest003.Position, Vector2.right, 100f, false, 1, false, "paladin");
                holy003.skillTag = "holy_launcher";
                // A holy_launcher projectile against a witnessed target must return 112, which is
                // 100 plus 12%.
                Check(Mathf.Abs(hero.SkillHit(pest003, holy003, 100f) - 112f) < .001f, "003 actual witnessed modifier keeps Holy Launcher12percent");
                holy003.Retire(); launch003.Retire();
                // Three seconds of invincibility on the wolf: contact that deals no damage must
                // heal nothing. Invincibility is cleared again afterwards.
                pest003.invincible = 3f;
                beforeHeal003 = hero.hp;
                var invuln003 = Shoot(pest003.Position, Vector2.right, 100f, false, 1, false, "paladin");
                invuln003.skillTag = "holy_launcher"; invuln003.Tick(.01f);
                Check(Mathf.Abs(hero.hp - beforeHeal003) < .001f, "003 actual invulnerable target contact grants no Merciful healing");
                invuln003.Retire();
                pest003.invincible = 0f;
                // Same tag list as above, now through real Tick contact; none of these projectiles
                // may trigger Merciful healing.
                foreach (string tag003 in new[] { "sustained", "fortress", "martyr", "returning", "primary", "" })
                {
                    beforeHeal003 = hero.hp;
                    var other003 = Shoot(pest003.Position, Vector2.right, 100f, false, 1, false, "paladin");
                    other003.skillTag = tag003; other003.Tick(.01f);
                    Check(Mathf.Abs(hero.hp - beforeHeal003) < .001f, "003 actual unrelated projectile grants no Merciful healing " + tag003);
                    other003.Retire();
                }
                beforeHeal003 = hero.hp;
                // The holy_launcher tag alone is not enough; a projectile whose source is "lyra"
                // must not heal the paladin.
                var holyOther003 = Shoot(pest003.Position, Vector2.right, 100f, false, 1, false, "lyra");
                holyOther003.skillTag = "holy_launcher"; holyOther003.Tick(.01f);
                Check(Mathf.Abs(hero.hp - beforeHeal003) < .001f, "003 actual different-source projectile cannot Merciful heal");
                holyOther003.Retire();
                // Marks the hero dead while a projectile lands; hp must not change and dead must
                // stay true. The flag is cleared afterwards.
                hero.dead = true; beforeHeal003 = hero.hp;
                var corpse003 = Shoot(pest003.Position, Vector2.right, 100f, false, 1, false, "paladin");
                corpse003.skillTag = "holy_launcher"; corpse003.Tick(.01f);
                Check(Mathf.Abs(hero.hp - beforeHeal003) < .001f && hero.dead, "003 actual lingering projectile cannot heal dead owner");
                corpse003.Retire(); hero.dead = false;
                var pylon003 = SignatureItem("living_fortress");
                Check(hero.AddItem(pylon003) && hero.Equip(pylon003.uid), "003 actual Living Fortress shield equips");
                // Slot 1 with the living_fortress Transcendent worn must set the private fortress
                // flag, which the reflection checks below depend on.
                SigFixtureCast003(1);
                Check(SigRead003<bool>(hero, "fortress"), "003 actual Protective Field arms Fortress");
// Owned legacy gear remains valid standardized data
                foreach (var old003 in LegacyItemFixture002.Cases())
                    if (old003.hero == "paladin" && old003.label.EndsWith("/r4/paladin_1", System.StringComparison.Ordinal))
                    {
                        // Only the paladin case whose label ends in /r4/paladin_1 is parsed; only
                        // its head, body and hands pieces are equipped, and each must report
                        // signatureVersion 0.
                        var item003 = Item.FromData(Json.Parse(old003.json));
                        if (item003.slot == "head" || item003.slot == "body" || item003.slot == "hands")
                            Check(item003.signatureVersion == 0 && hero.AddItem(item003) && hero.Equip(item003.uid), "003 actual old-shaped Citadel set fixture equips " + item003.slot);
                    }
                // With that gear worn, SetRank(1) must report 3, and both aegis_oath and
                // thunder_oath must be present.
                Check(hero.SetRank(1) == 3 && hero.perks.ContainsKey("aegis_oath") && hero.perks.ContainsKey("thunder_oath"), "003 owned legacy Citadel ranks and legacy gear perks remain reachable");
// Incoming damage resolves Actor invincibility before Citadel/reflection.
                mode = global::SeltaVik.GameMode.Play; hero.godMode = false; hero.hp = hero.maxHp; hero.invincible = 3;
                // Zeroes the bulwark and citadel stores and activates bulwark, so any banking
                // would show up as a nonzero value.
                SigWrite003(hero, "bulwarkStored", 0f); SigWrite003(hero, "bulwarkActive", true); SigWrite003(hero, "citadel", 0f);
                // Clears leftover projectiles so the fortress count sees only reflections from
                // this hit.
                foreach (var stray003 in projectiles) if (stray003.active) stray003.Retire();
                hero.TakeDamage(100f, pest003.Position + Vector2.right * 10, false);
                int reflection003 = 0;
                foreach (var shot003 in projectiles) if (shot003.active && shot003.skillTag == "fortress") reflection003++;
                // While invincible, the 100 damage must change nothing: nothing banked, no
                // citadel, no fortress projectile, and HP still full.
                Check(SigRead003<float>(hero, "bulwarkStored") == 0 && SigRead003<float>(hero, "citadel") == 0 && reflection003 == 0 && hero.hp == hero.maxHp, "003 actual Actor invincibility rejection neither banks nor reflects raw damage");
                hero.invincible = 0f; beforeHeal003 = hero.hp;
                // With invincibility cleared, a 20-damage hit from the same point must lower HP,
                // spawn exactly one fortress reflection and add to citadel.
                hero.TakeDamage(20f, pest003.Position + Vector2.right * 10, false);
                reflection003 = 0;
                foreach (var shot003 in projectiles) if (shot003.active && shot003.skillTag == "fortress") reflection003++;
                Check(hero.hp < beforeHeal003 && reflection003 == 1 && SigRead003<float>(hero, "citadel") > 0, "003 actual accepted ward contact keeps Fortress reflection and owned legacy Citadel banking reachable");
                Log("SIGNATURE_EFFECTS003 actual private Cast/ReleaseAction/Equip/Unequip/Projectile.Tick/Foe/Actor mechanism checks; startup callback invoked directly; real_combat_clear=0 continuous_effect_footage=0 browser_ACK=0");
            }
            finally { automated = true; NewGame("seltavik"); menus.PendingContinue?.Invoke(); mode = global::SeltaVik.GameMode.Pause; menus.Clear(); automated = oldAutomated; Random.state = rngState; }
        }


        // Delegated private fixture boundary for the Signature effects audits.
        void SigFixtureHero003(string kind003)
        {
            // Starts a new game of the given kind, runs any pending continue callback, pauses and
            // clears menus so no UI interferes with the checks.
            NewGame(kind003); menus.PendingContinue?.Invoke(); mode = global::SeltaVik.GameMode.Pause; menus.Clear();
            // Iterates a copy because the loop removes entries from the live foes list; each
            // GameObject is destroyed immediately rather than at frame end.
            foreach (var arrived in new System.Collections.Generic.List<Foe>(foes)) { foes.Remove(arrived); if (arrived != null) Object.DestroyImmediate(arrived.gameObject); }
            // Levels set to 30 and gear emptied, then recalculated, so perks come only from what
            // the test equips; aim and facing point right, 100 units away.
            enemyFrame = -1; hero.level = 30; hero.tree.level = 30; hero.equipped.Clear(); hero.backpack.Clear(); hero.RecalculateEquipment(); hero.resource = 100; hero.aimTarget = hero.Position + Vector2.right * 100f; hero.facing = Vector2.right;
        }

        // Separate the resource charge from weapon animation without weakening Cast checks.
        void SigFixtureCast003(int slot003)
        {
            // Zeroes the animation, attack and dash timers and the slot cooldown, and refills
            // resource to 100, so Cast is never refused for timing or cost.
            hero.attackAnim = hero.attackTimer = hero.dashTime = 0; hero.cooldowns[slot003] = 0; hero.resource = 100;
            Check(hero.Cast(slot003), "003 actual paid Cast accepted slot " + slot003);
            // Invokes the non-public ReleaseAction through reflection to finish the action without
            // waiting for the weapon animation.
            typeof(Hero).GetMethod("ReleaseAction", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(hero, null);
        }

        /// <summary>
        /// Looks up a non-public Hero instance field by name and casts it to T; a wrong name or
        /// type throws instead of yielding a default.
        /// </summary>
        static T SigRead003<T>(Hero h003, string field003) { return (T)typeof(Hero).GetField(field003, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(h003); }
        /// <summary>
        /// The boxed value must match the field's exact type, so float fields are written with
        /// f-suffixed literals.
        /// </summary>
        static void SigWrite003(Hero h003, string field003, object value003) { typeof(Hero).GetField(field003, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(h003, value003); }
    }
}
