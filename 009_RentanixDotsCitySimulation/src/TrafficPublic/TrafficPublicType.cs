/*
 * Kinds of public transport vehicle: bus, tram or train.
 */
namespace Rentanix.DotsCity.Simulation.TrafficPublic
{
    public enum TrafficPublicType
    {
        Bus,
        Tram,
        Train,
    }
}
