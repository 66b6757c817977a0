using System;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using ShopItemType = MainMenuUI.ShopItemType;

// The jobs that go through the game's server, against its stand-in.
public class ServerTests : IDisposable
{
    /// <summary>
    /// Holds the server most recently started by OpenShop. Dispose stops only this one, so a test
    /// that opens the shop twice must stop the first server itself.
    /// </summary>
    private GameServer server;

    // Starts the server, loads the scene signed in and opens ITEMS once the first refresh is in.
    private ServerState OpenShop(Action<ServerState> seed = null)
    {
        server = Scene.StartServer(seed);
        Scene.Load(server.State.session_token);
        Scene.OpenItems();
        // The MC line matching the server's balance marks the first refresh as done. Checks made
        // before it could read the client's defaults instead of the server's values.
        Scene.Until(() => Scene.Text("ShopCores") == $"MC: {server.State.permanent_cores:N0}");
        return server.State;
    }

    public void Dispose()
    {
        server?.Stop();
    }

    [Fact]
    public void McBuyAppliesTheServersDebitAndGrantsTheItem()
    {
        var state = OpenShop();
        Scene.Click("ShopBuyMc_0");
        // The 500 MC health potion takes the seeded 20,000 down to 19,500. The server's stock for
        // it ends at 1, and its inventory entry's mc count is 1.
        Scene.Until(() => Scene.Text("ShopCores") == "MC: 19,500");
        Assert.Equal(1, InventoryManager.Instance.GetInventoryCount(ShopItemType.HealthPotion));
        Assert.Equal(1, state.stock["health_potion"]);
        Assert.Equal(1, state.inventory["health_potion"].mc);
    }

    [Fact]
    public void McBuyRefusalsAndGuards()
    {
        var state = OpenShop(s =>
        {
            s.stock["hi_potion"] = 0;
            s.remote_strings["item_max_count_health_potion"] = "1";
        });
        // Hi-Potion's stock is seeded to 0, so its card shows OUT OF STOCK and both its buy
        // buttons are off.
        Assert.Equal("OUT OF STOCK", Scene.Text("ShopPrice_1"));
        Assert.False(Scene.Button("ShopBuyMc_1").interactable);
        Assert.False(Scene.Button("ShopBuyCc_1").interactable);

        // The server holds more than the client knows: its cap refusal shows as text, nothing is charged.
        state.inventory["pickaxe"] = new ServerState.Holding { count = 5 };
        // The pickaxe count was raised on the server only after the client's refresh. The client
        // still sees room and sends the buy, so the refusal comes back from the server.
        Scene.Click("ShopBuyMc_6");
        Scene.Until(() => Scene.Text("ShopMessage") == "You already own the maximum of this item.");
        Assert.Equal(20000, MetaProgression.Instance.permanentCores);
        Assert.Equal(0, InventoryManager.Instance.GetInventoryCount(ShopItemType.Pickaxe));

        // At the cap the client fetched (1), the buy stops before the server, which now allows more.
        state.remote_strings["item_max_count_health_potion"] = "10";
        // The server's cap is now 10, but the client keeps the 1 it fetched. The first buy goes
        // through and the second is stopped locally, so the server still holds one potion and
        // 19,500 MC.
        Scene.Click("ShopBuyMc_0");
        Scene.Until(() => InventoryManager.Instance.GetInventoryCount(ShopItemType.HealthPotion) == 1);
        Scene.Click("ShopBuyMc_0");
        // This uses a fixed wait rather than Until, because the check is that nothing changes.
        FrameLoop.RunFor(0.3);
        Assert.Equal(1, state.inventory["health_potion"].count);
        Assert.Equal(19500, state.permanent_cores);

        // Signed out, nothing is sent.
        Scene.Load();
        MetaProgression.Instance.permanentCores = 1000;
        Scene.OpenItems();
        Scene.Click("ShopBuyMc_0");
        FrameLoop.RunFor(0.3);
        Assert.Equal(1000, MetaProgression.Instance.permanentCores);
        Assert.Equal(19500, state.permanent_cores);
    }

    [Fact]
    public void RestockLineCountsDownThenRefillsFromTheServer()
    {
        // With a 2-second interval the restock line counts down from 0m 0, and then the server
        // refills the health potion stock to 2.
        var state = OpenShop(s => s.restock_interval_sec = 2);
        Assert.Equal("Shop fully stocked", Scene.Text("ShopRestock"));
        Scene.Click("ShopBuyMc_0");
        Scene.Until(() => Scene.Text("ShopRestock").StartsWith("Potions restock in: 0m 0"));
        Scene.Until(() => Scene.Text("ShopRestock") == "Shop fully stocked");
        Assert.Equal(2, state.stock["health_potion"]);
    }

    [Fact]
    public void CcBuyConfirmsThenSpendsAndCancelSpendsNothing()
    {
        var state = OpenShop();
        Scene.Click("ShopBuyCc_1");
        // The CC button opens a confirm modal first. Cancelling closes it, and the server keeps
        // its 150,000,000 dust, which is 150 CC at 1,000,000 dust per CC.
        Assert.Equal("CONFIRM CC PURCHASE", Scene.Text("Title"));
        Scene.Click("CcCancelBtn");
        Assert.False(Scene.Shown("CcPurchaseConfirmModal"));
        Assert.Equal(150_000_000, state.cc_balance_dust);

        Scene.Click("ShopBuyCc_1");
        Scene.Click("CcConfirmBtn");
        // Confirming charges 1.2 CC: 150,000,000 − 1,200,000 = 148,800,000 dust, shown as 148.8.
        Scene.Until(() => Scene.Text("ShopCc") == "CC: 148.8");
        Assert.Equal(1, state.inventory["hi_potion"].cc);
        Assert.Equal(1, InventoryManager.Instance.GetInventoryCount(ShopItemType.HiPotion));

        Scene.Click("ShopBuyCc_7");
        Scene.Click("CcConfirmBtn");
        Scene.Until(() => Scene.Text("ShopMessage") == "On-chain transfer failed. Try again.");
        Assert.Equal(148_800_000, state.cc_balance_dust);
    }

    [Fact]
    public void StatGemUseStartsTheCooldownThatCountsBackToFree()
    {
        // A 3-second cooldown lets the price step through WAIT 0:02, WAIT 0:01 and FREE within the
        // five-second limit of each Until.
        var state = OpenShop(s => s.stat_gem_cooldown_sec = 3);
        Scene.Click("ShopBuyMc_3");
        Assert.Equal("STAT GEM", Scene.Text("Title"));
        Scene.Click("StatGemUseBtn");
        Scene.Until(() => Scene.Text("ShopPrice_3") == "WAIT 0:02");
        Assert.False(Scene.Button("ShopBuyMc_3").interactable);
        Assert.NotNull(state.stat_gem_last_use);
        Assert.NotEqual("0", PlayerPrefs.GetString("statGemLastUseUtcTicks", "0"));
        Scene.Until(() => Scene.Text("ShopPrice_3") == "WAIT 0:01");
        Scene.Until(() => Scene.Text("ShopPrice_3") == "FREE");
        Assert.True(Scene.Button("ShopBuyMc_3").interactable);
    }

    [Fact]
    public void PipiPurchaseUnlocksEquipsAndRebuildsTheCard()
    {
        var state = OpenShop();
        Scene.Click("StoreTab_1");
        Scene.Click("PipiBuyBtn");
        Scene.Until(() => Scene.Shown("PipiOwned"));
        Assert.Equal("OWNED / EQUIPPED", Scene.Text("PipiOwned"));
        Assert.Equal("PIPI UNLOCKED", Scene.ToastText());
        Assert.False(Scene.Shown("PipiBuyBtn"));
        // Pipi costs 100 CC: 150,000,000 − 100,000,000 leaves 50,000,000 dust.
        Assert.Equal(50_000_000, state.cc_balance_dust);
        Assert.Contains("pipi", state.owned_skins);
    }

    [Fact]
    public void PipiRefusals()
    {
        var state = OpenShop(s => s.cc_balance_dust = 99_500_000);
        Scene.Click("StoreTab_1");
        Scene.Click("PipiBuyBtn");
        // 99.5 CC is short of Pipi's 100. The toast is read right after the click without waiting,
        // and the server's skins stay empty.
        Assert.Equal("NOT ENOUGH CC", Scene.ToastText());
        Assert.Empty(state.owned_skins);
        // The server is stopped here because the next OpenShop replaces the server field, and
        // Dispose would then stop only the second server.
        server.Stop();

        state = OpenShop(s => s.owned_skins.Add("pipi"));
        Scene.Click("StoreTab_1");
        Scene.Click("PipiBuyBtn");
        // When the server already owns Pipi, the buy ends with an already-owned toast. It still
        // equips the skin and charges nothing.
        Scene.Until(() => Scene.ToastText() == "PIPI ALREADY OWNED");
        Assert.Equal("pipi", CharacterSkinManager.Instance.EquippedSkinId);
        Assert.Equal(150_000_000, state.cc_balance_dust);

        // Signed out with a balance known from before.
        Scene.Load();
        QuestSystem.Instance.LocalCCBalanceDust = 150_000_000;
        Scene.Click("HubStoreBtn");
        Scene.Click("StoreTab_1");
        Scene.Click("PipiBuyBtn");
        Assert.Equal("SIGN IN FIRST", Scene.ToastText());
    }
}
