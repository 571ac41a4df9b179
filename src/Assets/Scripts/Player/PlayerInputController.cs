/*
 * Reads input each frame through InputS and routes it to the character and the building
 * components, gated by the current area. The build-menu button toggles the building menu on the
 * surface but cycles player buildings in the mine. Mining is only started in the mine. Other
 * systems pause all of this with SetBlockInput; while blocked, Update returns before reading any
 * input.
 */
using Core.Foundation;
using Core.Infrastructure.Foundation;
using UnityEngine;

namespace GamePlay
{
    public class PlayerInputController : Singleton<PlayerInputController>
    {
        [SerializeField]
        private CharacterMain _character;
        [SerializeField]
        private BuildingPlayer _buildingPlayer;

        /// <summary>
        /// While true, Update reads nothing, so movement, jumps, interaction, building and mining
        /// requests all stop until it is cleared.
        /// </summary>
        private bool blockInput;

        public bool IsInputBlocked => blockInput;

        protected override void Awake()
        {
            base.Awake();

            // Missing inspector references fall back to components on the same GameObject.
            if (_character == null)
            {
                _character = GetComponent<CharacterMain>();
            }

            if (_buildingPlayer == null)
            {
                _buildingPlayer = GetComponent<BuildingPlayer>();
            }
        }

        /// <summary>
        /// Stopping only happens when blocking. Clearing the block never calls Stop, so the
        /// character resumes from whatever input the next Update reads.
        /// </summary>
        public void SetBlockInput(bool value, bool stopCharacter = true)
        {
            blockInput = value;
            if (blockInput && stopCharacter)
            {
                _character?.Stop();
            }
        }

        private void Update()
        {
            if (blockInput)
            {
                return;
            }

            _character.SetMove(InputS.GetHorizontalMovement());

            if (InputS.WasJumpPressed())
            {
                // A jump press is first offered to OrderCounter with the character's position, and
                // the character then jumps regardless of whether anything opened.
                if (OrderCounter.I != null)
                {
                    OrderCounter.I.TryOpenFromJump(_character.transform.position);
                }

                _character.Jump();
            }

            // The same button has a second meaning in the mine, handled below, so the area check
            // keeps the two actions apart.
            if (InputS.WasBuildMenuPressed() && GameModeController.I.Area.State == AreaMode.Surface)
            {
                Singleton<BuildingMenu>.I.Toggle();
            }

            if (InputS.WasInteractPressed())
            {
                _character.TryInteract();
            }

            // Raw axes feed both climbing and the mining direction; only the vertical component
            // drives climbing.
            var climbInput = new Vector2(InputS.GetHorizontalMovementRaw(), InputS.GetVerticalMovementRaw());
            _character.SetClimb(climbInput.y);

            if (_buildingPlayer != null)
            {
                if (InputS.WasBuildMenuPressed() && GameModeController.I.Area.State == AreaMode.Mine)
                {
                    _buildingPlayer.NextPlayerBuilding();
                }

                if (InputS.WasBuildPressed())
                {
                    _buildingPlayer.TryBuild();
                }

                if (InputS.WasRemoveBuildingPressed())
                {
                    _buildingPlayer.TryRemove();
                }
            }

            // A new mining attempt starts only when none is already running and the player is in
            // the mine, so holding the button does not restart a swing every frame.
            if (InputS.IsMiningHeld() && !_character.IsMining && GameModeController.I.Area.State == AreaMode.Mine)
            {
                // Vertical input wins over horizontal. Input (0.3, -0.8) gives (0,-1), input (0.6,
                // 0) gives (1,0), and no input uses the facing direction. Mathf.Sign is only
                // reached for non-zero values.
                var miningDirection =
                    !Mathf.Approximately(climbInput.y, 0f) ? new Vector2(0f, Mathf.Sign(climbInput.y))
                    : !Mathf.Approximately(climbInput.x, 0f) ? new Vector2(Mathf.Sign(climbInput.x), 0f)
                    : _character.FacingDirection;

                _character.TryMining(miningDirection);
            }

        }

      
    }
}
