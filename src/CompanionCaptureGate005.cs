/*
 * Collects evidence from a series of photographs of one companion bite, where each photograph
 * comes with a snapshot whose "rendered" dictionary describes the engine frame. Observe is called
 * once per photograph: it records which frames showed a windup crossing, actual damage and a
 * matching contact pose, and returns per-photograph rejections when the check was requested.
 * Finish then judges the accumulated frame sets as a whole, and Receipt summarises them. All three
 * share the photograph counter, the frame and pose sets, and the observation log.
 */
using System.Collections.Generic;
namespace SeltaVik{internal sealed class CompanionCaptureGate005{internal int Photographs{get;private set;}readonly HashSet<int>crossingFrames=new HashSet<int>(),damageFrames=new HashSet<int>(),contactFrames=new HashSet<int>(),poses=new HashSet<int>();readonly List<object>observations=new List<object>();
/// <summary>
/// True only for a non-null row holding a boxed bool true under the key; any other type, including
/// the string "true", gives false.
/// </summary>
static bool Flag(Dictionary<string,object>row,string key){object value;return row!=null&&row.TryGetValue(key,out value)&&value is bool v&&v;}
/// <summary>
/// Returns -1 for a null row, a missing key, a null value, or a value Convert.ToInt32 rejects
/// (non-numeric text, overflow), so -1 doubles as the "absent" marker.
/// </summary>
static int Integer(Dictionary<string,object>row,string key){object value;if(row==null||!row.TryGetValue(key,out value)||value==null)return -1;try{return System.Convert.ToInt32(value);}catch{return -1;}}
/// <summary>
/// Null when the row or key is missing or the value is not a string.
/// </summary>
static string Text(Dictionary<string,object>row,string key){object value;return row==null||!row.TryGetValue(key,out value)?null:value as string;}
/// <summary>
/// Photographs is counted before any check, so rejected shots still count. Flags count only when
/// the trace's engine_frame equals engineFrame, so a stale trace adds nothing. Frames go into hash
/// sets, so repeat shots of one frame count once. A contact frame is recorded only when it is also
/// a crossing frame. The observation log stops growing at 1024 entries, while the counters keep
/// going.
/// </summary>
internal List<string>Observe(bool requested,bool packageApplied,int engineFrame,Dictionary<string,object>snapshot,bool actualSpriteMatchesPureSample,bool actualLocalPositionIsAuthored,string originalImage){Photographs++;var rejections=new List<string>();object currentValue;var rendered=snapshot!=null&&snapshot.TryGetValue("rendered",out currentValue)?currentValue as Dictionary<string,object>:null;bool currentTrace=Integer(rendered,"engine_frame")==engineFrame;bool cross=currentTrace&&Flag(rendered,"windup_cross_this_frame"),damage=currentTrace&&Flag(rendered,"actual_damage_this_frame"),candidate=currentTrace&&Flag(rendered,"candidate_visible");int pose=Integer(rendered,"pose");if(cross)crossingFrames.Add(engineFrame);if(damage)damageFrames.Add(engineFrame);if(candidate)poses.Add(pose);bool contact=candidate&&pose==2&&Text(rendered,"action_key")=="bite_W"&&actualSpriteMatchesPureSample&&actualLocalPositionIsAuthored;if(cross&&contact)contactFrames.Add(engineFrame);if(requested){if(!packageApplied||!Flag(snapshot,"instance_applied"))rejections.Add("requested005 package and actual companion instance must be applied");if(snapshot==null||!currentTrace)rejections.Add("requested005 photograph must have current actual Tick trace");if(cross&&!contact)rejections.Add("genuine windup crossing must photograph actual authored W contact2");if(damage&&(!cross||!contact||!Flag(rendered,"actual_damage_contact_render_matches")))rejections.Add("actual damage must share genuine crossing and photographed contact2");}if(observations.Count<1024)observations.Add(new Dictionary<string,object>{{"image",originalImage},{"engine_frame",engineFrame},{"trace_is_current",currentTrace},{"actual_windup_cross",cross},{"actual_damage",damage},{"candidate_visible",candidate},{"pose",pose},{"actual_sprite_matches_pure_sample",actualSpriteMatchesPureSample},{"actual_local_position_is_authored",actualLocalPositionIsAuthored},{"genuine_contact_photographed",cross&&contact}});return rejections;}
/// <summary>
/// Because contact frames are added only on crossing frames, equal counts mean every crossing was
/// photographed in contact; crossings {10,20} with contact only at 10 give 1≠2 and a rejection.
/// </summary>
internal List<string>Finish(bool requested,bool packageApplied){var rejections=new List<string>();if(requested){if(!packageApplied)rejections.Add("requested005 rejection cannot pass candidate diagnostic");if(Photographs==0||crossingFrames.Count==0||contactFrames.Count!=crossingFrames.Count)rejections.Add("requested005 requires genuine photographed W windup crossing/contact2");if(damageFrames.Count==0)rejections.Add("prescribed reachable bitsy_bite_W fixture requires an actual damage observation");}return rejections;}
/// <summary>
/// Poses are copied and sorted ascending; the observation list is placed in the receipt by
/// reference, not copied.
/// </summary>
internal Dictionary<string,object>Receipt(){var poseList=new List<int>(poses);poseList.Sort();return new Dictionary<string,object>{{"photographs",Photographs},{"actual_crossing_frames",crossingFrames.Count},{"actual_damage_frames",damageFrames.Count},{"photographed_contact_frames",contactFrames.Count},{"observed_candidate_pose_indices",poseList},{"original_observations",observations},{"scope","Actual photographed source/trace gate only. Game.Update owns all ticks; no gameplay clocks changed. Four source keys are not proof of native four-key coverage or accepted planting."}};}
}}
