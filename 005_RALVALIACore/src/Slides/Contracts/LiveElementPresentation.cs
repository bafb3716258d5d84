using System;
using System.Collections.Generic;
using RALVALIA.Engine;

namespace RALVALIA.Core.Slides.Contracts;

/// <summary>Presentation state for one visual element or one static paragraph selection.</summary>
public sealed record LiveElementPresentation
{
    /// <summary>
    /// Only the identifier and state are required here; ItemId starts empty, CompanionElementIds
    /// starts as a shared empty array, and ChangedAt starts at the Unix epoch until the engine
    /// supplies a timestamp.
    /// </summary>
    public LiveElementPresentation(string ElementId, LiveRevealState State)
    {
        this.ElementId = ElementId;
        this.State = State;
    }

    /// <summary>Visual element identifier to render this snapshot against.</summary>
    public string ElementId { get; init; }

    /// <summary>Lifecycle state of the element.</summary>
    public LiveRevealState State { get; init; }

    /// <summary>The authored item/group this presentation belongs to, when one exists.</summary>
    public string ItemId { get; init; } = "";

    /// <summary>When true, the element is shown in a static state.</summary>
    public bool IsStatic { get; init; }

    /// <summary>The precise DrawingML paragraph for item-level selection; null renders the visual element.</summary>
    public int? ParagraphIndex { get; init; }

    /// <summary>The authored build paragraph count.</summary>
    public int? ParagraphLineCount { get; init; }

    /// <summary>Identifiers of companion elements presented together with this element.</summary>
    public IReadOnlyList<string> CompanionElementIds { get; init; } = Array.Empty<string>();

    /// <summary>Runtime timestamp supplied by the playback engine.</summary>
    public DateTimeOffset ChangedAt { get; init; } = DateTimeOffset.UnixEpoch;

    /// <summary>
    /// Mirrors the constructor, so deconstruction drops ItemId, paragraph selection and companions;
    /// two snapshots that deconstruct alike may still differ under record equality.
    /// </summary>
    public void Deconstruct(out string ElementId, out LiveRevealState State)
    {
        ElementId = this.ElementId;
        State = this.State;
    }
}
