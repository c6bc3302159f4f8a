/*
 * Result records for starting chat-app sign-in and its challenge link.
 */
namespace PelleNor.Services;

public sealed record AuthStartResult(string DisplayName, int ExpiresIn);
public sealed record TelegramChallenge(string Challenge, Uri DeepLink, int ExpiresIn);
