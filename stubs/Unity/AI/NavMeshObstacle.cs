// Stand-in for Unity's NavMeshObstacle (UnityEngine.AI): a carving obstacle takes its box (widened by the
// agent radius) out of the walkable grid while it is enabled; a non-carving one does nothing.

namespace UnityEngine.AI
{
    public class NavMeshObstacle : Behaviour
    {
        public NavMeshObstacleShape shape { get; set; } = NavMeshObstacleShape.Box;
        public Vector3 size { get; set; } = Vector3.one;
        public Vector3 center { get; set; }
        public bool carving { get; set; }

        internal override void OnAttached() => NavMesh.Obstacles.Add(this);
        internal override void OnRemoved() => NavMesh.Obstacles.Remove(this);
    }
}
