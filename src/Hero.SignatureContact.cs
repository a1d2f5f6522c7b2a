/*
 * Applies each hero class's signature passives, branching on the kind string: it changes outgoing
 * hit damage, scales and reacts to incoming damage, and handles rewinds, counter procs, kill
 * procs, attack holds and per-frame upkeep. SignatureContact returns the changed hit amount,
 * SignatureIncomingMultiplier gives the factor for incoming damage, and SignatureIncoming then
 * sees both the raw and the dealt amount. TickSignature advances sigClock, which the expiry times,
 * strike gaps and rewind snapshots are measured against. Per-foe dictionaries and sets such as
 * brands, breached, infected and witnessed are filled by hits and emptied by kills or decay.
 * Resource gains are capped at 100, and many effects are gated by ProcReady with a string key and
 * a number.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SeltaVik
{
    public partial class Hero : Actor
    {
        /// <summary>
        /// Multipliers stack by multiplication, and calm is applied before the class ones. For
        /// example, a calm burn hit on a branded foe gives 1.4 × 1.15 = 1.61 times the amount.
        /// </summary>
        float SignatureContact(Foe foe, float amount, bool critical, string element)
        {
            // While inProc is set, the amount comes back unchanged and none of the class effects
            // below run.
            if (inProc) return amount;
            if (calm) amount *= 1.4f;
            switch (kind)
            {
                case "seltavik":
                    if (element == "burn")
                    {
                        if (Sig("banked_coals") && !coalsArmed)
                        {
                            // coalHeat goes up once for each burn hit until it reaches 25, and
                            // then the coals are armed. Nothing here resets coalHeat or
                            // coalsArmed.
                            if ((coalHeat += 1) >= 25)
                            {
                                coalsArmed = true;
                                game.Burst(Position + new Vector2(0, 60), 70, Ember, 0.5f, 2);
                            }
                        }
                        // Branded foes take more from every fire hit.
                        if (brands.ContainsKey(foe)) amount *= 1.15f;
                        // This needs hp strictly above 90% of max. With maxHp 100, hp 91 qualifies
                        // and hp 90 does not.
                        if (Sig("pyres_mercy") && hp > maxHp * 0.9f) amount *= 1.25f;
                    }
                    // Any critical hit brands the foe with a value of 4, whatever the element.
                    // Decay(brands, dt) in TickNightfire works from that value, and SignatureKill
                    // removes the brand on death.
                    if (critical && Sig("branded")) brands[foe] = 4;
                    if (foe == spotted && spotTime > 0) amount *= 1.2f;
                    // Only critical hits that are not burn hits can detonate a foe that is already
                    // burning.
                    if (critical && element != "burn" && foe.burning > 0 && Sig("detonate") && ProcReady("detonate", 0.15f))
                    {
                        float left = foe.burning;
                        float perTick = foe.burnDamage;
                        // Each remaining half-second of burn counts as one tick of perTick. The
                        // total is capped at Power()*8 and then doubled. For example, left 2.2
                        // gives ceil(4.4) = 5 ticks; with perTick 10 that is 50, and with Power 10
                        // the cap is 80, so the burst is 50 × 2 = 100.
                        float burst = Mathf.Min(Power() * 8, Mathf.Ceil(left / 0.5f) * perTick) * 2f;
                        // The burn is cleared before the proc hit. Its remaining time survives
                        // only in left, which is passed on below.
                        foe.burning = 0;
                        ProcHit(foe, burst, "fire");
                        var next = SigNearest(foe.Position, 300f, foe);
                        if (next != null)
                        {
                            // Max keeps a longer or stronger burn that the next foe already has.
                            next.burning = Mathf.Max(next.burning, left);
                            next.burnDamage = Mathf.Max(next.burnDamage, perTick);
                            SigLine(foe.Position, next.Position, Ember);
                        }
                        game.Burst(foe.Position + new Vector2(0, 40), 90, Ember, 0.45f, 2);
                    }
                    break;
                case "angela":
                    // Bonus magic damage in a nova window, against a foe that is chilled or
                    // frost-stunned.
                    if (novaWindow > 0 && element == "magic" && (foe.chill > 0 || foe.frostStun > 0) && Sig("shatterpoint"))
                        amount *= 1.5f;
                    if (element == "lightning")
                    {
                        if (foe.frostStun > 0 && Sig("absolute_zero")) amount *= 1.5f;
                        // Up to two other foes within 300 take half the amount. Each extra hit
                        // cuts all four cooldown slots by 0.1, floored at 0, so two hits cut them
                        // by 0.2.
                        if (Sig("forked_fate") && ProcReady("forked_fate", 0.12f))
                        {
                            int hits = 0;
                            foreach (var o in SigAround(foe.Position, 300))
                            {
                                if (o == foe) continue;
                                ProcHit(o, amount * 0.5f, "lightning");
                                SkillField.Arc(game, foe.Position, o.Position);
                                if (++hits == 2) break;
                            }
                            // hits stays 0 when no other foe is in range, and then no cooldown
                            // changes.
                            for (int i = 0; i < 4; i++) cooldowns[i] = Mathf.Max(0, cooldowns[i] - 0.1f * hits);
                        }
                    }
                    break;
                case "paladin":
                    // Elite or boss foes are marked for 5. SignatureKill grants 20 resource when a
                    // marked foe dies.
                    if ((foe.elite || foe.boss) && Sig("bear_witness")) witnessed[foe] = 5;
                    // This needs resource at 99.5 or more and no protocol running. It banks 2 into
                    // overflowCell, up to 50.
                    if (Sig("overflow") && !InProtocol && resource >= 99.5f && ProcReady("overflow", 0.1f))
                        overflowCell = Mathf.Min(50f, overflowCell + 2);
                    // protocolOverflow is read as a percentage, so 20 gives ×1.2.
                    if (InProtocol && protocolOverflow > 0) amount *= 1 + protocolOverflow / 100f;
                    // Oathkeeper + shield swing.
                    if (oathSwing && wardTime > 0 && Sig("oathkeeper"))
                    {
                        // Clearing the flag limits the refund to one for each flagged swing.
                        oathSwing = false;
                        resource = Mathf.Min(100, resource + 6);
                    }
                    if (fortress && fortressSwing)
                    {
                        // fortressSwing is consumed the same way, for 5 resource.
                        fortressSwing = false;
                        resource = Mathf.Min(100, resource + 5);
                    }
                    // The foe must be below half health during the judgment window.
                    if (judgmentWindow > 0 && foe.hp < foe.maxHp * 0.5f && Sig("last_light")) amount *= 1.25f;
                    if (secondSun && InProtocol && sunSwing)
                    {
                        // sunSwing is consumed so that each flagged swing drops only one holy
                        // zone.
                        sunSwing = false;
                        game.Zone(foe.Position, 75, Power() * 0.8f, 0.12f, 0.2f, false, "nova", "holy");
                        game.Burst(foe.Position + new Vector2(0, 130), 40, Sun, 0.4f, 7);
                    }
                    // Below 20% health, bosses take ×1.3. Other foes have the amount raised to at
                    // least hp + armor + 1; for example, hp 15 and armor 5 give at least 21. They
                    // also give 10 resource.
                    if (Sig("verdict") && foe.hp < foe.maxHp * 0.2f)
                    {
                        if (foe.boss) amount *= 1.3f;
                        else
                        {
                            amount = Mathf.Max(amount, foe.hp + foe.armor + 1);
                            resource = Mathf.Min(100, resource + 10);
                            game.Burst(foe.Position + new Vector2(0, 120), 50, Sun, 0.5f, 7);
                        }
                    }
                    break;
                case "lyra":
                    // Spotlight Called Out: the named foe takes +25%.
                    if (foe == calledOut && calloutTime > 0) amount *= 1.25f;
                    // Each viewer adds 0.5%, so 40 viewers give ×1.2.
                    if (Sig("going_viral")) amount *= 1 + 0.005f * viewers;
                    if (InMech && Sig("titan_mode") && ProcReady("titan", 0.05f))
                        mechTime = Mathf.Min(30, mechTime + 0.2f);
                    if (critical && Sig("plasma_tether") && ProcReady("tether", 0.1f))
                    {
                        // The tether carries 40% of the hit to a foe found within 260 of the
                        // struck one.
                        var far = SigNearest(foe.Position, 260, foe);
                        if (far != null)
                        {
                            ProcHit(far, amount * 0.4f, "magic");
                            SigLine(foe.Position, far.Position, Plasma);
                        }
                    }
                    break;
                case "codebreaker":
                    // Burn ticks skip every codebreaker effect below.
                    if (element == "burn") break;
                    if (godTime > 0)
                    {
                        // While God Mode runs, hits deal ×1.5 and, when ProcReady allows, refund 5
                        // resource.
                        amount *= 1.5f;
                        if (ProcReady("god_sync", 0.15f)) resource = Mathf.Min(100, resource + 5);
                    }
                    if (Sig("escalation") && cbMove.Length > 0)
                    {
                        // Strikes within 1 s of the previous one add a stack, up to 10.
                        // lastStrike updates on every strike. Each stack adds 4%: 5 stacks give
                        // ×1.2.
                        if (sigClock - lastStrike <= 1f && ProcReady("escalation", 0.08f))
                            escalation = Mathf.Min(10, escalation + 1);
                        lastStrike = sigClock;
                        // The cap of 10 stacks makes the largest multiplier ×1.4. Nothing here
                        // lowers escalation.
                        amount *= 1f + 0.04f * escalation;
                    }
                    // Add returns true only the first time a foe enters zeroDay, so the ×1.5
                    // opener and the 2-second mark apply once per foe.
                    if (Sig("zero_day") && zeroDay.Add(foe))
                    {
                        amount *= 1.5f;
                        foe.markTime = Mathf.Max(foe.markTime, 2);
                        game.Burst(foe.Position + new Vector2(0, 70), 44, Code, 0.3f, 3);
                    }
                    if (Sig("input_replay") && foe.frostStun > 0 && cbMove != "snare")
                    {
                        // Each entry holds (stored damage, hit count). Each frozen hit banks 40%
                        // until 10 hits are stored; snare hits are not banked.
                        var pile = replay.TryGetValue(foe, out var p) ? p : (0f, 0);
                        // After the tenth stored hit, later frozen hits leave the entry unchanged.
                        if (pile.Item2 < 10) replay[foe] = (pile.Item1 + amount * 0.4f, pile.Item2 + 1);
                    }
                    if (Sig("privilege_escalation") && foe.markTime > 0 && privilegeBudget >= 2f)
                    {
                        // Each qualifying hit on a marked foe turns 2 budget into 2 resource.
                        // Below 2 budget, nothing happens.
                        privilegeBudget -= 2; resource = Mathf.Min(100, resource + 2);
                    }
                    if (cbMove == "kernel")
                    {
                        // This fires only on beat 3 of the kernel move. The foe is stunned for 1.5
                        // and gets a blue-screen entry of 4, which pays 15 resource if the foe
                        // dies.
                        if (cbBeat == 3 && Sig("blue_screen"))
                        {
                            Stun(foe, 1.5f);
                            blueScreen[foe] = 4;
                        }
                        // kernelBeats is a bitmask with one bit per beat index, so each beat pays
                        // 20 once until the mask is cleared. For example, beat 2 sets bit value 4.
                        if (Sig("panic_loop") && (kernelBeats & (1 << cbBeat)) == 0)
                        {
                            kernelBeats |= 1 << cbBeat;
                            resource = Mathf.Min(100, resource + 20);
                        }
                    }
                    if (Sig("root_granted"))
                    {
                        // Breached foes take ×1.4. An unbreached foe has a 10% chance per hit to
                        // become breached for 4, and elites also give 25 resource.
                        if (breached.ContainsKey(foe)) amount *= 1.4f;
                        else if (UnityEngine.Random.value < 0.1f)
                        {
                            breached[foe] = 4;
                            if (foe.elite) resource = Mathf.Min(100, resource + 25);
                            game.Burst(foe.Position + new Vector2(0, 70), 60, Code, 0.45f, 4);
                        }
                    }
                    if (Sig("chain_exploit") && cbMove.Length > 0)
                    {
                        // The count rises only when the move differs from the last one recorded
                        // for this foe; repeating a move adds nothing. From ("", 0), the sequence
                        // A, B, A, B, A reaches 5 and triggers the exploit.
                        var pile = exploits.TryGetValue(foe, out var e) ? e : ("", 0);
                        if (pile.Item1 != cbMove) pile = (cbMove, pile.Item2 + 1);
                        if (pile.Item2 >= 5)
                        {
                            // The entry is removed on trigger, so the next chain starts again from
                            // zero.
                            exploits.Remove(foe);
                            ProcHit(foe, Power() * 6, "physical");
                            foreach (var o in SigAround(foe.Position, 170)) Stun(o, 1);
                            game.Burst(foe.Position + new Vector2(0, 50), 170, Code, 0.6f, 5);
                        }
                        else exploits[foe] = pile;
                    }
                    break;
            }
            return amount;
        }

        /// <summary>
        /// Returns the factor for incoming damage. 0 means the hit is fully negated. The reductions
        /// stack: with the pyre at full (0.7), hallowed ground (0.85) and a dazzle (0.85), the
        /// factor is about 0.506.
        /// </summary>
        float SignatureIncomingMultiplier()
        {
            float m = 1;
            if (godTime > 0) return 0;
            // The random roll comes before ProcReady, so the packet_loss key is only consulted
            // when the 15% roll succeeds.
            if (kind == "codebreaker" && Sig("packet_loss") && UnityEngine.Random.value < 0.15f && ProcReady("packet_loss", 1f))
            {
                resource = Mathf.Min(100, resource + 8);
                game.Burst(Position + new Vector2(0, 60), 60, Code, 0.3f, 3);
                return 0;
            }
            if (pyreBurning > 0 && Sig("living_pyre"))
                m *= 1f - Mathf.Min(0.3f, 0.03f * pyreBurning);
            // This needs the hero within 110 of the hallowed point.
            if (hallowedTime > 0 && Vector2.Distance(Position, hallowedAt) < 110) m *= 0.85f;
            if (dazzled.Count > 0)
            {
                // The first dazzled foe within 70 of lastOrigin gives one 15% cut. break stops
                // several dazzled foes from stacking.
                foreach (var f in dazzled)
                    if (f.Key != null && Vector2.Distance(f.Key.Position, lastOrigin) < 70)
                    { m *= 0.85f; break; }
            }
            return m;
        }

        // Passives that react to what was actually taken after mitigation.
        void SignatureIncoming(float raw, float dealt)
        {
            // Any real hit resets the time since last hurt.
            if (dealt > 0) sinceHurt = 0;
            // Bulwark: the stance banks the mitigated portion.
            if (bulwarkActive && wardTime > 0)
                bulwarkStored += Mathf.Max(0, raw - dealt);
            // Martyr light gains 20% of each damage actually taken, capped at Power()*10.
            if (Sig("martyrs_light") && dealt > 0)
                martyrLight = Mathf.Min(Power() * 10, martyrLight + dealt * 0.2f);
            if (fortress && raw > dealt && ProcReady("fortress_reflect", 0.25f))
            {
                // The reflect aims at lastOrigin unless it lies within 1 unit of the hero, where
                // the direction would be near zero; then it uses facing instead.
                Vector2 dir = (lastOrigin - Position).sqrMagnitude > 1f
                    ? (lastOrigin - Position).normalized : facing.normalized;
                // Shot damage is half of Power plus 30% of the blocked amount. With Power 20, raw
                // 50 and dealt 30, that is 10 + 6 = 16.
                var fr = game.Shoot(SigMuzzle(dir), dir, Power() * 0.5f + (raw - dealt) * 0.3f, false, 1, false, kind);
                fr.skillTag = "fortress";
            }
            if (Sig("going_viral") && dealt > 0 && ProcReady("viewers_lost", 0.5f))
                viewers = Mathf.Max(0, viewers - 10);
            // This triggers below 30% hp while alive. It uses the same total_rollback key as
            // SignatureSurvive.
            if (Sig("total_rollback") && !dead && hp > 0 && hp < maxHp * 0.3f && ProcReady("total_rollback", 30f))
                Rewind();
        }

        /// <summary>
        /// Returns true only when a lethal state (hp at or below 0) is undone by a rollback. With
        /// hp above 0 it returns false and does nothing.
        /// </summary>
        bool SignatureSurvive()
        {
            if (hp > 0 || !Sig("total_rollback") || !ProcReady("total_rollback", 30f)) return false;
            Rewind();
            return true;
        }

        // Rewind to the snapshot from three seconds ago (the oldest one still inside the window).
        void Rewind()
        {
            // With no snapshots, only the 30% hp floor is applied.
            if (snapshots.Count == 0)
            {
                hp = Mathf.Max(hp, maxHp * 0.3f);
                return;
            }
            // Snapshots are tuples of (time, hp, resource, position, cooldowns). The loop takes
            // the first one stamped within the last 3.1 seconds, so it expects them ordered oldest
            // first. If none qualifies, it keeps snapshots[0].
            var snap = snapshots[0];
            foreach (var s in snapshots)
                if (s.Item1 >= sigClock - 3.1f) { snap = s; break; }
            // The old position is kept so that the stun below lands where the hero stood before
            // moving.
            var from = Position;
            game.Afterimage(this);
            // A rollback can only help the hero: hp and resource take the larger value, and
            // cooldowns take the smaller one.
            hp = Mathf.Max(hp, snap.Item2, maxHp * 0.3f);
            resource = Mathf.Max(resource, snap.Item3);
            // The snapshot position is moved to the nearest walkable point for the hero's radius.
            Position = game.world.NearestWalkable(snap.Item4, radius);
            // Only the slots present in both arrays are restored.
            for (int i = 0; i < cooldowns.Length && i < snap.Item5.Length; i++)
                cooldowns[i] = Mathf.Min(cooldowns[i], snap.Item5[i]);
            // 0.6 of invincibility after a rollback; a longer value already set is kept.
            invincible = Mathf.Max(invincible, 0.6f);
            foreach (var o in SigAround(from, 220))
                Stun(o, 2);
            game.Burst(Position + new Vector2(0, 60), 120, Code, 0.6f, 5);
            game.Toast("CTRL+Z • Rolled back 3 seconds");
        }

        // Counter procs: Checksum charges, God Mode counts, Botnet infects.
        void SignatureCounter()
        {
            // Only codebreakers have counter procs.
            if (kind != "codebreaker") return;
            // Every fifth counter resets ability cooldown slots 2 and 3.
            if (Sig("checksum") && ++checksum >= 5)
            {
                checksum = 0;
                cooldowns[2] = cooldowns[3] = 0;
                game.Burst(Position + new Vector2(0, 90), 60, Code, 0.4f, 4);
            }
            if (Sig("god_mode") && godTime <= 0)
            {
                // Counters are kept in a sliding 10-second window. For example, counters at 0, 2,
                // 4, 6 and 8 trigger God Mode at 8. While godTime runs, new counters are not
                // recorded.
                counterTimes.Add(sigClock);
                counterTimes.RemoveAll(t => t < sigClock - 10f);
                if (counterTimes.Count >= 5)
                {
                    counterTimes.Clear();
                    godTime = 6f;
                    game.Toast("GOD MODE • 6 seconds");
                }
            }
            // Each non-boss foe within 220 is infected for 6. Infected foes also satisfy
            // SignatureHoldsAttack.
            if (Sig("botnet"))
                foreach (var o in SigAround(Position, 220))
                    if (!o.boss) { infected[o] = 6; game.Burst(o.Position + new Vector2(0, 80), 36, Code, 0.4f, 3); }
        }

        // After-kill procs for each class kit.
        void SignatureKill(Foe foe)
        {
            switch (kind)
            {
                case "seltavik":
                    // Killing the feather-marked foe while featherTime lasts fires up to three
                    // shots at other foes within 450, and clears the mark.
                    if (foe == featherFoe && featherTime > 0)
                    {
                        featherFoe = null;
                        int strikes = 0;
                        foreach (var o in SigAround(foe.Position, 450))
                        {
                            if (o == foe) continue;
                            var s = game.Shoot(foe.Position, (o.Position - foe.Position).normalized, ShotPower * 0.35f, false, 0, false, kind);
                            s.skillTag = "ember";
                            if (++strikes == 3) break;
                        }
                        game.Burst(foe.Position + new Vector2(0, 60), 70, V.Hex("ffd27a", 1f), 0.5f, 4);
                    }
                    if (brands.ContainsKey(foe))
                    {
                        brands.Remove(foe);
                        // A branded foe's death sets off a fire nova at the corpse.
                        game.Zone(foe.Position, 130, Power() * 0.6f, 0, 0.2f, false, "nova", "fire");
                    }
                    // Killing a burning foe heals 2% of maxHp, up to maxHp.
                    if (foe.burning > 0 && Sig("pyres_mercy"))
                        hp = Mathf.Min(maxHp, hp + maxHp * 0.02f);
                    // Inside the cinder storm's 170 radius, a kill splits into three shots in
                    // random directions.
                    if (cinderStorm > 0 && Vector2.Distance(foe.Position, cinderAt) < 170 && ProcReady("cinder_split", 0.1f))
                        for (int i = 0; i < 3; i++)
                            game.Shoot(foe.Position, V.FromAngle(UnityEngine.Random.value * Mathf.PI * 2), ShotPower * 0.5f, false, 0, false, kind)
                                .skillTag = "cinder";
                    break;
                case "paladin":
                    // Quiet Watch: a witnessed foe's death restores resource.
                    if (witnessed.ContainsKey(foe))
                    {
                        witnessed.Remove(foe);
                        resource = Mathf.Min(100, resource + 20);
                    }
                    break;
                case "lyra":
                    // Each kill adds 2 hype, up to 9.
                    if (Sig("hype_shot")) hypeCount = Mathf.Min(9, hypeCount + 2);
                    // Every 100th kill resets viewers and starts 10 seconds of hype, which
                    // SignatureAttackSpeed turns into ×1.5.
                    if (Sig("going_viral") && ++viewers >= 100)
                    {
                        viewers = 0;
                        hypeTime = 10;
                        game.Toast("GOING VIRAL • +50% attack speed");
                    }
                    break;
                case "codebreaker":
                    if (blueScreen.ContainsKey(foe))
                    {
                        blueScreen.Remove(foe);
                        resource = Mathf.Min(100, resource + 15);
                    }
                    break;
            }
        }

        float SignatureAttackSpeed() => hypeTime > 0 ? 1.5f : 1f;

        /// <summary>
        /// Bosses always return false. Any other foe returns true while the hero is unseen, when it
        /// is within 320 of an active banner or honey point, or when it is breached or infected.
        /// </summary>
        public bool SignatureHoldsAttack(Foe foe)
        {
            if (foe.boss) return false;
            return unseenTime > 0
                || (bannerTime > 0 && Vector2.Distance(foe.Position, bannerAt) < 320)
                || (honeyTime > 0 && Vector2.Distance(foe.Position, honeyAt) < 320)
                || breached.ContainsKey(foe) || infected.ContainsKey(foe);
        }

        /// <summary>
        /// Runs every frame. On death, it ends all signature effects and zeroes the timed forms
        /// before returning, so the class ticks and lastSigPosition are skipped.
        /// </summary>
        void TickSignature(float dt)
        {
            sigClock += dt;
            // The loop runs backwards so that RemoveAt does not skip the next entry.
            for (int i = sigFx.Count - 1; i >= 0; i--)
                if (sigFx[i] == null) sigFx.RemoveAt(i);
            if (dead)
            {
                foreach (var f in sigFx) if (f != null) f.End();
                sigFx.Clear();
                phoenixFx = orbFx = curtainFx = livingStormFx = ballStormFx = hallowedFx = sunFx = bannerFx = honeyFx = holoFx = null;
                shades.Clear(); runes.Clear(); scrap.Clear(); contrail.Clear();
                phoenixLife = orbLife = curtainLife = livingStorm = ballStormLife = bannerTime = honeyTime = unseenTime = cinderStorm = godTime = 0;
                // The timed forms die with the hero: their buffs + auras have no other owner.
                fortress = secondSun = false;
                return;
            }
            switch (kind)
            {
                // Each kind has its own per-frame routine; other kinds get none.
                case "seltavik": TickNightfire(dt); break;
                case "angela":        TickLightstorm(dt); break;
                case "paladin":       TickDarius(dt); break;
                case "lyra":          TickLyraSignature(dt); break;
                case "codebreaker":     TickCodebreaker(dt); break;
            }
            lastSigPosition = Position;
        }

        void TickNightfire(float dt)
        {
            featherTime = Mathf.Max(0, featherTime - dt);
            spotTime = Mathf.Max(0, spotTime - dt);
            // The spot target is dropped when it dies or its time runs out, so the marker burst
            // below stops too.
            if (spotted != null && (spotted.dead || spotTime <= 0)) spotted = null;
            if (spotted != null && ProcReady("spot_mark", 0.5f))
                game.Burst(spotted.Position + new Vector2(0, 115), 26, V.Hex("ffd27a", 1f), 0.3f, 4);
            Decay(brands, dt);
            // fireLine entries hold (position, expiry time). Standing within 60 of any live entry
            // regenerates 6 resource per second.
            fireLine.RemoveAll(f => f.Item2 <= sigClock);
            foreach (var f in fireLine)
                if (Vector2.Distance(f.Item1, Position) < 60) { resource = Mathf.Min(100, resource + 6 * dt); break; }
            // trapWindow holds an absolute sigClock time. Once it passes, slot 3's cooldown is
            // raised to the time left until trapCooldownEnd.
            if (trapWindow > 0 && sigClock > trapWindow)
            {
                trapWindow = 0;
                cooldowns[3] = Mathf.Max(cooldowns[3], trapCooldownEnd - sigClock);
            }
            if (trapBoost)
            {
                trapBoost = false;
                var traps = game.FriendlyZones("trap");
                if (traps.Count > 0) { traps[traps.Count - 1].radius *= 1.4f; traps[traps.Count - 1].damage *= 1.5f; }
            }
            if (phoenixLife > 0)
            {
                phoenixLife -= dt;
                phoenixAngle += dt * 2.4f;
                // The phoenix circles on an ellipse 230 wide and 126.5 tall (0.55 × 230) at 2.4
                // radians per second.
                var o = Position + new Vector2(Mathf.Cos(phoenixAngle), Mathf.Sin(phoenixAngle) * 0.55f) * 230;
                if (phoenixFx != null) phoenixFx.Place(o, phoenixAngle + Mathf.PI / 2);
                phoenixTarget = SigNearest(o, 500f);
                // Every 0.2 seconds it hits foes within 80 and sets a burn of at least 3 on them.
                if ((phoenixClock -= dt) <= 0)
                {
                    phoenixClock = 0.2f;
                    foreach (var f in SigAround(o, 80))
                    {
                        bool had = f.burning > 0;
                        ProcHit(f, Power() * 0.5f, "fire");
                        f.burning = Mathf.Max(f.burning, 3);
                        f.burnDamage = Mathf.Max(f.burnDamage, Power() * 0.15f);
                        // A foe that was already burning can extend the phoenix by 0.5 only once,
                        // through the phoenixFed set. Extensions stop once phoenixBudget reaches
                        // 16.
                        if (had && phoenixFed.Add(f) && phoenixBudget < 16f) { phoenixLife += 0.5f; phoenixBudget += 0.5f; }
                    }
                }
                if (phoenixLife <= 0) EndFx(ref phoenixFx);
            }
            if (cinderStorm > 0)
            {
                cinderStorm -= dt;
                // The storm follows SigTarget every frame and drops a fire zone every 0.25
                // seconds, offset randomly by up to 40.
                cinderAt = SigTarget();
                if ((cinderClock -= dt) <= 0)
                {
                    cinderClock = 0.25f;
                    game.Zone(cinderAt + UnityEngine.Random.insideUnitCircle * 40, 110, SpellPower * 0.35f, 0.2f, 0.2f, false, "volley", "fire");
                }
            }
            if (unseenTime > 0)
            {
                unseenTime -= dt;
                // Non-boss enemies within 900 are lured to unseenFrom. The short lure time is
                // refreshed every frame, so it lapses soon after the effect ends.
                foreach (var e in game.Enemies())
                {
                    if (e.boss || Vector2.Distance(e.Position, Position) >= 900) continue;
                    e.lurePos = unseenFrom;
                    e.lureTime = 0.2f;
                }
                if (ProcReady("unseen_smoke", 0.3f)) game.Burst(Position + new Vector2(0, 50), 50, Smoke, 0.4f, 5);
                if (unseenTime <= 0) unseenStrike = false;
            }
            if (Sig("living_pyre"))
            {
                // Every 0.5 seconds the pyre burns foes within 220 and recounts pyreBurning. That
                // count drives the damage cut in SignatureIncomingMultiplier.
                if ((pyreClock -= dt) <= 0)
                {
                    pyreClock = 0.5f;
                    pyreBurning = 0;
                    foreach (var f in SigAround(Position, 220))
                    {
                        ProcHit(f, Power() * 0.125f, "fire");
                        f.burning = Mathf.Max(f.burning, 2);
                        f.burnDamage = Mathf.Max(f.burnDamage, Power() * 0.08f);
                        if (!f.dead && f.burning > 0) pyreBurning++;
                    }
                    game.Burst(Position + new Vector2(0, 20), 220, V.A(Ember, 0.6f), 0.45f, 2);
                }
            }
            else pyreBurning = 0;
            // Shade tuples hold (fx, position, life, fire clock). Because tuples are value types,
            // the changed copy is written back with shades[i] = sh.
            for (int i = shades.Count - 1; i >= 0; i--)
            {
                var sh = shades[i];
                sh.Item3 -= dt; sh.Item4 -= dt;
                if (sh.Item4 <= 0)
                {
                    sh.Item4 = 0.45f;
                    var foe = SigNearest(sh.Item2, 600f);
                    if (foe != null)
                    { Vector2 to = (foe.Position - sh.Item2).normalized; game.Shoot(game.world.Sweep(sh.Item2, sh.Item2 + to * 22, 0), to, ShotPower * 0.6f, false, 0, false, kind).skillTag = "shade"; }
                }
                if (sh.Item3 <= 0) { var fx = sh.Item1; EndFx(ref fx); shades.RemoveAt(i); }
                else shades[i] = sh;
            }
        }

        void TickLightstorm(float dt)
        {
            // sinceHurt is reset only by real hits in SignatureIncoming. Clear-sky shows once at 3
            // seconds; clearSkyShown is not reset here.
            sinceHurt += dt;
            if (Sig("clear_sky") && sinceHurt >= 3 && !clearSkyShown)
            {
                clearSkyShown = true;
                game.Burst(Position + new Vector2(0, 110), 34, V.Hex("e6f2ff", 1f), 0.5f, 5);
            }
            novaWindow = Mathf.Max(0, novaWindow - dt);
            Decay(rimeRest, dt);
            // The keys are copied first, so removing dead bolts does not change the dictionary
            // while it is being enumerated.
            foreach (var b in new List<Foe>(rimeBolts.Keys))
                if (b == null || b.dead) rimeBolts.Remove(b);
            staticFields.RemoveAll(f => f.Item2 <= sigClock);
            if (orbLife > 0)
            {
                orbLife -= dt;
                orbAngle += dt * 3.2f;
                // The orb circles 90 wide and 45 tall at 3.2 radians per second, zapping the
                // nearest foe within 320 every 0.5 seconds.
                var o = Position + new Vector2(Mathf.Cos(orbAngle), Mathf.Sin(orbAngle) * 0.5f) * 90;
                if (orbFx != null) orbFx.Place(o);
                if ((orbClock -= dt) <= 0)
                {
                    orbClock = 0.5f;
                    var t = SigNearest(o, 320f);
                    if (t != null)
                    {
                        ProcHit(t, SpellPower * 0.35f, "lightning");
                        SkillField.Arc(game, o, t.Position);
                    }
                }
                if (orbLife <= 0) EndFx(ref orbFx);
            }
            if (curtainLife > 0)
            {
                curtainLife -= dt;
                foreach (var f in SigAround(curtainAt, 90))
                    if (curtainFrozen.Add(f))
                    {
                        Stun(f, 1);
                        game.Burst(f.Position + new Vector2(0, 50), 50, Frost, 0.4f, 5);
                    }
                if (curtainLife <= 0) EndFx(ref curtainFx);
            }
            if (thunderclapPending)
            {
                thunderclapPending = false;
                game.Zone(Position, 150, SpellPower * 0.6f, 0, 0.2f, false, "nova", "lightning");
                foreach (var f in SigAround(Position, 150)) SkillField.Chill(f, 2);
            }
            if (livingStorm > 0)
            {
                livingStorm -= dt;
                if (livingStormFx != null) livingStormFx.Place(Position);
                if ((stormFxClock -= dt) <= 0)
                {
                    stormFxClock = 0.7f;
                    var t = SigNearest(Position, 380f);
                    if (t != null) SkillField.Arc(game, Position + new Vector2(0, 120), t.Position);
                }
                if (livingStorm <= 0) EndFx(ref livingStormFx);
            }
            if (ballStormLife > 0)
            {
                ballStormLife -= dt;
                // The ball moves at 110 units per second along ballStormDir, swept against the
                // world.
                ballStormAt = game.world.Sweep(ballStormAt, ballStormAt + ballStormDir * 110 * dt, 0);
                if (ballStormFx != null) ballStormFx.Place(ballStormAt);
                if ((ballStormClock -= dt) <= 0)
                {
                    ballStormClock = 0.35f;
                    int n = 0;
                    foreach (var f in SigAround(ballStormAt, 170))
                    {
                        ProcHit(f, SpellPower * 0.4f, "lightning");
                        // Every foe in range is hit, but only the first three get arc visuals.
                        if (n++ < 3) SkillField.Arc(game, ballStormAt, f.Position);
                    }
                }
                if (ballStormLife <= 0)
                {
                    // When it expires, the ball ends in a nova of SpellPower*5 with radius 200.
                    game.Zone(ballStormAt, 200, SpellPower * 5, 0, 0.2f, false, "nova", "lightning");
                    EndFx(ref ballStormFx);
                }
            }
            if (Sig("calm_center"))
            {
                if ((calmClock -= dt) <= 0)
                {
                    // calm is rechecked every 0.1 seconds and holds while no foe is within 200; it
                    // gives the ×1.4 in SignatureContact. Otherwise, a hurricane can fire, gated
                    // by its own key.
                    calmClock = 0.1f;
                    calm = SigNearest(Position, 200, null) == null;
                    if (!calm && ProcReady("hurricane", 8f))
                    {
                        foreach (var f in SigAround(Position, 260))
                        { if (!f.boss) f.knock = (f.Position - Position).normalized * 520; Stun(f, 1); }
                        game.Burst(Position + new Vector2(0, 30), 260, Frost, 0.6f, 5);
                    }
                }
            }
            else calm = false;
        }
    }
}
