/*
 * Turns the source names stored on a mantle into the MantleEffect flags it grants, and into text
 * lines for display. Resolve starts from built-in frost resistance and ORs in each known cape's
 * flags. It then applies two overrides: the armor bonus is kept only when Ashen or Moose is a
 * source, and Asksvin clears fire weakness. ResolvePreview runs the same logic with one extra
 * cloak added. The remaining helpers read the stored sources or the resolved flags to give stamina
 * multipliers and flag checks.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace OdinsMantle;

internal static class FusionEffectResolver
{
    internal static MantleEffect Resolve(ItemDrop.ItemData? mantle)
    {
        return mantle is null ? MantleEffect.None : Resolve(FusionData.GetSources(mantle));
    }

    internal static MantleEffect Resolve(IEnumerable<string?> sourcePrefabs)
    {
        // Every Odin's Mantle always provides frost resistance, even if all capes are removed.
        MantleEffect effects = MantleEffect.FrostResistance;
        bool includesAsksvin = false;
        bool includesArmorBonusCape = false;

        if (sourcePrefabs is not null)
        {
            foreach (string? source in sourcePrefabs)
            {
                if (string.IsNullOrWhiteSpace(source))
                {
                    continue;
                }

                // A name with no definition adds no flags here, but it still goes through the
                // Asksvin and armor-bonus checks below.
                FusionDefinition? definition = FusionDefinitions.FindByPrefab(source);
                if (definition is not null)
                {
                    effects |= definition.Effects;
                }

                if (string.Equals(source, "CapeAsksvin", StringComparison.OrdinalIgnoreCase))
                {
                    includesAsksvin = true;
                }

                if (IsSharedArmorBonusSource(source))
                {
                    includesArmorBonusCape = true;
                }
            }
        }

        // ArmorBonus is recomputed from the source names rather than taken from the ORed flags, so
        // it is present exactly when CapeAsh or CapeDeepNorth is a source. Because it is a single
        // flag, having both capes sets it once, which keeps the bonus shared and non-stacking.
        if (includesArmorBonusCape)
        {
            effects |= MantleEffect.ArmorBonus;
        }
        else
        {
            effects &= ~MantleEffect.ArmorBonus;
        }

        // Asksvin removes Feather Cape's fire weakness, so ordering has no effect.
        if (includesAsksvin)
        {
            effects &= ~MantleEffect.FireWeakness;
        }

        return effects;
    }

    /// <summary>
    /// The stored custom data is left untouched, since GetSources returns a new list and only that
    /// list receives the incoming prefab. For example, stored [CapeFeather] with incoming
    /// CapeAsksvin resolves to FrostResistance, FeatherFall and WildRun, with FireWeakness cleared.
    /// </summary>
    internal static MantleEffect ResolvePreview(ItemDrop.ItemData? mantle, string? incomingCloakPrefab)
    {
        List<string> currentSources = mantle is null ? new List<string>() : FusionData.GetSources(mantle);

        if (!string.IsNullOrWhiteSpace(incomingCloakPrefab) &&
            !currentSources.Contains(incomingCloakPrefab!, StringComparer.OrdinalIgnoreCase))
        {
            currentSources.Add(incomingCloakPrefab!);
        }

        return Resolve(currentSources);
    }

    internal static bool IsSharedArmorBonusSource(string? sourcePrefab)
    {
        return string.Equals(sourcePrefab, "CapeAsh", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(sourcePrefab, "CapeDeepNorth", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Picks the single strongest multiplier instead of multiplying them together. A mantle with
    /// both CapeAsh and CapeDeepNorth gets 0.8, not 0.9 × 0.8 = 0.72. It reads the source names
    /// directly rather than the resolved flags.
    /// </summary>
    internal static float GetAttackStaminaMultiplier(ItemDrop.ItemData? mantle)
    {
        List<string> sources = mantle is null ? new List<string>() : FusionData.GetSources(mantle);

        if (sources.Any(source => string.Equals(source, "CapeDeepNorth", StringComparison.OrdinalIgnoreCase)))
        {
            return 0.8f; // Moose Cape's stronger -20% attack stamina usage.
        }

        if (sources.Any(source => string.Equals(source, "CapeAsh", StringComparison.OrdinalIgnoreCase)))
        {
            return 0.9f; // Ashen Cape's -10% attack stamina usage.
        }

        return 1f;
    }

    internal static bool HasMooseRunStaminaBenefit(ItemDrop.ItemData? mantle)
    {
        // Depends on Resolve, and in Paths only the Moose Cape entry sets RunStaminaBenefit.
        return mantle is not null && Resolve(mantle).HasFlag(MantleEffect.RunStaminaBenefit);
    }

    internal static bool HasEffect(ItemDrop.ItemData? mantle, MantleEffect effect)
    {
        // Requires every bit of the given mask to be set. For example, ArmorBonus | WildRun is
        // true only when both flags are present.
        return (Resolve(mantle) & effect) == effect;
    }

    internal static List<string> DescribeEffects(MantleEffect effects)
    {
        List<string> descriptions = new();
        if ((effects & MantleEffect.FrostResistance) != 0)
        {
            descriptions.Add("Frost resistance: Built in");
        }

        if ((effects & MantleEffect.FeatherFall) != 0)
        {
            descriptions.Add("Feather fall: Enabled");
        }

        if ((effects & MantleEffect.WildRun) != 0)
        {
            descriptions.Add("Wild Run: Enabled");
        }

        if ((effects & MantleEffect.ArmorBonus) != 0)
        {
            descriptions.Add("Shared armor bonus: +11 armor (Ashen or Moose; non-stacking)");
        }

        // The attack stamina line is chosen from the run and block flags. RunStaminaBenefit
        // (Moose) shows -20% and takes precedence; otherwise BlockStaminaBenefit (Ashen) shows
        // -10%. This is the same priority GetAttackStaminaMultiplier uses with source names.
        bool hasRunStaminaBenefit = (effects & MantleEffect.RunStaminaBenefit) != 0;
        bool hasBlockStaminaBenefit = (effects & MantleEffect.BlockStaminaBenefit) != 0;
        if (hasRunStaminaBenefit)
        {
            descriptions.Add("Attack stamina usage: -20% (strongest cape benefit; does not stack)");
        }
        else if (hasBlockStaminaBenefit)
        {
            descriptions.Add("Attack stamina usage: -10%");
        }

        if (hasBlockStaminaBenefit)
        {
            descriptions.Add("Block stamina usage: -20%");
        }

        if (hasRunStaminaBenefit)
        {
            descriptions.Add("Run stamina usage: -20%");
        }

        if ((effects & MantleEffect.EitrRegenBenefit) != 0)
        {
            descriptions.Add("Eitr regeneration: +20%");
        }

        if ((effects & MantleEffect.DodgeStaminaBenefit) != 0)
        {
            descriptions.Add("Dodge stamina usage: -10%");
        }

        // Unlike the other lines, fire weakness is listed in every result, as either Present or
        // Absent.
        descriptions.Add((effects & MantleEffect.FireWeakness) != 0
            ? "Fire weakness: Present"
            : "Fire weakness: Absent");
        return descriptions;
    }
}
