/*
 * Holds one deck edit as a mutable record: the Op string plus many optional payload fields. Every
 * payload field is nullable, so a field that is not set stays null rather than reading as 0, false
 * or empty.
 */
using System.Text.Json.Nodes;

namespace RALVALIA.Core.Slides.Contracts;

/// <summary>
/// One operation applied to a deck. The string <see cref="Op"/> names the edit; the payload
/// fields are a union (only the fields a given <c>op</c> uses are set).
/// </summary>
public sealed record EditCommand {
  /// <summary>
  /// Op defaults to the empty string rather than null, so reading it never gives null even when no
  /// op was set.
  /// </summary>
  public string Op { get; set; } = "";
  public string? SlideId { get; set; }
  /// <summary>
  /// A missing position reads as null, which keeps it distinct from index 0.
  /// </summary>
  public int? Index { get; set; }
  public int? AfterIndex { get; set; }
  public int? To { get; set; }
  public bool? Hidden { get; set; }
  public string? Text { get; set; }
  public ColorValue? Color { get; set; }
  public int? Offset { get; set; }
  public int? Start { get; set; }
  public int? Length { get; set; }
  public string? As { get; set; }
  public string? TargetSlideId { get; set; }
  public double? Minutes { get; set; }
  public string? Look { get; set; }
  public int? Field { get; set; }
  public int? ThemeIndex { get; set; }
  public string? Name { get; set; }
  public string? LayoutId { get; set; }
  public string? MasterId { get; set; }
  /// <summary>
  /// Record equality compares lists and dictionaries by reference, so two commands holding equal
  /// but separate Ids lists are not equal.
  /// </summary>
  public List<string>? Ids { get; set; }
  public bool? Extending { get; set; }
  public string? Id { get; set; }
  public string? AssetId { get; set; }
  public bool? Poster { get; set; }
  public string? Preset { get; set; }
  public int? Rows { get; set; }
  public int? Columns { get; set; }
  public double? Dx { get; set; }
  public double? Dy { get; set; }
  public string? Alignment { get; set; }
  public string? Axis { get; set; }
  public string? Order { get; set; }
  public Dictionary<string, RectValue>? Frames { get; set; }
  public List<EditTextRun>? Runs { get; set; }
  public ElementPatch? Patch { get; set; }
  public string? Kind { get; set; }
  public string? Title { get; set; }
  public List<string>? Choices { get; set; }
  public bool? Approved { get; set; }
  public string? ImageAssetId { get; set; }
  public int? Caret { get; set; }
  // Timing, transitions and builds.
  public double? Seconds { get; set; }
  public string? TransitionKind { get; set; }
  public double? TransitionDuration { get; set; }
  public double? AdvanceAfter { get; set; }
  public bool? Advance { get; set; }
  public List<BuildValue>? Builds { get; set; }

  // Table row/column operations.
  public int? Row { get; set; }
  public int? Column { get; set; }
}
