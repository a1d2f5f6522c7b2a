/*
 * Runs the in-run events of a timed Deadnet run and its test harness. Per-frame modifier and
 * hazard timers spawn enemies and damage zones. Each kill fills a capped kill meter, and the
 * guardian kill banks the rewards and places a reward chest. Deaths cost clock time, and revives
 * pick a safe room. All state is shared through the `deadnet` object, whose flags are set in a
 * fixed order: `bossDefeated` and `running` at the boss kill, `chestOpened` and `finished` when
 * the chest opens, and `finished` again in `FinishDeadnet`. Bot fixtures drive a full run and quit
 * the application with a pass or fail exit code, and a forge panel moves set pieces between sets.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SeltaVik
{
    public partial class Game : MonoBehaviour
    {
        // ===================================================== deadnet modifiers

        void TickDeadnetModifiers(float dt)
        {
            // Three independent countdowns share the run state. Each is reset to a constant when
            // it reaches zero, so any overshoot from a long frame is dropped and at most one
            // trigger per timer fires per call.
            var d = deadnet;
            d.modifierClock -= dt;
            d.bossClock -= dt;
            if (d.modifierClock <= 0)
            {
                // Every 20 seconds outside the Core, "hunter" adds one purge_hound 450 units to
                // the hero's right while fewer than 40 enemies exist. "reinforce" adds a pack of
                // three only when at least one enemy is alive and fewer than 35 exist, so it never
                // repopulates an empty map.
                d.modifierClock = 20f;
                if (!d.inCore && d.modifiers.Contains("hunter") && Enemies().Count < 40)
                    SpawnDeadnet("purge_hound", world.NearestWalkable(hero.Position + new Vector2(450, 0), 0), true, false);
                if (!d.inCore && d.modifiers.Contains("reinforce") && Enemies().Count > 0 && Enemies().Count < 35)
                    SpawnPack(hero.Position, 3, new[] { "operative", "courier" });
            }
            if (d.bossClock <= 0)
            {
                // The boss slam interval shrinks with depth and floors at 3 s. Depth 20 gives 9 −
                // 1 = 8 s and depth 100 gives 4 s; the floor is reached at depth 120. The clock
                // reloads even when no boss is alive.
                d.bossClock = Mathf.Max(3f, 9f - d.depth * 0.05f);
                if (boss && !boss.dead && d.depth >= 10)
                {
                    // This places a ring of slams 110 units from the hero at even angles. Depths
                    // 10–49 get 2 (opposite sides), 50–89 get 4 and 90 or more get 6. Below depth
                    // 10 there are no slams.
                    int count = d.depth < 50 ? 2 : d.depth < 90 ? 4 : 6;
                    for (int i = 0; i < count; i++)
                        Zone(world.NearestWalkable(hero.Position + V.FromAngle(i * Mathf.PI * 2 / count) * 110, 0),
                            65, 23, 1.35f, 0.35f, true, "slam");
                }
            }
            d.hazardClock -= dt;
            if (d.hazardClock <= 0)
            {
                // Every 6 s: "static" or "meltdown" drops a zone on the hero, and when both are
                // present it is a single zone with the "nova" effect.
                d.hazardClock = 6f;
                if (d.modifiers.Contains("static") || d.modifiers.Contains("meltdown"))
                    Zone(hero.Position, 85, 24, 1.25f, 0.25f, true, d.modifiers.Contains("static") ? "nova" : "slam");
                if (d.modifiers.Contains("ground") && !d.inCore)
                    Zone(NearestHazardAnchor(), 100, 18, 1.4f, 2f, true, "rift");
                // The "failure" zone sits 100 units past the hero on the side facing away from the
                // boss. If the two positions coincide, the normalized vector is zero and the zone
                // lands on the hero.
                if (boss && !boss.dead && d.modifiers.Contains("failure"))
                    Zone(hero.Position + (hero.Position - boss.Position).normalized * 100, 100, 32, 1.4f, 0.30f, true, "slam");
                // "null" drains 12 resource, clamped at 0, whenever the hero stands within 130
                // units of the nearest hazard anchor outside the Core.
                if (d.modifiers.Contains("null") && !d.inCore && Vector2.Distance(hero.Position, NearestHazardAnchor()) < 130)
                    hero.resource = Mathf.Max(0, hero.resource - 12);
            }
        }

        /// <summary>
        /// Anchor coordinates are offsets added to the room centre before `Iso.World` converts
        /// them, and missing coordinates default to 0, which puts the anchor at the room centre.
        /// The nearest anchor is chosen by squared distance. With no anchors in any room, room 0's
        /// centre is returned. The loop local `world` hides the `world` field.
        /// </summary>
        Vector2 NearestHazardAnchor()
        {
            // Authored landmarks from the room layout, not raw room centres.
            Vector2 best = RoomCenter(0);
            float bd = float.MaxValue;
            foreach (var r in deadnet.layout.rooms)
                foreach (var a in J.Arr(DeadnetGen.Module(r.id), "hazard_anchors"))
                {
                    var o = J.Arr(a);
                    var world = Iso.World((Vector2)r.center + new Vector2(J.F(o[0], 0), J.F(o[1], 0)));
                    var dd = (world - hero.Position).sqrMagnitude;
                    if (dd < bd) { bd = dd; best = world; }
                }
            return best;
        }

        /// <summary>
        /// Kill XP piles up in `pendingXp` and is paid out in batches here, at the boss kill and in
        /// `FinishDeadnet`. The pending amount is cleared even when `Gain` reports nothing, and the
        /// rank toast shows only on a positive gain.
        /// </summary>
        void FlushDeadnetXp()
        {
            var d = deadnet;
            if (d.pendingXp <= 0) return;
            int gained = EndgameAccount.Gain(d.pendingXp, chosen);
            d.pendingXp = 0;
            if (gained > 0) Toast("OVERCLOCK RANK " + EndgameAccount.Rank);
        }

        void DeadnetKilled(Foe foe)
        {
            var d = deadnet;
            // `creditedKills` is a set, so a foe reported twice is credited once. Once `running`
            // is false after the guardian falls, further kills are ignored.
            if (d == null || d.finished || !d.running || foe == null || !foe.dead || !d.creditedKills.Add(foe)) return;
            // A kill that arrives after the clock has run out ends the run as a failure instead of
            // being counted.
            if (d.remaining <= 0) { d.failure = "TIME EXPIRED"; FinishDeadnet(false); return; }
            if (d.foeRoom.TryGetValue(foe, out int rid) && d.groups.TryGetValue(rid, out var g))
            {
                g.defeated++;
                // A pending branch is cleared only when `CreditBranch` succeeds, so it is retried
                // on the next kill in that room.
                if (d.branchPending.Contains(rid) && CreditBranch(rid)) d.branchPending.Remove(rid);
            }
            d.foeRoom.Remove(foe);
            d.kills++; if (foe.elite) d.elites++;
            bool nemesis = d.nemesisEscape.ContainsKey(foe);
            // The meter is capped and only fills outside the Core.
            if (!d.inCore && !d.surgeFull)
            {
                // A nemesis adds 10, an elite 4 and anything else 1, clamped to `SurgeTarget`. For
                // example, with a target of 100, an elite at 98 lands on 100 and sets `surgeFull`.
                // After that, the meter is no longer touched.
                d.surge = Mathf.Min(SurgeTarget, d.surge + (nemesis ? 10 : foe.elite ? 4 : 1));
                if (d.surge >= SurgeTarget)
                {
                    d.surgeFull = true;
                    d.transferClock = 3f; // room clear grace before the core opens
                    Toast("KILL METER FULL • The guardian awaits in the Core");
                    sound.Play("massacre");
                }
            }
            Vector2 p = foe.Position;
            // One gold drop always falls 50 units out at a random angle. A globe drops for elites
            // or on a 10% roll. Both use Unity's global random.
            Drop(p + V.FromAngle(UnityEngine.Random.value * 6.28f) * 50, "gold", 0, null, p);
            if (foe.elite || UnityEngine.Random.value < 0.1f)
                Drop(p + V.FromAngle(UnityEngine.Random.value * 6.28f) * 70, "globe", 0, null, p);
            // A boss skips the roll; otherwise the 6% health roll draws from the seeded run rng,
            // which shifts the sequence later used for loot. Health drops stop while 8 unopened
            // health pickups are lying around.
            if (foe.boss || d.rng.NextDouble() < 0.06)
                if (pickups.FindAll(x => x != null && x.kind == "health" && !x.opened).Count < 8)
                    Drop(p, "health", 0, null, p);
            if (d.modifiers.Contains("mutation") && foe.elite) Zone(p, 90, 26, 1.2f, 0.25f, true, "slam");
            if (nemesis)
            {
                d.nemesisEscape.Remove(foe);
                for (int i = 0; i < 2; i++)
                    d.pendingCache.Add(EndgameLoot.Make(chosen, Mathf.Max(25, d.depth), d.rng, d.targetSet, 3));
                Toast("NEMESIS DESTROYED • double gear cache added to the boss chest");
            }
            // A boss is worth 160 pending XP and any other foe 25. The objective readout is
            // refreshed right after.
            d.pendingXp += foe.boss ? 160 : 25;
            TickDeadnetObjective(0);
            // Only the tracked `boss`, killed inside the Core after the meter filled and before
            // any earlier defeat, completes the run. Clearing `running` here blocks further kill
            // credit.
            if (foe == boss && d.inCore && d.surgeFull && d.bossSpawned && !d.bossDefeated)
            {
                d.bossDefeated = true;
                d.running = false;
                // A contract run takes its own reward path and returns before the Deadnet loot,
                // banking and chest steps.
                if (d.contract.Length > 0)
                {
                    d.profiles = d.contract == "survivors" ? 4 : 0;
                    d.tech = d.contract == "tech" ? 3 : 0;
                    CompleteContract();
                    foreach (var f in new List<Foe>(Enemies()))
                        if (f != foe) { foes.Remove(f); Destroy(f.gameObject); } // reinforcements end with the run
                    enemyFrame = -1; // keep the HUD scanner off a destroyed foe
                    return;
                }
                // The item count comes from the loot config (default 3), plus one for overload. At
                // depth 25 or more with a target set, one of those slots becomes a rank-4 set
                // item. For example, overload at depth 30 with a target gives 1 special + 3
                // regular items.
                int count = J.I(J.Obj(EndgameData.Obj("loot"), "deadnet"), "items", 3) + (d.overload ? 1 : 0);
                if (d.targetSet.Length > 0 && d.depth >= 25) { d.secured.Add(EndgameLoot.Make(chosen, d.depth, d.rng, d.targetSet, 4)); count--; }
                for (int i = 0; i < count; i++) d.secured.Add(EndgameLoot.Make(chosen, d.depth, d.rng, d.targetSet));
                // Overload multiplies the materials by 1.4, rounded to the nearest integer.
                d.materials += Mathf.RoundToInt(EndgameEconomy.DeadnetMaterials(d.depth, chosen) * (d.overload ? 1.4f : 1));
                // The XP multiplier grows with depth capped at 100. With the default 500, depth 50
                // gives 500 × 6 = 3000, and depth 100 or more gives 5500.
                d.pendingXp += J.I(J.Obj(EndgameData.Obj("loot"), "deadnet"), "xp", 500) * (1 + Mathf.Min(d.depth, 100) / 10);
                FlushDeadnetXp();
                d.milestone = EndgameEconomy.DeadnetMilestone(d.depth);
                // Bank the reward before the player sees the celebration.
                if (EndgameAccount.Bank("deadnet:" + d.id, d.secured, d.materials + d.milestone))
                {
                    // The clear time is recorded as 900 minus the remaining clock seconds.
                    d.unlocksEarned = EndgameAccount.RecordDeadnetClear(d.depth, 900d - d.remaining, d.heroKind, d.difficulty, d.highestAtEntry);
                    var account = EndgameAccount.Data();
                    account["recovered_profiles"] = J.I(account, "recovered_profiles", 0) + d.profiles;
                }
                SaveLoadout(true);
                // The remaining enemies and hostile zones are cleared so nothing can hurt the hero
                // while the chest is collected.
                foreach (var f in new List<Foe>(Enemies()))
                    if (f != foe) { foes.Remove(f); Destroy(f.gameObject); }
                foreach (var z in zones) if (z && z.hostile) z.Expire();
                enemyFrame = -1;
                ImpactShake(1f);
                // The displayed time includes death penalty seconds, matching `DeadnetProgress`.
                Toast(foe.displayName + " DEFEATED • " + FormatClock(d.seconds + d.penaltySeconds) + (d.unlocksEarned > 0 ? " • +" + d.unlocksEarned + " depths unlocked" : ""));
                var chest = Pickup.Create(this, actorsRoot, world.NearestWalkable(foe.Position), "chest");
                chest.key = "deadnet"; chest.title = "DEADNET REWARD CHEST";
                pickups.Add(chest);
                objective = "Open the Deadnet reward chest";
                Comms("eli", "Boss is down. Everything you earned is in that chest. Grab it and we extract.");
            }
        }

        /// <summary>Rewards arrive in a chest after the celebration, not as a
        /// silent dump.</summary>
        public void OpenDeadnetChest(Pickup chest)
        {
            // `chestOpened` makes a second open do nothing. The rewards were already banked at the
            // boss kill, so this only hands them out.
            var d = deadnet;
            if (d == null || d.chestOpened) return;
            d.chestOpened = true;
            sound.Play("chest");
            // Eight gold drops sit 80 units out at steps of 0.8 rad (0 to 5.6 rad), leaving a
            // slightly wider gap before the first.
            for (int i = 0; i < 8; i++)
                Drop(chest.Position + V.FromAngle(i * 0.8f) * 80, "gold", 0, null, chest.Position);
            // Items that do not fit are reported as left in the vault, by comparing the delivered
            // count with `secured.Count`.
            int delivered = EndgameAccount.Deliver(hero);
            PresentRewards(d.secured);
            Toast("DEADNET CACHE • " + d.secured.Count + " items (" + delivered + " to your backpack" +
                (delivered < d.secured.Count ? ", rest in the vault" : "") + ") • +" + (d.materials + d.milestone) + " materials" +
                (d.milestone > 0 ? " incl. first-clear bonus" : ""));
            SaveLoadout(true);
            // Setting `finished` after the claim makes a later failure call to `FinishDeadnet`
            // return early. Extraction still passes through.
            d.finished = true; // FinishDeadnet will not double-award; the claim is banked
            d.chestClock = UnityEngine.Time.unscaledTime;
            var portal = Pickup.Create(this, actorsRoot, world.NearestWalkable(chest.Position + new Vector2(-160, 40)), "portal");
            portal.key = "deadnet";
            pickups.Add(portal);
            objective = "Collect your rewards, then take the portal home";
        }

        void DeadnetDied()
        {
            var d = deadnet;
            // Deaths count only while running, so dying after the guardian falls costs nothing.
            if (!d.running) return;
            d.deaths++;
            var penalties = J.Arr(EndgameData.Obj("deadnet_rules"), "death_penalties");
            // The penalty is read from the table by death number, clamped to the last entry. With
            // a three-entry table, the fifth death uses the third value.
            int penalty = J.I(penalties[Mathf.Min(d.deaths - 1, penalties.Count - 1)], 0);
            d.penaltySeconds += penalty;
            // `penaltySeconds` grows by the full penalty even when the remaining clock is clamped
            // at 0, and a clock of 0 fails the run below.
            d.remaining = Mathf.Max(0, d.remaining - penalty);
            Toast("DEATH " + d.deaths + " • -" + penalty + " SECONDS");
            // This is a diagnostic line for bot runs only. It names the enemy closest to where the
            // last hit came from, by squared distance.
            if (bot != null)
            {
                Foe near = null;
                foreach (var f in Enemies())
                    if (near == null || (f.Position - hero.lastOrigin).sqrMagnitude < (near.Position - hero.lastOrigin).sqrMagnitude) near = f;
                Log("  DEADNET death " + d.deaths + " at t=" + d.seconds.ToString("0") +
                    (d.inCore ? " in the Core" : "") + " killing blow " + hero.lastHitAmount.ToString("0") + " " + hero.lastHitType + " from " +
                    hero.lastHitFrom.ToString("0") + " life, nearest " + (near != null ? near.kind + (near.boss ? "(boss)" : "") : "-") +
                    " zones " + zones.FindAll(z => z && z.hostile).Count);
            }
            if (d.remaining <= 0) { d.failure = "TIME EXPIRED / DEATH PENALTY"; FinishDeadnet(false); }
        }

        /// <summary>The body returns to the start or the nearest visited room
        /// without a fight, or to the Core entrance once inside it.</summary>
        void DeadnetRevive()
        {
            var d = deadnet;
            // A failed run (finished without a boss kill) leaves instead of reviving.
            if (d.finished && !d.bossDefeated) { LeaveDeadnet(); return; }
            Vector2 spawn;
            if (d.inCore)
                spawn = Iso.World(d.layout.ArenaEntry);
            else
            {
                // Outside the Core, the search starts at room 0 and measures from the body's
                // position. A visited room with any enemy within 330 units is skipped. Room 0
                // itself is kept as the fallback without that enemy check.
                spawn = RoomCenter(0);
                float best = (hero.Position - spawn).sqrMagnitude;
                foreach (int rid in d.visited)
                {
                    var c = RoomCenter(rid);
                    if (Enemies().Exists(f => Vector2.Distance(f.Position, c) < 330)) continue; // never revive into a fight
                    if ((hero.Position - c).sqrMagnitude < best) { best = (hero.Position - c).sqrMagnitude; spawn = c; }
                }
            }
            // Invulnerability comes from the rules config, defaulting to 3 s. The queue, companion
            // and camera are reset so play resumes at the new spot.
            hero.Revive(world.NearestWalkable(spawn), J.F(EndgameData.Obj("deadnet_rules"), "revive_invulnerability", 3f));
            hero.ClearQueue();
            companion?.Teleport(hero.Position);
            SnapCamera();
            EnterPlay();
        }

        void FinishDeadnet(bool extracted)
        {
            var d = deadnet;
            // A repeated failure call does nothing, but an extraction call runs even after the
            // chest marked the run finished, so XP still flushes and prefs still save.
            if (d == null || (d.finished && !extracted)) return;
            d.finished = true; d.running = false;
            FlushDeadnetXp();
            Prefs.Save(false);
            if (!extracted)
            {
                Toast("RUN TERMINATED • " + (d.failure != "" ? d.failure : "rewards lost"));
                // If the hero is dead, leaving is deferred to `DeadnetRevive`, which sees
                // `finished` without `bossDefeated` and leaves.
                if (!hero.dead) LeaveDeadnet();
            }
        }

        /// <summary>Leave an endgame route: hub transfers and previews return
        /// to their own origin, a Deadnet run returns to the chapter card with
        /// the hero's snapshot.</summary>
        public void LeaveDeadnet()
        {
            // Hub transfers and previews take precedence over the Deadnet exit, and a null
            // `deadnet` means there is nothing to leave.
            if (TryReturnEndgameHub()) return;
            if (EndgamePreview.Active) { ReturnEndgamePreview(); return; }
            if (deadnet == null) return;
            SaveLoadout(true);
            // The snapshot must be taken before the stage is rebuilt. It is restored inside the
            // card callback, after `BuildStage`, with life then topped up to full.
            var snap = hero.Snapshot();
            deadnet = null;
            mode = GameMode.StageCard;
            stage = Mathf.Clamp(Prefs.stage, 0, 5);
            menus.ShowStageCard(stage, ChapterTitle(stage), () =>
            {
                BuildStage();
                hero.Restore(snap);
                hero.hp = hero.maxHp;
                EnterPlay();
                if (!automated) EnterHaven(false);
            });
        }

        public static string FormatClock(float seconds)
        {
            // Rounding up keeps the display from showing 00:00 while time remains. 59.2 s gives
            // 01:00, 125 s gives 02:05 and negatives give 00:00. Minutes are not capped, so 6000 s
            // gives "100:00".
            int whole = Mathf.CeilToInt(Mathf.Max(0, seconds));
            return (whole / 60).ToString("00") + ":" + (whole % 60).ToString("00");
        }
        public string DeadnetTitle()
            => deadnet.contract.Length > 0
                ? (deadnet.bossDefeated
                    ? "Contract Complete"
                    : "Contract: " + ContractName(deadnet.contract) + "  •  " + FormatClock(deadnet.remaining))
                : (deadnet.bossDefeated ? "Deadnet Cleared"
                    : "Deadnet Depth " + deadnet.depth + "  •  " + FormatClock(deadnet.remaining));
        public string DeadnetProgress()
        {
            var d = deadnet;
            if (d.bossDefeated) return "Guardian defeated in " + FormatClock(d.seconds + d.penaltySeconds) +
                "  •  deaths " + d.deaths + (d.unlocksEarned > 0 ? "  •  +" + d.unlocksEarned + " depths unlocked" : "");
            if (d.inCore) return "Guardian  •  deaths " + d.deaths;
            // This assumes surge runs from 0 to 100. For example, surge 37.6 shows as 37%, rounded
            // down.
            return "Kill meter " + Mathf.FloorToInt(d.surge / 100f * 100) + "%  •  deaths " + d.deaths;
        }

        /// <summary>0..1 surge progress while the guardian is shut away, otherwise -1.</summary>
        public float DeadnetSurgeFill() => (deadnet == null || deadnet.inCore) ? -1 : Mathf.Clamp01(deadnet.surge / 100f);

        /// <summary>
        /// The layout objective argument is ignored; every layout maps to "surge".
        /// </summary>
        public static string ObjectiveKind(string layoutObjective) => "surge";

        void SetupDeadnetObjective()
        {
            var d = deadnet;
            // The objective target is a fixed 100, and the Comms text depends on the contract
            // type, with the kill meter explanation as the default.
            d.objective = new DeadnetObjective
            {
                target = 100,
                instruction = "Defeat enemies to fill the kill meter, then defeat the guardian before the clock expires",
            };
            objective = d.objective.instruction;
            string text = d.contract == "survivors" ? "The guardian is holding the survivors. Break its network, then bring them home."
                : d.contract == "tech" ? "The guardian controls the recoverable technology. Break its network, then recover the supply."
                : d.contract == "bleed" ? "The guardian is anchoring this Reality Bleed pocket. Break its network, then seal it."
                : "Purge the network to summon its guardian. Normal enemies fill one percent; elites four; nemeses ten. The guardian must fall before the clock runs out.";
            Comms("eli", text);
        }


        void CompleteDeadnetObjective() => TickDeadnetObjective(0);
        void TickDeadnetObjective(float dt)
        {
            var d = deadnet;
            if (d == null || d.objective == null) return;
            // Progress is the surge clamped to `SurgeTarget` and rounded down. Completion also
            // requires `surgeFull`, which only kills outside the Core can set.
            d.objective.progress = Mathf.FloorToInt(Mathf.Clamp(d.surge, 0, SurgeTarget));
            d.objective.complete = d.surgeFull && d.surge >= SurgeTarget;
        }

        public bool DeadnetTerminal(Pickup node) => false;

        Vector2? DeadnetObjectivePosition() => null;

        // ================================================================ tests

        // ------------------------------------------------------ start fixture

        void StartDeadnetFixture()
        {
            // The fixture overwrites player prefs and replaces the endgame dictionary before
            // editing the account, so earlier progress cannot leak into the test.
            deadnetStarted = true;
            levelBoosted = true;
            var h = hero;
            // Maxed-out (Overclock 100) character so the chosen class can survive
            // the escalating guardian fight to depth 100; an entry fixture starts
            // at overclock 0 on the lower difficulty with ordinary gear.
            Prefs.overclockUnlocked = Prefs.campaignComplete = Prefs.fullCampaignCompleted = true;
            // An entry fixture uses difficulty 1, rank 0 and no stat purchases. A full fixture
            // uses difficulty 3 and rank 100. Both unlock depth of at least 100.
            Prefs.difficulty = deadnetEntry ? 1 : 3;
            Prefs.endgame = new Dictionary<string, object>();
            Difficulty.RefreshUnlock();
            var a = EndgameAccount.Data();
            a["rank"] = deadnetEntry ? 0 : 100; a["depth"] = Mathf.Max(100, deadnetDepth); // reach floor 100
            foreach (var (stat, points) in deadnetEntry ? new (string, int)[0] : new[] { ("primary", 15), ("vitality", 10), ("power", 15), ("crit", 10), ("reduction", 15), ("health", 10), ("cost", 15), ("refund", 10) })
                if (!EndgameAccount.Buy(h.kind, stat, points)) Log("  overclock allocation refused: " + stat + " " + EndgameAccount.Reason(h.kind, stat));
            // Levels stop at 30.
            h.level = 30; h.xp = 0; SpendSkillPoints(h);
            {
                // Gear is rebuilt from empty, one item per loot kind. Incompatible items are
                // skipped, rings fill left then right, and the first item wins any other slot.
                h.equipped.Clear(); h.backpack.Clear();
                // Full matching pieces at cap rank, so the run tests the content
                // rather than opening gear.
                foreach (var kindLoot in ItemCatalog.LootKinds(h.kind))
                {
                    string slot = ItemCatalog.Types[kindLoot].slot;
                    // The full fixture gets rank-4 pieces of the class's first set ("_0") in set
                    // slots; everything else is a level-30 catalog item.
                    var it = EndgameLoot.SetSlot(slot) && !deadnetEntry ? EndgameLoot.SetPiece(kindLoot, h.kind, h.kind + "_0", 4) : ItemCatalog.Make(kindLoot, 3, false, h.kind, 30, 30);
                    if (!ItemCatalog.Compatible(it, h.kind)) continue;
                    if (slot == "ring") { if (!h.equipped.ContainsKey("ring_left")) h.equipped["ring_left"] = it; else if (!h.equipped.ContainsKey("ring_right")) h.equipped["ring_right"] = it; }
                    else if (!h.equipped.ContainsKey(slot)) h.equipped[slot] = it;
                }
                // A staff drops the offhand after equipping, then stats, life and potions are
                // recomputed to full.
                if (h.equipped.TryGetValue("weapon", out var w) && w.kind == "staff") h.equipped.Remove("offhand");
                h.RecalculateEquipment(); h.hp = h.maxHp; h.potions = h.maxPotions;
            }
            // --contract survivors|tech|bleed starts a contract instead of the Deadnet.
            string[] av = Environment.GetCommandLineArgs();
            // Legacy objective fixtures are intentionally inert: the kill meter
            // is the sole Deadnet objective.
            if (System.Array.IndexOf(av, "--objective") >= 0) Log("  Legacy --objective selection ignored: Deadnet uses the kill meter.");
            // The seed defaults to 44 when `--seed` is absent, so unattended runs repeat the same
            // layout.
            int seed = IntArg(av, "--seed", 44);
            string sets = "";
            foreach (var kv in h.SetRanks) sets += kv.Key + "=" + kv.Value + " ";
            Log($"DEADNET fixture: {h.kind} depth {deadnetDepth} seed {seed} life {h.maxHp:0} power {h.Power():0.0} armor {h.armor:0.0} crit {h.crit:0.000} overclock {EndgameAccount.Rank} sets {sets}");
            Log("DEADNET fixture difficulty=" + Difficulty.Names[Difficulty.Current] + " cap=" + EndgameAccount.DeadnetTierCap(Difficulty.Current) + " highest=" + EndgameAccount.MaxDepthFor(h.kind, Difficulty.Current));
            // The slam test and the `--contract` option each start their own run and return. Any
            // refused start ends the test as a failure.
            if (slamTest) { if (!StartSlam()) { Log("SLAM start refused"); FinishDeadnetTest(false); return; } Log("SLAM started: modifiers " + string.Join(", ", slam.modifiers)); return; }
            int ci = System.Array.IndexOf(av, "--contract");
            if (ci >= 0 && ci + 1 < av.Length)
            {
                // The contract rank reuses the depth argument, clamped to 1–3.
                int rank = Mathf.Clamp(deadnetDepth, 1, 3);
                if (!StartContract(av[ci + 1], rank)) { Log("CONTRACT start refused"); FinishDeadnetTest(false); return; }
                Log("CONTRACT " + av[ci + 1] + " rank " + rank + " objective " + deadnet.objective.kind);
                return;
            }
            if (!StartDeadnet(deadnetDepth, seed, h.kind + "_0")) { Log("DEADNET start refused"); FinishDeadnetTest(false); return; }
            Log("DEADNET layout: rooms " + deadnet.layout.rooms.Count + " biome " + deadnet.layout.biome + " modifiers " + DeadnetModifierText());
        }

        bool DeadnetTestFrame()
        {
            // Returning true means the test has ended. A null `deadnet` mid-test means the run was
            // left before the boss fell.
            if (deadnet == null) { Log("DEADNET run terminated before the boss fell"); FinishDeadnetTest(false); return true; }
            var d = deadnet;
            deadnetReport += BotStep;
            // A status line is logged every 30 s of bot time. Room count minus one is the visit
            // target, matching the start room being excluded.
            if (deadnetReport >= 30)
            {
                deadnetReport = 0;
                Log($"  t={d.seconds:0}s life {hero.hp:0}/{hero.maxHp:0} enemies {Enemies().Count} kills {d.kills} visited {d.visited.Count}/{d.layout.rooms.Count - 1} surge {d.surge:0}% core {d.inCore} boss {(d.bossSpawned ? (boss != null ? (boss.hp / boss.maxHp).ToString("0%") : "dead") : "-")} deaths {d.deaths} objective {(d.objective != null ? d.objective.kind + " " + d.objective.progress + "/" + d.objective.target : "-")} to-goal {Vector2.Distance(hero.Position, ObjectivePosition()):0}");
            }
            if (!d.chestOpened) return false;
            // After the chest opens, four more seconds of bot steps run before the pass is logged.
            deadnetAfter += BotStep; // let the celebration and chest collection play
            if (deadnetAfter < 4) return false;
            Log($"DEADNET cleared: depth {d.depth} objective {d.objective?.kind} in {d.seconds:0.0}s (+{d.penaltySeconds}s penalties) boss fight {d.bossSeconds:0.0}s kills {d.kills} deaths {d.deaths} items {d.secured.Count} materials {d.materials} (+{d.milestone} milestone) overclock {EndgameAccount.Rank}");
            FinishDeadnetTest(true);
            return true;
        }

        // ============================================================ slam test

        /// <summary>Let the bot play Frostvault rounds, continuing into the next
        /// round after each one is cleared. Reports progress; quits pass/fail.</summary>
        bool SlamTestFrame()
        {
            if (slam == null) { Log("SLAM run left early"); FinishDeadnetTest(false); return true; }
            var s = slam;
            deadnetReport += BotStep;
            // Progress is logged at most every 60 s and only during play.
            if (deadnetReport >= 60f && mode == GameMode.Play)
            {
                deadnetReport = 0;
                Log($"  t={s.seconds:0}s round {s.round} wave {s.wave} lives {s.lives} life {hero.hp:0}/{hero.maxHp:0} enemies {Enemies().Count} kills {s.kills}");
            }
            // A finished run counts as a pass however it ended, after four seconds for the end
            // message. The report lists how far it got.
            if (s.finished)
            {
                deadnetAfter += BotStep; // let the run end message play out
                if (deadnetAfter < 4) return true;
                Log($"SLAM ended: reached round {s.round} wave {s.wave} in {s.seconds:0}s, kills {s.kills}, rounds contained {s.contained}, secured {s.secured.Count}, overclock {EndgameAccount.Rank}, materials secured {s.securedMaterials} bonus {s.bonusMaterials} tasks {s.tasksCompleted}");
                FinishDeadnetTest(true);
                return true;
            }
            // Between rounds the game pauses on the report card; the test presses
            // on into the next round.
            if (!s.running && s.lives > 0 && mode == GameMode.Pause && s.wave >= 3)
            {
                // `slamLastRound` keeps each round's summary to one log line while the pause
                // persists across frames.
                if (s.round != slamLastRound)
                {
                    slamLastRound = s.round;
                    Log($"  ROUND {s.round} cleared at t={s.seconds:0}s, lives {s.lives}, materials {s.securedMaterials}+{s.bonusMaterials} {s.challenge}");
                }
                ContinueSlamRound();
                return true;
            }
            // Frames in any mode other than play are reported as handled.
            return mode != GameMode.Play;
        }

        void FinishDeadnetTest(bool pass)
        {
            // The pass/fail marker line is written before the log closes, and the exit code is 0
            // for a pass, 1 for a fail.
            bot.done = true;
            Log(pass ? "DEADNET_PASS" : "DEADNET_FAIL");
            CloseVideo();
            log?.Close();
            Application.Quit(pass ? 0 : 1);
        }

        // The transmutation bench: move a set piece to another of the class's sets.
        void ShowTransmute()
        {
            // Each option pairs an owned, class-compatible set piece with one other set of the
            // class. The callback captures the per-iteration `it`, `setId` and `set`.
            var actions = new List<(string, Action)> { ("BACK", ShowForge) };
            var sets = EndgameLoot.SetsFor(chosen);
            foreach (var (piece, src) in OwnedGear())
                if (!string.IsNullOrEmpty(piece.setId) && ItemCatalog.Compatible(piece, chosen))
                    foreach (var set in sets)
                    {
                        string setId = J.S(set, "id");
                        if (setId == piece.setId) continue;
                        var it = piece;
                        actions.Add((it.name + it.TierTag + " / " + src + " → " + J.S(set, "name"), () =>
                        {
                            // Materials are checked, then deducted before the piece changes.
                            if (EndgameAccount.Materials < TransmuteCost)
                            {
                                Toast("Need " + (TransmuteCost - EndgameAccount.Materials) + " more materials");
                            }
                            else
                            {
                                EndgameAccount.Materials -= TransmuteCost;
                                string oldName = J.S(EndgameData.Named("sets", it.setId), "name");
                                it.setId = setId;
                                // The name is updated by replacing the old set name; if the name
                                // does not contain it, the name is left unchanged.
                                it.name = it.name.Replace(oldName, J.S(set, "name"));
                                EndgameAccount.Discover(it);
                                hero.RecalculateEquipment();
                                SaveLoadout(true);
                                Toast("Transmuted • " + it.name);
                            }
                            // The panel reopens after every choice, so the list is rebuilt from
                            // the piece's new set id and updated materials.
                            ShowTransmute();
                        }));
                    }
            menus.ShowPanel("FORGE / TRANSMUTE A SET PIECE", EndgameAccount.Materials + " materials. Move a set piece to another of your class's sets for " + TransmuteCost + " materials. Rarity, tier, stats and Perfected perk are kept.", actions, "eli", 0, 200f);
        }
    }
}
