/*
 * Builds a shared set of IMGUI styles and generated textures once, then draws stone panels,
 * hairlines and grooves from tinted one-pixel rectangles. The style and texture fields stay null
 * until EnsureBuilt runs; it reads GUI.skin and also rewrites that global skin's scrollbar styles
 * and text selection colours. Every drawing helper ends in Fill, which tints the white Px texture
 * through GUI.color and then restores the previous colour. Button plates come from a
 * signed-distance mask per state, and the slab grain comes from seamlessly tiling layered Perlin
 * noise.
 */
using System;
using System.Text;
using UnityEngine;

namespace BRATAVIK.Shared
{
    //  The shared look: stone slabs, brass hairlines and rivets, rounded brass
    //  plates for buttons, and spaced caps for headings.
    internal static class Theme
    {
        public const float Pad = 30f;
        /// <summary>
        /// Inset, in pixels, of DrawSlab's brass frame from each slab edge; the four rivets sit on
        /// that frame's corners.
        /// </summary>
        public const float Inlay = 9f;
        /// <summary>
        /// Fixed height given to TabOn and TabOff.
        /// </summary>
        public const float TabH = 46f;
        public const float RowH = 30f;
        public const float FooterH = 44f;

        /// <summary>
        /// These colours are set by static initialisation through Hex, so unlike the styles below
        /// they are usable before EnsureBuilt has run.
        /// </summary>
        public static readonly Color StoneDeep = Hex("0A0B0D");
        public static readonly Color Stone = Hex("14161A");
        public static readonly Color StoneHi = Hex("1F2329");
        public static readonly Color StoneLit = Hex("2D323A");
        public static readonly Color Carve = Hex("060708");

        public static readonly Color Brass = Hex("C9A45C");
        public static readonly Color BrassHi = Hex("F2D9A0");
        public static readonly Color BrassDim = Hex("6B5630");
        /// <summary>
        /// Eight hex digits, so Hex reads the last pair as alpha instead of defaulting it to 1.
        /// </summary>
        public static readonly Color BrassInk = Hex("17110478"); // ink on a brass plate

        public static readonly Color TextHi = Hex("F7F4EE");
        public static readonly Color Text = Hex("D8D4CC");
        public static readonly Color Muted = Hex("9FA0A2");
        public static readonly Color Faint = Hex("74767A");
        public static readonly Color Good = Hex("A6C978");
        public static readonly Color Bad = Hex("DD6A57");
        public static readonly Color Warn = Hex("E8B25C"); // bronze-gold, not yellow

        /// <summary>
        /// These fields are null until EnsureBuilt fills them.
        /// </summary>
        public static GUIStyle Blank;
        public static GUIStyle Wordmark, Title, Lead, TabOn, TabOff;
        public static GUIStyle Heading, Body, BodyHi, Dim, Small, SmallRight;
        public static GUIStyle Mono, MonoDim, MonoEcho;
        public static GUIStyle Search, Field, FieldText, FieldArea, Console_;
        public static GUIStyle Link, LinkOn, Chip, ChipOn, Row, Action, ActionKey, Danger;
        public static GUIStyle Btn, BtnOn, BtnPrimary, BtnDanger, BtnSmall, BtnSmallOn;
        public static GUIStyle DropItem;
        public static GUIStyle TileName, TileNameHot, Glyph;
        public static GUIStyle ScrollbarV, ScrollbarThumb, Scroll;
        /// <summary>
        /// Px is the single white pixel that Fill tints; Grain is the 128-pixel noise tile DrawSlab
        /// repeats over a slab.
        /// </summary>
        public static Texture2D Grain, Px;

        private static bool _built;

        public static void EnsureBuilt()
        {
            if (_built) return;
            // Setting the flag first makes every later call return at once, so the textures are
            // generated only on the first call.
            _built = true;

            Px = Solid(Color.white);
            Grain = StoneGrain(128);

            Blank = new GUIStyle();

            // ink-on-stone, weight not colour, build hierarchy
            Wordmark = Label(28, FontStyle.Bold, TextHi);
            // Each Label copies GUI.skin.label, so the skin's font carries over, while size,
            // weight, colour, zero margins and middle-left alignment are set here.
            Title = Label(22, FontStyle.Bold, TextHi);
            Lead = Label(17, FontStyle.Normal, Text);
            Heading = Label(11, FontStyle.Bold, Brass);
            Body = Label(13, FontStyle.Normal, Text);
            BodyHi = Label(13, FontStyle.Bold, TextHi);
            Dim = Label(13, FontStyle.Normal, Muted);
            Small = Label(11, FontStyle.Normal, Muted);
            SmallRight = Label(11, FontStyle.Normal, Muted); SmallRight.alignment = TextAnchor.MiddleRight;
            Mono = Label(12, FontStyle.Normal, TextHi);
            MonoDim = Label(12, FontStyle.Normal, Muted);
            MonoEcho = Label(12, FontStyle.Bold, Brass);

            // Ghost styles are text-only buttons: backgrounds are transparent in every state and
            // only the text colour reacts, with the on-states using the hover colour so a toggled
            // ghost stays lit.
            TabOff = Ghost(TabH, 13, FontStyle.Normal, Muted, TextHi); TabOff.alignment = TextAnchor.MiddleCenter;
            // TabOn uses the same colour for normal and hover, so the selected tab does not change
            // under the pointer.
            TabOn = Ghost(TabH, 13, FontStyle.Bold, BrassHi, BrassHi); TabOn.alignment = TextAnchor.MiddleCenter;
            Link = Ghost(30f, 13, FontStyle.Normal, Text, BrassHi); Link.alignment = TextAnchor.MiddleCenter;
            LinkOn = Ghost(30f, 13, FontStyle.Bold, BrassHi, BrassHi); LinkOn.alignment = TextAnchor.MiddleCenter;
            Chip = Ghost(26f, 12, FontStyle.Normal, Muted, BrassHi); Chip.alignment = TextAnchor.MiddleCenter;
            ChipOn = Ghost(26f, 12, FontStyle.Bold, Brass, BrassHi); ChipOn.alignment = TextAnchor.MiddleCenter;
            // a list row is a hairline, not a card
            Row = Ghost(RowH, 13, FontStyle.Normal, Text, BrassHi); Row.alignment = TextAnchor.MiddleLeft;
            // Horizontal padding of 12 replaces Ghost's 8, indenting row text further.
            Row.padding = new RectOffset(12, 12, 0, 0);
            Action = Ghost(34f, 13, FontStyle.Bold, Brass, BrassHi); Action.alignment = TextAnchor.MiddleCenter;
            // ink on a brass plate
            ActionKey = Ghost(34f, 13, FontStyle.Bold, BrassInk, BrassInk); ActionKey.alignment = TextAnchor.MiddleCenter;
            // Danger brightens on hover to its own literal colour rather than a palette field.
            Danger = Ghost(34f, 13, FontStyle.Bold, Bad, Hex("FF8B78")); Danger.alignment = TextAnchor.MiddleCenter;

            // brass-on-stone button plates
            Btn = Plate(34, 4,
                Hex("1B1F25"), Hex("272D35"), Hex("3B434E"),
                Hex("262D36"), Hex("39424E"), Hex("6E5F3A"),
                Hex("14171C"), Hex("1B2027"), Brass, Text, 13);
            // Plate takes bottom, top and edge colours for normal, then hover, then active, then
            // text colour and font size; the active triple is reused for all three on-states, so a
            // toggled plate looks pressed.
            BtnOn = Plate(34, 4,
                Hex("312B18"), Hex("43391F"), Brass,
                Hex("3B3320"), Hex("4E4227"), BrassHi,
                Hex("2A2515"), Hex("352E1A"), BrassHi, BrassHi, 13);
            BtnPrimary = Plate(34, 4,
                Hex("A8873A"), Hex("D0A63A"), Hex("F2D9A0"),
                Hex("C09A38"), Hex("EBC97A"), Hex("F7E6BE"),
                Hex("8A6E2C"), Hex("A8873A"), Hex("F2D9A0"), Hex("151003"), 13);
            // Plate keeps the font style copied from the skin's button, so bold is set afterwards.
            BtnPrimary.fontStyle = FontStyle.Bold;
            BtnDanger = Plate(34, 4,
                Hex("5A2621"), Hex("7A332C"), Hex("A8453A"),
                Hex("7A332C"), Hex("9C4239"), Hex("DD6A57"),
                Hex("431B17"), Hex("5A2621"), Hex("DD6A57"), Hex("F3C8C0"), 13);
            BtnDanger.fontStyle = FontStyle.Bold;
            // The small plates are 26 pixels high with radius 3, giving textures 14 pixels wide.
            BtnSmall = Plate(26, 3,
                Hex("1B1F25"), Hex("272D35"), Hex("3B434E"),
                Hex("262D36"), Hex("39424E"), Hex("6E5F3A"),
                Hex("14171C"), Hex("1B2027"), Brass, Text, 12);
            BtnSmallOn = Plate(26, 3,
                Hex("312B18"), Hex("43391F"), Brass,
                Hex("3B3320"), Hex("4E4227"), BrassHi,
                Hex("2A2515"), Hex("352E1A"), BrassHi, TextHi, 12);
            DropItem = Ghost(28f, 13, FontStyle.Normal, Text, BrassHi); DropItem.alignment = TextAnchor.MiddleLeft;
            DropItem.padding = new RectOffset(12, 12, 0, 0);

            // Search copies the skin's text field but gives each state its own solid-colour
            // texture; zero borders let the one-pixel textures stretch over the whole field.
            Search = new GUIStyle(GUI.skin.textField)
            {
                normal = { background = Solid(Carve), textColor = TextHi },
                hover = { background = Solid(StoneHi), textColor = TextHi },
                focused = { background = Solid(StoneLit), textColor = TextHi },
                border = new RectOffset(0, 0, 0, 0),
                padding = new RectOffset(10, 10, 0, 0),
                margin = new RectOffset(0, 0, 0, 0),
                fontSize = 15,
                fixedHeight = 34f,
                alignment = TextAnchor.MiddleLeft
            };
            // Field, FieldText and FieldArea copy Search, so they share its state textures and
            // text colours and differ only in size, padding, alignment and wrapping.
            Field = new GUIStyle(Search) { fontSize = 13, fixedHeight = 26f, alignment = TextAnchor.MiddleCenter, padding = new RectOffset(2, 2, 0, 0) };
            FieldText = new GUIStyle(Search) { fontSize = 13, fixedHeight = 26f, alignment = TextAnchor.MiddleLeft, padding = new RectOffset(8, 8, 0, 0) };
            // A fixed height of 0 lets the drawn rect decide the height, which a wrapping
            // multi-line area needs.
            FieldArea = new GUIStyle(Search) { fontSize = 13, fixedHeight = 0f, alignment = TextAnchor.UpperLeft, padding = new RectOffset(10, 10, 8, 8), wordWrap = true };
            // bare editor for the console: transparent in every state
            Console_ = new GUIStyle(Search) { fontSize = 13, fixedHeight = 0f, alignment = TextAnchor.MiddleLeft, padding = new RectOffset(4, 4, 0, 0) };
            // Text stays bright in every state, and the next lines replace Search's backgrounds
            // with one shared transparent texture so only the text shows.
            Console_.normal.textColor = TextHi; Console_.focused.textColor = TextHi; Console_.hover.textColor = TextHi;
            Texture2D clear = Solid(new Color(0f, 0f, 0f, 0f));
            Console_.normal.background = clear; Console_.focused.background = clear; Console_.hover.background = clear; Console_.active.background = clear;

            // Tile names wrap under the tile and are clipped to its rect; TileNameHot differs only
            // in bold, brighter text.
            TileName = Label(11, FontStyle.Normal, Text); TileName.alignment = TextAnchor.UpperCenter; TileName.wordWrap = true; TileName.clipping = TextClipping.Clip;
            TileNameHot = Label(11, FontStyle.Bold, TextHi); TileNameHot.alignment = TextAnchor.UpperCenter; TileNameHot.wordWrap = true; TileNameHot.clipping = TextClipping.Clip;
            Glyph = Label(20, FontStyle.Normal, Hex("4A3F33")); Glyph.alignment = TextAnchor.MiddleCenter;

            Scroll = new GUIStyle();
            ScrollbarV = new GUIStyle(GUI.skin.verticalScrollbar)
            {
                normal = { background = Solid(Hex("0A0807")) },
                border = new RectOffset(0, 0, 0, 0),
                fixedWidth = 3f,
                margin = new RectOffset(10, 0, 0, 0),
                padding = new RectOffset(0, 0, 0, 0)
            };
            // The thumb brightens from dim brass through brass to bright brass as it is hovered
            // and dragged.
            ScrollbarThumb = new GUIStyle(GUI.skin.verticalScrollbarThumb)
            {
                normal = { background = Solid(BrassDim) },
                hover = { background = Solid(Brass) },
                @active = { background = Solid(BrassHi) },
                border = new RectOffset(0, 0, 0, 0),
                fixedWidth = 3f,
                margin = new RectOffset(0, 0, 0, 0),
                padding = new RectOffset(0, 0, 0, 0)
            };
            // These assignments change the global GUI.skin, so every scroll view drawn with that
            // skin afterwards has no arrow buttons and uses the thin brass bar.
            GUI.skin.verticalScrollbarUpButton = GUIStyle.none;
            GUI.skin.verticalScrollbarDownButton = GUIStyle.none;
            GUI.skin.horizontalScrollbarLeftButton = GUIStyle.none;
            GUI.skin.horizontalScrollbarRightButton = GUIStyle.none;
            GUI.skin.verticalScrollbar = ScrollbarV;
            GUI.skin.verticalScrollbarThumb = ScrollbarThumb;

            // text selection is a brass wash, the cursor bright brass
            GUI.skin.settings.selectionColor = new Color(Brass.r, Brass.g, Brass.b, 0.30f);
            GUI.skin.settings.cursorColor = BrassHi;
        }

        /// <summary>
        /// Layers are painted back to front: base fill, grain, top and foot shading, black outline,
        /// rim lights, inlaid frame, then rivets, each over the ones before.
        /// </summary>
        public static void DrawSlab(Rect r)
        {
            Fill(r, Stone);

            // carved-rock grain clipped to the slab
            Color prev = GUI.color;
            // Alpha 0.95 on GUI.color scales the grain's own per-pixel alpha.
            GUI.color = new Color(1f, 1f, 1f, 0.95f);
            // Texture coordinates of width/128 by height/128 repeat the grain at one texel per
            // pixel, relying on the Repeat wrap set in Finish; a 320-pixel-wide slab shows 2.5
            // copies across.
            GUI.DrawTextureWithTexCoords(r, Grain, new Rect(0f, 0f, r.width / Grain.width, r.height / Grain.height));
            GUI.color = prev;

            // shade fading in from the top and the foot
            FillFade(new Rect(r.x, r.y, r.width, 34f), Carve, 0.6f, true);
            FillFade(new Rect(r.x, r.yMax - 34f, r.width, 34f), Carve, 0.6f, false);

            // hard outer carve
            Outline(r, Hex("000000"), 1f);
            // hairline rim light top and left, shadow bottom and right
            Fill(new Rect(r.x + 1f, r.y + 1f, r.width - 2f, 1f), new Color(StoneLit.r, StoneLit.g, StoneLit.b, 0.9f));
            // The rim lines are inset one pixel so they sit inside the black outline.
            Fill(new Rect(r.x + 1f, r.y + 1f, 1f, r.height - 2f), new Color(StoneLit.r, StoneLit.g, StoneLit.b, 0.7f));
            Fill(new Rect(r.x + 1f, r.yMax - 2f, r.width - 2f, 1f), new Color(0f, 0f, 0f, 0.65f));
            Fill(new Rect(r.xMax - 2f, r.y + 1f, 1f, r.height - 2f), new Color(0f, 0f, 0f, 0.5f));

            // the inlaid double frame — hairline brass, inner ghost
            Rect inlay = new Rect(r.x + Inlay, r.y + Inlay, r.width - Inlay * 2f, r.height - Inlay * 2f);
            // A 400-by-300 slab at (0,0) gets its brass frame at (9,9) sized 382 by 282; the
            // darker second outline sits one pixel inside it.
            Outline(inlay, new Color(Brass.r, Brass.g, Brass.b, 0.75f), 1f);
            Outline(new Rect(inlay.x + 1f, inlay.y + 1f, inlay.width - 2f, inlay.height - 2f), new Color(0f, 0f, 0f, 0.55f), 1f);
            // Rivet centres its head on each frame corner, so the rivets straddle the brass line.
            Rivet(inlay.x, inlay.y);
            Rivet(inlay.xMax, inlay.y);
            Rivet(inlay.x, inlay.yMax);
            Rivet(inlay.xMax, inlay.yMax);
        }

        private static void Rivet(float cx, float cy)
        {
            // A 6-by-6 head centred on the point, over an 8-by-8 shadow, topped with a 2-pixel
            // brass band and a 2-by-2 highlight inset one pixel.
            Rect c = new Rect(cx - 3f, cy - 3f, 6f, 6f);
            // recessed rivet: carve shadow, brass head with a lit top edge
            Fill(new Rect(c.x - 1f, c.y - 1f, c.width + 2f, c.height + 2f), new Color(0f, 0f, 0f, 0.6f));
            Fill(c, BrassDim);
            Fill(new Rect(c.x, c.y, c.width, 2f), Brass);
            Fill(new Rect(c.x + 1f, c.y + 1f, 2f, 2f), BrassHi);
        }

        public static void Fill(Rect r, Color c)
        {
            // The drawn colour comes from GUI.color alone because Px is white; restoring the
            // previous colour keeps the tint out of later GUI calls.
            Color prev = GUI.color; GUI.color = c;
            GUI.DrawTexture(r, Px);
            GUI.color = prev;
        }

        private static void FillFade(Rect r, Color c, float alpha, bool topDown)
        {
            // The fade is eight flat bands stepping alpha/8 each: with alpha 0.6, top-down runs
            // 0.6, 0.525 … 0.075 and bottom-up runs 0, 0.075 … 0.525.
            const int bands = 8;
            for (int i = 0; i < bands; i++)
            {
                float u = (float)i / bands;
                float a = alpha * (topDown ? (1f - u) : u);
                float h = r.height / bands;
                // Each band is one pixel taller than its share, so neighbouring bands overlap
                // instead of leaving gaps at fractional heights.
                Fill(new Rect(r.x, r.y + h * i, r.width, h + 1f), new Color(c.r, c.g, c.b, a));
            }
        }

        public static void Outline(Rect r, Color c, float w = 1f)
        {
            Fill(new Rect(r.x, r.y, r.width, w), c);
            Fill(new Rect(r.x, r.yMax - w, r.width, w), c);
            Fill(new Rect(r.x, r.y, w, r.height), c);
            Fill(new Rect(r.xMax - w, r.y, w, r.height), c);
        }

        // a 1px brass hairline at the given alpha
        public static void Hairline(Rect r, float alpha = 0.28f)
        {
            // Only the top row of r is drawn; its height is ignored.
            Fill(new Rect(r.x, r.y, r.width, 1f), new Color(Brass.r, Brass.g, Brass.b, alpha));
        }

        // groove: carve shadow above, stone light below
        public static void Groove(Rect r)
        {
            // Both lines sit at the top of r regardless of its height.
            Fill(new Rect(r.x, r.y, r.width, 1f), Carve);
            Fill(new Rect(r.x, r.y + 1f, r.width, 1f), new Color(StoneLit.r, StoneLit.g, StoneLit.b, 0.8f));
        }

        // upper-case letters with a space between each
        public static string Spaced(string s)
        {
            // Null and empty strings are returned unchanged.
            if (string.IsNullOrEmpty(s)) return s;
            StringBuilder sb = new StringBuilder(s.Length * 2);
            // Invariant casing keeps the result independent of culture; "Bank" becomes "B A N K "
            // in the loop, and TrimEnd drops the final space.
            string up = s.ToUpperInvariant();
            for (int i = 0; i < up.Length; i++)
            {
                sb.Append(up[i]).Append(' ');
            }
            return sb.ToString().TrimEnd();
        }

        private static GUIStyle Label(int size, FontStyle style, Color colour)
        {
            return new GUIStyle(GUI.skin.label)
            {
                fontSize = size,
                fontStyle = style,
                normal = { textColor = colour },
                margin = new RectOffset(0, 0, 0, 0),
                padding = new RectOffset(0, 0, 0, 0),
                alignment = TextAnchor.MiddleLeft,
                wordWrap = false
            };
        }

        private static GUIStyle Ghost(float h, int size, FontStyle style, Color normal, Color hover)
        {
            // Each Ghost call creates its own transparent texture, shared only by the states of
            // that style.
            Texture2D clear = Solid(new Color(0f, 0f, 0f, 0f));
            return new GUIStyle(GUI.skin.button)
            {
                normal = { background = clear, textColor = normal },
                hover = { background = clear, textColor = hover },
                active = { background = clear, textColor = hover },
                onNormal = { background = clear, textColor = hover },
                onHover = { background = clear, textColor = hover },
                onActive = { background = clear, textColor = hover },
                border = new RectOffset(0, 0, 0, 0),
                padding = new RectOffset(8, 8, 0, 0),
                margin = new RectOffset(0, 0, 0, 0),
                fixedHeight = h,
                fontSize = size,
                fontStyle = style,
                alignment = TextAnchor.MiddleLeft,
                wordWrap = false,
                clipping = TextClipping.Clip
            };
        }

        // a rounded plate: a bottom-to-top gradient inside an SDF mask with an
        // edge stroke, one texture per state
        private static GUIStyle Plate(int h, int radius,
            Color nBot, Color nTop, Color nEdge,
            Color hBot, Color hTop, Color hEdge,
            Color aBot, Color aTop, Color aEdge,
            Color text, int fontSize)
        {
            // Left and right borders of radius+3 pixels keep the rounded ends unstretched while
            // the narrow middle stretches to the button width; the fixed height equals the texture
            // height, so nothing stretches vertically.
            return new GUIStyle(GUI.skin.button)
            {
                normal = { background = PlateTex(h, radius, nBot, nTop, nEdge), textColor = text },
                hover = { background = PlateTex(h, radius, hBot, hTop, hEdge), textColor = text },
                @active = { background = PlateTex(h, radius, aBot, aTop, aEdge), textColor = text },
                onNormal = { background = PlateTex(h, radius, aBot, aTop, aEdge), textColor = text },
                onHover = { background = PlateTex(h, radius, aBot, aTop, aEdge), textColor = text },
                onActive = { background = PlateTex(h, radius, aBot, aTop, aEdge), textColor = text },
                border = new RectOffset(radius + 3, radius + 3, 0, 0),
                padding = new RectOffset(10, 10, 0, 0),
                margin = new RectOffset(0, 0, 0, 0),
                fixedHeight = h,
                fontSize = fontSize,
                alignment = TextAnchor.MiddleCenter,
                wordWrap = false,
                clipping = TextClipping.Clip
            };
        }

        // 1px top highlight, a bottom-to-top gradient, an edge stroke — and
        // transparent outside the radius
        private static Texture2D PlateTex(int h, int radius, Color bottom, Color top, Color edge)
        {
            // Radius 4 gives a 16-pixel texture, leaving 2 stretchable columns between the 7-pixel
            // borders.
            int w = radius * 2 + 8;
            Texture2D t = new Texture2D(w, h, TextureFormat.ARGB32, false);
            for (int y = 0; y < h; y++)
            {
                // Texture rows count from the bottom, so u runs from 0 on the bottom row to 1 on
                // the top row; a one-row texture uses the bottom colour.
                float u = h <= 1 ? 0f : (float)y / (h - 1);
                Color body = Color.Lerp(bottom, top, u);
                // The top row is lightened 12 percent toward white, giving the highlight.
                if (y >= h - 1) body = Color.Lerp(body, Color.white, 0.12f);
                for (int x = 0; x < w; x++)
                {
                    float d = Sdf(x, y, w, h, radius);
                    // Coverage is a one-pixel antialiased edge: d of -0.5 or less is opaque, 0.5
                    // or more transparent, and 0 half alpha.
                    float cov = Mathf.Clamp01(0.5f - d);
                    if (cov <= 0f)
                    {
                        t.SetPixel(x, y, new Color(0f, 0f, 0f, 0f));
                        continue;
                    }
                    // edge colour near the rim, body colour inside
                    float stroke = Mathf.Clamp01(0.5f - (d + 1.15f));
                    Color col = Color.Lerp(edge, body, stroke);
                    t.SetPixel(x, y, new Color(col.r, col.g, col.b, cov));
                }
            }
            return Finish(t);
        }

        private static float Sdf(float x, float y, int w, int h, int radius)
        {
            // The radius is capped at half the shorter side so the clamp ranges below never
            // invert.
            float r = Mathf.Min(radius, Mathf.Min(w, h) * 0.5f);
            float px = x + 0.5f, py = y + 0.5f;
            // Clamping the pixel centre into the rectangle shrunk by r finds the nearest inner
            // point; its distance minus r is negative inside the shape. Pixel (0,0) of a 16-by-34
            // plate with radius 4 has centre (0.5,0.5), nearest (4,4), d about 0.95, so it is
            // transparent.
            float cx = Mathf.Clamp(px, r, w - r);
            float cy = Mathf.Clamp(py, r, h - r);
            float dx = px - cx, dy = py - cy;
            return Mathf.Sqrt(dx * dx + dy * dy) - r;
        }

        private static Color Hex(string hex)
        {
            // Reads hex digit pairs as red, green, blue and optional alpha; "FF8000" gives 1,
            // about 0.5, 0 and alpha 1.
            int r = Convert.ToInt32(hex.Substring(0, 2), 16);
            int g = Convert.ToInt32(hex.Substring(2, 2), 16);
            int b = Convert.ToInt32(hex.Substring(4, 2), 16);
            float a = hex.Length >= 8 ? Convert.ToInt32(hex.Substring(6, 2), 16) / 255f : 1f;
            return new Color(r / 255f, g / 255f, b / 255f, a);
        }

        // anti-flicker: textures are immortal HideAndDontSave
        private static Texture2D Finish(Texture2D t)
        {
            // HideAndDontSave keeps the texture out of the hierarchy and out of scene unloading,
            // so the static references survive scene changes.
            t.hideFlags = HideFlags.HideAndDontSave;
            t.filterMode = FilterMode.Bilinear;
            t.wrapMode = TextureWrapMode.Repeat;
            // Apply uploads the pixels written with SetPixel; without it they would not be drawn.
            t.Apply();
            return t;
        }

        private static Texture2D Solid(Color c)
        {
            Texture2D t = new Texture2D(1, 1, TextureFormat.ARGB32, false);
            t.SetPixel(0, 0, c);
            t.wrapMode = TextureWrapMode.Clamp;
            return Finish(t);
        }

        // a tileable cloud (four-corner perlin, three octaves): faint dark carve
        // below the middle, faint rock light above. DrawSlab tiles it over the
        // already-filled slab.
        private static Texture2D StoneGrain(int size)
        {
            Texture2D t = new Texture2D(size, size, TextureFormat.ARGB32, false);
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // The octave weights sum to 1, and subtracting 0.5 centres the result near
                    // zero, since PerlinNoise returns values around 0 to 1.
                    float n = Tileable(x, y, size, 8f) * 0.50f
                            + Tileable(x, y, size, 19f) * 0.32f
                            + Tileable(x, y, size, 43f) * 0.18f
                            - 0.5f;
                    // -1..1, emphasised; sign picks carve (down) or rock light (up)
                    float v = n * 2f;
                    // Strength grows away from the middle: v = 0.5 gives rock light at alpha
                    // 0.275, v = -0.5 gives carve at 0.4125.
                    float mag = Mathf.Abs(v) * 0.55f;
                    Color c = v >= 0f
                        ? new Color(StoneHi.r, StoneHi.g, StoneHi.b, mag)   // faint rock light
                        : new Color(Carve.r, Carve.g, Carve.b, mag * 1.5f); // faint carve
                    t.SetPixel(x, y, c);
                }
            }
            return Finish(t);
        }

        private static float Tileable(int x, int y, int size, float freq)
        {
            // Blends samples at the pixel and one full period left, below and both, weighted by
            // position; as u nears 1 the result nears n10, which samples where n00 did at u = 0,
            // so opposite edges match.
            float u = (float)x / size, v = (float)y / size;
            float n00 = Mathf.PerlinNoise(u * freq, v * freq);
            float n10 = Mathf.PerlinNoise((u - 1f) * freq, v * freq);
            float n01 = Mathf.PerlinNoise(u * freq, (v - 1f) * freq);
            float n11 = Mathf.PerlinNoise((u - 1f) * freq, (v - 1f) * freq);
            return Mathf.Lerp(Mathf.Lerp(n00, n10, u), Mathf.Lerp(n01, n11, u), v);
        }
    }
}
