// Stand-in of Unity's Splines package (assembly Unity.Splines, namespace UnityEngine.Splines), written from the
// mod's callers in src/: the mod finds these types by name (lava rivers, saw blades). No spline math: the
// extruder holds the mesh it made, the animator holds whether it plays.
namespace UnityEngine.Splines
{
    // The spline a river or a saw runs along.
    public class SplineContainer : MonoBehaviour
    {
    }

    // Extrudes a mesh along its spline; Rebuild makes the mesh it holds.
    public class SplineExtrude : MonoBehaviour
    {
        [SerializeField]
        private Mesh m_Mesh;

        public void Rebuild()
        {
            if (m_Mesh == null)
            {
                m_Mesh = new Mesh();
                m_Mesh.name = "Extruded";
            }
        }
    }

    // Moves its object along a spline; plays from the start unless told otherwise.
    public class SplineAnimate : MonoBehaviour
    {
        public bool PlayOnAwake = true;

        public bool IsPlaying { get; private set; }

        private void Start()
        {
            if (PlayOnAwake)
            {
                Play();
            }
        }

        public void Play()
        {
            IsPlaying = true;
        }

        public void Pause()
        {
            IsPlaying = false;
        }
    }
}
