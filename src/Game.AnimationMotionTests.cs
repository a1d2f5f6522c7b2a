using System;
using System.Reflection;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.UI;
using UnityEngine.SceneManagement;


namespace SeltaVik
{
public partial class Game
{
void MotionPaintedMoving027()
{
SpriteSet s = MotionGet<SpriteSet>(hero, "sprites");
if (!s.PaintedHero027) return;
SpriteRenderer rend = MotionGet<SpriteRenderer>(hero, "body");
bool compositeBank = s.PaintedHero027For("seltavik");
bool traversalBank = s.PaintedHero027For("codebreaker") && s.Has("moving_attack0_S");
if (compositeBank) Check(MotionGet<NightFireGearOwner004>(hero, "gearOwner004") == null, "Nightfire painted bank has no legacy Gear004 owner");
foreach (string key in Dirs.Names)
{
Vector2 aim = V.FromAngle(-Array.IndexOf(Dirs.Names, key) * Mathf.PI / 4f);
foreach (bool reverse in new[] { false, true })
{
hero.attackAnim = 0f;
hero.stagger = 0f;
MotionSet(hero, "poseRecovery", 0f);
hero.facing = aim;
hero.BeginAttack(aim, .40f, .12f, false);
MotionSet(hero, "travelVelocity", aim * (reverse ? -120f : 120f));
string label = hero.kind + " " + key + (reverse ? " backstep" : " forward");
for (int i = 0; i < 8; i++)
{
float phase = (i + .5f) / 8f;
hero.attackAnim = .38f - (i % 4) * .09f;
MotionSet(hero, "stridePhase", phase);
System.Collections.Generic.Dictionary<string, object> before =
MotionGameplaySnapshot();
hero.UpdateAnimation(0f);
Sprite first = rend.sprite;
hero.UpdateAnimation(0f);
Check(rend.sprite == first,
label + " painted moving action is stable under repeated zero-dt sampling " + i);
Check(MotionGet<bool>(hero, "backstep") == reverse,
label + " backstep resolves from travel against aim " + i);
string clipName = MotionGet<string>(hero, "clipName");
Clip action;
Check(s.clips.TryGetValue(clipName, out action) && action.frames.Length > 0,
label + " moving action resolves an exact painted clip " + clipName);
if (action != null && action.frames.Length > 0)
{
int action_index = Mathf.Clamp(MotionGet<int>(hero, "debugFrame"), 0,
action.frames.Length - 1);
Sprite action_sprite = MotionGet<Sprite>(hero, "fullFrame");
Check(action_sprite == action.frames[action_index] &&
MotionGet<Sprite>(hero, "legsSprite") == null,
label + " action slot " + action_index + " stays physical authority with no hip split " + i);
if (compositeBank)
{
float locomotion =
reverse ? 1f - phase : phase;
Clip frozen = s.Get("walk", key);
int indexed = Mathf.Clamp(
Mathf.FloorToInt(locomotion * frozen.frames.Length),
0, frozen.frames.Length - 1);
Clip selected;
Check(s.TryGetExact("moving_attack" + indexed, key, out selected) &&
selected.frames.Length == 5 &&
selected.Contact == 2 &&
action.Contact == 2 &&
rend.sprite ==
selected.frames[Mathf.Clamp(action_index, 0,
selected.frames.Length - 1)] &&
MotionGet<Sprite>(hero, "movingCompositeFrame") == rend.sprite,
label + " Nightfire shows authored moving_attack" + indexed +
" slot " + action_index + " " + i);
}
else if (traversalBank && clipName == "attack_" + key)
{
float locomotion = reverse ? 1f - phase : phase;
Clip frozen = s.Get("walk", key);
int indexed = 2 * Mathf.Clamp(
Mathf.FloorToInt(locomotion * 4f), 0, 3);
Clip selected;
Check(frozen.frames.Length == 8 &&
s.TryGetExact("moving_attack" + indexed, key,
out selected) &&
selected.frames.Length == action.frames.Length &&
rend.sprite ==
selected.frames[action_index] &&
MotionGet<Sprite>(hero,
"movingCompositeFrame") == rend.sprite,
label + " Codebreaker shows authored moving_attack"
+ indexed + " slot " + action_index + " "
+ i);
}
else
{
Check(rend.sprite == action_sprite &&
MotionGet<Sprite>(hero,
"movingCompositeFrame") == null,
label + " painted moving action keeps the entire action frame " + i);
}
MotionGameplayUnchanged(before,
label + " painted moving sampling " + i);
}
}
}
hero.attackAnim = 0f;
MotionSet(hero, "poseRecovery", 0f);
MotionSet(hero, "travelVelocity", Vector2.zero);
hero.UpdateAnimation(0f);
}
}

void MotionPaintedStaff027()
{
SpriteSet lighting = SpriteLibrary.Get("angela");
Check(!hero.CompleteStaff029Visible && !hero.LightstormOwner019Visible,
"Lightstorm painted bank skips legacy Complete029/Owner019");
int frames = 0;
int tips = 0;
foreach (KeyValuePair<string, Clip> clip in lighting.clips)
foreach (Sprite frame in clip.Value.frames)
{
frames++;
Vector2 tip;
bool measured = SpriteLibrary.TryAnimationPrototypeStaffTip(frame, out tip);
Check(measured && tip.x >= 0f && tip.x <= 1f &&
tip.y >= 0f && tip.y <= 1f,
"Lightstorm painted " + clip.Key + " frame has a measured normalized staff tip");
if (measured) tips++;
}
SpriteRenderer rend = MotionGet<SpriteRenderer>(hero, "body");
SpriteRenderer glow = typeof(Hero).GetField("staffGlow",
BindingFlags.Instance | BindingFlags.NonPublic).GetValue(hero)
as SpriteRenderer;
SpriteRenderer rear = typeof(Hero).GetField("staffBackView",
BindingFlags.Instance | BindingFlags.NonPublic).GetValue(hero)
as SpriteRenderer;
foreach (string key in Dirs.Names)
{
Vector2 aim = V.FromAngle(-Array.IndexOf(Dirs.Names, key) * Mathf.PI / 4f);
hero.attackAnim = 0f;
hero.stagger = 0f;
MotionSet(hero, "poseRecovery", 0f);
MotionSet(hero, "travelVelocity", Vector2.zero);
hero.facing = aim;
hero.BeginAttack(aim, .40f, .12f, false);
hero.attackAnim = .30f;
var before = MotionGameplaySnapshot();
hero.UpdateAnimation(0f);
Sprite frame = (Sprite)typeof(Actor).GetProperty("FullFrame",
BindingFlags.Instance | BindingFlags.NonPublic).GetValue(hero);
Vector2 nominal;
bool measured = SpriteLibrary.TryAnimationPrototypeStaffTip(frame,
out nominal);
Bounds bounds = frame != null ? frame.bounds : default;
Vector2 expected = (Vector2)rend.transform.TransformPoint(new Vector3(
Mathf.Lerp(bounds.min.x, bounds.max.x, nominal.x),
Mathf.Lerp(bounds.min.y, bounds.max.y, nominal.y), 0f));
Check(measured && glow != null && glow.enabled &&
(rear == null || !rear.enabled) &&
Vector2.Distance(hero.CastOrigin, expected) < .01f,
"Lightstorm painted cast " + key
+ " puts the staff glow and cast origin on the measured tip, legacy rear staff off");
MotionGameplayUnchanged(before,
"Lightstorm painted staff sampling " + key);
}
hero.attackAnim = 0f;
MotionSet(hero, "poseRecovery", 0f);
hero.UpdateAnimation(0f);
Log("MOTION_PAINTED_STAFF027 frames=" + frames + " tips=" + tips);
}

IEnumerator MotionPaintedCaptures027(string kind)
{
if (!MotionGet<SpriteSet>(hero, "sprites").PaintedHero027) yield break;
foreach (string key in new[] { "S", "E" })
{
Vector2 aim = V.FromAngle(-Array.IndexOf(Dirs.Names, key) * Mathf.PI / 4f);
hero.attackAnim = 0f;
hero.stagger = 0f;
MotionSet(hero, "poseRecovery", 0f);
hero.facing = aim;
hero.BeginAttack(aim, .40f, .12f, false);
hero.attackAnim = .26f;
MotionSet(hero, "travelVelocity", aim * 120f);
MotionSet(hero, "stridePhase", .30f);
hero.UpdateAnimation(0f);
MotionGuard(MotionCaptureUiRefresh2955,
kind + " " + key + " moving-action capture UI refresh");
yield return Shot("motion027_" + kind + "_moving_action_" + key, true);
}
hero.attackAnim = 0f;
MotionSet(hero, "poseRecovery", 0f);
MotionSet(hero, "travelVelocity", Vector2.zero);
hero.UpdateAnimation(0f);
}

IEnumerator AnimationMotionTests()
{
yield return Frames(5);
bool savedEnabled = enabled;
BotInput savedBot = Controls.Bot;
bool savedMotion = Prefs.motionEffects;
UnityEngine.RenderTexture prior_walk_surface = null;
try
{
automated = true;
Controls.Bot = new BotInput();
Prefs.motionEffects = true;
Prefs.pendingStory = "";
MotionGuard(MotionCatalogChecks, "catalog");
foreach (string kind in new[] { "seltavik", "angela", "lyra",
"paladin", "codebreaker" })
{
NewGame(kind);
yield return Frames(2);
menus.PendingContinue();
mode = GameMode.Pause;
menus.Clear();
yield return Frames(2);
Check(prior_walk_surface == null || !prior_walk_surface.IsCreated(),
"Entering the next hero's stage releases the prior walking surface before " + kind);
inputGuard = 0;
enabled = false;
if (kind == "angela")
{
hero.UpdateAnimation(0f);
MotionGuard(MotionLightstormPixels016,
kind + " complete painted limbs/staff");
}
MotionGuard(MotionClockChecks, kind + " clock");
MotionGuard(MotionGaitAndTransitionChecks, kind + " gait/transitions");
MotionGuard(MotionHumanContactChecks005, kind + " articulated contacts");
if (MotionGet<SpriteSet>(hero, "sprites").PaintedHero027)
{
MotionGuard(MotionPaintedMoving027,
kind + " painted moving action");
yield return MotionPaintedCaptures027(kind);
}
if (kind == "lyra" &&
SpriteLibrary.Get("lyra_mech").
PaintedHero027For("lyra_mech"))
{
SpriteSet human027 = MotionGet<SpriteSet>(hero, "sprites");
float humanScale027 = MotionGet<float>(hero, "baseScale");
float mechTime027 = hero.mechTime;
try
{
SpriteSet mech = SpriteLibrary.Get("lyra_mech");
hero.mechTime = 1f;
typeof(Actor).GetMethod("SwapSprites",
BindingFlags.Instance | BindingFlags.NonPublic)
.Invoke(hero, new object[] { mech, mech.scale });
MotionGuard(MotionClockChecks,
"lyra_mech painted clock");
MotionGuard(MotionGaitAndTransitionChecks,
"lyra_mech painted gait/transitions");
MotionGuard(MotionPaintedMoving027,
"lyra_mech painted moving action");
yield return MotionPaintedCaptures027("lyra_mech");
}
finally
{
hero.mechTime = mechTime027;
typeof(Actor).GetMethod("SwapSprites",
BindingFlags.Instance | BindingFlags.NonPublic)
.Invoke(hero, new object[] {human027, humanScale027});
}
}
Log("MOTION_ACTOR " + kind + " " + hero.AnimDebug);
MotionGuard(MotionCaptureUiRefresh2955,
kind + " sample capture UI refresh");
yield return Shot("motion_" + kind + "_sample", true);
prior_walk_surface = hero.HumanWalkReview005?.Surface;
}
}
finally
{
Controls.Bot = savedBot;
Prefs.motionEffects = savedMotion;
enabled = savedEnabled;
mode = GameMode.Pause;
}
Log(failures == 0 ? "ANIMATION_MOTION_TEST_PASS" :
"ANIMATION_MOTION_TEST_FAIL failures=" + failures);
log?.Close();
#if UNITY_EDITOR
UnityEditor.EditorApplication.isPlaying = false;
#else
Application.Quit(failures != 0 ? 1 : 0);
#endif
}

void Staff017BeforeInput()
{
if (!staff012Active || InputState.currentUpdateType !=
InputUpdateType.Dynamic)
{
return;
}
var keys = new List<Key>();
MouseState mouseState = new MouseState
{
position = new Vector2(Screen.width * .5f, Screen.height * .5f)
};
if (staff017QueuedAction.HasValue)
{
string binding = PcBindings.Get(
hero.tree.ControlFor(staff017QueuedAction.Value), false);
Key key;
if (binding.StartsWith("Key:") && Enum.TryParse(
binding.Substring(4), out key)) keys.Add(key);
else if (binding == "Mouse:Left")
mouseState = mouseState.WithButton(MouseButton.Left, true);
else if (binding == "Mouse:Right")
mouseState = mouseState.WithButton(MouseButton.Right, true);
else throw new InvalidOperationException(
"Staff017 unsupported saved binding " + binding);
}
staff012ObservedAction = staff017QueuedAction;
staff012Keyboard.MakeCurrent();
staff012Mouse.MakeCurrent();
staff014InputBefore = Staff014InputSnapshot(
"before_automatic_dynamic_event_processing");
InputSystem.QueueStateEvent(staff012Keyboard,
new KeyboardState(keys.ToArray()), -1);
InputSystem.QueueStateEvent(staff012Mouse, mouseState, -1);
staff012InputUpdates++;
}

bool Staff017Neutral()
{
if (hero.Busy || hero.attackTimer > 0f || hero.attackAnim > 0f ||
(bool)DiagField(DiagField(hero, "pending"), "active")) return false;
foreach (Projectile projectile in projectiles)
if (projectile != null && projectile.active) return false;
return true;
}

static Vector2 Staff017Vector(object value)
{
var list = value as List<object>;
if (list == null || list.Count != 2)
throw new InvalidOperationException(
"Staff017 unavailable observed vector");
return new Vector2(Convert.ToSingle(list[0], CultureInfo.InvariantCulture),
Convert.ToSingle(list[1], CultureInfo.InvariantCulture));
}

void Staff017Geometry(Dictionary<string, object> beam, int variant,
bool active)
{
bool eligible = (bool)beam["eligible"];
bool art_enabled = (bool)beam["art_enabled"];
Check(eligible == (variant == 0 || variant == 1),
"Staff017 actual style eligibility matches observed variant");
var quad = beam["art_actual_world_quad"] as List<object>;
Check(quad != null && quad.Count == 4,
"Staff017 actual transformed sprite quad available");
if (quad == null || quad.Count != 4) return;
float actual_length = Vector2.Distance(Staff017Vector(quad[0]),
Staff017Vector(quad[2]));
float actual_height = Vector2.Distance(Staff017Vector(quad[0]),
Staff017Vector(quad[1]));
if (eligible)
{
Check(Math.Abs(Convert.ToSingle(beam["full_length"]) -
(variant == 1 ? 152f : 110f)) < .001f,
"Staff017 reused eligible beam restores its own full-length catalog");
float required = Convert.ToSingle(
beam["projected_center_travel"]);
float expected_length = Mathf.Min((variant == 1 ? 152f : 110f),
Mathf.Max(0f, required) / .91f);
Check(Math.Abs(actual_length - expected_length) < .02f &&
Math.Abs(actual_height - 46f) < .02f,
"Staff017 actual quad fits current projected travel and retained height");
Check(art_enabled == expected_length > 0f,
"Staff017 actual beam renderer visibility follows nonzero current length");
if (art_enabled)
Check(Convert.ToSingle(
beam["rear_projection_from_birth"]) >= -.02f,
"Staff017 enabled beam never paints behind captured birth plane");
return;
}
Check(active && art_enabled,
"Staff017 eligible-to2 pooled renderer is active and re-enabled");
Check(beam["birth"] == null && beam["full_length"] == null,
"Staff017 ineligible style has no eligible birth/length catalog");
Check(Math.Abs(actual_length - 113f) < .02f &&
Math.Abs(actual_height - 44f) < .02f,
"Staff017 actual variant2 full geometry is not the old zero-length beam");
Check(Vector2.Distance(Staff017Vector(beam["local_art_center"]),
new Vector2(-41.5f, 0f)) < .01f,
"Staff017 actual variant2 art center restored");
}

Dictionary<string, object> Staff017InactiveState(Projectile projectile)
{
var state = new Dictionary<string, object>
{
["instance"] = projectile.GetEntityId().ToString(),
["active"] = projectile.active,
["source"] = projectile.Source,
["variant"] = DiagField(projectile, "variant"),
["raw_growth"] = DiagField(projectile, "staffBeamGrowth"),
["raw_birth"] = DiagVector((Vector2)DiagField(
projectile, "staffBeamBirth")),
["raw_full_length"] = DiagField(projectile,
"staffBeamFullLength"),
["presentation"] = Staff015BeamPresentation(projectile)
};
Check(!projectile.active && !(bool)state["raw_growth"] &&
Staff017Vector(state["raw_birth"]) == Vector2.zero &&
Convert.ToSingle(state["raw_full_length"]) == 0f,
"Staff017 actual post-retirement cosmetic fields cleared");
return state;
}

bool Staff017HostileSite(out Vector2 at)
{
var profile = GameData.Profile("bleed_trooper");
var offsets = new[] { Vector2.right, Vector2.up, Vector2.down, Vector2.left };
foreach (Vector2 direction in offsets)
foreach (float distance in new[] { 180f, 220f, 260f })
{
Vector2 site = hero.Position + direction * distance;
if (distance >= profile.reach || !world.BodyClear(site, 26f) ||
!world.ClearSight(site, hero.Position) ||
!world.Reachable(site, hero.Position)) continue;
at = site;
return true;
}
at = Vector2.zero;
return false;
}

static object Staff014Device(InputDevice device)
{
if (device == null) return null;
return new Dictionary<string, object>
{
["id"] = device.deviceId,
["layout"] = device.layout,
["native"] = device.native,
["added"] = device.added,
["enabled"] = device.enabled,
["background_capable"] = device.canRunInBackground,
["last_update_time"] = device.lastUpdateTime
};
}

static object Staff014Button(ButtonControl button)
{
if (button == null) return null;
return new Dictionary<string, object>
{
["path"] = button.path,
["value"] = button.ReadValue(),
["is_pressed"] = button.isPressed,
["pressed_this_frame"] = button.wasPressedThisFrame,
["released_this_frame"] = button.wasReleasedThisFrame
};
}

static ButtonControl Staff014BoundButton(string binding,
Keyboard keyboard, Mouse mouse)
{
Key key;
if (binding.StartsWith("Key:") && keyboard != null &&
Enum.TryParse(binding.Substring(4), out key)) return keyboard[key];
if (mouse == null) return null;
if (binding == "Mouse:Left") return mouse.leftButton;
if (binding == "Mouse:Right") return mouse.rightButton;
if (binding == "Mouse:Middle") return mouse.middleButton;
return null;
}

Dictionary<string, object> Staff014InputSnapshot(string stage)
{
Act action = staff012ObservedAction ?? staff012Recipe.Action;
Act control = hero.tree.ControlFor(action);
string binding = PcBindings.Get(control, false);
var values = new Dictionary<string, object>
{
["stage"] = stage,
["input_update_type"] = InputState.currentUpdateType.ToString(),
["player_focused"] = Application.isFocused,
["run_in_background"] = Application.runInBackground,
["background_behavior"] =
InputSystem.settings.backgroundBehavior.ToString(),
["update_mode"] = InputSystem.settings.updateMode.ToString(),
["queued_semantic_action"] =
staff012ObservedAction?.ToString(),
["sampled_semantic_action"] = action.ToString(),
["saved_control"] = control.ToString(),
["binding"] = binding,
["virtual_keyboard"] = Staff014Device(staff012Keyboard),
["virtual_mouse"] = Staff014Device(staff012Mouse),
["current_keyboard"] =
Staff014Device(Keyboard.current),
["current_mouse"] = Staff014Device(Mouse.current),
["current_keyboard_is_virtual"] =
ReferenceEquals(Keyboard.current, staff012Keyboard),
["current_mouse_is_virtual"] =
ReferenceEquals(Mouse.current, staff012Mouse),
["virtual_bound_button"] = Staff014Button(
Staff014BoundButton(binding,
staff012Keyboard, staff012Mouse)),
["current_bound_button"] = Staff014Button(
Staff014BoundButton(binding,
Keyboard.current, Mouse.current)),
["virtual_move_right"] =
Staff014Button(staff012Keyboard?.dKey),
["current_move_right"] =
Staff014Button(Keyboard.current?.dKey),
["virtual_left_mouse"] =
Staff014Button(staff012Mouse?.leftButton),
["virtual_right_mouse"] =
Staff014Button(staff012Mouse?.rightButton),
["pc_bindings_capturing"] = PcBindings.Capturing,
["click_to_move"] = Prefs.clickToMove,
["orientation_release_required"] =
Controls.OrientationReleaseRequired,
["mobile_landscape_blocked"] = Controls.MobileLandscapeBlocked,
["touch_recent"] = Controls.TouchRecent,
["using_pad"] = Controls.UsingPad,
["bot_present"] = Controls.Bot != null,
["mode"] = mode.ToString(),
["combat_ready"] = CombatReady,
["pc_binding_pressed"] = PcBindings.Check(control, true),
["pc_binding_held"] = PcBindings.Check(control, false),
["semantic_pressed"] = Controls.Pressed(action),
["semantic_held"] = Controls.Held(action),
["actual_move"] = DiagVector(Controls.Move())
};
return values;
}

void Staff014AfterInput()
{
if (!staff012Active || InputState.currentUpdateType !=
InputUpdateType.Dynamic) return;
staff014InputAfter = Staff014InputSnapshot(
"after_automatic_dynamic_update");
}

internal static IEnumerable<Staff012Recipe> Staff012Recipes()
{
yield return new Staff012Recipe
{ Name = "basic_reference", Action = Act.Attack };
yield return new Staff012Recipe
{ Name = "core0_storm_conduit_hit", Action = Act.Core, Core = 0 };
yield return new Staff012Recipe
{ Name = "core0_storm_conduit_miss", Action = Act.Core, Core = 0,
Miss = true, Frames = 60 };
Staff012Recipe head = new Staff012Recipe
{ Name = "core1_frost_stream", Action = Act.Core, Core = 1 };
yield return head;
yield return new Staff012Recipe
{ Name = "core2_astral_splinters", Action = Act.Core, Core = 2 };
yield return new Staff012Recipe
{ Name = "core2_astral_rank2", Action = Act.Core, Core = 2,
CoreRanks = 2 };
yield return new Staff012Recipe
{ Name = "core1_moving", Action = Act.Core, Core = 1, Moving = true };
yield return new Staff012Recipe
{ Name = "core1_saved_assignment", Action = Act.Core, Core = 1,
Remap = true };
yield return new Staff012Recipe
{ Name = "winterglass_frost_lance", Action = Act.Skill1,
Branch = 2, Row = 0 };
yield return new Staff012Recipe
{ Name = "tempest_chain_lightning", Action = Act.Skill1,
Branch = 0, Row = 0 };
yield return new Staff012Recipe
{ Name = "tempest_thunder_guard", Action = Act.Skill2,
Branch = 0, Row = 1 };
yield return new Staff012Recipe
{ Name = "wall_core1", Action = Act.Core, Core = 1, Wall = true };
yield return new Staff012Recipe
{ Name = "wall_core2", Action = Act.Core, Core = 2, Wall = true };
yield return new Staff012Recipe
{ Name = "wall_frost_lance", Action = Act.Skill1,
Branch = 2, Row = 0, Wall = true };
yield return new Staff012Recipe
{ Name = "tempest_storm_cell", Action = Act.Skill4,
Branch = 0, Row = 2, Frames = 165 };
yield return new Staff012Recipe
{ Name = "astral_orbit_release", Action = Act.Skill1,
Branch = 1, Row = 0, Frames = 150 };
yield return new Staff012Recipe
{ Name = "tempest_crown_expiry", Action = Act.Ultimate,
Branch = 0, Row = 3, Frames = 240 };
yield return new Staff012Recipe
{ Name = "astral_gravity_well", Action = Act.Skill2,
Branch = 1, Row = 1, Frames = 150 };
yield return new Staff012Recipe
{ Name = "winterglass_shatter_pulse", Action = Act.Skill2,
Branch = 2, Row = 1 };
yield return new Staff012Recipe
{ Name = "astral_pulse", Action = Act.Skill4,
Branch = 1, Row = 2, Frames = 120 };
yield return new Staff012Recipe
{ Name = "winterglass_ice_ward", Action = Act.Skill4,
Branch = 2, Row = 2, Frames = 165 };
yield return new Staff012Recipe
{ Name = "astral_event_horizon_expiry", Action = Act.Ultimate,
Branch = 1, Row = 3, Frames = 240 };
yield return new Staff012Recipe
{ Name = "winterglass_cathedral_expiry", Action = Act.Ultimate,
Branch = 2, Row = 3, Frames = 240 };
yield return new Staff012Recipe
{ Name = "tempest_set_proc", Action = Act.Skill1,
Branch = 0, Row = 0, Proc = true, Frames = 180 };
}
}
}
