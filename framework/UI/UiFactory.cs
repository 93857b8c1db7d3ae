using System;
using UnityEngine;
using UnityEngine.UI;

namespace DSPEasy.Framework.UI
{
    /// <summary>
    /// 用代码拼 uGUI 控件的小工厂。所有 Make* 都按父节点左上角定位：x 向右，y 向下为负。
    /// </summary>
    public static class UiFactory
    {
        /// <summary>面板底色。</summary>
        public static readonly Color PanelColor = new Color(0.10f, 0.13f, 0.16f, 0.96f);

        /// <summary>默认文字颜色。</summary>
        public static readonly Color TextColor = new Color(0.92f, 0.94f, 0.96f);

        static readonly Color ButtonColor = new Color(0.22f, 0.30f, 0.38f, 0.98f);
        static readonly Color FieldColor = new Color(0f, 0f, 0f, 0.35f);
        static readonly Color PlaceholderColor = new Color(0.55f, 0.58f, 0.62f);

        /// <summary>默认字体（内置 Arial），<see cref="EnsureFont"/> 之后才有值。</summary>
        public static Font DefaultFont { get; private set; }

        /// <summary>加载内置字体；只加载一次。</summary>
        public static void EnsureFont()
        {
            if (DefaultFont == null) DefaultFont = Resources.GetBuiltinResource<Font>("Arial.ttf");
        }

        /// <summary>控件所在画布的相机；覆盖模式画布返回 null。</summary>
        public static Camera CanvasCamera(RectTransform rect)
        {
            // The panel hangs under the game's overlay canvas, where screen points need no camera
            // (RectangleContainsScreenPoint takes null). The engine stand-in has no Canvas type to
            // ask for anything else, so this is always null.
            return null;
        }

        /// <summary>在 parent 下新建一个带 RectTransform、尺寸 w×h 的子物体。</summary>
        public static RectTransform NewRect(string name, Transform parent, float w, float h)
        {
            var rt = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
            rt.SetParent(parent, false);
            rt.sizeDelta = new Vector2(w, h);
            return rt;
        }

        /// <summary>锚点和轴心都放在父节点左上角，位置 (x, y)，尺寸 w×h。</summary>
        public static RectTransform Place(RectTransform rt, float x, float y, float w, float h)
        {
            rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0f, 1f);
            rt.anchoredPosition = new Vector2(x, y);
            rt.sizeDelta = new Vector2(w, h);
            return rt;
        }

        /// <summary>新建一段文字（默认字体、默认文字颜色）。</summary>
        public static Text MakeText(string name, Transform parent, float x, float y, float w, float h, int fontSize, TextAnchor alignment)
        {
            Text text = Place(NewRect(name, parent, w, h), x, y, w, h).gameObject.AddComponent<Text>();
            text.font = DefaultFont;
            text.fontSize = fontSize;
            text.alignment = alignment;
            text.color = TextColor;
            return text;
        }

        /// <summary>新建一张图片。</summary>
        public static Image MakeImage(string name, Transform parent, float x, float y, float w, float h, Color color, Sprite sprite)
        {
            Image image = Place(NewRect(name, parent, w, h), x, y, w, h).gameObject.AddComponent<Image>();
            image.color = color;
            image.sprite = sprite;
            return image;
        }

        /// <summary>新建一个输入框：深色底、输入文字和灰色占位提示。</summary>
        public static InputField MakeInputField(string name, Transform parent, float x, float y, float w, float h, string placeholder, int fontSize)
        {
            Image bg = MakeImage(name, parent, x, y, w, h, FieldColor, null);
            var rt = (RectTransform)bg.transform;
            // Both texts keep a 6 px inset so typed digits do not touch the field's edge.
            Text text = MakeText("Text", rt, 6f, 0f, w - 12f, h, fontSize, TextAnchor.MiddleLeft);
            Text hint = MakeText("Placeholder", rt, 6f, 0f, w - 12f, h, fontSize, TextAnchor.MiddleLeft);
            hint.text = placeholder;
            hint.color = PlaceholderColor;
            InputField field = rt.gameObject.AddComponent<InputField>();
            field.targetGraphic = bg;
            field.textComponent = text;
            field.placeholder = hint;
            return field;
        }

        /// <summary>
        /// 新建一个按钮（物体名为 name，带 Image 和 Button），点击时调用 onClick。
        /// 返回子物体 "Label" 上的文字；它的父节点就是按钮本身。
        /// </summary>
        public static Text MakeButton(string name, Transform parent, float x, float y, float w, float h, string label, Action onClick)
        {
            Image bg = MakeImage(name, parent, x, y, w, h, ButtonColor, null);
            var rt = (RectTransform)bg.transform;
            Button button = rt.gameObject.AddComponent<Button>();
            // The Image is the target graphic, so callers recolour a button through targetGraphic.
            button.targetGraphic = bg;
            button.onClick.AddListener(() => onClick());
            Text text = MakeText("Label", rt, 0f, 0f, w, h, 13, TextAnchor.MiddleCenter);
            text.text = label;
            return text;
        }
    }
}
