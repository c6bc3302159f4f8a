/*
 * Kinds of home watch entries; Resume is the zero default.
 */
namespace PelleNor.Views;

internal enum HomeWatchKind
{
    Resume = 0,
    Following = 1,
    Update = 2,
}
