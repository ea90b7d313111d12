using BepInEx;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace OdinsMantle
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public class Plugin : BaseUnityPlugin
    {
        internal const string PluginGuid = "com.odinsmantle.valheim";
        internal const string PluginName = "Odin's Mantle";
        internal const string PluginVersion = "0.4.6";

        internal static ConfigEntry<KeyboardShortcut> FusionMenuKey;
        internal static ConfigEntry<float> WildRunSpeedBonusPercent;

        private void Awake()
        {
            FusionMenuKey = Config.Bind("General", "FusionMenuKey", new KeyboardShortcut(KeyCode.F7), "Opens and closes the cloak fusion window.");
            WildRunSpeedBonusPercent = Config.Bind("Effects", "WildRunSpeedBonusPercent", 10f, "Run speed bonus, in percent, while Wild Run is active.");
            PrefabManager.OnVanillaPrefabsAvailable += AddMantleItem;
            MantleEffectController.Initialize();
            MantleDescription.Initialize();
            FusionInterface.Initialize();
        }

        private void Update()
        {
            FusionInterface.Update();
            MantleEffectController.Update();
        }

        /// <summary>
        /// Adds Odin's Mantle once, cloned from the Linen Cape and crafted at the Galdr Table.
        /// </summary>
        private static void AddMantleItem()
        {
            ItemManager.Instance.AddItem(new CustomItem("OdinsMantle", "CapeLinen", new ItemConfig
            {
                Name = "Odin's Mantle",
                Description = MantleDescription.BaseDescription,
                CraftingStation = "piece_magetable",
                Requirements = new[]
                {
                    new RequirementConfig { Item = "CapeLox", Amount = 1 },
                    new RequirementConfig { Item = "CapeWolf", Amount = 1 }
                }
            }));
            PrefabManager.OnVanillaPrefabsAvailable -= AddMantleItem;
        }
    }
}
