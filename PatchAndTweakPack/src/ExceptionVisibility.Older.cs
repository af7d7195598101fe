/*
 * Sends exceptions that do not involve the SillyValuables mod past that mod's custom log handler,
 * straight to the handler stored in its originalHandler field. Apply resolves that handler type by
 * reflection and installs Prefix on its LogException, and Prefix uses Unrelated to decide for each
 * exception.
 */
using BepInEx.Bootstrap;
using HarmonyLib;
using Photon.Pun;
using System;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Rendering;
using LogLevel = BepInEx.Logging.LogLevel;

namespace ValuablesPatchpack
{
    internal static class ExceptionVisibility
    {
        private static FieldInfo _original;

        /// <summary>
        /// A null or empty stack trace counts as unrelated, so those exceptions are forwarded too.
        /// </summary>
        internal static bool Unrelated(string stack)
        {
            return string.IsNullOrEmpty(stack) ||
                (stack.IndexOf("SillyValuables", StringComparison.Ordinal) < 0 &&
                 stack.IndexOf("SuprimirLogsUnity", StringComparison.Ordinal) < 0);
        }

        internal static void Apply(Harmony harmony, Assembly silly)
        {
            if (silly == null || !ModuleSettings.SillyEnabled) return;
            Type custom = silly.GetType("SuprimirLogsUnity+CustomLogHandler");
            MethodInfo logException = AccessTools.DeclaredMethod(custom, "LogException");
            _original = AccessTools.Field(custom, "originalHandler");
            if (logException == null || _original == null) return;
            harmony.Patch(logException, new HarmonyMethod(typeof(ExceptionVisibility), nameof(Prefix)));
        }

        private static bool Prefix(object __instance, Exception __0, UnityEngine.Object __1)
        {
            // The reference check stops forwarding when the stored handler is this same instance,
            // which would recurse. Returning false skips the custom handler.
            if (Unrelated(__0?.StackTrace) &&
                _original.GetValue(__instance) is ILogHandler original &&
                !ReferenceEquals(original, __instance))
            {
                original.LogException(__0, __1);
                return false;
            }
            return true;
        }
    }
}
