/*
 * Shared test setup and the plugin's load check: Game.StartFresh points BepInEx at a new temporary
 * config folder and starts the host, and Game.Log captures console output around an action.
 * Parallel tests are off for the whole assembly, because these helpers and the tests change
 * process-wide state such as Console.Out and the singleton managers.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public static class Game
{
    /// <summary>Starts as the example does, with a config folder of its own (a new save).</summary>
    public static void StartFresh()
    {
        // A fresh GUID on each call means no SeededStock key from an earlier test is found.
        BepInEx.Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "championset-" + Guid.NewGuid().ToString("N"));
        Host.Start();
    }

    /// <summary>What the action writes to the console, where the plugin logs.</summary>
    public static string Log(Action action)
    {
        var previous = Console.Out;
        var log = new StringWriter();
        Console.SetOut(log);
        // The finally block restores the console even when an assertion inside the action throws.
        try { action(); }
        finally { Console.SetOut(previous); }
        return log.ToString();
    }
}

public class LoadTests
{
    [Fact]
    public void LoadPatchesTheTwelveMethodsAndBindsTheStockKey()
    {
        Game.StartFresh();
        var patched = Host.PatchedBy("local.welvera.championset").Select(m => m.DeclaringType.Name + "." + m.Name).ToList();
        // The list is sorted ordinally, so the check does not depend on the order in which the
        // patches were applied.
        Assert.Equal(new[]
        {
            "CustomItemVisuals.CloneAndSetVisuals", "Item.GetBuyValue", "ItemManager.InstantiateSpecialVisuals",
            "ItemManager.InstantiateVisuals", "ItemManager.Internal_PutBackSpecialVisual", "ItemManager.Internal_PutBackVisual",
            "ItemVisual.Awake", "Merchant.OnReceiveConfirmStartShopping", "MerchantPouch.RefreshInventory",
            "ResourcesPrefabManager.GetItemIcon", "SL_Item.ApplyToItem", "VisualSlot.PositionVisuals",
        }, patched.OrderBy(n => n, StringComparer.Ordinal));
        string cfg = File.ReadAllText(Host.ConfigFile());
        Assert.Contains("[CierzoGeneralStore]", cfg);
        Assert.Contains("SeededStock", cfg);
    }
}
