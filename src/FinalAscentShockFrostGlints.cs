using UnityEngine;

namespace TrueFinalAscent
{
    // Frozen items twinkle: now and then a small star of light flashes on one of the items the
    // Shock Frost round has frozen (FinalAscentShockFrostItems.Resolved), on every client.
    internal static class FinalAscentShockFrostGlints
    {
        /// <summary>Glints per second over all frozen items.</summary>
        private const float Rate = 6f;
        private const float Spread = 0.25f;
        private static readonly Color Ice = new Color(0.85f, 0.95f, 1f, 1f);

        private static ParticleSystem _stars;
        private static float _owed;

        /// <summary>Makes the glint system ahead of the round.</summary>
        internal static void Prepare()
        {
            if (_stars != null) return;
            var host = new GameObject("FA_FrostGlints");
            Object.DontDestroyOnLoad(host);
            _stars = host.AddComponent<ParticleSystem>();
            var main = _stars.main;
            main.loop = false;
            main.playOnAwake = false;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.startLifetime = 0.4f;
            main.startSpeed = 0f;
            main.startSize = 0.12f;
            main.startColor = Ice;
            main.maxParticles = 256;
            var emission = _stars.emission;
            emission.enabled = false;
            ParticleSystemRenderer look = host.GetComponent<ParticleSystemRenderer>();
            Material cloth = FinalAscentGrit.Cloth();
            if (look != null && cloth != null) look.sharedMaterial = cloth;
        }

        /// <summary>Every frame of a frozen round: glints on random frozen items.</summary>
        internal static void Tick()
        {
            var frozen = FinalAscentShockFrostItems.Resolved;
            if (frozen.Count == 0) return;
            if (_stars == null) Prepare();
            _owed += Rate * Time.deltaTime;
            int pick = Random.Range(0, frozen.Count);
            while (_owed >= 1f)
            {
                _owed -= 1f;
                int i = 0;
                foreach (Item item in frozen.Values)
                {
                    if (i++ != pick) continue;
                    if (item != null)
                        _stars.Emit(new ParticleSystem.EmitParams { position = item.Center() + Random.insideUnitSphere * Spread }, 1);
                    break;
                }
                pick = Random.Range(0, frozen.Count);
            }
        }

        /// <summary>The round is over: the glints still shining go out.</summary>
        internal static void Clear()
        {
            _owed = 0f;
            if (_stars != null) _stars.Clear();
        }
    }
}
