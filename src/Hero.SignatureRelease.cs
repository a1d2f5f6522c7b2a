/*
 * Adds hero-specific signature effects on top of the shared skill flow, chosen by the string in
 * kind and by the slot, where slot -1 is the basic shot. SignatureSkillPower rescales a skill's
 * amount, SignatureRelease sends each cast to one per-hero release method, and SignatureShot and
 * SignatureShotResolved adjust hits from projectiles whose Source matches kind. The methods
 * communicate through fields on Hero: release methods arm flags, counters, timers, lists and
 * effect handles that the hit handlers here, or other members, later read and clear. Timestamps
 * are taken from sigClock, so durations are stored either as remaining seconds or as sigClock plus
 * an offset.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SeltaVik
{
    public partial class Hero : Actor
    {
        /// <summary>
        /// Multiplies amount by the signature bonuses that apply to this hero and slot and returns
        /// it; with no matching case amount comes back unchanged. Armed flags are consumed here, so
        /// each bonus is paid out once.
        /// </summary>
        float SignatureSkillPower(int slot, float amount)
        {
            if (kind == "seltavik")
            {
                // Cashing in armed coals clears both the flag and coalHeat, drops a fire zone at
                // SigTarget() and raises the amount by 1.6x.
                if (slot == 1 && coalsArmed) { coalsArmed = false; coalHeat = 0f; game.Zone(SigTarget(), 140f, Power() * 0.35f, 0.7f, 3f, false, "rift", "fire"); amount *= 1.6f; }
                // The unseen strike applies to any slot but 2 and while unseenTime is above zero;
                // it multiplies by 4, so a slot 1 cast with coals also armed gets 1.6 × 4 = 6.4x.
                // It also sets unseenSpread for the next matching hit in SignatureShot.
                if (unseenStrike && unseenTime > 0f && slot != 2)
                { unseenStrike = false; unseenTime = 0f; unseenSpread = true; game.Burst(Position + new Vector2(0f, 60f), 90f, Smoke, 0.4f, 4, 0f, false, false); amount *= 4f; }
            }
            // The bonus grows with resource: at 50 it is 1 + 0.004 × 50 = 1.2x, and at 100 it is
            // 1.4x.
            if (kind == "paladin" && slot == 3 && Sig("merciful_hand"))
                amount *= 1f + 0.004f * resource;
            if (kind == "lyra" && slot == -1 && Sig("raid_beam"))
            {
                // Hold time adds up only while basic shots come less than 0.6 s apart; a longer
                // gap resets it to zero. Example: shots 0.5 s apart add 0.5 each, so the seventh
                // shot sees raidHeld = 3.
                raidHeld = (sigClock - lastRaidShot) < 0.6f ? raidHeld + (sigClock - lastRaidShot) : 0f;
                lastRaidShot = sigClock;
                // Charge reaches 1 after three seconds of held fire, which makes the multiplier
                // range from 0.5x on a fresh shot to 3x at full charge; at 1.5 s it is 0.5 + 2.5 ×
                // 0.5 = 1.75x.
                float charge = Mathf.Clamp01(raidHeld / 3f);
                // raidFull is read by ReleaseLyraSignature to add the twin raid beams.
                raidFull = charge >= 1f;
                amount *= 0.5f + 2.5f * charge;
            }
            return amount;
        }

        /// <summary>
        /// Chooses the release handler for this hero's kind; an unmatched kind does nothing.
        /// </summary>
        void SignatureRelease(int slot, Vector2 aim)
        {
            switch (kind)
            {
                case "seltavik": ReleaseNightfire(slot, aim); break;
                case "angela": ReleaseLightstorm(slot, aim); break;
                case "paladin": ReleaseDarius(slot, aim); break;
                case "lyra": ReleaseLyraSignature(slot, aim); break;
                case "codebreaker": ReleaseCodebreaker(slot, aim); break;
            }
        }

        /// <summary>
        /// Basic shots (slot -1) track continuous drawing and phoenix follow-ups, slots -1 and 0
        /// count feathers, and slots 1 to 4 each arm their own effects. A single call can run
        /// several of these blocks.
        /// </summary>
        void ReleaseNightfire(int slot, Vector2 aim)
        {
            if (slot == -1)
            {
                // Same pattern as the raid charge but with a 0.7 s gap limit: shots 0.35 s apart
                // reach 1.75 s of draw on the sixth shot, which meets the 1.5 s threshold.
                drawHeld = (sigClock - lastBasicShot) < 0.7f ? drawHeld + (sigClock - lastBasicShot) : 0f;
                lastBasicShot = sigClock;
                if (Sig("kindling_draw") && drawHeld >= 1.5f)
                {
                    // Draw time resets on release, so another kindled flare needs another full 1.5
                    // s of draw.
                    drawHeld = 0f;
                    var flare = game.Shoot(SigMuzzle(aim), aim, ShotPower * 1.4f, false, 1, false, kind);
                    flare.skillTag = "kindled";
                    for (int step = 0; step < 4; step++)
                        game.Zone(game.world.Sweep(Position, Position + aim * (80f + step * 85f), 0f), 55f, ShotPower * 0.4f, 0.1f + step * 0.08f, 2f, false, "rift", "fire");
                    game.Burst(Position + new Vector2(0f, 61f) + aim * 30f, 46f, V.Hex("fff1c4", 1f), 0.3f, 4, 0f, false, false);
                }
                // While the phoenix lives and its target is alive, each basic shot also fires a
                // weaker shot (0.8x ShotPower) straight at that target, whatever the aim.
                if (phoenixLife > 0f && phoenixTarget != null && !phoenixTarget.dead)
                {
                    var chase = (phoenixTarget.Position - Position).normalized;
                    var reprise = game.Shoot(SigMuzzle(chase), chase, ShotPower * 0.8f, false, 0, false, kind);
                    reprise.skillTag = "phoenix";
                }
            }
            if (slot == -1 || slot == 0)
            {
                // The counter only advances when rekindle holds, because && short-circuits; the
                // eighth counted cast arms a feather, which SignatureShot consumes on the next
                // matching hit.
                if (Sig("rekindle") && ++featherCount >= 8)
                {
                    featherCount = 0;
                    featherArmed = true;
                    game.Burst(Position + new Vector2(0f, 70f), 40f, V.Hex("ffd27a", 1f), 0.35f, 4, 0f, false, false);
                }
            }
            if (slot == 2)
            {
                if (Sig("hunters_smoke")) smokeCrits = 3;
                if (Sig("afterburn"))
                    for (int i = 0; i < 4; i++)
                    {
                        // Four fire patches at 35, 100, 165 and 230 units along aim; each is also
                        // recorded in fireLine with an expiry three seconds after sigClock.
                        var at = game.world.Sweep(Position, Position + aim * (35f + i * 65f), 0f);
                        game.Zone(at, 55f, Power() * 0.2f, 0f, 3f, false, "rift", "fire");
                        fireLine.Add((at, sigClock + 3f));
                    }
                if (Sig("nightfall"))
                {
                    // Arms the unseen strike for three seconds and records where it started;
                    // SignatureSkillPower and SignatureShot read these fields.
                    unseenTime = 3f; unseenFrom = Position; unseenStrike = true;
                    game.Burst(Position + new Vector2(0f, 50f), 110f, Smoke, 0.6f, 5, 0f, false, false);
                }
                if (Sig("afterimage_army"))
                {
                    // The list holds at most three shades: the oldest has its effect ended before
                    // it is removed, so no effect is left without an owner.
                    if (shades.Count >= 3) { var spent = shades[0].fx; EndFx(ref spent); shades.RemoveAt(0); }
                    shades.Add((Echo(Position, new Color(0.45f, 0.3f, 0.6f, 0.55f)), Position, 4f, 0.20f));
                }
            }
            if (slot == 3)
            {
                // Adds back the slot 3 cost, with resource capped at 100.
                if (Sig("living_pyre")) resource = Mathf.Min(100f, resource + CostOf(3));
                if (Sig("second_spring"))
                {
                    // A second cast inside the open window turns on trapBoost and closes the
                    // window.
                    if (sigClock < trapWindow)
                    { trapWindow = 0f; trapBoost = true; }
                    else
                    { trapWindow = sigClock + 2f; trapCooldownEnd = sigClock + cooldowns[3]; cooldowns[3] = 0.4f; }
                }
            }
            if (slot == 1 && Sig("thousand_cinders"))
            { cinderStorm = 4f; cinderClock = 0f; cooldowns[1] = stats.cooldowns[1] * cooldownFactor + 4f; }
            if (slot == 4 && Sig("sunfall") && !Recast(4))
            {
                // Life and budget both start at 8, the fed set is emptied, and the old phoenix
                // effect is ended before its handle is replaced.
                phoenixLife = phoenixBudget = 8f;
                phoenixFed.Clear();
                EndFx(ref phoenixFx);
                phoenixFx = Fx(Position, Art.Tile(8), Ember, 150f, 90f).UseNeutral1336("phoenix", 150f);
            }
        }

        void ReleaseLightstorm(int slot, Vector2 aim)
        {
            // Precise casts are slots 0, 1 and 3 plus the first cast of slot 4; recasts and slot 2
            // are excluded.
            bool precise = slot == 0 || slot == 1 || slot == 3 || (slot == 4 && !Recast(4));
            if (slot >= 0 && !Recast(slot) && Sig("overcharge"))
            {
                // Spending builds up toward overcharge only on non-recast skill casts, never on
                // basic shots.
                overchargeSpent += CostOf(slot);
                if (Sig("overcharge") && !overcharged && overchargeSpent >= 300f)
                {
                    overcharged = true;
                    // Subtracting 300 keeps the surplus: spending 320 arms overcharge and carries
                    // 20 over. More spending while armed adds up but cannot trigger again until
                    // slot 0 consumes the charge.
                    overchargeSpent -= 300f;
                    game.Burst(Position + new Vector2(0f, 95f), 60f, Storm, 0.5f, 5, 0f, false, false);
                }
            }
            if (precise && Sig("clear_sky") && sinceHurt >= 3f)
            {
                // A precise cast made three or more seconds after sinceHurt was last reset refunds
                // its own cost. Resetting sinceHurt means the next refund needs another three
                // seconds.
                resource = Mathf.Min(100f, resource + CostOf(slot));
                sinceHurt = 0f; clearSkyShown = false;
                game.Burst(Position + new Vector2(0f, 100f), 46f, V.Hex("e6f2ff", 1f), 0.4f, 5, 0f, false, false);
            }
            if (precise && slot != 4 && livingStorm > 0f)
            {
                var near = SigAround(Position, 450f);
                // Random.Range with int bounds excludes the upper bound, so any of the gathered
                // foes can be picked.
                if (near.Count > 0)
                    game.Zone(near[UnityEngine.Random.Range(0, near.Count)].Position, 90f, SpellPower * 1.2f, 0.2f, 0.2f, false, "meteor", "lightning");
            }
            switch (slot)
            {
                case 0:
                    if (Sig("eye_of_the_storm"))
                    {
                        orbLife = 3f; orbClock = 0.5f;
                        EndFx(ref orbFx);
                        orbFx = Fx(Position, Art.Tile(3), Storm, 34f, 75f).UseNeutral1336("orb", 34f);
                    }
                    if (Sig("forked_bolt"))
                        foreach (int side in new[] { -1, 1 })
                        {
                            var fork = game.Shoot(SigMuzzle(aim), V.Rotated(aim, side * 0.38f), SpellPower * 0.6f, false, 0, false, kind);
                            fork.skillTag = "fork";
                        }
                    // Slot 0 spends an armed overcharge to start a six-second ball storm 60 units
                    // ahead, stored with the aim direction.
                    if (overcharged && Sig("overcharge"))
                    {
                        overcharged = false;
                        ballStormLife = 6f; ballStormClock = 0f;
                        ballStormAt = game.world.Sweep(Position, Position + aim * 60f, 0f);
                        ballStormDir = aim;
                        EndFx(ref ballStormFx);
                        ballStormFx = Fx(ballStormAt, Art.Tile(3), Storm, 90f, 70f).UseNeutral1336("orb", 90f);
                    }
                    break;
                case 1:
                    novaWindow = 0.45f;
                    if (Sig("marginalia"))
                    {
                        // At most three runes exist; the oldest is ended and dropped to make room.
                        if (runes.Count >= 3) { var spent = runes[0].fx; EndFx(ref spent); runes.RemoveAt(0); }
                        runes.Add((Fx(Position, Art.Tile(5), Storm, 70f, 4f).UseNeutral1343(5, 70f), Position));
                    }
                    // Replays the spells recorded in recentSpells. Slot 1 is never recorded, so it
                    // cannot replay itself.
                    if (Sig("rewritten_sky")) ReplaySpells();
                    break;
                case 2:
                    if (Sig("polar_curtain"))
                    {
                        // Starts a two-second curtain at the hero's position and clears the set of
                        // foes frozen by the previous one.
                        curtainAt = Position; curtainLife = 2f;
                        curtainFrozen.Clear();
                        EndFx(ref curtainFx);
                        curtainFx = Fx(Position, Art.Tile(6), new Color(0.55f, 0.95f, 0.85f), 150f, 30f).UseNeutral1343(6, 150f);
                    }
                    if (Sig("thunderclap")) thunderclapPending = true;
                    if (Sig("absolute_zero"))
                    {
                        // Calls Stun for two seconds on every foe that SigAround returns within
                        // 300 units.
                        foreach (var foe in SigAround(Position, 300f)) Stun(foe, 2f);
                        game.Burst(Position + new Vector2(0f, 20f), 300f, Frost, 0.7f, 5, 0f, false, false);
                    }
                    break;
                case 3:
                    {
                        var at = SigTarget();
                        // Every slot 3 cast records a static field with a four-second expiry;
                        // SignatureShot's refraction checks these.
                        staticFields.Add((at, sigClock + 4f));
                        // Walking backward lets RemoveAt drop a detonated rune without skipping
                        // the next one. Each rune within 190 of the target bursts and is consumed.
                        for (int i = runes.Count - 1; i >= 0; i--)
                            if (Vector2.Distance(runes[i].at, at) <= 190f)
                            {
                                game.Zone(runes[i].at, 120f, SpellPower * 0.8f, 0f, 0.2f, false, "nova", "magic");
                                var spent = runes[i].fx; EndFx(ref spent);
                                runes.RemoveAt(i);
                            }
                        if (livingStorm > 0f) SkillField.Chain(this, at, SpellPower * 0.6f, 6, CastOrigin);
                        break;
                    }
                case 4:
                    if (!Recast(4))
                    {
                        if (Sig("true_north"))
                        {
                            Foe focus = null;
                            // Picks the foe with the highest hp near the target; two delayed
                            // strikes then land 0.35 s apart.
                            foreach (var foe in SigAround(SigTarget(), 450f)) if (focus == null || foe.hp > focus.hp) focus = foe;
                            if (focus != null)
                                for (int i = 0; i < 2; i++) game.Zone(focus.Position, 95f, SpellPower * 1.2f, 0.6f + i * 0.35f, 0.2f, false, "meteor", "lightning");
                        }
                        if (Sig("living_storm"))
                        {
                            livingStorm = 10f;
                            EndFx(ref livingStormFx);
                            livingStormFx = Fx(Position, Art.Glow, new Color(0.45f, 0.6f, 1f), 160f, 190f);
                        }
                    }
                    break;
            }
            // Keeps the last three recorded casts of slots 0, 3 and a first slot 4, oldest first,
            // for ReplaySpells.
            if (slot == 0 || slot == 3 || slot == 4 && !Recast(4))
            {
                recentSpells.Add(slot);
                if (recentSpells.Count > 3) recentSpells.RemoveAt(0);
            }
        }

        /// <summary>
        /// Replays each remembered slot at 0.7x SpellPower around the hero; with SpellPower 100
        /// that is six shots at 70, three zones at 49 or one zone at 455.
        /// </summary>
        void ReplaySpells()
        {
            float dmg = SpellPower * 0.7f;
            // The loop variable kind hides the hero field, so the hero's own kind is passed as
            // this.kind.
            foreach (int kind in recentSpells)
            {
                if (kind == 0)
                    for (int i = 0; i < 6; i++) game.Shoot(Position, V.FromAngle(i * Mathf.PI / 3f), dmg, false, 2, false, this.kind);
                else if (kind == 3)
                    for (int i = 0; i < 3; i++) game.Zone(game.world.Sweep(Position, Position + V.FromAngle(i * Mathf.PI * 2f / 3f) * 170f, 0f), 120f, dmg * 0.7f, 0.1f, 4f, false, "rift", "lightning");
                else if (kind == 4)
                    game.Zone(Position, 230f, dmg * 6.5f, 0.6f, 2.5f, false, "meteor", "lightning");
            }
            // The burst plays only when at least one spell was replayed.
            if (recentSpells.Count > 0) game.Burst(Position, 220f, Storm, 0.6f, 5, 0f, false, false);
        }

        void ReleaseDarius(int slot, Vector2 aim)
        {
            // Any basic shot or slot 0 cast primes all three swing flags together.
            if (slot == -1 || slot == 0)
            { oathSwing = sunSwing = fortressSwing = true; }
            // Fires when combo + 1 is a multiple of three, so when combo is 2, 5, 8 and so on,
            // giving every third swing.
            if (slot == -1 && Sig("morning_bell") && (combo + 1) % 3 == 0) bellPending = true;
            if (slot == 1)
            {
                if (Sig("solar_bulwark")) { bulwarkActive = true; bulwarkStored = 0f; }
                if (Sig("living_fortress")) fortress = true;
            }
            if (slot == 2)
            {
                if (Sig("holy_ground"))
                    for (int step = 0; step < 4; step++)
                    {
                        // Holy patches at 30, 85, 140 and 195 units along aim, each logged in
                        // holyPath with a three-second expiry.
                        var at = game.world.Sweep(Position, Position + aim * (30f + step * 55f), 0f);
                        game.Zone(at, 60f, Power() * 0.16f, 0f, 3f, false, "rift", "holy");
                        holyPath.Add((at, sigClock + 3f));
                    }
                // Stored light above 1 is spent all at once as a lance dealing three times the
                // stored value, then reset to zero.
                if (Sig("martyrs_light") && martyrLight > 1f)
                {
                    var lance = game.Shoot(SigMuzzle(aim), aim, martyrLight * 3f, false, 1, false, kind);
                    lance.skillTag = "martyr";
                    game.Burst(Position + new Vector2(0f, 80f), 120f, Sun, 0.5f, 4, 0f, false, false);
                    martyrLight = 0f;
                }
            }
            if (slot == 3 && Sig("returning_light"))
            {
                // Schedules the return 0.45 s later from a point 360 units along aim, with damage
                // fixed now at SpellPower × 1.96.
                returnAt = sigClock + 0.45f; returnFrom = game.world.Sweep(Position, Position + aim * 360f, 0f);
                returnDamage = SpellPower * 2.8f * 0.7f;
                for (int step = 0; step < 4; step++)
                    game.Zone(game.world.Sweep(Position, Position + aim * (70f + step * 80f), 0f), 60f, Power() * 0.12f, 0.1f, 2f, false, "rift", "holy");
            }
            // During the protocol, casts of slots 0 to 3 refund their own cost, capped at 100.
            if (slot >= 0 && slot != 4 && InProtocol && Sig("endless_conviction"))
                resource = Mathf.Min(100f, resource + CostOf(slot));
            if (slot == 4)
            {
                if (!InProtocol)
                {
                    // Entering the protocol moves the overflow cell into protocolOverflow and
                    // empties the cell.
                    protocolOverflow = overflowCell;
                    overflowCell = 0f;
                    if (Sig("second_sun"))
                    {
                        secondSun = true;
                        EndFx(ref sunFx);
                        sunFx = Fx(Position, Art.Glow, Sun, 120f, 210f);
                    }
                }
                else
                {
                    // Recasting inside the protocol opens a 0.4 s judgment window.
                    judgmentWindow = 0.4f;
                    if (Sig("last_light"))
                        game.Zone(Position, 320f, SpellPower * 1.5f, 0.15f, 0.2f, false, "nova", "holy");
                    // A primed second sun is spent on this recast as a large strike at 12x Power,
                    // and its effect is ended.
                    if (secondSun)
                    {
                        secondSun = false;
                        EndFx(ref sunFx);
                        game.Zone(Position, 380f, Power() * 12f, 0.35f, 0.2f, false, "meteor", "holy");
                        game.Burst(Position + new Vector2(0f, 120f), 260f, Sun, 0.8f, 4, 0f, false, false);
                        game.ImpactShake(0.5f);
                    }
                }
            }
        }

        void ReleaseLyraSignature(int slot, Vector2 aim)
        {
            if (slot == -1)
            {
                // The counter only advances with hype_shot unlocked. Every 10th basic shot
                // adds the coin.
                if (Sig("hype_shot") && ++hypeCount >= 10)
                {
                    hypeCount = 0;
                    // The tenth counted shot resets the counter and fires a 1.8x coin shot.
                    var coin = game.Shoot(SigMuzzle(aim), aim, ShotPower * 1.8f, false, 1, false, kind);
                    coin.skillTag = "hype";
                    game.Burst(Position + new Vector2(0f, 61f) + aim * 30f, 50f, Plasma, 0.3f, 4, 0f, false, false);
                }
                // Uses raidFull as last set by SignatureSkillPower; the beams split by 0.12 to
                // each side.
                if (raidFull && Sig("raid_beam"))
                    foreach (int side in new[] { -1, 1 })
                    {
                        var beam = game.Shoot(SigMuzzle(aim), V.Rotated(aim, side * 0.12f), ShotPower * 3f, false, 1, false, kind);
                        beam.skillTag = "raid";
                    }
                if (holoFx != null)
                {
                    var from = holoFx.Point;
                    // Fires from the hologram toward aimTarget, falling back to aim when the two
                    // are within one unit, so a near-zero vector is never normalized.
                    var fire = (aimTarget - from).sqrMagnitude > 1f ? (aimTarget - from).normalized : aim;
                    // In the mech two copies are spread symmetrically, with offset factors (i −
                    // 0.5) × 0.1 giving −0.05 and +0.05; a single copy gets an offset of 0.
                    int copies = InMech ? 2 : 1;
                    for (int i = 0; i < copies; i++)
                    {
                        var muzzle = game.world.Sweep(Position, from, 0f);
                        var shot = game.Shoot(muzzle, V.Rotated(fire, (i - (copies - 1) * 0.5f) * 0.1f), ShotPower * 0.5f, false, 0, false, kind);
                        shot.skillTag = "holo";
                    }
                }
            }
            if (slot == 1)
            {
                if (Sig("combo_input") && comboWindow > 0f)
                {
                    // Inside the window that slot 2 opens, a snapshot of the current drones is
                    // taken and doubleDrones is set.
                    dronesBefore = new HashSet<Drone>(drones);
                    doubleDrones = true;
                }
                if (holoFx != null)
                    LaunchDrone(SigTarget() + V.Orthogonal(facing) * 60f, SpellPower * 3.4f * 0.5f, 2f, 1, holoFx.Point - Position);
            }
            if (slot == 2)
            {
                // Slot 2 opens the one-second combo window that slot 1 checks.
                if (Sig("combo_input")) comboWindow = 1f;
                if (Sig("contrail"))
                    for (int i = 0; i < 4; i++)
                    {
                        var at = game.world.Sweep(Position, Position + aim * (30f + i * 60f), 0f);
                        contrail.Add((Fx(at, Art.Tile(3), Plasma, 46f, 20f).UseNeutral1336("orb", 46f), at, sigClock + 2.5f));
                    }
                if (Sig("boost_combo"))
                {
                    // Charges never drop below zero; while one remains, the slot 2 cooldown is cut
                    // to 0.3 s for another dash.
                    boostCharges = Mathf.Max(0, boostCharges - 1);
                    if (boostCharges > 0) cooldowns[2] = 0.3f;
                    SigBlast(Position, 150f, Power() * 0.9f, "magic", Plasma);
                    boostDash = true;
                    boostRefunded = false;
                }
            }
            // Needs ProcReady("sponsor", 20f) to pass in addition to the signature check.
            if (slot == 3 && Sig("sponsored_segment") && ProcReady("sponsor", 20f))
            {
                bannerAt = game.world.Sweep(Position, Position + facing.normalized * 90f, 0f);
                bannerTime = 2f;
                Protect(0.3f, 2f);
                EndFx(ref bannerFx);
                bannerFx = Fx(bannerAt, Art.Tile(5), Plasma, 110f, 90f).UseNeutral1343(5, 110f);
            }
            if (slot == 4)
            {
                if (!InMech)
                {
                    // Entering the mech slams the area and marks the first barrage.
                    if (Sig("hard_landing"))
                    {
                        game.Zone(Position, 200f, SpellPower * 2f, 0.25f, 0.2f, false, "meteor", "magic");
                        firstBarrage = true;
                    }
                }
                else
                {
                    // Order matters: titan_mode sets a three-second cooldown, and a pending first
                    // barrage then overrides it to zero once.
                    if (Sig("titan_mode")) cooldowns[4] = 3f;
                    if (firstBarrage && Sig("hard_landing"))
                    {
                        firstBarrage = false;
                        cooldowns[4] = 0f;
                    }
                }
            }
        }

        void ReleaseCodebreaker(int slot, Vector2 aim)
        {
            if (slot == 1 && Sig("honeypot"))
            {
                honeyAt = game.world.Sweep(Position, Position + aim * 90f, 0f);
                honeyTime = 1.5f;
                EndFx(ref honeyFx);
                honeyFx = Echo(honeyAt, new Color(0.4f, 1f, 0.55f, 0.5f));
            }
            if (slot == 2 && Sig("lag_switch"))
            {
                lagDash = true;
                lagClock = 0f;
                lagged.Clear();
            }
            if (slot == 4)
            {
                // Each slot 4 cast resets the kernel beat count and loop flag.
                kernelBeats = 0;
                kernelLooped = false;
                if (Sig("root_granted"))
                    foreach (var foe in new List<Foe>(breached.Keys))
                        if (foe != null && !foe.dead && game.OnScreen(foe.Position))
                        {
                            ProcHit(foe, Power() * 2.5f, "physical");
                            game.Burst(foe.Position + new Vector2(0f, 60f), 60f, Code, 0.4f, 4, 0f, false, false);
                        }
            }
        }

        /// <summary>
        /// Adjusts the damage of a projectile hit and returns it; shots from another source are
        /// returned untouched.
        /// </summary>
        float SignatureShot(Foe foe, Projectile shot, float amount)
        {
            if (shot.Source != kind) return amount;
            switch (kind)
            {
                case "seltavik":
                    // The first matching hit after a feather is armed disarms it and marks this
                    // foe for 0.4 s.
                    if (featherArmed) { featherArmed = false; featherFoe = foe; featherTime = 0.4f; }
                    // Hunter's smoke charges crit only against burning foes, scaling by
                    // stats.critDamage and using one charge each.
                    if (smokeCrits > 0 && foe.burning > 0f)
                    { smokeCrits--; amount *= stats.critDamage; game.Burst(foe.Position + new Vector2(0f, 70f), 40f, Smoke, 0.3f, 4, 0f, false, false); }
                    // Marks a foe hit from more than 500 units away for four seconds, unless it is
                    // already the spotted one.
                    if (Sig("spotter") && foe != spotted && Vector2.Distance(foe.Position, Position) > 500f)
                    { spotted = foe; spotTime = 4f; game.Burst(foe.Position + new Vector2(0f, 110f), 44f, V.Hex("ffd27a", 1f), 0.5f, 4, 0f, false, false); }
                    if (unseenSpread)
                    {
                        unseenSpread = false;
                        // Max keeps any stronger burn already present; the resulting burn on the
                        // struck foe is then copied to others within 300 in the same way.
                        foe.burning = Mathf.Max(foe.burning, 3f);
                        foe.burnDamage = Mathf.Max(foe.burnDamage, Power() * 0.2f);
                        foreach (var other in SigAround(foe.Position, 300f))
                            if (other != foe) { other.burning = Mathf.Max(other.burning, foe.burning); other.burnDamage = Mathf.Max(other.burnDamage, foe.burnDamage); }
                        game.Burst(foe.Position + new Vector2(0f, 30f), 300f, Ember, 0.6f, 2, 0f, false, false);
                    }
                    break;
                case "angela":
                    if (shot.skillTag == "primary")
                    {
                        if (Sig("rime_conductor"))
                        {
                            SkillField.Chill(foe, 1.5f);
                            // Counts primary bolts per foe, starting at 1 for a foe not yet in the
                            // dictionary.
                            int stacks = rimeBolts.TryGetValue(foe, out var banked) ? banked + 1 : 1;
                            rimeBolts[foe] = stacks;
                            // The fifth stack triggers only if the foe is not a key in rimeRest:
                            // bosses get a longer chill, elites a 0.5 s stun and others a 1 s
                            // stun. Stacks keep counting while the foe is resting.
                            if (stacks >= 5 && !rimeRest.ContainsKey(foe))
                            {
                                rimeBolts[foe] = 0;
                                rimeRest[foe] = 3f;
                                if (foe.boss) SkillField.Chill(foe, 3f);
                                else foe.frostStun = Mathf.Max(foe.frostStun, foe.elite ? 0.5f : 1f);
                                game.Burst(foe.Position + new Vector2(0f, 50f), 60f, Frost, 0.5f, 5, 0f, false, false);
                            }
                        }
                        // Rate-limited by ProcReady. The first live static field within 150 of the
                        // foe arcs 60% of the hit to the nearest other foe within 320, and break
                        // allows only one arc per hit.
                        if (Sig("refraction") && ProcReady("refraction", 0.1f))
                            for (int i = 0; i < staticFields.Count; i++)
                                if (staticFields[i].expiry > sigClock && Vector2.Distance(staticFields[i].at, foe.Position) < 150f)
                                {
                                    var other = SigNearest(foe.Position, 320f, foe);
                                    if (other != null)
                                    {
                                        ProcHit(other, amount * 0.6f, "lightning");
                                        SkillField.Arc(game, foe.Position, other.Position);
                                    }
                                    break;
                                }
                    }
                    break;
                case "paladin":
                    // Foes present as keys in witnessed take 12% more from holy launcher shots.
                    if (shot.skillTag == "holy_launcher" && witnessed.ContainsKey(foe))
                        amount *= 1.12f;
                    break;
                case "lyra":
                    if (shot.skillTag == "primary" && Sig("callout"))
                    { calledOut = foe; calloutTime = 6f; }
                    break;
            }
            return amount;
        }

        /// <summary>
        /// Called with the life a hit actually removed, and heals the paladin for 3% of it, capped
        /// at maxHp; a loss of 200 heals 6. Null arguments, a dead hero and non-positive losses do
        /// nothing.
        /// </summary>
        public void SignatureShotResolved(Foe foe, Projectile shot, float lifeLost)
        {
            if (dead || foe == null || shot == null) return;
            if (kind != "paladin" || shot.Source != kind || shot.skillTag != "holy_launcher") return;
            if (!Sig("merciful_hand") || lifeLost <= 0f) return;
            hp = Mathf.Min(maxHp, hp + lifeLost * 0.03f);
        }
    }
}
