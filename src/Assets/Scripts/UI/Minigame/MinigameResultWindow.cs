/*
 * Singleton window that shows how a forge minigame turned out: the item title and icon, the
 * quality tier with its percent, the best percent with a new-record badge, and one row per stat
 * cloned from a hidden template. Show registers the score with MinigameRecordStore, so each call
 * can write a new best. Show then keeps the continue button disabled until the delay has passed
 * and the confirm input is no longer held, so a held confirm press cannot close the window at
 * once. Hide destroys the stat rows and invokes the stored close callback once.
 */
using System;
using System.Collections.Generic;
using Core.Infrastructure.Foundation;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public sealed class MinigameResultWindow : Singleton<MinigameResultWindow>
{
    [SerializeField] private GameObject window;
    [SerializeField] private Image resultIcon;
    [SerializeField] private TMP_Text resultTitle;
    [SerializeField] private TMP_Text qualityText;
    [SerializeField] private TMP_Text recordText;
    [SerializeField] private GameObject newRecordBadge;
    [SerializeField] private Transform statsRoot;
    [SerializeField] private UIScope statTemplate;
    [SerializeField] private Button continueButton;
    [SerializeField, Min(0f)] private float continueUnlockDelay = 0.5f;

    /// <summary>
    /// Clones made by RebuildStats, tracked so that ClearStats can destroy them on Hide or on the
    /// next Show.
    /// </summary>
    private readonly List<GameObject> statRows = new();

    private Action onClosed;
    /// <summary>
    /// True from Show until the delay has passed and confirm is released. While it is set, Update
    /// ignores confirm and cancel.
    /// </summary>
    private bool waitingForSubmitKeyRelease;
    /// <summary>
    /// Measured in unscaled time, so a time scale of zero does not keep the button locked.
    /// </summary>
    private float continueUnlockTime;

    public bool IsVisible => window != null && window.activeSelf;

    protected override void Awake()
    {
        base.Awake();

        if (statTemplate != null)
            statTemplate.gameObject.SetActive(false);

        if (continueButton != null)
            continueButton.onClick.AddListener(Hide);

        if (window != null)
            window.SetActive(false);
    }

    private void Update()
    {
        if (!IsVisible)
        {
            return;
        }

        if (waitingForSubmitKeyRelease)
        {
            if (Time.unscaledTime >= continueUnlockTime && !InputS.IsConfirmInputActive())
            {
                waitingForSubmitKeyRelease = false;
                continueButton.interactable = true;
                UIKeyboardNavigation.Refresh(this, continueButton);
            }

            return;
        }

        // Once the window is unlocked, either confirm or cancel closes it, just like the continue
        // button.
        if (InputS.WasConfirmPressed() || InputS.WasCancelPressed())
        {
            Hide();
        }
    }

    protected override void OnDestroy()
    {
        if (continueButton != null)
            continueButton.onClick.RemoveListener(Hide);

        UIKeyboardNavigation.Close(this);
        onClosed = null;

        base.OnDestroy();
    }

    public void Show(MinigameResultData data, Action closedCallback)
    {
        if (data == null || window == null)
        {
            return;
        }

        // Hiding a visible window first runs its old callback, before the new callback is stored.
        if (IsVisible)
        {
            Hide();
        }

        // Registering the same score twice shows no badge the second time, because the percent
        // only equals the stored best and does not beat it.
        var record = MinigameRecordStore.Register(
            data.MinigameType, data.QualityScore);
        var qualityTier = CraftQualityUtility.FromScore(data.QualityScore);

        resultTitle.text = data.ResultItem != null
            ? data.ResultItem.Title
            : "ИЗДЕЛИЕ ГОТОВО";

        resultIcon.sprite = data.ResultItem != null
            ? data.ResultItem.Icon
            : null;
        resultIcon.enabled = resultIcon.sprite != null;

        // The tier name and current percent sit inside a rich-text color tag whose color comes
        // from CraftQualityUtility.
        qualityText.text =
            "КАЧЕСТВО  <color=" + CraftQualityUtility.GetColor(qualityTier) + ">" +
            CraftQualityUtility.GetDisplayName(qualityTier) +
            " — " + record.CurrentPercent + "%</color>";
        recordText.text = "РЕКОРД  " + record.BestPercent + "%";
        newRecordBadge.SetActive(record.IsNewRecord);

        RebuildStats(data.Stats);

        onClosed = closedCallback;
        waitingForSubmitKeyRelease = true;
        continueUnlockTime = Time.unscaledTime + continueUnlockDelay;
        continueButton.interactable = false;

        window.SetActive(true);
        UIKeyboardNavigation.Open(this, window, Hide, null, false);
    }

    public void Hide()
    {
        if (!IsVisible)
        {
            return;
        }

        UIKeyboardNavigation.Close(this);
        window.SetActive(false);
        waitingForSubmitKeyRelease = false;
        ClearStats();

        // The callback is cleared before it is invoked, so a callback that calls Show keeps its
        // new callback, and a second Hide cannot rerun the old one.
        var closed = onClosed;
        onClosed = null;
        closed?.Invoke();
    }

    private void RebuildStats(IReadOnlyList<MinigameResultStat> stats)
    {
        ClearStats();

        // When stats comes through MinigameResultData it is never null.
        for (int i = 0; i < stats.Count; i++)
        {
            var row = Instantiate(statTemplate, statsRoot);
            row.gameObject.SetActive(true);
            row.Text("Name").text = stats[i].Label;
            row.Text("Value").text = stats[i].Value;
            statRows.Add(row.gameObject);
        }
    }

    private void ClearStats()
    {
        for (int i = 0; i < statRows.Count; i++)
        {
            // Unity's null check skips rows that were already destroyed, for example together with
            // their parent.
            if (statRows[i] != null)
            {
                Destroy(statRows[i]);
            }
        }

        statRows.Clear();
    }
}
