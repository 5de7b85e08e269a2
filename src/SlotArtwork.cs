using UnityEngine;

namespace BRATAVIK.Huskarl
{
    // Procedural RGBA images for the slot machine, as straight-alpha float arrays.
    // This file is game-free so it can be compiled and checked without the game.
    internal static class SlotArtwork
    {
        internal const double PanelRadius = 18.0;

        // Must exceed PanelRadius.
        internal const int PanelBorder = 22;

        internal const double ShadowSpread = 14.0;

        // Must be wider than ShadowSpread.
        internal const int DepthBorder = 34;

        internal static bool BorderClearsTheRadius()
            => PanelBorder > PanelRadius;

        internal static bool DepthBorderClearsTheSpread()
            => DepthBorder > ShadowSpread;

        // Black, falling off outside a rounded box inset by the softness.
        // Coverage is (1 - clamp(signedDistance / softness))^2.
        internal static float[] Shadow(int size, double radius, double softness)
        {
            float[] pixels = new float[size * size * 4];
            double mid = size / 2.0;
            // The box is inset by the softness so the falloff ends at the image edge. The floor of
            // 1 keeps the box from collapsing when softness reaches half the size. This uses
            // softness before the floor below is applied.
            double extent = mid - softness;
            if (extent < 1.0) extent = 1.0;
            // Stops the division below from dividing by zero or a negative.
            if (softness < 0.5) softness = 0.5;

            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // Adding 0.5 samples pixel centres, so the image is symmetric about mid.
                    double px = x + 0.5 - mid, py = y + 0.5 - mid;
                    double distance = RoundedBox(px, py, extent, extent, radius);
                    // Inside the box the distance is negative and coverage is full; e.g. softness
                    // 14 at distance 7 gives 0.5, squared to 0.25.
                    double t = 1.0 - Clamp01(distance / softness);
                    t = t * t;
                    Set(pixels, size, x, y, 0f, 0f, 0f, (float)t);
                }
            }
            return pixels;
        }

        // A band of the given depth just inside a rounded box, white where it faces
        // the light and black where it faces away, fading towards the inside.
        internal static float[] Bevel(int size, double radius, double depth, bool raised)
        {
            float[] pixels = new float[size * size * 4];
            double mid = size / 2.0;
            double extentX = mid - 1.0, extentY = mid - 1.0;
            if (extentX < 1.0) extentX = 1.0;
            if (extentY < 1.0) extentY = 1.0;
            if (depth < 1.0) depth = 1.0;

            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    double px = x + 0.5 - mid, py = y + 0.5 - mid;
                    double distance = RoundedBox(px, py, extentX, extentY, radius);
                    // Only the band from the edge to depth pixels inside it is drawn.
                    if (distance > 0.0 || distance < -depth)
                    {
                        Set(pixels, size, x, y, 0f, 0f, 0f, 0f);
                        continue;
                    }

                    // Central differences one pixel apart give the outward gradient of the
                    // distance field.
                    double gx = RoundedBox(px + 1.0, py, extentX, extentY, radius)
                              - RoundedBox(px - 1.0, py, extentX, extentY, radius);
                    double gy = RoundedBox(px, py + 1.0, extentX, extentY, radius)
                              - RoundedBox(px, py - 1.0, extentX, extentY, radius);
                    double length = System.Math.Sqrt(gx * gx + gy * gy);
                    // Where both differences vanish there is no direction to light, so the pixel
                    // stays clear.
                    if (length < 1e-6)
                    {
                        Set(pixels, size, x, y, 0f, 0f, 0f, 0f);
                        continue;
                    }

                    // The gradient points outward; only its vertical part decides
                    // which side is lit.
                    double lit = -(gy / length);
                    // A sunken bevel swaps which side is white.
                    if (!raised) lit = -lit;

                    // Full at the edge and zero at depth inside; e.g. depth 4 at distance -2 gives
                    // 0.5, squared to 0.25.
                    double ramp = 1.0 - Clamp01(-distance / depth);
                    ramp = ramp * ramp;
                    double alpha = System.Math.Abs(lit) * ramp;
                    float highlight = lit >= 0.0 ? 1f : 0f;
                    Set(pixels, size, x, y, highlight, highlight, highlight, (float)Clamp01(alpha));
                }
            }
            return pixels;
        }

        // White, with coverage falling with height.
        internal static float[] Sheen(int width, int height)
        {
            float[] pixels = new float[width * height * 4];
            for (int y = 0; y < height; y++)
            {
                double v = (y + 0.5) / height;
                // Coverage reaches zero by 62% of the height, and the top row is near 0.9.
                double cover = 1.0 - SmoothStep(0.0, 0.62, v);
                cover = cover * cover * 0.9;
                for (int x = 0; x < width; x++)
                {
                    Set(pixels, width, x, y, 1f, 1f, 1f, (float)Clamp01(cover));
                }
            }
            return pixels;
        }

        // White spokes inside a circle. Cosine keeps the pattern continuous around
        // the seam.
        internal static float[] Rays(int size, int spokes)
        {
            float[] pixels = new float[size * size * 4];
            double mid = size / 2.0;
            if (spokes < 2) spokes = 2;

            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    double nx = (x + 0.5 - mid) / mid;
                    double ny = (y + 0.5 - mid) / mid;
                    double distance = System.Math.Sqrt(nx * nx + ny * ny);
                    if (distance >= 1.0)
                    {
                        Set(pixels, size, x, y, 1f, 1f, 1f, 0f);
                        continue;
                    }

                    double angle = System.Math.Atan2(ny, nx);
                    double spoke = 0.5 + 0.5 * System.Math.Cos(angle * spokes);
                    // Squaring narrows the spokes.
                    spoke *= spoke;

                    // Clear at the centre, rising over the inner third and fading
                    // to nothing at the rim.
                    double falloff = Clamp01(1.0 - distance) ;
                    // Rises to full over the inner third. At distance 1/3 the product is 0.667,
                    // and the 1.6 gain below lifts spoke centres there to the clamp.
                    falloff = falloff * Clamp01(distance * 3.0);
                    Set(pixels, size, x, y, 1f, 1f, 1f, (float)Clamp01(spoke * falloff * 1.6));
                }
            }
            return pixels;
        }

        // Black, darkest at the edges of a rounded box and clear at its centre.
        internal static float[] Vignette(int size, double radius, double strength)
        {
            float[] pixels = new float[size * size * 4];
            double mid = size / 2.0;
            double extent = mid - 1.0;
            if (extent < 1.0) extent = 1.0;
            // With the band as wide as the extent, t runs from 1 at the edge to 0 at the centre;
            // halfway in gives 0.125 × strength.
            double band = extent;

            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    double px = x + 0.5 - mid, py = y + 0.5 - mid;
                    double distance = RoundedBox(px, py, extent, extent, radius);
                    if (distance > 0.0)
                    {
                        Set(pixels, size, x, y, 0f, 0f, 0f, 0f);
                        continue;
                    }
                    double t = Clamp01(1.0 - (-distance) / band);
                    Set(pixels, size, x, y, 0f, 0f, 0f, (float)Clamp01(t * t * t * strength));
                }
            }
            return pixels;
        }

        // White with coverage only, so the colour the glow is drawn at is its own tint.
        internal static float[] Glow(int size)
        {
            float[] pixels = new float[size * size * 4];
            double mid = size / 2.0;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    double nx = (x + 0.5 - mid) / mid, ny = (y + 0.5 - mid) / mid;
                    double distance = System.Math.Sqrt(nx * nx + ny * ny);
                    double t = Clamp01(1.0 - distance);
                    // 1 at the centre and 0 at the rim; halfway out gives 0.25 × 0.775 ≈ 0.19.
                    t = t * t * (0.55 + 0.45 * t);
                    Set(pixels, size, x, y, 1f, 1f, 1f, (float)t);
                }
            }
            return pixels;
        }

        // A grey sphere under one light: Lambert shading, a specular glint and a
        // darkened rim, with an anti-aliased edge.
        internal static float[] Ball(int size)
        {
            float[] pixels = new float[size * size * 4];
            double mid = size / 2.0;

            double lx = -0.45, ly = 0.6, lz = 0.66;
            double length = System.Math.Sqrt(lx * lx + ly * ly + lz * lz);
            lx /= length; ly /= length; lz /= length;

            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    double nx = (x + 0.5 - mid) / mid;
                    double ny = (y + 0.5 - mid) / mid;
                    double d2 = nx * nx + ny * ny;
                    // Ramps over one pixel at the rim, since one pixel is 1/mid in normalised
                    // units.
                    double coverage = Clamp01((1.0 - System.Math.Sqrt(d2)) * mid);

                    if (coverage <= 0.0)
                    {
                        Set(pixels, size, x, y, 0f, 0f, 0f, 0f);
                        continue;
                    }

                    double nz = System.Math.Sqrt(System.Math.Max(0.0, 1.0 - d2));
                    // ny is negated so the light's y runs opposite to row order.
                    double lambert = Clamp01(nx * lx + (-ny) * ly + nz * lz);
                    double shade = 0.22 + 0.78 * lambert;
                    // The high exponent keeps the glint small.
                    double gloss = System.Math.Pow(lambert, 26.0) * 0.9;
                    // From 82% of the radius outward, shading darkens by up to 55%.
                    double vignette = SmoothStep(0.82, 1.0, System.Math.Sqrt(d2));
                    float v = (float)Clamp01(shade * (1.0 - vignette * 0.55) + gloss);
                    Set(pixels, size, x, y, v, v, v, (float)coverage);
                }
            }
            return pixels;
        }

        // A white rounded box, either filled or as an outline along its edge.
        internal static float[] Panel(int size, double radius, bool filled)
        {
            float[] pixels = new float[size * size * 4];
            double mid = size / 2.0;

            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    double px = x + 0.5 - mid, py = y + 0.5 - mid;
                    double distance = RoundedBox(px, py, mid - 1.0, mid - 1.0, radius);
                    double alpha;
                    if (filled)
                    {
                        // Full at half a pixel inside the edge and clear at half a pixel outside.
                        alpha = Clamp01(0.5 - distance);
                    }
                    else
                    {
                        // This is 1.6 − |d|: full within 0.6 pixels of the edge and clear beyond
                        // 1.6, a line about three pixels wide.
                        alpha = Clamp01(1.1 - System.Math.Abs(distance) + 0.5);
                    }
                    Set(pixels, size, x, y, 1f, 1f, 1f, (float)alpha);
                }
            }
            return pixels;
        }

        // An opaque grey brushed-metal strip, brightest a third of the way across
        // and with a fine ripple from column to column.
        internal static float[] Metal(int width, int height)
        {
            float[] pixels = new float[width * height * 4];
            for (int x = 0; x < width; x++)
            {
                double u = (x + 0.5) / width;
                // Peaks at u = 0.34. The right edge falls to 0.30 and the left edge to about 0.64.
                double bright = 1.0 - System.Math.Abs(u - 0.34) / 0.66;
                double value = Lerp(0.30, 1.0, Clamp01(bright));
                // The sine of the column index in radians varies each column by up to 6%.
                value *= 0.94 + 0.06 * System.Math.Sin(x * 2.7);

                for (int y = 0; y < height; y++)
                {
                    Set(pixels, width, x, y, (float)value, (float)value, (float)value, 1f);
                }
            }
            return pixels;
        }

        internal static float[] Fade(int width, int height)
        {
            float[] pixels = new float[width * height * 4];
            // Straight gradient rather than smoothstep: smoothstep's flat plateau
            // reads as a panel with its own border.
            for (int y = 0; y < height; y++)
            {
                double t = (y + 0.5) / height;
                double cover = Clamp01(1.0 - t);
                // Quadratic falloff; halfway down gives 0.25.
                cover *= cover;
                for (int x = 0; x < width; x++)
                {
                    Set(pixels, width, x, y, 1f, 1f, 1f, (float)cover);
                }
            }
            return pixels;
        }

        // Signed distance from a point to a rounded box centred on the origin.
        private static double RoundedBox(double px, double py, double bx, double by, double r)
        {
            double qx = System.Math.Abs(px) - bx + r;
            double qy = System.Math.Abs(py) - by + r;
            double dx = System.Math.Max(qx, 0.0), dy = System.Math.Max(qy, 0.0);
            return System.Math.Min(System.Math.Max(qx, qy), 0.0) + System.Math.Sqrt(dx * dx + dy * dy) - r;
        }

        private static double Clamp01(double v) => v < 0.0 ? 0.0 : (v > 1.0 ? 1.0 : v);

        private static double Lerp(double a, double b, double t) => a + (b - a) * t;

        private static double SmoothStep(double edge0, double edge1, double v)
        {
            double t = Clamp01((v - edge0) / (edge1 - edge0));
            return t * t * (3.0 - 2.0 * t);
        }

        /// <summary>
        /// width is the row stride; pixels are RGBA, row-major, four floats each.
        /// </summary>
        private static void Set(float[] pixels, int width, int x, int y, float r, float g, float b, float a)
        {
            int i = (y * width + x) * 4;
            pixels[i] = r;
            pixels[i + 1] = g;
            pixels[i + 2] = b;
            pixels[i + 3] = a;
        }
    }
}
