namespace WELVORO.Windows.Models;

/// <summary>Bounded text exactly as supplied by the shared learning service.</summary>
public sealed record WordDisplay(
    string Word,
    string Phonetic,
    string Meaning,
    string DetailText,
    int? Degree)
{
    /// <summary>Vocabulary degree expressed as the protocol's 0–1 fraction (nil when unspecified).</summary>
    public static double? DegreeFraction(int? degree) =>
        degree is >= 1 and <= 5 ? (double)(degree.Value - 1) / 4 : null;

    /// <summary>The item must be explicitly advanced by the learner (used for content without a review due time).</summary>
    public bool PrefersManualAdvance { get; init; }

    /// <summary>Language tag for the speech synthesizer, e.g. <c>en-us</c>.</summary>
    public string? SpeechLanguage { get; init; }

    /// <summary>Pronunciation audio location.</summary>
    public Uri? PronunciationAudioUri { get; init; }

    /// <summary>Full meaning text; defaults to the meaning.</summary>
    public string FullMeaning { get; init; } = Meaning;

    /// <summary>Meaning text for multi-line display; defaults to the meaning.</summary>
    public string MultilineMeaning { get; init; } = Meaning;

    /// <summary>The card can be spoken aloud: pronunciation audio is available and the word is not blank.</summary>
    public bool CanPronounce => (PronunciationAudioResource is not null || PronunciationAudioUri is not null) &&
        !string.IsNullOrWhiteSpace(Word);

    /// <summary>Packaged audio resource (an embedded application resource).</summary>
    public string? PronunciationAudioResource { get; init; }

    /// <summary>
    /// Whether a newly revealed card should be spoken without an explicit listen command.
    /// </summary>
    public bool ShouldAutoPronounce(string? previousItemId, string? currentItemId, bool enabled) =>
        enabled && !string.IsNullOrEmpty(currentItemId) && currentItemId != previousItemId && CanPronounce;

    /// <summary>Compact truncated text; never cuts a combining-character sequence in the middle.</summary>
    public static string Compact(string text)
    {
        // Boundaries are text-element start indices, so a cut at the 31st start keeps whole
        // combining sequences; 30 or fewer elements return the text unchanged.
        var boundaries = System.Globalization.StringInfo.ParseCombiningCharacters(text);
        // For 31 elements the slice ends where the 31st element begins, keeping exactly 30
        // elements before the ellipsis.
        return boundaries.Length <= 30
            ? text
            : text[..boundaries[30]] + "…";
    }

    /// <summary>Meaning prepared for display; whitespace runs collapse to single spaces.</summary>
    public static string MeaningLines(string text) => SingleLineText(text);

    /// <summary>Meaning as presented in the detail: newlines and tabs collapse to single spaces.</summary>
    public static string SingleLineText(string text) => string.Join(" ",
        text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));

    /// <summary>Surface the phonetic between brackets (no-op when empty).</summary>
    public static string BracketedPhonetic(string value)
    {
        // An empty cleaned phonetic yields an empty string rather than "[]".
        var phonetic = CleanedPhonetic(value);
        return phonetic.Length == 0 ? "" : $"[{phonetic}]";
    }

    /// <summary>Phonetic without control characters or surrounding brackets and slashes, bounded in length.</summary>
    public static string CleanedPhonetic(string value)
    {
        // Control characters go first so that trimming sees the real edges; brackets and slashes
        // are then stripped and the inner spaces trimmed again, so " [ /ab/ ] " becomes "ab".
        var phonetic = new string(value.Where(c => !char.IsControl(c)).ToArray()).Trim().Trim('[', ']', '/').Trim();
        // The length bound counts text elements, not UTF-16 units, so a cut never splits a
        // combining sequence.
        var boundaries = System.Globalization.StringInfo.ParseCombiningCharacters(phonetic);
        if (boundaries.Length > 160)
            phonetic = phonetic[..boundaries[160]];
        return phonetic;
    }

    /// <summary>Card shown while the learning service is not connected.</summary>
    public static WordDisplay NotConnected { get; } =
        new("如影随形背单词", "", "学习服务尚未接入", "学习服务尚未接入", null);

    /// <summary>Card shown while the learner is signed out.</summary>
    public static WordDisplay SignedOut { get; } =
        new("如影随形背单词", "", "请登录后继续学习", "请登录 PrileTor 后继续学习。", null) { PrefersManualAdvance = true };
}
