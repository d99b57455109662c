// Stand-in for the Unity engine (UnityEngine), which cannot be had here. It holds only the
// members that the plug-in and the stand-in game call, and plays the engine's part plainly:
// components on GameObjects, the Awake, OnEnable, OnDisable and LateUpdate messages, and
// coroutines run on frames against one clock. Frames.Run is the stand-in's own call that plays
// time forward.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// A null check on these objects is true only for a real null reference, because Object has no
    /// == overload, unlike Unity, where a destroyed object also compares equal to null.
    /// </summary>
    public class Object
    {
        private static int _lastInstanceId;
        private readonly int _instanceId = ++_lastInstanceId;
        public string name;

        public int GetInstanceID()
        {
            return _instanceId;
        }

        /// <summary>
        /// Finds the first component of that type on an active object.
        /// </summary>
        public static T FindObjectOfType<T>() where T : Object
        {
            foreach (GameObject go in GameObject.All)
            {
                if (!go.activeInHierarchy) continue;
                T found = go.GetComponent<T>();
                if (found != null) return found;
            }
            return null;
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        private readonly List<Component> _components = new List<Component>();

        /// <summary>
        /// A Transform type among the components (RectTransform) becomes the object's transform.
        /// </summary>
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            All.Add(this);
            Type transformType = Array.Find(components, t => typeof(Transform).IsAssignableFrom(t)) ?? typeof(Transform);
            transform = (Transform)Activator.CreateInstance(transformType);
            transform.gameObject = this;
            _components.Add(transform);
            foreach (Type type in components)
            {
                if (type != transformType) AddComponent(type);
            }
        }

        public Transform transform { get; private set; }
        public bool activeSelf { get; private set; } = true;

        public bool activeInHierarchy
        {
            get { return activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); }
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        /// <summary>
        /// Creates the component and sends it Awake, then OnEnable when the object is active.
        /// </summary>
        public Component AddComponent(Type type)
        {
            Component component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            _components.Add(component);
            // Awake is sent even when the object is inactive, unlike Unity, which holds Awake
            // until the object is first activated.
            SendMessage(component, "Awake");
            if (activeInHierarchy) SendMessage(component, "OnEnable");
            return component;
        }

        public T GetComponent<T>()
        {
            foreach (Component component in _components)
            {
                if (component is T found) return found;
            }
            return default(T);
        }

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return default(T);
            T found = GetComponent<T>();
            for (int i = 0; found == null && i < transform.childCount; i++)
            {
                found = transform.GetChild(i).gameObject.GetComponentInChildren<T>(includeInactive);
            }
            return found;
        }

        /// <summary>
        /// Turning an object off sends OnDisable to it and its active children and stops their
        /// coroutines; turning it on sends OnEnable.
        /// </summary>
        public void SetActive(bool value)
        {
            if (activeSelf == value) return;
            bool wasActive = activeInHierarchy;
            activeSelf = value;
            if (wasActive != activeInHierarchy) SendActiveChange(value);
        }

        private void SendActiveChange(bool active)
        {
            if (!active) Frames.Stop(this);
            SendToComponents(active ? "OnEnable" : "OnDisable");
            for (int i = 0; i < transform.childCount; i++)
            {
                GameObject child = transform.GetChild(i).gameObject;
                if (child.activeSelf) child.SendActiveChange(active);
            }
        }

        internal void SendToComponents(string message)
        {
            foreach (Component component in _components.ToArray())
            {
                SendMessage(component, message);
            }
        }

        /// <summary>
        /// Calls the message method, public or not, declared on the component's type or a base
        /// type, as the engine does.
        /// </summary>
        private static void SendMessage(Component target, string message)
        {
            for (Type type = target.GetType(); type != typeof(Component); type = type.BaseType)
            {
                MethodInfo method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method != null)
                {
                    method.Invoke(target, BindingFlags.DoNotWrapExceptions, null, null, null);
                    return;
                }
            }
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform
        {
            get { return gameObject.transform; }
        }

        public T GetComponent<T>()
        {
            return gameObject.GetComponent<T>();
        }

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            return gameObject.GetComponentInChildren<T>(includeInactive);
        }
    }

    public class MonoBehaviour : Component
    {
        public bool isActiveAndEnabled
        {
            // Only activeInHierarchy is checked, since this stub has no enabled flag, unlike
            // Unity, which also requires the behaviour to be enabled.
            get { return gameObject.activeInHierarchy; }
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            // The coroutine starts even on an inactive object, unlike Unity, which refuses to
            // start it and logs an error.
            return Frames.Start(this, routine);
        }
    }

    public class Transform : Component
    {
        private readonly List<Transform> _children = new List<Transform>();
        public Vector3 position;

        public Transform parent { get; private set; }

        public int childCount
        {
            get { return _children.Count; }
        }

        public Transform GetChild(int index)
        {
            return _children[index];
        }

        /// <summary>
        /// worldPositionStays is ignored and position is left unchanged, unlike Unity, where true
        /// keeps the world position by adjusting the local one.
        /// </summary>
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            if (parent != null) parent._children.Remove(this);
            parent = newParent;
            if (parent != null) parent._children.Add(this);
        }

        public void SetAsLastSibling()
        {
            if (parent == null) return;
            parent._children.Remove(this);
            parent._children.Add(this);
        }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin;
        public Vector2 anchorMax;
        public Vector2 pivot;
        public Vector2 anchoredPosition;
        public Vector2 sizeDelta;
    }

    public sealed class Coroutine
    {
        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            Owner = owner;
            Routine = routine;
        }

        internal MonoBehaviour Owner { get; }
        internal IEnumerator Routine { get; }
        internal bool Done { get; set; }
        internal float ResumeAt { get; set; }
        internal Coroutine WaitsFor { get; set; }
    }

    public class WaitForSeconds
    {
        public WaitForSeconds(float seconds)
        {
            Seconds = seconds;
        }

        internal float Seconds { get; }
    }

    /// <summary>
    /// The stand-in has one clock, so real time and game time wait alike.
    /// </summary>
    public sealed class WaitForSecondsRealtime : WaitForSeconds
    {
        public WaitForSecondsRealtime(float time) : base(time)
        {
        }
    }

    /// <summary>
    /// Stand-in only: the frame loop. Each frame advances the clock by Step, resumes the
    /// coroutines whose wait is over, then sends LateUpdate to active objects.
    /// </summary>
    public static class Frames
    {
        public const float Step = 0.05f;
        private static readonly List<Coroutine> Running = new List<Coroutine>();

        internal static float Now { get; private set; }

        /// <summary>
        /// Runs frames until the clock has moved on by the given seconds, and at least one frame.
        /// </summary>
        public static void Run(float seconds)
        {
            float end = Now + seconds;
            do
            {
                Now += Step;
                foreach (Coroutine coroutine in Running.ToArray())
                {
                    if (!coroutine.Done && Now >= coroutine.ResumeAt && (coroutine.WaitsFor == null || coroutine.WaitsFor.Done))
                    {
                        Advance(coroutine);
                    }
                }
                Running.RemoveAll(c => c.Done);
                foreach (GameObject go in GameObject.All.ToArray())
                {
                    if (go.activeInHierarchy) go.SendToComponents("LateUpdate");
                }
            }
            while (Now < end - Step / 2f);
        }

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            Coroutine coroutine = new Coroutine(owner, routine);
            Running.Add(coroutine);
            Advance(coroutine);
            return coroutine;
        }

        internal static void Stop(GameObject go)
        {
            foreach (Coroutine coroutine in Running)
            {
                if (coroutine.Owner.gameObject == go) coroutine.Done = true;
            }
        }

        /// <summary>
        /// Runs the routine to its next yield. A nested routine starts at once and is waited for.
        /// </summary>
        private static void Advance(Coroutine coroutine)
        {
            coroutine.WaitsFor = null;
            coroutine.ResumeAt = Now;
            if (!coroutine.Routine.MoveNext())
            {
                coroutine.Done = true;
                return;
            }
            object current = coroutine.Routine.Current;
            if (current is WaitForSeconds wait) coroutine.ResumeAt = Now + wait.Seconds;
            else if (current is IEnumerator nested) coroutine.WaitsFor = Start(coroutine.Owner, nested);
            else if (current is Coroutine other) coroutine.WaitsFor = other;
        }
    }

    public static class Time
    {
        public static float unscaledTime
        {
            get { return Frames.Now; }
        }

        public static float realtimeSinceStartup
        {
            // This advances only when Frames.Run plays frames, unlike Unity, where it follows
            // wall-clock time.
            get { return Frames.Now; }
        }
    }

    public struct Vector2
    {
        public float x;
        public float y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }
    }

    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero
        {
            get { return new Vector3(0f, 0f, 0f); }
        }

        public static Vector3 operator +(Vector3 a, Vector3 b)
        {
            return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        }

        public static float Distance(Vector3 a, Vector3 b)
        {
            float dx = a.x - b.x, dy = a.y - b.y, dz = a.z - b.z;
            return (float)Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }
    }

    public struct Color
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color white
        {
            get { return new Color(1f, 1f, 1f, 1f); }
        }

        public static Color black
        {
            get { return new Color(0f, 0f, 0f, 1f); }
        }
    }

    public sealed class Material : Object
    {
    }

    public static class Mathf
    {
        public static int Clamp(int value, int min, int max)
        {
            return Math.Min(Math.Max(value, min), max);
        }

        public static int Min(int a, int b)
        {
            return Math.Min(a, b);
        }

        public static int Max(int a, int b)
        {
            return Math.Max(a, b);
        }

        public static int Max(params int[] values)
        {
            // An empty argument list throws here, unlike Unity, which returns 0.
            int max = values[0];
            foreach (int value in values) max = Math.Max(max, value);
            return max;
        }
    }

    public static class Random
    {
        private static readonly System.Random Source = new System.Random();

        public static float Range(float min, float max)
        {
            // NextDouble is below 1, so max itself is never returned, unlike Unity's float Range,
            // which includes max.
            return min + (float)Source.NextDouble() * (max - min);
        }
    }
}
