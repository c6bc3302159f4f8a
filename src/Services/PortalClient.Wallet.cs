/*
 * The wallet jobs of the portal client: the ledger, the daily check-in, exchanges between magic
 * and silver coins, and transfers to another member, which take two steps: a preview that names
 * the recipient and carries a confirmation token, then a confirmation that sends that token back.
 * Every wallet action answers with the updated profile and a message for the member. Uploading
 * the queued client diagnostics of the signed-in account lives here too.
 */
using System.IO;
using System.Text.Json;
using PelleNor.Models;

namespace PelleNor.Services;

public sealed partial class PortalClient
{
    /// <summary>
    /// The reply is {items:[{time, amount, balanceAfter, description}]}, newest first, with time in
    /// Unix milliseconds, given back in local time as the page shows it; rows that are not objects
    /// are skipped.
    /// </summary>
    public async Task<IReadOnlyList<WalletLedgerItem>> GetWalletLedgerAsync(CancellationToken token = default)
    {
        var reply = await GetAsync("wallet/ledger", token);
        return JsonData.Array(reply, "items")
            .Where(row => row.ValueKind == JsonValueKind.Object)
            .Select(row => new WalletLedgerItem(
                DateTimeOffset.FromUnixTimeMilliseconds(Math.Clamp(row.Number("time"), 0, 253_402_300_799_999)).ToLocalTime(),
                row.Number("amount"),
                row.Number("balanceAfter"),
                row.Text("description")))
            .ToArray();
    }

    public async Task<CommunityMutationResult> DailyCheckInAsync(CancellationToken token = default)
    {
        var reply = await PostAsync("wallet/checkin", null, token);
        var profile = PortalProfile.FromResponse(reply);
        return new(profile, reply.Text("message", $"签到成功，获得 {profile.CheckInAmount:N0} 银元。"));
    }

    /// <summary>
    /// "yin" exchanges magic for silver coins and, as on the wallet page's confirmation, any other
    /// direction the reverse, sent as "magic".
    /// </summary>
    public async Task<CommunityMutationResult> ExchangeAsync(string direction, long amount, CancellationToken token = default)
    {
        var reply = await PostAsync("wallet/exchange", new { direction = direction == "yin" ? "yin" : "magic", amount }, token);
        var profile = PortalProfile.FromResponse(reply);
        return new(profile, reply.Text("message", $"兑换完成，当前余额 {profile.Balance:N0} 银元。"));
    }

    /// <summary>
    /// A preview for another recipient or amount than the one asked for is refused, so the member
    /// never confirms a transfer they did not request.
    /// </summary>
    public async Task<PortalTransferPreview> PreviewTransferAsync(string recipientUid, long amount, CancellationToken token = default)
    {
        var reply = await PostAsync("wallet/transfer/preview", new { recipientUid, amount }, token);
        var preview = new PortalTransferPreview(
            reply.Text("recipientName", "UID " + recipientUid),
            reply.Number("recipientUid"),
            reply.Number("amount"),
            reply.Number("balanceAfter"),
            reply.Text("confirmationToken"));
        if (preview.RecipientUid.ToString() != recipientUid || preview.Amount != amount)
            throw new InvalidDataException("服务器返回的转赠预览与请求不一致。");
        return preview;
    }

    /// <summary>
    /// The confirmation token is single-use on the portal, so a retried confirmation cannot move
    /// the coins twice.
    /// </summary>
    public async Task<CommunityMutationResult> ConfirmTransferAsync(PortalTransferPreview preview, CancellationToken token = default)
    {
        var reply = await PostAsync("wallet/transfer/confirm",
            new { confirmationToken = preview.ConfirmationToken, recipientUid = preview.RecipientUid, amount = preview.Amount }, token);
        var profile = PortalProfile.FromResponse(reply);
        return new(profile, reply.Text("message", $"已向 {preview.RecipientName} 转赠 {preview.Amount:N0} 银元。"));
    }

    /// <summary>
    /// Sends the reports as {reports:[...]}; the reply {accepted:[id, ...]} names the ones the
    /// portal stored, and only those leave the local queue.
    /// </summary>
    public async Task<IReadOnlyList<string>> UploadDiagnosticsAsync(IReadOnlyList<ClientDiagnostic> reports, CancellationToken token = default)
    {
        var reply = await PostAsync("diagnostics", new { reports }, token);
        return JsonData.Array(reply, "accepted")
            .Where(id => id.ValueKind == JsonValueKind.String && id.GetString() is { Length: > 0 })
            .Select(id => id.GetString()!)
            .ToArray();
    }
}
