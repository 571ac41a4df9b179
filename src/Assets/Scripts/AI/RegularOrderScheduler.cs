/*
 * Keeps the list of unlocked regular orders and a countdown to the next spawn, and picks a random
 * unlocked order each time the countdown expires. Randomness comes from an injected function whose
 * results are clamped to 0..1.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public sealed class RegularOrderScheduler
{
    private readonly float _minInterval;
    private readonly float _maxInterval;
    private readonly int _maxCustomers;
    private readonly Func<float> _randomValue;
    private readonly List<CraftOrder> _unlockedOrders = new List<CraftOrder>();
    private float _remainingSeconds;
    private bool _hasScheduledSpawn;

    public int UnlockedCount => _unlockedOrders.Count;
    public float RemainingSeconds => _remainingSeconds;

    public RegularOrderScheduler(float minInterval, float maxInterval, int maxCustomers, Func<float> randomValue)
    {
        // The inputs are normalized so that 0 <= min <= max and at least one customer is allowed.
        // A negative min becomes 0.
        _minInterval = Mathf.Max(0f, minInterval);
        _maxInterval = Mathf.Max(_minInterval, maxInterval);
        _maxCustomers = Mathf.Max(1, maxCustomers);
        _randomValue = randomValue ?? throw new ArgumentNullException(nameof(randomValue));
    }

    public bool Unlock(CraftOrder order)
    {
        if (order == null || _unlockedOrders.Contains(order))
        {
            return false;
        }

        _unlockedOrders.Add(order);
        // The first successful unlock starts the countdown. Later unlocks leave the running timer
        // as it is.
        if (!_hasScheduledSpawn)
        {
            ScheduleNext();
        }

        return true;
    }

    public bool IsUnlocked(CraftOrder order) => order != null && _unlockedOrders.Contains(order);

    public bool Tick(float deltaTime, bool isForgeOpen, int regularCustomerCount, out CraftOrder order)
    {
        order = null;
        if (!_hasScheduledSpawn || !isForgeOpen || regularCustomerCount >= _maxCustomers)
        {
            return false;
        }

        // Negative deltas are ignored. Time left over past zero is dropped, because ScheduleNext
        // sets a fresh interval.
        _remainingSeconds -= Mathf.Max(0f, deltaTime);
        if (_remainingSeconds > 0f)
        {
            return false;
        }

        // With 3 orders, 0.99 gives floor(2.97) = 2, and 1.0 gives 3, which is clamped to 2. The
        // list is non-empty here because scheduling starts only in Unlock.
        int index = Mathf.Clamp(Mathf.FloorToInt(NextRandomValue() * _unlockedOrders.Count), 0, _unlockedOrders.Count - 1);
        order = _unlockedOrders[index];
        ScheduleNext();
        return true;
    }

    private void ScheduleNext()
    {
        // With 240 and 480 seconds and a random value of 0.5, the next spawn comes after 360
        // seconds.
        _remainingSeconds = Mathf.Lerp(_minInterval, _maxInterval, NextRandomValue());
        _hasScheduledSpawn = true;
    }

    private float NextRandomValue()
    {
        return Mathf.Clamp01(_randomValue.Invoke());
    }
}
