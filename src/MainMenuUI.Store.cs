/*
 * Builds and drives the store screen of the main menu: a header with two currency pills, four
 * section tabs with underlines, the section panels, a back button and short-lived toasts.
 * OnStoreClicked hides the other panels, writes the live MC and CC figures into the text
 * references kept by the build methods, and reselects the remembered section through
 * SwitchStoreSection, which only toggles objects held in the three section arrays. The Pipi skin
 * purchase runs through an async server call guarded by _pipiPurchaseInFlight, records ownership
 * in PlayerPrefs and rebuilds the PETS & SKINS panel so it reads that key again. The rest declares
 * shared menu state: per-item UI arrays sized to the nine-entry shopInventory, stat and
 * how-to-play tables, and color constants.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public partial class MainMenuUI : MonoBehaviour
{
    /// <summary>
    /// Creates a rounded card under parent at the given anchors, inset 4 units on the left and
    /// right and 8 units on the top and bottom. It holds a tinted icon in roughly the left third
    /// and a right-aligned amount label, and returns that label so callers can rewrite the figure
    /// later. A null initialAmount shows "—". Neither the background nor the icon takes raycasts,
    /// so the pill never catches clicks meant for controls beneath it.
    /// </summary>
    private Text BuildCurrencyPill(
        Transform parent,
        string name,
        Vector2 anchorMin, Vector2 anchorMax,
        Sprite icon,
        Color tint,
        string initialAmount)
    {
        var pill = new GameObject(name,
            typeof(RectTransform), typeof(Image));
        pill.transform.SetParent(parent, false);
        var pillRT = pill.GetComponent<RectTransform>();
        pillRT.anchorMin = anchorMin;
        pillRT.anchorMax = anchorMax;
        pillRT.offsetMin = new Vector2(4f, 8f);
        pillRT.offsetMax = new Vector2(-4f, -8f);
        var pillBg = pill.GetComponent<Image>();
        pillBg.sprite = UITheme.GetRoundedRect(18);
        pillBg.type = Image.Type.Sliced;
        pillBg.color = UITheme.BgCard;
        pillBg.raycastTarget = false;

        var iconGo = new GameObject("Icon",
            typeof(RectTransform), typeof(Image));
        iconGo.transform.SetParent(pill.transform, false);
        var iconRT = iconGo.GetComponent<RectTransform>();
        iconRT.anchorMin = new Vector2(0.06f, 0.18f);
        iconRT.anchorMax = new Vector2(0.32f, 0.82f);
        iconRT.offsetMin = Vector2.zero;
        iconRT.offsetMax = Vector2.zero;
        var iconImg = iconGo.GetComponent<Image>();
        iconImg.sprite = icon;
        iconImg.color = tint;
        iconImg.raycastTarget = false;
        // With the fitter's ratio left at its default of 1, the icon becomes the largest square
        // that fits inside the 6%–32% by 18%–82% box, rather than stretching to fill it.
        var arf = iconGo.AddComponent<AspectRatioFitter>();
        arf.aspectMode = AspectRatioFitter.AspectMode.FitInParent;

        var amtText = UITheme.MakeText(
            pill.transform,
            "Amount",
            initialAmount ?? "—",
            24,
            TextAnchor.MiddleRight,
            UITheme.TextPrimary,
            true);
        var amtRT = amtText.GetComponent<RectTransform>();
        // The amount spans 34%–94% of the pill's width, starting just right of the icon box's 32%
        // edge.
        amtRT.anchorMin = new Vector2(0.34f, 0f);
        amtRT.anchorMax = new Vector2(0.94f, 1f);
        amtRT.offsetMin = Vector2.zero;
        amtRT.offsetMax = Vector2.zero;
        return amtText;
    }

    // Store sections; the default section is PASSES.
    private GameObject[] storeSectionContents = new GameObject[4];
    /// <summary>
    /// These three arrays are indexed like StoreSectionLabels (0 ITEMS … 3 COIN PACKS).
    /// SwitchStoreSection walks indices 0–3, so each array must keep four slots.
    /// </summary>
    private Button[] storeSectionTabs = new Button[4];
    private GameObject[] storeSectionUnderlines = new GameObject[4];
    /// <summary>
    /// The value survives closing the store, so OnStoreClicked reopens whichever tab the player
    /// last chose.
    /// </summary>
    private int currentStoreSection = 2;

    private static readonly string[] StoreSectionLabels = new string[]
    {
        "ITEMS",
        "PETS & SKINS",
        "PASSES",
        "COIN PACKS",
    };

    /// <summary>
    /// Clamps idx into 0–3, so 7 becomes 3 and -1 becomes 0. It then shows only that section's
    /// panel and underline, coloring that tab's label primary and every other tab's label
    /// secondary. Null slots are skipped, so it can run while sections are still being built or
    /// after a slot was emptied.
    /// </summary>
    private void SwitchStoreSection(int idx)
    {
        currentStoreSection = Mathf.Clamp(idx, 0, 3);
        for (int i = 0; i < 4; i++)
        {
            bool active = (i == currentStoreSection);

            if (storeSectionContents[i] != null)
                storeSectionContents[i].SetActive(active);
            if (storeSectionUnderlines[i] != null)
                storeSectionUnderlines[i].SetActive(active);
            if (storeSectionTabs[i] != null)
            {
                // Takes the first Text found under the tab. The underline added in BuildStoreTabs
                // carries only an Image, so it is never the match.
                var t = storeSectionTabs[i].GetComponentInChildren<Text>();
                if (t != null) t.color = (active ? UITheme.TextPrimary : UITheme.TextSecondary);
            }
        }
    }

    // Monster Core (MC) — canlı rakam. Yoksa "0".
    private string GetMcDisplay()
    {
        // Falls back to "0" when no MetaProgression instance exists. Otherwise N0 adds group
        // separators for the current culture, so 12345 shows as "12,345" under an English culture.
        var meta = MetaProgression.Instance;
        if (meta == null) return "0";
        return meta.permanentCores.ToString("N0");
    }

    // CC — QuestSystem.LocalCCBalanceDust as a decimal float (dust / 1e6).
    //
    // Display formatı:
    //   - Tam sayı (örn. 1.000000 CC) → "1"
    //   - Diğer değerler → en fazla 3 ondalık basamak ("0.###")
    private string GetCcDisplay()
    {
        // A missing QuestSystem counts as zero dust. Traces: 2,000,000 dust gives 2.0, which is
        // whole and at least 1, so it shows "2". 1,500,000 gives "1.5", and 250,000 gives "0.25".
        // Zero shows "0" through the second format, because values below 1 never take the first
        // branch.
        long dust = (QuestSystem.Instance != null) ? QuestSystem.Instance.LocalCCBalanceDust : 0L;
        float cc = dust / 1_000_000f;
        // Mathf.Approximately absorbs float error from the division, so a quotient such as
        // 3.0000002 still counts as whole and is shown with group separators.
        if (cc >= 1f && Mathf.Approximately(cc, Mathf.Round(cc)))
            return Mathf.Round(cc).ToString("N0");
        return cc.ToString("0.###");
    }

    /// <summary>
    /// The order matters here. HideAll clears whatever panel was up before the store is shown, and
    /// the currency texts are refreshed from local state before a server refresh is started.
    /// Finally, SwitchStoreSection reapplies currentStoreSection so the panels match the remembered
    /// tab.
    /// </summary>
    private void OnStoreClicked()
    {
        HideAll();
        if (storePanel != null) storePanel.SetActive(true);
        // İki currency değerini canlı yaz.
        if (storeMcAmountText != null) storeMcAmountText.text = GetMcDisplay();
        RefreshAllCcDisplays();
        KickServerRefreshIfAuthed();
        SwitchStoreSection(currentStoreSection);
        MoveArrowTo(null);
    }

    /// <summary>
    /// Leaves the store the same way it was entered: HideAll first, then only the hub panel is
    /// shown, and RefreshHub repopulates it.
    /// </summary>
    private void OnStoreBackClicked()
    {
        HideAll();
        if (hubPanel != null) hubPanel.SetActive(true);
        RefreshHub();
    }

    // ===================== STORE BUILD =====================

    private void BuildStoreHeader(Transform parent)
    {
        // The header fills the top band, from 88% to 98% of the panel height. The title takes
        // 3%–40% across, and the two pills sit side by side from 55% to 97%.
        var title = MakeText("StoreTitle", parent, 0.03f, 0.88f, 0.4f, 0.98f,
            "STORE", 40, TextAnchor.MiddleLeft, UITheme.TextPrimary);
        title.fontStyle = FontStyle.Bold;
        // Blank placeholder icons, tinted per currency.
        storeMcAmountText = BuildCurrencyPill(parent, "McPill",
            new Vector2(0.55f, 0.88f), new Vector2(0.75f, 0.98f),
            UITheme.GetWhitePixel(), new Color(1f, 0.85f, 0.35f), GetMcDisplay());
        // The returned Text references are what OnStoreClicked and RefreshAllCcDisplays write to.
        // Without them, the pills would keep the figures they had at build time.
        storeCcAmountText = BuildCurrencyPill(parent, "CcPill",
            new Vector2(0.76f, 0.88f), new Vector2(0.97f, 0.98f),
            UITheme.GetWhitePixel(), new Color(0.55f, 0.4f, 0.85f), GetCcDisplay());
    }

    private void BuildStoreTabs(Transform parent)
    {
        for (int i = 0; i < StoreSectionLabels.Length; i++)
        {
            // The loop index is copied because the lambda captures a variable, and a C# for-loop
            // variable is shared across iterations. Capturing i directly would leave every tab
            // calling SwitchStoreSection(4), which clamps to COIN PACKS.
            int section = i;
            // Tab i spans 0.03 + 0.24i to 0.25 + 0.24i across. So tab 0 covers 3%–25% and tab 3
            // covers 75%–97%, each 22% wide with 2% gaps between them.
            storeSectionTabs[i] = BuildShopBuyButton(parent, $"StoreTab_{i}", StoreSectionLabels[i],
                new Vector2(0.03f + i * 0.24f, 0.80f), new Vector2(0.25f + i * 0.24f, 0.87f),
                UITheme.TextSecondary, () => SwitchStoreSection(section));
            // The underline is a child of the tab and hugs its bottom 6%, between 10% and 90% of
            // its width. SwitchStoreSection shows it only for the selected tab.
            var line = new GameObject($"StoreTabLine_{i}", typeof(RectTransform), typeof(Image));
            line.transform.SetParent(storeSectionTabs[i].transform, false);
            var lineRT = line.GetComponent<RectTransform>();
            lineRT.anchorMin = new Vector2(0.1f, 0f);
            lineRT.anchorMax = new Vector2(0.9f, 0.06f);
            lineRT.offsetMin = Vector2.zero;
            lineRT.offsetMax = Vector2.zero;
            line.GetComponent<Image>().color = UITheme.TextPrimary;
            storeSectionUnderlines[i] = line;
        }
    }

    private void BuildStoreSections(Transform parent)
    {
        // All sections share one area that sits between the tab row, which starts at 80%, and the
        // back button, which ends at 9%.
        var area = new GameObject("StoreSections", typeof(RectTransform));
        area.transform.SetParent(parent, false);
        var areaRT = area.GetComponent<RectTransform>();
        areaRT.anchorMin = new Vector2(0.03f, 0.11f);
        areaRT.anchorMax = new Vector2(0.97f, 0.79f);
        areaRT.offsetMin = Vector2.zero;
        areaRT.offsetMax = Vector2.zero;

        // Array slots follow StoreSectionLabels, so slot 0 is ITEMS and slot 3 is COIN PACKS.
        storeSectionContents[0] = BuildItemsSection(area.transform);
        storeSectionContents[1] = BuildPetsSkinsSection(area.transform);

        // PASSES holds two buttons whose handlers only show a coming-soon toast.
        storeSectionContents[2] = UITheme.MakePanel(area.transform, "PassesSection");
        BuildShopBuyButton(storeSectionContents[2].transform, "LifetimePassBtn", "LIFETIME PASS",
            new Vector2(0.15f, 0.4f), new Vector2(0.45f, 0.6f), new Color(1f, 0.85f, 0.35f), OnLifetimePassClicked);
        BuildShopBuyButton(storeSectionContents[2].transform, "SeasonalPassBtn", "SEASONAL PASS",
            new Vector2(0.55f, 0.4f), new Vector2(0.85f, 0.6f), new Color(0.45f, 0.85f, 1f), OnSeasonalPassClicked);

        storeSectionContents[3] = UITheme.MakePanel(area.transform, "CoinPacksSection");
        MakeText("CoinPacksSoon", storeSectionContents[3].transform, Vector2.zero, Vector2.one,
            "- COMING SOON -", 24, TextAnchor.MiddleCenter, new Color(0.4f, 0.4f, 0.4f));

        // Runs after all four panels exist, so every panel except the current section's is hidden
        // from the start.
        SwitchStoreSection(currentStoreSection);
    }

    // ITEMS: the balances, the restock line, the 3 x 3 card grid and the message line.
    private GameObject BuildItemsSection(Transform parent)
    {
        // Creates the balance labels with placeholder text that later refreshes overwrite, then
        // lays out one card per shopInventory entry.
        var section = UITheme.MakePanel(parent, "ItemsSection");
        shopCoresText = MakeText("ShopCores", section.transform, 0.02f, 0.93f, 0.25f, 1f,
            "MC: 0", 18, TextAnchor.MiddleLeft, new Color(1f, 0.85f, 0.35f));
        shopCcText = MakeText("ShopCc", section.transform, 0.25f, 0.93f, 0.5f, 1f,
            "CC: 0", 18, TextAnchor.MiddleLeft, new Color(0.85f, 0.7f, 1f));
        shopRestockText = MakeText("ShopRestock", section.transform, 0.5f, 0.93f, 0.98f, 1f,
            "", 14, TextAnchor.MiddleRight, new Color(0.7f, 0.7f, 0.7f));
        shopMessageText = MakeText("ShopMessage", section.transform, 0.02f, 0f, 0.98f, 0.05f,
            "", 14, TextAnchor.MiddleCenter, Color.white);
        // Cards fill three columns and three rows. Each card's column is i % 3 and its row is i /
        // 3, which gives x = 0.02 + 0.33 × column and y = 0.63 − 0.29 × row. Entry 4 lands at
        // (0.35, 0.34) and entry 8 at (0.68, 0.05). The nine entries fill the grid exactly; a
        // tenth entry would get y = −0.24.
        for (int i = 0; i < shopInventory.Length; i++)
            BuildShopCard(i, section.transform, 0.02f + (i % 3) * 0.33f, 0.63f - (i / 3) * 0.29f, 0.3f, 0.27f);
        return section;
    }

    // The Pipi skin card: 100 CC and BUY until it is owned.
    private GameObject BuildPetsSkinsSection(Transform parent)
    {
        // Which branch is built depends on the PlayerPrefs key at build time only. The panel does
        // not watch for changes, so RebuildPetsSkinsSection must recreate it after a purchase.
        var section = UITheme.MakePanel(parent, "PetsSkinsSection");
        var title = MakeText("PipiName", section.transform, 0.35f, 0.62f, 0.65f, 0.75f,
            "PIPI", 28, TextAnchor.MiddleCenter, UITheme.TextPrimary);
        title.fontStyle = FontStyle.Bold;
        MakeText("PipiDesc", section.transform, 0.3f, 0.5f, 0.7f, 0.62f,
            "Character skin", 16, TextAnchor.MiddleCenter, UITheme.TextSecondary);
        // The key matches the skinOwned_{id} format written by MarkSkinOwnedLocally, and only the
        // value 1 counts as owned.
        if (PlayerPrefs.GetInt("skinOwned_pipi", 0) == 1)
        {
            // EQUIPPED is added only when the skin manager exists and its equipped id equals
            // "pipi".
            bool equipped = CharacterSkinManager.Instance != null && CharacterSkinManager.Instance.EquippedSkinId == "pipi";
            MakeText("PipiOwned", section.transform, 0.3f, 0.3f, 0.7f, 0.45f,
                equipped ? "OWNED / EQUIPPED" : "OWNED", 20, TextAnchor.MiddleCenter, new Color(1f, 0.85f, 0.1f));
        }
        else
        {
            // The 100 CC label mirrors the 100-CC threshold checked in OnPipiPurchaseClicked, so
            // changing one means changing the other.
            MakeText("PipiPrice", section.transform, 0.35f, 0.38f, 0.65f, 0.48f,
                "100 CC", 20, TextAnchor.MiddleCenter, new Color(0.85f, 0.7f, 1f));
            BuildShopBuyButton(section.transform, "PipiBuyBtn", "BUY",
                new Vector2(0.4f, 0.24f), new Vector2(0.6f, 0.36f), new Color(0.55f, 0.4f, 0.85f), OnPipiPurchaseClicked);
        }
        return section;
    }

    private void BuildStoreFooter(Transform parent)
    {
        // The back button sits in the bottom-left corner, 3%–18% across by 2%–9% up, below the
        // sections area.
        BuildShopBuyButton(parent, "StoreBackBtn", "BACK",
            new Vector2(0.03f, 0.02f), new Vector2(0.18f, 0.09f), UITheme.TextSecondary, OnStoreBackClicked);
    }

    private void RefreshAllCcDisplays()
    {
        // Formats the balance once and writes it to both labels: the header pill gets the bare
        // figure, and the ITEMS balance line gets a "CC: " prefix. A missing label is skipped.
        string cc = GetCcDisplay();
        if (storeCcAmountText != null) storeCcAmountText.text = cc;
        if (shopCcText != null) shopCcText.text = $"CC: {cc}";
    }

    // The ITEMS section's message line.
    private void ShowInventoryMessage(string message, Color color)
    {
        // Does nothing until BuildItemsSection has created the label.
        if (shopMessageText == null) return;
        shopMessageText.text = message;
        shopMessageText.color = color;
    }

    private void MarkSkinOwnedLocally(string skinId)
    {
        // Writes the same key that BuildPetsSkinsSection reads. Save flushes PlayerPrefs to
        // storage immediately instead of waiting for a normal quit.
        PlayerPrefs.SetInt($"skinOwned_{skinId}", 1);
        PlayerPrefs.Save();
    }

    // Refresh PETS & SKINS after state changes.
    private void RebuildPetsSkinsSection()
    {
        // Returns early if the section was never built or its parent is not a RectTransform.
        if (storeSectionContents[1] == null) return;
        var parent = storeSectionContents[1].transform.parent as RectTransform;
        if (parent == null) return;
        // Visibility is recorded so the rebuilt panel matches: a rebuild while another tab is
        // showing leaves the new panel hidden, and a rebuild on the visible tab keeps it shown.
        bool wasActive = storeSectionContents[1].activeSelf;
        // Destroy takes effect at the end of the frame, so the old and new panels both exist
        // briefly. The array slot is replaced at once, so SwitchStoreSection only ever touches the
        // new panel.
        Destroy(storeSectionContents[1]);
        storeSectionContents[1] = BuildPetsSkinsSection(parent);
        if (storeSectionContents[1] != null) storeSectionContents[1].SetActive(wasActive);
    }

    // Local Pipi CC purchase. Button disable guard
    // (_pipiPurchaseInFlight) is set BEFORE the network await — back-to-back
    // taps can never enter this block twice.
    private async void OnPipiPurchaseClicked()
    {
        // Ignores taps while an earlier purchase is still awaiting the server.
        if (_pipiPurchaseInFlight) return;  // double-tap safe

        // Client-side balance pre-check (short-circuits the round-trip).
        float cc = (QuestSystem.Instance != null)
            ? (QuestSystem.Instance.LocalCCBalanceDust) / 1_000_000f
            : 0f;
        // The dust-to-CC conversion uses the same divisor as GetCcDisplay. For example, 99,500,000
        // dust is 99.5 CC, which gets "NOT ENOUGH CC" without any server call. The sign-in check
        // comes afterwards, so a signed-out player without enough CC sees the balance message.
        if (cc < 100f)
        {
            ShowStoreToast("NOT ENOUGH CC");
            return;
        }

        // Auth gate
        if (WalletManager.Instance == null || !WalletManager.Instance.IsAuthenticated)
        {
            ShowStoreToast("SIGN IN FIRST");
            return;
        }

        // The flag is raised only after both local checks pass and before the await. The finally
        // block lowers it on every exit from the try, including the early returns on failure
        // codes.
        _pipiPurchaseInFlight = true;
        try
        {
            // A fresh hyphenated GUID is generated for each attempt that reaches this point, so
            // two separate taps never share a key.
            string idempotencyKey = System.Guid.NewGuid().ToString("D");
            var result = await SupabaseClient.PurchaseSkinAsync("pipi", idempotencyKey);

            // A null result is treated as a transport failure, and nothing is marked owned.
            if (result == null)
            {
                ShowStoreToast("NETWORK ERROR");
                return;
            }

            if (!result.ok)
            {
                // Only already_owned breaks out of the switch and reaches the reconcile code
                // below. Every other code, including unknown ones through default, shows its toast
                // and returns with local ownership untouched.
                switch (result.reason_code)
                {
                    case "already_owned":
                        // Server already recorded the purchase; UI reconciles
                        // below by marking owned + equipping.
                        break;
                    case "cc_transfer_failed":
                        ShowStoreToast("CC TRANSFER FAILED");
                        return;
                    case "in_flight":
                        ShowStoreToast("PURCHASE IN FLIGHT");
                        return;
                    case "prior_attempt_failed":
                        ShowStoreToast("RETRY — PREVIOUS FAILED");
                        return;
                    case "skin_invalid":
                    case "price_zero":
                    default:
                        ShowStoreToast("PURCHASE FAILED");
                        return;
                }

                // already_owned: optimistic update + equip already-owned skin.
                MarkSkinOwnedLocally("pipi");
                if (CharacterSkinManager.Instance != null)
                    CharacterSkinManager.Instance.EquipSkinById("pipi");
                ShowStoreToast("PIPI ALREADY OWNED");
                return;
            }

            // SUCCESS — local UI update. Equip Pipi, refresh CC text.
            MarkSkinOwnedLocally("pipi");
            if (CharacterSkinManager.Instance != null)
                CharacterSkinManager.Instance.EquipSkinById("pipi");

            // The wallet refresh is started without being awaited. RefreshAllCcDisplays on the
            // next line therefore reads whatever LocalCCBalanceDust holds at that moment.
            if (WalletManager.Instance != null)
                WalletManager.Instance.RefreshCcoreBalanceAsync(true);
            RefreshAllCcDisplays();
            // Rebuilding swaps the price label and BUY button for the OWNED / EQUIPPED label,
            // because the section reads ownership only when it is built.
            RebuildPetsSkinsSection();
            ShowStoreToast("PIPI UNLOCKED");
        }
        finally
        {
            _pipiPurchaseInFlight = false;
        }
    }

    private void ShowStoreToast(string text)
    {
        // No toast appears if the store panel was never built.
        if (storePanel == null) return;
        // Toast label overlay (auto-destroys after 2.5s)
        var toastGo = new GameObject("StorePurchaseToast",
            typeof(RectTransform), typeof(Image));
        toastGo.transform.SetParent(storePanel.transform, false);
        var trt = toastGo.GetComponent<RectTransform>();
        trt.anchorMin = new Vector2(0.34f, 0.08f);
        trt.anchorMax = new Vector2(0.66f, 0.17f);
        trt.offsetMin = Vector2.zero;
        trt.offsetMax = Vector2.zero;
        var toastImg = toastGo.GetComponent<Image>();
        toastImg.color = new Color(0.08f, 0.10f, 0.14f, 0.92f);
        toastImg.raycastTarget = false;

        var borderGo = new GameObject("Border", typeof(RectTransform), typeof(Image));
        // A child draws after its parent, so the border is the toast's sibling, placed just before it.
        borderGo.transform.SetParent(storePanel.transform, false);
        // Setting the border to the toast's current index pushes the toast one place later, so the
        // border draws first and sits behind it. Left as the newest sibling, the border would
        // cover the toast.
        borderGo.transform.SetSiblingIndex(toastGo.transform.GetSiblingIndex());
        var brt = borderGo.GetComponent<RectTransform>();
        brt.anchorMin = trt.anchorMin;
        brt.anchorMax = trt.anchorMax;
        brt.offsetMin = new Vector2(-2f, -2f);
        // The border is 2 units larger than the toast on every side and drawn before the toast
        // background, so only its 2-unit edge shows.
        brt.offsetMax = new Vector2(2f, 2f);
        var borderImg = borderGo.GetComponent<Image>();
        borderImg.color = new Color(0.45f, 0.85f, 1f, 0.95f);
        borderImg.raycastTarget = false;

        var lbl = MakeText("Label", toastGo.transform, 0.04f, 0.1f, 0.96f, 0.9f,
            text, 30, TextAnchor.MiddleCenter, new Color(0.85f, 0.95f, 1f));
        if (lbl != null) lbl.fontStyle = FontStyle.Bold;

        // Each call makes its own toast at the same anchors, so toasts from quick successive calls
        // stack until their own timers end. Toast and border get separate timers because the
        // border is not the toast's child.
        StartCoroutine(DismissStoreToast(toastGo, 2.5f));
        StartCoroutine(DismissStoreToast(borderGo, 2.5f));
    }

    private IEnumerator DismissStoreToast(GameObject go, float seconds)
    {
        // Uses a realtime wait, so the 2.5 seconds pass even when Time.timeScale is zero. The null
        // check relies on Unity's destroyed-object comparison, which covers a toast already
        // removed along with its parent panel.
        yield return new WaitForSecondsRealtime(seconds);
        if (go != null) Destroy(go);
    }

    private void OnLifetimePassClicked()
    {
        ShowStoreToast("LIFETIME PASS COMING SOON");
    }

    private void OnSeasonalPassClicked()
    {
        ShowStoreToast("SEASONAL PASS COMING SOON");
    }

    // ===================== STAT GEM OVERLAY =====================

    private void OpenStatGemOverlay()
    {
        // Nothing opens before the menu canvas exists.
        if (menuCanvas == null) return;
        var overlay = UITheme.MakePanel(menuCanvas.transform, "StatGemOverlay");
        // Array.Find returns the first StatGem entry, or null if there is none. The title and body
        // below read its fields, so shopInventory must keep a StatGem entry.
        var gem = System.Array.Find(shopInventory, s => s.type == ShopItemType.StatGem);
        var title = MakeText("Title", overlay.transform, 0.2f, 0.62f, 0.8f, 0.72f,
            gem.name.ToUpper(), 32, TextAnchor.MiddleCenter, GetItemBorderColor(gem.type));
        title.fontStyle = FontStyle.Bold;
        MakeText("Body", overlay.transform, 0.2f, 0.45f, 0.8f, 0.6f,
            gem.description, 18, TextAnchor.MiddleCenter, UITheme.TextSecondary);
        BuildShopBuyButton(overlay.transform, "StatGemCancelBtn", "CANCEL",
            new Vector2(0.25f, 0.3f), new Vector2(0.45f, 0.4f), new Color(0.35f, 0.25f, 0.3f),
            () => Destroy(overlay));
        // Cancel only destroys the overlay. USE destroys it before starting the async UseStatGem,
        // so the overlay is already gone while the request runs.
        BuildShopBuyButton(overlay.transform, "StatGemUseBtn", "USE",
            new Vector2(0.55f, 0.3f), new Vector2(0.75f, 0.4f), GetItemBorderColor(gem.type),
            () => { Destroy(overlay); UseStatGem(); });
    }

    private async void UseStatGem()
    {
        // Each use sends a new GUID string as the request key. A null result shows "server
        // unavailable", and a failed result is turned into text by SpendMcReasonToText. In both
        // cases nothing is stored locally.
        var result = await SupabaseClient.UseStatGemAsync(System.Guid.NewGuid().ToString());
        if (result == null || !result.ok)
        {
            ShowInventoryMessage(result == null ? "server unavailable" : SpendMcReasonToText(result.reason_code),
                new Color(0.9f, 0.5f, 0.5f));
            return;
        }
        // The use time is stored as UTC ticks in text form only after the server confirms. The
        // method then waits for the shop state to reload from the server.
        PlayerPrefs.SetString("statGemLastUseUtcTicks", System.DateTime.UtcNow.Ticks.ToString());
        PlayerPrefs.Save();
        await RefreshShopStateFromServer();
    }

    private ShopItemType storedBagPopupTier = ShopItemType.Empty;

    // Boss unlock indicator grid.
    private readonly Dictionary<int, Image> unlocksBossCells = new Dictionary<int, Image>();
    private readonly Dictionary<int, Text> unlocksBossLabels = new Dictionary<int, Text>();

    private static readonly Color UNLOCKS_BG_COLOR = new Color(0.08f, 0.1f, 0.14f, 0.92f);
    private static readonly Color UNLOCKS_LIT_COLOR = new Color(0.2f, 0.55f, 0.3f, 0.95f);
    private static readonly Color UNLOCKS_LOCKED_COLOR = new Color(0.18f, 0.18f, 0.22f, 0.85f);
    private static readonly Color UNLOCKS_BORDER_GOLD = new Color(1f, 0.85f, 0.35f, 0.95f);
    private static readonly Color UNLOCKS_BORDER_DIM = new Color(0.4f, 0.45f, 0.55f, 0.85f);

    private List<Button> guildButtons = new List<Button>();
    private List<Button> guildHistoryButtons = new List<Button>();
    private List<Button> guildBankButtons = new List<Button>();
    private List<Button> guildQuestsButtons = new List<Button>();
    private List<GameObject> guildPayoutRowObjects = new List<GameObject>();
    private float statGemHoldStart = -1f;
    private float statGemActivationStart = -1f;

    /// <summary>
    /// Eight slots per stat widget, matching the eight entries of statBarColors in its STR…VIT
    /// order.
    /// </summary>
    private Text[] charStatNameTexts = new Text[8];
    private Text[] charStatLevelTexts = new Text[8];
    private Image[] charStatBarBgs = new Image[8];
    private Image[] charStatBarFills = new Image[8];
    private Image[] charStatPendingFills = new Image[8];
    private Button[] charStatPlusButtons = new Button[8];
    private Button[] charStatMinusButtons = new Button[8];

    [Header("Character Preview Camera")]
    private Vector3 previewCamOffset = new Vector3(0f, 0f, -2.4f);
    private Vector3 previewCamRotation = Vector3.zero;
    private List<Button> inventoryButtons = new List<Button>();
    private List<Button> checkpointButtons = new List<Button>();
    private float warningShowTime = -999f;
    private List<Button> bossPromptButtons = new List<Button>();

    /// <summary>
    /// Nine slots each, sized to the nine shopInventory entries that BuildItemsSection turns into
    /// cards.
    /// </summary>
    private Button[] itemBuyButtons = new Button[9];
    // CC buy button — pays in Crystal Cores.
    private Button[] itemBuyCcButtons = new Button[9];
    private Text[] itemNameTexts = new Text[9];
    private Text[] itemPriceTexts = new Text[9];
    private Text[] itemPriceCcTexts = new Text[9];
    private Text[] itemDescTexts = new Text[9];
    private Image[] itemIconBackgrounds = new Image[9];
    // Card outlines per item.
    private Outline[] itemCardOutlines = new Outline[9];

    // 1 CC = 1,250 MC.
    private static float CC_PER_MC = 0.0008f;

    /// <summary>
    /// Entry order is the card order in the ITEMS grid, with index i placed at column i % 3 and row
    /// i / 3. Each ccPrice is price × CC_PER_MC, evaluated when this object is constructed; static
    /// fields are set before instance fields, so 500 MC gives 0.4 CC, 8,000 gives 6.4 and 6,250,000
    /// gives 5,000. Later changes to CC_PER_MC leave these values alone. The last entry is an Empty
    /// placeholder that fills the ninth grid cell.
    /// </summary>
    private ShopItem[] shopInventory = new ShopItem[]{
        new ShopItem(){name="Health Potion", description="Restores 50 HP during a run.", price=500, ccPrice=500 * CC_PER_MC, maxOwned=-1, type=ShopItemType.HealthPotion, maxStock=2},
        new ShopItem(){name="Hi-Potion", description="Restores 100 HP during a run.", price=1500, ccPrice=1500 * CC_PER_MC, maxOwned=-1, type=ShopItemType.HiPotion, maxStock=5},
        new ShopItem(){name="Super Potion", description="Fully restores HP during a run.", price=5000, ccPrice=5000 * CC_PER_MC, maxOwned=-1, type=ShopItemType.SuperPotion, maxStock=5},
        new ShopItem(){name="Stat Gem", description="Resets all spent stat points. 5 min cooldown.", price=0, ccPrice=0, maxOwned=-1, type=ShopItemType.StatGem, maxStock=-1},
        new ShopItem(){name="Mana Magnet", description="Pulls all XP and Cores from the entire map instantly.", price=5000, ccPrice=5000 * CC_PER_MC, maxOwned=-1, type=ShopItemType.ManasMagnet, maxStock=3},
        new ShopItem(){name="Pure Water", description="Restores 200 HP to the Great Tree.", price=8000, ccPrice=8000 * CC_PER_MC, maxOwned=-1, type=ShopItemType.PureWater, maxStock=2},
        new ShopItem(){name="Pickaxe", description="Break open Mana Nodes to collect elemental stones.", price=1000, ccPrice=1000 * CC_PER_MC, maxOwned=-1, type=ShopItemType.Pickaxe, maxStock=3},
        new ShopItem(){name="Orby", description="A loyal pet that fights for you. Scales with STR. VERY RARE.", price=6250000, ccPrice=6250000 * CC_PER_MC, maxOwned=1, type=ShopItemType.Orby, maxStock=1},
        new ShopItem(){name="", description="", price=0, ccPrice=0, maxOwned=0, type=ShopItemType.Empty, maxStock=0},
    };

    private List<Button> hubButtons = new List<Button>();
    private List<Button> characterButtons = new List<Button>();
    private List<Button> checkpointNavButtons = new List<Button>();
    private List<Button> shopNavButtons = new List<Button>();
    private List<Button> confirmButtons = new List<Button>();
    private List<Button> howToPlayButtons = new List<Button>();

    /// <summary>
    /// Eight colors, one per stat in the order the trailing comments give, matching the eight-slot
    /// charStat arrays.
    /// </summary>
    private Color[] statBarColors = new Color[]{
        new Color(1f, 0.3f, 0.3f),      // STR Red
        new Color(0.3f, 1f, 0.4f),       // DEF Green
        new Color(0.3f, 0.8f, 1f),       // SPD Cyan
        new Color(1f, 0.8f, 0.2f),       // CRT Yellow
        new Color(0.6f, 0.4f, 1f),       // POW Purple
        new Color(0.7f, 0.5f, 0.3f),     // PIE Brown
        new Color(0.5f, 0.5f, 0.5f),     // PIC Gray
        new Color(1f, 0.85f, 0.1f),      // VIT Gold
    };

    // HOW TO PLAY tab content sınıfları
    private Image[] htpTabBgs = new Image[7];
    /// <summary>
    /// htpTabNames and htpTabContent are parallel arrays of seven entries, indexed like htpTabBgs.
    /// Adding a tab needs an entry in all three.
    /// </summary>
    private static readonly string[] htpTabNames = new string[] { "CONTROLS", "THE GUARDIAN", "COMBAT", "LEVEL UP", "BOSSES", "EXTRACT SMART", "ECONOMY" };
    private static readonly string[] htpTabContent = new string[] {
        // CONTROLS
        "CONTROLLER\n" +
        "------------------------------\n" +
        "Left Stick         Move\n" +
        "X / Square         Manual Attack\n" +
        "Y / Triangle       Use Item (hold 1s)\n" +
        "LB / RB            Cycle Items\n" +
        "D-pad Left/Right   Cycle Items\n" +
        "D-pad Down         Use Item (hold 1s)\n" +
        "A / Cross          Advance Dialogue\n" +
        "\n" +
        "KEYBOARD\n" +
        "------------------------------\n" +
        "WASD               Move\n" +
        "Space              Manual Attack\n" +
        "F                  Use Item\n" +
        "Q / E              Cycle Items\n" +
        "\n" +
        "TOUCH / MOUSE\n" +
        "------------------------------\n" +
        "Left-half Touch    Move (joystick)\n" +
        "Right-half Tap     Manual Attack\n" +
        "Tap Item Slot      Cycle Items\n" +
        "Hold Item Slot     Use Item (1s)\n" +
        "Mouse Click        Manual Attack\n" +
        "\n" +
        "DURING DIALOGUE\n" +
        "------------------------------\n" +
        "Manual attacks are disabled.\n" +
        "Attack button advances text.\n" +
        "Auto-attacks stay active.",

        // THE GUARDIAN
        "You are the last Guardian of the Great Tree.\n\n" +
        "Waves of corrupted creatures are attacking — protect the tree and survive as long as you can.\n\n" +
        "If you fall or the tree falls, the run ends.",

        // COMBAT
        "Your attacks auto-fire when enemies are in range.\n\n" +
        "Slot 0 is your physical weapon — press Space (keyboard) or X (controller) to fire it manually. Use it to break boxes for bonus loot.\n\n" +
        "Level up to unlock more attack slots. You can equip up to 5 attacks at once.\n\n" +
        "Potions drop from enemies and boxes. They go into your bag slot automatically. Hold Y (controller) or press F (keyboard) to use them.",

        // LEVEL UP
        "Defeat enemies to earn XP. Each level lets you pick a new attack, perk, or weapon.\n\n" +
        "Your run level resets to 1 every run. The first time you reach a new level, you earn a permanent skill point to spend on stats.\n\n" +
        "Example: You reach level 8 on your first run — that's 8 permanent points. Next run you reach level 12 — you only earn 4 new points (for levels 9-12).\n\n" +
        "Your stats also grow permanently from actions — STR from hitting, DEF from blocking, SPD from moving, and more. Stat XP survives death.",

        // BOSSES
        "A boss appears every 5 waves.\n\n" +
        "After defeating a boss, choose Extract or Continue.\n\n" +
        "Checkpoints save every 10 waves (10, 20, 30...).\n\n" +
        "Non-checkpoint bosses (5, 15, 25...) do NOT save your wave — if you extract or die, you'll restart from your last checkpoint.",

        // EXTRACT SMART
        "Extract to apply stat points, visit the Guild, and bank your Monster Cores.\n\n" +
        "Extract on a wave 5 boss if you need to apply skills and get stronger before pushing forward. " +
        "Extract on wave 10 bosses to gain a checkpoint and lock in your progress.\n\n" +
        "XP orbs and cores stay on the ground when you extract at a checkpoint. Collect them when you return to level up and get new attacks and perks.\n\n" +
        "Death keeps your permanent stat XP but you lose 80% of new levels and half your cores. Extract when it counts.",

        // ECONOMY
        "MONSTER CORES (MC) are what you earn on a run. They're banked server-side when you extract and spend at the Shop.\n\n" +
        "CRYSTAL CORES (CC) are on-chain Token-2022 coins. You receive CC only by converting MC at the GUILD BANK (1 CC = 1,250 MC after the 20% guild tax).\n\n" +
        "DAILY CAP: Up to 250,000 MC per day is credited straight to your balance. Anything over spills into the GUILD VAULT, where up to 7 days of overflow is held and released automatically. Overflow beyond that is mostly taxed away — don't sit on huge runs.\n\n" +
        "RESET: Daily counters reset at 05:00 UTC every day.\n\n" +
        "WALLET: Devnet alpha uses Mobile Wallet Adapter (MWA) on Android and browser wallet popups on PC. A disclosure modal is shown before the first connect and on every new signing session — accepting it confirms you've read the devnet risk warning."
    };

    // HOW TO PLAY — active / inactive tab colors
    private static readonly Color htpTabActiveColor = new Color(0.25f, 0.4f, 0.45f);
    private static readonly Color htpTabInactiveColor = new Color(0.12f, 0.18f, 0.2f);

    private static readonly Color GUILD_CC_COLOR = new Color(0.45f, 0.95f, 0.85f);

    // === QUESTS MODAL ===
    private static readonly Color QUEST_MODAL_BG = new Color(0.08f, 0.06f, 0.12f, 0.98f);
    private static readonly Color QUEST_MODAL_DIM = new Color(0f, 0f, 0f, 0.78f);
    private static readonly Color QUEST_BG_COLOR = new Color(0.08f, 0.1f, 0.14f, 0.92f);
    private static readonly Color QUEST_GREEN = new Color(0.45f, 1f, 0.55f, 0.95f);
    private static readonly Color QUEST_BLUE = new Color(0.45f, 0.85f, 1f, 0.95f);
    private static readonly Color QUEST_LABEL_COLOR = new Color(0.85f, 0.95f, 1f);
    private static readonly Color QUEST_DIM_COLOR = new Color(0.55f, 0.55f, 0.65f);
    private static readonly Color QUEST_ACCENT_GOLD = new Color(0.85f, 0.65f, 1f);
    private static readonly Color QUEST_LORE_COLOR = new Color(0.75f, 0.7f, 0.9f);
    private static readonly Color QUEST_BAR_TAKE = new Color(0.2f, 0.4f, 0.55f);
    private static readonly Color QUEST_BAR_ACTIVE = new Color(0.2f, 0.55f, 0.3f);
    private static readonly Color QUEST_BAR_LOCKED = new Color(0.3f, 0.3f, 0.34f);
    private static readonly Color QUEST_BAR_UNAFFORD = new Color(0.55f, 0.25f, 0.25f);

    private readonly List<GameObject> questCardObjects = new List<GameObject>();
    private readonly Dictionary<string, Button> questCardButtons = new Dictionary<string, Button>();
    // Per-card progress refs.
    private readonly Dictionary<string, Image> questCardTakeBars = new Dictionary<string, Image>();
    private readonly Dictionary<string, Text> questCardTakeLabels = new Dictionary<string, Text>();
    private readonly List<GameObject> contractRowObjects = new List<GameObject>();
    private readonly List<GameObject> recentCompletedRows = new List<GameObject>();

    /// <summary>
    /// Empty is the first member, so a default or zero ShopItemType is Empty; storedBagPopupTier
    /// also starts at it explicitly.
    /// </summary>
    public enum ShopItemType
    {
        Empty,
        HealthPotion,
        HiPotion,
        SuperPotion,
        StatGem,
        ManasMagnet,
        PureWater,
        Pickaxe,
        Orby,
    }

    private GameObject menuCanvas;
    private GameObject hubPanel;
    private GameObject storePanel;
    private Text hubBalanceText;
    private Text navArrow;
    private Text storeMcAmountText;
    private Text storeCcAmountText;
    private Text shopCoresText;
    private Text shopCcText;
    private Text shopRestockText;
    private Text shopMessageText;
    private bool shopPurchaseInProgress;
    /// <summary>
    /// Raised just before the Pipi purchase request is awaited and lowered in that method's finally
    /// block. While it is raised, further BUY taps are ignored.
    /// </summary>
    private bool _pipiPurchaseInFlight;
    private System.DateTime nextShopRefreshUtc;

    /// <summary>
    /// Plain data for one shop entry: price is in MC, and ccPrice is in CC as derived in
    /// shopInventory.
    /// </summary>
    private class ShopItem
    {
        public string name;
        public string description;
        public int price;
        public float ccPrice;
        public int maxOwned;
        public ShopItemType type;
        public int maxStock;
    }
}
