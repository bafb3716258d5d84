/*
 * Finds the selected object on the selected slide and turns a reveal build on or off for it, or
 * changes its effect, then writes the slide's whole build list back. ReadAsync gathers the deck
 * summary, slide snapshot, display list and talk script into one RevealRead, which is cached in
 * _read. The static methods TurnOn, TurnOff and WithEffect each return a new list and leave the
 * input list unchanged. WriteAsync skips edits that change nothing and refuses edits made against
 * an older revision. State is recomputed only in RefreshAsync, not by SetOnAsync or
 * SetEffectAsync, and RefreshAsync raises Changed.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using RALVALIA.Core.Slides;
using RALVALIA.Core.Slides.Contracts;

namespace RALVALIA.Presentation.Slides;

/// <summary>Turns a reveal build on or off for the selected slide object and sets its effect. When the talk script has a fitting phrase the build is timed to it (<c>onWords</c>); otherwise it waits for <c>onClick</c>.</summary>
public sealed class RevealToggle
{
    /// <summary>
    /// Used as the starting preferred effect, as one of the Effects tiles, and as one of the
    /// effects DecodeBuilds accepts.
    /// </summary>
    public const string DefaultEffect = "fade";
    /// <summary>
    /// These bounds limit every phrase that UniqueOffset accepts and every run length ChoosePhrase
    /// tries.
    /// </summary>
    public const int MinimumPhraseWords = 2;
    public const int MaximumPhraseWords = 5;
    /// <summary>
    /// SetEffectAsync accepts only these values; DecodeBuilds also accepts "disappear", which this
    /// list does not offer.
    /// </summary>
    public static IReadOnlyList<SlidesRevealEffect> Effects { get; } =
    [
        new("appear", "Appear"), new(DefaultEffect, "Fade"), new("fly", "Fly in"),
        new("wipe", "Wipe"), new("zoom", "Zoom")
    ];

    private readonly ISlidesDocument _document;
    /// <summary>
    /// Set by SetEffectAsync before it reads the document, so the preference is kept even when the
    /// read or write then returns false.
    /// </summary>
    private string _preferredEffect = DefaultEffect;
    /// <summary>
    /// Only RefreshAsync reuses this cache; WriteAsync and a SlidesException in RefreshAsync both
    /// clear it.
    /// </summary>
    private RevealRead? _read;

    public RevealToggle(ISlidesDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        _document = document;
        // Every flag stays false with the default effect until RefreshAsync runs.
        State = Off(DefaultEffect);
    }

    public SlidesRevealState State { get; private set; }
    public event System.EventHandler? Changed;

    /// <summary>Test seam: called instead of <see cref="ISlidesDocument.EditApplyAsync"/>.</summary>
    public System.Func<string, EditCommand, CancellationToken, Task<bool>>? Write { get; set; }

    /// <summary>The index of the last word of the phrase's only occurrence in the script; null when the phrase is missing, repeated, or not two to five words long.</summary>
    public static int? WordOffset(string phrase, string script)
    {
        ArgumentNullException.ThrowIfNull(phrase);
        ArgumentNullException.ThrowIfNull(script);
        // Both sides are normalized, so case, accents and punctuation are ignored: for the phrase
        // "Grid, power" and the script "the grid power rises", the needle [grid, power] matches at
        // word 1 and the result is 1 + 2 - 1 = 2.
        return UniqueOffset(Words(phrase).Select(word => word.Normalized).ToArray(), Words(script).Select(word => word.Normalized).ToArray());
    }

    /// <summary>The target's own leading display words when they occur exactly once in the script; otherwise a distinctive run that occurs exactly once and starts closest to where the target falls in the slide's element order, preferring fewer words on a tie.</summary>
    public static SlidesRevealPhrase? ChoosePhrase(string script, SlidesRevealObject target, IReadOnlyList<SlidesRevealObject> objects)
    {
        ArgumentNullException.ThrowIfNull(script);
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(objects);
        var spoken = Words(script);
        // With fewer than two kept words no phrase can fit, so the build will be onClick.
        if (spoken.Count < MinimumPhraseWords) return null;
        // narration has one entry per spoken word, so its indices also index spoken and give the
        // display text back.
        var narration = spoken.Select(word => word.Normalized).ToArray();
        var displayed = Words(target.Words);
        // Fewest words, earliest in the element word order, only then proximity to the target's beat. A nearer repeated sentence must not hide an exactly matching run sooner in the bullet.
        for (var count = MinimumPhraseWords; count <= Math.Min(MaximumPhraseWords, displayed.Count); count++)
            if (UniqueOffset(displayed.Take(count).Select(word => word.Normalized).ToArray(), narration) is int unique)
                return new(Display(displayed.Take(count).Select(word => word.Display)), unique);

        // Objects are sorted top to bottom, then left to right, and the target's rank in that
        // order is mapped proportionally onto the script.
        var ordered = objects.OrderBy(item => item.Y).ThenBy(item => item.X).ToList();
        var position = ordered.FindIndex(item => Same(item.Id, target.Id));
        if (position < 0) return null;
        // For example, with position 2 of 4 objects and 20 narration words this gives floor(2 * 20
        // / 4) = 10; the Min clamps the result to the last word index.
        var desired = Math.Min(narration.Length - 1, (int)Math.Floor(position * (double)narration.Length / ordered.Count));
        (int Start, int Count)? best = null;
        for (var count = MinimumPhraseWords; count <= Math.Min(MaximumPhraseWords, narration.Length); count++)
        {
            // Counts how often each run of count words occurs, so that only runs occurring once
            // can be chosen.
            var occurrences = new Dictionary<string, int>(StringComparer.Ordinal);
            for (var start = 0; start + count <= narration.Length; start++)
            {
                var run = string.Join('\u0001', narration.Skip(start).Take(count));
                occurrences[run] = occurrences.GetValueOrDefault(run) + 1;
            }
            for (var start = 0; start + count <= narration.Length; start++)
            {
                var phrase = narration.Skip(start).Take(count).ToArray();
                if (occurrences[string.Join('\u0001', phrase)] != 1 || !IsDistinctive(phrase)) continue;
                // A candidate replaces the best one only if it is strictly nearer to desired, or
                // equally near with fewer words. With desired 10 and best (8, 3), the candidate
                // (12, 2) is also 2 away but shorter, so it wins. On a full tie the earlier start
                // stays.
                if (best is (int nearest, int nearestCount) &&
                    (Math.Abs(start - desired) > Math.Abs(nearest - desired) ||
                    Math.Abs(start - desired) == Math.Abs(nearest - desired) && count >= nearestCount)) continue;
                best = (start, count);
            }
        }
        // offset + length - 1 is the index of the run's last word, the same convention WordOffset
        // uses.
        return best is (int offset, int length) ?
            new(Display(spoken.Skip(offset).Take(length).Select(word => word.Display)), offset + length - 1) : null;
    }

    public static IReadOnlyList<BuildValue> TurnOn(
        IReadOnlyList<BuildValue> builds,
        SlidesRevealObject target,
        IReadOnlyList<SlidesRevealObject> objects,
        string script,
        string effect,
        Func<string> newId)
    {
        ArgumentNullException.ThrowIfNull(builds);
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(newId);
        var phrase = ChoosePhrase(script, target, objects);
        // Removing the target's existing builds first leaves it with exactly one build after the
        // Add.
        var next = builds.Where(build => !Same(build.ElementID, target.Id)).ToList();
        // The build is timed to words only when ChoosePhrase found a phrase; otherwise its phrase
        // is empty and its offset is null.
        next.Add(new BuildValue
        {
            Id = newId(),
            ElementID = target.Id,
            Effect = effect,
            Trigger = phrase is null ? "onClick" : "onWords",
            BeatPhrase = phrase?.Phrase ?? "",
            BeatWordOffset = phrase?.WordOffset
        });
        return next;
    }

    public static IReadOnlyList<BuildValue> TurnOff(IReadOnlyList<BuildValue> builds, string elementId)
    {
        ArgumentNullException.ThrowIfNull(builds);
        // Matching ignores case; when no build matches, an unchanged copy of the list is returned.
        return builds.Where(build => !Same(build.ElementID, elementId)).ToList();
    }

    public static IReadOnlyList<BuildValue> WithEffect(IReadOnlyList<BuildValue> builds, string elementId, string effect)
    {
        ArgumentNullException.ThrowIfNull(builds);
        // Only the matching builds get the new effect, and their trigger and phrase are kept;
        // every other build is passed through as it is.
        return builds.Select(build => Same(build.ElementID, elementId) ? build with { Effect = effect } : build).ToList();
    }

    public static SlidesRevealState StateOf(IReadOnlyList<BuildValue> builds, string? elementId, bool canChange, string preferredEffect)
    {
        ArgumentNullException.ThrowIfNull(builds);
        // Without a selected object, nothing is reported as present or changeable.
        if (elementId is null) return Off(preferredEffect) with { HasObject = false, CanChange = false };
        var build = builds.FirstOrDefault(build => Same(build.ElementID, elementId));
        // The object exists but has no build, so the state shows the preferred effect and an empty
        // phrase.
        if (build is null) return new(true, canChange, false, preferredEffect, false, "");
        // A build counts as phrase-timed only when all three conditions hold; an onWords build
        // missing its offset or phrase is reported as not phrased, with an empty phrase.
        var phrased = build.Trigger == "onWords" && build.BeatWordOffset is not null && build.BeatPhrase.Length > 0;
        return new(true, canChange, true, build.Effect, !phrased, phrased ? build.BeatPhrase : "");
    }

    public async Task RefreshAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            // Passing true lets an unchanged revision, slide and selection reuse the last read.
            var read = await ReadAsync(true, cancellationToken).ConfigureAwait(true);
            State = read is not null ? StateOf(read.Builds, read.ObjectId, read.CanChange, _preferredEffect) : Off(_preferredEffect) with { HasObject = false, CanChange = false };
        }
        catch (SlidesException)
        {
            // Dropping the cache forces a full reread on the next refresh.
            _read = null;
            State = Off(_preferredEffect) with { HasObject = false, CanChange = false };
        }
        // Raised after both a successful and a failed refresh.
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public async Task<bool> SetOnAsync(bool on, CancellationToken cancellationToken = default)
    {
        try
        {
            // Edits never use the cache, so they always work from the current document.
            var read = await ReadAsync(false, cancellationToken).ConfigureAwait(true);
            // Returns false when nothing is selected, the selection is not an editable object on
            // the slide, or the slide's builds did not decode completely.
            if (read?.ObjectId is null || !read.CanChange || read.Target is null) return false;
            var next = on ? TurnOn(read.Builds, read.Target, read.Objects, read.Script, _preferredEffect, NewId) : TurnOff(read.Builds, read.ObjectId);
            return await WriteAsync(read, next, cancellationToken).ConfigureAwait(true);
        }
        catch (SlidesException) { return false; }
    }

    public async Task<bool> SetEffectAsync(string effect, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(effect);
        // An unknown effect is rejected before the preference is touched.
        if (!Effects.Any(tile => tile.Value == effect)) return false;
        _preferredEffect = effect;
        try
        {
            var read = await ReadAsync(false, cancellationToken).ConfigureAwait(true);
            if (read?.ObjectId is null || !read.CanChange || read.Target is null) return false;
            // If the object already has a build, only its effect changes; otherwise a new build is
            // created with the chosen effect.
            var next = read.Builds.Any(build => Same(build.ElementID, read.ObjectId))
                ? WithEffect(read.Builds, read.ObjectId, effect)
                : TurnOn(read.Builds, read.Target, read.Objects, read.Script, effect, NewId);
            return await WriteAsync(read, next, cancellationToken).ConfigureAwait(true);
        }
        catch (SlidesException) { return false; }
    }

    /// <summary>
    /// The "D" format matches the Guid.TryParseExact check in DecodeBuilds, so new builds pass
    /// decoding on the next read.
    /// </summary>
    private static string NewId() => Guid.NewGuid().ToString("D");

    private async Task<bool> WriteAsync(RevealRead read, IReadOnlyList<BuildValue> next, CancellationToken cancellationToken)
    {
        // Only the build lists are compared, as serialized JSON; when they are equal nothing is
        // written and the call still counts as success.
        if (JsonSerializer.Serialize(new EditCommand { Builds = [.. next] }, SlidesJsonContext.Default.EditCommand) ==
            JsonSerializer.Serialize(new EditCommand { Builds = [.. read.Builds] }, SlidesJsonContext.Default.EditCommand)) return true;
        // If any edit landed after the read, the call returns false instead of writing builds
        // computed from an older slide.
        if (_document.IsDisposed || _document.Revision != read.Revision) return false;
        var command = new EditCommand { Op = "slide.builds", SlideId = read.SlideId, Builds = [.. next] };
        // The cache is cleared before writing because the write changes the revision.
        _read = null;
        // When Write is set, it replaces EditApplyAsync, and its result becomes the return value.
        if (Write is { } write) return await write(read.SlideId, command, cancellationToken).ConfigureAwait(true);
        await _document.EditApplyAsync(command, cancellationToken).ConfigureAwait(true);
        return true;
    }

    private async Task<RevealRead?> ReadAsync(bool useCache, CancellationToken cancellationToken)
    {
        if (_document.IsDisposed) return null;
        var summary = await _document.DeckSummaryAsync(cancellationToken).ConfigureAwait(true);
        // The slide is found by the selection's slide index; a missing slide or a missing primary
        // selection gives null.
        var slide = summary.Slides.FirstOrDefault(item => item.Index == summary.Selection.SlideIndex);
        var primary = summary.Selection.PrimaryId;
        if (slide is null || primary is null) return null;
        // The cache check uses the summary's revision, while the cached value stores the revision
        // from its own snapshot.
        if (useCache && _read is { } cached && cached.Revision == summary.Revision && cached.SlideId == slide.Id && Same(cached.ObjectId, primary)) return cached;

        var snapshot = await CurrentSlideSnapshotReader.ReadAsync(_document, cancellationToken).ConfigureAwait(true);
        // Whole is false when the builds could not all be decoded; CanChange then becomes false,
        // so both edit methods return false.
        var (builds, whole) = DecodeBuilds(snapshot.Slide);
        var list = await _document.SlideDisplayListAsync(slide.Id, 1, null, cancellationToken).ConfigureAwait(true);
        var objects = ObjectsOf(list);
        // The script is the first talk paragraph for this slide, or empty when there is none,
        // which makes TurnOn fall back to onClick.
        var script = (await _document.TalkProjectionAsync(cancellationToken).ConfigureAwait(true)).Paragraphs.FirstOrDefault(paragraph => paragraph.SlideId == slide.Id)?.Text ?? "";
        var target = objects.FirstOrDefault(item => Same(item.Id, primary));
        var read = new RevealRead(slide.Id, snapshot.Revision, primary, target, builds, whole && target is not null, objects, script);
        _read = read;
        return read;
    }

    private static SlidesRevealState Off(string effect) => new(false, false, false, effect, false, "");

    private static (List<BuildValue> Builds, bool Whole) DecodeBuilds(System.Text.Json.JsonElement slide)
    {
        var builds = new List<BuildValue>();
        if (slide.ValueKind != JsonValueKind.Object) return (builds, false);
        // A slide with no editing object, or no builds, counts as a complete and empty list.
        if (!slide.TryGetProperty("editing", out var editing) || editing.ValueKind != JsonValueKind.Object) return (builds, true);
        if (!editing.TryGetProperty("builds", out var values) || values.ValueKind == JsonValueKind.Null) return (builds, true);
        // A builds value that is neither null nor an array makes the whole decode fail.
        if (values.ValueKind != JsonValueKind.Array) return (builds, false);
        foreach (var item in values.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.Object) return (builds, false);
            var names = new HashSet<string>(StringComparer.Ordinal);
            // Any unknown or repeated property name rejects the whole list, not just that item.
            foreach (var property in item.EnumerateObject()) if (!BuildMembers.Contains(property.Name) || !names.Add(property.Name)) return (builds, false);
            BuildValue? build;
            try { build = JsonSerializer.Deserialize(item.GetRawText(), SlidesJsonContext.Default.BuildValue); }
            catch (JsonException) { return (builds, false); }
            // Each build needs "D" form GUIDs for its id and element, a known effect and trigger,
            // and finite duration and delay; one failure returns the builds decoded so far with
            // Whole set to false.
            if (build is null || !Guid.TryParseExact(build.Id, "D", out _) || !Guid.TryParseExact(build.ElementID, "D", out _)
                || build.Effect is not ("appear" or DefaultEffect or "fly" or "wipe" or "zoom" or "disappear")
                || build.Trigger is not ("onClick" or "withPrevious" or "afterPrevious" or "onWords")
                || !double.IsFinite(build.Duration) || !double.IsFinite(build.Delay)) return (builds, false);
            builds.Add(build);
        }
        return (builds, true);
    }

    /// <summary>
    /// Only editable elements with a source id are used, grouped without regard to case. An
    /// object's X and Y are the smallest over its elements and can come from different elements.
    /// </summary>
    private static List<SlidesRevealObject> ObjectsOf(DisplayList list)
        => list.Elements.Where(element => element.Editable && element.SourceId.Length > 0).GroupBy(element => element.SourceId, StringComparer.OrdinalIgnoreCase)
            .Select(group => new SlidesRevealObject(group.First().SourceId, WordsOf(group), group.Min(element => element.Frame.X), group.Min(element => element.Frame.Y))).ToList();

    private static string WordsOf(IEnumerable<DisplayElement> primitives)
        => string.Join('\n', primitives.Where(element => element.Text is not null).SelectMany(element => element.Text!.Paragraphs)
            .Select(paragraph => string.Concat(paragraph.Runs.Select(run => run.Text))));

    private static bool Same(string? left, string? right) => string.Equals(left, right, StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Spaces are trimmed first, then the listed punctuation at both ends; for example "(grid
    /// power," becomes "grid power".
    /// </summary>
    private static string Display(IEnumerable<string> words) => string.Join(' ', words).Trim().Trim(',', ';', ':', '.', '!', '?', '"', '“', '”', '(', ')');
    private static int? UniqueOffset(string[] needle, string[] words)
    {
        // A needle outside two to five words, longer than the script, or made only of function
        // words or letterless words is rejected at once.
        if (needle.Length is < MinimumPhraseWords or > MaximumPhraseWords || needle.Length > words.Length || !IsDistinctive(needle)) return null;
        int? found = null;
        for (var start = 0; start <= words.Length - needle.Length; start++)
        {
            var match = true;
            for (var index = 0; index < needle.Length && match; index++) match = string.Equals(words[start + index], needle[index], StringComparison.Ordinal);
            if (!match) continue;
            // A second match means the phrase is repeated, so no offset is returned.
            if (found is not null) return null;
            found = start + needle.Length - 1;
        }
        return found;
    }
    /// <summary>
    /// A run is distinctive when at least one word is not a function word and contains a letter, so
    /// [of, the] or [+, =] never qualify.
    /// </summary>
    private static bool IsDistinctive(string[] words) => words.Any(word => !FunctionWords.Contains(word) && word.EnumerateRunes().Any(Rune.IsLetter));

    /// <summary>
    /// Tokens are split on whitespace and kept only when their normalized form has a letter or
    /// digit or is a listed symbol, so a dash such as "—" is dropped and word indices count kept
    /// tokens only.
    /// </summary>
    internal static IReadOnlyList<(string Display, string Normalized)> Words(string text)
    {
        var result = new List<(string, string)>();
        for (var index = 0; index < text.Length;)
        {
            while (index < text.Length && char.IsWhiteSpace(text[index])) index++;
            if (index >= text.Length) break;
            var start = index;
            while (index < text.Length && !char.IsWhiteSpace(text[index])) index++;
            var display = text[start..index];
            var normalized = NormalizeWord(display);
            if (HasSoundUnits(normalized) || ReadableSymbols.Contains(normalized)) result.Add((display, normalized));
        }
        return result;
    }

    /// <summary>
    /// Lowercases the word, decomposes it, drops nonspacing marks, whitespace and punctuation, maps
    /// dotless i to i, and recomposes. For example "Café," becomes "cafe" and "Let's" becomes
    /// "lets".
    /// </summary>
    internal static string NormalizeWord(string word)
    {
        var builder = new StringBuilder(word.Length);
        foreach (var rune in word.ToLowerInvariant().Normalize(NormalizationForm.FormD).EnumerateRunes())
            if (Rune.GetUnicodeCategory(rune) != System.Globalization.UnicodeCategory.NonSpacingMark
                && !Rune.IsWhiteSpace(rune) && !Rune.IsPunctuation(rune)) builder.Append(rune.Value == 0x0131 ? "i" : rune.ToString());
        return builder.ToString().Normalize(NormalizationForm.FormC);
    }

    /// <summary>
    /// Counts letters of every kind and decimal digits, so "42" is kept as a word.
    /// </summary>
    private static bool HasSoundUnits(string normalized) => normalized.EnumerateRunes().Any(rune => Rune.GetUnicodeCategory(rune) is
        System.Globalization.UnicodeCategory.UppercaseLetter or System.Globalization.UnicodeCategory.LowercaseLetter
        or System.Globalization.UnicodeCategory.TitlecaseLetter or System.Globalization.UnicodeCategory.ModifierLetter
        or System.Globalization.UnicodeCategory.OtherLetter or System.Globalization.UnicodeCategory.DecimalDigitNumber);

    /// <summary>
    /// The entries pass through NormalizeWord, so "let's" is stored as "lets" and matches
    /// normalized tokens.
    /// </summary>
    private static readonly HashSet<string> FunctionWords = new(
        "a an the and or but if then than as at by for from in into of on onto to with without is am are was were be been being it its this that these those i me my we us our you your he him his she her they them their not no so do does did have has had will would can could should may might must let's let now".Split(' ').Select(NormalizeWord),
        StringComparer.Ordinal);
    /// <summary>
    /// These symbols count as words even without letters, but IsDistinctive still needs a word with
    /// a letter in any phrase.
    /// </summary>
    private static readonly HashSet<string> ReadableSymbols = new(["+", "=", "°", "±", "≤", "≥", "≠"], StringComparer.Ordinal);
    /// <summary>
    /// These are the only property names DecodeBuilds accepts on a build object, compared with
    /// case.
    /// </summary>
    private static readonly HashSet<string> BuildMembers =
        new(["id", "elementID", "effect", "trigger", "duration", "delay", "beatPhrase", "beatWordOffset"], StringComparer.Ordinal);

    /// <summary>
    /// The revision here comes from the slide snapshot, and it is the value WriteAsync checks
    /// before writing.
    /// </summary>
    private sealed record RevealRead(string SlideId, long Revision, string? ObjectId, SlidesRevealObject? Target, List<BuildValue> Builds, bool CanChange, IReadOnlyList<SlidesRevealObject> Objects, string Script);
}
