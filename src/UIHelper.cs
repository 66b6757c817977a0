using UnityEngine;

public static class UIHelper
{
    // The scene's UI canvas; context names the caller in the warning when there is none.
    public static Canvas FindUICanvas(string context)
    {
        var canvas = Object.FindObjectOfType<Canvas>();
        if (canvas == null) Debug.LogWarning($"[{context}] no UI canvas in the scene");
        return canvas;
    }
}
