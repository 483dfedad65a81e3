/*
 * Builds two mono clips, a rising charge and a falling blast, by computing every sample at 44.1
 * kHz, and plays clips through 3D sources attached to objects. Each clip property builds its clip
 * through Make on first access and keeps it in a static field. Make passes one fresh Synth per
 * clip to the sample function; its phase accumulators and smoothed noise carry state from one
 * sample to the next. Attach returns null on any exception, so callers must handle a missing
 * source.
 */
using System;
using UnityEngine;

namespace WishDragon
{
    /// <summary>
    /// Zvuky se syntetizují v kódu - žádné soubory, žádný audio balíček,
    /// všechno se vypočítá jednou a v paměti je jen to, co se používá.
    /// </summary>
    internal static class Sfx
    {
        /// <summary>
        /// Sample rate in Hz, used both for clip length and for the per-sample phase step 2πf /
        /// Rate.
        /// </summary>
        private const int Rate = 44100;

        private static AudioClip _charge;
        private static AudioClip _blast;

        /// <summary>
        /// 4.3 s clip. k rises from 0 to 1 over the first 2.4 s and the pitch follows k squared
        /// from 110 to 520 Hz, so at t = 1.2 s, k = 0.5 and f = 110 + 410 × 0.25 = 212.5 Hz. Volume
        /// fades in over 1/8 s, out over the last 1/6 s, and grows from 0.45 to 1 with k, under a
        /// 20 % tremolo speeding from 6 to 22 Hz.
        /// </summary>
        public static AudioClip Charge => _charge != null ? _charge : (_charge = Make("Beam Charge", 4.3f, (t, len, s) =>
        {
            float k = Mathf.Clamp01(t / 2.4f);
            float f = Mathf.Lerp(110f, 520f, k * k);
            // Phase is added up sample by sample rather than computed as f times t, so the
            // changing pitch sweeps without jumps.
            s.Phase += 2 * Math.PI * f / Rate;
            s.Phase2 += 2 * Math.PI * f * 2.01 / Rate;   // lehce rozladěná oktáva = svit
            float mod = 0.8f + 0.2f * Mathf.Sin(t * 2f * Mathf.PI * Mathf.Lerp(6f, 22f, k));
            float env = Mathf.Clamp01(t * 8f) * Mathf.Clamp01((len - t) * 6f) * Mathf.Lerp(0.45f, 1f, k);
            float v = ((float)Math.Sin(s.Phase) * 0.5f + (float)Math.Sin(s.Phase2) * 0.22f
                     + s.Noise(0.25f) * 0.12f) * mod;
            return v * env * 0.7f;
        }));

        /// <summary>
        /// 1.7 s clip: a tone sliding from 190 to 70 Hz over the first 0.6 s, mixed with louder
        /// noise. It rises in 1/60 s and decays as (1 - t/len)^1.6, reaching zero at the end.
        /// </summary>
        public static AudioClip Blast => _blast != null ? _blast : (_blast = Make("Beam Blast", 1.7f, (t, len, s) =>
        {
            float f = Mathf.Lerp(190f, 70f, Mathf.Clamp01(t / 0.6f));
            s.Phase += 2 * Math.PI * f / Rate;
            float env = Mathf.Clamp01(t * 60f) * Mathf.Pow(Mathf.Clamp01(1f - t / len), 1.6f);
            return ((float)Math.Sin(s.Phase) * 0.6f + s.Noise(0.35f) * 0.9f) * env * 0.9f;
        }));

        private class Synth
        {
            public double Phase, Phase2;
            /// <summary>
            /// The fixed seed 11 makes the noise, and so each clip, the same on every run.
            /// </summary>
            private readonly System.Random _rng = new(11);
            private float _noise;
            /// <summary>
            /// One-pole smoothing: each call moves the previous value toward a new random value in
            /// [-1, 1] by the fraction smooth, so lower values give duller noise.
            /// </summary>
            public float Noise(float smooth)
            {
                _noise = Mathf.Lerp(_noise, (float)_rng.NextDouble() * 2f - 1f, smooth);
                return _noise;
            }
        }

        private static AudioClip Make(string name, float length, Func<float, float, Synth, float> sample)
        {
            // The sample count is rate times length, truncated; for example, 1.7 s gives 74970
            // samples.
            int n = (int)(Rate * length);
            var data = new float[n];
            var synth = new Synth();
            for (int i = 0; i < n; i++)
                data[i] = Mathf.Clamp(sample(i / (float)Rate, length, synth), -1f, 1f);
            var clip = AudioClip.Create(name, n, 1, Rate, false);
            clip.SetData(data, 0);
            // Keeps the cached clip from being unloaded as an unused asset while the static field
            // still refers to it.
            clip.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return clip;
        }

        /// <summary>
        /// Připojí zdroj k objektu: slyší se kolem něj. Nesmí být nikdy
        /// chyba - vysypaný plugin by zvuk vzal i té ability.
        /// </summary>
        public static AudioSource Attach(GameObject go, AudioClip clip, float volume, float maxDistance)
        {
            // Linear rolloff keeps full volume within 2 m and fades to silence at maxDistance.
            // Output goes through the sound master group when AudioManager exists, otherwise the
            // default output is used.
            try
            {
                var a = go.AddComponent<AudioSource>();
                a.clip = clip;
                a.spatialBlend = 1f;                     // 3D
                a.rolloffMode = AudioRolloffMode.Linear;
                a.minDistance = 2f;
                a.maxDistance = maxDistance;
                a.volume = volume;
                if (AudioManager.instance != null)
                    a.outputAudioMixerGroup = AudioManager.instance.SoundMasterGroup;
                a.Play();
                return a;
            }
            catch (Exception e)
            {
                Plugin.Log.LogDebug($"Sound failed: {e.Message}");
                return null;
            }
        }
    }
}
