/*
 * Self-test coroutines for side missions (field requests), run as automated checks through Check,
 * Frames and Shot. SideOpChecks goes through five heroes and tests request gating by stage and
 * site, who offers each request, and rejection when the campaign is complete, in a farming run or
 * in an Inferno campaign, then the per-haven service menus. It then drives the real UI flow: Eli's
 * offer and brief, the journal, the arrival notice, pause and abandon at two layouts, and the
 * replay label after a finished request. It ends with SideOpLookMatrix, which completes every
 * request for every hero and checks that the earned look is owned, equipped and shown. Both
 * coroutines change shared state (Prefs, automated, mode, menus, HavenSite), and the outer finally
 * restores part of it.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace SeltaVik
{
    public partial class Game : MonoBehaviour
    {
        /// <summary>
        /// Captures three settings first and restores them in the finally, which runs when the
        /// iterator finishes or is disposed. It also clears FarmingActive there, so a check that
        /// throws midway does not leave farming on.
        /// </summary>
        IEnumerator SideOpChecks()                // request gating, service menus, pause and replay
        {
            bool campaignCompleted = Prefs.fullCampaignCompleted;
            bool wasAutomated = automated;
            int touch = Prefs.touchControls;
            try
            {
                automated = true;
                foreach (string heroId in new[] { "seltavik", "angela", "paladin", "lyra", "codebreaker" })
                {
                    Prefs.fullCampaignCompleted = heroId == "codebreaker";
                    yield return SideOpFixtureHub(heroId, 0, "arlington");
                    Dictionary<string, object> gateway = J.Obj(Prefs.gateway, "hub_return");
                    string site = HavenSite;
                    // Six stages (0 to 5 inclusive) times three sites give 18 gating checks per
                    // mission for each hero.
                    for (int stageIndex = 0; stageIndex <= 5; stageIndex++)
                    {
                        gateway["stage"] = stageIndex;
                        foreach (string candidate in new[] { "arlington", "capital", "lookout" })
                        {
                            HavenSite = candidate;
                            foreach (Dictionary<string, object> mission in SideOpMissions())
                            {
                                // A request is eligible only when its "sites" list contains the
                                // current site and the stage has reached its "from" value, which
                                // defaults to 0. For example, with from 2 and sites [capital]:
                                // stage 1 at capital is false, stage 2 at capital is true, and
                                // stage 3 at lookout is false.
                                bool expected = J.Strings(J.Get(mission, "sites")).Contains(candidate)
                                    && stageIndex >= J.I(mission, "from", 0);
                                Check(SideOpEligible(mission) == expected,
                                    heroId + " gate " + J.S(mission, "id", "") + " stage " + stageIndex + " " + candidate + " = " + expected);
                                // Expects the giver's id, unless the giver is the hero being
                                // played, in which case the request comes from the "intel" board.
                                // For example, while playing "lyra", a request whose giver is
                                // "lyra" expects "intel".
                                Check(SideOpOfferedBy(mission) == (J.S(mission, "giver", "") == heroId ? "intel" : J.S(mission, "giver", "")),
                                    heroId + " " + J.S(mission, "id", "") + " giver or intel board");
                            }
                        }
                    }
                    // Puts back the site saved before the loop and pins the stage to 5, the last
                    // one tested, for the rejection checks below.
                    HavenSite = site;
                    gateway["stage"] = 5;
                    // Each blocking condition is switched on, checked and switched off again
                    // before the next one, so each rejection is tested on its own.
                    Prefs.campaignComplete = true;
                    Check(SideOpMissions().TrueForAll(RejectsSideOpA), heroId + " no requests after the campaign is complete");
                    Prefs.campaignComplete = false;
                    FarmingActive = true;
                    Check(SideOpMissions().TrueForAll(RejectsSideOpB), heroId + " no requests in a farming run");
                    FarmingActive = false;
                    // Saves the record's previous "inferno_committed" value. Afterwards the key is
                    // removed if it was absent, or the old value is written back, so the hero
                    // record is left as it was found.
                    Dictionary<string, object> record = CampaignProgression.Record(heroId);
                    object committed = J.Get(record, "inferno_committed");
                    record["inferno_committed"] = true;
                    Check(SideOpMissions().TrueForAll(RejectsSideOpC), heroId + " no requests in an Inferno campaign");
                    if (committed == null)
                        record.Remove("inferno_committed");
                    else
                        record["inferno_committed"] = committed;
                    // Sets stage 5 and capital_found for this hero before visiting all three
                    // havens to test their service menus.
                    stage = Prefs.stage = 5;
                    Prefs.gateway["capital_found"] = true;
                    foreach (string havenSite in new[] { "arlington", "capital", "lookout" })
                    {
                        SwitchHaven(havenSite);
                        // Pause mode with no menus open, followed by a few frames, gives a known
                        // idle state. The same sequence is repeated before most UI steps below.
                        mode = GameMode.Pause;
                        menus.Clear();
                        yield return Frames(3);
                        yield return SideOpServiceMenuChecks(heroId, havenSite);
                    }
                    SwitchHaven("arlington");
                    mode = GameMode.Pause;
                    menus.Clear();
                    yield return Frames(2);
                }
                // The UI flow below runs only as "seltavik" at stage 5 in Arlington, with the
                // campaign marked not completed.
                Prefs.fullCampaignCompleted = false;
                yield return SideOpFixtureHub("seltavik", 5, "arlington");
                Pickup eliService = pickups.Find(IsEliService);
                Check(eliService != null && eliService.title.EndsWith(" / NEW REQUEST"), "Eli's service is labelled NEW REQUEST");
                // A desktop layout (touch mode 2) at 2560x1250. Eight frames give the resolution
                // change time to apply before screenshots.
                Prefs.touchControls = 2;
                Screen.SetResolution(2560, 1250, false);
                yield return Frames(8);
                UseService(eliService);
                yield return Frames(2);
                // Buttons are found by label text. The null-conditional calls let the run go on to
                // later checks even when a button is missing.
                Button offer = SideOpButton("FIELD REQUEST / EXPOSURE ORDER");
                Check(offer != null, "Eli's menu offers EXPOSURE ORDER");
                yield return Shot("sideop_offer_eli_2560x1250", true, false);
                offer?.onClick.Invoke();
                yield return Frames(2);
                Check(SideOpButton("ACCEPT / DEPLOY") != null && SideOpButton("NOT NOW") != null, "the brief offers ACCEPT and NOT NOW");
                yield return Shot("sideop_brief_exposure_order_2560x1250", true, false);
                SideOpButton("NOT NOW")?.onClick.Invoke();
                yield return Frames(2);
                // After NOT NOW there must be no active side op and the player must still be in
                // the haven.
                Check(!InSideOp && InHaven, "NOT NOW leaves the hub unchanged");
                UseService(pickups.Find(IsJournalService));
                yield return Frames(2);
                SideOpButton("FIELD REQUESTS / SIDE MISSIONS")?.onClick.Invoke();
                yield return Frames(2);
                // Scans every Text under the menu canvas for the open request's entry.
                bool listed = false;
                foreach (Text text in menuCanvas.GetComponentsInChildren<Text>())
                    if (text.text.Contains("OPEN / Exposure Order"))
                        listed = true;
                Check(listed, "the journal lists open requests");
                yield return Shot("sideop_journal_2560x1250", true, false);
                // automated is false only around the switch to the capital, so the arrival goes
                // through the same path a player triggers. The inner finally puts it back even if
                // SwitchHaven throws.
                Resume();
                automated = false;                    // arrival runs as a player would see it
                try
                {
                    SwitchHaven("capital");
                }
                finally
                {
                    automated = true;
                }
                yield return Frames(2);
                // Closes the hub guide screen if arrival opened one, so it does not cover later
                // steps.
                HubGuideScreen.Active?.Close();
                yield return Frames(2);
                Check(J.Arr(J.Obj(Prefs.gateway, "side_ops"), "noticed").Count > 0, "arriving at a hub with a new request records its notice");
                SwitchHaven("arlington");
                mode = GameMode.Pause;
                menus.Clear();
                yield return Frames(2);
                // Two passes: desktop uses touch mode 2 at 2560x1250, and compact uses touch mode
                // 1 at 844x390. The screenshot name takes the size, for example
                // "sideop_pause_844x390".
                foreach (bool compact in new[] { false, true })
                {
                    Prefs.touchControls = compact ? 1 : 2;
                    Vector2Int size = compact ? new Vector2Int(844, 390) : new Vector2Int(2560, 1250);
                    Screen.SetResolution(size.x, size.y, false);
                    yield return Frames(8);
                    TouchHud.Instance?.RefreshLayout();
                    Check(StartSideOp("wonderwalk"), "Wonderwalk starts for the pause check");
                    mode = GameMode.Pause;
                    menus.Clear();
                    yield return Frames(2);
                    ShowPause();
                    yield return Frames(3);
                    Button abandon = SideOpButton("ABANDON SIDE MISSION");
                    string layout = compact ? "compact" : "desktop";
                    Check(abandon != null && SideOpButton("RETURN TO CHECKPOINT") != null, layout + " pause offers ABANDON SIDE MISSION");
                    yield return Shot("sideop_pause_" + size.x + "x" + size.y, true, false);
                    abandon?.onClick.Invoke();
                    yield return Frames(3);
                    // Abandoning must land in Arlington with no side op running.
                    Check(InHaven && !InSideOp && HavenSite == "arlington", layout + " ABANDON returns to the hub with nothing kept");
                }
                Prefs.touchControls = 2;
                Screen.SetResolution(2560, 1250, false);
                yield return Frames(8);
                Check(StartSideOp("rage_clips"), "Rage Clips starts for the replay label");
                mode = GameMode.Pause;
                menus.Clear();
                // Completes the request while paused, then switches to Play so EnterSideOpPortal
                // can leave through the portal and show the debrief.
                SideOpComplete();
                mode = GameMode.Play;
                EnterSideOpPortal();
                yield return Frames(3);
                yield return Shot("sideop_debrief_rage_clips_2560x1250", true, false);
                Resume();
                UseService(pickups.Find(IsMaraService));
                yield return Frames(2);
                // Once finished, Mara's menu must show the REPLAY label and no longer the FIELD
                // REQUEST label.
                Check(SideOpButton("REPLAY / RAGE CLIPS") != null && SideOpButton("FIELD REQUEST / RAGE CLIPS") == null,
                    "a finished request is offered as a replay");
                yield return Shot("sideop_replay_mara_2560x1250", true, false);
                Resume();
                // Runs inside the try, so the finally also restores the settings this coroutine
                // changes.
                yield return SideOpLookMatrix();
            }
            finally
            {
                Prefs.fullCampaignCompleted = campaignCompleted;
                automated = wasAutomated;
                Prefs.touchControls = touch;
                FarmingActive = false;
            }
        }

        /// <summary>
        /// For each hero and each request, the steps are: read the request's look, confirm it
        /// cannot be bought, and snapshot the other heroes' ownership of that request's looks. Then
        /// start the request at its first site, complete it, and confirm that only this hero gained
        /// the look. Finally, equip the look at the Atelier in Arlington and compare the shown
        /// colour for the look's slot.
        /// </summary>
        IEnumerator SideOpLookMatrix()            // every hero earns, owns and wears each request's look
        {
            string[] heroes = { "seltavik", "angela", "paladin", "lyra", "codebreaker" };
            int observed = 0;
            foreach (string heroId in heroes)
            {
                Prefs.fullCampaignCompleted = heroId == "codebreaker";
                yield return SideOpFixtureHub(heroId, 5, "arlington");
                foreach (Dictionary<string, object> mission in SideOpMissions())
                {
                    string missionId = J.S(mission, "id", "");
                    // The request is started at the first site it lists.
                    string site = J.Strings(J.Get(mission, "sites"))[0];
                    Dictionary<string, object> look = SideOpLook(missionId);
                    Check(look != null, heroId + " has its own look for " + missionId);
                    if (look == null)
                        continue;
                    string lookId = J.S(look, "id", "");
                    // Earned looks must not be purchasable, so Purchase is expected to return
                    // false.
                    Check(!StyleCatalog.Purchase(hero, lookId), heroId + " cannot buy the earned look " + lookId);
                    // Keyed by hero id. The current hero is included here but skipped in the later
                    // comparison, and if a hero has several entries with this source, the last one
                    // wins.
                    Dictionary<string, bool> owned = new Dictionary<string, bool>();
                    foreach (string other in heroes)
                        foreach (Dictionary<string, object> entry in StyleCatalog.Entries(other))
                            if (J.S(entry, "source", "") == "side:" + missionId)
                                owned[other] = StyleCatalog.Owns(other, J.S(entry, "id", ""));
                    // Switches haven only when needed, then settles into the usual paused,
                    // menu-free state.
                    if (HavenSite != site)
                    {
                        SwitchHaven(site);
                        mode = GameMode.Pause;
                        menus.Clear();
                        yield return Frames(2);
                    }
                    Check(StartSideOp(missionId), heroId + " starts " + missionId + " for its look");
                    mode = GameMode.Pause;
                    menus.Clear();
                    SideOpComplete();
                    mode = GameMode.Play;
                    EnterSideOpPortal();
                    mode = GameMode.Pause;
                    menus.Clear();
                    yield return Frames(2);
                    Check(StyleCatalog.Owns(heroId, lookId), heroId + " owns " + lookId + " after completing " + missionId);
                    foreach (KeyValuePair<string, bool> pair in owned)
                        if (pair.Key != heroId)
                            Check(StyleCatalog.Owns(pair.Key, LookIdFor(pair.Key, missionId)) == pair.Value,
                                pair.Key + " ownership unchanged by " + heroId + "'s " + missionId);
                    if (HavenSite != "arlington")
                    {
                        SwitchHaven("arlington");
                        mode = GameMode.Pause;
                        menus.Clear();
                        yield return Frames(2);
                    }
                    UseService(pickups.Find(IsAtelierService));
                    yield return Frames(2);
                    // Atelier buttons are matched by the look's name followed by " / ". The label
                    // must also contain OWNED.
                    Button button = SideOpButton(J.S(look, "name", "") + " / ");
                    Check(button != null && SideOpLabel(button).Contains("OWNED"), heroId + " Atelier shows " + lookId + " as OWNED");
                    button?.onClick.Invoke();
                    yield return Frames(2);
                    string slot = J.S(look, "slot", "");
                    Check(StyleCatalog.Selected(heroId, slot) == lookId, heroId + " Atelier equips " + lookId);
                    // Each slot is checked by its own visual. A trail changes the foot marker
                    // colour. A skill changes Codebreaker's kit accent, or for other heroes the
                    // tint of a test projectile. Any other slot changes attire cloth and trim.
                    if (slot == "trail")
                    {
                        Check(SideOpSameColor(hero.FootMarkerColorView2400, V.Hex(J.S(look, "color", ""), 1f)), heroId + " footmarker shows " + lookId);
                    }
                    else if (slot == "skill" && heroId == "codebreaker")
                    {
                        Check(SideOpSameColor(hero.CbAccentView2400, V.Hex(J.S(look, "color", ""), 1f)), heroId + " kit light reads " + lookId);
                    }
                    else if (slot == "skill")
                    {
                        // Fires a real projectile only to read its tint, then retires it so it
                        // does not stay in play.
                        Projectile shot = Shoot(hero.Position, Vector2.right, 1f, false, 0, false, hero.kind);
                        Check(SideOpSameColor(shot.TintView2400, V.Hex(J.S(look, "color", ""), 1f)), heroId + " projectile light shows " + lookId);
                        shot.Retire();
                    }
                    else
                    {
                        Color cloth, trim;
                        bool attireOn = hero.AttireView2400(out cloth, out trim);
                        // When the equipment-appearance default is on, attire is expected to be
                        // off, and colours are compared only when it is off. Both cases are logged
                        // below.
                        if (hero.EquipmentAppearanceDefault001)
                            Check(!attireOn, heroId + " attire stays off under the equipment-appearance default (production guard)");
                        else
                            Check(attireOn && SideOpSameColor(cloth, V.Hex(J.S(look, "cloth", ""), 1f))
                                && SideOpSameColor(trim, V.Hex(J.S(look, "trim", ""), 1f)), heroId + " body shows " + lookId);
                        Log("SIDEOP_ATTIRE hero=" + heroId + " look=" + lookId + " appearance_default=" + hero.EquipmentAppearanceDefault001
                            + " attire_on=" + attireOn);
                    }
                    // Screenshots are taken for only three requests, to keep the number of images
                    // down.
                    if (missionId == "west_exit" || missionId == "dead_air" || missionId == "wonderwalk")
                        yield return Shot("sideop_look_" + heroId + "_" + lookId, true, false);
                    Resume();
                    mode = GameMode.Pause;
                    menus.Clear();
                    observed++;
                }
                // Codebreaker's extra light checks run after all of its requests are done.
                if (heroId == "codebreaker")
                    yield return SideOpCbLightChecks();
            }
            // observed counts hero and request pairs that had a look and reached the end of the
            // loop. A missing look triggers the continue and lowers the count below 45.
            Check(observed == 45, "all 45 earned looks were observed (" + observed + ")");
            Log("SIDEOP_LOOKS observed=" + observed + " fixture_only=1");
        }
    }
}
