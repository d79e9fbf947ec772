/*
 * Vocabulary for fitting free-standing props to tiles: where a fit result comes from, the facts
 * read from a tile, and how a tile may relate to the main entrance.
 */
namespace TelviVia.Facility.Interior.Placement
{
    internal enum FreeStandingFitSource
    {
        Memo,
        KeptGrid,
        Deferred,
        BuildNow
    }

    internal interface IFreeStandingTileFacts
    {
        bool BelowMinArea { get; }
        bool IsEntranceTile { get; }
        bool IsMainEntranceTile { get; }
        bool IsRoom { get; }
    }

    internal enum MainEntranceTileRule
    {
        Inside,
        Near,
        None
    }
}
