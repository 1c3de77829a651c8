using System;
using HeadPoper.Core;
using UnityEngine;
using Random = System.Random;

namespace HeadPoper.Targets.Behaviours
{
    // Picks a behaviour per spawned bot: `peek` spawn points get the corner-peek
    // behaviour (static when peeking is weighted out), other spawn points mix by the
    // settings' static/strafe weights. Also weights spawn points by their kind.
    public sealed class BotBehaviourProvider
    {
        BotBehaviourSettings _settings;

        public static BotBehaviourProvider Current { get; internal set; }

        public BotBehaviourProvider(BotBehaviourSettings settings = null, Random rng = null)
        {
            // Null settings fall back to Normal, here and in the property setter.
            _settings = settings ?? BotBehaviourSettings.Normal;
            Random = rng ?? new Random();
        }

        public BotBehaviourSettings Settings
        {
            get => _settings;
            set => _settings = value ?? BotBehaviourSettings.Normal;
        }

        public Random Random { get; set; }

        public float SpawnWeight(SpawnPoint point)
        {
            var settings = _settings;
            // Peek points are weighted by peekWeight, others by static plus strafe. Negative
            // totals clamp to 0, which gives the point no weight.
            float weight = point.Kind == SpawnKind.Peek
                ? settings.peekWeight
                : settings.staticWeight + settings.strafeWeight;
            return Mathf.Max(0f, weight);
        }

        public IBotBehaviour Create(Bot bot, SpawnPoint point)
        {
            var settings = _settings;

            // A null point is treated as a non-peek point.
            if (point != null && point.Kind == SpawnKind.Peek)
                return settings.peekWeight > 0
                    ? (IBotBehaviour)new PeekBehaviour(settings, Random)
                    : new StaticBehaviour();

            float total = settings.staticWeight + settings.strafeWeight;
            // Strafing needs a positive strafe weight. Static 3 and strafe 1 give strafe with
            // probability 1/4.
            if (total <= 0 || settings.strafeWeight <= 0) return new StaticBehaviour();
            if (settings.staticWeight <= 0) return new StrafeBehaviour(settings, Random);
            return Random.NextDouble() * total < settings.strafeWeight
                ? (IBotBehaviour)new StrafeBehaviour(settings, Random)
                : new StaticBehaviour();
        }
    }

    // Installs the behaviour provider on the Spawner. Runs early (Order = -100) so
    // modules that genuinely want another rule install after it.
    [GameModule(Order = -100)]
    public sealed class BotMixModule : IGameModule
    {
        public void Install(GameContext context)
        {
            var provider = new BotBehaviourProvider(BotBehaviourSettings.Normal);
            BotBehaviourProvider.Current = provider;
            // The Spawner shares the provider's Random, so placement and behaviour choice draw
            // from one sequence.
            context.Spawner.Random = provider.Random;
            context.Spawner.SpawnPointWeight = provider.SpawnWeight;
            context.Spawner.BehaviourProvider = provider.Create;
        }

        /// <summary>
        /// Clears the static at subsystem registration, so Current does not carry over between play
        /// sessions when domain reload is off.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            BotBehaviourProvider.Current = null;
        }
    }
}
