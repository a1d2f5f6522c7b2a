using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.InputSystem;
using InputUI = UnityEngine.InputSystem.UI;

namespace SeltaVik {
public partial class Game : MonoBehaviour {
	void PlayFieldScene(string scene) {
		// Field scenes are ambient story comms, not pauses on the command screen.
		// The procedural world keeps combat alive through the moment.
		string key = "cinema:" + scene;
		storyTrace.Add(key);
		// Only the first viewing plays voice and lines. Repeat calls still land in storyTrace.
		if (!NarrativeCatalog.Has("seen", key)) {
			NarrativeCatalog.List("seen").Add(key);
			// VO: one voiced cue for the whole scene. We pass the scene's total
			// speaking time so all its lines align with the cue.
			var _beats = NarrativeCatalog.Scene(scene, chosen);
			float _vo = 0f;
			// Each beat speaks for 2.5s plus 0.045s per character, held between 3.5s and 8s. A
			// 40-character line gives 4.3s, a 10-character line is raised to 3.5s and a
			// 200-character line is capped at 8s.
			foreach (var _b in _beats) _vo += Mathf.Clamp(2.5f + J.S(_b, "text", "").Length * 0.045f, 3.5f, 8f);
			sound?.PlayStoryCue(scene, _vo);
			foreach (var row in _beats) Narrate(row);
		}
		// The pending marker is cleared only when it names this scene.
		if (Prefs.pendingStory == scene) {
			Prefs.pendingStory = ""; Prefs.storyLine = 0;
		}
		cinematicPending = "";
		Prefs.Save(false);
	}
	// Milestone dialogues WAIT for the player to be in control instead of playing
	// over combat and the boss fight: they fire once the sector's wave is clear.
	void TickStory() {
		// A boss defeat scene takes the frame, and any pending scene waits at least one more tick.
		if (TickBossDefeatScene1634()) return;
		if (cinematicPending.Length == 0 || encounterActive || Enemies().Count > 0 || mode != GameMode.Play) return;
		string _scene = cinematicPending;
		// Cleared before showing, so the scene cannot fire twice.
		cinematicPending = "";
		ShowStory(_scene, null);
	}
	// A sector's mini boss has fallen: their remaining words land in the clear,
	// and their personnel file unlocks in the archive. Safe to call again.
	public void StoryMiniBossDefeated(string kind) {
		if (EndgamePreview.Active) return;
		// The "defeated" list makes repeat calls do nothing.
		if (NarrativeCatalog.Has("defeated", kind)) return;
		NarrativeCatalog.List("defeated").Add(kind);
		EmitStory(kind + "_defeat");
		// Checked separately, since the file may already have unlocked some other way.
		if (!NarrativeCatalog.Has("enemy_files", kind)) NarrativeCatalog.List("enemy_files").Add(kind);
		var mb = J.Obj(NarrativeCatalog.Obj("minibosses"), kind);
		string file = J.S(mb, "lore", "");
		if (file.Length > 0) DiscoverLore(file);
	}
	// ---------- Archive retrieval ----------
	// Each sector's mini boss leaves a data terminal somewhere in the field. The
	// retrieval rule is tactical: clear the area and READ it — intel is earned by
	// securing ground, never grindable. Entries unlock after their chapter is
	// cleared (encounter > after).
	bool LoreSlotTaken3114(Vector2 at){foreach(Pickup p in loreTerminals){if(p!=null && (p.Position-at).sqrMagnitude<48f*48f)return true;}return false;}
	void SpawnLoreTerminals() {
		loreTerminals.Clear();
		foreach (var kv in NarrativeCatalog.Obj("lore")) {
			var row = J.Obj(kv.Value);
			if (J.I(row, "chapter", -1) != stage) continue;
			int z = J.I(row, "zone", 0);
			// Terminals whose zone is out of range for this world are skipped.
			if (z < 0 || z >= world.zones.Count) continue;
			// Field 1 mini boss has its own offset for the intel; every other
			// terminal sits just beside its zone.
			Vector2 at = world.NearestWalkable(Iso.World(world.zones[z].at + (stage == 0 && z == 1 ? new Vector2(-4,-2) : new Vector2(1,1))), 0);
			// Spare slots are tried in order while the spot is taken. If every one is taken, the
			// last spare is used anyway.
			for(int lolo=0; lolo<LoreSpareSlots3114.Length && LoreSlotTaken3114(at); lolo++)
				at=world.NearestWalkable(Iso.World(world.zones[z].at+LoreSpareSlots3114[lolo]),0f);
			var t = Pickup.Create(this, actorsRoot, at, "lore");
			t.key = kv.Key;
			t.title = "ARCHIVE / " + J.S(row, "title", "").ToUpperInvariant();
			pickups.Add(t); loreTerminals.Add(t);
		}
	}
	public void UseLoreTerminal(Pickup terminal) {
		var row = J.Obj(NarrativeCatalog.Obj("lore"), terminal.key);
		if (encounterActive || Enemies().Count > 0) { Toast("Clear the nearby threat before reading the terminal."); return; }
		// The record opens only once encounter is past its "after" value. With the default of 0,
		// at least one encounter must be done.
		if (encounter <= J.I(row, "after", 0)) { Toast("ENCRYPTED / Complete this sector to recover its record."); return; }
		DiscoverLore(terminal.key);
		// Automated runs record the discovery but open no archive screen.
		if (automated) return;
		menus.ShowArchive(terminal.key);
	}
	// Recovering any record counts as a discovery for the campaign summary.
	public void DiscoverLore(string key) {
		if (EndgamePreview.Active) return;
		if (NarrativeCatalog.Has("lore", key)) return;
		NarrativeCatalog.List("lore").Add(key);
		Toast("ARCHIVE RECOVERED / " + J.S(J.Obj(NarrativeCatalog.Obj("lore"), key), "title", ""));
		Prefs.Save(false);
	}

	// ---------- Faction side ops ----------
	public bool InSideOp => sideOp != null;
	public string SideOpName => sideOp?.title ?? "";
	/// <summary>
	/// Loaded once and cached. A failed load caches an empty catalogue and is not retried.
	/// </summary>
	static Dictionary<string,object> SideOpCatalog => sideOpCatalog ??= Json.Load("narrative/side_ops") ?? new Dictionary<string,object>();
	public static List<Dictionary<string,object>> SideOpMissions(){
		var list=new List<Dictionary<string,object>>();
		foreach(var r in J.Arr(SideOpCatalog,"missions")) list.Add(J.Obj(r));
		return list;
	}
	static Dictionary<string,object> SideOpMission(string id){
		foreach(var r in SideOpMissions()) if(J.S(r,"id","")==id) return r;
		return null;
	}
	/// <summary>
	/// An unknown id falls back to the id itself as its title.
	/// </summary>
	public static string SideOpTitleFor(string id){var m=SideOpMission(id);return m==null?id:J.S(m,"title","");}
	static bool SideOpMechanicReady(string mechanic) => SideOpMechanics.Contains(mechanic);
	static bool SideOpDone(string id) => J.Arr(J.Obj(Prefs.gateway,"side_ops"),"done").Contains(id);
	static Dictionary<string,object> SideOpLedger() {
		var ledger = J.Obj(Prefs.gateway,"side_ops");
		// Store the object back under "side_ops" when the key is missing, so the writes below
		// persist.
		if (!Prefs.gateway.ContainsKey("side_ops")) Prefs.gateway["side_ops"] = ledger;
		if (!ledger.ContainsKey("version")) ledger["version"] = 1;
		// Fields of the wrong type are replaced with empty ones.
		if (!(J.Get(ledger,"done") is List<object>)) ledger["done"] = new List<object>();
		if (!(J.Get(ledger,"noticed") is List<object>)) ledger["noticed"] = new List<object>();
		if (!(J.Get(ledger,"clears") is Dictionary<string,object>)) ledger["clears"] = new Dictionary<string,object>();
		return ledger;
	}
	// News lines for every finished side op that has one.
	public static List<string> SideOpNewsLines() {
		var lines = new List<string>();
		var chronicle = J.Obj(Prefs.gateway,"side_ops");
		var done = J.Arr(chronicle,"done");
		foreach(var m in SideOpMissions()) {
			if (!done.Contains(J.S(m,"id",""))) continue;
			string news = J.S(m,"news","");
			if (news.Length > 0) lines.Add(news + ".");
		}
		return lines;
	}
	/// <summary>
	/// With no saved hub stage, the current stage is used.
	/// </summary>
	int SideOpStoryStage => J.I(J.Obj(Prefs.gateway,"hub_return"),"stage",stage);
	bool SideOpsAllowed=>InHaven&&hero!=null&&sideOp==null&&!EndgamePreview.Active&&!FarmingActive
		&&!CampaignProgression.IsInferno(chosen)&&!Prefs.campaignComplete;
	bool SideOpEligible(Dictionary<string,object> m) {
		if(m==null||!SideOpsAllowed||!SideOpMechanicReady(J.S(m,"mechanic","")))return false;
		// Sites is an array: a singular string would silently never match.
		if(!J.Strings(J.Get(m,"sites")).Contains(HavenSite))return false;
		// A mission with no "from" defaults to 99, which no normal story stage reaches.
		return SideOpStoryStage>=J.I(m,"from",99);
	}
	/// <summary>
	/// A request whose giver is the chosen hero is offered on the intel board instead.
	/// </summary>
	string SideOpOfferedBy(Dictionary<string,object> m)=>J.S(m,"giver","")==chosen?"intel":J.S(m,"giver","");
	static string SideOpGiverName(string giver) {
		return giver switch {
			"eli" => "ELI",
			"mara" => "MARA",
			"mix" => "MIX",
			"sam" => "SAM",
			"angela" => "LIGHTSTORM",
			"quartermaster" => "QUARTERMASTER",
			"codebreaker" => "KAREN",
			"medic" => "DR. VALE",
			"paladin" => "NICK",
			_ => giver.ToUpperInvariant()
		};
	}
	static string SideOpPortrait(string giver) => giver=="mix"?"mara":giver;
	string SideOpSpeaker(SideOpRun run) => run.giver==chosen?run.giver:run.giver;
	string SideOpVariant(Dictionary<string,object> row) {
		var v = J.Obj(row,"variants");
		return J.Has(v,chosen) ? J.S(v,chosen,"") : J.S(row,"text","");
	}
	static string SideOpSiteTitle(string site) {
		return site switch {
			"lookout" => "Breakline Lookout",
			"capital" => "Capital Refuge",
			_ => "Arlington Haven"
		};
	}
	// Requests are listed in their giver's menu right after its first option,
	// ahead of the normal stock.
	void SideOpOffers(List<(string,Action)> options,string service) {
		// On an empty menu requests go in at index 0, otherwise right after the first option.
		// Incrementing the index keeps them in catalogue order.
		int insert=Mathf.Min(1,options.Count);
		foreach(var m in SideOpMissions()) {
			if(SideOpOfferedBy(m)!=service||!SideOpEligible(m))continue;
			string id=J.S(m,"id","");
			options.Insert(insert++,((SideOpDone(id)?"REPLAY / ":"FIELD REQUEST / ")+J.S(m,"title","").ToUpperInvariant(),()=>SideOpBrief(id)));
		}
	}
	bool SideOpHasNew(string service) {
		// Eligibility hides a mission until its own chapter; once it is done it
		// becomes a replay and no longer counts as new.
		foreach(var m in SideOpMissions())
			if(SideOpOfferedBy(m)==service&&SideOpEligible(m)&&!SideOpDone(J.S(m,"id","")))return true;
		return false;
	}
	// The hub services wear a NEW REQUEST badge while one of their missions
	// waits unfinished, so the shop is not the only place they show.
	static string SideOpServiceOf(string key) {
		switch(key) {
		case "hub_weapons":return "eli";
		case "hub_supplies":return "mara";
		case "hub_style":return "mix";
		case "hub_healer":return "medic";
		case "hub_relay":return "sam";
		case "hub_storage":return "quartermaster";
		case "hub_intel":return "intel";
		// "hub_hero_" is 9 characters, so "hub_hero_mara" gives "mara".
		default:return key.StartsWith("hub_hero_")?key.Substring(9):"";
		}
	}
	string SideOpServiceTitle(string key,string title) {
		string service=SideOpServiceOf(key);
		return service.Length>0&&SideOpHasNew(service)?title+" / NEW REQUEST":title;
	}
	// The Quartermaster keeps the vault; once he has something to ask, the vault
	// entry joins a menu with his requests.
	bool SideOpStorageMenu() {
		if(!SideOpOffersAny("quartermaster"))return false;
		var options=new List<(string,Action)>{
			("OPEN THE VAULT",()=>{ShowInventory();Toast(HavenTitle+" vault • your personal stored equipment");})
		};
		SideOpOffers(options,"quartermaster");
		options.Add(("BACK",Resume));
		menus.ShowPanel("QUARTERMASTER / LOOKOUT VAULT","Your stored equipment is safe here. The Quartermaster has a job, if you want it.",options,"quartermaster",0,200f);
		return true;
	}
	bool SideOpOffersAny(string service) {
		foreach(var m in SideOpMissions())
			if(SideOpOfferedBy(m)==service&&SideOpEligible(m))return true;
		return false;
	}
	void SideOpArrivalNotice() {
		if(!SideOpsAllowed)return;
		if(automated)return;
		foreach(var m in SideOpMissions()) {
			string id=J.S(m,"id","");
			// At most one notice per arrival: the first unseen eligible request. Marking it
			// noticed keeps it from being toasted again.
			if(!SideOpEligible(m)||SideOpDone(id)||J.Arr(J.Obj(Prefs.gateway,"side_ops"),"noticed").Contains(id))continue;
			((List<object>)SideOpLedger()["noticed"]).Add(id);
			string giver=SideOpOfferedBy(m)=="intel"?"The intel board":SideOpGiverName(J.S(m,"giver",""));
			Toast("FIELD REQUEST • "+giver+" has a job for you: "+J.S(m,"title",""));
			SaveLoadout(false);
			return;
		}
	}
	void SideOpJournal() {
		var lines=new List<string>();
		int story=SideOpStoryStage;
		foreach(var m in SideOpMissions()) {
			string mechanic=J.S(m,"mechanic","");
			// The journal ignores the current site and the other offer conditions. It lists every
			// ready mission the story has reached.
			if(!SideOpMechanicReady(mechanic) || story <J.I(m,"from",99))continue;
			var sites=J.Strings(J.Get(m,"sites"));
			string site=sites.Count>0?SideOpSiteTitle(sites[0]):"";
			string giver=J.S(m,"giver","")==chosen?"Intel board":SideOpGiverName(J.S(m,"giver",""));
			lines.Add((SideOpDone(J.S(m,"id",""))?"DONE / ":"OPEN / ")+J.S(m,"title","")+" • "+giver+", "+site);
		}
		string body=lines.Count>0?string.Join("\n",lines)+"\n\nMore requests open as the campaign continues.":"No field requests yet. People will ask for help as the campaign continues.";
		menus.ShowPanel("FIELD REQUESTS / SIDE MISSIONS",body,new List<(string,Action)>{("BACK",BriefingMenu)},"eli",0,200f);
	}
	void SideOpBrief(string id) {
		var m=SideOpMission(id);
		// Eligibility is checked again here, since the menu entry may be stale.
		if(!SideOpEligible(m)){Resume();return;}
		SideOpBriefPanel(m,J.S(m,"giver","")==chosen&&J.Has(m,"variant_self"),SideOpDone(id));
	}
	// The offer panel takes its giver explicitly: a request the hero offers
	// himself comes from the intel board with the "lyra" portrait.
	void SideOpBriefPanel(Dictionary<string,object> m,bool self,bool done) {
		string id=J.S(m,"id","");
		var offer=self?J.Obj(m,"variant_self"):m;
		string body=J.S(offer,"offer","")+"\n\n"+string.Join("\n\n",J.Strings(J.Get(offer,"brief")))+"\n\n"+SideOpRewardText(m,done);
		menus.ShowPanel((self?"INTEL BOARD / ":SideOpGiverName(J.S(m,"giver",""))+" / ")+J.S(m,"title","").ToUpperInvariant(),body,new List<(string,Action)>{(done?"REPLAY / DEPLOY":"ACCEPT / DEPLOY",()=>StartSideOp(id)),("NOT NOW",Resume)},self?"lyra":SideOpPortrait(J.S(m,"giver","")),0,360f);
	}
	Dictionary<string,object> SideOpLook(string id) {
		// The unlockable catalogue identifies itself by source; never create one for a missing item.
		foreach(var look in StyleCatalog.Entries(chosen))
			if(J.S(look,"source","")=="side:"+id) return look;
		return null;
	}
	string SideOpRewardText(Dictionary<string,object> m,bool done) {
		if(done)return "REPLAY / Experience, gold and a class item. The story rewards are already yours this campaign.";
		var look=SideOpLook(J.S(m,"id",""));
		return "REWARD / Experience, gold, a class item"+(look!=null?", the "+J.S(look,"name","")+" look":"")+" and an archive record.";
	}
	public bool StartSideOp(string id) {
		var m=SideOpMission(id);
		if(!SideOpEligible(m)){Toast("That field request isn't available right now.");Resume();return false;}
		FinishLookoutPractice(false);StopRumble();CloseInventory();
		string site=HavenSite;
		string hubJson=Json.Write(J.Obj(Prefs.gateway,"hub_return"));
		int campaignStage=SideOpStoryStage;
		int seed=CampaignGen.NewSeed();
		bool replay=SideOpDone(id);
		Vector2 hubPosition=hero.Position;
		// Commit a side op only once the run is genuinely playable. A layout or
		// setup that fails for a later seed must not leave a null sideOp bound to
		// the haven scene: the unwind below returns the player exactly as he was.
		SideOpRun started=null;
		// A story stage of 0 still builds its dungeon from biome stage 1.
		int biomeStage=Mathf.Max(1,campaignStage);
		SaveLoadout(true);
		var kit=hero.Snapshot();
		for(int attempt=0;attempt<4;attempt++) {
			// Retries step the seed by 7919, so the attempts use seed, +7919, +15838 and +23757.
			var layout=DeadnetGen.Make(seed+attempt*7919,biomeStage);
			if(layout==null)continue;
			var run=new SideOpRun {id=id,mission=m,title=J.S(m,"title",""),giver=J.S(m,"giver",""),site=site,mechanic=J.S(m,"mechanic",""),biome=J.S(m,"biome",""),returnStage=campaignStage,replay=replay,hubPosition=hubPosition,hubReturnJson=hubJson,requestedSeed=layout.requestedSeed};
			// Set before the mechanic is made, so the unwind has a run to restore from even if
			// setup fails.
			started=run;
			if(J.S(EndgameData.Named("biomes",run.biome),"id","")==run.biome)layout.biome=run.biome;
			run.layout=layout;run.acceptedSeed=layout.seed;run.rng=new System.Random(layout.seed);
			// A missing mechanic ends the attempts at once. No other seed is tried.
			run.mech=SideOpMechanic.Create(this,run);if(run.mech==null)break;
			// The kit is restored and health and resource refilled on every attempt, so a rejected
			// layout leaves no trace on the hero.
			InHaven=false;BuildSideOpStage(run);hero.Restore(kit);hero.hp=hero.maxHp;hero.resource=100f;
			if(run.mech.Setup()) {
				BeginSideOp(run);
				return true;
			}
			Debug.LogWarning("Side op "+id+" rejected layout "+layout.seed+": mission objects could not be placed on reachable floor");
		}
		// InHaven false means a stage was built and has to be torn down. Otherwise the haven was
		// never left and resuming is enough.
		if(!InHaven && started!=null) RestoreSideOpHub(started,kit,false);
		else Resume();
		Toast("The network wouldn't hold a route. Try the request again.");
		return false;
	}
	void BuildSideOpStage(SideOpRun run) {
		ClearLevel();
		sideOp=run;stage=run.returnStage;
		levelRoot=new GameObject("Level").transform;
		actorsRoot=new GameObject("Actors").transform;actorsRoot.SetParent(levelRoot,false);
		combatRoot=new GameObject("Combat").transform;combatRoot.SetParent(levelRoot,false);
		// A mission names its own roster, so the typed objects a mechanic places
		// and the FALLBACK crowds it fills behind them agree. Older records have
		// none, and use their chapter's roster.
		var roster=J.Has(run.mission,"roster")?J.Strings(J.Get(run.mission,"roster")):J.Strings(J.Get(CampaignGen.Source(run.returnStage),"roster"));
		if(roster.Count==0)roster=new List<string>{"bleed_gamer","bleed_enforcer","bleed_trooper"};
		chapter=new Dictionary<string,object>{["reward_density"]=.8f,["roster"]=new List<object>(roster),["side_op"]=run.id};
		beats=new List<object>();
		var worldObj=new GameObject("World");worldObj.transform.SetParent(levelRoot,false);
		world=worldObj.AddComponent<World>();
		var dungeon = J.Obj(run.mission,"dungeon_look");
		world.BuildDeadnet(run.layout,dungeon);
		var heroObj=new GameObject("Hero");heroObj.transform.SetParent(actorsRoot,false);
		hero=heroObj.AddComponent<Hero>();hero.Position=world.NearestWalkable(Iso.World(run.layout.rooms[0].center),19);
		hero.Setup(this,chosen);
		// Stage looks exist only for stages 0 to 5.
		var look=StageLook.For(Mathf.Clamp(run.returnStage,0,5));
		World.ApplyDungeonLook2642(ref look,dungeon);run.mech.Look(ref look);presentation.look=look;
		Atmosphere.Create(levelRoot,hero.transform,look);
		// The mission's dungeon look dresses the walls and floor.
		world.Dress(4,run.acceptedSeed,look,dungeon);
		world.AddLights(look);
		companion=chosen=="angela"?Companion.Create(this,hero,actorsRoot):null;
		// Snapped again with the hero's real radius once Setup has run. The first placement used a
		// fixed 19.
		hero.Position=world.NearestWalkable(hero.Position,hero.radius);
		// Room 0 counts as visited, so no pack ever spawns in the starting room.
		run.start=run.checkpoint=hero.Position;run.visited.Add(0);
		encounter=0;encounterActive=true;bossDefeated=false;wavesLeft=0;missionPending=missionDone=false;role="";
		objective=run.title;hud.ClearComms();SnapCamera();
	}
	void BeginSideOp(SideOpRun run) {
		companion?.Teleport(hero.Position);
		SnapCamera();EnterPlay();
		// Save the loadout once the hub context is already gone.
		SaveLoadout(true);
		objective=run.mech.Objective();
		Toast(run.story?"CHAPTER 6 • "+run.title.ToUpperInvariant():"FIELD REQUEST • "+run.title.ToUpperInvariant()+(run.replay?" • REPLAY":""));
		Comms(SideOpSpeaker(run),J.S(run.mission,"start",""),0f);
		Comms(chosen,SideOpVariant(J.Obj(run.mission,"reply")),0f);
	}
	void TickSideOp(float dt) {
		var run=sideOp;if(run==null||hero==null||hero.dead)return;
		// Forcing encounterActive every tick also holds back pending story scenes for the whole
		// run.
		encounterActive=true;run.seconds+=dt;run.toastClock=Mathf.Max(0,run.toastClock-dt);
		// Packs, channels and the mechanic only tick while the run is incomplete.
		if(!run.complete){
			SideOpRoomPacks();
			TickSideOpChannel(dt);
			// Packs or a channel may already have ended or failed the run this tick, so check
			// again before ticking the mechanic.
			if(sideOp==run && !run.complete) run.mech.Tick(dt); // mission effects may fail it
		}
		// The run may have been left during this tick. Only the run still bound sets the
		// objective.
		if(sideOp==run)objective=run.complete?(run.story?"Take the portal back to the core approach":"Take the portal back to "+SideOpSiteTitle(run.site)):(run.channel!=null?run.channelLabel:run.mech.Objective());
	}
	// Every newly entered room rolls its own sparse reinforcement pack.
	// Mechanics may veto a specific room by giving it a pack size of zero.
	void SideOpRoomPacks(){
		var run=sideOp;
		var rooms=run.layout.rooms;
		for(int i=1;i<rooms.Count;i++){
			if(run.visited.Contains(i))continue;
			var c=Iso.World(rooms[i].center);
			// Coming within range of a room's centre counts as entering it; no
			// sight check is made.
			if(Vector2.Distance(hero.Position,c)>380f)continue;
			run.visited.Add(i);
			// The default pack grows with the chapter: 4 at stage 0, up to 9 from stage 5 on.
			int pack=run.mech.PackSize(i,4+Mathf.Min(5,run.returnStage));
			if(pack>0)SideOpPack(c,pack,null);
		}
	}
	List<string> SideOpRoster() {
		var r=J.Strings(J.Get(chapter,"roster"));
		return r.Count>0?r:new List<string>{"bleed_gamer","bleed_enforcer"};
	}
	// Mechanics call this to spawn their own bodies at a typed job (breakers
	// at a node, operatives at a target, the isolate). A short minimum distance
	// keeps fresh threat off the arriving player; elites follow the same rule the
	// field and ordinary dungeon packs use.
	internal List<Foe> SideOpPack(Vector2 center,int count,string[] kinds,float minRadius=80f,float maxRadius=230f){
		var run=sideOp;
		var made=new List<Foe>();
		var roster=SideOpRoster();
		// The whole field holds at most 28 foes. If it is already full, capacity is zero or below
		// and nothing spawns.
		int capacity=28-Enemies().Count;
		for(int i=0;i<Mathf.Min(count,capacity);i++){
			string kind=kinds!=null&&kinds.Length>0?kinds[i%kinds.Length]:BleedRecruit(roster[run.rng.Next(roster.Count)],false);
			// A body with no valid spawn point is dropped, so a pack can come out smaller than
			// asked.
			if(!SideOpSpawnPoint(center,minRadius,maxRadius,out var at))continue;
			made.Add(SpawnEnemy(kind,at,false));
		}
		// Elite chance is .18 plus .03 per stage, so stage 2 gives .24. It needs at least three
		// bodies, and only the first three made are promoted.
		if(made.Count>=3 && run.rng.NextDouble()<.18+run.returnStage*.03) {
			var affixes=Foe.RollAffixes(AffixCount());
			for(int i=0;i<3;i++)made[i].MakeElite(1,affixes,"CHAMPION / "+made[i].displayName);
		}
		return made;
	}
	// A mission mechanic reserves room for its own place of interest: ordinary
	// population (never elites; the farthest foes first) yields until the needed
	// count is met, but the caller's own live bodies and anything within battle
	// range of the player are untouchable, so a fight already in progress is
	// never unwound. Returns the free entity slots at the end.
	internal int SideOpMakeRoom(int needed,ICollection<Foe> keep){
		int capacity=28-Enemies().Count;
		if(capacity>=needed || hero==null)return Mathf.Max(0,capacity);
		var culls=new List<Foe>();
		foreach(var f in Enemies()) {
			if(f.elite)continue;
			if(keep!=null && keep.Contains(f))continue;
			if(sideOp.mech.Critical(f))continue;
			// Foes within 900 units of the hero are never culled.
			if(Vector2.Distance(f.Position,hero.Position)<=900f)continue;
			culls.Add(f);
		}
		// Farthest first, by squared distance from the hero.
		culls.Sort((a,b)=>(b.Position-hero.Position).sqrMagnitude.CompareTo((a.Position-hero.Position).sqrMagnitude));
		foreach(var f in culls) {
			if(capacity>=needed)break;
			foes.Remove(f);
			UnityEngine.Object.Destroy(f.gameObject);
			capacity++;
		}
		enemyFrame=-1;
		// This can still be less than needed when too few foes were cullable.
		return capacity;
	}
	// A searched point within range, in clear sight of the pack's centre and not
	// on top of the hero.
	internal bool SideOpSpawnPoint(Vector2 center,float minRadius,float maxRadius,out Vector2 at){
		var run=sideOp;
		if(sideOpSpawnBlockedForTest){at=center;return false;}
		// After 14 misses it reports failure with the centre as the point.
		for(int tries=0;tries<14;tries++){
			var p=center+V.FromAngle((float)run.rng.NextDouble()*Mathf.PI*2)*Mathf.Lerp(minRadius,maxRadius,(float)run.rng.NextDouble());
			at=world.NearestWalkable(p,24);
			// A pack must STAND somewhere: the body has to fit where it spawns.
			if(world.BodyClear(at,24)&&world.ClearSight(center,at)&&(hero==null||Vector2.Distance(at,hero.Position)>=140f))return true;
		}
		at=center;return false;
	}
	// Mechanics never place a reward somewhere the hero cannot stand or walk
	// to: a straight line first, otherwise every step of a found route.
	internal bool SideOpReachable(Vector2 from,Vector2 to){
		float radius=hero.radius;
		if(!world.BodyClear(from,radius)||!world.BodyClear(to,radius))return false;
		if(world.CanTraverse(from,to,radius))return true;
		var route=world.FindRoute(from,to,radius);
		// The route must end within 1 unit of the target, otherwise the target counts as
		// unreachable.
		if(route.Count==0 || (route[route.Count-1]-to).sqrMagnitude>1f)return false;
		var at=from;
		foreach(var next in route){
			if(!world.BodyClear(next,radius)||!world.CanTraverse(at,next,radius))return false;
			at=next;
		}
		return true;
	}
	/// <summary>
	/// A 17x17 cell square centred on the room, from centre-8 to centre+8 on each axis.
	/// </summary>
	static RectInt SideOpRoomRect(DeadnetLayout.Room room)=>new RectInt(room.center.x-8,room.center.y-8,17,17);
	// A searched point inside the room, well clear of every point already
	// placed and reachable from the start.
	internal bool SideOpPlace(int room,out Vector2 at){
		var run=sideOp;
		var source=run.layout.rooms[room];
		var rect=SideOpRoomRect(source);
		var center=Iso.World(source.center);
		float radius=hero.radius;
		for(int i=0;i<40;i++) {
			// The first try is the room centre. Later tries follow a spiral whose angle steps by
			// about 137.5 degrees, with radius sqrt(i)*34, so try 4 sits 68 units out. Adding the
			// room index turns each room's spiral differently.
			var search=i==0?center:center+V.FromAngle(i*2.39996f+room)*Mathf.Sqrt(i)*34f;
			var p=world.NearestWalkable(search,radius);
			if(!rect.Contains(Iso.Cell(p)) || !world.BodyClear(p,radius))continue;
			bool clear=true;
			// Placements keep at least 160 units apart.
			foreach(var v in run.placed)if(Vector2.Distance(v,p)<160f){clear=false;break;}
			// Reachability is measured from the run's start point, not from where the hero is now.
			if(clear && SideOpReachable(run.start,p)){at=p;return true;}
		}
		at=center;return false;
	}
	// Distinct rooms, spread across the floor: the start room is never picked,
	// the caller excludes any others.
	internal bool SideOpSpread(int count,ICollection<int> exclude,List<int> rooms,List<Vector2> points,bool branchesFirst=false){
		var layout=sideOp.layout;
		var pool=new List<int>();
		// Optional conveniences (the surge cell, practice stores, most pockets)
		// reward a look away from the road home; mandatory rules (a breach cell,
		// a changing lock role, the node the clock never waits for) keep the full
		// floor so a small branch can never starve the timing those rules rely on.
		if(branchesFirst){
			for(int i=1;i<layout.rooms.Count;i++)if(!layout.rooms[i].main&&!exclude.Contains(i))pool.Add(i);
		}
		// Main rooms follow the branches in the pool, or the pool is every room in floor order.
		// Room 0 is always left out.
		for(int i=1;i<layout.rooms.Count;i++)if(!branchesFirst||layout.rooms[i].main)if(!exclude.Contains(i))pool.Add(i);
		if(pool.Count<count)return false;
		for(int k=0;k<count;k++) {
			// Evenly spaced through the order, nudged outward until a room passes.
			int first=branchesFirst?k:Mathf.RoundToInt((k+1f)/count*(pool.Count-1));
			bool placed=false;
			for(int step=0;step<pool.Count*2 && !placed;step++) {
				// Steps alternate around the first pick: first, first-1, first+1, first-2 and so
				// on, so the nearest usable room wins and the pick drifts as little as possible.
				int index=first+(step%2==0?step/2:-(step/2+1));
				if(index<0 || index>=pool.Count || rooms.Contains(pool[index]))continue;
				if(SideOpPlace(pool[index],out var at)) {
					rooms.Add(pool[index]);points.Add(at);sideOp.placed.Add(at);placed=true;
				}
			}
			// One count that cannot be placed fails the whole spread.
			if(!placed)return false;
		}
		return true;
	}
}
}
