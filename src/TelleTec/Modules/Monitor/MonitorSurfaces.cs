/*
 * Names the known monitor presentation surfaces and describes one surface: its normalized id, what
 * backs it, whether its renderers are volatile, and an optional detail. Ids are compared after
 * trimming and lower-casing, so different spellings of the same surface give the same id.
 */
using System;
using System.Text;
namespace TelleTec.Modules.Monitor {
  // What a monitor surface physically is.
  public enum MonitorSurfaceBacking {
    OwnedTexture,
    GeneralImprovements,
  }

  // Ids of established monitor presentation surfaces.
  public static class MonitorSurfaces {
    public const string MonitorRow = "monitor.row";
    public const string MonitorWall = "monitor.wall";
    public const string AnnouncementScreens = "monitor.announcement";
    public const string PowerMonitor = "monitor.power";

    /// <summary>
    /// Lists the four established surface ids in a fixed order.
    /// </summary>
    public static readonly string[] All = {
      MonitorRow,
      MonitorWall,
      AnnouncementScreens,
      PowerMonitor,
    };
    /// <summary>
    /// Null or whitespace becomes empty. " Monitor.Row " becomes "monitor.row".
    /// </summary>
    public static string Normalize(string surfaceId) {
      return string.IsNullOrWhiteSpace(surfaceId) ? string.Empty : surfaceId.Trim().ToLowerInvariant();
    }
  }
  public readonly struct MonitorSurfaceInfo {
    private readonly string _surfaceId;
    private readonly string _detail;
    public readonly MonitorSurfaceBacking Backing;
    public readonly bool RenderersAreVolatile;
    /// <summary>
    /// A default(MonitorSurfaceInfo) has null fields, so these getters return empty strings.
    /// </summary>
    public string SurfaceId => _surfaceId ?? String.Empty;
    public string Detail => _detail ?? String.Empty;
    public MonitorSurfaceInfo(
        string surfaceId,
        MonitorSurfaceBacking backing,
        bool renderersAreVolatile = false,
        string detail = null) {
      _surfaceId = MonitorSurfaces.Normalize(surfaceId);
      Backing = backing;
      // GeneralImprovements-backed surfaces always count as volatile.
      RenderersAreVolatile = renderersAreVolatile || backing == MonitorSurfaceBacking.GeneralImprovements;
      _detail = String.IsNullOrWhiteSpace(detail) ? String.Empty : detail.Trim();
    }
    public override string ToString() {
      StringBuilder text = new StringBuilder();
      // For example, (" Monitor.Row ", GeneralImprovements, false, " left ") prints "monitor.row
      // [GeneralImprovements, volatile] left". Volatile is forced by the backing, and the detail
      // is trimmed.
      text.Append(SurfaceId).Append(" [").Append(Backing);
      if (RenderersAreVolatile) {
        text.Append(", volatile");
      }
      text.Append(']');
      if (Detail.Length > 0) {
        text.Append(' ').Append(Detail);
      }
      return text.ToString();
    }
  }
}
