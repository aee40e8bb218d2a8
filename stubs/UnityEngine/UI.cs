// Stand-in of Unity's events, uGUI widgets and event system: data holders whose events fire as Unity's do (not Unity's code).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    // Слушатели: постоянные (из сцены, копируются с префабом) и добавленные кодом.
    public abstract class UnityEventBase
    {
        private sealed class Persistent
        {
            public Object target;
            public MethodInfo method;
            public object argument;
            public bool dynamic;
        }

        private List<Persistent> _persistent = new List<Persistent>();
        protected List<Delegate> runtime = new List<Delegate>();
        protected virtual Type ArgumentType => null;

        // Как слушатель, назначенный в инспекторе: метод target по имени, с постоянным аргументом или с аргументом события.
        public void AddPersistentListener(Object target, string methodName, object argument = null)
        {
            var methods = target.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public).Where(m => m.Name == methodName).ToList();
            var p = new Persistent { target = target };
            p.method = argument != null
                ? methods.FirstOrDefault(m => m.GetParameters().Length == 1 && m.GetParameters()[0].ParameterType.IsInstanceOfType(argument))
                : methods.FirstOrDefault(m => ArgumentType != null && m.GetParameters().Length == 1 && m.GetParameters()[0].ParameterType == ArgumentType);
            p.dynamic = argument == null && p.method != null;
            p.method ??= methods.FirstOrDefault(m => m.GetParameters().Length == 0) ?? throw new MissingMethodException(target.GetType().Name, methodName);
            p.argument = argument;
            _persistent.Add(p);
        }

        public void RemoveAllListeners() => runtime.Clear();

        protected void InvokeAll(object arg)
        {
            foreach (var p in _persistent.ToList())
            {
                if (p.target == null) continue;
                var args = p.method.GetParameters().Length == 0 ? null : new[] { p.dynamic ? arg : p.argument };
                try
                {
                    p.method.Invoke(p.target, args);
                }
                catch (TargetInvocationException e)
                {
                    Debug.LogException(e.InnerException);
                }
            }
            foreach (var d in runtime.ToList())
            {
                try
                {
                    if (ArgumentType == null) d.DynamicInvoke();
                    else d.DynamicInvoke(arg);
                }
                catch (TargetInvocationException e)
                {
                    Debug.LogException(e.InnerException);
                }
            }
        }

        internal UnityEventBase CloneRemapped(Func<Object, Object> remap)
        {
            var copy = (UnityEventBase)Activator.CreateInstance(GetType(), true);
            copy._persistent = _persistent.Select(p => new Persistent
            {
                target = remap(p.target),
                method = p.method,
                argument = p.argument is Object o ? remap(o) : p.argument,
                dynamic = p.dynamic
            }).ToList();
            return copy;
        }
    }

    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => runtime.Add(call);
        public void RemoveListener(UnityAction call) => runtime.Remove(call);
        public void Invoke() => InvokeAll(null);
    }

    public class UnityEvent<T0> : UnityEventBase
    {
        protected override Type ArgumentType => typeof(T0);
        public void AddListener(UnityAction<T0> call) => runtime.Add(call);
        public void RemoveListener(UnityAction<T0> call) => runtime.Remove(call);
        public void Invoke(T0 arg0) => InvokeAll(arg0);
    }
}

namespace UnityEngine.UI
{
    using UnityEngine.Events;

    public class Graphic : Behaviour
    {
        public virtual Color color { get; set; } = Color.white;
        public RectTransform rectTransform => (RectTransform)transform;
    }

    public class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic
    {
        public Sprite sprite { get; set; }
    }

    public class RawImage : MaskableGraphic
    {
        public Texture texture { get; set; }
    }

    public class Text : MaskableGraphic
    {
        public string text { get; set; } = "";
        public int fontSize { get; set; } = 14;
    }

    public class GraphicRaycaster : Behaviour { }

    public class Selectable : Behaviour
    {
        private Image _image;
        public bool interactable { get; set; } = true;

        public Image image
        {
            get => _image != null ? _image : GetComponent<Image>();
            set => _image = value;
        }
    }

    /// <summary>
    /// Unlike Unity's Button, this one implements no pointer handler and never checks interactable,
    /// so onClick fires only when invoked directly.
    /// </summary>
    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
    }

    public class Toggle : Selectable
    {
        public class ToggleEvent : UnityEvent<bool> { }
        public ToggleEvent onValueChanged = new ToggleEvent();
        private bool _isOn;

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
    }

    public class Slider : Selectable
    {
        public class SliderEvent : UnityEvent<float> { }
        public SliderEvent onValueChanged { get; set; } = new SliderEvent();
        /// <summary>
        /// Changing minValue, maxValue or wholeNumbers does not reclamp the current value, unlike
        /// Unity.
        /// </summary>
        public float minValue { get; set; }
        public float maxValue { get; set; } = 1f;
        public bool wholeNumbers { get; set; }
        private float _value;

        public float value
        {
            get => _value;
            set
            {
                float v = Mathf.Clamp(wholeNumbers ? Mathf.RoundToInt(value) : value, minValue, maxValue);
                if (v == _value) return;
                _value = v;
                onValueChanged.Invoke(v);
            }
        }

        /// <summary>
        /// wholeNumbers is not applied here, whereas Unity rounds in SetValueWithoutNotify too.
        /// </summary>
        public void SetValueWithoutNotify(float input) => _value = Mathf.Clamp(input, minValue, maxValue);
    }
}

namespace UnityEngine.EventSystems
{
    using UnityEngine.Events;

    public enum EventTriggerType { PointerEnter = 0, PointerExit = 1, PointerDown = 2, PointerUp = 3, PointerClick = 4, Drag = 5, Drop = 6, Scroll = 7, BeginDrag = 13, EndDrag = 14 }

    public interface IEventSystemHandler { }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IBeginDragHandler : IEventSystemHandler { void OnBeginDrag(PointerEventData eventData); }
    public interface IDragHandler : IEventSystemHandler { void OnDrag(PointerEventData eventData); }
    public interface IEndDragHandler : IEventSystemHandler { void OnEndDrag(PointerEventData eventData); }

    public class EventSystem : Behaviour
    {
        public static EventSystem current { get; set; }
    }

    public class BaseEventData
    {
        /// <summary>
        /// The eventSystem argument is dropped, while Unity keeps it on the event data.
        /// </summary>
        public BaseEventData(EventSystem eventSystem) { }
    }

    public class PointerEventData : BaseEventData
    {
        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }
        public Vector2 position { get; set; }
        public Camera pressEventCamera { get; set; }
    }

    // Передаёт события указателя записям triggers по их типу.
    public class EventTrigger : MonoBehaviour, IPointerClickHandler, IPointerEnterHandler, IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        public class TriggerEvent : UnityEvent<BaseEventData> { }

        public class Entry
        {
            public EventTriggerType eventID = EventTriggerType.PointerClick;
            public TriggerEvent callback = new TriggerEvent();
        }

        public List<Entry> triggers { get; set; } = new List<Entry>();

        /// <summary>
        /// Only click, enter, begin-drag, drag and end-drag reach this method, so entries for exit,
        /// down, up, drop or scroll never fire, unlike Unity's EventTrigger.
        /// </summary>
        private void Execute(EventTriggerType id, BaseEventData eventData)
        {
            foreach (var entry in triggers.Where(e => e.eventID == id).ToList()) entry.callback.Invoke(eventData);
        }

        public void OnPointerClick(PointerEventData eventData) => Execute(EventTriggerType.PointerClick, eventData);
        public void OnPointerEnter(PointerEventData eventData) => Execute(EventTriggerType.PointerEnter, eventData);
        public void OnBeginDrag(PointerEventData eventData) => Execute(EventTriggerType.BeginDrag, eventData);
        public void OnDrag(PointerEventData eventData) => Execute(EventTriggerType.Drag, eventData);
        public void OnEndDrag(PointerEventData eventData) => Execute(EventTriggerType.EndDrag, eventData);
    }
}
