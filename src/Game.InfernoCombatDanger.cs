/*
 * Supports scripted diagnostic runs of the game: it assembles echo-roster reports, finds and
 * clicks uniquely labelled UI buttons, and saves hashed screenshots. It also scores combat danger
 * at candidate points so the bot can change its steering, parses and checks the endgame capture
 * arguments, and normalizes build snapshots for comparison. The steering methods share the bot
 * input in ngInput002, rewriting its move, attack, pressed and held sets after the ordinary combat
 * logic has filled them. Private fields of hazards, foes and projectiles are read by reflection
 * through DiagField. The hazard geometry test is the reflected method in ngFinaleThreatens014,
 * which must be resolved before any hazard scoring runs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace SeltaVik {
public partial class Game : MonoBehaviour {
    /// <summary>
    /// Returns null when the roster run was never requested, so a caller can leave the section out
    /// of its report. Every other entry copies accumulated state, except the ability-use flag,
    /// which NgEchoRosterUsed010 computes at call time, and the fixed list of limits.
    /// </summary>
    object NgEchoRosterReport010() {
        if (!ngEchoRosterRequested010) return null;
        return new Dictionary<string, object> { {"requested",true}, {"hero",chosen},
            {"entered_through_production_confirmation",ngEchoRosterEntered010},
            {"optional_all_six_reward_ui_requested",ngEchoRosterRewardRequested010},
            {"optional_all_six_reward_ui_completed",ngEchoRosterRewardCompleted010},
            {"ready_after_actual_first_portal_unlock_saved_ui",ngEchoRosterReady010},
            {"affected_ability_actually_used",NgEchoRosterUsed010()},
            {"core_releases",ngEchoRosterReleases010},{"cyclone_paid_steps",ngEchoRosterSteps010},
            {"guard_activations",ngEchoRosterGuards010},
            {"successful_incoming_counters",ngEchoRosterCounters010},
            {"original_configuration",ngEchoRosterOriginal010},
            {"specialized_configuration",ngEchoRosterSpecialized010},
            {"images",ngEchoRosterImages010},{"transactions",ngEchoRosterTransactions010},
            {"event_journal",ngEchoRosterEvents010},{"limits",new List<object>{
                "COMPLETE also requires two real portal entries and committed chapter claims. No forced enemy, award, clear, HP/resource reset or direct Core/Cast call during LIVE.",
                "Codebreaker coverage is real Skill II guard activation; a successful incoming counter is separately reported and may remain unobserved. No causal counter damage proof.",
                "Paladin paid-step observations distinguish a true held channel from ordinary pending Core releases. No exact distinct-contact count or causal ward damage proof.",
                "Configuration/UI/clock snapshots are not balanced same-target original-versus-Echo trials, manual clears or physical input-device evidence.",
                "All setup seeding and Button.onClick UI transactions remain explicit. Ordinary gameplay uses existing BotInput and Game.Update only."
            }} };
    }
    /// <summary>
    /// Clicks a button only when exactly one candidate matches. By-name lookups search skillScreen
    /// for InfernoEcho001 and the active echo screen for any other name. Text lookups search menus.
    /// Every lookup that reaches the scan is logged as a transaction, including zero or duplicate
    /// matches, which then return false without clicking.
    /// </summary>
    bool NgEchoRosterClick010(string identity, bool byName) {
        Component container = byName
            ? identity == "InfernoEcho001"
                ? (Component)skillScreen
                : CampaignEchoScreen001.Active
            : menus;
        // A missing container, such as no active echo screen, returns before anything is logged.
        if (container == null) return false;
        Button found = null; int matches = 0;
        foreach (Button b in container.GetComponentsInChildren<Button>()) {
            // Buttons that are destroyed, outside a valid scene, inactive or not interactable are
            // never candidates.
            if (b == null || !b.gameObject.scene.IsValid() || !b.isActiveAndEnabled ||
                !b.IsInteractable()) continue;
            Text t = b.GetComponentInChildren<Text>();
            // In name mode the GameObject name must equal identity. In text mode the first child
            // Text must equal it exactly, and a button without Text is skipped.
            if (byName ? b.name != identity : t == null || t.text != identity) continue;
            matches++; found = b;
        }
        // The transition-safety result is only recorded in the transaction. It does not stop the
        // click.
        string reason; bool ok = CampaignTransitionSafe(out reason);
        ngEchoRosterTransactions010.Add(new Dictionary<string, object> { {"type","production_ui_lookup"},
            {"identity",identity},{"matches",matches},{"engine_frame",Time.frameCount},
            {"mode",mode.ToString()},{"actual_in_haven",InHaven},{"transition_safe",ok},
            {"transition_reason",reason} });
        if (matches != 1) return false;
        // The button is selected first so the event system's selection matches the clicked button.
        // With no current EventSystem the click still goes through onClick directly.
        EventSystem.current?.SetSelectedGameObject(found.gameObject); found.onClick.Invoke(); return true;
    }
    /// <summary>
    /// Returns the full text of the single interactable menu button whose label starts with prefix,
    /// using ordinal comparison. Zero or several matches return null, so with labels "AB" and "AC"
    /// the prefix "A" gives null and "AB" gives "AB".
    /// </summary>
    string NgEchoRosterMenuLabel010(string prefix) {
        string found = null; int matches = 0;
        foreach (Button b in menus.GetComponentsInChildren<Button>()) {
            if (b == null || !b.gameObject.scene.IsValid() || !b.isActiveAndEnabled ||
                !b.IsInteractable()) continue;
            Text t = b.GetComponentInChildren<Text>();
            if (t == null || !t.text.StartsWith(prefix, StringComparison.Ordinal)) continue;
            found = t.text; matches++;
        }
        return matches == 1 ? found : null;
    }
    /// <summary>
    /// Waits two frames, forces a canvas rebuild, then waits for end of frame so the UI is fully
    /// drawn before capture. The file is named after label, so reusing a label overwrites the
    /// earlier image. The image record keeps the hash of the written file together with the frame,
    /// tick and UI context.
    /// </summary>
    IEnumerator NgEchoRosterPhoto010(string label) {
        yield return Frames(2);
        Canvas.ForceUpdateCanvases();
        yield return new WaitForEndOfFrame();
        string directory = Path.Combine(OutDir(), "echo_roster_ui_originals");
        Directory.CreateDirectory(directory);
        // Width and height are read here because the texture is destroyed before they are
        // recorded.
        Texture2D shot = RenderScreenshot(true); byte[] png; int width = shot.width; int height = shot.height;
        // The finally block destroys the texture even when encoding throws.
        try { png = shot.EncodeToPNG(); } finally { UnityEngine.Object.Destroy(shot); }
        string path = Path.Combine(directory, label + ".png"); File.WriteAllBytes(path, png);
        ngEchoRosterImages010.Add(new Dictionary<string, object> { {"path","echo_roster_ui_originals/" + label + ".png"},
            {"sha256",NgFileHash001(path)},{"bytes",png.Length},{"width",width},{"height",height},
            {"engine_frame",Time.frameCount},{"completed_world_updates",ngTicks002},
            {"mode",mode.ToString()},{"stage",stage},{"selected_ui",NgCombatSelectedUiName002()},
            {"equipped_echo",CampaignProgression.EquippedEcho(chosen)},
            {"stagecard_view",mode == GameMode.StageCard ? NgEchoStageCardView008() : null} });
    }
    /// <summary>
    /// Scores one hazard at a point, where zero means no danger. A blocked line of sight always
    /// gives zero. One-shot hazards score 100 plus their escape value when the threat check holds.
    /// Rings score by their radial band and gap. Any other shape gets 0.1 plus its penetration
    /// depth when the check holds, so a threatened point scores above zero.
    /// </summary>
    float NgFinaleDanger014(FinaleHazard hazard, Vector2 point) {
        if (!world.ClearSight(hazard.transform.position, point)) return 0f;
        bool truthful = (bool)ngFinaleThreatens014.Invoke(hazard, new object[]{point});
        if (hazard.IsOneShot022) {
            if (!truthful) return 0f;
            return 100f + hazard.OneShotEscape022(point);
        }
        Vector2 delta = point - (Vector2)hazard.transform.position;
        // Convert.ToSingle accepts whatever numeric type the private fields are boxed as.
        float radius = Convert.ToSingle(DiagField(hazard, "radius"));
        float width = Convert.ToSingle(DiagField(hazard, "width"));
        Vector2 aim = (Vector2)DiagField(hazard, "aim");
        // Points within 0.72 rad of the aim direction fall in the ring's gap and score zero.
        // Otherwise the escape is the smallest of the distances to the inner edge, the outer edge
        // and the gap edge. Example: radius 200, width 20, distance 100 and angle error 1.0 give a
        // band of 55 to 220 and min(45, 120, 100·sin 0.28 ≈ 27.6) = 27.6.
        if (hazard.shape == "ring") {
            float angleError = Mathf.Abs(Mathf.DeltaAngle(V.Angle(delta) * Mathf.Rad2Deg,
                V.Angle(aim) * Mathf.Rad2Deg)) * Mathf.Deg2Rad;
            if (angleError < 0.72f) return 0f;
            float minimumSegmentDistance = 75f - width, maximumSegmentDistance = radius + width;
            if (delta.magnitude < minimumSegmentDistance || delta.magnitude > maximumSegmentDistance) return 0f;
            // The angle beyond the gap is capped at π/2, so the sideways escape never exceeds the
            // point's distance.
            float escape = Mathf.Min(new[]{ delta.magnitude - minimumSegmentDistance,
                maximumSegmentDistance - delta.magnitude,
                delta.magnitude * Mathf.Sin(Mathf.Min(angleError - 0.72f, Mathf.PI * .5f)) });
            bool active = Convert.ToSingle(DiagField(hazard,"age")) >= Convert.ToSingle(
                DiagField(hazard,"warning"));
            // 100 is added only once the warning time has passed and the threat check
            // holds, so a ring that has not yet fired ranks below a live one.
            return Mathf.Max(0f, escape) + (truthful && active ? 100f : 0f);
        }
        // From here on, a point the threat check rejects scores zero.
        if (!truthful) return 0f;
        // Depth is width minus the distance from delta to what V.ClosestOnSegment returns for the
        // endpoints aim·55 and aim·radius, floored at zero, plus the 0.1 base.
        if (hazard.shape == "beam")
            return .1f + Mathf.Max(0f, width - Vector2.Distance(
                V.ClosestOnSegment(delta,aim*55f,aim*radius),delta));
        // The cone's half-angle is acos(0.28) ≈ 1.287 rad. Example: radius 150, distance 100 and
        // angle error 1.0 score 0.1 + min(50, 100·sin 0.287 ≈ 28.3) ≈ 28.4.
        if (hazard.shape == "scythe") {
            float angleError=Mathf.Abs(Mathf.DeltaAngle(V.Angle(delta)*Mathf.Rad2Deg,
                V.Angle(aim)*Mathf.Rad2Deg))*Mathf.Deg2Rad;
            return .1f + Mathf.Max(0f, Mathf.Min(radius - delta.magnitude,delta.magnitude*
                Mathf.Sin(Mathf.Max(0f,Mathf.Acos(.28f)-angleError))));
        }
        // Any other shape is treated as a disc of the hazard's radius.
        return .1f + Mathf.Max(0f, radius - delta.magnitude);
    }
    /// <summary>
    /// Risk adds up, so overlapping hazards rank a point worse than either hazard alone.
    /// </summary>
    float NgFinaleRisk014(List<FinaleHazard> observed, Vector2 point) {
        float total = 0f; foreach (FinaleHazard hazard in observed) total += NgFinaleDanger014(hazard,point); return total;
    }
    /// <summary>
    /// Replaces the bot's move during finale fights when a lower-risk heading exists, and returns
    /// true only when it changed the move.
    /// </summary>
    bool NgCombatFinaleInput014() {
        if (!ngCombat002 || mode != GameMode.Play || hero == null || hero.dead || world == null ||
            hazards.Count == 0)
            return false;
        // The geometry check is required, so a failed reflection lookup stops the run instead of
        // skipping hazards.
        if (ngFinaleThreatens014 == null) throw new InvalidOperationException(
            "Diagnostic finale geometry method is unavailable.");
        List<FinaleHazard> observed = new List<FinaleHazard>();
        // Portals are skipped. So are hazards whose owner is missing, dead, scheduled for a next
        // finale phase or attached to another Game, hazards past warning plus lifetime, harmless
        // hazards, and non-fracture hazards that have already hit.
        foreach (FinaleHazard hazard in hazards) {
            if (hazard == null || hazard.shape == "portal") continue;
            Foe owner = DiagField(hazard,"owner") as Foe;
            if (owner == null || owner.dead || owner.finaleNext >= 0 || owner.game != this) continue;
            float age=Convert.ToSingle(DiagField(hazard,"age"));
            float warning=Convert.ToSingle(DiagField(hazard,"warning"));
            float active=Convert.ToSingle(DiagField(hazard,"lifetime"));
            if (age > warning+active || Convert.ToSingle(DiagField(hazard,"damage")) <= 0f) continue;
            if (hazard.shape != "fracture" && (bool)DiagField(hazard,"hit")) continue;
            observed.Add(hazard);
        }
        if (observed.Count == 0) return false;
        // A zero move input normalizes to zero, so every sample of the current path lands on the
        // origin.
        Vector2 origin = hero.Position, currentMove = ngInput002.move.normalized;
        // Look-ahead is 70% of speed, clamped to 100–220. Speed 250 gives 175, and speed 400 is
        // capped at 220.
        float distance = Mathf.Clamp(hero.stats.speed * .7f, 100f, 220f);
        // Samples at 25%, 50% and 100% of the look-ahead are weighted 0.1, 0.25 and 1. Any
        // unwalkable or blocked sample makes the direction unusable.
        float Score(Vector2 direction) {
            float total = 0f;
            foreach (float time in new[] {.25f,.5f,1f}) {
                Vector2 point = origin + direction * (distance * time);
                if (!world.Walkable(point) || !world.ClearSight(origin,point)) return float.PositiveInfinity;
                total += NgFinaleRisk014(observed,point) * (time == 1f ? 1f : time == .5f ? .25f : .1f);
            }
            return total;
        }
        float currentRisk = Score(currentMove);
        // If the current heading carries no risk, the input is left untouched.
        if (currentRisk <= 0f) return false;
        Vector2 best = currentMove; float bestScore = currentRisk;
        for (int step = 0; step < 16; step++) {
            // Sixteen candidates come from angles step·π/8, which are 22.5° apart.
            Vector2 direction = V.FromAngle(step*Mathf.PI/8f);
            // The current heading scores without penalty. Candidates pay 0.03·(1 − dot), which
            // rises to 0.06 for a full reversal, so nearly equal options keep the current course.
            float score = Score(direction) + .03f*(1f-Vector2.Dot(currentMove,direction));
            if (score < bestScore) { bestScore = score; best = direction; }
        }
        // A change must cut risk by more than 0.001, which avoids flip-flopping between near-equal
        // headings.
        if (bestScore >= currentRisk - .001f) return false;
        ngInput002.move = best;
        return true;
    }
    /// <summary>
    /// Sums weighted proximity terms at a point. Example zone: radius 60 and hero radius 20 reach
    /// 96, so a point 80 away adds 16·6 = 96. Each enemy within 210 adds 0.35 per unit of
    /// closeness. Finale hazards reuse the same filter as the finale input and are weighted ×6.
    /// </summary>
    float NgWalkingDanger016(Vector2 point) {
        float total = 0f;
        foreach (DamageZone zone in zones) if (zone != null && zone.hostile && zone.damage > 0f &&
            zone.duration > 0f && world.ClearSight(zone.transform.position,point)) total += Mathf.Max(0f,
            zone.radius + hero.radius + 16f - Vector2.Distance(point,zone.transform.position))*6f;
        foreach (Projectile projectile in projectiles) if (projectile != null && projectile.active &&
            projectile.Hostile && projectile.Damage > 0f) {
            Vector2 direction=(Vector2)DiagField(projectile,"direction");
            int variant=Convert.ToInt32(DiagField(projectile,"variant"));
            // Variant 2 projectiles are modelled at 430 speed and others at 300. Their path looks
            // ahead at most 0.55 s and is cut short by walls through world.Sweep.
            float speed=variant == 2 ? 430 : 300, lifetime=Mathf.Max(0f,
                Convert.ToSingle(DiagField(projectile,"lifetime")));
            Vector2 position=projectile.transform.position;
            Vector2 end=world.Sweep(position,position+direction*(speed*Mathf.Min(.55f,lifetime)),0f);
            // The lane half-width is 42, or 71 for variant 3. Example: a point 12 from the path
            // adds (42 − 12)·8 = 240.
            float lane=26+(variant == 3 ? 29 : 0)+16;
            total += Mathf.Max(0f,lane-Vector2.Distance(point,V.ClosestOnSegment(point,position,end)))*8f;
        }
        foreach (Foe foe in Enemies()) {
            float distance=Vector2.Distance(point,foe.Position);
            total += Mathf.Max(0f,210f-distance)*.35f;
            // Only first-tier finale foes add attack terms beyond plain proximity.
            if (!foe.IsFinale || foe.finaleTier != 0) continue;
            int attack=Convert.ToInt32(DiagField(foe,"attackKind"));
            bool winding=Convert.ToSingle(DiagField(foe,"chargeTime")) > 0f;
            // Attack kind 0 is scored as a cone 245 long in front of the foe, with a dot product
            // above 0.35.
            if (foe.state == FoeState.Attack && attack == 0) {
                Vector2 delta=point-foe.Position;
                if (delta.magnitude < 245f && Vector2.Dot(foe.attackFacing,delta.normalized) > .35f)
                    total += (245f-delta.magnitude)*4f;
            }
            if (winding || (foe.state == FoeState.Attack && attack == 2)) {
                // A charge lane runs 420·min(0.6, chargeTime), at most 252, the same length used
                // for attack kind 2. It is swept with the foe's radius.
                Vector2 direction=winding ? (Vector2)DiagField(foe,"chargeDirection") :
                    foe.attackFacing, end=world.Sweep(foe.Position,foe.Position+direction*(winding ?
                    420f*Mathf.Min(.6f,Convert.ToSingle(DiagField(foe,"chargeTime"))) : 252f),foe.radius);
                total += Mathf.Max(0f,85f-
                    Vector2.Distance(point,V.ClosestOnSegment(point,foe.Position,end)))*10f;
            }
        }
        foreach (FinaleHazard hazard in hazards) {
            if (hazard == null || hazard.shape == "portal") continue;
            Foe owner=DiagField(hazard,"owner") as Foe;
            if (owner == null || owner.dead || owner.finaleNext >= 0 || owner.game != this) continue;
            if (Convert.ToSingle(DiagField(hazard,"age")) >
                Convert.ToSingle(DiagField(hazard,"warning")) +
                Convert.ToSingle(DiagField(hazard,"lifetime")) ||
                Convert.ToSingle(DiagField(hazard,"damage")) <= 0f) continue;
            if (hazard.shape != "fracture" && (bool)DiagField(hazard,"hit")) continue;
            // This throws only when at least one live hazard needs scoring.
            if (ngFinaleThreatens014 == null) throw new InvalidOperationException(
                "Diagnostic finale geometry unavailable.");
            total += NgFinaleDanger014(hazard,point)*6f;
        }
        return total;
    }
    /// <summary>
    /// Stage-5 steering for ranged heroes: it keeps roughly 320 units from the target while
    /// avoiding danger, and releases offense when in danger. The reason and risk are reset first so
    /// the logged sample reflects this call even after an early return.
    /// </summary>
    void NgCombatWalkingTactics016(Foe target) {
        ngWalkingReason016 = "inactive"; ngWalkingRisk016 = 0f;
        if (!ngCombat002 || mode != GameMode.Play || stage != 5 || hero == null || hero.dead ||
            world == null || hero.stats.melee || (target != null && target.dead) || ngMiniArenaApproach009) return;
        Vector2 origin = hero.Position; float current = NgWalkingDanger016(origin);
        // With no target and a danger-free origin, the existing input stays.
        if (target == null && current <= 0f) return;
        Vector2 desired = ngInput002.move;
        if (target != null) {
            Vector2 toward = (target.Position - origin).normalized;
            float targetDistance = Vector2.Distance(origin,target.Position);
            // The tangent term circles the target, while the radial term closes in beyond 320 and
            // backs off inside it, clamped to ±1.5. At 500 it clamps to 1.5, at 320 the motion is
            // pure orbit, and at 230 it is −1.
            desired = (V.Orthogonal(toward)+toward*Mathf.Clamp((targetDistance-320f)/90f,-1.5f,1.5f)).normalized;
        }
        // Travel is 55% of speed, clamped to 70–180.
        float travel=Mathf.Clamp(hero.stats.speed*.55f,70f,180f);
        // An endpoint that is blocked or untraversable disqualifies the direction. Danger samples
        // are weighted 0.2, 0.4 and 1. Drift from 320 costs 0.008 per unit, and deviation from the
        // desired direction costs up to 0.16.
        float Score(Vector2 direction) {
            Vector2 end=origin+direction*travel;
            if (!world.BodyClear(end,hero.radius) || !world.CanTraverse(origin,end,hero.radius))
                return float.PositiveInfinity;
            float total=0f;
            foreach (float time in new[] {.25f,.5f,1f}) total += NgWalkingDanger016(origin+direction*(travel*time))*
                (time == 1f ? 1f : time == .5f ? .4f : .2f);
            return total + (target == null ? 0f : Mathf.Abs(Vector2.Distance(end,target.Position)-320f)*.008f)
                + .08f*(1f-Vector2.Dot(desired,direction));
        }
        // Holding still is scored with Vector2.zero plus a 0.5 handicap. Because of this and the
        // 0.2 slack below, a move wins unless it is more than 0.7 worse than standing.
        Vector2 best=Vector2.zero; float bestScore=Score(best)+.5f;
        float goalScore=float.PositiveInfinity; Vector2 goalDirection=Vector2.zero;
        // Option −1 tries the desired direction first, and the strict comparison keeps it on ties.
        for (int option=-1;option<16;option++) {
            Vector2 direction=option < 0 ? desired : V.FromAngle(option*Mathf.PI/8f);
            float score=Score(direction);
            if (score < goalScore) { goalScore=score; goalDirection=direction; }
        }
        if (goalScore <= bestScore+.2f) { best=goalDirection; bestScore=goalScore; }
        // This branch is reached only when holding and all 17 directions are unusable.
        if (float.IsPositiveInfinity(bestScore)) {
            ngInput002.move=Vector2.zero; ngWalkingReason016="no_clear_lookahead";
        } else {
            ngInput002.move=best;
            ngWalkingReason016=best.sqrMagnitude > .01f ? "walk_orbit_or_escape" : "hold_safer_point";
        }
        // The logged risk is the origin's, not that of the chosen direction.
        ngWalkingRisk016=current;
        if (target == null) ngWalkingReason016 += ";target_out_of_sight";
        // A finale boss attacking or charging within 430 counts as danger even when the origin
        // scores zero.
        bool exactPosition=boss != null && !boss.dead && boss.IsFinale &&
            (boss.state == FoeState.Attack || Convert.ToSingle(DiagField(boss,"chargeTime")) > 0f) &&
            Vector2.Distance(origin,boss.Position) < 430f;
        if (!(current > 0f || exactPosition)) return;
        ngInput002.attack = false;
        // Skill3 is absent from this list, so its pressed and held input survives.
        foreach (Act act in new[] {Act.Skill1,Act.Skill2,Act.Skill4,Act.Ultimate,Act.Core}) {
            ngInput002.pressed.Remove(act); ngInput002.held.Remove(act);
        }
        ngWalkingReason016 += ";offense_released";
    }
    /// <summary>
    /// Hero fields read as null when there is no hero. The movement factor comes from a non-public
    /// method invoked by reflection.
    /// </summary>
    Dictionary<string, object> NgWalkingSample016() {
        return new Dictionary<string, object> { {"policy","stage5_ranged_walking020_target_loss"},
            {"reason",ngWalkingReason016},{"observed_origin_risk",ngWalkingRisk016},
            {"max_hp",hero == null ? null : (object)hero.maxHp},
            {"potions",hero == null ? null : (object)hero.potions},
            {"potion_cooldown",hero == null ? null : (object)hero.PotionCooldown},
            {"chill",hero == null ? null : DiagField(hero,"chill")},
            {"movement_factor",hero == null ? null : typeof(Hero).GetMethod("MovementFactor",
                BindingFlags.Instance|BindingFlags.NonPublic)
                .Invoke(hero,null)} };
    }
    /// <summary>
    /// Every "--" token must be a known option, and each option may appear at most once. The
    /// capture flag must appear exactly once. Valued options need a following token that does not
    /// start with "--". The defaults of empty route and reference fail the final check, which makes
    /// mode, build reference and --out required. Example: seconds 20 parses but fails the 30–900
    /// range.
    /// </summary>
    static bool NormalEndgameArgs011(string[] args, out string route, out int seconds,
        out int every, out string reference) {
        route=""; seconds=900; every=3; reference="";
        var allowed=new HashSet<string> {"--normal-endgame-combat-capture","--normal-endgame-mode",
            "--normal-endgame-seconds","--normal-endgame-image-every",
            "--normal-endgame-build-reference","--out","--diagnostic-source"};
        foreach (string item in args) if (item.StartsWith("--",StringComparison.Ordinal) && !allowed.Contains(item)) return false;
        foreach (string option in allowed) {
            int count=0; foreach (string item in args) if (item == option) count++;
            if (count > 1 || (option == "--normal-endgame-combat-capture" && count != 1)) return false;
            int index=Array.IndexOf(args,option);
            if (index >= 0 && option != "--normal-endgame-combat-capture") {
                if (index+1 >= args.Length || args[index+1].StartsWith("--",StringComparison.Ordinal))
                    return false;
                string value=args[index+1];
                if (option == "--normal-endgame-mode") route=value;
                else if (option == "--normal-endgame-build-reference") reference=value;
                else if (option == "--diagnostic-source") {
                    // The diagnostic source is optional but, when given, must be exactly 40 hex
                    // digits.
                    if (value.Length != 40) return false; foreach (char c in value) if (!Uri.IsHexDigit(c)) return false;
                } else if (option == "--normal-endgame-seconds" && !int.TryParse(value,out seconds)) return false;
                else if (option == "--normal-endgame-image-every" && !int.TryParse(value,out every)) return false;
            }
        }
        int output=Array.IndexOf(args,"--out");
        return (route == "deadnet" || route == "slam") && seconds >= 30 && seconds <= 900 &&
            every >= 1 && every <= 30 && Path.IsPathRooted(reference) && output >= 0 &&
            output+1 < args.Length && Path.IsPathRooted(args[output+1]);
    }
    /// <summary>
    /// Builds a new copy of nested dictionaries and lists, inserting keys in ordinal order. "uid"
    /// is dropped only from dictionaries that also hold kind, slot and item_level. Other values are
    /// passed through unchanged.
    /// </summary>
    static object NormalEndgameBuild011(object value) {
        if (value is Dictionary<string,object> dictionary) {
            var result=new Dictionary<string,object>();
            List<string> keys=new List<string>(dictionary.Keys);
            keys.Sort(StringComparer.Ordinal);
            bool volatileInstance=dictionary.ContainsKey("kind") && dictionary.ContainsKey("slot") &&
                dictionary.ContainsKey("item_level");
            foreach (string key in keys) if (key != "uid" || !volatileInstance)
                result[key]=NormalEndgameBuild011(dictionary[key]);
            return result;
        }
        if (value is List<object> list) {
            var result=new List<object>(); foreach (object item in list) result.Add(NormalEndgameBuild011(item)); return result;
        }
        return value;
    }
    static bool NormalEndgameCompleted011(string route, bool returned, bool alive,
        bool saveSucceeded, bool banked, bool recorded, bool meterFull, bool core,
        bool bossSpawned, bool bossDead, bool chest, int round, int wave, int contained,
        bool extracted, int losses) {
        // An unknown route fails because only the slam branch remains after the deadnet test.
        return returned && alive && saveSucceeded && banked && recorded && losses == 0 &&
            (route == "deadnet" ? meterFull && core && bossSpawned && bossDead && chest :
            route == "slam" && round == 1 && wave == 3 && contained == 1 && extracted);
    }
    /// <summary>
    /// Looks under the menus' private root for the single active, interactable button whose text
    /// equals label. A second match returns null at once.
    /// </summary>
    Button NormalEndgameButton011(string label) {
        Transform root=DiagField(menus,"root") as Transform;
        if (root == null || !root.gameObject.activeInHierarchy) return null;
        Button result=null;
        foreach (Button button in root.GetComponentsInChildren<Button>()) {
            if (button == null || !button.gameObject.activeInHierarchy || !button.IsActive() ||
                !button.IsInteractable()) continue;
            Text text=button.GetComponentInChildren<Text>();
            if (text == null || text.text != label) continue;
            if (result != null) return null;
            result=button;
        }
        return result;
    }
    void NormalEndgameInput011(string route, SlamRun slamRun) {
        // Combat thinking runs first, and the enter flag is cleared so it can be true only when
        // set below this frame.
        NgCombatThink002();
        ngMenuEnter002=false;
        if (mode == GameMode.Play || route != "slam" || slamRun == null) return;
        // A finished slam run asks for the return button. A stopped run with one containment in
        // round 1 asks for extraction. Otherwise the label stays empty and nothing is selected.
        string label= slamRun.finished ? "RETURN TO THE REFUGE" :
            !slamRun.running && slamRun.contained == 1 && slamRun.round == 1 ? "EXTRACT / KEEP EVERYTHING" : "";
        Button button=label.Length == 0 ? null : NormalEndgameButton011(label);
        if (button == null || EventSystem.current == null) return;
        EventSystem.current.SetSelectedGameObject(button.gameObject);
        // The button is selected every frame, but enter is pressed only when ngFrame002 is a
        // multiple of 15.
        ngMenuEnter002=(ngFrame002%15)==0;
    }
}

}
