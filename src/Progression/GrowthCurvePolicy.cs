/*
 * Maps a level to a growth ratio between two region starts and interpolates stat values by that
 * ratio. It also scales starter armour anchors by target region and grows an anchor past level
 * 246. Results are rounded to one decimal with midpoints away from zero, using decimal and falling
 * back to double or float when decimal conversion overflows.
 */
using System;

namespace PathofValheimanLevelPlus.Progression
{
    /// <summary>
    /// Stat growth between region starts. Beyond level 246 an anchor value grows by
    /// +0.1% per level.
    /// </summary>
    public static class GrowthCurvePolicy
    {
        internal const int DeepNorthLevel = 246;

        /// <summary>
        /// Piecewise-linear ratio: half of the growth is reached at 70% of the range
        /// between the region start and the next start, the rest at the next start.
        /// </summary>
        public static float Ratio(int level, int start, int next)
        {
            // An empty or inverted range, or a level at or before the start, yields 0.
            if (next <= start || level <= start) return 0f;
            if (level >= next) return 1f;
            // Example: start 19 and next 43 give half = 19 + floor(24 * 0.7) = 35, so level 35
            // maps to 0.5 and level 39 to 0.5 + 0.5 * 4 / 8 = 0.75.
            int half = start + (int)Math.Floor((next - start) * 0.70);
            // Short ranges, where the 70% point collapses onto either end, fall back to a straight
            // line.
            if (half <= start || half >= next)
                return (float)(level - start) / (next - start);
            if (level > half)
                return 0.5f + 0.5f * (level - half) / (next - half);
            return 0.5f * (level - start) / (half - start);
        }

        /// <summary>
        /// Scales the anchor of rags and leather armor pieces by the target region
        /// (1 to 4); other prefabs and regions are unchanged.
        /// </summary>
        public static float ArmorAnchor(float value, string prefab, int targetRegion)
        {
            if (targetRegion < 1 || targetRegion > 4) return value;
            switch (prefab)
            {
                case "ArmorRagsChest":
                // Region 1 keeps 0.6 of the value and region 4 keeps 0.9.
                case "ArmorRagsLegs": return value * (5 + targetRegion) / 10f;
                case "ArmorLeatherChest":
                case "ArmorLeatherLegs":
                // Region 1 keeps 0.8 of the value and region 4 keeps 0.95.
                case "HelmetLeather": return value * (15 + targetRegion) / 20f;
                default: return value;
            }
        }

        /// <summary>Interpolates and rounds to one decimal.</summary>
        internal static float Interpolate(float lower, float upper, float ratio)
        {
            return Round(lower + (upper - lower) * ratio);
        }

        public static float BeyondNorth(float anchor, int level)
        {
            if (float.IsNaN(anchor) || float.IsInfinity(anchor)) return 0f;
            // Levels at or below 246 give growth 1, and level 256 gives 1.010; widening to long
            // keeps the subtraction from overflowing for very negative levels.
            decimal growth = 1m + Math.Max(0L, level - (long)DeepNorthLevel) / 1000m;
            try
            {
                return (float)Math.Round(
                    (decimal)anchor * growth, 1, MidpointRounding.AwayFromZero);
            }
            catch (OverflowException)
            {
                // An anchor too large for decimal is scaled in float instead and then rounded by
                // Round.
                return Round(anchor * (float)growth);
            }
        }

        private static float Round(float value)
        {
            // NaN and infinities become 0 rather than propagating.
            if (float.IsNaN(value) || float.IsInfinity(value)) return 0f;
            try
            {
                return (float)Math.Round((decimal)value, 1, MidpointRounding.AwayFromZero);
            }
            catch (OverflowException)
            {
                // Magnitudes beyond decimal's range round through double instead.
                return (float)Math.Round((double)value, 1, MidpointRounding.AwayFromZero);
            }
        }

        /// <summary>Lord Brand applies only when the current level is below the target.</summary>
        public static bool CanApplyLordBrand(int currentLevel, int targetLevel)
        {
            return currentLevel < targetLevel;
        }

        public static int LordBrandCost(int priorUses)
        {
            // Cost grows by 30 per prior use, so two prior uses cost 60.
            return priorUses * 30;
        }
    }
}
