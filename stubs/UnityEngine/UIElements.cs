// Stand-in for Unity's UI Toolkit (UnityEngine.UIElements), with only the members that the plugin, the
// game stand-in and the example host call. Layout is absolute: each element sits at its style's
// left/top (or right) inside its parent, sized by its style's width/height, and fills its parent where
// a size is not set. A document's panel is the size of the screen. Events go to the callbacks
// registered on the target and then on its ancestors, until one stops them.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public enum DisplayStyle { Flex, None }
    public enum Visibility { Visible, Hidden }
    public enum Position { Relative, Absolute }
    public enum Overflow { Visible, Hidden }
    public enum WhiteSpace { Normal, NoWrap }
    public enum PickingMode { Position, Ignore }

    /// <summary>Inline style; a null value is not set.</summary>
    public sealed class InlineStyle
    {
        public Position? position { get; set; }
        public float? left { get; set; }
        public float? top { get; set; }
        public float? right { get; set; }
        public float? width { get; set; }
        public float? height { get; set; }
        public DisplayStyle? display { get; set; }
        public Visibility? visibility { get; set; }
        public float? opacity { get; set; }
        public Overflow? overflow { get; set; }
        public Color? backgroundColor { get; set; }
        public Color? color { get; set; }
        public Font unityFont { get; set; }
        public float? fontSize { get; set; }
        public TextAnchor? unityTextAlign { get; set; }
        public WhiteSpace? whiteSpace { get; set; }
        public float? borderTopLeftRadius { get; set; }
        public float? borderTopRightRadius { get; set; }
        public float? borderBottomLeftRadius { get; set; }
        public float? borderBottomRightRadius { get; set; }
        public float? borderLeftWidth { get; set; }
        public float? borderRightWidth { get; set; }
        public float? borderTopWidth { get; set; }
        public float? borderBottomWidth { get; set; }
        public float? marginLeft { get; set; }
        public float? marginRight { get; set; }
        public float? marginTop { get; set; }
        public float? marginBottom { get; set; }
        public float? paddingLeft { get; set; }
        public float? paddingRight { get; set; }
        public float? paddingTop { get; set; }
        public float? paddingBottom { get; set; }
    }

    /// <summary>The values in effect: the inline style where it is set, else the default.</summary>
    public sealed class ResolvedStyle
    {
        private readonly InlineStyle _style;

        internal ResolvedStyle(InlineStyle style) { _style = style; }

        public DisplayStyle display => _style.display ?? DisplayStyle.Flex;
        /// <summary>
        /// Only the element's own inline style counts, so a hidden parent leaves its children
        /// visible here, while in Unity visibility is inherited.
        /// </summary>
        public Visibility visibility => _style.visibility ?? Visibility.Visible;
        public float opacity => _style.opacity ?? 1f;
    }

    public interface IPanel
    {
        VisualElement visualTree { get; }
    }

    internal sealed class Panel : IPanel
    {
        public Panel(VisualElement visualTree) { this.visualTree = visualTree; }

        public VisualElement visualTree { get; }
    }

    public class VisualElement
    {
        private readonly List<VisualElement> _children = new List<VisualElement>();
        private readonly List<string> _classes = new List<string>();
        private readonly List<KeyValuePair<Type, Action<EventBase>>> _callbacks = new List<KeyValuePair<Type, Action<EventBase>>>();
        private IPanel _ownPanel;

        public VisualElement() { resolvedStyle = new ResolvedStyle(style); }

        public string name { get; set; }
        public PickingMode pickingMode { get; set; }
        public bool focusable { get; set; }
        public object userData { get; set; }
        public string tooltip { get; set; }
        public InlineStyle style { get; } = new InlineStyle();
        public ResolvedStyle resolvedStyle { get; }
        public VisualElement parent { get; private set; }
        public IPanel panel => parent != null ? parent.panel : _ownPanel;
        public int childCount => _children.Count;

        internal static VisualElement CreatePanelRoot(string name)
        {
            VisualElement root = new VisualElement { name = name };
            root._ownPanel = new Panel(root);
            return root;
        }

        public VisualElement ElementAt(int index) => _children[index];

        public void Add(VisualElement child)
        {
            child.RemoveFromHierarchy();
            _children.Add(child);
            child.parent = this;
        }

        public void RemoveFromHierarchy()
        {
            parent?._children.Remove(this);
            parent = null;
        }

        public void BringToFront()
        {
            VisualElement owner = parent;
            owner?.Add(this);
        }

        public IEnumerable<string> GetClasses() => _classes;

        public void AddToClassList(string className) { _classes.Add(className); }

        /// <summary>The box inside the parent; a panel's root covers the screen.</summary>
        public Rect layout
        {
            // Computed afresh on each read from left, top, right, width and height only; margins,
            // padding, borders, bottom and position are ignored, unlike Unity's flexbox layout
            // pass, which also gives no size before its first pass.
            get
            {
                if (parent == null)
                    return _ownPanel != null ? new Rect(0f, 0f, Screen.width, Screen.height) : new Rect(style.left ?? 0f, style.top ?? 0f, style.width ?? 0f, style.height ?? 0f);
                Rect outer = parent.layout;
                float width = style.width ?? outer.width - (style.left ?? 0f) - (style.right ?? 0f);
                float height = style.height ?? outer.height - (style.top ?? 0f);
                float x = style.left ?? (style.right.HasValue ? outer.width - style.right.Value - width : 0f);
                return new Rect(x, style.top ?? 0f, width, height);
            }
        }

        public Rect worldBound
        {
            get
            {
                Rect local = layout;
                if (parent == null) return local;
                Rect outer = parent.worldBound;
                return new Rect(outer.x + local.x, outer.y + local.y, local.width, local.height);
            }
        }

        public void RegisterCallback<TEventType>(EventCallback<TEventType> callback) where TEventType : EventBase<TEventType>, new()
        {
            _callbacks.Add(new KeyValuePair<Type, Action<EventBase>>(typeof(TEventType), evt => callback((TEventType)evt)));
        }

        /// <summary>Runs the target's own action, then its callbacks and its ancestors' until stopped.</summary>
        public void SendEvent(EventBase evt)
        {
            // Runs synchronously with the default action first, while Unity queues the event, has
            // a trickle-down phase for callbacks registered for it, and runs the default action
            // after the callbacks.
            ExecuteDefaultAction(evt);
            for (VisualElement current = this; current != null && !evt.isPropagationStopped; current = current.parent)
                foreach (KeyValuePair<Type, Action<EventBase>> callback in current._callbacks.ToArray())
                    if (callback.Key == evt.GetType()) callback.Value(evt);
        }

        protected virtual void ExecuteDefaultAction(EventBase evt) { }

        internal IEnumerable<VisualElement> SelfAndDescendants()
        {
            yield return this;
            foreach (VisualElement child in _children.ToArray())
                foreach (VisualElement element in child.SelfAndDescendants()) yield return element;
        }
    }

    public static class UQueryExtensions
    {
        public static T Q<T>(this VisualElement element, string name = null) where T : VisualElement
        {
            foreach (VisualElement candidate in element.SelfAndDescendants())
                if (candidate is T match && (name == null || candidate.name == name)) return match;
            return null;
        }
    }

    public class TextElement : VisualElement
    {
        public string text { get; set; } = "";
    }

    public class Label : TextElement { }

    public class Button : TextElement
    {
        private readonly Action _clicked;

        public Button(Action clickEvent) { _clicked = clickEvent; }

        protected override void ExecuteDefaultAction(EventBase evt)
        {
            if (evt is ClickEvent) _clicked?.Invoke();
        }
    }

    public class Image : VisualElement
    {
        public Texture image { get; set; }
        public ScaleMode scaleMode { get; set; }
        public Color tintColor { get; set; } = Color.white;
    }

    public class ProgressBar : VisualElement
    {
        public float value { get; set; }
        public float lowValue { get; set; }
        public float highValue { get; set; } = 100f;
    }

    public delegate void EventCallback<in TEventType>(TEventType evt);

    public abstract class EventBase
    {
        public bool isPropagationStopped { get; private set; }

        public void StopPropagation() { isPropagationStopped = true; }
    }

    public abstract class EventBase<T> : EventBase where T : EventBase<T>, new() { }

    public sealed class ClickEvent : EventBase<ClickEvent> { }
    public sealed class PointerDownEvent : EventBase<PointerDownEvent> { }
    public sealed class PointerUpEvent : EventBase<PointerUpEvent> { }
    public sealed class PointerEnterEvent : EventBase<PointerEnterEvent> { }
    public sealed class PointerLeaveEvent : EventBase<PointerLeaveEvent> { }
    public sealed class GeometryChangedEvent : EventBase<GeometryChangedEvent> { }

    public sealed class PanelSettings : ScriptableObject
    {
        public float sortingOrder { get; set; }
    }

    public sealed class UIDocument : MonoBehaviour
    {
        private VisualElement _root;

        public PanelSettings panelSettings { get; set; }
        /// <summary>
        /// Created on first read whatever panelSettings holds, while in Unity a document's root
        /// exists only once the document is enabled with panel settings.
        /// </summary>
        public VisualElement rootVisualElement => _root ??= VisualElement.CreatePanelRoot(gameObject.name);
    }
}
