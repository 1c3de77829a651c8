/*
 * Places the defended base at the layout's position and yaw, then colours its core material and
 * spawns effects from a life fraction. The constructor stores the core's renderer material and a
 * point two units above the base, which serves as the effect anchor. Hit records the time and
 * throws a flash, and Tick turns that time into a brief white glow. Set forwards to Tick with the
 * current time. Tick picks a colour band, applies it, and spawns sparks and smoke on a timer as
 * life falls.
 */
using HeadPoper.Bosses;
using HeadPoper.Core.Arena;
using HeadPoper.Core.Rendering;
using UnityEngine;

namespace HeadPoper.Modes.Defense
{
    /// <summary>
    /// The thing being protected, placed from the layout. Its core glows by the
    /// life left and flashes when hit.
    /// </summary>
    public sealed class DefenseBaseView
    {
        public DefenseBaseView(GameObject root, DefenseLayout layout)
        {
            // The root is stored before the null check, so Tick can tell later that there is
            // nothing to drive and return early.
            _root = root;
            if (root == null)
            {
                return;
            }

            root.transform.SetPositionAndRotation(
                layout.basePosition,
                Quaternion.Euler(0f, layout.baseYaw, 0f));

            var core = Find(root.transform, "Core");
            var r = core != null ? core.GetComponentInChildren<Renderer>() : null;
            if (r != null)
            {
                _core = r.material;
            }

            _top = layout.basePosition + Vector3.up * 2f;
        }

        private readonly GameObject _root;
        private readonly Material _core;
        private readonly Vector3 _top;
        private float _nextFx;
        /// <summary>
        /// Starting at -10 keeps now - _hitAt above 0.25 at startup, so no white hit flash shows
        /// before the first Hit.
        /// </summary>
        private float _hitAt = -10f;

        /// <summary>
        /// Depth-first search that returns the first transform in pre-order whose name matches, or
        /// null if none does.
        /// </summary>
        private static Transform Find(Transform t, string name)
        {
            if (t.name == name)
            {
                return t;
            }

            for (var i = 0; i < t.childCount; i++)
            {
                var hit = Find(t.GetChild(i), name);
                if (hit != null)
                {
                    return hit;
                }
            }

            return null;
        }

        public void Hit()
        {
            _hitAt = Time.time;
            DefenseWorld.Flash(_top, new Color(1f, 0.3f, 0.2f), 6f, 10f, 0.3f);
            DefenseWorld.Sparks(_top, 20);
        }

        /// <summary>The core shows the life left: cyan, then amber, then a flickering red.</summary>
        public void Set(float fraction)
        {
            Tick(fraction, Time.time);
        }

        public void Tick(float f, float now)
        {
            if (_root == null)
            {
                return;
            }

            // The thresholds are strict, so f = 0.66 is already amber and f = 0.33 is red; for
            // example, f = 0.5 gives amber at glow 3.
            var color = f > 0.66f ? new Color(0.3f, 0.9f, 1f)
                : f > 0.33f ? new Color(1f, 0.7f, 0.2f)
                : new Color(1f, 0.2f, 0.15f);
            var glow = 3f;
            if (f <= 0.33f)
            {
                // The flicker comes from Perlin noise over time.
                glow *= 0.55f + 0.45f * Mathf.PerlinNoise(now * 9f, 0.3f);
            }

            // For 0.25 seconds after Hit, the core shows white at glow 6, overriding both the band
            // colour and the flicker.
            if (now - _hitAt < 0.25f)
            {
                color = Color.white;
                glow = 6f;
            }

            if (_core != null)
            {
                MaterialLibrary.SetHdrBaseColor(_core, color, 1f);
                MaterialLibrary.SetEmission(_core, color, glow);
            }

            // Effects start only below 0.66. They repeat every 1.2 seconds in the amber band and
            // every 0.35 seconds in the red band, and smoke is added only in the red band.
            if (f < 0.66f && now >= _nextFx)
            {
                _nextFx = now + (f < 0.33f ? 0.35f : 1.2f);
                DefenseWorld.Sparks(_top
                    + UnityEngine.Random.insideUnitSphere * 0.8f, 6);
                if (f < 0.33f)
                {
                    DefenseWorld.Burst(
                        BossFxKind.Smoke,
                        _top, 4, new Color(0.15f, 0.15f, 0.15f, 0.7f), 0.8f);
                }
            }
        }
    }
}
