using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using RALVALIA.Core.Pace;
using Windows.System;

namespace RALVALIA.App.Editor;

/// <summary>
/// The pace-target row — a label, the single mm:ss field, a live preview of it
/// and Save / Clear.
///
/// The target lives in PaceController.Store, per script. A value that will not
/// parse is kept and shown rather than discarded (see PaceTargetText).
/// </summary>
public sealed partial class PaceTargetPanel : UserControl
{
    private Guid _scriptId;
    private PaceController _pace;
    private Func<bool> _editorLocked = () => false;
    private bool _invalid;
    private bool _writing;

    public PaceTargetPanel()
    {
        InitializeComponent();
        TitleBlock.Text = "Target length";
        HelpBlock.Text =
            "How long the talk should take (minutes:seconds). On the Prompter, " +
            "RALVALIA shows, as a range, when you are running ahead of or behind " +
            "that time, e.g. “+25–40 s ahead”. Pauses count. Leave it empty to " +
            "turn it off.";
        TargetBox.PlaceholderText = "mm:ss";
        AutomationProperties.SetName(TargetBox, "Target length");
        SaveButton.Content = "Save";
        ClearButton.Content = "Clear";
        InvalidBlock.Text = "Enter minutes:seconds, e.g. 7:30 (up to 4 hours).";
        LockedBlock.Text = "The target can't change while a take runs.";
    }

    /// <summary>Raised after the target is saved, so the Prompter can be told.</summary>
    public event Action Saved;

    /// <summary>Shows <paramref name="scriptId"/>'s target ("" when there is none).</summary>
    public void Bind(Guid scriptId, PaceController pace, Func<bool> editorLocked)
    {
        _scriptId = scriptId;
        _pace = pace;
        _editorLocked = editorLocked;
        _invalid = false;
        double? target = pace.Store.Target(scriptId);
        Write(target is { } seconds ? PaceTargetText.Format(seconds) : "");
        Refresh();
    }

    /// <summary>Re-reads the lock.</summary>
    public void Refresh()
    {
        // Save, Clear and the box lock together, and LockedRow tells why they are disabled.
        bool locked = IsLocked;
        TargetBox.IsEnabled = !locked;
        SaveButton.IsEnabled = !locked;
        ClearButton.IsEnabled = !locked;
        LockedRow.Visibility = locked ? Visibility.Visible : Visibility.Collapsed;
        InvalidRow.Visibility = _invalid ? Visibility.Visible : Visibility.Collapsed;
        // The preview follows the box text as typed, not the stored target, and hides whenever it
        // does not parse.
        if (PaceTargetText.Parse(PaceTargetText.TrimSpaces(TargetBox.Text))
            is { } seconds)
        {
            PreviewBlock.Text = PaceCopy.Preview(seconds);
            PreviewBlock.Visibility = Visibility.Visible;
        }
        else PreviewBlock.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// With no controller bound the row counts as locked, so nothing can be saved before Bind.
    /// </summary>
    private bool IsLocked => _pace is null || _pace.IsTargetLocked || _editorLocked();

    private void Save()
    {
        // Rechecked here because Enter in the box reaches Save without going through the buttons'
        // enabled state.
        if (_pace is null || IsLocked) return;
        string text = PaceTargetText.TrimSpaces(TargetBox.Text);

        // An empty box, after trimming, clears the target rather than being flagged as invalid.
        if (text.Length == 0)
        {
            _pace.Store.SetTarget(null, _scriptId);
            _invalid = false;
            Refresh();
            Saved?.Invoke();
            return;
        }
        if (PaceTargetText.Parse(text) is not { } seconds)
        {
            // Kept in the box, flagged rather than dropped — the writer is
            // mid-typing and needs to see no change was made.
            _invalid = true;
            Refresh();
            return;
        }

        _pace.Store.SetTarget(seconds, _scriptId);
        // The box is rewritten in the canonical Format text of what was stored, replacing what was
        // typed.
        Write(PaceTargetText.Format(seconds));
        _invalid = false;
        Refresh();
        Saved?.Invoke();
    }

    private void Write(string text)
    {
        // The flag stops OnBoxTextChanged from refreshing mid-write; callers refresh once
        // afterwards.
        _writing = true;
        TargetBox.Text = text;
        _writing = false;
    }

    private void OnSaveClick(object sender, RoutedEventArgs e) => Save();

    private void OnClearClick(object sender, RoutedEventArgs e)
    {
        if (IsLocked) return;
        // The box is emptied first so Save takes its empty-text path, clearing the store and
        // raising Saved.
        Write("");
        Save();
    }

    private void OnBoxKeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key != VirtualKey.Enter) return;
        // Enter is handled so the TextBox does nothing further with it.
        e.Handled = true;
        Save();
    }

    private void OnBoxTextChanged(object sender, TextChangedEventArgs e)
    {
        if (!_writing) Refresh();
    }
}
