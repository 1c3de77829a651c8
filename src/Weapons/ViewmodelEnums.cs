/*
 * Declares weapon reload styles and the viewmodel's action and reload animations.
 */
using HeadPoper.Core;
using UnityEngine;

namespace HeadPoper.Weapons
{
    public enum ReloadStyle { Magazine, PerRound }
}
namespace HeadPoper.Weapons.Viewmodels
{
    public enum ActionAnimation { None, Slide, Pump, Bolt }

    public enum ReloadAnimation { Magazine, Shells, Cylinder }
}
