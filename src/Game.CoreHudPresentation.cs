/*
 * Two coroutines exercise the Cyclone Core ability's HUD and on-screen presentation.
 * CoreHudPresentationProof saves game, preference and input state, then forces Play mode with
 * bot-driven input and a control scheme chosen by screen size. It checks the fixed HOLD and SPIN
 * labels before and during a paid channel, and yields each tile to the coroutine's driver. On
 * small screens it repeats the check with a virtual gamepad pressing X; its finally block puts
 * back everything it saved. CycloneCapture holds one channel for 36 frames, writing each
 * screenshot and a stitched contact sheet to OutDir().
 */
using System.Collections.Generic; using System.Diagnostics; using System.Globalization; using System.IO; using System.IO.Compression; using System.Text; using System.Threading; using UnityEngine; using UnityEngine.InputSystem; using UnityEngine.InputSystem.LowLevel; using UnityEngine.UI;
namespace SeltaVik {
public partial class Game : MonoBehaviour {
IEnumerator<object> CoreHudPresentationProof(Vector2Int size)
{
    var sizeLabel = size.x.ToString() + "x" + size.y.ToString();
    // A screen counts as small if either side is under the threshold: 1280x720 counts as PC,
    // 800x600 is small by width, and 1200x500 is small by height.
    var small = size.x < 1000 || size.y < 600;
    var wasEnabled = enabled;
    var wasCompactMobile = Controls.CompactMobile;
    var wasGodMode = hero.godMode;
    var wasRumble = Prefs.rumble;
    var oldTouchControls = Prefs.touchControls;
    var oldInputGuard = inputGuard;
    var oldBot = Controls.Bot;
    var oldAutoAim = autoAim;
    var oldBindings = Prefs.pcBindings;
    // The snapshot is restored in the finally block, so ResetHudOrder and any tree changes made
    // during the run do not persist.
    var treeSnapshot = hero.tree.Snapshot();
    var previousPad = Gamepad.current;
    var oldResource = hero.resource;
    var oldMode = mode;
    // Stays null unless the small-screen branch adds a device; the finally block removes it only
    // if it is non-null and still added.
    var pad = default(Gamepad);
    try
    {
        // An open menu is closed first, so the next check tests what Resume leaves behind.
        if (menus.Open) Resume();
        Check(!menus.Open && HudLayoutScreen.Active == null && skillScreen == null, "Cyclone " + sizeLabel + " HUD presentation starts with no pause menu, layout or skill overlay");
        // With the component disabled, Unity stops calling its Update, so the test advances the
        // game itself through CoreRapidTick.
        enabled = false; CoreResetAction(); mode = GameMode.Play;
        // Starting resource at 100 gives the cost check after the first press a known
        // baseline.
        inputGuard = 0; hero.godMode = true; hero.resource = 100f;
        hero.tree.ResetHudOrder();
        autoAim = hero.Position + Vector2.right * 600;
        // Bindings become an empty dictionary for the run, and the saved one is put back in
        // finally.
        Prefs.rumble = false; Prefs.pcBindings = new Dictionary<string, object>();
        Controls.SetBrowserMobile(small);
        Prefs.touchControls = small ? 1 : 2;
        // The layout and canvases are refreshed after the settings change, so the sizes measured
        // below match the new mode.
        Controls.Tick(); TouchHud.Instance.RefreshLayout(); hud.Refresh(); Canvas.ForceUpdateCanvases();
        if (small && hero.tree.Points() > 0)
        {
            // Reads Hud's private compactSkillPoints Text through reflection.
            var text = (Text)typeof(Hud).GetField("compactSkillPoints", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(hud);
            Check(text != null && text.gameObject.activeInHierarchy, "Cyclone " + sizeLabel + " unspent-point notice active in Play");
            if (text != null)
            {
                // One pixel of slack lets rounding pass; larger preferred sizes mean the notice is
                // clipped.
                Check(text.preferredWidth <= text.rectTransform.rect.width + 1 && text.preferredHeight <= text.rectTransform.rect.height + 1, "Cyclone " + sizeLabel + " complete unspent-point notice fits (preferred " + text.preferredWidth + "x" + text.preferredHeight + ", rect " + text.rectTransform.rect.size + ", font " + text.fontSize + ")");
                var backing = text.transform.parent.Find("AvailableSkillPointsBack") as RectTransform;
                Check(backing != null && backing.gameObject.activeInHierarchy, "Cyclone " + sizeLabel + " prominent point backing visible");
                // Each visible touch control must clear the text, and also the backing when one
                // was found.
                foreach (var item in TouchHud.Instance.VisibleControlRects) Check(!Hud.RenderedBounds(text.rectTransform).Overlaps(Hud.RenderedBounds(item)) && (backing == null || !Hud.RenderedBounds(backing).Overlaps(Hud.RenderedBounds(item))), "Cyclone " + sizeLabel + " complete unspent-point badge clear of touch " + item.name);
            }
        }

        var caption = "Cyclone " + (small ? "touch " : "PC ") + sizeLabel;
        var label = small ? CoreText("HOLD") : CoreUiText("coreLock"); AssertFixedLabels(label, "HOLD", caption);
        if (!small) Check(CoreUiText("coreKey").text == Controls.Label(Act.Core), caption + " saved physical Core label matches its control");
        var tile = AssertFixedTile("core_cyclone_" + (small ? "touch" : "pc") + "_hold_" + sizeLabel, "HOLD", caption);
        yield return tile;
        // Adding Act.Core to the bot's held set simulates holding the key, and one zero-time tick
        // starts the channel.
        Controls.Bot.held.Add(Act.Core); CoreRapidTick(0f, false);
        Check(hero.WhirlwindChanneling, caption + " paid production channel begins");
        // Expected value is 100 minus step 3's configured cost, within .015.
        CoreNear(hero.resource, 100f - hero.CoreConfigured(3).cost, caption + " initial contact pays the displayed step", .015f);
        // A second refresh lets the labels show the channelling state before SPIN is checked.
        TouchHud.Instance.RefreshLayout(); hud.Refresh(); Canvas.ForceUpdateCanvases();
        AssertFixedLabels(small ? CoreText("SPIN") : CoreUiText("coreLock"), "SPIN", caption);
        var spinTile = AssertFixedTile("core_cyclone_" + (small ? "touch" : "pc") + "_spin_" + sizeLabel, "SPIN", caption);
        yield return spinTile;
        // Clearing the held set releases Core, and one tick applies the release.
        Controls.Bot.held.Clear(); CoreRapidTick(0f, false);
        if (small)
        {
            Controls.Bot = null; Prefs.touchControls = 0;
            pad = InputSystem.AddDevice<Gamepad>();
            // The pad starts neutral so the layout is built before any press.
            PadState(pad, default(GamepadState));
            TouchHud.Instance.RefreshLayout(); hud.Refresh(); Canvas.ForceUpdateCanvases();
            var coreTile = TouchHud.Instance.transform.Find("Root/Core");
            Check(Controls.UsingPhysicalPad && coreTile != null && coreTile.gameObject.activeInHierarchy, "Cyclone controller " + sizeLabel + " Core tile is visible");
            if (coreTile != null)
            {
                AssertFixedLabels(CoreText("HOLD"), "HOLD", "Cyclone controller " + sizeLabel);
                Check(CoreUiText(coreTile, "ControllerBinding")?.text == "X", "Cyclone controller " + sizeLabel + " default Core key is X");
                tile = AssertFixedTile("core_cyclone_pad_hold_" + sizeLabel, "HOLD", "Cyclone controller " + sizeLabel);
                yield return tile;
                // The timer and resource are reset so the X press can start a fresh paid channel
                // from a full 100.
                hero.attackTimer = 0; hero.resource = 100f;
                PadState(pad, default(GamepadState).WithButton(GamepadButton.X, true)); CoreRapidTick(0f, false);
                TouchHud.Instance.RefreshLayout(); hud.Refresh(); Canvas.ForceUpdateCanvases();
                Check(hero.WhirlwindChanneling, "Cyclone controller " + sizeLabel + " actual X press begins channel");
                AssertFixedLabels(CoreText("SPIN"), "SPIN", "Cyclone controller " + sizeLabel);
                var padSpinTile = AssertFixedTile("core_cyclone_pad_spin_" + sizeLabel, "SPIN", "Cyclone controller " + sizeLabel);
                yield return padSpinTile;
                // The portrait check gets the same pad while X is still held.
                tile = CoreUiPortraitCycloneCheck(pad, sizeLabel);
                yield return tile;
                // Releasing X and ticking ends the pad channel before the log.
                PadState(pad, default(GamepadState)); CoreRapidTick(0f, false);
            }
        }
        Log("CYCLONE_UI_HUD " + sizeLabel + " existing HOLD/SPIN tiles and physical labels checked; frozen presentation capture");
    }
    finally
    {
        // C# runs this block when the iterator finishes or is disposed early. Mode is set to Pause
        // here and set back to the saved mode at the end.
        hero.StopWhirlwind(); StopRumble(); mode = GameMode.Pause;
        if (pad != null && pad.added) InputSystem.RemoveDevice(pad);
        // The saved pad is made current again, since adding a device can change Gamepad.current.
        if (previousPad != null && previousPad.added) previousPad.MakeCurrent();
        hero.tree.Restore(treeSnapshot);
        Controls.Bot = oldBot; Controls.SetBrowserMobile(wasCompactMobile); Prefs.touchControls = oldTouchControls;
        Prefs.rumble = wasRumble; Prefs.pcBindings = oldBindings; hero.resource = oldResource; hero.godMode = wasGodMode; inputGuard = oldInputGuard;
        // One last tick and refresh let the HUD show the restored settings before the component is
        // re-enabled.
        autoAim = oldAutoAim; mode = oldMode; Controls.Tick(); TouchHud.Instance.RefreshLayout(); hud.Refresh(); enabled = wasEnabled;
    }
}

/// <summary>
/// Captures one held Cyclone channel: it prepares the hero at origin, puts a target 80 units to the
/// right and yields one frame at a time while saving screenshots.
/// </summary>
IEnumerator<object> CycloneCapture(Vector2 origin)
{
    var oldAutoAim = autoAim;
    var oldZoom = zoomOverride;
    var oldCaptureFramerate = Time.captureFramerate;
    CoreWhirlwindPrepare(origin, 2);
    CoreTarget(Vector2.right * 80);
    Texture2D sheet = null;
    try
    {
        // A captureFramerate of 30 fixes the game-time step at 1/30 s per frame, however long
        // rendering takes.
        autoAim = origin + Vector2.right * 600; zoomOverride = 300; Time.captureFramerate = 30;
        SnapCamera(); Check(hero.CoreAttack(), "Cyclone capture starts one actual paid held channel");
        // The sheet fits 36 tiles of 400x320 in 6 columns and 6 rows, which gives 2400x1920
        // pixels.
        const int N = 36;
        const int W = 400;
        sheet = new Texture2D(W * 6, 1920, TextureFormat.RGBA32, false);
        for (var frame = 0; frame < N; frame++)
        {
            // Frames 0 to 11 stand still, frames 12 to 23 move right at 0.45, and frames 24 to 35
            // move left.
            Controls.Bot.move = frame < 12 ? Vector2.zero : frame < 24 ? Vector2.right * .45f : Vector2.left * .45f;
            yield return Frames(1); SnapCamera();
            var shot = RenderScreenshot(false);
            var screen = cam.WorldToViewportPoint(hero.Position + new Vector2(0, 65));
            int w = Mathf.Min(W, shot.width), h = Mathf.Min(320, shot.height);
            // The crop is centred 65 units above the hero and clamped inside the shot. On a
            // 1920-wide shot at viewport x 0.5, x is 960 - 200 = 760.
            int x = Mathf.Clamp(Mathf.RoundToInt(screen.x * shot.width - w / 2f), 0, shot.width - w), y = Mathf.Clamp(Mathf.RoundToInt(screen.y * shot.height - h / 2f), 0, shot.height - h);
            // Texture rows start at the bottom, so frame 0 lands at y 1600 (1920 - 320), and frame
            // 7 lands at x 400, y 1280.
            sheet.SetPixels(frame % 6 * W, sheet.height - (frame / 6 + 1) * 320, w, h, shot.GetPixels(x, y, w, h));
            File.WriteAllBytes(Path.Combine(OutDir(), "core_darius_cyclone_" + frame.ToString("D3") + ".png"), shot.EncodeToPNG()); Destroy(shot);
            Check(hero.WhirlwindChanneling, "Native presentation capture retains the same held channel " + frame); Log("CYCLONE_CAPTURE_TILE " + frame + " sim=" + CoreGet<float>("whirlwindAge", hero).ToString("0.00000") + " resource=" + Hero.CoreCostText(hero.resource) + " " + hero.AnimDebug);
        }
        // Apply sends the SetPixels writes to the texture before it is encoded.
        sheet.Apply();
        File.WriteAllBytes(Path.Combine(OutDir(), "core_darius_cyclone_contact_sheet.png"), sheet.EncodeToPNG());
        Log("CAPTURED core_darius_cyclone_contact_sheet and 36 frame originals at 30fps normal simulation speed; representative stationary/forward/reverse art, not full animation acceptance");
    }
    finally
    {
        // The sheet is destroyed and the frame rate, aim and zoom go back to their saved values;
        // CoreResetAction then clears the channel.
        if (sheet != null) Destroy(sheet); Time.captureFramerate = oldCaptureFramerate; autoAim = oldAutoAim; zoomOverride = oldZoom; CoreResetAction(); SnapCamera();
    }
}
}
}
