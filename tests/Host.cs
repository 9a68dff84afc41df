// The host's part in the tests: BepInEx adds the plugin once, as the test assembly loads, since a
// second PatchAll would double every postfix; the console is read for what the plugin logs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using HarmonyLib;
using HatsuneMikuFumo;
using Photon.Pun;
using UnityEngine;
using Object = UnityEngine.Object;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

static class Host
{
    public const string ToyName = "MivaRo.HatsuneMikuFumo:MikuFumo";
    public static GameObject Manager;

    [ModuleInitializer]
    internal static void Start()
    {
        Manager = new GameObject("BepInEx_Manager");
        Manager.AddComponent<MikuFumoToyPlugin>();
    }

    // Destroys the plugin, takes its patches off and adds it again; gives what it logs.
    public static string Restart()
    {
        Object.Destroy(Manager);
        new Harmony("MivaRo.HatsuneMikuFumo").UnpatchAll("MivaRo.HatsuneMikuFumo");
        return Log(Start);
    }

    public static string Log(Action action)
    {
        TextWriter console = Console.Out;
        var writer = new StringWriter();
        Console.SetOut(writer);
        try { action(); }
        finally { Console.SetOut(console); }
        return writer.ToString();
    }

    public static GameObject Spawn() =>
        PhotonNetwork.InstantiateItemRoom(ToyName, new Vector3(), Quaternion.Euler(0f, 0f, 0f), true);

    // Destroys every toy spawned so far and gives them back, in spawn order.
    public static List<GameObject> TakeToys()
    {
        var toys = new List<GameObject>();
        for (GameObject toy; (toy = GameObject.Find("MikuFumo(Clone)")) != null; Object.Destroy(toy))
            toys.Add(toy);
        return toys;
    }
}
