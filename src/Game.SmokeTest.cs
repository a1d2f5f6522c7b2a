/*
 * Runs scripted end-to-end checks of the game as Unity coroutines. Each condition goes through
 * Check, progress goes through Log, and the application quits with exit code 1 if any failure was
 * counted, or 0 otherwise. SmokeTest checks these in order: audio metadata, animation tables,
 * every listed hero's skills, talent branches and foe damage, restoring a stage from saved flags,
 * every chapter's encounters, bosses and portals up to completion, then the haven, the hub and the
 * Slam mode. Between steps it yields Frames or Seconds so the game's own update loop can change
 * shared state (hero, mode, encounter, pickups, boss) before that state is asserted. HubTest is a
 * shorter entry point that runs only the hub checks.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace SeltaVik
{
    public partial class Game : MonoBehaviour
    {
        private IEnumerator SmokeTest()
        {
            // Every clip under audio/modern must be longer than 40 seconds, have two channels and
            // be sampled at 32000 Hz or more. Each clip gets its own Check, so a failure names the
            // clip.
            foreach (AudioClip clip in Resources.LoadAll<AudioClip>("audio/modern"))
            {
                Check(clip.length > 40f && clip.channels == 2 && clip.frequency >= 32000, "modern score metadata " + clip.name);
            }
            // The folder is loaded a second time here only to count it, and the count must be
            // exactly 43.
            Check(Resources.LoadAll<AudioClip>("audio/modern").Length == 43, "all 43 modern level, scene and activity cues are shipped");
            yield return Frames(5);
            Log("TEST: begin campaign integration suite");
            ControlsProgressionChecks();
            // Yielding a nested IEnumerator makes Unity run that coroutine to completion before
            // this one continues.
            yield return ReleaseWorldRegression1681();

            // The fixed hero list and the foe profiles can name the same sprite, for example
            // "codebreaker". HashSet.Add returns false for a repeat, so each sprite is logged
            // once.
            var seenSprites = new HashSet<string>();
            var sprites = new List<string> { "seltavik", "angela", "lyra", "lyra_mech", "paladin", "codebreaker" };
            foreach (FoeProfile profile in GameData.Profiles.Values)
            {
                sprites.Add(profile.sprite);
            }
            foreach (string sprite in sprites)
            {
                if (!seenSprites.Add(sprite)) continue;
                SpriteSet animations = SpriteLibrary.Get(sprite);
                // A sprite that SpriteLibrary.Get returns null for is skipped without logging and
                // without a failure.
                if (animations != null)
                {
                    // The name is left-aligned in 22 characters and each frame count is
                    // right-aligned in 2, so the rows line up as a table in the log.
                    Log(string.Format("  ANIM {0,-22} walk {1,2}  attack {2,2}  idle {3,2}  hurt {4,2}  death {5,2}",
                        sprite,
                        AnimationLength(animations, "walk"),
                        AnimationLength(animations, "attack"),
                        AnimationLength(animations, "idle"),
                        AnimationLength(animations, "hurt"),
                        AnimationLength(animations, "death")));
                }
            }

            // The check passes when at least one fix was applied or every kind listed under
            // "kinds" in characters/anim_fixes reports rendered. In both cases no fix may have
            // been skipped.
            bool unrendered = false;
            foreach (string fixKind in J.Obj(J.Obj(Json.Load("characters/anim_fixes")), "kinds").Keys)
            {
                if (!SpriteLibrary.Get(fixKind).rendered) unrendered = true;
            }
            Check((SpriteLibrary.FixesApplied > 0 || !unrendered) && SpriteLibrary.FixesSkipped == 0,
                "animation fixes match their frames (applied " + SpriteLibrary.FixesApplied + ", skipped " + SpriteLibrary.FixesSkipped + ")");

            // Each hero kind gets a fresh game, so skill, talent and foe state from the previous
            // hero does not carry over.
            foreach (string heroKind in new[] { "seltavik", "angela", "lyra", "paladin", "codebreaker" })
            {
                NewGame(heroKind);
                yield return Frames(2);
                // The menu's pending continue action is invoked to move the new game forward; the
                // mode check after the next wait then confirms that play started.
                menus.PendingContinue.Invoke();
                if (heroKind == "seltavik") ControllerSkillLearnCheck();
                // The current bot input is saved and replaced with a fresh BotInput for this hero.
                // The finally block puts the saved one back, and in an iterator it also runs if
                // the coroutine is stopped and disposed early.
                BotInput savedBot = Controls.Bot;
                Controls.Bot = new BotInput();
                try
                {
                    yield return Frames(3);
                    Check(mode == GameMode.Play && hero != null, heroKind + " starts playing");
                    // Casting happens at level 10. If a cast is rejected, the log line records
                    // Hero.SkillUnlocked for that level, which separates a locked slot from other
                    // causes.
                    hero.level = 10;
                    hero.RecalculateEquipment();
                    Vector2 start = hero.Position;
                    // A wolf stands 160 units to the right of the hero, and autoAim points at it
                    // for every slot cast below.
                    Foe target = SpawnEnemy("wolf", hero.Position + new Vector2(160f, 0f), false);
                    autoAim = target.Position;
                    // Before each of the five slots, the resource is refilled to 100 and the loop
                    // waits until the hero is no longer Busy, so a running animation from the
                    // previous cast cannot be the reason a cast is rejected.
                    for (int slot = 0; slot < 5; slot++)
                    {
                        hero.resource = 100f;
                        while (hero.Busy) yield return null;
                        hero.facing = Vector2.right;
                        bool cast = hero.Cast(slot);
                        if (!cast)
                        {
                            Log("SMOKE_CAST_REJECT hero=" + heroKind + " slot=" + slot + " level=" + hero.level
                                + " unlocked=" + Hero.SkillUnlocked(hero.level, slot) + " hp=" + hero.hp + " dead=" + hero.dead
                                + " resource=" + hero.resource + " cost=" + hero.CostOf(slot) + " cooldown=" + hero.cooldowns[slot]
                                + " busy=" + hero.Busy + " attack=" + hero.attackAnim + " dash=" + hero.dashTime
                                + " stagger=" + hero.stagger + " mode=" + mode);
                        }
                        // Each slot must pass three checks: the cast is accepted, its cooldown
                        // becomes positive, and an immediate second cast is refused.
                        Check(cast, heroKind + " casts slot " + slot);
                        Check(hero.cooldowns[slot] > 0f, heroKind + " slot " + slot + " goes on cooldown");
                        Check(!hero.Cast(slot), heroKind + " slot " + slot + " rejects recast");
                        // The copied cooldowns become the baseline for the next half second. Each
                        // tick, the callback compares every other slot with the last value it saw.
                        // A rise of more than 0.001 means that slot fired without being asked, and
                        // it is logged with input state. Normal countdown is never flagged,
                        // because the baseline is updated every tick.
                        float[] cooldownSeen = (float[])hero.cooldowns.Clone();
                        // castSlot is a copy made for the lambda, because a for-loop variable is a
                        // single variable shared by all iterations.
                        int castSlot = slot;
                        yield return Seconds(0.5f, _ =>
                        {
                            // The hero can be gone partway through the wait, and then the tick is
                            // skipped.
                            if (hero == null) return;
                            for (int other = 0; other < cooldownSeen.Length && other < hero.cooldowns.Length; other++)
                            {
                                if (other != castSlot && hero.cooldowns[other] > cooldownSeen[other] + 0.001f)
                                {
                                    UnityEngine.InputSystem.Keyboard keyboard = UnityEngine.InputSystem.Keyboard.current;
                                    Log("SMOKE_UNEXPECTED_CAST hero=" + heroKind + " slot=" + other + " during_slot=" + castSlot
                                        + " cooldown=" + hero.cooldowns[other] + " bot=" + (Controls.Bot != null) + " pad=" + Controls.UsingPad
                                        + " key_down=" + (keyboard != null && keyboard.anyKey.isPressed) + " buffered=" + hero.BufferedSkill
                                        + " frame=" + Time.frameCount + " mode=" + mode);
                                }
                                cooldownSeen[other] = hero.cooldowns[other];
                            }
                        });
                    }
                    // For lyra and paladin, slot 4 must leave the hero InMech or InProtocol. After
                    // 1.1 seconds and once Busy clears, the same slot must be accepted again. For
                    // paladin, the protocol must have ended 0.6 seconds later.
                    if (heroKind == "lyra" || heroKind == "paladin")
                    {
                        Check(hero.InMech || hero.InProtocol, heroKind + " ultimate transforms");
                        yield return Seconds(1.1f, null);
                        while (hero.Busy) yield return null;
                        Check(hero.Cast(4), heroKind + " recasts the ultimate");
                        yield return Seconds(0.6f, null);
                        if (heroKind == "paladin") Check(!hero.InProtocol, "Judgment ends the protocol");
                    }

                    // Level 30 is set before the talent tree is used. Each of the three branches
                    // starts from a reset tree.
                    hero.level = 30;
                    hero.RecalculateEquipment();
                    // For each branch, tiers 0 to 3 must each buy once, a second pass over those
                    // tiers ignores its results, and then tiers 0 to 6 are bought until Buy
                    // refuses. After that the branch must report mastery.
                    for (int branch = 0; branch < 3; branch++)
                    {
                        hero.tree.Reset();
                        for (int tier = 0; tier < 4; tier++)
                        {
                            Check(hero.tree.Buy(branch, tier), heroKind + " buys " + hero.tree.Title(branch, tier));
                        }
                        for (int tier = 0; tier < 4; tier++)
                        {
                            hero.tree.Buy(branch, tier);
                        }
                        for (int tier = 0; tier < 7; tier++)
                        {
                            // This loop ends only when Buy returns false for that tier.
                            while (hero.tree.Buy(branch, tier)) { }
                        }
                        Check(hero.tree.Mastery(branch), heroKind + " reaches " + hero.tree.BranchName(branch) + " mastery");
                        hero.RecalculateEquipment();
                        // Four wolves are placed at x offsets 150, 180, 210 and 240 and y offsets
                        // −100, −50, 0 and 50, so area skills have several targets.
                        for (int i = 0; i < 4; i++)
                        {
                            SpawnEnemy("wolf", hero.Position + new Vector2(150 + i * 30, (i - 2) * 50), false);
                        }
                        // Before each cast in the order 0, 1, 3, 2, 4, the resource is refilled
                        // and that slot's cooldown is zeroed. The aim is the first live foe, or a
                        // point 200 units to the right when none remain.
                        foreach (int skill in new[] { 0, 1, 3, 2, 4 })
                        {
                            hero.resource = 100f;
                            hero.cooldowns[skill] = 0f;
                            while (hero.Busy) yield return null;
                            List<Foe> foes = Enemies();
                            autoAim = foes.Count > 0 ? foes[0].Position : hero.Position + Vector2.right * 200f;
                            hero.facing = (autoAim.Value - hero.Position).normalized;
                            Check(hero.Cast(skill), heroKind + " " + hero.tree.BranchName(branch) + " casts slot " + skill);
                            yield return Seconds(0.45f, null);
                        }
                        yield return Seconds(1.1f, null);
                        while (hero.Busy) yield return null;
                        hero.resource = 100f;
                        // The ultimate is cast again only when the hero has one or is currently
                        // transformed. Its cooldown is cleared first so the cast can be accepted.
                        if (hero.ultimate != null || hero.InMech || hero.InProtocol)
                        {
                            hero.cooldowns[4] = 0f;
                            Check(hero.Cast(4), heroKind + " " + hero.tree.BranchName(branch) + " recasts the ultimate");
                            yield return Seconds(0.6f, null);
                        }
                        // All three sustained core options are tried in turn. attackTimer is
                        // zeroed each time so CoreAttack can fire again after the 0.7 second wait.
                        for (int core = 0; core < 3; core++)
                        {
                            hero.tree.sustained = core;
                            hero.resource = 100f;
                            hero.attackTimer = 0f;
                            while (hero.Busy) yield return null;
                            Check(hero.CoreAttack(), heroKind + " fires Core " + Hero.CoreOption(heroKind, core).name);
                            yield return Seconds(0.7f, null);
                        }
                        // Clearing the foes here means the next branch starts without leftover
                        // wolves.
                        KillAll();
                        yield return Seconds(0.2f, null);
                    }
                    // The tree is reset and the core is set back to 0, so the foe checks below run
                    // without talents.
                    hero.tree.Reset();
                    hero.tree.sustained = 0;

                    if (heroKind == "angela")
                    {
                        // The staff socket must stay within 180 units of the hero's centre, and a
                        // bolt's Visual child must start exactly at that socket. The same
                        // Projectile object is then retired and launched again for another owner,
                        // and its Visual must return to hero.Center, which shows that relaunching
                        // clears the earlier offset.
                        Check(Vector2.Distance(hero.CastOrigin, hero.Center) < 180f, "Lightstorm staff socket stays attached to the hero");
                        Projectile bolt = Shoot(hero.Position, Vector2.right, 1f, false, 0, false, "angela");
                        bolt.SetVisualOrigin(hero.CastOrigin);
                        Check(Vector2.Distance(bolt.transform.Find("Visual").position, hero.CastOrigin) < 0.01f, "Lightstorm bolt begins at staff tip");
                        bolt.Retire();
                        bolt.Launch(hero.Position, Vector2.right, 1f, false, 0, false, "seltavik");
                        Check(Vector2.Distance(bolt.transform.Find("Visual").position, hero.Center) < 0.01f, "pooled bolt clears the staff offset");
                        bolt.Retire();
                    }

                    autoAim = null;
                    // autoAim is cleared. Each foe kind spawns 200 units to the right of the start
                    // point, must lose health from a 20-point physical hit, and must die from a
                    // 9999999-point hit.
                    foreach (string foeKind in new[] { "wolf", "fox_mage", "bear", "bleed_gamer", "bleed_enforcer", "bleed_trooper", "purge_hound", "patchwork_titan", "patchwork_fighter", "codebreaker", "carnage" })
                    {
                        Foe foe = SpawnEnemy(foeKind, start + new Vector2(200f, 0f), false);
                        foe.TakeDamage(20f, start, false, "physical");
                        Check(foe.hp < foe.maxHp, foeKind + " takes damage");
                        foe.TakeDamage(9999999f, start, false, "physical");
                        Check(foe.dead, foeKind + " dies");
                    }
                    KillAll();

                    if (heroKind == "seltavik")
                    {
                        // The first 50-point hit passes if health is unchanged or the arena is
                        // already locked. After LockArena, the same hit must lower health.
                        Foe miniBoss = SpawnEnemy("ranked_tyrant", start + new Vector2(600f, 0f), false);
                        Check(miniBoss.IsKitMiniBoss, "mini-boss uses its Godot JSON kit");
                        yield return Frames(2);
                        miniBoss.TakeDamage(50f, start, false, "physical");
                        Check(miniBoss.hp >= miniBoss.maxHp || miniBoss.ArenaLocked, "mini-boss cannot be hurt from outside its arena");
                        miniBoss.LockArena();
                        miniBoss.TakeDamage(50f, start, false, "physical");
                        Check(miniBoss.hp < miniBoss.maxHp, "mini-boss takes damage once its arena locks");
                        KillAll();
                    }
                    yield return Seconds(0.3f, null);
                }
                finally
                {
                    Controls.Bot = savedBot;
                }
                Log("TEST: abilities, sprites and enemy damage for " + heroKind);
            }

            // A fresh run must show the deserted stage. The run is checked again after each of six
            // event names missing from ComicDone gets "comic69:" plus that name added to the
            // narrative "seen" list.
            NewGame("seltavik");
            yield return Frames(2);
            menus.PendingContinue.Invoke();
            yield return Frames(3);
            CheckDesertedComicCon("on a new run");
            foreach (string comicEvent in new[] { "rescue", "attendees", "exhibition", "human", "sam", "signal" })
            {
                if (!ComicDone(comicEvent)) NarrativeCatalog.List("seen").Add("comic69:" + comicEvent);
            }
            // The stage is rebuilt and play re-entered, so that the flags just added are read when
            // the stage is laid out.
            BuildStage();
            EnterPlay();
            yield return Frames(3);
            CheckDesertedComicCon("after loading legacy recovery flags");
            Check(comicControl != null && comicTransmission != null && comicTransmission.text == "SWEATBOX / ACTIVE TEST TRANSFER",
                "legacy Comic-Con recovery flags restore the stage-console transfer");

            // A separate fresh run at level 30 plays all six chapters. stage must equal the loop
            // index at the start of each chapter.
            NewGame("seltavik");
            yield return Frames(2);
            menus.PendingContinue.Invoke();
            yield return Frames(3);
            hero.level = 30;
            hero.RecalculateEquipment();
            for (int chapterIndex = 0; chapterIndex < 6; chapterIndex++)
            {
                string chapterName = "chapter " + (chapterIndex + 1);
                Check(stage == chapterIndex, "reached " + chapterName);
                Log("TEST: " + chapterName + " " + GameData.StageNames[chapterIndex] + " beats=" + beats.Count + " zones=" + world.zones.Count);
                Log("SMOKE_CHAPTER_SEED stage=" + chapterIndex + " seed=" + chapterSeed);
                // When chapter 0 has an annex, the walkable points nearest zone 0 and the first
                // annex zone must be connected.
                if (chapterIndex == 0 && world.annexFirstZone > 0)
                {
                    Check(world.Reachable(world.NearestWalkable(Iso.World(world.zones[0].at), 0f), world.NearestWalkable(Iso.World(world.zones[world.annexFirstZone].at), 0f)),
                        "Comic-Con concourse joins the arrival hall to the exhibition halls on foot");
                }
                // Each beat sets godMode again, because the walkthrough below can change the hero.
                for (int index = 0; index < beats.Count; index++)
                {
                    hero.godMode = true;
                    // Each beat allows up to three lifts. Each one checks that the objective is
                    // reachable, moves the hero to it, and collects what Lift returns, stopping
                    // early when Lift returns null.
                    for (int lift = 0; lift < 3; lift++)
                    {
                        Check(world.Reachable(hero.Position, ObjectivePosition()), chapterName + " encounter " + index + " is reachable");
                        hero.Position = world.NearestWalkable(ObjectivePosition(), 0f);
                        yield return Frames(3);
                        Pickup lifted = Lift();
                        if (lifted == null) break;
                        lifted.Collect();
                        yield return Frames(2);
                    }
                    // The wait lasts at most 200 × 0.05 = 10 seconds. It stops early once the
                    // encounter starts, the encounter index moves on, play ends, or the forward
                    // story queue empties.
                    for (int wait = 0; wait < 200 && !encounterActive && encounter == index && mode == GameMode.Play && J.Arr(Prefs.narrative, ForwardStoryQueue017).Count > 0; wait++)
                    {
                        yield return Seconds(0.05f, null);
                    }
                    if (!encounterActive)
                    {
                        hero.Position = world.NearestWalkable(ObjectivePosition(), 0f);
                        yield return Frames(3);
                    }
                    // A mission or node pickup is looked for only while no encounter is active,
                    // and it is collected only when no foes remain.
                    Pickup node = encounterActive ? null : pickups.Find(p => p != null && (p.kind == "mission" || p.kind == "node") && !p.opened);
                    if (node != null && Enemies().Count == 0)
                    {
                        hero.Position = node.Position;
                        node.Collect();
                        yield return Frames(3);
                    }
                    // After the walkthrough, godMode is set again and the hero is moved back to
                    // the objective.
                    if (MilitaryNetOwed2400)
                    {
                        yield return MilitaryNetWalkthrough2400("smoke");
                        hero.godMode = true;
                        hero.Position = world.NearestWalkable(ObjectivePosition(), 0f);
                        yield return Frames(3);
                    }
                    // A beat counts as begun if its encounter is active or the index has already
                    // moved past it.
                    Check(encounterActive || encounter == index + 1, chapterName + " encounter " + index + " begins (" + J.S(Beat, "role", "") + ")");

                    // Health is forced to 60% and then to 25% of max, with 0.1 seconds after each,
                    // and the boss must report phase 2 and then phase 3.
                    if (boss != null && !boss.dead)
                    {
                        boss.hp = boss.maxHp * 0.6f;
                        yield return Seconds(0.1f, null);
                        Check(boss.phase == 2, "boss phase two");
                        if (boss.kind == "codebreaker") LogCodebreakerWarning(boss, "phase_two");
                        boss.hp = boss.maxHp * 0.25f;
                        yield return Seconds(0.1f, null);
                        Check(boss.phase == 3, "boss phase three");
                        if (boss.kind == "codebreaker")
                        {
                            Foe codebreaker = boss;
                            LogCodebreakerWarning(codebreaker, "before_1.7s");
                            float realStart = Time.realtimeSinceStartup;
                            float simulationDelta = 0f;
                            float maximumRawDelta = 0f;
                            int startFrame = Time.frameCount;
                            int simulationFrames = 0;
                            // Over 1.7 seconds, the callback records the largest raw frame delta.
                            // It also adds up simulated time, with each delta capped at BotStep,
                            // but only while in play with a hero. The log then compares that total
                            // with real elapsed time.
                            yield return Seconds(1.7f, rawDelta =>
                            {
                                maximumRawDelta = Mathf.Max(maximumRawDelta, rawDelta);
                                if (mode == GameMode.Play && hero != null)
                                {
                                    simulationDelta += Mathf.Min(rawDelta, BotStep);
                                    simulationFrames++;
                                }
                            });
                            LogCodebreakerWarning(codebreaker, "after_1.7s");
                            Log("SMOKE_CODEBREAKER_CLOCK real_seconds=" + (Time.realtimeSinceStartup - realStart)
                                + " simulation_seconds=" + simulationDelta + " frames=" + (Time.frameCount - startFrame)
                                + " simulation_frames=" + simulationFrames + " maximum_raw_delta=" + maximumRawDelta);
                            // At least one and at most four robotic fighters must exist after the
                            // wait.
                            Check(codebreaker.RoboticFighterCount > 0, "Codebreaker deploys warned robotic fighters");
                            Check(codebreaker.RoboticFighterCount <= 4, "Codebreaker reinforcement pressure remains bounded");
                            // Every patchwork_fighter must not be marked as a boss, must be
                            // reachable from the hero, and must have walk_ and attack_ views for
                            // every name in Dirs.Names.
                            foreach (Foe fighter in Enemies())
                            {
                                if (fighter.kind != "patchwork_fighter") continue;
                                Check(!fighter.boss, "robotic fighters do not replace the tracked boss");
                                Check(world.Reachable(hero.Position, fighter.Position), "robotic fighter spawn is reachable");
                                SpriteSet robotSprites = SpriteLibrary.Get(fighter.profile.sprite);
                                foreach (string dir in Dirs.Names)
                                {
                                    Check(robotSprites.Has("walk_" + dir) && robotSprites.Has("attack_" + dir), "robot walk and attack views " + dir);
                                }
                            }
                        }
                    }

                    // A reserved realm is expected only for a finale boss on a world that has one.
                    // That choice decides which of the two checks after the loop applies.
                    Foe finale = boss != null && boss.IsFinale ? boss : null;
                    bool reservedRealm = finale != null && world != null && world.HasRealm022;
                    bool sawVoid = false;
                    bool sawRealm = false;
                    int checkedTier = -1;
                    // The loop runs for at most 900 × 0.05 = 45 seconds of waiting, and stops
                    // early when the encounter index changes or play ends. Every tick it kills all
                    // foes, collects an open node once the field is clear, and notes whether the
                    // void or realm object ever existed.
                    for (int tick = 0; tick < 900 && encounter == index; tick++)
                    {
                        // checkedTier starts at −1, so the first tier is checked. After that, each
                        // tier is checked once, and only while finaleNext is below zero.
                        if (finale != null && !finale.dead && finale.finaleNext < 0 && finale.finaleTier != checkedTier)
                        {
                            CheckFinaleHealingThresholds(finale);
                            checkedTier = finale.finaleTier;
                        }
                        KillAll();
                        if (finale != null && FindAnyObjectByType<FennoriaVoid>() != null) sawVoid = true;
                        if (reservedRealm && world != null && world.RealmActive022 && FindAnyObjectByType<FennoriaRealm022>() != null) sawRealm = true;
                        if (mode != GameMode.Play) break;
                        Pickup open = pickups.Find(p => p != null && (p.kind == "mission" || p.kind == "node") && !p.opened);
                        if (open != null && Enemies().Count == 0)
                        {
                            hero.Position = open.Position;
                            open.Collect();
                        }
                        yield return Seconds(0.05f, null);
                    }
                    // Stall details are logged only when the encounter failed to advance, just
                    // before the clear check fails.
                    if (encounter != index + 1) SmokeStallTelemetry2564(chapterIndex, index);
                    Check(encounter == index + 1, chapterName + " encounter " + index + " clears (role " + role + ")");
                    if (chapterIndex == 0) CheckDesertedComicCon("after encounter " + index);
                    if (finale != null) Check(finale.finaleTier == 2, "the finale reaches Fennoria Incarnate before it falls");
                    if (finale != null && reservedRealm)
                    {
                        Check(sawRealm && !sawVoid, "the forced fusion opens the reserved Fennoria Realm (finale022), not the old void");
                    }
                    else if (finale != null)
                    {
                        Check(sawVoid, "the Fennoria Void replaces the boardroom for the forced fusion");
                    }
                    // A stalled beat ends this chapter's beat loop. The boss and portal checks
                    // below still run and record the outcome.
                    if (encounter != index + 1) break;
                }

                Check(bossDefeated, chapterName + " boss defeated");
                Pickup portal = PortalPickup();
                Check(portal != null, chapterName + " portal appears");
                // Without a portal the chapter loop stops, because later chapters cannot be
                // reached.
                if (portal == null) break;
                Check(world.Reachable(hero.Position, portal.Position), chapterName + " portal reachable");
                hero.Position = portal.Position;
                yield return Frames(2);
                Interact();
                yield return Frames(2);
                // Portals in chapters 0 to 4 must lead to the stage card. The sixth must complete
                // the campaign.
                if (chapterIndex < 5)
                {
                    Check(mode == GameMode.StageCard, chapterName + " portal opens the next chapter");
                    menus.PendingContinue.Invoke();
                    yield return Frames(3);
                }
                else
                {
                    Check(mode == GameMode.Complete, "campaign completes");
                }
            }

            Check(Prefs.campaignComplete, "completion saved");
            EnterHaven(true, null);
            yield return Frames(3);
            int services = pickups.FindAll(p => p != null && p.kind == "service").Count;
            // The haven must be entered and contain at least 9 service pickups. Cell (17, 17) must
            // be reachable from the hero's arrival point.
            Check(InHaven && services >= 9, "Arlington Haven builds with services and endgame gates (" + services + ")");
            Check(world.Reachable(hero.Position, Iso.World(new Vector2(17f, 17f))), "the clinic is reachable from the transit gate");
            LeaveHaven();
            yield return Frames(2);
            Check(!InHaven && mode == GameMode.Play, "leaving Arlington returns to the campaign");
            yield return CapitalHubChecks();

            // Level 30 and fullCampaignCompleted are set before StartSlam, which must then report
            // success.
            hero.level = 30;
            Prefs.fullCampaignCompleted = true;
            Check(StartSlam(), "Server Slam starts");
            yield return Frames(5);
            Check(slam != null && slam.wave == 1 && Enemies().Count > 0 && slam.uplink != null, "the first Slam wave and uplink are live");
            // The Slam run is finished directly with true, so only extraction is asserted, not the
            // waves. Leaving it and continuing must rebuild the campaign with a hero.
            FinishSlam(true);
            Check(slam != null && slam.finished, "Slam extraction completes");
            LeaveSlam();
            yield return Frames(2);
            menus.PendingContinue.Invoke();
            yield return Frames(3);
            Check(slam == null && hero != null, "leaving Slam rebuilds the campaign");
            // Failures are logged before the log is closed, and the exit code is nonzero exactly
            // when any Check failed.
            Log(failures == 0 ? "SMOKE_TEST_PASS" : "SMOKE_TEST_FAIL failures=" + failures);
            log?.Close();
            Application.Quit(failures != 0 ? 1 : 0);
        }

        /// <summary>
        /// Builds a single log line describing a stalled encounter. Unavailable values get
        /// fallbacks: "none" for the nearest foe when there are no enemies, −1 for zone distance
        /// when the beat, world, hero or zones are missing, and −1 for sector when the beat has no
        /// comic_sector.
        /// </summary>
        private void SmokeStallTelemetry2564(int stageIndex, int index)
        {
            Dictionary<string, object> beat = Beat;
            Vector2 target = ObjectivePosition();
            float nearestFoe = float.MaxValue;
            foreach (Foe foe in Enemies())
            {
                nearestFoe = Mathf.Min(nearestFoe, Vector2.Distance(foe.Position, target));
            }
            string comicEvent = ComicEvent(beat);
            float zoneDistance = -1f;
            if (beat != null && world != null && hero != null && world.zones.Count > 0)
            {
                // The beat's zone index is clamped into range. With 5 zones, an index of 7 uses
                // zone 4 and −2 uses zone 0.
                zoneDistance = Vector2.Distance(hero.Position, Iso.World(world.zones[Mathf.Clamp(J.I(beat, "zone", 0), 0, world.zones.Count - 1)].at));
            }
            int sector = beat != null && J.Has(beat, "comic_sector") ? J.I(beat, "comic_sector", 0) : -1;
            // ComicDone is queried only when the event name is non-empty. Hero fields are guarded
            // for a missing hero.
            Log("SMOKE_ENCOUNTER_STALL stage=" + stageIndex + " encounter=" + index + " now=" + encounter
                + " role=" + role + " active=" + encounterActive + " sector=" + sector
                + " event=" + comicEvent + " event_done=" + (comicEvent.Length > 0 && ComicDone(comicEvent))
                + " waiting=" + comicWaiting + " reveal=" + comicReveal.ToString("0.00")
                + " hero=" + (hero != null ? Iso.Cell(hero.Position).ToString() : "none")
                + " target=" + Iso.Cell(target)
                + " distance=" + (hero != null ? Vector2.Distance(hero.Position, target).ToString("0") : "-")
                + " zone_distance=" + zoneDistance.ToString("0")
                + " sight=" + (hero != null && world.ClearSight(hero.Position, target))
                + " enemies=" + Enemies().Count
                + " nearest_foe_to_target=" + (nearestFoe < float.MaxValue ? nearestFoe.ToString("0") : "none")
                + " mode=" + mode + " dead=" + (hero != null && hero.dead)
                + " nodes=" + nodesDone.Count + "/" + nodesTotal
                + " beat_time=" + conBeatTime.ToString("0.0") + " seed=" + chapterSeed
                + " bot=" + (Controls.Bot != null));
        }

        /// <summary>
        /// Restores the finale to full health with no invincibility or block, so each threshold hit
        /// lands from a known point. It then crosses the 74%, 49% and 24% marks in turn and counts
        /// unopened health pickups after each step.
        /// </summary>
        private void CheckFinaleHealingThresholds(Foe finale)
        {
            finale.invincible = 0f;
            finale.blockTime = 0f;
            finale.hp = finale.maxHp;
            // Only health pickups that have not been opened count, so a potion the hero already
            // used is not counted.
            int OpenPotions() => pickups.FindAll(p => p != null && p.kind == "health" && !p.opened).Count;
            int before = OpenPotions();
            float[] thresholds = { 0.74f, 0.49f, 0.24f };
            for (int i = 0; i < thresholds.Length; i++)
            {
                // Damage equals hp minus the threshold amount, plus armor ×
                // 0.35. With maxHp 1000 at full hp, the first gap is 1000 − 740
                // = 260 before the armor term. Max keeps every hit at 1 or more.
                float damage = finale.hp - finale.maxHp * thresholds[i] + finale.armor * 0.35f;
                // Each hit's size is worked out from the current health, so after the first drop
                // to about 740 of 1000, the next gap is about 740 − 490 = 250.
                finale.TakeDamage(Mathf.Max(1f, damage), finale.Position, false, "burn");
                int after = OpenPotions();
                // The count accumulates: after the third threshold it must equal the starting
                // count plus 3, one potion for each threshold crossed.
                Check(after == before + i + 1, "finale form " + (finale.finaleTier + 1) + " drops one healing potion at threshold " + (i + 1));
                // A hit just above the armor term goes a little further below the same threshold,
                // and must not add another potion.
                finale.TakeDamage(1f + finale.armor * 0.35f, finale.Position, false, "burn");
                Check(OpenPotions() == after, "finale form " + (finale.finaleTier + 1) + " does not repeat a consumed healing threshold");
            }
        }

        /// <summary>
        /// Runs only the hub checks and the normal hub activity return checks, then logs and quits
        /// under the same exit-code rule as SmokeTest.
        /// </summary>
        private IEnumerator HubTest()
        {
            yield return Frames(5);
            Log("TEST: focused capital hub suite");
            yield return CapitalHubChecks();
            yield return NormalHubActivityReturnChecks();
            Log(failures == 0 ? "HUB_TEST_PASS" : "HUB_TEST_FAIL failures=" + failures);
            log?.Close();
            Application.Quit(failures != 0 ? 1 : 0);
        }
    }
}
