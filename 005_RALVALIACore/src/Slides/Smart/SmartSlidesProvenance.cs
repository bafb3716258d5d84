namespace RALVALIA.Core.Slides.Smart;
/// <summary>What produced a draft — the model and prompt.</summary>
public sealed record SmartSlidesProvenance(string Model, string PromptVersion)
{
    /// <summary>Who authored the draft — the generation track records this so an AI-originated slide is
    /// distinguishable from an authored one. Always <c>"ai"</c> for the writer&apos;s output.</summary>
    public string Origin  => "ai";
    /// <summary>
    /// Fixed for every instance and stored in no field, so record equality and with-copies never
    /// depend on them.
    /// </summary>
    public string Provider => "anthropic";
    public string Region   => "global";

    /// <summary>
    /// Keeps Model and PromptVersion out of string output.
    /// </summary>
    public override string ToString() => "SmartSlidesProvenance";
}
