/*
 * Runs the second tutorial cutscene: a short dialogue with input blocked, then a lumberjack
 * customer order at the counter. The order uses the same two-stage wait as the first task.
 * PlayCutscene ignores the bool returned by the order, since nothing follows it.
 */
using Cysharp.Threading.Tasks;
using GamePlay;
using UnityEngine;

public class Task02 : AbstractCutscene
{
    [Header("Customer")]
    [SerializeField] private AbstractCharacter customerLumberjack;
    protected override async UniTask PlayCutscene()
    {
        await PlayIntro();
        await PlayLumberjackOrder();
    }

    private async UniTask PlayIntro()
    {
        PlayerInputController.I.SetBlockInput(true,true);
        CharacterActions.I.Stop();

        await DialogueService.I.Say(Actor.Longbeard,
            "Ну чего стоишь? Закончил один заказ — начинай следующий.");
        await DialogueService.I.Say(Actor.Oakling, "У меня будет перерыв?");
        await DialogueService.I.Say(Actor.Longbeard, "Ты отдыхаешь, пока не работаешь!");
        await DialogueService.I.Say(Actor.Longbeard, "<shake>Кстати, кажется, кто-то пришёл.</shake>");
        PlayerInputController.I.SetBlockInput(false,true);
    }

    /// <summary>
    /// Returns false when the customer is unassigned or the counter refuses them. Otherwise it
    /// highlights the counter until the customer's cutscene is playing or finished, waits for it to
    /// finish, releases the customer without awaiting and returns true. The waits are cancelled
    /// when this object is destroyed.
    /// </summary>
    private async UniTask<bool> PlayLumberjackOrder()
    {
        if (customerLumberjack == null)
        {
            return false;
        }

        if (!await OrderCounter.I.ReceiveCustomer(customerLumberjack))
        {
            return false;
        }

        using (TutorialObjectHighlight.Show(OrderCounter.I))
        {
            await UniTask.WaitUntil(
                () => customerLumberjack.CurrentCutscene != null &&
                      (customerLumberjack.CurrentCutscene.IsPlaying ||
                       customerLumberjack.CurrentCutscene.IsFinished),
                cancellationToken: destroyCancellationToken);
        }

        await UniTask.WaitUntil(
            () => customerLumberjack.CurrentCutscene != null &&
                  customerLumberjack.CurrentCutscene.IsFinished,
            cancellationToken: destroyCancellationToken);
        OrderCounter.I.ReleaseCustomer(customerLumberjack).Forget();
        return true;
    }
}
