/*
 * One row of the member's silver-coin ledger as the portal lists it: when it happened, the signed
 * change, the balance it left and the portal's description of it.
 */
namespace PelleNor.Models;

public sealed record WalletLedgerItem(DateTimeOffset Time, long Amount, long BalanceAfter, string Description);
