/*
 * Plain data for one Deadnet run (DeadnetRun) and the generated map it runs on (DeadnetLayout).
 * Neither class has methods, so every counter, clock and collection here is read and changed from
 * outside. ArenaEntry is the only derived value.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using Random = UnityEngine.Random;

namespace SeltaVik
{
    public class DeadnetRun
    {
        /// <summary>
        /// One queued enemy placement: a world position, a kind string and an elite flag.
        /// </summary>
        public class Spawn
        {
            public Vector2 at;
            public string kind;
            public bool elite;
        }
        /// <summary>
        /// Per-room counters for expected, created and defeated enemies, plus the spawns still
        /// waiting to be placed.
        /// </summary>
        public class RoomGroup
        {
            public int expected, created, defeated;
            public readonly List<Spawn> pending = new List<Spawn>();
        }
        public DeadnetLayout layout;
        /// <summary>
        /// A fresh id is taken from ItemCatalog.NewId each time a run object is constructed.
        /// </summary>
        public string id = ItemCatalog.NewId(), contract = "";
        public readonly List<string> modifiers = new List<string>();
        public int depth, seed, deaths, penaltySeconds, kills, elites, nemesisCount, pendingXp, materials, difficulty, highestAtEntry, unlocksEarned;
        public float remaining, seconds, surge, transferClock = -1, chestClock, bossDelay = -1, bossSeconds;
        public bool surgeFull, inCore, bossSpawned, bossDefeated, finished, chestOpened, running = true;
        public readonly HashSet<int> visited = new HashSet<int>();
        public readonly List<int> branchPending = new List<int>();
        public readonly HashSet<int> branchCredit = new HashSet<int>();
        public readonly Dictionary<int, RoomGroup> groups = new Dictionary<int, RoomGroup>();
        public readonly List<int> spawnOrder = new List<int>();
        /// <summary>
        /// Maps each Foe to an int key, the same key type used by groups and spawnOrder.
        /// </summary>
        public readonly Dictionary<Foe, int> foeRoom = new Dictionary<Foe, int>();
        public string bossKind = "", targetSet = "", failure = "", heroKind = "";
        public int milestone, profiles;
        public DeadnetObjective objective;
        public readonly List<Item> pendingCache = new List<Item>(), secured = new List<Item>();
        public bool overload;
        public float reinforceClock = 4, modifierClock = 15, bossClock = 7, hazardClock = 5, xpClock = 1;
        public int contractRank, tech;
        public readonly Dictionary<Foe, float> nemesisEscape = new Dictionary<Foe, float>();
        public readonly HashSet<Foe> creditedKills = new HashSet<Foe>();
        public bool returning;
        /// <summary>
        /// Written as System.Random because the using alias above makes a bare Random mean
        /// UnityEngine.Random.
        /// </summary>
        public System.Random rng;
    }

    public class DeadnetLayout
    {
        public class Room
        {
            public string id;
            public Vector2Int grid, center;
            public bool main, risk;
            public int variant;
            public readonly List<string> open = new List<string>();
        }
        public struct Link
        {
            public int a;
            public int b;
            public string dir;
        }
        public int seed, requestedSeed, depth, start, boss, objectiveRoom, width, height;
        public string biome, objective;
        /// <summary>
        /// ArenaEntry sits 12 cells along +y from arenaCenter, inside ArenaRadius 15; a center of
        /// (40, 40) gives an entry of (40, 52).
        /// </summary>
        public Vector2Int arenaCenter; public Vector2Int ArenaEntry => arenaCenter + new Vector2Int(0, 12);
        public const int ArenaRadius = 15;
        public readonly List<Room> rooms = new List<Room>();
        public readonly List<Link> links = new List<Link>();
        public readonly HashSet<Vector2Int> cells = new HashSet<Vector2Int>();
        public readonly HashSet<Vector2Int> arenaCells = new HashSet<Vector2Int>();
    }
}
