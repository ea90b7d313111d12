// The short example that does the host's part: it starts the stand-in game, loads the plug-in as BepInEx does,
// raises Jotunn's events and runs frames, then opens the fusion window with the menu key.
using System;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

public static class HostProgram
{
    public static GameObject PluginHost { get; private set; }

    /// <summary>Starts the game, loads the mod's plug-ins and raises Jotunn's events, in the game's order.</summary>
    public static void Start()
    {
        new GameObject("_GameMain", typeof(ObjectDB));
        PluginHost = new GameObject("BepInEx_Manager");
        foreach (Type type in Assembly.Load("OdinsMantle").GetTypes().Where(type => typeof(BaseUnityPlugin).IsAssignableFrom(type)))
        {
            BepInPlugin info = type.GetCustomAttribute<BepInPlugin>();
            Console.WriteLine($"[BepInEx] Loading [{info.Name} {info.Version}]");
            PluginHost.AddComponent(type);
        }
        PrefabManager.RaiseVanillaPrefabsAvailable();
        GUIManager.RaiseCustomGUIAvailable();
    }

    /// <summary>Runs one frame, with these keys pressed in it.</summary>
    public static void RunFrame(params KeyCode[] keys)
    {
        Input.KeysDown.UnionWith(keys);
        PluginHost.SendMessage("Update");
        Input.KeysDown.Clear();
    }

    /// <summary>Makes a new local player at a Galdr Table of that level (none at 0), holding one item of each prefab.</summary>
    public static Player SpawnPlayer(int tableLevel, params string[] prefabs)
    {
        Player player = new GameObject("Player", typeof(Player)).GetComponent<Player>();
        if (tableLevel > 0)
        {
            player.m_currentStation = new GameObject("piece_magetable(Clone)", typeof(CraftingStation)).GetComponent<CraftingStation>();
            player.m_currentStation.m_level = tableLevel;
        }
        foreach (string prefab in prefabs)
            player.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(prefab));
        Player.m_localPlayer = player;
        return player;
    }

    public static GameObject Window => GUIManager.CustomGUIFront.transform.Find("OdinsMantleFusionWindow").gameObject;

    public static string[] WindowTexts() => Window.GetComponentsInChildren<Text>().Select(label => label.text).ToArray();

    public static void Main()
    {
        Start();
        foreach (MethodBase method in Harmony.GetAllPatchedMethods())
            Console.WriteLine($"[Harmony] {method.DeclaringType.FullName}.{method.Name} patched by {string.Join(", ", Harmony.GetPatchInfo(method).Owners)}");
        SpawnPlayer(2, "OdinsMantle", "CapeFeather", "CapeAsh");
        RunFrame();
        RunFrame(KeyCode.F7);
        Console.WriteLine($"Window open: {Window.activeSelf}; game input blocked: {GUIManager.InputBlocked}");
        foreach (string text in WindowTexts().Where(text => text.Length > 0))
            Console.WriteLine("  | " + text.Replace("\n", "\n  | "));
    }
}
