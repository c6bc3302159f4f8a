/*
 * The avatar jobs of the portal client. The portal keeps one avatar per account, either a system
 * avatar from its library or an uploaded 512×512 PNG, under a revision that rises with every
 * change. A change names the revision it was made against, and the portal answers 409 when the
 * avatar has changed since, so one device never overwrites another's newer choice; a request key
 * lets a retried save count once. Avatar addresses from the portal are resolved here and kept on
 * the portal's own origin.
 */
using System.Buffers.Binary;
using System.IO;
using System.Net;
using PelleNor.Models;

namespace PelleNor.Services;

public sealed partial class PortalClient
{
    /// <summary>
    /// Null when the reply carries no avatar for a signed-in account.
    /// </summary>
    public async Task<PortalAvatar?> GetAvatarStateAsync(CancellationToken token = default) =>
        PortalAvatar.Parse(await GetAsync("avatar", token));

    /// <summary>
    /// The system avatars a member may pick, from {items:[{id, url}]}; entries without an id are
    /// skipped and each address is resolved as ResolveAvatarUrl does.
    /// </summary>
    public async Task<IReadOnlyList<PortalAvatarChoice>> GetAvatarLibraryAsync(CancellationToken token = default)
    {
        var reply = await GetAsync("avatar/library", token);
        return JsonData.Array(reply, "items")
            .Select(item => new PortalAvatarChoice(item.Text("id"), ResolveAvatarUrl(item.Text("url"))))
            .Where(choice => choice.Id.Length > 0)
            .ToArray();
    }

    public async Task<PortalAvatar?> SelectSystemAvatarAsync(PortalAvatar state, string avatarId, string requestId, CancellationToken token = default) =>
        PortalAvatar.Parse(await PostAsync("avatar/system", new { avatarId, revision = state.Revision, requestKey = requestId }, token));

    /// <summary>
    /// Checks that png is a 512×512 PNG before anything is sent, then uploads it base64-encoded in
    /// the JSON body as "image".
    /// </summary>
    public async Task<PortalAvatar?> UploadAvatarCheckedAsync(byte[] png, PortalAvatar state, string requestId, CancellationToken token = default)
    {
        ReadOnlySpan<byte> signature = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A];
        // The IHDR chunk comes first: its type at bytes 12-15, then the width and height as
        // big-endian 32-bit numbers.
        if (png.Length < 24 || !png.AsSpan(0, 8).SequenceEqual(signature) || !png.AsSpan(12, 4).SequenceEqual("IHDR"u8) ||
            BinaryPrimitives.ReadUInt32BigEndian(png.AsSpan(16)) != 512 || BinaryPrimitives.ReadUInt32BigEndian(png.AsSpan(20)) != 512)
            throw new InvalidDataException("头像必须是 512×512 的 PNG 图片。");
        var body = new { image = Convert.ToBase64String(png), revision = state.Revision, requestKey = requestId };
        return PortalAvatar.Parse(await PostAsync("avatar/upload", body, token));
    }

    /// <summary>
    /// The current account's avatar picture; null when the account has none (404) or the reply
    /// is empty.
    /// </summary>
    public async Task<byte[]?> DownloadAvatarAsync(CancellationToken token = default)
    {
        try
        {
            var data = await BytesAsync("avatar/image", token);
            return data.Length == 0 ? null : data;
        }
        catch (HttpRequestException error) when (error.StatusCode == HttpStatusCode.NotFound) { return null; }
    }

    /// <summary>
    /// Resolves an avatar address from the portal, such as "/api/portal/avatar/files/7.png",
    /// against the portal origin. An address that lands on any other scheme, host or port, or
    /// carries user info, gives "" rather than null, so a picture from elsewhere is never loaded
    /// even by a caller that falls back to the raw address on null.
    /// </summary>
    public string ResolveAvatarUrl(string value) => OnOrigin(value) ?? "";
}
