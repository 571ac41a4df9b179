/*
 * Switches between two Cinemachine cameras when the player leaves this 2D trigger: the upper
 * camera if the player exits above the trigger's position, the lower one otherwise. On start it
 * cuts to the bottom camera by swapping the brain's default blend for an instant cut.
 */
using Unity.Cinemachine;
using UnityEngine;

public class TriggerCameraSwitcher : MonoBehaviour
{
    [SerializeField] private CinemachineBrain brain;
    [SerializeField] private CinemachineCamera upCamera, bottomCamera;

    public void CutTo(CinemachineCamera camera)
    {
        this.StartCoroutine(this.CutToRoutine(camera));
    }

    private System.Collections.IEnumerator CutToRoutine(CinemachineCamera camera)
    {
        CinemachineBlendDefinition previousBlend = this.brain.DefaultBlend;
        this.brain.DefaultBlend = new CinemachineBlendDefinition(
            CinemachineBlendDefinition.Styles.Cut, 0f);
        camera.Prioritize();

        // Waiting until the end of the frame lets the brain apply the cut before the previous
        // blend is restored.
        yield return new WaitForEndOfFrame();
        this.brain.DefaultBlend = previousBlend;
    }

    private System.Collections.IEnumerator Start()
    {
        yield return this.CutToRoutine(this.bottomCamera);
    }

    private void OnTriggerExit2D(Collider2D other)
    {
        if (!other.CompareTag("Player")) return;

        if (other.transform.position.y > this.transform.position.y)
        {
            this.upCamera.Prioritize();
        }
        else
        {
            this.bottomCamera.Prioritize();
        }
    }
}
