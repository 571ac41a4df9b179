/*
 * Indexes every UINode under this object by its Id so UI code can fetch GameObjects, Transforms or
 * components by key instead of by hierarchy path. Refresh rebuilds the dictionary on Awake, on
 * each enable when refreshOnEnable is set, and from GetNode when it is empty; all id lookups go
 * through GetNode. Get<T> logs and returns null on failure, Require<T> throws instead, and Path<T>
 * skips the index and searches by transform path.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class UIScope : MonoBehaviour
{
    /// <summary>
    /// When true, nodes on inactive children are indexed too, so hidden panels can be looked up
    /// before they are shown.
    /// </summary>
    [SerializeField] bool includeInactive = true;
    [SerializeField] bool refreshOnEnable = true;

    readonly Dictionary<string, UINode> nodes = new();

    private void Awake()
    {
        Refresh();
    }

    private void OnEnable()
    {
        if (refreshOnEnable)
            Refresh();
    }

    public void Refresh()
    {
        // Clearing first drops entries for nodes destroyed or moved out since the last scan.
        nodes.Clear();

        UINode[] foundNodes = GetComponentsInChildren<UINode>(includeInactive);

        foreach (UINode node in foundNodes)
        {
            if (node == null)
                continue;

            string nodeId = node.Id;
            if (string.IsNullOrWhiteSpace(nodeId))
                continue;

            // The first node in search order keeps the id; for example, two children both named
            // Title with no serialized id leave the earlier one indexed, and the later one is only
            // reported.
            if (nodes.ContainsKey(nodeId))
            {
                Debug.LogWarning(
                    $"[UiScope] Duplicate UiNode id '{nodeId}' in scope '{name}'.\n" +
                    $"First: {GetPath(nodes[nodeId].transform)}\n" +
                    $"Second: {GetPath(node.transform)}", this);

                continue;
            }

            nodes.Add(nodeId, node);
        }
    }

    public GameObject Get(string id)
    {
        UINode node = GetNode(id);
        return node != null ? node.gameObject : null;
    }

    public Transform GetTransform(string id)
    {
        UINode node = GetNode(id);
        return node != null ? node.transform : null;
    }

    public T Get<T>(string id) where T : Component
    {
        UINode node = GetNode(id);
        if (node == null)
            return null;

        T component = node.GetComponent<T>();

        if (component == null)
        {
            Debug.LogError(
                $"[UiScope] UiNode '{id}' found, but component '{typeof(T).Name}' is missing.\n" +
                $"Path: {GetPath(node.transform)}",
                node.gameObject);

            return null;
        }

        return component;
    }

    /// <summary>
    /// Get&lt;T&gt; has already logged the missing node or component, so this adds an exception on
    /// top of that log.
    /// </summary>
    public T Require<T>(string id) where T : Component
    {
        T component = Get<T>(id);

        if (component == null)
            throw new System.Exception(
                $"[UiScope] Required component '{typeof(T).Name}' with id '{id}' not found in scope '{name}'.");

        return component;
    }

    // Shortcuts
    public Button Button(string id)
        => Get<Button>(id);

    public TMP_Text Text(string id)
        => Get<TMP_Text>(id);

    public Image Image(string id)
        => Get<Image>(id);

    public RectTransform Rect(string id)
        => Get<RectTransform>(id);

    public T Path<T>(string path) where T : Component
    {
        // The path is slash-separated and relative to this transform, so it only reaches the exact
        // child named at each level.
        Transform target = transform.Find(path);

        if (target == null)
        {
            Debug.LogError($"[UiScope] Path not found: '{path}' in scope '{name}'.", this);
            return null;
        }

        T component = target.GetComponent<T>();

        if (component == null)
        {
            Debug.LogError(
                $"[UiScope] Path '{path}' found, but component '{typeof(T).Name}' is missing.\n" +
                $"Full Path: {GetPath(target)}",
                target.gameObject);

            return null;
        }

        return component;
    }

    private UINode GetNode(string id)
    {
        // An empty dictionary triggers a rescan, which covers lookups made before Awake; a scope
        // with no nodes rescans on every call.
        if (nodes.Count == 0)
            Refresh();

        if (nodes.TryGetValue(id, out UINode node))
            return node;

        Debug.LogError($"[UiScope] UiNode not found: '{id}' in scope '{name}'.", this);
        return null;
    }

    private static string GetPath(Transform target)
    {
        // Builds a root-first path for log messages, for example Canvas/Panel/Title.
        string path = target.name;
        Transform parent = target.parent;

        while (parent != null)
        {
            path = parent.name + "/" + path;
            parent = parent.parent;
        }

        return path;
    }
}
