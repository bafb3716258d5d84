using RALVALIA.Core.Slides.Contracts;
namespace RALVALIA.Core.Slides.Smart;
/// <summary>The writer&apos;s parsed output: a schema-valid draft plus the provenance from the call that produced it.</summary>
public sealed record SmartSlidesWrittenDraft(SlideDraft Draft, SmartSlidesProvenance Provenance)
{
    /// <summary>
    /// Replaces the record's generated ToString, which would print Draft and Provenance, so logging
    /// this value shows only the type name.
    /// </summary>
    public override string ToString() => "SmartSlidesWrittenDraft";
}
