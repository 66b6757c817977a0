/*
 * Builds the main menu at runtime: a hub panel with balances and a Store button, and a store panel
 * whose item cards show MC and CC prices and buy buttons. Start builds both screens, then, if a
 * wallet is signed in, pulls remote strings, progression and shop state and redraws. A buy click
 * runs local pre-checks and holds the shopPurchaseInProgress lock while the spend call is in
 * flight; CC buys pass a confirm modal first. The item is granted only when the server answers ok.
 * RefreshShopDisplay works out each card's price text, colors and button states from
 * MetaProgression, InventoryManager and QuestSystem, and Update repeats it once a second while the
 * store is open.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public partial class MainMenuUI : MonoBehaviour
{
    // ===================== MENU START =====================

    private void Start()
    {
        // The canvas is created in code, so every panel, text and button below is parented under
        // this object instead of coming from the scene.
        menuCanvas = new GameObject("MenuCanvas", typeof(RectTransform), typeof(Canvas));

        hubPanel = UITheme.MakePanel(menuCanvas.transform, "HubPanel");
        // The float overload of MakeText takes xMin, yMin, xMax, yMax as anchor fractions, so the
        // title fills 10%–90% of the width and 70%–85% of the height of the hub.
        var title = MakeText("HubTitle", hubPanel.transform, 0.1f, 0.70f, 0.9f, 0.85f,
            "MAIN MENU", 48, TextAnchor.MiddleCenter, UITheme.TextPrimary);
        title.fontStyle = FontStyle.Bold;
        // The text starts empty and is filled by RefreshHub once the balances are known.
        hubBalanceText = MakeText("HubBalance", hubPanel.transform, 0.1f, 0.60f, 0.9f, 0.68f,
            "", 22, TextAnchor.MiddleCenter, UITheme.TextSecondary);
        // The Store button is the first entry in hubButtons, and RefreshHub points the navigation
        // arrow at index 0.
        hubButtons.Add(BuildShopBuyButton(hubPanel.transform, "HubStoreBtn", "STORE",
            new Vector2(0.4f, 0.40f), new Vector2(0.6f, 0.50f), new Color(1f, 0.85f, 0.35f), OnStoreClicked));
        // The arrow starts with zero-size anchors; MoveArrowTo later sets its anchors beside a
        // button.
        navArrow = MakeText("NavArrow", hubPanel.transform, 0f, 0f, 0f, 0f,
            "▶", 28, TextAnchor.MiddleRight, UITheme.TextPrimary);

        // The store panel must exist before OnStoreBackClicked runs, because HideAll and Update
        // both check storePanel.
        BuildStorePanel(menuCanvas.transform);
        // The hub is the first screen.
        OnStoreBackClicked();
        // This is an async void call, so Start returns right away and the server data arrives on
        // later frames.
        KickServerRefreshIfAuthed();
    }

    private void Update()
    {
        // Runs every frame, whether or not the store is open; only the block below is throttled.
        UpdateRestockDisplay();
        // Once a second while the store is open, so the Stat Gem's WAIT m:ss counts down and the
        // balances follow the background refreshes.
        if (storePanel == null || !storePanel.activeSelf || DateTime.UtcNow < nextShopRefreshUtc) return;
        // The next tick is set one second ahead of now, so a long frame does not cause catch-up
        // ticks.
        nextShopRefreshUtc = DateTime.UtcNow.AddSeconds(1);
        if (storeMcAmountText != null) storeMcAmountText.text = GetMcDisplay();
        RefreshShopDisplay();
    }

    private void HideAll()
    {
        // Each panel is null-checked, so this can be called before either panel has been built.
        if (hubPanel != null) hubPanel.SetActive(false);
        if (storePanel != null) storePanel.SetActive(false);
    }

    private void RefreshHub()
    {
        if (hubBalanceText != null) hubBalanceText.text = $"MC: {GetMcDisplay()}   CC: {GetCcDisplay()}";
        // With no hub buttons the arrow is hidden, because MoveArrowTo(null) deactivates it.
        MoveArrowTo(hubButtons.Count > 0 ? hubButtons[0] : null);
    }

    // Puts the navigation arrow just left of the selected button; null hides it.
    private void MoveArrowTo(Button target)
    {
        // Does nothing before Start has created the arrow.
        if (navArrow == null) return;
        navArrow.gameObject.SetActive(target != null);
        if (target == null) return;
        var targetRT = target.GetComponent<RectTransform>();
        var arrowRT = navArrow.GetComponent<RectTransform>();
        // The arrow gets a slot 0.05 of the width wide, ending at the button's left edge and
        // sharing its vertical span; for a button anchored at x 0.4, the arrow spans x 0.35–0.4.
        arrowRT.anchorMin = new Vector2(targetRT.anchorMin.x - 0.05f, targetRT.anchorMin.y);
        arrowRT.anchorMax = new Vector2(targetRT.anchorMin.x, targetRT.anchorMax.y);
    }

    // Once signed in: remote strings, progression (MC and bag), then the shop state (CC, stock,
    // restock, cooldown), and the screens that show them.
    private async void KickServerRefreshIfAuthed()
    {
        // Without an authenticated wallet nothing is fetched, and the screens keep showing the
        // locally cached balances.
        if (WalletManager.Instance == null || !WalletManager.Instance.IsAuthenticated) return;
        // The awaits run one after another: remote strings first, then progression, then shop
        // state, so each step sees the data loaded before it.
        await RemoteStrings.RefreshAsync();
        await RefreshCcBalanceAfterSpendAsync();
        await RefreshShopStateFromServer();
        if (storeMcAmountText != null) storeMcAmountText.text = GetMcDisplay();
        RefreshHub();
    }

    private Text MakeText(string name, Transform parent, Vector2 anchorMin, Vector2 anchorMax,
        string text, int size, TextAnchor anchor, Color color)
    {
        // Builds the text through UITheme, then stretches it to the given anchors. Zero offsets
        // make the rect match the anchor box exactly at any screen size.
        var txt = UITheme.MakeText(parent, name, text, size, anchor, color, false);
        var rt = txt.GetComponent<RectTransform>();
        rt.anchorMin = anchorMin;
        rt.anchorMax = anchorMax;
        rt.offsetMin = Vector2.zero;
        rt.offsetMax = Vector2.zero;
        return txt;
    }

    private Text MakeText(string name, Transform parent, float xMin, float yMin, float xMax, float yMax,
        string text, int size, TextAnchor anchor, Color color)
    {
        // Packs the four floats into anchor vectors and forwards them to the Vector2 overload.
        return MakeText(name, parent, new Vector2(xMin, yMin), new Vector2(xMax, yMax), text, size, anchor, color);
    }

    // ===================== SHOP ITEM BORDER COLORS =====================

    private Color GetItemBorderColor(ShopItemType type)
    {
        // Each potion tier shares one green frame; any type not listed here, including Empty,
        // falls through to gray.
        switch (type)
        {
            case ShopItemType.HealthPotion:
            case ShopItemType.HiPotion:
            case ShopItemType.SuperPotion:
                return new Color(0.2f, 0.9f, 0.3f); // Green
            case ShopItemType.StatGem:
                return new Color(0.3f, 0.5f, 1f); // Dark blue
            case ShopItemType.ManasMagnet:
                return new Color(1f, 0.9f, 0.2f); // Gold
            case ShopItemType.PureWater:
                return new Color(0.2f, 0.9f, 0.9f); // Cyan
            case ShopItemType.Pickaxe:
                return new Color(0.6f, 0.4f, 0.2f); // Brown
            case ShopItemType.Orby:
                return new Color(1f, 0.5f, 1f); // Pink
            default:
                // Empty / unknown — neutral gray frame
                return new Color(0.3f, 0.3f, 0.3f);
        }
    }

    // ===================== SHOP LAYOUT =====================

    private void BuildShopCard(int index, Transform parent, float x, float y, float w, float h)
    {
        // The index selects one slot in shopInventory and the same slot in the parallel UI arrays
        // (backgrounds, outlines, texts, buttons) that this method fills.
        var item = shopInventory[index];
        Color borderColor = GetItemBorderColor(item.type);

        // Card container with colored border outline
        var cardGO = new GameObject($"ShopCard_{index}");
        cardGO.transform.SetParent(parent, false);
        var cardRT = cardGO.AddComponent<RectTransform>();
        cardRT.anchorMin = new Vector2(x, y);
        cardRT.anchorMax = new Vector2(x + w, y + h);
        cardRT.offsetMin = Vector2.zero;
        cardRT.offsetMax = Vector2.zero;
        var cardBg = cardGO.AddComponent<Image>();
        cardBg.color = new Color(0.1f, 0.08f, 0.06f, 0.9f);
        // Stored by index so later code can find this card's background again.
        itemIconBackgrounds[index] = cardBg;

        // Card border (outline effect via Outline component)
        var cardOutline = cardGO.AddComponent<Outline>();
        cardOutline.effectColor = borderColor;
        cardOutline.effectDistance = new Vector2(2f, 2f);
        // PurchaseFlash looks up this outline by index to flash and restore the border.
        itemCardOutlines[index] = cardOutline;

        // Empty item — coming soon display
        if (item.type == ShopItemType.Empty)
        {
            // Empty slots get only a background, an outline and this label. Their text and button
            // slots stay unset, and RefreshShopDisplay skips Empty items.
            MakeText($"ShopEmpty_{index}", cardGO.transform,
                Vector2.zero, Vector2.one,
                "- COMING SOON -", 14, TextAnchor.MiddleCenter,
                new Color(0.4f, 0.4f, 0.4f));
            // Returning here also keeps Empty cards out of shopNavButtons.
            return;
        }

        // Item icon (emoji)
        var (emoji, iconColor) = RunHUD.GetItemIcon(item.type);
        var iconGO = new GameObject($"ShopIcon_{index}");
        iconGO.transform.SetParent(cardGO.transform, false);
        var iconRT = iconGO.AddComponent<RectTransform>();
        iconRT.anchorMin = new Vector2(0.05f, 0.78f);
        iconRT.anchorMax = new Vector2(0.22f, 0.95f);
        iconRT.offsetMin = Vector2.zero;
        iconRT.offsetMax = Vector2.zero;
        var iconBgImg = iconGO.AddComponent<Image>();
        // The icon color is kept but its alpha is forced to 0.9.
        iconBgImg.color = new Color(iconColor.r, iconColor.g, iconColor.b, 0.9f);

        var iconLabel = MakeText($"ShopIconLabel_{index}", iconGO.transform,
            Vector2.zero, Vector2.one,
            emoji, 14, TextAnchor.MiddleCenter, Color.white);
        iconLabel.fontStyle = FontStyle.Bold;

        // Item name
        itemNameTexts[index] = MakeText($"ShopName_{index}", cardGO.transform,
            new Vector2(0.24f, 0.78f), new Vector2(0.95f, 0.95f),
            item.name, 16, TextAnchor.MiddleLeft, Color.white);
        itemNameTexts[index].fontStyle = FontStyle.Bold;

        // Description
        itemDescTexts[index] = MakeText($"ShopDesc_{index}", cardGO.transform,
            new Vector2(0.05f, 0.35f), new Vector2(0.95f, 0.75f),
            item.description, 11, TextAnchor.MiddleCenter,
            new Color(0.7f, 0.7f, 0.7f));
        // Long descriptions wrap horizontally and may spill past the bottom of their box instead
        // of being cut off.
        itemDescTexts[index].horizontalOverflow = HorizontalWrapMode.Wrap;
        itemDescTexts[index].verticalOverflow = VerticalWrapMode.Overflow;

        // MC price display
        itemPriceTexts[index] = MakeText($"ShopPrice_{index}", cardGO.transform,
            new Vector2(0.05f, 0.18f), new Vector2(0.50f, 0.35f),
            FormatPriceMc(index), 13, TextAnchor.MiddleCenter,
            new Color(0.3f, 1f, 0.3f));
        itemPriceTexts[index].fontStyle = FontStyle.Bold;

        // CC price display
        itemPriceCcTexts[index] = MakeText($"ShopPriceCc_{index}", cardGO.transform,
            new Vector2(0.50f, 0.18f), new Vector2(0.95f, 0.35f),
            FormatPriceCc(index), 13, TextAnchor.MiddleCenter,
            new Color(0.85f, 0.7f, 1f));
        itemPriceCcTexts[index].fontStyle = FontStyle.Bold;

        // MC Buy (left, 48% width) — captures the card index for the click handler
        itemBuyButtons[index] = BuildShopBuyButton(cardGO.transform,
            $"ShopBuyMc_{index}", "MC",
            new Vector2(0.05f, 0.02f), new Vector2(0.48f, 0.18f),
            borderColor, () => OnBuyClicked(index, false));
        // Each non-empty card adds two entries, MC then CC, to shopNavButtons.
        shopNavButtons.Add(itemBuyButtons[index]);

        // CC Buy (right, 48% width) — same captured index
        itemBuyCcButtons[index] = BuildShopBuyButton(cardGO.transform,
            $"ShopBuyCc_{index}", "CC",
            new Vector2(0.52f, 0.02f), new Vector2(0.95f, 0.18f),
            new Color(0.55f, 0.4f, 0.85f), // purple border for CC
            () => OnBuyClicked(index, true));
        // The CC button is still added here even when ccPrice is zero; RefreshShopDisplay then
        // hides it.
        shopNavButtons.Add(itemBuyCcButtons[index]);
    }

    private Button BuildShopBuyButton(Transform parent, string name, string label,
        Vector2 anchorMin, Vector2 anchorMax, Color borderColor, UnityEngine.Events.UnityAction onClick)
    {
        var goObj = new GameObject(name);
        goObj.transform.SetParent(parent, false);
        var rt = goObj.AddComponent<RectTransform>();
        rt.anchorMin = anchorMin;
        rt.anchorMax = anchorMax;
        rt.offsetMin = Vector2.zero;
        rt.offsetMax = Vector2.zero;
        var img = goObj.AddComponent<Image>();
        img.color = new Color(0.08f, 0.08f, 0.08f, 0.9f);
        var outline = goObj.AddComponent<Outline>();
        outline.effectColor = borderColor;
        outline.effectDistance = new Vector2(1f, 1f);
        // The dark image becomes the button's target graphic, so the color tints below act on it.
        var btn = goObj.AddComponent<Button>();
        btn.targetGraphic = img;
        btn.onClick.AddListener(onClick);
        var colors = btn.colors;
        colors.normalColor = Color.white;
        // Button tints multiply the image color, so 1.3 brightens the button on hover and 0.7
        // darkens it on press.
        colors.highlightedColor = new Color(1.3f, 1.3f, 1.3f);
        colors.pressedColor = new Color(0.7f, 0.7f, 0.7f);
        btn.colors = colors;
        // The label fills the whole button and ignores raycasts only if UITheme sets that; clicks
        // here reach the Button through its Image.
        var txt = MakeText(name + "_Label", goObj.transform,
            Vector2.zero, Vector2.one,
            label, 12, TextAnchor.MiddleCenter, Color.white);
        txt.fontStyle = FontStyle.Bold;
        return btn;
    }

    // ===================== CC PURCHASE CONFIRM MODAL =====================

    private Task<bool> ConfirmCcPurchaseAsync(MainMenuUI.ShopItem item)
    {
        // The returned task stays pending until one of the two modal buttons completes it, so the
        // caller's await lasts as long as the modal is open.
        var tcs = new TaskCompletionSource<bool>();
        // Prefers the menu's own canvas and only then asks UIHelper for one. If neither is found,
        // the purchase counts as declined.
        Canvas canvas = menuCanvas != null ? menuCanvas.GetComponent<Canvas>() : null;
        if (canvas == null)
            canvas = UIHelper.FindUICanvas("CC confirm");
        if (canvas == null)
        {
            tcs.SetResult(false);
            return tcs.Task;
        }

        var modalRoot = new GameObject("CcPurchaseConfirmModal");
        modalRoot.transform.SetParent(canvas.transform, false);
        var modalRt = modalRoot.AddComponent<RectTransform>();
        modalRt.anchorMin = Vector2.zero;
        modalRt.anchorMax = Vector2.one;
        modalRt.offsetMin = Vector2.zero;
        modalRt.offsetMax = Vector2.zero;
        var scrim = modalRoot.AddComponent<Image>();
        scrim.color = new Color(0f, 0f, 0f, 0.85f);
        // The full-screen scrim catches raycasts, so the store cards behind the modal cannot be
        // clicked while it is open.
        scrim.raycastTarget = true;

        var panelGo = new GameObject("Panel");
        panelGo.transform.SetParent(modalRoot.transform, false);
        var panelRt = panelGo.AddComponent<RectTransform>();
        panelRt.anchorMin = new Vector2(0.18f, 0.30f);
        panelRt.anchorMax = new Vector2(0.82f, 0.72f);
        panelRt.offsetMin = Vector2.zero;
        panelRt.offsetMax = Vector2.zero;
        var panelImg = panelGo.AddComponent<Image>();
        panelImg.color = new Color(0.08f, 0.06f, 0.14f, 0.98f);
        var panelOutline = panelGo.AddComponent<Outline>();
        panelOutline.effectColor = new Color(0.55f, 0.4f, 0.85f, 0.7f);
        panelOutline.effectDistance = new Vector2(2f, 2f);

        // Title
        var title = MakeText("Title", panelGo.transform,
            new Vector2(0.05f, 0.80f), new Vector2(0.95f, 0.96f),
            "CONFIRM CC PURCHASE", 24, TextAnchor.MiddleCenter,
            new Color(0.9f, 0.75f, 1f));
        title.fontStyle = FontStyle.Bold;

        // Body — price formatted without trailing .00 for whole-number CC amounts.
        string ccFormatted = item.ccPrice >= 1f && Mathf.Approximately(item.ccPrice, Mathf.Round(item.ccPrice))
            ? Mathf.Round(item.ccPrice).ToString("N0")
            : item.ccPrice.ToString("0.###");
        // The text uses <b> tags, which render as bold only if rich text is enabled on the Text
        // component.
        var body = MakeText("Body", panelGo.transform,
            new Vector2(0.06f, 0.34f), new Vector2(0.94f, 0.78f),
            $"You are about to buy <b>{item.name}</b> for <b>{ccFormatted} CC</b>.\n\n" +
            "CC is on-chain and <b>non-refundable</b>. This transaction cannot be undone.",
            18, TextAnchor.UpperCenter, new Color(0.92f, 0.92f, 0.95f));
        body.horizontalOverflow = HorizontalWrapMode.Wrap;

        BuildShopBuyButton(panelGo.transform, "CcCancelBtn", "CANCEL",
            new Vector2(0.08f, 0.08f), new Vector2(0.46f, 0.26f), new Color(0.35f, 0.25f, 0.3f),
            () => { tcs.TrySetResult(false); Destroy(modalRoot); });

        BuildShopBuyButton(panelGo.transform, "CcConfirmBtn", "CONFIRM",
            new Vector2(0.54f, 0.08f), new Vector2(0.92f, 0.26f), new Color(0.55f, 0.4f, 0.85f),
            () => { tcs.TrySetResult(true); Destroy(modalRoot); });
        // The modal is on screen when this returns; the task resolves later, from a button click.
        return tcs.Task;
    }

    // ===================== PRICE FORMATTING =====================

    // Returns seconds remaining on stat_gem cooldown (0 = ready to buy).
    private float GetStatGemCooldownRemaining()
    {
        // Prefer QuestSystem's server-authoritative cooldown envelope once it's loaded.
        if (QuestSystem.Instance != null && QuestSystem.Instance.EverRefreshed)
            return QuestSystem.Instance.GetStatGemCooldownRemainingSec();

        // Fallback: predict from local PlayerPrefs last-use timestamp.
        // Pre-fetch optimistic — may show "FREE" then jump to cooldown once server responds.
        long ticks;
        // A missing or unparsable stored value leaves ticks at 0, which counts as no prior use and
        // returns ready.
        long.TryParse(PlayerPrefs.GetString("statGemLastUseUtcTicks", "0"), out ticks);
        if (ticks <= 0L) return 0f;
        var lastUse = new System.DateTime(ticks, System.DateTimeKind.Utc);
        double elapsed = (System.DateTime.UtcNow - lastUse).TotalSeconds;
        var cfgInstance = GameBalanceConfig.Instance;
        // Without a GameBalanceConfig the cooldown falls back to 300 seconds. For example, a use
        // 120 s ago leaves 300 − 120 = 180 s.
        float cooldown = cfgInstance != null ? cfgInstance.statGemCooldown : 300f;
        float remaining = cooldown - (float)elapsed;
        // Never negative; once the cooldown has passed the result is exactly 0.
        return remaining > 0f ? remaining : 0f;
    }

    private string FormatPriceMc(int index)
    {
        var item = shopInventory[index];
        if (item.type == ShopItemType.StatGem)
        {
            float cooldown = GetStatGemCooldownRemaining();
            if (cooldown > 0f)
            {
                // Splits the seconds into m:ss. For example, 125.7 s gives min 2 and sec 5, shown
                // as "WAIT 2:05".
                int min = Mathf.FloorToInt(cooldown / 60f);
                int sec = Mathf.FloorToInt(cooldown % 60f);
                return $"WAIT {min}:{sec:D2}";
            }
            // A ready Stat Gem always shows FREE, whatever its item.price is, matching
            // GetEffectivePrice returning 0.
            return "FREE";
        }
        // The Orby ownership check comes before the price check, so an owned Orby shows "✓ OWNED"
        // even if its price is 0.
        if (item.type == ShopItemType.Orby && IsOrbyOwnedOrEquipped())
            return "✓ OWNED";
        if (item.price == 0) return "FREE";
        return $"{item.price:N0} MC";
    }

    private string FormatPriceCc(int index)
    {
        var item = shopInventory[index];
        // StatGem has no CC price. An owned Orby shows no CC price either.
        if (item.type == ShopItemType.StatGem) return "-";
        // An empty string rather than "-", so the CC slot is blank next to "✓ OWNED".
        if (item.type == ShopItemType.Orby && IsOrbyOwnedOrEquipped()) return "";
        // Items with a zero or negative CC price show "-", and RefreshShopDisplay hides their CC
        // button.
        if (item.ccPrice <= 0f) return "-";
        string formatted = item.ccPrice >= 1f && Mathf.Approximately(item.ccPrice, Mathf.Round(item.ccPrice))
            ? Mathf.Round(item.ccPrice).ToString("N0")
            : item.ccPrice.ToString("0.###");
        return $"{formatted} CC";
    }

    // MC price to use for MC-buys — StatGem is pinned to 0 MC.
    private int GetEffectivePrice(int index)
    {
        var item = shopInventory[index];
        if (item.type == ShopItemType.StatGem) return 0; // StatGem is free, gated by its cooldown.
        return item.price;
    }

    // ===================== BUY HANDLER =====================

    private async void OnBuyClicked(int index, bool useCc)
    {
        // The index is bounds-checked, and re-clicks are ignored while an earlier buy still holds
        // the lock.
        if (index < 0 || index >= shopInventory.Length) return;
        if (shopPurchaseInProgress) return;
        var item = shopInventory[index];
        if (item.type == ShopItemType.Empty) return;
        var meta = MetaProgression.Instance;
        // Without MetaProgression there is no MC balance to check, so the click does nothing.
        if (meta == null) return;
        // For a Stat Gem this is always 0; for other items it is the MC price. It is used both for
        // the affordability check and for the decision to apply the server's debit.
        int price = GetEffectivePrice(index);

        // Server-authoritative out-of-stock pre-check; SpendMc RPC re-verifies atomically.
        if (item.maxStock > 0)
        {
            string stockKey = MapShopItemToServerKey(item.type);
            // If QuestSystem is absent, maxStock is treated as the current stock, so the pre-check
            // passes and the server has the final say.
            int serverStock = (QuestSystem.Instance != null)
                ? QuestSystem.Instance.GetShopStockOrFallback(stockKey, item.maxStock)
                : item.maxStock;
            if (serverStock <= 0) return;
        }

        // StatGem: open per-instance UUID selection overlay instead of purchasing directly.
        if (item.type == ShopItemType.StatGem)
        {
            // The cooldown is checked again here, because the button may have been enabled before
            // the cooldown was observed.
            if (GetStatGemCooldownRemaining() > 0f) return;
            // Stat Gems never reach the spend calls below; the overlay handles them.
            OpenStatGemOverlay();
            return;
        }

        // Per-item ownership cap pre-check.
        if (item.type != ShopItemType.StatGem && InventoryManager.Instance != null)
        {
            string respectKey = MapShopItemToServerKey(item.type);
            if (!string.IsNullOrEmpty(respectKey))
            {
                int owned = InventoryManager.Instance.GetInventoryCount(item.type);
                // The cap comes from a remote string keyed by server item name and defaults to 1,
                // so each item is capped at one unless the remote string says otherwise.
                int cap = RemoteStrings.GetInt($"item_max_count_{respectKey}", 1);
                // Include equipped pet slot — Orby lives there, not in inventory.
                if (item.type == ShopItemType.Orby && InventoryManager.Instance.GetPetSlot() == ShopItemType.Orby)
                    owned += 1;
                // Equal to the cap also blocks, so with the default cap of 1, owning one copy
                // stops a second buy.
                if (owned >= cap) return;
            }
        }

        // The MC balance is checked only for MC buys; CC buys skip it.
        if (!useCc && price > 0 && meta.permanentCores < price) return;

        // Server-side purchase requires an authenticated wallet.
        if (WalletManager.Instance == null || !WalletManager.Instance.IsAuthenticated) return;
        string serverItemType = MapShopItemToServerKey(item.type);
        // The Empty type maps to null, so a buy on it stops here even if the earlier Empty check
        // were bypassed.
        if (string.IsNullOrEmpty(serverItemType)) return; // Unmapped item type, abort.

        // Block concurrent Shop buys while a server RPC is in-flight.
        shopPurchaseInProgress = true;
        // Generate idempotency key once; retries with the same key cannot double-charge.
        string referenceId = System.Guid.NewGuid().ToString();

        // CC path: confirm modal runs AFTER the in-flight lock so a concurrent MC + CC click
        // can't slip past while the player is staring at the modal.
        if (useCc && item.ccPrice > 0f)
        {
            // The lock is already held while the modal is open, so a click on the other tender's
            // button returns at the lock check.
            bool confirmed = await ConfirmCcPurchaseAsync(item);
            if (!confirmed) { shopPurchaseInProgress = false; return; }
        }

        // Set true only on a server ok. Error returns inside the try skip the grant but still pass
        // through finally.
        bool tenderMatch = false;
        try
        {
            if (useCc)
            {
                // CC payment: wallet sends CC to treasury, server verifies on-chain then grants.
                SupabaseClient.SpendCcResult ccResult = null;
                try
                {
                    // Any exception thrown by the call leaves ccResult null, and the player sees
                    // "server unavailable".
                    ccResult = await SupabaseClient.SpendCcAsync(serverItemType, referenceId);
                }
                catch (System.Exception)
                {
                }

                if (ccResult == null || !ccResult.ok)
                {
                    // A null result means the call threw or returned nothing; otherwise the
                    // server's reason_code is turned into player-facing text.
                    string ccReason = ccResult == null ? "server unavailable" : SpendCcReasonToText(ccResult.reason_code);
                    ShowInventoryMessage(ccReason, new Color(0.9f, 0.5f, 0.5f));
                    return;
                }

                // Backend applied the change — refetch canonical progression so MC + CC display
                // refreshes immediately and client state mirrors server exactly.
                RefreshCcBalanceAfterSpendAsync();
                if (WalletManager.Instance != null)
                    WalletManager.Instance.RefreshCcoreBalanceAsync(true);
                tenderMatch = true;
            }
            else
            {
                SupabaseClient.SpendMcResult result = null;
                try
                {
                    // The referenceId created above goes to the server with the item key.
                    result = await SupabaseClient.SpendMcAsync(serverItemType, referenceId);
                }
                catch (System.Exception)
                {
                }

                if (result == null || !result.ok)
                {
                    string reason = result == null ? "server unavailable" : SpendMcReasonToText(result.reason_code);
                    ShowInventoryMessage(reason, new Color(0.9f, 0.5f, 0.5f));
                    return;
                }

                // Server confirmed spend (or cap-refund). Apply server's echoed debit and new balance
                // to local cache instead of subtracting client-side, so a missed refetch cannot
                // drift local state away from authoritative state on the next RPC call.
                if (price > 0) MetaProgression.Instance.ApplyMcSpend(result.mc_debited, result.new_mc_balance);
                tenderMatch = true;
            }
        }
        finally
        {
            // Runs on every exit from the try, including error returns and exceptions, so the shop
            // never stays locked.
            shopPurchaseInProgress = false;
        }

        if (!tenderMatch) return;

        // Grant item
        if (InventoryManager.Instance != null)
        {
            // Granting happens on the client after the lock is released. The tender count records
            // MC or CC, the same split that SyncFromServerTender restores from the server.
            InventoryManager.Instance.AddItem(item.type);
            InventoryManager.Instance.AdjustTenderCount(item.type, useCc ? "cc" : "mc", +1);
        }

        FinalizeShopPurchase(index, price);
    }

    // Refetches server progression after a CC spend and mirrors it into the local state.
    private async Task RefreshCcBalanceAfterSpendAsync()
    {
        // Pulls the full progression record. MetaProgression and the inventory tender buckets are
        // overwritten only when both the record and MetaProgression exist.
        var prog = await SupabaseClient.GetProgressionAsync();
        if (prog != null && MetaProgression.Instance != null)
        {
            MetaProgression.Instance.OverrideFromServer(prog);
            // Re-sync tender buckets in client inventory so row 4 price buttons
            // (MC vs CC) and the MC/CC counter reflect post-spend ownership.
            if (InventoryManager.Instance != null)
                InventoryManager.Instance.SyncFromServerTender(prog.inventory);
        }
    }

    // ===================== ORBY OWNERSHIP HELPERS =====================

    // Orby is 1/account. Covers both bag-owned and pet-slot-equipped states.
    private bool IsOrbyOwnedOrEquipped()
    {
        if (InventoryManager.Instance == null) return false;
        // Counts either a copy in the bag or one in the pet slot as owned, matching the pet-slot
        // check in OnBuyClicked's cap test.
        return InventoryManager.Instance.GetInventoryCount(ShopItemType.Orby) > 0
            || InventoryManager.Instance.GetPetSlot() == ShopItemType.Orby;
    }

    // ===================== ITEM KEY MAPPING =====================

    internal static string MapShopItemToServerKey(MainMenuUI.ShopItemType type)
    {
        // These keys are shared by the spend calls, the QuestSystem stock lookups and the remote
        // item_max_count_ strings, so renaming one affects all three.
        switch (type)
        {
            case MainMenuUI.ShopItemType.HealthPotion:
                return "health_potion";
            case MainMenuUI.ShopItemType.HiPotion:
                return "hi_potion";
            case MainMenuUI.ShopItemType.SuperPotion:
                return "super_potion";
            case MainMenuUI.ShopItemType.StatGem:
                return "stat_gem";
            case MainMenuUI.ShopItemType.ManasMagnet:
                return "mana_magnet";
            case MainMenuUI.ShopItemType.PureWater:
                return "pure_water";
            case MainMenuUI.ShopItemType.Pickaxe:
                return "pickaxe";
            case MainMenuUI.ShopItemType.Orby:
                return "orby";
            default:
                return null; // Empty / unknown — caller aborts buy path
        }
    }

    // ===================== SHOP (SERVER-AUTH) =====================

    private void FinalizeShopPurchase(int index, int price)
    {
        // Refresh server-authoritative stock after buying a stock-limited item.
        if (shopInventory[index].maxStock > 0)
        {
            // Not awaited: the redraw below shows current data at once, and
            // RefreshShopStateFromServer redraws again when the new stock arrives.
            RefreshShopStateFromServer();
        }
        // Brief border flash on purchase
        if (itemCardOutlines[index] != null)
            StartCoroutine(PurchaseFlash(index));
        RefreshShopDisplay();
    }

    private System.Collections.IEnumerator PurchaseFlash(int index)
    {
        // If the card is destroyed before the coroutine runs, it stops before touching the
        // outline.
        if (itemCardOutlines[index] == null) yield break;
        Color original = itemCardOutlines[index].effectColor;
        itemCardOutlines[index].effectColor = Color.white;
        // WaitForSecondsRealtime ignores Time.timeScale, so the 0.15 s flash also ends while the
        // game is paused.
        yield return new WaitForSecondsRealtime(0.15f);
        itemCardOutlines[index].effectColor = original;
    }

    private async System.Threading.Tasks.Task RefreshShopStateFromServer()
    {
        if (QuestSystem.Instance == null) return;
        await QuestSystem.Instance.RefreshFromServerAsync();
        // Redraws after the await, so stock and restock values from the server show up as soon as
        // they arrive.
        RefreshShopDisplay();
    }

    private void UpdateRestockDisplay()
    {
        if (shopRestockText == null) return;
        System.DateTime nextRestock = QuestSystem.Instance != null
            ? QuestSystem.Instance.GetServerShopRestockAt()
            : System.DateTime.MinValue;
        // MinValue, returned directly or when QuestSystem is absent, means no restock is pending
        // and stock is full.
        if (nextRestock == System.DateTime.MinValue)
        {
            shopRestockText.text = "Shop fully stocked";
            shopRestockText.color = new Color(0.3f, 1f, 0.3f);
            return;
        }
        TimeSpan timeLeft = nextRestock - System.DateTime.UtcNow;
        if (timeLeft.TotalSeconds <= 0)
        {
            shopRestockText.text = "Restocking...";
            shopRestockText.color = new Color(0.6f, 0.9f, 0.6f);
            // Started without awaiting; while the restock time is in the past, each call of this
            // method starts another refresh.
            _ = RefreshShopStateFromServer();
        }
        else
        {
            // Hours come from TotalHours so days roll into them: 1 h 5 m 30 s shows "1h 05m", and
            // 4 m 7 s shows "4m 07s".
            int hours   = (int)timeLeft.TotalHours;
            int minutes = timeLeft.Minutes;
            int seconds = timeLeft.Seconds;
            if (hours > 0)
                shopRestockText.text = $"Potions restock in: {hours}h {minutes:D2}m";
            else
                shopRestockText.text = $"Potions restock in: {minutes}m {seconds:D2}s";
            shopRestockText.color = new Color(0.7f, 0.7f, 0.7f);
        }
    }

    private void RefreshShopDisplay()
    {
        // Without MetaProgression the balance counts as 0, so every paid MC item shows as
        // unaffordable.
        int cores = MetaProgression.Instance != null
                  ? MetaProgression.Instance.permanentCores : 0;
        if (shopCoresText != null) shopCoresText.text = $"MC: {cores:N0}";

        // Refresh CC display
        RefreshAllCcDisplays();

        // The loop bound is fixed at nine, so shopInventory and the parallel UI arrays must hold
        // at least nine entries.
        for (int i = 0; i < 9; i++)
        {
            var item = shopInventory[i];
            if (item.type == ShopItemType.Empty) continue;

            int effectivePrice = GetEffectivePrice(i);
            // A zero effective price counts as affordable at any balance, which is how a Stat Gem
            // stays buyable with 0 MC.
            bool canAffordMc = effectivePrice == 0 || cores >= effectivePrice;
            bool isOrbyOwned = item.type == ShopItemType.Orby && IsOrbyOwnedOrEquipped();
            int serverStock = QuestSystem.Instance != null
                ? QuestSystem.Instance.GetShopStockOrFallback(
                      MapShopItemToServerKey(item.type), item.maxStock)
                : item.maxStock;
            // Only items with a positive maxStock can run out; items with maxStock 0 or below are
            // never shown as out of stock.
            bool isOutOfStock = item.maxStock > 0 && serverStock <= 0;
            bool isStatGemOnCooldown = item.type == ShopItemType.StatGem && GetStatGemCooldownRemaining() > 0f;

            if (itemPriceTexts[i] != null)
            {
                itemPriceTexts[i].text = FormatPriceMc(i);
                // Colors are checked in priority order: owned Orby (gold), Stat Gem on cooldown
                // (orange), ready Stat Gem (cyan), then green or red by affordability.
                if (isOrbyOwned)
                    itemPriceTexts[i].color = new Color(1f, 0.85f, 0.1f);
                else if (isStatGemOnCooldown)
                    itemPriceTexts[i].color = new Color(1f, 0.6f, 0.2f);
                else if (item.type == ShopItemType.StatGem)
                    itemPriceTexts[i].color = new Color(0.2f, 0.9f, 0.9f);
                else if (canAffordMc)
                    itemPriceTexts[i].color = new Color(0.3f, 1f, 0.3f);
                else
                    itemPriceTexts[i].color = new Color(1f, 0.3f, 0.3f);
                // Checked last, so OUT OF STOCK overrides both the text and the color chosen
                // above.
                if (isOutOfStock)
                {
                    itemPriceTexts[i].text = "OUT OF STOCK";
                    itemPriceTexts[i].color = new Color(0.5f, 0.5f, 0.5f);
                }
            }

            // CC price text — muted when ownership or out-of-stock applies
            if (itemPriceCcTexts[i] != null)
            {
                itemPriceCcTexts[i].text = FormatPriceCc(i);
                bool ccMuted = isOutOfStock || isOrbyOwned || isStatGemOnCooldown;
                itemPriceCcTexts[i].color = ccMuted
                    ? new Color(0.45f, 0.35f, 0.55f)
                    : new Color(0.85f, 0.7f, 1f);
            }

            // MC buy button state — cooldown gates StatGem buys
            if (itemBuyButtons[i] != null)
            {
                // All four conditions must hold; for example, an affordable item that is out of
                // stock stays disabled.
                bool mcBuyable = canAffordMc && !isOrbyOwned && !isOutOfStock && !isStatGemOnCooldown;
                itemBuyButtons[i].interactable = mcBuyable;
            }

            // CC buy button state — hidden if item has no CC price; same cooldown gate
            if (itemBuyCcButtons[i] != null)
            {
                // CC buys skip the MC affordability check, as in OnBuyClicked; the CC balance is
                // checked on the server.
                bool ccBuyable = item.ccPrice > 0f && !isOrbyOwned && !isOutOfStock && !isStatGemOnCooldown;
                itemBuyCcButtons[i].interactable = ccBuyable;
                // Only show CC button if item has a CC price
                itemBuyCcButtons[i].gameObject.SetActive(item.ccPrice > 0f);
            }
        }
    }

    private static string SpendCcReasonToText(string code)
    {
        switch (code)
        {
            case "item_invalid":                 return "Item is no longer available.";
            case "price_zero":                   return "Price not set. Try again later.";
            case "cc_transfer_failed":           return "On-chain transfer failed. Try again.";
            case "item_cap_exceeded":            return "You already own the maximum of this item.";
            case "in_flight":                    return "Purchase already in progress.";
            case "prior_attempt_failed":         return "Previous purchase failed. Refresh and retry.";
            case "confirm_exhausted_retries":    return "Server timed out confirming. Refresh and check your inventory.";
            case "rollback_failed_after_transfer_refused":
                return "On-chain transfer failed; rollback also failed. Queued for review.";
            case "session_superseded":           return "Signed in elsewhere. Reconnect your wallet.";
            case "account_banned":               return "Account is banned. Contact support.";
            // An unknown code is shown as "Failed: " plus the raw code; a null or empty code gives
            // the generic message.
            default: return string.IsNullOrEmpty(code) ? "Purchase failed." : "Failed: " + code;
        }
    }

    private static string SpendMcReasonToText(string code)
    {
        switch (code)
        {
            case "item_cap_exceeded":      return "You already own the maximum of this item.";
            case "out_of_stock":           return "Out of stock. Wait for the shop to restock.";
            case "in_flight":              return "Purchase already in progress.";
            case "prior_attempt_failed":   return "Previous purchase failed. Refresh and retry.";
            case "confirm_exhausted_retries":return "Server timed out confirming. Refresh and check your inventory.";
            case "session_superseded":     return "Signed in elsewhere. Reconnect your wallet.";
            case "account_banned":         return "Account is banned. Contact support.";
            // Same fallback as the CC mapper. The shared codes use the same wording in both
            // mappers.
            default: return string.IsNullOrEmpty(code) ? "Purchase failed." : "Failed: " + code;
        }
    }

    // ===================== STORE PANEL =====================

    private void BuildStorePanel(Transform parent)
    {
        // The panel is built active and turned off at the end, so its children are created under a
        // live hierarchy.
        storePanel = UITheme.MakePanel(parent, "StorePanel");

        // Dark vignette overlay (darkens edges for focus on center)
        var vignetteObj = new GameObject("Vignette", new System.Type[] { typeof(RectTransform), typeof(Image) });
        vignetteObj.transform.SetParent(storePanel.transform, false);
        var vignetteRT = vignetteObj.GetComponent<RectTransform>();
        vignetteRT.anchorMin = Vector2.zero;
        vignetteRT.anchorMax = Vector2.one;
        vignetteRT.offsetMin = Vector2.zero;
        vignetteRT.offsetMax = Vector2.zero;
        var vignetteImg = vignetteObj.GetComponent<Image>();
        vignetteImg.sprite = UITheme.GetWhitePixel();
        vignetteImg.color = new Color(0f, 0f, 0f, 0.3f);
        // The overlay is added first, so it draws beneath the header, tabs, sections and footer
        // added after it.
        vignetteImg.raycastTarget = false; // Don't block input

        BuildStoreHeader(storePanel.transform);
        BuildStoreTabs(storePanel.transform);
        BuildStoreSections(storePanel.transform);
        BuildStoreFooter(storePanel.transform);
        // The store stays hidden until it is opened; Update's refresh tick only runs while this
        // panel is active.
        storePanel.SetActive(false);
    }
}
