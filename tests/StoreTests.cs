/*
 * Checks the store behaviour through Host's store and pouch: buy prices for the new items,
 * restocking of bought items on a due refresh by the host only, and one-time seeding recorded in
 * the config's SeededStock key. Shop opens the store for the host character and returns
 * Host.Stock, so each call also runs the seeding path. Tests that call Host.Start again keep the
 * same config folder, and so the same key.
 */
using System.IO;
using System.Linq;
using Xunit;

public class StoreTests
{
    /// <summary>
    /// The key has two entries, the second with a :specops suffix, and the tests compare it against
    /// this text after seeding.
    /// </summary>
    const string Seeded = "SeededStock = HostCharacterUID:jFw7BReLDkW6NT5msHloig,HostCharacterUID:jFw7BReLDkW6NT5msHloig:specops";
    static Character Buyer { get { return CharacterManager.Instance.GetWorldHostCharacter(); } }

    static string Shop(Merchant store)
    {
        store.OnReceiveConfirmStartShopping(true, Buyer);
        return Host.Stock(store);
    }

    [Fact]
    public void TheStoreSellsTheFiveAtItsOwnPrices()
    {
        Game.StartFresh();
        var store = Host.Store();
        Assert.Equal(new[] { 650, 500, 500, 750, 750 }, Host.Ids.Select(id => Host.Prefab(id).GetBuyValue(Buyer, store, false)));
        var chest = Host.Prefab(-847550);
        // Another holder UID or another scene falls back to the item's own Value.
        Assert.Equal(chest.Value, chest.GetBuyValue(Buyer, Host.Store("OtherHolderUID"), false));
        Assert.Equal(chest.Value, chest.GetBuyValue(Buyer, Host.Store(scene: "Berg"), false));
        Assert.Equal(400, Host.Prefab(ResourcesPrefabManager.SwordDonor).GetBuyValue(Buyer, store, false));
    }

    [Fact]
    public void AnItemTheBuyerJustSoldKeepsTheRebuyPrice()
    {
        Game.StartFresh();
        var store = Host.Store();
        var sold = Host.Prefab(-848551);
        sold.PreviousOwnerUID = "HostCharacterUID";
        // The buyer owned this item and the rebuy time is one unit ahead; the third argument then
        // picks Value when false and 750 when true.
        sold.RebuyLimitTime = EnvironmentConditions.GameTime + 1;
        Assert.Equal(sold.Value, sold.GetBuyValue(Buyer, store, false));
        Assert.Equal(750, sold.GetBuyValue(Buyer, store, true));
    }

    /// <summary>A new save's store, stocked by its first refresh, after the sword was bought.</summary>
    static MerchantPouch PouchAfterTheSwordWasBought()
    {
        Game.StartFresh();
        var pouch = (MerchantPouch)Host.Store().MerchantPouch;
        pouch.RefreshInventory(null);
        // Unparenting the sword takes it out of the pouch, which stands for the purchase.
        pouch.GetItemsFromID(-848551)[0].transform.SetParent(null);
        return pouch;
    }

    [Fact]
    public void ADueRefreshAddsBackEachMissingItemOnce()
    {
        var pouch = PouchAfterTheSwordWasBought();
        // Advancing time by exactly RefreshInterval is enough to make the refresh due.
        EnvironmentConditions.GameTime += MerchantPouch.RefreshInterval;
        Assert.Contains("Cierzo General Store restock confirmed Cierzo SpecOp Sword (-848551)", Game.Log(() => pouch.RefreshInventory(null)));
        // Each id appears once, so the four items still in stock are not added again.
        Assert.Equal(Host.Ids.OrderBy(id => id), pouch.GetComponentsInChildren<Item>(true).Select(item => item.ItemID).OrderBy(id => id));
    }

    [Fact]
    public void NoRestockWhenNotDueAtAnotherStoreOrOnAClient()
    {
        var pouch = PouchAfterTheSwordWasBought();
        // A second refresh right away is not due, so the sword stays missing.
        pouch.RefreshInventory(null);
        Assert.Empty(pouch.GetItemsFromID(-848551));
        var other = Host.Store("OtherHolderUID");
        other.MerchantPouch.GetComponent<MerchantPouch>().RefreshInventory(null);
        Assert.Equal("", Host.Stock(other));
        // The static client flag is reset in finally, so later tests run as host again.
        PhotonNetwork.isNonMasterClientInRoom = true;
        try
        {
            var client = Host.Store();
            client.MerchantPouch.GetComponent<MerchantPouch>().RefreshInventory(null);
            Assert.Equal("", Host.Stock(client));
        }
        finally { PhotonNetwork.isNonMasterClientInRoom = false; }
    }

    [Fact]
    public void ANewSaveIsSeededOnceAcrossARestart()
    {
        Game.StartFresh();
        Assert.Equal("Champion Armor, Champion Helm, Champion Boots, Cierzo SpecOp Sword, Cierzo SpecOp Dagger", Shop(Host.Store()));
        Assert.Equal(Seeded, Host.SeededStock());
        // Host.Start reuses the config folder, so the recorded key stops a second seeding.
        Host.Start();
        Assert.Equal("", Shop(Host.Store()));
    }

    [Fact]
    public void ASaveWithTheOlderKeyGetsOnlyTheWeapons()
    {
        Game.StartFresh();
        File.WriteAllText(Host.ConfigFile(),
            "[CierzoGeneralStore]\nSeededStock = HostCharacterUID:jFw7BReLDkW6NT5msHloig\n");
        // The entry without the suffix counts as the armour already stocked, so only the weapons
        // are added and the key gains the suffixed entry.
        Host.Start();
        Assert.Equal("Cierzo SpecOp Sword, Cierzo SpecOp Dagger", Shop(Host.Store()));
        Assert.Equal(Seeded, Host.SeededStock());
    }

    [Fact]
    public void AnItemThatCannotBeStockedIsTriedAgain()
    {
        Game.StartFresh();
        var store = Host.Store();
        Host.Prefab(-848552).IsPendingDestroy = true;
        Assert.Contains("Cierzo General Store is still missing item -848552.", Game.Log(() => Shop(store)));
        // Nothing is recorded while an item fails, so the next visit tries again.
        Assert.Equal("SeededStock =", Host.SeededStock());
        Host.Prefab(-848552).IsPendingDestroy = false;
        Shop(store);
        // One live dagger shows that the retry stocked it.
        Assert.Single(store.MerchantPouch.GetComponent<MerchantPouch>().GetItemsFromID(-848552), item => !item.IsPendingDestroy);
        Assert.Equal(Seeded, Host.SeededStock());
    }
}
