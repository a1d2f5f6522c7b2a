/*
 * Draws an on-screen touch control overlay on its own screen-space canvas and turns touches into
 * the shared Controls.Touch state each frame. Create builds the canvas and every control once.
 * After that, Poll decides whether the overlay is shown, clears the per-frame touch outputs, lays
 * the controls out against the safe area, sends each new touch to Begin and each held touch to
 * Drag, and drops fingers that have lifted. Refresh then updates icons, labels, cooldowns and
 * controller badges from the hero. Positions are in the canvas's virtual units, measured from the
 * root's bottom-left corner, so touch points and anchoredPositions compare directly.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.InputSystem.UI;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.Rendering;

namespace SeltaVik {
    // Mode-gated runtime touch overlay.  The HUD root is deliberately left off
    // when touch controls are inactive, so the desktop user interface has no
    // touch objects, raycasts or adaptation to poll beyond this cheap gate.
    public class TouchHud : MonoBehaviour {
        /// <summary>
        /// Set by Create only after Build finishes, so it stays null until an overlay exists; a
        /// second Create replaces it.
        /// </summary>
        public static TouchHud Instance;

        /// <summary>
        /// One drawn button: a dark disc, an icon clipped by a circular mask, a ring, cooldown and
        /// caption text, and a hidden controller badge. radius is the current virtual size;
        /// baseRadius keeps the reference size that SizeControl scales from on every layout.
        /// </summary>
        class Control {
            public RectTransform rect;
            public Image disc, ring, icon, iconMask, padBadge;
            public Outline badgeRim;
            public ButtonGlyph009 glyph;
            public Text label, cooldown, padLabel;
            public float radius, baseRadius;
            /// <summary>
            /// badgeText, badgeFont and badgeWidth together cache the last measured badge;
            /// PlaceBadge re-reads preferredWidth only when the text or font size differs.
            /// </summary>
            public string badgeText;
            public int badgeFont; public float badgeWidth;  // glyph width cache
            public Act act;
        }

        Game game; RectTransform root; Control[] skills = new Control[5];
        bool sawTouch;
        /// <summary>
        /// -1 means no finger owns the stick or the aim; otherwise these hold Touchscreen touchId
        /// values.
        /// </summary>
        int moveFinger = -1, aimFinger = -1;
        /// <summary>
        /// Fingers that started on FIRE; while any remain, attacking stays true, and a set lets
        /// several fingers share the button.
        /// </summary>
        readonly HashSet<int> fireFingers = new HashSet<int>();
        /// <summary>
        /// Fingers that started on CORE; they hold Act.Core only while the selected core is a
        /// channel core.
        /// </summary>
        readonly HashSet<int> coreFingers = new HashSet<int>();
        Control fire, core, use, potion, bag, pause, tree;
        Image stickBase, stickKnob;
        /// <summary>
        /// Where the move and aim fingers first touched; Drag measures offsets from these fixed
        /// points, not from the stick art.
        /// </summary>
        Vector2 moveCenter, aimCenter;
        /// <summary>
        /// Hero kind whose fixed icons were last loaded; starting empty makes the first Refresh
        /// load them.
        /// </summary>
        string iconHero = "";

        // Touch is forced on, or in automatic mode adopted once a touch was
        // seen (or the device is a compact mobile) and no physical pad is in
        // use.  The decision is never cached.
        public bool Active {
            get {
                if (Prefs.touchControls == 1) return true;
                if (Prefs.touchControls == 0)
                    return (sawTouch || Controls.CompactMobile ||
                            Controls.TouchRecent) &&
                        (Controls.CompactMobile ||
                         !Controls.UsingPhysicalPad);
                return false;
            }
        }
        /// <summary>
        /// Compact mobile devices keep the compact main HUD even when touch is off, for example
        /// with a controller attached.
        /// </summary>
        public bool MobileLayout { get { return Active || Controls.CompactMobile; } }
        /// <summary>
        /// Only a compact mobile with a controller connected loses the touch stick; every other
        /// device keeps it.
        /// </summary>
        internal bool TouchMovementAvailable {
            get { return !Controls.CompactMobile || !Controls.ControllerConnected; }
        }
        /// <summary>
        /// Root size in virtual units; Begin uses its width for the left-side movement zone.
        /// </summary>
        Vector2 Size { get { return root.rect.size; } }
        // Canvas pixels occupy 1 / scaleFactor virtual UI units.
        float CanvasScale {
            get { return Mathf.Max(0.01f, root.GetComponentInParent<Canvas>().scaleFactor); }
        }
        // Preserve readable physical hit targets on tiny tablets; never enlarge
        // an already large device profile.
        float LayoutScale { get { return Mathf.Clamp(CanvasScale, 0.8f, 1.05f) / CanvasScale; } }
        // Convert the physical inset into virtual units before composing it
        // with a lane position.
        Rect Safe {
            get {
                // Screen.safeArea and the override are in screen pixels, so corner and size are
                // both divided by the canvas scale: at scale 2, a 40 px inset becomes 20 units.
                float scale = Mathf.Max(0.01f,
                    root.GetComponentInParent<Canvas>().scaleFactor);
                Rect area = SafeAreaOverride ?? Screen.safeArea;
                return new Rect(area.position / scale, area.size / scale);
            }
        }

        // Applied inset; null in play.
        internal Rect? SafeAreaOverride;

        // The live overlay's artwork rects, hidden ones skipped.  Taken from
        // the objects themselves.
        internal IEnumerable<RectTransform> VisibleControlRects {
            // Active state is checked on each enumeration, so the sequence reflects whatever the
            // latest Poll or Refresh left shown.
            get {
                foreach (Control c in All())
                    if (c.rect.gameObject.activeInHierarchy) yield return c.rect;
                if (stickBase.gameObject.activeInHierarchy) yield return stickBase.rectTransform;
            }
        }

        // Every control's screen rect by its action, laid out first.
        internal Dictionary<Act, (RectTransform transform, Rect rect)> Buttons {
            // Reading this runs a full Poll, which also clears and refills the shared touch state,
            // so it is not a side-effect-free query.
            get { Poll(); var result = new Dictionary<Act, (RectTransform, Rect)>(); foreach (Control c in All()) result[c.act] = (c.rect, Hud.RenderedBounds(c.rect)); return result; }
        }

        // The combat subset: the five skills, FIRE and CORE.
        internal IEnumerable<RectTransform> CombatControlRects {
            get { foreach (Control c in CombatControls()) yield return c.rect; }
        }

        /// <summary>
        /// Identical to Poll, including touch processing and clearing the frame's outputs.
        /// </summary>
        internal void RefreshLayout() { Poll(); }
        /// <summary>
        /// The scaler matches an 800x450 reference with Expand, so the virtual area is never
        /// smaller than the reference in either axis. The root is pivoted at its bottom-left so
        /// control positions start from that corner.
        /// </summary>
        public static TouchHud Create(Game g) {
            var go = new GameObject("TouchHud", typeof(RectTransform));
            var cv = go.AddComponent<Canvas>(); cv.renderMode = RenderMode.ScreenSpaceOverlay; cv.sortingOrder = 12;
            var scaler = go.AddComponent<CanvasScaler>(); scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize; scaler.referenceResolution = new Vector2(800, 450); scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.Expand;
            var hud = go.AddComponent<TouchHud>(); hud.game = g;
            hud.root = UI.Rect(go.transform, "Root"); UI.Fill(hud.root, 0f); hud.root.pivot = Vector2.zero;
            hud.Build(); Instance = hud; return hud;
        }

        // radius is the 800x450 reference size.
        Control Button(string name, float radius, Act act, string text) {
            // The disc fills the rect, the mask is inset by 6% of the radius and clips the icon to
            // a circle without drawing itself, and the ring and texts follow in creation order, so
            // they draw on top.
            var c = new Control { radius = radius, baseRadius = radius, act = act };
            c.rect = UI.Rect(root, name);
            c.rect.anchorMin = c.rect.anchorMax = Vector2.zero;
            c.rect.sizeDelta = Vector2.one * radius * 2;
            c.disc = UI.Image(c.rect, Art.Disc, new Color(.035f, .038f, .045f, .8f), "Disc");
            UI.Fill(c.disc.rectTransform, 0f);
            c.iconMask = UI.Image(c.rect, Art.Disc, Color.white, "IconMask");
            UI.Fill(c.iconMask.rectTransform, radius * .06f);
            c.iconMask.gameObject.AddComponent<Mask>().showMaskGraphic = false;
            c.icon = UI.Image(c.iconMask.rectTransform, null, Color.white, "Icon");
            UI.Fill(c.icon.rectTransform, 0); c.icon.preserveAspect = true; c.icon.enabled = false;
            c.ring = UI.Image(c.rect, Art.Ring, V.A(UI.Brass, .85f), "Ring");
            UI.Fill(c.ring.rectTransform, -2);
            c.cooldown = UI.Text(c.rect, "", Mathf.RoundToInt(radius * 0.55f), UI.Paper, TextAnchor.MiddleCenter);
            UI.Fill(c.cooldown.rectTransform, 0);
            c.label = UI.Text(c.rect, text, 9, UI.Paper, TextAnchor.LowerCenter); UI.Place(c.label.rectTransform, new Vector2(.5f, 0), new Vector2(0, -2), new Vector2(radius * 2 + 20, 14), new Vector2(.5f, 0)); UI.Outlined(c.label, new Color(0, 0, 0, .85f));
            // The controller badge and its label start hidden; Refresh turns them on only when a
            // pad is in use on a compact mobile.
            c.padBadge = UI.Image(c.rect, Art.Pill, Color.white, "ControllerBadge");
            c.padBadge.type = Image.Type.Sliced;
            c.badgeRim = c.padBadge.gameObject.AddComponent<Outline>();
            c.badgeRim.effectDistance = new Vector2(1, -1);
            c.padBadge.gameObject.SetActive(false);
            c.padLabel = UI.Text(c.rect, "", 12, Color.white, TextAnchor.MiddleCenter, true, "ControllerBinding");
            c.padLabel.horizontalOverflow = HorizontalWrapMode.Overflow;
            UI.Outlined(c.padLabel, new Color(0, 0, 0, .45f));
            c.padLabel.gameObject.SetActive(false);
            c.glyph = ButtonGlyph009.Attach(c.padLabel, c.padBadge, c.badgeRim);
            // Drawn controls are not raycast targets; touches are read directly.
            foreach (Graphic g in c.rect.GetComponentsInChildren<Graphic>()) g.raycastTarget = false;
            return c;
        }

        void Build() {
            // The stick art is created before the buttons, so the buttons draw over it.
            stickBase = UI.Image(root, Art.Disc, new Color(.03f, .04f, .05f, .25f), "Stick");
            stickBase.rectTransform.anchorMin = stickBase.rectTransform.anchorMax = Vector2.zero;
            stickBase.rectTransform.sizeDelta = Vector2.one * 110;
            stickKnob = UI.Image(root, Art.Disc, new Color(.8f, .82f, .85f, .3f), "Knob");
            stickKnob.rectTransform.anchorMin = stickKnob.rectTransform.anchorMax = Vector2.zero; stickKnob.rectTransform.sizeDelta = Vector2.one * 36;
            stickBase.raycastTarget = stickKnob.raycastTarget = false;
            fire = Button("Fire", 50, Act.Attack, "FIRE");
            string[] lbl = { "1", "2", "3", "4", "R" };
            Act[] acts = { Act.Skill1, Act.Skill2, Act.Skill3, Act.Skill4, Act.Ultimate };
            // Skill buttons keep the index order that Refresh uses for cooldowns, costs and unlock
            // levels, so acts[i] must stay aligned with the hero's skill slot i.
            for (int i = 0; i < 5; i++) skills[i] = Button("Skill" + i, 28f, acts[i], lbl[i]);
            core = Button("Core", 28, Act.Core, "CORE");
            use = Button("Use", 28, Act.Interact, "USE"); potion = Button("Potion", 28, Act.Potion, "");
            potion.icon.sprite = Art.Item("potion"); potion.icon.enabled = true;
            // The three utility buttons have no icon; their cooldown text doubles as a fixed
            // caption.
            bag = Button("Bag", 16f, Act.Inventory, ""); bag.cooldown.text = "BAG"; bag.cooldown.fontSize = 9;
            tree = Button("Tree", 16f, Act.SkillTree, ""); tree.cooldown.text = "SKILL"; tree.cooldown.fontSize = 8;
            pause = Button("Pause", 16f, Act.Pause, ""); pause.cooldown.text = "II"; pause.cooldown.fontSize = 12;
        }

        /// <summary>
        /// Offsets are reference units measured inward from the safe area's right and bottom edges,
        /// scaled by LayoutScale so spacing grows with the controls.
        /// </summary>
        Vector2 RightBottom(float right, float bottom) {
            return new Vector2(Safe.xMax - right * LayoutScale,
                Safe.yMin + bottom * LayoutScale);
        }
        Vector2 StickHome {
            get { return Safe.position + new Vector2(86, 74) * LayoutScale; }
        }

        void SizeControl(Control c, bool utility = false) {
            // Combat radius in screen pixels is baseRadius times CanvasScale clamped to 0.8..1.05.
            // At canvas scale 0.6, LayoutScale is 0.8/0.6 ≈ 1.33, so a 28-unit skill becomes 37.3
            // units, or 22.4 px. At scale 2, LayoutScale is 1.05/2 = 0.525, giving 14.7 units, or
            // 29.4 px.
            float toVirtual = 1f / CanvasScale;
            // Utility hand icons stay at 22 screen px; combat art shrinks from its world radius.
            c.radius = utility ? 22f * toVirtual : c.baseRadius * LayoutScale;
            c.rect.sizeDelta = Vector2.one * c.radius * 2;
            UI.Fill(c.iconMask.rectTransform, c.radius * .06f);
            UI.Fill(c.icon.rectTransform, c == potion ? c.radius * .14f : 0f);
            UI.Fill(c.ring.rectTransform, -2 * (utility ? toVirtual : LayoutScale));
            // Text sizes are fixed in screen pixels and converted to virtual units, rounding up:
            // at scale 2, 11 px becomes 5.5, then 6 units.
            c.label.fontSize = Mathf.CeilToInt(11 * toVirtual);
            UI.Place(c.label.rectTransform, new Vector2(.5f, 0), new Vector2(0, -2 * toVirtual), new Vector2(c.radius * 2 + 12 * toVirtual, 17 * toVirtual), new Vector2(.5f, 0));
            // Combat cooldown digits are 55% of the on-screen radius but at least 12 px; a 28 px
            // skill gives 15.4, rounded to 15 at scale 1.
            c.cooldown.fontSize = Mathf.RoundToInt((utility ? 11 : Mathf.Max(12, c.radius * CanvasScale * .55f)) * toVirtual);
            c.padLabel.fontSize = Mathf.CeilToInt(12 * toVirtual);
        }

        void PlaceBadge(Control c) {
            float toVirtual = 1f / CanvasScale;
            // A one-character chip is a 20 px square; longer text widens it to the measured text
            // plus 11 px of padding, never narrower than the square.
            float size = 20f * toVirtual;
            string text = c.padLabel.text;
            c.glyph.Mobile(text, c.padLabel.fontSize, toVirtual);
            // Only a glyph or size change re-measures.
            if (text != c.badgeText || c.padLabel.fontSize != c.badgeFont) {
                c.badgeText = text; c.badgeFont = c.padLabel.fontSize;
                c.badgeWidth = c.padLabel.preferredWidth;
            }
            var badge = new Vector2(text.Length == 1 ? size
                : Mathf.Max(size, c.badgeWidth + 11 * toVirtual), size);
            // Vector2 is a value type, so the later reassignment of pivot for long labels leaves
            // anchor centred.
            var pivot = new Vector2(0.5f, 0.5f); var anchor = pivot; Vector2 offset;
            // Utility buttons carry the chip below their centre, bindings of up to two characters
            // sit on the diagonal at 72% of the radius, and longer ones switch to a top pivot with
            // a 2 px offset.
            if (c == bag || c == tree || c == pause)
                offset = new Vector2(0, -c.radius * .55f);
            else if (text.Length <= 2)
                offset = Vector2.one * c.radius * .72f;
            else { pivot = new Vector2(0.5f, 1f); offset = new Vector2(0, 2 * toVirtual); }
            UI.Place(c.padBadge.rectTransform, pivot, offset, badge, anchor);
            // The glyph rect always matches the chip.
            UI.Place(c.padLabel.rectTransform, pivot, offset, badge, anchor);
        }

        void Layout() {
            // Seven slots of (right, bottom) offsets from the safe area's bottom-right, indexed by
            // the hero's HudPosition. For example, slot 0 places a control 96 units in from the
            // safe right edge and 240 up from the safe bottom, before LayoutScale.
            float[,] boards = { { 96, 240 }, { 196, 258 }, { 236, 168 }, { 240, 76 }, { 62, 152 }, { 62, 64 }, { 150, 64 } };
            foreach (Control c in CombatControls()) {
                SizeControl(c);
                // With no hero or a negative slot, the control keeps its previous position but is
                // still resized.
                var position = game.hero?.tree.HudPosition(c.act) ?? -1;
                if (position >= 0)
                    c.rect.anchoredPosition = RightBottom(
                        boards[position, 0], boards[position, 1]);
            }
            SizeControl(use); SizeControl(potion);
            // USE is anchored from the safe bottom-left, above and right of the stick home, while
            // the potion hangs from the bottom-right.
            use.rect.anchoredPosition = Safe.position + new Vector2(140, 160) * LayoutScale;
            potion.rect.anchoredPosition = RightBottom(180, 348);
            float toVirtual = 1f / CanvasScale;
            var utilityControls = new[] { bag, tree, pause };
            // Utility buttons form a left column stepped in screen pixels, not LayoutScale: the
            // third sits 128 + 47*2 = 222 px below the safe top and 30 px in from the left.
            for (int i = 0; i < 3; i++) {
                SizeControl(utilityControls[i], true);
                utilityControls[i].rect.anchoredPosition = new Vector2(
                    Safe.xMin + 30 * toVirtual, Safe.yMax - (128 + 47 * i) * toVirtual);
            }
            stickBase.rectTransform.sizeDelta = Vector2.one * 110 * LayoutScale;
            stickKnob.rectTransform.sizeDelta = Vector2.one * 36 * LayoutScale;
        }

        /// <summary>
        /// Order matters: Begin gives a touch to the first control in this sequence whose hit
        /// radius contains it.
        /// </summary>
        IEnumerable<Control> All() {
            yield return fire;
            foreach (var c in skills) yield return c;
            yield return core; yield return use; yield return potion; yield return bag; yield return tree; yield return pause; }
        IEnumerable<Control> CombatControls() {
            yield return fire;
            foreach (var c in skills) yield return c;
            yield return core;
        }

        /// <summary>
        /// Produces Controls.Touch for the frame as well as showing the overlay. On top of the
        /// Active decision, the overlay needs play mode, a hero and no landscape block.
        /// </summary>
        public void Poll() {
            var ts = Touchscreen.current;
            bool active = Active && game.mode == GameMode.Play && game.hero != null && !Controls.MobileLandscapeBlocked;
            root.gameObject.SetActive(active);
            game.hud.SetCompact(MobileLayout);
            // Every input source is cleared each frame so a stale touch does
            // not keep acting while the hero is behind a menu.
            TouchState t = Controls.Touch;
            t.move = Vector2.zero; t.attacking = false; t.held.Clear();
            // Losing the overlay drops every finger, so a touch held across a menu does not resume
            // steering when play returns.
            if (!active) { moveFinger = aimFinger = -1; fireFingers.Clear(); coreFingers.Clear(); t.aim = Vector2.zero; }
            if (!TouchMovementAvailable) moveFinger = -1;
            stickBase.gameObject.SetActive(active && TouchMovementAvailable); stickKnob.gameObject.SetActive(active && TouchMovementAvailable);
            if (active) Layout();
            if (ts == null) { coreFingers.Clear(); if (active) Refresh(); return; }
            bool saw = false;
            HashSet<int> liveIds = new HashSet<int>();
            foreach (TouchControl touch in ts.touches) {
                // A touch released this frame still counts as seen, but only pressed touches
                // become live fingers.
                if (!touch.press.isPressed && !touch.press.wasReleasedThisFrame) continue;
                saw = true;
                int id = touch.touchId.ReadValue();
                if (!touch.press.isPressed) continue;
                liveIds.Add(id);
                // Converted into root-local space and shifted by rect.min, so p is measured from
                // the root's bottom-left, like the controls' anchoredPositions.
                Vector2 p; RectTransformUtility.ScreenPointToLocalPointInRectangle(root, touch.position.ReadValue(), null, out p); p -= root.rect.min;
                // Touches are still recorded while the overlay is hidden, which lets sawTouch
                // switch automatic mode on.
                if (!active) continue;
                if (touch.press.wasPressedThisFrame) Begin(id, p); else Drag(id, p);
            }
            if (saw) { sawTouch = true; t.lastTouch = Time.unscaledTime; }
            // Fingers whose ID no longer appears as pressed are released here, which ends
            // attacking and aiming once FIRE is lifted.
            if (moveFinger >= 0 && !liveIds.Contains(moveFinger)) moveFinger = -1;
            if (aimFinger >= 0 && !liveIds.Contains(aimFinger)) { aimFinger = -1; t.aim = Vector2.zero; }
            fireFingers.RemoveWhere(f => !liveIds.Contains(f));
            coreFingers.RemoveWhere(f => !liveIds.Contains(f));
            if (Controls.PadDisconnected)
                coreFingers.Clear();
            // A CORE finger holds the action only for a channel core; other cores get just the
            // single press that Begin queued.
            if (active && coreFingers.Count > 0
                && game.hero.CoreConfigured(game.hero.CoreSelected).channel)
                t.held.Add(Act.Core);
            if (fireFingers.Count == 0 && aimFinger < 0) t.aim = Vector2.zero;
            t.attacking = fireFingers.Count > 0;
            if (active) Refresh();
        }

        /// <summary>
        /// A new touch on the compact minimap is ignored. Otherwise it goes to the first non-FIRE
        /// control within reach, using at least a 22 px hit radius for small buttons. Failing that
        /// it goes to FIRE, then becomes the stick if it lands in the left 43% of the root, or the
        /// aim finger elsewhere. USE is untouchable while nothing is near.
        /// </summary>
        void Begin(int id, Vector2 at) {
            Vector2 screen = RectTransformUtility.WorldToScreenPoint(
                null, root.TransformPoint(at + root.rect.min));
            if (game.hud.minimap.ContainsCompactPoint(screen)) return;
            foreach (Control c in All()) {
                if (c == use && game.NearInteractable() == null) continue;
                if (c != fire && Vector2.Distance(at, c.rect.anchoredPosition) > Mathf.Max(22 / CanvasScale, c.radius)) continue;
                // Skipping FIRE here tests it after every other button, so a smaller button
                // overlapping its disc takes the touch.
                if (c == fire) continue;
                Controls.Touch.pressed.Add(c.act);
                if (c == core) coreFingers.Add(id);
                return;
            }
            // FIRE also starts aiming from the touch point, so dragging off it steers attacks.
            if (Vector2.Distance(at, fire.rect.anchoredPosition) < fire.radius) {
                fireFingers.Add(id);
                aimCenter = at; aimFinger = id; return; }
            // A second finger on the left is ignored while the stick is held, and one on the right
            // is ignored while aim is owned.
            if (at.x < Size.x * .43f) {
                if (TouchMovementAvailable && moveFinger < 0) { moveFinger = id; moveCenter = at; }
            }
            else if (aimFinger < 0) { aimFinger = id; aimCenter = at; }
        }

        void Drag(int id, Vector2 at) {
            // Full deflection is 61 reference units. Movement has a 16% dead zone, then rescales
            // the rest to 0..1: a 45.75-unit drag at LayoutScale 1 is 0.75 raw and
            // (0.75-0.16)/0.84 ≈ 0.70 output, while anything under about 9.8 units gives zero.
            float r = 61 * LayoutScale;
            if (id == moveFinger) {
                Vector2 v = Vector2.ClampMagnitude((at - moveCenter) / r, 1);
                Controls.Touch.move = v.magnitude < .16f ? Vector2.zero : v.normalized * Mathf.Clamp01((v.magnitude - .16f) / .84f);
            }
            // Aim has no dead zone and keeps its raw clamped magnitude.
            if (id == aimFinger) Controls.Touch.aim = Vector2.ClampMagnitude((at - aimCenter) / r, 1);
        }

        /// <summary>
        /// Relies on game.hero being set, which Poll's active check guarantees before calling it.
        /// </summary>
        void Refresh() {
            Layout();
            Hero h = game.hero;
            Vector2 stickCenter = moveFinger >= 0 ? moveCenter : StickHome;
            stickBase.rectTransform.anchoredPosition = stickCenter;
            // At full move the knob sits 42 units from the centre, inside the 61-unit deflection
            // radius.
            stickKnob.rectTransform.anchoredPosition = stickCenter + Controls.Touch.move * 42 * LayoutScale;
            // FIRE and skill icons from Art.Ability are reloaded only when the hero kind changes.
            if (iconHero != h.kind) {
                iconHero = h.kind; fire.icon.sprite = Art.Ability(h.kind, 0); fire.icon.enabled = fire.icon.sprite != null; fire.label.text = h.kind == "codebreaker" ? "STRIKE" : "FIRE";
                for (int i = 0; i < 5; i++) { skills[i].icon.sprite = Art.Ability(h.kind, i + 1); skills[i].icon.enabled = skills[i].icon.sprite != null; }
            }
            core.icon.sprite = Art.CoreIcon(h.kind, h.CoreSelected); core.icon.enabled = core.icon.sprite != null;
            core.label.text = h.WhirlwindChanneling ? "SPIN"
                : h.CoreConfigured(h.CoreSelected).channel ? "HOLD" : "CORE";
            core.ring.color = h.WhirlwindChanneling ? V.Hex("f1c26d", 1f) : V.A(UI.Brass, .85f);
            for (int i = 0; i < 5; i++) {
                var c = skills[i];
                c.icon.sprite = SkillHudLayout.Icon(h, c.act); c.icon.enabled = c.icon.sprite != null;
                c.label.text = TouchControlLabel(c.act);
                bool locked = !Hero.SkillUnlocked(h.level, i);
                // A skill is ready only when unlocked and affordable. Its text shows the unlock
                // level when locked, whole seconds rounded up while cooling (2.3 shows 3), nothing
                // when ready, and LOW when off cooldown but short of resource.
                float cd = h.cooldowns[i]; bool ready = !locked && h.resource >= h.CostOf(i);
                c.icon.color = ready ? Color.white : new Color(.4f, .4f, .4f);
                c.cooldown.text = locked ? "LV " + GameData.SkillLevels[i] : (cd > 0 ? Mathf.CeilToInt(cd).ToString() : (ready ? "" : "LOW"));
                c.ring.color = V.A(i == 4 ? V.Hex("ff7a3d", 1f) : UI.Brass, .85f);
            }
            fire.ring.color = V.Hex("ff7a3d", 1f);
            bool near = game.NearInteractable() != null;
            use.rect.gameObject.SetActive(near);
            potion.cooldown.text = ""; potion.label.text = h.potions.ToString();
            // Controller badges appear only on a compact mobile with a controller; a binding that
            // displays as empty keeps the label active but hides the chip.
            bool pad = Controls.CompactMobile && Controls.ControllerConnected;
            foreach (Control c in All()) {
                c.padLabel.gameObject.SetActive(pad);
                c.padLabel.text = pad
                    ? ButtonGlyph009.Display(Controls.PadLabel(h.tree.ControlFor(c.act)))
                    : "";
                c.padBadge.gameObject.SetActive(pad && c.padLabel.text.Length > 0);
                if (pad) PlaceBadge(c);
                // Utility captions move up 7 px while a badge sits below them.
                if (c == bag || c == tree || c == pause) UI.Place(c.cooldown.rectTransform, new Vector2(.5f, .5f), new Vector2(0, pad ? 7 * (1f / CanvasScale) : 0), new Vector2(c.radius * 2, 16 * (1f / CanvasScale)), new Vector2(.5f, .5f));
            }
        }

        /// <summary>
        /// Short labels for the skill and core buttons; any other action gets an empty label.
        /// </summary>
        static string TouchControlLabel(Act control) {
            switch (control) {
                case Act.Skill1: return "1";
                case Act.Skill2: return "2";
                case Act.Skill3: return "3";
                case Act.Skill4: return "4";
                case Act.Ultimate: return "R";
                case Act.Core: return "CORE";
                case Act.Attack: return "BASIC";
                default: return "";
            }
        }

        /// <summary>
        /// Clearing held here stops a channelled core from staying held if the component is
        /// disabled mid-hold.
        /// </summary>
        void OnDisable() { coreFingers.Clear(); Controls.Touch.held.Clear(); }

        /// <summary>
        /// Drops every finger and all touch outputs, including queued presses that Poll itself
        /// never clears, and stamps lastTouch with the current time, as a seen touch does.
        /// </summary>
        internal void CancelOrientationGesture() {
            moveFinger = aimFinger = -1;
            fireFingers.Clear(); coreFingers.Clear();
            Controls.Touch.move = Controls.Touch.aim = Vector2.zero;
            Controls.Touch.attacking = false;
            Controls.Touch.held.Clear(); Controls.Touch.pressed.Clear();
            Controls.Touch.lastTouch = Time.unscaledTime;
        }
    }
}
