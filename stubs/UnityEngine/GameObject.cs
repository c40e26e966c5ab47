// Stand-in for the Unity engine (UnityEngine.dll), which can't be had here: objects, components,
// the script life cycle (Awake, Start, Update, OnDisable, called by name as the engine does) and
// Engine.RunFrame, with which the start runs one frame.
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity's objects and script life cycle: objects register in Engine.objects, adding a
    /// script to an active object calls Awake, and RunFrame calls Start then Update, each found by
    /// name through reflection.
    /// </summary>
    public class Object
    {
        internal bool destroyed;

        public static implicit operator bool(Object exists)
        {
            return (object)exists != null && !exists.destroyed;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform
        {
            get { return gameObject.transform; }
        }

        public T GetComponent<T>() where T : class
        {
            return gameObject.GetComponent<T>();
        }

        public T GetComponentInChildren<T>() where T : class
        {
            // Searches children whatever their active state; Unity skips inactive objects.
            return GetComponent<T>() ?? transform.children.Select(child => child.GetComponentInChildren<T>()).FirstOrDefault(found => found != null);
        }
    }

    public class MonoBehaviour : Component
    {
        internal bool awoken, started;

        internal void Call(string method)
        {
            MethodInfo info = GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (info != null) info.Invoke(this, null);
        }

        internal void Wake()
        {
            if (!awoken)
            {
                awoken = true;
                Call("Awake");
            }
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();

        public string name;
        public Transform transform { get; private set; }
        public bool activeSelf { get; private set; }

        public GameObject(string name)
        {
            this.name = name;
            activeSelf = true;
            transform = AddComponent<Transform>();
            Engine.objects.Add(this);
        }

        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T();
            component.gameObject = this;
            components.Add(component);
            MonoBehaviour script = component as MonoBehaviour;
            if (activeSelf && script != null) script.Wake();
            return component;
        }

        public T GetComponent<T>() where T : class
        {
            return components.OfType<T>().FirstOrDefault();
        }

        public void SetActive(bool value)
        {
            if (activeSelf == value) return;
            activeSelf = value;
            foreach (MonoBehaviour script in components.OfType<MonoBehaviour>().ToArray())
            {
                // Unlike Unity, OnEnable is never called, and an inactive object's children keep
                // running.
                if (value) script.Wake();
                else if (script.awoken) script.Call("OnDisable");
            }
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        Transform _parent;

        /// <summary>
        /// Stored per transform; unlike Unity's world position it does not follow the parent.
        /// </summary>
        public Vector3 position { get; set; }
        public Quaternion rotation { get; set; }
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent
        {
            get { return _parent; }
            set
            {
                if (_parent != null) _parent.children.Remove(this);
                _parent = value;
                if (value != null) value.children.Add(this);
            }
        }

        public void LookAt(Vector3 worldPosition, Vector3 worldUp)
        {
            rotation = Quaternion.LookRotation(worldPosition - position, worldUp);
        }
    }

    /// <summary>
    /// The engine's own loop: what the start calls where Unity would run the scene.
    /// </summary>
    public static class Engine
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();

        /// <summary>
        /// Starts anew: every object of the last scene is disabled and destroyed, and the clock is at 0.
        /// </summary>
        public static void LoadScene()
        {
            // Unity's Time.time keeps counting across scene loads; here it restarts at 0.
            Time.time = 0f;
            foreach (GameObject gameObject in objects.ToArray())
            {
                gameObject.SetActive(false);
                gameObject.destroyed = true;
                gameObject.components.ForEach(component => component.destroyed = true);
            }
            objects.Clear();
        }

        /// <summary>
        /// One frame: Start once for each active script that has not started, then Update on each.
        /// </summary>
        public static void RunFrame(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            MonoBehaviour[] scripts = objects.SelectMany(gameObject => gameObject.components.OfType<MonoBehaviour>()).ToArray();
            foreach (MonoBehaviour script in scripts)
            {
                if (script.gameObject.activeSelf && !script.started)
                {
                    script.started = true;
                    script.Call("Start");
                }
            }
            foreach (MonoBehaviour script in scripts)
            {
                if (script.gameObject.activeSelf) script.Call("Update");
            }
        }
    }
}
