// Stand-in for Unity's AudioClip and AudioSource: no sound; clips keep their samples, sources their settings and play state.
using System;

namespace UnityEngine;

public sealed class AudioClip : Object
{
    private float[] m_Data;
    private int m_Channels, m_Frequency;

    /// <summary>
    /// The stream argument is ignored in this stub, unlike Unity, where true makes a streamed clip;
    /// here every clip keeps all its samples in one array.
    /// </summary>
    public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        => new() { name = name, m_Data = new float[lengthSamples * channels], m_Channels = channels, m_Frequency = frequency };
    public int samples => m_Data.Length / m_Channels;
    public float length => (float)samples / m_Frequency;
    // Interleaved samples from sample offsetSamples on.
    public bool SetData(float[] data, int offsetSamples)
    {
        Array.Copy(data, 0, m_Data, offsetSamples * m_Channels, Math.Min(data.Length, m_Data.Length - offsetSamples * m_Channels));
        return true;
    }
    public bool GetData(float[] data, int offsetSamples)
    {
        Array.Copy(m_Data, offsetSamples * m_Channels, data, 0, Math.Min(data.Length, m_Data.Length - offsetSamples * m_Channels));
        return true;
    }
}

public class AudioSource : Behaviour
{
    [NonSerialized] private bool m_Playing;
    [NonSerialized] private float m_Time;

    public AudioClip clip { get; set; }
    public float volume { get; set; } = 1f;
    public float pitch { get; set; } = 1f;
    public bool loop { get; set; }
    public bool playOnAwake { get; set; } = true;
    public float spatialBlend { get; set; }
    // Playing until Stop, or until the clip has run out unless it loops.
    public bool isPlaying => m_Playing;
    public void Play()
    {
        m_Playing = isActiveAndEnabled;
        m_Time = 0f;
    }
    public void Stop() => m_Playing = false;
    internal override void InternalEnable() { if (playOnAwake && clip != null) Play(); }
    internal override void InternalDisable() => Stop();
    internal override void EngineTick()
    {
        m_Time += Time.deltaTime * Math.Abs(pitch);
        if (m_Playing && !loop && (clip == null || m_Time >= clip.length)) Stop();
    }
}
