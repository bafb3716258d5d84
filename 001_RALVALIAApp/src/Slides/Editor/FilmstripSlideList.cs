/*
 * A ListView subclass exposes a read-only text summary to UI Automation through the Value pattern.
 * Setting PickedSummary runs a change callback that finds the list's automation peer and raises a
 * Value-changed event carrying the old and new strings. The peer reports PickedSummary as its
 * Value, so screen readers read the current summary.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Automation.Provider;
using Microsoft.UI.Xaml.Controls;

namespace RALVALIA.App.Slides.Editor;

/// <summary>
/// スライド一覧（<see cref="ListView"/>）にピック件数の <see cref="IValueProvider"/> を付けた派生。
/// </summary>
public sealed class FilmstripSlideList : ListView
{
    /// <summary>
    /// チェック付きスライドがあるときの読み上げ用規約文。
    /// </summary>
    public static readonly DependencyProperty PickedSummaryProperty =
        DependencyProperty.Register(
            nameof(PickedSummary),
            typeof(string),
            typeof(FilmstripSlideList),
            new PropertyMetadata(string.Empty, OnPickedSummaryChanged));

    /// <summary>
    /// チェック付きスライドがあるときの読み上げ用規約文。
    /// </summary>
    public string PickedSummary
    {
        // Yields an empty string instead of null when no string is stored, for example after null
        // was set.
        get => GetValue(PickedSummaryProperty) as string ?? "";
        set => SetValue(PickedSummaryProperty, value);
    }

    private static void OnPickedSummaryChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
    {
        if (sender is not FilmstripSlideList list)
            return;
        // If the list has no peer of this type, nothing is raised.
        if (FrameworkElementAutomationPeer.FromElement(list) is not FilmstripSlideListPeer peer)
            return;
        peer.RaiseValueChanged((string?)args.OldValue, (string?)args.NewValue);
    }

    protected override AutomationPeer OnCreateAutomationPeer() => new FilmstripSlideListPeer(this);

    /// <summary>
    /// Null before the template is applied or when the template has no part named "ScrollViewer".
    /// </summary>
    internal ScrollViewer? Scroller => GetTemplateChild("ScrollViewer") as ScrollViewer;

    private sealed class FilmstripSlideListPeer(FilmstripSlideList owner)
        : ListViewAutomationPeer(owner), IValueProvider
    {
        private readonly FilmstripSlideList _owner = owner;

        /// <summary>
        /// Matches SetValue below, which always throws.
        /// </summary>
        public bool IsReadOnly => true;

        public string Value => _owner.PickedSummary;

        // ReSharper disable once UnusedParameter.Local
        public void SetValue(string value) => throw new ElementNotEnabledException();

        protected override object? GetPatternCore(PatternInterface patternInterface)
        {
            // Value-pattern requests get this peer; every other pattern falls back to ListView's
            // peer.
            return patternInterface == PatternInterface.Value ? this : base.GetPatternCore(patternInterface);
        }

        public void RaiseValueChanged(string? oldValue, string? newValue)
        {
            RaisePropertyChangedEvent(ValuePatternIdentifiers.ValueProperty, oldValue, newValue);
        }
    }
}
