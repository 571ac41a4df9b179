/*
 * Drives an audio options panel: four sliders set master, music, ambience and effects volume, an
 * optional toggle switches gamepad vibration, and a back button or the cancel input calls the
 * callback given to Show. Show activates the panel, loads saved values from PlayerPrefs into the
 * sliders without firing their events, and selects the master slider so a gamepad can navigate at
 * once. A slider change goes to SoundManager.I when it is set. Otherwise the value is clamped,
 * stored under its key and sent to the audio mixer in decibels. Saved preferences are flushed on
 * Hide and on destroy.
 */
using Core.Infrastructure.Foundation;
using TMPro;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.UI;

public sealed class AudioSettingsMenu : MonoBehaviour
{
    /// <summary>
    /// Each key names both the PlayerPrefs entry and the mixer parameter that SetStoredMixerVolume
    /// writes.
    /// </summary>
    private const string MasterVolumeKey = "audio_master";
    private const string MusicVolumeKey = "audio_music";
    private const string AmbienceVolumeKey = "audio_ambience";
    private const string SfxVolumeKey = "audio_sfx";
    private const float DefaultMasterVolume = 0.8f;
    private const float DefaultMusicVolume = 0.3f;
    private const float DefaultAmbienceVolume = 0.3f;
    private const float DefaultSfxVolume = 0.8f;
    /// <summary>
    /// Decibel level used for a volume of zero, where the logarithm would be negative infinity.
    /// </summary>
    private const float MinVolumeDb = -80f;

    [Header("Audio")]
    [SerializeField] private AudioMixer audioMixer;

    [Header("Sliders")]
    [SerializeField] private Slider masterSlider;
    [SerializeField] private Slider musicSlider;
    [SerializeField] private Slider ambienceSlider;
    [SerializeField] private Slider sfxSlider;

    [Header("Gamepad")]
    [SerializeField] private Toggle vibrationToggle;

    [Header("Values")]
    [SerializeField] private TMP_Text masterValue;
    [SerializeField] private TMP_Text musicValue;
    [SerializeField] private TMP_Text ambienceValue;
    [SerializeField] private TMP_Text sfxValue;

    [Header("Navigation")]
    [SerializeField] private Button backButton;

    private System.Action backRequested;
    /// <summary>
    /// Stops the same listeners being added twice, since Awake and every Show both register.
    /// </summary>
    private bool listenersRegistered;

    private void Awake()
    {
        RegisterListeners();
    }

    private void OnDestroy()
    {
        UnregisterListeners();
        PlayerPrefs.Save();
    }

    private void Update()
    {
        // Update runs only while the panel is active, so cancel acts as Back only while the menu
        // is shown.
        if (InputS.ConsumeCancelPressed())
            Back();
    }

    public void Show(System.Action onBack)
    {
        backRequested = onBack;
        gameObject.SetActive(true);
        // On first activation, SetActive above runs Awake, which already registers, so this call
        // returns early through the flag.
        RegisterListeners();
        RefreshValues();
        UnityEngine.EventSystems.EventSystem.current?.SetSelectedGameObject(masterSlider.gameObject);
    }

    public void Hide()
    {
        PlayerPrefs.Save();
        gameObject.SetActive(false);
    }

    private void Back()
    {
        backRequested?.Invoke();
    }

    private void RegisterListeners()
    {
        if (listenersRegistered)
            return;

        masterSlider.onValueChanged.AddListener(SetMasterVolume);
        musicSlider.onValueChanged.AddListener(SetMusicVolume);
        ambienceSlider.onValueChanged.AddListener(SetAmbienceVolume);
        sfxSlider.onValueChanged.AddListener(SetSfxVolume);
        if (vibrationToggle != null)
            vibrationToggle.onValueChanged.AddListener(SetGamepadVibration);
        backButton.onClick.AddListener(Back);
        listenersRegistered = true;
    }

    private void UnregisterListeners()
    {
        if (!listenersRegistered)
            return;

        masterSlider.onValueChanged.RemoveListener(SetMasterVolume);
        musicSlider.onValueChanged.RemoveListener(SetMusicVolume);
        ambienceSlider.onValueChanged.RemoveListener(SetAmbienceVolume);
        sfxSlider.onValueChanged.RemoveListener(SetSfxVolume);
        if (vibrationToggle != null)
            vibrationToggle.onValueChanged.RemoveListener(SetGamepadVibration);
        backButton.onClick.RemoveListener(Back);
        listenersRegistered = false;
    }

    private void RefreshValues()
    {
        // Values are set without notify so that opening the menu neither rewrites preferences nor
        // pushes volumes again; missing keys fall back to the defaults.
        SetWithoutNotify(masterSlider, masterValue, PlayerPrefs.GetFloat(MasterVolumeKey, DefaultMasterVolume));
        SetWithoutNotify(musicSlider, musicValue, PlayerPrefs.GetFloat(MusicVolumeKey, DefaultMusicVolume));
        SetWithoutNotify(ambienceSlider, ambienceValue, PlayerPrefs.GetFloat(AmbienceVolumeKey, DefaultAmbienceVolume));
        SetWithoutNotify(sfxSlider, sfxValue, PlayerPrefs.GetFloat(SfxVolumeKey, DefaultSfxVolume));
        vibrationToggle?.SetIsOnWithoutNotify(GamepadVibration.Enabled);
    }

    private void SetMasterVolume(float volume)
    {
        // When SoundManager.I is null, the value is stored and applied to the mixer here instead.
        if (SoundManager.I != null)
            SoundManager.I.SetMasterVolume(volume);
        else
            SetStoredMixerVolume(MasterVolumeKey, volume);

        UpdateValue(masterValue, volume);
    }

    private void SetMusicVolume(float volume)
    {
        if (SoundManager.I != null)
            SoundManager.I.SetMusicVolume(volume);
        else
            SetStoredMixerVolume(MusicVolumeKey, volume);

        UpdateValue(musicValue, volume);
    }

    private void SetAmbienceVolume(float volume)
    {
        if (SoundManager.I != null)
            SoundManager.I.SetAmbienceVolume(volume);
        else
            SetStoredMixerVolume(AmbienceVolumeKey, volume);

        UpdateValue(ambienceValue, volume);
    }

    private void SetSfxVolume(float volume)
    {
        if (SoundManager.I != null)
            SoundManager.I.SetSfxVolume(volume);
        else
            SetStoredMixerVolume(SfxVolumeKey, volume);

        UpdateValue(sfxValue, volume);
    }

    private void SetGamepadVibration(bool enabled)
    {
        GamepadVibration.SetEnabled(enabled);
    }

    private void SetStoredMixerVolume(string parameter, float volume)
    {
        volume = Mathf.Clamp01(volume);
        PlayerPrefs.SetFloat(parameter, volume);

        // The preference is saved before this check, so it persists even with no mixer assigned.
        if (audioMixer == null)
            return;

        // Converts linear gain to decibels as 20 * log10(volume): 1 gives 0 dB, 0.5 about -6 dB
        // and 0.3 about -10.5 dB, while zero maps to MinVolumeDb.
        float decibels = volume <= 0f ? MinVolumeDb : Mathf.Log10(volume) * 20f;
        audioMixer.SetFloat(parameter, decibels);
    }

    private static void SetWithoutNotify(Slider slider, TMP_Text valueLabel, float value)
    {
        slider.SetValueWithoutNotify(value);
        UpdateValue(valueLabel, value);
    }

    private static void UpdateValue(TMP_Text valueLabel, float value)
    {
        // Shows the value as a whole percent, for example 0.8 becomes "80%".
        valueLabel.text = $"{Mathf.RoundToInt(value * 100f)}%";
    }
}
