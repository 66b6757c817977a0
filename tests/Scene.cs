using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

// The scene is global, as in Unity: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Loads the menu scene the way the start does, and reads and clicks it by name.
static class Scene
{
    public static void Load(string sessionToken = null)
    {
        PlayerPrefs.DeleteAll();
        if (sessionToken != null) PlayerPrefs.SetString("walletSessionToken", sessionToken);
        PlayerPrefs.Save();
        MenuScene.Load();
    }

    // The game-server stand-in on a free loopback port, with SUPABASE_URL pointing at it.
    public static GameServer StartServer(Action<ServerState> seed)
    {
        var state = ServerState.Load(Path.Combine(AppContext.BaseDirectory, "seed.json"));
        seed?.Invoke(state);
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var server = new GameServer(state, port);
        server.Start();
        Environment.SetEnvironmentVariable("SUPABASE_URL", $"http://127.0.0.1:{port}");
        return server;
    }

    public static string Text(string name)
    {
        return GameObject.Find(name).GetComponent<Text>().text;
    }

    public static Button Button(string name)
    {
        return GameObject.Find(name).GetComponent<Button>();
    }

    public static bool Shown(string name)
    {
        return GameObject.Find(name) != null;
    }

    // The store toast's label, or null when no toast is up.
    public static string ToastText()
    {
        var toast = GameObject.Find("StorePurchaseToast");
        return toast != null ? toast.GetComponentInChildren<Text>().text : null;
    }

    public static void Click(string name)
    {
        Assert.True(MenuScene.Click(name), $"{name} is not an active, interactable button");
        FrameLoop.RunFor(0.05);
    }

    // Runs frames until the condition holds, for at most five seconds.
    public static void Until(Func<bool> condition)
    {
        var end = DateTime.UtcNow.AddSeconds(5);
        while (!condition() && DateTime.UtcNow < end) FrameLoop.RunFor(0.02);
        Assert.True(condition());
    }

    public static void OpenItems()
    {
        Click("HubStoreBtn");
        Click("StoreTab_0");
        FrameLoop.RunFor(1.05);
    }
}
