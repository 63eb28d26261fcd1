/*
 * Shape kinds for a road node, with Default as the zero value.
 */
namespace Rentanix.Gameplay.Road
{
    public enum NodeShapeType
    {
        Default,
        OneWay,
        TwoWay,
        Rectangle,
        Circle,
    }
}
