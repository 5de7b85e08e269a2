/*
 * Holds the slot machine's small shared services. Safety logs a failure or warning only the first
 * time its key is seen, and Sfx and SlotArt pass their caught exceptions to it. Sfx builds its
 * audio source and synthesised clips on the first sound played, then plays them at the configured
 * volume. SkillCurve turns a stake into a skill raise and prices levels. SlotArt draws reel faces
 * from item icons looked up in the current ObjectDB, falling back to a coloured letter.
 */
using System;
using System.Collections.Generic;
using BRATAVIK.Shared;
using UnityEngine;

namespace BRATAVIK.Huskarl
{
    // Reports each failing place once, so a broken patch leaves the game with its own
    // behaviour instead of spamming the log.
    internal static class Safety
    {
        /// <summary>
        /// Failed and Once share this set, so a key passed to Once that equals a Failed location
        /// silences the other as well.
        /// </summary>
        private static readonly HashSet<string> Reported = new HashSet<string>(System.StringComparer.Ordinal);

        public static void Failed(string where, Exception ex)
        {
            // HashSet.Add returns false for a key already present, so only the first exception
            // from each place is logged, with its full text.
            if (!Reported.Add(where)) return;
            HuskarlPlugin.Log?.LogError(
                "Huskarl: " + where + " threw and was ignored, so the game keeps its own behaviour. " +
                "This is a bug in Huskarl; please report it. It will not be reported again this session.\n" + ex);
        }

        public static void Once(string key, string message)
        {
            if (!Reported.Add(key)) return;
            HuskarlPlugin.Log?.LogWarning("Huskarl: " + message);
        }
    }

    // The slot machine's sounds, synthesised on first use and played as single shots
    // on a non-spatial source this mod owns. They can be turned off and have a volume
    // of their own.
    internal static class Sfx
    {
        private const int SampleRate = 44100;

        /// <summary>
        /// The source and every clip are created together by Build, so they are either all set up
        /// or left null together.
        /// </summary>
        private static AudioSource _source;
        private static bool _built;
        private static AudioClip _tick;
        private static AudioClip _clunk;
        private static AudioClip _lever;
        private static AudioClip _small;
        private static AudioClip _win;
        private static AudioClip _jackpot;
        private static AudioClip _nothing;

        /// <summary>
        /// These are base levels that Play multiplies by SlotVolume and clamps. For example, a
        /// volume of 2 turns Win's 0.8 into 1.6, which is clamped to 1.
        /// </summary>
        internal static void Tick() => Play(() => _tick, 0.35f);
        internal static void ReelStop() => Play(() => _clunk, 0.7f);
        internal static void Lever() => Play(() => _lever, 0.8f);
        internal static void SmallWin() => Play(() => _small, 0.6f);
        internal static void Win() => Play(() => _win, 0.8f);
        internal static void Jackpot() => Play(() => _jackpot, 1f);
        internal static void NoWin() => Play(() => _nothing, 0.45f);

        /// <summary>
        /// The clip is passed as a getter so it is read after Build has filled the fields; passing
        /// the field itself would hand over null on the very first call.
        /// </summary>
        private static void Play(Func<AudioClip> sound, float volume)
        {
            try
            {
                if (!Client.HasUi) return;
                if (!HuskarlPlugin.SlotSounds.Value) return;
                Build();
                AudioClip clip = sound();
                if (clip == null || _source == null) return;
                _source.PlayOneShot(clip, Mathf.Clamp01(volume * HuskarlPlugin.SlotVolume.Value));
            }
            catch (Exception ex) { Safety.Failed("Sfx.Play", ex); }
        }

        private static void Build()
        {
            if (_built) return;
            // Marked before anything is created, so if creation throws partway it is not retried,
            // and Play then finds a null clip or source and stays silent.
            _built = true;

            GameObject host = new GameObject("HuskarlSfx");
            // Kept across scene loads, because _built is never reset and the source must stay
            // valid for the rest of the session.
            UnityEngine.Object.DontDestroyOnLoad(host);
            _source = host.AddComponent<AudioSource>();
            // spatialBlend 0 makes the source fully 2D, so volume does not depend on where the
            // listener is.
            _source.spatialBlend = 0f;
            _source.playOnAwake = false;
            _source.bypassReverbZones = true;
            if (AudioMan.instance != null && AudioMan.instance.m_guiMixer != null)
                _source.outputAudioMixerGroup = AudioMan.instance.m_guiMixer;

            _tick = Blip("hk_tick", 0.035f, 1400f, 1400f, 0.55f);
            _clunk = Blip("hk_clunk", 0.13f, 320f, 130f, 0.85f);
            _lever = Blip("hk_lever", 0.22f, 190f, 90f, 0.7f);
            _small = Arpeggio("hk_small", new[] { 587f, 784f }, 0.11f, 0.55f);
            _win = Arpeggio("hk_win", new[] { 523f, 659f, 784f, 1047f }, 0.1f, 0.6f);
            _jackpot = Arpeggio("hk_jackpot", new[] { 523f, 659f, 784f, 1047f, 1319f, 1568f, 2093f }, 0.13f, 0.75f);
            _nothing = Arpeggio("hk_nothing", new[] { 392f, 330f }, 0.09f, 0.3f);
        }

        // A short tone sweeping from one pitch to another, with a little third harmonic.
        private static AudioClip Blip(string name, float seconds, float fromHz, float toHz, float peak)
        {
            // Example: the tick's 0.035 seconds gives 1543 samples. Max(1, …) keeps very short
            // durations from producing an empty clip.
            int samples = Mathf.Max(1, (int)(seconds * SampleRate));
            float[] data = new float[samples];
            double phase = 0.0;
            for (int i = 0; i < samples; i++)
            {
                float t = (float)i / samples;
                // Squaring t holds the pitch near fromHz early on and sweeps faster towards the
                // end.
                float hz = Mathf.Lerp(fromHz, toHz, t * t);
                // Phase is accumulated sample by sample rather than computed as frequency times
                // time, so the changing pitch does not make the wave jump.
                phase += 2.0 * Math.PI * hz / SampleRate;
                float wave = (float)(Math.Sin(phase) * 0.8 + Math.Sin(phase * 3.0) * 0.2);
                data[i] = wave * Envelope(t) * peak;
            }
            return Make(name, data);
        }

        // Notes started one after another, each ringing on past the next, with a
        // quarter second of tail after the last.
        private static AudioClip Arpeggio(string name, float[] notes, float noteSeconds, float peak)
        {
            int step = Mathf.Max(1, (int)(noteSeconds * SampleRate));
            // Example: the win clip has 4 notes of 4410 samples each plus 11025 samples of tail,
            // for 28665 samples in total.
            int total = step * notes.Length + SampleRate / 4;
            float[] data = new float[total];
            for (int n = 0; n < notes.Length; n++)
            {
                int start = n * step;
                // Each note rings for three steps plus a fifth of a second, clipped at the
                // buffer's end. Win's last note starts at 13230, so it is cut to 15435 samples
                // instead of 22050.
                int length = Mathf.Min(total - start, step * 3 + SampleRate / 5);
                double phase = 0.0;
                for (int i = 0; i < length; i++)
                {
                    float t = (float)i / length;
                    phase += 2.0 * Math.PI * notes[n] / SampleRate;
                    float wave = (float)(Math.Sin(phase) * 0.7 + Math.Sin(phase * 2.0) * 0.2 + Math.Sin(phase * 4.0) * 0.1);
                    // Dividing by the note count keeps the summed notes within peak, since each
                    // wave's amplitude is at most 0.7 + 0.2 + 0.1 = 1.
                    data[start + i] += wave * Envelope(t) * peak / notes.Length;
                }
            }
            return Make(name, data);
        }

        private static float Envelope(float t)
        {
            // Linear attack over the first 2% of the sound, then a curved decay that reaches zero
            // at t = 1. Halfway through the decay, 0.5^2.2 gives about 0.22.
            if (t < 0.02f) return t / 0.02f;
            float decay = (t - 0.02f) / 0.98f;
            return Mathf.Pow(1f - decay, 2.2f);
        }

        private static AudioClip Make(string name, float[] data)
        {
            AudioClip clip = AudioClip.Create(name, data.Length, 1, SampleRate, false);
            clip.SetData(data, 0);
            return clip;
        }
    }

    // How much a spin raises the skill, weighted by the stake against a reference
    // stake and capped, and what the levels cost.
    internal static class SkillCurve
    {
        internal const float RaisePerWager = 1f;
        internal const float Curve = 1.25f;
        internal const float MaxWeight = 20f;

        /// <summary>
        /// Example: staking 200 against a reference of 100 gives 2^1.25, about 2.38. The cap of 20
        /// is reached at about 11 times the reference, and non-positive inputs give 0.
        /// </summary>
        internal static float Weight(int wagerGold, int reference)
        {
            if (wagerGold <= 0 || reference <= 0) return 0f;
            return (float)System.Math.Min(System.Math.Pow(wagerGold / (double)reference, Curve), MaxWeight);
        }

        internal static float Raise(int wagerGold, int reference)
            => RaisePerWager * Weight(wagerGold, reference);

        /// <summary>
        /// Level 0 costs 1, and level 3 costs 4^1.5 × 0.5 + 0.5 = 4.5.
        /// </summary>
        internal static double LevelCost(int level)
            => System.Math.Pow(level + 1, 1.5) * 0.5 + 0.5;

        /// <summary>
        /// Sums the costs of levels 0 to level − 1, so CostTo(0) is 0 and CostTo(2) is 1 + 1.914 =
        /// 2.914.
        /// </summary>
        internal static double CostTo(int level)
        {
            double sum = 0;
            for (int i = 0; i < level; i++) sum += LevelCost(i);
            return sum;
        }

        // How many spins at this stake it takes to reach the level.
        internal static double WagersTo(int level, int wagerGold, int reference)
        {
            float raise = Raise(wagerGold, reference);
            // A zero raise gives infinity instead of a division by zero. At a stake equal to the
            // reference, level 2 takes 2.914 spins.
            return raise <= 0f ? double.PositiveInfinity : CostTo(level) / raise;
        }
    }

    internal static class SlotArt
    {
        // The faces are shown with the items' own icons. Their sprites are looked up
        // rather than assumed, and without them the machine shows letters.
        private static readonly string[] Prefabs =
        {
            "Coins", "RM_Ochre", "RM_Fehu", "RM_Uruz", "RM_Ansuz", "RM_Tiwaz", "RM_Sowilo", "Ruby"
        };

        /// <summary>
        /// Icon indexes this by (int)symbol, and Resolve fills each slot from the prefab at the
        /// same position in Prefabs.
        /// </summary>
        private static readonly Sprite[] _icons = new Sprite[System.Enum.GetValues(typeof(Symbol)).Length];
        /// <summary>
        /// Holds the instance ID of the ObjectDB whose icons are cached. A different ObjectDB
        /// instance causes the icons to be looked up again.
        /// </summary>
        private static int _resolvedForDb;

        internal static Color Colour(Symbol symbol) => symbol switch
        {
            Symbol.Coin  => new Color(0.92f, 0.78f, 0.36f),
            Symbol.Ochre => new Color(0.80f, 0.36f, 0.19f),
            Symbol.Fehu  => new Color(0.56f, 0.75f, 0.56f),
            Symbol.Uruz  => new Color(0.44f, 0.66f, 0.86f),
            Symbol.Ansuz => new Color(0.69f, 0.52f, 0.85f),
            Symbol.Tiwaz => new Color(0.91f, 0.64f, 0.24f),
            _            => new Color(0.91f, 0.26f, 0.24f)
        };

        internal static Sprite Icon(Symbol symbol)
        {
            // Called on every lookup, but after the first pass the ID check makes it return at
            // once. A face whose icon was not found stays null.
            Resolve();
            return _icons[(int)symbol];
        }

        private static void Resolve()
        {
            try
            {
                ObjectDB db = ObjectDB.instance;
                // With no database yet, the cache and ID are left alone, so resolution happens
                // once an ObjectDB exists.
                if (db == null) return;

                int generation = db.GetInstanceID();
                if (_resolvedForDb == generation) return;
                _resolvedForDb = generation;

                for (int i = 0; i < Prefabs.Length; i++)
                {
                    // Cleared first, so a sprite from an earlier database does not survive when
                    // the item is missing from the new one.
                    _icons[i] = null;

                    GameObject prefab = db.GetItemPrefab(Prefabs[i]);
                    ItemDrop item = prefab == null ? null : prefab.GetComponent<ItemDrop>();
                    if (item == null) continue;

                    Sprite[] icons = item.m_itemData.m_shared.m_icons;
                    if (icons != null && icons.Length > 0) _icons[i] = icons[0];
                }
            }
            catch (System.Exception ex) { Safety.Failed("SlotArt.Resolve", ex); }
        }

        internal static void Draw(Rect r, Symbol symbol, float alpha = 1f)
        {
            Color c = Colour(symbol);
            Sprite icon = Icon(symbol);
            if (icon != null && DrawSprite(r, icon, alpha)) return;

            // A plain glyph in the face's own colour, so the reels stay legible even
            // without the item art.
            GUIStyle style = new GUIStyle(Theme.Wordmark);
            style.alignment = TextAnchor.MiddleCenter;
            style.fontSize = Mathf.RoundToInt(r.height * 0.5f);
            style.normal.textColor = new Color(c.r, c.g, c.b, alpha);
            GUI.Label(r, Slots.Name(symbol).Substring(0, 1), style);
        }

        internal static bool DrawSprite(Rect rect, Sprite sprite, float alpha = 1f)
        {
            // Returning false lets Draw fall back to the letter.
            if (sprite == null || sprite.texture == null) return false;
            try
            {
                Rect tr = sprite.textureRect;
                float w = sprite.texture.width, h = sprite.texture.height;
                // Zero sizes are rejected because they are divided by below.
                if (w <= 0 || h <= 0 || tr.width <= 0 || tr.height <= 0) return false;

                Color saved = GUI.color;
                // GUI.color tints whatever is drawn, so a white colour with reduced alpha only
                // fades the icon. The previous colour is restored so later GUI calls are not
                // affected.
                if (alpha < 1f) GUI.color = new Color(1f, 1f, 1f, alpha);
                // The sprite's pixel rect inside its texture is turned into 0–1 coordinates; for
                // example, x 64 in a 256-wide texture becomes 0.25.
                GUI.DrawTextureWithTexCoords(
                    rect, sprite.texture,
                    new Rect(tr.x / w, tr.y / h, tr.width / w, tr.height / h), true);
                GUI.color = saved;
                return true;
            }
            catch { return false; }
        }
    }
}
