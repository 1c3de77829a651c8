using UnityEngine;
using UnityEngine.Rendering;

namespace HeadPoper.Core
{
    /// <summary>
    /// Locks and unlocks the mouse cursor and raises an event whenever the lock state changes.
    /// Does nothing on headless (no graphics device) builds.
    /// </summary>
    public static class CursorLock
    {
        /// <summary>
        /// The last state announced. It starts false, so an unlocked cursor at startup raises
        /// nothing and the first lock raises true.
        /// </summary>
        private static bool _lastKnownLocked;

        public static bool IsLocked => Cursor.lockState == CursorLockMode.Locked;

        /// <summary>
        /// A Null graphics device means no rendering, as in a build run without graphics.
        /// </summary>
        private static bool Headless => SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null;

        public static void Lock()
        {
            if (Headless)
            {
                return;
            }
            Cursor.lockState = CursorLockMode.Locked;
            Cursor.visible = false;
            // Polls right after the change so subscribers hear it in the same call.
            Poll();
        }

        public static void Unlock()
        {
            if (Headless)
            {
                return;
            }
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            Poll();
        }

        /// <summary>Raises the lock-changed event if the cursor lock state differs from the last one seen.</summary>
        public static void Poll()
        {
            bool locked = IsLocked;
            if (locked == _lastKnownLocked)
            {
                return;
            }
            _lastKnownLocked = locked;
            GameEvents.RaiseCursorLockChanged(locked);
        }

        /// <summary>
        /// Clears the remembered state so a new play session without domain reload starts from
        /// unlocked.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            _lastKnownLocked = false;
        }
    }
}
