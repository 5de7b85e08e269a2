/*
 * Builds a set of procedural textures once, on first use, and draws immediate-mode GUI surfaces,
 * bars and effects from them. EnsureBuilt turns float RGBA arrays from SlotArtwork into Texture2D
 * objects and nine-slice GUIStyles. Every draw method calls it first and returns quietly when its
 * texture is missing. Each tinted draw saves GUI.color, or GUI.matrix for rotation, and restores
 * it afterwards so the caller's state is untouched. DrawSurface layers shadow, panel fill, sheen,
 * bevel and edge according to an Elevation, and the nested Ease class supplies clamped easing
 * curves and a real-time pulse for animation.
 */
using System;
using UnityEngine;

namespace BRATAVIK.Huskarl
{
    internal static class Art
    {
        /// <summary>
        /// Set true before building starts, so a throw during building is not retried on later
        /// calls; anything not yet assigned stays null and the draw methods skip it.
        /// </summary>
        private static bool _built;

        internal static Texture2D Glow;
        internal static Texture2D Ball;
        internal static Texture2D Panel;
        internal static Texture2D PanelEdge;
        internal static Texture2D Metal;
        internal static Texture2D Fade;
        internal static Texture2D Rays;
        internal static Texture2D Vignette;
        internal static Texture2D Shadow;
        internal static Texture2D BevelUp;
        internal static Texture2D BevelDown;
        internal static Texture2D Sheen;

        /// <summary>
        /// Corner radius handed to the generators for panels, vignette, shadow and bevels;
        /// PanelBorder is the nine-slice border in pixels that keeps those rounded corners from
        /// stretching.
        /// </summary>
        private const double PanelRadius = 18d;
        private const int PanelBorder = 22;

        private static GUIStyle ShadowStyle;
        private static GUIStyle BevelUpStyle;
        private static GUIStyle BevelDownStyle;
        internal static GUIStyle PanelStyle;
        internal static GUIStyle PanelEdgeStyle;

        internal static void EnsureBuilt()
        {
            if (_built)
            {
                return;
            }

            _built = true;
            try
            {
                Rays = Finish(SlotArtwork.Rays(256, 12), 256, 256, "HuskarlRays");
                Vignette = Finish(SlotArtwork.Vignette(128, PanelRadius, 0.55), 128, 128, "HuskarlVignette");
                Shadow = Finish(SlotArtwork.Shadow(128, PanelRadius, SlotArtwork.ShadowSpread), 128, 128, "HuskarlShadow");
                BevelUp = Finish(SlotArtwork.Bevel(128, PanelRadius, 7d, true), 128, 128, "HuskarlBevelUp");
                BevelDown = Finish(SlotArtwork.Bevel(128, PanelRadius, 7d, false), 128, 128, "HuskarlBevelDown");
                Sheen = Finish(SlotArtwork.Sheen(8, 128), 8, 128, "HuskarlSheen");
                Glow = Finish(SlotArtwork.Glow(128), 128, 128, "HuskarlGlow");
                Ball = Finish(SlotArtwork.Ball(128), 128, 128, "HuskarlBall");
                Panel = Finish(SlotArtwork.Panel(64, PanelRadius, true), 64, 64, "HuskarlPanel");
                PanelEdge = Finish(SlotArtwork.Panel(64, PanelRadius, false), 64, 64, "HuskarlPanelEdge");
                Metal = Finish(SlotArtwork.Metal(64, 8), 64, 8, "HuskarlMetal");
                Fade = Finish(SlotArtwork.Fade(8, 64), 8, 64, "HuskarlFade");
                // Panel and edge styles stretch only the middle of their 64-pixel textures,
                // keeping 22 pixels on every side fixed.
                PanelStyle = new GUIStyle
                {
                    normal = { background = Panel },
                    border = new RectOffset(PanelBorder, PanelBorder, PanelBorder, PanelBorder)
                };
                PanelEdgeStyle = new GUIStyle
                {
                    normal = { background = PanelEdge },
                    border = new RectOffset(PanelBorder, PanelBorder, PanelBorder, PanelBorder)
                };
                // The shadow is sliced with its own border from SlotArtwork, not PanelBorder.
                ShadowStyle = Slice(Shadow, SlotArtwork.DepthBorder);
                BevelUpStyle = Slice(BevelUp, PanelBorder);
                BevelDownStyle = Slice(BevelDown, PanelBorder);
            }
            catch (Exception ex)
            {
                Safety.Failed("Art.EnsureBuilt", ex);
            }
        }

        /// <summary>
        /// Ordered from lowest to highest; DrawSurface gives Raised and Floating a shadow lift of
        /// 0.6 and 1, and Sunken and Flat none.
        /// </summary>
        internal enum Elevation
        {
            Sunken,
            Flat,
            Raised,
            Floating
        }

        internal static void DrawSurface(Rect r, Elevation elevation, Color fill, Color edge)
        {
            EnsureBuilt();
            float lift = elevation == Elevation.Floating ? 1f : (elevation == Elevation.Raised ? 0.6f : 0f);
            if (lift > 0f && Shadow != null)
            {
                // The shadow rect grows by spread on each side and its top moves down by 0.15 ×
                // spread; for Raised, spread is 8.4, so the top sits 1.26 below r's, the size
                // grows by 16.8 each way, and alpha is 0.55 × 0.6 = 0.33.
                float spread = 14f * lift;
                Rect shadowRect = new Rect(r.x - spread, r.y - spread * 0.35f + spread * 0.5f, r.width + spread * 2f, r.height + spread * 2f);
                Color keep = GUI.color;
                GUI.color = new Color(0f, 0f, 0f, 0.55f * lift);
                GUI.Box(shadowRect, GUIContent.none, ShadowStyle);
                GUI.color = keep;
            }

            DrawPanelFlat(r, fill);

            // Sheen covers the top 34 percent and strengthens with lift: alpha 0.05 for Flat, 0.08
            // for Raised, 0.1 for Floating; Sunken gets none.
            if (elevation != Elevation.Sunken && Sheen != null)
            {
                Color keep = GUI.color;
                GUI.color = new Color(1f, 1f, 1f, 0.05f + 0.05f * lift);
                GUI.DrawTexture(new Rect(r.x, r.y, r.width, r.height * 0.34f), Sheen);
                GUI.color = keep;
            }

            // Sunken uses the down bevel at 0.85 alpha; Raised and Floating use the up bevel at
            // 0.7; Flat has no bevel.
            if (elevation != Elevation.Flat)
            {
                GUIStyle bevel = elevation == Elevation.Sunken ? BevelDownStyle : BevelUpStyle;
                if (bevel != null)
                {
                    Color keep = GUI.color;
                    GUI.color = new Color(1f, 1f, 1f, elevation == Elevation.Sunken ? 0.85f : 0.7f);
                    GUI.Box(r, GUIContent.none, bevel);
                    GUI.color = keep;
                }
            }

            // A fully transparent edge colour skips the outline, which is how DrawPanel and
            // DrawSunken draw without one.
            if (edge.a > 0f)
            {
                DrawPanelEdge(r, edge);
            }
        }

        internal static void DrawCard(Rect r, Elevation elevation)
        {
            // Sunken cards get a near-black fill and every other elevation a slightly lighter
            // grey, both with the shared dim brass edge.
            Color fill = elevation == Elevation.Sunken ? new Color(0.035f, 0.04f, 0.048f, 0.96f) : new Color(0.10f, 0.11f, 0.125f, 0.96f);
            DrawSurface(r, elevation, fill, BRATAVIK.Shared.Theme.BrassDim);
        }

        internal static void DrawBar(Rect r, float fill01, Color colour)
        {
            EnsureBuilt();
            BRATAVIK.Shared.Theme.Fill(r, new Color(0.02f, 0.025f, 0.03f, 0.95f));
            BRATAVIK.Shared.Theme.Outline(r, new Color(0f, 0f, 0f, 0.55f), 1f);
            // Fill is clamped to 0..1; at 0 only the dark track and outline are drawn.
            float f = Mathf.Clamp01(fill01);
            if (f <= 0f)
            {
                return;
            }

            // Inset 2 pixels on each side, with width scaled by the fill: a 104-wide bar at 0.5
            // gets a 50-wide inner rect starting at x + 2.
            Rect inner = new Rect(r.x + 2f, r.y + 2f, (r.width - 4f) * f, r.height - 4f);
            BRATAVIK.Shared.Theme.Fill(inner, colour);
            if (Sheen != null)
            {
                Color keep = GUI.color;
                GUI.color = new Color(1f, 1f, 1f, 0.22f);
                // Sheen on the upper half of the filled part only.
                GUI.DrawTexture(new Rect(inner.x, inner.y, inner.width, inner.height * 0.5f), Sheen);
                GUI.color = keep;
            }
        }

        internal static void DrawPanelFlat(Rect r, Color fill)
        {
            EnsureBuilt();
            if (Panel == null)
            {
                return;
            }

            Color keep = GUI.color;
            GUI.color = fill;
            // GUI.Box with the nine-slice style draws the texture tinted by GUI.color, so fill
            // sets both colour and opacity.
            GUI.Box(r, GUIContent.none, PanelStyle);
            GUI.color = keep;
        }

        internal static void DrawPanel(Rect r, Color fill)
        {
            DrawSurface(r, Elevation.Raised, fill, new Color(0f, 0f, 0f, 0f));
        }

        internal static void DrawSunken(Rect r, Color fill)
        {
            DrawSurface(r, Elevation.Sunken, fill, new Color(0f, 0f, 0f, 0f));
        }

        internal static void DrawPanelEdge(Rect r, Color edge)
        {
            EnsureBuilt();
            if (PanelEdge == null)
            {
                return;
            }

            Color keep = GUI.color;
            GUI.color = edge;
            GUI.Box(r, GUIContent.none, PanelEdgeStyle);
            GUI.color = keep;
        }

        internal static void DrawRays(Rect r, Color colour, float turns, float strength = 1f)
        {
            EnsureBuilt();
            if (Rays == null || strength <= 0f)
            {
                return;
            }

            Matrix4x4 keep = GUI.matrix;
            // turns is in whole rotations, so 0.25 rotates 90 degrees about the rect centre;
            // GUI.matrix is restored afterwards so later GUI draws are not rotated.
            GUIUtility.RotateAroundPivot(turns * 360f, r.center);
            Color was = GUI.color;
            GUI.color = new Color(colour.r, colour.g, colour.b, colour.a * strength);
            GUI.DrawTexture(r, Rays);
            GUI.color = was;
            GUI.matrix = keep;
        }

        internal static void DrawVignette(Rect r, float strength = 1f)
        {
            EnsureBuilt();
            if (Vignette == null || strength <= 0f)
            {
                return;
            }

            Color keep = GUI.color;
            GUI.color = new Color(1f, 1f, 1f, strength);
            GUI.DrawTexture(r, Vignette);
            GUI.color = keep;
        }

        internal static void DrawGlow(Rect r, Color colour, float strength = 1f)
        {
            EnsureBuilt();
            if (Glow == null || strength <= 0f)
            {
                return;
            }

            Color keep = GUI.color;
            // Strength is clamped to at most 1 here, while DrawRays and DrawVignette use it
            // unclamped.
            GUI.color = new Color(colour.r, colour.g, colour.b, colour.a * Mathf.Clamp01(strength));
            GUI.DrawTexture(r, Glow, ScaleMode.StretchToFill, true);
            GUI.color = keep;
        }

        internal static void DrawBall(Rect r, Color colour)
        {
            EnsureBuilt();
            if (Ball == null)
            {
                return;
            }

            Color keep = GUI.color;
            GUI.color = colour;
            GUI.DrawTexture(r, Ball, ScaleMode.StretchToFill, true);
            GUI.color = keep;
        }

        internal static void DrawMetal(Rect r, Color colour)
        {
            EnsureBuilt();
            if (Metal == null)
            {
                return;
            }

            Color keep = GUI.color;
            GUI.color = colour;
            GUI.DrawTexture(r, Metal, ScaleMode.StretchToFill, true);
            GUI.color = keep;
        }

        internal static void DrawFade(Rect r, Color colour, bool fromTop)
        {
            EnsureBuilt();
            if (Fade == null)
            {
                return;
            }

            Color keep = GUI.color;
            GUI.color = colour;
            // When fromTop is false the texture coordinates run from v = 1 down to 0, flipping the
            // fade vertically.
            GUI.DrawTextureWithTexCoords(r, Fade, fromTop ? new Rect(0f, 0f, 1f, 1f) : new Rect(0f, 1f, 1f, -1f), true);
            GUI.color = keep;
        }

        /// <summary>
        /// Nine-slice style: border pixels on each side keep their size and the middle stretches to
        /// the target rect.
        /// </summary>
        private static GUIStyle Slice(Texture2D texture, int border)
        {
            return new GUIStyle
            {
                normal = { background = texture },
                border = new RectOffset(border, border, border, border)
            };
        }

        /// <summary>
        /// rgba holds width × height pixels, four floats each, row by row from the top; it must
        /// have at least width × height × 4 entries.
        /// </summary>
        private static Texture2D Finish(float[] rgba, int width, int height, string name)
        {
            Color[] pixels = new Color[width * height];
            for (int y = 0; y < height; y++)
            {
                int srcRow = y * width;
                // Rows are flipped because SetPixels expects the bottom row first: with width 8
                // and height 64, source row 0 lands at index 63 × 8 = 504.
                int dstRow = (height - 1 - y) * width;
                for (int x = 0; x < width; x++)
                {
                    int index = (srcRow + x) * 4;
                    pixels[dstRow + x] = new Color(rgba[index], rgba[index + 1], rgba[index + 2], rgba[index + 3]);
                }
            }

            // No mipmaps, clamped and bilinear; HideAndDontSave hides the texture and keeps
            // Resources.UnloadUnusedAssets from freeing it.
            Texture2D texture = new Texture2D(width, height, TextureFormat.RGBA32, false);
            texture.name = name;
            texture.filterMode = FilterMode.Bilinear;
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.hideFlags = HideFlags.HideAndDontSave;
            texture.SetPixels(pixels);
            texture.Apply();
            return texture;
        }

        internal static class Ease
        {
            internal static float OutQuad(float t)
            {
                t = Mathf.Clamp01(t);
                // t = 0.5 gives 0.75: a fast start easing into 1.
                return 1f - (1f - t) * (1f - t);
            }

            internal static float OutBack(float t)
            {
                // Shifted so t runs -1..0; the curve maps 0 to 0 and 1 to 1 but overshoots on the
                // way, e.g. t = 0.5 gives about 1.088.
                t = Mathf.Clamp01(t) - 1f;
                return 1f + t * t * (2.70158f * t + 1.70158f);
            }

            internal static float Pulse(float speed)
            {
                // Oscillates between 0 and 1 at speed cycles per second, on real time, so it keeps
                // moving while Time.timeScale is 0.
                return 0.5f + 0.5f * Mathf.Sin(Time.realtimeSinceStartup * speed * Mathf.PI * 2f);
            }
        }
    }
}
