using RALVALIA.Core.Slides;
using RALVALIA.Core.Slides.Contracts;

namespace RALVALIA.Presentation.Slides.Recovery;

/// <summary>One recovery copy: its id, its file path, when it was last
/// modified (UTC), and its size.</summary>
public sealed record SlidesRecoveryCopy(
    string Id, string Path, DateTime ModifiedUtc, long Bytes);

/// <summary>The deck a recovery copy belongs to, and its editor.</summary>
public readonly record struct SlidesRecoveryTarget(
    SlidesEditorViewModel Editor, ISlidesDocument Document);
