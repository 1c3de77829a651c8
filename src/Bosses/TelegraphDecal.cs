using UnityEngine;

namespace HeadPoper.Bosses
{
    /// <summary>
    /// One telegraph: an outline that throbs and a fill that grows toward full
    /// as the attack winds up. One MaterialPropertyBlock is reused, so nothing
    /// allocates per frame.
    /// </summary>
    public sealed class TelegraphDecal : MonoBehaviour
    {
        static readonly int ColorId = Shader.PropertyToID("_BaseColor");

        MeshRenderer _outline;
        MeshRenderer _fill;
        Transform _fillT;
        MaterialPropertyBlock _mpb;

        TelegraphShape _shape;
        Color _color;
        float _start, _duration;
        bool _persistent;
        float _endAt = -1f; // time the fade-out began, or -1
        float _fadeOut = 0.15f;

        /// <summary>0..1 windup progress.</summary>
        public float Progress => _duration > 0f
            ? Mathf.Clamp01((Time.time - _start) / _duration) : 1f;

        public TelegraphShape Shape => _shape;

        internal void Init(TelegraphShape shape, MeshRenderer outline, MeshRenderer fill,
            Color color, float duration, bool persistent)
        {
            _shape = shape; _outline = outline; _fill = fill;
            _fillT = fill != null ? fill.transform : null;
            // Floored so Progress never divides by zero.
            _color = color; _duration = Mathf.Max(0.01f, duration);
            _persistent = persistent; _start = Time.time;
            _mpb = new MaterialPropertyBlock();
            Apply(0f, 1f);
        }

        public void SetColor(Color c) => _color = c;

        /// <summary>Restart the decal's windup with a new duration.</summary>
        public void Restart(float duration)
        {
            _start = Time.time;
            _duration = Mathf.Max(0.01f, duration);
        }

        /// <summary>Fade out and self-destruct.</summary>
        public void End(float fade = 0.15f)
        {
            // Only the first call counts. Later calls don't restart or lengthen the fade.
            if (_endAt > 0f) return;
            _fadeOut = Mathf.Max(0.01f, fade);
            _endAt = Time.time;
        }

        void Update()
        {
            float now = Time.time;
            float p = Progress;

            float fade = 1f;
            if (_endAt > 0f)
            {
                fade = 1f - Mathf.Clamp01((now - _endAt) / _fadeOut);
                if (fade <= 0f) { Destroy(gameObject); return; }
            }
            else if (!_persistent && p >= 1f && now - _start > _duration + 0.05f)
            {
                // Committed and done; clear.
                End(0.12f);
            }

            // Non-persistent decals fade in over the first 0.12 s.
            Apply(p, fade * (_persistent ? 1f : Mathf.Clamp01((now - _start) / 0.12f)));
        }

        void Apply(float p, float alpha)
        {
            // Throb goes from 3 Hz to 10 Hz, and the squared term holds most of the speed-up for
            // late: at p = 0.5 it is 4.75 Hz.
            float pulse = Mathf.Lerp(3f, 10f, p * p); // quickens as it charges
            float throb = _persistent
                ? 0.85f + 0.15f * Mathf.Sin(Time.time * 2.2f)
                : 0.62f + 0.38f * Mathf.Sin(Time.time * pulse * Mathf.PI * 2f);

            Color c = _color;
            c.a *= throb * alpha;
            _mpb.SetColor(ColorId, c);
            // The same block is reused for the fill, so each colour must be set just before its
            // own SetPropertyBlock.
            _outline.SetPropertyBlock(_mpb);

            if (_fill == null) return;
            // Fill wells up with progress and brightens just before the hit.
            Color fc = Color.Lerp(_color, Color.white, p > 0.92f ? 0.35f : 0f);
            fc.a = _color.a * (0.35f + 0.45f * p) * alpha;
            _mpb.SetColor(ColorId, fc);
            _fill.SetPropertyBlock(_mpb);

            // Floored so the fill scale never reaches zero.
            float grow = Mathf.Max(0.001f, p);
            if (_shape == TelegraphShape.Lane)
            {
                _fillT.localScale = new Vector3(1f, 1f, grow);
                // Anchors the fill at the lane's `from` end (local z = -0.5). At grow 0.5 it
                // covers z -0.5..0, so it grows toward `to`.
                _fillT.localPosition = new Vector3(0f, 0.002f, -0.5f + grow * 0.5f);
            }
            else _fillT.localScale = new Vector3(grow, 1f, grow);
        }
    }
}
