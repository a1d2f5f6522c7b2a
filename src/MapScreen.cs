/*
 * Builds and runs a full-screen pause map. Create takes the world raster and marker list from
 * MapData, then Build lays out a safe-area panel with a title, a clipped map view, marker badges
 * with pins and leader lines, a places list, a legend and six control buttons. Zoom, pan and the
 * selected marker are fields shared by every input path: drags and scrolls through MapDragSurface,
 * two-finger pinch, gamepad stick and triggers, and the buttons. Each path goes through SetZoom,
 * Pan, Fit or SelectMarker, and each of those ends in ApplyView, which clamps pan and places the
 * badges. Update rebuilds the layout when the root size or safe area changes, and Back hides the
 * screen, then resumes play or reopens the pause menu.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.InputSystem;

namespace SeltaVik {
    // Compact world-map screen. Uses the measured raster from MapData, while
    // native RectTransforms and Text own the actual UI.
    public class MapScreen : MonoBehaviour {
        /// <summary>
        /// Read for the pause-mode check, the hero's facing, the places title and where Back
        /// returns to.
        /// </summary>
        Game game;
        /// <summary>
        /// root is the full-screen rect from Create and survives rebuilds; safe and everything
        /// under it is destroyed and recreated by each Build.
        /// </summary>
        RectTransform root, safe, panel, view, mapRoot, placesPanel;
        Text selection, zoomText;
        /// <summary>
        /// The texture is released in OnDestroy along with the screen.
        /// </summary>
        MapData.Raster raster;
        List<MapData.Marker> markers;
        /// <summary>
        /// These three lists run parallel to markers: entry i in each belongs to markers[i], and
        /// ApplyView indexes them together.
        /// </summary>
        readonly List<RectTransform> markerViews = new List<RectTransform>();
        readonly List<Image> markerPins = new List<Image>();
        readonly List<Image> markerLines = new List<Image>();
        internal readonly List<Image> MarkerSymbols = new List<Image>();
        internal readonly List<Image> PlaceSymbols = new List<Image>();
        internal readonly List<Image> LegendSymbols = new List<Image>();
        internal readonly List<Text> LegendLabels = new List<Text>();
        /// <summary>
        /// Rectangles already claimed during one ApplyView pass, handed to MapMarkerLayout.Place so
        /// badges avoid each other.
        /// </summary>
        readonly List<Rect> occupied = new List<Rect>();
        internal readonly List<Rect> VisibleBadgeBounds = new List<Rect>();
        ScrollRect placesScroll;
        internal readonly List<string> LegendGlyphs = new List<string>();
        /// <summary>
        /// lastSize and lastSafe are snapshots from the last Build that Update compares to trigger
        /// a rebuild; pan offsets the map centre from the view centre in view-local units.
        /// </summary>
        Vector2 lastSize, pan;
        Rect lastSafe;
        /// <summary>
        /// unit scales design sizes; fit maps raster pixels to view units at zoom 1; zoom stays
        /// within 1 to 8; pinchDistance is 0 when no pinch is in progress.
        /// </summary>
        float unit = 1f, fit, zoom = 1f, pinchDistance;
        /// <summary>
        /// -1 means nothing selected; the index survives rebuilds so the selection is restored.
        /// </summary>
        int selectedMarker = -1;
        bool compact, placesOpen;
        /// <summary>
        /// Chooses whether Back resumes play or shows the pause menu.
        /// </summary>
        internal bool ReturnToPlay { get; set; }
        /// <summary>
        /// True when the legend rows would leave the map view under 80 units; those entries are
        /// then left undrawn.
        /// </summary>
        internal bool LegendInPlaces { get; private set; }

        /// <summary>
        /// Set by Create and cleared by Back or OnDestroy only when it still points at this screen.
        /// </summary>
        public static MapScreen Active { get; private set; }

        /// <summary>
        /// With unit 1.5, S(14) gives 21.
        /// </summary>
        float S(float value) { return value * unit; }
        /// <summary>
        /// With unit 1.2, Font(15) gives 18.
        /// </summary>
        int Font(float value) {
            return Mathf.RoundToInt(S(value));
        }
        internal RectTransform SafePanel { get { return panel; } }
        internal MapData.Raster Geometry { get { return raster; } }
        internal IReadOnlyList<MapData.Marker> Markers { get { return markers; } }
        internal float Zoom { get { return zoom; } }
        // The BACK control, which closes the map.
        internal Button CloseButton { get; private set; }
        /// <summary>
        /// Recomputed on every read by scanning all markers.
        /// </summary>
        internal int VendorMarkerCount {
            get {
                var count = 0;
                foreach (var marker in markers) if (marker.style.vendor) count++;
                return count;
            }
        }
        internal int ServiceMarkerCount {
            get {
                var count = 0;
                // Markers without a source are skipped rather than counted.
                foreach (var marker in markers) if (marker.source != null && marker.source.kind == "service") count++;
                return count;
            }
        }

        /// <summary>
        /// game, root, raster and markers must all be assigned before Build, which reads each of
        /// them.
        /// </summary>
        public static MapScreen Create(Game game, Transform parent) {
            var rt = UI.Rect(parent, "FullMap"); UI.Fill(rt);
            var screen = rt.gameObject.AddComponent<MapScreen>();
            screen.game = game; screen.root = rt; Active = screen;
            screen.raster = MapData.FullRaster(game.world);
            screen.markers = MapData.Markers(game);
            screen.Build();
            return screen;
        }

        /// <summary>
        /// Anchors and pivots at the parent's top-left, with x to the right and y downward: At(rt,
        /// 14, 10, w, h) puts rt's corner 14 right of and 10 below the parent's corner.
        /// </summary>
        static RectTransform At(RectTransform rt, float x, float y, float width, float height) {
            return UI.Place(rt, new Vector2(0, 1), new Vector2(x, -y), new Vector2(width, height), new Vector2(0, 1));
        }
        Text Label(Transform parent, string value, float x, float y, float width, float height, int size,
            Color color, string name, bool heading = false) {
            var t = UI.Text(parent, value, Font(size), color, TextAnchor.UpperLeft, heading, name);
            At(t.rectTransform, x, y, width, height);
            return t;
        }

        /// <summary>
        /// Tears down the previous safe-area tree and rebuilds the whole layout; Create calls it
        /// once and Update again after a resize.
        /// </summary>
        void Build() {
            // Destroy only takes effect at the end of the frame, so the old tree is hidden first
            // to keep it from showing beside the new one.
            if (safe != null) { safe.gameObject.SetActive(false); Destroy(safe.gameObject); }
            // Clearing keeps the per-marker and legend lists aligned with what this pass creates.
            markerViews.Clear();
            markerPins.Clear();
            markerLines.Clear();
            LegendGlyphs.Clear();
            MarkerSymbols.Clear();
            PlaceSymbols.Clear();
            LegendSymbols.Clear();
            LegendLabels.Clear();
            lastSize = root.rect.size;
            lastSafe = Screen.safeArea;
            // A canvas scale of 0.6 gives .9 / .6 = 1.5; a scale of 1 gives 0.9, raised to 1, so
            // sizes never shrink below design size; the .01 floor avoids dividing by zero.
            unit = Mathf.Max(1, .9f / Mathf.Max(.01f, root.GetComponentInParent<Canvas>().scaleFactor));
            // Standalone screen scripts reuse their assigned root. Reuse its
            // dim layer so repeated opens and resize rebuilds do not stack a
            // second backdrop over the map tools.
            if (root.Find("Dim") == null) {
                Image dim = UI.Image(root, Art.Square, new Color(.005f, .009f, .018f, .95f), "Dim", true);
                UI.Fill(dim.rectTransform);
            }
            safe = UI.Rect(root, "SafeArea"); UI.Fill(safe);
            // Anchors are the safe area as fractions of the screen; Max(1, ...) guards a
            // zero-sized screen.
            safe.anchorMin = new Vector2(lastSafe.xMin / Mathf.Max(1, Screen.width), lastSafe.yMin / Mathf.Max(1, Screen.height));
            safe.anchorMax = new Vector2(lastSafe.xMax / Mathf.Max(1, Screen.width), lastSafe.yMax / Mathf.Max(1, Screen.height));
            safe.offsetMin = safe.offsetMax = Vector2.zero;
            // Rebuilds are commonly requested from controller callbacks. Force
            // the replacement safe-area owner to resolve before reading its
            // rectangle; otherwise menus can keep a stale 0x0 layout
            // (BUG-GLOBAL-06).
            Canvas.ForceUpdateCanvases();
            // The panel is at most 1440 by 930 design units and keeps an 8-unit margin on each
            // side of the safe area.
            float width = Mathf.Min(S(1440), safe.rect.width - S(16));
            float height = Mathf.Min(S(930), safe.rect.height - S(16));
            // Compact means a screen under 1000 pixels wide or a panel under 1020 units, and it
            // drops the side rail.
            compact = Screen.width < 1000 || width < S(1020);
            panel = UI.PanelBox(safe, new Color(.025f, .030f, .043f, .99f), "MapPanel").rectTransform;
            UI.Place(panel, new Vector2(.5f, .5f), Vector2.zero, new Vector2(width, height));
            var title = Label(panel, MapData.Title(game).ToUpperInvariant() + " / MAP", S(14), S(10), width - S(28), S(34), compact ? 23 : 27, UI.Gold, "MapTitle", true);
            // The title is re-placed at its preferred height so a wrapped title pushes the help
            // line and the map down.
            float titleHeight = Mathf.Max(S(30), title.preferredHeight);
            At(title.rectTransform, S(14), S(10), width - S(28), titleHeight);
            // Key hints appear only on the wide layout without a gamepad.
            string hint = !compact && !Controls.UsingPhysicalPad
                ? " • " + PcBindings.BindingText(Act.Map) + " / Esc: close" : "";
            var help = Label(panel, "All routes visible • Drag to pan • Scroll / pinch to zoom" + hint, S(14), S(18) + titleHeight,
                width - S(28), S(34), 15, UI.Muted, "MapHelp");
            // top is the y at which the map view and the side rail begin.
            float top = S(28) + titleHeight + Mathf.Max(S(22), help.preferredHeight);

            var legend = MapData.LegendStyles(markers);
            // Under 540 wide gives 2 columns; compact and either portrait or under 660 gives 3;
            // otherwise 4.
            int columns = (width < S(540)) ? 2 : (compact && (Screen.height >= Screen.width || width < S(660)) ? 3 : 4);
            // Seven legend entries in 3 columns give ceil(2.33) = 3 rows, 84 units tall at unit 1.
            int rows = Mathf.CeilToInt(legend.Count / (float)columns);
            float entryHeight = S(28), legendHeight = rows * entryHeight;
            // 114 units hold the selection line and the control row; the legend rows sit between
            // them.
            float footerHeight = S(114) + legendHeight;
            LegendInPlaces = height - top - footerHeight < S(80);
            if (LegendInPlaces) { legendHeight = 0; footerHeight = S(114); }
            float panelHeight = Mathf.Max(S(80), height - top - footerHeight);
            // The rail takes up to 350 units or 28% of the width, and none at all in compact mode.
            float railWidth = compact ? 0 : Mathf.Min(S(350), width * .28f);
            float viewWidth = width - S(28) - (compact ? 0 : railWidth + S(12));
            view = At(UI.PanelBox(panel, new Color(.013f, .023f, .031f, .96f), "MapView").rectTransform, S(14), top, viewWidth, panelHeight);
            // The mask clips the map and badges to the view; the drag surface makes empty map
            // areas pannable.
            view.gameObject.AddComponent<RectMask2D>();
            view.gameObject.AddComponent<MapDragSurface>().screen = this;
            mapRoot = UI.Rect(view, "Geometry");
            // With centred anchors and pivot, anchoredPosition equals pan measured from the view
            // centre.
            mapRoot.anchorMin = mapRoot.anchorMax = new Vector2(.5f, .5f);
            mapRoot.pivot = new Vector2(.5f, .5f);
            var img = mapRoot.gameObject.AddComponent<RawImage>();
            // The map image ignores raycasts so presses fall through to the view's drag surface.
            img.texture = raster.texture; img.raycastTarget = false;

            // For each marker the leader line, pin and badge button are created in that order;
            // index is copied per iteration so each click handler selects its own marker.
            for (int i = 0; i < markers.Count; i++) {
                int index = i; var marker = markers[i];
                var lineImage = UI.Image(view, Art.Square, V.A(marker.style.color, .65f), "MapLeader:" + marker.id, false);
                lineImage.rectTransform.anchorMin = lineImage.rectTransform.anchorMax = Vector2.one * .5f;
                // The pivot sits at the line's left end so rotating it swings it out from the pin.
                lineImage.rectTransform.pivot = new Vector2(0, .5f);
                markerLines.Add(lineImage);
                var pin = UI.Image(view, Art.Disc, marker.style.color, "MapPin:" + marker.id, false);
                pin.rectTransform.sizeDelta = Vector2.one * S(5);
                markerPins.Add(pin);
                var btn = UI.Button(view, "", () => SelectMarker(index, false), Font(13), "MapMarker:" + marker.id);
                var rt = (RectTransform)btn.transform; rt.anchorMin = rt.anchorMax = Vector2.one * .5f;
                // The player badge is 32 units and every other badge 30.
                rt.pivot = Vector2.one * .5f; rt.sizeDelta = Vector2.one * S(marker.id == "player" ? 32 : 30);
                var image = btn.GetComponent<Image>();
                btn.GetComponent<Outline>().enabled = false;
                var badge = MapMarkerArt.Decorate(image, marker.style);
                MarkerSymbols.Add(badge.symbol);
                // The player's badge symbol is rotated to match the hero's facing.
                if (marker.id == "player" && game.hero != null)
                    badge.symbol.rectTransform.localRotation = Quaternion.Euler(0, 0, V.Angle(game.hero.facing) * Mathf.Rad2Deg);
                var colors = btn.colors;
                colors.normalColor = new Color(.045f, .058f, .078f, .99f);
                Color territory = new Color(.16f, .19f, .24f, 1);
                colors.selectedColor = territory;
                colors.highlightedColor = territory;
                colors.pressedColor = new Color(.24f, .27f, .33f, 1);
                btn.colors = colors;
                // The button label is hidden; the badge art from Decorate is what shows.
                btn.GetComponentInChildren<Text>().gameObject.SetActive(false);
                // Drags that start on a badge still pan the map instead of being lost to the
                // button.
                btn.gameObject.AddComponent<MapDragSurface>().screen = this;
                markerViews.Add(rt);
            }

            // In compact mode the places list covers the map from top to just above the controls
            // and stays hidden until toggled; otherwise it is a rail to the right of the view.
            BuildPlaces(compact ? S(14) : width - S(14) - railWidth, top, compact ? viewWidth : railWidth,
                compact ? height - top - S(72) : panelHeight);
            selection = Label(panel, "Select a marker or choose a named place.", S(14), top + panelHeight + S(6), width - S(28), S(34), 16, UI.Paper, "MapSelection");
            selection.verticalOverflow = VerticalWrapMode.Truncate;

            var legendWidth = (width - S(28)) / columns;
            for (int i = 0; i < legend.Count; i++) {
                var entry = legend[i]; LegendGlyphs.Add(entry.glyph);
                // The glyph is recorded before the skip, so LegendGlyphs lists the full legend
                // even when nothing is drawn.
                if (LegendInPlaces) continue;
                // Entry 5 with 4 columns lands in column 1 of row 1.
                var x = S(14) + (i % columns) * legendWidth;
                var y = top + panelHeight + S(42) + (i / columns) * entryHeight;
                var symbol = UI.Image(panel, MapMarkerArt.Icon(entry.symbol), entry.color, "MapLegendSymbol:" + entry.glyph, false);
                At(symbol.rectTransform, x, y + S(2), S(18), S(18));
                LegendSymbols.Add(symbol);
                var label = Label(panel, MapData.LegendName(entry), x + S(24), y, legendWidth - S(30), S(24), 14, UI.Paper, "MapLegend:" + entry.glyph);
                label.verticalOverflow = VerticalWrapMode.Truncate;
                LegendLabels.Add(label);
            }
            // Keeps a compact places overlay that was open before a rebuild above the legend drawn
            // after it.
            if (compact && placesOpen) placesPanel.SetAsLastSibling();

            float controlY = height - S(60), gap = S(6);
            // Six equal buttons share the width left after five gaps.
            float controlWidth = (width - S(28) - gap * 5) / 6;
            string[] controls = { "−", "+", "FIT", "YOU", compact ? "PLACES" : "FOCUS", "BACK" };
            // Actions line up with the labels by index; YOU selects and centres marker 0.
            System.Action[] actions = { () => SetZoom(zoom / 1.4f), () => SetZoom(zoom * 1.4f), Fit,
                () => SelectMarker(0, true), TogglePlaces, Back };
            Button last = null;
            for (int i = 0; i < controls.Length; i++) {
                var button = UI.Button(panel, controls[i], actions[i], Font(compact ? 14 : 17), "MapControl:" + controls[i]);
                At((RectTransform)button.transform, S(14) + i * (controlWidth + gap), controlY, controlWidth, S(50));
                // The last button, BACK, is stored as CloseButton and becomes the gamepad's first
                // focus.
                if (i == controls.Length - 1) last = CloseButton = button;
            }
            zoomText = Label(view, "", S(8), S(6), S(100), S(24), 13, UI.Muted, "ZoomLabel");
            zoomText.raycastTarget = false;

            // Layout is forced so view.rect holds its final size before fit is computed.
            Canvas.ForceUpdateCanvases();
            // A view of 840 by 600 with a 400 by 200 texture gives min(800/400, 560/200) = 2.
            fit = Mathf.Min((view.rect.width - S(40)) / raster.texture.width, (view.rect.height - S(40)) / raster.texture.height);
            // A rebuild restores the previous selection without re-centring.
            if (selectedMarker >= 0 && selectedMarker < markers.Count) SelectMarker(selectedMarker, false);
            ApplyView();
            if (Controls.UsingPhysicalPad && last)
                EventSystem.current?.SetSelectedGameObject(last.gameObject);
        }

        /// <summary>
        /// Lists every marker as a button in a vertically scrolling column, inside the rail or the
        /// compact overlay.
        /// </summary>
        void BuildPlaces(float x, float y, float width, float height) {
            placesPanel = UI.PanelBox(panel, new Color(.028f, .038f, .052f, .995f), "Places").rectTransform;
            At(placesPanel, x, y, width, height);
            Label(placesPanel, game.InHaven ? "SERVICES & PLACES" : "OBJECTIVES & EXITS", S(12), S(8), width - S(24), S(28), 18, UI.Gold, "PlacesTitle", true);
            var viewport = UI.Rect(placesPanel, "PlacesView");
            viewport.gameObject.AddComponent<RectMask2D>();
            At(viewport, S(8), S(42), width - S(16), height - S(50));
            // A transparent image gives the viewport a raycast target so scrolling works between
            // rows.
            UI.Fill(UI.Image(viewport, Art.Square, Color.clear, "ScrollHit", true).rectTransform);
            var content = UI.Rect(viewport, "Content");
            // Content stretches to the viewport's width and hangs from its top, so rows placed by
            // At stack downward.
            content.anchorMin = new Vector2(0, 1); content.anchorMax = new Vector2(1, 1);
            content.pivot = new Vector2(0, 1); content.anchoredPosition = Vector2.zero;
            var scroll = viewport.gameObject.AddComponent<ScrollRect>();
            placesScroll = scroll;
            scroll.content = content; scroll.viewport = viewport; scroll.horizontal = false; scroll.vertical = true;
            scroll.movementType = ScrollRect.MovementType.Clamped; scroll.scrollSensitivity = S(36);
            float contentHeight = 0;
            // Each row is 76 units (compact) or 88, plus a 6-unit gap; contentHeight sums them for
            // the scroll range.
            for (int i = 0; i < markers.Count; i++) {
                int index = i; var marker = markers[i];
                var button = UI.Button(content, "", () => {
                    SelectMarker(index, true);
                    // In compact mode picking a place closes the overlay so the centred map is
                    // visible.
                    if (compact) { placesOpen = false; placesPanel.gameObject.SetActive(false); }
                }, Font(15), "Place:" + marker.id);
                float h = S(compact ? 76 : 88);
                At((RectTransform)button.transform, S(4), contentHeight, width - S(24), h);
                var glyph = UI.Image(button.transform, MapMarkerArt.Plate, new Color(.045f, .058f, .078f, .99f), "PlaceGlyph", false);
                At(glyph.rectTransform, S(7), S(10), S(28), S(28));
                PlaceSymbols.Add(MapMarkerArt.Decorate(glyph, marker.style).symbol);
                var name = Label(button.transform, marker.title, S(40), S(6), width - S(72), S(46), 15, UI.Paper, "PlaceName");
                name.verticalOverflow = VerticalWrapMode.Truncate;
                var category = Label(button.transform, marker.style.category, S(40), h - S(25), width - S(72), S(22), 13, marker.style.color, "PlaceCategory");
                category.verticalOverflow = VerticalWrapMode.Truncate;
                contentHeight += h + S(6);
            }
            content.sizeDelta = new Vector2(0, contentHeight);
            placesPanel.gameObject.SetActive(!compact || placesOpen);
        }

        void Update() {
            // While blocked, scroll inertia stops and the pinch resets so no jump follows on
            // resume.
            if (Controls.MobileLandscapeBlocked) {
                placesScroll?.StopMovement();
                pinchDistance = 0;
                return;
            }
            // The map reacts to input only while the game is paused.
            if (game == null || game.mode != GameMode.Pause) return;
            if (lastSize != root.rect.size || lastSafe != Screen.safeArea) Build();
            var selected = EventSystem.current?.currentSelectedGameObject;
            // Keeps the gamepad-selected place row on screen: with a 300-unit viewport at offset
            // 0, a row at 340 and 88 tall ends at 428, so the content moves to 128.
            if (Controls.UsingPhysicalPad && placesScroll != null && selected != null
                && selected.transform.IsChildOf(placesScroll.content)) {
                RectTransform item = (RectTransform)selected.transform;
                float top = -item.anchoredPosition.y, bottom = top + item.rect.height;
                float viewTop = placesScroll.content.anchoredPosition.y;
                if (top < viewTop) placesScroll.content.anchoredPosition = new Vector2(0, top);
                else if (bottom > viewTop + placesScroll.viewport.rect.height)
                    placesScroll.content.anchoredPosition = new Vector2(0, bottom - placesScroll.viewport.rect.height);
            }
            if (Touchscreen.current != null) {
                // Only the first two pressed touches are considered.
                var touches = new List<UnityEngine.InputSystem.Controls.TouchControl>();
                foreach (var t in Touchscreen.current.touches) {
                    if (t.press.isPressed) { touches.Add(t); if (touches.Count == 2) break; }
                }
                if (touches.Count >= 2) {
                    Vector2 a = touches[0].position.ReadValue();
                    Vector2 b = touches[1].position.ReadValue();
                    if (RectTransformUtility.RectangleContainsScreenPoint(view, a) &&
                        RectTransformUtility.RectangleContainsScreenPoint(view, b)) {
                        float distance = Vector2.Distance(a, b);
                        // A spread growing from 200 to 300 multiplies zoom by 1.5; the first frame
                        // of a pinch only records the distance.
                        if (pinchDistance > 1) SetZoom(zoom * distance / pinchDistance);
                        pinchDistance = distance;
                    }
                } else pinchDistance = 0;
            }
            var pad = Controls.UsingPhysicalPad ? Controls.ActivePad : null;
            if (pad != null) {
                Vector2 stick = pad.leftStick.ReadValue();
                // Full deflection pans 380 design units per second; unscaled time is used because
                // the game is paused.
                if (stick.sqrMagnitude > .05f) Pan(stick * S(380) * Time.unscaledDeltaTime);
                float zoomAxis = pad.rightTrigger.ReadValue() - pad.leftTrigger.ReadValue();
                // Holding one trigger fully for a second multiplies zoom by e; the other trigger
                // divides by it.
                if (Mathf.Abs(zoomAxis) > .1f) SetZoom(zoom * Mathf.Exp(zoomAxis * Time.unscaledDeltaTime));
            }
        }

        /// <summary>
        /// Returns true when it consumed this frame's map-close or fit input.
        /// </summary>
        public bool HandleControllerInput() {
            if (Controls.MobileLandscapeBlocked) return false;
            if (!isActiveAndEnabled || game.mode != GameMode.Pause) return false;
            var pad = Controls.UsingPhysicalPad ? Controls.ActivePad : null;
            var keyboard = Keyboard.current;
            if (Controls.Pressed(Act.Map) || (pad != null && (pad.buttonEast.wasPressedThisFrame || pad.selectButton.wasPressedThisFrame))
                || (keyboard != null && keyboard.escapeKey.wasPressedThisFrame)) { Back(); return true; }
            if (pad != null && pad.buttonNorth.wasPressedThisFrame) { Fit(); return true; }
            return false;
        }

        /// <summary>
        /// The wide layout always shows the list, so the button moves gamepad focus to the first
        /// place instead of toggling it.
        /// </summary>
        void TogglePlaces() {
            if (!compact) {
                var first = placesPanel.GetComponentInChildren<Button>();
                if (first) EventSystem.current?.SetSelectedGameObject(first.gameObject);
                return;
            }
            placesOpen = !placesOpen;
            placesPanel.gameObject.SetActive(placesOpen);
            if (placesOpen) placesPanel.SetAsLastSibling();
        }

        /// <summary>
        /// Out-of-range indices are ignored. With centring, a 400 by 200 raster, marker pixel (300,
        /// 100), fit 2 and zoom 1.6 give pan (-320, 0), which puts the marker at the view centre
        /// before ApplyView clamps it.
        /// </summary>
        internal void SelectMarker(int index, bool center) {
            if (index < 0 || index >= markers.Count) return;
            selectedMarker = index;
            var marker = markers[index];
            selection.text = marker.title + " • " + marker.style.category;
            if (center) {
                zoom = Mathf.Max(zoom, 1.6f);
                pan = -(raster.Pixel(marker.position) - new Vector2(raster.texture.width, raster.texture.height) * .5f) * fit * zoom;
            }
            ApplyView();
        }
        /// <summary>
        /// Scaling pan by the zoom ratio keeps the point at the view centre fixed: zoom 2 to 4
        /// turns pan (50, 0) into (100, 0).
        /// </summary>
        internal void SetZoom(float value) {
            float next = Mathf.Clamp(value, 1, 8);
            pan *= next / Mathf.Max(.01f, zoom);
            zoom = next; ApplyView();
        }
        internal void Pan(Vector2 delta) { pan += delta; ApplyView(); }
        internal void Fit() { zoom = 1; pan = Vector2.zero; ApplyView(); }

        /// <summary>
        /// Sizes the map, clamps pan so at least 48 units of map stay inside the view, then places
        /// each badge. For example, an 800-wide map in a 600-wide view allows pan.x within ±652.
        /// </summary>
        void ApplyView() {
            if (mapRoot == null || raster == null) return;
            var size = new Vector2(raster.texture.width, raster.texture.height) * fit * zoom;
            var margin = Vector2.Max(Vector2.zero, (size + view.rect.size) * .5f - Vector2.one * S(48));
            pan = new Vector2(Mathf.Clamp(pan.x, -margin.x, margin.x), Mathf.Clamp(pan.y, -margin.y, margin.y));
            mapRoot.sizeDelta = size; mapRoot.anchoredPosition = pan;
            occupied.Clear(); VisibleBadgeBounds.Clear();
            // Badges must fit inside the view inset by 6 units.
            var viewport = new Rect(-view.rect.width * .5f + S(6), -view.rect.height * .5f + S(6), view.rect.width - S(12), view.rect.height - S(12));
            // Reserve the zoom label's corner so marker badges are not placed over it.
            occupied.Add(new Rect(viewport.xMin, viewport.yMax - S(26), S(110), S(26)));
            for (int i = 0; i < markers.Count; i++) {
                // Same raster-to-view mapping as SelectMarker uses for centring.
                var point = pan + (raster.Pixel(markers[i].position) - new Vector2(raster.texture.width, raster.texture.height) * .5f) * fit * zoom;
                var finalScale = i == selectedMarker ? 1.16f : 1;
                var radius = markerViews[i].sizeDelta.x * finalScale * .5f;
                // Markers outside the view, or ones Place reports it could not place, are hidden
                // together with their pins.
                Vector2 placed = point; bool placedMarker = viewport.Contains(point)
                    && MapMarkerLayout.Place(point, viewport, radius, S(4), occupied, out placed);
                markerViews[i].gameObject.SetActive(placedMarker);
                markerPins[i].gameObject.SetActive(placedMarker);
                markerLines[i].gameObject.SetActive(false);
                if (placedMarker) {
                    markerViews[i].anchoredPosition = placed;
                    markerViews[i].localScale = Vector3.one * finalScale;
                    // The pin stays on the true map point while the badge may be pushed aside; a
                    // push of more than 3 units draws the leader line.
                    markerPins[i].rectTransform.anchoredPosition = point;
                    VisibleBadgeBounds.Add(MapMarkerLayout.Bounds(placed, radius, 0));
                    var offset = placed - point;
                    markerLines[i].gameObject.SetActive(offset.sqrMagnitude > S(3) * S(3));
                    markerLines[i].rectTransform.anchoredPosition = point;
                    // The line's length is the push distance, and it is rotated to point at the
                    // badge.
                    markerLines[i].rectTransform.sizeDelta = new Vector2(offset.magnitude, S(1.2f));
                    markerLines[i].rectTransform.localRotation = Quaternion.Euler(0, 0, Mathf.Atan2(offset.y, offset.x) * Mathf.Rad2Deg);
                }
            }
            // Moves leader lines and pins just above the map geometry and below the badges.
            for (int i = 0; i < markerLines.Count; i++) {
                markerLines[i].transform.SetSiblingIndex(1);
                markerPins[i].transform.SetSiblingIndex(2);
            }
            if (selectedMarker >= 0 && selectedMarker < markerViews.Count) markerViews[selectedMarker].SetAsLastSibling();
            // Marker 0 is raised last, so it draws above even the selected badge.
            if (markerViews.Count > 0) markerViews[0].SetAsLastSibling();
            if (zoomText != null) zoomText.text = Mathf.RoundToInt(zoom * 100) + "%";
        }
        /// <summary>
        /// The screen is only hidden, so the same root can be shown and rebuilt again.
        /// </summary>
        void Back() {
            if (Active == this) Active = null;
            root.gameObject.SetActive(false);
            if (ReturnToPlay) game.Resume(); else game.ShowPause();
        }
        void OnDestroy() {
            if (Active == this) Active = null;
            if (raster != null && raster.texture != null) Destroy(raster.texture);
        }

        public class MapDragSurface : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler, IScrollHandler {
            public MapScreen screen;
            Vector2 previous;
            public void OnBeginDrag(PointerEventData data) {
                // A drag must not count as a click when the pointer is released over a badge.
                data.eligibleForClick = false;
                // The start point is stored in view-local units so Pan receives view-space deltas.
                RectTransformUtility.ScreenPointToLocalPointInRectangle(screen.view, data.position, data.pressEventCamera, out previous);
            }
            public void OnDrag(PointerEventData data) {
                // Dragging is ignored while a two-finger pinch is running so the map does not also
                // pan.
                if (screen.pinchDistance > 0) return;
                RectTransformUtility.ScreenPointToLocalPointInRectangle(screen.view, data.position, data.pressEventCamera, out Vector2 point);
                screen.Pan(point - previous); previous = point;
            }
            public void OnEndDrag(PointerEventData data) { }
            /// <summary>
            /// Each scroll step multiplies zoom by 1.15; scrolling up zooms in and scrolling down
            /// zooms out.
            /// </summary>
            public void OnScroll(PointerEventData data) { screen.SetZoom(screen.zoom * Mathf.Pow(1.15f, data.scrollDelta.y)); }
        }
    }
}
