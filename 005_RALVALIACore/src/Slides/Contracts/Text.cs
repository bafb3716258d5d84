/*
 * Plain data records carrying a slide text box's state, a request to change it and that change's
 * result, plus shapes for exporting elements as a picture. They hold no logic; property
 * initializers give new instances non-null values except where noted.
 */
using System.Collections.Generic;

namespace RALVALIA.Core.Slides.Contracts;

/// <summary>
/// Record equality compares Runs, Paragraphs and ListLevels by list reference, so two models
/// holding equal contents in separate lists are not equal.
/// </summary>
public sealed record TextModel
{
    public string Id { get; set; } = "";
    public int SlideIndex { get; set; }
    public long Revision { get; set; }
    public RectValue Frame { get; set; } = new();
    public string Text { get; set; } = "";
    public string Alignment { get; set; } = "left";
    public string VerticalAlignment { get; set; } = "top";
    public List<EditTextRun> Runs { get; set; } = new();
    public List<TextParagraphModel> Paragraphs { get; set; } = new();
    public TextLayoutModel Layout { get; set; } = new();
    public string ListStyle { get; set; } = "none";
    /// <summary>
    /// Unlike the other lists, ListLevels and PlaceholderRole have no initializer and stay null
    /// until set.
    /// </summary>
    public List<int> ListLevels { get; set; }
    public string PlaceholderRole { get; set; }
    public bool Editable { get; set; } = true;
    public EditTextRun TypingRun { get; set; } = new();
    public ThemeDefaults Theme { get; set; } = new();
}
public sealed record ThemeDefaults
{
    public string FontFamily { get; set; } = "";
    public ColorValue Foreground { get; set; } = new();
    public ColorValue Background { get; set; } = new();
    public ColorValue Accent { get; set; } = new();
    public string Look { get; set; }
}
public sealed record SetTextModelRequest
{
    /// <summary>
    /// Only Id has a default; every other property here starts null.
    /// </summary>
    public string Id { get; set; } = "";
    public string Text { get; set; }
    public List<EditTextRun> Runs { get; set; }
    public string Alignment { get; set; }
    public string VerticalAlignment { get; set; }
    public string ListStyle { get; set; }
    public List<int> ListLevels { get; set; }
    public string ActionName { get; set; }
}
public sealed record SetTextModelResult
{
    public EditResult Edit { get; set; } = new();
    public TextModel Model { get; set; } = new();
}
public sealed record ClipExportRequest
{
    /// <summary>
    /// ElementIds starts null.
    /// </summary>
    public List<string> ElementIds { get; set; }
}
public sealed record PictureExport
{
    public RectValue Bounds { get; set; } = new();
    public DisplayList List { get; set; } = new();
}
