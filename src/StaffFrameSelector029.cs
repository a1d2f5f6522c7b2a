/*
 * Decides whether a staff frame can be drawn this frame and, if so, picks a bank and a row; it
 * returns false with both left at 0 when it cannot. Movement sets the bank, from 1 to 8 taken from
 * the gait phase, and stays 0 when standing or injured. An offensive attack or cast sets the row,
 * from 0 to 11 along a wind-up and release curve, and gait and injury keep row 0. The state string
 * and the flags are first sorted into attack, gait or injury.
 */
using System;

namespace SeltaVik
{
    internal static class StaffFrameSelector029
    {
        internal static bool TrySelect(
            bool current, string view, string state,
            bool originalIdleAlias, bool dead, bool hurt,
            bool dash, bool form, bool channel, bool moving,
            bool offensive, bool actualReleaseThisFrame,
            double phase, bool backstep,
            double attackAnim, double attackLength,
            double releaseFraction, out int bank, out int row)
        {
            bank = 0; row = 0;
            // The phase must lie in [0, 1) so that phase times 8 gives a bank offset from 0 to 7.
            if (!current || !Known(view) || !Finite(phase) || phase < 0d || phase >= 1d || dash || form || channel) return false;
            bool attack = (state == "attack" || state == "cast") && offensive && !dead && !hurt;
            // An attack or cast that is not offensive is drawn as plain gait, with no attack row.
            bool gait = (state == "idle" || state == "walk") || ((state == "attack" || state == "cast") && !offensive && !dead && !hurt);
            // Hurt and death states only qualify when originalIdleAlias is set.
            bool injury = (state == "hurt" || state == "death") && originalIdleAlias;
            if (!attack && !gait && !injury) return false;
            // The dead or hurt flags block attack and gait even when the state string is idle or
            // walk.
            if ((dead || hurt) && !injury) return false;
            if (moving && !injury)
            {
                // Backstepping runs the gait phase in reverse, so phase 0.3 gives motion 0.7,
                // floor(5.6) = 5, bank 6, where walking forward gives floor(2.4) = 2, bank 3.
                double motion = backstep ? (1d - phase) : phase;
                bank = 1 + Math.Max(0, Math.Min(7, (int)Math.Floor(motion * 8d)));
            }
            if (!attack) return true;
            if (!Finite(attackAnim) || !Finite(attackLength) || !Finite(releaseFraction) || attackLength < 0.05 || releaseFraction < 0.05 || releaseFraction > 0.85) return false;
            // On the exact release frame the row is forced to 6, the first release row.
            if (actualReleaseThisFrame) { row = 6; return true; }
            // attackAnim counts down, so progress rises from 0 to 1, and zero or below counts as
            // finished.
            double progress = attackAnim <= 0d ? 1d : 1d - (attackAnim / attackLength);
            if (progress < 0d || progress > 1d) return false;
            double radial;
            if (progress < releaseFraction)
            {
                // The wind-up eases in quadratically over rows 0 to 5, so releaseFraction 0.4 with
                // progress 0.2 gives linear 0.5, radial 1.5, row 1.
                double linear = progress / releaseFraction;
                radial = Math.Min(linear * linear * 6d, 5.999);
            }
            else
            {
                // The release eases out over rows 6 to 11, so releaseFraction 0.4 with progress
                // 0.7 gives release 0.5, radial 6 + 0.75 × 6 = 10.5, row 10.
                double release = (progress - releaseFraction) / Math.Max(.001, 1d - releaseFraction);
                radial = Math.Min(6d + (1d - (1d - release) * (1d - release)) * 6d, 11d);
            }
            row = Math.Max(0, Math.Min(11, (int)Math.Floor(radial)));
            return true;
        }

        private static bool Finite(double x) => !double.IsNaN(x) && !double.IsInfinity(x);
        private static bool Known(string v) => v == "S" || v == "SW" || v == "W" || v == "NW" || v == "N" || v == "NE" || v == "E" || v == "SE";
    }
}
