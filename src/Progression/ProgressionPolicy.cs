/*
 * Maps levels, biomes and boss progress onto eight regions. Starts holds each region's first
 * level, CraftCaps the matching craft ceilings, and Biomes the biome for each region index.
 * CraftCap and CraftLevel bound crafting levels, FieldBonus and FieldChance derive combat-level
 * bonuses, and AtLevel and Region locate a region. TierWeight gives per-tier loot weights for a
 * level, and WeightedDropPolicy picks one candidate in proportion to its Level.
 */
using System;
using System.Collections.Generic;

namespace PathofValheimanLevelPlus.Progression
{
    /// <summary>
    /// Pure progression arithmetic.
    /// </summary>
    public static class ProgressionPolicy
    {
        /// <summary>
        /// Index 0 applies when no boss counts and index i+1 after boss i; each cap is the level
        /// just below the next entry of Starts, ending at 250.
        /// </summary>
        private static readonly int[] CraftCaps = { 18, 42, 76, 96, 129, 180, 245, 250 };

        /// <summary>Level-range starts, one per region.</summary>
        public static readonly int[] Starts = { 1, 19, 43, 77, 97, 130, 181, 246 };

        /// <summary>
        /// The order must match Starts, since the index Region returns is used as the region
        /// number.
        /// </summary>
        public static readonly Heightmap.Biome[] Biomes =
        {
            Heightmap.Biome.Meadows, Heightmap.Biome.BlackForest, Heightmap.Biome.Swamp,
            Heightmap.Biome.Mountain, Heightmap.Biome.Plains, Heightmap.Biome.Mistlands,
            Heightmap.Biome.AshLands, Heightmap.Biome.DeepNorth
        };

        public static int CraftCap(int highestBossIndex)
        {
            // Boss indices below -1 act as -1 and those above 6 act as 6, keeping the lookup
            // inside the eight caps: -1 yields 18 and 6 yields 250.
            int index = Math.Max(-1, Math.Min(6, highestBossIndex)) + 1;
            return CraftCaps[index];
        }

        /// <summary>
        /// Craft level is raised to at least the crafter's native level. Below level 1 is
        /// never produced and the cap is 250.
        /// </summary>
        public static int CraftLevel(int nativeLevel, int craftLevel, int worldCap)
        {
            // The native level wins even over the world cap: native 30, craft 50 and cap 42 give
            // 42, while native 60 gives 60.
            return Math.Max(
                Math.Max(1, nativeLevel),
                Math.Min(250, Math.Min(craftLevel, worldCap)));
        }

        /// <summary>
        /// The +1 chance inside a five-level bracket is ((value - 1) mod 5 + 1)/5.
        /// Quality 1/2 adds a steady +1/+2, so superior/epic items are not blocked by an
        /// unlucky draw.
        /// </summary>
        public static int FieldBonus(int combatLevel, int quality, double roll)
        {
            // Combat level is clamped to 1..170; level 13 gives offset 12, tier 2 and bracket
            // position 2, so the +1 chance is 3/5.
            int offset = Math.Max(1, Math.Min(170, combatLevel)) - 1;
            int tier = offset / 5;
            if (quality >= 2) return tier + 2;
            // The fifth level of each bracket always gets +1, since its chance would be 5/5
            // anyway.
            if (quality == 1 || offset % 5 == 4 || roll < ((offset % 5) + 1) / 5.0)
                return tier + 1;
            return tier;
        }

        /// <summary>+0.1% per mastery point, capped at 15%.</summary>
        public static double FieldChance(double points)
        {
            // Points are clamped to 0..114, so the chance tops out at exactly 0.15.
            return Math.Min(0.15, 0.036 + 0.001 * Math.Max(0, Math.Min(114, points)));
        }

        /// <summary>Legacy Superior/Epic crafting additions.</summary>
        internal static int LegacyQualityBonus(int quality)
        {
            if (quality >= 2) return 5;
            return quality == 1 ? 2 : 0;
        }

        public static int Region(Heightmap.Biome biome)
        {
            // A biome absent from Biomes yields -1.
            return Array.IndexOf(Biomes, biome);
        }

        public static int AtLevel(int level)
        {
            // Levels below 19, including zero and negatives, stay in region 0; the loop keeps the
            // last start reached, so level 97 gives 4.
            int result = 0;
            for (int i = 1; i < Starts.Length; i++)
                if (level >= Starts[i]) result = i;
            return result;
        }

        public static int PlayerScore(int level, int explorationPoints)
        {
            return Math.Max(1, level);
        }

        public static bool WithinDropRadius(float squaredDistance)
        {
            // Comparing squared values avoids a square root; a distance of exactly 40 counts as
            // inside, and negative inputs are rejected.
            return squaredDistance >= 0 && squaredDistance <= 40f * 40f;
        }

        public static float TierWeight(string tier, int level)
        {
            // Levels below 1 count as 1; each bracket follows a region range, tiers fade linearly
            // in and out, and a tier not named in a bracket weighs 0.
            int bounded = Math.Max(1, level);
            // T6 gains weight only above level 280, in any bracket; level 300 gives 20.
            if (tier == "T6") return Math.Max(0, bounded - 280);
            if (bounded <= 18)
                return tier == "T1" ? 1000 : tier == "T2" ? 40 * (bounded - 1) : 0;
            if (bounded <= 42)
                return tier == "T1" ? 1000 - 40 * (bounded - 19) :
                       tier == "T2" ? 700 : tier == "T3" ? 16 * (bounded - 19) : 0;
            if (bounded <= 76)
                return tier == "T2" ? 700 - 21 * (bounded - 43) :
                       tier == "T3" ? 400 : tier == "T4" ? 5 * (bounded - 43) : 0;
            if (bounded <= 129)
                return tier == "T3" ? 400 - 10 * Math.Max(0, bounded - 97) :
                       tier == "T4" ? 180 + bounded - 77 : 0;
            if (bounded <= 180)
                return tier == "T4" ? 180 + 2 * (bounded - 130) :
                       tier == "T5" ? 60 + bounded - 130 : 0;
            // The brackets meet continuously: at 180, T4 is 280 and T5 is 110; at 245, T4 is 475
            // and T5 is 240, matching the last line.
            if (bounded <= 245)
                return tier == "T4" ? 280 + 3 * (bounded - 180) :
                       tier == "T5" ? 110 + 2 * (bounded - 180) : 0;
            return tier == "T4" ? 475 : tier == "T5" ? 240 + bounded - 245 : 0;
        }
    }

    /// <summary>A drop candidate whose Level is its roll weight.</summary>
    public struct WeightedDropCandidate
    {
        /// <summary>
        /// Level doubles as the roll weight and must be positive for selection; Nodes must be
        /// non-negative but plays no part in which candidate is chosen.
        /// </summary>
        public readonly int Level;
        public readonly int Nodes;

        public WeightedDropCandidate(int level, int nodes)
        {
            Level = level;
            Nodes = nodes;
        }
    }

    public static class WeightedDropPolicy
    {
        /// <summary>
        /// Selects a cumulative Level-weight interval. Invalid or empty input and a roll
        /// outside [0,1) return false.
        /// </summary>
        public static bool TrySelect(
            IReadOnlyList<WeightedDropCandidate> candidates, double roll,
            out WeightedDropCandidate selected)
        {
            // Selected is left at the default whenever false is returned.
            selected = default(WeightedDropCandidate);
            if (candidates == null || candidates.Count == 0 || double.IsNaN(roll) ||
                roll < 0 || roll >= 1) return false;
            long total = 0;
            for (int i = 0; i < candidates.Count; i++)
            {
                var candidate = candidates[i];
                // A non-positive weight, a negative Nodes, or a total that would overflow long
                // rejects the whole list rather than skipping one entry.
                if (candidate.Level <= 0 || candidate.Nodes < 0 ||
                    total > long.MaxValue - candidate.Level) return false;
                total += candidate.Level;
            }
            // Example: weights 3, 1 and 6 (total 10) with roll 0.35 give scaled 3.5, which passes
            // 3 but falls below 4, selecting the second candidate.
            double scaled = roll * total;
            long accumulated = 0;
            for (int i = 0; i < candidates.Count; i++)
            {
                accumulated += candidates[i].Level;
                // The last-index check covers floating-point rounding that could leave scaled at
                // or above the total.
                if (scaled < accumulated || i == candidates.Count - 1)
                {
                    selected = candidates[i];
                    return true;
                }
            }
            return false;
        }
    }
}
