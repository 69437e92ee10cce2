using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;

namespace BelneVik.App.Controls
{
    /// <summary>
    /// Renders a string with embedded emoji (including cross-platform flag
    /// emoji — regional-indicator pairs — which Segoe UI Emoji on Windows
    /// renders as empty boxes) as a sequence of inline runs. Any regional-
    /// indicator pair is swapped for a vector <see cref="FlagBox"/> child
    /// of an inline UI container so the flag always renders regardless of
    /// the host font's emoji coverage.
    ///
    /// Non-flag emoji stay as regular text runs so Segoe UI Emoji still
    /// paints them at a decent size.
    /// </summary>
    public static class EmojiText
    {
        /// <summary>
        /// Only works on a TextBlock. Each change replaces all of its Inlines, and null or empty
        /// leaves the block empty.
        /// </summary>
        public static readonly DependencyProperty SourceProperty =
            DependencyProperty.RegisterAttached(
                "Source",
                typeof(string),
                typeof(EmojiText),
                new PropertyMetadata(null, OnSourceChanged));

        public static void SetSource(DependencyObject o, string? v) => o.SetValue(SourceProperty, v);
        public static string? GetSource(DependencyObject o) => (string?)o.GetValue(SourceProperty);

        // ── Arrow glyph rendering ──────────────────────────────────────
        // Segoe UI Symbol on Windows 10/11 occasionally renders the
        // ➡ ⬅ ⬆ ⬇ ↗ ↘ ↙ ↖ family as empty hollow squares depending
        // on the locale fallback chain. A DPI-independent vector
        // Path rotated to the desired angle is the canonical fix —
        // matches the emoji-to-vector treatment already applied to
        // flags, and it stays crisp under any DPI / font fallback.
        private static readonly Brush ArrowBrush = new SolidColorBrush(
            (Color)ColorConverter.ConvertFromString("#8A94A6"));

        static EmojiText()
        {
            // A frozen brush can be shared by every TextBlock and across threads.
            if (ArrowBrush.CanFreeze) ArrowBrush.Freeze();
        }

        private static void OnSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not TextBlock tb) return;
            tb.Inlines.Clear();
            if (e.NewValue is not string s || string.IsNullOrEmpty(s)) return;

            // The font size is read only when Source changes. A later FontSize change does not
            // resize flags or arrows already built. A non-positive size falls back to 14.
            foreach (var inline in Build(s, tb.FontSize > 0 ? tb.FontSize : 14))
                tb.Inlines.Add(inline);
        }

        /// <summary>
        /// Walks the string one Unicode scalar at a time. For each
        /// regional-indicator scalar pair, emits a vector <see cref="FlagBox"/>
        /// inline in place of the pair so the flag paints correctly
        /// regardless of whether the host font supports it. Everything
        /// else accumulates into plain text runs.
        /// </summary>
        private static IEnumerable<Inline> Build(string text, double fontSize)
        {
            var result = new List<Inline>();
            var buf = new StringBuilder();

            void FlushText()
            {
                if (buf.Length == 0) return;
                result.Add(new Run(buf.ToString()));
                buf.Clear();
            }

            // Enumerate code points so the 2-char high-surrogate pair for
            // flags (U+1F1E6..U+1F1FF → surrogates \uD83C+\uDDE6..\uDDFF) is
            // treated as one entity.
            var codepoints = new List<int>();
            // Rune enumeration yields U+FFFD for an unpaired surrogate, so malformed input still
            // renders as text.
            foreach (var rune in text.EnumerateRunes())
                codepoints.Add(rune.Value);

            for (int i = 0; i < codepoints.Count; i++)
            {
                int cp = codepoints[i];
                // Pairing runs left to right. Of three indicators in a row, the first two form a
                // flag and the third is checked against the next scalar. A lone indicator falls
                // through as plain text.
                bool isFlag = cp >= 0x1F1E6 && cp <= 0x1F1FF
                              && i + 1 < codepoints.Count
                              && codepoints[i + 1] >= 0x1F1E6 && codepoints[i + 1] <= 0x1F1FF;

                if (isFlag)
                {
                    FlushText();
                    // U+1F1E6..U+1F1FF → 'A'..'Z'. Flag emoji = the two
                    // regional letters concatenated, e.g. 🇺🇸 =
                    // U+1F1FA U+1F1F8 = "US".
                    char hi = (char)('A' + (cp - 0x1F1E6));
                    // The range check keeps both offsets within 0..25, so iso is always two
                    // letters from A to Z.
                    char lo = (char)('A' + (codepoints[i + 1] - 0x1F1E6));
                    string iso = $"{hi}{lo}";
                    result.Add(FlagInline(iso, fontSize));
                    i++; // skip consumed next letter
                    continue;
                }

                // Zero-width joiner / variation selector — drop silently.
                if (cp == 0x200D || cp == 0xFE0F) continue;

                // Directional arrows — Segoe UI Symbol sometimes draws
                // these as empty hollow squares rather than their proper
                // glyphs. Swap for a vector arrow Path so the arrow
                // glyphs render at a consistent size and crisp
                // DPI-independent edge on every Windows build.
                if (ArrowAngle(cp) is { } angle)
                {
                    FlushText();
                    result.Add(ArrowInline(angle, fontSize));
                    continue;
                }

                // ConvertFromUtf32 turns scalars above U+FFFF back into a surrogate pair.
                buf.Append(char.ConvertFromUtf32(cp));
            }

            FlushText();
            return result;
        }

        /// <summary>
        /// Nominal rotation (degrees, clockwise from the canonical left→right
        /// baseline) for each arrow codepoint we intercept. Null
        /// return means "let the host font render it" (i.e. a normal
        /// emoji or letter).
        /// </summary>
        private static double? ArrowAngle(int cp) => cp switch
        {
            0x27A1  => 0,    // ➡ right
            0x2B05  => 180,  // ⬅ left
            0x2B07  => 90,   // ⬇ down
            0x2B06  => -90,  // ⬆ up
            0x2197  => -45,  // ↗ up-right
            0x2198  => 45,   // ↘ down-right
            0x2196  => -135, // ↖ up-left
            0x2199  => 135,  // ↙ down-left
            _ => null
        };

        /// <summary>
        /// A ~1.35 em flag; the iso string is always two letters A–Z, so the
        /// <see cref="FlagBox"/> can take it without extra sanitization.
        /// </summary>
        private static Inline FlagInline(string iso, double fontSize)
        {
            // At 14 pt the flag is 18.9 wide and about 13.7 high.
            double rw = fontSize * 1.35;
            double rh = fontSize * 0.98;
            var flag = new FlagBox
            {
                CountryCode = iso,
                CornerRadius = 3,
                Width = rw,
                Height = rh,
                VerticalAlignment = VerticalAlignment.Center
            };
            // Wrap with a small side margin so the flag doesn't touch the
            // neighbouring text.
            var wrapper = new Border
            {
                Child = flag,
                Margin = new Thickness(2, 0, 2, 0)
            };
            // Center alignment keeps the flag level with the text instead of hanging below the
            // baseline.
            return new InlineUIContainer(wrapper)
            {
                // Baseline → Center so flags vertically line up with the
                // surrounding text cap height rather than hanging below the
                // baseline.
                BaselineAlignment = BaselineAlignment.Center
            };
        }

        /// <summary>
        /// Renders a directional arrow as a 12×12-ish Path rotated to
        /// <paramref name="angleDeg"/>. The base geometry is a horizontal
        /// right-pointing arrow (arrowhead + some shaft), so
        /// angle=0 gives ➡, angle=90 gives ⬇, etc. Colour is a fixed
        /// muted slate, small enough to read as a hint, not emphasis.
        /// </summary>
        private static Inline ArrowInline(double angleDeg, double fontSize)
        {
            // At 14 pt the box is 13.3 square. Uniform stretch scales the 11×8 geometry to 13.3
            // wide and about 9.7 high.
            double size = fontSize * 0.95;
            var path = new Path
            {
                // Canonical right-pointing arrow: a shaft joined to a
                // pointed head. Width 11, height 8 at unit scale.
                Data = Geometry.Parse("M0,4 L7,4 L7,1.5 L11,5.5 L7,9.5 L7,7 L0,7 Z"),
                Fill = ArrowBrush,
                Stretch = Stretch.Uniform,
                Width = size,
                Height = size,
                VerticalAlignment = VerticalAlignment.Center
            };
            if (angleDeg != 0)
            {
                // Positive angles turn clockwise because WPF's y axis points down, so 90 points
                // down. A layout transform makes the line reserve the rotated bounds: a 45° arrow
                // in a 13.3 box takes about 18.8.
                path.LayoutTransform = new RotateTransform(angleDeg);
            }
            var wrapper = new Border
            {
                Child = path,
                Margin = new Thickness(2, 0, 2, 0)
            };
            return new InlineUIContainer(wrapper)
            {
                BaselineAlignment = BaselineAlignment.Center
            };
        }
    }
}
