/*
 * The portal's answer to liking or unliking a chat message: the message's like count after the
 * change and whether the signed-in member now likes it.
 */
namespace PelleNor.Models;

public sealed record ChatReaction(long Count, bool Liked);
