/*
 * Sets up the game's camera, audio, input and UI layers, builds the campaign startup notice, and
 * provides the logging, waiting and assertion helpers used by the in-game regression checks. Each
 * check calls Check, which counts a failure and writes a FAIL line to the capture log but lets the
 * run continue. The checks cover key bindings, skill-tree Cores, loot, XP tuning, controller skill
 * learning, leftover Comic-Con civilian sprites, and routing on every campaign stage. The routing
 * and controller checks change live game state inside try blocks, and their finally blocks restore
 * it.
 */
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.InputSystem.UI;
using System.Reflection;

namespace SeltaVik {
public partial class Game : MonoBehaviour {
	/// <summary>
	/// Creates the camera first because Presentation.Create needs it. The canvases follow with a
	/// rising second argument, 0, 10 and 20, for labels, HUD and menus, which matches the layering
	/// described below.
	/// </summary>
	void InitializePresentation() {
		var camObject = new GameObject("Camera"); cam = camObject.AddComponent<Camera>(); cam.orthographic = true; cam.orthographicSize = 435f; cam.clearFlags = CameraClearFlags.SolidColor;
		cam.backgroundColor = new Color(.025f, .030f, .044f); cam.transform.position = new Vector3(0, 0, -100); cam.nearClipPlane = .1f; cam.farClipPlane = 1000;
		camObject.AddComponent<AudioListener>(); presentation = Presentation.Create(cam); sound = new GameObject("Sound").AddComponent<SoundBank>();
		// An EventSystem is created only when none is current, so an existing one is never
		// duplicated; the new one gets the Input System UI module with its default actions.
		if (EventSystem.current == null) { var es = new GameObject("EventSystem").AddComponent<EventSystem>(); es.gameObject.AddComponent<InputSystemUIInputModule>().AssignDefaultActions(); }
		// World labels sit above the gameplay but beneath the Hud layer, so the
		// zone display can never read through the Hud's panel or text.
		labelCanvas = UI.Canvas("WorldLabels", 0);
		labels = WorldLabels.Create(this, labelCanvas);
		hudCanvas = UI.Canvas("HUD", 10); hud = Hud.Create(this, hudCanvas.transform);
		TouchHud.Create(this);
		menuCanvas = UI.Canvas("Menus", 20); menus = Menus.Create(this, menuCanvas);
		HeroCursor.Create(this);
	}
	/// <summary>
	/// A held legacy profile takes priority and returns before any normalization or save.
	/// Documented legacy access returns next. Otherwise the notice gathers the interrupted-economy
	/// result, the journal notice, clipped Overclock points and the migration refund.
	/// </summary>
	void PrepareCampaignStartupNotice003() {
		if (Prefs.LegacyProfileWriteHeld003) {
			pendingNotice = "This shared profile contains an older Inferno character awaiting protected migration or recovery review. Existing Inferno access will be retained for valid owned characters, without checkpoint replay or inferred new clears. Its exact save and backup, builds and account records remain held until the atomic migration and recovery protection succeed. Missing or invalid active ownership requires recovery review.";
			return;
		}
		if (Prefs.LegacyAccessPreservesAccount015) { pendingNotice = "Documented legacy Inferno access retained. Historical account/build/record values are preserved; no new clear rewards were inferred."; return; }
		pendingNotice = EndgameEconomy.ResolveInterrupted();
		// A space is added only when the notice already has text: "" plus "X" gives "X", and "A"
		// plus "X" gives "A X".
		if (Prefs.JournalNotice.Length > 0) pendingNotice += (pendingNotice.Length > 0 ? " " : "") + Prefs.JournalNotice;
		// Normalize returns how many points it clipped; a return of 3 appends "3 Overclock points
		// above the new caps…".
		int clipped = EndgameAccount.Normalize();
		if (clipped > 0) pendingNotice += (pendingNotice.Length > 0 ? " " : "") + clipped + " Overclock points above the new caps were returned for you to reallocate.";
		if (Prefs.migrationRefund > 0) pendingNotice += (pendingNotice.Length > 0 ? " " : "") + "Forge calibration became upgrade tiers; " + Prefs.migrationRefund + " surplus materials were refunded.";
		// Prefs are saved only when there is something to report or a refund exists; any clip
		// always produces notice text, so it always leads to a save.
		if (pendingNotice.Length > 0 || Prefs.migrationRefund > 0) Prefs.Save();
	}
	/// <summary>
	/// The result is cached after the first call. A "--out &lt;dir&gt;" argument wins; when "--out"
	/// is the last argument, the path falls back to persistentDataPath/captures.
	/// </summary>
	string OutDir() {
		if (outDir != null) return outDir;
		var args = Environment.GetCommandLineArgs(); int i = System.Array.IndexOf(args, "--out");
		outDir = i >= 0 && i + 1 < args.Length ? args[i + 1] : Path.Combine(Application.persistentDataPath, "captures");
		Directory.CreateDirectory(outDir); return outDir;
	}
	/// <summary>
	/// The log file is opened on first use and overwrites any earlier test_log.txt. AutoFlush keeps
	/// the file current if the run stops abruptly, and every line is echoed to the Unity console.
	/// </summary>
	void Log(string line) { if (log == null) log = new StreamWriter(Path.Combine(OutDir(), "test_log.txt"), false) { AutoFlush = true }; log.WriteLine(line); Debug.Log(line); }
	/// <summary>
	/// Records a failure without throwing, so one failed expectation never hides the checks after
	/// it.
	/// </summary>
	void Check(bool condition, string what) { if (!condition) { failures++; Log("FAIL: " + what); } }
	/// <summary>
	/// Yields once per frame, n times; zero or a negative n yields nothing.
	/// </summary>
	IEnumerator Frames(int n) { for (int i = 0; i < n; i++) yield return null; }
	// Wall time, not frame count: the smoke test runs real sleeps, and frames are paced by the capture rate.
	IEnumerator Seconds(float s, Action<float> frameObservation = null) {
		float end = Time.realtimeSinceStartup + s;
		// After each frame, the observer gets the fixed step 1/captureFramerate when a capture
		// rate is set (30 gives 0.0333), otherwise the unscaled frame delta.
		while (Time.realtimeSinceStartup < end) { yield return null; frameObservation?.Invoke(Time.captureFramerate > 0 ? 1f / Time.captureFramerate : Time.unscaledDeltaTime); }
	}
	/// <summary>
	/// Iterates over a copy of Enemies(), so the loop is unaffected if the damage changes that
	/// collection. Invincibility and block are cleared first so the 1,000,000 damage lands.
	/// </summary>
	void KillAll() { foreach (var e in new List<Foe>(Enemies())) { e.invincible = 0; e.blockTime = 0; e.LockArena(); e.TakeDamage(1000000, e.Position, false); } }
	/// <summary>
	/// The binding checks run on an empty bindings dictionary, and finally puts back the player's
	/// real bindings and movement mode.
	/// </summary>
	void ControlsProgressionChecks() {
		var savedBindings = Prefs.pcBindings; bool savedClick = Prefs.clickToMove;
		try {
			// New profiles should not inherit developer or previous-user WASD overrides.
			Prefs.pcBindings = new Dictionary<string, object>();
			// WASD positions remain independent of the point-click layout.
			Prefs.clickToMove = false;
			string rejected;
			// Z is first accepted for Skill1, so the same key for Skill2 must be refused as a
			// duplicate within the WASD layout.
			Check(PcBindings.TrySet(Act.Skill1, false, "Key:Z", out rejected), "WASD binding accepts unused key");
			Check(!PcBindings.TrySet(Act.Skill2, false, "Key:Z", out rejected), "Duplicate key rejected");
			Prefs.clickToMove = true;
			// After switching to point-click, Skill1 must still read Digit1, which proves the Z
			// binding stayed in the WASD layout.
			Check(PcBindings.Get(Act.Skill1, false) == "Key:Digit1", "Point-click profile independent");
			Check(PcBindings.TrySet(Act.Skill1, false, "Mouse:Middle", out rejected), "Point-click mouse binding");
			Prefs.clickToMove = false;
			Check(PcBindings.Get(Act.Skill1, false) == "Key:Z", "Switch preserves WASD binding");
		} finally { Prefs.pcBindings = savedBindings; Prefs.clickToMove = savedClick; }
		foreach (var cls in GameData.Classes.Keys) {
			var cores = new HashSet<int>();
			// Each branch gets a fresh level-2 tree. Its Core must upgrade once at level 2, refuse
			// a second rank until level 5, count 2 points in its branch, and survive a
			// Snapshot/Restore roundtrip.
			for (int branch = 0; branch < 3; branch++) {
				var tree = new SkillTree(cls){ level = 2 };
				int core = tree.CoreForBranch(branch); cores.Add(core);
				Check(SkillTree.SustainedLevels[core] == 2 && tree.UpgradeCore(core), cls + " style Core upgrades at level 2");
				Check(!tree.UpgradeCore(core), "Second Core upgrade requires level 5");
				tree.level = 5; Check(tree.UpgradeCore(core) && tree.CoreRank(core) == 2, "Core reaches max rank independently");
				Check(tree.BranchSpent(branch) == 2, "Core points count in corresponding style");
				var restored = new SkillTree(cls){ level = 5 }; restored.Restore(tree.Snapshot()); Check(restored.CoreRank(core) == 2, "Core upgrade save roundtrip");
			}
			// The set must hold three Core ids, so two branches sharing a Core would fail.
			Check(cores.Count == 3, cls + " has three distinct style Cores");
		}
		// Covers all 30 combinations of rarity 0–5 and slot 0–4 at item level 4.
		for (int rarity = 0; rarity < 6; rarity++)
			for (int slot = 0; slot < 5; slot++) Check(ItemCatalog.Eligible(slot, 4) > 0 && ItemCatalog.MinimumRarity(rarity, 4) > 0, "No grey generated gear at level 4");
		Check(GameData.XpNeeded(1) <= 90 && GameData.XpNeeded(29) > GameData.XpNeeded(10) * 2, "Fast opening and slower later XP curve");
		// Exact float comparisons: 1.4 at levels 1 and 3, 1.25 at 4 and 5, and 1 from level 6
		// upward.
		Check(GameData.OpeningXpMultiplier(1) == 1.4f && GameData.OpeningXpMultiplier(3) == 1.4f && GameData.OpeningXpMultiplier(4) == 1.25f && GameData.OpeningXpMultiplier(5) == 1.25f && GameData.OpeningXpMultiplier(6) == 1f && GameData.OpeningXpMultiplier(30) == 1f, "Modest opening XP boost tapers completely at level six");
		Check(GameData.CampaignFodderCount(10,0)==3 && GameData.CampaignFodderCount(10,1)==3 && GameData.CampaignFodderCount(10,2)==4, "C3034 Comic-Con ambushes a bit denser; supplemental fodder packs unchanged");
		Log("TEST: controls / Core / loot / XP data checks complete");
	}
	/// <summary>
	/// Adds a virtual Gamepad, presses Y, and expects exactly one rank on Core 0 for one point.
	/// Finally removes the pad and restores level, skills, equipment and the saved loadout.
	/// </summary>
	void ControllerSkillLearnCheck() {
		var originalSkills=hero.tree.Snapshot(); int originalLevel=hero.level; var yPad=InputSystem.AddDevice<Gamepad>();
		try {
			// The point count is read after Reset at level 2, so the later comparison measures
			// only the Y press.
			hero.level=2; hero.tree.Reset(); ShowSkills(); int before=hero.tree.Points();
			var pad=yPad; var state=new GamepadState().WithButton(GamepadButton.Y,true);
			// InputSystem.Update applies the queued event, and Controls.Tick runs before the
			// handler so the pad is the active physical device when the skill screen reads it.
			InputSystem.QueueStateEvent(pad,state,-1); InputSystem.Update(); Controls.Tick();
			Check(Controls.UsingPhysicalPad&&Controls.ActivePad==yPad,"Queued Y has physical controller ownership before the skill handler");
			Check(skillScreen.HandleControllerInput(),"Controller Y reaches skill menu handler");
			Check(hero.tree.CoreRank(0)==1&&hero.tree.Points()==before-1,"Controller Y upgrades focused Core once");
		} finally { InputSystem.RemoveDevice(yPad); Controls.Tick(); hero.level=originalLevel; hero.tree.level=originalLevel; hero.tree.Restore(originalSkills); Resume(); hero.RecalculateEquipment(); SaveLoadout(true); }
	}
	void CheckDesertedComicCon(string context) {
		// Textures come from the civilian atlas plus one convention sprite per role. Renderers
		// with no sprite or texture are skipped, and inactive children are included because of the
		// true argument.
		var civilianTextures=new HashSet<Texture2D>{Resources.Load<Texture2D>("characters/civilians/atlas")};
		foreach(var role in ConventionPeople.Roles) civilianTextures.Add(Resources.Load<Texture2D>("characters/convention_sprites/"+role));
		int visibleNPC=0;
		foreach(var renderer in levelRoot.GetComponentsInChildren<SpriteRenderer>(true))
			if(renderer.sprite!=null&&renderer.sprite.texture!=null&&civilianTextures.Contains(renderer.sprite.texture))visibleNPC++;
		Check(visibleNPC==0,"Comic-Con has no human NPC visuals "+context+" ("+visibleNPC+")");
	}
	/// <summary>
	/// Both endpoints must be body-clear at this radius before routing; otherwise the failure is
	/// recorded and false is returned without calling FindRoute.
	/// </summary>
	bool ReleaseRoute1681(Vector2 from,Vector2 to,float radius,string context,bool expectedReach=true){
		bool literal=world.BodyClear(from,radius)&&world.BodyClear(to,radius);
		Check(literal,context+" literal endpoints body-clear r="+radius);
		if(!literal)return false;
		var route=world.FindRoute(from,to,radius);
		// Vector2.Equals compares exactly, so the route must end on the requested point, not
		// merely near it. Identical endpoints count as reached with no route.
		bool reached=from.Equals(to)||(route.Count>0&&route[route.Count-1].Equals(to));
		// Compared against expectedReach, so a sealed-gate case passes exactly when the route does
		// not arrive.
		Check(reached==expectedReach,context+" exact endpoint reach="+reached+" r="+radius);
		var previous=from;
		// Every returned segment, starting from the origin, must be traversable and end on a
		// body-clear waypoint, including routes that fail to arrive.
		foreach(var pad in route){
			Check(world.BodyClear(pad,radius)&&world.CanTraverse(previous,pad,radius),context+" actual returned route segment is body-clear r="+radius);
			previous=pad;
		}
		return reached;
	}
	// Exhaustive release-seed pass: radius 14 and radius 30 must both solve
	// arrival, every authored objective, boss contact and the exit. The two
	// seeds are the current runtime seed and MaxValue. The run requires an
	// isolated standard profile.
	IEnumerator ReleaseWorldRegression1681() {
		// Enabled state, automation flag, time scale, random state, a cloned seed table and the
		// mode are captured here and restored in the finally block.
		bool savedEnabled=enabled,savedAutomated=automated; float savedTime=Time.timeScale;
		var savedRandom=UnityEngine.Random.state; var savedSeeds=J.Obj(Json.Clone(Prefs.seeds)); var savedMode=mode;
		try{
			// Check records the profile problem, and the next line aborts so an endgame, farming
			// or Inferno profile is never rebuilt.
			Check(!EndgamePreview.Active&&!FarmingActive&&!CampaignProgression.IsInferno("seltavik"),"world1681 requires isolated original-Normal diagnostic profile");
			if(EndgamePreview.Active||FarmingActive||CampaignProgression.IsInferno("seltavik"))yield break;
			// Build/query the real stages without running their live encounter logic.
			enabled=false; automated=true;
			// The six runtime seeds are read before NewGame and the per-stage overrides, so seed
			// case 0 replays them.
			int[] currentSeeds=new int[6];
			for(int s=0;s<6;s++)currentSeeds[s]=SeedFor(s);
			NewGame("seltavik"); yield return Frames(2);
			Check(menus.PendingContinue!=null,"world1681 fresh campaign has its real Continue action");
			if(menus.PendingContinue==null)yield break;
			menus.PendingContinue();
			mode=GameMode.Pause; menus.Clear();
			// Expected boss cells, indexed by stage 0–5.
			var expectedBoss=new[]{new Vector2(48,20),new Vector2(88,68),new Vector2(50,86),new Vector2(110,75),new Vector2(112,17),new Vector2(110,47)};
			// The gate and Allocate members are private, so they are read by reflection; if any
			// lookup returns null, the run aborts after recording it.
			var horizontalField=typeof(World).GetField("gateHorizontal",BindingFlags.Instance|BindingFlags.NonPublic);
			var fixedField=typeof(World).GetField("gateX",BindingFlags.Instance|BindingFlags.NonPublic);
			var rangeField=typeof(World).GetField("gateY",BindingFlags.Instance|BindingFlags.NonPublic);
			var hasGateField=typeof(World).GetField("hasGate",BindingFlags.Instance|BindingFlags.NonPublic);
			var allocate=typeof(World).GetMethod("Allocate",BindingFlags.Instance|BindingFlags.NonPublic);
			Check(horizontalField!=null&&fixedField!=null&&rangeField!=null&&hasGateField!=null&&allocate!=null,"world1681 reviewed gate/allocation source fields exist");
			if(horizontalField==null||fixedField==null||rangeField==null||hasGateField==null||allocate==null)yield break;
			// Seed case 0 uses the captured seeds and case 1 uses int.MaxValue, giving 12 stage
			// builds.
			for(int seedCase=0;seedCase<2;seedCase++){
				for(int s=0;s<6;s++){
					stage=Prefs.stage=s; Prefs.encounter=0; Prefs.seeds[s.ToString()]=seedCase==0?currentSeeds[s]:int.MaxValue;
					BuildStage(); mode=GameMode.Pause; menus.Clear();
					Check(world!=null&&hero!=null&&!ReplayRemixActive&&!AlternateTimeline.Active(chosen),"world1681 actual original map built stage="+s);
					if(world==null||hero==null)yield break;
					hero.godMode=true;
					// The boss beat is the beat flagged campaign_boss; its zone index selects the
					// boss cell.
					int bossIndex=beats.FindIndex(o=>J.B(J.Obj(o),"campaign_boss",false));
					Check(bossIndex>=0,"world1681 actual boss beat exists stage="+s);
					if(bossIndex<0)yield break;
					int zone=J.I(J.Obj(beats[bossIndex]),"zone",0);
					var bossCell=world.zones[zone].at;
					Check(bossCell.Equals(expectedBoss[s]),"world1681 selected new boss anchor stage="+s);
					bool horizontal=(bool)horizontalField.GetValue(world);
					float gateCoordinate=(float)fixedField.GetValue(world);
					var range=(Vector2)rangeField.GetValue(world);
					// Every stage must have a gate, and it must be horizontal exactly on stage 0.
					Check((bool)hasGateField.GetValue(world)&&horizontal==(s==0),"world1681 horizontal only Comic; subsequent map has vertical default stage="+s);
					// Arrival is the first zone and exit the last zone, converted from cells to
					// world positions.
					var arrival=Iso.World(world.zones[0].at);
					var boss=Iso.World(bossCell);
					var exit=Iso.World(world.zones[world.zones.Count-1].at);
					foreach(float radius in new[]{14f,30f}){
						world.SealArena(false);
						ReleaseRoute1681(arrival,boss,radius,"world1681 arrival/boss "+s,true);
						ReleaseRoute1681(boss,exit,radius,"world1681 boss/exit "+s,true);
						for(int beat=0;beat<beats.Count;beat++){
							// Setting encounter makes ObjectivePosition return that beat's
							// objective.
							encounter=beat;
							ReleaseRoute1681(arrival,ObjectivePosition(),radius,"world1681 objective "+s+":"+beat,true);
						}
						encounter=bossIndex;
						// Exercise the real gate geometry: a sweep outside the closed
						// aperture must stop; doorways beyond each edge remain reachable.
						float lengthMid=Mathf.Floor((range.x+range.y)*.5f),side=(horizontal?bossCell.y:bossCell.x)<gateCoordinate?-1:1;
						var open=horizontal?new Vector2(lengthMid,Mathf.Ceil(gateCoordinate)+side*2f):new Vector2(Mathf.Ceil(gateCoordinate)+side*2f,lengthMid);
						var blocked=horizontal?new Vector2(lengthMid,Mathf.Ceil(gateCoordinate)-side*2f):new Vector2(Mathf.Ceil(gateCoordinate)-side*2f,lengthMid);
						Vector2 openWorld=Iso.World(open), blockedWorld=Iso.World(blocked);
						// Sweep, sealed sweep, sealed routing and the arrival-to-boss bypass must
						// change together with the seal; reopening must restore both routes.
						Check(world.CanTraverse(blockedWorld,openWorld,radius),"world1681 open aperture straight sweep stage="+s);
						world.SealArena(true);
						Check(!world.CanTraverse(blockedWorld,openWorld,radius),"world1681 closed aperture blocks straight sweep stage="+s);
						ReleaseRoute1681(blockedWorld,openWorld,radius,"world1681 closed gate "+s,false);
						ReleaseRoute1681(arrival,boss,radius,"world1681 no closed arena bypass "+s,false);
						world.SealArena(false);
						ReleaseRoute1681(blockedWorld,openWorld,radius,"world1681 reopened aperture "+s,true);
						ReleaseRoute1681(arrival,exit,radius,"world1681 reopened exit "+s,true);
					}
					// Screenshots are taken only on the first seed: zones 0, 4 and the boss zone
					// on stage 0, and the boss location on later stages.
					if(seedCase==0){
						if(s==0){
							foreach(int representativeZone in new[]{0,4,zone}){
								hero.Position=world.NearestWalkable(Iso.World(world.zones[representativeZone].at),hero.radius);
								SnapCamera(); yield return Shot("world1681_comic_zone"+representativeZone,true);
							}
						} else {
							hero.Position=world.NearestWalkable(boss,hero.radius); SnapCamera(); yield return Shot("world1681_stage"+s+"_boss_location",true);
						}
					}
					// Runs on stage 0 after its screenshots: the arena is sealed, then the private
					// Allocate is invoked with the current size and must clear both gate flags.
					if(s==0&&seedCase==0){
						world.SealArena(true);
						// Prove the real allocator discards the sealed horizontal gate state.
						allocate.Invoke(world,new object[]{world.width,world.depth});
						Check(!(bool)hasGateField.GetValue(world)&&!(bool)horizontalField.GetValue(world),"world1681 real Allocate discards old horizontal seal state");
					}
					Log("WORLD1681 stage="+s+" seed="+chapterSeed+" radii=14,30 boss="+bossCell+" axis="+(horizontal?"horizontal":"vertical"));
				}
			}
		}finally{ world?.SealArena(false); Prefs.seeds=savedSeeds; UnityEngine.Random.state=savedRandom; automated=savedAutomated; Time.timeScale=savedTime; mode=savedMode; enabled=savedEnabled; }
	}
	/// <summary>
	/// Reads four private Foe fields by reflection and logs one line. For each queued pad it
	/// records the cell, body clearance at radius 16, sight from the caster, and distance to the
	/// hero.
	/// </summary>
	void LogCodebreakerWarning(Foe foe, string label) {
		float warning = (float)typeof(Foe).GetField("deploymentWait", BindingFlags.Instance|BindingFlags.NonPublic).GetValue(foe);
		float clock = (float)typeof(Foe).GetField("reinforcementClock", BindingFlags.Instance|BindingFlags.NonPublic).GetValue(foe);
		float charge = (float)typeof(Foe).GetField("chargeTime", BindingFlags.Instance|BindingFlags.NonPublic).GetValue(foe);
		var pads = (List<Vector2>)typeof(Foe).GetField("reinforcementPads", BindingFlags.Instance|BindingFlags.NonPublic).GetValue(foe);
		var samples = new List<string>();
		foreach (var p in pads) samples.Add(Iso.Cell(p)+":body="+world.BodyClear(p,16)+":sight="+world.ClearSight(foe.Position,p)+":hero_gap="+Vector2.Distance(p,hero.Position));
		Log("SMOKE_CODEBREAKER label="+label+" seed="+chapterSeed+" encounter="+encounter
			+" phase="+foe.phase+" mode="+mode+" state="+foe.state+" caster="+Iso.Cell(foe.Position)+" caster_body="+world.BodyClear(foe.Position,foe.radius)
			+" hero="+Iso.Cell(hero.Position)+" hero_body="+world.BodyClear(hero.Position,hero.radius)
			+" warning="+warning+" clock="+clock+" stagger="+foe.stagger+" charge="+charge+" queued="+pads.Count+" fighters="+foe.RoboticFighterCount
			+" pads=["+string.Join(";",samples)+"]");
	}
}
}
