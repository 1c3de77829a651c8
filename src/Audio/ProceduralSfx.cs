/*
 * Synthesizes every sound effect from code into float buffers and wraps each in a mono Unity
 * AudioClip, kept in static caches so a cue is rendered on first request and reused afterwards.
 * Each public getter checks its cache and otherwise calls a builder. Builders either layer
 * syllables, thuds and clinks through RenderVoice, RenderThud and RenderClink at 22050 Hz, or run
 * a per-sample oscillator and filter loop at 44100 Hz. Every buffer then passes through Master
 * before its clip is created. Noise is seeded from a hash of the clip name, so a builder's order
 * of noise draws fixes its sound. Warmup methods pre-fill the caches.
 */
using UnityEngine;
using HeadPoper.Targets.Husks;

namespace HeadPoper.Audio
{
    /// <summary>
    /// Every sound in the game, synthesized at first use so no .wav files are needed.
    ///
    /// Voices (enemies and bosses) run a harmonic stack through two sweeping formants
    /// plus a low-pass body, with optional band-passed breath, at 22.05 kHz. Gunshots,
    /// hit cues and weapon foley are layered noise and tone models at 44.1 kHz.
    /// Each clip is seeded from its own name, so a given cue always renders the same.
    /// </summary>
    public static class ProceduralSfx
    {
        /// <summary>
        /// Cache shared by both boss getters, using two key ranges: plain effects use cue*4+v and
        /// voiced cues use 1000+voice*100+cue*4+v. With take numbers below 4 and cue values below
        /// 25, the effect keys stay under 100 and so never reach the voiced range. The 128 is only
        /// an initial capacity.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<int, AudioClip> BossClips = new System.Collections.Generic.Dictionary<int, AudioClip>(128);

        /// <summary>
        /// Number of takes per boss cue. Incoming variation numbers are folded into 0..2 with Abs
        /// and modulo. The take index also offsets pitch or frequency scale around take 1, so take
        /// 1 is the unshifted render.
        /// </summary>
        const int BossVariations = 3;
        /// <summary>
        /// Exclusive upper bound of the boss cue values walked by WarmupBossesStepwise; the
        /// non-voiced cues it visits are those after Death up to 24.
        /// </summary>
        const int BossCueCount = 25;

        /// <summary>
        /// Rate of every clip finished through FinishEnemy, which covers enemy, boss and bot cues.
        /// RenderVoice, RenderThud, RenderClink, EReson and ELp all convert seconds and hertz with
        /// this rate, so the buffers they fill must be allocated at it too.
        /// </summary>
        public const int EnemyRate = 22050;
        /// <summary>
        /// Seconds per sample at the enemy rate, about 45.35 microseconds. Phase accumulators
        /// multiply a frequency by it to advance one sample.
        /// </summary>
        const float EDt = 1f / EnemyRate;
        /// <summary>
        /// Enemy cue values 0..7 index the second dimension of EnemyClips and are walked by
        /// WarmupEnemies.
        /// </summary>
        const int EnemyCueCount = 8;
        /// <summary>
        /// Sizes the take dimension of EnemyClips. It must stay at least the largest count
        /// EnemyVariations returns, which is 4, for steps.
        /// </summary>
        const int MaxEnemyVariations = 4;
        /// <summary>
        /// Foley cue values 0..13 are the ones WarmupWeapons builds.
        /// </summary>
        const int FoleyCueCount = 14;

        /// <summary>
        /// Rate of gunshots, foley and the hit cues. OnePole computes its coefficient at this rate,
        /// so it only gives the stated cutoff on 44.1 kHz buffers.
        /// </summary>
        public const int SampleRate = 44100;

        /// <summary>
        /// Lazily built clips behind the hit-cue properties. Null means not built yet, or
        /// destroyed: Unity's equality treats a destroyed clip as null, and the getter then
        /// rebuilds it.
        /// </summary>
        static AudioClip _gunshot;
        static AudioClip _headshot;
        static AudioClip _bodyHit;
        static AudioClip _killTick;
        static AudioClip _playerHurt;
        static AudioClip _shieldHit;

        /// <summary>
        /// Per-voice parameters read by BuildBossVoice. F0 is the base fold pitch in hertz. Formant
        /// scales every formant and breath band frequency. Am and AmDepth set a tremor, Breath sets
        /// the noise level, and Vib sets vibrato depth. Metal adds clinks to steps and roars.
        /// </summary>
        struct BossTimbre
        {
            public float F0;
            public float Formant;
            public float Am;
            public float AmDepth;
            public float Breath;
            public float Vib;
            public bool Metal;
        }

        /// <summary>
        /// Maps a boss voice to its timbre. Any voice other than the three named falls to the
        /// default, which is the only one with Metal set. Shrieker's Am of zero turns tremor off,
        /// so WindUp substitutes a fixed 40 Hz rate when Am is zero.
        /// </summary>
        static BossTimbre Timbre(BossVoice v)
        {
            switch (v)
            {
                case BossVoice.Bloater:
                    return new BossTimbre { F0 = 56f, Formant = 0.8f, Am = 17f, AmDepth = 0.7f, Breath = 0.55f, Vib = 0.05f };
                case BossVoice.Hurler:
                    return new BossTimbre { F0 = 42f, Formant = 0.7f, Am = 27f, AmDepth = 0.6f, Breath = 0.4f, Vib = 0.04f };
                case BossVoice.Shrieker:
                    return new BossTimbre { F0 = 330f, Formant = 2.3f, Am = 0f, AmDepth = 0f, Breath = 0.6f, Vib = 0.06f };
                default:
                    return new BossTimbre { F0 = 50f, Formant = 0.9f, Am = 11f, AmDepth = 0.45f, Breath = 0.35f, Vib = 0.03f, Metal = true };
            }
        }

        /// <summary>
        /// One of the voiced cues rendered on <paramref name="voice"/>'s vocal tract.
        /// <paramref name="variation"/> selects an independent take. Cues past Death are
        /// not voiced and are handed to <see cref="BossSfx"/>.
        /// </summary>
        public static AudioClip BossVoiceClip(BossVoice voice, BossSfxCue cue, int variation)
        {
            // Depends on enum order: every cue value above Death is a non-voiced effect. For those
            // the voice argument is dropped and the cue is served by BossSfx with the same
            // variation.
            if ((int)cue > (int)BossSfxCue.Death)
                return BossSfx(cue, variation);

            // Folds any variation into 0..2. For example, -5 gives Abs 5, and 5 % 3 = 2.
            int v = Mathf.Abs(variation) % BossVariations;
            // Cache key for a voiced take. For example, voice 2, cue 3, take 1 gives 1000 + 200 +
            // 12 + 1 = 1213. The cue*4 stride leaves room for four takes per cue, and the
            // voice*100 stride leaves room for 25 cues per voice.
            int id = 1000 + (int)voice * 100 + (int)cue * 4 + v;
            // A stored clip that was destroyed compares equal to null under Unity's object
            // equality. It then falls through, is rendered again and overwrites the stale entry.
            if (BossClips.TryGetValue(id, out AudioClip hit) && hit != null) return hit;

            var clip = BuildBossVoice(voice, cue, v);
            BossClips[id] = clip;
            return clip;
        }

        /// <summary>
        /// Returns a cached non-voiced boss effect, building it on first request. The variation is
        /// folded as in BossVoiceClip and then forced to 0 for the four single-take cues, so every
        /// variation of those maps to one key and one render.
        /// </summary>
        public static AudioClip BossSfx(BossSfxCue cue, int variation = 0)
        {
            int v = Mathf.Abs(variation) % BossVariations;
            // One take only for these.
            if (cue == BossSfxCue.Sting || cue == BossSfxCue.Victory
                || cue == BossSfxCue.Explosion || cue == BossSfxCue.Scream) v = 0;

            // Key in the low range of BossClips; for example, cue 10 take 2 gives 42. Voiced keys
            // start at 1000.
            int id = (int)cue * 4 + v;
            if (BossClips.TryGetValue(id, out AudioClip hit) && hit != null) return hit;

            var clip = BuildBossSfx(cue, v);
            BossClips[id] = clip;
            return clip;
        }

        /// <summary>
        /// Builds every boss cue once, one per yield, so the work is spread over
        /// frames instead of landing in a single one.
        /// </summary>
        public static System.Collections.Generic.IEnumerable<int> WarmupBossesStepwise()
        {
            // Nothing runs until the caller iterates the enumerator. Each MoveNext builds at most
            // one clip and then suspends, so a caller pulling one step per frame spreads the
            // synthesis cost. Sting and Rumble are built first, and any later request for the same
            // key is a cache hit.
            BossSfx(BossSfxCue.Sting, 0); yield return 0;
            BossSfx(BossSfxCue.Rumble, 0); yield return 0;
            // Walks voice values 0..3 and, for each, the cues from 0 through Death, with three
            // takes of each.
            for (int voice = 0; voice < 4; voice++)
                for (int cue = 0; cue <= (int)BossSfxCue.Death; cue++)
                    for (int v = 0; v < BossVariations; v++)
                    {
                        BossVoiceClip((BossVoice)voice, (BossSfxCue)cue, v);
                        yield return 0;
                    }
            // Then walks the non-voiced cues, three takes each. For the single-take cues BossSfx
            // maps takes 1 and 2 onto take 0, so those steps hit the cache and yield without work.
            for (int cue = (int)BossSfxCue.Death + 1; cue < BossCueCount; cue++)
                for (int v = 0; v < BossVariations; v++)
                {
                    BossSfx((BossSfxCue)cue, v);
                    yield return 0;
                }
        }

        /// <summary>
        /// Allocates silence for a duration at the enemy rate, rounding up. For example, 0.2 s
        /// gives 4410 samples, and 0.85 s gives 18743 (18742.5 rounded up).
        /// </summary>
        static float[] Buffer(float seconds)
        {
            return new float[Mathf.CeilToInt(seconds * EnemyRate)];
        }

        // --- A voice -------------------------------------------------------------

        static AudioClip BuildBossVoice(BossVoice voice, BossSfxCue cue, int v)
        {
            // The name is both the clip name and the noise seed, so each voice, cue and take
            // renders its own repeatable noise, for example sfx_boss_Bloater_Growl_1.
            string name = "sfx_boss_" + voice + "_" + cue + "_" + v;
            var n = new Noise(Fnv1a(name));
            var t = Timbre(voice);
            // Pitch offset around take 1. Takes 0, 1 and 2 scale F0 by 0.94, 1.00 and 1.06, so a
            // Bloater at 56 Hz sings at about 52.6, 56 and 59.4 Hz.
            float f0 = t.F0 * (1f + 0.06f * (v - 1));
            float amt = t.Formant;
            float[] b;
            // Defaults passed to Master: peak is the normalized maximum and drive is the gain into
            // the tanh saturation. Several cases raise them.
            float peak = 0.9f, drive = 1.6f;
            switch (cue)
            {
                case BossSfxCue.Step:
                    // Shrieker gets a short, light footfall. Every other voice gets a heavy
                    // landing, and the timbre flags add clinks or a slosh on top.
                    if (voice == BossVoice.Shrieker)
                    {
                        // A thin footfall.
                        b = Buffer(0.2f);
                        RenderVoice(b, n, new VoiceSpec { Dur = 0.06f, Breath = 1f, BrA = 3000f, BrB = 2200f, BrQ = 1f,
                            Attack = 0.001f, Release = 0.03f, Decay = 0.01f, Gain = 0.8f });
                        // The clink pitch also shifts per take: 1800, 2100 or 2400 Hz.
                        RenderClink(b, n, 0.005f, 1800f + 300f * v, 0.03f, 0.4f);
                        RenderThud(b, n, 0f, 160f, 80f, 0.02f, 0.04f, 0.6f, 600f, 0.3f, 0.02f);
                    }
                    else
                    {
                        b = Buffer(0.9f);
                        // The weight of the foot landing, with a low rasp under it.
                        RenderThud(b, n, 0f, 70f - 6f * v, 30f, 0.07f, 0.22f, 1.5f, 160f, 2.4f,
                            0.35f);
                        // The rasp is breath noise band-passed from 60 down to 40 Hz. Because F0A
                        // is left at zero, RenderVoice treats it as unvoiced.
                        RenderVoice(b, n, new VoiceSpec { Dur = 0.8f, Breath = 1f, BrA = 60f, BrB = 40f, BrQ = 0.7f,
                            Attack = 0.01f, Release = 0.5f, Gain = 1.6f });
                        if (t.Metal) RenderClink(b, n, 0.02f, 900f + 120f * v, 0.12f, 0.35f);
                        if (voice == BossVoice.Bloater)
                        {
                            // A wet slosh on top of the step.
                            RenderVoice(b, n, new VoiceSpec { Start = 0.03f, Dur = 0.25f, Breath = 1f, BrA = 500f, BrB = 300f,
                                BrQ = 2f, AmRate = 30f, AmDepth = 0.8f, Attack = 0.02f, Release = 0.15f, Gain = 0.5f });
                        }
                    }
                    // Applies to both step branches. It is lower than the default 1.6, so the
                    // landing saturates less.
                    drive = 1.4f;
                    break;
                case BossSfxCue.Growl:
                    b = Buffer(1.3f);
                    // The growl's pitch sags 15 percent over 1.25 s while its formants open
                    // slightly. Tremor, vibrato and breath come from the timbre, and Formant
                    // scales every band; for example, Shrieker's 2.3 puts the first formant at 690
                    // to 828 Hz.
                    RenderVoice(b, n, new VoiceSpec { Dur = 1.25f, F0A = f0, F0B = f0 * 0.85f, VibRate = 3f,
                        VibDepth = t.Vib, AmRate = t.Am, AmDepth = t.AmDepth, Buzz = 1f,
                        F1A = 300f * amt, F1B = 360f * amt, F2A = 600f * amt, F2B = 700f * amt, Q = 4f,
                        Breath = t.Breath, BrA = 400f * amt, BrB = 300f * amt, BrQ = 0.8f,
                        Attack = 0.25f, Release = 0.5f, Gain = 1f });
                    break;
                case BossSfxCue.Roar:
                    // Two stacked takes rather than one louder one.
                    b = Buffer(2f);
                    for (int k = 0; k < 2; k++)
                    {
                        // The second take is a factor of 1.5 higher, at 0.45 gain. Both draw from
                        // the same noise stream, so their vibrato start and breath differ.
                        float r = k == 0 ? 1f : 1.5f;
                        RenderVoice(b, n, new VoiceSpec { Dur = 1.9f, F0A = f0 * 1.2f * r, F0B = f0 * 1.9f * r, VibRate = 6f,
                            VibDepth = t.Vib * 1.5f, AmRate = t.Am * 1.3f, AmDepth = t.AmDepth * 0.7f, Buzz = 1f,
                            F1A = 450f * amt, F1B = 700f * amt, F2A = 900f * amt, F2B = 1300f * amt, Q = 3.5f,
                            Breath = t.Breath + 0.3f, BrA = 600f * amt, BrB = 1800f * amt, BrQ = 0.7f,
                            Attack = 0.15f, Release = 0.8f, Gain = k == 0 ? 1f : 0.45f });
                    }
                    if (t.Metal)
                        for (int k = 0; k < 4; k++) RenderClink(b, n, 0.1f + k * 0.21f,
                            Rand(n, 700f, 1300f), 0.2f, 0.4f);
                    peak = 0.95f; drive = 2.2f;
                    break;
                case BossSfxCue.WindUp:
                    b = Buffer(0.85f);
                    // The wind-up glides up by a factor of 2.6, and its gain grows linearly to 3
                    // times by the end. The 0.04 s release cuts it off sharply at 0.82 s.
                    RenderVoice(b, n, new VoiceSpec { Dur = 0.82f, F0A = f0, F0B = f0 * 2.6f, VibRate = 8f,
                        VibDepth = t.Vib, AmRate = t.Am > 0 ? t.Am * 1.4f : 40f, AmDepth = 0.45f, Buzz = 1f,
                        F1A = 350f * amt, F1B = 800f * amt, F2A = 700f * amt, F2B = 1600f * amt, Q = 4f,
                        Breath = 0.8f, BrA = 300f * amt, BrB = 2500f * amt, BrQ = 0.8f,
                        Attack = 0.05f, Release = 0.04f, RiseTo = 3f, Gain = 1f });
                    peak = 0.95f; drive = 1.8f;
                    break;
                case BossSfxCue.Pain:
                    // A short yelp falling from high on the fold.
                    b = Buffer(0.55f);
                    // Pitch falls from 2.4 to 1.2 times the take's F0 over 0.5 s. For a Bloater on
                    // take 1 that is 134.4 Hz down to 67.2 Hz.
                    RenderVoice(b, n, new VoiceSpec { Dur = 0.5f, F0A = f0 * 2.4f, F0B = f0 * 1.2f, VibRate = 9f,
                        VibDepth = 0.06f, AmRate = t.Am, AmDepth = t.AmDepth * 0.5f, Buzz = 1f,
                        F1A = 700f * amt, F1B = 450f * amt, F2A = 1300f * amt, F2B = 900f * amt, Q = 4f,
                        Breath = 0.4f, BrA = 900f * amt, BrB = 600f * amt, BrQ = 0.8f,
                        Attack = 0.01f, Release = 0.3f, Gain = 1f });
                    break;
                default:
                    // The death cry, falling, then the body landing.
                    b = Buffer(2.4f);
                    // Handles Death and any other voiced cue not named above. The cry falls from
                    // 2.2 to 0.6 times F0 over 2 s while the formants close, and a heavy thud
                    // lands at 1.6 s inside the 2.4 s buffer.
                    RenderVoice(b, n, new VoiceSpec { Dur = 2f, F0A = f0 * 2.2f, F0B = f0 * 0.6f, VibRate = 5f,
                        VibDepth = 0.08f, AmRate = t.Am, AmDepth = t.AmDepth, Buzz = 1f,
                        F1A = 600f * amt, F1B = 250f * amt, F2A = 1200f * amt, F2B = 500f * amt, Q = 4f,
                        Breath = t.Breath, BrA = 700f * amt, BrB = 300f * amt, BrQ = 0.8f,
                        Attack = 0.03f, Release = 1.1f, Gain = 1f });
                    RenderThud(b, n, 1.6f, 60f, 25f, 0.1f, 0.35f, 1.5f, 160f, 2f, 0.4f);
                    peak = 0.95f; drive = 1.8f;
                    break;
            }
            // Every boss voice goes through the enemy finisher, so it is a mono clip at 22050 Hz.
            return FinishEnemy(name, b, peak, drive);
        }

        static AudioClip BuildBossSfx(BossSfxCue cue, int v)
        {
            // The name and seed leave out the voice, because these effects are shared by all
            // bosses.
            string name = "sfx_boss_" + cue + "_" + v;
            var n = new Noise(Fnv1a(name));
            // Per-take factor applied to one frequency in most cases: 0.93, 1.00 and 1.07 for
            // takes 0, 1 and 2.
            float takeScale = 1f + 0.07f * (v - 1);
            float[] b; float drive = 1.5f;
            switch (cue)
            {
                case BossSfxCue.Sting:
                    // Sting and Victory are whole scores built by their own helpers. Their buffers
                    // come back unmastered, and Master runs on them at the end like the others.
                    b = BuildSting(n); drive = 1.6f; break;
                case BossSfxCue.GlobSplat:
                    // A wet slap with a thud under it, then a few short high pops.
                    b = Buffer(0.7f);
                    RenderVoice(b, n, new VoiceSpec { Dur = 0.35f, Breath = 1f, BrA = 1400f * takeScale, BrB = 500f,
                        BrQ = 1.2f, AmRate = 35f, AmDepth = 0.7f, Attack = 0.002f, Release = 0.25f,
                        Gain = 1.2f });
                    RenderThud(b, n, 0f, 120f, 50f, 0.03f, 0.1f, 1f, 400f, 1.4f, 0.08f);
                    // Five pops. Each one draws its pitch and then its start from the stream
                    // before the syllable draws its own noise. Buzz 0 makes each pop a pure sine
                    // through narrow formants.
                    for (int k = 0; k < 5; k++)
                    {
                        float hz = Rand(n, 500f, 1400f);
                        RenderVoice(b, n, new VoiceSpec { Start = Rand(n, 0.08f, 0.5f), Dur = 0.06f, F0A = hz,
                            F0B = hz * 1.8f, Buzz = 0f, F1A = hz, F1B = hz * 1.5f, F2A = hz * 2f,
                            F2B = hz * 2.5f, Q = 6f, Attack = 0.002f, Release = 0.04f, Gain = 0.35f });
                    }
                    break;
                case BossSfxCue.DebrisCrash:
                    // A long thud with chips bouncing under it.
                    b = Buffer(1.3f);
                    RenderThud(b, n, 0f, 90f * takeScale, 30f, 0.06f, 0.25f, 1.6f, 250f, 2.4f, 0.4f);
                    // Nine clinks with start, pitch, decay and gain all drawn from the stream. C#
                    // evaluates arguments left to right, so the draw order is fixed.
                    for (int k = 0; k < 9; k++) RenderClink(b, n, Rand(n, 0f, 0.6f), Rand(n, 500f, 1800f),
                        Rand(n, 0.04f, 0.12f), Rand(n, 0.2f, 0.6f));
                    RenderVoice(b, n, new VoiceSpec { Dur = 1.2f, Breath = 1f, BrA = 900f, BrB = 200f, BrQ = 0.6f,
                        Attack = 0.003f, Release = 0.8f, Gain = 1.2f });
                    drive = 2f; break;
                case BossSfxCue.DebrisRip:
                    // A short tearing scrape, then a quick thud as the chunk comes loose.
                    b = Buffer(0.9f);
                    RenderVoice(b, n, new VoiceSpec { Dur = 0.8f, Breath = 1f, BrA = 300f, BrB = 1200f * takeScale, BrQ = 0.7f,
                        AmRate = 45f, AmDepth = 0.6f, Attack = 0.05f, Release = 0.3f, Gain = 1.3f });
                    for (int k = 0; k < 8; k++) RenderClink(b, n, Rand(n, 0.05f, 0.7f), Rand(n, 400f, 1200f), 0.05f, 0.35f);
                    RenderThud(b, n, 0f, 80f, 40f, 0.05f, 0.15f, 1f, 200f, 1.5f, 0.2f);
                    break;
                // Slam and ChargeImpact share one render. They still get different clips, because
                // the cue is part of the name that seeds the noise.
                case BossSfxCue.Slam:
                case BossSfxCue.ChargeImpact:
                    b = Buffer(1.4f);
                    RenderThud(b, n, 0f, 75f * takeScale, 24f, 0.08f, 0.38f, 2f, 220f, 3f, 0.5f);
                    RenderVoice(b, n, new VoiceSpec { Dur = 1.3f, Breath = 1f, BrA = 120f, BrB = 50f, BrQ = 0.7f,
                        AmRate = 8f, AmDepth = 0.3f, Attack = 0.003f, Release = 1f, Gain = 1.6f });
                    for (int k = 0; k < 4; k++) RenderClink(b, n, Rand(n, 0f, 0.15f), Rand(n, 300f, 900f),
                        0.15f, 0.3f);
                    drive = 2.4f;
                    break;
                case BossSfxCue.Spew:
                    // A hissing wet bed with a low warped retch under it.
                    b = Buffer(1f);
                    RenderVoice(b, n, new VoiceSpec { Dur = 0.95f, Breath = 1f, BrA = 700f * takeScale, BrB = 1600f,
                        BrQ = 0.8f, AmRate = 22f, AmDepth = 0.5f, Attack = 0.03f, Release = 0.5f,
                        Gain = 1.3f });
                    // A voiced layer under the noise bed: Buzz 1 makes a sawtooth falling from 70
                    // to 55 Hz, chopped by an 18 Hz tremor at depth 0.8.
                    RenderVoice(b, n, new VoiceSpec { Dur = 0.9f, F0A = 70f, F0B = 55f, Buzz = 1f, AmRate = 18f,
                        AmDepth = 0.8f, F1A = 300f, F1B = 260f, F2A = 600f, F2B = 500f, Q = 4f,
                        Attack = 0.05f, Release = 0.4f, Gain = 0.5f });
                    break;
                case BossSfxCue.Gurgle:
                    b = Buffer(1.6f);
                    // Pitch rises from 45 Hz to 80 Hz times the take scale, and RiseTo 2.2 lifts
                    // the gain to 2.2 times by the end.
                    RenderVoice(b, n, new VoiceSpec { Dur = 1.55f, F0A = 45f, F0B = 80f * takeScale, Buzz = 1f, AmRate = 14f,
                        AmDepth = 0.85f, F1A = 260f, F1B = 420f, F2A = 520f, F2B = 900f, Q = 5f,
                        Breath = 0.5f, BrA = 300f, BrB = 700f, BrQ = 1.5f, Attack = 0.2f, Release = 0.2f,
                        RiseTo = 2.2f, Gain = 1f });
                    // Ten bubbles at random starts from 0 to 1.4 s. Each is an 80 ms sine blip
                    // that sweeps up by a factor of 1.6 through a Q of 8.
                    for (int k = 0; k < 10; k++)
                    {
                        float hz = Rand(n, 200f, 600f);
                        RenderVoice(b, n, new VoiceSpec { Start = Rand(n, 0f, 1.4f), Dur = 0.08f, F0A = hz,
                            F0B = hz * 1.6f, Buzz = 0f, F1A = hz, F1B = hz * 1.3f, F2A = hz * 2f,
                            F2B = hz * 2.2f, Q = 8f, Attack = 0.005f, Release = 0.05f, Gain = 0.4f });
                    }
                    break;
                case BossSfxCue.Scream:
                    // Three stacked takes, slightly detuned, over a low growl.
                    b = Buffer(2f);
                    for (int k = 0; k < 3; k++)
                    {
                        // Detune steps of 1.9 percent give factors 1.000, 1.019 and 1.038. Only
                        // the first take carries breath, and the later two play at 0.6 gain.
                        float p = 1f + k * 0.019f;
                        RenderVoice(b, n, new VoiceSpec { Dur = 1.95f, F0A = 520f * p, F0B = 1450f * p,
                            VibRate = 13f, VibDepth = 0.05f, AmRate = 32f, AmDepth = 0.3f, Buzz = 1f,
                            F1A = 1100f, F1B = 2300f, F2A = 2600f, F2B = 3500f, Q = 4f,
                            Breath = k == 0 ? 0.6f : 0f, BrA = 3000f, BrB = 4500f, BrQ = 0.6f,
                            Attack = 0.04f, Release = 0.7f, Gain = k == 0 ? 1f : 0.6f });
                    }
                    RenderVoice(b, n, new VoiceSpec { Dur = 1.9f, F0A = 90f, F0B = 120f, Buzz = 1f, AmRate = 30f,
                        AmDepth = 0.6f, F1A = 400f, F1B = 500f, F2A = 900f, F2B = 1100f, Q = 3f,
                        Attack = 0.05f, Release = 0.7f, Gain = 0.5f });
                    drive = 2.4f;
                    break;
                case BossSfxCue.ChargeScrape:
                    b = Buffer(1.2f);
                    RenderVoice(b, n, new VoiceSpec { Dur = 1.15f, Breath = 1f, BrA = 1800f * takeScale, BrB = 900f,
                        BrQ = 2.5f, AmRate = 11f, AmDepth = 0.7f, Attack = 0.1f, Release = 0.3f,
                        Gain = 1.2f });
                    // Three thuds land under the scrape, at 0.15, 0.5 and 0.85 s.
                    for (int k = 0; k < 3; k++) RenderThud(b, n, 0.15f + k * 0.35f, 90f, 40f, 0.04f, 0.12f,
                        1f, 300f, 1.2f, 0.1f);
                    break;
                case BossSfxCue.Whoosh:
                    b = Buffer(0.5f);
                    RenderVoice(b, n, new VoiceSpec { Dur = 0.45f, Breath = 1f, BrA = 400f * takeScale, BrB = 2200f,
                        BrQ = 0.9f, Attack = 0.15f, Release = 0.25f, Gain = 1.2f });
                    break;
                case BossSfxCue.ChainSpin:
                    b = Buffer(1.3f);
                    // Fourteen clinks with start k*0.085*(1-0.03k). That formula makes the gaps
                    // shrink, so the rattle speeds up; for example, k 10 starts at 0.595 s instead
                    // of 0.85 s. Gain grows by 0.04 per clink.
                    for (int k = 0; k < 14; k++) RenderClink(b, n, k * 0.085f * (1f - k * 0.03f),
                        Rand(n, 1200f, 2400f), 0.06f, 0.25f + k * 0.04f);
                    RenderVoice(b, n, new VoiceSpec { Dur = 1.25f, Breath = 1f, BrA = 300f, BrB = 1500f, BrQ = 0.9f,
                        AmRate = 6f, AmDepth = 0.8f, Attack = 0.3f, Release = 0.2f, RiseTo = 2f, Gain = 1f });
                    break;
                case BossSfxCue.ArmorPing:
                    b = Buffer(0.45f);
                    // A high clink plus a sine falling from 3200 to 1700 Hz. The low drive of 1.2
                    // keeps the saturation light.
                    RenderClink(b, n, 0f, 2300f * takeScale, 0.06f, 1f);
                    RenderVoice(b, n, new VoiceSpec { Start = 0.01f, Dur = 0.3f, F0A = 3200f * takeScale, F0B = 1700f,
                        Buzz = 0f, F1A = 3000f, F1B = 1800f, F2A = 4000f, F2B = 3000f, Q = 8f,
                        Attack = 0.005f, Release = 0.2f, Gain = 0.3f });
                    drive = 1.2f; break;
                case BossSfxCue.CritHit:
                    b = Buffer(0.5f);
                    // Four layers: a 220 Hz thud, a 1150 Hz clink, a 50 ms burst of bright noise
                    // with an extra 10 ms exponential decay, and a tone rising from 880 to 1320
                    // Hz. The pitched layers are scaled by the take.
                    RenderThud(b, n, 0f, 220f * takeScale, 90f, 0.02f, 0.08f, 1.4f, 900f, 1f, 0.03f);
                    RenderClink(b, n, 0.002f, 1150f * takeScale, 0.12f, 0.8f);
                    RenderVoice(b, n, new VoiceSpec { Dur = 0.05f, Breath = 1f, BrA = 5000f, BrB = 4000f, BrQ = 0.7f,
                        Attack = 0.001f, Release = 0.03f, Decay = 0.01f, Gain = 1f });
                    RenderVoice(b, n, new VoiceSpec { Start = 0.02f, Dur = 0.35f, F0A = 880f * takeScale, F0B = 1320f * takeScale,
                        Buzz = 0.3f, F1A = 1400f, F1B = 2000f, F2A = 2600f, F2B = 3200f, Q = 6f,
                        Attack = 0.005f, Release = 0.25f, Gain = 0.35f });
                    drive = 1.8f;
                    break;
                case BossSfxCue.PlateBreak:
                    b = Buffer(1.2f);
                    RenderThud(b, n, 0f, 140f, 50f, 0.04f, 0.15f, 1.3f, 500f, 1.5f, 0.15f);
                    for (int k = 0; k < 7; k++) RenderClink(b, n, Rand(n, 0f, 0.5f),
                        Rand(n, 600f, 1600f), Rand(n, 0.1f, 0.25f), Rand(n, 0.4f, 0.8f));
                    drive = 1.8f;
                    break;
                case BossSfxCue.PustulePop:
                    // A wet burst: a short thud and a fading slosh.
                    b = Buffer(0.8f);
                    RenderThud(b, n, 0f, 160f, 60f, 0.02f, 0.08f, 1.2f, 700f, 1.6f, 0.06f);
                    RenderVoice(b, n, new VoiceSpec { Dur = 0.7f, Breath = 1f, BrA = 1800f, BrB = 600f, BrQ = 0.9f,
                        AmRate = 28f, AmDepth = 0.5f, Attack = 0.002f, Release = 0.5f, Gain = 1.3f });
                    break;
                case BossSfxCue.Explosion:
                    // A heavy low boom, a long noise tail closing down, and debris.
                    b = Buffer(2.8f);
                    // The thud's body decays with a 0.7 s time constant and its noise with 0.9 s.
                    // Over them, a noise tail closes from 1500 down to 120 Hz across 2.7 s.
                    RenderThud(b, n, 0f, 60f, 22f, 0.12f, 0.7f, 2.2f, 300f, 3.5f, 0.9f);
                    RenderVoice(b, n, new VoiceSpec { Dur = 2.7f, Breath = 1f, BrA = 1500f, BrB = 120f, BrQ = 0.5f,
                        Attack = 0.002f, Release = 2.2f, Gain = 2f });
                    for (int k = 0; k < 14; k++) RenderClink(b, n, Rand(n, 0.1f, 1.8f),
                        Rand(n, 400f, 1600f), Rand(n, 0.04f, 0.12f), Rand(n, 0.15f, 0.4f));
                    drive = 2.6f;
                    break;
                case BossSfxCue.Victory:
                    b = BuildVictory(n); drive = 1.5f; break;
                default:
                    // A low rising rumble with scattered thuds and clinks.
                    b = Buffer(2.4f);
                    // Handles Rumble and any other cue not listed. The rumble fades in over 0.8 s
                    // and grows to 1.8 times gain, while twelve thuds of random pitch and gain
                    // land between 0.3 and 2 s.
                    RenderVoice(b, n, new VoiceSpec { Dur = 2.35f, Breath = 1f, BrA = 70f, BrB = 110f, BrQ = 0.7f,
                        AmRate = 7f, AmDepth = 0.5f, Attack = 0.8f, Release = 0.6f, RiseTo = 1.8f, Gain = 2f });
                    for (int k = 0; k < 12; k++) RenderThud(b, n, Rand(n, 0.3f, 2f), Rand(n, 60f, 110f),
                        30f, 0.05f, 0.12f, Rand(n, 0.3f, 0.8f), 250f, 0.8f, 0.1f);
                    for (int k = 0; k < 10; k++) RenderClink(b, n, Rand(n, 0.6f, 2.2f), Rand(n, 300f, 900f),
                        0.05f, 0.2f);
                    drive = 2f;
                    break;
            }
            // Every effect is normalized to 0.95; only the drive differs per cue.
            return FinishEnemy(name, b, 0.95f, drive);
        }

        /// <summary>
        /// The boss sting: thuds on the bar, a low drone chord, two rising lines over
        /// it, then a heavy hit with a falling low chord and a noise wash.
        /// </summary>
        static float[] BuildSting(Noise n)
        {
            // At 3.6 s this is the longest buffer among the boss cues.
            var b = Buffer(3.6f);
            // Five drum thuds with gaps of 0.45, 0.45, 0.25 and 0.25 s, so the last three come
            // faster.
            float[] bars = { 0f, 0.45f, 0.9f, 1.15f, 1.4f };
            for (int i = 0; i < bars.Length; i++)
                RenderThud(b, n, bars[i], 90f, 38f, 0.05f, 0.25f, 1.6f, 200f, 1.6f, 0.18f);
            // Five drone notes. Each drifts 1.5 percent flat over 1.65 s with a 5 Hz vibrato, and
            // all swell to 1.6 times gain.
            float[] drone = { 55f, 82.4f, 110f, 130.8f, 164.8f };
            for (int i = 0; i < drone.Length; i++)
                RenderVoice(b, n, new VoiceSpec { Start = 0.02f, Dur = 1.65f,
                    F0A = drone[i], F0B = drone[i] * 0.985f, VibRate = 5f, VibDepth = 0.008f, Buzz = 1f,
                    F1A = 500f, F1B = 800f, F2A = 1100f, F2B = 1500f, Q = 3f,
                    Attack = 0.05f, Release = 0.5f, RiseTo = 1.6f, Gain = 0.45f });
            // Two lines at slightly different pitches, each rising a little over an octave: 440 to
            // 932 Hz and 466 to 988 Hz. The 0.6 s attack fades them in under the drums.
            RenderVoice(b, n, new VoiceSpec { Start = 0.2f, Dur = 1.5f, F0A = 440f, F0B = 932f,
                VibRate = 7f, VibDepth = 0.02f, Buzz = 0.5f,
                F1A = 900f, F1B = 1800f, F2A = 2200f, F2B = 3000f, Q = 5f,
                Attack = 0.6f, Release = 0.1f, RiseTo = 2f, Gain = 0.25f });
            RenderVoice(b, n, new VoiceSpec { Start = 0.2f, Dur = 1.5f, F0A = 466f, F0B = 988f, Buzz = 0.5f,
                F1A = 900f, F1B = 1800f, F2A = 2200f, F2B = 3000f, Q = 5f,
                Attack = 0.6f, Release = 0.1f, RiseTo = 2f, Gain = 0.2f });
            // At 1.7 s, after the last drum at 1.4 s, the hit lands: a deep thud, five chord tones
            // sagging 3 percent over 1.8 s, and a bright noise wash.
            RenderThud(b, n, 1.7f, 70f, 26f, 0.1f, 0.6f, 2.2f, 260f, 3f, 0.6f);
            float[] hit = { 41.2f, 61.7f, 82.4f, 98f, 123.5f };
            for (int i = 0; i < hit.Length; i++)
                RenderVoice(b, n, new VoiceSpec { Start = 1.7f, Dur = 1.8f,
                    F0A = hit[i], F0B = hit[i] * 0.97f, VibRate = 4f, VibDepth = 0.01f, Buzz = 1f,
                    F1A = 700f, F1B = 300f, F2A = 1400f, F2B = 600f, Q = 3f,
                    Attack = 0.01f, Release = 1.4f, Gain = 0.55f });
            RenderVoice(b, n, new VoiceSpec { Start = 1.7f, Dur = 1.6f, Breath = 1f, BrA = 6000f,
                BrB = 3000f, BrQ = 0.5f, Attack = 0.002f, Release = 1.3f, Gain = 0.5f });
            return b;
        }

        /// <summary>
        /// Victory: three rising chords on thuds, the last one held, with a bright
        /// noise wash under it.
        /// </summary>
        static float[] BuildVictory(Noise n)
        {
            // 2.6 s covers the last chord, which starts at 0.56 s and holds for 1.9 s.
            var b = Buffer(2.6f);
            float[][] bed = {
                new float[] { 220f, 277.2f, 329.6f },       // A maj
                new float[] { 246.9f, 311.1f, 370f },       // B
                new float[] { 293.7f, 370f, 440f, 587.3f }  // D maj, held
            };
            // Start times, one per chord row in bed, so the two arrays must keep the same length.
            float[] at = { 0f, 0.28f, 0.56f };
            for (int step = 0; step < bed.Length; step++)
            {
                RenderThud(b, n, at[step], 110f, 55f, 0.03f, 0.15f, 1f, 300f, 0.8f, 0.08f);
                // Only the final chord holds for 1.9 s, with vibrato and a 1.2 s release. The
                // first two last 0.26 s, just under the 0.28 s spacing, so they end before the
                // next chord starts.
                bool last = step == bed.Length - 1;
                for (int i = 0; i < bed[step].Length; i++)
                    RenderVoice(b, n, new VoiceSpec { Start = at[step], Dur = last ? 1.9f : 0.26f, F0A = bed[step][i],
                        F0B = bed[step][i], VibRate = 5.5f, VibDepth = last ? 0.012f : 0f,
                        Buzz = 0.9f, F1A = 900f, F1B = 1000f, F2A = 1800f, F2B = 2000f, Q = 3f,
                        Attack = 0.015f, Release = last ? 1.2f : 0.08f, Gain = 0.5f });
            }
            // The bright wash starts with the held chord at 0.56 s.
            RenderVoice(b, n, new VoiceSpec { Start = 0.56f, Dur = 1.9f, Breath = 1f, BrA = 7000f,
                BrB = 5000f, BrQ = 0.5f, Attack = 0.002f, Release = 1.6f, Gain = 0.45f });
            return b;
        }

        // --- Enemies -------------------------------------------------------------
        //
        // Each syllable runs a harmonic stack through two resonances that sweep
        // across the clip; breath is band-passed noise. A clip is a deterministic
        // function of (HuskKind, EnemyCue, variation).

        struct VoiceSpec
        {
            /// <summary>
            /// Start and Dur are seconds from the buffer start. A field left at zero keeps an off
            /// or default meaning in RenderVoice: F0A zero means unvoiced, Breath zero means no
            /// noise, Q and BrQ fall back to 5 and 1, RiseTo falls back to 1, and Decay or AmRate
            /// at zero switch those stages off.
            /// </summary>
            public float Start, Dur;
            public float F0A, F0B;          // fold frequency at start and end of the clip
            public float VibRate, VibDepth; // fold vibrato
            public float AmRate, AmDepth;   // amplitude modulation
            public float Buzz;              // 0 pure sine ... 1 saw
            public float F1A, F1B, F2A, F2B, Q; // vocal-tract formants
            public float Breath, BrA, BrB, BrQ; // noise through a band-pass
            /// <summary>
            /// Attack and Release are linear ramps in seconds at each end of Dur. Decay is an extra
            /// exponential time constant, and RiseTo is the gain multiplier reached at the end.
            /// </summary>
            public float Attack, Release, Decay, RiseTo;
            public float Gain;
        }

        /// <summary>
        /// Indexed by kind value 0..2, cue and take. Null slots are filled on first request.
        /// </summary>
        static readonly AudioClip[,,] EnemyClips = new AudioClip[3, EnemyCueCount, MaxEnemyVariations];

        /// <summary>Takes of each enemy clip, so the same cue does not repeat
        /// identically. Zero means the cue has no clip for that kind.</summary>
        public static int EnemyVariations(HuskKind kind, EnemyCue cue)
        {
            // Only Runner has Alert takes, so Alert for any other kind yields no clip. Every cue
            // not named here, such as Idle, Idle2, WindUp, Strike and Death, gets three takes.
            switch (cue)
            {
                case EnemyCue.Step: return 4;
                case EnemyCue.Alert: return kind == HuskKind.Runner ? 2 : 0;
                case EnemyCue.Spawn: return 2;
                default: return 3;
            }
        }

        /// <summary>
        /// Returns the cached take or builds it. It returns null when the kind has no clip for the
        /// cue, so callers must check. The variation wraps by the kind's count; for example, Step
        /// with variation 6 plays take 2.
        /// </summary>
        public static AudioClip EnemyClip(HuskKind kind, EnemyCue cue, int variation)
        {
            int count = EnemyVariations(kind, cue);
            if (count == 0) return null;
            int v = Mathf.Abs(variation) % count;
            // The kind value is the first index directly, so only kind values 0..2 fit the cache.
            int k = (int)kind;
            AudioClip clip = EnemyClips[k, (int)cue, v];
            if (clip != null) return clip;
            clip = BuildEnemy(kind, cue, v);
            EnemyClips[k, (int)cue, v] = clip;
            return clip;
        }

        /// <summary>
        /// Buffer length in seconds for each take. Walker, Runner and every other kind each have
        /// their own table, and each inner default covers the remaining cues. Idle takes differ in
        /// length; for example, a Walker's idle lasts 1.3, 1.7 and 2.0 s for takes 0, 1 and 2.
        /// </summary>
        static float EnemyLength(HuskKind kind, EnemyCue cue, int v)
        {
            switch (kind)
            {
                case HuskKind.Walker:
                    switch (cue)
                    {
                        case EnemyCue.Step: return 0.34f;
                        case EnemyCue.Idle: return v == 1 ? 1.7f : (v == 0 ? 1.3f : 2f);
                        case EnemyCue.Idle2: return 0.6f;
                        case EnemyCue.WindUp: return 0.45f;
                        case EnemyCue.Strike: return 0.3f;
                        case EnemyCue.Death: return 0.55f;
                        default: return 1.3f;
                    }
                case HuskKind.Runner:
                    switch (cue)
                    {
                        case EnemyCue.Step: return 0.12f;
                        case EnemyCue.Idle: return v == 1 ? 0.9f : (v == 0 ? 0.7f : 0.8f);
                        case EnemyCue.Idle2: return 0.35f;
                        case EnemyCue.Alert: return v == 0 ? 0.9f : 1.1f;
                        case EnemyCue.WindUp: return 0.45f;
                        case EnemyCue.Strike: return 0.22f;
                        case EnemyCue.Death: return 0.5f;
                        default: return 0.65f;
                    }
                default:
                    switch (cue)
                    {
                        case EnemyCue.Step: return 0.6f;
                        case EnemyCue.Idle: return v == 1 ? 1.9f : (v == 0 ? 1.5f : 1.7f);
                        case EnemyCue.Idle2: return v == 1 ? 0.9f : (v == 0 ? 0.8f : 1.1f);
                        case EnemyCue.WindUp: return 0.5f;
                        case EnemyCue.Strike: return 0.4f;
                        case EnemyCue.Death: return 0.58f;
                        default: return 1.5f;
                    }
            }
        }

        static AudioClip BuildEnemy(HuskKind kind, EnemyCue cue, int v)
        {
            string name = "sfx_enemy_" + kind + "_" + cue + "_" + v;
            // The length is fixed before synthesis. The synth methods render into this buffer, and
            // the render helpers stop at its end.
            var b = new float[Mathf.CeilToInt(EnemyLength(kind, cue, v) * EnemyRate)];
            var n = new Noise(Fnv1a(name));
            // Default enemy drive. The Runner's Alert is raised to 2.2 for heavier saturation.
            float drive = 1.3f;
            switch (kind)
            {
                case HuskKind.Walker: SynthWalker(cue, v, b, n); break;
                case HuskKind.Runner:
                    SynthRunner(cue, v, b, n);
                    if (cue == EnemyCue.Alert) drive = 2.2f;
                    break;
                default: SynthBrute(cue, v, b, n); break;
            }
            return FinishEnemy(name, b, 0.9f, drive);
        }

        /// <summary>
        /// Shared finisher for every 22050 Hz clip. It masters the buffer in place, then creates a
        /// single-channel, non-streamed clip of exactly the buffer length and copies the samples
        /// in.
        /// </summary>
        static AudioClip FinishEnemy(string name, float[] data, float peak, float drive)
        {
            Master(data, peak, drive);
            var clip = AudioClip.Create(name, data.Length, 1, EnemyRate, false);
            clip.SetData(data, 0);
            return clip;
        }

        static void SynthWalker(EnemyCue cue, int v, float[] b, Noise n)
        {
            // Drawn first for every cue, so each walker clip's noise stream starts one value in.
            // Only Step uses it, to place the thud between 0.10 and 0.15 s.
            float r = Rand(n, 0f, 1f);
            switch (cue)
            {
                case EnemyCue.Step:
                {
                    // A boot: filtered noise with a low thud landing a little later.
                    float cut = Rand(n, 900f, 1700f);
                    RenderVoice(b, n, new VoiceSpec { Start = 0f, Dur = 0.24f, Breath = 1f, BrA = cut,
                        BrB = cut * 0.65f, BrQ = 1.2f, Attack = 0.06f, Release = 0.12f, Gain = 0.55f });
                    RenderThud(b, n, 0.1f + 0.05f * r, 95f, 45f, 0.03f, 0.07f, 1f, 260f, 1.5f, 0.05f);
                    break;
                }
                case EnemyCue.Idle:
                {
                    // A groan: the fold falling, formants closing.
                    float f0 = Rand(n, 88f, 110f);
                    // Dur spans the whole buffer, so the groan's length follows the take length
                    // from EnemyLength.
                    RenderVoice(b, n, new VoiceSpec { Start = 0f, Dur = b.Length * EDt, F0A = f0,
                        F0B = f0 * 0.78f, VibRate = 4.5f, VibDepth = 0.03f, Buzz = 0.7f,
                        F1A = 520f, F1B = 400f, F2A = 950f, F2B = 760f, Q = 7f,
                        Breath = 0.25f, BrA = 700f, BrB = 600f, BrQ = 1f,
                        Attack = 0.35f, Release = 0.5f, Gain = 1f });
                    break;
                }
                case EnemyCue.Idle2:
                    // A low, tremoloed whine.
                    RenderVoice(b, n, new VoiceSpec { Start = 0f, Dur = 0.6f, F0A = 70f + 8f * v,
                        F0B = 52f, AmRate = 22f, AmDepth = 0.6f, Buzz = 0.8f,
                        F1A = 400f, F1B = 300f, F2A = 700f, F2B = 600f, Q = 6f,
                        Attack = 0.05f, Release = 0.25f, Gain = 1f });
                    break;
                case EnemyCue.WindUp:
                    // A rising growl: vibrato, tremor, formants and breath opening up.
                {
                    float f0 = Rand(n, 110f, 130f);
                    // Pitch more than doubles, by a factor of 2.2, in 0.45 s while the gain rises
                    // to 2.5 times. With only a 0.03 s release, it ends abruptly at the end of the
                    // 0.45 s buffer.
                    RenderVoice(b, n, new VoiceSpec { Start = 0f, Dur = 0.45f, F0A = f0, F0B = f0 * 2.2f,
                        VibRate = 7f, VibDepth = 0.05f, AmRate = 30f, AmDepth = 0.4f, Buzz = 1f,
                        F1A = 450f, F1B = 750f, F2A = 900f, F2B = 1500f, Q = 6f,
                        Breath = 0.6f, BrA = 500f, BrB = 2800f, BrQ = 1f,
                        Attack = 0.04f, Release = 0.03f, RiseTo = 2.5f, Gain = 1f });
                    break;
                }
                case EnemyCue.Strike:
                    // An attack: a breath gust (pitchless) with a body thump under it.
                    RenderVoice(b, n, new VoiceSpec { Start = 0f, Dur = 0.2f, Breath = 1f, BrA = 600f, BrB = 1800f,
                        BrQ = 0.8f, Attack = 0.03f, Release = 0.1f, Gain = 0.7f });
                    RenderThud(b, n, 0.1f, 120f, 50f, 0.04f, 0.09f, 1.1f, 300f, 1.4f, 0.06f);
                    break;
                case EnemyCue.Death:
                {
                    // A pained cry falling, then the body landing.
                    float f0 = Rand(n, 160f, 185f);
                    // The cry lasts 0.45 s, and the thud starts at 0.38 s, overlapping the cry's
                    // release, inside a 0.55 s buffer.
                    RenderVoice(b, n, new VoiceSpec { Start = 0f, Dur = 0.45f, F0A = f0, F0B = 60f, VibRate = 5f,
                        VibDepth = 0.05f, Buzz = 0.8f, F1A = 600f, F1B = 300f, F2A = 1000f, F2B = 500f, Q = 6f,
                        Breath = 0.3f, BrA = 900f, BrB = 500f, BrQ = 1f, Attack = 0.02f, Release = 0.3f, Gain = 1f });
                    RenderThud(b, n, 0.38f, 90f, 45f, 0.04f, 0.08f, 0.6f, 250f, 1f, 0.06f);
                    break;
                }
                default:
                {
                    // A slow rising moan over a muddy rumble and a few short crackles.
                    float c = Rand(n, 58f, 66f);
                    // Three layers for the remaining cues: a moan gliding up by a factor of 1.6
                    // from 0.1 s, a low noise bed chopped at 14 Hz, and six short crackles at
                    // random starts within the first second.
                    RenderVoice(b, n, new VoiceSpec { Start = 0.1f, Dur = 1.1f, F0A = c, F0B = c * 1.6f,
                        VibRate = 3.5f, VibDepth = 0.04f, Buzz = 0.8f, F1A = 380f, F1B = 560f,
                        F2A = 650f, F2B = 920f, Q = 6f, Breath = 0.2f, BrA = 400f, BrB = 500f, BrQ = 1f,
                        Attack = 0.45f, Release = 0.4f, Gain = 1f });
                    RenderVoice(b, n, new VoiceSpec { Start = 0f, Dur = 1.1f, Breath = 1f, BrA = 220f,
                        BrB = 150f, BrQ = 0.8f, AmRate = 14f, AmDepth = 0.8f, Attack = 0.1f, Release = 0.5f,
                        Gain = 0.9f });
                    for (int k = 0; k < 6; k++)
                    {
                        float hz = Rand(n, 350f, 1000f);
                        RenderVoice(b, n, new VoiceSpec { Start = Rand(n, 0f, 1f), Dur = 0.06f, Breath = 1f,
                            BrA = hz, BrB = hz * 0.7f, BrQ = 1.5f, Attack = 0.001f, Release = 0.03f, Decay = 0.015f,
                            Gain = 0.5f });
                    }
                    break;
                }
            }
        }

        static void SynthRunner(EnemyCue cue, int v, float[] b, Noise n)
        {
            // A higher, brisker voice than the walker's.
            switch (cue)
            {
                case EnemyCue.Step:
                {
                    float cut = Rand(n, 2200f, 3000f);
                    // A very short bright scuff with an extra 12 ms decay, with a thud 3 ms later;
                    // the whole buffer is only 0.12 s.
                    RenderVoice(b, n, new VoiceSpec { Start = 0f, Dur = 0.08f, Breath = 1f, BrA = cut,
                        BrB = cut * 0.7f, BrQ = 0.9f, Attack = 0.001f, Release = 0.03f, Decay = 0.012f, Gain = 1f });
                    RenderThud(b, n, 0.003f, 140f, 90f, 0.03f, 0.03f, 0.6f, 500f, 0.4f, 0.02f);
                    break;
                }
                case EnemyCue.Idle:
                    // Two exhales, the second one voiced.
                    RenderVoice(b, n, new VoiceSpec { Start = 0f, Dur = 0.3f, Breath = 1f, BrA = 2600f,
                        BrB = 3400f, BrQ = 0.9f, Attack = 0.15f, Release = 0.12f, Gain = 0.7f });
                    {
                        // The second exhale's onset moves later per take: 0.36, 0.41 or 0.46 s.
                        // Its Dur runs to the buffer's end; for example, take 0 in a 0.7 s clip
                        // lasts 0.34 s.
                        float at = 0.36f + 0.05f * v;
                        RenderVoice(b, n, new VoiceSpec { Start = at, Dur = b.Length * EDt - at, Breath = 1f,
                            BrA = 2900f, BrB = 2200f, BrQ = 0.9f, Attack = 0.05f, Release = 0.25f, Gain = 0.9f });
                        RenderVoice(b, n, new VoiceSpec { Start = at, Dur = b.Length * EDt - at, F0A = 150f,
                            F0B = 120f, Buzz = 1f, AmRate = 25f, AmDepth = 0.8f, F1A = 700f, F1B = 650f, F2A = 1700f,
                            F2B = 1500f, Q = 5f, Attack = 0.05f, Release = 0.2f, Gain = 0.3f });
                    }
                    break;
                case EnemyCue.Idle2:
                    // Held breath: an indrawn wash on a soft fold.
                    RenderVoice(b, n, new VoiceSpec { Start = 0f, Dur = 0.3f, Breath = 1f, BrA = 2800f, BrB = 2200f,
                        BrQ = 0.9f, Attack = 0.02f, Release = 0.2f, Gain = 0.8f });
                    // A quiet voiced layer at 0.25 gain sits under the indrawn breath. Both last
                    // 0.3 s inside a 0.35 s buffer.
                    RenderVoice(b, n, new VoiceSpec { Start = 0f, Dur = 0.3f, F0A = 180f, F0B = 140f, Buzz = 1f,
                        F1A = 700f, F1B = 600f, F2A = 1600f, F2B = 1400f, Q = 5f, Attack = 0.02f, Release = 0.2f,
                        Gain = 0.25f });
                    break;
                case EnemyCue.Alert:
                {
                    // A rising whine, two slightly detuned takes.
                    float f0 = v == 0 ? 650f : 800f, f1 = v == 0 ? 1900f : 2100f;
                    for (int k = 0; k < 2; k++)
                    {
                        // The second layer is 1.3 percent sharp and has no breath, so the two
                        // layers beat against each other.
                        float det = k == 0 ? 1f : 1.013f;
                        RenderVoice(b, n, new VoiceSpec { Start = 0f, Dur = b.Length * EDt,
                            F0A = f0 * det, F0B = f1 * det, VibRate = 11f, VibDepth = 0.04f, AmRate = 38f,
                            AmDepth = 0.35f, Buzz = 1f, F1A = 1100f, F1B = 2000f, F2A = 2600f, F2B = 3200f, Q = 5f,
                            Breath = k == 0 ? 0.35f : 0f, BrA = 3500f, BrB = 3800f, BrQ = 0.7f, Attack = 0.06f,
                            Release = 0.3f, Gain = 1f });
                    }
                    break;
                }
                case EnemyCue.WindUp:
                    // A rising howl: vibrato, fast tremor, formants and breath opening.
                    RenderVoice(b, n, new VoiceSpec { Start = 0f, Dur = 0.45f, F0A = 260f, F0B = 520f, VibRate = 9f,
                        VibDepth = 0.04f, AmRate = 40f, AmDepth = 0.5f, Buzz = 1f, F1A = 800f, F1B = 1400f, F2A = 1700f,
                        F2B = 2600f, Q = 5f, Breath = 0.8f, BrA = 1500f, BrB = 4500f, BrQ = 0.8f,
                        Attack = 0.03f, Release = 0.03f, RiseTo = 2.2f, Gain = 1f });
                    break;
                case EnemyCue.Strike:
                    // A breath gust whose band rises from 1500 to 3500 Hz, followed by a thud at
                    // 80 ms.
                    RenderVoice(b, n, new VoiceSpec { Start = 0f, Dur = 0.15f, Breath = 1f, BrA = 1500f, BrB = 3500f,
                        BrQ = 0.8f, Attack = 0.02f, Release = 0.08f, Gain = 0.8f });
                    RenderThud(b, n, 0.08f, 150f, 70f, 0.03f, 0.05f, 0.9f, 400f, 0.8f, 0.04f);
                    break;
                case EnemyCue.Death:
                    // A cut-short yelp falling to a whimper.
                    RenderVoice(b, n, new VoiceSpec { Start = 0f, Dur = 0.42f, F0A = 700f, F0B = 180f, VibRate = 10f,
                        VibDepth = 0.05f, Buzz = 1f, F1A = 1400f, F1B = 700f, F2A = 2800f, F2B = 1600f, Q = 5f,
                        Breath = 0.5f, BrA = 3000f, BrB = 1500f, BrQ = 0.8f, Attack = 0.01f, Release = 0.2f, Gain = 1f });
                    break;
                default:
                {
                    // A flare of breath, then a rising yip.
                    float f0 = v == 0 ? 500f : 620f;
                    RenderVoice(b, n, new VoiceSpec { Start = 0f, Dur = 0.55f, Breath = 1f, BrA = 1200f, BrB = 6000f,
                        BrQ = 0.9f, Attack = 0.05f, Release = 0.2f, Gain = 0.8f });
                    RenderVoice(b, n, new VoiceSpec { Start = 0.08f, Dur = 0.45f, F0A = f0, F0B = f0 * 3.2f,
                        VibRate = 12f, VibDepth = 0.03f, Buzz = 1f, F1A = 1200f, F1B = 2200f, F2A = 2800f, F2B = 3300f,
                        Q = 5f, Attack = 0.05f, Release = 0.15f, Gain = 0.6f });
                    break;
                }
            }
        }

        static void SynthBrute(EnemyCue cue, int v, float[] b, Noise n)
        {
            switch (cue)
            {
                case EnemyCue.Step:
                {
                    // A heavy ground-stamp under a low exhale.
                    RenderThud(b, n, 0f, 85f, 38f, 0.05f, 0.16f, 1.3f, 200f, 2f, 0.3f);
                    // The exhale is noise band-passed from 70 down to 50 Hz at gain 1.5, so it
                    // reads as a rumble under the stamp. A 0.08 s scuff follows at 10 ms.
                    RenderVoice(b, n, new VoiceSpec { Start = 0f, Dur = 0.58f, Breath = 1f, BrA = 70f, BrB = 50f,
                        BrQ = 0.7f, Attack = 0.02f, Release = 0.3f, Gain = 1.5f });
                    RenderVoice(b, n, new VoiceSpec { Start = 0.01f, Dur = 0.08f, Breath = 1f, BrA = 800f, BrB = 500f,
                        BrQ = 1f, Attack = 0.002f, Release = 0.04f, Decay = 0.03f, Gain = 0.3f });
                    break;
                }
                case EnemyCue.Idle:
                {
                    // A slow groan, staggering in amplitude, formants rising.
                    float f0 = Rand(n, 48f, 62f);
                    RenderVoice(b, n, new VoiceSpec { Start = 0f, Dur = b.Length * EDt, F0A = f0,
                        F0B = f0 * 0.85f, VibRate = 3f, VibDepth = 0.06f, AmRate = 26f, AmDepth = 0.65f, Buzz = 1f,
                        F1A = 280f, F1B = 350f, F2A = 520f, F2B = 650f, Q = 4f,
                        Breath = 0.3f, BrA = 400f, BrB = 300f, BrQ = 0.7f, Attack = 0.25f, Release = 0.5f, Gain = 1f });
                    break;
                }
                case EnemyCue.Idle2:
                    // Takes 0 and 1 are clicks and take 2 is exhales. Since Idle2 has three takes,
                    // one in three is the breathing variant.
                    if (v < 2)
                    {
                    // A rain of clicks over a soft thud, no voice.
                    float t = 0f;
                    for (int k = 0; k < 5; k++)
                    {
                        RenderClink(b, n, t, Rand(n, 1500f, 3000f), 0.09f, Rand(n, 0.5f, 1f));
                        // Clicks are spaced 0.07 to 0.17 s apart, so the fifth starts between 0.28
                        // and 0.68 s.
                        t += Rand(n, 0.07f, 0.17f);
                    }
                    RenderThud(b, n, 0f, 100f, 60f, 0.03f, 0.05f, 0.7f, 300f, 0.5f, 0.04f);
                    }
                    else
                    {
                    // Two tired exhales.
                    for (int k = 0; k < 2; k++)
                    {
                        // Exhales start at 0.05 and 0.55 s and end by 1.0 s, inside take 2's 1.1 s
                        // buffer.
                        float at = 0.05f + k * 0.5f;
                        RenderVoice(b, n, new VoiceSpec { Start = at, Dur = 0.45f, Breath = 1f, BrA = 350f, BrB = 450f,
                            BrQ = 0.6f, Attack = 0.18f, Release = 0.22f, Gain = 1f });
                        RenderVoice(b, n, new VoiceSpec { Start = at, Dur = 0.45f, F0A = 60f, F0B = 52f, Buzz = 1f,
                            F1A = 300f, F1B = 300f, F2A = 600f, F2B = 600f, Q = 4f,
                            Attack = 0.18f, Release = 0.22f, Gain = 0.4f });
                    }
                    }
                    break;
                case EnemyCue.WindUp:
                    // A gathering roar: low fold, tremor, rising formants, breath opening.
                    RenderVoice(b, n, new VoiceSpec { Start = 0f, Dur = 0.5f, F0A = 55f, F0B = 130f, AmRate = 24f,
                        AmDepth = 0.5f, Buzz = 1f, VibRate = 6f, VibDepth = 0.04f, F1A = 350f, F1B = 700f,
                        F2A = 700f, F2B = 1200f, Q = 4f, Breath = 0.8f, BrA = 300f, BrB = 1600f, BrQ = 0.8f,
                        Attack = 0.06f, Release = 0.03f, RiseTo = 3f, Gain = 1f });
                    break;
                case EnemyCue.Strike:
                    // The thud starts 20 ms in, under a 0.25 s noise gust and a short bright scuff
                    // at 30 ms.
                    RenderThud(b, n, 0.02f, 100f, 35f, 0.06f, 0.2f, 1.5f, 220f, 2f, 0.2f);
                    RenderVoice(b, n, new VoiceSpec { Start = 0f, Dur = 0.25f, Breath = 1f, BrA = 400f, BrB = 200f,
                        BrQ = 0.7f, Attack = 0.03f, Release = 0.15f, Gain = 0.9f });
                    RenderVoice(b, n, new VoiceSpec { Start = 0.03f, Dur = 0.1f, Breath = 1f, BrA = 1200f,
                        BrB = 700f, BrQ = 1f, Attack = 0.002f, Release = 0.05f, Decay = 0.03f, Gain = 0.4f });
                    break;
                case EnemyCue.Death:
                    RenderVoice(b, n, new VoiceSpec { Start = 0f, Dur = 0.5f, F0A = 100f, F0B = 38f, AmRate = 20f,
                        AmDepth = 0.5f, Buzz = 1f, VibRate = 5f, VibDepth = 0.04f, F1A = 500f, F1B = 250f,
                        F2A = 900f, F2B = 500f, Q = 4f, Breath = 0.3f, BrA = 400f, BrB = 250f, BrQ = 0.7f,
                        Attack = 0.02f, Release = 0.3f, Gain = 1f });
                    RenderThud(b, n, 0.4f, 70f, 32f, 0.05f, 0.12f, 1.2f, 200f, 1.5f, 0.1f);
                    break;
                default:
                {
                    // Remaining cues: a heavy thud and a low rumble, then three clinks of falling
                    // gain whose pitch rises by 250 Hz per take.
                    RenderThud(b, n, 0f, 70f, 28f, 0.1f, 0.35f, 1.5f, 180f, 2.2f, 0.5f);
                    RenderVoice(b, n, new VoiceSpec { Start = 0f, Dur = 1.4f, Breath = 1f, BrA = 60f, BrB = 45f,
                        BrQ = 0.7f, AmRate = 9f, AmDepth = 0.4f, Attack = 0.08f, Release = 0.6f,
                        Gain = 1.2f });
                    float t = 0.05f;
                    for (int k = 0; k < 3; k++)
                    {
                        RenderClink(b, n, t, Rand(n, 1800f, 2600f) + v * 250f, 0.12f, 0.6f - k * 0.12f);
                        t += Rand(n, 0.15f, 0.2f);
                    }
                    break;
                }
            }
        }

        // --- Gunshots ------------------------------------------------------------

        /// <summary>
        /// The parameters of one weapon's report: click, crack, thump, tail,
        /// optional mechanical ring and echoes.
        /// </summary>
        struct GunVoice
        {
            /// <summary>
            /// Length is the buffer length in seconds; Peak and Drive are passed to Master.
            /// </summary>
            public float Length, Peak, Drive;

            // The initial click.
            public float ClickDecay, ClickGain;

            // The crack: band-passed noise.
            public float CrackLow, CrackHigh, CrackGain, CrackDecay;

            // The thump: a low tone sweeping down.
            public float ThumpBase, ThumpSweep, ThumpSweepTime, ThumpDecay, ThumpGain;

            // The tail: low-passed noise that darkens as it decays.
            public float TailHigh, TailLow, TailTime, TailDecay, TailGain;

            // Mechanical ring after the shot (0 = none).
            public float MechFreq, MechGain, MechDecay, MechDelay;

            // Darkening repeats.
            public int Echoes;
            /// <summary>
            /// EchoDelay is the spacing in seconds and EchoGain the compounded gain per repeat.
            /// EchoCutoff is the low-pass cutoff of the first repeat, divided by the repeat number
            /// for later ones.
            /// </summary>
            public float EchoDelay, EchoGain, EchoCutoff;
        }

        /// <summary>
        /// Keyed by viewmodel id. Unknown ids are never stored; they fall back to the generic
        /// Gunshot each time.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<string, AudioClip> GunshotClips
            = new System.Collections.Generic.Dictionary<string, AudioClip>(8);

        static bool TryGetVoice(string id, out GunVoice v)
        {
            // Starts from a default voice, and each case overrides only what differs; the rifle,
            // for instance, is the defaults with a longer buffer and three echoes. MechGain stays
            // zero by default, so only the cases that set it get a mechanical ring.
            v = new GunVoice { Length = 0.5f, Peak = 0.85f, Drive = 1.6f, ClickDecay = 0.0016f, ClickGain = 1f,
                CrackLow = 1500f, CrackHigh = 4500f, CrackGain = 2.2f, CrackDecay = 0.012f,
                ThumpBase = 58f, ThumpSweep = 140f, ThumpSweepTime = 0.014f, ThumpDecay = 0.045f, ThumpGain = 0.9f,
                TailHigh = 6000f, TailLow = 500f, TailTime = 0.03f, TailDecay = 0.075f, TailGain = 1.1f,
                Echoes = 2, EchoDelay = 0.085f, EchoGain = 0.28f, EchoCutoff = 2200f };
            switch (id)
            {
                case "pistol":
                    v.Length = 0.4f; v.ClickDecay = 0.0011f; v.ClickGain = 1.3f;
                    v.CrackLow = 2200f; v.CrackHigh = 6500f; v.CrackGain = 2.8f; v.CrackDecay = 0.007f;
                    v.ThumpBase = 95f; v.ThumpSweep = 190f; v.ThumpSweepTime = 0.008f; v.ThumpDecay = 0.025f; v.ThumpGain = 0.55f;
                    v.TailHigh = 7500f; v.TailLow = 900f; v.TailTime = 0.018f; v.TailDecay = 0.045f; v.TailGain = 0.75f;
                    v.MechFreq = 3300f; v.MechGain = 0.22f; v.MechDecay = 0.008f; v.MechDelay = 0.032f;
                    v.Echoes = 2; v.EchoDelay = 0.07f; v.EchoGain = 0.22f;
                    return true;
                case "rifle":
                    v.Length = 0.6f;
                    v.Echoes = 3; v.EchoDelay = 0.095f; v.EchoGain = 0.3f;
                    return true;
                case "smg":
                    v.Length = 0.24f; v.ClickDecay = 0.001f;
                    v.CrackLow = 2600f; v.CrackHigh = 7200f; v.CrackGain = 2f; v.CrackDecay = 0.005f;
                    v.ThumpBase = 115f; v.ThumpSweep = 120f; v.ThumpSweepTime = 0.006f; v.ThumpDecay = 0.018f; v.ThumpGain = 0.5f;
                    v.TailHigh = 6500f; v.TailLow = 1200f; v.TailTime = 0.012f; v.TailDecay = 0.032f; v.TailGain = 0.7f;
                    v.Echoes = 0; v.Drive = 1.8f;
                    return true;
                case "burst":
                    v.Length = 0.42f;
                    v.CrackLow = 1800f; v.CrackHigh = 5200f; v.CrackDecay = 0.009f;
                    v.ThumpBase = 72f; v.ThumpSweep = 160f; v.ThumpDecay = 0.035f;
                    v.TailDecay = 0.058f;
                    v.Echoes = 2; v.EchoDelay = 0.08f; v.EchoGain = 0.22f;
                    return true;
                case "sniper":
                    v.Length = 1.7f; v.Drive = 2.3f; v.ClickDecay = 0.0022f; v.ClickGain = 1.2f;
                    v.CrackLow = 1000f; v.CrackHigh = 5200f; v.CrackGain = 3.2f; v.CrackDecay = 0.02f;
                    v.ThumpBase = 38f; v.ThumpSweep = 170f; v.ThumpSweepTime = 0.03f; v.ThumpDecay = 0.13f; v.ThumpGain = 1.5f;
                    v.TailHigh = 5200f; v.TailLow = 260f; v.TailTime = 0.07f; v.TailDecay = 0.24f; v.TailGain = 1.4f;
                    v.MechFreq = 0f;
                    v.Echoes = 5; v.EchoDelay = 0.17f; v.EchoGain = 0.5f; v.EchoCutoff = 1400f;
                    return true;
                case "shotgun":
                    v.Length = 0.95f; v.Drive = 2.1f;
                    v.CrackLow = 700f; v.CrackHigh = 3200f; v.CrackGain = 2.2f; v.CrackDecay = 0.02f;
                    v.ThumpBase = 44f; v.ThumpSweep = 115f; v.ThumpSweepTime = 0.025f; v.ThumpDecay = 0.1f; v.ThumpGain = 1.7f;
                    v.TailHigh = 4200f; v.TailLow = 240f; v.TailTime = 0.05f; v.TailDecay = 0.15f; v.TailGain = 1.6f;
                    v.Echoes = 3; v.EchoDelay = 0.12f; v.EchoGain = 0.4f; v.EchoCutoff = 1600f;
                    return true;
                case "revolver":
                    v.Length = 0.95f; v.Drive = 1.9f;
                    v.CrackLow = 1200f; v.CrackHigh = 4800f; v.CrackGain = 2.9f; v.CrackDecay = 0.014f;
                    v.ThumpBase = 54f; v.ThumpSweep = 175f; v.ThumpSweepTime = 0.018f; v.ThumpDecay = 0.075f; v.ThumpGain = 1.25f;
                    v.TailHigh = 5600f; v.TailLow = 380f; v.TailTime = 0.04f; v.TailDecay = 0.12f; v.TailGain = 1.15f;
                    v.Echoes = 3; v.EchoDelay = 0.13f; v.EchoGain = 0.4f; v.EchoCutoff = 1800f;
                    return true;
                case "nickel":
                    v.Length = 0.55f; v.Drive = 1.7f; v.ClickGain = 1.2f;
                    v.CrackLow = 1900f; v.CrackHigh = 6200f; v.CrackGain = 2.7f; v.CrackDecay = 0.009f;
                    v.ThumpBase = 82f; v.ThumpSweep = 180f; v.ThumpSweepTime = 0.012f; v.ThumpDecay = 0.04f; v.ThumpGain = 0.8f;
                    v.TailHigh = 6800f; v.TailLow = 600f; v.TailTime = 0.025f; v.TailDecay = 0.07f; v.TailGain = 0.9f;
                    v.Echoes = 2; v.EchoDelay = 0.1f; v.EchoGain = 0.3f;
                    return true;
                case "volley":
                    v.Length = 0.36f; v.ClickDecay = 0.001f; v.ClickGain = 1.3f;
                    v.CrackLow = 2500f; v.CrackHigh = 7000f; v.CrackGain = 2.8f; v.CrackDecay = 0.006f;
                    v.ThumpBase = 105f; v.ThumpSweep = 180f; v.ThumpSweepTime = 0.007f; v.ThumpDecay = 0.022f; v.ThumpGain = 0.5f;
                    v.TailHigh = 8000f; v.TailLow = 1000f; v.TailTime = 0.016f; v.TailDecay = 0.04f; v.TailGain = 0.7f;
                    v.MechFreq = 3600f; v.MechGain = 0.2f; v.MechDecay = 0.007f; v.MechDelay = 0.028f;
                    v.Echoes = 1; v.EchoDelay = 0.06f; v.EchoGain = 0.2f;
                    return true;
                case "stinger":
                    v.Length = 0.22f; v.ClickDecay = 0.0009f;
                    v.CrackLow = 2800f; v.CrackHigh = 7600f; v.CrackGain = 2f; v.CrackDecay = 0.0045f;
                    v.ThumpBase = 130f; v.ThumpSweep = 110f; v.ThumpSweepTime = 0.005f; v.ThumpDecay = 0.015f; v.ThumpGain = 0.42f;
                    v.TailHigh = 7000f; v.TailLow = 1400f; v.TailTime = 0.01f; v.TailDecay = 0.028f; v.TailGain = 0.6f;
                    v.Echoes = 0; v.Drive = 1.8f;
                    return true;
                // Any other id, null included, reports no voice and leaves v at the defaults.
                default:
                    return false;
            }
        }

        static AudioClip BuildVoice(string clipName, GunVoice v)
        {
            // Length is rounded up at 44.1 kHz, about 74970 samples for the sniper's 1.7 s.
            int len = Mathf.CeilToInt(v.Length * SampleRate);
            var b = new float[len];
            // All layers read the same noise sample at each step, drawn once per sample.
            var n = new Noise(Fnv1a(clipName));
            var tailLp = new OnePole();
            var crackLo = new OnePole();
            var crackHi = new OnePole();
            float thumpPhase = 0f, mechPhase = 0f;

            for (int i = 0; i < len; i++)
            {
                float t = i / (float)SampleRate;
                float noise = n.Next();

                // Click, then the crack as a broad band-pass.
                float click = noise * v.ClickGain * Mathf.Exp(-t / v.ClickDecay);
                // A low-pass at CrackHigh minus a low-pass at CrackLow leaves roughly the band
                // between them, 1500 to 4500 Hz for the defaults, decaying with the crack's time
                // constant.
                float crack = (crackHi.LowPass(noise, v.CrackHigh) - crackLo.LowPass(noise, v.CrackLow))
                    * v.CrackGain * Mathf.Exp(-t / v.CrackDecay);

                // The thump: a tone sweeping down to its base.
                float thumpFreq = v.ThumpBase + v.ThumpSweep * Mathf.Exp(-t / v.ThumpSweepTime);
                // The phase is accumulated rather than computed from t, so the falling frequency
                // sweeps without jumps. With the defaults it starts at 58 + 140 = 198 Hz and
                // settles toward 58 Hz.
                thumpPhase += 2f * Mathf.PI * thumpFreq / SampleRate;
                float thump = Mathf.Sin(thumpPhase) * Mathf.Exp(-t / v.ThumpDecay) * v.ThumpGain;

                // The tail: filtered noise that darkens as it decays.
                float tailCut = v.TailLow + (v.TailHigh - v.TailLow) * Mathf.Exp(-t / v.TailTime);
                // The cutoff glides from TailHigh at the shot down to TailLow. With the defaults
                // it is 6000 Hz at the start and about 2520 Hz after 30 ms.
                float tail = tailLp.LowPass(noise, tailCut) * Mathf.Exp(-t / v.TailDecay) * v.TailGain;

                // The mechanical ring after the delay.
                float mech = 0f;
                // The ring's phase only advances after MechDelay, so it starts from zero at that
                // moment. Its decay is counted from the delay, not from the shot.
                if (v.MechGain > 0f && t >= v.MechDelay)
                {
                    float age = t - v.MechDelay;
                    mechPhase += 2f * Mathf.PI * v.MechFreq / SampleRate;
                    mech = (Mathf.Sin(mechPhase) * 0.6f + noise * 0.4f) * v.MechGain * Mathf.Exp(-age / v.MechDecay);
                }
                b[i] = click + crack + thump + tail + mech;
            }

            // Echoes are added before mastering, so they go through the same saturation and
            // normalization as the dry shot.
            AddEchoes(b, v.Echoes, v.EchoDelay, v.EchoGain, v.EchoCutoff);
            Master(b, v.Peak, v.Drive);
            var clip = AudioClip.Create(clipName, len, 1, SampleRate, false);
            clip.SetData(b, 0);
            return clip;
        }

        static void AddEchoes(float[] b, int count, float delay, float gain, float cutoff)
        {
            // Returns early when the count or the gain is zero or less, as for the smg and
            // stinger.
            if (count <= 0 || gain <= 0f) return;
            // Each echo is the dry shot low-passed further, delayed and quieter.
            float[] wet = (float[])b.Clone();
            // Delay in samples, at least one; for example, the shotgun's 0.12 s gives 5292.
            int d = Mathf.Max(1, Mathf.RoundToInt(delay * SampleRate));
            float g = 1f;
            for (int e = 1; e <= count; e++)
            {
                var reverb = new OnePole();
                // Each pass uses a fresh filter at cutoff/e over the already filtered copy, so the
                // filtering stacks up. With the shotgun's 1600 Hz the passes run at 1600, 800 and
                // about 533 Hz. Echoes are read from this copy rather than from b, so they never
                // feed back into each other.
                for (int i = 0; i < wet.Length; i++) wet[i] = reverb.LowPass(wet[i], cutoff / e);
                // Gain compounds per echo: 0.4, 0.16 and 0.064 for the shotgun's three.
                g *= gain;

                // Every other repeat comes back a fifth of the delay late, so the
                // echoes do not fall on an even comb.
                int delayed = d * e + (e % 2 == 0 ? d / 5 : 0);
                // Shotgun offsets: echo 1 at 5292 samples, echo 2 at 10584 + 1058 = 11642, and
                // echo 3 at 15876. Samples before an echo's offset get nothing from it.
                for (int i = delayed; i < b.Length; i++) b[i] += wet[i - delayed] * g;
            }
        }

        /// <summary>
        /// Returns the clip for a weapon id. Null, empty and unknown ids get the generic Gunshot;
        /// known ids are built once and cached. The clip name, sfx_gun_ plus the id, also seeds the
        /// noise.
        /// </summary>
        public static AudioClip GunshotFor(string viewmodelId)
        {
            if (string.IsNullOrEmpty(viewmodelId)) return Gunshot;
            if (GunshotClips.TryGetValue(viewmodelId, out AudioClip clip) && clip != null) return clip;
            if (!TryGetVoice(viewmodelId, out GunVoice voice)) return Gunshot;
            clip = BuildVoice("sfx_gun_" + viewmodelId, voice);
            GunshotClips[viewmodelId] = clip;
            return clip;
        }

        /// <summary>
        /// Returns a volume factor per weapon id, with 1 for any id not listed, null included. The
        /// factor is only returned; nothing here applies it to the clip.
        /// </summary>
        public static float GunshotLoudness(string viewmodelId)
        {
            switch (viewmodelId)
            {
                case "smg":
                    return 0.75f;
                case "pistol":
                    return 0.85f;
                case "sniper":
                return 1.25f;
                case "shotgun":
                    return 1.15f;
                case "revolver":
                    return 1.1f;
                case "nickel":
                    return 0.8f;
                case "volley":
                    return 0.85f;
                case "stinger":
                    return 0.8f;
                default:
                    return 1f;
            }
        }

        public static AudioClip Foley(FoleyCue cue)
        {
            // Cached per cue. A clip destroyed elsewhere reads as null and is rebuilt.
            if (FoleyClips.TryGetValue(cue, out AudioClip clip) && clip != null) return clip;
            clip = BuildFoley(cue);
            FoleyClips[cue] = clip;
            return clip;
        }

        /// <summary>
        /// Builds every weapon's report and every foley cue ahead of use.
        /// </summary>
        public static void WarmupWeapons()
        {
            // These ten ids are exactly the cases TryGetVoice knows. An id added there must also
            // be added here to be prebuilt.
            foreach (string id in new[] { "pistol", "rifle", "smg", "burst", "sniper", "shotgun", "revolver", "nickel", "volley", "stinger" })
                GunshotFor(id);
            // Casts each value 0..13 to FoleyCue, so every cue in that range is built.
            for (int c = 0; c < FoleyCueCount; c++)
                Foley((FoleyCue)c);
        }

        static AudioClip BuildFoley(FoleyCue cue)
        {
            // Each cue chooses its noise transients and ring frequencies, and may override the
            // shared ring decay, ring gain, length and peak.
            Transient[] hits;
            float[] rings;
            // Defaults for any cue that does not override them: 25 ms ring decay, 0.35 ring gain,
            // 0.25 s length and 0.7 peak.
            float ringDecay = 0.025f, ringGain = 0.35f, seconds = 0.25f, peak = 0.7f;
            switch (cue)
            {
                case FoleyCue.Draw:
                    hits = new[] { new Transient(0f, 0.45f, 300f, 2200f, 0.06f), new Transient(0.08f, 0.7f, 1500f, 6000f, 0.004f) };
                    rings = new[] { 2500f };
                    seconds = 0.22f; peak = 0.5f;
                    break;
                case FoleyCue.MagOut:
                    hits = new[] { new Transient(0f, 1f, 1500f, 6000f, 0.004f), new Transient(0.012f, 0.45f, 800f, 3000f, 0.03f) };
                    rings = new[] { 2100f, 3400f };
                    ringDecay = 0.02f;
                    break;
                case FoleyCue.MagIn:
                    hits = new[] { new Transient(0f, 1f, 800f, 5000f, 0.005f), new Transient(0.014f, 0.75f, 2000f, 8000f, 0.003f) };
                    rings = new[] { 1800f, 2900f, 4700f };
                    ringDecay = 0.03f; ringGain = 0.45f; peak = 0.8f;
                    break;
                case FoleyCue.Rack:
                    hits = new[] { new Transient(0f, 0.8f, 1200f, 6000f, 0.004f), new Transient(0.075f, 1f, 1500f, 7000f, 0.005f) };
                    rings = new[] { 2600f, 4100f };
                    seconds = 0.3f;
                    break;
                case FoleyCue.BoltUp:
                    hits = new[] { new Transient(0f, 0.7f, 1500f, 5000f, 0.004f) };
                    rings = new[] { 3000f };
                    seconds = 0.12f;
                    break;
                case FoleyCue.BoltBack:
                    hits = new[] { new Transient(0f, 0.6f, 600f, 3000f, 0.04f), new Transient(0.05f, 0.9f, 1500f, 6000f, 0.004f) };
                    rings = new[] { 2400f, 3700f };
                    seconds = 0.2f;
                    break;
                case FoleyCue.BoltForward:
                    hits = new[] { new Transient(0f, 0.55f, 600f, 3000f, 0.03f), new Transient(0.045f, 1f, 1200f, 6000f, 0.005f) };
                    rings = new[] { 2000f, 3300f };
                    seconds = 0.2f;
                    break;
                case FoleyCue.PumpBack:
                    hits = new[] { new Transient(0f, 0.9f, 500f, 2500f, 0.05f), new Transient(0.06f, 1f, 800f, 4000f, 0.006f) };
                    rings = new[] { 1400f, 2300f };
                    ringDecay = 0.04f; seconds = 0.28f; peak = 0.85f;
                    break;
                case FoleyCue.PumpForward:
                    hits = new[] { new Transient(0f, 0.8f, 500f, 2500f, 0.04f), new Transient(0.05f, 1.1f, 800f, 4500f, 0.006f) };
                    rings = new[] { 1300f, 2200f };
                    ringDecay = 0.04f; seconds = 0.28f; peak = 0.85f;
                    break;
                case FoleyCue.ShellIn:
                    hits = new[] { new Transient(0f, 0.8f, 700f, 3500f, 0.006f), new Transient(0.02f, 0.5f, 400f, 1500f, 0.02f) };
                    rings = new[] { 1600f };
                    ringDecay = 0.015f; seconds = 0.15f;
                    break;
                case FoleyCue.CylinderOpen:
                    hits = new[] { new Transient(0f, 0.8f, 1500f, 6000f, 0.004f), new Transient(0.03f, 0.5f, 2000f, 7000f, 0.02f) };
                    rings = new[] { 3200f, 5100f };
                    ringDecay = 0.03f;
                    break;
                case FoleyCue.CylinderClose:
                    hits = new[] { new Transient(0f, 1f, 1200f, 6000f, 0.005f), new Transient(0.016f, 0.5f, 2500f, 8000f, 0.004f) };
                    rings = new[] { 2800f, 4400f };
                    ringDecay = 0.04f; peak = 0.8f;
                    break;
                case FoleyCue.Eject:
                    // Six high ticks of falling gain, spread from 0 to 0.16 s at uneven gaps.
                    hits = new[]
                    {
                        new Transient(0f, 0.5f, 3000f, 9000f, 0.003f), new Transient(0.03f, 0.4f, 3000f, 9000f, 0.003f),
                        new Transient(0.055f, 0.45f, 3000f, 9000f, 0.003f), new Transient(0.09f, 0.35f, 3000f, 9000f, 0.003f),
                        new Transient(0.13f, 0.3f, 3000f, 9000f, 0.003f), new Transient(0.16f, 0.25f, 3000f, 9000f, 0.003f)
                    };
                    rings = new[] { 5200f, 6900f };
                    ringDecay = 0.03f; ringGain = 0.5f; seconds = 0.35f; peak = 0.5f;
                    break;
                default:
                    // Any cue not named gets two bright transients 25 ms apart.
                    hits = new[] { new Transient(0f, 0.7f, 1000f, 5000f, 0.005f), new Transient(0.025f, 0.6f, 1500f, 6000f, 0.005f) };
                    rings = new[] { 2300f, 3600f };
                    break;
            }

            string name = "sfx_foley_" + cue;
            int len = Mathf.CeilToInt(seconds * SampleRate);
            var b = new float[len];
            var n = new Noise(Fnv1a(name));
            // One pair of filters per transient, so each band keeps its own state.
            var lows = new OnePole[hits.Length];
            var highs = new OnePole[hits.Length];
            for (int k = 0; k < hits.Length; k++)
            {
                lows[k] = new OnePole();
                highs[k] = new OnePole();
            }
            var ringPhase = new float[rings.Length];
            for (int i = 0; i < len; i++)
            {
                float t = i / (float)SampleRate;
                float noise = n.Next();
                float s = 0f, excite = 0f;
                for (int k = 0; k < hits.Length; k++)
                {
                    Transient h = hits[k];
                    // Both filters run on every sample, even before the transient's time, so its
                    // band has already settled when it starts.
                    float band = highs[k].LowPass(noise, h.High) - lows[k].LowPass(noise, h.Low);
                    if (t >= h.Time)
                    {
                        float age = t - h.Time;
                        // A 0.5 ms linear ramp removes the step at onset; at 0.25 ms the level is
                        // half.
                        float attack = Mathf.Clamp01(age / 0.0005f);
                        s += band * h.Gain * 3f * attack * Mathf.Exp(-age / h.Decay);
                        // Ring excitation sums every started transient, each decaying on ringDecay
                        // rather than on its own Decay.
                        excite += h.Gain * Mathf.Exp(-age / ringDecay);
                    }
                }
                for (int r = 0; r < rings.Length; r++)
                {
                    ringPhase[r] += 2f * Mathf.PI * rings[r] / SampleRate;
                    // Each ring gets an equal share of ringGain, so adding ring frequencies does
                    // not raise the total ring level.
                    s += Mathf.Sin(ringPhase[r]) * excite * ringGain / rings.Length;
                }
                b[i] = s;
            }
            // Foley always masters with drive 1.4.
            Master(b, peak, 1.4f);
            var clip = AudioClip.Create(name, len, 1, SampleRate, false);
            clip.SetData(b, 0);
            return clip;
        }

        public static AudioClip Gunshot
        {
            // Builds on first access and keeps the clip. Each property passes its own name, length
            // in seconds, peak and drive to Build.
            get { return _gunshot != null ? _gunshot : (_gunshot = Build("sfx_gunshot", 0.32f, 0.85f, 1.6f, SynthGunshot)); }
        }

        public static AudioClip Headshot
        {
            // At 0.55 s this is the longest of the hit cues.
            get { return _headshot != null ? _headshot : (_headshot = Build("sfx_headshot", 0.55f, 0.95f, 1.3f, SynthHeadshot)); }
        }

        public static AudioClip BodyHit
        {
            get { return _bodyHit != null ? _bodyHit : (_bodyHit = Build("sfx_bodyhit", 0.20f, 0.8f, 1.2f, SynthBodyHit)); }
        }

        public static AudioClip KillTick
        {
            // At 0.09 s this is the shortest of the hit cues.
            get { return _killTick != null ? _killTick : (_killTick = Build("sfx_killtick", 0.09f, 0.7f, 1f, SynthKillTick)); }
        }

        public static AudioClip PlayerHurt
        {
            get { return _playerHurt != null ? _playerHurt : (_playerHurt = Build("sfx_playerhurt", 0.30f, 0.9f, 1.8f, SynthPlayerHurt)); }
        }

        public static AudioClip ShieldHit
        {
            get { return _shieldHit != null ? _shieldHit : (_shieldHit = Build("sfx_shieldhit", 0.32f, 0.7f, 1.1f, SynthShieldHit)); }
        }

        /// <summary>
        /// Glass and metal: a short high chord with a slight downward drift,
        /// tremoloed, under a sharp noise flare.
        /// </summary>
        static void SynthShieldHit(float[] b, Noise noise)
        {
            // Four partials, each decaying faster than the one below, with time constants of 90,
            // 75, 60 and 45 ms.
            float[] hz = { 1320f, 1980f, 2770f, 3960f };
            float[] amp = { 1f, 0.7f, 0.42f, 0.25f };
            float[] phase = new float[hz.Length];
            var noiseLp = new OnePole();
            for (int i = 0; i < b.Length; i++)
            {
                float t = i / (float)SampleRate;
                // A 34 Hz tremolo swings the tone between 0.3 and 1.0 of its level.
                float ring = 0.65f + 0.35f * Mathf.Sin(2f * Mathf.PI * 34f * t);
                float tone = 0f;
                for (int k = 0; k < hz.Length; k++)
                {
                    // Pitch starts 4 percent sharp and settles with a 20 ms time constant, the
                    // same for every partial.
                    float drift = 1f + 0.04f * Mathf.Exp(-t / 0.02f);
                    phase[k] += 2f * Mathf.PI * hz[k] * drift / SampleRate;
                    tone += Mathf.Sin(phase[k]) * amp[k] * Mathf.Exp(-t / (0.09f - k * 0.015f));
                }
                float attack = Mathf.Clamp01(t / 0.001f);
                // Noise minus its 3 kHz low-pass leaves the part above 3 kHz. Each sample draws
                // twice from the stream, once for each term.
                float flare = (noise.Next() - noiseLp.LowPass(noise.Next(), 3000f))
                    * Mathf.Exp(-t / 0.01f) * 0.5f;
                // The whole cue ramps in over 1 ms.
                b[i] = (tone * ring * 0.6f + flare) * attack;
            }
        }

        /// <summary>Builds the common hit cues ahead of use.</summary>
        public static void Warmup()
        {
            // Reading each property forces its build. ShieldHit is not in this list, so it is
            // built on first use.
            _ = Gunshot; _ = Headshot; _ = BodyHit; _ = KillTick; _ = PlayerHurt;
        }

        /// <summary>
        /// Fills a zeroed buffer from a seeded noise stream; Build masters the result afterwards.
        /// </summary>
        delegate void Synth(float[] buffer, Noise noise);

        /// <summary>
        /// Shared by the hit cues. It allocates the length at 44.1 kHz rounded up, runs the synth,
        /// masters the buffer, then copies it into a mono, non-streamed clip.
        /// </summary>
        static AudioClip Build(string clipName, float seconds, float peak, float drive, Synth synth)
        {
            int len = Mathf.CeilToInt(seconds * SampleRate);
            var b = new float[len];
            synth(b, new Noise(Fnv1a(clipName)));
            Master(b, peak, drive);
            var clip = AudioClip.Create(clipName, len, 1, SampleRate, false);
            clip.SetData(b, 0);
            return clip;
        }

        /// <summary>
        /// The generic report: a click, a band-passed crack, a falling thump and a
        /// darkening noise tail.
        /// </summary>
        static void SynthGunshot(float[] b, Noise noise)
        {
            // Same model as BuildVoice with the default voice's numbers fixed. The exceptions are
            // a 4000 Hz crack top and a 55 Hz thump base, and there are no echoes.
            var tailLp = new OnePole();
            var crackLo = new OnePole();
            var crackHi = new OnePole();
            float thumpPhase = 0f;
            for (int i = 0; i < b.Length; i++)
            {
                float t = i / (float)SampleRate;
                float n = noise.Next();

                float click = n * Mathf.Exp(-t / 0.0016f);
                float crack = (crackHi.LowPass(n, 4000f) - crackLo.LowPass(n, 1500f))
                    * 2.2f * Mathf.Exp(-t / 0.012f);

                float thumpHz = 55f + 140f * Mathf.Exp(-t / 0.014f);
                thumpPhase += 2f * Mathf.PI * thumpHz / SampleRate;
                float thump = Mathf.Sin(thumpPhase) * Mathf.Exp(-t / 0.045f) * 0.9f;

                float tailCut = 500f + 5500f * Mathf.Exp(-t / 0.03f);
                float tail = tailLp.LowPass(n, tailCut) * Mathf.Exp(-t / 0.075f) * 1.1f;

                b[i] = click + crack + thump + tail;
            }
        }

        static void SynthHeadshot(float[] b, Noise noise)
        {
            // Five high partials with decays from 200 ms down to 35 ms, so the higher ones die
            // first.
            float[] hz = { 2960f, 4415f, 5870f, 7530f, 9100f };
            float[] amp = { 1f, 0.62f, 0.45f, 0.28f, 0.16f };
            float[] decay = { 0.20f, 0.13f, 0.085f, 0.055f, 0.035f };
            var phase = new float[hz.Length];
            var lp = new OnePole();
            float bodyPhase = 0f;
            for (int i = 0; i < b.Length; i++)
            {
                float t = i / (float)SampleRate;
                float attack = Mathf.Clamp01(t / 0.0006f);

                float chime = 0f;
                for (int k = 0; k < hz.Length; k++)
                {
                    // Each partial wobbles by 0.2 percent at 7 Hz, offset in phase by its index so
                    // the partials do not move together.
                    float drift = 1f + 0.002f * Mathf.Sin(2f * Mathf.PI * 7f * t + k);
                    phase[k] += 2f * Mathf.PI * hz[k] * drift / SampleRate;
                    chime += Mathf.Sin(phase[k]) * amp[k] * Mathf.Exp(-t / decay[k]);
                }
                chime *= attack * 0.55f;

                // A body tone falls from 300 to 75 Hz with an 18 ms time constant.
                float hzBody = 75f + 225f * Mathf.Exp(-t / 0.018f);
                bodyPhase += 2f * Mathf.PI * hzBody / SampleRate;
                float body = Mathf.Sin(bodyPhase) * Mathf.Exp(-t / 0.055f) * 1.15f;

                // A noise snap, low-passed at 1800 Hz, that dies out within a few tens of
                // milliseconds on its 7 ms decay.
                float snap = lp.LowPass(noise.Next(), 1800f) * Mathf.Exp(-t / 0.007f) * 2.2f;

                b[i] = chime + body + snap;
            }
        }

        static void SynthBodyHit(float[] b, Noise noise)
        {
            var lp = new OnePole();
            var lp2 = new OnePole();
            float phase = 0f;
            for (int i = 0; i < b.Length; i++)
            {
                float t = i / (float)SampleRate;
                // The body falls from 127 to 52 Hz with a 25 ms sweep time.
                float hz = 52f + 75f * Mathf.Exp(-t / 0.025f);
                phase += 2f * Mathf.PI * hz / SampleRate;
                float body = Mathf.Sin(phase) * Mathf.Exp(-t / 0.05f);

                // Two 450 Hz one-pole filters in series roll off more steeply than one. The
                // filtered noise is then scaled by 4.
                float flesh = lp2.LowPass(lp.LowPass(noise.Next(), 450f), 450f)
                    * Mathf.Exp(-t / 0.028f) * 4f;

                float attack = Mathf.Clamp01(t / 0.002f);
                b[i] = (body + flesh) * attack;
            }
        }

        static void SynthKillTick(float[] b, Noise noise)
        {
            float p1 = 0f, p2 = 0f;
            for (int i = 0; i < b.Length; i++)
            {
                float t = i / (float)SampleRate;
                // Two fixed sines at 1650 and 2480 Hz. The upper one plays at 0.35 and decays
                // faster, 8 ms against 14 ms.
                p1 += 2f * Mathf.PI * 1650f / SampleRate;
                p2 += 2f * Mathf.PI * 2480f / SampleRate;
                float attack = Mathf.Clamp01(t / 0.0015f);
                b[i] = attack * (Mathf.Sin(p1) * Mathf.Exp(-t / 0.014f)
                    + 0.35f * Mathf.Sin(p2) * Mathf.Exp(-t / 0.008f));
            }
        }

        static void SynthPlayerHurt(float[] b, Noise noise)
        {
            var lp = new OnePole();
            var crackLp = new OnePole();
            var crackLp2 = new OnePole();
            float phase = 0f;
            for (int i = 0; i < b.Length; i++)
            {
                float t = i / (float)SampleRate;
                float n = noise.Next();

                // The body falls from 110 to 38 Hz under a 90 ms decay.
                float hz = 38f + 72f * Mathf.Exp(-t / 0.04f);
                phase += 2f * Mathf.PI * hz / SampleRate;
                float body = Mathf.Sin(phase) * Mathf.Exp(-t / 0.09f) * 1.2f;

                float flesh = lp.LowPass(n, 300f) * Mathf.Exp(-t / 0.035f) * 5f;

                float tb = t - 0.004f;
                // The crack begins 4 ms in. Before that the ternary skips its filters, so they
                // start from rest at onset.
                float crack = tb <= 0 ? 0f
                    : (crackLp.LowPass(n, 2200f) - crackLp2.LowPass(n, 600f))
                    * Mathf.Exp(-tb / 0.018f) * 1.6f;

                float attack = Mathf.Clamp01(t / 0.0025f);
                b[i] = (body + flesh + crack) * attack;
            }
        }

        // --- shared --------------------------------------------------------------

        static void Master(float[] b, float peak, float drive)
        {
            // Subtracts the mean first, so a DC offset from the layered noise does not bias the
            // saturation.
            float mean = 0f;
            for (int i = 0; i < b.Length; i++) mean += b[i];
            mean /= Mathf.Max(1, b.Length);

            // Starting at 1e-6 keeps the division finite for an all-silent buffer, which stays
            // silent.
            float maxAbs = 1e-6f;
            for (int i = 0; i < b.Length; i++)
            {
                // Applies tanh to the centered sample times drive. With drive 2, 0.5 becomes
                // tanh(1), about 0.76, and 1.0 becomes tanh(2), about 0.96, so louder parts are
                // compressed.
                b[i] = Tanh((b[i] - mean) * drive);
                maxAbs = Mathf.Max(maxAbs, Mathf.Abs(b[i]));
            }
            // Scales the largest magnitude to exactly peak.
            float scale = peak / maxAbs;

            // Fades the last 220 samples linearly to zero, about 10 ms at 22050 Hz and 5 ms at
            // 44100 Hz. A buffer shorter than that fades over its whole length.
            int rampSamples = Mathf.Min(b.Length, 220);
            for (int i = 0; i < b.Length; i++)
            {
                // With 220 ramp samples, the first faded sample gets 219/220 and the last gets 0,
                // so every clip ends on silence.
                float tail = i >= b.Length - rampSamples
                    ? (b.Length - 1 - i) / (float)rampSamples : 1f;
                b[i] *= scale * tail;
            }
        }

        /// <summary>
        /// Foley clip cache keyed by cue, filled by Foley.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<FoleyCue, AudioClip> FoleyClips
            = new System.Collections.Generic.Dictionary<FoleyCue, AudioClip>(16);

        /// <summary>
        /// One noise burst in BuildFoley: onset Time in seconds, Gain, band edges Low and High in
        /// hertz, and a Decay time constant in seconds.
        /// </summary>
        struct Transient
        {
            public float Time, Gain, Low, High, Decay;
            public Transient(float time, float gain, float low, float high, float decay)
            { Time = time; Gain = gain; Low = low; High = high; Decay = decay; }
        }

        // --- bots ----------------------------------------------------------------
        static readonly AudioClip[] BotStepClips = new AudioClip[4];
        /// <summary>
        /// Spawn cue, built on the first read of BotSpawn.
        /// </summary>
        static AudioClip _botSpawn;

        /// <summary>
        /// Four step takes at 22050 Hz, each 0.1 s long: a short filtered scuff plus a thud
        /// starting at 2 ms, seeded per take. The variation wraps by 4.
        /// </summary>
        public static AudioClip BotStep(int variation)
        {
            int v = Mathf.Abs(variation) % 4;
            if (BotStepClips[v] != null) return BotStepClips[v];
            var b = new float[Mathf.CeilToInt(0.10f * EnemyRate)];
            var n = new Noise(Fnv1a("sfx_bot_step_" + v));
            float cut = Rand(n, 1500f, 2200f);
            RenderVoice(b, n, new VoiceSpec { Start = 0f, Dur = 0.07f, Breath = 1f, BrA = cut, BrB = cut * 0.7f, BrQ = 0.8f,
                Attack = 0.001f, Release = 0.02f, Decay = 0.012f, Gain = 0.9f });
            RenderThud(b, n, 0.002f, Rand(n, 100f, 130f), 65f, 0.03f, 0.035f, 0.7f, 400f, 0.5f, 0.02f);
            // Goes through the enemy finisher, so it is mastered and created at 22050 Hz like the
            // enemy cues.
            BotStepClips[v] = FinishEnemy("sfx_bot_step_" + v, b, 0.8f, 1.2f);
            return BotStepClips[v];
        }

        public static AudioClip BotSpawn
        {
            get
            {
                if (_botSpawn != null) return _botSpawn;
                // A short rising tone.
                var b = new float[Mathf.CeilToInt(0.2f * EnemyRate)];
                var n = new Noise(Fnv1a("sfx_bot_spawn"));
                RenderVoice(b, n, new VoiceSpec { Start = 0f, Dur = 0.18f, F0A = 320f, F0B = 640f, Buzz = 0.2f,
                    F1A = 700f, F1B = 1100f, F2A = 1800f, F2B = 2400f, Q = 4f, Attack = 0.02f, Release = 0.1f, Gain = 1f });
                return _botSpawn = FinishEnemy("sfx_bot_spawn", b, 0.7f, 1.1f);
            }
        }

        /// <summary>Builds every enemy take once, plus the bot steps and spawn cue.</summary>
        public static void WarmupEnemies()
        {
            // Walks kind values 0..2 and every cue. Cues with zero takes for a kind, such as Alert
            // on non-runners, skip the inner loop.
            for (int k = 0; k < 3; k++)
                for (int c = 0; c < EnemyCueCount; c++)
                {
                    int n = EnemyVariations((HuskKind)k, (EnemyCue)c);
                    for (int v = 0; v < n; v++) EnemyClip((HuskKind)k, (EnemyCue)c, v);
                }
            for (int v = 0; v < 4; v++) BotStep(v);
            _ = BotSpawn;
        }

        /// <summary>
        /// Maps one noise draw from about -1..1 onto lo..hi. Every call advances the clip's stream,
        /// so inserting or reordering a Rand call changes every later draw and therefore the rest
        /// of that clip.
        /// </summary>
        static float Rand(Noise n, float lo, float hi)
        {
            return lo + (n.Next() * 0.5f + 0.5f) * (hi - lo);
        }

        /// <summary>
        /// One syllable: a harmonic stack through two sweeping resonances plus a
        /// low-pass body, with optional band-passed breath, under an
        /// attack/release envelope.
        /// </summary>
        static void RenderVoice(float[] b, Noise noise, in VoiceSpec s)
        {
            // Start is clamped at zero and Dur sets the sample count. Samples that would land past
            // the buffer end are skipped, not wrapped.
            int start = Mathf.Max(0, Mathf.RoundToInt(s.Start * EnemyRate));
            int len = Mathf.RoundToInt(s.Dur * EnemyRate);
            bool voiced = s.F0A > 0f;
            var f1 = new EReson();
            var f2 = new EReson();
            var breath = new EReson();
            var lp = new ELp();
            // Log of the pitch ratio, so F0A*exp(sweep*u) glides exponentially from F0A to F0B;
            // 100 to 200 Hz passes about 141 Hz halfway. Max(1, F0B) keeps the log defined when
            // F0B is left at zero.
            float sweep = voiced ? Mathf.Log(Mathf.Max(1f, s.F0B) / s.F0A) : 0f;
            // Vibrato starts at a random phase. This draw happens for unvoiced syllables too, so
            // every call consumes at least one value.
            float phase = 0f, vibPhase = noise.Next() * Mathf.PI, amPhase = 0f;
            // Floors of 0.1 ms keep the envelope divisions finite when Attack or Release is left
            // at zero.
            float atk = Mathf.Max(0.0001f, s.Attack), rel = Mathf.Max(0.0001f, s.Release);
            float riseTo = s.RiseTo > 0f ? s.RiseTo : 1f;
            float q = s.Q > 0f ? s.Q : 5f;
            float bq = s.BrQ > 0f ? s.BrQ : 1f;
            for (int i = 0; i < len; i++)
            {
                int idx = start + i;
                if (idx >= b.Length) break;
                float u = i / (float)len, t = i * EDt;
                if ((i & 15) == 0)      // retune every 16 samples
                {
                    if (voiced)
                    {
                        // Coefficients follow the linear position u. Between retunes the filters
                        // keep running on the old coefficients, and their state carries over.
                        f1.Set(Mathf.Lerp(s.F1A, s.F1B, u), q);
                        f2.Set(Mathf.Lerp(s.F2A, s.F2B, u), q);
                    }
                    if (s.Breath > 0f) breath.Set(Mathf.Lerp(s.BrA, s.BrB, u), bq);
                }
                float x = 0f;
                if (voiced)
                {
                    vibPhase += 2f * Mathf.PI * s.VibRate * EDt;
                    // Vibrato multiplies the glide; VibDepth 0.05 swings the pitch by plus or
                    // minus 5 percent.
                    float f0 = s.F0A * Mathf.Exp(sweep * u) * (1f + s.VibDepth * Mathf.Sin(vibPhase));
                    phase += f0 * EDt;
                    // Phase is kept in cycles within [0, 1), which both the sine and the saw read.
                    phase -= Mathf.Floor(phase);
                    // Buzz 0 gives a sine, Buzz 1 a saw from -1 to 1, and values in between mix
                    // the two.
                    float pulse = Mathf.Lerp(Mathf.Sin(2f * Mathf.PI * phase), 2f * phase - 1f, s.Buzz);
                    // Two formants weighted 3 and 2, plus a body low-passed at 300 Hz at 0.5, make
                    // up the vowel color.
                    x = f1.Process(pulse) * 3f + f2.Process(pulse) * 2f + lp.Process(pulse, 300f) * 0.5f;
                }
                // Breath is the noise through its band-pass, scaled by Breath times 3.
                if (s.Breath > 0f) x += breath.Process(noise.Next()) * s.Breath * 3f;
                // Linear attack from zero and a linear release reaching zero at Dur. For example,
                // Dur 0.5 with Release 0.3 starts fading at 0.2 s.
                float env = Mathf.Clamp01(t / atk) * Mathf.Clamp01((s.Dur - t) / rel);
                if (s.Decay > 0f) env *= Mathf.Exp(-t / s.Decay);
                if (s.AmRate > 0f)
                {
                    amPhase += 2f * Mathf.PI * s.AmRate * EDt;
                    // Tremor gain runs between 1 and 1 minus AmDepth; depth 0.8 swings between 1
                    // and 0.2.
                    env *= 1f - s.AmDepth * (0.5f + 0.5f * Mathf.Sin(amPhase));
                }
                // Adds into the buffer, so successive calls layer. RiseTo ramps the gain linearly
                // from 1 at the start to RiseTo at the end.
                b[idx] += x * env * Mathf.Lerp(1f, riseTo, u) * s.Gain;
            }
        }

        /// <summary>
        /// A strike: a pitched thud sweeping down, under a burst of low-passed noise
        /// that decays on its own time.
        /// </summary>
        static void RenderThud(float[] b, Noise noise, float start, float fA, float fB, float sweep,
            float decay, float gain, float noiseCut, float noiseGain, float noiseDecay)
        {
            // fA to fB is the pitch sweep with time constant sweep, and decay and gain shape the
            // body. noiseCut, noiseGain and noiseDecay shape the noise burst. Start is rounded to
            // a sample index.
            int at = Mathf.RoundToInt(start * EnemyRate);
            var lp = new ELp();
            var lp2 = new ELp();
            float phase = 0f;
            for (int i = at; i < b.Length; i++)
            {
                float t = (i - at) * EDt;
                float body = Mathf.Exp(-t / decay);
                // Stops once the tone has fallen under 0.002, about 6.2 body time constants, and
                // the noise is past six of its own. Otherwise the loop ends at the buffer's end.
                if (body < 0.002f && t > noiseDecay * 6f) break;
                // For example, the brute's strike starts at 100 Hz and settles toward 35 Hz with a
                // 60 ms sweep time.
                phase += 2f * Mathf.PI * (fB + (fA - fB) * Mathf.Exp(-t / sweep)) * EDt;
                float hit = Mathf.Sin(phase) * body * gain;
                // Noise runs through two identical one-poles in series at noiseCut and is then
                // scaled by 3.
                float splat = lp2.Process(lp.Process(noise.Next(), noiseCut), noiseCut)
                    * Mathf.Exp(-t / noiseDecay) * noiseGain * 3f;
                // A 2 ms linear fade-in applies to the whole strike.
                b[i] += (hit + splat) * Mathf.Clamp01(t / 0.002f);
            }
        }

        /// <summary>
        /// A metallic impact: four inharmonic partials, each decaying on its own.
        /// </summary>
        static void RenderClink(float[] b, Noise noise, float start, float baseFreq, float decay, float gain)
        {
            int at = Mathf.RoundToInt(start * EnemyRate);
            float fa = 0f, fb = 0f, fc = 0f, fd = 0f;
            // Partial ratios are 1, 2.76, 5.4 and 8.9 of the base. The upper ones are capped at 10
            // kHz, below the 11025 Hz Nyquist limit of the enemy rate; a base of 1800 Hz gives
            // 1800, 4968, 9720 and, capped, 10000 Hz.
            float f1 = baseFreq, f2 = baseFreq * 2.76f, f3 = baseFreq * 5.4f, f4 = baseFreq * 8.9f;
            for (int i = at; i < b.Length; i++)
            {
                float t = (i - at) * EDt;
                // Stops after seven base decay times, when the base partial is under 0.1 percent.
                if (t > decay * 7f) break;
                fa += 2f * Mathf.PI * f1 * EDt;
                fb += 2f * Mathf.PI * Mathf.Min(f2, 10000f) * EDt;
                fc += 2f * Mathf.PI * Mathf.Min(f3, 10000f) * EDt;
                fd += 2f * Mathf.PI * Mathf.Min(f4, 10000f) * EDt;
                // Higher partials are quieter and decay faster, at 0.7, 0.45 and 0.3 of the base
                // decay time.
                float ring = Mathf.Sin(fa) * Mathf.Exp(-t / decay)
                    + 0.6f * Mathf.Sin(fb) * Mathf.Exp(-t / (decay * 0.7f))
                    + 0.4f * Mathf.Sin(fc) * Mathf.Exp(-t / (decay * 0.45f))
                    + 0.2f * Mathf.Sin(fd) * Mathf.Exp(-t / (decay * 0.3f));
                b[i] += ring * gain * Mathf.Clamp01(t / 0.0005f) * 0.6f;
            }
        }

        /// <summary>A band-pass resonator at the enemy rate.</summary>
        sealed class EReson
        {
            float _b0, _b2, _a1, _a2, _x1, _x2, _y1, _y2;

            /// <summary>
            /// Band-pass biquad in the well-known audio EQ cookbook form with 0 dB peak gain, so b1
            /// is zero and b2 is -b0. Frequency is clamped to 30 Hz through 0.45 of the rate,
            /// 9922.5 Hz, and Q is floored at 0.1.
            /// </summary>
            public void Set(float freq, float q)
            {
                float w = 2f * Mathf.PI * Mathf.Clamp(freq, 30f, EnemyRate * 0.45f) / EnemyRate;
                float alpha = Mathf.Sin(w) / (2f * Mathf.Max(0.1f, q)), a0 = 1f + alpha;
                _b0 = alpha / a0; _b2 = -alpha / a0;
                _a1 = -2f * Mathf.Cos(w) / a0; _a2 = (1f - alpha) / a0;
            }

            public float Process(float x)
            {
                float y = _b0 * x + _b2 * _x2 - _a1 * _y1 - _a2 * _y2;
                _x2 = _x1; _x1 = x; _y2 = _y1; _y1 = y;
                return y;
            }
        }

        sealed class ELp
        {
            float _y;
            public float Process(float x, float cutoffHz)
            {
                // One-pole low-pass at the enemy rate. k is the share of the gap to the input
                // closed each sample; 300 Hz gives about 0.082.
                float k = 1f - Mathf.Exp(-2f * Mathf.PI * cutoffHz / EnemyRate);
                _y += k * (x - _y);
                return _y;
            }
        }

        sealed class OnePole
        {
            float _y;

            public float LowPass(float x, float cutoffHz)
            {
                // The same one-pole as ELp, but at 44100 Hz; 450 Hz gives a k of about 0.062.
                float k = 1f - Mathf.Exp(-2f * Mathf.PI * cutoffHz / SampleRate);
                _y += k * (x - _y);
                return _y;
            }
        }

        sealed class Noise
        {
            uint _state;

            public Noise(uint seed)
            {
                // The xorshift state must not be zero, or it would stay zero. Fnv1a always sets
                // the low bit, so seeds from it are never zero.
                _state = seed;
            }

            public float Next()
            {
                // 32-bit xorshift with shifts 13, 17 and 5. A nonzero state never becomes zero.
                _state ^= _state << 13;
                _state ^= _state >> 17;
                _state ^= _state << 5;
                // Dividing by 2^32 maps the state to 0..1, which is then stretched to -1..1.
                return _state / 4294967296f * 2f - 1f;
            }
        }

        static uint Fnv1a(string text)
        {
            // 32-bit FNV-1a over the string's UTF-16 code units, with the standard offset basis
            // and prime. In the default unchecked context the multiply wraps.
            uint hash = 2166136261u;
            for (int i = 0; i < text.Length; i++)
                hash = (hash ^ text[i]) * 16777619u;
            // Forcing the low bit keeps the seed nonzero for Noise.
            return hash | 1u;
        }

        static float Tanh(float x)
        {
            // Clamping to ±10 keeps exp from overflowing to infinity, which would make the ratio
            // undefined. exp(20) is about 4.9e8, and tanh(10) already rounds to 1 in float.
            float e = Mathf.Exp(2f * Mathf.Clamp(x, -10f, 10f));
            return (e - 1f) / (e + 1f);
        }
    }
}
