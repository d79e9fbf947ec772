namespace TelviVia.Facility.Interior.Placement
{
    internal interface IPlacementDoorwayCell<TSelf> where TSelf : struct, IPlacementDoorwayCell<TSelf>
    {
        float I { get; }
        float J { get; }
        TSelf At(float i, float j);
    }
}
