using RALVALIA.Presentation.Slides;

namespace RALVALIA.App.Slides.Record;

/// <summary>What recording holds when the slides window is asked to close.</summary>
internal sealed record SlidesCloseRecordState(RecordPhaseKind Phase, bool Binding, bool ShareRecording, bool ShareFinalizing)
{
    /// <summary>True while a take or a share recording would be lost by closing now.</summary>
    public bool Holds => Binding || ShareRecording || ShareFinalizing
        || Phase is RecordPhaseKind.Recording or RecordPhaseKind.Review;
}

/// <summary>Where the record result toast sits when no editor page gives its inset.</summary>
internal static class RecordResultToast
{
    public const double FallbackBottomInset = 64;
}
