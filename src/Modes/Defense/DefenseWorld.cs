using HeadPoper.Bosses;     // BossWorld spawns the shared FX particle bank (reused set-piece machinery)
using HeadPoper.Core.Rendering;
using UnityEngine;

namespace HeadPoper.Modes.Defense
{
    /// <summary>Static bridge the defense entities read from — the same static-façade pattern
    /// BossWorld/Core use, so entities stay <c>[AddComponent]</c>/<c>new</c>-constructible
    /// without carrying references. Models/sound route through the provider so real Meshy
    /// assets swap in under one seam.</summary>
    public static class DefenseWorld
    {
        /// <summary>
        /// These statics are null until the mode assigns them; Fx is null-checked before every use.
        /// </summary>
        public static MaterialLibrary Materials;
        public static Transform Root;                         // where spawned entities parent to
        public static Transform PlayerEye;
        /// <summary>The boss-fight FX particle bank, reused for defense hit sparks and fire
        /// puffs (Sparks / Muzzle), driven through its public Burst surface.</summary>
        public static HeadPoper.Bosses.BossWorld Fx;

        /// <summary>
        /// Provider models win when present; otherwise the built-in placeholders are used.
        /// </summary>
        public static IDefenseModels Art => DefenseArtProvider.Models ?? DefensePlaceholders.Models;

        public static AudioClip Clip(string id)
        {
            // A provider that has no clip for an id still falls through to the placeholder below.
            AudioClip c = DefenseArtProvider.Models != null ? DefenseArtProvider.Models.Sound(id) : null;
            if (c != null) return c;
            switch (id)
            { // placeholders from the shared procedural palette until real sound arrives
            case "helmet_ping": return HeadPoper.Audio.ProceduralSfx.BossSfx(HeadPoper.Audio.BossSfxCue.ArmorPing);
            case "helmet_pop": return HeadPoper.Audio.ProceduralSfx.BossSfx(HeadPoper.Audio.BossSfxCue.PlateBreak, 1);
            // Turret and marksman share the same gunshot placeholder.
            case "fire_turret": return HeadPoper.Audio.ProceduralSfx.Gunshot;
            case "fire_marksman": return HeadPoper.Audio.ProceduralSfx.Gunshot;
            case "fire_shatter": return HeadPoper.Audio.ProceduralSfx.ShieldHit;
            case "fire_mortar": return HeadPoper.Audio.ProceduralSfx.BossSfx(HeadPoper.Audio.BossSfxCue.Whoosh);
            case "mortar_impact": return HeadPoper.Audio.ProceduralSfx.BossSfx(HeadPoper.Audio.BossSfxCue.Explosion);
            case "build": return HeadPoper.Audio.ProceduralSfx.BossSfx(HeadPoper.Audio.BossSfxCue.Slam);
            case "upgrade": return HeadPoper.Audio.ProceduralSfx.BossSfx(HeadPoper.Audio.BossSfxCue.CritHit);
            case "sell": return HeadPoper.Audio.ProceduralSfx.BossSfx(HeadPoper.Audio.BossSfxCue.DebrisCrash);
            case "base_hit": return HeadPoper.Audio.ProceduralSfx.BossSfx(HeadPoper.Audio.BossSfxCue.ChargeImpact);
            case "base_critical": return HeadPoper.Audio.ProceduralSfx.BossSfx(HeadPoper.Audio.BossSfxCue.Rumble);
            case "wave_start": return HeadPoper.Audio.ProceduralSfx.BossSfx(HeadPoper.Audio.BossSfxCue.Sting);
            // Unknown ids yield null, and Play and Play2D then stay silent.
            default: return null;
            }
        }

        /// <summary>Routes defense hit/fire sounds through the shared one-shot player.</summary>
        public static void Play(string id, Vector3 at, float volume = 1f)
        {
            AudioClip c = Clip(id);
            if (c != null) BossWorld.PlayAt(c, at, volume, 0.85f);
        }

        /// <summary>Non-positional cue (wave sting, money, base-hit rumble) — played flat so
        /// big moments land centre-head rather than at a point in the arena.</summary>
        public static void Play2D(string id, float volume)
        {
            AudioClip c = Clip(id);
            if (c != null) BossWorld.Play2D(c, volume);
        }

        /// <summary>Hit sparks and pops via the reused FX bank (kind + cap/fade come from
        /// BossFxKind; this is just a tint + count convenience).</summary>
        public static void Sparks(Vector3 at, int count)
        {
            // A fixed warm tint; without an Fx bank the call does nothing.
            if (Fx != null) Fx.Burst(BossFxKind.Sparks, at, Vector3.up, count, new Color(1f, 0.85f, 0.5f), 60f, 0.05f);
        }

        public static void Burst(BossFxKind kind, Vector3 at, int count, Color color, float radius = 0.3f)
        {
            // Radius defaults to 0.3; like Sparks, this does nothing while Fx is unset.
            if (Fx != null) Fx.Burst(kind, at, Vector3.up, count, color, 70f, radius);
        }

        public static void Flash(Vector3 at, Color color, float intensity, float range, float life)
        {
            if (Fx != null) Fx.Flash(at, color, intensity, range, life);
        }
    }
}
