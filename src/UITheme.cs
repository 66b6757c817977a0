/*
 * Holds the menu's shared colours and builds themed UI pieces. MakePanel and MakeText each create
 * a GameObject with its components, parent it under the given transform while keeping its local
 * layout, and style it. The sprite getters create each sprite on first request and return that
 * same sprite afterwards.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public static class UITheme
{
    public static readonly Color BgCard = new Color(0.12f, 0.12f, 0.17f, 0.95f);
    public static readonly Color TextPrimary = Color.white;
    public static readonly Color TextSecondary = new Color(0.6f, 0.62f, 0.7f);
    private static readonly Color BgPanel = new Color(0.05f, 0.05f, 0.08f, 0.97f);

    private static Sprite whitePixel;
    /// <summary>
    /// One sprite per radius, kept for the life of the process.
    /// </summary>
    private static readonly Dictionary<int, Sprite> roundedRects = new Dictionary<int, Sprite>();

    // A full-size panel with the theme's background.
    public static GameObject MakePanel(Transform parent, string name)
    {
        var panel = new GameObject(name, typeof(RectTransform), typeof(Image));
        panel.transform.SetParent(parent, false);
        var rt = panel.GetComponent<RectTransform>();
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        // Anchors at 0 and 1 with zero offsets stretch the panel over its parent's whole rect.
        rt.offsetMin = Vector2.zero;
        rt.offsetMax = Vector2.zero;
        panel.GetComponent<Image>().color = BgPanel;
        return panel;
    }

    public static Text MakeText(Transform parent, string name, string text, int size, TextAnchor anchor, Color color, bool bold)
    {
        var go = new GameObject(name, typeof(RectTransform), typeof(Text));
        go.transform.SetParent(parent, false);
        var txt = go.GetComponent<Text>();
        txt.text = text;
        txt.fontSize = size;
        txt.alignment = anchor;
        txt.color = color;
        txt.fontStyle = bold ? FontStyle.Bold : FontStyle.Normal;
        // Texts do not take raycasts, so they never catch clicks meant for the buttons they sit
        // on.
        txt.raycastTarget = false;
        return txt;
    }

    // The sprites are blank placeholders: the art is not part of these scripts.
    public static Sprite GetWhitePixel()
    {
        if (whitePixel == null) whitePixel = new Sprite { name = "WhitePixel" };
        return whitePixel;
    }

    public static Sprite GetRoundedRect(int radius)
    {
        if (!roundedRects.TryGetValue(radius, out var sprite))
        {
            sprite = new Sprite { name = $"RoundedRect_{radius}" };
            roundedRects[radius] = sprite;
        }
        return sprite;
    }
}
