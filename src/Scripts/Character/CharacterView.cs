/*
 * Picks and plays the character's Spine animations on track 0 from the movement state that
 * SetState receives on each update, using the "Mine_" prefix in the Mine area and "Forge_"
 * otherwise. Mining and landing are one-shot animations that hold the current animation until they
 * complete or mining movement unlocks. When an animation completes, OnAnimationComplete returns to
 * a stable animation, and after a base idle loop it may play an idle variation. Spine events drive
 * sounds, dust and the mining impact callback. Tile destruction notifications from DiggingEvents
 * move a single particle system or a round-robin pool of copies, and LateUpdate deactivates pooled
 * copies once they finish.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Tilemaps;
using Spine;
using Spine.Unity;
using Core.Foundation;
using Core.Infrastructure.Foundation;

/// <summary>
/// Drives the character's Spine animations from the Mine or Forge set, plays
/// an idle variation after an idle loop completes, and emits sound and
/// particle feedback.
/// </summary>
[DisallowMultipleComponent]
public class CharacterView : MonoBehaviour
{
    private const string ClimbAnimation = "Climb_ladder";
    private const string FootstepEvent = "Footstep";
    private const string ClimbStepEvent = "ClimbStep";
    private const string LandEvent = "Land";
    private const string PickaxeHitEvent = "PickaxeHit";
    private const string PickaxeMissEvent = "PickaxeMiss";
    /// <summary>
    /// Drops smaller than this, in world units, keep the grounded animation, so stepping off a 0.1
    /// unit edge never plays a fall.
    /// </summary>
    private const float MinimumFallAnimationDistance = 0.2f;

    [SerializeField]
    [Min(0f)]
    private float mixDuration = 0.12f;

    [Header("Mining movement")]
    [SerializeField]
    [Min(0f)]
    private float postMiningLocomotionMixDuration = 0.04f;

    /// <summary>
    /// Share of the mining animation's scaled duration after which CanMove turns true again; at 85
    /// and a 0.6 s swing, movement is locked for 0.51 s.
    /// </summary>
    [SerializeField]
    [UnityEngine.Range(0f, 100f)]
    [Tooltip("Процент анимации удара, после которого снова разрешено движение.")]
    private float miningMovementUnlockPercent = 85f;

    /// <summary>
    /// Together with the two tile distances, this sets how far the character moves during one walk
    /// or run cycle; GetMovementTimeScale uses it to match animation speed to world speed.
    /// </summary>
    [SerializeField]
    [Min(0.01f)]
    private float movementTileSize = 1f;

    [SerializeField]
    [Min(0.01f)]
    private float walkDistanceInTiles = 0.5f;

    [SerializeField]
    [Min(0.01f)]
    private float runDistanceInTiles = 1f;

    [Header("Climbing")]
    [SerializeField]
    [Min(0f)]
    private float climbAnimationSpeed = 1.5f;

    [SerializeField]
    [Min(0f)]
    private float climbSideAnimationSpeed = 0.3f;

    [Header("Jump")]
    [SerializeField]
    [Min(0.01f)]
    private float landingAnimationSpeed = 1.5f;

    /// <summary>
    /// InitializeTileDestroyedParticlePool still clamps this to at least one copy.
    /// </summary>
    [SerializeField]
    [Min(1)]
    private int tileDestroyedParticlePoolSize = 16;

    [Header("Spine")]
    [SerializeField]
    private SkeletonAnimation skeletonAnimation;

    [Header("Feedback")]
    [SerializeField]
    private ParticleSystem jumpStartDust;

    [SerializeField]
    private ParticleSystem landingDust;

    [SerializeField]
    private ParticleSystem walkDust;

    [SerializeField]
    private ParticleSystem runDust;

    [SerializeField]
    private ParticleSystem pickaxeGroundHitParticles;

    [SerializeField]
    private ParticleSystem tileDestroyedParticles;

    /// <summary>
    /// Name and entry of the last animation set through PlayAnimation; they let unchanged
    /// animations keep playing and let completion callbacks ignore entries that were replaced.
    /// </summary>
    private string currentAnimation;
    private TrackEntry currentEntry;
    /// <summary>
    /// Callback for the current swing; it is kept only when the swing will hit, and
    /// miningImpactApplied makes sure it runs at most once.
    /// </summary>
    private Action miningImpact;
    private bool miningImpactApplied;
    private bool miningWillHit;
    private bool miningHitIsInvulnerable;
    private bool isMining;
    private bool isLanding;
    private bool isTalking;
    private bool isClimbing;
    private bool isRunning;
    private bool isGrounded;
    /// <summary>
    /// Fall tracking for ResolveAnimationGrounded: a pending fall records its start height, and a
    /// started airborne state persists until a real landing.
    /// </summary>
    private bool fallAnimationPending;
    private bool airborneAnimationStarted;
    /// <summary>
    /// False until the first SetState, so the very first update never triggers landing or jump
    /// feedback from the default isGrounded value.
    /// </summary>
    private bool groundStateInitialized;
    private bool idleVariationPlaying;
    private AreaMode areaMode = AreaMode.Surface;
    private float moveDirection;
    private float climbDirection;
    private float horizontalVelocity;
    private float verticalVelocity;
    private float fallAnimationStartY;
    /// <summary>
    /// Time.time before which CanMove is false; it starts at zero, so movement is allowed until the
    /// first mining swing sets it.
    /// </summary>
    private float movementLockedUntilTime;
    private Transform tileDestroyedParticlePoolRoot;
    private readonly List<ParticleSystem> tileDestroyedParticlePool = new();
    /// <summary>
    /// Round-robin cursor into the pool and count of pooled copies currently active; LateUpdate
    /// skips its scan while the count is zero.
    /// </summary>
    private int nextTileDestroyedParticle;
    private int activeTileDestroyedParticles;

    public bool IsMining
    {
        get
        {
            return isMining;
        }
    }

    public bool CanMove
    {
        get
        {
            return Time.time >= movementLockedUntilTime;
        }
    }

    /// <summary>
    /// Finds the skeleton and initializes it before anything reads AnimationState; on failure the
    /// component disables itself so no later code runs against an invalid skeleton.
    /// </summary>
    private void Awake()
    {
        if (skeletonAnimation == null)
        {
            skeletonAnimation = GetComponentInChildren<SkeletonAnimation>(true);
        }

        if (skeletonAnimation == null)
        {
            Debug.LogError("CharacterView requires a SkeletonAnimation.", this);
            enabled = false;
            return;
        }

        skeletonAnimation.Initialize(false);

        if (!skeletonAnimation.valid)
        {
            Debug.LogError("CharacterView could not initialize its Spine skeleton.", this);
            enabled = false;
            return;
        }

        // isGrounded is still false here, so this first refresh chooses the area's jump_fall
        // animation until SetState supplies real state.
        RefreshStableAnimation(true);
        InitializeTileDestroyedParticlePool();
    }

    /// <summary>
    /// Digging events are subscribed even without a valid skeleton, so tile particles and sounds
    /// still work; Spine handlers need a valid AnimationState.
    /// </summary>
    private void OnEnable()
    {
        DiggingEvents.TileDestroyed += OnTileDestroyed;
        DiggingEvents.TileDestructionParticlesRequested += OnTileDestructionParticlesRequested;

        if (skeletonAnimation == null || !skeletonAnimation.valid)
        {
            return;
        }

        skeletonAnimation.AnimationState.Event += OnSpineEvent;
        skeletonAnimation.AnimationState.Complete += OnAnimationComplete;
    }

    /// <summary>
    /// Applies the current movement state to the animation.
    /// </summary>
    /// <param name="horizontal">Horizontal movement input in the range [-1, 1].</param>
    /// <param name="vertical">Vertical movement input in the range [-1, 1].</param>
    /// <param name="facingDirection">Horizontal facing direction.</param>
    /// <param name="grounded">Whether the character currently has ground support.</param>
    /// <param name="climbing">Whether the character is currently climbing a ladder.</param>
    /// <param name="jumped">Whether a jump started on this update.</param>
    /// <param name="running">Whether running speed is active.</param>
    public void SetState(float horizontal, float vertical, Vector2 facingDirection, bool grounded, bool climbing, bool jumped, bool running, float velocityX, float velocityY)
    {
        // Captured before isClimbing is overwritten so that leaving a ladder can be told apart
        // from leaving the ground.
        bool wasClimbing = isClimbing;
        // From here on, grounded is the animation's view of ground contact, including the
        // short-drop tolerance and the sticky airborne state.
        grounded = ResolveAnimationGrounded(
            grounded,
            climbing,
            jumped,
            velocityY);

        moveDirection = Mathf.Clamp(horizontal, -1f, 1f);
        climbDirection = Mathf.Clamp(
            vertical,
            -1f,
            1f);
        horizontalVelocity = velocityX;
        verticalVelocity = velocityY;
        isClimbing = climbing;
        isRunning = running;
        SetFacing(facingDirection.x);

        // The area is read on each call; a change restarts the current animation so the other
        // prefix's animation set takes over.
        AreaMode nextAreaMode = GetAreaMode();
        bool areaChanged = nextAreaMode != areaMode;
        areaMode = nextAreaMode;

        // A landing is a change from air to ground in which no ladder is involved on either side.
        if (groundStateInitialized
            && !isGrounded
            && grounded
            && !wasClimbing
            && !climbing)
        {
            PlayLanding();
        }
        else if (groundStateInitialized
            && (isGrounded || wasClimbing)
            && !grounded
            && !climbing
            && velocityY > 0.05f)
        {
            PlayJumpFeedback();
        }

        isGrounded = grounded;
        groundStateInitialized = true;

        if (areaChanged)
        {
            CancelIdleVariation();
        }

        // A swing can be cut short only after its impact has run, the movement lock has expired,
        // and the character stands on the ground with horizontal input.
        bool miningMovementUnlocked = isMining
            && miningImpactApplied
            && CanMove
            && grounded
            && !climbing
            && Mathf.Abs(moveDirection) > 0.01f;

        // Otherwise the mining animation keeps playing untouched and none of the state below is
        // refreshed.
        if (isMining && !miningMovementUnlocked)
        {
            return;
        }

        if (miningMovementUnlocked)
        {
            FinishMining();
        }

        // A landing animation is left to finish; OnAnimationComplete clears isLanding and
        // refreshes.
        if (isLanding)
        {
            return;
        }

        // An idle variation keeps playing while the character stays idle; any input lets the
        // refresh below replace it.
        if (idleVariationPlaying && CanPlayIdle())
        {
            return;
        }

        // Forcing makes PlayAnimation set the animation again even when its name matches
        // currentAnimation.
        RefreshStableAnimation(areaChanged || miningMovementUnlocked);

        // Leaving a cut-short swing blends into locomotion faster than the normal mix.
        if (miningMovementUnlocked && currentEntry != null)
        {
            currentEntry.MixDuration = postMiningLocomotionMixDuration;
        }
    }

    /// <summary>
    /// Returns the grounded value the animation should use. Walking off a ledge at y = 5: the first
    /// ungrounded call records 5, at y = 4.9 the distance of 0.1 still returns true, and at y =
    /// 4.75 the distance of 0.25 starts the airborne state, which lasts until grounded with a
    /// vertical velocity of at most 0.05.
    /// </summary>
    private bool ResolveAnimationGrounded(
        bool grounded,
        bool climbing,
        bool jumped,
        float velocityY)
    {
        // Ladders bypass fall tracking entirely and reset it.
        if (climbing)
        {
            ResetAirborneAnimationState();
            return grounded;
        }

        // A jump goes airborne at once, without waiting for the minimum fall distance.
        if (jumped)
        {
            fallAnimationPending = false;
            airborneAnimationStarted = true;
            return false;
        }

        if (airborneAnimationStarted)
        {
            // Stay airborne until the character is grounded again and no
            // longer moving upwards.

            if (!grounded || velocityY > 0.05f)
            {
                return false;
            }

            ResetAirborneAnimationState();
            return true;
        }

        if (grounded)
        {
            ResetAirborneAnimationState();
            return true;
        }

        if (!fallAnimationPending)
        {
            fallAnimationPending = true;
            fallAnimationStartY = transform.position.y;
        }

        // Drops shorter than the minimum fall distance keep the grounded
        // animation.
        float verticalDistance = fallAnimationStartY - transform.position.y;
        if (verticalDistance < MinimumFallAnimationDistance)
        {
            return true;
        }

        fallAnimationPending = false;
        airborneAnimationStarted = true;
        return false;
    }

    /// <summary>
    /// Also moves the fall baseline to the current height, so the next fall is measured from here.
    /// </summary>
    private void ResetAirborneAnimationState()
    {
        fallAnimationPending = false;
        airborneAnimationStarted = false;
        fallAnimationStartY = transform.position.y;
    }

    /// <summary>
    /// Starts one pickaxe swing and returns false when a swing is already running, the direction is
    /// zero or the animation is missing. The normalized vertical component picks the animation: (1,
    /// 1) becomes (0.707, 0.707), so it plays "bit_up" facing right, and a purely vertical swing
    /// keeps the given facing.
    /// </summary>
    public bool PlayMining(Vector2 direction, Vector2 facingDirection, bool willHit, bool hitIsInvulnerable, Action onImpact)
    {
        if (isMining || direction.sqrMagnitude <= Mathf.Epsilon)
        {
            return false;
        }

        direction.Normalize();

        if (Mathf.Abs(direction.x) > 0.01f)
        {
            SetFacing(direction.x);
        }
        else
        {
            SetFacing(facingDirection.x);
        }

        string directionName = direction.y > 0.5f
            ? "bit_up"
            : direction.y < -0.5f
                ? "bit_down"
                : "bit_side";

        string animationName = "Mine_" + directionName;

        // A miss variant exists only for up and side swings and is used only when the animation
        // has it; otherwise the hit animation plays.
        if (!willHit && directionName != "bit_down")
        {
            string missAnimation = animationName + "_miss";

            if (HasAnimation(missAnimation))
            {
                animationName = missAnimation;
            }
        }

        if (!HasAnimation(animationName))
        {
            return false;
        }

        CancelIdleVariation();
        isLanding = false;
        isMining = true;
        miningWillHit = willHit;
        miningHitIsInvulnerable = hitIsInvulnerable;
        // The impact callback runs from the PickaxeHit or PickaxeMiss event, or at completion if
        // neither event fired.
        miningImpact = willHit ? onImpact : null;
        miningImpactApplied = false;

        TrackEntry miningEntry = PlayAnimation(animationName, false, true);

        if (miningEntry != null)
        {
            // Real playback time is the duration divided by the time scale, floored at 0.01 to
            // avoid dividing by zero; a 0.6 s clip at scale 1 with 85 percent locks movement for
            // 0.51 s.
            float animationDuration = miningEntry.Animation.Duration
                / Mathf.Max(miningEntry.TimeScale, 0.01f);

            movementLockedUntilTime = Time.time
                + animationDuration * miningMovementUnlockPercent * 0.01f;
        }

        return true;
    }

    /// <summary>
    /// Repeated values are ignored; the forced refresh is skipped during mining and landing because
    /// those finish on their own.
    /// </summary>
    public void SetTalking(bool value)
    {
        if (isTalking == value)
        {
            return;
        }

        isTalking = value;

        if (value)
        {
            CancelIdleVariation();
        }

        if (!isMining && !isLanding)
        {
            RefreshStableAnimation(true);
        }
    }

    /// <summary>
    /// Chooses the looping animation by priority: ladder, airborne, talking (Surface only),
    /// horizontal movement, looking up or down (Mine only), then base idle. Every branch except
    /// base idle cancels any idle variation.
    /// </summary>
    private void RefreshStableAnimation(bool force = false)
    {
        if (isClimbing)
        {
            TrackEntry climbEntry = PlayAnimation(ClimbAnimation, true, force);

            if (climbEntry != null)
            {
                float verticalSpeed = Mathf.Abs(climbDirection);

                if (verticalSpeed > 0.01f)
                {
                    // Vertical input sets the climb speed with a floor of 0.35; an input of 0.2
                    // gives 0.35 × 1.5 = 0.525.
                    climbEntry.TimeScale =
                        Mathf.Max(0.35f, verticalSpeed)
                        * climbAnimationSpeed;
                }
                else
                {
                    // Pause the climb animation while hanging still and play
                    // it slowly while moving sideways on the ladder.

                    climbEntry.TimeScale =
                        Mathf.Abs(horizontalVelocity) > 0.01f
                            ? climbSideAnimationSpeed
                            : 0f;
                }
            }

            CancelIdleVariation();
            return;
        }

        if (!isGrounded)
        {
            // Rising faster than 0.05 shows the jump start; anything else, including hovering,
            // shows the fall.
            string animationPostfix = verticalVelocity > 0.05f
                    ? "jump_start"
                    : "jump_fall";

            PlayAnimation(
                GetAreaPrefix()
                + animationPostfix,
                true,
                force);

            CancelIdleVariation();
            return;
        }

        if (isTalking && areaMode == AreaMode.Surface)
        {
            PlayAnimation("Forge_talk", true, force);
            CancelIdleVariation();
            return;
        }

        if (Mathf.Abs(moveDirection) > 0.01f)
        {
            // Running only has its own animation in the Mine; on the surface the walk animation
            // plays at any speed.
            string animationName = areaMode == AreaMode.Mine && isRunning
                ? "run"
                : "walk";

            TrackEntry locomotionEntry = PlayAnimation(
                GetAreaPrefix() + animationName,
                true,
                force);

            if (locomotionEntry != null)
            {
                // The time scale follows the real horizontal speed, so the character stops
                // animating when blocked even while input is held.
                locomotionEntry.TimeScale = GetMovementTimeScale(
                    locomotionEntry,
                    Mathf.Abs(horizontalVelocity),
                    animationName == "run" ? runDistanceInTiles : walkDistanceInTiles);
            }

            CancelIdleVariation();
            return;
        }

        // With no horizontal movement in the Mine, vertical input makes the character look in that
        // direction.
        if (areaMode == AreaMode.Mine && Mathf.Abs(climbDirection) > 0.01f)
        {
            string animationName =
                climbDirection > 0f
                    ? "look_up"
                    : "look_down";

            PlayAnimation(
                "Mine_" + animationName,
                true,
                force);

            CancelIdleVariation();
            return;
        }

        // Base idle loops; each completed loop gives OnAnimationComplete a chance to play a
        // variation.
        PlayAnimation(GetAreaPrefix() + "idle_01", true, force);
    }

    /// <summary>
    /// Picks idle_02 or idle_03 with equal odds and plays it once; if the chosen one is missing,
    /// base idle simply continues.
    /// </summary>
    private void PlayIdleVariation()
    {
        string animationName = UnityEngine.Random.value < 0.5f ? "idle_02" : "idle_03";
        string variationAnimation = GetAreaPrefix() + animationName;

        if (!HasAnimation(variationAnimation))
        {
            return;
        }

        idleVariationPlaying = true;
        PlayAnimation(variationAnimation, false, true);
    }

    /// <summary>
    /// Landing is skipped during a swing; if the landing animation is missing, isLanding is cleared
    /// again so SetState is not blocked indefinitely.
    /// </summary>
    private void PlayLanding()
    {
        if (isMining)
        {
            return;
        }

        CancelIdleVariation();
        isLanding = true;

        TrackEntry landingEntry = PlayAnimation(GetAreaPrefix() + "jump_landing", false, true);

        if (landingEntry == null)
        {
            isLanding = false;
            return;
        }

        landingEntry.TimeScale = landingAnimationSpeed;
    }

    private void PlayJumpFeedback()
    {
        SoundManager sounds = Singleton<SoundManager>.I;

        if (sounds != null && sounds.HasSound(SoundID.Jump))
        {
            sounds.PlaySound(SoundID.Jump, 0.4f);
        }

        RestartParticle(jumpStartDust);
    }

    /// <summary>
    /// Stopping with clear before playing restarts a burst from the beginning even if the previous
    /// one is still alive.
    /// </summary>
    private static void RestartParticle(ParticleSystem particles)
    {
        if (particles == null)
        {
            return;
        }

        particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        particles.Play(true);
    }

    /// <summary>
    /// Without force, an unchanged name returns the running entry, so looping animations continue
    /// across updates. A missing animation logs a warning, returns null and leaves currentAnimation
    /// as it was. Every animation goes to track 0 with the configured mix duration.
    /// </summary>
    private TrackEntry PlayAnimation(string animationName, bool loop, bool force = false)
    {
        if (!force && currentAnimation == animationName)
        {
            return currentEntry;
        }

        Spine.Animation targetAnimation = skeletonAnimation.Skeleton.Data.FindAnimation(animationName);

        if (targetAnimation == null)
        {
            Debug.LogWarning("Spine animation '" + animationName + "' was not found.", this);
            return null;
        }

        currentAnimation = animationName;
        currentEntry = skeletonAnimation.AnimationState.SetAnimation(0, targetAnimation, loop);
        currentEntry.MixDuration = mixDuration;
        return currentEntry;
    }

    private bool HasAnimation(string animationName)
    {
        return skeletonAnimation.Skeleton.Data.FindAnimation(animationName) != null;
    }

    /// <summary>
    /// Scales the animation so that one full cycle covers distanceInTiles × movementTileSize world
    /// units. At a speed of 2, a tile size of 1, a walk distance of 0.5 and a 0.8 s clip, the scale
    /// is 2 / 0.5 × 0.8 = 3.2, so one cycle takes 0.25 s and covers 0.5 units.
    /// </summary>
    private float GetMovementTimeScale(TrackEntry entry, float worldSpeed, float distanceInTiles)
    {
        if (worldSpeed <= 0.01f)
        {
            return 0f;
        }

        float targetDistance = movementTileSize * distanceInTiles;
        return worldSpeed / targetDistance * entry.Animation.Duration;
    }

    /// <summary>
    /// Only track 0 events are handled. Footstep dust requires the event's entry to be the current
    /// one, so an animation that is mixing out plays its sound but spawns no dust.
    /// </summary>
    private void OnSpineEvent(TrackEntry trackEntry, global::Spine.Event spineEvent)
    {
        if (trackEntry.TrackIndex != 0)
        {
            return;
        }

        switch (spineEvent.Data.Name)
        {
            case FootstepEvent:
                PlaySound(SoundID.Footstep, 0.2f);

                if (isGrounded && !isClimbing && ReferenceEquals(trackEntry, currentEntry))
                {
                    RestartParticle(isRunning ? runDust : walkDust);
                }

                break;
            case ClimbStepEvent:
                PlaySound(SoundID.LadderClimb, 0.1f);
                break;
            case LandEvent:
                PlaySound(SoundID.Land, 0.4f);
                RestartParticle(landingDust);
                break;
            // Sound choice: an invulnerable target wins, then dirt for a hit and stone otherwise;
            // hits play louder.
            case PickaxeHitEvent:
                PlaySound(miningHitIsInvulnerable
                    ? SoundID.Invulnerable
                    : miningWillHit
                        ? SoundID.PickaxeHitDirt
                        : SoundID.PickaxeHitStone,
                    miningWillHit ? 0.8f : 0.65f);
                ApplyMiningImpact();
                break;
            case PickaxeMissEvent:
                PlaySound(SoundID.PickaxeSwing, 0.65f);
                ApplyMiningImpact();
                break;
        }
    }

    /// <summary>
    /// Places the ground-hit burst at the impact point, facing away from the swing. Atan2 gives the
    /// angle of the burst direction, and subtracting 90 turns local up onto it: a downward swing
    /// bursts along (0, 1), giving 90 − 90 = 0.
    /// </summary>
    public void PlayPickaxeGroundHit(Vector3 impactPosition, Vector2 direction)
    {
        if (pickaxeGroundHitParticles == null)
        {
            return;
        }

        direction = direction.sqrMagnitude > 0.01f
            ? direction.normalized
            : Vector2.down;

        Transform pickaxeParticles = pickaxeGroundHitParticles.transform;
        pickaxeParticles.position = impactPosition;

        Vector2 burstDirection = -direction;
        float rotation = Mathf.Atan2(
            burstDirection.y,
            burstDirection.x) * Mathf.Rad2Deg - 90f;

        pickaxeParticles.rotation = Quaternion.Euler(0f, 0f, rotation);
        RestartParticle(pickaxeGroundHitParticles);
    }

    /// <summary>
    /// Uses the single template particle system instead of the pool, so a second destruction
    /// restarts it at the new cell; the break sound plays even without particles.
    /// </summary>
    private void OnTileDestroyed(Tilemap tilemap, Vector3Int cell)
    {
        if (tileDestroyedParticles != null && tilemap != null)
        {
            tileDestroyedParticles.transform.position = tilemap.GetCellCenterWorld(cell);
            RestartParticle(tileDestroyedParticles);
        }

        PlaySound(SoundID.BlockBreak, 0.85f);
    }
    /// <summary>
    /// Takes a pooled copy so that several cells can show particles at once, placed at the cell
    /// centre with the template's rotation.
    /// </summary>
    private void OnTileDestructionParticlesRequested(
        Tilemap tilemap,
        Vector3Int cell)
    {
        if (tileDestroyedParticles == null || tilemap == null)
        {
            return;
        }

        ParticleSystem targetParticles =
            GetPooledTileDestroyedParticles();

        if (targetParticles == null)
        {
            return;
        }

        targetParticles.transform.SetPositionAndRotation(
            tilemap.GetCellCenterWorld(cell),
            tileDestroyedParticles.transform.rotation);

        // The active count grows only when a copy goes from inactive to active; recycling an
        // active copy keeps the count balanced with the decrements in LateUpdate.
        if (!targetParticles.gameObject.activeSelf)
        {
            activeTileDestroyedParticles++;
        }

        targetParticles.gameObject.SetActive(true);
        RestartParticle(targetParticles);
    }

    /// <summary>
    /// Builds the pool once; both a missing template and an already filled pool return early.
    /// Copies are parented under a new object at the top of this hierarchy and start stopped and
    /// inactive.
    /// </summary>
    private void InitializeTileDestroyedParticlePool()
    {
        if (tileDestroyedParticles == null
            || tileDestroyedParticlePool.Count > 0)
        {
            return;
        }

        GameObject root = new(
            name + " Tile Destruction Particle Pool");

        tileDestroyedParticlePoolRoot = root.transform;

        tileDestroyedParticlePoolRoot.SetParent(
            transform.root,
            false);

        int size = Mathf.Max(1, tileDestroyedParticlePoolSize);

        for (int index = 0; index < size; index++)
        {
            ParticleSystem particles = Instantiate(
                tileDestroyedParticles,
                tileDestroyedParticlePoolRoot);

            particles.name = string.Format(
                "{0} Pooled {1}",
                tileDestroyedParticles.name,
                index + 1);

            particles.Stop(
                true,
                ParticleSystemStopBehavior.StopEmittingAndClear);

            particles.gameObject.SetActive(false);
            tileDestroyedParticlePool.Add(particles);
        }
    }

    /// <summary>
    /// Scans round-robin from the cursor for a copy that is inactive or finished and moves the
    /// cursor past it. If every copy is busy, the copy at the cursor is restarted: with 16 busy
    /// copies and the cursor at 3, copy 3 is reused and the cursor moves to 4.
    /// </summary>
    private ParticleSystem GetPooledTileDestroyedParticles()
    {
        if (tileDestroyedParticlePool.Count == 0)
        {
            InitializeTileDestroyedParticlePool();
        }

        int size = tileDestroyedParticlePool.Count;

        if (size == 0)
        {
            return null;
        }

        for (int offset = 0; offset < size; offset++)
        {
            int index = (nextTileDestroyedParticle + offset) % size;

            ParticleSystem candidate =
                tileDestroyedParticlePool[index];

            if (!candidate.gameObject.activeSelf
                || !candidate.IsAlive(true))
            {
                nextTileDestroyedParticle = (index + 1) % size;
                return candidate;
            }
        }

        ParticleSystem recycled =
            tileDestroyedParticlePool[nextTileDestroyedParticle];

        nextTileDestroyedParticle =
            (nextTileDestroyedParticle + 1) % size;

        return recycled;
    }

    /// <summary>
    /// Deactivates pooled copies whose particles have all died, which makes them free for
    /// GetPooledTileDestroyedParticles.
    /// </summary>
    private void LateUpdate()
    {
        // Skip the pool scan while no pooled particles are active.
        if (activeTileDestroyedParticles == 0)
        {
            return;
        }

        for (int index = 0;
             index < tileDestroyedParticlePool.Count;
             index++)
        {
            ParticleSystem particles =
                tileDestroyedParticlePool[index];

            if (!particles.gameObject.activeSelf
                || particles.IsAlive(true))
            {
                continue;
            }

            particles.gameObject.SetActive(false);
            activeTileDestroyedParticles--;
        }
    }

    /// <summary>
    /// Completions of replaced entries are ignored. Looping entries report completion once per
    /// loop, which is how base idle gets its variation chance.
    /// </summary>
    private void OnAnimationComplete(TrackEntry trackEntry)
    {
        if (!ReferenceEquals(trackEntry, currentEntry))
        {
            return;
        }

        // A swing that ends without its impact event still applies the impact here, before
        // returning to a stable animation.
        if (isMining)
        {
            ApplyMiningImpact();
            FinishMining();
            RefreshStableAnimation(true);
            return;
        }

        if (isLanding)
        {
            isLanding = false;
            RefreshStableAnimation(true);
            return;
        }

        if (idleVariationPlaying)
        {
            idleVariationPlaying = false;
            RefreshStableAnimation(true);
            return;
        }

        string baseIdle = GetAreaPrefix() + "idle_01";

        if (CanPlayIdle() && currentAnimation == baseIdle)
        {
            PlayIdleVariation();
        }
    }

    /// <summary>
    /// Runs the impact callback at most once per swing; PlayMining clears the flag for the next
    /// one.
    /// </summary>
    private void ApplyMiningImpact()
    {
        if (miningImpactApplied)
        {
            return;
        }

        miningImpactApplied = true;
        miningImpact?.Invoke();
    }

    /// <summary>
    /// miningImpactApplied is left true here; later calls to ApplyMiningImpact do nothing until the
    /// next PlayMining.
    /// </summary>
    private void FinishMining()
    {
        isMining = false;
        miningWillHit = false;
        miningHitIsInvulnerable = false;
        miningImpact = null;
    }

    /// <summary>
    /// Flips the skeleton by the sign of ScaleX while keeping its size; near-zero input keeps the
    /// last facing.
    /// </summary>
    private void SetFacing(float direction)
    {
        if (Mathf.Abs(direction) <= 0.01f)
        {
            return;
        }

        float absoluteScale = Mathf.Abs(skeletonAnimation.Skeleton.ScaleX);
        skeletonAnimation.Skeleton.ScaleX = direction > 0f ? absoluteScale : -absoluteScale;
    }

    /// <summary>
    /// Idle variations need the character grounded, off the ladder, silent and without input on
    /// either axis.
    /// </summary>
    private bool CanPlayIdle()
    {
        return isGrounded
            && !isClimbing
            && !isTalking
            && Mathf.Abs(moveDirection) <= 0.01f
            && Mathf.Abs(climbDirection) <= 0.01f;
    }

    private void CancelIdleVariation()
    {
        idleVariationPlaying = false;
    }

    private string GetAreaPrefix()
    {
        return areaMode == AreaMode.Mine ? "Mine_" : "Forge_";
    }

    /// <summary>
    /// Falls back to Surface when no controller or area is available, which selects the "Forge_"
    /// animations.
    /// </summary>
    private static AreaMode GetAreaMode()
    {
        GameModeController controller = SingletonMono<GameModeController>.I;

        if (controller == null || controller.Area == null)
        {
            return AreaMode.Surface;
        }

        return controller.Area.State;
    }

    /// <summary>
    /// Sounds that the manager does not have, or a missing manager, are skipped without an error.
    /// </summary>
    private static void PlaySound(SoundID sound, float volume)
    {
        SoundManager sounds = Singleton<SoundManager>.I;

        if (sounds == null || !sounds.HasSound(sound))
        {
            return;
        }

        sounds.PlaySound(sound, volume);
    }

    /// <summary>
    /// Mirrors OnEnable; the Spine handlers are removed only while an AnimationState still exists.
    /// </summary>
    private void OnDisable()
    {
        DiggingEvents.TileDestroyed -= OnTileDestroyed;
        DiggingEvents.TileDestructionParticlesRequested -= OnTileDestructionParticlesRequested;

        if (skeletonAnimation == null || skeletonAnimation.AnimationState == null)
        {
            return;
        }

        skeletonAnimation.AnimationState.Event -= OnSpineEvent;
        skeletonAnimation.AnimationState.Complete -= OnAnimationComplete;
    }


    /// <summary>
    /// The pool root is a separate object created in InitializeTileDestroyedParticlePool, so it is
    /// destroyed explicitly along with this component.
    /// </summary>
    private void OnDestroy()
    {
        if (tileDestroyedParticlePoolRoot != null)
        {
            Destroy(tileDestroyedParticlePoolRoot.gameObject);
        }

        tileDestroyedParticlePool.Clear();
    }
}
