using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;

/// <summary>
/// Main behaviour of non-npc characters: scripted world movement and
/// registration at nearby counters.
/// </summary>
[RequireComponent(typeof(CustomerMover))]
public class AbstractCharacter : MonoBehaviour
{
    [SerializeField]
    private float interactionRange = 3f;

    [SerializeField]
    private LayerMask interactMask;

    [SerializeField]
    private AbstractCutscene currentCutscene;

    [SerializeField]
    private CustomerMover customerMover;

    /// <summary>
    /// Currently visiting cutscene.
    /// </summary>
    public AbstractCutscene CurrentCutscene
    {
        get
        {
            return currentCutscene;
        }
    }

    /// <summary>
    /// Asks the attached <see cref="CustomerMover"/> to travel to a destination.
    /// </summary>
    /// <param name="destination">The destination transform.</param>
    public UniTask Approach(Transform destination)
    {
        // Lazily fetched when the serialized reference is empty. RequireComponent keeps a
        // CustomerMover on this object, so the lookup finds one.
        if (customerMover == null)
        {
            customerMover = GetComponent<CustomerMover>();
        }

        return customerMover.MoveTo(destination);
    }

    /// <summary>
    /// Asks the attached <see cref="CustomerMover"/> to travel to a destination.
    /// </summary>
    /// <param name="destination">The destination position.</param>
    public UniTask Approach(Vector3 destination)
    {
        if (customerMover == null)
        {
            customerMover = GetComponent<CustomerMover>();
        }

        return customerMover.MoveTo(destination);
    }

    /// <summary>
    /// Cancellable variant. The bool result comes straight from CustomerMover.MoveTo.
    /// </summary>
    public UniTask<bool> Approach(Transform destination, CancellationToken cancellationToken)
    {
        if (customerMover == null)
        {
            customerMover = GetComponent<CustomerMover>();
        }

        return customerMover.MoveTo(destination, cancellationToken);
    }

    public UniTask<bool> Approach(Vector3 destination, CancellationToken cancellationToken)
    {
        if (customerMover == null)
        {
            customerMover = GetComponent<CustomerMover>();
        }

        return customerMover.MoveTo(destination, cancellationToken);
    }

    /// <summary>
    /// Sends the character back to its home point.
    /// </summary>
    public UniTask Leave()
    {
        if (customerMover == null)
        {
            customerMover = GetComponent<CustomerMover>();
        }

        return customerMover.ReturnHome();
    }

    /// <summary>
    /// Fires on every trigger entry, so leaving and re-entering a counter's trigger calls
    /// RegisterCustomer again.
    /// </summary>
    public void OnTriggerEnter2D(Collider2D other)
    {
        OrderCounter counter = other.gameObject.GetComponent<OrderCounter>();

        if (counter != null)
        {
            counter.RegisterCustomer(this);
        }
    }
}
