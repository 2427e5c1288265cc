/*
 * Adds three armour pieces and two weapons to one general store and gives the armour its own look,
 * stats and prices by patching game, SideLoader and Unity-facing methods with Harmony in Awake.
 * When a visual is built, FinishInstance hands the weapons to SpecOpWeapons, or reshapes the chest
 * collar or trims the helmet from embedded mesh data and swaps the donor material's textures.
 * ApplyChampionStats overwrites armour stats after SideLoader applies an item template, and
 * SetShopPrice fixes prices only at the one store. Stock is added once per save owner and store
 * when shopping starts, recorded as keys in a config string, and topped up by a prefix and postfix
 * pair around each due pouch refresh.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using SideLoader;
using UnityEngine;

/// <summary>
/// BepInEx loads this plugin only when SideLoader is present, since SL_Item, SL_EquipmentStats and
/// SL_ItemDrop are used directly.
/// </summary>
[BepInDependency("com.sinai.SideLoader", BepInDependency.DependencyFlags.HardDependency)]
[BepInPlugin(PluginId, "Cierzo SpecOps", "1.0.0")]
public sealed class ChampionSet : BaseUnityPlugin
{
    /// <summary>
    /// Serves as both the BepInEx plugin GUID and the Harmony instance id.
    /// </summary>
    private const string PluginId = "local.welvera.championset";
    private const int ArmorId = -847550;
    private const int HelmetId = -847551;
    private const int BootsId = -847552;
    internal const int SwordId = -848551;
    internal const int DaggerId = -848552;
    private const int WeaponPrice = 750;
    private const int ChestPrice = 650;
    private const int HelmetPrice = 500;
    private const int BootsPrice = 500;
    private const string GeneralStoreId = "jFw7BReLDkW6NT5msHloig";
    private static readonly int[] ShopItems = { ArmorId, HelmetId, BootsId, SwordId, DaggerId };
    private static readonly int MainTex = Shader.PropertyToID("_MainTex");
    private static readonly int GenTex = Shader.PropertyToID("_GenTex");
    /// <summary>
    /// Private resistance array of EquipmentStats, read and replaced through reflection in
    /// ApplyChampionStats.
    /// </summary>
    private static readonly FieldInfo Resistances = AccessTools.Field(typeof(EquipmentStats), "m_damageResistance");
    /// <summary>
    /// Keyed by the source helmet mesh. A null value records a mask that did not match, so the
    /// mismatch is logged once and not retried.
    /// </summary>
    private static readonly Dictionary<Mesh, Mesh> FeatherlessMeshes =
        new Dictionary<Mesh, Mesh>();
    /// <summary>
    /// Keyed by the source chest mesh. A null value records collar data that did not match, so that
    /// mesh is not checked again.
    /// </summary>
    private static readonly Dictionary<Mesh, Mesh> FittedCollars =
        new Dictionary<Mesh, Mesh>();
    /// <summary>
    /// Only materials whose _MainTex name starts with this prefix are replaced; any other material
    /// on the visual is left as it is.
    /// </summary>
    private const string DonorAtlas = "tex_cha_ringmailarmor";
    private static ConfigEntry<string> seededInventories;
    /// <summary>
    /// In-memory copy of the config list, compared ordinally because the keys are built from UIDs.
    /// </summary>
    private static HashSet<string> seededInventoryKeys;
    private static Texture2D albedo, surface;
    private static BepInEx.Logging.ManualLogSource log;
    private void Awake()
    {
        log = Logger;
        // A stored value such as "A:B,A:B:specops" becomes a two-key set; an empty value gives an
        // empty set because empty entries are removed.
        seededInventories = Config.Bind("CierzoGeneralStore", "SeededStock", "",
            "Internal record of saves where the initial Cierzo SpecOp stock has been added.");
        seededInventoryKeys = new HashSet<string>(
            seededInventories.Value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries),
            StringComparer.Ordinal);
        // The albedo is loaded as sRGB and the surface texture as linear. Both are shared by every
        // replacement material, so they load before any patch is installed.
        albedo = LoadTexture("ChampionAlbedo", false);
        surface = LoadTexture("ChampionSurface", true);
        var harmony = new Harmony(PluginId);
        // The weapon patches go on the same Harmony instance as the armour patches.
        SpecOpWeapons.Initialize(harmony);

        var keepInOwnPool = new HarmonyMethod(typeof(ChampionSet),
            nameof(KeepVisualInOwnPool));
        // Both put-back methods take a pool id and the visual's Transform; the prefix can rewrite
        // that id before the game uses it.
        foreach (var methodName in new[] { "Internal_PutBackVisual", "Internal_PutBackSpecialVisual" })
            harmony.Patch(AccessTools.Method(typeof(ItemManager), methodName,
                new[] { typeof(int), typeof(Transform) }), prefix: keepInOwnPool);
        var finishInstance = new HarmonyMethod(typeof(ChampionSet), nameof(FinishInstance));
        // Runs after the game instantiates a visual, receiving the Item and the Transform it
        // returned.
        foreach (var methodName in new[] { "InstantiateVisuals", "InstantiateSpecialVisuals" })
            harmony.Patch(AccessTools.Method(typeof(ItemManager), methodName,
                new[] { typeof(Item) }), postfix: finishInstance);
        harmony.Patch(AccessTools.Method(typeof(SL_Item), nameof(SL_Item.ApplyToItem), new[] { typeof(Item) }),
            postfix: new HarmonyMethod(typeof(ChampionSet), nameof(ApplyChampionStats)));
        // Priority Last makes this postfix run after other GetBuyValue postfixes, so its price is
        // the one returned.
        harmony.Patch(AccessTools.Method(typeof(Item), nameof(Item.GetBuyValue),
            new[] { typeof(Character), typeof(Merchant), typeof(bool) }),
            postfix: new HarmonyMethod(typeof(ChampionSet), nameof(SetShopPrice)) { priority = Priority.Last });
        // Decide before a refresh whether it restocks, then add the stock afterwards.
        harmony.Patch(AccessTools.Method(typeof(MerchantPouch), nameof(MerchantPouch.RefreshInventory),
            new[] { typeof(Dropable) }),
            prefix: new HarmonyMethod(typeof(ChampionSet), nameof(BeforeRestock)),
            postfix: new HarmonyMethod(typeof(ChampionSet), nameof(StockShop)));
        // Seed the existing General Store when the player chooses Shopping.
        harmony.Patch(AccessTools.Method(typeof(Merchant), nameof(Merchant.OnReceiveConfirmStartShopping),
            new[] { typeof(bool), typeof(Character) }),
            prefix: new HarmonyMethod(typeof(ChampionSet), nameof(SeedExistingStock)));
    }

    private static Texture2D LoadTexture(string resource, bool linear)
    {
        // LoadImage resizes this 2x2 placeholder to the image size; mipmaps are enabled and
        // anisotropic filtering is set to 4.
        var texture = new Texture2D(2, 2, TextureFormat.RGBA32, true, linear)
        {
            name = resource,
            anisoLevel = 4
        };
        // A missing resource gives a null stream, so CopyTo throws and Awake stops before any
        // patch is installed.
        using (var stream = typeof(ChampionSet).Assembly.GetManifestResourceStream(resource))
        using (var copy = new System.IO.MemoryStream())
        {
            stream.CopyTo(copy);
            // Passing true to LoadImage frees the CPU copy of the pixels after upload.
            if (!texture.LoadImage(copy.ToArray(), true))
                throw new System.IO.InvalidDataException("Could not decode " + resource);
        }
        return texture;
    }

    // Return pooled Champion visuals to the pool of the item named by the visual.
    private static void KeepVisualInOwnPool(ref int __0, Transform __1)
    {
        if (!__1)
            return;
        var visual = __1.GetComponent<ItemVisual>();
        if (!visual)
            return;
        // FinishInstance puts the item id at the front of each armour visual's name, so the id
        // read back here sends the visual to its own pool rather than the one the game passed.
        int pool = visual.GetItemIDFromName();
        if (Array.IndexOf(ShopItems, pool) >= 0)
            __0 = pool;
    }

    private static void FinishInstance(Item __0, Transform __result)
    {
        if (!__0 || !__result || Array.IndexOf(ShopItems, __0.ItemID) < 0)
            return;
        int id = __0.ItemID;
        // Weapons skip all mesh and material work here.
        if (id == SwordId || id == DaggerId)
        {
            SpecOpWeapons.Apply(__result.gameObject, id);
            return;
        }

        var visual = __result.GetComponent<ItemVisual>();
        // Only a visual that belongs to this exact item is renamed and changed.
        if (!visual || visual.ItemID != id)
            return;
        // A special helmet visual becomes "-847551_Champion_e_v"; invariant culture keeps the
        // minus sign the same on any locale.
        visual.name = id.ToString(System.Globalization.CultureInfo.InvariantCulture)
            + (visual.IsSpecialVisual ? "_Champion_e_v" : "_Champion_v");

        int swapped = 0;
        // Passing true includes inactive child renderers.
        foreach (var renderer in __result.GetComponentsInChildren<Renderer>(true))
        {
            // Meshes are swapped before materials: the collar only on the chest and the trimmed
            // mesh only on the helmet.
            if (id == ArmorId)
                FitCollar(renderer as SkinnedMeshRenderer);
            if (id == HelmetId)
                ApplyTrimmedMesh(renderer);
            // The sharedMaterials getter returns a copy of the array, so edits take effect only
            // when it is assigned back below.
            var materials = renderer.sharedMaterials;
            bool changed = false;
            for (int slot = 0; slot < materials.Length; slot++)
            {
                var material = materials[slot];
                // Both texture slots are required because both are replaced.
                if (!material || !material.HasProperty(MainTex) || !material.HasProperty(GenTex))
                    continue;
                var texture = material.GetTexture(MainTex);
                if (!texture || !texture.name.StartsWith(
                    DonorAtlas, StringComparison.Ordinal))
                    continue;

                // Copy the donor material and replace only the albedo and the
                // surface texture, keeping the rest of its settings.
                var replacement = new Material(material)
                {
                    name = "mat_cha_Champion"
                };
                replacement.SetTexture(MainTex, albedo);
                replacement.SetTexture(GenTex, surface);
                // Detail maps are switched off and the normal and specular-gloss keywords are
                // switched on so that the new textures drive shading.
                replacement.DisableKeyword("_DETAIL");
                replacement.DisableKeyword("_DETAIL_ALBEDO");
                replacement.DisableKeyword("_DETAIL_TEXTURED");
                replacement.EnableKeyword("_NORMALMAP");
                replacement.EnableKeyword("_SPECGLOSSMAP");
                // _SpecBoost is set to 0.015 and _GlossMin and _SmoothMin to 0.035, each only
                // where the shader has that property.
                foreach (var name in new[] { "_SpecBoost", "_GlossMin", "_SmoothMin" })
                    if (replacement.HasProperty(name))
                        replacement.SetFloat(name, name == "_SpecBoost" ? 0.015f : 0.035f);
                materials[slot] = replacement;
                changed = true;
                swapped++;
            }
            if (changed)
                renderer.sharedMaterials = materials;
        }
        if (swapped == 0)
            log.LogWarning("No Caldera Mail material found on " + __result.name);
        else
            log.LogInfo("Assigned " + swapped + " private Champion Set material(s) to item "
                + id + " on " + __result.name + " (visual pool " + visual.GetItemIDFromName() + ")");
    }

    // Swap the donor armor mesh for a copy whose collar vertices come from
    // the embedded collar data.
    private static void FitCollar(SkinnedMeshRenderer renderer)
    {
        if (!renderer || !renderer.sharedMesh)
            return;
        var source = renderer.sharedMesh;
        string asset;
        // The male and female donor meshes each have their own embedded collar data; any other
        // mesh on the chest is left unchanged.
        if (source.name == "mdl_cha_ringMailarmor")
            asset = "ChampionCollarMale";
        else if (source.name == "mdl_cha_ringMailarmor_female")
            asset = "ChampionCollarFemale";
        else
            return;
        // The fitted mesh, or null, is built once per source mesh and reused for every later
        // visual.
        if (!FittedCollars.TryGetValue(source, out var fitted))
        {
            fitted = CreateCollarMesh(source, asset);
            FittedCollars.Add(source, fitted);
            if (fitted)
                log.LogInfo("Champion Armor is using the level turtleneck on " + source.name + ".");
            else
                log.LogWarning("Champion collar did not match " + source.name + ".");
        }
        if (fitted)
            renderer.sharedMesh = fitted;
    }

    private static Mesh CreateCollarMesh(Mesh source, string asset)
    {
        // Resource layout: vertex count, triangle hash, index count, collar count, then for each
        // collar vertex its index, position xyz and normal xyz, with each value four bytes long.
        using (var stream = typeof(ChampionSet).Assembly.GetManifestResourceStream(asset))
        using (var reader = new System.IO.BinaryReader(stream))
        {
            int vertexCount = reader.ReadInt32();
            uint triangleHash = reader.ReadUInt32();
            int indexCount = reader.ReadInt32();
            // A mesh that is unreadable or shaped differently returns null, and the donor mesh
            // stays in use.
            if (!source.isReadable || source.vertexCount != vertexCount
                || source.subMeshCount != 1 || source.GetIndexCount(0) != indexCount)
                return null;
            // FNV-1a over every triangle index, so any change in index order or content gives a
            // different hash.
            uint hash = 2166136261;
            foreach (var index in source.GetTriangles(0))
                hash = (hash ^ (uint)index) * 16777619;
            if (hash != triangleHash)
                return null;
            var vertices = source.vertices;
            var normals = source.normals;
            var tangents = source.tangents;
            var boneWeights = source.boneWeights;
            // Bone 17 must exist in the bind poses because the collar is blended onto it below.
            if (boneWeights.Length != vertexCount || source.bindposes.Length <= 17)
                return null;

            int collarCount = reader.ReadInt32();
            // The size check follows the layout: 16 header bytes plus 28 per collar vertex, so 100
            // vertices need 2816 bytes. Bad data here throws, unlike the mismatch checks above,
            // which return null.
            if (collarCount < 0 || collarCount > vertexCount
                || stream.Length != 16 + 7 * 4 * (long)collarCount
                || normals.Length != vertexCount)
                throw new System.IO.InvalidDataException("Invalid Champion collar mesh data.");
            int[] collar = new int[collarCount];
            // Ends as the highest collar y and sets the top of the weight blend below.
            float neckline = float.NegativeInfinity;
            for (int n = 0; n < collarCount; n++)
            {
                int i = reader.ReadInt32();
                if (i < 0 || i >= vertexCount)
                    throw new System.IO.InvalidDataException("Invalid Champion collar vertex.");
                vertices[i] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                collar[n] = i;
                neckline = Mathf.Max(neckline, vertices[i].y);
                var decodedNormal = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                normals[i] = decodedNormal;
                // The old tangent is projected onto the plane of the new normal and keeps its
                // handedness in w; a near-zero result leaves the tangent unchanged.
                if (tangents.Length == vertexCount)
                {
                    var t = tangents[i];
                    var tangent = Vector3.ProjectOnPlane(new Vector3(t.x, t.y, t.z), decodedNormal);
                    if (tangent.sqrMagnitude > 1e-8f)
                    {
                        tangent.Normalize();
                        tangents[i] = new Vector4(tangent.x, tangent.y, tangent.z, t.w);
                    }
                }
            }
            // The copy leaves the shared source mesh untouched; the arrays edited above are
            // written only into the copy.
            var mesh = UnityEngine.Object.Instantiate(source);
            mesh.name = source.name + "_ChampionTurtleneck";
            foreach (int i in collar)
            {
                // Blend the upper collar towards bone 17, smoothly rising to
                // full weight near the top of the collar.
                float a = Mathf.InverseLerp(1.578f, neckline - 0.0125f, vertices[i].y);
                a = a * a * (3f - 2f * a);
                if (a > 0f)
                    boneWeights[i] = BlendCollarWeight(boneWeights[i], 17, a);
            }
            mesh.vertices = vertices;
            mesh.boneWeights = boneWeights;
            mesh.normals = normals;
            if (tangents.Length == vertexCount) mesh.tangents = tangents;
            // Source bounds are copied so culling matches the donor mesh.
            mesh.bounds = source.bounds;
            return mesh;
        }
    }

    private static BoneWeight BlendCollarWeight(BoneWeight original, int bone, float amount)
    {
        // At full strength the vertex follows the target bone alone.
        if (amount >= 1f)
            return new BoneWeight { boneIndex0 = bone, weight0 = 1f };
        var weights = new Dictionary<int, float> { { bone, amount } };
        var bones = new[] { original.boneIndex0, original.boneIndex1,
            original.boneIndex2, original.boneIndex3 };
        var values = new[] { original.weight0, original.weight1,
            original.weight2, original.weight3 };
        // Existing weights are scaled by 1 minus amount and merged with any existing share of the
        // target bone. For example, bone 5 at 1.0 with amount 0.25 gives bone 5 at 0.75 and bone
        // 17 at 0.25.
        for (int i = 0; i < values.Length; i++)
        {
            if (values[i] <= 0f) continue;
            weights.TryGetValue(bones[i], out float existing);
            weights[bones[i]] = existing + values[i] * (1f - amount);
        }
        var sorted = new List<KeyValuePair<int, float>>(weights);
        sorted.Sort((left, right) => right.Value.CompareTo(left.Value));
        bones = new int[4];
        values = new float[4];
        float total = 0;
        // Up to five bones can result, so the weakest is dropped and the rest are divided by their
        // sum; the caller passes only amounts above zero, so that sum is never zero.
        for (int i = 0; i < Math.Min(4, sorted.Count); i++)
        {
            bones[i] = sorted[i].Key;
            values[i] = sorted[i].Value;
            total += values[i];
        }
        // Keep the four strongest influences and normalize them.
        return new BoneWeight
        {
            boneIndex0 = bones[0], boneIndex1 = bones[1],
            boneIndex2 = bones[2], boneIndex3 = bones[3],
            weight0 = values[0] / total, weight1 = values[1] / total,
            weight2 = values[2] / total, weight3 = values[3] / total
        };
    }

    private static void ApplyTrimmedMesh(Renderer renderer)
    {
        var skinned = renderer as SkinnedMeshRenderer;
        // Worn helmets use a SkinnedMeshRenderer and the world variant is read through its
        // MeshFilter, so both paths are covered.
        var filter = skinned ? null : renderer.GetComponent<MeshFilter>();
        var source = skinned ? skinned.sharedMesh : (filter ? filter.sharedMesh : null);
        if (!source || (source.name != "mdl_cha_ringMailarmorHelm"
            && source.name != "mdl_cha_ringMailarmorHelmWorld"))
            return;
        // The trim is done once per source mesh, and a failed match is cached as null.
        if (!FeatherlessMeshes.TryGetValue(source, out var trimmed))
        {
            trimmed = TrimMesh(source);
            FeatherlessMeshes.Add(source, trimmed);
            if (!trimmed)
                log.LogWarning("Champion mesh mask did not match " + source.name);
        }
        if (!trimmed)
            return;
        if (skinned) skinned.sharedMesh = trimmed;
        else filter.sharedMesh = trimmed;
    }

    // Embedded data is: vertex count, index count, triangle FNV-1a hash,
    // removed triangle count, then the removed triangle indexes.
    private static Mesh TrimMesh(Mesh source)
    {
        // The mask resource is named after the source mesh; its header order differs from the
        // collar data: vertex count, index count, then hash.
        using (var stream = typeof(ChampionSet).Assembly.GetManifestResourceStream(source.name))
        using (var reader = new System.IO.BinaryReader(stream))
        {
            int vertexCount = reader.ReadInt32();
            int indexCount = reader.ReadInt32();
            uint hash = reader.ReadUInt32();
            if (!source.isReadable || source.vertexCount != vertexCount
                || source.subMeshCount != 1 || source.GetIndexCount(0) != indexCount)
                return null;
            var triangles = source.GetTriangles(0);
            uint observed = 2166136261;
            foreach (var index in triangles)
                observed = (observed ^ (uint)index) * 16777619;
            if (observed != hash)
                return null;
            // Entries are triangle numbers, not index positions: removing triangle 2 drops indices
            // 6, 7 and 8.
            int removedCount = reader.ReadInt32();
            var remove = new HashSet<int>();
            for (int n = 0; n < removedCount; n++) remove.Add(reader.ReadInt32());
            var kept = new List<int>(triangles.Length - removedCount * 3);
            for (int i = 0; i < triangles.Length; i += 3)
                if (!remove.Contains(i / 3)) { kept.Add(triangles[i]); kept.Add(triangles[i + 1]); kept.Add(triangles[i + 2]); }
            var mesh = UnityEngine.Object.Instantiate(source);
            mesh.name = source.name + "_ChampionTrimmed";
            // Bounds are not recalculated, so the trimmed helmet keeps the source bounds.
            mesh.SetTriangles(kept, 0, false);
            return mesh;
        }
    }

    // Per-instance stats for the Champion armor pieces.
    private static void ApplyChampionStats(Item __0)
    {
        // Only the three armour pieces get these stats.
        if (!__0 || __0.ItemID == SwordId || __0.ItemID == DaggerId
            || Array.IndexOf(ShopItems, __0.ItemID) < 0)
            return;
        var stats = __0.GetComponent<EquipmentStats>();
        if (!stats)
            return;
        var id = __0.ItemID;
        bool isChest = id == ArmorId;
        var changes = new SL_EquipmentStats();
        // Boots get a movement penalty of -15 and other pieces -5; the pouch bonus is 8 on the
        // chest and 2 elsewhere.
        changes.Movement_Penalty = id == BootsId ? -15f : -5f;
        changes.Pouch_Bonus = isChest ? 8f : 2f;
        changes.ApplyToItem(stats);
        // The array is cloned, filled and assigned back whole through reflection instead of being
        // edited in place.
        var values = (float[])((float[])Resistances.GetValue(stats)).Clone();
        // The chest gets 12, 34 and 26; the helmet and boots get half of each.
        float sharedResistance = isChest ? 12f : 6f;
        values[(int)DamageType.Types.Ethereal] = sharedResistance;
        values[(int)DamageType.Types.Decay] = sharedResistance;
        values[(int)DamageType.Types.Electric] = isChest ? 34f : 17f;
        values[(int)DamageType.Types.Frost] = isChest ? 26f : 13f;
        values[(int)DamageType.Types.Fire] = sharedResistance;
        Resistances.SetValue(stats, values);
    }

    private static string ShopName(Merchant merchant)
    {
        if (!merchant)
            return null;
        // Returns a name only for the one store in that scene, so null also works as the filter
        // for every shop patch.
        if (merchant.gameObject.scene.name != "CierzoNewTerrain"
            || (string)merchant.HolderUID != GeneralStoreId)
            return null;
        return "Cierzo General Store";
    }

    private static void SetShopPrice(Item __instance, Character __0, Merchant __1, bool __2,
        ref int __result)
    {
        if (Array.IndexOf(ShopItems, __instance.ItemID) < 0 || ShopName(__1) == null)
            return;
        // Keep vanilla rebuy pricing for items the player just sold; otherwise
        // use the fixed price.
        if (!__2 && __0 && EnvironmentConditions.GameTime < __instance.RebuyLimitTime
            && __instance.PreviousOwnerUID == (string)__0.UID)
            return;
        __result = PriceFor(__instance.ItemID);
    }

    private static void BeforeRestock(MerchantPouch __instance, double ___m_nextRefreshTime, out bool __state)
    {
        // Read in the prefix, before RefreshInventory runs, against the pouch's scheduled refresh
        // time; it is only true on the host or offline, at this store, and when that time has been
        // reached.
        __state = ShopName(__instance.Merchant) != null && !PhotonNetwork.isNonMasterClientInRoom
            && EnvironmentConditions.GameTime >= ___m_nextRefreshTime;
    }

    private static int PriceFor(int id)
    {
        // The chest costs 650, the helmet and boots 500, and the weapons 750; any other id falls
        // back to 500.
        if (id == ArmorId)
            return ChestPrice;
        if (id == HelmetId || id == BootsId)
            return HelmetPrice;
        return id == SwordId || id == DaggerId ? WeaponPrice : HelmetPrice;
    }

    // Keep one permanent stack per shop. Do not restore from a save record: a
    // missing stack means the player bought that counted item.
    private static Item FindStock(MerchantPouch pouch, int id)
    {
        // Returns the first item with this id that exists and is not pending destruction, or null.
        return pouch.GetItemsFromID(id).Find(item => item && !item.IsPendingDestroy);
    }

    private static Item EnsureStock(MerchantPouch pouch, int id)
    {
        var existing = FindStock(pouch, id);
        // An id with no prefab is never dropped, and null is returned.
        if (existing || !ResourcesPrefabManager.Instance.GetItemPrefab(id))
            return existing;
        // Generates one item into the pouch, then searches again so that null means the drop did
        // not take.
        new SL_ItemDrop { DroppedItemID = id, MinQty = 1, MaxQty = 1 }.GenerateDrop(pouch.transform);
        return FindStock(pouch, id);
    }

    private static void StockShop(MerchantPouch __instance, bool __state)
    {
        // Only restock when the prefix saw a due refresh of this store on the host.
        if (!__state)
            return;
        // Each due restock adds back any of the five items that are missing, without adding
        // duplicates.
        foreach (var id in ShopItems)
        {
            var stock = EnsureStock(__instance, id);
            if (stock)
                log.LogInfo(ShopName(__instance.Merchant) + " restock confirmed " + stock.Name + " (" + id
                    + ") in the merchant pouch.");
        }
    }

    private static void SeedExistingStock(Merchant __instance, bool __0, Character __1)
    {
        // Runs only when the first argument is true, a character is given, and this is not a
        // non-master client.
        if (!__0 || !__1 || PhotonNetwork.isNonMasterClientInRoom)
            return;
        string name = ShopName(__instance);
        if (name == null)
            return;
        var pouch = __instance.MerchantPouch as MerchantPouch;
        var saveOwner = CharacterManager.Instance.GetWorldHostCharacter();
        if (!pouch || !saveOwner)
            return;
        // Keys are "hostUID:holderUID", plus ":specops" once the weapons are in; the host
        // character's UID ties the record to the save owner.
        string merchantKey = (string)saveOwner.UID + ":" + (string)__instance.HolderUID;
        string specOpKey = merchantKey + ":specops";
        if (seededInventoryKeys.Contains(specOpKey))
            return;

        bool ready = true;
        bool existingSave = seededInventoryKeys.Contains(merchantKey);
        // A save that holds only the older merchant key gets just the two weapons; a new save gets
        // all five items.
        foreach (var id in existingSave ? new[] { SwordId, DaggerId } : ShopItems)
        {
            var stock = EnsureStock(pouch, id);
            if (!stock)
            {
                ready = false;
                log.LogWarning(name + " is still missing item " + id + ".");
                continue;
            }
            log.LogInfo(name + " shop confirmed " + stock.Name + " (" + id + ") at "
                + stock.GetBuyValue(__1, __instance, true) + " silver.");
        }
        // Keys are stored only when every item was found, so a failed item is tried again the next
        // time shopping starts.
        if (ready)
        {
            seededInventoryKeys.Add(merchantKey);
            seededInventoryKeys.Add(specOpKey);
            // Writes the whole set back to the config as a comma-separated list.
            seededInventories.Value = string.Join(",", seededInventoryKeys);
        }
    }
}
