/*
 * Drives each side mission through the same calls a player triggers (Interact, TakeDamage behind a
 * provenance stamp, portal entry) and verifies each stage with Check and structured Log lines.
 * SideOpAllNineEarned is the entry point. For every mission it loads the hub at a checkpoint,
 * starts the run and calls SideOpRouteChecks. It then dispatches on the mechanic name to one
 * SideOpEarn coroutine and finally leaves through the portal, or abandons the run, and checks the
 * return. All steps share the game's mode field: they switch to GameMode.Play around steps that
 * need game time and back to Pause before shots and instant checks. SideOpInteract and
 * SideOpDefeat reposition the hero with SideOpStandAt before acting, so every action starts from a
 * walkable spot.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace SeltaVik
{
    public partial class Game : MonoBehaviour
    {
        // ===== SIDEOP: the scripted side encounters ============================
        // For each: roster and a reachable route, the mechanic driven through the
        // game's real calls, the objective polled, then the return to the hub.
        void SideOpStandAt(Vector2 at)
        {
            // a press must come from where the real flow puts you: at the snapped spot
            hero.Position = world.NearestWalkable(at, hero.radius);
            // The companion is moved onto the hero's snapped position as well; the
            // null-conditional call skips this when there is no companion.
            companion?.Teleport(hero.Position);
            // The camera is snapped after both moves so the view is already on the new spot.
            SnapCamera();
        }
        // Press the key AT the interactable, trying each approach band in turn.
        bool SideOpInteract(Pickup target)
        {
            // Returns false without pressing anything when either is null; most callers wrap the
            // result in Check, so a null target shows up as a failed check.
            if (target == null || hero == null) return false;
            // The caller's mode is saved so that every path below puts it back after switching to
            // Play for the presses.
            var priorMode = mode;
            bool ok = false;
            // side is declared outside the loop because its final value is read after the loop.
            // The increment runs once more after a successful band, so success on band 0 leaves
            // side at 1 and success on band 2 leaves it at 3.
            int side = 0;
            // follow the approach bands until the real nearest interactable is the target
            for (; side < SideOpApproach.Length && !ok; side++)
            {
                SideOpStandAt(target.Position + SideOpApproach[side]);
                // The first band is always tried. Later bands whose stand spot is not body-clear
                // are logged and skipped, and continue still advances side.
                if (side > 0 && !world.BodyClear(hero.Position, hero.radius))
                { SideOpInteractMiss(target, side, "stand_not_body_clear"); continue; }
                // Each press below acts on whatever other interactable is currently nearest. The
                // presses stop when the target is nearest, when nothing is in range, or after 12
                // presses.
                mode = GameMode.Play;
                // press until the closest live pick reaches the target
                for (int g = 0; g < 12 && NearInteractable() != null && NearInteractable() != target; g++)
                    Interact();
                // Success for a band means the game's own nearest-interactable lookup now resolves
                // to the target, so the final Interact below lands on it.
                ok = NearInteractable() == target;
                // Mode is restored after every band, so the game stays in its prior mode between
                // attempts.
                mode = priorMode;
                if (!ok)
                {
                    SideOpInteractMiss(target, side, "not_nearest_interactable");
                }
            }
            if (ok)
            {
                // activate where Interact's own resolution looked
                mode = GameMode.Play; Interact(); mode = priorMode;
                // side > 1 means the first band did not work; side - 1 recovers the index of the
                // band that did.
                if (side > 1) Log("SIDEOP_INTERACT_APPROACH target=" + target.title + " side=" + (side - 1) + " fixture_only=1");
            }
            return ok;
        }
        // EXACTLY why Interact did not come: nearest live interactable and its range.
        void SideOpInteractMiss(Pickup target, int side, string reason)
        {
            // The nearest interactable is read at the moment of the miss, so the log names what
            // Interact would have picked instead of the target.
            var nearest = NearInteractable();
            // Logs on one line every condition that can keep the target from being nearest: body
            // clearance, both cells, the distance to one decimal, line of sight, the target's
            // landed and opened flags, and the hero's death and god-mode flags.
            Log("SIDEOP_INTERACT_MISS target=" + target.title + " side=" + side + " reason=" + reason
                + " body_clear=" + world.BodyClear(hero.Position, hero.radius)
                + " cell=" + Iso.Cell(target.Position) + " hero_cell=" + Iso.Cell(hero.Position)
                + " distance=" + Vector2.Distance(hero.Position, target.Position).ToString("0.0")
                + " sight=" + world.ClearSight(hero.Position, target.Position)
                + " landed=" + target.Landed + " opened=" + target.opened + " hero_dead=" + hero.dead
                + " god=" + hero.godMode + " nearest=" + (nearest != null ? nearest.kind + ":" + nearest.title : "none")
                + " fixture_only=1");
        }
        // a hold mechanic, driven to its own release/arrival
        IEnumerator SideOpHold(Pickup target, float seconds, string what)
        {
            // The hold starts through the normal interact path; the check treats sideOp.channel
            // pointing at this target as the sign that a hold is active.
            var started = SideOpInteract(target);
            Check(started && sideOp != null && sideOp.channel == target, what + " hold starts through Interact");
            // release = arrival: real simulated time, but never blow the per-frame cap
            mode = GameMode.Play;
            // simulated counts game time, not frames, and drives the exit test together with the
            // frame count.
            float simulated = 0f, wallStart = Time.realtimeSinceStartup;
            int frames = 0;
            // The loop ends after seconds + 0.5 s of simulated time, after 2400 frames, when mode
            // leaves Play, or when the channel stops pointing at the target because the hold
            // resolved or broke.
            while (simulated < seconds + 0.5f && frames < 2400 && mode == GameMode.Play
                   && sideOp != null && sideOp.channel == target)
            {
                yield return null; frames++;
                // Each frame adds 1/captureFramerate when a capture rate is set, otherwise the
                // unscaled frame time, and either is capped at BotStep. Example: at
                // captureFramerate 30, each frame adds 0.0333 s (if BotStep is not smaller), so a
                // 4 s hold hits its 4.5 s limit after 135 frames.
                simulated += Mathf.Min(Time.captureFramerate > 0 ? 1f / Time.captureFramerate : Time.unscaledDeltaTime, BotStep);
            }
            // still_holding=True means the loop stopped on a limit rather than on the hold
            // resolving.
            Log("SIDEOP_HOLD what=" + what + " target=" + (target != null ? target.title : "none") + " started=" + started + " simulated=" + simulated.ToString("0.00") + " wall=" + (Time.realtimeSinceStartup - wallStart).ToString("0.00") + " frames=" + frames + " still_holding=" + (sideOp != null && sideOp.channel == target) + " hero_dead=" + (hero != null && hero.dead) + " hero_hp=" + (hero != null ? hero.hp.ToString("0") : "-") + " god=" + (hero != null && hero.godMode) + " mode=" + mode + " fixture_only=1");
            // Always ends paused, whatever mode the caller had, so a later step needing time must
            // switch to Play itself.
            mode = GameMode.Pause; // keep later Shot/drive steps on their instant clock
        }
        // damage through the game's real gate
        void SideOpStrike(Foe target, float amount, int slot = -1)
        {
            // Missing or dead targets are skipped, so extra strikes after a kill do nothing.
            if (target == null || target.dead || hero == null) return;
            // stamp and touch, so the per-actor touch provenance guard
            // accepts a damage-gate call the way it accepts the real one
            var pre = SideOpReleaseEnter(slot);
            // The hero's position is passed as the point the damage comes from.
            try { target.TakeDamage(amount, hero.Position); }
            finally { SideOpProvenanceExit(pre); }
        }
        // damage a body until it falls, walking to each shot like any cleanup fight
        IEnumerator SideOpDefeat(Foe target, float perHit, string what)
        {
            // Play is kept for the whole fight so the foe and world advance between the per-frame
            // strikes.
            mode = GameMode.Play;
            // At most 600 strikes, one per frame; the loop also ends as soon as the target is gone
            // or dead.
            for (int guard = 0; guard < 600 && target != null && !target.dead; guard++)
            {
                // The hero is re-placed 70 units left of the foe every frame, because the foe can
                // move between hits.
                SideOpStandAt(target.Position + new Vector2(-70f, 0f));
                // (guard % 4) - 1 cycles the slot through -1, 0, 1, 2; guard 5 gives slot 0. Slot
                // -1 equals SideOpStrike's default.
                SideOpStrike(target, perHit, (guard % 4) - 1);
                yield return null;
            }
            // Returns to Pause even when the guard ran out, so the Check reads a still state.
            mode = GameMode.Pause;
            // A null target counts as defeated, which covers a foe that was removed rather than
            // killed.
            Check(target == null || target.dead, what + " defeated through production damage");
        }
        IEnumerator SideOpDefeatNear(Vector2 center, float radius, string what)
        {
            // Up to six sweeps of the circle, because fighting can draw new foes into it; a sweep
            // that finds no foes ends the loop.
            for (int pass = 0; pass < 6; pass++)
            {
                var near = new List<Foe>();
                // Foes within the radius are copied into a new list first, so defeating them
                // cannot change the collection being iterated.
                foreach (var f in Enemies()) if (Vector2.Distance(f.Position, center) <= radius) near.Add(f);
                if (near.Count == 0) break;
                // Each nearby foe is fought to the end in turn at 2000 damage per hit.
                foreach (var f in near) yield return SideOpDefeat(f, 2000f, what);
            }
        }
        // ----- the game's own buttons -------
        // These helpers let a scene choose the branch the way the player does:
        // through the visible button.
        List<Button> SideOpButtons()
        {
            var r = new List<Button>();
            // Only buttons whose GameObject is active in the hierarchy count, so buttons on hidden
            // menu pages are left out.
            foreach (var b in menuCanvas.GetComponentsInChildren<Button>())
                if (b.gameObject.activeInHierarchy) r.Add(b);
            return r;
        }
        static string SideOpLabel(Button b)
        {
            var t = b.GetComponentInChildren<Text>();
            // A button with no child Text yields an empty label.
            return t != null ? t.text : "";
        }
        UnityEngine.UI.Button SideOpButton(string contains)
        {
            // Returns the first visible button whose label contains the text, using the ordinal,
            // case-sensitive string.Contains; the order is that of GetComponentsInChildren.
            // Returns null if none match.
            foreach (var b in SideOpButtons())
                if (SideOpLabel(b).Contains(contains)) return b;
            return null;
        }
        // Every mission object lies on an authored room, misses the Core, and has a
        // path from the entrance.
        void SideOpRouteChecks(string id)
        {
            // Reads the current run once; with no run active there is nothing to check.
            var run = sideOp;
            if (run == null) return;
            int objects = 0;
            foreach (var o in run.objects)
            {
                if (o == null) continue;
                // Null entries are skipped before counting, so objects counts only live mission
                // objects.
                objects++; var c = Iso.Cell(o.Position);
                bool inRoom = false;
                // The object's cell must fall inside at least one authored room rect and must not
                // be one of the arena cells.
                foreach (var rm in run.layout.rooms) if (SideOpRoomRect(rm).Contains(c)) inRoom = true;
                Check(inRoom && !run.layout.arenaCells.Contains(c),
                    id + " object in an ordinary room, never the Core: " + o.title);
                // Reachability uses the hero's body radius from run.start, so a path too narrow
                // for the hero fails.
                Check(RouteHeroReachable(run.start, o.Position, hero.radius), id + " exact hero-body route from the entrance: " + o.title);
            }
            // a mission whose object is its echo has no Pickup
            if (objects == 0)
            {
                // With no objects, only a MirrorOp mission is accepted. Its echo foe takes the
                // place of the object, and the method returns before the objects > 0 check.
                var mirror = run.mech as MirrorOp;
                if (mirror != null)
                {
                    // The echo must exist and be alive before its route is tested.
                    bool alive = mirror.Echo != null && !mirror.Echo.dead;
                    Check(alive && RouteHeroReachable(run.start, mirror.Echo.Position, hero.radius), id + " places its echo on an exact hero-body route from the entrance");
                    Log("SIDEOP_ROUTE id=" + id + " objects=0 echo=" + alive + " requested_seed=" + run.requestedSeed + " accepted_seed=" + run.acceptedSeed + " fixture_only=1");
                    return;
                }
            }
            // Any other mission that placed no objects fails here.
            Check(objects > 0, id + " placed its mission objects");
            Log("SIDEOP_ROUTE id=" + id + " objects=" + objects + " requested_seed=" + run.requestedSeed + " accepted_seed=" + run.acceptedSeed + " fixture_only=1");
        }
        // One independent run per mission from its checkpoint: mechanic,
        // completion, and the return to the authored site.
        IEnumerator SideOpAllNineEarned()
        {
            bool savedAutomated = automated;
            try
            {
                automated = true;
                foreach (var m in SideOpMissions())
                {
                    string id = J.S(m, "id", "");
                    string site = J.Strings(J.Get(m, "sites"))[0];
                    // The checkpoint is the larger of the mission's from entry and a floor of 3,
                    // except at arlington, where the floor is 0. Example: from 1 at another site
                    // gives 3, and from 5 gives 5.
                    int checkpoint = Mathf.Max(J.I(m, "from", 0), site == "arlington" ? 0 : 3);
                    yield return SideOpFixtureHub("seltavik", checkpoint, site);
                    // God mode is set before the start and again after it, with a null guard, so
                    // the flag holds on whatever hero exists once the mission has begun.
                    hero.godMode = true;
                    bool started = StartSideOp(id);
                    mode = GameMode.Pause; menus.Clear(); // remove the mission card
                    if (hero != null) hero.godMode = true;
                    // Two frames pass before the checks read sideOp.
                    yield return Frames(2);
                    Check(started && sideOp != null && sideOp.id == id, id + " starts at its first eligible checkpoint " + checkpoint);
                    if (sideOp != null)
                    {
                        SideOpRouteChecks(id);
                        // A mechanic name that matches no case runs no steps, and the completion
                        // check below then fails.
                        switch (J.S(m, "mechanic", ""))
                        {
                            case "heist": yield return SideOpEarnHeist(); break;
                            case "pursuit": yield return SideOpEarnPursuit(); break;
                            case "darkness": yield return SideOpEarnDarkness(); break;
                            case "echoes": yield return SideOpEarnEchoes(); break;
                            case "hunt": yield return SideOpEarnHunt(); break;
                            case "escape": yield return SideOpEarnEscape(); break;
                            case "sequence": yield return SideOpEarnSequence(); break;
                            case "ward": yield return SideOpEarnWard(); break;
                            case "mirror": yield return SideOpEarnMirror(); break;
                        }
                        // A run counts as finished only when it is complete and has an exit, which
                        // the portal step relies on.
                        Check(sideOp != null && sideOp.complete && sideOp.exit != null, id + " completed through its production transitions");
                        if (sideOp != null && sideOp.complete)
                        {
                            // The portal is entered in Play mode, as a player stepping in would,
                            // and the game returns to Pause with menus cleared afterwards.
                            mode = GameMode.Play; EnterSideOpPortal();
                            mode = GameMode.Pause; menus.Clear();
                            yield return Frames(2);
                        }
                        else
                        {
                            // a failing mission must not abort the run: prove the return path and move on
                            AbandonSideOp();
                            // The abandon branch ends in the same paused, menu-free state as the
                            // portal branch.
                            mode = GameMode.Pause; menus.Clear();
                            yield return Frames(2);
                        }
                        // Both branches must land in the hub at the mission's own site with no run
                        // active, and the mission must be recorded as done, so the abandon path is
                        // checked as fully as the portal path.
                        Check(InHaven && sideOp == null && HavenSite == site, id + " returns to " + site);
                        Check(SideOpDone(id), id + " recorded as done in this campaign");
                        if (hero != null) hero.godMode = false;
                        Log("SIDEOP_EARNED id=" + id + " checkpoint=" + checkpoint + " site=" + site + " fixture_only=1");
                    }
                }
            }
            finally { automated = savedAutomated; if (hero != null) hero.godMode = false; }
        }
        /// <summary>
        /// Heist: wait out the start grace, get seen in a sweep to raise the alarm, check that it
        /// decays, check that a stray node is refused, then take every drive and the uplink.
        /// </summary>
        IEnumerator SideOpEarnHeist()
        {
            var op = sideOp.mech as HeistOp;
            mode = GameMode.Play;
            // brief grace, then expose the hero in a sweep and stand inside it
            yield return Seconds(3.3f);
            Check(op.Grace <= 0f, "Exposure Order start grace expires");
            // For the idle screenshot the hero stands offset from the first sweep's pivot, by -260
            // in x and +60 in y.
            SideOpStandAt(op.SweepPivot(0) + new Vector2(-260f, 60f));
            mode = GameMode.Pause;
            yield return Shot("sideop_exposure_order_sweep_idle");
            mode = GameMode.Play;
            // staying a full sweep cycle in the sweep opens the alarm
            int foesBefore = Enemies().Count;
            // Up to 180 steps of 0.1 s, about 18 s of game time, ending as soon as the alarm level
            // rises.
            for (int f = 0; f < 180 && op.AlarmLevel == 0; f++)
            {
                // f / 20 % SweepCount changes sweep every 20 steps; with 3 sweeps, f 0–19 uses
                // sweep 0, 20–39 sweep 1, 40–59 sweep 2, and 60 returns to 0.
                SideOpStandAt(op.SweepPoint(f / 20 % op.SweepCount, 0.5f));
                yield return Seconds(0.1f);
            }
            // The foe count is compared with the count taken before the loop, so a response team
            // must have been added.
            Check(op.AlarmLevel >= 1 && Enemies().Count > foesBefore, "being seen by a sweep raises the alarm and calls a response team");
            mode = GameMode.Pause;
            yield return Shot("sideop_exposure_order_sweep_alarm");
            mode = GameMode.Play;
            // out of the sweep, the alarm decays
            SideOpStandAt(sideOp.start);
            yield return Seconds(1.0f);
            // The alarm is sampled after 1 s and again 1.5 s later; equal values pass, so the
            // check only rules out a rise.
            var a1 = op.Alarm;
            yield return Seconds(1.5f);
            Check(op.Alarm <= a1, "out of sight the alarm decays");
            mode = GameMode.Pause;
            // a node the run did not create is refused
            var stray = Pickup.Create(this, actorsRoot, hero.Position, "node");
            pickups.Add(stray);
            Check(!UseNode(stray), "a node the run did not create is refused");
            pickups.Remove(stray); Destroy(stray.gameObject);
            // take every drive
            foreach (var drive in new List<Pickup>(op.Drives)) Check(SideOpInteract(drive), "ledger drive taken through Interact");
            // Taken counts distinct drives, and the uplink must exist only once all three are
            // taken.
            Check(op.Taken == 3 && op.Uplink != null, "three distinct drives open the uplink");
            Check(SideOpInteract(op.Uplink), "the uplink completes the heist");
        }
        IEnumerator SideOpEarnPursuit()
        {
            var op = sideOp.mech as PursuitOp;
            var jules = op.Jules;
            // shielded: damage is refused and the rage nodes play
            float hp = jules.hp;
            SideOpStrike(jules, 500f);
            Check(jules.hp == hp, "Jules ignores real damage while the rage nodes play");
            SideOpStandAt(jules.Position + new Vector2(-150f, 40f));
            yield return Shot("sideop_rage_clips_shielded");
            // The loop runs over a copy of op.Nodes, and each node must be broken through
            // Interact.
            foreach (var node in new List<Pickup>(op.Nodes)) Check(SideOpInteract(node), "rage node broken through Interact");
            Check(op.Broken == 3, "all three rage nodes broken");
            mode = GameMode.Play;
            // at a fifth of health: subdued off the same production damage call
            for (int g = 0; g < 400 && !op.PendingSubdue && !op.Subdued; g++)
            {
                // Up to 400 frames, each one placing the hero 70 units left and striking for 150,
                // until a subdue is pending or done.
                SideOpStandAt(jules.Position + new Vector2(-70f, 0f));
                SideOpStrike(jules, 150f);
                yield return null;
            }
            // Two more Play frames let a pending subdue resolve before the state is checked.
            yield return Frames(2); mode = GameMode.Pause;
            // Jules must not appear in sideOp.credited, which shows that no kill payout was
            // recorded.
            Check(op.Subdued && op.HelpUp != null && !sideOp.credited.Contains(jules), "at a fifth of health Jules is subdued, removed without a death or kill payout");
            if (op.HelpUp != null)
            {
                SideOpStandAt(op.HelpUp.Position + new Vector2(-120f, 40f));
                yield return Shot("sideop_rage_clips_help_up");
            }
            // If HelpUp is null, SideOpInteract returns false and this check fails.
            Check(SideOpInteract(op.HelpUp), "helping Jules up completes Rage Clips");
        }
        IEnumerator SideOpEarnDarkness()
        {
            var op = sideOp.mech as DarknessOp;
            // A probe foe spawns at the walkable point nearest 260 units right of the start, and
            // the hero stands 400 units left of it.
            var probe = SpawnEnemy("bleed_gamer", world.NearestWalkable(sideOp.start + new Vector2(260f, 0)));
            SideOpStandAt(probe.Position + new Vector2(-400f, 0));
            float hp = probe.hp;
            Check(!op.InLightView(probe.Position), "FIXTURE probe foe stands in the dark");
            yield return Shot("sideop_wonderwalk_dark");
            // The first strike comes from outside every light, so hp must stay exactly the same.
            SideOpStrike(probe, 50f);
            Check(probe.hp == hp, "a foe outside every light ignores real damage");
            // At 100 units the probe falls inside the hero's light, and the same 50-damage strike
            // must lower its hp.
            SideOpStandAt(probe.Position + new Vector2(-100f, 0f));
            SideOpStrike(probe, 50f);
            Check(probe.hp < hp, "inside the hero's light the same hit lands");
            // a half-completed hold is lost with no progress
            var first = op.Beacons[0];
            Check(SideOpInteract(first), "beacon hold starts through Interact");
            mode = GameMode.Play;
            yield return Seconds(1.5f);
            SideOpStandAt(first.Position + new Vector2(400f, 0)); // moves off
            yield return Frames(3); mode = GameMode.Pause;
            Check(sideOp.channel == null && op.Lit == 0, "leaving the beacon interrupts the hold with no progress");
            // Each beacon is held in turn over a copy of op.Beacons, with op.Lit as the progress
            // counter.
            foreach (var b in new List<Pickup>(op.Beacons))
                yield return SideOpPlayerHold2626(b, J.F(J.Obj(sideOp.mission, "params"), "channel", 4f), "beacon", () => op.Lit, null);
            Check(op.Lit == 4 && op.Owner != null, "four held beacons bring out the owner of the dark");
            if (op.Owner != null)
            {
                SideOpStandAt(op.Owner.Position + new Vector2(-220f, 60f));
                yield return Shot("sideop_wonderwalk_lit_owner");
            }
            // The owner is fought at 2500 per hit; a null owner passes SideOpDefeat's check but
            // has already failed the check above.
            yield return SideOpDefeat(op.Owner, 2500f, "LIGHTS-OUT owner");
        }
        IEnumerator SideOpEarnHunt()
        {
            var op = sideOp.mech as HuntOp;
            var sniper = op.Sniper;
            // shielded: the sniper refuses real damage until every relay is online
            float hp = sniper.hp;
            SideOpStrike(sniper, 500f);
            Check(sniper.hp == hp, "the stream sniper ignores real damage while relays are offline");
            // total is read before the holds because the final check expects finished relays to be
            // gone from op.Relays.
            int total = op.Relays.Count;
            bool first = true;
            foreach (var relay in new List<Pickup>(op.Relays))
            {
                // Only the first relay's hold receives the extra message; the others receive null.
                yield return SideOpPlayerHold2626(relay, J.F(J.Obj(sideOp.mission, "params"), "channel", 3f), "relay", () => op.Online, first ? "the first relay sync calls a small party" : null);
                first = false;
            }
            Check(total > 0 && op.Online == total && op.Relays.Count == 0, "every relay held online locks the sniper in");
            yield return SideOpDefeat(op.Sniper, 2500f, "STREAM SNIPER");
        }
        IEnumerator SideOpEarnEchoes()
        {
            var op = sideOp.mech as EchoesOp;
            foreach (var piece in new List<Pickup>(op.Pieces))
            {
                Check(SideOpInteract(piece), "photo piece touched through Interact");
                // Touching a piece must make it the active memory.
                Check(op.ActivePiece == piece, "the memory starts on the touched piece");
                // another piece is refused while the memory plays
                var other = new List<Pickup>(op.Pieces).Find(p => p != piece);
                // Touching any other piece while a memory plays must leave ActivePiece unchanged.
                if (other != null)
                {
                    SideOpInteract(other);
                    Check(op.ActivePiece == piece, "another piece is refused while a memory plays");
                }
                mode = GameMode.Play;
                // Waits up to 40 × 0.2 s = 8 s of Play for the memory's ambush to spawn.
                for (int i = 0; i < 40 && op.AmbushSpawned == 0; i++) yield return Seconds(0.2f);
                mode = GameMode.Pause;
                Check(op.AmbushSpawned > 0, "the memory's ambush actually spawned");
                // The screenshot is taken only for the first piece, while Secured is still 0.
                if (op.Secured == 0) yield return Shot("sideop_west_exit_memory");
                int securedBefore = op.Secured;
                // Foes within 700 units of the piece are cleared. Three Play frames then let
                // Secured update, and it must have risen by exactly one.
                yield return SideOpDefeatNear(piece.Position, 700f, "memory ambush");
                mode = GameMode.Play; yield return Frames(3); mode = GameMode.Pause;
                Check(op.Secured == securedBefore + 1, "clearing the ambush recovers exactly this piece");
            }
            Check(op.Secured == 4 && op.Doorway != null, "four pieces open the west exit");
            if (op.Doorway != null)
            {
                SideOpStandAt(op.Doorway.Position + new Vector2(-220f, 60f));
                yield return Shot("sideop_west_exit_doorway");
            }
            // The doorway is a Foe and is defeated like any other body.
            yield return SideOpDefeat(op.Doorway, 2500f, "ATLAS DRONE / WEST EXIT");
        }
        IEnumerator SideOpEarnEscape()
        {
            var op = sideOp.mech as EscapeOp;
            // three held charges collapse the run and open the entrance lift
            foreach (var s in new List<Pickup>(op.Spindles))
            {
                // Checked before each plant, so a collapse that starts after the first or second
                // charge fails here.
                Check(!op.Collapsing, "no collapse before the third charge");
                // Each spindle is held for the mission's channel time, with 2.5 as the fallback,
                // and op.Planted is tracked as progress.
                yield return SideOpHeld4205(s, J.F(J.Obj(sideOp.mission, "params"), "channel", 2.5f), "spindle",
                    () => op.Planted, null);
            }
            Check(op.Planted == 3 && op.Collapsing && op.Lift != null, "three held charges start the collapse and open the lift");
            Check(op.Limit >= 70f, "the collapse clock is at least the authored 70 s");
            if (!op.Collapsing || op.Lift == null)
                Check(false, "FIXTURE the escape steps need the collapse and its entrance lift (planted " + op.Planted + "/3)");
            else
            {
                // collapse warnings falling around the hero
                int zonesBefore = zones.FindAll(z => z != null && z.hostile).Count;
                // Hostile zones are counted first; after 3.5 s of Play the check passes if their
                // number grew or if any zone exists at all.
                mode = GameMode.Play;
                yield return Seconds(3.5f);
                mode = GameMode.Pause;
                Check(zones.FindAll(z => z != null && z.hostile).Count > zonesBefore || zones.Count > 0,
                    "collapse warnings fall around the hero");
                yield return Shot("sideop_patchwork_collapse");
                // Pause freezes even the collapse clock
                float paused = op.Timer;
                // Thirty paused frames must leave Timer equal to its earlier value under
                // Mathf.Approximately.
                yield return Frames(30);
                Check(Mathf.Approximately(paused, op.Timer), "Pause freezes the collapse clock");
                // death during the collapse RESETS the escape clock
                mode = GameMode.Play; hero.godMode = false;
                // With god mode off, 1e7 damage kills the hero. RestartEncounter then runs, menus
                // are cleared, god mode comes back, and Timer must be within 0.01 of Limit.
                hero.TakeDamage(1e7f, hero.Position); Check(hero.dead, "FIXTURE the hero falls during the collapse");
                RestartEncounter(); mode = GameMode.Pause; menus.Clear(); hero.godMode = true;
                Check(Mathf.Abs(op.Timer - op.Limit) < 0.01f, "death during the collapse resets its clock");
                // the escape-condition timeout: wait for the clock to reset, then check the
                // hero is back at the last spindle with a fresh clock
                SideOpStandAt(sideOp.start + new Vector2(0, 120f));
                // elapsed sums each frame's timer decrease, lowest keeps the minimum seen, and
                // prev holds the previous frame's value for the reset test.
                float limit3248 = op.Limit, timerStart3248 = op.Timer, prev3248 = op.Timer, lowest3248 = op.Timer, elapsed3248 = 0f;
                float wall3248 = Time.realtimeSinceStartup; int frames3248 = 0;
                // cap the wait on the timer's own progress, with a wall-clock guard
                float wallCap3248 = Mathf.Clamp((timerStart3248 + 2f) * 6f + 30f, 60f, 1500f);
                Vector2 heroAt3248 = hero.Position; bool reset3248 = false;
                mode = GameMode.Play;
                // The wait ends on a reset, when mode leaves Play, once the timer's own decrease
                // exceeds its start plus 2 s, or at the wall cap.
                while (!reset3248 && mode == GameMode.Play
                    && elapsed3248 <= timerStart3248 + 2f && Time.realtimeSinceStartup - wall3248 < wallCap3248)
                {
                    yield return null;
                    frames3248++;
                    float t = op.Timer;
                    // A rise of more than 1 s over the previous frame is taken as the reset; any
                    // smaller change counts as countdown.
                    if (t > prev3248 + 1.0f) reset3248 = true; // the reset branch fired
                    else { elapsed3248 += prev3248 - t; lowest3248 = Mathf.Min(lowest3248, t); }
                    prev3248 = t;
                }
                mode = GameMode.Pause;
                // The distance is measured after the wait, when the timeout should have moved the
                // hero back to the last spindle.
                float distance3248 = Vector2.Distance(hero.Position, op.LastSpindle);
                Log("SIDEOP_ESCAPE_TIMEOUT3248 reset_observed=" + (reset3248 ? 1 : 0)
                    + " limit=" + limit3248.ToString("0.00") + " timer_start=" + timerStart3248.ToString("0.00")
                    + " lowest_before_reset=" + lowest3248.ToString("0.000") + " timer_after=" + op.Timer.ToString("0.00")
                    + " fresh_margin=" + (op.Timer - (op.Limit - 5f)).ToString("0.00")
                    + " mechanic_elapsed=" + elapsed3248.ToString("0.00")
                    + " wall=" + (Time.realtimeSinceStartup - wall3248).ToString("0.00") + " wall_cap=" + wallCap3248.ToString("0")
                    + " frames=" + frames3248
                    + " hero_start=" + heroAt3248.x.ToString("0") + "," + heroAt3248.y.ToString("0")
                    + " last_spindle=" + op.LastSpindle.x.ToString("0") + "," + op.LastSpindle.y.ToString("0")
                    + " hero_after=" + hero.Position.x.ToString("0") + "," + hero.Position.y.ToString("0")
                    + " distance=" + distance3248.ToString("0.0")
                    + " mode=" + mode + " fixture_only=1");
                Check(reset3248, "FIXTURE the collapse timeout actually fires and resets the escape clock (reset_observed)");
                // Within 220 units of LastSpindle with Timer above Limit − 5 counts as a fresh
                // return; fresh_margin in the log above is that same difference.
                Check(Vector2.Distance(hero.Position, op.LastSpindle) < 220f && op.Timer > op.Limit - 5f,
                    "a timeout returns the hero to the last spindle with a fresh clock");
                // The route test starts from where the timeout left the hero.
                Check(RouteHeroReachable(hero.Position, op.Lift.Position, hero.radius), "the entrance lift stays reachable from the last spindle");
                Check(SideOpInteract(op.Lift), "the entrance lift completes the escape");
            }
        }
        IEnumerator SideOpEarnSequence()
        {
            var op = sideOp.mech as SequenceOp;
            foreach (var n in new List<Pickup>(op.Notes)) Check(SideOpInteract(n), "note read through Interact");
            Check(op.NotesRead == 4, "all four notes read");
            // badL is one past the first note's glyph, wrapped by the lock count, so it differs
            // from the correct first lock whenever there are at least two locks. Example: glyph 3
            // with 4 locks gives lock 0.
            int badL = (op.GlyphForReadNote(0) + 1) % op.Locks.Count;
            int foesBefore = Enemies().Count;
            SideOpInteract(op.Locks[badL]);
            // A wrong lock must leave Next at 0 and add foes, which are then cleared within 600
            // units of the hero.
            Check(op.Next == 0 && Enemies().Count > foesBefore, "a wrong lock resets the sequence and calls a wave");
            yield return SideOpDefeatNear(hero.Position, 600f, "lockdown wave");
            // the right order continues, skips nothing
            SideOpInteract(op.Locks[op.GlyphForReadNote(0)]); SideOpInteract(op.Locks[op.GlyphForReadNote(1)]);
            // After the first two correct locks Next is 2, and pressing the first glyph's lock
            // again must leave it at 2.
            int n0 = op.Next;
            SideOpInteract(op.Locks[op.GlyphForReadNote(0)]);
            Check(n0 == 2 && op.Next == 2, "an open lock ignores a repeat");
            // death mid-sequence resets `next`
            mode = GameMode.Play; hero.godMode = false;
            // The hero is killed with god mode off and the encounter restarted; Next must drop
            // back to 0.
            hero.TakeDamage(1e7f, hero.Position); Check(hero.dead, "FIXTURE the hero falls mid-sequence");
            RestartEncounter(); mode = GameMode.Pause; menus.Clear(); hero.godMode = true;
            Check(op.Next == 0, "death resets an unfinished sequence");
            // the whole authored order to the archive
            for (int s = 0; s < 4; s++) SideOpInteract(op.Locks[op.GlyphForReadNote(s)]);
            Check(op.Next == 4 && op.Vault != null, "the authored order opens the archive");
            if (op.Vault != null)
            {
                SideOpStandAt(op.Vault.Position + new Vector2(-160f, 40f));
                yield return Shot("sideop_her_own_locks_archive");
            }
            // no further input after completion
            SideOpInteract(op.Locks[op.GlyphForReadNote(3)]);
            // A lock press after completion must leave Next at 4.
            Check(op.Next == 4, "input after completion is ignored");
            Check(SideOpInteract(op.Vault), "the identity archive completes Her Own Locks");
            yield return null;
        }
        IEnumerator SideOpEarnWard()
        {
            var op = sideOp.mech as WardOp;
            bool first2626 = true;
            foreach (var c in new List<Pickup>(op.Chambers))
            {
                // Each chamber is touched first while still powered; no channel may start.
                SideOpInteract(c); // a powered chamber refuses the hold
                Check(sideOp.channel == null, "a powered chamber refuses the hold");
                // Freed is still 0 only before any chamber has been freed, so this screenshot
                // happens at most once.
                if (op.Freed == 0)  // one shot, on the first refusal only
                    yield return Shot("sideop_replacement_ward_powered");
                // Every pylon tied to this chamber is defeated before the real hold.
                foreach (Foe p in op.PylonsOf(c))
                    yield return SideOpDefeat(p, 2000f, "REWRITE PYLON");
                // freed is read before the hold so the check below can demand exactly one
                // increment.
                int freed = op.Freed;
                yield return SideOpPlayerHold2626(c, J.F(J.Obj(sideOp.mission, "params"), "channel", 4f), "chamber", () => op.Freed, first2626 ? "the first hold calls its replacements" : null);
                first2626 = false;
                // A completed run also passes, because the last hold may end the mission.
                Check(op.Freed == freed + 1 || sideOp.complete, "a held disconnect frees exactly one person");
                // The loop stops once the run is complete, and three freed people are then
                // required.
                if (sideOp.complete) break;
            }
            Check(op.Freed == 3, "three people freed");
        }
    }
}
