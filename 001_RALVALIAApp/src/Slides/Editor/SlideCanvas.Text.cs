/*
 * Overlays an editable rich-text box on a slide text element and keeps the element's runs in step
 * with what is typed. BeginInlineTextAsync first finishes any active edit, selects the element and
 * opens a canvas text session, then adds the editor. Its Loaded event leads to
 * InitializeInlineEditor and LoadInlineText, which rebuild the document from the run list.
 * TextChanged flows through SynchronizeInlineText into StageInlineText. Escape, Ctrl+Enter or
 * losing focus calls FinishInlineTextAsync, which commits the session and then DetachInlineEditor
 * clears all inline state. _inlineRuns and _inlineWords hold the current text, _loadingInline
 * blocks feedback from programmatic loads, and _inlineGeneration makes earlier begins give up.
 */
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using RALVALIA.Core.Slides.Contracts;
using RALVALIA.Presentation.Slides;
using Windows.System;
using Windows.UI.ViewManagement;

namespace RALVALIA.App.Slides.Editor;

public sealed partial class SlideCanvas
{
    /// <summary>
    /// Asking to edit the element already open only refocuses the editor. Otherwise the previous
    /// edit must finish successfully before a new one starts. The generation taken below lets a
    /// later begin or a detach, both of which increment it, make this call give up after its
    /// awaits.
    /// </summary>
    private async Task BeginInlineTextAsync(string id, bool selectAll = false, bool reveal = false)
    {
        if (_inlineModel?.Id == id)
        {
            _inlineEditor?.Focus(FocusState.Programmatic);
            return;
        }
        if (_viewModel is not { DisplayList: { } display } origin) return;
        if (!await FinishInlineTextAsync())
        {
            return;
        }
        // With no view lifetime an already-cancelled token is used, so the awaited view-model
        // calls see cancellation.
        var token = _viewLifetime?.Token ?? new CancellationToken(true);
        long generation = ++_inlineGeneration;
        // The element is selected only when it is not already selected. If that edit fails, no
        // session is opened.
        bool needsSelection = !origin.SelectedElementIds.Contains(id, StringComparer.Ordinal);
        if (needsSelection && !await origin.ApplyCanvasEditAsync(display.SlideId, new EditCommand
        {
            Op = "element.select",
            Ids = [id]
        }, token))
        {
            return;
        }
        var session = await origin.BeginCanvasTextAsync(display.SlideId, id, token);
        // After the await, this call gives up if a newer begin or detach moved the generation, the
        // token was cancelled, or the canvas now shows another view model.
        if (session is null || generation != _inlineGeneration
            || token.IsCancellationRequested || !ReferenceEquals(origin, _viewModel))
        {
            return;
        }
        // The slide, the selection and the summary revision must still match what the session was
        // opened against. Otherwise no editor is created.
        if (origin.DisplayList?.SlideId != display.SlideId
            || !origin.SelectedElementIds.Contains(id, StringComparer.Ordinal)
            || origin.Summary.Revision != session.Revision)
        {
            return;
        }
        _inlineOrigin = origin;
        _inlineSession = session;
        var model = session.Model;
        _inlineModel = model;
        if (reveal)
        {
            RevealInlineBox(display, model.Frame);
        }
        // Each run is copied with a with-expression, so later replacement of entries in
        // _inlineRuns does not change the session model's list.
        _inlineRuns = [.. model.Runs.Select(run => run with { })];
        // When the model has no runs, the whole text is held in one run with the typing format, so
        // loading always has a run to style.
        if (_inlineRuns.Count == 0) _inlineRuns.Add(model.TypingRun with { Text = model.Text });
        _inlineWords = model.Text;

        var editor = new RichEditBox
        {
            MinWidth = 1, MinHeight = 1, Padding = new Thickness(0), BorderThickness = new Thickness(0),
            Background = new SolidColorBrush(Colors.Transparent), AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap, IsSpellCheckEnabled = false, IsTextPredictionEnabled = false
        };
        // These resources replace the template's background brushes, so the box stays transparent
        // when hovered or focused as well as at rest.
        editor.Resources["TextControlBackground"] = new SolidColorBrush(Colors.Transparent);
        editor.Resources["TextControlBackgroundPointerOver"] = new SolidColorBrush(Colors.Transparent);
        editor.Resources["TextControlBackgroundFocused"] = new SolidColorBrush(Colors.Transparent);
        AutomationProperties.SetName(editor, "Edit slide text");
        AutomationProperties.SetHelpText(editor, "Press F6 to move to the text format bar.");
        AutomationProperties.SetAutomationId(editor, "SlidesInlineTextEditor");
        ScrollViewer.SetHorizontalScrollBarVisibility(editor, ScrollBarVisibility.Disabled);
        ScrollViewer.SetVerticalScrollBarVisibility(editor, ScrollBarVisibility.Auto);
        editor.Loaded += OnInlineLoaded;
        editor.TextChanged += OnInlineTextChanged;
        editor.LostFocus += OnInlineLostFocus;
        _inlineEditor = editor;
        _inlineNativeReady = false;
        _inlineSelectAll = selectAll;
        // The scale is remembered here because PositionInlineEditor compares against it to decide
        // when font sizes must be rebuilt.
        _inlineScale = RenderedSurface.SlideScale;
        // The toolbar is shown at once but stays disabled until InitializeInlineEditor has filled
        // the document.
        InlineToolbar.IsEnabled = false;
        InlineToolbar.Visibility = Visibility.Visible;
        InlineLayer.Children.Add(editor);
        FitAndUpdateNow();
        // If the box is already loaded, it is initialized now. A later Loaded call is harmless
        // because the guard in InitializeInlineEditor returns once _inlineNativeReady is set.
        if (editor.IsLoaded) InitializeInlineEditor(editor);
    }

    private void RevealInlineBox(DisplayList list, RectValue frame)
    {
        // The zoom layout works out a scroll origin that brings the frame into view with a 24-unit
        // margin. A null result leaves the scroll position alone.
        var origin = CurrentZoomLayout(list).ScrollOriginRevealing(
            frame, (CanvasScroller.HorizontalOffset, CanvasScroller.VerticalOffset), margin: 24);
        if (origin is null) return;
        CanvasScroller.ChangeView(origin.Value.X, origin.Value.Y, zoomFactor: null, disableAnimation: true);
    }

    private void OnInlineLoaded(object sender, RoutedEventArgs args)
    {
        if (sender is RichEditBox editor)
        {
            InitializeInlineEditor(editor);
        }
    }

    private void InitializeInlineEditor(RichEditBox editor)
    {
        // Nothing happens when the editor has been replaced, was already initialized, or is not in
        // the tree yet.
        if (!ReferenceEquals(_inlineEditor, editor) || _inlineNativeReady || !editor.IsLoaded)
        {
            return;
        }
        // The template is applied and laid out before the document is written.
        editor.ApplyTemplate();
        editor.UpdateLayout();
        // The control keeps no undo history of its own. Its text is rewritten as a whole each time
        // LoadInlineText runs.
        editor.Document.UndoLimit = 0;
        // Select-all covers the whole text. Otherwise the caret is placed at position 0.
        LoadInlineText(0, _inlineSelectAll ? _inlineWords.Length : 0);
        _inlineNativeReady = true;
        InlineToolbar.IsEnabled = !editor.IsReadOnly;
        if (!editor.IsReadOnly)
        {
            editor.Focus(FocusState.Programmatic);
        }
    }

    private void PositionInlineEditor(double scale)
    {
        if (_inlineEditor is not { } editor || _inlineModel is not { } model) return;
        // Font sizes are baked in at the current scale. After a zoom change the document is
        // reloaded with the same selection, but only once it has been initialized.
        if (Math.Abs(_inlineScale - scale) > 0.0001)
        {
            int start = editor.Document.Selection.StartPosition, end = editor.Document.Selection.EndPosition;
            _inlineScale = scale;
            if (_inlineNativeReady) LoadInlineText(start, end);
        }
        // Frame coordinates are multiplied by the scale; for example, X 100 at scale 0.5 places
        // the box at 50. Width and height are kept at 1 or more.
        Canvas.SetLeft(editor, model.Frame.X * scale);
        Canvas.SetTop(editor, model.Frame.Y * scale);
        editor.Width = Math.Max(1, model.Frame.Width * scale);
        editor.Height = Math.Max(1, model.Frame.Height * scale);
        // The rotation comes from the display-list element whose SourceId matches, applied about
        // the box centre. It is 0 when no element matches.
        double angle = _viewModel?.DisplayList?.Elements.FirstOrDefault(element => element.SourceId == model.Id)?.Rotation ?? 0;
        editor.RenderTransform = new RotateTransform
        {
            Angle = angle, CenterX = editor.Width / 2, CenterY = editor.Height / 2
        };
    }

    private void RefreshInlineAppearance()
    {
        // Typed text is synchronized before reloading, so restyling does not discard edits that
        // have not yet been read back.
        if (_loadingInline || !_inlineNativeReady || _inlineEditor is not { } editor) return;
        int start = editor.Document.Selection.StartPosition, end = editor.Document.Selection.EndPosition;
        SynchronizeInlineText();
        LoadInlineText(start, end);
    }

    private void LoadInlineText(int start, int end)
    {
        if (_inlineEditor is not { IsLoaded: true } editor || _inlineModel is not { } model) return;
        // The flag stops SynchronizeInlineText and the lost-focus handler from reacting to the
        // events that SetText and formatting raise.
        _loadingInline = true;
        try
        {
            ResetInlineFormattingBaseline();
            // Runs are laid end to end by their Text lengths; runs "Hi" and " there" style ranges
            // 0–2 and 2–8.
            editor.Document.SetText(TextSetOptions.None, SlidesRichEditText.ToEditor(_inlineWords));
            int position = 0;
            foreach (var run in _inlineRuns)
            {
                var range = editor.Document.GetRange(position, position + run.Text.Length);
                ApplyInlineRun(range, run, model);
                RememberInlineFormatting(range, run);
                position += run.Text.Length;
            }
            // The character just past the text takes the last run's format, or the typing format
            // when there are no runs, so typing at the end continues that style.
            var trailing = _inlineRuns.LastOrDefault() ?? model.TypingRun;
            var trailingRange = editor.Document.GetRange(position, position + 1);
            ApplyInlineRun(trailingRange, trailing, model);
            RememberInlineFormatting(trailingRange, trailing);
            // One alignment covers the whole text. Values other than center, right or justify
            // become left.
            var paragraph = editor.Document.GetRange(0, _inlineWords.Length).ParagraphFormat;
            paragraph.Alignment = model.Alignment switch
            {
                "center" => ParagraphAlignment.Center,
                "right" => ParagraphAlignment.Right,
                "justify" => ParagraphAlignment.Justify,
                _ => ParagraphAlignment.Left
            };
            // The selection is clamped to the text; with 10 characters, a start of 12 becomes 10.
            editor.Document.Selection.SetRange(
                Math.Clamp(start, 0, _inlineWords.Length),
                Math.Clamp(end, 0, _inlineWords.Length));
            // For a bare caret, the selection is given the format of the run under it, so the next
            // typed characters inherit that format.
            if (start == end)
            {
                var inheritedRun = InlineRunAt(Math.Clamp(start, 0, _inlineWords.Length)) ?? model.TypingRun;
                ApplyInlineRun(editor.Document.Selection, inheritedRun, model);
                RememberInlineFormatting(editor.Document.Selection, inheritedRun);
            }
        }
        finally
        {
            _loadingInline = false;
        }
        RefreshInlineTypography();
    }

    private void RefreshInlineTypography()
    {
        if (_inlineModel is not { } model) return;
        // The toolbar reflects the first run, not the run at the caret, with size 32 as the
        // default.
        var run = _inlineRuns.FirstOrDefault() ?? model.TypingRun;
        InlineFont.Text = run.FontFamily ?? model.Theme.FontFamily;
        InlineSize.Text = (run.FontSize ?? 32).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        var color = run.Color ?? model.Theme.Foreground;
        // An alpha byte is added only below full opacity; opacity 0.5 gives 127.5, which rounds to
        // 128 and is appended as "80".
        InlineColorText.Text = "#" + color.Hex + (color.Opacity < 1
            ? ((byte)Math.Round(Math.Clamp(color.Opacity, 0, 1) * 255))
                .ToString("X2", System.Globalization.CultureInfo.InvariantCulture)
            : "");
        InlineLink.Text = run.Hyperlink ?? "";
    }

    /// <summary>
    /// Returns the first run whose cumulative end lies beyond the position; with run lengths 2 and
    /// 6, position 2 falls in the second run. Positions at or past the end give the last run, and
    /// null is returned when there are no runs.
    /// </summary>
    private EditTextRun? InlineRunAt(int position)
    {
        int offset = 0;
        foreach (var run in _inlineRuns)
        {
            offset += run.Text.Length;
            if (position < offset) return run;
        }
        return _inlineRuns.LastOrDefault();
    }

    private void ApplyInlineRun(ITextRange range, EditTextRun run, TextModel model)
    {
        var format = range.CharacterFormat;
        format.Name = InlineDisplayFamily(run, model);
        // Size is the run size times the zoom times 0.75; 32 at scale 0.5 gives 12. The 0.01 floor
        // avoids a zero size.
        format.Size = (float)((run.FontSize ?? 32) * Math.Max(0.01, _inlineScale) * 0.75);
        format.Bold = run.Bold == true ? FormatEffect.On : FormatEffect.Off;
        format.Italic = run.Italic == true ? FormatEffect.On : FormatEffect.Off;
        format.Underline = run.Underline == true ? UnderlineType.Single : UnderlineType.None;
        if (run.FontWeight is { } weight)
        {
            // Weights of 1 or less are read as fractions of 1000, so 0.4 becomes 400. Bold raises
            // the weight to at least 700, and the result is clamped to 1–999.
            format.Weight = (int)Math.Clamp(
                Math.Max(weight * (weight <= 1 ? 1000 : 1), run.Bold == true ? 700 : 1), 1, 999);
        }
        format.Spacing = (float)((run.LetterSpacing ?? 0) * _inlineScale * 0.75);
        // The baseline shift is a fraction of the font size; 0.3 with size 32 at scale 1 gives 0.3
        // × 32 × 0.75 = 7.2.
        format.Position = (float)((run.BaselineShift ?? 0) * (run.FontSize ?? 32) * _inlineScale * 0.75);
        format.AllCaps = run.Capitalization == "allCaps" ? FormatEffect.On : FormatEffect.Off;
        format.SmallCaps = run.Capitalization == "smallCaps" ? FormatEffect.On : FormatEffect.Off;
        // In high-contrast mode the system foreground colour replaces the run colour.
        bool highContrast = new AccessibilitySettings().HighContrast;
        format.ForegroundColor = highContrast
            ? _colorSettings.GetColorValue(UIColorType.Foreground)
            : InlineColor(run.Color ?? model.Theme.Foreground);
        if (!string.IsNullOrEmpty(run.Hyperlink))
        {
            // Quote characters are removed from the URL and the result is wrapped in quotes.
            range.Link = "\"" + run.Hyperlink.Replace("\"", "", StringComparison.Ordinal) + "\"";
        }
    }

    private static string InlineDisplayFamily(EditTextRun run, TextModel model) =>
        RALVALIA.Slides.Rendering.SlideFontMap.Default.DisplayFamily(
            run.FontFamily ?? (model.Theme.FontFamily.Length > 0
                ? model.Theme.FontFamily : "Segoe UI"),
            run.FontSize ?? 32,
            run.Bold == true ? 700 : 400,
            run.Italic == true);

    private static Windows.UI.Color InlineColor(ColorValue color)
    {
        // Only six hex digits are accepted, so "#FF8000" at opacity 1 becomes A255 R255 G128 B0.
        // Any other form gives black.
        string h = color.Hex.TrimStart('#');
        if (h.Length == 6 && uint.TryParse(h,
            System.Globalization.NumberStyles.HexNumber,
            System.Globalization.CultureInfo.InvariantCulture, out uint rgb))
        {
            return Windows.UI.Color.FromArgb(
                (byte)Math.Round(Math.Clamp(color.Opacity, 0, 1) * 255),
                (byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);
        }
        return Microsoft.UI.Colors.Black;
    }

    private void OnInlineTextChanged(object sender, RoutedEventArgs args) => SynchronizeInlineText();

    private void SynchronizeInlineText()
    {
        if (_loadingInline || !_inlineNativeReady || _inlineEditor is not { } editor
            || _inlineModel is not { } model) return;
        // The story length counts a final paragraph mark, so the range stops one character short
        // of it.
        var range = editor.Document.GetRange(0, 0);
        range.SetRange(0, Math.Max(0, range.StoryLength - 1));
        range.GetText(TextGetOptions.None, out string editorText);
        string text = SlidesRichEditText.FromEditor(editorText);
        // The new text is fitted onto the existing runs, and the formatting the user applied in
        // the editor is read back. When neither text nor runs changed, nothing is staged.
        var nextRuns = SlidesRichTextDraft.ReplaceText(_inlineRuns, text, model.TypingRun);
        var updatedRuns = ReadInlineFormatting(nextRuns);
        if (text == _inlineWords && _inlineRuns.SequenceEqual(updatedRuns)) return;
        _inlineRuns = updatedRuns;
        _inlineWords = text;
        StageInlineText();
        RefreshInlineTypography();
    }

    private void StageInlineText()
    {
        // A table cell edit, when there is one, takes precedence over the text session.
        if (StageInlineTableText()) return;
        if (_inlineOrigin is not { } origin || _inlineSession is not { } session) return;
        origin.StageCanvasText(session, new SetTextModelRequest
        {
            Id = _inlineModel!.Id,
            Runs = _inlineRuns,
            ActionName = "Edit text"
        });
    }

    /// <summary>
    /// Nothing is checked while the view model is busy or still has a staged edit pending.
    /// Otherwise the editor is closed when the view model, slide, selection or revision no longer
    /// matches the session.
    /// </summary>
    private void ReconcileInlineEditor()
    {
        if (ReconcileInlineTable()) return;
        if (_inlineSession is not { } session || _inlineOrigin is not { } origin
            || origin.IsBusy || origin.HasPendingCanvasTextEdit(session)) return;
        if (!ReferenceEquals(origin, _viewModel)
            || origin.DisplayList?.SlideId != session.SlideId
            || !origin.SelectedElementIds.Contains(_inlineModel!.Id, StringComparer.Ordinal)
            || origin.Summary.Revision != session.Revision)
        {
            EndInlineAfterExternalChange(origin, session);
        }
    }

    /// <summary>
    /// The editor is detached before the first await, so it leaves the canvas immediately. The
    /// session is then finished without cancellation.
    /// </summary>
    private async void EndInlineAfterExternalChange(
        SlidesEditorViewModel origin, SlidesCanvasTextSession session)
    {
        DetachInlineEditor();
        await origin.FinishCanvasTextAsync(session, CancellationToken.None);
    }

    public Task<bool> FinishActiveTextAsync() => FinishInlineTextAsync();

    /// <summary>
    /// Callers that arrive during a finish share the running task. With no session, the result is
    /// true at once.
    /// </summary>
    private Task<bool> FinishInlineTextAsync()
    {
        if (_tableSnapshot is not null) return FinishInlineTableAsync();
        if (_finishingInline is not null) return _finishingInline;
        if (_inlineSession is not { } session || _inlineOrigin is not { } origin)
        {
            return Task.FromResult(true);
        }
        _finishingInline = FinishInlineCoreAsync(origin, session);
        return AwaitInlineFinishAsync(_finishingInline);
    }

    private async Task<bool> AwaitInlineFinishAsync(Task<bool> task)
    {
        try
        {
            return await task;
        }
        finally
        {
            // The field is cleared only if it still holds this task and not a newer finish.
            if (ReferenceEquals(task, _finishingInline)) _finishingInline = null;
        }
    }

    /// <summary>
    /// The editor is made read-only and the toolbar disabled while committing, so no keystrokes
    /// arrive mid-commit. The editor is detached only on success and only if the session was not
    /// replaced meanwhile.
    /// </summary>
    private async Task<bool> FinishInlineCoreAsync(
        SlidesEditorViewModel origin, SlidesCanvasTextSession session)
    {
        var editor = _inlineEditor;
        if (editor is not null) editor.IsReadOnly = true;
        InlineToolbar.IsEnabled = false;
        try
        {
            SynchronizeInlineText();
            StageInlineText();
            bool committed = await origin.FinishCanvasTextAsync(
                session, _viewLifetime?.Token ?? new CancellationToken(true));
            if (committed && ReferenceEquals(_inlineSession, session))
            {
                DetachInlineEditor();
            }
            return committed;
        }
        finally
        {
            // After a failed commit the editor becomes editable again, but only if the same
            // session and editor are still active.
            if (ReferenceEquals(_inlineSession, session)
                && ReferenceEquals(_inlineEditor, editor)
                && editor is not null)
            {
                editor.IsReadOnly = false;
            }
            InlineToolbar.IsEnabled = true;
        }
    }

    private void DetachInlineEditor()
    {
        DetachInlineTableState();
        // Incrementing the generation makes any begin still awaiting its calls give up.
        ++_inlineGeneration;
        if (_inlineEditor is { } editor)
        {
            _surfacePublication.EndPreview(editor);
            editor.Loaded -= OnInlineLoaded;
            editor.TextChanged -= OnInlineTextChanged;
            editor.LostFocus -= OnInlineLostFocus;
            InlineLayer.Children.Remove(editor);
        }
        _inlineEditor = null;
        _inlineSession = null;
        _inlineOrigin = null;
        _inlineModel = null;
        _inlineRuns = [];
        _inlineWords = "";
        _inlineNativeReady = false;
        _inlineSelectAll = false;
        ResetInlineFormattingBaseline();
        InlineToolbar.Visibility = Visibility.Collapsed;
        InlineFieldMessage.Visibility = Visibility.Collapsed;
        ApplyLocalCanvasPreview();
    }

    /// <summary>
    /// Moving focus into the toolbar, the table chrome, the editor itself or a menu keeps the edit
    /// open. Any other destination finishes the edit and refits the canvas.
    /// </summary>
    private async void OnInlineLostFocus(object sender, RoutedEventArgs args)
    {
        if (_loadingInline || !_inlineNativeReady || _inlineEditor is null) return;
        var focused = FocusManager.GetFocusedElement(XamlRoot) as DependencyObject;
        if (Controls.SlidesToolbarMenu.ContainsMenuElement(focused)) return;
        for (var ancestor = focused; ancestor is not null; ancestor = VisualTreeHelper.GetParent(ancestor))
        {
            if (ReferenceEquals(ancestor, InlineToolbar) || ReferenceEquals(ancestor, TableChrome)
                || ReferenceEquals(ancestor, _inlineEditor)
                || ancestor is MenuBarItem or MenuFlyoutItemBase) return;
        }
        if (await FinishInlineTextAsync()) FitAndUpdateNow();
    }

    /// <summary>
    /// True when the focused element is the editor or sits inside it.
    /// </summary>
    private bool InlineEditorOwnsKey()
    {
        if (_inlineEditor?.XamlRoot is not { } root) return false;
        for (var element = FocusManager.GetFocusedElement(root) as DependencyObject;
             element is not null; element = VisualTreeHelper.GetParent(element))
        {
            if (ReferenceEquals(element, _inlineEditor)) return true;
        }
        return false;
    }

    /// <summary>
    /// The order is region switch, then table keys, then finish keys, then format shortcuts.
    /// Handled is set before awaiting because this async void method returns to the event system at
    /// its first unfinished await.
    /// </summary>
    private async void HandleInlineKey(KeyRoutedEventArgs args)
    {
        if (SlidesCanvasShortcuts.SwitchesInlineRegion(
            (int)args.Key, Down(VirtualKey.Control), Down(VirtualKey.Menu)))
        {
            if (FocusInlineBar()) args.Handled = true;
        }
        else if (await HandleInlineTableKeyAsync(args))
        {
        }
        else if (args.Key == VirtualKey.Escape || (args.Key == VirtualKey.Enter && Down(VirtualKey.Control)))
        {
            args.Handled = true;
            if (await FinishInlineTextAsync())
            {
                Focus(FocusState.Programmatic);
                FitAndUpdateNow();
            }
        }
        else if (SlidesCanvasShortcuts.InlineFormatFor(
            (int)args.Key, Down(VirtualKey.Control), Down(VirtualKey.Menu)) is { } format)
        {
            args.Handled = true;
            ApplyInlineFormat(format);
        }
    }

    /// <summary>
    /// Succeeds only when the editor is initialized, the toolbar is enabled and the font box
    /// accepts focus. The font text is then selected.
    /// </summary>
    private bool FocusInlineBar()
    {
        if (!_inlineNativeReady || !InlineToolbar.IsEnabled
            || !InlineFont.Focus(FocusState.Keyboard)) return false;
        InlineFont.SelectAll();
        return true;
    }
}
