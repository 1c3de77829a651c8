// Stand-in for Unity's UnityEngine.Object: identity, names, Destroy at the end of the frame and
// destroyed objects comparing equal to null.
using System;
using System.Collections.Generic;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }
    public enum FindObjectsSortMode { None, InstanceID }
    public enum FindObjectsInactive { Exclude, Include }

    public class Object
    {
        private static int _nextId;
        private readonly int _id = --_nextId;
        private string _name = string.Empty;
        internal bool _destroyed;
        internal bool _destroyQueued;

        public HideFlags hideFlags { get; set; }

        public virtual string name
        {
            get => _name;
            set => _name = value ?? string.Empty;
        }

        public int GetInstanceID() => _id;

        public override string ToString() => name + " (" + GetType().FullName + ")";
        public override int GetHashCode() => _id;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !IsAlive(this);

        internal static bool IsAlive(Object o) => !ReferenceEquals(o, null) && !o._destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool aa = IsAlive(a), ba = IsAlive(b);
            if (!aa || !ba) return !aa && !ba;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => IsAlive(o);

        public static void Destroy(Object obj, float t = 0f)
        {
            if (!IsAlive(obj)) return;
            Engine.QueueDestroy(obj, t);
        }

        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets = false)
        {
            if (!IsAlive(obj)) return;
            obj.DestroyNow();
        }

        /// <summary>
        /// Does nothing in this stub, unlike Unity, which moves the object's root into a scene that
        /// is kept when other scenes load.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        /// <summary>Destroys at once: objects and components override this to run their messages.</summary>
        internal virtual void DestroyNow() => _destroyed = true;

        public static T FindFirstObjectByType<T>() where T : Object
        {
            foreach (var o in Engine.Live<T>(false)) return o;
            return null;
        }

        public static T FindAnyObjectByType<T>() where T : Object => FindFirstObjectByType<T>();
        public static T FindObjectOfType<T>() where T : Object => FindFirstObjectByType<T>();

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object =>
            FindObjectsByType<T>(FindObjectsInactive.Exclude, sortMode);

        public static T[] FindObjectsByType<T>(FindObjectsInactive inactive, FindObjectsSortMode sortMode) where T : Object
        {
            // sortMode is ignored here, so InstanceID gives no sorted order, unlike Unity, which
            // then sorts the results by instance ID.
            var list = new List<T>(Engine.Live<T>(inactive == FindObjectsInactive.Include));
            return list.ToArray();
        }
    }
}
