using System;

namespace ValuablesPatchpack
{
    // Display-only shop discovery. Callers must leave native, placement and
    // payment behavior as the authority; this class never changes the save.
    internal static class ShopPricePolicy
    {
        internal const float RadiusDefault = 2f;
        internal const float HeightDefault = 1.5f;
        // Deliberately modest caps, so a config-supplied value cannot make the
        // display scan runaway.
        internal const float RadiusMax = 4f;
        internal const float HeightMax = 2f;
        internal const int MaxLabels = 24;
        internal const int ScanBudget = 256;

        /// <summary>
        /// Out-of-range values clamp to 0.5 through 4; NaN or infinity fall back to 2, so 9 gives 4
        /// and -1 gives 0.5.
        /// </summary>
        internal static float Radius(float value) => Clamp(value, 0.5f, RadiusMax, RadiusDefault);
        /// <summary>
        /// Heights clamp to 0.25 through 2, so 3 gives 2; NaN or infinity give 1.5.
        /// </summary>
        internal static float Height(float value) => Clamp(value, 0.25f, HeightMax, HeightDefault);
        /// <summary>
        /// The nearby label limit: 0 or less shows every item in range, up to 512, and larger
        /// values are held to 512.
        /// </summary>
        internal static int Labels(int value) => value <= 0 ? 512 : Math.Min(512, value);
        private static float Clamp(float value, float min, float max, float fallback) =>
            float.IsNaN(value) || float.IsInfinity(value) ? fallback : Math.Max(min, Math.Min(max, value));

        // A vertical cylinder: clamped horizontal radius and clamped vertical
        // half-height around the origin.
        internal static bool Inside(float x, float y, float z, float radius, float height) =>
            Math.Abs(y) <= Height(height) && x * x + z * z <= Radius(radius) * Radius(radius);

        internal static bool ReadColorSettings(
            object raw, out bool enabled, out float radius, out float height, out bool colored)
        {
            // Outputs are set to defaults before validation, so a rejected payload still gives
            // usable clamped values.
            enabled = colored = false;
            radius = RadiusDefault; height = HeightDefault;
            // Only a five-element v2 array with exact boxed types is accepted; a double or a v1
            // payload returns false.
            if (!(raw is object[] values) || values.Length != 5 ||
                !(values[0] is int version) || version != 2 || !(values[1] is bool on) ||
                !(values[2] is float r) || !(values[3] is float h) || !(values[4] is bool color))
                return false;
            enabled = on; radius = Radius(r); height = Height(h); colored = color; return true;
        }

        // Reads an old v1 payload, clamping its values the same way.
        internal static bool ReadSettings(object raw, out bool enabled, out float radius, out float height)
        {
            enabled = false; radius = RadiusDefault; height = HeightDefault;
            // Elements must already be boxed as int, bool, float and float; values of other
            // numeric types are rejected, not converted.
            if (!(raw is object[] values) || values.Length != 4 || !(values[0] is int version) || version != 1 ||
                !(values[1] is bool on) || !(values[2] is float r) || !(values[3] is float h)) return false;
            enabled = on; radius = Radius(r); height = Height(h); return true;
        }
    }
}
