/*
 * Keeps the player's item counts, per-currency purchase counts and pet slot in memory as a
 * singleton. A purchase bumps them locally through AddItem and AdjustTenderCount.
 * SyncFromServerTender instead discards all of it and rebuilds it from the server's inventory,
 * matching each enum value to its server key.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using ShopItemType = MainMenuUI.ShopItemType;

// The player's bag and pet slot, with how many of each item were paid in MC and in CC.
public class InventoryManager : MonoBehaviour
{
    // The server's inventory as get_progression returns it, keyed by server item key.
    public class ServerInventory
    {
        public Dictionary<string, TenderCounts> items;
        public string pet_slot;
    }

    public class TenderCounts
    {
        public int count;
        public int mc;
        public int cc;
    }

    public static InventoryManager Instance { get; private set; }

    private readonly Dictionary<ShopItemType, int> counts = new Dictionary<ShopItemType, int>();
    /// <summary>
    /// Keyed by item and a tender string; the server sync writes the tenders "mc" and "cc".
    /// </summary>
    private readonly Dictionary<(ShopItemType, string), int> tenderCounts = new Dictionary<(ShopItemType, string), int>();
    private ShopItemType petSlot = ShopItemType.Empty;

    private void Awake()
    {
        Instance = this;
    }

    public void AddItem(ShopItemType type)
    {
        counts[type] = GetInventoryCount(type) + 1;
    }

    public void AdjustTenderCount(ShopItemType type, string tender, int delta)
    {
        // A pair not yet present reads as 0, so the first call stores delta itself: delta 1 gives
        // 1.
        tenderCounts.TryGetValue((type, tender), out int current);
        tenderCounts[(type, tender)] = current + delta;
    }

    public int GetInventoryCount(ShopItemType type)
    {
        counts.TryGetValue(type, out int count);
        return count;
    }

    public ShopItemType GetPetSlot()
    {
        return petSlot;
    }

    // The server's record replaces the local one.
    public void SyncFromServerTender(ServerInventory inventory)
    {
        if (inventory == null) return;
        counts.Clear();
        tenderCounts.Clear();
        petSlot = ShopItemType.Empty;
        foreach (ShopItemType type in Enum.GetValues(typeof(ShopItemType)))
        {
            string key = MainMenuUI.MapShopItemToServerKey(type);
            // Enum values with no server key are skipped, so after a sync they count 0 and can
            // never be the pet slot.
            if (key == null) continue;
            // The pet slot is matched before the items check, so a pet is set even when the bag
            // holds none of that item.
            if (key == inventory.pet_slot) petSlot = type;
            if (inventory.items == null || !inventory.items.TryGetValue(key, out var held)) continue;
            counts[type] = held.count;
            tenderCounts[(type, "mc")] = held.mc;
            tenderCounts[(type, "cc")] = held.cc;
        }
    }
}
