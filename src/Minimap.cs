/*
 * Draws a round minimap of the explored world, with markers for the player, the objective, the
 * portal, enemies, optional pickups and service pickups, plus a title and legends. Create builds
 * the UI hierarchy once, and Build must run before Refresh or SetCompact touch any of its fields.
 * Each Refresh recreates the texture when the world object changes and repaints only when the
 * world's explored revision changes. It then pans the map image so the hero sits at the disc
 * centre and lays out the pooled marker images. Service badges are placed last, around the
 * rectangles already taken by the player, objective and portal, and they drive the haven legend
 * and the panel frame height.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace SeltaVik {
    // Corner overworld map. It paints explored ground and keeps what was
    // visited. Kept at a constant px-per-world-unit ratio regardless of map size.
    public class Minimap : MonoBehaviour, ICanvasRaycastFilter {
        /// <summary>
        /// Texels per world unit. For a 30×30 world Rebuild makes a texture (60·48/12)+4 = 244
        /// texels wide and (60·24/12)+4 = 124 tall.
        /// </summary>
        private const float Scale = 1f / 12f;   // px per world unit
        /// <summary>
        /// Each texel is shown this many UI pixels wide, so the map image is 1.7 times the texture
        /// size.
        /// </summary>
        private const float Zoom = 1.7f;   // overview scale
        private const float Radius = 98f;  // inside the round bezel

        private Game game;
        private Texture2D texture;
        private Color32[] pixels;
        /// <summary>
        /// The world the texture was sized for; a different world object forces Rebuild.
        /// </summary>
        private World builtFor;
        /// <summary>
        /// One flag per tile, indexed gx + gy·width, so each tile is painted once and skipped from
        /// then on.
        /// </summary>
        private bool[] painted;
        /// <summary>
        /// Starts at -1 so the first Refresh always paints.
        /// </summary>
        private int revision = -1;
        private RectTransform viewport;     // masks the map into a round aperture
        private RectTransform content;      // the map image itself, panned under the mask
        private RawImage map;
        private Text title;
        private Image player, objective, portal;
        private readonly List<Image> dots = new List<Image>();
        private readonly List<Image> optionalMarks019 = new List<Image>();
        private Image ringFrame;
        private RectTransform panelFrame;
        private Text serviceLegend, combatLegend;
        private readonly List<ServiceMark> services = new List<ServiceMark>();
        private readonly List<Rect> servicePositions = new List<Rect>();
        /// <summary>
        /// Last legend text the service legend was built from; clearing it forces a rebuild on the
        /// next refresh.
        /// </summary>
        private string legendSignature = "";
        internal readonly List<Rect> ServiceBadgeBounds = new List<Rect>();
        internal readonly List<Image> ServiceLegendSymbols = new List<Image>();
        internal readonly List<Text> ServiceLegendLabels = new List<Text>();
        private string completeLegendText = "";
        internal string ServiceLegendText { get { return completeLegendText; } }
        internal RectTransform FrameBounds { get { return compact ? ringFrame.rectTransform : panelFrame; } }
        internal RectTransform TitleBounds { get { return title.rectTransform; } }
        internal RectTransform ServiceLegendBounds { get { return serviceLegend.rectTransform; } }
        internal RectTransform DiscBounds { get { return viewport; } }
        /// <summary>
        /// Uses activeInHierarchy, so badges under an inactive parent are left out, while
        /// ServiceSymbol and HasServiceMarker check only activeSelf.
        /// </summary>
        internal IEnumerable<RectTransform> VisibleServiceBadges {
            get { foreach (ServiceMark mark in services) if (mark.badge.gameObject.activeInHierarchy) yield return mark.badge.rectTransform; }
        }
        internal Image ServiceSymbol(Pickup source) {
            foreach (ServiceMark mark in services)
                if (mark.source == source && mark.badge.gameObject.activeSelf) return mark.art.symbol;
            return null;
        }
        bool compact;
        internal bool IsCompact { get { return compact; } }
        internal RectTransform MapTouchTarget { get { return viewport; } } // content moves under this aperture
        /// <summary>
        /// Hit test against the ellipse inscribed in the viewport rect, passing a null camera as
        /// for a screen-space overlay canvas. With a 196×196 disc, a point 70 px right and 70 px up
        /// from centre gives (0.714, 0.714), whose squared length is about 1.02, so it misses.
        /// </summary>
        internal bool ContainsCompactPoint(Vector2 screen) {
            Vector2 local;
            if (!compact || !gameObject.activeInHierarchy || viewport == null ||
                !RectTransformUtility.ScreenPointToLocalPointInRectangle(viewport, screen, null, out local)) return false;
            Vector2 center = viewport.rect.center;
            Vector2 radii = viewport.rect.size * 0.5f;
            // A zero-size rect would divide by zero below, so it counts as no hit.
            if (radii.x <= 0 || radii.y <= 0) return false;
            Vector2 delta = new Vector2((local.x - center.x) / radii.x, (local.y - center.y) / radii.y);
            return delta.sqrMagnitude <= 1f;
        }
        // In compact mode only points inside the drawn disc count as hits,
        // so raycasts outside it fall through to whatever lies beneath.
        public bool IsRaycastLocationValid(Vector2 screen, Camera eventCamera) {
            return !compact || ContainsCompactPoint(screen);
        }
        // Compact mode hides the panel frame, title and legends and leaves
        // only the ringed disc, which opens the full map when tapped.
        public void SetCompact(bool value) {
            if (compact == value) return;
            compact = value;
            // Clearing the signature makes the next legend refresh rebuild its children and
            // re-place the panel frame for the new mode.
            legendSignature = "";
            panelFrame.gameObject.SetActive(!compact); title.gameObject.SetActive(!compact);
            serviceLegend.gameObject.SetActive(!compact && game.InHaven);
            combatLegend.gameObject.SetActive(!compact && !game.InHaven);
            // The compact ring is a thinner brass sprite at 208 px, and the panel mode uses the
            // chrome bezel at 236 px.
            ringFrame.sprite = compact ? Art.Ring : Art.Chrome(5);
            ringFrame.color = compact ? V.A(UI.Brass, 0.92f) : Color.white;
            ringFrame.rectTransform.sizeDelta = Vector2.one * (compact ? 208f : 236f);
            foreach (ServiceMark mark in services)
                mark.badge.rectTransform.sizeDelta = Vector2.one * (compact ? 28f : 19f);
            // The disc accepts taps only in compact mode; in panel mode its Button and raycast
            // target stay off.
            compactMapButton.enabled = compact; compactMapButton.targetGraphic.raycastTarget = compact;
            // Applies the new layout at once; Refresh returns early if there is no world or hero
            // yet.
            Refresh();
        }
        /// <summary>
        /// Counts every live, unopened service pickup handled in RefreshServices, including ones
        /// whose badge found no free spot and was hidden.
        /// </summary>
        internal int ServiceMarkerCount { get; private set; }
        internal int VendorMarkerCount { get; private set; }
        internal bool HasServiceMarker(Pickup source) {
            foreach (ServiceMark mark in services)
                if (mark.source == source && mark.badge.gameObject.activeSelf) return true;
            return false; }
        Button compactMapButton;

        /// <summary>
        /// Anchors a 240×240 rect to the parent's top-right corner, adds the component and builds
        /// its children.
        /// </summary>
        public static Minimap Create(Game g, RectTransform parent) {
            RectTransform rt = UI.Place(UI.Rect(parent, "Minimap"), new Vector2(1, 1), new Vector2(-24, -34), new Vector2(240, 240));
            Minimap m = rt.gameObject.AddComponent<Minimap>();
            m.game = g;
            m.Build(rt);
            return m;
        }

        void Build(RectTransform rt) {
            // A dark panel frame holds the title and legends; the disc inside
            // it is the clipping window the map pans under.
            Image frame = UI.PanelBox(rt, new Color(0.025f, 0.025f, 0.035f, 0.90f), "Panel");
            frame.raycastTarget = false;
            panelFrame = frame.rectTransform;
            // The frame is larger than the disc and shifted down to leave room for the title and
            // legend rows beneath it.
            UI.Place(frame.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0, -12), new Vector2(262, 296));
            combatLegend = UI.Text(rt, "", 11, UI.Muted, TextAnchor.MiddleCenter); combatLegend.name = "Legend";
            UI.Place(combatLegend.rectTransform, new Vector2(0.5f, 0), new Vector2(0, -38), new Vector2(260, 16));
            MapData.Style[] combatStyles = {
                MapData.PlayerStyle, MapData.EnemyStyle(false), MapData.ObjectiveStyle, MapData.OptionalStyle019 };
            string[] combatLabels = { "You", "Enemy", "Required", "Optional" };
            // Four legend entries 65 px apart, each a 12 px symbol followed by a label starting 15
            // px to its right.
            for (int i = 0; i < combatStyles.Length; i++) {
                MapData.Style s = combatStyles[i];
                Image sym = UI.Image(combatLegend.transform,
                    MapMarkerArt.Icon(s.symbol), s.color);
                sym.name = "CombatLegendSymbol:" + s.glyph;
                UI.Place(sym.rectTransform, new Vector2(0, 0.5f), new Vector2(i * 65 + 1, 0),
                    new Vector2(12, 12), new Vector2(0, 0.5f));
                UI.Place(UI.Text(combatLegend.transform, combatLabels[i], 10, UI.Muted,
                    TextAnchor.MiddleLeft, false, "CombatLegendLabel:" + s.glyph).rectTransform, new Vector2(0, 0.5f),
                    new Vector2(i * 65 + 16, 0), new Vector2(47, 16), new Vector2(0, 0.5f));
            }
            serviceLegend = UI.Text(rt, "", 11, UI.Muted, TextAnchor.MiddleCenter);
            serviceLegend.name = "ServiceLegend";
            // Shares the combat legend's anchor; RefreshServices shows only one of the two at a
            // time.
            UI.Place(serviceLegend.rectTransform, new Vector2(0.5f, 0), new Vector2(0, -38), new Vector2(260, 30));
            serviceLegend.gameObject.SetActive(false);
            Image back = UI.Image(rt, Art.Disc, new Color(0.02f, 0.02f, 0.03f, 0.88f), "Back");
            UI.Place(back.rectTransform, new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.one * Radius * 2);
            // Showing the mask graphic lets the dark disc act as the map background while it clips
            // the panned map to a circle.
            back.gameObject.AddComponent<Mask>().showMaskGraphic = true;
            viewport = back.rectTransform;
            compactMapButton = back.gameObject.AddComponent<Button>();
            compactMapButton.targetGraphic = back;
            compactMapButton.transition = Selectable.Transition.None;
            compactMapButton.navigation = new Navigation { mode = Navigation.Mode.None };
            // A tap opens the full map only while compact and in Play mode.
            compactMapButton.onClick.AddListener(() => {
                if (compact && game.mode == GameMode.Play) game.ShowMap(); });
            compactMapButton.enabled = false;
            // Raycasts stay off until SetCompact turns compact mode on.
            back.raycastTarget = false;

            GameObject mapObj = new GameObject("Map", typeof(RectTransform));
            mapObj.transform.SetParent(viewport, false);
            map = mapObj.AddComponent<RawImage>();
            map.raycastTarget = false;
            content = map.rectTransform;
            content.anchorMin = content.anchorMax = new Vector2(0.5f, 0.5f);
            // With a centre anchor and zero pivot, anchoredPosition is where the texture's
            // bottom-left corner sits relative to the disc centre, which Refresh uses to pan.
            content.pivot = Vector2.zero;

            // Marker images are children of the viewport, so the mask clips them too, and their
            // anchored positions are offsets from the disc centre.
            objective = UI.Image(viewport, MapMarkerArt.Icon(MapData.ObjectiveStyle.symbol), MapData.ObjectiveStyle.color); objective.name = "Objective";
            objective.rectTransform.sizeDelta = new Vector2(14, 14);
            UI.Outlined(objective, new Color(0, 0, 0, 0.8f), 1.5f);
            portal = UI.Image(viewport, MapMarkerArt.Icon(MapData.ExitStyle.symbol), MapData.ExitStyle.color);
            portal.name = "Portal";
            portal.rectTransform.sizeDelta = new Vector2(14, 14);
            UI.Outlined(portal, new Color(0, 0, 0, 0.8f), 1f);

            player = UI.Image(viewport, MapMarkerArt.Icon(MapData.PlayerStyle.symbol), MapData.PlayerStyle.color);
            player.name = "Player";
            player.rectTransform.sizeDelta = new Vector2(18, 18);
            UI.Outlined(player, new Color(0, 0, 0, 0.8f), 1f);

            // Added after the viewport, so the bezel draws over the disc edge.
            Image ring = UI.Image(rt, Art.Chrome(5), Color.white, "Ring"); ringFrame = ring;   // bezel ring
            UI.Place(ring.rectTransform, new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.one * 236f);

            title = UI.Text(rt, "", 15, UI.Gold, TextAnchor.MiddleCenter, true, "Text");
            UI.Place(title.rectTransform, new Vector2(0.5f, 0), new Vector2(0, -18), new Vector2(260, 20));
            UI.Shadowed(title, 1.5f, 0.9f);
        }

        /// <summary>
        /// Sizes the texture from width + depth because an isometric layout spans that many
        /// half-diamonds across and down; 48 and 24 match that layout, and +4 leaves a 2-texel
        /// margin on each side.
        /// </summary>
        void Rebuild(World world) {
            builtFor = world;
            int w = Mathf.CeilToInt((world.width + world.depth) * 48 * Scale) + 4;
            int h = Mathf.CeilToInt((world.width + world.depth) * 24 * Scale) + 4;
            // The old texture is destroyed so swapping worlds does not leave it allocated.
            if (texture != null) Destroy(texture);
            texture = new Texture2D(w, h, TextureFormat.RGBA32, false);
            texture.filterMode = FilterMode.Bilinear;
            texture.wrapMode = TextureWrapMode.Clamp;
            // A new array is all transparent zeros, so unexplored ground shows the disc
            // background.
            pixels = new Color32[w * h];
            painted = new bool[world.width * world.depth];
            texture.SetPixels32(pixels);
            texture.Apply();
            map.texture = texture;
            // Forces Paint within the same Refresh that called Rebuild.
            revision = -1;
            content.sizeDelta = new Vector2(w, h) * Zoom;
        }

        // World position -> texel position inside the painted map.
        Vector2 MapPixel(Vector2 worldPos) {
            float wx = worldPos.x, wy = -worldPos.y;
            return new Vector2((wx + builtFor.depth * 48) * Scale + 2, texture.height - 2 - wy * Scale);
        }

        /// <summary>
        /// Paints newly explored floor tiles into the pixel buffer, and uploads to the GPU only if
        /// at least one tile was added.
        /// </summary>
        void Paint() {
            World w = builtFor;
            Color32 inside = new Color32(92, 88, 84, 225);
            Color32 edge = new Color32(150, 128, 96, 235);
            bool changed = false;
            for (int gy = 0; gy < w.depth; gy++)
                for (int gx = 0; gx < w.width; gx++) {
                    int i = gx + gy * w.width;
                    if (painted[i]) continue;
                    // In the haven every tile counts as explored. Elsewhere unexplored tiles are
                    // left unflagged and are tried again on a later paint.
                    if (!game.InHaven && !w.IsExplored(gx, gy)) continue;
                    // Walls and non-floor tiles are never drawn, and they are never marked painted
                    // either.
                    if (!w.IsFloor(gx, gy) || w.IsSolid(gx, gy)) continue;
                    painted[i] = true;
                    changed = true;
                    Vector2 p = MapPixel(Iso.World(gx, gy));
                    // A tile next to a solid tile in any of the four directions takes the lighter
                    // edge colour. The colour is fixed the first time the tile is painted.
                    Color32 c = w.IsSolid(gx + 1, gy) || w.IsSolid(gx - 1, gy) || w.IsSolid(gx, gy + 1) || w.IsSolid(gx, gy - 1) ? edge : inside;
                    const int r = 2;   // each world tile paints a small diamond
                    for (int dy = -r; dy <= r; dy++) {
                        // With r = 2 the rows hold 1, 5, 9, 5 and 1 texels (dy = -2…2), a 21-texel
                        // diamond twice as wide as tall to match the isometric tile shape.
                        int halfRow = r * 2 - Mathf.Abs(dy) * 2;
                        for (int dx = -halfRow; dx <= halfRow; dx++) {
                            int px = Mathf.RoundToInt(p.x) + dx, py = Mathf.RoundToInt(p.y) + dy;
                            // Clipped to the texture so tiles at the margin cannot write outside
                            // the buffer.
                            if (px >= 0 && py >= 0 && px < texture.width && py < texture.height)
                                pixels[py * texture.width + px] = c;
                        }
                    }
                }
            if (!changed) return;
            texture.SetPixels32(pixels);
            texture.Apply();
        }

        // Screen-space offset (UI pixels) of another world point relative to centre.
        Vector2 Local(Vector2 worldPos, Vector2 center) { return (MapPixel(worldPos) - MapPixel(center)) * Zoom; }

        /// <summary>
        /// Refreshes the whole minimap for the current world and hero.
        /// </summary>
        public void Refresh() {
            World world = game.world;
            Hero hero = game.hero;
            if (world == null || hero == null) return;
            // Texture rebuild comes before painting, since Paint writes into the arrays Rebuild
            // allocates.
            if (world != builtFor) Rebuild(world);
            if (revision != world.exploredRevision) { revision = world.exploredRevision; Paint(); }

            // The title is picked by precedence: Deadnet biome name, then Server Slam round, then
            // side-op label and name, then haven title, else the current stage name.
            title.text = game.InDeadnet ? "THE DEADNET / " + J.S(EndgameData.Named("biomes",game.deadnet.layout.biome),"name","").ToUpperInvariant() : game.InSlam ? "SERVER SLAM / ROUND " + game.slam.round : game.InSideOp ? game.SideOpKindLabel + " / " + game.SideOpName.ToUpperInvariant() : game.InHaven ? game.HavenTitle.ToUpperInvariant() : GameData.StageNames[game.stage].ToUpperInvariant();
            title.rectTransform.anchoredPosition = new Vector2(0, game.InHaven ? -8 : -18);

            Vector2 center = hero.Position;
            // Pan the whole map so the player stays under the viewport centre.
            content.anchoredPosition = -MapPixel(center) * Zoom;
            player.rectTransform.anchoredPosition = Vector2.zero;
            // The facing angle from V.Angle is treated as radians and turned into a Z rotation of
            // the player arrow.
            Vector2 facing = hero.facing;
            Vector2 worldFacing = new Vector2(facing.x, facing.y);
            player.rectTransform.localRotation = Quaternion.Euler(0, 0, V.Angle(worldFacing) * Mathf.Rad2Deg);

            Vector2 o = Local(game.ObjectivePosition(), center);
            // Clamped to an 88 px ring so an off-screen objective still shows at the disc edge in
            // its direction.
            if (o.magnitude > 88) o = o.normalized * 88;
            objective.rectTransform.anchoredPosition = o;
            // Pulses between 0.85 and 1.15 scale using unscaled time, so it keeps moving while the
            // game is paused.
            objective.rectTransform.localScale = Vector3.one * (1 + Mathf.Sin(Time.unscaledTime * 5) * 0.15f);
            objective.enabled = Difficulty.ShowWaypoints;
            // The same marker switches between the required and optional styles depending on the
            // guided requirement.
            MapData.Style objectiveStyle = game.GuidedRequirement019 == MapData.Requirement.Required
                ? MapData.ObjectiveStyle : MapData.OptionalStyle019;
            objective.sprite = MapMarkerArt.Icon(objectiveStyle.symbol);
            objective.color = objectiveStyle.color;

            Pickup pick = game.PortalPickup();
            portal.enabled = pick != null;
            if (pick != null) {
                Vector2 q = Local(pick.Position, center);
                // The portal is clamped to 90 px, just inside the 98 px disc.
                if (q.magnitude > 90) q = q.normalized * 90;
                portal.rectTransform.anchoredPosition = q;
                MapData.Style style = MapData.PickupStyle019(game, pick);
                portal.sprite = MapMarkerArt.Icon(style.symbol);
                portal.color = style.color;
            }

            int used = 0;
            foreach (var e in game.Enemies()) {
                Vector2 dot = Local(e.Position, center);
                // Enemies farther than 94 px are dropped instead of clamped, so only nearby
                // enemies show.
                if (dot.magnitude > 94) continue;
                // Dot images are pooled: new ones are made only when more enemies are visible than
                // ever before, and spare ones are hidden after the loop.
                if (used >= dots.Count) {
                    Image d = UI.Image(viewport, MapMarkerArt.Icon(MapMarkerArt.Kind.Enemy), Color.red);
                    d.name = "Enemy";
                    dots.Add(d);
                }
                Image dot2 = dots[used++];
                dot2.gameObject.SetActive(true);
                MapData.Style enemyStyle = MapData.EnemyStyle(e.boss);
                dot2.sprite = MapMarkerArt.Icon(enemyStyle.symbol);
                dot2.color = enemyStyle.color;
                // Bosses get an 11 px dot, other enemies 6 px.
                dot2.rectTransform.sizeDelta = Vector2.one * (e.boss ? 11f : 6f);
                dot2.rectTransform.anchoredPosition = dot;
            }
            for (int i = used; i < dots.Count; i++) dots[i].gameObject.SetActive(false);

            int optionalUsed = 0;
            foreach (var p in game.pickups) {
                // At most 2 optional markers in compact mode and 6 in panel mode, taken in pickup
                // order.
                if (optionalUsed >= (compact ? 2 : 6)) break;
                if (p == null || p.opened || !p.gameObject.activeInHierarchy) continue;
                if (p.kind != "bonus" && p.kind != "lore" && p.kind != "chest") continue;
                if (MapData.PickupRequirement019(game, p) != MapData.Requirement.Optional) continue;
                Vector2Int c = Iso.Cell(p.Position);
                // Only pickups on explored cells are marked, so the minimap does not reveal
                // unexplored rooms.
                if (!game.world.IsExplored(c.x, c.y)) continue;
                Vector2 point = Local(p.Position, center);
                if (point.magnitude > 88f) continue;
                // 225 is 15 px squared. Optional marks within 15 px of the objective position, the
                // portal or the player at the centre are skipped so they do not cover those
                // markers.
                if ((point - objective.rectTransform.anchoredPosition).sqrMagnitude < 225f) continue;
                if (portal.enabled &&
                    (point - portal.rectTransform.anchoredPosition).sqrMagnitude < 225f) continue;
                if (point.sqrMagnitude < 225f) continue;   // not on top of the player
                bool crowded = false;
                for (int i = 0; i < optionalUsed; i++)
                    if ((point - optionalMarks019[i].rectTransform.anchoredPosition).sqrMagnitude < 121f) {
                        crowded = true; break;
                    }
                if (crowded) continue;
                if (optionalUsed >= optionalMarks019.Count) {
                    Image made = UI.Image(viewport, MapMarkerArt.Icon(MapData.OptionalStyle019.symbol),
                        MapData.OptionalStyle019.color);
                    made.name = "OptionalMarker019";
                    made.raycastTarget = false;
                    made.rectTransform.sizeDelta = Vector2.one * 9f;
                    optionalMarks019.Add(made);
                }
                Image icon = optionalMarks019[optionalUsed++];
                icon.gameObject.SetActive(true);
                icon.rectTransform.anchoredPosition = point;
            }
            for (int i = optionalUsed; i < optionalMarks019.Count; i++)
                optionalMarks019[i].gameObject.SetActive(false);

            RefreshServices(center);
            // Moving the player last draws it above every marker, including the service badges
            // RefreshServices just raised.
            player.transform.SetAsLastSibling();
        }

        /// <summary>
        /// Places one badge, pin and connector line per live, unopened service pickup. It avoids
        /// the player, the objective and the portal, then updates the counts and legends.
        /// </summary>
        void RefreshServices(Vector2 center) {
            int used = 0, vendors = 0;
            servicePositions.Clear();
            ServiceBadgeBounds.Clear();
            // Rectangles already taken: the player at the centre, then the objective and portal if
            // shown. MapMarkerLayout.Place is passed this list when it looks for a badge position.
            servicePositions.Add(MapMarkerLayout.Bounds(Vector2.zero, 13, 2));
            if (objective.enabled)
                servicePositions.Add(MapMarkerLayout.Bounds(objective.rectTransform.anchoredPosition, 10, 2));
            if (portal.enabled)
                servicePositions.Add(MapMarkerLayout.Bounds(portal.rectTransform.anchoredPosition, 7, 2));
            foreach (var p in game.pickups) {
                if (p == null || p.kind != "service" || p.opened || !p.gameObject.activeInHierarchy) continue;
                // ServiceMark objects are pooled; unused ones are cleared and hidden after the
                // loop.
                if (used >= services.Count) {
                    ServiceMark made = new ServiceMark();
                    made.line = UI.Image(viewport, Art.Square, Color.white);
                    made.line.name = "ServiceConnector";
                    made.line.rectTransform.anchorMin = made.line.rectTransform.anchorMax = Vector2.one * 0.5f;
                    made.line.rectTransform.pivot = new Vector2(0, 0.5f);
                    made.pin = UI.Image(viewport, Art.Disc, Color.white); made.pin.name = "ServicePosition";
                    made.pin.rectTransform.sizeDelta = Vector2.one * 4f;
                    made.badge = UI.Image(viewport, MapMarkerArt.Plate,
                        new Color(0.045f, 0.058f, 0.078f, 0.99f));
                    made.badge.name = "ServiceBadge";
                    made.badge.rectTransform.sizeDelta = Vector2.one * (compact ? 28f : 19f);
                    made.art = MapMarkerArt.Decorate(made.badge, MapData.ServiceStyle(p));
                    services.Add(made);
                }
                ServiceMark mark = services[used++];
                mark.source = p;
                MapData.Style style = MapData.ServiceStyle(p);
                if (style.vendor) vendors++;
                Vector2 point = Local(p.Position, center);
                // A service beyond 81 px gets its pin clamped to the 81 px ring. The pin is drawn
                // larger (6 px) and its line fainter to mark it as out of view.
                bool edge = point.magnitude > 81;
                Vector2 pin = edge ? point.normalized * 81 : point;
                float radius = compact ? 14f : 9.5f;
                Vector2 badgePosition;
                // Searches within the 196 px square around the disc centre for a free spot near
                // the pin. If none is found, that service's badge, pin and line are all hidden for
                // this refresh.
                if (!MapMarkerLayout.Place(pin, new Rect(-98, -98, 196, 196), radius, 3, servicePositions,
                    out badgePosition, 96, compact)) {
                    mark.badge.gameObject.SetActive(false); mark.pin.gameObject.SetActive(false);
                    mark.line.gameObject.SetActive(false);
                    continue;
                }
                ServiceBadgeBounds.Add(MapMarkerLayout.Bounds(badgePosition, radius, 0));
                mark.badge.gameObject.SetActive(true); mark.pin.gameObject.SetActive(true);
                mark.art.SetStyle(style);
                mark.pin.rectTransform.sizeDelta = Vector2.one * (edge ? 6f : 4f);
                mark.badge.rectTransform.anchoredPosition = badgePosition;
                mark.pin.rectTransform.anchoredPosition = pin;
                mark.pin.color = style.color;
                Vector2 delta = badgePosition - pin;
                // 8 is about 2.8 px squared; below that the badge sits on its pin and no connector
                // is drawn.
                mark.line.gameObject.SetActive(delta.sqrMagnitude > 8);
                mark.line.color = V.A(style.color, edge ? 0.45f : 0.70f);
                // The line's pivot is its left-middle, so it starts at the pin. Its width is the
                // distance and its rotation the atan2 angle, so it ends at the badge.
                mark.line.rectTransform.anchoredPosition = pin;
                mark.line.rectTransform.sizeDelta = new Vector2(delta.magnitude, 1);
                mark.line.rectTransform.localRotation = Quaternion.Euler(0, 0, Mathf.Atan2(delta.y, delta.x) * Mathf.Rad2Deg);
            }
            for (int i = used; i < services.Count; i++) {
                // Clearing source keeps hidden pool entries out of the legend and out of
                // ServiceSymbol lookups.
                services[i].source = null; services[i].badge.gameObject.SetActive(false);
                services[i].pin.gameObject.SetActive(false); services[i].line.gameObject.SetActive(false);
            }
            ServiceMarkerCount = used; VendorMarkerCount = vendors;
            foreach (ServiceMark mark in services) {
                // Index 0 is the map image, so lines sit just above the map and pins just above
                // the lines. Badges go to the top, under the player raised afterwards.
                mark.line.transform.SetSiblingIndex(1);
                mark.pin.transform.SetSiblingIndex(2);
                mark.badge.transform.SetAsLastSibling();
            }
            RefreshServiceLegend(used);
            // The service legend shows only in the haven, in panel mode, when at least one service
            // is present; otherwise panel mode shows the combat legend.
            serviceLegend.gameObject.SetActive(!compact && game.InHaven && used > 0);
            combatLegend.gameObject.SetActive(!compact && (!game.InHaven || used == 0));
        }

        /// <summary>
        /// Lists each distinct visible service glyph in a two-column legend and resizes the panel
        /// frame to fit.
        /// </summary>
        void RefreshServiceLegend(int count) {
            if (!game.InHaven || count == 0) {
                legendSignature = "";
                // With no service legend, the frame goes back to its default size for the current
                // mode.
                UI.Place(panelFrame, Vector2.one * 0.5f, new Vector2(0, compact ? -46 : -12), new Vector2(compact ? 274 : 262, compact ? 300 : 296));
                return;
            }
            var services = new List<MapData.Style>();
            var seen = new HashSet<string>();
            foreach (ServiceMark mark in this.services) {
                // Only pool entries whose badge was actually placed feed the legend; glyphs
                // already seen are skipped.
                if (mark.source == null || !mark.badge.gameObject.activeSelf) continue;
                MapData.Style style = MapData.ServiceStyle(mark.source);
                if (seen.Add(style.glyph)) services.Add(style);
            }
            // List each visible service glyph once; the legend is only
            // rebuilt when that list changes, laid out in two columns.
            var signedServiceRows = new List<string>();
            foreach (MapData.Style style in services) signedServiceRows.Add(style.glyph + ": " +
                MapData.LegendName(style));
            string nextCompleteLegendText = string.Join("\n", signedServiceRows.ToArray()) +
                "\nEdge pin: service beyond view";
            // ServiceLegendText is updated on every call, even when the layout below is reused.
            completeLegendText = nextCompleteLegendText;
            if (nextCompleteLegendText == legendSignature) return;
            legendSignature = nextCompleteLegendText;
            foreach (Transform child in serviceLegend.transform) {
                // Destroy takes effect at end of frame, so children are deactivated first to
                // vanish at once.
                child.gameObject.SetActive(false); Destroy(child.gameObject);
            }
            ServiceLegendSymbols.Clear();
            ServiceLegendLabels.Clear();
            const float columnWidth = 131; const float iconSize = 14; const float columnGap = 3;
            float rowHeight = 16f;
            for (int i = 0; i < services.Count; i++) {
                MapData.Style st = services[i];
                Image symbol = UI.Image(serviceLegend.transform, MapMarkerArt.Icon(st.symbol), st.color);
                symbol.name = "ServiceLegendSymbol:" + st.glyph;
                ServiceLegendSymbols.Add(symbol);
                Text label = UI.Text(serviceLegend.transform, MapData.LegendName(st),
                    11, UI.Muted, TextAnchor.MiddleLeft);
                label.name = "ServiceLegendLabel:" + st.glyph;
                label.rectTransform.sizeDelta = new Vector2(110, 16);
                // Every row takes the height of the tallest label, never below 16 px.
                rowHeight = Mathf.Max(rowHeight, label.preferredHeight);
                ServiceLegendLabels.Add(label);
            }
            float serviceRowHeight = rowHeight + columnGap;
            for (int i = 0; i < services.Count; i++) {
                // Even entries go in the left column at x = 4 and odd ones at x = 135, with every
                // two entries sharing a row. Entry 3, for example, lands in the right column of
                // row 1.
                float x = 4 + i % 2 * columnWidth, y = -i / 2 * serviceRowHeight;
                // The 14 px icon is centred vertically within its row.
                UI.Place(ServiceLegendSymbols[i].rectTransform, new Vector2(0, 1), new Vector2(x, y - (rowHeight - iconSize) * 0.5f),
                    new Vector2(iconSize, iconSize), new Vector2(0, 1));
                UI.Place(ServiceLegendLabels[i].rectTransform, new Vector2(0, 1), new Vector2(x + iconSize + 5, y),
                    new Vector2(108, rowHeight), new Vector2(0, 1));
            }
            // For example, 5 services give 3 rows, and the edge-pin note sits directly below the
            // last row.
            int rows = Mathf.CeilToInt(services.Count / 2f);
            Text note = UI.Text(serviceLegend.transform, "Edge pin: service beyond view", 11, UI.Muted, TextAnchor.MiddleCenter, false, "ServiceLegendNote");
            note.rectTransform.sizeDelta = new Vector2(262, 16);
            float noteHeight = Mathf.Max(16f, note.preferredHeight);
            UI.Place(note.rectTransform, new Vector2(0, 1), new Vector2(0, -rows * serviceRowHeight), new Vector2(262, noteHeight), new Vector2(0, 1));
            ServiceLegendLabels.Add(note);
            if (compact) {
                UI.Place(panelFrame, Vector2.one * 0.5f, new Vector2(0, -46), new Vector2(274, 300));
                return;
            }
            float legendPanelHeight = rows * serviceRowHeight + noteHeight;
            UI.Place(serviceLegend.rectTransform, new Vector2(0.5f, 0), new Vector2(0, -24), new Vector2(262, legendPanelHeight),
                new Vector2(0.5f, 1));
            // The frame spans from 132 down to below the legend. With 2 rows of 16 px labels the
            // legend is 2·19 + 16 = 54 px tall, so bottom is -206, and the frame is 338 px tall
            // centred at -37.
            float bottom = -144 - legendPanelHeight - 8, top = 132;
            UI.Place(panelFrame, Vector2.one * 0.5f, new Vector2(0, (top + bottom) * 0.5f), new Vector2(274, top - bottom));
        }

        /// <summary>
        /// Releases the runtime texture, which is not freed with the component.
        /// </summary>
        void OnDestroy() { if (texture != null) Destroy(texture); }

        /// <summary>
        /// One pooled service marker: the badge art, the position pin and the line joining them,
        /// plus the pickup currently shown.
        /// </summary>
        class ServiceMark {
            public Image badge, pin, line;
            public MapMarkerArt.Badge art;
            public Pickup source;
        }
    }
}
