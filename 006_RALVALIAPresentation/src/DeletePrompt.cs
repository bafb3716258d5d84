namespace RALVALIA.Presentation;

/// <summary>What a delete confirmation shows for one script.</summary>
public sealed record DeletePrompt(Guid Id, string Title, string Message);
