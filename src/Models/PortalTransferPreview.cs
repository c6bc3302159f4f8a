/*
 * Carries a transfer's recipient, amount, resulting balance and confirmation token.
 */
namespace PelleNor.Models;

public sealed record PortalTransferPreview(
    string RecipientName,
    long RecipientUid,
    long Amount,
    long BalanceAfter,
    string ConfirmationToken);
