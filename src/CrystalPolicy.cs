/*
 * Integer crafting arithmetic with chances out of 100000. It covers critical gain odds, stored
 * success chance by level and grade, a three-way roll split, and caps on potential bonus.
 */
using System;

namespace PathofValheimanLevelPlus
{
    public static class CrystalPolicy
    {
        public const int FullChance = 100000;
        public const int MaximumBonus = 35;
        private const int PointsPerPercent = 1000;
        private const int MaximumFailure = 90000;
        public enum Result { Success, OrdinaryFailure, CorruptionFailure }

        public static double CriticalChance(int craftingNodePoints)
        {
            int points = Math.Max(0, Math.Min(115, craftingNodePoints));
            // Points are clamped to 0..115, so the chance runs from 0.035 to 0.15.
            return (350 + 10 * points) / 10000d;
        }

        public static int StoredChance(int craftingLevel, int grade)
        {
            int gradeStep = Math.Max(1, Math.Min(5, grade)) - 1;
            int levelStep = Math.Min(251, Math.Max(1, craftingLevel)) - 1;
            // Grade 1 at level 1 gives 75000. Grade 5 at level 251 gives 50000 plus 250 times 200,
            // which is 100000, as does grade 1 at level 251.
            return 75000 - 6250 * gradeStep + levelStep * (100 + 25 * gradeStep);
        }

        public readonly struct RollChances
        {
            public int Success { get; }
            public int OrdinaryFailure { get; }
            public int CorruptionFailure { get; }

            internal RollChances(int ordinary, int corruption)
            {
                OrdinaryFailure = ordinary;
                CorruptionFailure = corruption;
                Success = FullChance - ordinary - corruption;
            }

            /// <summary>
            /// Rolls below CorruptionFailure corrupt. Rolls at or above both failure bands combined
            /// succeed, and the band between them is an ordinary failure.
            /// </summary>
            public Result Outcome(int roll) => roll < CorruptionFailure ? Result.CorruptionFailure
                : roll >= CorruptionFailure + OrdinaryFailure ? Result.Success
                : Result.OrdinaryFailure;
        }

        public static RollChances Chances(int savedChance, int crystalBonus, int used)
        {
            int ordinary = FullChance - Math.Max(0, Math.Min(FullChance, savedChance));
            // Saved 80000, bonus 5 and used 3 give ordinary 20000, corruption 23000 and tilt 5000.
            // The tilt is passed as the ordinary band, so Success is 72000.
            int corruption = (int)Math.Min(MaximumFailure, ordinary + (long)PointsPerPercent * Math.Max(0, used));
            int tilt = (int)Math.Min(MaximumFailure - corruption, (long)PointsPerPercent * Math.Max(0, crystalBonus));
            return new RollChances(tilt, corruption);
        }

        /// <summary>
        /// A current bonus of 33 with a raw increase of 4 returns 2. A bonus at or above 35 returns
        /// 0.
        /// </summary>
        public static int LimitIncrease(int currentBonus, int rawIncrease)
            => Math.Max(0, Math.Min(rawIncrease, MaximumBonus - Math.Max(0, currentBonus)));

        public static int RollIncrease(int grade, int craftingNodePoints,
            System.Random random)
        {
            int increase = grade;
            double chance = CriticalChance(craftingNodePoints);
            // Each grade step rolls once, so grade 3 yields 3 to 6.
            for(int i=0;i<grade;i++) if(random.NextDouble()<chance) increase++;
            return increase;
        }

        /// <summary>
        /// The sum is computed as a long and capped at int.MaxValue instead of wrapping.
        /// </summary>
        public static int AddPotential(int first, int second)
            => (int)Math.Min(int.MaxValue, (long)first + second);

        public static int PotentialRemaining(int maximum, int spent)
            => Math.Max(0, maximum - spent);
    }
}
