/*
 * Lets the player pick up a world item. Interacting adds the configured amount to the inventory,
 * and only when that succeeds is the pickup destroyed and the pickup sound played.
 */
using UnityEngine;
using Core.Foundation;
using Core.Infrastructure.Foundation;
using GamePlay.Interaction;

public class ItemPickup : MonoBehaviour, IInteractable
{
    [SerializeField] private Item item;
    [SerializeField] private int amount = 1;
    [SerializeField] private Rigidbody2D body;

    public bool IsInteractable => true;

    /// <summary>
    /// The prompt includes the item's title when an item is set.
    /// </summary>
    public string InteractionPrompt => item != null ? $"Подобрать {item.Title}" : "Подобрать";

    public void Setup(int amount = 1)
    {
        this.amount = amount;
    }

    public void Throw(Vector2 force)
    {
        // Impulse mode applies the whole force at once as a kick.
        body.AddForce(force, ForceMode2D.Impulse);
    }

    public bool Interact(GameObject interactor)
    {
        if (item == null)
        {
            return false;
        }

        // If the inventory refuses the item, the pickup stays in the world and the interaction
        // reports failure.
        if (!SingletonMono<Inventory>.I.TryAdd(item, amount))
        {
            return false;
        }

        Destroy(gameObject);
        Singleton<SoundManager>.I.PlaySound(SoundID.ItemPickup);
        return true;
    }
}
