using System;

namespace ValuablesPatchpack
{
    // The curve's arithmetic, free of Unity and the game so it can be tested on its own.
    //
    // A price is the bell curve between zero and double, with the middle at no change.
    internal static class ShopPriceCurvePolicy
    {
        // Defaults for the options.
        internal const int DefaultRolled = 50;
        internal const int DefaultSpread = 40;

        // Whether this roll gets one, against the percentage: 0 leaves every price exactly
        // where the game put it, 100 rolls all of them.
        internal static bool Rolled(double draw, int percent)
        {
            // The draw is in [0, 1), so at 50 a draw of 0.49 rolls (49 < 50) and a draw of 0.5
            // does not.
            return draw * 100.0 < Math.Max(0, Math.Min(100, percent));
        }

        // The curve's tilt, from the Box-Muller transform: two uniforms in, one number
        // centred on nought out. Scaled by the spread and held to the signed fraction of
        // the full range.
        internal static double Shift(double first, double second, int spread)
        {
            // 1 - first keeps the logarithm's argument in (0, 1] for a draw in [0, 1), so it never
            // takes the log of 0.
            double gauss = Math.Sqrt(-2.0 * Math.Log(1.0 - first)) * Math.Cos(2.0 * Math.PI * second);
            // At spread 40, a gauss of 1 gives a shift of 0.4, which puts the price 40% above the
            // baseline.
            return Math.Max(-1.0, Math.Min(1.0, gauss * Math.Max(0, Math.Min(100, spread)) / 100.0));
        }

        // The spread blended towards an even one: at 0 it is left alone, and at 100 every
        // price from free to double is equally likely.
        internal static double Flattened(double bell, double draw, double even, int percent)
        {
            if (!Rolled(draw, percent)) return bell;
            // even in [0, 1) maps to a shift in [-1, 1).
            return even * 2.0 - 1.0;
        }

        // The price with both multipliers applied, floored to a whole price.
        internal static int Scaled(int price, float basePrice, float category)
        {
            // Price 100 at base 1.1 and category 1.5 gives 165.
            double value = price * Snap(basePrice) * Snap(category);
            // NaN is a price going wrong upstream, and is taken as nothing.
            if (double.IsNaN(value) || value <= 0.0) return 0;
            // Too high for an int: pinned to its maximum.
            if (value >= int.MaxValue) return int.MaxValue;
            // Rounded to four places first so that a product such as 164.99999 floors to 165 and
            // not 164.
            return (int)Math.Floor(Math.Round(value, 4, MidpointRounding.AwayFromZero));
        }

        // Each multiplier rounded to three decimal places, so a float such as 1.1 multiplies
        // as 1.1.
        internal static double Snap(float multiplier)
        {
            if (float.IsNaN(multiplier) || float.IsInfinity(multiplier)) return multiplier;
            return Math.Round(multiplier, 3, MidpointRounding.AwayFromZero);
        }

        // The baseline moved by the shift, rounded half away from zero.
        internal static int Price(int baseline, double shift)
        {
            // Baseline 5 with shift -0.1 gives 4.5, which rounds to 5.
            double price = Math.Round(baseline * (1.0 + shift), MidpointRounding.AwayFromZero);
            return price >= int.MaxValue ? int.MaxValue : (int)price;
        }
    }
}
