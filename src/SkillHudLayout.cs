/*
 * Maps the seven HUD actions between a fixed control order, on-screen slot positions for keyboard
 * and gamepad layouts, saved string ids, combat skill slots, and each hero's display name and
 * icon. Snapshot writes an order as ids and Restore reads it back, repairing any list that is
 * incomplete or malformed.
 */
using System;
using System.Collections.Generic;
using static SeltaVik.J;

namespace SeltaVik {
    public static class SkillHudLayout {
        public const int Count = 7;
        static readonly Act[] defaultOrder = {
            Act.Attack, Act.Skill1, Act.Skill2, Act.Skill3, Act.Skill4, Act.Ultimate, Act.Core
        };
        static readonly Act[] pcPositions = {
            Act.Skill1, Act.Skill2, Act.Skill3, Act.Skill4, Act.Ultimate, Act.Attack, Act.Core
        };
        /// <summary>
        /// Gamepad positions list the four skills in reverse of the keyboard layout; Ultimate,
        /// Attack and Core keep the same positions.
        /// </summary>
        static readonly Act[] padPositions = {
            Act.Skill4, Act.Skill3, Act.Skill2, Act.Skill1, Act.Ultimate, Act.Attack, Act.Core
        };
        public static List<Act> DefaultOrder() { return new List<Act>(defaultOrder); }
        public static int ControlIndex(Act action) { return Array.IndexOf(defaultOrder, action); }
        /// <summary>
        /// Indices outside 0 to 6 fall back to Attack rather than throwing.
        /// </summary>
        public static Act ControlAt(int index) {
            return index >= 0 && index < Count ? defaultOrder[index] : Act.Attack;
        }
        /// <summary>
        /// index must be 0 to 6; PositionOf is the inverse and returns -1 for an action not in the
        /// table.
        /// </summary>
        public static Act PositionControl(int index, bool pad = false) {
            return (pad ? padPositions : pcPositions)[index];
        }
        public static int PositionOf(Act control, bool pad = false) {
            return Array.IndexOf(pad ? padPositions : pcPositions, control);
        }
        public static string Id(Act action) {
            switch (action) {
                case Act.Skill1: return "skill1";
                case Act.Skill2: return "skill2";
                case Act.Skill3: return "skill3";
                case Act.Skill4: return "skill4";
                case Act.Ultimate: return "ultimate";
                case Act.Attack: return "attack";
                case Act.Core: return "core";
                default: return "";
            }
        }
        /// <summary>
        /// Unknown ids and repeats are skipped, then missing actions are appended in default order,
        /// so the result holds all seven exactly once: ["core", "skill1", "core", "x"] gives Core,
        /// Skill1, Attack, Skill2, Skill3, Skill4, Ultimate.
        /// </summary>
        public static List<Act> Restore(IEnumerable<object> values) {
            List<Act> result = new List<Act>();
            if (values != null) foreach (object raw in values) {
                string id = S(raw, "");
                foreach (Act action in defaultOrder) {
                    if (Id(action) == id && !result.Contains(action)) { result.Add(action); break; }
                }
            }
            foreach (Act action in defaultOrder) if (!result.Contains(action)) result.Add(action);
            return result;
        }
        public static List<object> Snapshot(IReadOnlyList<Act> order) {
            List<object> result = new List<object>();
            foreach (Act action in order) result.Add(Id(action));
            return result;
        }
        /// <summary>
        /// Maps the four skills and Ultimate to slots 0 to 4; Attack and Core get -1.
        /// </summary>
        public static int CombatSlot(Act action) {
            switch (action) {
                case Act.Skill1: return 0;
                case Act.Skill2: return 1;
                case Act.Skill3: return 2;
                case Act.Skill4: return 3;
                case Act.Ultimate: return 4;
                default: return -1;
            }
        }
        public static string Name(Hero hero, Act action) {
            if (action == Act.Core) return hero.CoreConfigured(hero.CoreSelected).name;
            if (action == Act.Attack) return hero.kind == "angela"
                ? "Arcane Bolt" : hero.kind == "lyra"
                ? "Plasma Bolt" : hero.kind == "paladin"
                    ? "Hammer Strike" : hero.kind == "codebreaker"
                    ? "Baton Combo" : "Fire Arrow";
            // Skills use the title of the equipped skill-tree branch when one is set; otherwise
            // slot 4 uses the hero's ultimate title if its kind is listed, and other slots use the
            // stat sheet's skill name.
            int slot = CombatSlot(action);
            int row = SkillTree.RowForSlot(slot);
            int branch = hero.tree.EquippedBranch(slot);
            if (branch >= 0 && row >= 0) return hero.tree.Title(branch, row);
            return slot == 4 && HeroUltimate.Names.ContainsKey(hero.kind)
                ? HeroUltimate.Title(hero) : hero.stats.skills[slot];
        }
        public static UnityEngine.Sprite Icon(Hero hero, Act action) {
            if (action == Act.Core) return Art.CoreIcon(hero.kind, hero.CoreSelected);
            int slot = CombatSlot(action);
            int row = SkillTree.RowForSlot(slot);
            int branch = hero.tree.EquippedBranch(slot);
            // Tree icons are numbered 6 + branch × 7 + row, so branch 1 row 2 gives 15; without a
            // branch the base icon is slot + 1.
            return branch < 0 || row < 0 ? Art.Ability(hero.kind, slot + 1) : Art.Ability(hero.kind, 6 + branch * 7 + row);
        }
    }
}
