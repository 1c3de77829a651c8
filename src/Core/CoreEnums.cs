/*
 * Declares the unlock kinds (weapon or arena) and the three window modes.
 */
namespace HeadPoper.Core
{
    public enum UnlockKind { Weapon, Arena }

    public enum WindowMode { Fullscreen, Exclusive, Windowed }
}
