/*
 * Wraps an inner HTTP handler so that each request is started through the access policy's
 * StartTalkNetworkAsync.
 */
namespace RALVALIA.Core.Slides.Smart;

/// <summary>
/// Routes each model call through the access policy.
/// </summary>
public sealed class TalkNetworkHandler : DelegatingHandler
{
    private readonly SmartSlidesAccessPolicy policy;

    public TalkNetworkHandler(SmartSlidesAccessPolicy policy, HttpMessageHandler innerHandler)
        : base(innerHandler)
    {
        this.policy = policy;
    }

    protected override Task<HttpResponseMessage> SendAsync(
        HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // The policy receives a callback that forwards the request to the inner handler with
        // whatever token the policy passes in.
        return policy.StartTalkNetworkAsync(
            token => base.SendAsync(request, token), cancellationToken);
    }
}
