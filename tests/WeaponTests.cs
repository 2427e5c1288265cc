/*
 * Checks the SpecOp sword and dagger: their visuals get finished copies of the donor's materials,
 * and the copies are the same whichever path builds the visual, whether Awake, VisualSlot
 * positioning or CloneAndSetVisuals. A clone made for another item gets the donor materials back,
 * and both weapons show their own icons. AssertFinish holds the common finish that every replaced
 * material must have.
 */
using System.Linq;
using SideLoader;
using UnityEngine;
using Xunit;

public class WeaponTests
{
    static Material[] Materials(Component visual) { return Materials(visual.gameObject); }
    /// <summary>
    /// Collects the sharedMaterials of every renderer, inactive ones included, in renderer order.
    /// </summary>
    static Material[] Materials(GameObject visual)
    {
        return visual.GetComponentsInChildren<Renderer>(true).SelectMany(r => r.sharedMaterials).ToArray();
    }

    static void AssertFinish(Material material, string set, string surface, string normal)
    {
        Assert.Equal(set + " (Cierzo SpecOp)", material.name);
        // Texture names are matched by shader property in the order _MainTex, _GenTex, _NormTex,
        // and the finish drops detail and spec colour and uses the same 0.015 boost and 0.035
        // gloss floor as the armour.
        Assert.Equal(new[] { set, surface, normal }, new[] { "_MainTex", "_GenTex", "_NormTex" }.Select(p => material.GetTexture(p).name));
        Assert.False(material.IsKeywordEnabled("_DETAIL") || material.IsKeywordEnabled("_DETAIL_ALBEDO") || material.IsKeywordEnabled("_SPEC_COLOR"));
        Assert.True(material.IsKeywordEnabled("_NORMALMAP") && material.IsKeywordEnabled("_SPECGLOSSMAP"));
        Assert.Equal(0.015f, material.GetFloat("_SpecBoost"));
        Assert.Equal(0.035f, material.GetFloat("_GlossMin"));
    }

    [Fact]
    public void TheSwordAndDaggerGetTheirSpecOpMaterials()
    {
        Game.StartFresh();
        var sword = Materials(ItemManager.Instance.InstantiateVisuals(Host.Prefab(-848551)));
        AssertFinish(sword[0], "BladeAlbedo", "BladeSurface", "BladeNormal");
        AssertFinish(sword[1], "HiltAlbedo", "HiltSurface", "HiltNormal");
        // The third material, the grip, is not replaced.
        Assert.Equal("mat_itm_leatherGrip", sword[2].name);
        AssertFinish(Materials(ItemManager.Instance.InstantiateVisuals(Host.Prefab(-848552)))[0], "DaggerAlbedo", "DaggerSurface", "DaggerNormal");
    }

    [Fact]
    public void AwakeEquipAndCloneShareOneCopyPerOriginal()
    {
        Game.StartFresh();
        var donor = Host.Prefab(ResourcesPrefabManager.SwordDonor).VisualPrefab.gameObject;
        var named = Object.Instantiate(donor);
        // The copy is named like the sword's visual and then instantiated, so only the Awake path
        // can finish it.
        named.name = "-848551_v";
        var awake = Materials(Object.Instantiate(named));
        var slot = new GameObject("RightHand").AddComponent<VisualSlot>();
        slot.PositionVisuals(Host.Prefab(-848551));
        var cloned = Materials(CustomItemVisuals.CloneAndSetVisuals(Host.Prefab(-848551), donor, false));
        Assert.Equal(awake, Materials(slot.CurrentVisual));
        Assert.Equal(awake, cloned);
        // The grip is shared with the donor while the blade is a copy, and since all three paths
        // return equal arrays they share one copy per donor material.
        Assert.Same(Materials(donor)[2], cloned[2]);
        Assert.NotSame(Materials(donor)[0], cloned[0]);
    }

    [Fact]
    public void ACloneForAnotherItemGetsTheDonorMaterialsBack()
    {
        Game.StartFresh();
        var finished = ItemManager.Instance.InstantiateVisuals(Host.Prefab(-848551)).gameObject;
        var donor = Host.Prefab(ResourcesPrefabManager.SwordDonor);
        // Cloning a finished sword visual for the donor item must give back the donor's own
        // materials.
        Assert.Equal(Materials(donor.VisualPrefab), Materials(CustomItemVisuals.CloneAndSetVisuals(donor, finished, false)));
    }

    [Fact]
    public void ASlotHoldingAnotherItemsVisualIsLeftAlone()
    {
        Game.StartFresh();
        var sword = Host.Prefab(-848551);
        // The sword now uses the donor's visual, so the slot must show it unchanged.
        sword.VisualPrefab = Host.Prefab(ResourcesPrefabManager.SwordDonor).VisualPrefab;
        var slot = new GameObject("RightHand").AddComponent<VisualSlot>();
        slot.PositionVisuals(sword);
        Assert.Equal(Materials(sword.VisualPrefab), Materials(slot.CurrentVisual));
    }

    [Fact]
    public void TheWeaponsShowTheirOwnIcons()
    {
        Game.StartFresh();
        var icons = new[] { -848551, -848552, ResourcesPrefabManager.SwordDonor }
            .Select(id => ResourcesPrefabManager.Instance.GetItemIcon(Host.Prefab(id))).ToArray();
        Assert.Equal(new[] { "GladiusIcon", "DaggerIcon", "tex_icon_2000" }, icons.Select(icon => icon.texture.name));
        var sprite = icons[0];
        // The sword's sprite spans its whole texture, with a centred pivot at 100 pixels per unit.
        Assert.Equal(new[] { 0f, 0f, sprite.texture.width, sprite.texture.height },
            new[] { sprite.rect.x, sprite.rect.y, sprite.rect.width, sprite.rect.height });
        Assert.Equal(new[] { 0.5f, 0.5f, 100f }, new[] { sprite.pivot.x, sprite.pivot.y, sprite.pixelsPerUnit });
    }
}
