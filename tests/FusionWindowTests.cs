/*
 * Drives the fusion window through simulated frames and button clicks and checks what it shows and
 * what it changes. Each test spawns a fresh local player with a Galdr Table level and inventory
 * items, opens the window with the F7 menu key, then reads labels or clicks buttons by their text
 * through the Window helper. The tests cover opening and closing, browsing mantles and source
 * capes, the preview step, confirming a fusion, and refusals. Fusion state is read back through
 * FusionData, so a test can check the mantle's stored source list as well as what the window
 * reports.
 */
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace OdinsMantle.Tests;

[Collection("Plugin")]
public class FusionWindowTests
{
    [Fact]
    public void MenuKeyOpensWindowAndBlocksInputUntilClosed()
    {
        // The first argument is the Galdr Table level the window reports, as the next test's
        // "Galdr Table Level: 3" label shows.
        HostProgram.SpawnPlayer(2, "OdinsMantle");
        Window.Open();
        Assert.True(HostProgram.Window.activeSelf);
        Assert.True(GUIManager.InputBlocked);

        Window.Click("Close");
        Assert.False(HostProgram.Window.activeSelf);
        Assert.False(GUIManager.InputBlocked);

        // F7 toggles the window: one press opens it, a frame with no key leaves it open, and a
        // second press closes it and releases input.
        HostProgram.RunFrame(KeyCode.F7);
        HostProgram.RunFrame();
        Assert.True(HostProgram.Window.activeSelf);
        HostProgram.RunFrame(KeyCode.F7);
        Assert.False(HostProgram.Window.activeSelf);
        Assert.False(GUIManager.InputBlocked);
    }

    [Fact]
    public void BrowsingShowsTableMantleAndSourceCapes()
    {
        Player player = HostProgram.SpawnPlayer(3, "OdinsMantle", "CapeFeather", "CapeLox");
        Window.Open();
        Assert.Equal("Galdr Table Level: 3", Window.Label("Galdr Table"));
        Assert.Equal("Odin's Mantle (0/5 fused)", Window.Label("Odin's Mantle ("));
        // The Lox Cape is disabled for fusion, so the Feather Cape is the only source.
        Assert.Equal("Source Cape: Feather Cape", Window.Label("Source Cape"));

        // A cape added after opening is not offered until "Refresh Inventory" is clicked, so the
        // next Source Cape label is still Feather Cape.
        player.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("CapeAsh"));
        Window.Click("Next Source Cape");
        Assert.Equal("Source Cape: Feather Cape", Window.Label("Source Cape"));
        Window.Click("Refresh Inventory");
        // With two eligible sources, Next twice and Previous once is one net step forward from
        // Feather Cape, which ends on Ashen Cape.
        Window.Click("Next Source Cape");
        Window.Click("Next Source Cape");
        Window.Click("Previous Source Cape");
        Assert.Equal("Source Cape: Ashen Cape", Window.Label("Source Cape"));
        // Only one mantle is carried, so stepping to the next mantle shows the same one.
        Window.Click("Next Mantle");
        Assert.Equal("Odin's Mantle (0/5 fused)", Window.Label("Odin's Mantle ("));
    }

    [Fact]
    public void PreviewShowsProjectedEffects()
    {
        HostProgram.SpawnPlayer(2, "OdinsMantle", "CapeAsh", "CapeFeather");
        Window.Open();
        Window.SelectSource("Feather Cape");
        Window.Click("Preview Fusion");
        Assert.StartsWith("Preview ready.", Window.Label("Preview ready"));
        string effects = string.Join("\n", HostProgram.WindowTexts());
        Assert.Contains("Feather fall: Enabled", effects);
        Assert.Contains("Fire weakness: Present", effects);
    }

    [Fact]
    public void ConfirmAfterPreviewFusesTheCapeIntoTheMantle()
    {
        Player player = HostProgram.SpawnPlayer(2, "OdinsMantle", "CapeFeather");
        // The mantle is spawned first, so the test takes it as the first inventory item.
        ItemDrop.ItemData mantle = player.GetInventory().GetAllItems()[0];
        Window.Open();
        Window.Click("Preview Fusion");
        Window.Click("CONFIRM FUSION");

        Assert.Equal("Fusion successful. Odin's Mantle has been upgraded.", Window.Label("Fusion"));
        // After confirming, the cape's prefab name is stored on the mantle and the cape is
        // removed, leaving the mantle as the only item.
        Assert.Equal(new[] { "CapeFeather" }, FusionData.GetSources(mantle));
        Assert.Equal(new[] { mantle }, player.GetInventory().GetAllItems());
        Assert.Equal("Odin's Mantle (1/5 fused)", Window.Label("Odin's Mantle ("));
        Assert.Equal("Fused Capes: Feather Cape", Window.Label("Fused Capes"));
        // Fused capes are shown as icon children named by index, and the first icon's sprite
        // carries the cape's prefab name.
        Image icon = HostProgram.Window.transform.Find("FusedCapeIcon0").GetComponent<Image>();
        Assert.True(icon.enabled);
        Assert.Equal("CapeFeather", icon.sprite.name);
    }

    [Fact]
    public void ConfirmWithoutPreviewIsRejected()
    {
        Player player = HostProgram.SpawnPlayer(2, "OdinsMantle", "CapeFeather");
        Window.Open();
        Window.Click("CONFIRM FUSION");
        // Confirm is refused until a preview has been made, so nothing is stored and both items
        // stay in the inventory.
        Assert.Contains("Preview the fusion first, then confirm it.", HostProgram.WindowTexts());
        Assert.Empty(FusionData.GetSources(player.GetInventory().GetAllItems()[0]));
        Assert.Equal(2, player.GetInventory().GetAllItems().Count);
    }

    [Theory]
    [InlineData(0, "", "Stand near an active Galdr Table to fuse cloaks.")]
    [InlineData(1, "", "Upgrade the Galdr Table to level 2 before fusing cloaks.")]
    [InlineData(2, "CapeFeather", "This cloak has already been fused into Odin's Mantle.")]
    [InlineData(2, "CapeAsh|CapeAsksvin", "Odin's Mantle has reached its fusion limit for this Galdr Table level.")]
    public void BlockedFusionShowsItsReasonAndChangesNothing(int tableLevel, string fused, string reason)
    {
        Player player = HostProgram.SpawnPlayer(tableLevel, "OdinsMantle", "CapeFeather");
        ItemDrop.ItemData mantle = player.GetInventory().GetAllItems()[0];
        FusionData.AddSources(mantle, fused.Split('|'));
        // Snapshots the stored sources so the test can show that neither a blocked preview nor a
        // blocked confirm changes them.
        string storedBefore = string.Join("|", FusionData.GetSources(mantle));
        Window.Open();
        Window.Click("Preview Fusion");
        Assert.Contains(reason, HostProgram.WindowTexts());
        Window.Click("CONFIRM FUSION");
        // Confirm repeats the same reason as the preview, behind a "Fusion blocked: " prefix.
        Assert.Contains("Fusion blocked: " + reason, HostProgram.WindowTexts());
        Assert.Equal(storedBefore, string.Join("|", FusionData.GetSources(mantle)));
        Assert.Equal(2, player.GetInventory().GetAllItems().Count);
    }
}
