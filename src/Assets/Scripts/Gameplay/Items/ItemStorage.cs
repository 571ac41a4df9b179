/*
 * Abstract singleton store of item stacks whose Capacity limits the number of stacks, not the
 * number of units. Public adds check their input and CanAdd first, then TryAddInternal tops up
 * partial stacks of the item and opens new ones. Each unit carries its own quality entry, and
 * removal hands those entries back. Successful changes go through OnChanged, which raises Changed
 * and which subclasses override to redraw. Stack keeps its amount and quality list the same length
 * through EnsureQualityEntries.
 */
using System;
using System.Collections.Generic;
using Core.Foundation;
using UnityEngine;

/// <summary>
/// The early execution order runs this Awake ahead of default-order scripts.
/// </summary>
[DefaultExecutionOrder(-1000)]
public abstract class ItemStorage<T> : SingletonMono<T> where T : ItemStorage<T>
{
    [Header("Storage")]
    [SerializeField] private int capacity = 20;
    [SerializeField] protected List<Stack> stacks = new();

    public int Capacity => capacity;
    public IReadOnlyList<Stack> Stacks => stacks;

    public event Action Changed;

    public bool TryAdd(Item item, int amount = 1)
    {
        // Uses the default quality, so these units carry no samples.
        return TryAdd(item, amount, default);
    }

    public bool TryAdd(Item item, int amount, ItemQualityData quality)
    {
        if (item == null || amount <= 0) return false;
        if (!CanAdd(item, amount)) return false;

        // Every unit added here receives the same quality.
        return TryAddInternal(item, amount, _ => quality);
    }

    public bool TryAdd(Item item, IReadOnlyList<ItemQualityData> qualities)
    {
        if (item == null || qualities == null || qualities.Count == 0) return false;
        if (!CanAdd(item, qualities.Count)) return false;

        // One unit is added per quality entry, in list order.
        return TryAddInternal(item, qualities.Count, index => qualities[index]);
    }

    /// <summary>
    /// qualityIndex runs across all stacks, so entry k goes to the k-th unit added. Example:
    /// MaxStackSize 50, an existing stack of 45 and an add of 12 put 5 units there and start a new
    /// stack of 7.
    /// </summary>
    private bool TryAddInternal(Item item, int amount, Func<int, ItemQualityData> getQuality)
    {
        var qualityIndex = 0;

        foreach (var stack in stacks)
        {
            if (stack.item != item || stack.amount >= item.MaxStackSize)
                continue;

            var addAmount = Mathf.Min(amount, item.MaxStackSize - stack.amount);

            for (var i = 0; i < addAmount; i++)
                stack.Add(getQuality(qualityIndex++));

            amount -= addAmount;

            if (amount == 0)
            {
                OnChanged();
                return true;
            }
        }

        // There is no capacity check here because the public callers already ran CanAdd.
        while (amount > 0)
        {
            var addAmount = Mathf.Min(amount, item.MaxStackSize);

            var stack = new Stack
            {
                item = item
            };

            for (var i = 0; i < addAmount; i++)
                stack.Add(getQuality(qualityIndex++));

            stacks.Add(stack);

            amount -= addAmount;
        }

        OnChanged();
        return true;
    }

    public bool TryRemove(Item item, int amount)
    {
        return TryRemove(item, amount, out _);
    }

    public bool TryRemove(Item item, int amount, out List<ItemQualityData> removedQualities)
    {
        // The list is created before the checks, so a failed call still returns an empty list.
        removedQualities = new List<ItemQualityData>();

        if (item == null || amount <= 0) return false;
        if (!Has(item, amount)) return false;

        // Walking from the end lets RemoveAt skip no entries, so the newest stacks empty first,
        // and RemoveLast takes the last unit of each.
        for (var i = stacks.Count - 1; i >= 0; i--)
        {
            var stack = stacks[i];
            if (stack.item != item) continue;

            var removeAmount = Mathf.Min(amount, stack.amount);

            for (var j = 0; j < removeAmount; j++)
                removedQualities.Add(stack.RemoveLast());

            amount -= removeAmount;

            // Emptied stacks are dropped so they no longer use a capacity slot.
            if (stack.amount == 0)
                stacks.RemoveAt(i);

            if (amount == 0)
            {
                OnChanged();
                return true;
            }
        }

        return true;
    }

    public bool Has(Item item, int amount)
    {
        return GetAmount(item) >= amount;
    }

    public int GetAmount(Item item)
    {
        var total = 0;

        foreach (var stack in stacks)
        {
            if (stack.item == item)
                total += stack.amount;
        }

        return total;
    }

    public void TransferAllTo<TTarget>(TTarget target) where TTarget : ItemStorage<TTarget>
    {
        // Each stack moves whole with its per-unit qualities; a stack the target can't fully
        // accept stays here.
        for (var i = stacks.Count - 1; i >= 0; i--)
        {
            var stack = stacks[i];

            if (target.TryAdd(stack.item, stack.CopyQualities()))
                stacks.RemoveAt(i);
        }

        OnChanged();
    }

    protected void Clear()
    {
        stacks.Clear();
        OnChanged();
    }

    protected bool TrySetCapacity(int value)
    {
        // The value is at least 1; it returns false when nothing changes or when it is below the
        // current stack count.
        value = Mathf.Max(1, value);

        if (capacity == value) return false;
        if (value < stacks.Count) return false;

        capacity = value;
        return true;
    }

    protected virtual void OnChanged()
    {
        Changed?.Invoke();
    }

    /// <summary>
    /// Counts free room in this item's partial stacks plus free slots times MaxStackSize. Example:
    /// capacity 3 with stacks A 45 and B 10, and A's MaxStackSize 50, gives 5 + 1 * 50 = 55.
    /// </summary>
    public bool CanAdd(Item item, int amount)
    {
        var capacityLeft = 0;

        foreach (var stack in stacks)
        {
            if (stack.item != item) continue;

            capacityLeft += item.MaxStackSize - stack.amount;
        }

        // The Max(0) guard keeps more stacks than capacity from reducing the room.
        var freeSlots = Mathf.Max(0, capacity - stacks.Count);

        capacityLeft += freeSlots * item.MaxStackSize;

        return capacityLeft >= amount;
    }

    [Serializable]
    public class Stack
    {
        public Item item;
        public int amount;

        /// <summary>
        /// Holds one entry per unit, in the order the units were added.
        /// </summary>
        [SerializeField] private List<ItemQualityData> unitQualities = new();

        /// <summary>
        /// Sums every unit's entry, and units without an entry count as default.
        /// </summary>
        public ItemQualityData Quality
        {
            get
            {
                var result = new ItemQualityData();

                for (var i = 0; i < amount; i++)
                    result = result.Combine(GetQuality(i));

                return result;
            }
        }

        internal void Add(ItemQualityData quality)
        {
            // The list is aligned to amount first, so an amount edited in the inspector can't put
            // the list and amount out of step.
            EnsureQualityEntries();
            unitQualities.Add(quality);
            amount++;
        }

        internal ItemQualityData RemoveLast()
        {
            EnsureQualityEntries();

            var index = amount - 1;
            var quality = unitQualities[index];
            unitQualities.RemoveAt(index);
            amount--;

            return quality;
        }

        internal List<ItemQualityData> CopyQualities()
        {
            EnsureQualityEntries();
            return new List<ItemQualityData>(unitQualities);
        }

        private ItemQualityData GetQuality(int index)
        {
            if (index < 0 || index >= unitQualities.Count)
                return default;

            return unitQualities[index];
        }

        /// <summary>
        /// Pads the list with default entries or trims it from the end until its length equals
        /// amount.
        /// </summary>
        private void EnsureQualityEntries()
        {
            if (unitQualities == null)
                unitQualities = new List<ItemQualityData>();

            while (unitQualities.Count < amount)
                unitQualities.Add(default);

            while (unitQualities.Count > amount)
                unitQualities.RemoveAt(unitQualities.Count - 1);
        }
    }
}
