using System.Linq;
using HatsuneMikuFumo;
using Photon.Pun;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

public class ToyTests
{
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
            Engine.Run(0.5f);
        });
        Object.Destroy(toy);
        Assert.Contains("plays on MikuFumoSqueezeAudio at pitch 1", log);
    }
}
