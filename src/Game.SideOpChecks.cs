/*
 * Check routines for side operations, run as coroutines on the Game. Most stage a situation (foes
 * near a target, a held channel, skill casts, service menus, or a save and reload) and step time
 * by switching mode between Play and Pause. They record results through Check and Log. Holds first
 * defeat foes within 600 units of the target and then hand off to SideOpHold. Color checks
 * snapshot the sparks list before acting, so SideOpBurstColor2400 only judges sparks created
 * afterwards. The story and storage checks set the shared automated flag and put its saved value
 * back in a finally block.
 */
using System;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using System.Collections.Generic;
using System.Collections;

namespace SeltaVik
{
public partial class Game
{
    /// <summary>
    /// Clears the target's reach and then starts the hold through SideOpInteract. Any foes that
    /// appear during that call are treated as responders. When there are responders, the hero is
    /// moved to sideOp.start and the hold must break with progress unchanged. The responders are
    /// then defeated, the reach is cleared again, and the real SideOpHold runs. When expectCalled
    /// is null, no responders are required. When none appear, the interruption step is skipped
    /// entirely.
    /// </summary>
    IEnumerator SideOpPlayerHold2626(Pickup target, float seconds, string what, Func<int> progress, string expectCalled = null)
    {
        int cleared = 0;
        yield return SideOpClearReach2626(target, what,
            delegate(int n) { cleared += n; });
        // This snapshot is what lets the line after the interaction isolate foes spawned by it,
        // rather than foes already on the map.
        var before = new HashSet<Foe>(Enemies());
        int progressBefore = progress();
        bool started = SideOpInteract(target);
        Check(started && sideOp != null && sideOp.channel == target,
            what + " hold starts through Interact");
        var called = Enemies().FindAll(f => f != null && !f.dead && !before.Contains(f));
        if (expectCalled != null)
        {
            Check(called.Count > 0, expectCalled + " (" + called.Count + ")");
        }
        bool interrupted = false;
        float away = 0;
        if (called.Count > 0)
        {
            // The away distance must exceed 140 and the hero's body must fit there. Otherwise the
            // later interruption check would be testing a misplaced fixture.
            SideOpStandAt(sideOp.start);
            away = Vector2.Distance(hero.Position, target.Position);
            Check(away > 140 && world.BodyClear(hero.Position, hero.radius),
                "FIXTURE the hero steps out of the " + what + "'s reach into the safe entrance (" +
                away.ToString("0") + " px)");
            mode = GameMode.Play;
            // Runs at most 30 Play frames and stops as soon as the channel is no longer this
            // target, so a quick interruption costs few frames.
            for (int i = 0; i < 30 && sideOp != null && sideOp.channel == target; i++)
            {
                yield return null;
            }
            mode = GameMode.Pause;
            // Counts as interrupted only when the channel became null. A channel that switched to
            // another pickup does not count.
            interrupted = sideOp != null && sideOp.channel == null;
            Check(interrupted && progress() == progressBefore,
                "leaving the " + what + "'s reach interrupts the hold with no progress");
            foreach (var foe in called)
            {
                if (foe != null && !foe.dead)
                {
                    yield return SideOpDefeat(foe, 2000, what + " responders");
                }
            }
            Check(called.TrueForAll(f => f == null || f.dead),
                "the " + what + "'s responders are defeated through production damage");
            yield return SideOpClearReach2626(target, what,
                delegate(int n) { cleared += n; });
        }
        Log("SIDEOP_PLAYER_HOLD2626 what=" + what + " target=" +
            (target != null ? target.title : "none") + " cleared=" + cleared +
            " called=" + called.Count + " away=" + away.ToString("0") + " interrupted=" + interrupted +
            " progress=" + progress() + " fixture_only=1");
        // This final hold runs whether or not the interruption step took place.
        yield return SideOpHold(target, seconds, what);
    }

    /// <summary>
    /// Makes up to three passes. Each pass gathers living foes within 600 units of the target that
    /// sideOp.mech.Critical does not flag, reports their count, and defeats them. The loop stops
    /// early when a pass finds none. A foe still standing after a pass is counted again in the next
    /// one, so the total can exceed the number of distinct foes. For example, 4 foes in pass one
    /// with 1 left standing gives a count of 5. sideOp must be set, because the filter reads
    /// sideOp.mech.
    /// </summary>
    IEnumerator SideOpClearReach2626(Pickup target, string what, Action<int> counted)
    {
        int pass = 0;
        while (pass < 3 && target != null)
        {
            var foes = Enemies().FindAll(f => f != null && !f.dead && !sideOp.mech.Critical(f) &&
                Vector2.Distance(f.Position, target.Position) <= 600);
            if (foes.Count == 0)
            {
                break;
            }
            counted(foes.Count);
            foreach (var foe in foes)
            {
                if (foe != null && !foe.dead)
                {
                    yield return SideOpDefeat(foe, 2000, what + " reach");
                }
            }
            pass++;
        }
    }

    /// <summary>
    /// Retries clear-then-hold up to three times until progress differs from its starting value. It
    /// stops as soon as progress moves or the target is gone. After a failed attempt it logs the
    /// channel, the hero's distance to the target, the number of living foes within 600 units, and
    /// the nearest living foe at any range.
    /// </summary>
    IEnumerator SideOpHeld4205(Pickup target, float seconds, string what,
        Func<int> progress, Func<Foe, bool> keep)
    {
        int before = progress();
        int attempt = 1;
        while (attempt <= 3 && target != null && progress() == before)
        {
            yield return SideOpClearReach4205(target, what, keep);
            if (target == null)
            {
                yield break;
            }
            yield return SideOpHold(target, seconds, what);
            if (progress() != before || target == null)
            {
                yield break;
            }
            // The nearest-foe search covers every living foe, while reach only counts those within
            // 600 units. So nearest_foe can lie outside the reach count.
            Foe nearest = null;
            float distance = float.MaxValue;
            int reach = 0;
            foreach (var f in Enemies())
            {
                if (f == null || f.dead)
                {
                    continue;
                }
                float d = Vector2.Distance(f.Position, target.Position);
                if (d <= 600)
                {
                    reach++;
                }
                if (d < distance)
                {
                    distance = d;
                    nearest = f;
                }
            }
            Log("SIDEOP_HOLD_INTERRUPT4205 what=" + what + " target=" + target.title +
                " attempt=" + attempt +
                " channel=" + (sideOp != null && sideOp.channel != null ?
                    sideOp.channel.title : "none") +
                " hero_target_px=" + (hero != null ?
                    Vector2.Distance(hero.Position, target.Position).ToString("0.0") : "-") +
                " foes600=" + reach +
                " nearest_foe=" + (nearest != null ?
                    nearest.displayName + "@" + distance.ToString("0") : "none") +
                " hero_dead=" + (hero != null && hero.dead) + " fixture_only=1");
            attempt++;
        }
    }

    /// <summary>
    /// Same three-pass clearing as SideOpClearReach2626, with two differences: foes for which keep
    /// returns true are left alive, and nothing is counted. A null keep spares no one. The loop
    /// also ends if sideOp becomes null.
    /// </summary>
    IEnumerator SideOpClearReach4205(Pickup target, string what, Func<Foe, bool> keep)
    {
        int pass = 0;
        while (pass < 3 && target != null && sideOp != null)
        {
            var foes = Enemies().FindAll(f => f != null && !f.dead && !sideOp.mech.Critical(f) &&
                (keep == null || !keep(f)) &&
                Vector2.Distance(f.Position, target.Position) <= 600);
            if (foes.Count == 0)
            {
                break;
            }
            foreach (var foe in foes)
            {
                if (foe != null && !foe.dead)
                {
                    yield return SideOpDefeat(foe, 2000, what + " reach");
                }
            }
            pass++;
        }
    }

    /// <summary>
    /// When the echo exists, the hero is placed 200 units left of it and 50 units up, and a
    /// screenshot is taken. The echo is then defeated with a 2500 limit.
    /// </summary>
    IEnumerator SideOpEarnMirror()
    {
        var op = sideOp.mech as MirrorOp;
        if (op.Echo != null)
        {
            SideOpStandAt(op.Echo.Position + new Vector2(-200, 50));
            yield return Shot("sideop_recorded_combat_echo", true);
        }
        yield return SideOpDefeat(op.Echo, 2500, "RECORDED echo");
    }

    /// <summary>
    /// Finds every service pickup that maps to a non-empty service and checks each desk's menu
    /// against the missions that service offers and that are currently eligible. The hub_storage
    /// desk is not opened when it offers nothing. At the lookout it also checks that no hub hero
    /// pickup exists for the current hero.
    /// </summary>
    IEnumerator SideOpServiceMenuChecks(string heroKind, string site)
    {
        var services = new List<Pickup>();
        foreach (var pickup in pickups)
        {
            if (pickup != null && pickup.kind == "service" && SideOpServiceOf(pickup.key).Length > 0)
            {
                services.Add(pickup);
            }
        }
        foreach (var desk in services)
        {
            string service = SideOpServiceOf(desk.key);
            var expected = SideOpMissions().FindAll(m => SideOpOfferedBy(m) == service && SideOpEligible(m));
            // The equality checks both directions: the label suffix must be present exactly when
            // at least one expected mission is not done, and absent otherwise.
            Check(desk.title.EndsWith(" / NEW REQUEST") ==
                expected.Exists(m => !SideOpDone(J.S(m, "id", ""))),
                heroKind + " " + site + " " + desk.key + " NEW REQUEST label");
            if (desk.key == "hub_storage" && expected.Count == 0)
            {
                continue;
            }
            UseService(desk);
            yield return Frames(2);
            // Only buttons whose label starts with one of the two request prefixes are counted, so
            // other menu entries do not affect the total.
            int requests = 0;
            foreach (var button in SideOpButtons())
            {
                string label = SideOpLabel(button);
                if (label.StartsWith("FIELD REQUEST / ") || label.StartsWith("REPLAY / "))
                {
                    requests++;
                }
            }
            Check(requests == expected.Count,
                heroKind + " " + site + " " + desk.key + " lists exactly " +
                expected.Count + " requests (found " + requests + ")");
            foreach (var m in expected)
            {
                // Titles are upper-cased because button labels carry the title in upper case after
                // the prefix.
                string title = J.S(m, "title", "").ToUpperInvariant();
                Check(SideOpButtons().Exists(b => SideOpLabel(b) == "FIELD REQUEST / " + title ||
                    SideOpLabel(b) == "REPLAY / " + title),
                    heroKind + " " + site + " " + desk.key + " offers " + J.S(m, "id", ""));
            }
            // A screenshot is taken only when the menu listed at least one request.
            if (requests > 0)
            {
                yield return Shot("sideop_menu_" + heroKind + "_" + site + "_" +
                    desk.key.Replace("hub_", ""), true);
            }
            // Closes the menu and returns to a paused, menu-free state so the next desk starts
            // from the same baseline.
            CloseInventory();
            Resume();
            mode = GameMode.Pause;
            menus.Clear();
            yield return Frames(1);
        }
        if (site == "lookout")
        {
            // At the lookout, no hub hero pickup keyed to the playing hero may exist.
            Check(pickups.Find(r => r != null && r.key == "hub_hero_" + heroKind) == null,
                heroKind + " never appears twice at the Lookout");
        }
    }

    /// <summary>
    /// Moves to the lookout if needed and starts Wonderwalk, which requires the Runner to be within
    /// 600 units of the hero. It marks the finish with a large sprite. Then it fires a guard cast
    /// followed by a two-step charged cast. Each cast must produce a new spark whose glow matches
    /// the expected color, and the hero's accent must match too. Finally the marker is destroyed
    /// and the op abandoned.
    /// </summary>
    IEnumerator SideOpWonderwalkBlueChecks()
    {
        if (HavenSite != "lookout")
        {
            SwitchHaven("lookout");
            mode = GameMode.Pause;
            menus.Clear();
            yield return Frames(2);
        }
        Check(StartSideOp("wonderwalk"), Capitalize(HeroKind) + " starts Wonderwalk");
        mode = GameMode.Pause;
        menus.Clear();
        var op = sideOp != null ? sideOp.mech as WonderwalkOp : null;
        Check(op != null && op.Runner != null &&
            Vector2.Distance(hero.Position, op.Runner.Position) <= 600,
            Capitalize(HeroKind) + " has the Wonderwalk park in reach");
        if (op == null || op.Runner == null)
        {
            yield break;
        }
        var finish = op.Runner;
        // The marker copies the Runner's sprite when one exists, or a portal sprite otherwise. It
        // is scaled by 900 and drawn at sorting order 30.
        var marker = new GameObject("Wonderwalk Finish");
        marker.transform.position = finish.Position;
        marker.transform.localScale = Vector3.one * 900;
        var pillar = marker.AddComponent<SpriteRenderer>();
        pillar.sprite = finish.sr != null && finish.sr.sprite != null
            ? finish.sr.sprite : Art.Pickup("portal");
        pillar.color = new Color(1f, 0.92f, 0.82f, 1f);
        pillar.sortingOrder = 30;
        mode = GameMode.Play;
        yield return Seconds(0.8f, null);
        // Places the hero at the nearest walkable point 90 units left of the finish, aims at it,
        // and refills the resource to 100 so the casts are not refused for lack of resource.
        hero.Position = world.NearestWalkable(finish.Position + new Vector2(-90f, 0f), hero.radius);
        hero.facing = hero.attackFacing = (Vector2.right).normalized;
        hero.aimTarget = finish.Position;
        hero.resource = 100f;
        var blue = V.Hex("9af0ff", 1f);
        // Sparks already present are recorded here, so only sparks produced by the next cast can
        // satisfy the color test.
        var known = new HashSet<Spark>(sparks);
        bool guarded = hero.Cast(1);
        // Waits at most 40 frames for a matching burst and stops early once one appears.
        for (int i = 0; i < 40 && !SideOpBurstColor2400(known, blue); i++)
        {
            yield return null;
        }
        mode = GameMode.Pause;
        yield return Shot("sideop_wonderwalk_" + hero.kind, true);
        Check(guarded && SideOpSameColor(hero.CbAccentView2400, blue) &&
            SideOpBurstColor2400(known, blue),
            "Blue shield guard burst renders 9AF0FF");
        mode = GameMode.Play;
        known = new HashSet<Spark>(sparks);
        // The charged burst needs two Cast(0) calls 8 frames apart, and both calls must succeed.
        bool charging = hero.Cast(0);
        for (int i = 0; i < 8; i++)
        {
            yield return null;
        }
        bool charged = hero.Cast(0);
        for (int i = 0; i < 40 && !SideOpBurstColor2400(known, blue); i++)
        {
            yield return null;
        }
        mode = GameMode.Pause;
        yield return Shot("sideop_wonderwalk_blue_charged", true);
        Check(charging && charged && SideOpSameColor(hero.CbAccentView2400, blue) &&
            SideOpBurstColor2400(known, blue),
            "Blue charged burst renders 9AF0FF");
        Destroy(marker);
        AbandonSideOp();
    }

    /// <summary>
    /// Collects the codebreaker style entries that sit in the skill slot and come from side
    /// missions, and expects exactly three. It replays recorded_combat against an echo made
    /// durable, then shows each look through a real skill. A final pass clears the slot and expects
    /// the default color.
    /// </summary>
    IEnumerator SideOpCbLightChecks()
    {
        var looks = new List<Dictionary<string, object>>();
        foreach (var look in StyleCatalog.Entries("codebreaker"))
        {
            if (J.S(look, "slot", "") == "skill" && J.S(look, "source", "").StartsWith("side:"))
            {
                looks.Add(look);
            }
        }
        Check(looks.Count == 3, "Karen has three earned skill lights (" + looks.Count + ")");
        if (HavenSite != "lookout")
        {
            SwitchHaven("lookout");
            mode = GameMode.Pause;
            menus.Clear();
            yield return Frames(2);
        }
        Check(StartSideOp("recorded_combat"), "Karen replays Recorded Combat to show her skill lights");
        mode = GameMode.Pause;
        menus.Clear();
        var op = sideOp?.mech as MirrorOp;
        if (op == null || op.Echo == null)
        {
            Check(false, "the light fixture has its echo");
            yield break;
        }
        var echo = op.Echo;
        // The echo's armor is removed, its health set to ten million, and its invincibility
        // cleared, so that hits land and produce bursts without ending the fight.
        echo.armor = 0;
        echo.maxHp = echo.hp = 10000000;
        echo.invincible = 0;
        // Grants a level's worth of XP up to 12 times until skill 1 is unlocked, because the guard
        // action depends on it.
        for (int i = 0; i < 12 && !Hero.SkillUnlocked(hero.level, 1); i++)
        {
            hero.GainXp(GameData.XpNeeded(hero.level));
        }
        hero.godMode = true;
        mode = GameMode.Play;
        yield return Frames(4);
        // The loop runs one pass beyond the list. The extra pass is the fallback: it clears the
        // skill slot and expects the default color.
        for (int item = 0; item <= looks.Count; item++)
        {
            bool fallback = item == looks.Count;
            string lookId = fallback ? "default" : J.S(looks[item], "id", "");
            if (fallback)
            {
                StyleCatalog.Clear("codebreaker", "skill");
            }
            else
            {
                Check(StyleCatalog.Owns("codebreaker", lookId) && StyleCatalog.Equip("codebreaker", lookId),
                    "Karen equips her earned " + lookId);
            }
            var expected = fallback
                ? V.Hex("7dff9a", 1f)
                : V.Hex(J.S(looks[item], "color", ""), 1f);
            // Action index: 0 is Cast(1), 1 is a basic attack, and anything higher is Cast(0).
            // With three looks, items 0, 1 and 2 exercise guard, primary and flurry, and the
            // fallback pass reuses the basic attack.
            int action = fallback ? 1 : item;
            yield return Seconds(0.8f, null);
            hero.Position = world.NearestWalkable(echo.Position +
                new Vector2(-90f, 0f), hero.radius);
            hero.facing = hero.attackFacing = (echo.Position - hero.Position).normalized;
            hero.aimTarget = echo.Position;
            hero.resource = 100f;
            var known = new HashSet<Spark>(sparks);
            bool started = false;
            // Retries the action for up to 120 frames, because a cast can be refused while a
            // previous one is still active.
            for (int attempt = 0; attempt < 120 && !started; attempt++)
            {
                started = action == 0 ? hero.Cast(1) :
                    action == 1 ? hero.BasicAttack() : hero.Cast(0);
                if (!started)
                {
                    yield return null;
                }
            }
            for (int i = 0; i < 40 && !SideOpBurstColor2400(known, expected); i++)
            {
                yield return null;
            }
            Check(started && SideOpSameColor(hero.CbAccentView2400, expected) &&
                SideOpBurstColor2400(known, expected),
                "Karen's real " + (action == 0 ? "guard" :
                    action == 1 ? "primary contact" : "flurry contact") +
                " burst renders " + lookId);
            mode = GameMode.Pause;
            yield return Shot("sideop_cb_light_" + lookId, true);
            mode = GameMode.Play;
        }
        AbandonSideOp();
        mode = GameMode.Pause;
        menus.Clear();
        yield return Frames(2);
        Log("SIDEOP_CB_LIGHTS looks=" + looks.Count +
            " real_bursts=1 default_green=1 fixture_only=1");
    }

    /// <summary>
    /// Returns true as soon as a spark not in known has a child named Glow whose SpriteRenderer
    /// color matches expected. Returns false when there is no such spark.
    /// </summary>
    bool SideOpBurstColor2400(HashSet<Spark> known, Color expected)
    {
        foreach (var spark in sparks)
        {
            if (spark == null || known.Contains(spark))
            {
                continue;
            }
            var glow = spark.transform.Find("Glow");
            var r = glow != null ? glow.GetComponent<SpriteRenderer>() : null;
            if (r != null && SideOpSameColor(r.color, expected))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Returns the id of the first entry for the hero whose source equals "side:" followed by the
    /// mission. Returns an empty string when no entry matches.
    /// </summary>
    static string LookIdFor(string heroKind, string mission)
    {
        foreach (var look in StyleCatalog.Entries(heroKind))
        {
            if (J.S(look, "source", "") == "side:" + mission)
            {
                return J.S(look, "id", "");
            }
        }
        return "";
    }

    /// <summary>
    /// Compares only red, green and blue, each within a strict 0.02, and ignores alpha. For
    /// example, 0.60 against 0.615 matches, but 0.60 against 0.63 does not.
    /// </summary>
    static bool SideOpSameColor(Color a, Color b)
    {
        return Mathf.Abs(a.r - b.r) < 0.02f && Mathf.Abs(a.g - b.g) < 0.02f &&
            Mathf.Abs(a.b - b.b) < 0.02f;
    }

    /// <summary>
    /// Checks each mission's text against panel limits. Offer, start and news lines must be 1 to
    /// 170 characters. Brief paragraphs and the debrief may be up to 340. Reply and reaction lines
    /// for all five heroes must be 1 to 170. Each mission's lore record must exist, have no
    /// chapter, and be at most 600 characters. It then exercises the campaign flow across a quit,
    /// completion, replay, and new campaigns.
    /// </summary>
    IEnumerator SideOpStoryChecks()
    {
        string[] heroes = { "seltavik", "angela", "paladin", "lyra", "codebreaker" };
        var lore = NarrativeCatalog.Obj("lore");
        foreach (var m in SideOpMissions())
        {
            string id = J.S(m, "id", "");
            foreach (var field in new[] { "offer", "start", "news" })
            {
                Check(J.S(m, field, "").Length > 0 && J.S(m, field, "").Length <= 170,
                    id + " " + field + " fits the comms panel");
            }
            foreach (string paragraph in J.Strings(J.Get(m, "brief")))
            {
                Check(paragraph.Length <= 340, id + " brief paragraph fits the panel");
            }
            Check(J.S(m, "debrief", "").Length <= 340, id + " debrief fits the panel");
            foreach (string section in new[] { "reply", "reaction" })
            {
                var variants = J.Obj(J.Obj(m, section), "variants");
                foreach (string h in heroes)
                {
                    int len = J.S(variants, h, "").Length;
                    Check(len > 0 && len <= 170, id + " " + section + " line for " + h);
                }
            }
            var record = J.Obj(lore, J.S(m, "lore", ""));
            Check(record.Count > 0 && J.I(record, "chapter", -1) == -1 &&
                J.S(record, "text", "").Length <= 600,
                id + " archive record exists and is never a terminal");
        }
        // A campaign interrupted mid-mission resumes at the hub, and its
        // return to refuge opens the hub rather than the field.
        bool savedAutomated = automated;
        try
        {
            automated = true;
            yield return SideOpFixtureHub("seltavik", 2, "arlington");
            // Serializes the checkpoint to JSON text so that the later comparison checks its
            // content after the save and reload.
            string checkpointReturn = Json.Write(J.Obj(Prefs.gateway, "hub_return"));
            Check(StartSideOp("wonderwalk"), "Wonderwalk starts before the quit");
            mode = GameMode.Pause;
            menus.Clear();
            SaveLoadout(true);
            Prefs.Load();
            ContinueGame();
            yield return Frames(2);
            // Continuing may leave a pending confirmation, which is run here so the game actually
            // resumes.
            if (menus.PendingContinue != null)
            {
                menus.PendingContinue();
            }
            yield return Frames(4);
            bool atHub = InHaven && !InSideOp && HavenSite == "arlington" && PortalPickup() == null;
            Check(atHub, "Continue after a mid-mission quit reopens the hub with no dungeon or portal");
            Check(Json.Write(J.Obj(Prefs.gateway, "hub_return")) == checkpointReturn,
                "the campaign checkpoint survives the interrupted mission");
            Check(StartSideOp("wonderwalk"), "Wonderwalk starts again");
            mode = GameMode.Pause;
            menus.Clear();
            SideOpComplete();
            mode = GameMode.Play;
            EnterSideOpPortal();
            mode = GameMode.Pause;
            menus.Clear();
            yield return Frames(2);
            // This news count is the baseline that the replay below must leave unchanged.
            int news = SideOpNewsLines().Count;
            Check(SideOpDone("wonderwalk") && news == 1, "one completion gives one refuge news line");
            Check(StartSideOp("wonderwalk"), "Wonderwalk replays");
            mode = GameMode.Pause;
            menus.Clear();
            SideOpComplete();
            mode = GameMode.Play;
            EnterSideOpPortal();
            mode = GameMode.Pause;
            menus.Clear();
            yield return Frames(2);
            Check(SideOpNewsLines().Count == news, "a replay adds no news line");
            // A new campaign starts with an empty ledger, but an earned look
            // survives in the account wardrobe.
            string look = LookIdFor("seltavik", "wonderwalk");
            yield return SideOpFixtureHub("seltavik", 2, "arlington");
            Check(!SideOpDone("wonderwalk") && SideOpNewsLines().Count == 0,
                "a new campaign starts with an empty side-mission ledger");
            Check(StyleCatalog.Owns("seltavik", look),
                "an earned look stays in the account wardrobe across campaigns");
            yield return SideOpFixtureHub("angela", 2, "arlington");
            Check(!SideOpDone("wonderwalk") && !StyleCatalog.Owns("angela", LookIdFor("angela", "wonderwalk")),
                "another hero's campaign has its own ledger and looks");
        }
        finally
        {
            automated = savedAutomated;
        }
        Log("SIDEOP_STORY data=1 interrupted_continue_hub=1 news_once=1 ledger_reset=1 " +
            "hero_ledgers=1 fixture_only=1");
    }

    /// <summary>
    /// Fills the backpack through hero.AddItem until an add fails or 200 probes are tried, then
    /// completes Wonderwalk. The reward must land as an unopened equipment pickup on the ground,
    /// the summary must say so, and the backpack count must be unchanged both immediately and after
    /// a save, reload, and restore.
    /// </summary>
    IEnumerator SideOpStorageChecks()
    {
        bool savedAutomated = automated;
        try
        {
            automated = true;
            yield return SideOpFixtureHub("seltavik", 2, "arlington");
            // Fill the backpack by the real add path (no UI loops).
            for (int i = 0; i < 200; i++)
            {
                if (!hero.AddItem(StorageProbe(i, "sideop_full_")))
                {
                    break;
                }
            }
            int filled = hero.backpack.Count;
            Check(StartSideOp("wonderwalk"), "Wonderwalk starts with a full backpack");
            mode = GameMode.Pause;
            menus.Clear();
            SideOpComplete();
            // Probe items are excluded by their uid prefix, so only the mission reward can match
            // here.
            var ground = pickups.Find(p => p != null && p.kind == "equipment" && p.item != null &&
                !p.item.uid.StartsWith("sideop_full_") && !p.opened);
            Check(hero.backpack.Count == filled && ground != null &&
                sideOp.summary.Contains("(on the ground)"),
                "a full backpack leaves the class item truthfully on the ground");
            SaveLoadout(true);
            Prefs.Load();
            hero.Restore(J.Obj(Prefs.loadouts, chosen));
            Check(hero.backpack.Count == filled, "the saved backpack holds no phantom reward");
            mode = GameMode.Play;
            EnterSideOpPortal();
            mode = GameMode.Pause;
            menus.Clear();
            yield return Frames(2);
        }
        finally
        {
            automated = savedAutomated;
        }
        Log("SIDEOP_STORAGE full_backpack_ground_item=1 no_phantom=1 fixture_only=1");
    }

    /// <summary>
    /// Opens each side-operation dialog in turn and waits two frames before checking it under the
    /// given context: the mission brief, the board brief, the journal, a debrief for a hand-built
    /// run, and the military net brief. Menus are cleared at the end.
    /// </summary>
    IEnumerator SideOpMobileDialogs(string context)
    {
        var exposure = SideOpMission("exposure_order");
        var locks = SideOpMission("her_own_locks");
        SideOpBriefPanel(exposure, false, false);
        yield return Frames(2);
        yield return MobileDialogCheck(context, "sideop_brief");
        SideOpBriefPanel(locks, true, false);
        yield return Frames(2);
        yield return MobileDialogCheck(context, "sideop_board_brief");
        SideOpJournal();
        yield return Frames(2);
        yield return MobileDialogCheck(context, "sideop_journal");
        // The debrief is fed a run built in place, with a fixed title, giver and summary, rather
        // than the result of a real mission.
        var run = new SideOpRun { id = "west_exit", mission = SideOpMission("west_exit"),
            title = "West Exit", giver = "sam",
            summary = "+80 gold • Field item" };
        SideOpDebrief(run);
        yield return Frames(2);
        yield return MobileDialogCheck(context, "sideop_debrief");
        MilitaryNetBriefPanel2400();
        yield return Frames(2);
        yield return MobileDialogCheck(context, "military_net_brief");
        menus.Clear();
    }
}
}
