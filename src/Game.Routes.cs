using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace SeltaVik
{
    public partial class Game : MonoBehaviour
    {
        // The sampling route captures this many observations, six closed world updates apart; the
        // last, frame 9, waits for update 60.
        const int NgCombatFrames002 = 10;
        readonly List<string> ngObservations002 = new List<string>();
        readonly List<object> ngObservationValues002 = new List<object>();
        bool ngCaptured002;

        /// <summary>
        /// Runs the earned restart body on the private save that NgEarnedRestartConfigure019
        /// selected before Load, then restores the Prefs scope, writes earned_restart_report019.json
        /// into the validated output folder and quits with 1 on any failure.
        /// </summary>
        IEnumerator NgEarnedRestart019()
        {
            var result = new Dictionary<string, object>();
            IEnumerator body = NgEarnedRestartBody019(result);
            // yield is not allowed inside a try that has a catch, so only MoveNext is guarded.
            while (true)
            {
                bool more;
                try { more = body.MoveNext(); }
                catch (Exception e) { Check(false, "restart019 unhandled " + e); break; }
                if (!more) break;
                yield return body.Current;
            }
            try { ngRestartScope019?.Dispose(); } finally { ngRestartScope019 = null; }
            NgRestartProtectedCheck019("after scope restore");
            result["phase"] = J.S(NativeEarnedRestart019.Proof, "phase", "");
            result["failures"] = failures;
            result["result"] = failures == 0 ? "PASS" : "FAIL";
            File.WriteAllText(Path.Combine(NativeEarnedRestart019.OutputPath, "earned_restart_report019.json"), Json.Write(result));
            Log(failures == 0 ? "NGPLUS_EARNED_RESTART019_PASS" : "NGPLUS_EARNED_RESTART019_FAIL failures=" + failures);
            log?.Close();
            Application.Quit(failures != 0 ? 1 : 0);
        }

        /// <summary>
        /// The glyph checks read a keyboard that this route owns; it is removed again before the
        /// verdict.
        /// </summary>
        IEnumerator ControllerTest()
        {
            yield return Frames(5);
            Keyboard keyboard = InputSystem.AddDevice<Keyboard>();
            try { yield return ControllerGlyphChecks009(keyboard); }
            finally { if (keyboard.added) InputSystem.RemoveDevice(keyboard); }
            Log(failures == 0 ? "CONTROLLER_TEST_PASS" : "CONTROLLER_TEST_FAIL failures=" + failures);
            log?.Close();
            Application.Quit(failures != 0 ? 1 : 0);
        }

        /// <summary>
        /// With --animation-diagnostic the animation diagnostic runs instead; it writes its own
        /// report and quits. Otherwise the walk cycles are recorded (then, with
        /// --lightstorm-quiet-alias-visual015, the forced quiet staff visuals) and the verdict follows.
        /// </summary>
        IEnumerator WalkCapture()
        {
            if (Array.IndexOf(Environment.GetCommandLineArgs(), "--animation-diagnostic") >= 0)
            {
                yield return AnimationDiagnostic();
                yield break;
            }
            yield return WalkCaptureBody030();
            yield return StaffQuietAliasVisual015();
            Log(failures == 0 ? "WALK_CAPTURE_PASS" : "WALK_CAPTURE_FAIL failures=" + failures);
            log?.Close();
            Application.Quit(failures != 0 ? 1 : 0);
        }

        /// <summary>
        /// Puts the protected save path back and checks that every protected file still has the
        /// bytes it had before the run.
        /// </summary>
        void NgRestoreProtectedFiles001(string path, Dictionary<string, string> protectedFiles)
        {
            Prefs.UseFile(path);
            Check(Prefs.FilePath == path, "NG original effective save path restored");
            foreach (KeyValuePair<string, string> pair in protectedFiles)
                Check(pair.Value == NgFileHash001(pair.Key), "NG protected save/backup/temp unchanged " + pair.Key);
        }

        /// <summary>
        /// Opens the real reward preview from the Inferno confirmation and backs out through BACK
        /// and CANCEL. Nothing may be granted, committed or written.
        /// </summary>
        IEnumerator NgRewardPreviewBeforeEntry006(string kind)
        {
            string beforeSnapshot = Json.Write(hero.Snapshot()), beforeProgress = Json.Write(Prefs.campaignProgression), beforeFile = File.ReadAllText(ngFile001);
            menus.ShowInfernoConfirmation();
            yield return Frames(2);
            Button preview = NgButton001("PREVIEW ECHO / FIRST-CLEAR REWARDS");
            Check(preview != null && preview.interactable, kind + " confirmation exposes the reward preview before entry");
            preview?.onClick.Invoke();
            yield return NgCapturePresentation001(kind + "_reward_preview_before_entry");
            Check(!CampaignProgression.IsInferno(kind) && !CampaignProgression.EchoUnlocked(kind, CampaignEchoCatalog001.ForHero(kind).Id)
                && File.ReadAllText(ngFile001) == beforeFile, kind + " reward preview grants and commits nothing");
            Button back = NgButton001("BACK / NOTHING COMMITTED");
            Check(back != null, kind + " reward preview offers BACK / NOTHING COMMITTED");
            back?.onClick.Invoke();
            yield return Frames(2);
            Button cancel = NgButton001("CANCEL / KEEP NORMAL ENDGAME");
            Check(cancel != null, kind + " preview BACK returns to the confirmation");
            cancel?.onClick.Invoke();
            yield return Frames(2);
            Check(!CampaignProgression.IsInferno(kind) && Json.Write(Prefs.campaignProgression) == beforeProgress && File.ReadAllText(ngFile001) == beforeFile
                && Json.Write(hero.Snapshot()) == beforeSnapshot, kind + " reward preview, BACK and CANCEL preserve Normal run/full build/disk");
        }

        /// <summary>
        /// The live hero's Core moves onto every other combat control and back; each move keeps
        /// the build and survives the saved layout.
        /// </summary>
        void CoreAssignmentChecks()
        {
            SkillTree tree = hero.tree;
            string build = HudBuildState004(tree);
            for (int index = 0; index < SkillHudLayout.Count; index++)
            {
                Act target = SkillHudLayout.ControlAt(index);
                if (target == Act.Core) continue;
                tree.ResetHudOrder();
                Check(tree.AssignHudAction(Act.Core, target) && tree.ControlFor(Act.Core) == target && tree.AbilityFor(target) == Act.Core
                    && tree.ControlFor(target) == Act.Core, hero.kind + " Core assignment swaps with " + target);
                hud.Refresh();
                Check(HudBuildState004(tree) == build, hero.kind + " Core on " + target + " keeps ranks, equipped branches and Core selection");
                SkillTree restored = new SkillTree(hero.kind) { level = tree.level };
                restored.Restore(J.Obj(Json.Parse(Json.Write(tree.Snapshot()))));
                Check(restored.ControlFor(Act.Core) == target, hero.kind + " saved layout keeps the Core on " + target);
            }
            tree.ResetHudOrder();
            hud.Refresh();
            Check(tree.ControlFor(Act.Core) == Act.Core && HudBuildState004(tree) == build, hero.kind + " reset returns the Core to its own control");
        }

        /// <summary>
        /// One hero action on a cleared lane with a training dummy 160 east: the basic attack
        /// (slot -1), a cast of slot 0..4 with its branch bought and equipped, or Core c (slot
        /// -2; a channelled Core is held through BotInput). Its layers are sampled for 2.5 s and
        /// then drained like the enemy routes.
        /// </summary>
        IEnumerator VfxHeroRoute1496(string kind, string label, int slot, int branch, int core, Vector2 origin, string root, List<object> routes, List<object> persisting)
        {
            string route = "hero/" + kind + "/" + label;
            var row = new Dictionary<string, object> { { "route", route }, { "actor", kind }, { "slot", slot }, { "branch", branch }, { "core", core } };
            routes.Add(row);
            Foe dummy = null;
            CoreGuarded(() => {
                CoreClearActors(); hero.Position = origin; hero.godMode = true; hero.hp = hero.maxHp; hero.invincible = 0; hero.facing = hero.attackFacing = Vector2.right;
                hero.level = hero.tree.level = 30; hero.tree.RememberLevel(30); hero.RecalculateEquipment();
                if (branch >= 0) { int r = SkillTree.RowForSlot(slot); if (hero.tree.Rank(branch, r) == 0) hero.tree.Buy(branch, r); hero.tree.Equip(branch, r); }
                if (core >= 0) hero.tree.sustained = core;
                if (slot >= 0) hero.cooldowns[slot] = 0f;
                hero.resource = 100f;
                dummy = SpawnEnemy("bleed_trooper", origin + Vector2.right * 160f, false); dummy.practice = true; dummy.trainingDummy = true; dummy.maxHp = dummy.hp = 1000000;
                autoAim = dummy.Position;
            }, "1496 " + route + " setup");
            if (dummy == null) yield break;
            mode = GameMode.Play; inputGuard = 0;
            var baseline = VfxEnabled1496(); var seen = new Dictionary<string, VfxSeen1496>();
            float start = Time.realtimeSinceStartup, maxDt = 0f; bool still = false, started = false;
            var savedBot = Controls.Bot; var bot = new BotInput();
            bool held = slot == -2 && hero.CoreConfigured(core).channel;
            if (held) { bot.held.Add(Act.Core); Controls.Bot = bot; }
            CoreGuarded(() => started = slot == -1 ? hero.BasicAttack() : slot == -2 ? hero.CoreAttack() : hero.Cast(slot), "1496 " + route + " action");
            while (Time.realtimeSinceStartup - start < 2.5f)
            {
                yield return null;
                float t = Time.realtimeSinceStartup - start; maxDt = Mathf.Max(maxDt, Time.unscaledDeltaTime);
                var d = dummy.Position - hero.Position;
                VfxSample1496(seen, baseline, route, t, Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg);
                // One still per route, on the first frame that shows a new layer.
                if (!still && seen.Count > 0) { still = true; yield return VfxStill1496(Path.Combine(root, VfxFile1496(route) + ".jpg")); }
            }
            bot.held.Clear(); if (held) Controls.Bot = savedBot;
            row["started"] = started;
            Check(started, "1496 " + route + " production hero action starts");
            Check(!started || seen.Count > 0, "1496 " + route + " action shows at least one VFX layer");
            yield return VfxDrain1496(seen, baseline, route, start, Time.realtimeSinceStartup - start, row, persisting);
            VfxRouteRow1496(row, seen, maxDt); mode = GameMode.Pause;
        }

        /// <summary>
        /// The production factories that carry each material role (Slam the wide shock, Nova the
        /// thin shock and the swirl) run on the live Runner. Once a layer of the role's sprite has
        /// aged, it must carry the motion variant bound to the role's installed phase texture.
        /// </summary>
        IEnumerator VfxCarriers3078(List<object> rows, Sprite[] sprites, VfxMotion2400.Family[] families, Texture2D[] textures)
        {
            var savedMode = mode; var savedRandom = UnityEngine.Random.state; var savedGod = hero.godMode;
            var liveField = typeof(HostileVfxRunner).GetField("live", BindingFlags.NonPublic | BindingFlags.Instance);
            Check(liveField != null, "3078 carrier Runner live layers are observable");
            try
            {
                hero.godMode = true;
                for (int i = 0; i < sprites.Length; i++)
                {
                    string factory = i == 0 ? "slam" : "nova";
                    mode = GameMode.Pause;
                    Check(HostileVfx.Live == 0, "3078 " + factory + " carrier " + i + " begins with no Runner layers");
                    var center = hero.Position + Vector2.right * 180f;
                    if (i == 0) HostileVfx.Slam(center, 120f, Color.white, 1f, 1f);
                    else HostileVfx.Nova(center, 120f, Color.white, 1f);
                    mode = GameMode.Play; yield return Frames(2); mode = GameMode.Pause;
                    var runner = HostileVfxRunner.Get();
                    var live = runner != null && liveField != null ? (List<HostileVfxRunner.L>)liveField.GetValue(runner) : null;
                    int carried = 0, bound = 0;
                    if (live != null)
                        foreach (var l in live)
                            if (l.r != null && l.r.sprite == sprites[i])
                            {
                                carried++;
                                Material material = l.r.sharedMaterial;
                                if (textures[i] != null && material != null && material.HasProperty("_VfxPhaseTex2400") && material.GetTexture("_VfxPhaseTex2400") == textures[i]) bound++;
                            }
                    rows.Add(new Dictionary<string, object> { { "sprite", sprites[i].name }, { "family", families[i].ToString() }, { "factory", factory }, { "carried_layers", carried }, { "bound_layers", bound }, { "texture_installed", textures[i] != null } });
                    Check(carried > 0, "3078 " + factory + " carries the role sprite " + sprites[i].name);
                    Check(textures[i] == null || bound == carried, "3078 every live " + sprites[i].name + " carrier binds its installed phase texture");
                    // The layers fade out on their own before the next factory runs.
                    mode = GameMode.Play;
                    for (int wait = 0; wait < 300 && HostileVfx.Live > 0; wait++) yield return null;
                    Check(HostileVfx.Live == 0, "3078 " + factory + " carrier layers retire naturally");
                }
            }
            finally { mode = savedMode; UnityEngine.Random.state = savedRandom; hero.godMode = savedGod; }
        }

        /// <summary>
        /// Writes one side-op fixture record to the log: the mission, the event and its fields.
        /// </summary>
        void MRecord(string mission, string name, JSONObject fields)
        {
            Log("SIDEOP_RECORD mission=" + mission + " event=" + name + " " + Json.Write(fields));
        }

        /// <summary>
        /// Logs the release the last press minted: its sequence number and slot.
        /// </summary>
        void SideOpMarkCurrentRelease()
        {
            Log("SIDEOP_RELEASE seq=" + ProvenanceRelease(SideOpLastToken) + " slot=" + ProvenanceSlot(SideOpLastToken) + " minted=" + SideOpReleasesMinted);
        }

        /// <summary>
        /// Logs that the Recorded Combat echo copied the last release when its streak now sits on
        /// that release's slot.
        /// </summary>
        void SideOpMarkCopiedIfInSync()
        {
            var mirror = sideOp == null ? null : sideOp.mech as MirrorOp;
            if (mirror != null && mirror.StreakSlot == ProvenanceSlot(SideOpLastToken))
                Log("SIDEOP_COPIED seq=" + ProvenanceRelease(SideOpLastToken) + " slot=" + mirror.StreakSlot + " landed=" + mirror.LandedReleases);
        }

        /// <summary>
        /// Seeds a throwaway prefs file, equips a level-30 Angela with staff and armor, and checks
        /// that every independent appearance combination keeps the full-staff surface bound and the
        /// physical actor, items, stats and RNG unchanged. Each fixed catalog pose (eight views,
        /// nine banks, row 0) is then read back under bits 0..3 against the authored role hashes.
        /// </summary>
        IEnumerator AngelaGearTrialCore005()
        {
            yield return Frames(5);
            Log("TEST: seeded private Angela full-staff gear trial; not earned progression or production acceptance");
            var scope = new PrefsTestScope001();
            string fixtures = Path.Combine(OutDir(), "fixtures");
            string path = Path.Combine(fixtures, "angela_gear005_" + Guid.NewGuid().ToString("N") + ".json");
            try
            {
                Directory.CreateDirectory(fixtures);
                if (File.Exists(path) || File.Exists(path + ".bak") || File.Exists(path + ".tmp"))
                    throw new IOException("AngelaGear005 UUID family occupied");
                using (new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { }
                Prefs.UseFile(path);
                PrefsTestScope001.FreshProgression();
                Prefs.gearAppearance = new Dictionary<string, object>();
                AngelaGearGate005.NativeFixtureApproved = true;
                NewGame("angela"); yield return Frames(2); menus.PendingContinue(); yield return Frames(3);
                Check(hero && hero.kind == "angela" && mode == GameMode.Play, "Angela005 actual fresh actor");
                if (!hero || hero.kind != "angela") yield break;
                hero.tree.level = hero.level = 30; hero.RecalculateEquipment(); hero.backpackUpgrade = 3;
                var staff = ItemCatalog.Make("staff", 3, false, hero.kind, 30, 30);
                var armor = ItemCatalog.Make("armor", 3, false, hero.kind, 30, 30);
                Check(hero.AddItem(staff) && hero.Equip(staff.uid, ""), "Angela005 actual staff acquisition/equip");
                Check(hero.AddItem(armor) && hero.Equip(armor.uid, ""), "Angela005 actual armor acquisition/equip");
                AngelaGearBindingChecks005("Angela005 equipped");
                if (Array.IndexOf(Environment.GetCommandLineArgs(), "--gear-renderer-inject-failure005") >= 0)
                    throw new InvalidOperationException("Angela005 explicit teardown fault after actual equip");
                string owned = StorageOwned(hero), stats = StorageStats(hero), physical = AngelaGearPhysical005(hero);
                UnityEngine.Random.State rng = UnityEngine.Random.state;
                for (int bits = 0; bits <= 3; bits++)
                {
                    AngelaGearSelectBits005(bits);
                    AngelaGearBindingChecks005("Angela005 bits" + bits);
                    Check(AngelaGearPhysical005(hero) == physical && StorageOwned(hero) == owned && StorageStats(hero) == stats && UnityEngine.Random.state.Equals(rng),
                        "Angela005 bits" + bits + " preserves physical actor/items/stats/RNG");
                    yield return Shot("angela_gear005_bits" + bits, false, false);
                }
                // The authored oracle is the immutable roles manifest: each module's selected hash.
                var hashes = new Dictionary<string, string>();
                foreach (object row in J.Arr(J.Get(AngelaGearProvider005.ReadManifest(), "modules")))
                    hashes[J.S(J.Obj(row), "name", "")] = J.S(J.Obj(row), "logical_rgba_sha256", "");
                var records = new List<object>();
                var baselines = new Dictionary<string, byte[]>();
                for (int bits = 0; bits <= 3; bits++)
                {
                    AngelaGearSelectBits005(bits);
                    for (int view = 0; view < 8; view++)
                        for (int bank = 0; bank <= 8; bank++)
                        {
                            string pose = view + "/" + bank;
                            baselines.TryGetValue(pose, out byte[] baseline);
                            byte[] captured = AngelaGearCapture005(view, bank, 0, bits, baseline, hashes, records);
                            if (bits == 0) baselines[pose] = captured;
                            if (records.Count % 48 == 0) yield return null;
                        }
                }
                Check(records.Count == 8 * 9 * 4, "Angela005 eight views times nine banks times baseline/three independent variants");
                File.WriteAllText(Path.Combine(OutDir(), "angela_gpu005_records.json"), Json.Write(new Dictionary<string, object> {
                    { "records", records }, { "scope", "Direct actual GPU staff poses through the existing029 surface; no real gameplay attacks or continuous motion inferred" } }));
                AngelaGearSelectBits005(0);
                Check(AngelaGearPhysical005(hero) == physical && StorageOwned(hero) == owned && StorageStats(hero) == stats, "Angela005 captures leave the physical actor unchanged");
                NewGame("seltavik"); yield return Frames(2); menus.PendingContinue(); yield return Frames(3);
                Check(hero && hero.kind == "seltavik", "Angela005 actual hero switch");
            }
            finally
            {
                AngelaGearGate005.NativeFixtureApproved = false;
                mode = GameMode.Menu;
                try { ClearLevel(); }
                finally
                {
                    hero = null;
                    companion = null;
                    saveDirty = false;
                    scope.Dispose();
                    mode = GameMode.Menu;
                }
            }
        }

        // The hub services the side-op checks use, found by their service key.
        static bool IsEliService(Pickup point) { return point.key == "hub_weapons"; }
        static bool IsMaraService(Pickup point) { return point.key == "hub_supplies"; }
        static bool IsJournalService(Pickup point) { return point.key == "hub_briefing"; }
        static bool IsAtelierService(Pickup point) { return point.key == "hub_style"; }

        string HeroKind => hero.kind;

        /// <summary>
        /// Frame count of a state's south clip; 0 when the set has none.
        /// </summary>
        static int AnimationLength(SpriteSet animations, string state)
        {
            bf scope = new bf { @set = animations };
            return SouthFrameCount(state, ref scope);
        }
    }
}
