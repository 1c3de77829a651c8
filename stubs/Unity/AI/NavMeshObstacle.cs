// Stand-in for Unity's NavMeshObstacle (UnityEngine.AI): a carving obstacle takes its box (widened by the
// agent radius) out of the walkable grid while it is enabled; a non-carving one does nothing.

namespace UnityEngine.AI
{
    public class NavMeshObstacle : Behaviour
    {
        private Vector3 _size = Vector3.one, _center;
        private bool _carving;

        public NavMeshObstacleShape shape { get; set; }
        public Vector3 size { get => _size; set { _size = value; NavMesh.ObstaclesChanged(); } }
        public Vector3 center { get => _center; set { _center = value; NavMesh.ObstaclesChanged(); } }
        public bool carving { get => _carving; set { _carving = value; NavMesh.ObstaclesChanged(); } }

        internal override void OnAttached()
        {
            NavMesh.Obstacles.Add(this);
            NavMesh.ObstaclesChanged();
        }

        internal override void OnRemoved()
        {
            NavMesh.Obstacles.Remove(this);
            NavMesh.ObstaclesChanged();
        }
    }
}
