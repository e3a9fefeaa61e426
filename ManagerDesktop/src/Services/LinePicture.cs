using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using HarfBuzzSharp;
using SkiaSharp;

namespace ManagerDesktop.Services;

/// <summary>Paints one formatted receipt line into a printer raster image. Each word is set in a typeface that covers it, and shaped through HarfBuzz.</summary>
public static partial class LinePicture
{
    public const int DotsPerColumn = 12;
    public const int LineDots = 32;
    /// <summary>The font size, in dots, at normal height.</summary>
    public const int FontDots = 24;
    /// <summary>Baseline, as a fraction of the line height.</summary>
    const float BaselineAt = 0.75f;
    const int Threshold = 128;
    /// <summary>The luminance threshold used where a pixel's channels are far apart, as a coloured antialias edge.</summary>
    const int ColourThreshold = 200;

    /// <summary>Guards the shared faces and fallback tables while a line is painted.</summary>
    static readonly object Gate = new();
    /// <summary>Faces keyed by family, weight, width and slant rather than by reference, since the font manager hands back a new wrapper for the same face.</summary>
    static readonly Dictionary<string, Typeface> Faces = new();
    /// <summary>The face found for a character not covered by the base face, per language hint.</summary>
    static readonly Dictionary<(int cp, string hint), Typeface> Fallbacks = new();
    static Typeface _base;

    public static byte[] Draw(TicketRenderer.StyledLine line, int columns)
    {
        try
        {
            // The face caches and the lazily made base face are shared, so a line is painted under
            // the lock.
            lock (Gate) return Picture(line, TicketRenderer.NormaliseColumns(columns));
        }
        catch (Exception)
        {
            // Any failure, including a font or shaping error, gives null rather than an exception.
            return null;
        }
    }

    // ---- words, their reading direction, and their order on the line ------------------------------------

    /// <summary>Splits a line at its whitespace into words, each with the columns it starts and ends at.</summary>
    internal static List<Word> Words(string text)
    {
        var words = new List<Word>();
        int col = 0, start = 0;
        StringBuilder word = null;

        foreach (string element in TicketRenderer.Elements(text ?? ""))
        {
            // A whitespace element ends the current word but still counts its columns, so the gaps
            // between words keep their width.
            if (element.All(char.IsWhiteSpace))
            {
                if (word != null) words.Add(WordOf(word.ToString(), start, col));
                word = null;
            }
            else
            {
                if (word == null) { word = new StringBuilder(); start = col; }
                word.Append(element);
            }
            col += TicketRenderer.ElementColumns(element);
        }
        // A word that runs to the end of the line is added here, ending at the last column.
        if (word != null) words.Add(WordOf(word.ToString(), start, col));
        return words;
    }

    static Word WordOf(string text, int start, int end) => new(text, start, end, ReadingOf(text));

    /// <summary>Which way a word runs, decided by its first letter; a word without letters reads neither way.</summary>
    internal static Reading ReadingOf(string s)
    {
        // Digits, punctuation and marks are skipped; only a letter decides.
        foreach (var r in (s ?? "").EnumerateRunes())
            if (Rune.IsLetter(r))
                return IsRightToLeftScript(r.Value) ? Reading.RightToLeft : Reading.LeftToRight;
        return Reading.Neither;
    }

    /// <summary>The blocks whose letters run right to left: Hebrew, Arabic, Syriac, Thaana, NKo and their supplements and presentation forms.</summary>
    static bool IsRightToLeftScript(int cp) =>
        cp >= 0x0590 && cp <= 0x08FF
        || cp >= 0xFB1D && cp <= 0xFDFF
        || cp >= 0xFE70 && cp <= 0xFEFF
        || cp >= 0x10800 && cp <= 0x10FFF
        || cp >= 0x1E800 && cp <= 0x1EFFF;

    /// <summary>Whether the text holds a digit.</summary>
    static bool Numeric(string s) => (s ?? "").EnumerateRunes().Any(Rune.IsDigit);

    /// <summary>The line's words in groups, in the order they are set down left to right.
    ///
    /// A centred line that reads right to left is one group. Otherwise each left to right or neutral word is a group of its own, and a right to left word starts a group that takes in the right to left and numeric words after it, up to the next left to right word. When the line carries an amount, its last word is always a group of its own.</summary>
    internal static List<Group> Groups(string text, bool centre, bool amount)
    {
        var words = Words(text);
        var groups = new List<Group>();
        if (words.Count == 0) return groups;
        if (centre && ReadingOf(text) == Reading.RightToLeft)
        {
            // Uses the first letter of the whole line, so the centred line becomes one group even
            // when it holds left to right words.
            groups.Add(GroupOf(words, 0, words.Count - 1, rightToLeft: true));
            return groups;
        }

        // Keeps the amount's word out of any right to left group. With a single word and an
        // amount, last is 0 and that word is its own group.
        int last = amount ? words.Count - 1 : words.Count;
        for (int i = 0; i < words.Count; i++)
        {
            if (i >= last || words[i].Reading != Reading.RightToLeft)
            {
                groups.Add(GroupOf(words, i, i, rightToLeft: false));
                continue;
            }
            int end = i;
            // Stops at the next left to right word. A neutral word without digits is only taken in
            // when a later right to left or numeric word follows it, so trailing ones become
            // groups of their own.
            for (int k = i + 1; k < last && words[k].Reading != Reading.LeftToRight; k++)
                if (words[k].Reading == Reading.RightToLeft || Numeric(words[k].Text))
                    end = k;
            groups.Add(GroupOf(words, i, end, rightToLeft: true));
            i = end;
        }
        return groups;
    }

    /// <summary>The pieces of a group in drawing order: words and the gaps between them. In a right to left group the left to right words are kept together as forward spans, the spans are laid out in reverse, and each right to left word is shaped backwards.</summary>
    static Group GroupOf(List<Word> words, int from, int to, bool rightToLeft)
    {
        // The column distance from the end of word k - 1 to the start of word k.
        int Gap(int k) => words[k].Start - words[k - 1].End;

        var spans = new List<(int from, int to, bool forwards)>();
        if (!rightToLeft)
        {
            spans.Add((from, to, forwards: true));
        }
        else
        {
            bool[] order = LeftToRight(words, from, to);
            for (int i = from; i <= to; i++)
            {
                if (spans.Count > 0 && order[i - from] && spans[^1].forwards)
                    spans[^1] = (spans[^1].from, i, forwards: true);
                else
                    spans.Add((i, i, order[i - from]));
            }
            // Spans are built in reading order and reversed into drawing order. For example, a
            // centred line "שלום ABC 12 DEF" gives spans (ABC..DEF, forwards) then (שלום,
            // backwards).
            spans.Reverse();
        }

        var pieces = new List<Piece>();
        for (int s = 0; s < spans.Count; s++)
        {
            var (a, b, forwards) = spans[s];
            // The spans were reversed, so spans[s - 1] comes after span s in reading order, and
            // the gap that separates them is the one before spans[s - 1].from. A left to right
            // group has one span, so it never reaches this.
            if (s > 0) pieces.Add(new Piece(null, Gap(rightToLeft ? spans[s - 1].from : a), false));
            if (forwards)
            {
                for (int i = a; i <= b; i++)
                {
                    if (i > a) pieces.Add(new Piece(null, Gap(i), false));
                    pieces.Add(new Piece(words[i].Text, 0, false));
                }
            }
            else
            {
                pieces.Add(new Piece(words[a].Text, 0, true));
            }
        }
        return new Group(words[from].Start, words[to].End, rightToLeft, pieces);
    }

    /// <summary>For each word of a run, whether it is laid left to right.
    ///
    /// A word keeps the reading of its letters. A neutral word holding a digit takes the reading of the nearest word before it that has one, right to left when there is none. A word still neutral reads left to right only when the nearest readings on both sides are left to right.</summary>
    static bool[] LeftToRight(List<Word> words, int from, int to)
    {
        var stated = new Reading[to - from + 1];
        for (int i = from; i <= to; i++)
        {
            var reading = words[i].Reading;
            if (reading == Reading.Neither && Numeric(words[i].Text))
            {
                reading = Reading.RightToLeft;
                // Looks back only within this run, and at the words' own readings, so a digit-only
                // word never takes its reading from an earlier digit-only word.
                for (int k = i - 1; k >= from; k--)
                    if (words[k].Reading != Reading.Neither) { reading = words[k].Reading; break; }
            }
            stated[i - from] = reading;
        }

        var order = new bool[stated.Length];
        for (int i = 0; i < stated.Length; i++)
        {
            if (stated[i] == Reading.LeftToRight) order[i] = true;
            else if (stated[i] == Reading.Neither)
            {
                // Both sides default to right to left, so a neutral word at either edge of the run
                // is never laid left to right.
                var before = Reading.RightToLeft;
                var after = Reading.RightToLeft;
                for (int k = i - 1; k >= 0; k--) if (stated[k] != Reading.Neither) { before = stated[k]; break; }
                for (int k = i + 1; k < stated.Length; k++) if (stated[k] != Reading.Neither) { after = stated[k]; break; }
                order[i] = before == Reading.LeftToRight && after == Reading.LeftToRight;
            }
        }
        return order;
    }

    internal enum Reading { Neither, LeftToRight, RightToLeft }

    internal readonly record struct Word(string Text, int Start, int End, Reading Reading);

    internal readonly record struct Piece(string Word, int Gap, bool Backwards);

    internal sealed record Group(int Start, int End, bool RightToLeft, List<Piece> Pieces);

    /// <summary>Shapes one word. Each element gets the face that covers it; when the word holds right to left letters, the neutral, non-numeric elements are moved onto that script's face where it covers them, so the word is shaped in as few faces as possible. Consecutive elements in one face are shaped as one run, and the runs are reversed for a word set backwards.</summary>
    static Shaped Shape(string word, bool backwards, float size, string hint)
    {
        var elements = TicketRenderer.Elements(word);
        var fonts = elements.Select(e => FontFor(e, hint)).ToList();
        // The face of the first right to left element is the script's face that neutral elements
        // are pulled onto.
        var native = elements.Select((e, i) => (e, i)).Where(x => ReadingOf(x.e) == Reading.RightToLeft)
                             .Select(x => fonts[x.i]).FirstOrDefault();
        if (native != null)
            for (int i = 0; i < elements.Count; i++)
                if (!ReferenceEquals(fonts[i], native) && ReadingOf(elements[i]) == Reading.Neither
                    && !Numeric(elements[i]) && native.Has(elements[i]))
                    fonts[i] = native;
        var runs = new List<(Typeface font, StringBuilder text)>();
        for (int i = 0; i < elements.Count; i++)
        {
            // Reference comparison is enough because FaceOf and Fallbacks return one shared
            // Typeface per face.
            if (runs.Count > 0 && ReferenceEquals(runs[^1].font, fonts[i]))
                runs[^1].text.Append(elements[i]);
            else
                runs.Add((fonts[i], new StringBuilder(elements[i])));
        }
        // Only the order of the runs is reversed here; the text inside each run is handed to Shape
        // as it stands.
        if (backwards) runs.Reverse();

        var shaped = new Shaped();
        foreach (var (font, text) in runs)
        {
            var run = font.Shape(text.ToString(), size);
            shaped.Runs.Add(run);
            shaped.Width += run.Advance;
        }
        return shaped;
    }

    // ---- the faces, and their measure and shape, through HarfBuzz -----------------------------------------

    static Typeface Base => _base ??= new Typeface(
        new[] { "Consolas", "Menlo", "DejaVu Sans Mono", "Courier New" }
            .Select(n => SKFontManager.Default.MatchFamily(n))
            .FirstOrDefault(t => t != null) ?? SKTypeface.Default);

    static Typeface FontFor(string element, string hint)
    {
        if (Base.Has(element)) return Base;
        // Otherwise the system face that matches the element's first character under the line's language hint,
        // remembered per character and hint; the base face when nothing matches.
        int cp = element.EnumerateRunes().First().Value;
        if (Fallbacks.TryGetValue((cp, hint), out var known)) return known;
        var match = SKFontManager.Default.MatchCharacter(null, SKFontStyle.Normal, new[] { hint }, cp);
        // A miss is cached as the base face too, so the font manager is not asked again for that
        // character and hint.
        var face = match == null ? Base : FaceOf(match);
        Fallbacks[(cp, hint)] = face;
        return face;
    }

    /// <summary>The language hint for font matching: Japanese for kana, Korean for Hangul, Simplified Chinese otherwise.</summary>
    internal static string LanguageOf(string text)
    {
        foreach (var r in (text ?? "").EnumerateRunes())
        {
            int cp = r.Value;
            // Kana makes the hint Japanese and Hangul makes it Korean; the first such character in
            // the line decides. Only fallback lookups use the hint, since the base face is tried
            // first.
            if (cp is (>= 0x3040 and <= 0x30FF) or (>= 0x31F0 and <= 0x31FF)) return "ja";
            if (cp is (>= 0x1100 and <= 0x11FF) or (>= 0x3130 and <= 0x318F) or (>= 0xAC00 and <= 0xD7AF)) return "ko";
        }
        return "zh-Hans";
    }

    static Typeface FaceOf(SKTypeface face)
    {
        // Keyed by the face's name, weight, width and slant rather than its reference, so the same face found twice
        // shares one Typeface and one HarfBuzz font.
        var key = $"{face.FamilyName}|{face.FontWeight}|{face.FontWidth}|{(int)face.FontSlant}";
        if (!Faces.TryGetValue(key, out var known)) Faces[key] = known = new Typeface(face);
        return known;
    }

    sealed partial class Typeface
    {
        public readonly SKTypeface Face;
        readonly HarfBuzzSharp.Font _shaper;
        readonly int _scale;
        readonly SKFont _probe;                              // coverage only; not drawn with

        public Typeface(SKTypeface face)
        {
            Face = face;
            // Kept for the life of the face: each table is copied out of the face into memory the blob releases.
            var hb = new HarfBuzzSharp.Face((_, tag) => // Face owns this blob, and releases it once.
            {
                int size = face.GetTableSize((uint)tag);
                // A table the face lacks is reported as absent rather than as an empty blob.
                if (size <= 0) return null;
                var data = System.Runtime.InteropServices.Marshal.AllocCoTaskMem(size);
                // Frees the buffer itself here, since no blob will own it.
                if (!face.TryGetTableData((uint)tag, 0, size, data)) { System.Runtime.InteropServices.Marshal.FreeCoTaskMem(data); return null; }
                return new Blob(data, size, MemoryMode.ReadOnly,
                    () => System.Runtime.InteropServices.Marshal.FreeCoTaskMem(data));
            }) { UnitsPerEm = face.UnitsPerEm };
            _shaper = new HarfBuzzSharp.Font(hb);
            _shaper.SetFunctionsOpenType();
            _shaper.GetScale(out _scale, out _);
            // The size does not matter, since the font is only used to test for glyphs.
            _probe = new SKFont(face, 12, 1, 0);
        }

        /// <summary>Whether the face has a glyph for every character of this element. Zero-width joiners and non-joiners and the variation selectors count as covered.</summary>
        public bool Has(string element)
        {
            foreach (var r in element.EnumerateRunes())
            {
                int cp = r.Value;
                // Zero-width joiner and non-joiner, VS1–VS16 and VS17–VS256 are skipped, because
                // faces often have no glyph for them.
                if (cp is 0x200C or 0x200D or (>= 0xFE00 and <= 0xFE0F) or (>= 0xE0100 and <= 0xE01EF)) continue;
                if (!_probe.ContainsGlyph(cp)) return false;
            }
            return true;
        }
    }

    /// <summary>Where each group starts and how much it is squeezed horizontally, squeezing only when the groups would run past the paper edge.
    ///
    /// A line with an amount keeps the amount flush right, squeezed only if it is wider than the paper, and squeezes the words before it into the room left, less one column. Otherwise the groups run from the first group's column, or are centred, keeping the gaps between them.</summary>
    internal static List<(float column, float squeeze)> Flow(
        List<Group> groups, List<float> widths, float column, float paper, bool centre, bool amount)
    {
        var placed = new List<(float column, float squeeze)>();
        if (groups.Count == 0) return placed;

        // Group starts are in columns, so they are scaled to dots. A centred line ignores the
        // first group's indent.
        float start = centre ? 0 : groups[0].Start * column;
        int last = groups.Count;

        // An amount with no words before it takes the general path below, like any single group.
        if (amount && groups.Count > 1)
        {
            // The amount takes its own slot at the right edge; the words before it share what is left of the line.
            last--;
            float amountW = widths[last];
            // An amount wider than the paper is squeezed to fit and starts at 0. For example, 400
            // dots on 384 gives 0.96.
            float amountS = amountW > paper && amountW > 0 ? paper / amountW : 1;
            float amountX = paper - amountW * amountS;

            // The words must end one column before the amount. For example, paper 384, column 12,
            // amount 96 wide at x 288, start 0: the words get 276 dots.
            float wordsFree = amountX - column - start;
            float wordsW = Seams(0, last);
            // When there is no room left, the words keep their natural width rather than being
            // scaled to zero or flipped.
            float wordsS = wordsW > wordsFree && wordsFree > 0 ? wordsFree / wordsW : 1;
            At(0, last, start, wordsS);
            placed.Add((amountX, amountS));
            return placed;
        }

        float natural = Seams(0, last);
        float span = paper - start;
        float squeeze = natural > span && natural > 0 ? span / natural : 1;
        float x = centre ? (paper - natural * squeeze) / 2 : start;
        At(0, last, x, squeeze);
        return placed;

        float Seams(int from, int to)
        {
            float total = 0;
            for (int i = from; i < to; i++)
                total += widths[i] + (i > from ? (groups[i].Start - groups[i - 1].End) * column : 0);
            return total;
        }

        // Each group is placed after the squeezed gap that separates it from the group before.
        void At(int from, int to, float x, float squeeze)
        {
            for (int i = from; i < to; i++)
            {
                if (i > from) x += (groups[i].Start - groups[i - 1].End) * column * squeeze;
                placed.Add((x, squeeze));
                x += widths[i] * squeeze;
            }
        }
    }

    /// <summary>A shaped word: its runs, one per face, and its total advance.</summary>
    sealed class Shaped
    {
        public readonly List<Run> Runs = new();
        public float Width;

        /// <summary>Draws the runs one after another from the given origin, squeezed horizontally only.</summary>
        public void Draw(SKCanvas canvas, SKPaint ink, float x, float baseline, float squeeze)
        {
            // The translate and scale must not carry over to the next word, which is drawn from
            // its own origin.
            canvas.Save();
            canvas.Translate(x, baseline);
            // Only the width is squeezed; glyph height stays at the line's font size.
            canvas.Scale(squeeze, 1);
            {
                float dx = 0;
                foreach (var run in Runs)
                {
                    // An empty run draws nothing but still advances by its width.
                    if (run.Glyphs.Length > 0)
                    {
                        using var font = new SKFont(run.Font.Face, run.Size, 1, 0)
                        {
                            Edging = SKFontEdging.Antialias, Subpixel = true,
                        };
                        using var builder = new SKTextBlobBuilder();
                        var buffer = builder.AllocatePositionedRun(font, run.Glyphs.Length);
                        buffer.SetGlyphs(run.Glyphs);
                        buffer.SetPositions(run.Positions);
                        using var blob = builder.Build();
                        if (blob != null) canvas.DrawText(blob, dx, 0, ink);
                    }
                    dx += run.Advance;
                }
            }
            canvas.Restore();
        }
    }

    sealed record Run(Typeface Font, float Size, ushort[] Glyphs, SKPoint[] Positions, float Advance);

    static byte[] Picture(TicketRenderer.StyledLine line, int cols)
    {
        int stretch = line.Big ? 2 : 1;
        // Rounds up to whole bytes. For example, 42 columns × 12 dots = 504 dots gives 63 bytes.
        // The bitmap is made rowBytes * 8 wide so every bit has a pixel.
        int rowBytes = (cols * DotsPerColumn + 7) / 8;
        int height = LineDots * stretch;
        float size = FontDots * stretch;
        float column = DotsPerColumn * stretch;
        // Paper width in dots. For example, 32 normal columns × 12 gives 384.
        float paper = (line.Big ? TicketRenderer.BigWidth(cols) : cols) * column;

        var text = line.Text ?? "";
        string hint = LanguageOf(text);
        var groups = Groups(text, line.Centre, line.Amount);
        var shaped = groups.Select(g => g.Pieces.Select(p => p.Word != null ? Shape(p.Word, p.Backwards, size, hint) : null).ToList()).ToList();
        // A gap piece has no shaped run and is as wide as its column count in dots.
        List<float> widths = groups.Select((g, i) => g.Pieces.Select((p, j) => shaped[i][j]?.Width ?? p.Gap * column).Sum()).ToList();
        var placed = Flow(groups, widths, column, paper, line.Centre, line.Amount);

        using var bitmap = new SKBitmap(new SKImageInfo(rowBytes * 8, height, SKColorType.Bgra8888, SKAlphaType.Premul));
        using (var canvas = new SKCanvas(bitmap))
        using (var ink = new SKPaint { Color = SKColors.Black, IsAntialias = true })
        {
            // The raster only sets bits for dark pixels, so the background must start white.
            canvas.Clear(SKColors.White);
            // For example, 32 dots at normal height puts the baseline at 24; big lines double
            // both.
            float baseline = height * BaselineAt;
            for (int i = 0; i < groups.Count; i++)
            {
                var (x, squeeze) = placed[i];
                for (int j = 0; j < groups[i].Pieces.Count; j++)
                {
                    var run = shaped[i][j];
                    // Gaps are squeezed by the same factor as Flow.At uses, so the words land
                    // where Flow measured them.
                    if (run == null) { x += groups[i].Pieces[j].Gap * column * squeeze; continue; }
                    run.Draw(canvas, ink, x, baseline, squeeze);
                    x += run.Width * squeeze;
                }
            }
        }

        return Raster(bitmap, rowBytes, height);
    }

    static byte[] Raster(SKBitmap bitmap, int rowBytes, int height)
    {
        var raster = new byte[8 + rowBytes * height];
        // This is the ESC/POS GS v 0 raster header in mode 0, followed by the width in bytes and
        // the height in dots, each low byte first.
        raster[0] = 0x1d; raster[1] = (byte)'v'; raster[2] = 0x30; raster[3] = 0;
        raster[4] = (byte)(rowBytes & 0xff); raster[5] = (byte)(rowBytes >> 8);
        raster[6] = (byte)(height & 0xff); raster[7] = (byte)(height >> 8);
        var pixels = bitmap.GetPixelSpan(); int stride = bitmap.RowBytes;
        for (int y = 0; y < height; y++)
        for (int x = 0; x < rowBytes * 8; x++)
        {
            // Bgra8888 stores blue, green, red, alpha in that order, so red is at p + 2.
            int p = y * stride + x * 4; // bgra
            if (Dark(pixels[p + 2], pixels[p + 1], pixels[p])) // red, green, blue
                raster[8 + y * rowBytes + (x >> 3)] |= (byte)(0x80 >> (x & 7));
        }
        return raster;
    }

    /// <summary>Whether a pixel prints as a dot, judged by its luminance.</summary>
    internal static bool Dark(int r, int g, int b)
    {
        // Integer weights of 299, 587 and 114 per 1000. For example, (200, 150, 100) gives 159.
        int luminance = (r * 299 + g * 587 + b * 114) / 1000;
        // A pixel whose channels are far apart is a coloured edge and is held to the higher threshold.
        bool colour = Math.Max(r, Math.Max(g, b)) - Math.Min(r, Math.Min(g, b)) > 24;
        // A grey (159, 159, 159) stays white, but (200, 150, 100), with a channel spread of 100,
        // is held to 200 and prints.
        return luminance < (colour ? ColourThreshold : Threshold);
    }
}
