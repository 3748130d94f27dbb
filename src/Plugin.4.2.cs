using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;
using Zorro.Core;
using Object = UnityEngine.Object;


namespace TrueFinalAscent;

internal static class FinalAscentShroomTrees
{
    private const string Tag = "[FinalAscent]";
    internal static FinalAscentShroomTreeData.Wobble Wobble;
    private static CollisionModifier _model;
    private static bool _lookedModel;

    internal static FinalAscentShroomTreeData.Outline OutlineOf(GameObject template) => Stock.OutlineOf(template);
    internal static bool Ready => Stock.Ready;
    internal static bool Failed => Stock.Failed;
    internal static List<GameObject> Templates => Stock.Templates;

    internal static void Warm() => Stock.Warm();
    internal static void Tick() => Stock.Tick();
    internal static Material FromDisk(FinalAscentShroomTreeData.MatData data) => FinalAscentDiskStock.FromDisk(data);

    private static readonly FinalAscentDiskStock Stock = new(new()
    {
        Label = "Pilzregen", What = "Riesenpilze",
        Empty = "not a single shroom tree in sharedassets4",
        Fallback = " - the fallback from memory stays in place.",
        Attic = "FA_ShroomTreeStock",
        Read = FinalAscentShroomTreeData.Read,
        Loaded = s => { Wobble = s.Wobble; if (Wobble == null) Plugin.Log.LogWarning($"{Tag} Shroom Rain: no impact wobble found - the mushrooms bounce silently."); },
        Before = Dress,
        After = Wobbly
    });

    // ===== bouncing =====

    // Before: the badge tracker and the bounce.
    private static void Dress(FinalAscentShroomTreeData.Go d, GameObject go, string rootName)
    {
        if (d.Tracker) go.AddComponent<MushroomBounceBadgeTracker>();
        if (d.Bouncer) Bounce(go, rootName);
    }

    private static void Wobbly(FinalAscentShroomTreeData.Go d, GameObject go)
    {
        if (!d.Bouncer || Wobble == null) return;
        var t = FindAnimated(d, go.transform);
        if (t == null) return;
        var wobble = go.AddComponent<FinalAscentShroomWobble>();
        wobble.Target = t;
        wobble.enabled = false;   // the bounce switches it on
        // The path is taken only from the first copy that has an animated part; later copies reuse
        // it.
        if (WobblePath.Length == 0) WobblePath = PathBelow(go.transform, t);
    }

    private static Transform FindAnimated(FinalAscentShroomTreeData.Go d, Transform t)
    {
        // Walks the data tree and the transform tree side by side by child index. It stops at the
        // shorter list, so a missing child ends that branch.
        for (int i = 0; i < d.Kids.Count && i < t.childCount; i++)
        {
            if (d.Kids[i].Animated) return t.GetChild(i);
            var deep = FindAnimated(d.Kids[i], t.GetChild(i));
            if (deep != null) return deep;
        }
        return null;
    }

    // The path to the animated part, taken from the first copy; a wobble without a target finds it by this path.
    internal static string WobblePath = "";

    private static string PathBelow(Transform top, Transform t)
    {
        string path = t.name;
        // The path starts below the top, so transform.Find on the mushroom's root resolves it.
        for (var p = t.parent; p != null && p != top; p = p.parent) path = p.name + "/" + path;
        return path;
    }

    // The small bounce mushroom's own modifier, looked up once, as the model to copy.
    private static CollisionModifier Model()
    {
        // The lookup runs once. A failed lookup is cached as null too, so later bounces skip it
        // and warn only once.
        if (_lookedModel) return _model;
        _lookedModel = true;
        try
        {
            var go = Resources.Load<GameObject>("0_Items/BounceShroomSpawn");
            _model = go ? go.GetComponentInChildren<CollisionModifier>(true) : null;
        }
        catch (Exception) { _model = null; }
        if (_model == null)
            Plugin.Log.LogWarning($"{Tag} Shroom Rain: small bounce mushroom not found - the giant mushrooms bounce, but without sound.");
        return _model;
    }

    /// <summary>
    /// A modifier that petrifies is never treated as a bounce, even when it has knockback or an
    /// animator.
    /// </summary>
    internal static bool Bouncy(CollisionModifier cm)
        => cm != null && !cm.applyPetrify && (cm.knockback > 0f || cm.bounceAnimator != null);

    internal static int Rebounce(GameObject made, string template)
    {
        int n = 0;
        foreach (var cm in made.GetComponentsInChildren<CollisionModifier>(true))
        {
            if (!Bouncy(cm)) continue;
            var host = cm.gameObject;
            // DestroyImmediate removes the old modifier at once, so the host never holds two
            // modifiers while the new one is added.
            Object.DestroyImmediate(cm);
            Bounce(host, template);
            n++;
        }
        return n;
    }

    internal static void Bounce(GameObject hat, string rootName)
    {
        var cm = hat.AddComponent<CollisionModifier>();
        var m = Model();
        if (m != null)
            foreach (var f in typeof(CollisionModifier).GetFields(BindingFlags.Instance | BindingFlags.Public))
                if (!typeof(Delegate).IsAssignableFrom(f.FieldType))
                {
                    object v = f.GetValue(m);
                    if (v is List<CollisionMod> list) v = new List<CollisionMod>(list);
                    // Each copy gets its own list, so editing one mushroom's effect list never
                    // changes the model's list or another copy's.
                    f.SetValue(cm, v);
                }
        bool evil = rootName.IndexOf("Evil", StringComparison.OrdinalIgnoreCase) >= 0;
        // "tall" in the name: such a shroom bounces from any direction.
        bool cardShroom = rootName.IndexOf("tall", StringComparison.OrdinalIgnoreCase) >= 0;
        cm.applyEffects = true;
        cm.knockback = 7000f;
        cm.ragdolledKnockback = 2800f;
        cm.knockbackTowardsFwdVector = .75f;
        cm.useBounceCoroutine = true;
        cm.standable = true;
        cm.superBouncePow = 2f;
        cm.sinceGroundedOffset = -.5f;
        cm.staminaBackOnBounce = .1f;
        cm.preventFallDamageIfKnockback = true;
        cm.cooldown = 1f;
        // A minimum of -1 accepts every contact direction; .1 takes only hits from roughly the
        // bounce side.
        cm.bounceDotMinimum = cardShroom ? -1f : .1f;
        var fAnim = typeof(CollisionModifier).GetField("bounceAnimator", BindingFlags.Instance | BindingFlags.Public);
        // Set to null after the copy, so this must stay after the field loop. Otherwise the copied
        // animator would belong to the small mushroom.
        if (fAnim != null) fAnim.SetValue(cm, null);   // the model's animator belongs to the model
        cm.statusType = evil ? CharacterAfflictions.STATUSTYPE.Spores : CharacterAfflictions.STATUSTYPE.Hunger;
        // Evil shrooms inflict spores with a small hit; others add hunger with no damage.
        cm.damage = evil ? .05f : 0f;
    }
}

/// <summary>
/// The impact wobble: a brief springy squash of the mushroom's animated part,
/// switched on by a bounce and off again when it has run its length.
/// </summary>
internal sealed class FinalAscentShroomWobble : MonoBehaviour, ICollisionModifierEvent
{
    public Transform Target;
    private float _t = -1f;
    private readonly float[] _v = new float[3];

    private void Awake()
    {
        // Awake runs before a caller can set Target, so a copy made from a template falls back to
        // the stored path.
        if (Target == null && FinalAscentShroomTrees.WobblePath.Length > 0)
            Target = transform.Find(FinalAscentShroomTrees.WobblePath);
    }

    public void OnBouncedCharacter(Character character)
    {
        if (Target == null || FinalAscentShroomTrees.Wobble == null) return;
        // A new bounce restarts the wobble from the beginning even if one is still running.
        _t = 0f;
        enabled = true;
    }

    private void Update()
    {
        var w = FinalAscentShroomTrees.Wobble;
        if (_t < 0f || w == null || Target == null) { enabled = false; return; }
        _t += Time.deltaTime;
        // Clamped so the last frame samples the curve's very end, not a point past Length.
        float x = Mathf.Min(_t, w.Length);
        w.At(x, _v);
        Target.localScale = new Vector3(_v[0], _v[1], _v[2]);
        // _t = -1 marks the wobble as idle; Update then does nothing until the next bounce.
        if (_t >= w.Length) { _t = -1f; enabled = false; }
    }
}

/// <summary>
/// The Sleeping Fog's drowsiness: while the fog is wanted, a player outside a
/// lit lantern's reach grows drowsy at a steady beat, and standing by a lantern
/// eases it. The fog also carries a quiet ambience of its own.
/// </summary>
internal sealed class FinalAscentSleepFog : MonoBehaviour
{
    // The level moves the beat: every 3 s; Extreme 2 s; Impossible 1.5 s.
    private const string Tag = "[FinalAscent]";
    private const float Rate = 3f, RateExtreme = 2f, RateImpossible = 1.5f;
    private const float Amount = .025f;                // out of 1 = the whole bar
    private const string Key = "sleepfog";
    private const float Volume = .55f;

    private float _since;
    private float _healAt;
    private static float RateNow()
    {
        float fb = FinalAscentWeatherApi.Impossible(Key) ? RateImpossible
                 : FinalAscentWeatherApi.Extreme(Key) ? RateExtreme : Rate;
        return FinalAscentWeatherApi.F(Key, "every", fb);
    }
    private static float AmountNow() => FinalAscentWeatherApi.F(Key, "amount", Amount);
    private float _counter;
    private const float Warmup = 2f;         // no drowsiness in the first seconds

    internal static void Run(bool on)
    {
        FinalAscentFogWorms.Run(on);
        // The holder object is created once and kept across scene loads; later runs only reset it.
        if (on && _instance == null)
        {
            var go = new GameObject("FA_SleepFog");
            UnityEngine.Object.DontDestroyOnLoad(go);
            _instance = go.AddComponent<FinalAscentSleepFog>();
            FinalAscentGloomBand.Install();
            FinalAscentFogVoices.Install();
        }
        if (_instance == null) return;
        // Turning the fog on or off resets the beat, the warmup and the one-time notice; a new run
        // logs its notice again.
        _instance._counter = 0f;
        _instance._since = 0f;
        _instance._told = false;
        if (on)
            Plugin.Log.LogInfo($"{Tag} Sleeping Fog level {FinalAscentWeatherApi.Level(Key)}: drowsiness " +
                $"{AmountNow()*100f:0.#} every {RateNow():0.#} s, one Early Worm per " +
                $"player every {FinalAscentFogWorms.EveryNow():0} s.");
    }

    private AudioSource _voice;
    private static FinalAscentSleepFog _instance;
    private const float LanternHeal = .025f;   // one drop eased per second by a lantern
    private const float LanternReachFallback = 6f;
    // One lantern's reach, read once from the faerie lantern's item: the radius
    // of its StatusField, else of its GloomSafeZone; failing both, 6 m.
    private static float _lanternReach = -1f;

    // The ambience found for the active scene.
    private static AudioClip _borrowed;
    private static bool _borrowedOwn;
    private static int _borrowedScene;

    // Preferred ambience clips, tried in this order.
    private static readonly string[] Wishes = { "Au_Ambience_Cavern", "Au_Ambience_Night", "Au_Ambience_WindLow" };

    private void Update()
    {
        float lift = FinalAscentSleepFogSky.Lift;
        Sing(lift);
        // Once the fog is no longer wanted, the warmup and the beat start over. The voice is still
        // updated first so it can fade out.
        if (!FinalAscentSleepFogSky.Wanted)
        {
            _since = 0f;
            _counter = 0f;
            return;
        }
        _since += Time.deltaTime;
        if (_since < Warmup) return;
        var me = Character.localCharacter;
        if (me == null || me.data == null || me.data.dead || me.refs == null || me.refs.afflictions == null) return;
        if (FinalAscentWeatherApi.Spares(me, Key)) return;
        bool lit = ByLantern(me.Center);
        if (lit) Soothe(me);
        _counter += Time.deltaTime;
        // The counter runs even by a lantern, so leaving the light does not trigger an instant
        // tick. With the default 3 s, the first drowsiness comes 3 s after the 2 s warmup.
        if (_counter <= RateNow()) return;
        _counter = 0f;
        // On a tick by a lantern the beat is used up without adding drowsiness. Soothe has already
        // eased it.
        if (lit) return;
        if (FinalAscentGloomBand.Drowning)
        {
            Tell("hands over to the real Gloom - its cold applies");
            return;
        }
        // This is checked after the lantern test, so any other gloom-safe zone still blocks
        // drowsiness, just without the easing.
        if (Peak.GloomSafeZone.CharacterProtectedFromStatus(me, out Peak.GloomSafeZone zone, out float dist))
        {
            Tell("keeps away from '" + (zone != null ? zone.name : "light") + "' " + $"({dist:0.#}m) - no drowsiness");
            return;
        }
        // FromAir is raised only for this one AddStatus call and always lowered in finally, even
        // if the call throws.
        FinalAscentOxygen.FromAir++;
        try
        {
            FinalAscentWeatherApi.AddStatus(Key, me.refs.afflictions, CharacterAfflictions.STATUSTYPE.Drowsy, AmountNow());
        }
        finally
        {
            FinalAscentOxygen.FromAir--;
        }
        Tell($"makes drowsy: {AmountNow()*100f:0.#} every {RateNow():0.#}s");
    }

    // Standing by a lantern eases one drop of drowsiness a second.
    private void Soothe(Character me)
    {
        // A lantern eases at most once per second: .025 a second, so a full bar takes 40 s.
        if (Time.time < _healAt) return;
        _healAt = Time.time + 1f;
        if (me.refs.afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Drowsy) > 0f)
            me.refs.afflictions.SubtractStatus(CharacterAfflictions.STATUSTYPE.Drowsy, LanternHeal, false, false);
    }

    private static bool ByLantern(Vector3 at)
    {
        float reach = LanternReach();
        var zones = Peak.GloomSafeZone.ALL_GLOOM_SAFE_ZONES;
        for (int i = 0; i < zones.Count; i++)
        {
            var z = zones[i];
            // Only a lit zone carrying a Lantern counts. Every such lantern uses the same reach,
            // not its own radius.
            if (z != null && z.isLit && Vector3.Distance(z.transform.position, at) <= reach && z.GetComponent<Lantern>() != null)
                return true;
        }
        return false;
    }

    private static float LanternReach()
    {
        // A reach of 0 or below means not read yet. With no item database, the fallback is
        // returned without caching, so it is tried again later.
        if (_lanternReach > 0f) return _lanternReach;
        var db = SingletonAsset<ItemDatabase>.Instance;
        if (db == null || db.itemLookup == null) return LanternReachFallback;
        _lanternReach = LanternReachFallback;
        foreach (var pair in db.itemLookup)
        {
            var item = pair.Value;
            if (item == null || FinalAscentNames.Plain(item.gameObject.name) != "Lantern_Faerie") continue;
            var field = item.GetComponentInChildren<StatusField>(true);
            var zone = item.GetComponentInChildren<Peak.GloomSafeZone>(true);
            float r = field != null ? field.radius : zone != null ? zone.statusProtectionRadius : 0f;
            // A radius of .5 m or less is ignored and the 6 m fallback stays. Only the first
            // faerie lantern found is read.
            if (r > .5f) _lanternReach = r;
            break;
        }
        return _lanternReach;
    }

    // ===== The hum under the fog =====
    //
    // On Sleeping the fog carries a voice of its own, faded with the sky's lift.
    // Search order, once per scene:
    //
    //   1. a loaded AudioSource whose object's name contains "Gloom";
    //   2. the preferred ambience clips (Wishes), played as they are;
    //   3. any loaded clip whose name starts with "Au_Ambience", pitched down;
    //   4. any looping clip longer than 10 s on a scene's source, pitched down;
    //   5. silence.

    private void Sing(float thick)
    {
        if (_voice == null)
        {
            // A voice is created only while the lift is above zero, and a missing clip means
            // silence for this frame.
            if (thick <= 0f) return;
            var clip = Borrow(out bool own);
            if (clip == null) return;
            _voice = gameObject.AddComponent<AudioSource>();
            _voice.clip = clip;
            _voice.loop = true;
            _voice.spatialBlend = 0f;
            _voice.volume = 0f;
            _voice.outputAudioMixerGroup = FinalAscentLarder.Bus();
            // Clips from steps 3 and 4 play at pitch .8; Gloom sources and preferred clips play as
            // they are.
            _voice.pitch = own ? 1f : .8f;
            _voice.Play();
        }
        _voice.volume = Volume * thick;
        // At zero lift the source is removed, so the next fog searches or reuses a clip again.
        if (thick <= 0f && _voice.isPlaying)
        {
            _voice.Stop();
            Object.Destroy(_voice);
            _voice = null;
        }
    }

    private static AudioClip Borrow(out bool own)
    {
        int scene = SceneManager.GetActiveScene().handle;
        // The clip is cached per scene handle. A null result is not cached, so the search runs
        // again on each call.
        if (_borrowed != null && _borrowedScene == scene)
        {
            own = _borrowedOwn;
            return _borrowed;
        }
        var clip = Search(out own);
        _borrowed = clip;
        _borrowedOwn = own;
        _borrowedScene = scene;
        return clip;
    }

    private static AudioClip Search(out bool own)
    {
        own = true;
        foreach (var src in Resources.FindObjectsOfTypeAll<AudioSource>())
        {
            if (src == null) continue;
            // A valid scene excludes assets loaded without being placed in a scene.
            if (src.gameObject.scene.IsValid() && src.clip != null
                && src.gameObject.name.IndexOf("Gloom", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                Plugin.Log.LogInfo($"{Tag} Sleeping Fog: ambience '{src.clip.name}' from '{src.gameObject.name}' borrowed.");
                return src.clip;
            }
        }

        var clips = Resources.FindObjectsOfTypeAll<AudioClip>();
        string names = "";
        // This list is only for the log; the clip array is reused in step 3.
        foreach (var c in clips)
            if (c != null && c.name.StartsWith("Au_Ambience", StringComparison.OrdinalIgnoreCase))
                names = names + (names.Length > 0 ? ", " : "") + c.name;
        Plugin.Log.LogInfo($"{Tag} Sleeping Fog: loaded ambience clips - {(names.Length > 0 ? names : "none")}.");

        foreach (var wish in Wishes)
        {
            var clip = FinalAscentLarder.Sound(wish);
            if (clip != null)
            {
                Plugin.Log.LogInfo($"{Tag} Sleeping Fog: ambience '{clip.name}'.");
                return clip;
            }
        }

        foreach (var c in clips)
        {
            if (c != null && c.name.StartsWith("Au_Ambience", StringComparison.OrdinalIgnoreCase))
            {
                own = false;
                Plugin.Log.LogInfo($"{Tag} Sleeping Fog: preferred clip not loaded - '{c.name}' used and pitched down.");
                return c;
            }
        }

        foreach (var src in Resources.FindObjectsOfTypeAll<AudioSource>())
        {
            if (src == null) continue;
            if (src.gameObject.scene.IsValid() && src.clip != null && src.loop && src.clip.length > 10f)
            {
                own = false;
                Plugin.Log.LogInfo($"{Tag} Sleeping Fog: ambient bed '{src.clip.name}' from '{src.gameObject.name}' borrowed and pitched down.");
                return src.clip;
            }
        }

        Plugin.Log.LogWarning($"{Tag} Sleeping Fog: no ambience found at all - it stays silent.");
        return null;
    }

    // ===== its own weather =====

    private bool _told;   // the one notice per run

    private void Tell(string what)
    {
        // Only the first notice per run is logged, whichever reason came first.
        if (_told) return;
        _told = true;
        Plugin.Log.LogInfo($"{Tag} Sleeping Fog {what}.");
    }
}

/// <summary>
/// Fades the fog's lift in or out over five seconds, once per day/night update.
/// </summary>
[HarmonyPatch(typeof(DayNightManager), "UpdateCycle")]
internal static class FinalAscentSleepFogSky
{
    private const float FadeSeconds = 5f;   // the fog swallowing the sky
    internal static bool Wanted;
    internal static float Lift;
    private static void Prefix()
        => Lift = Mathf.MoveTowards(Lift, Wanted ? 1f : 0f, Time.deltaTime / FadeSeconds);
}

/// <summary>
/// While the fog lifts in, the global MAXFOG is pulled toward .045 of its value,
/// so the fog visibly thickens.
/// </summary>
[HarmonyPatch(typeof(AmbienceManager), "Update")]
internal static class FinalAscentSleepFogSight
{
    private const float Thick = 0.045f;
    private static readonly int MaxFog = Shader.PropertyToID("MAXFOG");
    private static void Postfix()
    {
        float lift = FinalAscentSleepFogSky.Lift;
        if (lift <= 0f) return;
        float now = Shader.GetGlobalFloat(MaxFog);
        // This scales the value read this frame. It relies on AmbienceManager having set MAXFOG
        // again earlier in its Update; otherwise the value shrinks every frame. At full lift, 100
        // becomes 4.5.
        Shader.SetGlobalFloat(MaxFog, Mathf.Lerp(now, now * Thick, lift));
    }
}
