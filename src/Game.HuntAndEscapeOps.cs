/*
 * Defines two side objectives on the side-op hooks: Setup places their pickups and foes, Node and
 * ChannelDone react to the hero touching a pickup and finishing a channel on it, Tick drives timed
 * behaviour, and Revive, Objective, Progress and Target feed retries and the HUD. HuntOp keeps a
 * sniper immune while its relays are offline and teleports it between perches on a clock that
 * slows as relays come online. EscapeOp counts planted charges and, after the last one, runs a
 * countdown to a lift near the start. Each time the countdown runs out, the hero is sent back to
 * the last spindle.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Random = System.Random;

namespace SeltaVik
{
    public partial class Game
    {
        internal sealed partial class EchoesOp : SideOpMechanic
        {
            readonly List<Pickup> pieces = new List<Pickup>();
            readonly List<Foe> ambush = new List<Foe>();
        }

        // Hunt: signal relays scatter across the floor. A sniper blinks between
        // perches away from the hero and takes no damage until every relay is online.
        internal sealed class HuntOp : SideOpMechanic
        {
            /// <summary>
            /// The single target; it stays null if Setup fails before spawning it, which is why
            /// Tick, Revive and Target check for null.
            /// </summary>
            Foe sniper;
            /// <summary>
            /// Number of relays whose channel has finished; once it reaches Total the shield in
            /// Incoming lifts and blinking stops.
            /// </summary>
            int online;
            /// <summary>
            /// Index into perches of the sniper's current position, so Tick never moves it to the
            /// perch it already holds.
            /// </summary>
            int perch;
            /// <summary>
            /// Seconds left until the next blink attempt; reset to Interval whether or not that
            /// attempt finds a perch.
            /// </summary>
            float blinkClock;

            int Total => J.I(P, "relays", 3);
            /// <summary>
            /// Each relay online stretches the period by 35% of the base: with the default 9 s and
            /// two relays online it is 9 × 1.7 = 15.3 s.
            /// </summary>
            float Interval => J.F(P, "blink_interval", 9f) * (1f + online * 0.35f);
            internal Foe Sniper => sniper;
            internal IReadOnlyList<Pickup> Relays => relays;
            internal int Online => online;
            internal IReadOnlyList<Vector2> Perches => perches;

            public override bool Setup()
            {
                // SideOpSpread fills rooms with the rooms it used and points with one spot per
                // relay; rooms is kept so perches avoid relay rooms.
                var rooms = new List<int>();
                var points = new List<Vector2>();
                if (!g.SideOpSpread(Total, new HashSet<int>(), rooms, points)) return false;
                for (int i = 0; i < Total; i++)
                    relays.Add(g.SideOpObject(points[i], "SIGNAL RELAY " + (i + 1) + " OF " + Total, i, "relay" + i));

                // Sniper perches: one in every other room that holds no relay.
                for (int i = 1; i < run.layout.rooms.Count; i++)
                {
                    // The loop starts at room index 1, so room 0 never gets a perch; a room is
                    // also skipped if it holds a relay or SideOpPlace finds no spot in it.
                    if (rooms.Contains(i)) continue;
                    if (g.SideOpPlace(i, out var point)) perches.Add(point);
                }
                // Fewer than three perches makes the op refuse to start; with three or more, Tick
                // always has at least two perches other than the current one.
                if (perches.Count < 3) return false;

                // The sniper starts on the last perch found.
                perch = perches.Count - 1;
                sniper = g.SpawnEnemy("relay_marksman", perches[perch]);
                // Affix count is 1 + Stage / 2 with integer division, clamped to 1..3: Stage 0 or
                // 1 gives 1, Stage 2 or 3 gives 2, Stage 4 and up gives 3.
                sniper.MakeElite(2, Foe.RollAffixes(Mathf.Clamp(1 + Stage / 2, 1, 3)), "STREAM SNIPER / COPY");

                // The sniper's health grows with the stage.
                sniper.maxHp = (1000 + 420 * Stage) * g.HealthScale();
                // Example: at Stage 3 the base is 1000 + 1260 = 2260, multiplied by the health
                // scale; hp is then filled to that maximum.
                sniper.hp = sniper.maxHp;
                // The first blink waits a full interval, which with no relays online is just the
                // base blink_interval.
                blinkClock = Interval;
                return true;
            }

            readonly List<Pickup> relays = new List<Pickup>();

            readonly List<Vector2> perches = new List<Vector2>();

            /// <summary>
            /// Relays that already called their interruption party; HashSet.Add returns false for a
            /// repeat, so later attempts at the same relay bring no second party.
            /// </summary>
            readonly HashSet<Pickup> pressured = new HashSet<Pickup>();

            public override void Tick(float dt)
            {
                // Blinking stops for good once the sniper is dead or all relays are online, so the
                // final fight happens on whichever perch it last reached.
                if (sniper == null || sniper.dead || online >= Total) return;
                blinkClock -= dt;
                if (blinkClock > 0f) return;
                blinkClock = Interval;
                var target = -1;
                // Up to eight random draws; a draw is rejected if it is the current perch or
                // within 450 units of the hero. If all eight fail, the sniper stays put until the
                // next interval.
                for (int attempt = 0; attempt < 8 && target < 0; attempt++)
                {
                    var candidate = run.rng.Next(perches.Count);
                    if (candidate == perch) continue;
                    if (Vector2.Distance(perches[candidate], g.hero.Position) <= 450f) continue;
                    target = candidate;
                }
                if (target < 0) return;
                // Measured before the move, so the toast depends on whether the hero was near the
                // perch being left, not the new one.
                var visible = Vector2.Distance(sniper.Position, g.hero.Position) < 900f;
                g.Burst(sniper.Position + new Vector2(0, 40), 75f, V.Hex("d85aff"), 0.35f, 3);
                perch = target;
                sniper.Position = perches[perch];
                g.Burst(sniper.Position + new Vector2(0, 40), 75f, V.Hex("d85aff"), 0.35f, 3);
                if (visible) g.Toast(Line("blink"));
            }

            public override float Incoming(Foe foe, float amount)
            {
                // Only the sniper is shielded, and only until every relay is online; other foes
                // and any later hits keep their full amount.
                if (foe != sniper || online >= Total) return amount;
                g.SideOpShieldNotice(foe, Line("shield"), V.Hex("d85aff"));
                return 0f;
            }

            public override bool Node(Pickup node)
            {
                if (!relays.Contains(node)) return false;
                // Channel length comes from the channel parameter, 3 seconds by default;
                // completion arrives later through ChannelDone.
                g.SideOpBeginChannel(node, J.F(P, "channel", 3f), "Hold the relay until it syncs");

                // Interruption: the first sync attempt summons a small party.
                if (pressured.Add(node) && g.SideOpSpawnPoint(node.Position, 160f, 280f, out var at))
                    g.SideOpPack(at, 2, null, 40f, 120f);
                // Relays always return false here, whether or not a party was summoned.
                return false;
            }

            public override void ChannelDone(Pickup node)
            {
                // Nodes already removed from relays are ignored, so a repeated completion for the
                // same relay cannot count twice.
                if (!relays.Contains(node)) return;
                relays.Remove(node);
                online++;
                // The finished relay becomes the respawn checkpoint.
                run.checkpoint = node.Position;
                g.SideOpRemove(node);
                g.sound.Play("portal");
                g.Burst(node.Position + new Vector2(0, 40), 90f, new Color(0.55f, 0.85f, 1f), 0.5f, 3);
                // online - 1 is the zero-based count of relays finished before this one, not the
                // relay's own number.
                Say(Line("relay", online - 1));
                if (online >= Total) g.Toast("THE SNIPER IS LOCKED IN • end the broadcast");
            }

            public override void Killed(Foe foe)
            {
                if (foe == sniper) g.SideOpComplete();
            }

            public override void Revive()
            {
                // Retrying during the shielded phase restores the sniper to full health; once it
                // is locked in, damage dealt to it persists across revives.
                if (online < Total && sniper != null && !sniper.dead) sniper.hp = sniper.maxHp;
            }

            public override string Objective()
            {
                return online >= Total ? "End the broadcast" : "Bring the signal relays online";
            }

            public override string Progress()
            {
                return "Relays " + online + "/" + Total + (online < Total ? "  •  the Sniper is out of sync" : "  •  locked in");
            }

            public override Vector2? Target()
            {
                // Points at the nearest remaining relay until all are online, then at the living
                // sniper, and at nothing after it dies.
                if (online < Total) return Nearest(relays)?.Position;
                return sniper != null && !sniper.dead ? sniper.Position : (Vector2?)null;
            }
        }

        // Escape: plant charges on the spindles to start a timed collapse, then
        // reach the entrance lift. Miss the window and you are sent back to the
        // last spindle with the clock reset.
        internal sealed class EscapeOp : SideOpMechanic
        {
            readonly List<Pickup> spindles = new List<Pickup>();

            /// <summary>
            /// Created only when the collapse starts; null before then, so the lift check in Node
            /// matches nothing earlier.
            /// </summary>
            Pickup lift;

            /// <summary>
            /// Position of the most recently planted spindle: start of the collapse route, anchor
            /// for reinforcement packs and where Caught returns the hero.
            /// </summary>
            Vector2 lastSpindle;

            int Total => J.I(P, "spindles", 3);

            internal IReadOnlyList<Pickup> Spindles => spindles;

            internal Vector2 LastSpindle => lastSpindle;
            internal int Planted => planted;
            internal bool Collapsing => collapsing;
            internal float Timer => timer;
            internal float Limit => limit;
            internal Pickup Lift => lift;
            int planted;
            bool collapsing;
            /// <summary>
            /// timer counts down to being caught, limit is the full window it resets to, and
            /// collapseClock counts down to the next slam.
            /// </summary>
            float timer, limit, collapseClock;

            public override bool Setup()
            {
                var rooms = new List<int>();
                var points = new List<Vector2>();
                if (!g.SideOpSpread(Total, new HashSet<int>(), rooms, points)) return false;
                for (int i = 0; i < Total; i++)
                    spindles.Add(g.SideOpObject(points[i], "SPINDLE " + (i + 1) + " OF " + Total + " / PLANT A CHARGE", i, "spindle" + i));
                return true;
            }

            public override bool Node(Pickup node)
            {
                // Touching the lift finishes the op, and this is the only case in which this Node
                // returns true.
                if (node == lift) { g.SideOpComplete(); return true; } // get out
                if (!spindles.Contains(node)) return false;
                g.SideOpBeginChannel(node, J.F(P, "channel", 2.5f), Line("channel"));
                return false;
            }

            public override void ChannelDone(Pickup node)
            {
                if (!spindles.Contains(node)) return;
                spindles.Remove(node);
                planted++;
                lastSpindle = node.Position;
                // Each planted spindle becomes the respawn checkpoint.
                run.checkpoint = node.Position;
                g.SideOpRemove(node);
                g.sound.Play("chest");
                Say(Line("charge", planted - 1));
                // Before the final charge, each plant sends two sentries from a ring 160–280 units
                // out, if a spawn point is found; the final plant skips this and starts the
                // collapse instead.
                if (planted < Total)
                {
                    if (g.SideOpSpawnPoint(lastSpindle, 160f, 280f, out var at))
                        g.SideOpPack(at, 2, new[] { "patchforge_sentry" }, 40f, 120f);
                    return;
                }
                StartCollapse();
            }

            void StartCollapse()
            {
                // Set first so the next Tick starts counting down.
                collapsing = true;

                // The lift sits near the entrance so the escape is survivable, not impossible
                var entrance = g.world.NearestWalkable(run.start + new Vector2(90f, 30f), g.hero.radius);
                // If the snapped spot near the start cannot be reached from the start, the lift
                // goes on the start point itself.
                if (!g.SideOpReachable(run.start, entrance)) entrance = run.start;
                lift = g.SideOpObject(entrance, "ENTRANCE LIFT / GET OUT", 99, "lift");
                var path = g.world.FindRoute(lastSpindle, entrance, g.hero.radius);
                var length = 0f;
                var previous = lastSpindle;
                foreach (var p in path) { length += Vector2.Distance(previous, p); previous = p; }
                // If the route sums to zero length, the straight-line distance is inflated by 1.6
                // instead, e.g. 2000 units becomes 3200, giving 3200 / 180 + 20 ≈ 37.8 s, below
                // the default 70.
                if (length <= 0f) length = Vector2.Distance(lastSpindle, entrance) * 1.6f;
                // Never shorter than escape_seconds; for example, a 9000-unit route gives 9000 /
                // 180 = 50 seconds plus 20, and the larger of the two wins.
                limit = Mathf.Max(J.F(P, "escape_seconds", 70f), length / 180f + 20f);
                timer = limit;
                // The first slam lands one second after the collapse begins.
                collapseClock = 1f;
                g.sound.Play("boss");
                g.ImpactShake(0.6f);
                g.Toast("COLLAPSE • reach the entrance lift in " + FormatClock(limit));

                // The last spindle is loud
                g.SideOpPack(lastSpindle, 2 + Stage / 2, new[] { "patchforge_sentry", "patchwork_fighter" }, 160f, 280f);
            }

            public override void Tick(float dt)
            {
                if (!collapsing) return;
                timer -= dt;
                collapseClock -= dt;
                if (collapseClock <= 0)
                {
                    // Slam period comes from collapse_interval, default 1.1 s, and is never below
                    // 0.4 s.
                    collapseClock = Mathf.Max(0.4f, J.F(P, "collapse_interval", 1.1f));
                    // Aims at a random angle around the hero, at a distance between
                    // 60 and 180, snapped to a walkable cell.
                    var cell = g.world.NearestWalkable(g.hero.Position + V.FromAngle((float)run.rng.NextDouble() * Mathf.PI * 2) * Mathf.Lerp(60f, 180f, (float)run.rng.NextDouble()), 0f);
                    // Slam damage starts at 12 and grows by 3 per stage, e.g. 21 at Stage 3.
                    g.Zone(cell, 85f, 12 + Stage * 3, 1.1f, 0.3f, true, "slam");
                }
                if (timer <= 0)
                {
                    // Caught resets the timer, so this fires once per expired window rather than
                    // on every following frame.
                    Caught();
                }
            }

            void Caught()
            {
                g.Toast(Line("caught"));
                // Hostile zones still active are expired before the hero is moved back.
                foreach (var zone in g.zones) if (zone != null && zone.hostile) zone.Expire();
                g.hero.Position = g.world.NearestWalkable(lastSpindle, g.hero.radius);
                // At least two seconds of invincibility; a longer value already running is kept.
                g.hero.invincible = Mathf.Max(g.hero.invincible, 2f);
                g.hero.ClearQueue();
                g.companion?.Teleport(g.hero.Position);
                g.SnapCamera();
                // The window restarts at the full limit; charges stay planted and the lift stays
                // where it was.
                timer = limit;
            }

            public override void Revive()
            {
                // Before the collapse there is no running timer to reset.
                if (collapsing) timer = limit;
            }

            public override string Objective()
            {
                return collapsing ? "Run for the entrance lift" : "Plant charges on the spindles";
            }

            public override string Progress()
            {
                return collapsing
                    ? "Collapse " + FormatClock(timer)
                    : "Charges " + planted + "/" + Total;
            }

            public override Vector2? Target()
            {
                if (!collapsing) return Nearest(spindles)?.Position;
                // run.start is the fallback marker if the lift is missing during the collapse.
                return lift != null ? lift.Position : run.start;
            }
        }
    }
}
