/*
 * Wraps each server RPC in a typed method that names the remote function and builds its snake_case
 * argument object, and sends them all through one private CallAsync. The session token is read
 * from WalletManager at call time, so no call reaches the server until WalletManager has woken
 * with a token. Newtonsoft.Json fills the result classes from fields named as in the response
 * JSON.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

// The game's server calls: each POSTs its arguments as JSON to <SUPABASE_URL>/rest/v1/rpc/<name> with
// the session token. No URL, no session, a failed request or an error status all give null, which the
// callers show as "server unavailable".
public static class SupabaseClient
{
    /// <summary>
    /// A reply with ok false and a reason_code is a refusal the server actually sent, unlike null,
    /// which means no usable answer.
    /// </summary>
    public class RpcResult
    {
        public bool ok;
        public string reason_code;
    }

    public class SpendMcResult : RpcResult
    {
        public int mc_debited;
        public int new_mc_balance;
    }

    public class SpendCcResult : RpcResult
    {
    }

    public class ProgressionResult
    {
        public int permanent_cores;
        public InventoryManager.ServerInventory inventory;
    }

    public class ShopStateResult
    {
        public long cc_balance_dust;
        public Dictionary<string, int> stock;
        public DateTime? restock_at;
        public double stat_gem_cooldown_sec;
    }

    public class CcBalanceResult
    {
        public long balance_dust;
    }

    /// <summary>
    /// One client serves all calls; a request taking over 15 seconds is cancelled, which arrives as
    /// TaskCanceledException and so as null.
    /// </summary>
    private static readonly HttpClient http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };

    public static Task<SpendMcResult> SpendMcAsync(string itemType, string referenceId)
    {
        return CallAsync<SpendMcResult>("spend_mc", new { p_item_type = itemType, p_reference_id = referenceId });
    }

    public static Task<SpendCcResult> SpendCcAsync(string itemType, string referenceId)
    {
        return CallAsync<SpendCcResult>("spend_cc", new { p_item_type = itemType, p_reference_id = referenceId });
    }

    /// <summary>
    /// Unlike the item spends, this sends its key as p_idempotency_key rather than p_reference_id.
    /// </summary>
    public static Task<RpcResult> PurchaseSkinAsync(string skinId, string idempotencyKey)
    {
        return CallAsync<RpcResult>("purchase_skin", new { p_skin_id = skinId, p_idempotency_key = idempotencyKey });
    }

    public static Task<RpcResult> UseStatGemAsync(string referenceId)
    {
        return CallAsync<RpcResult>("use_stat_gem", new { p_reference_id = referenceId });
    }

    public static Task<ProgressionResult> GetProgressionAsync()
    {
        return CallAsync<ProgressionResult>("get_progression", new { });
    }

    public static Task<ShopStateResult> GetShopStateAsync()
    {
        return CallAsync<ShopStateResult>("get_shop_state", new { });
    }

    public static Task<CcBalanceResult> GetCcBalanceAsync()
    {
        return CallAsync<CcBalanceResult>("get_cc_balance", new { });
    }

    public static Task<Dictionary<string, string>> GetRemoteStringsAsync()
    {
        return CallAsync<Dictionary<string, string>>("get_remote_strings", new { });
    }

    private static async Task<T> CallAsync<T>(string rpc, object args) where T : class
    {
        string url = Environment.GetEnvironmentVariable("SUPABASE_URL");
        string token = WalletManager.Instance != null ? WalletManager.Instance.SessionToken : null;
        // Checked before the request is built, so with no URL or no token no network call is made.
        if (string.IsNullOrEmpty(url) || string.IsNullOrEmpty(token)) return null;
        // TrimEnd lets SUPABASE_URL end with or without a slash and still give the same path.
        var request = new HttpRequestMessage(HttpMethod.Post, url.TrimEnd('/') + "/rest/v1/rpc/" + rpc);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        // Anonymous objects serialize with their property names, so an empty new { } posts "{}".
        request.Content = new StringContent(JsonConvert.SerializeObject(args), Encoding.UTF8, "application/json");
        try
        {
            using (var response = await http.SendAsync(request))
            {
                if (!response.IsSuccessStatusCode) return null;
                // Fields missing from the body keep their defaults (0, false, null), and a body
                // that is JSON null gives null.
                return JsonConvert.DeserializeObject<T>(await response.Content.ReadAsStringAsync());
            }
        }
        catch (HttpRequestException)
        {
            // Network failures and timeouts become null; any other exception, such as one from
            // unreadable JSON, reaches the caller.
            return null;
        }
        catch (TaskCanceledException)
        {
            return null;
        }
    }
}
