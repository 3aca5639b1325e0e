/*
 * Scales experience by a per-stage multiplier: Multiplier turns a stage count into a factor, and
 * Apply multiplies positive, finite experience by it.
 */
using System;

namespace PathofValheimanLevelPlus.Progression
{
    /// <summary>
    /// Offering bosses can be offered again. Each confirmed repeat adds a flat 5%.
    /// </summary>
    public static class AltarExperiencePolicy
    {
        public static float Multiplier(int stages)
        {
            // Negative stage counts count as zero, so the factor never drops below 1; for example,
            // 3 stages give 1.15.
            int bounded = Math.Max(0, stages);
            return 1f + 0.05f * bounded;
        }

        public static float Apply(float experience, int stages)
        {
            if (experience <= 0f || float.IsNaN(experience) || float.IsInfinity(experience))
                return experience;
            // The product is computed in double and clamped, so a huge result saturates at
            // float.MaxValue instead of becoming infinity.
            double scaled = (double)experience * Multiplier(stages);
            return scaled >= float.MaxValue ? float.MaxValue : (float)scaled;
        }
    }
}
