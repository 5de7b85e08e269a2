// A plain stand-in for Unity (UnityEngine): sound as data. An AudioClip keeps its samples; an
// AudioSource plays nothing but records each clip it was given.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class AudioClip : Object
    {
        float[] m_data = new float[0];
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency == 0 ? 0 : (float)samples / frequency;
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, m_data = new float[lengthSamples * channels] };
        public bool SetData(float[] data, int offsetSamples)
        {
            Array.Copy(data, 0, m_data, offsetSamples * channels, Math.Min(data.Length, m_data.Length - offsetSamples * channels));
            return true;
        }
        public bool GetData(float[] data, int offsetSamples)
        {
            Array.Copy(m_data, offsetSamples * channels, data, 0, Math.Min(data.Length, m_data.Length - offsetSamples * channels));
            return true;
        }
    }

    public class AudioSource : Behaviour
    {
        public float spatialBlend, volume = 1f;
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
