/*
 * Declares four sealed, immutable records that carry licensing data between other code: claims
 * about a license and device, a reply holding one token string, claims describing a decision, and
 * a stored record that groups release, courtesy and held parts with token hashes. Each record sets
 * its init-only properties through an explicit constructor and has a matching Deconstruct. Being
 * records, they compare by value and can be copied with changes through `with` expressions.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RALVALIA.Core.Licensing
{
/// <summary>
/// Holds its timestamps CheckedAt, ExpiresAt, TrialStart and TrialEnd as strings, so nothing here
/// parses or checks them.
/// </summary>
internal sealed record TokenClaims
{
    /// <summary>
    /// The first seven parameters are required and the rest default to null. A caller can therefore
    /// supply only the core claims and leave the request and trial fields unset.
    /// </summary>
    public TokenClaims(string LicenseKey, string DeviceId, string Plan, int Seats, string CheckedAt, string ExpiresAt, string Tier, string RequestNonce = null, string RequestEndpoint = null, long? Free = null, long? Used = null, string TrialPolicy = null, string TrialStart = null, string TrialEnd = null) { this.LicenseKey = LicenseKey; this.DeviceId = DeviceId; this.Plan = Plan; this.Seats = Seats; this.CheckedAt = CheckedAt; this.ExpiresAt = ExpiresAt; this.Tier = Tier; this.RequestNonce = RequestNonce; this.RequestEndpoint = RequestEndpoint; this.Free = Free; this.Used = Used; this.TrialPolicy = TrialPolicy; this.TrialStart = TrialStart; this.TrialEnd = TrialEnd; }
    public string LicenseKey { get; init; }
    public string DeviceId { get; init; }
    public string Plan { get; init; }
    public int Seats { get; init; }
    public string CheckedAt { get; init; }
    public string ExpiresAt { get; init; }
    public string Tier { get; init; }
    public string RequestNonce { get; init; }
    public string RequestEndpoint { get; init; }
    /// <summary>
    /// Free and Used are nullable, so a missing count stays null and is kept apart from a real
    /// count of 0.
    /// </summary>
    public long? Free { get; init; }
    public long? Used { get; init; }
    public string TrialPolicy { get; init; }
    public string TrialStart { get; init; }
    public string TrialEnd { get; init; }
    /// <summary>
    /// Yields all fourteen values in the same order as the constructor. A positional deconstruction
    /// must name fourteen targets, and reordering either list silently swaps values of the same
    /// type, such as Plan and Tier.
    /// </summary>
    public void Deconstruct(out string LicenseKey, out string DeviceId, out string Plan, out int Seats, out string CheckedAt, out string ExpiresAt, out string Tier, out string RequestNonce, out string RequestEndpoint, out long? Free, out long? Used, out string TrialPolicy, out string TrialStart, out string TrialEnd) { LicenseKey = this.LicenseKey; DeviceId = this.DeviceId; Plan = this.Plan; Seats = this.Seats; CheckedAt = this.CheckedAt; ExpiresAt = this.ExpiresAt; Tier = this.Tier; RequestNonce = this.RequestNonce; RequestEndpoint = this.RequestEndpoint; Free = this.Free; Used = this.Used; TrialPolicy = this.TrialPolicy; TrialStart = this.TrialStart; TrialEnd = this.TrialEnd; }
}

/// <summary>
/// Wraps a single token string. Two replies are equal when their Token strings are equal.
/// </summary>
internal sealed record TokenReply
{
    public TokenReply(string Token) { this.Token = Token; }
    public string Token { get; init; }
    public void Deconstruct(out string Token) { Token = this.Token; }
}

/// <summary>
/// Unlike TokenClaims, IssuedAt and ExpiresAt are nullable longs here rather than strings. Every
/// constructor argument is required, though null can be passed for each one.
/// </summary>
internal sealed record DecisionClaims
{
    public DecisionClaims(string Kind, string RequestNonce, string Endpoint, string LicenseKey, string DeviceId, long? Status, string Error, long? IssuedAt, long? ExpiresAt) { this.Kind = Kind; this.RequestNonce = RequestNonce; this.Endpoint = Endpoint; this.LicenseKey = LicenseKey; this.DeviceId = DeviceId; this.Status = Status; this.Error = Error; this.IssuedAt = IssuedAt; this.ExpiresAt = ExpiresAt; }
    public string Kind { get; init; }
    public string RequestNonce { get; init; }
    public string Endpoint { get; init; }
    public string LicenseKey { get; init; }
    public string DeviceId { get; init; }
    public long? Status { get; init; }
    public string Error { get; init; }
    public long? IssuedAt { get; init; }
    public long? ExpiresAt { get; init; }
    /// <summary>
    /// Returns the nine values in constructor order, so positional consumers depend on that order.
    /// </summary>
    public void Deconstruct(out string Kind, out string RequestNonce, out string Endpoint, out string LicenseKey, out string DeviceId, out long? Status, out string Error, out long? IssuedAt, out long? ExpiresAt) { Kind = this.Kind; RequestNonce = this.RequestNonce; Endpoint = this.Endpoint; LicenseKey = this.LicenseKey; DeviceId = this.DeviceId; Status = this.Status; Error = this.Error; IssuedAt = this.IssuedAt; ExpiresAt = this.ExpiresAt; }
}

internal sealed record RecordFile
{
    /// <summary>
    /// Only Mark and Release are required. Courtesy, Held, the two token hashes and HighWater
    /// default to null, so a record can exist without them.
    /// </summary>
    public RecordFile(string Mark, ReleaseFile Release, CourtesyFile Courtesy = null, HeldFile Held = null, string WithdrawnTokenHash = null, string BoundTokenHash = null, string HighWater = null) { this.Mark = Mark; this.Release = Release; this.Courtesy = Courtesy; this.Held = Held; this.WithdrawnTokenHash = WithdrawnTokenHash; this.BoundTokenHash = BoundTokenHash; this.HighWater = HighWater; }
    public string Mark { get; init; }
    public ReleaseFile Release { get; init; }
    public CourtesyFile Courtesy { get; init; }
    public HeldFile Held { get; init; }
    /// <summary>
    /// The hashes and HighWater are stored as plain strings. Value equality compares them
    /// ordinally, and compares the nested parts through their own Equals.
    /// </summary>
    public string WithdrawnTokenHash { get; init; }
    public string BoundTokenHash { get; init; }
    public string HighWater { get; init; }
    public void Deconstruct(out string Mark, out ReleaseFile Release, out CourtesyFile Courtesy, out HeldFile Held, out string WithdrawnTokenHash, out string BoundTokenHash, out string HighWater) { Mark = this.Mark; Release = this.Release; Courtesy = this.Courtesy; Held = this.Held; WithdrawnTokenHash = this.WithdrawnTokenHash; BoundTokenHash = this.BoundTokenHash; HighWater = this.HighWater; }
}
}
