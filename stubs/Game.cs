// Stand-in for the game's own classes that the plugin uses or patches: items, cooking, characters
// and their slots, the item spawner, the loot tables and the localized text table.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Item : MonoBehaviour
{
    public class ItemUIData
    {
        public bool hasMainInteract;
    }

    public ItemUIData UIData = new ItemUIData();
    public float usingTimePrimary;
    public ushort itemID;

    public event Action OnPrimaryStarted;

    // The holder starts the item's primary use.
    public void StartUsePrimary() => OnPrimaryStarted?.Invoke();
}

public class ItemCooking : MonoBehaviour
{
    public int timesCookedLocal;
}

public class CharacterData
{
    public Item currentItem;
}

public class Character : MonoBehaviour
{
    public Player player = new Player();
    public CharacterData data = new CharacterData();
    public bool IsLocal;
}

public class ItemSlot
{
    public Item prefab;

    public string GetPrefabName() => prefab != null ? prefab.name : "";
}

public class Player
{
    public ItemSlot[] itemSlots = { new ItemSlot(), new ItemSlot(), new ItemSlot() };

    public ItemSlot GetItemSlot(byte slotID) => slotID < itemSlots.Length ? itemSlots[slotID] : null;
}

public class CharacterItems : MonoBehaviour
{
    private Character character;

    private void Awake() => character = GetComponent<Character>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnPickupAccepted(byte slotID) { }

    // Makes that slot's item the character's current item; a negative slot holds none.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void EquipSlotRpc(int slotID) =>
        character.data.currentItem = slotID < 0 ? null : character.player.GetItemSlot((byte)slotID)?.prefab;
}

public class SingleItemSpawner : MonoBehaviour
{
    public GameObject prefab;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TrySpawnItems() => Instantiate(prefab, transform.position, transform.rotation);
}

public enum SpawnPool
{
    None,
    LuggageBeach,
    LuggageJungle,
    LuggageRoots,
    LuggageTundra,
    LuggageMesa,
    LuggageCaldera,
    LuggageGloom,
    LuggageCitadel,
    LuggageClown
}

public class LootData : MonoBehaviour
{
    public static Dictionary<SpawnPool, Dictionary<ushort, int>> AllSpawnWeightData;

    // Builds an empty weight table for each pool.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void PopulateLootData()
    {
        AllSpawnWeightData = new Dictionary<SpawnPool, Dictionary<ushort, int>>();
        foreach (SpawnPool pool in Enum.GetValues(typeof(SpawnPool)))
            AllSpawnWeightData[pool] = new Dictionary<ushort, int>();
    }
}

public class LocalizedText
{
    public enum Language { English, RU, UKR, ZHCN, ZHTW, JP, KR }

    public static Dictionary<string, List<string>> mainTable = new Dictionary<string, List<string>>();

    public static string GetNameIndex(string itemName) => "NAME_" + itemName;
}
