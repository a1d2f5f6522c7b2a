/*
 * Plays a real campaign through the stage 3 boss defeat and checks that a pending defeat scene
 * blocks every boss drop and the portal until "surrender" has played, and that they can be
 * collected afterwards. The outer loop runs twice. Pass 0 opens surrender with TickStory, and pass
 * 1 reaches it through the portal, then saves mid-scene, reloads through Continue and checks that
 * the cleared field returns with no refight. A final section queues two authored mission-end
 * scenes with StoryCleared, saves and reloads one mid-line, and checks they play in order before
 * "relay". Component, automation, time scale and random state are captured first and restored in
 * the finally block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace SeltaVik {
    // ===== THE GAME =====
    public partial class Game : MonoBehaviour {
        System.Collections.IEnumerator StoryPriorityDefeatOrder1634() {
            // These values are captured before anything changes, so the finally block can put them
            // back whichever yield break ends the coroutine.
            bool was = enabled, paused = automated; float scale = Time.timeScale;
            var st = UnityEngine.Random.state;
            try {
                // Check reports the condition, but the repeated if below is what actually stops
                // the run on a protected profile.
                Check(!EndgamePreview.Active && !FarmingActive && !CampaignProgression.IsInferno("seltavik"),
                    "story1681 requires protected original-Normal diagnostic profile");
                if (EndgamePreview.Active || FarmingActive || CampaignProgression.IsInferno("seltavik")) yield break;
                // A disabled MonoBehaviour gets no Update calls, so the test steps the game by
                // hand while automated is set.
                enabled = false; automated = true;
                // Pass 0 opens surrender through TickStory; pass 1 opens it through the portal
                // fallback and adds the save and reload checks.
                for (int pass = 0; pass < 2; pass++) {
                NewGame("seltavik"); yield return Frames(2);
            // The supported fresh campaign Continue owns actual scene setup and cutscene handoff.
            Check(menus.PendingContinue != null, "story1681 fresh campaign Continue exists");
            if (menus.PendingContinue == null) yield break;
            menus.PendingContinue();
            // After Continue, this forces the run to stage 3, encounter 0 and rebuilds the level,
            // so the boss beat is the one under test.
            stage = 3; Prefs.stage = 3; Prefs.encounter = 0; BuildStage(); mode = GameMode.Play;
            menus.Clear();
            // Beats are loose objects, so the boss beat is found by its "role" string and read
            // back as an object.
            var boss = J.Obj(beats.Find(b => J.S(J.Obj(b), "role", "") == "boss"));
            ReleaseStoryGuardChecks1681(boss);
            // If the boss clear cannot be set up, the test stops here instead of checking a field
            // with no drops.
            if (!ReleaseBossClear1681()) yield break;
            automated = false; hero.Position = Iso.World(world.zones[0].at);
            // The loop walks a copy of pickups so the iteration is unaffected if ticking changes
            // the list; two seconds of ticking lands any drop still in the air.
            foreach (var q in new List<Pickup>(pickups)) if (q != null && !q.Landed) q.Tick(2f);
            Pickup gold = pickups.Find(p => p.kind == PickupKind.Gold);
            Pickup gear = pickups.Find(p => p.kind == PickupKind.Gear);
            Pickup chest = pickups.Find(p => p.kind == PickupKind.Chest);
            Pickup portal = PortalPickup();
            var zone = world; var vista = levelRoot;
            // All four drops must exist and the defeat scene must still be pending, or the
            // blocking checks below would prove nothing.
            Check(gold != null && gear != null && chest != null && portal != null && BossDefeatScenePending1634, "story1681 real landed gold/gear/chest/portal exist before first TickStory");
            if (gold == null || gear == null || chest == null || portal == null || !BossDefeatScenePending1634) yield break;
            // These baselines (gold, backpack size, gear uid) let each blocked Collect be shown to
            // change nothing.
            int g0 = hero.gold, n0 = hero.backpack.Count; string wantedId = gear.item.uid;
            Check(!string.IsNullOrEmpty(wantedId) && hero.ItemById(wantedId) == null, "story1681 exact dropped gear starts unowned");
            // Each pickup is first shown to be in reach from 100 units, so a refused Collect can
            // only come from the story priority.
            foreach (Pickup p in new Pickup[]{gold,gear,chest,portal}) {
                hero.Position = p.Position;
                Check(p.CanCollectFrom(hero, 100f), "story1681 priority check is landed/in-reach " + p.kind);
                p.Collect();
                // World and levelRoot are compared by reference, which catches any scene rebuild
                // as well as a mode or stage change.
                Check(!p.opened && hero.gold == g0 && hero.backpack.Count == n0 && hero.ItemById(wantedId)==null && mode == GameMode.Play && world == zone && levelRoot == vista && stage == 3,
                    "story1681 boss priority blocks real pickup " + p.kind + " before first story tick");
            }
            if (pass == 0) {
                TickStory(); // unmodified real beat runtime, never a forced outcome/clear
            } else {
                // Pass 1 empties both pending defeat strings and collects the portal, so surrender
                // has to come from the portal path.
                bossDefeatPending1634 = bossDefeatHero1634 = "";
                hero.Position = portal.Position; portal.Collect();
            }
            // Both passes must end in the same state: the surrender cutscene open in Story mode.
            Check(cutscene != null && cutscene.SceneId == "surrender" && mode == GameMode.Story,
                "story1681 bounded real TickStory/portal fallback opens surrender");
            if (cutscene == null || cutscene.SceneId != "surrender") yield break;
            if (pass == 1) {
            cutscene.Jump(1); SaveLoadout(true);
            Check(Prefs.LastSaveSucceeded && Prefs.pendingStory == "surrender" && !Recorded1634(BossDefeatShown1634, "3:surrender"),
                "story1681 interrupted defeat is saved but not completed");
            int xpBefore = hero.xp, levelBefore = hero.level;
            // Aborting the cutscene, reloading Prefs and calling ContinueGame stands in for
            // quitting and relaunching the game.
            cutscene.Abort(); cutscene = null; Prefs.Load(); automated = true; ContinueGame();
            yield return Frames(2);
            Check(menus.PendingContinue != null, "story1681 pending defeat reload has real Continue");
            if (menus.PendingContinue == null) yield break;
            menus.PendingContinue();
            // encounter == beats.Count together with zero enemies shows the boss field came back
            // already cleared, and unchanged xp and level show no reward was paid twice.
            Check(mode == GameMode.Play && cutscene == null && bossDefeated && encounter == beats.Count
                  && !encounterActive && Enemies().Count == 0 && PortalPickup() != null && BossDefeatScenePending1634
                  && hero.xp == xpBefore && hero.level == levelBefore,
                  "story3114 pending defeat reload resumes the cleared boss field with no refight or second XP, owing surrender first");
            // The reload builds a new level, so world, levelRoot and the portal are captured again
            // before the blocking checks repeat.
            zone = world; vista = levelRoot;
            portal = PortalPickup();
            hero.Position = Iso.World(world.zones[0].at);
            foreach (var q2 in new List<Pickup>(pickups)) if (q2 != null && !q2.Landed) q2.Tick(2f);
            gold = pickups.Find(p => p.kind == PickupKind.Gold);
            gear = pickups.Find(p => p.kind == PickupKind.Gear);
            chest = pickups.Find(p => p.kind == PickupKind.Chest);
            Check(gold != null && gear != null && chest != null && portal != null,
                  "story3114 the boss drops the quit made unreachable are landed again");
            if (gold == null || gear == null || chest == null || portal == null) yield break;
            g0 = hero.gold; n0 = hero.backpack.Count; wantedId = gear.item.uid;
            foreach (Pickup p in new Pickup[]{gold,gear,chest,portal}) {
                hero.Position = p.Position; p.Collect();
                Check(!p.opened && hero.gold == g0 && hero.backpack.Count == n0 && hero.ItemById(wantedId)==null && mode == GameMode.Play,
                      "story3114 reloaded boss drops and portal still wait for the owed surrender " + p.kind);
            }
            // With automation off, a single TickStory should resume the owed surrender at its
            // saved line rather than from the start.
            automated = false; TickStory();
            Check(cutscene != null && cutscene.SceneId == "surrender" && Prefs.pendingStory == "surrender" && Prefs.storyLine == 1,
                  "story3114 the owed surrender resumes from its saved line");
            if (cutscene == null) yield break;
            }
            Check(gold != null && gear != null && portal != null,
                  "story1681 current loot field exists (no cross-reload loose-loot persistence claim)");
            if (gold == null || gear == null || portal == null) yield break;
            // Jumping to the last line (count − 1) reaches the final button of the surrender
            // scene.
            cutscene.Jump(NarrativeCatalog.Scene("surrender", chosen).Count - 1);
            Check(cutscene.GetComponentsInChildren<Text>(true).Any(x => x.text == "RETURN TO GAME"), "story1681 actual final surrender button says RETURN TO GAME");
            cutscene.Skip();
            // After Skip the same world and levelRoot references must still be live, which shows
            // the loot field was not rebuilt.
            Check(cutscene == null && mode == GameMode.Play && this.world == zone && this.levelRoot == vista
                  && this.stage == 3 && portal != null && gold != null && gear != null && !gold.opened && !gear.opened,
                 "story1681 Skip returns to the same living loot field and portal");
            // Gold is shown to be collectible by a strict increase over the amount held just
            // before.
            int g1 = hero.gold; hero.Position = gold.Position; gold.Collect();
            Check(gold.opened && hero.gold > g1, "story1681 gold becomes collectible after surrender");
            string want = gear.item.uid; hero.Position = gear.Position; gear.Collect();
            Check(gear.opened && hero.ItemById(want)!=null, "story1681 exact dropped gear becomes owned after surrender");
            hero.Position = portal.Position; portal.Collect();
            // A second portal use must go to the build_farm briefing, which shows surrender is not
            // queued again.
            Check(cutscene != null && cutscene.SceneId == "build_farm" && stage == 3,
                 "story1681 second portal proceeds to Build Farm briefing without repeating surrender");
            // Automation is turned back on before the next pass or section so setup runs
            // unattended.
            cutscene?.Skip(); automated = true;
            }
            // Actual StoryCleared ordering: no mission-end scene suspends a
            // continuing field; departures wait for Continue/portal and then run in order.
            NewGame("seltavik"); yield return Frames(2);
            // Unlike the earlier checks, a missing Continue here is reported with Check(false) and
            // then stops the run.
            if (menus.PendingContinue == null) {
                Check(false, "story1681 deferred fresh Continue exists");
                yield break;
            }
            menus.PendingContinue();
            mode = GameMode.Play;
            // Authored indices 4 and 6 are looked up by their "authored_index" field, and
            // StoryCleared is called directly for each, as the real runtime would.
            foreach (int authored in new[]{4,6}) {
                int author = beats.FindIndex(b => J.I(J.Obj(b), "authored_index", -1)==authored);
                Check(author >= 0, "story1681 actual deferred authored beat exists " + authored);
                if (author < 0) yield break;
                StoryCleared(J.Obj(beats[author]), author);
            }
            // The queue lives in Prefs.narrative under the MissionEndScenes1634 key as a list of
            // colon-separated strings.
            var scenes = J.Get(Prefs.narrative, MissionEndScenes1634) as List<object>;
            Check(scenes != null && scenes.Count==2 && cutscene == null && Prefs.pendingStory == "", "story1681 actual StoryCleared queues two scenes without mid-field interruption");
            if (scenes == null || scenes.Count != 2) yield break;
            // Entries are ordered by the integer in their second field, and their third field is
            // the scene id. For example, "x:6:b" and "x:4:a" sort with 4 first, so firstScene is
            // "a".
            var queued = scenes.Cast<string>().OrderBy(s => int.Parse(s.Split(':')[1])).ToArray();
            string firstScene = queued[0].Split(':')[2], secondScene = queued[1].Split(':')[2];
            if (!ReleaseBossClear1681()) yield break;
            automated = false;
            var p1 = PortalPickup(); hero.Position = p1.Position; p1.Collect();
            // When the first scene starts, the queue must still hold both entries, so an
            // interruption at this point cannot lose the first scene.
            Check(cutscene != null && cutscene.SceneId == firstScene && J.Arr(Prefs.narrative,MissionEndScenes1634).Count==2,
                  "story1681 portal starts first authored scene without prematurely dropping its queue entry");
            if (cutscene == null) yield break;
            cutscene.Jump(1); SaveLoadout(true);
            Check(Prefs.LastSaveSucceeded && Prefs.pendingStory == firstScene && Prefs.storyLine == 1,
                "story1681 actual deferred saved line is persisted");
            cutscene.Abort(); cutscene = null; Prefs.Load(); automated = true; ContinueGame();
            yield return Frames(2);
            if (menus.PendingContinue == null) {
                Check(false, "story1681 deferred reload Continue exists");
                yield break;
            }
            menus.PendingContinue();
            // After the reload, Continue must return to the field rather than the scene, with the
            // saved line still pending until the portal is used.
            Check(cutscene == null && mode == GameMode.Play && Prefs.pendingStory == firstScene && Prefs.storyLine == 1,
                "story1681 Continue returns to the field while deferred line waits for portal");
            if (!ReleaseBossClear1681()) yield break;
            automated = false; var portal2 = PortalPickup();
            hero.Position = portal2.Position; portal2.Collect();
            // Index 1 shows that the portal resumed the exact saved line instead of restarting the
            // scene.
            Check(cutscene != null && cutscene.SceneId == firstScene && cutscene.Index == 1,
                  "story1681 portal resumes exact deferred saved line");
            if (cutscene == null) yield break;
            cutscene.Jump(NarrativeCatalog.Scene(firstScene, chosen).Count - 1);
            Check(cutscene.GetComponentsInChildren<Text>(true).Any(x => x.text == "CONTINUE"), "story1681 actual deferred final button says CONTINUE");
            cutscene.Skip();
            // Finishing the first scene removes only its entry (queued[0]) and starts the second,
            // whose entry (queued[1]) is still recorded.
            Check(cutscene != null && cutscene.SceneId == secondScene && !Recorded1634(MissionEndScenes1634, queued[0]) && Recorded1634(MissionEndScenes1634, queued[1]),
                  "story1681 finishing first scene preserves and starts remaining authored queue");
            cutscene?.Skip();
            // Once the second scene is skipped, its entry is gone and the chapter outro "relay"
            // follows.
            Check(!Recorded1634(MissionEndScenes1634, queued[1]) && cutscene != null && cutscene.SceneId == "relay",
                  "story1681 deferred queue completes before the original chapter outro");
            cutscene?.Skip(); Log("STORY1681 actual priority/fallback/refight/deferred-reload/queue checks complete");
        } finally { cutscene?.Abort(); cutscene = null; labelScene1634 = labelText1634 = ""; bossDefeatPending1634 = bossDefeatHero1634 = ""; automated = paused; Time.timeScale = scale; UnityEngine.Random.state = st; enabled = was; }
        }
    }
}
