using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OdinsMantle.Tests;

/// <summary>Loads the plug-in once for all tests, as the example host does: Harmony patches and the mod's state are per process.</summary>
public sealed class PluginFixture
{
    public PluginFixture() => HostProgram.Start();
}

[CollectionDefinition("Plugin")]
public sealed class PluginCollection : ICollectionFixture<PluginFixture>
{
}

internal static class Window
{
    internal static void Click(string label) =>
        HostProgram.Window.GetComponentsInChildren<Button>().Single(button => button.GetComponentInChildren<Text>().text == label).onClick.Invoke();

    internal static string Label(string start) => HostProgram.WindowTexts().First(text => text.StartsWith(start));

    /// <summary>Opens the window afresh with the menu key, for the current local player.</summary>
    internal static void Open()
    {
        if (HostProgram.Window.activeSelf)
            Click("Close");
        HostProgram.RunFrame(KeyCode.F7);
    }

    internal static void SelectSource(string capeName)
    {
        for (int i = 0; i < 5 && Label("Source Cape") != "Source Cape: " + capeName; i++)
            Click("Next Source Cape");
    }
}
