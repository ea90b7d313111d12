/*
 * Decides whether a given cloak may be fused into a mantle, and returns a readable reason when it
 * may not. The number of fused cloaks a table level allows comes from
 * GetMaxSourceCloaksForStationLevel, and both CanFuse overloads use it. The first overload checks
 * cloaks against FusionDefinitions. The second checks them against a list passed in by the caller
 * and caps the limit with another value passed in.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace OdinsMantle
{
    internal static class FusionRules
    {
        internal static int GetMaxSourceCloaksForStationLevel(int stationLevel)
        {
            if (stationLevel < FusionDefinitions.FirstFusionStationLevel)
                return 0;

            // The table level is also the number of cloaks allowed, capped at the overall maximum;
            // for example, level 3 with a maximum of 5 allows 3.
            return Math.Min(stationLevel, FusionDefinitions.MaximumFusedCloaks);
        }

        /// <summary>
        /// The checks run in a fixed order, and the first failure sets the reason: mantle present,
        /// prefab name present, a definition exists and is enabled, table level, not already fused,
        /// and limit not reached.
        /// </summary>
        internal static bool CanFuse(ItemDrop.ItemData mantle, string incomingCloakPrefab, int stationLevel, out string reason)
        {
            reason = string.Empty;
            if (mantle == null)
            {
                reason = "Odin's Mantle is missing.";
                return false;
            }

            if (string.IsNullOrWhiteSpace(incomingCloakPrefab))
            {
                reason = "The incoming cloak could not be identified.";
                return false;
            }

            FusionDefinition incomingDefinition = FusionDefinitions.FindByPrefab(incomingCloakPrefab);
            if (incomingDefinition == null)
            {
                reason = "This cloak has no fusion definition.";
                return false;
            }

            if (!incomingDefinition.EnabledForFusion)
            {
                reason = "Fusion for this cloak is not enabled yet.";
                return false;
            }

            if (stationLevel < FusionDefinitions.FirstFusionStationLevel)
            {
                reason = "Upgrade the Galdr Table to level 2 before fusing cloaks.";
                return false;
            }

            List<string> sources = FusionData.GetSources(mantle);
            // Duplicates are compared ignoring case, so a name that differs only in capitals still
            // counts as already fused.
            if (sources.Contains(incomingCloakPrefab, StringComparer.OrdinalIgnoreCase))
            {
                reason = "This cloak has already been fused into Odin's Mantle.";
                return false;
            }

            int allowed = GetMaxSourceCloaksForStationLevel(stationLevel);
            if (allowed < 1)
            {
                reason = "Cloak fusion is unavailable at this Galdr Table level.";
                return false;
            }

            // sources.Count is the number already fused; with 2 fused and 2 allowed, a third cloak
            // is refused until the table level rises.
            if (sources.Count >= allowed)
            {
                reason = "Odin's Mantle has reached its fusion limit for this Galdr Table level.";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Here eligibility comes from the caller's list of prefab names instead of
        /// FusionDefinitions; a null list or a name missing from it is refused.
        /// </summary>
        internal static bool CanFuse(ItemDrop.ItemData mantle, string incomingCloakPrefab, int stationLevel, int requiredStationLevel, int maxSourceCloaks, IEnumerable<string> eligibleCloakPrefabs, out string reason)
        {
            reason = string.Empty;
            if (mantle == null)
            {
                reason = "Odin's Mantle is missing.";
                return false;
            }

            if (stationLevel < FusionDefinitions.FirstFusionStationLevel)
            {
                reason = "Upgrade the Galdr Table to level 2 before fusing cloaks.";
                return false;
            }

            if (string.IsNullOrWhiteSpace(incomingCloakPrefab) || eligibleCloakPrefabs == null || !eligibleCloakPrefabs.Any(p => string.Equals(p, incomingCloakPrefab, StringComparison.OrdinalIgnoreCase)))
            {
                reason = "This cloak cannot be fused into Odin's Mantle.";
                return false;
            }

            List<string> sources = FusionData.GetSources(mantle);
            if (sources.Contains(incomingCloakPrefab, StringComparer.OrdinalIgnoreCase))
            {
                reason = "This cloak has already been fused into Odin's Mantle.";
                return false;
            }

            // The stricter of the two limits applies; for example, table level 4 with
            // maxSourceCloaks 2 allows 2.
            int allowed = Math.Min(GetMaxSourceCloaksForStationLevel(stationLevel), maxSourceCloaks);
            if (allowed < 1 || sources.Count >= allowed)
            {
                reason = "Odin's Mantle has reached its fusion limit for this Galdr Table level.";
                return false;
            }

            return true;
        }
    }
}
