// Stand-in for Unity UI's selectables: Selectable with Navigation, Button, Slider and Toggle.
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [Serializable]
    public struct Navigation
    {
        /// <summary>
        /// Unity's Navigation.Mode also has Horizontal, Vertical, Automatic and Everything; this
        /// stub has only these two.
        /// </summary>
        public enum Mode { None, Explicit }

        public Mode mode;
        public Selectable selectOnUp;
        public Selectable selectOnDown;
        public Selectable selectOnLeft;
        public Selectable selectOnRight;
    }

    public class Selectable : MonoBehaviour, IPointerDownHandler
    {
        public bool interactable = true;
        /// Only explicit navigation is modelled: Navigate follows selectOnUp/Down/Left/Right.
        public Navigation navigation;

        /// <summary>
        /// Only the field counts here; Unity also blocks interaction under a non-interactable
        /// parent CanvasGroup.
        /// </summary>
        public bool IsInteractable() => interactable;

        public void Select() => EventSystem.current?.SetSelectedGameObject(gameObject);

        public virtual void OnPointerDown(PointerEventData eventData)
        {
            if (IsInteractable()) Select();
        }

        internal virtual void Submit()
        {
        }

        internal virtual void Navigate(int x, int y)
        {
            if (navigation.mode != Navigation.Mode.Explicit) return;
            Selectable next = y > 0 ? navigation.selectOnUp
                : y < 0 ? navigation.selectOnDown
                : x < 0 ? navigation.selectOnLeft
                : navigation.selectOnRight;
            if (next != null && next.isActiveAndEnabled) next.Select();
        }
    }

    public class Button : Selectable, IPointerClickHandler
    {
        public UnityEvent onClick = new UnityEvent();

        /// <summary>
        /// Any pointer button clicks here; Unity's Button ignores all but the left.
        /// </summary>
        public void OnPointerClick(PointerEventData eventData) => Submit();

        internal override void Submit()
        {
            if (isActiveAndEnabled && IsInteractable()) onClick.Invoke();
        }
    }

    public class Slider : Selectable
    {
        public UnityEvent<float> onValueChanged = new UnityEvent<float>();
        [SerializeField] private float m_Value;

        public float value
        {
            get => m_Value;
            set => Set(value, true);
        }

        public void SetValueWithoutNotify(float input) => Set(input, false);

        /// Left and right move the value by a tenth of the range; up and down navigate.
        internal override void Navigate(int x, int y)
        {
            if (x != 0 && IsInteractable()) value += x / 10f;
            else base.Navigate(x, y);
        }

        private void Set(float input, bool notify)
        {
            // Clamps to 0..1 with no minValue or maxValue, unlike Unity's Slider.
            float newValue = Mathf.Clamp01(input);
            if (newValue == m_Value) return;
            m_Value = newValue;
            if (notify) onValueChanged.Invoke(newValue);
        }
    }

    public class Toggle : Selectable, IPointerClickHandler
    {
        public UnityEvent<bool> onValueChanged = new UnityEvent<bool>();
        [SerializeField] private bool m_IsOn;

        public bool isOn
        {
            get => m_IsOn;
            set
            {
                if (m_IsOn == value) return;
                m_IsOn = value;
                onValueChanged.Invoke(value);
            }
        }

        public void SetIsOnWithoutNotify(bool value) => m_IsOn = value;

        public void OnPointerClick(PointerEventData eventData) => Submit();

        internal override void Submit()
        {
            if (isActiveAndEnabled && IsInteractable()) isOn = !isOn;
        }
    }
}
