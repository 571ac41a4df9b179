using System;
using System.Collections.Generic;
using Core.Infrastructure.Foundation;
using Cysharp.Threading.Tasks;

/// <summary>
/// Only one order is active at a time. In this class, CurrentOrder goes back to null only through a
/// successful CompleteOrder.
/// </summary>
public class OrderSystem : Singleton<OrderSystem>
{
    public event Action<CraftOrder, OrderType> CompletedDetailed;

    public ActiveOrder CurrentOrder { get; private set; }
    public int LastCompletedMoneyReward { get; private set; }
    public CraftQuality LastCompletedQuality { get; private set; }

    public bool TryStartOrder(CraftOrder order, OrderType type)
    {
        // A second order is refused while one is active rather than replacing it.
        if (order == null || CurrentOrder != null)
            return false;

        CurrentOrder = new ActiveOrder(order, type);
        return true;
    }

    public void OnItemCrafted(Item item, CraftRecipe recipe, float qualityScore)
    {
        // Progress counts crafted items that match the order's result by reference. The recipe and
        // the quality score are not used here.
        if (CurrentOrder != null && item == CurrentOrder.Order.Result)
            CurrentOrder.Progress++;
    }

    // Hands the crafted results over, pays the money and puts the reward items into storage.
    public bool CompleteOrder()
    {
        ActiveOrder active = CurrentOrder;
        if (active == null || !active.IsReady ||
            !Storage.I.TryRemove(active.Order.Result, active.Order.Amount, out List<ItemQualityData> delivered))
            return false;

        ItemQualityData quality = ItemQualityData.Combine(delivered);
        // If the reward does not fit, the removed results go back to storage and nothing is paid.
        // The order stays active, so completing it can be tried again.
        if (active.Order.Reward != null && !Storage.I.TryAdd(active.Order.Reward, active.Order.RewardAmount, quality))
        {
            Storage.I.TryAdd(active.Order.Result, delivered);
            return false;
        }

        ForgeManager.I.Money += active.Order.MoneyReward;

        // The order is cleared before the event fires, so handlers and WaitForComplete already see
        // no active order.
        CurrentOrder = null;
        LastCompletedMoneyReward = active.Order.MoneyReward;
        LastCompletedQuality = CraftQualityUtility.FromScore(quality.Score);
        SoundManager.I.PlaySound(SoundID.Sell);
        CompletedDetailed?.Invoke(active.Order, active.Type);
        return true;
    }

    public UniTask WaitForComplete()
    {
        // Finishes once no order is active. It is cancelled when this object is destroyed.
        return UniTask.WaitUntil(() => CurrentOrder == null, cancellationToken: destroyCancellationToken);
    }

    public int GetOwnedAmount(Item item)
    {
        return Storage.I.GetAmount(item) + Inventory.I.GetAmount(item);
    }
}
