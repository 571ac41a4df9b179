/*
 * Drives a stock panel: whether it is shown, whether its extra content is expanded, and a
 * notification mark. Each pulse effect on money, storage or portable stock first raises the mark
 * if the panel is collapsed, then scales its target from effectScale back to 1 over effectDuration
 * in unscaled time, so the pulse still runs while the game is paused.
 */
using System.Collections;
using UnityEngine;

public class StockHud : MonoBehaviour
{
    [SerializeField] private GameObject root;
    [SerializeField] private GameObject expandedContent;
    [SerializeField] private GameObject notificationMark;

    [Header("Effects")]
    [SerializeField] private Transform money;
    [SerializeField] private Transform storage;
    [SerializeField] private Transform portable;
    [SerializeField, Min(0.01f)] private float effectDuration = 0.3f;
    [SerializeField, Min(1f)] private float effectScale = 1.25f;

    public void Show() => SetVisible(true);
    public void Hide() => SetVisible(false);
    public void SetVisible(bool visible) => root.SetActive(visible);

    public void Expand() => SetExpanded(true);
    public void Collapse() => SetExpanded(false);
    public void Toggle() => SetExpanded(!expandedContent.activeSelf);

    public void SetExpanded(bool expanded)
    {
        expandedContent.SetActive(expanded);
        // Expanding counts as the player having looked, so the mark is cleared.
        if (expanded) ClearNotification();
        RefreshLayout();
    }

    // Метка видна, пока панель свёрнута и игрок не посмотрел на новые запасы.
    public void Notify() => SetNotification(!expandedContent.activeSelf);
    public void ClearNotification() => SetNotification(false);
    public void SetNotification(bool visible) => notificationMark.SetActive(visible);

    public void PlayMoneyAddedEffect() => Pulse(money);
    public void PlayStorageAddedEffect() => Pulse(storage);
    public void PlayPortableAddedEffect() => Pulse(portable);

    public void RefreshLayout() => Canvas.ForceUpdateCanvases();

    private void Pulse(Transform target)
    {
        Notify();
        // StartCoroutine cannot run on an inactive object, so then only the mark is set.
        if (isActiveAndEnabled) StartCoroutine(PulseRoutine(target));
    }

    private IEnumerator PulseRoutine(Transform target)
    {
        for (float elapsed = 0f; elapsed < effectDuration; elapsed += Time.unscaledDeltaTime)
        {
            // E.g. with scale 1.25 and duration 0.3, at 0.15 seconds the scale is 1.125.
            target.localScale = Vector3.one * Mathf.Lerp(effectScale, 1f, elapsed / effectDuration);
            yield return null;
        }

        // The loop stops before reaching the full duration, so the exact rest scale is set here.
        target.localScale = Vector3.one;
    }
}
