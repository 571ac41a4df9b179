/*
 * Shows one modal offer window for a craft order: either a customer request that can be accepted,
 * rejected or dismissed, or a story order that can only be accepted and is awaited as a task. Both
 * public entry points lead to ShowOffer, which stores the callbacks, fills the labels and blocks
 * player input. Accept, Reject and Dismiss copy their callback, call Hide to clear state and
 * restore input, then invoke it.
 */
using System;
using Core.Infrastructure.Foundation;
using Cysharp.Threading.Tasks;
using GamePlay;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public sealed class RegularOrderOfferUI : Singleton<RegularOrderOfferUI>
{
    [Header("Root")]
    [SerializeField] private GameObject window;

    [Header("Order")]
    [SerializeField] private TMP_Text title;
    [SerializeField] private Image icon;
    [SerializeField] private TMP_Text amount;
    [SerializeField] private TMP_Text reward;

    [Header("Actions")]
    [SerializeField] private Button acceptButton;
    [SerializeField] private Button rejectButton;

    /// <summary>
    /// Null for story orders, so Reject, Dismiss and CloseFor do nothing for them.
    /// </summary>
    private CustomerOrderRequest _request;
    private Func<bool> _accept;
    private Action _accepted;
    private Action _reject;
    private Action _dismiss;
    /// <summary>
    /// Input block state saved from before the window opened; _inputBlockCaptured marks that a
    /// value is saved, so restore runs once per capture.
    /// </summary>
    private bool _inputWasBlocked;
    private bool _inputBlockCaptured;

    public bool IsVisible => window != null && window.activeSelf;

    protected override void Awake()
    {
        base.Awake();
        acceptButton.onClick.AddListener(Accept);
        rejectButton.onClick.AddListener(Reject);
        window.SetActive(false);
    }

    protected override void OnDestroy()
    {
        if (acceptButton != null)
        {
            acceptButton.onClick.RemoveListener(Accept);
        }

        if (rejectButton != null)
        {
            rejectButton.onClick.RemoveListener(Reject);
        }

        UIKeyboardNavigation.Close(this);
        RestoreInputState();
        base.OnDestroy();
    }

    public void Show(
        CustomerOrderRequest request,
        Func<bool> accept,
        Action reject,
        Action dismiss)
    {
        if (request == null || request.Order == null)
        {
            return;
        }

        Show(request.Order, request, accept, null, reject, dismiss, true);
    }

    public UniTask ShowStoryOrder(CraftOrder order)
    {
        if (order == null)
        {
            return UniTask.CompletedTask;
        }

        UniTaskCompletionSource accepted = new UniTaskCompletionSource();
        // Accept always succeeds and completes the returned task; with rejection disabled and no
        // request, the task completes only through Accept.
        Show(order, null, () => true, () => accepted.TrySetResult(), null, null, false);
        return accepted.Task;
    }

    private void Show(
        CraftOrder order,
        CustomerOrderRequest request,
        Func<bool> accept,
        Action accepted,
        Action reject,
        Action dismiss,
        bool canReject)
    {
        string details = $"Количество: {order.Amount}";
        string rewardDetails = $"{order.MoneyReward}";

        ShowOffer(
            order.Title,
            order.Result != null ? order.Result.Icon : null,
            details,
            rewardDetails,
            request,
            accept,
            accepted,
            reject,
            dismiss,
            canReject);
    }

    private void ShowOffer(
        string orderTitle,
        Sprite orderIcon,
        string orderDetails,
        string rewardDetails,
        CustomerOrderRequest request,
        Func<bool> accept,
        Action accepted,
        Action reject,
        Action dismiss,
        bool canReject)
    {
        // A visible offer is closed before its state is replaced: a customer offer is dismissed, a
        // story offer is accepted so its awaiting task still completes.
        if (IsVisible)
        {
            if (_request != null)
            {
                Dismiss();
            }
            else
            {
                Accept();
            }
        }

        _request = request;
        _accept = accept;
        _accepted = accepted;
        _reject = reject;
        _dismiss = dismiss;
        title.text = orderTitle;
        amount.text = orderDetails;
        reward.text = rewardDetails;
        icon.sprite = orderIcon;
        // The icon is hidden when the order has no result sprite.
        icon.enabled = icon.sprite != null;
        rejectButton.interactable = canReject;

        CaptureAndBlockInput();
        window.SetActive(true);
        // Story offers pass IgnoreDismiss, so keyboard navigation cannot close them.
        UIKeyboardNavigation.Open(this, window, canReject ? Dismiss : IgnoreDismiss, acceptButton, true);
    }

    public void CloseFor(CustomerOrderRequest request)
    {
        // Only the request currently shown is closed; any other request is ignored.
        if (_request != request)
        {
            return;
        }

        Dismiss();
    }

    private void Accept()
    {
        // If the accept check fails, the offer stays open with its callbacks intact.
        if (_accept == null || !_accept())
        {
            return;
        }

        // Copied because Hide clears the field; invoked after hiding, so anything it opens starts
        // from a closed window.
        Action acceptedCallback = _accepted;
        Hide();
        acceptedCallback?.Invoke();
    }

    private void Reject()
    {
        if (_request == null)
        {
            return;
        }

        Action callback = _reject;
        Hide();
        callback?.Invoke();
    }

    private void Dismiss()
    {
        if (_request == null)
        {
            return;
        }

        Action dismissCallback = _dismiss;
        Hide();
        dismissCallback?.Invoke();
    }

    private void Hide()
    {
        UIKeyboardNavigation.Close(this);
        if (window != null)
        {
            window.SetActive(false);
        }

        _request = null;
        _accept = null;
        _accepted = null;
        _reject = null;
        _dismiss = null;
        RestoreInputState();
    }

    private static void IgnoreDismiss()
    {
    }

    private void CaptureAndBlockInput()
    {
        // A second capture is skipped so it cannot overwrite the saved pre-window state.
        if (_inputBlockCaptured || PlayerInputController.I == null)
        {
            return;
        }

        _inputWasBlocked = PlayerInputController.I.IsInputBlocked;
        _inputBlockCaptured = true;
        CharacterActions.I?.Stop();
        PlayerInputController.I.SetBlockInput(true, true);
    }

    private void RestoreInputState()
    {
        if (!_inputBlockCaptured)
        {
            return;
        }

        if (PlayerInputController.I != null)
        {
            // Returns to the earlier state rather than simply unblocking, so a block set before
            // the window opened is kept.
            PlayerInputController.I.SetBlockInput(_inputWasBlocked, true);
        }

        _inputBlockCaptured = false;
    }
}
