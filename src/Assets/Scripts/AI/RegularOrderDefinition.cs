/*
 * A serializable catalog entry that pairs a craft order with the customer prefab to spawn, the
 * speaking actor and the greeting text. All four are read-only at runtime.
 */
using System;
using UnityEngine;

[Serializable]
public sealed class RegularOrderDefinition
{
    [SerializeField] private CraftOrder order;
    [SerializeField] private RegularOrderCustomer customerPrefab;
    [SerializeField] private Actor actor;
    [SerializeField, TextArea] private string greeting;

    public CraftOrder Order => order;
    public RegularOrderCustomer CustomerPrefab => customerPrefab;
    public Actor Actor => actor;
    public string Greeting => greeting;
}
