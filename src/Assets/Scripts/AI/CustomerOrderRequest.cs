/*
 * Describes one customer's visit to the order counter and decides where a new visit goes in the
 * waiting line. Requests are built only through the static factories. Story requests carry no
 * craft order. Regular requests copy the order, actor and greeting from a catalog definition or
 * from explicit arguments, and keep a link back to the spawned customer component.
 * CustomerOrderQueue only computes an index over an existing list and never changes the list.
 */
using System;
using System.Collections.Generic;

public sealed class CustomerOrderRequest
{
    public AbstractCharacter Customer { get; }
    public OrderType Type { get; }
    public CraftOrder Order { get; }
    public Actor Actor { get; }
    public string Greeting { get; }
    public RegularOrderCustomer RegularCustomer { get; }
    /// <summary>
    /// Both flags can be written after construction, so callers record greeting and acceptance
    /// progress on the request itself.
    /// </summary>
    public bool GreetingShown { get; set; }
    public bool IsAccepted { get; set; }

    private CustomerOrderRequest(
        AbstractCharacter customer,
        OrderType type,
        CraftOrder order,
        Actor actor,
        string greeting,
        RegularOrderCustomer regularCustomer)
    {
        Customer = customer;
        Type = type;
        Order = order;
        Actor = actor;
        Greeting = greeting;
        RegularCustomer = regularCustomer;
    }

    public static CustomerOrderRequest Story(AbstractCharacter customer)
    {
        // Story visits have no craft order and no regular customer, so code that reads Order or
        // RegularCustomer must handle null for them.
        return new CustomerOrderRequest(customer, OrderType.Story, null, Actor.Oakling, string.Empty, null);
    }

    /// <summary>
    /// The customer and definition are checked here, but the definition's fields are copied as they
    /// are.
    /// </summary>
    public static CustomerOrderRequest Regular(RegularOrderCustomer customer, RegularOrderDefinition definition)
    {
        if (customer == null)
        {
            throw new ArgumentNullException(nameof(customer));
        }

        if (definition == null)
        {
            throw new ArgumentNullException(nameof(definition));
        }

        return new CustomerOrderRequest(
            customer.Character,
            OrderType.Regular,
            definition.Order,
            definition.Actor,
            definition.Greeting,
            customer);
    }

    public static CustomerOrderRequest Regular(RegularOrderCustomer customer, CraftOrder order, Actor actor, string greeting)
    {
        if (customer == null)
        {
            throw new ArgumentNullException(nameof(customer));
        }

        if (order == null)
        {
            throw new ArgumentNullException(nameof(order));
        }

        return new CustomerOrderRequest(customer.Character, OrderType.Regular, order, actor, greeting, customer);
    }
}

public static class CustomerOrderQueue
{
    public static int GetInsertionIndex(IReadOnlyList<CustomerOrderRequest> requests, bool hasStoryPriority)
    {
        if (requests == null)
        {
            throw new ArgumentNullException(nameof(requests));
        }

        if (!hasStoryPriority)
        {
            return requests.Count;
        }

        // With priority on, the new request goes right after the leading run of Story entries. For
        // [Story, Story, Regular, Story] the loop stops at index 2.
        int insertionIndex = 0;
        while (insertionIndex < requests.Count && requests[insertionIndex].Type == OrderType.Story)
        {
            insertionIndex++;
        }

        return insertionIndex;
    }
}
