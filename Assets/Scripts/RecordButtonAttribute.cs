/*
 * Carries recording settings as a property attribute: each constructor argument, or its default
 * when omitted, is copied into a matching public readonly field, so the values are fixed once the
 * attribute is applied.
 */
using UnityEngine;

public class RecordButtonAttribute : PropertyAttribute
{
    public readonly string folder;
    public readonly string fileNamePrefix;
    public readonly int maxSeconds;
    public readonly int sampleRate;
    public readonly bool overwriteExisting;
    public readonly bool includeTimestamp;
    public readonly string namingField;
    public readonly int namingFieldLenLimit;
    public readonly float volumeTresholdForTrimming;

    /// <summary>
    /// Every parameter is optional; the defaults are folder Assets/AudioRecordings, prefix rec_,
    /// 300 max seconds, sample rate 44100, no overwrite, no timestamp, no naming field, a naming
    /// length limit of 30 and a trimming threshold of 0.
    /// </summary>
    public RecordButtonAttribute(
    
        string folder = "Assets/AudioRecordings",
        string fileNamePrefix = "rec_",
        int maxSeconds = 300,
        int sampleRate = 44100,
        bool overwriteExisting = false,
        bool includeTimestamp = false,
        string namingField = null,
        int namingFieldLenLimit = 30,
        float volumeTresholdForTrimming = 0)
    {

        this.folder = folder;
        this.fileNamePrefix = fileNamePrefix;
        this.maxSeconds = maxSeconds;
        this.sampleRate = sampleRate;
        this.overwriteExisting = overwriteExisting;
        this.includeTimestamp = includeTimestamp;
        this.namingField = namingField;
        this.namingFieldLenLimit = namingFieldLenLimit;
        this.volumeTresholdForTrimming = volumeTresholdForTrimming;
    }
}
