/*
 * Supplies the entity component set and initial data that record which car model a GameObject
 * represents. GetComponentSet lists CarModelComponent so the entity has it, and Initialize writes
 * the serialized carModel index into it. The editor Reset callback fills the vehicle data
 * collection from a VehicleDataHolder in the scene.
 */
using Rentanix.DotsCity.Core;
using Rentanix.DotsCity.Simulation.Attributes;
using Rentanix.Extensions;
using Unity.Entities;
using UnityEngine;

namespace Rentanix.DotsCity.Simulation.Car
{
    public class CarModelRuntimeAuthoring : MonoBehaviour, IRuntimeEntityComponentSetProvider, IRuntimeInitEntity
    {
        [SerializeField] private VehicleDataCollection vehicleDataCollection;

        [CarModel(nameof(vehicleDataCollection))]
        [SerializeField] private int carModel;

        public int CarModel { get => carModel; set => carModel = value; }

        public ComponentType[] GetComponentSet()
        {
            return new ComponentType[]
            {
                typeof(CarModelComponent),
            };
        }

        void IRuntimeInitEntity.Initialize(EntityManager entityManager, GameObject root, Entity entity)
        {
            // SetComponentData needs CarModelComponent to be on the entity already, which is the
            // component GetComponentSet lists.
            entityManager.SetComponentData(entity, new CarModelComponent()
            {
                Value = carModel,
            });
        }

        /// <summary>
        /// Runs only when no collection is assigned. If a VehicleDataHolder is found, its
        /// collection is taken and the object is marked dirty so the editor saves the change.
        /// </summary>
        private void Reset()
        {
            if (!vehicleDataCollection)
            {
                var vehicleDataHolder = ObjectUtils.FindObjectOfType<VehicleDataHolder>(false);

                if (vehicleDataHolder)
                {
                    vehicleDataCollection = vehicleDataHolder.VehicleDataCollection;
                    EditorSaver.SetObjectDirty(this);
                }
            }
        }
    }
}
