/*
 * Drives the finale boss into specific hazards on demand, advances them by hand while the game
 * mode is held at Pause, and records their timing, geometry and sprite state into report
 * dictionaries next to screenshots. Finale022Temporal2411 runs a fixed list of moves through
 * Finale022TemporalRole2411. That method snapshots the hero, the boss, the HUD, the camera, the
 * random state and the live object sets, then calls private Foe methods through reflection and
 * ticks every new hazard up to four target ages. Its finally block destroys whatever it created
 * and puts every snapshot back. Finale022Geometry1496 fires one one-shot through
 * Finale022Cast1496, moves it to 90% of its warning, frames it for a shot, optionally records
 * deletion cover through Finale022CoverSnapshot1856, and then restores the camera.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace SeltaVik {
    public partial class Game : MonoBehaviour {
        /// <summary>
        /// Adds the row to rows before casting, so a cast that yields no hazard still leaves a row
        /// holding only "move" and ends the coroutine at the null check.
        /// </summary>
        IEnumerator Finale022Geometry1496(int move, List<object> rows) {
            var row = new Dictionary<string, object> { ["move"] = move };
            rows.Add(row);
            FinaleHazard h = null;
            float warning = 0f;
            // h is assigned only inside the lambda, so it stays null if the cast step does not
            // complete or returns no hazard.
            CoreGuarded(() => { h = Finale022Cast1496(move, out warning); }, "1496 one-shot " + move + " cast");
            if (h == null) yield break;
            row["shape"] = h.shape;
            row["warning"] = warning;
            // The camera's position and size are kept here and written back after the shot, before
            // the geometry is measured.
            float cameraSize = cam.orthographicSize;
            Vector3 cameraAt = cam.transform.position;
            // Ticks with mode set to Play and then drops to Pause only if mode is still Play, so a
            // mode change made during the tick is kept. Advancing by 0.9 of the warning leaves the
            // hazard inside its warning window: a warning of 2 gives a tick of 1.8.
            CoreGuarded(() => {
                mode = GameMode.Play;
                h.Tick(warning * 0.9f);
                if (mode == GameMode.Play) mode = GameMode.Pause;
            }, "1496 one-shot " + move + " charge");
            float radius = Field1496<float>(h, typeof(FinaleHazard), "radius");
            cam.transform.position = new Vector3(h.transform.position.x, h.transform.position.y, -100f);
            // Frames the hazard with 8% margin, clamped to the range 300 to 2400. A radius of 1000
            // gives 1080, a radius of 100 gives 300, and a radius of 3000 gives 2400.
            cam.orthographicSize = Mathf.Clamp(radius * 1.08f, 300f, 2400f);
            // Deletion hazards are snapshotted both before and after the shot, so the row shows
            // whether cover state changed across the frames that Shot yields.
            if (h.shape == "deletion")
                CoreGuarded(() => { row["cover_diag_before_shot1856"] = Finale022CoverSnapshot1856(h); }, "1856 deletion cover snapshot before shot");
            yield return Shot("finale022_1496_warning_" + h.shape, true, false);
            if (h.shape == "deletion")
                CoreGuarded(() => { row["cover_diag_after_shot1856"] = Finale022CoverSnapshot1856(h); }, "1856 deletion cover snapshot after shot");
            cam.orthographicSize = cameraSize;
            cam.transform.position = cameraAt;
            CoreGuarded(() => { Finale022Measure1496(h, row); }, "1496 one-shot " + move + " geometry");
            // Clears the boss's threats and waits one frame, so the next one-shot starts without
            // this hazard still live.
            ClearHostileThreats(boss);
            yield return Frames(1);
        }

        /// <summary>
        /// Builds the named temporal report. It attaches an empty rows list first, so the key
        /// exists even when the owner guard exits early, and then runs each move role in sequence.
        /// </summary>
        IEnumerator Finale022Temporal2411(Dictionary<string, object> report) {
            var rows = new List<object>();
            report["named_temporal2411"] = rows;
            report["named_temporal_scope2411"] = "Paused production-method diagnostic, manual production Hazard.Tick; secondary world clocks paused; PNGs require manual pixel review, not ordinary AI/combat proof";
            Check(boss != null && boss.IsFinale && !boss.dead && boss.finaleNext < 0 && world.RealmActive022, "2411 named finale diagnostics have the actual live realm owner");
            // With no live, non-dead realm owner, the coroutine stops and the rows list stays
            // empty.
            if (boss == null || boss.dead || boss.finaleNext >= 0 || !world.RealmActive022) yield break;
            // Nine moves in this order, where -1 selects the dormant portal path. Each role adds
            // its row before anything can stop it, so the count of 9 is reached whenever every
            // call gets past its row insertion.
            foreach (int move in new int[] { 0, 1, 5, 4, 6, -1, 2, 7, 8 })
                yield return Finale022TemporalRole2411(move, rows);
            Check(rows.Count == 9, "2411 all beam/ring/scythe/star/fracture/dormant-portal/Purge/Lock/Deletion diagnostics reached");
        }

        /// <summary>
        /// Runs one forced boss move as a sampled timeline. All state it may disturb is captured
        /// first, and the try/finally restores it on normal completion, on each early yield break,
        /// and when an exception is thrown inside the try.
        /// </summary>
        IEnumerator Finale022TemporalRole2411(int move, List<object> rows) {
            Foe owner = boss;
            // Negative moves map to "portal", and any non-negative move not listed here falls
            // through to "deletion". The role string must equal the hazard's shape for the primary
            // hazard to be found.
            string role = move == 0 ? "beam" : move == 1 ? "ring" : move == 5 ? "scythe" : move == 4 ? "star" : move == 6 ? "fracture" : move < 0 ? "portal" : move == 2 ? "purge" : move == 7 ? "lock" : "deletion";
            // portal_has_current_AI_caller holds false only for the portal role and null for every
            // other role.
            var row = new Dictionary<string, object> {
                ["role"] = role,
                ["forced_move_index"] = move,
                ["diagnostic_not_ordinary_AI"] = true,
                ["current_AI_reachable_role"] = move >= 0,
                ["dormant_factory_only"] = move < 0,
                ["portal_has_current_AI_caller"] = role == "portal" ? (object)false : null
            };
            rows.Add(row);
            // Everything captured from here to the try is written back in the finally block.
            GameMode savedMode = mode;
            Random.State savedRandom = Random.state;
            Vector3 cameraAt = cam.transform.position;
            float cameraSize = cam.orthographicSize;
            float savedTrauma = trauma;
            Vector2 heroAt = hero.Position;
            bool heroGod = hero.godMode;
            float heroHp = hero.hp;
            float heroInvincible = hero.invincible;
            Vector2 heroKnock = hero.knock;
            Vector2 heroRecoil = hero.recoil;
            Vector2 heroVelocity = hero.velocity;
            Vector2 target = owner.targetPoint;
            Vector2 ownerVelocity = owner.velocity;
            int portals = FinaleHazard.PendingPortals;
            int sparkLive = Spark.live;
            float coverAlert = FinaleHazard.CoverAlertUntil022;
            // Snapshots of the live collections. After the run, any member that is not in these
            // sets is treated as created by the diagnostic and destroyed.
            var priorHazards = new HashSet<FinaleHazard>(hazards);
            var priorFoes = new HashSet<Foe>(foes);
            var priorSparks = new HashSet<Spark>(sparks);
            var priorZones = new HashSet<DamageZone>(zones);
            var priorShots = new HashSet<Projectile>(projectiles);
            var savedOwner = new Dictionary<FieldInfo, object>();
            // Private Foe fields are looked up by name. A missing field throws here, before the
            // try, so nothing has been changed yet when it fails.
            foreach (string fieldName in new string[] { "attackKind", "timer", "finaleRest", "finaleRoar", "purgeCount022", "summonCount" }) {
                FieldInfo field = typeof(Foe).GetField(fieldName, BindingFlags.Instance | BindingFlags.NonPublic);
                if (field == null) throw new System.InvalidOperationException("2411 owner restoration field missing: " + fieldName);
                savedOwner.Add(field, field.GetValue(owner));
            }
            var savedHud = new Dictionary<FieldInfo, object>();
            // Same lookup for private Hud fields; these values are written back onto the HUD
            // afterwards.
            foreach (string fieldName in new string[] { "toastTime", "controllerDisconnectToast", "recoveredLevelToast", "recoveredLevelToastLevel", "recoveredToastActive", "progressionNoticeHero", "progressionNoticeProfile", "progressionNoticeAccount", "progressionNoticeLoadouts", "progressionNoticeOwnerSet", "finaleWarningText", "finaleWarningTime", "finaleNoticeText", "finaleNoticeTime", "finaleCommsHero", "finaleCommsStage", "finaleCommsProfile", "finaleCommsWorld", "finaleCommsAccount", "finaleCommsLoadouts" }) {
                FieldInfo field = typeof(Hud).GetField(fieldName, BindingFlags.Instance | BindingFlags.NonPublic);
                if (field == null) throw new System.InvalidOperationException("2411 HUD restoration field missing: " + fieldName);
                savedHud.Add(field, field.GetValue(hud));
            }
            // The notice queue is copied to an array so it can be cleared and refilled in its
            // original order.
            Queue<string> notices = Field1496<Queue<string>>(hud, typeof(Hud), "finaleNotices");
            string[] savedNotices = notices.ToArray();
            Text toastLabel = Field1496<Text>(hud, typeof(Hud), "toastText");
            string toastText = toastLabel.text;
            Text noticeLabel = Field1496<Text>(hud, typeof(Hud), "finaleNoticeLabel");
            string noticeText = noticeLabel.text;
            Text warningLabel = Field1496<Text>(hud, typeof(Hud), "finaleWarningLabel");
            string warningText = warningLabel.text;
            try {
                // mode stays Pause except during the manual ticks below. God mode keeps the hero
                // alive, and the owner aims at the hero's current position.
                mode = GameMode.Pause;
                hero.godMode = true;
                owner.targetPoint = hero.Position;
                // The portal path calls SummonWave with a fixed delay of 1. Every other move
                // forces attackKind and calls FinaleAttack, while tier and phase keep their live
                // values.
                if (move < 0) {
                    row["entry"] = "Foe.SummonWave(float) dormant production method";
                    row["fixture_supplied_delay"] = 1f;
                    typeof(Foe).GetMethod("SummonWave", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(owner, new object[] { 1f });
                } else {
                    row["entry"] = "Foe.FinaleAttack production release method; forced existing attackKind, actual live tier/phase retained";
                    typeof(Foe).GetField("attackKind", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(owner, move);
                    typeof(Foe).GetMethod("FinaleAttack", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(owner, null);
                }
                // created holds every hazard that was not present before the call. primary is the
                // first of these whose shape equals the role name.
                var created = new List<FinaleHazard>();
                FinaleHazard primary = null;
                foreach (FinaleHazard hazard in hazards) {
                    if (hazard != null && !priorHazards.Contains(hazard)) {
                        created.Add(hazard);
                        if (hazard.shape == role && primary == null) primary = hazard;
                    }
                }
                Check(primary != null, "2411 " + role + " actual production method creates its named hazard");
                // A yield break inside the try still runs the finally block, so the spawned
                // objects are cleaned up.
                if (primary == null) yield break;
                float warning = Field1496<float>(primary, typeof(FinaleHazard), "warning");
                float lifetime = Field1496<float>(primary, typeof(FinaleHazard), "lifetime");
                float radius = Field1496<float>(primary, typeof(FinaleHazard), "radius");
                bool oneShot = primary.IsOneShot022;
                Check(warning > 0f && lifetime > 0f && !float.IsNaN(warning) && !float.IsInfinity(warning) && !float.IsNaN(lifetime) && !float.IsInfinity(lifetime), "2411 " + role + " has finite positive actual owner timing");
                // NaN fails the comparison warning > 0f, so !(warning > 0f) also catches NaN.
                // Non-positive, NaN and infinite timing all end the run after the failed Check.
                if (!(warning > 0f) || !(lifetime > 0f) || float.IsInfinity(warning) || float.IsInfinity(lifetime)) yield break;
                row["actual_warning"] = warning;
                row["actual_lifetime"] = lifetime;
                row["owner_tier"] = owner.finaleTier;
                row["owner_fusion_phase"] = Field1496<int>(owner, typeof(Foe), "fusionPhase");
                row["created_named_hazards"] = created.Count;
                // Expected texture per role: star and fracture share the ground crystal. Ring,
                // purge, lock and deletion all fall through to the arcane impact texture.
                string resource = role == "beam" ? "vfx/finale1553_beam" : role == "scythe" ? "vfx/finale1531_scythe" : role == "star" || role == "fracture" ? "vfx/finale1571_ground_crystal" : role == "portal" ? "vfx/finale1562_portal" : "vfx/impact1330_arcane";
                Texture2D expectedTexture = Resources.Load<Texture2D>(resource);
                Check(expectedTexture != null, "2411 " + role + " current authored resource exists: " + resource);
                row["expected_body_resource"] = resource;
                var bodies = new List<SpriteRenderer>();
                // The renderers treated as bodies depend on the hazard: one-shots use their body
                // array, rings use the ring array, and any other hazard uses its single fx
                // renderer.
                if (oneShot) {
                    SpriteRenderer[] oneShotBodies = Field1496<SpriteRenderer[]>(primary, typeof(FinaleHazard), "oneShotBodies1568");
                    if (oneShotBodies != null) bodies.AddRange(oneShotBodies);
                } else if (role == "ring") {
                    SpriteRenderer[] ringBodies = Field1496<SpriteRenderer[]>(primary, typeof(FinaleHazard), "ringBodies1562");
                    if (ringBodies != null) bodies.AddRange(ringBodies);
                } else {
                    bodies.Add(Field1496<SpriteRenderer>(primary, typeof(FinaleHazard), "fx"));
                }
                // Target ages. For a warning of 2 and a lifetime of 4, other roles sample at 1.8,
                // 2.2, 4.0 and 5.8. The portal samples at 0.24, 1.0, 1.8 and 2.02, since its last
                // target adds min(0.02, 0.4).
                float[] targets = role == "portal"
                    ? new float[] { warning * 0.12f, warning * 0.5f, warning * 0.9f, warning + Mathf.Min(0.02f, lifetime * 0.1f) }
                    : new float[] { warning * 0.9f, warning + lifetime * 0.05f, warning + lifetime * 0.5f, warning + lifetime * 0.95f };
                string[] labels = role == "portal"
                    ? new string[] { "warning_early", "warning_mid", "warning_tail", "release_end" }
                    : new string[] { "warning_tail", "release", "active_mid", "active_tail" };
                var samples = new List<object>();
                row["samples"] = samples;
                // Distinct sprite objects seen while visible. The final Check needs at least two,
                // showing that the frames changed.
                var seenFrames = new HashSet<Sprite>();
                // All created hazards are ticked together, not only the primary, so hazards
                // spawned alongside it also advance.
                var active = new List<FinaleHazard>(created);
                float elapsed = 0f;
                cam.transform.position = new Vector3(primary.transform.position.x, primary.transform.position.y, -100f);
                cam.orthographicSize = Mathf.Clamp(radius * 1.1f, 180f, 2400f);
                for (int phase = 0; phase < targets.Length; phase++) {
                    while (elapsed < targets[phase]) {
                        // Advances in steps of 1/120 s and shortens the last step to land exactly
                        // on the target: at an elapsed time of 1.795 with a target of 1.8, the
                        // step is 0.005. The break stops the loop if float rounding leaves a step
                        // of zero or less.
                        float step = Mathf.Min(0.008333334f, targets[phase] - elapsed);
                        if (step <= 0f) break;
                        mode = GameMode.Play;
                        try {
                            // Iterates backwards so RemoveAt does not skip entries. A hazard that
                            // is destroyed or whose Tick returns false leaves both active and the
                            // game's hazards list.
                            for (int index = active.Count - 1; index >= 0; index--) {
                                if (active[index] == null || !active[index].Tick(step)) {
                                    hazards.Remove(active[index]);
                                    active.RemoveAt(index);
                                }
                            }
                        } finally {
                            // The finally block puts mode back to Pause even if a Tick throws.
                            mode = GameMode.Pause;
                        }
                        elapsed += step;
                    }
                    // Reads the hazard's own age. If primary has been destroyed, Unity's null
                    // comparison makes this fall back to the summed step time.
                    float actualAge = primary != null ? Field1496<float>(primary, typeof(FinaleHazard), "age") : elapsed;
                    bool portalEnd = role == "portal" && phase == 3;
                    // Only at the portal's final sample, one frame is yielded before the bodies
                    // are read.
                    if (portalEnd) yield return Frames(1);
                    var layers = new List<object>();
                    int visibleCount = 0;
                    foreach (SpriteRenderer body in bodies) {
                        if (body == null) continue;
                        // A body counts as visible only when it is enabled, active in the
                        // hierarchy, has a sprite, and has alpha above zero.
                        bool visible = body.enabled && body.gameObject.activeInHierarchy && body.sprite != null && body.color.a > 0f;
                        if (visible) {
                            visibleCount++;
                            seenFrames.Add(body.sprite);
                        }
                        Rect rect = body.sprite != null ? body.sprite.rect : Rect.zero;
                        Color color = body.color;
                        Bounds bounds = body.bounds;
                        Material material = body.sharedMaterial;
                        layers.Add(new Dictionary<string, object> {
                            ["name"] = body.name,
                            ["visible"] = visible,
                            ["expected_texture"] = body.sprite != null && body.sprite.texture == expectedTexture,
                            ["texture"] = body.sprite != null && body.sprite.texture != null ? body.sprite.texture.name : "none",
                            ["rect"] = new List<object> { rect.x, rect.y, rect.width, rect.height },
                            ["color"] = new List<object> { color.r, color.g, color.b, color.a },
                            ["bounds"] = new List<object> { bounds.min.x, bounds.min.y, bounds.max.x, bounds.max.y },
                            ["shader"] = material != null && material.shader != null ? material.shader.name : "none"
                        });
                        // Each visible body must use the expected texture and have a nonzero width
                        // and height.
                        if (visible)
                            Check(body.sprite.texture == expectedTexture && bounds.size.x > 0f && bounds.size.y > 0f, "2411 " + role + " " + labels[phase] + " actual visible authored body has nonzero bounds");
                    }
                    // Bodies must be hidden at the portal's end, and during the warning window for
                    // one-shots and rings. A ring at age 1.8 with a warning of 2 must show no
                    // body, and at 2.2 it must show at least one.
                    bool hidden = portalEnd || (actualAge < warning && (oneShot || role == "ring"));
                    Check(hidden ? visibleCount == 0 : visibleCount > 0, "2411 " + role + " " + labels[phase] + " body visibility matches its production phase");
                    string shotName = "finale022_1496_temporal2411_" + role + "_" + labels[phase];
                    samples.Add(new Dictionary<string, object> {
                        ["phase"] = labels[phase],
                        ["requested_age"] = targets[phase],
                        ["actual_age"] = actualAge,
                        ["hazard_live"] = active.Contains(primary),
                        ["visible_bodies"] = visibleCount,
                        ["body_layers"] = layers,
                        ["file"] = shotName + ".png",
                        ["format"] = "original Shot PNG",
                        ["manual_source_tick_not_live_AI"] = true
                    });
                    yield return Shot(shotName, true, false);
                    // At the portal's end, the primary hazard must have left active and the foe
                    // count must have grown past the snapshot.
                    if (portalEnd)
                        Check(!active.Contains(primary) && foes.Count > priorFoes.Count, "2411 dormant portal ends through production SpawnMutation, not a fabricated post-release portal frame");
                }
                row["distinct_visible_sprite_objects"] = seenFrames.Count;
                Check(seenFrames.Count >= 2 && samples.Count == 4, "2411 " + role + " observes actual authored frame changes across four owner-timed phases");
            } finally {
                // Iterates over copies because the loops remove from the live lists. Each object
                // is deactivated before Destroy because Unity defers Destroy to the end of the
                // frame, and deactivating hides it at once.
                foreach (FinaleHazard hazard in new List<FinaleHazard>(hazards)) {
                    if (hazard != null && !priorHazards.Contains(hazard)) {
                        hazard.gameObject.SetActive(false);
                        Destroy(hazard.gameObject);
                        hazards.Remove(hazard);
                    }
                }
                foreach (Foe foe in new List<Foe>(foes)) {
                    if (foe != null && !priorFoes.Contains(foe)) {
                        foe.gameObject.SetActive(false);
                        Destroy(foe.gameObject);
                        foes.Remove(foe);
                    }
                }
                foreach (Spark spark in new List<Spark>(sparks)) {
                    if (spark != null && !priorSparks.Contains(spark)) {
                        spark.gameObject.SetActive(false);
                        Destroy(spark.gameObject);
                        sparks.Remove(spark);
                    }
                }
                foreach (DamageZone zone in new List<DamageZone>(zones)) {
                    if (zone != null && !priorZones.Contains(zone)) {
                        zone.gameObject.SetActive(false);
                        Destroy(zone.gameObject);
                        zones.Remove(zone);
                    }
                }
                // Projectiles are retired through Retire instead of being deactivated, then
                // destroyed and removed.
                foreach (Projectile shot in new List<Projectile>(projectiles)) {
                    if (shot != null && !priorShots.Contains(shot)) {
                        shot.Retire();
                        Destroy(shot.gameObject);
                        projectiles.Remove(shot);
                    }
                }
                // Static counters and the cover alert time are set back, since the spawned hazards
                // and sparks may have changed them.
                Spark.live = sparkLive;
                FinaleHazard.PendingPortals = portals;
                FinaleHazard.CoverAlertUntil022 = coverAlert;
                // Writes back every saved private Foe field, which includes the attackKind forced
                // above.
                foreach (KeyValuePair<FieldInfo, object> saved in savedOwner) saved.Key.SetValue(owner, saved.Value);
                owner.targetPoint = target;
                owner.velocity = ownerVelocity;
                foreach (KeyValuePair<FieldInfo, object> saved in savedHud) saved.Key.SetValue(hud, saved.Value);
                notices.Clear();
                foreach (string notice in savedNotices) notices.Enqueue(notice);
                toastLabel.text = toastText;
                noticeLabel.text = noticeText;
                warningLabel.text = warningText;
                hero.Position = heroAt;
                hero.godMode = heroGod;
                hero.hp = heroHp;
                hero.invincible = heroInvincible;
                hero.knock = heroKnock;
                hero.recoil = heroRecoil;
                hero.velocity = heroVelocity;
                enemyFrame = -1;
                cam.transform.position = cameraAt;
                cam.orthographicSize = cameraSize;
                trauma = savedTrauma;
                // Restoring Random.state means random draws made during the diagnostic do not
                // shift the sequences the game sees later.
                Random.state = savedRandom;
                mode = savedMode;
            }
            // Waits one frame after the restoration before the next role starts.
            yield return Frames(1);
        }

        /// <summary>
        /// Builds a diagnostic dictionary of a hazard's cover state from its private fields. Counts
        /// read -1 when a list is null, and per-target rows include screen-space corners taken from
        /// the current camera.
        /// </summary>
        Dictionary<string, object> Finale022CoverSnapshot1856(FinaleHazard h) {
            System.Type type = typeof(FinaleHazard);
            List<Vector2> cover = Field1496<List<Vector2>>(h, type, "cover022");
            List<SpriteRenderer> targets = Field1496<List<SpriteRenderer>>(h, type, "coverTargets1824");
            List<SpriteRenderer> art = Field1496<List<SpriteRenderer>>(h, type, "oneShotArt022");
            Foe owner = Field1496<Foe>(h, type, "owner");
            Foe targetOwner = Field1496<Foe>(h, type, "coverTargetOwner1824");
            World targetWorld = Field1496<World>(h, type, "coverTargetWorld1824");
            int nonNull = 0;
            int enabledActive = 0;
            int oldShadows = 0;
            var targetRows = new List<object>();
            if (targets != null) {
                for (int index = 0; index < targets.Count; index++) {
                    SpriteRenderer target = targets[index];
                    // Null slots are skipped, so target_slots can exceed targets_non_null.
                    if (target == null) continue;
                    nonNull++;
                    bool activeInHierarchy = target.gameObject.activeInHierarchy;
                    if (target.enabled & activeInHierarchy) enabledActive++;
                    Bounds bounds = target.bounds;
                    var corners = new List<object>();
                    // Projects the four bounds corners at the bounds' centre depth into screen
                    // pixels, in the order min-min, min-max, max-max, max-min.
                    foreach (Vector3 corner in new Vector3[] {
                        new Vector3(bounds.min.x, bounds.min.y, bounds.center.z),
                        new Vector3(bounds.min.x, bounds.max.y, bounds.center.z),
                        new Vector3(bounds.max.x, bounds.max.y, bounds.center.z),
                        new Vector3(bounds.max.x, bounds.min.y, bounds.center.z) }) {
                        Vector3 screen = cam.WorldToScreenPoint(corner);
                        corners.Add(new List<object> { screen.x, screen.y });
                    }
                    Color color = target.color;
                    Vector3 scale = target.transform.lossyScale;
                    Rect rect = target.sprite != null ? target.sprite.rect : new Rect(0f, 0f, 0f, 0f);
                    Material material = target.sharedMaterial;
                    targetRows.Add(new Dictionary<string, object> {
                        ["index"] = index,
                        ["enabled"] = target.enabled,
                        ["active_in_hierarchy"] = activeInHierarchy,
                        ["layer"] = target.gameObject.layer,
                        ["sorting_order"] = target.sortingOrder,
                        ["shader"] = material != null && material.shader != null ? material.shader.name : "none",
                        ["color"] = new List<object> { color.r, color.g, color.b, color.a },
                        ["sprite_rect"] = new List<object> { rect.x, rect.y, rect.width, rect.height },
                        ["lossy_scale"] = new List<object> { scale.x, scale.y },
                        ["world_bounds_min"] = new List<object> { bounds.min.x, bounds.min.y },
                        ["world_bounds_max"] = new List<object> { bounds.max.x, bounds.max.y },
                        ["screen_corners"] = corners
                    });
                }
            }
            if (art != null) {
                // Starts at index 1, so art[0] is not counted. Every later entry that is enabled
                // and active counts toward old_cover_shadows_enabled.
                for (int index = 1; index < art.Count; index++) {
                    if (art[index] != null && art[index].enabled && art[index].gameObject.activeInHierarchy) oldShadows++;
                }
            }
            Vector3 cameraAt = cam.transform.position;
            // When there is no owner, every owner flag reads false and owner_finale_next reads
            // UnknownSlot.
            return new Dictionary<string, object> {
                ["stage"] = stage,
                ["mode"] = mode.ToString(),
                ["bot_present"] = bot != null,
                ["age"] = Field1496<float>(h, type, "age"),
                ["warning"] = Field1496<float>(h, type, "warning"),
                ["lethal"] = Field1496<bool>(h, type, "lethal022"),
                ["cover_count"] = cover != null ? cover.Count : -1,
                ["target_slots"] = targets != null ? targets.Count : -1,
                ["targets_non_null"] = nonNull,
                ["targets_enabled_active"] = enabledActive,
                ["old_cover_shadows_enabled"] = oldShadows,
                ["owner_present"] = owner != null,
                ["owner_is_target_owner"] = owner != null && owner == targetOwner,
                ["owner_dead"] = owner != null && owner.dead,
                ["owner_finale_next"] = owner != null ? owner.finaleNext : UnknownSlot,
                ["owner_game_is_this"] = owner != null && owner.game == this,
                ["owner_world_is_target_world"] = owner != null && owner.game != null && owner.game.world != null && owner.game.world == targetWorld,
                ["target_world_realm_active"] = targetWorld != null && targetWorld.RealmActive022,
                ["hero_present"] = hero != null,
                ["hero_dead"] = hero != null && hero.dead,
                ["camera"] = new List<object> { cameraAt.x, cameraAt.y, cam.orthographicSize, cam.pixelWidth, cam.pixelHeight },
                ["targets"] = targetRows
            };
        }

        /// <summary>
        /// Fires one fusion one-shot directly. It clears the boss's threats, reads the move's
        /// warning from the finale narrative data (defaulting to 1), and calls the matching private
        /// Foe method. An index beyond the fusion_attacks list throws at the lookup.
        /// </summary>
        FinaleHazard Finale022Cast1496(int move, out float warning) {
            ClearHostileThreats(boss);
            List<object> attacks = J.Arr(J.Obj(Json.LoadAny("narrative/finale")), "fusion_attacks");
            warning = J.F(J.Obj(attacks[move]), "warning", 1f);
            Check(Foe.IsOneShotMove022(move), "1496 fusion move " + move + " is an Incarnate one-shot");
            int before = hazards.Count;
            // Move 2 calls the sector purge, move 7 calls the execution lock, and any other move
            // calls the total deletion. The purge and the deletion are both centred on the boss.
            if (move == 2)
                typeof(Foe).GetMethod("SectorPurge022", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(boss, new object[] { boss.Position, warning });
            else if (move == 7)
                typeof(Foe).GetMethod("ExecutionLock022", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(boss, new object[] { warning });
            else
                typeof(Foe).GetMethod("TotalDeletion022", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(boss, new object[] { boss.Position, warning });
            // Takes the last entry only if the hazard count grew, which relies on the new hazard
            // being appended to the end of hazards.
            FinaleHazard created = hazards.Count > before ? hazards[hazards.Count - 1] : null;
            Check(created != null && created.IsOneShot022 && created.OneShotPending022, "1496 fusion move " + move + " registers one pending lethal hazard");
            return created;
        }
    }
}
