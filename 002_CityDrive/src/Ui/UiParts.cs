/*
 * Static factory helpers that create ColossalFramework UI controls as children of a given
 * component and set their sprites, size and position. The interactive ones also route their change
 * or click event to a delegate supplied by the caller. Every method returns the control it
 * created, so the caller can keep a reference and change it later. Initial values such as a
 * checked state, slider value, colour or selected index are assigned before the event handler is
 * attached, so building a control never calls its callback.
 */
using ColossalFramework;
using ColossalFramework.UI;
using System;
using UnityEngine;

namespace CityDrive.Ui
{
    public class UiParts : MonoBehaviour
    {
        /// <summary>
        /// Callback types wrapped by the factory methods: each event handler drops the UI event
        /// arguments and passes on only the new value, or nothing for clicks.
        /// </summary>
        public delegate void ButtonClicked();
        public delegate void ColorFieldSetValue(Color value);
        public delegate void CheckboxSetValue(bool value);
        public delegate void CheckboxSetValue2(bool value);
        public delegate void ListBoxSetValue(float value);
        public delegate void SliderSetValue(float value);
        public delegate void IconButtonClicked();

        /// <summary>
        /// The position is absolute, so x and y are screen coordinates rather than offsets inside
        /// the parent. The label is created hidden, and the caller must call Show before it
        /// appears.
        /// </summary>
        public static UILabel MakeFullscreenUILabel(UIComponent uIComponent, float x, float y, float text_scale = 1.0f)
        {
            UILabel lb = uIComponent.AddUIComponent<UILabel>();
            lb.textColor = new Color32(255, 255, 255, 255);
            lb.absolutePosition = new Vector3(x, y);
            lb.textScale = text_scale;
            lb.useDropShadow = true;
            // Alpha 125 of 255 gives a half-transparent black shadow, offset 3 px right and 3 px
            // down under the white text.
            lb.dropShadowColor = new Color32(0, 0, 0, 125);
            lb.dropShadowOffset = new Vector2(3f, -3f);
            lb.Hide();
            return lb;
        }

        /// <summary>
        /// Returns an outer panel that starts invisible, with an inner panel of the same size at
        /// its origin that draws the tinted background sprite. Controls should be added to the
        /// returned outer panel, not to the background child.
        /// </summary>
        public static UIPanel MakeOptionPanel(UIComponent uIComponent, float x, float y, float width, float height, Color color, String name = "")
        {
            UIPanel panel = uIComponent.AddUIComponent<UIPanel>();
            panel.isVisible = false;
            panel.absolutePosition = new Vector3(x, y);
            panel.size = new Vector2(width, height);
            panel.name = name;
            UIPanel panel2 = panel.AddUIComponent<UIPanel>();
            panel2.size = new Vector2(width, height);
            panel2.backgroundSprite = "SubcategoriesPanel";
            // The color argument tints the background sprite only; it is not applied to the outer
            // panel.
            panel2.color = color;
            panel2.relativePosition = new Vector3();

            return panel;
        }

        /// <summary>
        /// The label is placed at x and y relative to the panel. Turning off autoSize keeps the
        /// fixed width and height, so the text alignment takes effect inside that box.
        /// </summary>
        public static UILabel MakePanelUILabel(UIPanel panel, float x, float y, float width, float height, String text, UIHorizontalAlignment align, float text_scale = 1f, String name = "")
        {
            UILabel lb = panel.AddUIComponent<UILabel>();
            lb.AlignTo(panel, UIAlignAnchor.TopRight);
            lb.relativePosition = new Vector3(x, y);
            lb.autoSize = false;
            lb.size = new Vector2(width, height);
            lb.textAlignment = align;
            lb.name = name;
            lb.text = text;
            lb.textScale = text_scale;

            return lb;
        }


        public static UIButton MakeIconButton(UIComponent panel, string fg_sprite, string tool_tip, float x, float y, float width, float height, IconButtonClicked clicked)
        {
            UIButton button = panel.AddUIComponent(typeof(UIButton)) as UIButton;
            button.width = width;
            button.height = height;
            button.pressedBgSprite = "OptionBasePressed";
            button.normalBgSprite = "OptionBase";
            button.hoveredBgSprite = "OptionBaseHovered";
            button.disabledBgSprite = "OptionBaseDisabled";
            button.normalFgSprite = fg_sprite;
            button.foregroundSpriteMode = UIForegroundSpriteMode.Scale;
            button.scaleFactor = 1f;
            // An empty string leaves the tooltip unset, so the button shows no tooltip text.
            if (tool_tip != "")
            {
                button.tooltip = tool_tip;
            }
            // Borrows the tooltip box of the first UIView found in the scene, so a UIView must
            // already exist when this runs.
            button.tooltipBox = FindObjectOfType<UIView>().defaultTooltipBox;
            button.relativePosition = new Vector2(x, y);
            button.eventClick += delegate (UIComponent component, UIMouseEventParameter nv)
            {
                clicked();
            };

            return button;
        }


        /// <summary>
        /// Returns a menu-style button whose click calls the given delegate with no arguments.
        /// </summary>
        public static UIButton MakeButton(UIPanel panel, string text, float x, float y, float width, float height, Color textColor, ButtonClicked clicked)
        {
            UIButton button = panel.AddUIComponent<UIButton>();

            button.text = text;
            button.textColor = textColor;
            button.relativePosition = new Vector3(x, y);
            button.size = new Vector2(width, height);
            button.normalBgSprite = "ButtonMenu";
            button.disabledBgSprite = "ButtonMenuDisabled";
            button.hoveredBgSprite = "ButtonMenuHovered";
            // The focused sprite matches the normal one, so the button looks unchanged after it
            // takes focus from a click.
            button.focusedBgSprite = "ButtonMenu";
            button.pressedBgSprite = "ButtonMenuPressed";
            button.eventClick += delegate (UIComponent component, UIMouseEventParameter nv)
            {
                clicked();
            };

            return button;
        }


        /// <summary>
        /// Places the label at the left inset and right-aligns the 20 px checkbox against the
        /// panel's width, using the same inset. Each change of the checked state calls setValue
        /// with the new value.
        /// </summary>
        public static UICheckBox MakeCheckbox(UIPanel panel, string text, float y, bool value, CheckboxSetValue setValue, float textScale = 0.8f, float labelOffsetLeft = 9f)
        {
            UILabel label = panel.AddUIComponent<UILabel>();
            string name = "ui";
            label.name = name;
            label.text = text;
            label.relativePosition = new Vector3(labelOffsetLeft, y);
            label.textScale = textScale;

            UICheckBox checkbox = panel.AddUIComponent<UICheckBox>();
            // AlignTo sets the checkbox's vertical position from the label, and the next line
            // reads that y value back and raises it by 4 px.
            checkbox.AlignTo(label, UIAlignAnchor.TopRight);
            // Worked example: on a 400 px wide panel with the default inset of 9, the box sits at
            // x = 400 - (41 + 9) = 350.
            checkbox.relativePosition = new Vector3(panel.width - (41 + labelOffsetLeft), checkbox.relativePosition.y - 4);
            checkbox.size = new Vector2(20f, 20f);
            checkbox.isVisible = true;
            checkbox.canFocus = true;
            checkbox.isInteractive = true;

            var spr1 = checkbox.AddUIComponent<UISprite>();
            spr1.size = new Vector2(20f, 20f);
            spr1.relativePosition = new Vector3(0, 0);
            // The unchecked sprite stays visible underneath the checked sprite.
            spr1.spriteName = "check-unchecked";
            spr1.isVisible = true;

            var spr2 = checkbox.AddUIComponent<UISprite>();
            spr2.size = new Vector2(20f, 20f);
            spr2.relativePosition = new Vector3(0, 0);
            spr2.spriteName = "check-checked";
            checkbox.isChecked = value;
            // UICheckBox shows or hides the checked sprite according to isChecked, drawing it over
            // the unchecked one.
            checkbox.checkedBoxObject = spr2;

            checkbox.eventCheckChanged += delegate (UIComponent component, bool nv)
            {
                setValue(nv);
            };

            return checkbox;
        }


        /// <summary>
        /// Same layout as MakeCheckbox, except the box goes at the caller's x offset w instead of
        /// being right-aligned.
        /// </summary>
        public static UICheckBox MakeCheckbox2(UIPanel panel, string text, float x, float y, float w, bool value, CheckboxSetValue setValue2, float textScale = 0.8f)
        {
            UILabel label = panel.AddUIComponent<UILabel>();
            string name = "ui";
            label.name = name;
            label.text = text;
            label.relativePosition = new Vector3(x, y);
            label.textScale = textScale;

            UICheckBox checkbox = panel.AddUIComponent<UICheckBox>();
            checkbox.AlignTo(label, UIAlignAnchor.TopRight);
            checkbox.relativePosition = new Vector3(w, checkbox.relativePosition.y - 4);
            checkbox.size = new Vector2(20f, 20f);
            checkbox.isVisible = true;
            checkbox.canFocus = true;
            checkbox.isInteractive = true;

            var spr1 = checkbox.AddUIComponent<UISprite>();
            spr1.size = new Vector2(20f, 20f);
            spr1.relativePosition = new Vector3(0, 0);
            spr1.spriteName = "check-unchecked";
            spr1.isVisible = true;

            var spr2 = checkbox.AddUIComponent<UISprite>();
            spr2.size = new Vector2(20f, 20f);
            spr2.relativePosition = new Vector3(0, 0);
            spr2.spriteName = "check-checked";
            checkbox.isChecked = value;
            checkbox.checkedBoxObject = spr2;

            // Listens to clicks rather than check changes and always passes true, whatever the
            // resulting checked state.
            checkbox.eventClicked += delegate (UIComponent component, UIMouseEventParameter nv)
            {
                setValue2(true);
            };

            return checkbox;
        }


        /// <summary>
        /// Lays out one row at height y: a caption at x 9, a 153 px slider at x 200 and a value
        /// readout at x 362. d_point is the numeric format string for the readout, so "F1" shows a
        /// value of 2.5 as "2.5".
        /// </summary>
        public static UISlider MakeSlider(UIPanel panel, string text, float y, float value, float min, float max, float step, String d_point, SliderSetValue setValue)
        {
            UILabel label = panel.AddUIComponent<UILabel>();
            string name = "ui";
            // Every control built here shares the "ui" name prefix, so names are not unique when a
            // panel has several sliders.
            label.name = name + "Label";
            label.text = text;
            label.relativePosition = new Vector3(9, y);
            label.textScale = 0.8f;

            UISlider slider = panel.AddUIComponent<UISlider>();
            slider.name = name + "Slider";
            slider.minValue = min;
            slider.maxValue = max;
            slider.stepSize = step;
            slider.value = value;
            slider.relativePosition = new Vector3(200, y);
            slider.size = new Vector2(153, 16);

            var thumbSprite = slider.AddUIComponent<UISprite>();
            thumbSprite.name = "Thumb";
            thumbSprite.spriteName = "SliderBudget";
            slider.backgroundSprite = "ScrollbarTrack";
            // The thumb sprite is a child of the slider and is assigned as its draggable thumb.
            slider.thumbObject = thumbSprite;
            slider.orientation = UIOrientation.Horizontal;
            slider.isVisible = true;
            slider.enabled = true;
            slider.canFocus = true;
            slider.isInteractive = true;

            UILabel valueLabel = panel.AddUIComponent<UILabel>();
            valueLabel.name = name + "ValueLabel";
            valueLabel.text = slider.value.ToString(d_point);
            valueLabel.relativePosition = new Vector3(362, y);
            valueLabel.textScale = 0.8f;

            // Forwards the new value first and then rewrites the readout, which keeps the label in
            // step with every drag or step change.
            slider.eventValueChanged += delegate (UIComponent component, float nv)
            {
                setValue(nv);
                valueLabel.text = slider.value.ToString(d_point);

            };

            return slider;
        }


        /// <summary>
        /// Clones the game object of a UIColorField that already exists in the scene and reparents
        /// the copy into the panel. This keeps the colour picker setup of the existing field, but
        /// it needs at least one such field to be present.
        /// </summary>
        public static UIColorField CreateColorField(UIPanel panel, float x, float y, float width, float height, Color initial_color, ColorFieldSetValue setValue)
        {
            UIColorField colorField = (Instantiate(FindObjectOfType<UIColorField>().gameObject) as GameObject).GetComponent<UIColorField>();
            panel.AttachUIComponent(colorField.gameObject);
            colorField.relativePosition = new Vector3(x, y);
            // The clone keeps the settings of its source, so the lines below reset position,
            // anchoring, visibility and styling explicitly.
            colorField.anchor = UIAnchorStyle.Left | UIAnchorStyle.Top;
            colorField.arbitraryPivotOffset = new Vector2(0f, 0f);
            colorField.autoSize = false;
            colorField.bringTooltipToFront = true;
            colorField.builtinKeyNavigation = true;
            colorField.canFocus = true;
            colorField.enabled = true;
            colorField.isEnabled = true;
            colorField.isInteractive = true;
            colorField.isLocalized = false;
            colorField.isTooltipLocalized = false;
            colorField.isVisible = true;
            colorField.pivot = UIPivotPoint.TopLeft;
            colorField.useDropShadow = false;
            colorField.useGradient = false;
            colorField.useGUILayout = true;
            colorField.useOutline = false;
            colorField.verticalAlignment = UIVerticalAlignment.Top;
            colorField.size = new Vector2(width, height);
            colorField.normalBgSprite = "ColorPickerOutline";
            colorField.hoveredBgSprite = "ColorPickerOutlineHovered";
            colorField.selectedColor = initial_color;
            // Opens the picker popup to the left of the field and above it.
            colorField.pickerPosition = UIColorField.ColorPickerPosition.LeftAbove;
            colorField.eventSelectedColorChanged += delegate (UIComponent component, Color nv)
            {
                setValue(nv);
            };

            return colorField;
        }


        /// <summary>
        /// The scrollbar is added to the panel as a sibling of the list box and aligned to its
        /// top-right edge, not placed inside it. On each selection change the new index is passed
        /// to setValue as a float, so index 2 arrives as 2f.
        /// </summary>
        public static UIListBox MakeListBox(UIPanel panel, string[] items, float x, float y, float width, float height, int initial_select, ListBoxSetValue setValue)
        {
            UIListBox listBox = panel.AddUIComponent<UIListBox>();
            listBox.items = items;
            listBox.relativePosition = new Vector3(x, y);
            listBox.size = new Vector2(width, height);
            listBox.isVisible = true;
            listBox.canFocus = true;
            listBox.isInteractive = true;
            listBox.itemHeight = 30;
            listBox.itemHighlight = "ListItemHighlight";
            // Padding values are left, right, top and bottom in pixels.
            listBox.itemPadding = new RectOffset(5, 5, 7, 7);
            listBox.normalBgSprite = "UnlockingPanel";

            UIScrollbar scrollbar = panel.AddUIComponent<UIScrollbar>();
            scrollbar.width = 20;
            scrollbar.height = height;
            scrollbar.orientation = UIOrientation.Vertical;
            scrollbar.pivot = UIPivotPoint.BottomLeft;
            scrollbar.AlignTo(listBox, UIAlignAnchor.TopRight);
            scrollbar.minValue = 0;
            scrollbar.value = 0;
            scrollbar.incrementAmount = 50;

            UISlicedSprite tracSprite = scrollbar.AddUIComponent<UISlicedSprite>();
            tracSprite.relativePosition = Vector2.zero;
            tracSprite.autoSize = true;
            // The track takes the scrollbar's full size: 20 px wide and as tall as the list box.
            tracSprite.size = tracSprite.parent.size;
            tracSprite.fillDirection = UIFillDirection.Vertical;
            tracSprite.spriteName = "ScrollbarTrack";
            scrollbar.trackObject = tracSprite;

            UISlicedSprite thumbSprite = tracSprite.AddUIComponent<UISlicedSprite>();
            thumbSprite.relativePosition = Vector2.zero;
            thumbSprite.fillDirection = UIFillDirection.Vertical;
            thumbSprite.autoSize = true;
            // The thumb is 8 px narrower than its track, so 20 - 8 = 12 px wide.
            thumbSprite.width = thumbSprite.parent.width - 8;
            thumbSprite.spriteName = "ScrollbarThumb";
            scrollbar.thumbObject = thumbSprite;

            listBox.scrollbar = scrollbar;
            // The initial selection is set before the handler is attached, so it does not trigger
            // setValue.
            listBox.selectedIndex = initial_select;

            listBox.eventSelectedIndexChanged += delegate (UIComponent component, int nv)
            {
                setValue(nv);
            };

            return listBox;
        }
    }
}
