// Stand-in for Jotunn: the GUI manager builds plain UI objects, and the item manager adds cloned items to ObjectDB.
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;
using UnityEngine.UI;

namespace Jotunn.Managers
{
    public class GUIManager
    {
        public static GUIManager Instance { get; } = new GUIManager();
        public static GameObject CustomGUIFront { get; private set; }
        public static bool InputBlocked { get; private set; }
        public static event Action OnCustomGUIAvailable;

        public Color ValheimOrange => new Color(1f, 0.631f, 0.235f);
        public Font AveriaSerif { get; } = new Font { name = "AveriaSerifLibre-Bold" };

        /// <summary>Stands for the game's GUI scene loading: creates the custom GUI root, then raises OnCustomGUIAvailable.</summary>
        public static void RaiseCustomGUIAvailable()
        {
            CustomGUIFront = new GameObject("CustomGUIFront", typeof(RectTransform));
            OnCustomGUIAvailable?.Invoke();
        }

        public static void BlockInput(bool block) => InputBlocked = block;

        public GameObject CreateWoodpanel(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width, float height, bool draggable) =>
            CreateUIObject("Woodpanel", parent, typeof(Image));

        public GameObject CreateText(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, Font font, int fontSize, Color color, bool outline, Color outlineColor, float width, float height, bool addContentSizeFitter)
        {
            GameObject label = CreateUIObject("Text", parent, typeof(Text));
            label.GetComponent<Text>().text = text;
            return label;
        }

        /// <summary>A button whose label is a Text on its child.</summary>
        public GameObject CreateButton(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width, float height)
        {
            GameObject button = CreateUIObject(text, parent, typeof(Image), typeof(Button));
            CreateText(text, button.transform, anchorMin, anchorMax, Vector2.zero, AveriaSerif, 16, Color.white, false, Color.black, width, height, false);
            return button;
        }

        private static GameObject CreateUIObject(string name, Transform parent, params Type[] components)
        {
            var ui = new GameObject(name, components.Prepend(typeof(RectTransform)).ToArray());
            ui.transform.SetParent(parent, false);
            return ui;
        }
    }

    public class PrefabManager
    {
        public static event Action OnVanillaPrefabsAvailable;

        /// <summary>Stands for the game's ObjectDB having loaded its vanilla prefabs.</summary>
        public static void RaiseVanillaPrefabsAvailable() => OnVanillaPrefabsAvailable?.Invoke();
    }

    public class ItemManager
    {
        private readonly List<CustomItem> items = new List<CustomItem>();

        public static ItemManager Instance { get; } = new ItemManager();

        /// <summary>Keeps the item with its recipe and adds its prefab to ObjectDB.</summary>
        public bool AddItem(CustomItem customItem)
        {
            items.Add(customItem);
            ObjectDB.instance.m_items.Add(customItem.ItemPrefab);
            return true;
        }

        public CustomItem GetItem(string itemName) => items.FirstOrDefault(item => item.ItemPrefab.name == itemName);
    }
}

namespace Jotunn.Entities
{
    public class CustomItem
    {
        public GameObject ItemPrefab { get; }
        public ItemConfig ItemConfig { get; }

        /// <summary>Clones the base prefab's item under the new name, with the config's name and description.</summary>
        public CustomItem(string name, string basePrefabName, ItemConfig itemConfig)
        {
            ItemPrefab = new GameObject(name, typeof(ItemDrop));
            ItemDrop.ItemData item = ObjectDB.instance.GetItemPrefab(basePrefabName).GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_shared = item.m_shared.Clone();
            item.m_shared.m_name = itemConfig.Name;
            item.m_shared.m_description = itemConfig.Description;
            ItemPrefab.GetComponent<ItemDrop>().m_itemData = item;
            ItemConfig = itemConfig;
        }
    }
}

namespace Jotunn.Configs
{
    public class ItemConfig
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string CraftingStation { get; set; }
        public RequirementConfig[] Requirements { get; set; }
    }

    public class RequirementConfig
    {
        public string Item { get; set; }
        public int Amount { get; set; }
    }
}
