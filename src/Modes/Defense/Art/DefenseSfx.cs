using System.Collections.Generic;
using UnityEngine;

namespace HeadPoper.Modes.Defense.Art
{
    /// <summary>
    /// Procedurally synthesised SFX for Defense: clips are composed from oscillators,
    /// filtered noise and envelopes at load, so the module ships no audio assets.
    /// <see cref="Get"/> returns a named clip, cached.
    /// </summary>
    public static class DefenseSfx
    {
        /// <summary>
        /// Static, so clips are kept for the rest of the app run.
        /// </summary>
        static readonly Dictionary<string, AudioClip> Cache = new Dictionary<string, AudioClip>();

        public static AudioClip Get(string id)
        {
            if (string.IsNullOrEmpty(id))
            {
                return null;
            }

            // Unity's null check also catches a destroyed clip, which is then rebuilt.
            if (Cache.TryGetValue(id, out AudioClip clip) && clip != null)
            {
                return clip;
            }

            float[] samples;
            switch (id)
            {
                case "fire_turret": samples = Make(0.22f, FireTurret); break;
                case "fire_shatter": samples = Make(0.6f, FireShatter); break;
                case "fire_frost": samples = Make(0.55f, FireFrost); break;
                case "fire_mortar": samples = Make(0.6f, FireMortar); break;
                case "fire_marksman": samples = Make(0.85f, FireMarksman); break;
                case "mortar_impact": samples = Make(1.1f, MortarImpact); break;
                case "helmet_pop": samples = Make(1f, HelmetPop); break;
                case "build": samples = Make(0.5f, Build); break;
                case "upgrade": samples = Make(0.7f, Upgrade); break;
                case "sell": samples = Make(0.45f, Sell); break;
                case "base_hit": samples = Make(0.7f, BaseHit); break;
                case "base_critical": samples = Make(1.3f, BaseCritical); break;
                case "wave_start": samples = Make(1.6f, WaveStart); break;
                case "build_phase": samples = Make(1f, BuildPhase); break;
                // Unknown ids return null and are not cached.
                default: return null;
            }

            // Mono, 44.1 kHz, held fully in memory. Length is ceil(seconds × 44100), e.g. 0.22 s
            // gives 9702 samples.
            clip = AudioClip.Create("def_" + id, samples.Length, 1, SR, false);
            clip.SetData(samples, 0);
            Cache[id] = clip;
            return clip;
        }

        delegate void Synth(float[] b, Rng n);

        const int SR = 44100;
        const float Tau = Mathf.PI * 2f;

        // Renders a synth into a fresh buffer, soft-clips it, then
        // peak-normalises and fades out the tail.
        static float[] Make(float seconds, Synth s)
        {
            float[] buf = new float[Mathf.CeilToInt(seconds * SR)];
            // The seed depends only on buffer length, so each clip comes out identical on every
            // run, and clips of equal length share the same noise.
            s(buf, new Rng((uint)(-1640531535 ^ buf.Length)));
            // The floor keeps the gain finite if a synth writes only silence.
            float peak = 0.0001f;
            for (int i = 0; i < buf.Length; i++)
            {
                // tanh soft-clips with a drive of 1.4, so every sample lands inside (-1, 1) before
                // normalising.
                buf[i] = (float)System.Math.Tanh(buf[i] * 1.4f);
                peak = Mathf.Max(peak, Mathf.Abs(buf[i]));
            }

            // After scaling, the loudest sample sits at 0.9.
            float gain = 0.9f / peak;
            // The fade is 600 samples (about 13.6 ms) unless the clip is shorter than 4800
            // samples, in which case it is one eighth of the length. Every clip here is at least
            // 9702 samples long.
            int fade = Mathf.Min(buf.Length / 8, 600);
            for (int i = 0; i < buf.Length; i++)
            {
                buf[i] *= gain;
                // k counts back from the last sample, which gets weight 0, so every clip ends in
                // silence.
                int k = buf.Length - 1 - i;
                if (k < fade)
                {
                    buf[i] *= k / (float)fade;
                }
            }

            return buf;
        }

        static int I(float t)
        {
            // Converts seconds to a sample index, never negative.
            return Mathf.Max(0, Mathf.RoundToInt(t * SR));
        }

        static float Ex(float t, float decay)
        {
            return t < 0f ? 0f : Mathf.Exp(-t / decay);
        }

        // sine voice: decaying exponential pitch glide, plus sine/square blend
        static void Tone(float[] b, float start, float dur, float f0, float f1, float decay, float gain, float attack = 0.002f, float wave = 0f)
        {
            // n is capped at the buffer end. A start past the end makes n negative, and the voice
            // writes nothing.
            int i0 = I(start), n = Mathf.Min(I(dur), b.Length - i0);
            float phase = 0f;
            for (int k = 0; k < n; k++)
            {
                float t = k / (float)SR;
                // Pitch moves from f0 toward f1 with a time constant of dur / 4, covering about
                // 98% of the distance by the end. The 0.001 floor avoids dividing by zero.
                float f = Mathf.Lerp(f0, f1, 1f - Mathf.Exp(-t / Mathf.Max(0.001f, dur * 0.25f)));
                // Phase is summed sample by sample, so the gliding pitch stays continuous.
                phase += Tau * f / SR;
                float v = Mathf.Sin(phase);
                if (wave > 0f)
                {
                    // wave 0 is a pure sine. wave 1 is a square-like wave with some second
                    // harmonic.
                    v = Mathf.Lerp(v, Mathf.Sign(v) * 0.7f + Mathf.Sin(phase * 2f) * 0.2f, wave);
                }

                // Voices add into the buffer. The attack is a linear ramp over attack seconds.
                b[i0 + k] += v * gain * Ex(t, decay) * Mathf.Min(1f, t / attack);
            }
        }

        static void Saw(float[] b, float start, float dur, float f, float gain, float attack, float release, float vibrato = 0f)
        {
            int i0 = I(start), n = Mathf.Min(I(dur), b.Length - i0);
            float p = 0f;
            for (int k = 0; k < n; k++)
            {
                float t = k / (float)SR;
                // p is phase in cycles (0..1). Vibrato bends frequency by ±vibrato at 30 rad/s,
                // about 4.8 Hz.
                p += f * (1f + vibrato * Mathf.Sin(t * 30f)) / SR;
                p -= Mathf.Floor(p);
                // Rises linearly over attack and falls linearly, reaching zero exactly at dur.
                float env = Mathf.Min(1f, t / attack) * Mathf.Clamp01((dur - t) / release);
                b[i0 + k] += (p * 2f - 1f) * gain * env;
            }
        }

        // filtered noise: one-pole lowpass, or that minus its own second lowpass
        static void Noise(float[] b, Rng n, float start, float dur, float decay, float gain, float lp, float hp = 0f)
        {
            int i0 = I(start), len = Mathf.Min(I(dur), b.Length - i0);
            float low = 0f, band = 0f;
            for (int k = 0; k < len; k++)
            {
                float t = k / (float)SR;
                // One-pole lowpass: lp near 1 passes almost everything, and smaller values darken
                // the noise.
                low += (n.Next() - low) * lp;
                band += (low - band) * hp;
                // Subtracting the second lowpass removes the lows, leaving a band. With hp 0, band
                // never moves and plain low is used.
                b[i0 + k] += (hp > 0f ? low - band : low) * gain * Ex(t, decay);
            }
        }

        // struck partial
        static void Bell(float[] b, float start, float f, float decay, float gain)
        {
            // Six time constants long, so the partial has fallen to about 0.25% when it is cut.
            Tone(b, start, decay * 6f, f, f, decay, gain, 0.0006f);
        }

        // turret: two tight reports in quick succession
        static void FireTurret(float[] b, Rng n)
        {
            for (int r = 0; r < 2; r++)
            {
                // The second report starts 55 ms after the first.
                float t0 = r * 0.055f;
                Noise(b, n, t0, 0.1f, 0.022f, 1.1f, 0.7f, 0.05f);
                Tone(b, t0, 0.12f, 420f, 110f, 0.04f, 0.9f, 0.002f);
                Tone(b, t0, 0.05f, 2400f, 1200f, 0.012f, 0.25f, 0.0005f, 0.6f);
            }
        }

        // shatter: two detuned falling tones, a high ring and a low thump under
        // a tremolo, then a short click
        static void FireShatter(float[] b, Rng n)
        {
            Tone(b, 0f, 0.5f, 1500f, 340f, 0.16f, 0.6f, 0.004f);
            Tone(b, 0f, 0.5f, 1540f, 352f, 0.16f, 0.5f, 0.004f);
            Tone(b, 0.01f, 0.5f, 3300f, 3300f, 0.2f, 0.25f, 0.003f);
            Tone(b, 0f, 0.3f, 90f, 50f, 0.1f, 0.8f, 0.002f);
            // Tremolo at 38 Hz between 0.4 and 1.0. It runs before the click below, so the click
            // is not modulated.
            for (int i = 0; i < b.Length; i++)
            {
                float t = i / (float)SR;
                b[i] *= 0.7f + 0.3f * Mathf.Sin(t * Tau * 38f);
            }
            Noise(b, n, 0f, 0.05f, 0.01f, 0.5f, 0.9f, 0.1f);
        }

        // frost: an airy noise layer under bright bell chimes and a falling tone
        static void FireFrost(float[] b, Rng n)
        {
            Noise(b, n, 0f, 0.5f, 0.12f, 0.35f, 0.5f, 0.02f);
            Bell(b, 0f, 1980f, 0.1f, 0.55f);
            Bell(b, 0f, 2970f, 0.07f, 0.4f);
            Bell(b, 0.02f, 4410f, 0.06f, 0.3f);
            Bell(b, 0.05f, 3320f, 0.09f, 0.3f);
            Tone(b, 0f, 0.3f, 700f, 240f, 0.08f, 0.6f, 0.002f);
        }

        // mortar launch: a low thud, a lowpassed rumble, a click and a gritty falling tone
        static void FireMortar(float[] b, Rng n)
        {
            Tone(b, 0f, 0.5f, 130f, 34f, 0.11f, 1.2f, 0.002f);
            Noise(b, n, 0f, 0.3f, 0.05f, 1f, 0.18f, 0f);
            Noise(b, n, 0f, 0.03f, 0.006f, 0.8f, 0.9f, 0.1f);
            Tone(b, 0.04f, 0.4f, 380f, 150f, 0.08f, 0.4f, 0.01f, 0.4f);
        }

        // marksman: a sharp crack, a falling whine, a low boom and a faint ringing tail
        static void FireMarksman(float[] b, Rng n)
        {
            Noise(b, n, 0f, 0.06f, 0.008f, 1.6f, 0.95f, 0.15f);
            Tone(b, 0f, 0.25f, 3200f, 220f, 0.05f, 0.8f, 0.0005f);
            Tone(b, 0f, 0.6f, 100f, 40f, 0.14f, 1.1f, 0.002f);
            Noise(b, n, 0.02f, 0.5f, 0.17f, 0.4f, 0.12f, 0f);
            Tone(b, 0.18f, 0.6f, 1300f, 1300f, 0.25f, 0.12f, 0.01f);
            Tone(b, 0.3f, 0.5f, 90f, 60f, 0.1f, 0.15f, 0.02f);
        }

        // deep sub boom + impact noise + a scatter of debris cracks
        static void MortarImpact(float[] b, Rng n)
        {
            Tone(b, 0f, 1f, 90f, 22f, 0.26f, 1.5f, 0.002f);
            Noise(b, n, 0f, 0.9f, 0.2f, 1.3f, 0.13f, 0f);
            Noise(b, n, 0f, 0.15f, 0.025f, 1f, 0.85f, 0.08f);
            for (int i = 0; i < 10; i++)
            {
                // Debris hits start every 70 ms plus up to 30 ms of random jitter, and each one is
                // quieter than the last.
                Noise(b, n, 0.1f + i * 0.07f + Mathf.Abs(n.Next()) * 0.03f, 0.04f, 0.012f, 0.25f * Ex(i * 0.07f, 0.4f), 0.6f, 0.05f);
            }
        }

        // helmet pop: a click and a dull pop over a cluster of bells, a detuned
        // ringing pair, then three small trailing ticks
        static void HelmetPop(float[] b, Rng n)
        {
            Noise(b, n, 0f, 0.012f, 0.002f, 1.4f, 1f, 0.2f);
            Tone(b, 0f, 0.14f, 230f, 120f, 0.035f, 1.2f, 0.0005f);
            Tone(b, 0f, 0.06f, 520f, 1300f, 0.014f, 0.5f, 0.0004f);
            float[] partials = { 612f, 1325f, 2110f, 2975f, 4130f };
            float[] d = { 0.22f, 0.16f, 0.1f, 0.07f, 0.04f };
            float[] g = { 0.9f, 0.6f, 0.45f, 0.3f, 0.2f };
            for (int i = 0; i < partials.Length; i++)
            {
                Bell(b, 0f, partials[i], d[i], g[i]);
                // A second copy 1.2% sharp makes each partial beat.
                Bell(b, 0f, partials[i] * 1.012f, d[i] * 1.1f, g[i] * 0.6f);
            }
            // This pair is 6 Hz apart, giving a slow beating ring.
            Tone(b, 0.015f, 0.9f, 1480f, 1470f, 0.34f, 0.35f, 0.002f);
            Tone(b, 0.015f, 0.9f, 1486f, 1476f, 0.3f, 0.28f, 0.002f);
            for (int i = 0; i < 3; i++)
            {
                float t = 0.11f + i * 0.075f;
                float ga = 0.3f * Ex(i * 0.075f, 0.12f);
                Noise(b, n, t, 0.02f, 0.004f, ga, 1f, 0.15f);
                Bell(b, t, 900f + i * 330f, 0.03f, ga);
            }
        }

        // build: two hammer taps, then a rising tone and a bright ping
        static void Build(float[] b, Rng n)
        {
            Tone(b, 0f, 0.15f, 160f, 70f, 0.05f, 1f, 0.002f);
            Noise(b, n, 0f, 0.04f, 0.01f, 0.7f, 0.5f, 0.05f);
            Tone(b, 0.1f, 0.15f, 220f, 90f, 0.05f, 0.9f, 0.002f);
            Noise(b, n, 0.1f, 0.04f, 0.01f, 0.7f, 0.5f, 0.05f);
            Tone(b, 0.2f, 0.3f, 600f, 1200f, 0.12f, 0.45f, 0.01f, 0.3f);
            Bell(b, 0.26f, 1760f, 0.08f, 0.35f);
        }

        // upgrade: a quick bright arpeggio (C5 E5 G5 C6) that blooms on the top note
        static void Upgrade(float[] b, Rng n)
        {
            float[] notes = { 523.25f, 659.25f, 783.99f, 1046.5f };
            for (int k = 0; k < notes.Length; k++)
            {
                // Notes start 75 ms apart.
                Tone(b, k * 0.075f, 0.5f, notes[k], notes[k], 0.16f, 0.5f, 0.004f, 0.2f);
                Bell(b, k * 0.075f, notes[k] * 2f, 0.12f, 0.25f);
            }
            Noise(b, n, 0.2f, 0.4f, 0.12f, 0.12f, 0.9f, 0.05f);
        }

        // sell: a two-note rising coin chime with a soft click
        static void Sell(float[] b, Rng n)
        {
            Bell(b, 0f, 2350f, 0.1f, 0.7f);
            Bell(b, 0.07f, 3140f, 0.14f, 0.7f);
            Bell(b, 0.07f, 1570f, 0.1f, 0.3f);
            Noise(b, n, 0f, 0.02f, 0.004f, 0.4f, 1f, 0.2f);
        }

        // base hit: a low thud and noise under a buzzing two-saw alarm with tremolo
        static void BaseHit(float[] b, Rng n)
        {
            Tone(b, 0f, 0.5f, 110f, 38f, 0.12f, 1.3f, 0.002f);
            Noise(b, n, 0f, 0.2f, 0.04f, 0.9f, 0.3f, 0f);
            Saw(b, 0.02f, 0.5f, 232f, 0.3f, 0.005f, 0.25f);
            Saw(b, 0.02f, 0.5f, 246f, 0.3f, 0.005f, 0.25f);
            // |sin| at 12 Hz pulses 24 times a second between 0.6 and 1. Applied last, it shapes
            // every layer above.
            for (int i = 0; i < b.Length; i++)
            {
                float t = i / (float)SR;
                b[i] *= 0.6f + 0.4f * Mathf.Abs(Mathf.Sin(t * Tau * 12f));
            }
        }

        // base critical: four rounds of a two-tone saw alarm over low thumps
        static void BaseCritical(float[] b, Rng n)
        {
            for (int r = 0; r < 4; r++)
            {
                float t = r * 0.3f;
                Saw(b, t, 0.14f, 880f, 0.45f, 0.004f, 0.04f);
                Saw(b, t + 0.15f, 0.14f, 620f, 0.45f, 0.004f, 0.04f);
                Tone(b, t, 0.25f, 90f, 45f, 0.09f, 0.9f, 0.002f);
                Tone(b, t + 0.1f, 0.2f, 80f, 45f, 0.07f, 0.6f, 0.002f);
            }
            Noise(b, n, 0f, 0.1f, 0.02f, 0.6f, 0.4f);
        }

        // wave start: a low boom, a swelling detuned saw chord, then a held
        // note over a low pulse
        static void WaveStart(float[] b, Rng n)
        {
            Tone(b, 0f, 0.7f, 70f, 35f, 0.3f, 1.2f, 0.002f);
            Noise(b, n, 0f, 0.3f, 0.07f, 0.6f, 0.2f);
            float[] chord = { 110f, 165f, 220f, 277f };
            for (int i = 0; i < chord.Length; i++)
            {
                Saw(b, 0.05f, 1.4f, chord[i], 0.22f, 0.15f, 0.7f, 0.004f);
                // Each chord note is doubled 0.6% sharp for a wide, beating sound.
                Saw(b, 0.05f, 1.4f, chord[i] * 1.006f, 0.18f, 0.15f, 0.7f, 0.004f);
            }
            Saw(b, 0.55f, 0.9f, 330f, 0.2f, 0.05f, 0.6f);
            Tone(b, 0.55f, 0.6f, 55f, 55f, 0.3f, 0.5f, 0.002f);
        }

        // build phase: C5 then G5 over a low C4, with a bell an octave above G5
        static void BuildPhase(float[] b, Rng n)
        {
            Tone(b, 0f, 0.8f, 523.25f, 523.25f, 0.3f, 0.5f, 0.01f);
            Tone(b, 0.18f, 0.8f, 783.99f, 783.99f, 0.35f, 0.5f, 0.01f);
            Bell(b, 0.18f, 1567.98f, 0.2f, 0.25f);
            Tone(b, 0f, 0.9f, 261.6f, 261.6f, 0.4f, 0.3f, 0.05f);
        }

        // tiny deterministic noise, one per clip
        sealed class Rng
        {
            uint _s;

            public Rng(uint seed)
            {
                // A zero state would make xorshift return 0 forever.
                _s = seed == 0 ? 1u : seed;
            }

            public float Next()
            {
                unchecked
                {
                    _s ^= _s << 13;
                    _s ^= _s >> 17;
                    _s ^= _s << 5;
                }

                // Maps the 32-bit state to [-1, 1).
                return (_s / 4294967296f) * 2f - 1f;
            }
        }
    }
}
