/*
 * Checks what a worn mantle does to its wearer: status effects, body armor, run speed, stamina
 * costs, fire damage, the tooltip, and keeping fused capes across an upgrade. Each test builds a
 * new player with Wear, which writes sources straight into the mantle and marks it equipped,
 * bypassing the window and the table level. Most numbers are compared between capes, so a test
 * shows which cape changes a value and by how much. The run speed test changes a shared config
 * value and restores it in a finally block.
 */
using Xunit;

namespace OdinsMantle.Tests;

[Collection("Plugin")]
public class WornMantleTests
{
    /// <summary>A new local player wearing a mantle spawned from ObjectDB, with these capes fused into it.</summary>
    private static Player Wear(params string[] fused)
    {
        // The table level is 0 because sources are written directly rather than fused through the
        // window.
        Player player = HostProgram.SpawnPlayer(0, "OdinsMantle");
        ItemDrop.ItemData mantle = Mantle(player);
        FusionData.AddSources(mantle, fused);
        mantle.m_equipped = true;
        return player;
    }

    private static ItemDrop.ItemData Mantle(Player player) => player.GetInventory().GetAllItems()[0];

    /// <summary>
    /// Builds a throwaway StatusEffect only to get the name hash that the status effect manager
    /// looks effects up by.
    /// </summary>
    private static bool Has(Player player, string effect) => player.GetSEMan().HaveStatusEffect(new StatusEffect { name = effect }.NameHash());

    [Fact]
    public void StatusEffectsFollowTheFusedCapesAndGoWhenTheMantleIsTakenOff()
    {
        Player player = Wear("CapeAsh");
        // Effects are applied on a frame, so each source change or unequip is followed by RunFrame
        // before checking.
        HostProgram.RunFrame();
        Assert.True(Has(player, "SetEffect_WolfArmor"));
        Assert.False(Has(player, "SlowFall"));

        FusionData.AddSources(Mantle(player), new[] { "CapeFeather" });
        HostProgram.RunFrame();
        Assert.True(Has(player, "SlowFall"));

        Mantle(player).m_equipped = false;
        HostProgram.RunFrame();
        Assert.False(Has(player, "SlowFall"));
        Assert.False(Has(player, "SetEffect_WolfArmor"));
    }

    [Fact]
    public void SharedArmorBonusIsAddedOnce()
    {
        // Feather Cape alone gives 1 armor, while Ashen Cape gives 12, which is 1 plus the +11
        // shared bonus the tooltip lists. Adding a Deep North cape keeps it at 12, so the bonus is
        // not counted twice.
        Assert.Equal(1f, Wear("CapeFeather").GetBodyArmor());
        Assert.Equal(12f, Wear("CapeAsh").GetBodyArmor());
        Assert.Equal(12f, Wear("CapeAsh", "CapeDeepNorth").GetBodyArmor());
    }

    [Fact]
    public void WildRunRaisesRunSpeedByTheConfiguredPercent()
    {
        Assert.Equal(1f, Wear("CapeFeather").GetRunSpeedFactor());
        Assert.Equal(1.1f, Wear("CapeAsksvin").GetRunSpeedFactor(), 4);
        // Plugin config is shared by the whole process, so the finally block restores the default
        // of 10 percent for later tests.
        Plugin.WildRunSpeedBonusPercent.Value = 25f;
        try
        {
            Assert.Equal(1.25f, Wear("CapeAsksvin").GetRunSpeedFactor(), 4);
        }
        finally
        {
            Plugin.WildRunSpeedBonusPercent.Value = 10f;
        }
    }

    [Fact]
    public void AttackStaminaTakesTheStrongestCapeBenefit()
    {
        // A 20 stamina attack costs 18 with Ashen Cape, a tenth less, and 16 with Deep North
        // added, a fifth less. The larger single saving is used rather than adding the two.
        Assert.Equal(18f, new Attack { m_character = Wear("CapeAsh"), m_attackStamina = 20f }.GetAttackStamina(), 4);
        Assert.Equal(16f, new Attack { m_character = Wear("CapeAsh", "CapeDeepNorth"), m_attackStamina = 20f }.GetAttackStamina(), 4);
        Assert.Equal(20f, new Attack { m_character = Wear("CapeFeather"), m_attackStamina = 20f }.GetAttackStamina());
    }

    [Fact]
    public void AshenBlockSpendsLessStaminaForThatBlockOnly()
    {
        Player player = Wear("CapeAsh");
        // Blocking spends less stamina, but the drain field is back at 10 afterwards, so the
        // reduction applies to that block only.
        player.BlockAttack(new HitData(), null);
        Assert.Equal(92f, player.m_stamina, 4);
        Assert.Equal(10f, player.m_blockStaminaDrain);
    }

    [Fact]
    public void MooseRunStaminaDrainIsLowerAfterEachUpdateStats()
    {
        Player player = Wear("CapeDeepNorth");
        // It is called twice and still reads 8, not less, so the reduction does not compound
        // across updates. Unequipping brings it back to 10.
        player.UpdateStats(0.02f);
        player.UpdateStats(0.02f);
        Assert.Equal(8f, player.m_runStaminaDrain, 4);
        Mantle(player).m_equipped = false;
        player.UpdateStats(0.02f);
        Assert.Equal(10f, player.m_runStaminaDrain, 4);
        Player ashen = Wear("CapeAsh");
        ashen.UpdateStats(0.02f);
        Assert.Equal(10f, ashen.m_runStaminaDrain);
    }

    [Fact]
    public void FeatherCapeFireWeaknessIsCancelledByAsksvin()
    {
        Player feather = Wear("CapeFeather");
        // The same 20 fire hit leaves Feather Cape alone 10 health lower than Feather Cape with
        // Asksvin.
        feather.Damage(new HitData { m_damage = { m_fire = 20f } });
        Assert.Equal(70f, feather.m_health, 4);
        Player both = Wear("CapeAsksvin", "CapeFeather");
        both.Damage(new HitData { m_damage = { m_fire = 20f } });
        Assert.Equal(80f, both.m_health, 4);
    }

    [Fact]
    public void CallerPatchesStayDormant()
    {
        // With the Deep North Mage cape, eitr regen and dodge stamina keep the values checked
        // here.
        Player player = Wear("CapeDeepNorthMage");
        player.UpdateStats(0.02f);
        Assert.Equal(2f, player.m_eiterRegen);
        Assert.Equal(10f, player.GetDodgeStaminaUse());
    }

    [Fact]
    public void TooltipListsFusedCloaksAndRaisesTheArmorNumber()
    {
        ItemDrop.ItemData mantle = Mantle(Wear("CapeAsh"));
        // At quality 3, the Ashen mantle's tooltip shows 14 armor, with the fused cloaks section
        // after a blank line.
        mantle.m_quality = 3;
        string tooltip = mantle.GetTooltip();
        Assert.Contains("$item_armor: <color=orange>14</color>", tooltip);
        Assert.Contains("\n\nFused cloaks: Ashen Cape\nFused capabilities:\nFrost resistance: Built in", tooltip);
        Assert.Contains("Shared armor bonus: +11 armor", tooltip);

        // A mantle with nothing fused gets no fused section, and the Feather mantle's tooltip
        // armor matches its body armor of 1.
        Assert.DoesNotContain("Fused cloaks", Mantle(Wear()).GetTooltip());
        Assert.Contains("$item_armor: <color=orange>1</color>", Mantle(Wear("CapeFeather")).GetTooltip());
    }

    [Fact]
    public void UpgradeKeepsTheFusedCapesOnTheNewMantle()
    {
        Player player = Wear("CapeFeather", "CapeAsh");
        var gui = new UnityEngine.GameObject("InventoryGui", typeof(InventoryGui)).GetComponent<InventoryGui>();
        gui.m_craftUpgradeItem = Mantle(player);
        // Upgrading through DoCrafting replaces the mantle with a new quality 2 item that keeps
        // the fused source names in order.
        gui.DoCrafting(player);

        ItemDrop.ItemData upgraded = Mantle(player);
        Assert.NotSame(gui.m_craftUpgradeItem, upgraded);
        Assert.Equal(2, upgraded.m_quality);
        Assert.Equal(new[] { "CapeFeather", "CapeAsh" }, FusionData.GetSources(upgraded));
    }
}
