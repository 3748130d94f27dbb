using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace TrueFinalAscent
{
    // Flash Freeze's lava half (the water half is FinalAscentShockFrostWater): the lava of the
    // scene, lava-looking meshes found loose, the waterfalls and their splashes are gathered before
    // the freeze; the freeze turns the lava into dark ice one can stand on, the falls into ice one
    // can climb, and stills the splashes; the melt puts everything back as it was. A gather made on
    // a settled world is kept (Snapshot) for later rounds and restored from there.
    internal static class FinalAscentShockFrostLava
    {
        private const string Tag = "[FinalAscent]";
        /// <summary>Lava pieces looked at per step of the gather before it yields a frame.</summary>
        private const int PerStep = 16;

        private sealed class Coating
        {
            internal Renderer Look;
            internal Material[] Was;
            internal Collider Added;
        }

        private static readonly List<Lava> Lavas = new List<Lava>();
        private static readonly List<Renderer> Surfaces = new List<Renderer>();
        private static readonly List<Renderer> Strays = new List<Renderer>();
        private static readonly List<Renderer> Falls = new List<Renderer>();
        private static readonly List<Renderer> Splashes = new List<Renderer>();
        private static readonly List<Coating> Coats = new List<Coating>();
        private static readonly HashSet<Collider> LavaIce = new HashSet<Collider>();
        private static readonly HashSet<Collider> FallIce = new HashSet<Collider>();
        private static readonly List<Renderer> Stilled = new List<Renderer>();

        // the kept gather
        private static List<Lava> _seedLavas;
        private static List<Renderer> _seedSurfaces, _seedStrays, _seedFalls, _seedSplashes;

        private static Material _lavaIce;

        /// <summary>The frozen lava's look: dark, glassy, a glow of red deep under the ice.</summary>
        internal static Material LavaIceLook
        {
            get
            {
                if (_lavaIce == null) _lavaIce = Ice("FA_LavaIce", new Color(0.3f, 0.1f, 0.09f, 1f), new Color(0.5f, 0.08f, 0.02f, 1f));
                return _lavaIce;
            }
        }

        private static Material Ice(string name, Color colour, Color glow)
        {
            Shader shader = Shader.Find("Universal Render Pipeline/Lit") ?? Shader.Find("Standard");
            if (shader == null) return null;
            var made = new Material(shader) { name = name, hideFlags = HideFlags.HideAndDontSave };
            made.SetColor("_BaseColor", colour);
            made.SetColor("_Color", colour);
            made.SetFloat("_Smoothness", 0.9f);
            if (glow != Color.black)
            {
                made.EnableKeyword("_EMISSION");
                made.SetColor("_EmissionColor", glow);
            }
            return made;
        }

        /// <summary>One line for the log.</summary>
        internal static string Count =>
            "lava " + Lavas.Count + " (" + Surfaces.Count + " surfaces, " + Strays.Count + " loose), "
            + Falls.Count + " falls, " + Splashes.Count + " splashes, " + Coats.Count + " coated";

        // --- gathering ---------------------------------------------------------------

        /// <summary>Finds the lava of the scene, a few pieces per step.</summary>
        internal static IEnumerator Gather()
        {
            Lava[] all = Object.FindObjectsByType<Lava>(FindObjectsSortMode.None);
            for (int i = 0; i < all.Length; i++)
            {
                Lava lava = all[i];
                if (lava == null || FinalAscentShockFrostIce.Ours(lava.transform)) continue;
                Lavas.Add(lava);
                foreach (Renderer look in lava.GetComponentsInChildren<Renderer>(true))
                    if (look != null && !(look is ParticleSystemRenderer)) Surfaces.Add(look);
                if ((i + 1) % PerStep == 0) yield return null;
            }
        }

        /// <summary>The water search found a waterfall mesh.</summary>
        internal static void TakeFall(Renderer mesh)
        {
            if (mesh != null && !Falls.Contains(mesh)) Falls.Add(mesh);
        }

        /// <summary>The water search found a splash under a fall.</summary>
        internal static void TakeSplash(Renderer mesh)
        {
            if (mesh != null && !Splashes.Contains(mesh)) Splashes.Add(mesh);
        }

        /// <summary>The water search found a lava-looking mesh outside any lava.</summary>
        internal static void Stray(Renderer mesh, Material look)
        {
            if (mesh == null || Surfaces.Contains(mesh) || Strays.Contains(mesh)) return;
            if (mesh.GetComponentInParent<Lava>() != null) return;
            Strays.Add(mesh);
        }

        /// <summary>Drops this round's gather (the kept one stays).</summary>
        internal static void Forget()
        {
            Lavas.Clear();
            Surfaces.Clear();
            Strays.Clear();
            Falls.Clear();
            Splashes.Clear();
        }

        /// <summary>Keeps this gather for later rounds.</summary>
        internal static void Snapshot()
        {
            _seedLavas = new List<Lava>(Lavas);
            _seedSurfaces = new List<Renderer>(Surfaces);
            _seedStrays = new List<Renderer>(Strays);
            _seedFalls = new List<Renderer>(Falls);
            _seedSplashes = new List<Renderer>(Splashes);
        }

        /// <summary>Drops the kept gather.</summary>
        internal static void ForgetSeeds()
        {
            _seedLavas = null;
            _seedSurfaces = _seedStrays = _seedFalls = _seedSplashes = null;
        }

        /// <summary>Takes the kept gather as this round's; false when there is none or a piece of
        /// it is gone from the scene.</summary>
        internal static bool Restore()
        {
            if (_seedLavas == null) return false;
            foreach (Lava lava in _seedLavas) if (lava == null) return false;
            foreach (List<Renderer> seeds in new[] { _seedSurfaces, _seedStrays, _seedFalls, _seedSplashes })
                foreach (Renderer look in seeds) if (look == null) return false;
            Forget();
            Lavas.AddRange(_seedLavas);
            Surfaces.AddRange(_seedSurfaces);
            Strays.AddRange(_seedStrays);
            Falls.AddRange(_seedFalls);
            Splashes.AddRange(_seedSplashes);
            return true;
        }

        // --- freezing ----------------------------------------------------------------

        /// <summary>Lava and loose lava turn to ice to stand on, falls to ice to climb, splashes still.</summary>
        internal static void Freeze()
        {
            Material lavaIce = LavaIceLook;
            Material fallIce = FinalAscentShockFrostIce.FallLook();
            foreach (Renderer look in Surfaces) Coat(look, lavaIce, LavaIce);
            foreach (Renderer look in Strays) Coat(look, lavaIce, LavaIce);
            foreach (Renderer look in Falls) Coat(look, fallIce, FallIce);
            foreach (Renderer splash in Splashes)
            {
                if (splash == null || !splash.enabled) continue;
                splash.enabled = false;
                Stilled.Add(splash);
            }
        }

        private static void Coat(Renderer look, Material ice, HashSet<Collider> into)
        {
            if (look == null || ice == null) return;
            var coat = new Coating { Look = look, Was = look.sharedMaterials };
            var mats = new Material[Mathf.Max(1, coat.Was.Length)];
            for (int i = 0; i < mats.Length; i++) mats[i] = ice;
            look.sharedMaterials = mats;
            // A solid to stand or climb on where the mesh had none.
            MeshFilter filter = look.GetComponent<MeshFilter>();
            Collider solid = look.GetComponent<Collider>();
            if ((solid == null || solid.isTrigger) && filter != null && filter.sharedMesh != null)
            {
                MeshCollider made = look.gameObject.AddComponent<MeshCollider>();
                made.sharedMesh = filter.sharedMesh;
                coat.Added = made;
                solid = made;
            }
            if (solid != null && !solid.isTrigger) into.Add(solid);
            Coats.Add(coat);
        }

        /// <summary>The ice keeps its look where the game put its own material back.</summary>
        internal static void Tick(bool sync)
        {
            if (!sync) return;
            foreach (Coating coat in Coats)
            {
                if (coat.Look == null) continue;
                Material want = LavaIce.Contains(coat.Added) || Surfaces.Contains(coat.Look) || Strays.Contains(coat.Look) ? LavaIceLook : FinalAscentShockFrostIce.FallLook();
                if (coat.Look.sharedMaterial != want)
                {
                    var mats = new Material[Mathf.Max(1, coat.Was.Length)];
                    for (int i = 0; i < mats.Length; i++) mats[i] = want;
                    coat.Look.sharedMaterials = mats;
                }
            }
        }

        /// <summary>Everything goes back as it was before the freeze.</summary>
        internal static void Melt()
        {
            foreach (Coating coat in Coats)
            {
                if (coat.Look != null) coat.Look.sharedMaterials = coat.Was;
                if (coat.Added != null) Object.Destroy(coat.Added);
            }
            Coats.Clear();
            foreach (Renderer splash in Stilled) if (splash != null) splash.enabled = true;
            Stilled.Clear();
            LavaIce.Clear();
            FallIce.Clear();
        }

        // --- questions --------------------------------------------------------------------

        /// <summary>The collider is a frozen waterfall (climbed as ice).</summary>
        internal static bool OnWaterFall(Collider part) => part != null && FallIce.Contains(part);

        /// <summary>The collider is frozen lava: holding on to it spares the climbing bites.</summary>
        internal static bool OnFall(Collider part) => part != null && LavaIce.Contains(part);

        /// <summary>While the lava is frozen its own update is off and only this runs for it.
        /// What the game's update does with idols is not visible from the mod, so nothing is done
        /// here yet beyond the checks.</summary>
        internal static void TestIdols(Lava lava)
        {
            if (lava == null || Character.localCharacter == null) return;
        }
    }
}
