using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using RALVALIA.Core.LearnWords;
using RALVALIA.Core.Session;
using RALVALIA.Engine;

namespace RALVALIA.Presentation.LearnWords
{
    /// <summary>
    /// Drives the editor's "Words RALVALIA didn't know" banner: which unknown words of the
    /// current script to show, and saving or skipping them.
    /// </summary>
    public sealed partial class LearnWordsViewModel : ObservableObject
    {
        /// <summary>
        /// At most twelve rows show until the user asks for all of them.
        /// </summary>
        private const int Cap = 12;

        private readonly LearnWordsService _service;

        private readonly TroubleWordHistory? _trouble;

        private LearnWordsScript? _script;
        /// <summary>
        /// Bumped by every reset and refresh; an async load only applies its result while its own
        /// number is still current.
        /// </summary>
        private int _generation;
        private IReadOnlyList<string> _focus;

        public LearnWordsViewModel(LearnWordsService service,
                                   TroubleWordHistory? trouble = null) {
          _service = service;
          _trouble = trouble;
          _focus   = Array.Empty<string>();
          rows     = Array.Empty<LearnWordRow>();
          error    = "";
        }

        [ObservableProperty]
        private IReadOnlyList<LearnWordRow> rows;

        [ObservableProperty]
        private bool ready;

        [ObservableProperty]
        private bool showsAll;

        [ObservableProperty]
        private bool dismissedForNow;

        /// <summary>
        /// Set, not bubbled: an unreadable lexicon must never take editing down with it.
        /// </summary>
        [ObservableProperty]
        private string error;

        public bool BannerVisible {
          get => Ready && !DismissedForNow && Rows.Count > 0;
        }

        public string BannerTitle {
          get => Rows.Count == 1 ? "1 word RALVALIA may not know" : $"{Rows.Count} words RALVALIA may not know";
        }

        /// <remarks>
        /// Focused ones jump the queue; a tie keeps RALVALIA's order.
        /// </remarks>
        /// <remarks>Capped, so the banner never takes over the editor.</remarks>
        public IReadOnlyList<LearnWordRow> VisibleRows {
          get {
            // Focus words are folded the same way rows are, so raw editor text matches.
            var focusFolds = _focus.Select(LearnWordRules.Fold).ToHashSet(System.StringComparer.Ordinal);
            // OrderByDescending is stable, so focused rows move to the front and both groups keep
            // their prior order.
            var prioritized = Rows.OrderByDescending(r => focusFolds.Contains(r.Fold));
            return ShowsAll ? prioritized.ToArray() : prioritized.Take(Cap).ToArray();
          }
        }

        /// <summary>
        /// The more link's count, which goes once it has nothing left to say.
        /// </summary>
        public int HiddenCount => Math.Max(0, Rows.Count - Cap);

        /// <summary>Call when the script changes, so a banner cannot carry over onto another script.</summary>
        public void Reset() {
          // Invalidates any refresh still in flight, so its late result cannot land on the new
          // script.
          _generation++;
          _script = null;
          Rows    = Array.Empty<LearnWordRow>();
          Ready   = false;

          DismissedForNow = false;
          Error = "";
          NotifyRows();
        }

        /// <remarks>
        /// No-op unless this is still the visible script and the caller says the banner can
        /// be shown: every await below can outlive either.
        /// </remarks>
        public async Task RefreshAsync(string content, string title, Func<bool> allowed) {
          // Claiming a new number here makes every older refresh drop its result when it resumes.
          var generation = ++_generation;

          try {
            var script = await _service.LoadAsync(content, title, () => generation == _generation && allowed());

            // The load may finish after another refresh, a reset or the caller withdrawing
            // permission; any of these discards it.
            if (generation != _generation || !allowed()) return;

            // Rows are reused only when the token hash is unchanged, so typed feedback and saved
            // spellings survive a reload of the same text.
            var previous = _script?.TokensSha == script?.TokensSha
                ? Rows
                : Array.Empty<LearnWordRow>();

            _script = script;
            Ready   = script is not null;
            Error   = "";

            if (script is null) {
              Rows = Array.Empty<LearnWordRow>();
              NotifyRows();
              return;
            }

            var state      = _service.Scripts.State(script.TokensSha);
            var heard      = _service.Scripts.Aliases(script.TokensSha).Keys.ToHashSet();
            // Words the script's dictionary knows, words already heard, and words skipped for this
            // script are all left out.
            Rows = LearnWordRules.Unknown(script.Tokens, 0, heard, script.Dictionary.Contains)
                .Where(w => !state.Dismissed.Contains(w.Fold, StringComparer.Ordinal))
                // Same fold and same positions: the row already shown is kept.
                .Select(w => previous.FirstOrDefault(row => row.Fold == w.Fold
                                                          && row.Word.Indices.SequenceEqual(w.Indices))
                              ?? new LearnWordRow(w, _service.Lexicon.Status(w.Fold, script.ModelPin),
                                                  _service.Lexicon.TopSpellings(w.Fold)))
                .ToArray();

            NotifyRows();

            if (_trouble is null) return;

            var hash = ContentHash.Of(content);
            var wordCount = script.Tokens.Count;
            // The rows are captured before the await so the ranking reorders exactly the set that
            // was just built.
            var rows = Rows;
            // The trouble ranking runs off the calling thread; its cancel check stops it once a
            // newer refresh or reset starts.
            var signals = await Task.Run(() => TroubleWordRanker.Rank(
                                                   _trouble.Readings(new HashSet<string> { hash }, wordCount,
                                                                     () => generation != _generation),
                                                   wordCount, 8));

            // Checked again because the ranking await can outlive this script or the permission to
            // show the banner.
            if (generation != _generation || !allowed()) return;

            Rows = OrderByTrouble(rows, signals);
            NotifyRows();
          }
          catch (Exception ex) when (ex is EngineException or InvalidOperationException
                                          or IOException or UnauthorizedAccessException
                                          or ArgumentException) {
            // A stale refresh fails quietly so it cannot clear the banner of the script now shown.
            if (generation != _generation) return;

            Ready = false;
            Error = "RALVALIA isn’t ready to listen yet";
            Rows  = Array.Empty<LearnWordRow>();
            NotifyRows();
          }
        }

        /// <summary>
        /// Pulls the matching rows to the front of the queue and shows the banner again.
        /// </summary>
        /// <remarks>The folds are normalized here, so the editor can pass the raw text.</remarks>
        public void Focus(IReadOnlyList<string> words) {
          // Null clears the focus rather than failing.
          _focus = words ?? Array.Empty<string>();
          DismissedForNow = false;
          NotifyRows();
        }

        public void Later() {
          DismissedForNow = true;
          NotifyRows();
        }

        public void More() {
          ShowsAll = !ShowsAll;
          NotifyRows();
        }

        /// <remarks>
        /// What the banner shows when it is not showing everything, so the first twelve
        /// are the ones RALVALIA was heard stumbling on rather than whichever came first in
        /// the script.
        /// <para/>
        /// Stable for equal ranks, so remembering nothing leaves the order as it is.
        /// </remarks>
        internal static IReadOnlyList<LearnWordRow> OrderByTrouble(IReadOnlyList<LearnWordRow> rows,
                                                                   IReadOnlyList<TroubleSignal> signals) {
          // No signals means the order is kept as it is, without a copy.
          if (signals.Count == 0) return rows;

          var rank = new Dictionary<int, int>();
          // A signal's rank is its position in the list, so earlier signals count as worse
          // trouble.
          for (var i = 0; i < signals.Count; i++) rank[signals[i].Index] = i;

          static int Rank(IReadOnlyDictionary<int, int> r, LearnWordRow row) {
            var best = int.MaxValue;
            // A word at several positions takes its best rank; one never mentioned gets
            // int.MaxValue and sorts after every ranked word.
            foreach (var at in row.Word.Indices) if (r.TryGetValue(at, out var i) && i < best) best = i;
            return best;
          }

          return rows.OrderBy(row => Rank(rank, row)).ToArray();
        }

        /// <summary>
        /// Saves what's typed as the word's spellings.
        /// </summary>
        public bool Type(LearnWordRow row, string field) => Save(row, LearnWordRules.TypedSpellings(field), "typed");

        /// <remarks>
        /// Saves the prefilled spellings as they are.
        /// </remarks>
        public bool Keep(LearnWordRow row) => Save(row, row.Prefilled, source: "learned");

        private bool Save(LearnWordRow row, IReadOnlyList<string> spellings, string source) {
          // Rows from an older script or a not-ready banner are refused, as is an empty spelling
          // list, so nothing is saved against the wrong script.
          if (_script is null || !Ready || !Rows.Contains(row) || spellings.Count == 0) return false;

          try {
            _service.Save(_script, row.Word, spellings, source,
                     fold => Rows.FirstOrDefault(r => r.Fold == fold)?.SavedSpellings is { Count: > 0 } seen
                         ? seen[0] : null);

            // Saved spellings are merged into the row only after the service call returns, so a
            // failed save leaves the row's state alone.
            row.SavedSpellings = LearnWordRules.Merge(row.SavedSpellings, spellings);
            row.Status         = _service.Lexicon.Status(row.Fold, _script.ModelPin);
            row.Feedback       = row.SavedSpellings.Count == 1 ? "Saved" : $"Saved ({row.SavedSpellings.Count} spellings)";
            NotifyRows();
            return true;
          }
          catch (Exception ex) when (ex is EngineException or InvalidOperationException
                                          or IOException or UnauthorizedAccessException
                                          or ArgumentException) {
            row.Feedback = "RALVALIA couldn’t save this spelling.";
            return false;
          }
        }

        public void Skip(LearnWordRow row) {
          if (_script is null || !Rows.Contains(row)) return;

          try {
            _service.Scripts.Skip(_script.TokensSha, row.Fold);
            // The row leaves the banner only after the skip is stored, so a failed write keeps it
            // visible.
            Rows = Rows.Where(r => r != row).ToArray();
            NotifyRows();
          }
          catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
            row.Feedback = "RALVALIA couldn’t save this spelling.";
          }
        }

        /// <remarks>
        /// Visibility carries no other property, so the view's bindings are told they may
        /// have changed.
        /// </remarks>
        private void NotifyRows() {
          OnPropertyChanged(nameof(BannerVisible));
          OnPropertyChanged(nameof(BannerTitle));
          OnPropertyChanged(nameof(VisibleRows));
          OnPropertyChanged(nameof(HiddenCount));
        }
    }
}
