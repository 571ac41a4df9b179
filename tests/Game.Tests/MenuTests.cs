/*
 * Checks the main menu through Play.Start and scripted key, click and gamepad input: confirming
 * Play, the delayed automatic load, audio settings kept in a prefs file across starts, the help
 * screen and device-specific prompts. The active scene is read from SceneManager, and menu state
 * from screen dumps in which a leading '>' marks the focused element.
 */
using System.IO;
using Host;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace Game.Tests
{
    public class MenuTests
    {
        [Fact]
        public void Play_shows_the_gamepad_and_confirm_loads_the_level()
        {
            Play.Start();
            var screen = Play.Run("wait 10\npress enter\nscreen");
            // The first enter shows the gamepad image and stays in the menu; only the second one
            // loads the level.
            Assert.Contains("image GamePad", screen);
            Assert.Equal("MainMenu", SceneManager.GetActiveScene().name);
            Play.Run("press enter\nwait 2");
            Assert.Equal("LevelGame", SceneManager.GetActiveScene().name);
        }

        [Fact]
        public void Play_loads_the_level_by_itself_after_the_delay()
        {
            Play.Start();
            Play.Run("wait 10\nclick Играть\nwait 200");
            // 200 frames after clicking Play the menu is still up, and 110 more frames load the
            // level by themselves.
            Assert.Equal("MainMenu", SceneManager.GetActiveScene().name);
            Play.Run("wait 110");
            Assert.Equal("LevelGame", SceneManager.GetActiveScene().name);
        }

        [Fact]
        public void Audio_settings_move_with_the_keys_and_are_found_again_on_the_next_start()
        {
            // A temp file path is used so that the second Play.Start reads the values the first
            // one saved.
            var prefs = Path.GetTempFileName();
            Play.Start(prefs: prefs);
            // Down, enter, down and right: this opens settings, focuses the music slider and
            // raises it to 0.4, shown as 40%.
            var screen = Play.Run("wait 10\npress downArrow\npress enter\npress downArrow\npress rightArrow\nscreen");
            Assert.Contains("> slider MusicSlider \"Музыка\" 0.4", screen);
            Assert.Contains("text \"40%\"", screen);
            // Three more downs reach the vibration toggle and enter turns it off; escape then
            // returns to the menu with Play focused.
            screen = Play.Run("press downArrow\npress downArrow\npress downArrow\npress enter\nscreen\npress escape\nscreen");
            Assert.Contains("toggle VibrationToggle \"Вибрация геймпада\" off", screen);
            Assert.EndsWith("> button PlayButton \"Играть\"\n  button SettingsButton \"Настройки\"\n  button QuitButton \"Выход\"\nworld: MainMenu\n", screen);
            Play.Run("click Выход");
            Assert.True(Application.QuitRequested);

            // A fresh start on the same prefs file must find both changed settings.
            Play.Start(prefs: prefs);
            screen = Play.Run("wait 10\nclick Настройки\nscreen");
            Assert.Contains("slider MusicSlider \"Музыка\" 0.4", screen);
            Assert.Contains("toggle VibrationToggle \"Вибрация геймпада\" off", screen);
        }

        [Fact]
        public void Help_opens_the_controls_screen_and_cancel_goes_back()
        {
            Play.Start();
            var screen = Play.Run("wait 10\npress h\nscreen");
            Assert.Contains("[leftStick] [space] [e]", screen);
            Assert.DoesNotContain("PlayButton", screen);
            // Escape leaves the help screen and puts focus back on Play.
            Assert.Contains("> button PlayButton", Play.Run("press escape\nwait 1\nscreen"));
        }

        [Fact]
        public void Input_prompts_show_the_current_device()
        {
            Play.Start();
            Assert.Contains("[e]", Play.Run("wait 10\nclick Играть\nscreen"));
            // After gamepad input, the same prompt switches from the key name to the gamepad
            // button name.
            Assert.Contains("[buttonWest]", Play.Run("hold pad dpad/up\nwait 2\nscreen"));
        }
    }
}
