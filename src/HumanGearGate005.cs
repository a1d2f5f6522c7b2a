using System;
using System.Collections.Generic;
using UnityEngine;

namespace SeltaVik
{
    internal static class HumanGearGate005
    {
        // Production-visible rectangular authoring pass.  The original 256
        // source geometry is never edited; the exact SHA-pinned 005 pack
        // re-expresses that authored data as wearable Codebreaker/Lyra
        // modules and three independent runtime erasure views.
        internal const bool ProductionApproved = true;
        // Default production remains closed.  The executable gear fixture must
        // opt in mechanically for one accepted hero and bank; absence of this
        // switch must be behaviourally identical to the game path.
        internal static bool NativeFixtureApproved;
        internal static string NativeFixtureHero;
        // Fixed 1536px sprite-sheet v2 rebaselines this exact rectangular
        // 005 pair after Unity pivots, exact sheet relocation, and sparse trims.
        internal const string CodebreakerManifestSha =
            "e61a73bfffb861f940c48837185db8241ade409dac01946e2cd79623828015cc";
        internal const string LyraManifestSha =
            "fe72dd05317e1258ea0a2378b00d00b8938124c03f38eb02a2196b5cb2d80cd4";
        // Weapon and body admission are separate switches.
        internal const bool WeaponProductionApproved = false;
        internal const bool ArmorProductionApproved = false;

        /// <summary>
        /// Only the two pinned classes have a pin. Any other kind gets null, so AllowedFor returns
        /// false for it.
        /// </summary>
        internal static string PinFor(string kind)
        {
            if (kind == "codebreaker") return CodebreakerManifestSha;
            if (kind == "lyra") return LyraManifestSha;
            return null;
        }
        internal static bool AllowedFor(string kind)
        {
            string pin = PinFor(kind);
            if (pin == null || pin.Length != 64) return false;
            return true;
        }
        /// <summary>
        /// Both admissions depend only on the fixture switch and a matching hero. While
        /// NativeFixtureApproved is false, both return false for every kind, so Bits stays 0.
        /// </summary>
        internal static bool WeaponAllowedFor(string kind) { return Fixture(kind); }
        internal static bool ArmorAllowedFor(string kind) { return Fixture(kind); }
        static bool Fixture(string kind)
        {
            return NativeFixtureApproved && NativeFixtureHero == kind;
        }
    }

    // Hero-owned compositor/source package.  Existing gameplay may keep using
    // the proven ordinary renderer list; once publication is approved the Hero
    // can disable those states without changing combat, input, animation
    // clocks, foot-contact state, compatible palette keys, or Audio012.
    internal sealed class HumanGearOwner005 : IDisposable
    {
        readonly Hero hero;
        internal readonly string CoverageOwner;
        internal readonly HumanGearModules005 Package;
        internal readonly GearSurface004 Surface;
        internal int Bits { get; private set; }
        internal bool Visible;
        // Deactivation is allowed only after a successful compositor bind, so
        // restoration never needs to create, mutate, or infer a SpriteRenderer.
        internal bool EverBound;
        internal bool Failed016 { get { return failed016; } }
        bool disposed, failed016;

        internal HumanGearOwner005(Hero h, SpriteSet source)
        {
            if (h == null) throw new ArgumentNullException("h");
            hero = h;
            // AllowedFor refuses any kind without a 64-character pin, which keeps the Substring(0,
            // 8) below in range.
            if (!HumanGearGate005.AllowedFor(h.kind))
                throw new InvalidOperationException("Unapproved gear source");
            // Never let the legacy module path own a painted hero bank;
            // refuse it instead.
            if (source != null && source.PaintedHero027)
                throw new InvalidOperationException("HumanGear005 legacy modules cannot own a painted hero bank");
            try {
                Package = HumanGearModules005.LoadKnownBank(h.kind,
                    HumanGearGate005.PinFor(h.kind), source, HumanGearGate005.AllowedFor(h.kind));
                // For example "lyra.modular005/fe72dd05".
                CoverageOwner = h.kind + ".modular005/" +
                    HumanGearGate005.PinFor(h.kind).Substring(0, 8);
                Surface = new GearSurface004(256, new Vector2(128f, 232f), Package.Pages[0],
                    Resources.Load<Shader>("equipment/GearComposite004"));
                var coverage = new Dictionary<string, string[]>();
                // Always publish the empty set first.  Admission switches then
                // control which exact rectangular roles may mutate the ordinary
                // pass.
                if (HumanGearGate005.ArmorAllowedFor(h.kind))
                    coverage.Add(Package.BodyKey, new[] {"human"});
                if (HumanGearGate005.WeaponAllowedFor(h.kind))
                    coverage.Add(Package.WeaponKey, new[] {"human"});
                GearRendererRegistry004.Publish(CoverageOwner, coverage);
                // Subscribed before the first PlanChanged call, so a later plan change is not
                // missed.
                hero.EquipmentAppearanceChanged001 += PlanChanged;
                PlanChanged();
            } catch {
                // CoverageOwner is assigned only after the bank loads, so a load failure skips
                // Revoke. Dispose then releases whatever was created.
                if (CoverageOwner != null) GearRendererRegistry004.Revoke(CoverageOwner);
                Dispose();
                throw;
            }
        }
        void PlanChanged()
        {
            // Cleared first, so every early exit leaves the plain look.
            Bits = 0;
            if (!disposed && !failed016 && hero && hero.kind == Package.Hero &&
                hero.EquipmentAppearanceForm001 == "human" && !hero.EquipmentAppearanceDefault001) {
                Dictionary<string, AppearanceSlot001> plan = hero.EquipmentAppearancePlan001();
                AppearanceSlot001 weapon, body;
                if (HumanGearGate005.WeaponAllowedFor(hero.kind) &&
                    plan.TryGetValue("weapon", out weapon) && weapon.RenderableKey == Package.WeaponKey)
                    Bits |= 1;
                if (HumanGearGate005.ArmorAllowedFor(hero.kind) &&
                    plan.TryGetValue("body", out body) && body.RenderableKey == Package.BodyKey)
                    Bits |= 2;
            }
            // PlanChanged owns the equipment revision's validation point; mark
            // the fallback here rather than adding a per-frame Update.
            if (hero) hero.RefreshHumanGear005();
        }
        /// <summary>
        /// Returns false whenever the ordinary renderer should draw. A lookup miss or a render
        /// error fails this owner for good.
        /// </summary>
        internal bool Sample(SpriteSet source, Sprite original, Sprite gait, float hip)
        {
            Visible = false;
            // This native owner is structurally incompatible with the painted
            // bank.  Yield and let the ordinary render owner sample at its
            // ordinary boundary.
            if (source != null && source.PaintedHero027) return false;
            // With no gear bits and nothing to attach for gait, there is nothing to draw, so it
            // yields before any lookup.
            if (disposed || failed016 || !hero ||
                hero.kind != Package.Hero || hero.EquipmentAppearanceForm001 != "human" ||
                (Bits == 0 && (gait == null || Package.LowerGait016 == null))) return false;
            GearFrame004 frame;
            if (!Package.TryFrame(source, original, false, out frame)) {
                // Unsupported-source fallback.  Returning false lets the
                // registered owner continue at its normal hook.
                Fail(new InvalidOperationException(
                    "HumanGear005 unsupported actual action source; baseline retained"));
                return false;
            }
            GearFrame004 attached = null;
            if (gait != null) {
                // A gait attachment requires hip to be within 0.01 of 102.08.
                if (Mathf.Abs(hip - 102.08f) > 0.01f ||
                    !Package.TryFrame(source, gait, true, out attached)) {
                    Fail(new InvalidOperationException(
                        "HumanGear005 unsupported actual gait source; baseline retained"));
                    return false;
                }
            }
            try { Surface.Render(frame, attached, hip, Bits); Visible = true; return true; }
            catch (Exception e) { Fail(e); return false; }
        }
        internal bool Bind(SpriteRenderer body, SpriteRenderer outline, SpriteRenderer shadow)
        {
            if (disposed || failed016) return false;
            // EverBound is set before the attempt, so Restore still runs after a bind that threw.
            EverBound = true;
            try { Surface.Bind(body, outline, shadow); return true; }
            catch (Exception e) { Fail(e); return false; }
        }
        void Fail(Exception e)
        {
            // Sticky: every later Sample and Bind returns false, and PlanChanged keeps Bits at 0.
            failed016 = true;
            Visible = false;
            Bits = 0;
            GearRendererRegistry004.Revoke(CoverageOwner);
            Debug.LogWarning("HumanGear005 presentation fallback: " + e.Message);
        }
        internal void Restore(SpriteRenderer body, SpriteRenderer outline, SpriteRenderer shadow)
        {
            // Passes back each renderer's current sprite. A missing renderer passes a null sprite.
            if (EverBound) Surface.Restore(body, body ? body.sprite : null, outline,
                outline ? outline.sprite : null, shadow, shadow ? shadow.sprite : null);
        }
        // Native owner-free conformance seam.  It exercises the same source
        // gates and variant containers without touching ordinary
        // SpriteRenderers.
        internal bool FixtureSample(SpriteSet source, Sprite original, Sprite gait,
            float hip, int bits)
        {
            // Yield quietly for the painted bank and keep its own claim
            // unchanged.
            if (source != null && source.PaintedHero027) return false;
            GearFrame004 frame;
            // bits is range-checked here because this path bypasses PlanChanged. Unlike Sample, a
            // miss does not call Fail, and a render exception propagates.
            if (!HumanGearGate005.NativeFixtureApproved || disposed || failed016 ||
                bits < 0 || bits > 3 || !Package.TryFrame(source, original, false, out frame)) return false;
            GearFrame004 attached = null;
            if (gait != null) {
                if (Mathf.Abs(hip - 102.08f) > 0.01f ||
                    !Package.TryFrame(source, gait, true, out attached)) return false;
            }
            Surface.Render(frame, attached, hip, bits);
            return true;
        }
        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            Visible = false;
            Bits = 0;
            // Do NOT destroy/reset the Hero-owned ordinary renderers.
            if (hero) hero.EquipmentAppearanceChanged001 -= PlanChanged;
            // The Package is disposed in the finally even if the surface dispose throws. The
            // Hero's ordinary renderers are left untouched.
            try { if (Surface != null) Surface.Dispose(); }
            finally { if (Package != null) Package.Dispose(); }
        }
    }
}
