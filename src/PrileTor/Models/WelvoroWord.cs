/*
 * Validates JSON word items and builds a WordDisplay from them; Display runs Validate first, so a
 * malformed item throws before any text is derived. The meaning comes from the compact body first,
 * then from sense definitions, then from a heuristic scan of the plain definition text. The
 * pronunciation shown is taken either from a prepared phonetic object or from the payload's
 * pronunciations, and English prefers US, then general, then UK. Text cleanup is a chain of
 * line-based regex passes that strip lookup markers, meaning labels, markdown, section tails and
 * repeated lines. Most regex calls carry a 100 ms timeout, and on timeout the helpers fall back to
 * empty or unchanged text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace WELVORO.Windows.Models;

internal static class WelvoroWord
{
    /// <summary>
    /// Returns the item's path_titles only when the whole list is usable, as an all-or-nothing
    /// result. Any of these gives an empty array: a missing or non-array value, more than 128
    /// entries, or a single entry that is not a non-blank string.
    /// </summary>
    public static string[] PathTitles(JsonElement item)
    {
        var element = Wire.Get(item, "path_titles");
        if (element.ValueKind != JsonValueKind.Array || element.GetArrayLength() > 128) return [];
        var titles = new List<string>(element.GetArrayLength());
        foreach (var value in element.EnumerateArray())
        {
            // A single bad entry discards the titles already collected, so callers never get a
            // partial path.
            if (value.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(value.GetString())) return [];
            titles.Add(value.GetString()!);
        }
        return titles.ToArray();
    }

    /// <summary>
    /// Throws the exception from Wire.Invalid on the first rule an item breaks and returns normally
    /// otherwise. Display depends on this, so its later reads of title, payload and user_state can
    /// assume these shapes.
    /// </summary>
    public static void Validate(JsonElement item)
    {
        var title = Wire.Text(item, "title");
        var schema = Wire.Text(item, "content_schema");
        var payload = Wire.Get(item, "payload");
        if (!Wire.Id(Wire.Text(item, "item_id")) || string.IsNullOrWhiteSpace(title) ||
            string.IsNullOrWhiteSpace(schema) || payload.ValueKind == JsonValueKind.Undefined)
            throw Wire.Invalid();
        // When item_type is absent, only the word_payload_v2 schema is accepted. When it is
        // present, it must be the string "word" whatever the schema is.
        var explicitType = Wire.Get(item, "item_type");
        if (explicitType.ValueKind == JsonValueKind.Undefined ? schema != "word_payload_v2" :
            explicitType.ValueKind != JsonValueKind.String || explicitType.GetString() != "word") throw Wire.Invalid();
        // Called for its checks on the compact object; the body it returns is not used here.
        Compact(payload);
        if (schema == "word_payload_v2") ValidateWordPayload(payload, title);
        // The return values are discarded, so these two calls matter only for whatever checks
        // Wire.OptionalText performs.
        Wire.OptionalText(item, "plain_text_projection");
        Wire.OptionalText(item, "local_audio_resource");
        var state = Wire.Get(item, "user_state");
        // A present, non-null user_state must repeat the item's own item_id and carry a boolean
        // persisted flag.
        if (state.ValueKind is not JsonValueKind.Undefined and not JsonValueKind.Null &&
            (Wire.Text(state, "item_id") != Wire.Text(item, "item_id") ||
             Wire.Get(state, "persisted").ValueKind is not (JsonValueKind.True or JsonValueKind.False)))
            throw Wire.Invalid();
        if (state.ValueKind is not (JsonValueKind.Undefined or JsonValueKind.Null))
        {
            // The state_key picks the score that is range-checked: degree must be 1 to 5,
            // otherwise familiarity must be 0 to 5. For example, degree 0 is rejected while
            // familiarity 0 passes.
            var degree = Wire.OptionalText(state, "state_key") == "degree";
            var value = degree ? Wire.Number(state, "degree") : Wire.Number(state, "familiarity");
            if (value < (degree ? 1 : 0) || value > 5) throw Wire.Invalid();
            // Each listed timestamp or counter is read as a number only when it is present and not
            // null, so nulls are allowed.
            foreach (var name in new[] { "degree", "familiarity", "seen_count", "last_seen_at", "remind_at", "created_at", "updated_at" })
            {
                var current = Wire.Get(state, name);
                if (current.ValueKind is not (JsonValueKind.Undefined or JsonValueKind.Null)) Wire.Number(state, name);
            }
            var favorite = Wire.Get(state, "is_favorite");
            // is_favorite may be missing, null or a boolean; any other kind is rejected.
            if (favorite.ValueKind is not JsonValueKind.Undefined and not (JsonValueKind.True or JsonValueKind.False or JsonValueKind.Null)) throw Wire.Invalid();
        }
    }

    /// <summary>
    /// Returns the compact body text, or null when there is no compact object or its body is blank.
    /// Meaning and Display treat null as the signal to fall back to other sources.
    /// </summary>
    private static string? Compact(JsonElement payload)
    {
        var value = Wire.Get(payload, "compact");
        if (value.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null) return null;
        Wire.Keys(value, [], ["body"]);
        var body = Wire.OptionalText(value, "body");
        return string.IsNullOrWhiteSpace(body) ? null : body;
    }

    /// <summary>
    /// Checks the v2 payload shape against two key lists. The lemma must equal the item title after
    /// trimming both, and that trimmed title must not be empty.
    /// </summary>
    private static void ValidateWordPayload(JsonElement payload, string title)
    {
        Wire.Keys(payload, ["schema_version", "entry_type", "lemma", "definition", "pronunciations", "forms", "resources"],
            ["b_format", "b_document", "senses", "source", "compact"]);
        if (Wire.Number(payload, "schema_version") != 2 || Wire.Text(payload, "entry_type").Trim() is not ("word" or "phrase") ||
            Wire.Text(payload, "lemma").Trim() != title.Trim() || title.Trim().Length == 0) throw Wire.Invalid();
        Wire.Text(payload, "definition");
        Wire.Array(Wire.Get(payload, "resources"));
        var source = Wire.Get(payload, "source");
        if (source.ValueKind is not (JsonValueKind.Undefined or JsonValueKind.Object)) throw Wire.Invalid();
        var bFormat = Wire.Get(payload, "b_format");
        var bDocument = Wire.Get(payload, "b_document");
        // b_format and b_document are checked as a pair: if either is present, both are read. The
        // format must be one of three names and the document must not contain a NUL character.
        if (bFormat.ValueKind != JsonValueKind.Undefined || bDocument.ValueKind != JsonValueKind.Undefined)
        {
            if (Wire.Text(bFormat).Trim() is not ("plain_text_v1" or "rich_html_v1" or "markdown_v1") ||
                Wire.Text(bDocument).Contains('\0')) throw Wire.Invalid();
        }
        foreach (var item in Wire.Array(Wire.Get(payload, "pronunciations")))
        {
            Wire.Keys(item, ["variant", "ipa", "audio_url"]);
            if (Wire.Text(item, "variant").Trim() is not ("uk" or "us" or "general")) throw Wire.Invalid();
            Wire.Text(item, "ipa"); Wire.Text(item, "audio_url");
        }
        // senses is optional, but when it is present every sense and every example in it must have
        // the listed text fields.
        var senses = Wire.Get(payload, "senses");
        if (senses.ValueKind != JsonValueKind.Undefined)
        {
            foreach (var sense in Wire.Array(senses))
            {
                Wire.Keys(sense, ["sense_key", "part_of_speech", "definition_zh", "definition_en", "examples"]);
                foreach (var name in new[] { "sense_key", "part_of_speech", "definition_zh", "definition_en" })
                    Wire.Text(sense, name);
                foreach (var example in Wire.Array(Wire.Get(sense, "examples")))
                {
                    Wire.Keys(example, ["text", "translation"]);
                    Wire.Text(example, "text"); Wire.Text(example, "translation");
                }
            }
        }
        // forms must be an object whose entries all have non-empty names and string values; an
        // empty object passes.
        var forms = Wire.Get(payload, "forms");
        if (forms.ValueKind != JsonValueKind.Object) throw Wire.Invalid();
        foreach (var form in forms.EnumerateObject())
            if (form.Name.Length == 0 || form.Value.ValueKind != JsonValueKind.String) throw Wire.Invalid();
    }

    /// <summary>
    /// Validates the item, then derives the title, IPA, short and full meaning, detail text, speech
    /// language, audio sources and degree. Any validation failure propagates as an exception.
    /// </summary>
    public static WordDisplay Display(JsonElement item)
    {
        Validate(item);
        var payload = Wire.Get(item, "payload");
        var isV2 = Wire.Text(item, "content_schema") == "word_payload_v2";
        // The plain text is the v2 definition, or the plain_text_projection for
        // item_projection_v1; any other schema yields an empty string.
        var plain = isV2 ? Wire.Text(payload, "definition") :
            Wire.Text(item, "content_schema") == "item_projection_v1" ?
            Wire.OptionalText(item, "plain_text_projection") ?? "" : "";
        var title = Wire.Text(item, "title");
        var compactSource = Compact(payload);
        var compact = compactSource is null ? null : CleanWordBody(compactSource, title);
        // A cleaned compact body is used as the detail with its line breaks kept. Otherwise the
        // plain text goes through WordDetail, which collapses all whitespace, newlines included,
        // into single spaces.
        var detail = compact ?? WordDetail(CleanWordBody(plain, title));
        var meaning = Meaning(item, payload, plain, compact);
        var phonetic = Wire.Get(item, "phonetic");
        Reading? displayed = null;
        Reading? primaryDownload = null;
        string? speechLanguage = null;
        // With no phonetic object, only v2 items get a reading, chosen from the payload in the
        // order US, general, UK. That reading is both shown and used for audio.
        if (phonetic.ValueKind == JsonValueKind.Undefined)
        {
            if (isV2)
            {
                primaryDownload = SelectReading(PayloadReadings(payload), true);
                displayed = primaryDownload;
                speechLanguage = EnglishSpeechLanguage(primaryDownload?.Variant);
            }
        }
        else if (phonetic.ValueKind == JsonValueKind.Object)
        {
            var selected = SelectPreparedReading(phonetic);
            displayed = selected.Reading;
            speechLanguage = selected.Language;
            // A prepared reading has no audio URL of its own. Its audio comes from the payload
            // pronunciation with the same variant and cleaned IPA, if one exists.
            if (isV2 && displayed is not null)
                primaryDownload = PayloadReadings(payload).FirstOrDefault(candidate =>
                    candidate.Variant == displayed.Variant && candidate.Ipa == displayed.Ipa);
        }
        // When nothing is shown, including the case of a phonetic value that is neither missing
        // nor an object, a US pronunciation with a blank IPA can still supply audio.
        // PayloadReadings drops such entries, so this is the only place they are used.
        if (isV2 && displayed is null)
        {
            var prepared = Wire.Array(Wire.Get(payload, "pronunciations")).FirstOrDefault(candidate =>
                Wire.Text(candidate, "variant").Trim() == "us" && string.IsNullOrWhiteSpace(Wire.Text(candidate, "ipa")));
            if (prepared.ValueKind == JsonValueKind.Object)
                primaryDownload = new Reading("us", "", Wire.Text(prepared, "audio_url").Trim());
        }
        var state = Wire.Get(item, "user_state");
        // A degree is shown only for degree-keyed state; Validate has already ensured it is a
        // number from 1 to 5.
        int? displayedDegree = Wire.OptionalText(state, "state_key") == "degree"
            ? (int)Wire.Number(state, "degree") : null;
        return new WordDisplay(Wire.Text(item, "title"), displayed?.Ipa ?? "", WordDisplay.Compact(meaning),
            detail, displayedDegree)
        {
            FullMeaning = meaning,
            MultilineMeaning = WordDisplay.MeaningLines(meaning),
            SpeechLanguage = speechLanguage,
            PronunciationAudioUri = PronunciationAudioPolicy.Parse(primaryDownload?.AudioUrl),
            PronunciationAudioResource = PronunciationAudioPolicy.ParseEmbeddedResource(Wire.OptionalText(item, "local_audio_resource"))
        };
    }

    /// <summary>
    /// Chooses the fuller meaning from three sources in turn: the part of the compact body before
    /// any section label, then the Chinese sense definitions, then BodyMeaning on the plain text.
    /// The first non-blank result wins.
    /// </summary>
    private static string Meaning(JsonElement item, JsonElement payload, string plain, string? compact)
    {
        if (!string.IsNullOrWhiteSpace(compact) && CompactMeaning(compact) is var compactMeaning &&
            !string.IsNullOrWhiteSpace(compactMeaning)) return compactMeaning;
        // Item-level senses take precedence whenever the key exists. If that value is not an
        // array, the payload's senses are not consulted.
        var senses = Wire.Get(item, "senses");
        if (senses.ValueKind == JsonValueKind.Undefined) senses = Wire.Get(payload, "senses");
        if (senses.ValueKind == JsonValueKind.Array)
        {
            var values = new List<string>();
            foreach (var sense in senses.EnumerateArray())
            {
                var value = Wire.Get(sense, "definition_zh");
                if (value.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(value.GetString())) continue;
                var part = Wire.Get(sense, "part_of_speech");
                var text = value.GetString()!.Trim();
                var partOfSpeech = part.ValueKind == JsonValueKind.String ? part.GetString()!.Trim() : "";
                if (partOfSpeech.Length > 0 && !text.StartsWith(partOfSpeech, StringComparison.Ordinal))
                    text = partOfSpeech + " " + text;
                // Only adjacent duplicates are dropped. For example, senses "n. 苹果", "n. 苹果", "v.
                // 吃" join as "n. 苹果；v. 吃" with the full-width separator.
                if (values.Count == 0 || values[^1] != text) values.Add(text);
            }
            if (values.Count > 0) return string.Join("；", values);
        }
        return BodyMeaning(plain, Wire.Text(item, "title"));
    }

    /// <summary>
    /// Cuts the text at the first line that starts a section such as examples, usage or etymology,
    /// and returns the part before it. Input over 24,000 characters or a regex timeout yields an
    /// empty string.
    /// </summary>
    private static string CompactMeaning(string compact)
    {
        if (compact.Length > 24_000) return "";
        try
        {
            // The label may follow a heading hash or quote marker and be wrapped in bold,
            // underline or code markup. It must end the line or be followed by a colon or closing
            // markup, so "Usage: ..." matches but "Usages of" does not.
            var match = Regex.Match(compact, @"^[ \t]*(?:#{1,6}[ \t]+|>[ \t]*)?(?:\*\*|__|`)?(?<label>例句|例子|示例|用法|词源|相关词|搭配|Examples?|Usage|Etymology|Collocations?)(?=[ \t]*(?:[:：\r\n]|$)|\*\*|__|`)",
                RegexOptions.IgnoreCase | RegexOptions.Multiline, TimeSpan.FromMilliseconds(100));
            if (!match.Success) return compact;
            // A text that is nothing but a bare label is returned whole instead of being cut to
            // empty. A label at the very start with content after it still yields an empty string.
            if (string.IsNullOrWhiteSpace(compact[..match.Index]) && match.Value.Trim() == match.Groups["label"].Value &&
                string.IsNullOrWhiteSpace(compact[(match.Index + match.Length)..])) return compact;
            return compact[..match.Index].TrimEnd();
        }
        catch (RegexMatchTimeoutException) { return ""; }
    }

    /// <summary>
    /// Best-effort extraction of the meaning from free-form definition text, returning an empty
    /// string when nothing fits. It trims the text to the part before any section, strips markdown,
    /// then prefers the block after a 重点释义 label. Failing that, it accepts text whose lines are all
    /// identical or all begin with a part of speech.
    /// </summary>
    private static string BodyMeaning(string plain, string title)
    {
        if (plain.Length > 24_000) return "";
        try
        {
            plain = WithoutLegacyLookup(plain, title);
            plain = CompactMeaning(plain);
            // Markdown links keep only their visible text; the emphasis passes that follow remove
            // paired markers and single star or underscore wrapping.
            plain = Replace(plain, @"\[([^\]\r\n]+)\]\([^\r\n)]*\)", "$1");
            plain = plain.Replace("**", "").Replace("__", "").Replace("`", "");
            plain = Replace(plain, @"(?<!\w)[*_]([^*_\r\n]+)[*_](?!\w)", "$1");
            // Each line loses its heading or list marker and any leading pronunciation, then has
            // its whitespace collapsed; blank lines are dropped.
            var lines = plain.Replace("\r", "").Split('\n')
                .Select(line => WordDetail(Replace(line, @"^\s*(?:#{1,6}\s+|[-*+]\s+)", ""))).Where(line => line.Length > 0).ToArray();
            string? meaning = null;
            for (var i = 0; i < lines.Length; i++)
            {
                // Only lines that begin with the 重点释义 label are considered; any text after the
                // label and colon becomes the first value.
                var first = Replace(lines[i], @"^重点释义(?:\s*[:：]\s*|$)", "");
                if (first == lines[i]) continue;
                var values = new List<string>();
                if (first.Length > 0) values.Add(first);
                for (var j = i + 1; j < lines.Length; j++)
                {
                    // When the label line carries no text, the next line is taken unconditionally.
                    // After that, the block stops at the first line without a part-of-speech
                    // prefix, and lines repeating the previous value are skipped.
                    if (values.Count > 0 && lines[j] == values[^1]) continue;
                    if (values.Count > 0 && !HasPartOfSpeech(lines[j])) break;
                    values.Add(lines[j]);
                }
                meaning = string.Join("\n", values);
                break;
            }
            // Without a label, a text whose every line is the same gives that line. A text whose
            // every line starts with a part of speech gives all of them; anything else gives an
            // empty string.
            meaning ??= lines.Length > 0 && lines.All(line => line == lines[0]) ? lines[0] :
                lines.Length > 0 && lines.All(HasPartOfSpeech) ? string.Join("\n", lines) : "";
            meaning = CompactMeaning(meaning);
            // Without the Multiline option this collapses only a whole single-line result made of
            // a CJK phrase repeated once, for example "苹果 苹果" becoming "苹果".
            meaning = Replace(meaning, @"^([^\r\n]*[\u3400-\u9fff][^\r\n]*?)\s+\1$", "$1");
            // The result is rejected if it merely repeats the title, still holds the lookup marker
            // or angle brackets, is just the label, or is only an examples, usage or etymology
            // section.
            return meaning == title.Trim() || meaning.Contains("点击单词查询", StringComparison.Ordinal) ||
                meaning.Contains('<') || meaning.Contains('>') || meaning == "重点释义" ||
                Replace(meaning, @"^(?:例句|用法|词源)\s*[:：][\s\S]*$", "").Length == 0 ? "" : meaning;
        }
        catch (RegexMatchTimeoutException) { return ""; }

        // True for lines such as "n. 苹果" or "adj.红的": a common part-of-speech abbreviation in any
        // case, then a period, then whitespace or a CJK character.
        static bool HasPartOfSpeech(string line) => Regex.IsMatch(line,
            @"^(?i:n|v|vt|vi|adj|adv|prep|pron|conj|interj|aux|num|art|det)\.(?:\s|[\u3400-\u9fff])",
            RegexOptions.None, TimeSpan.FromMilliseconds(100));
    }

    private static string DisplayReplace(string text, string pattern, string replacement) =>
        Regex.Replace(text, pattern, replacement, RegexOptions.None, TimeSpan.FromMilliseconds(100));

    /// <summary>
    /// Matches a 重点释义 label at the start of a line, optionally after a heading, quote or list
    /// marker. It allows one kind of emphasis or code wrapping, whose opening marker is captured as
    /// wrap, and consumes the label up to the colon or end of line.
    /// </summary>
    private const string MeaningLabel =
        @"^[ \t]*(?:#{1,6}[ \t]+|>[ \t]*|[-+*][ \t]+)?(?<wrap>\*\*|__|`|\*|_)?重点释义(?:\*\*|__|`|\*|_)?[ \t]*(?:[:：](?:\*\*|__|`|\*|_)?[ \t]*|$)";

    /// <summary>
    /// Removes the 点击单词查询 lookup marker and everything after it on each line. A following line that
    /// only repeats the title is blanked. Text without the marker is returned untouched, with no
    /// trimming.
    /// </summary>
    private static string WithoutLegacyLookup(string text, string title)
    {
        var lines = text.Split('\n');
        var changed = false;
        for (var i = 0; i < lines.Length; i++)
        {
            var marker = Regex.Match(lines[i], @"\[?点击单词查询(?=\s|[:：\]]|$)", RegexOptions.None, TimeSpan.FromMilliseconds(100));
            if (!marker.Success) continue;
            lines[i] = lines[i][..marker.Index].TrimEnd();
            if (i + 1 < lines.Length && lines[i + 1].Trim() == title.Trim()) lines[i + 1] = "";
            changed = true;
        }
        // Only changed text is rejoined and trimmed, so marker-free input keeps its exact
        // whitespace.
        return changed ? string.Join("\n", lines).Trim() : text;
    }

    /// <summary>
    /// Cleans a definition body for display while keeping its line structure. It strips lookup
    /// markers and 重点释义 labels and repeated CJK phrases and entries on a line, and drops adjacent
    /// identical meaning lines. Everything from the first examples, usage, etymology or
    /// related-words heading is passed through untouched.
    /// </summary>
    private static string CleanWordBody(string text, string title)
    {
        // Unlike the meaning helpers, oversized input and regex timeouts return the text unchanged
        // rather than empty.
        if (text.Length > 24_000) return text;
        try
        {
            var stripped = WithoutLegacyLookup(text, title);
            var lines = new List<string>();
            string? valueKey = null;
            var inWordMeaning = true;
            var changed = false;
            foreach (var source in stripped.Split('\n'))
            {
                var line = source.TrimEnd('\r');
                var label = Regex.Match(line, MeaningLabel, RegexOptions.None, TimeSpan.FromMilliseconds(100));
                var value = label.Success ? line[label.Length..] : line;
                var marker = label.Groups["wrap"].Value;
                // Removes a closing marker left after the value when the label consumed only the
                // opening one. For example, "**重点释义：苹果**" leaves "苹果**" after the label, and this
                // step trims it to "苹果".
                if (marker.Length > 0 && label.Value.IndexOf(marker, StringComparison.Ordinal) ==
                    label.Value.LastIndexOf(marker, StringComparison.Ordinal) && value.TrimEnd().EndsWith(marker, StringComparison.Ordinal))
                    value = value.TrimEnd()[..^marker.Length];
                changed |= value != line.TrimEnd('\r');
                var semantic = DisplayReplace(DisplayReplace(value, @"\s+", " ").Trim(), @"\*\*([^*]+)\*\*|__([^_]+)__|`([^`]+)`", "$1$2$3");
                // Once a section heading is seen, every later line is passed through as is; the
                // flag is never set back.
                if (Regex.IsMatch(semantic, @"^(?:#{1,6}\s+)?(?:例句|用法|词源|相关词)(?:\s*[:：]|$)",
                        RegexOptions.None, TimeSpan.FromMilliseconds(100))) inWordMeaning = false;
                // Lines without CJK characters, such as blank or English lines, also reset
                // valueKey. Because of that, "苹果", an empty line, then "苹果" keeps both copies.
                if (!inWordMeaning || !semantic.Any(static c => c is >= '\u3400' and <= '\u9fff'))
                {
                    valueKey = null; lines.Add(value); continue;
                }
                // Collapses a line made of the same CJK phrase repeated, for example "苹果 苹果 苹果"
                // becoming "苹果".
                var cleanedSemantic = DisplayReplace(semantic, @"^([^\r\n]*[\u3400-\u9fff][^\r\n]*?)(?:\s+\1)+$", "$1");
                var entries = new List<string>();
                var removedRepeat = false;
                // Splits entries on ASCII and full-width semicolons and drops an entry equal to
                // the one before it if it has CJK text. The line is rebuilt with full-width
                // separators only when something was dropped.
                foreach (var part in cleanedSemantic.Split(';', '；'))
                {
                    var entry = part.Trim();
                    if (entries.Count > 0 && entries[^1] == entry && entry.Any(static c => c is >= '\u3400' and <= '\u9fff'))
                    {
                        removedRepeat = true; continue;
                    }
                    entries.Add(entry);
                }
                if (removedRepeat) cleanedSemantic = string.Join("；", entries);
                // A meaning line identical, after cleaning, to the previous kept meaning line is
                // skipped.
                if (valueKey == cleanedSemantic) { changed = true; continue; }
                valueKey = cleanedSemantic;
                // A line keeps its original markup unless cleaning changed its meaning text, in
                // which case the markup-free cleaned text replaces it.
                if (cleanedSemantic != semantic) { lines.Add(cleanedSemantic); changed = true; }
                else lines.Add(value);
            }
            // When no line changed, the lookup-stripped text is returned, which may already differ
            // from the input.
            return changed ? string.Join("\n", lines).Trim() : stripped;
        }
        catch (RegexMatchTimeoutException) { return text; }
    }

    private sealed record Reading(string Variant, string Ipa, string? AudioUrl = null);

    /// <summary>
    /// Builds readings from the payload pronunciations with a trimmed variant, cleaned IPA and
    /// trimmed audio URL. Entries whose cleaned IPA is empty are left out.
    /// </summary>
    private static Reading[] PayloadReadings(JsonElement payload) => Wire.Array(Wire.Get(payload, "pronunciations"))
        .Select(value => new Reading(Wire.Text(value, "variant").Trim(), WordDisplay.CleanedPhonetic(Wire.Text(value, "ipa")), Wire.Text(value, "audio_url").Trim())).Where(reading => reading.Ipa.Length > 0)
        .ToArray();

    /// <summary>
    /// Reads a prepared phonetic object with a language tag and a readings array. It returns the
    /// chosen reading and the speech language, or (null, null) when the tag is unusable or no
    /// reading qualifies.
    /// </summary>
    private static (Reading? Reading, string? Language) SelectPreparedReading(JsonElement phonetic)
    {
        var language = Wire.Get(phonetic, "language");
        var readings = Wire.Get(phonetic, "readings");
        if (language.ValueKind != JsonValueKind.String || readings.ValueKind != JsonValueKind.Array) return (null, null);
        var culture = language.GetString()!.Trim().ToLowerInvariant();
        var primary = culture.Split('-')[0];
        // Tags whose primary subtag is Chinese or one of the ISO 639 special codes (undetermined,
        // multiple, no linguistic content) are not used for speech.
        if (culture.Length == 0 || culture.Length > 64 || primary is "zh" or "cmn" or "yue" or "und" or "mul" or "zxx")
            return (null, null);
        var values = Wire.Array(readings)
            .Where(value => Wire.Get(value, "variant").ValueKind == JsonValueKind.String && Wire.Get(value, "ipa").ValueKind == JsonValueKind.String)
            .Select(value => new Reading(Wire.Text(value, "variant").Trim(), WordDisplay.CleanedPhonetic(Wire.Text(value, "ipa")), null)).Where(reading => reading.Ipa.Length > 0)
            .ToArray();
        var english = primary == "en";
        var reading = SelectReading(values, english);
        // For English the speech language follows the chosen variant, not the declared tag. For
        // example, "en-GB" with both uk and us readings selects us and speaks as en-US, while
        // other languages use the lowercased tag.
        return (reading, reading is null ? null : english ? EnglishSpeechLanguage(reading.Variant) : culture);
    }

    /// <summary>
    /// English tries us, then general, then uk, and returns null if none exists even when other
    /// variants are present. Other languages take general, else the first reading; an empty array
    /// gives null.
    /// </summary>
    private static Reading? SelectReading(Reading[] readings, bool english)
    {
        foreach (var variant in english ? new[] { "us", "general", "uk" } : new[] { "general" })
        {
            var match = readings.FirstOrDefault(reading => reading.Variant == variant);
            if (match is not null) return match;
        }
        return english ? null : readings.FirstOrDefault();
    }

    /// <summary>
    /// Maps an English variant to a speech culture; unknown or null variants give null.
    /// </summary>
    private static string? EnglishSpeechLanguage(string? variant) => variant switch
    {
        "uk" => "en-GB",
        "us" or "general" => "en-US",
        _ => null
    };

    /// <summary>
    /// Removes one or more leading pronunciation prefixes, such as "英 [ˈæpl] 美 [ˈæpl]", written
    /// with Chinese or English accent labels and a bracketed or slashed IPA of up to 160
    /// characters. It then collapses whitespace, so "英 [ˈæpl] 美 [ˈæpl] n. 苹果" becomes "n. 苹果".
    /// </summary>
    private static string WordDetail(string plain)
    {
        try
        {
            plain = Regex.Replace(plain, @"^(?:\s*(?:英(?:音)?|美(?:音)?|通用(?:音)?|(?i:uk|us|general))\s*[:：]?\s*(?:\[[A-Za-z\u00C0-\u02FF\u0300-\u036F .:'ˈˌːˑ-]{1,160}\]|/[A-Za-z\u00C0-\u02FF\u0300-\u036F .:'ˈˌːˑ-]{1,160}/)\s*)+",
                "", RegexOptions.None, TimeSpan.FromMilliseconds(100));
        }
        catch (RegexMatchTimeoutException) { }
        // Whitespace is collapsed and trimmed even when the prefix strip timed out.
        return Regex.Replace(plain, @"\s+", " ").Trim();
    }

    /// <summary>
    /// Regex replace with the 100 ms timeout. A timeout surfaces as RegexMatchTimeoutException,
    /// which BodyMeaning catches.
    /// </summary>
    internal static string Replace(string text, string pattern, string replacement) =>
        Regex.Replace(text, pattern, replacement, RegexOptions.None, TimeSpan.FromMilliseconds(100));
}
