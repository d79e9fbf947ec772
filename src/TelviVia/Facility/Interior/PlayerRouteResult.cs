/*
 * Records whether a walkable player route to a placement was proven, and from which origin across
 * how many navmesh polygons, or else the refusal code that stopped it; Describe turns either
 * outcome into a single log fragment.
 */
namespace TelviVia.Facility.Interior;

internal readonly struct PlayerRouteResult
{
    internal const string NoOrigin = "no-origin";
    internal const string FrontOffNavMesh = "front-off-navmesh";
    internal const string OriginOffNavMesh = "origin-off-navmesh";
    internal const string PathIncomplete = "path-incomplete";
    internal const string SearchCap = "search-cap";
    internal const string Link = "link";
    /// <summary>
    /// Origin sentinel for a route that starts at the lift; any other origin prints as "entrance:"
    /// followed by the number, e.g. entrance:2.
    /// </summary>
    internal const int LiftOrigin = -1;

    internal readonly bool Proven;
    internal readonly int Origin;
    internal readonly int Polygons;
    internal readonly string Refusal;

    private PlayerRouteResult(bool proven, int origin, int polygons, string refusal)
    {
        Proven = proven;
        Origin = origin;
        Polygons = polygons;
        Refusal = refusal;
    }

    internal static PlayerRouteResult Walked(int origin, int polygons) =>
        new PlayerRouteResult(true, origin, polygons, null);

    internal static PlayerRouteResult Refused(string refusal) =>
        new PlayerRouteResult(false, 0, 0, refusal);

    internal string Describe()
    {
        if (!Proven)
            return "routeRefusal=" + (Refusal ?? "not-walked");

        return "routeOrigin=" + (Origin == LiftOrigin ? "lift" : "entrance:" + Origin) +
               " routePolygons=" + Polygons;
    }
}
