/*
 * Drives a two-leg lower body through four modes: "quiet" idle breathing, "walk" gait cycling,
 * "settle" stepping back to the quiet stance, and "reversal_land" for a change of travel
 * direction. Advance is the per-frame entry point. It checks each root/phase sample, picks the
 * mode, builds the pose in Lower, lowers the pelvis through Constrain and records world sole
 * velocities. Sample is read-only: it layers timed weights over Lower via Weighted and solves
 * knees, elbow and rigid parts into a 21-part pose. Sample throws until Reset or a first Advance
 * has run.
 */
using System;
using UnityEngine;

namespace SeltaVik
{
    internal sealed class DariusLocomotion008
    {
        internal readonly DariusRigMath004 Rig;
        internal readonly DariusWeight008[] Weights;
        /// <summary>
        /// Quiet stance values in source space, where y grows downward; ToWorld maps y as (232 - y)
        /// * Scale.
        /// </summary>
        internal readonly Vector2 QuietNear, QuietFar, QuietWrist, Neck;
        internal DariusLower008 Lower;
        /// <summary>
        /// Gait phase reported by Sample. Walking and Reset update it; settle and quiet leave it
        /// unchanged.
        /// </summary>
        internal double PresentationPhase;
        /// <summary>
        /// Counts Advance calls with dt &gt; 0 that ran to completion.
        /// </summary>
        internal long PositiveAdvances;
        internal float RootX;
        /// <summary>
        /// Worst IK residual and smallest reach margin from the last Sample.
        /// </summary>
        internal float MaxBoneResidual, MinimumReach;
        /// <summary>
        /// One of "quiet", "walk", "settle" or "reversal_land"; Advance compares against these
        /// exact strings.
        /// </summary>
        internal string Mode="quiet";
        /// <summary>
        /// World-space soles from the current and previous Advance. Their difference over dt gives
        /// the velocities BeginReverse uses as the launch speed of the airborne foot.
        /// </summary>
        private Vector2 nearWorld, farWorld, previousNearWorld, previousFarWorld, nearVelocity, farVelocity;
        /// <summary>
        /// Reversal state in world space: the support sole is pinned where it was captured, and the
        /// air sole flies from reverseAirStart to reverseLanding.
        /// </summary>
        private Vector2 reverseSupport, reverseLanding, reverseAirStart, reverseAirVelocity;
        private DariusLower008 start;
        private bool initialized, warmSupportNear, reverseSupportNear;
        /// <summary>
        /// direction is +1 when gait phase increases and -1 when it decreases. warmPhaseSpan is how
        /// much phase the walk start takes to blend in.
        /// </summary>
        private float elapsed, quietTime, walkStartRoot, warmPhaseSpan, reverseDuration, direction, reverseCounterweight;
        /// <summary>
        /// offset maps the physical phase onto the gait cycle, so the cycle equals physicalPhase +
        /// offset.
        /// </summary>
        private double offset, warmStartPhase, physicalPhase;
        private readonly float settleDuration, landDuration;
        /// <summary>
        /// The settle and land values are stored as durations in seconds for settling and for the
        /// longest reversal flight.
        /// </summary>
        internal DariusLocomotion008(DariusRigMath004 rig,DariusWeight008[] weights,Vector2 near,Vector2 far,Vector2 wrist,Vector2 neck,float settle,float land,float lead,Vector2 leadBounds)
        { Rig=rig; Weights=weights; QuietNear=near; QuietFar=far; QuietWrist=wrist; Neck=neck; settleDuration=settle; landDuration=land; }
        private static bool Finite(float f){return !float.IsNaN(f)&&!float.IsInfinity(f);}
        /// <summary>
        /// Smoothstep of t over [a, b], clamped to 0..1. It needs a != b.
        /// </summary>
        private static float Smooth(float a,float b,float t){float unit=Mathf.Clamp((t-a)/(b-a),0,1);return unit*unit*(3-2*unit);}
        private static Vector2 Lerp(Vector2 a,Vector2 b,float p){return Vector2.LerpUnclamped(a,b,p);}
        /// <summary>
        /// Cubic Hermite on a 0..1 unit with t clamped to [0, duration]. The end tangents are
        /// scaled by duration, so va and vb are per-second velocities.
        /// </summary>
        private static Vector2 Hermite(Vector2 a,Vector2 b,Vector2 va,Vector2 vb,float t,float duration)
        {float intervalUnit=Mathf.Clamp(t/duration,0,1),unitSquared=intervalUnit*intervalUnit,unitCubed=unitSquared*intervalUnit;return a*(2*unitCubed-3*unitSquared+1)+va*(duration*(unitCubed-2*unitSquared+intervalUnit))+b*(-2*unitCubed+3*unitSquared)+vb*(duration*(unitCubed-unitSquared));}
        /// <summary>
        /// Idle breathing at 0.55 Hz: the pivot bobs 0.35 units and the lean sways 0.25 degrees,
        /// with both feet planted at the quiet stance.
        /// </summary>
        private DariusLower008 Quiet()
        {float wave=Mathf.Sin(quietTime*Mathf.PI*2*0.55f);return new DariusLower008{Near=QuietNear,Far=QuietFar,NearPlanted=true,FarPlanted=true,Pivot=Rig.ReadyPivot+new Vector2(0,0.35f*wave),Lean=0.25f*wave*Mathf.Deg2Rad,PelvisLean=0.25f*wave*Mathf.Deg2Rad,Wrist=QuietWrist,Flex=-38*Mathf.Deg2Rad,Cloth=0.12f*wave};}
        /// <summary>
        /// Throws on a non-finite root or phase. Otherwise it snaps to quiet and seeds the previous
        /// world soles equal to the current ones, so the next foot velocities start at zero.
        /// </summary>
        internal void Reset(float root,double actualPhase){if(!Finite(root)||Double.IsNaN(actualPhase)||Double.IsInfinity(actualPhase))throw new ArgumentOutOfRangeException("root/phase");initialized=true;RootX=root;physicalPhase=actualPhase;Mode="quiet";elapsed=quietTime=0;Lower=Quiet();PresentationPhase=actualPhase;offset=0;direction=0;nearWorld=ToWorld(Lower.Near);farWorld=ToWorld(Lower.Far);previousNearWorld=nearWorld;previousFarWorld=farWorld;nearVelocity=farVelocity=Vector2.zero;}
        private Vector2 ToWorld(Vector2 sole){return new Vector2(RootX+sole.x*Rig.Scale,(232f-sole.y)*Rig.Scale);}
        private Vector2 ToSource(Vector2 world){return new Vector2((world.x-RootX)/Rig.Scale,232f-world.y/Rig.Scale);}
        /// <summary>
        /// Stance covers phase 0..0.5 and sweeps the sole from +0.25 to -0.25... no: from -0.25 to
        /// +0.25 stride. Swing covers 0.5..1 and returns it along 2u³ - 3u² + 0.5u + 0.25, which
        /// runs from 0.25 to -0.25, so the position is continuous at both ends. Lift is sin²(πu),
        /// peaking at 9 source units and 9 degrees of pitch mid-swing. Example: phase 0.75 gives u
        /// = 0.5, blend 0, full lift.
        /// </summary>
        internal void Cycle(bool near,double phase,out Vector2 sole,out float pitch,out bool planted)
        {float cyclePhase=(float)(phase-Math.Floor(phase));planted=cyclePhase<0.5f;float sourceForward;float groundY=near?QuietNear.y:QuietFar.y;if(planted){sourceForward=Rig.SourceStride*(cyclePhase-0.25f);pitch=0;}else{float airUnit=(cyclePhase-0.5f)*2,positionBlend=2*airUnit*airUnit*airUnit-3*airUnit*airUnit+0.5f*airUnit+0.25f,lift=Mathf.Sin(Mathf.PI*airUnit);lift*=lift;sourceForward=Rig.SourceStride*positionBlend;groundY-=9*lift;pitch=9*Mathf.Deg2Rad*lift;}sole=new Vector2(near?103.5f:130f,groundY)+new Vector2(sourceForward,0);}
        /// <summary>
        /// Inverts the stance formula to find the phase that matches where the support foot stands
        /// now. Example: near support at 103.5 + 0.1·stride gives supportPhase 0.35. The far leg
        /// runs half a cycle ahead, so its origin is shifted by -0.5. The offset makes the cycle
        /// equal that origin at previousPhase. The span is the phase left before stance ends in the
        /// travel direction: 0.15 forward or 0.35 backward here, and never below 0.015. Throws if
        /// the support foot lies outside stance.
        /// </summary>
        private void BeginWalk(float sign,double previousPhase)
        {start=Lower.Copy();warmSupportNear=Lower.NearPlanted||!Lower.FarPlanted;Vector2 support=warmSupportNear?Lower.Near:Lower.Far;float supportPhase=0.25f+(support.x-(warmSupportNear?103.5f:130))/Rig.SourceStride;if(supportPhase<-1e-5f||supportPhase>0.50001f)throw new InvalidOperationException("Support outside reachable gait registration");double cycleOrigin=supportPhase-(warmSupportNear?0:0.5);offset=cycleOrigin-previousPhase;warmStartPhase=cycleOrigin;direction=sign;warmPhaseSpan=Mathf.Max(0.015f,sign>0?0.5f-supportPhase:supportPhase);walkStartRoot=RootX;Mode="walk";elapsed=0;}
        /// <summary>
        /// Until the cycle has moved warmPhaseSpan away from the start, the non-support leg is
        /// carried from its captured pose to where the gait will have it at the span's end. Its x
        /// follows a Hermite with the gait's own forward speed, and its y and pitch blend in with
        /// an extra 16-unit arc. Body channels blend from the captured pose toward gait targets
        /// with the same smoothstep. The pivot bob runs at twice the cycle frequency.
        /// </summary>
        private DariusLower008 Walking()
        {double cycle=physicalPhase+offset;PresentationPhase=cycle;Vector2 near,far;float nearP,farP;bool nearPlant,farPlant;Cycle(true,cycle,out near,out nearP,out nearPlant);Cycle(false,cycle+0.5,out far,out farP,out farPlant);float warmDistance=(float)Math.Abs(cycle-warmStartPhase),warmBlend=Smooth(0,warmPhaseSpan,warmDistance);if(warmBlend<1){float warmIntervalUnit=Mathf.Clamp(warmDistance/warmPhaseSpan,0,1),warmPhaseSigned=direction*warmPhaseSpan,warmForward=Rig.SourceStride*warmPhaseSigned,warmLift=Mathf.Sin(Mathf.PI*warmIntervalUnit);warmLift*=warmLift;if(warmSupportNear){Vector2 terminalFar;float terminalPitch;bool ignoredFarPlanted;Cycle(false,warmStartPhase+warmPhaseSigned+0.5,out terminalFar,out terminalPitch,out ignoredFarPlanted);far.x=Hermite(start.Far,terminalFar,new Vector2(warmForward,0),new Vector2(warmForward,0),warmIntervalUnit,1).x;far.y=Mathf.LerpUnclamped(start.Far.y,terminalFar.y,warmBlend)-16*warmLift;farP=Mathf.LerpUnclamped(start.FarPitch,terminalPitch,warmBlend)+9*Mathf.Deg2Rad*warmLift;farPlant=false;}else{Vector2 terminalNear;float terminalPitch;bool ignoredNearPlanted;Cycle(true,warmStartPhase+warmPhaseSigned,out terminalNear,out terminalPitch,out ignoredNearPlanted);near.x=Hermite(start.Near,terminalNear,new Vector2(warmForward,0),new Vector2(warmForward,0),warmIntervalUnit,1).x;near.y=Mathf.LerpUnclamped(start.Near.y,terminalNear.y,warmBlend)-16*warmLift;nearP=Mathf.LerpUnclamped(start.NearPitch,terminalPitch,warmBlend)+9*Mathf.Deg2Rad*warmLift;nearPlant=false;}}float cycleUnit=(float)(cycle-Math.Floor(cycle)),sway=Mathf.Sin(cycleUnit*Mathf.PI*2);return new DariusLower008{Near=near,Far=far,NearPitch=nearP,FarPitch=farP,NearPlanted=nearPlant,FarPlanted=farPlant,Pivot=Lerp(start.Pivot,Rig.ReadyPivot+new Vector2(0,6.5f+0.75f*Mathf.Sin(cycleUnit*Mathf.PI*4)),warmBlend),Lean=Mathf.LerpUnclamped(start.Lean,0.7f*Mathf.Deg2Rad*sway,warmBlend),PelvisLean=Mathf.LerpUnclamped(start.PelvisLean,0.7f*Mathf.Deg2Rad*sway,warmBlend),Wrist=Lerp(start.Wrist,QuietWrist+new Vector2(1.2f*sway,0.8f*sway),warmBlend),Flex=-38*Mathf.Deg2Rad,Brace=Mathf.LerpUnclamped(start.Brace,-6*Mathf.Deg2Rad,warmBlend),Cloth=Mathf.LerpUnclamped(start.Cloth,0.5f*Mathf.Sin(cycleUnit*Mathf.PI*2-0.25f),warmBlend)};}
        /// <summary>
        /// Planted before a and after b. In between, the sole eases by smoothstep with a sin(πu)
        /// lift and up to 5 degrees of pitch.
        /// </summary>
        private static void Step(Vector2 from,Vector2 to,float a,float b,float t,float lift,out Vector2 sole,out float pitch,out bool planted)
        {if(t<=a){sole=from;pitch=0;planted=true;return;}if(t>=b){sole=to;pitch=0;planted=true;return;}float u=(t-a)/(b-a),e=u*u*(3-2*u),y=Mathf.Sin(Mathf.PI*u);sole=Lerp(from,to,e)-new Vector2(0,lift*y);pitch=5*Mathf.Deg2Rad*y;planted=false;}
        /// <summary>
        /// The swing leg is whichever foot was unplanted at capture; with both planted it is the
        /// far leg. It drops straight down within 0.08 s and then steps home over 0.12–0.4 s. The
        /// support foot steps home over 0.49–0.69 s. The pivot sways to one side for 0.45 s and
        /// then the other way until 0.81 s, while returning to ReadyPivot over 0.12–0.8 s. Lean,
        /// wrist, flex, brace and cloth relax over settleDuration.
        /// </summary>
        private DariusLower008 Settling()
        {bool nearWasSwing=!start.NearPlanted;DariusLower008 s=start.Copy();Vector2 swing=nearWasSwing?start.Near:start.Far,support=nearWasSwing?start.Far:start.Near,land=new Vector2(swing.x,nearWasSwing?QuietNear.y:QuietFar.y);float blend=Smooth(0,0.08f,elapsed);Vector2 sw=Lerp(swing,land,blend);float swp=(nearWasSwing?start.NearPitch:start.FarPitch)*(1-blend);bool swPlanted=elapsed>=0.08f;if(elapsed>0.12f){Step(land,nearWasSwing?QuietNear:QuietFar,0.12f,0.4f,elapsed,6,out sw,out swp,out swPlanted);}Vector2 sp;float spp;bool spPlanted;Step(support,nearWasSwing?QuietFar:QuietNear,0.49f,0.69f,elapsed,4,out sp,out spp,out spPlanted);if(nearWasSwing){s.Near=sw;s.NearPitch=swp;s.NearPlanted=swPlanted;s.Far=sp;s.FarPitch=spp;s.FarPlanted=spPlanted;}else{s.Far=sw;s.FarPitch=swp;s.FarPlanted=swPlanted;s.Near=sp;s.NearPitch=spp;s.NearPlanted=spPlanted;}float side;if(elapsed<0.45f)side=(nearWasSwing?2:-2)*Mathf.Sin(Mathf.PI*Mathf.Clamp(elapsed/0.45f,0,1));else side=(nearWasSwing?-1.5f:1.5f)*Mathf.Sin(Mathf.PI*Mathf.Clamp((elapsed-0.45f)/0.36f,0,1));s.Pivot=Lerp(start.Pivot,Rig.ReadyPivot,Smooth(0.12f,0.8f,elapsed))+new Vector2(side,0);blend=Smooth(0,settleDuration,elapsed);s.Lean=start.Lean*(1-blend)+0.5f*side*Mathf.Deg2Rad;s.PelvisLean=start.PelvisLean*(1-blend)+0.5f*side*Mathf.Deg2Rad;s.Wrist=Lerp(start.Wrist,QuietWrist,blend);s.Flex=Mathf.LerpUnclamped(start.Flex,-38*Mathf.Deg2Rad,blend);s.Brace=start.Brace*(1-blend);s.Cloth=start.Cloth*(1-blend)+0.65f*Mathf.Sin(Mathf.PI*Mathf.Clamp(elapsed/settleDuration,0,1));return s;}
        /// <summary>
        /// Returns how long the pinned support ankle stays reachable while the root travels at
        /// measuredVelocity, capped at landDuration. It checks the reach circle of a chain one unit
        /// shorter than thigh plus shin, at 201 weight samples over 0..0.38 s and three
        /// counterweight blends. The first sample uses the deepest crouch of any weight. Each
        /// margin beyond 0.25 units converts to time as margin · Scale / |velocity|, and the
        /// minimum wins. Throws if any sample is already out of reach.
        /// </summary>
        private float SupportTime(float measuredVelocity,float captureRoot)
        {Vector2[] bind=reverseSupportNear?Rig.NearBind:Rig.FarBind;float targetPitch=reverseSupportNear?start.NearPitch:start.FarPitch;Vector2 support=new Vector2((reverseSupport.x-captureRoot)/Rig.Scale,232-reverseSupport.y/Rig.Scale)-DariusRigMath004.Rotate(bind[3]-bind[2],targetPitch);float chain=(bind[1]-bind[0]).magnitude+(bind[2]-bind[1]).magnitude-1;float result=landDuration,worstVertical=168;foreach(DariusWeight008 w in Weights)worstVertical=Mathf.Min(worstVertical,168-w.Crouch);for(int i=0;i<=200;i++){DariusWeight008 u=Weight(0.38f*i/200);for(int j=0;j<=2;j++){float blend=j*0.5f;Vector2 pelvis=DariusRigMath004.Rotate(bind[0]-Rig.SourcePivot,start.PelvisLean+(u.Pelvis-direction*1.5f*blend)*Mathf.Deg2Rad);float vertical=support.y-((i==0?worstVertical:168)+pelvis.y);if(Mathf.Abs(vertical)>=chain)throw new InvalidOperationException("No bounded reversal support circle");float board=Mathf.Sqrt(chain*chain-vertical*vertical),pelvisX=start.Pivot.x+u.Shift+reverseCounterweight*1.5f*blend+pelvis.x,margin=measuredVelocity<0?pelvisX+board-support.x:support.x-(pelvisX-board);if(margin<=0.25f)throw new InvalidOperationException("No bounded reversal support time");result=Mathf.Min(result,(margin-0.25f)*Rig.Scale/Mathf.Abs(measuredVelocity));}}return result;}
        /// <summary>
        /// The support sole is pinned at its previous world position, and the other sole flies from
        /// its previous position with its measured velocity. When falling, the duration is capped
        /// at 3·fall/|vy|. That is the cubic Hermite limit that keeps a zero-end-velocity descent
        /// from passing below the landing height. The landing x is where the air leg's home will be
        /// after the root travels for reverseDuration.
        /// </summary>
        private void BeginReverse(float sign,float measuredVelocity,float captureRoot)
        {start=Lower.Copy();reverseSupportNear=Lower.NearPlanted||!Lower.FarPlanted;reverseSupport=reverseSupportNear?previousNearWorld:previousFarWorld;reverseAirStart=reverseSupportNear?previousFarWorld:previousNearWorld;reverseAirVelocity=reverseSupportNear?farVelocity:nearVelocity;reverseCounterweight=(reverseAirStart.x-captureRoot)/Rig.Scale<start.Pivot.x?-1:1;reverseLanding=new Vector2(0,(232f-(reverseSupportNear?QuietFar.y:QuietNear.y))*Rig.Scale);float fall=reverseAirStart.y-reverseLanding.y;if(fall<-0.002f)throw new InvalidOperationException("Captured sole below its ground plane");direction=sign;reverseDuration=SupportTime(measuredVelocity,captureRoot);if(reverseAirVelocity.y<0)reverseDuration=Mathf.Min(reverseDuration,3*Mathf.Max(fall,0)/-reverseAirVelocity.y);reverseLanding.x=captureRoot+measuredVelocity*reverseDuration+(reverseSupportNear?130f:103.5f)*Rig.Scale;direction=sign;elapsed=0;Mode="reversal_land";}
        /// <summary>
        /// A duration of 1e-6 or less lands at once. Otherwise the air sole follows the Hermite
        /// plus a sin² lift of up to 4·Scale. Both soles are converted to source space using the
        /// current RootX, so they stay fixed in the world while the root moves. The carry pulse
        /// sin(π·blend) drives the counterweight, leans, head counter, brace and cloth offsets.
        /// </summary>
        private DariusLower008 ReverseLanding()
        {float blend=reverseDuration<=1e-6f?1:Smooth(0,reverseDuration,elapsed),carry=Mathf.Sin(Mathf.PI*blend);Vector2 air=reverseDuration<=1e-6f?reverseLanding:Hermite(reverseAirStart,reverseLanding,reverseAirVelocity,Vector2.zero,elapsed,reverseDuration);float forceUnit=reverseDuration<=1e-6f?1:Mathf.Clamp(elapsed/reverseDuration,0,1),force=Mathf.Sin(Mathf.PI*forceUnit);force*=force;air.y+=4*Rig.Scale*force;DariusLower008 s=start.Copy();Vector2 supportSource=ToSource(reverseSupport),airSource=ToSource(air);if(reverseSupportNear){s.Near=supportSource;s.Far=airSource;s.NearPitch=0;s.FarPitch*=1-blend;s.NearPlanted=true;s.FarPlanted=elapsed>=reverseDuration;}else{s.Far=supportSource;s.Near=airSource;s.FarPitch=0;s.NearPitch*=1-blend;s.FarPlanted=true;s.NearPlanted=elapsed>=reverseDuration;}float counterweight=reverseCounterweight*1.5f*carry;s.Pivot=start.Pivot+new Vector2(counterweight,0);s.Lean=start.Lean-direction*3*Mathf.Deg2Rad*carry;s.PelvisLean=start.PelvisLean-direction*1.5f*Mathf.Deg2Rad*carry;s.HeadCounter=direction*1.5f*Mathf.Deg2Rad*carry;s.Brace=start.Brace+3*Mathf.Deg2Rad*carry;s.ClothNear=2*Mathf.Deg2Rad*carry;s.ClothFar=-Mathf.Deg2Rad*carry;return s;}
        /// <summary>
        /// Once flight time is used up, it rewinds the root and phase to the landing instant by the
        /// overshoot. It builds the landed pose and marks only the landed foot as planted, so
        /// BeginWalk picks it as the support. It then restores the actual root and phase, so
        /// Walking already includes the overshoot.
        /// </summary>
        private void ContinueReverse(float sign,float velocity,float dt,float actualRoot,double actualPhase){elapsed+=dt;if(elapsed<reverseDuration){Lower=ReverseLanding();return;}float extra=elapsed-reverseDuration,captureRoot=actualRoot-velocity*extra;double captureActualPhase=actualPhase+(actualRoot-captureRoot)/Rig.WorldStride;RootX=captureRoot;Lower=ReverseLanding();Lower.NearPlanted=!reverseSupportNear;Lower.FarPlanted=reverseSupportNear;BeginWalk(sign,captureActualPhase);RootX=actualRoot;physicalPhase=actualPhase;Lower=Walking();}
        /// <summary>
        /// Phase must move opposite to the root: actualPhase = old - displacement / WorldStride,
        /// within 1e-4. Jumps over a quarter of a world stride throw. The previous soles are
        /// captured before RootX changes. Motion counts only when moving is set and speed exceeds
        /// 10 units/s; negative velocity means rising phase, so sign = +1. On stopping, the soles
        /// are re-expressed against the new root so they stay put in the world, and settle begins
        /// next frame. A sign change while walking or landing starts or restarts a reversal.
        /// </summary>
        internal void Advance(float root,double actualPhase,bool moving,float dt){if(!Finite(root)||!Finite(dt)||dt<0||dt>0.25f||Double.IsNaN(actualPhase)||Double.IsInfinity(actualPhase))throw new ArgumentOutOfRangeException("lifecycle sample");if(!initialized)Reset(root,actualPhase);if(dt==0)return;float oldRoot=RootX,sourceDisplacement=root-oldRoot;double oldActualPhase=physicalPhase;if(Mathf.Abs(sourceDisplacement)>Rig.WorldStride*0.25f)throw new InvalidOperationException("Unsupported teleport");if(Math.Abs(actualPhase-(oldActualPhase-(double)sourceDisplacement/(double)Rig.WorldStride))>1e-4)throw new InvalidOperationException("Signed travel phase disagrees with the measured actor root");previousNearWorld=ToWorld(Lower.Near);previousFarWorld=ToWorld(Lower.Far);RootX=root;physicalPhase=actualPhase;float velocity=sourceDisplacement/dt;bool broadMotion=moving&&Mathf.Abs(velocity)>10;float sign=velocity<0?1:-1;if(!broadMotion){if(Mode=="walk"||Mode=="reversal_land"){Lower.Near=ToSource(previousNearWorld);Lower.Far=ToSource(previousFarWorld);start=Lower.Copy();Mode="settle";elapsed=0;}else if(Mode=="settle")elapsed+=dt;else quietTime+=dt;Lower=Mode=="settle"?Settling():Quiet();if(Mode=="settle"&&elapsed>=settleDuration){Mode="quiet";quietTime=0;Lower=Quiet();}}else if(Mode=="quiet"||Mode=="settle"){BeginWalk(sign,oldActualPhase);Lower=Walking();}else if(Mode=="walk"&&sign!=direction){BeginReverse(sign,velocity,oldRoot);ContinueReverse(sign,velocity,dt,root,actualPhase);}else if(Mode=="reversal_land"){if(sign!=direction)BeginReverse(sign,velocity,oldRoot);ContinueReverse(sign,velocity,dt,root,actualPhase);}else Lower=Walking();Constrain(Lower);nearWorld=ToWorld(Lower.Near);farWorld=ToWorld(Lower.Far);nearVelocity=(nearWorld-previousNearWorld)/dt;farVelocity=(farWorld-previousFarWorld)/dt;PositiveAdvances++;}
        /// <summary>
        /// For each leg it finds the ankle and the hip's reach circle, then raises Pivot.y
        /// (downward in source space) just enough that both ankles are within reach. Throws if an
        /// ankle is horizontally beyond the chain or the needed pivot exceeds 168.
        /// </summary>
        internal void Constrain(DariusLower008 s)
        {float top=s.Pivot.y;for(int pass=0;pass<2;pass++){bool near=pass==0;Vector2[] bind=pass==0?Rig.NearBind:Rig.FarBind;Vector2 sole=near?s.Near:s.Far;float pitch=near?s.NearPitch:s.FarPitch;Vector2 knee=sole-DariusRigMath004.Rotate(bind[3]-bind[2],pitch),pelvis=DariusRigMath004.Rotate(bind[0]-Rig.SourcePivot,s.PelvisLean);float chain=(bind[1]-bind[0]).magnitude+(bind[2]-bind[1]).magnitude-1,horizontal=knee.x-(s.Pivot.x+pelvis.x);if(!(Mathf.Abs(horizontal)<chain))throw new InvalidOperationException("Unreachable lifecycle sole, no stretching");top=Mathf.Max(top,knee.y-Mathf.Sqrt(chain*chain-horizontal*horizontal)-pelvis.y);}if(top>168)throw new InvalidOperationException("Lifecycle pelvis outside source anatomy envelope");s.Pivot.y=top;}
        /// <summary>
        /// Time is clamped to 0..0.38, and the bracketing pair of Weights is blended by smoothstep.
        /// Weights must be sorted by Time and cover that range, or it throws.
        /// </summary>
        private DariusWeight008 Weight(float time)
        {time=Mathf.Clamp(time,0,0.38f);for(int i=0;i<Weights.Length-1;i++){DariusWeight008 a=Weights[i],b=Weights[i+1];if(a.Time<=time&&time<=b.Time){float u=Smooth(a.Time,b.Time,time);return new DariusWeight008{Time=time,Torso=Mathf.LerpUnclamped(a.Torso,b.Torso,u),Pelvis=Mathf.LerpUnclamped(a.Pelvis,b.Pelvis,u),Shift=Mathf.LerpUnclamped(a.Shift,b.Shift,u),Crouch=Mathf.LerpUnclamped(a.Crouch,b.Crouch,u),Head=Mathf.LerpUnclamped(a.Head,b.Head,u),Shield=Mathf.LerpUnclamped(a.Shield,b.Shield,u),ClothNear=Mathf.LerpUnclamped(a.ClothNear,b.ClothNear,u),ClothFar=Mathf.LerpUnclamped(a.ClothFar,b.ClothFar,u)};}}throw new InvalidOperationException("Missing weight interval");}
        /// <summary>
        /// The keyed wrist and flex from Rig.State take over in the middle of the timeline. Release
        /// falls from 1 to 0 over the first 0.025 s and returns to 1 over 0.31–0.38. Example: at t
        /// = 0.01, release is 0.648. The weight offsets are added and the pelvis is re-constrained.
        /// </summary>
        internal DariusLower008 Weighted(float time,bool basic)
        {DariusLower008 lower=Lower.Copy();if(!basic)return lower;DariusKey004 v=Rig.State(time);DariusWeight008 weight=Weight(time);float release=time<0.025f?1-Smooth(0,0.025f,time):Smooth(0.31f,0.38f,time);lower.Wrist=Lerp(v.Wrist,lower.Wrist,release);lower.Flex=Mathf.LerpUnclamped(v.FlexDegrees*Mathf.Deg2Rad,lower.Flex,release);lower.Pivot+=new Vector2(weight.Shift,weight.Crouch);lower.Lean+=weight.Torso*Mathf.Deg2Rad;lower.PelvisLean+=weight.Pelvis*Mathf.Deg2Rad;lower.HeadCounter+=weight.Head*Mathf.Deg2Rad;lower.Brace+=weight.Shield*Mathf.Deg2Rad;lower.ClothNear+=weight.ClothNear*Mathf.Deg2Rad;lower.ClothFar+=weight.ClothFar*Mathf.Deg2Rad;Constrain(lower);return lower;}
        /// <summary>
        /// The hip comes from the pelvis, the ankle from the sole minus the pitched foot segment,
        /// and the knee from the two-bone solve. Angles are stored relative to the bind bones.
        /// </summary>
        private DariusLeg004 ExplicitLeg(Vector2[] b,Vector2 sole,float pitch,bool planted,DariusLower008 s){Vector2 hip=Rig.BodyPoint(b[0],s.Pivot,s.PelvisLean),ankle=sole-DariusRigMath004.Rotate(b[3]-b[2],pitch),knee=DariusRigMath004.Solve(hip,ankle,(b[1]-b[0]).magnitude,(b[2]-b[1]).magnitude,1,out float residual,out float margin);return new DariusLeg004{Hip=hip,Knee=knee,Ankle=ankle,Sole=sole,Pitch=pitch,Planted=planted,UpperAngle=DariusRigMath004.Angle(knee-hip)-DariusRigMath004.Angle(b[1]-b[0]),LowerAngle=DariusRigMath004.Angle(ankle-knee)-DariusRigMath004.Angle(b[2]-b[1]),Residual=residual,Margin=margin};}
        /// <summary>
        /// Legs fill parts 0–7 (far at 0, near at 4). Parts 8–9 are the pelvis, 10 the torso, 11
        /// the head, 12–13 cloth, 14–15 the arm, 16–19 the weapon and 20 the shield. The wrist is
        /// carried rigidly with the torso lean about ReadyPivot, and the elbow is solved from it.
        /// </summary>
        internal void Sample(float canonicalTime,bool basic,DariusPose004 p)
        {if(!initialized||p==null||p.Parts.Length!=21||!Finite(canonicalTime)||canonicalTime<0||canonicalTime>0.38f)throw new ArgumentOutOfRangeException("21-part pose");DariusLower008 s=Weighted(canonicalTime,basic);p.Time=canonicalTime;p.Pivot=s.Pivot;p.Lean=s.Lean;p.Phase=(float)(PresentationPhase-Math.Floor(PresentationPhase));p.Moving=Mode!="quiet";p.Near=ExplicitLeg(Rig.NearBind,s.Near,s.NearPitch,s.NearPlanted,s);p.Far=ExplicitLeg(Rig.FarBind,s.Far,s.FarPitch,s.FarPlanted,s);Rig.PutLeg(p,Rig.FarBind,p.Far,0);Rig.PutLeg(p,Rig.NearBind,p.Near,4);p.Parts[8]=DariusRigMath004.Rigid(Rig.SourcePivot,s.Pivot,s.PelvisLean);p.Parts[9]=p.Parts[8];p.Parts[10]=DariusRigMath004.Rigid(Rig.SourcePivot,s.Pivot,s.Lean);p.Parts[11]=DariusRigMath004.Rigid(Neck,Rig.BodyPoint(Neck,s.Pivot,s.Lean),s.Lean+s.HeadCounter);Vector2 nearCloth=new Vector2(117,148),farCloth=new Vector2(106,146);p.Parts[12]=DariusRigMath004.Rigid(nearCloth,Rig.BodyPoint(nearCloth,s.Pivot,s.PelvisLean),s.PelvisLean-Mathf.Deg2Rad*1.2f*s.Cloth+s.ClothFar);p.Parts[13]=DariusRigMath004.Rigid(farCloth,Rig.BodyPoint(farCloth,s.Pivot,s.PelvisLean),s.PelvisLean+Mathf.Deg2Rad*1.8f*s.Cloth+s.ClothNear);p.Shoulder=Rig.BodyPoint(Rig.Shoulder,s.Pivot,s.Lean);p.Wrist=s.Pivot+DariusRigMath004.Rotate(s.Wrist-Rig.ReadyPivot,s.Lean);p.Elbow=DariusRigMath004.Solve(p.Shoulder,p.Wrist,(Rig.Elbow-Rig.Shoulder).magnitude,(Rig.Wrist-Rig.Elbow).magnitude,-1,out p.ArmResidual,out p.ArmMargin);float upper=DariusRigMath004.Angle(p.Elbow-p.Shoulder)-DariusRigMath004.Angle(Rig.Elbow-Rig.Shoulder),lowerArm=DariusRigMath004.Angle(p.Wrist-p.Elbow)-DariusRigMath004.Angle(Rig.Wrist-Rig.Elbow);p.Parts[14]=DariusRigMath004.Rigid(Rig.Shoulder,p.Shoulder,upper);p.Parts[15]=DariusRigMath004.Rigid(Rig.Elbow,p.Elbow,lowerArm);p.WeaponAngle=lowerArm+s.Flex;p.Head=p.Wrist+DariusRigMath004.Rotate(Rig.Head-Rig.Wrist,p.WeaponAngle);for(int i=16;i<=19;i++)p.Parts[i]=DariusRigMath004.Rigid(Rig.Wrist,p.Wrist,p.WeaponAngle);Vector2 shield=new Vector2(141,117);p.Parts[20]=DariusRigMath004.Rigid(shield,Rig.BodyPoint(shield,s.Pivot,s.Lean),s.Lean+s.Brace);MaxBoneResidual=Mathf.Max(p.ArmResidual,Mathf.Max(p.Near.Residual,p.Far.Residual));MinimumReach=Mathf.Min(p.ArmMargin,Mathf.Min(p.Near.Margin,p.Far.Margin));}
    }
}
