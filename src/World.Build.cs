using System;
using System.Collections.Generic;
using UnityEngine;

namespace SeltaVik
{
    public partial class World
    {
        // Authored walls are thin volumes this far to each side of their line and past their ends
        // (collision units).
        const double WallHalf = 4;
        // Solid dressing keeps this much room (a Titan's body) beside a reserved route.
        const double RouteLane = 30;
        static readonly string[] DressingKinds = { "barricade", "planter", "pipe_bank", "anchor", "lamp" };

        Dictionary<string, object> venueLayout;
        string propFolder = "districts";
        bool cafeAnnex, preserveDressingFloor018;
        HashSet<Vector2Int> forwardFloor = new HashSet<Vector2Int>();
        List<Vector2Int> optionalCafeEntry034 = new List<Vector2Int>(), optionalCafeRejoin034 = new List<Vector2Int>();
        List<(Vector2 A, Vector2 B, string Kind, float Height, GameObject Body)> venueWalls = new List<(Vector2, Vector2, string, float, GameObject)>();
        readonly List<Volume> wallVolumes = new List<Volume>();
        readonly List<SpriteRenderer> fadeables = new List<SpriteRenderer>();
        readonly List<Renderer> floorRenderers = new List<Renderer>(), shellRenderers = new List<Renderer>();
        readonly List<Vector2Int> slamCover = new List<Vector2Int>();
        readonly List<GameObject> slamCoverArt = new List<GameObject>();
        Transform ground, lights;

        // ---------------------------------------------------------------- campaign maps

        /// <summary>
        /// Builds a venue from its authored layout: floor cells, zones and walls. The comic
        /// convention unless cafe is set.
        /// </summary>
        public void BuildVenue(bool cafe, int seed)
        {
            venueLayout = Json.Load("environments/" + (cafe ? "gaming_cafe" : "comic_con") + "/reference/layout") ?? new Dictionary<string, object>();
            var cells = new List<Vector2Int>();
            foreach (object raw in J.Arr(venueLayout, "floor_cells")) cells.Add(Vector2Int.RoundToInt(J.V2(raw)));
            int w = J.I(venueLayout, "width", 0), d = J.I(venueLayout, "depth", 0);
            foreach (Vector2Int c in cells) { w = Mathf.Max(w, c.x + 1); d = Mathf.Max(d, c.y + 1); }
            Allocate(w, d);
            this.cafe = cafe; district = false; annexFirstZone = -1; zones.Clear();
            propFolder = cafe ? "gaming_cafe" : "comic_con";
            foreach (Vector2Int c in cells) SetFloor(c.x, c.y);
            foreach (object raw in J.Arr(venueLayout, "zones")) zones.Add(ZoneOf(J.Obj(raw)));
            foreach (object raw in J.Arr(venueLayout, "walls"))
            {
                var wall = J.Obj(raw);
                AddVenueWall(J.V2(J.Get(wall, "a")), J.V2(J.Get(wall, "b")), J.B(wall, "glass", false), J.F(wall, "height", 116f));
            }
            FinishGrid();
            BuildGround();
        }

        /// <summary>
        /// Adds the chapter's expansion rooms to the cafe, before its final zone, with their links
        /// and a corridor from the first and the last mission room to the nearest venue floor. A
        /// direct cafe keeps those corridors shut at the venue, so the annex stays off its route.
        /// </summary>
        public void AddAnnex(Dictionary<string, object> chapter)
        {
            var rooms = J.Arr(chapter, "expansion_rooms");
            if (rooms.Count == 0 || zones.Count == 0) return;
            cafeAnnex = cafe;
            Vector2Int extent = Extent(rooms);
            Resize(Mathf.Max(J.I(chapter, "width", 0), extent.x), Mathf.Max(J.I(chapter, "depth", 0), extent.y));
            var venue = (bool[])floor.Clone();
            annexFirstZone = zones.Count - 1;
            var added = new List<Zone>();
            foreach (object raw in rooms) { var room = J.Obj(raw); LayRoom(room); added.Add(ZoneOf(room)); }
            zones.InsertRange(annexFirstZone, added);
            foreach (object raw in J.Arr(chapter, "annex_links")) LayLink(rooms, J.Obj(raw));
            bool direct = J.B(chapter, "cafe_direct001", false);
            optionalCafeEntry034 = ConnectAnnex(J.Obj(rooms[0]), venue, direct);
            optionalCafeRejoin034 = ConnectAnnex(J.Obj(rooms[Mathf.Min(11, rooms.Count - 1)]), venue, direct);
            FinishGrid();
            CarveForwardRoutes(chapter);
            FinishGrid();
            BuildGround();
        }

        /// <summary>
        /// Lays a five-cell corridor from an annex room to the nearest venue floor and returns its
        /// mouth, the new cells beside venue floor. When shut, the mouth is left solid and nothing
        /// is returned.
        /// </summary>
        List<Vector2Int> ConnectAnnex(Dictionary<string, object> room, bool[] venue, bool shut)
        {
            var mouth = new List<Vector2Int>();
            Vector2Int start = Vector2Int.RoundToInt(J.V2(J.Get(room, "at")));
            int target = -1; long best = long.MaxValue;
            for (int i = 0; i < venue.Length; i++)
            {
                if (!venue[i]) continue;
                long dx = i % width - start.x, dy = i / width - start.y;
                if (dx * dx + dy * dy < best) { best = dx * dx + dy * dy; target = i; }
            }
            if (target < 0) return mouth;
            var end = new Vector2(target % width, target / width);
            var corner = new Vector2(end.x, start.y);
            var laid = new List<Vector2Int>();
            LayCorridor(new Vector2(start.x, start.y), corner, 5, laid);
            LayCorridor(corner, end, 5, laid);
            foreach (Vector2Int c in laid)
            {
                bool touches = false;
                for (int d = 0; d < 4; d++)
                {
                    int nx = c.x + (d == 0 ? 1 : d == 1 ? -1 : 0), ny = c.y + (d == 2 ? 1 : d == 3 ? -1 : 0);
                    if (InBounds(nx, ny) && venue[nx + ny * width]) touches = true;
                }
                if (touches) mouth.Add(c);
            }
            if (!shut)
            {
                // Wall pieces standing across the open mouth are taken down.
                foreach (Vector2Int c in mouth)
                    for (int d = 0; d < 4; d++)
                    {
                        int nx = c.x + (d == 0 ? 1 : d == 1 ? -1 : 0), ny = c.y + (d == 2 ? 1 : d == 3 ? -1 : 0);
                        if (InBounds(nx, ny) && venue[nx + ny * width]) foreach (Volume wall in WallsBetween(c.x, c.y, nx, ny)) RemoveWall(wall);
                    }
                return mouth;
            }
            foreach (Vector2Int c in mouth) solid[c.x + c.y * width] = true;
            Changed();
            return new List<Vector2Int>();
        }

        /// <summary>
        /// Builds a district from the chapter's rooms and links. The final chapter's realm zone is
        /// reserved for the Fennoria Realm.
        /// </summary>
        public void BuildDistrict(Dictionary<string, object> chapter, int stage)
        {
            var rooms = J.Arr(chapter, "rooms");
            Vector2Int extent = Extent(rooms);
            Allocate(Mathf.Max(J.I(chapter, "width", 0), extent.x), Mathf.Max(J.I(chapter, "depth", 0), extent.y));
            cafe = false; district = true; venueLayout = null; propFolder = "districts"; zones.Clear();
            foreach (object raw in rooms) { var room = J.Obj(raw); LayRoom(room); zones.Add(ZoneOf(room)); }
            foreach (object raw in J.Arr(chapter, "links")) LayLink(rooms, J.Obj(raw));
            // Compose places the expansion rooms just before the final room.
            int expansion = J.Arr(chapter, "expansion_rooms").Count;
            annexFirstZone = expansion > 0 && rooms.Count > expansion ? rooms.Count - 1 - expansion : -1;
            realmZone = stage >= 5 ? zones.FindIndex(z => z.name == RealmName) : -1;
            FinishGrid();
            BuildGround();
        }

        /// <summary>
        /// Finishes a campaign map once its chapter is known: the arena gate is placed in front of
        /// the campaign boss's zone (or the last boss beat's, or the final zone).
        /// </summary>
        public void DecorateAnnex(Dictionary<string, object> chapter)
        {
            if (zones.Count == 0) return;
            int arena = -1;
            foreach (object raw in J.Arr(chapter, "beats"))
            {
                var beat = J.Obj(raw);
                if (arena < 0 && J.B(beat, "campaign_boss", false)) arena = J.I(beat, "zone", 0);
            }
            if (arena < 0) foreach (object raw in J.Arr(chapter, "beats")) if (J.S(J.Obj(raw), "role", "") == "boss") arena = J.I(J.Obj(raw), "zone", 0);
            if (arena < 0) arena = zones.Count - 1;
            PlaceArenaGate(Mathf.Clamp(arena, 0, zones.Count - 1));
        }

        /// <summary>
        /// In a cafe with an annex, a forward chapter whose next objective cannot be walked to
        /// from the previous one gets a three-cell corridor between their zone centres. Only void
        /// cells are opened; they are kept in forwardFloor.
        /// </summary>
        void CarveForwardRoutes(Dictionary<string, object> chapter)
        {
            if (!cafeAnnex || !J.B(chapter, "forward_flow", false) || zones.Count == 0) return;
            int previous = 0;
            foreach (object raw in J.Arr(chapter, "beats"))
            {
                int zone = Mathf.Clamp(J.I(J.Obj(raw), "zone", 0), 0, zones.Count - 1);
                if (zone != previous)
                {
                    Vector2Int a = Vector2Int.RoundToInt(zones[previous].at), b = Vector2Int.RoundToInt(zones[zone].at);
                    Components();
                    bool joined = WalkableCell(a.x, a.y) && WalkableCell(b.x, b.y) && component[a.x + a.y * width] == component[b.x + b.y * width];
                    if (!joined)
                    {
                        var laid = new List<Vector2Int>();
                        var corner = new Vector2(b.x, a.y);
                        LayCorridor(new Vector2(a.x, a.y), corner, 3, laid);
                        LayCorridor(corner, new Vector2(b.x, b.y), 3, laid);
                        forwardFloor.UnionWith(laid);
                    }
                }
                previous = zone;
            }
        }

        // ---------------------------------------------------------------- hubs, Deadnet, Slam

        /// <summary>
        /// Builds a hub from its layout's rooms, links and placements. A placement whose module has
        /// a collision polygon is a physical prop, as in a venue; the rest are drawn only. The
        /// random street dressing never comes here, so the hub floor stays open.
        /// A placement with requires_restoration waits for that many restored contracts.
        /// </summary>
        public void BuildHaven(Dictionary<string, object> layout)
        {
            var rooms = J.Arr(layout, "rooms");
            Vector2Int extent = Extent(rooms);
            Allocate(Mathf.Max(J.I(layout, "width", 0), extent.x), Mathf.Max(J.I(layout, "depth", 0), extent.y));
            cafe = district = false; annexFirstZone = -1; venueLayout = null; zones.Clear();
            preserveDressingFloor018 = true;
            propFolder = J.S(layout, "modules", "arlington");
            foreach (object raw in rooms) { var room = J.Obj(raw); LayRoom(room); zones.Add(ZoneOf(room)); }
            foreach (object raw in J.Arr(layout, "links")) LayLink(rooms, J.Obj(raw));
            FinishGrid();
            BuildGround();
            var placements = J.Arr(layout, "placements");
            if (placements.Count == 0) return;
            var modules = Json.Load("environments/" + propFolder + "/modules");
            foreach (object raw in placements)
            {
                var placement = J.Obj(raw);
                int restoration = J.I(placement, "requires_restoration", 0);
                if (restoration > 0 && Game.Restoration < restoration) continue;
                string kind = J.S(placement, "prop", J.S(placement, "kind", ""));
                var module = J.Obj(modules, kind);
                Vector2 at = Iso.World(J.V2(J.Get(placement, "at")));
                if (AddProp(at, module, J.F(placement, "scale", 1f), "Prop_" + kind) != null) continue;
                Sprite sprite = PropSprite(propFolder, module);
                if (sprite == null) continue;
                SpriteRenderer body = Art.Renderer(Child("Dressing"), "Placement", sprite, Art.SpriteMat, Depth.Of(at.y));
                body.transform.position = at;
                body.transform.localScale = Vector3.one * J.F(placement, "scale", J.F(module, "native_scale", 1f));
                fadeables.Add(body);
            }
        }

        /// <summary>
        /// Builds a Deadnet run from its generated layout: the room cells and the separate boss
        /// arena disc. Each room is a zone named after its module.
        /// </summary>
        public void BuildDeadnet(DeadnetLayout layout, Dictionary<string, object> dungeon = null)
        {
            Allocate(layout.width, layout.height);
            cafe = district = false; annexFirstZone = -1; venueLayout = null; propFolder = "districts"; zones.Clear();
            foreach (Vector2Int c in layout.cells) SetFloor(c.x, c.y);
            foreach (Vector2Int c in layout.arenaCells) SetFloor(c.x, c.y);
            foreach (DeadnetLayout.Room room in layout.rooms)
                zones.Add(new Zone { name = room.id, at = new Vector2(room.center.x, room.center.y), size = new Vector2(17f, 17f) });
            FinishGrid();
            BuildGround();
        }

        /// <summary>
        /// The Server Slam arena: a disc of radius 22 round cell (32, 32).
        /// </summary>
        public void BuildSlamArena()
        {
            Allocate(64, 64);
            cafe = district = false; annexFirstZone = -1; venueLayout = null; propFolder = "districts"; zones.Clear();
            for (int y = 0; y < 64; y++) for (int x = 0; x < 64; x++) if ((x - 32) * (x - 32) + (y - 32) * (y - 32) <= 22 * 22) SetFloor(x, y);
            zones.Add(new Zone { name = "SERVER SLAM", at = new Vector2(32f, 32f), size = new Vector2(45f, 45f) });
            FinishGrid();
            BuildGround();
            EvolveSlam(0);
        }

        /// <summary>
        /// Re-lays the arena's cover for a round: 4, 6 or 8 pillars on a ring ten cells out,
        /// turned half a radian further each round.
        /// </summary>
        public void EvolveSlam(int round)
        {
            Unblock(slamCover); slamCover.Clear();
            foreach (GameObject art in slamCoverArt) if (art != null) Destroy(art);
            slamCoverArt.Clear();
            int count = 4 + (round % 3) * 2;
            for (int k = 0; k < count; k++)
            {
                float angle = round * 0.5f + k * Mathf.PI * 2f / count;
                var cell = new Vector2Int(32 + Mathf.RoundToInt(Mathf.Cos(angle) * 10f), 32 + Mathf.RoundToInt(Mathf.Sin(angle) * 10f));
                if (!WalkableCell(cell.x, cell.y)) continue;
                solid[cell.x + cell.y * width] = true; slamCover.Add(cell);
                Vector2 at = Iso.World(cell);
                SpriteRenderer pillar = Art.Renderer(Child("Dressing"), "SlamCover", Art.Square, Art.SpriteMat, Depth.Of(at.y));
                pillar.transform.position = at + new Vector2(0f, 40f);
                Art.Fit(pillar, new Vector2(64f, 96f));
                fadeables.Add(pillar); slamCoverArt.Add(pillar.gameObject);
            }
            FinishGrid();
        }

        // ---------------------------------------------------------------- laying floor

        static Zone ZoneOf(Dictionary<string, object> room)
        {
            return new Zone { name = J.S(room, "name", ""), at = J.V2(J.Get(room, "at")), size = J.V2(J.Get(room, "size")) };
        }

        /// <summary>
        /// The grid size that holds every room with a three-cell margin.
        /// </summary>
        static Vector2Int Extent(List<object> rooms)
        {
            var extent = new Vector2Int(0, 0);
            foreach (object raw in rooms)
            {
                Vector2 at = J.V2(J.Get(J.Obj(raw), "at")), size = J.V2(J.Get(J.Obj(raw), "size"));
                extent = new Vector2Int(Mathf.Max(extent.x, (int)at.x + (int)size.x / 2 + 3), Mathf.Max(extent.y, (int)at.y + (int)size.y / 2 + 3));
            }
            return extent;
        }

        void LayRoom(Dictionary<string, object> room)
        {
            Vector2 at = J.V2(J.Get(room, "at")), size = J.V2(J.Get(room, "size"));
            int hw = (int)size.x / 2, hh = (int)size.y / 2, cx = (int)at.x, cy = (int)at.y;
            for (int y = cy - hh; y <= cy + hh; y++) for (int x = cx - hw; x <= cx + hw; x++)
                if (CampaignGen.Contains(room, x, y)) SetFloor(x, y);
        }

        /// <summary>
        /// A corridor of the link's width from room a through its via points to room b.
        /// </summary>
        void LayLink(List<object> rooms, Dictionary<string, object> link)
        {
            int a = J.I(link, "a", 0), b = J.I(link, "b", 0);
            if (a < 0 || b < 0 || a >= rooms.Count || b >= rooms.Count) return;
            var points = new List<Vector2> { J.V2(J.Get(J.Obj(rooms[a]), "at")) };
            foreach (object via in J.Arr(link, "via")) points.Add(J.V2(via));
            points.Add(J.V2(J.Get(J.Obj(rooms[b]), "at")));
            int w = Mathf.Max(1, J.I(link, "width", 5));
            for (int i = 1; i < points.Count; i++) LayCorridor(points[i - 1], points[i], w, null);
        }

        /// <summary>
        /// Sweeps a square brush w cells wide from from to to, turning void into floor. New cells
        /// are added to laid when it is given.
        /// </summary>
        void LayCorridor(Vector2 from, Vector2 to, int w, List<Vector2Int> laid)
        {
            int low = -(w - 1) / 2, high = low + w - 1;
            int steps = Mathf.CeilToInt(Vector2.Distance(from, to) * 4f) + 1;
            for (int k = 0; k <= steps; k++)
            {
                Vector2 p = Vector2.Lerp(from, to, k / (float)steps);
                int cx = Mathf.RoundToInt(p.x), cy = Mathf.RoundToInt(p.y);
                for (int dy = low; dy <= high; dy++) for (int dx = low; dx <= high; dx++)
                {
                    int x = cx + dx, y = cy + dy;
                    if (!InBounds(x, y) || floor[x + y * width]) continue;
                    SetFloor(x, y);
                    if (laid != null) laid.Add(new Vector2Int(x, y));
                }
            }
        }

        // ---------------------------------------------------------------- walls and props

        /// <summary>
        /// An authored wall from a to b (cells): a thin volume that blocks bodies and sight, and
        /// its art.
        /// </summary>
        void AddVenueWall(Vector2 a, Vector2 b, bool glass, float height)
        {
            string kind = glass ? "glass_" : "partition_";
            double ax = a.x * Side, ay = a.y * Side, bx = b.x * Side, by = b.y * Side;
            double length = Math.Sqrt((bx - ax) * (bx - ax) + (by - ay) * (by - ay));
            double ux = length > 0 ? (bx - ax) / length : 1, uy = length > 0 ? (by - ay) / length : 0;
            double sx = -uy * WallHalf, sy = ux * WallHalf, ex = ux * WallHalf, ey = uy * WallHalf;
            var corners = new List<Vector2d> { new Vector2d(ax - ex + sx, ay - ey + sy), new Vector2d(ax - ex - sx, ay - ey - sy), new Vector2d(bx + ex - sx, by + ey - sy), new Vector2d(bx + ex + sx, by + ey + sy) };
            Volume v = Hull(corners, true);
            if (v != null) Register(v);
            wallVolumes.Add(v);
            Vector2 wa = Iso.World(a), wb = Iso.World(b);
            SpriteRenderer body = Art.Renderer(Child("Walls"), kind + venueWalls.Count, Art.Square, Art.SpriteMat, Depth.Of(Mathf.Min(wa.y, wb.y)));
            body.transform.position = (wa + wb) * 0.5f + new Vector2(0f, height * 0.5f);
            Art.Fit(body, new Vector2(Mathf.Max(6f, Mathf.Abs(wa.x - wb.x)), height + Mathf.Abs(wa.y - wb.y)));
            if (glass) body.color = new Color(0.7f, 0.85f, 1f, 0.55f);
            fadeables.Add(body);
            venueWalls.Add((a, b, kind, height, body.gameObject));
        }

        void RemoveWall(Volume wall)
        {
            int i = wallVolumes.IndexOf(wall);
            if (i < 0) return;
            if (venueWalls[i].Body != null) { fadeables.Remove(venueWalls[i].Body.GetComponent<SpriteRenderer>()); Destroy(venueWalls[i].Body); }
            venueWalls.RemoveAt(i); wallVolumes.RemoveAt(i);
            Unregister(wall);
        }

        /// <summary>
        /// A wall with floor cells on both sides along its whole length.
        /// </summary>
        static bool CafeInteriorWall034(Vector2 a, Vector2 b, HashSet<Vector2Int> exactFloor)
        {
            bool alongX = !Mathf.Approximately(a.x, b.x);
            float low = alongX ? Mathf.Min(a.x, b.x) : Mathf.Min(a.y, b.y), high = alongX ? Mathf.Max(a.x, b.x) : Mathf.Max(a.y, b.y);
            float line = alongX ? a.y : a.x;
            int samples = 0;
            for (int k = Mathf.CeilToInt(low); k <= Mathf.FloorToInt(high); k++)
            {
                // The cells just either side of the wall line at this point along it.
                int before = Mathf.FloorToInt(line - 0.49f + 0.5f), after = Mathf.FloorToInt(line + 0.49f + 0.5f);
                if (before == after) return false;
                Vector2Int one = alongX ? new Vector2Int(k, before) : new Vector2Int(before, k), two = alongX ? new Vector2Int(k, after) : new Vector2Int(after, k);
                if (!exactFloor.Contains(one) || !exactFloor.Contains(two)) return false;
                samples++;
            }
            return samples > 0;
        }

        static Volume PropVolume(Vector2 center, Dictionary<string, object> module, float scale)
        {
            var points = J.Arr(module, "collision");
            return points.Count >= 3 ? Shape(center, points, scale, false) : null;
        }

        /// <summary>
        /// A physical prop: the module's collision polygon (world offsets) scaled about center
        /// becomes an exact volume, drawn with the module's art.
        /// </summary>
        void AddSolidProp018(Vector2 center, Dictionary<string, object> module, float scale)
        {
            AddProp(center, module, scale, "Prop");
        }

        Volume AddProp(Vector2 center, Dictionary<string, object> module, float scale, string name)
        {
            Volume v = PropVolume(center, module, scale);
            if (v == null) return null;
            Register(v);
            var quad = new List<Vector2>();
            for (int k = 0; k < v.x.Length; k++) quad.Add(new Vector2((float)v.x[k], (float)v.y[k]));
            solidPropVolumes018.Add(quad);
            Sprite sprite = PropSprite(propFolder, module);
            SpriteRenderer body = Art.Renderer(Child("Dressing"), name, sprite != null ? sprite : Art.Square, Art.SpriteMat, Depth.Of(center.y));
            body.transform.position = center;
            if (sprite != null) body.transform.localScale = Vector3.one * scale * J.F(module, "native_scale", 1f);
            else
            {
                Vector2 low = new Vector2(float.MaxValue, float.MaxValue), high = new Vector2(float.MinValue, float.MinValue);
                foreach (object raw in J.Arr(module, "collision")) { Vector2 p = J.V2(raw) * scale; low = Vector2.Min(low, p); high = Vector2.Max(high, p); }
                Art.Fit(body, high - low);
            }
            fadeables.Add(body);
            return v;
        }

        /// <summary>
        /// Places a physical prop unless the hub floor is preserved or its volume comes within a
        /// Titan's body of a reserved route cell. A refusal adds nothing.
        /// </summary>
        bool TrySolidDressing018(Vector2 center, string kind, Dictionary<string, object> module, float physicalAt, HashSet<Vector2Int> routes)
        {
            if (preserveDressingFloor018) return false;
            Volume v = PropVolume(center, module, physicalAt);
            if (v == null) return false;
            double reach = RouteLane + Side;
            for (int y = CellOf(v.minY - reach); y <= CellOf(v.maxY + reach); y++)
                for (int x = CellOf(v.minX - reach); x <= CellOf(v.maxX + reach); x++)
                    if (routes.Contains(new Vector2Int(x, y)) && Distance(v, x * Side, y * Side) < RouteLane + Side * 0.5) return false;
            return AddProp(center, module, physicalAt, "Prop_" + kind) != null;
        }

        /// <summary>
        /// The cells on the walk between each pair of consecutive zones, with a one-cell margin.
        /// </summary>
        HashSet<Vector2Int> DressingRoutes018()
        {
            var reserved = new HashSet<Vector2Int>();
            searchRadius = 0f; searchAllow = null;
            for (int z = 1; z < zones.Count; z++)
                foreach (Vector2Int cell in finder.Find(ZoneCell(z - 1), ZoneCell(z), width * depth, false))
                    for (int dy = -1; dy <= 1; dy++) for (int dx = -1; dx <= 1; dx++) reserved.Add(new Vector2Int(cell.x + dx, cell.y + dy));
            return reserved;
        }

        static Sprite PropSprite(string folder, Dictionary<string, object> module)
        {
            string file = J.S(module, "texture", "");
            if (file.Length == 0) return null;
            Texture2D texture = Resources.Load<Texture2D>("environments/" + folder + "/" + file.Replace(".png", ""));
            if (texture == null) return null;
            if (J.Has(module, "atlas"))
            {
                Rect atlas = J.R(J.Get(module, "atlas"));
                return Sprite.Create(texture, new Rect(atlas.x, texture.height - atlas.y - atlas.height, atlas.width, atlas.height), new Vector2(0.5f, 0f), 1f);
            }
            // The anchor is in pixels from the top-left, so the pivot's y is flipped.
            Vector2 anchor = J.V2(J.Get(module, "anchor"));
            return Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(anchor.x / texture.width, 1f - anchor.y / texture.height), 1f);
        }

        // ---------------------------------------------------------------- dressing and looks

        /// <summary>
        /// Dresses the map: a venue (stages 0 and 1) gets its layout's placed props; any other map
        /// gets physical street props in its rooms, kept off the walks between zones. Hub floor is
        /// left bare. A dungeon look tints the floor and walls.
        /// </summary>
        public void Dress(int stage, int seed, StageLook look, Dictionary<string, object> dungeon = null)
        {
            if (dungeon != null)
            {
                if (J.Has(dungeon, "floor")) Tint(floorRenderers, V.Hex(J.S(dungeon, "floor", "ffffff")));
                if (J.Has(dungeon, "wall")) Tint(shellRenderers, V.Hex(J.S(dungeon, "wall", "ffffff")));
            }
            if (preserveDressingFloor018) return;
            if (stage < 2 && venueLayout != null)
            {
                var modules = J.Obj(venueLayout, "modules");
                foreach (object raw in J.Arr(venueLayout, "placements"))
                {
                    var placement = J.Obj(raw); string module = J.S(placement, "module", "");
                    AddProp(Iso.World(J.V2(J.Get(placement, "at"))), J.Obj(modules, module), J.F(placement, "scale", 1f), "Prop_" + module);
                }
                return;
            }
            var catalog = Json.Load("environments/districts/modules");
            if (catalog == null) return;
            propFolder = "districts";
            HashSet<Vector2Int> routes = DressingRoutes018();
            var dice = new System.Random(seed);
            foreach (Zone zone in new List<Zone>(zones))
            {
                if (zone.size.x < 9f || zone.size.y < 9f) continue;
                RectInt room = Area(zone);
                for (int n = 0; n < 2; n++)
                {
                    int x = dice.Next(room.xMin + 2, room.xMax - 2), y = dice.Next(room.yMin + 2, room.yMax - 2);
                    string kind = DressingKinds[dice.Next(DressingKinds.Length)];
                    if ((Mathf.Abs(x - zone.at.x) <= 2 && Mathf.Abs(y - zone.at.y) <= 2) || !WalkableCell(x, y)) continue;
                    TrySolidDressing018(Iso.World(x, y), kind, J.Obj(catalog, kind), kind == "pipe_bank" ? 0.55f : 0.7f, routes);
                }
            }
        }

        /// <summary>
        /// A dungeon look's colours (hex) replace the stage look's.
        /// </summary>
        public static void ApplyDungeonLook2642(ref StageLook look, Dictionary<string, object> dungeon)
        {
            if (dungeon == null) return;
            if (J.Has(dungeon, "ambient")) look.ambient = V.Hex(J.S(dungeon, "ambient", ""));
            if (J.Has(dungeon, "fog")) look.fog = V.Hex(J.S(dungeon, "fog", ""), look.fog.a);
            if (J.Has(dungeon, "motes")) look.motes = V.Hex(J.S(dungeon, "motes", ""));
            if (J.Has(dungeon, "zone_color")) look.zoneColor = V.Hex(J.S(dungeon, "zone_color", ""));
            if (J.Has(dungeon, "zone_fill")) look.zoneFill = J.F(dungeon, "zone_fill", look.zoneFill);
        }

        /// <summary>
        /// One light per zone in the look's zone colour.
        /// </summary>
        public void AddLights(StageLook look)
        {
            if (lights != null) Destroy(lights.gameObject);
            lights = new GameObject("Lights").transform;
            lights.SetParent(transform, false);
            foreach (Zone zone in zones) Lights.Attach(lights, look.zoneColor, 520f, look.zoneFill, Iso.World(zone.at));
        }

        public void SetVoidTint(Color shell, Color ground)
        {
            Tint(shellRenderers, shell);
            Tint(floorRenderers, ground);
        }

        static void Tint(List<Renderer> renderers, Color color)
        {
            var block = new MaterialPropertyBlock();
            foreach (Renderer r in renderers)
            {
                if (r == null) continue;
                r.GetPropertyBlock(block); block.SetColor("_Color", color); r.SetPropertyBlock(block);
            }
        }

        /// <summary>
        /// Walls and props standing in front of the hero, or of the given target, fade to 35%.
        /// </summary>
        public void UpdateFades(Vector2 hero, float dt, Vector2? target = null)
        {
            for (int i = fadeables.Count - 1; i >= 0; i--)
            {
                SpriteRenderer art = fadeables[i];
                if (art == null) { fadeables.RemoveAt(i); continue; }
                Vector2 at = art.transform.position;
                bool covers = Covers(at, hero) || (target.HasValue && Covers(at, target.Value));
                Color c = art.color; c.a = Mathf.MoveTowards(c.a, covers ? 0.35f : 1f, dt * 3f); art.color = c;
            }
        }

        // Art lower on screen than a spot draws over it; close enough, it hides the spot.
        static bool Covers(Vector2 art, Vector2 spot) { return art.y < spot.y && spot.y - art.y < 260f && Mathf.Abs(art.x - spot.x) < 140f; }

        // ---------------------------------------------------------------- ground art

        Transform Child(string name)
        {
            Transform child = transform.Find(name);
            if (child == null) { child = new GameObject(name).transform; child.SetParent(transform, false); }
            return child;
        }

        /// <summary>
        /// Floor meshes for the floor cells and shell meshes for the void cells around them, one
        /// diamond per cell.
        /// </summary>
        void BuildGround()
        {
            if (ground != null) Destroy(ground.gameObject);
            ground = new GameObject("Ground").transform;
            ground.SetParent(transform, false);
            floorRenderers.Clear(); shellRenderers.Clear();
            var floorCells = new List<Vector2Int>(); var shellCells = new List<Vector2Int>();
            for (int y = 0; y < depth; y++) for (int x = 0; x < width; x++)
            {
                if (IsFloor(x, y)) { floorCells.Add(new Vector2Int(x, y)); continue; }
                bool edge = false;
                for (int dy = -1; dy <= 1 && !edge; dy++) for (int dx = -1; dx <= 1; dx++) if (IsFloor(x + dx, y + dy)) { edge = true; break; }
                if (edge) shellCells.Add(new Vector2Int(x, y));
            }
            GroundMeshes(floorCells, "Floor", Depth.Floor, floorRenderers);
            GroundMeshes(shellCells, "Shell", Depth.Shell, shellRenderers);
        }

        void GroundMeshes(List<Vector2Int> cells, string name, int order, List<Renderer> into)
        {
            // 16000 diamonds keep a mesh under 65536 vertices.
            const int Chunk = 16000;
            for (int from = 0; from < cells.Count; from += Chunk)
            {
                int count = Mathf.Min(Chunk, cells.Count - from);
                var vertices = new Vector3[count * 4]; var uv = new Vector2[count * 4]; var triangles = new int[count * 6];
                for (int k = 0; k < count; k++)
                {
                    Vector2 p = Iso.World(cells[from + k]);
                    vertices[k * 4] = p + new Vector2(0f, 24f); vertices[k * 4 + 1] = p + new Vector2(48f, 0f);
                    vertices[k * 4 + 2] = p + new Vector2(0f, -24f); vertices[k * 4 + 3] = p + new Vector2(-48f, 0f);
                    uv[k * 4] = new Vector2(0.5f, 1f); uv[k * 4 + 1] = new Vector2(1f, 0.5f); uv[k * 4 + 2] = new Vector2(0.5f, 0f); uv[k * 4 + 3] = new Vector2(0f, 0.5f);
                    triangles[k * 6] = k * 4; triangles[k * 6 + 1] = k * 4 + 1; triangles[k * 6 + 2] = k * 4 + 2;
                    triangles[k * 6 + 3] = k * 4; triangles[k * 6 + 4] = k * 4 + 2; triangles[k * 6 + 5] = k * 4 + 3;
                }
                var mesh = new Mesh();
                mesh.name = name;
                mesh.vertices = vertices; mesh.uv = uv; mesh.triangles = triangles;
                mesh.RecalculateBounds();
                var part = new GameObject(name);
                part.transform.SetParent(ground, false);
                part.AddComponent<MeshFilter>().sharedMesh = mesh;
                var renderer = part.AddComponent<MeshRenderer>();
                renderer.sharedMaterial = Art.SpriteMat; renderer.sortingOrder = order;
                into.Add(renderer);
            }
        }
    }
}
