using UnityEngine;

namespace HeadPoper.Core.Arena
{
    public static partial class PropFactory
    {
        readonly partial struct Placement
        {
            /// <summary>
            /// A box collider in the prop's own space: centre and size follow the placement, and
            /// yaw turns it further about its own Y axis.
            /// </summary>
            public void Collider(Vector3 center, Vector3 size, float yaw = 0f) =>
                _kit.AddBox($"{Spec.kind}_Collider", P(center), S(size), _rotation * Quaternion.Euler(0f, yaw, 0f), _collision);

            /// <summary>An upright capsule standing on the prop's position.</summary>
            public void Capsule(float radius, float height) =>
                _kit.AddCapsule($"{Spec.kind}_Collider", P(Vector3.zero), Radius(radius), height * _scale.y, _collision);
        }
    }
}
