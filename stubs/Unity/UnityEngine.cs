// Stand-in for the Unity engine: objects, components and the application state the mods touch. Nothing is rendered.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name;
        internal bool destroyed;

        /// <summary>
        /// Takes effect at once and marks only the object and its components; Unity waits for the
        /// frame's end and destroys child objects too.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj == null) return;
            obj.destroyed = true;
            if (obj is GameObject gameObject)
            {
                GameObject.live.Remove(gameObject);
                gameObject.components.ForEach(c => c.destroyed = true);
            }
            else if (obj is Component component) component.gameObject?.components.Remove(component);
        }

        // Copies a GameObject with its components and children, as Unity does, under the given parent.
        public static T Instantiate<T>(T original, Transform parent = null) where T : Object
        {
            GameObject source = original as GameObject ?? ((Component)(object)original).gameObject;
            GameObject copy = Clone(source);
            copy.name = source.name + "(Clone)";
            copy.transform.SetParent(parent);
            return original is GameObject ? (T)(object)copy : (T)(object)copy.components.First(c => c.GetType() == original.GetType());
        }

        private static GameObject Clone(GameObject source)
        {
            GameObject copy = new GameObject(source.name) { activeSelf = source.activeSelf };
            if (source.transform.GetType() != typeof(Transform)) copy.AddComponent(source.transform.GetType());
            copy.transform.localPosition = source.transform.localPosition;
            foreach (Component component in source.components.Skip(1))
            {
                // A shallow copy sharing the source's references, and no Awake runs; Unity
                // serializes each component into the copy and runs Awake if the copy is active.
                Component clone = (Component)component.MemberwiseClone();
                clone.gameObject = copy;
                copy.components.Add(clone);
            }
            foreach (Transform child in source.transform.children) Clone(child.gameObject).transform.SetParent(copy.transform);
            return copy;
        }

        public static implicit operator bool(Object obj) => obj is not null && !obj.destroyed;
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> live = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        public bool activeSelf = true;

        public GameObject(string name = "New Game Object")
        {
            this.name = name;
            AddComponent<Transform>();
            live.Add(this);
        }

        public Transform transform => (Transform)components[0];
        public GameObject gameObject => this;
        public void SetActive(bool value) => activeSelf = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            // A RectTransform takes the place of the plain Transform, as in Unity.
            if (typeof(Transform).IsAssignableFrom(type) && components.Count > 0)
            {
                Transform old = transform, replacement = (Transform)Activator.CreateInstance(type);
                replacement.gameObject = this;
                replacement.name = name;
                replacement.localPosition = old.localPosition;
                replacement.SetParent(old.parent);
                old.SetParent(null);
                foreach (Transform child in old.children.ToList()) child.SetParent(replacement);
                components[0] = replacement;
                return replacement;
            }
            // Awake runs even on an inactive GameObject; Unity holds it back until the object is
            // first activated.
            Component component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            component.name = name;
            components.Add(component);
            // Like Unity, a new behaviour's Awake runs as it is added.
            type.GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(component, null);
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();
        public T GetComponentInChildren<T>() => GetComponentsInChildren<T>().FirstOrDefault();

        /// <summary>
        /// Inactive children are searched too; Unity's call without includeInactive leaves them
        /// out.
        /// </summary>
        public T[] GetComponentsInChildren<T>() =>
            GetComponents<T>().Concat(transform.children.SelectMany(c => c.gameObject.GetComponentsInChildren<T>())).ToArray();

        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        // Like Unity, only active objects are found.
        public static GameObject Find(string name) => live.FirstOrDefault(g => g.activeInHierarchy && (g.name == name || g.transform.Path == name));
    }

    public class Component : Object
    {
        public GameObject gameObject;
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
        public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>();
    }

    public class Behaviour : Component
    {
        public bool enabled = true;

        /// <summary>
        /// Checks only the object's own active flag; Unity uses activeInHierarchy, so an inactive
        /// parent counts.
        /// </summary>
        public bool isActiveAndEnabled => enabled && gameObject.activeSelf;
    }

    // Fills an object's public fields from JSON; fields the JSON doesn't name keep their value.
    public static class JsonUtility
    {
        /// <summary>
        /// Public properties are filled too and private [SerializeField] fields are not, the
        /// reverse of Unity's JsonUtility.
        /// </summary>
        public static T FromJson<T>(string json) => System.Text.Json.JsonSerializer.Deserialize<T>(json, new System.Text.Json.JsonSerializerOptions { IncludeFields = true });
    }

    public class Coroutine { }

    public class MonoBehaviour : Behaviour
    {
        internal readonly List<string> startedCoroutines = new List<string>();

        // As in Unity, only a method the behaviour has is started.
        public Coroutine StartCoroutine(string methodName)
        {
            // The method is only recorded and never run; Unity starts it as a coroutine at once.
            if (GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic) == null)
            {
                Debug.LogError($"Coroutine '{methodName}' couldn't be started!");
                return null;
            }
            startedCoroutines.Add(methodName);
            return new Coroutine();
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 sizeDelta;
        public Vector3 anchoredPosition3D;
        public Rect rect;
    }

    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> children = new List<Transform>();
        public Vector3 localPosition;
        public Vector3 position;
        public Vector3 localScale = new Vector3(1f, 1f, 1f);
        public Quaternion rotation;
        public Transform parent { get; private set; }
        public int childCount => children.Count;
        internal string Path => parent == null ? gameObject.name : parent.Path + "/" + gameObject.name;

        // As in Unity, a transform never goes under itself or its own children.
        public void SetParent(Transform newParent)
        {
            for (Transform above = newParent; above != null; above = above.parent) if (above == this) return;
            parent?.children.Remove(this);
            // Positions stay as they were; Unity keeps the world position by changing the local
            // one.
            parent = newParent;
            newParent?.children.Add(this);
        }

        public Transform GetChild(int index) => children[index];
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);
        public void SetAsFirstSibling() => SetSiblingIndex(0);
        public int GetSiblingIndex() => parent?.children.IndexOf(this) ?? 0;

        public void SetSiblingIndex(int index)
        {
            if (parent == null) return;
            parent.children.Remove(this);
            parent.children.Insert(Math.Min(index, parent.children.Count), this);
        }

        public IEnumerator GetEnumerator() => children.GetEnumerator();
        public Transform Find(string path) => path.Split('/').Aggregate(this, (t, n) => t?.children.FirstOrDefault(c => c.gameObject.name == n));
    }

    public static class Application
    {
        public static string dataPath = ".";
    }

    public interface ILogger
    {
        bool logEnabled { get; set; }
    }

    public static class Debug
    {
        private class ConsoleLogger : ILogger
        {
            public bool logEnabled { get; set; } = true;
        }

        public static ILogger logger = new ConsoleLogger();

        private static void Write(object message)
        {
            if (logger.logEnabled) Console.WriteLine(message);
        }

        public static void Log(object message) => Write(message);
        public static void LogWarning(object message) => Write(message);
        public static void LogError(object message) => Write(message);
    }
}
