// The start: loads the menu scene as Unity would, runs its frames and answers typed lines:
// show, click NAME, wait SECONDS, quit.
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Text;
using System.Threading;
using UnityEngine;
using UnityEngine.UI;

public static class MenuScene
{
    // The scene: a managers object with the singletons and the menu object.
    public static void Load()
    {
        // Reset first: each singleton's Awake takes over Instance, and removing the earlier
        // scene's roots keeps Show and Find from meeting a second menu after a reload.
        FrameLoop.Reset();
        // The managers are added before the menu, and AddComponent runs Awake at once, so every
        // singleton's Instance is set before MainMenuUI is created.
        var managers = new GameObject("Managers");
        managers.AddComponent<GameBalanceConfig>();
        managers.AddComponent<WalletManager>();
        managers.AddComponent<MetaProgression>();
        managers.AddComponent<InventoryManager>();
        managers.AddComponent<QuestSystem>();
        managers.AddComponent<CharacterSkinManager>();
        new GameObject("MainMenu").AddComponent<MainMenuUI>();
        // One frame runs Start on every active behaviour before the first typed line is handled.
        FrameLoop.Step();
    }

    // What is on screen: each active text as parent/name: text, each button as [name] label.
    public static string Show()
    {
        var screen = new StringBuilder();
        foreach (var root in FrameLoop.Roots) Describe(root.transform, screen);
        return screen.ToString();
    }

    private static void Describe(Transform t, StringBuilder screen)
    {
        // An inactive object hides its whole subtree, so the walk stops here; activeSelf is enough
        // because the parents were already passed on the way down.
        if (!t.gameObject.activeSelf) return;
        var button = t.GetComponent<Button>();
        if (button != null)
        {
            // A button prints as one line, with the first Text in it or below it as its label, and
            // its subtree is not walked, so that label is not printed a second time.
            screen.AppendLine($"[{t.gameObject.name}] {t.GetComponentInChildren<Text>()?.text}{(button.interactable ? "" : " (disabled)")}");
            return;
        }
        var text = t.GetComponent<Text>();
        // Empty texts are left out; t.parent is read, so a text is expected to sit under some
        // parent.
        if (text != null && text.text != "") screen.AppendLine($"{t.parent.gameObject.name}/{t.gameObject.name}: {text.text}");
        for (int i = 0; i < t.childCount; i++) Describe(t.GetChild(i), screen);
    }

    // Clicks an active, interactable button by its GameObject's name.
    public static bool Click(string name)
    {
        // Find gives the first active object with that name, so when names repeat only that one is
        // tried.
        var go = GameObject.Find(name);
        var button = go != null ? go.GetComponent<Button>() : null;
        if (button == null || !button.interactable) return false;
        button.onClick.Invoke();
        return true;
    }
}

public static class Program
{
    public static void Main()
    {
        MenuScene.Load();
        // Console.ReadLine blocks, so a background thread feeds this queue while the main thread
        // keeps running frames; IsBackground lets quit end the process without waiting for more
        // input.
        var lines = new BlockingCollection<string>();
        new Thread(() =>
        {
            string typed;
            while ((typed = Console.ReadLine()) != null) lines.Add(typed);
            // After end of input and once the queue is drained, IsCompleted turns true and the
            // loop below ends.
            lines.CompleteAdding();
        }) { IsBackground = true }.Start();

        while (!lines.IsCompleted)
        {
            // RunFor(0) runs exactly one frame, because its loop body runs before the time check,
            // then sleeps about 16 ms, so async replies keep landing while nothing is typed.
            FrameLoop.RunFor(0);
            if (!lines.TryTake(out var line)) continue;
            // Splitting into at most two parts keeps the rest as one argument: "click Buy Gem"
            // gives "click" and "Buy Gem".
            var words = line.Trim().Split(' ', 2);
            string arg = words.Length > 1 ? words[1].Trim() : "";
            switch (words[0])
            {
                case "show": Console.Write(MenuScene.Show()); break;
                case "click": Console.WriteLine(MenuScene.Click(arg) ? $"clicked {arg}" : $"no active button {arg}"); break;
                // The seconds are parsed with the invariant culture, so "0.5" reads the same under
                // any locale.
                case "wait": FrameLoop.RunFor(double.Parse(arg, CultureInfo.InvariantCulture)); break;
                case "quit": return;
                // A blank line does nothing.
                case "": break;
                default: Console.WriteLine("commands: show, click NAME, wait SECONDS, quit"); break;
            }
        }
    }
}
