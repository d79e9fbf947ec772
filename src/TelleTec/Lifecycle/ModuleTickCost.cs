/*
 * An immutable timing record for one owner and label: how many calls were made, their total
 * milliseconds and the slowest single call. It only carries the values and computes nothing.
 */
namespace TelleTec.Lifecycle {
  public readonly struct ModuleTickCost {
    public ModuleTickCost(string owner, string label, long calls, double totalMilliseconds, double maxMilliseconds) {
      Owner = owner;
      Label = label;
      Calls = calls;
      TotalMilliseconds = totalMilliseconds;
      MaxMilliseconds = maxMilliseconds;
    }
    public string Owner { get; }
    public string Label { get; }
    public long Calls { get; }
    public double TotalMilliseconds { get; }
    public double MaxMilliseconds { get; }
  }
}
