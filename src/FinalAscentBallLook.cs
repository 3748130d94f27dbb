using UnityEngine;

namespace TrueFinalAscent
{
    // What a Cactus Ball looks and sounds like: the spiky green shell, its rolling hum, the puffs
    // when a figure turns into a ball and back, the thud of a hard landing, and the flash when the
    // thorn phase begins.
    internal static class FinalAscentBallLook
    {
        /// <summary>The shell's radius at a figure's normal size, in metres.</summary>
        internal const float Radius = 0.85f;
        private const int Rate = 22050;
        private const float FlashSeconds = 0.6f;

        private static readonly Color Green = new Color(0.28f, 0.55f, 0.2f, 1f);
        private static readonly Color Spine = new Color(0.93f, 0.9f, 0.72f, 1f);
        private static Material _skin;
        private static Material _spine;
        private static Material _puff;
        private static AudioClip _roll;
        private static AudioClip _pop;
        private static AudioClip _thud;
        private static float _flashAt = -10f;
        private static Color _ambient;
        private static bool _flashing;

        /// <summary>The ball's rolling loop; a soft rumble made once.</summary>
        internal static AudioClip Roll
        {
            get
            {
                if (_roll == null) _roll = Noise("FA_BallRoll", 1f, 0.25f, 0.05f, loop: true);
                return _roll;
            }
        }

        /// <summary>Makes the materials and the sounds ahead of the first ball.</summary>
        internal static void Prepare()
        {
            if (_skin != null && _roll != null) return;
            Shader shader = Shader.Find("Universal Render Pipeline/Lit") ?? Shader.Find("Standard");
            if (shader == null) return;
            if (_skin == null) _skin = new Material(shader) { name = "FA_BallSkin", color = Green, hideFlags = HideFlags.HideAndDontSave };
            if (_spine == null) _spine = new Material(shader) { name = "FA_BallSpine", color = Spine, hideFlags = HideFlags.HideAndDontSave };
            Shader particles = Shader.Find("Universal Render Pipeline/Particles/Unlit") ?? shader;
            if (_puff == null) _puff = new Material(particles) { name = "FA_BallPuff", hideFlags = HideFlags.HideAndDontSave };
            _ = Roll;
            if (_pop == null) _pop = Noise("FA_BallPop", 0.25f, 0.6f, 0.6f, loop: false);
            if (_thud == null) _thud = Noise("FA_BallThud", 0.35f, 0.8f, 0.1f, loop: false);
        }

        /// <summary>A new shell: a green sphere with spines, its colliders removed (the ball brings
        /// its own). Null when the look cannot be made.</summary>
        internal static GameObject MakeShell()
        {
            Prepare();
            if (_skin == null) return null;
            GameObject shell = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            shell.name = "FA_BallShell";
            Strip(shell);
            shell.transform.localScale = Vector3.one * (Radius * 2f);
            Renderer body = shell.GetComponent<Renderer>();
            if (body != null) body.sharedMaterial = _skin;
            // Spines: thin cones stand out of the sphere on a golden-angle spiral.
            const int spines = 40;
            for (int i = 0; i < spines; i++)
            {
                float y = 1f - 2f * (i + 0.5f) / spines;
                float r = Mathf.Sqrt(1f - y * y);
                float turn = i * 2.39996323f;
                Vector3 way = new Vector3(Mathf.Cos(turn) * r, y, Mathf.Sin(turn) * r);
                GameObject spine = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                spine.name = "Spine";
                Strip(spine);
                spine.transform.SetParent(shell.transform, false);
                spine.transform.localPosition = way * 0.5f;
                spine.transform.localRotation = Quaternion.FromToRotation(Vector3.up, way);
                spine.transform.localScale = new Vector3(0.02f, 0.08f, 0.02f);
                Renderer look = spine.GetComponent<Renderer>();
                if (look != null) look.sharedMaterial = _spine;
            }
            return shell;
        }

        private static void Strip(GameObject made)
        {
            Collider part = made.GetComponent<Collider>();
            if (part != null) Object.Destroy(part);
        }

        /// <summary>A renderer of a held item that belongs to the hand: some transform between it
        /// and the item is a hand.</summary>
        internal static bool Handy(Transform part, Transform item)
        {
            for (Transform t = part; t != null && t != item; t = t.parent)
                if (t.name.IndexOf("hand", System.StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }

        /// <summary>The green puff of a figure curling into a ball.</summary>
        internal static void GreenPuff(Vector3 at) => Puff(at, Green, 24, 1.2f);

        /// <summary>The white puff of a ball standing up as a figure again.</summary>
        internal static void WhitePuff(Character who, Vector3 at) => Puff(at, Color.white, 24, 1.2f * SizeOf(who));

        /// <summary>The sound of the change into a ball.</summary>
        internal static void Morph(Vector3 at)
        {
            Prepare();
            if (_pop != null) Play(_pop, at, 0.8f);
        }

        /// <summary>A hard landing: a thud and a little dust.</summary>
        internal static void Impact(Vector3 at)
        {
            Prepare();
            if (_thud != null) Play(_thud, at, 0.7f);
            Puff(at, new Color(0.7f, 0.66f, 0.55f, 1f), 8, 0.6f);
        }

        /// <summary>The thorn phase begins: the light flashes green for a moment.</summary>
        internal static void Flash()
        {
            if (!_flashing) _ambient = RenderSettings.ambientLight;
            _flashing = true;
            _flashAt = Time.time;
        }

        /// <summary>Every frame: fades the flash back out.</summary>
        internal static void Tick()
        {
            if (!_flashing) return;
            float t = (Time.time - _flashAt) / FlashSeconds;
            if (t >= 1f)
            {
                RenderSettings.ambientLight = _ambient;
                _flashing = false;
                return;
            }
            RenderSettings.ambientLight = Color.Lerp(Color.Lerp(_ambient, Green * 2f, 0.6f), _ambient, t);
        }

        // A one-shot voice at a point, gone once the clip is over.
        private static void Play(AudioClip clip, Vector3 at, float volume)
        {
            var made = new GameObject("FA_BallSound");
            made.transform.position = at;
            AudioSource voice = made.AddComponent<AudioSource>();
            voice.clip = clip;
            voice.volume = volume;
            voice.spatialBlend = 1f;
            voice.outputAudioMixerGroup = FinalAscentLarder.Bus();
            voice.Play();
            Object.Destroy(made, clip.length + 0.1f);
        }

        private static float SizeOf(Character who) => who != null ? Mathf.Max(0.3f, who.transform.localScale.y) : 1f;

        private static void Puff(Vector3 at, Color colour, int count, float size)
        {
            Prepare();
            var made = new GameObject("FA_BallPuff");
            made.transform.position = at;
            ParticleSystem system = made.AddComponent<ParticleSystem>();
            var main = system.main;
            main.startColor = colour;
            main.startSize = 0.4f * size;
            main.startSpeed = 2f * size;
            main.startLifetime = 0.8f;
            main.loop = false;
            var shape = system.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = Radius * size * 0.5f;
            ParticleSystemRenderer look = made.GetComponent<ParticleSystemRenderer>();
            if (look != null && _puff != null) look.sharedMaterial = _puff;
            system.Emit(count);
            Object.Destroy(made, 2f);
        }

        // Filtered noise: a low hum for the roll, a bright crack for the pop, a dull thump for the thud.
        private static AudioClip Noise(string name, float seconds, float loud, float bright, bool loop)
        {
            int length = Mathf.Max(1, (int)(seconds * Rate));
            var data = new float[length];
            uint seed = 2463534242u;
            float low = 0f;
            for (int i = 0; i < length; i++)
            {
                seed ^= seed << 13; seed ^= seed >> 17; seed ^= seed << 5;
                float white = (seed / (float)uint.MaxValue) * 2f - 1f;
                low += (white - low) * bright;
                float envelope = loop ? 1f : Mathf.Exp(-6f * i / length);
                data[i] = low * loud * envelope;
            }
            AudioClip clip = AudioClip.Create(name, length, 1, Rate, false);
            clip.SetData(data, 0);
            return clip;
        }
    }
}
