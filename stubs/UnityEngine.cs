// Stand-in for the Unity engine (an engine that cannot be had here): the members that the plug-in
// and the example host call, and nothing is drawn. The geometry is kept plain: screen space is
// world space; a transform's world position is its parent's plus its anchoredPosition (anchors
// are not modelled); a rect comes from sizeDelta and pivot.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y) { this.x = x; this.y = y; }

        public static Vector2 zero { get { return new Vector2(0f, 0f); } }

        public static Vector2 operator +(Vector2 a, Vector2 b) { return new Vector2(a.x + b.x, a.y + b.y); }
        public static Vector2 operator -(Vector2 a, Vector2 b) { return new Vector2(a.x - b.x, a.y - b.y); }
        public static implicit operator Vector2(Vector3 v) { return new Vector2(v.x, v.y); }

        public override string ToString() { return "(" + x.ToString("0.00") + ", " + y.ToString("0.00") + ")"; }
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
    }

    public struct Rect
    {
        public float x, y, width, height;

        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }

        public Vector2 size { get { return new Vector2(width, height); } }

        public override string ToString() { return "(x:" + x + ", y:" + y + ", width:" + width + ", height:" + height + ")"; }
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public static class Mathf
    {
        public static float Clamp(float value, float min, float max) { return value < min ? min : value > max ? max : value; }
        public static int Clamp(int value, int min, int max) { return value < min ? min : value > max ? max : value; }
        public static float Clamp01(float value) { return Clamp(value, 0f, 1f); }
        public static float Max(float a, float b) { return Math.Max(a, b); }
        public static float Abs(float value) { return Math.Abs(value); }
        // Halves round to the even number, as the engine's does.
        public static int RoundToInt(float value) { return (int)Math.Round(value); }
    }

    // Settable, so that the host drives the clock.
    public static class Time
    {
        public static float unscaledTime { get; set; }
        public static float unscaledDeltaTime { get; set; }
    }

    // Settable, so that the host moves the mouse.
    public static class Input
    {
        public static Vector3 mousePosition { get; set; }
    }

    public class Object
    {
        static int _lastId;
        readonly int _id = ++_lastId;
        bool _destroyed;

        public string name;

        public int GetInstanceID() { return _id; }

        // As in the engine, a destroyed object compares equal to null.
        public static void Destroy(Object obj) { obj._destroyed = true; }

        public static bool operator ==(Object a, Object b) { return (Gone(a) && Gone(b)) || ReferenceEquals(a, b); }
        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public override bool Equals(object other) { return ReferenceEquals(this, other); }
        public override int GetHashCode() { return _id; }

        static bool Gone(Object obj) { return ReferenceEquals(obj, null) || obj._destroyed; }
    }

    public sealed class GameObject : Object
    {
        readonly List<Component> _components = new List<Component>();

        // A RectTransform when one is asked for, else a plain Transform.
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = Attach(Array.IndexOf(components, typeof(RectTransform)) >= 0 ? new RectTransform() : new Transform());
            activeSelf = true;
        }

        public Transform transform { get; private set; }
        public bool activeSelf { get; private set; }

        public void SetActive(bool value) { activeSelf = value; }

        public T AddComponent<T>() where T : Component, new() { return Attach(new T()); }

        public T GetComponent<T>() where T : Component
        {
            foreach (var c in _components)
                if (c is T) return (T)c;
            return null;
        }

        T Attach<T>(T component) where T : Component
        {
            component.gameObject = this;
            component.name = name;
            _components.Add(component);
            return component;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }

        public T GetComponent<T>() where T : Component { return gameObject.GetComponent<T>(); }

        // This object first, then each parent up to the root.
        public T GetComponentInParent<T>() where T : Component
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var c = t.GetComponent<T>();
                if (c != null) return c;
            }
            return null;
        }
    }

    public class Behaviour : Component { }

    public class MonoBehaviour : Behaviour { }

    public class Transform : Component
    {
        readonly List<Transform> _children = new List<Transform>();
        internal Vector2 _offset;   // from the parent's position; RectTransform shows it as anchoredPosition

        public Transform parent { get; private set; }
        public int childCount { get { return _children.Count; } }

        public Vector3 position { get { var w = World(); return new Vector3(w.x, w.y, 0f); } }

        // Every caller passes worldPositionStays false, so the offset from the parent is kept.
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (parent != null) parent._children.Remove(this);
            parent = p;
            if (p != null) p._children.Add(this);
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            var local = (Vector2)point - World();
            return new Vector3(local.x, local.y, 0f);
        }

        public int GetSiblingIndex() { return parent != null ? parent._children.IndexOf(this) : 0; }

        public void SetSiblingIndex(int index)
        {
            var siblings = parent._children;
            siblings.Remove(this);
            siblings.Insert(Mathf.Clamp(index, 0, siblings.Count), this);
        }

        public Transform GetChild(int index) { return _children[index]; }
        public Transform Find(string childName) { return _children.Find(c => c.name == childName); }

        Vector2 World() { return parent != null ? parent.World() + _offset : _offset; }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin, anchorMax, pivot, sizeDelta;

        public Vector2 anchoredPosition { get { return _offset; } set { _offset = value; } }
        public Rect rect { get { return new Rect(-pivot.x * sizeDelta.x, -pivot.y * sizeDelta.y, sizeDelta.x, sizeDelta.y); } }

        // Corner 0 is bottom-left, 1 top-left, 2 top-right, 3 bottom-right.
        public void GetWorldCorners(Vector3[] corners)
        {
            Rect r = rect;
            Vector3 p = position;
            float left = p.x + r.x, bottom = p.y + r.y;
            corners[0] = new Vector3(left, bottom, 0f);
            corners[1] = new Vector3(left, bottom + r.height, 0f);
            corners[2] = new Vector3(left + r.width, bottom + r.height, 0f);
            corners[3] = new Vector3(left + r.width, bottom, 0f);
        }
    }

    public class Camera : Behaviour { }

    public class Canvas : Behaviour
    {
        public Camera worldCamera;
    }

    public class CanvasGroup : Behaviour
    {
        public float alpha = 1f;
    }

    public static class RectTransformUtility
    {
        // Screen space is world space here, so the camera plays no part.
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = rect.InverseTransformPoint(new Vector3(screenPoint.x, screenPoint.y, 0f));
            return true;
        }
    }
}

namespace UnityEngine.UI
{
    public class Image : MonoBehaviour
    {
        public Color color;
        public bool raycastTarget;
    }

    // Holds the scroll position only; content is not moved by it.
    public class ScrollRect : MonoBehaviour
    {
        public RectTransform viewport, content;
        public float verticalNormalizedPosition;
    }

    // Marks a laid-out parent; rows are not moved by it.
    public class LayoutGroup : MonoBehaviour { }

    public class InputField : MonoBehaviour
    {
        public string text;
    }

    public class Button : MonoBehaviour { }
}

namespace UnityEngine.EventSystems
{
    public class PointerEventData { }

    public interface IBeginDragHandler { void OnBeginDrag(PointerEventData eventData); }

    public interface IDragHandler { void OnDrag(PointerEventData eventData); }

    public interface IEndDragHandler { void OnEndDrag(PointerEventData eventData); }
}
