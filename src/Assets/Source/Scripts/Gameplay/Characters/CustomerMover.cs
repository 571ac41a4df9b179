/*
 * Moves a character's transform toward a fixed point or a followed Transform, one frame at a time.
 * While it moves, it bobs and tilts a child view to fake a walk cycle, flips the view's sprites to
 * face the direction of travel, and plays footstep sounds. Awake caches the home position, the
 * view's rest pose and the sprites' original flipX values. Each move restores that pose and the
 * idle animation when it ends. Only one move can run at a time, and ReturnHome hides the view
 * again once it arrives.
 */
using System;
using Core.Foundation;
using Core.Infrastructure.Foundation;
using Cysharp.Threading.Tasks;
using UnityEngine;

[DisallowMultipleComponent]
public sealed class CustomerMover : MonoBehaviour
{
    [Header("View")]
    [SerializeField] private GameObject view;
    /// <summary>
    /// When set, the view stays hidden until the first move starts.
    /// </summary>
    [SerializeField] private bool hideViewOnAwake = true;
    [SerializeField] private Transform animatedView;
    [SerializeField] private Animator animator;
    [SerializeField] private SoundID footstep;

    [Header("Movement")]
    [SerializeField, Min(0.01f)] private float speed = 1f;
    [SerializeField, Min(0f)] private float stopDistance = 0.01f;

    [Header("Procedural Walk")]
    [SerializeField, Min(0f)] private float stepHeight = 0.04f;
    [SerializeField, Min(0f)] private float stepAngle = 4f;
    [SerializeField, Min(0.01f)] private float stepsPerUnit = 3f;
    /// <summary>
    /// Tells SetFacing which way the sprites point as drawn, so flipping is relative to this.
    /// </summary>
    [SerializeField] private bool artworkFacesRight = true;

    private static readonly int IdleAnimationState = Animator.StringToHash("Base Layer.HorseIdle");
    private static readonly int MoveAnimationState = Animator.StringToHash("Base Layer.Move");

    /// <summary>
    /// World position captured in Awake and used as the target of ReturnHome.
    /// </summary>
    private Vector3 _homePosition;
    private Vector3 _viewLocalPosition;
    private Quaternion _viewLocalRotation;
    private SpriteRenderer[] _spriteRenderers;
    private bool[] _initialFlipX;
    /// <summary>
    /// Accumulated walk-cycle angle in radians, reset to zero at the start of each move.
    /// </summary>
    private float _stepPhase;
    /// <summary>
    /// Number of half-cycles already voiced as footsteps.
    /// </summary>
    private int _lastStepIndex;

    public bool IsMoving { get; private set; }

    private void Awake()
    {
        // If nothing is assigned, the first child becomes the view, its transform the animated
        // part, and its first Animator (inactive ones included) the animator.
        if (view == null && transform.childCount > 0)
            view = transform.GetChild(0).gameObject;
        if (animatedView == null && view != null)
            animatedView = view.transform;
        if (animator == null && view != null)
            animator = view.GetComponentInChildren<Animator>(true);

        _homePosition = transform.position;
        // The pose and flip caches are taken before the view is hidden, so they hold the authored
        // rest state.
        CacheViewPose();
        CacheSpriteDirections();
        if (hideViewOnAwake && view != null)
            view.SetActive(false);
    }

    public UniTask MoveTo(Transform destination)
    {
        if (destination == null)
            throw new ArgumentNullException(nameof(destination));

        // Without a token the move cannot be cancelled, so the bool result is discarded.
        return MoveWithoutResult(destination, default, true);
    }

    public UniTask MoveTo(Vector3 destination)
    {
        return MoveWithoutResult(null, destination, false);
    }

    /// <summary>
    /// Возвращает <see langword="true"/>, если цель достигнута, и
    /// <see langword="false"/>, если движение было отменено.
    /// </summary>
    public UniTask<bool> MoveTo(Transform destination, System.Threading.CancellationToken cancellationToken)
    {
        if (destination == null)
            throw new ArgumentNullException(nameof(destination));

        return Move(destination, default, true, cancellationToken);
    }

    /// <summary>
    /// Возвращает <see langword="true"/>, если цель достигнута, и
    /// <see langword="false"/>, если движение было отменено.
    /// </summary>
    public UniTask<bool> MoveTo(Vector3 destination, System.Threading.CancellationToken cancellationToken)
    {
        return Move(null, destination, false, cancellationToken);
    }

    public async UniTask ReturnHome()
    {
        // The view is hidden only after the walk home finishes; if the move throws, the view stays
        // visible.
        await MoveWithoutResult(null, _homePosition, false);
        if (view != null)
            view.SetActive(false);
    }

    private async UniTask MoveWithoutResult(Transform destination, Vector3 fixedPosition, bool followsTransform)
    {
        await Move(destination, fixedPosition, followsTransform, System.Threading.CancellationToken.None);
    }

    private async UniTask<bool> Move(
        Transform destination,
        Vector3 fixedPosition,
        bool followsTransform,
        System.Threading.CancellationToken cancellationToken)
    {
        // A second concurrent move is refused rather than queued, because both loops would drive
        // the same transform and step state.
        if (IsMoving)
            throw new InvalidOperationException($"{name} is already moving.");

        if (view != null)
            view.SetActive(true);

        IsMoving = true;
        _stepPhase = 0f;
        _lastStepIndex = 0;
        PlayAnimation(MoveAnimationState);

        try
        {
            while (true)
            {
                // The token is checked once per frame, before each step, so a cancelled move
                // returns false without moving further.
                if (cancellationToken.IsCancellationRequested)
                    return false;

                // A followed Transform is re-read every frame, so a moving destination is chased.
                // z is pinned to the mover's own depth, so only x and y count.
                Vector3 target = followsTransform ? destination.position : fixedPosition;
                target.z = transform.position.z;

                Vector3 offset = target - transform.position;
                // Comparing squared lengths avoids a square root: with stopDistance 0.01, the
                // mover stops once within 0.0001 squared units. It then snaps exactly onto the
                // target.
                if (offset.sqrMagnitude <= stopDistance * stopDistance)
                {
                    transform.position = target;
                    return true;
                }

                SetFacing(offset.x);

                Vector3 position = transform.position;
                transform.position = Vector3.MoveTowards(position, target, speed * Time.deltaTime);

                // The step phase is driven by the distance actually covered this frame, which is
                // at most speed times deltaTime and less on the final approach, so the walk cycle
                // matches the ground covered.
                float movedDistance = Vector3.Distance(position, transform.position);
                AnimateStep(movedDistance);

                // If the object is destroyed mid-move, the destroy token cancels the loop; the
                // finally block still runs.
                await UniTask.Yield(PlayerLoopTiming.Update, destroyCancellationToken);
            }
        }
        finally
        {
            // Runs on arrival, cancellation and exceptions alike, so the view never stays mid-bob
            // or tilted and IsMoving is always cleared.
            PlayAnimation(IdleAnimationState);
            ResetViewPose();
            IsMoving = false;
        }
    }

    private void CacheViewPose()
    {
        if (animatedView == null)
            return;

        _viewLocalPosition = animatedView.localPosition;
        _viewLocalRotation = animatedView.localRotation;
    }

    private void CacheSpriteDirections()
    {
        if (view == null)
        {
            _spriteRenderers = Array.Empty<SpriteRenderer>();
            _initialFlipX = Array.Empty<bool>();
            return;
        }

        _spriteRenderers = view.GetComponentsInChildren<SpriteRenderer>(true);
        _initialFlipX = new bool[_spriteRenderers.Length];
        for (int i = 0; i < _spriteRenderers.Length; i++)
            _initialFlipX[i] = _spriteRenderers[i].flipX;
    }

    private void SetFacing(float direction)
    {
        // Purely vertical moves keep the previous facing instead of snapping to one side.
        if (Mathf.Approximately(direction, 0f))
            return;

        var facesRight = direction > 0f;
        // Example: with artwork facing right and a move to the left, flip is true, so each
        // sprite's flipX becomes the inverse of its cached value. Sprites that were authored
        // already flipped stay consistent.
        bool flip = facesRight != artworkFacesRight;
        for (int i = 0; i < _spriteRenderers.Length; i++)
            _spriteRenderers[i].flipX = _initialFlipX[i] ^ flip;
    }

    private void AnimateStep(float movedDistance)
    {
        if (animatedView == null)
            return;

        // One unit of travel adds stepsPerUnit full sine cycles: with 3 steps per unit, 1 unit
        // adds 6π radians.
        _stepPhase += movedDistance * stepsPerUnit * Mathf.PI * 2f;
        float wave = Mathf.Sin(_stepPhase);
        animatedView.localPosition =
            _viewLocalPosition + Vector3.up * (Mathf.Abs(wave) * stepHeight);
        animatedView.localRotation =
            _viewLocalRotation * Quaternion.Euler(0f, 0f, wave * stepAngle);
        // Each multiple of π is one footstep, so 6π yields six footsteps per unit. Because the
        // greater-than check jumps straight to the latest index, at most one sound plays per frame
        // even if several boundaries are crossed.
        int stepIndex = Mathf.FloorToInt(_stepPhase / Mathf.PI);
        if (stepIndex > _lastStepIndex)
        {
            _lastStepIndex = stepIndex;
            // Footsteps are heard only while the area mode is Surface.
            if (SingletonMono<GameModeController>.I.Area.State == AreaMode.Surface)
                PlayFootstep();
        }
    }

    private void PlayFootstep()
    {
        Singleton<SoundManager>.I.PlaySound(footstep, 0.4f);
    }

    private void ResetViewPose()
    {
        if (animatedView == null)
            return;

        animatedView.localPosition = _viewLocalPosition;
        animatedView.localRotation = _viewLocalRotation;
    }

    private void PlayAnimation(int stateHash)
    {
        // Skipped when there is no animator or no controller, so movers without animation still
        // walk.
        if (animator == null || animator.runtimeAnimatorController == null)
            return;

        // Restarts the state from time zero on layer 0.
        animator.Play(stateHash, 0, 0f);
    }
}
