/*
 * Supplies a lookup key: the serialized id, or the GameObject's name when blank.
 */
using UnityEngine;

public class UINode : MonoBehaviour
{
    [SerializeField] string id;

    public string Id
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(id))
                return id;

            return gameObject.name;
        }
    }
}
