/*
 * Drives the endgame preview hub and checks it from coroutines. PreviewHubChecks walks each
 * prepared preview hero through the Arlington and capital hubs, the lookout and the lobby. Along
 * the way it runs a vendor buy-and-sell round trip, the healer, the map, the guide and the
 * Deadnet, Slam and contract gates, and asserts that story checkpoints and the main profile's hash
 * never change. The runtime members enter, switch and leave preview hubs, build the transit and
 * operations menus, and route hub service keys. They share state through the Prefs.gateway keys
 * hub_active, hub_site, hub_return and hub_activity_return. CaptureEndgameHubReturn writes
 * hub_activity_return, and TryReturnEndgameHub later reads it back, rebuilds that hub and removes
 * the key. A skill-tree unlearn check and a fixture that parks a hero in a hub at a chosen story
 * stage sit alongside.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.InputSystem;

namespace SeltaVik
{
    public partial class Game : MonoBehaviour
    {
        /// <summary>
        /// Buys the first stock item from the weapons vendor, verifying the exact gold, backpack
        /// and stock changes in memory and in the saved profile file. The finally block then sells
        /// the item back, returns any displaced gear to its old slot and checks that the gear
        /// signature matches the one taken at the start. In a C# iterator every yield break inside
        /// the try still runs the finally block, so cleanup, the save and Resume happen even when
        /// an early check fails.
        /// </summary>
        System.Collections.IEnumerator PreviewHubVendorTransaction(string context)
        {
            // The transaction rewrites the save file, so nothing runs unless the preview is active
            // and Prefs points at the preview profile path.
            bool isolated = EndgamePreview.Active && Prefs.FilePath == EndgamePreview.ProfilePath;
            Check(isolated, context + " vendor transaction uses only the isolated preview profile");
            if (!isolated) yield break;
            // Taken before anything changes; both cleanup checks compare the in-memory and the
            // persisted gear against this value.
            string originalGear = HubVendorGearSignature(hero.Snapshot());
            // Each entry is a uid plus the backpack cell it held before being transferred, so the
            // finally block can move it back to the same spot.
            var moved = new List<(string uid, Vector2Int position)>();
            // Stays null until a purchase candidate is accepted; the finally block uses null to
            // skip the sale and the sold-gold save check.
            Item bought = null;
            try
            {
                UseService(pickups.Find(p => p.key == "hub_weapons"));
                yield return Frames(2);
                var stock = VendorStock();
                Check(stock.Count > 0, context + " has actual vendor stock");
                if (stock.Count == 0) yield break;
                bought = stock[0];
                // If the hero already owns an item with this uid, the later uid checks could not
                // tell old gear from the purchase, so bought is cleared and the finally block will
                // not sell anything.
                bool uniqueStockUid = hero.ItemById(bought.uid) == null;
                Check(uniqueStockUid, context + " vendor stock UID is not already owned");
                if (!uniqueStockUid) { bought = null; yield break; }
                Log("VENDOR_TRANSACTION " + context + " uid=" + bought.uid + " size=" + bought.w + "x" + bought.h +
                    " backpack=" + hero.backpack.Count + " rows=" + hero.BackpackCapacityRows +
                    " space=" + ItemCatalog.FindSpace(hero.backpack, bought, hero.BackpackCapacityRows) +
                    " gold=" + hero.gold + " price=" + Price(bought));
                // Iterates over a copy because QuickTransfer changes hero.backpack. Items are
                // moved one at a time until FindSpace reports a cell with x >= 0. Only transfers
                // that return true are recorded for restoring.
                foreach (var owned in new List<Item>(hero.backpack))
                {
                    if (ItemCatalog.FindSpace(hero.backpack, bought, hero.BackpackCapacityRows).x >= 0) break;
                    Vector2Int old = owned.at;
                    if (hero.QuickTransfer(owned.uid)) moved.Add((owned.uid, old));
                }
                bool room = ItemCatalog.FindSpace(hero.backpack, bought, hero.BackpackCapacityRows).x >= 0;
                Check(room, context + " makes purchase space without deleting old gear");
                if (!room) yield break;
                // Tops up gold so the price can always be paid. For example, with price 250 and
                // gold 120, gold becomes 350; with gold 900 it stays 900.
                hero.gold = Mathf.Max(hero.gold, Price(bought) + 100);
                // These post-top-up values are the baseline for the exact deltas checked after the
                // click.
                int goldBefore = hero.gold, backpackBefore = hero.backpack.Count;
                // This must match the key the save uses for vendor stock: the class plus the stage
                // stored in hub_return, falling back to the current stage. For example,
                // "seltavik:3".
                string stockKey = chosen + ":" + J.I(J.Obj(Prefs.gateway, "hub_return"), "stage", stage);
                // The purchase is made through the real vendor menu choice, matched by the item
                // name followed by " / ".
                ClickHubChoice(bought.name + " / ", false);
                yield return Frames(2);
                // Four conditions must all hold: gold fell by exactly the price, the backpack grew
                // by one, the bought uid is present and the stock no longer lists it.
                Check(hero.gold == goldBefore - Price(bought) &&
                    hero.backpack.Count == backpackBefore + 1 &&
                    hero.backpack.Exists(item => item.uid == bought.uid) &&
                    !VendorStock().Exists(item => item.uid == bought.uid),
                    context + " buys real persisted vendor gear");
                // Rereads the profile from disk so the check covers what was actually written. The
                // class entry under loadout must show the reduced gold and contain the uid, and
                // the vendors list under stockKey must no longer contain it.
                var purchaseRoot = J.Obj(Json.Parse(File.ReadAllText(Prefs.FilePath)));
                var purchaseClass = J.Obj(J.Obj(purchaseRoot, "loadout"), chosen);
                Check(Prefs.LastSaveSucceeded && J.I(purchaseClass, "gold", 0) == goldBefore - Price(bought) &&
                    J.Arr(purchaseClass, "backpack").Exists(item => J.S(J.Obj(item), "uid", "") == bought.uid) &&
                    !J.Arr(J.Obj(J.Obj(purchaseRoot, "gateway"), "vendors"), stockKey).Exists(item => J.S(J.Obj(item), "uid", "") == bought.uid),
                    context + " purchase UID, gold and stock are written to the isolated profile");
            }
            finally
            {
                // Holds the expected gold after the sale. It stays null when no sale happens,
                // which also skips the persisted sale check further down.
                int? soldGold = null;
                if (bought != null && hero.backpack.Exists(item => item.uid == bought.uid))
                {
                    int goldAfterPurchase = hero.gold, count = hero.backpack.Count;
                    // Expected sale income is a quarter of the price with integer division, but at
                    // least 5. For example, price 100 gives 25, while price 12 gives 3, which is
                    // raised to 5.
                    soldGold = goldAfterPurchase + Mathf.Max(5, Price(bought) / 4);
                    // Reopens the weapons vendor so the SELL choice for this item exists before it
                    // is clicked.
                    VendorMenu("weapons");
                    ClickHubChoice("SELL " + bought.name + " / ", true);
                    Check(hero.gold == soldGold.Value && hero.backpack.Count == count - 1 && hero.ItemById(bought.uid) == null,
                        context + " actual vendor sells only the new purchase UID");
                }
                // Restores displaced gear in the order it was moved; each MoveItem must succeed at
                // the recorded position.
                foreach (var relocation in moved)
                    Check(hero.MoveItem(relocation.uid, "backpack", relocation.position),
                        context + " restores old gear position " + relocation.uid);
                // Saves before the file is reread, so the checks below see the state after
                // cleanup.
                SaveLoadout(true);
                // After the sale and the restores, the gear must equal the snapshot taken before
                // the transaction.
                Check(HubVendorGearSignature(hero.Snapshot()) == originalGear,
                    context + " vendor transaction preserves all prior gear UIDs, stats and positions");
                // The persisted gear signature must also match, and when a sale happened the file
                // must hold the sold gold and lack the bought uid.
                var cleanupRoot = J.Obj(Json.Parse(File.ReadAllText(Prefs.FilePath)));
                var cleanupClass = J.Obj(J.Obj(cleanupRoot, "loadout"), chosen);
                if (soldGold.HasValue)
                    Check(Prefs.LastSaveSucceeded && J.I(cleanupClass, "gold", 0) == soldGold.Value &&
                        !J.Arr(cleanupClass, "backpack").Exists(item => J.S(J.Obj(item), "uid", "") == bought.uid),
                        context + " transaction cleanup sale persists its gold and UID removal");
                Check(Prefs.LastSaveSucceeded && HubVendorGearSignature(cleanupClass) == originalGear,
                    context + " preserved prior gear is written to the isolated profile");
                Log("VENDOR_TRANSACTION_CLEANUP " + context + " uid=" + (bought == null ? "none" : bought.uid) +
                    " restored=" + moved.Count + " backpack=" + hero.backpack.Count + " gold=" + hero.gold);
                // Resume is the last step on every exit path, after the cleanup log.
                Resume();
            }
        }

        /// <summary>
        /// For each preview hero it starts the prepared preview with touch controls and
        /// click-to-move on, then visits Arlington and then the capital. At each site it checks the
        /// playable hub, HUD, gateway keys, reachable services, click movement, map markers, menus,
        /// the vendor round trip, the healer, the information service, the guide and the three
        /// activity gates. It ends each hero in the lookout and then the lobby. normalPath and
        /// normalHash identify the main profile, whose hash must stay equal throughout.
        /// </summary>
        System.Collections.IEnumerator PreviewHubChecks(string normalPath, string normalHash)
        {
            // Fixes a 1600x1000 windowed resolution before any screenshot is taken.
            Screen.SetResolution(1600, 1000, false);
            yield return Frames(3);
            foreach (string kind in EndgamePreview.Heroes)
            {
                Check(StartEndgamePreview(kind), "Hub preview starts prepared hero " + kind);
                Prefs.touchControls = 1;
                Prefs.clickToMove = true;
                // The checkpoint and trace length are captured once per hero, and every site, plus
                // the final lobby exit, must leave both unchanged.
                string checkpoint = HubStoryCheckpoint();
                int trace = storyTrace.Count;
                foreach (string site in new[] { "arlington", "capital" })
                {
                    string context = kind + " / " + site;
                    // The site order matters: the first pass starts outside a hub and uses the
                    // lobby button, while the second is already in Arlington and goes through the
                    // transit menu to the capital.
                    if (!InHaven) ClickPreviewButton("VISIT ARLINGTON HAVEN");
                    else { HavenTransit(); yield return Frames(2); ClickHubChoice("VISIT CAPITAL REFUGE", false); }
                    yield return Frames(4);
                    Check(InHaven && HavenSite == site && !PreviewLobby && mode == GameMode.Play,
                        context + " opens the real playable hub");
                    // Both cities must still have exactly 9 zones and the haven map title.
                    Check(world.zones.Count == 9 && MapData.Title(this) == HavenTitle,
                        context + " retains existing city districts and map title");
                    Check(hudCanvas.gameObject.activeInHierarchy && labelCanvas.gameObject.activeInHierarchy,
                        context + " restores gameplay HUD and labels");
                    hud.Refresh();
                    // Preview entry must set hub_active and a hub_return carrying the preview
                    // flag, without writing capital_found.
                    Check(J.B(Prefs.gateway, "hub_active", false) &&
                        J.B(J.Obj(Prefs.gateway, "hub_return"), "preview", false) &&
                        !J.Has(Prefs.gateway, "capital_found"),
                        context + " records hub context without story discovery");
                    foreach (var service in pickups)
                        if (service != null && service.kind == "service") {
                            Check(world.Reachable(hero.Position, service.Position) && service.HasServiceVisual,
                                context + " reachable rendered service " + service.key);
                        }
                    Check(pickups.Exists(p => p.key == "hub_deadnet") && pickups.Exists(p => p.key == "hub_slam"),
                        context + " has both actual city activity gates");
                    // Click target is the walkable point nearest to 180 units right of the start.
                    // After 120 world ticks the hero must be more than 30 units from where it
                    // started.
                    Vector2 click = hero.Position, target = world.NearestWalkable(click + Vector2.right * 180f);
                    hero.DebugClickMove(target);
                    for (int i = 0; i < 120; i++) TickWorld(BotStep, true);
                    Check(Vector2.Distance(hero.Position, click) > 30f, context + " supports real click movement");
                    hero.ClearQueue();
                    ShowMap();
                    yield return Frames(3);
                    MapScreen map = MapScreen.Active;
                    // Service markers must equal the number of service pickups, and at least two
                    // vendor markers must appear.
                    Check(map != null && map.ServiceMarkerCount == pickups.FindAll(p => p != null && p.kind == "service").Count &&
                        map.VendorMarkerCount >= 2, context + " maps all real services and vendors");
                    yield return Shot("preview_hub_" + kind + "_" + site + "_map", true, false);
                    Resume();
                    yield return Frames(2);
                    Check(InHaven && !PreviewLobby && mode == GameMode.Play, context + " map closes back to city play");
                    ShowSkills();
                    yield return Frames(2);
                    Resume();
                    ShowInventory();
                    yield return Frames(2);
                    Resume();
                    Check(mode == GameMode.Play && InHaven, context + " skills and inventory return to city play");
                    // Unity runs a yielded IEnumerator as a nested coroutine, so the whole vendor
                    // transaction, including its cleanup, finishes before the next line.
                    yield return PreviewHubVendorTransaction(context);
                    // Hp is set to 10 and potions to 0 so the clinic's refill can be told apart
                    // from the starting state.
                    hero.hp = 10f; hero.potions = 0;
                    UseService(pickups.Find(p => p.key == "hub_healer"));
                    ClickHubChoice("REST AND REFILL", false);
                    Check(hero.hp == hero.maxHp && hero.potions == hero.maxPotions && mode == GameMode.Play,
                        context + " clinic restores and resumes city play");
                    // The capital offers hub_relay and Arlington hub_briefing.
                    // UsePreviewHubService sends relay to the transit menu and briefing to the
                    // operations menu.
                    string infoKey = site == "capital" ? "hub_relay" : "hub_briefing";
                    Pickup information = pickups.Find(p => p != null && p.key == infoKey);
                    Check(information != null, context + " has its actual information service");
                    if (information != null) UseService(information);
                    yield return Frames(2);
                    PreviewHubNoSpoilers(context + " hub information");
                    Resume();
                    ShowHubGuide();
                    yield return Frames(2);
                    // The guide must mention the test hero and must not show the chapter 5 title.
                    Check(HubGuideScreen.Active != null && HubGuideScreen.Active.Copy.Contains("test hero") &&
                        !HubGuideScreen.Active.Copy.Contains(ChapterTitle(5)),
                        context + " offers a neutral service guide");
                    HubGuideScreen.Active?.Close();
                    yield return Frames(2);
                    // The hero stands on the Deadnet gate, and hub_return is serialized so its
                    // exact text can be compared after coming back.
                    Vector2 departure = pickups.Find(p => p.key == "hub_deadnet").Position;
                    hero.Position = departure;
                    string hubReturn = Json.Write(J.Obj(Prefs.gateway, "hub_return"));
                    UseService(pickups.Find(p => p.key == "hub_deadnet"));
                    yield return Frames(2);
                    // PreviewCanDeploy is true only when the hero is not already inside Deadnet or
                    // Slam.
                    Check(EndgamePreviewMenu.Active != null && PreviewCanDeploy, context + " gate reaches tier selection");
                    ClickPreviewButton("DEPLOY");
                    yield return Frames(3);
                    // While in Deadnet the hub is not active.
                    Check(InDeadnet && !InHaven && !J.B(Prefs.gateway, "hub_active", false),
                        context + " gate deploys Deadnet");
                    LeaveDeadnet();
                    yield return Frames(3);
                    // The return must land within 1 unit of the departure point, and hub_return
                    // must match its earlier text exactly.
                    Check(InHaven && HavenSite == site && mode == GameMode.Play &&
                        Vector2.Distance(hero.Position, departure) < 1f &&
                        Json.Write(J.Obj(Prefs.gateway, "hub_return")) == hubReturn,
                        context + " Deadnet returns to source hub and position");
                    UseService(pickups.Find(p => p.key == "hub_slam"));
                    ClickHubChoice("ENTER SERVER SLAM", false);
                    yield return Frames(3);
                    Check(InSlam && !InHaven, context + " gate deploys Server Slam");
                    LeaveSlam();
                    yield return Frames(3);
                    Check(InHaven && HavenSite == site && mode == GameMode.Play &&
                        Vector2.Distance(hero.Position, departure) < 1f,
                        context + " Slam returns to source hub and position");
                    ShowContracts();
                    ClickHubChoice(ContractName("tech") + " / RANK", false);
                    yield return Frames(3);
                    Check(InDeadnet && deadnet.contract == "tech", context + " hub deploys Recovery Contract");
                    // Leaving the contract through the preview return must bring the hero back to
                    // the source hub, not to the lobby.
                    ReturnEndgamePreview();
                    yield return Frames(3);
                    Check(InHaven && HavenSite == site && mode == GameMode.Play,
                        context + " preview pause return restores contract source hub");
                    Check(HubStoryCheckpoint() == checkpoint && storyTrace.Count == trace,
                        context + " travel and all activities leave story checkpoints untouched");
                    // The session must be on a different profile path, and the main profile file's
                    // hash must be unchanged.
                    Check(Prefs.FilePath != normalPath && PreviewHash(normalPath) == normalHash,
                        context + " uses isolated preview save");
                }
                // The site loop ends in the capital, where the lookout gate is used. The lookout
                // must have no pickups whose key starts with hub_hero_.
                UseService(pickups.Find(p => p.key == "hub_lookout"));
                yield return Frames(3);
                Check(HavenSite == "lookout" && !pickups.Exists(p => p.key.StartsWith("hub_hero_")),
                    kind + " lookout retains services without story NPCs");
                UseService(pickups.Find(p => p.key == "hub_intel")); yield return Frames(2);
                PreviewHubNoSpoilers(kind + " lookout intel"); Resume();
                UseService(pickups.Find(p => p.key == "hub_lounge")); yield return Frames(2);
                PreviewHubNoSpoilers(kind + " lookout rest"); Resume();
                // An explicit exit must clear hub_active and hub_return, pause in the lobby and
                // hide both canvases.
                LeaveHaven();
                yield return Frames(3);
                Check(PreviewLobby && !InHaven && !J.B(Prefs.gateway, "hub_active", false)
                    && !J.Has(Prefs.gateway, "hub_return") && mode == GameMode.Pause,
                    kind + " explicit hub exit returns to neutral lobby without campaign map");
                Check(!hudCanvas.gameObject.activeSelf && !labelCanvas.gameObject.activeSelf,
                    kind + " neutral lobby hides HUD after hub exit");
                Check(HubStoryCheckpoint() == checkpoint && storyTrace.Count == trace && PreviewHash(normalPath) == normalHash,
                    kind + " complete hub loop preserves main profile and story state");
            }
        }

        /// <summary>
        /// Runs in the campaign, not the preview. It builds a completed seltavik save at stage 3
        /// and level 30, plants a campaign hub_return for stage 3 and encounter 4, and enters
        /// Arlington. For each city it runs Deadnet and Slam, checking that each returns directly
        /// to the same city, stage and position. It also checks that hub_return and the checkpoints
        /// stay the same and that the city survives a save and reload.
        /// </summary>
        System.Collections.IEnumerator NormalHubActivityReturnChecks()
        {
            Check(!EndgamePreview.Active, "Normal hub return fixture uses campaign context");
            Prefs.campaignComplete = Prefs.fullCampaignCompleted = true;
            chosen = "seltavik";
            stage = 3;
            BuildStage();
            hero.level = hero.tree.level = 30;
            hero.RecalculateEquipment();
            // Position is stored as a list of two floats, the same shape CaptureEndgameHubReturn
            // writes for activity returns.
            Prefs.gateway["hub_return"] = new Dictionary<string, object> { ["stage"] = 3, ["encounter"] = 4, ["boss_defeated"] = false,
                ["position"] = new List<object> { hero.Position.x, hero.Position.y } };
            EnterHaven(true, "arlington");
            foreach (string site in new[] { "arlington", "capital" })
            {
                // Only switches when needed; the first pass is already in Arlington from
                // EnterHaven.
                if (HavenSite != site) SwitchHaven(site);
                string checkpoint = HubStoryCheckpoint(), returning = Json.Write(J.Obj(Prefs.gateway, "hub_return"));
                Vector2 departure = pickups.Find(p => p.key == "hub_deadnet").Position;
                hero.Position = departure;
                UseService(pickups.Find(p => p.key == "hub_deadnet"));
                // In the campaign the gate takes two choices, ENTER THE DEADNET and then the
                // STANDARD entry, while the preview uses a single DEPLOY button.
                ClickHubChoice("ENTER THE DEADNET", false); yield return Frames(2);
                ClickHubChoice("ENTER / STANDARD", false); yield return Frames(3);
                Check(InDeadnet && !InHaven, site + " normal city gate deploys Deadnet");
                LeaveDeadnet(); yield return Frames(3);
                Check(InHaven && HavenSite == site && mode == GameMode.Play &&
                    stage == 3 && Vector2.Distance(hero.Position, departure) < 1f,
                    site + " normal Deadnet returns directly to source city");
                UseService(pickups.Find(p => p.key == "hub_slam"));
                ClickHubChoice("ENTER SERVER SLAM", false); yield return Frames(3);
                Check(InSlam && !InHaven, site + " normal city gate deploys Slam");
                LeaveSlam(); yield return Frames(3);
                Check(InHaven && HavenSite == site && mode == GameMode.Play &&
                    stage == 3 && Vector2.Distance(hero.Position, departure) < 1f,
                    site + " normal Slam returns directly to source city");
                Check(J.B(Prefs.gateway, "hub_active", false) &&
                    Json.Write(J.Obj(Prefs.gateway, "hub_return")) == returning &&
                    HubStoryCheckpoint() == checkpoint,
                    site + " normal city activities preserve original campaign return and checkpoints");
                // Saves and then reloads Prefs from disk, so the checks below read the persisted
                // gateway values.
                SaveLoadout(true); Prefs.Load();
                Check(J.B(Prefs.gateway, "hub_active", false) && J.S(Prefs.gateway, "hub_site", "") == site &&
                    Json.Write(J.Obj(Prefs.gateway, "hub_return")) == returning,
                    site + " normal returned city survives save reload");
            }
        }

        /// <summary>
        /// True only while the preview is active, a hero exists and the hero is in neither Deadnet
        /// nor Slam.
        /// </summary>
        public bool PreviewCanDeploy =>
            EndgamePreview.Active && hero != null && !InDeadnet && !InSlam;

        /// <summary>
        /// Returns false without any change for sites other than arlington, capital and lookout, or
        /// when deployment is not allowed. Otherwise it switches if already in a hub or enters from
        /// outside, and reports whether the hero ended up in the requested site.
        /// </summary>
        public bool VisitPreviewHub(string site)
        {
            if (!PreviewCanDeploy || !ValidHavenSite(site)) return false;
            if (InHaven) SwitchHaven(site);
            else EnterPreviewHaven(site);
            return InHaven && HavenSite == site;
        }

        static bool ValidHavenSite(string site) =>
            site == "arlington" || site == "capital" || site == "lookout";

        /// <summary>
        /// Enters a hub from the lobby. Gear and hp are saved before BuildHavenStage and reapplied
        /// after it, with hp capped at the new maxHp. hub_return holds only the preview flag, and
        /// any stale hub_activity_return is dropped. Entering play, updating the HUD and saving
        /// come last.
        /// </summary>
        void EnterPreviewHaven(string site)
        {
            if (!PreviewCanDeploy || !ValidHavenSite(site)) return;
            StopRumble(); CloseInventory();
            var gear = hero.Snapshot(); float hpFraction = hero.hp;
            InHaven = true; HavenSite = site;
            Prefs.gateway["hub_site"] = site;
            Prefs.gateway["hub_active"] = true;
            Prefs.gateway["hub_return"] = new Dictionary<string, object> { ["preview"] = true };
            Prefs.gateway.Remove("hub_activity_return");
            BuildHavenStage(); hero.Restore(gear); hero.hp = Mathf.Min(hpFraction, hero.maxHp);
            EnterPlay(); RefreshPreviewHudVisibility(); SaveLoadout(true);
            Toast(HavenTitle.ToUpperInvariant() + " • Endgame test hub");
        }

        /// <summary>
        /// Only works during the preview. It ends lookout practice, clears the hub return keys and
        /// then returns to the preview.
        /// </summary>
        public void ReturnPreviewLobby()
        {
            if (!EndgamePreview.Active) return;
            FinishLookoutPractice(false);
            ResetPreviewHubContext();
            ReturnEndgamePreview();
        }

        /// <summary>
        /// Marks the hub inactive and removes both return records; hub_site is left as it is.
        /// </summary>
        internal void ResetPreviewHubContext()
        {
            if (!EndgamePreview.Active) return;
            Prefs.gateway["hub_active"] = false;
            Prefs.gateway.Remove("hub_return");
            Prefs.gateway.Remove("hub_activity_return");
        }

        /// <summary>
        /// Lists only the cities the hero is not already in. The lookout adds an exit to the
        /// capital. Inside a hub it adds lobby, guide and stay choices; outside, it adds BACK to
        /// the preview menu. For example, in Arlington the list is capital, lobby, guide, stay.
        /// </summary>
        public void ShowPreviewHubTransit()
        {
            if (!EndgamePreview.Active || hero == null) return;
            var actions = new List<(string, System.Action)>();
            if (!InHaven || HavenSite != "arlington")
                actions.Add(("VISIT ARLINGTON HAVEN", () => VisitPreviewHub("arlington")));
            if (!InHaven || HavenSite != "capital")
                actions.Add(("VISIT CAPITAL REFUGE", () => VisitPreviewHub("capital")));
            if (InHaven) {
                if (HavenSite == "lookout") actions.Add(("EXIT TO CAPITAL REFUGE", () => SwitchHaven("capital")));
                actions.Add(("RETURN TO TEST LOBBY", ReturnPreviewLobby));
                actions.Add(("HUB GUIDE / VENDORS & SERVICES", ShowHubGuide));
                actions.Add(("STAY IN " + HavenTitle.ToUpperInvariant(), Resume));
            } else actions.Add(("BACK", ShowEndgamePreviewMenu));
            menus.ShowPanel("ENDGAME TEST / HUB TRANSIT",
                "Explore both cities, trade, heal and prepare your build. Your test equipment and gold travel with you. All activity progress stays in the separate test save.",
                actions, null, 0, 200f);
        }

        /// <summary>
        /// Builds the operations panel whose entries open the preview activity, forge, overclock
        /// and transit menus, or resume in the current hub.
        /// </summary>
        void PreviewHubOperations()
        {
            menus.ShowPanel(HavenTitle.ToUpperInvariant() + " / TEST OPERATIONS",
                "Choose a test activity, use the marked city gates, or prepare your build at the hub services. Activity returns bring you back to this hub.",
                new List<(string, System.Action)> {
                    ("THE DEADNET / CHOOSE TIER", menus.ShowPreviewDeadnet),
                    ("SERVER SLAM / ROUND 1", ShowSlamMenu),
                    ("RECOVERY CONTRACTS", ShowContracts),
                    ("FORGE", ShowForge),
                    ("OVERCLOCK / ALLOCATE POINTS", ShowPreviewOverclock),
                    ("HUB TRANSIT", ShowPreviewHubTransit),
                    ("BACK TO " + HavenTitle.ToUpperInvariant(), Resume)
                }, null, 0, 200f);
        }

        /// <summary>
        /// Maps a hub service key to a preview menu and returns true when the key was handled.
        /// Outside the preview, or for an unlisted key that does not start with hero_, it returns
        /// false and does nothing. Keys starting with hero_ only call Resume.
        /// </summary>
        bool UsePreviewHubService(string key)
        {
            if (!EndgamePreview.Active) return false;
            switch (key) {
                case "travel":
                case "relay": ShowPreviewHubTransit(); return true;
                case "briefing":
                case "intel": PreviewHubOperations(); return true;
                case "deadnet": menus.ShowPreviewDeadnet(); return true;
                case "lounge":
                    menus.ShowPanel("LOOKOUT / REST & PRACTICE",
                        "Refill health and potions or rehearse your current build. Practice grants no experience or loot.",
                        new List<(string, System.Action)> {
                            ("REST AND REFILL / FREE", () => { HavenHeal(); Resume(); }),
                            ("TARGET RANGE", () => LookoutPracticeMenu(false)),
                            ("BUILD SIMULATOR", () => LookoutPracticeMenu(true)),
                            ("BACK", Resume)
                        }, null, 0, 200f);
                    return true;
                default: if (!key.StartsWith("hero_")) return false; break;
            }
            Resume();
            return true;
        }

        /// <summary>
        /// Always drops any previous record first, and writes a new one only when in a hub with a
        /// hero. It stores the site, stage, preview flag, position and a copy of hub_return. The
        /// copy is made by writing and reparsing, so it is a separate object from hub_return.
        /// </summary>
        void CaptureEndgameHubReturn()
        {
            Prefs.gateway.Remove("hub_activity_return");
            if (!InHaven || hero == null) return;
            FinishLookoutPractice(false);
            Prefs.gateway["hub_activity_return"] = new Dictionary<string, object> {
                ["site"] = HavenSite, ["stage"] = stage, ["preview"] = EndgamePreview.Active,
                ["position"] = new List<object> { hero.Position.x, hero.Position.y },
                ["campaign_return"] = Json.Parse(Json.Write(J.Obj(Prefs.gateway, "hub_return")))
            };
        }

        /// <summary>
        /// Only applies inside Deadnet or Slam, when the record names a valid site and its preview
        /// flag matches the current session. This keeps a preview record from being used in the
        /// campaign and the reverse. It clears the activity state, restores the hub keys from the
        /// record and rebuilds the hub with the saved gear, full hp and resource 100.
        /// </summary>
        internal bool TryReturnEndgameHub()
        {
            if (hero == null || (!InDeadnet && !InSlam)) return false;
            var pending = J.Obj(Prefs.gateway, "hub_activity_return");
            string site = J.S(pending, "site", "");
            if (!ValidHavenSite(site) || J.B(pending, "preview", false) != EndgamePreview.Active) return false;
            // Saves while still in the activity, then snapshots gear before deadnet and slam are
            // cleared and the stage is rebuilt.
            StopRumble(); CloseInventory(); SaveLoadout(true);
            var gear = hero.Snapshot();
            deadnet = null; slam = null;
            EndgameAccount.Data().Remove("slam_active");
            InHaven = true; HavenSite = site;
            // The stored stage is clamped to 0 to 5, for example 7 becomes 5; a missing stage
            // keeps the current one.
            stage = Mathf.Clamp(J.I(pending, "stage", stage), 0, 5);
            Prefs.gateway["hub_site"] = site;
            Prefs.gateway["hub_active"] = true;
            Prefs.gateway["hub_return"] = J.Obj(pending, "campaign_return");
            Prefs.gateway.Remove("hub_activity_return");
            BuildHavenStage(); hero.Restore(gear); hero.hp = hero.maxHp; hero.resource = 100f;
            var position = J.Arr(pending, "position");
            // Position applies only with exactly two entries and is snapped to the nearest
            // walkable point; otherwise the hero stays where BuildHavenStage placed it.
            if (position.Count == 2) hero.Position = world.NearestWalkable(
                new Vector2(J.F(position[0], 0f), J.F(position[1], 0f)));
            companion?.Teleport(hero.Position);
            EndgameAccount.Deliver(hero);
            SnapCamera(); EnterPlay(); RefreshPreviewHudVisibility(); SaveLoadout(true);
            return true;
        }

        /// <summary>
        /// Checks respec rules on a level-30 tree. The keystone survives while its branch holds
        /// eight points, and dropping below eight also unlearns the keystone and its mastery.
        /// UnlearnPlan only predicts and changes nothing, while Unlearn returns the points it
        /// refunded. Traced totals: 18, then 19 after the mastery, 20 after Core, 23 after node 4
        /// and the keystone, and 26 after the variant steps.
        /// </summary>
        void RespecUnlearnChecks(string kind)
        {
            var tree = new SkillTree(kind) { level = 30 };
            int core = tree.CoreForBranch(0);
            // Eight branch points come from 3 ranks of node 0, 3 of node 1 and 2 of node 4, plus a
            // Core rank, the keystone at node 5 and the mastery at node 6.
            Check(tree.Buy(0, 0) && tree.Buy(0, 0) && tree.Buy(0, 0) && tree.Buy(0, 1) && tree.Buy(0, 1) &&
                tree.Buy(0, 1) && tree.Buy(0, 4) && tree.Buy(0, 4) && tree.UpgradeCore(core) &&
                tree.Buy(0, 5) && tree.Buy(0, 6),
                kind + " respec fixture buys eight branch points, a Core rank, keystone and mastery");
            Check(tree.keystone == 0 && tree.Mastery(0) && tree.Points() == 18,
                kind + " respec fixture owns keystone and mastery");
            Check(tree.UnlearnPlan(2, 0, out int unownedDrop).Count == 0 && unownedDrop == 0 &&
                tree.UnlearnPlan(0, 7, out _).Count == 0 &&
                tree.UnlearnPlan(9, -1, out _).Count == 0,
                kind + " unlearning an unowned or invalid skill is refused");
            var plan = tree.UnlearnPlan(core, -1, out int drop);
            Check(plan.Count == 1 && plan[0] == "core:" + core && drop == 1,
                kind + " unlearning a Core upgrade that leaves eight points keeps the keystone");
            // Removing the 3 ranks of node 1 leaves fewer than eight, so the plan adds the
            // keystone and the mastery: 3 + 1 + 1 = 5.
            var tierPlan = tree.UnlearnPlan(0, 1, out int tierDrop);
            Check(tierPlan.Count == 3 && tierPlan[0] == "node:0:1" && tierPlan.Contains("node:0:5")
                && tierPlan.Contains("node:0:6") && tierDrop == 5,
                kind + " unlearning below eight branch points also names the keystone and mastery");
            Check(tree.Points() == 18 && tree.Rank(0, 1) == 3,
                kind + " planning an unlearn changes nothing");
            Check(tree.Unlearn(0, 6) == 1 && tree.Rank(0, 6) == 0 && tree.Rank(0, 5) == 1
                && tree.keystone == 0 && tree.Points() == 19,
                kind + " unlearning the mastery alone keeps the keystone and refunds one point");
            Check(tree.Unlearn(core, -1) == 1 && tree.CoreRank(core) == 0 && tree.Rank(0, 5) == 1 && tree.Points() == 20,
                kind + " unlearning the Core upgrade keeps the keystone at exactly eight points");
            // With Core gone the branch holds exactly eight, so dropping node 4's 2 ranks leaves 6
            // and also drops the keystone: 3 points refunded, 20 becomes 23.
            Check(tree.Unlearn(0, 4) == 3 && tree.Rank(0, 4) == 0 && tree.Rank(0, 5) == 0 &&
                tree.keystone == -1 && tree.Points() == 23,
                kind + " dropping below eight branch points unlearns the keystone too and clears it");
            Check(tree.Buy(1, 0) && tree.EquippedBranch(0) == 1,
                kind + " a second branch's variant takes the skill slot");
            Check(tree.Unlearn(1, 0) == 1 && tree.EquippedBranch(0) == 0,
                kind + " unlearning the equipped variant falls back to the other owned variant");
            Check(tree.Unlearn(0, 0) == 3 && tree.EquippedBranch(0) == -1,
                kind + " unlearning the last owned variant returns the slot to its base skill");
            // Round-trips the snapshot through Json write and parse before restoring it into a
            // fresh tree.
            var restored = new SkillTree(kind) { level = 30 };
            restored.Restore(J.Obj(Json.Parse(Json.Write(tree.Snapshot()))));
            Check(restored.Spent() == tree.Spent() && restored.Points() == tree.Points() &&
                restored.Rank(0, 1) == 3 && restored.keystone == tree.keystone,
                kind + " a partly unlearned tree replays exactly from its save");
            // 23, minus 1 for buying branch 1, plus 1 and then 3 for the unlearns, gives 26.
            Check(tree.Points() == 26 && tree.Buy(0, 0) && tree.Points() == 25,
                kind + " refunded points can be spent again");
            // For the paladin, two ranks of Core 3 plus six node ranks reach eight, so unlearning
            // Core 3 plans both ranks plus the keystone, a drop of 3.
            if (kind == "paladin") {
                var darius = new SkillTree(kind) { level = 30 };
                Check(darius.Buy(0,0) && darius.Buy(0,0) && darius.Buy(0,0) && darius.Buy(0,1) &&
                    darius.Buy(0,1) && darius.Buy(0,1) && darius.UpgradeCore(3) && darius.UpgradeCore(3) &&
                    darius.Buy(0,5), "Darius Cyclone ranks count toward the Crusader keystone");
                var dariusPlan = darius.UnlearnPlan(3, -1, out int dariusCore);
                Check(dariusPlan.Count == 2 && dariusPlan[0] == "core:3" && dariusPlan.Contains("node:0:5") && dariusCore == 3,
                    "Unlearning Cyclone upgrades also unlearns the Crusader keystone they supported");
            }
        }

        /// <summary>
        /// Starts a new game for the hero kind and accepts a pending continue if one is offered. It
        /// then clears actors, marks the campaign incomplete at storyStage and enters the given hub
        /// paused. The final check requires hub_return to record that same stage.
        /// </summary>
        System.Collections.IEnumerator SideOpFixtureHub(string heroKind, int storyStage, string site)
        {
            NewGame(heroKind);
            yield return Frames(2);
            if (menus.PendingContinue != null) menus.PendingContinue();
            mode = GameMode.Pause;
            menus.Clear();
            yield return Frames(2);
            RouteClearActors();
            Prefs.campaignComplete = false;
            encounterActive = false;
            stage = Prefs.stage = storyStage;
            EnterHaven(false, site);
            mode = GameMode.Pause;
            menus.Clear();
            yield return Frames(2);
            Check(InHaven && HavenSite == site && J.I(J.Obj(Prefs.gateway, "hub_return"), "stage", 0) == storyStage,
                "FIXTURE " + heroKind + " parked at " + site + " with a stage-" + storyStage + " checkpoint");
        }
    }
}
