/*
 * Harmony patches that tie the plush into game events: a log on pickup, a pickup voice when the
 * local player equips it, one-off spawns by the master client in two places, and a weight in
 * several luggage loot tables. Private game members are reached by reflection through AccessTools.
 * Each spawn patch keeps a static once-only flag that the plugin clears on every scene load, and a
 * failed spawn clears it again. Spawns go through PhotonNetwork.InstantiateItemRoom using the item
 * key built from the plugin GUID and the item name.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

[HarmonyPatch]
public static class MikuFumoPickupPatch
{
    // Patch CharacterItems.OnPickupAccepted
    [HarmonyTargetMethod]
    private static MethodBase TargetMethod()
    {
        return AccessTools.Method(
            typeof(CharacterItems),
            "OnPickupAccepted"
        );
    }

    /// <summary>
    /// Only logs the slot and prefab name. It returns early when the private character field, or
    /// that character's player, is missing.
    /// </summary>
    private static void Postfix(CharacterItems __instance, byte slotID)
    {
        // Get private field: character
        FieldInfo characterField = AccessTools.Field(typeof(CharacterItems), "character");
        Character character = characterField != null ? characterField.GetValue(__instance) as Character : null;

        if (character == null || character.player == null)
            return;

        ItemSlot slot = character.player.GetItemSlot(slotID);
        // An empty slot logs an empty prefab name.
        string prefabName = slot != null ? slot.GetPrefabName() : "";

        Debug.Log("[HatsuneMikuFumo] Pickup slot " + slotID + ", prefab: " + prefabName);
    }
}

[HarmonyPatch(typeof(CharacterItems), "EquipSlotRpc")]
public static class MikuFumoEquipPatch
{
    private static void Postfix(CharacterItems __instance, int slotID)
    {
        // Acts only for the local character holding an item whose object name contains MikuFumo.
        // RequestPickupSound then broadcasts, so every client hears the clip once.
        if (slotID < 0)
            return;

        FieldInfo characterField = AccessTools.Field(typeof(CharacterItems), "character");
        Character character = characterField != null ? characterField.GetValue(__instance) as Character : null;

        if (character == null || !character.IsLocal)
            return;

        if (character.data.currentItem == null)
            return;

        if (!character.data.currentItem.gameObject.name.Contains("MikuFumo"))
            return;

        MikuFumoSqueeze squeeze = character.data.currentItem.GetComponent<MikuFumoSqueeze>();

        if (squeeze != null)
            squeeze.RequestPickupSound();
    }
}

[HarmonyPatch]
public static class MikuFumoPlaneSpawnPatch
{
    private static bool spawned = false;

    public static void ResetSpawnFlag()
    {
        spawned = false;
    }

    [HarmonyTargetMethod]
    private static MethodBase TargetMethod()
    {
        // The spawner type is resolved by name when the patch is applied.
        Type spawnerType = AccessTools.TypeByName("SingleItemSpawner");

        return AccessTools.Method(
            spawnerType,
            "TrySpawnItems"
        );
    }

    private static void Postfix(object __instance)
    {
        // Only the master client spawns, so a room gets one copy rather than one per player.
        if (!PhotonNetwork.IsMasterClient)
            return;

        FieldInfo prefabField = AccessTools.Field(__instance.GetType(), "prefab");
        GameObject prefab = prefabField != null ? prefabField.GetValue(__instance) as GameObject : null;

        if (prefab == null)
            return;

        // Reacts only to the spawner whose prefab is named BingBong, and through the flag at most
        // once per scene.
        if (prefab.name != "BingBong")
            return;

        if (spawned)
            return;

        // The flag is set before instantiating, so repeat spawner calls are ignored; the catch
        // clears it again if the spawn throws.
        spawned = true;

        MonoBehaviour mb = __instance as MonoBehaviour;

        if (mb == null)
            return;

        Vector3 spawnPos = new Vector3(12.8f, 3.65f, -379.8f);

        try
        {
            PhotonNetwork.InstantiateItemRoom(
                "MivaRo.HatsuneMikuFumo:MikuFumo",
                spawnPos,
                Quaternion.Euler(90f, 90f, 0f),
                true
            );

            Debug.Log("[HatsuneMikuFumo] Spawned Miku near BingBong!");
        }
        catch (Exception e)
        {
            spawned = false;
            Debug.LogError("[HatsuneMikuFumo] Spawn failed: " + e);
        }
    }
}

[HarmonyPatch]
public static class MikuFumoAirportSpawnPatch
{
    private static bool spawned = false;

    public static void ResetSpawnFlag()
    {
        spawned = false;
    }

    public static IEnumerator SpawnInAirport()
    {
        // Polls once a second for up to 30 seconds. Each pass needs a room, master-client status
        // and a GameObject named Chess, and the loop ends after the first attempt, whether or not
        // that attempt succeeded.
        for (int i = 0; i < 30; i++)
        {
            yield return new WaitForSeconds(1f);

            if (!PhotonNetwork.InRoom)
                continue;

            if (!PhotonNetwork.IsMasterClient)
                continue;

            GameObject chess = GameObject.Find("Chess");

            if (chess == null)
                continue;

            // A coroutine from an earlier scene load may already have spawned, in which case this
            // one ends without spawning.
            if (spawned)
                yield break;

            spawned = true;

            Vector3 position = new Vector3(2.3f, 1.5f, 87.74f);

            try
            {
                PhotonNetwork.InstantiateItemRoom(
                    "MivaRo.HatsuneMikuFumo:MikuFumo",
                    position,
                    Quaternion.Euler(0f, 90f, 0f),
                    true
                );

                Debug.Log("[HatsuneMikuFumo] Spawned Miku in airport!");
            }
            catch (Exception e)
            {
                spawned = false;
                Debug.LogError("[HatsuneMikuFumo] Airport spawn failed: " + e);
            }

            yield break;
        }
    }
}

/// <summary>
/// Runs after the game fills its loot tables.
/// </summary>
[HarmonyPatch(typeof(LootData), "PopulateLootData")]
public static class MikuFumoLuggageLootPatch
{
    /// <summary>
    /// This ID must equal the ID the registered item receives, which the plugin logs at
    /// registration.
    /// </summary>
    private const ushort MikuFumoItemID = 12671;
    private const int TestWeight = 9;

    private static readonly string[] AllowedPools = new string[]
    {
        "LuggageBeach",
        "LuggageJungle",
        "LuggageRoots",
        "LuggageTundra",
        "LuggageMesa",
        "LuggageCaldera",
        "LuggageGloom",
        "LuggageCitadel",
        "LuggageClown"
    };

    private static void Postfix()
    {
        Dictionary<SpawnPool, Dictionary<ushort, int>> lootTables = LootData.AllSpawnWeightData;

        if (lootTables == null)
        {
            Debug.LogError("[HatsuneMikuFumo] Loot tables are not available!");
            return;
        }

        foreach (string poolName in AllowedPools)
        {
            SpawnPool pool;

            // Names that are not SpawnPool members, and pools with no table, are skipped silently.
            if (!Enum.TryParse(poolName, out pool))
            {
                continue;
            }

            Dictionary<ushort, int> lootTable;

            if (!lootTables.TryGetValue(pool, out lootTable) || lootTable == null)
            {
                continue;
            }

            // The indexer sets or replaces the entry, so running again overwrites the same weight
            // instead of throwing.
            lootTable[MikuFumoItemID] = TestWeight;

            Debug.Log("[HatsuneMikuFumo] Test loot weight set: " + poolName + " = " + TestWeight);
        }
    }
}
