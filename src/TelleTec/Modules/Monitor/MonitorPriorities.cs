using System;
namespace TelleTec.Modules.Monitor {
  public static class MonitorPriorities {
    // Most urgent first.
    private static readonly MonitorPriority[] Order = {
      MonitorPriority.Safety,
      MonitorPriority.PerformanceReport,
      MonitorPriority.QuotaTakeover,
      MonitorPriority.QuotaAnnouncement,
      MonitorPriority.Banner,
      MonitorPriority.Ambient
    };
    public static int Count => Order.Length;

    public static MonitorPriority At(int rank) {
      if (rank < 0 || rank >= Order.Length) return MonitorPriority.Ambient;
      return Order[rank];
    }
    public static int Rank(MonitorPriority priority) {
      for (int i = 0; i < Order.Length; i++) {
        if (Order[i] == priority) return i;
      }
      return Int32.MaxValue;
    }
    // Strictly more urgent, never equal: two writers holding one priority cannot decide which
    // of them is heard, so neither outranks the other.
    public static bool Outranks(MonitorPriority left, MonitorPriority right) {
      return Rank(left) < Rank(right);
    }
    public static string Describe(MonitorPriority priority) {
      int rank = Rank(priority);
      return rank == Int32.MaxValue
        ? "? " + priority
        : (rank + 1) + " " + priority;
    }
  }
}
