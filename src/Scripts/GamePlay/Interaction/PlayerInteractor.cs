/*
 * Picks the nearest usable interactable around the player and shows its prompt, scanning at most
 * every 0.05 s of unscaled time and clearing the prompt while PlayerInputController reports input
 * blocked. A scan overlaps a circle on the interact layers, walks each hit up to an IInteractable
 * and keeps the closest usable one; TryInteract acts on that choice and, on success, forgets it
 * until the next scan.
 */
using Core.Infrastructure.Foundation;
using TMPro;
using UnityEngine;

namespace GamePlay.Interaction
{
    public class PlayerInteractor : MonoBehaviour
    {
		/// <summary>
		/// The overlap query fills at most 32 colliders per scan; further hits are not seen.
		/// </summary>
		private const int OverlapBufferSize = 32;
		private const float RefreshInterval = 0.05f;
		[SerializeField] private float interactionRange = 3f;
		[SerializeField] private LayerMask interactMask;
		[SerializeField] private TMP_Text interactionPrompt;

		private IInteractable currentInteractable;
        private readonly Collider2D[] overlapResults = new Collider2D[OverlapBufferSize];
        private ContactFilter2D interactFilter;
        private float nextRefreshTime;
        private string displayedPrompt;
        private InputPromptText inputPromptText;

		private void Awake()
		{
            // Follows the global trigger setting, so trigger colliders count only when queries hit
            // triggers.
            interactFilter = new ContactFilter2D
            {
                useTriggers = Physics2D.queriesHitTriggers
            };
            interactFilter.SetLayerMask(interactMask);

            if (interactionPrompt != null)
            {
                // Reuses or adds an InputPromptText on the label; SetPrompt writes through it, and
                // without a label prompts are only tracked.
                inputPromptText = interactionPrompt.GetComponent<InputPromptText>();
                if (inputPromptText == null)
                {
                    inputPromptText = interactionPrompt.gameObject.AddComponent<InputPromptText>();
                }
            }
		}

		private void OnEnable()
        {
            // Clearing the timer lets the first Update after re-enabling scan at once instead of
            // waiting on an old deadline.
            nextRefreshTime = 0f;
            FindInteractable();
		}

		private void Update()
		{
			if (PlayerInputController.I != null && PlayerInputController.I.IsInputBlocked)
			{
				SetPrompt(string.Empty);
				return;
			}

            // Unscaled time keeps the scan rate going even when timeScale is 0.
            if (Time.unscaledTime < nextRefreshTime)
            {
                return;
            }

            nextRefreshTime = Time.unscaledTime + RefreshInterval;
            FindInteractable();
		}

		public bool TryInteract()
		{
                // Re-checks IsInteractable, since the target comes from a scan up to 0.05 s old.
                if (currentInteractable == null || !currentInteractable.IsInteractable)
                {
                        return false;
                }

                var result = currentInteractable.Interact(gameObject);
                if (result)
                {
                        // Dropping the target after success stops a second press from interacting
                        // again before the next scan decides.
                        currentInteractable = null;
                        SetPrompt(string.Empty);
                }
                return result;
		}

		private void FindInteractable()
		{
                if (PlayerInputController.I != null && PlayerInputController.I.IsInputBlocked)
                {
                        currentInteractable = null;
                        SetPrompt(string.Empty);
                        return;
                }

                var hitCount = Physics2D.OverlapCircle(transform.position, interactionRange, interactFilter, overlapResults);
                // Cleared before the loop, so a scan with no usable hits leaves no target.
                currentInteractable = null;
                var closestSqrDistance = float.MaxValue;
                for (var i = 0; i < hitCount; i++)
                {
                    var hit = overlapResults[i];
                    // Searches up the hierarchy, so a child collider stands for an interactable on
                    // a parent, and several colliders of one object just compete by distance.
                    var interactable = hit.GetComponentInParent<IInteractable>();
                    if (interactable == null
                        || !interactable.IsInteractable)
                    {
                        continue;
                    }

                    // Distance is taken from the hit collider's transform and compared squared; on
                    // a tie the earlier hit stays because of >=.
                    var sqrDistance = ((Vector2)hit.transform.position - (Vector2)transform.position).sqrMagnitude;
                    if (sqrDistance >= closestSqrDistance)
                    {
                        continue;
                    }

                    closestSqrDistance = sqrDistance;
                    currentInteractable = interactable;
                }

                // The {input:Interact} token is prefixed to the object's prompt and passed
                // unchanged to InputPromptText.
                var prompt = currentInteractable != null && currentInteractable.IsInteractable
                    ? "{input:Interact} " + currentInteractable.InteractionPrompt
                    : string.Empty;
                SetPrompt(prompt);
		}

        private void SetPrompt(string prompt)
        {
            // Skips identical text, so the blank prompt sent every frame while input is blocked
            // costs only a string compare.
            if (displayedPrompt == prompt)
            {
                return;
            }

            displayedPrompt = prompt;

            if (inputPromptText != null)
            {
                inputPromptText.SetText(prompt);
            }
        }
	}
}
