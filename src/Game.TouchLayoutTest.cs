/*
 * Runs an automated touch-layout test as a Unity coroutine. TouchLayoutTests returns an
 * enumerator, and each MoveNext call runs one numbered step, records checks on the Game, and hands
 * a wait back through Current. That wait is a frame delay, a screenshot or a nested check
 * enumerator. For each of two resolutions the steps check HUD geometry, action slots, comms,
 * toasts, boss and normal targets, how queued story time is charged, the level banner and
 * simulated safe insets. Afterwards it runs orientation checks, switches to desktop controls at
 * 2560x1250 and checks that the desktop HUD comes back, then logs the result and quits with an
 * exit code.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace SeltaVik {
	public partial class Game : MonoBehaviour {
		/// <summary>
		/// Returns the enumerator at step 0 with fay bound to this Game; no test code runs until
		/// MoveNext is first called.
		/// </summary>
		IEnumerator TouchLayoutTests() {
			return new oz(0) {
				fay = this
			};
		}

		private sealed partial class oz : IEnumerator<object>, IEnumerator, IDisposable {
			/// <summary>
			/// Step number that MoveNext switches on. Each step sets it to -1 before working, so
			/// any value without a case ends the enumeration.
			/// </summary>
			private int faw;
			/// <summary>
			/// Whatever the last step yielded, returned by both Current getters for the caller to
			/// wait on.
			/// </summary>
			private object fax;
			public Game fay;
			private da faz;
			private TouchHud fba;
			/// <summary>
			/// Resolutions to test in order, indexed by fbc; NextResolution sets it to null once
			/// every entry is done.
			/// </summary>
			private Vector2Int[] fbb;
			private int fbc;
			/// <summary>
			/// Resolution currently applied; its text forms the context label, and AwaitLevelBanner
			/// tests its width to decide whether to simulate insets.
			/// </summary>
			private Vector2Int fbd;
			/// <summary>
			/// Boss spawned for the target and potion checks, then killed before the normal-combat
			/// steps.
			/// </summary>
			private Foe fbe;
			/// <summary>
			/// Normal wolf foe used to check that story comms are deferred during local combat.
			/// </summary>
			private Foe fbf;
			/// <summary>
			/// Comms time remaining just before the wolf is revived, compared again in step 23.
			/// </summary>
			private float fbg;
			/// <summary>
			/// Real-time deadline for the level banner wait.
			/// </summary>
			private float fbh;
			/// <summary>
			/// Action-bar slot under test, from 0 to 6.
			/// </summary>
			private int fbi;
			/// <summary>
			/// Simulated safe area for the inset step; default when no override is active.
			/// </summary>
			private Rect fbj;

			[DebuggerHidden]
			public oz(int state) {
				faw = state;
			}

			[DebuggerHidden]
			void IDisposable.Dispose() {
			}

			/// <summary>
			/// Returning true tells the caller to wait on Current and call again; returning false
			/// ends the test.
			/// </summary>
			bool IEnumerator.MoveNext() {
				int num = faw;
				Game game = fay;
				switch (num) {
					default:
						return false;
					case 0:
						faw = -1;
						fax = game.Frames(5);
						faw = 1;
						return true;
					case 1:
						faw = -1;
						// Clears cinematic and story state and forces touch controls before the
						// preview starts, so the checks run on a known profile.
						Prefs.cinematic = false;
						Prefs.pendingStory = "";
						Prefs.touchControls=1;
						game.Check(game.StartEndgamePreview("seltavik"), "Touch layout uses isolated non-spoiler test profile");
						fax = game.Frames(3);
						faw = 2;
						return true;
					case 2: {
						faw = -1;
						game.Check(game.PreviewDeadnet(1), "Touch layout starts actual Deadnet HUD");
						fax = game.Frames(4);
						faw = 3;
						return true;
					}
					case 3: {
						faw = -1;
						// God mode keeps the hero alive during spawned fights. Disabling the Game
						// component stops Unity calling its Update, so only these steps change the
						// HUD.
						game.hero.godMode=true;
						game.enabled = false;
						fba=TouchHud.Instance;
						fbb = new Vector2Int[2]
						{
							new Vector2Int(844, 390),
							new Vector2Int(640, 360)
						};
						fbc = 0;
						return NextResolution(game);
					}
					case 4: {
						// Reached after every resolution switch and 8-frame settle. It clears
						// notices, targets and slot order left from the previous resolution so the
						// default-layout checks start clean.
						faw = -1;
						Prefs.touchControls=1;
						game.hud.ClearComms();
						game.hud.ClearToast();
						game.boss = null;
						game.hoveredFoe = game.lastStruck = null;
						game.hero.tree.ResetHudOrder();
						fba.RefreshLayout();
						game.hud.Refresh();
						fax = game.Frames(2);
						faw = 5;
						return true;
					}
					case 5: {
						faw = -1;
						// Label such as "844x390", added to every check message and screenshot
						// name for this resolution.
						faz.context = fbd.x.ToString() + "x" + fbd.y.ToString();
						game.TouchGeometryChecks(Screen.safeArea, faz.context + " default", true);
						fax = game.Shot("touch_default_" + faz.context, true, false);
						faw = 6;
						return true;
					}
					case 6: {
						faw = -1;
						game.TouchRecordGeometry(faz.context + "/hud", false);
						fax = game.CircularMapInputChecks(faz.context);
						faw = 7;
						return true;
					}
					case 7: {
						faw = -1;
						fax = game.MobileMenuReadabilityChecks(faz.context);
						faw = 8;
						return true;
					}
					case 8: {
						faw = -1;
						// Cases 9 and NextSlot alternate: NextSlot places Attack in slot fbi, and
						// case 9 checks geometry, then increments fbi and calls back.
						fbi = 0;
						return NextSlot(game);
					}
					case 9: {
						faw = -1;
						game.TouchGeometryChecks(Screen.safeArea, faz.context + " Basic slot " + fbi, true);
						fbi++;
						return NextSlot(game);
					}
					case 10: {
						faw = -1;
						// The comms line checked here was queued by NextSlot after the last slot.
						game.TouchGeometryChecks(Screen.safeArea, faz.context + " queued comms", false);
						fax = game.Shot("touch_comms_" + faz.context, true, false);
						faw = 11;
						return true;
					}
					case 11: {
						faw = -1;
						game.hud.Toast("Equipment upgrade found. Open your backpack to compare its stats.");
						game.hud.Refresh();
						fax = game.Frames(2);
						faw = 12;
						return true;
					}
					case 12: {
						faw = -1;
						game.TouchGeometryChecks(Screen.safeArea, faz.context + " toast priority", false);
						// A toast must take priority, so the comms panel has to be hidden while it
						// shows.
						game.Check(!game.hud.CommsPanel.gameObject.activeInHierarchy, faz.context + " toast and comms do not overlap");
						fax = game.Shot("touch_toast_" + faz.context, true, false);
						faw = 13;
						return true;
					}
					case 13: {
						faw = -1;
						// While paused, the disconnect toast must survive a refresh and be cleared
						// on resume. When an ordinary toast replaces it before resuming, the
						// ordinary toast must stay up.
						game.mode=GameMode.Pause;
						game.hud.Toast("Controller disconnected • reconnect or use keyboard / touch");
						game.hud.Refresh();
						game.Check(game.hud.ToastPanel.gameObject.activeInHierarchy && game.hud.GuideBlocked, faz.context + " controller disconnect warning remains while paused");
						game.mode=GameMode.Play;
						game.hud.Refresh();
						game.Check(!game.hud.ToastPanel.gameObject.activeInHierarchy && !game.hud.GuideBlocked, faz.context + " resuming play clears only the disconnect warning");
						game.mode=GameMode.Pause;
						game.hud.Toast("Controller disconnected • reconnect or use keyboard / touch");
						game.hud.Toast("Equipment upgrade found. Open your backpack to compare its stats.");
						game.hud.Refresh();
						game.mode=GameMode.Play;
						game.hud.Refresh();
						game.Check(game.hud.ToastPanel.gameObject.activeInHierarchy && game.hud.GuideBlocked && game.hud.ToastPanel.GetComponentInChildren<Text>().text == "Equipment upgrade found. Open your backpack to compare its stats.", faz.context + " unrelated feedback replacing a disconnect warning retains its normal display");
						game.hud.ClearToast();
						game.hud.ClearComms();
						// Boss placed 180 units to the right, in phase 2 at 60% health, so a maxHp
						// of 1000 gives 600.
						fbe = game.SpawnEnemy("ranked_tyrant", game.hero.Position + new Vector2(180f, 0f), true);
						fbe.trainingDummy=true;
						game.boss = fbe;
						fbe.phase = 2;
						fbe.hp = fbe.maxHp * 0.6f;
						game.hud.Refresh();
						fax = game.Frames(2);
						faw = 14;
						return true;
					}
					case 14: {
						faw = -1;
						game.TouchGeometryChecks(Screen.safeArea, faz.context + " guardian phase2", false);
						game.Check(game.hud.TargetPanel.gameObject.activeInHierarchy, faz.context + " target health/phase frame visible");
						fax = game.Shot("touch_target_" + faz.context, true, false);
						faw = 15;
						return true;
					}
					case 15: {
						faw = -1;
						fax = game.TouchBossPotionChecks(faz.context, fbe);
						faw = 16;
						return true;
					}
					case 16: {
						faw = -1;
						// Removes the boss and makes a plain rank-0 wolf the last-struck foe.
						// lastStruckTime is set to now so it counts as freshly tracked, and a
						// 20-second story line is queued behind it.
						fbe.dead=true;
						fbe.gameObject.SetActive(value: false);
						game.lastStruck = null;
						game.boss = game.hoveredFoe = null;
						fbf = game.SpawnEnemy("wolf", game.hero.Position + new Vector2(180f, 0f), false);
						fbf.trainingDummy=true;
						fbf.elite=false;
						fbf.rank=0;
						game.lastStruck=fbf;
						game.lastStruckTime = Time.unscaledTime;
						game.hud.Comms("seltavik", "This queued story line waits until local combat is clear.", 20f);
						game.hud.Refresh();
						fax = game.Frames(2);
						faw = 17;
						return true;
					}
					case 17: {
						faw = -1;
						game.hud.Refresh();
						// The queued delay still being exactly 20 shows that no time was spent
						// while the story waited.
						game.Check(Mathf.Approximately(game.QueuedCommsDelay(), 20f), faz.context + " tracked combat preserves the complete queued story request");
						game.Check(game.TargetFrame() == fbf && !game.hud.TargetPanel.gameObject.activeInHierarchy, faz.context + " normal last-struck enemy uses its slim world cue without a duplicate target card");
						game.Check(!game.hud.root.Find("TouchTarget/PotionMark0").gameObject.activeInHierarchy, faz.context + " normal enemy has no boss potion markers");
						game.Check(!game.hud.CommsPanel.gameObject.activeInHierarchy, faz.context + " local normal combat still defers story chatter");
						fax = game.Shot("touch_normal_combat_" + faz.context, true, false);
						faw = 18;
						return true;
					}
					case 18: {
						faw = -1;
						// Dropping every target reference lets tracking lapse while the wolf stays
						// alive and visible, which is the untracked-combat case.
						game.boss = null;
						game.lastStruck = game.hoveredFoe = null;
						game.hud.Refresh();
						fax = game.Frames(3);
						faw = 19;
						return true;
					}
					case 19: {
						faw = -1;
						game.hud.Refresh();
						game.Check(game.TargetFrame() == null && !fbf.dead && !game.hud.CommsPanel.gameObject.activeInHierarchy, faz.context + " untracked visible normal enemy still defers queued story after target tracking expires");
						game.Check(Mathf.Approximately(game.QueuedCommsDelay(), 20f), faz.context + " queued story keeps its complete requested duration during untracked combat");
						fax = game.Shot("touch_untracked_combat_" + faz.context, true, false);
						faw = 20;
						return true;
					}
					case 20: {
						faw = -1;
						fbf.dead=true;
						fbf.gameObject.SetActive(value: false);
						game.lastStruck=null;
						fax = game.Frames(2);
						faw = 21;
						return true;
					}
					case 21: {
						faw = -1;
						// Frame number and delta are captured before the refresh so the expected
						// charge refers to the same frame. For example, with a delta of 0.016 on
						// an unclaimed frame, 19.984 should remain.
						int frameCount = Time.frameCount;
						float unscaledDeltaTime = Time.unscaledDeltaTime;
						// If ReadCommsChargeFrame reports the current frame, this frame's delta counts as already
						// spent and no charge is expected. Otherwise one unscaled delta should
						// come off the full 20 s duration.
						float num2 = ((game.ReadCommsChargeFrame(ref faz) != frameCount) ? unscaledDeltaTime : 0f);
						game.hud.Refresh();
						game.Check(game.hud.CommsPanel.gameObject.activeInHierarchy, faz.context + " queued story returns after the normal enemy is gone");
						game.Check(unscaledDeltaTime >= 0f && unscaledDeltaTime < 20f && Mathf.Approximately(game.hud.CommsRemaining, 20f - num2), faz.context + " first visible story refresh charges only its unclaimed frame delta");
						float commsRemaining = game.hud.CommsRemaining;
						// A second refresh in the same frame must leave the remaining time
						// unchanged.
						game.hud.Refresh();
						game.Check(Time.frameCount == frameCount && Mathf.Approximately(game.hud.CommsRemaining, commsRemaining), faz.context + " repeated same-frame story refresh cannot spend duration twice");
						fax = game.Frames(1);
						faw = 22;
						return true;
					}
					case 22: {
						faw = -1;
						float commsRemaining2 = game.hud.CommsRemaining;
						// The same rule one frame later: the charge is this frame's delta, or zero
						// if ReadCommsChargeFrame already claimed the frame.
						float num3 = ((game.ReadCommsChargeFrame(ref faz) != Time.frameCount) ? Time.unscaledDeltaTime : 0f);
						game.hud.Refresh();
						game.Check(Mathf.Approximately(game.hud.CommsRemaining, commsRemaining2 - num3), faz.context + " next story frame charges exactly its unclaimed visible delta");
						// Stored before reviving the wolf; while the foe is alive, step 23 expects
						// this value to be kept exactly.
						fbg = game.hud.CommsRemaining;
						fbf.dead=false;
						fbf.gameObject.SetActive(value: true);
						game.hud.Refresh();
						fax = game.Frames(3);
						faw = 23;
						return true;
					}
					case 23: {
						faw = -1;
						game.hud.Refresh();
						game.Check(!game.hud.CommsPanel.gameObject.activeInHierarchy && Mathf.Approximately(game.hud.CommsRemaining, fbg), faz.context + " an already displayed story preserves its remaining time while an untracked foe is alive");
						fbf.dead=true;
						fbf.gameObject.SetActive(value: false);
						game.hud.Refresh();
						game.Check(game.hud.CommsPanel.gameObject.activeInHierarchy, faz.context + " preserved story returns when the untracked foe is gone");
						game.hud.ClearComms();
						// Shows the level 30 banner that step 24 checks for placement and
						// silhouette.
						game.hud.AnnounceLevel(30);
						game.hud.Refresh();
						fax = game.Frames(2);
						faw = 24;
						return true;
					}
					case 24: {
						faw = -1;
						RectTransform panel = game.hud.root.Find("LevelBanner") as RectTransform;
						game.TouchPanelChecks(panel, Screen.safeArea, faz.context + " level banner", true);
						game.TouchPortraitSilhouetteCheck(panel, faz.context + " level banner");
						fax = game.Shot("touch_level_notice_" + faz.context, true, false);
						faw = 25;
						return true;
					}
					case 25: {
						faw = -1;
						// Gives the banner three seconds of real time; AwaitLevelBanner polls once
						// per frame until then.
						fbh = Time.realtimeSinceStartup + 3f;
						return AwaitLevelBanner(game);
					}
					case 26: {
						faw = -1;
						return AwaitLevelBanner(game);
					}
					case 27: {
						faw = -1;
						// fbj was set by AwaitLevelBanner only for the 844-wide resolution.
						game.TouchGeometryChecks(fbj, faz.context + " simulated notch/home insets", true);
						fax = game.Shot("touch_safe_insets_" + faz.context, true, false);
						faw = 28;
						return true;
					}
					case 28: {
						faw = -1;
						// Removes both overrides so the next resolution is laid out against the
						// real safe area.
						fba.SafeAreaOverride = null;
						game.hud.CompactSafeAreaOverride = null;
						fbj = default(Rect);
						return ClearNotices(game);
					}
					case 29: {
						faw = -1;
						fax = game.MobileWorldLabelChecks(faz.context, false);
						faw = 30;
						return true;
					}
					case 30: {
						faw = -1;
						fax = game.MobileControllerLayoutChecks(faz.context);
						faw = 31;
						return true;
					}
					case 31:
						faw = -1;
						// Resets the per-resolution state and advances to the next entry in fbb.
						faz = default(da);
						fbe = null;
						fbf = null;
						fbd = default(Vector2Int);
						fbc++;
						return NextResolution(game);
					case 32: {
						faw = -1;
						// Value 2 switches away from touch controls for the desktop round trip at
						// a windowed 2560x1250.
						Prefs.touchControls=2;
						Screen.SetResolution(2560, 1250, fullscreen: false);
						fax = game.Frames(8);
						faw = 33;
						return true;
					}
					case 33: {
						faw = -1;
						fba.Poll();
						game.hud.ClearToast();
						game.hud.ClearComms();
						game.hud.SetCompact(false);
						game.hud.Refresh();
						fax = game.Frames(2);
						faw = 34;
						return true;
					}
					case 34: {
						faw = -1;
						// After the round trip the touch vitals must be gone and the desktop
						// panels and full-scale minimap back.
						game.Check(!game.hud.root.Find("TouchVitals").gameObject.activeInHierarchy, "Desktop restores original ornate dock");
						game.Check(game.hud.VitalsPanel.gameObject.activeInHierarchy, "Desktop action bar active after touch roundtrip");
						game.Check(game.hud.minimap.gameObject.activeInHierarchy && game.hud.minimap.transform.localScale == Vector3.one, "Desktop minimap restores original scale");
						fax = game.Shot("touch_roundtrip_desktop_2560x1250", true, false);
						faw = 35;
						return true;
					}
					case 35: {
						faw = -1;
						fax = game.MobileWorldLabelChecks("desktop_2560x1250", true);
						faw = 36;
						return true;
					}
					case 36: {
						faw = -1;
						game.enabled = true;
						game.ExitEndgamePreview();
						// Logs a pass marker, or the failure count, for whatever runs the build to
						// read.
						game.Log((game.failures == 0) ? "TOUCH_LAYOUT_TEST_PASS" : ("TOUCH_LAYOUT_TEST_FAIL failures=" + game.failures));
						game.log?.Close();
						// Exit code 0 when no check failed and 1 otherwise.
						Application.Quit((game.failures != 0) ? 1 : 0);
						return false;
					}
				}
			}

			/// <summary>
			/// With two entries, fbc 0 applies 844x390, fbc 1 applies 640x360, and each waits 8
			/// frames before step 4. When fbc reaches 2, the list is dropped and orientation checks
			/// run before step 32.
			/// </summary>
			private bool NextResolution(Game game) {
				if (fbc < fbb.Length) {
					fbd = fbb[fbc];
					Screen.SetResolution(fbd.x, fbd.y, fullscreen: false);
					fax = game.Frames(8);
					faw = 4;
					return true;
				}
				fbb = null;
				fax = game.MobileOrientationChecks();
				faw = 32;
				return true;
			}

			/// <summary>
			/// Starting from the reset order, moves Attack one position at a time until HudPosition
			/// equals fbi. For example, if Attack starts at 3 and fbi is 1, it moves -1 twice.
			/// After slot 6 it restores the order and queues a 20-second comms line for step 10.
			/// </summary>
			private bool NextSlot(Game game) {
				if (fbi < 7) {
					game.hero.tree.ResetHudOrder();
					while (game.hero.tree.HudPosition(Act.Attack, false) > fbi) {
						game.hero.tree.MoveHudAction(Act.Attack, -1);
					}
					while (game.hero.tree.HudPosition(Act.Attack, false) < fbi) {
						game.hero.tree.MoveHudAction(Act.Attack, 1);
					}
					fba.RefreshLayout();
					game.hud.Refresh();
					fax = game.Frames(2);
					faw = 9;
					return true;
				}
				game.hero.tree.ResetHudOrder();
				fba.RefreshLayout();
				game.hud.Comms("seltavik", "Keep moving forward. Fill the kill meter, then enter the Core and defeat its guardian before the clock expires.", 20f);
				game.hud.Refresh();
				fax = game.Frames(2);
				faw = 10;
				return true;
			}

			/// <summary>
			/// Until the deadline it refreshes and yields null, which waits one frame, then returns
			/// through step 26. After the deadline, only the 844-wide resolution gets simulated
			/// insets; other resolutions go straight to ClearNotices.
			/// </summary>
			private bool AwaitLevelBanner(Game game) {
				if (Time.realtimeSinceStartup < fbh) {
					game.hud.Refresh();
					fax = null;
					faw = 26;
					return true;
				}
				if (fbd.x != 844) {
					return ClearNotices(game);
				}
				// Insets 24 on the left and right, 18 at the bottom and 16 at the top, in screen
				// coordinates with y measured from the bottom. At 844x390 this gives Rect(24, 18,
				// 796, 356).
				fbj = new Rect(24f, 18f, Screen.width - 48, Screen.height - 34);
				fba.SafeAreaOverride = fbj;
				game.hud.CompactSafeAreaOverride = fbj;
				fba.RefreshLayout();
				game.hud.Refresh();
				fax = game.Frames(2);
				faw = 27;
				return true;
			}

			/// <summary>
			/// Shared tail for both the inset and no-inset paths: clears notices and moves on to
			/// the world-label checks in step 29.
			/// </summary>
			private bool ClearNotices(Game game) {
				game.hud.ClearToast();
				game.hud.ClearComms();
				game.hud.Refresh();
				fax = game.Frames(2);
				faw = 29;
				return true;
			}

			object IEnumerator<object>.Current {
				[DebuggerHidden]
				get {
					return fax;
				}
			}

			[DebuggerHidden]
			void IEnumerator.Reset() {
				// The run cannot be restarted in place; calling TouchLayoutTests gives a fresh
				// enumerator.
				throw new NotSupportedException();
			}

			object IEnumerator.Current {
				[DebuggerHidden]
				get {
					return fax;
				}
			}
		}
	}
}
