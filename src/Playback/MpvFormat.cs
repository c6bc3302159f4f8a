/*
 * Tags the data type of values passed to mpv; renumbering changes meaning.
 */
namespace PelleNor.Playback;

internal enum MpvFormat
{
    String = 1,
    Flag = 3,
    Int64 = 4,
    Double = 5,
}
