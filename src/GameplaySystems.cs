/*
 * Command-line parsing, scripted input and event recording for a staff projectile diagnostic, plus
 * two fixtures for auto-equip and arena checks, all as parts of the Game behaviour. Staff012Parse
 * decides whether the diagnostic runs. While staff012Active is set, Staff012BeforeInput queues
 * keyboard and mouse state on each dynamic input update. The DiagnosticStaff*012 hooks append
 * records built by Staff012Event to staff012Events and assert rules through Check. The staff012*
 * counters, dictionaries and the staff012Arcs stack are shared by these methods, so an arc,
 * projectile or damage record is tagged with the innermost open arc, the projectile's launch
 * ordinal and the current RNG state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace SeltaVik {
public partial class Game:MonoBehaviour{

/// Parses the Lightstorm staff selector. It requires the isolated walk-capture animation-diagnostic
/// dispatch, conflicts with the other diagnostic and preview selectors, and accepts an omitted hero
/// or exactly `--hero angela`.
internal static bool Staff012Parse(string[] args,out bool requested,out string error){
 // Counts every occurrence rather than testing presence, so a repeated selector can be reported
 // below.
 int count=0;foreach(string a in args)if(a=="--diagnostic-lightstorm-staff-only")count++;
 // When the selector is absent the method returns true with no error, so callers treat it as not
 // requested rather than invalid.
 requested=count>0;error=null;if(!requested)return true;if(count!=1)error="Duplicate Lightstorm staff selector";
 // Only the first conflicting flag found is reported, because later matches are skipped once error
 // is set.
 foreach(string other in new[]{"--diagnostic-lightstorm-owner-only","--diagnostic-lightstorm-owner-rate","--diagnostic-bitsy-clear-only",
  "--diagnostic-darius-boundaries-only","--diagnostic-release-boundary-only","--diagnostic-standing-directions",
  "--diagnostic-directions","--diagnostic-cyclone","--diagnostic-performance-only","--diagnostic-combat-extra",
  "--diagnostic-combat-performance","--diagnostic-capture-rate","--animation-rig-preview","--animation-darius-preview",
  "--animation-darius-locomotion-preview","--animation-companion-preview","--animation-trooper-preview",
  "--animation-trooper-flight-preview","--animation-prototype"})
  if(Array.IndexOf(args,other)>=0&&error==null)error="Staff012 conflicts with "+other;
 // h finds the first "--hero", while hero counts all of them; a second "--hero" fails even if the
 // first is followed by "angela".
 int h=Array.IndexOf(args,"--hero"),hero=0;foreach(string a in args)if(a=="--hero")hero++;
 // A hero flag as the last argument also fails, because no value follows it.
 if(h>=0){if(hero!=1||h+1>=args.Length||args[h+1]!="angela")error="Staff012 requires hero angela or omitted hero";}
 // This message replaces any earlier error, so a run missing either dispatch flag always reports
 // this reason.
 if(Array.IndexOf(args,"--walk-capture")<0||Array.IndexOf(args,"--animation-diagnostic")<0)
  error="Staff012 requires isolated walk-capture animation-diagnostic dispatch";
 return error==null;
}

/// Queues the scripted keyboard and mouse state for the current dynamic input update, pressing the
/// saved binding of the action due on this update.
void Staff012BeforeInput(){
 // Only dynamic updates are scripted, so fixed or editor updates queue no state.
 if(!staff012Active||UnityEngine.InputSystem.LowLevel.InputState.currentUpdateType!=UnityEngine.InputSystem.LowLevel.InputUpdateType.Dynamic)return;
 int u=staff012InputFrame;var k=new List<UnityEngine.InputSystem.Key>();
 // The mouse stays at screen centre on every scripted update, so aim does not drift between
 // samples.
 var m=new UnityEngine.InputSystem.LowLevel.MouseState{position=new Vector2(Screen.width*.5f,Screen.height*.5f)};
 // The recipe's action is pressed only on update 12; proc recipes then press Skill2 on update 60
 // and Skill4 on update 104.
 Act? a=u==12?(Act?)staff012Recipe.Action:null;
 if(staff012Recipe.Proc&&u==60)a=Act.Skill2;
 if(staff012Recipe.Proc&&u==104)a=Act.Skill4;
 // Moving recipes hold D for updates 5 through 23, 19 updates in all; the action key on update 12
 // is pressed along with it.
 if(staff012Recipe.Moving&&u>=5&&u<24)k.Add(UnityEngine.InputSystem.Key.D);
 // Bindings are read from the saved control, not the default: "Key:Space" becomes Key.Space, the
 // two mouse bindings set a button, and any other binding throws.
 if(a is Act act){string b=PcBindings.Get(hero.tree.ControlFor(act));if(b.StartsWith("Key:")&&Enum.TryParse(b.Substring(4),out UnityEngine.InputSystem.Key key))k.Add(key);
  else if(b=="Mouse:Left")m=m.WithButton(UnityEngine.InputSystem.LowLevel.MouseButton.Left,true);
  else if(b=="Mouse:Right")m=m.WithButton(UnityEngine.InputSystem.LowLevel.MouseButton.Right,true);
  else throw new InvalidOperationException("Staff012 unsupported actual saved binding "+b);}
 // The observed action is recorded before queuing, and both scripted devices are made current so
 // reads go to them.
 staff012ObservedAction=a;staff012Keyboard.MakeCurrent();staff012Mouse.MakeCurrent();
 // The snapshot is taken before the queued events exist, so it shows input state prior to this
 // update's processing.
 staff014InputBefore=Staff014InputSnapshot("before_automatic_dynamic_event_processing");
 // A full keyboard state is queued each update, so keys missing from k are released rather than
 // kept down.
 UnityEngine.InputSystem.InputSystem.QueueStateEvent(staff012Keyboard,new UnityEngine.InputSystem.LowLevel.KeyboardState(k.ToArray()));
 UnityEngine.InputSystem.InputSystem.QueueStateEvent(staff012Mouse,m);staff012InputUpdates++;
}

/// <summary>
/// Reads the current Unity RNG state by reflection, so an event can be paired with the exact random
/// state at that moment.
/// </summary>
static List<object>Staff012Random(){var list=new List<object>();object s=UnityEngine.Random.state;var fields=s.GetType().GetFields(System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.Public|System.Reflection.BindingFlags.NonPublic);
 // Sorting by ordinal name keeps the list order stable, whatever order reflection returns.
 Array.Sort(fields,(a,b)=>StringComparer.Ordinal.Compare(a.Name,b.Name));
 foreach(var f in fields)if((f.FieldType==typeof(int)||f.FieldType==typeof(uint)))list.Add(new Dictionary<string,object>{["name"]=f.Name,["type"]=f.FieldType.Name,["value"]=Convert.ToInt64(f.GetValue(s),System.Globalization.CultureInfo.InvariantCulture)});
 // Fewer than four integer fields means the state could not be read, and the run is stopped rather
 // than recorded without it.
 if(list.Count<4)throw new InvalidOperationException("Actual Unity RNG state is unavailable; pairing cannot pass");return list;}
/// <summary>
/// The ordinal is pre-incremented, so the first event is 1; "arc" is the innermost open arc from
/// the stack, or null outside any arc.
/// </summary>
Dictionary<string,object>Staff012Event(string kind){var d=new Dictionary<string,object>{["kind"]=kind,["ordinal"]=++staff012EventOrdinal,["scenario"]=diagScenario,["sample"]=diagFrame,["engine_frame"]=Time.frameCount,
 ["arc"]=staff012Arcs.Count>0?(object)staff012Arcs.Peek():null,["rng"]=Staff012Random()};staff012Events.Add(d);return d;}

/// <summary>
/// Returns null for a null instance; a named field that reads as null throws, so a missing field
/// stops the run.
/// </summary>
static Dictionary<string,object>Staff012Physical(object instance,Transform at,params string[] names){if(instance==null)return null;var d=new Dictionary<string,object>();
 // A field named "position" overwrites the transform position, since names are written after it.
 if(at!=null)d["position"]=DiagVector(at.position);foreach(string n in names){object value=DiagField(instance,n);if(value==null)throw new InvalidOperationException("Staff012 unavailable physical field "+n);d[n]=value is Vector2 v?(object)DiagVector(v):value;}return d;}
/// <summary>
/// Builds one snapshot of the hero, its pending cast, fields, zones, active projectiles and
/// ultimate; null entries are skipped.
/// </summary>
Dictionary<string,object>Staff012PhysicalFrame(){var fields=new List<object>();foreach(SkillField f in hero.fields)if(f!=null)fields.Add(Staff012Physical(f,f.transform,"mode","damage","radius","life","age","tick"));
 var zones=new List<object>();foreach(DamageZone z in this.zones)if(z!=null)zones.Add(Staff012Physical(z,z.transform,"radius","damage","delay","initialDelay","duration","hostile","style","element","tick","age","activeAge","triggered"));
 // Each projectile carries its launch ordinal, or null if it was not recorded at launch.
 var projectiles=new List<object>();foreach(Projectile p in this.projectiles)if(p!=null&&p.active){var d=Staff012Physical(p,p.transform,"position","direction","damage","lifetime","age","hostile","critical","variant","source","skillTag","contactCount","maxContacts","ricochets");d["launch"]=staff012Shots.TryGetValue(p,out int s)?(object)s:null;projectiles.Add(d);}
 return new Dictionary<string,object>{["hero"]=Staff012Physical(hero,hero.transform,"attackTimer","dashTime","dashVector","aimTarget","resource","cooldownFactor"),
  ["pending"]=Staff012Physical(DiagField(hero,"pending"),null,"active","slot","coreIndex","direction","target","power","spentCost","critical"),
  ["fields"]=fields,["zones"]=zones,["projectiles"]=projectiles,["ultimate"]=hero.ultimate==null?null:Staff012Physical(hero.ultimate,hero.ultimate.transform,"branch","strength","life","age","tick","charges","ended")};}

/// Records each stage of a hero staff projectile and checks its origin setter calls and first-tick age.
internal void DiagnosticStaffProjectile012(string stage,Projectile p){DiagnosticOwnerProjectile019(stage,p);if(!staff012Active||p==null||p.Hostile||p.Source!="angela")return;
 // A launch assigns the next ordinal and resets the origin-setter count; projectiles never seen at
 // launch are ignored at every later stage.
 if(stage=="launch"){staff012Shots[p]=++staff012ShotOrdinal;staff012Origins[p]=0;}if(!staff012Shots.TryGetValue(p,out int shot))return;
 if(stage=="visual_origin")staff012Origins[p]++;float age=Convert.ToSingle(DiagField(p,"age"),System.Globalization.CultureInfo.InvariantCulture);
 // Expected origin-setter calls are the staff017 count when that mode is active, else 2 for Attack
 // and 1 for other actions.
 if(stage=="first_tick"){staff012FirstTicks++;Check(staff012Origins[p]==(staff017Active?staff017ExpectedOriginCalls:staff012Recipe.Action==Act.Attack?2:1),"Staff012 no new local origin setter beyond central Shoot / historical Basic StaffShot");Check(age>0,"Staff012 first flight uses genuine positive same-update age");}
 // A wall-recipe retire is counted as early when age is above zero and at most one 30th of a
 // second, about 0.0333, plus a small tolerance.
 if(stage=="retire"&&age>0&&age<=1f/30f+.00001f&&staff012Recipe.Wall)staff012EarlyWallRetires++;
 var rendered=DiagField(p,"visual") as Transform;var e=Staff012Event("projectile_"+stage);e["launch"]=shot;e["age"]=age;e["active"]=p.active;
 e["instance"]=p.GetEntityId().ToString();e["physical_position"]=DiagVector((Vector2)DiagField(p,"position"));e["physical_direction"]=DiagVector((Vector2)DiagField(p,"direction"));
 e["physical_lifetime"]=DiagField(p,"lifetime");e["damage"]=p.Damage;e["variant"]=DiagField(p,"variant");e["critical"]=DiagField(p,"critical");
 e["contacts"]=DiagField(p,"contactCount");e["max_contacts"]=p.maxContacts;e["ricochets"]=p.ricochets;e["tag"]=p.skillTag;e["origin_setter_calls"]=staff012Origins[p];
 e["visual_position"]=rendered==null?null:DiagVector(rendered.position);e["visual_offset"]=DiagVector((Vector2)DiagField(p,"originOffset"));
 e["release_socket"]=DiagVector(hero.CastOrigin);e["beam015_presentation"]=Staff015BeamPresentation(p);
 // Checks that Shoot set the origin exactly once and left the rendered projectile within 0.01 of
 // the release socket.
 if(stage=="shoot_return")Check(staff012Origins[p]==1&&rendered!=null&&Vector2.Distance(rendered.position,hero.CastOrigin)<.01f,"Staff012 complete central Shoot returns one existing staff-origin setter: "+diagScenario);
}
/// Read-only geometry for a projectile. Art bounds are the transformed local sprite rectangle,
/// projected onto the flight direction from the beam's birth point.
static Dictionary<string,object>Staff015BeamPresentation(Projectile p){var art=DiagField(p,"art") as SpriteRenderer;var visual=DiagField(p,"visual") as Transform;bool eligible=(bool)DiagField(p,"staffBeamGrowth");
 // rear and front start at opposite infinities, so the first projected corner sets both.
 var birth=(Vector2)DiagField(p,"staffBeamBirth");var dir=(Vector2)DiagField(p,"direction");var quad=new List<object>();float rear=float.PositiveInfinity,front=float.NegativeInfinity;
 // Each corner of the sprite's local bounds is taken to world space and projected on the flight
 // direction from birth; with birth (0,0), direction (1,0) and corners at x 2 and 5, rear is 2 and
 // front is 5.
 if(art!=null&&art.sprite!=null){var b=art.sprite.bounds;foreach(float x in new[]{b.min.x,b.max.x})foreach(float y in new[]{b.min.y,b.max.y}){Vector2 v=art.transform.TransformPoint(new Vector3(x,y));quad.Add(DiagVector(v));float t=Vector2.Dot(v-birth,dir);rear=Mathf.Min(rear,t);front=Mathf.Max(front,t);}}
 // Projections are given only when growth is eligible and all four corners were measured;
 // otherwise they are null.
 return new Dictionary<string,object>{["eligible"]=eligible,["birth"]=eligible?DiagVector(birth):null,
  ["full_length"]=eligible?DiagField(p,"staffBeamFullLength"):null,["actual_rendered_center"]=visual==null?null:(object)DiagVector(visual.position),
  ["projected_center_travel"]=eligible&&visual!=null?(object)Vector2.Dot((Vector2)visual.position-birth,dir):null,
  ["art_enabled"]=art!=null&&art.enabled,["art_actual_world_quad"]=quad,
  ["rear_projection_from_birth"]=eligible&&quad.Count==4?(object)rear:null,["front_projection_from_birth"]=eligible&&quad.Count==4?(object)front:null,
  ["local_art_scale"]=art==null?null:(object)DiagVector(art.transform.localScale),["local_art_center"]=art==null?null:(object)DiagVector(art.transform.localPosition),
  ["bounds_scope"]="Conservative transformed sprite rectangle, not opaque pixels/glow/trail/hero silhouette acceptance"};}

/// <summary>
/// Arcs may nest, so ordinals go on a stack and later records are tagged with the innermost one.
/// </summary>
internal void DiagnosticStaffArc012(bool begin,Vector2 from,Vector2 to,Vector2? first){if(!staff012Active)return;
 // An explicit first origin counts as direct and must lie within 0.01 of the release socket;
 // without one the arc counts as using the default origin.
 if(begin){staff012Arcs.Push(++staff012ArcOrdinal);if(first.HasValue){staff012DirectOrigins++;Check(Vector2.Distance(first.Value,hero.CastOrigin)<.01f,"Staff012 first direct link uses actual release socket");}else staff012DefaultOrigins++;
  // During a proc, an arc that is given an explicit first origin fails this check.
  if(DiagField(hero,"inProc") is bool proc&&proc){staff012ProcOrigins++;Check(!first.HasValue,"Staff012 actual set proc retains default first-link origin");}}
 // The stack is popped only after the end record is made, so arc_end still carries its own arc
 // ordinal.
 var e=Staff012Event(begin?"arc_begin":"arc_end");e["physical_from"]=DiagVector(from);e["physical_to"]=DiagVector(to);e["first_visual_origin"]=first==null?null:DiagVector(first.Value);e["in_proc"]=DiagField(hero,"inProc");e["release_socket"]=DiagVector(hero.CastOrigin);if(!begin)staff012Arcs.Pop();}
/// <summary>
/// Bursts and sparks outside any open arc are not recorded.
/// </summary>
internal void DiagnosticStaffBurst012(Vector2 p,float radius,float duration,int tile,float angle){if(!staff012Active||staff012Arcs.Count==0)return;
 var e=Staff012Event("arc_burst_requested");e["position"]=DiagVector(p);e["radius"]=radius;e["duration"]=duration;e["tile"]=tile;e["angle"]=angle;}
internal void DiagnosticStaffSpark012(Spark s){if(!staff012Active||staff012Arcs.Count==0||s==null)return;var e=Staff012Event("arc_spark_admitted");e["position"]=DiagVector(s.transform.position);e["angle"]=DiagField(s,"angle");var art=DiagField(s,"art") as SpriteRenderer;e["art_rotation_degrees"]=art==null?null:(object)art.transform.localEulerAngles.z;
 e["mote_directions"]=DiagField(s,"moteDirections") is List<Vector2>dirs?dirs.ConvertAll(v=>(object)DiagVector(v)):null;}
internal void DiagnosticStaffDamage012(Foe foe,float amount,Vector2 origin,bool critical,string type,float before){if(!staff012Active||foe==null)return;
 // target is -1 for a foe not in staff012Targets; after reads the foe's hp when the hook runs.
 var e=Staff012Event("damage");e["target"]=staff012Targets.IndexOf(foe);e["amount"]=amount;e["physical_origin"]=DiagVector(origin);e["critical"]=critical;e["type"]=type;e["before"]=before;e["after"]=foe.hp;}

/// <summary>
/// Scans interior tiles row by row and returns the first standing point that meets the wall tests;
/// chosen stays zero when none is found.
/// </summary>
bool Staff012WallOrigin(out Vector2 chosen){chosen=Vector2.zero;for(int y=1;y<world.depth-1;y++)for(int x=1;x<world.width-1;x++)if(world.IsFloor(x,y)&&!world.IsSolid(x,y)){Vector2 center=Iso.World(x,y);
  // Offsets run from -90 to 90 in steps of 3; a negative dx moves the start right of the tile
  // centre. The start must fit the hero and see 80 units to the right.
  for(int dx=-90;dx<=90;dx+=3){Vector2 start=center+Vector2.left*dx;if(!(world.BodyClear(start,hero.radius)&&world.ClearSight(start,start+Vector2.right*80f)))continue;
   // The hit must lie beyond 2 units from the start, and a further 25-unit sweep from it must stop
   // over 0.1 short, else the candidate is skipped.
   Vector2 hit=world.Sweep(start,start+Vector2.left*22f,0);Vector2 past=hit+Vector2.left*25;if((world.Sweep(hit,past,0)-past).sqrMagnitude<=.01f)continue;if((hit-start).sqrMagnitude<=4f)continue;chosen=start;return true;}
 }return false;}

/// <summary>
/// Each step relies on slot contents left by the one before, so reordering the pickups changes
/// which checks can pass.
/// </summary>
void AutoEquipChecks(){
 // Both collections are cleared first, so the two starter items are the only gear at the start.
 hero.backpack.Clear();hero.equipped.Clear();
 Item bow=ItemCatalog.Make("bow",0,true,hero.kind);Item armor=ItemCatalog.Make("armor",0,true,hero.kind);
 hero.equipped["weapon"]=bow;hero.equipped["body"]=armor;hero.RecalculateEquipment();
 Check(Hero.IsStarterGear(bow)&&Hero.IsStarterGear(armor),"New-hero weapon and body count as starting gear");
 Check(!Hero.IsStarterGear(ItemCatalog.Make("hood",0,false,hero.kind)),"A common drop with stats is not starting gear");
 string ignored;
 // A hood with stats fills the empty head slot, and the status text must be empty.
 Item dropped=AutoEquipPickup(ItemCatalog.Make("hood",1,false,hero.kind,5,5),out ignored);
 Check(ignored==""&&hero.Source(dropped.uid)=="head","A pickup for an empty slot equips straight away");
 // A zero-stat item stays in the backpack even when its slot is empty.
 string holdR;Item worn=AutoEquipPickup(ItemCatalog.Make("gloves",0,true,hero.kind),out holdR);
 Check(holdR==null&&hero.Source(worn.uid)=="backpack","A zero-stat item never fills an empty slot");
 // The zero-stat gloves are removed so they do not stay in the backpack for later steps.
 hero.backpack.RemoveAll(i=>i.uid==worn.uid);
 // A pickup that out-stats the starting gear in its slot upgrades it, and the gear being
 // replaced goes into the backpack instead of being discarded.
 Item newBow=AutoEquipPickup(ItemCatalog.Make("bow",1,false,hero.kind,5,5),out holdR);
 Check(holdR==bow.name&&hero.Source(newBow.uid)=="weapon"&&hero.Source(bow.uid)=="backpack","The first better weapon replaces the starting weapon, which is kept in the backpack");
 // Only the first upgrade over starter gear equips; a later, stronger bow stays in the backpack.
 string holdS;Item nextBow=AutoEquipPickup(ItemCatalog.Make("bow",2,false,hero.kind,10,10),out holdS);
 Check(holdS==null&&hero.Source(nextBow.uid)=="backpack"&&hero.Source(newBow.uid)=="weapon","Later weapon upgrades are left for the player to choose");
 hero.backpack.RemoveAll(i=>i.uid==nextBow.uid);
 string holdT;Item newArmor=AutoEquipPickup(ItemCatalog.Make("armor",0,false,hero.kind,3,3),out holdT);
 Check(holdT==armor.name&&hero.Source(newArmor.uid)=="body"&&hero.Source(armor.uid)=="backpack","The first better body armor replaces the starting armor");
 // Rings fill the empty left slot, then the empty right one, then the backpack.
 string holdU, holdV;
 // The first ring's status is overwritten by the second; only ringC's status is checked.
 Item ringA=AutoEquipPickup(ItemCatalog.Make("ring",1,false,hero.kind,5,5),out holdV);
 Item ringB=AutoEquipPickup(ItemCatalog.Make("ring",1,false,hero.kind,5,5),out holdV);
 Item ringC=AutoEquipPickup(ItemCatalog.Make("ring",2,false,hero.kind,8,8),out holdU);
 Check(hero.Source(ringA.uid)=="ring_left"&&hero.Source(ringB.uid)=="ring_right"&&holdU==null&&hero.Source(ringC.uid)=="backpack","Rings fill the left then the right slot, then stay in the backpack");
 string holdR2;Item staff=AutoEquipPickup(ItemCatalog.Make("staff",1,false,"angela",5,5),out holdR2);
 Check(holdR2==null&&hero.Source(staff.uid)=="backpack","Other-class gear is never auto-equipped");
 hero.backpack.RemoveAll(i=>i.uid==ringC.uid||i.uid==staff.uid);
 Item sig=SignatureItem("sunfall");
 // Equipping a signature bow fills the one allowed Transcendent weapon-or-offhand slot for the
 // next check.
 Check(hero.AddItem(sig)&&hero.Equip(sig.uid),"Transcendent bow equips for the limit fixture");
 string holdQ;Item blocked=AutoEquipPickup(SignatureItem("thousand_cinders"),out holdQ);
 Check(holdQ==null&&hero.Source(blocked.uid)=="backpack"&&!hero.equipped.ContainsKey("offhand"),"Auto-equip respects the one Transcendent weapon or offhand limit");
 // A ground drop for an empty slot equips when it is collected.
 Item pickup=ItemCatalog.Make("amulet",1,false,hero.kind,5,5);
 Pickup drop=Drop(hero.Position,"equipment",pickup.rarity,pickup);
 // Ticks the drop for at most 60 steps, stopping once it lands.
 for(int i=0;i<60&&!drop.Landed;i++)drop.Tick(BotStep);
 // The hero is moved onto the drop before collecting it.
 hero.Position=drop.Position;drop.Collect();
 Check(drop.opened&&hero.Source(pickup.uid)=="amulet","Collecting a ground drop for an empty slot equips it");
 // Clears the gear and recalculates, so no fixture item stays on the hero afterwards.
 hero.backpack.Clear();hero.equipped.Clear();hero.RecalculateEquipment();
 Log("AUTOEQUIP empty slots, starting gear, later upgrades, rings, class, Transcendent limit and ground pickup checked");
}

// Pickup then an actual equip attempt, returning what auto-equipped so a fixture can check both
// the slot and the status text.
Item AutoEquipPickup(Item item,out string result){Check(hero.AddItem(item),"Auto-equip fixture fits the backpack: "+item.name);result=hero.AutoEquip(item);return item;}

/// Runs both sweatbox arena fights, the foreshadow terminals and the retry engine fixture, then
/// restores the automation flag, campaign completion, cutscene and menu state.
IEnumerator ArchitectSweatboxChecks(){
 // Flags are saved before the try, so the finally block can restore them.
 ArchitectSweatboxData();bool savedAutomated=automated;bool savedFull=Prefs.fullCampaignCompleted;
 try{
  automated=true;
  // Each yielded fight runs to completion before the next starts.
  foreach(string key in new[]{"seltavik","lyra"})yield return ArchitectSweatboxFight(key);
  yield return ArchitectForeshadowTerminals();
  // Campaign completion is set only for the retry engine step and stays set until the finally
  // block.
  Prefs.fullCampaignCompleted=true;yield return ArchitectRetryEngine();
 } finally{
  // The finally block runs when the iterator finishes, throws or is disposed, so the cutscene and
  // boss-defeat fields are cleared on every path.
  cutscene?.Abort();cutscene=null;bossDefeatPending1634=bossDefeatHero1634="";
  automated=savedAutomated;Prefs.fullCampaignCompleted=savedFull;
  // The run always ends paused with no open menus, whatever state the fights left.
  mode=GameMode.Pause;menus.Clear();
 }
 Log("P3_ARCHITECT data=1 sweatbox_fights=2 lyra_rack=1 terminals=4 retry_engine_titan=1 fixture_only=1");
}
}
}
