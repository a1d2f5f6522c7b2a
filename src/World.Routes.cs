using System;
using System.Collections.Generic;
using UnityEngine;

namespace SeltaVik
{
    public partial class World
    {
        // Forward routes must hold the largest campaign body (the Titan) when both ends allow it.
        static readonly float[] ForwardRadii = { 30f, 16f, 14f };

        Pathfinder finder;
        float searchRadius;
        Func<Vector2Int, bool> searchAllow;

        // The finder, open test and prop volumes of the latest route search, for the route
        // diagnostics.
        static Pathfinder _collisionFinder030;
        static Func<int, int, bool> _collisionOpen030;
        static List<List<Vector2>> _collisionProps030;

        bool OpenForSearch(int x, int y) { return Open(x, y, searchRadius) && (searchAllow == null || searchAllow(new Vector2Int(x, y))); }

        /// <summary>
        /// Waypoints from from to to for a body of the radius, one per cell and ending exactly at
        /// to. With nearest set, an unreachable goal gives the path to the closest reachable cell.
        /// A start the body does not fit is refused with an empty path.
        /// </summary>
        public List<Vector2> FindPath(Vector2 from, Vector2 to, bool nearest = false, float radius = 0f)
        {
            return Route(from, to, Mathf.Max(0f, radius), nearest, false, null);
        }

        /// <summary>
        /// Like FindPath, with waypoints merged wherever the body can go straight; empty when to
        /// cannot be reached.
        /// </summary>
        public List<Vector2> FindRoute(Vector2 from, Vector2 to, float radius = 0f)
        {
            return Route(from, to, Mathf.Max(0f, radius), false, true, null);
        }

        /// <summary>
        /// A route that starts with from, ends at to and never comes within three cells (on both
        /// axes) of the centre of a zone in avoid, other than fromZone and toZone. Waypoints are
        /// walkable cell centres; the route holds the largest of the forward radii that fits
        /// both ends.
        /// </summary>
        public List<Vector2> FindForwardRoute(Vector2 from, Vector2 to, List<int> avoid, int fromZone, int toZone)
        {
            var centres = new List<Vector2>();
            foreach (int zone in avoid) if (zone != fromZone && zone != toZone && zone >= 0 && zone < zones.Count) centres.Add(zones[zone].at);
            Func<Vector2Int, bool> allow = null;
            if (centres.Count > 0) allow = cell => { foreach (Vector2 c in centres) if (Mathf.Abs(cell.x - c.x) <= 3 && Mathf.Abs(cell.y - c.y) <= 3) return false; return true; };
            float radius = 0f;
            foreach (float r in ForwardRadii) if (BodyClear(from, r) && BodyClear(to, r)) { radius = r; break; }
            List<Vector2> route = Route(from, to, radius, false, true, allow);
            if (route.Count > 0) route.Insert(0, from);
            return route;
        }

        List<Vector2> Route(Vector2 from, Vector2 to, float radius, bool partial, bool merge, Func<Vector2Int, bool> allow)
        {
            var route = new List<Vector2>();
            searchRadius = radius;
            _collisionFinder030 = finder; _collisionOpen030 = OpenForSearch; _collisionProps030 = solidPropVolumes018;
            if (!BodyClear(from, radius)) return route;
            if (BodyClear(to, radius) && CanTraverse(from, to, radius) && Allowed(from, to, allow)) { route.Add(to); return route; }
            if (!GroundAnchor030(from, radius, out Vector2Int start, false, allow)) return route;
            bool landed = GroundAnchor030(to, radius, out Vector2Int end, true, allow);
            if (!landed && !partial) return route;
            if (!landed) end = Iso.Cell(to);
            searchAllow = allow;
            List<Vector2Int> cells = finder.Find(start, end, width * depth, partial, (a, b) => Step(a, b, radius));
            searchAllow = null;
            bool arrived = landed && cells.Count > 0 && cells[cells.Count - 1] == end;
            if (cells.Count == 0 || (!arrived && !partial)) return route;
            var points = new List<Vector2>();
            foreach (Vector2Int cell in cells) points.Add(Iso.World(cell));
            if (arrived) points.Add(to);
            if (!merge) return points;
            // Each waypoint is followed by the furthest later one the body reaches straight, with
            // half a unit to spare.
            Vector2 at = from;
            for (int i = 0; i < points.Count;)
            {
                int next = i;
                for (int j = i + 1; j < points.Count && CanTraverse(at, points[j], radius + 0.5f) && Allowed(at, points[j], allow); j++) next = j;
                route.Add(points[next]); at = points[next]; i = next + 1;
            }
            return route;
        }

        bool Allowed(Vector2 from, Vector2 to, Func<Vector2Int, bool> allow)
        {
            if (allow == null) return true;
            Q(from, out double fx, out double fy); Q(to, out double tx, out double ty);
            int samples = Mathf.CeilToInt((float)(Math.Sqrt((tx - fx) * (tx - fx) + (ty - fy) * (ty - fy)) / Side * 4)) + 1;
            for (int k = 0; k <= samples; k++)
            {
                double t = k / (double)samples;
                if (!allow(new Vector2Int(CellOf(fx + (tx - fx) * t), CellOf(fy + (ty - fy) * t)))) return false;
            }
            return true;
        }

        /// <summary>
        /// The cell a route starts (or, for a destination, ends) at: the nearest open cell within
        /// two cells of point whose centre the body reaches in a straight line.
        /// </summary>
        bool GroundAnchor030(Vector2 point, float radius, out Vector2Int anchor, bool destination, Func<Vector2Int, bool> allow)
        {
            anchor = default(Vector2Int);
            Vector2Int c = Iso.Cell(point);
            var candidates = new List<Vector2Int>();
            for (int ring = 0; ring <= 2; ring++) for (int k = 0; k < (ring == 0 ? 1 : ring * 8); k++) candidates.Add(c + RingCell(ring, k));
            candidates.Sort((a, b) => (Iso.World(a) - point).sqrMagnitude.CompareTo((Iso.World(b) - point).sqrMagnitude));
            foreach (Vector2Int cell in candidates)
            {
                if (!Open(cell.x, cell.y, radius) || (allow != null && !allow(cell))) continue;
                Vector2 centre = Iso.World(cell);
                if (destination ? CanTraverse(centre, point, radius) : CanTraverse(point, centre, radius)) { anchor = cell; return true; }
            }
            return false;
        }

        public bool InForwardArea(int zone, Vector2 point)
        {
            return zone >= 0 && zone < zones.Count && Area(zones[zone]).Contains(Iso.Cell(point));
        }

        /// <summary>
        /// True on walkable ground outside every zone's area: the corridors between rooms.
        /// </summary>
        public bool OnForwardConnector(Vector2 point)
        {
            Vector2Int c = Iso.Cell(point);
            if (!WalkableCell(c.x, c.y)) return false;
            foreach (Zone zone in zones) if (Area(zone).Contains(c)) return false;
            return true;
        }

        /// <summary>
        /// The walkable cell nearest a zone centre.
        /// </summary>
        Vector2Int ZoneCell(int zone) { return Iso.Cell(NearestWalkable(Iso.World(zones[zone].at), 0f)); }

        /// <summary>
        /// Whether b can be reached from a over walkable cells, treating closed as solid and, when
        /// gateOpen, the cells of a sealed gate as open.
        /// </summary>
        bool Connected(Vector2Int a, Vector2Int b, HashSet<Vector2Int> closed, bool gateOpen)
        {
            bool Passable(int x, int y)
            {
                var cell = new Vector2Int(x, y);
                if (closed != null && closed.Contains(cell)) return false;
                return WalkableCell(x, y) || (gateOpen && gateClosed.Contains(cell) && IsFloor(x, y));
            }
            if (!Passable(a.x, a.y) || !Passable(b.x, b.y)) return false;
            var seen = new bool[width * depth];
            var queue = new Queue<Vector2Int>();
            seen[a.x + a.y * width] = true; queue.Enqueue(a);
            while (queue.Count > 0)
            {
                Vector2Int c = queue.Dequeue();
                if (c == b) return true;
                for (int d = 0; d < 4; d++)
                {
                    int nx = c.x + (d == 0 ? 1 : d == 1 ? -1 : 0), ny = c.y + (d == 2 ? 1 : d == 3 ? -1 : 0);
                    if (!InBounds(nx, ny) || seen[nx + ny * width] || !Passable(nx, ny) || WallBetween(c.x, c.y, nx, ny)) continue;
                    seen[nx + ny * width] = true; queue.Enqueue(new Vector2Int(nx, ny));
                }
            }
            return false;
        }

        // ---------------------------------------------------------------- arena gate

        bool hasGate, gateHorizontal, gateSealed;
        // The gate is a line of cells: gateX is its fixed coordinate (y when horizontal, x
        // otherwise) and gateY the first and last cell along it.
        float gateX;
        Vector2 gateY;
        int arenaZone = -1;
        readonly List<Vector2Int> gateCells = new List<Vector2Int>();
        readonly HashSet<Vector2Int> gateClosed = new HashSet<Vector2Int>();

        /// <summary>
        /// Finds the arena's gate: the straight line of at most eight walkable cells nearest the
        /// arena centre whose closing cuts the arena off from zone 0: horizontal in the comic venue,
        /// vertical on every other map.
        /// </summary>
        void PlaceArenaGate(int arena)
        {
            hasGate = gateSealed = false; gateCells.Clear(); gateClosed.Clear(); arenaZone = arena;
            if (arena <= 0 || arena >= zones.Count) return;
            Vector2Int boss = ZoneCell(arena), arrival = ZoneCell(0);
            if (!WalkableCell(boss.x, boss.y) || !WalkableCell(arrival.x, arrival.y) || !Connected(arrival, boss, null, false)) return;
            var order = new List<Vector2Int> { boss };
            var seen = new HashSet<Vector2Int> { boss };
            for (int i = 0; i < order.Count && order.Count < 6000; i++)
            {
                Vector2Int c = order[i];
                for (int d = 0; d < 4; d++)
                {
                    var n = new Vector2Int(c.x + (d == 0 ? 1 : d == 1 ? -1 : 0), c.y + (d == 2 ? 1 : d == 3 ? -1 : 0));
                    if (!WalkableCell(n.x, n.y) || seen.Contains(n) || WallBetween(c.x, c.y, n.x, n.y)) continue;
                    seen.Add(n); order.Add(n);
                }
            }
            bool horizontal = !cafe && !district;
            var tried = new HashSet<(int, int)>();
            int tests = 0;
            foreach (Vector2Int c in order)
            {
                List<Vector2Int> run = GateRun(c, horizontal);
                if (run == null || run.Contains(boss) || run.Contains(arrival)) continue;
                if (!tried.Add(horizontal ? (run[0].y, run[0].x) : (run[0].x, run[0].y))) continue;
                if (++tests > 400) return;
                if (Connected(arrival, boss, new HashSet<Vector2Int>(run), false)) continue;
                hasGate = true; gateHorizontal = horizontal; gateCells.AddRange(run);
                gateX = horizontal ? c.y : c.x;
                gateY = horizontal ? new Vector2(run[0].x, run[run.Count - 1].x) : new Vector2(run[0].y, run[run.Count - 1].y);
                return;
            }
        }

        /// <summary>
        /// The cells in line with c (along x when horizontal) through which the line can be
        /// crossed, or null when c is not one of them or they run longer than eight cells.
        /// </summary>
        List<Vector2Int> GateRun(Vector2Int c, bool horizontal)
        {
            if (!Crossable(c, horizontal)) return null;
            var step = horizontal ? new Vector2Int(1, 0) : new Vector2Int(0, 1);
            Vector2Int first = c, last = c;
            while (Crossable(first - step, horizontal) && !WallBetween(first.x, first.y, first.x - step.x, first.y - step.y))
            {
                first -= step;
                if (Mathf.Abs(c.x - first.x) + Mathf.Abs(c.y - first.y) >= 8) return null;
            }
            while (Crossable(last + step, horizontal) && !WallBetween(last.x, last.y, last.x + step.x, last.y + step.y))
            {
                last += step;
                if (Mathf.Abs(last.x - first.x) + Mathf.Abs(last.y - first.y) >= 8) return null;
            }
            var run = new List<Vector2Int>();
            for (Vector2Int cell = first; cell != last + step; cell += step) run.Add(cell);
            return run;
        }

        /// <summary>
        /// A walkable cell open to both its neighbours across a gate line through it.
        /// </summary>
        bool Crossable(Vector2Int c, bool horizontal)
        {
            if (!WalkableCell(c.x, c.y)) return false;
            var across = horizontal ? new Vector2Int(0, 1) : new Vector2Int(1, 0);
            foreach (Vector2Int n in new[] { c + across, c - across })
                if (!WalkableCell(n.x, n.y) || WallBetween(c.x, c.y, n.x, n.y)) return false;
            return true;
        }

        /// <summary>
        /// Closes or reopens the arena gate.
        /// </summary>
        public void SealArena(bool seal)
        {
            if (!hasGate || seal == gateSealed) return;
            gateSealed = seal;
            if (seal)
            {
                foreach (Vector2Int c in gateCells)
                    if (WalkableCell(c.x, c.y)) { solid[c.x + c.y * width] = true; gateClosed.Add(c); }
            }
            else
            {
                foreach (Vector2Int c in gateClosed) solid[c.x + c.y * width] = !floor[c.x + c.y * width];
                gateClosed.Clear();
            }
            Changed();
        }

        /// <summary>
        /// True when the arena is reachable from zone 0 and its gate is the only way in.
        /// </summary>
        public bool ForwardArenaIntegrity
        {
            get
            {
                if (!hasGate || arenaZone <= 0 || arenaZone >= zones.Count) return false;
                Vector2Int arrival = ZoneCell(0), boss = ZoneCell(arenaZone);
                return Connected(arrival, boss, null, true) && !Connected(arrival, boss, new HashSet<Vector2Int>(gateCells), true);
            }
        }
    }
}
