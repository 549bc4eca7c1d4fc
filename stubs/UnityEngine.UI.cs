/*
 * Stand-in for Unity's UI and event system (UnityEngine.UI, UnityEngine.EventSystems, TMPro),
 * which no registry serves. Only what the mod and the example host call: graphics with a colour,
 * buttons, toggles and dropdowns whose events fire their listeners, an input field that takes
 * focus when selected and reports value changes and the end of an edit, and an event system that
 * tracks the selected object and delivers pointer and select events to the handlers on an object.
 * Nothing is drawn.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.EventSystems
{
    public interface IEventSystemHandler { }
    public interface ISelectHandler : IEventSystemHandler { void OnSelect(BaseEventData eventData); }
    public interface IDeselectHandler : IEventSystemHandler { void OnDeselect(BaseEventData eventData); }
    public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerUpHandler : IEventSystemHandler { void OnPointerUp(PointerEventData eventData); }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }

    public class BaseEventData
    {
        public BaseEventData(EventSystem? eventSystem) { }
    }

    public class PointerEventData : BaseEventData
    {
        public enum InputButton { Left, Right, Middle }

        public PointerEventData(EventSystem? eventSystem) : base(eventSystem) { }
        public InputButton button { get; set; }
    }

    public static class ExecuteEvents
    {
        public delegate void EventFunction<T1>(T1 handler, BaseEventData eventData);

        public static EventFunction<ISelectHandler> selectHandler => (h, e) => h.OnSelect(e);
        public static EventFunction<IDeselectHandler> deselectHandler => (h, e) => h.OnDeselect(e);
        public static EventFunction<IPointerDownHandler> pointerDownHandler => (h, e) => h.OnPointerDown((PointerEventData)e);
        public static EventFunction<IPointerUpHandler> pointerUpHandler => (h, e) => h.OnPointerUp((PointerEventData)e);
        public static EventFunction<IPointerClickHandler> pointerClickHandler => (h, e) => h.OnPointerClick((PointerEventData)e);

        /// <summary>Runs the function on every active, enabled handler of the object; true if one ran.</summary>
        public static bool Execute<T>(GameObject target, BaseEventData eventData, EventFunction<T> function) where T : IEventSystemHandler
        {
            List<T> handlers = target.Components.OfType<T>()
                .Where(h => !(h is Behaviour b) || b.isActiveAndEnabled).ToList();
            foreach (T handler in handlers) function(handler, eventData);
            return handlers.Count > 0;
        }

        /// <summary>Walks from the object up its parents to the first one that handles the event.</summary>
        public static GameObject? ExecuteHierarchy<T>(GameObject root, BaseEventData eventData, EventFunction<T> function) where T : IEventSystemHandler
        {
            for (Transform? t = root.transform; t != null; t = t.parent)
            {
                if (Execute(t.gameObject, eventData, function)) return t.gameObject;
            }
            return null;
        }
    }

    public class EventSystem : MonoBehaviour
    {
        public static EventSystem? current { get; set; }
        public GameObject? currentSelectedGameObject { get; private set; }

        /// <summary>
        /// Set in Awake and never cleared, while Unity tracks the current event system through
        /// enabling and disabling.
        /// </summary>
        private void Awake() { current = this; }

        /// <summary>Sends OnDeselect to the old selection and OnSelect to the new one.</summary>
        public void SetSelectedGameObject(GameObject? selected)
        {
            if (currentSelectedGameObject == selected) return;
            GameObject? previous = currentSelectedGameObject;
            // The selection changes before OnDeselect runs, so a deselect handler already sees the
            // new object here, unlike Unity, which updates it between the two calls; nor is there
            // Unity's guard that refuses a nested selection change made from a handler.
            currentSelectedGameObject = selected;
            if (previous != null) ExecuteEvents.Execute(previous, new BaseEventData(this), ExecuteEvents.deselectHandler);
            if (selected != null) ExecuteEvents.Execute(selected, new BaseEventData(this), ExecuteEvents.selectHandler);
        }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => (RectTransform)transform;
    }

    public class Image : Graphic
    {
        public Sprite? sprite { get; set; }
        public bool preserveAspect { get; set; }
    }

    public class Text : Graphic
    {
        public string text { get; set; } = string.Empty;
        public Font? font { get; set; }
        public int fontSize { get; set; } = 14;
    }

    public class Selectable : MonoBehaviour, ISelectHandler, IDeselectHandler
    {
        public bool interactable { get; set; } = true;
        public virtual void OnSelect(BaseEventData eventData) { }
        public virtual void OnDeselect(BaseEventData eventData) { }
    }

    public class Button : Selectable, IPointerClickHandler
    {
        public class ButtonClickedEvent : UnityEvent { }

        public ButtonClickedEvent onClick { get; } = new ButtonClickedEvent();

        public void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left && interactable) onClick.Invoke();
        }
    }

    public class Toggle : Selectable, IPointerClickHandler
    {
        public class ToggleEvent : UnityEvent<bool> { }

        private bool _isOn;
        public ToggleEvent onValueChanged { get; } = new ToggleEvent();

        public bool isOn
        {
            get => _isOn;
            set
            {
                if (_isOn == value) return;
                _isOn = value;
                onValueChanged.Invoke(value);
            }
        }

        public void SetIsOnWithoutNotify(bool value) { _isOn = value; }

        public void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left && interactable) isOn = !isOn;
        }
    }

    public class Dropdown : Selectable
    {
        public class DropdownEvent : UnityEvent<int> { }

        public class OptionData
        {
            public OptionData(string text) { this.text = text; }
            public string text { get; set; }
        }

        private int _value;
        public List<OptionData> options { get; } = new List<OptionData>();
        public DropdownEvent onValueChanged { get; } = new DropdownEvent();

        /// <summary>Clamped to the option list; a change fires onValueChanged.</summary>
        public int value
        {
            get => _value;
            set
            {
                int clamped = Math.Clamp(value, 0, Math.Max(0, options.Count - 1));
                if (_value == clamped) return;
                _value = clamped;
                onValueChanged.Invoke(clamped);
            }
        }

        public void AddOptions(List<string> labels) => options.AddRange(labels.Select(label => new OptionData(label)));
        public void ClearOptions() => options.Clear();
        public void SetValueWithoutNotify(int input) { _value = Math.Clamp(input, 0, Math.Max(0, options.Count - 1)); }
    }

    /// <summary>
    /// Focused from select or ActivateInputField until deselected, deactivated or disabled; leaving
    /// focus fires onEndEdit with the text.
    /// </summary>
    public class InputField : Selectable
    {
        public enum ContentType { Standard, Autocorrected, IntegerNumber, DecimalNumber, Alphanumeric, Name, EmailAddress, Password, Pin, Custom }

        public class SubmitEvent : UnityEvent<string> { }
        public class OnChangeEvent : UnityEvent<string> { }

        private string _text = string.Empty;
        public ContentType contentType { get; set; }
        public bool isFocused { get; private set; }
        public SubmitEvent onEndEdit { get; } = new SubmitEvent();
        public OnChangeEvent onValueChanged { get; } = new OnChangeEvent();

        public string text
        {
            get => _text;
            set
            {
                // contentType is not applied, so any text is stored as given, unlike Unity, which
                // filters the characters by the content type.
                string next = value ?? string.Empty;
                if (_text == next) return;
                _text = next;
                onValueChanged.Invoke(next);
            }
        }

        public void SetTextWithoutNotify(string input) { _text = input ?? string.Empty; }

        public void ActivateInputField()
        {
            if (!isActiveAndEnabled) return;
            // Focus comes at once and interactable is not checked, unlike Unity, which refuses a
            // field that is not interactable and focuses it on the next update.
            isFocused = true;
            EventSystem.current?.SetSelectedGameObject(gameObject);
        }

        public void DeactivateInputField()
        {
            if (!isFocused) return;
            isFocused = false;
            onEndEdit.Invoke(_text);
        }

        /// <summary>
        /// Unity routes this through ActivateInputField, with its interactable check, while here
        /// focus is set directly.
        /// </summary>
        public override void OnSelect(BaseEventData eventData) { if (isActiveAndEnabled) isFocused = true; }
        public override void OnDeselect(BaseEventData eventData) { DeactivateInputField(); }
        private void OnDisable()
        {
            DeactivateInputField();
            if (EventSystem.current != null && EventSystem.current.currentSelectedGameObject == gameObject)
                EventSystem.current.SetSelectedGameObject(null);
        }
    }
}

namespace TMPro
{
    public class TMP_Text : UnityEngine.UI.Graphic
    {
        public string text { get; set; } = string.Empty;
    }
}
