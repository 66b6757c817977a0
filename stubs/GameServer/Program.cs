// Stand-in for the game's server, not the real one: answers the RPCs that SupabaseClient posts to
// /rest/v1/rpc/<name> on 127.0.0.1, from one player's state held in memory and seeded from a JSON file.
// Start: dotnet run --project stubs/GameServer -- --port N [--seed FILE]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

public sealed class ServerState
{
    public class Holding
    {
        public int count;
        public int mc;
        public int cc;
    }

    public class Item
    {
        public int mc;
        public long cc_dust;
        public int max_stock;
    }

    public string session_token;
    public int permanent_cores;
    public long cc_balance_dust;
    public Dictionary<string, Holding> inventory = new Dictionary<string, Holding>();
    public string pet_slot;
    public List<string> owned_skins = new List<string>();
    public Dictionary<string, long> skin_prices_dust = new Dictionary<string, long>();
    public Dictionary<string, Item> items = new Dictionary<string, Item>();
    public Dictionary<string, int> stock = new Dictionary<string, int>();
    public Dictionary<string, string> remote_strings = new Dictionary<string, string>();
    public double restock_interval_sec = 600;
    public double stat_gem_cooldown_sec = 300;
    public DateTime? restock_at;
    public DateTime? stat_gem_last_use;

    // Items missing from stock start full.
    public static ServerState Load(string path)
    {
        var state = JsonConvert.DeserializeObject<ServerState>(File.ReadAllText(path));
        foreach (var (key, item) in state.items)
            if (item.max_stock > 0 && !state.stock.ContainsKey(key)) state.stock[key] = item.max_stock;
        return state;
    }

    public object Call(string rpc, JObject args, DateTime now)
    {
        if (restock_at != null && now >= restock_at)
        {
            foreach (var (key, item) in items)
                if (item.max_stock > 0) stock[key] = item.max_stock;
            restock_at = null;
        }
        switch (rpc)
        {
            case "get_progression": return new { permanent_cores, inventory = new { items = inventory, pet_slot } };
            case "get_shop_state": return new { cc_balance_dust, stock, restock_at, stat_gem_cooldown_sec = StatGemCooldownLeft(now) };
            case "get_cc_balance": return new { balance_dust = cc_balance_dust };
            case "get_remote_strings": return remote_strings;
            case "spend_mc": return Spend((string)args["p_item_type"], false, now);
            case "spend_cc": return Spend((string)args["p_item_type"], true, now);
            case "use_stat_gem": return UseStatGem(now);
            case "purchase_skin": return PurchaseSkin((string)args["p_skin_id"]);
            default: return null;
        }
    }

    private object Spend(string key, bool inCc, DateTime now)
    {
        if (key == null || !items.TryGetValue(key, out var item)) return Refuse("item_invalid");
        if (item.max_stock > 0 && stock[key] <= 0) return Refuse("out_of_stock");
        if (!inventory.TryGetValue(key, out var held)) inventory[key] = held = new Holding();
        int cap = remote_strings.TryGetValue("item_max_count_" + key, out var raw) && int.TryParse(raw, out int parsed) ? parsed : 1;
        if (held.count + (pet_slot == key ? 1 : 0) >= cap) return Refuse("item_cap_exceeded");
        if (inCc ? item.cc_dust <= 0 : item.mc <= 0) return Refuse("price_zero");
        if (inCc)
        {
            // The on-chain transfer fails when the wallet holds too little.
            if (cc_balance_dust < item.cc_dust) return Refuse("cc_transfer_failed");
            cc_balance_dust -= item.cc_dust;
            held.cc++;
        }
        else
        {
            if (permanent_cores < item.mc) return Refuse("insufficient_mc");
            permanent_cores -= item.mc;
            held.mc++;
        }
        held.count++;
        if (item.max_stock > 0)
        {
            stock[key]--;
            restock_at ??= now.AddSeconds(restock_interval_sec);
        }
        return inCc ? new { ok = true } : new { ok = true, mc_debited = item.mc, new_mc_balance = permanent_cores };
    }

    private double StatGemCooldownLeft(DateTime now)
    {
        return stat_gem_last_use == null ? 0 : Math.Max(0, (stat_gem_last_use.Value.AddSeconds(stat_gem_cooldown_sec) - now).TotalSeconds);
    }

    private object UseStatGem(DateTime now)
    {
        if (StatGemCooldownLeft(now) > 0) return Refuse("cooldown_active");
        stat_gem_last_use = now;
        return new { ok = true };
    }

    private object PurchaseSkin(string skin)
    {
        if (skin == null || !skin_prices_dust.TryGetValue(skin, out long price)) return Refuse("skin_invalid");
        if (owned_skins.Contains(skin)) return Refuse("already_owned");
        if (cc_balance_dust < price) return Refuse("cc_transfer_failed");
        cc_balance_dust -= price;
        owned_skins.Add(skin);
        return new { ok = true };
    }

    private static object Refuse(string reasonCode)
    {
        return new { ok = false, reason_code = reasonCode };
    }
}

public sealed class GameServer
{
    public readonly ServerState State;
    private readonly HttpListener listener = new HttpListener();

    public GameServer(ServerState state, int port)
    {
        State = state;
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
    }

    public void Start()
    {
        listener.Start();
        Task.Run(ServeAsync);
    }

    public void Stop()
    {
        listener.Close();
    }

    private async Task ServeAsync()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await listener.GetContextAsync();
            }
            catch (Exception) when (!listener.IsListening)
            {
                return;
            }
            Answer(context);
        }
    }

    private void Answer(HttpListenerContext context)
    {
        string body = new StreamReader(context.Request.InputStream).ReadToEnd();
        string rpc = context.Request.Url.AbsolutePath.Split("/rest/v1/rpc/").ElementAtOrDefault(1);
        object answer = null;
        lock (State)
        {
            if (context.Request.Headers["Authorization"] != "Bearer " + State.session_token)
                context.Response.StatusCode = 401;
            else if ((answer = State.Call(rpc, JObject.Parse(body == "" ? "{}" : body), DateTime.UtcNow)) == null)
                context.Response.StatusCode = 404;
        }
        byte[] json = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(answer ?? new { message = "refused" }));
        context.Response.ContentType = "application/json";
        context.Response.OutputStream.Write(json);
        context.Response.Close();
    }

    public static void Main(string[] args)
    {
        int port = 54321;
        string seed = Path.Combine(AppContext.BaseDirectory, "seed.json");
        for (int i = 0; i + 1 < args.Length; i += 2)
        {
            if (args[i] == "--port") port = int.Parse(args[i + 1]);
            else if (args[i] == "--seed") seed = args[i + 1];
        }
        var server = new GameServer(ServerState.Load(seed), port);
        server.Start();
        Console.WriteLine($"Game-server stand-in on http://127.0.0.1:{port} (seed {seed}); Ctrl+C stops it.");
        System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
    }
}
