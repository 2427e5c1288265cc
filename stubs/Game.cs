/*
 * Stand-in for the game's own assembly and PhotonNetwork: the types and members the plugin calls,
 * reads or patches, with plain working bodies, and five donor items (chest armour, helmet, boots,
 * a large sword and a wide dagger) whose visuals carry the meshes and materials the plugin looks
 * for. Every patched method is a real, non-inlined body so that Harmony's patches take.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;

public struct UID
{
    private readonly string value;
    public UID(string value) { this.value = value; }
    public static explicit operator string(UID uid) { return uid.value; }
}

public static class PhotonNetwork
{
    /// <summary>
    /// A plain field that stays false unless set, where in PUN it is a read-only property worked
    /// out from the room and master-client state.
    /// </summary>
    public static bool isNonMasterClientInRoom;
}

public static class EnvironmentConditions
{
    public static double GameTime;
}

public class DamageType
{
    public enum Types { Physical, Ethereal, Decay, Electric, Frost, Fire }
}

public class Character : MonoBehaviour
{
    public UID UID;
}

public class CharacterManager
{
    public static readonly CharacterManager Instance = new CharacterManager();
    public Character WorldHostCharacter;
    public Character GetWorldHostCharacter() { return WorldHostCharacter; }
}

public class Dropable : MonoBehaviour { }

public class Item : MonoBehaviour
{
    public int ItemID;
    public string Name;
    public int Value;
    public bool IsPendingDestroy;
    public double RebuyLimitTime;
    public string PreviousOwnerUID;
    public Transform VisualPrefab, SpecialVisualPrefab;
    public Sprite ItemIcon;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public int GetBuyValue(Character player, Merchant merchant, bool ignoreRebuy)
    {
        return Value;
    }
}

public class EquipmentStats : MonoBehaviour
{
    public float MovementPenalty, PouchCapacityBonus;
    private float[] m_damageResistance = Enumerable.Repeat(3f, 6).ToArray();
    public float GetDamageResistance(DamageType.Types type) { return m_damageResistance[(int)type]; }
}

public class ItemVisual : MonoBehaviour
{
    public int ItemID;
    public bool IsSpecialVisual;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        if (ItemID == 0) ItemID = GetItemIDFromName();
    }

    /// <summary>The leading integer of the visual's name, or -1 when it has none.</summary>
    public int GetItemIDFromName()
    {
        var match = Regex.Match(name, @"^-?\d+");
        return match.Success ? int.Parse(match.Value) : -1;
    }
}

public class VisualSlot : MonoBehaviour
{
    public ItemVisual CurrentVisual;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PositionVisuals(Item item)
    {
        CurrentVisual = Object.Instantiate(item.VisualPrefab.gameObject).GetComponent<ItemVisual>();
        CurrentVisual.transform.SetParent(transform);
    }
}

public class ItemManager
{
    public static readonly ItemManager Instance = new ItemManager();
    public readonly Dictionary<int, List<Transform>> Pools = new Dictionary<int, List<Transform>>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Transform InstantiateVisuals(Item item)
    {
        return Object.Instantiate(item.VisualPrefab.gameObject).transform;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Transform InstantiateSpecialVisuals(Item item)
    {
        return Object.Instantiate(item.SpecialVisualPrefab.gameObject).transform;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Internal_PutBackVisual(int id, Transform visual) { Pool(id).Add(visual); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Internal_PutBackSpecialVisual(int id, Transform visual) { Pool(id).Add(visual); }

    private List<Transform> Pool(int id)
    {
        if (!Pools.TryGetValue(id, out var pool)) Pools.Add(id, pool = new List<Transform>());
        return pool;
    }
}

public class ItemContainer : MonoBehaviour { }

public class MerchantPouch : ItemContainer
{
    public const double RefreshInterval = 168;
    public Merchant Merchant;
    private double m_nextRefreshTime;

    public List<Item> GetItemsFromID(int id)
    {
        return GetComponentsInChildren<Item>(true).Where(item => item.ItemID == id).ToList();
    }

    /// <summary>When due, the game's own refresh moves the next refresh time on.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RefreshInventory(Dropable dropable)
    {
        if (EnvironmentConditions.GameTime >= m_nextRefreshTime)
            m_nextRefreshTime = EnvironmentConditions.GameTime + RefreshInterval;
    }
}

public class Merchant : MonoBehaviour
{
    public UID HolderUID;
    public ItemContainer MerchantPouch;
    public Character ShoppingCharacter;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnReceiveConfirmStartShopping(bool accepted, Character character)
    {
        if (accepted) ShoppingCharacter = character;
    }
}

public class ResourcesPrefabManager
{
    public static readonly ResourcesPrefabManager Instance = new ResourcesPrefabManager();
    private readonly Dictionary<int, Item> prefabs = new Dictionary<int, Item>();
    public const int ChestDonor = 3000, HelmetDonor = 3001, BootsDonor = 3002, SwordDonor = 2000, DaggerDonor = 2001;

    public Item GetItemPrefab(int id) { return prefabs.TryGetValue(id, out var item) ? item : null; }
    public void AddItemPrefab(Item item) { prefabs[item.ItemID] = item; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Sprite GetItemIcon(Item item) { return item.ItemIcon; }

    /// <summary>Builds the donor item prefabs; mods hook in after it to add their own.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Load()
    {
        prefabs.Clear();
        var atlas = Material("mat_cha_ringmailarmor", "tex_cha_ringmailarmor_d");
        var chest = Visual(ChestDonor + "_MailArmor_v", false,
            Part<SkinnedMeshRenderer>(Strip("mdl_cha_ringMailarmor", 8), atlas),
            Part<SkinnedMeshRenderer>(Strip("mdl_cha_ringMailarmor_female", 10), atlas),
            Part<MeshRenderer>(null, Material("mat_cha_leatherBelt", "tex_cha_leatherBelt_d")));
        Add(ChestDonor, "Mail Armor", 300, chest, null);
        Add(HelmetDonor, "Mail Helm", 150,
            Visual(HelmetDonor + "_MailHelm_v", false, Part<SkinnedMeshRenderer>(Strip("mdl_cha_ringMailarmorHelm", 6), atlas)),
            Visual(HelmetDonor + "_MailHelm_e_v", true, Part<MeshRenderer>(Strip("mdl_cha_ringMailarmorHelmWorld", 7), atlas)));
        Add(BootsDonor, "Mail Boots", 150, Visual(BootsDonor + "_MailBoots_v", false, Part<MeshRenderer>(null, atlas)), null);
        Add(SwordDonor, "Great Sword", 400, Visual(SwordDonor + "_GreatSword_v", false,
            Part<MeshRenderer>(null, Material("mat_itm_hugeSword_d", "tex_itm_hugeSword_d"),
                Material("mat_env_atlasStoneOrnate_a", "tex_env_atlasStoneOrnate_d"), Material("mat_itm_leatherGrip", "tex_itm_leatherGrip_d"))), null);
        Add(DaggerDonor, "Wide Dagger", 200, Visual(DaggerDonor + "_WideDagger_v", false,
            Part<MeshRenderer>(null, Material("mat_itm_daggerWide_d", "tex_itm_daggerWide_d"))), null);
    }

    private void Add(int id, string name, int value, GameObject visual, GameObject special)
    {
        var item = new GameObject(name).AddComponent<Item>();
        item.ItemID = id;
        item.Name = name;
        item.Value = value;
        item.VisualPrefab = visual.transform;
        item.SpecialVisualPrefab = special ? special.transform : null;
        item.ItemIcon = Sprite.Create(new Texture2D(64, 64, TextureFormat.RGBA32, false, false) { name = "tex_icon_" + id },
            new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f), 100f);
        var stats = item.gameObject.AddComponent<EquipmentStats>();
        stats.MovementPenalty = -3f;
        stats.PouchCapacityBonus = 1f;
        AddItemPrefab(item);
    }

    private static GameObject Visual(string name, bool special, params GameObject[] parts)
    {
        var visual = new GameObject(name);
        var component = visual.AddComponent<ItemVisual>();
        component.IsSpecialVisual = special;
        foreach (var part in parts)
            part.transform.SetParent(visual.transform);
        return visual;
    }

    private static GameObject Part<T>(Mesh mesh, params Material[] materials) where T : Renderer
    {
        var part = new GameObject(mesh ? mesh.name : materials[0].name);
        var renderer = part.AddComponent<T>();
        renderer.sharedMaterials = materials;
        if (renderer is SkinnedMeshRenderer skinned) skinned.sharedMesh = mesh;
        else if (mesh) part.AddComponent<MeshFilter>().sharedMesh = mesh;
        return part;
    }

    private static Material Material(string name, string texture)
    {
        var material = new Material(Shader.Find("Custom/Main Set")) { name = name };
        material.SetTexture("_MainTex", new Texture2D(256, 256, TextureFormat.RGBA32, true, false) { name = texture });
        material.SetTexture("_GenTex", new Texture2D(256, 256, TextureFormat.RGBA32, true, true) { name = texture + "_gen" });
        material.SetTexture("_NormTex", new Texture2D(256, 256, TextureFormat.RGBA32, true, true) { name = texture + "_n" });
        material.SetFloat("_SpecBoost", 0.2f);
        material.SetFloat("_GlossMin", 0.1f);
        material.EnableKeyword("_DETAIL");
        material.EnableKeyword("_DETAIL_ALBEDO");
        material.EnableKeyword("_SPEC_COLOR");
        return material;
    }

    /// <summary>A readable strip of count vertices rising up the body, skinned to bones 3, 5 and 17.</summary>
    private static Mesh Strip(string name, int count)
    {
        var triangles = new List<int>();
        for (int i = 0; i + 2 < count; i++) triangles.AddRange(new[] { i, i + 1, i + 2 });
        var mesh = new Mesh
        {
            name = name,
            vertices = Enumerable.Range(0, count).Select(i => new Vector3(i % 2 * 0.2f, 1.4f + i * 0.04f, 0f)).ToArray(),
            normals = Enumerable.Repeat(new Vector3(0f, 0f, 1f), count).ToArray(),
            tangents = Enumerable.Repeat(new Vector4(1f, 0f, 0f, 1f), count).ToArray(),
            boneWeights = Enumerable.Repeat(new BoneWeight { boneIndex0 = 3, weight0 = 0.5f, boneIndex1 = 5, weight1 = 0.3f, boneIndex2 = 17, weight2 = 0.2f }, count).ToArray(),
            bindposes = new Matrix4x4[20],
            bounds = new Bounds(new Vector3(0.1f, 1.55f, 0f), new Vector3(0.2f, 0.4f, 0.1f))
        };
        mesh.SetTriangles(triangles, 0, true);
        return mesh;
    }
}
