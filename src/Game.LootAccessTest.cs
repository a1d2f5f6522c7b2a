/*
 * Runs a coroutine self-test that replaces the live world with a loot fixture grid and adds
 * throwaway keyboard, mouse and gamepad devices. It checks that pickups land on reachable floor
 * and cannot be attracted, selected or collected across walls. It also checks that keyboard,
 * touch, pad and point-and-click input collect them through the hero's own tick. Input settings,
 * devices and the original world are captured before the try block and restored in finally. The
 * run then logs a pass or fail tag and quits. Two helpers grade ground gear without collecting it
 * and write a minimal endgame record for a character.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;

namespace SeltaVik {
	public partial class Game : MonoBehaviour {
		/// <summary>
		/// Waits a few frames between setup steps so scene objects settle, and ends by calling
		/// Application.Quit, so it must be the last step of a test run.
		/// </summary>
		System.Collections.IEnumerator LootAccessTest() {
			// Build and restore one disposable pad only inside this explicit ground-loot fixture
			// so no later broad controller check can depend on order.
			yield return Frames(5);
			NewGame("seltavik");
			yield return Frames(3);
			menus.PendingContinue();        // open the real HUD through its intrinsic route
			yield return Frames(3);
			// Pausing and removing foes, enemy caches and projectiles before the world swap keeps
			// combat out of the fixture, and keeps the projectile counts sampled in the controller
			// checks stable.
			mode = GameMode.Pause;
			menus.Clear();
			foreach (Foe f in foes) if (f != null) { f.gameObject.SetActive(false); Destroy(f.gameObject); }
			foes.Clear();
			enemyCache.Clear();
			enemyCells.Clear();
			enemyFrame = -1;
			boss = null;
			foreach (Projectile shot in projectiles) shot?.Retire();
			LootClearDrops();
			// The live world is kept here so finally can put it back before the fixture grid is
			// destroyed.
			World lootWorldBefore = world;
			World fixtureWorld = LootGrid();
			world = fixtureWorld;
			// Each device is added only for this test, and finally removes each one that is still
			// added, so later tests see none of them.
			var keyboard = InputSystem.AddDevice<Keyboard>();
			var mouse = InputSystem.AddDevice<Mouse>();
			var pad = InputSystem.AddDevice<Gamepad>();
			// Every global input setting this test overwrites is captured here and restored in
			// finally.
			bool pointPrior = Prefs.clickToMove;
			var pcPrior = Prefs.pcBindings;
			var botPrior = Controls.Bot;
			float touchPrior = Controls.Touch.lastTouch;
			try {
				// An empty binding dictionary replaces any saved bindings and click-to-move starts
				// off; only the point-and-click section turns it on.
				Prefs.pcBindings = new Dictionary<string, object>();
				Prefs.clickToMove = false;
				Controls.Bot = null;
				Controls.Touch.aim = Controls.Touch.move = Vector2.zero;
				// A lastTouch of -10 keeps touch from counting as recent input until the touch
				// section sets it to the current time.
				Controls.Touch.lastTouch = -10f; Controls.Touch.attacking = false; Controls.Touch.pressed.Clear();
				// An empty bag and no queued or pointer intent give each later collection check a
				// known starting count.
				hero.backpack.Clear(); hero.ClearQueue(); hero.ClearPointerIntent(); hero.godMode = true;
				// Both points lie on the same row, 1.56 cells apart (11.22 and 12.78). The checks
				// below require each to fit the hero's body, yet to lie across a closed wall with
				// no route, so to is an isolated pocket.
				Vector2 from = Iso.World(11.22f, 12f), to = Iso.World(12.78f, 12f);
				hero.Position = from;
				Check(world.BodyClear(from, hero.radius) && world.BodyClear(to, hero.radius),
					"Negative fixture has physically open endpoints");
				Check(Vector2.Distance(from, to) < 100f && !world.ClearSight(from, to) && !world.Reachable(from, to),
					"Nearby isolated pocket really lies across a closed wall");
				// Exercise the actual scatter callers over every tested drop family and many angles.
				foreach (string type in new[] { "equipment", "gold", "health", "globe", "chest" }) {
					for (int angle = 0; angle < 12; angle++) {
						// Each origin is 75 units from the pocket in a direction that advances by
						// a fixed step per sample. Drop receives from as its last argument. Five
						// families times 12 angles give the 60 scatters named in the final log.
						Vector2 origin = to + V.FromAngle(angle * 2.39996f) * 75f;
						Pickup dropped = Drop(origin, type, 1, null, from);
						Check(world.BodyClear(dropped.Position, hero.radius),
							type + " scatter leaves enough room to walk onto the drop " + angle);
						Check(world.Reachable(hero.Position, dropped.Position),
							type + " scatter remains in the player component " + angle);
						Check(world.ClearSight(from, dropped.Position),
							type + " drop arc stays on the source side " + angle);
					}
					// Clearing per family means each family's 12 samples start with no earlier
					// drops present.
					LootClearDrops();
				}
				// This chest skips Drop entirely, so the check requires Pickup.Create itself to
				// move a pocket spawn onto floor reachable from from.
				var directChest = Pickup.Create(this, actorsRoot, to, "chest", 0);
				pickups.Add(directChest);
				Check(world.BodyClear(directChest.Position, hero.radius) && world.Reachable(from, directChest.Position),
					"Direct reward chest creation also resolves isolated floor pockets");
				LootClearDrops();
				hero.Position = from;
				// The probe is made at from and then moved into the pocket, so Collect and both
				// nearest-target queries face a pickup across the wall.
				Pickup across = LootProbe(from);
				across.Position = to;
				int beforeAcross = hero.backpack.Count;
				across.Collect();
				Check(!across.opened && hero.backpack.Count == beforeAcross && NearLoot() == null && NearInteractable() == null,
					"Existing loot cannot be collected or selected across a thin wall");
				// Each type is forced into the pocket with the hero at half health. Any gold or
				// health gained, or movement over 0.01 units during 30 ticks of about 1/30 second,
				// fails the check.
				foreach (string trapping in new[] { "gold", "globe" }) {
					Pickup trapped = Drop(from, trapping);
					trapped.Position = to;
					hero.hp = hero.maxHp * 0.5f;
					int beforeGold = hero.gold; float beforeHp = hero.hp;
					for (int attempt = 0; attempt < 30; attempt++) trapped.Tick(0.033333f);
					Check(!trapped.opened && Vector2.Distance(trapped.Position, to) < 0.01f &&
					      hero.gold == beforeGold && hero.hp == beforeHp,
						trapping + " attraction neither crosses the wall nor collects through it");
				}
				LootClearDrops();
				// Attraction and collection are pickup policies: drops beyond their pickup ranges
				// stay idle under the real Tick.
				hero.Position = Iso.World(6f, 10f);
				// Distances of 200 and 220 exceed the 150 and 140 bounds asserted just below. The
				// gear probe sits 240 units away, and all three must stay exactly where they were
				// after 30 ticks.
				Pickup distantGear = Drop(hero.Position + Vector2.right * 200f, "gold");
				Pickup distantReal = Drop(hero.Position - Vector2.right * 220f, "globe");
				Pickup distantGearAware = LootProbe(hero.Position + Vector2.up * 240f);
				Vector2 attractedGear = distantGear.Position, attractedReal = distantReal.Position, attractedOutOfPolicy = distantGearAware.Position;
				hero.hp = hero.maxHp * 0.5f;
				int distantGold = hero.gold; float distantHp = hero.hp;
				Check(Vector2.Distance(hero.Position, attractedGear) >= 150f && Vector2.Distance(hero.Position, attractedReal) >= 140f,
					"Distant attraction fixtures really lie beyond their pickup ranges");
				for (int attempt = 0; attempt < 30; attempt++) {
					distantGear.Tick(1f / 30f); distantReal.Tick(1f / 30f); distantGearAware.Tick(1f / 30f);
				}
				Check(!distantGear.opened && !distantReal.opened && !distantGearAware.opened &&
				      distantGear.Position == attractedGear && distantReal.Position == attractedReal &&
				      distantGearAware.Position == attractedOutOfPolicy,
					"Distant gold, healing globe and non-attracting gear stay on their original floor positions");
				Check(hero.gold == distantGold && hero.hp == distantHp && hero.Source(distantGearAware.item.uid) == "",
					"Skipping unused attraction rays never grants remote gold, health or equipment");
				LootClearDrops();
				// A shutter closing over landed loot relocates it onto nearby accessible floor.
				hero.Position = Iso.World(5f, 8f);
				Pickup repairable = LootProbe(Iso.World(6f, 8f), hero.Position);
				// Ticking half a second first lets the probe land before the cell under it is
				// blocked; one further short tick must move it onto reachable floor.
				repairable.Tick(0.5f);
				world.BlockCell(repairable.Position);
				Check(!world.Walkable(repairable.Position), "Dynamic fixture closes a shutter over landed loot");
				repairable.Tick(0.033333f);
				Check(world.BodyClear(repairable.Position, hero.radius) && world.Reachable(hero.Position, repairable.Position),
					"Closing shutter relocates trapped drop locally onto accessible floor");
				hero.Position = repairable.Position; repairable.Collect();
				Check(repairable.opened && hero.Source(repairable.item.uid) != "", "Repaired drop remains collectable with its original item UID");
				// Reopens cell (6,8), the cell the probe was placed in through Iso.World(6, 8), so
				// the grid is unchanged for later sections.
				world.Unblock(new Vector2Int(6, 8));
				LootClearDrops();

				// Shared prompt priority through the same NearInteractable path.
				// Physical intent changes input binding; the game logic cannot see whether it came from
				// keyboard, touch USE, a gamepad or a mouse click.
				hero.backpack.Clear();
				hero.Position = Iso.World(6f, 10f);
				// A mission pickup sits 20 units left and gear 20 units right. The gear must win
				// the prompt at 20 units but lose it at 65, and lose it again once its arc is
				// reset.
				Pickup service = Pickup.Create(this, actorsRoot, hero.Position + new Vector2(-20f, 0f), "mission");
				pickups.Add(service);
				Pickup gear = LootProbe(hero.Position + new Vector2(20f, 0f));
				Check(NearInteractable() == gear, "Direct-proximity gear wins shared F/USE beside a persistent service");
				gear.Position = hero.Position + new Vector2(65f, 0f);
				Check(NearInteractable() == service, "Farther gear retains required route/service priority");
				gear.Position = hero.Position + new Vector2(20f, 0f);
				// arcTime is private, so it is set through reflection. If that field is renamed,
				// GetField returns null and SetValue throws at runtime.
				typeof(Pickup).GetField("arcTime", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(gear, 0f);
				Check(NearInteractable() == service && NearLoot() == null, "Unlanded gear cannot steal an interaction prompt");
				LootClearDrops();
				LootBlockedObjectiveChecks(keyboard, pad);

				// Real Hero.Tick intent, not a duplicated item-transfer helper. Press keyboard Interact
				// and stream Controls through actual frames; only then restore up.
				Pickup kb = LootProbe(hero.Position + new Vector2(20f, 0f));
				LootKeyboardState(keyboard);                                  // clear prior transition
				LootKeyboardState(keyboard, Key.F);                           // unambiguous F for this fixture
				LootInputStep();
				Check(kb.opened && hero.Source(kb.item.uid) != "", "WASD F input collects reachable gear via Hero.Tick");
				LootKeyboardState(keyboard);                                  // test-owned release; one click, not latched hold
				LootClearDrops();

				// Touch USE is read by the same Controls action layer. Touch.lastTouch is our explicit,
				// restorable input-source lease for this press, not a title override or skip.
				Pickup touch = LootProbe(hero.Position + new Vector2(20f, 0f));
				// lastTouch is set to now before Controls.Tick, and Interact is added to the
				// pressed set after it. Both are undone right after the step, so touch stops
				// counting as recent.
				Controls.Touch.lastTouch = Time.unscaledTime; Controls.Tick(); Controls.Touch.pressed.Add(Act.Interact);
				LootInputStep();
				Controls.Touch.pressed.Clear(); Controls.Touch.lastTouch = -10f;
				Check(touch.opened && hero.Source(touch.item.uid) != "", "Touch USE named input collects via the same Hero.Tick path");
				LootClearDrops();

				// Controller A confirms and bypasses LMB/click interpretation.
				Pickup pc = LootProbe(hero.Position + new Vector2(20f, 0f));
				// A default GamepadState holds no buttons; sending it first gives the A press a
				// fresh up-to-down transition.
				var neutralPad = new GamepadState(); PadState(pad, neutralPad);
				PadState(pad, neutralPad.WithButton(GamepadButton.A));
				// Projectile count and Busy are sampled so the check can prove A opened the gear
				// without starting an attack.
				int shotsBefore = projectiles.Count; hero.ClearQueue();
				LootInputStep();
				Check(pc.opened && hero.Source(pc.item.uid) != "" && !hero.Busy && projectiles.Count == shotsBefore,
					"Controller A collects reachable gear without leaking a basic attack");
				PadState(pad, neutralPad); LootInputStep();               // release before any further checks
				LootClearDrops();

				// Point & Click primary click also reaches targeted equipment through reconcile intent,
				// with no E prompt required.
				Prefs.clickToMove = true; hero.ClearPointerIntent();
				Pickup click = LootProbe(hero.Position + new Vector2(20f, 0f));
				SnapCamera();
				// The click is aimed 25 world units above the pickup and projected after
				// SnapCamera, so the screen point matches the camera used to read the click.
				Vector2 clickPoint = (Vector2)cam.WorldToScreenPoint(click.Position + new Vector2(0f, 25f));
				LootMouseState(mouse, clickPoint, false);                 // establish a fresh LMB transition
				LootMouseState(mouse, clickPoint, true);
				LootInputStep();
				Check(click.opened && hero.Source(click.item.uid) != "", "Point & Click primary input collects visible reachable gear");
				LootMouseState(mouse, clickPoint, false);                 // release for the next test
				hero.ClearPointerIntent();
				LootClearDrops();

				// Being within the requested stop range must not end a route across a solid wall.
				Vector2 iA = Iso.World(12f, 12f), diag = new Vector2(1f, -2f).normalized;
				// Both ends lie 30.5 units from iA along a unit diagonal, 61 units apart and
				// inside the stop distance of 70 passed to Steer. The wall between them still
				// requires a returned velocity with squared length above 0.01.
				Vector2 start = iA - diag * 30.5f, end = iA + diag * 30.5f;
				hero.Position = start;
				Check(world.BodyClear(start, hero.radius) && world.BodyClear(end, hero.radius) &&
				      Vector2.Distance(start, end) < 70f && !world.ClearSight(start, end),
					"Stop-distance fixture has clear bodies less than 70 units apart across a solid wall");
				// Steer is private and is invoked by reflection with the target, a stop distance
				// and a 1/30 step. A rename or signature change breaks this lookup at runtime.
				Vector2 sameRoute = (Vector2)typeof(Hero).GetMethod("Steer", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(hero, new object[] { end, 70f, 1f / 30f });
				Check(sameRoute.sqrMagnitude > .01f,
					"Being within the requested stop range cannot stop a route across a closed wall");
				hero.ClearPointerIntent();

				// A near click across a closed wall keeps its interaction intent without crossing it,
				// then follows the opened doorway.
				hero.Position = from;
				Pickup remote = LootProbe(from);
				remote.Position = to; SnapCamera();
				Vector2 remotePos = (Vector2)cam.WorldToScreenPoint(remote.Position + new Vector2(0f, 25f));
				LootMouseState(mouse, remotePos, false); LootMouseState(mouse, remotePos, true);
				LootInputStep(); LootMouseState(mouse, remotePos, false);
				// click is a private field; its ToString value must read Interact after the
				// blocked click, meaning the hero still holds the interaction intent.
				FieldInfo clickField = typeof(Hero).GetField("click", BindingFlags.Instance | BindingFlags.NonPublic);
				Check(!remote.opened && clickField.GetValue(hero).ToString() == "Interact",
					"Blocked near click keeps its interaction route instead of dropping the intent");
				// For 20 steps with the wall still closed, every step must end with the body clear
				// and be traversable from the previous position.
				for (int safety = 0; safety < 20; safety++) {
					var before = hero.Position; LootInputStep();
					Check(world.BodyClear(hero.Position, hero.radius) && world.CanTraverse(before, hero.Position, hero.radius),
						"Closed-wall click approach remains physically clear " + safety);
				}
				Check(!remote.opened, "A closed wall remains closed to click looting");
				// Unblocking cell (12,7) opens the doorway used by the counterexample checks and
				// the final walk.
				world.Unblock(new Vector2Int(12, 7));
				Check(world.Reachable(hero.Position, remote.Position),
					"The opened doorway supplies a complete navigable route to loot");
				// Reproduce the doorway counterexample: a clear centerline with a blocked body route.
				Vector2 doorCenter = Iso.World(12.55f, 7.1f);
				Check(world.BodyClear(doorCenter, hero.radius) && world.ClearSight(doorCenter, remote.Position) &&
				      !world.CanTraverse(doorCenter, remote.Position, hero.radius),
					"Doorway counterexample has a clear centerline but a blocked body route");
				Vector2 prevOpen = Iso.World(11f, 7f), blocked = Iso.World(12f, 7f);
				Vector2 corner = Iso.World(11.2f, 7.55f);
				Check(world.BodyClear(corner, hero.radius) && Vector2.Distance(corner, prevOpen) < 26f &&
				      world.CanTraverse(corner, prevOpen, hero.radius) && !world.CanTraverse(corner, blocked, hero.radius),
					"L-turn counterexample is within waypoint skip distance but its next body route is blocked");
				FieldInfo pathField = typeof(Hero).GetField("clickPath", BindingFlags.Instance | BindingFlags.NonPublic);
				FieldInfo clockField = typeof(Hero).GetField("clickPathClock", BindingFlags.Instance | BindingFlags.NonPublic);
				FieldInfo goalField = typeof(Hero).GetField("clickPathGoal", BindingFlags.Instance | BindingFlags.NonPublic);
				// The hero's private path, clock and goal are saved before a two-point path from
				// the corner is injected. They are restored right after Steer, so the walk below
				// starts from the hero's own state.
				object oldPath = pathField.GetValue(hero), oldClock = clockField.GetValue(hero), oldGoal = goalField.GetValue(hero);
				Vector2 oldPosition = hero.Position;
				hero.Position = corner;
				pathField.SetValue(hero, new List<Vector2>() { prevOpen, blocked });
				clockField.SetValue(hero, 1f); goalField.SetValue(hero, remote.Position);
				Vector2 v = (Vector2)typeof(Hero).GetMethod("Steer", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(hero, new object[] { remote.Position, 14f, 1f / 30f });
				var historicalPath = (List<Vector2>)pathField.GetValue(hero);
				// The path must still hold both points, and the velocity must point at prevOpen
				// with a dot product above 0.999. So Steer neither dropped the waypoint nor turned
				// toward the blocked one.
				Check(historicalPath.Count == 2 && historicalPath[0] == prevOpen &&
				      Vector2.Dot(v, (prevOpen - hero.Position).normalized) > .999f,
					"Actual Steer retains the safe corner center until the next full-body segment is clear");
				hero.Position = oldPosition; pathField.SetValue(hero, oldPath); clockField.SetValue(hero, oldClock); goalField.SetValue(hero, oldGoal);
				Log("LOOT_CLICK doorway open hero=" + hero.Position + " goal=" + remote.Position + " route=" + world.FindRoute(hero.Position, remote.Position).Count);
				// Walk through the real connection. The maintained body route must not tunnel through
				// the open doorway's jamb, and there are no manual input frames after the click.
				bool pointOnlyCorner = false;
				// Up to 600 steps run with no new input, stopping early once the loot opens.
				// pointOnlyCorner only records, for the log, whether any step had sight of the
				// loot but no body route.
				for (int loops = 0; loops < 600 && !remote.opened; loops++) {
					bool pointSight = world.ClearSight(hero.Position, remote.Position);
					bool bodyRoute = world.CanTraverse(hero.Position, remote.Position, hero.radius);
					pointOnlyCorner |= pointSight && !bodyRoute;
					// Logging every 60th step gives at most 10 progress lines within the 600-step
					// cap.
					if (loops % 60 == 0) Log("LOOT_CLICK tick=" + loops + " hero=" + hero.Position + " cell=" + Iso.Cell(hero.Position) + " pointSight=" + pointSight + " bodyRoute=" + bodyRoute + " intent=" + clickField.GetValue(hero));
					var before = hero.Position; LootInputStep();
					Check(world.BodyClear(hero.Position, hero.radius) && world.CanTraverse(before, hero.Position, hero.radius),
						"Click route through the open doorway has no wall crossing " + loops);
				}
				Log("LOOT_CLICK final hero=" + hero.Position + " opened=" + remote.opened + " pointOnlyCorner=" + pointOnlyCorner + " intent=" + clickField.GetValue(hero));
				Check(remote.opened && hero.Source(remote.item.uid) != "",
					"Point & Click reaches loot around the wall through the actual open doorway");
				LootClearDrops(); hero.ClearPointerIntent();

				// A full backpack remains an honest, non-consuming pickup attempt on the controller,
				// and the same item collects once space is made.
				hero.Position = Iso.World(6f, 10f);
				Pickup full = LootProbe(hero.Position + new Vector2(20f, 0f));
				LootFullBag();
				// The UID and bag count are taken after the bag is filled, so the checks compare
				// against the full state.
				string fullUid = full.item.uid; int count = hero.backpack.Count;
				PadState(pad, neutralPad); PadState(pad, neutralPad.WithButton(GamepadButton.A));
				hero.ClearQueue(); shotsBefore = projectiles.Count; LootInputStep();
				bool badge = false;
				// Searches every HUD Text, inactive ones included, for the full-bag message.
				foreach (Text t in hud.GetComponentsInChildren<Text>(true)) badge |= t.text.Contains("Backpack is full");
				Check(!full.opened && full.item.uid == fullUid && hero.backpack.Count == count && hero.Source(fullUid) == "",
					"A full backpack leaves the original drop and UID on the ground");
				Check(badge && !hero.Busy && projectiles.Count == shotsBefore,
					"Full-bag controller A gives honest feedback without attacking");
				PadState(pad, neutralPad); LootInputStep();
				// The neutral step above releases A, and removing the last bag entry frees space.
				// The next A press is therefore a new transition into a bag with room.
				hero.backpack.RemoveAt(hero.backpack.Count - 1);
				PadState(pad, neutralPad.WithButton(GamepadButton.A));   // fresh press after the release frame
				LootInputStep();
				Check(full.opened && hero.Source(fullUid) != "",
					"The same ground item collects after making actual inventory space");

				Log("LOOT_ACCESS checked 60 real scatters, direct reward chest, isolated pocket, wall attraction/collection, distant idle drops, closing shutter, proximity priority, keyboard/touch/pad/click, routed doorway and full-bag retry");
			} finally {
				// Runs even if a check throws. It restores each captured setting and removes only
				// devices still added. It puts the original world back before the fixture is
				// deactivated and destroyed.
				mode = GameMode.Pause; StopRumble();
				Controls.Bot = botPrior;
				Controls.Touch.aim = Controls.Touch.move = Vector2.zero; Controls.Touch.pressed.Clear();
				Controls.Touch.attacking = false; Controls.Touch.lastTouch = touchPrior;
				Prefs.clickToMove = pointPrior; Prefs.pcBindings = pcPrior;
				if (keyboard.added) InputSystem.RemoveDevice(keyboard);
				if (mouse.added) InputSystem.RemoveDevice(mouse);
				if (pad.added) InputSystem.RemoveDevice(pad);
				LootClearDrops(); world = lootWorldBefore; fixtureWorld.gameObject.SetActive(false); Destroy(fixtureWorld.gameObject);
			}
			// failures counts failed checks; any nonzero count gives the fail tag and exit code 1.
			Log(failures == 0 ? "LOOT_ACCESS_TEST_PASS" : "LOOT_ACCESS_TEST_FAIL failures=" + failures);
			log?.Dispose(); Application.Quit(failures != 0 ? 1 : 0);
		}

		// Ground-gear comparison against equipped items, ring slots, class compatibility,
		// Perfected effects and a full backpack. Returns the uncollected comparison drop.
		Pickup LootComparisonChecks() {
			// Level-30 bow equipped as the baseline for every comparison.
			hero.level = hero.tree.level = 30; hero.backpack.Clear(); hero.equipped.Clear();
			// owned and stronger come from identical Make arguments; scaling power and haste by
			// 1.5 makes stronger better on both stats, which must grade as an upgrade.
			Item owned = ItemCatalog.Make("bow", 2, false, hero.kind, 30, 30);
			Item stronger = ItemCatalog.Make("bow", 2, false, hero.kind, 30, 30);
			stronger.power *= 1.5f; stronger.haste *= 1.5f;
			hero.equipped["weapon"] = owned;
			Check(GearCompare.Evaluate(hero, stronger, "").upgrade,
				"Ground comparison recognizes strictly stronger gear");
			Check(GearCompare.GroundStatus(GearCompare.Evaluate(hero, stronger, "")).Contains("UPGRADE"),
				"Upgrade wording precedes collection");
			// Differs from owned only in its second and fifth arguments, 1 and 1 instead of 2 and
			// 30, and must grade as a downgrade.
			Item weaker = ItemCatalog.Make("bow", 1, false, hero.kind, 1, 30);
			GearCompare.Result down = GearCompare.Evaluate(hero, weaker, "");
			Check(!down.upgrade && down.downgrade, "Weaker gear does not promise an upgrade");
			Item tradeoff = ItemCatalog.Make("bow", 2, false, hero.kind, 30, 30);
			// Doubling power while zeroing haste makes one stat better and one worse, which must
			// be a tradeoff and not an upgrade.
			tradeoff.power *= 2; tradeoff.haste = 0f;
			Check(GearCompare.Evaluate(hero, tradeoff, "").tradeoff && !GearCompare.Evaluate(hero, tradeoff, "").upgrade,
				"More power with lost haste is a build tradeoff");
			// Built for the class name lyra instead of hero.kind, so canEquip must be false and no
			// upgrade reported.
			Item foreign = ItemCatalog.Make("blaster", 4, false, "lyra", 30, 30);
			Check(!GearCompare.Evaluate(hero, foreign, "").canEquip && !GearCompare.Evaluate(hero, foreign, "").upgrade,
				"Incompatible class never marked upgrade");
			Item leftRing = ItemCatalog.Make("ring", 2, false, hero.kind, 30, 30);
			Item rightRing = ItemCatalog.Make("ring", 1, false, hero.kind, 1, 30);
			hero.equipped["ring_left"] = leftRing; hero.equipped["ring_right"] = rightRing;
			// The candidate repeats leftRing's arguments, and rightRing carries the weaker ones,
			// so ring_right is the slot the comparison must choose.
			Check(GearCompare.Evaluate(hero, ItemCatalog.Make("ring", 2, false, hero.kind, 30, 30), "").slot == "ring_right",
				"Ring comparison chooses weaker eligible slot");
			// Fills BackpackCapacityRows rows of 10 columns, each filler with its grid position
			// set. The upgrade grade must stay while pickupFits turns false and the summary says
			// FULL.
			for (int row = 0; row < hero.BackpackCapacityRows; row++)
				for (int col = 0; col < 10; col++) {
					Item filler = ItemCatalog.Make("ring", 1, false, hero.kind, 1, 30);
					filler.at = new Vector2Int(col, row); hero.backpack.Add(filler);
				}
			GearCompare.Result packedUpgrade = GearCompare.Evaluate(hero, stronger, "");
			Check(packedUpgrade.upgrade && !packedUpgrade.pickupFits &&
			      GearCompare.CompactSummary(packedUpgrade).Contains("FULL"),
				"Full backpack retains truthful upgrade assessment and separate capacity notice");
			hero.backpack.Clear();
			// With the perk only on the equipped bow, taking stronger would lose it, so the grade
			// is a tradeoff. Giving the left ring the same perk keeps the effect, and the grade
			// returns to upgrade.
			owned.perfectedPerk = "execution";
			Check(GearCompare.Evaluate(hero, stronger, "").tradeoff,
				"Losing unique Perfected effect is a tradeoff");
			hero.equipped["ring_left"].perfectedPerk = "execution";
			Check(GearCompare.Evaluate(hero, stronger, "").upgrade,
				"Retained duplicate Perfected effect is not falsely lost");
			// Perks are cleared before the drop so later checks see plain items.
			owned.perfectedPerk = ""; hero.equipped["ring_left"].perfectedPerk = "";
			// stronger is dropped 52 units to the right at its own rarity and returned to the
			// caller still on the ground.
			Pickup dropped = Drop(hero.Position + Vector2.right * 52f, "equipment", stronger.rarity, stronger);
			Check(!dropped.opened && hero.Source(stronger.uid) == "",
				"Comparison does not collect or equip loot");
			// Recalculates the hero's equipment after the direct edits to hero.equipped above.
			hero.RecalculateEquipment();
			Log("LOOT comparison, ring slots, class compatibility, build losses and full-bag badges checked");
			return dropped;
		}

		// Forges the smallest own endgame record for the character and selects the given
		// difficulty as its effective one.
		void LootOwnDifficulty029(string kind029, int difficulty029) {
			// With difficulty 3 the record becomes inferno_endgame, normal_difficulty is clamped
			// to 2, both inferno flags are true and a captured context is stored. With 1 it
			// becomes normal_endgame with normal_difficulty 1, both flags false and no inferno
			// entry written.
			Dictionary<string, object> record = CampaignProgression.Record(kind029);
			bool inferno = difficulty029 == 3;
			record["state"] = inferno ? "inferno_endgame" : "normal_endgame";
			record["normal_difficulty"] = Mathf.Clamp(difficulty029, 0, 2);
			record["original_complete"] = true;
			record["inferno_committed"] = inferno;
			record["inferno_complete"] = inferno;
			if (inferno) record["inferno"] = CampaignProgression.CaptureContext();
			Prefs.difficulty = difficulty029;
			// The check also needs Prefs.chosenClass to equal the given kind already; this method
			// does not set it.
			Check(Prefs.chosenClass == kind029 && Difficulty.Current == difficulty029 &&
			      Difficulty.ForHero(kind029) == difficulty029 &&
			      CampaignProgression.CanAccessEndgame(kind029),
				"LOOT029 declared own endgame case selects its actual effective difficulty " + difficulty029);
		}
	}
}
