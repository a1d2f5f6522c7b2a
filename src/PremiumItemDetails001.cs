/*
 * Builds rich-text detail panels for a hero's gear and provides the UI pieces around them: a
 * bracket-framed button, a mesh-drawn focus outline and right-stick scrolling. Build appends
 * sections through Section, which keeps exactly one line break between them. PremiumMajorButton002
 * resizes its corners and rails whenever its rect changes and marks PremiumMajorFocus002 dirty so
 * the outline is rebuilt. PremiumScrollInput001 gives right-stick bindings on the UI move action
 * an empty override path while its scroll view overflows, restores them on release, and scrolls
 * the content from the pad's right stick itself.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace SeltaVik {

public static class PremiumItemDetails001 {
	/// <summary>
	/// Gives "#RRGGBB" with no alpha, the form a rich-text color tag accepts.
	/// </summary>
	private static string ColorTag(Color color) => "#" + ColorUtility.ToHtmlStringRGB(color);

	private static void Section(StringBuilder text, string title, HeroUiTheme001 theme) {
		while (text.Length > 0 && text[text.Length - 1] == '\n') text.Length--;
		if (text.Length > 0) text.Append('\n');
		text.Append("<size=15><color=").Append(ColorTag(theme.Accent)).Append('>')
			.Append(title).Append("</color></size>\n");
	}

	/// <summary>
	/// The rarity value indexes both ItemCatalog.Colors and RarityNames, so the two must line up.
	/// </summary>
	public static string Header(Item item) => item == null
		? "Select an item"
		: "<color=" + ColorTag(ItemCatalog.Colors[item.rarity]) + ">" + item.name + "</color>";

	public static string Grade(Item item) => item == null ? ""
		: "<color=" + ColorTag(ItemCatalog.Colors[item.rarity]) + ">" + ItemCatalog.RarityNames[item.rarity].ToUpperInvariant() + "</color>  /  " +
			item.slot.Replace('_', ' ').ToUpperInvariant() + "  /  ITEM LV " + item.itemLevel;

	/// <summary>
	/// An empty replacement lets GearCompare choose the slot. technicalComparison picks where the
	/// comparison appears: a decision summary before the stats, or a detailed comparison after the
	/// requirements.
	/// </summary>
	public static string Build(Hero hero, Item item, string replacement = "", bool includeHeader = true,
		bool technicalComparison = true) {
		if (hero == null || item == null) return "Select gear to inspect its stats and compare it with your loadout.";
		var theme = HeroUiTheme001.For(hero.kind);
		var text = new StringBuilder(768);
		if (includeHeader) text.Append("<size=24>").Append(Header(item)).Append("</size>\n")
			.Append("<size=15><color=").Append(ColorTag(theme.Muted)).Append('>')
			.Append(Grade(item)).Append("</color></size>");
		if (item.tier > 0 || GearTiers.Eligible(item))
			text.Append(text.Length > 0 ? "\n" : "").Append("<color=#ffcf6a>").Append(GearTiers.TierName(item.tier))
				.Append(item.tier > 0 ? "  /  +" + Mathf.RoundToInt(GearTiers.Bonus(item.tier) * 100f) + "% base stats" : "  /  Forge upgradable")
				.Append("</color>");
		else if (item.legacyCalibration > 0)
			text.Append(text.Length > 0 ? "\n" : "").Append("Legacy calibration +")
				.Append(item.legacyCalibration * 2).Append("% (included)");
		// Without the technical comparison, the equip decision comes before the stats.
		string src001 = hero.Source(item.uid);
		// Only items in the backpack or stash are compared; equipped items skip both the decision
		// and the comparison blocks.
		if (!technicalComparison && (src001 == "backpack" || src001 == "stash")) {
			Section(text, "EQUIP DECISION / CHANGE", theme);
			text.Append(GearCompare.RichDecisionSummary3040(hero, item, replacement));
			// With no slot given, the first summary uses the ring slot Evaluate picks, and this
			// block compares against the other one.
			if (item.slot == "ring" && replacement.Length == 0) {
				Section(text, "OTHER RING SLOT", theme);
				text.Append(GearCompare.RichDecisionSummary3040(hero, item,
					GearCompare.Evaluate(hero, item, "").slot == "ring_left" ? "ring_right" : "ring_left"));
			}
		}
		Section(text, "PRIMARY STATS", theme);
		// Raw fields decide whether a line shows, but the Eff values are printed.
		if (item.health != 0) text.Append("Life  +").Append(item.EffHealth).Append('\n');
		if (item.armor != 0) text.Append("Armor  +").Append(item.EffArmor.ToString("0.##")).Append('\n');
		// Power and haste are fractions, so 0.085 prints as "8.5%".
		if (item.power != 0) text.Append(hero.stats.usesAttack ? "Attack power  +" : "Spell power  +")
			.Append((item.EffPower * 100f).ToString("0.#")).Append("%\n");
		if (item.haste != 0) text.Append("Cooldown reduction  ").Append((item.EffHaste * 100f).ToString("0.#"))
			.Append("%  /  faster attacks\n");
		foreach (var attribute in ItemCatalog.Attributes(item))
			text.Append(char.ToUpperInvariant(attribute.Key[0])).Append(attribute.Key.Substring(1))
				.Append("  +").Append(attribute.Value).Append('\n');
		var perk = ItemCatalog.PerkOf(item, hero.kind);
		if (perk != null) {
			Section(text, "SIGNATURE PERK", theme);
			text.Append("<color=#ffc08a>").Append(perk.name).Append("</color>\n")
				.Append(string.Join(" ", perk.lines));
		}
		if (!string.IsNullOrEmpty(item.setId)) {
			Section(text, "SET SYNERGY", theme);
			int equippedSet = EndgameLoot.Counts(hero.equipped.Values, hero.kind).TryGetValue(item.setId, out var count) ? count : 0;
			var lines = EndgameLoot.Lines(item);
			for (int i = 0; i < lines.Count; i++) {
				bool active = i == 0 || lines[i].Length > 0 && char.IsDigit(lines[i][0]) && equippedSet >= lines[i][0] - '0';
				text.Append(active ? "<color=#e4cdf8>" : "<color=#aaa2b5>").Append(lines[i]);
				// The set size in this label is fixed at 5.
				if (i == 0) text.Append("  (").Append(equippedSet).Append("/").Append(5).Append(" equipped)");
				text.Append("</color>\n");
			}
		} else {
			var effectLines = EndgameLoot.Lines(item);
			if (effectLines.Count > 0) {
				Section(text, "ITEM EFFECTS & LIMITS", theme);
				foreach (var line in effectLines)
					text.Append("<color=#e4cdf8>").Append(line).Append("</color>\n");
			}
		}
		Section(text, "REQUIREMENTS", theme);
		// Requirements turn red when the item is not compatible with the hero's kind.
		text.Append(ItemCatalog.Compatible(item, hero.kind) ? "<color=#c5c9d2>" : "<color=#ff8f80>")
			.Append(ItemCatalog.Requirement(item)).Append("</color>");
		if (technicalComparison) {
			if (src001 == "backpack" || src001 == "stash") {
				Section(text, "EQUIPPED COMPARISON", theme);
				text.Append(GearCompare.RichItemDetailsSummary(hero, item, replacement));
				if (item.slot == "ring" && replacement.Length == 0) {
					Section(text, "OTHER RING SLOT", theme);
					text.Append(GearCompare.RichItemDetailsSummary(hero, item,
						GearCompare.Evaluate(hero, item, "").slot == "ring_left" ? "ring_right" : "ring_left"));
				}
			}
		}
		// Drops the newline left by the last appended line.
		return text.ToString().TrimEnd();
	}
}

// A major control framed by corner brackets and rails, with an optional
// focus outline drawn by PremiumMajorFocus002.
public sealed class PremiumMajorButton002 : MonoBehaviour {
	internal RectTransform Frame;
	internal Image[] Corners;
	internal Image[] Rails;
	internal PremiumMajorFocus002 Focus;
	internal bool Primary;

	internal void Layout() {
		// Does nothing until all references are wired.
		if (Frame == null || Corners == null || Rails == null) return;
		// Bracket size follows the button height; the rails span between the brackets.
		float corner = Mathf.Clamp(((RectTransform)transform).rect.height * 0.28f, 12f, 32f);
		float rail = Mathf.Clamp(corner * 0.28f, 3f, 7f);
		foreach (var image in Corners) image.rectTransform.sizeDelta = Vector2.one * corner;
		// Sides 0 and 1 are the top and bottom rails, 2 and 3 the left and right ones; each is
		// inset by the bracket size at both ends so it meets the brackets. Rails needs at least
		// four entries.
		for (int side = 0; side < 4; side++) {
			var rect = Rails[side].rectTransform;
			bool horizontal = side < 2;
			bool top = side == 0 || side == 3;
			rect.anchorMin = horizontal ? new Vector2(0f, top ? 1f : 0f) : new Vector2(top ? 1f : 0f, 0f);
			rect.anchorMax = horizontal ? new Vector2(1f, top ? 1f : 0f) : new Vector2(top ? 1f : 0f, 1f);
			rect.pivot = horizontal ? new Vector2(0.5f, top ? 1f : 0f) : new Vector2(top ? 1f : 0f, 0.5f);
			rect.offsetMin = horizontal ? new Vector2(corner, top ? -rail : 0f) : new Vector2(top ? -rail : 0f, corner);
			rect.offsetMax = horizontal ? new Vector2(-corner, top ? 0f : rail) : new Vector2(top ? 0f : rail, -corner);
		}
		// The outline depends on the rect size, so its mesh must be regenerated.
		if (Focus != null) Focus.SetVerticesDirty();
	}

	private void OnRectTransformDimensionsChange() => Layout();
}

// Draws a thin rectangular outline with centred chevrons for the selected card.
public sealed class PremiumMajorFocus002 : MaskableGraphic {
	protected override void OnPopulateMesh(VertexHelper vh) {
		vh.Clear();
		var rect = rectTransform.rect;
		// Rects under 24 units in either direction get no outline.
		if (rect.width < 24 || rect.height < 24) return;
		float inset = 2f, rail = 1.25f;
		float left = rect.xMin + inset, right = rect.xMax - inset;
		float bottom = rect.yMin + inset, top = rect.yMax - inset;
		// Top and bottom run full width; the side rails fill only the space between them so no
		// area is drawn twice.
		Quad(vh, left, bottom, right, bottom + rail);
		Quad(vh, left, top - rail, right, top);
		Quad(vh, left, bottom + rail, left + rail, top - rail);
		Quad(vh, right - rail, bottom + rail, right, top - rail);
		// Centred chevrons mark the active selection on both sides.
		float cy = rect.center.y, notch = Mathf.Min(5f, rect.height * (0.075f));
		// Both chevrons sit 6 units inside the edges with their tips pointing inward.
		Triangle(vh, new Vector2(left + 6f, cy - notch), new Vector2(left + 6f, cy + notch), new Vector2(left + 6f + notch, cy));
		Triangle(vh, new Vector2(right - 6f, cy - notch), new Vector2(right - 6f - notch, cy), new Vector2(right - 6f, cy + notch));
	}

	private void Quad(VertexHelper vh, float left, float bottom, float right, float top) {
		int i = vh.currentVertCount;
		vh.AddVert(new Vector3(left, bottom), color, Vector2.zero);
		vh.AddVert(new Vector3(left, top), color, Vector2.zero);
		vh.AddVert(new Vector3(right, top), color, Vector2.zero);
		vh.AddVert(new Vector3(right, bottom), color, Vector2.zero);
		// Four corners in order are split into two triangles sharing the first-to-third diagonal.
		vh.AddTriangle(i, i + 1, i + 2);
		vh.AddTriangle(i + 2, i + 3, i);
	}

	private void Triangle(VertexHelper vh, Vector2 a, Vector2 b, Vector2 c) {
		int i = vh.currentVertCount;
		vh.AddVert(a, color, Vector2.zero);
		vh.AddVert(b, color, Vector2.zero);
		vh.AddVert(c, color, Vector2.zero);
		vh.AddTriangle(i, i + 1, i + 2);
	}
}

public sealed class PremiumScrollInput001 : MonoBehaviour {
	private ScrollRect scroll;
	private UnityEngine.InputSystem.InputAction readingNavigate008;
	/// <summary>
	/// Stores each overridden binding's id and its state before the override, so release can put it
	/// back.
	/// </summary>
	private readonly List<(System.Guid id, UnityEngine.InputSystem.InputBinding original)> readingOverrides008 =
		new List<(System.Guid, UnityEngine.InputSystem.InputBinding)>();
	internal ScrollRect Scroll {
		get => scroll;
		set {
			// The old view's overrides are restored before the new one is taken.
			if (scroll == value) return;
			ReleaseReadingNavigation008();
			scroll = value;
			if (isActiveAndEnabled) AcquireReadingNavigation008();
		}
	}

	private static bool RightStickPath008(string path) =>
		!string.IsNullOrEmpty(path) &&
		(path.Equals("<Gamepad>/rightStick", System.StringComparison.OrdinalIgnoreCase) ||
		 path.StartsWith("<Gamepad>/rightStick/", System.StringComparison.OrdinalIgnoreCase));

	private void AcquireReadingNavigation008() {
		// Overrides apply only when content is taller than the viewport by more than half a unit;
		// otherwise any held overrides are released.
		if (Controls.MobileLandscapeBlocked || Scroll == null || Scroll.content == null ||
		    Scroll.viewport == null || Scroll.content.rect.height <= Scroll.viewport.rect.height + 0.5f) {
			ReleaseReadingNavigation008();
			return;
		}
		var current = UnityEngine.EventSystems.EventSystem.current?.GetComponent<UnityEngine.InputSystem.UI.InputSystemUIInputModule>()?.move?.action;
		// When the same action is already held, the overrides are not applied twice, which matters
		// because Update calls this every frame.
		if (ReferenceEquals(readingNavigate008, current)) return;
		ReleaseReadingNavigation008();
		if (current == null) return;
		readingNavigate008 = current;
		for (int i = 0; i < current.bindings.Count; i++) {
			var binding = current.bindings[i];
			// effectivePath includes any existing override, so already-remapped right-stick
			// bindings are caught too.
			if (!RightStickPath008(binding.effectivePath)) continue;
			readingOverrides008.Add((binding.id, binding));
			binding.overridePath = "";
			current.ApplyBindingOverride(i, binding);
		}
	}

	private void ReleaseReadingNavigation008() {
		// Bindings are matched by id rather than by stored index.
		if (readingNavigate008 != null) foreach (var saved in readingOverrides008) {
			for (int i = 0; i < readingNavigate008.bindings.Count; i++) {
				if (readingNavigate008.bindings[i].id != saved.id) continue;
				readingNavigate008.ApplyBindingOverride(i, saved.original);
				break;
			}
		}
		readingOverrides008.Clear();
		readingNavigate008 = null;
	}

	private void OnEnable() => AcquireReadingNavigation008();
	private void OnDisable() => ReleaseReadingNavigation008();
	private void OnDestroy() => ReleaseReadingNavigation008();

	private void Update() {
		// Calling this every frame picks up changes in content size and in the active input
		// module.
		AcquireReadingNavigation008();
		if (Controls.MobileLandscapeBlocked ||
		    !Controls.UsingPhysicalPad || Controls.ActivePad == null || Scroll == null) return;
		float stick = Controls.ActivePad.rightStick.ReadValue().y;
		// Stick values below 0.22 are treated as rest.
		if (Mathf.Abs(stick) < 0.22f) return;
		float max = Mathf.Max(0f, Scroll.content.rect.height - Scroll.viewport.rect.height);
		// Moves 320 units per second at full tilt using unscaled time, so it still scrolls while
		// the game is paused; e.g. 0.5 tilt over 1/60 s moves about 2.7 units. Pushing up lowers
		// y, within 0 to the overflow height.
		Scroll.content.anchoredPosition = new Vector2(Scroll.content.anchoredPosition.x,
			Mathf.Clamp(Scroll.content.anchoredPosition.y - stick * 320f * Time.unscaledDeltaTime, 0f, max));
		// Clears ScrollRect inertia so it does not fight the manual position.
		Scroll.StopMovement();
	}
}
}
