/*
 * Builds a see-through additive material and draws white sprite textures whose alpha alone gives
 * each effect its shape. A caller takes a fresh material from Additive, colours it with Tint and
 * puts a sprite on it through SetTexture. The shader search runs only once, and its result, found
 * or null, is kept in static fields for every later material. Textures are drawn on first request
 * and cached per sprite kind.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BRATAVIK.Huskarl
{
    // The additive material the effects are drawn with, and their textures.
    internal static class GuiseArt
    {
        private static Shader _additive;
        /// <summary>
        /// Set before the search, so a failed search and its warning happen once, and _additive
        /// then stays null for good.
        /// </summary>
        private static bool _looked;

        // Null when no additive shader is found, and the caller draws nothing.
        internal static Material Additive()
        {
            try
            {
                var shader = AdditiveShader();
                if (shader == null) return null;
                // 3100 puts it in Unity's transparent range, after the default transparent queue
                // of 3000.
                var material = new Material(shader) { renderQueue = 3100 };
                // With depth writes off, overlapping glow quads blend together instead of one
                // hiding the other.
                if (material.HasProperty("_ZWrite")) material.SetFloat("_ZWrite", 0f);
                return material;
            }
            catch (Exception e)
            {
                Safety.Failed("GuiseArt.Additive", e);
                return null;
            }
        }

        // Looked up once: by known names first, then any loaded shader with "additive"
        // in its name. Warns once when there is none.
        private static Shader AdditiveShader()
        {
            if (_looked) return _additive;
            _looked = true;
            foreach (var name in new[] { "Legacy Shaders/Particles/Additive", "Particles/Additive",
                "Mobile/Particles/Additive", "Legacy Shaders/Particles/~Additive-Multiply" })
            {
                _additive = Shader.Find(name);
                if (_additive != null) return _additive;
            }
            // The first loaded shader with a matching name wins, in whatever order Unity returns
            // them.
            foreach (var candidate in Resources.FindObjectsOfTypeAll<Shader>())
                if (candidate != null && candidate.name != null
                    && candidate.name.IndexOf("additive", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    _additive = candidate;
                    return _additive;
                }
            HuskarlPlugin.Log.LogWarning("Huskarl: no additive particle shader was found, so Guise effects will not be drawn.");
            return null;
        }

        /// <summary>
        /// Every colour slot the shader has is set, so one call works across legacy and newer
        /// shader property names.
        /// </summary>
        internal static void Tint(Material material, Color colour)
        {
            if (material == null) return;
            if (material.HasProperty("_Color")) material.SetColor("_Color", colour);
            if (material.HasProperty("_TintColor")) material.SetColor("_TintColor", colour);
            if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", colour);
            if (material.HasProperty("_EmissionColor")) material.SetColor("_EmissionColor", colour);
        }

        // Sets the texture on every slot the shader has.
        internal static void SetTexture(Material material, Texture texture)
        {
            if (material == null || texture == null) return;
            material.mainTexture = texture;
            if (material.HasProperty("_MainTex")) material.SetTexture("_MainTex", texture);
            if (material.HasProperty("_BaseMap")) material.SetTexture("_BaseMap", texture);
        }

        // The textures, drawn once per kind and cached.
        internal static Texture2D Sprite(GuiseSprite kind)
        {
            Texture2D found;
            // An entry that compares equal to null, such as a destroyed texture, is redrawn and
            // replaced.
            if (Sprites.TryGetValue(kind, out found) && found != null) return found;
            found = Draw(kind, 64);
            Sprites[kind] = found;
            return found;
        }

        private static Texture2D Draw(GuiseSprite kind, int size)
        {
            var texture = new Texture2D(size, size, TextureFormat.ARGB32, false)
            {
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear
            };
            var pixels = new Color[size * size];
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    // Pixel centres map to about -1.48 to 1.48, so shapes ending at 1 keep a clear
                    // margin; for size 64, x=0 gives -1.4766.
                    float u = (((x + 0.5f) / size) * 2f - 1f) * 1.5f;
                    float v = (((y + 0.5f) / size) * 2f - 1f) * 1.5f;
                    // The white RGB lets the tint alone decide the hue.
                    pixels[y * size + x] = new Color(1f, 1f, 1f, Alpha(kind, u, v));
                }
            texture.SetPixels(pixels);
            texture.Apply();
            return texture;
        }

        // The alpha of each sprite kind at a point.
        private static float Alpha(GuiseSprite kind, float u, float v)
        {
            switch (kind)
            {
                case GuiseSprite.Flame:
                    // Wide at the bottom, narrowing upward.
                    float width = Mathf.Lerp(0.85f, 0.18f, Mathf.Clamp01((v + 1f) * 0.5f));
                    float d = Mathf.Sqrt((u * u) / (width * width) + v * v);
                    return Mathf.Clamp01(1f - d);
                case GuiseSprite.Crystal:
                    // A diamond whose alpha falls linearly to zero where |u|+|v| reaches 1.
                    float c = Mathf.Abs(u) + Mathf.Abs(v);
                    return Mathf.Clamp01(1f - c);
                case GuiseSprite.Streak:
                    // A thin vertical bar of half-width 0.22; u=0.11, v=0.5 gives 0.5 × 0.5 =
                    // 0.25.
                    float across = Mathf.Clamp01(1f - Mathf.Abs(u) / 0.22f);
                    float along = Mathf.Clamp01(1f - Mathf.Abs(v));
                    return across * along;
                case GuiseSprite.Blob:
                    // Above the centre the horizontal distance is stretched, so the top narrows;
                    // at v=0.5 the edge sits at u≈0.48 instead of 0.87.
                    float w = v > 0f ? 1f + v * 1.6f : 1f;
                    float dist = Mathf.Sqrt(u * u * w * w + v * v);
                    return Mathf.Clamp01(1f - dist);
                default:
                    // Squared so the falloff is softer.
                    float dot = Mathf.Sqrt(u * u + v * v);
                    float a = Mathf.Clamp01(1f - dot);
                    // A distance of 0.5 gives 0.5 before squaring and 0.25 after.
                    return a * a;
            }
        }

        /// <summary>
        /// Filled by Sprite, which stores one 64×64 texture per kind.
        /// </summary>
        private static readonly Dictionary<GuiseSprite, Texture2D> Sprites = new Dictionary<GuiseSprite, Texture2D>();
    }
}
