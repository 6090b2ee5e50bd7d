/*
 * Holds named lists of audio clips, each with a pitch range and a volume multiplier, in a
 * serialized string-keyed dictionary stored on an asset. The indexer and GetKeys read and write
 * that dictionary directly. ReloadCollection, shown as an editor button, fills one key's list from
 * the .wav files in a folder.
 */
using Aoiti.Extensions;
using Kybernetik.UltEvents;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

[CreateAssetMenu(fileName = "AudioClipCollection", menuName = "GameCore/Animation/new AudioClipCollection")]
public class AudioClipCollection : ScriptableObject
{
    [SerializeField] private ClipCollection collection;

    public List<ClipData> this[string key]
    {
        get
        {
            return collection[key];
        }
        set
        {
            collection[key] = value;
        }
    }

    [EasyButtons.Button("Load Clip Collection From Folder", Expanded = true)]
    public void ReloadCollection(string collectionName, string folderPath)
    {
        FileInfo[] files = new DirectoryInfo(folderPath).GetFiles();
        // The key's list is replaced before any file is read, so its old clips are dropped even
        // when the folder has no .wav files. Other keys are untouched.
        collection[collectionName] = new List<ClipData>();
        foreach (FileInfo file in files)
        {
            string fullPath = file.FullName;
            Debug.Log(fullPath);
            Debug.Log("1");
            // The comparison is case-sensitive, so a file ending in ".WAV" is skipped.
            if (file.Extension != ".wav") continue;

            WWW request = new WWW("file://" + fullPath);
            int waitCount = 0;
            // The loop blocks the calling thread, checking every 100 ms. After 201 sleeps (about
            // 20 seconds) it stops waiting and reads the clip anyway.
            while (!request.isDone)
            {
                System.Threading.Thread.Sleep(100);
                waitCount++;
                if (waitCount > 200) break;
            }

            AudioClip clip = request.GetAudioClipCompressed();
            // The name keeps the extension, for example "step.wav".
            clip.name = file.Name;
            clip.LoadAudioData();
            Debug.Log(clip.name);
            Debug.Log(clip.GetType());
            Debug.Log(clip.loadType);
            Debug.Log(clip.length);
            Debug.Log(clip.loadState);
            // New entries keep the default pitch range of 0.9 to 1 and a volume multiplier of 1.
            collection[collectionName].Add(new ClipData { clip = clip });
        }
    }

    public ICollection<string> GetKeys()
    {
        return collection.Keys;
    }

    [System.Serializable]
    public class ClipStorage : SerializableDictionary.Storage<List<ClipData>> {
    }
    /// <summary>
    /// These closed subclasses give the serialized field a concrete, non-generic type.
    /// </summary>
    [System.Serializable]
    public class ClipCollection : SerializableDictionary<string, List<ClipData>, ClipStorage> {
    }

    [System.Serializable]
    public class ClipData
    {
        public AudioClip clip;
        public Vector2 pitchRange = new Vector2(0.9f, 1);
        public float volumeMultiplier = 1;
    }
}
