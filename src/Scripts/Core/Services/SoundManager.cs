using System;
using System.Collections;
using System.Collections.Generic;
using Core.Infrastructure.Foundation;
using UnityEngine;
using UnityEngine.Audio;

public sealed class SoundManager : Singleton<SoundManager>
{
    [Serializable]
    public sealed class Sound
    {
        public SoundID id;
        public AudioClip clip;
        [Range(0f, 1f)] public float volume = 1f;
    }

    private const string MasterVolumeKey = "audio_master";
    private const string MusicVolumeKey = "audio_music";
    private const string AmbienceVolumeKey = "audio_ambience";
    private const string SfxVolumeKey = "audio_sfx";
    private const float MinVolumeDb = -80f;

    [SerializeField] private List<Sound> sounds = new List<Sound>();

    [Header("Mixer")]
    [SerializeField] private AudioMixer audioMixer;
    [SerializeField] private AudioMixerGroup musicGroup;
    [SerializeField] private AudioMixerGroup ambienceGroup;
    [SerializeField] private AudioMixerGroup sfxGroup;

    private AudioSource sfxSource;
    private AudioSource dialogueSource;
    private AudioSource loopSource;
    private AudioSource musicSource;
    private AudioSource ambienceSource;
    private Coroutine musicFade;
    private Coroutine ambienceFade;
    /// <summary>
    /// Holds the clip each source is fading to, because source.clip keeps the old clip until its
    /// fade-out ends.
    /// </summary>
    private readonly Dictionary<AudioSource, AudioClip> fadeTargets = new Dictionary<AudioSource, AudioClip>();
    /// <summary>
    /// The entry's own volume. Every parameter update multiplies it by the caller's volume.
    /// </summary>
    private float loopVolume;

    protected override void Awake()
    {
        base.Awake();
        // Separate sources keep one-shots, dialogue, the loop, music and ambience from cutting
        // each other off. The first three share the sfx group.
        sfxSource = CreateSource(sfxGroup);
        dialogueSource = CreateSource(sfxGroup);
        loopSource = CreateSource(sfxGroup);
        musicSource = CreateSource(musicGroup);
        ambienceSource = CreateSource(ambienceGroup);
    }

    private void Start()
    {
        // Used when no value has been saved: 0.8 for master and sfx, 0.3 for music and ambience.
        ApplyVolume(MasterVolumeKey, PlayerPrefs.GetFloat(MasterVolumeKey, 0.8f));
        ApplyVolume(MusicVolumeKey, PlayerPrefs.GetFloat(MusicVolumeKey, 0.3f));
        ApplyVolume(AmbienceVolumeKey, PlayerPrefs.GetFloat(AmbienceVolumeKey, 0.3f));
        ApplyVolume(SfxVolumeKey, PlayerPrefs.GetFloat(SfxVolumeKey, 0.8f));
    }

    public bool HasSound(SoundID id)
    {
        return TryGetSound(id, out _);
    }

    public bool TryGetClip(SoundID id, out AudioClip clip)
    {
        clip = TryGetSound(id, out Sound sound) ? sound.clip : null;
        return clip != null;
    }

    public void PlaySound(SoundID id, float volume = 1f)
    {
        if (TryGetSound(id, out Sound sound))
        {
            sfxSource.PlayOneShot(sound.clip, sound.volume * volume);
        }
    }

    // One source, so each new typing sound cuts the previous one.
    public void PlayDialogueSound(SoundID id, float volume)
    {
        if (!TryGetSound(id, out Sound sound))
        {
            return;
        }

        dialogueSource.clip = sound.clip;
        dialogueSource.volume = sound.volume * volume;
        dialogueSource.Play();
    }

    public void PlayMusic(SoundID id, float fadeDuration = 1f, bool loop = true)
    {
        musicFade = Crossfade(musicSource, musicFade, id, fadeDuration, loop);
    }

    public void PlayAmbience(SoundID id, float fadeDuration = 1f, bool loop = true)
    {
        ambienceFade = Crossfade(ambienceSource, ambienceFade, id, fadeDuration, loop);
    }

    public bool StartLoopingSound(SoundID id, float volume, float pitch)
    {
        if (!TryGetSound(id, out Sound sound))
        {
            return false;
        }

        loopVolume = sound.volume;
        loopSource.clip = sound.clip;
        loopSource.loop = true;
        SetLoopingSoundParameters(volume, pitch);
        loopSource.Play();
        return true;
    }

    public void SetLoopingSoundParameters(float volume, float pitch)
    {
        // There is one loop source, so a new StartLoopingSound replaces the clip already looping.
        loopSource.volume = loopVolume * volume;
        loopSource.pitch = pitch;
    }

    public void StopLoopingSound()
    {
        loopSource.Stop();
    }

    public void SetMasterVolume(float volume) => SetVolume(MasterVolumeKey, volume);

    public void SetMusicVolume(float volume) => SetVolume(MusicVolumeKey, volume);

    public void SetAmbienceVolume(float volume) => SetVolume(AmbienceVolumeKey, volume);

    public void SetSfxVolume(float volume) => SetVolume(SfxVolumeKey, volume);

    private AudioSource CreateSource(AudioMixerGroup group)
    {
        AudioSource source = gameObject.AddComponent<AudioSource>();
        source.outputAudioMixerGroup = group;
        return source;
    }

    private bool TryGetSound(SoundID id, out Sound sound)
    {
        // Takes the first entry with this id that has a clip. Entries without a clip are skipped,
        // so HasSound is false for them.
        sound = sounds.Find(s => s.id == id && s.clip != null);
        return sound != null;
    }

    // The mixer's exposed parameters carry the settings keys' names, in decibels.
    private void SetVolume(string parameter, float volume)
    {
        volume = Mathf.Clamp01(volume);
        PlayerPrefs.SetFloat(parameter, volume);
        ApplyVolume(parameter, volume);
    }

    private void ApplyVolume(string parameter, float volume)
    {
        if (audioMixer != null)
        {
            // Linear 0..1 becomes decibels: 0.5 gives about -6 dB and 0.1 gives -20 dB. Zero has
            // no logarithm, so MinVolumeDb is used.
            audioMixer.SetFloat(parameter, volume <= 0f ? MinVolumeDb : Mathf.Log10(volume) * 20f);
        }
    }

    private Coroutine Crossfade(AudioSource source, Coroutine running, SoundID id, float duration, bool loop)
    {
        // A fade keeps the old clip on the source until it fades out: the clip it fades to is the one asked for.
        if (!TryGetSound(id, out Sound sound) ||
            (fadeTargets.TryGetValue(source, out AudioClip target) && target == sound.clip && source.isPlaying))
        {
            return running;
        }

        if (running != null)
        {
            StopCoroutine(running);
        }

        fadeTargets[source] = sound.clip;
        // Each phase takes half the duration: the default 1 s gives 0.5 s out and 0.5 s in.
        return StartCoroutine(Fade(source, sound, duration * 0.5f, loop));
    }

    // Fades the playing clip out, then the new one in, each over half the duration.
    private IEnumerator Fade(AudioSource source, Sound sound, float half, bool loop)
    {
        float startVolume = source.volume;
        // This phase ends at once when nothing is playing, so the first track fades straight in.
        for (float t = 0f; source.isPlaying && t < half; t += Time.unscaledDeltaTime)
        {
            source.volume = Mathf.Lerp(startVolume, 0f, t / half);
            yield return null;
        }

        source.clip = sound.clip;
        source.loop = loop;
        source.Play();
        for (float t = 0f; t < half; t += Time.unscaledDeltaTime)
        {
            source.volume = Mathf.Lerp(0f, sound.volume, t / half);
            yield return null;
        }

        // Sets the exact target volume, since the last step of the loop may fall short of it.
        source.volume = sound.volume;
    }
}
