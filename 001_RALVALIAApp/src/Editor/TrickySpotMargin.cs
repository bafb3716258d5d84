/*
 * Draws a caution dot beside the script for each tricky spot whose text still matches, placed on
 * the line where the spot's first words begin. Attach wires the strip to the editor and the view
 * model. It redraws when the spot list changes, after each edit and when the box is resized. Show
 * selects a spot's text in the box.
 */
using System.ComponentModel;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using RALVALIA.Core.Library;
using RALVALIA.Presentation;

namespace RALVALIA.App.Editor;

/// <summary>
/// The strip beside the script that marks the lines where a tricky spot starts.
/// </summary>
public sealed class TrickySpotMargin : Canvas
{
    /// <summary>
    /// Dot diameter; the 12-wide strip centers it with 3 on each side.
    /// </summary>
    private const double Dot = 6;

    private MarkupRichEditBox? _box;
    private ScriptEditorViewModel? _viewModel;

    public TrickySpotMargin()
    {
        Width = 12;
    }

    public void Attach(MarkupRichEditBox box, ScriptEditorViewModel viewModel)
    {
        _box = box;
        _viewModel = viewModel;
        viewModel.PropertyChanged += OnViewModelChanged;
        box.TextEdited += _ => Redraw();
        box.SizeChanged += (_, _) => Redraw();
    }

    /// <summary>One dot at the line of each current spot's first words.</summary>
    public void Redraw()
    {
        // Cleared first, so a redraw without a box or view model leaves the strip empty.
        Children.Clear();
        if (_box is not { } box || _viewModel is not { } viewModel) return;
        var text = box.ScriptText;
        foreach (var spot in viewModel.TrickySpots)
        {
            // Spots that no longer match the text are skipped rather than drawn at a stale place.
            if (!spot.IsCurrent(text)) continue;
            var first = spot.FirstWords;
            // An empty range at the first words' start gives that line's rectangle; the dot is
            // centered on its height.
            box.Document.GetRange(first.Start, first.Start).GetRect(PointOptions.None, out var rect, out _);
            var dot = new Ellipse
            {
                Width = Dot,
                Height = Dot,
                Fill = (Brush)Application.Current.Resources["SystemFillColorCautionBrush"],
            };
            ToolTipService.SetToolTip(dot, TitleOf(spot.Kind));
            SetLeft(dot, (Width - Dot) / 2);
            SetTop(dot, rect.Y + (rect.Height - Dot) / 2);
            Children.Add(dot);
        }
    }

    public static string TitleOf(TrickySpotKind kind) => kind switch
    {
        TrickySpotKind.RepeatedOpening => "Same opening words",
        TrickySpotKind.QuoteOfLaterText => "Quotes a later line",
        TrickySpotKind.SimilarListItems => "Similar list items",
        _ => "Tricky spot",
    };

    /// <summary>Selects the spot: every place it covers, or only its first words to edit them.</summary>
    public static void Show(MarkupRichEditBox box, TrickySpot spot, bool both)
    {
        if (!spot.IsCurrent(box.ScriptText)) return;
        if (both)
        {
            // Spans from the earliest place's start to the latest place's end, so any text between
            // places is selected too.
            var start = spot.Places.Min(place => place.Start);
            var end = spot.Places.Max(place => place.End);
            box.SelectRange(new Utf16Range(start, end - start));
        }
        else
        {
            box.SelectRange(spot.FirstWords);
        }
    }

    private void OnViewModelChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(ScriptEditorViewModel.TrickySpots)) Redraw();
    }
}
