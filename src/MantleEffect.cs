using System;

namespace OdinsMantle;

/// <summary>
/// The effects a worn Odin's Mantle can give; FusionEffectResolver combines them from the fused capes.
/// </summary>
[Flags]
internal enum MantleEffect
{
    None = 0,
    FrostResistance = 1 << 0,
    FeatherFall = 1 << 1,
    FireWeakness = 1 << 2,
    WildRun = 1 << 3,
    ArmorBonus = 1 << 4,
    AttackStaminaBenefit = 1 << 5,
    BlockStaminaBenefit = 1 << 6,
    RunStaminaBenefit = 1 << 7,
    EitrRegenBenefit = 1 << 8,
    DodgeStaminaBenefit = 1 << 9
}
