/*
 * Builds a richer slide draft from one spoken paragraph and the quick draft made for it, or
 * returns null when no richer layout fits. The constructor splits the paragraph into sentences and
 * pulls numeric facts out of each one. Draft then tries four kinds of slide in a fixed order: a
 * points slide built from statistics, a single big number, a quote, and plain or clause-based
 * points. Every builder reads the same sentence and fact lists and shares one set of title pickers
 * (TitleSentence, Title, FallbackTitle). They also share helpers that strip spoken filler, bound
 * text by content words and render words back to display text. The static word sets at the end
 * supply the vocabulary for all of these rules.
 */
using RALVALIA.Core.Slides.Contracts;

namespace RALVALIA.Core.Slides.QuickDeck;

/// <summary>
/// Holds one paragraph and its quick draft. The sentence and fact lists are built once at
/// construction and never changed afterwards, so every builder below sees the same parse.
/// </summary>
sealed class Design (string paragraph, SlideDraft quick) {
    /// <summary>
    /// The raw paragraph is kept so each draft can carry it unchanged as its Script.
    /// </summary>
    readonly string _paragraph = paragraph;
    /// <summary>
    /// The quick draft supplies the layout hint checked in Draft and the title that the title
    /// pickers fall back to.
    /// </summary>
    readonly SlideDraft _quick = quick;
    /// <summary>
    /// Sentence indices here are positions in this list, and every Fact.Sentence and title index
    /// refers to them.
    /// </summary>
    readonly List<Sentence> _sentences = Sentences(DesignedSlideWriter.Spoken(paragraph));
    /// <summary>
    /// The paragraph is parsed a second time rather than reusing _sentences. Sentences is
    /// deterministic, so each fact's Sentence index still matches the entry with the same index in
    /// _sentences.
    /// </summary>
    readonly List<Fact> _facts = Sentences(DesignedSlideWriter.Spoken(paragraph)).SelectMany(Facts).ToList();

    /// <summary>
    /// All of these limits count content words as DesignedSlideWriter.HasContent judges them, not
    /// raw tokens, so punctuation-only tokens never use up the budget.
    /// </summary>
    const int TitleWords = 7;
    const int PointWords = 10;
    const int LineWords = 12;
    const int PointLineWords = 14;
    const int QuoteWords = 25;
    /// <summary>
    /// Every points layout must end with between two and four points, or its builder returns null.
    /// </summary>
    const int MinPoints = 2;
    const int MaxPoints = 4;
    /// <summary>
    /// Render strips these marks from the end of text when no final stop is to be kept. Cut strips
    /// them before it appends an ellipsis. The period is in this set and is the one mark the
    /// keepFinalStop variant keeps.
    /// </summary>
    const string TrailingMarks = ",;:—–-.";

    /// <summary>
    /// Returns the first layout that succeeds in a fixed order; null means no richer slide could be
    /// built for this paragraph. Each builder returns null rather than a weak draft, so later
    /// layouts still get their chance.
    /// </summary>
    public SlideDraft? Draft () {
        // When the quick draft is already a points slide and the speaker typed a numbered or
        // bulleted list, that list is kept as written.
        if (_quick.Layout == "points" && IsAuthoredList(_paragraph)) {
            return null;
        }
        // Short paragraphs are left alone. For example, two sentences of 6 and 7 content words
        // total 13, which is not above 14, so Draft returns null.
        if (_sentences.Count == 0 || _sentences.Sum(sentence => sentence.ContentCount) <= PointLineWords) {
            return null;
        }
        var salient = _facts.Where(fact => fact.IsSalient).ToList();
        // Three or more salient figures are tried as a list of statistics first. If that list
        // fails, the same facts are retried as a big number further down.
        if (salient.Count >= 3 && StatPointsSlide(salient) is { } manyStats) {
            return manyStats;
        }
        // A series is at least three facts of the same non-plain kind (for example three
        // percentages), each with a label or leading its own clause. The largest such group wins.
        // Because OrderByDescending is stable, the group that appears first wins a tie.
        var series = _facts
            .Where(fact => fact.Kind != "plain" && (fact.Label is not null || fact.OpensClause))
            .GroupBy(fact => fact.Kind, StringComparer.Ordinal)
            .Where(group => group.Count() >= 3)
            .OrderByDescending(group => group.Count())
            .FirstOrDefault();
        // Only reached with fewer than three salient facts, since three or more were already tried
        // as a list above.
        if (series is not null && salient.Count < 3 && StatPointsSlide(series.ToList()) is { } seriesStats) {
            return seriesStats;
        }

        // The two salient-count branches both call BigNumberSlide on the same list, but they are
        // ordered so that a few salient figures still get a big number before the quote and points
        // layouts.
        if (salient.Count is >= 1 and <= 2 && BigNumberSlide(salient) is { } singleStat) {
            return singleStat;
        }
        if (salient.Count >= 3 && BigNumberSlide(salient) is { } statistic) {
            return statistic;
        }
        // Quote and points layouts apply only when no figure produced a slide.
        if (QuoteSlide() is { } quote) {
            return quote;
        }
        // PointsSlide uses one sentence per point. ClausePointsSlide is the fallback that splits
        // sentences into clauses.
        return PointsSlide() ?? ClausePointsSlide();
    }

    /// <summary>
    /// Builds a big-number slide around one figure. The title comes from a sentence or label, and
    /// the caption describes the figure. The caption comes from the words around the figure if
    /// possible, otherwise from nearby sentences. Returns null when no caption distinct from the
    /// title can be found.
    /// </summary>
    SlideDraft? BigNumberSlide (List<Fact> candidates) {
        // Highest salience wins; on a tie the fact from the earlier sentence is taken.
        var fact = candidates
            .OrderByDescending(f => f.Salience)
            .ThenBy(f => f.Sentence)
            .First();
        var sentence = _sentences[fact.Sentence];
        // Only the clause start is needed here: the caption candidates run from the start of the
        // clause holding the figure to the figure, and from the figure's end to the end of the
        // sentence.
        var (start, end) = Clause(fact.Start, sentence.Words);
        // The words that lead up to the figure within its clause, with spoken openers such as "so"
        // or "let me" removed.
        var before = Stripped(sentence.Words[start..fact.Start]);
        // The words after the figure, with leading joiners such as "and" or "which was" removed,
        // so "which was up on last year" begins at "up".
        var after = WithoutLeadingJoins(sentence.Words[fact.End..]);
        var labelTitle = fact.Label is null ? null : Capitalized(fact.Label);
        // With factSlide set, sentences that contain a figure are scored down, so the title tends
        // to be a framing sentence rather than the statistic itself.
        var sentenceTitle = Title([fact.Sentence], factSlide: true);
        // The title precedence is: a chosen sentence, then the figure's own label, then
        // FallbackTitle. A label serves as the title only when no sentence qualifies.
        var title = sentenceTitle ?? labelTitle ?? FallbackTitle();
        // Slides whose title would name a page or figure number are given up on entirely.
        if (MentionsPage(title)) {
            return null;
        }
        string? caption = null;
        string? subtitle = null;
        var beforeCount = before.Count(DesignedSlideWriter.HasContent);
        var afterCount = after.Count(DesignedSlideWriter.HasContent);

        // Renders the caption clause after the figure without a closing period.
        string ClauseAfter () => Render(CaptionClause([.. after]), keepFinalStop: false);
        // When the figure is followed by "of", "in", "for" or "per" and at least two content
        // words, that continuation describes the number directly. For example, the text after
        // "30%" in "30% of customers renewed" becomes the caption.
        if (after.Length > 0 && Complements.Contains(DesignedSlideWriter.Key(after[0])) && afterCount >= 2) {
            caption = ClauseAfter();
        } else if (beforeCount >= 2 && !IsPronounOnly(before)) {
            // A lead-up containing "that", "which", "who", "because" or "where" likely holds a
            // subordinate clause, so only a short one is kept whole.
            var beforeOpensSubject = before.Any(w => DesignedSlideWriter.Key(w) is "that" or "which" or "who" or "because" or "where");
            // Long or clause-bearing lead-ups are narrowed by TailPhrase, then trailing link words
            // and verbs are dropped. For example, "our churn rate fell to" renders as "Our churn
            // rate".
            var beforePhrase = Render(WithoutTrailingLinks(beforeCount <= LineWords && (!beforeOpensSubject || beforeCount <= 6) ? before : TailPhrase(before), stopVerbs: true));
            if (DesignedSlideWriter.WordCount(beforePhrase) >= 1) {
                caption = beforePhrase;
            }
            // When the lead-up became the caption, a substantial continuation after the figure is
            // kept as the subtitle.
            if (afterCount >= 2) {
                subtitle = ClauseAfter();
            }
        }
        // The continuation after the figure is the next choice for the caption when nothing before
        // the figure served.
        if (caption is null && afterCount >= 2) {
            caption = ClauseAfter();
        }
        // The figure's label is the last caption that comes from the figure's own sentence.
        caption ??= labelTitle;
        // The other sentences are ordered by distance from the figure's sentence. OrderBy is
        // stable, so at equal distance the earlier sentence comes first.
        var others = _sentences
            .Where(s => s.Index != fact.Sentence)
            .OrderBy(s => Math.Abs(s.Index - fact.Sentence))
            .ToList();
        // Returns the nearest other sentence with at least minimum and at most 12 content words
        // that is not a greeting or page reference. Its rendered text must not equal any taken
        // text, start with it, or be the start of it. That rule keeps the caption and subtitle
        // from repeating the title or each other.
        string? Other (int minimum, params string?[] taken) {
            foreach (var neighbour in others) {
                var words = Stripped(neighbour.Words);
                var count = words.Count(DesignedSlideWriter.HasContent);
                if (count >= minimum && count <= LineWords && !IsSmallTalk(words) && !IsPageReference(words)) {
                    var text = Render(words);
                    if (!taken.Any(t => t is not null && (t == text || text.StartsWith(t, StringComparison.Ordinal) || t.StartsWith(text, StringComparison.Ordinal)))) {
                        return text;
                    }
                }
            }
            return null;
        }

        // Caption from a nearby sentence of 3 to 12 content words that differs from the title.
        caption ??= Other(3, title);
        // Last resort: the nearest non-greeting sentence with at least three meaningful words, cut
        // to 12 content words. There is no upper bound here, unlike Other.
        caption ??= others
            .Select(s => Stripped(s.Words))
            .Where(w => !IsSmallTalk(w) && MeaningCount(w) >= 3)
            .Select(w => Render(Cut(w, LineWords)))
            .FirstOrDefault(text => text != title && !text.StartsWith(title, StringComparison.Ordinal));
        if (caption is null) {
            return null;
        }
        // A caption that came out identical to the title is replaced by the label when the label
        // says something different.
        if (caption == title && labelTitle is not null && labelTitle != title) {
            caption = labelTitle;
        }
        if (caption == title) {
            return null;
        }
        // The subtitle may come from another nearby sentence, as long as it differs from both
        // title and caption.
        subtitle ??= Other(3, title, caption);
        if (subtitle == caption || subtitle == title) {
            subtitle = null;
        }
        // A subtitle that was cut off right at a number ("Sales reached 40…") would misstate the
        // figure, so it is dropped.
        if (subtitle is not null && CutAtNumber(subtitle)) {
            subtitle = null;
        }
        // A caption that ends cut off at a number is replaced by the label, or dropped when the
        // label equals the title, which then ends the slide.
        if (CutAtNumber(caption)) {
            caption = labelTitle is not null && labelTitle != title ? labelTitle : null;
        }
        if (caption is null) {
            return null;
        }
        // The figure text goes in as displayed, including any approximation word, unit and range
        // words that Facts attached.
        return new SlideDraft {
            Layout = "big-number",
            Title = title,
            Subtitle = subtitle,
            Number = fact.Display,
            Caption = caption,
            Script = _paragraph,
        };
    }

    /// <summary>
    /// Builds a points slide in which each point is one statistic ("Label figure") with an optional
    /// detail clause. Nearby figures from the same sentence are merged, and the list is capped at
    /// four by salience. It fails if fewer than two points remain or any point text exceeds 14
    /// words.
    /// </summary>
    SlideDraft? StatPointsSlide (List<Fact> candidates) {
        // The pass below keeps facts in their original order and drops only the unlabeled
        // follow-on figures described in the comment inside the loop.
        var stats = new List<Fact>();
        foreach (var stat in candidates) {
            if (stat.Label is null && stats.Count > 0 && stats[^1].Sentence == stat.Sentence
                && stat.Start - stats[^1].End <= PointWords)
            {
                // After cutting "between 6 and 4 Kelvin," the "and 4 Kelvin" remainder
                // would repeat the same finding twice ("Temps… · and 4 Kelvin or close to").
                continue;
            }
            stats.Add(stat);
        }
        // The sentences that contain the stats are excluded from the title search, so the title is
        // never one of the statistics being listed.
        var title = Title([.. stats.Select(f => f.Sentence)], factSlide: true);
        if (title is null) {
            // If no other sentence qualifies, any sentence may become the title. The stats in that
            // sentence are then dropped, but only when at least two stats remain afterwards.
            var keep = TitleSentence([], factSlide: true);
            if (keep is { } titled) {
                var rest = stats.Where(f => f.Sentence != titled).ToList();
                if (rest.Count >= 2) {
                    stats = rest;
                    title = Render(Stripped(_sentences[titled].Words));
                }
            }
        }
        title ??= FallbackTitle();
        // A title with no counted words or naming a page cannot head the slide.
        if (MentionsPage(title) || DesignedSlideWriter.WordCount(title) == 0) {
            return null;
        }
        // Over four stats, the four most salient are kept. Ties go to the earlier stat. The offset
        // filter then restores their original order, so points still follow the paragraph.
        if (stats.Count > 4) {
            var keep = stats
                .Select((stat, offset) => (stat, offset))
                .OrderByDescending(p => p.stat.Salience)
                .ThenBy(p => p.offset)
                .Take(4)
                .Select(p => p.offset)
                .ToHashSet();
            stats = stats.Where((_, offset) => keep.Contains(offset)).ToList();
        }
        var points = new List<DraftPoint>();
        for (var index = 0; index < stats.Count; index++) {
            var stat = stats[index];
            var sentence = _sentences[stat.Sentence];
            // Point text is the label followed by the figure. For example, label "net margin" and
            // display "12%" give "net margin 12%", which is capitalized below.
            var text = stat.Label is not null ? stat.Label + " " + stat.Display : stat.Display;
            // One overlong point makes the whole slide fail, rather than the point being cut.
            if (DesignedSlideWriter.WordCount(text) > PointLineWords) {
                return null;
            }
            string? detail = null;
            // When the next stat is in the same sentence, this stat's detail must stop before it.
            var next = index + 1 < stats.Count && stats[index + 1].Sentence == stat.Sentence ? stats[index + 1] : null;
            // The detail stops before the next stat's label words too. For example, with this stat
            // ending at word 5 and the next starting at 12 with the two-word label "net margin",
            // end = max(5, 12 - 2) = 10. Max keeps the range from running backwards.
            var end = next is null ? sentence.Words.Length : Math.Max(stat.End, next.Label is null ? next.Start : Math.Max(stat.End, next.Start - next.Label.Split(' ').Length));
            var clause = WithoutLeadingJoins(sentence.Words[stat.End..end]);
            // The clause is a fresh array from the range, so trimming its last comma does not
            // touch the sentence.
            if (clause.Length > 0 && clause[^1].EndsWith(',')) {
                clause[^1] = clause[^1][..^1];
            }
            // A detail needs two meaningful words and at least one word with a letter, so a tail
            // made only of numbers or symbols is ignored.
            if (MeaningCount(clause) >= 2
                && clause.Any(w => DesignedSlideWriter.Key(w).Any(char.IsLetter)))
            {
                detail = Render(Cut(clause, PointWords));
            } else if (stat.Label is null) {
                var head = Stripped(sentence.Words[..stat.Start]);
                if (head.Count(DesignedSlideWriter.HasContent) >= 2 && !IsPronounOnly(head)) {
                    var phrase = Render(Cut(WithoutTrailingLinks(head, stopVerbs: true), PointWords));
                    if (DesignedSlideWriter.WordCount(phrase) >= 2) {
                        detail = phrase;
                    }
                }
            }
            // Label and display come straight from the sentence, so the point text is capitalized
            // here rather than rendered.
            points.Add(new DraftPoint { Text = Capitalized(text), Detail = detail });
        }
        if (points.Count is < MinPoints or > MaxPoints) {
            return null;
        }
        return new SlideDraft {
            Layout = "points",
            Title = title,
            Points = points,
            Script = _paragraph,
        };
    }

    /// <summary>
    /// True when text ends with the ellipsis Cut appends and its last word holds a digit. For
    /// example, "Sales grew to 40…" returns true, because the cut left a figure without its unit or
    /// scale.
    /// </summary>
    static bool CutAtNumber (string text)
        => text.EndsWith('…')
        && text.Split(' ')[^1].Any(char.IsDigit);

    /// <summary>
    /// Recognises a short spoken aside such as "of course" or "as we expected". ClausePointsSlide
    /// drops these instead of making them points. Clauses with no keys or more than seven keys are
    /// never asides.
    /// </summary>
    static bool IsAside (string[] clause) {
        var keys = clause.Select(DesignedSlideWriter.Key).Where(k => k.Length > 0).ToArray();
        if (keys.Length == 0 || keys.Length > 7) {
            return false;
        }
        // These patterns match the whole key list, so "in fact" is an aside, but "in fact sales
        // doubled" is not.
        if (keys is ["frankly" or "honestly" or "basically" or "please"]
            or ["i'm", "told"]
            or ["i", "think" or "believe" or "guess" or "mean"]
            or ["of", "course"]
            or ["you", "know"]
            or ["as", "usual"]
            or ["in", "fact"]
            or ["so", "far"])
        {
            return true;
        }
        // Any "as … said/know/expected" frame counts, whatever lies between. For example, "as we
        // mentioned" gives true.
        return keys[0] == "as"
            && keys[^1] is "said" or "know" or "told" or "say" or "knows" or "mentioned" or "expected" or "promised" or "guessed";
    }

    /// <summary>
    /// Chooses the first sentence, in paragraph order, that is either wrapped in double quotes or
    /// sets off a contrast with ", not". It turns that sentence into a quote slide whose title
    /// comes from another sentence. It needs at least two sentences, since one must serve as the
    /// title.
    /// </summary>
    SlideDraft? QuoteSlide () {
        if (_sentences.Count < 2) {
            return null;
        }
        Sentence? spoken = null;
        foreach (var sentence in _sentences) {
            var content = sentence.ContentCount;
            // Quotable sentences hold 3 to 25 content words.
            if (content is < 3 or > QuoteWords) {
                continue;
            }
            // The last word has its closing punctuation removed first, so a quote ending in a
            // closing quote followed by a period still counts. Straight quotes and curly quotes
            // are both accepted.
            var first = sentence.Words[0];
            var last = sentence.Words[^1].TrimEnd('.', '!', '?', ',');
            if (first.Length > 0 && "\"“".Contains(first[0], StringComparison.Ordinal)
                && last.Length > 0 && "\"”".Contains(last[^1], StringComparison.Ordinal))
            {
                spoken = sentence;
                break;
            }
            // A finding the speaker sets off as a contrast: "it was, not unique,
            // but disturbingly similar".
            var keys = sentence.Keys;
            // The contrast form also needs at most 12 content words. "not only" is excluded
            // because it introduces an addition, not a contrast.
            if (content <= LineWords && Enumerable.Range(0, keys.Length - 1).Any(i =>
                sentence.Words[i].EndsWith(',') && keys[i + 1] == "not" && (i + 2 >= keys.Length || keys[i + 2] != "only")))
            {
                spoken = sentence;
                break;
            }
        }
        if (spoken is null) {
            return null;
        }

        // keepFinalStop keeps the sentence's own period in the quote text.
        var quote = Render(Stripped(spoken.Words), keepFinalStop: true);
        // The quoted sentence is passed as used, so the title must come from elsewhere or from the
        // quick title.
        var title = Title([spoken.Index], factSlide: false);
        if (DesignedSlideWriter.WordCount(quote) < 3 || title is null || title == quote) {
            return null;
        }
        return new SlideDraft {
            Layout = "quote",
            Title = title,
            Quote = quote,
            Script = _paragraph,
        };
    }

    /// <summary>
    /// Builds a points slide with one point per remaining sentence. Each sentence is split into a
    /// short head and an optional detail. At most four sentences are kept, by weight. The title is
    /// a chosen sentence or FallbackTitle.
    /// </summary>
    SlideDraft? PointsSlide () {
        var titleIndex = TitleSentence([], factSlide: false);
        var title = titleIndex is int chosen ? Render(Stripped(_sentences[chosen].Words)) : FallbackTitle();
        if (MentionsPage(title)) {
            return null;
        }

        // Body sentences exclude the title sentence, greetings, page references, sentences with
        // under two content words, and any sentence whose rendered text equals the title, starts
        // with it or is its start.
        var body = _sentences
            .Where(sentence => {
                var words = Stripped(sentence.Words);
                var text = Render(words);
                return sentence.Index != titleIndex
                    && !IsSmallTalk(words)
                    && !IsPageReference(words)
                    && words.Count(DesignedSlideWriter.HasContent) >= 2
                    && text != title
                    && !text.StartsWith(title, StringComparison.Ordinal)
                    && !title.StartsWith(text, StringComparison.Ordinal);
            })
            .ToList();

        // The weight favours substance. For example, 8 content words, a digit, and two capitalised
        // words after the first gives 8 + 6 + 2×2 = 18.
        int Weight (Sentence s) => s.ContentCount
            + (s.Words.Any(w => w.Any(char.IsDigit)) ? 6 : 0)
            + s.Words.Skip(1).Count(w => w.Length > 0 && char.IsUpper(w[0]) && DesignedSlideWriter.HasContent(w)) * 2;
        // Over four sentences, the four heaviest are kept. Ties go to the earlier sentence, and
        // the original order is kept.
        if (body.Count > MaxPoints) {
            var keep = body.OrderByDescending(Weight).Take(MaxPoints).Select(s => s.Index).ToHashSet();
            body = body.Where(s => keep.Contains(s.Index)).ToList();
        }

        var points = new List<DraftPoint>();
        foreach (var sentence in body) {
            // HeadAndRest splits the sentence at its first clause when that makes a clean head.
            // Otherwise the sentence becomes a whole point, or is cut to 14 content words.
            var (head, rest) = HeadAndRest(Stripped(sentence.Words));
            var detailWords = MeaningCount(rest) >= 2 ? WithoutLeadingJoins(rest) : null;
            var detail = detailWords is null ? null : Render(Cut(detailWords, PointWords));
            points.Add(new DraftPoint { Text = Render(head), Detail = detail });
        }
        if (points.Count is < MinPoints or > MaxPoints) {
            return null;
        }
        return new SlideDraft {
            Layout = "points",
            Title = title,
            Points = points,
            Script = _paragraph,
        };
    }

    /// <summary>
    /// Splits sentences at commas, semicolons, colons and dashes into clause units. Lead-in clauses
    /// are carried into the point they introduce. Continuations and trailing clauses attach to the
    /// previous unit. The first unit's head becomes the title, and the rest become up to four
    /// points.
    /// </summary>
    SlideDraft? ClausePointsSlide () {
        // Each unit is the point's words, the detail clause when one follows, and
        // the sentence it came from.
        var units = new List<(List<string> Head, List<string>? Detail, int Sentence)> ();
        // Set when the first unit took a trailing clause ("because…", "which…") as its detail. It
        // later decides whether that detail also becomes a point of its own.
        var attaching = false;
        foreach (var sentence in _sentences) {
            var words = Stripped(sentence.Words);
            // Greeting sentences contribute nothing, and any carried clause from them is lost with
            // the per-sentence carry variable.
            if (IsSmallTalk(words)) {
                continue;
            }
            List<string>? carry = null;
            var start = 0;
            // A clause ends at each breaking word, and the sentence's last word always closes the
            // final clause.
            for (var i = 0; i < words.Length; i++) {
                if (!BreaksClause(words[i]) && i < words.Length - 1) {
                    continue;
                }
                var clause = words[start..(i + 1)];
                start = i + 1;
                if (clause.Length == 0 || IsPageReference(clause)) {
                    continue;
                }
                // Asides are dropped. If a clause is being carried, its trailing comma is removed
                // so the joined text reads on.
                if (IsAside(clause)) {
                    if (carry is { Count: > 0 } && carry[^1].EndsWith(',')) {
                        carry[^1] = carry[^1][..^1];
                    }
                    continue;
                }
                var marker = DesignedSlideWriter.Key(clause[0]);
                // A clause starting with "so" followed by a real content word ("so many users
                // left") keeps its "so". Joiner stripping would otherwise remove the intensifier.
                var marksFact = marker == "so"
                    && clause.Length > 1
                    && !Personal.Contains(DesignedSlideWriter.Key(clause[1]))
                    && !Pronouns.Contains(DesignedSlideWriter.Key(clause[1]))
                    && !Articles.Contains(DesignedSlideWriter.Key(clause[1]))
                    && DesignedSlideWriter.Key(clause[1]) is not ("that" or "now" or "then" or "if");
                var candidate = marksFact ? clause : WithoutLeadingJoins(Stripped(clause));
                if (candidate.Length == 0) {
                    continue;
                }
                // A carried clause is put in front of this one, and the combined unit is classed
                // by the carried clause's first word.
                if (carry is not null) {
                    marker = DesignedSlideWriter.Key(carry[0]);
                    candidate = [.. carry, .. candidate];
                    carry = null;
                }
                // A leading "when" or "if" clause is carried into the point it introduces.
                if (Leads.Contains(marker) && i < words.Length - 1 && (units.Count > 0 || sentence.Index > 0)) {
                    // Carrying happens only when more clauses follow in this sentence and
                    // something precedes this clause in the paragraph. Otherwise the lead-in
                    // clause is handled like any other.
                    carry = [.. candidate];
                    continue;
                }
                var meaning = MeaningCount(candidate);
                if (meaning < 2) {
                    // A lone adverb of at most two words, such as "Unsurprisingly,", is dropped.
                    if (meaning == 1 && candidate.Length <= 2 && DesignedSlideWriter.Key(candidate[^1]).EndsWith("ly", StringComparison.Ordinal)) {
                        continue;
                    }
                    // A thin "not …" fragment extends the previous unit from the same sentence,
                    // but only once at least two units exist. Otherwise it is dropped.
                    if (marker == "not" && units.Count > 0 && units[^1].Sentence == sentence.Index) {
                        if (units.Count > 1) {
                            (units[^1].Detail ?? units[^1].Head).AddRange(candidate);
                        }
                        continue;
                    }
                    // Any other fragment with under two meaningful words is carried into the next
                    // clause.
                    carry = [.. candidate];
                    continue;
                }
                // The previous unit counts only if it came from this sentence; otherwise last is
                // the default tuple with a null Head.
                var last = units.Count > 0 && units[^1].Sentence == sentence.Index ? units[^1] : default;
                // A unit is a point and detail pair. A clause that continues the one
                // before it joins that unit.
                if (last.Head is not null && (units.Count > 1 || last.Detail is not null)
                    && (Continues.Contains(marker)
                        || LabelStops.Contains(marker) && marker is not ("because" or "which" or "where" or "that" or "when" or "like" or "who" or "and" or "not" or "or" or "no" or "as" or "unlike")))
                {
                    (last.Detail ?? last.Head).AddRange(candidate);
                    continue;
                }
                // Clauses starting with these words explain or narrow the previous point, so they
                // become its detail.
                var trails = marker is "because" or "which" or "where" or "who" or "driven" or "mostly" or "mainly" or "including" or "especially";
                // A short clause of at most four content words, with no listed verb and not
                // starting with a pronoun, is treated as naming something. It can serve as the
                // previous point's detail.
                var names = candidate.Count(DesignedSlideWriter.HasContent) <= 4
                    && !candidate.Any(w => Verbs.Contains(DesignedSlideWriter.Key(w)))
                    && !Personal.Contains(DesignedSlideWriter.Key(candidate[0]))
                    && !Pronouns.Contains(DesignedSlideWriter.Key(candidate[0]));
                // Only a unit without a detail takes the clause. Otherwise the clause starts a new
                // unit.
                if (last.Head is not null && last.Detail is null && (trails || names)) {
                    units[^1] = (last.Head, [.. candidate], last.Sentence);
                    if (units.Count == 1 && trails) {
                        attaching = true;
                    }
                } else {
                    units.Add(([.. candidate], null, sentence.Index));
                }
            }
            // A clause left over at the end of a sentence stays with the point
            // that sentence opened.
            if (carry is not null && units.Count > 0 && units[^1].Sentence == sentence.Index) {
                // Units are tuples, but Head and Detail are lists, so adding to them changes the
                // stored unit in place.
                var last = units[^1];
                if (last.Detail is not null) {
                    last.Detail.AddRange(carry);
                } else {
                    last.Head.AddRange(carry);
                }
            }
        }

        // The first unit's detail may become a point, so it counts here. For example, two units
        // where the first has a detail give 2 + 1 = 3, which passes; two units without details
        // give 2 and fail.
        if (units.Count + (units.Count > 0 && units[0].Detail is not null ? 1 : 0) <= MinPoints) {
            return null;
        }

        // The first unit's head becomes the slide heading.
        var first = units[0];
        var head = first.Head.ToArray();

        // The heading must come from the first sentence and have 2 to 7 content words. It must not
        // end dangling, be only pronouns, mention a page, hold a digit, or open in the first
        // person.
        if (first.Sentence != 0 || head.Count(DesignedSlideWriter.HasContent) is < 2 or > TitleWords
            || EndsDangling(head) || IsPronounOnly(head) || MeaningCount(head) < 2
            || MentionsPage(head) || head.Any(w => w.Any(char.IsDigit))
            || FirstPersonStarts.Contains(DesignedSlideWriter.Key(head[0])))
        {
            return null;
        }

        var heading = Render(head);

        var rest = units.Skip(1).ToList();
        // The first unit's detail becomes the first point, unless it was a trailing clause and at
        // least two other points already exist.
        if (first.Detail is not null && (!attaching || rest.Count < 2)) {
            rest.Insert(0, (first.Detail, null, first.Sentence));
        }
        // Over four units, those with the greatest Depth are kept, ties going to the earlier unit,
        // and paragraph order is kept.
        if (rest.Count > MaxPoints) {
            var keep = rest
                .Select((unit, offset) => (unit, offset))
                .OrderByDescending(p => Depth(p.unit))
                .ThenBy(p => p.offset)
                .Take(MaxPoints)
                .Select(p => p.offset)
                .ToHashSet();
            rest = rest.Where((_, offset) => keep.Contains(offset)).ToList();
        }

        var points = new List<DraftPoint>();
        foreach (var unit in rest) {
            string text;
            string? detail = null;
            // A unit with a detail shows its head cut to 14 content words, with the detail cut to
            // 10 when it has at least two meaningful words.
            if (unit.Detail is not null) {
                text = Render(Cut(unit.Head.ToArray(), PointLineWords));
                if (MeaningCount(unit.Detail) >= 2) {
                    detail = Render(Cut(WithoutLeadingJoins(unit.Detail.ToArray()), PointWords));
                }
            } else {
                // A unit without a detail is split like a sentence. If the split head is too thin,
                // the whole unit is cut to 14 words instead.
                var (words, tail) = HeadAndRest(unit.Head.ToArray());
                if (MeaningCount(words) < 2) {
                    words = Cut(unit.Head.ToArray(), PointLineWords);
                    tail = [];
                }
                text = Render(words);
                if (MeaningCount(tail) >= 2) {
                    detail = Render(Cut(WithoutLeadingJoins(tail), PointWords));
                }
            }
            // Points with under two meaningful words, a point repeating the heading, or a point
            // cut off at a number are skipped. Skipped points can leave too few, and the count
            // check below then fails.
            if (MeaningCount(text.Split(' ')) < 2 || text == heading || CutAtNumber(text)) {
                continue;
            }
            // A detail cut off at a number is dropped, but its point is kept.
            if (detail is not null && CutAtNumber(detail)) {
                detail = null;
            }
            points.Add(new DraftPoint { Text = text, Detail = detail });
        }
        if (points.Count is < MinPoints or > MaxPoints) {
            return null;
        }
        return new SlideDraft {
            Layout = "points",
            Title = heading,
            Points = points,
            Script = _paragraph,
        };
    }

    /// <summary>
    /// Picks the index of the sentence to use as title, skipping indices in used, or returns null.
    /// Sentence 0 wins outright when it is a short frame. Otherwise each sentence of 2 to 7 content
    /// words is scored, and the best score must meet the thresholds in the final return.
    /// </summary>
    internal int? TitleSentence (HashSet<int> used, bool factSlide) {
        // A short first sentence without a verb or a figure is the speaker's frame
        // for the paragraph.
        if (_sentences.Count > 0 && !used.Contains(0)) {
            var words = Stripped(_sentences[0].Words);
            var content = words.Count(DesignedSlideWriter.HasContent);
            // For example, a first sentence "quarterly results." has two content words, no verb or
            // digit, and no opening marker, so 0 is returned at once. Verbs that are also nouns
            // ("costs") do not disqualify it.
            if (content is >= 1 and <= 4
                && !words.Any(w => (Verbs.Contains(DesignedSlideWriter.Key(w)) && !NounsToo.Contains(DesignedSlideWriter.Key(w))) || w.Any(char.IsDigit))
                && !IsSmallTalk(words) && !IsPageReference(words) && !IsPronounOnly(words)
                && !Markers.Contains(DesignedSlideWriter.Key(words[0]))
                && !Personal.Contains(DesignedSlideWriter.Key(words[0])))
            {
                return 0;
            }
        }

        (int Index, int Score)? chosen = null;
        // Sentences that cannot be titles are skipped: wrong length, greetings, page references,
        // opening markers, pronoun-only, or first-person openings.
        foreach (var sentence in _sentences) {
            if (used.Contains(sentence.Index)) {
                continue;
            }
            var words = Stripped(sentence.Words);
            var content = words.Count(DesignedSlideWriter.HasContent);
            if (content is < 2 or > TitleWords
                || IsSmallTalk(words)
                || IsPageReference(words)
                || MentionsPage(words)
                || words.Length == 0)
            {
                continue;
            }
            var first = DesignedSlideWriter.Key(words[0]);
            if (Markers.Contains(first) || IsPronounOnly(words) || FirstPersonStarts.Contains(first)) {
                continue;
            }
            var score = 0;
            var isFact = _facts.Any(f => f.Sentence == sentence.Index);
            // In fact mode a sentence holding a figure scores -2 and any other +1, which pushes
            // the title away from the statistics. In points mode a figure scores -1.
            score += factSlide
                ? isFact ? -2 : 1
                : isFact ? -1 : 0;
            // Further adjustments: +1 for the first sentence and +1 for three or more content
            // words. There is -1 each for a weak start, a vague start ("it" and "that" are in both
            // sets, so they lose 2) and a question. Later sentences with at most three content
            // words, or starting with "not", also lose 1.
            if (sentence.Index == 0) {
                score += 1;
            }
            if (content >= 3) {
                score += 1;
            }
            if (WeakStarts.Contains(first)) {
                score -= 1;
            }
            if (VagueStarts.Contains(first)) {
                score -= 1;
            }
            if (words[^1].EndsWith('?')) {
                score -= 1;
            }
            if (sentence.Index > 0 && (content <= 3 || first == "not")) {
                score -= 1;
            }
            // Only a strictly higher score replaces the choice, so the earliest sentence wins
            // ties. For example, sentence 0 with four content words and no figure in fact mode
            // scores 1 + 1 + 1 = 3.
            if (chosen is null || score > chosen.Value.Score) {
                chosen = (sentence.Index, score);
            }
        }
        // A non-negative best score is enough in fact mode. In points mode it also needs a score
        // of at least 2, or a quick title that is not simply the first sentence's opening clause.
        // Otherwise the quick title is preferred.
        return chosen is { Score: >= 0, Index: var index } && (factSlide || chosen is { Score: >= 2 } || !QuickTitleIsWholeClause()) ? index : null;
    }

    /// <summary>
    /// True when the quick title's keys exactly match the first sentence's opening words and end
    /// where that sentence ends a clause or sentence. For example, quick title "safety comes first"
    /// against "safety comes first, always." gives true.
    /// </summary>
    bool QuickTitleIsWholeClause () {
        if (_sentences.Count == 0) {
            return false;
        }
        var quick = DesignedSlideWriter.Keys(_quick.Title).ToArray();
        // A single word ("Processes.", "Safety.") is rarely worth tailing to the first
        // sentence that contains it.
        if (quick.Length < 2) {
            return false;
        }
        var words = Stripped(_sentences[0].Words);
        // The comparison is key by key from the first word. Any mismatch, or a sentence shorter
        // than the title, gives false.
        if (words.Length < quick.Length || !quick.Select((k, i) => DesignedSlideWriter.Key(words[i]) == k).All(x => x)) {
            return false;
        }
        return words.Length == quick.Length || BreaksClause(words[quick.Length - 1]) || ClosesSentence(words[quick.Length - 1]);
    }

    /// <summary>
    /// Title from a chosen sentence, else the quick title after a leading page reference is
    /// removed, provided it is usable and does not cut a figure. Null means the caller must supply
    /// its own fallback.
    /// </summary>
    string? Title (HashSet<int> used, bool factSlide) {
        if (TitleSentence(used, factSlide) is { } sentence) {
            return Render(Stripped(_sentences[sentence].Words));
        }
        var cleaned = CleanedQuickTitle(_quick.Title);
        if (!UsableQuickTitle(cleaned) || CutsFigure(cleaned)) {
            return null;
        }
        return cleaned;
    }

    /// <summary>
    /// A quick title is unusable when it has under two words or is a bare marker. It is also
    /// unusable when it names a page, ends on a dangling word, or opens with a relative or
    /// subordinating word. The same holds when it is at most three words ending in a number, or
    /// ends with a measuring verb such as "rose". Titles of that last kind promise a figure they do
    /// not show.
    /// </summary>
    static bool UsableQuickTitle (string cleaned) {
        var words = cleaned.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (DesignedSlideWriter.WordCount(cleaned) < 2
            || Markers.Contains(DesignedSlideWriter.Key(cleaned))
            || MentionsPage(cleaned)
            || EndsDangling(words))
        {
            return false;
        }
        var first = DesignedSlideWriter.Key(words[0]);
        var last = DesignedSlideWriter.Key(words[^1]);
        return first is not ("which" or "while" or "whose" or "since" or "who" or "whom" or "that" or "because" or "whereas")
            && !(last.Any(char.IsDigit) && words.Length <= 3)
            && !MeasureVerbs.Contains(last);
    }

    /// <summary>
    /// True when the title ends in a word with a digit, and the same key sequence appears in some
    /// sentence where the sentence continues past it without a clause or sentence break. For
    /// example, "Sales reached 40" against "Sales reached 40 million dollars" returns true, since
    /// the title stops partway through the figure.
    /// </summary>
    bool CutsFigure (string title) {
        var words = title.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0 || !DesignedSlideWriter.Key(words[^1]).Any(char.IsDigit)) {
            return false;
        }
        var keys = words.Select(DesignedSlideWriter.Key).ToArray();
        return _sentences.Any(sentence => {
            for (var start = 0; start + keys.Length <= sentence.Keys.Length; start++) {
                if (keys.Select((k, i) => sentence.Keys[start + i] == k).All(x => x)) {
                    var stop = start + keys.Length;
                    if (stop < sentence.Words.Length && !BreaksClause(sentence.Words[stop - 1]) && !ClosesSentence(sentence.Words[stop - 1])) {
                        return true;
                    }
                }
            }
            return false;
        });
    }

    /// <summary>
    /// Returns the words before the first relative, subordinating or "but" word, provided that word
    /// is at least the third. For example, "the new plant that we opened" gives "the new plant".
    /// Null when the subject falls outside 2 to 7 content words, dangles, holds a digit, or is only
    /// pronouns.
    /// </summary>
    static string[]? SubjectPhrase (string[] words) {
        var cut = Array.FindIndex(words, w => DesignedSlideWriter.Key(w) is "that" or "when" or "which" or "where" or "while" or "who" or "but" or "because" or "if");
        if (cut < 2) {
            return null;
        }
        var subject = WithoutTrailingLinks(words[..cut]);
        var count = subject.Count(DesignedSlideWriter.HasContent);
        if (count is < 2 or > TitleWords || EndsDangling(subject) || subject.Any(w => w.Any(char.IsDigit)) || IsPronounOnly(subject)) {
            return null;
        }
        return subject;
    }

    /// <summary>
    /// Always returns some title. The order is: the cleaned quick title when usable, then the first
    /// sentence whose opening clause or subject phrase fits, then the quick title trimmed until it
    /// no longer cuts a figure, then the raw quick title.
    /// </summary>
    string FallbackTitle () {
        var cleaned = CleanedQuickTitle(_quick.Title);
        if (UsableQuickTitle(cleaned) && !CutsFigure(cleaned)) {
            return cleaned;
        }
        foreach (var sentence in _sentences) {
            var words = Stripped(sentence.Words);
            if (IsSmallTalk(words) || IsPageReference(words)) {
                continue;
            }
            // The opening clause is tried before the subject phrase for each sentence, and the
            // loop stops at the first sentence where either fits.
            var clause = FirstClause(words);
            if (clause.Count(DesignedSlideWriter.HasContent) is >= 2 and <= TitleWords
                && !EndsDangling(clause) && !MentionsPage(clause) && !clause.Any(w => w.Any(char.IsDigit)))
            {
                return Render(clause);
            }
            if (SubjectPhrase(words) is { } subject) {
                return Render(subject);
            }
        }
        var trimmed = WithoutTrailingLinks(cleaned.Split(' ', StringSplitOptions.RemoveEmptyEntries), stopVerbs: true);
        // Words are dropped from the end, along with any link words or verbs this exposes, until
        // the title no longer stops partway through a figure. At least two words are kept.
        while (trimmed.Length > 2 && CutsFigure(Render(trimmed))) {
            trimmed = WithoutTrailingLinks(trimmed[..^1], stopVerbs: true);
        }
        return trimmed.Count(DesignedSlideWriter.HasContent) >= 2 && !CutsFigure(Render(trimmed))
            ? Render(trimmed)
            : _quick.Title;
    }

    /// <summary>
    /// Drops a leading page reference such as "slide 4," from a title of at least three words, when
    /// the second word ends with a comma. "slide 4, revenue overview" becomes "Revenue overview";
    /// anything else is returned unchanged.
    /// </summary>
    internal static string CleanedQuickTitle (string title) {
        var words = title.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length < 3 || !IsPageReference(words[..2]) || !words[1].EndsWith(',')) {
            return title;
        }
        return Render(words[2..]);
    }

    /// <summary>
    /// One sentence as whitespace-separated words, with Index being its position among the kept
    /// sentences. Keys are computed once; ContentCount is recounted on every access.
    /// </summary>
    internal sealed record Sentence (int Index, string[] Words) {
        public string[] Keys { get; } = Words.Select(DesignedSlideWriter.Key).ToArray();
        public int ContentCount => Words.Count(DesignedSlideWriter.HasContent);
    }

    /// <summary>
    /// Splits text into sentences at line breaks, including the Unicode line and paragraph
    /// separators, and after each word that closes a sentence. Runs without any content word are
    /// discarded and take no index, so indices stay contiguous from zero.
    /// </summary>
    internal static List<Sentence> Sentences (string spoken) {
        var result = new List<Sentence>();
        var current = new List<string>();

        void Close () {
            if (current.Any(DesignedSlideWriter.HasContent)) {
                result.Add(new Sentence(result.Count, [.. current]));
            }
            current.Clear();
        }

        foreach (var paragraph in spoken.Split(['\n', '\r', '\u2028', '\u2029'], StringSplitOptions.RemoveEmptyEntries)) {
            foreach (var word in paragraph.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)) {
                current.Add(word);
                if (ClosesSentence(word)) {
                    Close();
                }
            }
            // A line break always ends the current sentence, even without a closing mark.
            Close();
        }
        return result;
    }

    /// <summary>
    /// Decides whether a word ends a sentence, after trailing quotes and brackets are removed. "!",
    /// "?", "…" and "..." always end one. A period does not end one after a listed abbreviation
    /// ("dr."), a dotted form with letters ("u.s."), or a single-letter initial ("j."). "3." does
    /// end one.
    /// </summary>
    static bool ClosesSentence (string word) {
        var bare = word.TrimEnd('"', '\'', '”', '’', '»', ')', ']');
        if (bare.Length == 0) {
            return false;
        }
        var mark = bare[^1];
        if (!".!?…".Contains(mark, StringComparison.Ordinal)) {
            return false;
        }
        if (mark != '.' || bare.EndsWith("...", StringComparison.Ordinal)) {
            return true;
        }
        var stem = bare[..^1].ToLowerInvariant();
        if (Abbreviations.Contains(stem) || stem.Contains('.', StringComparison.Ordinal) && stem.Any(char.IsLetter)) {
            return false;
        }
        return stem.Length != 1 || !char.IsLetter(stem[0]);
    }

    /// <summary>
    /// Commas, semicolons, colons and trailing em dashes break a clause, as does a standalone em or
    /// en dash. A period is not a clause break here; sentences are split earlier by ClosesSentence.
    /// </summary>
    static bool BreaksClause (string word) {
        var bare = word.TrimEnd('"', '\'', '”', '’', '»', ')', ']');
        return bare.EndsWith(',') || bare.EndsWith(';') || bare.EndsWith(':') || bare.EndsWith('—')
            || bare is "—" or "–";
    }

    /// <summary>
    /// Returns the half-open span of the clause holding position, with the breaking word included
    /// at the end. For example, in ["sales,", "up", "12%", "this", "year."] position 2 gives (1,
    /// 5): the start stops after "sales,", and the end runs to the sentence end.
    /// </summary>
    static (int Start, int End) Clause (int position, string[] words) {
        if (words.Length == 0) {
            return (0, 0);
        }
        // Out-of-range positions are clamped to the last word so the scan always starts inside the
        // array.
        var start = Math.Min(position, words.Length - 1);
        while (start > 0 && !BreaksClause(words[start - 1])) {
            start--;
        }
        var end = Math.Min(position, words.Length - 1);
        while (end < words.Length && !BreaksClause(words[end])) {
            end++;
        }
        return (start, Math.Min(words.Length, end + 1));
    }

    /// <summary>
    /// The first clause, including its breaking word; an empty input is returned as is.
    /// </summary>
    static string[] FirstClause (string[] words) {
        if (words.Length == 0) {
            return words;
        }
        var (start, end) = Clause(0, words);
        return words[start..end];
    }

    /// <summary>
    /// Splits words into a point head and a detail tail. The first clause becomes the head when it
    /// is 2 to 7 clean content words and either the tail has two meaningful words or the whole
    /// exceeds 14 content words. Otherwise the whole is the head when it fits, or the words are cut
    /// at 14.
    /// </summary>
    static (string[] Head, string[] Tail) HeadAndRest (string[] words) {
        var head = FirstClause(words);
        var count = head.Count(DesignedSlideWriter.HasContent);
        if (head.Length < words.Length && count is >= 2 and <= 7 && !EndsDangling(head) && !IsPronounOnly(head)
            && (MeaningCount(words[head.Length..]) >= 2 || words.Count(DesignedSlideWriter.HasContent) > PointLineWords))
        {
            return (head, words[head.Length..]);
        }
        if (words.Count(DesignedSlideWriter.HasContent) <= PointLineWords) {
            return (words, []);
        }
        var cut = Cut(words, PointLineWords);
        // After a cut, the remainder becomes the tail only when the cut ended cleanly at a comma.
        // An ellipsis cut gives no tail, so no words are shown twice.
        var clean = cut.Length < words.Length && !cut[^1].EndsWith('…');
        return (cut, clean ? words[cut.Length..] : []);
    }

    /// <summary>
    /// Limits words to limit content words. Cutting prefers the last comma that leaves at least
    /// three content words, with no ellipsis added. Otherwise dangling ends are removed and "…" is
    /// appended. For example, with limit 10 and a comma after the fifth content word, the text ends
    /// at that comma, with the comma removed.
    /// </summary>
    static string[] Cut (string[] words, int limit) {
        if (words.Count(DesignedSlideWriter.HasContent) <= limit) {
            return words;
        }
        var taken = 0;
        var counted = 0;
        for (; taken < words.Length && counted < limit; taken++) {
            if (DesignedSlideWriter.HasContent(words[taken])) {
                counted++;
            }
        }
        var kept = words[..taken].ToList();
        // The scan stops at index 2, so a comma on one of the first two words is never used.
        for (var i = kept.Count - 1; i >= 2; i--) {
            if (kept[i].EndsWith(',') && kept.Take(i + 1).Count(DesignedSlideWriter.HasContent) >= 3) {
                kept = kept.Take(i + 1).ToList();
                kept[^1] = kept[^1][..^1];
                return [.. kept];
            }
        }
        // At least one word always remains, which keeps the ellipsis step below from indexing an
        // empty list.
        while (kept.Count > 1 && EndsDangling([.. kept])) {
            kept.RemoveAt(kept.Count - 1);
        }
        kept[^1] = kept[^1].TrimEnd(TrailingMarks.ToCharArray()) + "…";
        return [.. kept];
    }

    /// <summary>
    /// True for a final function word, a final negative contraction, or a final word with no
    /// content, so "revenue grew because of" dangles.
    /// </summary>
    static bool EndsDangling (string[] words) {
        if (words.Length == 0) {
            return false;
        }
        var last = DesignedSlideWriter.Key(words[^1]);
        return DanglingEnds.Contains(last) || last.EndsWith("n't", StringComparison.Ordinal) || !DesignedSlideWriter.HasContent(words[^1]);
    }

    /// <summary>
    /// Repeatedly removes spoken openers from the front: markers, comma-marked words, multiword
    /// lead-ins and a "slide 3," style reference, until none match. For example, "well now let me
    /// show results" becomes "show results". At least one word is always kept, and a lead-in is
    /// removed only when more words follow it.
    /// </summary>
    static string[] Stripped (string[] words) {
        var list = words.ToList();
        var changed = true;
        while (changed && list.Count > 1) {
            changed = false;
            var first = DesignedSlideWriter.Key(list[0]);
            if (Markers.Contains(first)) {
                list.RemoveAt(0);
                changed = true;
            } else if (CommaMarkers.Contains(first) && list[0].EndsWith(',')) {
                list.RemoveAt(0);
                changed = true;
            } else {
                foreach (var leadIn in LeadIns) {
                    if (list.Count > leadIn.Length && leadIn.Select((w, i) => DesignedSlideWriter.Key(list[i]) == w).All(x => x)) {
                        list.RemoveRange(0, leadIn.Length);
                        changed = true;
                        break;
                    }
                }
                if (!changed && list.Count > 2 && IsPageReference([.. list.Take(2)]) && list[1].EndsWith(',')) {
                    list.RemoveRange(0, 2);
                    changed = true;
                }
            }
        }
        return [.. list];
    }

    /// <summary>
    /// Removes leading conjunctions, relatives and contentless words. If a relative was removed and
    /// more than two words remain, a following be-verb goes too. For example, "which was up 8% on
    /// last year" becomes "up 8% on last year".
    /// </summary>
    static string[] WithoutLeadingJoins (string[] words) {
        var list = words.ToList();
        var relative = false;
        while (list.Count > 0) {
            var key = DesignedSlideWriter.Key(list[0]);
            if (key is not ("and" or "but" or "who" or "or" or "so" or "which" or "while" or "that" or "then" or "whereas")
                && DesignedSlideWriter.HasContent(list[0]))
            {
                break;
            }
            if (key is "which" or "that" or "who") {
                relative = true;
            }
            list.RemoveAt(0);
        }
        if (relative && list.Count > 2 && DesignedSlideWriter.Key(list[0]) is "is" or "are" or "was" or "were") {
            list.RemoveAt(0);
        }
        return [.. list];
    }

    /// <summary>
    /// Removes trailing link words, label stops and contentless words, and also trailing verbs when
    /// stopVerbs is set. For example, "our churn rate fell to" becomes "our churn rate" with
    /// stopVerbs. The result may be empty.
    /// </summary>
    static string[] WithoutTrailingLinks (string[] words, bool stopVerbs = false) {
        var list = words.ToList();
        while (list.Count > 0) {
            var key = DesignedSlideWriter.Key(list[^1]);
            if (!LinkWords.Contains(key) && DesignedSlideWriter.HasContent(list[^1])
                && (!stopVerbs || !Verbs.Contains(key)) && !LabelStops.Contains(key))
            {
                break;
            }
            list.RemoveAt(list.Count - 1);
        }
        return [.. list];
    }

    /// <summary>
    /// The first clause after a figure serves as its caption when it has 3 to 12 content words and
    /// at least two meaningful ones, and is shorter than the whole. Otherwise the whole
    /// continuation is cut to 12 content words.
    /// </summary>
    static string[] CaptionClause (string[] after) {
        var clause = FirstClause(after);
        var count = clause.Count(DesignedSlideWriter.HasContent);
        if (MeaningCount(clause) >= 2 && count >= 3 && count <= LineWords && clause.Length < after.Length) {
            return clause;
        }
        return Cut(after, LineWords);
    }

    /// <summary>
    /// Content words that are not link words, so "the rate of it" counts one.
    /// </summary>
    static int MeaningCount (IEnumerable<string> words)
        => words.Count(w => DesignedSlideWriter.HasContent(w) && !LinkWords.Contains(DesignedSlideWriter.Key(w)));

    /// <summary>
    /// Narrows a long lead-up before a figure. The first choice is the words after its last true
    /// verb, up to the next label stop other than "per", when they hold two meaningful words. Next
    /// are the words after its last conjunction or relative, when they hold two content words.
    /// Otherwise the last six content words are used.
    /// </summary>
    static string[] TailPhrase (string[] before) {
        var verb = Array.FindLastIndex(before, w => Verbs.Contains(DesignedSlideWriter.Key(w)) && !NounsToo.Contains(DesignedSlideWriter.Key(w)));
        if (verb >= 0) {
            var afterVerb = before[(verb + 1)..];
            var stop = Array.FindIndex(afterVerb, w => LabelStops.Contains(DesignedSlideWriter.Key(w)) && DesignedSlideWriter.Key(w) != "per");
            var phrase = stop > 0 ? afterVerb[..stop] : afterVerb;
            if (MeaningCount(phrase) >= 2) {
                return phrase;
            }
        }
        for (var i = before.Length - 1; i >= 0; i--) {
            if (DesignedSlideWriter.Key(before[i]) is "that" or "when" or "which" or "where" or "who" or "and" or "but" or "because") {
                var tail = before[(i + 1)..];
                if (tail.Count(DesignedSlideWriter.HasContent) >= 2) {
                    return tail;
                }
            }
        }
        var counted = 0;
        var start = before.Length;
        while (start > 0 && counted < 6) {
            start--;
            if (DesignedSlideWriter.HasContent(before[start])) {
                counted++;
            }
        }
        return before[start..];
    }

    /// <summary>
    /// True when no content word remains, or every content word is a pronoun, a personal word, a
    /// link word or a verb that is not also a noun. For example, "we did it" is pronoun-only, but
    /// "we cut costs" is not.
    /// </summary>
    static bool IsPronounOnly (string[] words) {
        var keys = words.Where(DesignedSlideWriter.HasContent).Select(DesignedSlideWriter.Key).ToList();
        return keys.Count == 0
            || keys.All(k => Personal.Contains(k) || Pronouns.Contains(k) || LinkWords.Contains(k) || Verbs.Contains(k) && !NounsToo.Contains(k));
    }

    /// <summary>
    /// A sentence is small talk when its keys begin with one of the greeting sequences, such as
    /// "thank you" or "my name is".
    /// </summary>
    static bool IsSmallTalk (string[] words) {
        var keys = words.Select(DesignedSlideWriter.Key).ToArray();
        return Greetings.Any(greeting => keys.Length >= greeting.Length && greeting.Select((w, i) => keys[i] == w).All(x => x));
    }

    /// <summary>
    /// True when the first word is a page word and the second is all digits, as in "slide 12".
    /// </summary>
    static bool IsPageReference (string[] words) {
        if (words.Length < 2) {
            return false;
        }
        var number = DesignedSlideWriter.Key(words[1]);
        return PageWords.Contains(DesignedSlideWriter.Key(words[0])) && number.Length > 0 && number.All(char.IsDigit);
    }

    /// <summary>
    /// Checks every adjacent word pair, so a page reference anywhere in the words counts.
    /// </summary>
    static bool MentionsPage (string[] words)
        => Enumerable.Range(0, Math.Max(0, words.Length - 1)).Any(i => IsPageReference(words[i..(i + 2)]));

    static bool MentionsPage (string text)
        => MentionsPage(text.Split(' ', StringSplitOptions.RemoveEmptyEntries));

    /// <summary>
    /// Counts lines opening with a number of one or two digits plus "." or ")" ("1.", "12)"), or
    /// with a bullet mark. Two such lines make an authored list.
    /// </summary>
    internal static bool IsAuthoredList (string paragraph) {
        var items = 0;
        foreach (var line in paragraph.Split(['\n', '\r'], StringSplitOptions.RemoveEmptyEntries)) {
            var first = line.Trim().Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
            if (first is null) {
                continue;
            }
            var numbered = first.Length is > 1 and <= 3
                && first[..^1].All(char.IsDigit)
                && (first.EndsWith('.') || first.EndsWith(')'));
            if (numbered || first is "-" or "•" or "–" or "—" or "*") {
                items++;
            }
        }
        return items >= 2;
    }

    /// <summary>
    /// Joins words with spaces and strips trailing marks (an ending "..." is kept). It removes a
    /// lone opening quote that has no closing one, and a lone closing quote that has no opening
    /// one, then capitalises the result.
    /// </summary>
    static string Render (string[] words, bool keepFinalStop = false) {
        var text = string.Join(' ', words);
        var marks = keepFinalStop ? ",;:—–-" : TrailingMarks;
        while (text.Length > 0 && marks.Contains(text[^1], StringComparison.Ordinal) && !text.EndsWith("...", StringComparison.Ordinal)) {
            text = text[..^1];
        }
        if (text.Length > 0 && "“\"‘'".Contains(text[0], StringComparison.Ordinal)
            && !text[1..].Any(c => "”\"’'".Contains(c, StringComparison.Ordinal)))
        {
            text = text[1..];
        }
        if (text.Length > 0 && "”\"".Contains(text[^1], StringComparison.Ordinal)
            && !text[..^1].Any(c => "“\"".Contains(c, StringComparison.Ordinal)))
        {
            text = text[..^1];
        }
        return Capitalized(text);
    }

    /// <summary>
    /// Capitalises the first letter unless it is already not lowercase, or the first word has an
    /// internal capital ("iPhone" stays). When Turkish letters appear, the Turkish culture is used
    /// so that "i" becomes the dotted capital "İ".
    /// </summary>
    static string Capitalized (string text) {
        if (text.Length == 0 || !char.IsLower(text[0])) {
            return text;
        }
        if (text.Split(' ', 2)[0].Skip(1).Any(char.IsUpper)) {
            return text;
        }
        var culture = text.Any(c => "çğışöüÇĞİŞÖÜ".Contains(c, StringComparison.Ordinal))
            ? System.Globalization.CultureInfo.GetCultureInfo("tr-TR")
            : System.Globalization.CultureInfo.InvariantCulture;
        return char.ToUpper(text[0], culture) + text[1..];
    }

    /// <summary>
    /// Clause openers that introduce the point after them; ClausePointsSlide carries such clauses
    /// forward.
    /// </summary>
    static readonly HashSet<string> Leads = new(StringComparer.Ordinal) {
        "when", "whenever", "if", "unless", "although", "though", "once"
    };

    /// <summary>
    /// Verbs that open a clause continuing the previous unit, as in "revenue, which…, was up".
    /// </summary>
    static readonly HashSet<string> Continues = new(StringComparer.Ordinal) {
        "is", "are", "was", "were", "has", "have", "had", "will", "would",
        "can", "could", "goes", "means", "sounds", "does", "did", "isn't", "aren't", "wasn't"
    };

    /// <summary>
    /// A quick title ending in one of these verbs promises a figure it does not show, so
    /// UsableQuickTitle rejects it.
    /// </summary>
    static readonly HashSet<string> MeasureVerbs = new(StringComparer.Ordinal) {
        "remains", "remained", "stays", "stayed", "stood", "stands", "totalled", "totaled",
        "totals", "reached", "reaches", "came", "comes", "fell", "falls", "rose", "rises",
        "grew", "grows", "climbed", "dropped", "increased", "decreased", "hit", "hits",
        "lose", "loses", "lost", "was", "were", "is", "are", "reaching", "amounted",
        "amounts"
    };
    /// <summary>
    /// Openers that Stripped always removes from a sentence's front; a title candidate starting
    /// with one is skipped.
    /// </summary>
    static readonly HashSet<string> Markers = new(StringComparer.Ordinal) {
        "so", "now", "and", "but", "well", "then", "also", "okay", "ok", "right",
        "alright", "yet", "or", "anyway"
    };

    // These words are dropped from the start of a sentence only when a comma
    // follows them; without it they lead a point like any other word.
    static readonly HashSet<string> CommaMarkers = new(StringComparer.Ordinal) {
        "next", "first", "second", "third", "fourth", "fifth", "finally", "lastly",
        "firstly", "secondly", "thirdly", "today", "here", "however", "meanwhile",
        "overall", "still", "instead", "basically", "honestly", "frankly", "look", "again"
    };

    /// <summary>
    /// Multiword openers removed by Stripped, matched key by key from the first word.
    /// </summary>
    static readonly string[][] LeadIns = [
        ["let", "me"], ["let's"], ["in", "short"], ["in", "fact"], ["of", "course"],
        ["you", "know"], ["i", "mean"], ["as", "i", "said"], ["all", "right"]
    ];

    /// <summary>
    /// Sentence openings that mark small talk. Any sentence starting "i hope" counts too, whatever
    /// follows.
    /// </summary>
    static readonly string[][] Greetings = [
        ["good", "morning"], ["good", "afternoon"], ["good", "evening"], ["hello"],
        ["hi"], ["welcome"], ["thank", "you"], ["thanks"], ["dear"], ["hey"], ["good", "day"],
        ["greetings"], ["i", "hope"], ["it's", "great"], ["great", "to"], ["nice", "to"],
        ["glad", "to"], ["i'm", "glad"], ["i'm", "happy"], ["i'm", "excited"],
        ["i'm", "thrilled"], ["i'm", "delighted"], ["you", "are", "welcome"],
        ["you're", "welcome"], ["see", "you"], ["my", "name", "is"]
    ];

    /// <summary>
    /// First- and second-person words. A clause or title starting with one is treated as talk about
    /// the speaker or audience.
    /// </summary>
    static readonly HashSet<string> Personal = new(StringComparer.Ordinal) {
        "i", "i'm", "i'll", "i've", "i'd", "me", "my", "mine", "we", "we're", "we'll",
        "we've", "us", "our", "you", "you're", "you'll", "your", "yours"
    };

    static readonly HashSet<string> Pronouns = new(StringComparer.Ordinal) {
        "it", "it's", "they", "they're", "he", "he's", "she", "she's", "there", "there's",
        "that", "that's", "this", "here's", "which", "who", "what", "those", "these"
    };

    /// <summary>
    /// Openings that disqualify a sentence from becoming a title or heading.
    /// </summary>
    static readonly HashSet<string> FirstPersonStarts = new(StringComparer.Ordinal) {
        "i", "i'm", "i'll", "i've", "i'd", "let", "let's"
    };

    /// <summary>
    /// Both this set and VagueStarts lower a title score by one, so a word in both costs two.
    /// </summary>
    static readonly HashSet<string> WeakStarts = new(StringComparer.Ordinal) {
        "here's", "that's", "it's", "there's", "there", "it", "that", "this", "she",
        "he", "they", "we", "we're", "we'll", "you", "you're"
    };

    static readonly HashSet<string> VagueStarts = new(StringComparer.Ordinal) {
        "it", "it's", "that", "that's", "there", "there's", "this"
    };

    /// <summary>
    /// Function words that MeaningCount ignores and WithoutTrailingLinks strips from the end.
    /// </summary>
    static readonly HashSet<string> LinkWords = new(StringComparer.Ordinal) {
        "a", "an", "the", "of", "to", "in", "on", "at", "for", "by", "with", "from",
        "and", "or", "but", "that", "which", "who", "is", "are", "was", "were", "be",
        "been", "as", "than", "its", "their", "our", "your", "his", "her", "this",
        "these", "those", "it", "up", "about", "so", "very", "per", "each", "every",
        "some", "over", "under", "into", "after", "before", "within", "without", "via",
        "if", "because", "while", "whereas", "not", "just", "only", "also", "can",
        "could", "will", "would", "should", "may", "might", "must", "do", "does", "did",
        "has", "have", "had", "how", "what", "where", "when", "why", "we", "you", "they",
        "he", "she", "i", "my", "me", "us", "them", "there", "here", "then", "now",
        "still", "even", "all", "i'm", "i'll", "we're", "it's", "that's", "there's",
        "they're", "you're", "he's", "she's", "what's", "here's", "who's"
    };

    /// <summary>
    /// Verbs known to these rules. Most checks exclude the ones in NounsToo, so "costs" can still
    /// sit in a label or title.
    /// </summary>
    static readonly HashSet<string> Verbs = new(StringComparer.Ordinal) {
        "is", "are", "was", "were", "be", "been", "has", "have", "had", "came", "come",
        "comes", "fell", "falls", "rose", "rises", "grew", "grows", "went", "goes",
        "dropped", "drops", "climbed", "climbs", "increased", "decreased", "reached",
        "reaches", "stood", "stands", "totalled", "totaled", "totals", "hit", "hits",
        "delivered", "delivers", "cost", "costs", "spent", "spends", "raised", "raise",
        "raising", "built", "builds", "sold", "sells", "made", "makes", "produced",
        "produces", "pays", "paid", "takes", "took", "gives", "gave", "offers", "offered",
        "uses", "used", "runs", "ran", "employs", "employed", "remains", "remained",
        "expect", "expects", "expected", "means", "equals", "earned", "earns", "serves",
        "served", "holds", "held", "carries", "carried", "added", "adds", "lost", "loses",
        "saved", "saves", "needs", "needed", "wants", "wanted", "get", "gets", "got", "put",
        "puts", "shows", "showed", "tested", "tests", "turns", "turned", "weighs",
        "weighed", "measures", "measured", "lasts", "lasted", "generates", "generated",
        "powering", "powers", "powered", "represents", "covers", "covered", "handles",
        "handled", "processes", "processed", "charged", "charges", "received", "receives",
        "signed", "signs", "opened", "opens", "closed", "closes", "sit", "sits", "do", "does",
        "did", "will", "would", "can", "could", "should", "says", "said", "say", "tell",
        "told", "know", "knows", "think", "thinks", "want", "see", "saw", "look", "looks",
        "give", "find", "found", "keep", "kept", "start", "started", "starts", "begin",
        "began", "go", "going", "coming", "lose", "loses", "gain", "gained", "earn",
        "spend", "pay", "save", "grow", "stayed", "stays", "brings", "brought", "sent",
        "sends", "left", "leaves", "stopped", "stops", "returned", "returns", "worked",
        "works", "fill", "fills", "filled"
    };

    static readonly HashSet<string> NounsToo = new(StringComparer.Ordinal) {
        // Each of these is a verb and a noun.
        "costs", "cost", "works", "needs", "shows", "measures", "returns", "charges",
        "uses", "offers", "signs", "runs", "turns", "handles", "covers", "processes",
        "tests", "powers", "falls", "rises", "drops", "stands", "raise", "start", "look",
        "find", "keep", "sit", "go", "see", "give", "put", "hit", "lost"
    };

    /// <summary>
    /// Prepositions, relatives and conjunctions that end a label phrase or mark where an amount
    /// begins.
    /// </summary>
    static readonly HashSet<string> LabelStops = new(StringComparer.Ordinal) {
        "at", "to", "of", "in", "on", "for", "by", "with", "from", "up", "down", "about",
        "around", "roughly", "nearly", "almost", "over", "under", "than", "into", "onto",
        "through", "across", "against", "since", "until", "after", "before", "during",
        "between", "among", "versus", "vs", "which", "that", "who", "where", "when",
        "because", "as", "like", "unlike", "and", "or", "not", "no"
    };

    /// <summary>
    /// Determiners and possessives that may stand before a figure or at the start of a label
    /// without adding meaning.
    /// </summary>
    static readonly HashSet<string> Articles = new(StringComparer.Ordinal) {
        "the", "a", "an", "our", "their", "its", "his", "her", "my", "your",
        "this", "that", "these", "those", "some", "any"
    };

    /// <summary>
    /// One such word before a figure is pulled into the figure's display: "about 40".
    /// </summary>
    static readonly HashSet<string> Approximations = new(StringComparer.Ordinal) {
        "about", "roughly", "around", "approximately", "nearly", "almost", "some", "circa",
        "minus", "negative", "over", "under", "above", "below"
    };

    /// <summary>
    /// Multiword approximations pulled into a figure's display when they directly precede it: "more
    /// than 500".
    /// </summary>
    static readonly string[][] ApproximationPairs = [
        ["up", "to"], ["at", "least"], ["at", "most"], ["more", "than"], ["less", "than"],
        ["fewer", "than"], ["close", "to"], ["an", "estimated"], ["just", "under"],
        ["just", "over"], ["a", "little", "under"], ["a", "little", "over"]
    ];

    /// <summary>
    /// Modifiers that may stand between a clause start and a figure while the figure still counts
    /// as leading its clause.
    /// </summary>
    static readonly HashSet<string> LeadInWords = new(StringComparer.Ordinal) {
        "stable", "steady", "record", "another", "only", "just", "now", "still", "then",
        "already", "roughly", "exactly", "precisely", "currently", "total", "full"
    };

    /// <summary>
    /// Time words left out of the middle part of a label in Label.
    /// </summary>
    static readonly HashSet<string> TimeSpans = new(StringComparer.Ordinal) {
        "quarter", "year", "month", "week", "period", "half", "time"
    };
    /// <summary>
    /// Words that can never be read as a unit after a number, such as time words, function words
    /// and pronouns.
    /// </summary>
    static readonly HashSet<string> UnitStops = new(StringComparer.Ordinal) {
        "while", "when", "whenever", "because", "since", "during", "although", "though", "if",
        "unless", "until", "till", "through", "throughout", "despite", "across", "between",
        "among", "against", "versus", "vs", "whereas", "overall", "today", "tonight",
        "tomorrow", "yesterday", "then", "also", "too", "again", "already", "still", "yet",
        "now", "ago", "later", "earlier", "soon", "annually", "last", "next", "only", "just",
        "even", "here", "there", "where", "toward", "towards", "upon", "beyond", "including",
        "except", "plus", "instead", "respectively", "more", "less", "fewer", "higher", "lower",
        "up", "down", "so", "and", "or", "but", "that", "which", "who", "is", "are", "was",
        "were", "in", "on", "at", "of", "to", "for", "by", "with", "from", "a", "an", "the",
        "per", "each", "every", "this", "these", "those", "it", "its", "we", "you", "they", "i",
        "he", "she", "out", "off", "away", "back", "apart", "deep", "wide", "long", "high",
        "tall", "old", "early", "late", "left", "right", "ahead", "behind", "times", "o'clock",
        "something", "anything", "nothing", "everything", "someone", "anyone", "everyone",
        "nobody", "somebody", "people", "things"
    };
    /// <summary>
    /// Singular denominators for rates ("per year", "a customer"). Plurals are matched by dropping
    /// the last character.
    /// </summary>
    static readonly HashSet<string> RateWords = new(StringComparer.Ordinal) {
        "year", "day", "week", "month", "hour", "minute", "second", "case", "person", "head",
        "unit", "employee", "store", "share", "watt", "home", "household", "cup", "night",
        "visit", "customer", "user", "seat", "device"
    };
    /// <summary>
    /// Words that end with a period without ending a sentence.
    /// </summary>
    static readonly HashSet<string> Abbreviations = new(StringComparer.Ordinal) {
        "mr", "mrs", "ms", "dr", "prof", "sr", "jr", "st", "vs", "etc", "e.g", "i.e", "cf",
        "al", "fig", "no", "approx", "inc", "ltd", "co", "corp", "jan", "feb", "mar", "apr",
        "jun", "jul", "aug", "sep", "sept", "oct", "nov", "dec", "mt"
    };

    /// <summary>
    /// Number words. A neighbouring one marks a figure as a count ("3 of five"), and a label
    /// containing one is rejected.
    /// </summary>
    static readonly HashSet<string> SpelledNumbers = new(StringComparer.Ordinal) {
        "zero", "one", "two", "three", "four", "five", "six", "seven", "eight", "nine",
        "ten", "eleven", "twelve", "thirteen", "fourteen", "fifteen", "sixteen",
        "seventeen", "eighteen", "nineteen", "twenty", "thirty", "forty", "fifty",
        "sixty", "seventy", "eighty", "ninety", "hundred", "thousand", "million",
        "billion", "trillion", "dozen", "half"
    };

    /// <summary>
    /// Multipliers that may follow a number once, mapped to their full word.
    /// </summary>
    static readonly Dictionary<string, string> ScaleWords = new(StringComparer.Ordinal) {
        ["thousand"] = "thousand",
        ["million"] = "million",
        ["billion"] = "billion",
        ["trillion"] = "trillion",
        ["bn"] = "billion",
        ["mn"] = "million"
    };

    /// <summary>
    /// Currency words mapped to the symbol used in a fact's kind, so "50 dollars" and "$50" share a
    /// kind.
    /// </summary>
    static readonly Dictionary<string, string> CurrencyWords = new(StringComparer.Ordinal) {
        ["dollar"] = "$", ["dollars"] = "$", ["usd"] = "$",
        ["euro"] = "€", ["euros"] = "€", ["eur"] = "€",
        ["pound"] = "£", ["pounds"] = "£", ["gbp"] = "£",
        ["yen"] = "¥", ["lira"] = "₺", ["rupees"] = "₹"
    };

    /// <summary>
    /// Currency names kept as written in the kind, since no symbol is mapped for them.
    /// </summary>
    static readonly HashSet<string> CurrencyNames = new(StringComparer.Ordinal) {
        "kronor", "kroner", "krona", "krone", "francs", "rand", "pesos", "zloty", "forint",
        "koruna", "lev", "leva", "lei", "dinars", "dirhams", "shekels", "won", "yuan",
        "rupiah", "ringgit", "baht", "dong", "naira", "cedis", "shillings", "cents", "pence"
    };

    /// <summary>
    /// Units always accepted, even after a scale word, and accepted as the second word of a
    /// two-word unit.
    /// </summary>
    static readonly HashSet<string> UnitWords = new(StringComparer.Ordinal) {
        "km", "kilometres", "kilometers", "miles", "m", "cm", "mm", "kg", "kilograms", "g",
        "grams", "mg", "tonnes", "tons", "l", "litres", "liters", "ml", "h", "hours", "hour",
        "min", "minutes", "s", "seconds", "days", "day", "weeks", "week", "months", "month",
        "years", "year", "°c", "°f", "degrees", "kb", "mb", "gb", "tb", "kwh", "mph", "metres",
        "meters", "feet", "inches"
    };

    /// <summary>
    /// Words after a figure that make the following clause its caption.
    /// </summary>
    static readonly HashSet<string> Complements = new(StringComparer.Ordinal) {
        "of", "in", "for", "per"
    };

    /// <summary>
    /// Words that, followed by a number, make a page reference.
    /// </summary>
    static readonly HashSet<string> PageWords = new(StringComparer.Ordinal) {
        "page", "slide", "chapter", "section", "figure", "table"
    };

    /// <summary>
    /// A number right after one of these words is an ordering, not a statistic.
    /// </summary>
    static readonly HashSet<string> CountedBy = new(StringComparer.Ordinal) {
        "page", "slide", "chapter", "section", "figure", "number", "no.", "serial",
        "step", "room", "line", "item", "day", "week", "quarter", "q"
    };

    /// <summary>
    /// Words a cut text must not end on.
    /// </summary>
    static readonly HashSet<string> DanglingEnds = new(StringComparer.Ordinal) {
        "a", "an", "the", "of", "to", "in", "on", "at", "for", "by", "with", "from",
        "and", "or", "but", "that", "which", "who", "whose", "is", "are", "was", "were",
        "be", "been", "as", "than", "its", "their", "our", "your", "his", "her", "my", "about",
        "so", "very", "per", "each", "every", "some", "over", "under", "into", "after",
        "before", "within", "without", "via", "if", "because", "while", "whereas", "not",
        "just", "only", "also", "can", "could", "will", "would", "should", "may", "might",
        "must", "has", "have", "had", "how", "what", "where", "when", "why", "whether",
        "i", "we", "they", "he", "she", "i'm", "i'll", "i've", "i'd", "we're", "we'll",
        "we've", "it's", "that's", "there's", "they're", "you're", "he's", "she's",
        "what's", "here's", "who's", "let's", "more", "less", "most", "no"
    };

    /// <summary>
    /// One figure found in a sentence. Start and End give the half-open word span of its display
    /// text. Kind groups figures of the same sort. Salience ranks them. OpensClause receives the
    /// bareClause value computed in Facts.
    /// </summary>
    internal sealed record Fact (
        int Sentence,
        string Display,
        int Start,
        int End,
        string? Label,
        string Kind,
        int Salience,
        bool IsSalient,
        bool OpensClause);

    /// <summary>
    /// Scans a sentence left to right for number tokens, skipping years and orderings. Each figure
    /// is extended backwards over approximations and forwards over scale, currency, percent, unit,
    /// rate and range words. The figure is then scored and labelled, and scanning resumes after it.
    /// </summary>
    internal static List<Fact> Facts (Sentence sentence) {
        // A number token has an ASCII digit and either only digits, separators, currency symbols
        // and signs, or a final "%". "$5" and "12%" qualify; "3x" does not.
        static bool IsNumberToken (string token)
            => token.Any(char.IsAsciiDigit)
            && (token.All(c => char.IsDigit(c) || ".,".Contains(c, StringComparison.Ordinal) || "$€£¥₺₹%−-+".Contains(c, StringComparison.Ordinal))
                || token.EndsWith('%'));

        // Either digits or a spelled number word count as number-like.
        static bool NumberLike (string word) => word.Any(char.IsDigit) || SpelledNumbers.Contains(word);

        List<Fact> result = [];

        for (var index = 0; index < sentence.Words.Length; index++) {
            var key = sentence.Keys[index];
            // Tokens already inside the previous figure's span are skipped.
            if (!IsNumberToken(key) || result.Count > 0 && index < result[^1].End) {
                continue;
            }

            var digits = new string(key.Where(char.IsDigit).ToArray());
            // A four-digit number without a unit or currency mark is a year — "1997 Mini"
            // — not a statistic, and it made for a meaningless slide.
            if (digits.Length == 4 && !key.Any(c => "$€£¥₺₹%.,".Contains(c, StringComparison.Ordinal))
                && int.TryParse(digits, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var year)
                && year is >= 1900 and <= 2100)
            {
                continue;
            }
            // "the 100th element" and "step 2" number something; they are an ordering.
            if (index > 0 && (CountedBy.Contains(sentence.Keys[index - 1])
                || sentence.Keys[index - 1] is "first" or "second" or "third" or "fourth")
                || index + 2 < sentence.Words.Length && sentence.Keys[index + 1] is "of" or "in" or "out"
                    && (NumberLike(sentence.Keys[index + 2]) || index + 3 < sentence.Words.Length && Articles.Contains(sentence.Keys[index + 2]) && NumberLike(sentence.Keys[index + 3]))
                || index >= 2 && sentence.Keys[index - 1] is "of" or "in" && NumberLike(sentence.Keys[index - 2])
                || index >= 3 && Articles.Contains(sentence.Keys[index - 1]) && sentence.Keys[index - 2] is "of" or "in" && NumberLike(sentence.Keys[index - 3])
                || index + 1 < sentence.Words.Length && sentence.Keys[index + 1] is "o'clock" or "am" or "pm" or "a.m." or "p.m."
                || index + 3 < sentence.Words.Length && sentence.Keys[index + 1] == "in" && sentence.Keys[index + 2] == "the" && sentence.Keys[index + 3] is "morning" or "afternoon" or "evening" or "night")
            {
                continue;
            }

            // For example, in "more than 500" the figure at "500" starts two words back. A clause
            // break just before the figure blocks the extension.
            var start = index;
            if (index > 0 && Approximations.Contains(sentence.Keys[index - 1]) && !BreaksClause(sentence.Words[index - 1])) {
                start = index - 1;
            } else if (ApproximationPairs.FirstOrDefault(p => index >= p.Length && !BreaksClause(sentence.Words[index - 1]) && p.Select((w, i) => sentence.Keys[index - p.Length + i] == w).All(x => x)) is { } phrase) {
                start = index - phrase.Length;
            }
            // "two or 3"-style alternatives are only joined when both are number tokens, as in "2
            // or 3 days", where the start moves back to "2".
            if (start == index && index >= 2 && sentence.Keys[index - 1] == "or" && IsNumberToken(sentence.Keys[index - 2]) && !BreaksClause(sentence.Words[index - 2])) {
                start = index - 2;
            }
            var end = index;
            var percent = key.EndsWith('%');
            string? scale = null;
            string? currency = null;
            string? unit = null;
            var rate = false;
            if (key.Length > 0 && "$€£¥₺₹".Contains(key[0], StringComparison.Ordinal)) {
                currency = key[0].ToString();
            }

            // The figure may grow only while the word just included does not end a clause or
            // sentence.
            bool CanExtend () => end < sentence.Words.Length
                && !BreaksClause(sentence.Words[end - 1])
                && !ClosesSentence(sentence.Words[end - 1]);

            // A multiplier and a symbol may each follow once: "$ 52 billion".
            void Extend () {
                // For example, "4.5 billion dollars a year" takes scale billion, then currency "$"
                // from "dollars", and skips the unit because a currency is set. It then adds "a
                // year" as a rate, with end moving past each word it includes.
                end++;
                if (CanExtend() && ScaleWords.TryGetValue(sentence.Keys[end], out var bigScale)) {
                    scale = bigScale;
                    end++;
                }
                if (CanExtend()) {
                    if (sentence.Keys[end] == "percent" || sentence.Keys[end] == "per" && end + 1 < sentence.Words.Length && sentence.Keys[end + 1] == "cent") {
                        if (sentence.Keys[end] == "per") {
                            end++;
                        }
                        percent = true;
                        end++;
                    } else if (CurrencyWords.TryGetValue(sentence.Keys[end], out var namedCurrency)) {
                        currency = namedCurrency;
                        end++;
                    } else if (CurrencyNames.Contains(sentence.Keys[end])) {
                        currency = sentence.Keys[end];
                        end++;
                    }
                }
                // A unit follows only a plain count or scaled count, and after a scale only known
                // unit words are accepted, so "2 million people" does not get "people" as a unit.
                if (CanExtend() && !percent && currency is null && IsUnitWord(sentence.Keys[end]) && (scale is null || UnitWords.Contains(sentence.Keys[end]))) {
                    unit = sentence.Keys[end];
                    end++;
                    // A second unit word joins after "square" or "cubic", when it is a known unit,
                    // or when it is a plural rate word, as in "square metres".
                    if (CanExtend() && IsUnitWord(sentence.Keys[end]) && (unit is "square" or "cubic" || UnitWords.Contains(sentence.Keys[end]) || sentence.Keys[end].Length > 1 && RateWords.Contains(sentence.Keys[end][..^1]))) {
                        unit = unit + " " + sentence.Keys[end];
                        end++;
                    }
                }
                // Rate phrases such as "per hour" or "a customer" may repeat.
                while (end + 1 < sentence.Words.Length && CanExtend() && sentence.Keys[end] is "a" or "per" or "each" or "every"
                    && (RateWords.Contains(sentence.Keys[end + 1]) || sentence.Keys[end + 1].Length > 1 && RateWords.Contains(sentence.Keys[end + 1][..^1])))
                {
                    rate = true;
                    end += 2;
                }
            }

            Extend();
            // A range. A comma ends the figure: "200, 300" is two list items, not one range.
            if (end + 1 < sentence.Words.Length && !BreaksClause(sentence.Words[end - 1])
                && (sentence.Keys[end] == "to" || sentence.Keys[end] == "and" && start > 0 && sentence.Keys[start - 1] == "between")
                && IsNumberToken(sentence.Keys[end + 1]))
            {
                // The first figure's suffixes are saved so they can be restored or reverted to.
                var bare = scale is null && !percent && currency is null && unit is null;
                var single = (scale, percent, currency, unit, rate);
                var second = end + 1;
                end = second;
                Extend();
                // plain means the second number took no suffix of its own.
                var plain = end == second + 1;
                // A range is kept when the first number was bare ("10 to 20 percent" takes the
                // second's percent) or the second is plain (which keeps the first's suffixes).
                // "between" or "from" before the start joins the display. Otherwise ("5% to 200
                // kg") the figure reverts to the first number alone.
                if (bare || plain) {
                    if (plain) {
                        (scale, percent, currency, unit, rate) = single;
                    }
                    if (start > 0 && sentence.Keys[start - 1] is "between" or "from") {
                        start--;
                    }
                } else {
                    end = second - 1;
                    (scale, percent, currency, unit, rate) = single;
                }
            }

            // The display trims surrounding punctuation and quotes but keeps internal spacing.
            var display = string.Join(' ', sentence.Words[start..end]).TrimEnd(",;:.!?)”’\"'".ToCharArray())
                .TrimStart("(“‘\"'".ToCharArray());
            var figureKeys = sentence.Keys[start..end];
            // A span with more than two number tokens is not one figure and is dropped.
            if (figureKeys.Count(IsNumberToken) is < 1 or > 2) {
                continue;
            }
            // For example, "$4.5 billion" gets kind "currency:$|scale:billion". Facts in the same
            // currency and scale then group into one series.
            var semanticKind = percent ? "percent"
                : currency is not null ? $"currency:{currency}|scale:{scale}"
                : unit is not null ? "unit:" + unit
                : scale is not null ? "scale:" + scale
                : "plain";
            var label = Label(start, sentence.Words, sentence.Keys);
            // True when the figure is followed by "of", "in" or "for" and then a word with a
            // letter that is not a verb, ignoring articles and link words, as in "30% of
            // customers".
            var opensClause = end < sentence.Words.Length && !BreaksClause(sentence.Words[end - 1])
                && sentence.Keys[end] is "of" or "in" or "for"
                && sentence.Words[(end + 1)..].TakeWhile(w => !BreaksClause(w)).Select(DesignedSlideWriter.Key).Where(k => !Articles.Contains(k) && !LinkWords.Contains(k)).FirstOrDefault() is { } next
                && next.Any(char.IsLetter) && !Verbs.Contains(next);
            // For example, "$4.5 billion" scores currency 3 + scale 2 + decimal with at most three
            // digits 1 = 6.
            var salience = 0;
            if (key.Contains('−', StringComparison.Ordinal) || key.StartsWith('-') || index > 0 && sentence.Keys[index - 1] is "minus" or "negative") {
                salience += 4;
            }
            if (currency is not null) {
                salience += 3;
            }
            if (percent) {
                salience += 3;
            }
            if (scale is not null) {
                salience += 2;
            }
            if (digits.Length >= 4) {
                salience += unit is null ? 1 : 2;
            }
            if (key.Contains('.', StringComparison.Ordinal) && digits.Length <= 3) {
                salience++;
            }
            if (unit is not null) {
                salience++;
            }
            if (rate) {
                salience++;
            }
            if (label is not null) {
                salience++;
            }
            if (opensClause) {
                salience += 2;
            }
            // Salient needs a score of at least 3 plus something that gives the number meaning: a
            // label, a following "of" phrase, a rate, four or more digits, a scale or a percent.
            var isSalient = salience >= 3 && (label is not null || opensClause || rate || digits.Length >= 4 || scale is not null || percent);
            // True when only articles, lead-in words, "remaining", "other", "last", "first" or
            // contentless words stand between the clause start and the figure.
            var startClause = Clause(start, sentence.Words).Start;
            var bareClause = sentence.Words[startClause..start]
                .All(w => Articles.Contains(DesignedSlideWriter.Key(w)) || LeadInWords.Contains(DesignedSlideWriter.Key(w))
                    || DesignedSlideWriter.Key(w) is "remaining" or "other" or "last" or "first" || !DesignedSlideWriter.HasContent(w));
            result.Add(new Fact(sentence.Index, display, start, end, label, semanticKind, salience, isSalient, bareClause));
            // Scanning resumes at the first word after the figure, since the loop increments
            // index.
            index = end - 1;
        }
        return result;
    }

    /// <summary>
    /// Finds a short noun phrase naming the figure at start from the words before it in its clause.
    /// If that clause has no usable phrase, the sentence's opening clause is tried. Returns null
    /// when the figure opens its clause.
    /// </summary>
    static string? Label (int start, string[] words, string[] keys) {
        var clause = Clause(Math.Max(0, start - 1), words).Start;
        if (start <= clause) {
            return null;
        }
        var before = Stripped(words[clause..start]);

        // The position of the first verb or label stop other than "per". With none, the whole
        // lead-up is the label candidate, as in "net margin 12%".
        var amount = Array.FindIndex(before, w => Verbs.Contains(DesignedSlideWriter.Key(w)) || LabelStops.Contains(DesignedSlideWriter.Key(w)) && DesignedSlideWriter.Key(w) != "per");
        if (amount < 0) {
            return LabelPhrase(before);
        }

        var lastVerb = Array.FindLastIndex(before, w => Verbs.Contains(DesignedSlideWriter.Key(w)));
        if (lastVerb < 0) {
            lastVerb = amount;
        }
        // The words after the last verb, minus stops, articles, approximations and verbs. If
        // nothing remains here or in the middle, the subject before the verb becomes the label.
        var rest = before[(lastVerb + 1)..].Where(w => !LabelSubject(w)).ToList();

        var middle = lastVerb > amount ? before[(amount + 1)..lastVerb].Where(w => !LabelSubject(w) && !TimeSpans.Contains(DesignedSlideWriter.Key(w))).ToList() : [];
        // For example, "revenue rose to 40": amount and lastVerb are "rose", rest holds only "to",
        // which is filtered out, and the label is "revenue".
        if (rest.Count == 0 && middle.Count == 0) {
            var sub = LabelPhrase(before[..amount]);
            if (sub is not null) {
                return sub;
            }
        }
        // When the figure's clause is not the sentence's first, the opening clause is used as the
        // label if it holds no true verb, as in "operating costs, down to 12%".
        if (clause > 0) {
            var prior = Stripped(FirstClause(words[..start]));
            if (!prior.Any(w => Verbs.Contains(DesignedSlideWriter.Key(w)) && !NounsToo.Contains(DesignedSlideWriter.Key(w)))) {
                var phrase = LabelPhrase(prior);
                if (phrase is not null) {
                    return phrase;
                }
            }
        }
        return null;
    }

    // Shared filter for what a label is allowed to contain.
    internal static string? LabelPhrase (string[] taken) {
        // Removes leading articles, personal words, pronouns and contentless words, then trailing
        // link words. It rejects phrases with numbers, pronoun-only phrases, phrases outside one
        // to four content words, phrases with true verbs, and single words ending in -ed, -ing or
        // -ly. Trailing marks are trimmed from each kept word.
        var words = taken.ToList();
        while (words.Count > 0 && (Articles.Contains(DesignedSlideWriter.Key(words[0])) || Personal.Contains(DesignedSlideWriter.Key(words[0])) || Pronouns.Contains(DesignedSlideWriter.Key(words[0])) || !DesignedSlideWriter.HasContent(words[0]))) {
            words.RemoveAt(0);
        }
        var phrase = WithoutTrailingLinks([.. words]);
        if (phrase.Length == 0 || phrase.Any(w => w.Any(char.IsDigit) || SpelledNumbers.Contains(DesignedSlideWriter.Key(w))) || IsPronounOnly(phrase)) {
            return null;
        }
        var keys = phrase.Where(DesignedSlideWriter.HasContent).Select(DesignedSlideWriter.Key).ToList();
        if (keys.Count is < 1 or > 4 || keys.Any(c => Verbs.Contains(c) && !NounsToo.Contains(c))) {
            return null;
        }
        if (keys.Count == 1 && (keys[0].EndsWith("ed", StringComparison.Ordinal) || keys[0].EndsWith("ing", StringComparison.Ordinal) || keys[0].EndsWith("ly", StringComparison.Ordinal))) {
            return null;
        }
        return string.Join(' ', phrase.Select(w => w.TrimEnd(TrailingMarks.ToCharArray())));
    }

    /// <summary>
    /// True for words that cannot be part of a label's subject, including stops, articles,
    /// approximations, verbs, lead-in words and contentless words.
    /// </summary>
    internal static bool LabelSubject (string word) {
        var key = DesignedSlideWriter.Key(word);
        return LabelStops.Contains(key) || Articles.Contains(key) || Approximations.Contains(key) || Verbs.Contains(key) || !DesignedSlideWriter.HasContent(word) || LeadInWords.Contains(key);
    }

    /// <summary>
    /// Ranks clause units when trimming to four: meaningful head words, plus 6 if the head holds a
    /// digit, plus 1 for a detail.
    /// </summary>
    internal static int Depth ((List<string> Head, List<string>? Detail, int Sentence) unit) => MeaningCount(unit.Head) + (unit.Head.Any(w => w.Any(char.IsDigit)) ? 6 : 0) + (unit.Detail is null ? 0 : 1);

    /// <summary>
    /// A unit word is all letters and in none of the stop, verb, scale, pronoun or personal sets,
    /// so "kg" and "users" qualify but "because" does not.
    /// </summary>
    internal static bool IsUnitWord (string key) => key.Length > 0 && key.All(char.IsLetter) && !UnitStops.Contains(key) && !Verbs.Contains(key) && !ScaleWords.ContainsKey(key) && !Pronouns.Contains(key) && !Personal.Contains(key);
}
