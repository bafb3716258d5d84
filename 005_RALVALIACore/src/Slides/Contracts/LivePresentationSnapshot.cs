using System;
using System.Collections.Generic;
using RALVALIA.Engine;

namespace RALVALIA.Core.Slides.Contracts;
/// <summary>
/// The scene-level presentation snapshot consumed by the active slide window.
/// </summary>
public sealed record LivePresentationSnapshot
{
    /// <summary>Target slide identifier.</summary>
    public string SlideId { get; init; } = "";

    /// <summary>Snapshot revision.</summary>
    public long Revision { get; init; }

    /// <summary>Per-element presentation state.</summary>
    public IReadOnlyList<LiveElementPresentation> Elements { get; init; } = Array.Empty<LiveElementPresentation>();

    /// <summary>Declarative effects active in this snapshot.</summary>
    public IReadOnlyList<LiveEffectPresentation> Effects { get; init; } = Array.Empty<LiveEffectPresentation>();

    /// <summary>When true, past items are dimmed.</summary>
    public bool FocusPastItems { get; init; }

    /// <summary>Opacity applied to past items when FocusPastItems is set.</summary>
    public double PastOpacity { get; init; } = 0.65;

    /// <summary>Optional dimming color used for focus.</summary>
    public ColorValue? FocusColor { get; init; }

    /// <summary>When true, active effects hold their settled state.</summary>
    public bool Frozen { get; init; }

    /// <summary>Runtime timestamp supplied by the playback engine.</summary>
    public DateTimeOffset ObservedAt { get; init; } = DateTimeOffset.UnixEpoch;
}
