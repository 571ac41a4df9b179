/// <summary>
/// An order being worked on, with its type; ready once Progress reaches the order's Amount.
/// </summary>
public class ActiveOrder
{
    public ActiveOrder(CraftOrder order, OrderType type)
    {
        Order = order;
        Type = type;
    }

    public CraftOrder Order { get; }
    public OrderType Type { get; }
    public int Progress { get; internal set; }
    public bool IsReady => Progress >= Order.Amount;
}
