// Stand-in for Unity's audio: AudioSource (prints "[sound] <clip>" when it starts), AudioClip, AudioMixer, AudioMixerGroup.
using System;
using UnityEngine.Audio;

namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        public float length { get; private set; }

        /// A blank clip of the given name and length in seconds (the host's placeholder for an audio file).
        public static AudioClip Create(string name, float length) => new AudioClip { name = name, length = length };
    }

    public sealed class AudioSource : Behaviour
    {
        public AudioClip clip;
        public float volume = 1f;
        public float pitch = 1f;
        public bool loop;
        public AudioMixerGroup outputAudioMixerGroup;
        [NonSerialized] private bool playing;
        [NonSerialized] private float startTime;

        /// False once the clip's length has passed (in unscaled time), unless looping.
        public bool isPlaying => playing && clip != null && (loop || Time.unscaledTime - startTime < clip.length);

        public void Play()
        {
            if (clip == null) return;
            playing = true;
            startTime = Time.unscaledTime;
            Console.WriteLine($"[sound] {clip.name}");
        }

        public void Stop() => playing = false;

        public void PlayOneShot(AudioClip clip, float volumeScale = 1f)
        {
            if (clip != null) Console.WriteLine($"[sound] {clip.name}");
        }
    }
}

namespace UnityEngine.Audio
{
    public sealed class AudioMixer : Object
    {
        public bool SetFloat(string name, float value) => true;
    }

    public sealed class AudioMixerGroup : Object
    {
    }
}
