/*
 * Carries out a fusion on the player's inventory. It records the source cape's prefab name on the
 * mantle and then removes the cape. First it checks the items themselves: both selected, not the
 * same item, the mantle's prefab, and both still in the inventory. Then it applies the FusionRules
 * checks. A copy of the mantle's custom data is taken first so that a failure partway can put it
 * back. GetPrefabName is the shared way to identify items by prefab, and the window uses it too.
 */
using System;
using System.Collections.Generic;

namespace OdinsMantle
{
    internal static class FusionTransaction
    {
        internal static bool TryFuse(Inventory inventory, ItemDrop.ItemData mantle, ItemDrop.ItemData sourceCape, int stationLevel, out string reason)
        {
            reason = string.Empty;
            if (inventory == null)
            {
                reason = "Player inventory is unavailable.";
                return false;
            }

            if (mantle == null || sourceCape == null)
            {
                reason = "Select both Odin's Mantle and a source cape.";
                return false;
            }

            // The same item selected as both mantle and source is refused before any other check.
            if (mantle == sourceCape)
            {
                reason = "Odin's Mantle cannot be used as its own source cape.";
                return false;
            }

            if (!IsPrefab(mantle, "OdinsMantle"))
            {
                reason = "The selected mantle item could not be verified.";
                return false;
            }

            string incomingPrefab = GetPrefabName(sourceCape);
            if (string.IsNullOrWhiteSpace(incomingPrefab))
            {
                reason = "The selected source cape could not be identified.";
                return false;
            }

            // Checks by object reference, so items selected earlier that have since been dropped
            // or moved out are refused.
            if (!inventory.GetAllItems().Contains(mantle) || !inventory.GetAllItems().Contains(sourceCape))
            {
                reason = "The selected items must both be in your inventory.";
                return false;
            }

            if (!FusionRules.CanFuse(mantle, incomingPrefab, stationLevel, out reason))
                return false;

            // A copy of the entries, taken before any change, so a failure below can restore the
            // mantle's data.
            Dictionary<string, string> originalData = mantle.m_customData == null
                ? null
                : new Dictionary<string, string>(mantle.m_customData);

            try
            {
                // The source is recorded on the mantle before the cape is removed; if removal
                // throws, the catch below restores the mantle data.
                FusionData.AddSources(mantle, new[] { incomingPrefab });
                inventory.RemoveItem(sourceCape);
                return true;
            }
            catch (Exception ex)
            {
                // Restores the entries in the mantle's own dictionary; a mantle that had no data
                // is left with an empty dictionary instead of null.
                if (mantle.m_customData == null)
                    mantle.m_customData = new Dictionary<string, string>();
                else
                    mantle.m_customData.Clear();

                if (originalData != null)
                {
                    foreach (var entry in originalData)
                        mantle.m_customData[entry.Key] = entry.Value;
                }

                reason = "Fusion failed and the mantle data was restored: " + ex.Message;
                return false;
            }
        }

        internal static string GetPrefabName(ItemDrop.ItemData item)
        {
            // An item with no drop prefab gives an empty string, which callers treat as an
            // unidentified item.
            if (item == null || item.m_dropPrefab == null)
                return string.Empty;
            return item.m_dropPrefab.name.Replace("(Clone)", "").Trim();
        }

        internal static bool IsPrefab(ItemDrop.ItemData item, string expectedPrefab)
        {
            return string.Equals(GetPrefabName(item), expectedPrefab, StringComparison.OrdinalIgnoreCase);
        }
    }
}
