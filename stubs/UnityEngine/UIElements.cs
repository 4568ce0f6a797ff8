// Stand-in for the Unity engine's UI Toolkit (UnityEngine.UIElements): an element tree with
// classes, plain style values, callbacks, pointer capture and a simple layout, enough for a host to
// drive it as the engine would. Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.UIElements
{
    public enum DisplayStyle { Flex, None }
    public enum Position { Relative, Absolute }
    public enum Overflow { Visible, Hidden }
    public enum FlexDirection { Column, Row }
    public enum PickingMode { Position, Ignore }
    public enum TrickleDown { NoTrickleDown, TrickleDown }
    public enum LengthUnit { Pixel, Percent }

    public struct Length
    {
        public float value;
        public LengthUnit unit;
        public Length(float value, LengthUnit unit = LengthUnit.Pixel) { this.value = value; this.unit = unit; }
        public static Length Percent(float value) => new Length(value, LengthUnit.Percent);
        public static implicit operator Length(float value) => new Length(value);
        internal float Resolve(float parentSize) => unit == LengthUnit.Percent ? parentSize * value / 100f : value;
    }

    // Unset lengths are null.
    public class Style
    {
        public DisplayStyle display;
        public Position position;
        public Overflow overflow;
        public FlexDirection flexDirection;
        public Length? left, top, right, bottom, width, height, minWidth, marginLeft, marginTop;
        public Color color, backgroundColor;
    }

    public delegate void EventCallback<in TEventType>(TEventType evt);

    public class VisualElement
    {
        private readonly List<VisualElement> children = new List<VisualElement>();
        private readonly List<string> classes = new List<string>();
        private readonly List<(Type type, Delegate callback)> callbacks = new List<(Type, Delegate)>();
        private static readonly Dictionary<int, VisualElement> captures = new Dictionary<int, VisualElement>();

        public Style style { get; set; } = new Style();
        public VisualElement parent { get; private set; }
        public PickingMode pickingMode { get; set; }
        public bool enabledSelf { get; private set; } = true;
        public bool enabledInHierarchy => enabledSelf && (parent == null || parent.enabledInHierarchy);
        public int childCount => children.Count;

        public void Add(VisualElement child) => Insert(children.Count, child);

        public void Insert(int index, VisualElement child)
        {
            child.RemoveFromHierarchy();
            children.Insert(index, child);
            child.parent = this;
        }

        public int IndexOf(VisualElement element) => children.IndexOf(element);
        public IEnumerable<VisualElement> Children() => children;

        public void RemoveFromHierarchy()
        {
            if (parent == null) return;
            parent.children.Remove(this);
            parent = null;
            // This event is sent on every removal from a parent, though nothing here belongs to a
            // panel; Unity sends it only to elements leaving a panel.
            SendEvent(new DetachFromPanelEvent());
        }

        public void Clear() { while (children.Count > 0) children[0].RemoveFromHierarchy(); }

        public void AddToClassList(string className) { if (!classes.Contains(className)) classes.Add(className); }
        public IEnumerable<string> GetClasses() => classes;

        // The first element, this one or below, of type T with the name's class.
        public T Q<T>(string name = null, string className = null) where T : VisualElement
        {
            if (this is T match && (className == null || classes.Contains(className))) return match;
            return children.Select(c => c.Q<T>(name, className)).FirstOrDefault(found => found != null);
        }

        public void SetEnabled(bool value) => enabledSelf = value;
        /// <summary>
        /// This does nothing, as nothing is drawn; in Unity it asks for the element to be
        /// repainted.
        /// </summary>
        public void MarkDirtyRepaint() { }

        // Layout: a pixel width or height of its own, else the parent's; absolute elements sit at
        // their left and top.
        public Rect layout
        {
            get
            {
                Rect outer = parent?.layout ?? new Rect(0, 0, 0, 0);
                bool absolute = style.position == Position.Absolute;
                return new Rect(absolute ? style.left?.Resolve(outer.width) ?? 0 : 0,
                    absolute ? style.top?.Resolve(outer.height) ?? 0 : 0,
                    style.width?.Resolve(outer.width) ?? outer.width, style.height?.Resolve(outer.height) ?? outer.height);
            }
        }

        public Rect contentRect => new Rect(0, 0, layout.width, layout.height);

        public Rect worldBound
        {
            get
            {
                Rect own = layout;
                Vector2 origin = parent == null ? new Vector2(0, 0) : parent.worldBound.position;
                return new Rect(origin.x + own.x, origin.y + own.y, own.width, own.height);
            }
        }

        /// <summary>
        /// useTrickleDown is ignored and there is no trickle-down phase: every callback runs on the
        /// way up from the target, while Unity runs TrickleDown callbacks on the way down from the
        /// root.
        /// </summary>
        public void RegisterCallback<TEventType>(EventCallback<TEventType> callback,
            TrickleDown useTrickleDown = TrickleDown.NoTrickleDown) where TEventType : EventBase
            => callbacks.Add((typeof(TEventType), callback));

        /// <summary>
        /// Capturing sends no event here, unlike Unity, which sends a PointerCaptureEvent to the
        /// new owner.
        /// </summary>
        public void CapturePointer(int pointerId) => captures[pointerId] = this;

        public void ReleasePointer(int pointerId)
        {
            if (!captures.TryGetValue(pointerId, out VisualElement owner) || owner != this) return;
            captures.Remove(pointerId);
            SendEvent(new PointerCaptureOutEvent { pointerId = pointerId });
        }

        // Runs the target's callbacks, then its parents', until propagation stops. A captured
        // pointer's events go to the element that captured it.
        public void SendEvent(EventBase e)
        {
            VisualElement target = this;
            if (e is IPointerEvent pointer && captures.TryGetValue(pointer.pointerId, out VisualElement owner)) target = owner;
            e.target = target;
            for (VisualElement element = target; element != null && !e.isPropagationStopped; element = element.parent)
            {
                if (e is IPointerEvent located) located.localPosition = located.position - element.worldBound.position;
                foreach (var (type, callback) in element.callbacks.ToList())
                    if (type.IsInstanceOfType(e)) callback.DynamicInvoke(e);
                element.HandleEvent(e);
            }
        }

        protected virtual void HandleEvent(EventBase e) { }
    }

    public class TextElement : VisualElement
    {
        public string text { get; set; } = "";
    }

    public class Label : TextElement
    {
        public Label(string text = "") { this.text = text; }
    }

    public class Button : TextElement
    {
        private readonly Action clicked;
        public Button(Action clickEvent = null) { clicked = clickEvent; }

        protected override void HandleEvent(EventBase e)
        {
            if (e is ClickEvent && e.target == this && enabledInHierarchy) clicked?.Invoke();
        }
    }

    public class Image : VisualElement
    {
        public Texture image { get; set; }
    }

    public interface INotifyValueChanged<T>
    {
        T value { get; set; }
        void SetValueWithoutNotify(T newValue);
    }

    public class BaseField<T> : VisualElement, INotifyValueChanged<T>
    {
        private T current;
        public Label labelElement { get; } = new Label();
        public string label { get => labelElement.text; set => labelElement.text = value; }

        protected BaseField(string label) { Add(labelElement); this.label = label; }

        public T value
        {
            get => current;
            set
            {
                T previous = current;
                SetValueWithoutNotify(value);
                if (!EqualityComparer<T>.Default.Equals(previous, current))
                    SendEvent(new ChangeEvent<T> { newValue = current });
            }
        }

        public virtual void SetValueWithoutNotify(T newValue) => current = newValue;
    }

    public class SliderInt : BaseField<int>
    {
        public int lowValue { get; }
        public int highValue { get; }
        public SliderInt(int start, int end) : base(null) { lowValue = start; highValue = end; SetValueWithoutNotify(start); }
        public override void SetValueWithoutNotify(int newValue) => base.SetValueWithoutNotify(Math.Clamp(newValue, lowValue, highValue));
    }

    public class Toggle : BaseField<bool>
    {
        public Toggle(string label = null) : base(label) { }
    }

    public static class INotifyValueChangedExtensions
    {
        public static bool RegisterValueChangedCallback<T>(this INotifyValueChanged<T> control, EventCallback<ChangeEvent<T>> callback)
        {
            if (control is not VisualElement element) return false;
            element.RegisterCallback(callback);
            return true;
        }
    }

    public abstract class EventBase
    {
        public VisualElement target { get; internal set; }
        public bool isPropagationStopped { get; private set; }
        public void StopPropagation() => isPropagationStopped = true;
    }

    /// <summary>
    /// This event carries newValue only; Unity's ChangeEvent also carries previousValue.
    /// </summary>
    public class ChangeEvent<T> : EventBase
    {
        public T newValue { get; set; }
    }

    public interface IPointerEvent
    {
        int pointerId { get; }
        Vector2 position { get; }
        Vector2 localPosition { get; set; }
    }

    // position is in panel pixels; localPosition is worked out for each element it reaches.
    public abstract class PointerEventBase : EventBase, IPointerEvent
    {
        public int pointerId { get; set; }
        public int button { get; set; }
        public Vector2 position { get; set; }
        public Vector2 localPosition { get; set; }
    }

    public class PointerDownEvent : PointerEventBase { }
    public class PointerMoveEvent : PointerEventBase { }
    public class PointerUpEvent : PointerEventBase { }
    public class PointerCaptureOutEvent : PointerEventBase { }

    /// <summary>
    /// delta is a Vector2 here; Unity's WheelEvent.delta is a Vector3.
    /// </summary>
    public class WheelEvent : EventBase
    {
        public Vector2 delta { get; set; }
    }

    public class ClickEvent : EventBase { }
    public class DetachFromPanelEvent : EventBase { }
}
