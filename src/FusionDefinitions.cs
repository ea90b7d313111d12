/*
 * Catalogues the cloaks that can be fused into the mantle. Each entry pairs a cloak prefab name
 * with the effect flags it contributes, the station level it needs and whether fusion is enabled
 * for it. The list is fixed when the type initializes and is read through FindByPrefab, which the
 * effect resolver uses to map each stored source name to its flags.
 */
using System.Collections.Generic;

namespace OdinsMantle;

/// <summary>
/// Immutable description of one fusion path. Every property is getter-only and is set once by the
/// constructor.
/// </summary>
internal sealed class FusionDefinition
{
    public string Name { get; }
    public string SourceCloakPrefab { get; }
    public int RequiredStationLevel { get; }
    public MantleEffect Effects { get; }
    public bool EnabledForFusion { get; }
    public string Notes { get; }

    public FusionDefinition(string name, string sourceCloakPrefab, int requiredStationLevel, MantleEffect effects, bool enabledForFusion, string notes)
    {
        Name = name;
        SourceCloakPrefab = sourceCloakPrefab;
        RequiredStationLevel = requiredStationLevel;
        Effects = effects;
        EnabledForFusion = enabledForFusion;
        Notes = notes;
    }
}

internal static class FusionDefinitions
{
    internal const int FirstFusionStationLevel = 2;
    internal const int MaximumFusedCloaks = 5;
    /// <summary>
    /// Every entry requires FirstFusionStationLevel. Every entry whose EnabledForFusion is false
    /// also carries MantleEffect.None, so if its prefab is stored on a mantle it adds no flags when
    /// resolved. The Notes text is descriptive only and drives no logic in these files.
    /// </summary>
    internal static readonly IReadOnlyList<FusionDefinition> Paths = new List<FusionDefinition>
    {
        new("Feather Cape", "CapeFeather", FirstFusionStationLevel, MantleEffect.FeatherFall | MantleEffect.FireWeakness, true, "Grants Feather Fall; adds fire weakness unless Asksvin is fused."),
        new("Asksvin Cape", "CapeAsksvin", FirstFusionStationLevel, MantleEffect.WildRun, true, "Grants Wild Run and cancels Feather Cape fire weakness."),
        new("Lox Cape", "CapeLox", FirstFusionStationLevel, MantleEffect.None, false, "Disabled: frost resistance is built into Odin's Mantle."),
        new("Wolf Fur Cape", "CapeWolf", FirstFusionStationLevel, MantleEffect.None, false, "Disabled: frost resistance is built into Odin's Mantle."),
        new("Ashen Cape", "CapeAsh", FirstFusionStationLevel, MantleEffect.ArmorBonus | MantleEffect.AttackStaminaBenefit | MantleEffect.BlockStaminaBenefit, true, "Grants the shared, non-stacking +11 armor bonus, -10% attack stamina usage, and -20% block stamina usage."),
        new("Deer Hide Cape", "CapeDeerHide", FirstFusionStationLevel, MantleEffect.None, false, "Catalogued; no fusion effect currently implemented."),
        new("Troll Hide Cape", "CapeTrollHide", FirstFusionStationLevel, MantleEffect.None, false, "Catalogued; no fusion effect currently implemented."),
        new("Linen Cape", "CapeLinen", FirstFusionStationLevel, MantleEffect.None, false, "Catalogued; no fusion effect currently implemented."),
        new("Moose Cape", "CapeDeepNorth", FirstFusionStationLevel, MantleEffect.ArmorBonus | MantleEffect.AttackStaminaBenefit | MantleEffect.RunStaminaBenefit, true, "Grants the shared, non-stacking +11 armor bonus, -20% attack stamina usage, and -20% run stamina usage. Attack stamina reduction uses the strongest fused-cape benefit, not additive stacking."),
        new("Cape of the Caller", "CapeDeepNorthMage", FirstFusionStationLevel, MantleEffect.None, false, "Disabled in 0.4.6. Intended effects (+11 shared armor, +20% Eitr regeneration, and -10% dodge stamina usage) are future implementation pending further testing.")
    };

    /// <summary>
    /// Performs a linear, case-insensitive search and returns the first matching entry, so
    /// "capeash" finds the Ashen Cape definition. Blank input returns null without scanning, and so
    /// does an unknown prefab.
    /// </summary>
    internal static FusionDefinition? FindByPrefab(string sourceCloakPrefab)
    {
        if (string.IsNullOrWhiteSpace(sourceCloakPrefab))
        {
            return null;
        }

        foreach (FusionDefinition definition in Paths)
        {
            if (string.Equals(definition.SourceCloakPrefab, sourceCloakPrefab, System.StringComparison.OrdinalIgnoreCase))
            {
                return definition;
            }
        }
        return null;
    }
}
