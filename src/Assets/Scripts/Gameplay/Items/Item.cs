/*
 * Item definition asset holding a title, an icon and the maximum units per stack, which storages
 * read when they fill and split stacks.
 */
using UnityEngine;

[CreateAssetMenu(menuName = "Items/Item", fileName = "Item")]
public class Item : ScriptableObject
{
    [SerializeField] private string title;
    [SerializeField] private Sprite icon;
    [SerializeField] private int maxStackSize = 50;
    [SerializeField] private ItemPickup pickupPrefab;
    public string Title => title;
    public Sprite Icon => icon;
    public int MaxStackSize => maxStackSize;
}
