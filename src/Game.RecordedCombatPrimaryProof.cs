/*
 * Runs a coroutine self-test that starts the recorded combat side op as the codebreaker hero and
 * checks which of her moves count as releases against the mirror's echo. It saves auto-aim and the
 * campaign-completed preference, forces the preference on, and restores both in the finally block,
 * even on an early yield break. Local helpers face the echo, press a move until it is accepted and
 * tick the hero at 60 Hz. Release snapshots counters before a move and scores it 1 or 0. The cases
 * run in a fixed order: fresh primary, repeated primary, flurry, primary after a skill, a primary
 * cancelled by death, then a guard counter.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;

namespace SeltaVik
{
    public partial class Game : MonoBehaviour
    {
        private IEnumerator _SideOpRecordedCombatPrimaryProvenanceProof()
        {
            var oldAutoAim = autoAim; var oldComplete = Prefs.fullCampaignCompleted;
            try
            {
                Prefs.fullCampaignCompleted = true;
                yield return SideOpFixtureHub("codebreaker", 5, "lookout");
                StyleCatalog.Clear("codebreaker", "skill");
                Check(StartSideOp("recorded_combat"), "Karen starts Recorded Combat for the provenance fixture");
                mode = GameMode.Pause; menus.Clear();
                var mirror = sideOp == null ? null : sideOp.mech as MirrorOp;
                // This exit ends the coroutine without abandoning the side op; only the finally
                // block's restores run.
                if (mirror == null || mirror.Echo == null) { Check(false, "Karen's Recorded Combat has its echo"); yield break; }
                var echo = mirror.Echo;
                cl scope = new cl { echo = echo, mirror = mirror };
                // A move starts body-valid beside the echo, facing it, and is pressed until
                // accepted; ZFinish gives it 1.5 s at 60 Hz to resolve.
                bool ZStart(int slot, string how) { FaceEcho(ref scope); CheckFixture(how, ref scope); return PressUntilAccepted(slot); }
                void ZFinish() { for (int i = 0; i < 90; i++) hero.Tick(1f / 60f); }
                bool ZEvidenceLanded(int slot) { return ZStart(slot, slot < 0 ? "primary evidence" : "slot " + slot + " evidence"); }
                void ZGuard(string how) { FaceEcho(ref scope); CheckFixture(how, ref scope); }
                Check(hero != null && hero.kind == "codebreaker" && hero.IsCodebreaker, "FIXTURE the provenance hero is Karen (" + (hero != null ? hero.kind : "none") + ")");
                if (hero == null || !hero.IsCodebreaker) { AbandonSideOp(); mode = GameMode.Pause; menus.Clear(); yield break; }
                // Zero armor and ten million hp let every contact land without the echo dying,
                // across all cases.
                echo.armor = 0f; echo.hp = echo.maxHp = 10000000f; echo.invincible = 0f;
                // Grants exactly one level's XP per pass, at most 12 times, stopping once skill
                // slot 1 is unlocked, which the guard case uses.
                for (var i = 0; i < 12 && !Hero.SkillUnlocked(hero.level, 1); i++) hero.GainXp(GameData.XpNeeded(hero.level));
                hero.godMode = true; hero.resource = 100f;
                mode = GameMode.Play;
                yield return Frames(4);

                int Release(int slot, string how)
                {
                    int mirrorBefore = mirror.StreakSlot;
                    int landedBefore = mirror.LandedReleases;
                    int mintedBefore = SideOpReleasesMinted;
                    // Copied before the move so that only sparks spawned by this move are judged
                    // for the burst colour.
                    var sparksBefore = new HashSet<Spark>(sparks);
                    bool moved = ZStart(slot, how);
                    Check(moved, how + " moved");
                    hero.Tick(1f / 60f);
                    SideOpMarkCurrentRelease();
                    // Clamped so that a count below the earlier minted total reads as zero, not
                    // negative.
                    int minted = Mathf.Max(0, SideOpReleasesMinted - mintedBefore);
                    MRecord("recorded_combat", "hero_scheme_contact", new JSONObject()
                        .Set("how", how).Set("cast", slot).Set("already_released", false)
                        .Set("mirror_slot", mirror.StreakSlot).Set("seq", SideOpProvenance).Set("minted", minted).Set("landed", true));
                    Color started = hero.CbAccentView2400;
                    bool colored = SideOpBurstColor2400(sparksBefore, started);
                    mirror.MatchVillain(slot, mirrorBefore);
                    var record = minted == 1;
                    var echoDriven = mirror.HasEchoed;
                    if (record) echo.invincible = 0f;
                    // Read before ZFinish so that landings during the trailing ticks are not
                    // credited to this move.
                    int landed = mirror.LandedReleases;
                    ZFinish();
                    if (record) SideOpMarkCopiedIfInSync();
                    // Scores 1 only if all five hold. For example, with 2 landed releases before,
                    // it needs 3 now, exactly one newly minted, a provenance sequence of 1, no
                    // echo-driven match and a burst in the accent colour read at start.
                    return (landed == landedBefore + 1 && SideOpProvenance == 1 && minted == 1 && !echoDriven && colored) ? 1 : 0;
                }

                // the default palette: no skill light, so her contact burst is her own green.
                var kept = new HashSet<Spark>(sparks);
                int fresh = Release(-1, "fresh primary");
                // A streak slot of -1 marks a primary, while a skill reports its cast slot.
                Check(fresh == 1 && mirror.StreakSlot == -1 && ProvenanceSlot(SideOpLastToken) == -1, "a fresh Karen primary contact is its own counted primary release (" + fresh + ")");
                Check(SideOpBurstColor2400(kept, V.Hex("7dff9a", 1f)) && SideOpSameColor(hero.CbAccentView2400, V.Hex("7dff9a", 1f)), "with no skill light selected her real contact burst keeps her own green");
                int repeated = Release(-1, "repeated primary");
                Check(repeated == 1 && mirror.StreakSlot == -1, "a repeated primary is a distinct release, counted again (" + repeated + ")");
                // Refilled so that the flurry's cost can be paid after two primaries.
                hero.resource = 100f;
                int flurry = Release(0, "flurry");
                Check(flurry == 1 && mirror.StreakSlot == 0, "her flurry (Cast 0) counts once as slot 0 across its beats (" + flurry + ")");
                int primary = Release(-1, "primary after a skill");
                Check(primary == 1 && mirror.StreakSlot == -1, "a primary after a skill is a fresh primary, not the skill's release (" + primary + ")");

                // Lets the previous move settle first, so its trailing ticks cannot raise the
                // minted snapshot taken next.
                ZFinish();
                int minted = SideOpReleasesMinted;
                bool landed = ZEvidenceLanded(-1);
                // One tick while dead cancels the primary before contact. The following 60 ticks
                // give any late contact a second to mint, and the minted total must stay
                // unchanged.
                hero.dead = true; hero.Tick(1f / 60f); hero.dead = false;
                for (int i = 0; i < 60; i++) hero.Tick(1f / 60f);
                bool noMint = landed && SideOpReleasesMinted == minted;
                Check(noMint, "a primary cancelled before its contact is never a release");
                ZFinish();
                hero.resource = 100f;
                ZGuard("guard");
                int preCounter = mirror.LandedReleases;
                bool guardLanded = ZEvidenceLanded(1);
                // God mode is lifted for one hit so that 5 physical damage from the echo's
                // position reaches the hero and triggers the guard's counter. It is set again
                // straight afterwards.
                hero.godMode = false; hero.TakeDamage(5f, echo.Position, false, "physical"); hero.godMode = true;
                for (int i = 0; i < 90; i++) hero.Tick(1f / 60f);
                Check(guardLanded && mirror.LandedReleases == preCounter + 1 && mirror.StreakSlot == 1, "the guard's counter counts as slot 1, the guard's own release");

                // Checked after every case, so a sequence value left nonzero by any move fails
                // here.
                Check(SideOpProvenance == 0, "no token leaks out of Karen's moves");
                Log("MISSION_SIDEOP_CB_PRIMARY fresh=" + fresh + " repeated=" + repeated + " flurry=" + flurry + " after_skill=" + primary + " cancelled_minted_none=" + noMint + " counter_guard_slot=1 default_green=1 fixture_only=1");
                // Tears down the side op before the two waiting frames, and the finally block
                // restores both saved settings.
                AbandonSideOp(); mode = GameMode.Pause; menus.Clear();
                yield return Frames(2);
            }
            finally
            {
                Prefs.fullCampaignCompleted = oldComplete;
                autoAim = oldAutoAim;
            }
        }
    }
}
