using System;
using System.Collections.Generic;

namespace ValuablesPatchpack;

// Which valuables count as weapons, and how they are removed from a list or replaced.
internal static class WeaponValuablePolicy
{
    internal const int None = 0;
    internal const int Melee = 1;
    internal const int Gun = 2;

    internal static bool Blocked(int kind, bool enabled, bool guns) =>
        enabled && ((kind & Melee) != 0 || guns && (kind & Gun) != 0);

    internal static int Filter<T>(List<T> list, Func<T, bool> blocked)
    {
        if (list == null || list.Count == 0) return 0;
        return list.RemoveAll(entry => entry != null && blocked(entry));
    }

    // Eight random picks first, then a walk over every candidate from a random start.
    internal static T Replacement<T>(IList<T> candidates, Func<T, bool> blocked, Func<int, int> random) where T : class
    {
        if (candidates == null || candidates.Count == 0) return null;
        for (var attempt = 0; attempt < 8; attempt++)
        {
            var pick = candidates[random(candidates.Count)];
            if (pick != null && !blocked(pick)) return pick;
        }
        var start = random(candidates.Count);
        for (var step = 0; step < candidates.Count; step++)
        {
            var pick = candidates[(start + step) % candidates.Count];
            if (pick != null && !blocked(pick)) return pick;
        }
        return null;
    }
}
