// Stand-in for the game's UI framework: a tree of components, each a behaviour on its own game object,
// under a view. Setting a value that the user can change raises its change event; a click raises the
// click events. Nothing is drawn. A plain replacement, not the real thing.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ColossalFramework.UI
{
    /// <summary>
    /// Plain properties and events take the place of the game's UI classes; parent and children
    /// come from the transforms, and a component counts as shown only while it, its game object,
    /// each parent and the root view are all visible.
    /// </summary>
    public delegate void MouseEventHandler(UIComponent component, UIMouseEventParameter eventParam);
    public delegate void PropertyChangedEventHandler<T>(UIComponent component, T value);

    public enum UIAlignAnchor { TopLeft, TopCenter, TopRight, CenterLeft, Center, CenterRight, BottomLeft, BottomCenter, BottomRight }
    [Flags] public enum UIAnchorStyle { None = 0, Top = 1, Bottom = 2, Left = 4, Right = 8 }
    public enum UIFillDirection { Horizontal, Vertical }
    public enum UIForegroundSpriteMode { Fill, Scale, Stretch }
    public enum UIHorizontalAlignment { Left, Center, Right }
    public enum UIVerticalAlignment { Top, Middle, Bottom }
    public enum UIOrientation { Horizontal, Vertical }
    public enum UIPivotPoint { TopLeft, TopCenter, TopRight, MiddleLeft, MiddleCenter, MiddleRight, BottomLeft, BottomCenter, BottomRight }

    public class UIFont { }

    public class UIMouseEventParameter
    {
        public UIComponent source;
        public UIMouseEventParameter(UIComponent source) { this.source = source; }
    }

    public class UIComponent : MonoBehaviour
    {
        bool visibleSelf = true;
        Vector3 relative;

        public UIComponent parent { get { return transform?.parent?.GetComponent<UIComponent>(); } }
        public IEnumerable<UIComponent> children
        {
            get { return transform.children.Select(t => t.GetComponent<UIComponent>()).Where(c => c != null); }
        }

        public Vector2 size { get; set; }
        public float width { get { return size.x; } set { size = new Vector2(value, size.y); } }
        public float height { get { return size.y; } set { size = new Vector2(size.x, value); } }
        public Vector3 relativePosition { get { return relative; } set { relative = value; } }

        public Vector3 absolutePosition
        {
            get { UIComponent p = parent; return p == null ? relative : p.absolutePosition + relative; }
            set { UIComponent p = parent; relative = p == null ? value : value - p.absolutePosition; }
        }

        // The same place with y upward.
        public Vector3 position
        {
            get { return new Vector3(relative.x, -relative.y, relative.z); }
            set { relative = new Vector3(value.x, -value.y, value.z); }
        }

        public bool isVisible
        {
            get { return visibleSelf; }
            set { visibleSelf = value; }
        }

        // Whether it shows: it and all its parents are visible.
        public bool isShown
        {
            get
            {
                if (!visibleSelf || gameObject == null || !gameObject.activeInHierarchy) return false;
                UIComponent p = parent;
                return p != null ? p.isShown : transform.parent?.GetComponent<UIView>()?.visible ?? true;
            }
        }

        public void Show() { isVisible = true; }
        public void Hide() { isVisible = false; }

        public Color32 color { get; set; } = new Color32(255, 255, 255, 255);
        public UIAnchorStyle anchor { get; set; }
        public UIComponent tooltipBox { get; set; }
        public UIPivotPoint pivot { get; set; }
        public Vector2 arbitraryPivotOffset { get; set; }
        public bool bringTooltipToFront { get; set; }
        public bool builtinKeyNavigation { get; set; }
        public bool canFocus { get; set; }
        public bool isEnabled { get; set; } = true;
        public bool isInteractive { get; set; } = true;
        public bool isTooltipLocalized { get; set; }
        public string tooltip { get; set; }
        public virtual bool autoSize { get; set; }

        public event MouseEventHandler eventClick;
        public event MouseEventHandler eventClicked;

        public virtual void Start() { }
        public virtual void Update() { }

        // A click of the user: the click events, then what the control itself does with it.
        public void SimulateClick()
        {
            UIMouseEventParameter p = new UIMouseEventParameter(this);
            eventClick?.Invoke(this, p);
            OnClicked();
            eventClicked?.Invoke(this, p);
        }

        protected virtual void OnClicked() { }

        public T AddUIComponent<T>() where T : UIComponent { return (T)AddUIComponent(typeof(T)); }

        public UIComponent AddUIComponent(Type type) { return Create(type, transform); }

        internal static UIComponent Create(Type type, Transform parentTransform)
        {
            GameObject go = new GameObject(type.Name);
            go.transform.parent = parentTransform;
            return (UIComponent)go.AddComponent(type);
        }

        public UIComponent AttachUIComponent(GameObject child)
        {
            child.transform.parent = transform;
            return child.GetComponent<UIComponent>();
        }

        // Places this component inside the target, at the target's anchor.
        public void AlignTo(UIComponent target, UIAlignAnchor anchor)
        {
            int col = (int)anchor % 3, row = (int)anchor / 3;
            Vector3 origin = target.absolutePosition;
            absolutePosition = new Vector3(origin.x + (target.width - width) * col / 2f, origin.y + (target.height - height) * row / 2f, origin.z);
        }

        internal UIComponent FindInTree(string name, Type type)
        {
            foreach (UIComponent child in children)
            {
                if (child.name == name && type.IsInstanceOfType(child)) return child;
                UIComponent found = child.FindInTree(name, type);
                if (found != null) return found;
            }
            return null;
        }
    }

    public class UITextComponent : UIComponent
    {
        public virtual string text { get; set; } = "";
        public Color32 textColor { get; set; } = new Color32(255, 255, 255, 255);
        public Color32 disabledTextColor { get; set; }
        public Color32 dropShadowColor { get; set; }
        public Vector2 dropShadowOffset { get; set; }
        public UIFont font { get; set; }
        public UIVerticalAlignment verticalAlignment { get; set; }
        public bool isLocalized { get; set; }
        public bool useDropShadow { get; set; }
        public bool useGradient { get; set; }
        public bool useOutline { get; set; }
        public float textScale { get; set; } = 1f;
    }

    public class UIInteractiveComponent : UITextComponent
    {
        public string disabledBgSprite { get; set; }
        public string focusedBgSprite { get; set; }
        public string hoveredBgSprite { get; set; }
        public string normalBgSprite { get; set; }
    }

    public class UILabel : UITextComponent
    {
        public UIHorizontalAlignment textAlignment { get; set; }
        public string backgroundSprite { get; set; }
    }

    public class UIButton : UIInteractiveComponent
    {
        public Color32 focusedTextColor { get; set; }
        public Color32 hoveredTextColor { get; set; }
        public Color32 pressedTextColor { get; set; }
        public UIForegroundSpriteMode foregroundSpriteMode { get; set; }
        public float scaleFactor { get; set; } = 1f;
        public string normalFgSprite { get; set; }
        public string pressedBgSprite { get; set; }
    }

    public class UICheckBox : UIComponent
    {
        bool isCheckedValue;
        UIComponent checkedBox;

        public event PropertyChangedEventHandler<bool> eventCheckChanged;

        // Its checked box shows only while the box is checked.
        public UIComponent checkedBoxObject
        {
            get { return checkedBox; }
            set { checkedBox = value; if (value != null) value.isVisible = isCheckedValue; }
        }

        public bool isChecked
        {
            get { return isCheckedValue; }
            set
            {
                if (isCheckedValue == value) return;
                isCheckedValue = value;
                if (checkedBox != null) checkedBox.isVisible = value;
                eventCheckChanged?.Invoke(this, value);
            }
        }

        protected override void OnClicked() { isChecked = !isChecked; }
    }

    public class UISlider : UIComponent
    {
        float current;
        public UIComponent thumbObject { get; set; }
        public UIOrientation orientation { get; set; }
        public float minValue { get; set; }
        public float maxValue { get; set; } = 100f;
        public float stepSize { get; set; } = 1f;
        public string backgroundSprite { get; set; }
        public event PropertyChangedEventHandler<float> eventValueChanged;

        public float value
        {
            get { return current; }
            set
            {
                // The value is only clamped to the range and is not rounded to stepSize, unlike
                // the game's slider, which snaps each new value to its step size.
                float v = Mathf.Clamp(value, minValue, maxValue);
                if (v == current) return;
                current = v;
                eventValueChanged?.Invoke(this, v);
            }
        }
    }

    public class UIListBox : UIInteractiveComponent
    {
        int selected = -1;
        public RectOffset itemPadding { get; set; }
        public UIScrollbar scrollbar { get; set; }
        public int itemHeight { get; set; }
        public string itemHighlight { get; set; }
        public string[] items { get; set; } = new string[0];
        public event PropertyChangedEventHandler<int> eventSelectedIndexChanged;

        public int selectedIndex
        {
            get { return selected; }
            set
            {
                int v = System.Math.Max(-1, System.Math.Min(value, items.Length - 1));
                if (v == selected) return;
                selected = v;
                eventSelectedIndexChanged?.Invoke(this, v);
            }
        }
    }

    public class UIColorField : UIInteractiveComponent
    {
        public enum ColorPickerPosition { LeftAbove, LeftBelow, RightAbove, RightBelow }
        Color selected = Color.white;
        public ColorPickerPosition pickerPosition { get; set; }
        public event PropertyChangedEventHandler<Color> eventSelectedColorChanged;

        public Color selectedColor
        {
            get { return selected; }
            set
            {
                if (selected.Equals(value)) return;
                selected = value;
                eventSelectedColorChanged?.Invoke(this, value);
            }
        }
    }

    public class UIPanel : UIComponent
    {
        public string backgroundSprite { get; set; }
    }

    // Lays its children out from top to bottom.
    public class UIScrollablePanel : UIComponent
    {
        /// <summary>
        /// Every frame, each child is stacked from y 0 with no padding or spacing, whatever its own
        /// position was. The game's scrollable panel moves its children only when automatic layout
        /// is turned on.
        /// </summary>
        public override void Update()
        {
            float y = 0;
            foreach (UIComponent child in children)
            {
                child.relativePosition = new Vector3(child.relativePosition.x, y, child.relativePosition.z);
                y += child.height;
            }
        }
    }

    public class UIScrollbar : UIComponent
    {
        public UIComponent thumbObject { get; set; }
        public UIComponent trackObject { get; set; }
        public UIOrientation orientation { get; set; }
        public float incrementAmount { get; set; }
        public float minValue { get; set; }
        public float value { get; set; }
    }

    public class UISprite : UIComponent
    {
        public UIFillDirection fillDirection { get; set; }
        public string spriteName { get; set; }
    }

    public class UISlicedSprite : UISprite { }

    public class UITextureSprite : UIComponent
    {
        public Texture texture { get; set; }
    }

    public class UICustomControl : MonoBehaviour
    {
        public UIComponent component { get { return GetComponent<UIComponent>(); } }
        public T Find<T>(string name) where T : UIComponent { return (T)component?.FindInTree(name, typeof(T)); }
    }

    // The root of the UI tree.
    public class UIView : MonoBehaviour
    {
        public float ratio { get; set; } = 1f;
        // The whole UI shows only while the view is visible.
        public bool visible { get; set; } = true;
        public UIComponent defaultTooltipBox { get; internal set; }

        public IEnumerable<UIComponent> components
        {
            get { return transform.children.Select(t => t.GetComponent<UIComponent>()).Where(c => c != null); }
        }

        public static UIView GetAView() { return FindObjectOfType<UIView>(); }

        public static UIComponent Find(string name, Type type)
        {
            UIView view = GetAView();
            return view == null ? null : view.FindIn(name, type);
        }

        UIComponent FindIn(string name, Type type)
        {
            foreach (UIComponent c in components)
            {
                if (c.name == name && type.IsInstanceOfType(c)) return c;
                UIComponent found = c.FindInTree(name, type);
                if (found != null) return found;
            }
            return null;
        }

        public UIComponent FindUIComponent(string name) { return FindIn(name, typeof(UIComponent)); }
        public UIComponent AddUIComponent(Type type) { return UIComponent.Create(type, transform); }

        // Every component of the tree, parents before their children.
        public IEnumerable<UIComponent> All()
        {
            var stack = new Stack<UIComponent>(components.Reverse());
            while (stack.Count > 0)
            {
                UIComponent c = stack.Pop();
                yield return c;
                foreach (UIComponent child in c.children.Reverse()) stack.Push(child);
            }
        }
    }
}
