/*
 * Sign-in status record with an optional profile and error text.
 */
using PelleNor.Models;

namespace PelleNor.Services;
public sealed record TelegramStatus(string Status, PortalProfile? Profile, string? Error);
