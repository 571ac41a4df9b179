// Stand-in for Cinemachine's CinemachineBrain: cuts its camera to the live CinemachineCamera each LateUpdate.
using UnityEngine;

namespace Unity.Cinemachine
{
    public class CinemachineBrain : MonoBehaviour
    {
        public CinemachineBlendDefinition DefaultBlend;

        public CinemachineCamera ActiveVirtualCamera => CinemachineCamera.Live;

        private void LateUpdate()
        {
            CinemachineCamera live = CinemachineCamera.Live;
            if (live != null) transform.position = live.transform.position;
        }
    }
}
