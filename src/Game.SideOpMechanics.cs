using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.UI;
namespace SeltaVik { public partial class Game : MonoBehaviour {
// A live side objective. Each one is a self-contained mechanic with its own
// pickups, foes and a target the run can point toward.
internal sealed partial class HeistOp : SideOpMechanic {
 readonly List<Sweep> sweeps=new List<Sweep>();
 readonly List<int> driveRooms=new List<int>();
 readonly List<Pickup> drives=new List<Pickup>();
 float grace=3;
 static readonly Dictionary<int,Sprite> wedges=new Dictionary<int,Sprite>();
 sealed class Sweep{public Vector2 pivot;public float angle,speed,radius,half;public Transform root;public SpriteRenderer cone;}
 public override bool Setup(){
  // Ledger drives inside the corporate wing: walkable, spread out, never
  // the start or the keycard or another op pickup.
  List<Vector2>accepted=new List<Vector2>();
  if(!g.SideOpSpread(Count,new HashSet<int>(),driveRooms,accepted,false))return false;
  for(int i=0;i<Count;i++)drives.Add(g.SideOpObject(accepted[i],"LEDGER DRIVE "+(i+1)+" OF "+Count,i,"drive"+i));
  // Rotating cone sweeps watch the drive rooms first, then other main rooms,
  // up to the configured count; being seen by one fills the alarm.
  int n=J.I(P,"sweeps",6);
  List<int>rooms=new List<int>(driveRooms);
  // Room 0 is skipped. Drive rooms always keep their sweeps, even when there are more of them than
  // the sweep count.
  for(int i=1;i<run.layout.rooms.Count&&rooms.Count<n;i++)if(!rooms.Contains(i)&&run.layout.rooms[i].main)rooms.Add(i);
  foreach(int r in rooms)AddSweep(r);
  return true;}
 void AddSweep(int room){
  Vector2 center=Iso.World(run.layout.rooms[room].center);
  Vector2 pivot=g.world.NearestWalkable(center,0);
  for(int t=0;t<12;t++){
   Vector2 p=g.world.NearestWalkable(center+V.FromAngle((float)run.rng.NextDouble()*Mathf.PI*2)*150,0);
   // Up to 12 random spots 150 units out are tried, each needing 130 units from every placed
   // point; otherwise the pivot stays at the room centre.
   bool spaced=true;foreach(Vector2 q in run.placed)if(Vector2.Distance(q,p)<130){spaced=false;break;}
   if(spaced){pivot=p;break;}}
  Sweep s=new Sweep{pivot=pivot,angle=(float)run.rng.NextDouble()*Mathf.PI*2,speed=J.F(P,"sweep_speed",0.55f)*(run.rng.NextDouble()<0.5?-1:1),radius=J.F(P,"sweep_radius",390),half=J.F(P,"sweep_half_angle",0.52f)};
  s.root=new GameObject("SideOpSweep").transform;s.root.SetParent(g.SideOpRoot,false);s.root.position=s.pivot;
  // The wedge sprite is built once per half-angle and cached; the radius
  // comes from the scale alone.
  s.cone=Art.Renderer(s.root,"Cone",Wedge(s.half),Art.AdditiveMat,-30950);
  // The sprite is 128 units long at 1 pixel per unit, so scaling by radius/128 makes the cone
  // reach exactly the radius, e.g. 390/128 ≈ 3.05.
  s.cone.transform.localScale=new Vector3(s.radius/128,s.radius/128,1);
  sweeps.Add(s);Paint(s,false);}
 static Sprite Wedge(float half){
  // Half-angles are keyed to thousandths, so 0.52 becomes 520, and any two halves that round to
  // the same key share one sprite.
  int key=Mathf.RoundToInt(half*1000);Sprite sp;
  if(wedges.TryGetValue(key,out sp))return sp;
  // The loops and the pixel array use a 128 by 256 layout, with x running away from the pivot and
  // y across the wedge.
  Texture2D t=new Texture2D(128,256,TextureFormat.RGBA32,false){wrapMode=TextureWrapMode.Clamp,filterMode=FilterMode.Bilinear};
  Color32[] px=new Color32[128*256];
  for(int y=0;y<256;y++)for(int x=0;x<128;x++){
   // u runs 0 to 1 from the pivot outward and v runs -1 to 1 across, so r is the distance in
   // sprite lengths and ang is the angle off the centre axis.
   float u=(x+0.5f)/128,v=((y+0.5f)/256)*2-1,r=Mathf.Sqrt(u*u+v*v),ang=Mathf.Abs(Mathf.Atan2(v,u));
   // Fades out from the pivot; the radial edges and the rim get a
   // brighter band.
   float a=(r<=1&&ang<=half)
    ?Mathf.Pow(1-r,0.6f)*0.8f+((half-ang<0.04f||r>0.96f)?0.35f:0)
    :0;
   px[y*128+x]=new Color(1,1,1,Mathf.Clamp01(a));}
  t.SetPixels32(px);t.Apply();
  // The pivot at (0, 0.5) puts the wedge tip on the root, so turning the root swings the cone
  // around the pivot.
  sp=Sprite.Create(t,new Rect(0,0,128,256),new Vector2(0,.5f),1);
  wedges[key]=sp;return sp;}
 void Paint(Sweep s,bool seeing){
  Color c=seeing?new Color(1,0.22f,0.12f)*0.62f:level>=3?new Color(1,0.3f,0.2f)*0.36f:new Color(1,0.72f,0.3f)*0.26f;
  c.a=1;s.cone.color=c;}
 public override void Tick(float dt){
  Hero h=g.hero;bool seen=false;
  grace=Mathf.Max(0,grace-dt);
  foreach(Sweep s in sweeps){
   s.angle+=s.speed*dt;
   // The angle is kept in radians and converted only for the transform.
   s.root.rotation=Quaternion.Euler(0,0,s.angle*Mathf.Rad2Deg);
   Vector2 to=h.Position-s.pivot;
   // DeltaAngle wraps to ±180 degrees, so an angle that grows without bound still compares
   // correctly. Nothing within 40 units of the pivot is seen, and nothing at all during grace.
   bool sees=grace<=0&&to.magnitude>40&&to.magnitude<s.radius
    &&Mathf.Abs(Mathf.DeltaAngle(s.angle*Mathf.Rad2Deg,Mathf.Atan2(to.y,to.x)*Mathf.Rad2Deg))<s.half*Mathf.Rad2Deg
    &&g.world.ClearSight(s.pivot,h.Position);
   // Every sweep is repainted each tick, including ones that no longer see the hero.
   Paint(s,sees);seen|=sees;}
  // From level 3 the meter stops mattering, and a response is sent every 16 seconds instead.
  if(level<3){
   // An unbroken run of seconds under the sweep fills the (alarm) meter; a
   // clear stretch bleeds it back off.
   alarm=seen?alarm+J.F(P,"alarm_rate",26)*dt
    :Mathf.Max(0,alarm-J.F(P,"alarm_decay",5)*dt);
   // Raise zeroes the alarm, so each fill raises the level exactly once.
   if(alarm>=100f)Raise();}
  else{lockdownClock-=dt;if(lockdownClock<=0){lockdownClock=16;Response();}}}
 public override bool Node(Pickup node){
  if(node==uplink){g.Burst(node.Position+new Vector2(0,40),110,new Color(.45f,.85f,1),.6f,5);g.SideOpComplete();return true;}
  if(!drives.Contains(node))return false;
  taken++;drives.Remove(node);run.checkpoint=node.Position;
  g.sound.Play("loot");g.Burst(node.Position+new Vector2(0,40),80,new Color(.45f,.85f,1),.5f,3);
  g.Toast("LEDGER DRIVE "+taken+" OF "+Count+" SECURED");
  // Lines are indexed by the order of pickup, not by which drive was taken.
  Say(Line("drive",taken-1));
  if(taken>=Count){
   // The uplink waits back where the run began, across the whole map.
   Vector2 at=g.world.NearestWalkable(run.start+new Vector2(90,30),g.hero.radius);
   // If the spot beside the start is unreachable, the uplink sits on the start itself.
   if(!g.SideOpReachable(run.start,at))at=run.start;
   uplink=g.SideOpObject(at,"UPLINK / SEND THE LEDGER",99,"uplink");
   Say(Line("exit",-1));}
  return true;}
 void Raise(){
  // The 5-second grace keeps the same sweep from re-triggering while the player escapes.
  level++;alarm=0;grace=5;
  g.sound.Play("boss");
  g.Toast(level>=3?"FULL LOCKDOWN • response teams keep coming":"ALARM LEVEL "+level+" • response team inbound");
  Say(Line("alarm"+level,-1));
  Response();
  if(level>=3)lockdownClock=16;}
 void Response(){
  // If no ambush point is found, no team comes, but the level has still gone up.
  if(!Ambush(380,540,out Vector2 at))return;
  List<string>roster=g.SideOpRoster();
  List<string>kinds=new List<string>();
  // Team size is 2+level+Stage/2 with integer division, e.g. level 2 at Stage 3 gives 5. From
  // level 2 the first member is always an enforcer.
  for(int i=0;i<2+level+Stage/2;i++)kinds.Add(level>=2&&i==0?"corporate_enforcer":roster[run.rng.Next(roster.Count)]);
  g.SideOpPack(at,kinds.Count,kinds.ToArray(),40,150);}
 /// <summary>
 /// Only drive rooms get ordinary packs, sized 2+Stage/2; every other room gets none.
 /// </summary>
 public override int PackSize(int room,int normal){return driveRooms.Contains(room)?2+Stage/2:0;}
 /// <summary>
 /// The gold bonus rewards staying unseen: 1.5 with no alarm, 1.2 after the first, 1 after that.
 /// </summary>
 public override float GoldBonus(){return level==0?1.5f:level==1?1.2f:1;}
 public override void Revive(){alarm=0;grace=4;}
 public override string Objective(){
  return taken>=Count?"Bring the drives to the uplink at the entrance":"Lift the ledger drives without being seen";}
 public override string Progress(){
  return "Drives "+taken+"/"+Count+"  •  "+(level>=3?"LOCKDOWN":"alarm "+level+" / "+Mathf.FloorToInt(alarm)+"%");}
 public override Vector2? Target(){
  if(taken<Count)return Nearest(drives)?.Position;
  // With every drive taken, point at the uplink back at the run's entrance.
  return uplink!=null?uplink.Position:run.start;}
}
// Jules stays shielded until the rage nodes are broken. Bringing him below
// the health floor, or killing him, leaves him down with a help-up pickup
// that completes the op.
internal sealed class PursuitOp : SideOpMechanic {
 readonly List<Pickup> nodes=new List<Pickup>();
 Foe jules;Pickup helpUp;
 int broken,julesRoom;
 bool subdued,pendingSubdue;
 float huntClock;float floorHp;
 int Total=>J.I(P,"nodes",3);
 internal Foe Jules=>jules;
 internal IReadOnlyList<Pickup> Nodes=>nodes;
 internal int Broken=>broken;
 internal bool Subdued=>subdued;
 internal bool PendingSubdue=>pendingSubdue;
 internal Pickup HelpUp=>helpUp;
 internal float FloorHp=>floorHp;
 public override bool Setup(){
  // Jules holds the boss room; the nodes are spread over the other rooms.
  julesRoom=run.layout.boss;
  if(!g.SideOpPlace(julesRoom,out Vector2 jp))return false;
  run.placed.Add(jp);
  List<int>nrooms=new List<int>();List<Vector2>accepted=new List<Vector2>();
  if(!g.SideOpSpread(Total,new HashSet<int>{julesRoom},nrooms,accepted,false))return false;
  for(int i=0;i<Total;i++)nodes.Add(g.SideOpObject(accepted[i],"RAGE NODE "+(i+1)+" OF "+Total,i,"rage"+i));
  jules=g.SpawnEnemy("bleed_gamer",jp);
  jules.MakeElite(2,Foe.RollAffixes(Mathf.Clamp(1+Stage/2,1,3)),"JULES / RANKED TYRANT");
  // Stage 2 gives 900+900 = 1800 before health scaling.
  jules.maxHp=(900+450*Stage)*g.HealthScale();jules.hp=jules.maxHp;
  // The fraction is clamped to 0.05–0.9. At the 0.2 default and 1800 max health, the floor is 360.
  floorHp=jules.maxHp*Mathf.Clamp(J.F(P,"subdue_fraction",0.20f),0.05f,0.9f);
  huntClock=J.F(P,"hunt_interval",22);
  return true;}
 public override void Tick(float dt){
  // A knock-down that was announced during a strike takes effect here,
  // once the strike has resolved.
  if(pendingSubdue&&!subdued)Subdue(jules!=null?jules.Position:g.hero.Position,true);
  if(subdued||jules==null||jules.dead)return;
  // Every interval, a Jules left far behind jumps to a spot near the
  // player, so the player cannot simply leave him.
  huntClock-=dt;if(huntClock>0)return;
  // The clock resets before the distance check, so a nearby Jules is checked again only after a
  // full interval.
  huntClock=J.F(P,"hunt_interval",22);
  // The hunt jump only happens when Jules is at least 900 units from the hero.
  if(Vector2.Distance(jules.Position,g.hero.Position)<900||!Ambush(420,600,out Vector2 at))return;
  g.Burst(jules.Position+new Vector2(0,40),70,V.Hex("ff5a3c",1),0.35f,3);
  jules.Position=at;
  g.Burst(at+new Vector2(0,40),70,V.Hex("ff5a3c",1),0.35f,3);
  g.Toast("JULES IS HUNTING YOU");}
 public override float Incoming(Foe foe,float amount){
  if(foe!=jules)return amount;
  // Jules takes no damage between the announcement and the tick that resolves it, so he cannot die
  // in that gap.
  if(subdued||pendingSubdue)return 0;
  if(broken<Total){
   g.SideOpShieldNotice(foe,Line("shield",-1),V.Hex("ff5a3c",1));return 0;}
  // Only strikes that leave him strictly above the floor land; ending exactly on the floor also
  // subdues him.
  if(foe.hp-amount>floorHp)return amount;
  // This strike would take him below the floor: announce it now, resolve
  // it in the next tick.
  foe.hp=Mathf.Min(foe.hp,floorHp);pendingSubdue=true;return 0;}
 // A subdued Jules leaves the fight: optionally removed from the foes, with
 // a help-up pickup near him and a checkpoint there.
 void Subdue(Vector2 at,bool remove){
  subdued=true;pendingSubdue=false;
  if(remove&&jules!=null){g.foes.Remove(jules);UnityEngine.Object.Destroy(jules.gameObject);g.enemyFrame=-1;}
  Vector2 p=g.world.NearestWalkable(at,g.hero.radius);
  // An unreachable help-up spot falls back to 70 units beside the hero.
  if(!g.SideOpReachable(g.hero.Position,p))p=g.world.NearestWalkable(g.hero.Position+new Vector2(70,0),g.hero.radius);
  g.Burst(p+new Vector2(0,40),90,new Color(1f,.8f,.55f),.6f,5);
  helpUp=g.SideOpObject(p,"JULES / HELP UP",50,"jules");
  run.checkpoint=p;
  Say(Line("subdued",-1));}
 public override bool Node(Pickup node){
  if(node==helpUp){g.SideOpComplete();return true;}
  if(!nodes.Contains(node))return false;
  broken++;nodes.Remove(node);run.checkpoint=node.Position;
  g.sound.Play("portal");g.Burst(node.Position+new Vector2(0,40),80,V.Hex("ff5a3c",1),.5f,3);
  g.Toast("RAGE NODE "+broken+" OF "+Total+" BROKEN");
  Say(Line("node",broken-1));
  // Each broken node calls a small pack of foes nearby.
  if(g.SideOpSpawnPoint(node.Position,120f,240,out Vector2 at))g.SideOpPack(at,2,null,40,120f);
  return true;}
 public override void Killed(Foe foe){
  if(foe==jules&&!subdued)Subdue(foe.Position,false);}
 public override void Revive(){
  // Revive restores Jules to full health only while the fight is still open.
  if(!subdued&&!pendingSubdue&&jules!=null&&!jules.dead)jules.hp=jules.maxHp;}
 public override int PackSize(int room,int normal){return room==julesRoom?0:normal;}
 public override string Objective(){
  if(broken<Total)return "Break the rage nodes before you fight Jules";
  return subdued?"Help Jules up":"Bring Jules down without finishing the fight";}
 public override string Progress(){
  return "Rage nodes "+broken+"/"+Total+(broken<Total?"  •  Jules shielded":subdued?"  •  Jules is down":"  •  Jules can be hit");}
 public override Vector2? Target(){
  if(broken<Total)return Nearest(nodes)?.Position;
  if(!subdued)return jules!=null&&!jules.dead?jules.Position:(Vector2?)null;
  return helpUp!=null?helpUp.Position:(Vector2?)null;}
}
// Lights-Out: the map is dark and foes in shadow can't be hurt. Channeling
// at a beacon relights it and lights the area around it; once every beacon
// is lit, the owner of the dark appears in the last room.
internal sealed class DarknessOp : SideOpMechanic {
 readonly List<Pickup>beacons=new List<Pickup>();
 readonly List<Vector2>lit=new List<Vector2>();
 readonly HashSet<Pickup>ambushed=new HashSet<Pickup>();
 Foe owner;
 Vector2 ownerAt;
 int Total=>J.I(P,"beacons",4);
 float BeaconRadius=>J.F(P,"beacon_radius",620);
 float HeroLight=>J.F(P,"hero_light",150);
 internal IReadOnlyList<Pickup>Beacons=>beacons;
 internal int Lit{get{return lit.Count;}}
 internal Foe Owner=>owner;
 internal Vector2 OwnerAt=>ownerAt;
 internal bool InLightView(Vector2 at){return InLight(at);}
 // A dim ambient light and heavy fog for the whole stage.
 public override void Look(ref StageLook look){look.ambient=new Color(.09f,.09f,.13f);look.fog=new Color(.02f,.02f,.04f,.55f);look.zoneFill=0.2f;}
 public override bool Setup(){
  // The owner's spot is reserved now, but the owner spawns only when the last beacon is lit.
  if(!g.SideOpPlace(run.layout.boss,out ownerAt))return false;
  run.placed.Add(ownerAt);
  List<int>accepted=new List<int>();List<Vector2>points=new List<Vector2>();
  if(!g.SideOpSpread(Total,new HashSet<int>{run.layout.boss},accepted,points,false))return false;
  for(int i=0;i<Total;i++){
   Pickup b=g.SideOpObject(points[i],"DAY-ONE BEACON "+(i+1)+" OF "+Total,i,"beacon"+i);
   Lights.Attach(b.transform,new Color(.55f,.85f,1),110,.55f);
   beacons.Add(b);}
  // The drawn glow is 1.25 times the damage radius, e.g. 187.5 against 150.
  Lights.Attach(g.hero.transform,new Color(1,.86f,.62f),HeroLight*1.25f,.85f,new Vector2(0,20f));
  return true;}
 bool InLight(Vector2 at){
  // Once every beacon is lit, all positions count as lit, so the owner can be hurt anywhere.
  if(lit.Count>=Total||Vector2.Distance(at,g.hero.Position)<=HeroLight)return true;
  foreach(Vector2 b in lit)if(Vector2.Distance(at,b)<=BeaconRadius)return true;
  return false;}
 public override float Incoming(Foe foe,float amount){
  if(InLight(foe.Position))return amount;
  g.SideOpShieldNotice(foe,Line("shadow",-1),new Color(.5f,.55f,.8f));return 0;}
 public override bool Node(Pickup node){
  if(!beacons.Contains(node))return false;
  g.SideOpBeginChannel(node,J.F(P,"channel",4),Line("channel",-1));
  // HashSet.Add is false on a repeat, so each beacon ambushes only once, however often its channel
  // is restarted.
  if(ambushed.Add(node)&&g.SideOpSpawnPoint(node.Position,200,320,out Vector2 at))g.SideOpPack(at,2+Stage/2,null,40,140);
  // The beacon stays in place; it is removed only when the channel completes.
  return false;}
 public override void ChannelDone(Pickup node){
  // This guards against a second completion for the same beacon.
  if(!beacons.Contains(node))return;
  beacons.Remove(node);Vector2 p=node.Position;lit.Add(p);g.SideOpRemove(node);
  Transform t=new GameObject("SideOpBeacon").transform;t.SetParent(g.SideOpRoot,false);t.position=p;
  Lights.Attach(t,new Color(1,.9f,.62f),BeaconRadius,1.1f);
  run.checkpoint=p;g.sound.Play("portal");
  g.Burst(p+new Vector2(0,40),120f,new Color(1,.9f,.62f),.7f,5);
  g.Toast("BEACON "+lit.Count+" OF "+Total+" LIT");
  Say(Line("beacon",lit.Count-1));
  if(lit.Count>=Total)SpawnOwner();}
 void SpawnOwner(){
  owner=g.SpawnEnemy("reality_shard",ownerAt);
  owner.MakeElite(2,Foe.RollAffixes(Mathf.Clamp(1+Stage/2,1,3)),"LIGHTS-OUT / WONDERWALK");
  owner.maxHp=(1100+400*Stage)*g.HealthScale();owner.hp=owner.maxHp;
  g.SideOpPack(ownerAt,2+Stage/2,null,90,220);
  g.Toast("LIGHTS-OUT • the owner of the dark is in the last room");}
 public override void Killed(Foe foe){if(foe==owner)g.SideOpComplete();}
 public override int PackSize(int room,int normal){return room==run.layout.boss?0:normal;}
 public override string Objective(){
  return lit.Count>=Total?"Defeat whatever owns the dark":"Relight the day-one beacons";}
 public override string Progress(){
  return "Beacons "+lit.Count+"/"+Total+(lit.Count<Total?"  •  foes in shadow can't be hurt":"");}
 public override Vector2? Target(){
  if(lit.Count<Total)return Nearest(beacons)?.Position;
  return owner!=null&&!owner.dead?owner.Position:ownerAt;}
}
// Echoes of June: four photo pieces, each a memory with its own staged
// beat, sent out to the side rooms. Securing one fights its recorded
// threat; once all four are recovered, the west exit wakes up.
internal sealed partial class EchoesOp : SideOpMechanic {
 Pickup active;
 Foe doorway;
 Vector2 doorAt;
 int secured,ambushSpawned;
 float retryClock;
 int Total=>J.I(P,"fragments",4);
 public override bool Setup(){
  if(!g.SideOpPlace(run.layout.boss,out doorAt))return false;
  run.placed.Add(doorAt);
  List<int>accepted=new List<int>();List<Vector2>points=new List<Vector2>();
  if(!g.SideOpSpread(Total,new HashSet<int>{run.layout.boss},accepted,points,true))return false;
  for(int i=0;i<Total;i++)pieces.Add(g.SideOpObject(points[i],"PHOTO PIECE "+(i+1)+" OF "+Total,i,"piece"+i));
  return true;}
 public override bool Node(Pickup node){
  if(!pieces.Contains(node))return false;
  // One memory at a time: a second piece stays dormant until the first
  // memory is cleared, so the player is never double-ambushed.
  if(active!=null){g.Toast(active==node?"The memory is still playing • clear it":"Clear the memory you are in first");return false;}
  active=node;
  // The piece is retitled and its memory line is spoken.
  node.title="PHOTO PIECE / THE NIGHT COMES BACK";Say(Line("fragment",secured));
  g.Burst(node.Position+new Vector2(0,40),110,new Color(.75f,.72f,1),.6f,5);
  // Each memory starts a fresh ambush count, so Secure waits on this memory's foes alone.
  ambush.Clear();ambushSpawned=0;
  TrySpawnAmbush();
  return false;}
 void TrySpawnAmbush(){
  int n=2+Stage/2;
  List<string>kinds=new List<string>{"hollow_echo","masked_usher"};
  if(Stage>=4)kinds.Add("hollow_echo");
  g.SideOpMakeRoom(n,ambush);
  List<Foe>local=g.SideOpPack(active.Position,n,kinds.ToArray(),150,260);
  // If the near ring yields no foes, a wider ring is tried once.
  if(local.Count==0)local=g.SideOpPack(active.Position,n,kinds.ToArray(),60f,420);
  ambush.AddRange(local);ambushSpawned+=local.Count;
  // A memory that found nothing to spawn into must not secure a free
  // piece: the ambush owns the piece until pressure frees up.
  if(ambushSpawned==0){
   retryClock=.5f;
   // This toast shares run.toastClock, so it appears at most once every 2.5 seconds.
   if(run.toastClock<=0){run.toastClock=2.5f;g.Toast("THE MEMORY NEEDS ROOM • deal with the enemies near you");}}}
 internal Pickup ActivePiece=>active;
 public override void Tick(float dt){
  if(active==null)return;
  if(ambushSpawned==0){
   retryClock-=dt;
   if(retryClock<=0)TrySpawnAmbush();
   return;}
  // The piece is secured only after at least one foe spawned and every one of them is dead or
  // gone.
  ambush.RemoveAll(f=>f==null||f.dead);
  if(ambush.Count==0)Secure();}
 void Secure(){
  Pickup p=active;
  // A piece cannot be secured without an ambush, even if called directly.
  if(p==null||ambushSpawned==0)return;
  active=null;secured++;pieces.Remove(p);
  run.checkpoint=p.Position;g.SideOpRemove(p);
  g.sound.Play("loot");
  g.Toast("PHOTO PIECE "+secured+" OF "+Total+" RECOVERED");
  if(secured<Total)return;
  // All four back: the west exit guard wakes up to bar the doorway.
  Say(Line("door",-1));
  doorway=g.SpawnEnemy("broadcast_drone",doorAt);
  doorway.MakeElite(2,Foe.RollAffixes(Mathf.Clamp(1+Stage/2,1,3)),"ATLAS DRONE / WEST EXIT");
  doorway.maxHp=(1100+400*Stage)*g.HealthScale();doorway.hp=doorway.maxHp;
  g.SideOpPack(doorAt,2,new[]{"broadcast_drone"},90,200);}
 internal int AmbushSpawned=>ambushSpawned;
 internal int AmbushAlive{get{ambush.RemoveAll(f=>f==null||f.dead);return ambush.Count;}}
 internal int Secured{get{return secured;}}
 internal IReadOnlyList<Pickup> Pieces=>pieces;
 internal Foe Doorway=>doorway;
 public override void Killed(Foe foe){ambush.Remove(foe);if(foe==doorway)g.SideOpComplete();}
 public override int PackSize(int room,int normal){return room==run.layout.boss?0:normal;}
 public override string Objective(){
  if(secured<Total)return active!=null?"Clear the memory of that night":"Find the photo pieces in the side rooms";
  return "Face what waits in the west exit";}
 public override string Progress(){
  return "Photo pieces "+secured+"/"+Total+(active!=null?"  •  memory playing":"");}
 public override Vector2? Target(){
  if(active!=null){
   // The target follows the first live ambusher and returns to the piece only when none remain.
   foreach(Foe f in ambush)if(f!=null&&!f.dead)return f.Position;
   return active.Position;}
  if(secured<Total)return Nearest(pieces)?.Position;
  return doorway!=null&&!doorway.dead?doorway.Position:(Vector2?)doorAt;}
}
}}
