/*
 * Runs an automated enemy-motion diagnostic and also exposes the game's browser callbacks,
 * orientation gating, title menu, story playback and campaign start entry points.
 * EnemyMotionTests015 builds a private prefs fixture, opens the capital refuge, and checks the two
 * held kinds. It then runs bank and motion checks for every admitted kind and, for world-admitted
 * kinds, yields into EnemyWorldChase015 for rendered chase captures. Shared counters and row lists
 * filled along the way are compared with exact per-kind totals, written to enemy_motion015.json,
 * and turned into the process exit code. The remaining members route browser and menu events into
 * Controls, Prefs, menus and campaign progression, and abort before changing state when a guard or
 * save fails.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem.UI;

namespace SeltaVik
{
    public partial class Game : MonoBehaviour
    {
        /// <summary>
        /// Makes two passes per kind, first with the baseline bank (before == 1) and then with the
        /// owned bank (before == 0). Each pass covers three directions with four shots, so a
        /// complete run adds 2 × 3 × 4 = 24 frames. Hero position and camera are restored in the
        /// outer finally whether the passes succeed or fail.
        /// </summary>
        private IEnumerator EnemyWorldChase015(string kind)
        {
            // When the kind is not world-admitted, the coroutine ends at once, so the caller's
            // nested yield finishes without capturing or counting anything.
            if (!EnemyWorldKind015(kind)) yield break;
            Vector2 originalHeroPosition = hero.Position;
            Vector3 originalCamera = cam.transform.position;
            float originalSize = cam.orthographicSize;
            // enemyMotionWorldImages015 accumulates across kinds, so the starting value is kept to
            // count only the frames this kind adds.
            int originalCount = enemyMotionWorldImages015;
            try
            {
                // Exact production before bank in this same compiled build, then
                // the owned bank, in the same scripted actual Foe.Tick transit.
                for (int before = 1; before >= 0; before--)
                {
                    // Declared outside the try so the finally can destroy whatever was created,
                    // even when a later step throws or the pass is skipped.
                    EnemyMotionProbeFoe015 actor = null;
                    EnemyLocomotion015.Metadata metadata;
                    try
                    {
                        try
                        {
                            // A creation exception becomes a failed Check (its inner exception
                            // when present) instead of ending the coroutine, and actor stays null.
                            actor = EnemyCreate015(kind);
                        }
                        catch (Exception exception)
                        {
                            Check(false, "Enemy015 full-scene actual chase setup: " +
                                (exception.InnerException ?? exception));
                        }
                        if (actor == null
                            || !EnemyLocomotion015.TryMetadata(actor.Bank,
                                out metadata))
                        {
                            Check(false, "Enemy015 full-scene chase requires an admitted actual actor: " + kind);
                            // Skips this pass. The finally still destroys a created actor, but the
                            // end-of-pass yield is skipped.
                            continue;
                        }
                        // Only the first pass swaps to the metadata baseline bank. The second pass
                        // keeps the bank the actor was created with, which is what the
                        // spriteMotion check later tells apart.
                        if (before == 1) actor.UseOriginalBank015(metadata.Baseline);
                        // Views 0, 1 and 2 map to right/E, up/N and down/S in the two lines below.
                        for (int view = 0; view < 3; view++)
                        {
                        Vector2 direction = view == 0 ? Vector2.right
                            : view == 1 ? Vector2.up : Vector2.down;
                        string label = view == 0 ? "E" : view == 1 ? "N" : "S";
                        // Places the hero just beyond reach, kept within 300..800. Reach 50 gives
                        // 230, raised to 300; reach 700 gives 880, capped at 800.
                        float distance = Mathf.Clamp(actor.profile.reach + 180f,
                            300f, 800f);
                        bool routeReady;
                        // Picks the start point for this direction and reports whether a clear
                        // floor route exists. A skipped view leaves the pass short of 12 frames,
                        // so the 24-frame check at the end fails.
                        Vector2 start = EnemyWorldOrigin015(actor, direction,
                            distance, out routeReady);
                        Check(routeReady, "Enemy015 full-scene chase has an actual clear floor route: " +
                            kind + "/" + label);
                        if (!routeReady) continue;
                        // The hero sits exactly distance ahead of the start along the view
                        // direction, so the chase heads straight along that axis.
                        hero.Position = start + direction * distance;
                        actor.ResetPose(start, direction, .1f);
                        // Forces the chase state, then writes private Foe fields by name. Both
                        // timers are set to 100, the navigation goal points at the hero, and the
                        // path is emptied, so every view begins from the same scripted chase
                        // state.
                        actor.state = FoeState.Chase;
                        EnemySet015(actor, typeof(Foe), "timer", 100f);
                        EnemySet015(actor, typeof(Foe), "navigationTimer", 100f);
                        EnemySet015(actor, typeof(Foe), "navigationGoal",
                            hero.Position);
                        EnemyField015<List<Vector2>>(actor, typeof(Foe), "path").Clear();
                        // Each shot advances the real Foe.Tick four times by BotStep, then checks
                        // movement and captures one frame.
                        for (int shot = 0; shot < 4; shot++)
                        {
                            Vector2 before1 = actor.Position;
                            float phase = actor.Phase;
                            for (int tick = 0; tick < 4; tick++) actor.Tick(BotStep);
                            // Deliberately no artificial idle reset: this proves the
                            // ordinary Foe.Tick chase owns a real stride and its owned
                            // support foot, including no walking fallback to idle body.
                            Check(Vector2.Distance(before1, actor.Position) > .01f &&
                                actor.WalkingPose && world.BodyClear(actor.Position,
                                    actor.radius),
                                "Enemy015 full-scene real Foe.Tick chase moves on a valid footprint: " +
                                kind + "/" + label + "/" + shot);
                            // Follows the actor with a fixed orthographic size and a 90-unit
                            // upward offset, so each capture is framed the same way around the
                            // enemy.
                            cam.orthographicSize = 260f;
                            cam.transform.position = new Vector3(
                                actor.Position.x, actor.Position.y + 90f, -100f);
                            // Reveals both positions and updates fades and character lighting
                            // before the frame ends, so the capture reflects the new positions.
                            world.Reveal(actor.Position);
                            world.Reveal(hero.Position);
                            world.UpdateFades(hero.Position, BotStep);
                            UpdateCharacterLighting();
                            // Waits until rendering for this frame has finished before the
                            // visibility probe and RenderScreenshot read it.
                            yield return new WaitForEndOfFrame();
                            // Held outside the try so the finally can destroy the texture even
                            // when encoding or writing throws.
                            Texture2D image = null;
                            try
                            {
                                // The probe's entries are also copied into the sample row at the
                                // end of this block.
                                var visibility = EnemyWorldVisibility015(actor);
                                Check((bool)visibility["actual_scene_actor_visible"],
                                    "Enemy015 actual full-scene body/boots are visible through real scene occlusion probes: " +
                                    kind + "/" + label + "/" + shot);
                                image = RenderScreenshot(true);
                                // Samples the red channel of every 997th pixel and requires a
                                // spread above 10. An all-black or otherwise uniform frame gives
                                // hi - lo = 0 and fails.
                                Color32[] contrast = image.GetPixels32();
                                int lo = 255, hi = 0;
                                for (int i = 0; i < contrast.Length;
                                     i += 997)
                                {
                                    lo = Mathf.Min(lo, contrast[i].r);
                                    hi = Mathf.Max(hi, contrast[i].r);
                                }
                                Check(hi - lo > 10, "Enemy015 actual full scene contains visible world/UI: " +
                                    kind + "/" + label + "/" + shot);
                                string label1 = before == 1
                                    ? "BEFORE_ORIGINAL_BANK_SAME_COMPILED_BUILD"
                                    : "AFTER_OWNED_WALK_SAME_COMPILED_BUILD";
                                // Builds a relative path such as
                                // enemy015_world/<kind>/AUTOMATED_CHASE_after_N_03.png. D2 pads
                                // the shot to two digits, and the same relative path is stored in
                                // the row.
                                string rel = "enemy015_world/" + kind +
                                    "/AUTOMATED_CHASE_" + (before == 1 ? "before_" : "after_") +
                                    label + "_" + shot.ToString("D2") + ".png";
                                string path = System.IO.Path.Combine(OutDir(), rel);
                                System.IO.Directory.CreateDirectory(
                                    System.IO.Path.GetDirectoryName(path));
                                // The exact bytes written to disk are the ones hashed into
                                // image_sha256, so the recorded hash matches the file.
                                byte[] png = image.EncodeToPNG();
                                System.IO.File.WriteAllBytes(path, png);
                                // Reads the private castShadow renderer declared on Actor. It may
                                // be null, which the row entries below guard against.
                                var shadow = EnemyField015<SpriteRenderer>(actor,
                                    typeof(Actor), "castShadow");
                                var spriteMotion = EnemyReview015<bool>(actor,
                                    "EnemyWalkVisible015");
                                // The walk-visible flag must be false in the baseline pass and
                                // true in the owned pass, tying each capture to the bank its label
                                // claims.
                                Check(spriteMotion == (before == 0),
                                    "Enemy015 full-scene comparison uses the labeled actual bank: " +
                                    kind + "/" + label + "/" + shot);
                                var row = new Dictionary<string, object> {
                                    { "image", rel },
                                    { "image_sha256", EnemyHash015(png) },
                                    { "kind", kind }, { "direction", label },
                                    { "shot", shot },
                                    { "phase_before", phase },
                                    { "phase_after", actor.Phase },
                                    { "resolved_delta_x", actor.Position.x - before1.x },
                                    { "resolved_delta_y", actor.Position.y - before1.y },
                                    { "world_x", actor.Position.x },
                                    { "world_y", actor.Position.y },
                                    { "comparison_label", label1 },
                                    { "actual_full_game_frame", true },
                                    { "capture_method", "WaitForEndOfFrame then existing RenderScreenshot world/light/post/UI cameras" },
                                    { "camera_mode", "Scripted enemy-follow review camera; orthographic size 260" },
                                    { "scenario", "AUTOMATIC_SCRIPTED_ACTUAL_FOE_TICK_CHASE" },
                                    { "manual_clear", false },
                                    { "cast_shadow_present", shadow != null &&
                                        shadow.enabled && shadow.sprite != null },
                                    { "cast_shadow_sprite", shadow != null &&
                                        shadow.sprite != null ? shadow.sprite.name : "" },
                                    { "cast_shadow_ownership", "Current upper-body shadow retains its projection; a separate32-vertex lower mesh fits both painted UV soles to their actual body-world points without moving the upper join or whole shadow" },
                                    { "shadow_contact_visually_approved", false }
                                };
                                // Dictionary.Add throws on a key already in the row. That would
                                // land in the catch below, and this frame would not be counted.
                                foreach (var field in visibility) row.Add(field.Key, field.Value);
                                enemyMotionRows015.Add(row);
                                // Incremented only after the file, checks and row all succeed, so
                                // the 24-frame total counts complete captures only.
                                enemyMotionWorldImages015++;
                            }
                            catch (Exception exception)
                            {
                                // A capture failure is reported and the loop moves on to the next
                                // shot instead of aborting the pass.
                                Check(false, "Enemy015 actual full-scene capture exception: " +
                                    exception);
                            }
                            finally
                            {
                                // Unity's implicit bool is false for a null or destroyed texture,
                                // so only a live screenshot texture is freed.
                                if (image) Destroy(image);
                            }
                        }
                        }
                    }
                    finally
                    {
                        // The actor is destroyed at the end of every pass, so the owned-bank pass
                        // starts from a freshly created actor.
                        if (actor) Destroy(actor.gameObject);
                    }
                    // Unity defers Destroy until the end of the frame, so waiting one frame lets
                    // the old actor go before the next pass creates another.
                    yield return null;
                    actor = null;
                }
                // Only a kind that produced all 24 frames is listed as captured. The caller later
                // compares that list with the admitted count.
                if (enemyMotionWorldImages015 - originalCount == 24)
                    enemyMotionWorldKinds015.Add(kind);
                else Check(false, "Enemy015 full-scene before/after chase requires 24 actual frames: " +
                    kind);
            }
            finally
            {
                // Runs whether the passes completed or threw, putting the hero, camera position,
                // size and lighting back as they were at entry.
                hero.Position = originalHeroPosition;
                cam.transform.position = originalCamera;
                cam.orthographicSize = originalSize;
                UpdateCharacterLighting();
            }
        }

        /// <summary>
        /// Sets up state, runs every check, restores state, writes the JSON report and quits with
        /// exit code 0 on zero failures and 1 otherwise.
        /// </summary>
        private IEnumerator EnemyMotionTests015()
        {
            yield return Frames(5);
            // This is a scripted rendered-motion diagnostic only. It does not
            // simulate the player, attach InputSystem devices, or clear a
            // bounded encounter room. Save and physical-input state are unique
            // and restored in finally.
            var scope = new PrefsTestScope001();
            BotInput originalBot = Controls.Bot;
            bool originalEnabled = enabled; bool originalMotion = Prefs.motionEffects;
            // Every counter and list is reset because the final checks compare exact totals, and
            // any leftover count would break them.
            enemyMotionRows015.Clear(); enemyMotionBanks015.Clear(); enemyMotionWorldKinds015.Clear();
            enemyHeldOriginalBanks015.Clear();
            enemyMotionWorldImages015 = enemyMotionContacts015 = enemyMotionImages015 = enemyMotionPixels015 = enemyMotionChill015 = enemyMotionBeforeImages015 = enemyMotionReaction015 = 0;
            enemyMotionLegSources015 = enemyMotionBorrowedLegSources015 = 0;
            enemyMotionSupportImages015 = 0;
            List<string> kinds = new List<string>();
            try
            {
                // With automated set, ShowStory completes scenes immediately without changing
                // mode, so story triggers during setup do not block the test.
                automated = true; Controls.Bot = new BotInput();
                // A GUID file name gives each run its own prefs file, so progression written here
                // starts fresh and is kept apart from other runs.
                string fixture = System.IO.Path.Combine(OutDir(), "fixtures",
                    "enemy015_" + Guid.NewGuid().ToString("N") + ".json");
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(fixture));
                Prefs.UseFile(fixture); PrefsTestScope001.FreshProgression();
                Prefs.pendingStory = ""; Prefs.motionEffects = true;
                kinds = EnemyPackets015();
                var heroBanks = EnemyHeroBanks015();
                // Each flow step is followed by a few frames so its effects apply before the next
                // step reads game state.
                NewGame("seltavik"); yield return Frames(2);
                menus.PendingContinue(); yield return Frames(2);
                Prefs.gateway["capital_found"] = true; EnterHaven(true, "capital"); yield return Frames(4);
                // Disabling this MonoBehaviour stops Unity from calling its Update, while
                // coroutines already running keep going, so the test advances enemies itself.
                mode = GameMode.Pause; menus.Clear(); enabled = false;
                Check(InHaven && HavenSite == "capital", "Enemy015 private fixture uses the actual open refuge");
                // Two actual visually held identities remain ordinary: the
                // metadata lookup declines them and the true Foe keeps its
                // original idle bank and production 0.13 walking cadence.
                foreach (string kind in new[] { "bleed_gamer", "bleed_enforcer" })
                {
                    // Declared outside the try so the finally can destroy the probe even when a
                    // check throws.
                    EnemyMotionProbeFoe015 held = null;
                    try
                    {
                        held = EnemyCreate015(kind);
                        // A null probe skips the kind. It is then missing from
                        // enemyHeldOriginalBanks015, so the both-kinds check below fails.
                        if (held == null) continue;
                        else
                        {
                        var bank = SpriteLibrary.Get(kind);
                        // Resets with a .13 value and takes one small downward step, then checks
                        // that the bank is still the library bank, unowned and not walk-visible.
                        // It also checks that the body renderer is live and Cycle is within .001
                        // of 104.
                        held.ResetPose(EnemyOpenOrigin015(held), Vector2.down, .13f);
                        held.ResolveStep(Vector2.down * 2f, .02f);
                        bool unchanged = held.Bank == bank && !EnemyLocomotion015.IsOwned(held.Bank)
                            && !EnemyReview015<bool>(held, "EnemyWalkVisible015")
                            && held.Body.enabled && held.Body.sprite != null
                            && Mathf.Abs(held.Cycle - 104f) < .001f;
                        Check(unchanged, "Enemy015 real held Foe retains its original bank, walking renderer and stride: " + kind);
                        // Only held kinds that pass every condition are recorded, and the count
                        // check below requires both.
                        if (unchanged) enemyHeldOriginalBanks015.Add(kind);
                        }
                    }
                    catch (Exception exception) { Check(false, "Enemy015 held Foe " + kind + " exception: " + (exception.InnerException ?? exception)); }
                    finally { if (held) Destroy(held.gameObject); }
                    yield return null;
                }
                Check(enemyHeldOriginalBanks015.Count == 2,
                    "Enemy015 both visually held identities keep original production walking");
                foreach (var kind in kinds)
                {
                    EnemyMotionProbeFoe015 actor = null;
                    try
                    {
                        // Checks the contract between the library bank and the
                        // locomotion-decorated bank. The original-before comparison runs only when
                        // metadata can be read from the decorated bank.
                        var original = SpriteLibrary.Get(kind);
                        var decorated = EnemyLocomotion015.ForEnemy(kind, original);
                        EnemyBankContract015(kind, original, decorated);
                        EnemyLocomotion015.Metadata metadata;
                        if (EnemyLocomotion015.TryMetadata(decorated, out metadata))
                            EnemyOriginalBefore015(kind, original, metadata);
                        actor = EnemyCreate015(kind);
                        // Motion checks run only on actors whose bank is owned. Any other actor
                        // adds no images, so the per-kind totals below fail for that kind.
                        if (actor != null && EnemyLocomotion015.IsOwned(actor.Bank))
                        {
                            Vector2 origin = EnemyOpenOrigin015(actor);
                            EnemyDirectionalTravel015(actor, kind, origin);
                            EnemyActionTransitions015(actor, kind, origin);
                            EnemyBlockedTravel015(actor, kind, origin);
                            // The chill and reaction fixtures run for the first kind whose run
                            // leaves their counter above zero. Later kinds skip them, which is why
                            // the totals add reaction images only once per reaction.
                            if (enemyMotionChill015 == 0)
                                EnemyActualChill015(kind, origin);
                            if (enemyMotionReaction015 == 0)
                                EnemyActualReaction015(kind, origin);
                        }
                    }
                    catch (Exception exception) { Check(false, "Enemy015 " + kind + " exception: " + (exception.InnerException ?? exception)); }
                    finally { if (actor) Destroy(actor.gameObject); }
                    // One frame passes after the probe is destroyed, before the world chase
                    // creates its own actors for the same kind.
                    yield return null;
                    // Admitted kinds with an actual metadata/config/portrait world are
                    // additionally exercised as real scene actors against geometry.
                    if (EnemyWorldKind015(kind)) yield return EnemyWorldChase015(kind);
                }
                if (heroBanks != null) EnemyHeroBanksUnchanged015(heroBanks);
                // Expects 312 images per kind plus 8 per reaction fixture. For example, three
                // kinds with one reaction need 3 × 312 + 8 = 944.
                Check(enemyMotionImages015 == kinds.Count * 312 + enemyMotionReaction015 * 8 &&
                    enemyMotionBeforeImages015 == kinds.Count * 32 &&
                    enemyMotionPixels015 == kinds.Count * 64,
                    "Enemy015 all admitted enemies receive 32 original-bank comparison images, 256 owned walking subticks, 24 restored action images and 64 painted pose probes");
                Check(enemyMotionLegSources015 == kinds.Count * 128,
                    "Enemy015 both actual painted leg sources have 128 exact-phase mapping and GPU sole-alpha probes per admitted enemy");
                Check(enemyMotionSupportImages015 == kinds.Count * 256,
                    "Enemy015 all walking subticks render the actual composed stance leg independently while retaining full-hierarchy evidence");
                Check(enemyMotionContacts015 == kinds.Count * 240,
                    "Enemy015 all admitted enemies measure 240 continuous within-stance world contact intervals; missing metadata cannot pass");
                Check(enemyMotionChill015 > 0, "Enemy015 at least one admitted ordinary enemy runs genuine Foe.Tick chase/chill cadence checks");
                Check(enemyMotionReaction015 > 0, "Enemy015 at least one admitted ordinary enemy runs real TakeDamage plus Foe.Tick hitstop/knockback recovery checks");
                // Counts the admitted world kinds so each can be required to have produced exactly
                // 24 chase frames.
                int admittedMotionKinds = 0;
                foreach (string kind in kinds) if (EnemyWorldKind015(kind)) admittedMotionKinds++;
                Check(admittedMotionKinds > 0 &&
                    enemyMotionWorldKinds015.Count == admittedMotionKinds &&
                    enemyMotionWorldImages015 == admittedMotionKinds * 24,
                    "Enemy015 actually admitted kinds have actual 24-frame full-scene before/after chase captures");
            }
            finally
            {
                // The nested finally still resets hero, mode, prefs and bot input when ClearLevel
                // throws, and the scope is disposed after the values it guards are restored.
                try { mode = GameMode.Menu; Controls.Bot = null; ClearLevel(); }
                finally { hero = null; saveDirty = false; mode = GameMode.Menu; enabled = originalEnabled; Prefs.motionEffects = originalMotion; scope.Dispose(); Controls.Bot = originalBot; }
            }
            // Written after the cleanup. An exception escaping the try runs the finally and then
            // leaves, so neither the report nor Quit is reached.
            System.IO.File.WriteAllText(System.IO.Path.Combine(OutDir(), "enemy_motion015.json"),
                Json.Write(new Dictionary<string, object> {
                    { "status", failures == 0 ? "PASS" : "FAIL" }, { "failures", failures },
                    { "admitted_kinds", kinds }, { "held_original_banks", enemyHeldOriginalBanks015 },
                    { "banks", enemyMotionBanks015 }, { "samples", enemyMotionRows015 },
                    { "actual_body_images", enemyMotionImages015 },
                    { "painted_pose_probes", enemyMotionPixels015 },
                    { "painted_leg_source_probes", enemyMotionLegSources015 },
                    { "reused_painted_leg_source_probes", enemyMotionBorrowedLegSources015 },
                    { "actual_composed_support_images",
                        enemyMotionSupportImages015 },
                    { "visible_contact_policy",
                        "The unchanged 1.25-source-pixel painted-contact gate uses actual composed stance-only geometry, preventing the other moving boot from contaminating its alpha centroid. Every full-hierarchy PNG and whole-patch cumulative error remains reported; this does not approve seams, silhouette quality or shadow contact." },
                    { "painted_leg_source_policy",
                        "Selected whole-body pose remains unchanged. Each actual leg Sprite.rect and sole are checked against the admitted same-view anatomical-leg source phase; support_source_frames is checked independently. GPU paint hashes describe rendered crops, not raw PNG source-file hashes." },
                    { "before_original_bank_images", enemyMotionBeforeImages015 },
                    { "before_comparison_label", "BEFORE_ORIGINAL_BANK_SAME_COMPILED_BUILD" },
                    { "world_contact_intervals", enemyMotionContacts015 },
                    { "actual_chase_chill_fixtures", enemyMotionChill015 },
                    { "actual_damage_hitstop_knockback_fixtures", enemyMotionReaction015 },
                    { "actual_world_frames", enemyMotionWorldImages015 },
                    { "full_world_capture_kinds", enemyMotionWorldKinds015 },
                    { "full_world_capture_label", "AUTOMATIC_SCRIPTED_ACTUAL_FOE_TICK_CHASE; original-bank before and owned after in the same compiled build, not a manual clear. Routes and captures require actual GPU visibility through scenery, including the bottom boots." },
                    { "cast_shadow_limit", "Both source-UV body/shadow sole world points are checked through a separate bounded lower mesh. Full-scene shadow shape and silhouette quality still require actual visual review." },
                    { "hitstop_knockback_contact_policy", "Measured intentional frozen-silhouette slide follows actual swept knockback. It is distinct from planted locomotion and does not require artificial foot locking." },
                    { "method", "Forced in-engine Foe subclass: actual swept World.Move deltas, production TrackTravel/UpdateAnimation, all 64 complete body-pose alpha/hash probes, 128 exact selected leg-source crop/sole probes, and 256 four-subtick full body-hierarchy captures including the continuous child mesh at twice source-pixel resolution per admitted kind. Thirty-two before images use a separate probe with the original unmodified bank in this same compiled build, not an older binary. Planted world contacts are checked against visible sole-patch motion between authored frames. Twenty-four forced original attack/hurt/death captures, genuine Foe.Tick chase/chill and actual Carnage form transitions remain distinct. One genuine critical TakeDamage/Foe.Tick reaction adds eight hitstop/knockback images and checks frozen presentation, swept sliding, original hurt restoration and owned chase recovery." },
                    { "limits", "Diagnostic motion and pixel/contact checks need rendered sequence review. No manual encounter clear, physical mobile/controller, sustained performance, all NPC gait, or full animation-quality acceptance is inferred. Original attack/hurt/death presentation remains unchanged." } }));
            // The log line and exit code both come from the shared failures count, so any failed
            // Check makes the process exit with 1.
            Log(failures == 0 ? "ENEMY_MOTION015_PASS" : "ENEMY_MOTION015_FAIL failures=" + failures);
            log?.Close(); Application.Quit(failures != 0 ? 1 : 0);
        }

        public InventoryScreen Inventory { get { return inventory; } }
        public bool PointerOverUI { get; private set; }
        /// <summary>
        /// Combat input is accepted only after the input guard has run down to zero and while the
        /// mobile portrait block is off.
        /// </summary>
        public bool CombatReady { get { return inputGuard <= 0 && !MobilePortraitBlocked; } }
        public bool MobilePortraitBlocked { get { return Controls.MobileLandscapeBlocked; } }
        /// <summary>
        /// Only the exact string "mobile" turns mobile mode on; every other profile value turns it
        /// off.
        /// </summary>
        public void BrowserDeviceProfile(string profile)
        {
            Controls.SetBrowserMobile(profile == "mobile");
        }
        public void BrowserFullscreenState(string state)
        {
            Prefs.ReceiveBrowserFullscreen(state);
            // Null-conditional, so a fullscreen callback that arrives before the menus exist still
            // updates Prefs.
            menus?.RefreshBrowserFullscreenLabel();
        }
        public void BrowserOrientationState(string state)
        {
            Controls.SetBrowserOrientation(state, true);
            RefreshMobileOrientation();
        }
        /// <summary>
        /// Creates the gate on first use and shows or hides it on every call. Input clearing and UI
        /// module switching happen only when the blocked state changes, so repeated calls with the
        /// same state change nothing else.
        /// </summary>
        internal bool RefreshMobileOrientation()
        {
            bool blocked = MobilePortraitBlocked;
            if (orientationGate == null) orientationGate = MobileOrientationGate.Create();
            orientationGate.Show(blocked);
            if (blocked != orientationWasBlocked)
            {
                // Portrait is a modal input state. Clear active gameplay input
                // and require held input to be released.
                if (TouchHud.Instance != null) TouchHud.Instance.CancelOrientationGesture();
                if (hero != null)
                {
                    hero.ClearQueue(); hero.ClearPointerIntent();
                }
                StopRumble(); Controls.RequireOrientationRelease();
                // Keeps any larger guard already set, and guarantees at least 3 after each
                // orientation change.
                inputGuard = Mathf.Max(inputGuard, 3);
                if (blocked)
                {
                    // The module found here is remembered so the same instance can be re-enabled
                    // when the block ends.
                    orientationUiModule = EventSystem.current?
                        .GetComponent<InputSystemUIInputModule>();
                    // Coordination only: with the module disabled, pointer/touch
                    // events have no UI consumer. Do not disconnect mouse,
                    // keyboard, touch or Gamepad devices.
                    if (orientationUiModule != null)
                    {
                        // Stores the module's prior enabled state so unblocking restores it
                        // instead of forcing it on.
                        orientationUiWasEnabled = orientationUiModule.enabled;
                        orientationUiModule.enabled = false;
                    }
                }
                else if (orientationUiModule != null)
                {
                    orientationUiModule.enabled = orientationUiWasEnabled;
                    // The reference is dropped so a later block looks up the current module again.
                    orientationUiModule = null;
                }
                orientationWasBlocked = blocked;
            }
            return blocked;
        }
        void Awake() { InitializeGame(); }
        public void ShowMenu()
        {
            // Each guard may return before any state changes, in this order: browser commit,
            // endgame preview, pending forward, then legacy access.
            if (BrowserCommitBusy002) return;
            if (EndgamePreview.Active) { ExitEndgamePreview(); return; }
            if (ProtectPendingForward024()) return;
            if (ProtectLegacyAccess015()) return;
            StopRumble();
            FinishLookoutPractice(false);
            // The loadout is saved only when leaving gameplay-related modes with a live hero.
            if (hero != null && (mode == GameMode.Play || mode == GameMode.Pause ||
                                 mode == GameMode.Inventory || mode == GameMode.Skills))
                SaveLoadout(true);
            CloseInventory(); mode = GameMode.Menu; menus.ShowTitle();
            // While the legacy profile write is held, a recovery panel is shown over the title,
            // offering only the title or settings.
            if (Prefs.LegacyProfileWriteHeld003)
                menus.ShowPanel("LEGACY INFERNO / RECOVERY REVIEW",
                    "This shared profile contains an older Inferno character awaiting protected " +
                    "migration or recovery review. Existing Inferno access will be retained for " +
                    "valid owned characters, without checkpoint replay or inferred new clears. " +
                    "Its exact save and backup, builds and account records remain held until the atomic " +
                    "migration and recovery protection succeed. Missing or invalid active ownership requires recovery review.",
                    new List<(string, System.Action)> {
                        ("PROFILE UNCHANGED / BACK TO TITLE", () => menus.ShowTitle()),
                        ("SETTINGS / UNSAVED WHILE HELD", () => menus.ShowSettings(false)) },
                    null, 0, 200f);
        }

        /// <summary>
        /// Returns an empty string when no cutscene is playing.
        /// </summary>
        public string MusicScene { get { return cutscene == null ? "" : cutscene.SceneId; } }
        public void ShowStory(string id, System.Action after = null)
        {
            if (EndgamePreview.Active) { after?.Invoke(); return; }
            // Field scenes go to PlayFieldScene and skip the cinema bookkeeping, pending-story
            // save and mode change below.
            if (NarrativeCatalog.FieldScene(id))
            {
                PlayFieldScene(id); after?.Invoke(); return;
            }
            string seen = "cinema:" + id;
            // storyTrace gets an entry on every call, while the seen list gets each cinema id only
            // once.
            storyTrace.Add(seen); if (!NarrativeCatalog.Has("seen", seen)) NarrativeCatalog.List("seen").Add(seen);
            // Automated runs and empty scenes finish at once without
            // changing mode.
            if (automated || NarrativeCatalog.Scene(id, chosen).Count == 0)
            {
                Prefs.pendingStory = "";
                bool militaryNet = MilitaryNetSceneEnded2400(id);
                bool restored = FinishSamRestoration(id);
                if (restored || militaryNet) Prefs.Save(false);
                after?.Invoke(); return;
            }
            // Remembered so the completion callback can decide whether to return to play.
            GameMode previous = mode;
            mode = GameMode.Story; menus.Clear(); CloseInventory();
            {
                // Resume this narrative exactly at the line being read when execution stops.
                int resumeLine = Prefs.pendingStory == id ? Prefs.storyLine : 0;
                // The ending and other scenes may move the resume line according to the narrative
                // state, so it does not point past content that has changed.
                if (id == "ending") resumeLine = NarrativeCatalog.ResumeEndingContent(Prefs.narrative, chosen, Prefs.pendingStory, resumeLine);
                resumeLine = NarrativeCatalog.ResumeSceneContent(Prefs.narrative, id, Prefs.pendingStory, resumeLine);
                Prefs.pendingStory = id;
                Prefs.storyLine = resumeLine;
            }
            // Saving before the cutscene starts means a stop mid-scene resumes this id at the
            // stored line.
            Prefs.Save(false);
            cutscene = Cutscene.Play(this, menuCanvas.transform, id, Prefs.storyLine, () =>
            {
                // On completion the pending story is cleared and the line reset before the end
                // hooks run and the result is saved.
                cutscene = null;
                Prefs.pendingStory = "";
                Prefs.storyLine = 0;
                MilitaryNetSceneEnded2400(id);
                FinishSamRestoration(id);
                Prefs.Save(false);
                // A fresh 3-step input guard stops input still held from the cutscene from acting
                // in gameplay.
                inputGuard = 3;
                // An after callback takes priority. Otherwise play resumes when the story began
                // from Play or mode is still Story.
                if (after != null) after(); else if (previous == GameMode.Play || mode == GameMode.Story) EnterPlay();
            });
        }

        // ---- flow ----
        public void ContinueGame()
        {
            // Without a recorded run there is nothing to continue, so the call does nothing.
            if (!Prefs.hasRun) return;
            ContinueHeroCampaign(Prefs.chosenClass);
        }
        public void NewGame(string heroKind)
        {
            // The guards return before any prefs change. A refused commitment journal shows its
            // reason as a toast.
            if (LegacyCampaignEntryBlocked003(heroKind, true)) return;
            if (BrowserCampaignBlocked002()) return;
            if (BrowserCommitBusy002) return;
            string blocked;
            if (!CampaignCommitmentJournal001.CanContinue(heroKind, out blocked))
            {
                Toast(blocked); return;
            }
            // Inferno campaigns and those needing legacy review continue their existing state
            // instead of being reset.
            if (CampaignProgression.IsInferno(heroKind) || CampaignProgression.NeedsLegacyReview(heroKind))
            {
                ContinueHeroCampaign(heroKind); return;
            }
            // The shared profile may already record an Inferno clear. That
            // normal campaign begins empty; it does not chain into Inferno.
            CampaignProgression.ResetNormalRun(heroKind);
            // Clears run state for this hero: gateway flags, its stored loadout, completion,
            // seeds, claims, district mission, narrative and pending story.
            FarmingActive = false;
            Prefs.gateway = new Dictionary<string, object>();
            Prefs.loadouts.Remove(heroKind);
            Prefs.campaignComplete = false; Prefs.seeds.Clear(); Prefs.claimed.Clear();
            Prefs.districtMission = ""; NarrativeCatalog.NewRun();
            Prefs.pendingStory = ""; Prefs.storyLine = 0;
            StartRun(heroKind, 0, 0, false);
        }
        // Replays the current campaign from its opening encounter.
        public void ReplayCampaign()
        {
            if (LegacyCampaignEntryBlocked003(chosen, true)) return;
            if (BrowserCampaignBlocked002()) return;
            if (BrowserCommitBusy002) return;
            string blockedReason;
            if (!CampaignCommitmentJournal001.CanContinue(chosen, out blockedReason))
            {
                Toast(blockedReason);
                return;
            }
            // A restart is refused during a farming run, and legacy review opens the progression
            // screen instead.
            if (FarmingActive) { Toast("Leave the farming run before restarting a campaign."); return; }
            if (CampaignProgression.NeedsLegacyReview(chosen))
            {
                menus.ShowCampaignProgression();
                return;
            }
            // The current build must save successfully before anything is reset, otherwise the
            // replay stops with the checkpoint untouched.
            SaveLoadout(true);
            if (!Prefs.LastSaveSucceeded)
            {
                Toast("The current build could not be saved; the campaign was not restarted.");
                return;
            }
            // Snapshots prefs fields before the reset so a failed save can roll them all back.
            System.Collections.Generic.Dictionary<
                System.Reflection.FieldInfo, object> prefsSnapshot =
                CampaignProgression.CapturePrefs();
            // Inferno campaigns restart Inferno, while all others get a normal-run reset.
            if (CampaignProgression.IsInferno(chosen))
                CampaignProgression.RestartInferno(chosen);
            else CampaignProgression.ResetNormalRun(chosen);
            Prefs.Save(false);
            // When the reset cannot be saved, the snapshot is restored so in-memory prefs match
            // the unchanged saved checkpoint.
            if (!Prefs.LastSaveSucceeded)
            {
                CampaignProgression.RestorePrefs(prefsSnapshot);
                Toast("Replay could not be saved; your checkpoint is unchanged.");
                return;
            }
            // Starts only after the reset is saved, from the opening encounter.
            StartRun(chosen, 0, 0, true);
        }
    }
}
