/*
 * Each possible licensing reply is a nested sealed record under one abstract base, so callers can
 * pattern-match on the case.
 */
namespace RALVALIA.Core.Licensing;

public abstract record LicenseReply
{
    public sealed record Token(string Value) : LicenseReply;
    public sealed record Verdict(string Code) : LicenseReply
    {
        /// <summary>
        /// This is set only through an initializer, not the positional constructor, but record
        /// equality still compares it.
        /// </summary>
        internal bool IsAuthenticated { get; init; }
    }
    public sealed record Deactivated : LicenseReply;
    public sealed record Unavailable : LicenseReply;
    public sealed record NewTrialsLimited : LicenseReply;
    public sealed record UpdateRequired(string MinimumVersion) : LicenseReply;
    public sealed record Malformed : LicenseReply;
}
