/*
 * Checks when the mod spawns toys and adds loot: the BingBong spawner hook, the Airport wait for a
 * Chess object, the per-scene reset and the luggage weights. Each test sets PhotonNetwork's room
 * and master flags itself and usually loads a scene first. It then reads the outcome from the toys
 * Host.TakeToys hands back, or from the text Host.Log returns. Objects the mod looks for, such as
 * Chess, are destroyed before a test ends so later tests do not see them.
 */
using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using Object = UnityEngine.Object;

public class SpawnTests
{
    // Each test counts the toys it spawns, so none left by another test may stay.
    public SpawnTests() => Host.TakeToys();

    private static SingleItemSpawner Spawner(string prefabName)
    {
        SingleItemSpawner spawner = new GameObject("Spawner").AddComponent<SingleItemSpawner>();
        spawner.prefab = new GameObject(prefabName);
        return spawner;
    }

    [Fact]
    public void Translations_GiveOneNamePerLanguageInEnumOrderAndReplaceAnOldEntry()
    {
        // A stale one-entry list shows that startup overwrites an existing key rather than keeping
        // it.
        LocalizedText.mainTable["NAME_MIKU FUMO"] = new List<string> { "old" };
        Host.Restart();
        Assert.Equal(
            new[] { "HATSUNE MIKU FUMO", "ФУМО ХАЦУНЭ МИКУ", "ФУМО ХАЦУНЕ МІКУ", "初音未来 FUMO", "初音未來 FUMO", "初音ミクふも", "하츠네 미쿠 후모" },
            LocalizedText.mainTable["NAME_MIKU FUMO"]);
    }

    [Fact]
    public void BingBongSpawner_MasterSpawnsOneToyBesideItPerScene()
    {
        PhotonNetwork.IsMasterClient = true;
        SceneManager.LoadScene("Island");
        SingleItemSpawner spawner = Spawner("BingBong");
        spawner.TrySpawnItems();
        // The second call in the same scene must not add a second toy.
        spawner.TrySpawnItems();
        List<GameObject> toys = Host.TakeToys();
        Assert.Single(toys);
        // Struct equality has no tolerance, so the spawn offset must land on exactly these values.
        Assert.Equal(new Vector3(12.8f, 3.65f, -379.8f), toys[0].transform.position);
    }

    [Fact]
    public void BingBongSpawner_SpawnsNothingForOthersAndRetriesAFailedSpawn()
    {
        SceneManager.LoadScene("Island");
        PhotonNetwork.IsMasterClient = false;
        Spawner("BingBong").TrySpawnItems();
        PhotonNetwork.IsMasterClient = true;
        // A master whose spawner holds a prefab other than BingBong spawns nothing either.
        Spawner("Rope").TrySpawnItems();
        Assert.Empty(Host.TakeToys());

        GameObject prefab = PhotonNetwork.Prefabs[Host.ToyName];
        // Without the registered prefab the spawn fails. The entry is restored before any assert,
        // so a failed assert cannot break later tests.
        PhotonNetwork.Prefabs.Remove(Host.ToyName);
        string log = Host.Log(Spawner("BingBong").TrySpawnItems);
        PhotonNetwork.Prefabs[Host.ToyName] = prefab;
        Assert.Contains("Spawn failed", log);
        // The failed attempt, like the two refused ones, did not use up this scene's single spawn.
        Spawner("BingBong").TrySpawnItems();
        Assert.Single(Host.TakeToys());
    }

    [Fact]
    public void Airport_SpawnsOneToyOnceInARoomAsMasterWithChess()
    {
        PhotonNetwork.InRoom = false;
        PhotonNetwork.IsMasterClient = true;
        SceneManager.LoadScene("Airport");
        var chess = new GameObject("Chess");
        Engine.Run(1f);
        PhotonNetwork.InRoom = true;
        PhotonNetwork.IsMasterClient = false;
        // Out of a room, or in one but not master, nothing spawns, yet the check keeps going,
        // since it spawns once both hold.
        Engine.Run(1f);
        Assert.Empty(Host.TakeToys());

        PhotonNetwork.IsMasterClient = true;
        Engine.Run(2f);
        Object.Destroy(chess);
        List<GameObject> toys = Host.TakeToys();
        Assert.Single(toys);
        Assert.Equal(new Vector3(2.3f, 1.5f, 87.74f), toys[0].transform.position);
    }

    [Fact]
    public void Airport_GivesUpAfterThirtySecondsWithoutChess()
    {
        PhotonNetwork.InRoom = true;
        PhotonNetwork.IsMasterClient = true;
        SceneManager.LoadScene("Airport");
        // 30.5 s passes the 30 s limit, so a Chess object that appears afterwards is too late.
        Engine.Run(30.5f);
        var chess = new GameObject("Chess");
        Engine.Run(2f);
        Object.Destroy(chess);
        Assert.Empty(Host.TakeToys());
    }

    [Fact]
    public void SceneLoad_LetsEachNewSceneSpawnItsOwnToys()
    {
        PhotonNetwork.InRoom = true;
        PhotonNetwork.IsMasterClient = true;
        var chess = new GameObject("Chess");
        SingleItemSpawner spawner = Spawner("BingBong");
        string log = "";
        for (int scene = 0; scene < 2; scene++)
        {
            log += Host.Log(() => SceneManager.LoadScene("Airport"));
            spawner.TrySpawnItems();
            Engine.Run(1f);
        }
        Object.Destroy(chess);
        Assert.Contains("Spawn flag reset: Airport", log);
        // Two scenes, each with the Airport toy and the BingBong toy, give four. Reusing one
        // spawner shows the limit is per scene, not per spawner.
        Assert.Equal(4, Host.TakeToys().Count);
    }

    [Fact]
    public void Loot_AddsTheToyToEveryLuggagePool()
    {
        LootData.PopulateLootData();
        foreach (var (pool, table) in LootData.AllSpawnWeightData)
            Assert.Equal(pool == SpawnPool.None ? 0 : 9, table.GetValueOrDefault((ushort)12671));
    }

    [Fact]
    public void Loot_SkipsAPoolWithoutATable()
    {
        var harmony = new Harmony("tests");
        harmony.Patch(AccessTools.Method(typeof(LootData), nameof(LootData.PopulateLootData)),
            postfix: new HarmonyMethod(typeof(SpawnTests), nameof(DropClownTable)) { priority = Priority.First });
        try
        {
            LootData.PopulateLootData();
            // The plugin must neither re-add the dropped pool nor stop before filling the
            // remaining ones.
            Assert.False(LootData.AllSpawnWeightData.ContainsKey(SpawnPool.LuggageClown));
            Assert.Equal(9, LootData.AllSpawnWeightData[SpawnPool.LuggageGloom][12671]);
        }
        finally
        {
            // Removes only the patches owned by "tests", so the plugin's own postfix stays for
            // later tests.
            harmony.UnpatchAll("tests");
        }
    }

    // Runs before the plugin's postfix, as a game without that pool's table would.
    private static void DropClownTable() => LootData.AllSpawnWeightData.Remove(SpawnPool.LuggageClown);
}
