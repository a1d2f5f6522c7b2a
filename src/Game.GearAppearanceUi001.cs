using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace SeltaVik
{
    // The steps and values of GearAppearanceUiChecks001 (Game.GearAppearanceTest.cs).
    public partial class Game : MonoBehaviour
    {
        List<string> gearAppearanceChannels004 = new List<string>();

        /// <summary>Records and logs each slot's resolved look: its renderable key or "factory".</summary>
        void GearAppearanceChannelReceipts004(string context, string kind)
        {
            gearAppearanceChannels004 = new List<string>();
            foreach (var entry in hero.EquipmentAppearancePlan001())
                gearAppearanceChannels004.Add(entry.Key + "=" + (entry.Value.FactoryFallback ? "factory" : entry.Value.RenderableKey));
            Log("GEAR_APPEARANCE_CHANNELS " + kind + " " + context + " " + string.Join(",", gearAppearanceChannels004));
        }

        /// <summary>A copy of the last recorded slot looks.</summary>
        List<string> GearAppearanceChannelValues004() => new List<string>(gearAppearanceChannels004);

        /// <summary>A frame for the look to apply, then a capture of the hero with it.</summary>
        IEnumerator GearAppearanceChannelRenderEvidence004()
        {
            yield return null;
            yield return Shot("gear_appearance_channels_" + hero.kind, false, false);
        }

        /// <summary>Logs the head slot's resolved look.</summary>
        void GearAppearanceHeadOverlay001(Hero h, string context)
        {
            AppearanceSlot001 head = h.EquipmentAppearancePlan001()["head"];
            Log("GEAR_APPEARANCE_HEAD " + context + " status=" + head.Status + " key=" + (head.FactoryFallback ? "factory" : head.RenderableKey));
        }

        /// <summary>The first dialog showing a button with exactly this text, or null.</summary>
        DialogScreen010 FindDialogWithButtonText010(string text)
        {
            foreach (DialogScreen010 dialog in FindObjectsByType<DialogScreen010>(FindObjectsSortMode.None))
                if (dialog.ButtonTextsForReview010().Contains(text)) return dialog;
            return null;
        }

        /// <summary>Every open dialog lies inside the safe area, with a pixel of rounding.</summary>
        void Geometry015_013()
        {
            Canvas.ForceUpdateCanvases();
            Rect safe = Screen.safeArea;
            foreach (DialogScreen010 dialog in FindObjectsByType<DialogScreen010>(FindObjectsSortMode.None))
            {
                Rect r = Hud.RenderedBounds((RectTransform)dialog.transform);
                Check(r.xMin >= safe.xMin - 1 && r.yMin >= safe.yMin - 1 && r.xMax <= safe.xMax + 1 && r.yMax <= safe.yMax + 1, "Modal dialog lies inside safe area " + r);
            }
        }

        static bool multiSelectRestrictedSet001(string compatibility) => compatibility == "multi_select_restricted_set";
        static bool scarfWrongHeadRestrictedSet001(string compatibility) => compatibility == "scarf_wrong_head_restricted_set";
        static bool cc009RestrictedChestVariant001(string compatibility) => compatibility == "cc009_restricted_chest_variant";
        static bool scarfWrongHeadRendered001(AppearanceSlot001 state) => state.ApplyReady && state.Restircting.ContainsKey("head_variant");
        static bool chestOwnRestrictionRendered001(AppearanceSlot001 state) => state.ApplyReady && state.Restircting.ContainsKey("chest_variant");

        IEnumerator ScarfWrongHeadScreenEvidence001(Hero h, Menus shown, EquipmentAppearanceScreen001 screen, string context, string key, object extra)
        {
            Log("GEAR_APPEARANCE_SCARF_EVIDENCE " + context + " key=" + key + " slot=" + screen.SelectedSlot001 + " status=" + h.EquipmentAppearancePlan001()["head"].Status);
            yield return Shot("gear_appearance_scarf_" + context.Replace(' ', '_'), false, false);
        }

        IEnumerator ChestOwnVariantScreenEvidence009(Hero h, string context, AppearanceSlot001 state)
        {
            Log("GEAR_APPEARANCE_CHEST_EVIDENCE " + context + " key=" + state.DesiredKey + " status=" + state.Status);
            yield return Shot("gear_appearance_chest_" + h.kind + "_" + context.Replace(' ', '_'), false, false);
        }

        /// <summary>Marks where a fixture expects a failure; with log, the last failure message follows.</summary>
        internal static void ExpectFailureScope001(string label, bool log = false)
        {
            Debug.Log("EXPECTED_FAILURE_SCOPE " + label + (log ? " last_failure=" + Prefs.last_failure_message : ""));
        }

        /// <summary>A cell cursor over the level grid, centred on a world point.</summary>
        internal sealed class TacticalCells001
        {
            readonly Game game;
            internal TacticalCells001(Game game) { this.game = game; }
            internal Vector2Int OriginCell { get; private set; }
            internal Vector2Int? Selected { get; private set; }
            internal void CenterOn(Vector2 world) { OriginCell = Iso.Cell(world); }
            /// <summary>Selects a walkable cell; anything else clears the selection.</summary>
            internal bool SelectCell(Vector2Int? cell)
            {
                Selected = cell.HasValue && game.world != null && game.world.WalkableCell(cell.Value.x, cell.Value.y) ? cell : null;
                return Selected.HasValue;
            }
        }
        TacticalCells001 tacticalCells001;
        TacticalCells001 tactical => tacticalCells001 ??= new TacticalCells001(this);

        /// <summary>The cell of the living foe nearest the hero, else the hero's own cell.</summary>
        Vector2Int target_cell
        {
            get
            {
                Foe nearest = null; float best = float.MaxValue;
                foreach (Foe foe in Enemies())
                {
                    float distance = Vector2.Distance(foe.Position, hero.Position);
                    if (!foe.dead && distance < best) { nearest = foe; best = distance; }
                }
                return Iso.Cell(nearest != null ? nearest.Position : hero.Position);
            }
        }
    }
}
