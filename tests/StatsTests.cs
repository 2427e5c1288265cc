/*
 * Checks the equipment stats that the plugin's templates give the three armour pieces, and that
 * weapons, donors and other items keep their default stats.
 */
using System.Linq;
using Xunit;

public class StatsTests
{
    static float[] Stats(int id)
    {
        var stats = Host.Prefab(id).GetComponent<EquipmentStats>();
        // Physical resistance is not in Host.Resistances, so the first test reads it separately.
        return new[] { stats.MovementPenalty, stats.PouchCapacityBonus }
            .Concat(Host.Resistances.Select(stats.GetDamageResistance)).ToArray();
    }

    [Fact]
    public void TemplatesGiveTheArmourItsStats()
    {
        Game.StartFresh();
        // Movement, pouch, then Ethereal, Decay, Fire, Electric, Frost.
        Assert.Equal(new[] { -5f, 8f, 12f, 12f, 12f, 34f, 26f }, Stats(-847550));
        Assert.Equal(new[] { -5f, 2f, 6f, 6f, 6f, 17f, 13f }, Stats(-847551));
        Assert.Equal(new[] { -15f, 2f, 6f, 6f, 6f, 17f, 13f }, Stats(-847552));
        Assert.Equal(3f, Host.Prefab(-847550).GetComponent<EquipmentStats>().GetDamageResistance(DamageType.Types.Physical));
    }

    [Fact]
    public void WeaponsDonorsAndOtherItemsKeepTheirStats()
    {
        Game.StartFresh();
        // Running ApplyToItem on a donor must leave every item below at the default values.
        new SideLoader.SL_Item().ApplyToItem(Host.Prefab(ResourcesPrefabManager.ChestDonor));
        var untouched = new[] { -3f, 1f, 3f, 3f, 3f, 3f, 3f };
        foreach (var id in new[] { -848551, -848552, 3000, 3001, 3002 })
            Assert.Equal(untouched, Stats(id));
    }
}
