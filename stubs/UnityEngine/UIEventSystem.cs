// Stand-in for Unity's EventSystem with its UI input module, the pointer handlers and EventTrigger.
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace UnityEngine.EventSystems
{
    public interface IEventSystemHandler { }
    public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerUpHandler : IEventSystemHandler { void OnPointerUp(PointerEventData eventData); }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    /// <summary>
    /// This interface is empty here, unlike Unity's, which declares OnPointerExit. Nothing sends
    /// pointer exit, so EventTrigger entries of type PointerExit never fire.
    /// </summary>
    public interface IPointerExitHandler : IEventSystemHandler { }

    public class BaseEventData
    {
        public BaseEventData(EventSystem eventSystem) { }
    }

    public class PointerEventData : BaseEventData
    {
        public enum InputButton { Left }

        public InputButton button;

        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }
    }

    /// The scene's event system and its input module: the selected Selectable takes Submit
    /// (enter, space, gamepad south) and Navigate (arrows, d-pad) each frame; Click stands for a mouse click.
    public class EventSystem : MonoBehaviour
    {
        [NonSerialized] private GameObject selected;

        static EventSystem() => EngineLoop.Resetting += () => current = null;

        public static EventSystem current { get; set; }

        public GameObject currentSelectedGameObject => selected;

        public void SetSelectedGameObject(GameObject selected) => this.selected = selected;

        /// What a mouse click on the target does: pointer down (a Selectable gets selected), up and click,
        /// each sent to the nearest object up the hierarchy that handles it.
        public void Click(GameObject target)
        {
            var data = new PointerEventData(this) { button = PointerEventData.InputButton.Left };
            Send<IPointerDownHandler>(target, h => h.OnPointerDown(data));
            Send<IPointerUpHandler>(target, h => h.OnPointerUp(data));
            Send<IPointerClickHandler>(target, h => h.OnPointerClick(data));
        }

        private void OnEnable() => current = this;

        private void OnDisable()
        {
            if (current == this) current = null;
        }

        /// <summary>
        /// Unlike Unity's UI input module, only fresh presses count: there is no repeat while a key
        /// is held, and no stick or WASD input. The Selectable's own Submit and Navigate are called
        /// instead of sending submit and move events to handlers.
        /// </summary>
        private void Update()
        {
            if (current != this || selected == null || !selected.activeInHierarchy
                || !selected.TryGetComponent(out Selectable selectable) || !selectable.isActiveAndEnabled)
                return;

            Keyboard keyboard = Keyboard.current;
            Gamepad gamepad = Gamepad.current;
            if (keyboard?.enterKey.wasPressedThisFrame == true || keyboard?.spaceKey.wasPressedThisFrame == true
                || gamepad?.buttonSouth.wasPressedThisFrame == true)
            {
                selectable.Submit();
                return;
            }

            int x = (keyboard?.rightArrowKey.wasPressedThisFrame == true || gamepad?.dpad.right.wasPressedThisFrame == true ? 1 : 0)
                    - (keyboard?.leftArrowKey.wasPressedThisFrame == true || gamepad?.dpad.left.wasPressedThisFrame == true ? 1 : 0);
            int y = (keyboard?.upArrowKey.wasPressedThisFrame == true || gamepad?.dpad.up.wasPressedThisFrame == true ? 1 : 0)
                    - (keyboard?.downArrowKey.wasPressedThisFrame == true || gamepad?.dpad.down.wasPressedThisFrame == true ? 1 : 0);
            if (y != 0) selectable.Navigate(0, y);
            else if (x != 0) selectable.Navigate(x, 0);
        }

        private static void Send<T>(GameObject target, Action<T> call) where T : class
        {
            for (Transform t = target.transform; t != null; t = t.parent)
            {
                T[] handlers = Array.FindAll(t.GetComponents<T>(), h => h is Behaviour b && b.isActiveAndEnabled);
                if (handlers.Length == 0) continue;
                foreach (T handler in handlers) call(handler);
                return;
            }
        }
    }

    public enum EventTriggerType { PointerExit, PointerDown, PointerUp, PointerClick }

    public class EventTrigger : MonoBehaviour, IPointerDownHandler, IPointerUpHandler, IPointerClickHandler
    {
        [Serializable]
        public class TriggerEvent : UnityEvent<BaseEventData> { }

        [Serializable]
        public class Entry
        {
            public EventTriggerType eventID = EventTriggerType.PointerClick;
            public TriggerEvent callback = new TriggerEvent();
        }

        public List<Entry> triggers = new List<Entry>();

        public void OnPointerDown(PointerEventData eventData) => Execute(EventTriggerType.PointerDown, eventData);
        public void OnPointerUp(PointerEventData eventData) => Execute(EventTriggerType.PointerUp, eventData);
        public void OnPointerClick(PointerEventData eventData) => Execute(EventTriggerType.PointerClick, eventData);

        private void Execute(EventTriggerType id, BaseEventData eventData)
        {
            foreach (Entry entry in triggers.ToArray())
            {
                if (entry.eventID == id) entry.callback.Invoke(eventData);
            }
        }
    }
}
