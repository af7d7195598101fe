/*
 * Number rules for per-item tuning. They clamp hold, offset, damage, drain and audio-reduction
 * values, scale damage and battery drain, and validate a shared policy bundle. Read accepts a
 * bundle only if every entry already equals what these same clamps would produce. Any entry
 * outside the local limits rejects the whole bundle.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ValuablesPatchpack;

internal static class ItemTuningPolicy
{
    internal const int MaximumOverrides = 256;
    internal const float MaximumDamage = 100f;
    internal const float MaximumDrain = 20f;
    internal const float MaximumHold = 2f;
    internal const float MaximumOffset = 2f;
    /// <summary>
    /// NaN or infinity give the fallback; anything else ends up in 0..maximum. For example,
    /// Clamp(150, 100, 1) is 100 and Clamp(-3, 100, 1) is 0.
    /// </summary>
    internal static float Clamp(float value, float maximum, float fallback)
    {
        return float.IsNaN(value) || float.IsInfinity(value) ? fallback : Math.Max(0f, Math.Min(maximum, value));
    }

    /// <summary>
    /// Zero, negative or non-finite values mean off (0). Other values land in 0.2..2, so 0.05
    /// becomes 0.2 and 5 becomes 2.
    /// </summary>
    internal static float Hold(float value)
    {
        return value <= 0f || float.IsNaN(value) || float.IsInfinity(value)
            ? 0f
            : Math.Max(0.2f, Clamp(value, MaximumHold, 0f));
    }

    internal static float Offset(float value)
    {
        return !float.IsNaN(value) && !float.IsInfinity(value)
            ? Math.Max(-MaximumOffset, Math.Min(MaximumOffset, value))
            : 0f;
    }

    /// <summary>
    /// Mind the argument order: up maps to y and forward maps to z, in Unity's axis convention.
    /// </summary>
    internal static void LocalOffset(float right, float forward, float up, out float x, out float y, out float z)
    {
        x = Offset(right);
        y = Offset(up);
        z = Offset(forward);
    }
    /// <summary>
    /// The reduction is a percentage clamped to 0..100. 25 gives a factor of 0.75, and 150 gives 0.
    /// </summary>
    internal static float Volume(int reduction)
    {
        return 1f - Math.Max(0, Math.Min(100, reduction)) / 100f;
    }

    internal static float Rate(float amount, float multiplier)
    {
        // Non-positive amounts pass through unscaled. At a multiplier of 3, 0.5 becomes 1.5.
        return amount <= 0f ? amount : amount * Clamp(multiplier, MaximumDrain, 1f);
    }

    /// <summary>
    /// Gives the life left after one bar's cost under the drain multiplier. With life 100, 4 bars
    /// and cost 1, the raw result is 75; at multiplier 2, Drain gives 100 - 25 * 2 = 50. Zero bars
    /// or zero cost leave life unchanged.
    /// </summary>
    internal static float FullBarLife(float life, int bars, int cost, float multiplier)
    {
        return bars <= 0 || cost <= 0
            ? life
            : Math.Max(0f, Drain(life, life - cost * (100f / bars), multiplier));
    }
    /// <summary>
    /// With value 10 and multiplier 1.25, the product 12.5 rounds away from zero to 13. The result
    /// is capped at one million before the cast so it cannot overflow an int. Non-positive values
    /// and a scale of exactly 1 pass through unchanged.
    /// </summary>
    internal static int Damage(int value, float multiplier)
    {
        var scale = Clamp(multiplier, MaximumDamage, 1f);
        return value <= 0 || scale == 1f
            ? value
            : (int)Math.Min(1000000.0, Math.Round((double)value * scale, MidpointRounding.AwayFromZero));
    }

    /// <summary>
    /// Only a loss is scaled: the drop from before to requested is multiplied, taken off before,
    /// and floored at 0. For example, 80 to 70 at 1.5 gives 65. Gains, equal values and non-finite
    /// inputs return requested as is.
    /// </summary>
    internal static float Drain(float before, float requested, float multiplier)
    {
        var scale = Clamp(multiplier, MaximumDrain, 1f);
        return scale == 1f || float.IsNaN(before) || float.IsInfinity(before) || float.IsNaN(requested)
            || float.IsInfinity(requested) || requested >= before
            ? requested
            : Math.Max(0f, before - (before - requested) * scale);
    }

    /// <summary>
    /// Accepts exactly 16 characters of lowercase hex; uppercase letters fail.
    /// </summary>
    internal static bool IsId(string id)
    {
        if (id == null || id.Length != 16)
            return false;
        foreach (var c in id)
            if (c < '0' || c > '9')
                if (c < 'a' || c > 'f')
                    return false;
        return true;
    }

    /// <summary>
    /// Any invalid or duplicate id empties the whole set rather than leaving a partial one. A value
    /// that is not a string array, or holds more than 256 entries, also yields an empty set.
    /// </summary>
    internal static HashSet<string> ReadMuzzles(object raw)
    {
        var result = new HashSet<string>(StringComparer.Ordinal);
        if (!(raw is string[] values) || values.Length > MaximumOverrides)
            return result;
        foreach (var value in values)
            if (!IsId(value) || !result.Add(value))
            {
                result.Clear();
                break;
            }
        return result;
    }
    internal static bool Read(object raw, out Dictionary<string, Shared> policy)
    {
        policy = null;
        if (!(raw is object[] bundle))
            return false;
        // Version 1 bundles have 5 slots: version, ids, holds, damages and drains. Version 2 adds
        // x, y and z offsets and an audio reduction, for 9 slots. The slot count must match the
        // version, and every array must match ids in length.
        var version = bundle.Length == 5 || bundle.Length == 9 ? bundle[0] as int? : null;
        if (!(version == 1 && bundle.Length == 5 || version == 2 && bundle.Length == 9)
            || !(bundle[1] is string[] ids && bundle[2] is float[] holds && bundle[3] is float[] damages
                && bundle[4] is float[] drains && ids.Length <= MaximumOverrides
                && holds.Length == ids.Length && damages.Length == ids.Length && drains.Length == ids.Length))
            return false;
        float[] x = null, y = null, z = null;
        int[] audio = null;
        if (version == 2)
        {
            if (!(bundle[5] is float[] ox && bundle[6] is float[] oy && bundle[7] is float[] oz && bundle[8] is int[] ad
                && ox.Length == ids.Length && oy.Length == ids.Length && oz.Length == ids.Length && ad.Length == ids.Length))
                return false;
            x = ox;
            y = oy;
            z = oz;
            audio = ad;
        }
        var result = new Dictionary<string, Shared>();
        for (var i = 0; i < ids.Length; i++)
        {
            // Each value must already equal its clamped form, so an out-of-range value rejects the
            // bundle instead of being clamped. The -1 fallback never equals the input, so NaN and
            // infinity fail too. A hold of 0 (off) passes, but a hold between 0 and 0.2 fails.
            if (!IsId(ids[i]) || result.ContainsKey(ids[i])
                || Hold(holds[i]) != holds[i]
                || Clamp(damages[i], MaximumDamage, -1f) != damages[i]
                || Clamp(drains[i], MaximumDrain, -1f) != drains[i])
                return false;
            if (version == 2)
            {
                if (Offset(x[i]) != x[i] || Offset(y[i]) != y[i] || Offset(z[i]) != z[i]
                    || audio[i] < 0 || audio[i] > 100)
                    return false;
            }
            result.Add(ids[i], new Shared
            {
                Hold = holds[i],
                Damage = damages[i],
                Drain = drains[i],
                X = x != null ? x[i] : 0f,
                Y = y != null ? y[i] : 0f,
                Z = z != null ? z[i] : 0f,
                AudioReduction = audio != null ? audio[i] : 0
            });
        }
        // Assigned only after every entry passes, so on any failure the caller gets null.
        policy = result;
        return true;
    }

    /// <summary>
    /// By default the damage and drain multipliers are 1, which leaves them unchanged. Hold,
    /// offsets and audio reduction default to zero.
    /// </summary>
    internal sealed class Shared
    {
        internal float Hold, X, Y, Z;
        internal int AudioReduction;
        internal float Damage = 1f, Drain = 1f;
    }
}
