/*
 * Holds the Stat Gem cooldown setting and exposes the most recently awakened component as
 * Instance.
 */
using UnityEngine;

public class GameBalanceConfig : MonoBehaviour
{
    public static GameBalanceConfig Instance { get; private set; }

    // Seconds between Stat Gem uses.
    public float statGemCooldown = 300f;

    private void Awake()
    {
        Instance = this;
    }
}
