/*
 * Self-checks for difficulty handling on the game object: loading and migrating a version-2 save
 * fixture, gating and cycling the Inferno mode, per-difficulty damage and boss levels, and helpers
 * that seed, render and inspect the experience meter on the HUD. The checks share the static Prefs
 * state, the hero, the hud, the current mode and stage, and each one changes them and puts only
 * some of them back. The migration check points Prefs at a temporary file and restores the
 * previous path in a finally block. The XP helpers are meant to run in order: XpSeed to set up
 * state, XpRender to lay out the HUD, then XpRenderedCheck to assert what is drawn.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.SceneManagement;

namespace SeltaVik
{
    public partial class Game : MonoBehaviour
    {
        /// <summary>
        /// Runs the same fixture twice: phase 0 leaves the campaign unfinished and expects
        /// difficulty 2 to stay 2, while phase 1 marks it finished and expects it to become 3, with
        /// loadedVersion 3 in both phases.
        /// </summary>
        private void DifficultyMigrationChecks()
        {
            // The current save path is kept so that the finally block can point Prefs back at it;
            // otherwise the fixture file would stay the live save target.
            string original = Prefs.FilePath;
            try
            {
                string path = Path.Combine(OutDir(), "difficulty_v2_fixture.json");
                for (int phase = 0; phase < 2; phase++)
                {
                    bool infernoEarned = phase == 1;
                    // Two legacy records for the same class overlap at depth key "5". The check
                    // below expects a merged result of depth max(9, 7) = 9, time min(50, 60) = 50
                    // for "5", and the lone 70 kept for "7".
                    Dictionary<string, object> legacy = new Dictionary<string, object>
                    {
                        {
                            "lyra:2:solo",
                            new Dictionary<string, object>
                            {
                                { "depth", 9 },
                                {
                                    "times",
                                    new Dictionary<string, object>(StringComparer.Ordinal) { { "5", 50f } }
                                }
                            }
                        },
                        {
                            "lyra:3:solo",
                            new Dictionary<string, object>
                            {
                                { "depth", 7 },
                                {
                                    "times",
                                    new Dictionary<string, object>(StringComparer.Ordinal) { { "5", 60f }, { "7", 70f } }
                                }
                            }
                        }
                    };
                    // inferno_unlocked is false on disk, so any unlock seen after loading can only
                    // come from the two completion flags that follow infernoEarned.
                    Dictionary<string, object> fixture = new Dictionary<string, object>
                    {
                        { "save_version", 2 },
                        { "class", "lyra" },
                        { "difficulty", 2 },
                        { "campaign_completed", infernoEarned },
                        { "full_campaign_completed", infernoEarned },
                        { "inferno_unlocked", false },
                        { "loadout", new Dictionary<string, object>() },
                        {
                            "endgame",
                            new Dictionary<string, object>
                            {
                                { "records", legacy }
                            }
                        },
                        { "gateway", new Dictionary<string, object>() }
                    };
                    // The file is selected before it is written and loaded, so that Load reads
                    // this fixture rather than the previous save.
                    Prefs.UseFile(path);
                    File.WriteAllText(path, Json.Write(fixture));
                    Prefs.Load();
                    Check(Prefs.loadedVersion == 3 && Prefs.difficulty == (infernoEarned ? 3 : 2), "Legacy Nightmare migrates safely according to Inferno unlock " + infernoEarned);
                    Dictionary<string, object> records = J.Obj(Prefs.endgame, "records");
                    Dictionary<string, object> nightmare = J.Obj(records, "lyra:3:solo");
                    Check(
                        !records.ContainsKey("lyra:2:solo")
                        && J.I(nightmare, "depth", 0) == 9
                        && J.F(J.Obj(nightmare, "times"), "5", 0f) == 50f
                        && J.F(J.Obj(nightmare, "times"), "7", 0f) == 70f,
                        "Historical Nightmare records retain highest depth and fastest per-depth times");
                    // Prove idempotency by allowing a newly completed Hard record to coexist.
                    records["lyra:2:solo"] = new Dictionary<string, object> { { "depth", 4 } };
                    // The data is already at version 3 here, so a further Migrate must treat the
                    // freshly added difficulty-2 key as a current record and leave it in place.
                    Prefs.Migrate(false);
                    Check(records.ContainsKey("lyra:2:solo"), "Version-3 Hard records are not remigrated");

                    // Clearing the in-memory flag between Save and Load makes the following check
                    // prove the unlock came back from the file, not from memory left over from the
                    // load.
                    Prefs.Save(false);
                    Prefs.infernoUnlocked = false;
                    Prefs.Load();
                    Check(Prefs.infernoUnlocked == infernoEarned, "Inferno completion unlock survives disk round trip");
                }

                // Campaign replay starts another story reset but retains the earned unlock.
                Prefs.fullCampaignCompleted = Prefs.campaignComplete = false;
                Difficulty.RefreshUnlock();
                Check(Difficulty.InfernoUnlocked, "Previously earned Inferno unlock survives starting another story");

                // With no unlock and no completion, a stored difficulty of 3 must be pulled back
                // to 2 by RefreshUnlock.
                Prefs.infernoUnlocked = false;
                Prefs.difficulty = 3;
                Difficulty.RefreshUnlock();
                Check(Prefs.difficulty == 2, "Unfinished story cannot select locked Inferno");
                // While locked, cycling from 2 wraps straight to 0 (1→2→0), and once unlocked it
                // passes through 3 (2→3→0).
                Check(
                    Difficulty.Cycle(1) == 2
                    && Difficulty.Cycle(2) == 0,
                    "Hard is available before story completion and cycling skips locked Inferno");
                Prefs.infernoUnlocked = true;
                Check(
                    Difficulty.Cycle(2) == 3
                    && Difficulty.Cycle(3) == 0,
                    "Completed-story picker exposes all four modes");
            }
            finally
            {
                // Runs even if a check or file operation throws, so the game never keeps saving
                // into the fixture file.
                Prefs.UseFile(original);
            }
            Log("DIFFICULTY_MIGRATION legacy2 gated conversion / historical records / persistent unlock / idempotency checked");
        }

        /// <summary>
        /// Pins the hero at level 30 on stage 0 and strips armour, invincibility, ward and god
        /// mode, so that a 20-point physical hit loses exactly 20 × DamageMultiplier ×
        /// DamageScale(). The multiplier steps through 0.75, 1, 1.25 and 1.5 across the four modes.
        /// previousHit starts at 0, and each hit must be strictly larger than the one before.
        /// </summary>
        private void DifficultyDamageChecks()
        {
            int originalStage = stage;
            stage = 0;
            hero.level = 30;
            hero.tree.level = 30;
            hero.RecalculateEquipment();
            Prefs.infernoUnlocked = true;
            float previousHit = 0f;
            for (int difficulty = 0; difficulty < 4; difficulty++)
            {
                Prefs.difficulty = difficulty;
                Check(
                    Mathf.Abs(Prefs.DamageMultiplier - new[] { 0.75f, 1f, 1.25f, 1.5f }[difficulty]) < 0.001f,
                    "Four-mode damage multiplier " + difficulty);
                // hp is reset to 1000 before every hit, so 1000 − hp is the damage from this
                // single hit only.
                hero.hp = hero.maxHp = 1000f;
                hero.armor = 0f;
                hero.invincible = 0f;
                hero.godMode = false;
                hero.dead = false;
                hero.wardTime = 0f;
                float expected = 20f * Prefs.DamageMultiplier * DamageScale();
                // Play is set only around the hit and Pause is restored straight after, so the
                // rest of the check runs paused.
                mode = GameMode.Play;
                // The source sits 100 units to the left of the hero.
                hero.TakeDamage(20f, hero.Position + Vector2.left * 100f, false, "physical");
                mode = GameMode.Pause;
                float actual = 1000f - hero.hp;
                Check(Mathf.Abs(actual - expected) < 0.05f && actual > previousHit, "Actual incoming hit lies between adjacent difficulty modes " + difficulty);
                previousHit = actual;
                // Waypoints must show for modes 0 to 2 and hide only for mode 3.
                Check(Difficulty.ShowWaypoints == (difficulty != 3), "Only Inferno removes waypoint help");
            }

            // On stage 5 the boss level must rise by 2 per step: 30 on Normal, 32 on Hard, 34 on
            // Inferno.
            stage = 5;
            Prefs.difficulty = 1;
            int normalBoss = EnemyLevel(true);
            Prefs.difficulty = 2;
            int hardBoss = EnemyLevel(true);
            Prefs.difficulty = 3;
            int infernoBoss = EnemyLevel(true);
            Check(normalBoss == 30 && hardBoss == 32 && infernoBoss == 34, "Final boss level pressure increases Normal → Hard → Inferno");

            // Only the stage, equipment and hp are restored here; the hero level, the difficulty
            // and the unlock keep the values set above.
            stage = originalStage;
            hero.RecalculateEquipment();
            hero.hp = hero.maxHp;
            Log("DIFFICULTY_DAMAGE actual production hits / four damage multipliers / Hard waypoint help / final boss levels checked");
        }

        /// <summary>
        /// A fresh SkillTree replaces the old one so that earlier skill state does not carry over.
        /// Equipment is recalculated before hp is set, so hp fills the newly computed maxHp. The
        /// method leaves the game paused.
        /// </summary>
        private void DifficultyPrepareLevel(int level, int xp)
        {
            hero.level = level;
            hero.xp = xp;
            hero.tree = new SkillTree(hero.kind) { level = level };
            hero.RecalculateEquipment();
            hero.dead = false;
            hero.godMode = false;
            hero.invincible = 0f;
            hero.hp = hero.maxHp;
            mode = GameMode.Pause;
        }
        /// <summary>
        /// Reads Hud's private pendingLevels queue by reflection; the field name must match Hud
        /// exactly, or GetField returns null and the cast line throws.
        /// </summary>
        private int DifficultyPendingLevelNotices()
        {
            FieldInfo field = typeof(Hud).GetField("pendingLevels", BindingFlags.Instance | BindingFlags.NonPublic);
            return ((System.Collections.Generic.Queue<int>)field.GetValue(hud)).Count;
        }
        /// <summary>
        /// Prepares one XP scenario. The level, XP and own-state helpers run first, and gold is set
        /// to a seven-digit value so the caption-width checks see a long gold figure. Completion
        /// flags follow overclock, and endgame is replaced with only rank and xp. Queued level
        /// notices, banner time and toasts are cleared so no earlier level-up leaks in, and the HUD
        /// is refreshed with a zero delta before play resumes.
        /// </summary>
        private void XpSeed(int level, int xp, bool overclock = false, int rank = 1, int accountXp = 0)
        {
            DifficultyPrepareLevel(level, xp);
            DifficultyXpOwnState013(chosen, 1, overclock);
            DifficultyXpResetFraction013();
            hero.gold = 1234567;
            Prefs.fullCampaignCompleted = Prefs.campaignComplete = overclock;
            Prefs.endgame = new Dictionary<string, object> { { "rank", rank }, { "xp", accountXp } };
            Queue<int> queue = (Queue<int>)typeof(Hud).GetField("pendingLevels", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(hud);
            queue.Clear();
            typeof(Hud).GetField("bannerTime", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(hud, 0f);
            hud.ClearToast();
            hud.ExperienceDeltaOverride = 0f;
            hud.Refresh();
            mode = GameMode.Play;
        }
        /// <summary>
        /// ForceUpdateCanvases rebuilds the layout after Refresh, so the rect sizes and
        /// preferredHeight read by XpRenderedCheck reflect this frame.
        /// </summary>
        private void XpRender(float dt)
        {
            hud.ExperienceDeltaOverride = dt;
            hud.Refresh();
            Canvas.ForceUpdateCanvases();
        }
        /// <summary>
        /// fraction and the captions are the expected meter state. A null shownRank expects the
        /// level badge, and a value expects the overclock badge showing that rank. compact switches
        /// between the desktop layout checks and the phone layout checks.
        /// </summary>
        private void XpRenderedCheck(float fraction, string caption, string compactCaption, int shownLevel, int? shownRank, string context, bool compact)
        {
            Image fillImage = hud.root.Find("Bottom/XP/Fill").GetComponent<Image>();
            Text captionText = hud.root.Find("Bottom/XpCaption").GetComponent<Text>();
            int visibleXpTracks = 0;
            // Counts every image whose name contains "xp" in any case and that is active, enabled,
            // not fully transparent and of non-zero size; exactly one such image must exist in
            // either layout.
            foreach (Image candidate in hud.GetComponentsInChildren<Image>(true))
            {
                if (candidate.gameObject.activeInHierarchy && candidate.enabled && candidate.color.a > 0f
                    && candidate.name.IndexOf("xp", StringComparison.OrdinalIgnoreCase) >= 0
                    && candidate.rectTransform.rect.width > 0f && candidate.rectTransform.rect.height > 0f)
                    visibleXpTracks++;
            }
            Check(visibleXpTracks == 1, context + " exactly one visible XP track across desktop and compact layouts: " + visibleXpTracks);
            Check(Mathf.Abs(fillImage.fillAmount - fraction) < 0.001f && captionText.text == caption, context + " rendered desktop XP fill/caption agree: " + fillImage.fillAmount + " / " + captionText.text);
            // The wording must fit its label height, with 1 pixel of tolerance.
            Check(captionText.preferredHeight <= captionText.rectTransform.rect.height + 1, context + " desktop XP wording fits its label");
            if (!compact)
            {
                // The caption's lowest edge must sit at least 1 unit above the highest top edge
                // among the eight skill frames, and the caption must not overlap the meter.
                Rect captionBounds = Hud.RenderedBounds(captionText.rectTransform);
                float skillBottom = 0;
                foreach (string slot in new[] { "Slot0", "Slot1", "Slot2", "Slot3", "Slot4", "Slot5", "Core", "Potion" })
                    skillBottom = Mathf.Max(skillBottom, Hud.RenderedBounds((RectTransform)hud.root.Find("Bottom/" + slot + "/Frame")).yMax);
                Check(captionBounds.yMin >= skillBottom + 1
                    && !captionBounds.Overlaps(Hud.RenderedBounds(fillImage.rectTransform)),
                    context + " desktop XP caption clears framed skills and its meter");
                // The track's top must be no higher than the lowest bottom edge among the skill
                // slots, again with 1 unit of tolerance.
                float visibleSkillTop = float.MaxValue;
                foreach (string slot in new[] { "Slot0", "Slot1", "Slot2", "Slot3", "Slot4", "Slot5", "Core", "Potion" })
                    visibleSkillTop = Mathf.Min(visibleSkillTop, Hud.RenderedBounds((RectTransform)hud.root.Find("Bottom/" + slot)).yMin);
                Rect trackBounds = Hud.RenderedBounds((RectTransform)fillImage.transform.parent);
                Check(
                    fillImage.gameObject.activeInHierarchy
                    && fillImage.color == new Color(0.3f, 0.6f, 1f)
                    && trackBounds.yMax <= visibleSkillTop + 1,
                    context + " sole desktop XP track stays light blue beneath skills, including OC");
                Image upperPlate = hud.root.Find("Bottom/Plate").GetComponent<Image>();
                Outline upperRim = upperPlate.GetComponent<Outline>();
                // Samples the plate texture at x 0 and the top row; texture rows count from the
                // bottom, so height − 1 is the top.
                Color upperPixel = upperPlate.sprite.texture.GetPixel(0, upperPlate.sprite.texture.height - 1);
                Check(
                    hud.root.Find("Bottom/CircuitInlay") == null
                    && hud.root.Find("Bottom/Rivet") == null
                    && upperRim != null && upperRim.effectColor.r < 0.2f && upperRim.effectColor.g < 0.2f
                    && upperPixel.r < 0.2f && upperPixel.g < 0.2f,
                    context + " upper decorative rail no longer resembles another XP meter");
            }
            Transform level = hud.root.Find("Bottom/PortraitFrame/LevelBadge");
            Transform overclock = hud.root.Find("Bottom/PortraitFrame/OverclockBadge");
            Check(level.gameObject.activeSelf == !shownRank.HasValue && overclock.gameObject.activeSelf == shownRank.HasValue, context + " visible badge agrees with XP source");
            if (shownRank.HasValue)
            {
                // The rank is read from the second Text found under the badge in hierarchy order,
                // so the badge's child order matters.
                string rankText = overclock.GetComponentsInChildren<Text>(true)[1].text;
                Check(rankText == shownRank.Value.ToString(), context + " displayed OC rank agrees with its threshold");
            }
            else
            {
                Check(level.GetComponentInChildren<Text>(true).text == shownLevel.ToString(), context + " displayed level agrees with its threshold");
            }
            if (compact)
            {
                Image compactFill = hud.root.Find("TouchVitals/XpBar/Fill").GetComponent<Image>();
                Text compactCaptionText = hud.root.Find("TouchVitals/Progress").GetComponent<Text>();
                Text heroText = hud.root.Find("TouchVitals/Hero").GetComponent<Text>();
                Check(compactFill.gameObject.activeInHierarchy && Mathf.Abs(compactFill.fillAmount - fraction) < 0.001f && compactCaptionText.text.EndsWith(compactCaption, StringComparison.Ordinal), context + " rendered phone XP fill/caption share the same progression");
                // For example, rank 4 expects the hero line to end with "30/OC4", and level 12
                // without a rank expects "LV12".
                string expectedHeroText = shownRank.HasValue ? "30/OC" + shownRank.Value : "LV" + shownLevel;
                Check(heroText.text.EndsWith(expectedHeroText, StringComparison.Ordinal), context + " phone hero line agrees with displayed level/rank");
                Check(compactCaptionText.preferredHeight <= compactCaptionText.rectTransform.rect.height + 1, context + " large-gold/XP phone caption does not wrap over the meter");
                // With a rank, the phone meter must take the overclock badge rim's colour; without
                // one, it must use the same light blue as the desktop meter.
                Color expectedPhoneColor = shownRank.HasValue
                    ? overclock.Find("Rim").GetComponent<Image>().color
                    : new Color(0.3f, 0.6f, 1f);
                Check(
                    !fillImage.gameObject.activeInHierarchy
                    && compactFill.color == expectedPhoneColor,
                    context + " compact mobile XP remains the only visible track and retains its original class OC colour");
                // From here on, the safe-area check targets the phone meter, because the desktop
                // one is hidden in the compact layout.
                fillImage = compactFill;
            }
            Rect renderedBounds = Hud.RenderedBounds(fillImage.rectTransform);
            // The safe area is in screen pixels, and each edge is allowed 1 pixel of slack.
            Rect safe = Screen.safeArea;
            Check(
                fillImage.type == Image.Type.Filled
                && fillImage.fillMethod == Image.FillMethod.Horizontal
                && fillImage.fillOrigin == (int)Image.OriginHorizontal.Left
                && renderedBounds.xMin >= safe.xMin - 1 && renderedBounds.yMin >= safe.yMin - 1
                && renderedBounds.xMax <= safe.xMax + 1 && renderedBounds.yMax <= safe.yMax + 1,
                context + " visible meter fills left to right inside the safe area");
            // The banner is only checked while it is showing; its first Text must contain "LEVEL"
            // followed by the displayed level.
            Transform banner = hud.root.Find("LevelBanner");
            if (banner.gameObject.activeInHierarchy)
                Check(banner.GetComponentsInChildren<Text>()[0].text.Contains("LEVEL " + shownLevel), context + " level banner matches the displayed level");
        }
    }
}
