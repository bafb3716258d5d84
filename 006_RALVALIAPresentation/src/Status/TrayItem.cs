namespace RALVALIA.Presentation.Status;

/// <summary>
/// One row of the status panel, as plain data.
/// </summary>
public readonly record struct TrayItem(
    TrayItemKind Kind,
    string Title = "",
    bool Enabled = true,
    bool Checked = false,
    string? Note = null);
