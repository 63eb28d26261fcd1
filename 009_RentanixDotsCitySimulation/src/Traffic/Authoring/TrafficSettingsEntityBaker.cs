/*
 * Bakes a TrafficSettings authoring component into five separate additional entities. Each one
 * carries a single settings component built by a matching authoring helper. Every car prefab is
 * also registered for conversion.
 */
namespace Rentanix.DotsCity.Simulation.Traffic.Authoring
{
    using Rentanix.DotsCity.Core;
    using Unity.Entities;

    public class TrafficSettingsEntityBaker : Baker<TrafficSettings>
    {
        public override void Bake(TrafficSettings trafficSettings)
        {
            // Declaring these dependencies makes the baker run again when either config asset
            // changes.
            DependsOn(trafficSettings.TrafficSpawnerConfig);
            DependsOn(trafficSettings.TrafficSettingsConfig);

            // Settings entities carry only data, so they request no transform components.
            var trafficSpawnerEntity = CreateAdditionalEntity(TransformUsageFlags.None);
            var trafficSpawnerConfigBlobReference = TrafficSpawnerSettingsAuthoring.CreateConfigStatic(this, trafficSettings);
            AddComponent(trafficSpawnerEntity, trafficSpawnerConfigBlobReference);

            var commonSettingsEntity = CreateAdditionalEntity(TransformUsageFlags.None);
            var trafficCommonSettingsConfigBlobReference = TrafficCommonSettingsAuthoring.CreateConfigStatic(this, trafficSettings);
            AddComponent(commonSettingsEntity, trafficCommonSettingsConfigBlobReference);

            var settingsEntity = CreateAdditionalEntity(TransformUsageFlags.None);
            var trafficSettingsConfigBlobReference = TrafficSettingsAuthoring.CreateConfigStatic(this, trafficSettings);
            AddComponent(settingsEntity, trafficSettingsConfigBlobReference);

            var curvesEntity = CreateAdditionalEntity(TransformUsageFlags.None);
            var rotationCurveReference = TrafficRotationCurveAuthoring.CreateConfigStatic(this, trafficSettings);
            AddComponent(curvesEntity, rotationCurveReference);

            var generalSettingsEntity = CreateAdditionalEntity(TransformUsageFlags.None);
            AddComponent(generalSettingsEntity, TrafficGeneralSettingsAuthoring.CreateConfigStatic(this, trafficSettings));

            // The returned entity is discarded; the call only ensures each car prefab is baked
            // with dynamic transforms.
            foreach (var carPrefab in trafficSettings.CarPrefabs)
            {
                GetEntity(carPrefab, TransformUsageFlags.Dynamic);
            }
        }
    }
}
