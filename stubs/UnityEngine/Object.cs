// Stand-in for the Unity engine's object model (UnityEngine.Object, GameObject, Component, Transform,
// Behaviour, MonoBehaviour): names, instance ids, destroyed objects that compare equal to null, a real
// transform hierarchy with TRS math, components found by type, and MonoBehaviour messages called by name.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags
    {
        None = 0,
        HideAndDontSave = 61
    }

    public class Object
    {
        private static int nextInstanceId;
        private readonly int instanceId = ++nextInstanceId;
        internal bool destroyed;

        private string objectName;

        // A component's name is its GameObject's name.
        public string name
        {
            get
            {
                Component component = this as Component;
                return component != null && component.owner != null ? component.owner.name : objectName;
            }
            set
            {
                Component component = this as Component;
                if (component != null && component.owner != null)
                {
                    component.owner.name = value;
                }
                else
                {
                    objectName = value;
                }
            }
        }

        public HideFlags hideFlags { get; set; }

        public int GetInstanceID()
        {
            return instanceId;
        }

        /// <summary>
        /// Marks the object destroyed at once, where Unity defers destruction to the end of the
        /// frame.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj != null)
            {
                obj.DestroyObject();
            }
        }

        internal virtual void DestroyObject()
        {
            destroyed = true;
        }

        /// <summary>
        /// Unity also accepts a component here and clones its whole GameObject; this stub throws
        /// for anything but a GameObject.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent, bool instantiateInWorldSpace) where T : Object
        {
            GameObject source = original as GameObject;
            if (source == null)
            {
                throw new NotSupportedException("The stand-in instantiates GameObjects only.");
            }
            GameObject copy = source.Clone(parent, instantiateInWorldSpace);
            return copy as T;
        }

        public static bool operator ==(Object a, Object b)
        {
            bool aMissing = (object)a == null || a.destroyed;
            bool bMissing = (object)b == null || b.destroyed;
            if (aMissing || bMissing)
            {
                return aMissing && bMissing;
            }
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b)
        {
            return !(a == b);
        }

        /// <summary>
        /// A destroyed object is not equal to null here, unlike with == and unlike Unity's Equals,
        /// which treats it as null.
        /// </summary>
        public override bool Equals(object other)
        {
            return ReferenceEquals(this, other);
        }

        public override int GetHashCode()
        {
            return instanceId;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        private bool active = true;

        public GameObject(string name) : this(name, new Transform())
        {
        }

        internal GameObject(string name, Transform transform)
        {
            this.name = name;
            Attach(transform);
            StandIn.Track(this);
        }

        public Transform transform
        {
            get { return (Transform)components[0]; }
        }

        public bool activeSelf
        {
            get { return active; }
        }

        internal bool activeInHierarchy
        {
            get
            {
                Transform parent = transform.parent;
                return active && (parent == null || parent.gameObject.activeInHierarchy);
            }
        }

        /// <summary>
        /// Sends only Awake, and only on activation; Unity also sends OnEnable, and OnDisable when
        /// deactivating.
        /// </summary>
        public void SetActive(bool value)
        {
            active = value;
            if (value && activeInHierarchy)
            {
                AwakeTree(transform);
            }
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        internal Component AddComponent(Type type)
        {
            Component component = (Component)Activator.CreateInstance(type, true);
            Attach(component);
            MonoBehaviour behaviour = component as MonoBehaviour;
            if (behaviour != null)
            {
                StandIn.Track(behaviour);
                if (activeInHierarchy)
                {
                    behaviour.Wake();
                }
            }
            return component;
        }

        private void Attach(Component component)
        {
            component.owner = this;
            components.Add(component);
        }

        public T GetComponent<T>()
        {
            for (int i = 0; i < components.Count; i++)
            {
                if (components[i] is T found)
                {
                    return found;
                }
            }
            return default(T);
        }

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            T[] all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default(T);
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            List<T> result = new List<T>();
            Collect(transform, includeInactive, result);
            return result.ToArray();
        }

        internal static void Collect<T>(Transform root, bool includeInactive, List<T> result)
        {
            if (!includeInactive && !root.gameObject.activeInHierarchy)
            {
                return;
            }
            List<Component> list = root.gameObject.components;
            for (int i = 0; i < list.Count; i++)
            {
                if (list[i] is T found)
                {
                    result.Add(found);
                }
            }
            for (int i = 0; i < root.childCount; i++)
            {
                Collect(root.GetChild(i), includeInactive, result);
            }
        }

        private static void AwakeTree(Transform root)
        {
            if (!root.gameObject.active)
            {
                return;
            }
            List<Component> list = new List<Component>(root.gameObject.components);
            for (int i = 0; i < list.Count; i++)
            {
                MonoBehaviour behaviour = list[i] as MonoBehaviour;
                if (behaviour != null)
                {
                    behaviour.Wake();
                }
            }
            for (int i = 0; i < root.childCount; i++)
            {
                AwakeTree(root.GetChild(i));
            }
        }

        internal override void DestroyObject()
        {
            if (destroyed)
            {
                return;
            }
            Transform tf = transform;
            while (tf.childCount > 0)
            {
                tf.GetChild(tf.childCount - 1).gameObject.DestroyObject();
            }
            for (int i = components.Count - 1; i >= 0; i--)
            {
                components[i].Teardown();
            }
            if (tf.parent != null)
            {
                tf.parent.children.Remove(tf);
            }
            destroyed = true;
        }

        internal GameObject Clone(Transform parent, bool instantiateInWorldSpace)
        {
            GameObject copy = new GameObject(name + "(Clone)", transform.CloneTransform());
            copy.hideFlags = hideFlags;
            copy.active = active;
            for (int i = 1; i < components.Count; i++)
            {
                Component component = components[i].CloneComponent();
                copy.Attach(component);
                if (component is MonoBehaviour behaviour)
                {
                    StandIn.Track(behaviour);
                }
            }
            copy.transform.SetParent(parent, instantiateInWorldSpace);
            for (int i = 0; i < transform.childCount; i++)
            {
                GameObject child = transform.GetChild(i).gameObject.Clone(copy.transform, false);
                child.name = transform.GetChild(i).gameObject.name;
            }
            if (copy.activeInHierarchy)
            {
                AwakeTree(copy.transform);
            }
            return copy;
        }
    }

    public class Component : Object
    {
        internal GameObject owner;

        public Transform transform
        {
            get { return owner.transform; }
        }

        public GameObject gameObject
        {
            get { return owner; }
        }

        public T GetComponent<T>()
        {
            return owner.GetComponent<T>();
        }

        /// <summary>
        /// Searches inactive GameObjects as well, where Unity's parameterless GetComponentInParent
        /// returns components of active GameObjects only.
        /// </summary>
        public T GetComponentInParent<T>()
        {
            for (Transform cursor = transform; cursor != null; cursor = cursor.parent)
            {
                T found = cursor.gameObject.GetComponent<T>();
                if (found != null)
                {
                    return found;
                }
            }
            return default(T);
        }

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result)
        {
            result.Clear();
            GameObject.Collect(transform, includeInactive, result);
        }

        internal virtual Component CloneComponent()
        {
            Component copy = (Component)MemberwiseClone();
            copy.owner = null;
            copy.destroyed = false;
            return copy;
        }

        internal override void DestroyObject()
        {
            if (destroyed)
            {
                return;
            }
            Teardown();
            owner.components.Remove(this);
        }

        internal virtual void Teardown()
        {
            destroyed = true;
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// Setting this sends no OnEnable or OnDisable message, unlike Unity.
        /// </summary>
        public bool enabled { get; set; } = true;

        public bool isActiveAndEnabled
        {
            get { return enabled && !destroyed && gameObject.activeInHierarchy; }
        }
    }

    public sealed class Coroutine
    {
        internal readonly Stack<IEnumerator> frames = new Stack<IEnumerator>();
        internal object waitingOn;
    }

    public class MonoBehaviour : Behaviour
    {
        private static readonly Dictionary<string, MethodInfo> Messages = new Dictionary<string, MethodInfo>();
        internal readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal bool awoken;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            Coroutine coroutine = new Coroutine();
            coroutine.frames.Push(routine);
            coroutines.Add(coroutine);
            StandIn.Step(coroutine);
            return coroutine;
        }

        internal void Wake()
        {
            if (awoken || destroyed)
            {
                return;
            }
            awoken = true;
            StandIn.Run(() => SendMessageByName("Awake"));
        }

        internal void SendMessageByName(string message)
        {
            Type type = GetType();
            string key = type.FullName + "." + message;
            MethodInfo method;
            if (!Messages.TryGetValue(key, out method))
            {
                for (Type cursor = type; cursor != null && method == null; cursor = cursor.BaseType)
                {
                    method = cursor.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                        null, Type.EmptyTypes, null);
                }
                Messages[key] = method;
            }
            if (method != null)
            {
                method.Invoke(this, null);
            }
        }

        internal override void Teardown()
        {
            if (destroyed)
            {
                return;
            }
            coroutines.Clear();
            if (awoken)
            {
                StandIn.Run(() => SendMessageByName("OnDestroy"));
            }
            base.Teardown();
        }
    }
}
