using System;
using System.Threading.Tasks;
using UnityEngine;

// The player's session and CC (Crystal Core) balance. Sign-in itself happens elsewhere; it leaves the
// session token in PlayerPrefs, and signed in means a token is held.
public class WalletManager : MonoBehaviour
{
    public static WalletManager Instance { get; private set; }

    public string SessionToken { get; private set; }
    public bool IsAuthenticated => !string.IsNullOrEmpty(SessionToken);

    private DateTime lastBalanceRefreshUtc = DateTime.MinValue;

    private void Awake()
    {
        Instance = this;
        SessionToken = PlayerPrefs.GetString("walletSessionToken", "");
    }

    // An unforced refresh within 30 seconds of the last one keeps the balance already held.
    public async Task RefreshCcoreBalanceAsync(bool force)
    {
        if (!force && DateTime.UtcNow - lastBalanceRefreshUtc < TimeSpan.FromSeconds(30)) return;
        lastBalanceRefreshUtc = DateTime.UtcNow;
        var balance = await SupabaseClient.GetCcBalanceAsync();
        if (balance != null && QuestSystem.Instance != null)
            QuestSystem.Instance.LocalCCBalanceDust = balance.balance_dust;
    }
}
