using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Globalization;

namespace RALVALIA.Core.Library;

/// <summary>
/// Language decisions for script content. RALVALIA reads English scripts. Place
/// names, transcriptions and writing in other languages are told apart by what
/// was written, not by where it sits on the page.
/// </summary>
public static class LanguageNotice
{
    /// <summary>Anything shorter is not enough to decide a language from.</summary>
    public const int MinimumLetterCount = 80;

    /// <summary>Bounds one analysis, so a pasted book is not read letter by letter.</summary>
    public const int MaximumAnalyzedScalars = 12_000;

    /// <summary>Below this, RALVALIA declines a script rather than follow a mixed one.</summary>
    public const double MinimumLanguageShare = 0.80;

    /// <summary>
    /// The share a Turkish script owes in its own sentences. The identifier reads
    /// some Turkish sentences as another language, so the bar is set lower than
    /// for other languages.
    /// </summary>
    public const double MinimumTurkishShare = 0.70;

    /// <summary>Positions a trigram may wander from an Azerbaijani marker.</summary>
    public const int AzerbaijaniLookahead = 3;

    /// <summary>
    /// A sentence shorter than this says nothing about how its text reads, so
    /// the editor's both-halves reading leaves it out instead of counting it
    /// toward a language.
    /// </summary>
    public const int MinimumSentenceLetters = 20;

    /// <summary>The locale the stage and the editor notice follow: English scripts.</summary>
    public const string EnglishOnlyLocale = "en-US";

    /// <summary>Said at the stage when the speech language itself is not English.</summary>
    public const string StageSpeechLanguageRefusal =
        "RALVALIA follows English scripts in this version. Choose English as the speech language " +
        "so RALVALIA can follow your voice.";

    /// <summary>
    /// Whether explicitly chosen speech admits a locale. The editor may remind
    /// a Turkish writer; the stage speaks one answer and admits English alone.
    /// </summary>
    public static bool AdmitsLocale(string localeIdentifier)
    {
        ArgumentNullException.ThrowIfNull(localeIdentifier);
        return IsLanguage(localeIdentifier, "en");
    }

    /// <summary>
    /// Whether the stage would open this with its question still due: the same
    /// identifier, the same Turkish-aware share, and the same reread it uses at
    /// Start. A non-null answer means the stage will transmit it.
    /// </summary>
    public static string? WouldAsk(string spokenText, string explicitLocale,
        ILanguageIdentifier id, ISentenceSplitter split)
        => DetectNoticeLocale(spokenText, explicitLocale, id, split, editor: false);

    static string? DetectNoticeLocale(string spokenText, string explicitLocale,
        ILanguageIdentifier id, ISentenceSplitter split, bool editor)
    {
        ArgumentNullException.ThrowIfNull(spokenText);
        ArgumentNullException.ThrowIfNull(explicitLocale);
        ArgumentNullException.ThrowIfNull(id);
        ArgumentNullException.ThrowIfNull(split);

        // Both the stage and the editor decide from this bounded prefix. LanguageShare takes the
        // prefix again, which leaves it unchanged, so every later step reads the same text.
        string prefix = Prefix(spokenText);
        // Fewer than MinimumLetterCount letters leaves the script undecided. Only letters and
        // combining marks count, so digits and punctuation never add to the total.
        if (CountLetters(prefix.AsSpan()) < MinimumLetterCount)
            return null;

        var tags = id.Identify(prefix);
        string? locale = Resolve(tags);
        // The match with the chosen locale is ordinal and case-sensitive. "en-US" chosen against a
        // script resolved as "en-US" asks nothing; "en-us" would not match.
        if (locale is null || string.Equals(locale, explicitLocale, StringComparison.Ordinal))
            return null;

        // The share is computed sentence by sentence. A script whose leading tag names a language
        // can still be mixed, and a mixed script gets no notice.
        double share = LanguageShare(locale, prefix, id, split);
        if (share < MinimumShareFor(locale))
        {
            // This rescue applies only in the editor, and only to Turkish. A share between 2/3 and
            // MinimumTurkishShare still raises the notice when the whole prefix leads with "tr"
            // and both halves read as Turkish. For example, 0.68 clears 2/3 (about 0.667) but not
            // 0.70, so the editor notices it and the stage does not.
            if (!editor || locale != "tr-TR" || share < 2.0 / 3
                || !IsLanguage(tags[0], "tr") || !BothHalvesReadAsTurkish(prefix, id, split))
            {
                return null;
            }
        }
        return locale;
    }

    /// <summary>
    /// Whether the script in the editor should be raised. It follows the same identifier and the
    /// same decisions the stage applies, so the two surfaces never disagree about one text.
    /// Null while the script is undecided, and a script in the reading language needs no notice.
    /// </summary>
    public static EditorLanguageNotice? EditorNotice(
        string spokenText, string speechLocale,
        ILanguageIdentifier id, ISentenceSplitter split)
    {
        string? locale = DetectNoticeLocale(spokenText, speechLocale, id, split, editor: true);
        // An English result never produces a notice, even when it differs from the speech locale.
        // English scripts are the ones RALVALIA reads.
        if (locale is null || locale.StartsWith("en", StringComparison.OrdinalIgnoreCase))
            return null;
        string name = LanguageName(locale);
        return new EditorLanguageNotice(locale, name, NoticeText(name));
    }

    static bool BothHalvesReadAsTurkish(string prefix, ILanguageIdentifier id, ISentenceSplitter split)
    {
        // Sentences under MinimumSentenceLetters are dropped before the halves are formed. This
        // keeps the same rule LanguageShare uses.
        var sentences = split.Sentences(prefix)
            .Select(range => prefix[range])
            .Where(sentence => CountLetters(sentence.AsSpan()) >= MinimumSentenceLetters)
            .ToArray();
        // There must be at least MinimumSentencesPerHalf long sentences on each side, so four in
        // all. Otherwise one half could rest on a single sentence.
        if (sentences.Length < MinimumSentencesPerHalf * 2)
            return false;
        int turkish = sentences.Count(sentence =>
        {
            var tags = id.Identify(sentence);
            return tags.Count > 0 && IsLanguage(tags[0], "tr");
        });
        // At least three long sentences must lead with "tr" on their own. This count checks only
        // the first tag and has no Azerbaijani fallback.
        if (turkish < 3)
            return false;
        // With an odd count, the second half is the larger one. Five sentences split into 2 and 3.
        int middle = sentences.Length / 2;
        bool ReadsAsTurkish(string sample)
        {
            var tags = id.Identify(sample);
            return tags.Count > 0 && IsLanguage(tags[0], "tr");
        }
        // Each half is joined with spaces and identified as one sample. Both halves must lead with
        // "tr".
        return ReadsAsTurkish(string.Join(' ', sentences.Take(middle)))
            && ReadsAsTurkish(string.Join(' ', sentences.Skip(middle)));
    }

    /// <summary>The short note beside the editor's Done button and beneath a typed script.</summary>
    public static string NoticeText(string languageName) =>
        $"This script looks {languageName}; RALVALIA follows English scripts in this version.";

    /// <summary>
    /// What the stage says instead of starting, or null when it may start: first a script
    /// that reads as another language, then a speech language that is not English.
    /// </summary>
    public static string? StageRefusal(string spokenText, string speechLocale,
        ILanguageIdentifier id, ISentenceSplitter split)
    {
        // The script check comes first. A script in another language is refused by name before the
        // speech language is considered.
        string? locale = WouldAsk(spokenText, speechLocale, id, split);
        // WouldAsk can return "en-US" when the speech locale differs. AdmitsLocale accepts it, so
        // evaluation falls through to the speech-language check.
        if (locale is not null && !AdmitsLocale(locale))
            return StageScriptRefusal(LanguageName(locale));
        if (!AdmitsLocale(speechLocale))
            return StageSpeechLanguageRefusal;
        return null;
    }

    /// <summary>Said at the stage when the script itself reads as another language.</summary>
    public static string StageScriptRefusal(string languageName) =>
        $"RALVALIA follows English scripts in this version. This script looks {languageName}, so RALVALIA couldn’t start following your voice.";

    /// <summary>
    /// The human name in the notice. The identifier reports across more
    /// languages than RALVALIA's name list carries, so other languages stand for
    /// themselves instead of being invented.
    /// </summary>
    public static string LanguageName(string localeIdentifier)
    {
        ArgumentNullException.ThrowIfNull(localeIdentifier);
        return IsLanguage(localeIdentifier, "tr") ? "Turkish"
            : IsLanguage(localeIdentifier, "en") ? "English"
            : IsLanguage(localeIdentifier, "de") ? "German"
            : IsLanguage(localeIdentifier, "fr") ? "French"
            : localeIdentifier;
    }

    /// <summary>The share a locale's own script owes in the analyzed text.</summary>
    public static double MinimumShareFor(string localeIdentifier)
    {
        ArgumentNullException.ThrowIfNull(localeIdentifier);
        return string.Equals(localeIdentifier, "tr-TR", StringComparison.Ordinal)
            ? MinimumTurkishShare
            : MinimumLanguageShare;
    }

    /// <summary>
    /// The share of the text's letters that come in sentences of the locale's own
    /// language, one sentence at a time. Sentences too short to decide are left out
    /// of both sides of the share.
    /// </summary>
    public static double LanguageShare(string localeIdentifier, string text,
        ILanguageIdentifier id, ISentenceSplitter split)
    {
        ArgumentNullException.ThrowIfNull(localeIdentifier);
        ArgumentNullException.ThrowIfNull(text);
        ArgumentNullException.ThrowIfNull(id);
        ArgumentNullException.ThrowIfNull(split);

        // Only these four exact locale strings map to a language. Any other locale has a share of
        // 0, which is below every minimum.
        string? language = localeIdentifier switch
        {
            EnglishOnlyLocale => "en",
            "tr-TR" => "tr",
            "de-DE" => "de",
            "fr-FR" => "fr",
            _ => null,
        };
        if (language is null)
            return 0;

        string prefix = Prefix(text);
        long ownSay = 0;
        long counted = 0;
        foreach (var range in split.Sentences(prefix))
        {
            string sentence = prefix[range];
            int letters = CountLetters(sentence.AsSpan());
            // A short sentence reads as another language on a three-word value alone.
            if (letters < MinimumSentenceLetters)
                continue;
            counted += letters;
            var tags = id.Identify(sentence);
            if (Reads(tags, language))
                ownSay += letters;
        }
        // When no sentence is long enough, the share is 0 rather than a division by zero. For
        // example, 240 own letters out of 300 counted gives 0.80, which just meets
        // MinimumLanguageShare.
        return counted > 0 ? (double)ownSay / counted : 0;
    }

    /// <summary>Letters and combining marks; nothing else counts.</summary>
    public static int CountLetters(ReadOnlySpan<char> text)
    {
        int letters = 0;
        foreach (var rune in text.EnumerateRunes())
        {
            if (IsLetter(rune))
                letters++;
        }
        return letters;
    }

    /// <summary>The leading part of the text inspected, bounded in Unicode scalars.</summary>
    internal static string Prefix(string text)
    {
        int scalars = 0;
        int index = 0;
        while (index < text.Length && scalars < MaximumAnalyzedScalars)
        {
            // A surrogate pair consumes two chars but counts as one scalar. The index therefore
            // always stops on a scalar boundary and never splits a pair.
            Rune.DecodeFromUtf16(text.AsSpan(index..), out _, out int consumed);
            index += consumed;
            scalars++;
        }
        // When the whole text fits, the same string instance is returned and nothing is copied.
        return index < text.Length ? text[..index] : text;
    }

    /// <summary>
    /// The locale a script reads as, or null when the identifier names no tag or a
    /// language outside Turkish, English, German and French.
    /// </summary>
    internal static string? Resolve(IReadOnlyList<string> tags)
    {
        if (tags.Count == 0)
            return null;
        // The Turkish check runs first because it also accepts an Azerbaijani lead followed by a
        // Turkish tag. A leading "az" would otherwise resolve to null.
        if (ReadsAsTurkish(tags))
            return "tr-TR";
        if (IsLanguage(tags[0], "en"))
            return EnglishOnlyLocale;
        if (IsLanguage(tags[0], "de"))
            return "de-DE";
        return IsLanguage(tags[0], "fr") ? "fr-FR" : null;
    }

    static bool Reads(IReadOnlyList<string> tags, string language)
        => language == "tr" ? ReadsAsTurkish(tags) : tags.Count > 0 && IsLanguage(tags[0], language);

    /// <summary>
    /// Turkish when it leads, or when Azerbaijani leads and Turkish follows within
    /// the next positions.
    /// </summary>
    internal static bool ReadsAsTurkish(IReadOnlyList<string> tags)
    {
        if (tags.Count == 0)
            return false;
        if (IsLanguage(tags[0], "tr"))
            return true;
        if (!IsLanguage(tags[0], "az"))
            return false;
        // With a lookahead of 3, only tags at positions 1 and 2 are examined after the Azerbaijani
        // lead.
        for (int i = 1; i < Math.Min(tags.Count, AzerbaijaniLookahead); i++)
        {
            if (IsLanguage(tags[i], "tr"))
                return true;
        }
        return false;
    }

    static bool IsLanguage(string tagOrLocale, string language)
    {
        var span = tagOrLocale.AsSpan();
        // Everything from the first '-' or '_' onward is dropped, and case is ignored. "tr",
        // "TR-tr" and "tr_TR" all match "tr".
        int subtag = span.IndexOfAny('-', '_');
        if (subtag >= 0)
            span = span[..subtag];
        return span.Equals(language.AsSpan(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Combining marks count as letters. This lets decomposed accents in scripts written that way
    /// count toward the share.
    /// </summary>
    static bool IsLetter(Rune rune) => Rune.GetUnicodeCategory(rune) switch
    {
        UnicodeCategory.UppercaseLetter or UnicodeCategory.LowercaseLetter or UnicodeCategory.TitlecaseLetter
            or UnicodeCategory.ModifierLetter or UnicodeCategory.OtherLetter
            or UnicodeCategory.NonSpacingMark or UnicodeCategory.SpacingCombiningMark
            or UnicodeCategory.EnclosingMark => true,
        _ => false,
    };

    const int MinimumSentencesPerHalf = 2;
}
