// Stand-in of the Animation Rigging package (UnityEngine.Animations.Rigging), written from the mod's callers in
// src/: a rig and a two-bone IK constraint, each only a weight that nothing animates.
namespace UnityEngine.Animations.Rigging
{
    public class Rig : MonoBehaviour
    {
        public float weight = 1f;
    }

    public class TwoBoneIKConstraint : MonoBehaviour
    {
        public float weight = 1f;
    }
}
