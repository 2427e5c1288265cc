/*
 * Checks the Champion armour's visuals: each one is built through ItemManager from a prefab that
 * Host looks up, and then its renderers, materials and meshes are read back. Every test calls
 * Game.StartFresh first, and several edit a prefab's renderers before they build a visual. The
 * checks cover names and per-item materials, the refit of the chest meshes and their bone weights,
 * and the trimmed helmet triangles. They also cover falling back to the donor data with a single
 * warning, and which pool a visual goes back to.
 */
using System.Linq;
using UnityEngine;
using Xunit;

public class ArmourTests
{
    /// <summary>
    /// Special visuals come from InstantiateSpecialVisuals, and the first test shows that their
    /// names carry an extra _e before _v.
    /// </summary>
    static Transform Visual(int id, bool special = false)
    {
        var item = Host.Prefab(id);
        return special ? ItemManager.Instance.InstantiateSpecialVisuals(item) : ItemManager.Instance.InstantiateVisuals(item);
    }

    static Mesh[] Meshes(Transform visual)
    {
        // Inactive children are included, and Where(m => m) uses Unity's bool conversion to drop
        // renderers with no mesh, so indexes count only real meshes.
        return visual.GetComponentsInChildren<Renderer>(true).Select(Host.MeshOf).Where(m => m).ToArray();
    }

    [Fact]
    public void ArmourVisualsGetTheChampionNameAndMaterial()
    {
        Game.StartFresh();
        string log = Game.Log(() =>
        {
            Assert.Equal(new[] { "-847550_Champion_v", "-847551_Champion_v", "-847551_Champion_e_v", "-847552_Champion_v" },
                new[] { Visual(-847550), Visual(-847551), Visual(-847551, true), Visual(-847552) }.Select(v => v.name));
        });
        Assert.Contains("Assigned 2 private Champion Set material(s) to item -847550", log);
        // Renderer order fixes the indexes: materials[0] is a Champion material and materials[2]
        // is the belt, which keeps its detail keyword while the Champion finish turns detail off.
        var materials = Visual(-847550).GetComponentsInChildren<Renderer>(true).SelectMany(r => r.sharedMaterials).ToArray();
        Assert.Equal(new[] { "mat_cha_Champion", "mat_cha_Champion", "mat_cha_leatherBelt" }, materials.Select(m => m.name));
        var champion = materials[0];
        Assert.Equal("ChampionAlbedo", champion.GetTexture("_MainTex").name);
        Assert.Equal("ChampionSurface", champion.GetTexture("_GenTex").name);
        Assert.False(champion.IsKeywordEnabled("_DETAIL") || champion.IsKeywordEnabled("_DETAIL_ALBEDO"));
        Assert.True(champion.IsKeywordEnabled("_NORMALMAP") && champion.IsKeywordEnabled("_SPECGLOSSMAP"));
        Assert.Equal(0.015f, champion.GetFloat("_SpecBoost"));
        Assert.Equal(0.035f, champion.GetFloat("_GlossMin"));
        Assert.True(materials[2].IsKeywordEnabled("_DETAIL"));
    }

    [Fact]
    public void AVisualWithoutTheDonorMaterialIsLeftAsItWas()
    {
        Game.StartFresh();
        // The first renderer of this prefab gets the chest's belt materials from its third
        // renderer, so it lacks the material that would be replaced.
        var renderer = Host.Prefab(-847552).VisualPrefab.GetComponentsInChildren<Renderer>(true)[0];
        var belt = Host.Prefab(-847550).VisualPrefab.GetComponentsInChildren<Renderer>(true)[2].sharedMaterials;
        renderer.sharedMaterials = belt;
        Transform visual = null;
        Assert.Contains("No Caldera Mail material found on", Game.Log(() => visual = Visual(-847552)));
        // The same reference shows that the belt material was neither copied nor swapped.
        Assert.Same(belt[0], visual.GetComponentsInChildren<Renderer>(true)[0].sharedMaterials[0]);
    }

    [Fact]
    public void ChestMeshesGetTheFittedCollarOnce()
    {
        Game.StartFresh();
        var donor = Meshes(Host.Prefab(ResourcesPrefabManager.ChestDonor).VisualPrefab);
        var fitted = Meshes(Visual(-847550));
        Assert.Equal(new[] { "mdl_cha_ringMailarmor_ChampionTurtleneck", "mdl_cha_ringMailarmor_female_ChampionTurtleneck" },
            fitted.Select(m => m.name));
        Assert.Equal(new Vector3(0f, 1.6f, 0.03f), fitted[0].vertices[6]);
        // The tangent stays perpendicular to the normal: 0.6 × 0.8 + 0.8 × (−0.6) = 0.
        Assert.Equal(new Vector3(0.6f, 0f, 0.8f), fitted[0].normals[6]);
        Assert.Equal(0.8f, fitted[0].tangents[6].x, 4);
        Assert.Equal(-0.6f, fitted[0].tangents[6].z, 4);
        // The bounds centre still matches the donor, even though vertex 6 moved.
        Assert.Equal(donor[0].bounds.center, fitted[0].bounds.center);
        Assert.NotEqual(fitted[0].vertices[6], donor[0].vertices[6]);
        Assert.Equal("mdl_cha_ringMailarmor", donor[0].name);
        Assert.Equal(17, fitted[1].boneWeights[9].boneIndex0);
        // A second visual returns the same fitted meshes, so the fit is not redone.
        Assert.Equal(fitted, Meshes(Visual(-847550)));
    }

    [Fact]
    public void CollarWeightsMergeTheTargetBoneAndStayNormalised()
    {
        Game.StartFresh();
        var weights = Meshes(Visual(-847550))[0].boneWeights;
        // Below the blend the donor's weights stay; at the top the vertex follows bone 17 alone.
        Assert.Equal(0.5f, weights[5].weight0);
        Assert.Equal(new BoneWeight { boneIndex0 = 17, weight0 = 1f }, weights[7]);
        // At y 1.6 the blend is 0.309: bone 17 keeps its 0.2 share scaled and adds it, then 3 and 5.
        var blended = weights[6];
        Assert.Equal(new[] { 17, 3, 5 }, new[] { blended.boneIndex0, blended.boneIndex1, blended.boneIndex2 });
        Assert.Equal(0.45f, blended.weight0, 2);
        Assert.Equal(0.35f, blended.weight1, 2);
        Assert.Equal(0.21f, blended.weight2, 2);
        // Each weight is checked to two places, but the sum is checked to five.
        Assert.Equal(1f, blended.weight0 + blended.weight1 + blended.weight2 + blended.weight3, 5);
    }

    [Fact]
    public void HelmetMeshesLoseTheMaskedTriangles()
    {
        Game.StartFresh();
        var worn = Meshes(Visual(-847551)).Single();
        var world = Meshes(Visual(-847551, true)).Single();
        Assert.Equal("mdl_cha_ringMailarmorHelm_ChampionTrimmed", worn.name);
        Assert.Equal("mdl_cha_ringMailarmorHelmWorld_ChampionTrimmed", world.name);
        // Triangles 1 and 3 of the worn strip and 0 and 4 of the world strip are removed.
        Assert.Equal(new[] { 0, 1, 2, 2, 3, 4 }, worn.GetTriangles(0));
        Assert.Equal(new[] { 1, 2, 3, 2, 3, 4, 3, 4, 5 }, world.GetTriangles(0));
        // The donor mesh still has 12 indices, four triangles, so trimming did not change it.
        Assert.Equal(12u, Meshes(Host.Prefab(ResourcesPrefabManager.HelmetDonor).VisualPrefab).Single().GetIndexCount(0));
    }

    [Fact]
    public void AMeshThatDoesNotMatchItsDataKeepsTheDonorAndWarnsOnce()
    {
        Game.StartFresh();
        var chest = Host.Prefab(-847550).VisualPrefab.GetComponentsInChildren<SkinnedMeshRenderer>(true)[0];
        var helmet = Host.Prefab(-847551).VisualPrefab.GetComponentsInChildren<SkinnedMeshRenderer>(true)[0];
        // The mesh has the chest donor's name but only three vertices, so only its data fails to
        // match.
        var other = new Mesh { name = "mdl_cha_ringMailarmor", vertices = new Vector3[3] };
        var reordered = Object.Instantiate(helmet.sharedMesh);
        reordered.name = helmet.sharedMesh.name;
        // Reversing the triangles keeps the helmet's name and index count but changes the index
        // order.
        reordered.SetTriangles(helmet.sharedMesh.GetTriangles(0).Reverse().ToList(), 0, false);
        chest.sharedMesh = other;
        helmet.sharedMesh = reordered;
        string log = Game.Log(() =>
        {
            Assert.Same(other, Meshes(Visual(-847550))[0]);
            Assert.Same(reordered, Meshes(Visual(-847551))[0]);
            // Building each visual again must not log the warning a second time.
            Visual(-847550);
            Visual(-847551);
        });
        Assert.Single(log.Split('\n'), line => line.Contains("Champion collar did not match mdl_cha_ringMailarmor."));
        Assert.Single(log.Split('\n'), line => line.Contains("Champion mesh mask did not match mdl_cha_ringMailarmorHelm"));
    }

    [Fact]
    public void ChampionVisualsGoBackToTheirOwnPool()
    {
        Game.StartFresh();
        var champion = Visual(-847551, true);
        var donor = Visual(ResourcesPrefabManager.HelmetDonor);
        // Both visuals go back under the donor id, yet the Champion visual must land in the
        // -847551 pool and the donor pool must hold only the donor visual.
        ItemManager.Instance.Internal_PutBackSpecialVisual(ResourcesPrefabManager.HelmetDonor, champion);
        ItemManager.Instance.Internal_PutBackVisual(ResourcesPrefabManager.HelmetDonor, donor);
        Assert.Contains(champion, ItemManager.Instance.Pools[-847551]);
        Assert.Equal(new[] { donor }, ItemManager.Instance.Pools[ResourcesPrefabManager.HelmetDonor]);
    }
}
