// The start: does the host's part as the mod loader, then as the game drives each job once.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;

/// <summary>
/// Acts as both mod loader and game: Main sets up the world through Start, then each Print step
/// writes the resulting prefabs, visuals, store and patches to the console.
/// </summary>
public static class Host
{
    /// <summary>As BepInEx: loads the plugins in order, refusing one whose hard dependency is absent.</summary>
    public static List<BaseUnityPlugin> Load(params Type[] plugins)
    {
        // With no id, UnpatchAll strips every owner's patches, so each Load starts from unpatched
        // methods.
        new Harmony("host").UnpatchAll();
        var loaded = new List<BaseUnityPlugin>();
        foreach (var type in plugins)
        {
            // A hard dependency is met only by a plugin loaded earlier in this call, so argument
            // order matters; soft dependencies are never checked.
            var missing = type.GetCustomAttributes<BepInDependency>().FirstOrDefault(d =>
                d.Flags == BepInDependency.DependencyFlags.HardDependency
                && !loaded.Any(p => p.GetType().GetCustomAttribute<BepInPlugin>().GUID == d.DependencyGUID));
            if (missing != null)
            {
                Console.WriteLine("Refused " + type.Name + ": it needs " + missing.DependencyGUID + ", which is not loaded.");
                continue;
            }
            // AddComponent builds the plugin, whose base constructor opens its log and config
            // file, and runs its Awake before it joins loaded.
            loaded.Add((BaseUnityPlugin)new GameObject(type.Name).AddComponent(type));
            Console.WriteLine("Loaded " + type.GetCustomAttribute<BepInPlugin>().Name);
        }
        return loaded;
    }

    /// <summary>As the game: loads the plugins, then its prefabs.</summary>
    public static void Start()
    {
        // SL goes first so a plugin needing its GUID finds it loaded; plugins load before the
        // prefabs so the postfix SL's Awake puts on ResourcesPrefabManager.Load runs.
        Load(typeof(SideLoader.SL), typeof(ChampionSet));
        ResourcesPrefabManager.Instance.Load();
    }

    public static IEnumerable<MethodBase> PatchedBy(string owner)
    {
        return Harmony.GetAllPatchedMethods().Where(m => Harmony.GetPatchInfo(m).Owners.Contains(owner));
    }

    public static void Main()
    {
        // Start must come first: Prefab reads a dictionary that is empty until
        // ResourcesPrefabManager.Load runs.
        Start();
        PrintLoad();
        PrintItems();
        PrintArmourLook();
        PrintStore();
        PrintWeapons();
    }

    static void PrintLoad()
    {
        string cfg = ConfigFile();
        // SeededStock reads the file, so it runs only when the file exists; First also throws when
        // no line begins with "SeededStock".
        Console.WriteLine(cfg + (File.Exists(cfg) ? " holds: " + SeededStock() : " is missing"));
        foreach (var type in new[] { typeof(ChampionSet), AccessTools.TypeByName("SpecOpWeapons") })
            foreach (var field in type.GetFields(BindingFlags.NonPublic | BindingFlags.Static))
            {
                var value = field.GetValue(null);
                if (value is Texture2D texture)
                    Console.WriteLine("  texture " + texture.name + " " + texture.width + "x" + texture.height);
                if (value is Sprite sprite)
                    Console.WriteLine("  sprite " + field.Name + " of " + sprite.texture.name + " " + sprite.texture.width + "x" + sprite.texture.height);
            }
        Console.WriteLine("Patched by local.welvera.championset:");
        foreach (var method in PatchedBy("local.welvera.championset"))
            Console.WriteLine("  " + method.DeclaringType.Name + "." + method.Name);
    }

    /// <summary>
    /// Matches the path the stub BaseUnityPlugin gives the plugin with this GUID: Paths.ConfigPath,
    /// relative to the working directory, plus GUID plus ".cfg".
    /// </summary>
    public static string ConfigFile() { return Path.Combine(Paths.ConfigPath, "local.welvera.championset.cfg"); }

    public static string SeededStock()
    {
        // The stub ConfigFile writes each key as "key = value", so the whole trimmed line is
        // returned, key included.
        return File.ReadAllLines(ConfigFile()).First(line => line.StartsWith("SeededStock")).Trim();
    }

    public static Item Prefab(int id) { return ResourcesPrefabManager.Instance.GetItemPrefab(id); }

    static void PrintItems()
    {
        foreach (var id in Ids)
        {
            var item = Prefab(id);
            var stats = item.GetComponent<EquipmentStats>();
            // stats goes through the Unity bool operator, so an item without EquipmentStats prints
            // only its id and name.
            Console.WriteLine(id + " " + item.Name + (stats ? ": movement " + stats.MovementPenalty + ", pouch "
                + stats.PouchCapacityBonus + ", " + string.Join(", ", Resistances.Select(type => type + " " + stats.GetDamageResistance(type))) : ""));
        }
    }

    public static readonly int[] Ids = { -847550, -847551, -847552, -848551, -848552 };
    public static readonly DamageType.Types[] Resistances =
        { DamageType.Types.Ethereal, DamageType.Types.Decay, DamageType.Types.Fire, DamageType.Types.Electric, DamageType.Types.Frost };

    /// <summary>The mesh a renderer draws: a skinned one's own, or its MeshFilter's.</summary>
    public static Mesh MeshOf(Renderer renderer)
    {
        // Null for an unskinned renderer without a MeshFilter, such as the stub donors'
        // MeshRenderer parts built with no mesh; Describe then prints "(no mesh)".
        return renderer is SkinnedMeshRenderer skinned ? skinned.sharedMesh : renderer.GetComponent<MeshFilter>()?.sharedMesh;
    }

    public static void Describe(GameObject visual)
    {
        Console.WriteLine(visual.name + ":");
        foreach (var renderer in visual.GetComponentsInChildren<Renderer>(true))
        {
            var mesh = MeshOf(renderer);
            // string.Join writes a null texture as an empty string, so "[a  c]" means the material
            // has no _GenTex.
            Console.WriteLine("  " + (mesh ? mesh.name : "(no mesh)") + ": " + string.Join(", ", renderer.sharedMaterials.Select(m =>
                m.name + " [" + string.Join(" ", new[] { "_MainTex", "_GenTex", "_NormTex" }.Select(p => m.GetTexture(p)?.name)) + "]")));
        }
    }

    static void PrintArmourLook()
    {
        var visuals = Ids.Take(3).Select(id => ItemManager.Instance.InstantiateVisuals(Prefab(id))).ToList();
        visuals.Add(ItemManager.Instance.InstantiateSpecialVisuals(Prefab(-847551)));
        foreach (var visual in visuals)
            Describe(visual.gameObject);
        // The game puts the visual back under the pool id of the prefab it was made from.
        ItemManager.Instance.Internal_PutBackVisual(ResourcesPrefabManager.ChestDonor, visuals[0]);
        // Found by reference; the stub's unpatched body files it under 3000, the ChestDonor id
        // passed in, so any other key comes from a patch.
        Console.WriteLine(visuals[0].name + " went to pool "
            + ItemManager.Instance.Pools.First(pool => pool.Value.Contains(visuals[0])).Key);
    }

    /// <summary>As the game: the Cierzo General Store with the host character.</summary>
    public static Merchant Store(string holder = "jFw7BReLDkW6NT5msHloig", string scene = "CierzoNewTerrain")
    {
        var host = new GameObject("Host").AddComponent<Character>();
        host.UID = new UID("HostCharacterUID");
        CharacterManager.Instance.WorldHostCharacter = host;
        var merchant = new GameObject("Merchant") { scene = new UnityEngine.SceneManagement.Scene { name = scene } }.AddComponent<Merchant>();
        merchant.HolderUID = new UID(holder);
        var pouch = new GameObject("Pouch").AddComponent<MerchantPouch>();
        pouch.Merchant = merchant;
        merchant.MerchantPouch = pouch;
        return merchant;
    }

    public static string Stock(Merchant merchant)
    {
        return string.Join(", ", merchant.MerchantPouch.GetComponentsInChildren<Item>(true).Select(item => item.Name));
    }

    static void PrintStore()
    {
        var merchant = Store();
        var host = CharacterManager.Instance.GetWorldHostCharacter();
        var pouch = (MerchantPouch)merchant.MerchantPouch;
        // Stock is first read after this call, so whatever the call and any patch on it put into
        // the pouch shows in the first listing.
        merchant.OnReceiveConfirmStartShopping(true, host);
        Console.WriteLine("Pouch: " + Stock(merchant) + "; " + SeededStock());
        foreach (var id in Ids)
            Console.WriteLine("  " + Prefab(id).Name + " costs " + Prefab(id).GetBuyValue(host, merchant, false));
        var bought = pouch.GetItemsFromID(-848551).FirstOrDefault();
        // FirstOrDefault gives null when no -848551 item is in the pouch, and ?. then skips it;
        // otherwise reparenting moves the item out of the pouch hierarchy Stock reads.
        bought?.transform.SetParent(host.transform);
        // Starting from GameTime 0, this gives 168, at or past a next refresh time of 0 or of the
        // 168 an earlier refresh would set, so the refresh is due.
        EnvironmentConditions.GameTime += MerchantPouch.RefreshInterval;
        pouch.RefreshInventory(null);
        Console.WriteLine("After buying and a refresh: " + Stock(merchant));
    }

    static void PrintWeapons()
    {
        var sword = ItemManager.Instance.InstantiateVisuals(Prefab(-848551));
        Describe(sword.gameObject);
        Describe(ItemManager.Instance.InstantiateVisuals(Prefab(-848552)).gameObject);
        var slot = new GameObject("RightHand").AddComponent<VisualSlot>();
        slot.PositionVisuals(Prefab(-848551));
        Describe(slot.CurrentVisual.gameObject);
        // The clone of the -848551 visual is made for the donor item, so it is named "2000_v" and
        // its ItemVisual takes id 2000.
        Describe(SideLoader.CustomItemVisuals.CloneAndSetVisuals(Prefab(ResourcesPrefabManager.SwordDonor), sword.gameObject, false));
        foreach (var id in new[] { -848551, -848552, ResourcesPrefabManager.SwordDonor })
            Console.WriteLine("Icon of " + Prefab(id).Name + ": " + ResourcesPrefabManager.Instance.GetItemIcon(Prefab(id)).texture.name);
    }
}
