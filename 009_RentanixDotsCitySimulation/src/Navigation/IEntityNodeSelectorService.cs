using System;
using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Navigation
{
    /// <summary>
    /// Offers the scene's nodes to pick as a destination while Draw is on, and tells the picked
    /// one.
    /// </summary>
    public interface IEntityNodeSelectorService
    {
        event Action<Entity> OnEntitySelected;

        bool Draw { get; set; }

        void Initialize();

        void ClearAll();
    }
}
