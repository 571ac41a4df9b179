/*
 * Shows a crafting window for one client at a time. Open stores the client, blocks player input,
 * builds one row per recipe from a template and selects the first row. Each selection change,
 * whether from a click, vertical navigation or a storage change, redraws the ingredient preview
 * against stored amounts and asks the client whether the recipe can start. Confirming calls the
 * client's TryStart; on success the window hides and OnCraftStarted is reported, while closing
 * reports OnCraftUIClosed instead. Hiding destroys the generated rows and restores the input-block
 * state that was captured when the window opened.
 */
using System;
using System.Collections.Generic;
using Core.Infrastructure.Foundation;
using GamePlay;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class CraftUI : Singleton<CraftUI>
{
    [Header("Root")]
    [SerializeField] private GameObject window;
    [SerializeField] private Button closeButton;
    [SerializeField] private TMP_Text windowTitle;
    [SerializeField] private TMP_Text windowSubtitle;

    [Header("Recipes")]
    [SerializeField] private Transform recipesRoot;
    [SerializeField] private UIScope recipeTemplate;

    [Header("Preview")]
    [SerializeField] private TMP_Text resultTitle;
    [SerializeField] private Image resultIcon;
    [SerializeField] private Transform ingredientsRoot;
    [SerializeField] private UIScope ingredientTemplate;
    [SerializeField] private TMP_Text recipeStatusText;
    [SerializeField] private Button startButton;
    [SerializeField] private TMP_Text startButtonText;

    /// <summary>
    /// RebuildRecipes fills recipeViews and visibleRecipes together, so an index names the same
    /// recipe in both lists; selectedRecipeIndex points into them and is -1 when nothing is
    /// selected.
    /// </summary>
    private readonly List<GameObject> recipeViews = new List<GameObject>();
    private readonly List<GameObject> ingredientViews = new List<GameObject>();
    private readonly List<CraftRecipe> visibleRecipes = new List<CraftRecipe>();
    private ICraftUIClient activeClient;
    private CraftRecipe selectedRecipe;
    private int selectedRecipeIndex = -1;
    /// <summary>
    /// Holds the frame of the last Open. LateUpdate ignores confirm on that frame, so the press
    /// that opened the window does not also start a craft.
    /// </summary>
    private int openedFrame = -1;
    /// <summary>
    /// inputWasBlocked keeps the player's block state from before opening; inputBlockCaptured makes
    /// sure capture happens once and that a restore only follows a capture.
    /// </summary>
    private bool inputWasBlocked;
    private bool inputBlockCaptured;

    public bool IsOpen => activeClient != null && window.activeSelf;

    private void Start()
    {
        // The templates stay hidden, and each clone is activated on its own.
        recipeTemplate.gameObject.SetActive(false);
        ingredientTemplate.gameObject.SetActive(false);
        window.SetActive(false);

        closeButton.onClick.AddListener(Close);
        startButton.onClick.AddListener(StartSelectedRecipe);

        // Ingredient counts redraw when storage changes; RefreshSelection does nothing while no
        // client is active.
        if (Storage.I != null) Storage.I.Changed += RefreshSelection;
    }

    private void LateUpdate()
    {
        if (!IsOpen) return;

        // Positive y moves to the previous row and negative y to the next, wrapping at both ends.
        Vector2Int navigation = InputS.GetPressedNavigationDirection();
        if (navigation.y > 0) SelectAdjacentRecipe(-1);
        else if (navigation.y < 0) SelectAdjacentRecipe(1);
        UIKeyboardNavigation.KeepFocusOn(recipesRoot, GetRecipeButton(selectedRecipeIndex));

        if (Time.frameCount == openedFrame) return;
        if (InputS.ConsumeConfirmPressed()) StartSelectedRecipe();
    }

    protected override void OnDestroy()
    {
        if (Storage.I != null) Storage.I.Changed -= RefreshSelection;
        UIKeyboardNavigation.Close(this);
        RestoreInputState();

        ICraftUIClient client = activeClient;
        activeClient = null;
        client?.OnCraftUIClosed();

        base.OnDestroy();
    }

    public bool Open(ICraftUIClient client)
    {
        if (client == null) return false;
        // Opening for a different client closes the old one first, which notifies it. Reopening
        // for the same client only rebuilds the rows.
        if (activeClient != null && !ReferenceEquals(activeClient, client)) Close();

        // Input is captured only while the window is hidden, so a repeated Open does not overwrite
        // the saved state with the block this window set itself.
        if (!window.activeSelf) CaptureAndBlockInput();

        activeClient = client;
        window.SetActive(true);
        openedFrame = Time.frameCount;
        windowTitle.text = client.WindowTitle;
        windowSubtitle.text = client.WindowSubtitle;

        RebuildRecipes();
        SelectFirstRecipe();
        // Focus starts on the first recipe button, or on the close button if no usable recipe
        // exists.
        UIKeyboardNavigation.Open(this, window, Close, GetFirstRecipeButton(), true);
        return true;
    }

    public bool IsOpenFor(ICraftUIClient client)
    {
        return ReferenceEquals(activeClient, client) && window.activeSelf;
    }

    public void Refresh(ICraftUIClient client)
    {
        if (ReferenceEquals(activeClient, client)) RefreshSelection();
    }

    public void Close()
    {
        Close(null);
    }

    public void Close(ICraftUIClient client)
    {
        // A non-null client closes the window only if it is the active one. Close() passes null
        // and closes for whoever is active; with no active client it still hides the window but
        // sends no callback.
        if (client != null && !ReferenceEquals(activeClient, client)) return;

        // activeClient is cleared before the callback, so the closed client is no longer seen as
        // the active one.
        ICraftUIClient closedClient = activeClient;
        activeClient = null;
        HideWindow();
        closedClient?.OnCraftUIClosed();
    }

    private void RebuildRecipes()
    {
        ClearViews(recipeViews);
        visibleRecipes.Clear();
        if (activeClient == null) return;

        foreach (CraftRecipe recipe in activeClient.Recipes)
        {
            // Skipped recipes take no index. For example, recipes [A, null, B] give A index 0 and
            // B index 1, which keeps the indices aligned with recipeViews.
            if (recipe == null || recipe.Result == null) continue;

            UIScope view = Instantiate(recipeTemplate, recipesRoot);
            view.gameObject.SetActive(true);
            view.Image("Icon").sprite = recipe.Result.Icon;
            view.Text("Name").text = recipe.Result.Title;

            int recipeIndex = visibleRecipes.Count;
            view.Button("Button").onClick.AddListener(() => SelectRecipe(recipe, recipeIndex));
            recipeViews.Add(view.gameObject);
            visibleRecipes.Add(recipe);
        }
    }

    private void SelectFirstRecipe()
    {
        selectedRecipeIndex = visibleRecipes.Count > 0 ? 0 : -1;
        selectedRecipe = selectedRecipeIndex >= 0 ? visibleRecipes[selectedRecipeIndex] : null;
        RefreshSelection();
    }

    private void SelectRecipe(CraftRecipe recipe, int recipeIndex)
    {
        selectedRecipe = recipe;
        selectedRecipeIndex = recipeIndex;
        RefreshSelection();
        UIKeyboardNavigation.Refresh(this, GetRecipeButton(selectedRecipeIndex));
    }

    private void SelectAdjacentRecipe(int direction)
    {
        if (visibleRecipes.Count == 0) return;

        // Adding Count keeps the left side of % non-negative, because C# % keeps the sign. With 3
        // rows, index 0 and direction -1 gives (0-1+3)%3 = 2; index 2 and direction +1 gives 0.
        int nextIndex = selectedRecipeIndex < 0
            ? 0
            : (selectedRecipeIndex + direction + visibleRecipes.Count) % visibleRecipes.Count;
        SelectRecipe(visibleRecipes[nextIndex], nextIndex);
    }

    private void RefreshSelection()
    {
        if (activeClient == null) return;

        ClearViews(ingredientViews);

        bool canShow = selectedRecipe != null && selectedRecipe.Result != null;
        resultTitle.text = canShow ? selectedRecipe.Result.Title : "Выберите рецепт";
        resultIcon.sprite = canShow ? selectedRecipe.Result.Icon : null;
        resultIcon.enabled = canShow && selectedRecipe.Result.Icon != null;

        if (!canShow)
        {
            recipeStatusText.text = "Нет доступных рецептов";
            startButton.interactable = false;
            startButtonText.text = "НЕДОСТУПНО";
            UIKeyboardNavigation.Refresh(this, null);
            return;
        }

        foreach (RecipeIngredient ingredient in selectedRecipe.Ingredients)
        {
            // Ingredients with no item or a non-positive amount are not shown.
            if (ingredient.Item == null || ingredient.Amount <= 0) continue;

            // Without storage, every ingredient counts as 0 stored.
            int stored = Storage.I != null ? Storage.I.GetAmount(ingredient.Item) : 0;
            bool enough = stored >= ingredient.Amount;

            UIScope view = Instantiate(ingredientTemplate, ingredientsRoot);
            view.gameObject.SetActive(true);
            view.Image("Icon").sprite = ingredient.Item.Icon;
            view.Text("Name").text = ingredient.Item.Title;
            view.Text("Count").text = $"{stored}/{ingredient.Amount}";
            // Each row is a fresh clone, so only rows that fall short need their color changed.
            if (!enough) view.Text("Count").color = new Color(1f, 0.38f, 0.28f);
            ingredientViews.Add(view.gameObject);
        }

        // Whether the recipe can start is decided by the client alone; the shortfall colors above
        // do not feed into it.
        bool canStart = activeClient.CanStart(selectedRecipe);
        recipeStatusText.text = canStart
            ? activeClient.ReadyStatusText
            : "Не хватает ресурсов или места в хранилище";
        startButton.interactable = canStart;
        startButtonText.text = canStart ? activeClient.StartButtonText : "НЕДОСТУПНО";
        UIKeyboardNavigation.Refresh(this, null);
    }

    private void StartSelectedRecipe()
    {
        if (activeClient == null || selectedRecipe == null) return;

        // The client and recipe are copied because activeClient and selectedRecipe are cleared
        // before OnCraftStarted runs.
        ICraftUIClient client = activeClient;
        CraftRecipe recipe = selectedRecipe;
        // On failure the window stays open, and the refreshed status is overwritten with the
        // shortage message.
        if (!client.TryStart(recipe))
        {
            RefreshSelection();
            recipeStatusText.text = "Не хватает ресурсов или места в хранилище";
            return;
        }

        // After a successful start only OnCraftStarted is called, never OnCraftUIClosed.
        activeClient = null;
        HideWindow();
        client.OnCraftStarted(recipe);
    }

    private void HideWindow()
    {
        UIKeyboardNavigation.Close(this);
        window.SetActive(false);
        selectedRecipe = null;
        selectedRecipeIndex = -1;
        ClearViews(recipeViews);
        visibleRecipes.Clear();
        ClearViews(ingredientViews);
        RestoreInputState();
    }

    private Button GetFirstRecipeButton()
    {
        Button firstButton = GetRecipeButton(0);
        return firstButton != null && firstButton.IsInteractable() ? firstButton : closeButton;
    }

    private Button GetRecipeButton(int index)
    {
        if (index < 0 || index >= recipeViews.Count) return null;

        GameObject view = recipeViews[index];
        if (view == null) return null;

        UIScope scope = view.GetComponent<UIScope>();
        return scope != null ? scope.Button("Button") : null;
    }

    private void CaptureAndBlockInput()
    {
        // With no controller nothing is captured, and RestoreInputState then does nothing.
        if (inputBlockCaptured || PlayerInputController.I == null) return;

        inputWasBlocked = PlayerInputController.I.IsInputBlocked;
        inputBlockCaptured = true;
        CharacterActions.I?.Stop();
        PlayerInputController.I.SetBlockInput(true, true);
    }

    private void RestoreInputState()
    {
        if (!inputBlockCaptured) return;

        // The previous state is restored instead of simply unblocking, so a block that was already
        // active before opening stays in place.
        if (PlayerInputController.I != null)
            PlayerInputController.I.SetBlockInput(inputWasBlocked, true);
        inputBlockCaptured = false;
    }

    private static void ClearViews(List<GameObject> views)
    {
        // Entries already destroyed elsewhere are skipped; the list is emptied in every case.
        foreach (GameObject view in views)
            if (view != null) Destroy(view);
        views.Clear();
    }
}
