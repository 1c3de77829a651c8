/*
 * Plays a foley cue's procedural clip in 2D through the shared SfxPlayer, and does nothing when
 * there is no shared player. The volume is the settings' foleyVolume, or 0.45 without settings,
 * multiplied by volumeScale.
 */
using HeadPoper.Feedback;
using UnityEngine;

namespace HeadPoper.Audio
{
    public static class WeaponFoley
    {
        public static void Play(FoleyCue cue, float volumeScale = 1f)
        {
            var p = SfxPlayer.Shared;
            if (p == null) return;
            float vol = (FeedbackModule.Settings != null ? FeedbackModule.Settings.foleyVolume : 0.45f) * volumeScale;
            p.Play2D(ProceduralSfx.Foley(cue), vol);
        }
    }
}
