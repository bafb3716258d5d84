/*
 * Decides whether an annotation performance run recorded every required measurement and whether it
 * stayed within its budgets. Evaluate combines a probe snapshot with separately gathered evidence.
 * It first checks that the evidence is complete, then checks the budgets, and the budgets can only
 * pass when the evidence is complete.
 */
namespace RALVALIA.Slides.Rendering.Annotation;

/// <summary>
/// Every field is nullable, so a measurement that was never recorded stays distinct from a recorded
/// zero or false. A default instance fails the completeness check.
/// </summary>
public readonly record struct AnnotationPerformanceEvidence(
    double? RefreshHz = null,
    int? AudienceWidth = null,
    int? AudienceHeight = null,
    double? MaximumInputToVisibleMilliseconds = null,
    long? DroppedPresents = null,
    bool? GcPauseFree = null,
    double? PairedAnnotationOneCoreCpuPercent = null,
    bool? WeakestSupportedPc = null,
    bool? PredictedTipObserved = null,
    bool? TexturesReleased = null,
    long? PeakAnnotationBytes = null,
    long? MemoryBudgetBytes = null,
    bool? FullRefreshObserved = null,
    bool? SpeechLaneNotStarved = null,
    long? CapacityOverflows = null,
    long? UnpreparedTextFrames = null);

public readonly record struct AnnotationPerformanceEvaluation(
    bool HasCompleteEvidence,
    bool MeetsBudgets)
{
    public static AnnotationPerformanceEvaluation Evaluate(
        AnnotationPerformanceSnapshot probe,
        AnnotationPerformanceEvidence evidence)
    {
        // NaN fails every relational pattern here, while infinity passes `> 0`, so the IsFinite
        // checks are also needed. The audience display must be at least 3840 by 2160, and the
        // probe needs at least two frames.
        var hasCompleteEvidence =
            probe.HasMeasurement &&
            probe.Frames > 1 &&
            probe.VisibleFrames > 0 &&
            probe.InputLatencySamples > 0 &&
            evidence.RefreshHz is > 0 and var refresh &&
            double.IsFinite(refresh) &&
            evidence.AudienceWidth is >= 3840 &&
            evidence.AudienceHeight is >= 2160 &&
            evidence.MaximumInputToVisibleMilliseconds is >= 0 and var inputLatency &&
            double.IsFinite(inputLatency) &&
            evidence.DroppedPresents is not null &&
            evidence.GcPauseFree is not null &&
            evidence.PairedAnnotationOneCoreCpuPercent is >= 0 and var cpu &&
            double.IsFinite(cpu) &&
            evidence.WeakestSupportedPc is not null &&
            evidence.PredictedTipObserved is not null &&
            evidence.TexturesReleased is not null &&
            evidence.PeakAnnotationBytes is >= 0 &&
            evidence.MemoryBudgetBytes is > 0 &&
            evidence.FullRefreshObserved is not null &&
            evidence.SpeechLaneNotStarved is not null &&
            evidence.CapacityOverflows is >= 0 &&
            evidence.UnpreparedTextFrames is >= 0;

        // Latency must fit within one refresh interval: at 60 Hz the limit is 1000.0 / 60 ≈ 16.67
        // ms, so 16 ms passes and 17 ms fails. The probe must show no allocations and no
        // collections, and CPU use must stay strictly under 10 percent.
        var meetsBudgets =
            hasCompleteEvidence &&
            evidence.MaximumInputToVisibleMilliseconds <= 1000.0 / evidence.RefreshHz &&
            evidence.DroppedPresents == 0 &&
            evidence.GcPauseFree == true &&
            probe.AllocatedBytes == 0 &&
            probe.GarbageCollections == 0 &&
            evidence.PairedAnnotationOneCoreCpuPercent < 10 &&
            evidence.WeakestSupportedPc == true &&
            evidence.PredictedTipObserved == true &&
            evidence.TexturesReleased == true &&
            evidence.PeakAnnotationBytes <= evidence.MemoryBudgetBytes &&
            evidence.FullRefreshObserved == true &&
            evidence.SpeechLaneNotStarved == true &&
            evidence.CapacityOverflows == 0 &&
            evidence.UnpreparedTextFrames == 0;

        return new AnnotationPerformanceEvaluation(hasCompleteEvidence, meetsBudgets);
    }
}
