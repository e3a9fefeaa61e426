using HarfBuzzSharp;
using SkiaSharp;

namespace ManagerDesktop.Services;

public static partial class LinePicture
{
    sealed partial class Typeface
    {
        /// <summary>Shapes one run of text in this face at <paramref name="size"/> dots: glyph ids, each glyph's position from the run's origin, and the run's advance. HarfBuzz guesses the script and direction, so a right to left run comes back in drawing order.</summary>
        public Run Shape(string text, float size)
        {
            using var buffer = new HarfBuzzSharp.Buffer();
            buffer.AddUtf16(text);
            buffer.GuessSegmentProperties();
            _shaper.Shape(buffer);

            var infos = buffer.GlyphInfos;
            var positions = buffer.GlyphPositions;
            // The HarfBuzz font works in its own scale (the face's units per em), turned into dots here.
            float dots = size / _scale;
            var glyphs = new ushort[infos.Length];
            var points = new SKPoint[infos.Length];
            float x = 0;
            for (int i = 0; i < infos.Length; i++)
            {
                glyphs[i] = (ushort)infos[i].Codepoint;
                // HarfBuzz offsets point up; the canvas's y axis points down.
                points[i] = new SKPoint(x + positions[i].XOffset * dots, -positions[i].YOffset * dots);
                x += positions[i].XAdvance * dots;
            }
            return new Run(this, size, glyphs, points, x);
        }
    }
}
