using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;

// Server-side state the shop reads: the CC balance, stock per item, the next restock and the Stat Gem
// cooldown.
public class QuestSystem : MonoBehaviour
{
    public static QuestSystem Instance { get; private set; }

    public bool EverRefreshed { get; private set; }

    private long localCcBalanceDust;
    private Dictionary<string, int> shopStock = new Dictionary<string, int>();
    private DateTime serverShopRestockAt = DateTime.MinValue;
    private DateTime statGemReadyAtUtc = DateTime.MinValue;

    private void Awake()
    {
        Instance = this;
        long.TryParse(PlayerPrefs.GetString("localCcBalanceDust", "0"), out localCcBalanceDust);
    }

    // The last balance the server reported, kept in PlayerPrefs so it shows before the next refresh.
    public long LocalCCBalanceDust
    {
        get { return localCcBalanceDust; }
        set
        {
            localCcBalanceDust = value;
            PlayerPrefs.SetString("localCcBalanceDust", value.ToString());
            PlayerPrefs.Save();
        }
    }

    public float GetStatGemCooldownRemainingSec()
    {
        double remaining = (statGemReadyAtUtc - DateTime.UtcNow).TotalSeconds;
        return remaining > 0 ? (float)remaining : 0f;
    }

    public int GetShopStockOrFallback(string itemKey, int fallback)
    {
        return itemKey != null && shopStock.TryGetValue(itemKey, out int stock) ? stock : fallback;
    }

    // DateTime.MinValue while the shop is fully stocked.
    public DateTime GetServerShopRestockAt()
    {
        return serverShopRestockAt;
    }

    public async Task RefreshFromServerAsync()
    {
        var state = await SupabaseClient.GetShopStateAsync();
        if (state == null) return;
        LocalCCBalanceDust = state.cc_balance_dust;
        shopStock = state.stock ?? new Dictionary<string, int>();
        serverShopRestockAt = state.restock_at ?? DateTime.MinValue;
        statGemReadyAtUtc = DateTime.UtcNow.AddSeconds(state.stat_gem_cooldown_sec);
        EverRefreshed = true;
    }
}
