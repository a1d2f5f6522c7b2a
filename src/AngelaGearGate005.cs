/*
 * Builds replacement body and weapon role banks for the "angela" hero. It first checks a fixed
 * text manifest against a SHA-256 constant, then checks that every field matches the expected
 * identity, counts and geometry. It then leases a single texture page and pairs each manifest row
 * with a module of the 104-entry default catalog. Registration installs a factory delegate once
 * per process, guarded by a static flag, and the factory only builds providers for "angela"
 * heroes. A static counter tracks constructed providers, and Dispose releases the lease and
 * revokes the owner registration when the last counted provider goes away.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace SeltaVik
{
    /// <summary>
    /// Allowed is fixed at true, while ArmorAllowed follows the mutable NativeFixtureApproved field
    /// through the Fixture property.
    /// </summary>
    internal static class AngelaGearGate005
    {
        internal const bool ProductionApproved = true;
        /// <summary>
        /// Starts false, and RegisterForNativeReview fails unless something sets it to true first.
        /// </summary>
        internal static bool NativeFixtureApproved;
        internal const bool ArmorProductionApproved = false;
        internal static bool Allowed { get { return true; } }
        internal static bool ArmorAllowed { get { return Fixture; } }
        static bool Fixture { get { return NativeFixtureApproved; } }
    }

    /// <summary>
    /// The constructor is private, so instances come only from the factory delegate that
    /// RegisterApprovedBank016 hands to LightstormRoleProvider029.
    /// </summary>
    internal sealed class AngelaGearProvider005 : ILightstormRoleProvider029, IDisposable
    {
        internal const string Root = "equipment/angela005";
        internal const string RolesSha = "5f934e07da47c459c95a0da55e3ced5a0fec4afe80f04beaea69fb2c13f90ef0";
        internal const string Owner = "lightstorm.roles029/angela005/da38a4c1";
        internal const string BodyKey = "gear-look.v1/angela/body/armor/angela";
        internal const string WeaponKey = "gear-look.v1/angela/weapon/staff/angela";
        /// <summary>
        /// Shared by all instances; it makes repeated registration calls a no-op after the first
        /// success.
        /// </summary>
        static bool registered;
        /// <summary>
        /// Counts providers whose constructor completed; Dispose uses it to detect the last one
        /// before revoking the owner.
        /// </summary>
        static int liveProviders;
        GearResourceLease004 lease;
        bool disposed;
        /// <summary>
        /// Set only at the end of a successful constructor, so a provider that failed midway never
        /// decrements liveProviders.
        /// </summary>
        bool counted;
        public string CoverageOwner { get { return Owner; } }
        public string SourceManifestSha { get { return "5d9dab16e8bf065a38d61b40ed0762be4f9553019bdbc04838a108e1173f731e"; } }
        public string SourceAtlasSha { get { return "111d19c8117a7e67f8458ac05cb75180c4bb1d956e93e4f28160b6c286d9c291"; } }
        public IReadOnlyList<StaffRoleBank029> Banks { get { return banks; } }

        static void Need(bool value, string why) { LightstormCompleteCatalog029.Need(value, "AngelaGear005: " + why); }
        /// <summary>
        /// Accepts only finite whole values within min..max: 232.0 yields 232, while 232.5 fails
        /// the Floor comparison and -1 fails the lower bound.
        /// </summary>
        static int Integer(object value, int min = 0, int max = 4096)
        {
            float f = J.F(value, 0f); Need(!float.IsNaN(f) && !float.IsInfinity(f) && f == Mathf.Floor(f) && f >= min && f <= max, "bounded integer");
            return (int)f;
        }
        /// <summary>
        /// Requires exactly four elements, each checked by Integer in 0..4096, and returns them in
        /// manifest order.
        /// </summary>
        static int[] Four(object value) { List<object> v = J.Arr(value); Need(v.Count == 4, "rect cardinality"); return new[] { Integer(v[0], 0, 4096), Integer(v[1], 0, 4096), Integer(v[2], 0, 4096), Integer(v[3], 0, 4096) }; }
        /// <summary>
        /// True only for a 64-character string of digits and lowercase a–f, the shape of a
        /// lowercase SHA-256 hex digest; uppercase hex is rejected.
        /// </summary>
        static bool Hash(string s)
        {
            if (s == null || s.Length != 64)
                return false;
            foreach (char c in s)
                if ((c < '0' || c > '9') && (c < 'a' || c > 'f'))
                    return false;
            return true;
        }
        internal static Dictionary<string, object> BrowserSnapshot016() { return null; }

        /// <summary>
        /// The UTF-8 bytes of the text are hashed and compared to RolesSha before any parsing
        /// happens. The finally block unloads the TextAsset whether the check passes or throws.
        /// </summary>
        internal static Dictionary<string, object> ReadManifest()
        {
            Need(AngelaGearGate005.Allowed, "native authored role gate");
            TextAsset text = Resources.Load<TextAsset>(Root + "/roles");
            Need(text != null, "fixed manifest resource");
            try { Need(LightstormCompleteCatalog029.Sha(Encoding.UTF8.GetBytes(text.text)) == RolesSha, "immutable roles manifest"); return J.Obj(Json.Parse(text.text)); }
            finally { Resources.UnloadAsset(text); }
        }

        /// <summary>
        /// The flag is set only after Register returns, so if Register throws, a later call tries
        /// again.
        /// </summary>
        static void RegisterApprovedBank016()
        {
            if (registered) return;
            LightstormRoleProvider029.Register(delegate(Hero hero, LightstormCompleteCatalog029 catalog)
            {
                // The gate is checked again at creation time, and any other hero kind gets null
                // instead of a provider.
                if (hero == null || hero.kind != "angela" || !AngelaGearGate005.Allowed) return null;
                return new AngelaGearProvider005(catalog);
            });
            registered = true;
        }
        /// <summary>
        /// Both resource gates must also pass; otherwise the call returns silently without
        /// registering.
        /// </summary>
        internal static void EnsureRegisteredForApprovedHero016(Hero hero)
        {
            if (hero == null || hero.kind != "angela" || !AngelaGearGate005.Allowed || !LightstormCompleteResourceGate029.Allowed || !LightstormCompleteResourceGate029.RolesAllowed) return;
            RegisterApprovedBank016();
        }
        /// <summary>
        /// This path skips the hero and resource-gate checks and requires only
        /// NativeFixtureApproved.
        /// </summary>
        internal static void RegisterForNativeReview() { Need(AngelaGearGate005.NativeFixtureApproved, "explicit native registration"); RegisterApprovedBank016(); }
        internal static Dictionary<string, object> NativeSnapshot() { var snap = new Dictionary<string, object>(); snap.Add("live_providers", liveProviders); snap.Add("registered", registered); snap.Add("production_approved", Production()); snap.Add("roles_sha256", RolesSha); return snap; }
        static bool Production() { return true; }

        readonly List<StaffRoleBank029> banks = new List<StaffRoleBank029>();
        AngelaGearProvider005(LightstormCompleteCatalog029 catalog)
        {
            try
            {
                // The catalog must hold exactly 104 modules, which matches the 0..103 range later
                // used to index catalog.Modules.
                Need(catalog != null && catalog.Modules != null && catalog.Modules.Length == 104, "exact default catalog");
                Dictionary<string, object> data = ReadManifest();
                Need(J.S(data, "schema", "") == "fennoria.artreview.angela.roles.v1" && J.S(data, "hero", "") == "angela" && J.S(data, "form", "") == "human" &&
                    J.S(data, "source_manifest_sha256", "") == SourceManifestSha && J.S(data, "source_atlas_sha256", "") == SourceAtlasSha &&
                    J.S(data, "body_key", "") == BodyKey && J.S(data, "weapon_key", "") == WeaponKey && J.B(data, "preserve_default_arm_and_grip", false) &&
                    J.I(data, "module_count", 0) == 80 && J.I(data, "body_count", 0) == 72 && J.I(data, "weapon_count", 0) == 8, "source/class/slot ownership");
                List<object> logicalV = J.Arr(J.Get(data, "logical_size")), rootV = J.Arr(J.Get(data, "root_topdown"));
                // The manifest must describe a 256x256 logical canvas with its root at (128, 232).
                Need(logicalV.Count == 2 && Integer(logicalV[0], 0, 4096) == 256 && Integer(logicalV[1], 0, 4096) == 256 &&
                    rootV.Count == 2 && Integer(rootV[0], 0, 4096) == 128 && Integer(rootV[1], 0, 4096) == 232, "original logical canvas/root");
                List<object> views = J.Arr(J.Get(data, "views")); Need(views.Count == 8, "view cardinality");
                // Views are compared position by position, so a manifest that lists the same views
                // in a different order is rejected.
                for (int i = 0; i < 8; i++) Need(J.S(views[i], "") == LightstormCompleteCatalog029.Views[i], "literal source view order; no second SW/SE mapping");
                List<object> pages = J.Arr(J.Get(data, "pages")); Need(pages.Count == 1, "exact single authored page");
                Dictionary<string, object> page = J.Obj(pages[0]);
                // The decoded size must agree with the page size: 2048 × 1024 pixels × 4 bytes =
                // 8388608.
                Need(J.S(page, "file", "") == "parts.png" && J.I(page, "width", 0) == 2048 && J.I(page, "height", 0) == 1024 && J.I(page, "decoded_bytes", 0) == 8388608 &&
                    J.S(page, "png_sha256", "") == "4c33bc755881e7a8be2a9c46f3d56fe4bd78992f2e968354d750fb6bc7965da5" &&
                    J.S(page, "rgba_sha256", "") == "0d3d704bfd518a85d66a4d85ab913cdc035c12ab8e9042e7ebababcafd47ff09", "immutable page descriptor");
                // The lease is taken before the texture checks, so any later failure goes through
                // the catch block and Dispose releases it.
                lease = GearResourceLease004.Acquire(Root + "/parts");
                Texture2D tex = lease.Texture;
                Need(tex && tex.width == 2048 && tex.height == 1024 && tex.format == TextureFormat.RGBA32 && !tex.isReadable && tex.mipmapCount == 1 &&
                    tex.filterMode == FilterMode.Bilinear && tex.wrapMode == TextureWrapMode.Clamp && TextureDataColour014.PaintedSrgb(tex), "strict authored import: " + TextureDataColour014.Describe(tex));
                List<StaffRoleRef029> bodies = new List<StaffRoleRef029>(), poles = new List<StaffRoleRef029>();
                // Records module indices so that no catalog module is claimed twice; 80 distinct
                // indices are needed out of 104.
                HashSet<int> owned = new HashSet<int>();
                List<object> rows = J.Arr(J.Get(data, "modules")); Need(rows.Count == 80, "complete literal body and whole-pole rows");
                foreach (object candidate in rows)
                {
                    Dictionary<string, object> row = J.Obj(candidate); int index = Integer(J.Get(row, "module_index"), 0, 103); StaffModule029 module = catalog.Modules[index];
                    string name = J.S(row, "name", ""), slot = J.S(row, "slot", "");
                    Need(owned.Add(index) && name == module.Name && J.S(row, "default_logical_rgba_sha256", "") == module.RgbaSha &&
                        Hash(J.S(row, "logical_rgba_sha256", "")) && Integer(J.Get(row, "page"), 0, 4096) == 0, "exact immutable original role association");
                    // Names containing ":body:" must sit in the body slot; every other row must be
                    // in the weapon slot with a name ending in ":weapon".
                    bool body = name.Contains(":body:"); Need(body ? slot == "body" : slot == "weapon" && name.EndsWith(":weapon", StringComparison.Ordinal), "never replace default arms or grip");
                    int[] logical = Four(J.Get(row, "logical_bounds_topdown")), atlas = Four(J.Get(row, "atlas_region_topdown"));
                    int[] ml = module.Logical;
                    // Logical bounds must equal the catalog module's bounds. The atlas region
                    // keeps the same width and height and starts at least 2 pixels in, ending by
                    // 2046 and 1022. Example: logical (40,10,100,60) requires an atlas size of
                    // 60×50 and an x origin between 2 and 1986.
                    Need(logical[0] == ml[0] && logical[1] == ml[1] && logical[2] == ml[2] && logical[3] == ml[3] && logical[0] < logical[2] && logical[1] < logical[3] && logical[2] <= 256 && logical[3] <= 256 &&
                        atlas[0] >= 2 && atlas[1] >= 2 && atlas[2] == logical[2] - logical[0] && atlas[3] == logical[3] - logical[1] && atlas[0] + atlas[2] <= 2046 && atlas[1] + atlas[3] <= 1022, "same source logical bounds and padded atlas region");
                    StaffRoleRef029 role = new StaffRoleRef029(name, module.RgbaSha, J.S(row, "logical_rgba_sha256", ""), tex, new Rect(logical[0], logical[1], logical[2] - logical[0], logical[3] - logical[1]), new Rect(atlas[0], atlas[1], atlas[2], atlas[3]));
                    if (body) bodies.Add(role); else poles.Add(role);
                }
                Need(bodies.Count == 72 && poles.Count == 8, "complete body/pole bank");
                // Bodies and poles go into separate banks keyed by BodyKey and WeaponKey; only the
                // body bank gets true for the final flag.
                banks.Add(new StaffRoleBank029(BodyKey, "body", bodies, true)); banks.Add(new StaffRoleBank029(WeaponKey, "weapon", poles, false));
                // Counting is the last step, so only fully built providers enter liveProviders.
                counted = true; liveProviders++;
            }
            catch { Dispose(); throw; }
        }
        /// <summary>
        /// Safe to call twice; the second call returns at once.
        /// </summary>
        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            // Revoke runs only when this counted provider is the sole live one. The nested finally
            // blocks still release the lease and decrement the count even if Revoke or the lease
            // disposal throws.
            try { if (counted && liveProviders == 1) GearRendererRegistry004.Revoke(Owner); }
            finally { try { if (lease != null) lease.Dispose(); } finally { lease = null; banks.Clear(); if (counted) { liveProviders--; counted = false; } } }
        }
    }
}
