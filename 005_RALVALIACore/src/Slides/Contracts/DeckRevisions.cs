namespace RALVALIA.Core.Slides.Contracts;

// The deck-revision records SlidesJsonContext lists. No caller reads or writes a member of them
// yet, so they carry none.

public sealed record DeckRevision;

public sealed record DeckRevisionRequest;

public sealed record DeckRevisionResult;

public sealed record DeckRevMetric;

public sealed record SlideRevMetric;

public sealed record SlideRevisionRef;

public sealed record RevParentChange;
