/*
 * Runs two scripted in-game test coroutines that drive live Game state (hero, Prefs, mode,
 * encounter, hud) and record each outcome through Check and Shot. The first parks chapter 6 at the
 * beat before Chaos and clears that beat. It then tries the military net brief's NOT YET and ENTER
 * buttons, a quit and Continue inside the net, and a full clear followed by a Prefs reload. It
 * finishes with the pre-Chaos scene's save and resume and the start and retry of Chaos. The second
 * walks the touch HUD target panel through Attack slot positions, potion marks crossed, a heal, an
 * elite switch and a boss reset. Each step yields frames after hud.Refresh so the checks read
 * laid-out UI.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
#pragma warning disable 0618

namespace SeltaVik
{
    public partial class Game : MonoBehaviour
    {
        private IEnumerator MilitaryNetChaosApproachChecks()
        {
            // The Check below requires Chaos to be the last beat and the current encounter to be
            // the beat just before it.
            yield return MilitaryNetFixture2400("seltavik", -2);
            int chaosBeat = MilitaryNetChaosBeat2400;
            Check(chaosBeat == beats.Count - 1 && J.I(Beat, "authored_index", -1) == 10 && encounter == chaosBeat - 1,
                "FIXTURE chapter 6 parked at Ritual Ascent, the beat before Chaos");
            // Puts the hero 100 units left of the objective, snapped to walkable ground, then
            // waits up to 200 frames for the encounter to activate.
            hero.Position = world.NearestWalkable(ObjectivePosition() + new Vector2(-100f, 0f), hero.radius);
            for (int i = 0; i < 200 && !encounterActive && encounter == chaosBeat - 1; i++)
            {
                yield return Frames(1);
            }

            // Runs for up to 1500 frames and stops as soon as the encounter advances. Each frame
            // forces Play mode and strikes every foe for 3000 from 70 units to its left. The last
            // argument cycles through -1, 0, 1, 2 as i % 4 - 1, so i = 5 gives 0.
            for (int i = 0; i < 1500 && encounter == chaosBeat - 1; i++)
            {
                mode = GameMode.Play;
                // A copy is enumerated, so the loop is unaffected if strikes change what Enemies()
                // returns.
                foreach (Foe foe in new List<Foe>(Enemies()))
                {
                    SideOpStandAt(foe.Position + new Vector2(-70f, 0f));
                    SideOpStrike(foe, 3000f, i % 4 - 1);
                }

                // The first unopened mission or node pickup is only used once no enemies remain.
                Pickup pickup = pickups.Find(p => p != null && (p.kind == "mission" || p.kind == "node") && !p.opened);
                if (pickup != null && Enemies().Count == 0)
                {
                    SideOpInteract(pickup);
                }

                yield return null;
            }

            // Clearing must leave the saved checkpoint at stage 5, on the Chaos beat, with the net
            // state still empty.
            Check(encounter == chaosBeat && Prefs.stage == 5 && Prefs.encounter == chaosBeat && MilitaryNetState2400 == "",
                "Ritual Ascent clears through production damage and saves the checkpoint at the Chaos beat");
            yield return MilitaryNetOpenBrief2400("route");
            yield return Shot("military_net_brief", true, false);

            // NOT YET must return to Play with no side op, encounter or boss started, and with the
            // hero more than 310 units from the objective.
            Button notYet = SideOpButton("NOT YET");
            Check(notYet != null, "the brief offers NOT YET");
            notYet?.onClick.Invoke();
            yield return Frames(3);
            Check(mode == GameMode.Play && !InSideOp && !encounterActive && boss == null && MilitaryNetState2400 == ""
                && Vector2.Distance(hero.Position, ObjectivePosition()) > 310f,
                "NOT YET steps back from the approach with nothing started");

            yield return MilitaryNetOpenBrief2400("route");
            SideOpButton("ENTER THE MILITARY NET")?.onClick.Invoke();
            yield return Frames(2);
            Check(InSideOp && sideOp.story && Prefs.stage == 5 && Prefs.encounter == chaosBeat && boss == null && !bossDefeated,
                "ENTER builds the net bound to the saved chapter-6 Chaos checkpoint");

            // Gold is snapshotted so the reload after a quit can be checked to keep nothing earned
            // inside the net and to spawn no portal.
            int goldBefore = hero.gold;
            yield return MilitaryNetContinue2400();
            Check(!InSideOp && stage == 5 && encounter == chaosBeat && MilitaryNetState2400 == "" && hero.gold == goldBefore
                && PortalPickup() == null,
                "a quit inside the net reloads at the Chaos approach with the net owed and nothing kept");

            yield return MilitaryNetOpenBrief2400("route");
            SideOpButton("ENTER THE MILITARY NET")?.onClick.Invoke();
            yield return Frames(2);

            // Snapshots of lore, claimed and gold let the clear be checked to add gold and exactly
            // one lore entry, without adding any claim.
            int loreBefore = NarrativeCatalog.List("lore").Count;
            int claimedBefore = Prefs.claimed.Count;
            goldBefore = hero.gold;
            yield return MilitaryNetClear2400("route", true);
            int goldAfter = hero.gold;
            Check(goldAfter > goldBefore && NarrativeCatalog.List("lore").Count == loreBefore + 1 && Prefs.claimed.Count == claimedBefore
                && !Prefs.campaignComplete && bossDefeatPending1634 == "" && boss == null,
                "the Titan pays its rewards once and leaves the campaign boss state untouched");
            yield return Shot("military_net_complete", true, true);

            // Reloads Prefs and reactivates progression for the chosen loadout, so the check reads
            // committed data: the saved loadout gold must equal goldAfter.
            Prefs.Load();
            CampaignProgression.Activate(chosen);
            Check(MilitaryNetState2400 == MilitaryNetTitanDown2400 && NarrativeCatalog.Has("lore", "atlas_titan")
                && J.I(J.Obj(Prefs.loadouts, chosen), "gold", 0) == goldAfter,
                "the rewards, record and titan_down were saved in one commit");

            // The automated flag is cleared for the scene section and restored in the finally
            // block, whether the block completes or the iterator is disposed early.
            bool wasAutomated = automated;
            automated = false;
            try
            {
                yield return MilitaryNetContinue2400();
                Check(!InSideOp && stage == 5 && encounter == chaosBeat && MilitaryNetState2400 == MilitaryNetTitanDown2400,
                    "after the Titan the reload is at the Chaos approach");
                // A second approach from 100 units left should now start the pre-Chaos scene
                // instead of the brief or the fight.
                hero.Position = world.NearestWalkable(ObjectivePosition() + new Vector2(-100f, 0f), hero.radius);
                // Waits up to 60 frames for the scene to start.
                for (int i = 0; i < 60 && cutscene == null; i++)
                {
                    yield return Frames(1);
                }

                Check(cutscene != null && cutscene.SceneId == MilitaryNetScene2400 && !MilitaryNetBriefOpen2400 && !encounterActive,
                    "the approach plays the authored pre-Chaos scene, not the brief or Chaos");
                yield return Shot("carnage_intro_line0", true, false);

                cutscene.Jump(3);
                SaveLoadout(true);
                Check(Prefs.pendingStory == MilitaryNetScene2400 && Prefs.storyLine == 3 && MilitaryNetState2400 == MilitaryNetTitanDown2400,
                    "the scene saves its line");
                cutscene.Abort();
                cutscene = null;
                yield return MilitaryNetContinue2400();
                Check(cutscene != null && cutscene.SceneId == MilitaryNetScene2400 && cutscene.Index == 3,
                    "Continue resumes the pre-Chaos scene at its saved line");
                yield return Shot("carnage_intro_resumed", true, false);

                // Skipping the scene to its end must clear pendingStory and advance the net state
                // to ChaosReady.
                cutscene.Skip();
                yield return Frames(2);
                Check(cutscene == null && Prefs.pendingStory == "" && MilitaryNetState2400 == MilitaryNetChaosReady2400,
                    "the scene's end marks the route ready with its own save");

                // After Continue and a fresh approach, waits up to 120 frames for Chaos. Gold and
                // lore must match their values after the Titan, so nothing is paid twice.
                yield return MilitaryNetContinue2400();
                hero.Position = world.NearestWalkable(ObjectivePosition() + new Vector2(-100f, 0f), hero.radius);
                for (int i = 0; i < 120 && !encounterActive; i++)
                {
                    yield return Frames(1);
                }

                Check(encounterActive && boss != null && boss.IsFinale && boss.finaleTier == 0 && cutscene == null
                    && !MilitaryNetBriefOpen2400 && !InSideOp && hero.gold == goldAfter
                    && NarrativeCatalog.List("lore").Count == loreBefore + 1,
                    "Chaos begins unchanged after the scene, with no second reward");
                yield return Shot("chaos_after_military_net", true, false);

                // Restarts, waits 3 frames, then up to 120 more for the encounter to come back,
                // still on the Chaos beat with the state unchanged.
                RestartEncounter();
                yield return Frames(3);
                for (int i = 0; i < 120 && !encounterActive; i++)
                {
                    yield return Frames(1);
                }

                Check(!InSideOp && MilitaryNetState2400 == MilitaryNetChaosReady2400 && encounter == chaosBeat,
                    "a Chaos retry stays at Chaos");
            }
            finally
            {
                automated = wasAutomated;
            }
        }

        /// <summary>
        /// Takes a context label and the foe shown in the touch target panel. It changes that foe's
        /// hp, marks, phase, boss and elite flags and rank. The foe is left a boss at full hp,
        /// phase 1, zero marks, with elite still true and rank 2.
        /// </summary>
        private IEnumerator TouchBossPotionChecks(string context, Foe target)
        {
            // One touch value gathers this, the context, the target, the panel and its LifeBar,
            // and is passed by ref to every CheckPotionMarkers call.
            cz touch = default(cz);
            touch.bfw = this;
            touch.context = context;
            touch.target = target;
            touch.panel = hud.root.Find("TouchTarget") as RectTransform;
            touch.bar = touch.panel.Find("LifeBar") as RectTransform;
            // Baseline of full hp, no marks crossed and phase 1, so every marker should show as
            // upcoming.
            touch.target.hp = touch.target.maxHp;
            touch.target.potionMarks = 0;
            touch.target.phase = 1;
            hud.Refresh();
            yield return Frames(2);

            CheckPotionMarkers("boss_potions_upcoming", ref touch);
            yield return Shot("touch_boss_potions_upcoming_" + touch.context, true, false);

            // For each slot 0 to 6, resets the HUD order and then steps the Attack action one
            // place at a time until its position equals the slot. For example, if the reset puts
            // it at 1, slot 4 takes three +1 moves.
            for (int slot = 0; slot < 7; slot++)
            {
                hero.tree.ResetHudOrder();
                while (hero.tree.HudPosition(Act.Attack, false) > slot)
                {
                    hero.tree.MoveHudAction(Act.Attack, -1);
                }

                while (hero.tree.HudPosition(Act.Attack, false) < slot)
                {
                    hero.tree.MoveHudAction(Act.Attack, 1);
                }

                TouchHud.Instance.RefreshLayout();
                hud.Refresh();
                yield return Frames(2);
                CheckPotionMarkers("boss_potions_basic_slot" + slot, ref touch);
            }

            hero.tree.ResetHudOrder();
            TouchHud.Instance.RefreshLayout();
            hud.Refresh();

            // For each mark, hp is set 1% of maxHp below that mark's fraction; a fraction of 0.5
            // with maxHp 1000 gives 490. Phase is 2 for mark 2, 3 for mark 3, and 1 for any other
            // mark.
            for (int mark = 1; mark <= BossBar.PotionMarks.Length; mark++)
            {
                touch.target.hp = touch.target.maxHp * (BossBar.PotionMarks[mark - 1] - 0.01f);
                touch.target.potionMarks = mark;
                touch.target.phase = mark == 3 ? 3 : mark == 2 ? 2 : 1;
                hud.Refresh();
                yield return Frames(2);
                CheckPotionMarkers("boss_potions_crossed" + mark, ref touch);
                yield return Shot("touch_boss_potions_crossed" + mark + "_" + touch.context, true, false);
            }

            // Healing to full while potionMarks stays at its last count checks that spent markers
            // stay spent.
            touch.target.hp = touch.target.maxHp;
            hud.Refresh();
            yield return Frames(2);

            CheckPotionMarkers("boss_potions_healed_spent", ref touch);
            // The boss frame height is taken before the switch to a rank 2 elite, whose frame must
            // come out more than 1 unit shorter.
            float bossHeight = Hud.RenderedBounds(touch.panel).height;
            touch.target.boss = false;
            touch.target.elite = true;
            touch.target.rank = 2;
            hud.Refresh();
            yield return Frames(2);

            Rect frame = Hud.RenderedBounds(touch.panel);
            Text nameText = touch.panel.Find("Name").GetComponent<Text>();
            Text phaseText = touch.panel.Find("Phase").GetComponent<Text>();
            Rect nameRect = Hud.RenderedBounds(nameText.rectTransform);
            Rect barRect = Hud.RenderedBounds(touch.bar);
            Rect phaseRect = Hud.RenderedBounds(phaseText.rectTransform);
            Check(touch.panel.gameObject.activeInHierarchy && frame.height < bossHeight - 1f,
                touch.context + " elite retains its smaller target frame");
            // Each row's rendered bounds must lie inside the frame, with 1 unit of tolerance on
            // every side.
            foreach (Rect row in new Rect[] { nameRect, barRect, phaseRect })
            {
                Check(row.xMin >= frame.xMin - 1f && row.xMax <= frame.xMax + 1f && row.yMin >= frame.yMin - 1f && row.yMax <= frame.yMax + 1f,
                    touch.context + " elite name/health rows remain inside their measured frame");
            }

            // Name and phase rects must each be at least their text's preferred height, less 1,
            // and no two of the three rows may overlap.
            Check(nameText.rectTransform.rect.height + 1f >= nameText.preferredHeight
                && phaseText.rectTransform.rect.height + 1f >= phaseText.preferredHeight
                && !nameRect.Overlaps(barRect) && !nameRect.Overlaps(phaseRect) && !barRect.Overlaps(phaseRect),
                touch.context + " elite complete name and HP fit separate readable rows");
            Check(!phaseText.text.StartsWith("PHASE"), touch.context + " elite does not retain boss phase text");
            TouchGeometryChecks(Screen.safeArea, touch.context + " elite measured frame", false);
            // For an elite, every PotionMark on the panel and every PotionTick on the bar must be
            // inactive.
            for (int n = 0; n < BossBar.PotionMarks.Length; n++)
            {
                Check(!touch.panel.Find("PotionMark" + n).gameObject.activeInHierarchy
                    && !touch.bar.Find("PotionTick" + n).gameObject.activeInHierarchy,
                    touch.context + " elite never promises boss healing drop " + n);
            }

            yield return Shot("touch_elite_no_potions_" + touch.context, true, false);

            // Going back to a boss with zero marks and phase 1 checks that the markers reset for a
            // new form.
            touch.target.boss = true;
            touch.target.potionMarks = 0;
            touch.target.phase = 1;
            hud.Refresh();
            yield return Frames(2);

            CheckPotionMarkers("boss_new_form_potions_reset", ref touch);
            // Only the 844x390 context also runs a simulated safe area: 24 units off each side,
            // with 18 and 16 units off the two vertical edges. Both HUDs get this area and are
            // cleared afterward so later layout uses the real safe area.
            if (touch.context == "844x390")
            {
                Rect insets = new Rect(24f, 18f, Screen.width - 48, Screen.height - 34);
                TouchHud.Instance.SafeAreaOverride = insets;
                hud.CompactSafeAreaOverride = insets;
                TouchHud.Instance.RefreshLayout();
                hud.Refresh();
                yield return Frames(2);

                TouchGeometryChecks(insets, touch.context + " boss potion simulated safe insets", false);
                TouchRecordGeometry(touch.context + "/boss_potions_safe_insets", false);
                yield return Shot("touch_boss_potions_safe_insets_" + touch.context, true, false);

                TouchHud.Instance.SafeAreaOverride = null;
                hud.CompactSafeAreaOverride = null;
                TouchHud.Instance.RefreshLayout();
                hud.Refresh();
            }
        }
    }
}
