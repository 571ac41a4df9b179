/*
 * Shows an end-of-run summary with the run depth, the all-time depth and the collected resources,
 * and on closing moves all inventory into storage. Show fills the texts, rebuilds the resource
 * rows from a hidden template, blocks player input on first open and registers keyboard
 * navigation. Hide undoes those steps, then transfers the items. Two fields remember the
 * input-block state from before Show, so it is restored once, by Hide or OnDestroy.
 */
using System.Collections.Generic;
using Core.Foundation;
using Core.Infrastructure.Foundation;
using GamePlay;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class MineRunSummaryWindow : MonoBehaviour
{
    [SerializeField] private GameObject window;
    [SerializeField] private TMP_Text runDepthValue;
    [SerializeField] private TMP_Text maxDepthValue;
    [SerializeField] private GameObject newRecordBadge;
    [SerializeField] private Transform resourcesRoot;
    [SerializeField] private UIScope resourceTemplate;
    [SerializeField] private GameObject emptyState;
    [SerializeField] private Button closeButton;
    [SerializeField] private Button secondaryCloseButton;
    [SerializeField] private TMP_Text textCloseButton;


    /// <summary>
    /// The label from the scene, read in Awake, is used again when a run collected nothing.
    /// </summary>
    private string closeButtonLabel;
    private bool inputWasBlocked;
    /// <summary>
    /// Set when the prior block state was recorded, so RestoreInputState acts only once per
    /// capture.
    /// </summary>
    private bool inputBlockCaptured;

    public bool IsVisible => window.activeSelf;

    private void Awake()
    {
        resourceTemplate.gameObject.SetActive(false);
        closeButtonLabel = textCloseButton.text;

        closeButton.onClick.AddListener(Hide);
        secondaryCloseButton.onClick.AddListener(Hide);

        window.SetActive(false);
    }

    private void OnDestroy()
    {
        closeButton.onClick.RemoveListener(Hide);
        secondaryCloseButton.onClick.RemoveListener(Hide);
        UIKeyboardNavigation.Close(this);
        RestoreInputState();
    }

    public void Show(
        IReadOnlyDictionary<Item, int> collectedResources,
        int runDepth,
        int allTimeMaxDepth,
        bool isNewRecord)
    {
        // Negative depths are clamped, so -3 shows as 0.
        runDepthValue.text = $"{Mathf.Max(0, runDepth)} м";
        maxDepthValue.text = $"{Mathf.Max(0, allTimeMaxDepth)} м";

        newRecordBadge.SetActive(isNewRecord);
        // Counts every entry, including ones RebuildResources later skips as null or non-positive.
        if(collectedResources.Count > 0)
            textCloseButton.text = "ПЕРЕМЕСТИТЬ НА СКЛАД";
        else
            textCloseButton.text = closeButtonLabel;
        RebuildResources(collectedResources);

        // A repeat Show while visible would otherwise record the already-blocked state as the
        // original and leave input blocked after Hide.
        if (!window.activeSelf)
        {
            CaptureAndBlockInput();
        }

        window.SetActive(true);
        UIKeyboardNavigation.Open(this, window, Hide, closeButton);
    }

    public void Hide()
    {
        // Keeps the transfer and the input restore to one run per open, even if both buttons or
        // keyboard close fire.
        if (!window.activeSelf)
        {
            return;
        }

        UIKeyboardNavigation.Close(this);
        window.SetActive(false);
        RestoreInputState();
        SingletonMono<Inventory>.I.TransferAllTo(SingletonMono<Storage>.I);
    }

    private readonly List<GameObject> resourceRows = new();

    private void RebuildResources(IReadOnlyDictionary<Item, int> collectedResources)
    {
        // Old rows go first so repeated Show calls don't duplicate them.
        ClearResources();

        foreach (var resource in collectedResources)
        {
            if (resource.Key == null || resource.Value <= 0)
            {
                continue;
            }

            var row = Instantiate(resourceTemplate, resourcesRoot);
            row.gameObject.SetActive(true);

            row.Image("Icon").sprite = resource.Key.Icon;

            row.Text("Name").text = resource.Key.Title;
            row.Text("Count").text = $"x{resource.Value}";

            resourceRows.Add(row.gameObject);
        }
        
        // Uses rows actually built, so entries that all have zero counts still show the empty
        // state.
        emptyState.SetActive(resourceRows.Count == 0);
    }

    private void ClearResources()
    {
        for (int i = 0; i < resourceRows.Count; i++)
        {
            // Destroy takes effect later, so the row is hidden at once to keep it out of the
            // current frame.
            resourceRows[i].SetActive(false);
            Destroy(resourceRows[i]);
        }

        resourceRows.Clear();
    }

    private void CaptureAndBlockInput()
    {
        if (Singleton<PlayerInputController>.I == null)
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
        if (!inputBlockCaptured || Singleton<PlayerInputController>.I == null)
        {
            return;
        }

        // Restores the earlier value rather than false, so a block set elsewhere stays in place.
        Singleton<PlayerInputController>.I.SetBlockInput(inputWasBlocked);
        inputBlockCaptured = false;
    }
}
