/*
 * Builds what a map screen draws: a list of markers for the player, the guided objective and
 * visible pickups, each with a glyph and colour style, plus a texture painted from the world's
 * floor cells. Markers asks PickupRequirement019 how important each pickup is, and PickupStyle019
 * turns that answer into a style. LegendStyles and LegendName then reduce the markers to one
 * legend entry per glyph. FullRaster scans the floor cells twice, first to measure bounds and
 * choose a scale, then to paint diamonds. It stores origin and scale on the Raster so that Pixel
 * can place marker positions on the same texture.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SeltaVik
{
    public static class MapData
    {
        public sealed class Marker
        {
            public string id;
            public string title;
            public Vector2 position;
            public Style style;
            /// <summary>
            /// Null for the player and objective markers; set to the pickup for every pickup
            /// marker.
            /// </summary>
            public Pickup source;
            public Requirement requirement;
        }

        public enum Requirement
        {
            Required,
            Optional,
            Service,
            Player
        }

        public sealed class Raster
        {
            public Texture2D texture;
            public Vector2 origin;
            public float scale;
            public int floorCells;
            /// <summary>
            /// Counts floor cells that are also solid, so it is a subset of floorCells.
            /// </summary>
            public int blockedCells;

            /// <summary>
            /// Shifts by origin, then scales. With origin (-100, -50) and scale 0.125, position
            /// (300, 150) maps to (400, 200) * 0.125 = (50, 25).
            /// </summary>
            public Vector2 Pixel(Vector2 position) { return (position - origin) * scale; }
        }

        public struct Style
        {
            public string glyph, category;
            public MapMarkerArt.Kind symbol;
            public Color color;
            public bool vendor;
        }

        /// <summary>
        /// Returns a new Style on each call, with its symbol derived from the glyph by
        /// MapMarkerArt.FromGlyph, so ServiceStyle rebuilds its styles every time it runs.
        /// </summary>
        static Style Make(string glyph, string category, string color, bool vendor = false)
        {
            return new Style { glyph = glyph, category = category, symbol = MapMarkerArt.FromGlyph(glyph), color = V.Hex(color), vendor = vendor };
        }
        public static Style PlayerStyle { get; } = Make("P", "You", "ffc74d");
        public static Style ObjectiveStyle { get; } = Make("!", "Required progression", "ffc74d");
        public static Style OptionalStyle019 { get; } = Make("o", "Optional cache / lore", "73e6ff");
        public static Style ExitStyle { get; } = Make("E", "Exit / portal", "c7b4ff");
        /// <summary>
        /// Enemy and boss styles use whole words as glyphs, so LegendName has no case for them and
        /// falls back to their category.
        /// </summary>
        static readonly Style enemyStyle = Make("enemy", "Enemy", "f2332e");
        static readonly Style bossStyle = Make("boss", "Boss", "ff8c26");

        /// <summary>
        /// Checks run in order and the first match wins. Service always wins. A deadnet chest is
        /// required only while unopened, in the deadnet, after the boss is defeated, with an empty
        /// contract and the chest not yet marked opened. A portal is required unless the game is
        /// known to be in the haven. Everything else, including bonus, lore and other chests, is
        /// optional.
        /// </summary>
        public static Requirement PickupRequirement019(Game game, Pickup pickup)
        {
            if (pickup.kind == "service") return Requirement.Service;
            if (pickup.kind == "chest" && pickup.key == "deadnet" && !pickup.opened && game != null &&
                game.InDeadnet && game.deadnet.bossDefeated && game.deadnet.contract.Length == 0 &&
                !game.deadnet.chestOpened) return Requirement.Required;
            if (pickup.kind == "mission" || pickup.kind == "node" || pickup.kind == "lift") return Requirement.Required;
            if (pickup.kind == "portal" && (game == null || !game.InHaven)) return Requirement.Required;
            return Requirement.Optional;
        }

        public static Style PickupStyle019(Game game, Pickup pickup)
        {
            Requirement requirement = PickupRequirement019(game, pickup);
            if (requirement == Requirement.Service) return ServiceStyle(pickup);
            return requirement == Requirement.Required ? ObjectiveStyle : OptionalStyle019;
        }

        /// <summary>
        /// Lists the same seven kinds that Markers turns into non-service pickup markers.
        /// </summary>
        public static bool WorldObjectiveMarker019(Pickup pickup)
        {
            return pickup.kind == "mission" || pickup.kind == "node" || pickup.kind == "lift" || pickup.kind == "portal" ||
                   pickup.kind == "bonus" || pickup.kind == "lore" || pickup.kind == "chest";
        }

        public static string RequirementName019(Requirement requirement)
        {
            switch (requirement)
            {
                case Requirement.Service: return "Service";
                case Requirement.Optional: return "Optional";
                case Requirement.Required: return "Required";
                // Reached by Requirement.Player.
                default: return "You";
            }
        }

        public static Style EnemyStyle(bool boss = false) { return boss ? bossStyle : enemyStyle; }

        /// <summary>
        /// Only the weapons and supplies vendors set vendor. Keys that share a line share a style,
        /// so travel and relay both show "T". An unknown key becomes "H"/"Team" when the person id
        /// starts with "hero:", and "?"/"Service" otherwise.
        /// </summary>
        public static Style ServiceStyle(Pickup pickup)
        {
            switch (pickup.key)
            {
                case "hub_weapons": return Make("W", "Equipment vendor", "ffc74d", true);
                case "hub_supplies": return Make("S", "Supplies vendor", "ffae62", true);
                case "hub_healer": return Make("+", "Clinic", "79e9b8");
                case "hub_storage": return Make("V", "Storage vault", "9cb8ff");
                case "hub_style": return Make("C", "Style atelier", "ffa7da");
                case "hub_training": return Make("R", "Target range", "f2c589");
                case "hub_simulation": return Make("B", "Build simulator", "80dfe4");
                case "hub_travel":
                case "hub_relay": return Make("T", "Transit / relay", "c7b4ff");
                case "hub_capital":
                case "hub_lookout": return Make("E", "Hub entrance / exit", "c7b4ff");
                case "hub_deadnet":
                case "hub_slam": return Make("G", "Endgame gate", "d3a2ff");
                case "hub_briefing":
                case "hub_intel": return Make("I", "Operations / intel", "7de6ff");
                case "hub_lounge": return Make("L", "Lounge", "ead8b7");
                default: return Make(pickup.person.StartsWith("hero:") ? "H" : "?", pickup.person.StartsWith("hero:") ? "Team" : "Service", "b8cbdc");
            }
        }

        public static string ServiceTitle(Pickup pickup)
        {
            // Used only when the title is blank. For example, "hub_storage" becomes "STORAGE" and
            // "hub_target_range" becomes "TARGET RANGE".
            return string.IsNullOrWhiteSpace(pickup.title) ? pickup.key.Replace("hub_", "").Replace('_', ' ').ToUpperInvariant() : pickup.title;
        }

        /// <summary>
        /// Keeps the first style seen for each glyph, in marker order. Different styles that share
        /// a glyph, such as ExitStyle and the hub entrance style (both "E"), collapse into one
        /// legend entry.
        /// </summary>
        public static List<Style> LegendStyles(IEnumerable<Marker> markers)
        {
            List<Style> styles = new List<Style>();
            HashSet<string> seen = new HashSet<string>();
            foreach (Marker marker in markers) if (seen.Add(marker.style.glyph)) styles.Add(marker.style);
            return styles;
        }

        /// <summary>
        /// Gives shorter or grouped names for known glyphs. Any other glyph, such as "enemy" or
        /// "boss", uses the style's category.
        /// </summary>
        public static string LegendName(Style style)
        {
            switch (style.glyph)
            {
                case "P": return "You";
                case "!": return "Required progression";
                case "o": return "Optional cache / lore";
                case "W": return "Equipment";
                case "S": return "Supplies";
                case "+": return "Clinic";
                case "V": return "Storage";
                case "C": return "Style";
                case "R": return "Target range";
                case "B": return "Simulator";
                case "T": return "Transit / relay";
                case "E": return "Entrance / exit";
                case "G": return "Endgame gates";
                case "I": return "Operations / intel";
                case "L": return "Lounge / refill";
                case "H": return "Teammates";
                default: return style.category;
            }
        }

        /// <summary>
        /// Picks the first matching mode in this order: haven, deadnet, slam, side-op, then the
        /// plain stage name. The stage index is clamped, so -1 gives the first name and an index
        /// past the end gives the last.
        /// </summary>
        public static string Title(Game game)
        {
            if (game.InHaven) return game.HavenTitle;
            if (game.InDeadnet) return "THE DEADNET / " + J.S(EndgameData.Named("biomes", game.deadnet.layout.biome), "name");
            if (game.InSlam) return "SERVER SLAM / ROUND " + game.slam.round;
            if (game.InSideOp) return game.SideOpKindLabel + " / " + game.SideOpName;
            return GameData.StageNames[Mathf.Clamp(game.stage, 0, GameData.StageNames.Length - 1)];
        }

        /// <summary>
        /// Order in the list is player, then the guided objective, then services, portals, lifts
        /// and objectives, then chests and lore from a second pass. Pickup ids join key and entity
        /// id, while service ids are the bare key.
        /// </summary>
        public static List<Marker> Markers(Game game)
        {
            List<Marker> markers = new List<Marker>();
            if (game.hero != null) markers.Add(new Marker { id = "player", title = "YOU / " + game.hero.stats.name, position = game.hero.Position, style = PlayerStyle, requirement = Requirement.Player });
            // Added whenever a world exists. Any guided requirement other than Required is drawn
            // with the optional style.
            if (game.world != null) markers.Add(new Marker { id = "objective", title = game.GuidedTitle019(), position = game.ObjectivePosition(), style = game.GuidedRequirement019 == Requirement.Required ? ObjectiveStyle : OptionalStyle019, requirement = game.GuidedRequirement019 });
            foreach (Pickup pickup in game.pickups)
            {
                // Opened, inactive and null pickups never appear on the map.
                if (pickup == null || pickup.opened || !pickup.gameObject.activeInHierarchy) continue;
                if (pickup.kind == "service") markers.Add(new Marker { id = pickup.key, title = ServiceTitle(pickup), position = pickup.Position, style = ServiceStyle(pickup), source = pickup, requirement = Requirement.Service });
                else if (pickup.kind == "portal" || pickup.kind == "lift") markers.Add(new Marker { id = pickup.key + ":" + pickup.GetEntityId(), title = string.IsNullOrWhiteSpace(pickup.title) ? "EXIT / PORTAL" : pickup.title, position = pickup.Position, style = PickupStyle019(game, pickup), source = pickup, requirement = PickupRequirement019(game, pickup) });
                else if (pickup.kind == "mission" || pickup.kind == "node" || pickup.kind == "bonus") markers.Add(new Marker { id = pickup.key + ":" + pickup.GetEntityId(), title = string.IsNullOrWhiteSpace(pickup.title) ? "MISSION OBJECTIVE" : pickup.title, position = pickup.Position, style = PickupStyle019(game, pickup), source = pickup, requirement = PickupRequirement019(game, pickup) });
            }
            foreach (Pickup pickup in game.pickups)
            {
                // Chests and lore need the world, because optional ones are checked against its
                // explored cells.
                if (pickup == null || pickup.opened || !pickup.gameObject.activeInHierarchy || game.world == null || (pickup.kind != "chest" && pickup.kind != "lore")) continue;
                Requirement requirement = PickupRequirement019(game, pickup);
                Vector2Int cell = Iso.Cell(pickup.Position);
                // Required chests always show. Optional caches and lore show only after their cell
                // is explored.
                if (requirement != Requirement.Optional || game.world.IsExplored(cell.x, cell.y))
                    markers.Add(new Marker { id = pickup.key + ":" + pickup.GetEntityId(), title = string.IsNullOrWhiteSpace(pickup.title) ? (requirement == Requirement.Required ? "Required reward chest" : pickup.kind == "chest" ? "Optional cache" : "Optional lore") : pickup.title, position = pickup.Position, style = PickupStyle019(game, pickup), source = pickup, requirement = requirement });
            }
            return markers;
        }

        public static Raster FullRaster(World world)
        {
            // Bounds start inverted so the first floor cell sets both min and max.
            Vector2 min = new Vector2(float.MaxValue, float.MaxValue), max = new Vector2(float.MinValue, float.MinValue);
            int cells = 0, blocked = 0;
            // Each floor cell covers a diamond extending 48 by 24 world units around its Iso.World
            // centre, so the bounds include whole diamonds. The solid count feeds blockedCells.
            for (int level = 0; level < world.depth; level++) for (int x = 0; x < world.width; x++) if (world.IsFloor(x, level)) { Vector2 point = Iso.World(x, level); min = Vector2.Min(min, point - new Vector2(48, 24)); max = Vector2.Max(max, point + new Vector2(48, 24)); cells++; if (world.IsSolid(x, level)) blocked++; }
            // A world with no floor still gets a 96 by 96 box, which avoids a zero size in the
            // scale division.
            if (cells == 0) { min = Vector2.zero; max = Vector2.one * 96; }
            Vector2 size = max - min;
            // The scale is capped at 0.125, and the longer side is kept to about 2040 pixels. A
            // 40000-unit side gives 0.051, while an 8000-unit side gives 0.255, which is capped to
            // 0.125 (1000 pixels).
            float scale = Mathf.Min(0.125f, 2040f / Mathf.Max(size.x, size.y));
            // Moving the origin back by 4/scale world units leaves a 4-pixel margin on the low
            // sides.
            Raster raster = new Raster { origin = min - Vector2.one * (4 / scale), scale = scale, floorCells = cells, blockedCells = blocked };
            // The extra 8 pixels cover the 4-pixel margin on each side.
            int width = Mathf.CeilToInt(size.x * scale) + 8, height = Mathf.CeilToInt(size.y * scale) + 8;
            raster.texture = new Texture2D(width, height, TextureFormat.RGBA32, false) { name = "CurrentWorldFullMap", filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
            Color32[] pixels = new Color32[width * height];
            Color32 floor = new Color32(67, 83, 97, 255), edge = new Color32(138, 129, 103, 255), blockedColor = new Color32(42, 36, 39, 255);
            // These are the diamond's half-width and half-height in pixels, each at least 1. At
            // scale 0.125 they are 6 and 3.
            int cellW = Mathf.Max(1, Mathf.RoundToInt(48 * scale)), cellH = Mathf.Max(1, Mathf.RoundToInt(24 * scale));
            for (int level = 0; level < world.depth; level++) for (int x = 0; x < world.width; x++) if (world.IsFloor(x, level))
            {
                Vector2 pixel = raster.Pixel(Iso.World(x, level));
                // A cell counts as an edge when any of its four neighbours is not floor. Solid
                // still takes precedence over edge when choosing the colour.
                bool isEdge = !world.IsFloor(x - 1, level) || !world.IsFloor(x + 1, level) || !world.IsFloor(x, level - 1) || !world.IsFloor(x, level + 1);
                Color32 color = world.IsSolid(x, level) ? blockedColor : isEdge ? edge : floor;
                int cx = Mathf.RoundToInt(pixel.x), cy = Mathf.RoundToInt(pixel.y);
                // Rows narrow linearly away from the centre. With cellW 6 and cellH 3, dy values
                // of 0, ±1, ±2 and ±3 give spans of 6, 4, 2 and 0. Pixels outside the texture are
                // clipped, and later cells overwrite overlapping earlier ones.
                for (int dy = -cellH; dy <= cellH; dy++) { int span = Mathf.RoundToInt(cellW * (1f - Mathf.Abs(dy) / (float)cellH)); for (int dx = -span; dx <= span; dx++) { int px = cx + dx, py = cy + dy; if (px >= 0 && py >= 0 && px < width && py < height) pixels[py * width + px] = color; } }
            }
            // Apply builds no mipmaps and makes the texture no longer readable, so its pixels
            // cannot be read back from the CPU afterwards.
            raster.texture.SetPixels32(pixels); raster.texture.Apply(false, true);
            return raster;
        }
    }
}
