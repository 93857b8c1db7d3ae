using UnityEngine;

namespace DSPEasy.Framework.UI
{
    /// <summary>
    /// 挂在标题栏上：按住左键拖动时，<see cref="target"/> 跟着鼠标移动同样的距离。
    /// </summary>
    public class UiDrag : MonoBehaviour
    {
        /// <summary>被拖动的窗口。</summary>
        public RectTransform target;

        bool dragging;
        Vector2 last;

        void Update()
        {
            Vector2 mouse = Input.mousePosition;
            if (!dragging)
            {
                var self = (RectTransform)transform;
                if (Input.GetMouseButtonDown(0)
                    && RectTransformUtility.RectangleContainsScreenPoint(self, mouse, UiFactory.CanvasCamera(self)))
                {
                    dragging = true;
                    last = mouse;
                }
                return;
            }
            // On an overlay canvas at scale 1 a screen pixel is one unit of anchoredPosition, so
            // the mouse delta moves the window as is. The move is applied before the release check
            // so a move in the frame the button comes up is not lost.
            target.anchoredPosition += mouse - last;
            last = mouse;
            if (!Input.GetMouseButton(0)) dragging = false;
        }
    }
}
