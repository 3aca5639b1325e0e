/*
 * Counts how many regions a crafted level lies beyond its origin region and adds that many cost
 * steps to a resource amount. Primary resources gain one unit per step, while secondary resources
 * grow by steps times their ratio to the primary.
 */
using System;

namespace PathofValheimanLevelPlus.Progression
{
    /// <summary>
    /// Extra cost steps count the regions the final level lies past the origin region;
    /// bows other than the crude bow stop at the Mistlands region.
    /// </summary>
    public static class ResourceCostPolicy
    {
        public static int Steps(int originRegion, int finalLevel, bool bow = false, bool crudeBow = false)
        {
            // Origin is clamped to 0..7 and the final region comes from ProgressionPolicy.AtLevel,
            // so origin 2 with final level 100 gives 4 - 2 = 2 steps.
            int origin = Math.Max(0, Math.Min(7, originRegion));
            int final = ProgressionPolicy.AtLevel(Math.Max(1, finalLevel));
            // For bows other than the crude one, the final region is capped at 5.
            if (bow && !crudeBow) final = Math.Min(5, final);
            return Math.Max(0, final - origin);
        }

        /// <summary>
        /// Marginal/ratio cost. Non-positive, NaN, and infinite raw or primary values
        /// retain the engine's prior result rather than contributing progression costs.
        /// </summary>
        public static float Add(float raw, int steps, float primary, float secondary, bool isSecondary)
        {
            if (steps <= 0 || !Positive(raw) || !Positive(primary)) return raw;
            if (!isSecondary) return raw + steps;
            if (!Positive(secondary)) return raw;
            // Example: raw 4 with 2 steps, primary 10 and secondary 5 gives 4 + 2 * 0.5 = 5.
            return raw + steps * (secondary / primary);
        }

        private static bool Positive(float value)
        {
            return value > 0 && !float.IsNaN(value) && !float.IsInfinity(value);
        }
    }
}
