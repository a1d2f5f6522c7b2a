/*
 * Turns player input into hero actions and resolves them. Mouse presses set a click mode (move,
 * attack or interact) that MouseIntent follows each frame through Steer's cached path. Skill
 * requests go through Enqueue's failure check into a short priority-sorted queue, which TickQueue
 * ages and Consume drains once CanStart allows. BasicAttack and Cast charge their costs and store
 * a Pending record with a wind-up. ReleaseAction later clears that record and spawns the shots,
 * zones and perks, while damage, potions, XP gain and the death penalty share the same hp,
 * resource and level state.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SeltaVik
{
    public partial class Hero : Actor
    {
        /// <summary>
        /// Updates the click target and goal, and writes a steering direction into movement only
        /// when there is no keyboard movement. It returns whether the hero attacks this frame. An
        /// Attack or ForceAttack held while the pointer is over the UI counts as not held.
        /// </summary>
        private bool MouseIntent(ref Vector2 movement, bool press, bool uiPointer, float dt)
        {
            bool activeAttack = Controls.RawHeld(Act.Attack) && !uiPointer;
            bool forceHeld = Controls.RawHeld(Act.ForceAttack) && !uiPointer;
            // Keyboard movement immediately ends click navigation. Mouse-over combat remains active.
            if (movement.sqrMagnitude > 0.01f && click != ClickMode.Attack) click = ClickMode.None;
            // A new press while force attack is held leaves the click state alone, so force attack
            // keeps firing without retargeting.
            if (press && !forceHeld)
            {
                var foe = game.HoverEnemy();
                // Pickups are only queried when no enemy is hovered, so an enemy under the cursor
                // wins over loot.
                var pickup = foe == null ? game.HoverPickup() : null;
                if (foe != null) { click = ClickMode.Attack; clickTarget = foe; }
                else if (pickup != null) { click = ClickMode.Interact; clickPickup = pickup; clickGoal = pickup.Position; }
                else { click = ClickMode.Move; clickGoal = game.MouseWorld(); }
            }
            // Holding attack in Move mode keeps dragging the goal to the cursor every frame.
            if (activeAttack && click == ClickMode.Move) clickGoal = game.MouseWorld();
            // A lost or dead target is replaced by the hovered enemy while attack is held.
            // Otherwise the mode falls back to Move if attack is held, or to None, with the goal
            // at the cursor.
            if (click == ClickMode.Attack && (clickTarget == null || clickTarget.dead))
            {
                var hovered = activeAttack ? game.HoverEnemy() : null;
                if (hovered != null) clickTarget = hovered;
                else { click = activeAttack ? ClickMode.Move : ClickMode.None; clickGoal = game.MouseWorld(); }
            }
            // Engaging starts true for force attack, or for a held attack on a clicked target.
            // attackAction is whatever the tree maps the attack button to.
            bool engaging = forceHeld || (click == ClickMode.Attack && activeAttack); var attackAction = tree.AbilityFor(Act.Attack);
            bool needsDash = stats.melee && attackAction == Act.Attack;
            // With a Core reach of 300 and a target HitRadius of 20, attackReach is 320. Melee
            // with a target uses MeleeReach. Every other case gets 600.
            float attackReach = attackAction == Act.Core ? CoreConfigured(CoreSelected).reach + ((clickTarget != null ? clickTarget.HitRadius : 0f)) : needsDash && clickTarget != null ? MeleeReach(clickTarget) : 600f;
            // The range check applies only to melee dash attacks and Core, so other attacks can
            // engage from anywhere.
            bool outOfMeleeRange = (needsDash || attackAction == Act.Core) && click == ClickMode.Attack && clickTarget != null && Vector2.Distance(Position, clickTarget.Position) > attackReach;
            // Force attack still engages when out of range.
            if (outOfMeleeRange && !forceHeld) engaging = false;
            // A released click on a target in range becomes a one-shot action. The mode is then
            // cleared, so it fires only once.
            if (click == ClickMode.Attack && !activeAttack && !outOfMeleeRange)
            {
                // A single click at melee range becomes the complete dash-and-hit action.
                if (needsDash && clickTarget != null && !clickTarget.dead) engaging = true;
                // A Core click released before the hero walked into reach casts once on arrival.
                if (attackAction == Act.Core && !PointerAttackActive && clickTarget != null && !clickTarget.dead) coreBuffer3459 = 0.2f;
                click = ClickMode.None;
            }
            // Steering runs only when keyboard input has a length under 0.1 (squared 0.01) and
            // force attack is not held.
            if (movement.sqrMagnitude < 0.01f && !forceHeld)
            {
                Vector2? goal = null; float stop = 14f;
                if (click == ClickMode.Move) goal = clickGoal;
                // The hero stops 70 units from a pickup it can see, and 14 units from one it
                // can't, so it keeps walking around the obstacle.
                if (click == ClickMode.Interact) { goal = clickPickup != null ? clickPickup.Position : clickGoal; stop = game.world.ClearSight(Position, goal.Value) ? 70 : 14; }
                // The stop distance sits 6 units inside reach, so arrival lands in range. With a
                // reach of 320, the hero stops at 314.
                if (click == ClickMode.Attack && clickTarget != null && Vector2.Distance(Position, clickTarget.Position) > attackReach)
                { goal = clickTarget.Position; stop = needsDash || attackAction == Act.Core ? attackReach - 6f : stop; }
                if (goal != null)
                {
                    movement = Steer(goal.Value, stop, dt);
                    // Arriving in Move mode ends it, unless attack is held, which keeps dragging
                    // the goal.
                    if (movement == Vector2.zero && click == ClickMode.Move && !activeAttack) click = ClickMode.None;
                }
            }
            if (click == ClickMode.Interact)
            {
                // A pickup that has vanished or is no longer interactive cancels the intent. One
                // within 95 units is collected and the intent ends.
                if (clickPickup == null || !clickPickup.Interactive) click = ClickMode.None;
                else if (clickPickup.CanCollectFrom(this, 95f)) { clickPickup.Collect(); click = ClickMode.None; }
            }
            return engaging;
        }
        // Small deterministic test hook. It performs no combat action.
        public void DebugClickMove(Vector2 goal)
        {
            // Emptying the path and zeroing the clock makes the next Steer call request a fresh
            // path.
            click = ClickMode.Move; clickGoal = goal; clickPath.Clear(); clickPathClock = 0;
        }
        public void ClearPointerIntent()
        {
            // Drops the target and pickup references as well as the mode. clickGoal is left as it
            // is but goes unread while the mode is None.
            click = ClickMode.None; clickTarget = null; clickPickup = null; clickPath.Clear(); clickPathClock = 0;
        }
        /// <summary>
        /// Returns a unit direction or zero. The checks run in order: arrival, then a straight
        /// line, then a cached path.
        /// </summary>
        private Vector2 Steer(Vector2 goal, float stop, float dt)
        {
            // Arrival needs both closeness and clear sight, so a goal just behind a wall doesn't
            // count as reached.
            if (Vector2.Distance(Position, goal) < stop && game.world.ClearSight(Position, goal)) return Vector2.zero;
            // When the straight line is traversable, the path cache is skipped entirely.
            if (game.world.CanTraverse(Position, goal, radius)) return (goal - Position).normalized;
            clickPathClock -= dt;
            // A new path is requested every 0.25 s, or when the goal moves more than 30 units (900
            // is 30 squared), or when the path is empty.
            if (clickPathClock <= 0 || (clickPathGoal - goal).sqrMagnitude > 900 || clickPath.Count == 0)
            { clickPathClock = 0.25f; clickPathGoal = goal; clickPath = game.world.FindPath(Position, goal, true, radius); }
            // Waypoints within 26 units are dropped when the next one is directly reachable. The
            // loop keeps at least one waypoint.
            while (clickPath.Count > 1 && Vector2.Distance(Position, clickPath[0]) < 26 && game.world.CanTraverse(Position, clickPath[1], radius))
                clickPath.RemoveAt(0);
            // An empty path falls back to heading straight at the goal.
            return clickPath.Count > 0 ? (clickPath[0] - Position).normalized : (goal - Position).normalized;
        }
        /// <summary>
        /// Picks the foe with the lowest score, distance + (1 − alignment) × 210, among foes 1 to
        /// 650 units away that are in sight and on screen. A foe straight ahead at 300 scores 300,
        /// while one at 200 at a right angle scores 410, so the one ahead wins. With a unit
        /// direction, assist mode requires alignment of at least 0.94, about 20 degrees.
        /// </summary>
        public Foe ChooseTarget(Vector2 direction, bool assist = false)
        {
            Foe best = null; float bestScore = float.MaxValue;
            foreach (var foe in game.Enemies())
            {
                var delta = foe.Position - Position; var distance = delta.magnitude;
                // Skipping distances under 1 keeps the division by distance below well defined.
                if (distance > 650f || distance < 1) continue;
                float alignment = Vector2.Dot(direction, delta / distance);
                if (assist && alignment < 0.94f) continue;
                if (game.world.ClearSight(Position, foe.Position) && game.OnScreen(foe.Position))
                {
                    float score = distance + (1-alignment)*210;
                    if (score < bestScore) { bestScore = score; best = foe; }
                }
            }
            return best;
        }
        /// <summary>
        /// Slot −1 is the basic attack. The per-slot base timings are set first, then KitProfile
        /// may adjust them, then attack speed divides all three, and finally duration is given a
        /// floor.
        /// </summary>
        private Profile ProfileFor(int slot)
        {
            var profile = new Profile();
            if (slot == -1) { profile.startup = kind == "angela" ? 0.065f : 0.055f; profile.moveStart = kind == "angela" ? .90f : .92f; }
            else if (slot == 0) { profile.startup = 0.085f; profile.moveStart = .80f; }
            else if (slot == 1) { profile.startup = 0.070f; profile.moveStart = .85f; }
            else if (slot == 2) { profile.startup = .016f; profile.duration = .24f; profile.cancel = 0; profile.moveStart = 1; profile.trackAim = false; }
            else if (slot == 3) { profile.startup = .100f; profile.moveStart = .72f; }
            else if (slot == 4) { profile.startup = .170f; profile.duration = .42f; profile.cancel = .075f; profile.moveStart = .55f; }
            // The basic attack's duration comes from stats.rate rather than a fixed value.
            if (slot == -1) profile.duration = stats.rate;
            KitProfile(slot, profile);
            float speed = AttackSpeed();
            // At speed 1.7, slot 4 becomes startup 0.1, duration about 0.247 and cancel about
            // 0.044.
            profile.startup /= speed; profile.duration /= speed; profile.cancel /= speed;
            // Duration always exceeds startup plus cancel by at least 25 ms. In the slot 4 example
            // the floor is 0.169, so 0.247 stands.
            profile.duration = Mathf.Max(profile.duration, profile.startup + profile.cancel + 0.025f);
            return profile;
        }
        /// <summary>
        /// Starts at 1 and adds half of each compatible item's EffHaste, so two items at 0.2 give
        /// 1.2. The result is multiplied by the signature speed and clamped to 0.65–1.8.
        /// </summary>
        private float AttackSpeed()
        {
            float haste = 1; foreach (var item in equipped.Values) if (ItemCatalog.Compatible(item,kind)) haste += item.EffHaste*.5f;
            return Mathf.Clamp(haste*SignatureAttackSpeed(),.65f,1.8f);
        }
        private float MovementFactor()
        {
            if (WhirlwindChanneling) return whirlwindMove.anchoredEcho001 ? 0 : .8f;
            // moveStart applies while an action is still winding up, and moveRecover after its
            // release.
            return pending.active ? config.moveStart : config.moveRecover;
        }
        private bool CanStart(int slot)
        {
            if (WhirlwindChanneling) return slot >= 0; // Channel preempts itself.
            // Codebreaker, when alive and not dashing, may always dash (slot 2). Slot 1 opens
            // after cbHitDone. Anything else needs an empty cbMove and guardRecovery of 0.3 or
            // less.
            if (IsCodebreaker) return !dead && dashTime <= 0 && ((cbMove.Length == 0 && guardRecovery <= .3f) || slot == 2 || (slot == 1 && cbHitDone));
            if (dead || dashTime > 0 || pending.active) return false;
            // Native rapid fire is intentionally fluid rather than a full wind-up.
            if (RapidFirePose) return rapidLeft > 0 ? slot == 2 : committed && (slot == 2 || rapidPoseElapsed >= Mathf.Min(.020f/AttackSpeed(), rapidInterval*.25f));
            // With no attack animation playing, anything may start.
            if (attackAnim <= 0) return true;
            if (committed && slot == 2) return true; // Dash is the Borderlands-style movement cancel.
            // The current action must be released and past its startup plus cancel window. With
            // startup 0.1 and cancel 0.05, a new action may start 0.15 s into the animation.
            return committed && attackLength-attackAnim >= config.startup + config.cancel;
        }
        /// <summary>
        /// Dash is 100, slot 4 is 80, other skills are 50 and the basic attack is 10. The queue is
        /// sorted from highest to lowest.
        /// </summary>
        private static int Priority(int slot) => slot < 0 ? 10 : slot == 2 ? 100 : slot == 4 ? 80 : 50;
        // Locked buttons deliberately do nothing except explain why. They cannot
        // disturb cooldowns, queued actions, animations or resources.
        public static bool SkillUnlocked(int level, int slot) => slot >= 0 && slot < 5 && level >= GameData.SkillLevels[slot];
        /// <summary>
        /// Returns the first reason an action can't start, or an empty string when it can. A
        /// negative slot fails only when the hero is dead.
        /// </summary>
        private string Failure(int slot)
        {
            if (dead) return "Cannot act while defeated";
            if (slot < 0) return "";
            if (!SkillUnlocked(level, slot)) return "Unlocks at level " + GameData.SkillLevels[slot];
            // A cooldown at or below 0.2 counts as ready, so slightly early presses still queue. A
            // remaining 2.3 s reads "Ready in 3s".
            if (cooldowns[slot] > .2f) return "Ready in " + Mathf.CeilToInt(cooldowns[slot]) + "s";
            if (resource < CostOf(slot)) return "Not enough " + Title(stats.resource);
            return "";
        }
        /// <summary>
        /// Capitalizes only the first letter, so "ABC" becomes "Abc".
        /// </summary>
        private static string Title(string s) => string.IsNullOrEmpty(s)?s:s.Substring(0,1)+s.Substring(1).ToLowerInvariant();
        /// <summary>
        /// A refusal is announced at most once per 0.45 s. A slot already queued only has its 0.2 s
        /// timer refreshed and keeps its priority. A new entry is appended, the list is re-sorted,
        /// and it is trimmed to four by dropping the lowest.
        /// </summary>
        public void Enqueue(int slot)
        {
            string failure = Failure(slot);
            if (failure.Length > 0) { if (deniedTime <= 0) { deniedTime = .45f; deniedText = failure; deniedSlot = slot;
                game.sound.Play("denied");} return; }
            for (int i=0;i<queued.Count;i++) if (queued[i].Slot == slot) { queued[i] = (slot, .20f, queued[i].Priority); return; }
            queued.Add((slot, .20f, Priority(slot)));
            // List.Sort is not stable, so entries of equal priority may change order.
            queued.Sort((a,b) => b.Priority.CompareTo(a.Priority));
            while (queued.Count > 4) queued.RemoveAt(queued.Count-1);
            Mirror();
        }
        /// <summary>
        /// BufferedSkill becomes the first skill slot in queue order, which is the highest-priority
        /// skill, or −1 when none is queued.
        /// </summary>
        private void Mirror() { BufferedSkill = -1; foreach (var q in queued) if (q.Slot >= 0) { BufferedSkill = q.Slot; break; } }
        /// <summary>
        /// Iterating backwards lets expired entries be removed without skipping the next one.
        /// </summary>
        private void TickQueue(float dt) { for (int i=queued.Count-1;i>=0;i--) { var q=queued[i]; q.Timer-=dt; if (q.Timer < 0) queued.RemoveAt(i); else queued[i]=q; } Mirror(); }
        /// <summary>
        /// Only the head entry is tried, so lower entries wait behind it. The head leaves the queue
        /// only when it actually starts; otherwise it stays until its timer expires.
        /// </summary>
        private void Consume()
        {
            if (queued.Count == 0) return;
            int slot = queued[0].Slot; if (!CanStart(slot)) return;
            bool started = slot >= 0 ? Cast(slot) : BasicAttack();
            if (started) { queued.RemoveAt(0); Mirror(); }
        }
        /// <summary>
        /// Also stops the whirlwind and zeroes the Core buffer.
        /// </summary>
        public void ClearQueue() { queued.Clear(); Mirror(); StopWhirlwind(); coreBuffer3459 = 0; }
        /// <summary>
        /// True only for the angela hero with Core unlocked, alive, combat ready, not whirlwinding
        /// and with no rapid shots left. In addition, a basic attack must be unable to start now (a
        /// skill is buffered, the timer is running or CanStart fails), and resource must cover the
        /// Core cost.
        /// </summary>
        private bool CoreTimingRefused3459()
        {
            if (kind != "angela" || whirlwindActive || !CoreUnlocked || dead || !game.CombatReady || rapidLeft > 0) return false;
            if (BufferedSkill < 0 && attackTimer <= 0 && CanStart(-1)) return false;
            var definition = CoreConfigured(CoreSelected);
            return resource >= definition.cost;
        }
        /// <summary>
        /// Installs the profile as config and marks the action uncommitted until release, which is
        /// what CanStart and MovementFactor read.
        /// </summary>
        private void Begin(int slot, Profile p)
        {
            StopWhirlwind(); // Any action interrupts the channel rather than waiting for its historical finite duration.
            if (rapidPose) CancelRapidFire();
            config = p; committed = false; actionSlot = slot;
        }
        /// <summary>
        /// Multiplies skill release strength by hero kind in ReleaseActionNow2400. Basic attacks
        /// use primaryScale instead.
        /// </summary>
        private float SkillScale => kind == "seltavik" ? 1.45f : kind == "lyra" ? 1.2f : kind == "angela" ? 1.15f : 1f;
        /// <summary>
        /// Each attribute point above base adds 1/150, so 180 against a base of 150 gives ×1.2.
        /// Inside a protocol the base is first multiplied by 1.35 plus 0.10 per protocol_core rank.
        /// </summary>
        public float Power()
        {
            float basePower = stats.usesAttack ? stats.attack : stats.spell;
            if (InProtocol) basePower *= 1.35f + .10f*this.Perk("protocol_core");
            string key = stats.primaryAttribute;
            int value = attributes.TryGetValue(key, out int found) ? found : BaseAttribute(key);
            return basePower * bonus * (1 + (value - BaseAttribute(key))/150f);
        }
        public int BaseAttribute(string key)
        {
            // baseAttributes is indexed by the key's position in AttributeKeys, so the two arrays
            // must stay aligned.
            return stats.baseAttributes[Array.IndexOf(GameData.AttributeKeys,key)];
        }
        /// <summary>
        /// Refused while a skill is buffered, the attack timer is running or CanStart fails.
        /// Otherwise it sets the timer and a Pending record whose release waits for the profile's
        /// startup.
        /// </summary>
        public bool BasicAttack()
        {
            // Codebreaker fires at once through EndgameRelease, with no Pending record or wind-up.
            if (IsCodebreaker) { bool cbFired = BufferedSkill < 0 && game.CombatReady && CbBasic(); if (cbFired) EndgameRelease(-1, facing.normalized); return cbFired; }
            if (BufferedSkill >= 0 || attackTimer > 0 || !CanStart(-1)) return false;
            var profile = ProfileFor(-1);
            attackTimer = profile.duration; NightFireChain2975();
            Begin(-1, profile);
            Vector2 direction = facing.normalized;
            // Critical hits are rolled here at request time, not at release.
            pending = new Pending{active=true,slot=-1,direction=direction,target=aimTarget,power=Power(),critical=UnityEngine.Random.value < crit};
            releaseWait = profile.startup;
            BeginAttack(direction,profile.duration,profile.startup);
            game.CastEffect(Position,direction,kind,profile.startup,this);
            return true;
        }
        /// <summary>
        /// Checks unlock, cooldown, cost and CanStart before charging anything. Resource and
        /// cooldown are then spent at request time, before the wind-up.
        /// </summary>
        public bool Cast(int slot)
        {
            if (!SkillUnlocked(level, slot)) return false;
            float applied = CostOf(slot); bool recast = Recast(slot);
            if (dead || cooldowns[slot]>0 || resource<applied || !CanStart(slot)) return false;
            resource -= applied;
            // A recast cools down for 0.8 s, or 6 s in the mech. Otherwise the base cooldown is
            // scaled by cooldownFactor, and for dash also by DashCooldownFactor.
            cooldowns[slot] = recast ? (InMech ? 6f : 0.8f) : stats.cooldowns[slot]*cooldownFactor*(slot==2? DashCooldownFactor():1);
            float power = Power();
            // Every fourth cast of slots 0, 1 or 3 by angela gets ×1.25 power and a ×0.85
            // cooldown, so 10 s becomes 8.5 s.
            if (kind=="angela" && (slot==0 || slot==1 || slot==3)) { momentum++; if(momentum>=4){momentum=0;power*=1.25f;cooldowns[slot]*=.85f;game.Toast("SPELLWEAVE • Empowered cast");}}
            Vector2 direction = facing.normalized;
            // The dash follows movement input longer than 0.1 instead of facing.
            if(slot==2){var m=Controls.Move(); if(m.magnitude>.1f) direction=m.normalized;}
            // Codebreaker resolves immediately, and the finally block always closes the side-op
            // scope it opened.
            if(IsCodebreaker){int releaseSide = game.SideOpReleaseEnter(slot); try{EndgameRelease(slot,direction); CbCast(slot,direction);}finally{game.SideOpProvenanceExit(releaseSide);} game.DiagnosticNgEchoGuard010(this, slot, applied); return true;}
            var profile = ProfileFor(slot); Begin(slot,profile);
            // The target is the aim point along facing, clamped to 500 units and passed through
            // world.Sweep.
            pending = new Pending{active=true,slot=slot,direction=direction,power=power,recast=recast,spentCost=applied,target=game.world.Sweep(Position,Position+direction*Mathf.Min(Vector2.Distance(Position,aimTarget),500),0)};
            releaseWait = profile.startup;
            BeginAttack(direction,profile.duration,profile.startup);
            game.CastEffect(Position,direction,kind,profile.startup,this);
            return true;
        }
        /// <summary>
        /// The pending record is copied and cleared before anything else, so a second call in the
        /// same frame does nothing.
        /// </summary>
        private void ReleaseAction()
        {
            // Release strength was charged at request time; defeat mid-wind-up or revival snapshot processing must not resolve a completed hitbox one frame later.
            var action = pending; pending.active = false; if (dead || !action.active) return;
            int side = game.SideOpReleaseEnter(action.slot);
            try { ReleaseActionNow2400(action); } finally { game.SideOpProvenanceExit(side); }
        }
        private void ReleaseActionNow2400(Pending action)
        {
            // Setting committed here is what starts CanStart's cancel window.
            committed = true; AnimationStandingPreview003.NotifyRelease(this); AnimationDariusPreview004.NotifyRelease(this,action.slot); ReleaseLightstormAction019(action.slot); ReleaseCompleteStaffAction029(action.slot); UpdateAnimation(0);
            if (game.AnimationDiagnosticsActive) game.DiagnosticReleaseSample(this,FullFrame,CastOrigin,action.slot);
            game.DiagnosticNgCampaignRelease002(this,action.slot,action.direction,action.power);
            int slot = action.slot; Vector2 direction = action.direction, target = action.target;
            float strength = action.power*(slot<0?stats.primaryScale:SkillScale); attackFacing = direction;
            // Projectiles spawn from a point 22 units ahead, passed through world.Sweep.
            Vector2 start = game.world.Sweep(Position,Position+direction*22,0);
            strength = EndgameSkillPower(slot,strength);
            EndgameRelease(slot,direction);
            // Slot −2 is handled entirely by ReleaseCore and skips feedback, rumble and perks.
            if (slot == -2) { ReleaseCore(action); UpdateAnimation(0); return; }
            LightstormReleaseFeedback3458(direction,slot,action.recast);
            TreeOnRelease(slot,direction,strength);
            game.Rumble(slot<0?.22f:.45f,slot<0?.08f:slot==4?.85f:.30f,slot<0?.055f:slot==4?.28f:.12f,slot==4?2:0);
            // When ReleaseBuild handles a non-dash skill, the default behaviour and release perks
            // are skipped.
            if (slot>=0 && slot != 2 && ReleaseBuild(slot,direction,target,strength,action.recast,start,action.spentCost)) { game.sound.Play(slot<4?"spell":"boss"); UpdateAnimation(0); return; }
            // Kit heroes likewise return before the default branches and perks.
            if(HasKit){ReleaseKit(slot,direction,target,strength,action.critical,action.recast,start); if(slot>=0) game.sound.Play(slot<4?"spell":"boss"); UpdateAnimation(0); return;}
            // In the default path a basic attack fires a staff shot for angela or a projectile
            // otherwise, with crits multiplied by critDamage. A dash gives 0.5 s of invincibility
            // and either blinks angela 250 units or starts a 0.23 s dash. The remaining slots
            // spawn kind-specific shots and zones.
            if(slot==-1)
            {bool crit=action.critical; (kind=="angela" ? StaffShot(start,direction,strength*(crit?stats.critDamage:1),crit,0) : game.Shoot(start,direction,strength*(crit?stats.critDamage:1),false,0,crit,kind)).skillTag="primary"; game.sound.Play(kind=="seltavik"?"shot":"spell");}
            else if(slot==2){invincible=.50f; game.Burst(Position,55,new Color(.65f,.45f,1),.40f,6); if(kind=="angela"){var p=game.world.Sweep(Position,Position+direction*250,20); game.Afterimage(this); Position=p; game.Burst(Position,60,new Color(.65f,.45f,1),.45f,6);} else {dashVector=direction;dashTime=.23f;}}
            else if(kind=="seltavik")switch(slot){case 0:game.Shoot(start,direction,strength*2.1f,false,1,false,kind);break;case 1:game.Zone(target,130,strength*.70f,.65f,1.8f,false,"volley");break;case 3:game.Zone(Position+direction*45,115,strength,.20f,5,false,"trap");break;case 4:game.Shoot(start,direction,strength*8f,false,3,false,kind);game.ImpactShake(.35f);break;}
            else switch(slot){case 0:StaffShot(start,direction,strength*2,false,2);break;case 1:game.Zone(Position,175,strength*2.3f,0,.2f,false,"nova").element="magic";game.Burst(Position,175,new Color(.6f,.45f,1),.6f,5);break;case 3:StaffCastLink(target);game.Zone(target,145,strength*.7f,.65f,4,false,"rift","lightning");break;case 4:StaffCastLink(target);game.Zone(target,210,strength*6.5f,1,2.5f,false,"meteor","lightning");break;}
            // Adds two extra bursts at the cast origin for angela when motion effects are off.
            if(kind=="angela" && !Prefs.motionEffects){game.Burst(CastOrigin,slot>=0?58:40,V.Hex("bff6ff"),.2f,3);game.Burst(CastOrigin,slot>=0?44:30,V.Hex("6fd2ff"),.3f,5);}
            // Perks are reached only through the default release path.
            ApplyReleasePerks(slot,direction,target,strength);
            if (slot>=0) game.sound.Play(slot<4?"spell":"boss"); UpdateAnimation(0);
        }
        /// <summary>
        /// For seltavik, ember_barrage adds two side shots on every third basic shot (every second
        /// at rank 2), and shadow_guard on dash lasts 3 s, or 5 s at rank 2. Other heroes get their
        /// perks on dash and on non-dash skills.
        /// </summary>
        private void ApplyReleasePerks(int slot, Vector2 aim, Vector2 target, float strength)
        {
            if(kind=="seltavik")
            {
                int barrage=perks.TryGetValue("ember_barrage",out int barrageRank)?barrageRank:0;
                // perkShots advances only for basic shots with the perk owned, because of
                // short-circuit evaluation.
                if(slot==-1&&barrage>0&&++perkShots>=(barrage==2?2:3))
                {
                    perkShots=0;
                    // Two side shots, one per sway sign, each at 30% of strength, or 55% at rank
                    // 2.
                    foreach(int sway in new[]{-1,1}) game.Shoot(game.world.Sweep(Position,Position+aim*22,0),V.Rotated(aim,sway*.13f),strength*(barrage==2?.55f:.30f),false,0,false,kind);
                    game.Burst(Position+new Vector2(0,61),32,V.Hex("ff9a42"),.25f,4);
                }
                if(slot==2&&perks.TryGetValue("shadow_guard",out int guardRank)){shadowGuardTime=guardRank==2?5:3;game.Burst(Position,64,V.Hex("b993ed"),.50f,5);}
                return;
            }
            if(slot==2&&perks.TryGetValue("blink_well",out int blinkRank))
            {bool r2=blinkRank==2;resource=Mathf.Min(100,resource+(r2?20:10));game.Zone(Position,155,strength*(r2?1.2f:.6f),0,.2f,false,"nova").element="magic";game.Burst(Position,155,V.Hex("95caff"),.5f,5);}
            if(slot>=0&&slot!=2)
            {
                // Each mana_spring rank adds 3 resource per skill cast, capped at 100.
                int mana=perks.TryGetValue("mana_spring",out int manaRank)?manaRank:0; resource=Mathf.Min(100,resource+mana*3);
                int echo=perks.TryGetValue("arcane_echo",out int echoRank)?echoRank:0;
                // The arcane_echo nova lands on the hero for slot 1 and on the target for other
                // slots.
                if(echo>0&&++perkCasts>=(echo==2?2:3)){perkCasts=0;Vector2 at=slot==1?Position:target;game.Zone(at,150,strength*(echo==2?1.15f:.65f),.30f,.2f,false,"nova").element="magic";game.Burst(at,150,V.Hex("9ac6ff"),.6f,5);}
            }
        }
        public bool UsePotion()
        {
            // Checks run in order: dead or cooling down, then full life, then no potions left.
            if(dead||potionCooldown>0)return false; if(hp>=maxHp){game.Toast("Life is already full");return false;} if(potions<=0){game.Toast("No healing potions left");return false;}
            // Heals 45% of max life, capped, so max 200 at 150 ends at 200. It then starts a 1 s
            // cooldown and saves the loadout.
            potions--; hp=Mathf.Min(maxHp,hp+maxHp*.45f); potionCooldown=1; game.Burst(Position+new Vector2(0,45),65,V.Hex("ea3b55"),.55f,5); game.sound.Play("loot"); game.Rumble(.15f,.12f,.10f,0); game.Toast("Healing potion used • "+potions+" remaining"); game.SaveLoadout(); return true;
        }
        public void OnPrimaryHit(Foe foe)
        {
            // Resource gain from a basic hit is capped at 100.
            resource=Mathf.Min(100,resource+stats.onHit);
            // Seltavik stacks up to 3 marks and resets their timer to 4 s.
            if(kind=="seltavik"){foe.hunterMarks=Mathf.Min(3,foe.hunterMarks+1);foe.hunterTimer=4;}
        }
        /// <summary>
        /// Consumes every mark for +10% each, so 3 marks give ×1.3.
        /// </summary>
        public float Opening(Foe foe,float damage)
        {
            if(kind!="seltavik"||foe.hunterMarks==0)return damage;
            float bonus=1+.10f*foe.hunterMarks; foe.hunterMarks=0;foe.hunterTimer=0;return damage*bonus;
        }
        protected override bool Survive() => EndgameSurvive();
        protected override float IncomingMultiplier()
        {
            // The kit, whirlwind ward and signature multipliers are combined.
            float multiplier = KitIncoming()*(WhirlwindChanneling&&whirlwindGuard?whirlwindMove.wardMultiplier:1f)*SignatureIncomingMultiplier();
            // Shadow guard then scales damage by 0.75, or 0.60 at rank 2.
            return shadowGuardTime>0?multiplier*(perks.TryGetValue("shadow_guard",out int rank)&&rank==2?.60f:.75f):multiplier;
        }
        public override void TakeDamage(float amount,Vector2 origin,bool critical = false,string damageType = "physical")
        {
            // Damage is ignored outside Play mode or in god mode.
            if(game.mode!=GameMode.Play || godMode)return;lastOrigin=origin;
            // Codebreaker counter stance resolves before normal guard drain, damage and death.
            if(IsCodebreaker&&CbTryCounter(origin,damageType))return;
            if(damageType!="burn"&&invincible<=0&&!dead)KitHurt();
            // Vulnerability and prior hp are captured before the base call, which is where hp
            // actually changes.
            bool vulnerable = !dead && invincible <= 0; float priorHp = hp;
            float finalAmount=amount*Prefs.DamageMultiplier*game.DamageScale();
            base.TakeDamage(finalAmount,origin,critical,damageType);
            game.DiagnosticDariusDamage009(this,finalAmount,origin,critical,damageType,priorHp);
            game.DiagnosticNgCampaignDamage002(this,priorHp,origin,damageType);
            // EndgameIncoming receives both the scaled amount and the life actually lost.
            if(vulnerable) EndgameIncoming(finalAmount,priorHp-hp);
            if(damageType!="burn"&&!dead)game.sound.Play("hurt");
            // The last hit is recorded only when hp really dropped.
            if(priorHp>hp){lastHitAmount=priorHp-hp;lastHitType=damageType;lastHitFrom=priorHp;}
        }
        /// <summary>
        /// Fractional XP carries over between calls. With 10 XP, opening ×1.5, difficulty ×1.2 and
        /// a carried 0.3, the total is 18.3, so 18 is gained and 0.3 is kept.
        /// </summary>
        public void GainXp(int amount)
        {
            if(amount <= 0 || level >= 30) return;
            float difficultyScale=Difficulty.ExperienceMultiplier(kind), openingScale=GameData.OpeningXpMultiplier(level);
            float total=xpFraction+amount*openingScale*difficultyScale;
            // The 1e-5 nudge applies only when a multiplier exceeds 1, so a product like 2.99999
            // still floors to 3.
            int whole=Mathf.FloorToInt(total+(difficultyScale>1||openingScale>1?1e-5f:0));
            xpFraction=Mathf.Max(0,total-whole);
            int oldLevel=level, earnedLevel=tree!=null?tree.EarnedLevel:oldLevel; xp+=whole;
            // One gain can cross several levels. Level 30 is the cap and zeroes xp.
            while(level<30 && xp>=GameData.XpNeeded(level)){xp-=GameData.XpNeeded(level);level++;}
            if(level>=30)xp=0;
            // Levelling up fully restores hp and resource. Only levels above both the old level
            // and the tree's earned level are announced, so regaining levels lost to death doesn't
            // announce them again.
            if(level>oldLevel){tree?.RememberLevel(level);RecalculateEquipment();hp=maxHp;resource=100;for(int announce=Mathf.Max(oldLevel,earnedLevel)+1;announce<=level;announce++) game.hud.AnnounceLevel(announce);if(oldLevel<earnedLevel)game.Toast("LEVEL "+Mathf.Min(level,earnedLevel)+" RECOVERED • Earned skill points preserved");game.Burst(Position,105,V.Hex("f1c26d"),.8f,5);game.sound.Play("portal");}
            game.SaveLoadout();
        }
        /// <summary>
        /// Loses ceil(XpNeeded × fraction) XP, at least 1. It drains current xp first, then drops a
        /// level and refills xp to that level's full bar, never going below level 1. With 30 xp and
        /// 50 to lose, 30 is taken, the level drops, and 20 more comes off the new bar.
        /// </summary>
        public string ApplyDeathExperiencePenalty()
        {
            float fraction = Difficulty.DeathFractionFor(kind); if (fraction <= 0) return "No XP lost on "+Difficulty.Names[Difficulty.ForHero(kind)]+".";
            // The tree remembers the pre-penalty level before it drops, so earned points survive.
            int oldLevel=level; tree?.RememberLevel(level);
            int lost=Mathf.Max(1,Mathf.CeilToInt(GameData.XpNeeded(level)*fraction)),taken=0;
            while(lost>0){int take=Mathf.Min(xp,lost);xp-=take;lost-=take;taken+=take;if(lost==0||level<=1)break;level--;xp=GameData.XpNeeded(level);}
            xpFraction=0;
            if(level!=oldLevel)RecalculateEquipment();
            if(tree!=null)tree.level=level;
            return "Lost "+taken+" XP"+(level!=oldLevel?" • Level "+oldLevel+" → "+level:"")+". Earned skill points and gear are kept.";
        }
        /// <summary>
        /// The echo must be equipped and unlocked for this hero, in Inferno with the earned build
        /// usable, and outside the endgame preview.
        /// </summary>
        internal bool HasCampaignEcho001(string id) => !EndgamePreview.Active && CampaignProgression.IsInferno(kind) && CampaignProgression.CanUseEarnedBuild(kind) && CampaignProgression.EquippedEcho(kind)==id && CampaignProgression.EchoUnlocked(kind,id);
        void ApplyCampaignEcho001(int index,CoreMove move)
        {
            var echo=CampaignEchoCatalog001.ForHero(kind); if(echo!=null&&HasCampaignEcho001(echo.Id)) CampaignEchoCatalog001.ApplyCore(kind,echo.Id,index,move);
        }
        string CampaignEchoCoreNote001(int index)
        {
            // The note appears only for the Core index that the hero's echo replaces.
            var echo=CampaignEchoCatalog001.ForHero(kind); if(echo==null||echo.CoreIndex!=index||!HasCampaignEcho001(echo.Id)) return "";
            return "\nACTIVE INFERNO ECHO / "+echo.Name+"\n"+echo.Description+"\nThe Echo tradeoff takes priority over the original coverage upgrade until you revert it. Earned ranks remain saved.";
        }
        /// <summary>
        /// Missing keys read as 0.
        /// </summary>
        public float OverclockValue(string key) => overclock.TryGetValue(key, out float value) ? value : 0f;
        /// <summary>
        /// Ranks are keyed by the kind and the style number joined with an underscore.
        /// </summary>
        public int SetRank(int style) => setRanks.TryGetValue(kind + "_" + style, out int rank) ? rank : 0;
        public IReadOnlyDictionary<string, int> SetRanks => setRanks;
    }
}
