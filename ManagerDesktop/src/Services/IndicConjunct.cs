namespace ManagerDesktop.Services;

/// <summary>
/// Indic conjuncts for text-element splitting. .NET's grapheme enumerator ends an element after a
/// virama, so "क्ष" comes back as "क्" and "ष" although it prints as one glyph; a wrap or a column
/// count between them would break the word.
/// </summary>
public static class IndicConjunct
{
    /// <summary>
    /// True when <paramref name="previous"/> ends with a virama (a zero-width joiner after it
    /// allowed) and <paramref name="next"/> starts with a consonant of the same script. A zero-width
    /// non-joiner after the virama asks for no conjunct, and is left apart.
    /// </summary>
    public static bool Joins(string previous, string next)
    {
        var end = previous.TrimEnd('\u200D');
        if (end.Length == 0 || next.Length == 0) return false;
        char virama = end[^1], first = next[0];
        return IsBrahmic(virama) && (virama & 0x7F) == 0x4D
            && IsBrahmic(first) && (first & 0x7F) is >= 0x15 and <= 0x39
            && virama >> 7 == first >> 7;
    }

    /// <summary>
    /// Devanagari through Malayalam share one layout: the virama at offset 0x4D of each 128-point
    /// block and the consonants at 0x15–0x39. Tamil is left out, as it writes the virama visibly
    /// and its consonants stay side by side.
    /// </summary>
    private static bool IsBrahmic(char c) => c is >= '\u0900' and <= '\u0D7F' and not (>= '\u0B80' and <= '\u0BFF');
}
