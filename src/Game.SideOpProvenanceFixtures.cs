/*
 * Two coroutine fixtures on the partial Game class drive side ops through the game's own entry
 * points and record each expectation with Check, then write a summary Log line. The first starts
 * Recorded Combat from the Lookout hub and feeds the mirror op's echo simulated shots, status
 * ticks, a zone and real hero casts. After each step it asserts LandedReleases, StreakSlot,
 * IsAdapted and the open provenance count. The second starts West Exit and checks that the echoes
 * op waits at the foe cap and while spawning is blocked, then secures a piece once a real ambush
 * is cleared. Both pause and clear menus after every transition and, on their normal path, end by
 * abandoning the side op.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace SeltaVik {
    public partial class Game : MonoBehaviour {

        // Release provenance fixture for the Recorded Combat side op: every hit on the echo is
        // credited to the cast that released it, driven through real APIs.
        IEnumerator RunSideOpProvenanceFixture() {
            // Start from the Lookout hub at a stage-5 checkpoint with side ops unlocked afresh.
            RouteClearActors();
            encounterActive = false;
            stage = 5;
            Prefs.stage = 5;
            Prefs.campaignComplete = false;
            Prefs.gateway.Remove("side_ops");
            EnterHaven(false, "lookout");
            // Pausing and clearing menus before yielding keeps gameplay ticks and any opened menu
            // from moving state while the frames pass. The same pattern follows every transition
            // below.
            mode = GameMode.Pause; menus.Clear(); yield return Frames(2);
            Check(InHaven && HavenSite == "lookout", "provenance fixture: Lookout hub at a stage-5 checkpoint");

            bool philStart = StartSideOp("recorded_combat");
            mode = GameMode.Pause; menus.Clear(); yield return Frames(2);
            // sideOp is null if the start failed, and the cast gives null if the mech is not a
            // MirrorOp. Either way philMirror is null and the fixture stops just below instead of
            // throwing.
            var philMirror = sideOp == null ? null : sideOp.mech as MirrorOp;
            Check(philStart && philMirror != null && philMirror.Echo != null,
                "Recorded Combat starts through StartSideOp with its echo");
            if (philMirror == null || philMirror.Echo == null) yield break;

            Foe echo = philMirror.Echo;
            // A shot at the echo (or away from it, to miss), its resolved damage, and a direct
            // status/physical tick, each inside the given release slot.
            bs scope = new bs { echo = echo };
            // All three local functions pass scope by reference, so every helper call reads and
            // updates the same value that holds the echo.
            Projectile YgCast(int slot, bool toward) => ShootAtEcho(slot, toward, ref scope);
            float YgResolveEchoHit(Projectile shot) => ProjectileDamage(shot, ref scope);
            void YgStatusTick(int slot, string type) => DirectDamage(slot, type, ref scope);
            // Remove the armor so the hits below land at full damage.
            echo.armor = 0;
            // Ten million hp means no hit in this fixture can kill the echo, and invincible 0 lets
            // each hit be accepted.
            echo.hp = echo.maxHp = 10000000;
            echo.invincible = 0;
            float beforeBurn = echo.hp;
            // A plain TakeDamage call carries no release slot. With armor 0, the 1000 damage must
            // remove more than 900 hp while LandedReleases stays 0.
            echo.TakeDamage(1000, hero.Position);
            Check(beforeBurn - echo.hp > 900 && philMirror.LandedReleases == 0,
                "unknown-source hit is full damage and uncounted");
            YgStatusTick(2, "burn");
            Check(philMirror.LandedReleases == 0, "status tick inside a release stays uncounted");

            // A missed release is never counted...
            var release = YgCast(2, false);
            // The shot aimed away is still resolved through ProjectileDamage; only the count
            // staying 0 is asserted.
            YgResolveEchoHit(release);
            Check(philMirror.LandedReleases == 0, "a missed release is never counted");

            // ...and overlapping releases each resolve as their own slot.
            var pendingOlder = YgCast(1, true);
            var pendingNewer = YgCast(2, true);
            YgResolveEchoHit(pendingNewer);
            Check(philMirror.StreakSlot == 2 && philMirror.LandedReleases == 1,
                "overlap: the later cast's hit counts as its own slot");
            YgResolveEchoHit(pendingOlder);
            Check(philMirror.StreakSlot == 1 && philMirror.LandedReleases == 2,
                "overlap: the earlier cast's delayed hit counts as slot 1");
            var primaryRelease = YgCast(3, true);
            // Unlike the burn tick, this slot -1 physical tick is expected to count. The count
            // goes from 2 to 3 here, and slot 3's pending shot then brings it to 4.
            YgStatusTick(-1, "physical");
            Check(philMirror.StreakSlot == -1,
                "primary after a skill counts as the primary");
            YgResolveEchoHit(primaryRelease);
            Check(philMirror.StreakSlot == 3 && philMirror.LandedReleases == 4,
                "the skill's delayed hit still counts as its own slot");

            // A multi-hit release is one release: repeated hits of one cast count once.
            int castId = SideOpReleaseEnter(4);
            DamageZone nova = Zone(echo.Position, 140, 1000, 0, 2,
                false, "nova", null);
            SideOpProvenanceExit(castId);
            // Six ticks of 0.21 s span 1.26 s, yet the check expects LandedReleases to rise only
            // from 4 to 5.
            for (int t = 0; t < 6; t++) nova.Tick(0.21f);
            Check(philMirror.LandedReleases == 5 && philMirror.StreakSlot == 4,
                "a zone's repeated ticks count as one release");

            // A run of landed releases of one skill teaches the echo that slot.
            for (int t = 0; t < 4; t++) YgResolveEchoHit(YgCast(1, true));
            Check(philMirror.IsAdapted(1), "four landed slot-1 releases in a row adapt the echo to slot 1");
            // Slot 0 is not adapted, so fullDry is the unreduced damage. dampened must fall
            // between 15% and 25% of it; for example, a fullDry of 1000 needs dampened between 150
            // and 250.
            float fullDry = YgResolveEchoHit(YgCast(0, true));
            float dampened = YgResolveEchoHit(YgCast(1, true));
            Check(fullDry > 900 && dampened > fullDry * 0.15f && dampened < fullDry * 0.25f,
                "an adapted slot does a fifth of the damage: " + dampened + " of " + fullDry);
            // Four alternating slot-0 and slot-2 hits come before one more slot-1 hit, which must
            // no longer be adapted and must do over 900.
            YgResolveEchoHit(YgCast(0, true));
            YgResolveEchoHit(YgCast(2, true));
            YgResolveEchoHit(YgCast(0, true));
            YgResolveEchoHit(YgCast(2, true));
            float switched = YgResolveEchoHit(YgCast(1, true));
            Check(!philMirror.IsAdapted(1) && switched > 900,
                "switching skills releases the oldest adaptation");

            // Nothing leaks out of any of the above.
            Check(SideOpProvenance == 0, "no provenance token leaks out of a release or a hit");
            // invincible 5 makes the echo refuse the next hit, and it is set back to 0 at once so
            // later hits land again.
            int hitsSnapshot = philMirror.LandedReleases;
            echo.invincible = 5f;
            YgResolveEchoHit(YgCast(2, true));
            echo.invincible = 0f;
            Check(philMirror.LandedReleases == hitsSnapshot,
                "a hit the echo does not accept is never counted");

            // Real casts: place the hero beside the echo, facing it.
            hero.Position = world.NearestWalkable(echo.Position + new Vector2(-150, 0), hero.radius);
            hero.attackFacing = hero.facing = (echo.Position - hero.Position).normalized;
            hero.aimTarget = echo.Position;
            // At most four GainXp calls, each granting XpNeeded for the current level, stop as
            // soon as slot 0 is unlocked.
            for (int hero_idx = 0; hero_idx < 4 && !Hero.SkillUnlocked(hero.level, 0); hero_idx++)
                hero.GainXp(GameData.XpNeeded(hero.level));
            hero.cooldowns[0] = 0;
            hero.resource = 100f;
            // The hero ticks at 1/60 s for at most 90 steps (1.5 s), stopping once the minted
            // counter changes. The new release is judged by the slot of SideOpLastToken.
            int mintedBefore = SideOpReleasesMinted;
            mode = GameMode.Play;
            bool castStarted = hero.Cast(0);
            for (int t = 0; t < 90 && SideOpReleasesMinted == mintedBefore; t++)
                hero.Tick(1f / 60f);
            mode = GameMode.Pause;
            bool releasedSlot0 = SideOpReleasesMinted != mintedBefore
                && ProvenanceSlot(SideOpLastToken) == 0;
            Check(castStarted && releasedSlot0,
                "a real Cast(0) release carries slot 0, not the primary");

            // A cast cancelled before release mints no release.
            hero.cooldowns[0] = 0;
            hero.resource = 100f;
            mode = GameMode.Play;
            float swingBefore = hero.attackAnim;
            bool cancelStarted = false;
            int cancelTicks = 0;
            // Cast(0) is retried each tick for up to 120 ticks until it starts, because the hero
            // may still be busy after the previous cast. The tick count is logged.
            while (cancelTicks < 120 && !(cancelStarted = hero.Cast(0))) {
                hero.Tick(1f / 60f);
                cancelTicks++;
            }
            Log("MISSION_SIDEOP_CANCEL_CAST started=" + cancelStarted
                + " recovery_ticks=" + cancelTicks + " attack_anim_before="
                + swingBefore.ToString("0.000") + " fixture_only=1");
            int mintedCancel = SideOpReleasesMinted;
            // One tick with dead set is how this fixture cancels the cast. After dead is cleared,
            // 90 more ticks (1.5 s) give any release time to appear before the counter is
            // compared.
            hero.dead = true;
            hero.Tick(1f / 60f);
            hero.dead = false;
            for (int t = 0; t < 90; t++) hero.Tick(1f / 60f);
            mode = GameMode.Pause;
            Check(cancelStarted && SideOpReleasesMinted == mintedCancel,
                "a cast cancelled before release is never a release");
            // The loop runs over a copy, so retiring shots cannot disturb it. Retiring any
            // still-active shots lets the token check expect zero.
            foreach (var stale in new List<Projectile>(projectiles))
                if (stale.active) stale.Retire();
            Check(SideOpProvenance == 0, "no token leaks after real casts");
            Log("MISSION_SIDEOP_CAST0 cast=" + castStarted + " released_slot0="
                + releasedSlot0 + " cancelled_cast_minted_none="
                + (SideOpReleasesMinted == mintedCancel) + " fixture_only=1");

            // Retry resets the echo's reading; abandon returns to the Lookout.
            RestartEncounter(); mode = GameMode.Pause; menus.Clear(); yield return Frames(1);
            Check(philMirror.LandedReleases == 0 && !philMirror.IsAdapted(1)
                && philMirror.StreakSlot == UnknownSlot, "retry resets the echo's reading");
            AbandonSideOp();
            mode = GameMode.Pause; menus.Clear(); yield return Frames(2);
            Check(InHaven && sideOp == null && HavenSite == "lookout",
                "abandon returns to the Lookout with no side op left");

            Log("MISSION_SIDEOP_PROVENANCE unknown_neutral=1 status_neutral=1 miss_uncounted=1"
                + " overlap=1 primary_after_skill=1 delayed=1 multi_hit_once=1 adapt_ratio="
                + (fullDry > 0 ? (dampened / fullDry).ToString("0.00") : "0")
                + " switch_release=1 retry_reset=1 fixture_only=1");
        }

        // The West Exit ambush memory: at the foe cap or with every spawn point failing the
        // memory waits; clearing a real ambush recovers the piece exactly once.
        IEnumerator RunSideOpEchoesFixture() {
            // Outside a haven the fixture starts from where it is; inside one it switches to the
            // capital first.
            if (InHaven) SwitchHaven("capital");
            mode = GameMode.Pause; menus.Clear(); yield return Frames(2);
            bool started = StartSideOp("west_exit");
            mode = GameMode.Pause; menus.Clear(); yield return Frames(2);
            var echoes = sideOp == null ? null : sideOp.mech as EchoesOp;
            Check(started && echoes != null && echoes.Pieces.Count == 4,
                "West Exit starts with four photo pieces");
            if (echoes == null || echoes.Pieces.Count == 0) yield break;
            var node = echoes.Pieces[0];
            hero.Position = world.NearestWalkable(node.Position + new Vector2(40, 0), hero.radius);
            // bleed_gamer foes are spawned on a ring of radius 170, stepping 0.7 rad, until
            // Enemies() reaches 28 or 80 attempts run out.
            for (int i = 0; Enemies().Count < 28 && i < 80; i++)
                SpawnEnemy("bleed_gamer", world.NearestWalkable(
                    hero.Position + V.FromAngle(i * 0.7f) * 170, 0), false);
            Check(Enemies().Count == 28, "the fixture reaches the 28-foe cap");
            // After UseNode, four 0.6 s ticks must leave the piece active with no ambush, nothing
            // secured and all 28 foes present.
            UseNode(node);
            for (int t = 0; t < 4; t++) echoes.Tick(0.6f);
            Check(echoes.ActivePiece == node && echoes.AmbushSpawned == 0
                && echoes.Secured == 0 && Enemies().Count == 28,
                "at the foe cap the memory waits: no ambush, no piece, and the nearby foes stay");
            // The foes are removed and destroyed directly, not killed, over a copy of the list so
            // the removal cannot disturb the loop.
            foreach (var foe in new List<Foe>(Enemies())) {
                foes.Remove(foe);
                Destroy(foe.gameObject);
            }
            enemyFrame = -1;
            sideOpSpawnBlockedForTest = true;
            // The finally clears sideOpSpawnBlockedForTest even if the block exits with an
            // exception, so the next tick can spawn normally.
            try {
                for (int tries = 0; tries < 4; tries++) echoes.Tick(0.6f);
                Check(echoes.AmbushSpawned == 0 && echoes.Secured == 0,
                    "with every spawn point failing the memory still waits");
            } finally {
                sideOpSpawnBlockedForTest = false;
            }
            // With the block lifted, a single tick must spawn a living ambush while Secured stays
            // 0.
            echoes.Tick(0.6f);
            Check(echoes.AmbushSpawned > 0 && echoes.AmbushAlive > 0 && echoes.Secured == 0,
                "once room and points exist a real ambush spawns and holds the piece");
            // One frame and two 0.1 s ticks let the op see the killed ambush before Secured is
            // checked to be exactly 1.
            foreach (var foe in new List<Foe>(Enemies())) foe.TakeDamage(10000000, hero.Position);
            yield return Frames(1);
            echoes.Tick(0.1f);
            echoes.Tick(0.1f);
            Check(echoes.Secured == 1 && echoes.ActivePiece == null,
                "clearing the spawned ambush recovers the piece exactly once");
            Log("MISSION_SIDEOP_WEST_EXIT capped_waits=1 failed_spawn_waits=1"
                + " genuine_ambush=1 secured_once=1 fixture_only=1");
            // Abandoning leaves no side op running for whatever follows this fixture.
            AbandonSideOp();
            mode = GameMode.Pause; menus.Clear(); yield return Frames(2);
        }

    }
}
