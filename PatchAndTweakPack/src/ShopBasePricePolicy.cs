using System;

namespace ValuablesPatchpack
{
    // The base price multipliers' arithmetic, free of Unity and the game so it can be tested on
    // its own.
    internal static class ShopBasePricePolicy
    {
        // The per-item multiplier's range, as bound in ItemTuning, and the range of the shop-wide
        // percent.
        internal const float Minimum = 0.1f;
        internal const float Maximum = 10f;
        internal const int MinimumPercent = 10;
        internal const int MaximumPercent = 1000;

        // Held to 0.1 through 10. NaN or infinity count as 1, which leaves the price alone.
        internal static float Clamp(float multiplier)
        {
            if (float.IsNaN(multiplier) || float.IsInfinity(multiplier)) return 1f;
            return Math.Max(Minimum, Math.Min(Maximum, multiplier));
        }

        // The game's price scaled and floored to a whole price, never below the game's lowest
        // price of 1 ($1K): 10 at 0.05 gives 1, not 0.5. A price of nothing or less, and a
        // multiplier of 1 or not finite, leave it as it is.
        internal static float Price(float price, float multiplier)
        {
            if (!(price > 0f) || multiplier == 1f || float.IsNaN(multiplier) || float.IsInfinity(multiplier)) return price;
            // Rounded to four places first, as ShopPriceCurvePolicy.Scaled does, so 10 at 0.1
            // gives 1 and not 0.99999.
            return (float)Math.Max(1.0, Math.Floor(Math.Round((double)price * multiplier, 4, MidpointRounding.AwayFromZero)));
        }
    }
}
