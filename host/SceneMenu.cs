// The Bootstrap scene (the persistent services) and the MainMenu scene, as their scene files would hold them.
using System;
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace Host
{
    public static partial class Scenes
    {
        /// <summary>
        /// Each of the four icon sprite assets built in BuildBootstrap gets exactly these names
        /// added to its spriteNames, so every asset carries the same list of keyboard and gamepad
        /// control names.
        /// </summary>
        private static readonly string[] IconNames =
        {
            "a", "d", "w", "s", "leftArrow", "rightArrow", "upArrow", "downArrow", "space", "e", "enter", "escape", "h",
            "f", "q", "x", "tab", "leftShift", "buttonSouth", "buttonEast", "buttonWest", "buttonNorth", "start",
            "select", "leftShoulder", "rightShoulder", "leftTrigger", "rightTrigger", "dpad_up", "dpad_down",
            "dpad_left", "dpad_right", "leftStick"
        };

        /// <summary>
        /// A single static instance shared between scenes: the SoundManager in Bootstrap and the
        /// AudioSettingsMenu in MainMenu both receive this same mixer object.
        /// </summary>
        private static readonly AudioMixer Mixer = new AudioMixer { name = "Master" };

        /// <summary>
        /// Puts every persistent service as a component on one "Services" object, which is the
        /// object the SoundManager's dontDestroyOnLoad flag applies to.
        /// </summary>
        private static void BuildBootstrap()
        {
            var services = Build.Make("Services");
            // One Sound per SoundID value: ids whose name starts with "Music" get clips created
            // with 120f, all others with 1f, so an id named MusicMenu would get 120f.
            var sounds = Enum.GetValues(typeof(SoundID)).Cast<SoundID>()
                .Select(id => new SoundManager.Sound { id = id, clip = AudioClip.Create(id.ToString(), id.ToString().StartsWith("Music") ? 120f : 1f) })
                .ToList();
            // Each Set call assigns a field by name and returns the component, which lets the
            // mixer, its three groups and the sound list be chained.
            services.AddComponent<SoundManager>().Set("dontDestroyOnLoad", true).Set("sounds", sounds).Set("audioMixer", Mixer)
                .Set("musicGroup", new AudioMixerGroup { name = "Music" }).Set("ambienceGroup", new AudioMixerGroup { name = "Ambience" })
                .Set("sfxGroup", new AudioMixerGroup { name = "Sfx" });
            services.AddComponent<SceneFlow>();
            var input = services.AddComponent<PlayerInput>();
            // The action map is read from PlayerControls.inputactions beside the executable;
            // File.ReadAllText throws if that file is absent, and the scene build stops there.
            input.actions = InputActionAsset.FromJson(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "PlayerControls.inputactions")));
            services.AddComponent<InputInitializer>();
            var icons = services.AddComponent<InputIconService>();
            foreach (var family in new[] { "keyboardMouseIcons", "xboxIcons", "playStationIcons", "genericGamepadIcons" })
            {
                // The callback fills the asset's spriteNames with IconNames, applied to each of
                // the four families by its field name.
                icons.Set(family, Data.Get<TMP_SpriteAsset>(family, a => a.spriteNames.AddRange(IconNames)));
            }
            services.AddComponent<EventSystem>();
        }

        /// <summary>
        /// Builds three panels under one canvas, then hands their parts to a MainMenuController
        /// added last, so every reference exists before it is assigned.
        /// </summary>
        private static void BuildMainMenu()
        {
            var canvas = Build.Canvas("MainMenu").transform;
            var mainPanel = Build.Panel("MainPanel", canvas);
            Build.Text("Title", mainPanel.transform, "Heart of the Forge");
            var play = Build.Selectable<Button>("PlayButton", mainPanel.transform, "Играть");
            var settings = Build.Selectable<Button>("SettingsButton", mainPanel.transform, "Настройки");
            var quit = Build.Selectable<Button>("QuitButton", mainPanel.transform, "Выход");
            Build.Column(play, settings, quit);
            var gamePad = Build.Image("GamePad", mainPanel.transform, "GamePad").gameObject;
            var confirm = Build.Text("ConfirmIcon", gamePad.transform);
            // The icon component is given the same text object it sits on as its label.
            confirm.gameObject.AddComponent<InputActionIcon>().Set("actionName", "Confirm").Set("label", confirm);

            var audio = Build.Panel("AudioSettings", canvas);
            Build.Text("Title", audio.transform, "Звук");
            // Each slider gets a sibling text named after it, so "MasterSlider" yields
            // "MasterSliderValue", returned through the out parameter.
            Slider Volume(string name, string label, out TMP_Text value)
            {
                var slider = Build.Selectable<Slider>(name, audio.transform, label);
                value = Build.Text(name + "Value", audio.transform);
                return slider;
            }
            var master = Volume("MasterSlider", "Общая громкость", out var masterValue);
            var music = Volume("MusicSlider", "Музыка", out var musicValue);
            var ambience = Volume("AmbienceSlider", "Окружение", out var ambienceValue);
            var sfx = Volume("SfxSlider", "Эффекты", out var sfxValue);
            var vibration = Build.Selectable<Toggle>("VibrationToggle", audio.transform, "Вибрация геймпада");
            var back = Build.Selectable<Button>("BackButton", audio.transform, "Назад");
            Build.Column(master, music, ambience, sfx, vibration, back);
            // This menu gets the same Mixer instance the SoundManager holds.
            var audioMenu = audio.AddComponent<AudioSettingsMenu>().Set("audioMixer", Mixer)
                .Set("masterSlider", master).Set("musicSlider", music).Set("ambienceSlider", ambience).Set("sfxSlider", sfx)
                .Set("vibrationToggle", vibration).Set("masterValue", masterValue).Set("musicValue", musicValue)
                .Set("ambienceValue", ambienceValue).Set("sfxValue", sfxValue).Set("backButton", back);

            var controls = Build.Panel("Controls", canvas);
            var help = Build.Text("Keys", controls.transform);
            // The prompt text holds one {input:Name} placeholder per action, six in all.
            help.gameObject.AddComponent<InputPromptText>().Set("text", "{input:Move} {input:Jump} {input:Interact} {input:Mining} {input:Build} {input:BuildMenu}");
            var controlsMenu = controls.AddComponent<ControlsMenu>().Set("backButton", Build.Selectable<Button>("BackButton", controls.transform, "Назад"));
            // Only the Controls panel starts inactive; the main and audio panels are left active
            // at build time.
            controls.SetActive(false);

            canvas.gameObject.AddComponent<MainMenuController>().Set("controlsMenu", controlsMenu).Set("mainPanel", mainPanel).Set("playButton", play)
                .Set("settingsButton", settings).Set("quitButton", quit).Set("audioSettings", audioMenu).Set("gamePad", gamePad);
        }
    }
}
