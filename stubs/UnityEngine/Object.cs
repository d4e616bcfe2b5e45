// Stand-in for the Unity engine's object model: objects, game objects, components and behaviours.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Object
    {
        internal static readonly List<Object> Live = new List<Object>();
        internal bool destroyed;
        private string objectName = "";

        public Object() => Live.Add(this);

        public virtual string name { get => objectName; set => objectName = value; }

        private static bool IsNull(Object o) => o is null || o.destroyed;

        public static bool operator ==(Object x, Object y) =>
            IsNull(x) || IsNull(y) ? IsNull(x) && IsNull(y) : ReferenceEquals(x, y);

        public static bool operator !=(Object x, Object y) => !(x == y);

        public static implicit operator bool(Object o) => !IsNull(o);

        /// <summary>
        /// Unity delays the actual destruction until after the current frame's update loop. This
        /// stub destroys at once, so straight after the call the object equals null and drops out
        /// of every search.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (IsNull(obj)) return;
            if (obj is GameObject go)
            {
                go.transform.SetParent(null);
                foreach (Transform child in go.transform.children.ToList()) Destroy(child.gameObject);
                foreach (Component c in go.components.ToList()) Destroy(c);
            }
            else if (obj is Component c && c.gameObject.components.Remove(c) && c is MonoBehaviour mb)
            {
                mb.StopAllCoroutines();
            }
            obj.destroyed = true;
            Live.Remove(obj);
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target is Component c ? c.gameObject : (GameObject)target;
            go.transform.root.gameObject.keptOnLoad = true;
        }

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType(typeof(T)).OfType<T>().FirstOrDefault();

        public static Object[] FindObjectsOfType(Type type) =>
            Live.OfType<Component>().Where(c => type.IsInstanceOfType(c) && c.gameObject.activeInHierarchy).ToArray<Object>();

        /// <summary>
        /// The rotation is ignored here. The original must be a GameObject: Unity also clones from
        /// a component and returns the copy's component, while here a component throws an invalid
        /// cast.
        /// </summary>
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            GameObject copy = ((GameObject)(object)original).Clone(null);
            copy.transform.position = position;
            return (T)(object)copy;
        }
    }

    public class GameObject : Object
    {
        internal List<Component> components = new List<Component>();
        internal bool keptOnLoad;
        private bool active = true;

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Type transformType = components.FirstOrDefault(t => typeof(Transform).IsAssignableFrom(t)) ?? typeof(Transform);
            AddComponent(transformType);
            foreach (Type t in components.Where(t => t != transformType)) AddComponent(t);
        }

        public Transform transform => (Transform)components[0];
        public int layer { get; set; }
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Only the flag changes here. Unlike Unity, no OnEnable or OnDisable runs.
        /// </summary>
        public void SetActive(bool value) => active = value;

        /// <summary>As the engine does for a UI element: the object's Transform becomes a RectTransform.</summary>
        internal void UseRectTransform()
        {
            if (transform is RectTransform) return;
            Transform old = transform;
            var rect = new RectTransform { gameObject = this, children = old.children, position = old.position };
            foreach (Transform child in rect.children) child.parent = rect;
            components[0] = rect;
            Transform parent = old.parent;
            old.SetParent(null);
            rect.SetParent(parent);
            old.destroyed = true;
            Live.Remove(old);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            components.Add(component);
            Engine.Invoke(component, "Awake");
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public T GetComponentInChildren<T>() => GetComponentsInChildren<T>().FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            if (!includeInactive && !activeInHierarchy) return new T[0];
            return components.OfType<T>()
                .Concat(transform.children.SelectMany(c => c.gameObject.GetComponentsInChildren<T>(includeInactive))).ToArray();
        }

        // The engine's copy: every component is copied field by field, children are copied too.
        internal GameObject Clone(Transform parent)
        {
            var copy = (GameObject)MemberwiseClone();
            Live.Add(copy);
            copy.keptOnLoad = false;
            copy.components = new List<Component>();
            foreach (Component c in components)
            {
                var cc = (Component)c.MemberwiseCloneComponent();
                cc.gameObject = copy;
                copy.components.Add(cc);
                Live.Add(cc);
            }
            copy.transform.parent = null;
            copy.transform.SetParent(parent);
            foreach (Transform child in transform.children) child.gameObject.Clone(copy.transform);
            foreach (Component cc in copy.components.ToList()) Engine.Invoke(cc, "Awake");
            return copy;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);

        internal object MemberwiseCloneComponent()
        {
            var copy = (Component)MemberwiseClone();
            if (copy is Transform t) t.children = new List<Transform>();
            if (copy is MonoBehaviour mb) mb.started = false;
            return copy;
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;

        public Coroutine StartCoroutine(IEnumerator routine) => Engine.Start(this, routine);

        public void StopCoroutine(Coroutine routine)
        {
            if (routine != null) routine.stopped = true;
        }

        public void StopAllCoroutines() => Engine.StopAll(this);
    }

    public class Transform : Component
    {
        internal List<Transform> children = new List<Transform>();
        public Transform parent { get; internal set; }
        /// <summary>
        /// One position per transform, with no local space: unlike Unity, moving a parent leaves
        /// its children where they are.
        /// </summary>
        public Vector3 position { get; set; }
        public Transform root => parent == null ? this : parent.root;

        /// <summary>
        /// worldPositionStays is ignored, where Unity with false keeps the local position and so
        /// moves the child.
        /// </summary>
        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
        }
    }
}

namespace UnityEngine
{
    public static class Resources
    {
        /// <summary>Every live object of the type, active or not, scene objects and assets alike.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.OfType<T>().ToArray();
    }
}

namespace UnityEngine
{
    public class ScriptableObject : Object
    {
    }
}
