/*
 * Renders the deck's status screen entirely on the CPU. Show decides whether anything visible
 * changed, and Draw repaints the whole pixel buffer from the cached state using filled rectangles,
 * circles and round-capped lines. The buffer is then uploaded to the texture bound as the
 * material's emissive map. Text uses a small seven-segment font: SegWidth measures with the same
 * advance rules SegText draws with, so centring and right alignment line up. Drawing coordinates
 * grow downward from the top of the canvas, and Rect and Plot flip rows when writing the buffer.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Operator.Cassette
{
    /// <summary>
    /// The deck's segment display. It is a white seven-segment read-out drawn into a CPU pixel
    /// buffer on an 840x160 canvas. The buffer is pushed to the display material's emissive map.
    /// A dim frame is always drawn around the progress bar area. The default mode shows the
    /// clock string, with any part after a space drawn smaller. Loading shows "LOAdInG". The
    /// transport modes show an icon, the speed, the elapsed time, the duration and the
    /// progress bar.
    /// </summary>
    internal sealed class DeckDisplay : IDisposable
    {
        private static readonly Color32 Hot = new Color32(255, 255, 255, 255);
        private static readonly Color32 Dim = new Color32(120, 120, 120, 255);
        private static readonly Color32 Dark = new Color32(0, 0, 0, 255);

        /// <summary>
        /// Lit segments for each character, using the letters Seven draws: a top, b upper right, c
        /// lower right, d bottom, e lower left, f upper left, g middle. A character missing from
        /// this table draws nothing but still takes a digit's width.
        /// </summary>
        private static readonly Dictionary<char, string> Segments = new Dictionary<char, string>
        {
            ['0'] = "abcdef", ['1'] = "bc", ['2'] = "abged", ['3'] = "abgcd", ['4'] = "fgbc",
            ['5'] = "afgcd", ['6'] = "afgedc", ['7'] = "abc", ['8'] = "abcdefg", ['9'] = "abcfgd",
            ['-'] = "g", [' '] = "", ['A'] = "abcefg", ['P'] = "abefg", ['L'] = "def", ['d'] = "bcdeg",
            ['I'] = "ef", ['n'] = "ceg", ['G'] = "acdef", ['O'] = "abcdef",
        };

        private readonly Texture2D _texture;
        private readonly Material _material;
        private readonly Color32[] _pixels;
        private readonly int _width;
        private readonly int _height;

        private float _nextDraw;
        /// <summary>
        /// Starts at an invalid mode with the numbers at -1, so the first Show always counts as a
        /// change and draws.
        /// </summary>
        private DeckMode _mode = (DeckMode)(-1);
        private int _speedTenths = -1;
        private int _elapsed = -1;
        private int _total = -1;
        private int _bar = -1;
        private string _clock = string.Empty;

        private DeckDisplay(Material material, int width, int height)
        {
            _material = material;
            _width = width;
            _height = height;
            _pixels = new Color32[width * height];
            // Linear colour space with mipmaps and trilinear filtering. Show rebuilds the mip
            // chain on every upload.
            _texture = new Texture2D(width, height, TextureFormat.RGBA32, true, true) { name = "DeckDisplay", wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Trilinear };
            _material.SetTexture(Constants.Television.DisplayEmissiveMap, _texture);
        }

        /// <summary>
        /// Pixel length of a full progress bar: the width minus the left offset and the right
        /// margin. With an 840-pixel canvas it is 803, so a fraction of 0.25 gives a 201-pixel bar.
        /// </summary>
        private int BarInner => _width - 25 - 12;

        internal static DeckDisplay Create(Transform deck)
        {
            Transform display = deck.Find(Constants.Television.DisplayObjectName);
            MeshRenderer renderer = display != null ? display.GetComponent<MeshRenderer>() : null;
            if (renderer == null || renderer.sharedMaterial == null
                || !renderer.sharedMaterial.HasProperty(Constants.Television.DisplayEmissiveMap))
            {
                return null;
            }

            // renderer.material gives this renderer its own material copy, so binding the texture
            // leaves the shared asset untouched. Dispose destroys that copy.
            return new DeckDisplay(renderer.material, Constants.Television.DisplayWidth, Constants.Television.DisplayHeight);
        }

        internal void Show(DeckMode mode, float speed, int elapsed, int total, float fraction, string clock)
        {
            int tenths = Mathf.RoundToInt(speed * 10f);
            int bar = Mathf.RoundToInt(Mathf.Clamp01(fraction) * BarInner);
            // A change of mode, speed, duration or clock redraws at once. A change of elapsed time
            // or bar length alone waits for the redraw interval. A skipped call leaves the cached
            // values as they were, so the next call still sees the difference.
            bool changed = mode != _mode || tenths != _speedTenths || total != _total || clock != _clock;

            if (!changed && elapsed == _elapsed && bar == _bar)
            {
                return;
            }

            if (!changed && Time.unscaledTime < _nextDraw)
            {
                return;
            }

            _mode = mode;
            _speedTenths = tenths;
            _elapsed = elapsed;
            _total = total;
            _bar = bar;
            _clock = clock;
            _nextDraw = Time.unscaledTime + Constants.Television.DisplayRedrawInterval;

            Draw();
            _texture.SetPixels32(_pixels);
            _texture.Apply(true);
        }

        private void Draw()
        {
            // Every draw starts from a black buffer, and NoPower leaves it black.
            Array.Fill(_pixels, Dark);
            if (_mode == DeckMode.NoPower)
            {
                return;
            }

            float H = _height;
            float W = _width;
            // With a 160-pixel height, the bar frame spans rows 120 to 153 and the digits are 84
            // pixels tall, starting 8.8 pixels from the top.
            float ty0 = (int)(H * 0.75f);
            float ty1 = (int)(H * 0.96f);
            float h = H * 0.525f;
            float m = H * 0.055f;

            Outline(12f, ty0, W - 13f, ty1, 3f, Dim);

            if (_mode == default(DeckMode))
            {
                DrawClock(m, h);
                return;
            }

            if (_mode == DeckMode.Advancing)
            {
                SegText("LOAdInG", (W - SegWidth("LOAdInG", h)) / 2f, m, h, Hot);
                return;
            }

            if (_mode == DeckMode.Playing)
            {
                float arm = h / 2f;
                // Scans the rows across the icon's height. Each row's width falls linearly from
                // 0.84h at the middle row to zero at the top and bottom, which draws a
                // right-pointing triangle.
                for (int r = Mathf.FloorToInt(m); r <= Mathf.CeilToInt(m + h); r++)
                {
                    float frac = 1f - Mathf.Abs((r - (m + arm)) / arm);
                    if (frac > 0f)
                        Rect(14f, r, 14f + h * 0.84f * frac, r + 1f, Hot);
                }
            }
            else if (_mode == DeckMode.Paused)
            {
                // Draws two bars 0.28h wide, with the second one starting 0.54h after the first.
                float barW = h * 0.28f;
                Rect(14f, m, 14f + barW, m + h, Hot);
                Rect(14f + h * 0.54f, m, 14f + h * 0.54f + barW, m + h, Hot);
            }
            else
            {
                Rect(14f, m, 14f + h * 0.82f, m + h, Hot);
            }

            // Text starts after the widest icon plus a 22-pixel gap, so it stays in place when the
            // mode changes.
            float gx = 14f + h * 0.84f + 22f;
            if (_mode != DeckMode.Stopped)
            {
                // Speed is printed from tenths, so 1.5 becomes 15 and then "1.5". The
                // multiplication sign starts 6 pixels after the returned x and is drawn as two
                // crossing strokes in the lower part of the digit height.
                gx = SegText(_speedTenths / 10 + "." + _speedTenths % 10, gx, m, h, Hot) + 6f;
                float xsize = h * 0.3f;
                float cx = gx + xsize / 2f;
                float cy = m + h * 0.7f;
                float th = Mathf.Max(3f, h * 0.13f);
                Line(cx - xsize / 2f, cy - xsize / 2f, cx + xsize / 2f, cy + xsize / 2f, th, Hot);
                Line(cx - xsize / 2f, cy + xsize / 2f, cx + xsize / 2f, cy - xsize / 2f, th, Hot);
                gx = cx + xsize / 2f + 22f;
            }

            int shown = _mode == DeckMode.Stopped ? 0 : _elapsed;
            // Formatted as h:mm:ss, so 3725 seconds reads "1:02:05". Stopped always shows zero.
            SegText($"{shown / 3600}:{shown / 60 % 60:00}:{shown % 60:00}", gx, m, h, Hot);

            float dh = h * 0.52f;
            // Duration has no hour field: 200 seconds reads "3:20" and 3725 reads "62:05".
            string durText = $"{_total / 60}:{_total % 60:00}";
            // Right-aligned 14 pixels from the edge at 52% size, bottom-aligned with the large
            // digits. The stroke before it rises from bottom left to top right as a separator.
            float dg = W - 14f - SegWidth(durText, dh);
            SegText(durText, dg, m + h - dh, dh, Hot);
            Line(dg - 26f, m + h, dg - 12f, m + h - dh, 4f, Hot);

            if (_mode != DeckMode.Stopped && _bar > 0)
            {
                // The fill sits 4 pixels inside the frame at top and bottom and starts at x 16, so
                // a full 803-pixel bar ends 21 pixels from the right edge.
                Rect(16f, ty0 + 4f, 16f + _bar, ty1 - 4f, Hot);
            }
        }

        private void DrawClock(float gy, float gh)
        {
            if (_clock.Length == 0)
            {
                return;
            }

            // Only the first space splits the string. Everything after it, further spaces
            // included, goes into the smaller tail, where spaces draw nothing but still take
            // width.
            int sp = _clock.IndexOf(' ');
            string head = sp < 0 ? _clock : _clock.Substring(0, sp);
            string tail = sp < 0 ? string.Empty : _clock.Substring(sp + 1);
            float sh = gh * 0.52f;
            // Combined width used for centring: the head, then a quarter-height gap, then the tail
            // at 52% height.
            float total = SegWidth(head, gh) + (tail.Length > 0 ? gh * 0.25f + SegWidth(tail, sh) : 0f);
            float headEnd = SegText(head, (_width - total) / 2f, gy, gh, Hot);
            if (tail.Length > 0)
            {
                // headEnd already includes one trailing gap, so that gap is removed before adding
                // the quarter-height gap, matching the width used for centring.
                SegText(tail, headEnd - gh * 0.155f + gh * 0.25f, gy + gh - sh, sh, Hot);
            }
        }

        private static float SegWidth(string text, float h)
        {
            float w = 0f;
            for (int i = 0; i < text.Length; i++)
                w += (text[i] == ':' || text[i] == '.' ? 2f * h * 0.072f : h * 0.56f) + h * 0.155f;
            return w - h * 0.155f;
        }

        /// <summary>
        /// Draws left to right and returns the x after the last character's trailing gap, so
        /// callers can chain text.
        /// </summary>
        private float SegText(string text, float x, float y, float h, Color32 color)
        {
            float gap = h * 0.155f;
            float dot = h * 0.072f;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c == ':')
                {
                    Circle(x + dot, y + h * 0.3f, dot, color);
                    Circle(x + dot, y + h * 0.72f, dot, color);
                    x += 2f * dot + gap;
                }
                else if (c == '.')
                {
                    Circle(x + dot, y + h - dot, dot, color);
                    x += 2f * dot + gap;
                }
                else
                {
                    Seven(c, x, y, h, color);
                    x += h * 0.56f + gap;
                }
            }

            return x;
        }

        private void Seven(char c, float x, float y, float h, Color32 color)
        {
            if (!Segments.TryGetValue(c, out string segs))
            {
                return;
            }

            // Segments are 0.17h thick in a 0.56h-wide cell. Horizontal segments are inset from
            // the sides and vertical ones stop short of the middle, so adjacent segments don't
            // merge.
            float w = h * 0.56f;
            float t = h * 0.17f;
            float m = h / 2f;
            float inset = t * 0.55f;
            foreach (char seg in segs)
            {
                switch (seg)
                {
                    case 'a': Rect(x + inset, y, x + w - inset, y + t, color); break;
                    case 'g': Rect(x + inset, y + m - t / 2f, x + w - inset, y + m + t / 2f, color); break;
                    case 'd': Rect(x + inset, y + h - t, x + w - inset, y + h, color); break;
                    case 'f': Rect(x, y + inset, x + t, y + m - inset * 0.4f, color); break;
                    case 'b': Rect(x + w - t, y + inset, x + w, y + m - inset * 0.4f, color); break;
                    case 'e': Rect(x, y + m + inset * 0.4f, x + t, y + h - inset, color); break;
                    case 'c': Rect(x + w - t, y + m + inset * 0.4f, x + w, y + h - inset, color); break;
                }
            }
        }

        private void Outline(float x0, float y0, float x1, float y1, float stroke, Color32 color)
        {
            Rect(x0, y0, x1, y0 + stroke, color);
            Rect(x0, y1 - stroke, x1, y1, color);
            Rect(x0, y0, x0 + stroke, y1, color);
            Rect(x1 - stroke, y0, x1, y1, color);
        }

        private void Rect(float x0, float y0, float x1, float y1, Color32 color)
        {
            // Corners are rounded to whole pixels and clamped to the canvas. Ranges are half-open,
            // so the row y1 and column x1 are not filled.
            int ix0 = Mathf.Max(0, Mathf.RoundToInt(x0));
            int ix1 = Mathf.Min(_width, Mathf.RoundToInt(x1));
            int iy0 = Mathf.Max(0, Mathf.RoundToInt(y0));
            int iy1 = Mathf.Min(_height, Mathf.RoundToInt(y1));
            for (int y = iy0; y < iy1; y++)
            {
                // Canvas y counts from the top while the texture's first row is the bottom, so
                // rows are flipped here and in Plot.
                int row = (_height - 1 - y) * _width;
                for (int x = ix0; x < ix1; x++)
                {
                    _pixels[row + x] = color;
                }
            }
        }

        private void Circle(float cx, float cy, float r, Color32 color)
        {
            for (int y = Mathf.FloorToInt(cy - r); y <= Mathf.CeilToInt(cy + r); y++)
            {
                for (int x = Mathf.FloorToInt(cx - r); x <= Mathf.CeilToInt(cx + r); x++)
                {
                    // Tests pixel centres: a pixel is filled when its centre lies within r of the
                    // circle's centre.
                    float dx = x + 0.5f - cx;
                    float dy = y + 0.5f - cy;
                    if (dx * dx + dy * dy <= r * r)
                        Plot(x, y, color);
                }
            }
        }

        /// <summary>Stroke of width <paramref name="stroke"/> with round ends.</summary>
        private void Line(float x0, float y0, float x1, float y1, float stroke, Color32 color)
        {
            float r = stroke / 2f;
            Vector2 a = new Vector2(x0, y0);
            Vector2 b = new Vector2(x1, y1);
            Vector2 ab = b - a;
            // The floor keeps a zero-length line from dividing by zero; such a line draws as a dot
            // with the stroke's radius.
            float len2 = Mathf.Max(1e-4f, ab.sqrMagnitude);
            for (int y = Mathf.FloorToInt(Mathf.Min(y0, y1) - r); y <= Mathf.CeilToInt(Mathf.Max(y0, y1) + r); y++)
            {
                for (int x = Mathf.FloorToInt(Mathf.Min(x0, x1) - r); x <= Mathf.CeilToInt(Mathf.Max(x0, x1) + r); x++)
                {
                    Vector2 p = new Vector2(x + 0.5f, y + 0.5f);
                    // Projects the pixel centre onto the segment and clamps it to the ends, which
                    // is what gives the round caps.
                    float t = Mathf.Clamp01(Vector2.Dot(p - a, ab) / len2);
                    if ((a + ab * t - p).sqrMagnitude <= r * r)
                        Plot(x, y, color);
                }
            }
        }

        private void Plot(int x, int y, Color32 color)
        {
            // Circles and lines can reach past the canvas, and those pixels are dropped.
            if (x < 0 || y < 0 || x >= _width || y >= _height)
            {
                return;
            }

            _pixels[(_height - 1 - y) * _width + x] = color;
        }

        public void Dispose()
        {
            UnityEngine.Object.Destroy(_texture);
            UnityEngine.Object.Destroy(_material);
        }
    }
}
