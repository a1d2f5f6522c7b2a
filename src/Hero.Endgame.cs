/*
 * Part of the Hero class that layers endgame bonuses on top of gear stats, runs set and perk
 * procs, manages equipment appearance, moves items between backpack, stash and equipped slots, and
 * builds the save snapshot. RecalculateEquipment rebuilds attributes and stats from level and
 * compatible gear, applies tree passives, then calls ApplyEndgame, which adds overclock values and
 * collects perfected perks. Skill casts go through EndgameRelease, outgoing hits through
 * EndgameContact, and incoming damage, counters, kills and lethal blows through their own hooks.
 * Each hook calls the matching Signature method. Proc hooks share the procTimers cooldown map,
 * which ProcReady arms and TickEndgame drains, and the inProc flag, which stops proc damage from
 * triggering more bonuses. Inventory changes edit the three containers, then recalculate stats,
 * refresh appearance and save the loadout.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SeltaVik {
public partial class Hero : Actor {

    /// <summary>
    /// Both maps are cleared and refilled on every call, and this runs after RecalculateEquipment
    /// has reset the stats, so the additions and multipliers below never stack across
    /// recalculations. If the build is not eligible, overclock stays empty.
    /// </summary>
    void ApplyEndgame() {
        overclock.Clear();
        perfected.Clear();
        if (EndgameAccount.BuildEligible(this))
            foreach (EndgameAccount.Stat row in EndgameAccount.Stats)
                overclock[row.effect] = EndgameAccount.Effect(kind, row.effect);
        setRanks = EndgameLoot.Counts(equipped.Values, kind);
        // Perfected perks come only from items this hero kind can use, the same filter the stat
        // pass applies.
        foreach (Item item in equipped.Values)
            if (ItemCatalog.Compatible(item, kind) && !string.IsNullOrEmpty(item.perfectedPerk))
                perfected.Add(item.perfectedPerk);
        string primary = stats.primaryAttribute;
        // The primary-attribute bonus is rounded to a whole point and skipped if the hero has no
        // attribute under that key.
        if (attributes.ContainsKey(primary))
            attributes[primary] += Mathf.RoundToInt(OverclockValue("primary"));
        // Vitality overclock is rounded and doubled, matching the 2 hp per vitality point used in
        // RecalculateEquipment. Health overclock scales base stats.health, not current maxHp.
        // Example: vitality 10, health .05 and base health 200 give +20 + 10 = +30.
        maxHp += 2 * Mathf.RoundToInt(OverclockValue("vitality")) + stats.health * OverclockValue("health");
        maxHp = Mathf.Ceil(maxHp);
        bonus *= 1f + OverclockValue("power");
        // Gear-derived crit is capped at 0.65 in RecalculateEquipment, but the crit overclock can
        // lift it up to 0.75.
        crit = Mathf.Min(0.75f, crit + OverclockValue("crit"));
        // This multiplies after the 0.65 floor set in RecalculateEquipment, so haste can go below
        // it: 0.65 × (1 − 0.1) = 0.585.
        cooldownFactor *= 1f - OverclockValue("haste");
        armor += OverclockValue("armor");
    }
    /// <summary>
    /// Scales a cost by the cost overclock fraction, for example 40 × (1 − 0.1) = 36.
    /// </summary>
    float EndgameCost(float cost) { return cost * (1f - OverclockValue("cost")); }
    /// <summary>
    /// Per-key internal cooldown. It returns true and arms the timer when the key is missing or has
    /// run out. Otherwise it returns false and leaves the remaining time unchanged.
    /// </summary>
    bool ProcReady(string key, float seconds) {
        float remaining;
        if (procTimers.TryGetValue(key, out remaining) && remaining > 0f)
            return false;
        procTimers[key] = seconds;
        return true;
    }
    /// <summary>
    /// Per-frame upkeep. Timers and ghost time keep running while dead, but regeneration stops.
    /// </summary>
    void TickEndgame(float dt) {
        // The keys are copied to a list first because assigning values while enumerating Keys
        // would invalidate the enumerator. Timers clamp at 0, which ProcReady treats as ready.
        if (procTimers.Count > 0)
            foreach (string key in new List<string>(procTimers.Keys))
                procTimers[key] = Mathf.Max(0f, procTimers[key] - dt);
        ghostTime = Mathf.Max(0f, ghostTime - dt);
        TickSignature(dt);
        if (dead) return;
        resource = Mathf.Min(100f, resource + OverclockValue("regen") * dt);
        hp = Mathf.Min(maxHp, hp + OverclockValue("life_regen") * dt);
    }
    /// <summary>
    /// Collects foes within range that have a clear line of sight to the point, in the order
    /// game.Enemies() returns them. It stops at six, so later foes are left out even if they are
    /// closer.
    /// </summary>
    List<Foe> ProcTargets(Vector2 at, float range) {
        var result = new List<Foe>();
        foreach (Foe foe in game.Enemies()) {
            if (result.Count >= 6) break;
            if (Vector2.Distance(foe.Position, at) <= range && game.world.ClearSight(at, foe.Position)) result.Add(foe);
        }
        return result;
    }
    /// <summary>
    /// Sets inProc during the hit so EndgameContact passes the amount through unchanged. The
    /// previous value is restored afterwards so nested calls keep the outer flag. Feedback gets the
    /// hp actually lost, never negative: 50 → 30 reports 20.
    /// </summary>
    void ProcHit(Foe foe, float amount, string element) {
        if (foe == null || foe.dead) return;
        bool old = inProc; inProc = true;
        float before = foe.hp;
        foe.TakeDamage(amount, Position, false, element);
        LightstormHitFeedback3458(foe, Position, element, Mathf.Max(0f, before - foe.hp));
        inProc = old;
    }
    /// <summary>
    /// Returns at once if a proc is already running, so a pulse can't set off another pulse. It
    /// damages up to six foes within 220 and adds a rider for some hero kinds. Paladin heals only
    /// when at least one foe was hit, while lyra gains resource either way.
    /// </summary>
    void Pulse(float strength) {
        if (inProc) return; inProc = true;
        game.Burst(Position, 190f, stats.accent, .3f, 3);
        List<Foe> targets = ProcTargets(Position, 220f);
        foreach (Foe foe in targets) {
            float before = foe.hp; foe.TakeDamage(strength, Position, false, "overclock"); LightstormHitFeedback3458(foe, Position, "lightning", Mathf.Max(0f, before - foe.hp));
            if (kind == "seltavik") foe.burning = Mathf.Max(foe.burning, 2f);
            else if (kind == "codebreaker") foe.chill = Mathf.Max(foe.chill, 1.5f);
        }
        if (kind == "paladin" && targets.Count > 0) hp = Mathf.Min(maxHp, hp + 5f);
        if (kind == "lyra") resource = Mathf.Min(100f, resource + 3f);
        inProc = false;
    }
    /// <summary>
    /// The signature bonus is applied first, then at most one set multiplier, because the first
    /// matching branch returns.
    /// </summary>
    float EndgameSkillPower(int slot, float amount) {
        amount = SignatureSkillPower(slot, amount);
        if (kind == "seltavik" && SetRank(1) >= 2 && slot < 0 && ghostTime > 0f) return amount * 1.3f;
        if (kind == "lyra" && SetRank(0) >= 2 && InMech && (slot < 0 || slot == 0 || slot == 4)) return amount * 1.1f;
        if (kind == "angela" && SetRank(0) >= 2 && slot != 2) return amount * 1.75f;
        // Paladin consumes all covenant stacks for 12% each: 3 stacks give ×1.36, and the cap of 6
        // from conviction gives ×1.72. Slot 0's cooldown also drops by 2 seconds, floored at 0.
        if (kind == "paladin" && SetRank(0) >= 5 && slot == 1 && covenant > 0) {
            float value = amount * (1f + covenant * .12f);
            covenant = 0;
            cooldowns[0] = Mathf.Max(0f, cooldowns[0] - 2f);
            return value;
        }
        return amount;
    }
    /// <summary>
    /// Only slots −2 to 4 are handled. endgameCasts counts only slots 0 and up and drives the
    /// duplicator check. Set thresholds are separate ifs, so a rank of 5 also gets every lower
    /// bonus for the same slot.
    /// </summary>
    void EndgameRelease(int slot, Vector2 aim) {
        if (slot < -2 || slot > 4) return;
        SignatureRelease(slot, aim);
        if (slot >= 0) endgameCasts++;
        // a and b are the ranks of the two sets, read once per cast. Power is captured once so
        // every proc below uses the same value.
        int a = SetRank(0), b = SetRank(1); float power = Power();
        switch (kind) {
            case "seltavik":
                if (a >= 3 && slot == 3) resource = Mathf.Min(100f, resource + 8f);
                if (a >= 4 && (slot == 0 || slot == 1 || slot == 3)) Protect(.3f, 3f);
                if (a >= 5 && slot == 4 && ProcReady("phoenix_set", 3f)) {
                    // The six-target cap applies before the burning check, so foes that are not
                    // burning still count toward it.
                    foreach (Foe foe in ProcTargets(Position, 600f)) {
                        if (foe.burning <= 0f) continue;
                        // Cashes in the remaining burn: ticks are burning / 0.5 rounded up, times
                        // burnDamage, capped at 4 × power. With burning 1.2, burnDamage 10 and
                        // power 20: ceil(2.4) = 3 ticks, 30 damage (under the cap of 80), plus 15
                        // = 45. The burn is then cleared.
                        float damage = Mathf.Min(power * 4f, Mathf.Ceil(foe.burning / .5f) * foe.burnDamage);
                        foe.burning = 0f;
                        ProcHit(foe, damage + power * .75f, "fire");
                    }
                    game.Burst(Position, 240f, stats.accent, .4f, 3);
                }
                if (b >= 2 && slot == 2) ghostTime = 3f;
                if (b >= 3 && slot == 2) resource = Mathf.Min(100f, resource + 8f);
                if (b >= 4 && slot == 3) Protect(.18f, 3f);
                if (b >= 5 && slot == 2 && ProcReady("ghost_trap", 3f)) game.Zone(Position, 105f, power * .80f, 0f, 5f, false, "trap");
                break;
            case "angela":
                // Slots 0, 1 and 3 count as storm casts for the angela set bonuses.
                bool storm = slot == 0 || slot == 1 || slot == 3;
                if (a >= 2 && storm) resource = Mathf.Min(100f, resource + 3f);
                if (a >= 3 && storm) stormCasts++;
                // stormCasts goes up before this check, so every third storm cast procs. After the
                // ultimate at rank 5 sets stormCharge to 3, each storm cast procs instead, still
                // limited by the 0.65 s cooldown, and uses one charge only when it fires.
                if (a >= 3 && storm && (stormCasts % 3 == 0 || stormCharge > 0) && ProcReady("storm_set", .65f)) {
                    if (stormCharge > 0) stormCharge--;
                    // inProc wraps the chain so its hits skip the contact bonuses.
                    inProc = true;
                    SkillField.Chain(this, Position, power * (a >= 5 ? .85f : .5f), a >= 5 ? 5 : 3);
                    inProc = false;
                }
                if (a >= 4 && storm) Protect(.35f, 3f);
                if (a >= 5 && slot == 4) stormCharge = 3;
                if (b >= 2 && slot == 3) Protect(.15f, 4f);
                if (b >= 3 && slot == 2) hp = Mathf.Min(maxHp, hp + maxHp * .05f);
                if (b >= 4 && slot == 3) SkillField.Create(game, this, Position, "winter", power * .35f, 160f, 2f);
                if (b >= 5 && slot == 4 && ProcReady("shelter", 3f)) {
                    // Bosses are chilled and damaged but never frost-stunned.
                    foreach (Foe foe in ProcTargets(Position, 330f)) { SkillField.Chill(foe, 3f); if (!foe.boss) foe.frostStun = Mathf.Max(foe.frostStun, 1f); ProcHit(foe, power * 1.5f, "ice"); }
                    Protect(.25f, 4f);
                }
                break;
            case "paladin":
                // Each basic hit at most every 0.25 s adds resource and one covenant stack, capped
                // at 6, for the slot 1 multiplier in EndgameSkillPower.
                if (a >= 2 && slot == -1 && ProcReady("conviction", .25f)) { resource = Mathf.Min(100f, resource + 3f); covenant = Mathf.Min(6, covenant + 1); }
                if (a >= 3 && slot == 0 && ProcReady("oath", 1f)) { inProc = true; SkillField.Chain(this, Position + facing * 90f, power * .45f, 3); inProc = false; }
                if (a >= 4 && slot == 4) Protect(.2f, 6f);
                if (b >= 2 && slot == 1) Protect(.18f, 4f);
                // Releases the damage stored in citadel by EndgameIncoming on up to six nearby
                // foes. citadel is zeroed even if no foe was in range.
                if (b >= 4 && slot == 2 && citadel > 0f) { foreach (Foe foe in ProcTargets(Position, 220f)) ProcHit(foe, citadel, "holy"); citadel = 0f; }
                if (b >= 5 && slot == 4) { Protect(.3f, 6f); hp = Mathf.Min(maxHp, hp + maxHp * .12f); SkillField.Create(game, this, Position, "ward", power * .25f, 190f, 6f); }
                break;
            case "codebreaker":
                if (a >= 2 && slot == 0) resource = Mathf.Min(100f, resource + 5f);
                // Marks foes around a point 90 units along the aim. At rank 5 the slot 3 branch
                // below consumes these marks, and EndgameContact gives marked foes extra damage.
                if (a >= 3 && slot == 1) foreach (Foe foe in ProcTargets(Position + aim * 90f, 160f)) foe.markTime = Mathf.Max(foe.markTime, 4f);
                if (a >= 4 && (slot == 0 || slot == 1 || slot == 3)) Protect(.3f, 3f);
                // Only marked foes are hit, and their mark is cleared first, so each mark pays out
                // once.
                if (a >= 5 && slot == 3) foreach (Foe foe in ProcTargets(Position + aim * 80f, 170f)) if (foe.markTime > 0f) { foe.markTime = 0f; ProcHit(foe, power * 1.3f, "magic"); }
                if (b >= 2 && slot == 1) Protect(.12f, 1.5f);
                if (b >= 4 && slot == 2) Protect(.22f, 2f);
                // Rollback stacks, capped at 3 by EndgameCounter, multiply the hit. With 2 stacks
                // and power 20, each foe takes 20 × 0.8 × 2 = 32. Stacks are cleared before the
                // hits land.
                if (b >= 5 && (slot == 1 || slot == 3) && rollback > 0 && ProcReady("rollback", 1f)) { int count = rollback; rollback = 0; foreach (Foe foe in ProcTargets(Position, 240f)) ProcHit(foe, power * .8f * count, "magic"); }
                break;
            case "lyra":
                if (a >= 3 && slot == 0 && InMech) mechTime = Mathf.Min(14f, mechTime + .35f);
                if (a >= 4 && slot == 4) Protect(.18f, 3f);
                // Because of short-circuit evaluation, salvo only counts basic shots in the mech
                // at rank 5. Every third one fires a projectile at each of up to six foes within
                // 450, starting from a point swept 25 units forward.
                if (a >= 5 && slot < 0 && InMech && (++salvo) % 3 == 0 && ProcReady("broadcast", .6f)) foreach (Foe foe in ProcTargets(Position, 450f)) game.Shoot(game.world.Sweep(Position, Position + facing * 25f, 0f), (foe.Position - Position).normalized, power * .4f, false, 0, false, kind).skillTag = "mythic_broadcast";
                // Three zones 180 units ahead, placed −75, 0 and +75 along the perpendicular of
                // facing, with delays of 1.5, 1.65 and 1.8 seconds.
                if (b >= 5 && slot == 4 && ProcReady("drone_wave", 5f)) for (int i = 0; i < 3; i++) game.Zone(Position + facing * 180f + V.Orthogonal(facing) * (i - 1) * 75f, 90f, power * 1.2f, 1.5f + i * .15f, .3f, false, "nova").element = "lightning";
                break;
        }
        // Negative slots stop here, so refunds, ultimate reduction and perfected procs apply only
        // to skill slots.
        if (slot < 0) return;
        resource = Mathf.Min(100f, resource + OverclockValue("refund"));
        // Both reductions are subtracted from one factor: ultimate_cdr 0.1 plus overclocked_core
        // gives × 0.78.
        if (slot == 4) cooldowns[4] *= 1f - OverclockValue("ultimate_cdr") - (perfected.Contains("overclocked_core") ? .12f : 0f);
        // Fires on every sixth skill cast. Pulse itself does nothing if a proc is already running.
        if (endgameCasts % 6 == 0 && perfected.Contains("duplicator")) Pulse(power * .45f);
        if (slot == 2 && perfected.Contains("phase") && ProcReady("phase", 3f)) resource = Mathf.Min(100f, resource + 10f);
    }
    /// <summary>
    /// Returns the raw amount during procs, so proc damage gets no set bonus and can't start
    /// chain_reaction. The multipliers stack: a marked foe hit by codebreaker at rank 3 takes ×1.2
    /// × 1.2 = ×1.44 before the signature step.
    /// </summary>
    public float EndgameContact(Foe foe, float amount, bool critical, string element) {
        if (inProc) return amount;
        if (kind == "seltavik" && SetRank(0) >= 2) {
            if (element == "burn") amount *= SetRank(0) >= 4 ? 1.35f : 1.2f;
            else if (element == "fire" && SetRank(0) >= 4) foe.burning = Mathf.Max(foe.burning, 3f);
        }
        if (kind == "lyra" && SetRank(1) >= 2) amount *= 1.1f;
        if (kind == "codebreaker" && SetRank(0) >= 2 && element != "burn") amount *= 1.2f;
        if (kind == "codebreaker" && SetRank(0) >= 3 && element != "burn" && foe.markTime > 0f) amount *= 1.2f;
        // Pulse sets inProc, so its own critical hits can't trigger this again. The 2-second
        // cooldown also limits it.
        if (perfected.Contains("chain_reaction") && critical && ProcReady("chain", 2f)) Pulse(Power() * .4f);
        // Execution applies while the foe is under a quarter of its max hp.
        if (perfected.Contains("execution") && foe.hp < foe.maxHp * .25f) amount *= 1.15f;
        return SignatureContact(foe, amount, critical, element);
    }
    void EndgameIncoming(float raw, float dealt) {
        SignatureIncoming(raw, dealt);
        // While the ward is up and some damage got through, 65% of the blocked part is stored,
        // capped at 2 × power. Raw 100 and dealt 40 add 39.
        if (kind == "paladin" && SetRank(1) >= 3 && wardTime > 0f && dealt > 0f) citadel = Mathf.Min(Power() * 2f, citadel + Mathf.Max(0f, raw - dealt) * .65f);
    }
    public void EndgameCounter() {
        SignatureCounter();
        // Only the codebreaker's second set at rank 3 or higher, once per 2 seconds. The signature
        // counter runs first either way.
        if (kind != "codebreaker" || SetRank(1) < 3 || !ProcReady("counter_set", 2f)) return;
        hp = Mathf.Min(maxHp, hp + maxHp * .06f);
        if (SetRank(1) >= 4) cooldowns[2] = Mathf.Max(0f, cooldowns[2] - 2f);
        if (SetRank(1) >= 5) rollback = Mathf.Min(3, rollback + 1);
    }
    public void EndgameKill(Foe foe) {
        endgameKills++;
        SignatureKill(foe);
        // Every eighth kill clears the cooldown of the first cooling skill among slots 0 to 3,
        // only one per trigger.
        if (perfected.Contains("cascade") && endgameKills % 8 == 0)
            for (int i = 0; i < 4; i++) if (cooldowns[i] > 0f) { cooldowns[i] = 0f; break; }
        if (perfected.Contains("breach") && (foe.boss || foe.elite)) { resource = Mathf.Min(100f, resource + 20f); Protect(.15f, 3f); }
    }
    /// <summary>
    /// The signature survival is tried first. ProcReady is checked last so the 120-second timer is
    /// armed only when the blow was lethal and the perk is owned.
    /// </summary>
    bool EndgameSurvive() {
        if (SignatureSurvive()) return true;
        if (hp > 0f || !perfected.Contains("phoenix") || !ProcReady("phoenix_core", 120f)) return false;
        hp = maxHp * .25f; invincible = 2f; game.Toast("PHOENIX CORE • Lethal damage intercepted"); return true;
    }

    /// <summary>
    /// Every read restores a fresh state from Prefs, so callers keep one local copy, change it and
    /// pass it to StoreAppearance001. A copy that is not stored is lost.
    /// </summary>
    EquipmentAppearance001 AppearanceState001 { get { return EquipmentAppearance001.Restore(Prefs.gearAppearance); } }
    public bool EquipmentAppearanceDefault001 { get { return AppearanceState001.DefaultLook(kind); } }
    public bool HasEquipmentTransmogSelection001(string slot) { return AppearanceState001.Selected(kind, slot) != null; }
    /// <summary>
    /// Mech takes priority over protocol, and protocol over the human form.
    /// </summary>
    public string EquipmentAppearanceForm001 { get { return InMech ? "mech" : (InProtocol ? "protocol" : "human"); } }
    public event System.Action EquipmentAppearanceChanged001;
    static AppearanceItem001 AppearanceDescriptor001(Item item, string hero) {
        if (item == null) return null;
        return new AppearanceItem001 {
            Uid = item.uid, Kind = item.kind, Slot = item.slot,
            Collection = ItemArt.Collection(item),
            Compatible = ItemCatalog.Compatible(item, hero) };
    }
    /// <summary>
    /// The offhand shows nothing while a staff is equipped, matching the two-handed rule in Equip.
    /// </summary>
    AppearanceItem001 AppearanceEquipped001(string slot) {
        Item weapon;
        if (slot == "offhand" && equipped.TryGetValue("weapon", out weapon) && weapon.kind == "staff") return null;
        Item equippedItem;
        return equipped.TryGetValue(slot, out equippedItem) ? AppearanceDescriptor001(equippedItem, kind) : null;
    }
    /// <summary>
    /// Writes the snapshot back to Prefs, restyles and notifies listeners. Only user choices pass
    /// save = true. Acquisition updates leave persisting to a later save.
    /// </summary>
    void StoreAppearance001(EquipmentAppearance001 state, bool save) {
        Prefs.gearAppearance = state.Snapshot();
        RefreshEquipmentAppearance001();
        if (save) Prefs.Save(false);
    }
    public void RefreshEquipmentAppearance001() {
        ApplyStyle();
        if (EquipmentAppearanceChanged001 != null) EquipmentAppearanceChanged001();
    }
    void ObserveAcquiredAppearance001(Item item) {
        EquipmentAppearance001 state = AppearanceState001;
        if (state.ObserveAcquisition(kind, AppearanceDescriptor001(item, kind), true,
                EquipmentAppearanceCatalog001.Current)) StoreAppearance001(state, false);
    }
    /// <summary>
    /// `|=` on bool does not short-circuit, so every owned item is observed. The state is stored
    /// once if anything changed, and the style is refreshed either way.
    /// </summary>
    public void SeedOwnedAppearance001() {
        EquipmentAppearance001 state = AppearanceState001; bool changed = false;
        foreach (Item item in backpack) changed |= state.ObserveAcquisition(kind, AppearanceDescriptor001(item, kind), true,
            EquipmentAppearanceCatalog001.Current);
        foreach (Item item in stash) changed |= state.ObserveAcquisition(kind, AppearanceDescriptor001(item, kind), true,
            EquipmentAppearanceCatalog001.Current);
        foreach (Item item in equipped.Values) changed |= state.ObserveAcquisition(kind, AppearanceDescriptor001(item, kind), true,
            EquipmentAppearanceCatalog001.Current);
        if (changed) StoreAppearance001(state, false); else RefreshEquipmentAppearance001();
    }
    /// <summary>
    /// Add throws on a duplicate key, so each name in Slots must be distinct.
    /// </summary>
    public Dictionary<string, AppearanceSlot001> EquipmentAppearancePlan001() {
        EquipmentAppearance001 state = AppearanceState001;
        Dictionary<string, AppearanceSlot001> result = new Dictionary<string, AppearanceSlot001>();
        foreach (string slot in EquipmentAppearance001.Slots)
            result.Add(slot, state.Resolve(kind, EquipmentAppearanceForm001, slot,
                AppearanceEquipped001(slot), EquipmentAppearanceCatalog001.Current));
        return result;
    }
    public List<AppearanceRow001> EquipmentAppearanceRows001(string slot) {
        return AppearanceState001.Rows(kind, EquipmentAppearanceForm001, slot, AppearanceEquipped001(slot), EquipmentAppearanceCatalog001.Current);
    }
    /// <summary>
    /// Returns false and stores nothing when the state rejects the change. The select and
    /// use-equipped methods below follow the same rule.
    /// </summary>
    public bool SetEquipmentDefaultAppearance001(bool value) {
        EquipmentAppearance001 state = AppearanceState001;
        if (!state.SetDefault(kind, value)) return false;
        StoreAppearance001(state, true); return true;
    }
    public bool SelectEquipmentAppearance001(string slot, string key) {
        EquipmentAppearance001 state = AppearanceState001;
        if (!state.Select(kind, EquipmentAppearanceForm001, slot, key, AppearanceEquipped001(slot),
            EquipmentAppearanceCatalog001.Current)) return false;
        StoreAppearance001(state, true); return true;
    }
    public bool UseEquippedAppearance001(string slot) {
        EquipmentAppearance001 state = AppearanceState001;
        if (!state.UseEquipped(kind, slot)) return false;
        StoreAppearance001(state, true); return true;
    }

    /// <summary>
    /// The backpack has 4 to 7 rows. The stash adds 2 rows per upgrade, up to 6, plus any positive
    /// recovery rows.
    /// </summary>
    public int BackpackCapacityRows { get { return 4 + Mathf.Clamp(backpackUpgrade, 0, 3); } }
    public int StashCapacityRows { get { return StashRows + 2 * Mathf.Clamp(stashUpgrade, 0, 3) + Mathf.Max(0, storageRecoveryRows); } }
    /// <summary>
    /// A failed save is raised as an exception instead of being ignored.
    /// </summary>
    public void SaveStorageUpgrade() {
        game.SaveLoadout(true);
        if (!Prefs.LastSaveSucceeded) throw new System.InvalidOperationException("Storage upgrade could not be saved");
    }

    /// <summary>
    /// The perk is bound to this hero before placement. A cell with x &lt; 0 means the backpack has
    /// no room.
    /// </summary>
    public bool AddItem(Item item) {
        ItemCatalog.BindPerk(item, kind);
        Vector2Int cell = ItemCatalog.FindSpace(backpack, item, BackpackCapacityRows);
        if (cell.x < 0) return false;
        item.at = cell; backpack.Add(item); ObserveAcquiredAppearance001(item); return true;
    }
    public Item ItemById(string uid) {
        foreach (Item item in backpack) if (item.uid == uid) return item;
        foreach (Item item in stash) if (item.uid == uid) return item;
        foreach (Item item in equipped.Values) if (item.uid == uid) return item;
        return null;
    }
    /// <summary>
    /// Searches in the same order as ItemById. It returns the slot name for an equipped item and ""
    /// when the item is not found.
    /// </summary>
    public string Source(string uid) {
        foreach (Item item in backpack) if (item.uid == uid) return "backpack";
        foreach (Item item in stash) if (item.uid == uid) return "stash";
        foreach (var entry in equipped) if (entry.Value.uid == uid) return entry.Key;
        return "";
    }
    /// <summary>
    /// The slot is removed after the loop because removing from equipped while enumerating it would
    /// throw.
    /// </summary>
    void Remove(string uid) {
        backpack.RemoveAll(i => i.uid == uid); stash.RemoveAll(i => i.uid == uid);
        string slot = null;
        foreach (var entry in equipped) if (entry.Value.uid == uid) slot = entry.Key;
        if (slot != null) equipped.Remove(slot);
    }
    /// <summary>
    /// Only backpack and stash are valid destinations. The item is taken from wherever it is,
    /// including an equipped slot, so stats are recalculated before saving.
    /// </summary>
    public bool MoveItem(string uid, string destination, Vector2Int at) {
        Item item = ItemById(uid);
        if (item == null || destination != "backpack" && destination != "stash") return false;
        List<Item> collection = destination == "backpack" ? backpack : stash;
        int max = destination == "backpack" ? BackpackCapacityRows : StashCapacityRows;
        if (!ItemCatalog.Fits(collection, item, at, max, uid)) return false;
        Remove(uid); item.at = at; collection.Add(item); RecalculateEquipment(); RefreshEquipmentAppearance001(); game.SaveLoadout(false); return true;
    }
    /// <summary>
    /// With no slot given, the item's own slot is used, and rings fill ring_left first. Equipping
    /// into the slot it already holds returns true with no side effects.
    /// </summary>
    public bool Equip(string uid, string slot = "") {
        Item item = ItemById(uid);
        if (item == null || !ItemCatalog.Compatible(item, kind)) return false;
        Item currentWeapon;
        if (item.kind == "focus" && equipped.TryGetValue("weapon", out currentWeapon) && currentWeapon.kind == "staff") {
            game.Toast("The staff needs both hands"); return false; }
        if (string.IsNullOrEmpty(slot)) {
            slot = item.slot;
            if (slot == "ring") slot = !equipped.ContainsKey("ring_left") ? "ring_left" : "ring_right";
        }
        bool realRing = item.slot == "ring" && (slot == "ring_left" || slot == "ring_right");
        if (item.slot != slot && !realRing) return false;
        Item already; if (equipped.TryGetValue(slot, out already) && already.uid == uid) return true;
        Item signatureConflict = SignatureCatalog.Conflict(equipped, item, slot);
        if (signatureConflict != null) {
            game.Toast(SignatureCatalog.LimitText(item) + " • Unequip " + signatureConflict.name + " first");
            return false;
        }
        string source = Source(uid);
        // The source is an equipped slot name. Whatever sits in the target slot moves into the
        // source slot, so moving ring_left to ring_right swaps the two rings.
        if (source != "backpack" && source != "stash") {
            Item previous; if (equipped.TryGetValue(slot, out previous)) equipped[source] = previous; else equipped.Remove(source); equipped[slot] = item;
        } else {
            // Works on a copy so that a failed placement leaves the real container unchanged. The
            // copy replaces it only after the displaced offhand and the previous item both fit.
            List<Item> collection = new List<Item>(source == "backpack" ? backpack : stash);
            int maxRows = source == "backpack" ? BackpackCapacityRows : StashCapacityRows;
            collection.RemoveAll(i => i.uid == uid);
            Item previous; equipped.TryGetValue(slot, out previous);
            Item offhand;
            if (item.kind == "staff" && equipped.TryGetValue("offhand", out offhand)) {
                Vector2Int offhandCell = ItemCatalog.FindSpace(collection, offhand, maxRows);
                if (offhandCell.x < 0) { game.Toast("No room for the off-hand item"); return false; }
                offhand.at = offhandCell; collection.Add(offhand);
            }
            if (previous != null) { Vector2Int swapCell = ItemCatalog.FindSpace(collection, previous, maxRows); if (swapCell.x < 0) { game.Toast("No room to swap that item"); return false; } previous.at = swapCell; collection.Add(previous); }
            if (source == "backpack") backpack = collection; else stash = collection;
            if (item.kind == "staff") equipped.Remove("offhand");
            equipped[slot] = item;
        }
        RecalculateEquipment();
        RefreshEquipmentAppearance001();
        game.sound.Play("click"); game.SaveLoadout(false); return true;
    }
    /// <summary>
    /// Starter gear is an item whose rarity, tier and every stat field are all zero.
    /// </summary>
    public static bool IsStarterGear(Item item) {
        return item != null && item.rarity == 0 && item.tier == 0 && item.health == 0
            && item.armor == 0f && item.power == 0f && item.haste == 0f;
    }
    /// <summary>
    /// Returns null if nothing was equipped, "" if the item went into an empty slot, or the name of
    /// the starter item it replaced. Only backpack items with a positive score qualify.
    /// </summary>
    public string AutoEquip(Item item) {
        if (item == null || Source(item.uid) != "backpack" || GearAdvisor.Score(item, this) <= 0f) return null;
        string[] candidates = item.slot == "ring"
            ? new string[] { "ring_left", "ring_right" } : new string[] { item.slot };
        // Prefer truly empty compatible slots before replacing an ordinary empty-hand item.
        foreach (string slot in candidates)
            if (!equipped.ContainsKey(slot) && AutoEquipInto(item, slot, false)) return "";
        // Starter gear has one exception: replace only it, and only with positive power.
        foreach (string slot in candidates) {
            Item current;
            if (equipped.TryGetValue(slot, out current) && IsStarterGear(current)
                && AutoEquipInto(item, slot, true)) return current.name;
        }
        return null;
    }
    /// <summary>
    /// In empty-slot mode any removal, such as a staff pushing out the offhand, blocks the move. In
    /// replacing mode the item must be an upgrade and every removed item must be starter gear.
    /// </summary>
    bool AutoEquipInto(Item item, string slot, bool replacing) {
        GearCompare.Result result = GearCompare.Evaluate(this, item, slot);
        if (!result.canEquip || !result.swapFits) return false;
        if (replacing ? (!result.upgrade || !result.removed.TrueForAll(IsStarterGear))
            : result.removed.Count > 0) return false;
        return Equip(item.uid, slot);
    }
    public bool QuickTransfer(string uid) {
        Item item = ItemById(uid); if (item == null) return false;
        // Anything not in the stash, including equipped items, is sent to the stash.
        string destination = Source(uid) == "stash" ? "backpack" : "stash";
        var collection = destination == "backpack" ? backpack : stash;
        int maxRows = destination == "backpack" ? BackpackCapacityRows : StashCapacityRows;
        Vector2Int cell = ItemCatalog.FindSpace(collection, item, maxRows);
        return cell.x >= 0 && MoveItem(uid, destination, cell);
    }
    public bool Unequip(string uid) {
        Item item = ItemById(uid); if (item == null) return false;
        Vector2Int cell = ItemCatalog.FindSpace(backpack, item, BackpackCapacityRows);
        if (cell.x < 0) { game.Toast("Backpack is full"); return false; }
        return MoveItem(uid, "backpack", cell);
    }
    public bool Discard(string uid) {
        Item item = ItemById(uid); if (item == null) return false;
        Remove(uid); game.DropItem(Position + new Vector2(52, -30), item); RecalculateEquipment(); RefreshEquipmentAppearance001(); game.SaveLoadout(false); return true;
    }
    /// <summary>
    /// Each attribute is its base value plus growth per level after the first: base 10, growth 2 at
    /// level 5 gives 18. Only compatible gear adds to it.
    /// </summary>
    public void RecalculateEquipment() {
        float oldMax = maxHp;
        attributes.Clear();
        for (int i = 0; i < 4; i++) attributes[GameData.AttributeKeys[i]] = stats.baseAttributes[i] + stats.growth[i] * (level - 1);
        foreach (Item item in equipped.Values) if (ItemCatalog.Compatible(item, kind))
            foreach (var pair in ItemCatalog.Attributes(item)) attributes[pair.Key] += pair.Value;
        maxHp = stats.health + 2 * (attributes["vitality"] - BaseAttribute("vitality"));
        armor = stats.armor + 0.02f * (attributes["strength"] - BaseAttribute("strength"));
        crit = Mathf.Min(0.65f, stats.crit + 0.0005f * (attributes["dexterity"] - BaseAttribute("dexterity")));
        bonus = 1f; cooldownFactor = 1f;
        perks.Clear();
        foreach (Item item in equipped.Values) if (ItemCatalog.Compatible(item, kind)) {
            // For each perk id, the highest value among equipped items is kept.
            maxHp += item.EffHealth; armor += item.EffArmor; bonus += item.EffPower; cooldownFactor -= item.EffHaste;
            Perk perk = ItemCatalog.PerkOf(item, kind);
            if (perk != null) { int existing; perks[perk.id] = Mathf.Max(perks.TryGetValue(perk.id, out existing) ? existing : 0, perk.value); }
        }
        if (!perks.ContainsKey("shadow_guard")) shadowGuardTime = 0f;
        perkShots = 0; perkCasts = 0;
        // The cooldown floor applies before tree passives and endgame haste, which may lower it
        // further.
        cooldownFactor = Mathf.Max(0.65f, cooldownFactor);
        ApplyTreePassives();
        ApplyEndgame();
        // hp moves by the change in maxHp: hp 80 with the maximum going from 100 to 120 becomes
        // 100, then it is clamped to the new range.
        hp = Mathf.Clamp(hp + maxHp - oldMax, 0, maxHp);
    }
    public Dictionary<string, object> Snapshot() {
        var equippedData = new Dictionary<string, object>();
        foreach (var pair in equipped) equippedData[pair.Key] = pair.Value.ToData();
        var backpackData = new List<object>(); foreach (Item item in backpack) backpackData.Add(item.ToData());
        var stashData = new List<object>(); foreach (Item item in stash) stashData.Add(item.ToData());
        // The tree entry is null when no tree exists.
        return new Dictionary<string, object> { {"backpack", backpackData}, {"stash", stashData}, {"equipped", equippedData}, {"potions", potions}, {"gold", gold}, {"backpack_upgrade", backpackUpgrade}, {"stash_upgrade", stashUpgrade}, {"storage_recovery_rows", storageRecoveryRows}, {"level", level}, {"xp", xp}, {"tree", tree != null ? tree.Snapshot() : null} };
    }
}
}
