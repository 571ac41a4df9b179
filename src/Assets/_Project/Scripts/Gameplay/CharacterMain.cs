/*
 * Runs the player character's movement, ladder climbing and pickaxe actions from a Rigidbody2D and
 * a buildings tilemap. The input setters SetMove, SetClimb and Jump only store values. FixedUpdate
 * then consumes them in a fixed order: ground refresh, platform-collision restore, climb
 * validation, jump, climbing, ladder-top support and finally horizontal velocity, which is passed
 * on to the view. Ladder cells are read from the buildings tilemap. While climbing, collisions
 * with platforms and that tilemap are switched off through the collider's excluded layers and an
 * explicit ignore pair. A ladder-top support mode holds the body's bottom at a stored height so
 * the character can walk across a ladder's top as if it were ground. Mining requests check ground,
 * a protected cell row, combat targets and light before the pickaxe swing.
 */
using System;
using Cysharp.Threading.Tasks;
using Febucci.UI.Effects;
using GamePlay.Interaction;
using UnityEngine;
using UnityEngine.Serialization;
using UnityEngine.Tilemaps;
using Core.Foundation;
using Core.Infrastructure.Foundation;

namespace GamePlay
{
    /// <summary>
    ///     Управляет передвижением, лестницами и миниатюрной боевой моделью главного персонажа.
    /// </summary>
    public class CharacterMain : Singleton<CharacterMain>
    {
        /// <summary>
        /// Upper bound for jumpHeightLevel, used both by the inspector range and by
        /// UpgradeJumpHeight.
        /// </summary>
        public const int MaxJumpHeightLevel = 3;
        /// <summary>
        /// Seconds a downward entry onto a ladder from above may last before UpdateClimbing or
        /// ValidateClimbingState ends the climb.
        /// </summary>
        private const float MaxLadderEntryDuration = 1f;
        /// <summary>
        /// TryMining refuses cells whose y is at or above this row. For example, cell y -7 or -3 is
        /// refused and y -8 is allowed.
        /// </summary>
        private const int ProtectedSurfaceMinCellY = -7;

        [Header("Movement")]
        [FormerlySerializedAs("forgeMoveSpeed")]
        [SerializeField] [Min(0.01f)] private float walkSpeed = 0.5f;
        [FormerlySerializedAs("moveSpeed")]
        [SerializeField] [Min(0.01f)] private float runSpeed = 1.5f;
        /// <summary>
        /// Absolute move input at or above this counts as running, and only in the mine area. With
        /// 0.85, a stick value of 0.9 runs and 0.6 walks.
        /// </summary>
        [SerializeField] [Range(0.01f, 1f)] private float runInputThreshold = 0.85f;
        /// <summary>
        /// Distance of the collider cast in IsPushingAgainstWall. It is also the lower bound of the
        /// side probe in IsPassableLadderHit.
        /// </summary>
        [SerializeField] [Min(0.001f)] private float wallCheckDistance = 0.05f;
        [SerializeField] private float jumpSpeed = 10f;
        [SerializeField] [Range(1, MaxJumpHeightLevel)] private int jumpHeightLevel = 1;
        [SerializeField] private Rigidbody2D body;
        [SerializeField] private Collider2D bodyCollider;

        [Header("Ladder")]
        [SerializeField] private Tilemap buildingsTilemap;
        [SerializeField] private float climbSpeed = 4f;
        /// <summary>
        /// Horizontal tolerance around a ladder cell's centre in HasLadder. With 0.4, a point
        /// counts only within 0.2 either side of the centre.
        /// </summary>
        [SerializeField] [Range(0.1f, 1f)] private float ladderWidth = 0.4f;
        /// <summary>
        /// Vertical gap beyond the collider's top or bottom used by IsLadderAbove and
        /// IsLadderBelow. Added to platformCheckDistance, it also gives the reach and the maximum
        /// correction of the ladder-top support.
        /// </summary>
        [SerializeField] [Min(0.01f)] private float ladderCheckDistance = 0.3f;
        [SerializeField] [Min(0.01f)] private float platformCheckDistance = 0.15f;
        /// <summary>
        /// Layers added to the excluded layers while platforms are ignored. A zero mask makes
        /// IsPassingThroughPlatform always false.
        /// </summary>
        [SerializeField] private LayerMask platformMask;

        [Header("Components")]
        [SerializeField] private GroundSensor groundSensor;
        [SerializeField] private PlayerInteractor playerInteractor;
        [SerializeField] private PlayerMiner playerMiner;
        [SerializeField] private PlayerLantern playerLantern;
        [SerializeField] private PlayerCombat playerCombat;
        [SerializeField] private Health health;
        [SerializeField] private CharacterView characterView;

        /// <summary>
        /// Changed only by non-zero input in SetMove or SetFacing, so the last direction is kept
        /// while standing still.
        /// </summary>
        private Vector2 facingDirection = Vector2.left;
        private float moveDirection;
        private float climbDirection;
        /// <summary>
        /// Set by Jump and cleared by the next FixedUpdate whether or not the jump happened.
        /// </summary>
        private bool jumpRequested;
        /// <summary>
        /// Set when jumping off a ladder. It keeps UpdateClimbing from grabbing the ladder again
        /// until climb input is released or the ladder is left.
        /// </summary>
        private bool waitForClimbInputRelease;
        /// <summary>
        /// True while dropping onto a ladder from the floor above it. This phase is time-limited
        /// and keeps platforms ignored until the feet are clear of any platform.
        /// </summary>
        private bool enteringLadderFromTop;
        /// <summary>
        /// Set when climbing ends inside a platform, so collisions are restored only once the body
        /// no longer overlaps it.
        /// </summary>
        private bool restorePlatformCollisionsWhenClear;
        private float ladderEntryStartedAt;
        /// <summary>
        /// While set, the body's bottom is held at ladderTopSupportY and IsGrounded reports true
        /// even if the ground sensor does not.
        /// </summary>
        private bool hasLadderTopSupport;
        private float ladderTopSupportY;
        /// <summary>
        /// Lets only one mining warning dialogue run at a time.
        /// </summary>
        private bool _miningWarningDialoguePlaying;
        /// <summary>
        /// Captured in Awake and restored when climbing stops or platforms stop being ignored.
        /// </summary>
        private float defaultGravity;
        private LayerMask defaultExcludeLayers;
        /// <summary>
        /// Reused result buffer for the wall cast, so no array is allocated each step. Hits beyond
        /// eight are not returned.
        /// </summary>
        private readonly RaycastHit2D[] wallHits = new RaycastHit2D[8];

        private static readonly string[] SurfaceMiningPhrases =
        {
            "Не хочу, чтобы земля сверху обвалилась. Бродач ещё заставит меня прибить её обратно.",
            "Ещё выше — и вместо руды я добуду фундамент кузни. Его стоимость наверняка вычтут из моей зарплаты.",
            "Нет. Эта земля держит поверхность, кузню и моё шаткое трудоустройство.",
            "Кирка говорит: «Можно». Потолок говорит: «Прощай». Сегодня я послушаю потолок.",
            "Если копнуть здесь, шахта станет просторнее, а мир снаружи — заметно ниже. Не лучший обмен."
        };

        public bool IsGrounded => groundSensor.IsGrounded || hasLadderTopSupport;
        public bool IsClimbing { get; private set; }
        public bool IsMining => characterView != null && characterView.IsMining;
        public Vector2 FacingDirection => facingDirection;
        public int JumpHeightLevel => jumpHeightLevel;
        public Health Health => health;
        /// <summary>
        /// A character without a Health component is treated as alive.
        /// </summary>
        public bool IsAlive => health == null || !health.IsDead;
        /// <summary>
        /// Outside the surface area the speed grows 15% per level above 1. With jumpSpeed 10, level
        /// 3 gives 10 * (1 + 2 * 0.15) = 13. On the surface it stays 10.
        /// </summary>
        public float CurrentJumpSpeed => IsInForge()
            ? jumpSpeed
            : jumpSpeed * (1f + (jumpHeightLevel - 1) * 0.15f);

        /// <summary>
        /// Fills unassigned references from the same GameObject. body and bodyCollider must end up
        /// non-null, because their defaults are read right after.
        /// </summary>
        protected override void Awake()
        {
            base.Awake();

            if (body == null)
                body = GetComponent<Rigidbody2D>();

            if (bodyCollider == null)
                bodyCollider = GetComponent<Collider2D>();

            if (groundSensor == null)
                groundSensor = GetComponent<GroundSensor>();

            if (playerInteractor == null)
                playerInteractor = GetComponent<PlayerInteractor>();

            if (playerMiner == null)
                playerMiner = GetComponent<PlayerMiner>();

            if (playerCombat == null)
                playerCombat = GetComponent<PlayerCombat>();

            if (health == null)
                health = GetComponent<Health>();

            if (characterView == null)
                characterView = GetComponent<CharacterView>();

            defaultGravity = body.gravityScale;
            defaultExcludeLayers = bodyCollider.excludeLayers;

            // Non-positive distances fall back to their defaults so the ladder and platform probes
            // keep a real reach.
            if (ladderCheckDistance <= 0f)
                ladderCheckDistance = 0.3f;

            if (platformCheckDistance <= 0f)
                platformCheckDistance = 0.15f;
        }

        private void FixedUpdate()
        {
            // When dead, climbing is stopped so gravity and platform collisions come back. Only
            // horizontal velocity is zeroed, so the body can still fall.
            if (!IsAlive)
            {
                if (IsClimbing)
                    StopClimbing();

                ClearLadderTopSupport();
                body.linearVelocityX = 0f;

                return;
            }

            // The sensor is refreshed first, so every grounded check below in this step uses
            // current contacts.
            groundSensor.Refresh();
            RestorePlatformCollisionsWhenClear();
            ValidateClimbingState();

            // A locked view blocks jumping, climbing input, starting ladder-top support and
            // horizontal motion. It also reports zero climb direction to the view.
            bool movementLocked =
                characterView != null && !characterView.CanMove;

            bool startedJump = false;

            if (jumpRequested)
            {
                if (!movementLocked)
                    startedJump = TryJump();

                // Прыжок не должен сохраняться "на потом".
                jumpRequested = false;
            }

            if (!movementLocked)
                UpdateClimbing();

            // This still runs when movement is locked, so existing support keeps holding the body,
            // but new support cannot start.
            UpdateLadderTopSupport(allowStart: !movementLocked);

            bool enteringLadder =
                IsClimbing && enteringLadderFromTop;

            // The wall check is skipped during a top entry, when horizontal input is ignored
            // anyway.
            bool pushingAgainstWall = !movementLocked &&
                !enteringLadder &&
                IsPushingAgainstWall();

            // Horizontal input is withheld while the climbing body is inside a platform, so it
            // cannot slide sideways through it.
            bool passingThroughPlatform =
                IsClimbing && IsPassingThroughPlatform();

            bool canApplyHorizontalInput = !movementLocked &&
                !enteringLadder &&
                !passingThroughPlatform &&
                !pushingAgainstWall;

            bool isRunning = canApplyHorizontalInput && WantsToRun();

            float horizontalInput = canApplyHorizontalInput
                ? moveDirection
                : 0f;

            float horizontalSpeed = GetMoveSpeed(isRunning);

            // Only the x velocity is written here. Vertical motion stays with gravity, jumps,
            // climbing and ladder-top support.
            body.linearVelocityX = horizontalInput * horizontalSpeed;

            characterView?.SetState(
                horizontalInput,
                movementLocked
                    ? 0f
                    : climbDirection,
                facingDirection,
                IsGrounded,
                IsClimbing,
                startedJump,
                isRunning,
                body.linearVelocityX,
                body.linearVelocityY
            );
        }

        private float GetMoveSpeed(bool isRunning)
        {
            return isRunning ? runSpeed : walkSpeed;
        }

        /// <summary>
        /// Running is allowed only when the current area is the mine and the stick is pushed past
        /// runInputThreshold.
        /// </summary>
        private bool WantsToRun()
        {
            return SingletonMono<GameModeController>.I != null &&
                   SingletonMono<GameModeController>.I.Area != null &&
                   SingletonMono<GameModeController>.I.Area.State == AreaMode.Mine &&
                   Mathf.Abs(moveDirection) >= runInputThreshold;
        }

        /// <summary>
        /// Casts the collider a short way along the input direction against layers the body
        /// normally collides with. It skips triggers, the character's own children and ladder tiles
        /// it can pass through. A hit counts as a wall when its normal opposes the direction with a
        /// dot product below -0.5. For example, moving right into a flat wall with normal (-1, 0)
        /// gives -1 and blocks, while a slope with normal (-0.4, 0.9) gives -0.4 and does not.
        /// </summary>
        private bool IsPushingAgainstWall()
        {
            if (bodyCollider == null || Mathf.Abs(moveDirection) <= 0.01f)
                return false;

            Vector2 direction = new Vector2(Mathf.Sign(moveDirection), 0f);

            // Uses the default exclusions rather than the current ones, so tilemap walls still
            // count while climbing has platforms excluded.
            int collisionLayers =
                Physics2D.GetLayerCollisionMask(gameObject.layer) &
                ~defaultExcludeLayers.value;

            var filter = new ContactFilter2D { useTriggers = false };
            filter.SetLayerMask(collisionLayers);

            int hitCount = bodyCollider.Cast(
                direction,
                filter,
                wallHits,
                wallCheckDistance
            );

            for (int i = 0; i < hitCount; i++)
            {
                RaycastHit2D hit = wallHits[i];

                if (hit.collider == null ||
                    hit.collider.isTrigger ||
                    hit.collider.transform.IsChildOf(transform) ||
                    IsPassableLadderHit(hit, direction))
                {
                    continue;
                }

                float normalDot =
                    Vector2.Dot(hit.normal, direction);

                if (normalDot < -0.5f)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// A hit on the buildings tilemap is passable when a ladder tile lies just past the contact
        /// point. It is also passable when one lies just beyond the leading side of the collider at
        /// its centre, near its bottom or near its top.
        /// </summary>
        private bool IsPassableLadderHit(RaycastHit2D hit, Vector2 direction)
        {
            if (buildingsTilemap == null ||
                hit.collider.gameObject != buildingsTilemap.gameObject)
            {
                return false;
            }

            float probeDistance = Mathf.Max(wallCheckDistance, 0.02f);

            Vector2 contactProbe =
                hit.point + direction * probeDistance;

            if (IsLadderTile(contactProbe))
                return true;

            Bounds bounds = bodyCollider.bounds;

            float sideOffset = direction.x > 0f
                ? bounds.max.x + probeDistance
                : bounds.min.x - probeDistance;

            // Inset of the lower and upper side probes. For a collider 1 high, extents.y is 0.5,
            // the quarter-height is 0.25, and the inset is capped at 0.1.
            float height = Mathf.Min(
                0.1f,
                bounds.extents.y * 0.5f
            );

            return
                IsLadderTile(new Vector2(
                    sideOffset,
                    bounds.center.y
                )) ||
                IsLadderTile(new Vector2(
                    sideOffset,
                    bounds.min.y + height
                )) ||
                IsLadderTile(new Vector2(
                    sideOffset,
                    bounds.max.y - height
                ));
        }

        /// <summary>
        /// Support is dropped while climbing or rising, so it never fights a jump. A new support
        /// needs permission, horizontal input, real ground from the sensor and a ladder top below.
        /// Once active, the body's bottom is moved each step back to the stored height. If the
        /// drift exceeds ladderCheckDistance + platformCheckDistance (0.45 with defaults), the
        /// support is dropped instead.
        /// </summary>
        private void UpdateLadderTopSupport(bool allowStart)
        {
            if (IsClimbing || body.linearVelocityY > 0.01f)
            {
                ClearLadderTopSupport();
                return;
            }

            Bounds bounds = bodyCollider.bounds;

            bool hasHorizontalInput =
                Mathf.Abs(moveDirection) > 0.01f;

            bool hasLadderBelow =
                HasLadderTopBelow(bounds);

            if (!hasLadderTopSupport)
            {
                if (!allowStart ||
                    !hasHorizontalInput ||
                    !groundSensor.IsGrounded ||
                    !hasLadderBelow)
                {
                    return;
                }

                SetLadderTopSupport();
            }
            else if (!hasLadderBelow)
            {
                ClearLadderTopSupport();
                return;
            }

            float maxCorrection =
                ladderCheckDistance + platformCheckDistance;

            float targetBottomY =
                ladderTopSupportY;

            // Can be negative, in which case the body is pulled down onto the stored height.
            float requiredLift =
                targetBottomY - bodyCollider.bounds.min.y;

            if (Mathf.Abs(requiredLift) > maxCorrection)
            {
                ClearLadderTopSupport();
                return;
            }

            // The position is written directly and vertical velocity zeroed, so gravity cannot
            // pull the body through the ladder top.
            body.position += Vector2.up * requiredLift;
            body.linearVelocityY = 0f;
        }

        /// <summary>
        /// Raycasts down from just above the feet against the buildings layer, with a reach of 0.3
        /// + 0.15 + 0.05 = 0.5 using defaults. It returns true when the hit surface has a ladder
        /// cell just below it and none just above, which marks the top edge of a ladder.
        /// </summary>
        private bool HasLadderTopBelow(Bounds bounds)
        {
            if (buildingsTilemap == null)
                return false;

            float probeDistance =
                ladderCheckDistance + platformCheckDistance;

            Vector2 origin = new Vector2(
                bounds.center.x,
                bounds.min.y + 0.05f
            );

            int buildingLayer = 1 << buildingsTilemap.gameObject.layer;

            RaycastHit2D hit = Physics2D.Raycast(
                origin,
                Vector2.down,
                probeDistance + 0.05f,
                buildingLayer
            );

            if (hit.collider == null ||
                hit.collider.gameObject != buildingsTilemap.gameObject)
            {
                return false;
            }

            Vector2 ladderProbe =
                hit.point + Vector2.down * 0.01f;

            Vector2 ladderAboveProbe =
                hit.point + Vector2.up * 0.01f;

            return
                IsLadderTile(ladderProbe) &&
                !IsLadderTile(ladderAboveProbe);
        }

        /// <summary>
        /// Stores the current bottom of the collider as the height to hold.
        /// </summary>
        private void SetLadderTopSupport()
        {
            hasLadderTopSupport = true;
            ladderTopSupportY = bodyCollider.bounds.min.y;
            body.linearVelocityY = 0f;
        }

        private void ClearLadderTopSupport()
        {
            hasLadderTopSupport = false;
            ladderTopSupportY = 0f;
        }

        /// <summary>
        /// Jumping is allowed when grounded, including ladder-top support, or while climbing.
        /// Leaving a ladder this way sets waitForClimbInputRelease, so held climb input does not
        /// regrab the ladder at once.
        /// </summary>
        private bool TryJump()
        {
            if (!IsGrounded && !IsClimbing)
                return false;

            bool wasClimbing = IsClimbing;

            ClearLadderTopSupport();
            StopClimbing();

            if (wasClimbing)
                waitForClimbInputRelease = true;

            body.linearVelocityY = CurrentJumpSpeed;

            return true;
        }

        /// <summary>
        /// The climb state machine. It first waits for input release after a ladder jump. It then
        /// starts a climb either from above with down input or on a ladder with any climb input.
        /// After that it runs the timed top-entry phase, handles leaving the ladder cells, and
        /// finally moves along the ladder while toggling platform collisions.
        /// </summary>
        private void UpdateClimbing()
        {
            bool isOnLadder = IsOnLadder();

            if (waitForClimbInputRelease)
            {
                if (!isOnLadder ||
                    Mathf.Approximately(climbDirection, 0f))
                {
                    waitForClimbInputRelease = false;
                }

                return;
            }

            // Pressing down while a ladder lies just under the feet starts a top entry, which is
            // timed from StartClimbing.
            if (!IsClimbing &&
                climbDirection < 0f &&
                IsLadderBelow())
            {
                enteringLadderFromTop = true;
                StartClimbing();
            }

            if (!IsClimbing && isOnLadder && climbDirection != 0f)
                StartClimbing();

            if (!IsClimbing)
                return;

            if (enteringLadderFromTop)
            {
                bool entryExpired =
                    Time.time - ladderEntryStartedAt >=
                    MaxLadderEntryDuration;

                bool canStillEnterFromTop =
                    isOnLadder || IsLadderBelow();

                if (entryExpired || !canStillEnterFromTop)
                {
                    StopClimbing();
                    return;
                }

                // Platforms and the tilemap stay ignored so the body can sink through the floor
                // onto the ladder below.
                SetPlatformsIgnored(true);
                body.linearVelocityY =
                    climbDirection * GetClimbSpeed();

                // Переход начался с пола. Разрешаем обычную платформу
                // только после того, как персонаж уже вошёл на лестницу.
                if (isOnLadder && !HasPlatformNearFeet())
                {
                    enteringLadderFromTop = false;
                    ladderEntryStartedAt = 0f;
                }

                return;
            }

            // Off ladder cells but still inside a platform, the body keeps moving so it finishes
            // passing through.
            if (!isOnLadder)
            {
                if (IsPassingThroughPlatform())
                {
                    body.linearVelocityY =
                        climbDirection * GetClimbSpeed();

                    return;
                }

                // Climbing up past a ladder's top with the top now under the feet switches to
                // ladder-top support, so the body stands there instead of falling back.
                bool startedFromLadderBottom =
                    climbDirection > 0f &&
                    HasLadderTopBelow(bodyCollider.bounds);

                StopClimbing();

                if (startedFromLadderBottom)
                    SetLadderTopSupport();

                return;
            }

            if (climbDirection > 0f)
            {
                UpdatePlatformsWhileClimbingUp();
            }
            else if (climbDirection < 0f)
            {
                UpdatePlatformsWhileClimbingDown();
            }
            else
            {
                body.linearVelocityY = 0f;
                return;
            }

            // The platform update for downward movement can end the climb, and then no climbing
            // velocity may be applied.
            if (!IsClimbing)
                return;

            body.linearVelocityY =
                climbDirection * GetClimbSpeed();
        }

        /// <summary>
        /// The climb is 20% slower on the surface. With climbSpeed 4, that gives 3.2.
        /// </summary>
        private float GetClimbSpeed()
        {
            return IsInForge()
                ? climbSpeed * 0.8f
                : climbSpeed;
        }

        /// <summary>
        /// True only when the game mode controller exists and its area is in the Surface state.
        /// </summary>
        private static bool IsInForge()
        {
            return SingletonMono<GameModeController>.I != null &&
                   SingletonMono<GameModeController>.I.Area != null &&
                   SingletonMono<GameModeController>.I.Area.State == AreaMode.Surface;
        }

        /// <summary>
        /// While ladder cells continue above, platforms stay ignored. At a ladder's end with a
        /// platform close above the head, collisions are restored. Otherwise they stay ignored.
        /// </summary>
        private void UpdatePlatformsWhileClimbingUp()
        {
            if (IsLadderAbove())
            {
                SetPlatformsIgnored(true);
                return;
            }

            if (HasPlatformNearHead())
            {
                SetPlatformsIgnored(false);
                return;
            }

            SetPlatformsIgnored(true);
        }

        /// <summary>
        /// While ladder continues below, platforms stay ignored. With a platform under the feet,
        /// collisions are restored, and if the sensor also reports ground the climb ends in place.
        /// </summary>
        private void UpdatePlatformsWhileClimbingDown()
        {
            if (IsLadderBelow())
            {
                SetPlatformsIgnored(true);
                return;
            }

            if (HasPlatformNearFeet())
            {
                SetPlatformsIgnored(false);

                if (!groundSensor.IsGrounded)
                    return;

                // Не телепортируем игрока наверх. Если ноги уже стоят
                // на платформе, позиция не меняется; если платформа
                // только под ногами, закрепится первый же FixedUpdate.
                body.linearVelocityY = 0f;
                StopClimbing();
                return;
            }

            SetPlatformsIgnored(true);
        }

        /// <summary>
        /// Turns gravity off and stops vertical motion. The entry time is recorded only when
        /// enteringLadderFromTop was already set by the caller. Any pending delayed platform
        /// restore is cancelled.
        /// </summary>
        private void StartClimbing()
        {
            if (IsClimbing)
                return;

            IsClimbing = true;
            ClearLadderTopSupport();
            restorePlatformCollisionsWhenClear = false;
            ladderEntryStartedAt = enteringLadderFromTop
                ? Time.time
                : 0f;

            body.gravityScale = 0f;
            body.linearVelocityY = 0f;
            SetPlatformsIgnored(true);
        }

        /// <summary>
        /// Overlap with a platform is checked before the state is cleared. If the body is still
        /// inside a platform, platforms stay ignored and RestorePlatformCollisionsWhenClear
        /// re-enables them later, so the body is not left overlapping a solid platform.
        /// </summary>
        private void StopClimbing()
        {
            if (!IsClimbing)
                return;

            bool passingThroughPlatform = IsPassingThroughPlatform();

            IsClimbing = false;
            enteringLadderFromTop = false;
            ladderEntryStartedAt = 0f;
            body.gravityScale = defaultGravity;

            restorePlatformCollisionsWhenClear = passingThroughPlatform;

            SetPlatformsIgnored(passingThroughPlatform);
            ClearLadderTopSupport();
        }

        /// <summary>
        /// Checks a box at the collider centre, 80% as wide and shortened by the probe distance at
        /// top and bottom. Platforms merely touching the feet or head therefore do not count. For a
        /// collider 1 high with the default 0.15, the box is 0.7 high.
        /// </summary>
        private bool IsPassingThroughPlatform()
        {
            if (bodyCollider == null || platformMask.value == 0)
                return false;

            Bounds bodyBounds = bodyCollider.bounds;

            float probeDistance = Mathf.Max(
                platformCheckDistance,
                0.02f
            );

            float height = Mathf.Max(
                bodyBounds.size.y - probeDistance * 2f,
                0.01f
            );

            Vector2 checkSize = new Vector2(
                bodyBounds.size.x * 0.8f,
                height
            );

            return Physics2D.OverlapBox(
                bodyBounds.center,
                checkSize,
                0f,
                platformMask
            ) != null;
        }

        /// <summary>
        /// Runs each physics step until the body has left the platform it was inside when climbing
        /// stopped.
        /// </summary>
        private void RestorePlatformCollisionsWhenClear()
        {
            if (!restorePlatformCollisionsWhenClear)
                return;

            if (IsPassingThroughPlatform())
                return;

            restorePlatformCollisionsWhenClear = false;
            SetPlatformsIgnored(false);
        }

        /// <summary>
        /// Ends a climb that has lost its ladder or whose top entry has run too long. It waits
        /// while the body is still inside a platform.
        /// </summary>
        private void ValidateClimbingState()
        {
            if (!IsClimbing)
                return;

            bool stillOnLadder = enteringLadderFromTop
                ? IsOnLadder() || IsLadderBelow()
                : IsOnLadder();

            bool stillPassingPlatform = IsPassingThroughPlatform();

            bool enteringTooLong = enteringLadderFromTop &&
                                   Time.time - ladderEntryStartedAt >= MaxLadderEntryDuration;

            if ((!stillOnLadder || enteringTooLong) && !stillPassingPlatform)
                StopClimbing();
        }

        /// <summary>
        /// Leaves the body with gravity, default exclusions and no support when the component is
        /// disabled mid-climb.
        /// </summary>
        private void OnDisable()
        {
            ClearLadderTopSupport();

            if (IsClimbing &&
                body != null &&
                bodyCollider != null)
            {
                StopClimbing();
            }

            if (restorePlatformCollisionsWhenClear &&
                bodyCollider != null &&
                buildingsTilemap != null)
            {
                restorePlatformCollisionsWhenClear = false;
                SetPlatformsIgnored(false);
            }
        }

        /// <summary>
        /// Applies the ignore state in two ways: an explicit collision ignore with the tilemap's
        /// collider, and excluded layers covering platformMask plus the tilemap's layer.
        /// buildingsTilemap must be assigned because it is used without a check.
        /// </summary>
        private void SetPlatformsIgnored(bool ignored)
        {
            int buildingLayer = 1 << buildingsTilemap.gameObject.layer;
            var buildingCollider = buildingsTilemap.GetComponent<Collider2D>();

            // The current ignore state is compared first, so unchanged state does not call
            // IgnoreCollision again.
            if (buildingCollider != null &&
                Physics2D.GetIgnoreCollision(bodyCollider, buildingCollider) != ignored)
            {
                Physics2D.IgnoreCollision(bodyCollider, buildingCollider, ignored);
            }

            bodyCollider.excludeLayers = ignored
                ? (LayerMask)(defaultExcludeLayers | platformMask | buildingLayer)
                : defaultExcludeLayers;
        }

        /// <summary>
        /// The collider counts as on a ladder if either its centre or a point just above its bottom
        /// lies on a ladder within the width tolerance.
        /// </summary>
        private bool IsOnLadder()
        {
            Bounds bounds = bodyCollider.bounds;

            Vector3 center = bounds.center;
            Vector2 bottomCenter = new Vector2(bounds.center.x, bounds.min.y + 0.05f);

            return HasLadder(center) || HasLadder(bottomCenter);
        }

        private bool IsLadderAbove()
        {
            Bounds bounds = bodyCollider.bounds;
            Vector2 position = new Vector2(bounds.center.x, bounds.max.y + ladderCheckDistance);

            return HasLadder(position);
        }

        private bool IsLadderBelow()
        {
            Bounds bounds = bodyCollider.bounds;
            Vector2 position = new Vector2(bounds.center.x, bounds.min.y - ladderCheckDistance);

            return HasLadder(position);
        }

        private bool HasPlatformNearHead()
        {
            Bounds bounds = bodyCollider.bounds;
            Vector2 origin = new Vector2(bounds.center.x, bounds.max.y);
            Vector2 boxSize = new Vector2(bounds.size.x * 0.8f, 0.05f);

            RaycastHit2D hit = Physics2D.BoxCast(
                origin,
                boxSize,
                0f,
                Vector2.up,
                platformCheckDistance,
                platformMask
            );

            return hit.collider != null;
        }

        private bool HasPlatformNearFeet()
        {
            Bounds bounds = bodyCollider.bounds;
            Vector2 origin = new Vector2(bounds.center.x, bounds.min.y);
            Vector2 boxSize = new Vector2(bounds.size.x * 0.8f, 0.05f);

            RaycastHit2D hit = Physics2D.BoxCast(
                origin,
                boxSize,
                0f,
                Vector2.down,
                platformCheckDistance,
                platformMask
            );

            return hit.collider != null;
        }

        /// <summary>
        /// A point counts only if its cell is a ladder and it lies within half of ladderWidth of
        /// the cell's centre. For example, with a centre x of 2.5 and width 0.4, x must fall in 2.3
        /// to 2.7.
        /// </summary>
        private bool HasLadder(Vector2 position)
        {
            if (!IsLadderTile(position))
                return false;

            Vector3Int cell = buildingsTilemap.WorldToCell(position);
            Vector3 ladderCenter = buildingsTilemap.GetCellCenterWorld(cell);
            float halfColliderWidth = ladderWidth * 0.5f;

            return Mathf.Abs(position.x - ladderCenter.x) <= halfColliderWidth;
        }

        private bool IsLadderTile(Vector2 position)
        {
            if (buildingsTilemap == null)
                return false;

            Vector3Int cell = buildingsTilemap.WorldToCell(position);

            return IsLadderCell(cell);
        }

        /// <summary>
        /// A cell is a ladder when its tile implements IBuildingTile with a Ladder type. Empty
        /// cells and other tiles fail the pattern.
        /// </summary>
        private bool IsLadderCell(Vector3Int cell)
        {
            return buildingsTilemap.GetTile(cell) is IBuildingTile
                   {
                       Type: BuildingType.Ladder
                   };
        }

        public bool TryInteract()
        {
            if (!IsAlive)
                return false;

            return playerInteractor != null && playerInteractor.TryInteract();
        }

        /// <summary>
        /// Returns whether a mining or attack action began. The sensor is refreshed because this
        /// can run outside FixedUpdate. Mining requires standing on ground and not climbing.
        /// </summary>
        public bool TryMining(Vector2 direction)
        {
            if (!IsAlive || playerMiner == null)
                return false;

            groundSensor.Refresh();

            if (!IsGrounded || IsClimbing)
                return false;

            bool hasMiningCell = playerMiner.TryGetMiningCell(
                direction,
                out Vector3Int cellPosition
            );

            // Cells in the protected rows are never mined, but an enemy in that direction can
            // still be attacked.
            bool protectedSurface =
                hasMiningCell &&
                cellPosition.y >= ProtectedSurfaceMinCellY;

            if (protectedSurface)
                hasMiningCell = false;

            bool hasCombatTarget = playerCombat != null && playerCombat.HasTarget(direction);

            if (protectedSurface && !hasCombatTarget)
            {
                int randomIndex = UnityEngine.Random.Range(
                    0,
                    SurfaceMiningPhrases.Length
                );

                ShowMiningWarningDialogue(
                    SurfaceMiningPhrases[randomIndex]
                ).Forget();

                return false;
            }

            bool hasTarget = hasMiningCell || hasCombatTarget;

            // Marks a swing at a cell covered by foreground rock, which plays the blocked sound
            // and vibration instead of the normal impact.
            bool isInvulnerableHit = hasMiningCell && !hasCombatTarget
                && playerMiner.IsCoveredByForegroundRock(cellPosition);

            // Mining needs lantern light or lamp illumination at the character's position. Attacks
            // are allowed in the dark.
            if (hasMiningCell
                && !hasCombatTarget
                && !playerLantern.HasLight
                && !Lamp.CheckIllumination(transform.position))
            {
                string[] miningDarkComments =
                {
                    "Копать в полной темноте? Отличный способ узнать, что у меня под ногами. <shake>Один раз.</shake>",
                    "Темно. Я туда киркой не полезу.",
                    "Либо свет, либо завещание.",
                    "Я ничего не вижу. Даже собственных плохих решений.",
                    "Нет света, нет работы. Мне нравится это правило."
                };

                int randomIndex = UnityEngine.Random.Range(
                    0,
                    miningDarkComments.Length
                );

                ShowMiningWarningDialogue(
                    miningDarkComments[randomIndex]
                ).Forget();

                return false;
            }

            // Without a view there is no animation, so the hit resolves at once and the method
            // reports success.
            if (characterView == null)
            {
                if (hasTarget)
                {
                    if (isInvulnerableHit &&
                        SoundManager.I != null)
                    {
                        SoundManager.I.PlaySound(SoundID.Invulnerable, 0.8f);
                    }

                    TryHit();
                }
                else if (SoundManager.I != null)
                {
                    SoundManager.I.PlaySound(SoundID.PickaxeSwing, 0.65f);
                }

                return true;
            }

            // The view receives TryHit as a callback, and its own result decides what this method
            // returns.
            bool animationStarted = characterView.PlayMining(
                direction,
                facingDirection,
                hasTarget,
                isInvulnerableHit,
                TryHit
            );

            // Vibration matches the swing type. An enemy hit is tried first, and if one lands the
            // cell is not mined.
            void TryHit()
            {
                if (isInvulnerableHit)
                {
                    GamepadVibration.PlayBlockedPickaxeImpact();
                }
                else if (hasTarget)
                {
                    GamepadVibration.PlayPickaxeImpact();
                }
                if (playerCombat != null &&
                    playerCombat.TryHit(direction))
                {
                    return;
                }

                if (hasMiningCell)
                {
                    Vector3 impactPosition =
                        playerMiner.GetMiningImpactPosition(
                            cellPosition,
                            direction
                        );

                    characterView?.PlayPickaxeGroundHit(
                        impactPosition,
                        direction
                    );

                    playerMiner.Mine(cellPosition);
                }
            }

            return animationStarted;
        }

        public void SetTalking(bool value)
        {
            characterView?.SetTalking(value);
        }

        /// <summary>
        /// Input is blocked and character actions are stopped for the length of the dialogue. The
        /// finally block unblocks input and clears the guard even if the dialogue throws.
        /// </summary>
        private async UniTask ShowMiningWarningDialogue(string phrase)
        {
            if (_miningWarningDialoguePlaying)
                return;

            _miningWarningDialoguePlaying = true;

            PlayerInputController.I.SetBlockInput(true, true);
            CharacterActions.I.Stop();

            try
            {
                await DialogueService.I.Say(
                    Actor.Oakling,
                    phrase
                );
            }
            finally
            {
                PlayerInputController.I.SetBlockInput(false, true);
                _miningWarningDialoguePlaying = false;
            }
        }
        /// <summary>
        /// Input is clamped to -1..1. Facing changes only for non-zero input, so releasing the
        /// stick keeps the last facing.
        /// </summary>
        public void SetMove(float direction)
        {
            moveDirection = Mathf.Clamp(direction, -1f, 1f);

            if (!Mathf.Approximately(moveDirection, 0f))
                facingDirection = moveDirection > 0f ? Vector2.right : Vector2.left;
        }

        public void SetClimb(float direction)
        {
            climbDirection = Mathf.Clamp(direction, -1f, 1f);
        }

        /// <summary>
        /// Starts a climb on request and returns true if already climbing. With no ladder at the
        /// body but one below, the climb is started as a top entry.
        /// </summary>
        public bool TryStartClimbing()
        {
            if (IsClimbing)
                return true;

            bool onLadder = IsOnLadder();
            bool ladderBelow = IsLadderBelow();

            if (!onLadder && !ladderBelow)
                return false;

            enteringLadderFromTop = !onLadder;
            StartClimbing();
            return true;
        }

        public void Jump()
        {
            jumpRequested = true;
        }

        /// <summary>
        /// Raises the level by one up to MaxJumpHeightLevel and returns false once at the cap.
        /// </summary>
        public bool UpgradeJumpHeight()
        {
            if (jumpHeightLevel >= MaxJumpHeightLevel)
                return false;

            jumpHeightLevel++;
            return true;
        }

        public void SetFacing(float direction)
        {
            if (Mathf.Approximately(direction, 0f))
                return;

            facingDirection = direction > 0f ? Vector2.right : Vector2.left;
        }

        /// <summary>
        /// Clears every stored input, drops ladder-top support and climbing, and zeroes velocity,
        /// so the next FixedUpdate starts from rest.
        /// </summary>
        public void Stop()
        {
            moveDirection = 0f;
            climbDirection = 0f;
            jumpRequested = false;
            ClearLadderTopSupport();
            StopClimbing();
            body.linearVelocity = Vector2.zero;
        }
    }
}
