/*
 * Test-fixture helpers for the Game partial class. They turn floats and textures into dictionary
 * records and read values from automation arguments. Combat fixtures place the hero against an
 * echo, press or fire, tick at 60 Hz and measure the echo's hp drop or landed-release count. HUD
 * checks read private Hud fields by reflection, test rendered rects against an inset safe area,
 * and restore fixture rects afterwards. Nested static plans parse the Darius and Bitsy
 * command-line selectors and map a frame number at 30, 60 or 120 fps to a scripted input segment
 * in tenths of a second. Most instance helpers take a ref scope struct carrying the shared fixture
 * state.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Runtime.InteropServices;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace SeltaVik {
public partial class Game : MonoBehaviour {
    /// <summary>
    /// bits32 reinterprets the float's raw bytes as an int through a byte round trip, so exact
    /// values can be compared even where text differs; for example 1f gives 1065353216. roundtrip
    /// uses "R" with the invariant culture so the text parses back to the same float on any locale.
    /// finite is false for NaN and for either infinity.
    /// </summary>
    internal static object FloatRecord(float value) {
        return new Dictionary<string, object> { { "bits32", BitConverter.ToInt32(
            BitConverter.GetBytes(value), 0) }, { "roundtrip", value.ToString("R",
            System.Globalization.CultureInfo.InvariantCulture) }, { "finite", !float.IsNaN(value) &&
            !float.IsInfinity(value) } };
    }

    /// <summary>
    /// A null texture yields a null record rather than a dictionary. mips is filled only when the
    /// texture is a Texture2D and is null otherwise; the (object) cast lets both ternary branches
    /// share a type.
    /// </summary>
    internal static object TextureRecord(Texture value) {
        if (value == null) return null;
        Texture2D tex = value as Texture2D;
        return new Dictionary<string, object> { { "entity64", EntityHex(value) }, { "name",
            value.name }, { "type", value.GetType().FullName }, { "width", value.width },
            { "height", value.height }, { "filter", value.filterMode.ToString() },
            { "wrap", value.wrapMode.ToString() }, { "mips", tex != null ? (object)tex.mipmapCount
            : null } };
    }


    /// <summary>
    /// Returns true only when every check passes. The scope kind must not be inferno, the echo must
    /// exist and not be unlocked, and the recorded commit_id must equal scope.commitment. The JSON
    /// of the hero snapshot, campaign progression and endgame prefs must match the stored strings,
    /// and the protected file count must match. &amp;&amp; short-circuits, so a failing early test
    /// skips the costlier serialisation.
    /// </summary>
    bool ProtectStateUnchanged(ref ga scope) {
        bool s = !CampaignProgression.IsInferno(scope.kind) && scope.echo != null &&
            !CampaignProgression.EchoUnlocked(scope.kind, scope.echo.Id) &&
            J.S(CampaignProgression.Record(scope.kind), "commit_id", "") == scope.commitment && Json.Write(hero.Snapshot()) == scope.full && Json.Write(Prefs.campaignProgression) == scope.progression && Json.Write(Prefs.endgame) == scope.account && NgProtectFiles001(ngFile001).Count == scope.files.Count;
        // The count comparison above catches added or removed files, and this loop catches changed
        // ones. &= keeps hashing every file after a mismatch, but the result stays false.
        foreach (KeyValuePair<string, string> kv in scope.files) s &= NgFileHash001(kv.Key) == kv.Value;
        return s; }

    // --- automation argument helpers ---
    static string ArgString(string key, string fallback, ref gc scope) {
        // Only the first occurrence of key counts, and its value is the next token. For args
        // {"--seed","7"} this returns "7". A key that is absent or is the last token returns
        // fallback.
        int i = Array.IndexOf(scope.args, key);
        return i >= 0 && i + 1 < scope.args.Length ? scope.args[i + 1] : fallback;
    }

    /// <summary>
    /// Unlike ArgString, this separates an absent key from a bad value. An absent key quietly
    /// returns fallback.
    /// </summary>
    static int ArgInt(string key, int fallback, ref gc scope) {
        int i = Array.IndexOf(scope.args, key);
        if (i < 0) return fallback;
        int v;
        // A key with no following token or a non-integer value, such as "--n","x", also returns
        // fallback but clears scope.numbersValid so the caller can reject the run.
        if (i + 1 >= scope.args.Length || !int.TryParse(scope.args[i + 1], out v)) {
            scope.numbersValid = false;
            return fallback;
        }
        return v;
    }

    /// <summary>
    /// Looks up the south-facing clip by suffixing the state, so "walk" reads "walk_S". A missing
    /// clip counts as 0 frames.
    /// </summary>
    static int SouthFrameCount(string state, ref bf scope) {
        Clip c; return scope.@set.clips.TryGetValue(state + "_S", out c) ? c.frames.Length : 0;
    }

    /// <summary>
    /// Toward fires left from 12 units east of the echo; otherwise it fires right, away from the
    /// echo, from 30 units east. The shot is created between SideOpReleaseEnter and
    /// SideOpProvenanceExit, and the token from the first call is handed back to the second.
    /// </summary>
    Projectile ShootAtEcho(int slot, bool toward, ref bs scope) {
        Vector2 start = scope.echo.Position + new Vector2(toward ? 12f : 30f, 0f);
        int granted = SideOpReleaseEnter(slot);
        Projectile s = Shoot(start, toward ? Vector2.left : Vector2.right, 1000f, false, 0,
            false, hero.kind);
        SideOpProvenanceExit(granted);
        return s; }

    /// <summary>
    /// The result is the echo's hp drop across the ticks, so any other damage the echo takes in
    /// that window is counted too. 240 steps cover 4 simulated seconds.
    /// </summary>
    float ProjectileDamage(Projectile shot, ref bs scope) {
        float before = scope.echo.hp;
        // This steps at 60 Hz until the shot deactivates or 240 steps pass, so a miss
        // reports 0.
        for (int i = 0; i < 240 && shot.active; i++) shot.Tick(1f / 60f);
        return before - scope.echo.hp; }

    /// <summary>
    /// Applies a fixed 1000 of the given type, "physical" when omitted, from the hero's position.
    /// The call sits inside the same enter/exit bracket as ShootAtEcho. It returns how much of that
    /// actually came off hp.
    /// </summary>
    float DirectDamage(int slot, [Optional, DefaultParameterValue("physical")] string type, ref bs scope) {
        float before = scope.echo.hp;
        int granted = SideOpReleaseEnter(slot);
        scope.echo.TakeDamage(1000f, hero.Position, false, type);
        SideOpProvenanceExit(granted);
        return before - scope.echo.hp; }

    /// <summary>
    /// The three predicates are identical negations of SideOpEligible and differ only by name.
    /// </summary>
    bool RejectsSideOpA(Dictionary<string, object> m) { return !SideOpEligible(m); }
    bool RejectsSideOpB(Dictionary<string, object> m) { return !SideOpEligible(m); }
    bool RejectsSideOpC(Dictionary<string, object> m) { return !SideOpEligible(m); }

    /// <summary>
    /// The position is set first because facing and attackFacing are derived from the new position.
    /// The hero stands at the walkable point nearest to 90 units west of the echo. Auto-aim,
    /// facing, attack facing and aim target then all point at the echo.
    /// </summary>
    void FaceEcho(ref cl scope) {
        hero.Position = world.NearestWalkable(scope.echo.Position + new Vector2(-90f, 0f),
            hero.radius);
        autoAim = scope.echo.Position;
        hero.facing = hero.attackFacing = (scope.echo.Position - hero.Position).normalized;
        hero.aimTarget = scope.echo.Position;
    }

    /// <summary>
    /// Reach is 105 plus the echo's HitRadius, so a hit radius of 20 allows a distance up to 125. A
    /// facing dot of at least .25 means roughly within 75 degrees of straight at the echo. Sight, a
    /// clear body and a living hero are also required. The result is recorded through Check with
    /// the measured values and also returned.
    /// </summary>
    bool CheckFixture(string what, ref cl scope) {
        float dist = Vector2.Distance(hero.Position, scope.echo.Position);
        float facing = Vector2.Dot(hero.facing.normalized, (scope.echo.Position - hero.Position).normalized);
        bool sight = world.ClearSight(hero.Position, scope.echo.Position);
        bool body = world.BodyClear(hero.Position, hero.radius);
        bool ok = dist <= 105f + scope.echo.HitRadius && facing >= .25f && sight && body &&
            !hero.dead;
        Check(ok, "FIXTURE " + what + " starts body-valid: body-clear, in reach, facing " +
            "and in sight of the echo (d=" + dist.ToString("0") + " dot=" +
            facing.ToString("0.00") + " sight=" + sight.ToString() + " body_clear=" +
            body.ToString() + ")");
        return ok;
    }

    // Sustain the real press until BasicAttack/Cast accept it, reporting
    // whether the press is ever accepted (started).
    bool PressUntilAccepted(int slot) {
        // A negative slot means the basic attack. One frame is ticked between tries, so the press
        // is held for up to 120 frames, 2 simulated seconds, before giving up.
        for (int tries = 0; tries < 120; tries++) {
            if ((slot < 0 ? hero.BasicAttack() : hero.Cast(slot))) return true;
            hero.Tick(1f / 60f); } return false; }

    /// <summary>
    /// Returns -1 when the press never starts, which keeps it apart from a started swing that
    /// landed 0. After acceptance it ticks 90 frames (1.5 s), then counts new landed releases on
    /// the mirror. The log also reports raw contacts, which can differ from the counted releases.
    /// </summary>
    int SwingCounted(int slot, string what, ref cl scope) {
        FaceEcho(ref scope); CheckFixture(what, ref scope);
        int landedBefore = scope.mirror.LandedReleases;
        int contactBefore = hero.cbConnects;
        if (!PressUntilAccepted(slot)) {
            Log("SIDEOP_CB_SWING what=" + what + " slot=" + slot.ToString() +
                " started=False fixture_only=1"); return -1; }
        for (int i = 0; i < 90; i++) hero.Tick(1f / 60f);
        int counted = scope.mirror.LandedReleases - landedBefore;
        Log("SIDEOP_CB_SWING what=" + what + " slot=" + slot.ToString() + " counted=" +
            counted.ToString() + " contacts=" + (hero.cbConnects - contactBefore).ToString() +
            " d=" + Vector2.Distance(hero.Position, scope.echo.Position).ToString("0") +
            " facing_dot=" + Vector2.Dot(hero.facing.normalized,
            (scope.echo.Position - hero.Position).normalized).ToString("0.00") + " auto_aim=" +
            autoAim.HasValue.ToString() + " fixture_only=1"); return counted; }

    /// <summary>
    /// failures is cumulative across the run. A failure recorded before this call also makes the
    /// early returns fire and the final result false.
    /// </summary>
    bool CheckTouchCompact(string context) {
        TouchHud touch = TouchHud.Instance;
        Check(touch != null, "story322 real TouchHud exists at " + context);
        if (failures > 0) return false;

        // Exercise one production lifecycle pass.
        touch.Poll();
        // The private compact field is read by reflection, and the Check below guards the bool
        // cast at the GetValue line against a missing or retyped field.
        FieldInfo compact = typeof(Hud).GetField("compact",
            BindingFlags.Instance | BindingFlags.NonPublic);
        Check(compact != null && compact.FieldType == typeof(bool),
            "story322 actual Hud compact field is observable at " + context);
        if (failures > 0) return false;
        bool actual = (bool)compact.GetValue(hud);
        bool expected = touch.MobileLayout;
        Check(storyCaptureBot016 != null &&
            object.ReferenceEquals(Controls.Bot, storyCaptureBot016),
            "story322 production Poll retains diagnostic Bot ownership at " +
            context);
        // Compares after Poll, so the value reflects the layout chosen in that production pass.
        Check(actual == expected,
            "story322 actual Hud compact matches MobileLayout at " + context);
        UnityEngine.Debug.Log("STORY322_INPUT395 context=" + context +
            " mode=" + mode.ToString() + " mobile_layout=" +
            expected.ToString() + " hud_compact=" + actual.ToString());
        return failures == 0;
    }

    object LabelFieldValue(KeyValuePair<string, System.Reflection.FieldInfo> pair) {
        return pair.Value.GetValue(labels); }

    /// <summary>
    /// The name must be an existing private instance field of Hud; otherwise GetField returns null
    /// and the GetValue call throws.
    /// </summary>
    object HudFieldValue(string n) {
        return typeof(Hud).GetField(n, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(hud); }

    /// <summary>
    /// Works inside the safe area inset by 8 on every side. A flow fits if it has a lane above or
    /// below the hero body spanning the inset width, or a lane left or right of it spanning the
    /// inset height. The 1-unit margins stop it touching the body, and .25 absorbs rounding.
    /// Example: inset y range 8..592, hero body y 250..350, slot0 height 100: the lower lane is
    /// min(249,592)-8 = 241 ≥ 99.75, so it passes if the width fits.
    /// </summary>
    static bool FlowAvoidsHero(Rect slot0, ref cu scope) {
        float left = scope.safe.xMin + 8f, right = scope.safe.xMax -
            8f, bottom = scope.safe.yMin + 8f,
            top = scope.safe.yMax - 8f;
        bool widthFits = right - left >= slot0.width - .25f;
        bool heightFits = top - bottom >= slot0.height - .25f;
        // A flow may avoid the hero with either bounded lane or an extreme
        // safe edge; it may not enter, touch or cross the hero body.
        return widthFits && (Mathf.Min(scope.heroBody.yMin - 1f, top) - bottom >=
            slot0.height - .25f || top - Mathf.Max(scope.heroBody.yMax + 1f, bottom) >=
            slot0.height - .25f) || heightFits && (Mathf.Min(scope.heroBody.xMin - 1f, right) -
            left >= slot0.width - .25f || right - Mathf.Max(scope.heroBody.xMax + 1f, left) >=
            slot0.width - .25f); }

    /// <summary>
    /// The inset is 7.74 instead of the strict 8, a .26 tolerance. A rect edge 7.8 from the safe
    /// edge passes here but fails InsideSafeStrict.
    /// </summary>
    static bool InsideSafeLoose(Rect insideRect4448, ref cu scope) { return insideRect4448.xMin >= scope.safe.xMin +
        7.74f && insideRect4448.xMax <= scope.safe.xMax -
        7.74f && insideRect4448.yMin >= scope.safe.yMin +
        7.74f && insideRect4448.yMax <= scope.safe.yMax -
        7.74f; }

    static bool InsideSafeStrict(Rect strictRect4448, ref cu scope) { return strictRect4448.xMin >= scope.safe.xMin +
        8f && strictRect4448.xMax <= scope.safe.xMax - 8f &&
        strictRect4448.yMin >= scope.safe.yMin + 8f && strictRect4448.yMax <=
        scope.safe.yMax - 8f; }

    /// <summary>
    /// fixtureState4448 must be index-aligned with fixtureRects4448, holding anchored position,
    /// size delta and active flag. Size is restored before position, and activation last.
    /// </summary>
    static void RestoreFixtureRects(ref cu scope) { for (int i = 0; i < scope.fixtureRects4448.Length; i++) {
        scope.fixtureRects4448[i].sizeDelta = scope.fixtureState4448[i].Item2;
        scope.fixtureRects4448[i].anchoredPosition = scope.fixtureState4448[i].Item1;
        scope.fixtureRects4448[i].gameObject.SetActive(scope.fixtureState4448[i].Item3); } }

    /// <summary>
    /// Works in two passes because resizing around the pivot moves the min corner. It resizes by
    /// the rendered pixel error divided by scale to convert into local units, re-measures, then
    /// shifts so xMin/yMin land on the target. Example: scale 2, target width 200, rendered 180
    /// gives sizeDelta.x += 10.
    /// </summary>
    static void FitCard(RectTransform fitCard4448, float fitX4448, float fitY4448, float fitW4448, float
        fitH4448, ref cu scope) { Rect actual = Hud.DesktopBounds3162(fitCard4448);
        fitCard4448.sizeDelta += new Vector2((fitW4448 - actual.width) / scope.scale, (fitH4448 -
            actual.height) / scope.scale); actual = Hud.DesktopBounds3162(fitCard4448);
        fitCard4448.anchoredPosition += new Vector2((fitX4448 - actual.xMin) / scope.scale, (fitY4448 -
            actual.yMin) / scope.scale); }

    /// <summary>
    /// Appends one record with the rendered center, bounds as [x, y, width, height], and visibility
    /// taken from activeInHierarchy.
    /// </summary>
    static void AddGeometryEntry(RectTransform rect, string name, ref cw scope) { Rect bounds = Hud.RenderedBounds(rect);
        scope.entries.Add(new Dictionary<string, object> { { "name", name }, { "center",
            new List<object> { bounds.center.x, bounds.center.y } }, { "bounds", new List<object>
            { bounds.x, bounds.y, bounds.width, bounds.height } }, { "visible",
            rect.gameObject.activeInHierarchy } }); }

    void CheckPotionMarkers(string state, ref cz scope) {
        // Forces a layout pass first so RenderedBounds measure the current state rather than a
        // stale frame.
        Canvas.ForceUpdateCanvases();
        Rect panelBounds = Hud.RenderedBounds(scope.panel), barBounds = Hud.RenderedBounds(scope.bar);
        Check(panelBounds.height >= 67f && panelBounds.height <= 69f, scope.context + " " + state +
            " compact boss retains 68px target budget");
        List<Rect> placed = new List<Rect>();
        for (int marker = 0; marker < BossBar.PotionMarks.Length; marker++) {
            RectTransform markerRoot = scope.panel.Find("PotionMark" + marker) as RectTransform;
            RectTransform tick = scope.bar.Find("PotionTick" + marker) as RectTransform;
            Rect icon = Hud.RenderedBounds(markerRoot), renderedTick = Hud.RenderedBounds(tick);
            // Markers below the target's potionMarks count are spent. With potionMarks 2, markers
            // 0 and 1 are spent and later ones are not.
            bool recovered = scope.target.potionMarks > marker;
            Check(markerRoot.gameObject.activeInHierarchy && tick.gameObject.activeInHierarchy,
                scope.context + " " + state + " potion marker " + marker + " visible");
            Check(Mathf.Abs(icon.width - 16f) < 1f && Mathf.Abs(icon.height - 16f) < 1f,
                scope.context + " " + state + " potion icon " + marker +
                " remains 16 physical pixels");
            // The bottle and tick must sit at the threshold fraction along the bar. For a bar with
            // xMin 100 and width 400, a 0.5 mark puts both within 1 unit of x 300.
            float sharedX = barBounds.xMin + BossBar.PotionMarks[marker] * barBounds.width;
            Check(Mathf.Abs(icon.center.x - sharedX) < 1f && Mathf.Abs(renderedTick.center.x -
                sharedX) < 1f, scope.context + " " + state + " bottle and tick " + marker +
                " align to healing threshold " + BossBar.PotionMarks[marker]);
            Check(icon.xMin >= panelBounds.xMin && icon.xMax <= panelBounds.xMax &&
                icon.yMin >= panelBounds.yMin && icon.yMax <= panelBounds.yMax,
                scope.context + " " + state + " potion icon " + marker + " contained by target panel");
            Check(!icon.Overlaps(Hud.RenderedBounds(scope.panel.Find("Phase") as RectTransform)) &&
                !icon.Overlaps(barBounds), scope.context + " " + state + " potion icon " + marker +
                " keeps health and phase text clear");
            Check(markerRoot.Find("Spent").gameObject.activeInHierarchy == recovered, scope.context +
                " " + state + " consumed marker " + marker + " has a non-colour crossed state");
            Color color = markerRoot.Find("Potion").GetComponent<Image>().color;
            // Spent markers must be dimmed, with alpha below .7 and red below .5. Unspent markers
            // must be exactly white.
            Check(recovered ? color.a < .7f && color.r < .5f : color == Color.white,
                scope.context + " " + state + " potion marker " + marker +
                " matches actual drop counter");
            // Each icon is compared with every earlier one, so all pairs are checked once.
            foreach (Rect previous in placed)
                Check(!icon.Overlaps(previous), scope.context + " " + state +
                    " potion icons never overlap");
            placed.Add(icon);
            foreach (Graphic graphic in markerRoot.GetComponentsInChildren<Graphic>(true))
                Check(!graphic.raycastTarget, scope.context + " " + state +
                    " potion decoration cannot steal touch input");
            Check(!tick.GetComponent<Image>().raycastTarget, scope.context + " " + state +
                " threshold tick cannot steal touch input");
        }
        // After the per-marker checks, the shared touch geometry checks run against the device
        // safe area, and a geometry record is written under context/state.
        TouchGeometryChecks(Screen.safeArea, scope.context + " " + state, false);
        TouchRecordGeometry(scope.context + "/" + state, false);
    }

    /// <summary>
    /// Reads the private commsQueue of (string, string, float) tuples by reflection. It returns the
    /// third item of the first entry whose text matches that story line. The result is NaN when the
    /// field, queue or line is missing, so callers need float.IsNaN because NaN never compares
    /// equal.
    /// </summary>
    float QueuedCommsDelay() {
        var queue = typeof(Hud).GetField("commsQueue", BindingFlags.Instance | BindingFlags.NonPublic)
            ?.GetValue(hud) as Queue<(string, string, float)>;
        if (queue != null) foreach (var item in queue)
                if (item.Item2 == "This queued story line waits until local combat is clear.")
                    return item.Item3;
        return float.NaN; }

    /// <summary>
    /// When the field is missing or not an int, the failed Check is recorded and UnknownSlot is
    /// returned instead of a frame.
    /// </summary>
    int ReadCommsChargeFrame(ref da scope) {
        FieldInfo charge = typeof(Hud).GetField("compactCommsChargeFrame", BindingFlags.Instance | BindingFlags.NonPublic);
        Check(charge != null && charge.FieldType == typeof(int),
            scope.context + " compact story charge owner is observable");
        return charge != null && charge.FieldType == typeof(int)
            ? (int)charge.GetValue(hud) : UnknownSlot; }

        internal static class DariusDisruptionPlan009 {
            internal const int OriginSubdivisions = 4;
            internal static bool BenchRequested { get; private set; }

            // Quarter-cell sampling: pass picks one of the 4x4 offsets inside the cell.
            internal static Vector2 OriginCell(int x, int y, int pass) {
                // The pass must be 0..15. pass % 4 picks the x quarter and pass / 4 the y quarter,
                // so pass 6 samples (x + 0.5, y + 0.25) before Iso.World converts it.
                if (pass < 0 || pass >= 16) throw new ArgumentOutOfRangeException("pass");
                return Iso.World(x + (pass % 4) / 4f, y + (pass / 4) / 4f);
            }

            // Dormant unless its only-selector is supplied; rejects conflicting
            // selectors and any hero other than paladin.
            internal static bool Parse(string[] args, out bool requested, out int rate, out string error) {
                // Counts exact token matches only, so a flag with a joined value is not
                // recognised.
                int Count(string flag) {
                    int count = 0;
                    foreach (string argument in args) {
                        if (argument == flag) count++;
                    }
                    return count;
                }
                requested = Count("--diagnostic-darius-disruption-only") > 0;
                // The outputs and the static BenchRequested are reset on every call, so a prior
                // parse cannot leak a bench request.
                rate = 30; error = null; BenchRequested = false;
                if (Count("--diagnostic-darius-animation-bench") > 1)
                    error = "Duplicate Darius bench selector";
                else if (Count("--diagnostic-darius-animation-bench") > 0 && !requested)
                    error = "Darius bench requires disruption only-selector";
                // This is a separate if rather than an else, so a duplicate selector or rate
                // message replaces a bench error set just above.
                if (Count("--diagnostic-darius-disruption-only") > 1 ||
                    Count("--diagnostic-darius-disruption-rate") > 1)
                    error = "Duplicate Darius disruption selector/rate";
                else if (!requested && Count("--diagnostic-darius-disruption-rate") > 0)
                    error = "Darius disruption rate requires its only-selector";
                if (error == null && Count("--diagnostic-darius-disruption-rate") == 1) {
                    int index = Array.IndexOf(args, "--diagnostic-darius-disruption-rate");
                    // A missing value becomes "" and fails the exact 30/60/120 match. int.Parse
                    // only runs on one of those three strings.
                    string value = index + 1 < args.Length ? args[index + 1] : "";
                    if (value != "30" && value != "60" && value != "120")
                        error = "Darius disruption rate must be exactly30,60 or120";
                    else rate = int.Parse(value, CultureInfo.InvariantCulture);
                }
                if (requested && error == null) {
                    // The first conflicting selector found is reported, and the loop stops there.
                    foreach (string flag in new[] { "--diagnostic-darius-boundaries-only",
                        "--diagnostic-darius-immediate-reversals",
                        "--diagnostic-capture-rate", "--diagnostic-release-boundary-only",
                        "--diagnostic-standing-directions", "--diagnostic-directions",
                        "--diagnostic-cyclone", "--diagnostic-performance-only",
                        "--diagnostic-capture-only", "--diagnostic-combat-extra",
                        "--diagnostic-combat-performance", "--diagnostic-bitsy-clear-only",
                        "--diagnostic-lightstorm-owner-only",
                        "--diagnostic-lightstorm-owner-rate",
                        "--diagnostic-lightstorm-staff-only",
                        "--animation-rig-preview", "--animation-prototype",
                        "--animation-standing-preview", "--animation-companion-preview",
                        "--animation-trooper-preview" })
                        if (Count(flag) > 0) { error = "Darius disruption selector conflicts with " + flag; break; }
                    // The hero may be omitted. If given, --hero must appear once and be followed
                    // by paladin.
                    int index = Array.IndexOf(args, "--hero");
                    if (error == null && index >= 0) {
                        if (Count("--hero") != 1 || index + 1 >= args.Length ||
                            args[index + 1] != "paladin")
                            error = "Darius disruption requires hero paladin or omitted hero";
                    }
                    if (error == null && AnimationDariusPreview004.Requested &&
                        !AnimationDariusPreview004.ModernRequested)
                        error = "Darius disruption candidate requires locomotion-preview, not old004";
                }
                // BenchRequested becomes true only on an error-free parse with exactly one
                // walk-capture and one animation-diagnostic flag. Seconds and For read it, so
                // Parse must run first.
                if (error == null && Count("--diagnostic-darius-animation-bench") > 0) {
                    if (Count("--walk-capture") != 1 ||
                        Count("--animation-diagnostic") != 1)
                        error = "Darius bench requires explicit walk-capture/animation-diagnostic isolated test-save route";
                    else BenchRequested = true;
                }
                return error == null;
            }

            // Attack, idle or walk is eligible only while the modern profile is applied,
            // the view is W and no dash, channel, stagger or pause is active.
            internal static bool Eligible(bool applied, bool modern, string state, string view,
                bool basic, bool busy, bool dead, float stagger, float pause, bool compatible,
                float dash, bool protocol, bool channel) {
                // An attack needs basic, whatever busy says. Idle and walk need !busy, and any
                // other state is ineligible. Stagger, pause and dash must each be at or below
                // zero.
                return applied && modern && view == "W" && !dead && stagger <= 0 &&
                    pause <= 0 && compatible && dash <= 0 && !protocol && !channel &&
                    (state == "attack" ? basic : (state == "idle" || state == "walk") && !busy);
            }

            internal static int Seconds(bool incoming) {
                // Incoming runs 8 s, or 11 s with the bench. Outgoing runs 6 s.
                return incoming ? (BenchRequested ? 11 : 8) : 6;
            }

            internal struct Input {
                internal int Segment; internal Vector2 Move;
                internal bool Basic, Skill;
                internal Input(int segment, float x, float y, bool basic, bool skill = false) {
                    Segment = segment; Move = new Vector2(x, y); Basic = basic; Skill = skill;
                }
            }

            internal static Input For(int frame, int rate, bool incoming) {
                switch (rate) {
                    case 30: case 60: case 120:
                        int seconds = Seconds(incoming);
                        // The frame bound scales with rate, so at 60 fps incoming allows frames
                        // 0..479.
                        if (frame < 0 || frame >= seconds * rate)
                            throw new ArgumentOutOfRangeException("frame");
                        // t is tenths of a second by integer division; rate 60 and frame 125 give
                        // 1250 / 60 = 20.
                        int t = frame * 10 / rate;
                        if (incoming) {
                            // The bench replaces the first two segments with 2 s neutral and 3 s
                            // of held basic. It then subtracts 30 so t resumes at 20, segment 2 of
                            // the normal plan. Over 110 tenths this still ends in segment 7.
                            if (BenchRequested) {
                                if (t < 20) return new Input(0, 0, 0, false);
                                if (t < 50) return new Input(1, 0, 0, true);
                                t -= 30;
                            }
                            if (t < 10) return new Input(0, 0, 0, false);
                            if (t < 20) return new Input(1, 0, 0, true);
                            if (t < 26) return new Input(2, -1, 0, true);
                            if (t < 32) return new Input(3, 0, 1, true);
                            if (t < 38) return new Input(4, -1, 0, true);
                            // Both components are 1/√2, a unit-length down-left move.
                            if (t < 44) return new Input(5, -0.70710677f, -0.70710677f, true);
                            if (t < 54) return new Input(6, -1, 0, true);
                            return new Input(7, 0, 0, false);
                        }
                        if (t < 5) return new Input(0, 0, 0, false);
                        if (t < 12) return new Input(1, 0, 0, true);
                        // Skill is pressed on a single frame, the first one where t reaches 12; at
                        // rate 30 that is frame 36.
                        if (t < 20) return new Input(2, 0, 0, false, frame == (12 * rate) / 10);
                        if (t < 30) return new Input(3, -1, 0, true);
                        return new Input(4, 0, 0, false);
                }
                throw new ArgumentOutOfRangeException("rate");
            }
        }

        internal static class DariusBoundaryPlan {
            /// <summary>
            /// Times are in tenths of a second. MoveX and AimX are signs, with -1 meaning west.
            /// </summary>
            internal struct Segment {
                internal string Name; internal int StartTenths, EndTenths, MoveX, AimX;
                internal bool Basic;
                internal Segment(string name, int start, int end, int move, int aim, bool basic) {
                    Name = name; StartTenths = start; EndTenths = end;
                    MoveX = move; AimX = aim; Basic = basic;
                }
            }
            /// <summary>
            /// The segments are contiguous from 0 to 60 tenths, the 6 s that AtFrame accepts.
            /// </summary>
            internal static readonly Segment[] Segments = {
                new Segment("neutral_initial", 0, 5, 0, -1, false),
                new Segment("stationary_basic_W", 5, 10, 0, -1, true),
                new Segment("walking_basic_W", 10, 18, -1, -1, true),
                new Segment("stop_held_basic_W", 18, 24, 0, -1, true),
                new Segment("backstep_held_basic_W", 24, 32, 1, -1, true),
                new Segment("neutral_recovery", 32, 40, 0, -1, false),
                new Segment("facing_E_baseline", 40, 46, 0, 1, true),
                new Segment("facing_W_reentry", 46, 52, 0, -1, true),
                new Segment("neutral_final", 52, 60, 0, -1, false)
            };

            internal static Segment For(int index, bool immediate) {
                if (index < 0 || index >= Segments.Length) throw new ArgumentOutOfRangeException("index");
                // Immediate mode swaps segments 3 and 4 for reversed moves in the same time
                // windows, so schedule lookup by AtFrame is unchanged.
                if (immediate && index == 3)
                    return new Segment("immediate_backstep_held_basic_W", 18, 24, 1, -1, true);
                if (immediate && index == 4)
                    return new Segment("immediate_forward_return_held_basic_W", 24, 32, -1, -1, true);
                return Segments[index];
            }
            static int Count(string[] args, string flag) {
                int result = 0;
                foreach (string argument in args) {
                    if (argument == flag) result++; }
                return result;
            }

            internal static int TravelSign(float delta) {
                // Deltas within ±0.0001 count as no travel.
                return delta < -0.0001f ? -1 : delta > 0.0001f ? 1 : 0; }
            internal static int AtFrame(int frame, int rate) {
                switch (rate) { case 30: case 60: case 120:
                        if (frame < 0 || frame >= 6 * rate) throw new ArgumentOutOfRangeException("frame");
                        // Returns the first segment whose end frame is past the frame. At rate 30,
                        // frame 15 skips neutral_initial (end 15) and returns 1.
                        for (int i = 0; i < Segments.Length; i++)
                            if (frame < Segments[i].EndTenths * rate / 10) return i;
                        // This is reached only if the table stops ending at 60 tenths, since the
                        // last end equals the 6 * rate bound.
                        throw new InvalidOperationException("Incomplete Darius boundary schedule"); }
                throw new ArgumentOutOfRangeException("rate");
            }

            internal static bool Parse(string[] args, out bool requested, out int rate, out string error) {
                requested = Count(args, "--diagnostic-darius-boundaries-only") > 0;
                rate = 30; error = null;
                int rateCount = Count(args, "--diagnostic-capture-rate");
                int immediateCount = Count(args, "--diagnostic-darius-immediate-reversals");
                // It is an else-if chain, so only the first matching error is kept. A rate is
                // parsed only when none came before.
                if (immediateCount > 1) error = "Duplicate Darius immediate-reversal flag";
                else if (immediateCount > 0 && !requested)
                    error = "Darius immediate-reversals requires diagnostic-darius-boundaries-only";
                else if (Count(args, "--diagnostic-darius-boundaries-only") > 1 || rateCount > 1)
                    error = "Duplicate Darius boundary/rate flag";
                else if (rateCount > 0 && !requested)
                    error = "diagnostic-capture-rate is supported only by diagnostic-darius-boundaries-only";
                else if (rateCount == 1) {
                    int index = Array.IndexOf(args, "--diagnostic-capture-rate");
                    string value = index + 1 < args.Length ? args[index + 1] : "";
                    if (value != "30" && value != "60" && value != "120")
                        error = "Darius capture rate must be exactly30,60 or120";
                    else rate = int.Parse(value, CultureInfo.InvariantCulture);
                }
                if (requested && error == null) {
                    foreach (string flag in new[] { "--diagnostic-lightstorm-owner-only",
                        "--diagnostic-lightstorm-owner-rate",
                        "--diagnostic-release-boundary-only", "--diagnostic-standing-directions",
                        "--diagnostic-directions", "--diagnostic-cyclone",
                        "--diagnostic-performance-only", "--diagnostic-combat-extra",
                        "--diagnostic-combat-performance" })
                        if (Count(args, flag) > 0) { error = "Darius boundary selector conflicts with " + flag; break; }
                    // As in the disruption plan, the hero may be omitted, but if given it must
                    // appear once as paladin.
                    int index = Array.IndexOf(args, "--hero");
                    if (error == null && index >= 0) {
                        if (Count(args, "--hero") != 1 || index + 1 >= args.Length ||
                            args[index + 1] != "paladin")
                            error = "Darius boundary fixture requires hero paladin (or omitted hero)";
                    }
                }
                return error == null;
            }
        }

        internal static partial class BitsyClearSelection {
            /// <summary>
            /// 120 frames at 30 fps is a 4 s run. The hero and target positions are fixed for that
            /// fixture.
            /// </summary>
            internal const int Frames = 120, Rate = 30;
            internal const float HeroX = 0f, HeroY = 150f, TargetX = -180f, TargetY = 65f;
            /// <summary>
            /// Same exact-match token count as the other plans' helpers.
            /// </summary>
            static int Count(string[] args, string flag) {
                int count = 0;
                foreach (string argument in args) {
                    if (argument == flag) count++;
                }
                return count;
            }
        }
}
}
