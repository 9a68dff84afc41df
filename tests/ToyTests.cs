/*
 * Checks the toy itself: startup loading clips from the mikufumo_audio bundle and registering the
 * item, the squash and delayed voice on use, the greeting on equip, pitch lowered by cooking, and
 * teardown on destroy. Host.Spawn gives a fresh toy, and Host.Restart reruns plugin startup and
 * returns its log. Tests that change the bundle or the plugin therefore restore both in finally.
 * Times follow Engine.Run's 0.05 s frames.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using HatsuneMikuFumo;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using Object = UnityEngine.Object;

public class ToyTests
{
    /// <summary>
    /// Fills slots in the given order, so a null entry gives that slot a null prefab.
    /// </summary>
    private static CharacterItems LocalCharacter(params Item[] slots)
    {
        var player = new GameObject("Player");
        Character character = player.AddComponent<Character>();
        character.IsLocal = true;
        for (int i = 0; i < slots.Length; i++)
            character.player.itemSlots[i].prefab = slots[i];
        return player.AddComponent<CharacterItems>();
    }

    [Fact]
    public void Start_LoadsTheClipsAndRegistersASpawnableToy()
    {
        Assert.Contains("Registered item ID: 12671", Host.Restart());
        Assert.Equal(13, MikuFumoAudio.SqueezeSounds.Length);
        Assert.Equal(new[] { "pppp-miku", "hmm-hatsune-miku" }, MikuFumoAudio.PickupSounds.Select(c => c.name));

        PhotonNetwork.InRoom = false;
        GameObject toy = Host.Spawn();
        Assert.True(toy.GetComponent<Item>().UIData.hasMainInteract);
        string log = Host.Log(() =>
        {
            toy.GetComponent<Item>().StartUsePrimary();
            // Half a second is the voice's delay, so this run reaches the play.
            Engine.Run(0.5f);
        });
        Object.Destroy(toy);
        Assert.Contains("plays on MikuFumoSqueezeAudio at pitch 1", log);
    }

    [Fact]
    public void Start_LeavesOutAMissingClipAndLeavesTheStaticsNullWithoutTheBundle()
    {
        string path = Path.Combine(AppContext.BaseDirectory, "mikufumo_audio");
        string bundle = File.ReadAllText(path);
        try
        {
            // Dropping the "nonono" entry leaves 12 of the 13 clips, and startup logs the gap but
            // keeps the rest.
            File.WriteAllText(path, bundle.Replace("\"nonono\": {},", ""));
            Assert.Contains("Failed to load audio clip: nonono", Host.Restart());
            Assert.Equal(12, MikuFumoAudio.SqueezeSounds.Length);

            File.Delete(path);
            // Cleared first so that a value left from the previous restart cannot pass the null
            // check.
            MikuFumoAudio.SqueezeSounds = null;
            Assert.Contains("Failed to load Miku audio bundle", Host.Restart());
            Assert.Null(MikuFumoAudio.SqueezeSounds);
            GameObject toy = Host.Spawn();
            Assert.Contains("No squeeze sounds loaded!", Host.Log(toy.GetComponent<Item>().StartUsePrimary));
            Object.Destroy(toy);
        }
        finally
        {
            File.WriteAllText(path, bundle);
            Host.Restart();
        }
    }

    [Fact]
    public void Use_SendsTheSqueezeByRpcSquashesAndSpeaksHalfASecondLater()
    {
        PhotonNetwork.InRoom = true;
        GameObject toy = Host.Spawn();
        Transform miku = toy.transform.Find("miku");
        string log = Host.Log(() =>
        {
            toy.GetComponent<Item>().StartUsePrimary();
            Engine.Run(0.15f);
        });
        Assert.Contains("[Photon] RPC RPC_PlaySqueeze", log);
        // After three 0.05 s frames the squash has the child miku at about 0.65 of its size, and
        // the tolerance covers frame timing.
        Assert.Equal(0.65f, miku.localScale.x, 0.01f);

        log = Host.Log(() => Engine.Run(0.3f));
        // At 0.45 s the squash is over, but the voice, due at 0.5 s, has not played.
        Assert.Equal(1f, miku.localScale.x);
        Assert.DoesNotContain("plays on", log);
        log = Host.Log(() => Engine.Run(0.1f));
        Object.Destroy(toy);
        // The 0.1 s run crosses 0.5 s, so the voice plays here.
        Assert.Contains("plays on MikuFumoSqueezeAudio at pitch 1", log);
    }

    [Fact]
    public void Use_WithinTheCooldownKeepsTheSquashAndReplacesTheQueuedVoice()
    {
        PhotonNetwork.InRoom = true;
        GameObject toy = Host.Spawn();
        Item item = toy.GetComponent<Item>();
        string log = Host.Log(() =>
        {
            item.StartUsePrimary();
            Engine.Run(0.3f);
            // A second use at 0.3 s replaces the voice queued for 0.5 s with one due at 0.8 s.
            item.StartUsePrimary();
            Engine.Run(0.15f);
        });
        // 0.15 s after the second use the scale is already 1, so that use did not start a second
        // squash.
        Assert.Equal(1f, toy.transform.Find("miku").localScale.x);

        log += Host.Log(() => Engine.Run(0.3f));
        Assert.DoesNotContain("plays on", log);
        log = Host.Log(() => Engine.Run(0.1f));
        Object.Destroy(toy);
        // The runs up to 0.75 s hear nothing and the run to 0.85 s hears exactly one voice, the
        // replacement.
        Assert.Single(Regex.Matches(log, "plays on"));
    }

    [Fact]
    public void Rpc_RefusesAnInvalidSoundIndex()
    {
        GameObject toy = Host.Spawn();
        PhotonView view = toy.GetComponent<PhotonView>();
        string log = Host.Log(() =>
        {
            // 13 is one past the last of the 13 squeeze clips, and -1 is below the first pickup
            // clip.
            view.RPC("RPC_PlaySqueeze", RpcTarget.All, 13);
            view.RPC("RPC_PlayPickupSound", RpcTarget.All, -1);
            Engine.Run(0.5f);
        });
        Object.Destroy(toy);
        Assert.Contains("Invalid squeeze sound index!", log);
        Assert.Contains("Invalid pickup sound index!", log);
        Assert.DoesNotContain("plays on", log);
    }

    [Fact]
    public void Cooking_LowersTheVoiceOfSqueezeAndGreetingPlayedOutOfARoom()
    {
        GameObject toy = Host.Spawn();
        ItemCooking cooking = toy.GetComponent<ItemCooking>();
        // Each cooking lowers the pitch by 0.15 until it stops at 0.35 from the fourth on, so 2
        // cookings give 0.65.
        float[] pitches = { 1f, 0.8f, 0.65f, 0.5f, 0.35f, 0.35f };
        for (int cooked = 0; cooked < pitches.Length; cooked++)
        {
            cooking.timesCookedLocal = cooked;
            Assert.Equal(pitches[cooked], MikuFumoAudio.GetVoicePitch(toy));
        }

        cooking.timesCookedLocal = 2;
        PhotonNetwork.InRoom = false;
        string log = Host.Log(() =>
        {
            toy.GetComponent<Item>().StartUsePrimary();
            toy.GetComponent<MikuFumoSqueeze>().RequestPickupSound();
            Engine.Run(0.5f);
        });
        // Out of a room, both the squeeze and the greeting play locally, each at the cooked pitch
        // 0.65.
        Assert.Equal(2, Regex.Matches(log, "at pitch 0.65").Count);
        Assert.DoesNotContain("[Photon] RPC", log);

        var holder = new GameObject("Holder");
        Assert.Equal(1f, MikuFumoAudio.GetVoicePitch(holder));
        Assert.Equal(1f, MikuFumoAudio.GetVoicePitch(null));
        toy.transform.SetParent(holder.transform, false);
        // Once the toy is under holder, holder reads the toy's pitch. Without the toy, or for
        // null, the pitch is 1.
        Assert.Equal(0.65f, MikuFumoAudio.GetVoicePitch(holder));
        Object.Destroy(holder);
    }

    [Fact]
    public void Equip_GreetsOnlyWhenTheLocalCharacterNowHoldsTheToy()
    {
        PhotonNetwork.InRoom = true;
        GameObject toy = Host.Spawn();
        GameObject other = Host.Spawn();
        other.name = "Rope";
        // other has the toy's components but the name Rope, so equipping it must not greet.
        CharacterItems items = LocalCharacter(toy.GetComponent<Item>(), other.GetComponent<Item>());
        string log = Host.Log(() => items.EquipSlotRpc(0));
        Assert.Contains("RPC RPC_PlayPickupSound", log);
        Assert.Matches(@"(pppp-miku|hmm-hatsune-miku) plays on MikuFumo\(Clone\) at pitch 1", log);

        log = Host.Log(() =>
        {
            items.EquipSlotRpc(-1);
            items.EquipSlotRpc(1);
            items.EquipSlotRpc(2);
            items.GetComponent<Character>().IsLocal = false;
            // Slot -1, Rope in slot 1, slot 2 with no item given, and a character that is not
            // local must all stay silent.
            items.EquipSlotRpc(0);
        });
        Object.Destroy(toy);
        Object.Destroy(other);
        Assert.DoesNotContain("plays on", log);
    }

    [Fact]
    public void PickupAccepted_LogsTheSlotAndItsPrefab()
    {
        GameObject toy = Host.Spawn();
        CharacterItems items = LocalCharacter(null, toy.GetComponent<Item>());
        string log = Host.Log(() => items.OnPickupAccepted(1));
        Object.Destroy(toy);
        Assert.Contains("Pickup slot 1, prefab: MikuFumo(Clone)", log);
    }

    [Fact]
    public void PlayPickupSound_GreetsOnAnyObject()
    {
        var box = new GameObject("Box");
        string log = Host.Log(() => MikuFumoAudio.PlayPickupSound(box));
        Object.Destroy(box);
        Assert.Matches("(pppp-miku|hmm-hatsune-miku) plays on Box at pitch 1", log);
        // The greeting added an AudioSource the box lacked. It is still found after Destroy, which
        // here leaves components attached.
        Assert.NotNull(box.GetComponent<AudioSource>());
    }

    [Fact]
    public void Destroy_UnhooksTheToyAndThePlugin()
    {
        PhotonNetwork.InRoom = false;
        GameObject toy = Host.Spawn();
        Item item = toy.GetComponent<Item>();
        string log = Host.Log(() =>
        {
            item.StartUsePrimary();
            Object.Destroy(toy);
            // Using the destroyed toy again and running past the delay must play neither the voice
            // queued before Destroy nor a new one.
            item.StartUsePrimary();
            Engine.Run(0.5f);
        });
        Assert.DoesNotContain("plays on", log);

        try
        {
            log = Host.Log(() =>
            {
                Object.Destroy(Host.Manager);
                SceneManager.LoadScene("Beach");
            });
            // With the plugin gone, a scene load no longer resets the spawn flag, and its audio
            // bundle is unloaded.
            Assert.DoesNotContain("Spawn flag reset", log);
            Assert.DoesNotContain(AssetBundle.GetAllLoadedAssetBundles(), bundle => bundle.name == "mikufumo_audio");
        }
        finally
        {
            Host.Restart();
        }
    }
}
