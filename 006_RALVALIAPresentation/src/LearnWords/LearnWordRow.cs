using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using RALVALIA.Core.LearnWords;

namespace RALVALIA.Presentation.LearnWords {
  /// <summary>
  /// A single "teach me this" row: one unknown word plus what RALVALIA heard for it and any
  /// spellings already saved.
  /// </summary>
  public sealed partial class LearnWordRow : ObservableObject {
    /// <summary>
    /// Starts empty and is replaced, never edited in place, by the view model's merge after each
    /// successful save.
    /// </summary>
    public IReadOnlyList<string> SavedSpellings { get; set; } = System.Array.Empty<string>();

    [ObservableProperty]
    private string feedback;

    [ObservableProperty]
    private LearnedWordStatus status;

    public LearnWordRow(UnknownWord word, LearnedWordStatus status, IReadOnlyList<string> prefilled) {
      Word = word;
      this.Status = status;
      Prefilled = prefilled;
      // Feedback starts as the heard spellings joined with " · ", for example "RALVALIA heard: “kwin ·
      // quinn”"; with nothing heard it is empty.
      Feedback = prefilled.Count > 0 ? $"RALVALIA heard: “{string.Join(" · ", prefilled)}”" : "";
    }

    public UnknownWord Word { get; }

    public string Fold => Word.Fold;

    public string Text => Word.Word;

    public IReadOnlyList<string> Prefilled { get; }

    /// <summary>
    /// Any other status, including a fresh word, shows no label.
    /// </summary>
    public string StatusText => Status switch {
      LearnedWordStatus.Learned     => "learned",
      LearnedWordStatus.Reteach     => "re-teach",
      LearnedWordStatus.Variable => "varies",
      _                              => "",
    };
  }
}
