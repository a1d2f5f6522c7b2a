/*
 * Runs a six-second boundary diagnostic for Darius as a coroutine that Game's coroutine runner
 * steps one frame at a time. It sets up a scenario and fixes the frame rate, then for each frame
 * picks a plan segment and drives the bot's movement, Basic and aim from it. Each sampled frame
 * passes through state 2, which checks the live controls and timing and takes a shot, and then
 * state 3, which tallies the captured state into nine per-segment counters. After the last frame
 * it checks each segment, builds a receipt into diagPhases and resets the bot and the diagDarius
 * flags through cjf.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

namespace SeltaVik {
    public partial class Game : MonoBehaviour {
        /// <summary>
        /// Only builds the enumerator in state 0; no setup runs until the first MoveNext.
        /// </summary>
        IEnumerator DiagDariusBoundaries(int rate){return new ie(0){cin=this,rate=rate};}
        sealed partial class ie:IEnumerator<object>,IEnumerator,System.IDisposable {
            int cil;
            object cim;
            public int rate;
            public Game cin;
            DariusReversalCapture cio;
            List<object> cip;
            /// <summary>
            /// Each array has one slot per plan segment, 0 to 8, indexed by diagDariusSegment while
            /// sampling.
            /// </summary>
            int[] ciq,cir,cis,cit,ciu;
            bool[] civ,ciw;
            float[] cix;
            int[] ciy,ciz,cja;
            Vector2 cjb;
            int cjc,cjd;
            DariusBoundaryPlan.Segment cje;
            [System.Diagnostics.DebuggerHidden]
            public ie(int a){cil=a;}
            /// <summary>
            /// Called by MoveNext's finally when an exception escapes, or by a caller that stops
            /// the coroutine early.
            /// </summary>
            [System.Diagnostics.DebuggerHidden]
            void System.IDisposable.Dispose() {
                // Cleanup runs only in states -3, 2 and 3, the states inside the sampling loop.
                switch (cil) { case -3: case 2: case 3:try{}finally{cjf();}break; }
            }
            bool IEnumerator.MoveNext(){
                // Set true before every normal return, so the finally disposes only when an
                // exception leaves the method.
                bool _=false;
                try{
                    switch(cil){
                    // Fixing captureFramerate makes Unity report deltaTime as exactly 1/rate,
                    // which the delta check in state 2 relies on.
                    case 0:cil=-1;cio.bom=cin;Time.captureFramerate=rate;cim=cin.DiagSetup("paladin",cin.diagDariusImmediateReversals?"darius_basic_immediate_reversals":"darius_basic_boundaries",false);cil=1;_=true;return true;
                    // If setup left no hero, the coroutine ends before any diagnostic flags are
                    // set, so there is nothing to reset.
                    case 1:cil=-1;if(cin.hero==null){_=true;return false;}
                        cip=new List<object>();
                        ciq=new int[9];cir=new int[9];cis=new int[9];cit=new int[9];ciu=new int[9];
                        civ=new bool[9];ciw=new bool[9];cix=new float[9];ciy=new int[9];ciz=new int[9];cja=new int[9];
                        cio.soleBounds=new Dictionary<string,object>[9];
                        // The starting position and frame feed the first sample's root delta and
                        // its one-update check.
                        cjb=cin.hero.Position;cjc=Time.frameCount;
                        cin.diagDariusBoundaryActive=true;cin.diagDariusBoundaryRate=rate;cin.diagDariusStartTime=Time.time;cin.diagDariusLastTravelSign=0;cin.diagDariusSignChange=false;cin.diagDariusRootDeltaX=0f;
                        // State -3 marks the sampling loop for Dispose, and break falls through to
                        // the frame loop below.
                        cil=-3;cjd=0;break;
                    case 2:{cil=-3;
                        // Confirms Game is enabled, the hero is alive, the mode is Play, combat is
                        // ready and the diagnostic bot owns input.
                        bool snapshot=cin.enabled&&!cin.hero.dead&&cin.mode==GameMode.Play&&cin.CombatReady&&Controls.Bot==cin.diagBot;
                        cin.Check(snapshot,"Darius boundary live ready Game.Update/input owner");
                        cin.Check(!Controls.Held(Act.Core)&&!cin.hero.WhirlwindChanneling,"Darius Basic boundary never requests Core");
                        cin.Check(Controls.Held(Act.Attack)==cje.Basic&&Vector2.Distance(Controls.Move(),cin.diagBot.move)<.00001f,"Darius boundary actual controls preserve the scheduled held Basic and movement");
                        // Expects exactly one engine frame since cjc was last recorded, so no
                        // sample skips or repeats an update.
                        cin.Check(Time.frameCount==cjc+1,"Darius boundary exactly one engine update per captured sample");
                        cin.Check(System.Math.Abs(Time.deltaTime-1f/rate)<.00001f,"Darius boundary actual capture delta matches selected rate");
                        cin.diagDariusRootDeltaX=cin.hero.Position.x-cjb.x;int sg=DariusBoundaryPlan.TravelSign(cin.diagDariusRootDeltaX);
                        // A zero sign keeps the last sign, so a still frame between westward and
                        // eastward motion still counts as one reversal.
                        cin.diagDariusSignChange=sg!=0&&cin.diagDariusLastTravelSign!=0&&sg!=cin.diagDariusLastTravelSign;if(sg!=0)cin.diagDariusLastTravelSign=sg;cix[cin.diagDariusSegment]+=cin.diagDariusRootDeltaX;
                        // The captured state is cleared before the shot, so state 3 can tell
                        // whether the shot recorded a new one.
                        cjb=cin.hero.Position;cjc=Time.frameCount;cin.diagDariusCapturedState=null;cim=cin.DiagShot();cil=3;_=true;return true;}
                    case 3:{cil=-3;Dictionary<string,object> atom=cin.diagDariusCapturedState;cin.Check(atom!=null,"Darius boundary actual photographed state recorded");
                        // The dictionary keys come from the shot's capture; Convert turns each
                        // boxed value into a bool or an int.
                        if(atom!=null){int sg=cin.diagDariusSegment;ciy[sg]++;bool visible=System.Convert.ToBoolean(atom["candidate_visible"]);bool released=System.Convert.ToBoolean(atom["actual_basic_release"]);
                            if(visible)cir[sg]++;if(System.Convert.ToBoolean(atom["actual_physical_sign_change"]))ciz[sg]++;if(visible&&(atom["lifecycle_mode"] as string)=="reversal_land")cja[sg]++;
                            cin.RecordSoleBounds(sg,"near",atom["near_sole_source"],ref cio);cin.RecordSoleBounds(sg,"far",atom["far_sole_source"],ref cio);if(released)ciq[sg]++;if(released&&visible)ciu[sg]++;
                            // The neutral key is chosen by ModernRequested, so the idle count
                            // means neutral animation in modern mode and source idle otherwise.
                            if(System.Convert.ToBoolean(atom[AnimationDariusPreview004.ModernRequested?"actual_neutral_animation":"actual_source_idle"]))cis[sg]++;cit[sg]+=System.Convert.ToInt32(atom["charging_fx_count"]);
                            string clip=(string)atom["actual_clip"];civ[sg]|=clip=="attack_W";ciw[sg]|=clip=="attack_E";
                            // The neutral tail is the last rate/5 frames of a non-Basic segment;
                            // at rate 30 with EndTenths 30 that is frames 84 to 89.
                            if(!cje.Basic&&cjd>=cje.EndTenths*rate/10-rate/5){
                                if(AnimationDariusPreview004.ModernRequested)cin.Check(System.Convert.ToBoolean(atom["actual_neutral_animation"])&&(!visible||System.Convert.ToBoolean(atom["fresh_baseline_texture_bindings"])),"Darius modern neutral tail records natural lifecycle state without forcing settling to quiet: "+cje.Name);
                                else cin.Check(System.Convert.ToBoolean(atom["actual_source_idle"])&&!visible,"Darius neutral tail proves actual source idle after natural pending/action/recovery end: "+cje.Name);
                            }}
                        // The segment is cleared here and reloaded at the loop head before the
                        // next state 2 reads it.
                        cin.diagFrame++;cje=default(DariusBoundaryPlan.Segment);cjd++;break;}
                    default:_=true;return false;
                    }
                    // Samples 6*rate frames, for example 180 at rate 30, and each frame is yielded
                    // once with a null value.
                    if(cjd<6*rate){
                        cin.diagDariusSegment=DariusBoundaryPlan.AtFrame(cjd,rate);cje=DariusBoundaryPlan.For(cin.diagDariusSegment,cin.diagDariusImmediateReversals);
                        cin.diagBot.move=new Vector2(cje.MoveX,0f);cin.diagBot.attack=cje.Basic;cin.diagBot.held.Clear();cin.diagBot.pressed.Clear();
                        // Aims 400 world units along X from the hero, to the west or east by the
                        // sign of AimX.
                        cin.autoAim=cin.hero.Position+new Vector2(cje.AimX*400f,0f);
                        cim=null;cil=2;_=true;return true;
                    }
                    for(int k=0;k<9;k++){DariusBoundaryPlan.Segment seg=DariusBoundaryPlan.For(k,cin.diagDariusImmediateReversals);
                        // The expected count is the segment length in frames; a 1.0-second segment
                        // at rate 30 gives 30.
                        cin.Check(ciy[k]==(seg.EndTenths-seg.StartTenths)*rate/10,"Darius segment photographed exact frame count "+seg.Name);
                        if(seg.Basic)cin.Check(ciq[k]>0,"Darius genuine held Basic contact observed "+seg.Name);
                        if(seg.Basic&&seg.AimX<0){cin.Check(civ[k],"Darius actual W attack observed "+seg.Name);cin.Check(!AnimationDariusPreview004.Requested||ciu[k]>0,"Darius genuine visible W contact photographed "+seg.Name);}
                        if(!seg.Basic)cin.Check(cis[k]>0,"Darius actual neutral animation observed "+seg.Name);
                        cip.Add(new Dictionary<string,object>{{"segment",seg.Name},{"start_seconds",seg.StartTenths/10.0},{"end_seconds_exclusive",seg.EndTenths/10.0},{"first_frame",seg.StartTenths*rate/10},{"frames",ciy[k]},{"move_x",seg.MoveX},{"aim_x",seg.AimX},{"basic_held",seg.Basic},{"actual_basic_releases",ciq[k]},{"actual_visible_W_contacts",ciu[k]},{"candidate_frames",cir[k]},{"source_idle_frames",cis[k]},{"charging_fx_observations",cit[k]},{"physical_root_delta_x_world",cix[k]},{"actual_W_attack_seen",civ[k]},{"actual_E_attack_seen",ciw[k]},{"actual_physical_sign_changes",ciz[k]},{"photographed_reversal_land_frames",cja[k]},{"source_sole_bounds",cio.soleBounds[k]}});
                    }
                    // The immediate variant expects net travel west, then east, then west over
                    // segments 2 to 4; the other variant expects west in 2, east in 4 and a held
                    // stop in 3.
                    if(cin.diagDariusImmediateReversals){cin.Check(cix[2]<-1f&&cix[3]>1f&&cix[4]<-1f,"Darius immediate variant genuinely reverses W to E backstep then returns W with held Basic");cin.Check(ciz[3]>0&&ciz[4]>0,"Darius immediate variant photographs both genuine physical sign changes");}
                    else{cin.Check(cix[2]<-1f&&cix[4]>1f,"Darius real walking and backstep reverse physical X travel");cin.Check(Mathf.Abs(cix[3])<.01f&&ciq[3]>0,"Darius actual stop while held contains a natural stationary contact");}
                    // Segment 6 must show the E clip with no candidate frames, and segment 7 must
                    // show the candidate visible again.
                    cin.Check(ciw[6]&&cir[6]==0,"Darius actual E fallback uses baseline throughout");cin.Check(!AnimationDariusPreview004.Requested||cir[7]>0&&ciu[7]>0,"Darius W candidate genuinely re-enters after E fallback");
                    cin.diagDariusBoundaryReceipt=new Dictionary<string,object>{{"scenario",cin.diagScenario},{"capture_rate",rate},{"seconds",6},{"frames",cin.diagFrame},{"segments",cip},{"immediate_reversals_requested",cin.diagDariusImmediateReversals},{"sole_bounds_limit","Source-rig coordinates; mathematical floor/support requires separate peer check and painted pixels require original review. A subframe brace may have zero photographed reversal_land frames."},{"modern_locomotion_requested",AnimationDariusPreview004.ModernRequested},{"actual_final_photographed_state",cin.diagDariusCapturedState},{"state_policy","Real BotInput only, Game.Update tick owner. Neutral recovery; no direct actor ticking/casting, private-clock resets, extra combat hold, cadence or movement changes."},{"time_policy","input_time=frame/rate; simulation_time=(frame+1)/rate after its one update. Actual Unity elapsed/delta and engine frame also recorded."},{"acceptance_limit","Fixture/source/binding/landmark gates only. Original normal-rate review must assess idle entry/exit, torso weight, boot visibility/skating, reversal, materials and cosmetic FX. No performance or AAA acceptance."}};
                    // The receipt is also kept on diagDariusBoundaryReceipt, and diagPhases gets
                    // the same dictionary.
                    cin.diagPhases.Add(cin.diagDariusBoundaryReceipt);
                    cjf();_=true;return false;
                }finally{if(!_)((System.IDisposable)this).Dispose();}
            }
            /// <summary>
            /// Setting the state to -1 first makes a later Dispose skip this cleanup.
            /// </summary>
            void cjf(){
                cil=-1;
                cin.diagBot.move=Vector2.zero;cin.diagBot.attack=false;cin.diagBot.held.Clear();cin.diagBot.pressed.Clear();
                // Resetting the rate to 30 and clearing the active flag hands the frame rate and
                // input back from the diagnostic.
                cin.diagDariusBoundaryActive=false;cin.diagDariusBoundaryRate=30;
            }
            /// <summary>
            /// Returns the last yielded value: the setup result, the shot result, or null between
            /// frames.
            /// </summary>
            object IEnumerator<object>.Current {
                [System.Diagnostics.DebuggerHidden]
                get {
                    return cim;
                }
            }
            [System.Diagnostics.DebuggerHidden]
            void IEnumerator.Reset(){
                // The sequence cannot restart; a new run needs a new enumerator from
                // DiagDariusBoundaries.
                throw new System.NotSupportedException();
            }
            object IEnumerator.Current {
                [System.Diagnostics.DebuggerHidden]
                get {
                    return cim;
                }
            }
        }
    }
}
