/*
 * The playback negotiation of EmbyService: GetPlaybackAsync builds the device profile and the
 * request body, and this asks the server which sources and methods it offers for the item.
 */
using System.Text.Json;

namespace PelleNor.Services;

public sealed partial class EmbyService
{
    /// <summary>
    /// POSTs the body to Items/{id}/PlaybackInfo for the session's user and returns the answer,
    /// whose MediaSources the caller turns into variants; a failure status throws through
    /// ReadJsonAsync with the server's message.
    /// </summary>
    private async Task<JsonElement> NegotiatePlaybackAsync(Models.EmbySession session, string itemId, object body, CancellationToken cancellationToken)
    {
        using var request = AuthenticatedRequest(session, HttpMethod.Post, Endpoint(session.ServerUrl,
            $"Items/{Uri.EscapeDataString(itemId)}/PlaybackInfo", new Dictionary<string, string> { ["UserId"] = session.UserId }));
        request.Content = JsonContent(body);
        using var response = await _http.SendAsync(request, cancellationToken);
        return await ReadJsonAsync(response, cancellationToken);
    }
}
