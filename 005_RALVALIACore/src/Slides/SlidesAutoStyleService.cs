using System;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using RALVALIA.Core.Slides.Contracts;

namespace RALVALIA.Core.Slides;

/// <summary>
/// The "design this for me" call. One round trip to the deck's own core,
/// which owns the rules: this side asks, it never decides for itself.
/// </summary>
public sealed class SlidesAutoStyleService
{
    private const string Function = "rules.decide";

    private readonly ISlidesCore _core;

    public SlidesAutoStyleService(ISlidesCore core)
    {
        ArgumentNullException.ThrowIfNull(core);
        _core = core;
    }

    /// <summary>
    /// Decides how the deck looks. Throws when the core's answer cannot be
    /// read.
    /// </summary>
    public async Task<AutoStyleResult> DecideAsync(
        AutoStyleRequest request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        cancellationToken.ThrowIfCancellationRequested();

        // The request is written through the source-generated context, so only types known to that
        // context serialize.
        var json = JsonSerializer.Serialize(
            request, AutoStyleJsonContext.Default.AutoStyleRequest);

        var answered = await _core.CallAsync(Function, json, cancellationToken)
            .ConfigureAwait(false);

        // A plan this app cannot read is the same failure as an empty one.
        try
        {
            return JsonSerializer.Deserialize(
                       answered, AutoStyleJsonContext.Default.AutoStyleResult)
                   ?? throw new JsonException("empty answer");
        }
        catch (JsonException failure)
        {
            // The JsonException is not kept as the inner exception; only its message travels on.
            throw new SlidesInternalException(
                $"{Function} answered something this app cannot read: {failure.Message}",
                Status.BadAnswer,
                Function);
        }
    }

    private static class Status
    {
        /// <summary>
        /// Kept equal to SlidesStatus.BadAnswer so this failure maps the same way as one reported
        /// by the engine.
        /// </summary>
        public const int BadAnswer = -7;
    }
}
