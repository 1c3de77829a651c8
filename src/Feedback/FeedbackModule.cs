/*
 * Installs the feedback layer in two phases. The app-level Install creates the shared settings and
 * a sound object carrying SfxPlayer and HitSounds. The context-level Install builds a Debris root
 * under the world root and adds DeathEffects, ImpactParticles, CameraPunch and ShotEffects to a
 * "Feedback" system object, all reading the same static Settings. When the context has no player,
 * DeathEffects and CameraPunch receive null for their player inputs, the weapon binding is skipped
 * and ShotEffects is not added.
 */
using HeadPoper.Audio;
using HeadPoper.Core;
using UnityEngine;

namespace HeadPoper.Feedback
{
    /// <summary>
    /// Installs the juice layer. Mode-agnostic by construction: it subscribes
    /// to GameEvents, so it works unchanged for training targets and
    /// challenge bots. Every number lives in the FeedbackSettings object.
    /// </summary>
    [GameModule(Order = 100)]
    public sealed class FeedbackModule : IGameModule, IPersistentModule
    {
        /// <summary>
        /// Static so both Install overloads and other readers share one instance; it stays null
        /// until an Install runs.
        /// </summary>
        public static FeedbackSettings Settings { get; private set; }
        public static ShotEffectSettings ShotEffectSettings { get; private set; } =
            new ShotEffectSettings();

        public void Install(AppServices app)
        {
            Settings = new FeedbackSettings();

            // Sound bus.
            GameObject sfx = app.CreateSystemObject("Sfx");
            sfx.AddComponent<SfxPlayer>().Configure(Settings.audioVoices, Settings.pitchJitter);
            sfx.AddComponent<HitSounds>().Configure(Settings);
        }

        public void Install(GameContext context)
        {
            // Creates settings when the context install runs without a prior app install, for
            // example after ResetStatics has cleared them.
            Settings ??= new FeedbackSettings();
            FeedbackSettings settings = Settings;

            // Debris is parented to the world root, outside the scene system objects.
            Transform debris = new GameObject("Debris").transform;
            // Passing false keeps the new object's local transform relative to WorldRoot instead
            // of preserving its world placement.
            debris.SetParent(context.WorldRoot, false);

            GameObject feedback = context.CreateSystemObject("Feedback");
            // The player's aim pivot is the aim DeathEffects uses when a kill carries no hit on
            // that target.
            feedback.AddComponent<DeathEffects>().Configure(
                settings,
                debris,
                context.Player != null ? context.Player.AimPivot : null);

            ImpactParticles impacts = feedback.AddComponent<ImpactParticles>();
            impacts.Configure(settings, context.Materials, context.Palette.accent, context.Palette.botHead);
            if (context.Player != null) impacts.BindWeapon(context.Player.Weapon);

            feedback.AddComponent<CameraPunch>().Configure(
                settings,
                context.Player != null ? context.Player.Kick : null);

            // ShotEffects needs both the weapon and the player, so it is added only when a player
            // exists.
            if (context.Player != null)
            {
                feedback.AddComponent<ShotEffects>().Configure(
                    ShotEffectSettings,
                    context.Materials,
                    context.Player.Weapon,
                    context.Player);
            }
        }

        /// <summary>
        /// Runs before scene load, so each play session starts with Settings null.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() => Settings = null;
    }
}
