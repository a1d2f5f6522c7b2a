/*
 * Holds the shared state of the Game MonoBehaviour: the static instance slot, mission and
 * encounter progress, presentation handles, and many groups of diagnostic and test fields, along
 * with fixed tables of names, costs and offsets. CheckPaintedColourContract014 builds one
 * sRGB-data and one linear-data texture and checks that TextureDataColour014.PaintedSrgb accepts
 * only the sRGB one and rejects null. DiagDariusBenchSetup009 is a coroutine that, only in an
 * automated walk-capture run with the bench requested, wipes profile and level state and builds a
 * one-room world with a prepared hero. It then records setup facts into darius009Scene and hands
 * input to a BotInput. Darius009Sample must run after that setup, because it reads the `hero`
 * field as well as the actor it is given, and it returns one per-frame snapshot dictionary built
 * mostly through reflection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Collections;
using System.Diagnostics;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Rendering;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;

namespace SeltaVik {
    public partial class Game : MonoBehaviour {
        /// <summary>
        /// State for the Darius009 bench. After DiagDariusDisruptionOrigin009 returns,
        /// darius009Scene must be non-null, or the bench setup records a failed check and stops.
        /// </summary>
        bool darius009Active;
        int darius009Rate;
        int darius009Segment;
        int darius009SampleFrame;
        bool darius009Incoming;
        float darius009StartTime;
        Vector2 darius009FrameRoot;
        Foe darius009Target;
        Dictionary<string, object> darius009Scene;
        Dictionary<string, object> darius009Captured;
        Dictionary<string, object> darius009Entry;

        /// <summary>
        /// Seeds UnityEngine.Random twice in the bench setup: once before the world is built and
        /// again once the bot is installed.
        /// </summary>
        const int DiagSeed = 7341001;
        /// <summary>
        /// Unlike the other BindingFlags constants here, this one also matches public instance
        /// members, so a lookup finds a field whatever its visibility.
        /// </summary>
        const BindingFlags DiagFields = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
        /// <summary>
        /// Static, so entries stay for the life of the process and are shared by every Game
        /// instance. Keys are plain strings.
        /// </summary>
        static readonly Dictionary<string,FieldInfo> diagFieldCache=new Dictionary<string,FieldInfo>();
        System.IO.StreamWriter diagFrames;
        /// <summary>
        /// The bench setup installs this as Controls.Bot, so the hero is driven by scripted input
        /// instead of the player.
        /// </summary>
        BotInput diagBot;
        /// <summary>
        /// Filled through the out parameter of DiagDariusDisruptionOrigin009. The hero is moved
        /// there only when that call accepts the scenario.
        /// </summary>
        Vector2 diagOrigin;
        int diagFrame;
        string diagScenario;
        string diagHero;
        string diagVariant;
        string diagSource;
        bool diagCombatExtra;
        bool diagDariusBoundaryActive;
        bool diagDariusImmediateReversals;
        bool diagDariusSignChange;
        float diagDariusRootDeltaX;
        int diagDariusLastTravelSign;
        int diagDariusSegment;
        float diagDariusStartTime;
        Dictionary<string,object> diagDariusCapturedState;
        Dictionary<string,object> diagDariusBoundaryReceipt;
        bool diagBitsyClearActive;
        Foe diagBitsyClearTarget;
        Vector2 diagBitsyClearPreviousRoot;
        Dictionary<string, object> diagBitsyClearPlacement;
        Dictionary<string, object> diagBitsyClearReceipt;
        Dictionary<string, object> diagBitsyClearCapturedState;
        Dictionary<string, object> diagBitsyClearSceneSelection;
        Vector2 diagReleaseRoot;
        Vector2? diagReleaseHammerHead;
        CompanionCaptureGate005 diagCompanion005Gate;
        Actor diagReleaseActor;
        Sprite diagReleaseSprite;
        Vector2 diagReleaseLocalSocket;
        int diagReleaseSlot;
        bool owner019FixtureActive;
        int owner019InputFrame;
        int owner019InputUpdates;
        int owner019EventOrdinal;
        int owner019LaunchOrdinal;
        Keyboard owner019Keyboard;
        Mouse owner019Mouse;
        LightstormRecipe019 owner019Recipe;
        Act? owner019QueuedAction;
        Dictionary<string, object> owner019InputBefore;
        Dictionary<string, object> owner019InputAfter;
        MaterialPropertyBlock owner019ReviewBlock;
        /// <summary>
        /// Instance and non-public only. Unlike DiagFields, this excludes public members, so a
        /// public field of the same name will not be found.
        /// </summary>
        const BindingFlags MotionFields = BindingFlags.Instance | BindingFlags.NonPublic;
        Dictionary<string, object> staff017Receipt;
        Act? staff017QueuedAction;
        bool staff017Active;
        bool staff012Active;
        int staff012InputFrame;
        int staff012InputUpdates;
        int staff012EventOrdinal;
        int staff012ShotOrdinal;
        Staff012Recipe staff012Recipe;
        Keyboard staff012Keyboard;
        Mouse staff012Mouse;
        int staff012ArcOrdinal;
        int staff012Releases;
        int staff012FirstTicks;
        int staff012EarlyWallRetires;
        int staff012DirectOrigins;
        int staff012DefaultOrigins;
        int staff012ProcOrigins;
        Act? staff012ObservedAction;
        Dictionary<string,object> staff014InputBefore;
        Dictionary<string,object> staff014InputAfter;
        const BindingFlags CollisionPrivate = BindingFlags.Instance | BindingFlags.NonPublic;
        const BindingFlags CorePrivate = BindingFlags.Instance | BindingFlags.NonPublic;
        /// <summary>
        /// Five list names; code that iterates them sees them in this fixed order.
        /// </summary>
        static readonly string[] PreviewNarrativeLists={ "warnings", "comms", "cutscene", "launch", "capture" };
        const BindingFlags EnemyFields015 = BindingFlags.Instance | BindingFlags.NonPublic;
        int enemyMotionContacts015;
        int enemyMotionImages015;
        int enemyMotionPixels015;
        int enemyMotionChill015;
        int enemyMotionBeforeImages015;
        int enemyMotionReaction015;
        int enemyMotionWorldImages015;
        int enemyMotionLegSources015;
        int enemyMotionBorrowedLegSources015;
        int enemyMotionSupportImages015;

        /// <summary>
        /// A single static slot, so only one Game can be reached through it at a time.
        /// </summary>
        public static Game I;

        /// <summary>
        /// The bench sets stage to 0, and its final check requires mode to be GameMode.Play after
        /// EnterPlay.
        /// </summary>
        public GameMode mode;        public int stage;
        public World world;
        public Hero hero;
        public Foe boss;
        public Camera cam;
        public Presentation presentation;
        Companion companion;

        public SoundBank sound;
        public Hud hud;
        public Menus menus;
        public WorldLabels labels;
        InventoryScreen inventory;
        Canvas hudCanvas;
        Canvas menuCanvas;
        Canvas labelCanvas;
        Transform levelRoot;
        Transform actorsRoot;
        Transform combatRoot;

        public Dictionary<string, object> chapter; // current mission definition
        public int encounter;
        /// <summary>
        /// The bench clears encounterActive and bossDefeated in one chained assignment together
        /// with the mission flags.
        /// </summary>
        public bool encounterActive, bossDefeated;
        int wavesLeft;
        float waveDelay;
        float hazardClock;
        bool missionPending, missionDone;
        /// <summary>
        /// The bench copies trauma into darius009Scene before its reset and again after the settle
        /// frames, so the two values can be compared.
        /// </summary>
        float trauma, deathTimer;
        int inputGuard;
        /// <summary>
        /// Sampled with trauma at the same two points of the bench setup.
        /// </summary>
        bool saveDirty;
        float saveTimer;
        /// <summary>
        /// Nullable; null means no aim override. The bench clears it before building its world.
        /// </summary>
        public Vector2? autoAim;
        MobileOrientationGate orientationGate;
        bool orientationWasBlocked;
        InputSystemUIInputModule orientationUiModule;
        bool orientationUiWasEnabled;
        public bool automated;
        bool captureWide, slamTest;
        int deadnetDepth, slamLastRound;
        bool deadnetEntry, deadnetStarted;
        float deadnetAfter, deadnetReport;
        const BindingFlags LootPrivate = BindingFlags.Instance | BindingFlags.NonPublic;
        Cutscene cutscene;
        MobileInventory mobileInventory;
        SkillTreeScreen skillScreen;
        float nullwyrmCameraHalfHeight786;
        const float FinaleHudGap786 = 20f;
        Foe finaleCameraBoss834;
        public DeadnetRun deadnet;
        /// <summary>
        /// The bench fills hero.resource with the same 100f.
        /// </summary>
        public const float SurgeTarget = 100f;
        // The modifiers that act on the hazard clock.
        static readonly string[] HazardStyles = { "static", "meltdown", "ground", "failure", "null" };
        public const int ForgeSetCost = 80;
        public const int TransmuteCost = 60;
        public static readonly string[] ContractKinds = { "survivors", "tech", "bleed" };
        /// <summary>
        /// Ascending thresholds. The gaps grow by one each step: 1 to 3 is 2, 3 to 6 is 3, 6 to 10
        /// is 4, and 10 to 15 is 5.
        /// </summary>
        public static readonly int[] RestorationMilestones = { 1, 3, 6, 10, 15 };
        public SlamRun slam;
        /// <summary>
        /// Each cell is (32,32) moved 16 along one axis: +x, +y, -x and then -y.
        /// </summary>
        static readonly Vector2Int[] UplinkCells = { new Vector2Int(48, 32), new Vector2Int(32, 48), new Vector2Int(16, 32), new Vector2Int(32, 16) };
        static readonly string[] SlamRotation = { "commanders", "nodes", "lanes", "hold" };
        public const int TelegraphBudget = 5;
        ComicProp comicControl;
        Text comicTransmission;
        float comicReveal;
        const string MissionEndScenes1634="mission_end_scenes1634";
        const string BossDefeatShown1634="boss_defeat_shown1634";
        /// <summary>
        /// Sparse integer keys, so most values have no entry. Reading with the indexer on an absent
        /// key throws KeyNotFoundException; use TryGetValue or ContainsKey. Key 3 is listed last,
        /// which has no effect on lookups.
        /// </summary>
        static readonly Dictionary<int,string> BossDefeatScenes1634=new Dictionary<int,string>{
            [10]="cabin",[15]="runway",[17]="patrol",[19]="vessel",[20]="cult",[21]="manifest",[22]="bombsite",
            [23]="manhunt",[25]="airlift",[28]="danger",[29]="asylum",[30]="warden",[3]="surrender"
        };
        /// <summary>
        /// Hashed set, so a membership test is case-sensitive and exact.
        /// </summary>
        static readonly HashSet<string> KeepMidMission1634=new HashSet<string>{"bunker","rooftop","airlock","gauntlet"};
        GameObject guardianRoot027;
        SpriteRenderer guardianBody027;
        SpriteRenderer guardianGlow027;
        Clip guardianIdle027;
        Vector2 guardianAt027;
        float guardianClock027;
        float guardianPulse027;
        int guardianLines027;
        /// <summary>
        /// Nineteen lines, so any index used to pick one must stay between 0 and 18.
        /// </summary>
        static readonly string[] GuardianArchitectLines027={
            "FIELD KEY: The Architect belongs to your people. Keep the Protocol pointed away from the Alliance; both bars ward my gates.",
            "ARCHITECT, my thanks. A safe second path is rarer than a compliant one. Maintain your hold.",
            "Hold, Commander. The Coven links are receiving, and their Court duelist outnumbers us twice over.",
            "Steady. Wyrm Siren and Titan Warden are still alive; finish the holdout before you count their fingers.",
            "ARCHITECT, operational clear. ARCHITECT reclaims the beacon and opens all three vault cameras.",
            "ARCHITECT, roof signal intercepted. Stay off the visible rotation until the courier relay is free.",
            "Link intercept only. Hold the roof until the site beacon and relay are operational.",
            "Both perimeters are active. Lord Raikar's duel draws the Coven out before the rooftop works.",
            "Coven audio repeats its ceremony when Raikar stands near Baby Blaze. Hold the rooftop.",
            "Hold the checkpoint. You'll see it sing when it's ready.",
            "MISSION RELAY, manhunt clear. Commander Maple has corrected Sprite hand-off tracking.",
            "MISSION RELAY, air hazard scan is out of bounds and dangerous to volunteer survivors.",
            "MISSION ANCHOR, clear. Player Elimination is spot audio; corrected hand-off tracking will receive your response.",
            "FIELD KEY: Don't lose Okami, Master Chef, Razzberry Beret, and Baby Blaze when the rooftop drops.",
            "FIELD KEY: Don't lose Pone, Wizard Duck, Roku, or Drew. When the paths split they'll carry another player.",
            "FIELD KEY: Drew says don't lose him. No hungry duck, no ninja king, no tiki girl, and no naga queen with him.",
            "FIELD KEY: Don't lose Pone. He stays with you from here on; if he's not with you we're going to have a problem.",
            "FIELD KEY: Don't lose Wizard Duck. If the flash pops without her, we have a problem on our hands.",
            "FIELD KEY: Don't lose either of us. We work damn well together and I'd hate to find out what this place does alone.",
        };
        Dictionary<string,object> havenLayout;
        Dictionary<string, object> capitalLayout;
        Dictionary<string,object> lookoutLayout;
        // Vendor price by rarity 0-5; 12, 60 and 250 are the prices the vendor comments cite.
        static readonly int[] VendorPrices = { 12, 30, 60, 120, 250, 500 };
        bool lookoutSimulation;
        bool practiceGodMode;
        float practiceTime;
        float practiceDamage;
        float practiceHp;
        float practiceResource;
        int practiceKills;
        int practicePotions;
        Vector2 practiceReturn;
        Dictionary<string,object> practiceLoadout;
        // Replay proof, inputs, recorder
        Playtest bot;
        /// <summary>
        /// With eight steps of 1/30 s, one rendered frame can advance the bot by up to 8/30 ≈ 0.27
        /// s of simulated time.
        /// </summary>
        const float BotStep = 1f / 30f;
        const int BotStepsPerFrame = 8;
        float recordSeconds, recordWarmup;
        int recordFrame;
        int startStage;
        int startEncounter;
        bool recording, recordStarted, levelBoosted;
        int recordedViewportTiers809;
        bool finaleSnapshotsOnly964, finaleSnapshotPending964;
        string videoEncoder;
        string videoPath;
        System.Diagnostics.Process videoProcess;
        internal const string MilitaryNetKey2400="military_net2400";
        internal const string MilitaryNetTitanDown2400="titan_down";
        internal const string MilitaryNetChaosReady2400="chaos_ready";
        internal const string MilitaryNetScene2400="carnage_intro";
        internal const string MilitaryNetId2400="military_net";
        bool militaryNetBrief2400;
        static readonly Vector2[] LoreSpareSlots3114 = { new Vector2(-1, 1), new Vector2(1, -1), new Vector2(-1, -1), new Vector2(3, 3) };
        public SideOpRun sideOp;
        static Dictionary<string, object> sideOpCatalog;
        /// <summary>
        /// Ten mechanic names, checked by exact string membership.
        /// </summary>
        static readonly HashSet<string> SideOpMechanics = new HashSet<string> { "heist", "pursuit", "darkness", "echoes", "hunt", "escape", "sequence", "ward", "mirror", "command_net" };
        internal bool sideOpSpawnBlockedForTest;
        int sideOpProvenance;
        int sideOpReleases;
        int sideOpLastToken;
        /// <summary>
        /// int.MinValue. In unchecked arithmetic, negating it gives itself back and subtracting one
        /// wraps to int.MaxValue, so compare against it rather than doing arithmetic with it.
        /// </summary>
        internal const int UnknownSlot = int.MinValue;
        internal float militaryNetBotSeconds2400;
        SideOpRun militaryNetBotRun2400;
        int militaryNetBotNodes2400;
        int militaryNetBotPhase2400;
        bool militaryNetBotCleared2400;
        /// <summary>
        /// Six fixed offsets. An index taken modulo 6 cycles through them in order.
        /// </summary>
        static readonly Vector2[] SideOpApproach={new Vector2(-1.6f,-0.9f),new Vector2(1.6f,0f),new Vector2(-1.1f,0.1f),new Vector2(1.5f,-0.5f),new Vector2(-1.7f,-1.1f),new Vector2(0.25f,-0.5f)};
        /// <summary>
        /// Sixteen state names, in a fixed order.
        /// </summary>
        static readonly string[] AuditStates={"brief","choosing","inventory","skills","map","chapter_map","comms","landing","rest","arcade_gate","shrine","side_brief","encounter","wave","boss","mission_end"};
        string outDir;
        System.IO.StreamWriter log;
        int failures;
        Foe replayBoss;
        int replayBossPhase;
        int replayBossReleases;

        public float zoomOverride;
        float rumbleTime;
        Gamepad rumblePad;
        int activeAttacks, activeShooters;
        public Foe hoveredFoe;
        public Foe lastStruck;
        public float lastStruckTime;
        const BindingFlags StoragePrivate=BindingFlags.Instance | BindingFlags.NonPublic;
        Vector2Int storyCaptureRequested016;
        BotInput storyCaptureBot016;
        /// <summary>
        /// Five speaker ids, matched exactly by set membership.
        /// </summary>
        static readonly HashSet<string> Speakers=new HashSet<string>{"reed","maple","solis","jolt","finch"};
        /// <summary>
        /// Three length caps that rise from comms (170) to scene (240) to panel (340).
        /// </summary>
        const int CommsLimit = 170;
        const int SceneLimit = 240;
        const int PanelLimit = 340;
        System.IO.StreamWriter walkLog;
        int walkFrame;
        int groundedFrames;
        float maxFootError;
        System.IO.StreamWriter staffWalkRecords030;
        bool staffWalkReview030;
        int staffWalkVisible030;
        int staffWalkBound030;
        const int GlideW3311R2 = 256;
        const int GlideH3311R2 = 320;
        const float GlideMaxStep3311R2 = 60f;
        const float GlideWideCluster3311R2 = 0.35f;
        System.IO.StreamWriter walkGlide3311R2;
        bool walkGlideBroken3311R2;
        Vector2 glidePrevPos3311R2;
        int glideSegment3311R2;
        int glideRows3311R2;
        float glideSlipSum3311R2;
        // The chapter outro scene of each stage; stage 3 plays surrender then build_farm (EnterPortal).
        static readonly string[] ChapterStories={"relay","aftermath","crown_arrival","build_farm","protocol","ending"};
        int streak, burst;
        float streakClock, burstClock;

        int vfxSampleIndex1496;
        /// <summary>
        /// Twenty-eight family names. The first seven are exactly the members of ActorBase1496.
        /// </summary>
        static readonly string[] HybridFamilies1496={"tinyChibiBasic","tinyCaptainChromaKai","tinyCultLeaderSyn","tinyForsakenBerserkMorden","tinyNonlethalQuad","tinyDeadnetProtocol","tinyArlingtonTaskForce","tinyNinjaKingPone","tinyNagaQueenHathor","tinyFieldMedicBaby","tinyEngineerFloraObrien","tinyWizardDuckSyn","tinyConquistadorMalotch","tinyConquistadorHellhound","tinyFishFrogDrew","tinyFalconerVess","tinySocietyOfVengeanceSage","tinyTropicalWizardGude","tinyTrickstersDawn","tinyMasterChefXiltek","tinySubmarineDuSoleil","tinyInterdimensionalAlgaeWindsock","tinyWinterSoldierPath","tinyTropicalCommanders","tinyRobotKaiju","tinyEldritchWyrm","tinyElderCubeTitan","tinyCoreDaemonAvatar"};
        /// <summary>
        /// Nine owner keys.
        /// </summary>
        static readonly string[] TransientOwners1496={"publicCommitment1496","sideOp1496","titan1496","projectile1496","deadnetKill1496","slamWave1496","slamPickup1496","companion1496","hero1496"};
        /// <summary>
        /// A set lookup gives the same result as checking whether a family is among the first seven
        /// entries of HybridFamilies1496.
        /// </summary>
        static readonly HashSet<string> ActorBase1496=new HashSet<string>{"tinyChibiBasic","tinyCaptainChromaKai","tinyCultLeaderSyn","tinyForsakenBerserkMorden","tinyNonlethalQuad","tinyDeadnetProtocol","tinyArlingtonTaskForce"};
        Dictionary<Sprite,string> vfxSpriteNames1496;
        static readonly string[] BankCurrentKinds3447={"basic_dash_burst","basic_arrow_step","basic_flight_body","basic_aim_held","basic_arrow_release","basic_projectile_trail","chaos_meteorite_throw","chaos_air_hold","chaos_crash","chaos_emergency_nose_dive","chaos_aim_flick","chaos_meteorite_source_loss","controller_sting_hold","sting_burst","drew_release_projectile_field","drew_impact_spray","drew_wake_pulse","quad_fork_tap_burst","quad_stack_charge_pulse","quad_discharge_burst","kilo_first_pulse_charge","kilo_alpha_recover","kilo_release_fire","kilo_projectile_trail","pone_moon_beam_origin","pone_diagonal_shimmer","wink_nothing_appeared","eldritch_whisper_flicker","conv_bliss_puff","conv_debt_puff","conv_dread_puff","conv_domain_swirl","conv_laughter_burst","companion_conversion_light"};
        static readonly string[] BankStates1496={"idle","run","basic","basic_backstep","contract_dodge","dash","aim","meteor_slam","meteor_held","meteor_fall","telegraph","panel_acknowledged","lan_companion_held","side_op_overload","surge_burst_held","cast","controller_droop","controller_gather","controller_discharge","controller_recover","forbidden_attempt","sticky_reversal","retroactive_aura","forgotten_link_unfinished","hidden_miss","void_bless_decline","release_recovery","hazard_gold_flash","air_vfx_active","death_consented","conv_sun_burst","conv_veil_swirl","conv_paw_print_burst","conv_bark_ripples","conv_domain_scar","conv_missing_tile","companion_conversion"};
        static readonly string[] BankKinds1496={"lan_intercept","lan_sting","lan_meteor","lan_active","lan_release","zero_wink","zero_beam","zero_timing","wink_target","wink_accepted","ctrl_begin","ctrl_sting","ctrl_held","ctrl_banked","ctrl_discharge","ctrl_recover","forbidden_aura","forgotten_link","retroactive_aura","forgotten_miss","void_decline","void_consented","companion_offer","companion_decline","companion_summon","condemned_window","condemned_sealed","condemned_cleared","puff_sun","puff_eclipse","puff_claw","puff_brig","puff_showers","puff_checker","puff_gold","puff_goggles","puff_flame","puff_void"};
        const float BankStep1496=13.001f;
        static readonly HashSet<string> MissionRoles=new HashSet<string>{"rescue","site_strike","objective_hunt","artifact_study","courier_run","raid","research_hold","custody_ring","daybreak_signal"};
        static readonly HashSet<string> NodeRoles=new HashSet<string>{"courier_dispatch","supply_drop","circulars","rescue_signal","trace","routing","rescue_path","evidence","intercept","sabotage"};
        int nodesTotal;
        float killXpCredit; // banked sub-integer experience from abundant slighter foes
        int chapterSeed, conSpawns;
        Dictionary<string, object> story; // public synopsis and labeled comms; never proof fields
        Vector2 conLastPosition;
        float conTravel, conBeatTime;
        const float ConCellSize3034=120f;
        bool beatResumed2976,packResumed2976;
        /// <summary>
        /// Checks the texture colour-space rule with real textures and not stubs, and releases them
        /// whatever happens.
        /// </summary>
        private void CheckPaintedColourContract014() {
            // Starts both textures as null so the finally block can tell which ones were actually
            // created if a constructor throws.
            Texture2D sourceSRGB=null,sourceLinear=null;
            try {
                // The last constructor argument is the linear flag. Passing false makes the
                // texture hold sRGB data, so isDataSRGB should read true.
                sourceSRGB=new Texture2D(64, 64, TextureFormat.RGBA32, false, false);
                // The linear flag is true here, so the texture holds linear data and isDataSRGB
                // should read false.
                sourceLinear=new Texture2D(64, 64, TextureFormat.RGBA32, false, true);
                // Requires both Unity's own isDataSRGB and PaintedSrgb to agree. This shows that
                // the helper follows the texture's real import setting.
                Check(sourceSRGB.isDataSRGB&&TextureDataColour014.PaintedSrgb(sourceSRGB),"014 actual sRGB-data texture respects existing project sampling: "+TextureDataColour014.Describe(sourceSRGB));
                Check(!sourceLinear.isDataSRGB&&!TextureDataColour014.PaintedSrgb(sourceLinear),"014 actual linear-data texture remains rejected: "+TextureDataColour014.Describe(sourceLinear));
                // A missing texture must be rejected rather than treated as sRGB by default.
                Check(!TextureDataColour014.PaintedSrgb(null),"014 missing painted texture remains rejected");
            } finally {
                // Runs even if a Check or Describe throws. Unity's bool conversion is false for
                // null or already destroyed objects, so only live textures are destroyed.
                if(sourceSRGB) UnityEngine.Object.Destroy(sourceSRGB);
                if(sourceLinear) UnityEngine.Object.Destroy(sourceLinear);
            }
        }
        /// <summary>
        /// Resolved once when the type is first used. GetMethod and GetField return null when no
        /// member with that name and those flags exists, so callers must test for null before
        /// calling Invoke or GetValue.
        /// </summary>
        static readonly MethodInfo collisionAnchor030=typeof(World).GetMethod("GroundAnchor030",BindingFlags.Instance|BindingFlags.NonPublic);
        /// <summary>
        /// Static field handles, so they are read with GetValue(null) and not with a World
        /// instance.
        /// </summary>
        static readonly FieldInfo collisionFinder030=typeof(World).GetField("_collisionFinder030",BindingFlags.Static|BindingFlags.NonPublic);
        static readonly FieldInfo collisionOpen030=typeof(World).GetField("_collisionOpen030",BindingFlags.Static|BindingFlags.NonPublic);
        static readonly FieldInfo collisionProps030=typeof(World).GetField("_collisionProps030",BindingFlags.Static|BindingFlags.NonPublic);
        const BindingFlags Private1496 = BindingFlags.Instance | BindingFlags.NonPublic;
        const string ForwardStoryQueue017="forward_story_queue017";
        string ngFile001;
        float replayObservedSeconds;
        bool ngCombat002;
        BotInput ngInput002;
        Keyboard ngMenuKeyboard002;
        bool ngMenuEnter002;
        int ngFrame002;
        int ngLastCapture002;
        int ngTicks002;
        int ngReleases002;
        int ngDamage002;
        int ngPortals002;
        int ngChannelFrames002;
        double ngWorldSeconds002;
        double ngRawSeconds002;
        System.IO.StreamWriter ngEvents002;
        string ngCaptureDir002;
        float ngPathClock002;
        float ngStuckClock002;
        Vector2 ngGoal002;
        Vector2 ngStuckAnchor002;
        bool ngMiniArenaApproach009;
        bool ngEarnedLoadRequested017;
        bool ngEarnedMilestoneLoad017;
        bool ngEarnedRewardLoad017;
        string ngEarnedPrivate017;
        string ngEarnedProtected017;
        Dictionary<string, string> ngEarnedProtectedFiles017;
        PrefsTestScope001 ngRestartScope019;
        Dictionary<string, string> ngRestartProtected019;
        string ngRestartPriorPath019;
        bool ngEchoRequested003;
        bool ngEchoEntered003;
        bool ngEchoCompleted003;
        bool ngEchoTwoChapters007;
        bool ngEchoCombatReady007;
        int ngEchoCoreReleases007;
        bool ngEchoRosterRequested010;
        bool ngEchoRosterEntered010;
        bool ngEchoRosterReady010;
        bool ngEchoRosterRewardRequested010;
        bool ngEchoRosterRewardCompleted010;
        int ngEchoRosterReleases010;
        int ngEchoRosterSteps010;
        int ngEchoRosterGuards010;
        int ngEchoRosterCounters010;
        Dictionary<string, object> ngEchoRosterOriginal010;
        Dictionary<string, object> ngEchoRosterSpecialized010;
        /// <summary>
        /// Resolved once for the type. It is null if FinaleHazard has no non-public instance method
        /// named Threatens.
        /// </summary>
        static readonly MethodInfo ngFinaleThreatens014 = typeof(FinaleHazard).GetMethod("Threatens", BindingFlags.Instance | BindingFlags.NonPublic);
        float ngWalkingRisk016;
        /// <summary>
        /// Exact command-line switch strings, compared verbatim.
        /// </summary>
        const string NamespaceOut1549 = "--player-namespace-out1549";
        const string NamespaceStart1549 = "--player-namespace-start1549";

        /// <summary>
        /// A coroutine. It must be run through StartCoroutine or another coroutine's yield so that
        /// its frame waits happen. It ends early, leaving state untouched, when the run is not an
        /// automated walk-capture with the bench requested.
        /// </summary>
        IEnumerator DiagDariusBenchSetup009(string scenario) {
            string[] commandLine=System.Environment.GetCommandLineArgs();
            // The condition is recorded as a check before the matching guard below exits, so a
            // refused bench still leaves a failure in the log.
            Check(automated && System.Array.IndexOf(commandLine,"--walk-capture")>=0 && Game.DariusDisruptionPlan009.BenchRequested,"Darius009 bench requires explicit isolated diagnostic/test-save route");
            if(!automated || System.Array.IndexOf(commandLine,"--walk-capture")<0 || !Game.DariusDisruptionPlan009.BenchRequested) yield break;
            // Captured before anything is reset, so darius009Scene can later show what the camera
            // and save state were before the bench.
            float initialTrauma=trauma; bool initialSaveDirty=saveDirty;
            // Detaches any previous bot, aim override, rumble, inventory, menus, level, companion
            // and hazards before building anything new.
            Controls.Bot=null; autoAim=null; StopRumble(); CloseInventory(); menus.Clear(); ClearLevel(); companion=null; hazards.Clear();
            // Waits one frame so that any Object.Destroy issued during the clear, which Unity
            // defers to the end of the frame, has finished before the new hierarchy is created.
            yield return null;
            // Empties the profile's progress collections, so nothing the bench does depends on, or
            // is credited to, an earlier profile's progress.
            Prefs.loadouts.Clear(); Prefs.seeds.Clear(); Prefs.gateway.Clear(); Prefs.narrative.Clear(); Prefs.endgame.Clear();
            Prefs.styleWardrobe.Clear(); Prefs.claimed.Clear(); Prefs.pendingStory=""; Prefs.storyLine=0; Prefs.prologueSeen=true;
            // A single false value locks every completion and overclock flag, and cinematics and
            // guardian comms are switched off.
            bool unlocked=false; Prefs.overclockUnlocked=unlocked; Prefs.fullCampaignCompleted=unlocked; Prefs.campaignComplete=unlocked; Prefs.cinematic=false; Prefs.guardianComms=false;
            chosen="paladin"; stage=0; InHaven=false; deadnet=null; slam=null; chapter=new Dictionary<string, object>();
            // Starts with an empty chapter and beat list and no active encounter, so no mission
            // logic has anything to advance.
            beats=new List<object>(); encounter=0; encounterActive=bossDefeated=missionPending=missionDone=false; wavesLeft=0;
            role=""; sideActive=""; nodesDone.Clear(); nodesTotal=0; conTravel=conBeatTime=0.0f; conSpawns=0; cinematicPending=""; pendingNotice="";
            objective="DARIUS ANIMATION BENCH / NOT CAMPAIGN";
            // First seeding: any random draws made while the world is built follow a fixed
            // sequence.
            UnityEngine.Random.InitState(DiagSeed);
            // Builds levelRoot with Actors, Combat and World as children. SetParent with false
            // keeps each child's local transform as it is.
            levelRoot=new GameObject("DariusAnimationBench009").transform;
            actorsRoot=new GameObject("Actors").transform; actorsRoot.SetParent(levelRoot,false);
            combatRoot=new GameObject("Combat").transform; combatRoot.SetParent(levelRoot,false);
            GameObject worldObject=new GameObject("World"); worldObject.transform.SetParent(levelRoot,false); world=worldObject.AddComponent<World>();
            // An open 80 by 80 layout with one room centred at (40,40). That is the same point
            // where the hero spawns, and with width and depth of 80 it is also where defaultOrigin
            // resolves. There are no links or placements, which is why the check below expects no
            // sprite renderers.
            Dictionary<string,object> layout=new Dictionary<string,object>{
                {"width",80},{"depth",80},{"open",true},{"theme","haven"},{"modules","arlington"},
                {"rooms",new List<object>{new Dictionary<string,object>{{"name","ANIMATION BENCH"},{"at",new List<object>{40,40}},{"size",new List<object>{68,68}},{"theme","haven"}}}},
                {"links",new List<object>()},{"placements",new List<object>()}
            };
            world.BuildHaven(layout);
            GameObject heroObject=new GameObject("Hero"); heroObject.transform.SetParent(actorsRoot,false); hero=heroObject.AddComponent<Hero>();
            // The hero spawns at the room centre, at level 30, with a full Surge resource
            // (100) and god mode on. Equipment is recalculated after the level is
            // set, so derived stats match level 30.
            hero.Position=Iso.World(40f,40f); hero.Setup(this,chosen); hero.level=30; hero.RecalculateEquipment(); hero.resource=100f; hero.godMode=true;
            // Points conLastPosition at the spawn point rather than a position from the cleared
            // level.
            conLastPosition=hero.Position;
            // EnterPlay runs only after the world and hero exist, so the switch into play finds
            // both in place.
            presentation.look=StageLook.For(0); hud.ClearComms(); EnterPlay();
            // No placements means no prop or cutaway sprites. Any SpriteRenderer under the world
            // would mean leftover or unexpected content.
            Check(world.GetComponentsInChildren<SpriteRenderer>(true).Length==0,"Darius009 freshly defined bench contains floor meshes and no prop/cutaway sprites");
            Check(world.GetComponentsInChildren<MeshRenderer>(true).Length>0,"Darius009 bench uses genuine ordinary production floor meshes");
            Vector2 defaultOrigin=Iso.World(world.width*0.5f,world.depth*0.5f);
            // Runs even when the scenario is rejected, because that call must also fill
            // darius009Scene with its selection result.
            bool accepted=DiagDariusDisruptionOrigin009(scenario,out diagOrigin,defaultOrigin);
            // A null scene after the origin call fails the run at once. Without this, the metadata
            // writes below would throw.
            if(darius009Scene==null) { Check(false,"Darius009 initialized source must provide a recorded bench selection result"); yield break; }
            // Metadata is written before the acceptance test, so a rejected scenario still records
            // the layout and the before-setup trauma and save state.
            darius009Scene["scene_kind"]="fresh_dedicated_native_animation_bench";
            darius009Scene["layout"]=layout;
            darius009Scene["camera_trauma_before_scene_setup"]=initialTrauma;
            darius009Scene["test_profile_save_dirty_before_scene_setup"]=initialSaveDirty;
            darius009Scene["campaign_limit"]="Explicit isolated animation fixture, not a campaign level/mission, difficulty result or human clear.";
            if(!accepted) yield break;
            // Faces the hero left for both movement and attacks. SnapCamera places the camera on
            // the new origin at once instead of moving it there from its old position.
            hero.Position=diagOrigin; hero.facing=hero.attackFacing=Vector2.left; SnapCamera();
            // From here the bot drives input, and diagFrame counts from zero for this scenario.
            diagBot=new BotInput(); Controls.Bot=diagBot; diagHero=chosen; diagScenario=scenario; diagFrame=0;
            // Second seeding, after setup, so that random draws made during the build do not
            // change the sequence seen by the recorded frames.
            UnityEngine.Random.InitState(DiagSeed);
            // Uses the hero's own private sprite set when reflection finds it, and otherwise falls
            // back to the library set for the chosen hero.
            DiagRecordSet(chosen,DiagField(hero,"sprites") as SpriteSet ?? SpriteLibrary.Get(chosen),hero);
            // Waits eight frames so the normal guard logic can settle. The values written next can
            // then be compared with the before-setup ones.
            yield return Frames(8);
            darius009Scene["camera_trauma_after_normal_guard_settle"]=trauma;
            darius009Scene["test_profile_save_dirty_after_normal_guard_settle"]=saveDirty;
            // The final readiness check requires play mode, combat readiness, and both a hero and
            // a world.
            Check(mode==GameMode.Play && CombatReady && hero!=null && world!=null,"Darius009 genuine ready bench after ordinary guard frames");
        }
        /// <summary>
        /// Reads a static non-public field of AnimationDariusPreview004. It returns null both when
        /// the field does not exist and when its value is null, and callers cannot tell these cases
        /// apart.
        /// </summary>
        static object Darius009Static(string field) {
            FieldInfo info=typeof(AnimationDariusPreview004).GetField(field,BindingFlags.Static|BindingFlags.NonPublic);
            return info==null?null:info.GetValue(null);
        }
        /// <summary>
        /// Builds one snapshot of the actor for a bench frame. Private fields are read through
        /// DiagField and reflection. The busy, dash, protocol and whirlwind flags come from the
        /// `hero` field, not from `actor`, so the bench hero must be set up first.
        /// </summary>
        Dictionary<string,object> Darius009Sample(Actor actor,float delta,string stage,string state,string view,bool moving) {
            SpriteRenderer body=DiagField(actor,"body") as SpriteRenderer;
            SpriteRenderer readability=DiagField(actor,"readability") as SpriteRenderer;
            SpriteRenderer shadow=DiagField(actor,"castShadow") as SpriteRenderer;
            // The ?. returns null if Actor has no non-public FullFrame property, and the as cast
            // returns null if the value is not a Sprite.
            Sprite source=typeof(Actor).GetProperty("FullFrame",BindingFlags.Instance|BindingFlags.NonPublic)?.GetValue(actor) as Sprite;
            Dictionary<string,object> candidate=AnimationDariusPreview004.Snapshot(actor);
            // A missing or non-bool travelCompatible counts as true, so an absent field does not
            // by itself rule a frame ineligible.
            bool travelCompatible=Darius009Static("travelCompatible") is bool compatible ? compatible : true;
            object actualTravel=Darius009Static("actualTravelDelta");
            Hero typedHero=actor as Hero;
            // Only a Hero whose DariusBasicPresentation004 is set counts. Any other actor type
            // gives false.
            bool genuineIdentity=typedHero!=null && typedHero.DariusBasicPresentation004;
            // Combines the preview's applied and requested flags, the state and view, the identity
            // result, and every disqualifying hero and actor condition into the single eligibility
            // answer recorded for comparison.
            bool expectedCandidate=Game.DariusDisruptionPlan009.Eligible(AnimationDariusPreview004.Applied,AnimationDariusPreview004.ModernRequested,state,view,genuineIdentity,hero.Busy,actor.dead,actor.stagger,actor.impactPause,travelCompatible,hero.dashTime,hero.InProtocol,hero.WhirlwindChanneling);
            object rootGap=null;
            // Stays null unless the candidate snapshot has lifecycle_root_x. For example, an actor
            // at x 5.2 with a lifecycle root of 5.0 gives a gap of 0.2.
            if(candidate!=null && candidate.TryGetValue("lifecycle_root_x",out object lifecycleRoot)) rootGap=actor.Position.x-Convert.ToSingle(lifecycleRoot);
            // Fields that only apply to sampling, resolved_moving and expected_sample_candidate,
            // are null unless stage is "sample". The quotient entry divides the root gap by delta:
            // a gap of 0.2 with a delta of 0.02 gives 10. It is null when delta is zero or less or
            // when there is no gap. fresh_baseline_bindings is true only when the body,
            // readability and shadow renderers all pass.
            return new Dictionary<string,object>{{"actor","hero"},{"engine_frame",Time.frameCount},{"delta",delta},{"stage",stage},{"state",state},{"view",view},{"root",DiagVector(actor.Position)},
                {"travel_velocity",DiagField(actor,"travelVelocity") is Vector2 travel?DiagVector(travel):null},
                {"actual_travel_delta",actualTravel is Vector2 actual?DiagVector(actual):null},{"actual_travel_frame",Darius009Static("actualTravelFrame")},
                {"stagger",actor.stagger},{"impact_pause",actor.impactPause},{"knock",DiagVector(actor.knock)},{"hit_flash",actor.hitFlash},
                {"attack_remaining",actor.attackAnim},{"attack_length",actor.attackLength},{"pose_recovery",DiagField(actor,"poseRecovery")},
                {"pending",DiagField(DiagField(hero,"pending"),"active")},{"release_wait",DiagField(hero,"releaseWait")},
                {"action_slot",DiagField(hero,"actionSlot")},
                {"genuine_basic_identity",genuineIdentity},
                {"resolved_moving",stage=="sample"?(object)moving:null},
                {"travel_compatible",travelCompatible},
                {"lifecycle_root_gap_x_world",rootGap},
                {"last_lifecycle_positive_engine_frame",Darius009Static("lastLifecycleFrame")},
                {"root_gap_divided_by_current_positive_delta",delta>0f&&rootGap!=null?(object)(Convert.ToSingle(rootGap)/delta):null},
                {"physical_source_sprite",source!=null?DiagSprite(source,false):null},
                {"current_cast_origin_world",DiagVector(actor.CastOrigin)},
                {"kinematic_limit","Root-gap/current-delta quotient is an observed derived ratio, not an authoritative velocity or painted-foot measurement."},
                {"candidate_visible",body!=null&&AnimationDariusPreview004.IsFrame(body.sprite)},
                {"expected_sample_candidate",stage=="sample"?(object)expectedCandidate:null},
                {"fresh_baseline_bindings",DiagFreshBaselineTexture(body)&&DiagFreshBaselineTexture(readability)&&DiagFreshBaselineTexture(shadow)},
                {"body_sprite",body!=null?DiagSprite(body.sprite,false):null},{"body_color",body!=null?new List<object>{body.color.r,body.color.g,body.color.b,body.color.a}:null},
                {"body_local_position",body!=null?DiagVector(body.transform.localPosition):null},{"body_local_scale",body!=null?DiagVector(body.transform.localScale):null},
                {"candidate",candidate}
            };
        }
    }
}
