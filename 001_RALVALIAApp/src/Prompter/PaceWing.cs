using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using RALVALIA.Core.Pace;
using RALVALIA.Core.Prompter;
using RALVALIA.Core.Reading;

namespace RALVALIA.App.Prompter;

/// <summary>
/// The pace islands beside the stage: the pace cue while the controller has one, and the
/// remaining-time estimate while a target is armed (or the estimate wing is on).
/// </summary>
public sealed class PaceWing : UserControl
{
    private readonly Border _cueIsland = new() { CornerRadius = new CornerRadius(10), Padding = new Thickness(12, 6, 12, 6), Visibility = Visibility.Collapsed };
    private readonly Border _etaIsland = new() { CornerRadius = new CornerRadius(10), Padding = new Thickness(12, 6, 12, 6), Visibility = Visibility.Collapsed };
    private readonly TextBlock _cueText = new();
    private readonly TextBlock _etaText = new();
    private PaceController? _pace;
    private ReadingSession? _session;
    private IPaceEtaSource? _eta;
    private int _wordCount, _visibleWord;

    public PaceWing()
    {
        _cueIsland.Child = _cueText;
        _etaIsland.Child = _etaText;
        Content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { _cueIsland, _etaIsland } };
    }

    /// <summary>Whether the estimate island shows even without an armed target.</summary>
    public bool EtaWingOn { get; set; }

    /// <summary>While true, the cue island stays up even once the controller withdraws its cue.</summary>
    public bool HoldCardUp { get; set; }

    /// <summary>Whether pace cues are shown at all.</summary>
    public bool RemindersEnabled { get; set; } = true;

    public double BodyFontSize
    {
        get => _cueText.FontSize;
        set
        {
            _cueText.FontSize = value * 0.5;
            _etaText.FontSize = value * 0.5;
        }
    }

    internal StagePalette Palette
    {
        set
        {
            foreach (var island in new[] { _cueIsland, _etaIsland })
            {
                island.Background = new SolidColorBrush(value.Backdrop);
            }
            _cueText.Foreground = new SolidColorBrush(value.Accent);
            _etaText.Foreground = new SolidColorBrush(value.Text);
        }
    }

    /// <summary>The islands now shown, for hover placement and the window region.</summary>
    internal IEnumerable<FrameworkElement> Surfaces =>
        new FrameworkElement[] { _cueIsland, _etaIsland }.Where(island => island.Visibility == Visibility.Visible);

    internal void Attach(PaceController pace, ReadingSession session, IPaceEtaSource eta)
    {
        Detach();
        _pace = pace;
        _session = session;
        _eta = eta;
        pace.Changed += Refresh;
        session.WordsChanged += OnWordsChanged;
        Refresh();
    }

    internal void Detach()
    {
        if (_pace is { } pace) pace.Changed -= Refresh;
        if (_session is { } session) session.WordsChanged -= OnWordsChanged;
        _pace = null;
        _session = null;
        _eta = null;
        Refresh();
    }

    /// <summary>The talk phase moved on: the islands are decided again.</summary>
    internal void PhaseChanged() => Refresh();

    private void OnWordsChanged(int start, int end)
    {
        _visibleWord = end;
        _wordCount = _session?.Progress.WordCount ?? 0;
        Refresh();
    }

    private void Refresh()
    {
        if (_pace is not { } pace)
        {
            _cueIsland.Visibility = Visibility.Collapsed;
            _etaIsland.Visibility = Visibility.Collapsed;
            return;
        }
        if (pace.Cue is { } cue && RemindersEnabled)
        {
            _cueText.Text = PaceCueText.Text(cue);
            Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(_cueIsland, PaceCueText.SpokenText(cue));
            _cueIsland.Visibility = Visibility.Visible;
        }
        else if (!HoldCardUp)
        {
            _cueIsland.Visibility = Visibility.Collapsed;
        }
        var eta = _eta?.Current;
        var shows = PaceWingRules.EtaIslandShows(EtaWingOn, pace.TargetSeconds, pace.Phase, _wordCount, _visibleWord);
        _etaText.Text = shows ? PaceWingRules.EtaIslandText(eta, pace.TargetSeconds) : "";
        _etaIsland.Visibility = shows ? Visibility.Visible : Visibility.Collapsed;
    }
}
