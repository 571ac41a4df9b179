/*
 * Shows one line of dialogue at a time in a panel with a typewriter reveal, blocking player input
 * until the line is confirmed. Say runs the whole exchange: it sets the actor's name and avatar,
 * reveals the text with throttled typing sounds, and lets a confirm press skip the reveal. It then
 * waits for a confirm press and release before hiding the panel and restoring the earlier
 * input-block state. A dismiss request from keyboard navigation or DismissCurrent cuts this short
 * at the next check and briefly suppresses new dialogue. A change of input icons re-renders the
 * line currently on screen.
 */
using System;
using Core.Infrastructure.Foundation;
using Cysharp.Threading.Tasks;
using Febucci.TextAnimatorForUnity;
using GamePlay;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class DialogueService : Singleton<DialogueService>
{
    /// <summary>
    /// Raised with the actor and true when a reveal starts, and with false when it finishes or the
    /// dialogue ends; each change is reported once.
    /// </summary>
    public static event Action<Actor, bool> ActorSpeakingChanged;

    [Header("UI")]
    [SerializeField] private GameObject dialoguePanel;
    [SerializeField] private TMP_Text actorName;
    [SerializeField] private TypewriterComponent typewriter;
    [SerializeField] private TMP_Text dialogueText;
    [SerializeField] private Image avatar;

    [Header("Avatars")]
    [SerializeField] private Sprite oaklingAvatar;
    [SerializeField] private Sprite longbeardAvatar;
    [SerializeField] private Sprite lumberjackAvatar;
    [SerializeField] private Sprite knightAvatar;
    [SerializeField] private Sprite horseAvatar;
    [SerializeField] private Sprite horse1Avatar;
    [SerializeField] private Sprite peasantAvatar;

    [Header("Typewriter Sound")]
    [SerializeField, Min(0f)] private float minTypeSoundDelay = 0.07f;
    [SerializeField, Range(0f, 1f)] private float typeSoundVolume = 0.5f;
    /// <summary>
    /// Starts negative so the first revealed character of each line always plays a sound.
    /// </summary>
    private float lastTypeSoundTime = -1f;
    private bool dismissRequested;
    /// <summary>
    /// Unscaled time before which Say returns at once without showing anything.
    /// </summary>
    private float suppressDialogueUntil;
    /// <summary>
    /// Unformatted text of the line on screen, or null when none is shown, so icon changes can
    /// re-run prompt formatting.
    /// </summary>
    private string dialogueSourceText;

    private void OnEnable()
    {
        InputIconService.IconsChanged += OnInputIconsChanged;
    }

    private void OnDisable()
    {
        InputIconService.IconsChanged -= OnInputIconsChanged;
    }

    public async UniTask Say(Actor who, string text)
    {
        // A Say arriving within 0.15 seconds of a dismissal is dropped, so the input that closed
        // one line does not open the next.
        if (Time.unscaledTime < suppressDialogueUntil)
            return;

        var playerInput = PlayerInputController.I;
        // Remembers whether input was already blocked, so the finally block restores that state
        // instead of always unblocking.
        bool inputWasBlocked = playerInput != null && playerInput.IsInputBlocked;
        if (playerInput != null)
            playerInput.SetBlockInput(true);
        dismissRequested = false;
        dialogueSourceText = text ?? string.Empty;
        dialogueText.text = string.Empty;
        // The old text is cleared and the mesh rebuilt before the panel appears, so the previous
        // line does not flash.
        dialogueText.ForceMeshUpdate();

        dialoguePanel.SetActive(true);
        UIKeyboardNavigation.Open(this, dialoguePanel, RequestDismiss);
        SetActor(who);

        bool textShowed = false;
        bool skippedByInput = false;
        bool actorIsSpeaking = false;

        lastTypeSoundTime = -1f;

        // Deduplicates changes so the event fires only on real transitions. For the Oakling actor,
        // the main character's talking state follows as well.
        void SetActorSpeaking(bool speaking)
        {
            if (actorIsSpeaking == speaking)
                return;

            actorIsSpeaking = speaking;
            ActorSpeakingChanged?.Invoke(who, speaking);
            if (who == Actor.Oakling)
                CharacterMain.I?.SetTalking(speaking);
        }

        void OnTextShowed() { textShowed = true; SetActorSpeaking(false); }
        typewriter.onTextShowed.AddListener(OnTextShowed);
        typewriter.onCharacterVisible.AddListener(OnCharacterVisible);
        SetActorSpeaking(true);

        try
        {
            // The sprite asset is set before formatting, so icon tags in the text resolve against
            // the current input's icons.
            ApplyCurrentInputSpriteAsset();
            typewriter.ShowText(InputPromptFormatter.Format(dialogueSourceText));
            while (!textShowed)
            {
                if (dismissRequested)
                    return;

                // A confirm press during the reveal skips to the full text rather than closing the
                // line.
                if (InputS.ConsumeConfirmPressed())
                {
                    SoundManager.I.PlaySound(SoundID.UIConfirm);
                    skippedByInput = true;
                    typewriter.SkipTypewriter();
                }

                await UniTask.Yield(destroyCancellationToken);
            }

            if (dismissRequested) return;
            // After a skip the confirm may still be held, so its release is awaited first;
            // otherwise the same press would close the line at once.
            if (skippedByInput) await WaitForConfirmRelease();
            await WaitForConfirmPress();
            if (dismissRequested) return;
            // Waiting for the release keeps the closing press from reaching gameplay once input is
            // unblocked.
            await WaitForConfirmRelease();
        }
        finally
        {
            // Runs on completion, dismissal and cancellation, so on every exit the listeners are
            // detached, the panel is hidden and input is restored.
            SetActorSpeaking(false);
            if (typewriter != null)
            {
                typewriter.onTextShowed.RemoveListener(OnTextShowed);
                typewriter.onCharacterVisible.RemoveListener(OnCharacterVisible);
            }
            if (dialoguePanel != null)
                dialoguePanel.SetActive(false);
            UIKeyboardNavigation.Close(this);
            if (dialogueText != null)
            {
                dialogueText.text = string.Empty;
                dialogueText.ForceMeshUpdate();
            }
            dialogueSourceText = null;
            if (playerInput != null)
                playerInput.SetBlockInput(inputWasBlocked);
        }
    }

    public void DismissCurrent()
    {
        if (dialoguePanel == null || !dialoguePanel.activeSelf)
            return;

        RequestDismiss();
    }

    private void OnCharacterVisible(Febucci.TextAnimatorCore.Text.CharacterData character)
    {
        // Throttles typing sounds: with the 0.07-second minimum, a character revealed 0.05 seconds
        // after the last sound is silent, while one revealed 0.08 seconds after plays.
        if (Time.unscaledTime - lastTypeSoundTime <= minTypeSoundDelay)
            return;

        SoundManager.I.PlayDialogueSound(SoundID.DialogueType, typeSoundVolume);
        lastTypeSoundTime = Time.unscaledTime;
    }

    private void OnInputIconsChanged()
    {
        // Does nothing while no line is shown, since dialogueSourceText is null outside Say.
        if (string.IsNullOrEmpty(dialogueSourceText) || dialogueText == null || typewriter == null)
            return;

        ApplyCurrentInputSpriteAsset();
        typewriter.TextAnimator.SwapText(InputPromptFormatter.Format(dialogueSourceText));
    }

    private void ApplyCurrentInputSpriteAsset()
    {
        if (dialogueText == null || InputIconService.I == null)
            return;

        dialogueText.spriteAsset = InputIconService.I.CurrentSpriteAsset;
    }

    private async UniTask WaitForConfirmPress()
    {
        await UniTask.WaitUntil(
            () => dismissRequested || InputS.ConsumeConfirmPressed(),
            cancellationToken: destroyCancellationToken);

        if (dismissRequested)
            return;

        SoundManager.I.PlaySound(SoundID.UIConfirm);
    }

    private async UniTask WaitForConfirmRelease()
    {
        await UniTask.WaitUntil(
            () => dismissRequested || !InputS.IsConfirmInputActive(),
            cancellationToken: destroyCancellationToken);
    }

    private void RequestDismiss()
    {
        dismissRequested = true;
        // Opens the 0.15-second window that Say checks on entry.
        suppressDialogueUntil = Time.unscaledTime + 0.15f;
        UIKeyboardNavigation.Close(this);
    }

    private void SetActor(Actor actor)
    {
        // Actors not listed here leave the previous name and avatar in place.
        switch (actor)
        {
            case Actor.Oakling:
                actorName.text = "Малодуб";
                avatar.sprite = oaklingAvatar;
                break;
            case Actor.Longbeard:
                actorName.text = "Бродач";
                avatar.sprite = longbeardAvatar;
                break;
            case Actor.Horse:
                actorName.text = "Конь";
                avatar.sprite = horseAvatar;
                break;
            case Actor.Lumberjack:
                actorName.text = "Лесоруб";
                avatar.sprite = lumberjackAvatar;
                break;
            case Actor.Knight:
                actorName.text = "Рыцарь";
                avatar.sprite = knightAvatar;
                break;
            case Actor.Horse1:
                actorName.text = "Лошадь";
                avatar.sprite = horse1Avatar;
                break;
            case Actor.Peasant:
                actorName.text = "Кривозубый крестьянин";
                avatar.sprite = peasantAvatar;
                break;
        }
    }
}
