/*
 * Animates a sprite character procedurally in image pixels, with y growing downward, for each of
 * eight hand-measured views. Sample runs first each frame. It derives the walk and cast phases,
 * builds the staff-arm pose as rotation-plus-translation affines, and stores foot, knee and boot
 * targets plus the body sway. BuildBodyTopology cuts the body rectangle into quad strips owned by
 * the coat or by one of two legs. DeformLeg and DeformBody then move those vertices using the
 * state Sample left. Meshing and deformation read the same leg-rail, sole and free-arm tables for
 * the current View.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SeltaVik
{
    internal sealed class LightstormMotion016
    {
        /// <summary>
        /// View indexes the first dimension of every static table below, so it must be 0 to 7.
        /// SupportLeg is 0 in the first half of Phase and 1 in the second.
        /// </summary>
        internal int View,PhysicalBank,PhysicalRow,SupportLeg;
        internal bool Moving,Casting;
        /// <summary>
        /// Phase runs twice per PhysicalPhase. WalkBlend eases between 0 (standing) and 1 (full
        /// walk) and scales every walk offset.
        /// </summary>
        internal float Phase,PhysicalPhase,ActionPosition,FreeArmTurn,VisualCyclePixels,WalkBlend;
        /// <summary>
        /// Travel is a unit direction with y negated into image space. BodyShift is the sway added
        /// to everything above the feet.
        /// </summary>
        internal Vector2 Shoulder,Elbow,Grip,FreeShoulder,FreeHand,Travel,BodyShift;
        /// <summary>
        /// Image row of the hip line; the free-arm bend and the free-arm column cuts apply only
        /// above it.
        /// </summary>
        internal const float HipY=174f;
        /// <summary>
        /// Affine slots: 0 identity, 1 shoulder, 2 elbow, 3 grip with the grip turn, 4 grip
        /// position with the elbow turn.
        /// </summary>
        internal readonly StaffPose029 Pose=new StaffPose029{Affines=new StaffAffine029[5]};
        /// <summary>
        /// Index 0 and 1 are the two legs in each array. SourceFeet are the table soles and
        /// TargetFeet are where the feet are drawn this frame.
        /// </summary>
        internal readonly Vector2[] SourceFeet=new Vector2[2],TargetFeet=new Vector2[2],KneeShifts=new Vector2[2];
        internal readonly float[] BootTurns=new float[2];
        /// <summary>
        /// Cosine and sine of BootTurns, cached so LegOnly doesn't recompute them per vertex.
        /// </summary>
        readonly float[] bootCos={1,1},bootSin=new float[2];
        float freeCos=1,freeSin;
        /// <summary>
        /// Rows between which the body sway fades out; Sample sets them from the soles.
        /// </summary>
        float shiftTop,shiftBottom;
        /// <summary>
        /// Per view: source shoulder, elbow and grip of the staff arm, which Sample rotates segment
        /// by segment.
        /// </summary>
        static readonly Vector2[,] Joints={{new Vector2(109,134),new Vector2(100,145),new Vector2(88,152)},{new Vector2(149,136),new Vector2(157,146),new Vector2(171,145)},{new Vector2(124,131),new Vector2(109,141),new Vector2(88,139)},{new Vector2(109,140),new Vector2(101,149),new Vector2(93,148)},{new Vector2(149,135),new Vector2(155,146),new Vector2(166,145)},{new Vector2(149,141),new Vector2(157,151),new Vector2(166,147)},{new Vector2(131,128),new Vector2(147,139),new Vector2(165,136)},{new Vector2(111,136),new Vector2(99,146),new Vector2(86,145)}};
        static readonly Vector2[,] Soles={{new Vector2(114,223),new Vector2(142.5f,231)},{new Vector2(103.5f,231),new Vector2(152.5f,228)},{new Vector2(101,220),new Vector2(148.5f,231)},{new Vector2(107,230),new Vector2(153,227)},{new Vector2(102.5f,229),new Vector2(152.5f,231)},{new Vector2(107.5f,228),new Vector2(150,230)},{new Vector2(107.5f,231),new Vector2(155,220)},{new Vector2(103.5f,228),new Vector2(152.5f,231)}};
        /// <summary>
        /// Per view: free-arm shoulder and hand, the axis FreeArm016 bends around.
        /// </summary>
        static readonly Vector2[,] FreeArm={{new Vector2(147,139),new Vector2(153,167)},{new Vector2(113,141),new Vector2(94,173)},{new Vector2(139,142),new Vector2(135,172)},{new Vector2(155,143),new Vector2(166,173)},{new Vector2(113,142),new Vector2(104,172)},{new Vector2(105,144),new Vector2(94,172)},{new Vector2(113,142),new Vector2(116,172)},{new Vector2(146,140),new Vector2(162,173)}};
        /// <summary>
        /// Per view, 48 values: for each leg, eight rows of (y, left x, right x) in rising y, with
        /// leg 1 at offset 24. Row 0's y is the hip and row 7's y (offset 21) is the leg end.
        /// </summary>
        static readonly float[,] LegRows={{179,114,128,185,112,127,192,111,124,198,110,123,205,109,122,212,108,121,219,107,123,225,107,123,181,130,146,188,131,147,196,132,147,204,133,148,214,135,149,222,135,150,229,134,153,234,134,153},{189,115,131,195,112,129,202,109,127,210,106,124,219,102,120,227,98,119,231,97,122,234,97,122,181,133,146,190,135,148,198,137,151,205,139,154,214,141,158,221,143,160,228,142,162,231,142,162},{178,110,123,186,108,122,193,106,121,201,103,119,208,98,117,214,95,117,220,94,114,223,94,114,204,136,151,209,138,153,214,140,156,218,141,158,222,141,158,227,138,159,231,138,158,234,138,158},{210,105,119,213,104,119,216,102,118,219,101,117,223,100,117,227,99,116,230,99,116,233,99,116,211,145,157,214,144,158,217,145,160,220,147,162,223,147,163,226,147,163,229,146,163,232,146,163},{210,100,118,214,98,117,217,96,116,220,96,115,223,95,114,226,94,114,229,94,114,232,94,114,211,149,163,215,148,164,218,147,164,222,146,164,225,145,165,228,145,165,231,143,165,234,143,165},{211,100,115,214,99,114,217,98,114,220,98,115,223,99,117,226,99,119,229,99,120,232,99,120,210,143,158,214,143,160,217,144,161,221,145,162,224,144,163,227,144,164,230,142,165,233,142,165},{207,102,117,211,101,118,215,100,119,219,99,120,223,98,121,227,97,122,231,96,122,234,96,122,178,140,152,186,140,152,192,140,153,199,142,155,205,145,159,211,148,164,219,148,167,223,148,167},{182,110,124,190,109,123,198,107,122,205,105,121,214,102,120,222,99,120,228,97,120,231,97,120,198,140,153,204,141,154,210,142,156,216,143,159,222,145,161,227,145,162,231,144,165,234,144,165}};
        /// <summary>
        /// Owner holds -1 for coat vertices or the leg index for leg vertices, and Triangles
        /// indexes Source three at a time.
        /// </summary>
        internal sealed class BodyTopology
        {
            internal Vector2[] Source;
            internal int[] Owner,Triangles;
        }
        /// <summary>
        /// Stays true after walking stops until WalkBlend settles to zero, so frames keep rendering
        /// while the walk eases out.
        /// </summary>
        internal bool NeedsRender=>Moving||Casting||WalkBlend>.0001f;
        /// <summary>
        /// Writes every field the mesh and deform methods read, so it must run before them each
        /// frame.
        /// </summary>
        internal void Sample(LightstormCompleteCatalog029 catalog,int view,int bank,int row,bool moving,bool casting,float phase,Vector2 travel,float cyclePixels,float timer,float length,float release,bool actualRelease,float dt=.2f)
        {
            View=view;PhysicalBank=bank;PhysicalRow=row;Moving=moving;Casting=casting;
            // Example: phase 0.3 gives PhysicalPhase 0.3 and Phase 0.6.
            PhysicalPhase=Mathf.Repeat(phase,1);Phase=Mathf.Repeat(PhysicalPhase*2,1);
            VisualCyclePixels=cyclePixels*.5f;
            // At the default dt of 0.2 the step is 1.6, so the blend reaches its target in one
            // call; a smaller dt eases it over several calls.
            WalkBlend=Mathf.MoveTowards(WalkBlend,moving?1:0,Mathf.Max(0,dt)*8);
            // A near-zero travel keeps the previous direction, so the feet keep their last heading
            // while WalkBlend fades.
            Travel=travel.sqrMagnitude>.001f?new Vector2(travel.normalized.x,-travel.normalized.y):Travel;
            var rest=catalog.Poses[view,0,0];var sourceShoulder=Joints[view,0];var sourceElbow=Joints[view,1];var sourceGrip=Joints[view,2];
            // shiftBottom sits 13 px above the higher sole (the smaller y), and shiftTop 24 px
            // above that.
            shiftBottom=Mathf.Min(Soles[view,0].y,Soles[view,1].y)-13;shiftTop=shiftBottom-24;
            // The side sway runs once per Phase and scales from 0.35 to 1 as Travel turns
            // vertical; its sign depends on which sole lies further left. The vertical bob runs
            // twice per Phase.
            float handSide=(.35f+.65f*Mathf.Abs(Travel.y))*(Soles[view,0].x<=Soles[view,1].x?-1:1);BodyShift=new Vector2(handSide*1.3f*Mathf.Sin(Phase*Mathf.PI*2),1.6f*Mathf.Cos(Phase*Mathf.PI*4))*WalkBlend;
            ActionPosition=casting?ActionSample(timer,length,release,actualRelease):0;
            // Example: ActionPosition 6.4 blends frame 6 into frame 7 with fraction 0.4; at 11
            // both frames are 11.
            int frameA=Mathf.Clamp(Mathf.FloorToInt(ActionPosition),0,11),frameB=Mathf.Min(frameA+1,11);
            float fraction=ActionPosition-frameA;var a=catalog.Poses[view,0,frameA];var b=catalog.Poses[view,0,frameB];
            // Between takes the shortest angle, so a turn crossing ±180° doesn't spin the long
            // way.
            float shoulderTurn=Between(Turn(a.Affines[1]),Turn(b.Affines[1]),fraction);float elbowTurn=Between(Turn(a.Affines[2]),Turn(b.Affines[2]),fraction);float gripTurn=Between(Turn(a.Affines[3]),Turn(b.Affines[3]),fraction);
            float restShoulder=Turn(rest.Affines[1]);float restElbow=Turn(rest.Affines[2]);float restGrip=Turn(rest.Affines[3]);
            // Casting scales each key-pose turn away from rest by 1.75 for shoulder and elbow and
            // 1.45 for grip. Walking replaces the turns with a sine swing, with elbow and grip on
            // a wave 0.55 rad behind.
            if(casting){shoulderTurn=restShoulder+(shoulderTurn-restShoulder)*1.75f;elbowTurn=restElbow+(elbowTurn-restElbow)*1.75f;gripTurn=restGrip+(gripTurn-restGrip)*1.45f;}
            else if(WalkBlend>.0001f){const float degreesToRadians=Mathf.Deg2Rad;var sin=Mathf.Sin(Phase*Mathf.PI*2);var cos=Mathf.Sin(Phase*Mathf.PI*2-.55f);shoulderTurn=restShoulder+sin*15*degreesToRadians*WalkBlend;elbowTurn=restElbow-cos*10*degreesToRadians*WalkBlend;gripTurn=restGrip+cos*6*degreesToRadians*WalkBlend;}
            // Elbow and grip are rebuilt by rotating the source segments, so the arm's bone
            // lengths are kept.
            Shoulder=Apply(rest.Affines[1],sourceShoulder)+BodyShift;Elbow=Shoulder+Rotate(sourceElbow-sourceShoulder,shoulderTurn);Grip=Elbow+Rotate(sourceGrip-sourceElbow,elbowTurn);
            // Tip and cap move into the rest grip's frame so the new grip affine below can carry
            // them.
            var tipLocal=Inverse(rest.Affines[3],rest.Tip);var capLocal=Inverse(rest.Affines[3],rest.Cap);
            Pose.Body=rest.Body;Pose.Affines[0]=new StaffAffine029{C=1};Pose.Affines[1]=Affine(sourceShoulder,Shoulder,shoulderTurn);Pose.Affines[2]=Affine(sourceElbow,Elbow,elbowTurn);Pose.Affines[3]=Affine(sourceGrip,Grip,gripTurn);Pose.Affines[4]=Affine(sourceGrip,Grip,elbowTurn);
            Pose.Tip=Apply(Pose.Affines[3],tipLocal);Pose.Cap=Apply(Pose.Affines[3],capLocal);Pose.Grip=Grip;Pose.CapPixels=rest.CapPixels;Pose.RgbaSha=rest.RgbaSha;
            // When walking without casting, the free arm swings up to 14° per Phase. When casting,
            // it bends up to 9°, peaking midway through the 0 to 11 action.
            FreeShoulder=FreeArm[view,0];FreeHand=FreeArm[view,1];FreeArmTurn=(WalkBlend>.0001f&&!casting?-Mathf.Sin(Phase*Mathf.PI*2)*14*WalkBlend:casting?-Mathf.Sin(ActionPosition/11*Mathf.PI)*9:0)*Mathf.Deg2Rad;
            freeCos=Mathf.Cos(FreeArmTurn);freeSin=Mathf.Sin(FreeArmTurn);SupportLeg=Phase<.5f?0:1;
            for(int side=0;side<2;side++){
                // Each side restarts from the rest sole, so standing needs no other reset.
                SourceFeet[side]=Soles[view,side];TargetFeet[side]=SourceFeet[side];KneeShifts[side]=Vector2.zero;BootTurns[side]=0;bootCos[side]=1;bootSin[side]=0;
                if(WalkBlend<=.0001f)continue;
                // stepPhase 0 to 0.5 is stance, where step stays 0; 0.5 to 1 is swing, where step
                // runs 0 to 1. Leg 1 runs half a cycle behind leg 0.
                float stepPhase=Mathf.Repeat(Phase+side*.5f,1),step=stepPhase<.5f?0:(stepPhase-.5f)*2;
                // A complete cycle has one stride in each direction and two contact pauses.
                // The leading leg swings forward-up while the support leg returns back-down.
                float adjusted=stepPhase<.5f?.25f-stepPhase:-.25f+Mathf.SmoothStep(0,1,step)*.5f;var planted=new Vector2(SourceFeet[side].x,232);
                // In stance the foot slides from +0.25 to -0.25 of VisualCyclePixels along Travel.
                // In swing it eases back forward and rises up to 5 px at mid-swing. Example: at 20
                // px, stepPhase 0 puts the foot 5 px ahead.
                TargetFeet[side]=planted+Travel*(adjusted*VisualCyclePixels)-Vector2.up*(Mathf.Sin(step*Mathf.PI)*5);
                if(view==4&&side==1&&step>0){var lift=Mathf.Sin(step*Mathf.PI);TargetFeet[side]+=Vector2.left*(6*lift*lift);}
                // Three-joint legs: hip→knee rides the hip, knee→foot rides the foot.
                // The visible boot is a measured rotation about the new ankle; raising
                // height is a smooth σ·sin(πs) bump, never a faked backward key pose.
                TargetFeet[side]=Vector2.Lerp(SourceFeet[side],TargetFeet[side],WalkBlend);var delta=TargetFeet[side]-SourceFeet[side];KneeShifts[side]=delta*.4f+new Vector2(side==0?-1:1,-.35f)*(Mathf.Sin(step*Mathf.PI)*5);BootTurns[side]=Mathf.Sin(step*Mathf.PI)*Mathf.Sin((step-.5f)*Mathf.PI)*14*Mathf.Deg2Rad*WalkBlend;bootCos[side]=Mathf.Cos(BootTurns[side]);bootSin[side]=Mathf.Sin(BootTurns[side]);
            }
        }
        /// <summary>
        /// Example: with shiftTop 195 and shiftBottom 219, a point at y 207 gets half the sway.
        /// </summary>
        Vector2 Shift(float y)=>BodyShift*(1-Mathf.SmoothStep(0,1,Mathf.InverseLerp(shiftTop,shiftBottom,y)));
        internal Vector2 DeformLeg(int side,Vector2 p)=>LegOnly(side,p)+Shift(p.y);
        internal float LegHip(int side)=>LegRows[View,side*24];
        /// <summary>
        /// Returns a leg's (left x, right x) at row y, interpolated between table rows and held at
        /// the first or last row outside the table's span.
        /// </summary>
        internal Vector2 LegRail(int side,float y)
        {
            int row=side*24;
            if(y<=LegRows[View,row])return new Vector2(LegRows[View,row+1],LegRows[View,row+2]);
            // Example: rows at y 180 and 186 with left x 114 and 111; y 183 gives s 0.5 and left x
            // 112.5.
            for(int i=1;i<8;i++){int at=row+i*3;float y1=LegRows[View,at];if(y<=y1){float s=(y-LegRows[View,at-3])/(y1-LegRows[View,at-3]);return new Vector2(Mathf.Lerp(LegRows[View,at-2],LegRows[View,at+1],s),Mathf.Lerp(LegRows[View,at-1],LegRows[View,at+2],s));}}
            return new Vector2(LegRows[View,row+22],LegRows[View,row+23]);
        }
        internal float LegEnd(int side)=>LegRows[View,side*24+21];
        internal BodyTopology BuildBodyTopology(Rect logical)
        {
            // Horizontal cuts every 2 px plus both edges; the SortedSet keeps them ordered and
            // drops duplicates.
            var stops=new SortedSet<float>{logical.y,logical.yMax};
            for(float y=logical.y+2;y<logical.yMax;y+=2)stops.Add(y);
            for(int side=0;side<2;side++){
                for(int i=0;i<8;i++){float y=LegRows[View,side*24+i*3];if(y>logical.y&&y<logical.yMax)stops.Add(y);}
                // Extra cuts at each sole, at the ankle row 13 px above it and 8 px below the hip,
                // where LegOnly's blends change.
                foreach(float y in new[]{SourceFeet[side].y,SourceFeet[side].y-13,LegHip(side)+8})if(y>logical.y&&y<logical.yMax)stops.Add(y);
            }
            var rows=new float[stops.Count];stops.CopyTo(rows);
            var vertices=new List<Vector2>();var owners=new List<int>();var torso=new List<int>();var legs=new List<int>();
            for(int row=0;row<rows.Length-1;row++){
                float y0=rows[row],y1=rows[row+1],mid=(y0+y1)*.5f;
                // A leg joins the row only if the row midpoint lies between its hip and end rows.
                // The legs are then ordered left to right by rail.
                var active=new List<int>();for(int side=0;side<2;side++)if(mid>=LegHip(side)&&mid<=LegEnd(side))active.Add(side);
                active.Sort((a,b)=>LegRail(a,mid).x.CompareTo(LegRail(b,mid).x));
                // l0 and r0 track the start of the next coat band at the row's top and bottom.
                // coat is true when a leg crosses the row, which column-subdivides the coat bands
                // so CoatFollow can bend them.
                float ll0=logical.x,rl0=logical.x,ll1,rl1,l0=ll0,r0=rl0;bool coat=active.Count>0;
                foreach(int side in active){ll1=LegRail(side,y0).x;rl1=LegRail(side,y1).x;
                    // The coat stops exactly on the inner rail, never crossing the other leg.
                    AddBand(l0,ll1,r0,rl1,y0,y1,-1,vertices,owners,torso,coat);
                    // The leg is a separate deformable layer below the shared coat.
                    AddBand(ll1,LegRail(side,y0).y,rl1,LegRail(side,y1).y,y0,y1,side,vertices,owners,legs);
                    l0=LegRail(side,y0).y;r0=LegRail(side,y1).y;}
                // Closing coat band from the last right rail to the right edge; with no active leg
                // it spans the whole row.
                AddBand(l0,logical.xMax,r0,logical.xMax,y0,y1,-1,vertices,owners,torso,coat);
            }
            // Leg triangles come first in the index list and torso triangles after.
            legs.AddRange(torso);
            return new BodyTopology{Source=vertices.ToArray(),Owner=owners.ToArray(),Triangles=legs.ToArray()};
        }
        void AddBand(float l0,float r0,float l1,float r1,float y0,float y1,int owner,List<Vector2> src,List<int> own,List<int> triangles,bool coat=false){
            // Leg and coat bands get columns about 4 px wide; for example, 10 px wide gives three.
            // Other bands above HipY that reach within 13 px of the free arm get about 4 px cuts
            // across the arm's x span widened by 13. Fractions are added only while rising and
            // below 1.
            var cuts=new List<float>{0};if(owner>=0||coat){int divisions=Mathf.Max(1,Mathf.CeilToInt(Mathf.Max(r0-l0,r1-l1)/4));for(int i=1;i<divisions;i++)cuts.Add(i/(float)divisions);}
            else if(y0<HipY&&y1>=Mathf.Min(FreeShoulder.y,FreeHand.y)-13){float cx0=Mathf.Clamp(Mathf.Min(FreeShoulder.x,FreeHand.x)-13,l0,r0),cx1=Mathf.Clamp(Mathf.Max(FreeShoulder.x,FreeHand.x)+13,l0,r0);int cuts2=Mathf.Max(1,Mathf.CeilToInt((cx1-cx0)/4));for(int i=0;i<=cuts2;i++){var c=Mathf.InverseLerp(l0,r0,Mathf.Lerp(cx0,cx1,i/(float)cuts2));if(c>cuts[cuts.Count-1]&&c<1)cuts.Add(c);}}
            cuts.Add(1);
            // Each column is its own quad with four new vertices (top-left, top-right,
            // bottom-right, bottom-left), not shared with its neighbours.
            for(int i=0;i<cuts.Count-1;i++){float c0=cuts[i],c1=cuts[i+1];int v=src.Count;
                src.Add(new Vector2(Mathf.Lerp(l0,r0,c0),y0));src.Add(new Vector2(Mathf.Lerp(l0,r0,c1),y0));
                src.Add(new Vector2(Mathf.Lerp(l1,r1,c1),y1));src.Add(new Vector2(Mathf.Lerp(l1,r1,c0),y1));
                for(int j=0;j<4;j++)own.Add(owner);
                triangles.Add(v);triangles.Add(v+3);triangles.Add(v+2);triangles.Add(v);triangles.Add(v+2);triangles.Add(v+1);}
        }
        static float Angle(Vector2 p)=>Mathf.Atan2(p.y,p.x);static float Turn(StaffAffine029 a)=>(float)System.Math.Atan2(a.S,a.C);
        static Vector2 Rotate(Vector2 p,float angle){float c=Mathf.Cos(angle),s=Mathf.Sin(angle);return new Vector2(c*p.x-s*p.y,s*p.x+c*p.y);}
        internal static Vector2 Apply(StaffAffine029 a,Vector2 p)=>new Vector2((float)(a.C*p.x-a.S*p.y+a.X),(float)(a.S*p.x+a.C*p.y+a.Y));
        /// <summary>
        /// Undoes Apply for a pure rotation by subtracting the translation and rotating back by the
        /// transpose.
        /// </summary>
        static Vector2 Inverse(StaffAffine029 a,Vector2 p){var d=p-new Vector2((float)a.X,(float)a.Y);return new Vector2((float)(a.C*d.x+a.S*d.y),(float)(-a.S*d.x+a.C*d.y));}
        /// <summary>
        /// Builds a rotation by turn whose translation maps source exactly onto target.
        /// </summary>
        static StaffAffine029 Affine(Vector2 source,Vector2 target,float turn){double c=System.Math.Cos(turn),s=System.Math.Sin(turn);return new StaffAffine029{C=c,S=s,X=target.x-c*source.x+s*source.y,Y=target.y-s*source.x-c*source.y};}
        /// <summary>
        /// Example: a 170°, b -170° and t 0.5 give 180°, not 0°.
        /// </summary>
        static float Between(float a,float b,float t)=>a+Mathf.DeltaAngle(a*Mathf.Rad2Deg,b*Mathf.Rad2Deg)*Mathf.Deg2Rad*t;
        internal static float ActionSample(float timer,float length,float release,bool actualRelease)
        {
            // timer counts down from length, so cooldown rises from 0 to 1; a timer of zero or
            // below counts as finished.
            if(actualRelease)return 6;float cooldown=timer<=0?1:Mathf.Clamp01(1-timer/Mathf.Max(.05f,length));
            // The wind-up eases in as r² and stays below 6, and the follow-through eases out from
            // 6 to 11. Example: release 0.3 with cooldown 0.15 gives 1.5; cooldown 0.65 gives
            // 10.5.
            if(cooldown<release){float r=cooldown/Mathf.Max(.001f,release);return Mathf.Min(r*r*6,5.999f);}float release01=(cooldown-release)/Mathf.Max(.001f,1-release);return Mathf.Min(6+(1-(1-release01)*(1-release01))*6,11);
        }
        /// <summary>
        /// Returns an offset that drags coat vertices along with the legs at the same row.
        /// </summary>
        Vector2 CoatFollow(Vector2 p)
        {
            if(WalkBlend<=.0001f)return Vector2.zero;int active=-1,second=-1;
            for(int side=0;side<2;side++)if(p.y>=LegHip(side)&&p.y<=LegEnd(side)){if(active<0)active=side;else second=side;}
            // Swaps so active is the leftmost leg at this row.
            if(active<0)return Vector2.zero;if(second>=0&&LegRail(second,p.y).x<LegRail(active,p.y).x){int t=active;active=second;second=t;}
            Vector2 rail=LegRail(active,p.y),secondRail;
            // Left of the leftmost leg, the coat copies that leg's edge motion, fading to zero 10
            // px out.
            if(p.x<=rail.x)return LegOffset(active,rail.x,p.y)*Falloff(rail.x-p.x);
            if(second<0)return p.x>=rail.y?LegOffset(active,rail.y,p.y)*Falloff(p.x-rail.y):LegOffset(active,p.x,p.y);
            secondRail=LegRail(second,p.y);if(p.x>=secondRail.y)return LegOffset(second,secondRail.y,p.y)*Falloff(p.x-secondRail.y);
            // Inside a leg's rails the coat moves with that leg, and the gap between two legs
            // blends their facing edges.
            if(p.x<=rail.y)return LegOffset(active,p.x,p.y);if(p.x>=secondRail.x)return LegOffset(second,p.x,p.y);
            return Vector2.Lerp(LegOffset(active,rail.y,p.y),LegOffset(second,secondRail.x,p.y),Mathf.InverseLerp(rail.y,secondRail.x,p.x));
        }
        Vector2 LegOffset(int side,float x,float y){var p=new Vector2(x,y);return LegOnly(side,p)-p;}
        /// <summary>
        /// 1 at distance 0 and 0 from 10 px on, because SmoothStep clamps.
        /// </summary>
        static float Falloff(float distance)=>1-Mathf.SmoothStep(0,1,distance/10);
        Vector2 LegOnly(int side,Vector2 p)
        {
            if(WalkBlend<=.0001f)return p;
            // The knee sits 55% of the way from hip to ankle; the ankle is held at least 1 px
            // below the hip.
            Vector2 source=SourceFeet[side],delta=TargetFeet[side]-source;float hip=LegHip(side),ankle=source.y-13,knee=hip+(Mathf.Max(hip+1,ankle)-hip)*.55f;
            // Boot points keep their shape: their offset from the rest sole is rotated by the boot
            // turn and placed at the new foot.
            Vector2 q=p-source,boot=TargetFeet[side]+new Vector2(bootCos[side]*q.x-bootSin[side]*q.y,bootSin[side]*q.x+bootCos[side]*q.y),destination;
            // Above the knee, the knee shift fades in from the hip. Between knee and ankle it
            // blends into the full foot delta, so the shin stretches to meet the boot.
            if(p.y>=ankle)destination=boot;else if(p.y<knee)destination=p+KneeShifts[side]*Mathf.SmoothStep(0,1,Mathf.InverseLerp(hip,knee,p.y));
            else destination=p+Vector2.Lerp(KneeShifts[side],delta,Mathf.SmoothStep(0,1,Mathf.InverseLerp(knee,ankle,p.y)));
            // The first 8 px below the hip blend in from no motion. Example: with the hip at 179,
            // points are fully deformed from 187.
            return Vector2.Lerp(p,destination,Mathf.SmoothStep(0,1,Mathf.InverseLerp(hip,hip+8,p.y)));
        }
        internal Vector2 DeformBody(Vector2 p) => FreeArm016(p)+Shift(p.y)+CoatFollow(p);

        Vector2 FreeArm016(Vector2 p){
            var result=p;
            if(Mathf.Abs(FreeArmTurn)>.0001f&&p.y<HipY){
                var axis=FreeHand-FreeShoulder;
                // s is the projection onto the shoulder-to-hand segment, 0 at the shoulder and 1
                // at the hand.
                float s=Mathf.Clamp01(Vector2.Dot(p-FreeShoulder,axis)/axis.sqrMagnitude);
                var unrotated=p-(FreeShoulder+axis*s);
                if(unrotated.sqrMagnitude<13*13){
                    float d=Mathf.Sqrt(unrotated.sqrMagnitude);
                    // The weight is full within 6 px of the arm line, grows from shoulder to hand
                    // and fades out between row 166 and HipY.
                    float side=1-Mathf.SmoothStep(0,1,Mathf.InverseLerp(6,13,d)),forward=Mathf.SmoothStep(0,1,s),hem=1-Mathf.SmoothStep(0,1,Mathf.InverseLerp(166,HipY,p.y));
                    // Rotates about FreeShoulder by the cached turn and blends by w, so the
                    // shoulder itself stays put.
                    float w=side*forward*hem;if(w>1e-6f){var r=p-FreeShoulder;result+=(new Vector2(freeCos*r.x-freeSin*r.y,freeSin*r.x+freeCos*r.y)-r)*w;}}}
            return result;
        }
    }
}
