/*
 * Story cutscene at the counter: input is blocked and the player stopped, the order offer is shown
 * if its window exists, then the order starts as a Story order. The cutscene waits for completion
 * only if the order started.
 */
using Core.Infrastructure.Foundation;
using Cysharp.Threading.Tasks;
using GamePlay;
using UnityEngine;

// Сюжетный заказ клиента у стойки: окно заказа, работа над ним и расчёт по его выполнении.
public class StoryOrder : AbstractCutscene
{
    [SerializeField] private CraftOrder order;

    protected override async UniTask PlayCutscene()
    {
        Singleton<PlayerInputController>.I.SetBlockInput(true, true);
        Singleton<CharacterActions>.I.Stop();

        if (Singleton<RegularOrderOfferUI>.I != null)
        {
            await Singleton<RegularOrderOfferUI>.I.ShowStoryOrder(order);
        }

        bool started = Singleton<OrderSystem>.I.TryStartOrder(order, OrderType.Story);
        // Input is given back before the wait so the player can work on the order.
        Singleton<PlayerInputController>.I.SetBlockInput(false, true);
        if (started)
        {
            await Singleton<OrderSystem>.I.WaitForComplete();
        }
    }
}
