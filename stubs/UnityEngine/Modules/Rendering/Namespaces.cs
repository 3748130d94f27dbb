// Stand-in of two namespaces that src/ imports without naming a type of them (UnityEngine.Rendering.RenderGraphModule
// in FinalAscentFlood.Critters.cs, UnityEngine.ParticleSystemJobs in FinalAscentHaboob.cs). A namespace exists in an
// assembly only through a type, so each holds its package's most basic type.
namespace UnityEngine.Rendering.RenderGraphModule
{
    public struct TextureHandle
    {
        public bool IsValid() => false;
    }
}

namespace UnityEngine.ParticleSystemJobs
{
    public struct ParticleSystemJobData
    {
        public int count { get; internal set; }
    }
}
