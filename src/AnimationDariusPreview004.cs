/*
 * Runs an opt-in replacement presentation for the player paladin, enabled by command-line flags,
 * after first checking that the published paladin sprite atlas has the exact expected layout.
 * AdvanceTravel builds a signed distance phase from horizontal movement, while BeginAction and
 * NotifyRelease drive the presentation clock for genuine Basic attacks. TryFrame decides each
 * frame whether the hero is in scope and renders into a Visual sprite, and SyncBindings then binds
 * the real SpriteRenderers to it or restores them. All state is static and tied to a single owner
 * actor, and Detach and the quitting handler put the baseline sprites back and dispose the
 * renderer and package. A receipt dictionary holds status and counters, and callers get copies of
 * it through Receipt and Snapshot.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SeltaVik
{
 internal static class AnimationDariusPreview004
 {
 internal static bool Requested { get; private set; }
 internal static bool LocomotionRequested { get; private set; }
 internal static bool ModernRequested => LocomotionRequested;
 internal static bool Applied { get; private set; }
 /// <summary>
 /// True only after at least one render, one bind and one counted Basic release, on top of a
 /// successful load.
 /// </summary>
 internal static bool HasRendered => Applied && totalRenders > 0 && totalBindings > 0 && totalContacts > 0;
 /// <summary>
 /// Callers get a shallow copy so they cannot change the internal receipt; it is null when neither
 /// flag was given.
 /// </summary>
 internal static Dictionary<string,object> Receipt => receipt == null ? null : new Dictionary<string,object>(receipt);
 static Dictionary<string,object> receipt;
 const float Scale = 0.6725885f;
 const float Stride = 102.564f;
 static string directory;
 static string argumentError;
 static bool attempted;
 static bool rejected;
 /// <summary>
 /// Starts true. AdvanceTravel clears it on a jump, a non-finite step or vertical travel, and
 /// TryFrame then refuses the hero until a purely horizontal step sets it again.
 /// </summary>
 static bool travelCompatible = true;
 static SpriteSet source;
 static DariusPackage004 package;
 static DariusContinuousRenderer004 renderer;
 static DariusPresentationClock004 clock;
 static Actor owner;
 static Actor actionActor;
 static Actor phaseActor;
 static long eventId;
 static long totalRenders;
 static long totalBindings;
 static long totalContacts;
 static long scopeExits;
 static double signedPhase;
 static string scopeReason = "not_sampled";
 static bool bound;
 static bool lifecycleActive;
 /// <summary>
 /// -1 means the lifecycle has not advanced since it was last reset; TryFrame uses it to advance at
 /// most once per frame.
 /// </summary>
 static int lastLifecycleFrame = -1;
 /// <summary>
 /// Records the frame and delta of the last accepted travel step, so a lifecycle reset on that same
 /// frame can back the step out.
 /// </summary>
 static int actualTravelFrame = -1;
 static UnityEngine.Vector2 actualTravelDelta;
 static Sprite baselineBody, baselineOutline, baselineShadow;
 static SpriteRenderer body, outline, shadow;
 /// <summary>
 /// The flags are read once. The locomotion flag alone also sets Requested. A bad directory
 /// argument is stored rather than thrown, and TryLoad later turns it into a rejection.
 /// </summary>
 static AnimationDariusPreview004()
 {
 string[] commandLine = Environment.GetCommandLineArgs();
 LocomotionRequested = Array.IndexOf(commandLine, "--animation-darius-locomotion-preview") >= 0;
 Requested = LocomotionRequested || Array.IndexOf(commandLine, "--animation-darius-preview") >= 0;
 if (!Requested) return;
 receipt = new Dictionary<string,object>
 {
 ["status"] = "requested_not_loaded",
 ["scope"] = LocomotionRequested
 ? "native paladin W quiet/walk/settle/genuine Basic; 21 continuous fixed surfaces" : "native paladin genuine Basic W only; continuous fixed parts",
 ["baseline_mutated"] = false
 };
 try { directory = DariusPackage004.RequestedDirectory(commandLine); }
 catch (Exception exception) { argumentError = exception.Message; }
 }
 /// <summary>
 /// A false condition becomes an exception carrying the reason, which the catch blocks pass to
 /// Reject.
 /// </summary>
 static void Need(bool condition, string reason) { if (!condition) throw new InvalidOperationException(reason); }
 /// <summary>
 /// Requires all 40 clips (8 directions × 5 names). Each frame must sit at column d and row
 /// rows[c][i], with y counted up from the atlas bottom. For example, walk W (d=2) frame 2 uses row
 /// 2, so its rect is (512, 3072-3*256=2304, 256, 256).
 /// </summary>
 internal static void ValidateBaseline(SpriteSet set)
 {
 Need(set != null && set.rendered && !set.lumaKey && Mathf.Abs(set.scale - Scale) < 0.00001f, "wrong published paladin route/scale");
 Texture2D atlas = Resources.Load<Texture2D>("characters/rendered/paladin/atlas");
 Need(atlas != null && atlas.name == "atlas" && atlas.width == 2048 && atlas.height == 3072, "missing/wrong published paladin atlas");
 string[] names = { "idle","walk","attack","hurt","death" };
 string[] dirs = { "S","SW","W","NW","N","NE","E","SE" };
 int[] counts = { 1,8,8,1,1 };
 // Walk frames share rows in pairs, and attack frames 2 to 5 all read row 6.
 int[][] rows = { new []{0},new []{1,1,2,2,3,3,4,4},new []{5,5,6,6,6,6,7,7},new []{8},new []{9} };
 for (int d = 0; d < 8; d++) for (int c = 0; c < names.Length; c++)
 {
 Need(set.TryGetExact(names[c], dirs[d], out Clip clip) && clip != null && clip.frames != null && clip.frames.Length == counts[c], "wrong exact paladin clip");
 for (int i = 0; i < clip.frames.Length; i++)
 {
 Sprite sprite = clip.frames[i]; int row = rows[c][i];
 Need(sprite != null && sprite.texture == atlas && sprite.pixelsPerUnit == 1f
 && sprite.rect == new Rect(d*256, 3072-(row+1)*256, 256,256) && sprite.pivot == new Vector2(128,24), "wrong published paladin source geometry: " + dirs[d] + "/" + names[c] + " frame " + i);
 Need(set.Emissive(sprite) == null, "unsupported paladin emissive companion");
 }
 }
 }
 /// <summary>
 /// Runs at most once, for the paladin kind only. attempted is set before the try, so a failed load
 /// is never retried. Only a successful load subscribes the quitting handler.
 /// </summary>
 internal static void TryLoad(SpriteSet set, string kind)
 {
 if (!Requested || kind != "paladin" || attempted) return;
 attempted = true;
 try
 { Need(argumentError == null, argumentError); ValidateBaseline(set); package = DariusPackage004.Load(directory, LocomotionRequested); source = set;
 clock = new DariusPresentationClock004();
 Applied = true; receipt["status"] = "validated_not_visible"; receipt["manifest_sha256"] = package.ManifestHash;
 receipt["baseline_route"] = "published paladin rendered atlas; exact40 clips; PPU1/pivot128,24";
 receipt["expected_baseline_atlas_sha256_offline"] = "be47e748b68aed68c54c15b599753af4d394aaee81d6e7112d193d456a10f9a3";
 receipt["expected_baseline_manifest_sha256_offline"] = "9a72d6ae557d42968c046c90a7a79fbd11eaf927bd063e525ed47361787afc1d";
 receipt["runtime_identity_limit"] = "runtime validates exact Resource reference/dimensions/geometry; build helper must verify asset byte hashes";
 receipt["parts_rgba_capacity_bytes"] = package.ActualPartsRgbaCapacityBytes;
 receipt["first_actor_texture_capacity_bytes"] = package.ActualPartsRgbaCapacityBytes + 4718592L;
 receipt["memory_limit"] = "capacity only, not measured engine allocations or rendered performance";
 Application.quitting += ShutdownForReview; }
 catch (Exception exception) { Reject(exception); }
 }
 /// <summary>
 /// rejected is never cleared, so every later TryFrame returns false and the baseline sprites stay
 /// in use.
 /// </summary>
 static void Reject(Exception error)
 { rejected = true; Applied = false; if (receipt != null) { receipt["status"]="rejected_baseline_retained"; receipt["reason"]=error.Message; } Debug.LogWarning("ANIMATION_DARIUS004_REJECT: "+error.Message); }
 /// <summary>
 /// Each genuine Basic gets a new eventId, which NotifyRelease passes back to the clock. Any other
 /// player-paladin action cancels a pending Basic presentation.
 /// </summary>
 internal static void BeginAction(Actor actor) { if (!Applied || actor == null || actor.kind != "paladin" || !actor.isPlayer) return; actionActor = actor; if (actor is Hero hero && hero.DariusBasicPresentation004) clock.BeginActualBasic(++eventId); else clock.CancelActualBasic(); }
 /// <summary>
 /// Only slot -1 from the hero that began the action counts. Each such release raises
 /// totalContacts, which HasRendered requires.
 /// </summary>
 internal static void NotifyRelease(Hero hero, int actualSlot) { if (!Applied || hero != actionActor || actualSlot != -1 || !hero.DariusBasicPresentation004) return; clock.ReleaseActualBasic(eventId, Time.frameCount); totalContacts++; }
 internal static void AdvanceTravel(Actor actor, Vector2 delta)
 {
 if (!Applied || actor == null || !actor.isPlayer || actor.kind != "paladin" || actor.game == null || actor != actor.game.hero) return;
 // When a different hero arrives, the phase restarts at zero and travel is treated as compatible
 // again.
 if (phaseActor != actor) { phaseActor = actor; signedPhase = 0; travelCompatible = true; }
 // W distance phase is -x/102.564. Any non-finite, discontinuous, or non-horizontal movement closes the isolated exact-source scope.
 if (float.IsNaN(delta.x) || float.IsNaN(delta.y) || float.IsInfinity(delta.x) || float.IsInfinity(delta.y) || Mathf.Abs(delta.x) > 25.641f || Mathf.Abs(delta.y) > 25.641f)
 { travelCompatible = false; scopeReason = "teleport_or_nonfinite_travel"; return; }
 // Steps larger than 25.641 on either axis, a quarter of the stride, were rejected above; accepted
 // steps are remembered here for the lifecycle reset in TryFrame.
 actualTravelFrame = Time.frameCount; actualTravelDelta = delta;
 // Moving left raises the phase. With delta.x = -10.2564, the phase grows by 0.1. The divisor is
 // the float Stride widened to double.
 signedPhase -= delta.x / 102.56400299072266;
 // Vertical drift up to 0.001 is tolerated. A larger vertical component keeps the hero out of
 // scope until a later horizontal step.
 travelCompatible = Mathf.Abs(delta.y) <= .001f;
 }
 internal static bool TryFrame(Actor actor,SpriteSet set,float scale,float stride,string state,string view,bool moving,Sprite freshBody,Sprite freshOutline,Sprite freshShadow,out Sprite visual,float presentationDelta=0)
 {
 visual=null;bool basic=actor is Hero basicHero&&basicHero.DariusBasicPresentation004;
 // Applies only in locomotion mode, and only with no dash, protocol or whirlwind. attack is
 // accepted only when it is a genuine Basic; idle and walk are accepted only when the hero is not
 // busy.
 bool supported=LocomotionRequested?(actor is Hero h&&h.dashTime<=0&&!h.InProtocol&&!h.WhirlwindChanneling&&(state=="attack"?basic:(state=="idle"||state=="walk")&&!h.Busy)):false;
 // For the owner, leaving scope counts an exit only while bound. It also deactivates the
 // lifecycle, so the next in-scope frame resets it.
 if(!Applied||rejected||actor==null||!(actor is Hero)||(LocomotionRequested?!supported:!basic)||!actor.isPlayer||actor.game==null||actor!=actor.game.hero||(!LocomotionRequested&&state!="attack")||view!="W"||actor.dead||actor.stagger>0||actor.impactPause>0||!travelCompatible)
 { if(owner!=null&&owner==actor){ if(bound)scopeExits++; lifecycleActive=false;lastLifecycleFrame=-1;scopeReason=view!="W"?"outside_W":"outside_genuine_basic_or_supported_travel";} return false; }
 try
 { Need(ReferenceEquals(set,source) && Mathf.Abs(scale-Scale)<0.00001f && Mathf.Abs(stride-Stride)<0.001f, "actor source/scale/stride changed");
 // The renderer is built lazily on the first in-scope frame. A different actor while an owner
 // exists throws, which rejects the whole preview.
 if (owner != actor) { Need(owner == null, "second live Darius player not supported"); Shader shader = Resources.Load<Shader>("animation_review004/DariusContinuous004"); renderer = new DariusContinuousRenderer004(package, shader); owner = actor; }
 // The fresh baseline sprites are kept so Detach can restore exactly what the game last supplied.
 baselineBody=freshBody;baselineOutline=freshOutline;baselineShadow=freshShadow;renderer.SignedPhase=signedPhase;
 float normalized = clock.ResolveForRender(Time.frameCount,basic,actor.attackAnim,actor.attackLength,actor.releaseFraction);
 // If travel happened this frame, the reset starts at the pre-step root and phase so the following
 // Advance replays the step. For example, at x=100 with delta.x=-5, the root resets to 105 and the
 // phase to signedPhase-0.0488, which is the phase before the step.
 if(LocomotionRequested){if(!lifecycleActive){Vector2 delta=actualTravelFrame==Time.frameCount&&presentationDelta>0?actualTravelDelta:Vector2.zero;renderer.Lifecycle.Reset(actor.Position.x-delta.x,signedPhase+delta.x/102.56400299072266);lifecycleActive=true;lastLifecycleFrame=-1;}
 // presentationDelta of zero or less never advances the lifecycle, and repeated calls in one frame
 // advance it only once.
 if(presentationDelta>0&&lastLifecycleFrame!=Time.frameCount){renderer.Lifecycle.Advance(actor.Position.x,signedPhase,moving,presentationDelta);lastLifecycleFrame=Time.frameCount;}
 renderer.RenderLifecycle(normalized,basic);}else renderer.Render(normalized,moving);
 totalRenders++;
 visual = renderer.Visual; scopeReason=LocomotionRequested?"candidate_W_"+renderer.Lifecycle.Mode+(basic?"_basic":""):"candidate_W_basic"; receipt["status"]="visible_opt_in";
 return true;
 }
 catch(Exception error){Reject(error);return false;}
 }
 /// <summary>
 /// Identifies a sprite by reference to the renderer's current Visual, not by content.
 /// </summary>
 internal static bool IsFrame(Sprite sprite) => renderer != null && sprite != null && sprite == renderer.Visual;
 /// <summary>
 /// Yields a world point only while the body actually shows the renderer's frame for a
 /// Basic-presenting hero.
 /// </summary>
 internal static bool TryHammerHead(Actor actor, out Vector2 world)
 {
 world = Vector2.zero;
 if (!Applied || rejected || actor != owner || body == null || !IsFrame(body.sprite) || !(actor is Hero hero) || !hero.DariusBasicPresentation004) return false;
 Vector2 source = renderer.Pose.Head;
 // Converts source pixels, with y pointing down, into body-local units at PPU 1 with pivot
 // (128,24). Since 232 = 256-24, a head at (128,232) maps to the local origin.
 world = body.transform.TransformPoint(new Vector3(source.x-128, 232-source.y, 0));
 return true;
 }
 internal static bool UsesMovingStance => renderer != null && (LocomotionRequested ? renderer.Lifecycle.Mode != "quiet" : renderer.MovingStanceLatched);
 /// <summary>
 /// Binds only while the body shows the Visual. Otherwise it restores the renderers once, using the
 /// sprites currently on them, and clears bound.
 /// </summary>
 internal static void SyncBindings(Actor actor,SpriteRenderer actualBody,SpriteRenderer actualOutline,SpriteRenderer actualShadow)
 {
 if (renderer == null || actor != owner) return;
 body = actualBody; outline = actualOutline; shadow = actualShadow;
 if (IsFrame(actualBody.sprite)) { renderer.Bind(body, outline, shadow); bound = true; totalBindings++; }
 else if (bound) { renderer.Restore(body, body.sprite, outline, outline != null ? outline.sprite : null, shadow, shadow != null ? shadow.sprite : null); bound = false; }
 }
 /// <summary>
 /// Returns null unless a flag was given. Pose and material details are added only for the owner.
 /// </summary>
 internal static Dictionary<string,object> Snapshot(Actor actor)
 {
 if(!Requested)return null;
 Dictionary<string,object>state=Receipt??new Dictionary<string,object>();
 bool visible=owner==actor&&body!=null&&IsFrame(body.sprite);
 state["actual_visible"]=visible;
 state["total_render_calls"]=totalRenders;state["total_bind_calls"]=totalBindings;
 state["actual_basic_release_calls"]=totalContacts;state["scope_exits"]=scopeExits;
 state["scope_reason"]=scopeReason;state["signed_distance_phase"]=signedPhase;
 state["actual_release_frame"]=clock!=null&&clock.ReleasedThisFrame(Time.frameCount);
 state["signature_limit"]="proxy sprite is transparent geometry; pose and actual RT binding are separate render signatures";
 if(renderer==null||owner!=actor)return state;
 DariusPose004 pose=renderer.Pose; var block=new MaterialPropertyBlock();
 // A missing renderer counts as matching. Otherwise it checks whether its property-block _MainTex
 // is the render surface.
 bool Matches(SpriteRenderer r){if(r==null)return true;r.GetPropertyBlock(block);return block.GetTexture("_MainTex")==renderer.Surface;}
 state["candidate_locomotion008"]=LocomotionRequested;
 state["part_count"]=package.Parts.Length;
 if(LocomotionRequested){state["lifecycle_mode"]=renderer.Lifecycle.Mode;state["lifecycle_settled"]=renderer.Lifecycle.Mode=="quiet";
 state["lifecycle_active"]=lifecycleActive;state["lifecycle_positive_advances"]=renderer.Lifecycle.PositiveAdvances;
 state["lifecycle_root_x"]=renderer.Lifecycle.RootX;state["presentation_distance_phase"]=renderer.Lifecycle.PresentationPhase;}
 state["canonical_time"]=pose.Time; state["wrapped_phase"]=pose.Phase; state["moving_stance_latched"]=renderer.MovingStanceLatched;
 state["near_sole_source"]=new List<object>{pose.Near.Sole.x,pose.Near.Sole.y}; state["far_sole_source"]=new List<object>{pose.Far.Sole.x,pose.Far.Sole.y};
 state["near_planted"]=pose.Near.Planted; state["far_planted"]=pose.Far.Planted;
 state["wrist_source"]=new List<object>{pose.Wrist.x,pose.Wrist.y};state["hammer_head_source"]=new List<object>{pose.Head.x,pose.Head.y};
 state["max_fixed_bone_error_source"]=Mathf.Max(pose.ArmResidual,Mathf.Max(pose.Near.Residual,pose.Far.Residual));
 state["render_texture"]=renderer.Surface != null ? renderer.Surface.name : null;
 state["body_maintex_is_surface"]=Matches(body);state["outline_maintex_is_surface"]=Matches(outline);state["shadow_maintex_is_surface"]=Matches(shadow);
 return state;
 }
 /// <summary>
 /// Ignored for any actor other than the owner. Baseline sprites are restored only while bound,
 /// then the renderer is disposed, and the clock and phase are cleared if this actor held them.
 /// </summary>
 internal static void Detach(Actor actor)
 {
 if(actor!=owner)return;
 if(bound&&renderer!=null) renderer.Restore(body,baselineBody,outline,baselineOutline,shadow,baselineShadow);
 bound=false;
 lifecycleActive=false;lastLifecycleFrame=-1;renderer?.Dispose();renderer=null;owner=null;shadow=null;outline=null;body=null;
 if(actionActor==actor){clock?.CancelActualBasic();actionActor=null;}
 if(phaseActor==actor){phaseActor=null;signedPhase=0;}
 }
 /// <summary>
 /// With Applied cleared, any TryFrame call returns false, so one last UpdateAnimation(0) can fall
 /// back to the baseline. The finally block then detaches, disposes everything and unsubscribes,
 /// even if that update throws.
 /// </summary>
 internal static void ShutdownForReview()
 {
 Applied=false; // entity Detach still runs explicitly, but no further logical update can re-enter.
 try { if (owner != null) owner.UpdateAnimation(0f); }
 finally { if (owner != null) Detach(owner); renderer?.Dispose(); renderer=null; package?.Dispose(); package=null; source=null; clock=null;
 Application.quitting -= ShutdownForReview; if(receipt!=null&&!rejected)receipt["status"]="shutdown_baseline_restored"; }
 }
 }
}
