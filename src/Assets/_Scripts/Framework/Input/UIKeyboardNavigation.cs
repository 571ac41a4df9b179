/*
 * Keeps a stack of open UI scopes, keyed by owner, and gives keyboard focus to the topmost one by
 * setting the EventSystem selection. A hidden Driver object that persists across scenes runs every
 * frame. It drops scopes whose Unity owner was destroyed or whose root went inactive, sends a
 * cancel press to the top scope's callback in Update, and in LateUpdate puts the selection back
 * inside the top scope if it has drifted out. Open pushes a scope and replaces any earlier scope
 * with the same owner. Close pops it and refocuses the scope below on its remembered selection.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// Lightweight keyboard focus manager for opened UI scopes.
/// </summary>
public static class UIKeyboardNavigation
{
    /// <summary>
    /// One open UI layer; the last entry in Scopes is the one that receives focus and cancel.
    /// </summary>
    private sealed class Scope
    {
        /// <summary>
        /// Identity key for Open, Refresh and Close, compared by reference.
        /// </summary>
        public object Owner;
        public GameObject Root;
        /// <summary>
        /// Null when the scope was opened with cancelOnEscape false, so the Driver leaves the
        /// cancel input unconsumed for it.
        /// </summary>
        public Action Cancel;
        /// <summary>
        /// Selection that is restored when this scope becomes the top again after a scope above it
        /// closes.
        /// </summary>
        public Selectable LastSelected;
        public readonly List<Selectable> Selectables = new();
        /// <summary>
        /// Navigation values that RestoreNavigation writes back to their Selectables before
        /// clearing the map.
        /// </summary>
        public readonly Dictionary<Selectable, Navigation> OriginalNavigation = new();
    }

    /// <summary>
    /// The low order makes this Update run before default-order scripts, so a cancel press is
    /// consumed before they read it.
    /// </summary>
    [DefaultExecutionOrder(-2000)]
    private sealed class Driver : MonoBehaviour
    {
        private void Update()
        {
            UIKeyboardNavigation.RemoveInvalidScopes();
            // Because && short-circuits, the cancel press is consumed only when the top scope has
            // a cancel callback.
            if (UIKeyboardNavigation.GetTopScope()?.Cancel != null && InputS.ConsumeCancelPressed())
                UIKeyboardNavigation.CancelTopScope();
        }

        private void LateUpdate()
        {
            UIKeyboardNavigation.RemoveInvalidScopes();
            // Running in LateUpdate corrects any selection change that other scripts made during
            // this frame's Update.
            UIKeyboardNavigation.EnsureTopScopeHasFocus();
        }
    }

    private static readonly List<Scope> Scopes = new();
    private static Driver driver;

    public static bool HasOpenScope
    {
        get
        {
            // Pruning first means a destroyed or hidden scope never counts as open.
            RemoveInvalidScopes();
            return GetTopScope() != null;
        }
    }

    /// <summary>
    /// Static fields survive play sessions when domain reload is off, and this hook clears them
    /// before any scene loads.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetState()
    {
        Scopes.Clear();
        driver = null;
    }

    public static void Open(object owner, GameObject root, Action cancel, Selectable preferred = null, bool cancelOnEscape = true)
    {
        // The owner is the lookup key and the cancel callback is required, so Open ignores a call
        // where either is null.
        if (owner == null || cancel == null)
            return;

        EnsureDriver();
        // If the owner already has a scope, that scope is removed without refocusing, so reopening
        // moves it to the top instead of adding a duplicate.
        Remove(owner, updateFocus: false);
        // The current top's selection is saved before the push, so closing the new scope later
        // returns focus to that exact control.
        RememberTopSelection();

        Scope scope = new()
        {
            Owner = owner,
            Root = root,
            Cancel = cancelOnEscape ? cancel : null
        };

        Scopes.Add(scope);
        RebuildNavigation(scope);
        // The focus is forced, so the new scope takes focus even when the selection is still on a
        // control in another scope.
        Focus(scope, preferred, forcePreferred: true);
    }

    public static void Refresh(object owner, Selectable preferred = null)
    {
        Scope scope = Find(owner);
        if (scope == null)
            return;

        RebuildNavigation(scope);
        if (scope == GetTopScope())
            Focus(scope, preferred != null ? preferred : scope.LastSelected, forcePreferred: preferred != null);
    }

    public static void Close(object owner)
    {
        Remove(owner, updateFocus: true);
    }

    /// <summary>
    /// Independent of the scope stack: it reselects preferred only when it is interactable and lies
    /// under allowedRoot.
    /// </summary>
    public static void KeepFocusOn(Transform allowedRoot, Selectable preferred)
    {
        if (allowedRoot == null || !IsSelectable(preferred, allowedRoot.gameObject))
            return;

        EventSystem eventSystem = EventSystem.current;
        if (eventSystem == null || !eventSystem.isActiveAndEnabled)
            return;

        if (eventSystem.currentSelectedGameObject == preferred.gameObject)
            return;

        eventSystem.SetSelectedGameObject(preferred.gameObject);
    }

    private static void EnsureDriver()
    {
        if (driver != null)
            return;

        // HideAndDontSave keeps the driver out of the hierarchy and out of saved scenes.
        GameObject go = new("UIKeyboardNavigation")
        {
            hideFlags = HideFlags.HideAndDontSave
        };

        driver = go.AddComponent<Driver>();
        UnityEngine.Object.DontDestroyOnLoad(go);
    }

    private static void CancelTopScope()
    {
        GetTopScope()?.Cancel?.Invoke();
    }

    private static void Remove(object owner, bool updateFocus)
    {
        // Backwards iteration lets RemoveAt shift later entries without skipping one.
        for (int i = Scopes.Count - 1; i >= 0; i--)
        {
            if (Scopes[i].Owner != owner)
                continue;

            RemoveAt(i);
        }

        if (updateFocus)
            ActivateTopScope();
    }

    private static void RemoveInvalidScopes()
    {
        bool removed = false;

        for (int i = Scopes.Count - 1; i >= 0; i--)
        {
            Scope scope = Scopes[i];
            UnityEngine.Object ownerObject = scope.Owner as UnityEngine.Object;
            // Unity's overloaded == reports a destroyed object as null while the C# reference
            // still exists; owners that are not Unity objects are never treated as destroyed.
            bool ownerDestroyed = ownerObject is not null && ownerObject == null;
            // A null root does not remove the scope; only a root that exists but is inactive does.
            bool rootHidden = scope.Root != null && !scope.Root.activeInHierarchy;

            if (!ownerDestroyed && !rootHidden)
                continue;

            RemoveAt(i);
            removed = true;
        }

        if (removed)
            ActivateTopScope();
    }

    private static void RemoveAt(int index)
    {
        RestoreNavigation(Scopes[index]);
        Scopes.RemoveAt(index);
    }

    private static Scope Find(object owner)
    {
        for (int i = Scopes.Count - 1; i >= 0; i--)
        {
            if (Scopes[i].Owner == owner)
                return Scopes[i];
        }

        return null;
    }

    private static Scope GetTopScope()
    {
        return Scopes.Count > 0 ? Scopes[Scopes.Count - 1] : null;
    }

    private static void ActivateTopScope()
    {
        Scope scope = GetTopScope();
        if (scope == null)
        {
            // With no scopes left, the selection is cleared so no control keeps focus from a
            // closed layer.
            EventSystem.current?.SetSelectedGameObject(null);
            return;
        }

        RebuildNavigation(scope);
        Focus(scope, scope.LastSelected, forcePreferred: true);
    }

    private static void RebuildNavigation(Scope scope)
    {
        RestoreNavigation(scope);
        scope.Selectables.Clear();

        // The Selectables list stays empty while the root is missing or inactive.
        if (scope.Root == null || !scope.Root.activeInHierarchy)
            return;

        // Forces the layout to update so that transform positions are current when they are read
        // during the same frame.
        Canvas.ForceUpdateCanvases();
    }

    private static void RestoreNavigation(Scope scope)
    {
        foreach (KeyValuePair<Selectable, Navigation> item in scope.OriginalNavigation)
        {
            if (item.Key != null)
                item.Key.navigation = item.Value;
        }

        scope.OriginalNavigation.Clear();
    }

    /// <summary>
    /// Scores each candidate as alignment divided by squared distance, which favours controls that
    /// are near and in line with the direction. For direction (1,0), a candidate at offset (1,0.5)
    /// scores 1/1.25 = 0.8. One at offset (2,0) scores 2/4 = 0.5, so the first one wins.
    /// </summary>
    private static Selectable FindNeighbour(Selectable source, IReadOnlyList<Selectable> candidates, Vector2 direction)
    {
        Vector2 sourcePosition = source.transform.position;
        Selectable best = null;
        float bestScore = float.NegativeInfinity;

        foreach (Selectable candidate in candidates)
        {
            if (candidate == source)
                continue;

            Vector2 delta = (Vector2)candidate.transform.position - sourcePosition;
            float sqrDistance = delta.sqrMagnitude;
            // Candidates at the source's own position have no direction and would divide by zero.
            if (sqrDistance <= Mathf.Epsilon)
                continue;

            // Keep some tolerance for alignment. Avoid rigid row/column grids:
            // a button one tile down-right may intentionally remain a diagonal candidate.
            float alignment = Vector2.Dot(delta, direction);
            if (alignment <= 0f)
                continue;

            float score = alignment / sqrDistance;
            // On a tie, the earlier candidate in the list is kept.
            if (score <= bestScore)
                continue;

            bestScore = score;
            best = candidate;
        }

        return best;
    }

    private static void EnsureTopScopeHasFocus()
    {
        Scope scope = GetTopScope();
        if (scope == null || scope.Root == null)
            return;

        EventSystem eventSystem = EventSystem.current;
        if (eventSystem == null || !eventSystem.isActiveAndEnabled)
            return;

        GameObject selected = eventSystem.currentSelectedGameObject;

        // A valid selection under the root is recorded and left in place; any other selection is
        // replaced.
        if (selected != null
            && selected.transform.IsChildOf(scope.Root.transform)
            && selected.TryGetComponent(out Selectable selectedSelectable)
            && IsSelectable(selectedSelectable, scope.Root))
        {
            scope.LastSelected = selectedSelectable;
            return;
        }

        Focus(scope, scope.LastSelected, forcePreferred: true);
    }

    private static void Focus(Scope scope, Selectable preferred, bool forcePreferred)
    {
        EventSystem eventSystem = EventSystem.current;
        if (eventSystem == null || !eventSystem.isActiveAndEnabled)
            return;

        if (!forcePreferred)
        {
            GameObject selected = eventSystem.currentSelectedGameObject;

            if (selected != null
                && scope.Root != null
                && selected.transform.IsChildOf(scope.Root.transform)
                && selected.TryGetComponent(out Selectable selectedSelectable)
                && IsSelectable(selectedSelectable, scope.Root))
            {
                scope.LastSelected = selectedSelectable;
                return;
            }
        }

        // Falls back to the topmost-leftmost entry of scope.Selectables, which can be null and
        // then clears the selection.
        Selectable target = IsSelectable(preferred, scope.Root) ? preferred : GetFirstSelectable(scope.Selectables);
        scope.LastSelected = target;
        eventSystem.SetSelectedGameObject(target != null ? target.gameObject : null);
    }

    private static void RememberTopSelection()
    {
        Scope scope = GetTopScope();
        GameObject selected = EventSystem.current?.currentSelectedGameObject;

        if (scope == null || scope.Root == null || selected == null)
            return;

        if (selected.transform.IsChildOf(scope.Root.transform)
            && selected.TryGetComponent(out Selectable selectedSelectable)
            && IsSelectable(selectedSelectable, scope.Root))
        {
            scope.LastSelected = selectedSelectable;
        }
    }

    /// <summary>
    /// Picks the highest control, and on an equal y picks the leftmost. Controls at (5,10) and
    /// (2,10) beat one at (0,8), and (2,10) wins the tie by its smaller x.
    /// </summary>
    private static Selectable GetFirstSelectable(IReadOnlyList<Selectable> selectables)
    {
        Selectable first = null;
        Vector2 firstPosition = Vector2.zero;

        foreach (Selectable candidate in selectables)
        {
            if (!IsSelectable(candidate, null))
                continue;

            Vector2 position = candidate.transform.position;
            if (first == null
                || position.y > firstPosition.y
                || (Mathf.Approximately(position.y, firstPosition.y) && position.x < firstPosition.x))
            {
                first = candidate;
                firstPosition = position;
            }
        }

        return first;
    }

    /// <summary>
    /// A null root skips the hierarchy check, so only the active, enabled and interactable checks
    /// apply.
    /// </summary>
    private static bool IsSelectable(Selectable selectable, GameObject root)
    {
        return selectable != null
               && selectable.isActiveAndEnabled
               && selectable.IsInteractable()
               && (root == null || selectable.transform.IsChildOf(root.transform));
    }
}
