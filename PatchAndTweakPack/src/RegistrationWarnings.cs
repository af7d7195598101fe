/*
 * Downgrades REPOLib's duplicate-valuable-name error to a warning. Apply finds REPOLib's LogError
 * and LogWarning overloads taking (object, bool), binds LogWarning to a delegate and prefixes
 * LogError. Prefix turns only exact duplicate-name messages into a warning with an added sentence,
 * passes the flag through, and returns false so the error itself is not logged.
 */
using System.Reflection;
using HarmonyLib;

namespace ValuablesPatchpack
{
    internal static class RegistrationWarnings
    {
        private static System.Action<object, bool> _warning;

        internal static bool IsDuplicateName(object message)
        {
            var text = message as string;
            // Only a string with both the exact opening and closing text counts, such as `Failed
            // to register valuable "X". A valuable prefab is already registered with the same
            // name.`; any other object or message gives false.
            return text != null && text.StartsWith(
                "Failed to register valuable \"", System.StringComparison.Ordinal) &&
                text.EndsWith("\". A valuable prefab is already registered with the same name.",
                    System.StringComparison.Ordinal);
        }

        internal static void Apply(Harmony harmony, Assembly repo)
        {
            if (repo == null || !ModuleSettings.RepoWarningsEnabled) return;
            var logger = repo.GetType("REPOLib.Logger");
            var error = logger?.GetMethod("LogError",
                BindingFlags.Public | BindingFlags.Static, null,
                new[] { typeof(object), typeof(bool) }, null);
            var warning = logger?.GetMethod("LogWarning",
                BindingFlags.Public | BindingFlags.Static, null,
                new[] { typeof(object), typeof(bool) }, null);
            // A missing overload throws rather than leaving duplicate errors silently unpatched.
            if (error == null || warning == null) throw new System.MissingMethodException("REPOLib registration logger");
            _warning = AccessTools.MethodDelegate<System.Action<object, bool>>(warning);
            harmony.Patch(error, prefix: new HarmonyMethod(
                typeof(RegistrationWarnings), nameof(Prefix)));
        }

        private static bool Prefix(object __0, bool __1)
        {
            if (!IsDuplicateName(__0)) return true;
            _warning((__0 != null ? __0.ToString() : null) + " Existing prefab retained; incoming duplicate skipped. Names and registration behavior are unchanged.", __1);
            // False suppresses the original LogError call for this message only; every other error
            // passes through.
            return false;
        }
    }
}
