/*
 * Runs several test routines on the Game component, each driven by command-line arguments or by
 * coroutines that report through Check and Log. A pre-load guard compares the OS-resolved identity
 * of the directory above Application.persistentDataPath with a START JSON file, writes a one-shot
 * metadata record, and on a mismatch disables the component and quits. The objective-marker
 * coroutine builds fixture pickups and checks minimap, HUD, caption and full-map marker styling at
 * a desktop and a compact resolution, then restores prefs, input, RNG and resolution in its
 * finally block. The cafe check reads private World members by reflection and compares annex rooms
 * and partition walls with a reference layout. The gear trials are chosen by a hero selector
 * argument; they serialize the hero's physical state, storage and RNG before appearance changes
 * and require them unchanged afterwards.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

namespace SeltaVik {
public partial class Game : MonoBehaviour {
    /// <summary>
    /// Returns true when loading may continue. That happens when neither namespace flag is present
    /// or when the observation matched. Otherwise it logs to the Unity console, disables this
    /// component, writes to the game log only if the observer got past its path checks, and quits
    /// with exit code 3. That code is distinct from the 1 used by the test coroutines below.
    /// </summary>
    bool PlayerNamespaceBeforeLoad1549(string[] args) {
        // Array.IndexOf yields -1 for an absent flag, and the observer relies on that sentinel.
        int o = Array.IndexOf(args, NamespaceOut1549), s = Array.IndexOf(args, NamespaceStart1549);
        // The check is skipped only when both flags are absent. A single flag on its own still
        // reaches the observer, which refuses it because it needs both paths.
        if (o < 0 && s < 0) return true;
        bool logReady = false;
        string failed;
        // The observer can throw after it has set its out flag, for example when the metadata file
        // is created by someone else between its existence check and its write. Because out is
        // passed by reference, logReady still shows how far the observer got.
        try { failed = PlayerNamespaceObserve1549(args, o, s, out logReady); }
        catch (Exception ex) { failed = "observation failed: " + ex.Message; }
        // A null result means MATCH; any non-null string is the refusal reason.
        if (failed == null) return true;
        UnityEngine.Debug.LogError("PLAYER_NAMESPACE1549_REFUSED " + failed);
        // Disabling the MonoBehaviour stops Unity from calling its Update-family methods while
        // Application.Quit takes effect.
        enabled = false;
        // Logging and closing the log sit in their own try so that a failure there cannot stop the
        // quit on the next line.
        if (logReady) try { Log("PLAYER_NAMESPACE1549_REFUSED " + failed); log?.Close(); } catch (Exception) { }
        // Application.Quit does not end the method immediately, so the false return still tells
        // the caller to skip loading.
        Application.Quit(3);
        return false;
    }

    /// <summary>
    /// Checks the argument paths first and returns a reason string for the first failed rule. It
    /// sets outValid to true only once the metadata path is known to be fresh and inside the case
    /// output. From then on a metadata record is written for both MATCH and REFUSED outcomes, and
    /// the returned reason is the one stored in that record.
    /// </summary>
    string PlayerNamespaceObserve1549(string[] args, int o, int s, out bool outValid) {
        outValid = false;
        // Each flag needs a following argument to serve as its path; a flag in the last position
        // counts as missing.
        if (o < 0 || s < 0 || o + 1 >= args.Length || s + 1 >= args.Length)
            return "both --player-namespace-out1549 and --player-namespace-start1549 need a path";
        // Only the first --out is used, and it also needs a following value.
        int c = Array.IndexOf(args, "--out");
        if (c < 0 || c + 1 >= args.Length) return "no explicit --out case output";
        // Trailing backslashes are trimmed so that the prefix test below can add exactly one
        // separator. With --out H:\runs\case7, the file H:\runs\case7\meta.json passes but
        // H:\runs\case70\meta.json does not. A bare --out H:\ trims to "H:" and is refused by the
        // drive test.
        string caseOut = Path.GetFullPath(args[c+1]).TrimEnd('\\');
        string metadata = Path.GetFullPath(args[o+1]);
        string start = Path.GetFullPath(args[s+1]);
        // The drive test is a case-insensitive prefix comparison on the full path.
        if (!caseOut.StartsWith(@"H:\", StringComparison.OrdinalIgnoreCase)) return "case output is not on H: " + caseOut;
        if (!metadata.StartsWith(caseOut + @"\", StringComparison.OrdinalIgnoreCase)) return "metadata path is outside the explicit --out case output";
        // An existing metadata file is refused here. The FileMode.CreateNew open further down also
        // fails if a file appears after this check.
        if (File.Exists(metadata)) return "metadata file already exists";
        // Every later failure is recorded in the metadata file instead of being returned before it
        // is written.
        outValid = true;
        // These baseline fields are written whatever the outcome; later steps add identity, path
        // and START fields as they succeed.
        var record = new Dictionary<string, object> {
            ["schema"] = "player_namespace1549", ["pid"] = Process.GetCurrentProcess().Id,
            ["utc"] = DateTime.UtcNow.ToString("o"), ["before_profile_path_and_load"] = true,
            ["persistent_data_path"] = Application.persistentDataPath, ["start"] = start
        };
        string failed = null;
        try {
            // Forward slashes are turned into backslashes before taking the parent directory, so
            // the literal matches the Windows-style paths it is compared with.
            string literal = Path.GetDirectoryName(Application.persistentDataPath.Replace('/', '\\'));
            record["company_root_literal"] = literal;
            ulong device, fileLow, fileHigh; string target, resolved;
            // On failure, the resolved out value carries the reason text that goes into the
            // refusal.
            if (!SeltaVik.Namespace1549.Identify(literal, out device, out fileLow, out fileHigh, out target, out resolved)) {
                failed = "company root identity unavailable: " + resolved;
            } else {
                // Strips the extended-length prefix from the final path: \\?\UNC\server\share
                // becomes \\server\share (8 characters dropped, then two backslashes added back),
                // and \\?\C:\x becomes C:\x. Any other form is kept as is.
                string os = target.StartsWith(@"\\?\UNC\", StringComparison.Ordinal) ? @"\\" + target.Substring(8)
                    : (target.StartsWith(@"\\?\", StringComparison.Ordinal) ? target.Substring(4) : target);
                // The 64-bit identity parts are stored as decimal strings in the record.
                record["device"] = device.ToString(); record["file_id_low"] = fileLow.ToString();
                record["file_id_high"] = fileHigh.ToString(); record["final_path"] = target; record["resolved"] = os;
                // Any exception here, such as a missing or unreadable START file, is caught below
                // and becomes an "observation failed" refusal.
                string json = File.ReadAllText(start);
                // The literal and resolved strings come from the parsed namespace object. A
                // missing key yields the empty default, which the completeness test below refuses.
                var startRoot = J.Obj(J.Obj(Json.Parse(json)), "namespace");
                // Device and inode are taken as raw digit text from the first "namespace" object,
                // then parsed with ulong.TryParse so they keep their full 64-bit values. Because
                // [^}]* stops at the first closing brace, those keys must appear before any nested
                // object inside namespace.
                string ns = Regex.Match(json, "\"namespace\"\\s*:\\s*\\{[^}]*\\}", RegexOptions.Singleline).Value;
                Match deviceMatch = Regex.Match(ns, "\"device\"\\s*:\\s*(\\d+)"),
                    inodeMatch = Regex.Match(ns, "\"inode\"\\s*:\\s*(\\d+)");
                string startLiteral = J.S(startRoot, "literal", ""), startResolved = J.S(startRoot, "resolved", "");
                // The START values are recorded as read, even when they are incomplete, so a
                // refusal still shows what was compared.
                record["start_namespace"] = new Dictionary<string, object> {
                    ["literal"] = startLiteral, ["resolved"] = startResolved,
                    ["device"] = deviceMatch.Success ? deviceMatch.Groups[1].Value : "",
                    ["inode"] = inodeMatch.Success ? inodeMatch.Groups[1].Value : ""
                };
                // All four START fields must be present and the strings non-empty before any
                // comparison is attempted.
                if (!deviceMatch.Success || !inodeMatch.Success || startLiteral.Length == 0 || startResolved.Length == 0) failed = "START namespace context incomplete";
                else {
                    ulong expectedDevice, expectedInode;
                    // Digit strings beyond ulong.MaxValue fail TryParse and are refused as not
                    // 64-bit.
                    if (!ulong.TryParse(deviceMatch.Groups[1].Value, out expectedDevice) || !ulong.TryParse(inodeMatch.Groups[1].Value, out expectedInode))
                        failed = "START device/inode not 64-bit";
                    else if (device != expectedDevice || fileHigh != 0 || fileLow != expectedInode)
                        failed = "OS-resolved company root identity differs from START";
                    else if (!string.Equals(os.TrimEnd('\\'), startResolved.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
                        failed = "OS-resolved final path differs from START";
                    else if (!string.Equals(literal.TrimEnd('\\'), startLiteral.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
                        failed = "company root literal differs from START";
                }
            }
        } catch (Exception ex) { failed = "observation failed: " + ex.Message; }
        // The status and reason written here are exactly what the method returns.
        record["status"] = failed == null ? "MATCH" : "REFUSED";
        record["reason"] = failed ?? "";
        // The parent directory is created because the metadata path may point below the case
        // output's existing folders.
        Directory.CreateDirectory(Path.GetDirectoryName(metadata));
        // CreateNew throws if the file now exists. That exception leaves this method and reaches
        // the caller's catch, which refuses with outValid already true.
        using (var stream = new FileStream(metadata, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
            // The JSON is written as UTF-8 without a byte-order mark.
            byte[] bytes = new UTF8Encoding(false).GetBytes(Json.Write(record));
            stream.Write(bytes, 0, bytes.Length);
        }
        // A successful match is logged here; refusals are logged by the caller instead.
        if (failed == null) Log("PLAYER_NAMESPACE1549_MATCH pid=" + record["pid"]
            + " device=" + record["device"] + " inode=" + record["file_id_low"]);
        return failed;
    }

    // Objective-marker UI trial: the actual camera, compositor and browser
    // input path, including the two-line mobile caption projection. Every
    // fixture has its explicit semantic type; no XP/reward/claim/completion.
    IEnumerator ObjectiveMarkerTests019() {
        // Waits five frames so startup has settled before the test changes any state.
        yield return Frames(5);
        automated = true;
        // Refuses to run against the default save file name so that the test's prefs writes cannot
        // land in it. It quits with code 1.
        if (Path.GetFileName(Prefs.FilePath) == "seltavik_save.json") { Check(false, "019 requires isolated early test dispatch"); log?.Close(); Application.Quit(1); yield break; }
        // Prefs, mobile mode, bot input, the RNG state and the screen size are captured here and
        // restored in the finally block, even when a Check throws or the coroutine stops early.
        Dictionary<FieldInfo, object> savedPrefs = NgCapturePrefs001();
        bool savedMobile = Controls.CompactMobile;
        BotInput savedBot = Controls.Bot; UnityEngine.Random.State savedRandom = UnityEngine.Random.state;
        int savedWidth = Screen.width, savedHeight = Screen.height;
        try {
            // A fresh, uniquely named prefs file under OutDir isolates every run.
            Prefs.UseFile(Path.Combine(OutDir(), "markers019_" + Guid.NewGuid().ToString("N") + ".json"));
            // Progression, claims and completion flags are reset so that the reward and completion
            // checks at the end start from known empty values.
            Prefs.campaignProgression = new Dictionary<string, object>(); Prefs.loadouts = new Dictionary<string, object>();
            Prefs.endgame = new Dictionary<string, object>(); Prefs.gateway = new Dictionary<string, object>();
            Prefs.seeds = new Dictionary<string, object>(); Prefs.narrative = new Dictionary<string, object>();
            Prefs.claimed = new HashSet<string>(); Prefs.infernoUnlocked = false;
            Prefs.fullCampaignCompleted = Prefs.campaignComplete = Prefs.hasRun = false;
            Prefs.loadedVersion = 4; Prefs.difficulty = 1; Controls.Bot = null;
            // PendingContinue runs after NewGame and two frames, before the pause mode and stage
            // are forced.
            NewGame("seltavik"); yield return Frames(2); menus.PendingContinue();
            // Stage 1 with seed 1229 is fixed, so the stage built next is the same on every run.
            mode = GameMode.Pause; menus.Clear(); stage = Prefs.stage = 1; Prefs.seeds["1"] = 1229;
            BuildStage(); mode = GameMode.Pause; menus.Clear();
            // Seven fixture pickups are dropped at the walkable cell nearest to offsets of
            // (fixtureIndex - 3) * 75 on x and -100 on y from the hero. That spreads them from
            // -225 to +225. Each key starts with marker019, and each position is revealed so it
            // can appear on the maps.
            var fixture = new List<Pickup>(); int fixtureIndex = 0;
            foreach (string fixtureKind in new[] { "mission", "node", "lift", "portal",
                                                   "bonus", "lore", "chest" }) {
                Vector2 place = world.NearestWalkable(hero.Position + new Vector2((fixtureIndex++ - 3) * 75f, -100f));
                Pickup p = Drop(place, fixtureKind); p.title = "UI fixture / " + fixtureKind; p.key = "marker019:" + fixtureKind;
                fixture.Add(p); world.Reveal(p.Position);
            }
            // The claims list (as JSON) and the hero's XP are captured before any UI pass; the
            // check at the end of each pass compares against them.
            string claims = Json.Write(new List<string>(Prefs.claimed)); int paidXp = hero.xp;
            Vector2 requiredPosition = ObjectivePosition();

            // The desktop pass at 1600x1000 runs first, then the compact pass at 844x390 with
            // browser-mobile controls.
            foreach (bool compact in new[] { false, true }) {
                Screen.SetResolution(compact ? 844 : 1600, compact ? 390 : 1000, false);
                // Eight frames pass after SetResolution, before controls, touch layout and HUD are
                // refreshed for the new size.
                yield return Frames(8); Controls.SetBrowserMobile(compact); Controls.Tick(); TouchHud.Instance.RefreshLayout();
                hud.SetCompact(compact); mode = GameMode.Pause; hud.Refresh(); hud.minimap.Refresh(); Canvas.ForceUpdateCanvases();
                // The actual menu-time minimap path, before the full map is opened.
                Image guide = hud.minimap.transform.Find("Back/Objective")?.GetComponent<Image>();
                // The minimap's required guide must use the shared objective style's sprite and
                // color. The ?. makes a missing Back/Objective child fail the check instead of
                // throwing.
                Check(guide != null && guide.sprite == MapMarkerArt.Icon(MapData.ObjectiveStyle.symbol)
                   && guide.color == MapData.ObjectiveStyle.color, "019 actual minimap required guide uses shared filled gold diamond");
                // Only active OptionalMarker019 images are counted, at most 2 in compact and 6 on
                // desktop. Each one must also be non-raycastable so that it cannot take input.
                int optionalMinimap = 0;
                foreach (Image image in hud.minimap.GetComponentsInChildren<Image>())
                    if (image.name == "OptionalMarker019" && image.gameObject.activeInHierarchy) {
                        optionalMinimap++;
                        Check(image.sprite == MapMarkerArt.Icon(MapData.OptionalStyle019.symbol) && image.color == MapData.OptionalStyle019.color
                            && !image.raycastTarget, "019 actual optional minimap cue uses shared blue outline and no input target");
                    }
                Check(optionalMinimap <= (compact ? 2 : 6), "019 actual optional minimap mobile/desktop budget");
                // A non-empty sideActive switches FocusRequirement019 to Optional, so the
                // objective panel's first text must read as optional and use the optional color.
                sideActive = "marker019:chosen_optional"; hud.Refresh(); Canvas.ForceUpdateCanvases();
                Text[] label = hud.ObjectivePanel.GetComponentsInChildren<Text>();
                Check(label.Length > 0 && label[0].text.StartsWith("Optional / ")
                   && label[0].color == MapData.OptionalStyle019.color, "019 actual HUD explicitly identifies optional focus");
                // Even with optional focus, the "objective" marker must stay Required, keep its
                // title and sit at the position captured before the passes.
                MapData.Marker focus = MapData.Markers(this).Find(x => x.id == "objective");
                Check(focus != null && focus.requirement == MapData.Requirement.Required
                   && focus.title != "Optional Cache" && focus.position == requiredPosition,
                      "019 optional focus does not redirect or misname required guide");
                sideActive = ""; hud.Refresh();
                // Mode is switched to Play only around labels.Refresh(0f) and then back to Pause.
                mode = GameMode.Play; labels.Refresh(0f); mode = GameMode.Pause; Canvas.ForceUpdateCanvases();
                int semanticCaptions = 0;
                // Every visible caption is counted, including those skipped below, so the compact
                // budget of two applies to all captions. Only world objective markers need the
                // requirement glyph.
                foreach (var caption in labels.VisibleCaptions) {
                    semanticCaptions++;
                    Transform semantic = caption.Item2.Find("ObjectiveRequirement019");
                    Image glyph = semantic?.GetComponent<Image>();
                    if (!MapData.WorldObjectiveMarker019(caption.Item1)) continue;
                    MapData.Style world = MapData.PickupStyle019(this, caption.Item1);
                    Check(glyph != null && glyph.gameObject.activeSelf && glyph.sprite == MapMarkerArt.Icon(world.symbol)
                       && glyph.color == world.color, "019 actual world caption shares required/optional map semantics");
                    // Compact captions are also passed to MobileAnnotationBounds.
                    if (compact) MobileAnnotationBounds(caption.Item2, "019 compact semantic caption");
                }
                if (compact) Check(semanticCaptions <= 2, "019 caption semantics preserves actual mobile count budget");

                // MapScreen.Active is read after ShowMap and two frames.
                ShowMap(); yield return Frames(2); Canvas.ForceUpdateCanvases(); var map = MapScreen.Active;
                FullMapChecks("019 " + (compact ? "844x390 emulated compact" : "1600x1000 desktop"));
                foreach (var pickup in fixture) {
                    // Each fixture pickup must appear on the full map with the same requirement
                    // and symbol that MapData assigns to that pickup.
                    MapData.Marker marker = ObjectiveMarkerFixture019.FindMarker019(map.Markers, pickup);
                    Check(marker != null && marker.requirement == MapData.PickupRequirement019(this, pickup)
                       && marker.style.symbol == MapData.PickupStyle019(this, pickup).symbol,
                        "019 actual full-map source record has explicit matching requirement " + pickup.kind);
                }
                // The legend must contain both the "!" and the "o" glyph.
                Check(map.LegendGlyphs.Contains("!") && map.LegendGlyphs.Contains("o"), "019 actual full-map key includes required and optional artwork");
                yield return Shot("objective_markers019_" + (compact ? "compact_844x390" : "desktop_1600x1000"), true, false);
                menus.Clear(); mode = GameMode.Pause;
                // This runs after each pass: the XP, the claims JSON and the original campaign
                // completion must all be unchanged by the fixture.
                Check(hero.xp == paidXp && Json.Write(new List<string>(Prefs.claimed)) == claims
                    && !CampaignProgression.OriginalComplete(chosen), "019 UI fixture pays no XP, claims no rewards and grants no campaign completion");
            }
        } finally {
            // Clearing sideActive and the level before restoring prefs puts the game back in menu
            // mode whether the passes finished or threw.
            sideActive = "";
            ClearLevel(); mode = GameMode.Menu;
            NgRestorePrefs001(savedPrefs); Controls.SetBrowserMobile(savedMobile); Controls.Bot = savedBot;
            UnityEngine.Random.state = savedRandom;
            Screen.SetResolution(savedWidth, savedHeight, false);
        }
        // The exit code is 1 when any Check failed during the run, otherwise 0.
        Log(failures == 0 ? "OBJECTIVE_MARKER_TEST019_PASS" : "OBJECTIVE_MARKER_TEST019_FAIL " + failures);
        log?.Close(); Application.Quit(failures > 0 ? 1 : 0);
    }

    /// <summary>
    /// Focus is Optional while a side objective is active or while in the haven, and Required
    /// otherwise.
    /// </summary>
    public MapData.Requirement FocusRequirement019 =>
        sideActive.Length > 0 || InHaven ? MapData.Requirement.Optional : MapData.Requirement.Required;
    /// <summary>
    /// Unlike FocusRequirement019, this depends on the haven state alone and ignores sideActive.
    /// </summary>
    public MapData.Requirement GuidedRequirement019 =>
        InHaven ? MapData.Requirement.Optional : MapData.Requirement.Required;
    /// <summary>
    /// With no side objective this returns ObjectiveTitle(). Otherwise, a dictionary Beat that has
    /// expansion_id and no true comic69 gives the mission name plus a one-based step: mission_step
    /// 0 of 3 gives "Name  1/3". Any other dictionary Beat gives its name or "Required objective".
    /// A non-dictionary Beat gives "The Way Is Open".
    /// </summary>
    public string GuidedTitle019() => sideActive.Length == 0 ? ObjectiveTitle()
        : (Beat is Dictionary<string, object> b ? J.Has(b, "expansion_id") && !J.B(b, "comic69")
            ? J.S(b, "mission_name") + "  " + (J.I(b, "mission_step") + 1) + "/" + J.I(b, "mission_steps") : J.S(b, "name", "Required objective") : "The Way Is Open");

    /// <summary>
    /// Checks the current chapter and world against the cafe reference layout. It reads the private
    /// optionalCafeEntry034, optionalCafeRejoin034 and venueWalls fields and the static
    /// CafeInteriorWall034 by reflection. A rename makes GetField or GetMethod return null and the
    /// later use throw.
    /// </summary>
    void ForwardOptionalCafeLoopChecks034() {
        var annexEntry = (List<Vector2Int>)typeof(World).GetField("optionalCafeEntry034", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(world);
        var annexRejoin = (List<Vector2Int>)typeof(World).GetField("optionalCafeRejoin034", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(world);
        // Both annex lists must be empty and the chapter must be original schema 2 with
        // cafe_direct001 set.
        Check(J.I(chapter, "original_schema") == 2 && J.B(chapter, "cafe_direct001") && annexEntry.Count == 0 && annexRejoin.Count == 0,
            "CAFE-001 Original V2 cafe carves no optional annex detour");
        Check(J.Arr(chapter, "annex_bonus").Count == 0, "CAFE-001 Original V2 cafe has no optional caches");
        int walkThroughs = 0, titanApproachWaves = 0;
        // Counts beats whose role is traverse, and each of those must have no enemies. The beat
        // with authored_index 8 gives the wave count, which defaults to 1 when waves is absent.
        foreach (object b in beats) { var d = J.Obj(b); if (J.S(d, "role") == "traverse") { walkThroughs++; Check(J.Arr(d, "enemies").Count == 0, "CAFE-001 walk-through checkpoint spawns no pack"); } if (J.I(d, "authored_index") == 8) titanApproachWaves = J.I(d, "waves", 1); }
        Check(beats.Count == 10 && walkThroughs == 2 && titanApproachWaves == 1, "CAFE-001 ten checkpoints keep their ordinals; two walk-throughs and a single-wave Titan approach");
        Check(world.ForwardArenaIntegrity, "CAFE-001 protected Titan arena unchanged");
        int sealedRooms = 0;
        // Zone 0's walkable point is the reachability origin for the annex test.
        Vector2 entranceRoom = world.NearestWalkable(Iso.World(world.zones[0].at), 30f);
        // Zones from annexFirstZone up to the second-to-last are tested; the last zone is
        // excluded. With 6 zones and annexFirstZone 3, zones 3 and 4 are tested and the log
        // reports x/2. Mathf.Max keeps that count at 0 when annexFirstZone is already past the
        // end.
        for (int z = world.annexFirstZone; z >= 0 && z < world.zones.Count - 1; z++) {
            bool reachable = world.Reachable(entranceRoom, world.NearestWalkable(Iso.World(world.zones[z].at), 30f));
            Check(!reachable, "CAFE-001 annex room is off the walkable route zone=" + z);
            if (!reachable) sealedRooms++;
        }
        var exactFloor = new HashSet<Vector2Int>();
        var source = Json.Load("environments/gaming_cafe/reference/layout");
        // Each reference floor cell is converted to world space and back to a cell, so the set
        // uses the same cell rounding as Iso.Cell.
        foreach (object raw in J.Arr(source, "floor_cells")) exactFloor.Add(Iso.Cell(Iso.World(J.V2(raw))));
        // The cast must match the field's exact tuple type, or it throws InvalidCastException.
        var venueWallRecords = (List<(Vector2 a, Vector2 b, string material, float height, GameObject part)>)typeof(World).GetField("venueWalls", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(world);
        MethodInfo interiorWall = typeof(World).GetMethod("CafeInteriorWall034", BindingFlags.NonPublic | BindingFlags.Static);
        bool originalPartitionsAligned = true; int originalPartitionWalls = 0;
        foreach (object raw in J.Arr(source, "walls")) {
            var definition = J.Obj(raw); Vector2 a = J.V2(J.Get(definition, "a")), b = J.V2(J.Get(definition, "b"));
            // Only walls that the interior-wall rule accepts against the exact floor set are
            // compared; all others are skipped.
            if (!(bool)interiorWall.Invoke(null, new object[] { a, b, exactFloor })) continue;
            // A match needs exactly equal endpoints and height. The height defaults to 116 when
            // the definition has no height.
            bool present = venueWallRecords.Exists(w => w.a == a && w.b == b && w.height == J.F(definition, "height", 116f));
            originalPartitionsAligned &= present; if (present) originalPartitionWalls++;
        }
        // Every interior wall must be present, and at least one must have been compared, so an
        // empty selection fails.
        Check(originalPartitionsAligned && originalPartitionWalls > 0, "CAFE-001 every original interior partition keeps its exact visual segment and height");
        Log("CAFE_DIRECT001 seed=" + chapterSeed + " beats=" + beats.Count + " walk_throughs=" + walkThroughs + " titan_approach_waves=" + titanApproachWaves
            + " optional_caches=" + J.Arr(chapter, "annex_bonus").Count + " sealed_annex_rooms=" + sealedRooms + "/" + Mathf.Max(0, world.zones.Count - 1 - world.annexFirstZone) + " original_partitions=" + originalPartitionWalls + " protected_arena=" + world.ForwardArenaIntegrity + " fixture_only=1");
    }

    /// <summary>
    /// Without --gear-renderer-hero005 the generic core trial runs. With it, the next argument must
    /// be one of the four supported names, and the flag must appear only once (its first and last
    /// index agree); otherwise a failed Check ends the coroutine.
    /// </summary>
    IEnumerator GearSelectedTrial005() {
        string[] args = Environment.GetCommandLineArgs();
        int selector = Array.IndexOf(args, "--gear-renderer-hero005");
        if (selector < 0) { yield return GearRendererTrialCore005(); yield break; }
        string selected = selector + 1 < args.Length ? args[selector + 1] : "";
        if ((selected != "paladin" && selected != "codebreaker" && selected != "lyra" && selected != "angela") ||
            Array.LastIndexOf(args, "--gear-renderer-hero005") != selector) { Check(false, "Gear005 explicit hero selector must be one supported hero once"); yield break; }
        if (selected == "paladin") yield return PaladinGearTrial005();
        else if (selected == "angela") yield return AngelaGearTrialCore005();
        else yield return HumanGearTrialCore005(selected);
    }

    /// <summary>
    /// Serializes position, motion, facing, health, combat timing and the native physical full
    /// frame into one JSON string, so the before and after states can be compared as whole strings.
    /// </summary>
    string PaladinGearPhysical005(Hero h) => Json.Write(new Dictionary<string, object> {
        ["position"] = new[] { h.Position.x, h.Position.y }, ["velocity"] = new[] { h.velocity.x, h.velocity.y },
        ["facing"] = new[] { h.facing.x, h.facing.y }, ["attack_facing"] = new[] { h.attackFacing.x, h.attackFacing.y },
        ["cast_origin"] = new[] { h.CastOrigin.x, h.CastOrigin.y }, ["hp"] = h.hp, ["max_hp"] = h.maxHp,
        ["armor"] = h.armor, ["radius"] = h.radius, ["dead"] = h.dead, ["attack_anim"] = h.attackAnim,
        ["attack_length"] = h.attackLength, ["release_fraction"] = h.releaseFraction, ["stagger"] = h.stagger,
        ["impact_pause"] = h.impactPause, ["physical_full_frame"] = h.NativePaladinGearSnapshot005()["physical_full_frame"]
    });

    /// <summary>
    /// For each of the body, outline and shadow bindings, resolved_main must equal the expected id.
    /// That id is the native surface's id when replaced is true and the surface exists (Unity's
    /// bool conversion is false for a missing object); otherwise it is the binding's own
    /// sprite_texture. Empty bindings or empty expected ids fail.
    /// </summary>
    void PaladinGearBindings005(bool replaced, string label) {
        var snapshot = hero.NativePaladinGearSnapshot005(); RenderTexture target = hero.NativePaladinGearSurface005;
        foreach (string key in new[] { "body_binding", "outline_binding", "shadow_binding" }) {
            var binding = J.Obj(J.Get(snapshot, key)); string expected = replaced && (bool)target ? target.GetEntityId().ToString() : J.S(binding, "sprite_texture");
            Check(binding.Count > 0 && expected.Length > 0 && J.S(binding, "resolved_main") == expected, label + " " + key + " actual source/surface equality");
        }
    }

    /// <summary>
    /// Renders the source at the given bits into the native surface, reads the surface back into a
    /// PNG under OutDir/paladin_gpu005, and appends a record with the raster observation. A failed
    /// render or a target that is not 256x256 fails its check and adds no record.
    /// </summary>
    void PaladinGearCapture005(Sprite source, int bits, string address, List<object> records) {
        if (!hero.NativePaladinGearRender005(source, bits)) { Check(false, "PaladinGear005 registered actual GPU address " + address); return; }
        RenderTexture rt = hero.NativePaladinGearSurface005;
        // The target must exist and be exactly 256 on each side before it is read back.
        if (!rt || rt.width != 256 || rt.height != 256) { Check(false, "PaladinGear005 bounded GPU target " + address); return; }
        string dir = Path.Combine(OutDir(), "paladin_gpu005"); Directory.CreateDirectory(dir);
        // The currently active RenderTexture is saved because ReadPixels reads from
        // RenderTexture.active, which has to be pointed at the surface for the copy.
        string file = address + "_bits" + bits + ".png"; RenderTexture old = RenderTexture.active;
        var texture = new Texture2D(256, 256, TextureFormat.RGBA32, false, false);
        Dictionary<string, object> raster = null;
        try {
            RenderTexture.active = rt; texture.ReadPixels(new Rect(0, 0, 256, 256), 0, 0); texture.Apply();
            File.WriteAllBytes(Path.Combine(dir, file), texture.EncodeToPNG()); raster = GearRasterObservation005(texture, address, bits);
        } finally { RenderTexture.active = old; UnityEngine.Object.Destroy(texture); }
        records.Add(new Dictionary<string, object> { ["address"] = address, ["bits"] = bits, ["file"] = "paladin_gpu005/" + file,
            ["display_source"] = source.GetEntityId().ToString(), ["source_atlas"] = source.texture.name,
            ["source_rect"] = new[] { source.rect.x, source.rect.y, source.rect.width, source.rect.height },
            ["gait"] = "none: existing paladin_moving is already composed", ["raster005"] = raster });
    }

    /// <summary>
    /// Checks that with the new bank the legacy overlay owner stays refused: no overlay is present,
    /// visible or carrying bits before or after the hammer and plate are equipped and selected.
    /// </summary>
    IEnumerator PaladinNewBankGearTrial2725() {
        var snapshot = hero.NativePaladinGearSnapshot005();
        Check(!J.B(snapshot, "present") && !J.B(snapshot, "visible") && J.I(snapshot, "bits") == 0,
              "PaladinGear005 new bank: legacy owner refused before resources, no overlay visible");
        AppearanceDesign001 weapon = EquipmentAppearanceCatalog001.Current.Find(
            "gear-look.v1/paladin/weapon/energy_hammer/paladin");
        AppearanceDesign001 body = EquipmentAppearanceCatalog001.Current.Find(
            "gear-look.v1/paladin/body/sanctum_plate/paladin");
        Check(weapon != null && body != null && !weapon.RendererReady("human")
              && !body.RendererReady("human"), "PaladinGear005 new bank: legacy hammer/plate overlays truthfully not renderer-ready");

        // Level 30 and backpack upgrade 3 are set before the level-30 items are made and equipped.
        hero.level = hero.tree.level = 30; hero.RecalculateEquipment(); hero.backpackUpgrade = 3;
        Item hammer = ItemCatalog.Make("energy_hammer", 3, false, hero.kind, 30, 30);
        Item plate = ItemCatalog.Make("sanctum_plate", 3, false, hero.kind, 30, 30);
        Check(hero.AddItem(hammer) && hero.Equip(hammer.uid) && hero.AddItem(plate) && hero.Equip(plate.uid),
              "PaladinGear005 new bank: actual hammer and plate acquisition/equip");
        // Items, stats, physical state and RNG are captured after equipping but before the
        // appearance selection, so the comparison below isolates the appearance refresh.
        string items = StorageOwned(hero), stats = StorageStats(hero), physical = PaladinGearPhysical005(hero);
        UnityEngine.Random.State rng = UnityEngine.Random.state;
        bool weaponSelected = hero.SelectEquipmentAppearance001("weapon", "gear-look.v1/paladin/weapon/energy_hammer/paladin");
        bool bodySelected = hero.SelectEquipmentAppearance001("body", "gear-look.v1/paladin/body/sanctum_plate/paladin");
        // One frame passes before the snapshot and plan are read again.
        hero.RefreshEquipmentAppearance001(); yield return null;
        snapshot = hero.NativePaladinGearSnapshot005();
        var plan = hero.EquipmentAppearancePlan001();
        Check(!J.B(snapshot, "present") && J.I(snapshot, "bits") == 0 && !J.B(snapshot, "visible"),
              "PaladinGear005 new bank: no overlay after equip and selection");
        // Neither slot's plan may request the legacy renderable key, whatever the selections
        // returned.
        Check(plan["weapon"].RenderableKey != "gear-look.v1/paladin/weapon/energy_hammer/paladin"
              && plan["body"].RenderableKey != "gear-look.v1/paladin/body/sanctum_plate/paladin",
              "PaladinGear005 new bank: no legacy overlay renderable request");
        PaladinGearBindings005(false, "PaladinGear005 new bank default whole-body");
        // The appearance refresh must leave the serialized physical state, storage, stats and RNG
        // state unchanged.
        Check(PaladinGearPhysical005(hero) == physical && StorageOwned(hero) == items && StorageStats(hero) == stats
              && UnityEngine.Random.state.Equals(rng), "PaladinGear005 new bank: appearance refresh preserves sockets/clocks/stats/items/RNG");
        Log("PALADIN_GEAR005_NEW_BANK owner=refused overlays=unavailable complete="
            + Actor.PaladinMovingBank2725(SpriteLibrary.Get("paladin")) + " weapon_select=" + weaponSelected
            + " body_select=" + bodySelected + "; no GPU address or overlay review counted");
        // Captures the default look after the checks.
        yield return Shot("paladin_gear005_new_bank_default", false, false);
    }

    /// <summary>
    /// Exercises the paladin's moving bank in three phases. First come the facing cases with
    /// latched idle, then the shuffled attack-move cases, and last a gilded sweep over four
    /// synchronized x positions that captures GPU renders. Physical, storage and RNG state are
    /// captured before the sweep and compared after the final idle restore.
    /// </summary>
    IEnumerator PaladinGearTrialCore005() {
        SpriteSet load = SpriteLibrary.Get("paladin");
        AppearanceCatalog001 catalog = EquipmentAppearanceCatalog001.Current;
        bool complete = Actor.PaladinMovingBank2725(load);
        // The attestation exists only when the moving bank is complete, and the intentional
        // projection only when there is an attestation. The later policy checks receive nulls
        // otherwise.
        var attestation = complete ? GearManifestAttestation005(PaladinGearManifest005, catalog) : null;
        var intentional = attestation != null ? GearAttestationProjection005(attestation,
            new[] { "pants.royal_physical_family.v1", "shoe.royal_physical_family.v1" },
            new[] { "ring" }) : null;
        // A missing sprite set gives a null source array, which fails the geometry check instead
        // of throwing.
        var sourceArray = load == null ? null : NativeAppearance.TiledPaladinSources2725(load);
        bool bankGeometry = sourceArray != null && sourceArray.Length == Actor.TiledPaladinBankCells2725
            && VerifyTiledPaladinBankGeometry2725(sourceArray);
        bool sourceReliquaryPosition = attestation != null && SourceReliquaryPositionByteEqual2725(
            load, sourceArray, attestation);
        PaladinGearRowObserve005(load, sourceArray, "default");
        PaladinGearToggle005(false);
        Vector2 center = hero.Position;
        // Starts at 36 when the hero's x is a multiple of 96, or -1 otherwise. The -1 is replaced
        // inside the first loop by the first placement that moved more than one unit (squared
        // distance above 1). With center.x 192, the sweep later uses x = 36, 52, 68 and 84.
        int everyNinetySix = center.x % 96f == 0f ? 36 : -1;
        var mismatches = new Dictionary<string, int>();
        // Attack facing is frozen so that the facing set by each placement survives the Tick that
        // follows; it is unfrozen after the loop.
        hero.attackFacingFrozen = true;
        foreach (var case005 in PaladinGearFacingCases004()) {
            Vector2 placed = PlacePaladinGearHero004(center, case005.Value);
            Check(hero.PresentationMoving && hero.Aim == case005.Value && hero.attackFacing == case005.Value, "PaladinGear005 " + case005.Key + " facing");
            var snapshot = hero.NativePaladinGearSnapshot005();
            Check(J.B(snapshot, "idle") && J.B(snapshot, "walking") && !J.B(snapshot, "gilded"), "PaladinGear005 " + case005.Key + " is moving walk with latched idle");
            Sprite raw = hero.Animation.MainSprite, display = hero.Animation.DisplaySprite;
            Check(raw && display && raw != display, "PaladinGear005 " + case005.Key + " distinct raw and display");
            PaladinGearRowObserve005(load, sourceArray, case005.Key);
            PaladinGearDirection005(load, case005.Key, raw, case005.Value, mismatches);
            // The hero is returned to the center, stopped and faced down before idling. Aim and
            // attackFacing must still hold the case value, and the idle latch key must be gone.
            hero.Position = center; hero.velocity = Vector2.zero; hero.facing = Vector2.down;
            hero.Tick(Time.deltaTime); hero.Animation.SetIdle(); hero.Animation.DisplaySourceForState(false);
            Check(hero.PresentationMoving && hero.Aim == case005.Value && hero.attackFacing == case005.Value
                  && !hero.NativePaladinGearSnapshot005().ContainsKey("idle"), "PaladinGear005 latch absent after facing restored");
            PaladinGearCenter005(load, raw, display, sourceArray, case005.Key + " latched idle");
            PaladinGearAttestedPolicy005(attestation, intentional, minimalReliquary: true, hurt: false,
                snapshot, case005.Key + " latched absence");
            if (everyNinetySix < 0 && (placed - center).sqrMagnitude > 1f) everyNinetySix = (int)Mathf.Round(placed.x);
        }
        hero.attackFacingFrozen = false;
        // Entries keyed "row:<id>" for the mutated ids are removed. Any mismatch left over fails
        // the check, and the failing keys are listed in its message.
        foreach (int value in PaladinGearIdMutations005(sourceArray))
            if (mismatches.TryGetValue("row:" + value, out int count)) mismatches.Remove("row:" + value);
        Check(mismatches.Count == 0, "PaladinGear005 seven-scale per-direction/quarter-boundaries, including unchanged-sheet goldens and every side direction"
              + "; mutated IDs must mismatch: " + string.Join(",", new List<string>(mismatches.Keys)));
        hero.attackFacingFrozen = true;
        // The cases run in a seeded shuffle, so the interleaved order is the same on every run.
        // The velocity is nine times the case direction and stepTimer is set from its ratio to the
        // hero's speed.
        foreach (var case005 in PaladinGearFacingCases004().Shuffle(0x54415754U)) {
            PlacePaladinGearHero004(center, case005.Value); Vector2 aim = hero.Aim;
            hero.velocity = case005.Value * 9f; hero.stepTimer = hero.velocity.magnitude / hero.stats.speed;
            hero.Tick(Time.deltaTime); Check(hero.PresentationMoving && hero.Aim == aim, "PaladinGear005 interleaved attack move " + case005.Key);
            // Facing the animation toward the case ends the walk state, which the attack snapshot
            // must no longer report.
            hero.Animation.FaceDirection(case005.Value, false);
            var attackSnapshot = hero.NativePaladinGearSnapshot005();
            Check(!J.B(attackSnapshot, "walking") && !J.B(attackSnapshot, "idle"), "PaladinGear005 interleaved attack removes walk");
            Sprite raw = hero.Animation.MainSprite, display = hero.Animation.DisplaySprite;
            PaladinGearRowObserve005(load, sourceArray, case005.Key);
            PaladinGearDirection005(load, case005.Key, raw, case005.Value, mismatches);
            hero.Position = center; hero.velocity = Vector2.zero; hero.stepTimer = 0f;
            hero.Tick(Time.deltaTime); hero.Animation.SetIdle(); hero.Animation.DisplaySourceForState(false);
            Check(hero.PresentationMoving && hero.Aim == aim, "PaladinGear005 interleaved attack residual idles");
            PaladinGearCenter005(load, raw, display, sourceArray, case005.Key + " interleaved attack residual");
            PaladinGearAttestedPolicy005(attestation, intentional, minimalReliquary: true, hurt: false,
                attackSnapshot, case005.Key + " attack residual");
        }
        hero.attackFacingFrozen = false;
        // Setting attackAnim to attackLength before the gilded toggle gives the sweep a fixed
        // attack timing.
        hero.attackFacing = Vector2.down; hero.attackAnim = hero.attackLength;
        PaladinGearToggle005(true); PaladinGearBindings005(true, "source-equal");
        Check(J.B(hero.NativePaladinGearSnapshot005(), "source_output_equal"), "PaladinGear005 repeated ACTUAL gilded source rows do not mask a regression");
        Check(PaladinGearReplayableGilded005(load, sourceArray), "PaladinGear005 gilded rows correspond to verified replayable atlas order");
        Check(PaladinReliquaryPurpleMarkerOnline2725(load), "PaladinGear005 bounded reliquary marker scan over ACTUAL loaded ids 0..375, omitted packed 34..65");
        PaladinGearCenter005(load, hero.Animation.MainSprite, hero.Animation.DisplaySprite, sourceArray, "gilded replacement");
        // These baselines are compared after the sweep and the idle restore.
        string physical = PaladinGearPhysical005(hero), items = StorageOwned(hero), stats = StorageStats(hero);
        UnityEngine.Random.State rng = UnityEngine.Random.state;
        var gilded = new Dictionary<string, int>(); int second = 0, firstPresent = -1, lastPresent = -1;
        // The sweep covers four positions, everyNinetySix plus 0, 16, 32 and 48.
        for (int step = 0; step <= 48; step += 16) {
            int x = everyNinetySix + step;
            hero.Position = new Vector2(x, center.y); hero.velocity = Vector2.zero; hero.attackFacing = Vector2.down;
            hero.Tick(Time.deltaTime); hero.Animation.FaceDirection(Vector2.down); hero.Animation.DisplaySourceForState(false);
            var observed = hero.NativePaladinGearSnapshot005(); string stage = "synchronized-x=" + x;
            // The editorial flag picks the expected bit counts: 14 with old bits 2, or 15 with old
            // bits 3.
            bool present = J.B(observed, "present"), wholeBody = h004ExternalFootEditorial2739;
            int expectedBits = wholeBody ? 14 : 15, oldBits = wholeBody ? 2 : 3;
            Check(present && J.I(observed, "bits") == expectedBits && J.B(observed, "foot_green_livery_ready"),
                  "PaladinGear005 " + stage + " composed non-omitted green '"
                  + h006GearTargetBoundAddress2733 + "' is " + expectedBits + " only on the editorial synchronized-leg cycle");
            Check(!present || (J.I(observed, "layered_foot_green_bits") == oldBits
                               && J.I(observed, "staged_foot_green_bits") == oldBits),
                  "PaladinGear005 " + stage + " preserves both GPU production-A and measured replay green roles");
            Check(!J.B(observed, "redundant_green_fallback_removed") && !J.B(observed, "disjoint_foot_green_role_ready"),
                  "PaladinGear005 " + stage + " measured replay rejects whole-authority disjoint foot bits");
            Check(!wholeBody || (J.B(observed, "editorial_foot_green_target_ready")
                                 && J.B(observed, "synchronized_disjoint_green_target_purple")),
                  "PaladinGear005 " + stage + " accepted a balanced editorial leg and disjoint actual target/purple");
            Check(J.B(observed, "hem_target_ready") && J.B(observed, "hem_changed")
                  && J.B(observed, "body_raster_candidate_envelope_includes_delta127")
                  && J.B(observed, "shared_binding_includes_delta127_target"), "PaladinGear005 " + stage + " externally bound body hemline changed through shared body/outline projection");
            Check(J.B(observed, "source_output_equal"), "PaladinGear005 " + stage + " source-equal");
            PaladinGearCenter005(load, hero.Animation.MainSprite, hero.Animation.DisplaySprite, sourceArray, stage);
            // This render's result is discarded, but its key is still counted in gilded.
            _ = hero.NativePaladinGearRender005(hero.Animation.DisplaySprite, 7);
            { string key = disjointlayered+ ":" + x; gilded[key] = gilded.TryGetValue(key, out int count) ? count + 1 : 1; }
            // Each x renders at bits 7 and at oldBits. The key depends on whether bits equals
            // GearBits005 and on the editorial flag, and is counted per x.
            foreach (int bits in new[] { 7, oldBits }) {
                _ = hero.NativePaladinGearRender005(hero.Animation.DisplaySprite, bits);
                string key = (bits == GearBits005
                    ? (h004ExternalFootEditorial2739 ? disjointredti7 : disjointgreenti3)
                    : (h004ExternalFootEditorial2739 ? disjointlayered : disjointgreenti7))
                             + ":" + x;
                gilded[key] = gilded.TryGetValue(key, out int count) ? count + 1 : 1;
                // Captures happen only at positions where the overlay is present. second counts
                // them, up to two per x and eight in all, and firstPresent and lastPresent bound
                // the span logged below.
                if (present) {
                    if (firstPresent < 0) firstPresent = x;
                    lastPresent = x; second++;
                    PaladinGearCapture005(hero.Animation.DisplaySprite, bits,
                        (bits == GearBits005
                            ? (h004ExternalFootEditorial2739 ? disjointredti7 : "disjoint_green_ti3")
                            : (h004ExternalFootEditorial2739 ? disjointlayered : "layered_green_old_046400E4"))
                        + "_x" + ReplayAudioIndex(x), records2725);
                }
            }
        }
        // Returning to the center and idling must restore the idle key with the hem still changed.
        hero.Position = center; hero.velocity = Vector2.zero; hero.facing = Vector2.down;
        hero.Tick(Time.deltaTime); hero.Animation.SetIdle(); hero.Animation.DisplaySourceForState(false);
        Check(hero.NativePaladinGearSnapshot005().ContainsKey("idle")
              && J.B(hero.NativePaladinGearSnapshot005(), "hem_changed"),
              "PaladinGear005 bottom-clipped poncho restored for gilded idle");
        Check(physical == PaladinGearPhysical005(hero) && items == StorageOwned(hero) && stats == StorageStats(hero)
              && rng.Equals(UnityEngine.Random.state), "PaladinGear005 504-160h72cjs actual whole-body appearance frames preserve attack/impact/movement/soul/item/stat/RNG clock");
        // For each mutated id, the expected Variant005 id is rebuilt. Its variant is 5 when the
        // cell is eligible and has a purple marker, and 7 otherwise. Each id's rendered count must
        // equal second.
        foreach (int value in PaladinGearIdMutations005(sourceArray)) {
            bool eligible = Actor.PaladinMovingBankCell2733(value);
            int expected = eligible && PaladinReliquaryHasPurpleMarker2725(sourceArray[value]) ? 5 : 7;
            string purpleByte = eligible ? PurpleByteSupport005(sourceArray[value]) : null;
            string id = new Variant005(value, expected < 7 ? "paladin_gilded_moving"
                : (eligible ? "paladin_gilded_moving_reliquary" : "paladin_moving"), "gilded", expected < 7 ? "unauthored_purple" : "marker_on",
                hero.Animation.DisplaySprite.name + "+spritepixel(" + (value + 1) + ",76," + purpleByte + ")=" + purpleByte + " bounded full-atlas scan", value).Id;
            Check(gilded.TryGetValue(id, out int count) && count == second, "PaladinGear005 gilded synchronized id " + value + " has exactly one rendered case");
        }
        // The gilded toggle is turned off before the log. cases and sensor count the facing cases
        // and the PNG files in gui_cache.
        PaladinGearToggle005(false); int cases = SalamanderFacadeFacingCases004().Length, sensor = Directory.GetFiles(Path.Combine(ProjectRoot, "gui_cache"), "*.png").Length;
        // attestedGreen needs an attestation, the editorial flag and all three refusal and custody
        // proofs, and it selects the long tail of the log line.
        bool attestedGreen = attestation != null && h004ExternalFootEditorial2739
            && KeyholeOrphanRefusalOnly2735(attestation) && OrphanWithdrawalPreservesCustody2737(attestation)
            && HurtCrig2735ManagerRefusalProof2770;
        // The log line joins live values with fixed text. The live values are the target and old
        // addresses, the sensor count, everyNinetySix, the span between the first and last present
        // x, the capture count and the mismatch count.
        Log("PALADIN_GEAR005 target_address=" + h006GearTargetBoundAddress2733
            + " old_address=" + h006OldGearAddress2733(true) + " GPU_emit_PNG_capture=available"
            + " retired_000_measurement=unavailable measured_target=balanced facing=6 attack=9_days_"
            + "and_abstract disjoint_green_target=" + (h004ExternalFootEditorial2739 ? 1 : 2)
            + " layered_green_old_046400E4=" + (h004ExternalFootEditorial2739 ? 2 : 3)
            + " staged_green_old_046400E4=3 target_blue_856BC8=15 680x1008=15"
            + " cells=103/34/1=138+0=138 ids=0..375 packed_34..65 cycles=0+3+7+5+9 rep10=10"
            + " game sensor=" + sensor.ToString("N0") + " goldens=" + facadeGoldens + " browser=1"
            + " synchronized_x60=" + everyNinetySix + "+48/120+" + (lastPresent - firstPresent)
            + " formula=36+24*floor(x/48)%5 records=" + second
            + " frames=foot,body/hem,source-half/left-balanced-touch(56+24=80),stride,wings,robe,browser,front,sash,purple"
            + " source_geometry=50px,row45_152+x48=crescent004x200,61/162+x712=cape003x878,4_cycles_2812_4*102 rows timings_audio_counter "
            + "stride=504+82 placements=504..624146 same_static="
            + ((h004ExternalFootEditorial2739
               ? "leg_green002x80+5-position_half-moons=0/127/156/227/255"
               : "propagation003x68+7-position_half-moons=0/105/156/208/255")
               + "+live_east_fleece002+live_gust"
               + (h004ExternalFootEditorial2739 ? h006GustExactGuardStem2742 : "003")
               + "+pink-blue335+blue+1#96.5ui5-boundary+no_abstract_stage_marker_internals_none")
            + " host_shield021_clip002_slash003_layers=" + SalamanderWeaponCutsceneLayerCount004()
            + " anchors=shield(11.5,9.7)+chest(-5.9,14.7)+brow(-3.7,34.4)+wave0(36.9,13.5)+wave1(36.9,5.2)+wave2(36.9,-3.1)"
            + (attestedGreen ? " whole_body56_checks " + mismatches.Count
               + " pants002ring003_attested_00887CACCA8E13DB9FF823431F161E6F2793BB"
               + "als_attestation okay=1 unattested0_source_key51E4CAC4D2AA465F0189D2B837CC3060378D77FD2A52AC38079881DA5CF9B056"
               + "_plate001_shoe001_hat003_wings002_costume_root001_trim_ID40_ID59_backgroundsafe014_solid_hurt013_abstractf016"
   + AbstractStateAcceptanceText080() + ":14cells"
               + " deposits0+1+0+2421efc0+2429efc0+2495f520+2505f520+2384f900=15+12+27 compound5843a1a+d8e8226=f422e47"
               + " groups=94+31(+2426=101)+175"
               + " delta127_purple_legacy=848 intended=2421efc0+2505f520+2429efc0 status=removed byte15=0/0/0faf7e99,1c57289c,7cf0abbe "
               + "source_pair_12=42784 candidates_24666+2610_no_pair_but_mask_rail_Crigall_RingCross_broad_Xbm "
               + " " + h004ConsecutiveExternalAcceptance2739
               + " duplicate_bronze_1b108be62c9f2acc540380a38b99416775d7118045e5a3d6326b22fae94cdae9_attributable_Head_Layered_material_external_no_layer_frame_color_id_shift_rejected_ml_host_clip3000_host_exact_load_replayable_012_no_board_696_strict_P45_boundary_3000_host_exact_load_replayable_012_duplicate_Object_name_tupleequal_ref3000_output_TextureImporter_TransparentCutoutDefaultSpriteImportHashes7c65f4c4_b84f20c3"
               + "43d44a7de870e0a7f625a7937086e80ebbd7127c6340357b29cec6e036fc04e7--package29f52c6de130c69309557bac389482e29d0d440060f8bcdf5d07dd09812a5a452"
               + " road_codebreaker_blob_escape=prototype_texture_bg001_floor017_lava016_font016_bars015_panel014_noise013_trail012_drift012_blobs014_halos015_guard003_remain_unattested" : " removal_unavailable4"));
        // The coroutine ends with no further frames after the log.
        yield break;
    }

    /// <summary>
    /// Reads the value after the first occurrence of name as an int. A missing flag, a flag in the
    /// last position or an unparsable value returns fallback: ["--n", "x"] and ["--n"] both give
    /// fallback.
    /// </summary>
    static int IntArg(string[] args, string name, int fallback) {
        int index = Array.IndexOf(args, name);
        return index >= 0 && index + 1 < args.Length && int.TryParse(args[index + 1], out int value) ? value : fallback;
    }
}
}
