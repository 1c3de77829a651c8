// Stand-in for Unity's colliders (UnityEngine): Collider, BoxCollider, SphereCollider, CapsuleCollider and
// MeshCollider (as its mesh's bounds box). Real shapes for the physics queries; the world pose is read from
// the transform when physics syncs (each frame and on Physics.SyncTransforms), as Unity does.
using UnityEngine.StandIn;

namespace UnityEngine
{
    public class Collider : Component
    {
        private bool _enabled = true;
        private Shape _shape;
        private Bounds _box;
        private bool _hasShape;
        private int _epoch = -1;

        public bool enabled
        {
            get => _enabled;
            set => _enabled = value;
        }

        public bool isTrigger { get; set; }
        public PhysicsMaterial sharedMaterial { get; set; }
        public Rigidbody attachedRigidbody => gameObject != null ? gameObject.GetComponentInParent<Rigidbody>(true) : null;

        /// <summary>The world-space box around the collider (empty when it has no shape).</summary>
        public Bounds bounds => TryGetShape(out _, out var box) ? box : new Bounds(transform.position, Vector3.zero);

        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            if (!TryGetShape(out var s) || ray.direction.sqrMagnitude < 1e-12f) return false;
            if (!s.Raycast(ray.origin, ray.direction, maxDistance, out float d, out var n)) return false;
            hitInfo = new RaycastHit(this, ray.origin + ray.direction * d, n, d);
            return true;
        }

        /// <summary>The world shape as of the last physics sync.</summary>
        internal bool TryGetShape(out Shape shape)
        {
            Refresh();
            shape = _shape;
            return _hasShape;
        }

        /// <summary>The world shape and its box as of the last physics sync.</summary>
        internal bool TryGetShape(out Shape shape, out Bounds box)
        {
            Refresh();
            shape = _shape;
            box = _box;
            return _hasShape;
        }

        private void Refresh()
        {
            if (_epoch == PhysicsWorld.Epoch) return;
            _hasShape = transform != null && BuildShape(out _shape);
            if (_hasShape) _box = _shape.Bounds;
            _epoch = PhysicsWorld.Epoch;
        }

        /// <summary>The world shape from the transform now (no cache).</summary>
        internal virtual bool BuildShape(out Shape shape)
        {
            shape = default;
            return false;
        }

        internal void Invalidate() => _epoch = -1;

        /// <summary>Takes part in queries and contacts: alive, enabled and on an active object.</summary>
        internal bool Usable => !_destroyed && _enabled && gameObject != null && gameObject.activeInHierarchy;

        internal override void OnAttached() => PhysicsWorld.Add(this);
        internal override void OnRemoved() => PhysicsWorld.Remove(this);

        internal static float MaxAbs(float a, float b) => Mathf.Max(Mathf.Abs(a), Mathf.Abs(b));
    }

    public class BoxCollider : Collider
    {
        private Vector3 _center, _size = Vector3.one;

        public Vector3 center { get => _center; set { _center = value; Invalidate(); } }
        public Vector3 size { get => _size; set { _size = value; Invalidate(); } }

        internal override bool BuildShape(out Shape shape)
        {
            var t = transform;
            shape = Shape.Box(t.TransformPoint(_center), t.rotation, Vector3.Scale(_size * 0.5f, t.lossyScale));
            return true;
        }
    }

    public class SphereCollider : Collider
    {
        private float _radius = 0.5f;

        public float radius { get => _radius; set { _radius = value; Invalidate(); } }

        internal override bool BuildShape(out Shape shape)
        {
            var t = transform;
            var s = t.lossyScale;
            shape = Shape.Sphere(t.position, _radius * MaxAbs(MaxAbs(s.x, s.y), s.z));
            return true;
        }
    }

    public class CapsuleCollider : Collider
    {
        private float _radius = 0.5f, _height = 2f;
        private int _direction = 1;

        public float radius { get => _radius; set { _radius = value; Invalidate(); } }
        public float height { get => _height; set { _height = value; Invalidate(); } }
        public int direction { get => _direction; set { _direction = value; Invalidate(); } }

        internal override bool BuildShape(out Shape shape)
        {
            var t = transform;
            var s = t.lossyScale;
            int d = Mathf.Clamp(_direction, 0, 2);
            var axis = Vector3.zero;
            axis[d] = 1f;
            float along = Mathf.Abs(s[d]);
            float across = d == 0 ? MaxAbs(s.y, s.z) : d == 1 ? MaxAbs(s.x, s.z) : MaxAbs(s.x, s.y);
            shape = CapsuleShape(t.position, t.rotation * axis, _radius * across, _height * along);
            return true;
        }

        internal static Shape CapsuleShape(Vector3 center, Vector3 axis, float radius, float height)
        {
            float half = Mathf.Max(0f, height * 0.5f - radius);
            return half <= 0f ? Shape.Sphere(center, radius) : Shape.Capsule(center - axis * half, center + axis * half, radius);
        }
    }

    public class MeshCollider : Collider
    {
        private Mesh _mesh;

        public Mesh sharedMesh { get => _mesh; set { _mesh = value; Invalidate(); } }

        // As in Unity, a new MeshCollider takes the mesh of the object's MeshFilter.
        internal override void OnAttached()
        {
            base.OnAttached();
            var filter = GetComponent<MeshFilter>();
            if (filter != null) _mesh = filter.sharedMesh;
        }

        // The mesh counts as its bounds box in local space.
        internal override bool BuildShape(out Shape shape)
        {
            shape = default;
            if (_mesh == null) return false;
            var t = transform;
            var b = _mesh.bounds;
            shape = Shape.Box(t.TransformPoint(b.center), t.rotation, Vector3.Scale(b.extents, t.lossyScale));
            return true;
        }
    }
}
