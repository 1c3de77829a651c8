/*
 * Creates shared plate-debris effects for enemy impacts from one pool of 48 cubes with no
 * colliders. Debris builds the host and cubes on first use, then Emit hands out slots in turn, so
 * a burst larger than the free slots restarts the oldest pieces. Update moves every live slot
 * through parallel arrays indexed by slot: gravity, landing on a per-piece floor, shrinking near
 * the end, and hiding once life runs out.
 */
using UnityEngine;

namespace HeadPoper.Targets
{
    // Short-lived enemy-impact effects: a small pooled burst of plate debris.
    internal sealed class DamageFx : MonoBehaviour
    {
        private const int Capacity = 48;
        private static DamageFx _inst;

        private readonly Transform[] _t = new Transform[Capacity];
        private readonly Vector3[] _vel = new Vector3[Capacity];
        private readonly float[] _life = new float[Capacity];
        private readonly float[] _floor = new float[Capacity];
        private readonly float[] _size = new float[Capacity];
        private int _next;

        public static void Debris(Vector3 center, float radius, int count, float floorY)
        {
            if (_inst == null)
            {
                DamageVisuals.EnsureShared();
                // If the material is still missing, nothing is created and _inst stays null, so
                // the next call tries again.
                if (DamageVisuals.DebrisMaterial == null) return;
                var host = new GameObject("DamageFx");
                _inst = host.AddComponent<DamageFx>();
                for (var i = 0; i < Capacity; i++)
                {
                    var b = GameObject.CreatePrimitive(PrimitiveType.Cube);
                    Destroy(b.GetComponent<Collider>());
                    var r = b.GetComponent<MeshRenderer>();
                    r.sharedMaterial = DamageVisuals.DebrisMaterial;
                    r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    b.transform.SetParent(host.transform, false);
                    b.SetActive(false);
                    _inst._t[i] = b.transform;
                }
            }
            _inst.Emit(center, radius, count, floorY);
        }

        private void Emit(Vector3 center, float radius, int count, float floorY)
        {
            for (var n = 0; n < count; n++)
            {
                var i = _next;
                // Slots are reused in turn without checking whether they are free. For example,
                // with _next at 47, slot 47 is used and _next wraps to 0.
                _next = (_next + 1) % Capacity;
                var dir = Random.onUnitSphere;
                // Maps y into 0.2 to 1.0 so every piece launches upward or at least partly upward.
                dir.y = Mathf.Abs(dir.y) * 0.8f + 0.2f;
                // Pieces start on a flat ring at 0.6 of the radius, at the height of center.
                _t[i].position = center + new Vector3(dir.x, 0f, dir.z) * (radius * 0.6f);
                _t[i].rotation = Random.rotation;
                _size[i] = Random.Range(0.05f, 0.11f);
                _t[i].localScale = new Vector3(_size[i], _size[i] * 0.5f, _size[i] * 0.8f);
                _vel[i] = dir * Random.Range(1.5f, 3.2f);
                _life[i] = 1.8f;
                // The resting floor is raised by 0.4 of the piece size; a size of 0.1 lands at
                // floorY + 0.04.
                _floor[i] = floorY + _size[i] * 0.4f;
                _t[i].gameObject.SetActive(true);
            }
        }

        private void Update()
        {
            float dt = Time.deltaTime;
            for (var i = 0; i < Capacity; i++)
            {
                // A life of zero or below marks a free slot, which covers slots never emitted
                // because the arrays start at zero.
                if (_life[i] <= 0f) continue;
                _life[i] -= dt;
                if (_life[i] <= 0f) { _t[i].gameObject.SetActive(false); continue; }
                Vector3 p = _t[i].position;
                _vel[i].y -= 9.8f * dt;
                p += _vel[i] * dt;
                if (p.y < _floor[i])
                {
                    p.y = _floor[i];
                    // On landing, the vertical speed is dropped and the horizontal speed is cut to
                    // 30%, so pieces slide to a stop instead of bouncing.
                    _vel[i] = new Vector3(_vel[i].x * 0.3f, 0f, _vel[i].z * 0.3f);
                }
                _t[i].position = p;
                // Full size until the last 0.5 s, then a linear shrink; with 0.25 s left the piece
                // is at half size.
                float f = Mathf.Clamp01(_life[i] / 0.5f);
                _t[i].localScale = new Vector3(_size[i], _size[i] * 0.5f, _size[i] * 0.8f) * f;
            }
        }
    }
}
