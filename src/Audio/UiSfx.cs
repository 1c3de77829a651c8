/*
 * Synthesizes mono 44.1 kHz UI clips in code instead of loading assets. Each property builds its
 * clip on first access through Build, which sizes a buffer, lets a Synth delegate fill it,
 * peak-normalizes it and wraps it in an AudioClip. The result is cached in a static field, and
 * because the check uses Unity's null comparison, a destroyed clip is built again. Noise comes
 * from a seeded xorshift generator, so a clip sounds the same on every run. Warmup builds every
 * clip up front, so the first playback does not pay the synthesis cost.
 */
using UnityEngine;

namespace HeadPoper.Audio
{
    /// <summary>
    /// Procedural UI and achievement one shots. Synthesized once per run, then cached.
    /// </summary>
    public static class UiSfx
    {
        /// <summary>
        /// Every synth converts sample index i to time as i / Rate.
        /// </summary>
        const int Rate = 44100;

        static AudioClip _hover;
        static AudioClip _click;
        static AudioClip _back;
        static AudioClip _tab;
        static AudioClip _start;
        static AudioClip _deny;
        static AudioClip _tick;
        static AudioClip _unlock;
        static AudioClip _levelUp;
        static AudioClip _whoosh;
        static AudioClip _achievement;
        static AudioClip _success;
        static AudioClip _fail;
        static AudioClip _deathThud;

        /// <summary>
        /// Build arguments are the clip name, its length in seconds and the normalized peak. For
        /// example, 0.045 s gives CeilToInt(1984.5) = 1985 samples.
        /// </summary>
        public static AudioClip Hover => _hover != null ? _hover : _hover = Build("ui_hover", 0.045f, 0.35f, SynthHover);
        public static AudioClip Click => _click != null ? _click : _click = Build("ui_click", 0.090f, 0.6f, SynthClick);
        public static AudioClip Back => _back != null ? _back : _back = Build("ui_back", 0.120f, 0.5f, SynthBack);
        public static AudioClip Tab => _tab != null ? _tab : _tab = Build("ui_tab", 0.070f, 0.45f, SynthTab);
        public static AudioClip Start => _start != null ? _start : _start = Build("ui_start", 0.420f, 0.7f, SynthStart);
        public static AudioClip Deny => _deny != null ? _deny : _deny = Build("ui_deny", 0.160f, 0.45f, SynthDeny);
        public static AudioClip Tick => _tick != null ? _tick : _tick = Build("ui_tick", 0.030f, 0.3f, SynthTick);
        public static AudioClip Unlock => _unlock != null ? _unlock : _unlock = Build("ui_unlock", 0.90f, 0.7f, SynthUnlock);
        public static AudioClip LevelUp => _levelUp != null ? _levelUp : _levelUp = Build("ui_levelup", 1.30f, 0.75f, SynthLevelUp);
        public static AudioClip Whoosh => _whoosh != null ? _whoosh : _whoosh = Build("ui_whoosh", 0.28f, 0.35f, SynthWhoosh);
        public static AudioClip Achievement => _achievement != null ? _achievement : _achievement = Build("ui_achievement", 1.25f, 0.72f, SynthAchievement);
        public static AudioClip Success => _success != null ? _success : _success = Build("ui_success", 1.40f, 0.75f, SynthSuccess);
        public static AudioClip Fail => _fail != null ? _fail : _fail = Build("ui_fail", 1.10f, 0.70f, SynthFail);
        public static AudioClip DeathThud => _deathThud != null ? _deathThud : _deathThud = Build("ui_deaththud", 0.55f, 0.8f, SynthDeathThud);

        public static void Warmup()
        {
            // Reading each property into a discard is enough to force it to build and cache its
            // clip.
            _ = Hover; _ = Click; _ = Back; _ = Tab; _ = Start; _ = Deny; _ = Tick;
            _ = Unlock; _ = LevelUp; _ = Whoosh; _ = Achievement; _ = Success; _ = Fail;
            _ = DeathThud;
        }

        /// <summary>
        /// The seed is passed by ref so that each Noise call inside one clip advances the same
        /// generator state.
        /// </summary>
        delegate void Synth(float[] b, ref uint seed);

        static AudioClip Build(string name, float seconds, float peak, Synth synth)
        {
            int n = Mathf.CeilToInt(seconds * Rate);
            var buf = new float[n];
            // The seed depends only on the name's length. For example, "ui_click" and "ui_start"
            // both have 8 characters, so they start from the same noise sequence.
            uint seed = 0x9E3779B9u ^ (uint)(name.Length * 0x9E3779B1);
            synth(buf, ref seed);
            Normalize(buf, peak);
            // One channel at Rate, not streamed. The whole buffer is uploaded by SetData on the
            // next line.
            var clip = AudioClip.Create(name, n, 1, Rate, false);
            clip.SetData(buf, 0);
            return clip;
        }

        // Soft tap around 2.8 kHz, used for button hover.
        static void SynthHover(float[] b, ref uint seed)
        {
            for (int i = 0; i < b.Length; i++)
            {
                float t = i / (float)Rate;
                // A 1 ms linear ramp, then decay with a 12 ms time constant. By the clip's end at
                // 45 ms, this leaves about e^-3.75, roughly 2%.
                float env = Attack(t, 0.001f) * Mathf.Exp(-t / 0.012f);
                b[i] = env * (Sine(2800f, t) * 0.7f + Sine(4200f, t) * 0.3f);
            }
        }

        // A bright snap with a fading transient, quiet pitch drop, and low click body.
        static void SynthClick(float[] b, ref uint seed)
        {
            float lp = 0f;
            for (int i = 0; i < b.Length; i++)
            {
                float t = i / (float)Rate;
                float tone = Sine(2200f, t) * Mathf.Exp(-t / 0.008f);
                // The pitch falls from 520 to 300 Hz across the 90 ms clip.
                float drop = Sine(Mathf.Lerp(520f, 300f, t / 0.090f), t) * Mathf.Exp(-t / 0.030f) * 0.8f;
                // A one-pole lowpass: lp moves 25% of the way toward each new noise sample.
                lp += 0.25f * (Noise(ref seed) - lp);   // crude low pass for transient body
                float noise = lp * Mathf.Exp(-t / 0.004f) * 1.4f;
                b[i] = Attack(t, 0.0008f) * (tone + drop + noise);
            }
        }

        // Breath like descending sweep.
        static void SynthBack(float[] b, ref uint seed)
        {
            float phase = 0f;
            for (int i = 0; i < b.Length; i++)
            {
                float t = i / (float)Rate;
                // The ease-out makes the pitch fall quickly at first and settle at 420 Hz by 100
                // ms, leaving the last 20 ms of the 120 ms clip at a steady pitch.
                float f = Mathf.Lerp(900f, 420f, Ease(t / 0.10f));
                // The phase is accumulated per sample because the frequency changes. Using Sine(f,
                // t) with a moving f would bend the pitch by the rate of change times t.
                phase += 2f * Mathf.PI * f / Rate;
                b[i] = Attack(t, 0.002f) * Mathf.Exp(-t / 0.040f) *
                       (Mathf.Sin(phase) + 0.25f * Mathf.Sin(phase * 2f));
            }
        }

        // Tiny two-note tick using different partials for tab changes.
        static void SynthTab(float[] b, ref uint seed)
        {
            for (int i = 0; i < b.Length; i++)
            {
                float t = i / (float)Rate;
                float n0 = Mathf.Exp(-t / 0.010f) * Sine(1900f, t);
                // The second note starts 28 ms after the first and contributes nothing before
                // then.
                float t1 = t - 0.028f;
                float n1 = t1 > 0f ? Mathf.Exp(-t1 / 0.012f) * Sine(2600f, t1) * 0.8f : 0f;
                b[i] = Attack(t, 0.001f) * (n0 + n1);
            }
        }

        // Upward sweep topped with a bell.
        static void SynthStart(float[] b, ref uint seed)
        {
            float phase = 0f;
            float sweepLp = 0f;
            for (int i = 0; i < b.Length; i++)
            {
                float t = i / (float)Rate;
                // p rises from 0 to 1 over the first 0.25 s. Squaring it for both pitch and
                // loudness makes the sweep speed up toward the end.
                float p = Mathf.Clamp01(t / 0.25f);
                float f = Mathf.Lerp(220f, 660f, p * p);
                phase += 2f * Mathf.PI * f / Rate;
                sweepLp += 0.06f * (Noise(ref seed) - sweepLp);
                float tone = (Mathf.Sin(phase) + 0.4f * Mathf.Sin(phase * 1.5f)) * p * p * 0.5f;
                float breath = sweepLp * p * 2f;
                // landing bell, produced by a second timed layer
                float t2 = t - 0.27f;
                // The bell enters at 0.27 s, at the same moment sweepEnv starts fading the sweep
                // with a 60 ms time constant.
                float bell = t2 > 0f ? (Sine(1320f, t2) + 0.6f * Sine(1980f, t2)) * Mathf.Exp(-t2 / 0.05f) : 0f;
                float sweepEnv = t > 0.27f ? Mathf.Exp(-(t - 0.27f) / 0.06f) : 1f;
                b[i] = (tone + breath) * sweepEnv + bell;
            }
        }

        static void SynthDeny(float[] b, ref uint seed)
        {
            for (int i = 0; i < b.Length; i++)
            {
                float t = i / (float)Rate;
                float env = Attack(t, 0.003f) * Mathf.Exp(-t / 0.050f);
                // The 140 Hz tone is 40% square wave (the sign of the sine) and 60% pure sine.
                float fm = Mathf.Sign(Sine(140f, t)) * 0.4f + Sine(140f, t) * 0.6f;   // light distortion
                // Between 60 and 80 ms, the gain drops to 0.2.
                float second = t > 0.060f && t < 0.080f ? 0.2f : 1f;                   // short stutter
                b[i] = env * fm * second;
            }
        }

        static void SynthTick(float[] b, ref uint seed)
        {
            for (int i = 0; i < b.Length; i++)
            {
                float t = i / (float)Rate;
                // A 0.5 ms ramp and a 6 ms decay inside a 30 ms clip.
                b[i] = Attack(t, 0.0005f) * Mathf.Exp(-t / 0.006f) * Sine(3400f, t);
            }
        }

        // A four note arpeggio of bell tones.
        static void SynthUnlock(float[] b, ref uint seed)
        {
            float[] notes = { 1046.5f, 1318.5f, 1568f, 2093f };
            for (int i = 0; i < b.Length; i++)
            {
                float t = i / (float)Rate;
                float v = 0f;
                for (int k = 0; k < notes.Length; k++)
                {
                    // Note k starts at k * 85 ms, so the last note starts at 255 ms. Its decay
                    // constant grows with k: 0.22, 0.30, 0.38 and 0.46 s.
                    float t0 = t - k * 0.085f;
                    if (t0 < 0f) continue;
                    float env = Attack(t0, 0.002f) * Mathf.Exp(-t0 / (0.22f + 0.08f * k));
                    // The final note is weighted 1.2, against 0.8 for the others.
                    v += env * Bell(notes[k], t0) * (k == notes.Length - 1 ? 1.2f : 0.8f);
                }
                b[i] = v;
            }
        }

        // A brighter rising arpeggio for stepping up a tier.
        static void SynthLevelUp(float[] b, ref uint seed)
        {
            float[] up = { 392f, 523.25f, 659.25f };           // G C E
            float[] top = { 523.25f, 659.25f, 783.99f, 1046.5f }; // C E G C
            for (int i = 0; i < b.Length; i++)
            {
                float t = i / (float)Rate;
                float v = 0f;
                for (int k = 0; k < up.Length; k++)
                {
                    float t0 = t - k * 0.090f;
                    // Saw notes start at 0, 90 and 180 ms, and each is cut off 0.30 s after its
                    // start.
                    if (t0 < 0f || t0 > 0.30f) continue;
                    v += Attack(t0, 0.004f) * Mathf.Exp(-t0 / 0.090f) * Saw(up[k], t0) * 0.5f;
                }
                float t1 = t - 0.27f;
                if (t1 > 0f)
                {
                    float env = Attack(t1, 0.010f) * Mathf.Exp(-t1 / 0.45f);
                    // The shimmer varies the chord's pitch by ±0.4% at 5.5 Hz.
                    float shimmer = 1f + 0.004f * Mathf.Sin(TwoPi * 5.5f * t1);
                    for (int k = 0; k < top.Length; k++) v += env * Bell(top[k] * shimmer, t1) * 0.5f;
                }
                b[i] = v;
            }
        }

        // Overlapping bell stack with a glassy sparkle tail.
        static void SynthAchievement(float[] b, ref uint seed)
        {
            float[] bells = { 1318.5f, 1661.2f, 1975.5f, 2637f };
            float lp = 0f;
            for (int i = 0; i < b.Length; i++)
            {
                float t = i / (float)Rate;
                float v = 0f;
                // soft confirmation thump first
                v += Sine(Mathf.Lerp(180f, 90f, Mathf.Clamp01(t / 0.12f)), t) * Mathf.Exp(-t / 0.07f) * 0.9f;
                for (int k = 0; k < bells.Length; k++)
                {
                    // Bells start 60 ms apart, with decay constants from 0.16 to 0.46 s.
                    float t0 = t - k * 0.060f;
                    if (t0 < 0f) continue;
                    float env = Attack(t0, 0.002f) * Mathf.Exp(-t0 / (0.16f + 0.1f * k));
                    v += env * Bell(bells[k], t0) * (k == bells.Length - 1 ? 1.1f : 0.7f);
                }
                float t1 = t - 0.18f;
                if (t1 > 0f)
                {
                    // A pad chord enters at 0.18 s with a slow 50 ms attack and a 0.5 s decay.
                    float env = Attack(t1, 0.05f) * Mathf.Exp(-t1 / 0.5f);
                    v += env * (Sine(659.25f, t1) + 0.6f * Sine(987.77f, t1) + 0.35f * Sine(1318.5f, t1)) * 0.35f;
                }
                // sparkle sweep high passed noise gusting in
                lp += 0.5f * (Noise(ref seed) - lp);
                float sweepT = t - 0.20f;
                if (sweepT > 0f)
                {
                    // A 23 Hz sine with a wobbling phase, with its negative half clipped to zero.
                    // Cubing it below turns the result into short gusts.
                    float gust = Mathf.Max(0f, Mathf.Sin(TwoPi * 23f * sweepT + Mathf.Sin(sweepT * 41f) * 3f));
                    v += ((Noise(ref seed) - lp) * gust * gust * gust) * Mathf.Exp(-sweepT / 0.35f) * 0.35f;
                }
                b[i] = v;
            }
        }

        // A four note brass style ascending fanfare which finishes on a held chord.
        static void SynthSuccess(float[] b, ref uint seed)
        {
            float[] notes = { 523.25f, 659.25f, 783.99f, 1046.5f }; // C E G C
            float[] chord = { 523.25f, 659.25f, 783.99f, 1046.5f, 1318.5f };
            for (int i = 0; i < b.Length; i++)
            {
                float t = i / (float)Rate;
                float v = 0f;

                // The thump's pitch drops from 150 to 70 Hz over 150 ms.
                float thump = Sine(Mathf.Lerp(150f, 70f, Mathf.Clamp01(t / 0.15f)), t) * Mathf.Exp(-t / 0.09f) * 0.9f;
                v += thump;

                for (int k = 0; k < notes.Length; k++)
                {
                    // Notes start 75 ms apart, and each stops 0.35 s after its start.
                    float t0 = t - k * 0.075f;
                    if (t0 < 0f || t0 > 0.35f) continue;
                    v += Attack(t0, 0.003f) * Mathf.Exp(-t0 / 0.10f) * Saw(notes[k], t0) * 0.45f;
                }

                // The held chord enters at 0.30 s with a 0.55 s decay and ±0.3% vibrato.
                float t1 = t - 0.30f;
                if (t1 > 0f)
                {
                    float env = Attack(t1, 0.008f) * Mathf.Exp(-t1 / 0.55f);
                    float vibrato = 1f + 0.003f * Mathf.Sin(TwoPi * 5.5f * t1);
                    for (int k = 0; k < chord.Length; k++) v += env * Bell(chord[k] * vibrato, t1) * 0.45f;
                }
                b[i] = v;
            }
        }

        // Muted descending fail: buzzed low root, minor two notes below, soft noise puff.
        static void SynthFail(float[] b, ref uint seed)
        {
            float[] notes = { 196f, 155.56f, 130.81f }; // G3 D#3 C3
            float lp = 0f;
            for (int i = 0; i < b.Length; i++)
            {
                float t = i / (float)Rate;
                // A sub thump gliding from 110 to 45 Hz over 0.2 s.
                float v = Sine(Mathf.Lerp(110f, 45f, Mathf.Clamp01(t / 0.20f)), t) * Mathf.Exp(-t / 0.12f); // sub thump

                for (int k = 0; k < notes.Length; k++)
                {
                    // Notes start 0.2 s apart, and the pitch sags by up to 4% over 0.4 s. The last
                    // note decays over 0.45 s, against 0.16 s for the others.
                    float t0 = t - k * 0.20f;
                    if (t0 < 0f) continue;
                    float glide = 1f - 0.04f * Mathf.Clamp01(t0 / 0.4f); // slight downward glide
                    float env = Attack(t0, 0.006f) * Mathf.Exp(-t0 / (k == notes.Length - 1 ? 0.45f : 0.16f));
                    // Each note is a saw at pitch plus a sine one octave below.
                    v += env * (Saw(notes[k] * glide, t0) * 0.45f + Sine(notes[k] * 0.5f * glide, t0) * 0.5f);
                }

                lp += 0.12f * (Noise(ref seed) - lp);
                v += lp * Mathf.Exp(-t / 0.10f) * 0.6f; // muted consonant puff
                b[i] = v;
            }
        }

        // Low body thud plus a small consonant crunch.
        static void SynthDeathThud(float[] b, ref uint seed)
        {
            float lp = 0f, lp2 = 0f;
            for (int i = 0; i < b.Length; i++)
            {
                float t = i / (float)Rate;
                // The body's pitch falls from 95 to 38 Hz over 180 ms.
                float body = Sine(Mathf.Lerp(95f, 38f, Mathf.Clamp01(t / 0.18f)), t) * Attack(t, 0.003f) * Mathf.Exp(-t / 0.13f);
                lp += 0.09f * (Noise(ref seed) - lp);       // "b" like low rumble
                float t1 = t;                                 // immediate consonant
                float fric = lp * Attack(t1, 0.002f) * Mathf.Exp(-t1 / 0.05f) * 1.4f;
                float t2 = t - 0.13f;                         // air release
                if (t2 > 0f) body += Sine(60f, t2) * Attack(t2, 0.003f) * Mathf.Exp(-t2 / 0.07f) * 0.35f;
                lp2 += 0.25f * (Noise(ref seed) - lp2);     // p pop, high burst band limited
                // The exponential of the absolute distance peaks at t = 0.20 s and falls off
                // symmetrically, so the pop swells in and then fades.
                float pop = lp2 * Mathf.Exp(-Mathf.Abs(t - 0.20f) / 0.02f) * 0.12f;
                b[i] = body + fric + pop;
            }
        }

        // Air noise with an envelope that swells in and bends downward.
        static void SynthWhoosh(float[] b, ref uint seed)
        {
            float lp = 0f;
            float bp = 0f;
            for (int i = 0; i < b.Length; i++)
            {
                float t = i / (float)Rate;
                // The envelope is half a sine over the 0.28 s clip: 0 at both ends and 1 at 0.14
                // s.
                float env = Mathf.Sin(Mathf.Clamp01(t / 0.28f) * Mathf.PI);
                // The filter coefficient rises from 0.02 to 0.20 as the envelope peaks, letting
                // brighter noise through mid-swing.
                float cutoff = 0.02f + 0.18f * env;        // dull at first, opening mid swing
                lp += cutoff * (Noise(ref seed) - lp);
                // A second one-pole stage with the same coefficient smooths lp again.
                bp += cutoff * (lp - bp);                  // cheap band pass wash
                b[i] = bp * env * env;
            }
        }

        #region Oscillators and helpers

        const float TwoPi = 6.2831855f;

        static float Sine(float f, float t) => Mathf.Sin(TwoPi * f * t);

        // cheap saw with a gentle lowpass mix so it reads bell like rather than buzzy
        static float Saw(float f, float t)
        {
            float ph = f * t;
            // ph minus floor(ph + 0.5) lies in [-0.5, 0.5), and doubling it gives a saw in [-1,
            // 1). For example, ph = 0.75 gives 0.75 - 1 = -0.25, then -0.5.
            float saw = 2f * (ph - Mathf.Floor(ph + 0.5f));
            return saw * 0.6f + Sine(f, t) * 0.4f;
        }

        // Bell like tone with a fast struck decay and a couple of inharmonic partials.
        static float Bell(float f, float t)
        {
            // The partials at 2.76 and 5.4 times f fade with 80 and 40 ms constants, leaving the
            // fundamental alone.
            return Sine(f, t)
                 + 0.35f * Sine(f * 2.76f, t) * Mathf.Exp(-t / 0.08f)
                 + 0.18f * Sine(f * 5.4f, t) * Mathf.Exp(-t / 0.04f);
        }

        // Linear attack clamp so the onset never clicks.
        static float Attack(float t, float seconds) => Mathf.Clamp01(t / seconds);

        // Quadratic ease out in [0, 1].
        static float Ease(float t)
        {
            t = Mathf.Clamp01(t);
            // For example, t = 0.5 returns 0.75.
            return 1f - (1f - t) * (1f - t);
        }

        // xorshift32 mapped to [-1, 1]. Deterministic per clip, never UnityEngine.Random.
        static float Noise(ref uint s)
        {
            s ^= s << 13;
            s ^= s >> 17;
            s ^= s << 5;
            // Dividing the state by 2^32 gives [0, 1), which is then mapped to [-1, 1).
            return (s / 4294967296f) * 2f - 1f;
        }

        // Peak normalize then fade the final ~4 ms to kill end clicks.
        static void Normalize(float[] b, float peak)
        {
            // Starting at 1e-6 avoids dividing by zero, so an all-silent buffer stays silent.
            float max = 1e-6f;
            for (int i = 0; i < b.Length; i++) max = Mathf.Max(max, Mathf.Abs(b[i]));
            // The scale makes the largest absolute sample equal to peak.
            float scale = peak / max;
            // 0.004 * 44100 = 176.4, which truncates to 176 samples. The Min keeps the fade within
            // very short buffers.
            int fade = Mathf.Min(b.Length, (int)(Rate * 0.004f));
            for (int i = 0; i < b.Length; i++)
            {
                // The gain falls linearly to exactly 0 at the last sample. With fade = 176, the
                // first faded sample gets 175/176.
                float g = i >= b.Length - fade ? (b.Length - 1 - i) / (float)fade : 1f;
                b[i] *= scale * g;
            }
        }

        #endregion
    }
}
