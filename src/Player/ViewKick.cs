using UnityEngine;
using HeadPoper.Weapons;

namespace HeadPoper.Player
{
    /// <summary>
    /// Visual-only camera kick. Separated from the aim pivot so direct-ray
    /// weapon math is untouched. Recoil arrives through IRecoilReceiver — no
    /// live reference between weapon and this component.
    /// </summary>
    public sealed class ViewKick : MonoBehaviour, IRecoilReceiver
    {
        [Tooltip("Exponential return rate (1/s). Higher = snappier recovery.")]
        [SerializeField] float returnRate = 18f;
        [Tooltip("Clamp on accumulated offset in degrees.")]
        [SerializeField] float maxOffset = 6f;

        Vector2 _offset; // x=yaw deg, y=pitch deg (screen-space up positive)

        public Vector2 Offset => _offset;

        public void AddKick(Vector2 degrees)
        {
            // This clamps the combined length, not each axis.
            _offset = Vector2.ClampMagnitude(_offset + degrees, maxOffset);
        }

        void IRecoilReceiver.AddRecoil(Vector2 degrees) => AddKick(degrees);

        void LateUpdate()
        {
            if (_offset.sqrMagnitude < 1e-8f) { _offset = Vector2.zero; }
            else { _offset *= Mathf.Exp(-returnRate * Time.deltaTime); }
            // Pitch is negated because a positive Euler x tilts the view down.
            transform.localRotation = Quaternion.Euler(-_offset.y, _offset.x, 0f);
        }
    }
}
