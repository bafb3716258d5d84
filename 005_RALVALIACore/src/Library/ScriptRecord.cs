namespace RALVALIA.Core.Library
{
    /// <summary>A saved script (REQ-IMP-015). The body is plain text regardless of whether the user typed it or it was imported.</summary>
    public sealed record ScriptRecord(
        Guid Id,
        string Title,
        string Content,
        DateTimeOffset CreatedAt,
        DateTimeOffset UpdatedAt,
        Guid ContentRevision,
        DateTimeOffset? LastUsedAt,
        int WordCount,
        bool IsPinned,
        string TypedTitle)
    {
        /// <summary>The title when it matches <see cref="TypedTitle"/>, otherwise <c>null</c>.</summary>
        public string? TitleForStage => TypedTitle == Title ? Title : null;
    }
}
