/*
 * Names the sound cues used across the game as plain enums with no data attached: weapon handling
 * foley, enemy sounds, boss voice sets and boss effect cues.
 */
using UnityEngine;

namespace HeadPoper.Audio
{
    public enum FoleyCue
    {
        Draw,
        MagOut,
        MagIn,
        Rack,
        BoltUp,
        BoltBack,
        BoltForward,
        PumpBack,
        PumpForward,
        ShellIn,
        CylinderOpen,
        CylinderClose,
        Eject,
        Speedloader,
    }

    public enum EnemyCue { Step, Idle, Idle2, Alert, WindUp, Strike, Death, Spawn }

    /// <summary>
    /// Carries the same four names, in the same order, as BossModelKind.
    /// </summary>
    public enum BossVoice { Bloater, Hurler, Shrieker, Warden }

    public enum BossSfxCue
    {
        Step,
        Growl,
        Roar,
        WindUp,
        Pain,
        Death,
        GlobSplat,
        DebrisCrash,
        DebrisRip,
        Slam,
        Spew,
        Gurgle,
        Scream,
        ChargeScrape,
        ChargeImpact,
        Whoosh,
        ChainSpin,
        ArmorPing,
        CritHit,
        PlateBreak,
        PustulePop,
        Explosion,
        Sting,
        Victory,
        Rumble,
    }
}
