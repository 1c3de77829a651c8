/*
 * Runs ray tests against a simple avatar shape placed at a given feet position: a head sphere and
 * an upright body capsule, sized from AvatarShape. Raycast keeps whichever of the two hits is
 * nearer. Sphere and Capsule return the entry distance along the ray, or -1 on a miss. Their maths
 * assumes a unit-length direction.
 */
using UnityEngine;
using HeadPoper.Targets;

namespace HeadPoper.Net
{
    /// <summary>
    /// Host-side hit judgement against where a remote player's body was at fire time.
    /// </summary>
    public static class NetHitTest
    {
        // Same head height as the local rigs.
        public static Vector3 HeadCenter(Vector3 feet) => feet + new Vector3(0f, AvatarShape.HeadCenterY, 0f);

        /// <summary>Nearest hit on a player avatar: head sphere first, then capsule body. Returns false on a clean miss.</summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, Vector3 feet, float maxDistance,
            out float distance, out HitZone zone, out Vector3 normal)
        {
            // These are the values the out parameters keep on a miss, and a hit must be strictly
            // closer than maxDistance to count.
            distance = maxDistance; zone = HitZone.Body; normal = Vector3.zero;
            bool any = false;
            var headCenter = HeadCenter(feet);
            float t = Sphere(origin, direction, headCenter, AvatarShape.HeadRadius);
            if (t >= 0 && t < distance) { distance = t; zone = HitZone.Head; normal = (origin + direction * t - headCenter).normalized; any = true; }
            // The segment runs from feet.y + r up to feet.y + BodyTop - r, so the rounded ends
            // span from the feet to BodyTop.
            float r = AvatarShape.BodyRadius, top = feet.y + r, bottom = feet.y + AvatarShape.BodyTop - r;
            t = Capsule(origin, direction, new Vector3(feet.x, top, feet.z), new Vector3(feet.x, bottom, feet.z), r);
            if (t >= 0 && t < distance)
            {
                distance = t; zone = HitZone.Body;
                var p = origin + direction * t;
                // Clamping the hit height onto the segment finds the nearest axis point, so the
                // normal points outward from the side or the end cap.
                float y = Mathf.Clamp(p.y, top, bottom);
                normal = (p - new Vector3(feet.x, y, feet.z)).normalized;
                any = true;
            }
            return any;
        }

        public static float Sphere(Vector3 ro, Vector3 rd, Vector3 center, float radius)
        {
            var oc = ro - center;
            float b = Vector3.Dot(oc, rd), c = Vector3.Dot(oc, oc) - radius * radius;
            float disc = b * b - c; if (disc < 0) return -1f;
            float t = -b - Mathf.Sqrt(disc);
            // Only the nearer root is used, so a ray starting inside the sphere returns -1.
            // Example: origin (0,0,-5), direction (0,0,1), centre 0, radius 1 give b=-5, c=24,
            // disc=1 and t=4.
            return t >= 0 ? t : -1f;
        }

        public static float Capsule(Vector3 ro, Vector3 rd, Vector3 pa, Vector3 pb, float r)
        {
            Vector3 ba = pb - pa, oa = ro - pa;
            float baba = Vector3.Dot(ba, ba), rdba = Vector3.Dot(ba, rd), oaba = Vector3.Dot(ba, oa);
            float rdoa = Vector3.Dot(rd, oa), oaoa = Vector3.Dot(oa, oa);
            float a = baba - rdba * rdba, b = baba * rdoa - oaba * rdba, cc = baba * oaoa - oaba * oaba - r * r * baba;
            float h = b * b - a * cc;
            // When a is near zero, the ray runs parallel to the axis, so only the end caps can be
            // hit.
            if (h >= 0f && a > 1e-8f)
            {
                float tt = (-b - Mathf.Sqrt(h)) / a, y = oaba + tt * rdba;
                // y is the hit's position along the axis, scaled by baba. Values outside 0..baba
                // fall through to the cap spheres.
                if (y > 0f && y < baba) return tt >= 0 ? tt : -1f;
            }
            float best = -1f, s;
            s = Sphere(ro, rd, pa, r); if (s >= 0) best = s;
            s = Sphere(ro, rd, pb, r); if (s >= 0 && (best < 0 || s < best)) best = s;
            return best;
        }
    }
}
