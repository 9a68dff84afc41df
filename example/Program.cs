// Plays the host's part: BepInEx adds the plugin, then the game loads scenes, hands items to a
// character, uses them and calls the patched methods, all on the stand-ins in stubs/.
using System;
using HatsuneMikuFumo;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

// Runs one session in an order where each step needs the one before it. The plugin component is
// added first, so it is in place before the Airport load. The airport spawn supplies the toy that
// later steps pick up, use and destroy. The plugin is removed last.
var manager = new GameObject("BepInEx_Manager");
manager.AddComponent<MikuFumoToyPlugin>();

Console.WriteLine("\n-- Airport: in a room as master, with a Chess object");
// The airport spawn needs both flags. The Chess object must exist before Engine.Run gives the wait
// its frames.
PhotonNetwork.InRoom = true;
PhotonNetwork.IsMasterClient = true;
SceneManager.LoadScene("Airport");
new GameObject("Chess");
Engine.Run(1f);
// If this is null, the airport spawn did not happen, and every later use of toy throws.
GameObject toy = GameObject.Find("MikuFumo(Clone)");

Console.WriteLine("\n-- Pickup: the toy goes into slot 0 of the local character, which equips it");
var player = new GameObject("Player");
var character = player.AddComponent<Character>();
character.IsLocal = true;
character.player.itemSlots[0].prefab = toy.GetComponent<Item>();
var items = player.AddComponent<CharacterItems>();
items.OnPickupAccepted(0);
items.EquipSlotRpc(0);

Console.WriteLine($"\n-- Use at {Time.time:0.00} s, then again after two cookings");
toy.GetComponent<Item>().StartUsePrimary();
Engine.Run(0.6f);
// Two cookings lower the voice to pitch 0.65, so the second use prints a lower voice than the
// first.
toy.GetComponent<ItemCooking>().timesCookedLocal = 2;
Console.WriteLine($"-- Use at {Time.time:0.00} s");
toy.GetComponent<Item>().StartUsePrimary();
Engine.Run(0.6f);

Console.WriteLine("\n-- Luggage loot");
LootData.PopulateLootData();
foreach (var (pool, table) in LootData.AllSpawnWeightData)
    if (pool.ToString().StartsWith("Luggage"))
        Console.WriteLine(pool + ": " + table[12671]);

Console.WriteLine("\n-- Names");
foreach (LocalizedText.Language language in new[] { LocalizedText.Language.English, LocalizedText.Language.JP, LocalizedText.Language.RU })
    Console.WriteLine(language + ": " + LocalizedText.mainTable["NAME_MIKU FUMO"][(int)language]);

Console.WriteLine("\n-- A BingBong spawner runs twice in one scene");
var spawner = new GameObject("Spawner").AddComponent<SingleItemSpawner>();
spawner.prefab = new GameObject("BingBong");
spawner.TrySpawnItems();
// The second call in the same scene spawns nothing.
spawner.TrySpawnItems();

Console.WriteLine("\n-- Teardown: the toy is used and destroyed before it speaks, then the plugin goes");
toy.GetComponent<Item>().StartUsePrimary();
// The toy is destroyed within half a second of the use, so its queued voice never plays.
Object.Destroy(toy);
Engine.Run(0.6f);
Object.Destroy(manager);
SceneManager.LoadScene("Island");
Console.WriteLine("Bundles still loaded: " + string.Join(", ", AssetBundle.GetAllLoadedAssetBundles()));
