// Stand-in of UI Toolkit: a tree of elements with classes, focus and value callbacks, no layout or rendering (not Unity's code).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.UIElements
{
    public enum PanelScaleMode { ConstantPixelSize, ConstantPhysicalSize, ScaleWithScreenSize }
    public delegate void EventCallback<in TEventType>(TEventType evt);

    public class FocusController
    {
        public VisualElement focusedElement { get; internal set; }
    }

    public class VisualElement : IEnumerable<VisualElement>
    {
        private readonly List<VisualElement> _children = new List<VisualElement>();
        private readonly HashSet<string> _classes = new HashSet<string>();
        private FocusController _focusController;

        public VisualElement() { }
        public string name { get; set; }
        public object userData { get; set; }
        public VisualElement parent { get; private set; }
        public bool enabledSelf { get; private set; } = true;

        private readonly List<Delegate> _callbacks = new List<Delegate>();
        public void RegisterCallback<TEventType>(EventCallback<TEventType> callback) => _callbacks.Add(callback);
        /// <summary>
        /// Runs only this element's own callbacks, with no trickle-down or bubble-up through
        /// parents as in Unity.
        /// </summary>
        internal void SendEvent<TEventType>(TEventType evt) => _callbacks.OfType<EventCallback<TEventType>>().ToList().ForEach(cb => cb(evt));

        /// <summary>
        /// Unity takes this from the panel and gives null for an element not on a panel; here the
        /// topmost ancestor creates one.
        /// </summary>
        public FocusController focusController => parent != null ? parent.focusController : _focusController ??= new FocusController();

        public void Add(VisualElement child)
        {
            child.parent?._children.Remove(child);
            child.parent = this;
            _children.Add(child);
        }

        public void Remove(VisualElement child)
        {
            // A non-child is ignored silently, where Unity throws ArgumentException.
            if (_children.Remove(child)) child.parent = null;
        }

        public void Clear()
        {
            foreach (var c in _children) c.parent = null;
            _children.Clear();
        }

        public void AddToClassList(string className) => _classes.Add(className);
        public void RemoveFromClassList(string className) => _classes.Remove(className);
        public bool ClassListContains(string className) => _classes.Contains(className);
        /// <summary>
        /// Only enabledSelf is stored. Children of a disabled element stay enabled here, unlike
        /// Unity's enabledInHierarchy.
        /// </summary>
        public void SetEnabled(bool value) => enabledSelf = value;
        public void Focus() => focusController.focusedElement = this;

        public T Q<T>(string name = null) where T : VisualElement => Query().OfType<T>().FirstOrDefault(e => name == null || e.name == name);

        private IEnumerable<VisualElement> Query()
        {
            foreach (var c in _children)
            {
                yield return c;
                foreach (var d in c.Query()) yield return d;
            }
        }

        public IEnumerator<VisualElement> GetEnumerator() => _children.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class TextElement : VisualElement
    {
        public string text { get; set; } = "";
    }

    public class Label : TextElement
    {
        public Label() { }
        public Label(string text) { this.text = text; }
    }

    public class Button : TextElement
    {
        public event Action clicked;
        public Button() { }
        public Button(Action clickEvent) { clicked += clickEvent; }

        // Щелчок по кнопке (недоступная кнопка не реагирует).
        public void Click()
        {
            if (enabledSelf) clicked?.Invoke();
        }
    }

    public class ClickEvent
    {
    }

    public class ChangeEvent<T>
    {
        public T newValue { get; internal set; }
    }

    public abstract class BaseField<T> : VisualElement
    {
        private T _value;

        public virtual T value
        {
            get => _value;
            set
            {
                value = Coerce(value);
                if (EqualityComparer<T>.Default.Equals(_value, value)) return;
                var evt = new ChangeEvent<T> { newValue = value };
                _value = value;
                SendEvent(evt);
            }
        }

        protected virtual T Coerce(T v) => v;
        public void SetValueWithoutNotify(T newValue) => _value = Coerce(newValue);
        public bool RegisterValueChangedCallback(EventCallback<ChangeEvent<T>> callback) { RegisterCallback(callback); return true; }
    }

    public class TextField : BaseField<string>
    {
        public TextField() { SetValueWithoutNotify(""); }
    }

    public class Slider : BaseField<float>
    {
        /// <summary>
        /// Setting lowValue or highValue does not reclamp value here, unlike Unity.
        /// </summary>
        public float lowValue { get; set; }
        public float highValue { get; set; } = 10f;
        public Slider() { }
        public Slider(float start, float end) { lowValue = start; highValue = end; }
        protected override float Coerce(float v) => Mathf.Clamp(v, Mathf.Min(lowValue, highValue), Mathf.Max(lowValue, highValue));
    }

    public class ScrollView : VisualElement
    {
        public float mouseWheelScrollSize { get; set; } = 18f;
    }

    // Список без виртуализации: Rebuild создаёт и связывает элемент для каждой строки.
    public class ListView : VisualElement
    {
        private readonly List<VisualElement> _rows = new List<VisualElement>();
        private readonly ScrollView _scrollView = new ScrollView();
        private int _selectedIndex = -1;

        public IList itemsSource { get; set; }
        public Func<VisualElement> makeItem { get; set; }
        public Action<VisualElement, int> bindItem { get; set; }
        public event Action<IEnumerable<object>> itemsChosen;

        public ListView()
        {
            Add(_scrollView);
        }

        public int selectedIndex
        {
            get => _selectedIndex;
            set
            {
                int count = itemsSource?.Count ?? 0;
                _selectedIndex = value < 0 || value >= count ? -1 : value;
            }
        }

        public void Rebuild()
        {
            _rows.Clear();
            _scrollView.Clear();
            for (int i = 0; i < (itemsSource?.Count ?? 0); i++)
            {
                var row = makeItem();
                bindItem?.Invoke(row, i);
                _rows.Add(row);
                _scrollView.Add(row);
            }
            if (_selectedIndex >= _rows.Count) _selectedIndex = -1;
        }

        public VisualElement GetRootElementForIndex(int index) => index >= 0 && index < _rows.Count ? _rows[index] : null;

        // Подача указателя для тестов и проб: щелчок (clickCount 2 — двойной) по строке.
        public void ClickItem(int index, int clickCount = 1)
        {
            Focus();
            selectedIndex = index;
            SendEvent(new ClickEvent());
            if (clickCount >= 2 && _selectedIndex >= 0) itemsChosen?.Invoke(new[] { itemsSource[_selectedIndex] });
        }
    }

    public class PanelSettings : ScriptableObject
    {
        public RenderTexture targetTexture { get; set; }
        public Vector2Int referenceResolution { get; set; } = new Vector2Int(1200, 800);
        public PanelScaleMode scaleMode { get; set; }
        public float scale { get; set; } = 1f;
        internal Func<Vector2, Vector2> screenToPanel;
        public void SetScreenToPanelSpaceFunction(Func<Vector2, Vector2> screenToPanelSpaceFunction) => screenToPanel = screenToPanelSpaceFunction;
    }

    public class UIDocument : MonoBehaviour
    {
        private VisualElement _root;
        public PanelSettings panelSettings { get; set; }
        public VisualElement rootVisualElement => _root ??= new VisualElement { name = "root" };
    }
}
