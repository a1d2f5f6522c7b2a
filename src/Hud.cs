/*
 * Builds and drives the in-play heads-up display. Create assembles every widget once under the
 * canvas. Refresh then reads hero, target, run and objective state from the game, writes it into
 * those widgets and advances all timers by the unscaled frame delta. Toast, Comms, FinaleComms,
 * FinaleNotice, Streak and AnnounceLevel mostly store text in queues or timed fields, and Refresh
 * chooses what to show. The XP animation, level notices and finale conversations are each bound to
 * the hero, profile path and account objects that were current when they started, and are dropped
 * when those change. SetCompact switches between the desktop action bar, whose layout is
 * snapshotted at build time and restored on exit, and a corner layout that is recomputed in screen
 * pixels by searching for clear rectangles between visible cards.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.UI;

namespace SeltaVik
{
    // The in-play HUD. On desktop a bottom action bar holds the life and resource orbs, the XP bar,
    // the portrait and six skill slots plus Core and potion; menu buttons, objective, comms, toast and
    // level banner sit around it. Compact mode lays the same state out in fixed screen corners.
    public class Hud : MonoBehaviour
    {
        /// <summary>
        /// Owning game, assigned by Create before Build runs. Build, the button listeners and
        /// Refresh all read hero, mode, camera and objective state through it.
        /// </summary>
        Game game;
        /// <summary>
        /// Canvas above the HUD root, which Create finds even when it is inactive. Every layout
        /// pass divides screen pixels by its scaleFactor, floored at .01 so a zero scale cannot
        /// divide by zero.
        /// </summary>
        Canvas ownerCanvas;
        public RectTransform root;
        public Minimap minimap;
        /// <summary>
        /// Indexed like KeyActs: 0 is the primary attack, 1 to 4 are the skills and 5 is the
        /// ultimate. Refresh gives each glyph the current binding label of the matching action.
        /// </summary>
        readonly Text[] keyLabels = new Text[6];
        readonly ButtonGlyph009[] keyGlyphs = new ButtonGlyph009[6];
        /// <summary>
        /// One glyph per compact controller action, indexed by SkillHudLayout.ControlAt position 0
        /// to 6 like the other compactAction arrays.
        /// </summary>
        readonly ButtonGlyph009[] compactActionGlyphs = new ButtonGlyph009[7];
        /// <summary>
        /// Cache key made of the hero kind, the selected Core and the five equipped branches.
        /// RefreshBuildIcons rebuilds the slot sprites only when a freshly built key differs, and
        /// Refresh blanks it when the hero kind changes so the next pass must rebuild.
        /// </summary>
        string iconKey = "";
        Image face;
        Image lifeFill, resourceFill, lifeTrailFill;
        Image xpFill, bossFill;
        Image toastBack, bannerBack, bannerCrest;
        Image vignette;
        Image lifeSurface, resourceSurface;
        Text lifeText, resourceText, levelText, xpText, potionText, goldText, toastText;
        Text bossName, bannerTitle, bannerLine, bannerPerks;
        CanvasGroup bannerGroup;
        // Boss phase subtitle
        Text bossAffixes;
        RectTransform surgeBar, surgeFill, surgeTime, surgeEdge;
        Text surgeLabel, surgeClock;
        Image surgeTimeImage;
        GameObject levelBadge, overclockBadge;
        Image overclockArt, overclockGlow;
        Text overclockRank, overclockPlate;
        Text heroName, heroLine, statusText, deniedText, hintText, tooltipText;
        Text objectiveTitle, objectiveText, objectiveDistance;
        RectTransform bossBar, tooltip, comms;
        RectTransform upgradeButton, potionRect, actionBar;
        Image potionShade;
        Image portraitAccent;

        Text coreLock, potionKey, coreKey;

        ButtonGlyph009 potionGlyph, coreGlyph;
        Image coreIcon, coreFrame;
        RectTransform coreRect;
        RectTransform skillsButton;
        Text skillsLabel;
        Text inventoryLabel;
        Text optionsLabel;
        Text resourceCaption;
        RectTransform menuRect;
        BossBar targetBar;
        Image commsPortrait;
        Text commsSpeaker, commsText;
        Text streakTitle, streakLine;
        /// <summary>
        /// Seconds left on the streak announcement. Streak sets it to 3, and Refresh or
        /// TickCompactNoticeTimers count it down. Its value also drives the fade and the opening
        /// scale punch.
        /// </summary>
        float streakTime;
        /// <summary>
        /// True while the corner layout is active. Only SetCompact changes it, and most layout and
        /// timer code branches on it.
        /// </summary>
        bool compact;
        readonly List<GameObject> bossNotches = new List<GameObject>();
        /// <summary>
        /// Per-slot widgets of the action bar, indexed 0 to 5 in KeyActs order. Refresh maps index
        /// i to skill i - 1, so index 0 is the primary attack and never gets a cooldown shade.
        /// </summary>
        readonly Image[] icons = new Image[6], shades = new Image[6], highlights = new Image[6], frames = new Image[6];
        readonly Text[] cooldownTexts = new Text[6], lockTexts = new Text[6];
        readonly RectTransform[] slotRects = new RectTransform[6];
        readonly List<RectTransform> buttons = new List<RectTransform>();
        /// <summary>
        /// Seconds of glow left after a skill turns ready: it is set to .45 on the ready edge and
        /// decays by dt. wasReady holds the previous refresh's readiness, so the edge is detected
        /// only once.
        /// </summary>
        readonly float[] readyFlash = new float[6];
        readonly bool[] wasReady = new bool[6];
        /// <summary>
        /// Displayed life fraction of the damage trail, starting full. It jumps up with healing and
        /// slides down toward the real fraction after damage.
        /// </summary>
        float lifeTrail = 1f;
        /// <summary>
        /// Frame number at which each compact notice timer was last charged, or -1.
        /// TickCompactNoticeTimers skips a timer already charged in the current frame, so repeated
        /// calls within one frame cannot drain it twice.
        /// </summary>
        int compactToastChargeFrame = -1, compactBannerChargeFrame = -1,
            compactCommsChargeFrame = -1, compactStreakChargeFrame = -1;

        /// <summary>
        /// Remaining seconds for the toast, the level banner and the current comms line. pulse
        /// accumulates unscaled time and is the phase for every sine animation. bannerLength holds
        /// the duration last given to a banner.
        /// </summary>
        float toastTime, bannerTime, commsTime, pulse, bannerLength = 5.5f;
        // How far desktop notices drop to clear the target frame.
        float desktopNoticeDrop022;
        /// <summary>
        /// Set by ShowToast when the toast text is the controller-disconnect message. The finale
        /// rail and the comms logic let that toast take priority over story content, and Refresh
        /// clears it once play is running.
        /// </summary>
        bool controllerDisconnectToast;
        /// <summary>
        /// Levels passed to AnnounceLevel that have not yet been bannered. Refresh drains the whole
        /// queue at once and shows only its last entry.
        /// </summary>
        readonly Queue<int> pendingLevels = new Queue<int>();
        /// <summary>
        /// Ordinary comms lines, each held as speaker key, text and duration. A duration of 0 lets
        /// UpdateComms derive the display time from the text length.
        /// </summary>
        readonly Queue<System.ValueTuple<string,string,float>> commsQueue =
            new Queue<System.ValueTuple<string,string,float>>();
        readonly Queue<System.ValueTuple<string,string,float>> finaleCommsQueue =
            new Queue<System.ValueTuple<string,string,float>>();
        /// <summary>
        /// Story notices waiting for the compact finale rail. QueueFinaleNotice refuses new entries
        /// once 16 are waiting, and UpdateFinaleNotices shows one every 2.5 seconds.
        /// </summary>
        readonly Queue<string> finaleNotices = new Queue<string>();
        /// <summary>
        /// Hero and profile path that the pending level notices belong to.
        /// SyncProgressionNoticeOwner drops the notices when either of these changes, or when the
        /// account or loadout object changes, comparing those two objects by reference.
        /// </summary>
        Hero progressionNoticeHero; string progressionNoticeProfile;
        object progressionNoticeAccount, progressionNoticeLoadouts;
        bool progressionNoticeOwnerSet, recoveredToastActive;
        /// <summary>
        /// A recovered-level toast held back until the displayed XP reaches
        /// recoveredLevelToastLevel. Refresh releases it; ClearProgressionNotices or a new Toast
        /// discards it.
        /// </summary>
        string recoveredLevelToast; int recoveredLevelToastLevel;
        string heroKind = "";
        /// <summary>
        /// Last GearAdvisor result for adviceHero. adviceCheck counts the seconds to the next
        /// query: it starts at 3 for a new hero and is reset to 2 after each query.
        /// </summary>
        GearAdvisor.Recommendation recommendation;
        Hero adviceHero;
        float adviceCheck = 3f;
        /// <summary>
        /// Seconds since the HUD began counting. It fades the controls hint out between 87 and 90
        /// seconds.
        /// </summary>
        float hintAge = 0f;
        /// <summary>
        /// Level of the banner most recently laid out, or 0. SetCompact re-lays that banner so its
        /// text and size match the new mode, and a different displayed level cuts a running banner
        /// short.
        /// </summary>
        int lastBannerLevel;
        // A scripted finale conversation owns the same bottom-left rail as advice and streak text.
        bool finaleProducerOpen, preserveFinalePresentation;
        /// <summary>
        /// finaleCuesToQueue is how many of the next FinaleComms calls still belong to the open
        /// scripted conversation. finaleCommsStage is the game stage recorded when the finale
        /// context was bound.
        /// </summary>
        int finaleCuesToQueue, finaleCommsStage;
        /// <summary>
        /// True while any finale element is queued, open or still timed. Compact layout then gives
        /// the finale rail priority and hides the objective card, the banner and the streak.
        /// </summary>
        bool FinalePresentationActive => FinaleCommsActive || finaleNotices.Count > 0 || finaleNoticeTime > 0f || finaleWarningTime > 0f;
        /// <summary>
        /// True while a finale producer is open, finale lines are waiting, or a finale line is on
        /// screen.
        /// </summary>
        bool FinaleCommsActive => finaleProducerOpen || finaleCommsQueue.Count > 0 || finaleCommsShowing;
        /// <summary>
        /// Remaining display seconds for the current finale notice and warning. They count down
        /// only while their panels are visible.
        /// </summary>
        float finaleNoticeTime, finaleWarningTime;
        string finaleNoticeText, finaleWarningText;
        Image finaleNoticeBack, finaleWarningBack;
        Text finaleNoticeLabel, finaleWarningLabel;
        /// <summary>
        /// Visibility flags written by the layout passes. The compact finale rail sets them when it
        /// places a panel; the desktop branch of Refresh sets them from timers and mode.
        /// UpdateFinaleNotices and UpdateComms charge time only against visible items.
        /// </summary>
        bool finaleCommsVisible, finaleNoticeVisible, finaleWarningVisible,
            finaleCommsShowing;
        // Bind the stage-off conversation to the run and account in which it was requested.
        Hero finaleCommsHero; string finaleCommsProfile;
        /// <summary>
        /// World, account and loadout objects captured by BindFinaleContext and compared by
        /// reference in SyncFinaleCommsContext.
        /// </summary>
        object finaleCommsWorld, finaleCommsAccount, finaleCommsLoadouts;

        // Compact presents the same state from fixed corners instead of scaling the HUD.
        RectTransform compactVitals, compactTarget, compactController;
        /// <summary>
        /// Compact vitals texts; LayoutCompactInfo rewrites their contents and sizes on every
        /// compact refresh.
        /// </summary>
        Text compactHero, compactLife, compactFocus, compactProgress, compactSkillPoints,
            compactTargetName, compactTargetDetail;
        Image compactLifeFill, compactFocusFill, compactXpFill, compactTargetFill,
            compactPortrait, compactPortraitRing,
            skillPointsBack, compactSkillPointsBack;
        /// <summary>
        /// Seven compact controller action cards, each with an icon, cooldown shade, key glyph and
        /// time label, all indexed by control position.
        /// </summary>
        readonly RectTransform[] compactActions = new RectTransform[7];
        readonly Image[] compactActionIcons = new Image[7], compactActionShades = new Image[7];
        readonly Text[] compactActionKeys = new Text[7], compactActionTimes = new Text[7];
        /// <summary>
        /// Boss potion-threshold markers for the compact target card, one per BossBar.PotionMarks
        /// entry. Each is stored as potion icon, bar tick, disc background and strike-through line.
        /// </summary>
        readonly List<(Image marker, Image slot, Image background, Image spent)>
            compactPotionMarkers = new List<(Image, Image, Image, Image)>();
        /// <summary>
        /// Desktop anchors, pivot, position, size and scale, captured at the end of Build before
        /// any compact layout runs. SetCompact restores them when compact mode ends, so leaving it
        /// leaves no compact geometry behind.
        /// </summary>
        readonly Dictionary<RectTransform, RectState> desktopRects =
            new Dictionary<RectTransform, RectState>();
        /// <summary>
        /// Font sizes, best-fit limits and alignment of the texts that compact layout rewrites;
        /// SetCompact restores them alongside desktopRects.
        /// </summary>
        readonly Dictionary<Text, TextState> desktopTexts = new Dictionary<Text, TextState>();
        /// <summary>
        /// When set, it replaces Screen.safeArea as the working area for every compact placement.
        /// </summary>
        internal Rect? CompactSafeAreaOverride;
        /// <summary>
        /// The objective card is found as the parent of the title text, so moving the title under
        /// another parent changes what this returns.
        /// </summary>
        internal RectTransform ObjectivePanel => objectiveTitle.transform.parent as RectTransform;
        internal RectTransform SurgePanel => surgeBar;
        internal RectTransform VitalsPanel => compact ? compactVitals : actionBar;
        /// <summary>
        /// The target frame's own rect on desktop; the compact target card in compact mode.
        /// </summary>
        internal RectTransform TargetPanel => compact ? compactTarget : (RectTransform)targetBar.transform;
        internal RectTransform CommsPanel => comms;
        internal RectTransform ToastPanel => toastBack.rectTransform;
        internal RectTransform CompactControllerPanel => compactController;
        /// <summary>
        /// Seconds left on the current comms line. It can fall below zero because not every
        /// countdown clamps it.
        /// </summary>
        internal float CommsRemaining => commsTime;
        /// <summary>
        /// When set, PresentedExperience advances by this delta instead of the frame's unscaled
        /// delta, so the XP animation can be stepped at a fixed rate.
        /// </summary>
        internal float? ExperienceDeltaOverride;

        /// <summary>
        /// Builds a HUD under the given canvas. A new root rect carries the component, and game,
        /// ownerCanvas and root are assigned before Build because Build and Minimap.Create read
        /// them.
        /// </summary>
        public static Hud Create(Game g, Transform canvas)
        {
            var root = UI.Rect(canvas, "HUD");
            UI.Fill(root, 0f);
            var hud = root.gameObject.AddComponent<Hud>();
            hud.game = g;
            hud.ownerCanvas = canvas.GetComponentInParent<Canvas>(true);
            hud.root = root;
            hud.Build();
            return hud;
        }

        /// <summary>
        /// Action for each bar slot index. keyLabels, keyGlyphs, slotRects and
        /// RefreshSkillPositions all rely on this order.
        /// </summary>
        static readonly Act[] KeyActs =
            { Act.Attack, Act.Skill1, Act.Skill2, Act.Skill3, Act.Skill4, Act.Ultimate };

        // Textures for the action bar backdrop and the low-life vignette, built once.
        static Sprite plate;
        /// <summary>
        /// Cached low-life mask sprite shared by every HUD instance; Vignette builds it on first
        /// use.
        /// </summary>
        static Sprite vignetteSprite;

        /// <summary>
        /// Returns the shared action-bar backdrop, building it on the first call. It is an 8 by 64
        /// texture: row 0 (the bottom) takes the darker color and row 63 the lighter one. Pow(v,
        /// 1.6) keeps the lower part dark longer; at mid height v is about .5 and the blend is only
        /// about .33.
        /// </summary>
        static Sprite Plate()
        {
            if (plate != null) return plate;
            // No mipmaps and a clamped wrap mode, so sampling the stretched gradient cannot bleed
            // between its top and bottom rows.
            var t = new Texture2D(8, 64, TextureFormat.RGBA32, false);
            t.wrapMode = TextureWrapMode.Clamp;
            for (int y = 0; y < 64; y++)
            {
                float v = y / 63f;
                var col = Color.Lerp(new Color(0.025f, 0.022f, 0.024f, 0.97f),
                                     new Color(0.11f, 0.095f, 0.085f, 0.96f), Mathf.Pow(v, 1.6f));
                for (int x = 0; x < 8; x++) t.SetPixel(x, y, col);
            }
            t.Apply();
            // Uses 1 pixel per unit and a full-rect mesh, and caches the sprite so later calls
            // return the same object.
            return plate = Sprite.Create(t, new Rect(0f, 0f, 8f, 64f), new Vector2(0.5f, 0.5f), 1f, 0, SpriteMeshType.FullRect);
        }

        // A soft edge mask, tinted red when life runs low so the screen itself warns the player.
        static Sprite Vignette()
        {
            // Built once on first use; later calls return the cached sprite.
            if (vignetteSprite != null) return vignetteSprite;
            const int N = 128;
            var t = new Texture2D(N, N, TextureFormat.RGBA32, false);
            t.wrapMode = TextureWrapMode.Clamp;
            for (int y = 0; y < N; y++)
                for (int x = 0; x < N; x++)
                {
                    // Maps pixel centers to -1..1 on both axes. The .8 weight shrinks the
                    // distance, pushing the ring outward: d is about .89 at the middle of an edge,
                    // about 1.26 in a corner and 0 at the center, compared against the .55 and
                    // 1.15 bounds passed below.
                    float nx = (x + 0.5f) / N * 2f - 1f, ny = (y + 0.5f) / N * 2f - 1f;
                    float d = Mathf.Sqrt(nx * nx * 0.8f + ny * ny * 0.8f);
                    // Opaque only towards the edges; the center stays clear.
                    float a = V.Smoothstep(0.55f, 1.15f, d);
                    // The texels are white and only alpha varies, so the Image color set in
                    // Refresh tints the whole mask.
                    t.SetPixel(x, y, new Color(1f, 1f, 1f, a));
                }
            t.Apply();
            return vignetteSprite = Sprite.Create(t, new Rect(0f, 0f, N, N), new Vector2(0.5f, 0.5f), 1f, 0, SpriteMeshType.FullRect);
        }

        /// <summary>
        /// True while a toast has time left, so callers can hold back their own guidance while it
        /// shows.
        /// </summary>
        public bool GuideBlocked => toastTime > 0f;
        /// <summary>
        /// Ends the toast at once. It also forgets whether the toast was the disconnect message or
        /// a recovered-level notice, and drops any held recovered-level toast.
        /// </summary>
        public void ClearToast()
        {
            toastTime = 0f;
            controllerDisconnectToast = recoveredToastActive = false;
            recoveredLevelToast = null;
            recoveredLevelToastLevel = 0;
        }
        /// <summary>
        /// Reports whether the mouse is over a HUD control. Compact mode checks only the minimap.
        /// Otherwise, a pad or a hidden HUD reports false, and the mouse is tested against the
        /// potion, the six slots, the Core slot and any active menu button.
        /// </summary>
        public bool PointerOverHudControl()
        {
            // Compact mode only guards the minimap; a controller never points at the HUD.
            if (compact && minimap.ContainsCompactPoint(Controls.MouseScreen()))
                return true;
            // In compact mode this is reached only when the minimap missed, so compact mode never
            // claims the action bar.
            if (compact || Controls.UsingPad || !root.gameObject.activeInHierarchy) return false;
            Vector2 m = Controls.MouseScreen();
            if (RectTransformUtility.RectangleContainsScreenPoint(potionRect, m)) return true;
            foreach (var rt in slotRects)
                if (RectTransformUtility.RectangleContainsScreenPoint(rt, m)) return true;
            if (coreRect != null && RectTransformUtility.RectangleContainsScreenPoint(coreRect, m)) return true;
            // Menu buttons count only while active, so a hidden upgrade button does not swallow
            // clicks meant for the world.
            foreach (var rt in buttons)
                if (rt.gameObject.activeInHierarchy
                    && RectTransformUtility.RectangleContainsScreenPoint(rt, m)) return true;
            return false;
        }
        const float OrbSize = 124f;
        /// <summary>
        /// Upper bound in seconds for one XP reveal. PresentedExperience divides it across the
        /// queued steps and jumps to the final state once it has run out.
        /// </summary>
        const float ExperienceBudget = 1.2f;

        // Use the finishing blow as a controlled reveal rather than swapping a full bar in one frame.
        struct ExperienceDisplay
        {
            /// <summary>
            /// Snapshot of what the XP bar shows. overclocked means level 30 with endgame
            /// eligibility; maxed means level 30 without it. current and needed hold either hero XP
            /// or account XP.
            /// </summary>
            public bool overclocked;
            public bool maxed;
            public int level;
            public int rank;
            public int current, needed, prestige;
            /// <summary>
            /// Fill fraction of the bar. For example, current 50 of needed 200 gives .25. A maxed
            /// hero shows a full bar, and Max(1, needed) keeps a zero requirement from dividing by
            /// zero.
            /// </summary>
            public float fraction => maxed ? 1f : Mathf.Clamp01((float)current / Mathf.Max(1, needed));
            /// <summary>
            /// Desktop caption such as "XP 50 / 200", with an OC prefix when overclocked; the
            /// compact form drops the spaces.
            /// </summary>
            public string caption => maxed ? "LEVEL 30 / MAX LEVEL"
                : (overclocked ? "OC XP " : "XP ") + current + " / " + needed;
            public string compactCaption => maxed ? "MAX LEVEL"
                : (overclocked ? "OC " : "XP ") + current + "/" + needed;
        }
        /// <summary>
        /// One stage of the XP animation. A threshold step fills the bar to a level or rank
        /// boundary and pauses there; the final non-threshold step lands on the real value.
        /// </summary>
        struct ExperienceStep
        {
            public ExperienceDisplay target;
            public bool threshold;
        }
        /// <summary>
        /// Hero whose XP the animation state describes. Refresh sets it to null when the HUD is
        /// hidden, which forces a reset on the next shown refresh.
        /// </summary>
        Hero experienceHero;
        // Tie the HUD's animation state to the active profile, inventory/loadout object and encounter.
        string experienceProfile;
        /// <summary>
        /// Account and loadout objects bound, together with the profile path, at the last reset. A
        /// different object, compared by reference, means a different context and triggers a reset.
        /// </summary>
        object experienceAccount, experienceLoadouts;
        /// <summary>
        /// observedExperience is the last real value read from the hero. shownExperience is what
        /// the bar currently draws, which lags behind while steps play.
        /// </summary>
        ExperienceDisplay observedExperience;
        ExperienceDisplay shownExperience;
        /// <summary>
        /// Pending animation steps in order; the first entry is the one being filled.
        /// </summary>
        readonly List<ExperienceStep> experienceSteps = new List<ExperienceStep>();
        /// <summary>
        /// experienceAge is the total time spent on the current reveal, and experienceStepAge the
        /// time spent in the current step. experienceStepStart is the value the current step lerps
        /// from.
        /// </summary>
        float experienceAge, experienceStepAge, experienceStepStart;
        /// <summary>
        /// Time spent holding a full bar at a threshold. experienceFullShown records that at least
        /// one threshold has been reached in this reveal.
        /// </summary>
        float experienceFullAge;
        bool experienceFullShown;
        /// <summary>
        /// Frame on which the current threshold was reached, or -1 when no threshold is being held.
        /// </summary>
        int experienceFullFrame = -1;

        /// <summary>
        /// Reads the real XP state. At level 30 an eligible hero is overclocked and uses the
        /// account's XP, rank, requirement and prestige; an ineligible level-30 hero is maxed.
        /// Below 30 it uses hero XP against GameData.XpNeeded for the current level.
        /// </summary>
        static ExperienceDisplay CurrentExperience(Hero hero)
        {
            bool overclocked = hero.level >= 30 && EndgameAccount.Eligible(hero);
            bool maxed = hero.level >= 30 && !overclocked;
            // Negative stored XP shows as 0, and needed is at least 1 so the fraction never
            // divides by zero.
            int current = Mathf.Max(0, overclocked ? EndgameAccount.Xp : hero.xp);
            int needed = Mathf.Max(1, overclocked ? EndgameAccount.Needed() : GameData.XpNeeded(hero.level));
            return new ExperienceDisplay
            {
                overclocked = overclocked,
                maxed = maxed,
                level = hero.level,
                rank = overclocked ? EndgameAccount.Rank : 0,
                current = current,
                needed = needed,
                prestige = overclocked ? J.I(EndgameAccount.Data(), "prestige", 0) : 0
            };
        }

        /// <summary>
        /// Drops all pending animation and snaps both observed and shown state to the real value.
        /// It binds the state to this hero, the current profile path and the current account and
        /// loadout objects.
        /// </summary>
        void ResetExperience(Hero hero, ExperienceDisplay actual)
        {
            experienceHero = hero;
            experienceProfile = Prefs.FilePath;
            experienceAccount = Prefs.endgame;
            experienceLoadouts = Prefs.loadouts;
            shownExperience = observedExperience = actual;
            experienceSteps.Clear();
            experienceAge = experienceStepAge = experienceFullAge = 0f;
            experienceFullShown = false;
            experienceFullFrame = -1;
        }

        /// <summary>
        /// Equality used to detect XP changes. needed is left out because it follows from the level
        /// or rank.
        /// </summary>
        static bool SameExperience(ExperienceDisplay a, ExperienceDisplay b)
            => a.overclocked == b.overclocked && a.maxed == b.maxed && a.level == b.level
                && a.rank == b.rank && a.current == b.current && a.prestige == b.prestige;

        /// <summary>
        /// True when XP went backwards in a way a forward animation cannot show. That is a lower
        /// level, an overclock rank drop, a current drop at the same rank with the same or lower
        /// prestige, or a current drop at the same normal level. A current drop that comes with a
        /// prestige increase is not loss.
        /// </summary>
        static bool LostExperience(ExperienceDisplay before, ExperienceDisplay after)
        {
            if (after.level < before.level) return true;
            if (before.overclocked && after.overclocked &&
                (after.rank < before.rank || (after.rank == before.rank
                    && after.prestige <= before.prestige && after.current < before.current)))
                return true;
            return !before.overclocked && !after.overclocked &&
                after.level == before.level && after.current < before.current;
        }

        /// <summary>
        /// Rebuilds the step list from what is shown to the new real value. For example, shown
        /// level 5 at 80 XP and real level 7 at 30 XP give a full level-5 bar, a full level-6 bar,
        /// then level 7 at 30.
        /// </summary>
        void QueueExperience(ExperienceDisplay actual)
        {
            // Restarting mid-animation keeps experienceAge and experienceFullShown, so repeated
            // gains cannot keep extending one reveal past its budget.
            bool wasAnimating = experienceSteps.Count > 0;
            experienceSteps.Clear();
            experienceStepAge = 0f;
            experienceFullFrame = -1;
            if (!wasAnimating)
            {
                // A fresh increase is part of the next bounded presentation, not an older backlog.
                experienceAge = 0f;
                experienceFullShown = false;
            }

            // Level thresholds apply only while the shown bar is still in normal levels; a bar
            // that is already overclocked goes straight to rank thresholds.
            if (!shownExperience.overclocked)
            {
                // Each gained level gets a step that shows that level's bar completely full.
                for (int level = shownExperience.level; level < actual.level; level++)
                {
                    var target = shownExperience;
                    target.level = level;
                    target.maxed = false;
                    target.needed = GameData.XpNeeded(level);
                    target.current = target.needed;
                    experienceSteps.Add(new ExperienceStep { target = target, threshold = true });
                }
            }
            else if (actual.overclocked)
            {
                // Fill the bar once for every rank gained.
                for (int rank = shownExperience.rank; rank < actual.rank; rank++)
                {
                    // Each step fills the bar to the old rank's requirement, taken from
                    // EndgameAccount.Needed(rank).
                    var target = shownExperience; target.rank = rank;
                    target.needed = EndgameAccount.Needed(rank); target.current = target.needed;
                    experienceSteps.Add(new ExperienceStep { target = target, threshold = true });
                }
                for (int prestige = shownExperience.prestige; prestige < actual.prestige; prestige++)
                {
                    // A prestige reset shows a filled bar once before the fresh card.
                    var target = actual; target.current = target.needed;
                    // Uses the new card's values with current raised to needed, so the full bar is
                    // drawn at the post-prestige rank.
                    experienceSteps.Add(new ExperienceStep { target = target, threshold = true });
                }
            }
            // The final, non-threshold step lands on the real value.
            experienceSteps.Add(new ExperienceStep { target = actual });
            // The first step lerps from the value currently drawn, so a partly filled bar
            // continues instead of restarting at zero.
            experienceStepStart = shownExperience.current;
        }

        /// <summary>
        /// Returns what the XP bar draws this frame. It resets when the hero, profile, account or
        /// loadout objects changed, outside Play, on an overclock switch that did not come with a
        /// level gain, or when XP was lost. Otherwise it queues steps on any change and advances
        /// the first step. It holds a full bar briefly at each threshold and finishes everything
        /// within ExperienceBudget.
        /// </summary>
        ExperienceDisplay PresentedExperience(Hero hero, float dt)
        {
            var actual = CurrentExperience(hero);
            // The profile path is compared as a string; the account and loadout objects are
            // compared by reference.
            bool sameContext = experienceHero == hero && experienceProfile == Prefs.FilePath
                && ReferenceEquals(experienceAccount, Prefs.endgame)
                && ReferenceEquals(experienceLoadouts, Prefs.loadouts);
            // Loss is judged only within one context, because a changed context resets anyway.
            bool lost = sameContext && LostExperience(observedExperience, actual);
            // This runs on every pass while the hero is dead, not just once, so level notices
            // cannot survive a death.
            if (hero.dead || lost)
            {
                // Death and an endgame reset can lower XP; pending level notices no longer apply.
                ClearProgressionNotices();
            }
            // Do not turn an old rank banner into an old rank gauge: a prestige reset intentionally
            // lowers the counter while actually raising the rank.
            bool overclockChanged = actual.overclocked != observedExperience.overclocked
                && actual.level <= observedExperience.level;
            // Outside Play the bar shows the real value without animating.
            if (!sameContext || game.mode != GameMode.Play || overclockChanged || lost)
            {
                ResetExperience(hero, actual);
                return shownExperience;
            }
            // A threshold was reached earlier in this same frame, so the shown value is held
            // unchanged until the next frame.
            if (experienceFullFrame == Time.frameCount) return shownExperience;

            if (!SameExperience(observedExperience, actual))
            {
                QueueExperience(actual);
                observedExperience = actual;
            }
            // Nothing is pending, so the shown value already equals the real one.
            if (experienceSteps.Count == 0) return shownExperience;

            // Bound the whole sequence, including thirty small level thresholds and a rank reset.
            experienceAge += Mathf.Max(0f, dt);
            // Once over budget, the reveal finishes immediately if a threshold has already shown
            // or none is pending. Otherwise it falls through so the first level-up can still be
            // seen once.
            if (experienceAge >= ExperienceBudget)
            {
                if (experienceFullShown || !experienceSteps.Exists(step => step.threshold))
                {
                    // The bounded level-up reveal has already rendered; jump straight to the result.
                    ResetExperience(hero, actual);
                    return shownExperience;
                }
                // A newly queued level-up belongs to the next bounded reveal; do not hide it completely.
            }
            // While a threshold is held, after .08 seconds the filled step is dropped and the next
            // one starts empty, since every following step begins at the start of a new level or
            // rank.
            if (experienceFullFrame >= 0)
            {
                experienceFullAge += Mathf.Max(0f, dt);
                if (experienceFullAge < 0.08f) return shownExperience;    // hold the filled bar briefly
                experienceSteps.RemoveAt(0);
                experienceFullFrame = -1;
                experienceStepAge = 0f;
                if (experienceSteps.Count == 0) return shownExperience;
                shownExperience = experienceSteps[0].target;
                shownExperience.current = 0;
                experienceStepStart = 0f;
            }

            var step = experienceSteps[0];
            experienceStepAge += Mathf.Max(0f, dt);
            // Seconds per step: normally .18, shorter when there are many steps so that all of
            // them fit the budget. Three steps give Min(.18, .4) = .18; ten steps give .12.
            float each = Mathf.Min(0.18f, ExperienceBudget / Mathf.Max(1, experienceSteps.Count));
            float fraction = Mathf.Clamp01(experienceStepAge / each);
            shownExperience = step.target;
            // Rounding down keeps the count from showing the target value before the step has
            // finished.
            shownExperience.current = Mathf.FloorToInt(Mathf.Lerp(
                experienceStepStart, step.target.current, fraction));
            // When a step finishes, a threshold starts the hold handled above; the final step
            // clears the list and the animation ends.
            if (fraction >= 1f)
            {
                shownExperience = step.target;
                if (step.threshold)
                {
                    experienceFullFrame = Time.frameCount;
                    experienceFullAge = 0f;
                    experienceFullShown = true;
                }
                else experienceSteps.Clear();
            }
            return shownExperience;
        }

        /// <summary>
        /// Short gold label for the compact card: 999 stays 999, 1500 becomes 1.5K and 2340000
        /// becomes 2.3M. It uses at most one decimal and the invariant culture; negative values
        /// fall through to the plain number.
        /// </summary>
        static string CompactGold(int gold)
        {
            if (gold >= 1000000000) return (gold/1000000000f).ToString("0.#", CultureInfo.InvariantCulture) + "B";
            if (gold>=1000000) return (gold/1000000f).ToString("0.#", CultureInfo.InvariantCulture)+"M";
            if (gold>=1000) return (gold/1000f).ToString("0.#", CultureInfo.InvariantCulture)+"K";
            return gold.ToString();
        }

        // A round gauge whose liquid fills from the bottom, with a trail, surface glint and captions.
        Image Orb(RectTransform parent, float x, Color color, out Text label, string caption, out Image surface, out Image trail)
        {
            // Orb layers are created back to front: dark disc, trail fill, colored fill, surface
            // glint, shine, chrome ring, then value text and caption. Later children draw over
            // earlier ones.
            var orb = UI.Image(parent, Art.Disc, new Color(.04f, .015f, .02f, .97f), "Orb", false);
            UI.Place(orb.rectTransform, new Vector2(.5f, 0f), new Vector2(x, 0f), new Vector2(OrbSize, OrbSize), new Vector2(.5f, 0f));
            // The trail sits below the colored fill, so it shows only where its fraction exceeds
            // the live one, which is the recently lost life.
            trail = UI.Image(orb.transform, Art.Disc, new Color(1f, .85f, .6f, .35f), "Trail", false);
            UI.Fill(trail.rectTransform, 5f);
            trail.type = Image.Type.Filled;
            trail.fillMethod = Image.FillMethod.Vertical;
            var fill = UI.Image(orb.transform, Art.Orb, color, "Fill", false);
            UI.Fill(fill.rectTransform, 5f);
            fill.type = Image.Type.Filled;
            fill.fillMethod = Image.FillMethod.Vertical;
            surface = UI.Image(orb.transform, Art.Glow, new Color(1f, 1f, 1f, .55f), "Surface", false);
            // Anchored at the orb's bottom center; PlaceSurface moves it up with the fill and
            // sizes it to the width of the liquid.
            surface.rectTransform.anchorMin = surface.rectTransform.anchorMax = new Vector2(.5f, 0f);
            surface.rectTransform.sizeDelta = new Vector2(100f, 10f);
            UI.Place(UI.Image(orb.transform, Art.Glow, new Color(1f, 1f, 1f, .2f), "Shine", false).rectTransform,
                new Vector2(.5f, .5f), new Vector2(-18f, 24f), new Vector2(56f, 40f));
            UI.Fill(UI.Image(orb.transform, Art.Chrome(3), Color.white, "Ring", false).rectTransform, -14f);
            label = UI.Text(orb.transform, "", 15, UI.Paper, TextAnchor.MiddleCenter, false, "Text");
            UI.Fill(label.rectTransform, 0f);
            UI.Outlined(label, new Color(0f, 0f, 0f, .8f), 1.5f);
            // The caption object is named after its caption. Any caption other than LIFE becomes
            // the resource caption, which Refresh retitles for each hero kind.
            var captionText = UI.Text(orb.transform, caption, 10, UI.Muted, TextAnchor.LowerCenter, false,
                caption == "LIFE" ? "LifeCaption" : "ResourceCaption");
            UI.Fill(captionText.rectTransform, 10f);
            UI.Outlined(captionText, new Color(0f, 0f, 0f, .8f), 1f);
            if (caption != "LIFE") resourceCaption = captionText;
            // Only the colored fill is returned; the value text, glint and trail come back through
            // the out parameters.
            return fill;
        }

        /// <summary>
        /// Creates one 52 by 52 slot on the action bar, at horizontal offset x and 12 units up from
        /// the bar's bottom, with a preserved-aspect icon child. Callers add shades, frames and
        /// labels.
        /// </summary>
        Image Slot(RectTransform bottom, float x, string key, out Image icon, string name)
        {
            var slot = UI.Image(bottom, Art.Square, new Color(.02f, .018f, .016f, 1f), name, false);
            UI.Place(slot.rectTransform, new Vector2(.5f, 0f), new Vector2(x, 12f), new Vector2(52f, 52f), new Vector2(.5f, 0f));
            icon = UI.Image(slot.transform, null, Color.white, "Icon", false);
            UI.Fill(icon.rectTransform, 4f);
            icon.preserveAspect = true;
            return slot;
        }

        void Build()
        {
            // Added first so the low-life tint sits under every other HUD element. Its alpha
            // starts at 0 and Refresh drives it.
            vignette = UI.Image(root, Vignette(), new Color(.7f, 0f, 0f, 0f), "LowLife", false);
            UI.Fill(vignette.rectTransform, 0f);
            // Action bar root, 760 by 176 canvas units; SetCompact re-anchors it and Refresh
            // scales it.
            var bottom = UI.Place(UI.Rect(root, "Bottom"), new Vector2(.5f, 0f), new Vector2(0f, 6f), new Vector2(760f, 176f));
            actionBar = bottom;
            var plateImage = UI.Image(bottom, Plate(), Color.white, "Plate", false);
            UI.Place(plateImage.rectTransform, new Vector2(.5f, 0f), Vector2.zero, new Vector2(520f, 84f), new Vector2(.5f, 0f));
            UI.Outlined(plateImage, new Color(.055f, .05f, .055f, .85f), 1.5f);
            // The orbs sit 318 units left and right of the bar center. The resource orb has no
            // trail, so its trail output is discarded.
            lifeFill = Orb(bottom, -318f, new Color(.85f, .1f, .12f), out lifeText, "LIFE", out lifeSurface, out lifeTrailFill);
            resourceFill = Orb(bottom, 318f, new Color(1f, .5f, .12f), out resourceText, "FOCUS", out resourceSurface, out _);

            var xpBar = UI.Bar(bottom, new Color(.03f, .025f, .03f, .97f), new Color(.3f, .6f, 1f), out xpFill, "XP");
            UI.Place(xpBar.rectTransform, new Vector2(.5f, 0f), new Vector2(0f, 1f), new Vector2(452f, 5f), new Vector2(.5f, 0f));
            UI.Outlined(xpBar, V.A(UI.Gold, .6f), 1f);
            // Nine ticks at each tenth of the bar, from 10% to 90%.
            for (int t = 1; t < 10; t++)
            {
                var tick = UI.Image(xpBar.transform, Art.Square, new Color(0f, 0f, 0f, .5f), "Tick", false);
                tick.rectTransform.anchorMin = tick.rectTransform.anchorMax = new Vector2(t / 10f, .5f);
                tick.rectTransform.sizeDelta = new Vector2(1.5f, 7f);
            }
            xpText = UI.Text(bottom, "", 11, V.A(UI.Paper, .75f), TextAnchor.MiddleCenter, false, "XpCaption");
            UI.Place(xpText.rectTransform, new Vector2(.5f, 0f), new Vector2(-145f, 84f), new Vector2(160f, 20f), new Vector2(.5f, 0f));
            UI.Outlined(xpText, new Color(0f, 0f, 0f, .9f), 1f);

            // Potion
            var potion = Slot(bottom, 203f, "Q", out var potionIcon, "Potion");
            potionIcon.sprite = Art.Item("potion");
            potionRect = potion.rectTransform;
            potion.raycastTarget = true;
            // The potion slot also takes clicks. The listener acts only in Play and does nothing
            // when there is no hero.
            var potionButton = potion.gameObject.AddComponent<Button>();
            potionButton.targetGraphic = potion;
            potionButton.onClick.AddListener(() =>
            {
                if (game.mode == GameMode.Play) game.hero?.UsePotion();
            });
            potionShade = UI.Image(potion.transform, Art.Square, new Color(0f, 0f, 0f, .72f), "Cooldown", false);
            UI.Fill(potionShade.rectTransform, 4f);
            potionShade.type = Image.Type.Filled;
            potionShade.fillMethod = Image.FillMethod.Radial360;
            UI.Fill(UI.Image(potion.transform, Art.Chrome(4), Color.white, "Frame", false).rectTransform, -6f);
            potionText = UI.Text(potion.transform, "5", 14, UI.Paper, TextAnchor.UpperRight, false, "Text");
            UI.Fill(potionText.rectTransform, 4f);
            UI.Outlined(potionText, new Color(0f, 0f, 0f, .9f), 1f);
            potionKey = UI.Text(potion.transform, "Q", 11, UI.Gold, TextAnchor.LowerRight, false, "Text");
            UI.Fill(potionKey.rectTransform, 4f);
            UI.Outlined(potionKey, new Color(0f, 0f, 0f, .9f), 1f);
            potionGlyph = ButtonGlyph009.Attach(potionKey, null, null);

            // Core
            var core = Slot(bottom, 145f, "RMB", out coreIcon, "Core");
            coreRect = core.rectTransform;
            coreFrame = UI.Image(core.transform, Art.Chrome(4), Color.white, "Frame", false);
            UI.Fill(coreFrame.rectTransform, -6f);
            coreLock = UI.Text(core.transform, "", 12, UI.Muted, TextAnchor.MiddleCenter, false, "Text");
            UI.Fill(coreLock.rectTransform, 0f);
            UI.Shadowed(coreLock, 1.5f, .9f);
            coreKey = UI.Text(core.transform, "RMB", 11, UI.Gold, TextAnchor.LowerRight, false, "Key");
            UI.Fill(coreKey.rectTransform, 4f);
            UI.Outlined(coreKey, new Color(0f, 0f, 0f, .95f), 1f);
            coreGlyph = ButtonGlyph009.Attach(coreKey, null, null);
            // Raised by 17 so the lock text clears the key label along the bottom edge. The
            // cooldown and lock texts of the skill slots use the same offset.
            coreLock.rectTransform.offsetMin = new Vector2(0f, 17f);

            // Primary attack, four skills and the ultimate.
            string[] keys = { "LMB", "1", "2", "3", "4", "R" };
            for (int i = 0; i < 6; i++)
            {
                // Initial columns put the ultimate in column 4, skills 1 to 4 in columns 3 down to
                // 0, and the primary attack in column 5. At 58 units apart, column 0 sits at x
                // -203 and column 5 at x 87; the Core at 145 and the potion at 203 continue the
                // same spacing as columns 6 and 7. RefreshSkillPositions replaces these positions
                // from the skill tree on every refresh.
                int column = i == 0 ? 5 : i == 5 ? 4 : 4 - i;
                float x = -203 + column * 58;
                var slot = Slot(bottom, x, keys[i], out icons[i], "Slot" + i);
                slotRects[i] = slot.rectTransform;
                highlights[i] = UI.Image(slot.transform, Art.SoftSquare, new Color(1f, .7f, .3f, 0f), "Highlight", false);
                UI.Fill(highlights[i].rectTransform, -8f);
                // The highlight is 8 units larger than the slot and first among its children, so
                // the icon, shade and frame draw over it.
                highlights[i].transform.SetAsFirstSibling();
                shades[i] = UI.Image(slot.transform, Art.Square, new Color(0f, 0f, 0f, .72f), "Cooldown", false);
                UI.Fill(shades[i].rectTransform, 4f);
                shades[i].type = Image.Type.Filled;
                shades[i].fillMethod = Image.FillMethod.Radial360;
                // The cooldown shade starts at the top and unwinds counter-clockwise as fillAmount
                // falls to 0.
                shades[i].fillOrigin = (int)Image.Origin360.Top;
                shades[i].fillClockwise = false;
                frames[i] = UI.Image(slot.transform, Art.Chrome(4), Color.white, "Frame", false);
                UI.Fill(frames[i].rectTransform, -6f);
                cooldownTexts[i] = UI.Text(slot.transform, "", 20, UI.Paper, TextAnchor.MiddleCenter, false, "Text");
                UI.Fill(cooldownTexts[i].rectTransform, 0f);
                UI.Outlined(cooldownTexts[i], new Color(0f, 0f, 0f, .9f), 1.5f);
                cooldownTexts[i].rectTransform.offsetMin = new Vector2(0f, 17f);
                lockTexts[i] = UI.Text(slot.transform, "", 12, UI.Muted, TextAnchor.MiddleCenter, false, "Text");
                UI.Fill(lockTexts[i].rectTransform, 0f);
                UI.Shadowed(lockTexts[i], 1.5f, .9f);
                lockTexts[i].rectTransform.offsetMin = new Vector2(0f, 17f);
                var key = UI.Text(slot.transform, keys[i], 11, UI.Gold, TextAnchor.LowerRight, false, "Key");
                keyLabels[i] = key;
                UI.Fill(key.rectTransform, 4f);
                UI.Outlined(key, new Color(0f, 0f, 0f, .95f), 1f);
                keyGlyphs[i] = ButtonGlyph009.Attach(key, null, null);
            }

            // Class mechanic line left of the portrait; LayoutDesktopReadability3040 re-places and
            // resizes it on each desktop refresh.
            statusText = UI.Text(bottom, "", 12, V.Hex("e3b673", 1f), TextAnchor.MiddleCenter, false, "Text");
            UI.Place(statusText.rectTransform, new Vector2(.5f, 0f), new Vector2(-174f, 118f), new Vector2(208f, 34f), new Vector2(.5f, 0f));
            UI.Shadowed(statusText, 1.5f, .9f);
            // Message for a denied action, placed above the action bar; Refresh shows the hero's
            // denied text while its timer runs.
            deniedText = UI.Text(bottom, "", 17, new Color(1f, .55f, .45f), TextAnchor.MiddleCenter, false, "Text");
            UI.Place(deniedText.rectTransform, new Vector2(.5f, 0f), new Vector2(0f, 201f), new Vector2(600f, 24f), new Vector2(.5f, 0f));
            UI.Shadowed(deniedText, 1.5f, .9f);

            // Portrait with level and overclock badges.
            portraitAccent = UI.Image(bottom, Art.Disc, V.Hex("718fa0", 1f), "PortraitAccent", false);
            UI.Place(portraitAccent.rectTransform, new Vector2(.5f, 0f), new Vector2(0f, 73f), new Vector2(94f, 94f), new Vector2(.5f, 0f));
            var portraitFrame = UI.Image(bottom, Art.Chrome(3), Color.white, "PortraitFrame", false);
            UI.Place(portraitFrame.rectTransform, new Vector2(.5f, 0f), new Vector2(0f, 73f), new Vector2(94f, 94f), new Vector2(.5f, 0f));
            var mask = UI.Image(portraitFrame.transform, Art.Disc, Color.white, "Mask", false);
            UI.Fill(mask.rectTransform, 13f);
            // The disc mask clips the portrait face to a circle and still draws the disc itself.
            mask.gameObject.AddComponent<Mask>().showMaskGraphic = true;
            face = UI.Image(mask.transform, null, Color.white, "Face", false);
            UI.Fill(face.rectTransform, -6f);
            face.preserveAspect = true;
            var badge = UI.Image(portraitFrame.transform, Art.Disc, new Color(.07f, .05f, .04f, .97f), "LevelBadge", false);
            UI.Place(badge.rectTransform, new Vector2(1f, 0f), new Vector2(-2f, 4f), new Vector2(28f, 28f), new Vector2(1f, 0f));
            UI.Outlined(badge, V.A(UI.Gold, .85f), 1.5f);
            levelText = UI.Text(badge.transform, "1", 16, UI.Gold, TextAnchor.MiddleCenter, true, "Text");
            UI.Fill(levelText.rectTransform, 0f);
            levelBadge = badge.gameObject;
            var overclock = UI.Rect(portraitFrame.transform, "OverclockBadge");
            UI.Place(overclock, new Vector2(1f, 0f), new Vector2(-1f, 3f), new Vector2(36f, 31f), new Vector2(1f, 0f));
            overclockGlow = UI.Image(overclock, Art.Glow, Color.white, "Glow", false);
            UI.Fill(overclockGlow.rectTransform, -7f);
            overclockArt = UI.Image(overclock, Art.Hex, Color.white, "Rim", false);
            UI.Fill(overclockArt.rectTransform, 0f);
            UI.Fill(UI.Image(overclock, Art.Hex, new Color(.05f, .045f, .06f, .97f), "Core", false).rectTransform, 2.5f);
            overclockPlate = UI.Text(overclock, "OC", 8, Color.white, TextAnchor.MiddleCenter, true, "Text");
            UI.Place(overclockPlate.rectTransform, new Vector2(.5f, 1f), new Vector2(0f, -4f), new Vector2(20f, 9f));
            overclockRank = UI.Text(overclock, "0", 15, Color.white, TextAnchor.MiddleCenter, true, "Text");
            UI.Place(overclockRank.rectTransform, new Vector2(.5f, 0f), new Vector2(0f, 3f), new Vector2(26f, 17f));
            overclockRank.resizeTextForBestFit = true;
            overclockRank.resizeTextMinSize = 8;
            overclockRank.resizeTextMaxSize = 15;
            // The overclock badge replaces the level badge in the same corner; Refresh toggles
            // which one is active.
            overclockBadge = overclock.gameObject;
            overclockBadge.SetActive(false);

            heroName = UI.Text(bottom, "", 15, UI.Gold, TextAnchor.MiddleCenter, true, "HeroName");
            UI.Place(heroName.rectTransform, new Vector2(.5f, 0f), new Vector2(0f, 169f), new Vector2(240f, 22f));
            UI.Outlined(heroName, new Color(0f, 0f, 0f, .85f), 1.5f);
            // Gold-outlined backing that shows behind the hero line only while skill points are
            // unspent.
            skillPointsBack = UI.Image(bottom, Art.Square, new Color(.025f, .018f, .008f, .96f), "AvailableSkillPointsBack", false);
            UI.Place(skillPointsBack.rectTransform, new Vector2(.5f, 0f), new Vector2(174f, 118f), new Vector2(208f, 34f));
            UI.Outlined(skillPointsBack, V.A(UI.Gold, .95f), 1.5f);
            skillPointsBack.gameObject.SetActive(false);
            heroLine = UI.Text(bottom, "", 12, V.A(UI.Paper, .85f), TextAnchor.MiddleCenter, false, "HeroLine");
            UI.Place(heroLine.rectTransform, new Vector2(.5f, 0f), new Vector2(174f, 118f), new Vector2(208f, 34f));
            UI.Shadowed(heroLine, 1.5f, .9f);

            // Menu buttons, bottom right.
            menuRect = UI.Place(UI.Rect(root, "Menu"), new Vector2(1f, 0f), new Vector2(-12f, 10f), new Vector2(118f, 152f));
            // Menu buttons are stacked 32 units apart from the bottom of the menu rect. The
            // outlined upgrade button on top stays hidden until a gear recommendation exists.
            upgradeButton = MenuButton(menuRect, "GEAR UPGRADE", 96f, ReviewUpgrade);
            skillsButton = MenuButton(menuRect, "Skills  K", 64f, () => game.ShowSkills());
            skillsLabel = skillsButton.GetComponentInChildren<Text>();
            UI.Outlined(upgradeButton.GetComponent<Image>(), new Color(1f, .7f, .3f, .9f), 2f);
            inventoryLabel = MenuButton(menuRect, "Inventory  I", 32f, () => game.ShowInventory()).GetComponentInChildren<Text>();
            optionsLabel = MenuButton(menuRect, "Options  ESC", 0f, () => game.ShowPause()).GetComponentInChildren<Text>();
            goldText = UI.Text(root, "0 Gold", 18, UI.Gold, TextAnchor.LowerRight, true, "Text");
            UI.Place(goldText.rectTransform, new Vector2(1f, 0f), new Vector2(-14f, 138f), new Vector2(240f, 26f));
            UI.Shadowed(goldText, 1.5f, .9f);
            hintText = UI.Text(root, "", 13, V.A(UI.Paper, .8f), TextAnchor.UpperCenter, false, "Text");
            UI.Place(hintText.rectTransform, new Vector2(.5f, 1f), new Vector2(0f, -212f), new Vector2(760f, 40f));
            UI.Shadowed(hintText, 1.5f, .9f);

            // The minimap is created before the objective card, the surge meter and the later
            // cards, all of which are laid out against it.
            minimap = Minimap.Create(game, root);

            // Objective card below the minimap.
            var objective = UI.PanelBox(root, new Color(.03f, .028f, .035f, .88f), "Objective");
            objective.raycastTarget = false;
            UI.Place(objective.rectTransform, new Vector2(1f, 1f), new Vector2(-14f, -326f), new Vector2(266f, 104f));
            objectiveTitle = UI.Text(objective.transform, "", 18, UI.Gold, TextAnchor.UpperLeft, true, "Text");
            UI.Place(objectiveTitle.rectTransform, new Vector2(0f, 1f), new Vector2(12f, -8f), new Vector2(242f, 24f));
            // Best fit lets long objective titles shrink from 18 down to 11 before truncating.
            // Desktop readability layout later turns best fit off and sizes the text itself.
            objectiveTitle.resizeTextForBestFit = true;
            objectiveTitle.resizeTextMinSize = 11;
            objectiveTitle.resizeTextMaxSize = 18;
            objectiveTitle.horizontalOverflow = HorizontalWrapMode.Wrap;
            objectiveTitle.verticalOverflow = VerticalWrapMode.Truncate;
            objectiveText = UI.Text(objective.transform, "", 16, UI.Paper, TextAnchor.UpperLeft, false, "Text");
            UI.Place(objectiveText.rectTransform, new Vector2(0f, 1f), new Vector2(12f, -34f), new Vector2(242f, 42f));
            objectiveText.resizeTextForBestFit = true;
            objectiveText.resizeTextMinSize = 11;
            objectiveText.resizeTextMaxSize = 16;
            objectiveText.verticalOverflow = VerticalWrapMode.Truncate;
            objectiveDistance = UI.Text(objective.transform, "", 12, UI.Muted, TextAnchor.LowerLeft, false, "Text");
            UI.Place(objectiveDistance.rectTransform, new Vector2(0f, 0f), new Vector2(12f, 6f), new Vector2(242f, 18f));

            // Kill meter and run clock.
            var surge = UI.PanelBox(root, new Color(.03f, .02f, .05f, .92f), "SurgeMeter");
            surge.raycastTarget = false;
            surgeBar = UI.Place(surge.rectTransform, new Vector2(1f, 1f), new Vector2(-14f, -436f), new Vector2(266f, 40f));
            var killFill = UI.Image(surgeBar, Art.Square, V.Hex("8f6bff", 1f), "KillFill", false);
            killFill.raycastTarget = false;
            surgeFill = killFill.rectTransform;
            // A zero-width fill anchored at the left; Refresh sets anchorMax.x to the kill meter
            // fraction.
            surgeFill.anchorMin = Vector2.zero;
            surgeFill.anchorMax = new Vector2(0f, 1f);
            surgeFill.offsetMin = new Vector2(3f, 3f);
            surgeFill.offsetMax = new Vector2(-3f, -3f);
            surgeTimeImage = UI.Image(surgeBar, Art.Square, V.A(V.Hex("ffd27a", 1f), .55f), "TimeFill", false);
            surgeTimeImage.raycastTarget = false;
            surgeTime = surgeTimeImage.rectTransform;
            // The time strip covers the top third of the meter; its right anchor follows the
            // remaining run time.
            surgeTime.anchorMin = new Vector2(0f, .66f);
            surgeTime.anchorMax = new Vector2(1f, 1f);
            surgeTime.offsetMin = new Vector2(3f, 0f);
            surgeTime.offsetMax = new Vector2(-3f, -3f);
            var timeEdge = UI.Image(surgeBar, Art.Square, V.Hex("fff1c9", 1f), "TimeEdge", false);
            timeEdge.raycastTarget = false;
            surgeEdge = timeEdge.rectTransform;
            // Thin marker at the right end of the time strip; Refresh moves its anchor with the
            // time fraction.
            surgeEdge.anchorMin = surgeEdge.anchorMax = new Vector2(1f, .5f);
            surgeEdge.sizeDelta = new Vector2(2f, 34f);
            surgeLabel = UI.Text(surgeBar, "", 13, UI.Paper, TextAnchor.MiddleLeft, true, "Text");
            surgeLabel.rectTransform.anchorMin = Vector2.zero;
            surgeLabel.rectTransform.anchorMax = new Vector2(1f, .7f);
            surgeLabel.rectTransform.offsetMin = new Vector2(10f, 2f);
            surgeLabel.rectTransform.offsetMax = Vector2.zero;
            UI.Shadowed(surgeLabel, 1.5f, .9f);
            surgeClock = UI.Text(surgeBar, "", 14, UI.Gold, TextAnchor.MiddleRight, true, "Text");
            surgeClock.rectTransform.anchorMin = Vector2.zero;
            surgeClock.rectTransform.anchorMax = new Vector2(1f, .7f);
            surgeClock.rectTransform.offsetMin = new Vector2(0f, 2f);
            surgeClock.rectTransform.offsetMax = new Vector2(-10f, 0f);
            UI.Shadowed(surgeClock, 1.5f, .9f);
            // Hidden until Refresh sees a run whose boss is not yet defeated.
            surgeBar.gameObject.SetActive(false);

            // Comms card, top left.
            var commsPanel = UI.PanelBox(root, new Color(.035f, .04f, .055f, .92f), "Comms");
            commsPanel.raycastTarget = false;
            comms = UI.Place(commsPanel.rectTransform, new Vector2(0f, 1f), new Vector2(12f, -120f), new Vector2(400f, 122f));
            var accent = UI.Image(comms, Art.Square, new Color(.45f, .8f, 1f, .9f), "Accent", false);
            accent.rectTransform.anchorMin = new Vector2(0f, 0f);
            accent.rectTransform.anchorMax = new Vector2(0f, 1f);
            accent.rectTransform.sizeDelta = new Vector2(3f, 0f);
            accent.rectTransform.anchoredPosition = new Vector2(1.5f, 0f);
            commsPortrait = UI.Image(comms, null, Color.white, "Portrait", false);
            commsPortrait.preserveAspect = true;
            UI.Place(commsPortrait.rectTransform, new Vector2(0f, .5f), new Vector2(12f, 0f), new Vector2(80f, 96f));
            commsSpeaker = UI.Text(comms, "", 15, UI.Paper, TextAnchor.UpperLeft, false, "Speaker");
            UI.Place(commsSpeaker.rectTransform, new Vector2(0f, 1f), new Vector2(104f, -8f), new Vector2(284f, 20f));
            commsText = UI.Text(comms, "", 16, V.A(UI.Paper, .92f), TextAnchor.UpperLeft, false, "Line");
            UI.Place(commsText.rectTransform, new Vector2(0f, 1f), new Vector2(104f, -30f), new Vector2(284f, 84f));
            comms.gameObject.SetActive(false);

            // The toast sits near the top center. Refresh lowers it under a target frame, and
            // LayoutDesktopToast3162 pushes it clear of cards.
            toastBack = UI.Image(root, Art.SoftSquare, new Color(0f, 0f, 0f, .55f), "Toast", false);
            UI.Place(toastBack.rectTransform, new Vector2(.5f, 1f), new Vector2(0f, -144f), new Vector2(760f, 36f));
            toastText = UI.Text(toastBack.transform, "", 20, UI.Paper, TextAnchor.MiddleCenter, false, "Text");
            UI.Fill(toastText.rectTransform, 0f);
            UI.Shadowed(toastText, 1.5f, .9f);

            // The finale notice and warning panels exist in both modes but start hidden. The
            // desktop branch of Refresh or LayoutFinaleRail places and shows them.
            finaleNoticeBack = UI.PanelBox(root, new Color(.035f, .04f, .055f, .95f), "FinalePhaseNotice");
            finaleWarningBack = UI.PanelBox(root, new Color(.12f, .035f, .02f, .97f), "FinaleWarning");
            finaleNoticeBack.raycastTarget = finaleWarningBack.raycastTarget = false;
            finaleNoticeLabel = UI.Text(finaleNoticeBack.transform, "", 12, UI.Paper, TextAnchor.UpperLeft, false, "Text");
            finaleWarningLabel = UI.Text(finaleWarningBack.transform, "", 12, UI.Gold, TextAnchor.UpperLeft, false, "Text");
            finaleNoticeBack.gameObject.SetActive(false);
            finaleWarningBack.gameObject.SetActive(false);

            // Boss bar with phase notches.
            bossBar = UI.Place(UI.Rect(root, "BossBar"), new Vector2(.5f, 1f), new Vector2(0f, -26f), new Vector2(540f, 64f));
            // The boss bar is still built, but Refresh hides it on every call and shows bosses
            // through the target frame instead.
            bossName = UI.Text(bossBar, "", 22, V.Hex("f3d6a3", 1f), TextAnchor.UpperCenter, true, "Text");
            UI.Place(bossName.rectTransform, new Vector2(.5f, 1f), Vector2.zero, new Vector2(540f, 28f));
            UI.Outlined(bossName, new Color(0f, 0f, 0f, .9f), 2f);
            var bossLife = UI.Bar(bossBar, new Color(.08f, .02f, .02f, .94f), new Color(.78f, .1f, .08f), out bossFill, "Life");
            UI.Place(bossLife.rectTransform, new Vector2(.5f, 0f), new Vector2(0f, 6f), new Vector2(520f, 18f), new Vector2(.5f, 0f));
            UI.Outlined(bossLife, V.A(UI.Gold, .75f), 2f);
            // Phase notches at 65% and 30% of the boss life bar.
            foreach (float at in new[] { .65f, .3f })
            {
                var notch = UI.Image(bossLife.transform, Art.Square, new Color(1f, .85f, .5f, .8f), "Phase", false);
                notch.rectTransform.anchorMin = notch.rectTransform.anchorMax = new Vector2(at, .5f);
                notch.rectTransform.sizeDelta = new Vector2(2f, 22f);
                bossNotches.Add(notch.gameObject);
            }
            targetBar = BossBar.Create(root);
            bossAffixes = UI.Text(bossBar, "", 15, V.Hex("e6c98f", 1f), TextAnchor.UpperCenter, false, "Text");
            UI.Place(bossAffixes.rectTransform, new Vector2(.5f, 0f), new Vector2(0f, -20f), new Vector2(540f, 20f));
            UI.Shadowed(bossAffixes, 1.5f, .9f);

            // Level-up banner.
            bannerBack = UI.Image(root, Art.Square, V.A(V.Hex("0b0c0e", 1f), .96f), "LevelBanner", false);
            UI.Place(bannerBack.rectTransform, new Vector2(.5f, 1f), new Vector2(0f, -96f), new Vector2(640f, 130f), new Vector2(.5f, 1f));
            UI.Outlined(bannerBack, V.Hex("77736b", 1f), 1f);
            UI.Shadowed(bannerBack, 5f, .65f);
            bannerBack.raycastTarget = false;
            // The CanvasGroup lets the whole banner fade through one alpha value and keeps it from
            // blocking input.
            bannerGroup = bannerBack.gameObject.AddComponent<CanvasGroup>();
            bannerGroup.interactable = bannerGroup.blocksRaycasts = false;
            UI.Place(UI.Image(bannerBack.transform, Art.Square, V.Hex("ef9b52", 1f), "Seam", false).rectTransform,
                new Vector2(.5f, 0f), new Vector2(0f, 1f), new Vector2(70f, 2f));
            // Optional crest art. When the resource is absent, bannerCrest stays null and every
            // later use checks for that.
            var logo = Resources.Load<Texture2D>("ui/title/fennoria_logo");
            if (logo != null)
            {
                // k rescales the fixed crop rectangle by the loaded texture's width relative to
                // 1774. The y origin is flipped because texture rects count from the bottom.
                float k = logo.width / 1774f;
                bannerCrest = UI.Image(bannerBack.transform, Sprite.Create(logo,
                    new Rect(470f * k, logo.height - 449f * k, 920f * k, 425f * k), new Vector2(.5f, .5f)),
                    Color.white, "Crest", false);
                bannerCrest.preserveAspect = true;
            }
            // The banner texts get their positions and sizes later, from LayoutLevelBanner or
            // LayoutCompactLevelBanner.
            bannerTitle = UI.Text(bannerBack.transform, "", 28, V.Hex("e4dfd3", 1f), TextAnchor.MiddleCenter, true, "Text");
            UI.Outlined(bannerTitle, V.Hex("08090b", 1f), 2f);
            bannerLine = UI.Text(bannerBack.transform, "", 22, V.Hex("f2e8d6", 1f), TextAnchor.UpperCenter, false, "Text");
            bannerLine.horizontalOverflow = HorizontalWrapMode.Wrap;
            bannerPerks = UI.Text(bannerBack.transform, "", 18, V.Hex("c5bfb5", 1f), TextAnchor.UpperCenter, false, "Text");
            bannerPerks.horizontalOverflow = HorizontalWrapMode.Wrap;

            var tip = UI.PanelBox(root, new Color(.03f, .028f, .035f, .96f), "Tooltip");
            tip.raycastTarget = false;
            // Tooltip panel; UpdateTooltip fills it and moves it over the hovered slot.
            tooltip = UI.Place(tip.rectTransform, new Vector2(.5f, 0f), new Vector2(0f, 150f), new Vector2(380f, 120f), new Vector2(.5f, 0f));
            tooltipText = UI.Text(tooltip, "", 16, UI.Paper, TextAnchor.UpperLeft, false, "Text");
            UI.Fill(tooltipText.rectTransform, 12f);
            tooltip.gameObject.SetActive(false);

            // Compact cards are built here, hidden, before the desktop snapshot below.
            BuildCompactCards();

            // Remember the desktop layout so leaving compact mode restores it exactly.
            foreach (var rt in new[] { actionBar, goldText.rectTransform, ObjectivePanel, surgeBar, comms,
                commsPortrait.rectTransform, commsSpeaker.rectTransform, commsText.rectTransform,
                toastBack.rectTransform, bannerBack.rectTransform, (RectTransform)minimap.transform,
                (RectTransform)targetBar.transform, hintText.rectTransform, objectiveTitle.rectTransform,
                objectiveText.rectTransform, objectiveDistance.rectTransform, surgeLabel.rectTransform,
                surgeClock.rectTransform })
                desktopRects[rt] = new RectState(rt);
            // Text settings of every text that compact layout resizes, captured so SetCompact can
            // restore them.
            foreach (var text in new[] { objectiveTitle, objectiveText, objectiveDistance, surgeLabel, surgeClock,
                commsSpeaker, commsText, toastText })
                desktopTexts[text] = new TextState(text);
        }

        /// <summary>
        /// Builds the hidden compact cards. These are the vitals card with portrait, texts and
        /// three bars; the target card with potion markers; and the seven controller action cards.
        /// None of them receives raycasts, and LayoutCompactInfo positions all of them in screen
        /// pixels.
        /// </summary>
        void BuildCompactCards()
        {
            compactVitals = UI.PanelBox(root, UI.Panel, "TouchVitals").rectTransform;
            var portraitMask = UI.Image(compactVitals, Art.Disc, UI.Ink, "PortraitMask", false);
            portraitMask.gameObject.AddComponent<Mask>().showMaskGraphic = true;
            compactPortrait = UI.Image(portraitMask.transform, null, Color.white, "Portrait", false);
            UI.Fill(compactPortrait.rectTransform, 0f);
            compactPortrait.preserveAspect = true;
            compactPortraitRing = UI.Image(compactVitals, Art.Ring, UI.Brass, "PortraitRing", false);
            compactHero = UI.Text(compactVitals, "", 12, UI.Gold, TextAnchor.MiddleLeft, true, "Hero");
            compactLife = UI.Text(compactVitals, "", 11, UI.Paper, TextAnchor.MiddleLeft, false, "Life");
            compactFocus = UI.Text(compactVitals, "", 11, UI.Paper, TextAnchor.MiddleLeft, false, "Focus");
            compactProgress = UI.Text(compactVitals, "", 10, UI.Muted, TextAnchor.MiddleLeft, false, "Progress");
            compactSkillPointsBack = UI.Image(compactVitals, Art.Square, new Color(.025f, .018f, .008f, .96f), "AvailableSkillPointsBack", false);
            UI.Outlined(compactSkillPointsBack, V.A(UI.Gold, .95f), 1.5f);
            compactSkillPointsBack.gameObject.SetActive(false);
            compactSkillPoints = UI.Text(compactVitals, "", 12, UI.Gold, TextAnchor.MiddleCenter, true, "AvailableSkillPoints");
            compactSkillPoints.fontStyle = FontStyle.Bold;
            UI.Shadowed(compactSkillPoints, 1.5f, .9f);
            // The bars are created here, but LayoutCompactInfo places them through their parent
            // rects, reached via each fill image's transform parent.
            UI.Bar(compactVitals, UI.Ink, UI.Red, out compactLifeFill, "LifeBar");
            UI.Bar(compactVitals, UI.Ink, V.Hex("ef9b52", 1f), out compactFocusFill, "FocusBar");
            UI.Bar(compactVitals, UI.Ink, V.Hex("609bff", 1f), out compactXpFill, "XpBar");

            compactTarget = UI.PanelBox(root, UI.Panel, "TouchTarget").rectTransform;
            compactTargetName = UI.Text(compactTarget, "", 12, UI.Gold, TextAnchor.MiddleLeft, true, "Name");
            compactTargetDetail = UI.Text(compactTarget, "", 11, UI.Paper, TextAnchor.MiddleLeft, false, "Phase");
            UI.Bar(compactTarget, UI.Ink, UI.Red, out compactTargetFill, "LifeBar");
            // One tick on the target life bar and one disc marker per potion threshold;
            // LayoutCompactInfo positions them only for bosses.
            for (int i = 0; i < BossBar.PotionMarks.Length; i++)
            {
                var tick = UI.Image(compactTargetFill.transform.parent, Art.Square, UI.Gold, "PotionTick" + i, false);
                var mark = UI.Image(compactTarget, Art.Disc, V.Hex("35251b", 1f), "PotionMark" + i, false);
                UI.Outlined(mark, V.A(UI.Gold, .85f), 1f);
                var potion = UI.Image(mark.transform, Art.Item("potion"), Color.white, "Potion", false);
                potion.preserveAspect = true;
                var spent = UI.Image(mark.transform, Art.Square, V.A(UI.Paper, .85f), "Spent", false);
                // Rotated line that crosses out a spent potion marker.
                spent.rectTransform.localEulerAngles = new Vector3(0f, 0f, -35f);
                // Tuple order is icon, tick, background disc and strike line, matching the order
                // in which LayoutCompactInfo deconstructs it.
                compactPotionMarkers.Add((potion, tick, mark, spent));
            }
            // Compact cards never receive pointer events, so they cannot block touches or clicks
            // meant for the game.
            foreach (var g in compactVitals.GetComponentsInChildren<Graphic>()) g.raycastTarget = false;
            foreach (var g in compactTarget.GetComponentsInChildren<Graphic>()) g.raycastTarget = false;

            compactController = UI.Rect(root, "MobileControllerActions");
            for (int i = 0; i < 7; i++)
            {
                // Each card is named after the action at its controller position.
                Act act = SkillHudLayout.ControlAt(i);
                var panel = UI.PanelBox(compactController, UI.Panel, act.ToString());
                compactActions[i] = panel.rectTransform;
                compactActionIcons[i] = UI.Image(panel.transform, null, Color.white, "Icon", false);
                compactActionIcons[i].preserveAspect = true;
                var shade = compactActionShades[i] = UI.Image(panel.transform, Art.Square, V.A(UI.Ink, .72f), "Cooldown", false);
                shade.type = Image.Type.Filled;
                // Compact cooldown shades fill vertically from the bottom.
                shade.fillMethod = Image.FillMethod.Vertical;
                shade.fillOrigin = (int)Image.OriginVertical.Bottom;
                compactActionTimes[i] = UI.Text(panel.transform, "", 12, UI.Paper, TextAnchor.MiddleCenter, true, "Time");
                UI.Outlined(compactActionTimes[i], Color.black, 1f);
                compactActionKeys[i] = UI.Text(panel.transform, "", 11, UI.Gold, TextAnchor.MiddleCenter, true, "Control");
                compactActionGlyphs[i] = ButtonGlyph009.Attach(compactActionKeys[i], null, null);
            }
            foreach (var g in compactController.GetComponentsInChildren<Graphic>()) g.raycastTarget = false;
            // All three compact cards start hidden; SetCompact and LayoutCompactInfo decide when
            // they appear.
            compactController.gameObject.SetActive(false);
            compactVitals.gameObject.SetActive(false);
            compactTarget.gameObject.SetActive(false);
        }

        // With a physical pad on a compact screen, show the seven controller actions along the bottom.
        void LayoutCompactController(Hero hero, Rect safe, float u)
        {
            // Shown only in compact mode with a physical pad while no touch HUD is active. When
            // hidden, nothing else is laid out.
            bool show = compact && Controls.UsingPhysicalPad && (TouchHud.Instance == null || !TouchHud.Instance.Active);
            compactController.gameObject.SetActive(show);
            if (!show) return;
            float gap = 4f;
            // Card width is capped at 48 pixels and shrunk so seven cards and six 4-pixel gaps fit
            // in the safe width minus 16. A safe width of 390 gives (390 - 16 - 24) / 7 = 50,
            // capped to 48, for a total of 360.
            float width = Mathf.Min(48f, (safe.width - 16f - gap * 6f) / 7f);
            float total = 7f * width + gap * 6f;
            float height = 54f;
            // The row is centered horizontally, with its top 60 pixels above the safe-area bottom,
            // so the 54-pixel cards end 6 pixels above it.
            Pixels(compactController, safe.center.x - total * .5f, safe.yMin + height + 6f, total, height, u);
            for (int i = 0; i < 7; i++)
            {
                Act act = SkillHudLayout.ControlAt(i);
                int slot = SkillHudLayout.CombatSlot(act);
                // The Core locks on the hero's Core unlock, and other actions lock by hero level
                // through their combat slot. Actions without a slot are never locked.
                bool locked = act == Act.Core ? !hero.CoreUnlocked : slot >= 0 && !Hero.SkillUnlocked(hero.level, slot);
                float cd = slot >= 0 ? hero.cooldowns[slot] : 0f;
                // The full cooldown is the stat cooldown times the hero's cooldown factor; the
                // shade fraction divides by at least .01.
                float maxCd = slot >= 0 ? hero.stats.cooldowns[slot] * hero.cooldownFactor : 0f;
                // Starved means the current resource is below the action's cost.
                bool starved = act == Act.Core ? hero.resource < hero.CoreConfigured(hero.CoreSelected).cost
                    : slot >= 0 && hero.resource < hero.CostOf(slot);
                int position = hero.tree.HudPosition(act, true);
                // The horizontal place comes from the skill tree's HUD position for this action,
                // so card order follows the tree rather than the array index.
                UI.Place(compactActions[i], new Vector2(0f, 1f), new Vector2(position * (width + gap), 0f) * u, new Vector2(width, height) * u);
                ChildPixels(compactActionIcons[i].rectTransform, 3f, 2f, width - 6f, 34f, u);
                compactActionIcons[i].sprite = SkillHudLayout.Icon(hero, act);
                compactActionIcons[i].color = locked || starved ? new Color(.45f, .45f, .5f) : Color.white;
                ChildPixels(compactActionShades[i].rectTransform, 3f, 2f, width - 6f, 34f, u);
                // Locked actions are fully shaded; otherwise the shade shows the remaining
                // cooldown fraction.
                compactActionShades[i].fillAmount = locked ? 1f : Mathf.Clamp01(cd / Mathf.Max(.01f, maxCd));
                ChildPixels(compactActionTimes[i].rectTransform, 2f, 2f, width - 4f, 34f, u);
                CompactText(compactActionTimes[i], 11, u);
                // Label priority: SPIN while channeling, the unlock level when locked, HOLD for a
                // channel Core, whole seconds while cooling, LOW when starved, otherwise blank.
                compactActionTimes[i].text = act == Act.Core && hero.WhirlwindChanneling ? "SPIN"
                    : locked ? "LV" + (act == Act.Core ? SkillTree.SustainedLevels[0] : GameData.SkillLevels[slot])
                    : act == Act.Core && hero.CoreConfigured(hero.CoreSelected).channel ? "HOLD"
                    : cd > .05f ? Mathf.CeilToInt(cd).ToString()
                    : starved ? "LOW" : "";
                ChildPixels(compactActionKeys[i].rectTransform, 1f, 36f, width - 2f, 18f, u);
                compactActionGlyphs[i].Row(Controls.Label(act), Mathf.CeilToInt(13f * u), u);
            }
        }

        // A foe counts as combat when it is alive, close and visible on screen.
        bool CompactCombatFocus(Foe target)
        {
            // A foe counts only when it exists, is alive and active, the hero and camera exist,
            // and it lies within 700 world units of the hero (700 squared is the 490000 compared
            // against the squared distance).
            if (target == null || target.dead || !target.gameObject.activeInHierarchy
                || game.hero == null || game.cam == null
                || (target.Position - game.hero.Position).sqrMagnitude > 490000f) return false;
            // Positive z means the foe is in front of the camera; x and y must also fall inside
            // the screen.
            Vector3 p = game.cam.WorldToScreenPoint(target.transform.position);
            return p.z > 0f && p.x >= 0f && p.x <= UnityEngine.Screen.width && p.y >= 0f && p.y <= UnityEngine.Screen.height;
        }

        /// <summary>
        /// True when any foe passes CompactCombatFocus. Compact comms and ordinary notices wait
        /// while this holds.
        /// </summary>
        bool CompactCombatActive()
        {
            foreach (var foe in game.foes)
                if (CompactCombatFocus(foe)) return true;
            return false;
        }

        /// <summary>
        /// Re-places the desktop comms texts on each refresh so the card grows with long text. The
        /// speaker gets at least 20 units, and the line starts 2 units below it with at least 84
        /// units. The card height is their sum plus 8 at the top and 8 at the bottom, and at least
        /// 122.
        /// </summary>
        void LayoutDesktopComms()
        {
            float width = 284f;
            UI.Place(commsSpeaker.rectTransform, new Vector2(0f, 1f), new Vector2(104f, -8f), new Vector2(width, 20f));
            float speakerHeight = Mathf.Max(20f, Mathf.Ceil(commsSpeaker.preferredHeight));
            commsSpeaker.rectTransform.sizeDelta = new Vector2(width, speakerHeight);
            float top = 8f + speakerHeight + 2f;
            UI.Place(commsText.rectTransform, new Vector2(0f, 1f), new Vector2(104f, -top), new Vector2(width, 84f));
            float textHeight = Mathf.Max(84f, Mathf.Ceil(commsText.preferredHeight));
            commsText.rectTransform.sizeDelta = new Vector2(width, textHeight);
            comms.sizeDelta = new Vector2(400f, Mathf.Max(122f, top + textHeight + 8f));
        }

        // Push the toast below any card it overlaps, then keep it inside the safe area.
        void LayoutDesktopToast3162()
        {
            // Desktop only; skipped while finale content is active or the toast is hidden.
            if (compact || FinalePresentationActive || !toastBack.gameObject.activeInHierarchy) return;
            float scale = Mathf.Max(.01f, ownerCanvas.scaleFactor);
            // At most eight passes. Each pass pushes the toast below any card it overlaps, and the
            // loop stops as soon as a pass moves nothing.
            for (int pass = 0; pass < 8; pass++)
            {
                bool moved = false;
                foreach (var card in new[] { comms, ObjectivePanel, minimap.FrameBounds })
                {
                    if (card == null || !card.gameObject.activeInHierarchy) continue;
                    Rect toast = DesktopBounds3162(toastBack.rectTransform);
                    Rect other = DesktopBounds3162(card);
                    if (toast.Overlaps(other))
                    {
                        // Overlap is measured in screen pixels and converted back to canvas units
                        // through the scale factor; the extra 8 pixels leave a gap.
                        toastBack.rectTransform.anchoredPosition += Vector2.down * ((toast.yMax - other.yMin + 8f) / scale);
                        moved = true;
                    }
                }
                if (!moved) break;
            }
            Rect bounds = DesktopBounds3162(toastBack.rectTransform);
            float minY = UnityEngine.Screen.safeArea.yMin + 8f;
            float maxY = UnityEngine.Screen.safeArea.yMax - 8f;
            // After being pushed down, the toast is shifted back inside the safe area with an
            // 8-pixel margin: raised if it fell below, lowered if it rose above.
            float shift = bounds.yMin < minY ? minY - bounds.yMin : bounds.yMax > maxY ? maxY - bounds.yMax : 0f;
            toastBack.rectTransform.anchoredPosition += Vector2.up * (shift / scale);
        }

        // Like the toast, but the level banner must also stay off the hero; if it covers the hero,
        // the nearest clear slot around its original position is chosen instead.
        void LayoutDesktopBanner3633()
        {
            if (compact || FinalePresentationActive || !bannerBack.gameObject.activeInHierarchy) return;
            float scale = Mathf.Max(.01f, ownerCanvas.scaleFactor);
            // Position before any pushing, kept for the hero-avoidance search.
            Vector2 start = bannerBack.rectTransform.anchoredPosition;
            // The same cards as for the toast plus the toast itself, so the banner lands below a
            // showing toast.
            var cards = new[] { comms, ObjectivePanel, minimap.FrameBounds, toastBack.rectTransform };
            for (int pass = 0; pass < 8; pass++)
            {
                bool moved = false;
                foreach (var card in cards)
                {
                    if (card == null || !card.gameObject.activeInHierarchy) continue;
                    Rect banner = DesktopBounds3162(bannerBack.rectTransform);
                    Rect other = DesktopBounds3162(card);
                    if (banner.Overlaps(other))
                    {
                        bannerBack.rectTransform.anchoredPosition += Vector2.down * ((banner.yMax - other.yMin + 8f) / scale);
                        moved = true;
                    }
                }
                if (!moved) break;
            }
            Rect bounds = DesktopBounds3162(bannerBack.rectTransform);
            float minY = UnityEngine.Screen.safeArea.yMin + 8f;
            float maxY = UnityEngine.Screen.safeArea.yMax - 8f;
            float shift = bounds.yMin < minY ? minY - bounds.yMin : bounds.yMax > maxY ? maxY - bounds.yMax : 0f;
            bannerBack.rectTransform.anchoredPosition += Vector2.up * (shift / scale);

            // When the hero's screen box is unknown or not covered by the banner, the pushed
            // position stands.
            if (!DesktopHeroBounds3699(out Rect heroRect)
                || !DesktopBounds3162(bannerBack.rectTransform).Overlaps(heroRect)) return;
            // The pushed position is kept as a fallback, and the search restarts from the original
            // slot.
            Vector2 pushed = bannerBack.rectTransform.anchoredPosition;
            bannerBack.rectTransform.anchoredPosition = start;
            Rect slot = DesktopBounds3162(bannerBack.rectTransform);
            // The hero box is grown by .75 pixels, so a candidate that merely touches the hero
            // still counts as covering it.
            Rect keepOff = Rect.MinMaxRect(heroRect.xMin - .75f, heroRect.yMin - .75f, heroRect.xMax + .75f, heroRect.yMax + .75f);
            float minX = UnityEngine.Screen.safeArea.xMin + 8f;
            float maxX = UnityEngine.Screen.safeArea.xMax - 8f;
            float best = float.MaxValue;
            Vector2 move = Vector2.zero;

            // Tries one candidate. It clamps the candidate inside the safe area and rejects it if
            // it still leaves the area by more than .25 pixels or covers the hero. It then scores
            // it by distance from the original slot, adding a penalty of a million for any card
            // overlap so that card-free spots win first.
            void Consider4442(float x, float y, bool refresh)
            {
                x = Mathf.Max(minX, Mathf.Min(x, maxX - slot.width));
                y = Mathf.Max(minY, Mathf.Min(y, maxY - slot.height));
                var candidate = new Rect(x, y, slot.width, slot.height);
                if (candidate.xMin < minX - .25f || candidate.xMax > maxX + .25f
                    || candidate.yMin < minY - .25f || candidate.yMax > maxY + .25f
                    || candidate.Overlaps(keepOff)) return;
                // The original-slot candidate scores -1, so it wins whenever it is clear of the
                // hero and the cards.
                float cost = (refresh ? -1f : Mathf.Abs(x - slot.x) + Mathf.Abs(y - slot.y))
                    + (CardOverlap3705(candidate) ? 1000000f : 0f);
                if (cost < best)
                {
                    best = cost;
                    move = new Vector2(x - slot.x, y - slot.y);
                }
            }
            bool CardOverlap3705(Rect candidate)
            {
                foreach (var card in cards)
                    if (card != null && card.gameObject.activeInHierarchy
                        && DesktopBounds3162(card).Overlaps(candidate)) return true;
                return false;
            }

            // Five candidates: the original slot, then directly below, above, left of and right of
            // the hero box, each kept at least 1 pixel clear of it.
            for (int q = 0; q < 5; q++)
            {
                float x = slot.x, y = slot.y;
                if (q == 1) y = Mathf.Min(y, heroRect.yMin - 1f - slot.height);
                else if (q == 2) y = Mathf.Max(y, heroRect.yMax + 1f);
                else if (q == 3) x = Mathf.Min(x, heroRect.xMin - 1f - slot.width);
                else if (q == 4) x = Mathf.Max(x, heroRect.xMax + 1f);
                Consider4442(x, y, q == 0);
            }
            // Each card overlapping the original slot adds two more candidates, 8 pixels to its
            // right or left at the same height.
            foreach (var card in cards)
            {
                if (card == null || !card.gameObject.activeInHierarchy) continue;
                Rect other = DesktopBounds3162(card);
                if (slot.Overlaps(other))
                {
                    Consider4442(other.xMax + 8f, slot.y, false);
                    Consider4442(other.xMin - 8f - slot.width, slot.y, false);
                }
            }
            // With no acceptable candidate, the pushed position from the first stage is restored.
            bannerBack.rectTransform.anchoredPosition = best < float.MaxValue ? start + move / scale : pushed;
        }

        // Screen rectangle of the visible hero body, padded a little; false if it is not on screen.
        internal bool DesktopHeroBounds3699(out Rect bounds)
        {
            bounds = default(Rect);
            Hero hero = game != null ? game.hero : null;
            Camera cam = game != null ? game.cam : null;
            // Needs a hero and an enabled camera that shows on screen. A camera rendering to a
            // texture counts only if game.presentation owns it as the screen world camera; any
            // other camera must target display 0.
            if (hero == null || cam == null || !cam.isActiveAndEnabled || !hero.gameObject.activeInHierarchy
                || (cam.targetTexture != null
                    ? game.presentation == null || !game.presentation.OwnsScreenWorldCamera3646(cam)
                    : cam.targetDisplay != 0))
                return false;
            // Only a child named Body counts as the hero's visible body, and only with an enabled,
            // visible sprite on a layer the camera renders.
            Transform body = hero.transform.Find("Body");
            SpriteRenderer sprite = body != null ? body.GetComponent<SpriteRenderer>() : null;
            if (sprite == null || !sprite.enabled || !sprite.gameObject.activeInHierarchy || sprite.sprite == null
                || !(sprite.color.a > 0f) || (cam.cullingMask & 1 << sprite.gameObject.layer) == 0)
                return false;
            // The hero's visual bounds must be non-empty; the negated comparison also rejects NaN
            // sizes.
            Bounds visual = hero.VisualBounds;
            if (!(visual.size.sqrMagnitude > 0f)) return false;
            float xMin = float.MaxValue, yMin = float.MaxValue, xMax = float.MinValue, yMax = float.MinValue;
            // Each corner index picks min or max on each axis from its three low bits, covering
            // all eight corners of the box.
            for (int corner = 0; corner < 8; corner++)
            {
                Vector3 p = cam.WorldToScreenPoint(new Vector3(
                    (corner & 1) == 0 ? visual.min.x : visual.max.x,
                    (corner & 2) == 0 ? visual.min.y : visual.max.y,
                    (corner & 4) == 0 ? visual.min.z : visual.max.z));
                // Any corner that projects to NaN, infinity or outside the clip range makes the
                // box unusable, and the method reports false.
                if (float.IsNaN(p.x) || float.IsInfinity(p.x) || float.IsNaN(p.y) || float.IsInfinity(p.y)
                    || float.IsNaN(p.z) || float.IsInfinity(p.z) || p.z < cam.nearClipPlane || p.z > cam.farClipPlane)
                    return false;
                xMin = Mathf.Min(xMin, p.x);
                yMin = Mathf.Min(yMin, p.y);
                xMax = Mathf.Max(xMax, p.x);
                yMax = Mathf.Max(yMax, p.y);
            }
            // Screen-space box padded by 8 pixels. It is valid only if it overlaps both the
            // camera's pixel rect and the screen.
            bounds = Rect.MinMaxRect(xMin - 8f, yMin - 8f, xMax + 8f, yMax + 8f);
            return bounds.Overlaps(cam.pixelRect)
                && bounds.Overlaps(new Rect(0f, 0f, UnityEngine.Screen.width, UnityEngine.Screen.height));
        }

        /// <summary>
        /// Screen-space bounding box of a RectTransform's four world corners, projected with no
        /// camera, which treats world positions as screen positions. Taking the min and max over
        /// all four corners also handles rotation.
        /// </summary>
        internal static Rect DesktopBounds3162(RectTransform rt)
        {
            var corners = new Vector3[4];
            rt.GetWorldCorners(corners);
            Vector2 a = new Vector2(float.MaxValue, float.MaxValue), b = new Vector2(float.MinValue, float.MinValue);
            foreach (Vector3 c in corners)
            {
                Vector2 p = RectTransformUtility.WorldToScreenPoint(null, c);
                a = Vector2.Min(a, p);
                b = Vector2.Max(b, p);
            }
            return Rect.MinMaxRect(a.x, a.y, b.x, b.y);
        }

        // Keep desktop text at a readable pixel size regardless of canvas scaling.
        void LayoutDesktopReadability3040()
        {
            // u converts screen pixels to canvas units. At a scale factor of .5, u is 2, so a
            // 14-pixel target becomes font size 28, which renders at 14 pixels.
            float u = 1f / Mathf.Max(.01f, ownerCanvas.scaleFactor);
            hintText.fontSize = Mathf.CeilToInt(14f * u);
            // The hint is at most 760 units wide and never wider than the screen less 32 pixels.
            // Its height then grows to the text's preferred height, at least 40 pixels.
            hintText.rectTransform.sizeDelta = new Vector2(Mathf.Min(760f, (UnityEngine.Screen.width - 32) * u), 40f * u);
            hintText.rectTransform.sizeDelta = new Vector2(hintText.rectTransform.sizeDelta.x,
                Mathf.Max(40f * u, Mathf.Ceil(hintText.preferredHeight)));
            statusText.fontSize = Mathf.CeilToInt(14f * u);
            // The status text width grows with u while its center moves left by the same 130 u, so
            // its right edge stays at x -70.
            UI.Place(statusText.rectTransform, new Vector2(.5f, 0f), new Vector2(-70f - 130f * u, 118f),
                new Vector2(260f * u, 52f * u), new Vector2(.5f, 0f));
            // Best fit is switched off so the objective texts use the exact pixel sizes set below.
            objectiveTitle.resizeTextForBestFit = objectiveText.resizeTextForBestFit = false;
            objectiveTitle.fontSize = Mathf.CeilToInt(14f * u);
            objectiveText.fontSize = Mathf.CeilToInt(16f * u);
            objectiveDistance.fontSize = Mathf.CeilToInt(13f * u);
            float panelWidth = 266f * u;
            float width = panelWidth - 24f * u;
            float top = 8f * u;
            // Title, text and distance are stacked top-down with 4-pixel gaps and 8-pixel margins.
            // Each is placed at full width, then sized to its preferred height, and the card
            // height is the running total.
            UI.Place(objectiveTitle.rectTransform, new Vector2(0f, 1f), new Vector2(12f * u, -top), new Vector2(width, 24f * u));
            float titleHeight = Mathf.Max(20f * u, Mathf.Ceil(objectiveTitle.preferredHeight));
            objectiveTitle.rectTransform.sizeDelta = new Vector2(width, titleHeight);
            top += titleHeight + 4f * u;
            UI.Place(objectiveText.rectTransform, new Vector2(0f, 1f), new Vector2(12f * u, -top), new Vector2(width, 42f * u));
            float textHeight = Mathf.Max(38f * u, Mathf.Ceil(objectiveText.preferredHeight));
            objectiveText.rectTransform.sizeDelta = new Vector2(width, textHeight);
            top += textHeight + 4f * u;
            UI.Place(objectiveDistance.rectTransform, new Vector2(0f, 1f), new Vector2(12f * u, -top), new Vector2(width, 18f * u));
            float distanceHeight = Mathf.Max(18f * u, Mathf.Ceil(objectiveDistance.preferredHeight));
            objectiveDistance.rectTransform.sizeDelta = new Vector2(width, distanceHeight);
            // The card stays 266 pixels wide, and its height follows the stacked texts.
            ObjectivePanel.sizeDelta = new Vector2(panelWidth, top + distanceHeight + 8f * u);
        }

        // In the haven the objective card moves below the minimap frame if they would touch.
        void LayoutDesktopHubInfo()
        {
            // Starts from the desktop position every time, so the drop below does not accumulate
            // across refreshes.
            ObjectivePanel.anchoredPosition = desktopRects[ObjectivePanel].position;
            if (!game.InHaven) return;
            float scale = Mathf.Max(.01f, ownerCanvas.scaleFactor);
            Rect map = RenderedBounds(minimap.FrameBounds);
            Rect card = RenderedBounds(ObjectivePanel);
            // The drop is zero or negative: the card moves down just far enough to sit 6 canvas
            // units below the minimap frame, and never moves up.
            float drop = Mathf.Min(0f, map.yMin - 6f * scale - card.yMax);
            ObjectivePanel.anchoredPosition += new Vector2(0f, drop / scale);
        }

        void LayoutCompactInfo(Hero hero, Foe target, ExperienceDisplay experience)
        {
            float scale = Mathf.Max(.01f, ownerCanvas.scaleFactor);
            float u = 1f / scale;
            Rect safe = CompactSafeAreaOverride ?? UnityEngine.Screen.safeArea;
            // The controller actions are placed first so CompactInfoObstacles can count them as
            // obstacles.
            LayoutCompactController(hero, safe, u);
            // Portrait orientation means the safe area is taller than wide; it moves the notice
            // rail below the objective card.
            bool portrait = safe.height > safe.width;
            float left = safe.xMin + 8f;
            float top = safe.yMax - 8f;
            float gap = 8f;
            // The minimap side is 28% of the safe height, clamped to 100 to 108 pixels: a
            // 300-pixel safe height gives 84, which is raised to 100.
            float mapSize = Mathf.Clamp(safe.height * .28f, 100f, 108f);
            // The vitals card is at most 218 pixels wide and leaves room for the minimap and three
            // gaps.
            float vitalsWidth = Mathf.Min(218f, safe.width - mapSize - gap * 3f);
            int points = hero.tree != null ? hero.tree.Points() : 0;
            // The vitals area counts as 132 pixels tall while skill points are unspent, otherwise
            // 94; the objective card below is positioned from this height.
            float vitalsHeight = points > 0 ? 132 : 94;

            // Vitals card, top left.
            Pixels(compactVitals, left, top, vitalsWidth, 94f, u);
            // Portrait mask and ring positions are in pixels from the vitals card's top-left
            // corner.
            ChildPixels(compactPortrait.rectTransform.parent as RectTransform, 5f, 5f, 56f, 62f, u);
            ChildPixels(compactPortraitRing.rectTransform, 3f, 4f, 60f, 64f, u);
            // The portrait image is copied from the desktop face, which Refresh swaps when the
            // hero kind changes.
            compactPortrait.sprite = face.sprite;
            compactPortraitRing.color = V.A(ClassGlow(hero.kind), .82f);
            CompactText(compactHero, 12, u);
            CompactText(compactLife, 12, u);
            CompactText(compactFocus, 12, u);
            CompactText(compactProgress, 11, u);
            ChildPixels(compactHero.rectTransform, 68f, 3f, vitalsWidth - 74f, 17f, u);
            ChildPixels(compactLife.rectTransform, 68f, 23f, vitalsWidth - 74f, 17f, u);
            ChildPixels((RectTransform)compactLifeFill.transform.parent, 68f, 41f, vitalsWidth - 74f, 5f, u);
            ChildPixels(compactFocus.rectTransform, 68f, 48f, vitalsWidth - 74f, 17f, u);
            ChildPixels((RectTransform)compactFocusFill.transform.parent, 68f, 66f, vitalsWidth - 74f, 4f, u);
            ChildPixels(compactProgress.rectTransform, 6f, 73f, vitalsWidth - 12f, 17f, u);
            ChildPixels((RectTransform)compactXpFill.transform.parent, 6f, 91f, vitalsWidth - 12f, 3f, u);
            compactHero.resizeTextForBestFit = true;
            compactHero.resizeTextMinSize = Mathf.CeilToInt(11f * u);
            compactHero.resizeTextMaxSize = Mathf.CeilToInt(12f * u);
            foreach (var text in new[] { compactLife, compactFocus })
            {
                text.resizeTextForBestFit = true;
                text.resizeTextMinSize = Mathf.CeilToInt(11f * u);
                text.resizeTextMaxSize = Mathf.CeilToInt(12f * u);
            }
            // Overclocked heroes show 30/OC and their rank; others show LV and their level.
            compactHero.text = hero.stats.name + " " + (experience.overclocked ? "30/OC" + experience.rank : "LV" + experience.level);
            compactLife.text = "HP " + Mathf.CeilToInt(hero.hp) + " / " + Mathf.CeilToInt(hero.maxHp);
            compactFocus.text = hero.stats.resource + " " + Mathf.FloorToInt(hero.resource) + " / 100";
            // Gold and the compact XP caption share one line.
            compactProgress.text = CompactGold(hero.gold) + "G / " + experience.compactCaption;
            CompactText(compactSkillPoints, 12, u);
            ChildPixels(compactSkillPointsBack.rectTransform, 68f, 96f, vitalsWidth - 74f, 36f, u);
            ChildPixels(compactSkillPoints.rectTransform, 72f, 96f, vitalsWidth - 82f, 36f, u);
            // The skill-point backing and label appear only while points are unspent.
            compactSkillPointsBack.gameObject.SetActive(points > 0);
            compactSkillPoints.gameObject.SetActive(points > 0);
            compactSkillPoints.text = points > 0 ? "SKILL POINTS\n" + points + " AVAILABLE" : "";
            compactLifeFill.fillAmount = hero.hp / Mathf.Max(1f, hero.maxHp);
            // The focus bar fills against a fixed resource maximum of 100, the same as the desktop
            // orb.
            compactFocusFill.fillAmount = hero.resource / 100f;
            compactFocusFill.color = ResourceColor(hero.kind);
            compactXpFill.fillAmount = experience.fraction;
            compactXpFill.color = experience.overclocked ? ClassGlow(hero.kind) : new Color(.3f, .6f, 1f);

            // Minimap, top right.
            var map = (RectTransform)minimap.transform;
            // The minimap is re-placed from a known 240-unit rect and scaled by mapSize over 208.
            // Its rendered frame is then measured, and the map is shifted so the frame's top-right
            // corner sits one gap from the safe right edge, at top.
            UI.Place(map, new Vector2(0f, 1f), Vector2.zero, new Vector2(240f, 240f));
            map.localScale = Vector3.one * (mapSize / 208f * u);
            Rect mapBounds = RenderedBounds(minimap.FrameBounds);
            float mapX = safe.xMax - gap - mapBounds.width;
            // The shift is computed in pixels from the rendered frame and converted with u.
            map.anchoredPosition = map.anchoredPosition + new Vector2(mapX - mapBounds.xMin, top - mapBounds.yMax) * u;

            // Objective card and kill meter below the vitals.
            float objectiveX = safe.xMin + 64f;
            // The objective card starts below the taller of two things, the vitals plus 10 pixels
            // or the minimap plus a gap, and 64 pixels from the safe left edge.
            float objectiveTop = top - Mathf.Max(vitalsHeight + 10f, mapSize + gap);
            float objectiveWidth = Mathf.Min(portrait ? 246 : 226, safe.width - 72f);
            CompactText(objectiveTitle, 13, u);
            CompactText(objectiveText, 12, u);
            CompactText(objectiveDistance, 11, u);
            ChildPixels(objectiveTitle.rectTransform, 6f, 1f, objectiveWidth - 12f, 17f, u);
            ChildPixels(objectiveText.rectTransform, 6f, 19f, objectiveWidth - 12f, 25f, u);
            // Measured heights come back in canvas units and are divided by u to return to pixels.
            float titleHeight = Mathf.Max(17f, objectiveTitle.preferredHeight / u);
            float textHeight = Mathf.Max(25f, objectiveText.preferredHeight / u);
            // The card height is title plus text plus 20 pixels; the distance line goes in its
            // last 18 pixels.
            float objectiveHeight = titleHeight + textHeight + 20f;
            Pixels(ObjectivePanel, objectiveX, objectiveTop, objectiveWidth, objectiveHeight, u);
            ChildPixels(objectiveTitle.rectTransform, 6f, 1f, objectiveWidth - 12f, titleHeight, u);
            ChildPixels(objectiveText.rectTransform, 6f, titleHeight + 2f, objectiveWidth - 12f, textHeight, u);
            ChildPixels(objectiveDistance.rectTransform, 6f, objectiveHeight - 18f, objectiveWidth - 12f, 17f, u);
            // The kill meter is an 18-pixel strip 2 pixels below the objective card, with its
            // label and clock split by fixed offsets.
            Pixels(surgeBar, objectiveX, objectiveTop - objectiveHeight - 2f, objectiveWidth, 18f, u);
            CompactText(surgeLabel, 11, u);
            CompactText(surgeClock, 12, u);
            surgeLabel.rectTransform.offsetMin = new Vector2(6f, 0f) * u;
            surgeLabel.rectTransform.offsetMax = new Vector2(-48f, 0f) * u;
            surgeClock.rectTransform.offsetMin = new Vector2(objectiveWidth - 48f, 0f) * u;
            surgeClock.rectTransform.offsetMax = new Vector2(-6f, 0f) * u;

            // Preferred notice rail position: in portrait it starts below the objective card and
            // meter; in landscape, right of the vitals at the top.
            float railX = portrait ? objectiveX : left + vitalsWidth + gap;
            float railTop = portrait ? objectiveTop - objectiveHeight - 24f : top;
            bool combat = CompactCombatActive();
            // The objective card is hidden while finale content is active, so the finale rail can
            // use its space.
            ObjectivePanel.gameObject.SetActive(!FinalePresentationActive);
            if (FinalePresentationActive) surgeBar.gameObject.SetActive(false);

            // Target card for a nearby boss or elite.
            bool showTarget = CompactCombatFocus(target) && (target.boss || target.elite);
            // Shown only for a boss or elite in combat focus, and hidden again below if no clear
            // rectangle is found.
            compactTarget.gameObject.SetActive(showTarget);
            if (showTarget)
            {
                compactTargetName.text = EndgamePreview.SafeEnemyName(target.displayName, target.boss);
                CompactText(compactTargetName, 12, u);
                CompactText(compactTargetDetail, 12, u);
                float nameHeight = 17f;
                // The measure callback records the name height for each width tried, so the card
                // height includes the wrapped name. Bosses reserve 51 pixels under the name for
                // the bar, markers and phase line; others reserve 33.
                bool placed = TryCompactInfoRect(safe, CompactInfoObstacles(false), railX, railTop, 280f, width =>
                {
                    nameHeight = MeasureCompactText(compactTargetName, width - 12f, u, 17f);
                    return nameHeight + (target.boss ? 51 : 33);
                }, out Rect card);
                compactTarget.gameObject.SetActive(placed);
                if (!placed) Debug.LogError("Compact target card has no clear readable rectangle");
                float cardWidth = placed ? card.width : 160f;
                // Measured again at the chosen width, because the callback last ran for whichever
                // width was tried last.
                nameHeight = MeasureCompactText(compactTargetName, cardWidth - 12f, u, 17f);
                float cardHeight = nameHeight + (target.boss ? 51 : 33);
                if (placed) Pixels(compactTarget, card.xMin, card.yMax, cardWidth, cardHeight, u);
                ChildPixels(compactTargetName.rectTransform, 6f, 2f, cardWidth - 12f, nameHeight, u);
                ChildPixels((RectTransform)compactTargetFill.transform.parent, 6f, nameHeight + 6f, cardWidth - 12f, 6f, u);
                ChildPixels(compactTargetDetail.rectTransform, 6f, nameHeight + (target.boss ? 33 : 15), cardWidth - 12f, 18f, u);
                // Bosses get gold names; elites get their rank color unless their rank is 0.
                compactTargetName.color = target.boss ? UI.Gold : target.rank == 0 ? UI.Paper : target.RankColor;
                compactTargetFill.fillAmount = target.hp / Mathf.Max(1f, target.maxHp);
                // Reads, for example, "PHASE 2  /  63% HP" for a boss and "63% HP" for an elite;
                // the percentage is rounded up.
                compactTargetDetail.text = (target.boss ? "PHASE " + target.phase + "  /  " : "")
                    + Mathf.CeilToInt(compactTargetFill.fillAmount * 100f) + "% HP";
                for (int i = 0; i < compactPotionMarkers.Count; i++)
                {
                    var (marker, slot, background, spent) = compactPotionMarkers[i];
                    background.gameObject.SetActive(target.boss);
                    slot.gameObject.SetActive(target.boss);
                    if (!target.boss) continue;
                    float at = BossBar.PotionMarks[i];
                    UI.Place(slot.rectTransform, new Vector2(at, .5f), Vector2.zero, new Vector2(2f, 10f) * u, new Vector2(.5f, .5f));
                    // Marker discs are 16 pixels wide and centered on their threshold along the
                    // bar, so each starts 8 pixels left of its tick.
                    ChildPixels(background.rectTransform, 6f + at * (cardWidth - 12f) - 8f, nameHeight + 16f, 16f, 16f, u);
                    ChildPixels(marker.rectTransform, 2f, 1f, 12f, 14f, u);
                    UI.Place(spent.rectTransform, new Vector2(.5f, .5f), Vector2.zero, new Vector2(12f, 2f) * u, new Vector2(.5f, .5f));
                    // A threshold counts as spent once the target's potionMarks exceeds its index:
                    // with two marks, markers 0 and 1 are greyed and crossed out.
                    bool used = target.potionMarks > i;
                    marker.color = used ? new Color(.4f, .4f, .4f, .65f) : Color.white;
                    background.color = used ? V.Hex("15181b", 1f) : V.Hex("35251b", 1f);
                    slot.color = used ? V.A(UI.Muted, .65f) : UI.Gold;
                    spent.gameObject.SetActive(used);
                }
                // The notice rail starts 6 pixels below the placed target card.
                if (placed) railTop = card.yMin - 6f;
            }
            // The desktop target frame never shows in compact mode.
            targetBar.gameObject.SetActive(false);

            if (FinalePresentationActive)
            {
                bannerBack.gameObject.SetActive(false);
                if (streakTitle != null)
                {
                    streakTitle.gameObject.SetActive(false);
                    streakLine.gameObject.SetActive(false);
                }
                LayoutFinaleRail(safe, railX, railTop, u);
                return;
            }
            // Outside finale presentation, the finale panels stay hidden.
            finaleNoticeBack.gameObject.SetActive(false);
            finaleWarningBack.gameObject.SetActive(false);

            // One notice at a time on the rail: toast, then banner, then comms, then streak.
            bool finaleComms = FinaleCommsActive;
            // At most one notice shows at a time, in this order of precedence. During finale comms
            // only the disconnect toast gets through, and ordinary comms wait out combat while
            // finale lines do not.
            bool toast = toastTime > 0f && toastText.text.Length > 0 && (!finaleComms || controllerDisconnectToast);
            // Banners appear only in Play mode.
            bool banner = !finaleComms && !toast && bannerTime > 0f && game.mode == GameMode.Play;
            bool chatter = !toast && !banner && (!combat || finaleComms) && commsTime > 0f
                && (!finaleComms || game.mode == GameMode.Play);
            bool streak = !finaleComms && !toast && !banner && !chatter && streakTime > 0f;
            minimap.gameObject.SetActive(true);
            LayoutOrdinaryCompactRail(safe, railX, railTop, u, toast, banner, chatter, streak);
        }

        /// <summary>
        /// Places the single chosen notice on the compact rail. Everything is hidden first; the
        /// notice is then measured for each candidate width and a clear rectangle is searched near
        /// the preferred spot. Only the winner is shown, and with no clear rectangle everything
        /// stays hidden.
        /// </summary>
        void LayoutOrdinaryCompactRail(Rect safe, float preferredX, float preferredTop, float u,
            bool toast, bool banner, bool chatter, bool streak)
        {
            toastBack.gameObject.SetActive(false);
            bannerBack.gameObject.SetActive(false);
            comms.gameObject.SetActive(false);
            if (streakTitle != null)
            {
                streakTitle.gameObject.SetActive(false);
                streakLine.gameObject.SetActive(false);
            }
            if (!toast && !banner && !chatter && !streak) return;
            float speakerHeight = 0f;
            float titleHeight = 0f;
            // The callback stores the speaker and title heights as a side effect. It is called
            // again with the chosen width before placing, so those heights match the final card.
            Func<float, float> measure = width =>
            {
                if (toast) return MeasureCompactText(toastText, width - 12f, u, 17f) + 12f;
                if (banner) return LayoutCompactLevelBanner(width, u);
                if (chatter)
                {
                    speakerHeight = MeasureCompactText(commsSpeaker, width - 12f, u, 17f);
                    return speakerHeight + MeasureCompactText(commsText, width - 12f, u, 17f) + 12f;
                }
                CompactText(streakTitle, 16, u);
                CompactText(streakLine, 12, u);
                ChildPixels(streakTitle.rectTransform, 0f, 0f, width - 12f, 1000f, u);
                titleHeight = Mathf.Max(24f, Mathf.Ceil(streakTitle.preferredHeight / u) + 2f);
                // The streak title height is its preferred height plus 2 pixels, and at least 24.
                return titleHeight + MeasureCompactText(streakLine, width - 12f, u, 17f) + 12f;
            };
            if (!TryCompactInfoRect(safe, CompactInfoObstacles(true), preferredX, preferredTop, 420f, measure, out Rect card))
                return;
            float height = measure(card.width);
            if (toast)
            {
                toastBack.gameObject.SetActive(true);
                Pixels(toastBack.rectTransform, card.xMin, card.yMax, card.width, height, u);
                ChildPixels(toastText.rectTransform, 6f, 6f, card.width - 12f, height - 12f, u);
                return;
            }
            if (banner)
            {
                bannerBack.gameObject.SetActive(true);
                Pixels(bannerBack.rectTransform, card.xMin, card.yMax, card.width, height, u);
                return;
            }
            if (chatter)
            {
                comms.gameObject.SetActive(true);
                // Compact comms drop the portrait, so the text starts 6 pixels from the card edge.
                commsPortrait.gameObject.SetActive(false);
                Pixels(comms, card.xMin, card.yMax, card.width, height, u);
                ChildPixels(commsSpeaker.rectTransform, 6f, 4f, card.width - 12f, speakerHeight, u);
                ChildPixels(commsText.rectTransform, 6f, speakerHeight + 6f, card.width - 12f, height - speakerHeight - 10f, u);
                return;
            }
            if (streakTitle != null)
            {
                streakTitle.gameObject.SetActive(true);
                streakLine.gameObject.SetActive(true);
                Pixels(streakTitle.rectTransform, card.xMin + 6f, card.yMax - 6f, card.width - 12f, titleHeight, u);
                Pixels(streakLine.rectTransform, card.xMin + 6f, card.yMax - titleHeight - 6f, card.width - 12f, height - titleHeight - 12f, u);
            }
        }

        // Compact notices only count down while actually on screen, once per frame.
        void TickCompactNoticeTimers(float dt)
        {
            // A zero or negative delta charges nothing.
            if (dt <= 0f) return;
            int frame = Time.frameCount;
            // The toast drains while its panel is active, even during finale presentation.
            if (toastBack.gameObject.activeSelf && compactToastChargeFrame != frame)
            {
                toastTime = Mathf.Max(0f, toastTime - dt);
                compactToastChargeFrame = frame;
            }
            // Other compact notices stop counting down while finale content is active.
            if (FinalePresentationActive) return;
            if (bannerBack.gameObject.activeSelf && game.mode == GameMode.Play && compactBannerChargeFrame != frame)
            {
                bannerTime = Mathf.Max(0f, bannerTime - dt);
                compactBannerChargeFrame = frame;
            }
            if (game.mode == GameMode.Play && comms.gameObject.activeSelf && !finaleCommsShowing && compactCommsChargeFrame != frame)
            {
                // The comms timer is not floored at 0 here; UpdateComms treats any value at or
                // below 0 as finished.
                commsTime -= dt;
                compactCommsChargeFrame = frame;
            }
            if (streakTitle != null && streakTitle.gameObject.activeSelf && compactStreakChargeFrame != frame)
            {
                streakTime = Mathf.Max(0f, streakTime - dt);
                compactStreakChargeFrame = frame;
            }
        }

        /// <summary>
        /// Measures a text's height in pixels for a given width. It sets a 12-pixel font and gives
        /// the rect that width with a 1000-pixel height, so only the width limits wrapping. It
        /// returns the preferred height in pixels plus 2, never less than minimum.
        /// </summary>
        float MeasureCompactText(Text text, float width, float u, float minimum)
        {
            CompactText(text, 12, u);
            ChildPixels(text.rectTransform, 0f, 0f, width, 1000f, u);
            return Mathf.Max(minimum, Mathf.Ceil(text.preferredHeight / u) + 2f);
        }

        List<Rect> CompactInfoObstacles(bool target)
        {
            // The vitals card and minimap frame are always obstacles. The objective card, kill
            // meter, controller row and (when target is true) the target card count only while
            // active, plus every visible touch control.
            var blocks = new List<Rect> { RenderedBounds(compactVitals), RenderedBounds(minimap.FrameBounds) };
            if (ObjectivePanel.gameObject.activeInHierarchy) blocks.Add(RenderedBounds(ObjectivePanel));
            if (surgeBar.gameObject.activeInHierarchy) blocks.Add(RenderedBounds(surgeBar));
            if (compactController.gameObject.activeInHierarchy) blocks.Add(RenderedBounds(compactController));
            if (target && compactTarget.gameObject.activeInHierarchy) blocks.Add(RenderedBounds(compactTarget));
            if (TouchHud.Instance != null)
                foreach (var rt in TouchHud.Instance.VisibleControlRects)
                    blocks.Add(RenderedBounds(rt));
            for (int i = 0; i < blocks.Count; i++)
            {
                Rect r = blocks[i];
                // Every obstacle grows by 6 pixels on each side, so cards placed between them keep
                // a gap.
                blocks[i] = new Rect(r.xMin - 6f, r.yMin - 6f, r.width + 12f, r.height + 12f);
            }
            return blocks;
        }

        // Finds the clear rectangle, between the obstacles and inside the safe area, that is nearest
        // to the preferred spot; measure gives the height needed at a given width.
        static bool TryCompactInfoRect(Rect safe, List<Rect> blocks, float preferredX, float preferredTop,
            float maxWidth, Func<float, float> measure, out Rect result)
        {
            // Works inside the safe area shrunk by 8 pixels on every side.
            safe = new Rect(safe.xMin + 8f, safe.yMin + 8f, safe.width - 16f, safe.height - 16f);
            // Candidate column borders are the safe edges plus every obstacle's left and right
            // edge clamped into the safe area, without duplicates.
            var edges = new List<float> { safe.xMin, safe.xMax };
            foreach (var block in blocks)
            {
                float from = Mathf.Clamp(block.xMin, safe.xMin, safe.xMax);
                float to = Mathf.Clamp(block.xMax, safe.xMin, safe.xMax);
                if (!edges.Contains(from)) edges.Add(from);
                if (!edges.Contains(to)) edges.Add(to);
            }
            edges.Sort();
            result = default(Rect);
            float best = float.PositiveInfinity;
            var heights = new Dictionary<float, float>();
            // Every pair of borders forms a column. The card width is the column width capped at
            // maxWidth, and columns narrower than 160 pixels are skipped.
            for (int i = 0; i < edges.Count; i++)
                for (int j = i + 1; j < edges.Count; j++)
                {
                    float width = Mathf.Min(maxWidth, edges[j] - edges[i]);
                    if (width < 160f) continue;
                    // The card x is the preferred x, clamped so the card stays inside the column.
                    float x = Mathf.Clamp(preferredX, edges[i], Mathf.Max(edges[i], edges[j] - width));
                    var spans = new List<Vector2>();
                    // Obstacles that overlap the card's horizontal span become vertical spans,
                    // clamped to the safe area and sorted by their lower edge.
                    foreach (var block in blocks)
                        if (block.xMin < x + width && block.xMax > x)
                            spans.Add(new Vector2(Mathf.Clamp(block.yMin, safe.yMin, safe.yMax),
                                Mathf.Clamp(block.yMax, safe.yMin, safe.yMax)));
                    spans.Sort((a, b) => a.x.CompareTo(b.x));
                    float floor = safe.yMin;
                    // Scans the gaps from bottom to top. Each gap runs from floor, the highest top
                    // among the spans passed so far, to the next span's bottom; the safe top is
                    // the last ceiling.
                    for (int k = 0; k <= spans.Count; k++)
                    {
                        float ceiling = k < spans.Count ? spans[k].x : safe.yMax;
                        // measure is called once per distinct width and the result cached, since
                        // it can lay out text.
                        if (!heights.TryGetValue(width, out float height))
                        {
                            height = measure(width);
                            heights[width] = height;
                        }
                        // A gap fits when the measured height is positive and no taller than the
                        // gap.
                        if (height > 0f && height <= ceiling - floor)
                        {
                            // The card top is the preferred top, clamped between the lowest top
                            // that still fits and the gap's ceiling.
                            float cardTop = Mathf.Clamp(preferredTop, Mathf.Min(floor + height, ceiling), ceiling);
                            // Cost is the horizontal plus vertical distance from the preferred
                            // spot, plus .15 per pixel narrower than maxWidth. A full-width card
                            // 30 pixels right of the preference costs 30; a card 100 pixels
                            // narrower at the preferred spot costs 15.
                            float cost = Mathf.Abs(x - preferredX) + Mathf.Abs(cardTop - preferredTop) + (maxWidth - width) * .15f;
                            if (cost < best)
                            {
                                best = cost;
                                // The result uses screen coordinates with y up, so its bottom is
                                // the top minus the height.
                                result = new Rect(x, cardTop - height, width, height);
                            }
                        }
                        if (k < spans.Count) floor = Mathf.Max(floor, spans[k].y);
                    }
                }
            // False when no column and gap could fit the measured height.
            return best < float.PositiveInfinity;
        }

        // The finale rail stacks warning, notice and story; when space is short it drops the least
        // important parts first. A controller-disconnect toast takes the whole rail.
        void LayoutFinaleRail(Rect safe, float preferredX, float preferredTop, float u)
        {
            // All finale panels and the toast start hidden; later code re-enables only what it
            // places.
            finaleCommsVisible = finaleNoticeVisible = finaleWarningVisible = false;
            comms.gameObject.SetActive(false);
            toastBack.gameObject.SetActive(false);
            finaleNoticeBack.gameObject.SetActive(false);
            finaleWarningBack.gameObject.SetActive(false);
            // A running disconnect toast takes over the rail and hides the story, notice and
            // warning.
            bool critical = controllerDisconnectToast && toastTime > 0f;
            // Outside Play, only the disconnect toast is placed.
            if (game.mode != GameMode.Play && !critical) return;
            bool story = !critical && finaleCommsShowing && commsTime > 0f;
            bool notice = !critical && finaleNoticeTime > 0f;
            bool warning = !critical && finaleWarningTime > 0f;
            var blocks = CompactInfoObstacles(true);
            float storyHeight = 0f, speakerHeight = 0f, noticeHeight = 0f, warningHeight = 0f;
            // The callback measures each visible part at the tried width and stores the heights
            // for placement. The total stacks warning, notice and story with 6-pixel gaps.
            Func<float, float> measure = width =>
            {
                float total = 0f;
                warningHeight = warning ? MeasureCompactText(finaleWarningLabel, width - 12f, u, 17f) + 12f : 0f;
                noticeHeight = notice ? MeasureCompactText(finaleNoticeLabel, width - 12f, u, 17f) + 12f : 0f;
                speakerHeight = story ? MeasureCompactText(commsSpeaker, width - 12f, u, 17f) : 0f;
                storyHeight = story ? speakerHeight + MeasureCompactText(commsText, width - 12f, u, 17f) + 12f : 0f;
                if (critical) return MeasureCompactText(toastText, width - 12f, u, 17f) + 12f;
                if (warning) total += warningHeight + 6f;
                if (notice) total += noticeHeight + 6f;
                if (story) total += storyHeight + 6f;
                // Removes the trailing gap; the total is 0 when nothing is visible.
                return total > 0f ? total - 6f : 0f;
            };
            // If nothing fits, the retries drop the notice first, then the story with the notice
            // restored, then both. The warning is never dropped.
            bool found = TryCompactInfoRect(safe, blocks, preferredX, preferredTop, 420f, measure, out Rect card);
            if (!found && !critical)
            {
                notice = false;
                found = TryCompactInfoRect(safe, blocks, preferredX, preferredTop, 420f, measure, out card);
            }
            if (!found && !critical)
            {
                story = false;
                notice = finaleNoticeTime > 0f;
                found = TryCompactInfoRect(safe, blocks, preferredX, preferredTop, 420f, measure, out card);
            }
            if (!found && !critical)
            {
                notice = false;
                found = TryCompactInfoRect(safe, blocks, preferredX, preferredTop, 420f, measure, out card);
            }
            // The error is logged only when something was meant to show.
            if (!found)
            {
                if (critical || warning || story || notice)
                    Debug.LogError("Finale information has no clear readable rectangle");
                return;
            }
            // Re-measured at the chosen width so the stored heights match the card.
            measure(card.width);
            // Panels stack downward from the card top, each followed by a 6-pixel gap.
            float y = card.yMax;
            if (critical)
            {
                toastBack.gameObject.SetActive(true);
                Pixels(toastBack.rectTransform, card.xMin, y, card.width, card.height, u);
                ChildPixels(toastText.rectTransform, 6f, 6f, card.width - 12f, card.height - 12f, u);
                return;
            }
            if (warning)
            {
                finaleWarningVisible = true;
                finaleWarningBack.gameObject.SetActive(true);
                Pixels(finaleWarningBack.rectTransform, card.xMin, y, card.width, warningHeight, u);
                ChildPixels(finaleWarningLabel.rectTransform, 6f, 6f, card.width - 12f, warningHeight - 12f, u);
                y -= warningHeight + 6f;
            }
            if (notice)
            {
                finaleNoticeVisible = true;
                finaleNoticeBack.gameObject.SetActive(true);
                Pixels(finaleNoticeBack.rectTransform, card.xMin, y, card.width, noticeHeight, u);
                ChildPixels(finaleNoticeLabel.rectTransform, 6f, 6f, card.width - 12f, noticeHeight - 12f, u);
                y -= noticeHeight + 6f;
            }
            if (story)
            {
                finaleCommsVisible = true;
                comms.gameObject.SetActive(true);
                commsPortrait.gameObject.SetActive(false);
                Pixels(comms, card.xMin, y, card.width, storyHeight, u);
                ChildPixels(commsSpeaker.rectTransform, 6f, 4f, card.width - 12f, speakerHeight, u);
                ChildPixels(commsText.rectTransform, 6f, speakerHeight + 6f, card.width - 12f, storyHeight - speakerHeight - 10f, u);
            }
        }

        // Screen rectangle of a UI element.
        internal static Rect RenderedBounds(RectTransform rt)
        {
            // Uses corners 0 and 2, bottom-left and top-right, projected with no camera; these two
            // span the rect when it is not rotated.
            Vector3[] c = new Vector3[4];
            rt.GetWorldCorners(c);
            var a = RectTransformUtility.WorldToScreenPoint(null, c[0]);
            var b = RectTransformUtility.WorldToScreenPoint(null, c[2]);
            return Rect.MinMaxRect(a.x, a.y, b.x, b.y);
        }
        /// <summary>
        /// Screen box of the visible hint text on desktop. It reports false in compact mode and
        /// when the hint is missing, disabled, almost transparent or empty. The box is shrunk to
        /// the text's preferred size, centered at the top of its rect to match its UpperCenter
        /// alignment, and padded by 4 pixels.
        /// </summary>
        internal bool DesktopHintScreenBounds1931(out Rect bounds)
        {
            bounds = new Rect();
            if (compact || hintText == null || !hintText.isActiveAndEnabled
                || hintText.color.a <= .01f || hintText.text.Length == 0) return false;
            var r = hintText.rectTransform.rect;
            float w = Mathf.Min(r.width, hintText.preferredWidth);
            float h = Mathf.Min(r.height, hintText.preferredHeight);
            Vector2 a = new Vector2(float.MaxValue, float.MaxValue), b = new Vector2(float.MinValue, float.MinValue);
            var corners = new[] {
                new Vector2(r.center.x - w * .5f, r.yMax - h), new Vector2(r.center.x - w * .5f, r.yMax),
                new Vector2(r.center.x + w * .5f, r.yMax), new Vector2(r.center.x + w * .5f, r.yMax - h) };
            foreach (Vector2 c in corners)
            {
                var p = RectTransformUtility.WorldToScreenPoint(null, hintText.rectTransform.TransformPoint(c));
                a = Vector2.Min(a, p); b = Vector2.Max(b, p);
            }
            bounds = Rect.MinMaxRect(a.x - 4f, a.y - 4f, b.x + 4f, b.y + 4f);
            return true;
        }
        /// <summary>
        /// Width available to a compact rail card starting at x. Any touch control to its right
        /// that overlaps its vertical band (with 4 pixels of slack) cuts the width back to 6 pixels
        /// before that control. The result is at least 120.
        /// </summary>
        float CompactRailWidth(float x, float top, float height, float width)
        {
            float limit = x + width;
            if (TouchHud.Instance != null)
                foreach (var rt in TouchHud.Instance.VisibleControlRects)
                {
                    var a = RenderedBounds(rt);
                    if (a.xMin > x && a.yMax > top - height - 4f && a.yMin < top + 4f)
                        limit = Mathf.Min(limit, a.xMin - 6f);
                }
            return Mathf.Max(120f, limit - x);
        }
        /// <summary>
        /// Highest screen y among the eight projected corners of the first sprite renderer named
        /// Body under the hero. Returns 0 when there is no hero, no camera or no such renderer.
        /// </summary>
        float CompactHeroTop()
        {
            if (game.hero == null || game.cam == null) return 0f;
            foreach (var r in game.hero.GetComponentsInChildren<SpriteRenderer>())
            {
                if (r.name != "Body") continue;
                var bounds = r.bounds; float top = 0f;
                for (int x = 0; x < 2; x++) for (int y = 0; y < 2; y++) for (int z = 0; z < 2; z++)
                top = Mathf.Max(top, game.cam.WorldToScreenPoint(new Vector3(
                    x == 0 ? bounds.min.x : bounds.max.x,
                    y == 0 ? bounds.min.y : bounds.max.y,
                    z == 0 ? bounds.min.z : bounds.max.z)).y);
                return top;
            }
            return 0f;
        }

        // Compact layout works in screen pixels; u converts them to canvas units.
        static void CompactText(Text text, int pixels, float u)
        {
            // Best fit is turned off so the font size is exact; pixels times u is the canvas size
            // that renders at that many screen pixels.
            text.resizeTextForBestFit = false;
            text.fontSize = Mathf.CeilToInt(pixels * u);
        }
        /// <summary>
        /// Places a child by its top-left corner, in pixels from the parent's top-left corner with
        /// y growing downward, converted by u.
        /// </summary>
        static void ChildPixels(RectTransform rt, float x, float top, float width, float height, float u)
        {
            UI.Place(rt, new Vector2(0, 1), new Vector2(x, -top) * u, new Vector2(width, height) * u);
        }

        /// <summary>
        /// Places a card by screen coordinates: x from the left, and top as a screen y measured
        /// from the bottom, so the top-left anchor needs an offset of -(screen height - top). On an
        /// 800-pixel screen a top of 700 gives -100 pixels, times u. The scale is reset to 1 first.
        /// </summary>
        static void Pixels(RectTransform rt, float x, float top, float width, float height, float u)
        {
            rt.localScale = Vector3.one;
            UI.Place(rt, new Vector2(0, 1), new Vector2(x, -(UnityEngine.Screen.height - top)) * u,
                new Vector2(width, height) * u);
        }
        /// <summary>
        /// Same screen-to-top-left conversion as Pixels, but leaves the size and scale untouched.
        /// </summary>
        static void PositionScaledPanel(RectTransform rt, float x, float top, float u)
        {
            rt.anchorMin = rt.anchorMax = new Vector2(0, 1);
            rt.pivot = new Vector2(0, 1);
            rt.anchoredPosition = new Vector2(x, -(UnityEngine.Screen.height - top)) * u;
        }

        /// <summary>
        /// Snapshot of a RectTransform's anchors, pivot, position, size and scale; Restore writes
        /// them back.
        /// </summary>
        struct RectState
        {
            public Vector2 min, max, pivot, position, size;
            public Vector3 scale;
            public RectState(RectTransform r)
            {
                min = r.anchorMin; max = r.anchorMax; pivot = r.pivot;
                position = r.anchoredPosition; size = r.sizeDelta; scale = r.localScale;
            }
            public void Restore(RectTransform r)
            {
                r.anchorMin = min; r.anchorMax = max; r.pivot = pivot;
                r.sizeDelta = size; r.anchoredPosition = position; r.localScale = scale;
            }
        }
        /// <summary>
        /// Snapshot of a Text's font size, best-fit limits and alignment.
        /// </summary>
        struct TextState
        {
            public int size, minimum, maximum; public bool fit; public TextAnchor alignment;
            public TextState(Text t)
            { size = t.fontSize; minimum = t.resizeTextMinSize;
              maximum = t.resizeTextMaxSize; fit = t.resizeTextForBestFit; alignment = t.alignment; }
            public void Restore(Text t)
            { t.fontSize = size; t.resizeTextMinSize = minimum;
              t.resizeTextMaxSize = maximum; t.resizeTextForBestFit = fit; t.alignment = alignment; }
        }

        /// <summary>
        /// Builds a 118 by 28 menu button anchored to the bottom right of its parent at height y,
        /// and records it in buttons for pointer hit tests.
        /// </summary>
        RectTransform MenuButton(RectTransform parent, string label, float y, Action action)
        {
            var button = UI.Button(parent, label, action, 13, "Button");
            var text = button.GetComponentInChildren<Text>();
            text.fontStyle = FontStyle.Bold;
            text.color = ButtonGlyph009.KeyInk;
            text.fontSize = 14;
            text.resizeTextForBestFit = true;
            text.resizeTextMinSize = 12;
            text.resizeTextMaxSize = 14;
            var rt = UI.Place((RectTransform)button.transform, new Vector2(1f, 0f), new Vector2(0f, y), new Vector2(118f, 28f));
            buttons.Add(rt);
            return rt;
        }

        public void Toast(string message)
        {
            // The message passes through EndgamePreview.DisplayText before any comparison, so the
            // recovery check sees the displayed text.
            string text = EndgamePreview.DisplayText(message);
            // Syncing first drops notices owned by another hero or profile before the new one is
            // considered.
            SyncProgressionNoticeOwner(game.hero);
            recoveredLevelToast = null;
            recoveredLevelToastLevel = 0;
            // A recovery notice is recognised by its exact text for the hero's recovered level.
            bool recovery = RecoveryNoticeLevel(text, game.hero, out int level);
            // A recovered-level notice waits until the XP bar has caught up to that level.
            if (recovery && game.mode == GameMode.Play && experienceHero == game.hero && shownExperience.level < level)
            {
                // A recovered-level toast that is already showing is cleared before the new one is
                // held.
                if (recoveredToastActive) ClearToast();
                recoveredLevelToast = text;
                recoveredLevelToastLevel = level;
                return;
            }
            ShowToast(text, recovery);
        }

        /// <summary>
        /// Shows a toast. The exception: in compact mode with an open finale producer, ordinary
        /// messages go into the finale notice queue instead, while the disconnect message and
        /// recovery notices still show.
        /// </summary>
        void ShowToast(string text, bool recovery = false)
        {
            if (compact && finaleProducerOpen && !EndgamePreview.Active && !recovery
                && text != "Controller disconnected • reconnect or use keyboard / touch")
            {
                QueueFinaleNotice(text);
                return;
            }
            // Compact mode ignores a repeat of the toast already showing instead of restarting its
            // timer.
            if (compact && toastTime > 0f && toastText.text == text) return;
            toastText.text = text;
            // Compact toasts last 2.5 seconds, desktop toasts 3.5.
            toastTime = compact ? 2.5f : 3.5f;
            controllerDisconnectToast = text == "Controller disconnected • reconnect or use keyboard / touch";
            recoveredToastActive = recovery;
        }

        static bool RecoveryNoticeLevel(string text, Hero hero, out int level)
        {
            // The recovered level is the lower of the hero's level and the skill tree's earned
            // level: level 12 with earned level 10 checks against level 10. Without a hero or tree
            // it is 0, and the check fails.
            level = hero != null && hero.tree != null ? Mathf.Min(hero.level, hero.tree.EarnedLevel) : 0;
            return level > 0 && text == "LEVEL " + level + " RECOVERED • Earned skill points preserved";
        }

        /// <summary>
        /// Drops queued level banners, the running banner, and any shown or held recovered-level
        /// toast.
        /// </summary>
        void ClearProgressionNotices()
        {
            pendingLevels.Clear();
            bannerTime = 0f;
            lastBannerLevel = 0;
            // Only a recovery toast is cleared; an unrelated toast keeps running.
            if (recoveredToastActive) ClearToast();
            recoveredLevelToast = null;
            recoveredLevelToastLevel = 0;
        }

        // Level notices belong to one hero, profile and account; any change drops them.
        void SyncProgressionNoticeOwner(Hero hero)
        {
            // The first call only records the owner. Later calls clear the notices when the hero,
            // profile path, account object or loadout object has changed.
            if (progressionNoticeOwnerSet
                && (progressionNoticeHero != hero || progressionNoticeProfile != Prefs.FilePath
                    || !ReferenceEquals(progressionNoticeAccount, Prefs.endgame)
                    || !ReferenceEquals(progressionNoticeLoadouts, Prefs.loadouts)))
                ClearProgressionNotices();
            progressionNoticeHero = hero;
            progressionNoticeProfile = Prefs.FilePath;
            progressionNoticeAccount = Prefs.endgame;
            progressionNoticeLoadouts = Prefs.loadouts;
            progressionNoticeOwnerSet = true;
        }

        public void AnnounceLevel(int level)
        {
            SyncProgressionNoticeOwner(game.hero);
            // Only queued here; Refresh shows the newest queued level once the XP bar has reached
            // the hero's level.
            pendingLevels.Enqueue(level);
        }

        /// <summary>
        /// Builds the second banner line from skills whose unlock level equals this level, Core
        /// options unlocked at it, and fixed unlocks at levels 6, 25 and 30. A level that unlocks
        /// nothing yields the stronger-attributes text. The compact wording is shorter and omits
        /// the Core binding.
        /// </summary>
        static string LevelNotice(Hero hero, int level, bool compact)
        {
            var unlocked = new List<string>();
            for (int i = 0; i < 5; i++)
                if (level == GameData.SkillLevels[i])
                    unlocked.Add(hero.stats.skills[i] + (i == 4 ? " / ULTIMATE" : ""));
            for (int i = 0; i < SkillTree.CoreCount(hero.kind); i++)
                if (level == SkillTree.SustainedLevels[i])
                    unlocked.Add(Hero.CoreOption(hero.kind, i).name
                        + (compact ? " (Core)" : " (Core / " + Controls.Label(Act.Core) + ")"));
            if (level == 6) unlocked.Add("Passive specializations");
            if (level == 25) unlocked.Add("Branch keystones");
            if (level == 30) unlocked.Add("Branch mastery");
            if (unlocked.Count == 0)
                return compact ? "New skill point and stronger attributes."
                    : "Stronger attributes. Invest your new point in the skill tree.";
            return compact ? string.Join(" / ", unlocked) : "Unlocked: " + string.Join(" + ", unlocked);
        }

        /// <summary>
        /// Fills and sizes the banner for a level: title, unlock line and attribute-growth perks.
        /// Text heights are measured with the text generator at the final width, so the panel
        /// height is known before any layout rebuild.
        /// </summary>
        void LayoutLevelBanner(Hero hero, int level)
        {
            lastBannerLevel = level;
            // Compact widths are 220 in portrait and 300 in landscape; the desktop width is 640.
            float width = compact ? (UnityEngine.Screen.height > UnityEngine.Screen.width ? 220 : 300) : 640;
            int[] growth = hero.stats.growth;
            bannerTitle.text = (compact ? "NOW LEVEL " : "YOU ARE NOW LEVEL ") + level;
            bannerLine.text = LevelNotice(hero, level, compact);
            // Reads the hero's first four growth entries, in STR, DEX, INT, VIT order.
            bannerPerks.text = string.Format(compact
                ? "+1 POINT | +{0} STR +{1} DEX +{2} INT +{3} VIT"
                : "+1 SKILL POINT   |   +{0} STR  +{1} DEX  +{2} INT  +{3} VIT",
                growth[0], growth[1], growth[2], growth[3]);
            bannerTitle.fontSize = compact ? 20 : 28;
            bannerLine.fontSize = compact ? 18 : 22;
            bannerPerks.fontSize = compact ? 16 : 18;
            float titleHeight = compact ? 26 : 40;
            float top = compact ? 4 : 8;
            if (bannerCrest != null)
                UI.Place(bannerCrest.rectTransform, new Vector2(0f, 1f), new Vector2(compact ? 10 : 16, -6f),
                    compact ? new Vector2(30f, 26f) : new Vector2(48f, 40f), new Vector2(0f, 1f));
            UI.Place(bannerTitle.rectTransform, new Vector2(0f, 1f), new Vector2(compact ? 40 : 70, -top),
                new Vector2(width - (compact ? 52 : 88), titleHeight), new Vector2(0f, 1f));
            float lineWidth = width - (compact ? 24 : 40);
            var lineSettings = bannerLine.GetGenerationSettings(new Vector2(lineWidth, 0f));
            // Generator heights are in pixels and are divided by pixelsPerUnit to get canvas
            // units.
            float lineHeight = bannerLine.cachedTextGeneratorForLayout.GetPreferredHeight(bannerLine.text, lineSettings) / bannerLine.pixelsPerUnit;
            float lineTop = top + titleHeight + 4f;
            UI.Place(bannerLine.rectTransform, new Vector2(.5f, 1f), new Vector2(0f, -lineTop), new Vector2(lineWidth, lineHeight), new Vector2(.5f, 1f));
            float perksWidth = width - (compact ? 20 : 32);
            var perksSettings = bannerPerks.GetGenerationSettings(new Vector2(perksWidth, 0f));
            float perksHeight = bannerPerks.cachedTextGeneratorForLayout.GetPreferredHeight(bannerPerks.text, perksSettings) / bannerPerks.pixelsPerUnit;
            float perksTop = lineTop + lineHeight + 5f;
            UI.Place(bannerPerks.rectTransform, new Vector2(.5f, 1f), new Vector2(0f, -perksTop), new Vector2(perksWidth, perksHeight), new Vector2(.5f, 1f));
            // The panel height is the bottom of the perks plus a 7- or 13-unit margin.
            bannerBack.rectTransform.sizeDelta = new Vector2(width, perksTop + perksHeight + (compact ? 7 : 13));
        }

        /// <summary>
        /// Lays out the banner for a compact rail width in pixels and returns its height. Each text
        /// is first placed tall, then its preferred height is read and it is resized; for example,
        /// a 24-pixel title puts the line at 34 pixels from the top.
        /// </summary>
        float LayoutCompactLevelBanner(float width, float u)
        {
            bannerBack.rectTransform.localScale = Vector3.one;
            CompactText(bannerTitle, 16, u);
            CompactText(bannerLine, 14, u);
            CompactText(bannerPerks, 12, u);
            if (bannerCrest != null) ChildPixels(bannerCrest.rectTransform, 8f, 5f, 26f, 23f, u);
            ChildPixels(bannerTitle.rectTransform, 38f, 4f, width - 46f, 30f, u);
            float titleHeight = Mathf.Max(24f, bannerTitle.preferredHeight / u);
            ChildPixels(bannerTitle.rectTransform, 38f, 4f, width - 46f, titleHeight, u);
            float top = titleHeight + 10f;
            ChildPixels(bannerLine.rectTransform, 8f, top, width - 16f, 120f, u);
            float lineHeight = Mathf.Max(18f, bannerLine.preferredHeight / u);
            ChildPixels(bannerLine.rectTransform, 8f, top, width - 16f, lineHeight, u);
            top += lineHeight + 6f;
            ChildPixels(bannerPerks.rectTransform, 8f, top, width - 16f, 100f, u);
            float perksHeight = Mathf.Max(16f, bannerPerks.preferredHeight / u);
            ChildPixels(bannerPerks.rectTransform, 8f, top, width - 16f, perksHeight, u);
            return top + perksHeight + 8f;
        }

        public void SetCompact(bool on)
        {
            // Does nothing when the mode is unchanged, or before Build has created the action bar.
            if (on == compact || actionBar == null) return;
            compact = on;
            minimap.SetCompact(on);
            minimap.gameObject.SetActive(true);
            actionBar.gameObject.SetActive(!on);
            compactVitals.gameObject.SetActive(on);
            compactTarget.gameObject.SetActive(false);
            compactController.gameObject.SetActive(false);
            hintText.gameObject.SetActive(!on);
            goldText.gameObject.SetActive(!on);
            commsPortrait.gameObject.SetActive(!on);
            if (!on)
            {
                ObjectivePanel.gameObject.SetActive(true);
                // Restores every snapshotted desktop rect and text, undoing all compact placements
                // at once.
                foreach (var pair in desktopRects) pair.Value.Restore(pair.Key);
                foreach (var pair in desktopTexts) pair.Value.Restore(pair.Key);
                // The streak texts are re-placed with desktop sizes by hand because they are not
                // in the snapshot.
                if (streakTitle != null)
                {
                    streakTitle.gameObject.SetActive(true);
                    streakLine.gameObject.SetActive(true);
                    streakTitle.fontSize = 38;
                    streakLine.fontSize = 19;
                    UI.Place(streakTitle.rectTransform, new Vector2(0, 0.5f), new Vector2(60, 150), new Vector2(620, 54));
                    UI.Place(streakLine.rectTransform, new Vector2(0, 0.5f), new Vector2(62, 112), new Vector2(620, 26));
                }
                bannerBack.rectTransform.localScale = Vector3.one;
            }
            // The action bar and gold label are re-anchored by hand in both directions.
            actionBar.anchorMin = actionBar.anchorMax = on ? new Vector2(0f, 1f) : new Vector2(.5f, 0f);
            actionBar.pivot = on ? new Vector2(0f, 1f) : new Vector2(.5f, 0f);
            actionBar.anchoredPosition = on ? new Vector2(6f, -6f) : new Vector2(0f, 6f);
            if (menuRect != null) menuRect.gameObject.SetActive(!on);
            goldText.rectTransform.anchorMin = goldText.rectTransform.anchorMax = on ? new Vector2(0f, 1f) : new Vector2(1f, 0f);
            goldText.rectTransform.pivot = on ? new Vector2(0f, 1f) : new Vector2(1f, 0f);
            goldText.rectTransform.anchoredPosition = on ? new Vector2(16f, -118f) : new Vector2(-14f, 138f);
            goldText.alignment = on ? TextAnchor.UpperLeft : TextAnchor.LowerRight;
            if (comms != null) comms.anchoredPosition = on ? new Vector2(12f, -150f) : new Vector2(12f, -120f);
            // Re-lays the banner for the new mode if one has been shown.
            if (lastBannerLevel > 0 && game.hero != null) LayoutLevelBanner(game.hero, lastBannerLevel);
        }

        /// <summary>
        /// Accent color per hero kind for the overclock badge, portrait ring and compact XP bar;
        /// unknown kinds use gold.
        /// </summary>
        static Color ClassGlow(string kind)
        {
            switch (kind)
            {
                case "seltavik": return V.Hex("f06c32", 1f);
                case "angela": return V.Hex("64c9ff", 1f);
                case "codebreaker": return V.Hex("6dff8e", 1f);
                case "paladin": return V.Hex("ffc94a", 1f);
                case "lyra": return V.Hex("ce9eff", 1f);
                default: return UI.Gold;
            }
        }

        /// <summary>
        /// Clears ordinary comms. Finale content is cleared too unless KeepFinalePresentation is
        /// running, and a line on screen is cut short only when it is not a finale line.
        /// </summary>
        public void ClearComms()
        {
            commsQueue.Clear();
            if (!preserveFinalePresentation) ClearFinaleComms();
            if (!finaleCommsShowing) commsTime = 0f;
        }
        // New game, account/profile restoration and a fresh preview clear this whole family.
        void ClearFinaleComms()
        {
            finaleCommsQueue.Clear();
            finaleCuesToQueue = 0; finaleProducerOpen = false;
            // A finale line on screen ends at once.
            if (finaleCommsShowing) commsTime = 0f;
            finaleCommsShowing = false;
            finaleNotices.Clear(); finaleNoticeTime = finaleWarningTime = 0f;
            finaleNoticeText = finaleWarningText = null;
            finaleCommsVisible = finaleNoticeVisible = finaleWarningVisible = false;
            finaleCommsHero = null; finaleCommsProfile = null;
            finaleCommsWorld = finaleCommsAccount = finaleCommsLoadouts = null;
        }
        /// <summary>
        /// Opens a scripted finale conversation of cueCount lines. Counts outside 0 to 6 are
        /// rejected and logged, a preview clears comms instead, and a second producer while one is
        /// open is refused.
        /// </summary>
        public void BeginFinaleComms(int cueCount)
        {
            if (cueCount < 0 || cueCount > 6) { Debug.LogError("Unsupported scripted finale cue count"); return; }
            if (EndgamePreview.Active) { ClearComms(); return; }
            SyncFinaleCommsContext();
            if (finaleProducerOpen) { Debug.LogError("Overlapping finale cue producer"); return; }
            // Without finale content, everything is cleared. With it, ordinary comms are dropped
            // but a showing finale line keeps running.
            if (!FinalePresentationActive) ClearComms();
            else
            {
                // A running finale conversation keeps the card; only ordinary comms are dropped.
                commsQueue.Clear();
                if (!finaleCommsShowing) commsTime = 0f;
            }
            // Binds the conversation to the current hero, stage, world, profile and account
            // objects, so a change to any of them can end it.
            BindFinaleContext();
            finaleWarningTime = 0f; finaleWarningVisible = false; finaleWarningText = null;
            // A count of 0 opens no producer, so the next FinaleComms call goes to ordinary comms.
            finaleCuesToQueue = cueCount; finaleProducerOpen = cueCount > 0;
        }
        // Stage transitions keep a visible message alive until its producer clears or replaces it.
        public void KeepFinalePresentation(Action emit)
        {
            // The previous flag is restored even if emit throws, so nested calls unwind correctly.
            bool old = preserveFinalePresentation;
            preserveFinalePresentation = true;
            try { emit(); }
            finally { preserveFinalePresentation = old; }
        }
        /// <summary>
        /// Closes the producer; later FinaleComms calls become ordinary comms.
        /// </summary>
        public void EndFinaleCommsProduction() { finaleProducerOpen = false; finaleCuesToQueue = 0; }
        void BindFinaleContext()
        {
            finaleCommsHero = game.hero; finaleCommsStage = game.stage;
            finaleCommsProfile = Prefs.FilePath; finaleCommsWorld = game.world;
            finaleCommsAccount = Prefs.endgame; finaleCommsLoadouts = Prefs.loadouts;
        }
        /// <summary>
        /// Routes a finale notice. Desktop mode and previews send it as a toast. Compact mode keeps
        /// a warning in a single slot for 2.5 seconds, replacing any earlier warning, and queues
        /// other notices.
        /// </summary>
        public void FinaleNotice(string message, bool warning)
        {
            if (string.IsNullOrEmpty(message)) return;
            if (!compact || EndgamePreview.Active) { Toast(message); return; }
            SyncFinaleCommsContext();
            // Binds the context only if no finale content is already active.
            if (!FinalePresentationActive) BindFinaleContext();
            string text = EndgamePreview.DisplayText(message);
            if (warning) { finaleWarningText = text; finaleWarningTime = compact ? 2.5f : 3.5f; }
            else QueueFinaleNotice(text);
        }
        void QueueFinaleNotice(string text)
        {
            // A new notice is refused and logged once 16 are waiting.
            if (finaleNotices.Count >= 16) { Debug.LogError("Finale notice queue overflow"); return; }
            finaleNotices.Enqueue(text);
        }
        void UpdateFinaleNotices(float dt)
        {
            // Finale timers pause outside Play and while the disconnect toast shows.
            if (game.mode != GameMode.Play || (controllerDisconnectToast && toastTime > 0f)) return;
            if (finaleWarningVisible) finaleWarningTime = Mathf.Max(0f, finaleWarningTime - dt);
            if (finaleNoticeVisible) finaleNoticeTime = Mathf.Max(0f, finaleNoticeTime - dt);
            // The next queued notice starts when the current one runs out, and lasts 2.5 seconds.
            if (finaleNoticeTime <= 0f && finaleNotices.Count > 0)
            { finaleNoticeText = finaleNotices.Dequeue(); finaleNoticeTime = 2.5f; }
            finaleNoticeLabel.text = finaleNoticeText ?? ""; finaleWarningLabel.text = finaleWarningText ?? "";
        }
        /// <summary>
        /// Adds a finale line while cues remain; with no cues left it becomes a 3-second ordinary
        /// comms line. When the finale queue already holds 12, the line still uses up a cue and
        /// falls back to ordinary comms.
        /// </summary>
        public void FinaleComms(string who, string text)
        {
            SyncFinaleCommsContext();
            if (finaleCuesToQueue <= 0) { Comms(who, text, 3f); return; }
            if (finaleCommsQueue.Count >= 12) { Debug.LogError("Finale cue queue overflow"); finaleCuesToQueue--; Comms(who, text, 3f); return; }
            finaleCommsQueue.Enqueue((who, text, 3f)); finaleCuesToQueue--;
        }
        // A finale conversation ends when its hero, stage, world, profile or play mode changes.
        void SyncFinaleCommsContext()
        {
            if (!FinalePresentationActive) return;
            // Ends finale content when any bound context changed, a preview runs, or the game has
            // left Play, Pause, Inventory and Skills.
            if (game.hero != finaleCommsHero || game.stage != finaleCommsStage
                || !ReferenceEquals(game.world, finaleCommsWorld)
                || Prefs.FilePath != finaleCommsProfile
                || !ReferenceEquals(Prefs.endgame, finaleCommsAccount)
                    || !ReferenceEquals(Prefs.loadouts, finaleCommsLoadouts)
                || EndgamePreview.Active || game.PreviewLobby
                || (game.mode != GameMode.Play && game.mode != GameMode.Pause
                    && game.mode != GameMode.Inventory && game.mode != GameMode.Skills))
                ClearFinaleComms();
        }

        public void Comms(string who, string text, float duration = 0f)
        {
            // Lines are dropped once more than 12 are waiting.
            if (commsQueue.Count > 12) return;
            commsQueue.Enqueue((who, text, duration));
        }

        /// <summary>
        /// Heading shown above a comms line. A fixed set of speaker keys maps to fixed headings; a
        /// second set, and any key missing from GameData.Profiles, is resolved by NarrativeCatalog;
        /// remaining keys use their profile name.
        /// </summary>
        static string Speaker(string who)
        {
            switch (who)
            {
                case "eli": return "ELI / ENGINEER";
                case "mara": return "MARA / ARTIST";
                case "seltavik": return "NIGHTFIRE";
                case "angela": return "LIGHTSTORM";
                case "lyra":
                case "guardian": return "GUARDIAN / LYRA";
                case "paladin": return "DARIUS / TECH PALADIN";
                case "codebreaker": return "CODEBREAKER / KAREN";
                case "sam": case "eric": case "fennoria": case "meridian": case "narrator": case "carnage":
                    return NarrativeCatalog.Speaker(who);
                default:
                    if (!GameData.Profiles.ContainsKey(who)) return NarrativeCatalog.Speaker(who);
                    return GameData.Profile(who).name;
            }
        }

        static Sprite SpeakerPortrait(string who) => NarrativeCatalog.Portrait(who);

        public void NoteUpgrade(Item item)
        {
            // A newly found item is usually better than the current slot, so check soon.
            adviceCheck = Mathf.Min(adviceCheck, .25f);
        }

        /// <summary>
        /// Runs the gear advisor every 2 seconds in Play for a living hero. A different hero resets
        /// the countdown to 3 and clears the recommendation. The upgrade button shows only on
        /// desktop, and only with a recommendation.
        /// </summary>
        void TickAdvice(Hero hero, float dt)
        {
            if (hero != adviceHero)
            {
                adviceHero = hero;
                adviceCheck = 3f;
                recommendation = null;
            }
            // Outside Play, or while the hero is dead, the countdown pauses and the button hides.
            if (game.mode != GameMode.Play || hero.dead) { upgradeButton.gameObject.SetActive(false); return; }
            adviceCheck -= dt;
            if (adviceCheck <= 0f)
            {
                adviceCheck = 2f;
                recommendation = GearAdvisor.Best(hero);
            }
            upgradeButton.gameObject.SetActive(recommendation != null && !compact);
        }

        void ReviewUpgrade()
        {
            // The recommendation is read once, so a later refresh cannot swap what this click acts
            // on.
            var clicked = recommendation;
            if (game.mode != GameMode.Play || clicked == null) return;
            // If the hero no longer holds the recommended item, the recommendation is cleared
            // instead of opening the inventory.
            if (game.hero.ItemById(clicked.uid) == null) { recommendation = null; return; }
            game.ShowInventory();
            game.Inventory?.Focus(clicked.uid, clicked.slot);
        }

        public void Streak(string title, string line)
        {
            // Streak texts are created on first use; until then, all streak code checks for null.
            if (streakTitle == null)
            {
                streakTitle = UI.Text(root, "", 38, V.Hex("ffcf6a", 1f), TextAnchor.MiddleLeft, true, "StreakTitle");
                UI.Place(streakTitle.rectTransform, new Vector2(0, 0.5f), new Vector2(60, 150), new Vector2(620, 54));
                UI.Outlined(streakTitle, new Color(.25f, .05f, 0, .9f), 2.5f);
                streakLine = UI.Text(root, "", 19, UI.Paper, TextAnchor.MiddleLeft, false, "StreakLine");
                UI.Place(streakLine.rectTransform, new Vector2(0, 0.5f), new Vector2(62, 112), new Vector2(620, 26));
                UI.Shadowed(streakLine);
            }
            streakTitle.text = EndgamePreview.DisplayText(title);
            streakLine.text = EndgamePreview.DisplayText(line);
            // The 3-second timer drives the fade in its final .6 seconds and a scale punch from
            // 1.35 back to 1 during the first .25 seconds.
            streakTime = 3f;
        }

        /// <summary>
        /// Updates every HUD element from game state and advances all timers by the unscaled frame
        /// delta. The HUD shows only with a hero outside the preview lobby in Play, Pause, Dead,
        /// Inventory or Skills; hiding it also drops the XP animation. After vitals, XP, slots,
        /// hints, advice, toasts, comms, target, banner, streak, surge and objective, it finishes
        /// with either the compact layout or the desktop layout passes.
        /// </summary>
        public void Refresh()
        {
            // A disconnect toast ends as soon as play is running.
            if (controllerDisconnectToast && game.mode == GameMode.Play) ClearToast();
            var hero = game.hero;
            SyncFinaleCommsContext();
            SyncProgressionNoticeOwner(hero);
            bool show = hero != null && !game.PreviewLobby && (game.mode == GameMode.Play || game.mode == GameMode.Pause || game.mode == GameMode.Dead
                || game.mode == GameMode.Inventory || game.mode == GameMode.Skills);
            root.gameObject.SetActive(show);
            if (!show) { experienceHero = null; experienceSteps.Clear(); return; }

            // The desktop bar scale is the root width less 260, divided by 760 and clamped to
            // .5..1. A 1280-wide root gives 1.34, clamped to 1; a 640-wide root gives .5. Compact
            // mode uses a fixed .6.
            actionBar.localScale = Vector3.one * (compact ? .6f : Mathf.Clamp((root.rect.width - 260) / 760f, .5f, 1f));

            // Uses unscaled time so pauses and slow motion do not freeze HUD timers.
            float dt = Time.unscaledDeltaTime;
            pulse += dt;

            // Kind-specific art and colors are reapplied only when the hero kind changes.
            if (heroKind != hero.kind)
            {
                heroKind = hero.kind;
                face.sprite = Art.Portrait(hero.kind);
                iconKey = "";
                resourceFill.color = ResourceColor(hero.kind);
                resourceCaption.text = hero.stats.resource;
                heroName.color = V.Lighten(hero.stats.accent, 0.25f);
                portraitAccent.color = V.A(hero.stats.accent, 0.8f);
            }
            RefreshBuildIcons(hero);
            RefreshSkillPositions(hero.tree);

            // Life orb drains with damage and refills with healing.
            float hp = hero.hp / Mathf.Max(1f, hero.maxHp);
            lifeFill.fillAmount = hp;
            // The trail catches up slowly after damage, so recent hits stay readable at a glance.
            lifeTrail = hp > lifeTrail ? hp : Mathf.MoveTowards(lifeTrail, hp, dt * .35f);
            // After a hit that drops life from full to .6, the trail moves .35 per second and
            // takes about 1.14 seconds to reach the new value; healing makes it jump up with the
            // fill.
            lifeTrailFill.fillAmount = lifeTrail;
            // Show actual HP numbers, not just percentage, so stacked bonuses are always visible.
            lifeText.text = Mathf.CeilToInt(hero.hp) + " / " + Mathf.CeilToInt(hero.maxHp);

            // The resource is shown against a fixed maximum of 100.
            float res = hero.resource / 100f;
            resourceFill.fillAmount = res;
            resourceText.text = Mathf.FloorToInt(hero.resource) + " / 100";
            PlaceSurface(lifeSurface, hp);
            PlaceSurface(resourceSurface, res);

            // Vignette pulses when life is low, so threat reads without looking at the gauge.
            float low = hp < .35f && !hero.dead ? (0.35f - hp) / 0.35f : 0f;
            // Low-life intensity grows linearly from 0 at 35% life to 1 at 0. At 17.5% it is .5,
            // so the alpha pulses between .15 and .30.
            vignette.color = new Color(.7f, 0f, 0f, low * (.45f + Mathf.Sin(pulse * 6f) * .15f));

            heroName.text = hero.stats.name;
            var experience = PresentedExperience(hero, ExperienceDeltaOverride ?? dt);
            levelText.text = experience.level.ToString();
            // Overclocked heroes swap the level badge for the rank badge, with a class-colored
            // glow pulsing at 1.6 radians per second of pulse.
            bool overclocked = experience.overclocked;
            levelBadge.SetActive(!overclocked);
            overclockBadge.SetActive(overclocked);
            if (overclocked)
            {
                Color oc = ClassGlow(hero.kind);
                overclockArt.color = oc;
                overclockGlow.color = V.A(oc, .22f + .08f * (Mathf.Sin(pulse * 1.6f) * .5f + .5f));
                overclockPlate.color = Color.Lerp(oc, Color.white, .15f);
                overclockRank.text = experience.rank.ToString();
                overclockRank.color = Color.Lerp(oc, Color.white, .55f);
                heroLine.text = hero.stats.role + "  /  OVERCLOCK " + experience.rank;
            }
            else heroLine.text = hero.stats.role + "  /  LEVEL " + experience.level;
            // Unspent skill points replace the role line with a two-line reminder in bold gold.
            int points = hero.tree != null ? hero.tree.Points() : 0;
            heroLine.color = points > 0 ? UI.Gold : V.A(UI.Paper, .85f);
            heroLine.fontSize = points > 0 ? 13 : 12;
            heroLine.fontStyle = points > 0 ? FontStyle.Bold : FontStyle.Normal;
            skillPointsBack.gameObject.SetActive(points > 0);
            if (points > 0)
                heroLine.text = "SKILL POINTS AVAILABLE\n" + points + " UNSPENT • "
                    + ButtonGlyph009.Display(Controls.Label(Act.SkillTree)) + " OPEN SKILLS";
            xpFill.color = new Color(.3f, .6f, 1f);
            xpFill.fillAmount = experience.fraction;
            xpText.text = experience.caption;
            // A held recovered-level notice shows once the bar has reached that level.
            if (recoveredLevelToast != null && experience.level >= recoveredLevelToastLevel)
            {
                // The held recovery toast is released once the displayed XP reaches its level.
                string claimed = recoveredLevelToast;
                recoveredLevelToast = null; recoveredLevelToastLevel = 0;
                ShowToast(claimed, true);
            }

            // Consumables
            potionText.text = hero.potions.ToString();
            // An empty potion stock shows a full shade; otherwise the shade follows PotionCooldown
            // clamped to 0..1.
            potionShade.fillAmount = hero.potions == 0 ? 1f : Mathf.Clamp01(hero.PotionCooldown);
            goldText.text = hero.gold + " Gold";

            statusText.text = StatusLine(hero);
            // Skill icons with cooldown shading plus a flash when a skill becomes ready
            float mechLeft = hero.InMech ? hero.mechTime : (hero.InProtocol ? hero.protocolTime : 0f);
            for (int i = 0; i < 6; i++)
            {
                int s = i - 1;                               // -1 = primary, 0..3 skills, 4 = ultimate
                bool locked = s >= 0 && !Hero.SkillUnlocked(hero.level, s);
                // The primary attack uses its attack timer and rate; skills use their cooldown
                // times the cooldown factor.
                float cd = s >= 0 ? hero.cooldowns[s] : hero.attackTimer;
                float maxCd = s >= 0 ? hero.stats.cooldowns[s] * hero.cooldownFactor : hero.stats.rate;
                bool starved = s >= 0 && hero.resource < hero.CostOf(s);
                // Ready means unlocked, cooling for at most .05 seconds more, and with enough
                // resource.
                bool ready = !locked && cd <= 0.05f && !starved;

                // Flash the slot briefly when the cooldown finishes, so readiness is obvious at a glance.
                if (ready && !wasReady[i] && s >= 0) readyFlash[i] = 0.45f;
                wasReady[i] = ready;
                readyFlash[i] = Mathf.Max(0f, readyFlash[i] - dt);

                // The primary attack never shows a cooldown shade.
                shades[i].fillAmount = locked ? 1f : (s >= 0 ? Mathf.Clamp01(cd / Mathf.Max(0.01f, maxCd)) : 0f);
                // Cooldown text shows whole seconds rounded up from 1 second and one decimal below
                // it: 2.3 shows 3, .4 shows 0.4.
                cooldownTexts[i].text = !locked && s >= 0 && cd > 0.05f ? (cd >= 1f ? Mathf.CeilToInt(cd).ToString() : cd.ToString("0.0")) : "";

                // While a timed ultimate form is active, its slot counts the form down instead.
                if (s == 4 && mechLeft > 0f)
                {
                    shades[i].fillAmount = 0f;
                    cooldownTexts[i].text = Mathf.CeilToInt(mechLeft).ToString();
                    // The ultimate slot pulses with a glow while the timed form lasts.
                    readyFlash[i] = 0.2f + .2f * Mathf.Sin(pulse * 6f);
                }
                // A locked slot shows its unlock level from GameData.SkillLevels.
                lockTexts[i].text = locked ? "LV " + GameData.SkillLevels[s] : "";
                // Locked icons are grey; starved icons are tinted blue.
                icons[i].color = locked ? new Color(.3f, .3f, .3f) : (starved ? new Color(.5f, .5f, .9f) : Color.white);
                frames[i].color = ready ? Color.white : new Color(.6f, .55f, .5f);
                // A queued cast is called out, so a button pressed a moment early is visibly remembered.
                bool queued = s >= 0 && hero.BufferedSkill == s;
                // A buffered skill keeps the highlight at .6 alpha; otherwise the alpha is 1.6
                // times the remaining ready-flash seconds.
                highlights[i].color = new Color(1f, .75f, .35f, queued ? 0.6f : readyFlash[i] * 1.6f);
            }
            // Out of resource or still cooling: say so, because a dead button otherwise reads as a bug.
            deniedText.text = hero.deniedTime > 0f ? hero.deniedText : "";

            hintAge += dt;
            // The hint alpha is .8 until hintAge reaches 87, fades to 0 by 90 seconds, and is 0
            // while a banner shows.
            hintText.color = V.A(UI.Paper, bannerTime > 0f ? 0f : 0.8f * Mathf.Clamp01((90f - hintAge) / 3f));

            // With a pad the potion glyph shows an up arrow; otherwise it shows the potion's
            // binding label.
            potionGlyph.Desktop(Controls.UsingPad ? "↑" : Controls.Label(Act.Potion));
            coreGlyph.Desktop(Controls.Label(Act.Core));
            inventoryLabel.text = "Inventory  " + Controls.Label(Act.Inventory);
            optionsLabel.text = "Options  " + Controls.Label(Act.Pause);
            for (int i = 0; i < keyLabels.Length; i++)
                if (keyLabels[i] != null) keyGlyphs[i].Desktop(Controls.Label(KeyActs[i]));

            // Keep the hint to two lines so it fits every desktop width.
            hintText.text = TouchHud.Instance != null && TouchHud.Instance.Active
                ? "Joystick move  •  FIRE attack  •  CORE skill  •  USE interact\n1–4 skills  •  R ultimate  •  BAG inventory  •  II pause"
                : (Controls.UsingPhysicalPad
                    ? "LS move  •  RS aim  •  A attack / loot / use  •  X Core\nLT RB B Y skills  •  RT ultimate  •  LB use  •  D-pad right skills"
                    : PcBindings.SchemeName + "  •  "
                      + (Prefs.clickToMove ? PcBindings.BindingText(Act.Attack)
                           + " ground move / use  •  " + PcBindings.BindingText(hero.tree.ControlFor(Act.Attack)) + " basic"
                        : PcBindings.BindingText(Act.MoveUp) + "/" + PcBindings.BindingText(Act.MoveLeft)
                           + "/" + PcBindings.BindingText(Act.MoveDown) + "/" + PcBindings.BindingText(Act.MoveRight)
                           + " move  •  " + PcBindings.BindingText(hero.tree.ControlFor(Act.Attack)) + " attack")
                      + "  •  " + PcBindings.BindingText(hero.tree.ControlFor(Act.Core)) + " Core\n"
                      + PcBindings.BindingText(Act.SkillTree) + " skills  •  " + PcBindings.BindingText(Act.Interact)
                      + " interact  •  " + PcBindings.BindingText(Act.Potion) + " potion");

            TickAdvice(hero, dt);
            UpdateFinaleNotices(dt);
            // Desktop drains the toast here; compact mode drains it in TickCompactNoticeTimers,
            // and only while it is on screen.
            if (!compact) toastTime = Mathf.Max(0f, toastTime - dt);
            toastBack.gameObject.SetActive(toastTime > 0f && toastText.text.Length > 0);
            // The toast fades over its last .4 seconds.
            toastText.color = V.A(toastText.color, Mathf.Clamp01(toastTime / .4f));

            UpdateComms(dt);

            // Life bars for a named foe and the active boss share the target card.
            var watched = game.TargetFrame();
            targetBar.Refresh(watched, dt, pulse);
            bossBar.gameObject.SetActive(false);   // Moved to the identical bottom target card.
            if (!compact)
            {
                // Desktop notices drop 26 units under a boss frame and 8 under another watched
                // target.
                desktopNoticeDrop022 = watched != null && watched.boss ? 26 : watched != null ? 8 : 0;
                toastBack.rectTransform.anchoredPosition = new Vector2(toastBack.rectTransform.anchoredPosition.x, -144 - desktopNoticeDrop022);
            }

            // Level-up banner. Level-ups are queued; once the bar shows the hero's level, only the
            // newest queued level is announced.
            if (game.mode == GameMode.Play)
            {
                // In compact mode, finale content holds the banner back; desktop always processes
                // it.
                bool bannerShown = !compact || !FinalePresentationActive;
                if (bannerShown)
                {
                    // A newer level replaces a banner that is still showing an older one.
                    if (bannerTime > 0f && lastBannerLevel != experience.level && pendingLevels.Count > 0)
                        bannerTime = 0f;
                    // A new banner starts only when none is running, levels are queued, and the XP
                    // bar has reached the hero's level.
                    if (bannerTime <= 0f && pendingLevels.Count > 0 && experience.level == hero.level)
                    {
                        // Announce only the new endpoint and discard replaced intermediates.
                        int shown = pendingLevels.Dequeue();
                        while (pendingLevels.Count > 0) shown = pendingLevels.Dequeue();
                        // Compact banners last 2.5 seconds, desktop ones 3.
                        bannerLength = compact ? 2.5f : 3f;
                        bannerTime = bannerLength;
                        LayoutLevelBanner(hero, shown);
                    }
                    // Desktop drains the banner here; compact mode drains it in
                    // TickCompactNoticeTimers.
                    if (!compact) bannerTime = Mathf.Max(0f, bannerTime - dt);
                }
            }
            // Visible only while its timer runs in Play.
            bannerBack.gameObject.SetActive(bannerTime > 0f && game.mode == GameMode.Play);
            // Keep the level-up banner set clear of the main objective card.
            bannerBack.rectTransform.anchoredPosition = new Vector2(0, -196);
            // The banner fades over its last .6 seconds; the position reset above gives
            // LayoutDesktopBanner3633 the same starting point on every refresh.
            bannerGroup.alpha = Mathf.Min(1f, bannerTime / .6f);

            // Streak announcement fades out with its timer.
            if (streakTitle != null)
            {
                if (!compact) streakTime = Mathf.Max(0f, streakTime - dt);
                float a = Mathf.Clamp01(streakTime / .6f);
                streakTitle.color = V.A(streakTitle.color, a);
                streakLine.color = V.A(streakLine.color, a);
                // A small punch on appear, then it eases back.
                streakTitle.rectTransform.localScale = Vector3.one * (1f + Mathf.Clamp01((streakTime - 2.75f) / .25f) * .35f);
            }

            // The surge meter shows for a run whose boss is not yet defeated.
            var run = game.deadnet;
            surgeBar.gameObject.SetActive(run != null && !run.bossDefeated);
            if (run != null && !run.bossDefeated)
            {
                // Inside the core the meter shows full in the crisis color; otherwise it is surge
                // over 100, and a full meter flickers.
                float meter = run.inCore ? 1f : Mathf.Clamp01(run.surge / 100f);
                // The time strip is the remaining seconds over 900, clamped; under 60 seconds it
                // turns red and pulses.
                float time = Mathf.Clamp01(run.remaining / 900f);
                bool crisis = run.inCore;
                surgeFill.anchorMax = new Vector2(meter, 1f);
                surgeFill.GetComponent<Image>().color = crisis
                    ? V.A(V.Hex("d4434b", 1f), 0.85f)
                    : (meter >= 1f ? V.A(V.Hex("c9b6ff", 1f), 0.75f + Mathf.Sin(Time.unscaledTime * 10f) * .25f) : V.Hex("8f6bff", 1f));
                bool pressure = run.remaining <= 60f;
                surgeTime.anchorMax = new Vector2(time, 1f);
                surgeTimeImage.color = V.A(pressure ? V.Hex("ff5a4e", 1f) : V.Hex("ffd27a", 1f), pressure ? (0.6f + Mathf.Sin(Time.unscaledTime * 8f) * .2f) : .55f);
                surgeEdge.anchorMin = surgeEdge.anchorMax = new Vector2(time, .5f);
                surgeEdge.anchoredPosition = new Vector2(-1, 0);
                // Reads, for example, KILL METER 45% for a surge of 45.
                surgeLabel.text = crisis ? "GUARDIAN / BOSS" : "KILL METER " + Mathf.FloorToInt(meter * 100f) + "%";
                surgeClock.text = Game.FormatClock(run.remaining);
                surgeClock.color = pressure ? V.Hex("ff7a6e", 1f) : UI.Gold;
            }

            // The objective card names the focused requirement and the distance to it.
            objectiveTitle.text = MapData.RequirementName019(game.FocusRequirement019) + " / " + game.ObjectiveTitle();
            // The title color tells a required focus from an optional one.
            objectiveTitle.color = game.FocusRequirement019 == MapData.Requirement.Required
                ? MapData.ObjectiveStyle.color : MapData.OptionalStyle019.color;
            objectiveText.text = Controls.PromptText(game.objective);
            // Distance is world units divided by 48, rounded to whole metres.
            float meters = Vector2.Distance(hero.Position, game.ObjectivePosition()) / 48f;
            objectiveDistance.text = Mathf.RoundToInt(meters) + " m  /  " + game.ProgressText();

            // Show exactly what the hovered button does right above it.
            UpdateTooltip(hero);
            minimap.Refresh();
            // Compact layout runs after all content is set, then charges the compact timers for
            // whatever it placed.
            if (compact) { LayoutCompactInfo(hero, watched, experience); TickCompactNoticeTimers(dt); }
            else
            {
                LayoutDesktopReadability3040();
                LayoutDesktopHubInfo();
                // The kill meter hangs just below the objective card.
                surgeBar.anchoredPosition = new Vector2(
                    ObjectivePanel.anchoredPosition.x,
                    ObjectivePanel.anchoredPosition.y - ObjectivePanel.sizeDelta.y
                        - 6f / Mathf.Max(.01f, ownerCanvas.scaleFactor));
                // Order matters: the toast is placed against the comms card, and the banner
                // against the toast.
                LayoutDesktopComms(); LayoutDesktopToast3162(); LayoutDesktopBanner3633();
                // Desktop visibility flags come from timers and mode rather than from placement.
                finaleCommsVisible = commsTime > 0f;
                finaleNoticeVisible = game.mode == GameMode.Play && finaleNoticeTime > 0f;
                finaleWarningVisible = game.mode == GameMode.Play && finaleWarningTime > 0f;
                finaleNoticeBack.gameObject.SetActive(finaleNoticeVisible);
                finaleWarningBack.gameObject.SetActive(finaleWarningVisible);
                if (finaleNoticeVisible)
                {
                    // The finale notice uses the toast's spot with the same drop; the warning goes
                    // 60 units below it.
                    UI.Place(finaleNoticeBack.rectTransform, new Vector2(.5f, 1f), new Vector2(0, -144 - desktopNoticeDrop022), new Vector2(760f, 54f));
                    UI.Fill(finaleNoticeLabel.rectTransform, 6f);
                }
                if (finaleWarningVisible)
                {
                    UI.Place(finaleWarningBack.rectTransform, new Vector2(.5f, 1f), new Vector2(0, -204 - desktopNoticeDrop022), new Vector2(760f, 54f));
                    UI.Fill(finaleWarningLabel.rectTransform, 6f);
                }
            }
        }

        // The left-to-right slot order comes from SkillTree, so pad and keyboard layouts stay in step.
        void RefreshSkillPositions(SkillTree tree)
        {
            // Without a skill tree, the slots keep their last positions.
            if (tree == null) return;
            // Pad positions apply when a physical pad is in use or the bot displays the pad
            // layout.
            bool pad = Controls.UsingPhysicalPad
                || (Controls.Bot != null && Controls.Bot.displayPad);
            // Columns are 58 units apart, starting at -203.
            for (int i = 0; i < slotRects.Length; i++)
                slotRects[i].anchoredPosition = new Vector2(
                    -203 + tree.HudPosition(KeyActs[i], pad) * 58f, 12f);
            coreRect.anchoredPosition = new Vector2(
                -203 + tree.HudPosition(Act.Core, pad) * 58f, 12f);
        }

        // Equipped branches and the selected Core form can change without a hero event, so the
        // icons are rebuilt whenever that combination changes.
        void RefreshBuildIcons(Hero hero)
        {
            // The branch icon index is 6 plus branch times 7 plus row: branch 1, row 2 gives 15.
            const int XA = 6;
            var tree = hero.tree;
            string key = hero.kind + hero.CoreSelected;
            for (int i = 0; i < 5; i++) key += "," + (tree != null ? tree.EquippedBranch(i) : -1);
            // Sprites change only when the key changes; colors and labels below update on every
            // call.
            if (key != iconKey)
            {
                iconKey = key;
                icons[0].sprite = Art.Ability(hero.kind, 0);
                for (int i = 1; i < 6; i++)
                {
                    // Slot i - 1 maps to a tree row; without a branch or row, the base ability
                    // icon i is used.
                    int slot = i - 1, row = SkillTree.RowForSlot(slot);
                    int branch = tree != null ? tree.EquippedBranch(slot) : -1;
                    icons[i].sprite = branch >= 0 && row >= 0
                        ? Art.Ability(hero.kind, XA + branch * 7 + row)
                        : Art.Ability(hero.kind, i);
                }
                coreIcon.sprite = Art.CoreIcon(hero.kind, hero.CoreSelected);
            }
            bool unlocked = hero.CoreUnlocked;
            var core = hero.CoreConfigured(hero.CoreSelected);
            bool starved = hero.resource < core.cost;
            coreIcon.color = !unlocked ? new Color(.3f, .3f, .3f)
                : (starved ? new Color(.5f, .5f, .9f) : Color.white);
            coreFrame.color = hero.WhirlwindChanneling ? V.Lighten(hero.stats.accent, 0.25f)
                : unlocked && !starved ? Color.white
                : new Color(.6f, .55f, .5f);
            // Lock label priority matches the compact card: SPIN, unlock level, HOLD, then blank.
            coreLock.text = hero.WhirlwindChanneling ? "SPIN"
                : !unlocked ? "LV " + SkillTree.SustainedLevels[0]
                : core.channel ? "HOLD"
                : "";
            // The skills button shows unspent points in brackets and turns light gold while any
            // remain.
            int spendable = tree != null ? tree.Points() : 0;
            skillsLabel.text = "Skills  " + ButtonGlyph009.Display(Controls.Label(Act.SkillTree))
                + (spendable > 0 ? "  (" + spendable + ")" : "");
            skillsLabel.color = spendable > 0 ? new Color(1f, 0.86f, 0.55f) : ButtonGlyph009.KeyInk;
        }

        /// <summary>
        /// Resource fill color per hero kind; unknown kinds use orange.
        /// </summary>
        static Color ResourceColor(string kind)
        {
            switch (kind)
            {
                case "angela": return new Color(.55f, .32f, 1f);
                case "lyra": return new Color(.25f, .78f, 1f);
                case "paladin": return new Color(1f, .74f, .3f);
                case "codebreaker": return new Color(.35f, .95f, .5f);
                default: return new Color(1f, .5f, .12f);
            }
        }

        // One line about the hero's class mechanic, above the skill strip.
        static string StatusLine(Hero hero)
        {
            // One mechanic line per hero kind, switching on timed states; unknown kinds use the
            // default line.
            switch (hero.kind)
            {
                case "angela":
                    return "SPELLWEAVE  " + hero.momentum + " / 4   •   next fourth spell +25%";
                case "lyra":
                    if (hero.InMech)
                        return "MECH ONLINE  " + Mathf.CeilToInt(hero.mechTime) + "s   •   R: Overdrive Barrage";
                    return hero.wardTime > 0f
                        ? "DEFENSE FIELD  " + Mathf.CeilToInt(hero.wardTime) + "s   •   35% less damage"
                        : "BATTERY   •   bolts and drone hits recharge";
                case "paladin":
                    if (hero.InProtocol)
                        return "DARIUS PROTOCOL  " + Mathf.CeilToInt(hero.protocolTime) + "s   •   R: Judgment";
                    return hero.wardTime > 0f
                        ? "PROTECTIVE FIELD  " + Mathf.CeilToInt(hero.wardTime) + "s   •   40% less damage"
                        : "CONVICTION   •   hammer hits and blocks restore it";
                case "codebreaker":
                    if (hero.Guarding) return "BACKDOOR GUARD   •   take a frontal hit to counter";
                    return "SYNC   •   " + hero.CbCombo + " HIT COMBO   •   PARRY TO COUNTER";
                default:
                    return "HUNTER'S OPENING   •   3 arrows mark, a skill cashes in";
            }
        }

        /// <summary>
        /// Primary attack name for the tooltip; unknown kinds use the default name.
        /// </summary>
        static string PrimaryName(string kind)
        {
            switch (kind)
            {
                case "angela": return "Arcane Bolt";
                case "lyra": return "Plasma Bolt";
                case "paladin": return "Hammer Strike";
                case "codebreaker": return "Baton Combo";
                default: return "Fire Arrow";
            }
        }

        // The glint sits on the liquid surface and spans the orb's chord at that height.
        static void PlaceSurface(Image surface, float fill)
        {
            // The liquid spans 114 units, starting 5 units above the orb's bottom.
            float inner = 114f;
            surface.rectTransform.anchoredPosition = new Vector2(0f, 5f + inner * fill);
            // Chord of a circle at the fill height: at .5 it is 114 units, and at .1 it is 2 ×
            // sqrt(.25 - .16) × 114, about 68. The glint takes 95% of it.
            float chord = 2f * Mathf.Sqrt(Mathf.Max(0f, .25f - (fill - .5f) * (fill - .5f))) * inner;
            surface.rectTransform.sizeDelta = new Vector2(chord * .95f, 10f);
            // Hidden below 2% and above 98% fill.
            surface.enabled = fill > .02f && fill < .98f;
        }

        /// <summary>
        /// Advances the comms card. It hides the card when compact or finale rules require it and
        /// counts down the current line. It starts the next line from the finale queue first and
        /// the ordinary queue second, and fades the card over its last .4 seconds.
        /// </summary>
        void UpdateComms(float dt)
        {
            bool finale = FinaleCommsActive;
            // Compact mode hides ordinary comms during finale content, toasts, banners and combat;
            // finale lines hide only for the disconnect toast. Any finale line hides outside Play.
            if ((compact && FinalePresentationActive && !finale)
                || (finale && game.mode != GameMode.Play)
                || (compact && (finale ? controllerDisconnectToast && toastTime > 0f
                    : toastTime > 0f || bannerTime > 0f || CompactCombatActive())))
            {
                comms.gameObject.SetActive(false);
                return;
            }
            if (game.mode != GameMode.Play)
            {
                comms.gameObject.SetActive(false);
                return;
            }
            // Compact mode drains only a finale line that the rail placed; ordinary compact lines
            // are drained in TickCompactNoticeTimers.
            if (!compact || (finaleCommsShowing && finaleCommsVisible)) commsTime -= dt;
            if (commsTime <= 0f) finaleCommsShowing = false;
            // Ordinary lines start only when no finale producer is open, and in compact mode only
            // with no finale content, toast, banner or combat.
            bool ordinary = !finaleProducerOpen && (!compact || (!FinalePresentationActive && toastTime <= 0f
                && bannerTime <= 0f && !CompactCombatActive()));
            if (commsTime <= 0f && (finaleCommsQueue.Count > 0 || (ordinary && commsQueue.Count > 0)))
            {
                // Finale lines always go first.
                finaleCommsShowing = finaleCommsQueue.Count > 0;
                var (who, text, duration) = finaleCommsShowing ? finaleCommsQueue.Dequeue() : commsQueue.Dequeue();
                commsSpeaker.text = Speaker(who);
                commsText.text = text;
                commsPortrait.sprite = SpeakerPortrait(who);
                commsPortrait.enabled = commsPortrait.sprite != null;
                // Without a given duration, a line lasts 2.5 seconds plus .045 per character,
                // clamped to 3.5..8: 40 characters give 4.3, 200 give 8 and 10 give 3.5.
                commsTime = duration > 0f ? duration : Mathf.Clamp(2.5f + text.Length * .045f, 3.5f, 8f);
            }
            comms.gameObject.SetActive(commsTime > 0f);
            if (commsTime > 0f)
            {
                float fade = Mathf.Clamp01(commsTime / .4f);
                comms.GetComponent<Image>().color = new Color(.035f, .04f, .055f, .92f * fade);
                commsText.color = V.A(UI.Paper, .92f * fade);
                commsSpeaker.color = V.A(UI.Paper, fade);
            }
        }

        void UpdateTooltip(Hero hero)
        {
            // Later matches win, so the Core slot, index 6, overrides any skill slot.
            int hover = -1;
            if (!compact && !Controls.UsingPad)
            {
                Vector2 m = Controls.MouseScreen();
                for (int i = 0; i < 6; i++)
                    if (RectTransformUtility.RectangleContainsScreenPoint(slotRects[i], m)) hover = i;
                if (RectTransformUtility.RectangleContainsScreenPoint(coreRect, m)) hover = 6;
            }
            tooltip.gameObject.SetActive(hover >= 0 && game.mode == GameMode.Play);
            if (hover < 0) return;
            if (hover == 6)
            {
                var core = hero.CoreConfigured(hero.CoreSelected);
                tooltipText.text = "<size=20><color=#e0b46b>" + core.name + "</color></size>  <color=#a59c8b>CORE "
                    + hero.tree.CoreRank(hero.CoreSelected) + "/2</color>\n" + hero.CoreDescription(hero.CoreSelected)
                    + "\n<color=#a59c8b>Cost " + Hero.CorePrice(core) + " " + hero.stats.resource.ToLowerInvariant()
                    + Hero.CorePriceUnit(core) + "  /  " + Controls.Label(Act.Core)
                    + (hero.CoreUnlocked ? "" : "\n<color=#c98f6a>Unlocks at level " + SkillTree.SustainedLevels[0] + "</color>")
                    + "</color>";
                tooltip.anchoredPosition = new Vector2(coreRect.anchoredPosition.x, 150f);
                return;
            }
            // Hover 0 gives slot -1, the primary attack.
            int slot = hover - 1;
            int row = SkillTree.RowForSlot(slot);
            int branch = hero.tree != null && slot >= 0 ? hero.tree.EquippedBranch(slot) : -1;
            bool branched = branch >= 0 && row >= 0;
            // Title priority: primary attack name, branch title, ultimate title when the hero kind
            // has one, then the base skill name.
            string title = hover == 0 ? PrimaryName(hero.kind)
                : branched ? hero.tree.Title(branch, row)
                : slot == 4 && HeroUltimate.Names.ContainsKey(hero.kind) ? HeroUltimate.Title(hero)
                : hero.stats.skills[slot];
            // The base text comes from skillCopy by hover index, which includes the primary attack
            // at 0.
            string body = branched ? hero.tree.Description(branch, row) : hero.stats.skillCopy[hover];
            string cost = hover == 0
                ? (hero.kind == "paladin" ? "Free. Hits restore 5 conviction, the third strike 12."
                    : "Free. Restores " + hero.stats.onHit + " " + hero.stats.resource.ToLowerInvariant() + " on hit.")
                : "Cost " + Hero.CoreCostText(hero.CostOf(slot)) + " " + hero.stats.resource.ToLowerInvariant()
                    + "  /  Cooldown " + (hero.stats.cooldowns[slot] * hero.cooldownFactor).ToString("0.#") + "s"
                    + (Hero.SkillUnlocked(hero.level, slot) ? "" : "\n<color=#c98f6a>Unlocks at level " + GameData.SkillLevels[slot] + "</color>");
            tooltipText.text = "<size=20><color=#e0b46b>" + title + "</color></size>\n" + body + "\n<color=#a59c8b>" + cost + "</color>";
            // Placed above the hovered slot: the slot's x, and 218 units scaled by the bar scale
            // plus 6.
            tooltip.anchoredPosition = new Vector2(slotRects[hover].anchoredPosition.x * actionBar.localScale.x,
                218f * actionBar.localScale.y + 6f);
        }
    }
}
