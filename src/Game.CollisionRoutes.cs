/*
 * Exercises collision rules against live game code: heroes, foes, projectiles, companions and
 * drones are driven through their real Tick, Cast and ability paths against a wall column, and
 * each result is checked as staying on the source side with a clear body footprint.
 * CollisionProductionActors swaps a test grid into the shared world and hero fields and puts them
 * back in a finally block. CollisionVenueRoutes walks routes on a generated chapter in steps of at
 * most 6 units, and CollisionRouteStepBudget028 caps those steps. The cafe helpers build a grid
 * that starts disconnected, carve its forward routes, then walk them with the same stepping rule.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;
namespace SeltaVik {
public partial class Game : MonoBehaviour {

/// <summary>
/// Swaps in the test grid and overwrites the world, hero and encounterActive fields, so every path
/// out, including a failed check that throws, goes through the finally block. That block puts the
/// saved values back and destroys every temporary object.
/// </summary>
void CollisionProductionActors(World grid){
// Retires every projectile still in the list, so shots from one scenario stay out of the next
// one's checks.
void CollisionClear060(){ foreach(Projectile p in projectiles) if(p!=null) p.Retire(); }
var oldWorld=world; var oldHero=hero; var oldEncounter=encounterActive; List<GameObject> temps=new List<GameObject>();
try { world=grid; world.zones.AddRange(oldWorld.zones);
	// Blocks column 18 on rows 1 to 34, so the source (17,20) and target (22,20) sit on opposite
	// sides and direction points straight into the wall.
	for(int z=1; z<35; z+=1) grid.BlockCell(Iso.World(18f,z));
	// Five heroes: Hero.Tick knockback, dodge/blink, and Revive all move the same hero.
	Vector2 source=Iso.World(17f,20f), target=Iso.World(22f,20f), direction=(target-source).normalized;
	Vector2Int cell;
	foreach(string heroName in new []{"seltavik","angela","lyra","paladin","codebreaker"}){
		GameObject bodyObject=new GameObject("CollisionHero_"+heroName); temps.Add(bodyObject); hero=bodyObject.AddComponent<Hero>(); hero.Position=source; hero.Setup(this,heroName);
		// A 1000-unit knockback on a 0.2 s frame is far longer than the one cell to the wall, so a
		// single long step has to be stopped by collision. Bot movement and inputGuard are cleared
		// so only the knockback moves the hero.
		hero.level=30; hero.resource=100f; hero.facing=direction; hero.aimTarget=target; hero.knock=direction*1000f; hero.stagger=.5f; Controls.Bot.move=Vector2.zero; inputGuard=0; hero.Tick(.2f);
		// Cell x below 18 means the hero never left the source side, and the footprint check then
		// requires the whole body radius to be clear.
		cell=Iso.Cell(hero.Position); Check(cell.x<18,heroName+" production Hero.Tick knockback stays on source side"); CollisionFootprint(grid,hero.Position,hero.radius,heroName+" production knockback");
		// Action-driven path: set a legal press, release it, then advance the wide glide.
		hero.Position=source; hero.knock=Vector2.zero; hero.stagger=0; hero.attackAnim=0; Controls.Bot.move=direction; Check(hero.Cast(2),heroName+" real dodge/blink skill starts"); typeof(Hero).GetMethod("ReleaseAction",BindingFlags.Instance|BindingFlags.NonPublic).Invoke(hero,null); hero.Tick(.35f);
		// A 0.35 s frame after release moves the dodge or blink as one long step; it passes only
		// if the hero stays left of column 18.
		cell=Iso.Cell(hero.Position); Check(cell.x<18,heroName+" production dodge/blink cannot cross wall"); CollisionFootprint(grid,hero.Position,hero.radius,heroName+" production dodge/blink");
		// The revive point is cell (18,20), which is inside the wall, so only the footprint check
		// is made: the hero must end at a place where the full radius is clear.
		hero.Revive(Iso.World(18f,20f),1f); CollisionFootprint(grid,hero.Position,hero.radius,heroName+" checkpoint revive resolves full footprint");
		// The drone is asked to spawn 80 units toward the wall, and both its spawn point and its
		// position after one 0.35 s homing frame must stay on the owner's side.
		if(heroName=="lyra"){ hero.Position=source; var drone=Drone.Create(this,hero,source+direction*80f,target,1f); temps.Add(drone.gameObject); cell=Iso.Cell(drone.transform.position); Check(cell.x<18,"Drone.Create keeps muzzle offset on the owner's side"); drone.Tick(.35f); cell=Iso.Cell(drone.transform.position); Check(cell.x<18,"Drone.Tick cannot home through a wall on a long frame"); CollisionFootprint(grid,drone.transform.position,8f,"production homing drone"); drone.gameObject.SetActive(false); }
		// Cell (18,23) is opened as a one-cell door and the hero jumps past the wall. The
		// companion is then ticked at 1/30 s for at most 360 steps, 12 simulated seconds, until it
		// is within 95 units, and its footprint is checked on every step. The door is blocked
		// again at the end.
		if(heroName=="angela"){ hero.Position=Iso.World(17.2f,20f); var companion=Companion.Create(this,hero,bodyObject.transform.parent); temps.Add(companion.gameObject); cell=Iso.Cell(companion.transform.position); Check(cell.x<18,"Bitsy spawns on the hero's side instead of nearest floor beyond the wall"); CollisionFootprint(grid,companion.transform.position,10f,"production companion spawn"); companion.Teleport(hero.Position); cell=Iso.Cell(companion.transform.position); Check(cell.x<18,"Bitsy's explicit teleport lands on the hero's side"); grid.Unblock(new Vector2Int(18,23)); hero.Position=target; int steps=0; while(Vector2.Distance(companion.transform.position,hero.Position)>95f && steps++<360){ companion.Tick(.033333335f); CollisionFootprint(grid,companion.transform.position,10f,"production companion routed movement"); } Check(Vector2.Distance(companion.transform.position,hero.Position)<=95f && steps<360,"Bitsy takes the real door route around a partition instead of getting trapped"); grid.BlockCell(Iso.World(18f,23f)); companion.gameObject.SetActive(false); }
		// The body stays in temps, so the finally block destroys it; deactivating it here keeps it
		// out of the next hero's pass.
		bodyObject.SetActive(false);
	}
	// The saved hero goes back to the far side and becomes the target for the foe checks.
	// Encounter is switched off while charge and knockback are tested.
	hero=oldHero; hero.Position=target; hero.dead=false; Controls.Bot.move=Vector2.zero; encounterActive=false;
	// Live Foe charge and knockback against the same wall.
	GameObject enemyObject=new GameObject("CollisionChargingEnemy"); temps.Add(enemyObject); var enemy=enemyObject.AddComponent<Foe>(); enemy.Position=source; enemy.Setup(this,"wolf",false,1); typeof(Foe).GetField("chargeDirection",BindingFlags.Instance|BindingFlags.NonPublic).SetValue(enemy,direction); typeof(Foe).GetField("chargeTime",BindingFlags.Instance|BindingFlags.NonPublic).SetValue(enemy,1f); enemy.Tick(.35f);
	// Clearing chargeTime before the knockback tick means the second long step comes only from
	// knock, not from a charge that is still running.
	cell=Iso.Cell(enemy.Position); Check(cell.x<18,"production enemy charge stays on source side on a long frame"); CollisionFootprint(grid,enemy.Position,enemy.radius,"production enemy charge"); enemy.Position=source; enemy.knock=direction*1000f; enemy.stagger=.5f; typeof(Foe).GetField("chargeTime",BindingFlags.Instance|BindingFlags.NonPublic).SetValue(enemy,0f); enemy.Tick(.2f); cell=Iso.Cell(enemy.Position); Check(cell.x<18,"production enemy knockback stays on source side"); CollisionFootprint(grid,enemy.Position,enemy.radius,"production enemy knockback");
	// Real projectile step: a long frame stops at the wall.
	var arrow=Shoot(source,direction,1f,false,0,false,"seltavik"); arrow.Tick(.75f); cell=Iso.Cell(arrow.transform.position); Check(!arrow.active && cell.x<18,"production projectile retires at the wall before a far-side contact");
	// Production movement, congestion, and intentional mini-boss teleports.
	grid.Unblock(new Vector2Int(18,23)); enemy.Position=source; enemy.knock=Vector2.zero; enemy.stagger=0; enemy.state=FoeState.Chase; typeof(Foe).GetField("navigationTimer",BindingFlags.Instance|BindingFlags.NonPublic).SetValue(enemy,0f); typeof(Foe).GetField("unreachable",BindingFlags.Instance|BindingFlags.NonPublic).SetValue(enemy,6f); typeof(Foe).GetField("lastGap",BindingFlags.Instance|BindingFlags.NonPublic).SetValue(enemy,0f); encounterActive=true; Check(grid.Reachable(source,target)&&!grid.ClearSight(source,target),"congestion regression has a real route around a blocking wall"); enemy.Tick(.01f); Check(Vector2.Distance(enemy.Position,source)<=enemy.moveSpeed*.02f,"reachable out-of-sight enemy follows route instead of anti-stall teleport"); CollisionFootprint(grid,enemy.Position,enemy.radius,"production congested route");
	// The door cell is wide enough for the mini-boss body but not for the ability's larger radius,
	// which the first check proves. The stored destination list is replaced with that door cell
	// alone, and the blink is released directly. It must land within 0.01 of the door with a clear
	// body.
	GameObject miniBossObject=new GameObject("CollisionDesyncMiniBoss"); temps.Add(miniBossObject); var miniBoss=miniBossObject.AddComponent<Foe>(); miniBoss.Position=source; miniBoss.Setup(this,"stream_sniper",true,1); var blinkData=J.Obj(J.Obj(J.Obj(Json.Load("narrative/minibosses"),"stream_sniper"),"abilities"),"desync_blink"); Vector2 overlapDestination=Iso.World(18f,23f); Check(grid.BodyClear(overlapDestination,miniBoss.radius)&&!grid.BodyClear(overlapDestination,J.F(blinkData,"radius",0f)),"desync fixture distinguishes body radius from the larger ability radius at a real one-cell door"); typeof(Foe).GetField("ability",BindingFlags.Instance|BindingFlags.NonPublic).SetValue(miniBoss,"desync_blink"); typeof(Foe).GetField("abilityData",BindingFlags.Instance|BindingFlags.NonPublic).SetValue(miniBoss,blinkData); var destinations=(List<Vector2>)typeof(Foe).GetField("destinations",BindingFlags.Instance|BindingFlags.NonPublic).GetValue(miniBoss); destinations.Clear(); destinations.Add(overlapDestination); typeof(Foe).GetMethod("ReleaseAbility",BindingFlags.Instance|BindingFlags.NonPublic).Invoke(miniBoss,null); Check(Vector2.Distance(miniBoss.Position,overlapDestination)<.01f,"production desync blink retains its valid telegraphed destination using physical body clearance"); CollisionFootprint(grid,miniBoss.Position,miniBoss.radius,"production desync blink landing");
	CollisionClear060();
	// Titan uses the real Tick state machine and committed-fan release path.
		grid.Unblock(new Vector2Int(18,20)); hero.Position=Iso.World(19.1f,20f); hero.hp=hero.maxHp; hero.invincible=0f; hero.godMode=false; hero.knock=Vector2.zero;
	// Opening cell (18,20) with the hero at (19.1,20) gives the titan a sight line when the windup
	// starts. attacks=0 and timer=0 force the first attack, which must select attackKind 1. The
	// cell is then blocked again before the 1 s tick that releases the shots. All five shots must
	// spawn on the source side within sight of the titan and then retire against the new cover on
	// a long frame.
	GameObject titanObject=new GameObject("CollisionTitanWindup"); temps.Add(titanObject); var titan=titanObject.AddComponent<Foe>(); titan.Position=source; titan.Setup(this,"patchwork_titan",true,1); titan.state=FoeState.Chase; encounterActive=false; typeof(Foe).GetField("timer",BindingFlags.Instance|BindingFlags.NonPublic).SetValue(titan,0f); typeof(Foe).GetField("attacks",BindingFlags.Instance|BindingFlags.NonPublic).SetValue(titan,0); Check(grid.ClearSight(titan.Position,hero.Position),"titan windup initially has a valid sight line"); titan.Tick(.01f); Check(titan.state==FoeState.Attack,"real titan attack state begins its telegraphed windup"); Check((int)typeof(Foe).GetField("attackKind",BindingFlags.Instance|BindingFlags.NonPublic).GetValue(titan)==1,"real first titan attack selects its five-shot fan"); grid.BlockCell(Iso.World(18f,20f)); Check(!grid.ClearSight(titan.Position,hero.Position),"new cover blocks line of sight before committed release"); float before=hero.hp; titan.Tick(1f); var fan=projectiles.FindAll(p=>p!=null&&p.active&&p.Hostile&&p.Source=="patchwork_titan"); Check(fan.Count==5,"committed titan fan still fires exactly five arrows at the original release timing"); foreach(Projectile shot in fan){ cell=Iso.Cell(shot.transform.position); Check(cell.x<18&&grid.ClearSight(titan.Position,shot.transform.position),"titan muzzle offset cannot spawn a shot beyond newly obstructing cover"); shot.Tick(.75f); cell=Iso.Cell(shot.transform.position); Check(!shot.active && cell.x<18,"titan fan impacts source-side cover on a long frame"); }
	// Comparing hp to the value taken before the release proves that no fan shot reached the hero.
	Check(hero.hp==before,"hero behind cover takes zero damage from the committed titan fan");
	// The mini-boss Fire path can place its authored muzzle just off the shallow
	// target corner. Use a clear corner and a direction through that obstruction
	// so this child proves the projectile delivery rule, not path selection.
	Vector2 cornerItem=Iso.World(18f,18f); miniBoss.Position=cornerItem+new Vector2(-24,24-.05f); Check(grid.BodyClear(miniBoss.Position,miniBoss.radius),"mini-boss shallow muzzle regression starts with a fully clear physical body");
	// Fire is called directly with a rightward direction, so this checks only where the shot
	// spawns and where it hits, not which direction the mini-boss would choose.
	typeof(Foe).GetMethod("Fire",BindingFlags.Instance|BindingFlags.NonPublic).Invoke(miniBoss,new object[]{Vector2.right,1f});
	// The shot is found by its hostile flag and its source name. It must start on walkable ground
	// in the mini-boss's sight line, then be retired within a 0.4 s frame.
	var shallow=projectiles.Find(p=>p!=null&&p.active&&p.Hostile&&p.Source=="stream_sniper"); Check(shallow!=null,"production mini-boss Fire emits its projectile"); if(shallow!=null){ Check(grid.Walkable(shallow.transform.position)&&grid.ClearSight(miniBoss.Position,shallow.transform.position),"mini-boss muzzle stays before the shallow diamond-corner obstruction"); shallow.Tick(.4f); Check(!shallow.active,"mini-boss shot retires against corner cover instead of starting inside it"); }
	// knockback=6 counts the five heroes plus the one charging foe.
	Log("COLLISION_PRODUCTION heroes=5 real_dodge_blink=5 knockback=6 revive=5 homing_drone=1 companion_spawn_and_door_route=1 enemy_charge=1 long_frame_projectile=1 congestion_relocation_prevented=1 desync_body_radius=1 titan_cover_during_windup=1 miniboss_shallow_muzzle=1");
} finally { world=oldWorld; hero=oldHero; encounterActive=oldEncounter; foreach(GameObject temp in temps) if(temp!=null){ temp.SetActive(false); Destroy(temp); } CollisionClear060(); }
}

/// <summary>
/// Tries 9 routes on the current chapter, three body radii times three target zones, all starting
/// from zone 0. Each route is walked with world.Move in steps of at most 6 units, and the step must
/// land where CanTraverse said it could.
/// </summary>
void CollisionVenueRoutes(int chapterIndex){
	// forwardZone is half of annexFirstZone when the chapter has cafe_direct001 and an annex,
	// otherwise half the zone count. With 10 zones and no annex the targets are zones 1, 5 and 9.
	// With a single zone all three targets are zone 0.
	int count=world.zones.Count,ok=0,moves=0; int forwardZone=J.B(chapter,"cafe_direct001",false)&&world.annexFirstZone>0?world.annexFirstZone/2:count/2;
	foreach(float radius in new[]{14f,16f,30f}) foreach(int destination in new[]{Mathf.Min(count-1,1),forwardZone,count-1}){
		// before keeps the start point for the diagnostic, because from is advanced as the walk
		// goes on.
		Vector2 from=world.NearestWalkable(Iso.World(world.zones[0].at),radius), to=world.NearestWalkable(Iso.World(world.zones[destination].at),radius),before=from;
		// An empty route is allowed only when start and end are already within 1 unit of each
		// other.
		var route=world.FindRoute(from,to,radius); Check(route.Count>0 || Vector2.Distance(from,to)<1f,$"chapter {chapterIndex} body route exists r={radius} zone={destination}");
		bool routeOk=true; foreach(Vector2 waypoint in route){
			Vector2 segmentStart=from; float length=Vector2.Distance(from,waypoint); int limit=CollisionRouteStepBudget028(length),stepCount=0;
			string stopReason="reached"; if(!world.CanTraverse(from,waypoint,radius)){ Check(false,$"route segment not body-traversable stage={chapterIndex} r={radius} zone={destination}"); routeOk=false; stopReason="CanTraverse_rejected"; }
			// The walk fails if a step lands more than 0.05 from the point it asked for, which
			// means Move and CanTraverse disagree. It stops as no_progress if a step moves less
			// than 0.005. Every accepted step also gets a footprint check.
			while(routeOk&&Vector2.Distance(from,waypoint)>.5f&&stepCount<limit){ stepCount++; Vector2 intended=from+Vector2.ClampMagnitude(waypoint-from,6); Vector2 actual=world.Move(from,intended-from,radius); if(Vector2.Distance(actual,intended)>.05f){ Check(false,$"Move differs from clear route segment stage={chapterIndex} r={radius} zone={destination} requested={intended} actual={actual}"); routeOk=false; stopReason="Move_CanTraverse_mismatch"; break; } if(Vector2.Distance(actual,from)<.005f){routeOk=false;stopReason="no_progress";break;} from=actual; moves++; CollisionFootprint(world,from,radius,$"actual chapter {chapterIndex} route r={radius}"); }
			// A walk that is still more than 0.5 away after using up its budget is marked as a
			// failure. The reason recorded earlier is kept, if there was one.
			if(Vector2.Distance(from,waypoint)>.5f){routeOk=false;if(stopReason=="reached")stopReason="distance_budget_exhausted";}
			// Every failed segment is logged, and so is any segment of 354 units or more. At that
			// length the budget is ceil(59)+2 = 61 steps, so stepCount>=60 shows how close the
			// walk came to a 60-step cap.
			if(!routeOk||length>=354f) Log($"COLLISION_SEGMENT028 stage={chapterIndex} seed={chapterSeed} r={radius} zone={destination} from={segmentStart} to={waypoint} length={length} steps={stepCount} budget={limit} remaining={Vector2.Distance(from,waypoint)} stop={stopReason} legacy60_would_reject={stepCount>=60}");
			if(!routeOk) break;
		}
		// Wrapping the diagnostic in a try turns any exception into a failed check, so the
		// remaining radius and zone pairs still run.
		if(!routeOk||Vector2.Distance(from,to)>=1f) { try { CollisionRouteObservation030(world,chapterIndex,destination,radius,before,to,from,route,routeOk); } catch(Exception inspectionFailure){ Check(false,"read-only route030 diagnostic failed: "+inspectionFailure); } }
		Check(routeOk&&Vector2.Distance(from,to)<1f,$"production movement traverses actual generated chapter {chapterIndex} r={radius} zone={destination}"); if(routeOk&&Vector2.Distance(from,to)<1f) ok++;
	}
	Log($"COLLISION_VENUE stage={chapterIndex} seed={chapterSeed} routes={ok}/9 movement_steps={moves}");
}
/// <summary>
/// Gives the number of 6-unit steps a segment may take, plus 2 spare. A length of 100 gives
/// ceil(16.67)+2 = 19. A length of 0 gives 2, and the largest accepted length, 49140, gives 8190+2
/// = 8192.
/// </summary>
static int CollisionRouteStepBudget028(float length){
	// Budget: ceil(distance/step)+2. Infinite/NaN lengths
	// are invalid harness inputs, not production routes.
	if(float.IsNaN(length)||float.IsInfinity(length)||length<0||length>49140f) throw new InvalidOperationException("Collision fixture route segment exceeds its finite distance bound");
	return Mathf.Max(1,Mathf.CeilToInt(length/6)+2);
}
/// <summary>
/// Tests whether segment from-to crosses wall a-b by solving both lines in parametric form with 2D
/// cross products. For from (0,0), to (2,0), a (1,-1), b (1,1): denom=4 and ua=ub=0.5, so it
/// returns true. Parallel or collinear segments, where |denom| is below 1e-6, return false. Both
/// parameters are inclusive, so an endpoint that only touches the wall also counts as a crossing.
/// </summary>
static bool CollisionCafeCrossesWall005(Vector2 from,Vector2 to,Vector2 a,Vector2 b){
	float Cross(Vector2 u,Vector2 v)=>u.x*v.y-u.y*v.x;
	Vector2 r=to-from,s=b-a;
	float denom=Cross(r,s);
	if(Mathf.Abs(denom)<1e-6f) return false;
	float ua=Cross(a-from,s)/denom,ub=Cross(a-from,r)/denom;
	return ua>=0f&&ua<=1f&&ub>=0f&&ub<=1f;
}
/// <summary>
/// Walks the route from start in steps of at most 6 units and returns false at the first failure.
/// Failures are a blocked start, an empty route, a waypoint CanTraverse rejects, a step that ends
/// with the body not clear, a step more than 0.05 from its request, a step with no progress, or a
/// waypoint not reached within its budget. moves counts the failing step too. The 0.05 arrival
/// tolerance is tighter than the 0.5 used in CollisionVenueRoutes.
/// </summary>
bool CollisionCafeWalkRoute005(World grid,Vector2 start,List<Vector2> route,float radius,out int moves){
	moves=0;
	if(!grid.BodyClear(start,radius)||route.Count==0) return false;
	Vector2 from=start;
	foreach(Vector2 waypoint in route){
		if(!grid.CanTraverse(from,waypoint,radius)) return false;
		int limit=CollisionRouteStepBudget028(Vector2.Distance(from,waypoint)),steps=0;
		// The post-increment lets the loop run at most limit times for this waypoint.
		while(Vector2.Distance(from,waypoint)>.05f&&steps++<limit){
			Vector2 intended=from+Vector2.ClampMagnitude(waypoint-from,6);
			Vector2 actual=grid.Move(from,intended-from,radius);
			moves++;
			if(!grid.BodyClear(actual,radius)||Vector2.Distance(actual,intended)>.05f||Vector2.Distance(actual,from)<.005f) return false;
			from=actual;
		}
		if(Vector2.Distance(from,waypoint)>.05f) return false;
	}
	return true;
}
/// <summary>
/// Builds a grid whose two zones are cut off from each other and checks that carving forward routes
/// reconnects them. Each of the three radii must then reach the second zone through
/// FindForwardRoute and real Move steps.
/// </summary>
void CollisionCafeMissingRoute005(){
	World fixture=CollisionGrid();
	try{
		var floor=(bool[])typeof(World).GetField("floor",BindingFlags.Instance|BindingFlags.NonPublic).GetValue(fixture);
		var solid=(bool[])typeof(World).GetField("solid",BindingFlags.Instance|BindingFlags.NonPublic).GetValue(fixture);
		// Turn column 18 solid on every row so the two zones start disconnected.
		for(int z=0;z<fixture.depth;z++){int x=18+z*fixture.width;floor[x]=false;solid[x]=true;}
		// FinishGrid is called again after every direct edit of the raw floor and solid arrays,
		// and also after carving.
		typeof(World).GetMethod("FinishGrid",BindingFlags.Instance|BindingFlags.NonPublic).Invoke(fixture,null);
		typeof(World).GetField("cafeAnnex",BindingFlags.Instance|BindingFlags.NonPublic).SetValue(fixture,true);
		// Zone cells 6 and 29 are on opposite sides of the solid column 18.
		fixture.zones.Add(new Zone{at=new Vector2(6,20)}); fixture.zones.Add(new Zone{at=new Vector2(29,20)});
		Vector2 start=Iso.World(fixture.zones[0].at),destination=Iso.World(fixture.zones[1].at);
		Check(fixture.FindForwardRoute(start,destination,new List<int>(),0,1).Count==0,"cafe005 fallback fixture starts disconnected across actual void cells");
		// Carve forward routes for a minimal chapter with one beat in zone 1.
		var so=new Dictionary<string,object>{{"forward_flow",true},{"cafe_direct001",true},{"beats",new List<object>{new Dictionary<string,object>{{"zone",1}}}}};
		typeof(World).GetMethod("CarveForwardRoutes",BindingFlags.Instance|BindingFlags.NonPublic).Invoke(fixture,new object[]{so});
		typeof(World).GetMethod("FinishGrid",BindingFlags.Instance|BindingFlags.NonPublic).Invoke(fixture,null);
		var forwardFloor=(HashSet<Vector2Int>)typeof(World).GetField("forwardFloor",BindingFlags.Instance|BindingFlags.NonPublic).GetValue(fixture);
		Check(forwardFloor.Count>0,"cafe005 missing-route fallback still opens connecting exterior floor");
		foreach(float radius in new[]{14f,16f,30f}){
			var route=fixture.FindForwardRoute(start,destination,new List<int>(),0,1);int moves;
			// Besides walking the route, the last waypoint must be within 0.05 of the destination,
			// so a route that stops early still fails.
			Check(CollisionCafeWalkRoute005(fixture,start,route,radius,out moves)&&route.Count>0&&Vector2.Distance(route[route.Count-1],destination)<.05f,$"cafe005 fallback is reached by real forward routing and Move r={radius}");
		}
		Log("COLLISION_CAFE_FALLBACK005 synthetic_missing_route=1 retained_carving=1 actual_forward_routes=3");
	} finally { fixture.gameObject.SetActive(false); Destroy(fixture.gameObject); }
}
}}
