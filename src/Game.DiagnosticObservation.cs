/*
 * Builds the diagnostic capture for scripted animation scenarios. DiagSetup resets preferences and
 * starts a seeded new game, waits for the capital hub, places the hero on open floor and spawns
 * scenario foes. It also records sprite-set catalogues into diagResolvedSets. It must run first,
 * because it assigns diagBot, Controls.Bot, diagHero, diagScenario and diagOrigin, which the other
 * methods read. After that, DiagInput rewrites the bot's move, attack and aim each frame from the
 * scenario name and elapsed time. DiagObservation then packs the hero, companion, foes,
 * projectiles, camera and optional scenario states into one dictionary per frame.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Rendering;
using System.Linq;
using System.Runtime.CompilerServices;
using Object = UnityEngine.Object;

namespace SeltaVik {
    public partial class Game : MonoBehaviour {
        /// <summary>
        /// Returns null for a null actor, so a missing hero or companion shows as a null entry.
        /// Fields are read by name through DiagField, and type patterns leave hero-only keys null
        /// for foes and foe-only keys null for heroes.
        /// </summary>
        Dictionary<string, object> DiagActor(Actor actor) {
            // The body sprite renderer and the pending object are fetched once and reused by the
            // sprite, frame and pending_active entries below.
            if (actor == null) return null; SpriteRenderer sr = DiagField(actor, "body") as SpriteRenderer; object pending = DiagField(actor, "pending");
            Dictionary<string, object> row = new Dictionary<string, object>(); row["instance"] = actor.GetEntityId().ToString(); row["kind"] = actor.kind; row["position"] = DiagVector(actor.Position);
            row["facing"] = DiagVector(actor.facing); row["attack_facing"] = DiagVector(actor.attackFacing); row["velocity"] = DiagVector(actor.velocity); row["hp"] = actor.hp; row["dead"] = actor.dead;
            row["actual_stride_length_world"] = DiagField(actor,"strideLength"); row["stride_phase"] = DiagField(actor,"stridePhase"); row["travel_velocity"] = DiagField(actor,"travelVelocity") is Vector2 travel ? DiagVector(travel) : null;
            row["cast_origin"] = DiagVector(actor.CastOrigin); row["anim_debug"] = actor.AnimDebug; row["attack_remaining"] = actor.attackAnim; row["attack_length"] = actor.attackLength; row["release_fraction"] = actor.releaseFraction; row["visual_ground_world"] = DiagFinite(actor.VisualFootHeight); row["walking_pose"] = actor.WalkingPose; row["stagger"] = actor.stagger; row["impact_pause"] = actor.impactPause;
            row["darius004_presentation"] = AnimationDariusPreview004.Snapshot(actor);
            row["standing003_visible_frame"] = sr != null && AnimationStandingPreview003.TryTip(sr.sprite, out _);
            row["standing003_release_frame"] = AnimationStandingPreview003.ReleasedThisFrame(actor);
            // Direction and pose come from two separate TryFrame calls on the same sprite, each
            // null when the renderer is missing or the sprite is not a recognised frame.
            row["standing003_observed_direction"] = sr != null && AnimationStandingPreview003.TryFrame(sr.sprite, out string observedDirectionForFrame, out _) ? observedDirectionForFrame : null;
            row["standing003_observed_pose"] = sr != null && AnimationStandingPreview003.TryFrame(sr.sprite, out _, out int observedPoseForFrame) ? observedPoseForFrame : (object)null;
            // The release-sample keys report only when this actor is diagReleaseActor and the
            // sample was stored during this same engine frame (Time.frameCount). Otherwise they
            // are false or null, so a sample from an earlier frame never leaks into a later row.
            row["actual_release_sample_this_frame"] = actor == diagReleaseActor && diagReleaseEngineFrame == Time.frameCount;
            row["actual_release_sample_slot"] = actor==diagReleaseActor&&diagReleaseEngineFrame==Time.frameCount?diagReleaseSlot:null;
            row["actual_release_sample_candidate"] = actor==diagReleaseActor&&diagReleaseEngineFrame==Time.frameCount&&AnimationStandingPreview003.IsFrame(diagReleaseSprite); row["actual_release_sample_sprite"] = actor==diagReleaseActor&&diagReleaseEngineFrame==Time.frameCount?DiagSprite(diagReleaseSprite):null; row["actual_release_sample_local_socket"] = actor==diagReleaseActor&&diagReleaseEngineFrame==Time.frameCount?DiagVector(diagReleaseLocalSocket):null;
            // Cast origin relative to the actor's root; for example, CastOrigin (105,40) with
            // Position (100,30) gives (5,10).
            row["rendered_local_socket"] = DiagVector(actor.CastOrigin - actor.Position);
            row["sprite"] = sr != null ? DiagSprite(sr.sprite) : null; row["legs_sprite"] = DiagSprite(DiagField(actor, "legsSprite") as Sprite);
            row["blend_sprite"] = DiagSprite(DiagField(actor,"blendSprite") as Sprite); row["blend_alpha"] = DiagField(actor,"blendAlpha"); row["pending_active"] = DiagField(pending, "active");
            row["release_wait"] = DiagField(actor, "releaseWait"); row["committed"] = DiagField(actor, "committed"); row["rapid_left"] = DiagField(actor, "rapidLeft");
            row["rapid_phase_elapsed"] = DiagField(actor, "rapidPoseElapsed"); row["rapid_interval"] = DiagField(actor, "rapidInterval");
            row["whirlwind_channeling"] = actor is Hero hw ? hw.WhirlwindChanneling : null; row["whirlwind_age"] = DiagField(actor, "whirlwindAge"); row["whirlwind_step_clock"] = DiagField(actor, "whirlwindClock");
            // The row holds the result of cooldowns.Clone() rather than the hero's live cooldowns
            // object.
            row["resource"] = actor is Hero pr ? pr.resource : null; row["core_selected"] = actor is Hero hc ? hc.CoreSelected : null; row["cooldowns"] = actor is Hero hcool ? hcool.cooldowns.Clone() : null;
            row["mech_time"] = actor is Hero hm ? hm.mechTime : null; row["protocol_time"] = actor is Hero hp ? hp.protocolTime : null; row["ward_time"] = actor is Hero hw2 ? hw2.wardTime : null; row["guarding"] = actor is Hero hg ? hg.Guarding : null;
            row["codebreaker_combo"] = actor is Hero cb ? cb.CbCombo : null; row["codebreaker_contacts"] = actor is Hero cbc ? cbc.cbConnects : null; row["codebreaker_move"] = DiagField(actor, "cbMove");
            row["codebreaker_beat"] = DiagField(actor, "cbBeat"); row["codebreaker_guard_aim"] = DiagField(actor, "cbAim") is Vector2 cbAim ? DiagVector(cbAim) : null;
            row["ultimate_branch"] = actor is Hero ub && ub.ultimate != null ? ub.ultimate.branch : null;
            row["ultimate_remaining"] = actor is Hero ur ? DiagField(ur.ultimate, "life") : null;
            row["ultimate_charges"] = actor is Hero uc && uc.ultimate != null ? uc.ultimate.charges : null;
            row["field_count"] = actor is Hero uf ? uf.fields.Count : null;
            // Foe state is stored as its string name, so the output does not depend on enum
            // numbering.
            row["foe_state"] = actor is Foe ff ? ff.state.ToString() : null; row["foe_attack_count"] = DiagField(actor, "attacks"); row["foe_timer"] = DiagField(actor, "timer");
            row["frost_stun"] = actor is Foe fs ? fs.frostStun : null;
            return row;
        }
        /// <summary>
        /// Returns null when there is no companion. Otherwise its fields are read by name, and the
        /// sprite is null when the "art" field is not a SpriteRenderer.
        /// </summary>
        Dictionary<string, object> DiagCompanion() {
            if (companion == null) return null; SpriteRenderer sr = DiagField(companion, "art") as SpriteRenderer;
            return new Dictionary<string, object> { ["position"] = DiagVector(companion.transform.position), ["action"] = DiagField(companion, "lastAction"), ["direction"] = DiagField(companion, "direction"),
                ["stride"] = DiagField(companion, "stride"), ["clock"] = DiagField(companion, "clock"), ["bite_remaining"] = DiagField(companion, "biteTime"), ["windup_remaining"] = DiagField(companion, "windup"),
                ["cooldown"] = DiagField(companion, "cooldown"), ["sprite"] = sr != null ? DiagSprite(sr.sprite) : null,
                ["raw_bite_preview005"]=AnimationCompanionPreview005.Diagnostic(companion) };
        }
        /// <summary>
        /// One snapshot per diagnostic frame. Null foes are skipped and projectiles are listed only
        /// while active.
        /// </summary>
        Dictionary<string, object> DiagObservation() {
            List<object> foesRows = new List<object>(); foreach (Foe e in foes) if (e != null) foesRows.Add(DiagActor(e));
            List<object> projRows = new List<object>();
            List<object> darius004ChargingRows = null;
            // Charging-FX rows exist only when the preview package is requested or a boundary
            // capture is running; otherwise the output key is null.
            if (AnimationDariusPreview004.Requested || diagDariusBoundaryActive) {
                darius004ChargingRows=new List<object>();
                // Only sparks whose "charging" field is true and whose "follow" target is the hero
                // are measured.
                foreach(Spark s in sparks)if(s!=null&&DiagField(s,"charging") is bool dariusChargingFx && dariusChargingFx&&DiagField(s,"follow")==hero){
                    // The hammer head is the expected anchor when TryHammerHead succeeds.
                    // Otherwise the anchor is the hero position plus the spark's followOffset,
                    // which falls back to zero when the field is not a Vector2.
                    Vector2 hammerHead; bool dariusReady=AnimationDariusPreview004.TryHammerHead(hero,out hammerHead); Vector2 frozenFollowOffset=DiagField(s,"followOffset") is Vector2 offset?offset:Vector2.zero;
                    // Example: hero at (100,50), offset (0,20) and no hammer head gives an
                    // expected point of (100,70). A spark at (100,70.005) has error 0.005.
                    Vector2 dariusExpected=dariusReady?hammerHead:hero.Position+frozenFollowOffset; float dariusError=Vector2.Distance(s.transform.position,dariusExpected);
                    // The 0.01 world-unit check runs only during a boundary capture; the 0.005
                    // example passes.
                    if(diagDariusBoundaryActive)Check(dariusError<0.01f,"Darius photographed charging FX follows actual cosmetic branch");
                    darius004ChargingRows.Add(new Dictionary<string,object>{["actual_position"]=DiagVector(s.transform.position),["candidate_hammer_head"]=dariusReady?DiagVector(hammerHead):null,
                    ["actual_attachment_branch"]=dariusReady?"visible_Darius004_hammer_head":"baseline_root_plus_frozen_followOffset",["follow_offset"]=DiagVector(frozenFollowOffset),
                    ["expected_position"]=DiagVector(dariusExpected),["attachment_error_world"]=dariusError,["age"]=DiagField(s,"age"),["duration"]=DiagField(s,"duration"),
                    ["scope"]="charging cosmetic position only; physical origin unchanged; point agreement is not a rendered FX-pixel proof"});
                }
            }
            // The Unity bool conversion on p excludes null or destroyed projectiles before active
            // is read. Physical direction falls back to zero when the field is not a Vector2.
            foreach (Projectile p in projectiles) if (p && p.active) projRows.Add(new Dictionary<string, object> {
                ["instance"]=p.GetEntityId().ToString(), ["hostile"]=p.Hostile, ["age"]=DiagField(p,"age"), ["position"]=DiagVector(p.transform.position), ["source"]=DiagField(p,"source"),
                ["contacts"]=DiagField(p,"contactCount"), ["variant"]=DiagField(p,"variant"), ["physical_direction"]=DiagVector(DiagField(p,"direction") is Vector2 pd?pd:Vector2.zero),
                ["beam015_presentation"]=Staff015BeamPresentation(p)});
            // Simulation time uses the first matching rate: darius009Rate, then
            // diagDariusBoundaryRate, both counting diagFrame+1, else diagFrame/30. For example,
            // frame 59 at rate 60 gives 1.0 s, while the default gives 59/30 ≈ 1.97 s.
            Dictionary<string,object> row=new Dictionary<string,object>{["scenario"]=diagScenario,["hero_kind"]=diagHero,["frame"]=diagFrame,["simulation_time_seconds"]=darius009Active?(double)(diagFrame+1)/darius009Rate:diagDariusBoundaryActive?(double)(diagFrame+1)/diagDariusBoundaryRate:diagFrame/30.0,
                ["engine_frame"]=Time.frameCount,["capture_framerate"]=Time.captureFramerate,["mode"]=mode.ToString(),
                ["hero"]=DiagActor(hero),["companion"]=DiagCompanion(),["enemies"]=foesRows,["active_projectiles"]=projRows,["zones"]=zones.Count,
                ["sparks"]=Spark.live,["darius004_charging_fx"]=darius004ChargingRows,
                ["camera"]=new List<object>{cam.transform.position.x,cam.transform.position.y,cam.orthographicSize}};
            // The captured states are also kept in fields, so they remain available after this row
            // is returned.
            if(diagDariusBoundaryActive){ diagDariusCapturedState=DiagDariusBoundaryState(DiagActor(hero),darius004ChargingRows); row["darius_boundary_state"]=diagDariusCapturedState; }
            if(diagBitsyClearActive){ diagBitsyClearCapturedState=DiagBitsyClearState(); row["bitsy_clear_state"]=diagBitsyClearCapturedState; }
            if(darius009Active) row["darius_disruption_state"]=DiagDariusDisruptionState009();
            return row;
        }
        /// <summary>
        /// Appends one catalogue to diagResolvedSets. Only clips whose key ends in "_W" are listed
        /// frame by frame. Every direction name gets walk and attack frame counts from Get, and the
        /// exact flags test the literal key with Has, separately from whatever Get resolves.
        /// </summary>
        void DiagRecordSet(string kind, SpriteSet set, Actor actor=null) {
            Dictionary<string, object> west = new Dictionary<string, object>();
            foreach (KeyValuePair<string, Clip> kv in set.clips) {
                if (!kv.Key.EndsWith("_W")) continue;
                List<object> frames = new List<object>();
                foreach (Sprite sp in kv.Value.frames) frames.Add(DiagSprite(sp, true));
                west[kv.Key] = new Dictionary<string, object> { ["frames"]=frames, ["frame_count"]=frames.Count, ["fps_metadata"]=kv.Value.fps, ["contact_index"]=kv.Value.Contact, ["loop"]=kv.Value.loop };
            }
            Dictionary<string, object> directions = new Dictionary<string, object>();
            foreach (string dir in Dirs.Names) { Clip walk = set.Get("walk", dir), attack = set.Get("attack", dir); directions[dir] = new Dictionary<string, object> {
                ["walk_frames"]=walk!=null?walk.frames.Length:0,["attack_frames"]=attack!=null?attack.frames.Length:0,["walk_exact"]=set.Has("walk_"+dir),["attack_exact"]=set.Has("attack_"+dir)}; }
            // stride_source text depends only on whether an actor was passed.
            // prototype_manifest_present follows a priority chain: package 004 when requested
            // (paladin only), else 003 (angela), else 002 (angela), else whether the animation001
            // Resources frames asset loads for this kind.
            diagResolvedSets.Add(new Dictionary<string,object>{["kind"]=kind,["scale"]=set.scale,["rendered"]=set.rendered,["actual_actor_stride_length_world"]=DiagField(actor,"strideLength"),
                ["stride_source"]=actor!=null?"observed actual initialized Actor field; Hero.Setup height-based override included":"no actor passed; use per-frame actual actor telemetry",
                ["west_clips"]=west,["direction_counts"]=directions,
                // Standing 003 remains an explicit opt-in catalogue; baseline package diagnostics never merge it.
                ["standing003_package_receipt"]=AnimationStandingPreview003.Requested?AnimationStandingPreview003.Receipt:null,
                ["standing003_actual_frame_catalog"]=kind=="angela"&&AnimationStandingPreview003.Applied?AnimationStandingPreview003.FrameRecords:null,
                ["direction_count_source"]="baseline SpriteSet; opt-in standing catalog is separate",
                ["darius004_package_receipt"]=AnimationDariusPreview004.Requested?AnimationDariusPreview004.Receipt:null,
                ["prototype_manifest_present"]=(AnimationDariusPreview004.Requested?AnimationDariusPreview004.Applied&&kind=="paladin":AnimationStandingPreview003.Requested?AnimationStandingPreview003.Applied&&kind=="angela":AnimationRigPreview002.Requested?AnimationRigPreview002.Applied&&kind=="angela":Resources.Load<TextAsset>("characters/animation001/"+kind+"/frames")!=null),
                ["prototype_source"]=(AnimationDariusPreview004.ModernRequested?"ANIM008 external W quiet/walk/settle/genuine Basic hierarchy":(AnimationDariusPreview004.Requested?"ANIM004 external fixed-parts W Basic only":(AnimationStandingPreview003.Requested?"ANIM003 external all-eight standing-only package":AnimationRigPreview002.Requested?"ANIM002 external native package":"animation001 Resources (when selected)"))),
                ["rig002_package_receipt"]=AnimationRigPreview002.Requested?AnimationRigPreview002.Receipt:null,
                ["direction_scope"]=AnimationStandingPreview003.Requested?AnimationStandingPreview003.Applied?AnimationStandingPreview003.Receipt["scope"]:"ANIM003 requested package was not applied; baseline clips retained":"prototype may cover only W; other views intentionally retain baseline clips"});
        }
        /// <summary>
        /// Scans walkable cells row by row from 6 to size−6 in steps of 2 and returns the first one
        /// whose world point can travel 620 left, 340 right and 240 up and down at the hero's
        /// radius. The extra room on the left suits the westward scenarios.
        /// </summary>
        Vector2 DiagFloorOrigin() {
            for (int y = 6; y < world.depth - 6; y += 2) for (int x = 6; x < world.width - 6; x += 2) if (world.WalkableCell(x,y)) {
                Vector2 p = Iso.World(x, y);
                if (world.CanTraverse(p,p+Vector2.left*620,hero.radius)&&world.CanTraverse(p,p+Vector2.right*340,hero.radius)
                    && world.CanTraverse(p,p+Vector2.up*240,hero.radius)&&world.CanTraverse(p,p+Vector2.down*240,hero.radius)) return p;
            }
            // When no cell qualifies, the failure is recorded through Check and the hero's current
            // position is used instead.
            Check(false,"animation diagnostic could not find the prescribed open-floor extents"); return hero.Position;
        }
        /// <summary>
        /// Coroutine that puts the game into a fixed starting state. Preferences are cleared and
        /// the random seed is set before NewGame, so every run starts identically.
        /// </summary>
        IEnumerator DiagSetup(string kind, string scenario, bool crowded) {
            Controls.Bot=null; autoAim=null; Prefs.loadouts.Clear(); Prefs.seeds.Clear(); Prefs.gateway.Clear(); Prefs.narrative.Clear(); Prefs.endgame.Clear(); Prefs.styleWardrobe.Clear();
            Prefs.claimed.Clear(); Prefs.pendingStory=""; Prefs.storyLine=0; Prefs.prologueSeen=true; Prefs.overclockUnlocked=Prefs.fullCampaignCompleted=Prefs.campaignComplete=false; Prefs.cinematic=false; Prefs.guardianComms=false;
            Random.InitState(DiagSeed); NewGame(kind); yield return Frames(3); menus.PendingContinue();
            yield return Frames(4);
            // Marks the capital as found before entering it; entry happens through the regular
            // haven flow.
            Prefs.gateway["capital_found"]=true; EnterHaven(true,"capital"); yield return Frames(4);
            // Waits at most 180 frames for CombatReady; if it never arrives, the Check below
            // records the failure.
            for(int wait=0;wait<180&&!CombatReady;wait++) yield return null;
            Check(InHaven&&HavenSite=="capital"&&mode==GameMode.Play&&CombatReady&&hero!=null,"animation diagnostic regular flow reaches ready capital hub: "+scenario);
            // Stops after the failed Check when there is no hero or world, since everything below
            // needs both. God mode keeps the hero alive in every scenario except enemy_attack_W.
            if (hero == null || world == null) yield break; hero.level=30; hero.RecalculateEquipment(); hero.resource=100f; hero.godMode=true;
            // Cyclone gives the skill tree the hero's level and a sustained value of 3, then
            // requires both UpgradeCore(3) calls to succeed.
            if (scenario=="cyclone_crowded") { Check(kind=="paladin","Cyclone diagnostic is Darius-only"); hero.tree.level=hero.level; hero.tree.sustained=3; Check(hero.tree.UpgradeCore(3)&&hero.tree.UpgradeCore(3),"Cyclone diagnostic buys both ranks from ordinary point budget"); }
            diagOrigin = DiagFloorOrigin();
            // The two disruption scenarios replace the floor origin with their own, and setup
            // stops if none is found.
            if(scenario=="darius_hurt_axis_W"||scenario=="darius_real_foe_hitpause_W"){ if(!DiagDariusDisruptionOrigin009(scenario,out diagOrigin)) yield break; }
            hero.Position = diagOrigin; hero.facing = hero.attackFacing = Vector2.left; companion?.Teleport(diagOrigin); SnapCamera();
            // The seed is set again after placement, so spawns and later randomness do not depend
            // on how many draws setup consumed.
            diagBot = new BotInput(); Controls.Bot = diagBot; diagHero=kind; diagScenario=scenario; diagFrame=0; Random.InitState(DiagSeed);
            // Twelve foes in a 4×3 grid to the right: x = 155 + (i%4)·55 and y = (i/4 − 1)·100,
            // with the type cycling on i%3. For example, i=5 gives a wolf at offset (210,0). Huge
            // HP keeps them alive.
            if (crowded) for (int i=0;i<12;i++){ Vector2 p=diagOrigin+new Vector2(155+(i%4)*55,(i/4-1)*100); Foe f=SpawnEnemy(i%3==0?"bleed_trooper":i%3==1?"wolf":"patchwork_fighter",p,false); f.practice=true; f.maxHp=f.hp=1000000; }
            // God mode is turned off here so the trooper's attacks can land on the hero.
            if (scenario=="enemy_attack_W"){ Foe f=SpawnEnemy("bleed_trooper",diagOrigin+Vector2.right*230,false); f.practice=true; f.maxHp=f.hp=1000000; hero.godMode=false; }
            // A training dummy stands to the west: 160 units away for hero attacks, 75 for the
            // companion bite.
            if (scenario=="hero_attack_W" || scenario=="bitsy_bite_W"){ Foe f=SpawnEnemy("bleed_trooper",diagOrigin+Vector2.left*(scenario=="bitsy_bite_W"?75:160),false); f.practice=true;f.trainingDummy=true;f.maxHp=f.hp=1000000; }
            // The trooper catalogue is recorded only in scenarios that spawn troopers.
            if (scenario=="hero_attack_W" || scenario=="enemy_attack_W" || crowded) DiagRecordSet("bleed_trooper",SpriteLibrary.Get("bleed_trooper"));
            // Prefers the hero's own "sprites" field and falls back to the library set for the
            // kind.
            DiagRecordSet(kind,DiagField(hero,"sprites") as SpriteSet??SpriteLibrary.Get(kind),hero);
            // Companion clips are recorded only when its "clips" field is a
            // Dictionary<string,Sprite[]>, and only the "_W" keys are kept.
            if (companion!=null){ object clips=DiagField(companion,"clips"); if(clips is Dictionary<string,Sprite[]> cc){ Dictionary<string,object> west=new Dictionary<string,object>(); foreach(var kv in cc) if(kv.Key.EndsWith("_W")){ List<object> f=new List<object>(); foreach(Sprite s in kv.Value)f.Add(DiagSprite(s,true)); west[kv.Key]=f; } diagResolvedSets.Add(new Dictionary<string,object>{["kind"]="bitsy",["west_clips"]=west,["evidence"]="actual Companion.clips, not SpriteLibrary inference"}); } }
            yield return Frames(8);
        }
        /// <summary>
        /// Resets move, attack and held Core every call, then aims 400 units west by default, so
        /// each scenario states only its differences.
        /// </summary>
        void DiagInput(string scenario, double elapsed) {
            diagBot.move=Vector2.zero; diagBot.attack=false; diagBot.held.Remove(Act.Core); autoAim=hero.Position+Vector2.left*400f;
            if (scenario=="quiet_walk_W" || scenario=="moving_attack_W") diagBot.move=Vector2.left;
            else if (scenario=="start_stop_W") diagBot.move = ((int)(elapsed*2.5))%2==0 ? Vector2.left : Vector2.zero;
            else if (scenario=="turn_circle") diagBot.move = V.FromAngle(Mathf.PI + (float)elapsed*Mathf.PI);
            else if (scenario=="crowded") diagBot.move = ((int)elapsed)%2==0 ? Vector2.left : Vector2.right;
            // Attack is held continuously in these three scenarios before the hero_attack_W gaps
            // below.
            diagBot.attack=scenario=="moving_attack_W"||scenario=="hero_attack_W"||scenario=="crowded";
            double releaseAt = diagHero=="codebreaker" ? 2.8 : 0.8;
            // Releases attack from 0.5 s until releaseAt (0.8 s, or 2.8 s for codebreaker) and
            // again from 1.45 to 1.8 s. For codebreaker the second window lies inside the first.
            if (scenario=="hero_attack_W" && ((elapsed>=.5&&elapsed<releaseAt)||(elapsed>=1.45&&elapsed<1.8))) diagBot.attack=false;
            if (scenario=="turn_circle") autoAim=null;
            if (scenario=="moving_attack_turns" || scenario=="backstep_attack_turns") {
                // The aim steps by π/4 every half second, starting at π.
                Vector2 aim = V.FromAngle(Mathf.PI + Mathf.Floor((float)elapsed * 2f) * Mathf.PI / 4f);
                autoAim = hero.Position + aim * 400f;
                // Backstep moves opposite the aim while still attacking toward it.
                diagBot.move = aim * (scenario=="backstep_attack_turns" ? -1f : 1f);
                diagBot.attack = true;
            }
            if (scenario=="standing_attack_turns") {
                // The aim steps by −π/4 every 1.5 s. The +0.001 keeps frame numbers from flooring
                // low: 0.26666·30 = 7.9998 would give 7 instead of 8.
                Vector2 aim=V.FromAngle(-Mathf.Floor((float)elapsed/1.5f)*Mathf.PI/4f);
                autoAim=hero.Position+aim*400f; diagBot.move=Vector2.zero;
                // At 30 frames per second each 45-frame cycle is 1.5 s, so there is one attack
                // press per aim step, on frame 8.
                int releaseFrame=Mathf.FloorToInt((float)elapsed*30f+.001f)%45;
                diagBot.attack=releaseFrame==8;
            }
            if (scenario=="standing_release_boundaries") {
                // Frames split into 45-frame segments, with the boundary at 10 for segments 0–1
                // and 9 afterwards. Even segments move from the boundary onward and odd segments
                // before it. For example, segment 1, frame 5: odd and 5 < 10, so the hero moves
                // right.
                int absoluteDiagFrame=Mathf.FloorToInt((float)elapsed*30f+.001f), segment=absoluteDiagFrame/45, diagFrameNumber=absoluteDiagFrame%45;
                int boundary=segment<2?10:9;bool oppositeFrame=(segment%2==0?diagFrameNumber>=boundary:diagFrameNumber<boundary);
                autoAim=hero.Position+Vector2.left*400f;
                // The target is west in segments 0 and 3 and east in segments 1 and 2, while the
                // aim stays west.
                Vector2 target=segment==0||segment==3?Vector2.left:Vector2.right;
                diagBot.move=oppositeFrame?target:Vector2.zero;diagBot.attack=diagFrameNumber==8;
            }
            // Holds Core for the first 4 s, moving west at 0.45 strength for 2 s and then east.
            if (scenario=="cyclone_crowded") { if(elapsed<4)diagBot.held.Add(Act.Core); diagBot.move=elapsed<2?Vector2.left*.45f:Vector2.right*.45f; }
        }
    }
}
