namespace RALVALIA.Presentation.Slides;

/// <summary>
/// Identifies a deck revision within a live session.
/// </summary>
public sealed record LiveEngineIdentity(string DeckId, string Revision, string SessionId);
