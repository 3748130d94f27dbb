using UnityEngine;

namespace TrueFinalAscent;

/// <summary>
/// Pitches a character's voice with its size: up when shrunk, down when grown, with an echo under a lowered voice.
/// The shift runs on Photon's voice frames where the tap is in place, and at the audio source otherwise.
/// </summary>
internal sealed class FinalAscentVoicePitch : MonoBehaviour
{
    internal const float Squeak = 1.6f;
    internal const float Rumble = 0.65f;

    // window of the pitch-shifter, relative to the rate
    private const float Window = 0.05f;
    // how fast the mix follows the call, per second of samples
    private const float Drift = 38.4f;

    /// <summary>
    /// Ring and EchoRing must stay powers of two, because every index wraps with &amp; (size - 1)
    /// rather than a modulo.
    /// </summary>
    private const int Ring = 8192;
    /// <summary>
    /// Both rings keep one block per channel, so frames with more channels than this are left
    /// alone.
    /// </summary>
    private const int MaxChannels = 8;
    /// <summary>
    /// At 48 kHz this holds about 0.34 s, which covers the 0.17 s tap with room to spare.
    /// </summary>
    private const int EchoRing = 16384;
    private const float EchoMix = 0.28f;
    /// <summary>
    /// The feedback stays well under 1, so the echo always dies away.
    /// </summary>
    private const float EchoBack = 0.22f;
    private int _ew;
    private float _room;

    // the pitch-shifter: two reads a half window apart on a ring buffer, crossfaded by a sine weight
    private readonly float[] _buf = new float[Ring * MaxChannels];
    private int _w;
    private float _d;
    private float _window = 2400f;
    private int _windowRate;
    private float _mix;
    private bool _cut = true;
    private int _lastFrame;

    // a gap in the stream this long (ms) resets the shifter
    private const int Pause = 400;

    // the stream thread reads and the main thread writes
    private volatile float _want;
    private volatile int _rate;
    private volatile int _channels;

    private AudioSource _source;
    private int _outputRate = 48000;

    /// <summary>The call, -1..1: positive raises the pitch, negative lowers it.</summary>
    internal float Want
    {
        set => _want = Mathf.Clamp(value, -1f, 1f);
    }

    private float _nextLook;

    internal static float Like(Character who)
    {
        // A missing character, or nobody resized at all, leaves the voice at normal pitch.
        if (who is null || !FinalAscentSizeBody.Any) return 1f;
        // the one point of agreement - 1.0 under both - so the line stays continuous through full size
        var small = FinalAscentSizeBody.Shrunk(who);
        // Shrunk wins when both are non-zero. For example, shrunk 0.5 gives 1 + 0.6 * 0.5 = 1.3,
        // and fully grown gives 0.65.
        return small > 0f ? Mathf.Lerp(1f, Squeak, small) : Mathf.Lerp(1f, Rumble, FinalAscentSizeBody.Grown(who));
    }

    private void Awake()
    {
        // The floor of 8000 keeps the tap lengths and window above zero if the output rate reads
        // as 0.
        var rate = Mathf.Max(AudioSettings.outputSampleRate, 8000);
        _outputRate = rate;
        // At 48 kHz the taps are 4800 and 8160 samples; the clamp keeps them inside the echo ring.
        _tapA = Mathf.Clamp(Mathf.RoundToInt(rate * 0.10f), 64, EchoRing - 2);
        _tapB = Mathf.Clamp(Mathf.RoundToInt(rate * 0.17f), 64, EchoRing - 2);
        _source = GetComponent<AudioSource>();
        // Reads the clip's format now so that Shift can run before the first Update.
        Look();
        // Join returns whether the stream tap is live, which decides who bends the voice in
        // OnAudioFilterRead.
        _streamed = FinalAscentVoiceStream.Join(this);
    }

    private void OnDestroy() => FinalAscentVoiceStream.Leave(this);

    private void Update()
    {
        // The clip's format is polled once a second on unscaled time, so a paused game still
        // refreshes it.
        if (Time.unscaledTime >= _nextLook)
        {
            _nextLook = Time.unscaledTime + 1f;
            Look();
        }
    }

    private void Look()
    {
        var clip = _source != null ? _source.clip : null;
        // A zero here makes Shift skip the frame until a clip is present.
        _channels = clip != null ? clip.channels : 0;
        _rate = clip != null ? clip.frequency : 0;
    }

    private readonly float[] _echo = new float[EchoRing * MaxChannels];
    private int _tapA = 4800;
    private int _tapB = 8200;

    // REQUIRES: `data` is the speaker's frame
    // ENSURES: the frame is pitched by the call; `end` arms the reset that wipes the shifter before the next frame
    internal void Shift(float[] data, bool end)
    {
        // These are snapshotted once because the main thread can rewrite the volatile fields in
        // the middle of a frame.
        var channels = _channels;
        var rate = _rate;
        if (data == null || data.Length == 0 || channels is <= 0 or > MaxChannels || rate <= 0)
        {
            // A skipped end-of-stream frame still arms the reset for the next frame.
            _cut |= end;
            return;
        }
        // TickCount is in milliseconds, and the subtraction stays correct across its wraparound.
        var now = System.Environment.TickCount;
        if (_cut || now - _lastFrame > Pause)
        {
            // wipe what the ring holds from before the pause, so the next stretch starts clean
            System.Array.Clear(_buf, 0, _buf.Length);
            _w = 0;
            _d = 0f;
            _cut = false;
        }
        _lastFrame = now;
        Bend(data, channels, rate);
        _cut |= end;
    }

    private volatile bool _streamed;

    /// <summary>
    /// REQUIRES: called for every frame the source plays, on the audio thread
    /// ENSURES: the frame is pitched here unless the voice stream tap does it, and the echo pools under a lowered voice
    /// </summary>
    private void OnAudioFilterRead(float[] data, int channels)
    {
        if (channels <= 0 || channels > MaxChannels) return;
        // Bends here only when the stream tap is not doing it, so the voice is never shifted
        // twice.
        if (!_streamed || !FinalAscentVoiceStream.Live) Bend(data, channels, _outputRate);
        // The echo only runs for mono or stereo; wider frames keep just the pitch shift.
        if (channels > 2) return;
        var want = _want;
        // Only a lowered voice gets an echo; its depth follows how far the call goes below zero.
        var far = want < 0f ? -want : 0f;
        var frames = data.Length / channels;
        for (var frame = 0; frame < frames; frame++)
        {
            var n = frame * channels;
            // A one-pole follow at 0.0008 per frame takes roughly a thousand frames to settle,
            // which avoids clicks when the call jumps.
            _room += (far - _room) * 0.0008f;
            // The taps read behind the write head, wrapped into the ring.
            var tapA = (_ew - _tapA) & (EchoRing - 1);
            var tapB = (_ew - _tapB) & (EchoRing - 1);
            for (var c = 0; c < channels; c++)
            {
                var ring = c * EchoRing;
                var input = data[n + c];
                // The ring is written with feedback on every frame, even when dry, so the echo has
                // history when it fades in.
                var delayed = _echo[ring + tapA] * 0.6f + _echo[ring + tapB] * 0.4f;
                _echo[ring + _ew] = input + delayed * EchoBack;
                // Below this level the dry signal passes through untouched.
                if (_room > 0.002f) data[n + c] = input + delayed * (EchoMix * _room);
            }
            _ew = (_ew + 1) & (EchoRing - 1);
        }
    }

    // linear read between two neighbouring samples of the channel's ring
    private float Tap(int channel, float pos)
    {
        // FloorToInt, not truncation, so that negative positions round down and the & wrap still
        // finds the right sample.
        var whole = Mathf.FloorToInt(pos);
        var frac = pos - whole;
        var ring = channel * Ring;
        var a = _buf[ring + ((whole) & (Ring - 1))];
        var b = _buf[ring + ((whole + 1) & (Ring - 1))];
        return a + (b - a) * frac;
    }

    /// <summary>
    /// REQUIRES: `data` holds one playback frame and `rate` its rate
    /// MODIFIES: <c>_w</c>, <c>_d</c>, <c>_window</c>, <c>_mix</c>
    /// ENSURES: the frame is pitched by the call; the line state feeds the next frame
    /// </summary>
    private void Bend(float[] data, int channels, int rate)
    {
        if (rate != _windowRate)
        {
            _windowRate = rate;
            // At 48 kHz the window is 2400 samples. Its upper bound is 4092, well inside Ring, so
            // both read heads stay in recorded history.
            _window = Mathf.Clamp(rate * Window, 256f, (EchoRing / 4f) - 4f);
            // A new rate changes the window, so the delay restarts inside it.
            _d = 0f;
        }
        var d = _want;
        var window = _window;
        var half = window * 0.5f;
        // The step is capped at 0.05 so low rates don't overshoot. At 48 kHz it is 0.0008.
        var step = Mathf.Min(Drift / rate, 0.05f);
        // The delay moves by (ratio - 1) per sample. For example, 1.6 shrinks the delay by 0.6
        // samples each frame, so the reads run ahead of the writes.
        var rate_scale = (d >= 0f ? Squeak : Rumble) - 1f;
        var frames = data.Length / channels;
        for (var frame = 0; frame < frames; frame++)
        {
            // The mix eases toward the call, so a change of size glides instead of jumping.
            _mix += (d - _mix) * step;
            var n = frame * channels;
            // The sample is written before the reads, so a delay of 0 plus the -1 offset reads the
            // sample just before it.
            for (var c = 0; c < channels; c++) _buf[c * Ring + _w] = data[n + c];
            _d -= rate_scale;
            if (_d < 0f) _d += window;    // floorMod: it must stay positive walking back from a pause's reset
            else if (_d >= window)
                _d -= window;
            var dNext = _d + half;
            // The second head sits half a window away, so one is always at full weight while the
            // other wraps.
            if (dNext >= window) dNext -= window;

            // The weight is sin squared, so weight and 1 - weight sum to 1 and the crossfade keeps
            // its power.
            var weight = Mathf.Sin(Mathf.PI * _d / window);
            weight *= weight;
            var other = 1f - weight;
            var abs = _mix < 0f ? -_mix : _mix;
            // Near-zero calls skip the interpolation and leave the samples unchanged.
            if (abs > 0.0005f)
                for (var c = 0; c < channels; c++)
                {
                    var wet = Tap(c, _w - _d - 1f) * weight + Tap(c, _w - dNext - 1f) * other;
                    var dry = data[n + c];
                    data[n + c] = dry + (wet - dry) * abs;
                }
            _w = (_w + 1) & (Ring - 1);
        }
    }
}

/// <summary>
/// Taps Photon's speaker frames so the pitch shift runs on the voice stream itself; where the tap is missing or fails,
/// the filter at the audio source bends instead.
/// </summary>
[HarmonyLib.HarmonyPatch]
internal static class FinalAscentVoiceStream
{
    private const string Tag = "[FinalAscent]";
    private static System.Type _speaker;
    private static System.Reflection.MethodInfo _target;
    private static System.Func<object, float[]> _frame;
    private static System.Func<object, bool> _ends;
    private static bool _checked;
    internal static volatile bool Live;

    // ENSURES: true, with `_target` bound to the speaker's `OnAudioFrame` and the delegates reading its frame's
    // `Buf`/`EndOfStream`
    private static bool Prepare()
    {
        // Harmony calls Prepare more than once, so later calls reuse the bound target.
        if (_target != null) return true;
        _speaker = HarmonyLib.AccessTools.TypeByName("Photon.Voice.Unity.Speaker");
        var method = _speaker != null
            ? HarmonyLib.AccessTools.Method(_speaker, "OnAudioFrame", null)
            : null;
        var parameters = method != null ? method.GetParameters() : null;
        System.Reflection.MethodInfo buf = null, end = null;
        // The frame must be a reference type, because Bind's class constraint and the object casts
        // rely on it.
        if (parameters != null && parameters.Length == 1 && parameters[0].Name == "frame"
            && !parameters[0].ParameterType.IsValueType)
        {
            buf = HarmonyLib.AccessTools.PropertyGetter(parameters[0].ParameterType, "Buf");
            end = HarmonyLib.AccessTools.PropertyGetter(parameters[0].ParameterType, "EndOfStream");
        }
        // Returning false makes Harmony skip this patch, so OnAudioFilterRead keeps bending at the
        // source.
        if (buf == null || buf.ReturnType != typeof(float[]) || end == null || end.ReturnType != typeof(bool))
        {
            Plugin.Log.LogWarning($"{Tag} Voice: Photon's voice frame not found - pitch shifting runs as before at the "
                + "source (cave reverb stays normal).");
            return false;
        }
        // A generic bound through reflection gives typed delegates for a frame type that is only
        // known at runtime.
        HarmonyLib.AccessTools.Method(typeof(FinalAscentVoiceStream), nameof(Bind)).MakeGenericMethod(parameters[0].ParameterType)
            .Invoke(null, [buf, end]);
        _target = method;
        // Live is set here, before patching; Join later checks that a prefix really landed.
        Live = true;
        return true;
    }

    // captures `Buf` and `EndOfStream` as typed delegates behind a one-level generic
    private static void Bind<TFrame>(System.Reflection.MethodInfo buf, System.Reflection.MethodInfo end)
        where TFrame : class
    {
        // CreateDelegate throws if the getters don't fit a Func over TFrame, and the exception
        // reaches Invoke in Prepare.
        var getBuf = (System.Func<TFrame, float[]>)System.Delegate.CreateDelegate(typeof(System.Func<TFrame, float[]>), buf);
        var getEnd = (System.Func<TFrame, bool>)System.Delegate.CreateDelegate(typeof(System.Func<TFrame, bool>), end);
        _frame = one => getBuf((TFrame)one);
        _ends = one => getEnd((TFrame)one);
    }

    private static System.Reflection.MethodBase TargetMethod() => _target;

    // REQUIRES: `pitch` sits on a GameObject carrying its speaker - ENSURES: the speaker is appended
    // copy-on-write, and the one-time patch check is done on the main thread so a failure logs there
    internal static bool Join(FinalAscentVoicePitch pitch)
    {
        var speaker = _speaker != null && pitch != null ? pitch.GetComponent(_speaker) : null;
        // Without a speaker the filter at the source does the bending; no entry is added.
        if (speaker == null) return false;
        if (!_checked)
        {
            _checked = true;
            // The first Join checks that Harmony really applied the prefix. If the patch failed,
            // Live would otherwise stay true and no one would bend the voice.
            var info = Live && _target != null ? HarmonyLib.Harmony.GetPatchInfo(_target) : null;
            if (Live && (info == null || info.Prefixes == null || info.Prefixes.Count == 0))
            {
                Live = false;
                Plugin.Log.LogWarning($"{Tag} Voice: tap in the voice stream is not in place - pitch shifting runs as "
                    + "before at the source (cave reverb stays normal).");
            }
        }
        // A new array is published each time, so the audio thread never sees a half-written one.
        // The read and write are not locked against each other, so concurrent Joins must stay on
        // the main thread.
        var old = _all;
        var next = new Entry[old.Length + 1];
        System.Array.Copy(old, next, old.Length);
        next[old.Length] = new Entry { Speaker = speaker, Pitch = pitch };
        _all = next;
        return Live;
    }

    // REQUIRES: `pitch` was joined - ENSURES: its entry is withdrawn
    internal static void Leave(FinalAscentVoicePitch pitch)
    {
        var old = _all;
        var left = 0;
        for (var i = 0; i < old.Length; i++) if (old[i].Pitch != pitch) left++;
        // Unknown pitches leave the array untouched.
        if (left == old.Length) return;
        var next = new Entry[left];
        left = 0;
        for (var i = 0; i < old.Length; i++) if (old[i].Pitch != pitch) next[left++] = old[i];
        _all = next;
    }

    private sealed class Entry { internal UnityEngine.Component Speaker; internal FinalAscentVoicePitch Pitch; }

    // joining is copy-on-write, so the audio thread reads a stable array
    private static volatile Entry[] _all = [];

    // ENSURES: the speaker's pitch shifter has the frame; a failure turns the tap off
    private static void Prefix(object __instance, object frame)
    {
        var all = _all;
        // Live is re-read per frame, so once it turns false the prefix stops and the source filter
        // takes over.
        if (all.Length == 0 || frame == null || !Live) return;
        for (var i = 0; i < all.Length; i++)
            if (all[i].Speaker == __instance)
            {
                // Any throw, such as from a bad cast or the getters, turns the tap off for every
                // speaker.
                try { all[i].Pitch.Shift(_frame(frame), _ends(frame)); }
                catch (System.Exception error)
                {
                    Live = false;
                    Plugin.Log.LogWarning($"{Tag} Voice: tap in the voice stream disabled ({error.Message}) - the filter at the "
                        + "source bends again.");
                }
                return;
            }
    }
}
