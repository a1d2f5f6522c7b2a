/*
 * Runs each frame's upkeep for three heroes' signature mechanics, then places and tints the
 * "angela" staff, applies attire colours and drops sold items from the backpack. The Tick methods
 * take the frame delta, count their own timers down toward zero, and compare list entries against
 * sigClock, which serves as an absolute clock for expiry. Collections keyed by Foe or Drone are
 * looped over a copy, so dead or destroyed keys can be removed mid-loop. SetupStaff builds the
 * staff renderers and then calls PresentEquipment. PresentEquipment works out the staff tip,
 * stores it in staffTip for CastOrigin to read, and passes it to the shader through StormMask.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;

namespace SeltaVik {
    // A hero in the field: the per-frame signature machinery, the staff's presentation, attire and selling.
    public partial class Hero : Actor {

        // ── DARIUS — the Radiant Paladin.
        void TickDarius(float dt) {
            Decay(dazzled, dt);
            Decay(witnessed, dt);
            // Clamped at zero so the window never goes negative however long the frame.
            judgmentWindow = Mathf.Max(0, judgmentWindow - dt);
            if (bellPending) {                              // one toll, whoever salvoed it
                // The flag is cleared before the toll, so any number of requests in one frame give
                // a single nova.
                bellPending = false;
                // The nova has a radius of 190 and deals 70% of ShotPower.
                game.Zone(Position, 190, ShotPower * 0.7f, 0, 0.2f, false, "nova", "holy");
                // Each foe in the same 190 radius has its dazzled entry set to 3, which overwrites
                // any earlier value instead of adding to it.
                foreach (var f in SigAround(Position, 190)) dazzled[f] = 3;
                game.Burst(Position + new Vector2(0, 40), 190, Sun, 0.5f, 4, 0, false, false);
            }
            if (bulwarkActive && wardTime <= 0) {           // the hold ran out: what it stored comes due
                bulwarkActive = false;
                // The payout is the smaller of six times Power and half the stored amount: with
                // Power 10 and 200 stored, that is min(60, 100) = 60. Nothing fires if nothing was
                // stored.
                if (bulwarkStored > 0) game.Zone(Position, 190, Mathf.Min(Power() * 6, bulwarkStored * 0.5f), 0, 0.2f, false, "nova", "holy");
            }
            if (Sig("hallowed_stand")) {                    // standing a still second hallows the ground
                // Still means moving less than 20 units per second, scaled to this frame by dt.
                bool still = (Position - lastSigPosition).magnitude < 20 * dt;
                // Any frame of movement resets the count to zero.
                stillTime = still ? stillTime + dt : 0;
                // A new patch starts only when none is active, so standing still longer does not
                // restart the 4 seconds.
                if (stillTime >= 1 && hallowedTime <= 0) {
                    hallowedTime = 4; hallowedAt = Position;
                    // The old effect is ended before a new one is made, so effects do not pile up.
                    EndFx(ref hallowedFx);
                    hallowedFx = Fx(Position, Art.Tile(4), Sun, 220, 2);
                }
            }
            if (hallowedTime > 0) {
                hallowedTime -= dt;
                // Heals 1% of max HP per second within 110 of the patch, capped at maxHp: with
                // maxHp 500, that is 5 HP per second.
                if (Vector2.Distance(Position, hallowedAt) < 110) hp = Mathf.Min(maxHp, hp + maxHp * 0.01f * dt);
                if (hallowedTime <= 0) EndFx(ref hallowedFx);
            }
            holyPath.RemoveAll(h => h.expires <= sigClock);  // walking the holy path heals
            // The break means overlapping path spots still heal only 1% per second, not once per
            // spot.
            foreach (var h in holyPath) if (Vector2.Distance(h.spot, Position) < 60) {
                hp = Mathf.Min(maxHp, hp + maxHp * 0.01f * dt); break;
            }
            if (!InProtocol) {                               // when the protocol lets go, the overflow and second sun do too
                protocolOverflow = 0;
                if (secondSun) { secondSun = false; EndFx(ref sunFx); }
            } else if (sunFx != null) sunFx.Place(Position, 0);
            if (InProtocol && Sig("endless_conviction")) {   // cooldowns run faster while the protocol holds
                // Takes 2·dt off cooldown slots 0–3, clamped at zero; slot 4 is left alone.
                for (int i = 0; i < 4; i++) cooldowns[i] = Mathf.Max(0, cooldowns[i] - 2 * dt);
            }
            if (fortress) {                                 // the Living Fortress overtime
                // Overtime lasts only while resource remains and the signature is held. It drains
                // 8 per second, so 40 resource gives 5 seconds.
                if (resource > 0 && Sig("living_fortress")) {
                    Protect(0.4f, 0.25f);
                    resource = Mathf.Max(0, resource - 8 * dt);
                } else fortress = false;
            }
            // A returnAt of zero means no return is scheduled; otherwise it fires once sigClock
            // reaches it.
            if (returnAt > 0 && sigClock >= returnAt) {      // the charged return, a breath later
                returnAt = 0;
                // The direction runs from returnFrom to where the hero stands now, so the shot
                // flies back to the hero. If the two points coincide, Unity's normalized gives a
                // zero vector.
                Vector2 dir = (Position - returnFrom).normalized;
                game.Shoot(returnFrom, dir, returnDamage, false, 1, false, kind).skillTag = "returning";
                game.Burst(returnFrom + new Vector2(0, 60), 50, Sun, 0.35f, 4, 0, false, false);
            }
        }

        // ── LYRA — the Mad Robot. Called shots, the drones, the contrail, the scrap and the suit.
        void TickLyraSignature(float dt) {
            calloutTime = Mathf.Max(0, calloutTime - dt);
            // The called target is dropped once it dies or the callout timer runs out.
            if (calledOut != null && (calledOut.dead || calloutTime <= 0)) calledOut = null;
            comboWindow = Mathf.Max(0, comboWindow - dt);
            hypeTime = Mathf.Max(0, hypeTime - dt);
            // A one-frame flag: drones not found in dronesBefore get at least 2 repeats, and any
            // higher repeat count is kept.
            if (doubleDrones) {
                doubleDrones = false;
                foreach (var d in drones)
                    if (d != null && !dronesBefore.Contains(d)) d.repeats = Mathf.Max(d.repeats, 2);
            }
            // Fires only when resource is under 20 and ProcReady("hot_swap", 20) allows it. The
            // blast lands where game.world.Sweep stops along 120 units of facing, and it refunds
            // 40 resource, capped at 100.
            if (Sig("hot_swap") && resource < 20 && ProcReady("hot_swap", 20)) {
                Vector2 spot = game.world.Sweep(Position, Position + facing.normalized * 120, 0);
                SigBlast(spot, 130, Power() * 1.2f, "magic", Plasma);
                resource = Mathf.Min(100, resource + 40);
            }
            if (bannerTime > 0) {                           // the banner draws foes in
                bannerTime -= dt;
                // Bosses are skipped. Lure time is refreshed to 0.2 each frame, so the pull lapses
                // shortly after the banner ends.
                foreach (var f in SigAround(bannerAt, 320)) if (!f.boss) {
                    f.lurePos = bannerAt; f.lureTime = 0.2f;
                }
                if (bannerTime <= 0) EndFx(ref bannerFx);
            }
            // Walks backwards so RemoveAt does not skip entries. The effect is copied to a local
            // because EndFx takes it by ref.
            for (int i = contrail.Count - 1; i >= 0; i--)
                if (contrail[i].expires <= sigClock) { var fx = contrail[i].fx; EndFx(ref fx); contrail.RemoveAt(i); }
            if (contrail.Count > 0) {
                // Gives 10 resource per second, capped at 100, while near any contrail spot; the
                // break stops several spots from stacking.
                foreach (var c in contrail) if (Vector2.Distance(c.spot, Position) < 60) {
                    resource = Mathf.Min(100, resource + 10 * dt); break;
                }
                // Pulses every 0.4 seconds. The HashSet means a foe covered by several spots is
                // hit once per pulse, for 18% of Power.
                if ((contrailClock -= dt) <= 0) {
                    contrailClock = 0.4f;
                    var hit = new HashSet<Foe>();
                    foreach (var c in contrail) foreach (var f in SigAround(c.spot, 60))
                            if (hit.Add(f)) ProcHit(f, Power() * 0.18f, "magic");
                }
            }
            if (Sig("spare_parts")) {
                // Records the last position of every drone still alive, so a drone that is later
                // destroyed still has a place to drop scrap.
                foreach (var d in drones) if (d != null) droneSeen[d] = d.transform.position;
                // Destroyed Unity objects compare equal to null, so these are the drones gone
                // since last frame. Each drops scrap that lasts 8 seconds, jittered by up to 30
                // units and snapped to walkable ground.
                foreach (var d in new List<Drone>(droneSeen.Keys)) if (d == null) {
                    Vector2 at = game.world.NearestWalkable(droneSeen[d] + Random.insideUnitCircle * 30, 8);
                    droneSeen.Remove(d);
                    scrap.Add((Fx(at, Art.Tile(2), new Color(0.85f, 0.75f, 1), 26, 12), at, sigClock + 8));
                }
                for (int i = scrap.Count - 1; i >= 0; i--) {
                    // Scrap is picked up within 70 units, and both pickup and expiry remove it. A
                    // pickup gives 5 resource, capped at 100, and takes 0.5 seconds off cooldown
                    // slot 4.
                    bool got = Vector2.Distance(scrap[i].spot, Position) < 70;
                    if (got || scrap[i].expires <= sigClock) {
                        if (got) {
                            resource = Mathf.Min(100, resource + 5);
                            cooldowns[4] = Mathf.Max(0, cooldowns[4] - 0.5f);
                            game.Burst(scrap[i].spot + new Vector2(0, 30), 36, Plasma, 0.3f, 3, 0, false, false);
                        }
                        var fx = scrap[i].fx; EndFx(ref fx); scrap.RemoveAt(i);
                    }
                }
            }
            if (Sig("meltdown")) {                          // the suit's closing note
                // wasMech holds last frame's state, so the blast fires only on the frame the hero
                // leaves mech form. It is updated only while the signature is held.
                if (wasMech && !InMech) {
                    game.Zone(Position, 260, SpellPower * 3, 0.3f, 0.2f, false, "meteor", "magic");
                    game.ImpactShake(0.35f);
                }
                wasMech = InMech;
            }
            if (Sig("the_swarm")) {
                foreach (var d in drones) if (d != null) {
                    // A new drone starts its timer at 0.5, so its first shot comes half a second
                    // after it appears and then one per second. The timer resets to 1 even when no
                    // foe is within 400 units.
                    float t = (droneGun.TryGetValue(d, out float v) ? v : 0.5f) - dt;
                    if (t <= 0) {
                        t = 1;
                        Vector2 at = d.transform.position;
                        Foe f = SigNearest(at, 400, null);
                        if (f != null) game.Shoot(at, (f.Position - at).normalized, Power() * 0.3f, false, 0, false, kind).skillTag = "swarm";
                    }
                    droneGun[d] = t;
                }
                // Removes timers left behind by destroyed drones.
                foreach (var d in new List<Drone>(droneGun.Keys)) if (d == null) droneGun.Remove(d);
            }
            if (Sig("boost_combo")) {                           // charges, spent here not in her form
                if (boostCharges < 3) {
                    // Regains one charge every stats.cooldowns[2]·cooldownFactor seconds, up to 3;
                    // any time past the threshold is dropped, not carried over.
                    if ((boostRecharge += dt) >= stats.cooldowns[2] * cooldownFactor) { boostRecharge = 0; boostCharges++; }
                }
                if (boostDash) {
                    if (dashTime <= 0) boostDash = false;
                    else if (!boostRefunded && SigNearest(Position, 55, null) != null) {
                        boostRefunded = true;
                        boostCharges = Mathf.Min(3, boostCharges + 1);
                        cooldowns[2] = Mathf.Min(cooldowns[2], 0.3f);
                    }
                }
            }
            if (Sig("co_op_mode")) {                        // the ghost that follows at her side
                if (holoFx == null) holoFx = Echo(Position, new Color(0.75f, 0.55f, 1, 0.5f));
                // Takes the side perpendicular to facing, and uses right when facing is near zero.
                Vector2 side = facing.sqrMagnitude > 0.01f ? V.Orthogonal(facing.normalized) : Vector2.right;
                // The echo aims for 70 units to the side and 20 behind, clipped by
                // game.world.Sweep, and gets the factor 0.7 while in mech form.
                holoFx.Follow(body, game.world.Sweep(Position, Position + side * 70 - facing.normalized * 20, 0),
                    InMech ? 0.7f : 1f);
            } else EndFx(ref holoFx);
        }

        // ── CODEBREAKER.
        void TickCodebreaker(float dt) {
            // Refills 20 per second up to a cap of 20, so an empty budget is full again in one
            // second.
            privilegeBudget = Mathf.Min(20, privilegeBudget + 20 * dt);
            godTime = Mathf.Max(0, godTime - dt);
            // ProcReady spaces the glow bursts at least 0.25 seconds apart while godTime lasts.
            if (godTime > 0 && ProcReady("god_glow", 0.25f))
                game.Burst(Position + new Vector2(0, 60), 70, Code, 0.3f, 5, 0, false, false);
            Decay(blueScreen, dt);
            Decay(breached, dt);
            // After more than one second without a strike, the stored escalation is released at
            // 10% of Power per level (level 5 gives 0.5×Power) and then reset.
            if (escalation > 0 && sigClock - lastStrike > 1) {          // privilege lapses: the swing
                SigBlast(Position, 170, Power() * 0.1f * escalation, "physical", Code);
                escalation = 0;
            }
            // Loops over a copy so dead or destroyed foes can be removed.
            foreach (var f in new List<Foe>(zeroDay)) if (f == null || f.dead) zeroDay.Remove(f);
            foreach (var f in new List<Foe>(replay.Keys)) {
                if (f == null || f.dead) { replay.Remove(f); continue; }
                if (f.frostStun > 0) continue;                          // slowed, not downed: it stays queued
                // The stored extra damage lands once, and the entry is then removed.
                ProcHit(f, replay[f].extra, "physical");
                game.Burst(f.Position + new Vector2(0, 60), 50, Code, 0.35f, 3, 0, false, false);
                replay.Remove(f);
            }
            if (honeyTime > 0) {
                honeyTime -= dt;
                // Bosses are not lured. The lure is refreshed each frame and lapses 0.2 seconds
                // after the Hotspot ends.
                foreach (var f in SigAround(honeyAt, 320)) if (!f.boss) {
                    f.lurePos = honeyAt; f.lureTime = 0.2f;          // drawn onto the Hotspot
                }
                // On the frame the timer crosses zero, the Hotspot blows for 2.5×Power in a radius
                // of 160.
                if (honeyTime <= 0) {
                    SigBlast(honeyAt, 160, Power() * 2.5f, "physical", Code);
                    EndFx(ref honeyFx);
                }
            }
            if (lagDash) {     // the dash's second half: the seam runs the length of the lunge, not a pulse
                // The flag turns off once 0.35 seconds have passed, but this frame's sweep still
                // runs.
                lagClock += dt;
                if (lagClock > 0.35f) lagDash = false;
                // lagged.Add returns false for foes already caught, so each foe is stunned at most
                // once.
                foreach (var f in SigAround(Position, 70)) if (lagged.Add(f)) {
                    Stun(f, 1f);    // one beat, once per foe
                    game.Burst(f.Position + new Vector2(0, 50), 40, Code, 0.3f, 3, 0, false, false);
                }
            }
            foreach (var f in new List<Foe>(exploits.Keys)) if (f == null || f.dead) exploits.Remove(f);
            foreach (var f in new List<Foe>(infected.Keys)) {    // the infected drag toward a neighbour and strike it once a second
                // The infection timer is counted down inside the condition. Expired or dead
                // entries leave both dictionaries together.
                if (f == null || f.dead || (infected[f] -= dt) <= 0) {
                    infected.Remove(f); infectClock.Remove(f); continue;
                }
                // Passing f excludes the foe itself. With no other foe within 400 units, that
                // infected foe does nothing this frame.
                var to = SigNearest(f.Position, 400, f);
                if (to == null) continue;
                f.lurePos = to.Position; f.lureTime = 0.2f;
                // A new infection starts at 0, so it strikes at once when within 120 units. The
                // clock keeps falling while out of range, so it strikes as soon as it closes in.
                float ic = (infectClock.TryGetValue(f, out float ct) ? ct : 0) - dt;
                if (ic <= 0 && Vector2.Distance(f.Position, to.Position) < 120) {
                    ic = 1;
                    ProcHit(to, Power() * 0.8f, "physical");
                    SigLine(f.Position, to.Position, Code);
                }
                infectClock[f] = ic;
            }
            // The end of the move is noticed when cbMove stops being "kernel" while kernelRunning
            // is still set.
            if (kernelRunning && cbMove != "kernel") {          // the Kernel Panic ended — did it count?
                kernelRunning = false;
                // Loops only after exactly 15 beats and only if not already looped, at 1.5 times
                // the power. After the looped run ends, kernelLooped is set, so the else branch
                // resets instead of looping a third time.
                if (Sig("panic_loop") && kernelBeats == 15 && !kernelLooped) {
                    kernelLooped = true; kernelBeats = 0;       // a clean hold: loop it again, once
                    CbStart("kernel", cbAim, cbPower * 1.5f);
                    kernelRunning = true;
                    game.Toast("PANIC LOOP • Kernel Panic again");
                } else { kernelLooped = false; kernelBeats = 0; }
            } else if (cbMove == "kernel") kernelRunning = true;
            if (Sig("total_rollback")) {        // the standing record Rewrite History rolls back to
                if ((snapshotClock -= dt) <= 0) {
                    snapshotClock = 0.25f;
                    // Takes a snapshot every 0.25 seconds and clones the cooldowns so later
                    // changes don't alter it. Entries older than 3.5 seconds are trimmed, which
                    // keeps about 14 snapshots.
                    snapshots.Add((sigClock, hp, resource, Position, (float[])cooldowns.Clone()));
                    while (snapshots.Count > 0 && snapshots[0].at < sigClock - 3.5f) snapshots.RemoveAt(0);
                }
            }
        }

        /// <summary>
        /// For "angela" once the staff exists, casts come from staffTip, the world point written by
        /// the latest PresentEquipment; every other case uses the base origin.
        /// </summary>
        public override Vector2 CastOrigin => kind == "angela" && staffGlow != null ? staffTip : base.CastOrigin;
        /// <summary>
        /// Returns a normalised tip with y measured upward, or null when none is found. A prototype
        /// tip from SpriteLibrary wins. Otherwise the JSON table is loaded into the static cache on
        /// first use and looked up by "texture:x:topRow". topRow counts from the top edge, so a
        /// 128-high rect at y 384 in a 512-high texture has topRow 0. The stored y is flipped with
        /// 1 − y.
        /// </summary>
        static Vector2? MeasuredTip(Sprite sprite) {
            if (SpriteLibrary.TryAnimationPrototypeStaffTip(sprite, out Vector2 prototypeTip)) return prototypeTip;
            if (measuredTips == null) {
                measuredTips = new Dictionary<string, Vector2>();
                foreach (KeyValuePair<string, object> item in Json.Load("characters/angela_staff"))
                    measuredTips[item.Key] = J.V2(item.Value);
            }
            if (sprite == null) return null;
            Texture2D texture = sprite.texture;
            string source = texture.name == "atlas" ? "atlas_angela" : texture.name;
            int topRow = Mathf.RoundToInt(texture.height - sprite.rect.y - sprite.rect.height);
            return measuredTips.TryGetValue(source + ":" + Mathf.RoundToInt(sprite.rect.x) + ":" + topRow,
                out Vector2 tip) ? new Vector2(tip.x, 1f - tip.y) : (Vector2?)null;
        }
        // Fallback staff sockets per facing, for frames without a measured tip.
        static Vector2 StaffSocket(int direction, bool attackSheet) {
            // Two tables indexed by visualDirection, one for the non-attack sheet and one for the
            // attack sheet; the default case serves 7 and any other value.
            if (!attackSheet) {
                switch (direction) {
                    case 0: return new Vector2(0.85f, 0.84f);
                    case 1: return new Vector2(0.82f, 0.85f);
                    case 2: return new Vector2(0.14f, 0.86f);
                    case 3: return new Vector2(0.08f, 0.86f);
                    case 4: return new Vector2(0.12f, 0.83f);
                    case 5: return new Vector2(0.14f, 0.86f);
                    case 6: return new Vector2(0.86f, 0.88f);
                    default: return new Vector2(0.9f, 0.86f);
                }
            }
            switch (direction) {
                case 0: return new Vector2(0.53f, 0.89f);
                case 1: return new Vector2(0.10f, 0.82f);
                case 2: return new Vector2(0.84f, 0.84f);
                case 3: return new Vector2(0.92f, 0.83f);
                case 4: return new Vector2(0.47f, 0.89f);
                case 5: return new Vector2(0.62f, 0.80f);
                case 6: return new Vector2(0.15f, 0.67f);
                default: return new Vector2(0.33f, 0.77f);
            }
        }
        /// <summary>
        /// Reads the renderer's current block first so other properties survive. It then writes the
        /// sprite rect as fractions of the texture (x 128 in a 512-wide texture gives 0.25), along
        /// with the socket, visualDirection and an attack-sheet flag.
        /// </summary>
        void StormMask(SpriteRenderer renderer, Vector2 socket) {
            Sprite sprite = renderer.sprite; Rect rect = sprite.rect;
            renderer.GetPropertyBlock(stormBlock);
            stormBlock.SetVector("_StormSpriteRect", new Vector4(rect.x / sprite.texture.width,
                rect.y / sprite.texture.height, rect.width / sprite.texture.width,
                rect.height / sprite.texture.height));
            stormBlock.SetVector("_StormSocket", new Vector4(socket.x, socket.y, visualDirection,
                sprite.texture.name == "angela_attack" ? 1 : 0));
            renderer.SetPropertyBlock(stormBlock);
        }
        /// <summary>
        /// Slot −2 reads pending.coreIndex and swaps 1 and 2, turning anything else into 0
        /// (coreIndex 1 gives 2). A slot of 0 or more reads the tree's equipped branch, and
        /// otherwise the result is −1.
        /// </summary>
        int LightstormBranch3458(int slot) { int equipped = slot == -2 ? pending.coreIndex : slot >= 0 && tree != null ? tree.EquippedBranch(slot) : -1; return slot == -2 ? equipped == 1 ? 2 : equipped == 2 ? 1 : 0 : equipped; }
        /// <summary>
        /// Branch 2, branch 1 and everything else each map to their own hex colour.
        /// </summary>
        internal Color LightstormFeedbackColor3458 => LightstormBranch3458(actionSlot) == 2 ? V.Hex("c8f7ff", 1) : LightstormBranch3458(actionSlot) == 1 ? V.Hex("b79cff", 1) : V.Hex("80eaff", 1);
        void LightstormReleaseFeedback3458(Vector2 aim, int slot, bool recast = false) {
            // Only the controlled, living "angela" hero with motion effects on gets this feedback;
            // slot 2 and a recast of slot 4 are skipped.
            if (kind != "angela" || game == null || game.hero != this || dead || !Prefs.motionEffects ||
                slot == 2 || slot == 4 && recast) return;
            int branch = LightstormBranch3458(slot);
            // arg picks a single burst of size 32 over three of size 24, and is also passed on as
            // the burst's flag.
            bool arg = slot < 0 || slot == 0 && branch != 1 || slot == 3 && branch == 0 || slot == 4;
            game.Burst(CastOrigin, arg ? 32 : 24, LightstormFeedbackColor3458, 0.14f, arg ? 1 : 3, V.Angle(aim), arg, false);
        }
        internal void LightstormHitFeedback3458(Foe target, Vector2 from, string element, float lifeLost, bool critical = false) {
            if (kind != "angela" || game == null || game.hero != this || dead || target == null || !Prefs.motionEffects || lifeLost <= 0) return;
            // The counters reset on the first hit of each new frame.
            if (staffHitFrame3458 != Time.frameCount) { staffHitFrame3458 = Time.frameCount; staffHits3458 = 0; staffHitA3458 = staffHitB3458 = staffHitC3458 = null; }
            // At most three distinct targets get feedback per frame, and repeat hits on the same
            // target are ignored.
            if (staffHits3458 >= 3 || target == staffHitA3458 || target == staffHitB3458 || target == staffHitC3458) return;
            if (staffHits3458 == 0) staffHitA3458 = target; else if (staffHits3458 == 1) staffHitB3458 = target; else staffHitC3458 = target;
            staffHits3458++;
            // Falls back to facing when the target sits on the source point.
            Vector2 aim = target.Position - from; if (aim.sqrMagnitude < 0.001f) aim = facing;
            Color color = element == "ice" || element == "frost" ? V.Hex("c8f7ff", 1) :
                element == "magic" ? V.Hex("b79cff", 1) : V.Hex("80eaff", 1);
            // Drawn 61 units above the foe, the same height StaffCastLink aims at.
            Vector2 point = target.Position + new Vector2(0, 61);
            game.Burst(point, critical ? 36 : 28, color, 0.12f, 1, V.Angle(aim), true, false);
            game.Burst(point, critical ? 22 : 16, V.Lighten(color, 0.25f), 0.14f, 3, 0, false, false);
        }
        Projectile StaffShot(Vector2 muzzle, Vector2 aim, float damage, bool critical = false, int variant = 0) {
            Projectile projectile = game.Shoot(muzzle, aim, damage, false, variant, critical, kind);
            // The projectile starts at the muzzle but is drawn from CastOrigin.
            projectile.SetVisualOrigin(CastOrigin);
            return projectile;
        }
        void StaffCastLink(Vector2 target) {
            // The arc is created only when motion effects are on.
            if (Prefs.motionEffects)
                StaffCastArc.Create(game, transform.parent, CastOrigin, target + new Vector2(0, 61));
        }
        void SetupStaff() {
            // Does nothing for any hero but "angela".
            if (kind != "angela") return;
            // With measured staff tips the character material is used; otherwise the lightning one.
            Material material = MeasuredTip(body.sprite).HasValue || Json.Load("characters/angela_staff").Count > 0 ?
                Art.CharacterMat : Art.LightningCharacterMat;
            // Both body and blend get the same material.
            body.sharedMaterial = material; blend.sharedMaterial = material;
            stormBlock = new MaterialPropertyBlock();
            // A back-plane staff, hidden until a back-facing attack frame shows it.
            staffBackView = Art.Renderer(body.transform, "LightningStaffBackView", CombatArt.LightningStaff, Art.CharacterMat, 0);
            // Starts hidden; PresentEquipment shows it on back-facing attack frames.
            staffBackView.enabled = false;
            staffGlow = Art.Renderer(body.transform, "StaffCore", Art.Tile(6), Art.AdditiveMat, 0);
            Art.Fit(staffGlow, new Vector2(30, 30))
            ; staffOrbFrames1411 = ProjectileBodies1336.Body("orb");
            // Called at once so the new renderers are placed before the next frame.
            PresentEquipment();
        }
        protected override void PresentEquipment() {
            // The paladin's ward is drawn just behind the body.
            if (IsPaladin && wardVisual != null && wardVisual.enabled) wardVisual.sortingOrder = body.sortingOrder - 1;
            // Without a staff glow or a body sprite, only the ward layering above runs.
            if (staffGlow == null || body.sprite == null) return;
            Sprite equipped = FullFrame;
            staffGlow.enabled = !dead && body.color.a > 0.01f;
            bool castPhase = attackAnim > 0 && !dead;
            // The tip is a 0–1 fraction of the sprite: the measured one if present, otherwise the
            // socket table for this facing and sheet.
            Vector2 tip = MeasuredTip(equipped) ?? StaffSocket(visualDirection,
                equipped.texture.name == "angela_attack"); Bounds source =
                (CompleteStaff029Visible ? CompleteStaff029Visual : equipped).bounds;
            // Maps the fraction into local bounds: with bounds from −50 to 50 and tip.x 0.85,
            // socket.x is 35.
            Vector2 socket = new Vector2(Mathf.Lerp(source.min.x, source.max.x, tip.x),
                Mathf.Lerp(source.min.y, source.max.y, tip.y));
            // A complete-staff or lightstorm tip takes precedence. The fraction is worked back
            // from it, so StormMask gets a value that matches the socket.
            if (TryCompleteStaffTip029(out Vector3 completeTip)) {
                socket = new Vector2(completeTip.x, completeTip.y);
                tip = new Vector2((socket.x - source.min.x) / source.size.x, (socket.y - source.min.y) / source.size.y);
            } else if (TryLightstormTip019(out Vector3 lightningTip)) {
                socket = new Vector2(lightningTip.x, lightningTip.y);
                tip = new Vector2((socket.x - source.min.x) / source.size.x, (socket.y - source.min.y) / source.size.y);
            }
            // Directions 5 and 7 on the attack sheet count as back-facing.
            bool attackBack = equipped.texture.name == "angela_attack" &&
                (visualDirection == 5 || visualDirection == 7);
            staffBackView.enabled = !sprites.PaintedHero027For("angela") && !CompleteStaff029Visible &&
                !LightstormOwner019Visible && attackBack && !dead;
            if (staffBackView.enabled) {
                Vector2 diagUnit = V.FromAngle(-visualDirection * Mathf.PI / 4f);
                staffBackView.transform.localPosition = socket - diagUnit * 52f;
                staffBackView.transform.localScale = Vector3.one * 0.8f;
                staffBackView.transform.localRotation =
                    Quaternion.Euler(0, 0, V.Angle(diagUnit) * Mathf.Rad2Deg - 90);
                // Sort orders run ward −1, back staff +1, glow +2 around the body.
                staffBackView.sortingOrder = body.sortingOrder + 1;
                staffBackView.color = body.color;
            }
            staffGlow.transform.localPosition = socket;
            staffGlow.transform.localRotation = Quaternion.Euler(0, 0, Time.time * 35f);
            staffGlow.sortingOrder = body.sortingOrder + 2;
            // attackAnim counts down from attackLength, so windup rises to 1 over the first
            // releaseFraction of the attack: with length 1, fraction 0.4 and attackAnim 0.8,
            // windup is 0.5. Discharge then falls from 1 toward 0, and Max(0.01) guards the
            // division.
            float windup = castPhase ? Mathf.Clamp01((1f - attackAnim / attackLength) / releaseFraction) : 0f;
            float discharge = castPhase && windup >= 1 ? Mathf.Clamp01(attackAnim / Mathf.Max(0.01f,
                attackLength * (1 - releaseFraction))) : 0f;
            staffGlow.color = V.A(V.Hex("9ff2ff", 1), 0.4f + windup * 0.6f);
            Art.Fit(staffGlow, new Vector2(30, 30) * (1 + windup * 0.7f + discharge * 0.35f));
            // When orb frames loaded, the animated orb replaces the plain sprite at the same size,
            // socket and spin.
            if (staffOrbFrames1411 != null) {
                staffGlow.sprite = staffOrbFrames1411[ProjectileBodies1336.Frame(Time.time)];
                ProjectileBodies1336.Place(staffGlow, "staff_orb6",
                    new Vector2(30, 30) * (1 + windup * 0.7f + discharge * 0.35f), socket, Time.time * 35f);
            }
            // CastOrigin reads this world point.
            staffTip = body.transform.TransformPoint(socket);
            StormMask(body, tip);
            // The blend sprite is masked with its own tip, since it can come from a different
            // sheet.
            if (blend.enabled && blend.sprite != null) StormMask(blend, MeasuredTip(blend.sprite) ?? StaffSocket(visualDirection,
                blend.sprite.texture.name == "angela_attack"));
        }
        public void ApplyStyle() {
            // EquipmentAppearanceDefault001 overrides the catalog and turns attire off.
            bool styled = StyleCatalog.Attire(kind, out Color cloth, out Color trim);
            if (EquipmentAppearanceDefault001) styled = false;
            foreach (SpriteRenderer part in new[] { body, blend, legs }) {
                if (part == null) continue;
                MaterialPropertyBlock block = new MaterialPropertyBlock();
                // Reads the existing block so other properties survive; _AttireOn is written
                // whether attire is on or off.
                part.GetPropertyBlock(block); block.SetFloat("_AttireOn", styled ? 1 : 0);
                if (styled) { block.SetColor("_AttireCloth", cloth); block.SetColor("_AttireTrim", trim); }
                part.SetPropertyBlock(block);
            }
            if (footMarker != null) {
                Color serverPair = StyleCatalog.SlotColor(kind, "trail");
                // Uses the catalog's trail colour when its alpha is above zero, otherwise the
                // hero's accent, always at alpha 0.37.
                footMarker.color = V.A(serverPair.a > 0 ? serverPair : stats.accent, 0.37f);
            }
        }
        /// <summary>
        /// Color.clear when there is no foot marker.
        /// </summary>
        internal Color FootMarkerColorView2400 => footMarker != null ? footMarker.color : Color.clear;
        // Selling is the shop's job; the hero only lets the item go.
        public bool SellItem(string uid) {
            // Only the first item with a matching uid is removed; false means nothing matched and
            // the backpack is unchanged.
            int i = backpack.FindIndex(x => x.uid == uid);
            if (i < 0) return false;
            backpack.RemoveAt(i);
            return true;
        }
    }
}
