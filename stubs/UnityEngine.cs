// Stand-in for Unity (UnityEngine, UnityEngine.UI, TMPro, UnityEngine.InputSystem): the members that
// the mod and the stand-in game call, on plain objects in memory. Host.Frame runs the frame loop.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal static readonly List<Object> All = new();
        private static long _next;
        internal bool destroyed;
        public IntPtr Pointer;
        public string name;

        public Object() : this(IntPtr.Zero) { }
        public Object(IntPtr pointer)
        {
            Pointer = pointer != IntPtr.Zero ? pointer : new IntPtr(++_next);
            All.Add(this);
        }

        // A destroyed object compares equal to null, as in Unity.
        public static bool operator ==(Object a, Object b)
            => a is null || a.destroyed ? b is null || b.destroyed : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);

        /// <summary>Copies the object with its children and components; references inside the copied tree point at the copies.</summary>
        public static GameObject Instantiate(GameObject original, Transform parent)
        {
            var map = new Dictionary<Object, Object>();
            var copy = Copy(original, parent, map);
            foreach (var clone in map.Values.OfType<Component>().Where(c => c is not Transform))
                for (var type = clone.GetType(); type != typeof(Object); type = type.BaseType)
                    foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (field.GetValue(clone) is Object value && map.TryGetValue(value, out var mapped))
                            field.SetValue(clone, mapped);
            return copy;
        }

        private static GameObject Copy(GameObject original, Transform parent, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(original.name);
            copy.SetActive(original.activeSelf);
            copy.transform.localScale = original.transform.localScale;
            copy.transform.SetParent(parent);
            map[original] = copy;
            map[original.transform] = copy.transform;
            foreach (var component in original.components.Where(c => c is not Transform))
            {
                // MemberwiseClone copies every field, including fields that are not serialized,
                // and the clone shares lists and other reference objects with the original;
                // Unity's Instantiate copies only serialized fields and gives the copy its own
                // lists.
                var clone = (Component)component.MemberwiseClone();
                clone.Pointer = new IntPtr(++_next);
                All.Add(clone);
                copy.components.Add(clone);
                map[component] = clone;
            }
            foreach (var child in original.transform.children)
                Copy(child.gameObject, copy.transform, map);
            return copy;
        }

        public static void Destroy(Object obj)
        {
            if (obj == null) return;
            // Destruction takes effect at once here, while Unity delays it until after the current
            // frame's update loop, so a behaviour destroyed mid-frame is skipped for the rest of
            // this frame.
            obj.destroyed = true;
            All.Remove(obj);
            if (obj is Component component) component.gameObject.components.Remove(component);
            if (obj is not GameObject gameObject) return;
            gameObject.transform.SetParent(null);
            foreach (var child in gameObject.transform.children.ToList()) Destroy(child.gameObject);
            foreach (var c in gameObject.components.ToList()) Destroy(c);
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new();
        public Transform transform;
        public bool activeSelf { get; private set; } = true;
        internal bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public void SetActive(bool value) => activeSelf = value;
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public T AddComponent<T>() where T : Component
        {
            // IL2CPP-injected types are built through their IntPtr constructor.
            var ctor = typeof(T).GetConstructor(new[] { typeof(IntPtr) });
            // No Awake, OnEnable or Start is ever called here, whereas Unity runs Awake and
            // OnEnable when the component is added to an active object.
            var component = ctor != null ? (T)ctor.Invoke(new object[] { IntPtr.Zero }) : Activator.CreateInstance<T>();
            component.gameObject = this;
            components.Add(component);
            return component;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject;
        public Component() { }
        public Component(IntPtr pointer) : base(pointer) { }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
                if (t.gameObject.GetComponent<T>() is T found) return found;
            return default;
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new();
        public Transform parent;
        /// <summary>
        /// Position and localScale are plain fields, so moving or scaling a parent never changes a
        /// child; in Unity, position is in world space and follows the parent.
        /// </summary>
        public Vector3 position, localScale = Vector3.one;

        public void SetParent(Transform newParent)
        {
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
        }

        public int GetSiblingIndex() => parent == null ? 0 : parent.children.IndexOf(this);

        public void SetSiblingIndex(int index)
        {
            parent.children.Remove(this);
            parent.children.Insert(Math.Min(index, parent.children.Count), this);
        }
    }

    public class MonoBehaviour : Component
    {
        public MonoBehaviour() { }
        public MonoBehaviour(IntPtr pointer) : base(pointer) { }
    }

    public class SpriteRenderer : Component
    {
        public Color color = Color.white;
        public Material sharedMaterial;
    }

    public class SpriteMask : Component { }

    public class Material : Object
    {
        internal readonly Dictionary<string, Color> colors = new();
        public Material(string name, params string[] colorProperties)
        {
            this.name = name;
            foreach (var property in colorProperties) colors[property] = Color.white;
        }
        public Material(Material source) { name = source.name; colors = new(source.colors); }
        public bool HasProperty(string property) => colors.ContainsKey(property);
        public void SetColor(string property, Color color) => colors[property] = color;
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new(1f, 1f, 1f);
        public override string ToString() => $"RGBA({r:0.00}, {g:0.00}, {b:0.00}, {a:0.00})";
    }

    public struct Vector2
    {
        public float x, y;
        public static explicit operator Vector2(Vector3 v) => new() { x = v.x, y = v.y };
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 one => new(1f, 1f, 1f);
        public static Vector3 operator *(Vector3 v, float f) => new(v.x * f, v.y * f, v.z * f);
    }

    public struct Vector3Int
    {
        public int x, y, z;
        public Vector3Int(int x, int y, int z) { this.x = x; this.y = y; this.z = z; }
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);
        public static int FloorToInt(float f) => (int)Math.Floor(f);
        public static int RoundToInt(float f) => (int)Math.Round(f);
        public static float Clamp01(float f) => Math.Clamp(f, 0f, 1f);
        public static int Clamp(int value, int min, int max) => Math.Clamp(value, min, max);
        /// <summary>
        /// Here the tolerance never falls below 1e-6, while Unity's shrinks with the operands down
        /// to eight times float.Epsilon, so tiny values near zero compare equal here but not in
        /// Unity.
        /// </summary>
        public static bool Approximately(float a, float b) => Math.Abs(a - b) < 1e-6f * Math.Max(1f, Math.Max(Math.Abs(a), Math.Abs(b)));
    }

    public static class Time { public static float deltaTime; }

    public static class Screen
    {
        public static int width = 1280, height = 720;
    }

    public enum TextAnchor { MiddleCenter }

    public class GUIStyle
    {
        public int fontSize;
        public TextAnchor alignment;
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public static class GUI
    {
        /// <summary>Texts of the boxes drawn during this frame's OnGUI.</summary>
        internal static readonly List<string> Drawn = new();
        public static void Box(Rect position, string text, GUIStyle style) => Drawn.Add(text);
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.All.OfType<T>().ToArray();
    }
}

namespace UnityEngine.UI
{
    public class Image : MonoBehaviour { public float fillAmount; }
}

namespace TMPro
{
    public class TMP_Text : UnityEngine.MonoBehaviour { public string text; }
}

namespace UnityEngine.InputSystem
{
    public enum Key { None, Space, Enter, Tab, A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z }

    public class KeyControl
    {
        public bool isPressed;
        public string displayName;
    }

    public class Keyboard
    {
        public static Keyboard current = new();
        private readonly Dictionary<Key, KeyControl> _keys = new();
        public KeyControl this[Key key]
            => _keys.TryGetValue(key, out var control) ? control : _keys[key] = new KeyControl { displayName = key.ToString() };
    }
}
