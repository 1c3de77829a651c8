using UnityEngine;

namespace HeadPoper.UI
{
    /// <summary>
    /// Turns its rect about the screen axis at a steady rate. Unscaled time keeps spinners turning
    /// while the game is paused. Negative values turn clockwise.
    /// </summary>
    public sealed class UiSpin : MonoBehaviour
    {
        public float degreesPerSecond = -270f;

        private void Update()
        {
            transform.Rotate(0f, 0f, degreesPerSecond * Time.unscaledDeltaTime);
        }
    }
}
