/*
 * Asks the deck's core for template-set catalogs. A plain read sends an empty JSON object to a
 * function the caller names, and a preview sends a serialized request to sets.previews. Both share
 * one path that calls the core and parses the reply as a catalog.
 */
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using RALVALIA.Core.Slides.Contracts;

namespace RALVALIA.Core.Slides;

/// <summary>
/// The template-set questions asked of the deck's core.
/// </summary>
internal static class TemplateSetCalls
{
    internal static async Task<TemplateSetCatalog> ReadAsync(
        ISlidesCore core,
        string function,
        CancellationToken cancellationToken) =>
        await ReadJsonAsync(core, function, "{}", cancellationToken).ConfigureAwait(false);

    internal static Task<TemplateSetCatalog> PreviewAsync(
        ISlidesCore core,
        TemplateSetPreviewRequest request,
        CancellationToken cancellationToken) =>
        ReadJsonAsync(
            core,
            "sets.previews",
            JsonSerializer.Serialize(request, SlidesJsonContext.Default.TemplateSetPreviewRequest),
            cancellationToken);

    private static async Task<TemplateSetCatalog> ReadJsonAsync(
        ISlidesCore core,
        string function,
        string request,
        CancellationToken cancellationToken)
    {
        // Cancellation is passed to the core call, and any failure from that call propagates
        // unchanged; only the parse below is rewrapped.
        var answered = await core.CallAsync(function, request, cancellationToken)
            .ConfigureAwait(false);

        // A catalog this app cannot read is the same failure as an empty one.
        try
        {
            // A JSON null reply deserializes to null, so it becomes a JsonException and goes
            // through the same catch as malformed JSON.
            return JsonSerializer.Deserialize(
                       answered, SlidesJsonContext.Default.TemplateSetCatalog)
                   ?? throw new JsonException("empty answer");
        }
        catch (JsonException failure)
        {
            // Callers see a SlidesInternalException that names the function and carries BadAnswer
            // status.
            throw new SlidesInternalException(
                $"{function} answered something this app cannot read: {failure.Message}",
                SlidesStatus.BadAnswer,
                function);
        }
    }
}
