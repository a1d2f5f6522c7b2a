/*
 * Builds the procedural room layout for the Deadnet mode and runs the moving pieces of its
 * objectives. DeadnetGen.Make calls Compose for a seed, checks the result with Validate, and
 * retries with shifted seeds until a layout passes. Compose lays a spine of rooms from the "rooms"
 * data, adds loops, side rooms and navigation cells, then places a circular arena beside the map.
 * DeadnetObjective holds the progress that the bars draw. DeadnetUplink and DeadnetCourier are
 * components that the game advances each frame with a time step.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace SeltaVik
{
    /// <summary>Chooses handcrafted pooled rooms, validates reachability/overlap/sockets, then assigns the mode's required objective.</summary>
    public static class DeadnetGen
    {
        /// <summary>
        /// Unit grid steps for each compass letter. S is +y and N is -y, so grid y grows southward.
        /// </summary>
        public static readonly Dictionary<string, Vector2Int> Dirs = new()
        { ["E"] = new(1, 0), ["W"] = new(-1, 0), ["S"] = new(0, 1), ["N"] = new(0, -1) };
        public static readonly Dictionary<string, string> Opposite = new()
        { ["E"] = "W", ["W"] = "E", ["S"] = "N", ["N"] = "S" };
        static readonly string[] Fillers =
        {
            "server_room","corporate_office","cyber_lab","factory","maintenance_space","small_arena","medium_arena","large_arena","security_checkpoint","corrupted_digital_chamber","hazard_room","four_way_hub","wide_corridor","bridge","straight_corridor"
        };
        /// <summary>
        /// Looks up a room module by id in the "rooms" data table. Has then checks whether a named
        /// socket list on that module contains a direction letter.
        /// </summary>
        public static Dictionary<string, object> Module(string id) { return EndgameData.Named("rooms", id); }
        static bool Has(string id, string list, string socket) { return J.Strings(J.Get(Module(id), list)).Contains(socket); }

        /// <summary>
        /// Tries up to 12 seeds: runSeed, runSeed+104729, runSeed+209458 and so on. It returns the
        /// first layout with no problems. That layout's seed holds the shifted seed, and
        /// requestedSeed holds the caller's seed. If every try fails it returns null, so callers
        /// must handle null.
        /// </summary>
        public static DeadnetLayout Make(int runSeed, int depth)
        {
            for (int attempt = 0; attempt < 12; attempt++)
            {
                var layout = Compose(runSeed + attempt * 104729, depth);
                var problems = Validate(layout);
                if (problems.Count == 0) { layout.requestedSeed = runSeed; return layout; }
                Debug.LogWarning("Deadnet rejected seed " + (runSeed + attempt * 104729) + ": " + string.Join(", ", problems));
            }
            return null; // no unvalidated fallback is allowed to mask a design failure
        }

        /// <summary>
        /// All randomness comes from one System.Random seeded with runSeed, so the same seed and
        /// depth always give the same layout.
        /// </summary>
        public static DeadnetLayout Compose(int runSeed, int depth)
        {
            var rng = new System.Random(runSeed);
            // The upper bound is inclusive. Range(8, 12) can return 12.
            int Range(int lo, int ok) { return rng.Next(lo, ok + 1); }
            var layout = new DeadnetLayout { seed = runSeed, depth = depth };
            var rooms = layout.rooms; var links = layout.links;
            var used = new HashSet<Vector2Int>();
            Vector2Int grid = new(1, 2);
            int length = Range(8, 12);
            // connected modular spine; openings are validated when chosen rather than guessed globally
            List<string> directions = new();
            // The first two steps always go east. Later steps may turn south with 40% chance, but
            // not the last three. The spine only moves east or south, so its grid cells never
            // repeat.
            for (int i = 0; i < length - 1; i++) directions.Add(i < 2 ? "E" : (i < length - 3 && rng.NextDouble() < 0.40 ? "S" : "E"));
            for (int i = 0; i < length; i++)
            {
                // Role by spine index: 0 is the start, the last index is the boss, and the two
                // before it are the approach and event rooms. Index 3 is the elite room. Every
                // other index gets a random filler.
                string id = i == 0 ? "start_room" : i == length - 1 ? "boss_arena" : i == length - 2 ? "boss_approach" : i == 3 ? "elite_room" : i == length - 3 ? "event_room" : "";
                if (id.Length == 0) id = Fillers[Range(0, Fillers.Length - 1)];
                var openings = new List<string>();
                if (i > 0) openings.Add(Opposite[directions[i - 1]]);
                if (i < length - 1) openings.Add(directions[i]);
                // If the chosen module lacks an exit socket facing a needed opening, the room
                // becomes four_way_hub. This can replace start_room or boss_arena, and Validate
                // then rejects those.
                foreach (var o in openings) if (!Has(id, "exit_sockets", o)) id = "four_way_hub";
                // Room centres sit 20 units apart, offset by 14. The first room at grid (1,2) is
                // centred at (34,54).
                rooms.Add(new DeadnetLayout.Room { id = id, grid = grid, center = new Vector2Int(14, 14) + grid * 20, main = true, variant = Range(0, 3) }); used.Add(grid);
                if (i > 0) links.Add(new DeadnetLayout.Link { a = i - 1, b = i, dir = directions[i - 1] });
                if (i < length - 1) grid += Dirs[directions[i]];
            }
            // checker-validated multi-route room without duplicating a grid position
            var loopIndices = new List<int>(); for (int i = 1; i < length - 3; i++) loopIndices.Add(i);
            // The scan starts at a random candidate and wraps around, so the detour is not always
            // near the start. Candidates are spine indices 1 to length-4.
            int startLoop = Range(0, loopIndices.Count - 1);
            for (int n = 0; n < loopIndices.Count; n++)
            {
                // The detour runs beside the spine segment: north of an eastward step, west of a
                // southward one.
                int i = loopIndices[(n + startLoop) % loopIndices.Count]; string along = directions[i]; string side = along == "E" ? "N" : "W";
                Vector2Int a = rooms[i].grid + Dirs[side], b = rooms[i + 1].grid + Dirs[side];
                if (!used.Contains(a) && !used.Contains(b))
                {
                    // Adds two risk rooms beside spine rooms i and i+1, plus three links i→a, a→b
                    // and b→i+1. This closes a cycle. Only the first free candidate is used,
                    // because of the break.
                    rooms[i].id = "four_way_hub"; rooms[i + 1].id = "four_way_hub";
                    int start = rooms.Count;
                    foreach (var g in new[] { a, b }) { rooms.Add(new DeadnetLayout.Room { id = "four_way_hub", grid = g, center = new Vector2Int(14, 14) + g * 20, risk = true, variant = Range(0, 3) }); used.Add(g); }
                    links.Add(new DeadnetLayout.Link { a = i, b = start, dir = side });
                    links.Add(new DeadnetLayout.Link { a = start, b = start + 1, dir = along });
                    links.Add(new DeadnetLayout.Link { a = start + 1, b = i + 1, dir = Opposite[side] });
                    break;
                }
            }
            foreach (int p in new[] { 2, 4, 5 })
            {
                // Room 2 always tries to grow a side room. Rooms 4 and 5 each skip with 45%
                // chance.
                if (p >= length - 2 || (p != 2 && rng.NextDouble() < 0.45)) continue;
                string side = "";
                foreach (string s in new[] { "N", "W", "S", "E" })
                    if (Has(rooms[p].id, "exit_sockets", s) && !used.Contains(rooms[p].grid + Dirs[s])) { side = s; break; }
                if (side.Length == 0) continue;
                Vector2Int g = rooms[p].grid + Dirs[side];
                string optionalId = new[] { "treasure_room", "secret_room", "miniboss_room" }[Range(0, 2)];
                // rooms.Count is read before the Add, so the link points at the room added next.
                links.Add(new DeadnetLayout.Link { a = p, b = rooms.Count, dir = side });
                rooms.Add(new DeadnetLayout.Room { id = optionalId, grid = g, center = new Vector2Int(14, 14) + g * 20, variant = Range(0, 3) });
                used.Add(g);
            }
            // Only true if no detour or side room was added. Room 2 then becomes a hub with a
            // treasure room on its first free side, in E, W, S, N order.
            if (rooms.Count == length)
            {
                rooms[2].id = "four_way_hub";
                foreach (var d in Dirs)
                {
                    Vector2Int g = rooms[2].grid + d.Value;
                    if (!used.Contains(g)) { links.Add(new DeadnetLayout.Link { a = 2, b = rooms.Count, dir = d.Key }); rooms.Add(new DeadnetLayout.Room { id = "treasure_room", grid = g, center = new Vector2Int(14, 14) + g * 20 }); break; }
                }
            }
            for (int a = 1; a < rooms.Count; a++) for (int b = a + 1; b < rooms.Count; b++)
            {
                // Skips the last three spine rooms and pairs that are already linked. Room 0 is
                // never considered, because a starts at 1.
                if (a >= length - 3 && a < length || b >= length - 3 && b < length || links.Exists(l => (l.a == a && l.b == b) || (l.a == b && l.b == a))) continue;
                Vector2Int d = rooms[b].grid - rooms[a].grid; string dir = null;
                foreach (var direction in Dirs) if (direction.Value == d) dir = direction.Key;
                // Adjacent rooms (grid difference exactly one step) get an extra link with 35%
                // chance, oriented from a to b. Both become hubs.
                if (dir == null || rng.NextDouble() > 0.35) continue;
                rooms[a].id = "four_way_hub"; rooms[b].id = "four_way_hub";
                links.Add(new DeadnetLayout.Link { a = a, b = b, dir = dir });
            }
            // Picks one of the first six biome rows.
            layout.biome = J.S(J.Obj(EndgameData.Rows("biomes")[Range(0, 5)]), "id", "");
            int lockIndex = Range(0, 8);
            layout.objective = "elimination";
            for (int i = 0; i < rooms.Count; i++)
            {
                var r = rooms[i];
                // A room's open sides are the directions of its outgoing links plus the opposites
                // of its incoming links.
                foreach (var l in links) { if (l.a == i) r.open.Add(l.dir); else if (l.b == i) r.open.Add(Opposite[l.dir]); }
                foreach (object o in J.Arr(Module(r.id), "nav_cells"))
                {
                    var c = J.Arr(o); Vector2Int cell = new(J.I(c[0]), J.I(c[1]));
                    // Module nav cells are offsets from the room centre. Cells 8 or more from the
                    // centre on a side are doorway cells, kept only when that side is open. For
                    // example, offset (9,0) at centre (34,54) adds (43,54) only if E is open.
                    if (cell.x >= 8 && !r.open.Contains("E")) continue;
                    if (cell.x <= -8 && !r.open.Contains("W")) continue;
                    if (cell.y >= 8 && !r.open.Contains("S")) continue;
                    if (cell.y <= -8 && !r.open.Contains("N")) continue;
                    layout.cells.Add(r.center + cell);
                }
            }
            // The objective room is length-3, the index the spine gave the event room.
            layout.start = 0; layout.boss = length - 1; layout.objectiveRoom = length - 3;
            layout.width = (length + 3) * 20; layout.height = (length + 4) * 20;
            // The arena disc sits right of the map. For length 10, width is 260 and the arena
            // centre is (281,23). Width then grows by 44, which covers the disc's right edge at
            // 296.
            int radius = 15; layout.arenaCenter = new(layout.width + radius + 6, radius + 8);
            for (int x = -radius; x <= radius; x++)
                for (int y = -radius; y <= radius; y++)
                    if (x * x + y * y <= radius * radius) layout.arenaCells.Add(layout.arenaCenter + new Vector2Int(x, y));
            layout.width += radius * 2 + 14;
            layout.height = Mathf.Max(layout.height, radius * 2 + 18);
            return layout;
        }

        /// <summary>
        /// Returns a list of problem labels; an empty list means the layout is accepted.
        /// </summary>
        public static List<string> Validate(DeadnetLayout layout)
        {
            var problems = new List<string>(); var rooms = layout.rooms;
            // A spine alone has one fewer link than rooms. This check passes only once a detour or
            // cross link adds a cycle.
            if (layout.links.Count < rooms.Count) problems.Add("missing reconnecting route");
            if (rooms.Count < 9 || rooms.Count > 20) problems.Add("map length");
            if (rooms[0].id != "start_room") problems.Add("missing start");
            if (rooms[layout.boss].id != "boss_arena") problems.Add("missing boss");
            var grids = new HashSet<Vector2Int>();
            foreach (var r in rooms)
            {
                if (!grids.Add(r.grid)) problems.Add("overlap");
                if (J.Arr(Module(r.id), "nav_cells").Count == 0) problems.Add("missing navigation");
            }
            foreach (var l in layout.links)
            {
                DeadnetLayout.Room a = rooms[l.a], b = rooms[l.b];
                // The link's source must offer an exit on its direction, and the target must offer
                // an entrance on the opposite side.
                if (!Has(a.id, "exit_sockets", l.dir) || !Has(b.id, "entrance_sockets", Opposite[l.dir])) problems.Add("invalid exits");
                if (b.grid - a.grid != Dirs[l.dir]) problems.Add("socket placement");
            }
            // Breadth-first flood from the start centre over the four grid neighbours, limited to
            // layout.cells. Every cell must be reached and every room centre seen. Arena cells are
            // not part of this check.
            var seen = new HashSet<Vector2Int> { rooms[0].center }; Queue<Vector2Int> q = new(); q.Enqueue(rooms[0].center);
            while (q.Count > 0)
            {
                Vector2Int at = q.Dequeue();
                foreach (var d in Dirs.Values)
                {
                    Vector2Int next = at + d;
                    if (layout.cells.Contains(next) && seen.Add(next)) q.Enqueue(next);
                }
            }
            if (seen.Count != layout.cells.Count) problems.Add("disconnected navigation");
            foreach (var r in rooms) if (!seen.Contains(r.center)) problems.Add("unreachable room " + r.id);
            return problems;
        }
    }

    /// <summary>Small shared state for the fast room objectives. The drawn bars read this directly.</summary>
    public class DeadnetObjective
    {
        /// <summary>
        /// Fill is 1 once complete, otherwise progress/target clamped to 0..1. For example, 3 of 4
        /// gives 0.75. A target of 0 gives 0.
        /// </summary>
        public string kind = "surge", title = "KILL METER", instruction = "";
        public int progress, target;
        public bool complete;
        public readonly List<Foe> marked = new();
        public readonly List<Pickup> pods = new();
        public DeadnetUplink uplink; public DeadnetCourier courier;
        public float waveClock;
        public float Fill { get { return complete ? 1 : target > 0 ? Mathf.Clamp01(progress / (float)target) : 0; } }
    }

    /// <summary>Capped signal uplink: the hacker only earns while its blue disc remains intact and shootable.</summary>
    public class DeadnetUplink : MonoBehaviour
    {
        Game game; public float transmitted, integrity = 100; public bool transmitting;
        LineRenderer ring; SpriteRenderer core;
        public Vector2 Position { get { return transform.position; } }
        public static DeadnetUplink Create(Game g, Transform parent, Vector2 at)
        {
            var go = new GameObject("DeadnetUplink"); go.transform.SetParent(parent, false); go.transform.position = at;
            var u = go.AddComponent<DeadnetUplink>(); u.game = g;
            var circle = new GameObject("Ring"); circle.transform.SetParent(go.transform, false);
            u.ring = circle.AddComponent<LineRenderer>(); u.ring.sharedMaterial = Art.GlowMat; u.ring.useWorldSpace = false;
            u.ring.positionCount = 64; u.ring.startWidth = u.ring.endWidth = 3;
            u.ring.sortingOrder = -30839;
            // The ring is an ellipse 150 wide by 75 tall. Dividing by 63 makes point 63 land on
            // point 0, which closes the loop.
            for (int i = 0; i < 64; i++) { float a = i * Mathf.PI * 2 / 63; u.ring.SetPosition(i, new Vector3(Mathf.Cos(a) * 150, Mathf.Sin(a) * 75, 0)); }
            Lights.SetLayerRecursive(circle, Presentation.FxLayer);
            FxGuidance3310R4.Protect(u.ring);
            u.core = Art.Renderer(go.transform, "Core", Art.Glow, Art.AdditiveMat, -30840);
            Art.Fit(u.core, new Vector2(60, 30));
            Lights.Attach(go.transform, V.Hex("8ddcf0"), 240, .8f, new Vector2(0, 20));
            return u;
        }
        public void Advance(float dt)
        {
            // The hero transmits while within 150 units, measured as a circle. Any enemy within
            // 130 units counts as an attacker.
            Hero h = game.hero; transmitting = h != null && Vector2.Distance(h.Position, Position) <= 150;
            int attackers = 0; foreach (var f in game.Enemies()) if (!f.dead && Vector2.Distance(f.Position, Position) < 130) attackers++;
            // Transmission grows one unit per second, or 0.75 with attackers present.
            if (transmitting) transmitted += dt * (attackers > 0 ? .75f : 1);
            // Damage scales with at most 4 attackers, so 6 integrity per second at most. Full
            // integrity lasts about 16.7 s under that load.
            integrity = Mathf.Max(0, integrity - Mathf.Min(attackers, 4) * 1.5f * dt);
            // Reaching zero costs a quarter of the transmitted amount and restores full integrity.
            if (integrity <= 0) { transmitted *= .75f; integrity = 100; game.Toast("UPLINK OVERLOADED • transmission set back"); }
            // Alpha runs from 0.85 at full integrity to 0.35 at zero.
            var color = V.A(transmitting ? V.Hex("84dcb9") : V.Hex("8ddcf0"), .35f + .5f * integrity / 100);
            ring.startColor = ring.endColor = color; core.color = color;
        }
    }

    /// <summary>Slow blue data carrier which the hero must escort to a terminal. Hostiles may disable it.</summary>
    public class DeadnetCourier : MonoBehaviour
    {
        Game game; List<Vector2> route; int leg; float hp = 100, reboot, travelled, total;
        SpriteRenderer body, halo;
        public Vector2 Position { get { return transform.position; } }
        /// <summary>
        /// Arrived needs the final leg to have been reached and the courier within 12 units of the
        /// last point.
        /// </summary>
        public bool Arrived { get { return leg >= route.Count - 1 && Vector2.Distance(Position, route[route.Count - 1]) < 12; } }
        /// <summary>
        /// Progress is the distance actually walked over the route length. With a zero-length route
        /// it reports 1.
        /// </summary>
        public float Progress { get { return total > 0 ? Mathf.Clamp01(travelled / total) : 1; } }
        public static DeadnetCourier Create(Game g, Transform parent, List<Vector2> route)
        {
            var go = new GameObject("DataCourier"); go.transform.SetParent(parent, false); go.transform.position = route.Count > 0 ? route[0] : Vector2.zero;
            var c = go.AddComponent<DeadnetCourier>(); c.game = g; c.route = new List<Vector2>();
            // expand through middle rooms so the carrier cannot cut across a wall/pillar
            for (int i = 0; i < route.Count - 1; i++)
            { var leg = g.world.FindRoute(route[i], route[i + 1], 0); if (i == 0) c.route.Add(route[0]); c.route.AddRange(leg.Count > 0 ? leg : new List<Vector2> { route[i + 1] }); }
            // A point 1 unit to the right gives a single-point route a leg to walk.
            if (c.route.Count < 2) c.route.Add(go.transform.position + new Vector3(1, 0));
            for (int i = 1; i < c.route.Count; i++) c.total += Vector2.Distance(c.route[i - 1], c.route[i]);
            c.halo = Art.Renderer(go.transform, "Halo", Art.Glow, Art.AdditiveMat, -30850);
            Art.Fit(c.halo, new Vector2(110, 55));
            c.body = Art.Renderer(go.transform, "Body", Art.Orb, Art.SpriteMat);
            c.body.transform.localPosition = new Vector3(0, 46); Art.Fit(c.body, new Vector2(34, 34));
            Lights.Attach(go.transform, V.Hex("7bf0c0"), 200, .8f, new Vector2(0, 40)); return c;
        }
        public void Advance(float dt)
        {
            body.sortingOrder = Depth.Of(Position.y); body.transform.localPosition = new Vector3(0, 46 + Mathf.Sin(Time.time * 3f) * 5);
            // During a reboot the courier neither takes damage nor moves. hp returns to 100 when
            // the timer runs out.
            if (reboot > 0) { reboot -= dt; body.color = V.A(V.Hex("ff6a5a"), .5f); if (reboot <= 0) { hp = 100; game.Toast("COURIER REBOOTED"); } return; }
            int attackers = 0; foreach (var f in game.Enemies()) if (!f.dead && Vector2.Distance(f.Position, Position) < 110) attackers++;
            // At most 4 attackers count, at 4 hp each per second. That is up to 16 per second, so
            // about 6.25 s from full health, followed by a 4 s reboot.
            hp -= Mathf.Min(attackers, 4) * 4 * dt;
            if (hp <= 0) { reboot = 4; game.Toast("COURIER DOWN • rebooting, clear the area"); return; }
            Color full = V.Hex("7bf0c0"), hurt = V.Hex("ff6a5a");
            Color col = Color.Lerp(hurt, full, hp / 100); body.color = col; halo.color = V.A(col, .45f);
            // It walks when the hero is inside the bounded escort zone.
            Hero h = game.hero; if (h == null || attackers > 2 || Vector2.Distance(h.Position, Position) > 300 || leg >= route.Count - 1) return;
            // Speed is 105, dropping to 50 with any attacker near. The leg advances within 2 units
            // of its target, and travelled adds the real step length.
            Vector2 target = route[leg + 1], old = Position, next = Vector2.MoveTowards(Position, target, (attackers > 0 ? 50 : 105) * dt);
            travelled += Vector2.Distance(old, next); transform.position = next; if (Vector2.Distance(next, target) < 2) leg++;
        }
    }
}
