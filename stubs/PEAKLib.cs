// Stand-in for PEAKLib.Core and PEAKLib.Items, the modding library: loads a bundle from the
// plugin's folder and registers an item's prefab so that Photon can spawn it by name.
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using Photon.Pun;
using UnityEngine;

namespace PEAKLib.Core
{
    public class PeakBundle
    {
        private readonly AssetBundle bundle;

        internal PeakBundle(AssetBundle bundle) => this.bundle = bundle;

        public T LoadAsset<T>(string name) where T : UnityEngine.Object => bundle.LoadAsset<T>(name);
    }

    public static class BundleLoader
    {
        public static void LoadBundleWithName(BaseUnityPlugin plugin, string fileName, Action<PeakBundle> onLoaded)
        {
            string path = Path.Combine(Path.GetDirectoryName(plugin.Info.Location), fileName);
            AssetBundle bundle = AssetBundle.LoadFromFile(path);
            if (bundle == null)
                Debug.LogError("[PEAKLib] Bundle not found: " + path);
            else
                onLoaded(new PeakBundle(bundle));
        }
    }

    public class ModDefinition
    {
        private static readonly Dictionary<string, ModDefinition> definitions = new Dictionary<string, ModDefinition>();

        public string Id { get; private set; }

        public static ModDefinition GetOrCreate(PluginInfo info)
        {
            if (!definitions.TryGetValue(info.Metadata.GUID, out ModDefinition mod))
                definitions[info.Metadata.GUID] = mod = new ModDefinition { Id = info.Metadata.GUID };
            return mod;
        }

        // The prefab becomes spawnable as "<GUID>:<prefab name>".
        public void Register(PEAKLib.Items.ItemContent content) =>
            PhotonNetwork.Prefabs[Id + ":" + content.Item.gameObject.name] = content.Item.gameObject;
    }
}

namespace PEAKLib.Items
{
    public class ItemContent
    {
        public Item Item { get; }

        public ItemContent(Item item) => Item = item;
    }
}
