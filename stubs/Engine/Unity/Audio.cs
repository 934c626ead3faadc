// Stand-in for UnityEngine's audio: AudioClip, AudioSource, the mixer group (the engine is the host; written from the mod's callers only).
// Nothing is heard: clips keep their samples, sources keep their settings and write down what they play (AudioSource.played).
using System;
using System.Collections.Generic;

namespace UnityEngine.Audio {
public class AudioMixerGroup : Object {
}
}

namespace UnityEngine {
public enum AudioType { UNKNOWN, ACC, AIFF, IT, MOD, MPEG, OGGVORBIS, S3M, WAV, XM, XMA, VAG, AUDIOQUEUE }
public enum AudioRolloffMode { Logarithmic, Linear, Custom }

public class AudioClip : Object {
    [SerializeField] private float[] m_Data = new float[0];
    [SerializeField] private int m_Samples, m_Channels = 1, m_Frequency = 44100;
    [SerializeField] private bool m_Stream;

    public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) {
        if (lengthSamples <= 0 || channels <= 0 || frequency <= 0) throw new ArgumentException("AudioClip.Create: length, channels and frequency must be above zero");
        return new AudioClip { name = name, m_Samples = lengthSamples, m_Channels = channels, m_Frequency = frequency, m_Stream = stream, m_Data = new float[lengthSamples * channels] };
    }

    public int samples => m_Samples;
    public int channels => m_Channels;
    public int frequency => m_Frequency;
    public float length => m_Frequency > 0 ? (float)m_Samples / m_Frequency : 0f;

    // offsetSamples counts frames (one sample of every channel); data is interleaved.
    public bool SetData(float[] data, int offsetSamples) {
        if (data == null || offsetSamples < 0 || offsetSamples >= m_Samples) return false;
        int start = offsetSamples * m_Channels;
        Array.Copy(data, 0, m_Data, start, Math.Min(data.Length, m_Data.Length - start));
        return true;
    }
}

public class AudioSource : Behaviour {
    // Host-facing: one entry per Play / PlayOneShot / Stop, in order, over every source (the latest 4096).
    public struct Played {
        public AudioSource source;
        public string what;      // "play", "oneshot" or "stop"
        public string clip;
        public float time, volume, pitch;
        public bool loop;
        public Vector3 position;
        public override string ToString() => $"{time:0.00} {what} {clip} vol {volume:0.##} at {position}";
    }
    public static readonly List<Played> played = new List<Played>();

    [SerializeField] private AudioClip m_Clip;
    [SerializeField] private float m_Volume = 1f, m_Pitch = 1f, m_SpatialBlend, m_MinDistance = 1f, m_MaxDistance = 500f;
    [SerializeField] private bool m_Loop, m_PlayOnAwake = true;
    [SerializeField] private AudioRolloffMode m_RolloffMode;
    [SerializeField] private Audio.AudioMixerGroup m_OutputAudioMixerGroup;
    [NonSerialized] private bool playing, paused;
    [NonSerialized] private float startedAt, pausedAt, oneShotUntil;

    public AudioClip clip { get => m_Clip; set => m_Clip = value; }
    public float volume { get => m_Volume; set => m_Volume = Mathf.Clamp01(value); }
    public float pitch { get => m_Pitch; set => m_Pitch = value; }
    public bool loop { get => m_Loop; set => m_Loop = value; }
    public bool playOnAwake { get => m_PlayOnAwake; set => m_PlayOnAwake = value; }
    public float spatialBlend { get => m_SpatialBlend; set => m_SpatialBlend = Mathf.Clamp01(value); }
    public float minDistance { get => m_MinDistance; set => m_MinDistance = value; }
    public float maxDistance { get => m_MaxDistance; set => m_MaxDistance = value; }
    public AudioRolloffMode rolloffMode { get => m_RolloffMode; set => m_RolloffMode = value; }
    public Audio.AudioMixerGroup outputAudioMixerGroup { get => m_OutputAudioMixerGroup; set => m_OutputAudioMixerGroup = value; }

    /// <summary>
    /// Negative pitch moves this clock forward at its size, while Unity plays the clip backwards; a
    /// pitch near zero still advances at 1e-4 here instead of holding.
    /// </summary>
    private float Rate => Mathf.Abs(m_Pitch) > 1e-4f ? Mathf.Abs(m_Pitch) : 1e-4f;
    private bool ClipRunning => playing && m_Clip != null && (m_Loop || (Time.time - startedAt) * Rate < m_Clip.length);

    // Playing while the clip (or a one-shot) still runs, by the game clock; a disabled or inactive source is silent.
    public bool isPlaying => isActiveAndEnabled && !paused && (ClipRunning || Time.time < oneShotUntil);

    // Seconds into the clip.
    public float time {
        get {
            if (!playing || m_Clip == null || m_Clip.length <= 0f) return 0f;
            float at = ((paused ? pausedAt : Time.time) - startedAt) * Rate;
            return m_Loop ? at % m_Clip.length : Mathf.Min(at, m_Clip.length);
        }
        set => startedAt = Time.time - value / Rate;
    }

    private void Note(string what, AudioClip clip, float scale = 1f) {
        if (played.Count >= 4096) played.RemoveRange(0, 1024);
        played.Add(new Played { source = this, what = what, clip = clip != null ? clip.name : null, time = Time.time, volume = m_Volume * scale, pitch = m_Pitch, loop = m_Loop, position = transform.position });
    }

    public void Play() {
        if (!isActiveAndEnabled) { Debug.LogWarning("Can not play a disabled audio source"); return; }
        playing = true; paused = false; startedAt = Time.time;
        Note("play", m_Clip);
    }
    public void Stop() {
        bool was = playing || Time.time < oneShotUntil;
        playing = paused = false; oneShotUntil = 0f;
        if (was) Note("stop", m_Clip);
    }

    private void OnEnable() { if (m_PlayOnAwake && m_Clip != null && !playing) Play(); }
    private void OnDisable() { playing = paused = false; oneShotUntil = 0f; }
}
}
