// Stand-in for Unity.Entities.Hybrid.Baking (Unity Entities): the project imports the namespace and calls nothing in it.
namespace Unity.Entities.Hybrid.Baking
{
    public class LinkedEntityGroupAuthoring : UnityEngine.MonoBehaviour
    {
    }
}
