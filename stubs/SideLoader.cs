/*
 * Small working replacement for SideLoader, written from the plugin's calls: its plugin reads the
 * item templates (SideLoader/Items/*.xml beside the plugins) at start, and once the game has
 * loaded its prefabs clones each template's donor item to the new id, gives it the name and its
 * own visuals, registers it and applies the template. Also equipment stats and item drops.
 */
using System.IO;
using System.Runtime.CompilerServices;
using System.Xml.Serialization;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace SideLoader
{
    [BepInPlugin(GUID, "SideLoader", "3.8.4")]
    public sealed class SL : BaseUnityPlugin
    {
        public const string GUID = "com.sinai.SideLoader";
        private static SL_Item[] templates;
        private static BepInEx.Logging.ManualLogSource log;

        private void Awake()
        {
            log = Logger;
            var folder = Path.Combine(Paths.PluginPath, "SideLoader", "Items");
            var serializer = new XmlSerializer(typeof(SL_Item));
            var files = Directory.Exists(folder) ? Directory.GetFiles(folder, "*.xml") : new string[0];
            System.Array.Sort(files);
            templates = System.Array.ConvertAll(files, file =>
            {
                using (var stream = File.OpenRead(file)) return (SL_Item)serializer.Deserialize(stream);
            });
            new Harmony(GUID).Patch(AccessTools.Method(typeof(ResourcesPrefabManager), nameof(ResourcesPrefabManager.Load)),
                postfix: new HarmonyMethod(typeof(SL), nameof(ApplyTemplates)));
        }

        private static void ApplyTemplates(ResourcesPrefabManager __instance)
        {
            foreach (var template in templates)
            {
                var donor = __instance.GetItemPrefab(template.Target_ItemID);
                if (!donor)
                {
                    log.LogWarning("Template " + template.New_ItemID + ": no item " + template.Target_ItemID + " to copy.");
                    continue;
                }
                var item = Object.Instantiate(donor.gameObject).GetComponent<Item>();
                item.ItemID = template.New_ItemID;
                item.name = item.ItemID + "_" + template.Name;
                item.VisualPrefab = CustomItemVisuals.CloneAndSetVisuals(item, donor.VisualPrefab.gameObject, false).transform;
                if (donor.SpecialVisualPrefab)
                    item.SpecialVisualPrefab = CustomItemVisuals.CloneAndSetVisuals(item, donor.SpecialVisualPrefab.gameObject, true).transform;
                __instance.AddItemPrefab(item);
                template.ApplyToItem(item);
            }
        }
    }

    public class SL_Item
    {
        public int Target_ItemID;
        public int New_ItemID;
        public string Name;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ApplyToItem(Item item)
        {
            if (Name != null) item.Name = Name;
        }
    }

    public class SL_EquipmentStats
    {
        public float? Movement_Penalty;
        public float? Pouch_Bonus;

        public void ApplyToItem(EquipmentStats stats)
        {
            if (Movement_Penalty.HasValue) stats.MovementPenalty = Movement_Penalty.Value;
            if (Pouch_Bonus.HasValue) stats.PouchCapacityBonus = Pouch_Bonus.Value;
        }
    }

    public class SL_ItemDrop
    {
        public int DroppedItemID;
        public int MinQty = 1;
        public int MaxQty = 1;

        /// <summary>Puts between MinQty and MaxQty new items of the id into the container.</summary>
        public void GenerateDrop(Transform container)
        {
            var prefab = ResourcesPrefabManager.Instance.GetItemPrefab(DroppedItemID);
            int count = new System.Random().Next(MinQty, MaxQty + 1);
            for (int i = 0; prefab && i < count; i++)
                Object.Instantiate(prefab.gameObject).transform.SetParent(container);
        }
    }

    public static class CustomItemVisuals
    {
        /// <summary>Clones the visual for the item, named after the item's id, and returns the clone.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static GameObject CloneAndSetVisuals(Item item, GameObject original, bool special)
        {
            var clone = Object.Instantiate(original);
            var visual = clone.GetComponent<ItemVisual>();
            clone.name = item.ItemID + (special ? "_e_v" : "_v");
            if (visual) visual.ItemID = item.ItemID;
            return clone;
        }
    }
}
