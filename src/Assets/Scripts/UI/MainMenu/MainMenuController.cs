/*
 * Runs the main menu. Awake wires the three buttons, and Start puts selection on the play button
 * so keyboard or gamepad navigation has a starting point. The main panel is swapped with the
 * settings or controls menu, and focus returns to play when either one closes. Pressing play sets
 * isStartingGame, shows the gamepad image and starts a five-second realtime wait, and in that time
 * Update lets a confirm or cancel press skip the wait. LoadGame clears the flag before it loads
 * the level, so whichever comes first, the timer or the press, loads the scene and the other
 * returns early.
 */
using Core.Infrastructure.Foundation;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public sealed class MainMenuController : MonoBehaviour
{
    /// <summary>
    /// Seconds of unscaled time that the gamepad image stays up before the level loads by itself.
    /// </summary>
    private const float GamePadDisplayDuration = 5f;

    [SerializeField] private GameObject mainPanel;
    [SerializeField] private Button playButton;
    [SerializeField] private Button settingsButton;
    [SerializeField] private Button quitButton;
    [SerializeField] private AudioSettingsMenu audioSettings;
    [SerializeField] private GameObject gamePad;
    [SerializeField] private ControlsMenu controlsMenu;

    private bool isStartingGame;
    /// <summary>
    /// Frame on which Play ran. Update ignores input on that frame, so a confirm press registered
    /// on the same frame is not taken as a skip.
    /// </summary>
    private int gamePadShownFrame;

    private void Awake()
    {
        playButton.onClick.AddListener(Play);
        settingsButton.onClick.AddListener(OpenSettings);
        quitButton.onClick.AddListener(Quit);

        audioSettings.gameObject.SetActive(false);
        mainPanel.SetActive(true);
        gamePad.SetActive(false);
    }

    private void Start()
    {
        OpenMainNavigation();
        Singleton<SoundManager>.I.PlayMusic(SoundID.MusicMainMenu, 2f, true);
    }

    private void OnDestroy()
    {
        playButton.onClick.RemoveListener(Play);
        settingsButton.onClick.RemoveListener(OpenSettings);
        quitButton.onClick.RemoveListener(Quit);
    }

    private void Update()
    {
        if (!isStartingGame)
        {
            // Help opens the controls menu only while the main panel is up, not over the settings
            // or controls menus.
            if (mainPanel.activeSelf && InputS.ConsumeHelpPressed())
            {
                OpenControls();
            }

            return;
        }

        if (Time.frameCount == gamePadShownFrame)
        {
            return;
        }

        // Because of short-circuit evaluation, a cancel press is only consumed when no confirm
        // press was.
        if (!InputS.ConsumeConfirmPressed() && !InputS.ConsumeCancelPressed())
        {
            return;
        }

        Singleton<SoundManager>.I.PlaySound(SoundID.UISelect, 0.5f);
        LoadGame();
    }

    private void Play()
    {
        if (isStartingGame)
        {
            return;
        }

        // Falls back to a child named GamePad under the main panel when the serialized reference
        // is unassigned.
        if (gamePad == null)
        {
            gamePad = mainPanel.transform.Find("GamePad").gameObject;
        }

        isStartingGame = true;
        gamePadShownFrame = Time.frameCount;
        EventSystem.current?.SetSelectedGameObject(null);
        gamePad.SetActive(true);
        StartCoroutine(LoadGameAfterDelay());
    }

    private System.Collections.IEnumerator LoadGameAfterDelay()
    {
        yield return new WaitForSecondsRealtime(GamePadDisplayDuration);

        LoadGame();
    }

    private void LoadGame()
    {
        // Whichever of the timer and the skip press arrives second returns here. The first one
        // cleared the flag, so only one scene load is requested.
        if (!isStartingGame)
        {
            return;
        }

        isStartingGame = false;
        Singleton<SceneFlow>.I.LoadScene(GameScene.LevelGame);
    }

    private void OpenSettings()
    {
        mainPanel.SetActive(false);
        audioSettings.Show(CloseSettings);
    }

    private void CloseSettings()
    {
        audioSettings.Hide();
        mainPanel.SetActive(true);
        OpenMainNavigation();
    }

    private void OpenControls()
    {
        mainPanel.SetActive(false);
        controlsMenu.Show(CloseControls);
    }

    private void CloseControls()
    {
        controlsMenu.Hide();
        mainPanel.SetActive(true);
        OpenMainNavigation();
    }

    private void OpenMainNavigation()
    {
        EventSystem.current?.SetSelectedGameObject(playButton.gameObject);
    }

    private static void Quit()
    {
        PlayerPrefs.Save();
        Application.Quit();
    }
}
