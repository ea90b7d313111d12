using System.Collections.Generic;
using Xunit;

namespace OdinsMantle.Tests;

public class FusionRulesTests
{
    private static ItemDrop.ItemData Item(string prefab, params string[] fused)
    {
        var item = new ItemDrop.ItemData { m_dropPrefab = new UnityEngine.GameObject(prefab) };
        FusionData.AddSources(item, fused);
        return item;
    }

    [Theory]
    [InlineData(1, 0)]
    [InlineData(3, 3)]
    [InlineData(7, 5)]
    public void StationLevelSetsTheCapeLimit(int level, int limit) =>
        Assert.Equal(limit, FusionRules.GetMaxSourceCloaksForStationLevel(level));

    [Theory]
    [InlineData(" ", 2, "", "The incoming cloak could not be identified.")]
    [InlineData("CapeUnknown", 2, "", "This cloak has no fusion definition.")]
    [InlineData("CapeLox", 2, "", "Fusion for this cloak is not enabled yet.")]
    [InlineData("capefeather", 3, "CapeFeather", "This cloak has already been fused into Odin's Mantle.")]
    [InlineData("CapeFeather", 3, "CapeAsh|CapeAsksvin|CapeDeepNorth", "Odin's Mantle has reached its fusion limit for this Galdr Table level.")]
    [InlineData("CapeFeather", 3, "CapeAsh|CapeAsksvin", "")]
    public void CanFuseChecksTheDefinitionsInOrder(string incoming, int level, string fused, string reason)
    {
        Assert.Equal(reason.Length == 0, FusionRules.CanFuse(Item("OdinsMantle", fused.Split('|')), incoming, level, out string actual));
        Assert.Equal(reason, actual);
    }

    [Fact]
    public void CanFuseRefusesAMissingMantle()
    {
        Assert.False(FusionRules.CanFuse(null, "CapeFeather", 2, out string reason));
        Assert.Equal("Odin's Mantle is missing.", reason);
        Assert.False(FusionRules.CanFuse(null, "CapeFeather", 2, 2, 5, new[] { "CapeFeather" }, out reason));
        Assert.Equal("Odin's Mantle is missing.", reason);
    }

    [Theory]
    [InlineData("CapeFeather", 1, 5, "Upgrade the Galdr Table to level 2 before fusing cloaks.")]
    [InlineData("CapeLox", 5, 5, "This cloak cannot be fused into Odin's Mantle.")]
    [InlineData("CapeFeather", 5, 1, "Odin's Mantle has reached its fusion limit for this Galdr Table level.")]
    [InlineData("CapeFeather", 5, 2, "")]
    public void CanFuseWithCallerLimitsUsesTheSmallerLimitAndTheEligibleList(string incoming, int level, int maxCapes, string reason)
    {
        var eligible = new List<string> { "capefeather", "CapeAsh" };
        Assert.Equal(reason.Length == 0, FusionRules.CanFuse(Item("OdinsMantle", "CapeAsh"), incoming, level, 2, maxCapes, eligible, out string actual));
        Assert.Equal(reason, actual);
    }

    [Fact]
    public void TryFuseRefusesWhatItCannotVerify()
    {
        ItemDrop.ItemData mantle = Item("OdinsMantle(Clone)");
        ItemDrop.ItemData cape = Item("CapeFeather");
        var inventory = new Inventory();
        inventory.AddItem(mantle);
        string reason;
        Assert.False(FusionTransaction.TryFuse(null, mantle, cape, 2, out reason));
        Assert.Equal("Player inventory is unavailable.", reason);
        Assert.False(FusionTransaction.TryFuse(inventory, mantle, mantle, 2, out reason));
        Assert.Equal("Odin's Mantle cannot be used as its own source cape.", reason);
        Assert.False(FusionTransaction.TryFuse(inventory, Item("CapeLinen"), cape, 2, out reason));
        Assert.Equal("The selected mantle item could not be verified.", reason);
        Assert.False(FusionTransaction.TryFuse(inventory, mantle, new ItemDrop.ItemData(), 2, out reason));
        Assert.Equal("The selected source cape could not be identified.", reason);
        Assert.False(FusionTransaction.TryFuse(inventory, mantle, cape, 2, out reason));
        Assert.Equal("The selected items must both be in your inventory.", reason);
        Assert.Empty(FusionData.GetSources(mantle));
    }

    [Fact]
    public void FusionDataKeepsOneCleanEntryPerCape()
    {
        var item = new ItemDrop.ItemData { m_customData = null };
        FusionData.AddSources(item, new[] { " CapeAsh ", "capeash", "", "Cape|Feather", "CapeFeather" });
        Assert.Equal("CapeAsh|CapeFeather", item.m_customData["OdinsMantle_FusedCloaks"]);
        item.m_customData["OdinsMantle_FusedCloaks"] = "CapeAsh|capeash||";
        Assert.Equal(new[] { "CapeAsh" }, FusionData.GetSources(item));
        Assert.True(FusionData.HasSource(item, "CAPEASH"));
        Assert.Empty(FusionData.GetSources(null));
    }

    [Fact]
    public void ResolverCombinesFlagsWhateverTheOrder()
    {
        Assert.Equal(MantleEffect.FrostResistance, FusionEffectResolver.Resolve(new[] { "CapeUnknown", null, "CapeLox" }));
        MantleEffect effects = FusionEffectResolver.Resolve(new[] { "CapeFeather", "CapeAsksvin", "CapeDeepNorth" });
        Assert.Equal(MantleEffect.FrostResistance | MantleEffect.FeatherFall | MantleEffect.WildRun | MantleEffect.ArmorBonus
            | MantleEffect.AttackStaminaBenefit | MantleEffect.RunStaminaBenefit, effects);

        ItemDrop.ItemData mantle = Item("OdinsMantle", "CapeAsh");
        Assert.Equal(MantleEffect.FrostResistance | MantleEffect.ArmorBonus | MantleEffect.AttackStaminaBenefit | MantleEffect.BlockStaminaBenefit,
            FusionEffectResolver.ResolvePreview(mantle, "capeash"));
        Assert.True(FusionEffectResolver.ResolvePreview(mantle, "CapeFeather").HasFlag(MantleEffect.FireWeakness));
        Assert.Equal(new[] { "CapeAsh" }, FusionData.GetSources(mantle));
    }

    [Fact]
    public void DescriptionsNameTheStrongerStaminaBenefitAndAlwaysFireWeakness()
    {
        Assert.Equal(new[] { "Fire weakness: Absent" }, FusionEffectResolver.DescribeEffects(MantleEffect.None));
        List<string> lines = FusionEffectResolver.DescribeEffects(FusionEffectResolver.Resolve(new[] { "CapeAsh", "CapeDeepNorth" }));
        Assert.Contains("Attack stamina usage: -20% (strongest cape benefit; does not stack)", lines);
        Assert.DoesNotContain("Attack stamina usage: -10%", lines);
        Assert.Equal("A cloak worthy of one who would walk among the gods.", MantleDescription.Build(Item("OdinsMantle")));
        Assert.StartsWith("Fused cloaks: CapeCustom, Ashen Cape\n", MantleDescription.Build(Item("OdinsMantle", "CapeCustom", "CapeAsh")));
    }
}
