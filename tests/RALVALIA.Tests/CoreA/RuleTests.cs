/*
 * Unit tests pin down rules from several core areas: recovering an interrupted talk from a saved
 * marker, persisting learned words and per-script aliases, delivering an engine review to the done
 * page by ticket, interpreting keys in the shortcut recorder, and normalizing numbers for
 * matching. Each test builds its own inputs and checks the results, sharing only the fixed instant
 * T0. The persistence test writes to a temporary folder and reopens new store instances to show
 * that state survives.
 */
using System.Globalization;
using RALVALIA.Core;
using RALVALIA.Core.Done;
using RALVALIA.Core.LearnWords;
using RALVALIA.Core.Session;
using RALVALIA.Core.Settings;

namespace RALVALIA.Tests.CoreA;

public sealed class RuleTests
{
    /// <summary>
    /// Fixed reference instant, so marker age checks are deterministic; tests offset from it
    /// instead of reading the clock.
    /// </summary>
    static readonly DateTimeOffset T0 = new(2026, 3, 2, 9, 0, 0, TimeSpan.Zero);

    [Fact]
    public void Only_a_recent_interrupted_talk_is_offered_again()
    {
        var talk = new TalkMarkerRecord(TalkMarkerPhase.Talk, Guid.NewGuid(), T0, new TalkMarkerSnapshot(42, "w", "s"));
        var bytes = TalkMarkerJson.Encode(talk);

        // An hour-old talk-phase marker round-trips through encode and read unchanged.
        Assert.Equal(talk, TalkLiveMarker.ReadPreviousRun(bytes, T0.AddHours(1)).Record);
        // Two days later the same bytes give no record, yet the flag stays true; it is false here
        // only when no bytes are passed at all.
        Assert.Equal(new TalkMarkerRead(null, true), TalkLiveMarker.ReadPreviousRun(bytes, T0.AddDays(2)));
        // A marker in the Up phase is not offered, even at age zero.
        Assert.Equal(new TalkMarkerRead(null, true), TalkLiveMarker.ReadPreviousRun(TalkMarkerJson.Encode(talk with { Phase = TalkMarkerPhase.Up }), T0));
        // Malformed JSON yields an empty result instead of throwing.
        Assert.Equal(new TalkMarkerRead(null, true), TalkLiveMarker.ReadPreviousRun("{oops"u8.ToArray(), T0));
        Assert.Equal(new TalkMarkerRead(null, false), TalkLiveMarker.ReadPreviousRun(null, T0));
        // The resume command carries the snapshot's committed word index under a snake_case key.
        Assert.Contains("\"committed_word_index\":42", TalkMarkerJson.ResumeFromCommand(talk));
    }

    [Fact]
    public void Learned_words_and_aliases_persist()
    {
        using var data = new TempFolder();
        var sha = new string('a', 64);
        var scripts = new LearnWordsScriptStore(Path.Combine(data.Path, "learn"));
        // A fresh store has no aliases for an unsaved key and returns null rather than an empty
        // result.
        Assert.Null(scripts.LoadAliases(sha));
        scripts.SaveAliases(sha, new Dictionary<int, IReadOnlyList<string>> { [3] = ["kah tee"] }, 10);
        scripts.Skip(sha, "zorb");
        scripts.Append(sha, new LearnScriptEntry("Cati", "cati", [3], ["kah tee"], "typed", 0, [], "m1", false, T0));
        new LearnedWordsStore(Path.Combine(data.Path, "learned.json")).Record("cati", "Cati", ["kah tee"], "typed", 0, "m1");

        // A second store on the same folder reads what the first one wrote.
        var again = new LearnWordsScriptStore(Path.Combine(data.Path, "learn"));
        Assert.Equal(["kah tee"], again.Aliases(sha)[3]);
        Assert.Contains("\"3\":[\"kah tee\"]", again.LoadAliases(sha));
        Assert.Equal(["zorb"], again.State(sha).Dismissed);
        Assert.Contains("\"cati\"", again.LearnedFormsJson());
        var lexicon = new LearnedWordsStore(Path.Combine(data.Path, "learned.json"));
        // Status depends on the second argument: the recorded "m1" gives Learned, "m2" gives
        // Reteach, and an unknown word gives New.
        Assert.Equal(LearnedWordStatus.Learned, lexicon.Status("cati", "m1"));
        Assert.Equal(LearnedWordStatus.Reteach, lexicon.Status("cati", "m2"));
        Assert.Equal(LearnedWordStatus.New, lexicon.Status("other", "m1"));
        Assert.Equal(["kah tee"], lexicon.TopSpellings("cati"));
        // A key containing path segments is rejected.
        Assert.Throws<ArgumentException>(() => again.Aliases("../x"));
    }

    [Fact]
    public void Engine_review_notice_reaches_the_done_page_only_for_the_current_ticket()
    {
        const string json = """{"t":"review","kind":"practice","status":"ready","score":{"value":81,"completion":0.9,"continuity":0.7},"metrics":{"duration":75,"estimatedWords":150,"longPauses":2}}""";
        // "practice" maps to Practice and "ready" to the Result event; a message of type "tier" is
        // refused.
        Assert.True(ReviewParser.TryParse(json, out var review));
        Assert.Equal((ReviewKind.Practice, ReviewEventKind.Result), (review!.Kind, review.Event));
        Assert.False(ReviewParser.TryParse("""{"t":"tier"}""", out _));

        var publication = new ReviewPublication<ReviewSnapshot>();
        // Each Begin issues a new ticket and makes earlier tickets stale, so publishing with one
        // fails; Fail after a successful Publish is refused too.
        var stale = publication.Begin(Guid.NewGuid());
        var ticket = publication.Begin(Guid.NewGuid());
        Assert.False(publication.Publish(review.Snapshot!, stale));
        Assert.True(publication.Publish(review.Snapshot!, ticket));
        Assert.False(publication.Fail(ReviewFailure.UnreadableRecord, ticket));

        var page = DonePageModelBuilder.Build(DoneLayout.Pro, new DoneFacts { ScriptTitle = "Keynote" },
            publication.Status, publication.Failure, publication.Value, T0, CultureInfo.GetCultureInfo("en-US"), TimeZoneInfo.Utc);
        Assert.Equal("Done — Keynote", page.WindowTitle);
        Assert.Equal(["Time", "Words per minute", "Long pauses"], page.Tiles.Select(tile => tile.Label));
        // Derived value: 150 estimated words over 75 seconds is 2 per second, times 60 gives 120.
        Assert.Equal("120", page.Tiles[1].Value);
        Assert.True(page.HasScore);
        Assert.Null(page.ReviewNote);
    }

    [Fact]
    public void Shortcut_recorder_defers_bare_keys_when_idle_and_binds_a_combination_when_recording()
    {
        // When not recording, a bare key is left to focus traversal; while recording, this key
        // cancels instead.
        Assert.Equal(GlobalShortcutRecorderAction.DeferToFocusTraversal, GlobalShortcutRecorderKey.Interpret(0x0D, 0, "", false).Action);
        Assert.Equal(GlobalShortcutRecorderAction.Cancel, GlobalShortcutRecorderKey.Interpret(0x1B, 0, "", true).Action);
        // With modifier flags set while recording, the key is bound and its text is uppercased
        // from "k" to "K".
        var bound = GlobalShortcutRecorderKey.Interpret(0x4B, 2 | 1, "k", true);
        Assert.Equal(GlobalShortcutRecorderAction.Record, bound.Action);
        Assert.Equal("K", bound.Shortcut!.Key);
        // The refusal reports a StandardWindows clash even though the supplied predicate returns
        // false for every shortcut.
        Assert.Equal(GlobalShortcutClashKind.StandardWindows,
            GlobalShortcutRules.Refusal(new GlobalShortcut(0x73, 1, "F4"), _ => false));
    }

    [Fact]
    public void A_sum_after_a_currency_sign_stays_positive_for_matching_and_a_spoken_minus_marks_it()
    {
        Assert.Equal("I paid $5 today", NumberNormalizer.NormalizeForMatching("I paid $5 today"));
        // A spoken "minus" becomes a hyphen before the currency sign, while the bare amount above
        // is left as it is.
        Assert.Equal("I paid - $5 today", NumberNormalizer.NormalizeForMatching("I paid minus $5 today"));
    }
}
