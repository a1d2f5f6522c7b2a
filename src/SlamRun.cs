/*
 * Holds the state of one Server Slam run in SlamRun and runs the per-wave uplink objective in
 * SlamUplink. Create builds the uplink with its ring, charge arc, core sprite and light, and
 * Advance is then called with a frame delta. Each call spawns queued reserves after a marked
 * warning, redraws the visuals, ticks any surge lane and adds capture charge while the hero is in
 * range. Until capture completes, a surge lane is scheduled whenever the clock runs out and no
 * lane exists. TickLane warns, checks for a hit once, flashes the lane red and then destroys it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace SeltaVik
{
    /// <summary>
    /// Only fields: counters, clocks, item lists and the random source for a run, with a fresh id
    /// created for each instance.
    /// </summary>
    public class SlamRun
    {
        public int round = 1, wave, lives = 3, kills;
        public int contained, securedMaterials, bonusMaterials, pendingXp;
        public float taskTarget, roundSeconds, laneClock, nodeClock;
        public bool taskFailed;
        public int tasksCompleted;
        public float seconds;
        public float modifierClock = 15, bossClock = 7, hazardClock = 5, xpClock = 1;
        public bool running = true, finished, waveHazard;
        public string id = ItemCatalog.NewId();
        public string challenge = "", task = "", lastWave = "";
        public string introducing = "", bossPreview = "";
        public int livesAtRoundStart = 3;
        public readonly HashSet<string> seenModifiers = new HashSet<string>();
        public readonly List<Foe> challengeFoes = new List<Foe>();
        public System.Random rng;
        public SlamUplink uplink;
        public readonly List<string> modifiers = new List<string>();
        public readonly List<Item> secured = new List<Item>(), bonus = new List<Item>();
    }

    /// One shared objective per wave: standing near it charges the reroute; once complete,
    /// its telegraphed surge lanes are disabled for the rest of the wave.
    public class SlamUplink : MonoBehaviour
    {
        /// <summary>
        /// CaptureRadius is both the presence range and the drawn ring radius, CaptureSeconds is
        /// the charge needed, and ReserveWarning is the delay between marking reserve spots and
        /// spawning them.
        /// </summary>
        const float CaptureRadius = 135, CaptureSeconds = 2.4f, ReserveWarning = 1.2f;
        public Vector2 Position { get { return transform.position; } }
        // Reserve foes queued for the wave; each keeps its spawn position and whether it burrows in.
        public readonly List<(string enemy, Vector2 at, bool burrow)> reserves = new List<(string, Vector2, bool)>();
        readonly List<SpriteRenderer> arrivals = new List<SpriteRenderer>();
        /// <summary>
        /// A reserveClock of −1 means the warning has not started, and the first surge comes 6
        /// seconds after creation.
        /// </summary>
        Game game; float surgeClock = 6, reserveClock = -1;
        public float charge; public bool completed;
        LineRenderer ring, arc; SpriteRenderer core, lane;
        Vector2 laneFrom, laneTo; float laneWarning, laneLife;

        public static SlamUplink Create(Game g, Transform parent, Vector2 at)
        {
            var go = new GameObject("SlamUplink");
            go.transform.SetParent(parent, false);
            go.transform.position = at;
            var uplink = go.AddComponent<SlamUplink>();
            uplink.game = g;
            uplink.ring = Line(go.transform, 2, 65); uplink.arc = Line(go.transform, 4, 41);
            uplink.core = Art.Renderer(go.transform, "Core", Art.Glow, Art.AdditiveMat, Depth.Floor - 40);
            Art.Fit(uplink.core, new Vector2(30, 18));
            // A grounded cyan light makes the objective readable at a glance.
            Lights.Attach(go.transform, V.Hex("8ddcf0"), 220, .7f, new Vector2(0, 20));
            return uplink;
        }
        static LineRenderer Line(Transform parent, float width, int points)
        {
            var go = new GameObject("Line");
            go.transform.SetParent(parent, false);
            var l = go.AddComponent<LineRenderer>(); l.sharedMaterial = Art.GlowMat; l.useWorldSpace = false; l.loop = false;
            l.positionCount = points; l.startWidth = l.endWidth = width; l.sortingOrder = Depth.Floor - 39;
            Lights.SetLayerRecursive(go, Presentation.FxLayer);
            FxGuidance3310R4.Protect(l);
            return l;
        }
        void DrawArc(LineRenderer l, float radius, float fraction, Color color)
        {
            for (int i = 0; i < l.positionCount; i++)
            {
                // The sweep starts at the top (π/2) and runs clockwise through the given fraction
                // of a circle. Y is halved to flatten it into a floor ellipse, so a fraction of .5
                // traces the right half from top to bottom.
                float a = Mathf.PI / 2 - fraction * Mathf.PI * 2 * i / (l.positionCount - 1);
                l.SetPosition(i, new Vector3(Mathf.Cos(a) * radius, Mathf.Sin(a) * radius * .5f, 0));
            }
            l.startColor = l.endColor = color;
        }
        public string Copy()
        {
            // A charge of 1.2 s shows 50%.
            if (!completed) return "REROUTE UPLINK  " + Mathf.RoundToInt(charge / CaptureSeconds * 100) + "%  •  hold near it";
            return "UPLINK REROUTED";
        }
        public void Advance(float dt)
        {
            var hero = game.hero;
            // Presence is computed once per call and is used both to start the reserve warning and
            // to add charge.
            bool present = hero != null && Vector2.Distance(hero.Position, Position) <= CaptureRadius;
            // Queued reserves keep ticking even after the uplink is completed.
            if (reserves.Count > 0)
            {
                // The warning starts only when the hero is in range, so queued reserves wait until
                // the hero comes to the uplink.
                if (reserveClock < 0 && present)
                { // Standing on the uplink marks where the reserves will land and gives time to move.
                    reserveClock = ReserveWarning;
                    foreach (var r in reserves)
                    {
                        var cue = Art.Renderer(transform, "Arrival", Art.Tile(4), Art.AdditiveMat, Depth.Floor - 38);
                        cue.transform.position = r.at; Art.Fit(cue, new Vector2(68, 34));
                        cue.color = V.A(V.Hex("ffbe74"), .8f); arrivals.Add(cue);
                    }
                    game.Toast("INCOMING DEFENDERS • MOVE");
                }
                else if (reserveClock >= 0)
                {
                    reserveClock = Mathf.Max(0, reserveClock - dt);
                    if (reserveClock <= 0)
                    {
                        foreach (var reserve in reserves) game.SpawnSlamReserve(reserve.enemy, reserve.at, reserve.burrow);
                        reserves.Clear();
                        foreach (var cue in arrivals)
                            if (cue != null) UnityEngine.Object.Destroy(cue.gameObject);
                        arrivals.Clear();
                    }
                }
            }
            Color col = completed ? V.Hex("84dcb9") : V.Hex("8ddcf0");
            // The arc fraction is kept at .01 or more, so an empty charge still draws a sliver.
            DrawArc(ring, CaptureRadius, 1, V.A(col, .55f)); DrawArc(arc, 38, Mathf.Max(.01f, charge / CaptureSeconds), col);
            core.color = V.A(col, .9f); TickLane(dt);
            // Once completed, only the visuals, reserve handling and lane ticking keep running.
            if (completed) return;
            // Charge does not drain while the hero is away, so progress is kept.
            if (present) charge = Mathf.Min(CaptureSeconds, charge + dt);
            if (charge >= CaptureSeconds)
            {
                completed = true; game.Toast("UPLINK REROUTED • SURGES DISABLED FOR THIS WAVE"); game.sound.Play("portal");
                // The lane is removed and the method returns on the same frame, so no surge is
                // scheduled after completion.
                if (lane != null) UnityEngine.Object.Destroy(lane.gameObject); lane = null; return;
            }
            surgeClock -= dt;
            // While a lane is still live, the clock keeps falling below zero, and a new lane is
            // made only after the old one is destroyed.
            if (surgeClock > 0 || lane != null) return;
            surgeClock = 8;
            // The lane points from the map point Iso.World(32, 32) away from the uplink, and uses
            // the right direction when the uplink lies within 10 units of that point. It spans 150
            // to 850 units out from the point.
            Vector2 c = Iso.World(32, 32); Vector2 direction = (c - Position).sqrMagnitude < 100 ? Vector2.right : ((c - Position).normalized);
            laneFrom = c + direction * 150; laneTo = c + direction * 850; laneWarning = 1.8f; laneLife = .35f;
            lane = Art.Renderer(game.transform, "SurgeLane", Art.Square, Art.AdditiveMat, Depth.Floor - 60);
            lane.transform.position = (laneFrom + laneTo) / 2; lane.transform.rotation = Quaternion.Euler(0, 0, V.Angle(laneTo - laneFrom) * Mathf.Rad2Deg);
            Art.Fit(lane, new Vector2(Vector2.Distance(laneFrom, laneTo), 104));
            game.Toast("SURGE • MOVE OUT OF THE MARKED LANE");
        }
        void TickLane(float dt)
        {
            if (lane == null) return;
            if (laneWarning > 0)
            {
                laneWarning = Mathf.Max(0, laneWarning - dt);
                // The warning alpha pulses between .06 and .26.
                lane.color = V.A(V.Hex("ffbe74"), .16f + .1f * Mathf.Sin(Time.time * 12));
                if (laneWarning <= 0)
                {
                    var hero = game.hero;
                    if (hero != null)
                    {
                        var point = ClosestOnSegment(hero.Position, laneFrom, laneTo);
                        // The hit is checked once, at the moment the warning ends. The hero takes
                        // 18 magic damage when within 52 units of the segment, half the drawn
                        // width of 104, and only with clear sight to that point.
                        if (Vector2.Distance(point, hero.Position) < 52 && game.world.ClearSight(point, hero.Position)) hero.TakeDamage(18, point, false, "magic");
                    }
                }
                return;
            }
            // After the warning, the lane shows red for .35 s and is then destroyed.
            lane.color = V.A(V.Hex("ff684f"), .38f); laneLife -= dt;
            if (laneLife <= 0) { UnityEngine.Object.Destroy(lane.gameObject); lane = null; }
        }
        static Vector2 ClosestOnSegment(Vector2 p, Vector2 a, Vector2 b)
        {
            Vector2 segment = b - a;
            // The projection parameter is clamped to [0, 1] so that the point stays on the
            // segment, and the max guard avoids dividing by zero when both ends coincide.
            float t = Mathf.Clamp01(Vector2.Dot(p - a, segment) / Mathf.Max(segment.sqrMagnitude, .0001f));
            return a + segment * t;
        }
        /// <summary>
        /// The lane is parented to the game transform rather than the uplink, so it has to be
        /// destroyed here explicitly.
        /// </summary>
        void OnDestroy() { if (lane != null) UnityEngine.Object.Destroy(lane.gameObject); }
    }
}
