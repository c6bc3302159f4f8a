/*
 * Media container formats; Unknown is the zero default value.
 */
namespace PelleNor.Services;

public enum MediaContainerKind
{
    Unknown = 0,
    Matroska = 1,
    Mp4 = 2,
    TransportStream = 3,
    Avi = 4,
    Ogg = 5,
    Iso = 6,
}
