/*
 * Immutable records describing annotation scene geometry: snap targets with optional measured
 * words and cell and row bounds, object bounds with rotation and opacity, and authored underlayers
 * that tie a region to element ids.
 */
using System.Collections.Generic;

namespace RALVALIA.Core.Slides.Annotation;

/// <summary>
/// Utf16Location and Utf16Length count UTF-16 code units, which matches .NET string indexing.
/// </summary>
public sealed record AnnotationMeasuredWord(
    AnnotationBounds Bounds,
    double Baseline,
    string Text,
    int Utf16Location,
    int Utf16Length,
    int ParagraphIndex = 0);

/// <summary>
/// Record equality compares these lists by reference, so two targets holding separate lists with
/// equal contents are not equal.
/// </summary>
public sealed record AnnotationSnapTarget(
    string ElementId,
    AnnotationBounds Bounds,
    double Rotation = 0,
    IReadOnlyList<AnnotationMeasuredWord>? Words = null,
    IReadOnlyList<AnnotationBounds>? CellBounds = null,
    IReadOnlyList<AnnotationBounds>? RowBounds = null,
    bool IsVisible = true);

public sealed record AnnotationObjectState(
    string ElementId,
    AnnotationBounds Bounds,
    double Rotation = 0,
    double Opacity = 1);

public sealed record AnnotationSceneGeometry(
    IReadOnlyList<AnnotationSnapTarget> Targets,
    IReadOnlyList<AnnotationObjectState> Objects);

public sealed record AnnotationAuthoredUnderlayer(
    string Id,
    AnnotationBounds Region,
    IReadOnlyList<string> ElementIds,
    string? Note = null,
    AnnotationUnderlayerMode Mode = AnnotationUnderlayerMode.Scratch);
