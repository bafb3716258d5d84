using System;
using System.Collections.Generic;
using RALVALIA.Engine;

namespace RALVALIA.Core.Slides.Contracts;

/// <summary>The declarative live motion currently assigned to a visual element.</summary>
public sealed record LiveEffectPresentation
{
    /// <summary>
    /// Parameter names match the property names so positional-style construction and the
    /// Deconstruct overload read like a positional record; the other properties are set only
    /// through object initializers.
    /// </summary>
    public LiveEffectPresentation(string EffectId, string ElementId, LiveEffectKind Kind)
    {
        // No argument is checked, so null identifiers are stored as given and callers must supply
        // non-null values.
        this.EffectId = EffectId;
        this.ElementId = ElementId;
        this.Kind = Kind;
    }

    /// <summary>Stable per-slide effect identifier.</summary>
    public string EffectId { get; init; }

    /// <summary>Identifier of the visual element that the effect primarily renders on.</summary>
    public string ElementId { get; init; }

    /// <summary>Built-in parameterised effect to evaluate.</summary>
    public LiveEffectKind Kind { get; init; }

    /// <summary>Lifecycle state of the effect. Defaults to <see cref="LiveRevealState.Current"/>.</summary>
    public LiveRevealState State { get; init; } = LiveRevealState.Current;

    /// <summary>When true, the effect is settled at its final value.</summary>
    public bool IsStatic { get; init; }

    /// <summary>The precise DrawingML paragraph the effect primarily targets.</summary>
    public int? ParagraphIndex { get; init; }

    /// <summary>The authored fallback rectangle for region-style effects.</summary>
    public RectValue Region { get; init; }

    /// <summary>Shape style used by callout effects.</summary>
    public string CalloutStyle { get; init; } = "circle";

    /// <summary>One-way effect duration in seconds.</summary>
    public double DurationSeconds { get; init; } = 0.3;

    /// <summary>Seconds to hold once the effect has settled.</summary>
    public double HoldSeconds { get; init; } = 1.0;

    /// <summary>Multiplier used by emphasis effects.</summary>
    public double Scale { get; init; } = 1.5;

    /// <summary>Numeric value at the start of the effect.</summary>
    public double FromValue { get; init; }

    /// <summary>Numeric value at the end of the effect.</summary>
    public double ToValue { get; init; }

    /// <summary>Optional numeric format, such as <c>0</c> or <c>0.#</c>.</summary>
    public string? NumberFormat { get; init; }

    /// <summary>Static prefix around numeric or summary text.</summary>
    public string TextPrefix { get; init; } = "";

    /// <summary>Static suffix around numeric or summary text.</summary>
    public string TextSuffix { get; init; } = "";

    /// <summary>Chart indices targeted by chart effects.</summary>
    public IReadOnlyList<int> ChartIndices { get; init; } = Array.Empty<int>();

    /// <summary>Runtime start timestamp supplied by the playback engine.</summary>
    public DateTimeOffset StartedAt { get; init; } = DateTimeOffset.UnixEpoch;

    /// <summary>
    /// Yields only the three constructor values, so a positional pattern or deconstruction never
    /// sees State, timing or numeric settings; compare records with equality when those matter.
    /// </summary>
    public void Deconstruct(out string EffectId, out string ElementId, out LiveEffectKind Kind)
    {
        EffectId = this.EffectId;
        ElementId = this.ElementId;
        Kind = this.Kind;
    }
}
