/*
 * Builds a fixed list of real catalog items for screenshot fixtures by calling the item factories
 * with constant arguments. It adds one item per legendary signature. Then, for each listed hero,
 * it adds two armor sets across five armor kinds with seeds 4 and 5, and each of that hero's six
 * Transcendents picked through FixedChoice. Counts are checked at every step, so the method throws
 * instead of silently returning a list of another size.
 */
using System;
using System.Collections.Generic;
using static SeltaVik.J;

namespace SeltaVik {
    // Narrow, side-effect-free catalog inventory for UI/005 screenshots. It
    // calls the canonical item factories with bounded fixed choice objects.
    internal static class SignatureArtFixtureMatrix005 {
        internal static readonly string[] Heroes = {
            "seltavik", "angela", "lyra", "paladin", "codebreaker" };

        internal static List<Item> Create() {
            List<Item> items = new List<Item>();
            foreach (SignatureCatalog.Entry signature in SignatureCatalog.Legendaries) {
                items.Add(ItemCatalog.Make(signature.kind, 3, false, signature.hero, 30, 30));
            }

            foreach (string hero in Heroes) {
                List<Dictionary<string, object>> sets = EndgameLoot.SetsFor(hero);
                List<string> armorKinds = new List<string>();
                foreach (string kind in ItemCatalog.LootKinds(hero)) {
                    if (EndgameLoot.SetSlot(ItemCatalog.Types[kind].slot)) {
                        armorKinds.Add(kind);
                    }
                }
                // Each hero must have exactly two sets and five armor kinds in set slots, giving 2
                // × 5 × 2 seeds = 20 set pieces per hero.
                if (sets.Count != 2 || armorKinds.Count != 5) {
                    throw new InvalidOperationException(
                        "005 actual class set matrix must remain two sets/five armor slots");
                }
                foreach (Dictionary<string, object> set in sets) {
                    foreach (string kind in armorKinds) {
                        foreach (int seed in new[] { 4, 5 }) {
                            items.Add(EndgameLoot.SetPiece(kind, hero, S(set, "id", ""), seed));
                        }
                    }
                }
                // Every Transcendent choice, using a fixed chooser.
                List<SignatureCatalog.Entry> reviewed = SignatureCatalog.TranscendentsFor(hero);
                if (reviewed.Count != 6) {
                    throw new InvalidOperationException(
                        "005 actual Transcendent catalog must have six entries per class");
                }
                for (int selection = 0; selection < reviewed.Count; selection++) {
                    FixedChoice choice = new FixedChoice(selection);
                    Item item = SignatureCatalog.MakeTranscendent(hero, choice);
                    // The factory must ask the chooser once and return the entry at that index in
                    // TranscendentsFor order, or the match on unique id fails.
                    if (choice.calls != 1 || item == null || item.unique != reviewed[selection].id) {
                        throw new InvalidOperationException(
                            "005 real factory returned a different fixed catalog selection");
                    }
                    items.Add(item);
                }
            }
            // Five heroes contribute 20 set pieces and 6 Transcendents each, 130 items, so the
            // total of 177 holds only with 47 legendary signatures.
            if (items.Count != 177) {
                throw new InvalidOperationException(
                    "005 current real-factory matrix is not177 items");
            }
            return items;
        }

        // Deterministic, bounded chooser. A valid request must be the
        // factory's six-entry catalog domain, called once.
        private sealed class FixedChoice : Random {
            private readonly int index;
            public int calls;
            public FixedChoice(int value) { index = value; }
            /// <summary>
            /// Only Next(int) is overridden; the check requires a bound of exactly 6 and a first
            /// call, and a bound other than 6 throws before calls is incremented.
            /// </summary>
            public override int Next(int maxValue) {
                if (maxValue != 6 || index < 0 || index >= maxValue || calls++ != 0) {
                    throw new InvalidOperationException(
                        "005 fixed Transcendent chooser exceeded its one bounded catalog selection");
                }
                return index;
            }
        }
    }
}
