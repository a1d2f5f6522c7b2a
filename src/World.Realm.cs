using System.Collections.Generic;
using UnityEngine;

namespace SeltaVik
{
    /// <summary>
    /// The Fennoria Realm: the final chapter's zone of that name is reserved, and activating it
    /// replaces the whole map with a disc of radius 30 cells round the zone, ringed by six
    /// monoliths that block bodies and sight.
    /// </summary>
    public partial class World
    {
        const string RealmName = "THE FENNORIA REALM";
        const int RealmRadius = 30, MonolithRing = 13;

        int realmZone = -1;
        bool realmActive;

        public bool HasRealm022 => realmZone >= 0 && realmZone < zones.Count;
        public bool RealmActive022 => realmActive;

        Vector2Int RealmCentre => Vector2Int.RoundToInt(zones[realmZone].at);

        public Vector2 RealmCentreWorld022 => HasRealm022 ? Iso.World(RealmCentre) : Vector2.zero;
        public Vector2 RealmArrival022 => HasRealm022 ? Iso.World(RealmCentre + new Vector2Int(-20, 0)) : Vector2.zero;
        public Vector2 RealmBossSpot022 => HasRealm022 ? Iso.World(RealmCentre + new Vector2Int(6, 0)) : Vector2.zero;

        public bool InRealm022(int x, int y)
        {
            if (!HasRealm022) return false;
            Vector2Int c = RealmCentre;
            return (x - c.x) * (x - c.x) + (y - c.y) * (y - c.y) <= RealmRadius * RealmRadius;
        }

        List<Vector2Int> MonolithCells()
        {
            var cells = new List<Vector2Int>();
            if (!HasRealm022) return cells;
            for (int k = 0; k < 6; k++)
            {
                float angle = (30f + k * 60f) * Mathf.Deg2Rad;
                cells.Add(RealmCentre + new Vector2Int(Mathf.RoundToInt(Mathf.Cos(angle) * MonolithRing), Mathf.RoundToInt(Mathf.Sin(angle) * MonolithRing)));
            }
            return cells;
        }

        public List<Vector2> RealmMonolithCentres022
        {
            get
            {
                var centres = new List<Vector2>();
                foreach (Vector2Int cell in MonolithCells()) centres.Add(Iso.World(cell));
                return centres;
            }
        }

        /// <summary>
        /// Realm cells with a side neighbour outside the realm.
        /// </summary>
        public List<Vector2Int> RealmRimCells022
        {
            get
            {
                var rim = new List<Vector2Int>();
                if (!HasRealm022) return rim;
                Vector2Int c = RealmCentre;
                for (int y = c.y - RealmRadius; y <= c.y + RealmRadius; y++) for (int x = c.x - RealmRadius; x <= c.x + RealmRadius; x++)
                    if (InBounds(x, y) && InRealm022(x, y) && (!InRealm022(x + 1, y) || !InRealm022(x - 1, y) || !InRealm022(x, y + 1) || !InRealm022(x, y - 1)))
                        rim.Add(new Vector2Int(x, y));
                return rim;
            }
        }

        /// <summary>
        /// Replaces the map with the realm. Returns its cells, or null when there is no realm or it
        /// is already open.
        /// </summary>
        public List<Vector2Int> ActivateRealm022()
        {
            if (!HasRealm022 || realmActive) return null;
            for (int i = 0; i < floor.Length; i++) { floor[i] = false; solid[i] = true; }
            volumes.Clear(); volumeCells.Clear(); solidPropVolumes018.Clear();
            hasGate = gateSealed = false; gateCells.Clear(); gateClosed.Clear();
            var cells = new List<Vector2Int>();
            Vector2Int c = RealmCentre;
            for (int y = c.y - RealmRadius; y <= c.y + RealmRadius; y++) for (int x = c.x - RealmRadius; x <= c.x + RealmRadius; x++)
                if (InBounds(x, y) && InRealm022(x, y)) { SetFloor(x, y); cells.Add(new Vector2Int(x, y)); }
            foreach (Vector2Int m in MonolithCells()) if (InBounds(m.x, m.y)) solid[m.x + m.y * width] = true;
            realmActive = true;
            FinishGrid();
            return cells;
        }

        /// <summary>
        /// For a caster standing in the realm, the spots just behind each monolith that the caster
        /// cannot see. Empty outside the realm.
        /// </summary>
        public List<Vector2> RealmCoverPoints022(Vector2 at)
        {
            var points = new List<Vector2>();
            Vector2Int cell = Iso.Cell(at);
            if (!InRealm022(cell.x, cell.y)) return points;
            Q(at, out double ax, out double ay);
            foreach (Vector2Int m in MonolithCells())
            {
                double mx = m.x * Side, my = m.y * Side, dx = mx - ax, dy = my - ay, length = System.Math.Sqrt(dx * dx + dy * dy);
                if (length < 1) continue;
                Vector2 spot = FromQ(mx + dx / length * Side * 1.4, my + dy / length * Side * 1.4);
                Vector2Int spotCell = Iso.Cell(spot);
                if (InRealm022(spotCell.x, spotCell.y) && BodyClear(spot, 0f) && !ClearSight(at, spot)) points.Add(spot);
            }
            return points;
        }
    }
}
