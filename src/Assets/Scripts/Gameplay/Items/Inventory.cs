/*
 * Player inventory built on ItemStorage, with a window of slot objects cloned from a template.
 * Slots are created to match Capacity, and every storage change triggers a redraw through the
 * OnChanged override. Capacity can grow one slot at a time up to MaxInventoryCapacity.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class Inventory : ItemStorage<Inventory>
{
    public const int MaxInventoryCapacity = 9;

    [Header("UI")]
    [SerializeField] private GameObject inventoryWindow;
    [SerializeField] private Transform slotsRoot;
    [SerializeField] private GameObject slotTemplate;

    private readonly List<GameObject> slots = new();

    protected override void Awake()
    {
        // base.Awake runs first so the storage singleton is set up before slots are built and
        // filled.
        base.Awake();

        BuildSlots();
        Refresh();
    }

    public void ToggleInventory()
    {
        inventoryWindow.SetActive(!inventoryWindow.activeSelf);
    }

    public void OpenInventory()
    {
        inventoryWindow.SetActive(true);
    }

    public void CloseInventory()
    {
        inventoryWindow.SetActive(false);
    }

    public void DiscardAll()
    {
        Clear();
    }

    public bool UpgradeInventory()
    {
        // Stops at the cap, e.g. capacity 8 grows to 9, while a capacity of 9 returns false.
        if (Capacity >= MaxInventoryCapacity) return false;
        if (!TrySetCapacity(Capacity + 1)) return false;

        // Adds only the new slot; OnChanged then redraws and notifies listeners.
        BuildSlots();
        OnChanged();
        return true;
    }

    protected override void OnChanged()
    {
        // Listeners of Changed are notified first, then the slots are redrawn.
        base.OnChanged();

        Refresh();
    }

    private void BuildSlots()
    {
        // The template is hidden so it never shows as a slot itself; each clone is activated
        // explicitly.
        slotTemplate.SetActive(false);

        // Starts at the current slot count, so only missing slots are created, e.g. going from 3
        // to 4 adds only "Slot 4".
        for (var i = slots.Count; i < Capacity; i++)
        {
            var slot = Instantiate(slotTemplate, slotsRoot);
            slot.name = $"Slot {i + 1}";
            slot.SetActive(true);

            slots.Add(slot);
        }
    }

    private void Refresh()
    {
        for (var i = 0; i < slots.Count; i++)
        {
            var scope = slots[i].GetComponent<UIScope>();
            var icon = scope.Image("Icon");
            var count = scope.Text("Amount");

            // Slots past the last stack have their icon and amount hidden instead of keeping stale
            // values.
            if (i >= Stacks.Count)
            {
                icon.gameObject.SetActive(false);
                count.gameObject.SetActive(false);
                continue;
            }

            var stack = Stacks[i];
            icon.sprite = stack.item.Icon;
            icon.gameObject.SetActive(true);
            count.text = stack.amount.ToString();
            count.gameObject.SetActive(true);
        }
    }
}
