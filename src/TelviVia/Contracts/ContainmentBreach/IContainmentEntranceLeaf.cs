/*
 * An entrance contract that reports its id, label and open state and can be closed locally.
 */
namespace TelviVia.Contracts.ContainmentBreach
{
    internal interface IContainmentEntranceLeaf
    {
        int EntranceId { get; }
        string Label { get; }
        bool IsOpen { get; }
        void CloseLocal();
    }
}
