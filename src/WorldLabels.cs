/*
 * Draws UI overlays on a canvas that follow world objects: merged floating damage numbers, text
 * plates pinned to transforms, health bars for wounded foes, pickup captions with a gear
 * comparison, explored-zone names and an objective waypoint. Create must build the instance; after
 * that, Refresh runs once per frame and updates the sections in a fixed order: numbers, bars,
 * captions, loot preview, zone texts, plates and then the guide. Desktop placement goes through
 * PlaceCaption, which moves each box off the hero, the minimap, the HUD panels and boxes already
 * placed. Mobile placement checks screen-pixel rectangles built by PrepareMobileSpace and searches
 * candidate spots in TryPlaceMobileCaption. Both paths add each placed box to captionBounds, so
 * within a frame the earlier items get the better spots.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace SeltaVik
{
    // Floating damage numbers, names and objective marker over the world.
    public class WorldLabels : MonoBehaviour
    {
        /// <summary>
        /// Set only by Create; Refresh and the other methods use it without a null check.
        /// </summary>
        Game game;
        /// <summary>
        /// Parent of every label; anchoredPosition values and desktop placement rectangles are in
        /// this rect's space.
        /// </summary>
        RectTransform canvas;
        // Plates: captions that follow a transform at an offset.
        class Plate { public UnityEngine.Transform owner; public Vector2 offset; public Image back; public Text text; public int size; }
        /// <summary>
        /// Builds a backing image with a centered text child and registers it as a plate that
        /// RefreshPlates moves each frame. The returned Text lets the caller change the caption
        /// later; an empty string hides the plate, because RefreshPlates requires a non-empty text.
        /// The plate is destroyed once its owner transform is gone.
        /// </summary>
        public UnityEngine.UI.Text AddPlate(UnityEngine.Transform owner, Vector2 offset, string value, Color color, int size = 15)
        {
            Image back = UI.Image(canvas, Art.Square, V.A(V.Hex("101318"), 0.93f), "Plate");
            UI.Outlined(back, V.Hex("875965"), 1f);
            back.raycastTarget = false;
            Text text = UI.Text(back.transform, value, size, color, TextAnchor.MiddleCenter);
            UI.Fill(text.rectTransform, 3f);
            // As the first sibling it renders before, and so beneath, the numbers, bars and
            // captions created later on the same canvas.
            back.transform.SetAsFirstSibling();
            // The requested size is kept so the desktop path can restore it after the mobile path
            // has overwritten fontSize.
            plates.Add(new Plate { owner = owner, offset = offset, back = back, text = text, size = size });
            return text;
        }
        /// <summary>
        /// Shows, hides and positions every plate. On mobile outside combat, at most one plate may
        /// appear: the live plate nearest the hero. It must also be on screen, within 220 units, in
        /// clear sight, and no pickup captions can be selected that frame. On desktop every live
        /// plate shows at its own size.
        /// </summary>
        void RefreshPlates(Camera cam, bool live)
        {
            // Picks the nearest candidate by squared distance; on a tie the earlier plate stays
            // chosen, because the comparison skips on >=.
            Plate visibleMobileCaption = null;
            if (MobileLayout && !mobileCombat)
                foreach (Plate candidate in plates)
                {
                    if (candidate.owner == null || !candidate.owner.gameObject.activeInHierarchy || candidate.text.text.Length == 0) continue;
                    if (visibleMobileCaption != null && ((Vector2)candidate.owner.position - game.hero.Position).sqrMagnitude >= ((Vector2)visibleMobileCaption.owner.position - game.hero.Position).sqrMagnitude) continue;
                    visibleMobileCaption = candidate;
                }
            // Walks backwards so that RemoveAt on a plate whose owner is gone does not skip the
            // next entry.
            for (int i = plates.Count - 1; i >= 0; i--)
            {
                Plate p = plates[i];
                // The == null test also catches Unity objects that were destroyed, so plates of
                // despawned owners are cleaned up here.
                if (p.owner == null)
                {
                    if (p.back != null) Destroy(p.back.gameObject);
                    plates.RemoveAt(i);
                    continue;
                }
                // When not live (any mode other than Play), every plate is hidden.
                bool show = live && p.owner.gameObject.activeInHierarchy && p.text.text.Length > 0;
                if (MobileLayout)
                    show = show && p == visibleMobileCaption && !mobileCombat && mobileCaptions.Count == 0 && game.OnScreen(p.owner.position) && ((Vector2)p.owner.position - game.hero.Position).sqrMagnitude < 220f * 220f && game.world.ClearSight(game.hero.Position, p.owner.position);
                p.back.gameObject.SetActive(show);
                if (!show) continue;
                // On mobile the font is 11 divided by the canvas scale factor, so it keeps about
                // the same pixel size; with scaleFactor 2 it becomes 6, since 5.5 rounds to even.
                // The .01 floor avoids division by zero.
                p.text.fontSize = MobileLayout ? Mathf.RoundToInt(11f / Mathf.Max(.01f, canvas.GetComponent<Canvas>().scaleFactor)) : p.size;
                // The box is the text's preferred width plus 18 by the font size plus 12; a
                // 100-wide caption at size 15 gets a 118 by 27 backing.
                p.back.rectTransform.sizeDelta = new Vector2(p.text.preferredWidth + 18f, p.text.fontSize + 12f);
                Vector2 at = UI.WorldToCanvas(canvas, cam, (Vector2)p.owner.position + p.offset);
                // The desktop PlaceCaption call also reserves the box in captionBounds. Refresh
                // calls this after the numbers and captions, so plates give way to those.
                p.back.rectTransform.anchoredPosition = MobileLayout ? at : PlaceCaption(at, p.back.rectTransform.sizeDelta.x, p.back.rectTransform.sizeDelta.y, game.hero, cam, 1f);
                // MobileClear uses the rectangles from this frame's PrepareMobileSpace, which runs
                // only on mobile frames.
                if (MobileLayout && !MobileClear(Hud.RenderedBounds(p.back.rectTransform))) p.back.gameObject.SetActive(false);
            }
        }
        /// <summary>
        /// True only when a TouchHud instance exists and reports a mobile layout; it is read again
        /// in many places, so it can change between frames.
        /// </summary>
        bool MobileLayout { get { return TouchHud.Instance != null && TouchHud.Instance.MobileLayout; } }
        // Floating numbers, pooled and capped at 24.
        class Number { public Text text; public bool active; public bool critical; public bool friendly; public bool heavy; public float age, life; public int total; public EntityId actorId; public float groupAge, lane; public Vector2 origin, velocity, drift; }
        /// <summary>
        /// Flipped by every new number, so consecutive numbers drift to opposite sides; being
        /// static, it is shared across instances.
        /// </summary>
        static float side = 1f;
        readonly List<Plate> plates = new List<Plate>();
        readonly List<Number> numbers = new List<Number>();
        /// <summary>
        /// Scratch list rebuilt each mobile Refresh to hold the active numbers in display priority.
        /// </summary>
        readonly List<Number> mobileNumbers = new List<Number>();
        /// <summary>
        /// Spawns or merges a floating number at a world point. An active number with the same
        /// actorId and the same critical and friendly flags absorbs the hit instead of taking a new
        /// slot. If that group is older than .35s, its total restarts at this amount. For example,
        /// hits of 10 and 15 within .35s show "25"; a third hit of 7 at .5s shows "7".
        /// </summary>
        public void Spawn(Vector2 world, int amount, bool critical, bool friendly, bool heavy, EntityId actorId)
        {
            // With the numbers preference off, no number is created or merged.
            if (!Prefs.numbers) return;
            bool mobile = MobileLayout;
            // On mobile, off-screen hits are dropped unless they are friendly.
            if (mobile && !friendly && !game.OnScreen(world)) return;
            foreach (Number existing in numbers) if (existing.active && existing.actorId == actorId && existing.critical == critical && existing.friendly == friendly)
                {
                    // Age restarts only when a new group starts; merged hits inside the window
                    // keep the old age, so the merged number still expires on its original life.
                    if (existing.groupAge > .35f) { existing.total = 0; existing.groupAge = 0f; existing.age = 0f; }
                    existing.total += amount;
                    existing.origin = world;
                    existing.drift = Vector2.zero;
                    // Restarting the velocity makes the merged number hop again on its existing
                    // lane.
                    existing.velocity = new Vector2(existing.lane * 24f, 90f);
                    existing.text.text = existing.total + (critical ? "!" : "");
                    return;
                }
            Number number = null;
            int active = 0;
            foreach (Number item in numbers) if (item.active) active++;
            // On mobile with 8 or more active numbers, the oldest active non-friendly number is
            // taken over. A critical one may be taken only for a friendly hit. If nothing
            // qualifies, the hit is not shown.
            if (mobile && active >= 8)
            {
                foreach (Number item in numbers) if (item.active && !item.friendly && (!item.critical || friendly) && (number == null || item.age > number.age)) number = item;
                if (number == null) return;
            }
            else foreach (Number item in numbers) if (!item.active) { number = item; break; }
            // With the pool at 24 and no free slot, the oldest non-friendly, non-critical entry is
            // recycled. If every entry is friendly or critical, the hit is dropped.
            if (number == null && numbers.Count >= 24)
            {
                foreach (Number item in numbers) if (!item.friendly && !item.critical && (number == null || item.age > number.age)) number = item;
                if (number == null) return;
            }
            // The pool grows by one label at a time until it reaches the 24 entries checked above.
            if (number == null)
            {
                Text created = UI.Text(canvas, "", 18, Color.white, TextAnchor.MiddleCenter, false, "Damage");
                created.rectTransform.sizeDelta = new Vector2(160f, 40f);
                UI.Outlined(created, new Color(0f, 0f, 0f, 0.85f), 2f);
                number = new Number { text = created };
                numbers.Add(number);
            }
            side = -side;
            // Every field is reset because the slot may be a recycled number; critical numbers
            // live 1.05s and the others .8s.
            number.active = true; number.critical = critical; number.friendly = friendly; number.heavy = heavy; number.total = amount; number.actorId = actorId; number.age = 0f; number.groupAge = 0f; number.lane = side; number.life = critical ? 1.05f : .8f;
            // A random horizontal jitter of up to 6 units keeps repeated hits on one spot from
            // stacking exactly.
            number.origin = world + new Vector2(Random.Range(-6f, 6f), 0f);
            number.drift = Vector2.zero;
            // Friendly numbers drift left at 22, the others drift at 32 toward their lane side;
            // critical numbers launch faster upward (110 instead of 90).
            number.velocity = new Vector2(friendly ? -22f : side * 32f, critical ? 110f : 90f);
            number.text.text = amount + (critical ? "!" : "");
            // These sizes match the desktop sizes Refresh reapplies each frame; mobile overwrites
            // them with smaller, scale-adjusted values.
            number.text.fontSize = critical ? 25 : heavy ? 20 : 17;
            // Color precedence is friendly, then critical, then heavy, then the default.
            number.text.color = friendly ? V.Hex("ff5a4f") : critical ? V.Hex("ffd23c") : heavy ? V.Hex("ffe9c4") : V.Hex("f2ede2");
            number.text.gameObject.SetActive(true);
        }
        // Health bars for wounded enemies plus compact pickup knowledge.
        class Bar { public RectTransform root; public Image fill; public Text level; public Foe source; }
        /// <summary>
        /// Pooled by index: Refresh reuses bars[0..n) each frame and creates more on demand.
        /// </summary>
        readonly List<Bar> bars = new List<Bar>();
        /// <summary>
        /// Scratch list of the foes that qualify for a bar, rebuilt each Refresh.
        /// </summary>
        readonly List<Foe> injured = new List<Foe>();
        /// <summary>
        /// A pooled pickup caption; marker019 is shown only for pickups that
        /// MapData.WorldObjectiveMarker019 selects.
        /// </summary>
        class Caption { public Image back; public Image marker019; public Text text; public Pickup source; }
        readonly List<Caption> captions = new List<Caption>();
        /// <summary>
        /// Indexed by zone index; entries are created as more zones appear and hidden when unused.
        /// </summary>
        readonly List<Text> zoneTexts = new List<Text>();
        /// <summary>
        /// Set by RefreshLootPreview to the pickup whose preview is showing, and null whenever the
        /// preview is hidden.
        /// </summary>
        internal Pickup InspectedLoot { get; private set; }
        /// <summary>
        /// Lazily yields the bars active at enumeration time, so it reflects the last Refresh.
        /// levelShown is false on mobile, where the level text is turned off.
        /// </summary>
        internal IEnumerable<(Foe foe, RectTransform bar, bool levelShown)> VisibleEnemyBars
        {
            get
            {
                foreach (Bar bar in bars)
                    if (bar.root.gameObject.activeInHierarchy) yield return (bar.source, bar.root, bar.level.gameObject.activeSelf);
            }
        }
        /// <summary>
        /// Yields each caption shown by the last Refresh with its source pickup and backing rect.
        /// </summary>
        internal IEnumerable<(Pickup loot, RectTransform label)> VisibleCaptions
        {
            get
            {
                foreach (Caption caption in captions)
                    if (caption.back.gameObject.activeInHierarchy) yield return (caption.source, caption.back.rectTransform);
            }
        }
        /// <summary>
        /// These three are only filled on mobile frames; they are screen-pixel rectangles, not
        /// canvas units.
        /// </summary>
        internal Rect MobileHeroBounds { get { return mobileHero; } }
        internal IEnumerable<Rect> MobileBlockedBounds { get { return mobileBlocked; } }
        internal IEnumerable<Rect> MobileDamageBounds { get { return mobileHitBounds; } }
        /// <summary>
        /// Returns the exact text of the active caption for a pickup, including any rich-text color
        /// tags, or "" when none is shown.
        /// </summary>
        internal string GroundCaption(Pickup pickup)
        {
            foreach (Caption caption in captions)
                if (caption.source == pickup && caption.back.gameObject.activeSelf) return caption.text.text;
            return "";
        }
        /// <summary>
        /// Waypoint state: route is recomputed every .35s, routeMeters caches its rounded length,
        /// and guideClock drives the pulse animations.
        /// </summary>
        List<Vector2> route = new List<Vector2>(); int routeMeters; float routeTimer, guideClock;
        /// <summary>
        /// The only builder: it attaches the component to the canvas object and stores the game and
        /// canvas references the rest of the class needs. It also creates the objective ring, the
        /// waypoint pointer and arrow, and the distance text. If Art.Plain returns null, the ??
        /// makes the arrow use Art.Chevron instead.
        /// </summary>
        public static WorldLabels Create(Game g, Canvas canvas)
        {
            WorldLabels w = canvas.gameObject.AddComponent<WorldLabels>(); w.game = g; w.canvas = (RectTransform)canvas.transform;
            w.ring = UI.Image(canvas.transform, Art.Ring, new Color(1f, .77f, .35f, .70f), "ObjectiveRing"); w.ring.rectTransform.sizeDelta = new Vector2(120f, 60f); w.ring.raycastTarget = false;
            w.pointer = UI.Rect(canvas.transform, "ObjectiveWaypoint"); w.pointer.sizeDelta = new Vector2(50f, 59f);
            w.pointerArrow = UI.Image(w.pointer, Art.Plain("ui/mission_waypoint") ?? Art.Chevron, Color.white, "Waypoint"); UI.Fill(w.pointerArrow.rectTransform); w.pointerArrow.preserveAspect = true; w.pointerArrow.raycastTarget = false;
            w.pointerText = UI.Text(canvas.transform, "", 14, V.Hex("ffe6aa"), TextAnchor.MiddleCenter, false, "WaypointDistance"); w.pointerText.rectTransform.sizeDelta = new Vector2(160f, 20f); UI.Outlined(w.pointerText, new Color(0f, 0f, 0f, .9f), 1.5f); return w;
        }
        Image ring; RectTransform pointer; Image pointerArrow; Text pointerText;
        /// <summary>
        /// Drives the objective waypoint. It needs waypoints enabled, Play mode, a living hero and
        /// a guide that is not blocked, and on mobile it is hidden during combat. When the
        /// objective is on screen and in sight, a pulsing ring marks it and the pointer floats
        /// above. Otherwise the pointer sits clamped at the screen edge, rotated toward a point 340
        /// units along the route.
        /// </summary>
        void MissionGuide(Hero hero, Camera cam, float dt, bool live)
        {
            Vector2 e = game.ObjectivePosition();
            bool show = Difficulty.ShowWaypoints && live && !hero.dead && !game.hud.GuideBlocked;
            bool mobile = MobileLayout;
            if (mobile && mobileCombat) show = false;
            // routeTimer keeps counting down while hidden, so a route is fetched on the first
            // frame the guide is shown again.
            guideClock += dt; routeTimer -= dt;
            if (show && routeTimer <= 0f)
            {
                routeTimer = .35f; route = game.ForwardObjectiveRoute(hero.Position, e);
                float d = 0; Vector2 prev = hero.Position; foreach (Vector2 p in route) { d += Vector2.Distance(prev, p); prev = p; }
                // Length is the sum of the segment lengths from the hero along the route, divided
                // by 48 and rounded up; a 500-unit route gives ceil(10.42) = 11 m.
                routeMeters = Mathf.CeilToInt(d / 48f);
            }
            // While the timer runs, the cached route from the last fetch is used, so the route can
            // lag the hero by up to .35s.
            bool has = show && route.Count > 0;
            // The ring starts hidden each frame and is only turned back on in the on-screen case
            // below.
            pointer.gameObject.SetActive(has); pointerText.gameObject.SetActive(has); ring.gameObject.SetActive(false);
            if (!has) return;
            Vector2 target = e; float walk = 340f; Vector2 from = hero.Position;
            // Walks 340 units along the route. For segments of 200 and 300, 140 units remain at
            // the second, giving target = Lerp(from, p, 140/300). If the whole route is shorter,
            // target stays at the objective.
            foreach (Vector2 p in route) { float seg = Vector2.Distance(from, p); if (seg >= walk) { target = Vector2.Lerp(from, p, walk / Mathf.Max(seg, .001f)); break; } walk -= seg; from = p; }
            Vector2 size = canvas.rect.size; float left = -size.x * .5f + 64f, top = size.y * .5f - 100f;
            // The clamp area starts 64 from the left edge and 100 below the top, with at least 180
            // width and 130 height. For a 1920x1080 desktop canvas it spans x from -896 to 674 and
            // y from -305 to 440.
            Rect safe = Rect.MinMaxRect(left, top - Mathf.Max(130f, size.y - (mobile ? 235f : 335f)), left + Mathf.Max(180f, size.x - (mobile ? 120f : 350f)), top);
            Vector2 p1 = UI.WorldToCanvas(canvas, cam, e), p2 = UI.WorldToCanvas(canvas, cam, target), hp = UI.WorldToCanvas(canvas, cam, hero.Position);
            // The objective counts as on screen only when its canvas point lies inside that area
            // and the hero has clear sight to it.
            bool on = safe.Contains(p1) && game.world.ClearSight(hero.Position, e);
            Vector2 at = on ? p1 : p2; at = new Vector2(Mathf.Clamp(at.x, safe.xMin, safe.xMax), Mathf.Clamp(at.y, safe.yMin, safe.yMax));
            // beat pulses between .7 and 1.0; the angle is used only when the pointer shows
            // direction toward the lookahead point.
            float beat = .85f + Mathf.Sin(guideClock * 3.5f) * .15f; float angle = on ? 0f : V.Angle(p2 - hp) * Mathf.Rad2Deg - 90f;
            if (on)
            {
                ring.gameObject.SetActive(true); ring.rectTransform.anchoredPosition = p1; ring.color = new Color(1f, .77f, .35f, .72f * beat);
                // Lifts the pointer 56 above the ring with a 4-unit bob.
                at.y += 56f + Mathf.Sin(guideClock * 3f) * 4f;
            }
            pointer.anchoredPosition = at; pointer.localRotation = Quaternion.Euler(0f, 0f, angle); pointerArrow.color = V.A(Color.white, beat);
            // The "FOLLOW ROUTE" prefix appears only on desktop when the objective is off screen.
            pointerText.text = (on || mobile ? "" : "FOLLOW ROUTE  ") + routeMeters + " m";
            float sc = Mathf.Max(.01f, canvas.GetComponent<Canvas>().scaleFactor);
            // Mobile sizes are divided by the scale factor so the pointer keeps a fixed pixel
            // size, about half the desktop size.
            pointer.sizeDelta = mobile ? new Vector2(25f, 30f) / sc : new Vector2(50f, 59f); pointerText.fontSize = mobile ? Mathf.RoundToInt(10f / sc) : 14;
            pointerText.rectTransform.sizeDelta = mobile ? new Vector2(80f, 15f) / sc : new Vector2(160f, 20f); pointerText.rectTransform.anchoredPosition = at + new Vector2(0f, mobile ? -24f / sc : -42f);
            // On mobile the whole guide hides if either rendered box leaves the safe area or
            // touches the hero or a HUD block.
            if (mobile && (!MobileClear(Hud.RenderedBounds(pointer)) || !MobileClear(Hud.RenderedBounds(pointerText.rectTransform))))
            {
                pointer.gameObject.SetActive(false); pointerText.gameObject.SetActive(false); ring.gameObject.SetActive(false);
            }
        }
        /// <summary>
        /// Creates one pooled enemy bar: a back image, a horizontally filled fill image and a level
        /// text above. Refresh sets its size, position and values each frame.
        /// </summary>
        Bar MakeBar()
        {
            RectTransform rt = UI.Rect(canvas, "EnemyBar"); rt.sizeDelta = new Vector2(54f, 8f);
            UI.Fill(UI.Image(rt, Art.Square, new Color(.05f, .02f, .03f, .9f), "Back").rectTransform);
            // The Filled type lets Refresh show health by setting fillAmount instead of resizing
            // the rect.
            Image fill = UI.Image(rt, Art.Square, new Color(.85f, .2f, .13f), "Fill"); UI.Fill(fill.rectTransform, 1f); fill.type = Image.Type.Filled; fill.fillMethod = Image.FillMethod.Horizontal;
            Text level = UI.Text(rt, "", 13, V.Hex("dac5a1"), TextAnchor.LowerCenter);
            UI.Place(level.rectTransform, new Vector2(.5f, 1f), new Vector2(0f, 16f), new Vector2(120f, 18f), new Vector2(.5f, .5f));
            UI.Shadowed(level, 1.5f, .9f); return new Bar { root = rt, fill = fill, level = level };
        }
        /// <summary>
        /// Creates one pooled caption whose text wraps and truncates vertically inside the backing.
        /// Refresh sets all sizes, colors and the marker sprite each frame.
        /// </summary>
        Caption MakeCaption()
        {
            Image back = UI.Image(canvas, Art.Square, new Color(.015f, .015f, .02f, .9f), "Caption"); UI.Outlined(back, V.A(UI.Gold, .35f), 1f);
            Text text = UI.Text(back.transform, "", 16, Color.white, TextAnchor.MiddleCenter); UI.Fill(text.rectTransform, 5f);
            text.horizontalOverflow = HorizontalWrapMode.Wrap; text.verticalOverflow = VerticalWrapMode.Truncate;
            var marker = UI.Image(back.transform, MapMarkerArt.Icon(MapData.OptionalStyle019.symbol), MapData.OptionalStyle019.color, "ObjectiveRequirement019");
            marker.raycastTarget = false;
            return new Caption { back = back, text = text, marker019 = marker };
        }
        /// <summary>
        /// Memoizes GearCompare results per pickup; RefreshComparisonCache clears it.
        /// </summary>
        readonly Dictionary<Pickup, GearCompare.Result> lootComparisons = new Dictionary<Pickup, GearCompare.Result>();
        /// <summary>
        /// Boxes already placed this frame. Desktop adds canvas-space rects; the mobile path adds
        /// screen-pixel rects, and each mode clears the list before its own pass.
        /// </summary>
        readonly List<Rect> captionBounds = new List<Rect>();
        /// <summary>
        /// Reused buffer for GetWorldCorners so the minimap capture does not allocate every frame.
        /// </summary>
        readonly Vector3[] desktopMapCorners2573 = new Vector3[4];
        /// <summary>
        /// True only when a desktop minimap frame was found with positive size this frame;
        /// desktopMapBounds2573 is then its canvas-space rect.
        /// </summary>
        bool desktopMap2573;
        Rect desktopMapBounds2573;
        /// <summary>
        /// Triggers are HUD rects that force AvoidDesktopHud2653 to run; occupied rects are areas
        /// it only prefers to avoid.
        /// </summary>
        readonly List<Rect> desktopHudTriggers2653 = new List<Rect>();
        readonly List<Rect> desktopHudOccupied2653 = new List<Rect>();
        Hero comparedHero;
        int comparedEquipment;
        float comparisonRefresh;
        /// <summary>
        /// Invalidates the loot comparison cache when the hero object changes, when the equipment
        /// signature changes, or at least every .35s of unscaled time. The signature mixes backpack
        /// rows, backpack count and every equipped item's fields. The multiply-by-31 chain can
        /// overflow and wrap unless the build enables checked arithmetic.
        /// </summary>
        void RefreshComparisonCache(Hero hero)
        {
            int signature = hero.BackpackCapacityRows * 31 + hero.backpack.Count;
            foreach (Item item in hero.equipped.Values)
                signature = signature * 31 + (item.uid != null ? item.uid.GetHashCode() : 0) + item.tier * 17 + item.health + item.rarity + item.itemLevel + item.power.GetHashCode() + item.armor.GetHashCode() + item.haste.GetHashCode() + (item.setId ?? "").GetHashCode() + (item.perfectedPerk ?? "").GetHashCode();
            if (comparedHero != hero || comparedEquipment != signature || Time.unscaledTime >= comparisonRefresh)
            {
                lootComparisons.Clear(); comparedHero = hero; comparedEquipment = signature; comparisonRefresh = Time.unscaledTime + .35f;
            }
        }
        /// <summary>
        /// Returns the cached comparison or evaluates and stores it. It compares against game.hero,
        /// which is the hero Refresh passed to RefreshComparisonCache.
        /// </summary>
        GearCompare.Result CompareLoot(Pickup pickup)
        {
            GearCompare.Result cached;
            if (!lootComparisons.TryGetValue(pickup, out cached))
            {
                cached = GearCompare.Evaluate(game.hero, pickup.item);
                lootComparisons[pickup] = cached;
            }
            return cached;
        }
        /// <summary>
        /// Desktop placement of one box centered at a canvas point; it returns the adjusted center
        /// and reserves the final box in captionBounds. The steps run in order: lift off the hero,
        /// step up past earlier boxes, clamp into the safe area, move off the minimap, then move
        /// off HUD triggers. A later step can undo an earlier one.
        /// </summary>
        Vector2 PlaceCaption(Vector2 at, float width, float height, Hero hero, Camera camera, float scale)
        {
            Vector2 heroAt = UI.WorldToCanvas(canvas, camera, hero.Position);
            Vector2 heroAbove = UI.WorldToCanvas(canvas, camera, new Vector2(hero.Position.x, hero.VisualBounds.max.y));
            // The hero zone is ±(width/2 + 62) across, from the hero's feet to 18 above the head.
            // With the hero at (0,0), the head at y=100 and a 100x20 box at (30,50), the box
            // overlaps and moves to y = 100 + 22 + 10 = 132.
            if (Mathf.Abs(at.x - heroAt.x) < width * .5f + 62f && at.y + height * .5f > heroAt.y && at.y - height * .5f < heroAbove.y + 18f) at.y = heroAbove.y + 22f + height * .5f;
            Rect box = new Rect(at.x - width * .5f, at.y - height * .5f, width, height);
            // After four upward steps of height + 6·scale, the box is kept even if it still
            // overlaps.
            for (int attempt = 0; attempt < 4; attempt++)
            {
                bool clear = true;
                foreach (Rect placed in captionBounds) if (placed.Overlaps(box)) { clear = false; break; }
                if (clear) break;
                at.y += height + 6f * scale;
                box.position = at - new Vector2(width, height) * .5f;
            }
            Vector2 canvasSize = canvas.rect.size; Rect safe = Screen.safeArea;
            // Converts Screen.safeArea to centered canvas coordinates: with a 1920-pixel screen, a
            // 1920-wide canvas and safe xMin 0, left is -960.
            float left = safe.xMin / Mathf.Max(1, Screen.width) * canvasSize.x - canvasSize.x * .5f, right = safe.xMax / Mathf.Max(1, Screen.width) * canvasSize.x - canvasSize.x * .5f;
            float bottom = safe.yMin / Mathf.Max(1, Screen.height) * canvasSize.y - canvasSize.y * .5f, top = safe.yMax / Mathf.Max(1, Screen.height) * canvasSize.y - canvasSize.y * .5f;
            at.x = Mathf.Clamp(at.x, left + width * .5f + 6f * scale, right - width * .5f - 6f * scale);
            at.y = Mathf.Clamp(at.y, bottom + height * .5f + 8f * scale, top - height * .5f - 8f * scale);
            box.position = at - new Vector2(width, height) * .5f;
            // If the clamped box covers the minimap, it moves beside the map on the side toward
            // screen center, or above or below the map if the side does not fit. It then searches
            // vertical offsets from there.
            if (desktopMap2573 && box.Overlaps(desktopMapBounds2573))
            {
                Rect map = desktopMapBounds2573;
                float gap = 6f * scale;
                // A map right of center makes the box prefer the map's left side; a map above
                // center makes it prefer the space below.
                bool preferBottomLeft = map.center.x >= 0f, preferBelow = map.center.y >= 0f;
                float side = preferBottomLeft ? map.xMin - gap - width * .5f : map.xMax + gap + width * .5f;
                bool sideFits = preferBottomLeft ? side - width * .5f >= left + 6f * scale : side + width * .5f <= right - 6f * scale;
                if (sideFits) at.x = side; else at.y = preferBelow ? map.yMin - gap - height * .5f : map.yMax + gap + height * .5f;
                // The step sign is -1 only when the box was moved below the map, so the search
                // then steps downward, away from it.
                float step = height + 6f * scale, sign = sideFits || !preferBelow ? 1f : -1f;
                float minX = left + width * .5f + 6f * scale, maxX = right - width * .5f - 6f * scale;
                float minY = bottom + height * .5f + 8f * scale, maxY = top - height * .5f - 8f * scale;
                Vector2 fallback = new Vector2(Mathf.Clamp(at.x, minX, maxX), Mathf.Clamp(at.y, minY, maxY));
                int bestOverlaps = int.MaxValue;
                for (int option = 0; option < 13; option++)
                {
                    // Options 0 to 4 give offsets of 0 to 4 steps, and options 5 to 12 give -1 to
                    // -8 steps, each multiplied by sign.
                    float offset = (option < 5 ? option : -(option - 4)) * step * sign;
                    Vector2 candidate = new Vector2(Mathf.Clamp(at.x, minX, maxX), Mathf.Clamp(at.y + offset, minY, maxY));
                    Rect candidateBox = new Rect(candidate - new Vector2(width, height) * .5f, new Vector2(width, height));
                    // Candidates still touching the map are skipped; if every candidate touches
                    // it, the clamped fallback from above is used.
                    if (candidateBox.Overlaps(map)) continue;
                    int overlaps = 0;
                    foreach (Rect placed in captionBounds) if (placed.Overlaps(candidateBox)) overlaps++;
                    bool inSafeArea = candidate.x >= minX - .01f && candidate.x <= maxX + .01f && candidate.y >= minY - .01f && candidate.y <= maxY + .01f;
                    // The first candidate free of earlier boxes and within the safe area wins
                    // outright; otherwise the one with the fewest overlaps is kept.
                    if (overlaps == 0 && inSafeArea) { fallback = candidate; break; }
                    if (overlaps < bestOverlaps) { fallback = candidate; bestOverlaps = overlaps; }
                }
                at = fallback;
                box.position = at - new Vector2(width, height) * .5f;
            }
            // Only HUD triggers start the avoidance search; occupied HUD rects alone do not move
            // the box.
            if (OverlapsAny(box, desktopHudTriggers2653)) { at = AvoidDesktopHud2653(at, width, height, scale, left, right, bottom, top); box.position = at - new Vector2(width, height) * .5f; }
            // Reserving the box here makes every later PlaceCaption call this frame steer around
            // it.
            captionBounds.Add(box);
            return at;
        }
        /// <summary>
        /// Finds a spot for a box that hits a HUD trigger. It uses the first trigger the box
        /// overlaps; the list is non-empty because the caller's OverlapsAny found a hit. It tries
        /// spots next to the trigger, skips any that touch a trigger, and ranks the rest. If every
        /// spot is rejected, the original point is returned.
        /// </summary>
        Vector2 AvoidDesktopHud2653(Vector2 at, float width, float height, float scale, float left, float right, float bottom, float top)
        {
            Vector2 size = new Vector2(width, height);
            Rect footprint = new Rect(at - size * .5f, size);
            Rect trigger = desktopHudTriggers2653[0];
            foreach (Rect candidate in desktopHudTriggers2653) if (candidate.Overlaps(footprint)) { trigger = candidate; break; }
            float gap = 6f * scale, step = height + gap;
            float minX = left + width * .5f + 6f * scale, maxX = right - width * .5f - 6f * scale;
            float minY = bottom + height * .5f + 8f * scale, maxY = top - height * .5f - 8f * scale;
            // Options that overlap a HUD trigger are never chosen.
            float below = trigger.center.y >= 0f ? -1f : 1f;
            float belowY = below < 0f ? trigger.yMin - gap - height * .5f : trigger.yMax + gap + height * .5f;
            bool preferRight = at.x >= trigger.center.x;
            float sideX = preferRight ? trigger.xMax + gap + width * .5f : trigger.xMin - gap - width * .5f;
            float otherSideX = preferRight ? trigger.xMin - gap - width * .5f : trigger.xMax + gap + width * .5f;
            Vector2 fallback = at;
            int bestOverlaps = int.MaxValue, bestBlocked = int.MaxValue;
            float bestDistance = float.MaxValue;
            for (int option = 0; option < 16; option++)
            {
                // The far-side options 11 to 15 are tried only if none of options 0 to 10 was
                // accepted; bestOverlaps holds the best rank so far.
                if (option == 11 && bestOverlaps != int.MaxValue) break;
                Vector2 center;
                // Options 0 to 4 step away from the trigger's near edge by 0 to 4 steps.
                if (option < 5) center = new Vector2(at.x, belowY + below * option * step);
                else if (option < 11) center = new Vector2(option < 8 ? sideX : otherSideX, at.y + below * ((option - 5) % 3) * step);
                else
                {
                    float aboveY = below < 0f ? trigger.yMax + gap + height * .5f : trigger.yMin - gap - height * .5f;
                    // Past the opposite edge the options step further away from the trigger.
                    center = new Vector2(at.x, aboveY - below * (option - 11) * step);
                }
                Vector2 candidate = new Vector2(Mathf.Clamp(center.x, minX, maxX), Mathf.Clamp(center.y, minY, maxY));
                Rect candidateBox = new Rect(candidate - size * .5f, size);
                if (OverlapsAny(candidateBox, desktopHudTriggers2653)) continue;
                int overlaps = 0, blocked = 0;
                foreach (Rect placed in desktopHudOccupied2653) if (placed.Overlaps(candidateBox)) overlaps++;
                foreach (Rect placed in captionBounds) if (placed.Overlaps(candidateBox)) blocked++;
                bool inSafeArea = candidate.x >= minX - .01f && candidate.x <= maxX + .01f && candidate.y >= minY - .01f && candidate.y <= maxY + .01f;
                // Rank 0 means clear of HUD, clear of captions and inside the safe area. Rank 1
                // means clear of HUD only. Rank 2 means it covers an occupied HUD rect.
                int rank = overlaps == 0 && blocked == 0 && inSafeArea ? 0 : overlaps == 0 ? 1 : 2;
                // Within a rank, fewer blocking rects wins, and then the shorter distance from the
                // original point.
                int blockedScore = rank == 1 ? blocked : rank == 0 ? 0 : overlaps + blocked;
                float distance = (candidate - at).sqrMagnitude;
                if (rank < bestOverlaps || (rank == bestOverlaps && (blockedScore < bestBlocked || (blockedScore == bestBlocked && distance < bestDistance))))
                {
                    fallback = candidate; bestOverlaps = rank; bestBlocked = blockedScore; bestDistance = distance;
                }
            }
            return fallback;
        }
        /// <summary>
        /// Rebuilds the desktop HUD trigger and occupied lists in canvas space. Triggers are the
        /// union of visible target-panel children, the HeroName text, the objective, comms and
        /// toast panels, and the hero's on-screen box from the HUD. With no triggers, the occupied
        /// list stays empty and AvoidDesktopHud2653 never runs.
        /// </summary>
        void CaptureDesktopHud2653(bool mobile, Hero hero, Camera cam)
        {
            desktopHudTriggers2653.Clear(); desktopHudOccupied2653.Clear();
            Hud hud = game.hud;
            if (mobile || hud == null || hero == null) return;
            RectTransform targets = hud.TargetPanel;
            if (targets != null && targets.gameObject.activeInHierarchy)
            {
                bool hasTarget = false; Vector2 tmin = Vector2.zero, tmax = Vector2.zero;
                for (int i = 0; i < targets.childCount; i++)
                {
                    var child = targets.GetChild(i) as RectTransform;
                    if (!VisibleHudBounds2653(child, out Rect bounds)) continue;
                    tmin = hasTarget ? Vector2.Min(tmin, bounds.min) : bounds.min;
                    tmax = hasTarget ? Vector2.Max(tmax, bounds.max) : bounds.max;
                    hasTarget = true;
                }
                // Children are merged into a single rectangle padded by 4 units, so gaps between
                // them also count as covered.
                if (hasTarget) desktopHudTriggers2653.Add(Rect.MinMaxRect(tmin.x - 4f, tmin.y - 4f, tmax.x + 4f, tmax.y + 4f));
            }
            RectTransform vitals = hud.VitalsPanel;
            if (vitals != null && VisibleHudBounds2653(vitals.Find("HeroName") as RectTransform, out Rect heroName))
                desktopHudTriggers2653.Add(Rect.MinMaxRect(heroName.xMin - 4f, heroName.yMin - 4f, heroName.xMax + 4f, heroName.yMax + 4f));
            foreach (RectTransform triggerPanel in new[] { hud.ObjectivePanel, hud.CommsPanel, hud.ToastPanel })
                if (triggerPanel != null && triggerPanel.gameObject.activeInHierarchy && DesktopCanvasBounds2653(triggerPanel, triggerPanel.rect, out Rect panel))
                    desktopHudTriggers2653.Add(panel);
            if (hud.DesktopHeroBounds3699(out Rect heroScreen))
            {
                Vector2 heroMin = new Vector2(float.MaxValue, float.MaxValue), heroMax = new Vector2(float.MinValue, float.MinValue);
                for (int c = 0; c < 4; c++)
                {
                    // Bit 0 of c picks the x edge and bit 1 the y edge, so c from 0 to 3 visits
                    // all four corners.
                    Vector2 corner = new Vector2((c & 1) == 0 ? heroScreen.xMin : heroScreen.xMax, (c & 2) == 0 ? heroScreen.yMin : heroScreen.yMax);
                    Vector2 canvasCorner = UI.ScreenToCanvas(canvas, corner);
                    heroMin = Vector2.Min(heroMin, canvasCorner); heroMax = Vector2.Max(heroMax, canvasCorner);
                }
                // A degenerate hero box with no positive width or height is not added.
                if (heroMin.x < heroMax.x && heroMin.y < heroMax.y) desktopHudTriggers2653.Add(Rect.MinMaxRect(heroMin.x, heroMin.y, heroMax.x, heroMax.y));
            }
            if (desktopHudTriggers2653.Count == 0) return;
            if (desktopMap2573) desktopHudOccupied2653.Add(desktopMapBounds2573);
            foreach (RectTransform panel in new[] { vitals, hud.ObjectivePanel, hud.CommsPanel, hud.ToastPanel })
                if (panel != null && panel.gameObject.activeInHierarchy && DesktopCanvasBounds2653(panel, panel.rect, out Rect bounds)) desktopHudOccupied2653.Add(bounds);
            Vector2 at = UI.WorldToCanvas(canvas, cam, hero.Position);
            Vector2 above = UI.WorldToCanvas(canvas, cam, new Vector2(hero.Position.x, hero.VisualBounds.max.y));
            // The hero zone matches PlaceCaption's: ±62 across, from the feet to 18 above the
            // head.
            desktopHudOccupied2653.Add(Rect.MinMaxRect(at.x - 62f, at.y, at.x + 62f, above.y + 18f));
        }
        /// <summary>
        /// A HUD element counts only if it is active, has an enabled Graphic with alpha above .01,
        /// and, for Text, a non-empty string. Text uses its drawn extent rather than its full rect.
        /// </summary>
        bool VisibleHudBounds2653(RectTransform rt, out Rect bounds)
        {
            bounds = default;
            if (rt == null || !rt.gameObject.activeInHierarchy) return false;
            Graphic graphic = rt.GetComponent<Graphic>();
            if (graphic == null || !graphic.enabled || graphic.color.a <= .01f) return false;
            if (graphic is Text text && text.text.Length == 0) return false;
            return DesktopCanvasBounds2653(rt, graphic is Text drawnText ? DrawnText2653(drawnText) : rt.rect, out bounds);
        }
        /// <summary>
        /// Computes the part of a Text's rect that glyphs actually cover. Width is the preferred
        /// width when overflow is allowed, otherwise the smaller of rect and preferred widths. The
        /// box is then aligned like the text. For a rect from -100 to 100, preferred width 80 and
        /// MiddleCenter, x is -40 and width is 80.
        /// </summary>
        static Rect DrawnText2653(Text text)
        {
            Rect local = text.rectTransform.rect;
            float width = text.horizontalOverflow == HorizontalWrapMode.Overflow
                ? text.preferredWidth : Mathf.Min(local.width, text.preferredWidth);
            float height = text.verticalOverflow == VerticalWrapMode.Overflow
                ? text.preferredHeight : Mathf.Min(local.height, text.preferredHeight);
            bool left = text.alignment == TextAnchor.UpperLeft || text.alignment == TextAnchor.MiddleLeft || text.alignment == TextAnchor.LowerLeft;
            bool right = text.alignment == TextAnchor.UpperRight || text.alignment == TextAnchor.MiddleRight || text.alignment == TextAnchor.LowerRight;
            bool top = text.alignment == TextAnchor.UpperLeft || text.alignment == TextAnchor.UpperCenter || text.alignment == TextAnchor.UpperRight;
            bool bottom = text.alignment == TextAnchor.LowerLeft || text.alignment == TextAnchor.LowerCenter || text.alignment == TextAnchor.LowerRight;
            float x = left ? local.xMin : right ? local.xMax - width : local.center.x - width * .5f;
            float y = top ? local.yMax - height : bottom ? local.yMin : local.center.y - height * .5f;
            return new Rect(x, y, width, height);
        }
        /// <summary>
        /// Maps a local rect to canvas space by transforming each corner to world, then screen with
        /// a null camera, then canvas, and taking the min and max. It fails on empty input or on a
        /// result that is not positive and finite.
        /// </summary>
        bool DesktopCanvasBounds2653(RectTransform rt, Rect local, out Rect bounds)
        {
            bounds = default;
            if (rt == null || local.width <= 0f || local.height <= 0f) return false;
            Vector2 min = new Vector2(float.MaxValue, float.MaxValue), max = new Vector2(float.MinValue, float.MinValue);
            for (int i = 0; i < 4; i++)
            {
                // The corners are taken in the order (xMin,yMin), (xMin,yMax), (xMax,yMax),
                // (xMax,yMin); order does not matter for the min and max.
                float x = i == 0 || i == 1 ? local.xMin : local.xMax;
                float y = i == 0 || i == 3 ? local.yMin : local.yMax;
                Vector2 screen = RectTransformUtility.WorldToScreenPoint(null, rt.TransformPoint(new Vector2(x, y)));
                Vector2 canvasPoint = UI.ScreenToCanvas(canvas, screen);
                min = Vector2.Min(min, canvasPoint); max = Vector2.Max(max, canvasPoint);
            }
            bounds = Rect.MinMaxRect(min.x, min.y, max.x, max.y);
            return bounds.width > 0f && bounds.height > 0f && !float.IsNaN(bounds.width) && !float.IsNaN(bounds.height) && !float.IsInfinity(bounds.width) && !float.IsInfinity(bounds.height);
        }
        /// <summary>
        /// Records the desktop minimap frame as a canvas rect for PlaceCaption; on mobile, or with
        /// no active minimap frame, desktopMap2573 stays false.
        /// </summary>
        void CaptureDesktopMinimap2573(bool mobile)
        {
            desktopMap2573 = false;
            Minimap minimap = mobile || game.hud == null ? null : game.hud.minimap;
            if (minimap == null || !minimap.isActiveAndEnabled) return;
            RectTransform bounds = minimap.FrameBounds;
            if (bounds == null || !bounds.gameObject.activeInHierarchy) return;
            bounds.GetWorldCorners(desktopMapCorners2573);
            Vector2 min = new Vector2(float.MaxValue, float.MaxValue), max = new Vector2(float.MinValue, float.MinValue);
            foreach (Vector3 corner in desktopMapCorners2573)
            {
                Vector2 screen = RectTransformUtility.WorldToScreenPoint(null, corner);
                Vector2 canvasPoint = UI.ScreenToCanvas(canvas, screen);
                min = Vector2.Min(min, canvasPoint); max = Vector2.Max(max, canvasPoint);
            }
            desktopMapBounds2573 = Rect.MinMaxRect(min.x, min.y, max.x, max.y);
            desktopMap2573 = desktopMapBounds2573.width > 0f && desktopMapBounds2573.height > 0f;
        }
        /// <summary>
        /// Created lazily on the first preview and then reused.
        /// </summary>
        Image lootPreview; Text lootPreviewTitle, lootPreviewBody;
        /// <summary>
        /// Shows a comparison panel for one ground item, or hides it and clears InspectedLoot when
        /// the pickup is null, opened, has no item or is off screen. The title falls back to "GEAR
        /// COMPARISON" when GroundStatus is empty. It takes one color for upgrades, another for
        /// tradeoffs and UI.Gold otherwise.
        /// </summary>
        void RefreshLootPreview(Pickup pickup)
        {
            if (pickup == null || pickup.opened || pickup.item == null || !game.OnScreen(pickup.Position))
            {
                InspectedLoot = null;
                if (lootPreview != null) lootPreview.gameObject.SetActive(false);
                return;
            }
            if (lootPreview == null)
            {
                lootPreview = UI.PanelBox(canvas, new Color(.023f, .028f, .041f, .96f), "GroundLootPreview");
                lootPreview.raycastTarget = false;
                lootPreviewTitle = UI.Text(lootPreview.transform, "", 18, UI.Gold, TextAnchor.UpperLeft, true, "GroundLootTitle");
                lootPreviewBody = UI.Text(lootPreview.transform, "", 15, UI.Paper, TextAnchor.UpperLeft, false, "GroundLootComparison");
                lootPreviewBody.verticalOverflow = VerticalWrapMode.Truncate;
            }
            InspectedLoot = pickup;
            GearCompare.Result comparison = CompareLoot(pickup);
            string state = GearCompare.GroundStatus(comparison);
            lootPreviewTitle.text = state.Length > 0 ? state : "GEAR COMPARISON";
            lootPreviewTitle.color = comparison.upgrade ? V.Hex("7fe08a") : comparison.tradeoff ? V.Hex("f0d49b") : UI.Gold;
            lootPreviewBody.text = GearCompare.CompactSummary(comparison);
            // The scale is at least 1: with scaleFactor .6 it is 1.5, giving fonts of 27 and 22,
            // since 22.5 rounds to even.
            float sc = Mathf.Max(1f, .9f / Mathf.Max(.01f, canvas.GetComponent<Canvas>().scaleFactor));
            lootPreviewTitle.fontSize = Mathf.RoundToInt(18f * sc); lootPreviewBody.fontSize = Mathf.RoundToInt(15f * sc);
            Vector2 size = canvas.rect.size; Rect safe = Screen.safeArea;
            float safeWidth = safe.width / Mathf.Max(1, Screen.width) * size.x;
            bool portrait = Screen.height > Screen.width;
            float requestedPreviewWidth = 480f * sc;
            // In portrait the width may use the whole safe width minus margins; in landscape it is
            // capped at 40% of the safe width.
            float maxPreviewWidth = portrait ? safeWidth - 24f * sc : safeWidth * .40f;
            float width = Mathf.Min(requestedPreviewWidth, maxPreviewWidth);
            RectTransform rt = lootPreview.rectTransform; rt.pivot = new Vector2(0f, 1f); rt.anchorMin = rt.anchorMax = new Vector2(.5f, .5f);
            // A provisional height is set first so the body rect has its final width when
            // preferredHeight is measured below.
            rt.sizeDelta = new Vector2(width, 80f * sc);
            UI.Place(lootPreviewTitle.rectTransform, new Vector2(0f, 1f), new Vector2(12f * sc, -10f * sc), new Vector2(width - 24f * sc, 30f * sc), new Vector2(0f, 1f));
            UI.Place(lootPreviewBody.rectTransform, new Vector2(0f, 1f), new Vector2(12f * sc, -42f * sc), new Vector2(width - 24f * sc, 80f * sc), new Vector2(0f, 1f));
            // Height is the body text plus 56·scale, at least 112·scale and at most 40% of the
            // canvas height.
            float height = Mathf.Min(Mathf.Max(112f * sc, lootPreviewBody.preferredHeight + 56f * sc), size.y * .40f);
            rt.sizeDelta = new Vector2(width, height); lootPreviewBody.rectTransform.sizeDelta = new Vector2(width - 24f * sc, height - 52f * sc);
            float left = safe.xMin / Mathf.Max(1, Screen.width) * size.x - size.x * .5f + 12f * sc;
            // The start point is 12 in from the safe left edge and 130·scale below the safe top;
            // PlaceCaption then moves the panel off the HUD and earlier boxes.
            float bottom = safe.yMax / Mathf.Max(1, Screen.height) * size.y - size.y * .5f - 130f * sc;
            Vector2 previewCenter = PlaceCaption(new Vector2(left + width * .5f, bottom - height * .5f), width, height, game.hero, game.cam, sc);
            // The pivot is top-left, so the returned center is shifted by half the size to set
            // anchoredPosition.
            rt.anchoredPosition = new Vector2(previewCenter.x - width * .5f, previewCenter.y + height * .5f);
            lootPreview.gameObject.SetActive(true);
        }
        /// <summary>
        /// Per-frame update. The canvas is enabled only in Play, Pause, Dead and Inventory modes,
        /// and only when a hero and world exist. Motion and timers advance only in Play.
        /// </summary>
        public void Refresh(float dt)
        {
            Camera cam = game.cam;
            bool active = game.hero != null && game.world != null && (game.mode == GameMode.Play || game.mode == GameMode.Pause || game.mode == GameMode.Dead || game.mode == GameMode.Inventory);
            canvas.gameObject.SetActive(active);
            if (!active) return;
            bool live = game.mode == GameMode.Play;
            bool mobile = MobileLayout;
            Hero hero = game.hero; List<Foe> foes = game.Enemies();
            // On desktop the bounds list is cleared and the minimap and HUD are captured before
            // the numbers. Numbers then avoid them, and captions placed later must avoid the
            // numbers, since the list is not cleared again on desktop.
            if (!mobile)
            {
                captionBounds.Clear();
                CaptureDesktopMinimap2573(false);
                CaptureDesktopHud2653(false, hero, cam);
            }
            // Floating numbers.
            if (mobile)
            {
                // Clears captionBounds and the mobile lists and builds this frame's screen-space
                // blocks before any mobile placement.
                PrepareMobileSpace(hero, foes);
                mobileNumbers.Clear();
                foreach (Number candidate in numbers) if (candidate.active) mobileNumbers.Add(candidate);
                // Friendly numbers sort first, then critical, then the rest, and within each class
                // the youngest first. Only the first 8 survive. With 1 friendly, 2 critical and 7
                // others, the 2 oldest others are retired.
                mobileNumbers.Sort((x, y) =>
                {
                    int ax = x.friendly ? 0 : x.critical ? 1 : 2, ay = y.friendly ? 0 : y.critical ? 1 : 2;
                    return ax == ay ? x.age.CompareTo(y.age) : ax.CompareTo(ay);
                });
                for (int drop = 8; drop < mobileNumbers.Count; drop++) { mobileNumbers[drop].active = false; mobileNumbers[drop].text.gameObject.SetActive(false); }
            }
            foreach (Number n in mobile ? mobileNumbers : numbers) if (n.active)
                {
                    // Desktop keeps numbers visible while paused or dead; mobile hides them
                    // outside Play.
                    n.text.gameObject.SetActive(!mobile || live);
                    if (live)
                    {
                        // Gravity of 300 per second squared and a horizontal slowdown of 90 per
                        // second squared; a launch of (32, 90) peaks at .3s, when x speed has
                        // dropped to 5.
                        n.age += dt; n.groupAge += dt; n.velocity.y -= 300f * dt; n.velocity.x = Mathf.MoveTowards(n.velocity.x, 0f, 90f * dt);
                        n.drift += n.velocity * dt;
                    }
                    // Expired numbers return to the pool by clearing active; they are reused by
                    // Spawn.
                    if (n.age >= n.life) { n.active = false; n.text.gameObject.SetActive(false); continue; }
                    float pop = n.critical ? 1.35f : n.heavy ? 1.2f : 1.1f, flash = Mathf.Clamp01(n.age / .12f);
                    // The scale starts at pop (1.35 for critical numbers) and eases out cubically
                    // to 1 over the first .12s.
                    n.text.rectTransform.localScale = Vector3.one * Mathf.Lerp(pop, 1f, 1f - Mathf.Pow(1f - flash, 3f));
                    Vector2 at = UI.WorldToCanvas(canvas, cam, n.origin + n.drift);
                    Hero focused = game.hero;
                    if (focused != null)
                    {
                        Vector2 heroAt = UI.WorldToCanvas(canvas, cam, focused.Position);
                        Vector2 heroAbove = UI.WorldToCanvas(canvas, cam, new Vector2(focused.Position.x, focused.VisualBounds.max.y));
                        // A number inside the hero's column is pushed 82 units sideways: left for
                        // friendly numbers, otherwise toward its lane.
                        if (Mathf.Abs(at.x - heroAt.x) < 62f && at.y > heroAt.y - 12f && at.y < heroAbove.y + 24f)
                            at.x = heroAt.x + (n.friendly ? -1f : n.lane) * 82f;
                    }
                    if (mobile && live)
                    {
                        float scale = Mathf.Max(.01f, canvas.GetComponent<Canvas>().scaleFactor);
                        n.text.fontSize = Mathf.RoundToInt((n.critical ? 16 : n.heavy ? 14 : 12) / scale);
                        float heroScale = n.text.rectTransform.localScale.x;
                        // Size is measured in canvas units and includes the current pop scale;
                        // TryPlaceMobileCaption converts it to pixels.
                        float width = Mathf.Min(n.text.preferredWidth, n.text.rectTransform.rect.width) * heroScale + 6f / scale;
                        float height = Mathf.Min(n.text.preferredHeight, n.text.rectTransform.rect.height) * heroScale + 4f / scale;
                        // On success the last captionBounds entry is this number's box, copied to
                        // mobileHitBounds so bars and captions later avoid it.
                        if (TryPlaceMobileCaption(at, width, height, out Vector2 placed)) { at = placed; mobileHitBounds.Add(captionBounds[captionBounds.Count - 1]); }
                        else n.text.gameObject.SetActive(false);
                    }
                    else if (!mobile)
                    {
                        n.text.fontSize = n.critical ? 25 : n.heavy ? 20 : 17;
                        float heroScale = n.text.rectTransform.localScale.x;
                        float width = Mathf.Min(n.text.preferredWidth, n.text.rectTransform.rect.width) * heroScale + 6f;
                        float height = Mathf.Min(n.text.preferredHeight, n.text.rectTransform.rect.height) * heroScale + 4f;
                        at = PlaceCaption(at, width, height, hero, cam, 1f);
                    }
                    n.text.rectTransform.anchoredPosition = at;
                    // Alpha fades over the last .25s of life: at life .8 and age .7, alpha is .4.
                    Color c = n.text.color; c.a = Mathf.Clamp01((n.life - n.age) / .25f); n.text.color = c;
                }

            // Build wounded-enemy bars on demand.
            int ub = 0;
            injured.Clear();
            mobileBars.Clear();
            foreach (Foe foe in foes)
                if (foe.hp < foe.maxHp && foe.kind != "patchwork_titan" && foe != game.boss && (!mobile || (live && MobileBarRelevant(foe, hero)))) injured.Add(foe);
            // Desktop sorts by distance only when more than 12 foes qualify, since only the
            // nearest 12 get bars.
            if (mobile) injured.Sort((x, y) => MobileBarPriority(x, hero).CompareTo(MobileBarPriority(y, hero)));
            else if (injured.Count > 12) injured.Sort((x, y) => (x.Position - hero.Position).sqrMagnitude.CompareTo((y.Position - hero.Position).sqrMagnitude));
            int maximumBars = mobile ? 3 : 12;
            for (int i = 0; i < injured.Count && ub < maximumBars; i++)
            {
                Foe foe = injured[i];
                // Pooled bars are created on demand, indexed by the number of bars shown so far.
                if (ub >= bars.Count) bars.Add(MakeBar());
                Bar bar = bars[ub]; bar.root.gameObject.SetActive(true); bar.source = foe;
                // On desktop a bar sits a fixed height above the foe's position, higher for foes
                // flagged boss. On mobile it sits 10 units above the visual bounds.
                float hpHeight = foe.boss ? 230f : 145f;
                float scale = Mathf.Max(.01f, canvas.GetComponent<Canvas>().scaleFactor);
                bar.root.sizeDelta = mobile ? new Vector2(foe.elite ? 54f : 48f, foe.elite ? 6f : 5f) / scale : new Vector2(54f, 8f);
                bar.level.gameObject.SetActive(!mobile);
                Vector2 barAt = mobile ? new Vector2(foe.VisualBounds.center.x, foe.VisualBounds.max.y + 10f) : foe.Position + new Vector2(0f, hpHeight);
                bar.root.anchoredPosition = UI.WorldToCanvas(canvas, cam, barAt);
                Rect box = mobile ? Hud.RenderedBounds(bar.root) : new Rect();
                // A rejected mobile bar is hidden and ub is not advanced, so the same pooled bar
                // is tried for the next foe.
                if (mobile && (!MobileClear(box) || OverlapsAny(box, mobileBars) || OverlapsAny(box, mobileHitBounds)))
                {
                    bar.root.gameObject.SetActive(false); continue;
                }
                // The fill ratio is hp over maxHp; elite bars on mobile take the foe's rank color.
                bar.fill.fillAmount = foe.hp / foe.maxHp; bar.fill.color = mobile && foe.elite ? foe.RankColor : new Color(.85f, .2f, .13f);
                bar.level.text = (foe.elite ? "ELITE  " : "") + "LV " + foe.level;
                if (mobile) mobileBars.Add(box);
                ub++;
            }
            // Bars beyond those used this frame are hidden but kept for reuse.
            for (int i = ub; i < bars.Count; i++) bars[i].root.gameObject.SetActive(false);

            int cu = 0;
            Pickup nearby = game.NearInteractable();
            bool mobileInteract = TouchHud.Instance != null && TouchHud.Instance.Active && !Controls.UsingPhysicalPad;
            // The inspected gear pickup depends on input. Touch uses the nearby interactable if it
            // is equipment, a physical pad uses NearLoot, and mouse play leaves it null.
            Pickup gear = mobileInteract ? nearby != null && nearby.kind == "equipment" ? nearby : null : Controls.UsingPhysicalPad ? game.NearLoot() : null;
            // Hover lookup happens only with a mouse, no pad and the pointer not over UI.
            Pickup hovered = !Controls.UsingPad && !mobileInteract && Mouse.current != null && !game.PointerOverUI ? game.HoverPickup() : null;
            RefreshComparisonCache(hero);
            // On mobile the numbers' boxes leave captionBounds here, but they stay in
            // mobileHitBounds, which caption placement still checks.
            if (mobile) captionBounds.Clear();
            // The desktop hint's screen rect is converted to canvas space and reserved so captions
            // stay off it.
            if (!mobile && game.hud != null && game.hud.DesktopHintScreenBounds1931(out Rect hintScreen))
            {
                Vector2 hintMin = new Vector2(float.MaxValue, float.MaxValue), hintMax = new Vector2(float.MinValue, float.MinValue);
                foreach (Vector2 screen in new[] { hintScreen.min, new Vector2(hintScreen.xMin, hintScreen.yMax), hintScreen.max, new Vector2(hintScreen.xMax, hintScreen.yMin) })
                {
                    Vector2 canvasPoint = UI.ScreenToCanvas(canvas, screen);
                    hintMin = Vector2.Min(hintMin, canvasPoint); hintMax = Vector2.Max(hintMax, canvasPoint);
                }
                captionBounds.Add(Rect.MinMaxRect(hintMin.x, hintMin.y, hintMax.x, hintMax.y));
            }
            CaptureDesktopMinimap2573(mobile);
            // Captured again before captions; on mobile both calls only reset their state and
            // return.
            CaptureDesktopHud2653(mobile, hero, cam);
            // Holding the loot-labels action widens the caption radius to 900 units.
            bool expanded = Controls.Held(Act.LootLabels);
            if (mobile) SelectMobileCaptions(nearby, gear, hero, live);
            foreach (Pickup loot in mobile ? mobileCaptions : game.pickups as IEnumerable<Pickup>)
            {
                // Opened pickups are skipped unless they are chests.
                if (loot == null || loot.opened && loot.kind != "chest") continue;
                string label = loot.Label; if (label.Length == 0) continue;
                float distance = Vector2.Distance(loot.Position, hero.Position);
                // This is first computed as "hide" and then inverted. A caption shows for the
                // nearby or hovered pickup, portals, missions and lifts, nodes within 700, bonuses
                // within 500, anything within 900 while expanded, and equipment within 160.
                bool overflow = loot != nearby && loot != hovered
                    && loot.kind != "portal" && loot.kind != "mission" && loot.kind != "lift"
                    && !(loot.kind == "node" && distance < 700f)
                    && !(loot.kind == "bonus" && distance < 500f)
                    && !(expanded && distance < 900f)
                    && !(loot.kind == "equipment" && distance < 160f);
                overflow = !overflow;
                // On mobile the list being iterated is mobileCaptions itself, so each of its
                // entries qualifies.
                if (mobile) overflow = mobileCaptions.Contains(loot);
                if (!overflow) continue;
                if (cu >= captions.Count) captions.Add(MakeCaption());
                Caption c = captions[cu++]; c.source = loot;
                c.back.gameObject.SetActive(true);
                if (mobile && loot.kind != "equipment")
                {
                    // The default interact prompt is stripped from mobile labels and re-added only
                    // for the nearby pickup, as "USE" on touch.
                    string defaultPrompt = Controls.Label(Act.Interact) + " / ";
                    if (label.StartsWith(defaultPrompt)) label = label.Substring(defaultPrompt.Length);
                    if (loot == nearby) label = (mobileInteract ? "USE" : Controls.Label(Act.Interact)) + " / " + label;
                }
                // Equipment that is nearby or inspected gets the input-specific prefix: "USE" on
                // touch, "A" on a physical pad, otherwise the interact binding.
                string prefix = loot.kind == "equipment" && (loot == nearby || loot == gear) ? ((mobileInteract ? "USE" : Controls.UsingPhysicalPad ? "A" : Controls.Label(Act.Interact)) + " / ") : "";
                string equipmentDisplay = "";
                if (loot.kind == "equipment" && loot.item != null)
                {
                    var comparison = CompareLoot(loot);
                    string state = GearCompare.GroundStatus(comparison);
                    if (state.Length > 0)
                    {
                        string cue = comparison.upgrade ? "#7fe08a" : comparison.tradeoff ? "#f0d49b" : "#b7b0a9";
                        // The state is added on a new line as rich text, with one color each for
                        // upgrades and tradeoffs and a neutral color otherwise.
                        equipmentDisplay = "\n<color=" + cue + ">" + state + "</color>";
                    }
                    // The bag note appears only when the item could be equipped but the pickup
                    // would not fit.
                    if (!comparison.pickupFits && comparison.canEquip) equipmentDisplay += " <color=#c6bcae>• BAG FULL</color>";
                }
                c.text.text = prefix + label + equipmentDisplay; MapData.Style objective = MapData.PickupStyle019(game, loot);
                bool showObjective = MapData.WorldObjectiveMarker019(loot);
                c.marker019.gameObject.SetActive(showObjective);
                if (showObjective) { c.marker019.sprite = MapMarkerArt.Icon(objective.symbol); c.marker019.color = objective.color; }
                c.text.color = showObjective ? objective.color : loot.LabelColor;
                c.back.color = loot == nearby ? new Color(.12f, .07f, .03f, .94f) : new Color(.015f, .015f, .02f, .88f);
                float scale = Mathf.Max(1f, .9f / Mathf.Max(.01f, canvas.GetComponent<Canvas>().scaleFactor));
                // Desktop uses the same at-least-1 scale as the loot preview; mobile uses the
                // inverse scale factor so text keeps a fixed pixel size.
                if (mobile) scale = 1f / Mathf.Max(.01f, canvas.GetComponent<Canvas>().scaleFactor);
                c.text.fontSize = Mathf.RoundToInt((mobile ? 11 : 16) * scale);
                float safeWidth = canvas.rect.width * Screen.safeArea.width / Mathf.Max(1, Screen.width);
                // Width is the text plus 18·scale of padding (36 with the marker), at least
                // 80·scale, capped at the safe width minus 24·scale, and on mobile at most
                // 260·scale.
                float captionWidth = Mathf.Min(mobile ? Mathf.Min(260f * scale, safeWidth - 24f * scale) : safeWidth - 24f * scale, Mathf.Max(80f * scale, c.text.preferredWidth + (showObjective ? 36 : 18) * scale));
                // The provisional size and offsets are set before preferredHeight is read, so
                // wrapping uses the final width.
                c.back.rectTransform.sizeDelta = new Vector2(captionWidth, 28f * scale);
                UI.Place(c.marker019.rectTransform, new Vector2(0f, .5f), new Vector2(13f * scale, 0f), Vector2.one * 14f * scale, Vector2.one * .5f);
                c.text.rectTransform.offsetMin = new Vector2((showObjective ? 26 : 3) * scale, 3f * scale);
                c.text.rectTransform.offsetMax = new Vector2(-3f * scale, -3f * scale);
                // Desktop heights are clamped to between 28 and 108 times the scale, mobile
                // heights to between 22 and 64.
                float captionHeight = Mathf.Clamp(c.text.preferredHeight + 10f * scale, (mobile ? 22 : 28) * scale, (mobile ? 64 : 108) * scale);
                c.back.rectTransform.sizeDelta = new Vector2(captionWidth, captionHeight);
                // The rise above the pickup depends on its kind: 190 for portals and lifts, 120
                // for chests, bonuses, missions and nodes, 70 otherwise.
                float rise = loot.kind == "portal" || loot.kind == "lift" ? 190f : loot.kind == "chest" || loot.kind == "bonus" ? 120f : loot.kind == "mission" || loot.kind == "node" ? 120f : 70f;
                Vector2 at = UI.WorldToCanvas(canvas, cam, loot.Position + new Vector2(0, rise));
                if (mobile)
                {
                    // A mobile caption with no free spot gives its pooled slot back (cu--) so the
                    // next pickup reuses it.
                    if (!TryPlaceMobileCaption(at, captionWidth, captionHeight, out Vector2 placed)) { c.source = null; c.back.gameObject.SetActive(false); cu--; continue; }
                    c.back.rectTransform.anchoredPosition = placed;
                }
                else c.back.rectTransform.anchoredPosition = PlaceCaption(at, captionWidth, captionHeight, hero, cam, scale);
            }
            // Unused captions lose their source so GroundCaption and VisibleCaptions ignore them.
            for (int i = cu; i < captions.Count; i++) { captions[i].source = null; captions[i].back.gameObject.SetActive(false); }
            // The preview follows hovered equipment first, then the inspected gear, then nearby
            // equipment; it shows only in Play on desktop.
            Pickup inspected = hovered != null && hovered.kind == "equipment" ? hovered : gear;
            if (inspected == null && nearby != null && nearby.kind == "equipment") inspected = nearby;
            RefreshLootPreview(live && !mobile ? inspected : null);
            World w = game.world;
            // Zone labels show only on desktop, outside encounters and for explored zones, as a
            // two-digit number and a name, for example "01 / name".
            for (int i = 0; i < w.zones.Count; i++)
            {
                if (i >= zoneTexts.Count)
                {
                    Text z = UI.Text(canvas, "", 15, new Color(.73f, .62f, .44f, .9f), TextAnchor.MiddleLeft, false, "Zone");
                    z.rectTransform.sizeDelta = new Vector2(320f, 22f); z.rectTransform.pivot = new Vector2(0f, .5f);
                    UI.Shadowed(z, 1.5f, .9f);
                    zoneTexts.Add(z);
                }
                Text zone = zoneTexts[i];
                bool explored = !mobile && !game.encounterActive && w.ZoneExplored(i);
                zone.gameObject.SetActive(explored);
                if (!explored) continue;
                zone.text = (i + 1).ToString("00") + " / " + w.zones[i].name;
                zone.rectTransform.anchoredPosition = UI.WorldToCanvas(canvas, cam, Iso.World(w.zones[i].at) + new Vector2(-95f, -90f));
            }
            for (int i = w.zones.Count; i < zoneTexts.Count; i++) zoneTexts[i].gameObject.SetActive(false);

            // Plates and the guide come last, so on desktop they are placed around everything
            // reserved above.
            RefreshPlates(cam, live); MissionGuide(hero, cam, dt, live);
        }
        /// <summary>
        /// Mobile per-frame state in screen pixels: the inset safe area, the padded hero box, and
        /// whether combat is active.
        /// </summary>
        Rect mobileSafe, mobileHero; bool mobileCombat; float healthCleanup;
        readonly List<Pickup> mobileCaptions = new List<Pickup>();
        readonly List<Rect> mobileBlocked = new List<Rect>();
        readonly List<Rect> mobileBars = new List<Rect>();
        readonly List<Rect> mobileHitBounds = new List<Rect>();
        /// <summary>
        /// Builds the mobile screen-space picture for this frame. It insets the safe area by 6
        /// pixels, pads the hero's screen box by 6, clears all placement lists, and blocks visible
        /// HUD panels and touch controls. It also decides whether combat is active. Combat is on
        /// during an encounter, or when a non-practice foe within 480 units is not idle, is
        /// charging, or was struck in the last 2.5s.
        /// </summary>
        void PrepareMobileSpace(Hero hero, List<Foe> enemies)
        {
            mobileSafe = Screen.safeArea; mobileSafe = Rect.MinMaxRect(mobileSafe.xMin + 6f, mobileSafe.yMin + 6f, mobileSafe.xMax - 6f, mobileSafe.yMax - 6f);
            Bounds heroBody = hero.VisualBounds;
            Vector2 hmin = game.cam.WorldToScreenPoint(heroBody.min), hmax = game.cam.WorldToScreenPoint(heroBody.max);
            mobileHero = Rect.MinMaxRect(hmin.x - 6f, hmin.y - 6f, hmax.x + 6f, hmax.y + 6f);
            mobileBlocked.Clear(); mobileBars.Clear(); mobileHitBounds.Clear(); captionBounds.Clear();
            Hud hud = game.hud;
            foreach (RectTransform panel in new[] { hud.VitalsPanel, hud.ObjectivePanel, hud.SurgePanel, hud.TargetPanel, hud.CommsPanel, hud.ToastPanel, hud.CompactControllerPanel, hud.root.Find("LevelBanner") as RectTransform, hud.minimap.FrameBounds })
                AddMobileBlock(panel);
            if (TouchHud.Instance != null)
                foreach (RectTransform control in TouchHud.Instance.VisibleControlRects) AddMobileBlock(control);
            mobileCombat = game.encounterActive;
            foreach (Foe foe in enemies)
            {
                HealthChange tracked;
                // A new entry counts as recently hurt only if the foe is already wounded;
                // otherwise -10 keeps it outside the 2.5s window.
                if (!healthChanges.TryGetValue(foe, out tracked)) { tracked = new HealthChange { hp = foe.hp, recent = foe.hp < foe.maxHp ? Time.unscaledTime : -10f }; healthChanges[foe] = tracked; }
                // A drop of more than .001 hp restarts the recent-damage clock that
                // MobileBarRelevant reads.
                if (foe.hp < tracked.hp - .001f) tracked.recent = Time.unscaledTime;
                tracked.hp = foe.hp;
                if (!foe.practice && (foe.Position - hero.Position).sqrMagnitude < 480f * 480f && (foe.state != FoeState.Idle || foe.Charging || (foe == game.lastStruck && Time.unscaledTime - game.lastStruckTime < 2.5f)))
                    mobileCombat = true;
            }
            // Every 3s of unscaled time, entries for null, dead or absent foes are removed; they
            // go through staleHealth so the dictionary is not changed while it is enumerated.
            if (Time.unscaledTime >= healthCleanup)
            {
                healthCleanup = Time.unscaledTime + 3f; staleHealth.Clear();
                foreach (KeyValuePair<Foe, HealthChange> item in healthChanges) if (item.Key == null || item.Key.dead || !enemies.Contains(item.Key)) staleHealth.Add(item.Key);
                foreach (Foe foe in staleHealth) healthChanges.Remove(foe);
            }
        }
        readonly Dictionary<Foe, HealthChange> healthChanges = new Dictionary<Foe, HealthChange>();
        class HealthChange { public float hp, recent; }
        readonly List<Foe> staleHealth = new List<Foe>();
        void AddMobileBlock(RectTransform panel)
        {
            if (panel == null || !panel.gameObject.activeInHierarchy) return;
            // Blocks are padded by 4 pixels on every side.
            Rect box = Hud.RenderedBounds(panel); mobileBlocked.Add(Rect.MinMaxRect(box.xMin - 4f, box.yMin - 4f, box.xMax + 4f, box.yMax + 4f));
        }
        static bool OverlapsAny(Rect box, List<Rect> others) { foreach (Rect other in others) if (box.Overlaps(other)) return true; return false; }
        /// <summary>
        /// True only when the box lies fully inside the inset safe area and touches neither the
        /// hero box nor any blocked rect.
        /// </summary>
        bool MobileClear(Rect box) { return box.xMin >= mobileSafe.xMin && box.xMax <= mobileSafe.xMax && box.yMin >= mobileSafe.yMin && box.yMax <= mobileSafe.yMax && !box.Overlaps(mobileHero) && !OverlapsAny(box, mobileBlocked); }
        /// <summary>
        /// A mobile bar needs the foe within 520 units, on screen and in clear sight. It must also
        /// be elite, hovered, struck by the hero in the last 2.5s, or have lost hp in the last
        /// 2.5s.
        /// </summary>
        bool MobileBarRelevant(Foe foe, Hero hero)
        {
            if ((foe.Position - hero.Position).sqrMagnitude > 520f * 520f || !game.OnScreen(foe.Position) || !game.world.ClearSight(hero.Position, foe.Position)) return false;
            if (!foe.elite && foe != game.hoveredFoe && !(foe == game.lastStruck && Time.unscaledTime - game.lastStruckTime < 2.5f) && !(healthChanges.TryGetValue(foe, out HealthChange tracked) && Time.unscaledTime - tracked.recent < 2.5f)) return false;
            return true;
        }
        float MobileBarPriority(Foe foe, Hero hero)
        {
            // The offsets are not absolute: an elite 800 units away scores 640000 - 500000 =
            // 140000, which ranks after a plain foe 300 away at 90000.
            return (foe == game.lastStruck ? -1000000f : foe.elite ? -500000f : 0f) + (foe.Position - hero.Position).sqrMagnitude;
        }
        /// <summary>
        /// Picks up to three pickups for mobile captions: the focused interactable, then the
        /// inspected gear if different, then the best nearby landed pickup. The third is picked
        /// only outside combat and when fewer than two were picked.
        /// </summary>
        void SelectMobileCaptions(Pickup focus, Pickup loot, Hero hero, bool live)
        {
            mobileCaptions.Clear();
            if (!live || hero.dead) return;
            if (focus != null && game.OnScreen(focus.Position)) mobileCaptions.Add(focus);
            if (loot != null && loot != focus && game.OnScreen(loot.Position)) mobileCaptions.Add(loot);
            if (mobileCombat || mobileCaptions.Count >= 2) return;
            Pickup best = null; float score = float.MaxValue;
            foreach (Pickup candidate in game.pickups)
            {
                if (candidate == null || candidate.opened || mobileCaptions.Contains(candidate) || !candidate.Landed || !game.OnScreen(candidate.Position)) continue;
                float distance = (candidate.Position - hero.Position).sqrMagnitude;
                // Candidates must be within 160 units for equipment or 220 for others, in clear
                // sight, labeled and not health pickups.
                if (distance > (candidate.kind == "equipment" ? 160f * 160f : 220f * 220f) || !game.world.ClearSight(hero.Position, candidate.Position) || candidate.Label.Length == 0 || candidate.kind == "health") continue;
                // Equipment gets a 50000 bonus on squared distance: equipment 150 away scores
                // -27500 and beats a chest 50 away at 2500.
                float value = distance + (candidate.kind == "equipment" ? -50000f : 0f);
                if (value < score) { score = value; best = candidate; }
            }
            if (best != null) mobileCaptions.Add(best);
        }
        /// <summary>
        /// Finds a mobile screen spot nearest the requested canvas point and reserves it in
        /// captionBounds. Candidates are the point itself, spots above, right, left and below the
        /// hero, then a grid over the safe area. Each is clamped into the safe area and rejected if
        /// not clear or if it hits captions, bars or numbers.
        /// </summary>
        bool TryPlaceMobileCaption(Vector2 canvasAt, float width, float height, out Vector2 placed)
        {
            float scale = Mathf.Max(.01f, canvas.GetComponent<Canvas>().scaleFactor);
            Vector2 proposed = RectTransformUtility.WorldToScreenPoint(null, canvas.TransformPoint(canvasAt));
            // Canvas sizes become pixels by multiplying by the scale factor, matching the pixel
            // rects it is tested against.
            float w = width * scale, h = height * scale;
            List<Vector2> candidates = new List<Vector2> {
                proposed,
                new Vector2(proposed.x, mobileHero.yMax + h * .5f + 8f),
                new Vector2(mobileHero.xMax + w * .5f + 8f, proposed.y),
                new Vector2(mobileHero.xMin - w * .5f - 8f, proposed.y),
                new Vector2(proposed.x, mobileHero.yMin - h * .5f - 8f)
            };
            // Grid rows go from the top down, every h + 8 pixels, and columns every max(40, w/2)
            // pixels; a 30-pixel caption gives rows 38 pixels apart.
            for (float y = mobileSafe.yMax - h * .5f; y >= mobileSafe.yMin + h * .5f; y -= h + 8f)
                for (float x = mobileSafe.xMin + w * .5f; x <= mobileSafe.xMax - w * .5f; x += Mathf.Max(40f, w * .5f)) candidates.Add(new Vector2(x, y));
            Vector2 best = Vector2.zero; float bestScore = float.MaxValue;
            foreach (Vector2 candidate in candidates)
            {
                Vector2 screen = new Vector2(Mathf.Clamp(candidate.x, mobileSafe.xMin + w * .5f, mobileSafe.xMax - w * .5f), Mathf.Clamp(candidate.y, mobileSafe.yMin + h * .5f, mobileSafe.yMax - h * .5f));
                Rect box = new Rect(screen - new Vector2(w, h) * .5f, new Vector2(w, h));
                if (!MobileClear(box) || OverlapsAny(box, captionBounds) || OverlapsAny(box, mobileBars) || OverlapsAny(box, mobileHitBounds)) continue;
                float score = (screen - proposed).sqrMagnitude;
                if (score >= bestScore) continue;
                bestScore = score; best = screen;
            }
            // placed is assigned before the failure check because an out parameter must be set on
            // every return.
            placed = UI.ScreenToCanvas(canvas, best);
            if (bestScore == float.MaxValue) return false;
            captionBounds.Add(new Rect(best - new Vector2(w, h) * .5f, new Vector2(w, h)));
            return true;
        }
    }
}
