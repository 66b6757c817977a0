/*
 * Checks the store screens with no server running. Each test loads the scene signed out and sets
 * balances, inventory or PlayerPrefs on the client singletons. It then opens a tab and reads
 * labels, button states and colours by object name. The private helpers at the end read a card's
 * Outline colour and a label's text colour, which carry the border and affordability cues.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class StoreTests
{
    [Fact]
    public void ItemsSectionShowsNineCardsWithPricesButtonsAndTypeBorders()
    {
        Scene.Load();
        Scene.OpenItems();

        string[] names = { "Health Potion", "Hi-Potion", "Super Potion", "Stat Gem", "Mana Magnet", "Pure Water", "Pickaxe", "Orby" };
        // Cards 0 to 7 carry items in this order. Card 8 is an empty slot with a COMING SOON label
        // and no buy button.
        for (int i = 0; i < 8; i++)
        {
            Assert.Equal(names[i], Scene.Text($"ShopName_{i}"));
            Assert.True(Scene.Shown($"ShopBuyMc_{i}"));
        }
        Assert.Equal("- COMING SOON -", Scene.Text("ShopEmpty_8"));
        Assert.False(Scene.Shown("ShopBuyMc_8"));

        Assert.Equal("500 MC", Scene.Text("ShopPrice_0"));
        Assert.Equal("0.4 CC", Scene.Text("ShopPriceCc_0"));
        Assert.Equal("6,250,000 MC", Scene.Text("ShopPrice_7"));
        Assert.Equal("5,000 CC", Scene.Text("ShopPriceCc_7"));
        Assert.Equal("4 CC", Scene.Text("ShopPriceCc_2"));
        // Stat Gem has no CC price: its MC price reads FREE, its CC price is a dash, and it has no
        // CC button.
        Assert.Equal("FREE", Scene.Text("ShopPrice_3"));
        Assert.Equal("-", Scene.Text("ShopPriceCc_3"));
        Assert.False(Scene.Shown("ShopBuyCc_3"));

        // Each card's Outline colour differs by card, and the empty card 8 is grey.
        Assert.Equal(new Color(0.2f, 0.9f, 0.3f), Border(0));
        Assert.Equal(new Color(0.3f, 0.5f, 1f), Border(3));
        Assert.Equal(new Color(1f, 0.5f, 1f), Border(7));
        Assert.Equal(new Color(0.3f, 0.3f, 0.3f), Border(8));
    }

    [Fact]
    public void ShopStateFollowsBalancesOwnershipAndCooldown()
    {
        Scene.Load();
        MetaProgression.Instance.permanentCores = 1234;
        QuestSystem.Instance.LocalCCBalanceDust = 2_500_000;
        InventoryManager.Instance.AddItem(MainMenuUI.ShopItemType.Orby);
        // A stat gem use 65 seconds ago should leave about 3:55 of waiting. The 3:5 pattern allows
        // for the time spent loading.
        PlayerPrefs.SetString("statGemLastUseUtcTicks", DateTime.UtcNow.AddSeconds(-65).Ticks.ToString());
        Scene.OpenItems();

        Assert.Equal("MC: 1,234", Scene.Text("ShopCores"));
        Assert.Equal("CC: 2.5", Scene.Text("ShopCc"));

        // 1,234 MC covers the 500 MC health potion but not Hi-Potion's MC price. Hi-Potion's price
        // therefore turns red and its MC button goes off, while 2.5 CC still allows its CC button.
        Assert.True(Scene.Button("ShopBuyMc_0").interactable);
        Assert.Equal(new Color(0.3f, 1f, 0.3f), PriceColor(0));
        Assert.False(Scene.Button("ShopBuyMc_1").interactable);
        Assert.Equal(new Color(1f, 0.3f, 0.3f), PriceColor(1));
        Assert.True(Scene.Button("ShopBuyCc_1").interactable);

        // Owning Orby turns its price into an owned mark, blanks its CC price and disables both of
        // its buttons.
        Assert.Equal("✓ OWNED", Scene.Text("ShopPrice_7"));
        Assert.Equal("", Scene.Text("ShopPriceCc_7"));
        Assert.False(Scene.Button("ShopBuyMc_7").interactable);
        Assert.False(Scene.Button("ShopBuyCc_7").interactable);

        Assert.Matches(@"^WAIT 3:5\d$", Scene.Text("ShopPrice_3"));
        Assert.False(Scene.Button("ShopBuyMc_3").interactable);
    }

    [Fact]
    public void StoreOpensFromTheHubWithBalancePillsAndBackReturns()
    {
        Scene.Load();
        Assert.True(Scene.Shown("HubStoreBtn"));
        Assert.False(Scene.Shown("StorePanel"));
        MetaProgression.Instance.permanentCores = 12000;
        // 1,234 dust is 0.001234 CC, shown to three places as 0.001 on the pill and in the hub
        // line.
        QuestSystem.Instance.LocalCCBalanceDust = 1_234;

        Scene.Click("HubStoreBtn");
        Assert.False(Scene.Shown("HubPanel"));
        Assert.Equal("12,000", GameObject.Find("McPill").GetComponentInChildren<Text>().text);
        Assert.Equal("0.001", GameObject.Find("CcPill").GetComponentInChildren<Text>().text);

        Scene.Click("StoreBackBtn");
        Assert.False(Scene.Shown("StorePanel"));
        Assert.Equal("MC: 12,000   CC: 0.001", Scene.Text("HubBalance"));
    }

    [Fact]
    public void StoreOpensOnPassesAndReopensOnTheLastTab()
    {
        Scene.Load();
        Scene.Click("HubStoreBtn");
        // A first opening lands on the passes section, tab 2, whose label takes the primary
        // colour. After switching to tab 1, the passes tab turns secondary and loses its
        // underline. Reopening the store returns to tab 1.
        Assert.True(Scene.Shown("PassesSection"));
        Assert.False(Scene.Shown("ItemsSection"));
        Assert.Equal(UITheme.TextPrimary, LabelColor("StoreTab_2_Label"));

        Scene.Click("StoreTab_1");
        Assert.True(Scene.Shown("PipiBuyBtn"));
        Assert.False(Scene.Shown("PassesSection"));
        Assert.False(Scene.Shown("StoreTabLine_2"));
        Assert.Equal(UITheme.TextSecondary, LabelColor("StoreTab_2_Label"));

        Scene.Click("StoreBackBtn");
        Scene.Click("HubStoreBtn");
        Assert.True(Scene.Shown("PetsSkinsSection"));
    }

    [Fact]
    public void OutOfRangeSectionsClampToTheEnds()
    {
        Scene.Load();
        var menu = UnityEngine.Object.FindObjectOfType<MainMenuUI>();
        // SwitchStoreSection is private, so it is called by reflection to pass indexes that no tab
        // can give.
        var switchSection = typeof(MainMenuUI).GetMethod("SwitchStoreSection", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
        Scene.Click("HubStoreBtn");

        // 9 clamps to the last section, coin packs, and -4 clamps to the first, items.
        switchSection.Invoke(menu, new object[] { 9 });
        Assert.True(Scene.Shown("CoinPacksSection"));
        switchSection.Invoke(menu, new object[] { -4 });
        Assert.True(Scene.Shown("ItemsSection"));
        Assert.False(Scene.Shown("CoinPacksSection"));
    }

    [Fact]
    public void PassButtonsToastComingSoonAndTheToastGoes()
    {
        Scene.Load();
        Scene.Click("HubStoreBtn");
        Scene.Click("LifetimePassBtn");
        Assert.Equal("LIFETIME PASS COMING SOON", Scene.ToastText());
        // Unity draws a parent before its children, and siblings in order: the border goes just before the toast.
        var toast = GameObject.Find("StorePurchaseToast").transform;
        var border = GameObject.Find("Border").transform;
        // The border and the toast share a parent, with the border at the sibling index just
        // before the toast, so the border is drawn under the toast.
        Assert.Same(toast.parent, border.parent);
        Assert.Equal(toast.GetSiblingIndex() - 1, border.GetSiblingIndex());
        // After 2.6 s of frames, the toast has timed out and its border is gone with it.
        FrameLoop.RunFor(2.6);
        Assert.False(Scene.Shown("StorePurchaseToast"));
        Assert.False(Scene.Shown("Border"));

        Scene.Click("SeasonalPassBtn");
        Assert.Equal("SEASONAL PASS COMING SOON", Scene.ToastText());
    }


    private static Color Border(int index)
    {
        return GameObject.Find($"ShopCard_{index}").GetComponent<Outline>().effectColor;
    }

    private static Color PriceColor(int index)
    {
        return LabelColor($"ShopPrice_{index}");
    }

    private static Color LabelColor(string name)
    {
        return GameObject.Find(name).GetComponent<Text>().color;
    }
}
