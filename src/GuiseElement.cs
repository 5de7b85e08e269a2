/*
 * Holds the tuning for each built-in effect: colour, particle sprite, emission, motion, noise, and
 * the strength of the shell and light. Of is the only way in, and it fills a shared table the
 * first time it is called. Ramp turns an element's single colour into a colour-and-fade curve over
 * a particle's life.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BRATAVIK.Huskarl
{
    // What an effect is made of: colour, sprite, emission and light, per built-in key.
    internal sealed class GuiseElement
    {
        internal string Key;
        internal Color Colour;
        internal GuiseSprite Sprite;
        internal float Rate;
        internal float Lifetime;
        internal float Speed;
        internal float SizeMin;
        internal float SizeMax;
        internal float Gravity;
        internal Vector3 Drift;
        internal float Stretch;
        internal float Noise;
        internal float NoiseFrequency;
        internal bool GrowThenShrink;
        internal bool Arcs;
        internal float ShellStrength;
        internal float LightIntensity;
        internal float LightRange;

        /// <summary>
        /// Null until the first call to Of; after that it is filled once and never replaced.
        /// </summary>
        private static Dictionary<string, GuiseElement> _table;

        internal Gradient Ramp()
        {
            var ramp = new Gradient();
            // Three quarters of the way to white. For ember (1, 0.45, 0.12) this gives about (1,
            // 0.86, 0.78).
            Color hot = Color.Lerp(Colour, Color.white, 0.75f);
            Color cold = Colour;
            // A darkened tint: a quarter of the red and green, and a little more of the blue
            // (0.3).
            Color ash = new Color(Colour.r * 0.25f, Colour.g * 0.25f, Colour.b * 0.3f);
            // The colour runs hot, reaches the base colour at 35% of life, then goes to ash. Alpha
            // rises from zero by 15%, eases to 0.8 at 60%, and falls back to zero, so particles
            // fade in and out instead of popping.
            ramp.SetKeys(
                new[] { new GradientColorKey(hot, 0f), new GradientColorKey(cold, 0.35f), new GradientColorKey(ash, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.15f), new GradientAlphaKey(0.8f, 0.6f), new GradientAlphaKey(0f, 1f) });
            return ramp;
        }

        internal static GuiseElement Of(string key)
        {
            // Null or empty, which is the "no effect" value, returns null before the table is
            // built.
            if (string.IsNullOrEmpty(key)) return null;
            Build();
            GuiseElement found;
            // Any key other than the five in the table also gives null, so callers must handle
            // null.
            return _table.TryGetValue(key, out found) ? found : null;
        }

        private static void Build()
        {
            if (_table != null) return;
            // Fields an entry leaves unset stay at zero or false; only storm sets Arcs, and only
            // barrow sets Drift.
            _table = new Dictionary<string, GuiseElement>
            {
                { "ember", new GuiseElement { Key = "ember", Colour = new Color(1f, 0.45f, 0.12f),
                    Sprite = GuiseSprite.Flame, Rate = 130f, Lifetime = 0.9f, Speed = 0.35f,
                    SizeMin = 0.10f, SizeMax = 0.19f, Gravity = -0.55f, GrowThenShrink = true,
                    ShellStrength = 0.85f, LightIntensity = 1.3f, LightRange = 3.4f } },
                { "rime", new GuiseElement { Key = "rime", Colour = new Color(0.62f, 0.9f, 1f),
                    Sprite = GuiseSprite.Crystal, Rate = 40f, Lifetime = 1.6f, Speed = 0.12f,
                    SizeMin = 0.05f, SizeMax = 0.10f, Gravity = 0.06f, Noise = 0.10f, NoiseFrequency = 0.6f,
                    ShellStrength = 0.6f, LightIntensity = 0.8f, LightRange = 2.8f } },
                { "storm", new GuiseElement { Key = "storm", Colour = new Color(1f, 0.9f, 0.3f),
                    Sprite = GuiseSprite.Streak, Rate = 45f, Lifetime = 0.12f, Speed = 0.9f,
                    SizeMin = 0.035f, SizeMax = 0.07f, Gravity = 0f, Stretch = 3f,
                    Noise = 0.35f, NoiseFrequency = 4f, Arcs = true,
                    ShellStrength = 0.7f, LightIntensity = 1.4f, LightRange = 3.6f } },
                { "venom", new GuiseElement { Key = "venom", Colour = new Color(0.45f, 0.85f, 0.2f),
                    Sprite = GuiseSprite.Blob, Rate = 14f, Lifetime = 1.4f, Speed = 0.05f,
                    SizeMin = 0.07f, SizeMax = 0.12f, Gravity = 1.1f, Stretch = 2.6f,
                    ShellStrength = 0.45f, LightIntensity = 0.7f, LightRange = 2.4f } },
                { "barrow", new GuiseElement { Key = "barrow", Colour = new Color(0.8f, 0.95f, 0.9f),
                    Sprite = GuiseSprite.Dot, Rate = 12f, Lifetime = 2.4f, Speed = 0.08f,
                    SizeMin = 0.09f, SizeMax = 0.16f, Gravity = -0.05f, Drift = new Vector3(0f, 0.22f, 0f),
                    Noise = 0.45f, NoiseFrequency = 0.4f,
                    ShellStrength = 0.5f, LightIntensity = 0.8f, LightRange = 2.6f } }
            };
        }
    }
}
