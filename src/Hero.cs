/*
 * Runs the player hero each frame and builds a new hero for a chosen class, and it also drives the
 * codebreaker's beat-timed melee moves. Tick calls TickHero, which advances the shared actor,
 * queue, kit and field systems. It then turns pad, mouse or bot input into aim, facing, dash or
 * walk movement and queued skill slots. For codebreakers, CbBasic and CbCast start a move through
 * CbStart. CbTick then advances the move clock and fires CbContact once per beat after its windup,
 * and CbTryCounter turns a guarded incoming hit into a counter move. Protect is the shared way
 * these paths raise wardTime and wardStrength.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SeltaVik
{
    public partial class Hero : Actor
    {
        /// <summary>
        /// Codebreaker move clock. It advances at dt times cbSpeed and is compared with the move's
        /// beat start times and period.
        /// </summary>
        float cbClock;
        float cbPower;
        float guardTime;
        float guardRecovery;
        /// <summary>
        /// Seconds left before the basic combo lapses. A connecting basic sets it to 1.3, and
        /// CbBasic resets cbCombo once it has run out.
        /// </summary>
        float cbComboExpire;
        /// <summary>
        /// Damage set aside when the guard opens (slot 1) and spent by the counter move if
        /// CbTryCounter fires.
        /// </summary>
        float counterPower;
        /// <summary>
        /// cbBeat indexes the current move's beats array. cbCombo cycles 0, 1, 2 on connecting
        /// basics, and the hit at 2 is the boosted finisher.
        /// </summary>
        int cbBeat;
        int cbCombo;
        int cbProvenance2400;
        int cbGuardProvenance2400;
        /// <summary>
        /// cbHitDone limits contact to once per beat. rushTurned limits the rush to a single
        /// reversal.
        /// </summary>
        bool cbHitDone, rushTurned;
        public int cbConnects;
        public HeroClass stats;
        public HeroMode mode;
        public float crit;
        public float attackTimer;
        public int momentum;
        public int gold;
        float potionCooldown;
        public float dashTime;
        Vector2 dashVector;
        public Vector2 aimTarget;
        public int xp;
        float xpFraction;
        int perkShots;
        int perkCasts;
        float shadowGuardTime;
        float afterimageClock;
        Foe assistedTarget;
        public float deniedTime;
        public bool godMode;
        bool padLootHeld;
        Pending pending;
        /// <summary>
        /// Countdown until a pending action is released by ReleaseAction in TickHero.
        /// </summary>
        float releaseWait;
        /// <summary>
        /// Seconds a refused core-attack press stays buffered so it can fire as soon as timing
        /// allows.
        /// </summary>
        float coreBuffer3459;
        bool committed;
        ClickMode click;
        Foe clickTarget;
        Pickup clickPickup;
        Vector2 clickGoal;
        Vector2 clickPathGoal;
        float clickPathClock;
        bool cbEchoGuardedReversal001;
        int endgameCasts;
        int endgameKills;
        int stormCasts;
        int stormCharge;
        int covenant;
        int rollback;
        int salvo;
        float ghostTime;
        float citadel;
        bool inProc;
        public float lastHitAmount;
        public float lastHitFrom;
        public const int BackpackRows = 4;
        public const int StashRows = 10;
        public int backpackUpgrade;
        public int stashUpgrade;
        public int storageRecoveryRows;
        public float mechTime;
        public float protocolTime;
        public float wardTime;
        float kineticTime;
        float guardClock;
        float comboClock;
        int combo;
        int primaryCount;
        public Vector2 lastOrigin;
        SpriteRenderer wardVisual;
        SpriteRenderer wardRing;
        SpriteRenderer protocolGlow;
        SpriteRenderer protocolLight;
        int tripleTap;
        float sigClock;
        float drawHeld;
        float featherTime;
        float coalHeat;
        float spotTime;
        float trapWindow;
        float trapCooldownEnd;
        int featherCount;
        int smokeCrits;
        bool featherArmed;
        bool coalsArmed;
        bool trapBoost;
        Foe featherFoe;
        Foe spotted;
        float phoenixLife;
        float phoenixBudget;
        float phoenixAngle;
        float phoenixClock;
        float cinderStorm;
        float cinderClock;
        float unseenTime;
        float pyreClock;
        int pyreBurning;
        bool unseenStrike;
        bool unseenSpread;
        Vector2 unseenFrom;
        Vector2 cinderAt;
        Foe phoenixTarget;
        SignatureFx phoenixFx;
        float orbLife;
        float orbAngle;
        float orbClock;
        float curtainLife;
        float novaWindow;
        float livingStorm;
        float stormFxClock;
        float overchargeSpent;
        float ballStormLife;
        float ballStormClock;
        float calmClock;
        bool clearSkyShown;
        bool thunderclapPending;
        bool overcharged;
        bool calm;
        Vector2 curtainAt;
        Vector2 ballStormAt;
        Vector2 ballStormDir;
        SignatureFx orbFx;
        SignatureFx curtainFx;
        SignatureFx livingStormFx;
        SignatureFx ballStormFx;
        float bulwarkStored;
        float stillTime;
        float hallowedTime;
        float overflowCell;
        float protocolOverflow;
        float judgmentWindow;
        float martyrLight;
        float returnAt;
        float returnDamage;
        bool bellPending;
        bool bulwarkActive;
        bool oathSwing;
        bool sunSwing;
        bool secondSun;
        bool fortress;
        bool fortressSwing;
        Vector2 hallowedAt;
        Vector2 lastSigPosition;
        Vector2 returnFrom;
        SignatureFx hallowedFx;
        SignatureFx sunFx;
        int hypeCount;
        int viewers;
        float calloutTime;
        float bannerTime;
        float comboWindow;
        float raidHeld;
        float hypeTime;
        float boostRecharge;
        float contrailClock;
        bool doubleDrones;
        bool firstBarrage;
        bool wasMech;
        bool raidFull;
        bool boostDash;
        bool boostRefunded;
        Foe calledOut;
        Vector2 bannerAt;
        SignatureFx bannerFx;
        SignatureFx holoFx;
        int escalation;
        int checksum;
        int kernelBeats;
        float honeyTime;
        float lagClock;
        float godTime;
        bool lagDash;
        bool kernelRunning;
        bool kernelLooped;
        Vector2 honeyAt;
        SignatureFx honeyFx;
        float snapshotClock;
        SpriteRenderer staffGlow;
        SpriteRenderer staffBackView;
        Sprite[] staffOrbFrames1411;
        MaterialPropertyBlock stormBlock;
        Vector2 staffTip;
        static Dictionary<string, Vector2> measuredTips;
        int staffHits3458;
        Foe staffHitA3458;
        Foe staffHitB3458;
        Foe staffHitC3458;
        SpriteRenderer footMarker;
        internal const float WhirlwindTurnSeconds = 0.28f;
        bool whirlwindActive;
        bool whirlwindGuard;
        CoreMove whirlwindMove;
        World whirlwindWorld;
        float whirlwindClock;
        float whirlwindAge;
        float whirlwindPower;
        Vector2 whirlwindStartAim;
        WhirlwindVfx whirlwindVfx;
        int whirlwindProvenance2400;
        public SkillTree tree;
        public HeroUltimate ultimate;
        float rapidClock;
        float rapidPoseElapsed;
        bool rapidPose;
        int rapidLeft;
        Vector2 rapidAim;
        float rapidDamage;
        bool rapidCritical;
        int veilEcho;
        int rapidRicochets;
        float rapidReach;
        bool nightFireShotHeld2975;
        bool nightFireChained2975;
        static SpriteSet bowHandSet3057;

        /// <summary>
        /// Gates CbTick in TickHero. Only codebreakers run the beat-driven move system.
        /// </summary>
        public bool IsCodebreaker => kind == "codebreaker";
        public int CbCombo => cbCombo;
        public bool Guarding => guardTime > 0f;
        /// <summary>
        /// True while a move is playing or the guard's recovery has not run out.
        /// </summary>
        bool CbBusy => cbMove.Length > 0 || guardRecovery > 0f;
        /// <summary>
        /// Uses the style slot colour when it has any alpha, and otherwise falls back to a fixed
        /// hex colour.
        /// </summary>
        Color CbAccent2400 { get { Color c = StyleCatalog.SlotColor(kind, "skill"); return c.a > 0f ? c : V.Hex("7dff9a"); } }
        internal Color CbAccentView2400 => CbAccent2400;

        /// <summary>
        /// Packs one move's timing and hit shape. Beats are start times on cbClock, and dot is the
        /// minimum cosine between the aim and the foe direction that CbContactNow2400 accepts.
        /// </summary>
        static CbMove Mv(float[] beats, float windup, float period, float radius, float dot)
        {
            return new CbMove { beats = beats, windup = windup, period = period, radius = radius, dot = dot };
        }

        float SkillGain => 1.5f;

        /// <summary>
        /// Resets all per-move state and starts the pose. Timings are divided by cbSpeed, so a 0.5
        /// period at attack speed 1.25 plays in 0.4 seconds. The actionSlot becomes -1 for basic, 2
        /// for rush and 0 for every other move.
        /// </summary>
        void CbStart(string move, Vector2 direction, float strength)
        {
            cbSpeed = AttackSpeed();
            CbMove m = CbMoves[move];
            cbMove = move;
            cbClock = 0f;
            cbBeat = 0;
            cbHitDone = false;
            rushTurned = false;
            // A near-zero direction falls back to the current facing so the aim is never a zero
            // vector.
            cbAim = direction.sqrMagnitude > 0.001f ? direction.normalized : facing;
            cbPower = strength;
            actionSlot = move == "basic" ? -1 : move == "rush" ? 2 : 0;
            BeginAttack(cbAim, m.period / cbSpeed, m.windup / cbSpeed);
        }

        /// <summary>
        /// Refuses while the hero is dead, a move is running, the basic timer is active or a dash
        /// is in progress. It returns true only when a basic actually starts.
        /// </summary>
        bool CbBasic()
        {
            if (dead || cbMove.Length > 0 || attackTimer > 0f || dashTime > 0f) return false;
            if (cbComboExpire <= 0f) cbCombo = 0;
            // The third combo hit (cbCombo 2) deals 1.55 times damage.
            CbStart("basic", facing, Power() * stats.primaryScale * (cbCombo == 2 ? 1.55f : 1f) * TreeDamage(-1));
            // Must follow CbStart, because CbStart is what sets cbSpeed for this swing.
            attackTimer = CbMoves["basic"].period / cbSpeed;
            return true;
        }

        /// <summary>
        /// Every cast first cancels any running move and guard, so a new skill always replaces
        /// them. Strength grows 15% per rank above 1: rank 3 gives 1 + 0.15 × 2 = 1.3. Rank 0 or 1,
        /// or a missing branch or row, gives 1.
        /// </summary>
        void CbCast(int slot, Vector2 aim)
        {
            // The guard slot keeps its own copy because the counter contact reuses it later, after
            // other casts may have changed cbProvenance2400.
            cbProvenance2400 = game.SideOpProvenance;
            if (slot == 1) cbGuardProvenance2400 = cbProvenance2400;
            cbMove = "";
            guardTime = 0f;
            guardRecovery = 0f;
            cbEchoGuardedReversal001 = false;
            int branch = tree != null ? tree.EquippedBranch(slot) : -1;
            int row = SkillTree.RowForSlot(slot);
            float strength = Power() * SkillGain * (1f + 0.15f * Mathf.Max(0, branch >= 0 && row >= 0 ? tree.Rank(branch, row) - 1 : 0));
            switch (slot)
            {
                case 0:
                    CbStart("flurry", aim, strength * 1.5f);
                    break;
                case 1:
                    // The guard starts no CbMove. It opens a timed counter window facing aim.
                    // guardTime is 0.44 plus 0.1 for branch 1 and plus 0.1 for keystone 1, up to
                    // 0.64.
                    cbAim = aim.sqrMagnitude > 0.001f ? aim.normalized : facing;
                    cbEchoGuardedReversal001 = HasCampaignEcho001("guarded_reversal");
                    counterPower = strength * 3.4f * (cbEchoGuardedReversal001 ? 1.25f : 1f);
                    guardTime = 0.44f + (tree != null && tree.EquippedBranch(1) == 1 ? 0.1f : 0f) + (tree != null && tree.keystone == 1 ? 0.1f : 0f);
                    guardRecovery = 0.48f;
                    // Sets a 0.85 ward multiplier that lasts as long as the guard window.
                    Protect(0.15f, guardTime);
                    actionSlot = 1;
                    BeginAttack(aim, 0.48f, 0.12f);
                    game.Burst(Position + aim * 35f + new Vector2(0f, 45f), 65f, CbAccent2400, 0.28f, 4, V.Angle(aim));
                    break;
                case 2:
                    // Grants at least 0.22 seconds of invincibility and an 0.18 second dash along
                    // the aim. CbTick flips the rush around partway through.
                    invincible = Mathf.Max(invincible, 0.22f);
                    dashVector = aim;
                    dashTime = 0.18f;
                    CbStart("rush", aim, strength * 1.35f);
                    break;
                case 3:
                    CbStart("snare", aim, strength * 1.7f);
                    // The snare also grants a 0.8 ward multiplier for 2.5 seconds.
                    Protect(0.2f, 2.5f);
                    break;
                case 4:
                    CbStart("kernel", aim, strength * 1.15f);
                    break;
            }
            game.sound.Play(slot == 4 ? "boss" : "spell");
            game.Rumble(0.25f, 0.45f, 0.12f);
        }

        /// <summary>
        /// While a ward is active, keeps the smaller multiplier and the longer time, which can mix
        /// values from two calls. For example, 0.85 with 0.3 seconds left, then Protect(0.3, 2),
        /// gives 0.7 for 2 seconds. With no active ward the multiplier is replaced outright.
        /// </summary>
        void Protect(float amount, float duration)
        {
            float multiplier = 1f - amount;
            wardStrength = wardTime > 0f ? Mathf.Min(wardStrength, multiplier) : multiplier;
            wardTime = Mathf.Max(wardTime, duration);
        }

        bool CbTryCounter(Vector2 origin, string type)
        {
            // Burn damage and hits after the guard has lapsed never counter.
            if (guardTime <= 0f || dead || type == "burn") return false;
            Vector2 toHit = origin - Position;
            // The source must lie in front of the guard aim: cosine at least 0.35 (about 70°), or
            // 0.65 (about 49°) with the echo. Sources within 1 unit are refused.
            if (toHit.sqrMagnitude < 1f || Vector2.Dot(cbAim, toHit.normalized) < (cbEchoGuardedReversal001 ? 0.65f : 0.35f)) return false;
            guardTime = 0f;
            guardRecovery = 0f;    // parry the hit, not the recovery
            // Resource gain is 30 plus 5 per tree rank plus 5 per perk level, capped at 100. For
            // example, rank 2 and perk 1 give 45.
            resource = Mathf.Min(100f, resource + 30f + 5 * TreeRank(1, 4) + 5 * (perks.TryGetValue("counter_sync", out int sync) ? sync : 0));
            invincible = Mathf.Max(invincible, 0.16f);
            Protect(0.3f, 2f);
            // The counter reuses the guard's aim and stored power, not the current facing.
            CbStart("counter", cbAim, counterPower);
            game.Burst(Position + new Vector2(0f, 60f), 80f, CbAccent2400, 0.4f, 3, 0f);
            game.Toast("COUNTER • +SYNC");
            EndgameCounter();
            game.DiagnosticNgEchoCounter010(this, origin, type);
            return true;
        }

        /// <summary>
        /// Guard and combo timers drain every frame even when no move is running. Death cancels the
        /// move and the guard before anything else happens.
        /// </summary>
        void CbTick(float dt)
        {
            cbComboExpire = Mathf.Max(0f, cbComboExpire - dt);
            guardTime = Mathf.Max(0f, guardTime - dt);
            guardRecovery = Mathf.Max(0f, guardRecovery - dt);
            if (dead) { cbMove = ""; guardTime = 0f; guardRecovery = 0f; return; }
            if (cbMove.Length == 0) return;
            cbClock += dt * cbSpeed;     // same compression AttackSpeed gives the animation clip
            CbMove m = CbMoves[cbMove];
            // Time since the current beat started on the scaled clock. It is compared with the
            // windup and the period below.
            float local = cbClock - m.beats[cbBeat];

            // Once cbClock reaches 0.18, the rush flips its aim a single time and starts a fresh
            // pose back the way it came.
            if (cbMove == "rush" && cbClock >= 0.18f && !rushTurned)
            {
                rushTurned = true;
                cbAim = -cbAim;
                BeginAttack(cbAim, 0.4f / cbSpeed, 0.12f / cbSpeed);
            }
            // Each beat lands one contact after its windup. Rush keeps its flipped aim; every
            // other move re-reads facing here.
            if (!cbHitDone && local >= m.windup)
            {
                // Every strike releases on the mouse-to-cursor line, just
                // before its own damage is evaluated.
                if (cbMove != "rush") cbAim = facing.normalized;
                attackFacing = cbAim;
                CbContact();
                cbHitDone = true;
            }

            // A non-final beat ends when the clock reaches the next beat's start, and the final
            // beat ends after one period. For example, beats {0, 0.2} with period 0.4 switch beats
            // at 0.2 and end the move at 0.6.
            bool nextBeat = cbBeat + 1 < m.beats.Length;
            bool moveOver = nextBeat ? cbClock >= m.beats[cbBeat + 1] : local >= m.period;
            if (moveOver)
            {
                if (nextBeat)
                {
                    cbBeat++;
                    cbHitDone = false;
                    BeginAttack(cbAim, m.period / cbSpeed, m.windup / cbSpeed);
                }
                else cbMove = "";   // recovery tail = the rest of the clip; no extra wait state
            }
        }

        /// <summary>
        /// A basic takes a fresh release, a counter takes the guard's saved value, and other moves
        /// keep the one set in CbCast. The finally block restores the enclosing value even if the
        /// contact throws.
        /// </summary>
        void CbContact()
        {
            if (cbMove == "basic") cbProvenance2400 = game.SideOpNewRelease(-1);
            else if (cbMove == "counter") cbProvenance2400 = cbGuardProvenance2400;
            int enclosing = game.SideOpProvenanceEnter(cbProvenance2400);
            try { CbContactNow2400(); }
            finally { game.SideOpProvenanceExit(enclosing); }
        }

        void CbContactNow2400()
        {
            CbMove m = CbMoves[cbMove];
            float radius = m.radius;
            // The fourth beat (index 3) of the kernel move widens to radius 225 and multiplies
            // damage by 2.5.
            bool isKernelFinale = cbMove == "kernel" && cbBeat == 3;
            if (isKernelFinale) radius = 225f;
            bool hit = false;
            Color flash = CbAccent2400;
            // Loops over a snapshot of the enemies, so changes to the enemy collection while
            // damage is dealt do not disturb the loop.
            foreach (Foe foe in new List<Foe>(game.Enemies()))
            {
                Vector2 toFoe = foe.Position - Position;
                // Range includes the foe's hit radius. The cone test is skipped for foes closer
                // than 1 unit, where direction is meaningless.
                if (toFoe.magnitude > radius + foe.HitRadius) continue;
                if (toFoe.magnitude > 1f && Vector2.Dot(cbAim, toFoe.normalized) < m.dot) continue;
                if (!game.world.ClearSight(Position, foe.Position)) continue;
                float before = foe.hp;
                // For example, cbPower 100 with mastery 0 gives 110, and tree rank 2 then
                // multiplies by 1.12 to give 123.2.
                float power = cbPower * (tree != null && tree.Mastery(0) ? 1.1f : 1f) * (isKernelFinale ? 2.5f : 1f) * (1f + 0.06f * TreeRank(0, 4));
                if (cbMove == "basic" && cbCombo == 2) power *= 1f + 0.15f * (perks.TryGetValue("codec_finisher", out int finisher) ? finisher : 0);
                // Critical is rolled separately for each foe.
                bool critical = Random.value < crit;
                if (critical) power *= stats.critDamage;
                foe.TakeDamage(Opening(foe, power), Position, critical, "physical");
                // A foe whose hp did not drop counts as no hit, so it adds nothing to connects,
                // combo, resource or heal.
                if (foe.hp >= before) continue;
                hit = true;
                cbConnects++;
                if (cbMove == "snare")
                {
                    // Non-boss foes are frost-stunned for 1.15 seconds, plus 0.2 per tree bonus,
                    // up to 1.55. Bosses only get a brief stagger and chill.
                    if (!foe.boss) foe.frostStun = Mathf.Max(foe.frostStun, 1.15f + (tree != null && tree.EquippedBranch(3) == 2 ? 0.2f : 0f) + (tree != null && tree.Mastery(2) ? 0.2f : 0f));
                    else
                    {
                        foe.stagger = Mathf.Max(foe.stagger, 0.035f);
                        foe.chill = Mathf.Max(foe.chill, 0.6f);
                    }
                }
                else if (cbMove == "counter" && !foe.boss)
                {
                    foe.stagger = Mathf.Max(foe.stagger, 0.4f);
                    foe.knock = cbAim * 420f;
                }
                else if (cbMove == "basic" && cbCombo == 2 && !foe.boss)
                {
                    foe.stagger = Mathf.Max(foe.stagger, 0.25f);
                    foe.knock = cbAim * 200f;
                }
                // The flurry keystone adds a separate 12% damage instance, with no crit and no
                // Opening.
                if (tree != null && tree.keystone == 0 && cbMove == "flurry") foe.TakeDamage(cbPower * 0.12f, Position);
                game.Burst(foe.Position + new Vector2(0f, 55f), 38f, flash, 0.16f, 3);
            }
            if (hit)
            {
                // Resource is granted once per contact, however many foes are hit: 24 for the
                // finisher, 16 for other basics and 4 for flurry or counter.
                if (cbMove == "basic" || cbMove == "flurry" || cbMove == "counter") resource = Mathf.Min(100f, resource + (cbMove == "basic" && cbCombo == 2 ? 24 : cbMove == "basic" ? 16 : 4));
            }
            if (hit) game.Rumble(0.25f, 0.4f, 0.065f);
            if (cbMove == "basic" && hit)
            {
                // Only a connecting basic advances the combo. A miss leaves cbCombo as is while
                // its expiry runs down.
                cbCombo = (cbCombo + 1) % 3;
                cbComboExpire = 1.3f;
            }
            // The rush keystone ward applies whether or not anything was hit.
            if (cbMove == "rush" && tree != null && tree.keystone == 2) Protect(0.25f, 1.5f);
            if (hit && tree != null && tree.Mastery(1)) hp = Mathf.Min(maxHp, hp + 2f);

            // A cone wider than cosine -0.9 is treated as all-around, so the burst is centred on
            // the hero instead of being pushed along the aim.
            bool full = m.dot < -0.9f;
            game.Burst(Position + (full ? Vector2.zero : cbAim * 65f) + new Vector2(0f, 35f), radius * (full ? 1f : 0.6f), flash, isKernelFinale ? 0.65f : 0.3f, isKernelFinale || cbMove == "snare" ? 5 : 4, V.Angle(cbAim));
            game.sound.Play(hit ? "impact" : "spell");
            if (isKernelFinale) game.ImpactShake(0.3f);
        }

        public float PotionCooldown => potionCooldown;
        public bool PadLootHeld => padLootHeld;
        public bool Busy => pending.active || attackAnim > 0f;
        /// <summary>
        /// True for a paladin basic-slot action that is not dashing, whirlwinding or in protocol.
        /// It also needs a pending basic, a playing animation or committed recovery.
        /// </summary>
        internal bool DariusBasicPresentation004 => kind == "paladin" && !dead && dashTime <= 0f &&
            !WhirlwindChanneling && !InProtocol && actionSlot == -1 && (pending.active && pending.slot == -1 || attackAnim > 0f || committed && poseRecovery > 0f);
        internal int LightstormSemanticSlot019 => actionSlot;

        internal void FillLightstormAction019(ref LightstormOwnerFrame019 frame)
        {
            frame.SemanticSlot = actionSlot;
            // The hasty case is slot 3 with branch 2 equipped and ranked. It is excluded from
            // offensive actions together with slot 2.
            bool hasty = actionSlot == 3 && tree != null && tree.EquippedBranch(3) == 2 && tree.Rank(2, SkillTree.RowForSlot(3)) > 0;
            frame.OffensiveAction = kind == "angela" && actionSlot >= -2
                && actionSlot <= 4 && actionSlot != 2 && !hasty
                && (pending.active || attackAnim > 0f || (committed && poseRecovery > 0f));
            // Elapsed time is derived from the animation countdown and clamped so it never goes
            // negative.
            frame.ActionElapsed = Mathf.Max(0f, attackLength - attackAnim);
            frame.ActualWindup = config.startup;
            frame.ActualRecovery = config.duration - config.startup;
        }

        /// <summary>
        /// Applies the same offensive rule as FillLightstormAction019, so the two tests must change
        /// together.
        /// </summary>
        internal void ReadCompleteStaffAction029(out bool offensive, out int semantic)
        {
            semantic = actionSlot;
            bool hasty = actionSlot == 3 && tree != null && tree.EquippedBranch(3) == 2 && tree.Rank(2, SkillTree.RowForSlot(3)) > 0;
            offensive = kind == "angela" && actionSlot >= -2
                && actionSlot <= 4 && actionSlot != 2 && !hasty
                && (pending.active || attackAnim > 0f || (committed && poseRecovery > 0f));
        }

        /// <summary>
        /// Order matters here. Stats are read before visuals, and items are equipped and added
        /// before RecalculateEquipment, which is followed by a reset of hp to the recalculated
        /// maxHp.
        /// </summary>
        public void Setup(Game g, string heroKind)
        {
            game = g;
            kind = heroKind;
            isPlayer = true;
            radius = 14;
            stats = GameData.Classes[kind];
            tree = new SkillTree(kind);
            maxHp = hp = stats.health;
            armor = stats.armor;
            crit = stats.crit;
            // The stride is the per-class base times 1.65 times 0.84. For example, paladin 74
            // gives 102.564.
            strideLength = (kind == "paladin" ? 74 : kind == "seltavik" ? 75 : kind == "angela" ? 65 : kind == "codebreaker" ? 70 : kind == "lyra" ? 62 : 70) * 1.65f * 0.84f;
            moveSpeedForAnim = stats.speed;
            SetupVisuals(kind, SpriteLibrary.Get(kind).scale);
            MaterialPropertyBlock mpb2 = new MaterialPropertyBlock();
            // Clears the body outline by setting its colour to fully transparent.
            mpb2.SetColor("_OutlineColor", Color.clear);
            body.SetPropertyBlock(mpb2);
            {
                footMarker = Art.Renderer(transform, "FootMarker", Art.Tile(4), Art.AdditiveMat, -30980);
                footMarker.color = V.A(stats.accent, 0.35f);
                Art.Fit(footMarker, new Vector2(60f, 27f));
            }
            ApplyStyle();
            Lights.Attach(transform, new Color(1f, 0.86f, 0.68f), 470f, 0.6f, new Vector2(0f, 30f));
            Lights.Attach(transform, stats.accent, 170f, 0.26f, new Vector2(0f, 60f));
            // Any kind not named here starts with the bow.
            string startWeapon = kind == "angela" ? "staff" : kind == "lyra" ? "blaster" : kind == "paladin" ? "energy_hammer" : kind == "codebreaker" ? "baton" : "bow";
            equipped["weapon"] = ItemCatalog.Make(startWeapon, 0, true, kind);
            equipped["body"] = ItemCatalog.Make(kind == "lyra" ? "tech_jacket" : kind == "paladin" ? "sanctum_plate" : "armor", 0, true, kind);
            AddItem(ItemCatalog.Make(kind == "lyra" ? "headset" : kind == "paladin" ? "oath_visor" : "hood", 0, hero: kind));
            AddItem(ItemCatalog.Make(kind == "lyra" ? "circuit_ring" : kind == "paladin" ? "oath_signet" : "ring", 1, hero: kind));
            SetupKit();
            SetupStaff();
            RecalculateEquipment();
            // Equipment can change maxHp, so health is refilled only after the recalculation.
            hp = maxHp;
            SeedOwnedAppearance001();
            SetupGear004();
            SetupPaladinGear005();
            SetupHumanGear005();
            HeroInfernoMastery001.Attach(this);
        }

        // Health never rises above maxHp.
        public void Heal(float amount) { hp = Mathf.Min(maxHp, hp + amount); }

        // Set while a review places facings, so attacks in a tick do not overwrite attackFacing.
        public bool attackFacingFrozen;

        /// <summary>
        /// attackFacing is saved before the update and put back when frozen, so any facing change
        /// made during the tick is discarded.
        /// </summary>
        public void Tick(float dt)
        {
            Vector2 heldAttackFacing = attackFacing;
            TickHero(dt);
            if (attackFacingFrozen) attackFacing = heldAttackFacing;
        }

        /// <summary>
        /// Shared systems advance before input is read, and a dead hero only drains timers and
        /// animates.
        /// </summary>
        void TickHero(float dt)
        {
            ValidateWhirlwind();
            TickActor(dt);
            TickQueue(dt);
            TickKit(dt);
            TickEndgame(dt);
            // Iterates backwards so removing null entries does not skip the next field.
            for (int i = fields.Count - 1; i >= 0; i--)
            {
                if (i >= fields.Count) continue;   // a settle's release may have swapped the list
                if (fields[i] == null) fields.RemoveAt(i);
                else fields[i].Tick(dt);
            }
            if (ultimate != null) ultimate.Tick(dt);
            TickRapidFire(dt);
            if (IsCodebreaker) CbTick(dt);
            shadowGuardTime = Mathf.Max(0f, shadowGuardTime - dt);
            potionCooldown = Mathf.Max(0f, potionCooldown - dt);
            chill = Mathf.Max(0f, chill - dt);
            deniedTime = Mathf.Max(0f, deniedTime - dt);
            if (dead)
            {
                pending.active = false;
                UpdateAnimation(dt);
                return;
            }
            if (Controls.Pressed(Act.Potion)) UsePotion();
            int intelligence = attributes.TryGetValue("intelligence", out int iv) ? iv : 0;
            // Regeneration is class regen plus tree regen plus 0.025 per intelligence point above
            // base, capped at 100. For example, 40 points above base adds 1 per second.
            resource = Mathf.Min(100, resource + (stats.regen + TreeRegen() + 0.025f * Mathf.Max(0, intelligence - BaseAttribute("intelligence"))) * dt);
            attackTimer = Mathf.Max(0f, attackTimer - dt);
            // Five cooldown slots tick down, never below zero.
            for (int i = 0; i < 5; i++) cooldowns[i] = Mathf.Max(0, cooldowns[i] - dt);
            coreBuffer3459 = Mathf.Max(0, coreBuffer3459 - dt);
            Vector2 moveInput = Controls.Move();
            Vector2 padAim = Controls.AimStick();
            bool pad = Controls.UsingPad;
            // Pointer over any HUD panel (skill book, level map...) freezes
            // the mouse-driven stick and blocks attacking: the panel closes
            // on that same click, and if it didn't, the hero must not swing.
            bool pointerInUI = !pad && Controls.Bot == null && (game.PointerOverUI || !game.CombatReady);
            // Click-to-move applies only with the preference on, no pad, no bot and no automatic
            // aim.
            bool mouse = Prefs.clickToMove && !pad && Controls.Bot == null && !game.autoAim.HasValue;
            PointerAttackActive = !mouse || MouseIntent(ref moveInput, Controls.RawPressed(Act.Attack) && !pointerInUI, pointerInUI, dt);
            if (!Controls.RawHeld(Act.Attack)) padLootHeld = false;
            if (Controls.UsingPhysicalPad && Controls.RawPressed(Act.Attack) && game.TryPadLoot()) padLootHeld = true;
            bool attacking = Controls.Held(Act.Attack) && !pointerInUI;
            bool attackPressed = Controls.Pressed(Act.Attack) && !pointerInUI;
            // Force-attack counts as holding attack only outside click-to-move, and only when the
            // attack control has not been remapped.
            if (!mouse && tree.ControlFor(Act.Attack) == Act.Attack)
                attacking |= Controls.Held(Act.ForceAttack) && !pointerInUI;
            bool skillHeld = Controls.Pressed(Act.Core) && !pointerInUI;
            bool skillDown = Controls.Held(Act.Core) && !pointerInUI;
            nightFireShotHeld2975 = attacking && PointerAttackActive || skillDown;
            // The whirlwind ends when the core button is released, or on a fresh attack press that
            // would actually swing.
            if (whirlwindActive && !skillDown) StopWhirlwind();
            if (whirlwindActive && attackPressed && (!mouse || attacking)) StopWhirlwind();
            // Anything about to cast counts as chained, so aim and facing keep updating toward the
            // target.
            bool chained = kind == "angela" && (skillHeld || skillDown) || (queued.Count > 0 || Controls.Pressed(Act.Ultimate) || Controls.Pressed(Act.Skill1) || Controls.Pressed(Act.Skill2) || Controls.Pressed(Act.Skill3) || Controls.Pressed(Act.Skill4) || WhirlwindChanneling) || coreBuffer3459 > 0f;
            bool aimTogether = (attackAnim > 0f || pending.active) && dashTime <= 0 && config.trackAim;
            if (game.autoAim.HasValue) aimTarget = game.autoAim.Value;
            else if (pad)
            {
                // A 0.2 stick dead zone. Beyond it the stick picks a new assisted target along its
                // direction.
                if (padAim.magnitude > 0.2f)
                {
                    game.lastPadAim = padAim.normalized;
                    assistedTarget = Prefs.aimAssist ? ChooseTarget(padAim.normalized, true) : null;
                }
                else if (attacking || chained || aimTogether)
                {
                    // The lock drops on death, beyond 650 units or when sight is blocked, then a
                    // new target is sought.
                    if (assistedTarget != null && (assistedTarget.dead || Vector2.Distance(Position, assistedTarget.Position) > 650f || !game.world.ClearSight(Position, assistedTarget.Position))) assistedTarget = null;
                    if (assistedTarget == null && Prefs.aimAssist) assistedTarget = ChooseTarget(aimTogether ? attackFacing : moveInput.magnitude > 0.1f ? moveInput.normalized : facing, false);
                }
                else assistedTarget = null;   // idle: don't carry one throw's lock into the next
                // Without a target, the pad aims 340 units along the last stick direction.
                aimTarget = assistedTarget != null ? assistedTarget.Position : Position + game.lastPadAim * 340f;
            }
            else aimTarget = mouse && click == ClickMode.Attack && clickTarget != null && !clickTarget.dead ? clickTarget.Position : game.ResolveMouseAim();
            if (pad && padAim.magnitude > 0.2f || game.CombatReady && (attacking || chained || aimTogether))
            {
                // A dead zone around the hero's own feet: a cursor parked on
                // the hero means "hold here", not "aim at the floor under my feet".
                if (Vector2.Distance(aimTarget, Position) > 8f) facing = (aimTarget - Position).normalized;
            }
            else if (pending.active || attackAnim > 0f) facing = attackFacing;
            else if (moveInput.magnitude > 0.1f) facing = moveInput.normalized;
            if (pending.active)
            {
                if (config.trackAim)
                {
                    // Aim-tracking actions re-aim every frame until release, and their sweep is
                    // capped at 500 units.
                    pending.direction = (aimTarget - Position).normalized;
                    if (pending.direction.sqrMagnitude < 0.01f) pending.direction = facing;
                    pending.target = game.world.Sweep(Position, Position + pending.direction * Mathf.Min(Vector2.Distance(Position, aimTarget), 500f), 0f);
                    attackFacing = pending.direction;
                    facing = attackFacing;
                }
                releaseWait -= dt;
                if (releaseWait <= 0f) ReleaseAction();
            }
            if (dashTime > 0f)
            {
                float dashUsed = Mathf.Min(dashTime, dt);
                dashTime = Mathf.Max(0f, dashTime - dt);
                // Scales the last partial dash frame so total travel stays at dashTime × 950. For
                // example, 0.01 seconds left in a 0.016 frame gives a 0.625 factor, or 9.5 units.
                velocity = dashVector * 950f * (dashUsed / dt);
                afterimageClock -= dt;
                if (afterimageClock <= 0f) { game.Afterimage(this); afterimageClock = 0.045f; }
            }
            else velocity = moveInput * stats.speed * MovementFactor() * (chill > 0 ? 0.6f : 1f) + knock;
            if (stagger > 0) velocity *= 0.75f;
            Vector2 before = Position;
            Position = game.world.Move(Position, velocity * dt, radius);
            TrackTravel(Position - before, dt);
            if (Controls.Pressed(Act.Interact)) game.Interact();
            // Outside combat the hero can move and interact but cannot queue skills or attack.
            if (!game.CombatReady)
            {
                UpdateAnimation(dt);
                return;
            }
            if (Controls.Pressed(Act.Skill1)) Enqueue(0);
            if (Controls.Pressed(Act.Skill2)) Enqueue(1);
            if (Controls.Pressed(Act.Skill3)) Enqueue(2);
            if (Controls.Pressed(Act.Skill4)) Enqueue(3);
            // Holding a skill button keeps it cast once its press frame has passed. Slot 2 is left
            // out.
            HoldCast(Act.Skill1, 0);
            HoldCast(Act.Skill2, 1);
            HoldCast(Act.Skill4, 3);
            if (Controls.Pressed(Act.Ultimate)) Enqueue(4);
            // Dash queues slot 2, the same slot as the third skill button.
            if (Controls.Pressed(Act.Dash)) Enqueue(2);
            bool basictaps = attackPressed && (!mouse || attacking);
            if (basictaps) Enqueue(-1);
            Consume();

            TickWhirlwind(dt, skillDown);
            if (skillHeld || skillDown || coreBuffer3459 > 0f)
            {
                if (CoreAttack()) coreBuffer3459 = 0f;
                else if (skillHeld || coreBuffer3459 > 0f) coreBuffer3459 = CoreTimingRefused3459() ? skillHeld ? 0.2f : coreBuffer3459 : 0f;
            }
            else if (attacking && BufferedSkill < 0)
            {
                BasicAttack();
            }

            UpdateAnimation(dt);
        }

        /// <summary>
        /// Runs only on held frames after the press frame, and skips while an action is pending or
        /// the slot reports a failure message. It also skips a slot already queued, so holding
        /// never queues duplicates.
        /// </summary>
        void HoldCast(Act act, int slot)
        {
            if (Controls.Pressed(act) || !Controls.Held(act) || pending.active) return;
            if (Failure(slot).Length > 0) return;
            foreach (var q in queued) if (q.Item1 == slot) return;
            Enqueue(slot);
        }

        /// <summary>
        /// In protocol the reach is 140 × 0.85 = 119, otherwise 112 × 0.85 = 95.2, plus the foe's
        /// hit radius.
        /// </summary>
        float MeleeReach(Foe foe) => (InProtocol ? 140 : 112) * 0.85f + foe.HitRadius;
    }
}
