/*
 * Gives the plush item a squeeze reaction and voice lines that play alike on every client in a
 * Photon room. When the item's primary action starts, RequestSqueeze picks a random clip index. In
 * a room with a PhotonView it sends that index by RPC to all clients, and offline it plays
 * locally. Each client then queues a delayed voice clip and, unless on cooldown, a squash of the
 * child model's X scale that Update advances each frame. MikuFumoAudio holds the shared clip
 * arrays, which the plugin must fill first, and lowers voice pitch the more the item has been
 * cooked.
 */
using System;
using BepInEx;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using Object = UnityEngine.Object;

/// <summary>
/// Sits on the item prefab. It caches the child named "miku" and its starting scale, and owns a
/// separate 3D AudioSource for squeeze voices.
/// </summary>
public class MikuFumoSqueeze : MonoBehaviour
{
    private Transform miku;
    private Vector3 originalScale;
    /// <summary>
    /// Read by Update: timer counts seconds since the squash began, and cooldownTimer counts down
    /// and blocks a new squash while above zero.
    /// </summary>
    private bool isSqueezing;
    private float timer;
    private float cooldownTimer;

    /// <summary>
    /// One squash lasts SqueezeDuration plus ReturnDuration, 0.35 s, which is shorter than the 0.5
    /// s cooldown.
    /// </summary>
    private const float CooldownDuration = 0.5f;
    private const float SqueezeDuration = 0.15f;
    private const float ReturnDuration = 0.2f;
    private const float SqueezeX = 0.65f;

    private AudioSource squeezeSource;
    /// <summary>
    /// Handle of the pending delayed voice, kept so a newer request can cancel one that has not
    /// played yet.
    /// </summary>
    private Coroutine squeezeCoroutine;
    private void Awake()
    {
        miku = transform.Find("miku");
        // Without the child model Awake stops here, so no voice source is created and no
        // primary-action handler is hooked.
        if (miku == null)
        {
            Debug.LogError("[HatsuneMikuFumo] Model 'miku' not found!");
            return;
        }

        originalScale = miku.localScale;

        // The voice source lives on a child object, so it is not the AudioSource that
        // PlayPickupSound finds or adds on the item's own object.
        GameObject audioObject = new GameObject("MikuFumoSqueezeAudio");
        audioObject.transform.SetParent(transform, false);

        squeezeSource = audioObject.AddComponent<AudioSource>();
        squeezeSource.playOnAwake = false;
        squeezeSource.spatialBlend = 1f;

        var item = GetComponent<Item>();

        PhotonView pv = GetComponent<PhotonView>();
        Debug.Log("[HatsuneMikuFumo] PhotonView found: " + (pv != null));

        // The handler is removed again in OnDestroy.
        if (item != null)
            item.OnPrimaryStarted += RequestSqueeze;

        Debug.Log("[HatsuneMikuFumo] Squeeze animation initialized!");
    }

    private void RequestSqueeze()
    {
        AudioClip[] squeezeSounds = MikuFumoAudio.SqueezeSounds;

        if (squeezeSounds == null || squeezeSounds.Length == 0)
        {
            Debug.LogWarning("[HatsuneMikuFumo] No squeeze sounds loaded!");
            return;
        }

        // The index is chosen once, on the requesting client, so all clients play the same clip;
        // for example, 13 clips give an index from 0 to 12.
        int soundIndex = UnityEngine.Random.Range(0, squeezeSounds.Length);

        PhotonView pv = GetComponent<PhotonView>();

        if (pv == null || !PhotonNetwork.InRoom)
        {
            PlaySqueezeLocally(soundIndex);
            return;
        }

        // RpcTarget.All includes the sender, so the requester also plays through RPC_PlaySqueeze
        // and does not call PlaySqueezeLocally itself.
        pv.RPC("RPC_PlaySqueeze", RpcTarget.All, soundIndex);
    }

    /// <summary>
    /// Photon calls this by method name, so the string in RequestSqueeze must match it.
    /// </summary>
    [PunRPC]
    private void RPC_PlaySqueeze(int soundIndex)
    {
        PlaySqueezeLocally(soundIndex);
    }
    /// <summary>
    /// Called by the equip patch. It follows the same sync path as RequestSqueeze but plays a
    /// pickup one-shot and no animation.
    /// </summary>
    public void RequestPickupSound()
    {
        AudioClip[] pickupSounds = MikuFumoAudio.PickupSounds;

        if (pickupSounds == null || pickupSounds.Length == 0)
        {
            Debug.LogWarning("[HatsuneMikuFumo] No pickup sounds loaded!");
            return;
        }

        int soundIndex = UnityEngine.Random.Range(0, pickupSounds.Length);

        PhotonView pv = GetComponent<PhotonView>();

        if (pv == null || !PhotonNetwork.InRoom)
        {
            MikuFumoAudio.PlayPickupSound(gameObject, soundIndex);
            return;
        }

        pv.RPC("RPC_PlayPickupSound", RpcTarget.All, soundIndex);
    }

    [PunRPC]
    private void RPC_PlayPickupSound(int soundIndex)
    {
        MikuFumoAudio.PlayPickupSound(gameObject, soundIndex);
    }

    /// <summary>
    /// The voice starts before the cooldown check, so rapid squeezes restart the voice every time,
    /// while the squash restarts only once cooldownTimer reaches zero.
    /// </summary>
    private void PlaySqueezeLocally(int soundIndex)
    {
        PlaySqueezeVoice(soundIndex);

        if (miku == null)
            return;

        if (cooldownTimer > 0f)
            return;

        timer = 0f;
        isSqueezing = true;
        cooldownTimer = CooldownDuration;
    }

    private void PlaySqueezeVoice(int soundIndex)
    {
        AudioClip[] squeezeSounds = MikuFumoAudio.SqueezeSounds;

        // The index comes over the network, so it is checked against this client's own array,
        // which is shorter if some clips failed to load.
        if (squeezeSounds == null || soundIndex < 0 || soundIndex >= squeezeSounds.Length)
        {
            Debug.LogWarning("[HatsuneMikuFumo] Invalid squeeze sound index!");
            return;
        }

        if (squeezeSource == null)
            return;

        AudioClip clip = squeezeSounds[soundIndex];

        if (clip == null)
            return;

        // Stopping the source and any pending coroutine means that only the latest request's clip
        // plays.
        squeezeSource.Stop();

        if (squeezeCoroutine != null)
        {
            StopCoroutine(squeezeCoroutine);
            squeezeCoroutine = null;
        }

        squeezeCoroutine = StartCoroutine(PlaySqueezeAfterDelay(clip));
    }

    private System.Collections.IEnumerator PlaySqueezeAfterDelay(AudioClip clip)
    {
        yield return new WaitForSeconds(0.5f);

        if (squeezeSource != null && clip != null)
        {
            squeezeSource.clip = clip;
            // Pitch is read when the clip starts, so cooking during the delay still affects it.
            squeezeSource.pitch = MikuFumoAudio.GetVoicePitch(gameObject);
            squeezeSource.Play();

            Debug.Log("[HatsuneMikuFumo] Playing squeeze sound: " + clip.name);
        }

        squeezeCoroutine = null;
    }
    private void Update()
    {
        if (cooldownTimer > 0f)
        {
            cooldownTimer -= Time.deltaTime;
            if (cooldownTimer < 0f)
                cooldownTimer = 0f;
        }

        if (!isSqueezing || miku == null)
            return;

        timer += Time.deltaTime;

        // For example, at 0.075 s t is 0.5, so X sits halfway between the original width and 65
        // percent of it. Y and Z stay unchanged.
        if (timer < SqueezeDuration)
        {
            float t = timer / SqueezeDuration;

            miku.localScale = new Vector3(
                Mathf.Lerp(originalScale.x, originalScale.x * SqueezeX, t),
                originalScale.y,
                originalScale.z
            );
        }
        else if (timer < SqueezeDuration + ReturnDuration)
        {
            // The return phase maps the next 0.2 s back to full width; at a timer of 0.25, t is
            // 0.5.
            float t = (timer - SqueezeDuration) / ReturnDuration;

            miku.localScale = new Vector3(
                Mathf.Lerp(originalScale.x * SqueezeX, originalScale.x, t),
                originalScale.y,
                originalScale.z
            );
        }
        else
        {
            // The exact original scale is set at the end, so no partial Lerp step is left behind.
            miku.localScale = originalScale;
            isSqueezing = false;
        }
    }

    private void OnDestroy()
    {
        var item = GetComponent<Item>();

        if (item != null)
            item.OnPrimaryStarted -= RequestSqueeze;

        if (squeezeCoroutine != null)
            StopCoroutine(squeezeCoroutine);

        if (squeezeSource != null)
            squeezeSource.Stop();
    }
}

/// <summary>
/// Static store shared by every plush. The plugin fills both arrays from its audio bundle, and they
/// stay null if that bundle fails to load.
/// </summary>
public static class MikuFumoAudio
{
    public static AudioClip[] SqueezeSounds;
    public static AudioClip[] PickupSounds;
    /// <summary>
    /// Maps the local cook count to a pitch: 0 gives 1, 1 gives 0.8, 2 gives 0.65, 3 gives 0.5, and
    /// 4 or more give 0.35. A null target, no ItemCooking component or a negative count also gives
    /// 1.
    /// </summary>
    public static float GetVoicePitch(GameObject target)
    {
        if (target == null)
            return 1f;

        ItemCooking cooking = target.GetComponent<ItemCooking>();

        if (cooking == null)
            cooking = target.GetComponentInChildren<ItemCooking>();

        if (cooking == null)
            return 1f;

        int cooked = cooking.timesCookedLocal;

        if (cooked >= 4)
            return 0.35f;

        if (cooked == 3)
            return 0.5f;

        if (cooked == 2)
            return 0.65f;

        if (cooked == 1)
            return 0.8f;

        return 1f;
    }    

    /// <summary>
    /// Picks the index locally, with no network sync.
    /// </summary>
    public static void PlayPickupSound(GameObject target)
    {
        if (PickupSounds == null || PickupSounds.Length == 0)
        {
            Debug.LogWarning("[HatsuneMikuFumo] No pickup sounds loaded!");
            return;
        }

        int randomIndex = UnityEngine.Random.Range(0, PickupSounds.Length);
        PlayPickupSound(target, randomIndex);
    }
    public static void PlayPickupSound(GameObject target, int soundIndex)
    {
        if (target == null)
            return;

        if (PickupSounds == null || soundIndex < 0 || soundIndex >= PickupSounds.Length)
        {
            Debug.LogWarning("[HatsuneMikuFumo] Invalid pickup sound index!");
            return;
        }

        AudioClip clip = PickupSounds[soundIndex];

        if (clip == null)
            return;

        // Reuses or adds an AudioSource on the target itself and overwrites its settings on every
        // call. PlayOneShot lets pickup clips overlap instead of cutting each other off.
        AudioSource source = target.GetComponent<AudioSource>();

        if (source == null)
            source = target.AddComponent<AudioSource>();

        source.playOnAwake = false;
        source.spatialBlend = 1f;
        source.pitch = GetVoicePitch(target);
        source.PlayOneShot(clip);

        Debug.Log("[HatsuneMikuFumo] Playing pickup sound: " + clip.name);
    }
}
