// Stand-in for Unity's Component, Behaviour and MonoBehaviour: the messages run in Unity's order
// (see Engine), coroutines belong to their MonoBehaviour.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public class Component : Object
    {
        internal GameObject _gameObject;

        public GameObject gameObject => _gameObject;
        public Transform transform => _gameObject?.transform;

        public override string name
        {
            get => _gameObject != null ? _gameObject.name : base.name;
            set { if (_gameObject != null) _gameObject.name = value; else base.name = value; }
        }

        public string tag
        {
            get => _gameObject.tag;
            set => _gameObject.tag = value;
        }

        public bool CompareTag(string tag) => _gameObject.CompareTag(tag);
        public T GetComponent<T>() => _gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => _gameObject.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => _gameObject.TryGetComponent(out component);
        public T[] GetComponents<T>() => _gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => _gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => _gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => _gameObject.GetComponentInParent<T>(includeInactive);

        /// <summary>Called once the component sits on its GameObject, before Awake.</summary>
        internal virtual void OnAttached() { }

        internal override void DestroyNow()
        {
            if (_destroyed) return;
            // Destroying a Transform takes its whole GameObject with it in this stub, whereas
            // Unity refuses with an error and leaves the object in place.
            if (this is Transform) { _gameObject.DestroyNow(); return; }
            if (this is MonoBehaviour mb) Engine.Deactivate(mb, true);
            _destroyed = true;
            OnRemoved();
            _gameObject.Detach(this);
        }

        /// <summary>Called when the component (or its GameObject) is destroyed.</summary>
        internal virtual void OnRemoved() { }
    }

    public class Behaviour : Component
    {
        private bool _enabled = true;

        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (this is MonoBehaviour mb && !_destroyed && gameObject.activeInHierarchy)
                {
                    if (value) Engine.Activate(mb);
                    else Engine.Deactivate(mb, false);
                }
            }
        }

        public bool isActiveAndEnabled => _enabled && !_destroyed && _gameObject != null && _gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool _awoken, _started, _onEnabled;
        internal readonly List<Coroutine> _coroutines = new List<Coroutine>();

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (!gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
                return null;
            }
            var co = new Coroutine(this, routine);
            _coroutines.Add(co);
            co.Step();
            return co;
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine == null) return;
            routine.Stop();
        }

        public void StopCoroutine(IEnumerator routine)
        {
            foreach (var co in _coroutines.ToArray())
            {
                if (co.Root == routine) co.Stop();
            }
        }

        public void StopAllCoroutines()
        {
            foreach (var co in _coroutines.ToArray()) co.Stop();
        }
    }
}
