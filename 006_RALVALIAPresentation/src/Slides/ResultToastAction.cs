namespace RALVALIA.Presentation.Slides;

// One action offered on a result toast.
public sealed record ResultToastAction(
    string Label,
    string AutomationId,
    bool IsPrimary,
    Action Invoke);
