namespace SecureSync.Core;

/// <summary>Decides what the dictionary may learn from a Jev answer or from an edit of a clip.</summary>
public static class DictionaryLearning
{
    /// <summary>
    /// A Jev choice teaches an alias only for an entry seen at least 3 times, with a finite
    /// probability of at least 0.9 that leads the runner-up by at least 0.5.
    /// </summary>
    public static bool AllowJev(double probability, double runnerUp, int observations) =>
        observations >= 3 && double.IsFinite(probability) && probability >= 0.9 && probability - runnerUp >= 0.5;

    /// <summary>
    /// The one word an edit replaced: the span between the common prefix and suffix, widened on
    /// both sides to whole words (a run of ASCII letters and digits, or of katakana). For example,
    /// "Datastoreの設定" → "Data Storeの設定" gives ("Datastore", "Data Store"). Both texts are
    /// compared without their trailing line breaks, which the editor drops when it saves.
    /// </summary>
    public static ReplacementRule? Correction(string before, string after)
    {
        (before, after) = (before.TrimEnd('\r', '\n'), after.TrimEnd('\r', '\n'));
        if (before == after) return null;
        var prefix = 0;
        while (prefix < before.Length && prefix < after.Length && before[prefix] == after[prefix]) prefix++;
        var suffix = 0;
        while (suffix < Math.Min(before.Length, after.Length) - prefix && before[^(suffix + 1)] == after[^(suffix + 1)]) suffix++;
        var original = Word(before, prefix, before.Length - suffix);
        var replacement = Word(after, prefix, after.Length - suffix);
        return original.Length is < 1 or > 100 || replacement.Length is < 1 or > 100
            || original.IndexOfAny(['\n', '\r']) >= 0 || replacement.IndexOfAny(['\n', '\r']) >= 0
            ? null : new ReplacementRule(original, replacement);
    }

    private static string Word(string text, int start, int end)
    {
        if (start > 0 && Class(text[start - 1]) is var left and not 0)
            while (start > 0 && Class(text[start - 1]) == left) start--;
        if (end < text.Length && Class(text[end]) is var right and not 0)
            while (end < text.Length && Class(text[end]) == right) end++;
        return text[start..end];
    }

    // The character classes of NameDictionary.ExtractNames: 1 for ASCII letters and digits, 2 for
    // katakana and the prolonged sound mark.
    private static int Class(char c) => char.IsAsciiLetterOrDigit(c) ? 1 : c is >= 'ァ' and <= 'ヶ' or 'ー' ? 2 : 0;
}
