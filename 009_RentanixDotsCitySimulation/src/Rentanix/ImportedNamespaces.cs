// Namespaces that files of the first commit import without using anything from them; declared
// here so that those imports resolve.
namespace Rentanix.DotsExtensions.Core { }
namespace Rentanix.WaypointSystem.Data { }
namespace Rentanix.Gameplay.RoadSystem { }
namespace Rentanix.DotsCity.Hybrid.Authoring { }
