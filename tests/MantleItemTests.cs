/*
 * Checks that loading the plug-in registers Odin's Mantle as a single ObjectDB item with its name,
 * description, crafting station and cape recipe. It then fuses a cape into a spawned mantle
 * directly through FusionTransaction, without the window.
 */
using System.Linq;
using Jotunn.Managers;
using Xunit;

namespace OdinsMantle.Tests;

[Collection("Plugin")]
public class MantleItemTests
{
    [Fact]
    public void PluginRegistersTheMantleOnceAndASpawnedMantleFusesACape()
    {
        // Registration runs when vanilla prefabs become available, and Assert.Single fails if the
        // mantle was added more than once.
        PrefabManager.RaiseVanillaPrefabsAvailable();
        Assert.Single(ObjectDB.instance.m_items, item => item.name == "OdinsMantle");
        ItemDrop.ItemData prefabData = ObjectDB.instance.GetItemPrefab("OdinsMantle").GetComponent<ItemDrop>().m_itemData;
        Assert.Equal("Odin's Mantle", prefabData.m_shared.m_name);
        Assert.Equal("A cloak worthy of one who would walk among the gods.", prefabData.m_shared.m_description);
        Jotunn.Configs.ItemConfig recipe = ItemManager.Instance.GetItem("OdinsMantle").ItemConfig;
        Assert.Equal("piece_magetable", recipe.CraftingStation);
        Assert.Equal(new[] { "CapeLox", "CapeWolf" }, recipe.Requirements.Select(requirement => requirement.Item));

        Player player = HostProgram.SpawnPlayer(2, "OdinsMantle", "CapeAsksvin");
        ItemDrop.ItemData[] items = player.GetInventory().GetAllItems().ToArray();
        // The table level of 2 is passed in directly, and if the fusion is refused its reason
        // becomes the failure message.
        Assert.True(FusionTransaction.TryFuse(player.GetInventory(), items[0], items[1], 2, out string reason), reason);
        Assert.Equal(new[] { "CapeAsksvin" }, FusionData.GetSources(items[0]));
    }
}
