/*
 * Drives this hero's sustained "core" attacks, its skill-tree effects and the painted bow-art
 * lookups. CoreAttack checks the gates and the resource. A channelled move goes to StartWhirlwind,
 * which TickWhirlwind steps on a fixed clock; any other move records a Pending snapshot that
 * ReleaseCore pays for and fires later. Tree ranks feed passives, regen, dash cooldown and the
 * TreeDamage multiplier used by ReleaseBuild, the per-kind branch skills and the whirlwind.
 * SkillHit, OnKill and TreeOnRelease apply tag and keystone effects, and several paths share the
 * whirlwind fields, actionSlot and resource. The bow-hand index is rebuilt whenever the sprite set
 * changes.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace SeltaVik
{
    public partial class Hero : Actor
    {
        /// <summary>
        /// Reads the body renderer's property block into a fresh MaterialPropertyBlock and returns
        /// the two attire colours. The result is true when _AttireOn is above 0.5. With no body it
        /// returns false and both colours are Color.clear.
        /// </summary>
        internal bool AttireView2400(out Color cloth, out Color trim)
        {
            cloth = trim = Color.clear;
            if (body == null) return false;
            var b = new MaterialPropertyBlock();
            body.GetPropertyBlock(b);
            cloth = b.GetColor("_AttireCloth");
            trim = b.GetColor("_AttireTrim");
            return b.GetFloat("_AttireOn") > 0.5f;
        }

        /// <summary>
        /// True only while a whirlwind is active, some resource remains, WhirlwindAllowed holds and
        /// Core is held. The presentation overrides below switch on this value.
        /// </summary>
        public bool WhirlwindChanneling { get { return whirlwindActive && resource > 0f && WhirlwindAllowed && Controls.Held(Act.Core); } }
        private bool WhirlwindAllowed
        {
            get
            {
                // Besides the play-mode and combat gates, the channel is bound to the world
                // captured in StartWhirlwind. Changing game.world ends it on the next check.
                return !dead && game != null && game.mode == GameMode.Play && game.CombatReady
                    && !Controls.PadDisconnected && dashTime <= 0f && game.world == whirlwindWorld;
            }
        }
        protected override Vector2 PresentationAttackAim
        {
            get
            {
                if (!WhirlwindChanneling) return base.PresentationAttackAim;
                // The angle passed to V.Rotated grows by 2π every WhirlwindTurnSeconds of
                // whirlwindAge. Halfway through a turn, for example, it is π from
                // whirlwindStartAim.
                return V.Rotated(whirlwindStartAim, whirlwindAge * Mathf.PI * 2f / WhirlwindTurnSeconds);
            }
        }
        // The aim the body is drawn attacking along.
        internal Vector2 Aim => PresentationAttackAim;
        /// <summary>
        /// While channelling, the attack is planted and attack frames are not blended.
        /// </summary>
        protected override bool PlantedAttack { get { return WhirlwindChanneling; } }
        protected override bool BlendAttackFrames { get { return !WhirlwindChanneling; } }

        /// <summary>
        /// Fails without side effects if any gate or the first cost fails. On success it snapshots
        /// the move, world, aim and power, so later stat changes don't alter a running channel. It
        /// marks actionSlot -3, which StopWhirlwind uses to tell whether it still owns the pose.
        /// </summary>
        private bool StartWhirlwind(CoreMove move)
        {
            if (game.mode != GameMode.Play || Controls.PadDisconnected || !Controls.Held(Act.Core) || resource < move.cost) return false;
            whirlwindMove = move;
            whirlwindWorld = game.world;
            // Falls back to Vector2.down when facing is shorter than 0.1 (squared length .01).
            whirlwindStartAim = facing.sqrMagnitude > .01f ? facing.normalized : Vector2.down;
            // TreeDamage(-1) gives the kind multiplier with no branch-rank bonus. For example,
            // Power 10 × damage 1.5 × 1 × Protocol 1.2 = 18 per foe per step.
            whirlwindPower = Power() * move.damage * TreeDamage(-1) * (InProtocol ? 1.2f : 1f);
            // The clock starts at one full interval because the first step is paid immediately
            // below.
            whirlwindClock = move.rate;
            whirlwindAge = 0f;
            whirlwindProvenance2400 = game.SideOpNewRelease(-3);
            whirlwindActive = true;
            config = new Profile { startup = 0f, duration = WhirlwindTurnSeconds,
                cancel = 0f, moveStart = .8f, moveRecover = .8f, trackAim = false };
            committed = true;
            actionSlot = -3;
            // The VFX object is created on first use and then reused for later channels.
            if (whirlwindVfx == null) whirlwindVfx = WhirlwindVfx.Create(this);
            whirlwindVfx.Begin();
            WhirlwindStep();
            PresentWhirlwind();
            return true;
        }

        private void WhirlwindStep()
        {
            // Runs the step inside the provenance captured at start. The finally block restores
            // the previous provenance even if the step throws.
            int old = game.SideOpProvenanceEnter(whirlwindProvenance2400);
            try
            {
                WhirlwindStepNow2400();
            }
            finally
            {
                game.SideOpProvenanceExit(old);
            }
        }

        private void WhirlwindStepNow2400()
        {
            // The small tolerance keeps float drift from repeated subtraction from ending the
            // channel a step early. If the cost can't be paid, the channel stops.
            if (resource + .00001f < whirlwindMove.cost) { StopWhirlwind(); return; }
            float before = resource;
            resource = Mathf.Max(0f, resource - whirlwindMove.cost);
            float after = resource;
            attackTimer = whirlwindMove.rate;
            // One crit roll per step applies to every foe hit in that step.
            bool critical = UnityEngine.Random.value < crit;
            float amount = whirlwindPower * (critical ? stats.critDamage : 1f);
            bool hit = false;
            whirlwindTargets.Clear();
            // The loop walks this reused copy, cleared at the start of each step, instead of
            // game.Enemies() itself.
            whirlwindTargets.AddRange(game.Enemies());
            foreach (Foe foe in whirlwindTargets)
            {
                // Rechecked for each foe because a hit can change game or hero state partway
                // through a step.
                if (!WhirlwindAllowed) { StopWhirlwind(); break; }
                // A foe is in range when its distance is no more than reach plus its HitRadius,
                // for example 150 + 20 = 170, and it also needs a clear line of sight.
                if (foe.dead || Vector2.Distance(Position, foe.Position) > whirlwindMove.reach + foe.HitRadius
                    || !game.world.ClearSight(Position, foe.Position)) continue;
                foe.TakeDamage(amount, Position, critical, "holy");
                hit = true;
            }
            // Recomputed every step, so the guard lasts only while the last step landed a hit with
            // a move whose ward multiplier is below 1.
            whirlwindGuard = whirlwindActive && hit && whirlwindMove.wardMultiplier < 1f;
            if (hit && whirlwindActive) game.Rumble(.12f, .18f, .035f);
            // StopWhirlwind may already have run inside the loop, so contact VFX is skipped then.
            if (whirlwindActive) whirlwindVfx.Contact(whirlwindAge, hit);
            game.sound.Play(hit ? "impact" : "shot");
            game.DiagnosticNgEchoPaidStep010(this, whirlwindMove, before, after, hit);

            // Stops once the pool is effectively empty, rather than waiting for the next step to
            // fail its cost check.
            if (resource <= .00001f) StopWhirlwind();
        }

        /// <summary>
        /// Each frame, re-asserts an attack pose spanning one full turn from the start aim, so the
        /// drawn spin stays in phase with whirlwindAge.
        /// </summary>
        private void PresentWhirlwind()
        {
            if (!whirlwindActive) return;
            attackFacing = whirlwindStartAim;
            attackLength = WhirlwindTurnSeconds;
            attackAnim = WhirlwindTurnSeconds;
            releaseFraction = .05f;
            whirlwindVfx.Draw(whirlwindAge, V.Angle(PresentationAttackAim), whirlwindMove.reach);
        }

        private void ValidateWhirlwind()
        {
            // This check runs from LateUpdate. It also ends the channel whenever the selected core
            // is not index 3.
            if (whirlwindActive && (!WhirlwindAllowed || !Controls.Held(Act.Core) || resource <= 0f || CoreSelected != 3))
                StopWhirlwind();
        }

        /// <summary>
        /// held is supplied by the caller. After the gate checks, age and clock advance by dt, and
        /// each time the clock reaches zero one interval is added back and a step is paid.
        /// </summary>
        private void TickWhirlwind(float dt, bool held)
        {
            if (!whirlwindActive) return;
            if (!WhirlwindAllowed || !held || resource <= 0f || CoreSelected != 3) { StopWhirlwind(); return; }
            whirlwindAge += dt;
            whirlwindClock -= dt;
            // Worked case with rate .2, clock .05 and dt .33: the clock drops to -.28, then -.08
            // (first step), then .12 (second step). The loop also ends if a step stops the
            // channel.
            while (whirlwindActive && whirlwindClock <= .00001f)
            {
                whirlwindClock += whirlwindMove.rate;
                WhirlwindStep();
            }
            PresentWhirlwind();
        }

        /// <summary>
        /// Hides the VFX even when already inactive; otherwise a second call does nothing. The pose
        /// is reset only if actionSlot is still -3, so an action that has since taken the slot
        /// keeps its animation.
        /// </summary>
        public void StopWhirlwind()
        {
            if (whirlwindVfx != null) whirlwindVfx.Hide();
            if (!whirlwindActive) return;
            whirlwindActive = whirlwindGuard = false;
            whirlwindAge = whirlwindClock = 0f;
            if (actionSlot == -3) { attackAnim = poseRecovery = 0f; actionSlot = -1; }
            config = new Profile();
        }
        /// <summary>
        /// LateUpdate, OnDisable and Die all end any channel; Die does so before the base death
        /// logic runs.
        /// </summary>
        private void LateUpdate() { ValidateWhirlwind(); }
        private void OnDisable() { StopWhirlwind(); }
        public override void Die() { StopWhirlwind(); base.Die(); }
        /// <summary>
        /// Reports rank 0 for every cell when the hero has no tree.
        /// </summary>
        private int TreeRank(int branch, int row) { return tree == null ? 0 : tree.Rank(branch, row); }

        /// <summary>
        /// Copies the hero level into the tree and adds per-kind bonuses onto the current crit and
        /// armor values. Seltavik's crit is capped at .65; for example, crit .1 with rank 3 gives
        /// .19.
        /// </summary>
        private void ApplyTreePassives()
        {
            if (tree == null) return;
            tree.level = level;
            switch (kind)
            {
                case "seltavik":
                    crit = Mathf.Min(.65f, crit + .03f * TreeRank(1, 4));
                    armor += TreeRank(2, 4);
                    break;
                case "angela":
                    armor += TreeRank(2, 4);
                    break;
                case "lyra":
                    armor += TreeRank(2, 4);
                    break;
                case "paladin":
                    armor += TreeRank(1, 4) + TreeRank(2, 4);
                    break;
            }
        }

        /// <summary>
        /// Flat regen from tree ranks, for example Angela with ranks 2 and 1 gives 2 + 2 = 4. Other
        /// kinds get 0.
        /// </summary>
        private float TreeRegen()
        {
            if (tree == null) return 0f;
            if (kind == "seltavik") return TreeRank(0, 4);
            if (kind == "angela") return TreeRank(0, 4) + 2 * TreeRank(1, 4);
            return 0f;
        }
        /// <summary>
        /// Each rank takes 8% off, with a floor of 0.5. Rank 3 gives .76, and rank 7 would give
        /// .44, which is raised to .5.
        /// </summary>
        private float DashCooldownFactor()
        {
            if (tree == null) return 1f;
            int rank = kind == "paladin" ? TreeRank(1, 4) + TreeRank(2, 4) : TreeRank(2, 4);
            return Mathf.Max(.5f, 1f - .08f * rank);
        }

        /// <summary>
        /// Applies the per-kind multiplier, then for a non-negative slot adds 18% per rank above 1
        /// in the equipped branch's row. Slot -1, used by core and whirlwind, never gets the branch
        /// bonus. Example: Lyra rank 2 with mastery gives 1.12 × 1.15 = 1.288, and a branch rank of
        /// 3 then multiplies by 1.36.
        /// </summary>
        private float TreeDamage(int slot)
        {
            if (tree == null) return 1f;
            float multiplier = 1f;
            switch (kind)
            {
                case "lyra":
                    multiplier *= 1f + .06f * TreeRank(0, 4);
                    if (tree.Mastery(0)) multiplier *= 1.15f;
                    break;
                case "paladin":
                    multiplier *= 1f + .06f * TreeRank(0, 4);
                    if (tree.keystone == 0) multiplier *= 1.12f;
                    break;
                case "angela":
                    if (tree.EquippedBranch(slot) == 0) multiplier *= 1f + .1f * TreeRank(0, 4);
                    break;
                case "seltavik":
                    if (tree.keystone == 0 || tree.keystone == 2) multiplier *= .9f;
                    break;
            }
            int branch = slot >= 0 ? tree.EquippedBranch(slot) : -1;
            int row = SkillTree.RowForSlot(slot);
            if (branch >= 0 && row >= 0) multiplier *= 1f + .18f * Mathf.Max(0, tree.Rank(branch, row) - 1);
            return multiplier;
        }

        /// <summary>
        /// Returns true when the release was handled here. For Seltavik and Angela, slot 4 finishes
        /// an existing ultimate on recast or starts a new one. Other slots need an equipped branch
        /// with a nonzero rank and are only handled for those two kinds.
        /// </summary>
        private bool ReleaseBuild(int slot, Vector2 aim, Vector2 target, float strength, bool recast, Vector2 muzzle, float spentCost)
        {
            if (tree == null) return false;
            if (slot == 4 && (kind == "seltavik" || kind == "angela"))
            {
                if (recast && ultimate != null) ultimate.Finish(); else HeroUltimate.Start(this, target, strength * TreeDamage(4));
                return true;
            }
            int branch = tree.EquippedBranch(slot);
            // rank here holds the row from RowForSlot; the actual rank is read into level below
            // and passed on as the rank argument.
            int rank = SkillTree.RowForSlot(slot);
            if (branch < 0 || rank < 0 || tree.Rank(branch, rank) == 0) return false;
            if (kind != "seltavik" && kind != "angela") return false;
            float power = strength * TreeDamage(slot);
            int level = tree.Rank(branch, rank);
            if (kind == "angela") ReleaseAngelaBuild(slot, branch, level, aim, target, power, muzzle);
            else ReleaseInfernoBuild(slot, branch, level, aim, target, power, muzzle, spentCost);
            game.Burst(Position + new Vector2(0f, 65f), 38f, kind == "angela" ? V.Hex("8fbaff") : V.Hex("ff8d44"), .3f, kind == "angela" ? 6 : 2);
            return true;
        }

        private Projectile Bolt(Vector2 aim, float damage, int style, string tag)
        {
            // The shot starts at the point game.world.Sweep returns for a 25-unit step along aim.
            // Its skillTag is what SkillHit later switches on.
            var shot = game.Shoot(game.world.Sweep(Position, Position + aim * 25f), aim, damage, false, style, false, kind);
            shot.skillTag = tag;
            // Angela's shots take "ice" for frost and "lightning" for any other tag.
            if (kind == "angela") shot.SetStaffElement3458(tag == "frost" ? "ice" : "lightning");
            return shot;
        }

        private void ReleaseInfernoBuild(int slot, int branch, int rank, Vector2 aim, Vector2 target, float power, Vector2 muzzle, float spentCost)
        {
            // Skills are chosen by branch, then by slot; slots with no case here do nothing.
            switch (branch)
            {
                case 0:
                    if (slot == 0)
                    {
                        Bolt(aim, power * 2.1f, 1, "emberwake");
                        // Three rift zones are placed 90, 180 and 270 units along aim, with the
                        // fourth argument stepping .1, .2 and .3.
                        for (int i = 0; i < 3; i++) game.Zone(Position + aim * (90 + i * 90), 55f, power * .22f, .1f + i * .1f, 2f, false, "rift");
                    }
                    else if (slot == 1) game.Zone(target, 170f, power * .7f, .65f, 1.8f, false, "volley");
                    else if (slot == 3)
                    {
                        // Existing traps are detonated before the new trap is created, so the
                        // fresh one is not among them.
                        foreach (var z in game.FriendlyZones("trap")) z.Detonate(1.6f);
                        game.Zone(Position + aim * 65f, 130f, power, .2f, 5f, false, "trap");
                    }
                    break;
                case 1:
                    // Slot 1 fans five bolts at offsets (i − 2) × .055, from −.11 to +.11.
                    if (slot == 0) Bolt(aim, power * 3.4f, 1, "precision");
                    else if (slot == 1) for (int i = 0; i < 5; i++) Bolt(V.Rotated(aim, (i - 2) * .055f), power * .7f, 0, "precision");
                    else if (slot == 3)
                    {
                        var foe = ChooseTarget(aim);
                        if (foe != null)
                        {
                            // Rank 2, for example, gives 3 marks for 8 seconds. With no target,
                            // the cost is refunded up to 100 and the slot gets a short .25
                            // cooldown.
                            foe.marks = rank + 1; foe.markTime = 6 + 2 * (rank - 1);
                            game.Burst(foe.Position + new Vector2(0, 60), 60, V.Hex("ffd578"), .6f, 4);
                        }
                        else { resource = Mathf.Min(100f, resource + spentCost); cooldowns[slot] = .25f; }
                    }
                    break;
                case 2:
                    // These bolts carry an empty tag, so SkillHit applies no tag effects and no
                    // Seltavik burn to them.
                    if (slot == 0) foreach (int side in new[] { -1, 1 }) Bolt(V.Rotated(aim, side * .13f), power * 1.35f, 1, "");
                    else if (slot == 1) SkillField.Create(game, this, Position, "decoy", power * 2f, 170f, 3f, false);
                    else if (slot == 3)
                    {
                        var traps = game.FriendlyZones("trap");
                        // Expires every entry except the last three in the returned list. With 5
                        // traps, indices 0 and 1 expire, and then three new ones are added.
                        for (int i = 0; i < traps.Count - 3; i++) traps[i].Expire();
                        // The three traps sit 80 units ahead, offset −95, 0 and +95 along
                        // V.Orthogonal(aim).
                        for (int i = 0; i < 3; i++) game.Zone(Position + aim * 80f + V.Orthogonal(aim) * (i - 1) * 95f, 85f, power * .75f, .2f, 5f, false, "trap");
                    }
                    break;
            }
        }

        private void ReleaseAngelaBuild(int slot, int branch, int rank, Vector2 aim, Vector2 target, float power, Vector2 muzzle)
        {
            switch (branch)
            {
                case 0:
                    // The slot 0 chain count grows with rank (3 + rank). Slot 1 chains from the
                    // hero's own position and raises the ward to at least 1.5 seconds.
                    if (slot == 0) SkillField.Chain(this, target, power * 1.5f, 3 + rank, CastOrigin);
                    else if (slot == 1) { SkillField.Chain(this, Position, power * 1.8f, 5, CastOrigin); wardTime = Mathf.Max(wardTime, 1.5f); wardStrength = .75f; }
                    else if (slot == 3) SkillField.Create(game, this, target, "storm", power * .65f, 185f, 4f, false);
                    break;
                case 1:
                    // Keystone 1 shrinks the radius to 160 and raises the orbit count from 3 to 5.
                    // Pulse also refunds 8 resource, capped at 100.
                    float radius = 200f * (tree.keystone == 1 ? .8f : 1f);
                    if (slot == 0) SkillField.Create(game, this, Position, "orbit", power * .8f, radius, tree.keystone == 1 ? 5 : 3, false);
                    else if (slot == 1) SkillField.Create(game, this, target, "gravity", power * (tree.keystone == 1 ? .55f : .4f), radius, 3f, true);
                    else if (slot == 3) { SkillField.Create(game, this, Position, "pulse", power * .8f, 180f, 1.8f, false); resource = Mathf.Min(100f, resource + 8f); }
                    break;
                case 2:
                    if (slot == 0) Bolt(aim, power * 2.2f, 1, "frost");
                    else if (slot == 1) SkillField.Shatter(this, Position, 190f, power * 2.3f);
                    else if (slot == 3)
                    {
                        // Rank 3 gives a 5-second ward at strength .5. The field below reads
                        // wardTime after this max, so it lasts as long as the ward.
                        wardTime = Mathf.Max(wardTime, 4f + .5f * (rank - 1));
                        wardStrength = .6f - .05f * (rank - 1);
                        SkillField.Create(game, this, Position, "ward", power * .2f, 125f, wardTime, false);
                    }
                    break;
            }
        }

        /// <summary>
        /// SignatureShot and the ultimate hook run on every hit; tag and keystone modifiers follow
        /// only when a tree exists. The order matters because each modifier scales the
        /// already-adjusted amount.
        /// </summary>
        public float SkillHit(Foe foe, Projectile shot, float amount)
        {
            amount = SignatureShot(foe, shot, amount);
            if (ultimate != null) ultimate.OnHit(foe, shot);
            if (tree == null) return amount;
            string tag = shot.skillTag;
            if (tag == "precision")
            {
                // Marks are consumed on hit. Three marks without keystone 1 give 1.6×; afterwards
                // the foe keeps one mark only with Mastery(1).
                amount *= 1f + foe.marks * (tree.keystone == 1 ? .35f : .2f);
                foe.marks = tree.Mastery(1) ? 1 : 0;
                if (foe.marks > 0) foe.markTime = Mathf.Max(foe.markTime, 4f);
            }
            if (tag == "frost")
            {
                // The chill check runs before Chill is applied, so keystone 2's .7 penalty hits a
                // frost shot that lands on an unchilled foe.
                if (foe.chill <= 0f && tree.keystone == 2) amount *= .7f;
                SkillField.Chill(foe, 2.5f);
            }
            if (kind == "angela" && tree.keystone == 0 && foe.chill > 0f) amount *= 1.1f;
            // The volatile rift deals 22% of the amount after all earlier modifiers.
            if (tag == "volatile") game.Zone(foe.Position, 105f, amount * .22f, 0f, 2f, false, "rift");
            // Any tagged non-primary Seltavik hit raises burn damage to at least 7 × (1 + .1 ×
            // rank), for example 9.1 at rank 3.
            if (kind == "seltavik" && TreeRank(0,4) > 0 && tag != "primary" && tag != "")
                foe.burnDamage = Mathf.Max(foe.burnDamage, 7f * (1f + .1f * TreeRank(0,4)));
            return amount;
        }

        public void OnKill(Foe foe)
        {
            // Only a burning Seltavik kill under keystone 0 spreads. Foes that were set alight by
            // a spread are excluded, so spreads don't chain.
            if (kind != "seltavik" || tree == null || tree.keystone != 0 || foe.burning <= 0f || foe.wildfireSpread) return;
            bool mastery = tree.Mastery(0);
            float range = mastery ? 240f : 180f;
            int count = 0;
            foreach (var other in game.Enemies())
            {
                // Spreads to at most four other enemies within 180 units, or 240 with mastery,
                // that have clear sight from the dead foe.
                if (other == foe || Vector2.Distance(other.Position, foe.Position) > range || !game.world.ClearSight(foe.Position, other.Position)) continue;
                other.burning = mastery ? 4f : 2f;
                other.burnDamage = Mathf.Max(other.burnDamage, 5f);
                other.wildfireSpread = true;
                if (++count == 4) break;
            }
            // The burst plays even when no enemy was reached.
            game.Burst(foe.Position + new Vector2(0, 30), 90f, V.Hex("ff8a35"), .5f, 2);
        }

        private void TreeOnRelease(int slot, Vector2 aim, float strength)
        {
            if (tree == null) return;
            // Under keystone 2, a slot 2 release arms one or two echoes. The next slot -1 release
            // fires that many extra shots at 55% strength and clears them.
            if (kind == "seltavik" && tree.keystone == 2)
            {
                if (slot == 2) veilEcho = tree.Mastery(2) ? 2 : 1;
                else if (slot == -1 && veilEcho > 0)
                {
                    for (int i = 0; i < veilEcho; i++)
                        game.Shoot(game.world.Sweep(Position, Position + aim * 22f), V.Rotated(aim, (i - (veilEcho - 1) * .5f) * .1f), strength * .55f, false, 0, false, kind);
                    veilEcho = 0;
                }
            }
            ultimate?.OnRelease(slot, aim, strength);
        }

        /// <summary>
        /// Builds a non-channel CoreMove from its arguments; channel is left false.
        /// </summary>
        private static CoreMove M(string name, float rate, float cost, float damage, float reach, string copy)
        {
            return new CoreMove { name = name, rate = rate, cost = cost, damage = damage, reach = reach, copy = copy };
        }

        public static CoreMove CoreOption(string heroKind, int index)
        {
            // Out-of-range indexes are clamped, so index 7 with three cores reads index 2.
            return CoreMoves[heroKind][Mathf.Clamp(index, 0, SkillTree.CoreCount(heroKind) - 1)];
        }

        public static string CoreCostText(float cost)
        {
            // Up to two decimals in invariant culture, so 2 prints as "2" and 1.234 as "1.23".
            return cost.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        }

        public static string CorePrice(CoreMove move)
        {
            // Channel moves are priced per second as cost / rate, so cost 1 at rate .2 shows "5".
            return CoreCostText(move.channel ? move.cost / move.rate : move.cost);
        }

        public static string CorePriceUnit(CoreMove move)
        {
            return move.channel ? " / second" : "";
        }

        public string CoreDescription(int index)
        {
            // Uses the configured move so the quoted drain includes the rank discount, campaign
            // echo and endgame cost. Rank 2 also appends the upgrade's name and text.
            var move = CoreConfigured(index);
            int rank = tree != null ? tree.CoreRank(index) : 0;
            string text = move.copy;
            if (move.channel) text += "\nCurrent drain: " + CorePrice(move) + " " + stats.resource.ToLowerInvariant() + " per second, paid as " + CoreCostText(move.cost) + " every 0.2 seconds.";
            if (rank >= 1) text += "\nEfficiency: resource cost reduced by 10%.";
            if (rank >= 2) text += "\n" + CoreUpgrades[kind][index].Item1 + ": " + CoreUpgrades[kind][index].Item2;
            return text + CampaignEchoCoreNote001(index);
        }

        public string CoreUpgradeSummary(int index)
        {
            int rank = tree != null ? tree.CoreRank(index) : 0;
            // Preview price is the base table cost × .9 passed through EndgameCost, shown per
            // second for channel moves.
            float upgraded = EndgameCost(CoreOption(kind, index).cost * .9f);
            string price = CoreCostText(CoreOption(kind, index).channel ? upgraded / CoreOption(kind, index).rate : upgraded);
            return "Core rank " + rank + "/2. Each rank costs 1 skill point.\nRank 1 / Level 2: 10% less resource, " + price + " " + stats.resource.ToLowerInvariant()
                + (CoreOption(kind, index).channel ? " per second (paid in 0.2-second steps).\n" : " per use.\n")
                + "Rank 2 / Level 5: " + CoreUpgrades[kind][index].Item1 + " — " + CoreUpgrades[kind][index].Item2;
        }

        public int CoreSelected
        {
            get
            {
                // Falls back to core 0 until the level reaches the unlock level of the clamped
                // sustained index.
                if (tree == null || level < SkillTree.SustainedLevels[Mathf.Clamp(tree.sustained, 0, SkillTree.CoreCount(kind) - 1)]) return 0;
                return Mathf.Clamp(tree.sustained, 0, SkillTree.CoreCount(kind) - 1);
            }
        }

        public CoreMove CoreConfigured(int index)
        {
            index = Mathf.Clamp(index, 0, SkillTree.CoreCount(kind) - 1);
            var original = CoreOption(kind, index);
            // A new CoreMove is filled field by field, so rank changes below never touch the
            // CoreMoves table entry.
            var move = new CoreMove { name = original.name, copy = original.copy, rate = original.rate, cost = original.cost,
                damage = original.damage, reach = original.reach, channel = original.channel, arrows = original.arrows,
                ricochets = original.ricochets, jumps = original.jumps,
                contacts = (kind == "seltavik" && index == 2) || (kind == "lyra" && index == 0) ? 3 : 1,
                projectiles = (kind == "seltavik" && index == 1) ? 3 : (kind == "angela" && index == 2) ? 3 : (kind == "lyra" && index == 2) ? 2 : 1 };
            if (kind == "codebreaker" && index == 2) { move.wardSeconds = .7f; move.wardMultiplier = .82f; }
            int rank = tree != null ? tree.CoreRank(index) : 0;
            if (rank >= 1) move.cost *= .9f;
            // The switch key joins kind and index, for example "paladin" + 2 gives "paladin2".
            if (rank >= 2) switch (kind + index)
            {
                case "seltavik0": move.ricochets = 3; break;
                case "seltavik1": move.projectiles = 5; break;
                case "seltavik2": move.contacts = 5; break;
                case "angela0": move.jumps = 4; break;
                case "angela1": move.contacts = 2; break;
                case "angela2": move.projectiles = 5; break;
                case "codebreaker0": move.reach = 145f; break;
                case "codebreaker1": move.linePierce = true; break;
                case "codebreaker2": move.wardSeconds = 1f; move.wardMultiplier = .8f; break;
                case "paladin0": move.reach = 190f; break;
                case "paladin1": move.contacts = 3; break;
                case "paladin2": move.wardSeconds = 2f; move.wardMultiplier = .85f; break;
                case "paladin3": move.wardMultiplier = .8f; break;
                case "lyra0": move.contacts = 5; break;
                case "lyra1": move.damage = .9f; move.reach = 540f; break;
                case "lyra2": move.projectiles = 3; break;
            }
            ApplyCampaignEcho001(index, move);
            // EndgameCost runs last, after the rank discount and campaign echo.
            move.cost = EndgameCost(move.cost);
            return move;
        }

        public bool CoreUnlocked { get { return level >= SkillTree.SustainedLevels[0]; } }

        public bool CoreAttack()
        {
            if (whirlwindActive) return false;
            // A failed gate returns false with no feedback; only a shortfall in resource plays the
            // denial below.
            if (!CoreUnlocked || dead || !game.CombatReady || BufferedSkill >= 0 || attackTimer > 0f || !CanStart(-1) || rapidLeft > 0) return false;
            var move = CoreConfigured(CoreSelected);
            if (resource < move.cost)
            {
                // deniedTime throttles the message and sound to once per .45 seconds.
                if (deniedTime <= 0f) { deniedTime = .45f; deniedText = "Not enough " + Title(stats.resource); deniedSlot = -2; game.sound.Play("denied"); }
                return false;
            }
            // Resource is not spent here; a channel pays inside StartWhirlwind, and other moves
            // pay at release in ReleaseCore.
            if (move.channel) return StartWhirlwind(move);
            // Duration is rate / AttackSpeed (rate .6 at speed 1.5 gives .4), never less than
            // startup + cancel + .025.
            var c = ProfileFor(-1); c.duration = move.rate / AttackSpeed();
            c.duration = Mathf.Max(c.duration, c.startup + c.cancel + .025f);
            attackTimer = c.duration;
            // Runs before actionSlot is set to -2, so it sees the previous attack's slot and pose.
            NightFireChain2975();
            Begin(-1, c);
            actionSlot = -2;
            var aim = facing.normalized;
            // Snapshots the core index, move, power and crit at press time; ReleaseCore uses
            // these, not current values.
            pending = new Pending {
                active = true, slot = -2, coreIndex = CoreSelected, core = move,
                direction = aim, target = aimTarget, power = Power(), critical = UnityEngine.Random.value < crit,
            };
            releaseWait = c.startup;
            BeginAttack(aim, c.duration, c.startup, false);
            game.CastEffect(Position, aim, kind, c.startup, this);
            return true;
        }

        private void ReleaseCore(Pending action)
        {
            int index = action.coreIndex;
            var move = action.core;
            if (move == null) return;
            // Resource can drop between press and release, so it is checked again; only Angela
            // shows the denial here.
            if (resource < move.cost)
            {
                if (kind == "angela" && deniedTime <= 0f) { deniedTime = .45f; deniedText = "Not enough " + Title(stats.resource); deniedSlot = -2; game.sound.Play("denied"); }
                return;
            }
            resource = Mathf.Max(0, resource - move.cost);
            LightstormReleaseFeedback3458(action.direction, -2, false);
            game.Rumble(.12f, .18f, .035f);
            var aim = action.direction;
            float power = action.power * move.damage * TreeDamage(-1) * (action.critical ? stats.critDamage : 1f);
            // Both bonuses stack, so Mech plus Protocol gives 1.5×.
            if (InMech) power *= 1.25f; if (InProtocol) power *= 1.2f;
            switch (kind + index)
            {
                case "seltavik0":
                    // Seltavik's first core starts a rapid volley, fires the first arrow now and
                    // returns before the generic sound.
                    rapidLeft = move.arrows; rapidInterval = .075f / AttackSpeed(); rapidClock = rapidInterval; rapidAim = aim;
                    rapidDamage = power;
                    rapidCritical = action.critical; rapidRicochets = move.ricochets; rapidReach = move.reach;
                    rapidPose = true;
                    FireRapidArrow();
                    return;
                case "angela0":
                    CoreChain(aim, power, move, action.critical);
                    break;
                case "paladin0": case "paladin2": case "codebreaker0": case "codebreaker1": case "codebreaker2":
                    CoreSweep(index, aim, power, move, action.critical);
                    break;
                default:
                    CoreVolley(index, aim, power, move, action.critical);
                    break;
            }
            game.sound.Play(kind == "seltavik" ? "shot" : "spell");
        }
        private bool RapidFirePose { get { return rapidPose && kind == "seltavik" && !dead && dashTime <= 0f; } }
        private bool NightFirePainted2975 { get { return kind == "seltavik" && sprites != null && sprites.PaintedHero027For("seltavik"); } }
        private void NightFireChain2975()
        {
            // True when the shot is held and a basic or core attack pose is still animating or
            // recovering.
            nightFireChained2975 = nightFireShotHeld2975 && (actionSlot == -1 || actionSlot == -2) && (attackAnim > 0f || poseRecovery > 0f);
        }
        /// <summary>
        /// Frame punch is suppressed only during the windup of a painted Seltavik attack. Windup
        /// means progress (1 − attackAnim / attackLength) is below the clamped release split.
        /// </summary>
        protected override bool AttackFramePunch { get { return !NightFirePainted2975 || RapidFirePose || WhirlwindChanneling || !(attackAnim > 0f) || !(1f - attackAnim / Mathf.Max(attackLength, .0001f) < Mathf.Clamp(releaseFraction, .05f, .85f)); } }

        /// <summary>
        /// Maps attack progress onto the five-frame painted clip, returning frames 0 to 3. Slots 2
        /// and 3 or a dash show frame 3. Example: split .3 and time .15 give k .5, which is frame
        /// 1. At time .65, release is .5, so a held shot shows frame 0.
        /// </summary>
        private bool TryNightFireFrame2975(Clip clip, out float position)
        {
            position = 0f;
            if (!NightFirePainted2975 || clip == null || clip.frames == null || clip.frames.Length != 5 || clip.Contact != 2) return false;
            float time = attackAnim > 0f ? 1f - attackAnim / Mathf.Max(attackLength, .0001f) : 1f;
            float split = Mathf.Clamp(releaseFraction, .05f, .85f);
            bool hold = actionSlot == -1 || actionSlot == -2;
            int frame;
            if (actionSlot == 2 || actionSlot == 3 || dashTime > 0f) frame = 3;
            else if (time < split)
            {
                float k = time / split;
                frame = hold ? (!nightFireChained2975 && k < .45f ? 0 : 1)
                    : k < .3f ? 0 : 1;
            }
            else
            {
                float release = (time - split) / Mathf.Max(.001f, 1f - split);
                frame = hold && nightFireShotHeld2975
                    ? (release < .4f ? 2 : (release < .72f ? 0 : 1))
                    : (release < (hold ? .35f : .45f) ? 2 : 3);
            }
            position = frame;
            return true;
        }

        internal bool TryBowHandVisual3057(Vector2 launch, out Vector2 world)
        {
            world = Vector2.zero;
            if (!NightFirePainted2975 || dead || dashTime > 0f || body == null || body.sprite == null) return false;
            // Only while attacking or in the rapid pose. The launch point must be within 24 units
            // of the hero, since 576 = 24².
            if ((!(attackAnim > 0f) && !RapidFirePose) || (launch - Position).sqrMagnitude > 576f) return false;
            // The index is rebuilt whenever the sprite set differs from the one it was built for.
            if (bowHandSet3057 != sprites) IndexBowHands3057();
            int index;
            if (!bowHandKeys3057.TryGetValue(body.sprite, out index)) return false;
            // Keys hold row × 8 + direction. The row picks the table, and V.StableDir picks the
            // entry from the direction and the presentation aim.
            var table = BowHand3057[index / 8];
            var bowPx = table[V.StableDir(index % 8, PresentationAttackAim)];
            // The pixel offset is divided by pixelsPerUnit into local units, then transformed into
            // world space.
            world = (Vector2)body.transform.TransformPoint(bowPx / body.sprite.pixelsPerUnit);
            return true;
        }

        private void IndexBowHands3057()
        {
            bowHandKeys3057.Clear();
            bowHandSet3057 = sprites;
            for (int dir = 0; dir < 8; dir++)
            {
                // Row 0 holds idle, rapid fire and attack frames. Rows 1–4 hold each moving-attack
                // quadrant and that quadrant's single walk frame. A sprite indexed again keeps its
                // last key.
                IndexBowHandClip3057("idle", dir, 0, 0, 99);
                IndexBowHandClip3057("rapid_fire", dir, 0, 0, 99);
                IndexBowHandClip3057("attack", dir, 0, 0, 2);
                for (int quadrant = 0; quadrant < 4; quadrant++)
                {
                    IndexBowHandClip3057("moving_attack" + quadrant, dir, quadrant + 1, 0, 2);
                    IndexBowHandClip3057("walk", dir, quadrant + 1, quadrant, quadrant);
                }
            }
        }

        private void IndexBowHandClip3057(string state, int dir, int row, int first, int last)
        {
            Clip clip;
            // Missing clips or clips without frames are skipped, and the frame range is cut to the
            // clip's length.
            if (!sprites.TryGetExact(state, Dirs.Names[dir], out clip) || clip.frames == null) return;
            for (int index = first; index <= last && index < clip.frames.Length; index++)
                if (clip.frames[index] != null) bowHandKeys3057[clip.frames[index]] = row * 8 + dir;
        }
    }
}
