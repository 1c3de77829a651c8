/*
 * Declares shared UI enums for button styles, menu routes, shapes, fonts and sounds, along with a
 * WeaponStats struct. The updater's state enum and the weapon ADS and fire modes are declared here
 * too, each in its own namespace.
 */
using HeadPoper.Core.Flow;
using UnityEngine;
using UnityEngine.UI;

namespace HeadPoper.UI
{
    public enum ButtonStyle { Primary, Secondary, Ghost }

    public enum MenuRoute { Title, Loadout, Challenges, Multiplayer, Lobby }

    public enum ShapeKind { Disc, Ring, Star, Triangle, Chevron, Diamond }

    public enum UiFont { Regular, Bold, Black, BlackItalic }

    public enum UiSound
    {
        Hover, Click, Back, Tab, Start, Deny, Tick, Unlock, LevelUp, Whoosh, Achievement, Success, Fail, Death,
    }

    /// <summary>
    /// Six numeric stats each have a matching text field, while AdsAccuracy and HasAds have none. A
    /// default instance has null texts and HasAds set to false.
    /// </summary>
    public struct WeaponStats
    {
        public float Head, Body, FireRate, Mag, Mobility, Accuracy;
        public float AdsAccuracy;
        public bool HasAds;
        public string HeadText;
        public string BodyText;
        public string FireRateText;
        public string MagText;
        public string MobilityText;
        public string AccuracyText;
    }
}
namespace HeadPoper.Updates
{
    public enum UpdateState
    {
        /// <summary>
        /// Disabled is the zero member, so an unset UpdateState reads as Disabled.
        /// </summary>
        Disabled,
        Idle,
        Checking,
        UpToDate,
        CheckFailed,
        Available,
        Downloading,
        Verifying,
        Installing,
        Restarting,
        Failed,
    }
}
namespace HeadPoper.Weapons
{
    public enum AdsMode { None, Zoom, Scope }

    public enum FireMode { Semi, Auto, Burst, Bolt }
}
