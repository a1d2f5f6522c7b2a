using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace SeltaVik {
// The steps and values of PaladinGearTrialCore005 (Game.PaladinGearTrial.cs).
public partial class Game : MonoBehaviour {
    // The paladin gear designs the trials equip and select.
    static readonly string[] PaladinGearManifest005 = {
        "gear-look.v1/paladin/weapon/energy_hammer/paladin", "gear-look.v1/paladin/body/sanctum_plate/paladin" };
    // Bit 1 is the weapon look and bit 2 the body look, so 3 is both.
    const int GearBits005 = 3;
    // Capture names of the gilded synchronized pass.
    const string disjointlayered = "disjoint_layered", disjointredti7 = "disjoint_red_ti7",
        disjointgreenti3 = "disjoint_green_ti3", disjointgreenti7 = "layered_green_old_046400E4";
    // No external editorial foot package and no manager refusal proof ship with the game.
    static readonly bool h004ExternalFootEditorial2739 = false, HurtCrig2735ManagerRefusalProof2770 = false;
    const string h006GustExactGuardStem2742 = "guard_stem", h004ConsecutiveExternalAcceptance2739 = "consecutive_external_acceptance=0";
    readonly List<object> records2725 = new List<object>();

    // The folder above the player's data folder.
    static string ProjectRoot => Directory.GetParent(Application.dataPath).FullName;

    /// <summary>Each manifest key with whether the catalog holds its design; null without a catalog.</summary>
    static Dictionary<string, bool> GearManifestAttestation005(string[] manifest, AppearanceCatalog001 catalog) {
        if (catalog == null) return null;
        var result = new Dictionary<string, bool>();
        foreach (string key in manifest) result[key] = catalog.Find(key) != null;
        return result;
    }

    /// <summary>
    /// The attested keys outside the omitted slots, plus the named families, each attested only
    /// when the attestation holds it as true.
    /// </summary>
    static Dictionary<string, bool> GearAttestationProjection005(Dictionary<string, bool> attestation, string[] families, string[] omittedSlots) {
        var result = new Dictionary<string, bool>();
        foreach (var entry in attestation) {
            string[] parts = entry.Key.Split('/');
            if (parts.Length < 3 || Array.IndexOf(omittedSlots, parts[2]) < 0) result[entry.Key] = entry.Value;
        }
        foreach (string family in families) result[family] = attestation.TryGetValue(family, out bool attested) && attested;
        return result;
    }

    /// <summary>Every attested key is in the catalog, so no orphan design is accepted.</summary>
    static bool KeyholeOrphanRefusalOnly2735(Dictionary<string, bool> attestation) => attestation.Count > 0 && attestation.Values.All(v => v);

    /// <summary>The attestation still lists every manifest key.</summary>
    static bool OrphanWithdrawalPreservesCustody2737(Dictionary<string, bool> attestation) => PaladinGearManifest005.All(attestation.ContainsKey);

    /// <summary>All cells have one size and sit on that grid inside their texture.</summary>
    static bool VerifyTiledPaladinBankGeometry2725(Sprite[] cells) {
        if (cells.Length == 0) return false;
        Rect first = cells[0].rect;
        foreach (Sprite cell in cells) {
            Rect r = cell.rect;
            if (r.width != first.width || r.height != first.height || r.x % r.width != 0f || r.y % r.height != 0f
                || r.xMax > cell.texture.width || r.yMax > cell.texture.height) return false;
        }
        return true;
    }

    /// <summary>
    /// The loaded set gives the same cells at the same atlas rects, and every manifest design is
    /// attested.
    /// </summary>
    static bool SourceReliquaryPositionByteEqual2725(SpriteSet load, Sprite[] cells, Dictionary<string, bool> attestation) {
        Sprite[] again = NativeAppearance.TiledPaladinSources2725(load);
        if (cells == null || again == null || again.Length != cells.Length || !attestation.Values.All(v => v)) return false;
        for (int i = 0; i < cells.Length; i++)
            if (again[i] != cells[i] || again[i].rect != cells[i].rect || again[i].texture != cells[i].texture) return false;
        return true;
    }

    /// <summary>The loaded set still gives the cells in the same order.</summary>
    static bool PaladinGearReplayableGilded005(SpriteSet load, Sprite[] cells) {
        Sprite[] again = NativeAppearance.TiledPaladinSources2725(load);
        return cells != null && again != null && again.SequenceEqual(cells);
    }

    static bool PurplePixel005(Color32 p) => p.a > 0 && p.r >= 150 && p.b >= 150 && p.g < 100;

    /// <summary>The cell's pixels hold at least one purple marker pixel.</summary>
    static bool PaladinReliquaryHasPurpleMarker2725(Sprite cell) => PurpleByteSupport005(cell) != null;

    /// <summary>The first purple marker pixel of the cell as RRGGBB, or null when there is none.</summary>
    static string PurpleByteSupport005(Sprite cell) {
        if (cell == null || cell.texture == null) return null;
        Rect r = cell.rect;
        Color32[] pixels = cell.texture.GetPixels32();
        int width = cell.texture.width;
        for (int y = (int)r.y; y < (int)r.yMax; y++)
            for (int x = (int)r.x; x < (int)r.xMax; x++) {
                Color32 p = pixels[y * width + x];
                if (PurplePixel005(p)) return p.r.ToString("X2") + p.g.ToString("X2") + p.b.ToString("X2");
            }
        return null;
    }

    /// <summary>Some cell of the loaded set carries a purple marker.</summary>
    static bool PaladinReliquaryPurpleMarkerOnline2725(SpriteSet load) {
        Sprite[] cells = NativeAppearance.TiledPaladinSources2725(load);
        return cells != null && cells.Any(PaladinReliquaryHasPurpleMarker2725);
    }

    /// <summary>Cells that repeat the painting of an earlier cell under another id.</summary>
    static IEnumerable<int> PaladinGearIdMutations005(Sprite[] cells) {
        if (cells == null) yield break;
        for (int i = 0; i < cells.Length; i++)
            for (int j = 0; j < i; j++)
                if (SpriteSet.SamePaintedFrame(cells[i], cells[j])) { yield return i; break; }
    }

    /// <summary>The eight views, by name, with their unit directions (screen y is negated).</summary>
    static KeyValuePair<string, Vector2>[] PaladinGearFacingCases004() {
        var cases = new KeyValuePair<string, Vector2>[Dirs.Names.Length];
        for (int i = 0; i < cases.Length; i++) {
            float angle = i * 45f * Mathf.Deg2Rad;
            cases[i] = new KeyValuePair<string, Vector2>(Dirs.Names[i], new Vector2(Mathf.Cos(angle), -Mathf.Sin(angle)));
        }
        return cases;
    }

    static KeyValuePair<string, Vector2>[] SalamanderFacadeFacingCases004() => PaladinGearFacingCases004();

    /// <summary>
    /// Puts the hero at the center walking in the direction for one tick and returns where it
    /// ended up.
    /// </summary>
    Vector2 PlacePaladinGearHero004(Vector2 center, Vector2 direction) {
        hero.Position = center;
        hero.attackFacing = direction;
        hero.velocity = direction * hero.stats.speed;
        hero.Tick(Time.deltaTime);
        return hero.Position;
    }

    /// <summary>Logs which cell the hero's physical frame is.</summary>
    void PaladinGearRowObserve005(SpriteSet load, Sprite[] cells, string label) {
        int cell = cells == null ? -1 : Array.IndexOf(cells, hero.Animation.MainSprite);
        Log("PALADIN_GEAR005_ROW " + label + " cell=" + cell + " display=" + (hero.Animation.DisplaySprite ? hero.Animation.DisplaySprite.name : "none"));
    }

    /// <summary>Shows the equipped gear looks (true) or the default look (false).</summary>
    void PaladinGearToggle005(bool gear) {
        hero.SetEquipmentDefaultAppearance001(!gear);
        hero.RefreshPaladinGear005();
    }

    /// <summary>
    /// Counts a mismatch under "row:cell" when the raw frame is no frame of a clip of the
    /// direction's view.
    /// </summary>
    void PaladinGearDirection005(SpriteSet load, string label, Sprite raw, Vector2 direction, Dictionary<string, int> mismatches) {
        string view = Dirs.Names[V.DirIndex(direction)];
        bool found = load != null && raw != null && load.clips.Any(c => c.Key.EndsWith("_" + view, StringComparison.Ordinal)
            && c.Value != null && c.Value.frames != null && Array.IndexOf(c.Value.frames, raw) >= 0);
        if (found) return;
        Sprite[] cells = NativeAppearance.TiledPaladinSources2725(load);
        string key = "row:" + (cells == null ? -1 : Array.IndexOf(cells, raw));
        mismatches[key] = mismatches.TryGetValue(key, out int count) ? count + 1 : 1;
    }

    /// <summary>The display keeps the raw frame's relative pivot, and the raw frame is a bank cell.</summary>
    void PaladinGearCenter005(SpriteSet load, Sprite raw, Sprite display, Sprite[] cells, string label) {
        bool centered = raw && display
            && Mathf.Abs(raw.pivot.x / raw.rect.width - display.pivot.x / display.rect.width) < 0.01f
            && Mathf.Abs(raw.pivot.y / raw.rect.height - display.pivot.y / display.rect.height) < 0.01f;
        Check(centered && cells != null && Array.IndexOf(cells, raw) >= 0, "PaladinGear005 " + label + " display centered on its bank cell");
    }

    /// <summary>
    /// A gear overlay may show only with every design attested and never in a hurt pose; the
    /// minimal reliquary also needs every projected family attested.
    /// </summary>
    void PaladinGearAttestedPolicy005(Dictionary<string, bool> attestation, Dictionary<string, bool> intentional,
        bool minimalReliquary, bool hurt, Dictionary<string, object> snapshot, string label) {
        bool allowed = attestation != null && attestation.Values.All(v => v) && !hurt
            && (!minimalReliquary || (intentional != null && intentional.Values.All(v => v)));
        Check(allowed || !J.B(snapshot, "visible"), "PaladinGear005 " + label + " overlay only with attested gear");
    }

    /// <summary>The x position as a three-digit capture index.</summary>
    static string ReplayAudioIndex(int x) => x.ToString("000");

    /// <summary>The live gear surface the overlay renders into, or "none".</summary>
    string h006GearTargetBoundAddress2733 => hero.NativePaladinGearSurface005 ? hero.NativePaladinGearSurface005.GetEntityId().ToString() : "none";

    /// <summary>The last sampled source: the display frame, or the physical frame.</summary>
    string h006OldGearAddress2733(bool display) => J.S(hero.NativePaladinGearSnapshot005(), display ? "source_display" : "source_physical", "none");

    /// <summary>Captured PNGs in the paladin GPU folder.</summary>
    int facadeGoldens {
        get {
            string dir = Path.Combine(OutDir(), "paladin_gpu005");
            return Directory.Exists(dir) ? Directory.GetFiles(dir, "*.png").Length : 0;
        }
    }

    /// <summary>The hero's sprite renderers.</summary>
    int SalamanderWeaponCutsceneLayerCount004() => hero.GetComponentsInChildren<SpriteRenderer>(true).Length;

    /// <summary>The hero's presentation state.</summary>
    string AbstractStateAcceptanceText080() => hero.PresentationMoving ? "moving" : "standing";
}

static class ShuffleExtensions005 {
    /// <summary>
    /// A Fisher-Yates shuffle on its own generator, so the game's random state is not consumed.
    /// </summary>
    internal static List<T> Shuffle<T>(this IEnumerable<T> source, uint seed) {
        var list = new List<T>(source);
        var random = new System.Random(unchecked((int)seed));
        for (int i = list.Count - 1; i > 0; i--) {
            int j = random.Next(i + 1);
            T swap = list[i]; list[i] = list[j]; list[j] = swap;
        }
        return list;
    }
}
}
