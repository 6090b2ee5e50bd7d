/*
 * Plays a short ambient clip for a town on one AudioSource, chosen from its recruits' traits or
 * from the empty, day or night sets. HandleTownSound cancels any fade-in, fade-out or timed stop
 * held in the three Coroutine fields, then starts the clip at a random offset. It also schedules
 * StopAfterPlayTime, which after playTime calls StopTownSound to fade out and reset the source.
 */
using Aoiti.Maps;
using Aoiti.Parties;
using Aoiti.Traits;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class TownSoundsHandler : MonoBehaviour
{
    /// <summary>
    /// One trait's clip set; when several entries match a town, only those with the highest
    /// priority are drawn from.
    /// </summary>
    [Serializable]
    public struct TraitToClips
    {
        public Trait trait;
        public int priority;
        public AudioClip[] clips;
    }

    /// <summary>
    /// A town counts as daytime when the fog-of-war value at its cell is at most this; e.g. 0.3
    /// against 0.5 picks day clips, and 0.7 picks night clips.
    /// </summary>
    [SerializeField] float dayFowThreshold = 0.5f;
    [SerializeField] float fadeInDuration = 0.25f;
    [SerializeField] float fadeOutDuration = 0.5f;
    [SerializeField] float playTime = 3f;
    [SerializeField, Range(0f, 1f)] float maxVolume = 1f;

    [SerializeField] TownAnalysisUI townAnalysisUI;
    [SerializeField] AudioSource audioSource; // Reference to your AudioSource component
    [SerializeField] List<TraitToClips> traitClips;
    [SerializeField] AudioClip[] emptyTownClips;
    [SerializeField] AudioClip[] dayTownClips;
    [SerializeField] AudioClip[] nightTownClips;

    Coroutine fadeInCoroutine;
    Coroutine fadeOutCoroutine;
    Coroutine playCoroutine;

    void Start()
    {
        if (audioSource is null)
        {
            audioSource = GetComponent<AudioSource>();
        }
    }

    public void HandleTownSound(Town town)
    {
        if (audioSource == null || town == null)
            return;

        // With no clip nothing changes, and any sound already playing keeps its fades and timer.
        AudioClip clipToPlay = GetTownSoundClip(town);
        if (clipToPlay == null)
            return;

        if (fadeOutCoroutine != null)
        {
            StopCoroutine(fadeOutCoroutine);
            fadeOutCoroutine = null;
        }

        if (fadeInCoroutine != null)
        {
            StopCoroutine(fadeInCoroutine);
            fadeInCoroutine = null;
        }

        if (playCoroutine != null)
        {
            StopCoroutine(playCoroutine);
            playCoroutine = null;
        }

        audioSource.Stop();
        audioSource.volume = fadeInDuration > 0f ? 0f : maxVolume;
        audioSource.clip = clipToPlay;
        audioSource.time = GetRandomStartTime(clipToPlay);
        audioSource.Play();

        if (fadeInDuration > 0f)
        {
            fadeInCoroutine = StartCoroutine(FadeIn());
        }

        // With playTime of zero or less the routine does not wait, so the fade-out begins straight
        // away.
        playCoroutine = StartCoroutine(StopAfterPlayTime());
    }

    public void StopTownSound()
    {
        if (audioSource == null || !audioSource.isPlaying)
            return;

        if (fadeOutCoroutine != null)
        {
            StopCoroutine(fadeOutCoroutine);
        }

        if (fadeInCoroutine != null)
        {
            StopCoroutine(fadeInCoroutine);
            fadeInCoroutine = null;
        }

        if (playCoroutine != null)
        {
            StopCoroutine(playCoroutine);
            playCoroutine = null;
        }

        fadeOutCoroutine = StartCoroutine(FadeOutAndStop());
    }

    /// <summary>
    /// Empty towns use emptyTownClips; otherwise trait clips win, and day or night clips are used
    /// only when no trait entry matches.
    /// </summary>
    AudioClip GetTownSoundClip(Town town)
    {
        var recruits = town.allRecruits;

        if (recruits.Length == 0)
        {
            return GetRandomClip(emptyTownClips);
        }

        AudioClip traitBasedClip = GetTraitBasedTownClip(recruits);
        if (traitBasedClip != null)
        {
            return traitBasedClip;
        }

        return GetFallbackTownClip(town);
    }

    AudioClip GetTraitBasedTownClip(Recruit[] recruits)
    {
        if (traitClips == null || traitClips.Count == 0)
            return null;

        // Starting at int.MinValue lets the first match win whatever its priority; e.g. matches at
        // priorities 2, 5 and 5 leave the two priority-5 entries, and one of them is chosen at
        // random.
        int bestPriority = int.MinValue;
        List<TraitToClips> matchingEntries = new List<TraitToClips>();

        foreach (var entry in traitClips)
        {
            if (entry.trait == null || entry.clips == null)
                continue;

            // Entries holding only null clips are skipped, so GetRandomClip on the chosen entry
            // always finds a clip.
            bool hasPlayableClip = entry.clips.Any(clip => clip != null);
            if (!hasPlayableClip)
                continue;

            bool traitExists = recruits.Any(recruit => recruit != null && recruit.HasTrait(entry.trait));
            if (!traitExists)
                continue;

            if (entry.priority > bestPriority)
            {
                bestPriority = entry.priority;
                matchingEntries.Clear();
                matchingEntries.Add(entry);
            }
            else if (entry.priority == bestPriority)
            {
                matchingEntries.Add(entry);
            }
        }

        if (matchingEntries.Count == 0)
            return null;

        TraitToClips chosenEntry = matchingEntries[UnityEngine.Random.Range(0, matchingEntries.Count)];
        return GetRandomClip(chosenEntry.clips);
    }

    AudioClip GetFallbackTownClip(Town town)
    {
        // Without player map data, day clips are used; a missing fog map or a cell absent from it
        // means night clips.
        if (GameManager.main == null || GameManager.main.localPlayer == null || GameManager.main.localPlayer.perceptedMap == null)
        {
            return GetRandomClip(dayTownClips);
        }

        bool isDaytime = GameManager.main.localPlayer.perceptedMap.FOWMap is { } fowMap &&
                         fowMap.TryGetValue(town.locatedCell, out float value) &&
                         value <= dayFowThreshold;

        return GetRandomClip(isDaytime ? dayTownClips : nightTownClips);
    }

    AudioClip GetRandomClip(AudioClip[] clips)
    {
        if (clips == null)
            return null;

        // Nulls are dropped first so a null slot is never returned; Random.Range with ints
        // excludes the upper bound.
        AudioClip[] validClips = clips.Where(clip => clip != null).ToArray();
        if (validClips.Length == 0)
            return null;

        return validClips[UnityEngine.Random.Range(0, validClips.Length)];
    }

    float GetRandomStartTime(AudioClip clip)
    {
        if (clip == null || playTime <= 0f)
            return 0f;

        // Keeps the whole playTime window inside the clip; e.g. a 10 s clip with playTime 3 starts
        // between 0 and 7 s, while a clip of 3 s or less starts at 0.
        float maxStartTime = clip.length - playTime;
        if (maxStartTime <= 0f)
            return 0f;

        return UnityEngine.Random.Range(0f, maxStartTime);
    }

    IEnumerator StopAfterPlayTime()
    {
        if (playTime > 0f)
        {
            yield return new WaitForSeconds(playTime);
        }

        // Cleared first so StopTownSound does not try to stop this routine while it is still
        // running.
        playCoroutine = null;
        StopTownSound();
    }

    IEnumerator FadeIn()
    {
        float elapsedTime = 0f;

        // Linear ramp; e.g. with fadeInDuration 0.25 and maxVolume 1, the volume is 0.4 after 0.1
        // s. The loop also ends if the source is destroyed.
        while (elapsedTime < fadeInDuration && audioSource != null)
        {
            elapsedTime += Time.deltaTime;
            audioSource.volume = Mathf.Lerp(0f, maxVolume, elapsedTime / fadeInDuration);
            yield return null;
        }

        if (audioSource != null)
        {
            audioSource.volume = maxVolume;
        }

        fadeInCoroutine = null;
    }

    IEnumerator FadeOutAndStop()
    {
        // Fading from the current volume lets a sound cut off partway through its fade-in fade
        // down from where it was.
        float startVolume = audioSource.volume;

        if (fadeOutDuration > 0f)
        {
            float elapsedTime = 0f;

            while (elapsedTime < fadeOutDuration && audioSource != null)
            {
                elapsedTime += Time.deltaTime;
                audioSource.volume = Mathf.Lerp(startVolume, 0f, elapsedTime / fadeOutDuration);
                yield return null;
            }
        }

        if (audioSource != null)
        {
            audioSource.Stop();
            // Clearing the clip and restoring maxVolume leave the source idle and ready for the
            // next HandleTownSound.
            audioSource.clip = null;
            audioSource.volume = maxVolume;
        }

        fadeOutCoroutine = null;
    }
}
