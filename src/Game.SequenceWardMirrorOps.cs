/*
 * Defines three more side objectives on the same hooks. SequenceOp shuffles an order over glyph
 * locks placed in the boss room. Notes in other rooms each reveal one step, and touching the locks
 * in that order opens an archive whose use completes the op; a wrong lock resets progress and
 * summons foes. WardOp guards each chamber with pylons that must die before the chamber can be
 * channelled, and completes once every chamber is freed. MirrorOp puts a recorded echo of the hero
 * alone in the boss room and, through Landed and Incoming, cuts damage from skills it has adapted
 * to.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Random = System.Random;

namespace SeltaVik
{
    public partial class Game
    {
        // Sequence: glyph locks in the boss room and numbered notes elsewhere.
        // Each note read tells which lock opens at its position; open the locks
        // in that order to reach the archive.
        internal sealed class SequenceOp : SideOpMechanic
        {
            readonly List<Pickup> locks = new List<Pickup>();

            readonly List<Pickup> notes = new List<Pickup>();

            /// <summary>
            /// order[position] is the lock index to open at step position; note number position + 1
            /// reveals it.
            /// </summary>
            readonly List<int> order = new List<int>();

            /// <summary>
            /// Lock indexes opened in the current attempt; cleared on a wrong lock or a revive.
            /// </summary>
            readonly HashSet<int> open = new HashSet<int>();

            /// <summary>
            /// Note positions read so far; never cleared, so knowledge survives wrong locks and
            /// revives.
            /// </summary>
            readonly HashSet<int> read = new HashSet<int>();

            Pickup vault;

            /// <summary>
            /// Step of the order to open next; equals Total once the archive is unlocked.
            /// </summary>
            int next;

            /// <summary>
            /// Parsed from the parameters on every access.
            /// </summary>
            List<string> Glyphs => J.Strings(J.Get(P, "glyphs"));

            /// <summary>
            /// Capped by the glyph count so Glyphs[i] is in range for every lock index.
            /// </summary>
            int Total => Mathf.Min(J.I(P, "locks", 4), Glyphs.Count);
            internal IReadOnlyList<Pickup> Locks => locks;
            internal IReadOnlyList<Pickup> Notes => notes;
            internal int Next => next;
            internal int NotesRead => read.Count;
            internal Pickup Vault => vault;

            internal int GlyphForReadNote(int position)
            {
                // Gives the lock index a note names only after that note has been read, otherwise
                // -1.
                return read.Contains(position) ? order[position] : -1;
            }

            public override bool Setup()
            {
                // A sequence of fewer than two locks is refused.
                if (Total < 2) return false;
                for (int i = 0; i < Total; i++) order.Add(i);

                // Shuffle the order before any pickup exists.
                for (int i = order.Count - 1; i > 0; i--)
                {
                    // Fisher–Yates shuffle with the run's generator: each position i swaps with a
                    // random j from 0 to i, yielding e.g. order [2, 0, 1] for three locks.
                    var j = run.rng.Next(i + 1);
                    (order[i], order[j]) = (order[j], order[i]);
                }
                for (int i = 0; i < Total; i++)
                {
                    // All locks go into the boss room; if any placement fails the whole op refuses
                    // to start.
                    if (!g.SideOpPlace(run.layout.boss, out var point)) return false;
                    locks.Add(g.SideOpObject(point, Glyphs[i] + " LOCK", i, "lock" + i));
                }

                // Notes: numbered 1..Total, away from the lock room.
                var rooms = new List<int>();
                var points = new List<Vector2>();
                // Notes are spread over rooms other than the boss room; each note's pickup index
                // is its position in order.
                if (!g.SideOpSpread(Total, new HashSet<int> { run.layout.boss }, rooms, points)) return false;
                var title = g.chosen == "codebreaker" ? "YOUR NOTE " : "KAREN'S NOTE ";
                for (int i = 0; i < Total; i++)
                    notes.Add(g.SideOpObject(points[i], title + (i + 1), i, "note" + i));
                return true;
            }

            void Retitle()
            {
                // Titles are rebuilt from open each time, so a reset also strips every / OPEN
                // suffix.
                for (int i = 0; i < locks.Count; i++)
                    if (locks[i] != null) locks[i].title = Glyphs[i] + " LOCK" + (open.Contains(i) ? " / OPEN" : "");
            }

            public override bool Node(Pickup node)
            {
                // The vault exists only after the last lock opens, so this matches nothing before
                // then.
                if (node == vault) { g.SideOpComplete(); return true; }
                if (notes.Contains(node))
                {
                    var position = node.index;
                    read.Add(position);
                    notes.Remove(node);
                    var lines = J.Strings(J.Get(run.mission, "notes"));
                    // Missing mission lines give an empty note text rather than an error.
                    var text = position < lines.Count ? lines[position] : "";
                    g.sound.Play("loot");
                    // The spoken line shows the note's number, the glyph of the lock for that
                    // step, then the text; with order [2, 0, 1], note 1 names glyph 2.
                    Say(Line("note") + " " + (position + 1) + " • " + Glyphs[order[position]] + " • " + text);
                    return true;
                }
                if (!locks.Contains(node)) return false;
                var lockIndex = node.index;
                // Once every step is done, further lock presses only show a toast.
                if (next >= Total)
                {
                    g.Toast("The archive is already open");
                    return false;
                }
                if (open.Contains(lockIndex))
                {
                    g.Toast("That lock is already open");
                    return false;
                }
                // A correct press is the lock at the current step; anything else falls through to
                // the reset below.
                if (order[next] == lockIndex)
                {
                    open.Add(lockIndex);
                    next++;
                    Retitle();
                    run.checkpoint = node.Position;
                    g.sound.Play("portal");
                    g.Burst(node.Position + new Vector2(0, 40), 80f, new Color(0.6f, 1f, 0.75f), 0.45f, 3);
                    g.Toast(Line("lock") + " • " + next + " OF " + Total);
                    if (next >= Total)
                    {
                        // The archive goes into the boss room, or, if no spot is found there, near
                        // the pressed lock, offset 90 units along negative y and snapped to
                        // walkable ground.
                        var archiveAt = g.SideOpPlace(run.layout.boss, out var spot) ? spot : g.world.NearestWalkable(node.Position + new Vector2(0, -90f), g.hero.radius);
                        vault = g.SideOpObject(archiveAt, "IDENTITY ARCHIVE / RECOVER THE ORIGINALS", 90, "vault");
                        Say(Line("vault"));
                    }
                    return false;
                }
                // A wrong lock throws away every lock opened this attempt, not only the last step.
                open.Clear();
                next = 0;
                Retitle();
                g.sound.Play("denied");
                g.ImpactShake(0.4f);
                g.Toast(Line("wrong"));
                // The penalty pack needs a spawn point 160–280 units from the hero; its size is 3
                // + Stage / 2, e.g. 4 at Stage 2.
                if (g.SideOpSpawnPoint(g.hero.Position, 160f, 280f, out var at))
                    g.SideOpPack(at, 3 + Stage / 2, new[] { "binding_technician", "static_channeler", "patchforge_sentry" }, 40f, 140f);
                return false;
            }

            public override void Revive()
            {
                // A new attempt restarts the sequence unless the archive is already open.
                if (next >= Total) return;
                open.Clear();
                next = 0;
                Retitle();
            }

            // The boss room holds only a pair.

            public override int PackSize(int room, int normal)
            {
                return room == run.layout.boss ? 2 : normal;
            }

            public override string Objective()
            {
                if (next < Total)
                    return read.Count < Total
                        ? "Find the notes, then open the locks in order"
                        : "Open the four locks in order";
                return "Open the identity archive";
            }

            public override string Progress()
            {
                return "Locks " + next + "/" + Total + "  •  notes " + read.Count + "/" + Total;
            }

            public override Vector2? Target()
            {
                if (next >= Total) return vault != null ? vault.Position : (Vector2?)null;
                // Step next is revealed by the note at the same position, so once that note is
                // read the marker goes straight to the lock it names.
                if (read.Contains(next)) return locks[order[next]].Position;
                // Otherwise the nearest unread note is marked, with the current step's lock as
                // fallback when no notes remain.
                return Nearest(notes)?.Position ?? locks[order[next]].Position;
            }
        }

        /// <summary>
        /// Sets up one chamber per mission person, up to Total, each ringed by pylon foes; a
        /// chamber can be channelled only once its pylons are dead, and the op completes when every
        /// chamber has finished its channel.
        /// </summary>
        internal sealed class WardOp : SideOpMechanic
        {
            readonly List<Pickup> chambers = new List<Pickup>();
            /// <summary>
            /// Each chamber's living pylons; lists shrink as pylons die, both in Killed and when
            /// Powered prunes them.
            /// </summary>
            readonly Dictionary<Pickup, List<Foe>> pylons = new Dictionary<Pickup, List<Foe>>();
            /// <summary>
            /// Chambers whose first unblocked attempt already called reinforcements.
            /// </summary>
            readonly HashSet<Pickup> pressured = new HashSet<Pickup>();
            /// <summary>
            /// Chambers whose pylons-down line has already been spoken.
            /// </summary>
            readonly HashSet<Pickup> announced = new HashSet<Pickup>();
            int freed;

            int Total => J.I(P, "chambers", 3);
            internal IReadOnlyList<Pickup> Chambers => chambers;
            internal int Freed => freed;

            internal List<Foe> PylonsOf(Pickup chamber)
            {
                // Returns a copy, so callers cannot change the stored list; an unknown chamber
                // gives an empty list.
                return pylons.TryGetValue(chamber, out var stand) ? new List<Foe>(stand) : new List<Foe>();
            }

            public override bool Setup()
            {
                var people = J.Strings(J.Get(run.mission, "people"));
                var rooms = new List<int>();
                var points = new List<Vector2>();
                // Fails when there are fewer people than chambers or the spread cannot place them
                // all.
                if (people.Count < Total || !g.SideOpSpread(Total, new HashSet<int>(), rooms, points)) return false;
                // At least one pylon per chamber, two by default.
                var standCount = Mathf.Max(1, J.I(P, "pylons", 2));
                for (int i = 0; i < Total; i++)
                {
                    // The title uses the text after the first slash, trimmed, so an entry "X / Y"
                    // shows Y; entries without a slash are used whole.
                    var who = people[i].Contains("/") ? people[i].Substring(people[i].IndexOf('/') + 1).Trim() : people[i];
                    var cell = g.SideOpObject(points[i], "REWRITE CHAMBER / " + who, i, "chamber" + i);
                    chambers.Add(cell);
                    var stands = new List<Foe>();
                    for (int standIndex = 0; standIndex < standCount; standIndex++)
                    {
                        // Setup fails if any pylon finds no spawn point in a ring 110–200 units
                        // from its chamber.
                        if (!g.SideOpSpawnPoint(points[i], 110f, 200f, out var at)) return false;
                        var pylon = g.SpawnEnemy("signal_relay", at);
                        pylon.displayName = "REWRITE PYLON";
                        stands.Add(pylon);
                    }
                    pylons[cell] = stands;
                }
                return true;
            }

            public override bool Critical(Foe foe)
            {
                // A pylon counts as critical as long as it sits in some chamber's list.
                foreach (var stands in pylons.Values) if (stands.Contains(foe)) return true;
                return false;
            }

            bool Powered(Pickup chamber)
            {
                if (!pylons.TryGetValue(chamber, out var stands)) return false;
                // Checking power also prunes dead or null pylons from the chamber's list.
                stands.RemoveAll(f => f == null || f.dead);
                return stands.Count > 0;
            }

            public override bool Node(Pickup node)
            {
                if (!chambers.Contains(node)) return false;
                if (Powered(node))
                {
                    g.Toast(Line("blocked"));
                    g.sound.Play("denied");
                    return false;
                }
                g.SideOpBeginChannel(node, J.F(P, "channel", 4f), Line("channel"));
                // One reinforcement pack per chamber, on its first unblocked attempt, 200–300
                // units out, with 2 + Stage / 2 foes.
                if (pressured.Add(node) && g.SideOpSpawnPoint(node.Position, 200f, 300f, out var at))
                    g.SideOpPack(at, 2 + Stage / 2, new[] { "patchwork_fighter", "bleed_enforcer" }, 40f, 140f);
                return false;
            }

            // Announce once per chamber when its last pylon falls.
            public override void Killed(Foe foe)
            {
                // The foe is removed before the Powered check, so the death of the last pylon
                // already counts its chamber as unpowered.
                foreach (var pair in pylons)
                    if (pair.Value.Remove(foe) && !Powered(pair.Key) && announced.Add(pair.Key)) Say(Line("pylons"));
            }

            public override void ChannelDone(Pickup node)
            {
                // Power is re-checked at completion, so the channel frees only a chamber that is
                // still unpowered.
                if (!chambers.Contains(node) || Powered(node)) return;
                chambers.Remove(node);
                freed++;
                run.checkpoint = node.Position;
                var lines = J.Strings(J.Get(run.mission, "people"));
                // The whole people entry is looked up by chamber index; the toast keeps the part
                // before the first slash, the opposite half from the title in Setup.
                var who = node.index < lines.Count ? lines[node.index] : "";
                g.SideOpRemove(node);
                g.sound.Play("portal");
                g.Burst(node.Position + new Vector2(0, 40f), 110f, new Color(1f, 0.9f, 0.75f), 0.6f, 5);
                g.Toast("FREED • " + (who.Contains("/") ? who.Substring(0, who.IndexOf('/')).Trim() : who));
                // The line index is the chamber's original position, not the number freed so far.
                Say(Line("freed", node.index));
                if (freed >= Total) g.SideOpComplete();
            }

            public override string Objective()
            {
                return "Destroy the rewrite pylons, then stay with each chamber";
            }

            public override string Progress()
            {
                return "Freed " + freed + "/" + Total;
            }

            public override Vector2? Target()
            {
                var cell = Nearest(chambers);
                // Null once every chamber has been freed.
                if (cell == null) return null;
                if (Powered(cell))
                    // Pylons block the channel, so while powered the marker shows the pylon the player must attack.
                    foreach (var stand in pylons[cell]) if (stand != null && !stand.dead) return stand.Position;
                return cell.Position;
            }
        }

        // Mirror: a recording of the hero waits in the boss room. Landing the same
        // skill on it again and again lets it adapt to that skill, which then does
        // only a fraction of its damage; switching skills wears adaptations off.
        internal sealed class MirrorOp : SideOpMechanic
        {
            Foe echo;

            /// <summary>
            /// Spawn point, kept as the marker once the echo is gone.
            /// </summary>
            Vector2 echoAt;

            /// <summary>
            /// Consecutive newly counted releases from streakSlot.
            /// </summary>
            int streak;

            /// <summary>
            /// Releases of non-adapted skills since the last adaptation or drop; reaching
            /// AdaptReleases without a new adaptation drops the oldest one.
            /// </summary>
            int fresh;

            /// <summary>
            /// Slot of the last counted release; it starts at int.MinValue, which matches neither
            /// the fixed negative slots nor any skill index.
            /// </summary>
            int streakSlot = int.MinValue;

            /// <summary>
            /// Adapted slots in the order they were learned, oldest first; at most two.
            /// </summary>
            readonly List<int> adapted = new List<int>();

            /// <summary>
            /// Release ids already evaluated, so a release that hits several times counts once.
            /// </summary>
            readonly HashSet<int> landed = new HashSet<int>();

            /// <summary>
            /// Releases needed to adapt: at least 2, default 4.
            /// </summary>
            int AdaptReleases => Mathf.Max(2, J.I(P, "adapt_releases", 4));
            internal Foe Echo => echo;
            internal int Streak => streak;
            internal int StreakSlot => streakSlot;
            internal int LandedReleases => landed.Count;
            /// <summary>
            /// Set by MatchVillain: the recorded streak moved after a release, but not to the
            /// hero's own slot, so the echo drove it.
            /// </summary>
            internal bool HasEchoed { get; private set; }

            internal void MatchVillain(int slot, int before)
            {
                HasEchoed = streakSlot != before && streakSlot != slot;
            }

            internal bool IsAdapted(int slot)
            {
                return adapted.Contains(slot);
            }

            public override bool Setup()
            {
                if (!g.SideOpPlace(run.layout.boss, out echoAt)) return false;
                run.placed.Add(echoAt);
                echo = g.SpawnEnemy("hollow_echo", echoAt);
                // Named after the hero with a RECORDED suffix; the affix count uses the same 1..3
                // clamp on 1 + Stage / 2.
                echo.MakeElite(2, Foe.RollAffixes(Mathf.Clamp(1 + Stage / 2, 1, 3)), g.hero.stats.name.ToUpperInvariant() + " / RECORDED");
                // Below Stage 5 the echo gets 60% health: 6400 × 0.6 = 3840 before the health
                // scale.
                echo.maxHp = J.F(P, "echo_health", 6400f) * g.HealthScale() * (Stage >= 5 ? 1f : 0.6f);
                echo.hp = echo.maxHp;
                return true;
            }

            string SkillName(int slot)
            {
                // Negative slots name the fixed attacks; non-negative ones index the hero's skill
                // list, and anything out of range gets a generic name.
                if (slot == -1) return "PRIMARY ATTACK";
                if (slot == -2) return "CORE ATTACK";
                if (slot == -3) return "WHIRLWIND";
                var skills = g.hero.stats.skills;
                if (skills == null || slot < 0 || slot >= skills.Length) return "THAT ATTACK";
                return skills[slot].ToUpperInvariant();
            }

            public override float Incoming(Foe foe, float amount, string damageType, int provenance)
            {
                // Hits with provenance 0 and burn damage are never reduced.
                if (foe != echo || provenance == 0 || damageType == "burn") return amount;
                int slot = ProvenanceSlot(provenance);
                if (adapted.Contains(slot))
                {
                    g.SideOpShieldNotice(foe, Line("adapted") + " " + SkillName(slot) + " • change skills", new Color(0.7f, 0.7f, 1f));
                    // Adapted skills deal the adapted_scale fraction, clamped to 0..1: with the
                    // default 0.2, a 100-damage hit lands as 20.
                    return amount * Mathf.Clamp01(J.F(P, "adapted_scale", 0.2f));
                }
                return amount;
            }

            // The echo holds the boss room alone.
            public override int PackSize(int room, int normal) { return room == run.layout.boss ? 0 : normal; }

            // Each release counts once. Repeating one skill teaches the echo; landing
            // other skills wears off the oldest adaptation. Burn ticks do not count.
            public override void Landed(Foe foe, float dealt, string damageType, int provenance)
            {
                if (foe != echo || provenance == 0 || damageType == "burn") return;
                if (!landed.Add(ProvenanceRelease(provenance))) return; // one evaluation per release
                int slot = ProvenanceSlot(provenance);
                // Releasing an already adapted skill zeroes both counters and makes it the streak
                // slot, so it neither deepens nor wears off adaptations.
                if (adapted.Contains(slot)) { fresh = 0; streakSlot = slot; streak = 0; return; }
                // Example with the default 4: four releases of slot 1 in a row bring streak to 4
                // and adapt slot 1.
                streak = (slot == streakSlot) ? streak + 1 : 1;
                streakSlot = slot;
                fresh++;
                if (streak >= AdaptReleases)
                {
                    adapted.Add(slot);
                    if (adapted.Count > 2) adapted.RemoveAt(0); // only two slots stay countered at once
                    streak = 0;
                    fresh = 0;
                    g.Toast(Line("adapted") + " " + SkillName(slot));
                }
                else if (adapted.Count > 0 && fresh >= AdaptReleases)
                {
                    // Wear-off trace: after slot 1 adapts, releasing slots 2, 3, 2, 3 keeps each
                    // streak at 1 but raises fresh to 4, dropping slot 1.
                    adapted.RemoveAt(0); // drop the oldest adaptation
                    fresh = 0;
                    Say(Line("released"));
                }
            }

            public override void Killed(Foe foe)
            {
                if (foe == echo) g.SideOpComplete();
            }

            // A new attempt forgets the recording heard so far.

            public override void Revive()
            {
                adapted.Clear();
                landed.Clear();
                streak = fresh = 0;
                streakSlot = UnknownSlot;
                // A living echo returns to full health on each retry.
                if (echo != null && !echo.dead) echo.hp = echo.maxHp;
            }

            public override string Objective()
            {
                return "Beat your own recording. Keep changing skills";
            }

            public override string Progress()
            {
                if (adapted.Count == 0) return "The echo has no read on you yet";
                var names = new List<string>();
                // Names appear oldest adaptation first.
                foreach (var slot in adapted) names.Add(SkillName(slot));
                return "Echo adapted to " + string.Join(", ", names);
            }

            public override Vector2? Target()
            {
                return echo != null && !echo.dead ? echo.Position : echoAt;
            }
        }
    }
}
