/*
 * Holds the equipped skin id as a singleton. Awake reads it from PlayerPrefs, and every equip
 * writes it back and saves at once, so the choice survives a restart. It is empty until a skin is
 * first equipped.
 */
using UnityEngine;

public class CharacterSkinManager : MonoBehaviour
{
    public static CharacterSkinManager Instance { get; private set; }

    public string EquippedSkinId { get; private set; }

    private void Awake()
    {
        Instance = this;
        EquippedSkinId = PlayerPrefs.GetString("equippedSkinId", "");
    }

    public void EquipSkinById(string skinId)
    {
        EquippedSkinId = skinId;
        PlayerPrefs.SetString("equippedSkinId", skinId);
        PlayerPrefs.Save();
    }
}
