// Stand-in for the Unity engine's core API (objects, components, screen, time, input and math), with
// only the members that the plugin, the example host and the tests call. It is not Unity.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class Object
    {
        // Every live object registers here, so Resources.FindObjectsOfTypeAll can find it.
        internal static readonly List<Object> Live = new List<Object>();

        public Object() { Live.Add(this); }

        public virtual string name { get; set; }

        public static void DestroyImmediate(Object target)
        {
            Live.Remove(target);
            if (target is GameObject gameObject)
                foreach (Component component in gameObject.Components) Live.Remove(component);
        }
    }

    public class ScriptableObject : Object { }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();
    }

    public class MonoBehaviour : Component { }

    public class Transform : Component
    {
        public Transform parent { get; set; }
    }

    public sealed class RectTransform : Transform
    {
        public Rect rect { get; set; }

        /// <summary>Fills bottom-left, top-left, top-right and bottom-right, as Unity orders them.</summary>
        public void GetWorldCorners(Vector3[] corners)
        {
            corners[0] = new Vector3(rect.xMin, rect.yMin, 0f);
            corners[1] = new Vector3(rect.xMin, rect.yMax, 0f);
            corners[2] = new Vector3(rect.xMax, rect.yMax, 0f);
            corners[3] = new Vector3(rect.xMax, rect.yMin, 0f);
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            transform = (Transform)AddComponent(typeof(Transform));
            scene = SceneManager.Active;
        }

        public Transform transform { get; }
        public Scene scene { get; }
        public bool activeInHierarchy { get; private set; } = true;

        public void SetActive(bool value) { activeInHierarchy = value; }

        /// <summary>Creates the component and, as the engine does, runs its Awake at once.</summary>
        public Component AddComponent(Type type)
        {
            Component component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            Components.Add(component);
            SendMessage(component, "Awake");
            return component;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public T GetComponent<T>() where T : Component => Components.OfType<T>().FirstOrDefault();

        /// <summary>Calls the named method, public or not, on every component that has it.</summary>
        public void SendMessage(string methodName)
        {
            foreach (Component component in Components.ToArray()) SendMessage(component, methodName);
        }

        private static void SendMessage(Component component, string methodName)
        {
            MethodInfo method = component.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            method?.Invoke(component, null);
        }
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.OfType<T>().ToArray();

        public static Object[] FindObjectsOfTypeAll(Type type) => Object.Live.Where(type.IsInstanceOfType).ToArray();

        /// <summary>Built-in resources are created on first use and then found by name.</summary>
        public static T GetBuiltinResource<T>(string path) where T : Object, new()
        {
            T existing = Object.Live.OfType<T>().FirstOrDefault(item => item.name == path);
            return existing ?? new T { name = path };
        }
    }

    public static class Screen
    {
        public static int width { get; private set; } = 1920;
        public static int height { get; private set; } = 1080;

        public static void SetResolution(int width, int height, bool fullscreen)
        {
            Screen.width = width;
            Screen.height = height;
        }
    }

    /// <summary>The host advances the clock; nothing here ticks on its own.</summary>
    public static class Time
    {
        public static float unscaledTime { get; set; }
    }

    public enum KeyCode { None, F9 }

    /// <summary>The host puts the keys pressed this frame into KeysDown and clears them after it.</summary>
    public static class Input
    {
        public static readonly HashSet<KeyCode> KeysDown = new HashSet<KeyCode>();

        public static bool GetKeyDown(KeyCode key) => KeysDown.Contains(key);
    }

    public static class Mathf
    {
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static float Min(params float[] values) => values.Min();
        public static float Abs(float value) => Math.Abs(value);
        public static float Round(float value) => (float)Math.Round(value);
        public static int RoundToInt(float value) => (int)Math.Round(value);
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
    }

    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y) { this.x = x; this.y = y; }
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public override string ToString() => FormattableString.Invariant($"({x:F2}, {y:F2}, {z:F2})");
    }

    /// <summary>Only the identity rotation can be made, since nothing calls for another.</summary>
    public struct Quaternion
    {
        public static Quaternion identity => new Quaternion();
    }

    /// <summary>
    /// Holds a scale and a translation, which is every matrix that TRS with the identity rotation and
    /// products of such matrices can make.
    /// </summary>
    public struct Matrix4x4
    {
        private Vector3 _scale, _translation;

        public static Matrix4x4 identity => new Matrix4x4 { _scale = new Vector3(1f, 1f, 1f) };

        public static Matrix4x4 TRS(Vector3 position, Quaternion rotation, Vector3 scale) => new Matrix4x4 { _scale = scale, _translation = position };

        public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b) => new Matrix4x4
        {
            _scale = new Vector3(a._scale.x * b._scale.x, a._scale.y * b._scale.y, a._scale.z * b._scale.z),
            _translation = a.MultiplyPoint3x4(b._translation)
        };

        public Vector3 MultiplyPoint3x4(Vector3 point) => new Vector3(point.x * _scale.x + _translation.x, point.y * _scale.y + _translation.y, point.z * _scale.z + _translation.z);
    }

    public struct Rect
    {
        public float x, y, width, height;

        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }

        public float xMin => x;
        public float yMin => y;
        public float xMax => x + width;
        public float yMax => y + height;
        public Vector2 center => new Vector2(x + width / 2f, y + height / 2f);
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }

        public static Color clear => new Color(0f, 0f, 0f, 0f);
        public static Color white => new Color(1f, 1f, 1f);
    }
}
