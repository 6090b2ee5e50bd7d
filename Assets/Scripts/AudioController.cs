/*
 * Plays a clip picked at random from one named list of the collection as a one-shot on this
 * object's AudioSource.
 */
using Aoiti.Extensions;
using UnityEngine;

public class AudioController : MonoBehaviour
{
    public AudioClipCollection clipCollection;
    public AudioSource audioSource;

    private void Start()
    {
        audioSource = GetComponent<AudioSource>();
    }

    public void PlayClip(string eventName, float volumeMultiplier)
    {
        AudioClipCollection.ClipData clipData = clipCollection[eventName].GetRandomItem();

        // The volume is the clip's multiplier times the caller's, for example 0.8 × 0.5 = 0.4.
        audioSource.PlayOneShot(clipData.clip, clipData.volumeMultiplier * volumeMultiplier);
    }
}
