/*
 * Turns points into a per-draw quality chance, counts successes from two rolls against it, and
 * converts them into bonus points; Great and Perfect give the exact one-success and two-success
 * odds for that chance.
 */
using System;

namespace PathofValheimanLevelPlus.Progression
{
    /// <summary>
    /// Crafting makes two independent draws at the same probability. The expected count
    /// is exactly 2p and the zero/one/two probabilities are (1-p)^2, 2p(1-p), and p^2.
    /// </summary>
    public static class CraftQualityPolicy
    {
        public static double Chance(int points)
        {
            // Points are clamped to 0..115, so the chance runs from 0.035 up to 0.15, which 115
            // points exactly reaches.
            return Math.Min(0.15, 0.035 + 0.001 * Math.Max(0, Math.Min(115, points)));
        }

        public static int Successes(double first, double second, double chance)
        {
            // A roll equal to the chance fails; with chance 0.1, rolls 0.05 and 0.1 give one
            // success.
            return (first < chance ? 1 : 0) + (second < chance ? 1 : 0);
        }

        /// <summary>Five bonus points per success, at most two successes.</summary>
        public static int PotentialBonus(int successes)
        {
            return Math.Max(0, Math.Min(2, successes)) * 5;
        }

        public static double Great(double chance) => 2 * chance * (1 - chance);
        public static double Perfect(double chance) => chance * chance;
    }
}
