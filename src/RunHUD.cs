/*
 * Maps each shop item type to an icon glyph and its tint, so the in-run HUD and the menu draw
 * items the same way.
 */
using UnityEngine;
using ShopItemType = MainMenuUI.ShopItemType;

// The in-run HUD; the menu shares its item icons.
public class RunHUD : MonoBehaviour
{
    public static (string, Color) GetItemIcon(ShopItemType type)
    {
        switch (type)
        {
            // The three potions share one glyph and differ only by colour.
            case ShopItemType.HealthPotion: return ("🧪", new Color(0.9f, 0.25f, 0.3f));
            case ShopItemType.HiPotion:     return ("🧪", new Color(1f, 0.55f, 0.2f));
            case ShopItemType.SuperPotion:  return ("🧪", new Color(0.75f, 0.3f, 1f));
            case ShopItemType.StatGem:      return ("💎", new Color(0.3f, 0.5f, 1f));
            case ShopItemType.ManasMagnet:  return ("🧲", new Color(1f, 0.9f, 0.2f));
            case ShopItemType.PureWater:    return ("💧", new Color(0.2f, 0.9f, 0.9f));
            case ShopItemType.Pickaxe:      return ("⛏", new Color(0.6f, 0.4f, 0.2f));
            case ShopItemType.Orby:         return ("🔮", new Color(1f, 0.5f, 1f));
            // Any other value, Empty included, gets a grey question mark.
            default:                        return ("?", new Color(0.3f, 0.3f, 0.3f));
        }
    }
}
