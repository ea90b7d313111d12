/*
 * Drives an in-game window for fusing an Odin's Mantle with a source cape. Each rebuild scans the
 * local player's inventory into two lists: one of mantles and one of capes enabled for fusion. Two
 * indexes pick one item from each list. Every button handler changes that shared state and then
 * calls RefreshView, which redraws every label and icon from it. A fusion needs a Preview that
 * passes validation and then a Confirm. Confirm checks the selection again and hands the work to
 * FusionTransaction.TryFuse. The window stays hidden and blocks game input only while it is shown.
 */
using Jotunn.Managers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;

namespace OdinsMantle
{
    internal static class FusionInterface
    {
        /// <summary>
        /// Child object name under the custom GUI root, used to find and reuse a window that
        /// already exists instead of building a second one.
        /// </summary>
        private const string WindowName = "OdinsMantleFusionWindow";
        private static GameObject window;
        private static bool initialized;
        private static GameObject stationText;
        private static GameObject mantleText;
        private static GameObject sourceText;
        private static GameObject fusedText;
        private static GameObject validationText;
        private static GameObject effectsTextLeft;
        private static GameObject effectsTextRight;
        private static Image mantleIcon;
        private static Image sourceIcon;
        private static readonly List<Image> fusedIcons = new();
        /// <summary>
        /// Rebuilt from the player inventory by RefreshInventory; mantleIndex and sourceIndex point
        /// into these lists and are kept clamped to them.
        /// </summary>
        private static readonly List<ItemDrop.ItemData> mantleItems = new();
        private static readonly List<ItemDrop.ItemData> sourceItems = new();
        private static int mantleIndex;
        private static int sourceIndex;
        /// <summary>
        /// Set only by a preview that passed validation; navigation, inventory refresh and any
        /// fusion attempt clear it, and ConfirmFusion refuses to fuse unless it was set.
        /// </summary>
        private static bool previewRequested;
        /// <summary>
        /// Status text shown in the validation label; each action overwrites it before calling
        /// RefreshView.
        /// </summary>
        private static string lastMessage = "Refresh inventory to begin.";

        internal static void Initialize()
        {
            // The guard stops a second subscription, which would build the window again on each
            // GUI event.
            if (initialized) return;
            initialized = true;
            GUIManager.OnCustomGUIAvailable += CreateWindow;
            // The event only fires for later GUI availability, so the window is also built at once
            // if the GUI root already exists.
            if (GUIManager.CustomGUIFront != null) CreateWindow();
        }

        internal static void Update()
        {
            // A null key binding is skipped, so the hotkey does nothing until the configuration
            // entry exists.
            if (Plugin.FusionMenuKey != null && Plugin.FusionMenuKey.Value.IsDown())
                ToggleWindow();
        }

        private static void CreateWindow()
        {
            if (GUIManager.CustomGUIFront == null) return;
            Transform guiParent = GUIManager.CustomGUIFront.transform;
            Transform existing = guiParent.Find(WindowName);
            // If a window with this name is already under the GUI root, it is reused and hidden,
            // and no new widgets are built.
            if (existing != null)
            {
                window = existing.gameObject;
                window.SetActive(false);
                return;
            }

            // Centered wood panel, 720 by 610; all later widgets are placed by offsets from its
            // center.
            window = GUIManager.Instance.CreateWoodpanel(guiParent, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, 720f, 610f, false);
            window.name = WindowName;
            window.SetActive(false);

            CreateLabel("ODIN'S MANTLE", 26, GUIManager.Instance.ValheimOrange, 0f, 265f, 560f, 38f);
            CreateLabel("CLOAK FUSION", 18, Color.white, 0f, 231f, 560f, 30f);
            stationText = CreateLabel("", 14, Color.white, 0f, 197f, 620f, 28f);

            mantleIcon = CreateItemIcon("MantleIcon", -245f, 145f, 44f);
            mantleText = CreateLabel("", 15, Color.white, 5f, 145f, 430f, 30f);
            CreateButton("Previous Mantle", -115f, 110f, 160f, 32f, PreviousMantle);
            CreateButton("Next Mantle", 115f, 110f, 160f, 32f, NextMantle);

            sourceIcon = CreateItemIcon("SourceCapeIcon", -245f, 60f, 44f);
            sourceText = CreateLabel("", 15, Color.white, 5f, 60f, 430f, 30f);
            CreateButton("Previous Source Cape", -115f, 25f, 180f, 32f, PreviousSource);
            CreateButton("Next Source Cape", 115f, 25f, 180f, 32f, NextSource);

            CreateButton("Refresh Inventory", -190f, -20f, 170f, 34f, RefreshInventory);
            CreateButton("Preview Fusion", 0f, -20f, 170f, 34f, PreviewFusion);
            CreateButton("CONFIRM FUSION", 190f, -20f, 190f, 34f, ConfirmFusion);

            fusedIcons.Clear();
            // One icon slot per allowed fused cloak, spaced 78 apart; for example slot 0 sits at
            // -156, slot 2 at 0 and slot 4 at +156.
            for (int i = 0; i < FusionDefinitions.MaximumFusedCloaks; i++)
            {
                float offset = (i - 2) * 78f;
                fusedIcons.Add(CreateItemIcon("FusedCapeIcon" + i, offset, -83f, 36f));
            }
            fusedText = CreateLabel("", 13, Color.white, 0f, -115f, 630f, 28f);
            validationText = CreateLabel("", 14, Color.white, 0f, -151f, 640f, 42f);
            effectsTextLeft = CreateLabel("", 12, Color.white, -157f, -207f, 300f, 76f);
            effectsTextRight = CreateLabel("", 12, Color.white, 157f, -207f, 300f, 76f);

            CreateButton("Close", 0f, -265f, 150f, 32f, CloseWindow);
            // Fills the new labels and lists at once, so the first display is not blank.
            RefreshInventory();
        }

        private static GameObject CreateLabel(string text, int fontSize, Color color, float x, float y, float width, float height)
        {
            return GUIManager.Instance.CreateText(text, window.transform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(x, y), GUIManager.Instance.AveriaSerif, fontSize, color, true, Color.black, width, height, false);
        }

        private static void CreateButton(string text, float x, float y, float width, float height, Action action)
        {
            GameObject buttonObject = GUIManager.Instance.CreateButton(text, window.transform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(x, y), width, height);
            Button button = buttonObject.GetComponent<Button>();
            // The listener is added only when the created object has a Button component; otherwise
            // the button has no effect.
            if (button != null) button.onClick.AddListener(() => action());
        }

        private static Image CreateItemIcon(string objectName, float x, float y, float size)
        {
            // Built by hand rather than through GUIManager, so the icon gets a plain Image with a
            // center anchor and a square size.
            var icon = new GameObject(objectName, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            icon.transform.SetParent(window.transform, false);
            RectTransform rect = icon.GetComponent<RectTransform>();
            rect.anchorMin = new Vector2(0.5f, 0.5f);
            rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = new Vector2(x, y);
            rect.sizeDelta = new Vector2(size, size);
            Image image = icon.GetComponent<Image>();
            image.preserveAspect = true;
            // Turning off the raycast target keeps icons from catching clicks meant for the panel
            // or nearby buttons.
            image.raycastTarget = false;
            return image;
        }

        private static Sprite GetItemSprite(ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null || item.m_shared.m_icons == null || item.m_shared.m_icons.Length == 0)
                return null;
            // Only the first icon variant is shown.
            return item.m_shared.m_icons[0];
        }

        private static void SetIcon(Image image, ItemDrop.ItemData item)
        {
            if (image == null) return;
            image.sprite = GetItemSprite(item);
            // A Unity Image with no sprite draws a solid rectangle, so the image is hidden
            // whenever no icon was found.
            image.enabled = image.sprite != null;
        }

        private static void RefreshInventory()
        {
            Player player = Player.m_localPlayer;
            mantleItems.Clear();
            sourceItems.Clear();
            // Any inventory rescan cancels the preview, because the listed items may have changed.
            previewRequested = false;

            if (player == null || player.GetInventory() == null)
            {
                lastMessage = "Player inventory is not available yet.";
                RefreshView();
                return;
            }

            foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
            {
                string prefab = FusionTransaction.GetPrefabName(item);
                // Mantles are matched by prefab name, ignoring case, and never count as source
                // capes, even if a definition exists for them.
                if (string.Equals(prefab, "OdinsMantle", StringComparison.OrdinalIgnoreCase))
                {
                    mantleItems.Add(item);
                    continue;
                }

                FusionDefinition definition = FusionDefinitions.FindByPrefab(prefab);
                if (definition != null && definition.EnabledForFusion)
                    sourceItems.Add(item);
            }

            // Keeps the current choice when possible. With an empty list the upper bound becomes
            // 0, so the index is 0 and SelectedMantle still returns null because 0 is not below
            // Count.
            mantleIndex = Mathf.Clamp(mantleIndex, 0, Math.Max(0, mantleItems.Count - 1));
            sourceIndex = Mathf.Clamp(sourceIndex, 0, Math.Max(0, sourceItems.Count - 1));
            lastMessage = "Inventory refreshed.";
            RefreshView();
        }

        private static CraftingStation GetNearbyGaldrStation()
        {
            Player player = Player.m_localPlayer;
            if (player == null) return null;
            CraftingStation station = player.GetCurrentCraftingStation();
            if (station == null) return null;
            // Instantiated objects carry a "(Clone)" suffix, which is removed before comparing
            // with the table's prefab name.
            string stationName = station.gameObject.name.Replace("(Clone)", "").Trim();
            if (!string.Equals(stationName, "piece_magetable", StringComparison.OrdinalIgnoreCase))
                return null;
            return station;
        }

        private static int GetStationLevel()
        {
            CraftingStation station = GetNearbyGaldrStation();
            // A level of 0 stands for no table nearby; FusionRules then rejects it because it is
            // below the first fusion level.
            return station == null ? 0 : station.GetLevel(true);
        }

        private static ItemDrop.ItemData SelectedMantle()
        {
            if (mantleIndex < 0 || mantleIndex >= mantleItems.Count) return null;
            return mantleItems[mantleIndex];
        }

        private static ItemDrop.ItemData SelectedSource()
        {
            if (sourceIndex < 0 || sourceIndex >= sourceItems.Count) return null;
            return sourceItems[sourceIndex];
        }

        private static void PreviousMantle()
        {
            if (mantleItems.Count == 0) return;
            // Adding Count before the modulo keeps the result non-negative; with 3 items, index 0
            // wraps to (0 - 1 + 3) % 3 = 2.
            mantleIndex = (mantleIndex - 1 + mantleItems.Count) % mantleItems.Count;
            previewRequested = false;
            RefreshView();
        }

        private static void NextMantle()
        {
            if (mantleItems.Count == 0) return;
            mantleIndex = (mantleIndex + 1) % mantleItems.Count;
            previewRequested = false;
            RefreshView();
        }

        private static void PreviousSource()
        {
            if (sourceItems.Count == 0) return;
            sourceIndex = (sourceIndex - 1 + sourceItems.Count) % sourceItems.Count;
            previewRequested = false;
            RefreshView();
        }

        private static void NextSource()
        {
            if (sourceItems.Count == 0) return;
            sourceIndex = (sourceIndex + 1) % sourceItems.Count;
            previewRequested = false;
            RefreshView();
        }

        /// <summary>
        /// The checks run in order: table nearby, mantle selected, source selected, and then the
        /// FusionRules checks. The reason from the first failure is returned through the out
        /// parameter.
        /// </summary>
        private static bool ValidateSelection(out string reason)
        {
            reason = string.Empty;
            if (GetNearbyGaldrStation() == null)
            {
                reason = "Stand near an active Galdr Table to fuse cloaks.";
                return false;
            }
            if (SelectedMantle() == null)
            {
                reason = "No Odin's Mantle found in your inventory.";
                return false;
            }
            if (SelectedSource() == null)
            {
                reason = "No eligible source cape found in your inventory.";
                return false;
            }
            return FusionRules.CanFuse(SelectedMantle(), FusionTransaction.GetPrefabName(SelectedSource()), GetStationLevel(), out reason);
        }

        private static void PreviewFusion()
        {
            // Rescans first, so the preview is checked against the current inventory and the
            // current table.
            RefreshInventory();
            bool valid = ValidateSelection(out string reason);
            previewRequested = valid;
            lastMessage = valid
                ? "Preview ready. Confirm Fusion to consume the selected source cape."
                : reason;
            RefreshView();
        }

        private static void ConfirmFusion()
        {
            Debug.Log("[OdinsMantle] Confirm Fusion button clicked.");
            // RefreshInventory always clears previewRequested, so the value is saved here and put
            // back afterwards.
            bool previewWasRequested = previewRequested;
            try
            {
                RefreshInventory();
                previewRequested = previewWasRequested;
                if (!ValidateSelection(out string reason))
                {
                    lastMessage = "Fusion blocked: " + reason;
                    previewRequested = false;
                    RefreshView();
                    Debug.LogWarning("[OdinsMantle] Fusion blocked: " + reason);
                    return;
                }

                // Confirmation is checked only after validation passes, so a selection that is no
                // longer valid reports its real reason instead of asking for a preview.
                if (!previewWasRequested)
                {
                    lastMessage = "Preview the fusion first, then confirm it.";
                    RefreshView();
                    Debug.LogWarning("[OdinsMantle] Confirmation rejected: no valid preview was recorded.");
                    return;
                }

                Player player = Player.m_localPlayer;
                if (player == null || player.GetInventory() == null)
                {
                    lastMessage = "Fusion failed: player inventory is unavailable.";
                    previewRequested = false;
                    RefreshView();
                    Debug.LogError("[OdinsMantle] Confirm Fusion found no local player inventory.");
                    return;
                }

                // The table level is read again at this point, so moving away after the preview
                // blocks the fusion inside TryFuse.
                bool success = FusionTransaction.TryFuse(player.GetInventory(), SelectedMantle(), SelectedSource(), GetStationLevel(), out reason);
                previewRequested = false;
                lastMessage = success ? "Fusion successful. Odin's Mantle has been upgraded." : "Fusion failed: " + reason;
                Debug.Log((success ? "[OdinsMantle] " : "[OdinsMantle] ERROR: ") + lastMessage);
                // RefreshInventory sets lastMessage to "Inventory refreshed.", so the fusion
                // result is saved and written back after the rescan.
                string resultMessage = lastMessage;
                RefreshInventory();
                lastMessage = resultMessage;
                RefreshView();
            }
            catch (Exception ex)
            {
                previewRequested = false;
                lastMessage = "Fusion error: " + ex.GetType().Name + ": " + ex.Message;
                Debug.LogError("[OdinsMantle] Confirm Fusion threw an exception: " + ex);
                RefreshView();
            }
        }

        private static void RefreshView()
        {
            // Calls that happen before the window is built have nothing to update, so they are
            // ignored.
            if (window == null) return;

            CraftingStation station = GetNearbyGaldrStation();
            SetLabel(stationText, station == null ? "Galdr Table: not detected nearby" : "Galdr Table Level: " + station.GetLevel(true));

            ItemDrop.ItemData mantle = SelectedMantle();
            ItemDrop.ItemData source = SelectedSource();
            SetIcon(mantleIcon, mantle);
            SetIcon(sourceIcon, source);
            SetLabel(mantleText, mantle == null
                ? "Odin's Mantle: not found in inventory"
                : "Odin's Mantle (" + FusionData.GetSources(mantle).Count + "/" + FusionDefinitions.MaximumFusedCloaks + " fused)");
            SetLabel(sourceText, source == null
                ? "Source Cape: not found in inventory"
                : "Source Cape: " + GetDisplayName(source));

            // The fused source prefab names stored on the mantle, in stored order; slot i shows
            // entry i, and extra slots are hidden.
            List<string> fused = mantle == null ? new List<string>() : FusionData.GetSources(mantle);
            for (int i = 0; i < fusedIcons.Count; i++)
            {
                ItemDrop.ItemData fusedCape = null;
                if (i < fused.Count)
                {
                    string prefab = fused[i];
                    // The icon is taken from a matching inventory cape if there is one; if not, it
                    // comes from the item prefab in ObjectDB, and slots with no match stay hidden.
                    fusedCape = sourceItems.FirstOrDefault(item => string.Equals(FusionTransaction.GetPrefabName(item), prefab, StringComparison.OrdinalIgnoreCase));
                    fusedCape ??= GetPrefabItemData(prefab);
                }
                SetIcon(fusedIcons[i], fusedCape);
            }
            SetLabel(fusedText, fused.Count == 0 ? "Fused Capes: none" : "Fused Capes: " + string.Join(", ", fused.Select(GetCapeName)));
            if (previewRequested && mantle != null && source != null)
            {
                var effects = FusionEffectResolver.DescribeEffects(FusionEffectResolver.ResolvePreview(mantle, FusionTransaction.GetPrefabName(source))).ToList();
                // Puts the odd entry in the left column; for 5 effects split is 3, so the left
                // column gets 3 and the right gets 2.
                int split = (effects.Count + 1) / 2;
                SetLabel(effectsTextLeft, "Projected Effects:\n" + string.Join("\n", effects.Take(split)));
                SetLabel(effectsTextRight, string.Join("\n", effects.Skip(split)));
            }
            else
            {
                SetLabel(effectsTextLeft, "Projected Effects:\nPreview a valid fusion to see the result.");
                SetLabel(effectsTextRight, string.Empty);
            }
            SetLabel(validationText, lastMessage);
        }

        private static ItemDrop.ItemData GetPrefabItemData(string prefabName)
        {
            if (ObjectDB.instance == null) return null;
            GameObject prefab = ObjectDB.instance.GetItemPrefab(prefabName);
            if (prefab == null) return null;
            ItemDrop drop = prefab.GetComponent<ItemDrop>();
            return drop == null ? null : drop.m_itemData;
        }

        private static string GetDisplayName(ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null) return "Unknown Cape";
            string key = item.m_shared.m_name;
            if (string.IsNullOrEmpty(key)) return "Unknown Cape";
            try
            {
                // The localization type is found by name in every loaded assembly, and its static
                // instance and Localize(string) are reached through reflection.
                Type localization = AppDomain.CurrentDomain.GetAssemblies().Select(assembly => assembly.GetType("Localization", false)).FirstOrDefault(type => type != null);
                if (localization != null)
                {
                    FieldInfo instanceField = localization.GetField("instance", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                    object instance = instanceField == null ? null : instanceField.GetValue(null);
                    if (instance != null)
                    {
                        MethodInfo localize = localization.GetMethod("Localize", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new Type[] { typeof(string) }, null);
                        // Only a non-empty string result counts; anything else falls through to
                        // the raw name key.
                        if (localize != null && localize.Invoke(instance, new object[] { key }) is string localized && !string.IsNullOrEmpty(localized)) return localized;
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[OdinsMantle] Could not localize source cape name: " + ex.Message);
            }
            // Reached when no localizer was found, the call returned nothing useful, or reflection
            // threw.
            return key;
        }

        private static string GetCapeName(string prefab)
        {
            FusionDefinition definition = FusionDefinitions.FindByPrefab(prefab);
            // Prefabs with no definition are shown by their prefab name.
            return definition == null ? prefab : definition.Name;
        }

        private static void SetLabel(GameObject labelObject, string value)
        {
            if (labelObject == null) return;
            Text text = labelObject.GetComponent<Text>();
            if (text != null) text.text = value;
        }

        internal static void ToggleWindow()
        {
            if (window == null) CreateWindow();
            if (window == null) return;
            // Opening rescans the inventory and blocks game input; closing goes through
            // CloseWindow, which lifts the block.
            if (window.activeSelf) CloseWindow();
            else
            {
                RefreshInventory();
                window.SetActive(true);
                GUIManager.BlockInput(true);
            }
        }

        private static void CloseWindow()
        {
            // Returns early when the window is already hidden, so BlockInput(false) runs only to
            // end an input block set by opening.
            if (window == null || !window.activeSelf) return;
            window.SetActive(false);
            GUIManager.BlockInput(false);
        }
    }
}
