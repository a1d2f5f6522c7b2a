/*
 * Builds real Foe actors for enemy sprite kinds and measures how their walking is painted and
 * rendered. Each measurement is recorded through Check. EnemyCreate015 puts an actor through the
 * normal setup path and then checks that its sprite bank follows the EnemyLocomotion015 admission
 * rule. The atlas helpers copy a texture back to the CPU, then hash or count alpha inside sprite
 * rects. EnemySourceMapping015 parses the rig packet into eight phases of two legs per direction.
 * The support and shadow probes hide every renderer under the actor body and draw only one leg's
 * triangles. They read the render target back, count or weight alpha near a projected sole point
 * and write PNGs under OutDir. They restore visibility, meshes and layers in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace SeltaVik {
    public partial class Game : MonoBehaviour {
        /// <summary>
        /// Creates the actor under actorsRoot at the hero's position and picks a setup branch from
        /// spriteKind. It returns null, after recording a failed Check, when no branch applies.
        /// </summary>
        private EnemyMotionProbeFoe015 EnemyCreate015(string spriteKind) {
            GameObject actorObject=new GameObject("EnemyMotion015_"+spriteKind);
            actorObject.transform.SetParent(actorsRoot,false);
            EnemyMotionProbeFoe015 actor=actorObject.AddComponent<EnemyMotionProbeFoe015>();
            actor.Position=hero.Position;
            // The profile is the first entry whose sprite equals spriteKind in dictionary
            // enumeration order. If several profiles share a sprite, only that first key is used.
            string profileKind=null;
            foreach(KeyValuePair<string,FoeProfile> entry in GameData.Profiles)
                if(entry.Value.sprite==spriteKind){ profileKind=entry.Key; break; }
            // The warden branch forces stage to 0 during Setup. The finally block puts the saved
            // value back on every exit: normal, the null return and a thrown exception.
            int restoreStage=stage;
            try{
                if(spriteKind=="sam_warden69") {
                    stage=0;
                    actor.Setup(this,"bear",true,1);
                } else if(spriteKind=="carnage_dragon"||spriteKind=="carnage_fusion") {
                    actor.Setup(this,"carnage",true,1);
                    // Private Foe fields are written through EnemySet015: finaleNext is 1 for the
                    // dragon and 2 for the fusion, and constructAt is the current position. The
                    // nonpublic CompleteTransition is then invoked, so the tier comes from the
                    // real transition code.
                    EnemySet015(actor,typeof(Foe),"finaleNext",spriteKind=="carnage_dragon"?1:2);
                    EnemySet015(actor,typeof(Foe),"constructAt",actor.Position);
                    typeof(Foe).GetMethod("CompleteTransition",System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.NonPublic).Invoke(actor,null);
                    Check(actor.finaleTier==(spriteKind=="carnage_dragon"?1:2),"Enemy015 actual finale transition selects correct tier: "+spriteKind);
                } else if(profileKind!=null) {
                    actor.Setup(this,profileKind,false,1);
                } else {
                    // For an unknown kind, the half-built object is destroyed so it does not
                    // remain under actorsRoot.
                    Check(false,"Enemy015 packet has a reachable actual Foe setup: "+spriteKind);
                    UnityEngine.Object.Destroy(actorObject);
                    return null;
                }
            } catch {
                UnityEngine.Object.Destroy(actorObject);
                throw;
            } finally {
                stage=restoreStage;
            }
            // Released kinds must have a bank owned by EnemyLocomotion015 whose metadata Kind
            // equals spriteKind. Every other kind must be unowned and use exactly
            // SpriteLibrary.Get(spriteKind).
            bool experimental=EnemyLocomotion015.IsReleasedKind015(spriteKind);
            bool felInProduction=EnemyLocomotion015.IsOwned(actor.Bank);
            Check(experimental?(felInProduction&&EnemyLocomotion015.TryMetadata(actor.Bank,out EnemyLocomotion015.Metadata felMetadata)&&felMetadata.Kind==spriteKind):(!felInProduction&&actor.Bank==SpriteLibrary.Get(spriteKind)),"Enemy015 production Foe setup/form transition follows actual admission: "+spriteKind);
            return actor;
        }
        /// <summary>
        /// The stride is 60% of the scaled stride width, never below 180. For example, StridePixels
        /// 200 at Scale 1 gives 120, so 180 is used; 400 at Scale 1.5 gives 360.
        /// </summary>
        private Vector2 EnemyOpenOrigin015(EnemyMotionProbeFoe015 actor) {
            float stride=Mathf.Max(180f,EnemyLocomotion015.StridePixels(actor.Bank)*actor.Scale*0.6f);
            // Scans every third cell, six cells in from each edge, row by row. The first candidate
            // that passes wins, so the result is the lowest y, then lowest x, open spot.
            for(int y=6;y<world.depth-6;y+=3)
                for(int x=6;x<world.width-6;x+=3){
                    Vector2 candidate=Iso.World(x,y);
                    // A candidate must fit the actor's radius and then reach the full stride along
                    // all eight rays, at angles 0, -45°, -90° and so on.
                    if(!world.BodyClear(candidate,actor.radius))continue;
                    bool clear=true;
                    for(int i=0;i<8;i++) if(!world.CanTraverse(candidate,candidate+V.FromAngle(-i*Mathf.PI/4)*stride,actor.radius)){clear=false;break;}
                    if(clear) return candidate;
                }
            // With no open spot, a failure is recorded and the nearest walkable point to the hero
            // is used instead, so callers still get a position.
            Check(false,"Enemy015 open eight-direction footprint fixture exists: "+actor.kind);
            return world.NearestWalkable(hero.Position,actor.radius);
        }
        /// <summary>
        /// Returns the SHA-256 digest as 64 lowercase hex characters with no separators.
        /// </summary>
        private static string EnemyHash015(byte[] bytes) {
            using(System.Security.Cryptography.SHA256 sha=System.Security.Cryptography.SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-","").ToLowerInvariant();
        }
        /// <summary>
        /// Blits the atlas into a temporary ARGB32 render texture with sRGB writes off and reads it
        /// back through a scratch Texture2D. The array is in Unity's bottom-left, row-major order.
        /// The finally block restores the previous active target and sRGB flag and releases the
        /// temporary textures even if the readback throws.
        /// </summary>
        private Color32[] EnemyAtlasPixels015(Texture2D atlas) {
            RenderTexture previousTarget=RenderTexture.active;
            bool previousSrgb=GL.sRGBWrite;
            RenderTexture linear=RenderTexture.GetTemporary(atlas.width,atlas.height,0,RenderTextureFormat.ARGB32);
            Texture2D copy=null;
            try{
                GL.sRGBWrite=false;
                Graphics.Blit(atlas,linear);
                RenderTexture.active=linear;
                copy=new Texture2D(atlas.width,atlas.height,TextureFormat.RGBA32,false);
                copy.ReadPixels(new Rect(0,0,atlas.width,atlas.height),0,0);
                copy.Apply();
                return copy.GetPixels32();
            } finally {
                RenderTexture.active=previousTarget;
                GL.sRGBWrite=previousSrgb;
                RenderTexture.ReleaseTemporary(linear);
                if(copy) UnityEngine.Object.Destroy(copy);
            }
        }
        /// <summary>
        /// Hashes the frame's RGBA bytes row by row, so the same paint hashes the same wherever the
        /// rect sits in the atlas. For example, a 64×32 rect gives 8192 bytes. opaque counts pixels
        /// with alpha above 24.
        /// </summary>
        private string EnemyPaintedFrame015(Sprite frame,Color32[] pixels,out int opaque) {
            int width=Mathf.RoundToInt(frame.rect.width),height=Mathf.RoundToInt(frame.rect.height);
            opaque=0;
            byte[] bytes=new byte[width*height*4];
            int at=0;
            for(int y=0;y<height;y++)
                for(int x=0;x<width;x++){
                    // pixels must come from frame.texture, because the index is (rect.y + y) ×
                    // texture width + rect.x + x.
                    Color32 c=pixels[(Mathf.RoundToInt(frame.rect.y)+y)*frame.texture.width+Mathf.RoundToInt(frame.rect.x)+x];
                    if(c.a>24) opaque++;
                    bytes[at++]=c.r;bytes[at++]=c.g;bytes[at++]=c.b;bytes[at++]=c.a;
                }
            return EnemyHash015(bytes);
        }
        /// <summary>
        /// Counts opaque pixels, alpha above 24, in a 7×7 window around the foot, clipped to the
        /// frame, so the result is 0 to 49. foot.y is measured from the top. For example, with
        /// height 64 and foot (20,10), the center is row 54 and rows 51 to 57 are tested.
        /// </summary>
        private int EnemySolePixels015(Sprite frame,Color32[] pixels,Vector2 foot) {
            int width=Mathf.RoundToInt(frame.rect.width),height=Mathf.RoundToInt(frame.rect.height),hits=0;
            int centerX=Mathf.RoundToInt(foot.x),centerY=Mathf.RoundToInt(height-foot.y);
            for(int y=Mathf.Max(0,centerY-3);y<=Mathf.Min(height-1,centerY+3);y++)
                for(int x=Mathf.Max(0,centerX-3);x<=Mathf.Min(width-1,centerX+3);x++)
                    if(pixels[(Mathf.RoundToInt(frame.rect.y)+y)*frame.texture.width+Mathf.RoundToInt(frame.rect.x)+x].a>24) hits++;
            return hits;
        }
        /// <summary>
        /// Returns, for each name in Dirs.Names, eight poses that each hold two legs' source frame
        /// and sole point. A missing rig, a frame count other than 8, a leg count other than 2, a
        /// bad source frame or a sole without two numbers all throw InvalidOperationException.
        /// </summary>
        private Dictionary<string,Game.EnemySourcePose015[]> EnemySourceMapping015(EnemyLocomotion015.Metadata metadata) {
            TextAsset asset=Resources.Load<TextAsset>(metadata.ResourceRoot+"/rig");
            if(asset==null) throw new InvalidOperationException("Enemy015 actual leg-source rig missing: "+metadata.Kind);
            Dictionary<string,object> doc=J.Obj(EnemyLocomotion015.ReadStrictPacket(asset.text));
            Dictionary<string,object> directions=J.Obj(doc,"directions");
            Dictionary<string,Game.EnemySourcePose015[]> result=new Dictionary<string,Game.EnemySourcePose015[]>();
            foreach(string name in Dirs.Names){ List<object> frames=J.Arr(J.Obj(directions,name),"frames");
                if(frames.Count!=8) throw new InvalidOperationException("Enemy015 exact eight-phase source mapping missing: "+name);
                Game.EnemySourcePose015[] poses=new Game.EnemySourcePose015[8]; result.Add(name,poses);
                for(int phase=0;phase<8;phase++) { List<object> legs=J.Arr(J.Obj(frames[phase]),"legs");
                    if(legs.Count!=2) throw new InvalidOperationException("Enemy015 exact two-leg source mapping missing: "+name+'/'+phase);
                    Game.EnemySourcePose015 pose=new Game.EnemySourcePose015(); poses[phase]=pose;
                    for(int leg=0;leg<2;leg++){ Dictionary<string,object> record=J.Obj(legs[leg]);
                        // A missing source_frame means the leg uses its own phase. The value must
                        // be a whole number from 0 to 7: 3.0 passes, while 3.5, 8, NaN or infinity
                        // throw.
                        float srcFloat=J.Has(record,"source_frame")?J.F(record,"source_frame",0f):phase;
                        if(float.IsNaN(srcFloat)||float.IsInfinity(srcFloat)||srcFloat<0f||srcFloat>7f||srcFloat!=Mathf.Floor(srcFloat)) throw new InvalidOperationException("Enemy015 exact integer source phase missing: "+name+'/'+phase+'/'+leg);
                        List<object> sole=J.Arr(record,"sole"); if(sole.Count!=2) throw new InvalidOperationException("Enemy015 painted source sole missing: "+name+'/'+phase+'/'+leg);
                        pose.Frames[leg]=(int)srcFloat; pose.Feet[leg]=new Vector2(J.F(sole[0],0f),J.F(sole[1],0f));
                        // A leg painted from a different phase must carry body_rows and body_hip.
                        // A leg using its own phase needs neither.
                        Check(srcFloat==phase||(J.Has(record,"body_rows")&&J.Has(record,"body_hip")),"Enemy015 alternate painted leg source retains explicit current-body mask/join: "+metadata.Kind+'/'+name+'/'+phase+'/'+leg);
                    }
                }
            }
            return result;
        }
        /// <summary>
        /// Checks that the body transform is at rest, with zero local offset, identity rotation and
        /// scale (Scale, Scale, 1). The private blend and legs sprite renderers must be missing or
        /// disabled.
        /// </summary>
        private void EnemyQuietBody015(EnemyMotionProbeFoe015 actor,string label) {
            Transform body=actor.Body.transform;
            Check(body.localPosition.sqrMagnitude<1e-6f&&Quaternion.Angle(body.localRotation,Quaternion.identity)<0.001f,"Enemy015 owned walking has no whole-body lift/recoil/lean: "+label);
            Check(Vector3.Distance(body.localScale,new Vector3(actor.Scale,actor.Scale,1))<1e-4f,"Enemy015 owned walking has no breathing/impact scale distortion: "+label);
            SpriteRenderer blend=EnemyField015<SpriteRenderer>(actor,typeof(Actor),"blend");
            SpriteRenderer legs=EnemyField015<SpriteRenderer>(actor,typeof(Actor),"legs");
            Check((blend==null||!blend.enabled)&&(legs==null||!legs.enabled),"Enemy015 one complete silhouette without ghost or duplicate legs: "+label);
        }
        /// <summary>
        /// Renders only the current stance leg of the composed limb mesh and returns image and
        /// measurement fields. Stance must be 0 or 1, and vertices Stance×16 to Stance×16+15 are
        /// that leg's.
        /// </summary>
        private Dictionary<string,object> EnemySupportPixels015(EnemyMotionProbeFoe015 actor,string kind,
            string direction,int frame,int subtick,Camera camera,RenderTexture target,Vector3 projected) {
            EnemyWalkPresentation015 presentation=EnemyField015<EnemyWalkPresentation015>(actor,typeof(Actor),"enemyWalk015");
            if(presentation==null||!presentation.Visible||!presentation.LimbRenderer||
                presentation.Stance<0||presentation.Stance>1) throw new InvalidOperationException("Enemy015 actual stance mesh unavailable: "+kind);
            MeshRenderer renderer=presentation.LimbRenderer; MeshFilter filter=renderer.GetComponent<MeshFilter>();
            if(!filter||!filter.sharedMesh) throw new InvalidOperationException("Enemy015 actual composed mesh missing: "+kind);
            int triangleStart=presentation.Stance*16,triangleEnd=triangleStart+16;
            List<int> supportIndices=new List<int>(); int[] allTriangles=filter.sharedMesh.triangles;
            // A triangle is kept only if all three of its indices lie in the leg's vertex range.
            // Forty-two indices means fourteen triangles.
            for(int i=0;i<allTriangles.Length;i+=3) if(allTriangles[i]>=triangleStart&&allTriangles[i]<triangleEnd&&
                allTriangles[i+1]>=triangleStart&&allTriangles[i+1]<triangleEnd&&allTriangles[i+2]>=triangleStart&&allTriangles[i+2]<triangleEnd){
                supportIndices.Add(allTriangles[i]);supportIndices.Add(allTriangles[i+1]);supportIndices.Add(allTriangles[i+2]);
            }
            Check(supportIndices.Count==42,"Enemy015 stance-only GPU probe uses all actual composed leg triangles: "+kind+"/"+direction+"/"+frame);
            Dictionary<Renderer,bool> previousVisibility=new Dictionary<Renderer,bool>();
            // The enabled state of every renderer under the body, including inactive ones, is
            // saved so that finally can restore it exactly.
            foreach(Renderer itemRenderer in actor.Body.GetComponentsInChildren<Renderer>(true)) previousVisibility.Add(itemRenderer,itemRenderer.enabled);
            GameObject probe=null; Mesh probeMesh=null; Texture2D readback=null;
            try{
                // The mesh is copied so the shared production mesh keeps all its triangles. The
                // probe copies the limb renderer's parent, local transform, material, property
                // block and sorting, so it draws exactly where the limb does.
                probeMesh=UnityEngine.Object.Instantiate(filter.sharedMesh); probeMesh.name="Enemy015 actual composed stance probe";
                probeMesh.triangles=supportIndices.ToArray();
                probe=new GameObject("Enemy015 isolated actual stance"){layer=31};
                probe.transform.SetParent(renderer.transform.parent,false);
                probe.transform.localPosition=renderer.transform.localPosition;
                probe.transform.localRotation=renderer.transform.localRotation;
                probe.transform.localScale=renderer.transform.localScale;
                probe.AddComponent<MeshFilter>().sharedMesh=probeMesh;
                MeshRenderer supportRenderer=probe.AddComponent<MeshRenderer>();
                supportRenderer.sharedMaterial=renderer.sharedMaterial;
                MaterialPropertyBlock block=new MaterialPropertyBlock(); renderer.GetPropertyBlock(block);
                supportRenderer.SetPropertyBlock(block);supportRenderer.sortingLayerID=renderer.sortingLayerID;
                supportRenderer.sortingOrder=renderer.sortingOrder;
                // All original renderers are disabled just before rendering, so only the probe's
                // triangles reach the target.
                foreach(KeyValuePair<Renderer,bool> pair in previousVisibility) pair.Key.enabled=false;
                camera.Render(); RenderTexture.active=target; readback=new Texture2D(target.width,target.height,TextureFormat.RGBA32,false);
                readback.ReadPixels(new Rect(0,0,target.width,target.height),0,0);readback.Apply(); Color32[] supportPixels=readback.GetPixels32();
                // The window runs from 4 px below to 10 px above the projected point and 24 px to
                // each side, clamped to the target. Pixels with alpha above 0.1 feed an
                // alpha-weighted centroid. For example, pixels at x 10 with alpha 1 and x 12 with
                // alpha 0.5 give a centroid x of (10.5 + 6.25) / 1.5 ≈ 11.17.
                const int pad=4; Vector2 area=Vector2.zero; float mass=0; int supportHits=0;
                for(int y=Mathf.Max(0,Mathf.RoundToInt(projected.y)-pad);
                    y<=Mathf.Min(target.height-1,Mathf.RoundToInt(projected.y)+10);y++)
                    for(int x=Mathf.Max(0,Mathf.RoundToInt(projected.x)-24);
                        x<=Mathf.Min(target.width-1,Mathf.RoundToInt(projected.x)+24);x++){
                        float alpha=supportPixels[y*target.width+x].a/255f;if(alpha<=0.1f) continue;
                        area+=new Vector2(x+.5f,y+.5f)*alpha;mass+=alpha;supportHits++;
                    }
                Check(supportHits>0&&mass>0,"Enemy015 actual stance-only painted sole renders independently of body/other boot: "+kind+"/"+direction+"/"+frame+'/'+subtick);
                // The centroid is turned into a world point at depth 20. It is zero when no pixel
                // hit.
                Vector2 solePoint=mass>0?(Vector2)camera.ScreenToWorldPoint(new Vector3(area.x/mass,area.y/mass,20f)):Vector2.zero;
                // The path looks like enemy015_support/kind/dir_07_q2.png, with the frame padded
                // to two digits.
                string relative="enemy015_support/"+kind+'/'+direction+'_'+frame.ToString("D2")+"_q"+subtick+".png";
                string path=Path.Combine(OutDir(),relative); Directory.CreateDirectory(Path.GetDirectoryName(path)); byte[] png=readback.EncodeToPNG(); File.WriteAllBytes(path,png); enemyMotionSupportImages015++;
                return new Dictionary<string,object>{["support_only_image"]=relative,["support_only_image_sha256"]=EnemyHash015(png),
                    ["support_only_actual_triangles"]=supportIndices.Count/3,["support_only_stance"]=presentation.Stance,["support_only_patch_pixels"]=supportHits,
                    ["support_only_patch_world_x"]=solePoint.x,["support_only_patch_world_y"]=solePoint.y,
                    ["support_only_geometry_policy"]="Temporary copy of actual composed production mesh, stance triangles only; identical current material/property block/world transform. Full hierarchy retained separately."};
            } finally {
                // Renderers destroyed in the meantime are skipped by the Unity null check. The
                // probe is deactivated before Destroy because destruction is deferred to the end
                // of the frame.
                foreach(KeyValuePair<Renderer,bool> pair in previousVisibility) if(pair.Key) pair.Key.enabled=pair.Value;
                if(probe) {probe.SetActive(false);UnityEngine.Object.Destroy(probe);}if(probeMesh) UnityEngine.Object.Destroy(probeMesh);if(readback) UnityEngine.Object.Destroy(readback);
            }
        }
        /// <summary>
        /// For each of the two shadow legs, swaps a single-leg copy into the production shadow
        /// filter and checks that the shadow sole is within 0.015 of the segment sole. It renders
        /// on layer 31 with body renderers hidden, counts pixels with alpha above 20 in a 13×13
        /// window around the projected sole and writes one PNG per leg.
        /// </summary>
        private void EnemyShadowPixels016(EnemyMotionProbeFoe015 actor,string kind,string direction,int frame,Camera camera,RenderTexture target) {
            EnemyWalkPresentation015 presentation=EnemyField015<EnemyWalkPresentation015>(actor,typeof(Actor),"enemyWalk015");
            MeshRenderer shadow=presentation?.ShadowLimbRenderer;
            if(!shadow||!shadow.enabled) throw new InvalidOperationException("Enemy016 actual shadow renderer unavailable");
            MeshFilter filter=shadow.GetComponent<MeshFilter>();Mesh original=filter.sharedMesh;
            Dictionary<Renderer,bool> oldVisibility=new Dictionary<Renderer,bool>();
            foreach(Renderer renderer in actor.Body.GetComponentsInChildren<Renderer>(true)) oldVisibility.Add(renderer,renderer.enabled);
            // The shadow's layer is saved because it is changed to 31 below. Both the layer and
            // the filter's mesh are restored in finally.
            int oldLayer=shadow.gameObject.layer;Mesh probeMesh=null;Texture2D readback=null;
            try{
                foreach(KeyValuePair<Renderer,bool> pair in oldVisibility) pair.Key.enabled=false;
                shadow.gameObject.layer=31; // Isolated measurement only; production layer restored.
                for(int leg=0;leg<2;leg++){
                    // Leg 0 uses vertices 0 to 15 and leg 1 uses 16 to 31. The same
                    // all-three-indices rule as the support probe keeps only one leg's triangles.
                    int start=leg*16;int end=start+16;List<int> indices=new List<int>();int[] triangles=original.triangles;
                    for(int i=0;i<triangles.Length;i+=3) if(triangles[i]>=start&&triangles[i]<end&&triangles[i+1]>=start&&triangles[i+1]<end&&triangles[i+2]>=start&&triangles[i+2]<end){indices.Add(triangles[i]);indices.Add(triangles[i+1]);indices.Add(triangles[i+2]);}
                    Check(indices.Count==42,"Enemy016 shadow probe retains the actual14 triangles of one painted leg");
                    // Unlike the support probe, this swaps the mesh on the real shadow renderer.
                    // Everything later relies on the filter being reset to original.
                    probeMesh=UnityEngine.Object.Instantiate(original);probeMesh.triangles=indices.ToArray();filter.sharedMesh=probeMesh;
                    Check(presentation.TryShadowSoleWorldForReview015(leg,out Vector3 segmentSole,out Vector3 shadowSole),"Enemy016 actual shadow UV sole is measurable");
                    Vector3 expectedScreen=camera.WorldToScreenPoint(segmentSole);
                    camera.Render();RenderTexture.active=target;readback=new Texture2D(target.width,target.height,TextureFormat.RGBA32,false);
                    readback.ReadPixels(new Rect(0,0,target.width,target.height),0,0);readback.Apply();Color32[] pixels=readback.GetPixels32();int localPixels=0;
                    for(int y=Mathf.Max(0,Mathf.RoundToInt(expectedScreen.y)-6);y<=Mathf.Min(target.height-1,Mathf.RoundToInt(expectedScreen.y)+6);y++)
                        for(int x=Mathf.Max(0,Mathf.RoundToInt(expectedScreen.x)-6);x<=Mathf.Min(target.width-1,Mathf.RoundToInt(expectedScreen.x)+6);x++) if(pixels[y*target.width+x].a>20) localPixels++;
                    Check(localPixels>0&&Vector3.Distance(segmentSole,shadowSole)<=0.015f,"Enemy016 actual isolated shadow paint reaches the body sole: "+kind+'/'+direction+'/'+frame+"/leg"+leg+" pixels="+localPixels);
                    string output=Path.Combine(OutDir(),"enemy016_shadow",kind,direction+'_'+frame.ToString("D2")+"_leg"+leg+".png");
                    Directory.CreateDirectory(Path.GetDirectoryName(output));File.WriteAllBytes(output,readback.EncodeToPNG());
                    // After each leg the original mesh is put back before its copy is destroyed,
                    // so the filter never points at a destroyed mesh. The next leg then starts
                    // from the production mesh.
                    filter.sharedMesh=original;UnityEngine.Object.Destroy(probeMesh);probeMesh=null;UnityEngine.Object.Destroy(readback);readback=null;
                }
            } finally {
                filter.sharedMesh=original;shadow.gameObject.layer=oldLayer;foreach(KeyValuePair<Renderer,bool> pair in oldVisibility) if(pair.Key) pair.Key.enabled=pair.Value;
                if(probeMesh) UnityEngine.Object.Destroy(probeMesh);if(readback) UnityEngine.Object.Destroy(readback);
            }
        }
    }
}
