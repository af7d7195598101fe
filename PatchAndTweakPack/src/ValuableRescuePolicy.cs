/*
 * Stateless predicates and limits for judging a valuable object: finite-number checks, readiness
 * and stillness tests, a probe depth from the object's size, evidence tests for being stuck inside
 * geometry, a storage-name matcher and an all-flags eligibility gate. No method keeps state, so
 * they can be called in any order.
 */
using System;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace ValuablesPatchpack
{
    internal static class ValuableRescuePolicy
    {
        internal const int MaxShapes = 6;
        internal const int MaxNearby = 96;
        internal const int DefaultAttempts = 24;
        internal const int MaxAttempts = 48;
        internal const int QueriesPerFrame = 16;
        internal const int MaxAtomicQueries = 16;
        internal const int InspectionQueries = 1536;
        internal const int DestinationQueries = 4096;
        internal const float SettleSeconds = 3f;
        internal const float ConfirmSeconds = 0.75f;
        internal const float LiftContact = 0.012f;

        private static readonly string[] StorageWords = {
            "safe", "wallsafe", "lockbox", "fridge", "refrigerator", "freezer",
            "locker", "cabinet", "cupboard", "drawer", "wardrobe", "chest", "coffer"
        };

        internal static bool Finite(float number)
        {
            return !float.IsNaN(number) && !float.IsInfinity(number);
        }

        /// <summary>
        /// Requires a priced object whose original and current values are both finite and above
        /// zero.
        /// </summary>
        internal static bool ValueReady(bool priced, float original, float current)
        {
            return priced && Finite(original) && Finite(current)
                && original > 0f && current > 0f;
        }

        /// <summary>
        /// Both inputs are squared, so this accepts a distance of up to 2 and a speed of up to 0.2;
        /// NaN, infinite or negative inputs fail.
        /// </summary>
        internal static bool Stationary(float metresSquared, float speedSquared)
        {
            return Finite(metresSquared) && Finite(speedSquared)
                && metresSquared >= 0f && speedSquared >= 0f
                && metresSquared <= 4f && speedSquared <= 0.04f;
        }

        /// <summary>
        /// The depth is 35% of the smallest half extent, clamped to the range 0.025 to 0.25: a half
        /// extent of 0.4 gives 0.14, 0.05 gives 0.025 and 1 gives 0.25.
        /// </summary>
        internal static float Depth(float smallestHalfExtent)
        {
            return Math.Max(0.025f, Math.Min(0.25f, smallestHalfExtent * 0.35f));
        }

        // Ambiguous bounds are never embedded evidence.
        internal static bool Embedded(
            int shapes, int deeplyBlockedShapes, int reachableViews, bool liftBlocked, bool ambiguous)
        {
            // Also needs between one and MaxShapes shapes, at least one of them deeply blocked, at
            // least one reachable view and a blocked lift.
            return !ambiguous && shapes > 0 && shapes <= MaxShapes
                && deeplyBlockedShapes > 0 && reachableViews >= 1
                && liftBlocked;
        }

        internal static bool LiftCollision(float lowestDepth, float nextDepth, bool final)
        {
            // A hit counts only when the next depth passes the contact tolerance and one of three
            // things holds: this is the final step, the lowest depth was still within tolerance,
            // or the next depth exceeds the lowest by more than the tolerance. For example, lowest
            // 0.05 and next 0.055 on a non-final step give false.
            return nextDepth > LiftContact
                && (final || lowestDepth <= LiftContact || nextDepth > lowestDepth + LiftContact);
        }

        // Boundary-safe name matching; a camel-case word boundary also qualifies.
        internal static bool StorageName(string name)
        {
            // The name must not be null. KitchenDrawer matches because lowercase n is followed by
            // uppercase D and the word ends the string. Safety does not match, because the letter
            // t follows the match with no case change, and the scan then resumes after that
            // occurrence.
            foreach (string word in StorageWords)
            {
                int end;
                for (int offset = 0; offset < name.Length; offset = end)
                {
                    int index = name.IndexOf(word, offset,
                        StringComparison.OrdinalIgnoreCase);
                    if (index < 0)
                        break;
                    end = index + word.Length;
                    if ((index == 0 || !char.IsLetter(name[index - 1])
                        || (char.IsLower(name[index - 1]) && char.IsUpper(name[index])))
                        && (end == name.Length || !char.IsLetter(name[end])
                        || (char.IsLower(name[end - 1]) && char.IsUpper(name[end]))))
                        return true;
                }
            }
            return false;
        }

        internal static bool Eligible(
            bool enabled, bool authority, bool sameGeneration, bool grabbedBefore,
            bool grabbedNow, bool discovered, bool committed, bool kinematic,
            bool hasJoints, bool puzzleControlled)
        {
            // Every gate must pass: enabled, with authority and in the same generation, and none
            // of grabbed before or now, discovered, committed, kinematic, jointed or
            // puzzle-controlled.
            return enabled && authority && sameGeneration && !grabbedBefore
                && !grabbedNow && !discovered && !committed && !kinematic
                && !hasJoints && !puzzleControlled;
        }
    }

}
