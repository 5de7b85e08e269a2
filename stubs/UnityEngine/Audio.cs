// A plain stand-in for Unity (UnityEngine): sound as data. An AudioClip keeps its samples; an
// AudioSource plays nothing but records each clip it was given.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class AudioClip : Object
    {
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        float[] m_data;
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, m_data = new float[lengthSamples * channels] };
        public bool SetData(float[] data, int offsetSamples)
        {
            Array.Copy(data, 0, m_data, offsetSamples * channels, Math.Min(data.Length, m_data.Length - offsetSamples * channels));
            return true;
        }
    }

    public class AudioSource : Behaviour
    {
        public float spatialBlend;
        public bool playOnAwake = true, bypassReverbZones;
        public Audio.AudioMixerGroup outputAudioMixerGroup;
        // Every clip played, in order.
        public readonly List<AudioClip> played = new List<AudioClip>();
        public void PlayOneShot(AudioClip clip, float volumeScale) => played.Add(clip);
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}
