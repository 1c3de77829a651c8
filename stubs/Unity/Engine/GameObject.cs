// Stand-in for Unity's GameObject: components, hierarchy, active state, layers and tags.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.StandIn;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
    public sealed class RequireComponent : Attribute
    {
        public readonly Type m_Type0, m_Type1, m_Type2;
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
        public RequireComponent(Type requiredComponent, Type requiredComponent2) { m_Type0 = requiredComponent; m_Type1 = requiredComponent2; }
        public RequireComponent(Type requiredComponent, Type requiredComponent2, Type requiredComponent3) { m_Type0 = requiredComponent; m_Type1 = requiredComponent2; m_Type2 = requiredComponent3; }
    }

    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public sealed class DisallowMultipleComponent : Attribute { }

    public sealed partial class GameObject : Object
    {
        internal readonly List<Component> _components = new List<Component>();
        private Transform _transform;
        private bool _activeSelf = true;
        private string _tag = "Untagged";

        /// <summary>
        /// Any int is stored here; Unity accepts only layers 0 to 31 and logs an error for any
        /// other value.
        /// </summary>
        public int layer { get; set; }
        public bool isStatic { get; set; }

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            this.name = name;
            _transform = new Transform();
            Attach(_transform);
            Engine.Register(this);
        }

        public GameObject(string name, params Type[] components) : this(name)
        {
            foreach (var t in components) AddComponent(t);
        }

        public Transform transform => _transform;
        public GameObject gameObject => this;

        public string tag
        {
            get => _tag;
            // Any non-empty string becomes the tag here, while Unity throws for a tag that is not
            // defined in the Tag Manager.
            set => _tag = string.IsNullOrEmpty(value) ? "Untagged" : value;
        }

        /// <summary>
        /// This is a plain string comparison, so an undefined tag just gives false here, while
        /// Unity logs an error for it.
        /// </summary>
        public bool CompareTag(string tag) => _tag == tag;

        public bool activeSelf => _activeSelf;

        public bool activeInHierarchy
        {
            get
            {
                for (var t = _transform; t != null; t = t.parent)
                {
                    if (!t.gameObject._activeSelf) return false;
                }
                return !_destroyed;
            }
        }

        public void SetActive(bool value)
        {
            if (_activeSelf == value || _destroyed) return;
            bool before = activeInHierarchy;
            _activeSelf = value;
            bool after = activeInHierarchy;
            if (before != after) Engine.ActivationChanged(this, after);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            if (_destroyed) return null;
            if (type == typeof(Transform)) return _transform;
            if (type == typeof(RectTransform) || Requires(type, typeof(RectTransform))) EnsureRectTransform();
            if (type == typeof(RectTransform)) return _transform;
            foreach (RequireComponent req in type.GetCustomAttributes(typeof(RequireComponent), true))
            {
                foreach (var t in new[] { req.m_Type0, req.m_Type1, req.m_Type2 })
                {
                    if (t != null && t != typeof(RectTransform) && GetComponent(t) == null) AddComponent(t);
                }
            }
            if (type.IsDefined(typeof(DisallowMultipleComponent), true) && GetComponent(type) != null)
            {
                Debug.LogWarning("Can't add component '" + type.Name + "' to " + name + " because such a component is already added.");
                return null;
            }

            var component = (Component)Activator.CreateInstance(type, true);
            Attach(component);
            component.OnAttached();
            if (component is MonoBehaviour mb && activeInHierarchy) Engine.Activate(mb);
            return component;
        }

        private static bool Requires(Type type, Type required)
        {
            foreach (RequireComponent req in type.GetCustomAttributes(typeof(RequireComponent), true))
            {
                if (req.m_Type0 == required || req.m_Type1 == required || req.m_Type2 == required) return true;
            }
            return false;
        }

        private void Attach(Component c)
        {
            c._gameObject = this;
            _components.Add(c);
        }

        /// <summary>A UI component turns the plain Transform into a RectTransform, keeping its place in the hierarchy.</summary>
        private void EnsureRectTransform()
        {
            if (_transform is RectTransform) return;
            var old = _transform;
            var rt = new RectTransform();
            rt._gameObject = this;
            rt.TakeOver(old);
            _components[0] = rt;
            _transform = rt;
            old._destroyed = true;
        }

        internal void Detach(Component c) => _components.Remove(c);

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));

        public Component GetComponent(Type type)
        {
            foreach (var c in _components)
            {
                if (!c._destroyed && type.IsInstanceOfType(c)) return c;
            }
            return null;
        }

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public T[] GetComponents<T>()
        {
            var list = new List<T>();
            CollectOwn(list);
            return list.ToArray();
        }

        internal void CollectOwn<T>(List<T> list)
        {
            foreach (var c in _components)
            {
                if (!c._destroyed && c is T t) list.Add(t);
            }
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            var list = GetComponentsInChildren<T>(includeInactive);
            return list.Length > 0 ? list[0] : default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            CollectChildren(list, includeInactive);
            return list.ToArray();
        }

        private void CollectChildren<T>(List<T> list, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return;
            CollectOwn(list);
            for (int i = 0; i < _transform.childCount; i++)
            {
                _transform.GetChild(i).gameObject.CollectChildren(list, includeInactive);
            }
        }

        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (var t = _transform; t != null; t = t.parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                var c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }

        /// <summary>
        /// Only the whole name is matched here; Unity also reads a name containing '/' as a path
        /// through the hierarchy, which this stub would match only against an object literally
        /// named so.
        /// </summary>
        public static GameObject Find(string name)
        {
            foreach (var go in Engine.GameObjects)
            {
                if (go.name == name && go.activeInHierarchy) return go;
            }
            return null;
        }

        internal override void DestroyNow() => Engine.DestroyGameObject(this);

        internal bool ActiveFlag => _activeSelf;
    }
}
