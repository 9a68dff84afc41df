/*
 * BepInEx plugin that loads the plush's sounds and item prefab, registers the item and re-arms the
 * scripted spawns on every scene load. Awake applies every Harmony patch in the assembly, then
 * loads a separate audio AssetBundle from beside the plugin DLL and publishes its clips to
 * MikuFumoAudio. The item bundle is loaded through PEAKLib, and its callback prepares the prefab,
 * adds translations and registers the item. Each sceneLoaded event clears both spawn patches'
 * once-only flags and starts the airport spawn coroutine on this plugin.
 */
using System.Collections.Generic;
using System.IO;
using System;
using BepInEx;
using HarmonyLib;
using PEAKLib.Core;
using PEAKLib.Items;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace HatsuneMikuFumo
{
    /// <summary>
    /// The GUID here is the same text that comes before the colon in the item key the spawn patches
    /// instantiate.
    /// </summary>
    [BepInPlugin("MivaRo.HatsuneMikuFumo", "HatsuneMikuFumo", "1.0.0")]
    public class MikuFumoToyPlugin : BaseUnityPlugin
    {
        private AssetBundle audioBundle;
        private AudioClip[] pickupSounds;
        private AudioClip[] squeezeSounds;

        /// <summary>
        /// Asset names looked up in the audio bundle. Because missing clips are dropped, a clip's
        /// index matches its place here only if every earlier clip loaded.
        /// </summary>
        private readonly string[] squeezeSoundNames =
        {
            "hatsune-miku-ameno",
            "kkkiaimen",
            "miku-ahhhhh",
            "miku-eats-lemon",
            "miku-godzilla",
            "miku-linggang-guli-guli",
            "miku-po-pi-po",
            "nonono",
            "miku-alarm-scary",
            "hello-miku",
            "excuse me",
            "mikuudaayooo",
            "miku-oh-thank-you"
        };

        private readonly string[] pickupSoundNames =
        {
            "pppp-miku",
            "hmm-hatsune-miku"
        };

        private void Awake()
        {
            SceneManager.sceneLoaded += OnSceneLoaded;
            Logger.LogInfo("HatsuneMikuFumo loaded!");

            Harmony harmony = new Harmony("MivaRo.HatsuneMikuFumo");
            harmony.PatchAll();

            // Info.Location is the plugin DLL path, so the bundle file must sit in the same
            // folder.
            string assetsPath = Path.Combine(Path.GetDirectoryName(Info.Location), "mikufumo_audio");
            audioBundle = AssetBundle.LoadFromFile(assetsPath);

            // On failure the static arrays stay unset, and every squeeze or pickup request only
            // logs a warning.
            if (audioBundle == null)
            {
                Logger.LogError("Failed to load Miku audio bundle: " + assetsPath);
            }
            else
            {
                Logger.LogInfo("Miku audio bundle loaded!");

                pickupSounds = LoadAudioClips(pickupSoundNames);
                squeezeSounds = LoadAudioClips(squeezeSoundNames);

                MikuFumoAudio.PickupSounds = pickupSounds;
                MikuFumoAudio.SqueezeSounds = squeezeSounds;
            }

            // The callback runs once the item bundle is loaded. It edits the prefab asset itself,
            // so every copy spawned later carries these settings.
            BundleLoader.LoadBundleWithName(this, "HatsuneMikuFumo.peakbundle", bundle =>
            {
                GameObject prefab = bundle.LoadAsset<GameObject>("assets/mikufumo/mikufumo.prefab");

                if (prefab == null)
                {
                    Logger.LogError("MikuFumo prefab not found!");
                    return;
                }

                var item = prefab.GetComponent<Item>();

                if (item == null)
                {
                    Logger.LogError("MikuFumo prefab has no Item component!");
                    return;
                }

                // Turns on the main-interact UI and sets the primary use time to zero for the
                // primary action that MikuFumoSqueeze listens to.
                item.UIData.hasMainInteract = true;
                item.usingTimePrimary = 0f;

                // The check keeps the prefab from getting a second squeeze component.
                if (prefab.GetComponent<MikuFumoSqueeze>() == null)
                    prefab.AddComponent<MikuFumoSqueeze>();

                AddMikuFumoTranslations();

                ModDefinition mod = ModDefinition.GetOrCreate(Info);
                mod.Register(new ItemContent(item));

                Logger.LogInfo("[HatsuneMikuFumo] Registered item ID: " + item.itemID);
                Logger.LogInfo("Miku Fumo registered!");
            });
        }        

        private void OnDestroy()
        {
            SceneManager.sceneLoaded -= OnSceneLoaded;

            // Unload(false) releases the bundle but keeps already-loaded clips usable.
            if (audioBundle != null)
                audioBundle.Unload(false);
        }

        private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            // The flags are cleared before the coroutine starts, so each new scene may spawn
            // again.
            MikuFumoPlaneSpawnPatch.ResetSpawnFlag();
            MikuFumoAirportSpawnPatch.ResetSpawnFlag();

            Logger.LogInfo("[HatsuneMikuFumo] Spawn flag reset: " + scene.name);

            StartCoroutine(MikuFumoAirportSpawnPatch.SpawnInAirport());
        }

        /// <summary>
        /// Needs audioBundle to be loaded. Missing names are logged and skipped, so the result can
        /// be shorter than the list, or empty.
        /// </summary>
        private AudioClip[] LoadAudioClips(string[] clipNames)
        {
            List<AudioClip> clips = new List<AudioClip>();

            foreach (string clipName in clipNames)
            {
                AudioClip clip = audioBundle.LoadAsset<AudioClip>(clipName);

                if (clip != null)
                {
                    clips.Add(clip);
                    Logger.LogInfo("Loaded audio clip: " + clipName);
                }
                else
                {
                    Logger.LogError("Failed to load audio clip: " + clipName);
                }
            }

            return clips.ToArray();
        }
        

        private void AddMikuFumoTranslations()
        {
            // Enum.GetValues returns the languages sorted by value, and the list gets one entry
            // per language in that order. Any language not listed falls back to the English name.
            LocalizedText.Language[] languages =
                (LocalizedText.Language[])Enum.GetValues(typeof(LocalizedText.Language));

            List<string> translations = new List<string>();

            foreach (LocalizedText.Language language in languages)
            {
                switch (language)
                {
                    case LocalizedText.Language.RU:
                        translations.Add("ФУМО ХАЦУНЭ МИКУ");
                        break;

                    case LocalizedText.Language.UKR:
                        translations.Add("ФУМО ХАЦУНЕ МІКУ");
                        break;

                    case LocalizedText.Language.ZHCN:
                        translations.Add("初音未来 FUMO");
                        break;

                    case LocalizedText.Language.ZHTW:
                        translations.Add("初音未來 FUMO");
                        break;

                    case LocalizedText.Language.JP:
                        translations.Add("初音ミクふも");
                        break;

                    case LocalizedText.Language.KR:
                        translations.Add("하츠네 미쿠 후모");
                        break;

                    default:
                        translations.Add("HATSUNE MIKU FUMO");
                        break;
                }
            }

            // The key is the upper-cased name index for the display name. An existing entry is
            // replaced rather than the key being added a second time.
            string nameIndex = LocalizedText.GetNameIndex("Miku Fumo").ToUpperInvariant();

            if (LocalizedText.mainTable.ContainsKey(nameIndex))
                LocalizedText.mainTable[nameIndex] = translations;
            else
                LocalizedText.mainTable.Add(nameIndex, translations);

            Logger.LogInfo("HatsuneMikuFumo translations added for all languages!");
        }
    }
}
