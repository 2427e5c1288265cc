/*
 * Swaps the materials and icons of two item IDs for copies that carry embedded textures.
 * Initialize loads every texture once and then patches four methods; the awake, equip and clone
 * postfixes all lead into Apply, while the icon postfix replaces the sprite directly. Apply and
 * Finish share two caches: Finishes maps each original material to its single textured copy, and
 * Donors maps each copy back to its original, so repeated passes reuse copies instead of stacking
 * new ones. Initialize must run before any patched method fires, since the hooks read the static
 * textures.
 */
using BepInEx;
using HarmonyLib;
using SideLoader;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

// Replaces the full Marauder legendaries in place; both share suffix-free
// names, StableHash IDs and the same visual template as their absence
// variants, so no resource is patched.
internal static class SpecOpWeapons
{
    const int SwordId = ChampionSet.SwordId, DaggerId = ChampionSet.DaggerId;
    static Texture2D dagger, daggerSurface, daggerNormal;
    static Texture2D blade, bladeSurface, bladeNormal;
    static Texture2D hilt, hiltSurface, hiltNormal;
    static Sprite daggerIcon, swordIcon;
    static bool IsSpecWeapon(int id) { return id == SwordId || id == DaggerId; }

    internal static void Initialize(Harmony harmony)
    {
        // Albedo maps load as sRGB (linear false), while surface and normal maps hold non-colour
        // data and load linear.
        dagger = Load("DaggerAlbedo", false);
        daggerSurface = Load("DaggerSurface", true);
        daggerNormal = Load("DaggerNormal", true);
        // Icon textures are loaded without mipmaps.
        var sourceIcon = Load("DaggerIcon", false, false);
        // Each sprite covers the whole texture, pivots at its centre and uses 100 pixels per unit.
        daggerIcon = Sprite.Create(sourceIcon, new Rect(0f, 0f, sourceIcon.width, sourceIcon.height), new Vector2(0.5f, 0.5f), 100f);
        blade = Load("BladeAlbedo", false);
        bladeSurface = Load("BladeSurface", true);
        bladeNormal = Load("BladeNormal", true);
        hilt = Load("HiltAlbedo", false);
        hiltSurface = Load("HiltSurface", true);
        hiltNormal = Load("HiltNormal", true);
        var gladiusIcon = Load("GladiusIcon", false, false);
        swordIcon = Sprite.Create(gladiusIcon, new Rect(0f, 0f, gladiusIcon.width, gladiusIcon.height), new Vector2(0.5f, 0.5f), 100f);

        // Harmony runs higher priorities first, so priority 0 places a postfix after the other
        // postfixes on the same method.
        harmony.Patch(AccessTools.Method(typeof(ItemVisual), "Awake"), postfix: Hook("AfterVisualAwake", 400));
        harmony.Patch(AccessTools.Method(typeof(VisualSlot), "PositionVisuals", new Type[] { typeof(Item) }),
            postfix: Hook("AfterEquip", 0));
        // Runs inside same-item swaps, so it also repaints a cached clone the
        // game would otherwise hand back.
        harmony.Patch(AccessTools.Method(AccessTools.TypeByName("SideLoader.CustomItemVisuals"), "CloneAndSetVisuals"),
            postfix: Hook("AfterClone", 0));
        // Load/Server init bake icons before visuals exist.
        harmony.Patch(AccessTools.Method(typeof(ResourcesPrefabManager), "GetItemIcon", new Type[] { typeof(Item) }),
            postfix: Hook("AfterIcon", 400));
    }

    private static HarmonyMethod Hook(string method, int priority = 400)
    {
        return new HarmonyMethod(typeof(SpecOpWeapons), method) { priority = priority };
    }

    private static Texture2D Load(string name, bool linear, bool mipmaps = true)
    {
        // LoadImage resizes the texture to the decoded image, so the 2x2 size does not persist.
        var texture = new Texture2D(2, 2, TextureFormat.RGBA32, mipmaps, linear)
        {
            name = name,
            anisoLevel = mipmaps ? 4 : 1
        };
        // The name must match an embedded resource exactly, and the stream is buffered because
        // LoadImage takes a byte array.
        using (var stream = typeof(SpecOpWeapons).Assembly.GetManifestResourceStream(name))
        using (var memory = new MemoryStream())
        {
            stream.CopyTo(memory);
            // Passing true frees the CPU-side pixel copy after upload, which leaves the texture
            // unreadable from scripts, and a decode failure throws.
            if (!texture.LoadImage(memory.ToArray(), true)) throw new InvalidDataException("Could not decode " + name);
        }
        return texture;
    }

    private static void AfterVisualAwake(ItemVisual __instance)
    {
        int id = __instance.GetItemIDFromName();
        if (IsSpecWeapon(id)) Apply(__instance.gameObject, id);
    }

    private static void AfterEquip(VisualSlot __instance, Item __0)
    {
        if (!__0 || !IsSpecWeapon(__0.ItemID)) return;
        var visual = __instance.CurrentVisual;
        // Acts only when the slot's current visual belongs to the item just positioned, so a
        // visual left over from another item is untouched.
        if (visual && visual.GetItemIDFromName() == __0.ItemID) Apply(visual.gameObject, __0.ItemID);
    }

    // The hook that makes the art survive swaps: every cached clone passes
    // through SideLoader, and a clone the game reuses is no longer a fresh mesh.
    private static void AfterClone(Item __0, GameObject __1, GameObject __result)
    {
        // The result must be a different object from the source. Once any finish exists, every
        // clone goes through Apply, and for other IDs that maps finished materials back to their
        // donors.
        if (__0 && __result && __result != __1 && (IsSpecWeapon(__0.ItemID) || Donors.Count > 0)) Apply(__result, __0.ItemID);
    }

    private static void AfterIcon(Item __0, ref Sprite __result)
    {
        if (__0 && IsSpecWeapon(__0.ItemID)) __result = __0.ItemID == SwordId ? swordIcon : daggerIcon;
    }

    internal static void Apply(GameObject model, int id)
    {
        // Passing true includes inactive children, so parts that are hidden at the time still get
        // the finish.
        foreach (var renderer in model.GetComponentsInChildren<Renderer>(true))
        {
            // sharedMaterials hands back an array copy, so edits take effect only when assigned
            // back, which happens once per renderer and only if something changed.
            var materials = renderer.sharedMaterials;
            bool changed = false;
            for (int i = 0; i < materials.Length; i++)
            {
                var current = materials[i];
                if (!current) continue;
                // The first pass on a dagger material finds no donor, so the original is finished
                // and assigned. On a later pass the current material is that copy, its donor is
                // found, Replacement returns the same cached copy, and the slot is skipped.
                var original = Donors.TryGetValue(current, out var donor) ? donor : current;
                var wanted = Replacement(original, id);
                if (wanted == current) continue;
                materials[i] = wanted;
                changed = true;
            }
            if (changed) renderer.sharedMaterials = materials;
        }
    }

    private static readonly Dictionary<Material, Material> Finishes = new Dictionary<Material, Material>();
    private static readonly Dictionary<Material, Material> Donors = new Dictionary<Material, Material>();

    private static Material Replacement(Material original, int id)
    {
        // Matching goes by name prefix or exact name for each ID. The sword has a blade set and a
        // hilt set, and any other material comes back unchanged.
        if (id == DaggerId && (original.name.StartsWith("mat_itm_daggerWide", StringComparison.Ordinal) ||
            original.name == "Broad Dagger (Old Legion)")) return Finish(original, dagger, daggerSurface, daggerNormal);
        if (id == SwordId && (original.name.StartsWith("mat_itm_hugeSword", StringComparison.Ordinal) ||
            original.name.StartsWith("BladeAlbedo (Old Legion)", StringComparison.Ordinal))) return Finish(original, blade, bladeSurface, bladeNormal);
        if (id == SwordId && (original.name.StartsWith("mat_env_atlasStoneOrnate", StringComparison.Ordinal) ||
            original.name.StartsWith("HiltAlbedo (Old Legion)", StringComparison.Ordinal))) return Finish(original, hilt, hiltSurface, hiltNormal);
        return original;
    }

    private static Material Finish(Material original, Texture2D color, Texture2D surface, Texture2D normal)
    {
        // A cached copy is returned, so each original yields exactly one finished material.
        if (Finishes.TryGetValue(original, out var result)) return result;

        // The copy constructor keeps the original shader and its other settings.
        result = new Material(original) { name = color.name + " (Cierzo SpecOp)" };
        result.SetTexture("_MainTex", color);
        result.SetTexture("_GenTex", surface);
        result.SetTexture("_NormTex", normal);
        // Detail and spec-colour keywords are turned off and the normal-map and spec-gloss
        // keywords turned on, so the shader samples the new textures.
        foreach (var keyword in new[]
        {
            "_DETAIL", "_DETAIL_ALBEDO", "_DETAIL_MASK", "_DETAIL_MULX2",
            "_DETAIL_TEXTURED", "_SPEC_COLOR"
        })
            result.DisableKeyword(keyword);
        result.EnableKeyword("_NORMALMAP");
        result.EnableKeyword("_SPECGLOSSMAP");
        // These floats are set only where the shader defines them.
        foreach (var property in new[] { "_SpecBoost", "_GlossMin", "_SmoothMin" })
            if (result.HasProperty(property)) result.SetFloat(property, property == "_SpecBoost" ? 0.015f : 0.035f);

        // The reverse entry lets Apply recover the original from a copy it meets later.
        Finishes.Add(original, result);
        Donors.Add(result, original);
        return result;
    }
}
