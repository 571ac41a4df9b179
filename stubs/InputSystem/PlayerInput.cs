// Stand-in for the Input System's PlayerInput: its control scheme follows the last used device.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.InputSystem
{
    public class PlayerInput : MonoBehaviour
    {
        [SerializeField] private InputActionAsset m_Actions;
        [NonSerialized] private string reportedScheme;
        [NonSerialized] private InputDevice reportedDevice;

        [field: NonSerialized]
        public event Action<PlayerInput> onControlsChanged;

        public InputActionAsset actions
        {
            get => m_Actions;
            set => m_Actions = value;
        }

        /// The first scheme of the asset that lists the last used device.
        public string currentControlScheme => Scheme()?.name;

        /// <summary>
        /// Lists every current device the scheme names, not the devices paired to this player as in
        /// the Input System.
        /// </summary>
        public IReadOnlyList<InputDevice> devices =>
            InputHost.Devices.Where(d => Scheme()?.devicePaths.Any(d.Matches) == true).ToList();

        private InputControlScheme? Scheme()
        {
            if (m_Actions == null)
            {
                return null;
            }
            foreach (InputControlScheme scheme in m_Actions.controlSchemes)
            {
                if (scheme.devicePaths.Any(InputHost.lastUsed.Matches))
                {
                    return scheme;
                }
            }
            return null;
        }

        /// <summary>
        /// Input on a device of another scheme switches the scheme here with no check for
        /// auto-switching, player count or a triggered action, which the Input System's PlayerInput
        /// requires.
        /// </summary>
        internal void CheckControlsChanged()
        {
            string scheme = currentControlScheme;
            InputDevice device = devices.FirstOrDefault();
            if (scheme != reportedScheme || device != reportedDevice)
            {
                reportedScheme = scheme;
                reportedDevice = device;
                onControlsChanged?.Invoke(this);
            }
        }

        private void OnEnable()
        {
            InputHost.players.Add(this);
        }

        private void OnDisable()
        {
            InputHost.players.Remove(this);
        }
    }
}
