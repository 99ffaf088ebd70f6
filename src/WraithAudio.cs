using UnityEngine;

namespace WraithMod;

// Generates the two procedural clips at startup:
//
//   Whisper — a short randomised scheme of human vowel "words" (close-mic,
//             with treble consonants and hisses) shaped by a faraway hall
//             reverb. Almost-speech from nowhere.
//   Shriek  — a brief high screech: bands of noise sliding down under a fast
//             flutter. The flashlight warning.
//
// No recording assets.
public static class WraithAudio
{
    /// <summary>
    /// Every length below is seconds times this rate, so half a second is 22050 samples and the
    /// whisper's 10 s is 441000.
    /// </summary>
    const int Rate = 44100;

    // Vowel formant sets (F1, F2, F3) for closed/openish/bright/dark/rounded.
    static readonly float[][] Vowels = {
        new [] { 800f, 1200f, 2500f }, new [] { 400f, 2000f, 2600f },
        new [] { 300f, 2300f, 3000f }, new [] { 500f, 900f,  2400f },
        new [] { 330f, 800f,  2300f },
    };

    static AudioClip _whisper, _shriek;
    /// <summary>
    /// Each clip is generated on first read, and the same object is returned after that.
    /// </summary>
    public static AudioClip Whisper => _whisper ??= ToClip("WraithWhisper", MakeWhisper());
    public static AudioClip Shriek  => _shriek  ??= ToClip("WraithShriek",  MakeShriek());

    static AudioClip ToClip(string name, float[] data)
    {
        // Mono and fully in memory; the length is in samples, one per array element.
        var clip = AudioClip.Create(name, data.Length, 1, Rate, false);
        clip.SetData(data, 0);
        return clip;
    }

    // --- tiny RNG (LCG), so the generated whisper is reproducible-ish ---
    class Lcg
    {
        uint _s;
        public Lcg(uint seed) { _s = seed; }
        /// <summary>
        /// The state wraps modulo 2^32, so a given seed always yields the same sequence; dividing
        /// by 2^32 scales it to roughly 0..1.
        /// </summary>
        public float Next() { _s = _s * 1664525u + 1013904223u; return _s / 4294967296f; }
        public float Bi() => Next() * 2f - 1f;
    }

    // Band-pass resonance, RBJ coefficients.
    class Bpf
    {
        float b0, b2, a1, a2, x1, x2, y1, y2;
        public void Set(float freq, float q)
        {
            // Keeps the centre below 0.45 of the rate (19845 Hz) so the angle stays under pi; a
            // 6200 Hz hiss scaled by 1.17 is 7254 Hz and passes unclamped.
            freq = Mathf.Clamp(freq, 20f, Rate * 0.45f);
            float w = 2f * Mathf.PI * freq / Rate, cos = Mathf.Cos(w);
            float alpha = Mathf.Sin(w) / (2f * q), a0 = 1f + alpha;
            // The band-pass b1 term is zero, which is why Run has no x1 product.
            b0 = alpha / a0; b2 = -alpha / a0; a1 = -2f * cos / a0; a2 = (1f - alpha) / a0;
        }
        public float Run(float x)
        {
            // Filter history survives Set, so retuning every 64 samples glides on without
            // restarting the filter.
            float y = b0 * x + b2 * x2 - a1 * y1 - a2 * y2;
            x2 = x1; x1 = x; y2 = y1; y1 = y;
            return y;
        }
    }

    // --- a randomised faux-word: a quick chain of vowels and consonants with
    // varied pitch/strength and little gaps, eaten by an exaggerated hall ---
    static float[] MakeWhisper()
    {
        int total = (int)(Rate * 10f);
        var data = new float[total];
        // Three voices, different sizes/pitches, different times, same hall.
        Voice(data, 101, 1.00f, 1.00f, 0.0f);
        // Fixed seeds make the three voices identical on every start; the offsets stagger them by
        // 0.37 s and 0.81 s.
        Voice(data, 202, 0.84f, 0.65f, 0.37f);
        Voice(data, 303, 1.17f, 0.42f, 0.81f);
        Undertone(data, 404);

        // Big dark hall + a late wash for the faraway "ssshhh" feel.
        float[] wet = Reverb(data, loop: true);
        // Starting the peak above zero keeps the normalising division defined even for a silent
        // mix.
        var mix = new float[total]; float peak = 0.0001f;
        for (int i = 0; i < total; i++)
        {
            mix[i] = data[i] * 0.62f + wet[i] * 0.55f;
            peak = Mathf.Max(peak, Mathf.Abs(mix[i]));
        }
        // Scales the loudest sample to 0.80.
        for (int i = 0; i < total; i++) mix[i] = mix[i] / peak * 0.80f;
        return mix;
    }

    static void Voice(float[] buf, uint seed, float formantScale, float gain, float startOffsetSec)
    {
        int total = buf.Length;
        var r = new Lcg(seed);
        var f1 = new Bpf(); var f2 = new Bpf(); var f3 = new Bpf(); var fz = new Bpf();
        // n is the write position and wraps with % total, so sound running past the end lands at
        // the start and the clip loops without a seam. written counts only what has been laid
        // down, so the start offset doesn't shorten a voice.
        int n = (int)(startOffsetSec * Rate);
        int written = 0;
        int vowel = (int)(r.Next() * 5);
        // Stops once fewer than half a second (22050 samples) is left to fill; the last sentence
        // may still overshoot and wrap onto the start.
        while (written < total - Rate / 2)
        {
            int words = 2 + (int)(r.Next() * 3);        // two..four words per sentence
            for (int w = 0; w < words; w++)
            {
                int sounds = 1 + (int)(r.Next() * 3);   // one..three sounds per word
                for (int s = 0; s < sounds; s++)
                {
                    // consonant: hush / sshhh / little ch-clip / nothing
                    float c = r.Next();
                    float cfreq = c < 0.30f ? 6200f : c < 0.55f ? 3000f : c < 0.80f ? 1500f : 0f;
                    // A consonant lasts 0.06 to 0.14 s (2646 to 6174 samples); the no-consonant
                    // case writes and advances nothing.
                    int clen = cfreq > 0 ? (int)(Rate * (0.06f + r.Next() * 0.08f)) : 0;
                    if (cfreq > 0) fz.Set(cfreq * formantScale, 1.6f);
                    for (int i = 0; i < clen; i++)
                    {
                        float env = Mathf.Sin((float)i / clen * Mathf.PI) * 0.55f;
                        int idx = (n + i) % total;
                        buf[idx] += fz.Run(r.Bi()) * env * gain;
                    }
                    n += clen; written += clen;

                    // vowel: glides into the next one, breathy, low pitch
                    int target = (int)(r.Next() * 5);
                    int span = (int)(Rate * (0.22f + r.Next() * 0.38f));
                    float vol = 0.7f + r.Next() * 0.3f;
                    for (int i = 0; i < span; i++)
                    {
                        float p = (float)i / span;
                        // Coefficients are recomputed every 64 samples (about 1.5 ms), often
                        // enough for a smooth glide.
                        if ((i & 63) == 0)
                        {
                            float g = Mathf.SmoothStep(0f, 1f, p);
                            f1.Set(Mathf.Lerp(Vowels[vowel][0], Vowels[target][0], g) * formantScale, 9f);
                            f2.Set(Mathf.Lerp(Vowels[vowel][1], Vowels[target][1], g) * formantScale, 11f);
                            f3.Set(Mathf.Lerp(Vowels[vowel][2], Vowels[target][2], g) * formantScale, 13f);
                        }
                        // Fades in over the first 18% and out over the last 35%; for a 0.3 s vowel
                        // that is 54 ms up and 105 ms down.
                        float env = Mathf.Min(1f, p / 0.18f) * Mathf.Min(1f, (1f - p) / 0.35f) * vol;
                        float x = r.Bi();
                        float y = f1.Run(x) * 1.0f + f2.Run(x) * 0.7f + f3.Run(x) * 0.35f;
                        int idx = (n + i) % total;
                        // The high-Q bands pass only a sliver of the noise, so this lifts the
                        // vowels back toward the consonants' level.
                        buf[idx] += y * env * gain * 2.2f;
                    }
                    // The next vowel glides on from where this one ended.
                    vowel = target; n += span; written += span;

                    int gap = (int)(Rate * (0.03f + r.Next() * 0.06f));
                    n += gap; written += gap;
                }
                // longer gap between words
                int wg = (int)(Rate * (0.12f + r.Next() * 0.25f));
                n += wg; written += wg;
            }
            // long dead gap between "sentences"
            int sg = (int)(Rate * (0.6f + r.Next() * 0.9f));
            n += sg; written += sg;
        }
    }

    // Low, slow, breathy swell that carries no words — gives it "far away" weight.
    static void Undertone(float[] buf, uint seed)
    {
        int total = buf.Length;
        var r = new Lcg(seed);
        var lp = new Bpf(); lp.Set(260f, 0.9f);
        for (int i = 0; i < total; i++)
        {
            float t = (float)i / Rate;
            // A 5 s swell period gives exactly two swells in the 10 s clip, and the 55 Hz hum and
            // its 0.3 Hz wobble also finish whole cycles, so the undertone loops seamlessly.
            float swell = 0.55f + 0.45f * Mathf.Sin(2f * Mathf.PI * t / 10f * 2f);
            float n = lp.Run(r.Bi()) * 0.9f;
            float hum = Mathf.Sin(2f * Mathf.PI * 55f * t) * 0.05f * (0.7f + 0.3f * Mathf.Sin(2f * Mathf.PI * 0.3f * t));
            buf[i] += (n + hum) * swell * 0.35f;
        }
    }

    // --- "inside a pipe" reverb: a ring of diffusion for a slightly fluttery
    // pipe tail, then a couple of allpasses to throw it to the far end of a
    // cave. Dark trail. No pre-delay in the pipe lines, so nothing hides. ---
    static float[] Reverb(float[] dry, bool loop = true)
    {
        int total = dry.Length;
        // Each line's delay is its buffer length, 1.6 times these values: 1557 becomes 2491
        // samples, about 56 ms.
        int[] pipeLen = { 1557, 1617, 1491, 1422 };   // short; recirculate for the tunnel
        int[] throwLen = { 225, 556 };                // allpass to mix the pipe out
        var pipe = new float[4][];
        var pidx = new int[4]; var plp = new float[4];   // per-line feedback lowpass
        for (int i = 0; i < 4; i++) pipe[i] = new float[(int)(pipeLen[i] * 1.6f)];
        var ap = new float[2][]; var apIdx = new int[2];
        for (int i = 0; i < 2; i++) ap[i] = new float[throwLen[i]];
        var result = new float[total];

        // when looping, a first pass fills the lines so the tail wraps around
        for (int pass = loop ? 0 : 1; pass < 2; pass++)
        {
            for (int n = 0; n < total; n++)
            {
                float inp = dry[n] * 0.3f, disp = 0f;
                for (int i = 0; i < 4; i++)
                {
                    var d = pipe[i];
                    float outp = d[pidx[i]];
                    // One-pole lowpass in each feedback path; with the 0.84 feedback below 1 the
                    // tail always decays.
                    plp[i] = outp * 0.70f + plp[i] * 0.30f;     // crush the top-end ring
                    d[pidx[i]] = inp + plp[i] * 0.84f;
                    pidx[i] = (pidx[i] + 1) % d.Length;
                    disp += outp;
                }
                float y = disp;
                for (int i = 0; i < 2; i++)
                {
                    var d = ap[i];
                    const float g = 0.5f;
                    float del = d[apIdx[i]];
                    float out2 = -y + del;
                    d[apIdx[i]] = y + del * g;
                    apIdx[i] = (apIdx[i] + 1) % d.Length;
                    y = out2;
                }
                if (pass == 1) result[n] = y;   // only keep the second pass
            }
        }
        return result;
    }

    // Brief, high, decaying screech through the hall.
    static float[] MakeShriek()
    {
        // 0.9 s of screech (39690 samples), then 0.8 s (35280) of silence for the reverb to ring
        // into.
        const int atk = (int)(Rate * 0.9f);
        const int tail = (int)(Rate * 0.8f);
        int total = atk + tail;
        var data = new float[total];
        var r = new Lcg(777);
        var h1 = new Bpf(); var h2 = new Bpf(); var h3 = new Bpf();
        for (int i = 0; i < atk; i++)
        {
            float p = (float)i / atk;
            if ((i & 63) == 0)
            {
                h1.Set(Mathf.Lerp(7200f, 5200f, p), 2.2f);
                h2.Set(Mathf.Lerp(4200f, 3000f, p), 1.1f);
                h3.Set(Mathf.Lerp(1600f, 1100f, p), 1.4f);
            }
            float n = r.Bi();
            float y = h1.Run(n) * 1.0f + h2.Run(n) * 0.7f + h3.Run(n) * 0.25f;
            // Rises over the first 2.5% (about 22 ms), then (1 - p)^1.8 pulls it to zero by the
            // end of the screech.
            float env = Mathf.Min(1f, p / 0.025f) * (0.85f + 0.15f * Mathf.Sin(p * Mathf.PI)) * Mathf.Pow(1f - p, 1.8f);
            // A 23 Hz flutter swinging the level between 0.70 and 1.0.
            float warble = 0.85f + 0.15f * Mathf.Sin(2f * Mathf.PI * 23f * i / Rate);
            data[i] = y * env * warble;
        }

        // The shriek plays once, so its tail must not wrap onto its onset.
        float[] wet = Reverb(data, loop: false);
        var result = new float[total]; float peak = 0.0001f;
        for (int i = 0; i < total; i++)
        {
            result[i] = data[i] * 0.8f + wet[i] * 0.5f;
            peak = Mathf.Max(peak, Mathf.Abs(result[i]));
        }
        // Scales the loudest sample to 0.85.
        for (int i = 0; i < total; i++) result[i] = result[i] / peak * 0.85f;
        return result;
    }
}
