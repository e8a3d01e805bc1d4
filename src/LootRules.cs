/*
 * Decides whether loot is accepted at a given price and picks a fallback entry by weight. Chance
 * interpolates an acceptance probability from five price points, Accept tests a roll against it,
 * and PickFallback scales a roll over weight times chance.
 */
namespace YAPYAPExpanded
{
    internal static class LootRules
    {
        internal static readonly int[] Prices = { 40, 80, 120, 160, 200 };
        internal static double[] Chances => new[]
        {
            Balance.D("WandLoot", "AcceptanceAtPrice40"),
            Balance.D("WandLoot", "AcceptanceAtPrice80"),
            Balance.D("WandLoot", "AcceptanceAtPrice120"),
            Balance.D("WandLoot", "AcceptanceAtPrice160"),
            Balance.D("WandLoot", "AcceptanceAtPrice200")
        };
        internal static double Chance(int price)
        {
            if (price <= Prices[0]) return Chances[0];
            for (int i = 1; i < Prices.Length; i++) if (price <= Prices[i])
                {
                    // Linear interpolation inside the bracket: price 60 gives t = 20/40 = 0.5,
                    // halfway between the 40 and 80 chances.
                    double t = (double)(price - Prices[i - 1]) / (Prices[i] - Prices[i - 1]);
                    return Chances[i - 1] + (Chances[i] - Chances[i - 1]) * t;
                }
            // Prices above 200 keep the last chance.
            return Chances[Chances.Length - 1];
        }
        internal static bool Accept(int price, double roll) => roll >= 0 && roll < Chance(price);
        /// <summary>
        /// A maximum of zero or less means no limit.
        /// </summary>
        internal static bool BelowNativeLimit(int maximum, int spawned) => maximum <= 0 || spawned < maximum;

        // Weighted choice restricted to entries that have passed the price gate
        // (weight > 0 and Chance > 0).
        internal static int PickFallback(double[] weights, double[] chances, double roll)
        {
            if (weights == null || chances == null || weights.Length != chances.Length || roll < 0 || roll >= 1) return -1;
            double total = 0;
            for (int i = 0; i < weights.Length; i++) if (weights[i] > 0 && !double.IsInfinity(weights[i]) && chances[i] > 0 && chances[i] <= 1)
                    total += weights[i] * chances[i];
            if (total <= 0 || double.IsInfinity(total)) return -1;
            // Example: weights {2,1} and chances {0.5,1} give total 2; roll 0.6 makes value 1.2,
            // which drops below zero at index 1.
            double value = roll * total; int last = -1;
            for (int i = 0; i < weights.Length; i++) if (weights[i] > 0 && !double.IsInfinity(weights[i]) && chances[i] > 0 && chances[i] <= 1)
                {
                    last = i; value -= weights[i] * chances[i]; if (value < 0) return i;
                }
            // Reached only if rounding leaves value non-negative; returns the last eligible index.
            return last;
        }
    }
}
