/*
 * Brings a window above its siblings: Poll, called every frame, checks a fresh left-button press
 * against the window's screen rectangle and, on a hit, moves it to last sibling, which draws on
 * top.
 */
using UnityEngine;

namespace DSPEasy.Framework.UI
{
    /// <summary>
    /// 窗口置顶：同一父节点下最后一个子物体画在最上面。
    /// </summary>
    public static class UiFocus
    {
        /// <summary>把窗口移到兄弟节点的最上层。</summary>
        public static void BringToFront(GameObject go)
        {
            go.transform.SetAsLastSibling();
        }

        /// <summary>每帧调用：鼠标左键在窗口上按下时把它置顶。</summary>
        public static void Poll(GameObject go)
        {
            if (!Input.GetMouseButtonDown(0)) return;
            var rt = (RectTransform)go.transform;
            if (RectTransformUtility.RectangleContainsScreenPoint(rt, Input.mousePosition, UiFactory.CanvasCamera(rt)))
            {
                BringToFront(go);
            }
        }
    }
}
