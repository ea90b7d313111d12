/*
 * Gives the fused mantle its description text and patches every string-returning
 * ItemData.GetTooltip so that fused mantles show the list of fused cloaks and their capabilities.
 * When the mantle has the armor bonus, the shown armor value is also rewritten. Initialize must
 * run once to install the Harmony postfix. After that, TooltipPostfix calls Build for each tooltip
 * of a fused "OdinsMantle" item.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace OdinsMantle
{
    internal static class MantleDescription
    {
        internal const string BaseDescription =
            "A cloak worthy of one who would walk among the gods.";

        private const string TooltipMarker =
            "\n\nFused cloaks:";

        internal static string Build(ItemDrop.ItemData mantle)
        {
            // With no fused sources the plain base text is returned. Otherwise each source prefab
            // is shown by its definition's Name, or by the raw prefab string if no definition is
            // found.
            List<string> sources = FusionData.GetSources(mantle);

            if (sources.Count == 0)
            {
                return BaseDescription;
            }

            MantleEffect effect = FusionEffectResolver.Resolve(mantle);
            IEnumerable<string> names = sources.Select(source =>
            {
                FusionDefinition def = FusionDefinitions.FindByPrefab(source);
                return def != null ? def.Name : source;
            });
            var lines = new List<string>
            {
                "Fused cloaks: " + string.Join(", ", names),
                "Fused capabilities:"
            };
            lines.AddRange(FusionEffectResolver.DescribeEffects(effect));
            // The result starts with "Fused cloaks:", so once TooltipPostfix prefixes it with a
            // blank line it contains TooltipMarker.
            return string.Join("\n", lines);
        }

        internal static void Initialize()
        {
            var tooltipHarmony = new Harmony("com.odinsmantle.valheim.itemtooltip");
            MethodInfo postfix = typeof(MantleDescription).GetMethod(
                nameof(TooltipPostfix),
                BindingFlags.Static | BindingFlags.NonPublic);
            int patchedMethods = 0;

            // Overloads are chosen by name and string return type, and both public and non-public
            // instance methods are searched.
            foreach (MethodInfo method in typeof(ItemDrop.ItemData).GetMethods(
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (method.Name != "GetTooltip"
                    || method.ReturnType != typeof(string))
                {
                    continue;
                }

                tooltipHarmony.Patch(method, postfix: new HarmonyMethod(postfix));
                patchedMethods++;
                Debug.Log(
                    "[OdinsMantle][TooltipDiag] Patched ItemData method: "
                    + method);
            }

            Debug.Log(
                "[OdinsMantle][TooltipDiag] Tooltip patch initialized on "
                + patchedMethods
                + " ItemData.GetTooltip method(s).");

            // Zero matches only produces a warning, so the mod keeps loading without tooltip text.
            if (patchedMethods == 0)
            {
                Debug.LogWarning(
                    "[OdinsMantle] Could not find ItemData.GetTooltip(); "
                    + "fused capabilities will not appear in item tooltips.");
            }
        }

        // ItemData has multiple GetTooltip overloads. Patch all string-returning
        // versions so this mod works across Valheim builds without relying on
        // a fragile fully-qualified method name.
        private static void TooltipPostfix(
            ItemDrop.ItemData __instance,
            ref string __result)
        {
            // Items that are not the OdinsMantle prefab, or that have no fused sources, keep the
            // tooltip unchanged.
            if (!FusionTransaction.IsPrefab(__instance, "OdinsMantle"))
            {
                return;
            }

            if (FusionData.GetSources(__instance).Count == 0)
            {
                return;
            }


            string tooltip = __result ?? string.Empty;
            // The marker is checked on the incoming text so the fusion block is not appended a
            // second time if another patched overload already added it.
            bool alreadyHasFusionText = tooltip.Contains(TooltipMarker);

            if (FusionEffectResolver.HasEffect(__instance, MantleEffect.ArmorBonus))
            {
                // Armor shown is base + (quality − 1) × per-level + 11, with quality floored at 1.
                // For base 1, quality 3 and per-level 1 this gives 1 + 2 + 11 = 14.
                float displayedArmor = __instance.m_shared.m_armor
                    + Math.Max(0, __instance.m_quality - 1)
                        * __instance.m_shared.m_armorPerLevel
                    + 11f;
                int replacements = 0;

                // Only the number between the $item_armor color tag and </color> is replaced, and
                // the tags are kept from groups 1 and 2. The match is case-insensitive through
                // (?i), and it is bounded by a 100 ms timeout.
                tooltip = System.Text.RegularExpressions.Regex.Replace(
                    tooltip,
                    @"(?i)(\$item_armor\s*:\s*<color=[^>]+>)[0-9]+(?:\.[0-9]+)?(</color>)",
                    match => {
                        replacements++;
                        return match.Groups[1].Value
                            + displayedArmor.ToString("0.##")
                            + match.Groups[2].Value;
                    },
                    System.Text.RegularExpressions.RegexOptions.None,
                    TimeSpan.FromMilliseconds(100));
                Debug.Log(
                    "[OdinsMantle][TooltipDiag] Armor token replacement: quality="
                    + __instance.m_quality
                    + "; baseArmor="
                    + __instance.m_shared.m_armor
                    + "; armorPerLevel="
                    + __instance.m_shared.m_armorPerLevel
                    + "; targetDisplayArmor="
                    + displayedArmor.ToString("0.##")
                    + "; replacements="
                    + replacements
                    + "; tokenFound="
                    + tooltip.Contains("$item_armor:"));

                // The preview is capped at 500 characters, and newlines are escaped so it fits on
                // one log line.
                if (replacements == 0)
                {
                    Debug.LogWarning(
                        "[OdinsMantle][TooltipDiag] No $item_armor tooltip token matched. Tooltip preview: "
                        + tooltip.Substring(
                            0,
                            Math.Min(500, tooltip.Length))
                            .Replace("\n", "\\n"));
                }
            }

            if (!alreadyHasFusionText)
            {
                // Build is only reached with at least one source, so its fused text is what gets
                // appended here, not the base description.
                string description = Build(__instance);
                if (!string.IsNullOrWhiteSpace(description))
                {
                    tooltip += "\n\n" + description;
                }
            }
            // This is written back even when only the armor value changed.
            __result = tooltip;
        }
    }
}
