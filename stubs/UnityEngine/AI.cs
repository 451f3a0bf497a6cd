// Stand-in for the navigation mesh components under UnityEngine.AI, written from the game's calls: NavMeshSurface
// (the prototype's SceneLoad builds one). Plain: it keeps its settings and bakes nothing.
namespace UnityEngine.AI
{
    public class NavMeshSurface : MonoBehaviour
    {
        public bool buildHeightMesh { get; set; }

        public void BuildNavMesh() { }
    }
}
