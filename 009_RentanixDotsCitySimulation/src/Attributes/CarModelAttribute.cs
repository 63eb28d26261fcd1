using UnityEngine;

namespace Rentanix.DotsCity.Simulation.Attributes
{
    /// <summary>
    /// Inspector hint: the int field is a car model, picked from the vehicle collection in the named
    /// field.
    /// </summary>
    public class CarModelAttribute : PropertyAttribute
    {
        public string CollectionFieldName { get; }

        public CarModelAttribute(string collectionFieldName)
        {
            CollectionFieldName = collectionFieldName;
        }
    }
}
