/*
 * Runs a shop counter that opens and closes, queues story and regular customers and lets one
 * customer at a time stand at the counter to order or hand in an order. EnqueueRequest records a
 * customer in _requests and _waitingRequests and starts a per-customer ServeQueuedRequest loop
 * that walks them along the queue, claims the counter slot and walks them to CustomerPoint.
 * Interact then plays a story cutscene, shows a regular order offer, or completes the active order
 * through OrderSystem, and ReleaseCustomer later frees the slot, sends the customer home and
 * raises CustomerReleased. Closing cancels the open-session token that every approach uses and
 * sends queued and counter customers home while keeping their requests, so reopening resumes their
 * loops. The slot holder (_counterOwner) and the interactable customer (_customer) are tracked
 * separately and can differ.
 */
using System.Collections.Generic;
using System.Threading;
using Core.Infrastructure.Foundation;
using Cysharp.Threading.Tasks;
using GamePlay;
using GamePlay.Interaction;
using Spine;
using Spine.Unity;
using UnityEngine;

public class OrderCounter : Singleton<OrderCounter>, IInteractable
{
    /// <summary>
    /// Animation names looked up in the sign's Spine skeleton data; a missing name logs a warning
    /// and the sign falls back to the looping state or stays unchanged.
    /// </summary>
    private const string ClosedStateAnimation = "Close_state";
    private const string OpeningAnimation = "Close_to_open";
    private const string OpenStateAnimation = "Open_state";
    private const string ClosingAnimation = "Open_to_close";

    [Header("Sign")]
    [SerializeField] private SkeletonAnimation signAnimation;
    /// <summary>
    /// Fallback sign objects, toggled by open state only when there is no valid Spine sign; with a
    /// valid skeleton both are hidden.
    /// </summary>
    [SerializeField] private GameObject goOpen;
    [SerializeField] private GameObject goClose;

    [Header("Customers")]
    [SerializeField] private Transform customerPoint;
    /// <summary>
    /// Offset added per waiting slot; slot 0 already stands one step away from the counter (see
    /// GetWaitingPosition).
    /// </summary>
    [SerializeField] private Vector3 queueStep = new(-0.8f, 0f, 0f);
    /// <summary>
    /// While open, ReleaseCustomer frees the slot only once the leaving customer is at least this
    /// far from CustomerPoint or has stopped moving.
    /// </summary>
    [SerializeField, Min(0f)] private float counterReleaseDistance = 0.3f;

    [Header("Working Hours")]
    [SerializeField, Range(0f, 24f)] private float openingHour = 9f;
    /// <summary>
    /// Start and OnTimeChanged close the counter once the hour reaches this value.
    /// </summary>
    [SerializeField, Range(0f, 24f)] private float closingHour = 20f;
    /// <summary>
    /// Radius in the XY plane (z is ignored) within which a jump toggles the counter.
    /// </summary>
    [SerializeField, Min(0.1f)] private float jumpOpeningDistance = 2f;
    [Header("Open Mode")]
    [SerializeField] private bool stayOpenOnceOpened;

    /// <summary>
    /// Queue order of requests not yet at the counter; index 0 claims the slot next, and the
    /// claiming request is removed from the list.
    /// </summary>
    private readonly List<CustomerOrderRequest> _waitingRequests = new();
    /// <summary>
    /// One request per known customer; a customer's serving loop keeps going only while its key is
    /// present, and EnqueueRequest refuses customers already here.
    /// </summary>
    private readonly Dictionary<AbstractCharacter, CustomerOrderRequest> _requests = new();
    /// <summary>
    /// Customers currently walking home; approaches wait until they are removed, and a second
    /// ReturnCustomerHome for the same customer waits for the first.
    /// </summary>
    private readonly HashSet<AbstractCharacter> _customersReturningHome = new();
    /// <summary>
    /// Ensures at most one ServeQueuedRequest loop runs per customer.
    /// </summary>
    private readonly HashSet<AbstractCharacter> _servingCustomers = new();
    /// <summary>
    /// The customer that can be interacted with at the counter; cleared after an order is completed
    /// while _counterOwner may keep the slot until release.
    /// </summary>
    private AbstractCharacter _customer;
    /// <summary>
    /// Set as soon as a customer leaves the queue for the counter, before they arrive, so nobody
    /// else's turn comes while they walk.
    /// </summary>
    private AbstractCharacter _counterOwner;
    private CustomerOrderRequest _customerRequest;
    private CustomerOrderRequest _counterRequest;
    /// <summary>
    /// Non-null while a regular greeting or offer is in progress; it blocks IsInteractable and a
    /// second BeginRegularInteraction.
    /// </summary>
    private AbstractCharacter _regularInteractionCustomer;
    private DayNightController _timeSource;
    /// <summary>
    /// Linked to the destroy token and recreated on each opening; closing cancels it, which stops
    /// every Approach started through ApproachWhileOpen.
    /// </summary>
    private CancellationTokenSource _openSessionCancellation;
    /// <summary>
    /// True only after the customer has arrived at CustomerPoint; closing clears it.
    /// </summary>
    private bool _customerAtCounter;
    private bool isOpen;

    public event System.Action<bool> OpenStateChanged;
    public event System.Action<CustomerOrderRequest> CustomerReleased;
    /// <summary>
    /// The setter goes through SetOpenState so the sign, the event and customer movement follow the
    /// change.
    /// </summary>
    public bool IsOpen { get => isOpen; set => SetOpenState(value); }
    public Transform CustomerPoint => customerPoint != null ? customerPoint : transform;
    public int WaitingCustomerCount => _waitingRequests.Count;
    public IReadOnlyList<CustomerOrderRequest> WaitingRequests => _waitingRequests;
    public CustomerOrderRequest CurrentCustomerRequest => _counterRequest;
    /// <summary>
    /// The slot holder is no longer in _waitingRequests, so it is added as one.
    /// </summary>
    public int CustomerCount => _waitingRequests.Count + (_counterOwner != null ? 1 : 0);

    public int RegularCustomerCount
    {
        get
        {
            // Counts the slot holder plus each waiting Regular request; e.g. a regular at the
            // counter with two regulars and one story customer queued gives 3.
            int count = _counterRequest?.Type == OrderType.Regular ? 1 : 0;
            foreach (CustomerOrderRequest request in _waitingRequests)
            {
                if (request.Type == OrderType.Regular)
                {
                    count++;
                }
            }

            return count;
        }
    }

    /// <summary>
    /// Returns true unconditionally, so this check in TryOpenFromJump never rejects.
    /// </summary>
    public bool CanOpenNow => true;

    public bool IsInteractable
    {
        get
        {
            // Interaction needs an open counter, an arrived customer with a request, the order
            // system, and no regular offer already in progress.
            if (!isOpen || !_customerAtCounter || _customer == null || _customerRequest == null
                || OrderSystem.I == null || _regularInteractionCustomer != null)
            {
                return false;
            }

            ActiveOrder currentOrder = OrderSystem.I.CurrentOrder;
            // With no active order, a story customer whose cutscene is playing or already finished
            // has nothing to start, matching the refusal in Interact.
            if (currentOrder == null && _customerRequest.Type == OrderType.Story
                && _customer.CurrentCutscene != null
                && (_customer.CurrentCutscene.IsPlaying || _customer.CurrentCutscene.IsFinished))
            {
                return false;
            }

            // With an order active, interaction means handing it in, which is allowed only once it
            // is ready.
            return currentOrder == null || currentOrder.IsReady;
        }
    }

    /// <summary>
    /// Picks the hand-in text whenever any order is active, otherwise the discuss text for a
    /// regular customer and the accept text for everyone else.
    /// </summary>
    public string InteractionPrompt => OrderSystem.I != null && OrderSystem.I.CurrentOrder != null
        ? "Отдать заказ"
        : _customerRequest?.Type == OrderType.Regular ? "Обсудить заказ" : "Принять заказ";

    /// <summary>
    /// isOpen starts false, so the sign snaps to its closed pose without a transition.
    /// </summary>
    protected override void Awake()
    {
        base.Awake();
        InitializeSignAnimation();
        ApplySignState(false);
    }

    /// <summary>
    /// Without a DayNightController no automatic closing happens; if the counter was opened before
    /// Start and the hour is already past closing, it closes at once.
    /// </summary>
    private void Start()
    {
        ResolveTimeSource();
        if (_timeSource == null)
        {
            return;
        }

        _timeSource.DayChanged += OnDayChanged;
        _timeSource.TimeChanged += OnTimeChanged;
        if (isOpen && _timeSource.Hour >= closingHour)
        {
            SetOpenState(false);
        }
    }

    /// <summary>
    /// Cancelling the session stops pending approaches before the object goes away.
    /// </summary>
    protected override void OnDestroy()
    {
        if (_timeSource != null)
        {
            _timeSource.DayChanged -= OnDayChanged;
            _timeSource.TimeChanged -= OnTimeChanged;
        }

        CancelOpenSession();
        base.OnDestroy();
    }

    /// <summary>
    /// Returns true only when the toggle was applied. Example: player at (1.5, 1, 5) and counter at
    /// (0, 0, 0) give 1.5² + 1² = 3.25 ≤ 2² = 4, so the counter toggles.
    /// </summary>
    public bool TryOpenFromJump(Vector3 playerPosition)
    {
        ResolveTimeSource();
        if (!CanOpenNow)
        {
            return false;
        }

        if (((Vector2)playerPosition - (Vector2)transform.position).sqrMagnitude > jumpOpeningDistance * jumpOpeningDistance)
        {
            return false;
        }

        if (stayOpenOnceOpened && isOpen)
        {
            return false;
        }

        SetOpenState(!isOpen);
        return true;
    }

    public void OpenForTutorial()
    {
        SetOpenState(true);
    }

    /// <summary>
    /// Puts a customer straight into the counter slot with no queueing or walking, creating a Story
    /// request if none exists; it fails if another customer holds the slot or this customer is
    /// still waiting in the queue, and succeeds again for the current owner.
    /// </summary>
    public bool RegisterCustomer(AbstractCharacter customer)
    {
        if (!isOpen || customer == null)
        {
            return false;
        }

        if (!_requests.TryGetValue(customer, out CustomerOrderRequest request))
        {
            request = CustomerOrderRequest.Story(customer);
            _requests.Add(customer, request);
        }

        if (_waitingRequests.Contains(request) && _counterOwner != customer)
        {
            return false;
        }

        if (_counterOwner != null && _counterOwner != customer)
        {
            return false;
        }

        _counterOwner = customer;
        _counterRequest = request;
        _customer = customer;
        _customerRequest = request;
        _customerAtCounter = true;
        return true;
    }

    /// <summary>
    /// Same as ReceiveStoryCustomer.
    /// </summary>
    public UniTask<bool> ReceiveCustomer(AbstractCharacter customer)
    {
        return ReceiveStoryCustomer(customer);
    }

    /// <summary>
    /// Fire-and-forget variant; the result of joining the queue is discarded.
    /// </summary>
    public void QueueStoryCustomer(AbstractCharacter customer)
    {
        ReceiveStoryCustomer(customer).Forget();
    }

    /// <summary>
    /// The task completes with true when the customer reaches the counter and false when refused or
    /// dropped from the queue. The quest marker is turned on here and turned off in FinishRelease.
    /// </summary>
    public UniTask<bool> ReceiveStoryCustomer(AbstractCharacter customer)
    {
        if (customer == null)
        {
            return UniTask.FromResult(false);
        }

        CustomerOrderRequest request = CustomerOrderRequest.Story(customer);
        SetQuestMarker(customer, true);
        return EnqueueRequest(request, true);
    }

    /// <summary>
    /// Regular requests must carry a customer and an order and join the back of the queue without
    /// priority.
    /// </summary>
    public UniTask<bool> ReceiveRegularCustomer(CustomerOrderRequest request)
    {
        if (request == null || request.Type != OrderType.Regular || request.Customer == null
            || request.Order == null)
        {
            return UniTask.FromResult(false);
        }

        return EnqueueRequest(request, false);
    }

    public void QueueRegularCustomer(CustomerOrderRequest request)
    {
        ReceiveRegularCustomer(request).Forget();
    }

    public void SendCustomerAway(AbstractCharacter customer)
    {
        ReleaseCustomer(customer).Forget();
    }

    /// <summary>
    /// Only the current slot holder with a known request can be released. When closed, the slot is
    /// freed at once and release finishes after the walk home. When open, the walk home starts
    /// first and the slot is freed once the customer is counterReleaseDistance away (0.3 gives a
    /// squared threshold of 0.09), has stopped, or is gone, letting the next customer approach
    /// while this one keeps walking.
    /// </summary>
    public async UniTask<bool> ReleaseCustomer(AbstractCharacter customer)
    {
        if (customer == null || _counterOwner != customer
            || !_requests.TryGetValue(customer, out CustomerOrderRequest request))
        {
            return false;
        }

        CancelRegularInteraction(customer);

        if (_customer == customer)
        {
            _customer = null;
            _customerRequest = null;
        }

        _customerAtCounter = false;
        if (!isOpen)
        {
            _waitingRequests.Remove(request);
            ClearCounterOwner(customer);
            await ReturnCustomerHome(customer);
            FinishRelease(request);
            return true;
        }

        CustomerMover mover = customer.GetComponent<CustomerMover>();
        UniTask leaveTask = ReturnCustomerHome(customer);
        try
        {
            await UniTask.WaitUntil(() => customer == null
                || Vector3.SqrMagnitude(customer.transform.position - CustomerPoint.position) >= counterReleaseDistance
                    * counterReleaseDistance
                || mover == null || !mover.IsMoving,
                PlayerLoopTiming.Update, destroyCancellationToken);
            ClearCounterOwner(customer);
            await leaveTask;
            FinishRelease(request);
            return true;
        }
        finally
        {
            // Frees the slot even if the wait is cancelled by destruction; ClearCounterOwner
            // ignores the call if someone else already owns it.
            ClearCounterOwner(customer);
        }
    }

    /// <summary>
    /// With no active order, a regular customer gets the offer flow and a story customer's cutscene
    /// is played once. With an active order, completing it makes the customer non-interactable;
    /// only regular customers are released here, and a story customer keeps the slot until
    /// ReleaseCustomer is called elsewhere.
    /// </summary>
    public bool Interact(GameObject interactor)
    {
        if (!isOpen || !_customerAtCounter || _customer == null || _customerRequest == null
            || OrderSystem.I == null)
        {
            return false;
        }

        if (OrderSystem.I.CurrentOrder == null)
        {
            if (_customerRequest.Type == OrderType.Regular)
            {
                BeginRegularInteraction(_customerRequest);
                return true;
            }

            if (_customer.CurrentCutscene == null || _customer.CurrentCutscene.IsPlaying
                || _customer.CurrentCutscene.IsFinished)
            {
                return false;
            }

            _customer.CurrentCutscene.Play();
            return true;
        }

        // Captured before CompleteOrder so the branch below uses the type of the order just handed
        // in.
        OrderType fulfilledOrderType = OrderSystem.I.CurrentOrder.Type;
        if (!OrderSystem.I.CompleteOrder())
        {
            return false;
        }

        AbstractCharacter servedCustomer = _customer;
        _customer = null;
        _customerRequest = null;
        _customerAtCounter = false;
        if (fulfilledOrderType == OrderType.Regular)
        {
            ReleaseCustomer(servedCustomer).Forget();
        }

        return true;
    }

    /// <summary>
    /// Refuses customers already known or holding the slot. Story requests go to the index given by
    /// CustomerOrderQueue and may bump an unaccepted regular customer off the counter; regular
    /// requests go to the back.
    /// </summary>
    private UniTask<bool> EnqueueRequest(CustomerOrderRequest request, bool hasStoryPriority)
    {
        AbstractCharacter customer = request.Customer;
        if (_requests.ContainsKey(customer) || _counterOwner == customer)
        {
            return UniTask.FromResult(false);
        }

        _requests.Add(customer, request);
        if (hasStoryPriority)
        {
            _waitingRequests.Insert(CustomerOrderQueue.GetInsertionIndex(_waitingRequests, true), request);
            DisplaceUnacceptedRegularCustomer();
        }
        else
        {
            _waitingRequests.Add(request);
        }

        return ServeQueuedRequest(request);
    }

    /// <summary>
    /// Per-customer loop. While not its turn, it waits for opening, walks to its queue slot and
    /// then waits until closing, its turn, or its index changes (someone ahead left or a story
    /// customer was inserted). A missing request ends the loop with false. The outer loop repeats
    /// because a displaced customer is re-queued and must wait again.
    /// </summary>
    private async UniTask<bool> ServeQueuedRequest(CustomerOrderRequest request)
    {
        AbstractCharacter customer = request.Customer;
        if (!_servingCustomers.Add(customer))
        {
            return false;
        }

        try
        {
            while (_requests.ContainsKey(customer))
            {
                while (!IsCustomersTurn(request))
                {
                    await WaitUntilOpen();
                    int waitingIndex = _waitingRequests.IndexOf(request);
                    if (waitingIndex < 0)
                    {
                        return false;
                    }

                    // If the approach fails (closing cancelled it), the inner loop goes round and
                    // waits for opening again.
                    if (await ApproachWhileOpen(customer, GetWaitingPosition(waitingIndex)))
                    {
                        int reachedWaitingIndex = waitingIndex;
                        await UniTask.WaitUntil(
                            () => !isOpen || IsCustomersTurn(request)
                                || _waitingRequests.IndexOf(request) != reachedWaitingIndex,
                            PlayerLoopTiming.Update, destroyCancellationToken);
                    }
                }

                // The slot is claimed before walking so IsCustomersTurn turns false for everyone
                // else.
                _waitingRequests.RemoveAt(0);
                _counterOwner = customer;
                _counterRequest = request;
                // Closing cancels the walk, so it is retried after reopening; the loop also ends
                // if the slot was taken away by displacement.
                while (_counterOwner == customer)
                {
                    await WaitUntilOpen();
                    if (await ApproachWhileOpen(customer, CustomerPoint))
                    {
                        break;
                    }
                }

                // The slot was lost while walking: a re-queued request starts over; otherwise the
                // customer was dropped.
                if (_counterOwner != customer)
                {
                    if (!_waitingRequests.Contains(request))
                    {
                        return false;
                    }

                    continue;
                }

                // Arrival: the customer becomes interactable and the loop ends, so
                // _servingCustomers no longer holds them.
                SoundManager.I.PlaySound(SoundID.CallToReception, 1.5f);
                _customer = customer;
                _customerRequest = request;
                _customerAtCounter = true;
                return true;
            }

            return false;
        }
        catch
        {
            // On cancellation or error the request is dropped so _requests does not keep a
            // customer without a loop.
            RemoveRequest(request);
            throw;
        }
        finally
        {
            _servingCustomers.Remove(customer);
        }
    }

    /// <summary>
    /// Used when a story customer arrives: a regular at the counter who has not accepted an offer
    /// loses the slot, any open offer is closed, and the request is re-inserted into the queue. A
    /// customer who already arrived has finished their serving loop, so a new one is started; one
    /// still walking keeps their loop, which notices the lost slot.
    /// </summary>
    private void DisplaceUnacceptedRegularCustomer()
    {
        CustomerOrderRequest counterRequest = _counterRequest;
        if (counterRequest == null || counterRequest.Type != OrderType.Regular
            || counterRequest.IsAccepted)
        {
            return;
        }

        bool hasOwnServingLoop = _servingCustomers.Contains(counterRequest.Customer);
        CancelRegularInteraction(counterRequest.Customer);
        ClearCounterOwner(counterRequest.Customer);
        if (_customer == counterRequest.Customer)
        {
            _customer = null;
            _customerRequest = null;
            _customerAtCounter = false;
        }

        _waitingRequests.Remove(counterRequest);
        _waitingRequests.Insert(CustomerOrderQueue.GetInsertionIndex(_waitingRequests, true), counterRequest);
        if (!hasOwnServingLoop)
        {
            ServeQueuedRequest(counterRequest).Forget();
        }
    }

    /// <summary>
    /// Allows only one regular offer at a time; the lock is cleared by the offer callbacks or by
    /// cancellation.
    /// </summary>
    private void BeginRegularInteraction(CustomerOrderRequest request)
    {
        if (_regularInteractionCustomer != null || request == null
            || request.Type != OrderType.Regular)
        {
            return;
        }

        _regularInteractionCustomer = request.Customer;
        ShowRegularOffer(request).Forget();
    }

    private async UniTask ShowRegularOffer(CustomerOrderRequest request)
    {
        // The flag is set before awaiting, so a repeated interaction skips the greeting.
        if (!request.GreetingShown)
        {
            request.GreetingShown = true;
            if (DialogueService.I != null)
            {
                await DialogueService.I.Say(request.Actor, request.Greeting);
            }
        }

        // The dialogue may have outlasted a closing or displacement, so the request is checked
        // again before showing the offer.
        if (!IsCurrentRegularRequest(request))
        {
            ClearRegularInteraction(request.Customer);
            return;
        }

        if (RegularOrderOfferUI.I == null)
        {
            ClearRegularInteraction(request.Customer);
            return;
        }

        // The third callback only clears the lock, leaving the customer at the counter so the
        // offer can be opened again.
        RegularOrderOfferUI.I.Show(
            request,
            () => AcceptRegularOrder(request),
            () => RejectRegularOrder(request),
            () => ClearRegularInteraction(request.Customer));
    }

    /// <summary>
    /// Marking the request accepted protects it from displacement by a story customer, and clearing
    /// the lock lets Interact hand in the order later.
    /// </summary>
    private bool AcceptRegularOrder(CustomerOrderRequest request)
    {
        if (!IsCurrentRegularRequest(request)
            || !OrderSystem.I.TryStartOrder(request.Order, OrderType.Regular))
        {
            return false;
        }

        request.IsAccepted = true;
        ClearRegularInteraction(request.Customer);
        return true;
    }

    private void RejectRegularOrder(CustomerOrderRequest request)
    {
        if (!IsCurrentRegularRequest(request))
        {
            return;
        }

        ClearRegularInteraction(request.Customer);
        ReleaseCustomer(request.Customer).Forget();
    }

    /// <summary>
    /// Every counter field must point at this request and customer, and the customer must have
    /// arrived while open, so callbacks from a stale offer do nothing.
    /// </summary>
    private bool IsCurrentRegularRequest(CustomerOrderRequest request)
    {
        return request != null && request.Type == OrderType.Regular
            && ReferenceEquals(_counterRequest, request)
            && ReferenceEquals(_customerRequest, request)
            && _counterOwner == request.Customer && _customer == request.Customer
            && _customerAtCounter && isOpen;
    }

    /// <summary>
    /// Acts only if this customer holds the offer lock; it dismisses dialogue and closes the offer
    /// UI before clearing the lock.
    /// </summary>
    private void CancelRegularInteraction(AbstractCharacter customer)
    {
        if (_regularInteractionCustomer != customer)
        {
            return;
        }

        DialogueService.I?.DismissCurrent();
        RegularOrderOfferUI.I?.CloseFor(_customerRequest);
        ClearRegularInteraction(customer);
    }

    private void ClearRegularInteraction(AbstractCharacter customer)
    {
        if (_regularInteractionCustomer == customer)
        {
            _regularInteractionCustomer = null;
        }
    }

    /// <summary>
    /// Any day change closes an open counter, subject to stayOpenOnceOpened.
    /// </summary>
    private void OnDayChanged(int day)
    {
        if (isOpen)
        {
            SetOpenState(false);
        }
    }

    private void OnTimeChanged(float hour)
    {
        if (isOpen && hour >= closingHour)
        {
            SetOpenState(false);
        }
    }

    /// <summary>
    /// If the state is unchanged, the sign only snaps to its idle pose. Opening creates a fresh
    /// session token, then brings back the customer who held the counter. Closing cancels any
    /// regular offer and the session, which stops all approaches, then sends customers home; queue
    /// and requests are kept, so their loops resume after reopening.
    /// </summary>
    private void SetOpenState(bool shouldOpen)
    {
        if (stayOpenOnceOpened && isOpen && !shouldOpen)
        {
            return;
        }

        if (isOpen == shouldOpen)
        {
            ApplySignState(false);
            return;
        }

        isOpen = shouldOpen;
        if (isOpen)
        {
            CancelOpenSession();
            _openSessionCancellation = CancellationTokenSource.CreateLinkedTokenSource(destroyCancellationToken);
            RestoreActiveCustomer().Forget();
        }
        else
        {
            if (_regularInteractionCustomer != null)
            {
                CancelRegularInteraction(_regularInteractionCustomer);
            }

            CancelOpenSession();
            _customerAtCounter = false;
            SendCustomersHome();
        }

        ApplySignState(true);
        OpenStateChanged?.Invoke(isOpen);
    }

    private void InitializeSignAnimation()
    {
        if (signAnimation == null)
        {
            // Also searches inactive children.
            signAnimation = GetComponentInChildren<SkeletonAnimation>(true);
        }

        if (signAnimation == null)
        {
            return;
        }

        signAnimation.Initialize(false, false);
    }

    /// <summary>
    /// A valid skeleton hides both fallback objects and drives the sign by animation instead.
    /// </summary>
    private void ApplySignState(bool playTransition)
    {
        if (signAnimation != null && signAnimation.valid)
        {
            if (goOpen != null)
            {
                goOpen.SetActive(false);
            }

            if (goClose != null)
            {
                goClose.SetActive(false);
            }

            PlaySignAnimation(playTransition);
            return;
        }

        if (goOpen != null)
        {
            goOpen.SetActive(isOpen);
        }

        if (goClose != null)
        {
            goClose.SetActive(!isOpen);
        }
    }

    /// <summary>
    /// Without a transition the looping state is set at once. With one, the one-shot transition
    /// plays and the looping state is queued after its duration; a mix duration of 0 makes both
    /// changes hard cuts. A missing transition falls back to the state loop.
    /// </summary>
    private void PlaySignAnimation(bool playTransition)
    {
        string stateAnimationName = isOpen ? OpenStateAnimation : ClosedStateAnimation;
        Spine.Animation stateAnimation = FindSignAnimation(stateAnimationName);
        if (stateAnimation == null)
        {
            return;
        }

        if (!playTransition)
        {
            signAnimation.AnimationState.SetAnimation(0, stateAnimation, true).MixDuration = 0f;
            return;
        }

        string transitionAnimationName = isOpen ? OpeningAnimation : ClosingAnimation;
        Spine.Animation transitionAnimation = FindSignAnimation(transitionAnimationName);
        if (transitionAnimation == null)
        {
            signAnimation.AnimationState.SetAnimation(0, stateAnimation, true).MixDuration = 0f;
            return;
        }

        signAnimation.AnimationState.SetAnimation(0, transitionAnimation, false).MixDuration = 0f;
        signAnimation.AnimationState.AddAnimation(0, stateAnimation, true, transitionAnimation.Duration).MixDuration =
            0f;
    }

    private Spine.Animation FindSignAnimation(string animationName)
    {
        Spine.Animation animation = signAnimation.Skeleton.Data.FindAnimation(animationName);
        if (animation == null)
        {
            Debug.LogWarning($"Spine animation '{animationName}' was not found.", this);
        }

        return animation;
    }

    /// <summary>
    /// Caches the first DayNightController found; the search repeats only while none is cached.
    /// </summary>
    private void ResolveTimeSource()
    {
        if (_timeSource == null)
        {
            _timeSource = FindFirstObjectByType<DayNightController>();
        }
    }

    /// <summary>
    /// The field is nulled so WaitUntilCustomerCanMove returns false until a new session exists.
    /// </summary>
    private void CancelOpenSession()
    {
        if (_openSessionCancellation == null)
        {
            return;
        }

        _openSessionCancellation.Cancel();
        _openSessionCancellation.Dispose();
        _openSessionCancellation = null;
    }

    /// <summary>
    /// Only destruction cancels this wait; closing does not.
    /// </summary>
    private UniTask WaitUntilOpen()
    {
        return UniTask.WaitUntil(() => isOpen, PlayerLoopTiming.Update, destroyCancellationToken);
    }

    /// <summary>
    /// Returns false without moving if the counter closes or the customer is destroyed while they
    /// finish walking home; otherwise returns Approach's result under the session token.
    /// </summary>
    private async UniTask<bool> ApproachWhileOpen(AbstractCharacter customer, Transform destination)
    {
        if (!await WaitUntilCustomerCanMove(customer))
        {
            return false;
        }

        return await customer.Approach(destination, _openSessionCancellation.Token);
    }

    private async UniTask<bool> ApproachWhileOpen(AbstractCharacter customer, Vector3 destination)
    {
        if (!await WaitUntilCustomerCanMove(customer))
        {
            return false;
        }

        return await customer.Approach(destination, _openSessionCancellation.Token);
    }

    private async UniTask<bool> WaitUntilCustomerCanMove(AbstractCharacter customer)
    {
        await UniTask.WaitUntil(
            () => !isOpen || customer == null || !_customersReturningHome.Contains(customer),
            PlayerLoopTiming.Update, destroyCancellationToken);
        // The session token is read right after this, so a missing session counts as not able to
        // move.
        return isOpen && customer != null && _openSessionCancellation != null;
    }

    /// <summary>
    /// A customer's turn needs a free slot and their request at the front of the queue.
    /// </summary>
    private bool IsCustomersTurn(CustomerOrderRequest request)
    {
        return _counterOwner == null && _waitingRequests.Count > 0 && _waitingRequests[0] == request;
    }

    /// <summary>
    /// Example: CustomerPoint at (5, 0, 0) with step (-0.8, 0, 0) gives (4.2, 0, 0) for index 0 and
    /// (2.6, 0, 0) for index 2.
    /// </summary>
    private Vector3 GetWaitingPosition(int index)
    {
        return CustomerPoint.position + queueStep * (index + 1);
    }

    /// <summary>
    /// A set keeps the slot holder, who is usually also _customer, from getting two walks home;
    /// requests are not removed.
    /// </summary>
    private void SendCustomersHome()
    {
        HashSet<AbstractCharacter> customers = new();
        foreach (CustomerOrderRequest request in _waitingRequests)
        {
            if (request.Customer != null)
            {
                customers.Add(request.Customer);
            }
        }

        if (_counterOwner != null)
        {
            customers.Add(_counterOwner);
        }

        if (_customer != null)
        {
            customers.Add(_customer);
        }

        foreach (AbstractCharacter customer in customers)
        {
            ReturnCustomerHome(customer).Forget();
        }
    }

    /// <summary>
    /// Only the customer who both holds the slot and is interactable is brought back, and the
    /// arrival flag is set again only if nothing changed during the walk.
    /// </summary>
    private async UniTask RestoreActiveCustomer()
    {
        AbstractCharacter customer = _customer;
        if (customer == null || _counterOwner != customer)
        {
            return;
        }

        if (await ApproachWhileOpen(customer, CustomerPoint) && isOpen
            && _counterOwner == customer && _customer == customer)
        {
            _customerAtCounter = true;
        }
    }

    /// <summary>
    /// A second call waits for the first walk home instead of starting another Leave. The current
    /// movement must stop before Leave runs, and the finally block lets the customer approach again
    /// afterwards.
    /// </summary>
    private async UniTask ReturnCustomerHome(AbstractCharacter customer)
    {
        if (customer == null)
        {
            return;
        }

        if (!_customersReturningHome.Add(customer))
        {
            await UniTask.WaitUntil(() => customer == null || !_customersReturningHome.Contains(customer),
                PlayerLoopTiming.Update, destroyCancellationToken);
            return;
        }

        try
        {
            CustomerMover mover = customer.GetComponent<CustomerMover>();
            await UniTask.WaitUntil(() => customer == null || mover == null || !mover.IsMoving,
                PlayerLoopTiming.Update, destroyCancellationToken);
            if (customer != null)
            {
                await customer.Leave();
            }
        }
        finally
        {
            _customersReturningHome.Remove(customer);
        }
    }

    /// <summary>
    /// Ignores customers who do not own the slot, so a late release cannot free another customer's
    /// slot.
    /// </summary>
    private void ClearCounterOwner(AbstractCharacter customer)
    {
        if (_counterOwner != customer)
        {
            return;
        }

        _counterOwner = null;
        _counterRequest = null;
    }

    private void FinishRelease(CustomerOrderRequest request)
    {
        RemoveRequest(request);
        SetQuestMarker(request.Customer, false);
        CustomerReleased?.Invoke(request);
    }

    /// <summary>
    /// Removing the map entry ends the customer's serving loop; the request references are cleared,
    /// but the owner and customer fields are not.
    /// </summary>
    private void RemoveRequest(CustomerOrderRequest request)
    {
        if (request == null)
        {
            return;
        }

        _waitingRequests.Remove(request);
        if (request.Customer != null)
        {
            _requests.Remove(request.Customer);
        }

        if (ReferenceEquals(_counterRequest, request))
        {
            _counterRequest = null;
        }

        if (ReferenceEquals(_customerRequest, request))
        {
            _customerRequest = null;
        }
    }

    /// <summary>
    /// Customers without a QuestCustomerMarker component are skipped.
    /// </summary>
    private static void SetQuestMarker(AbstractCharacter customer, bool visible)
    {
        if (customer == null)
        {
            return;
        }

        customer.GetComponent<QuestCustomerMarker>()?.SetVisible(visible);
    }
}
