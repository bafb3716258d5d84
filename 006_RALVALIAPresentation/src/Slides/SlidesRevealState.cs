/*
 * Holds six positional values as an immutable record with value-based equality.
 */
using System.Text.Json.Serialization;

namespace RALVALIA.Presentation.Slides;

public sealed record SlidesRevealState(
    bool HasObject, bool CanChange, bool IsOn, string Effect, bool NeedsClick, string Phrase);
