/*
 * Scripted diagnostic captures that drive the live game at a fixed 30 frames per captured second,
 * assert conditions through Check, photograph each sample with DiagShot and append receipt
 * dictionaries to diagPhases. DiagBitsyClearCapture sets up one hero, the companion and a wolf
 * target, then samples 120 ordinary updates while a CompanionCaptureGate005 collects contact
 * evidence. DiagCapture runs named scenarios for a scenario-dependent frame count, feeding
 * scripted input through DiagInput before each yield and inspecting sprites and release state
 * after it. DiagDariusBoundaryState builds one per-sample state record, using
 * DiagFreshBaselineTexture for the renderer binding checks. DiagCombatRecipes lists the combat
 * scenarios for a hero kind. diagFrame, diagBot and diagCompanion005Gate are shared across these
 * routines.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace SeltaVik {
public partial class Game : MonoBehaviour {
    /// <summary>
    /// Setting captureFramerate makes Unity advance game time by a fixed 1/30 s per rendered frame,
    /// whatever the real frame time is.
    /// </summary>
    IEnumerator DiagBitsyClearCapture(){Time.captureFramerate=30;yield return DiagSetup("angela","bitsy_clear_bite_W",false);
        // Gives up at once, with a failed check, when setup produced no hero, companion or world.
        if(hero==null||companion==null||world==null){Check(false,"Bitsy clear requires actual Lightstorm companion");yield break;}
        // A rejected origin ends the run below; dogOrigin is only used when sceneReady is true.
        bool sceneReady=DiagBitsyClearOrigin(out Vector2 dogOrigin);
        // The status string is chosen from sceneReady, so a rejected placement is recorded as such
        // even though the method stops two lines later.
        diagBitsyClearReceipt=new Dictionary<string,object>{{"scenario",diagScenario},{"status",sceneReady?"origin_selected_pending_capture":"placement_rejected"},{"scene_selection",diagBitsyClearSceneSelection}}; // Durable failure if capture pumping is interrupted.
        Check(sceneReady,"Bitsy clear initial full footprints/sweeps/sight and enabled World sprite painted corridor are clear");
        if(!sceneReady)yield break;
        // Worked example: the hero sits 150 units above the origin and the target at (-180,65)
        // from it, so hero-to-target is (-180,-85), about 199 units, which is under the 260 limit
        // checked below.
        Vector2 requestedHero=dogOrigin+new Vector2(0f,150f),requestedTarget=dogOrigin+new Vector2(-180f,65f);
        hero.Position=requestedHero;companion.Teleport(dogOrigin-new Vector2(42f,-22f));
        // The chained assignment sets max and current HP to one million together; the practice and
        // training flags are set before any update runs.
        diagBitsyClearTarget=SpawnEnemy("wolf",requestedTarget,false);diagBitsyClearTarget.practice=true;diagBitsyClearTarget.trainingDummy=true;diagBitsyClearTarget.maxHp=diagBitsyClearTarget.hp=1000000f;
        Vector2 dogActual=companion.transform.position; // Transform is authoritative; no nearest step or harness implementation of AI placement.
        // Every one of the three actual positions must be within 0.001 of its requested position,
        // otherwise the run stops without capturing.
        bool exact=Vector2.Distance(hero.Position,requestedHero)<.001f&&Vector2.Distance(dogActual,dogOrigin)<.001f&&Vector2.Distance(diagBitsyClearTarget.Position,requestedTarget)<.001f;
        Check(exact,"Bitsy clear actual initial placement has no nearest-walkable adjustment");if(!exact)yield break;
        // Short-circuit order: the three body footprints are tested first, then sight from hero to
        // target, then a companion-sized sweep from the dog to the target.
        bool patched=world.BodyClear(hero.Position,hero.radius)&&world.BodyClear(dogActual,10f)&&world.BodyClear(diagBitsyClearTarget.Position,diagBitsyClearTarget.radius)&&world.ClearSight(hero.Position,diagBitsyClearTarget.Position)&&world.CanTraverse(dogActual,diagBitsyClearTarget.Position,10f);
        Check(patched,"Bitsy clear actual placed full footprints/sweep/sight remain valid");
        Check(Vector2.Distance(hero.Position,diagBitsyClearTarget.Position)<260f,"Bitsy clear real target is inside normal acquisition radius");
        SnapCamera();DiagRecordSet("wolf",SpriteLibrary.Get("wolf"),diagBitsyClearTarget);
        // Records requested and actual positions side by side so any placement drift is visible in
        // the receipt; the direction sector is taken from the dog-to-target vector.
        diagBitsyClearPlacement=new Dictionary<string,object>{{"scene_selection",diagBitsyClearSceneSelection},{"requested_hero",DiagVector(requestedHero)},{"actual_hero",DiagVector(hero.Position)},{"requested_dog",DiagVector(dogOrigin)},{"actual_dog",DiagVector(companion.transform.position)},{"requested_target",DiagVector(requestedTarget)},{"actual_target",DiagVector(diagBitsyClearTarget.Position)},{"target_kind",diagBitsyClearTarget.kind},{"target_instance",diagBitsyClearTarget.GetEntityId().ToString()},{"hero_footprint_radius",hero.radius},{"dog_footprint_radius",10},{"target_footprint_radius",diagBitsyClearTarget.radius},{"actual_hero_base_speed",hero.stats.speed},{"normal_think_period_seconds",0.25},{"initial_target_direction_sector",Dirs.Names[V.DirIndex(requestedTarget-dogOrigin)]},{"before_capture_companion",DiagCompanion()},{"camera_after_initial_snap",new List<object>{cam.transform.position.x,cam.transform.position.y,cam.orthographicSize}},{"fixture_limit","Regular capital hub/level30 seed, one real wolf with existing practice/training flags/high HP. All are rendered at original scale/sorting. Only initial positions/camera differ from the separate original scene."}};
        // The active flag is cleared again in the finally block when the loop finishes or throws.
        diagCompanion005Gate=new CompanionCaptureGate005();diagBitsyClearPreviousRoot=companion.transform.position;diagBitsyClearActive=true; // Start gate immediately before the first sample.
        // beforeEngine holds the last seen engine frame so each sample can prove exactly one
        // engine frame passed.
        int acquiredFrames=0,biteFrames=0;int beforeEngine=Time.frameCount;
        // The finally block resets the bot's move, attack, held and pressed input whenever the
        // loop exits, so later diagnostics start from neutral input.
        try{
        // 120 samples at 30 per second gives the four seconds written to the receipt.
        for(int i=0;i<120;i++){
            // Input is cleared before every sample and autoAim points 400 units left of the hero,
            // so the hero issues no actions and only the companion's own logic acts.
            diagBot.move=Vector2.zero;diagBot.attack=false;diagBot.held.Clear();diagBot.pressed.Clear();autoAim=hero.Position+Vector2.left*400f;
            // After a single yield the engine frame must have advanced by exactly one and
            // deltaTime must match BotStep to within 0.00001.
            yield return null;Check(Time.frameCount==beforeEngine+1&&Math.Abs(Time.deltaTime-BotStep)<.00001f,"Bitsy clear exactly one ordinary30Hz update per captured sample");beforeEngine=Time.frameCount;
            Check(base.enabled&&!hero.dead&&mode==GameMode.Play&&CombatReady&&Controls.Bot==diagBot,"Bitsy clear live ready owner/input fixture");
            // The hero must not be holding Attack or Core, must not be busy and must stay within
            // 0.001 of its requested position.
            Check(!Controls.Held(Act.Attack)&&!Controls.Held(Act.Core)&&!hero.Busy&&Vector2.Distance(hero.Position,requestedHero)<.001f,"Bitsy clear hero stays neutral; dog uses normal independent companion logic");
            // Cleared before the shot so that a sample which fills no state is counted as neither
            // acquired nor biting.
            diagBitsyClearCapturedState=null;
            yield return DiagShot();
            // Counts frames whose captured state reports normal acquisition and frames whose
            // actual action is exactly "bite".
            if(diagBitsyClearCapturedState!=null){if(Convert.ToBoolean(diagBitsyClearCapturedState["normal_target_acquired"]))acquiredFrames++;if((string)diagBitsyClearCapturedState["actual_action"]=="bite")biteFrames++;}
            diagFrame++;
        }
        // Each failure string returned by the gate becomes its own failed check, prefixed with
        // "Bitsy clear ".
        var failures=diagCompanion005Gate.Finish(AnimationCompanionPreview005.Requested,AnimationCompanionPreview005.Applied);foreach(string f in failures)Check(false,"Bitsy clear "+f);
        var g=diagCompanion005Gate.Receipt();
        // Passing needs at least one acquired frame, at least one bite frame, and at least two
        // crossing frames and two damage frames in the gate receipt.
        Check(acquiredFrames>0&&biteFrames>0&&Convert.ToInt32(g["actual_crossing_frames"])>=2&&Convert.ToInt32(g["actual_damage_frames"])>=2,"Bitsy clear actual normal acquisition and at least two genuine photographed contacts/damage calls");
        // Only checked when the preview is requested; if the receipt entry is not a List<int> the
        // cast yields null and the check fails. Pose indices 0 to 3 must all appear.
        if(AnimationCompanionPreview005.Requested){List<int> m=g["observed_candidate_pose_indices"] as List<int>;Check(m!=null&&m.Contains(0)&&m.Contains(1)&&m.Contains(2)&&m.Contains(3),"Bitsy clear photographs all four genuine source keys at normal rate; distinct keys are not animation quality acceptance");}
        // Replaces the pending receipt written before the loop; seconds is 120 samples divided by
        // 30.
        diagBitsyClearReceipt=new Dictionary<string,object>{{"scenario",diagScenario},{"frames",diagFrame},{"capture_rate",30},{"seconds",4},{"initial_placement",diagBitsyClearPlacement},{"normal_acquired_frames",acquiredFrames},{"actual_bite_frames",biteFrames},{"actual_capture_gate",g},{"tick_owner","Game.Update only; no direct actor tick/cast, per-run teleport/target forcing, clock/cooldown reset or sorting/render changes"},{"scope_limit","Separate clear fixture. Original bitsy_bite_W stays90frames unchanged. Actual contact/source gates and original observability review required; no paw/gait/AAA/performance acceptance."}};
        // The receipt reaches diagPhases only when the loop completes; an earlier exit leaves the
        // pending receipt in diagBitsyClearReceipt instead.
        diagPhases.Add(diagBitsyClearReceipt);}
        finally{diagBitsyClearActive=false;diagBot.move=Vector2.zero;diagBot.attack=false;diagBot.held.Clear();diagBot.pressed.Clear();}
    }
    /// <summary>
    /// A renderer counts as fresh when its property block carries no _MainTex override or the
    /// override is the sprite's own texture; a missing renderer or sprite counts as not fresh.
    /// </summary>
    bool DiagFreshBaselineTexture(SpriteRenderer channel){
        if(channel==null||channel.sprite==null)return false;
        // GetPropertyBlock copies the renderer's current per-renderer overrides into the new
        // block, so reading it never changes the renderer.
        MaterialPropertyBlock block=new MaterialPropertyBlock();channel.GetPropertyBlock(block);Texture tex=block.GetTexture("_MainTex");
        return tex==null||tex==channel.sprite.texture; // Absent block is Unity's shared main texture.
    }
    /// <summary>
    /// Builds one sample's record of input plan, hero state, candidate pose landmarks and release
    /// data; hero's non-public renderers and fields are read through DiagField.
    /// </summary>
    Dictionary<string,object> DiagDariusBoundaryState(Dictionary<string,object> heroState,List<object> charging){
        SpriteRenderer body=DiagField(hero,"body") as SpriteRenderer,legacy=DiagField(hero,"readability") as SpriteRenderer,cast=DiagField(hero,"castShadow") as SpriteRenderer;
        // visible means the body renderer currently shows a Darius preview frame; the pose
        // landmarks are used only while that holds.
        Dictionary<string,object> pose=heroState["darius004_presentation"] as Dictionary<string,object>;bool visible=body!=null&&AnimationDariusPreview004.IsFrame(body.sprite);
        // Maps a pose landmark from source pixel coordinates into world space: x is shifted by 128
        // and y flipped as 232 minus y, then transformed by the body. A point at (128,232) lands
        // on the body's own origin; anything missing or not a list returns null.
        object Candidate(string key){object point;return visible&&pose!=null&&pose.TryGetValue(key,out point)&&point is List<object> p?DiagVector(body.transform.TransformPoint(new Vector3(Convert.ToSingle(p[0])-128f,232f-Convert.ToSingle(p[1]),0f))):null;}
        // Basic is expected while the W attack clip plays and the hero reports Darius Basic
        // presentation.
        bool expectedBasic=hero.AnimDebug.StartsWith("attack_W ")&&hero.DariusBasicPresentation004;
        // In modern mode the candidate is also expected during W idle or walk, but only when not
        // busy, not dashing, not in protocol and not channelling.
        bool modern=AnimationDariusPreview004.ModernRequested;if(modern)expectedBasic|=!hero.Busy&&(hero.AnimDebug.StartsWith("idle_W ")||hero.AnimDebug.StartsWith("walk_W "))&&hero.dashTime<=0f&&!hero.InProtocol&&!hero.WhirlwindChanneling;
        // A release counts only when it was recorded for this hero on this same engine frame with
        // slot -1.
        bool release=hero==diagReleaseActor&&diagReleaseEngineFrame==Time.frameCount&&diagReleaseSlot==-1;
        // All three renderers must pass the fresh-texture test; a null renderer makes this false.
        bool freshTextures=DiagFreshBaselineTexture(body)&&DiagFreshBaselineTexture(legacy)&&DiagFreshBaselineTexture(cast);
        SpriteSet sprites=DiagField(hero,"sprites") as SpriteSet;Clip idleClip=sprites?.Get("idle",Dirs.Names[V.DirIndex(hero.facing)]);
        // actualIdle adds to neutral the requirement that the body sprite is one of the idle clip
        // frames for the current facing.
        bool actualIdle=hero.AnimDebug.StartsWith("idle_")&&!hero.Busy&&Convert.ToSingle(DiagField(hero,"poseRecovery"))<=0f&&idleClip!=null&&body!=null&&Array.IndexOf(idleClip.frames,body.sprite)>=0;
        bool neutral=hero.AnimDebug.StartsWith("idle_")&&!hero.Busy&&Convert.ToSingle(DiagField(hero,"poseRecovery"))<=0f;
        // Checked only when the preview is requested: visibility must equal expectation both ways,
        // so showing the candidate outside Basic also fails.
        if(AnimationDariusPreview004.Requested)Check(visible==expectedBasic,modern?"Darius boundary photographed modern owner follows actual W idle/walk/Basic state":"Darius boundary photographed candidate follows actual W Basic state, not scheduled intent");
        // When the candidate is not shown, body, outline and shadow must all be back on baseline
        // textures.
        Check(visible||freshTextures,"Darius boundary baseline body/outline/shadow restore fresh textures");
        if(visible){
            // While visible, all three renderers must exist and the pose must report each main
            // texture bound to the surface.
            Check(pose!=null&&body!=null&&legacy!=null&&cast!=null&&Convert.ToBoolean(pose["body_maintex_is_surface"])&&Convert.ToBoolean(pose["outline_maintex_is_surface"])&&Convert.ToBoolean(pose["shadow_maintex_is_surface"]),"Darius boundary photographed all three RT bindings");
            // On a genuine release frame the pose's canonical time must be 0.12 within 0.00001.
            if(release)Check(Math.Abs(Convert.ToDouble(pose["canonical_time"])-.12)<.00001,"Darius photographed genuine Basic release is canonical contact.12");
        }
        // The segment plan depends on both the segment index and the requested number of immediate
        // reversals.
        Game.DariusBoundaryPlan.Segment plan=Game.DariusBoundaryPlan.For(diagDariusSegment,diagDariusImmediateReversals);
        // Input time is diagFrame divided by the boundary rate, e.g. frame 45 at a rate of 30
        // gives 1.5 s. Pose-derived entries are null while the candidate is hidden, actual_clip is
        // the text of AnimDebug before its first space, and a null charging list counts as zero.
        return new Dictionary<string,object>{
            {"segment",plan.Name},{"segment_index",diagDariusSegment},{"input_time_seconds",diagFrame/((double)diagDariusBoundaryRate)},{"immediate_reversals_requested",diagDariusImmediateReversals},
            {"actual_root_delta_x_world",diagDariusRootDeltaX},{"actual_root_travel_sign",Game.DariusBoundaryPlan.TravelSign(diagDariusRootDeltaX)},{"actual_physical_sign_change",diagDariusSignChange},
            {"near_sole_source",visible&&pose!=null&&pose.TryGetValue("near_sole_source",out object nearSource)?nearSource:null},{"far_sole_source",visible&&pose!=null&&pose.TryGetValue("far_sole_source",out object farSource)?farSource:null},
            {"near_planted",visible&&pose!=null&&pose.TryGetValue("near_planted",out object nearPlanted)?nearPlanted:null},{"far_planted",visible&&pose!=null&&pose.TryGetValue("far_planted",out object farPlanted)?farPlanted:null},
            {"max_fixed_bone_error_source",visible&&pose!=null&&pose.TryGetValue("max_fixed_bone_error_source",out object fixedError)?fixedError:null},
            {"input_basic_held",plan.Basic},{"input_move_x",plan.MoveX},{"input_aim_x",plan.AimX},{"actual_unity_elapsed_seconds",Time.time-diagDariusStartTime},{"actual_delta_seconds",Time.deltaTime},
            {"game_enabled",enabled},{"combat_ready",CombatReady},{"input_guard",inputGuard},{"actual_attack_held",Controls.Held(Act.Attack)},{"actual_core_held",Controls.Held(Act.Core)},
            {"selected_core",hero.CoreSelected},{"whirlwind_channeling",hero.WhirlwindChanneling},{"hero_busy",hero.Busy},{"darius_basic_identity",hero.DariusBasicPresentation004},{"pose_recovery_remaining",DiagField(hero,"poseRecovery")},{"attack_timer_remaining",hero.attackTimer},
            {"actual_source_idle",actualIdle},{"candidate_visible",visible},{"actual_neutral_animation",neutral},{"modern_locomotion_requested",modern},{"lifecycle_mode",pose!=null&&pose.TryGetValue("lifecycle_mode",out object mode)?mode:null},{"lifecycle_settled",pose!=null&&pose.TryGetValue("lifecycle_settled",out object settled)?settled:null},{"lifecycle_active",pose!=null&&pose.TryGetValue("lifecycle_active",out object active)?active:null},
            {"fresh_baseline_texture_bindings",freshTextures},{"actual_clip",hero.AnimDebug.Split(' ')[0]},{"physical_root_world",DiagVector(hero.Position)},{"physical_cast_origin_world",DiagVector(hero.CastOrigin)},{"visible_hammer_head_world",AnimationDariusPreview004.TryHammerHead(hero,out Vector2 head)?DiagVector(head):null},
            {"near_sole_world_from_rig_source",Candidate("near_sole_source")},
            {"far_sole_world_from_rig_source",Candidate("far_sole_source")},
            {"actual_basic_release",release},{"release_root_world_at_sample",release?DiagVector(diagReleaseRoot):null},{"release_physical_origin_world_at_sample",release?DiagVector(diagReleaseRoot+diagReleaseLocalSocket):null},{"release_visible_head_world_at_sample",release&&diagReleaseHammerHead.HasValue?DiagVector(diagReleaseHammerHead.Value):null},
            {"charging_fx_count",charging?.Count??0},{"point_limit","rig source landmarks transformed by actual body; visibility/planting/FX pixels require original review. Core fields are input/channel state, not an ability-ready API."}};
    }
    /// <summary>
    /// Only the two crowded scenarios pass true as the third setup argument; a missing hero ends
    /// the capture before any frame.
    /// </summary>
    IEnumerator DiagCapture(string kind,string scenario){Time.captureFramerate=30;yield return DiagSetup(kind,scenario,scenario=="crowded"||scenario=="cyclone_crowded");if(hero==null)yield break;
        // Only this scenario gets a fresh gate here, and it is finished after the loop.
        if(scenario=="bitsy_bite_W")diagCompanion005Gate=new CompanionCaptureGate005();
        // Frame counts default to 60 and later assignments override earlier ones: 90 for the three
        // W scenarios, 120 for the turn scenarios, 180 for cyclone and release boundaries, 360 for
        // standing turns, which is eight 45-frame segments.
        int frames=scenario=="enemy_attack_W"||scenario=="bitsy_bite_W"||scenario=="hero_attack_W"?90:60;if(scenario=="moving_attack_turns"||scenario=="backstep_attack_turns")frames=120;if(scenario=="cyclone_crowded")frames=180;if(scenario=="standing_attack_turns")frames=360;if(scenario=="standing_release_boundaries")frames=180;
        HashSet<int> boundaryReleases=new HashSet<int>();
        // One set of observed pose indices and one begin and release flag per direction index, 0
        // to 7, matching segment i/45 in the standing scenario.
        HashSet<int>[] standingSeen=new HashSet<int>[8];bool[] standingReleaseSeen=new bool[8],standingBeginSeen=new bool[8];HashSet<string> standingCarrySeen=new HashSet<string>();for(int v=0;v<8;v++)standingSeen[v]=new HashSet<int>();
        float startHp=hero.hp;
        // Scripted input gets the elapsed time i/30.0 in seconds; the two cast frames are 28 and
        // 65 for codebreaker and 20 and 50 for every other kind.
        for(int i=0;i<frames;i++){DiagInput(scenario,i/30.0);int crackBite=kind=="codebreaker"?28:20,guardCounter=kind=="codebreaker"?65:50;
            // The cast is issued before the yield so it is handled by the next ordinary update:
            // slot 0 on the first cast frame, slot 1 on the second; each attempt is logged and
            // must be accepted.
            if(scenario=="hero_attack_W"){if(i==crackBite||i==guardCounter){int slot=i==crackBite?0:1;bool accepted=hero.Cast(slot);diagCommands.Add(new Dictionary<string,object>{{"hero",kind},{"scenario",scenario},{"frame_before_next_tick",i},{"action","Cast"},{"slot",slot},{"accepted",accepted}});Check(accepted,"animation diagnostic real Cast accepted "+kind+"/"+slot);}}
            yield return null;Check(!hero.dead&&mode==GameMode.Play,"animation diagnostic remains a live fixture "+scenario);
            // Only frames where a release was recorded for this hero on the current engine frame
            // are examined.
            if(scenario=="standing_release_boundaries"&&hero==diagReleaseActor&&diagReleaseEngineFrame==Time.frameCount){
                // Segment is i/45, e.g. frame 100 is segment 2. When the preview is applied,
                // sampled and rendered ownership must agree; a sampled candidate must keep its
                // socket within 0.01 of cast origin minus position and render W index 6.
                int m=i/45;boundaryReleases.Add(m);SpriteRenderer body=DiagField(hero,"body") as SpriteRenderer;bool sampled=AnimationStandingPreview003.IsFrame(diagReleaseSprite),rendered=body!=null&&AnimationStandingPreview003.IsFrame(body.sprite);Check(!AnimationStandingPreview003.Applied||sampled==rendered,"release boundary socket/body candidate ownership agrees segment="+m);if(sampled){Check(Vector2.Distance(diagReleaseLocalSocket,hero.CastOrigin-hero.Position)<.01f,"release boundary candidate local socket remains the actual sampled socket segment="+m);Check(body!=null&&AnimationStandingPreview003.TryFrame(body.sprite,out string sreleaseView,out int sreleaseIndex)&&sreleaseView=="W"&&sreleaseIndex==6,"release boundary candidate renders actual W contact6");}
                // One command entry per observed release, with the socket distance recorded even
                // when no candidate was sampled.
                diagCommands.Add(new Dictionary<string,object>{{"scenario",scenario},{"segment",m},{"frame_after_real_tick",i},{"actual_release",true},{"sampled_candidate",sampled},{"rendered_candidate",rendered},{"local_socket_delta_world",Vector2.Distance(diagReleaseLocalSocket,hero.CastOrigin-hero.Position)},{"input_limit","scripted genuine held Basic plus move/stop near release, no manual event/actor ticking"}});
            }
            // Every frame must keep Core 3 at rank 2; channelling must be on for the first 120
            // frames and off afterwards, when the whirlwind child, found even if inactive, must be
            // deactivated.
            if(scenario=="cyclone_crowded"){Check(hero.CoreSelected==3&&hero.tree.CoreRank(3)==2,"Cyclone capture keeps the selected upgraded Core");Check(hero.WhirlwindChanneling==(i<120),"Cyclone capture observes actual held/released channel frame "+i);if(i>=120){WhirlwindVfx releasedSurface=hero.GetComponentInChildren<WhirlwindVfx>(true);Check(releasedSurface!=null&&!releasedSurface.gameObject.activeSelf,"Released Cyclone capture contains no persistent visual pool");}}
            // For paladin attacks while walking, the body must show either an applied Darius Basic
            // frame or the baseline texture named paladin_moving.
            if(kind=="paladin"){if((scenario=="moving_attack_turns"||scenario=="backstep_attack_turns")&&hero.AnimDebug.StartsWith("attack_")&&hero.WalkingPose){SpriteRenderer body=DiagField(hero,"body") as SpriteRenderer;bool modern=body!=null&&AnimationDariusPreview004.IsFrame(body.sprite);Check(modern?AnimationDariusPreview004.Applied&&hero.DariusBasicPresentation004:body!=null&&body.sprite.texture.name=="paladin_moving","Actual moving Darius uses the requested W Basic hierarchy or reviewed baseline equipment/leg composite");}}
            // Each 45-frame segment targets one direction, e.g. frame 200 falls in part 4 and
            // expects Dirs.Names[4].
            if(scenario=="standing_attack_turns"){int part=i/45;string expected=Dirs.Names[part];SpriteRenderer body=DiagField(hero,"body") as SpriteRenderer;bool candidate=body!=null&&AnimationStandingPreview003.TryFrame(body.sprite,out string candidateView,out int candidateIndex);
                // While idle with the preview applied, the idle clip for the current facing must
                // have exactly one frame and the body must show it; that direction is then
                // recorded as seen.
                if(hero.AnimDebug.StartsWith("idle_")&&AnimationStandingPreview003.Applied)if(AnimationStandingPreview003.TryClip(DiagField(hero,"sprites") as SpriteSet,"idle",Dirs.Names[V.DirIndex(hero.facing)],false,out Clip restIdle)){Check(body!=null&&restIdle.frames.Length==1&&body.sprite==restIdle.frames[0],"standing photographed idle uses the exact owned carry Sprite: "+Dirs.Names[V.DirIndex(hero.facing)]);standingCarrySeen.Add(Dirs.Names[V.DirIndex(hero.facing)]);}
                // Eight frames into each segment the held Basic must already have begun, with a
                // positive attack animation and an attack clip.
                if(i%45==8){standingBeginSeen[part]=hero.attackAnim>0f&&hero.AnimDebug.StartsWith("attack_");Check(standingBeginSeen[part],"standing all8 genuine held Basic begins view="+expected);diagCommands.Add(new Dictionary<string,object>{{"hero",kind},{"scenario",scenario},{"frame_after_real_tick",i},{"input","one held BotInput.attack pulse"},{"actual_begin",standingBeginSeen[part]},{"expected_direction",expected},{"actual_attack_facing",Dirs.Names[V.DirIndex(hero.attackFacing)]}});}
                // During an attack the facing must match the segment; a candidate frame must also
                // match that direction, have a finite foot height and a body local offset under
                // 0.001, and on release must be index 6.
                if(hero.AnimDebug.StartsWith("attack_")){Check(Dirs.Names[V.DirIndex(hero.attackFacing)]==expected,"standing actual attackFacing view="+expected);Check(!AnimationStandingPreview003.Requested||candidate,"requested standing candidate actually visible view="+expected);if(candidate&&AnimationStandingPreview003.TryFrame(body.sprite,out string observedView,out int observedIndex)){Check(observedView==expected,"standing candidate actual source view="+expected+" observed="+observedView);Check(!float.IsNaN(hero.VisualFootHeight)&&!float.IsInfinity(hero.VisualFootHeight),"standing authored ground anchor registered");Check(body.transform.localPosition.sqrMagnitude<.000001f,"standing candidate no generic foot lunge");standingSeen[part].Add(observedIndex);if(AnimationStandingPreview003.ReleasedThisFrame(hero)){Check(observedIndex==6,"actual release frame and socket sample use authored contact6");standingReleaseSeen[part]=observedIndex==6;}}}}
            yield return DiagShot();
            // Checked after the shot so the photographed frame itself, not only the pre-shot
            // state, shows contact 6 for the segment's direction.
            if(scenario=="standing_attack_turns"&&AnimationStandingPreview003.ReleasedThisFrame(hero)){SpriteRenderer capturedBody=DiagField(hero,"body") as SpriteRenderer;Check(capturedBody!=null&&AnimationStandingPreview003.TryFrame(capturedBody.sprite,out string capturedView,out int capturedIndex)&&capturedView==Dirs.Names[i/45]&&capturedIndex==6,"photographed actual release contact6");}
            // diagFrame counts samples across phases and feeds time values in other records.
            diagFrame++;
        }
        // Observed indices are copied and sorted per direction; every direction must have begun a
        // Basic, and when the preview is requested must also have shown a contact-6 release.
        if(scenario=="standing_attack_turns"){List<object> coverage=new List<object>();for(int part=0;part<8;part++){List<int> observed=new List<int>(standingSeen[part]);observed.Sort();Check(standingBeginSeen[part],"standing actual Basic observed for "+Dirs.Names[part]);Check(!AnimationStandingPreview003.Requested||standingReleaseSeen[part],"standing actual candidate contact captured for "+Dirs.Names[part]);
            coverage.Add(new Dictionary<string,object>{{"direction",Dirs.Names[part]},{"observed_candidate_pose_indices",observed},{"observed_distinct_candidate_cells",observed.Count},{"actual_basic_begin",standingBeginSeen[part]},{"actual_contact6_release_seen",standingReleaseSeen[part]}});}
            diagPhases.Add(new Dictionary<string,object>{{"hero",kind},{"scenario",scenario},{"phase","actual_standing_candidate_coverage"},{"views",coverage},{"actual_stationary_carry_views_seen",new List<string>(standingCarrySeen)},{"coverage_limit","source96 validated cells,11 distinct per view; normal30Hz may skip anticipation/recovery cells. Observed lists alone are capture proof."}});}
        // 180 frames divided into 45-frame segments gives four segments, and each must have
        // produced a release.
        if(scenario=="standing_release_boundaries")Check(boundaryReleases.Count==4,"all four real release-boundary segments observed");
        // Each gate failure becomes its own failed check prefixed "Bitsy005 ".
        if(scenario=="bitsy_bite_W"){var failures=diagCompanion005Gate.Finish(AnimationCompanionPreview005.Requested,AnimationCompanionPreview005.Applied);foreach(string f in failures)Check(false,"Bitsy005 "+f);}
        // Clears movement and attack but removes only Core from the held set, leaving other held
        // actions as they are.
        diagBot.move=Vector2.zero;diagBot.attack=false;diagBot.held.Remove(Act.Core);
        // HP change is final minus starting HP, so damage taken is negative; simulated seconds is
        // frames divided by 30, e.g. 90 frames gives 3.
        diagPhases.Add(new Dictionary<string,object>{{"hero",kind},{"scenario",scenario},{"phase","capture"},{"frames",frames},{"capture_framerate",30},{"simulated_video_seconds",frames/30.0},{"origin",DiagVector(diagOrigin)},{"hero_hp_change",hero.hp-startHp},{"performance_claim",false},{"telemetry_limit","sampled real sprite/action/projectile/HP state after normal Update; not instrumented authoritative event counts; same-frame born-and-retired projectiles can be absent"}});
    }
    /// <summary>
    /// Every kind gets four core recipes, four slot recipes and one slot-4 return recipe, nine in
    /// all; angela adds two, paladin one and codebreaker two.
    /// </summary>
    static List<DiagCombatRecipe> DiagCombatRecipes(string kind){
        var recipes=new List<DiagCombatRecipe>{new DiagCombatRecipe{name="combat_core0_standing_W",core=0},new DiagCombatRecipe{name="combat_core0_moving_W",core=0,moving=true},new DiagCombatRecipe{name="combat_core1_moving_W",core=1,moving=true},new DiagCombatRecipe{name="combat_core2_standing_W",core=2}};
        // Slots 0 to 3, with only slot 2 run while moving.
        for(int s=0;s<4;s++)recipes.Add(new DiagCombatRecipe{name="combat_slot"+s+"_W",slot=s,moving=s==2});
        // Return length depends on kind: 360 frames for lyra, 300 for paladin, 150 for codebreaker
        // and 270 for any other.
        recipes.Add(new DiagCombatRecipe{name=kind=="lyra"?"combat_mech_fire_overdrive_return_W":"combat_ultimate0_return_W",slot=4,frames=kind=="lyra"?360:kind=="paladin"?300:kind=="codebreaker"?150:270});
        // Branches 1 and 2 of the slot-4 ability each get their own 270-frame recipe.
        if(kind=="angela")for(int b=1;b<3;b++)recipes.Add(new DiagCombatRecipe{name="combat_ultimate"+b+"_return_W",slot=4,branch=b,frames=270});
        // Paladin's extra recipe combines Core 3, branch 1 and the guard-cyclone flag for 180
        // frames.
        if(kind=="paladin")recipes.Add(new DiagCombatRecipe{name="combat_guard_held_cyclone_release_W",core=3,branch=1,guardCyclone=true,frames=180});
        // Codebreaker adds a 150-frame combo recipe and a 180-frame slot-1, branch-1 guard-counter
        // recipe.
        if(kind=="codebreaker"){recipes.Add(new DiagCombatRecipe{name="combat_connected_basic_combo_W",combo=true,frames=150});recipes.Add(new DiagCombatRecipe{name="combat_telegraph_guard_counter_W",slot=1,branch=1,guardCounter=true,frames=180});}return recipes;}
}
}
