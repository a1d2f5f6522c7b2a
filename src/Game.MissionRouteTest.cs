/*
 * Runs the campaign-route regression suite as Unity coroutines on the Game partial class.
 * MissionRouteTest drives everything in order: a JSON seed round trip, the ground-credit and
 * pack-size checks, and per-chapter route, theme, interaction and checkpoint-retry checks. It then
 * yields into each departure and side-op fixture in turn. All of these share the game's live state
 * (stage, encounter, Prefs, hero, world, mode), so each one rebuilds or resets that state before
 * it measures anything. Every Check adds to the failure count, which sets the process exit code
 * once the suite has restored the saved bot input.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.InputSystem;
using UnityEngine.Audio;

namespace SeltaVik {
public partial class Game : MonoBehaviour {

/// <summary>
/// Tests ConGroundCredit3034 against conCells3034. A point in a cell not yet recorded pays
/// ConCellSize3034 and records the cell; a point in a recorded cell pays nothing. The assertions
/// expect 720 from six fresh cells on the outbound pass, so each cell pays 120.
/// </summary>
void DensityChecks3034() {
  // Starts from an empty ledger so cells paid by earlier runs cannot zero out the fresh pass.
  conCells3034.Clear();
  Vector2 c = new Vector2(1000f, 1000f);
  float forward = 0f, back = 0f, rock = 0f;
  for (int i = 1; i <= 20; i++)                                                     // centre-to-edge, CIRCLE radius 30..600
    forward += ConGroundCredit3034(c + new Vector2(i * 30f, 0f));
  // The cell count after the outbound pass is the size the save round trip must reproduce.
  int afterForward = conCells3034.Count;
  // Walking back from x+570 to x+0 only touches cells paid on the way out, except possibly the
  // centre cell at offset zero; the check expects 0.
  for (int i = 19; i >= 0; i--)                                                     // the same outbound pass back the way it came
    back += ConGroundCredit3034(c + new Vector2(i * 30f, 0f));
  // i % 3 cycles the offsets 550, 570 and 590, all near the far end of the outbound pass. All 200
  // calls must pay nothing, which also means the cell count does not grow.
  for (int i = 0; i < 200; i++)                                                     // rocking at r=550..600, one side only
    rock += ConGroundCredit3034(c + new Vector2(550f + (i % 3) * 20f, 0f));
  // The cells go through Json.Write, Json.Parse and ConCellsLoad3034. They must come back with the
  // same count, and that count must still equal afterForward.
  List<object> save = ConCellsSave3034();                                           // a round trip saves and reloads before it comes back
  ConCellsLoad3034(J.Arr(Json.Parse(Json.Write(save))));
  bool saved = conCells3034.Count == save.Count && save.Count == afterForward;
  float more = 0f;
  for (int i = 1; i <= 20; i++)                                                     // the round trip: out and back again, cell by cell
    more += ConGroundCredit3034(c + new Vector2(i * 30f, 0f));
  for (int i = 19; i >= 0; i--)
    more += ConGroundCredit3034(c + new Vector2(i * 30f, 0f));
  // x+700 lies beyond the outbound pass's last point at x+600, so it must be a new cell worth
  // exactly one ConCellSize3034.
  float far = ConGroundCredit3034(c + new Vector2(700f, 0f));                       // ground no wandering has paid for: one full credit
  float revisit = 0f;
  // Alternates x+650 and x+700. It expects both to be in cells already paid, so 50 calls add 0.
  for (int i = 0; i < 50; i++)
    revisit += ConGroundCredit3034(c + new Vector2(i % 2 == 0 ? 650f : 700f, 0f));
  conCells3034.Clear();                                                             // the random walk measures the walk and nothing else
  // The fixed seed 3034 makes the 2000-step walk the same on every run.
  System.Random rng = new System.Random(3034); Vector2 p = c;
  float walk = 0f;
  for (int i = 0; i < 2000; i++) {
    p += new Vector2((float)(rng.NextDouble() * 60 - 30), (float)(rng.NextDouble() * 60 - 30));
    // The walk is clamped to a 1200 by 1200 square. The upper bound of 121 checked below is an 11
    // by 11 block of cells.
    p = new Vector2(Mathf.Clamp(p.x, 400f, 1600f), Mathf.Clamp(p.y, 400f, 1600f));  // well inside the hub
    walk += ConGroundCredit3034(p);
  }
  int walkCells = conCells3034.Count;
  // walk == ConCellSize3034 * walkCells proves every cell the walk touched paid exactly once, no
  // matter how often it was revisited.
  Check(forward == 720f && afterForward == 6 && back == 0f && rock == 0f && saved && more == 0f
      && far == ConCellSize3034 && revisit == 0f && walk == ConCellSize3034 * walkCells && walkCells > 0 && walkCells <= 121,
    "C3034 ground credit: fresh " + forward + " over " + afterForward + " cells; back " + back
    + "; rocking " + rock + "; after a hub round trip " + more + "; new ground after it " + far + " then rocking " + revisit + "; random walk " + walk + " over " + walkCells + " cells");
  // Clears the ledger so these test cells do not leak into the later gameplay checks.
  conCells3034.Clear();
  // s runs 1 to 5; the messages print these as chapters 2 to 6.
  for (int s = 1; s < 6; s++) {
    var plan = CampaignForwardRoute017.Compose(s, 1229, 2);
    var srcBeats = J.Arr(CampaignGen.Source(s), "beats");
    bool ordinaryCrowd = true, protectedRosters = true; int grew = 0;
    foreach (object ob in J.Arr(plan, "beats")) {
      // authored_index ties each composed beat back to its authored source beat, whose enemy count
      // is the baseline.
      var b = J.Obj(ob); var src = J.Obj(srcBeats[J.I(b, "authored_index", 0)]);
      int srcCast = J.Arr(src, "enemies").Count, cast = J.Arr(b, "enemies").Count;
      // Boss, miniboss and identity-echo beats must keep their authored cast exactly. Traverse
      // beats must have no enemies at all.
      if (J.B(b, "campaign_boss", false) || J.Has(b, "miniboss") || J.B(b, "identity_echo", false)) protectedRosters &= cast == srcCast;
      else if (J.S(b, "role", "") == "traverse") protectedRosters &= cast == 0;
      else {
        // Only packs of three or more gain one member, so 4 becomes 5 while 2 stays 2. Each grown
        // pack counts toward grew.
        if (srcCast >= 3) { ordinaryCrowd &= cast == srcCast + 1; grew++; } else ordinaryCrowd &= cast == srcCast;
        var wr = J.Arr(b, "wave_rosters"); var sw = J.Arr(src, "wave_rosters");
        ordinaryCrowd &= wr.Count == sw.Count;                                      // the REPLACEMENT waves keep their crowds too
        // Applies the same three-or-more rule to each wave roster, index by index.
        for (int w = 0; w < wr.Count && w < sw.Count; w++) { int wsrc = J.Arr(sw[w]).Count, wreal = J.Arr(wr[w]).Count; ordinaryCrowd &= wreal == (wsrc >= 3 ? wsrc + 1 : wsrc); }
      }
    }
    // grew > 0 requires at least one pack to grow in every chapter, so a plan that changed nothing
    // would fail.
    Check(ordinaryCrowd && protectedRosters && grew > 0, "C3034 chapter " + (s + 1) + " ordinary packs gain one member (" + grew + " packs); bosses, minibosses and walk-throughs keep their actors");
  }
}

/// <summary>
/// Replays a stage-2 departure from cell (5,19) with a fixed seed. It steps the hero with
/// world.Move at no more than 10 units per move, up to 3000 moves, until it is within 80 units of
/// the first objective. The route is recomputed whenever the plan runs out and on every 20th move.
/// It also counts moves that end on the forward connector.
/// </summary>
IEnumerator RouteKitedDepartureRegression() {
  stage = 2; Prefs.seeds["2"] = 177932586; Prefs.districtMission = ""; encounter = 1;
  BuildStage(); mode = GameMode.Pause; menus.Clear(); yield return Frames(2);
  RouteClearActors(); encounter = 1;
  Vector2 shipped = Iso.World(5, 19);                                               // reproduced timeout-kite departure projection
  // NearestWalkable snaps the projected point; the next check asserts the snap stayed in cell
  // (5,19).
  hero.Position = world.NearestWalkable(shipped);
  Check(Iso.Cell(hero.Position) == new Vector2Int(5, 19), "actual kited departure cell remains walkable in failing seed");
  Vector2 target = ObjectivePosition(); var plan = ForwardObjectiveRoute(hero.Position, target);
  Check(plan.Count > 0, "fresh chapter-three guide leaves kited Arrival edge for first forward objective");
  int moves = 0, forwardSteps = 0;
  while (moves++ < 3000 && Vector2.Distance(hero.Position, target) >= 80f) {
    if (plan.Count == 0 || moves % 20 == 0) plan = ForwardObjectiveRoute(hero.Position, target);
    while (plan.Count > 1 && Vector2.Distance(hero.Position, plan[0]) < 10f) plan.RemoveAt(0);
    if (plan.Count == 0) break;
    Vector2 toward = (plan[0] - hero.Position);
    // ClampMagnitude caps each step at 10 units, so world.Move applies collision to small
    // increments.
    hero.Position = world.Move(hero.Position, Vector2.ClampMagnitude(toward, 10f), hero.radius);
    if (world.OnForwardConnector(hero.Position)) forwardSteps++;
  }
  Check(Vector2.Distance(hero.Position, target) < 80f && world.ClearSight(hero.Position, target), "production collision movement reaches first objective from the exact off-centre timeout origin");
  Check(forwardSteps > 0, "kited departure traverses the real forward connector");
  // The encounter only begins when the hero actually arrived; otherwise the next check fails.
  if (Vector2.Distance(hero.Position, target) < 80f) BeginEncounter();
  Check(encounterActive && role.Length > 0 && Enemies().Count > 0, "first forward objective starts normally after guided departure");
  Log("MISSION_ROUTE_KITED_DEPARTURE stage=2 seed=177932586 origin=(5,19) target=" + Iso.Cell(target) + " movement_steps=" + moves + " connector_steps=" + forwardSteps + " encounter_started=" + encounterActive);
}

/// <summary>
/// Samples a 5 by 5 grid of offsets around the Vendor Hall cell on stage 0. It keeps only offsets
/// that stay in that cell and are walkable. From each one it walks at 9 units per step for up to
/// 500 steps, replanning on steps 1, 10, 19 and so on.
/// </summary>
IEnumerator RouteConventionDepartureRegression() {
  stage = 0; Prefs.seeds["0"] = 177932586; Prefs.districtMission = ""; encounter = 2;
  BuildStage(); mode = GameMode.Pause; menus.Clear(); yield return Frames(2);
  RouteClearActors(); encounter = 2;
  int vendorIndex = world.zones.FindIndex(z => z.name == "VENDOR HALL");
  int artistIndex = world.zones.FindIndex(z => z.name == "ARTIST ALLEY");
  int registrationZone = world.zones.FindIndex(z => z.name == "REGISTRATION");
  Check(vendorIndex >= 0 && artistIndex >= 0 && registrationZone >= 0, "the authored Vendor Hall, Artist Alley and Registration zones exist");
  // Stops before any zone lookup that returned -1 could index the zone list.
  if (vendorIndex < 0 || artistIndex < 0 || registrationZone < 0) yield break;
  Vector2Int originCell = Vector2Int.RoundToInt(world.zones[vendorIndex].at);
  Vector2 origin = Iso.World(originCell), target = ObjectivePosition();
  Check(chapterSeed == 177932586 && Iso.Cell(target) == Vector2Int.RoundToInt(world.zones[artistIndex].at), "exact opening timeout seed and Artist objective retained");
  int samples = 0, longStep = 0;
  foreach (float dx in new[] { -24f, -12f, 0f, 12f, 24f })
    foreach (float dy in new[] { -12f, -6f, 0f, 6f, 12f }) {
      Vector2 candidate = origin + new Vector2(dx, dy);                             // reachable off-centre timeout spawns
      if (Iso.Cell(candidate) != originCell || !world.Walkable(candidate)) continue;
      samples++; hero.Position = candidate;
      var plan = new List<Vector2>(); int steps = 0; bool reenteredRegistration = false;
      while (steps++ < 500 && Vector2.Distance(hero.Position, target) >= 80f) {   // production Hero speed 9, refresh 9.
        if (plan.Count == 0 || steps % 9 == 1) plan = ForwardObjectiveRoute(hero.Position, target);
        if (plan.Count == 0) break;
        while (plan.Count > 1 && Vector2.Distance(hero.Position, plan[0]) < 26f) plan.RemoveAt(0);
        hero.Position = world.Move(hero.Position, (plan[0] - hero.Position).normalized * 9f, hero.radius);
        var cell = Iso.Cell(hero.Position);                                         // live proximity to cleared Registration
        var regCell = world.zones[registrationZone].at;
        // Flags the walk if the hero ever comes within 3 cells of the Registration centre on both
        // axes.
        if (Mathf.Abs(cell.x - regCell.x) <= 3 && Mathf.Abs(cell.y - regCell.y) <= 3) reenteredRegistration = true;
      }
      longStep = Mathf.Max(longStep, steps);
      Check(Vector2.Distance(hero.Position, target) < 80f && world.ClearSight(hero.Position, target), "repeated production guidance leaves overlapping Comic-Con rooms from offset " + dx + "," + dy);
      Check(!reenteredRegistration, "opening guide avoids returning through cleared Registration centre from offset " + dx + "," + dy);
      yield return Frames(1);
    }
  // At most 25 offsets exist, and at least 20 must have been usable starts.
  Check(samples >= 20, "opening transition covers centre and reachable off-centre body positions");
  // A single Encounters call must start the Artist encounter by proximity alone, with no direct
  // BeginEncounter.
  Encounters(0.033333335f);
  Check(encounter == 2 && encounterActive && role == "traverse", "Artist encounter starts through normal proximity after physical guided traversal");
  Log("MISSION_ROUTE_CONVENTION_DEPARTURE stage=0 seed=177932586 origin=" + originCell + " target=" + Iso.Cell(target) + " body_samples=" + samples + " longest_movement_steps=" + longStep + " refresh_interval_steps=9 encounter_started=" + encounterActive + " fixture_only=1");
}

/// <summary>
/// Steps: a completion save forced to fail, a reload, and a check that nothing landed. Then a real
/// clear, a reload, and a check that everything landed. Finally a replay.
/// </summary>
IEnumerator SideOpRewardSaveRegression() {                                          // R038, blocker 1: the reward rides the SAME save as the completion, or neither lands
  if (InHaven && HavenSite != "capital") SwitchHaven("capital");
  mode = GameMode.Pause; menus.Clear(); yield return Frames(2);
  string loreKey = J.S(SideOpMission("replacement_ward"), "lore");
  var look = SideOpLook("replacement_ward");
  SaveLoadout(true);
  Check(Prefs.LastSaveSucceeded && !SideOpDone("replacement_ward"), "reward fixture starts from a saved, uncleared hero");
  int goldBefore = hero.gold, bagBefore = hero.backpack.Count;
  // Folds level and xp into one number with level ranked first, as long so the multiply cannot
  // overflow int. This ordering holds while xp stays below 1,000,000.
  long xpBefore = hero.level * 1000000L + hero.xp;
  Check(StartSideOp("replacement_ward"), "reward fixture starts replacement_ward");
  mode = GameMode.Pause; menus.Clear(); yield return Frames(1);
  // The crash flag is set for just this one completion. finally clears it even if SideOpComplete
  // throws.
  Prefs.testCrashBeforeReplace = true;
  try { SideOpComplete(); } finally { Prefs.testCrashBeforeReplace = false; }
  Check(!Prefs.LastSaveSucceeded, "the simulated crash rejected the completion save");
  // Reloading Prefs and restoring the chosen loadout makes the checks read what reached disk, not
  // what is still in memory.
  Prefs.Load(); hero.Restore(J.Obj(Prefs.loadouts, chosen));
  Check(!SideOpDone("replacement_ward") && hero.gold == goldBefore && hero.backpack.Count == bagBefore && !NarrativeCatalog.Has("lore", loreKey), "after a failed first-clear save the disk holds neither the completion nor its rewards");
  // Abandons the active side op so the restart begins from the hub.
  AbandonSideOp(); mode = GameMode.Pause; menus.Clear(); yield return Frames(1);
  Check(StartSideOp("replacement_ward"), "reward fixture restarts replacement_ward");
  mode = GameMode.Pause; menus.Clear(); yield return Frames(1);
  SideOpComplete();
  Check(Prefs.LastSaveSucceeded, "the first-clear save succeeded");
  int goldFirst = hero.gold;
  int bagNow = hero.backpack.Count;
  Prefs.Load(); hero.Restore(J.Obj(Prefs.loadouts, chosen));
  // The newest backpack entry is taken as the reward item; it must be one of the chosen class's
  // loot kinds.
  var bagItem = hero.backpack.Count > 0 ? hero.backpack[hero.backpack.Count - 1] : null;
  Check(SideOpDone("replacement_ward") && hero.gold == goldFirst && goldFirst > goldBefore
    && hero.level * 1000000L + hero.xp > xpBefore && hero.backpack.Count == bagNow && bagNow == bagBefore + 1
    && bagItem != null && System.Array.IndexOf(ItemCatalog.LootKinds(chosen), bagItem.kind) >= 0
    && NarrativeCatalog.Has("lore", loreKey) && look != null && StyleCatalog.Owns(chosen, J.S(look, "id")),
    "a saved first clear holds the completion, XP, gold, a class item, the record and the look together");
  mode = GameMode.Play; EnterSideOpPortal();
  mode = GameMode.Pause; menus.Clear(); yield return Frames(1);
  Check(InHaven && sideOp == null, "the exit portal returns to the hub");
  int doneCount = J.Arr(J.Obj(Prefs.gateway, "side_ops"), "done").Count;
  int loreCount = NarrativeCatalog.List("lore").Count;
  int news = SideOpNewsLines().Count;
  Check(StartSideOp("replacement_ward"), "reward fixture replays replacement_ward");
  mode = GameMode.Pause; menus.Clear(); yield return Frames(1);
  int goldMid = hero.gold;
  SideOpComplete();
  // The replay must pay half the first-clear gold within 1. For example, a first gain of 101 and a
  // replay of 50 gives |100 - 101| = 1, which passes.
  int firstGain = goldFirst - goldBefore, replayGain = hero.gold - goldMid;
  // The clears counter must read 2, the first clear plus the replay. The done list, lore list and
  // news lines must be unchanged.
  Check(J.Arr(J.Obj(Prefs.gateway, "side_ops"), "done").Count == doneCount && NarrativeCatalog.List("lore").Count == loreCount && SideOpNewsLines().Count == news && J.I(J.Obj(J.Obj(Prefs.gateway, "side_ops"), "clears"), "replacement_ward", 0) == 2 && Mathf.Abs(replayGain * 2 - firstGain) <= 1,
    "a replay pays half the gold and changes no one-time record (" + replayGain + " of " + firstGain + ")");
  mode = GameMode.Play; EnterSideOpPortal();
  mode = GameMode.Pause; menus.Clear(); yield return Frames(1);
  Log("MISSION_SIDEOP_REWARD_SAVE failed_save_keeps_neither=1 saved_first_clear_coherent=1 replay_half_no_repeat=1 fixture_only=1");
}

/// <summary>
/// Entry coroutine. Fixtures run strictly in sequence because each one rebuilds stage state the
/// next one overwrites.
/// </summary>
IEnumerator MissionRouteTest() {
  yield return Frames(5);
  Log("TEST: forward campaign routes, varied objective plans and checkpoint compatibility");
  Log("FIXTURE: collision-aware generated routes and production node handlers; not a combat clear or pacing measurement");
  // The real bot input is restored in finally, even if a fixture throws.
  BotInput savedBot = Controls.Bot;
  try {
    automated = true; Controls.Bot = new BotInput();
    Prefs.difficulty = 1; Prefs.touchControls = 0; Prefs.rumble = false; Prefs.endgame = new Dictionary<string, object>();
    // The largest seed sits just below Int32.MaxValue. Each value must survive Json.Write and
    // Json.Parse without any change.
    foreach (int exact in new[] { 177932586, 1072900705, 2147483646 }) {
      Prefs.seeds = new Dictionary<string, object> { ["0"] = exact };
      Check(SeedFor(0) == exact, "large in-memory campaign seed is exact: " + exact);
      var saved = Prefs.seeds; Prefs.seeds = J.Obj(Json.Parse(Json.Write(saved)));
      Check(SeedFor(0) == exact, "large campaign seed remains exact after JSON reload: " + exact);
    }
    Log("MISSION_ROUTE_SEED_ROUNDTRIP exact_int32=1");
    RouteGuard(DensityChecks3034, "C3034 density");
    NewGame("seltavik"); yield return Frames(2);
    CampaignProgression.Record("seltavik")["normal_route_schema017"] = 1;      // fixture
    menus.PendingContinue(); mode = GameMode.Pause; menus.Clear(); yield return Frames(2);
    for (int s = 0; s < 6; s++) {
      // Copies the loop variable so the lambdas below capture this iteration's chapter, not the
      // shared s.
      int current = s;
      RouteGuard(() => RouteDataChecks(current), "chapter " + s + " route data"); stage = s;
      Prefs.seeds[s.ToString()] = 1229; Prefs.districtMission = "";
      BuildStage(); mode = GameMode.Pause; yield return Frames(2);
      RouteGuard(() => RoutePhysicalChecks(current), "chapter " + s + " actual world routes");
      yield return RouteThemeCapture(current);
      // Production interactions are checked only from chapter 1 onward.
      if (s > 0) RouteGuard(RouteInteractionChecks, "chapter " + s + " production interactions");
      // The checkpoint is the first beat with an expansion_id whose mission_step is 4 or more.
      // Index 7 is the fallback.
      int checkpoint = beats.FindIndex(row => J.Has(J.Obj(row), "expansion_id") && J.I(J.Obj(row), "mission_step", 0) >= 4);
      if (checkpoint < 0) checkpoint = 7;
      // Saves before the restart so the retry has to rebuild from the saved encounter index.
      encounter = checkpoint; Prefs.encounter = checkpoint; Prefs.Save(false);
      string identity = J.S(Beat, "expansion_id", J.S(Beat, "name")); int seed = chapterSeed;
      // True only for chapters after 0 when the pack key was newly added. The key is removed after
      // the check, so later chapters start with an empty kill ledger.
      bool packKey2976 = s > 0 && Prefs.claimed.Add(PackKey2976(checkpoint));        // C2976: a dead run's kill ledger, then the retry
      RouteClearActors(); RestartEncounter(); mode = GameMode.Pause; menus.Clear(); yield return Frames(2);
      Check(encounter == checkpoint && chapterSeed == seed, "actual checkpoint retry retains index and seed chapter " + s);
      Check(J.S(Beat, "expansion_id", J.S(Beat, "name")) == identity, "actual retry retains story identity");
      Check(!NeedsEntry(Beat) && world.Reachable(hero.Position, ObjectivePosition()), "checkpoint spawns on the forward route without old entry trip");
      if (packKey2976) {
        BeginEncounter(); enemyFrame = -1;
        Check(encounterActive && Enemies().Count == 0, "C2976 a death/checkpoint retry does not respawn the pack this run defeated, chapter " + s);
        RouteClearActors(); Prefs.claimed.Remove(PackKey2976(checkpoint));
      }
      Log("MISSION_ROUTE_RETRY stage=" + s + " encounter=" + checkpoint + " seed=" + seed + " identity=" + identity);
    }
    yield return RouteKitedDepartureRegression();
    yield return RouteConventionDepartureRegression();
    yield return RunSideOpProvenanceFixture();
    yield return _SideOpRecordedCombatPrimaryProvenanceProof();
    yield return RunSideOpEchoesFixture();
    yield return SideOpRewardSaveRegression();
    yield return SideOpAllNineEarned();
  } finally { Controls.Bot = savedBot; }
  // Any failed Check gives exit code 1, so an automated runner sees the result.
  Log(failures == 0 ? "MISSION_ROUTE_TEST_PASS" : "MISSION_ROUTE_TEST_FAIL " + failures);
  log?.Close(); Application.Quit(failures != 0 ? 1 : 0);
}

/// <summary>
/// Checks a rendered mobile annotation rectangle. It must lie fully inside Screen.safeArea, miss
/// the hero sprite's bounds and miss every blocked HUD or control rectangle.
/// </summary>
void MobileAnnotationBounds(RectTransform rect, string context) {
  Rect bounds = Hud.RenderedBounds(rect), safe = Screen.safeArea;
  Check(bounds.xMin >= safe.xMin && bounds.xMax <= safe.xMax && bounds.yMin >= safe.yMin && bounds.yMax <= safe.yMax,
    context + " annotation stays inside actual safe area " + rect.name);
  Check(!bounds.Overlaps(labels.MobileHeroBounds), context + " annotation leaves actual player sprite clear " + rect.name);
  foreach (Rect blocked in labels.MobileBlockedBounds)
    Check(!bounds.Overlaps(blocked), context + " annotation leaves actual HUD/control clear " + rect.name);
}
}

}
