/*
 * Runs the regular-customer loop. Each frame a RegularOrderScheduler decides whether an unlocked
 * order is due. The manager then instantiates that order's catalog prefab, records it as active
 * and hands a Regular request to the OrderCounter. A customer leaves in one of two ways: the
 * counter rejects it on arrival, or the counter later raises CustomerReleased. Both paths remove
 * it from the active set and the order map and destroy its object. The active count feeds back
 * into the scheduler and the spawn offset, so it must stay in step with the live customer objects.
 */
using System.Collections.Generic;
using Core.Infrastructure.Foundation;
using Cysharp.Threading.Tasks;
using UnityEngine;
using Random = UnityEngine.Random;

public sealed class RegularOrderManager : Singleton<RegularOrderManager>
{
    [Header("Scene")]
    [SerializeField] private OrderCounter orderCounter;
    [SerializeField] private Transform spawnPoint;
    [SerializeField] private Transform customersRoot;
    [SerializeField] private Vector3 spawnQueueStep = new Vector3(-1.5f, 0f, 0f);

    [Header("Schedule")]
    [SerializeField, Min(0f)] private float minSpawnInterval = 4f * 60f;
    [SerializeField, Min(0f)] private float maxSpawnInterval = 8f * 60f;
    [SerializeField, Min(1)] private int maxRegularCustomers = 3;

    [Header("Catalog")]
    [SerializeField] private List<RegularOrderDefinition> catalog = new List<RegularOrderDefinition>();

    private RegularOrderScheduler _scheduler;
    /// <summary>
    /// These two collections are added to and removed from together. The size of the set is what
    /// gets compared with maxRegularCustomers.
    /// </summary>
    private readonly HashSet<RegularOrderCustomer> _activeCustomers = new HashSet<RegularOrderCustomer>();
    private readonly Dictionary<RegularOrderCustomer, CraftOrder> _activeOrders = new Dictionary<RegularOrderCustomer, CraftOrder>();

    public int ActiveCustomerCount => _activeCustomers.Count;

    private void Start()
    {
        if (orderCounter == null)
        {
            // The counter comes from scene wiring or from the OrderCounter singleton. If neither
            // exists yet, no release handler is subscribed here.
            orderCounter = Singleton<OrderCounter>.I;
        }

        EnsureScheduler();
        if (orderCounter != null)
        {
            orderCounter.CustomerReleased += OnCustomerReleased;
        }
    }

    protected override void OnDestroy()
    {
        if (orderCounter != null)
        {
            orderCounter.CustomerReleased -= OnCustomerReleased;
        }

        base.OnDestroy();
    }

    private void Update()
    {
        // The lookup is retried every frame, so a counter that appears after Start is still found.
        // Spawning waits until one exists.
        if (orderCounter == null)
        {
            orderCounter = Singleton<OrderCounter>.I;
        }

        if (orderCounter == null)
        {
            return;
        }

        EnsureScheduler();
        // Tick receives the open state and the live count, so the countdown pauses while the forge
        // is closed or the cap is reached.
        if (!_scheduler.Tick(Time.deltaTime, orderCounter.IsOpen, _activeCustomers.Count, out CraftOrder order))
        {
            return;
        }

        SpawnCustomer(order);
    }

    public bool Unlock(CraftOrder order)
    {
        // Only orders present in the catalog can be unlocked, because spawning needs the
        // definition's prefab.
        RegularOrderDefinition definition = FindDefinition(order);
        if (definition == null)
        {
            return false;
        }

        EnsureScheduler();
        return _scheduler.Unlock(order);
    }

    public bool IsUnlocked(CraftOrder order)
    {
        EnsureScheduler();
        return _scheduler.IsUnlocked(order);
    }

    public bool TrySpawnOrderNow(CraftOrder order)
    {
        if (orderCounter == null)
        {
            orderCounter = Singleton<OrderCounter>.I;
        }

        RegularOrderDefinition definition = FindDefinition(order);
        // This skips the timer and the open check but still honors the customer cap. Unlocking
        // first also adds the order to later random picks.
        if (orderCounter == null || definition == null || definition.CustomerPrefab == null || _activeCustomers.Count >= maxRegularCustomers)
        {
            return false;
        }

        EnsureScheduler();
        _scheduler.Unlock(order);
        SpawnCustomer(order);
        return true;
    }

    public bool HasActiveOrder(CraftOrder order)
    {
        if (order == null)
        {
            return false;
        }

        // Orders are compared by reference, so two customers holding the same order both match.
        foreach (CraftOrder activeOrder in _activeOrders.Values)
        {
            if (activeOrder == order)
            {
                return true;
            }
        }

        return false;
    }

    private void EnsureScheduler()
    {
        if (_scheduler == null)
        {
            // The scheduler is created lazily because Unlock or IsUnlocked may run before Start.
            // Intervals and the cap are read once at that moment, so later Inspector edits do not
            // reach it.
            _scheduler = new RegularOrderScheduler(minSpawnInterval, maxSpawnInterval, maxRegularCustomers, () => Random.value);
        }
    }

    private RegularOrderDefinition FindDefinition(CraftOrder order)
    {
        foreach (RegularOrderDefinition definition in catalog)
        {
            if (definition != null && definition.Order == order)
            {
                return definition;
            }
        }

        return null;
    }

    private void SpawnCustomer(CraftOrder order)
    {
        RegularOrderDefinition definition = FindDefinition(order);
        if (definition == null || definition.CustomerPrefab == null || definition.Order == null)
        {
            return;
        }

        Vector3 position = spawnPoint != null ? spawnPoint.position : definition.CustomerPrefab.transform.position;
        // Each active customer shifts the spawn by spawnQueueStep. With two already present and
        // the default step, the new one appears 3 units to the left of the spawn point.
        position += spawnQueueStep * _activeCustomers.Count;

        RegularOrderCustomer customer = Instantiate(
            definition.CustomerPrefab,
            position,
            Quaternion.identity,
            customersRoot);
        customer.name = $"RegularCustomer_{definition.Order.name}";
        _activeCustomers.Add(customer);
        _activeOrders[customer] = order;

        CustomerOrderRequest request = CustomerOrderRequest.Regular(customer, definition);
        // The async handoff is fire-and-forget. The customer is already tracked, so the cap counts
        // it while it waits.
        ReceiveCustomer(request).Forget();
    }

    private async UniTask ReceiveCustomer(CustomerOrderRequest request)
    {
        bool wasAccepted = orderCounter != null;
        if (wasAccepted)
        {
            wasAccepted = await orderCounter.ReceiveRegularCustomer(request);
        }

        // An accepted customer stays tracked until the counter releases it. A rejected one is
        // untracked and destroyed right away.
        if (wasAccepted || request.RegularCustomer == null)
        {
            return;
        }

        _activeCustomers.Remove(request.RegularCustomer);
        _activeOrders.Remove(request.RegularCustomer);
        Destroy(request.RegularCustomer.gameObject);
    }

    private void OnCustomerReleased(CustomerOrderRequest request)
    {
        if (request == null || request.Type != OrderType.Regular)
        {
            return;
        }

        RegularOrderCustomer customer = request.RegularCustomer;
        // Remove returns false when the customer is not tracked, for example when it was already
        // released, so a repeated event does not destroy it twice.
        if (customer == null || !_activeCustomers.Remove(customer))
        {
            return;
        }

        _activeOrders.Remove(customer);
        Destroy(customer.gameObject);
    }
}
