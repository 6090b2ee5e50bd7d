// Stand-in for Unity's audio: AudioSource (state, and every request to play kept in AudioSource.played),
// AudioClip (a blank clip with a length), the legacy WWW loader of clips, and UnityEngine.Audio.AudioMixer.
// Nothing is heard; playback time follows Time.unscaledTime.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    /// <summary>
    /// A source counts as playing from Play until its start position plus the unscaled time since
    /// then reaches the clip length, which never happens for a looping clip, and also while any
    /// one-shot has time left. The first read of isPlaying or time after that point clears the play
    /// state.
    /// </summary>
    public enum AudioDataLoadState { Unloaded, Loading, Loaded, Failed }
    public enum AudioClipLoadType { DecompressOnLoad, CompressedInMemory, Streaming }

    public sealed class AudioClip : Object
    {
        AudioClip() { }

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency == 0 ? 0f : (float)samples / frequency;
        public AudioClipLoadType loadType { get; private set; }
        public AudioDataLoadState loadState { get; private set; } = AudioDataLoadState.Loaded;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip
            {
                name = name,
                samples = lengthSamples,
                channels = channels,
                frequency = frequency,
                loadType = stream ? AudioClipLoadType.Streaming : AudioClipLoadType.DecompressOnLoad
            };
        }

        internal static AudioClip Blank(string name, AudioClipLoadType loadType)
        {
            return new AudioClip { name = name, channels = 2, frequency = 44100, loadType = loadType, loadState = AudioDataLoadState.Unloaded };
        }

        public bool LoadAudioData()
        {
            loadState = AudioDataLoadState.Loaded;
            return true;
        }
    }

    public sealed class AudioSource : Behaviour
    {
        /// <summary>Stand-in only: one request to play, with the source's volume and mute at that moment.</summary>
        public readonly struct PlayRequest
        {
            public readonly AudioSource source;
            public readonly AudioClip clip;
            public readonly float volume;
            public readonly bool mute;
            public readonly bool oneShot;
            public readonly float time;

            internal PlayRequest(AudioSource source, AudioClip clip, float volume, bool oneShot)
            {
                this.source = source;
                this.clip = clip;
                this.volume = volume;
                mute = source.mute;
                this.oneShot = oneShot;
                time = Time.unscaledTime;
            }
        }

        /// <summary>Stand-in only: every request to play, from every source, in order.</summary>
        public static readonly List<PlayRequest> played = new List<PlayRequest>();

        [SerializeField] AudioClip m_Clip;
        [SerializeField] float m_Volume = 1f;
        [SerializeField] bool m_Mute;
        [SerializeField] bool m_Loop;
        bool m_Playing;
        float m_StartedAt;
        float m_StartPosition;
        float m_OneShotsEndAt = float.NegativeInfinity;

        public AudioClip clip { get => m_Clip; set => m_Clip = value; }
        public float volume { get => m_Volume; set => m_Volume = Mathf.Clamp01(value); }
        public bool mute { get => m_Mute; set => m_Mute = value; }
        public bool loop { get => m_Loop; set => m_Loop = value; }

        float Elapsed => Time.unscaledTime - m_StartedAt;

        bool ClipPlaying
        {
            get
            {
                if (m_Playing && !loop && (m_Clip == null || m_StartPosition + Elapsed >= m_Clip.length))
                {
                    m_Playing = false;
                    m_StartPosition = 0f;
                }
                return m_Playing;
            }
        }

        public bool isPlaying => ClipPlaying || Time.unscaledTime < m_OneShotsEndAt;

        /// <summary>The playback position in seconds; set before Play to start from there.</summary>
        public float time
        {
            get
            {
                if (!ClipPlaying)
                {
                    return m_StartPosition;
                }
                float t = m_StartPosition + Elapsed;
                return loop && m_Clip.length > 0 ? t % m_Clip.length : t;
            }
            set
            {
                m_StartPosition = Mathf.Max(0f, value);
                m_StartedAt = Time.unscaledTime;
            }
        }

        public void Play()
        {
            played.Add(new PlayRequest(this, m_Clip, m_Volume, false));
            m_Playing = m_Clip != null;
            m_StartedAt = Time.unscaledTime;
        }

        public void Stop()
        {
            m_Playing = false;
            m_StartPosition = 0f;
            m_OneShotsEndAt = float.NegativeInfinity;
        }

        public void PlayOneShot(AudioClip clip) => PlayOneShot(clip, 1f);

        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            // A null clip is ignored here without any message, whereas Unity logs an error.
            if (clip == null)
            {
                return;
            }
            played.Add(new PlayRequest(this, clip, m_Volume * volumeScale, true));
            m_OneShotsEndAt = Mathf.Max(m_OneShotsEndAt, Time.unscaledTime + clip.length);
        }
    }

    /// <summary>The legacy web loader, used to load clips from files: done at once, each clip a blank one named after the file.</summary>
    public sealed class WWW : CustomYieldInstruction, IDisposable
    {
        public WWW(string url)
        {
            this.url = url;
        }

        public string url { get; }
        public bool isDone => true;
        public override bool keepWaiting => false;

        /// <summary>
        /// The clip has no samples, so its length is 0. A source playing it stops at once, whether
        /// through Play or PlayOneShot, whereas a clip loaded by Unity has its real length.
        /// </summary>
        public AudioClip GetAudioClipCompressed() => AudioClip.Blank(Path.GetFileNameWithoutExtension(url), AudioClipLoadType.CompressedInMemory);

        public void Dispose() { }
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixer : Object
    {
        readonly Dictionary<string, float> m_Floats = new Dictionary<string, float>();

        /// <summary>
        /// Any name is accepted and stored here, whereas Unity returns false for a parameter that
        /// the mixer does not expose.
        /// </summary>
        public bool SetFloat(string name, float value)
        {
            m_Floats[name] = value;
            return true;
        }

        public bool GetFloat(string name, out float value) => m_Floats.TryGetValue(name, out value);
    }
}

namespace UnityEngine.Networking
{
    // named only in usings by the game files
    internal static class NamespaceMarker { }
}
