// Stand-in for the Unity engine: its object model (Object, GameObject, Component, Behaviour,
// MonoBehaviour, ScriptableObject), messages sent by reflection, and the frame loop.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.Events;

namespace UnityEngine
{
#pragma warning disable CS0660, CS0661
    public class Object
    {
        private string _name = "";
        internal bool _destroyed;

        public virtual string name
        {
            get { return _name; }
            set { _name = value; }
        }

        public static bool operator ==(Object left, Object right)
        {
            bool leftNull = left is null || left._destroyed;
            bool rightNull = right is null || right._destroyed;
            if (leftNull || rightNull)
                return leftNull && rightNull;
            return ReferenceEquals(left, right);
        }

        public static bool operator !=(Object left, Object right)
        {
            return !(left == right);
        }

        public static implicit operator bool(Object value)
        {
            return !(value is null) && !value._destroyed;
        }

        /// <summary>Takes effect at the end of the current frame (Engine.RunFrame).</summary>
        public static void Destroy(Object value)
        {
            if (value)
                Engine.DestroyQueue.Add(value);
        }

        /// <summary>Deep-copies a GameObject with its children and components.</summary>
        public static GameObject Instantiate(GameObject original, Transform parent, bool worldPositionStays)
        {
            var map = new Dictionary<object, object>();
            GameObject copy = Engine.CloneTree(original, map);
            foreach (var pair in map)
            {
                if (pair.Key is Component source)
                    Engine.CopyFields(source, (Component)pair.Value, map);
            }
            copy.transform._parent = null;
            copy.transform.SetParent(parent, worldPositionStays);
            return copy;
        }
    }
#pragma warning restore CS0660, CS0661

    public class ScriptableObject : Object
    {
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> _components = new List<Component>();
        private bool _activeSelf = true;

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Engine.AllObjects.Add(this);
            bool rect = components.Contains(typeof(RectTransform));
            Attach(rect ? new RectTransform() : new Transform());
            foreach (Type type in components.Where(type => type != typeof(RectTransform)))
                AddComponent(type);
        }

        internal GameObject()
        {
            Engine.AllObjects.Add(this);
        }

        public int layer { get; set; }
        public Transform transform => (Transform)_components[0];
        public GameObject gameObject => this;
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        internal void SetActiveQuietly(bool value)
        {
            _activeSelf = value;
        }

        public void SetActive(bool value)
        {
            if (_activeSelf == value)
                return;
            _activeSelf = value;
            Engine.Refresh(this);
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            Attach(component);
            if (component is Behaviour behaviour)
                Engine.Refresh(behaviour);
            return component;
        }

        internal void Attach(Component component)
        {
            component._gameObject = this;
            _components.Add(component);
        }

        /// <summary>The components not yet destroyed that are a T.</summary>
        internal IEnumerable<T> Live<T>()
        {
            return _components.Where(item => !item._destroyed).OfType<T>();
        }

        public T GetComponent<T>()
        {
            return Live<T>().FirstOrDefault();
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            return GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(transform, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect<T>(Transform node, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !node.gameObject.activeInHierarchy)
                return;
            found.AddRange(node.gameObject.Live<T>());
            foreach (Transform child in node._children.ToArray())
                Collect(child, includeInactive, found);
        }

        public T GetComponentInParent<T>()
        {
            // Searches inactive parents too, unlike Unity's GetComponentInParent, which skips
            // inactive GameObjects by default.
            return GetComponentsInParent<T>(true).FirstOrDefault();
        }

        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            for (Transform node = transform; node != null; node = node.parent)
            {
                if (includeInactive || node.gameObject.activeInHierarchy)
                    found.AddRange(node.gameObject.Live<T>());
            }
            return found.ToArray();
        }
    }

    public class Component : Object
    {
        internal GameObject _gameObject;

        public GameObject gameObject => _gameObject;
        public Transform transform => _gameObject.transform;

        public override string name
        {
            get { return _gameObject.name; }
            set { _gameObject.name = value; }
        }

        public T GetComponent<T>() => _gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => _gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => _gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => _gameObject.GetComponentInParent<T>();
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => _gameObject.GetComponentsInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        private bool _enabled = true;
        internal bool _awoken;
        internal bool _live;

        public bool enabled
        {
            get { return _enabled; }
            set
            {
                _enabled = value;
                Engine.Refresh(this);
            }
        }
    }

    public class MonoBehaviour : Behaviour
    {
    }

    /// <summary>
    /// The host's side of the engine: the example and the tests run frames with RunFrame and reset
    /// the scene with Clear. Nothing runs by itself.
    /// </summary>
    public static class Engine
    {
        internal static readonly List<GameObject> AllObjects = new List<GameObject>();
        internal static readonly List<Object> DestroyQueue = new List<Object>();
        private static readonly string[] Skipped = { "_gameObject", "_awoken", "_live", "_destroyed" };

        /// <summary>
        /// Sends only LateUpdate; unlike Unity, there is no Start, Update or FixedUpdate, and
        /// destroyed objects are flushed after the messages.
        /// </summary>
        public static void RunFrame()
        {
            Time.frameCount++;
            Time.unscaledTime += Time.unscaledDeltaTime;
            foreach (Behaviour behaviour in LiveBehaviours())
            {
                if (behaviour._live && !behaviour._destroyed)
                    Send(behaviour, "LateUpdate");
            }
            FlushDestroyed();
        }

        /// <summary>Destroys every object at once, for a host that starts a new scene.</summary>
        public static void Clear()
        {
            DestroyQueue.AddRange(AllObjects.Where(item => item.transform.parent == null));
            FlushDestroyed();
            AllObjects.Clear();
        }

        internal static List<Behaviour> LiveBehaviours()
        {
            return AllObjects.Where(item => !item._destroyed)
                .SelectMany(item => item._components.OfType<Behaviour>().Where(behaviour => behaviour._live)).ToList();
        }

        internal static void FlushDestroyed()
        {
            while (DestroyQueue.Count > 0)
            {
                Object target = DestroyQueue[0];
                DestroyQueue.RemoveAt(0);
                if (target._destroyed)
                    continue;
                if (target is GameObject gameObject)
                {
                    var objects = gameObject.GetComponentsInChildren<Transform>(true).Select(item => item.gameObject).ToList();
                    foreach (Behaviour behaviour in objects.SelectMany(item => item._components.OfType<Behaviour>()).ToList())
                        Kill(behaviour);
                    foreach (GameObject item in objects)
                    {
                        item._components.ForEach(component => component._destroyed = true);
                        item._destroyed = true;
                        AllObjects.Remove(item);
                    }
                    gameObject.transform.SetParent(null, false);
                }
                else if (target is Component component)
                {
                    if (component is Behaviour behaviour)
                        Kill(behaviour);
                    component._destroyed = true;
                    component.gameObject._components.Remove(component);
                }
                else
                {
                    target._destroyed = true;
                }
            }
        }

        private static void Kill(Behaviour behaviour)
        {
            if (behaviour._destroyed)
                return;
            if (behaviour._live)
            {
                behaviour._live = false;
                Send(behaviour, "OnDisable");
            }
            if (behaviour._awoken)
                Send(behaviour, "OnDestroy");
            behaviour._destroyed = true;
        }

        /// <summary>Sends Awake, OnEnable and OnDisable as activeInHierarchy and enabled now ask.</summary>
        internal static void Refresh(GameObject gameObject)
        {
            foreach (Behaviour behaviour in gameObject._components.OfType<Behaviour>().ToList())
                Refresh(behaviour);
            foreach (Transform child in gameObject.transform._children.ToList())
                Refresh(child.gameObject);
        }

        internal static void Refresh(Behaviour behaviour)
        {
            if (behaviour._destroyed || behaviour.gameObject._destroyed)
                return;
            bool active = behaviour.gameObject.activeInHierarchy;
            if (active && !behaviour._awoken)
            {
                behaviour._awoken = true;
                Send(behaviour, "Awake");
            }
            bool live = active && behaviour.enabled && behaviour._awoken;
            if (live == behaviour._live)
                return;
            behaviour._live = live;
            Send(behaviour, live ? "OnEnable" : "OnDisable");
        }

        internal static void Send(Behaviour target, string message, params object[] arguments)
        {
            for (Type type = target.GetType(); type != null && type != typeof(Behaviour); type = type.BaseType)
            {
                MethodInfo method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null, arguments.Select(item => item.GetType()).ToArray(), null);
                if (method == null)
                    continue;
                try
                {
                    method.Invoke(target, arguments);
                }
                catch (TargetInvocationException exception)
                {
                    // An exception thrown from a message is written to Console with this prefix,
                    // and the example captures it as log output; Unity reports it through its own
                    // log.
                    System.Console.WriteLine("[Error  :     Engine] " + message + " of " + target.GetType().Name + ": " + exception.InnerException);
                }
                return;
            }
        }

        internal static GameObject CloneTree(GameObject original, Dictionary<object, object> map)
        {
            var copy = new GameObject { name = original.name, layer = original.layer };
            copy.SetActiveQuietly(original.activeSelf);
            map[original] = copy;
            foreach (Component component in original._components.Where(item => !item._destroyed))
            {
                var cloned = (Component)Activator.CreateInstance(component.GetType(), true);
                copy.Attach(cloned);
                map[component] = cloned;
            }
            foreach (Transform child in original.transform._children)
                CloneTree(child.gameObject, map);
            return copy;
        }

        internal static void CopyFields(Component source, Component target, Dictionary<object, object> map)
        {
            for (Type type = source.GetType(); type != typeof(Object); type = type.BaseType)
            {
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (!Skipped.Contains(field.Name) && !field.IsInitOnly)
                        field.SetValue(target, CopyValue(field.GetValue(source), map));
                }
            }
        }

        private static object CopyValue(object value, Dictionary<object, object> map)
        {
            if (value == null)
                return null;
            if (map.TryGetValue(value, out object mapped))
                return mapped;
            if (value is UnityEvent unityEvent)
                return unityEvent.CopyPersistent(item => (Object)CopyValue(item, map));
            if (value is IList list && value.GetType().IsGenericType)
            {
                var copy = (IList)Activator.CreateInstance(value.GetType());
                foreach (object item in list)
                    copy.Add(CopyValue(item, map));
                return copy;
            }
            return value;
        }
    }
}
