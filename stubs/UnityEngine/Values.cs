// Stand-in for the Unity engine's value types, input, screen and assets (Vector2, Vector3, Color,
// Mathf, Screen, Input, KeyCode, Camera, Sprite, Font, Resources, ComputeBuffer). Input answers
// from what the host feeds for the current frame.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public static Vector2 zero => new Vector2(0f, 0f);
        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
        public static implicit operator Vector2(Vector3 v) => new Vector2(v.x, v.y);
        public static implicit operator Vector3(Vector2 v) => new Vector3(v.x, v.y, 0f);
        public override string ToString() => "(" + x.ToString("0.#") + ", " + y.ToString("0.#") + ")";
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public Vector3(float x, float y) : this(x, y, 0f) { }

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public Color(float r, float g, float b) : this(r, g, b, 1f) { }

        public static Color white => new Color(1f, 1f, 1f, 1f);
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => a > b ? a : b;
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed, writable fields; Unity's Screen.width and height are read-only properties that
        /// give the current window size.
        /// </summary>
        public static int width = 1920;
        public static int height = 1080;
    }

    public enum TextAnchor
    {
        UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight
    }

    /// <summary>
    /// Members are numbered in order from zero, unlike Unity's KeyCode, whose values are fixed
    /// codes (A is 97), so casts to or from int do not agree.
    /// </summary>
    public enum KeyCode
    {
        None, Backspace, Tab, Return, Escape, Space,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt, Mouse0, Mouse1, Mouse2
    }

    public static class Input
    {
        static readonly HashSet<KeyCode> held = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> down = new HashSet<KeyCode>();
        static readonly bool[] mouseHeld = new bool[3];
        static readonly bool[] mouseDown = new bool[3];
        static readonly bool[] mouseUp = new bool[3];

        public static Vector3 mousePosition { get; private set; }
        public static bool GetKey(KeyCode key) => held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
        public static bool GetMouseButton(int button) => mouseHeld[button];
        public static bool GetMouseButtonDown(int button) => mouseDown[button];
        public static bool GetMouseButtonUp(int button) => mouseUp[button];

        /// <summary>Stand-in only: the key goes down this frame and stays held until released.</summary>
        public static void PressKey(KeyCode key)
        {
            if (held.Add(key)) down.Add(key);
        }

        public static void ReleaseKey(KeyCode key) => held.Remove(key);

        public static void PressMouse(int button)
        {
            if (mouseHeld[button]) return;
            mouseHeld[button] = true;
            mouseDown[button] = true;
        }

        public static void ReleaseMouse(int button)
        {
            if (!mouseHeld[button]) return;
            mouseHeld[button] = false;
            mouseUp[button] = true;
        }

        public static void MoveMouse(Vector3 position) => mousePosition = position;

        // Down and up last one frame only.
        internal static void EndFrame()
        {
            down.Clear();
            Array.Clear(mouseDown);
            Array.Clear(mouseUp);
        }
    }

    public class Camera : Component { }

    public class Sprite : Object { }

    public class Font : Object { }

    public static class Resources
    {
        /// <summary>The engine's built-in assets; the stand-in makes a named asset object.</summary>
        public static T GetBuiltinResource<T>(string path) where T : Object, new() => new T { name = path };
    }

    public class ComputeBuffer
    {
        /// <summary>
        /// count and stride are ignored and nothing is allocated; SetData keeps a copy of an array
        /// of any length.
        /// </summary>
        public ComputeBuffer(int count, int stride) { }

        /// <summary>Stand-in only: a copy of what the last SetData uploaded.</summary>
        public Array Data { get; private set; }

        public void SetData(Array data) => Data = (Array)data.Clone();
    }
}
