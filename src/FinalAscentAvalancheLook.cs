using System.Collections.Generic;
using UnityEngine;

namespace TrueFinalAscent
{
    // What an avalanche looks like: a sheet of snow (or dust) laid over the flow's cells, built a
    // step per frame while the rumble runs and drawn as far as the front has come. The static side
    // holds the shared pieces other weathers borrow: the puff material, the snow and volcano
    // shaders, the noise slice and the draw queue.
    internal sealed class FinalAscentAvalancheLook
    {
        private const string Tag = "[FinalAscent]";
        /// <summary>Cells turned into quads per Step, so building never stalls a frame.</summary>
        private const int CellsPerStep = 2000;
        /// <summary>How far the sheet stands above the ground it covers.</summary>
        private const float Lift = 0.3f;
        private const int NoiseSize = 64;

        private static Texture2D _noise;
        private static Shader _snow;
        private static Shader _volcano;
        private static Shader _ember;
        private static bool _snowTried, _volcanoTried;
        private static readonly List<Material> Puffs = new List<Material>();

        private FinalAscentAvalancheFlow _flow;
        private Transform _root;
        private bool _snowy;
        private uint _salt;
        private Place _place;
        private int _next;
        private readonly List<Vector3> _vertices = new List<Vector3>();
        private readonly List<Color32> _colors = new List<Color32>();
        private readonly List<float> _arrive = new List<float>();
        private Mesh _mesh;
        private Material _material;
        private int _shown = -1;
        private int _draws;

        /// <summary>The sheet is complete and ready to draw.</summary>
        internal bool Built { get; private set; }

        // --- shared pieces -----------------------------------------------------------------

        /// <summary>The avalanche's render queue: after the opaque world, before the puffs.</summary>
        internal static int DrawQueue() => 3000;

        /// <summary>A tileable value-noise texture, made once.</summary>
        internal static Texture2D NoiseSlice()
        {
            if (_noise != null) return _noise;
            var pixels = new Color32[NoiseSize * NoiseSize];
            uint seed = 0x9E3779B9u;
            for (int i = 0; i < pixels.Length; i++)
            {
                seed ^= seed << 13; seed ^= seed >> 17; seed ^= seed << 5;
                byte v = (byte)(seed >> 24);
                pixels[i] = new Color32(v, v, v, 255);
            }
            _noise = new Texture2D(NoiseSize, NoiseSize, TextureFormat.RGBA32, false)
            {
                name = "FA_AvalancheNoise", wrapMode = TextureWrapMode.Repeat, hideFlags = HideFlags.HideAndDontSave,
            };
            _noise.SetPixels32(pixels);
            _noise.Apply(false);
            return _noise;
        }

        /// <summary>The unlit shader the snow sheet and the hail snow use when no lit one is there.</summary>
        internal static Shader SnowShader()
        {
            if (!_snowTried)
            {
                _snowTried = true;
                _snow = Shader.Find("Universal Render Pipeline/Unlit") ?? Shader.Find("Unlit/Color");
                if (_snow == null) Plugin.Log.LogWarning(Tag + " Avalanche: no snow shader found.");
            }
            return _snow;
        }

        /// <summary>The volcano's shader: the glowing one for embers, the plain one for its marks.</summary>
        internal static Shader VolcanoShader(bool ember)
        {
            if (!_volcanoTried)
            {
                _volcanoTried = true;
                _ember = Shader.Find("Universal Render Pipeline/Particles/Unlit");
                _volcano = Shader.Find("Universal Render Pipeline/Unlit") ?? Shader.Find("Unlit/Color");
            }
            return ember ? _ember : _volcano;
        }

        /// <summary>A soft particle material for smoke, ash and flakes; its size range rides along
        /// as the material's float properties. Tinted by the scene's fog.</summary>
        internal static Material PuffMaterial(string name, float least, float most)
        {
            Shader shader = Shader.Find("Universal Render Pipeline/Particles/Unlit") ?? SnowShader();
            if (shader == null) return null;
            var material = new Material(shader) { name = name, hideFlags = HideFlags.HideAndDontSave, renderQueue = DrawQueue() + 2 };
            material.mainTexture = NoiseSlice();
            material.SetFloat("_SizeMin", least);
            material.SetFloat("_SizeMax", most);
            Tint(material);
            Puffs.Add(material);
            return material;
        }

        /// <summary>The fog changed: every puff takes its colour again.</summary>
        internal static void Refog()
        {
            Puffs.RemoveAll(m => m == null);
            foreach (Material material in Puffs) Tint(material);
        }

        private static void Tint(Material material)
        {
            // The scene's ambient light stands in for the fog colour the puffs blend into.
            Color fog = RenderSettings.ambientLight;
            Color tint = Color.Lerp(new Color(0.75f, 0.75f, 0.75f, 1f), new Color(fog.r, fog.g, fog.b, 1f), 0.5f);
            material.SetColor("_BaseColor", tint);
            material.SetColor("_Color", tint);
        }

        /// <summary>Warms one shared piece per call (0 noise, 1 snow shader, 2 volcano shaders,
        /// 3 a first puff); false while the piece is not there yet.</summary>
        internal static bool Warm(int step)
        {
            switch (step)
            {
                case 0: return NoiseSlice() != null;
                case 1: return SnowShader() != null;
                case 2: return VolcanoShader(false) != null;
                default: Refog(); return true;
            }
        }

        // --- one avalanche ------------------------------------------------------------------

        /// <summary>Takes the spread flow; the sheet is then built by Step.</summary>
        internal void Begin(Transform root, FinalAscentAvalancheFlow flow, Place place, bool snowy, uint salt)
        {
            Clear();
            _root = root;
            _flow = flow;
            _place = place;
            _snowy = snowy;
            _salt = salt;
            _next = 0;
            Built = false;
        }

        /// <summary>Turns the next batch of reached cells into quads.</summary>
        internal void Step()
        {
            if (_flow == null || Built) return;
            int[] order = _flow.Order;
            int end = Mathf.Min(order.Length, _next + CellsPerStep);
            float half = FinalAscentAvalancheFlow.Cell * 0.5f;
            for (; _next < end; _next++)
            {
                int i = order[_next];
                Vector3 at = _flow.Point(i);
                float top = _flow.Height(i) + Lift;
                byte shade = (byte)(200 + ((_salt + (uint)i * 2654435761u) >> 27));
                Color32 colour = _snowy ? new Color32(shade, shade, (byte)Mathf.Min(255, shade + 20), 255)
                    : new Color32((byte)(shade * 0.75f), (byte)(shade * 0.65f), (byte)(shade * 0.5f), 255);
                _vertices.Add(new Vector3(at.x - half, top, at.z - half));
                _vertices.Add(new Vector3(at.x - half, top, at.z + half));
                _vertices.Add(new Vector3(at.x + half, top, at.z + half));
                _vertices.Add(new Vector3(at.x + half, top, at.z - half));
                for (int c = 0; c < 4; c++) _colors.Add(colour);
                _arrive.Add(_flow.Arrive[i]);
            }
            if (_next < order.Length) return;
            _mesh = new Mesh { name = "FA_Avalanche", hideFlags = HideFlags.HideAndDontSave };
            _mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            _mesh.SetVertices(_vertices);
            _mesh.SetColors(_colors);
            Shader shader = SnowShader();
            if (shader != null)
                _material = new Material(shader) { name = "FA_AvalancheSheet", hideFlags = HideFlags.HideAndDontSave, renderQueue = DrawQueue() };
            Built = true;
        }

        /// <summary>Draws the cells the front has reached by clock (seconds since release; below 0
        /// during the rumble, when nothing lies on the ground yet).</summary>
        internal void Draw(float clock, float rumble, Camera eye)
        {
            if (!Built || _mesh == null || _material == null || clock < 0f) return;
            int reached = 0;
            while (reached < _arrive.Count && _arrive[reached] <= clock) reached++;
            if (reached != _shown)
            {
                _shown = reached;
                var triangles = new int[reached * 6];
                for (int q = 0; q < reached; q++)
                {
                    int v = q * 4, t = q * 6;
                    triangles[t] = v; triangles[t + 1] = v + 1; triangles[t + 2] = v + 2;
                    triangles[t + 3] = v; triangles[t + 4] = v + 2; triangles[t + 5] = v + 3;
                }
                _mesh.SetTriangles(triangles, 0);
                _mesh.RecalculateBounds();
            }
            if (reached == 0) return;
            // The flow's points are world points, so the sheet is drawn unmoved.
            Graphics.DrawMesh(_mesh, Matrix4x4.identity, _material, 0, eye);
            _draws++;
        }

        /// <summary>One line for the log: how big the sheet is and how often it was drawn.</summary>
        internal string Stats() =>
            $"{_arrive.Count} cells, {_shown} shown, {_draws} draws, {(_snowy ? "snow" : "dust")} at {_place}";

        /// <summary>Takes the sheet off the ground; the shared pieces stay.</summary>
        internal void Clear()
        {
            _vertices.Clear();
            _colors.Clear();
            _arrive.Clear();
            if (_mesh != null) Object.Destroy(_mesh);
            _mesh = null;
            _shown = -1;
            _next = 0;
            Built = false;
        }

        /// <summary>The avalanche is over: the sheet goes, and the flow is let go.</summary>
        internal void End()
        {
            Clear();
            _flow = null;
            _draws = 0;
        }

        /// <summary>Frees what this look made.</summary>
        internal void Release()
        {
            End();
            if (_material != null) Object.Destroy(_material);
            _material = null;
        }
    }
}
