/*
 * Order asset naming the result item, how many to produce, the production blueprint, and a reward
 * of an item count plus money. The Min attributes keep amounts at least 1 and money at least 0 in
 * the inspector.
 */
using UnityEngine;

[CreateAssetMenu(menuName = "Game/Order", fileName = "Order")]
public class CraftOrder : ScriptableObject
{
    [Header("Order")]
    [SerializeField] private string title;
    [SerializeField, Min(1)] private int amount = 1;
    [SerializeField] private Item result;
    [SerializeField] private ProductionBlueprint production;

    [Header("Reward")]
    [SerializeField] private Item reward;
    [SerializeField, Min(1)] private int rewardAmount = 1;
    [SerializeField, Min(0)] private int moneyReward;

    public string Title => title;
    public Item Result => result;
    public ProductionBlueprint Production => production;
    public int Amount => amount;
    public Item Reward => reward;
    public int RewardAmount => rewardAmount;
    public int MoneyReward => moneyReward;
}
