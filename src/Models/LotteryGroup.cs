/*
 * Exposes a named group link as a Telegram URI only when it passes every check below, and returns
 * null otherwise.
 */
namespace PelleNor.Models;

public sealed record LotteryGroup(string Name, string Link)
{
    /// <summary>
    /// Returns the Telegram URI only if the HTTPS host is exactly the Telegram
    /// host, preventing unrelated paths such as /t/me/fake being offered.
    /// </summary>
    public Uri? TelegramUri =>
        Uri.TryCreate(Link, UriKind.Absolute, out Uri? uri) &&
        uri.Scheme == Uri.UriSchemeHttps &&
        (uri.Host.Equals("t.me", StringComparison.OrdinalIgnoreCase) ||
         uri.Host.Equals("telegram.me", StringComparison.OrdinalIgnoreCase)) &&
        uri.IsDefaultPort &&
        uri.UserInfo.Length == 0
            ? uri
            : null;
}
