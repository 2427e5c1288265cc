// The start: does the host's part as the mod loader, then as the game drives each job once.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;

public static class Host
{
    /// <summary>As BepInEx: loads the plugins in order, refusing one whose hard dependency is absent.</summary>
    public static List<BaseUnityPlugin> Load(params Type[] plugins)
    {
        new Harmony("host").UnpatchAll();
        var loaded = new List<BaseUnityPlugin>();
        foreach (var type in plugins)
        {
            var missing = type.GetCustomAttributes<BepInDependency>().FirstOrDefault(d =>
                d.Flags == BepInDependency.DependencyFlags.HardDependency
                && !loaded.Any(p => p.GetType().GetCustomAttribute<BepInPlugin>().GUID == d.DependencyGUID));
            if (missing != null)
            {
                Console.WriteLine("Refused " + type.Name + ": it needs " + missing.DependencyGUID + ", which is not loaded.");
                continue;
            }
            loaded.Add((BaseUnityPlugin)new GameObject(type.Name).AddComponent(type));
        }
        return loaded;
    }

    /// <summary>As the game: loads the plugins, then its prefabs.</summary>
    public static void Start()
    {
        Load(typeof(SideLoader.SL), typeof(ChampionSet));
        ResourcesPrefabManager.Instance.Load();
    }

    public static IEnumerable<MethodBase> PatchedBy(string owner)
    {
        return Harmony.GetAllPatchedMethods().Where(m => Harmony.GetPatchInfo(m).Owners.Contains(owner));
    }

    public static void Main()
    {
        Start();
        Console.WriteLine("Patched by local.welvera.championset:");
        foreach (var method in PatchedBy("local.welvera.championset"))
            Console.WriteLine("  " + method.DeclaringType.Name + "." + method.Name);
    }
}
