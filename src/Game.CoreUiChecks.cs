using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace SeltaVik {
    public partial class Game : MonoBehaviour {
        // Effects that the synchronous Core fixtures tick with the hero, one 1/60 s frame at a time.
        readonly List<Effect> activeEffects = new List<Effect>();

        /// <summary>
        /// The thickness of the visible player shots across their flight: the corners of each
        /// active player shot's Visual/Art sprite are projected onto the axis square to the
        /// Visual's direction. The largest value is taken before the first tick and after each of
        /// the equal hero ticks, at most 1/60 s each, that make up window.
        /// </summary>
        private float MeasureBowEnvelope(string label, float window = 0.028f) {
            float extent = 0f;
            int steps = FrameCount(window);
            for (int step = 0; ; step++) {
                foreach (Projectile shot in projectiles) {
                    if (shot == null || !shot.active || shot.Hostile) continue;
                    Transform visual = shot.transform.Find("Visual");
                    Transform artTransform = visual == null ? null : visual.Find("Art");
                    SpriteRenderer art = artTransform == null ? null : artTransform.GetComponent<SpriteRenderer>();
                    if (art == null || !art.enabled || art.sprite == null) continue;
                    Vector2 across = new Vector2(-visual.right.y, visual.right.x);
                    Bounds local = art.sprite.bounds;
                    float low = float.MaxValue, high = float.MinValue;
                    foreach (Vector3 corner in new[] { new Vector3(local.min.x, local.min.y), new Vector3(local.max.x, local.min.y),
                                                       new Vector3(local.min.x, local.max.y), new Vector3(local.max.x, local.max.y) }) {
                        float offset = Vector2.Dot(art.transform.TransformPoint(corner), across);
                        low = Mathf.Min(low, offset);
                        high = Mathf.Max(high, offset);
                    }
                    extent = Mathf.Max(extent, high - low);
                }
                if (step >= steps) break;
                hero.Tick(window / steps);
            }
            Log("CORE_RAPID_ENVELOPE " + label + " " + extent);
            return extent;
        }

        /// <summary>
        /// The skill screen registers each node button under "node:branch:row"; only a button
        /// active in the hierarchy is returned.
        /// </summary>
        Button CoreUiNode2020(int branch, int row) {
            var ids = (Dictionary<GameObject, string>)typeof(SkillTreeScreen).GetField("ids",
                BindingFlags.Instance | BindingFlags.NonPublic).GetValue(skillScreen);
            foreach (var entry in ids)
                if (entry.Key != null && entry.Key.activeInHierarchy && entry.Value == "node:" + branch + ":" + row)
                    return entry.Key.GetComponent<Button>();
            return null;
        }

        /// <summary>
        /// The tree must hold exactly points unspent, and the screen's Points line must say so
        /// ("1 POINT AVAILABLE", "3 POINTS AVAILABLE"), after any "RESPEC • " prefix.
        /// </summary>
        void CoreUiPointNotice2020(int points, string context) {
            Check(hero.tree.Points() == points,
                context + " tree holds " + points + " unspent points (has " + hero.tree.Points() + ")");
            Text notice = CoreUiText(skillScreen.transform, "Points");
            string expected = points + " POINT" + (points == 1 ? "" : "S") + " AVAILABLE";
            Check(notice != null && notice.text.Replace("RESPEC • ", "").StartsWith(expected),
                context + " point notice reads " + expected + " ('" + (notice != null ? notice.text : "missing") + "')");
        }

        /// <summary>
        /// A left click at the button's centre, as the UI input module sends it: the EventSystem
        /// raycast there must reach the button, which then gets enter, down, up, click and exit.
        /// Two frames follow so the screen can rebuild.
        /// </summary>
        IEnumerator CoreUiPointer2020(Button button, string context) {
            Check(button != null && button.gameObject.activeInHierarchy && button.IsInteractable(),
                context + " pointer target is an active, interactable button");
            if (button == null) yield break;
            Canvas.ForceUpdateCanvases();
            var pointer = new PointerEventData(EventSystem.current) {
                position = Hud.RenderedBounds((RectTransform)button.transform).center,
                button = PointerEventData.InputButton.Left
            };
            var hits = new List<RaycastResult>();
            EventSystem.current.RaycastAll(pointer, hits);
            GameObject target = hits.Count > 0 ? ExecuteEvents.GetEventHandler<IPointerClickHandler>(hits[0].gameObject) : null;
            Check(target == button.gameObject, context + " raycast at the centre of " + button.name + " reaches it (hit " +
                (hits.Count > 0 ? hits[0].gameObject.name : "nothing") + ")");
            if (target != button.gameObject) yield break;
            pointer.pointerCurrentRaycast = pointer.pointerPressRaycast = hits[0];
            ExecuteEvents.Execute(button.gameObject, pointer, ExecuteEvents.pointerEnterHandler);
            pointer.pointerPress = button.gameObject;
            pointer.rawPointerPress = hits[0].gameObject;
            pointer.eligibleForClick = true;
            ExecuteEvents.Execute(button.gameObject, pointer, ExecuteEvents.pointerDownHandler);
            ExecuteEvents.Execute(button.gameObject, pointer, ExecuteEvents.pointerUpHandler);
            ExecuteEvents.Execute(button.gameObject, pointer, ExecuteEvents.pointerClickHandler);
            ExecuteEvents.Execute(button.gameObject, pointer, ExecuteEvents.pointerExitHandler);
            yield return Frames(2);
        }

        /// <summary>
        /// Submit goes to the selected object, as a keyboard or pad Submit does, so the button is
        /// selected first. Two frames follow so the screen can rebuild.
        /// </summary>
        IEnumerator CoreUiSubmit2020(Button button, string context) {
            Check(button != null && button.gameObject.activeInHierarchy && button.IsInteractable(),
                context + " Submit target is an active, interactable button");
            if (button == null) yield break;
            EventSystem.current.SetSelectedGameObject(button.gameObject);
            Check(EventSystem.current.currentSelectedGameObject == button.gameObject,
                context + " Submit target holds the selection");
            ExecuteEvents.Execute(button.gameObject, new BaseEventData(EventSystem.current), ExecuteEvents.submitHandler);
            yield return Frames(2);
        }

        /// <summary>
        /// The pointer crosses every visible node and Core card on its way to the detail panel;
        /// entering and leaving them must not replace the selected detail.
        /// </summary>
        void CoreUiCrossHover2020(string title, string context) {
            var pointer = new PointerEventData(EventSystem.current);
            foreach (Button button in skillScreen.GetComponentsInChildren<Button>()) {
                if (button.name != "Node" && button.name != "Core") continue;
                pointer.position = Hud.RenderedBounds((RectTransform)button.transform).center;
                ExecuteEvents.Execute(button.gameObject, pointer, ExecuteEvents.pointerEnterHandler);
                ExecuteEvents.Execute(button.gameObject, pointer, ExecuteEvents.pointerExitHandler);
            }
            Text detail = CoreUiText(skillScreen.transform, "DetailTitle");
            Check(detail != null && detail.text == title,
                context + " hovering across the cards keeps the selected " + title + " detail");
        }

        /// <summary>
        /// The paladin's fourth Core sits on the first branch, so compact layouts show that
        /// branch before it is inspected. Compact layouts show the details in a drawer, opened
        /// after the card is found.
        /// </summary>
        IEnumerator CoreUiCycloneDetails(Vector2Int size) {
            string context = hero.kind + " Cyclone details " + size;
            if (skillScreen.CompactBranches) skillScreen.ShowBranch(0);
            skillScreen.InspectCore(3);
            yield return Frames(2); yield return Seconds(.15f);
            Canvas.ForceUpdateCanvases();
            Check(CoreUiCard(3) != null, context + " fourth Core card is visible");
            CoreUiInvoke(skillScreen, "OpenDetails");
            yield return Frames(2);
            Canvas.ForceUpdateCanvases();
            CoreUiCycloneDetail(hero.tree.CoreRank(3), context);
            CoreUiPanelBounds(skillScreen.SafePanel, context);
        }

        /// <summary>
        /// The HUD shows HOLD and SPIN only for a channelled Core, so the Cyclone is equipped for
        /// the presentation proof and the previous Core is equipped again after it.
        /// </summary>
        IEnumerator CoreUiCycloneHud(Vector2Int size) {
            int previous = hero.tree.sustained;
            hero.tree.sustained = 3;
            try { yield return CoreHudPresentationProof(size); }
            finally { hero.tree.sustained = previous; }
        }

        /// <summary>
        /// The state label must read exactly expected and fit its rect; one pixel of slack absorbs
        /// layout rounding.
        /// </summary>
        void AssertFixedLabels(Text label, string expected, string caption) {
            Check(label != null && label.gameObject.activeInHierarchy && label.text == expected,
                caption + " shows " + expected + " ('" + (label != null ? label.text : "missing") + "')");
            if (label == null) return;
            Rect bounds = label.rectTransform.rect;
            Check(label.preferredWidth <= bounds.width + 1f && label.preferredHeight <= bounds.height + 1f,
                caption + " " + expected + " fits its label (preferred " + label.preferredWidth + "x" + label.preferredHeight +
                ", rect " + bounds.size + ")");
        }

        /// <summary>
        /// The Core tile is the visible touch Core button, or the HUD's Bottom/Core slot when no
        /// touch button shows. It must carry the state text and lie inside the safe area; its
        /// capture is returned for the proof to yield.
        /// </summary>
        IEnumerator AssertFixedTile(string name, string expected, string caption) {
            Canvas.ForceUpdateCanvases();
            RectTransform tile = null;
            foreach (RectTransform button in TouchHud.Instance.VisibleControlRects)
                if (button.name == "Core") tile = button;
            if (tile == null) tile = hud.root.Find("Bottom/Core") as RectTransform;
            bool shown = false;
            if (tile != null)
                foreach (Text text in tile.GetComponentsInChildren<Text>()) shown |= text.text == expected;
            Check(tile != null && tile.gameObject.activeInHierarchy && shown,
                caption + " " + expected + " tile is visible with its state text");
            if (tile != null) {
                Rect bounds = Hud.RenderedBounds(tile), safe = Screen.safeArea;
                Check(bounds.xMin >= safe.xMin - 1f && bounds.yMin >= safe.yMin - 1f &&
                      bounds.xMax <= safe.xMax + 1f && bounds.yMax <= safe.yMax + 1f,
                    caption + " " + expected + " tile inside the safe area");
            }
            return Shot(name, true, false);
        }

        /// <summary>
        /// Turning the phone to portrait blocks play: the orientation gate clears gameplay input
        /// and the pad-held channel stops at once. The orientation is put back before the proof
        /// goes on.
        /// </summary>
        IEnumerator CoreUiPortraitCycloneCheck(Gamepad pad, string sizeLabel) {
            string caption = "Cyclone controller " + sizeLabel + " portrait";
            bool wasPortrait = Controls.BrowserPortrait;
            bool wasAuthoritative = Controls.BrowserOrientationAuthoritative;
            try {
                Controls.SetBrowserOrientation("portrait", true);
                RefreshMobileOrientation(); Controls.Tick(); CoreInvoke("ValidateWhirlwind", hero);
                Check(MobilePortraitBlocked && !hero.WhirlwindChanneling && !CoreGet<bool>("whirlwindActive", hero),
                    caption + " blocks play and stops the channel held on " + pad.name);
                yield return Shot("core_cyclone_pad_portrait_" + sizeLabel, true, false);
            } finally {
                Controls.SetBrowserOrientation(wasPortrait ? "portrait" : "landscape", wasAuthoritative);
                RefreshMobileOrientation();
            }
        }
    }
}
