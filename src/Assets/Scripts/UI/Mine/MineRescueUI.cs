/*
 * Offers an SOS rescue while the player is in the mine. Show and Hide toggle the SOS button, and
 * that button opens a confirmation window that blocks player input and takes over keyboard
 * navigation. Confirming runs Rescue without awaiting it: the screen fades to black,
 * GameModeController moves the player to rescuePoint, the screen fades back and a short dialogue
 * plays. Input blocking is captured once and restored once, so the block state found before the
 * window opened is put back rather than simply cleared. While rescueInProgress is set, Show and
 * the window actions ignore calls and Hide leaves input blocked.
 */
using Core;
using Core.Foundation;
using Core.Infrastructure.Foundation;
using Cysharp.Threading.Tasks;
using GamePlay;
using UnityEngine;
using UnityEngine.UI;

public sealed class MineRescueUI : MonoBehaviour
{
    [Header("UI")]
    [SerializeField] private GameObject sosButtonRoot;
    [SerializeField] private Button sosButton;
    [SerializeField] private GameObject confirmationWindow;
    [SerializeField] private Button confirmButton;
    [SerializeField] private Button cancelButton;

    [Header("Rescue")]
    [SerializeField] private Transform rescuePoint;
    [SerializeField, Min(0f)] private float fadeDuration = 0.8f;

    /// <summary>
    /// Block state of the player input controller at capture time. RestoreInputState puts this
    /// value back.
    /// </summary>
    private bool inputWasBlocked;
    /// <summary>
    /// True between a capture and its restore. It stops a second capture from overwriting
    /// inputWasBlocked with the already-blocked state.
    /// </summary>
    private bool inputBlockCaptured;
    private bool rescueInProgress;

    private void Awake()
    {
        sosButton.onClick.AddListener(TryOpenConfirmation);
        confirmButton.onClick.AddListener(ConfirmRescue);
        cancelButton.onClick.AddListener(CloseConfirmation);

        confirmationWindow.SetActive(false);
        sosButtonRoot.SetActive(false);
    }

    private void OnDestroy()
    {
        if (sosButton != null)
        {
            sosButton.onClick.RemoveListener(TryOpenConfirmation);
        }

        if (confirmButton != null)
        {
            confirmButton.onClick.RemoveListener(ConfirmRescue);
        }

        if (cancelButton != null)
        {
            cancelButton.onClick.RemoveListener(CloseConfirmation);
        }

        // Releases navigation and input in case the object is destroyed while the window or a
        // rescue is open.
        UIKeyboardNavigation.Close(this);
        RestoreInputState();
    }

    public void Show()
    {
        if (rescueInProgress)
        {
            return;
        }

        sosButtonRoot.SetActive(true);
    }

    public void Hide()
    {
        sosButtonRoot.SetActive(false);
        confirmationWindow.SetActive(false);
        UIKeyboardNavigation.Close(this);

        // During a rescue, the finally block in Rescue restores input, so Hide leaves input
        // blocked here.
        if (!rescueInProgress)
        {
            RestoreInputState();
        }
    }

    public void TryOpenConfirmation()
    {
        if (rescueInProgress || SingletonMono<GameModeController>.I.Area.State != AreaMode.Mine)
        {
            return;
        }

        CaptureAndBlockInput();
        confirmationWindow.SetActive(true);
        UIKeyboardNavigation.Open(this, confirmationWindow, CloseConfirmation, cancelButton);
    }

    private void CloseConfirmation()
    {
        if (rescueInProgress)
        {
            return;
        }

        UIKeyboardNavigation.Close(this);
        confirmationWindow.SetActive(false);
        RestoreInputState();
    }

    private void ConfirmRescue()
    {
        if (rescueInProgress)
        {
            return;
        }

        Singleton<SoundManager>.I?.PlaySound(SoundID.UIConfirm);
        // Forget starts the rescue without awaiting it, so the click handler returns at once.
        Rescue().Forget();
    }

    private async UniTaskVoid Rescue()
    {
        // Set before the first await, so confirm clicks made during the fade return early.
        rescueInProgress = true;
        UIKeyboardNavigation.Close(this);
        confirmationWindow.SetActive(false);
        sosButtonRoot.SetActive(false);

        try
        {
            if (UIFade.I != null)
            {
                await UIFade.I.FadeToBlack(fadeDuration);
            }

            // RescueFromMine is only called when the controller exists. A missing controller
            // counts as a failed rescue.
            bool rescued = SingletonMono<GameModeController>.I != null
                && SingletonMono<GameModeController>.I.RescueFromMine(rescuePoint);

            Singleton<CharacterActions>.I.TurnRight();
            // An early return still runs the finally block. That block fades back in only while
            // the area is still Mine, and otherwise the screen stays black.
            if (!rescued)
            {
                return;
            }

            if (UIFade.I != null)
            {
                await UIFade.I.FadeFromBlack(fadeDuration);
            }

            if (Singleton<DialogueService>.I != null)
            {
                await Singleton<DialogueService>.I.Say(
                    Actor.Longbeard,
                    "<shake>Малодуб!</shake> Это последний раз, когда я вытаскиваю тебя из шахты.");

                await Singleton<DialogueService>.I.Say(
                    Actor.Oakling,
                    "Ты это и в прошлый раз говорил?");

                await Singleton<DialogueService>.I.Say(
                    Actor.Longbeard,
                    "В прошлый раз был последний предупредительный. Этот — последний окончательный.");

                await Singleton<DialogueService>.I.Say(
                    Actor.Oakling,
                    "А следующий?");

                await Singleton<DialogueService>.I.Say(
                    Actor.Longbeard,
                    "Следующий вычту из зарплаты. Если к тому времени заведём зарплату.");
            }
        }
        finally
        {
            // Runs after success, after an early return, or when an exception is thrown, so the
            // flag and the input block are released in each case.
            rescueInProgress = false;
            RestoreInputState();

            // This also runs after a successful rescue, so the SOS button comes back whenever the
            // player ends up in the mine.
            if (UIFade.I != null
                && SingletonMono<GameModeController>.I != null
                && SingletonMono<GameModeController>.I.Area.State == AreaMode.Mine)
            {
                await UIFade.I.FadeFromBlack(fadeDuration);
                sosButtonRoot.SetActive(true);
            }
        }
    }

    private void CaptureAndBlockInput()
    {
        // If input is already captured, the first saved state is kept. If there is no input
        // controller, nothing is captured, and RestoreInputState then does nothing either.
        if (inputBlockCaptured || Singleton<PlayerInputController>.I == null)
        {
            return;
        }

        inputWasBlocked = Singleton<PlayerInputController>.I.IsInputBlocked;
        inputBlockCaptured = true;

        Singleton<CharacterActions>.I?.Stop();
        Singleton<PlayerInputController>.I.SetBlockInput(true);
    }

    private void RestoreInputState()
    {
        if (!inputBlockCaptured)
        {
            return;
        }

        if (Singleton<PlayerInputController>.I != null)
        {
            // Restores the saved state instead of unblocking, so a block set elsewhere before the
            // window opened stays in place.
            Singleton<PlayerInputController>.I.SetBlockInput(inputWasBlocked);
        }

        inputBlockCaptured = false;
    }
}
