// Stand-in for Cinemachine's CinemachineCamera: the live camera is the one enabled or prioritized last.
using System.Collections.Generic;
using UnityEngine;

namespace Unity.Cinemachine
{
    /// <summary>
    /// Priority values play no part in this stub. Cinemachine ranks cameras by Priority first and
    /// uses recency only among equal priorities.
    /// </summary>
    public class CinemachineCamera : MonoBehaviour
    {
        private static readonly List<CinemachineCamera> Active = new();

        static CinemachineCamera()
        {
            EngineLoop.Resetting += Active.Clear;
        }

        /// The camera the brain shows: the last one enabled or prioritized.
        public static CinemachineCamera Live => Active.Count > 0 ? Active[^1] : null;

        public void Prioritize()
        {
            if (Active.Remove(this)) Active.Add(this);
        }

        private void OnEnable()
        {
            Active.Remove(this);
            Active.Add(this);
        }

        private void OnDisable()
        {
            Active.Remove(this);
        }
    }
}
