/*
 * Patches PhysGrabCart so carts without an assigned ValueScreen still start and count cargo. A
 * Start prefix adopts the only child ValueScreen when exactly one exists. Otherwise it records the
 * cart's owner in a weak table and logs once per owner and object name. A transpiler redirects the
 * single ValueScreen.UpdateValue call in ObjectsInCart to Display, passing the cart as an extra
 * argument. Display then skips the update only for recorded carts whose owner is still enabled.
 * Apply stores the Minecraft flag and logger that StartPrefix reads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using HarmonyLib;

namespace ValuablesPatchpack
{
    /// <summary>
    /// Some modded carts carry no assigned value screen. Adopt a single child
    /// screen when there is one; otherwise skip only the display update so the
    /// native cargo counting keeps working.
    /// </summary>
    internal static class CartDisplayCompat
    {
        internal static void Apply(Harmony harmony, bool minecraft, Action<string> log)
        {
            // Stored before patching so StartPrefix sees them on the first cart that starts.
            _minecraft = minecraft;
            _log = log;
            // Type.EmptyTypes selects the parameterless Start declared on PhysGrabCart itself.
            var original = AccessTools.DeclaredMethod(typeof(PhysGrabCart), "Start", Type.EmptyTypes);
            harmony.Patch(original,
                prefix: new HarmonyMethod(typeof(CartDisplayCompat), nameof(StartPrefix)));
            var update = AccessTools.DeclaredMethod(typeof(PhysGrabCart), "ObjectsInCart", Type.EmptyTypes);
            harmony.Patch(update,
                transpiler: new HarmonyMethod(typeof(CartDisplayCompat), nameof(Transpile)));
        }

        internal static void StartPrefix(PhysGrabCart __instance)
        {
            // Carts that already have a screen are left as they are; only unassigned ones go on.
            if (__instance == null || __instance.valueScreen != null) return;
            // The owner comes from an ItemVisualSource on the cart or a parent, and is null when
            // there is none.
            string owner = __instance.GetComponentInParent<ItemVisualSource>()?.Owner;
            // With the Minecraft flag on, the minecart prefab and its spawned clone are attributed
            // to the stronghold level even without an ItemVisualSource.
            if (owner == null && _minecraft &&
                (__instance.gameObject.name == "Item Minecart" ||
                 __instance.gameObject.name == "Item Minecart(Clone)"))
                owner = "MinecraftStrongholdLevel";
            // Carts with no owner, the excluded mod id or a disabled owner are never recorded, so
            // Display does not skip their update.
            if (owner == null || owner == "rpgmod.semibotrpg" || !ModuleSettings.EnabledFor(owner)) return;
            // The true argument includes inactive children in the search.
            var screens = __instance.GetComponentsInChildren<ValueScreen>(true);
            // Exactly one candidate is adopted; zero or several are ambiguous and fall through to
            // the skip policy.
            if (screens.Length == 1) { __instance.valueScreen = screens[0]; return; }
            // GetValue creates the Policy on first access, and the weak table does not keep
            // destroyed carts alive.
            Missing.GetValue(__instance, _ => new Policy()).Owner = owner;
            // HashSet.Add returns false for a key already seen, so each owner and object name pair
            // is logged once; two carts named X(Clone) from one owner produce one line.
            if (Reported.Add(owner + "|" + __instance.gameObject.name))
                _log?.Invoke("[" + owner + "] " + __instance.gameObject.name +
                    ": no unambiguous cart ValueScreen; keep native cargo counting/physics and omit only the unassigned display update.");
        }

        internal static void Display(ValueScreen screen, int value, PhysGrabCart cart)
        {
            // The owner setting is rechecked at call time, so disabling that module stops the skip
            // for carts already recorded.
            if (screen == null && cart != null && Missing.TryGetValue(cart, out var policy) &&
                ModuleSettings.EnabledFor(policy.Owner))
                return;
            screen.UpdateValue(value);
        }

        internal static IEnumerable<CodeInstruction> Transpile(
            IEnumerable<CodeInstruction> instructions)
        {
            // The instructions are materialized into a list so the call can be found, rewritten in
            // place and preceded by an inserted instruction.
            var code = instructions.ToList();
            var target = AccessTools.DeclaredMethod(typeof(ValueScreen), "UpdateValue", new[] { typeof(int) });
            var sites = code.Where(i => i.opcode == OpCodes.Callvirt && Equals(i.operand, target)).ToList();
            // Anything other than a single matching call outside exception blocks leaves the
            // method unchanged.
            if (sites.Count != 1 || sites[0].blocks.Count != 0) return code;
            int index = code.IndexOf(sites[0]);
            // The stack already holds the screen and value; argument 0 (the cart instance)
            // supplies the third parameter Display expects.
            var load = new CodeInstruction(OpCodes.Ldarg_0);
            // Labels move to the inserted load so branches that targeted the call now land before
            // the extra argument.
            sites[0].MoveLabelsTo(load);
            // Display is static, so callvirt becomes a plain call.
            sites[0].opcode = OpCodes.Call;
            sites[0].operand = AccessTools.DeclaredMethod(typeof(CartDisplayCompat), nameof(Display));
            code.Insert(index, load);
            return code;
        }

        private sealed class Policy { internal string Owner; }
        /// <summary>
        /// Carts listed here have their display update skipped while their owner is enabled.
        /// </summary>
        private static readonly ConditionalWeakTable<PhysGrabCart, Policy> Missing = new ConditionalWeakTable<PhysGrabCart, Policy>();
        private static readonly HashSet<string> Reported = new HashSet<string>();
        private static bool _minecraft;
        private static Action<string> _log;
    }
}
