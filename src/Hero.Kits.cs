/*
 * Holds the class-specific kit behaviour for the lyra and paladin hero kinds: restoring saved
 * inventory and progression, ticking buff timers each frame, and releasing slot skills. ReleaseKit
 * sends a slot (-1 for the primary, 0 to 4 for skills) to ReleaseLyra or ReleasePaladin. Each
 * scales strength by TreeDamage and the equipped tree branch, then spawns shots, zones, drones,
 * wards and bursts through the game object. TickKit counts down the timers those releases set,
 * ends mech or protocol when they run out or the hero dies, and drives the ward and protocol
 * visuals, while KitIncoming reads the same timers to cut incoming damage. SetupKit has to run
 * before TickKit, because TickKit writes to wardRing and wardVisual without null checks.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SeltaVik
{
    public partial class Hero : Actor
    {
        public bool IsLyra { get { return kind == "lyra"; } }
        public bool IsPaladin { get { return kind == "paladin"; } }
        private bool HasKit { get { return IsLyra || IsPaladin; } }
        /// <summary>
        /// InMech and InProtocol also check the kind, so a positive mechTime or protocolTime on a
        /// hero of another kind never counts as an active transformation.
        /// </summary>
        public bool InMech { get { return IsLyra && mechTime > 0; } }
        public bool InProtocol { get { return IsPaladin && protocolTime > 0; } }

        /// <summary>
        /// Rebuilds inventory and progression from a parsed save dictionary. Null or empty data
        /// returns before anything is cleared, so the current state is kept. Entries that
        /// Item.FromData turns into null are skipped.
        /// </summary>
        public void Restore(Dictionary<string, object> data)
        {
            if (data == null || data.Count == 0) return;
            backpack.Clear();
            stash.Clear();
            equipped.Clear();
            // Both storage upgrade levels are clamped to 0..3 whatever the save holds.
            backpackUpgrade = Mathf.Clamp(J.I(data, "backpack_upgrade"), 0, 3);
            stashUpgrade = Mathf.Clamp(J.I(data, "stash_upgrade"), 0, 3);
            storageRecoveryRows = 0;
            foreach (object o in J.Arr(data, "backpack"))
            {
                Item item = Item.FromData(o);
                if (item != null) backpack.Add(item);
            }
            foreach (object o in J.Arr(data, "stash"))
            {
                Item item = Item.FromData(o);
                if (item != null) stash.Add(item);
            }
            foreach (KeyValuePair<string, object> slot in J.Obj(data, "equipped"))
            {
                Item item = Item.FromData(slot.Value);
                if (item != null) equipped[slot.Key] = item;
            }
            potions = Mathf.Clamp(J.I(data, "potions", 5), 0, maxPotions);
            gold = Mathf.Max(0, J.I(data, "gold"));
            level = Mathf.Clamp(J.I(data, "level", 1), 1, 30);
            // Xp is capped one below the amount needed for the restored level: if XpNeeded(level)
            // is 100, xp lands in 0..99. The outer Max keeps the upper bound from going negative.
            xp = Mathf.Clamp(J.I(data, "xp"), 0, Mathf.Max(0, GameData.XpNeeded(level) - 1));
            // The tree's level is set before its own restore, so the tree sees the restored hero
            // level.
            if (tree != null)
            {
                tree.level = level;
                tree.Restore(J.Obj(data, "tree"));
            }
            // Storage recovery runs before equipped items are revalidated, so items moved to the
            // stash below find space after recovered rows.
            StorageUpgrades.Recover(this, J.I(data, "storage_recovery_rows"));
            // Revalidate equipped items: incompatible or conflicting ones move to the stash.
            foreach (string slot in new List<string>(equipped.Keys))
            {
                Item item = equipped[slot];
                // An item is moved when it does not fit this kind, or when SignatureCatalog
                // reports a conflict with the other equipped items.
                if (!ItemCatalog.Compatible(item, kind) || SignatureCatalog.Conflict(equipped, item, slot) != null)
                {
                    // The moved item gets its stash position from RecoverySpace before it is
                    // added.
                    Vector2Int at = StorageUpgrades.RecoverySpace(this, item);
                    item.at = at;
                    stash.Add(item);
                    equipped.Remove(slot);
                }
            }
            // Stats are recalculated only after equipment is final, and hp is then set to the new
            // maxHp, so the hero loads at full health under the restored gear.
            RecalculateEquipment();
            hp = maxHp;
            SeedOwnedAppearance001();
        }

        /// <summary>
        /// A recast of the ultimate costs nothing. Every other use pays the base slot cost through
        /// EndgameCost.
        /// </summary>
        public float CostOf(int slot)
        {
            return Recast(slot) ? 0 : EndgameCost(stats.costs[slot]);
        }

        /// <summary>
        /// Returns the perk's rank, or 0 when the perk is not owned.
        /// </summary>
        private int Perk(string id)
        {
            int r;
            return perks.TryGetValue(id, out r) ? r : 0;
        }

        /// <summary>
        /// Slot 4 counts as a recast while mech or protocol is active, or while ultimate is
        /// non-null.
        /// </summary>
        private bool Recast(int slot) { return slot == 4 && (InMech || InProtocol || ultimate != null); }

        /// <summary>
        /// Creates the ward ring, the ward icon and, for paladins only, the protocol glow and
        /// light. All renderers start disabled, and TickKit switches them on and off each frame.
        /// </summary>
        private void SetupKit()
        {
            int ringOrder = -30970;
            wardRing = Art.Renderer(transform, "WardRing", Art.Tile(IsPaladin ? 4 : 5), Art.AdditiveMat, ringOrder);
            Art.Fit(wardRing, new Vector2(150, 72));
            wardRing.enabled = false;
            // Kinds other than paladin and lyra get a null ward sprite, so Fit is skipped and
            // TickKit keeps that renderer hidden.
            Sprite wardSprite = IsPaladin ? Art.Cell("characters/paladin/gear_gold_v2", 10, 4, 3)
                : IsLyra ? Art.Cell("characters/lyra/tech_icons", 4, 4, 2) : null;
            wardVisual = Art.Renderer(transform, "Ward", wardSprite, Art.AdditiveMat, 0);
            wardVisual.transform.localPosition = new Vector3(0, 62);
            if (wardSprite != null) Art.Fit(wardVisual, new Vector2(150, 150));
            wardVisual.enabled = false;
            if (IsPaladin)
            {
                protocolGlow = Art.Renderer(transform, "Protocol", Art.Glow, Art.AdditiveMat, 0);
                protocolGlow.transform.localPosition = new Vector3(0, 70);
                Art.Fit(protocolGlow, new Vector2(170, 210));
                protocolGlow.enabled = false;
                // Only paladins get protocolGlow, and TickKit uses its null check to skip all
                // protocol visuals for other kinds.
                protocolLight = Lights.Attach(transform, new Color(1f, 0.78f, 0.4f), 300, 0, new Vector2(0, 60));
            }
        }

        /// <summary>
        /// Runs once per frame with the frame time. It counts timers down to zero, ends
        /// transformations, ticks drones, and updates the ward and protocol visuals.
        /// </summary>
        private void TickKit(float dt)
        {
            wardTime = Mathf.Max(0, wardTime - dt);
            kineticTime = Mathf.Max(0, kineticTime - dt);
            guardClock = Mathf.Max(0, guardClock - dt);
            // comboClock is not floored, so it keeps going negative. combo stays 0 until a paladin
            // primary sets the clock back to 1.2 s, which means the chain restarts after 1.2 s
            // with no swing.
            comboClock -= dt;
            if (comboClock <= 0) combo = 0;
            if (mechTime > 0)
            {
                mechTime -= dt;
                // Death ends mech only while its timer is still positive, and the check runs on
                // the same frame as the countdown.
                if (mechTime <= 0 || dead) EndMech();
            }
            if (protocolTime > 0)
            {
                protocolTime -= dt;
                if (protocolTime <= 0 || dead) EndProtocol();
            }
            // The loop walks backwards so RemoveAt does not skip the next drone. Entries that
            // compare equal to null are pruned before Tick.
            for (int i = drones.Count - 1; i >= 0; i--)
            {
                if (drones[i] == null) { drones.RemoveAt(i); continue; }
                drones[i].Tick(dt);
            }
            bool on = wardTime > 0 && !dead;
            // breath swings between 0 and 1, with Sin advancing 5 radians per second, and pulses
            // the alpha of the ward and protocol visuals.
            float breath = 0.5f + 0.5f * Mathf.Sin(Time.time * 5f);
            wardRing.enabled = on;
            wardVisual.enabled = on && wardVisual.sprite != null;
            if (on)
            {
                // The ward fades out during its last half second: at 0.25 s left, power is 0.5,
                // which halves the ring and icon alpha.
                float power = Mathf.Clamp01(wardTime * 2f);
                Color tint = IsPaladin ? new Color(1f, 0.82f, 0.45f) : kind == "angela" ? new Color(0.55f, 0.85f, 1f) : new Color(0.75f, 0.55f, 1f);
                wardRing.color = V.A(tint, (0.45f + 0.2f * breath) * power);
                VfxMotion2400.Apply(wardRing, Mathf.Repeat(-wardTime, 1f), VfxMotion2400.Family.Rune);
                // The ring is put back each frame at the same fixed order SetupKit used.
                wardRing.sortingOrder = -30970;
                wardVisual.color = V.A(Color.white, (0.22f + 0.1f * breath) * power);
                if (!IsPaladin)
                {
                    // Non-paladin ward icons sort by the hero's depth, two steps in front. The
                    // paladin icon keeps order 0 from SetupKit.
                    wardVisual.sortingOrder = Depth.Of(Position.y) + 2;
                }
            }
            if (protocolGlow != null)
            {
                protocolGlow.enabled = InProtocol;
                if (InProtocol)
                {
                    protocolGlow.color = new Color(1, 0.75f, 0.35f, 0.2f + 0.1f * breath);
                    VfxMotion2400.Apply(protocolGlow, Mathf.Repeat(-protocolTime, 1f), VfxMotion2400.Family.Glow);
                    protocolGlow.sortingOrder = Depth.Of(Position.y) - 1;
                }
                // When protocol is off, the light is kept but its intensity is set to 0.
                Lights.Set(protocolLight, new Color(1f, 0.78f, 0.4f), 300, InProtocol ? 0.45f + 0.15f * breath : 0);
            }
        }

        /// <summary>
        /// Called when mech expires, on death during mech, or as the timer ends. It restores the
        /// plain lyra sprites and puts the ultimate on its full scaled cooldown, replacing the
        /// 1-second recast window set on activation.
        /// </summary>
        private void EndMech()
        {
            mechTime = 0;
            SpriteSet calm = SpriteLibrary.Get("lyra");
            SwapSprites(calm, calm.scale);
            RefreshEquipmentAppearance001();
            cooldowns[4] = stats.cooldowns[4] * cooldownFactor;
            game.Burst(Position + new Vector2(0, 50), 90, V.Hex("c186ff"), 0.45f, 5);
            game.Afterimage(this);
        }

        /// <summary>
        /// Swaps back to the current sprite set at the normal paladin scale, undoing the 1.2 times
        /// scale from activation, and applies the full ultimate cooldown.
        /// </summary>
        private void EndProtocol()
        {
            protocolTime = 0;
            SwapSprites(sprites, SpriteLibrary.Get("paladin").scale);
            RefreshEquipmentAppearance001();
            cooldowns[4] = stats.cooldowns[4] * cooldownFactor;
        }

        /// <summary>
        /// Checks run in order: rapid-fire pose, then Codebreaker parry, then non-lyra or mech
        /// heroes, which always play "attack". Only a lyra out of mech maps slots 0 and 3 to cast,
        /// 1 to deploy and 2 to dash.
        /// </summary>
        protected override string AttackState
        {
            get
            {
                if (RapidFirePose && sprites.Has("rapid_fire_S")) return "rapid_fire";
                if (IsCodebreaker) return guardTime > 0 && sprites.Has("parry_S") ? "parry" : "attack";
                if (!IsLyra || InMech) return "attack";
                if (actionSlot == 0 || actionSlot == 3) return "cast";
                if (actionSlot == 1) return "deploy";
                if (actionSlot == 2) return "dash";
                return "attack";
            }
        }

        /// <summary>
        /// Only paladin primary and slot 0, and lyra primary, get custom startup and moveStart.
        /// Every other slot and kind returns the profile unchanged.
        /// </summary>
        private Profile KitProfile(int slot, Profile profile)
        {
            if (IsPaladin && (slot == -1 || slot == 0))
            {
                profile.startup = slot == -1 ? 0.12f : 0.14f;
                profile.moveStart = slot == -1 ? 0.65f : 0.55f;
            }
            else if (IsLyra && slot == -1)
            {
                profile.startup = 0.065f;
                profile.moveStart = 0.9f;
            }
            return profile;
        }

        /// <summary>
        /// Any kind that is not lyra goes to the paladin path, so the paladin path runs for every
        /// non-lyra caller.
        /// </summary>
        private void ReleaseKit(int slot, Vector2 aim, Vector2 target, float strength, bool critical, bool recast, Vector2 muzzle)
        {
            if (IsLyra) ReleaseLyra(slot, aim, target, strength, critical, recast, muzzle);
            else ReleasePaladin(slot, aim, target, strength, critical, recast);
        }

        private void ReleaseLyra(int slot, Vector2 aim, Vector2 target, float strength, bool critical, bool recast, Vector2 muzzle)
        {
            bool barrage = InMech;
            // During mech, each mech_link rank adds 10 percent: rank 2 gives 1.2 times.
            float barrageScale = barrage ? 1f + 0.1f * Perk("mech_link") : 1f;
            Color violet = V.Hex("bb79ff");
            strength *= TreeDamage(slot);
            // picked is -1 for the primary or without a tree. The tree accesses guarded only by
            // picked later in the method rely on this.
            int picked = tree != null && slot >= 0 ? tree.EquippedBranch(slot) : -1;
            // Lyra slots 0 to 3 refund resource equal to the tree rank at (1, 4), capped at 100.
            // The primary and the ultimate refund none.
            if (slot >= 0 && slot != 4 && tree != null) resource = Mathf.Min(100, resource + tree.Rank(1, 4));
            switch (slot)
            {
                case -1:
                {
                    float dmg = strength * (critical ? stats.critDamage : 1f) * barrageScale;
                    if (barrage)
                    {
                        // Two flank barrels fire from either side of the muzzle.
                        Vector2 flank = new Vector2(-aim.y, aim.x) * 14f;
                        foreach (int side in new[] { -1, 1 })
                        {
                            // Each flank shot deals 80 percent of the primary damage. The fifth
                            // argument becomes 1 when branch 0 is equipped on slot 4.
                            game.Shoot(game.world.Sweep(Position, muzzle + flank * side), aim,
                                dmg * 0.8f, false, tree != null && tree.EquippedBranch(4) == 0 ? 1 : 0, critical, kind).skillTag = "primary";
                        }
                    }
                    else game.Shoot(muzzle, aim, dmg, false, 0, critical, kind).skillTag = "primary";
                    // tripleTap only increments while keystone 0 is active, because of the
                    // short-circuit. Every third primary then adds a non-critical shot at 65
                    // percent of strength.
                    if (tree != null && tree.keystone == 0 && ++tripleTap % 3 == 0)
                        game.Shoot(muzzle, aim, strength * 0.65f, false, 1, false, kind);
                    int picks = Perk("pulse_repeater");
                    // primaryCount only advances with pulse_repeater owned. On every third
                    // primary, two side shots fire at plus and minus 0.14 rad, each at 60 percent
                    // at rank 2 and 35 percent otherwise.
                    if (picks > 0 && ++primaryCount >= 3)
                    {
                        primaryCount = 0;
                        foreach (int side in new[] { -1, 1 })
                            game.Shoot(muzzle, V.Rotated(aim, side * 0.14f), strength * (picks == 2 ? 0.6f : 0.35f), false, 0, false, kind);
                    }
                    game.sound.Play("spell");
                    return;
                }
                case 0:
                    // Branch 2 fires 2 shots, branch 0 fires 5, and any other case fires 3. With 3
                    // shots, the offsets (i - 1) * 0.1 give -0.1, 0 and 0.1 rad.
                    int shots = picked == 2 ? 2 : picked == 0 ? 5 : 3;
                    for (int i = 0; i < shots; i++)
                    {
						game.Shoot(muzzle, V.Rotated(aim, (i - (shots - 1) * 0.5f) * 0.1f), strength * (barrage ? 1.2f : 1.05f) * barrageScale, false, 1, false, kind);
                    }
                    if (picked == 1) LaunchDrone(target, strength * 0.8f, 1.2f, 1);
                    if (picked == 2)
                    {
                        wardTime = Mathf.Max(wardTime, 2f);
                        wardStrength = 0.7f;
                    }
                    game.Burst(Position + new Vector2(0, 61) + aim * 30, 40, violet, 0.3f, 3);
                    return;
                case 1:
                {
                    // Mech launches 4 drones, branch 1 launches 3, and otherwise 2 launch. Branch
                    // 1 trades per-drone damage (1.9 against 3.4 times) for count and 2 repeats,
                    // and each drone_network rank adds 25 percent.
                    int drones = barrage ? 4 : picked == 1 ? 3 : 2;
                    float dmg = strength * (picked == 1 ? 1.9f : 3.4f) * (barrage ? 1.3f : 1f)
                        * (1f + 0.25f * Perk("drone_network"));
                    for (int i = 0; i < drones; i++)
                    {
                        // Drones fan around aim 0.7 rad apart at 40 units. With 2 drones, the
                        // angles are plus and minus 0.35 rad, and the target offset is scaled to
                        // 60 units.
                        Vector2 offset = drones == 1 ? Vector2.zero : V.Rotated(aim, (i - (drones - 1) * 0.5f) * 0.7f) * 40f;
                        // Fuses are staggered by 0.16 s per drone, so the blasts go off one after
                        // another.
                        LaunchDrone(target + offset * 1.5f, dmg, 2.0f + i * 0.16f, picked == 1 ? 2 : 1, offset);
                    }
                    if (picked == 2)
                    {
                        wardTime = Mathf.Max(wardTime, 3f);
                        wardStrength = 0.7f;
                    }
                    if (picked == 0) LyraPulse(target, 95f, strength * 0.65f);
                    game.sound.Play("click");
                    return;
                }
                case 2:
                    // The dash grants half a second of invincibility and lasts 0.23 s, or 0.27 s
                    // in mech. kinetic_guard then starts a 4 s damage reduction, or 5 s at rank 2.
                    invincible = 0.5f;
                    dashVector = aim;
                    dashTime = barrage ? 0.27f : 0.23f;
                    game.Burst(Position, 55, violet, 0.35f, 5);
                    {
                        int guard = Perk("kinetic_guard");
                        if (guard > 0) kineticTime = guard == 2 ? 5 : 4;
                    }
                    if (tree != null && tree.keystone == 2)
                    {
                        wardTime = Mathf.Max(wardTime, 3f);
                        wardStrength = 0.75f;
                        resource = Mathf.Min(100, resource + 12f);
                    }
                    return;
                case 3:
                    // picked can only be 2 when tree exists, so tree.Mastery is reached only with
                    // a tree. Branch 2 with mastery 2 gives a 7 s ward at 0.45, and otherwise the
                    // ward lasts 4 s.
                    wardTime = picked == 2 && tree.Mastery(2) ? 7 : 4;
                    wardStrength = picked == 2 ? 0.45f : 0.65f;
                    game.Zone(Position, 165, strength * (picked == 0 ? 1.8f : 1.4f), 0, 0.2f, false, "nova", "magic");
                    game.Burst(Position, 165, new Color(0.7f, 0.5f, 1), 0.55f, 5);
                    if (picked == 1) LaunchDrone(Position + aim * 130f, strength * 1.5f, 1.5f, 1);
                    return;
                case 4:
                    // The Overdrive recast during mech fires 9 shots from -0.48 to 0.48 rad in
                    // 0.12 steps, plus a 190-radius nova, and it does not end the mech.
                    if (recast && barrage)
                    {
                        for (int i = -4; i <= 4; i++)
                            game.Shoot(muzzle, V.Rotated(aim, i * 0.12f), strength * 1.2f * barrageScale, false, 0, false, kind);
                        game.Zone(Position, 190f, strength * 2f, 0, 0.2f, false, "nova", "magic");
                        game.Burst(Position, 190f, violet, 0.6f, 5);
                        game.ImpactShake(0.3f);
                    }
                    else
                    {
                        // Mech lasts 10 s, plus 2 per mech_link rank, plus 4 for branch 1, plus 3
                        // with mastery 1. For example, rank 1, branch 1 and mastery give 19 s.
                        mechTime = 10 + 2 * Perk("mech_link") + (picked == 1 ? 4 : 0)
                            + (tree != null && tree.Mastery(1) ? 3 : 0);
                        invincible = 0.65f;
                        // A 1-second cooldown opens the recast window. EndMech later applies the
                        // full cooldown.
                        cooldowns[4] = 1f;
                        SpriteSet suit = SpriteLibrary.Get("lyra_mech");
                        SwapSprites(suit, suit.scale);
                        RefreshEquipmentAppearance001();
                        game.Zone(Position, 180f, strength * 1.5f, 0, 0.2f, false, "nova", "magic");
                        game.Burst(Position, 180f, violet, 0.7f, 5);
                        game.Burst(Position + new Vector2(0, 60), 110, V.Hex("91f4ff"), 0.5f, 3);
                        game.ImpactShake(0.35f);
                        game.Toast("MECH CALL • Recast for Overdrive Barrage");
                    }
                    return;
            }
        }

        /// <summary>
        /// Before a new drone is added, the oldest drones are exploded and removed until the count
        /// is below DroneCap (6, or 12 with the_swarm), so the newest drones survive.
        /// </summary>
        private void LaunchDrone(Vector2 target, float damage, float fuse, int repeats, Vector2 offset = default(Vector2))
        {
            while (drones.Count >= DroneCap)
            {
                if (drones[0] != null) drones[0].Explode();
                drones.RemoveAt(0);
            }
            // Keystone 1 scales the damage of every drone by 1.3, including the drones from other
            // skills.
            if (tree != null && tree.keystone == 1) damage *= 1.3f;
            // The drone flies from the hero, shifted by offset, to the walkable point nearest the
            // target.
            Vector2 at = game.world.NearestWalkable(target);
            Drone drone = Drone.Create(game, this, Position + offset, at, damage);
            drone.fuse = fuse;
            drone.repeats = repeats;
            // The blast radius is 145, or 175 with mastery 1.
            drone.blastRadius = 145 + (tree != null && tree.Mastery(1) ? 30 : 0);
            drones.Add(drone);
        }

        private void LyraPulse(Vector2 at, float radius, float damage)
        {
            game.Zone(at, radius, damage, 0, 0.2f, false, "nova", "magic");
            game.Burst(at + new Vector2(0, 25), radius, V.Hex("d075ff"), 0.55f, 5);
        }

        /// <summary>
        /// Mirrors ReleaseLyra for the paladin, but does not refund resource per skill. The primary
        /// builds resource through hits instead.
        /// </summary>
        private void ReleasePaladin(int slot, Vector2 aim, Vector2 target, float strength, bool critical, bool recast)
        {
            Color gold = V.Hex("f1c26d");
            strength *= TreeDamage(slot);
            int picked = tree != null && slot >= 0 ? tree.EquippedBranch(slot) : -1;
            switch (slot)
            {
                case -1:
                {
                    comboClock = 1.2f;
                    // combo cycles 1, 2, 0, so every third swing within the 1.2 s window is the
                    // finisher.
                    combo = (combo + 1) % 3;
                    bool finisher = combo == 0;
                    float radius = InProtocol ? 140 : 112;
                    float dmg = strength * (critical ? stats.critDamage : 1f) * (finisher ? 1.35f : 1f);
                    // The finisher uses cone 0, which Cleave treats as a full circle, and
                    // knockback 90. Other swings use a dot threshold of 0.25, about 75 degrees
                    // each side of aim, with knockback 35.
                    List<Foe> hits = Cleave(aim, radius, finisher ? 0 : 0.25f, dmg, critical,
                        finisher ? 90 : 35);
                    if (hits.Count > 0)
                    {
                        resource = Mathf.Min(100, resource + (finisher ? 12 : 5));
                        foreach (Foe foe in hits) OnPrimaryHit(foe);
                        if (tree != null && tree.Mastery(1))
                            hp = Mathf.Min(maxHp, hp + 3f);
                        int thunder = Perk("thunder_oath");
                        // Thunder strikes the first three hits, which are the nearest because
                        // Cleave sorts by distance. Rank 2 doubles the damage.
                        if (finisher && thunder > 0)
                            for (int i = 0; i < hits.Count && i < 3; i++)
                                game.Zone(hits[i].Position, 90f, Power() * (thunder == 2 ? 0.6f : 0.3f), 0.15f, 0.2f, false, "nova", "holy");
                    }
                    SwingEffect(aim, radius, finisher);
                    game.sound.Play(hits.Count > 0 ? "impact" : "shot");
                    if (finisher && hits.Count > 0) { game.ImpactShake(0.12f); game.Rumble(0.25f, 0.4f, 0.08f, 1); }
                    return;
                }
                case 0:
                {
                    List<Foe> hit = Cleave(aim, 170, 0, strength * 2.8f, false, 160);
                    SwingEffect(aim, 170, true);
                    // Branch 0 chains lightning 95 units ahead with 3 jumps, or 4 with mastery 0.
                    // picked guarantees tree is present here.
                    if (picked == 0) SkillField.Chain(this, Position + aim * 95f, strength * 0.55f,
                        tree.Mastery(0) ? 4 : 3);
                    else if (picked == 1)
                    {
                        wardTime = Mathf.Max(wardTime, 2f);
                        wardStrength = 0.7f;
                    }
                    else if (picked == 2) game.Shoot(game.world.Sweep(Position, Position + aim * 22f), aim,
                        strength * 1.2f, false,
                        1, false, kind);
                    game.Burst(Position + aim * 60, 120, gold, 0.5f, 11, V.Angle(aim));
                    if (hit.Count > 0) game.ImpactShake(0.2f);
                    return;
                }
                case 1:
                    // The ward lasts 4 s, plus 1 and 0.5 per slot rank above 1 on branch 1, plus
                    // the aegis_oath rank, plus 2 with mastery 1. Branch 1 at slot rank 3 with no
                    // perk or mastery gives 6 s.
                    wardTime = 4f + (picked == 1 ? 1f + 0.5f
                        * Mathf.Max(0, tree.SlotRank(1) - 1) : 0) + Perk("aegis_oath")
                        + (tree != null && tree.Mastery(1) ? 2 : 0);
                    wardStrength = picked == 1 ? 0.45f : 0.6f;
                    if (picked == 0) game.Zone(Position, 165f, strength * 1.5f, 0, 0.2f, false, "nova", "holy");
                    else if (picked == 2) SkillField.Create(game, this, Position, "storm",
                        strength * 0.45f,
						160f, 4f, false);
                    game.Burst(Position, 130, gold, 0.55f, 4);
                    game.Burst(Position + new Vector2(0, 60), 80, new Color(1, 0.9f, 0.6f), 0.45f, 3);
                    return;
                case 2:
                    invincible = 0.35f;
                    dashVector = aim;
                    dashTime = 0.23f;
                    game.Burst(Position, 60, gold, 0.35f, 4);
                    if (tree != null && tree.keystone == 1)
                    {
                        wardTime = Mathf.Max(wardTime, 2f);
                        wardStrength = 0.7f;
                    }
                    if (tree != null && tree.keystone == 2)
                        resource = Mathf.Min(100, resource + 10f);
                    return;
                case 3:
                    Vector2 muzzle = game.world.Sweep(Position, Position + aim * 22f);
                    // Branch 0 fires three bolts at -0.12, 0 and 0.12 rad, each at 1.25 times
                    // strength. Otherwise one bolt fires at 2.8 times.
                    int shots = picked == 0 ? 3 : 1;
                    float each = strength * (picked == 0 ? 1.25f
                        : 2.8f);
                    for (int i = 0; i < shots; i++)
                    {
                        game.Shoot(muzzle, V.Rotated(aim, shots > 1 ? (i - 1) * 0.12f : 0), each,
                            false, 1, false, kind).skillTag = "holy_launcher";
                    }
                    if (picked == 1)
                    {
                        wardTime = Mathf.Max(wardTime, 2f);
                        wardStrength = 0.7f;
                    }
                    if (picked == 2) SkillField.Create(game, this, target, "storm", strength * 0.5f,
                        160f, 4f, false);
                    return;
                case 4:
                {
                    // The Judgment recast deals 5 times strength in 230 units, or 270 with mastery
                    // 2, and 1.2 times more with slot 4 branch 0. It then ends protocol at once,
                    // which starts the full cooldown.
                    if (recast && InProtocol)
                    {
                        float radius = tree != null && tree.Mastery(2) ? 270 : 230;
                        game.Zone(Position, radius, strength * 5f
                            * (tree != null && tree.EquippedBranch(4) == 0 ? 1.2f : 1), 0, 0.2f, false, "nova", "holy");
                        game.Burst(Position, 230f, gold, 0.7f, 2);
                        game.Burst(Position, 200, new Color(1, 0.95f, 0.75f), 0.6f, 4);
                        game.ImpactShake(0.45f);
                        game.Rumble(0.6f, 0.9f, 0.25f, 2);
                        EndProtocol();
                    }
                    else
                    {
                        // Protocol lasts 8 s, plus the protocol_core rank, plus 2 for branch 1. A
                        // ward of at least 8 s is granted alongside it.
                        protocolTime = 8 + Perk("protocol_core")
                            + (picked == 1 ? 2 : 0);
                        wardTime = Mathf.Max(wardTime, 8f);
                        wardStrength = 0.65f;
                        // A 0.8 s cooldown opens the recast window. EndProtocol later applies the
                        // full cooldown.
                        cooldowns[4] = 0.8f;
                        SwapSprites(sprites, SpriteLibrary.Get("paladin").scale * 1.2f);
                        RefreshEquipmentAppearance001();
                        game.Zone(Position, 230f, strength * 2.5f, 0, 0.2f, false, "nova", "holy");
                        game.BurstDariusMotes4423(Position, 230f, gold, 0.7f, 4, 0, false, false, true);
                        game.ImpactShake(0.35f);
                        game.Toast("DARIUS PROTOCOL • Recast for Judgment");
                    }
                    return;
                }
            }
        }

        /// <summary>
        /// Collects foes within radius plus their hit radius, inside the cone and in clear sight,
        /// then damages them nearest first. Foes within 1 unit skip the cone test so that a
        /// zero-length direction is never divided.
        /// </summary>
        private List<Foe> Cleave(Vector2 aim, float radius, float cone, float damage, bool critical, float knockForce)
        {
            cleaveHits.Clear();
            foreach (Foe foe in game.Enemies())
            {
                Vector2 toFoe = foe.Position - Position;
                float dist = toFoe.magnitude;
                if (dist > radius + foe.HitRadius) continue;
                if (cone > 0 && dist > 1f && Vector2.Dot(aim, toFoe / dist) < cone) continue;
                if (game.world.ClearSight(Position, foe.Position)) cleaveHits.Add(foe);
            }
            // Sorting by squared distance puts the nearest foes first, which the thunder oath
            // relies on.
            cleaveHits.Sort((a, b) => (a.Position - Position).sqrMagnitude.CompareTo((b.Position - Position).sqrMagnitude));
            // Damage is applied to a copy and the copy is returned, so callers get a list separate
            // from the reused cleaveHits buffer.
            List<Foe> snapshot = new List<Foe>(cleaveHits);
            foreach (Foe foe in snapshot)
            {
                if (foe.dead) continue;
                foe.TakeDamage(Opening(foe, damage), Position, critical, "holy");
                // Only foes that are not bosses and survive the hit are knocked back, away from
                // the hero at three times knockForce.
                if (!foe.boss && !foe.dead) foe.knock = (foe.Position - Position).normalized * knockForce * 3;
                game.Burst(foe.Position + new Vector2(0, 61), 42, V.Hex("f1c26d"), 0.3f, 2);
            }
            return snapshot;
        }

        /// <summary>
        /// A wide swing bursts motes around the whole radius. A narrow swing bursts at 55 percent
        /// of the radius along aim, and both add a small flash 45 percent along aim.
        /// </summary>
        private void SwingEffect(Vector2 aim, float radius, bool wide)
        {
            Color gold = V.Hex("f1c26d");
            if (wide) game.BurstDariusMotes4423(Position, radius, gold, 0.35f, 4, 0, false, true, false);
            else game.Burst(Position + aim * radius * 0.55f, radius * 0.55f, gold, 0.28f, 4, V.Angle(aim));
            game.Burst(Position + aim * radius * 0.45f + new Vector2(0, 50), 34, new Color(1, 0.9f, 0.65f), 0.22f, 3);
        }

        /// <summary>Multiplier on incoming damage; mitigations stack multiplicatively.</summary>
        private float KitIncoming()
        {
            // Example: a 0.65 ward in mech without branch 2 gives 0.65 times 0.65, or about 0.42
            // of the damage taken.
            float mult = 1;
            if (wardTime > 0) mult *= wardStrength;
            if (InMech) mult *= tree != null && tree.EquippedBranch(4) == 2
                ? 0.45f : 0.65f;
            if (kineticTime > 0) mult *= Perk("kinetic_guard") == 2
                ? 0.65f : 0.75f;
            if (IsPaladin)
            {
                Vector2 toHit = lastOrigin - Position;
                // A paladin facing the origin of the last hit takes 12 percent less. A dot above
                // 0.35 means within about 70 degrees, and origins within 1 unit are ignored.
                if (toHit.sqrMagnitude > 1f && Vector2.Dot(facing.normalized, toHit.normalized) > 0.35f)
                    mult *= 0.88f;
            }
            return mult;
        }

        /// <summary>
        /// When a paladin is hurt, it gains 8 resource at most once per 0.8 s. guardClock is
        /// counted down in TickKit.
        /// </summary>
        private void KitHurt()
        {
            if (!IsPaladin || guardClock > 0) return;
            guardClock = 0.8f;
            resource = Mathf.Min(100, resource + 8f);
        }

        /// <summary>
        /// Sig only tests ownership, while Perk returns the rank.
        /// </summary>
        private bool Sig(string id) { return perks.ContainsKey(id); }
        private float ShotPower { get { return Power() * stats.primaryScale; } }
        private float SpellPower { get { return Power() * SkillScale; } }
        private int DroneCap { get { return Sig("the_swarm") ? 12 : 6; } }

        private Vector2 SigMuzzle(Vector2 aim)
        {
            return game.world.Sweep(Position, Position + aim * 22f);
        }

        /// <summary>
        /// Aims at aimTarget, limited to 500 units and swept against the world. When the target is
        /// within 1 unit, it aims along facing instead.
        /// </summary>
        private Vector2 SigTarget()
        {
            Vector2 to = aimTarget - Position;
            Vector2 dir = to.sqrMagnitude > 1f ? to.normalized : facing.normalized;
            return game.world.Sweep(Position, Position + dir * Mathf.Min(to.magnitude, 500f));
        }

        /// <summary>
        /// A foe must be strictly closer than range, alive, not except, and in clear sight of at.
        /// Null is returned when no foe qualifies.
        /// </summary>
        private Foe SigNearest(Vector2 at, float range, Foe except = null)
        {
            Foe best = null;
            float bestDist = range;
            foreach (Foe foe in game.Enemies())
            {
                if (foe == except || foe.dead) continue;
                float dist = Vector2.Distance(foe.Position, at);
                if (dist < bestDist && game.world.ClearSight(at, foe.Position)) { bestDist = dist; best = foe; }
            }
            return best;
        }

        private List<Foe> SigAround(Vector2 at, float range)
        {
            List<Foe> found = new List<Foe>();
            foreach (Foe foe in game.Enemies())
            {
                if (!foe.dead && Vector2.Distance(foe.Position, at) <= range && game.world.ClearSight(at, foe.Position)) found.Add(foe);
            }
            return found;
        }

        /// <summary>A burst that also hits everything inside it, so a visible blast always deals.</summary>
        private void SigBlast(Vector2 at, float radius, float damage, string element, Color color)
        {
            foreach (Foe foe in SigAround(at, radius)) ProcHit(foe, damage, element);
            game.Burst(at + new Vector2(0, 30), radius, color, 0.5f, 3);
        }

        /// <summary>
        /// Draws four small bursts at 1/8, 3/8, 5/8 and 7/8 of the way from from to to, lifted 55
        /// units and angled along the line.
        /// </summary>
        private void SigLine(Vector2 from, Vector2 to, Color color)
        {
            for (int i = 0; i < 4; i++)
                game.Burst(Vector2.Lerp(from, to, (i + 0.5f) / 4f) + new Vector2(0, 55), 22, color, 0.2f, 3, V.Angle(to - from));
        }

        /// <summary>Bosses are chilled instead of frozen.</summary>
        private static void Stun(Foe foe, float seconds)
        {
            if (foe.boss) SkillField.Chill(foe, seconds);
            else foe.frostStun = Mathf.Max(foe.frostStun, seconds);
        }

        /// <summary>
        /// Counts each live foe's remaining time down and removes the entries that are null, dead
        /// or expired. The key copy allows removal during the loop.
        /// </summary>
        private static void Decay(Dictionary<Foe, float> map, float dt)
        {
            foreach (Foe foe in new List<Foe>(map.Keys))
            {
                // The subtraction only runs for live foes, because of the short-circuit. Null or
                // dead foes are removed without it.
                if (foe != null && !foe.dead && (map[foe] -= dt) > 0) continue;
                map.Remove(foe);
            }
        }

        /// <summary>
        /// Every effect is added to sigFx so it is tracked until EndFx removes it.
        /// </summary>
        private SignatureFx Fx(Vector2 at, Sprite sprite, Color color, float size, float height = 60f)
        {
            SignatureFx fx = SignatureFx.Create(game, transform.parent, at, sprite, color, size, height);
            sigFx.Add(fx);
            return fx;
        }

        private SignatureFx Echo(Vector2 at, Color color)
        {
            SignatureFx fx = SignatureFx.Echo(game, transform.parent, body, at, color);
            sigFx.Add(fx);
            return fx;
        }

        /// <summary>
        /// Removes and ends the effect, then clears the caller's field, so a second call on the
        /// same field does nothing.
        /// </summary>
        private void EndFx(ref SignatureFx fx)
        {
            if (fx != null) { sigFx.Remove(fx); fx.End(); }
            fx = null;
        }
    }
}
