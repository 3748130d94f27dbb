using System.Collections.Generic;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace TrueFinalAscent;
using Player = Photon.Realtime.Player;

/// <summary>
/// Toxic sprouts: a bud is planted, the stalk grows, swells and throbs awhile, then the
/// native shroom's own trigger bursts and the stalk is removed a few seconds later.
/// The kinds are borrowed from the scene: the poison shroom, the bomb shroom and, for
/// Spore Bloom, the spore shroom (or a stand-in built from the poison shroom).
/// </summary>
internal static class FinalAscentSproutBeds
{
    private const string Tag = "[FinalAscent]";
    internal const float Rise = 0.1f;          // lifted clear of the grass it pokes up through
    private const float BornScale = 0.15f;     // the stalk is little when the bud lands
    private const float GrownAt = 0.7f;        // to full size by this share of the fuse
    private const float SwellScale = 1.35f;    // the ripe bud at 135%
    private const float ThrobSpeed = 26f;      // rad/s of the heartbeat in the last stretch
    private const float ThrobDepth = 0.06f;    // startling, not comedy
    private const float AfterBurst = 3f;       // the emptied stalk roots are gone after this
    private const float TooLate = 0.25f;       // don't bother sprouting with this little fuse left
    private const int PlantPerFrame = 4;

    /// <summary>Prefab names per kind: 0 = poison shroom, 1 = bomb shroom, 2 = spore shroom.
    /// Indices go over the wire.</summary>
    private static readonly string[] Kinds =
        { "Jungle_SporeMushroom", "Jungle_SporeMushroomExplo", "Forest_SporeFungus" };
    internal const byte SporeKind = 2;      // the spore shroom, grown only while Spore Bloom is on

    /// <summary>The "Spore Bloom" setting: when on, only spore shrooms grow. Changing it
    /// restarts this scene's search.</summary>
    internal static bool Spores
    {
        get => _spores;
        set
        {
            // Only a real change resets. The new setting wants other kinds, so the capped search
            // and its one-time warning start over for this scene.
            if (value != _spores)
            {
                _spores = value;
                _looks = 0;
                _toldMissing = false;
            }
        }
    }
    private static bool _spores;

    /// <summary>Spore Bloom on: only the spore kind; off: every other kind.</summary>
    private static bool Wanted(int i) => Spores ? i == SporeKind : i != SporeKind;

    /// <summary>A captured seed of a wanted kind exists.</summary>
    internal static bool Any
    {
        get
        {
            for (int i = 0; i < _seeds.Length; i++)
                if (_seeds[i] != null && Wanted(i)) return true;
            return false;
        }
    }

    /// <summary>The sprouts that have not burst yet.</summary>
    internal static int Unburst
    {
        get { int n = 0; for (int i = 0; i < _live.Count; i++) if (!_live[i].Burst) n++; return n; }
    }

    /// <summary>Host roll: one of the captured wanted kinds; with both the poison and the bomb
    /// shroom, the poison shroom with the chance ``poisonShare``. Returns 255 when none is
    /// captured.</summary>
    internal static byte PickKind(float poisonShare)
    {
        _have.Clear();
        for (byte i = 0; i < _seeds.Length; i++) if (_seeds[i] != null && Wanted(i)) _have.Add(i);
        // 255 is past every Kinds index, so Take rejects it if it is ever sent.
        if (_have.Count == 0) return 255;
        if (_have.Count == 1) return _have[0];
        // Two captured kinds happen only with Spore Bloom off, as the poison and bomb shrooms, so
        // 0 or 1 covers it. A poisonShare of 0.3 gives poison about 30% of the time, and 0 always
        // gives bomb.
        return UnityEngine.Random.value < poisonShare
            ? (byte)0
            : (byte)1;
    }

    // Buds can overlap a little - but not pile one on the same spot.
    internal static bool Crowded(Vector3 at, float apart)
    {
        // Burst stalks still count until they are removed. With apart 2, anything closer than 2
        // units is crowded, compared as squared distances under 4.
        for (int i = 0; i < _live.Count; i++)
            if ((_live[i].Where - at).sqrMagnitude < apart * apart) return true;
        return false;
    }

    // ---- live buds -------------------------

    private sealed class Sprout
    {
        internal int Id;
        internal byte Kind;                    // index into Kinds/_seeds
        internal Vector3 Where;
        internal Quaternion Turn;              // the stalk's rotation
        internal double Born;                  // on the FinalAscentWeatherCycle clock
        internal float Fuse;                   // the shared bud fuse, clamped
        internal int Scene;                    // the sprout never follows a map change
        internal GameObject Body;
        internal TriggerEvent Wick;            // the shroom's own trigger
        internal Vector3 Scale;                // the borrowed mushroom's own prefab scale
        internal bool Planted;
        internal bool Burst;
    }
    private static readonly List<Sprout> _live = new();
    private static readonly HashSet<int> _ids = new();

    /// <summary>Every copy runs the shared bud: ``kind`` (Kinds index) at ``spot`` (7 floats:
    /// position 3, rotation 4), ``born`` on the shared clock, ``fuse`` of at least 4 s - and
    /// skips a bud that arrived too late.</summary>
    internal static void Take(int id, byte kind, float[] spot, double born, float fuse)
    {
        if (spot == null || spot.Length < 7) return;
        // A repeated id is ignored, so a CatchUp resend of a bud already held does not plant a
        // second stalk.
        if (kind >= Kinds.Length || _ids.Contains(id)) return;
        // The cutoff uses the fuse as sent, before the 4 s floor below. With fuse 3 and 2.8 s
        // already gone, the bud is dropped.
        if (FinalAscentWeatherCycle.Elapsed(born) > fuse - TooLate) return;
        FinalAscentSproutBeds.Look(false);
        _ids.Add(id);
        _live.Add(new Sprout
        {
            Id = id,
            Kind = kind,
            Where = new Vector3(spot[0], spot[1], spot[2]),
            Turn = new Quaternion(spot[3], spot[4], spot[5], spot[6]),
            Born = born,
            Fuse = Mathf.Max(fuse, 4f),
            Scene = (int)SceneManager.GetActiveScene().handle
        });
    }

    /// <summary>Sends the buds still budding to one player (late join).</summary>
    internal static int CatchUp(PhotonView via, Player to)
    {
        int n = 0;
        for (int i = 0; i < _live.Count; i++)
        {
            Sprout one = _live[i];
            // This is the same cutoff Take applies, so nothing is sent that the receiver would
            // drop.
            if (one.Burst || FinalAscentWeatherCycle.Elapsed(one.Born) > one.Fuse - TooLate) continue;
            float[] spot = { one.Where.x, one.Where.y, one.Where.z, one.Turn.x, one.Turn.y, one.Turn.z, one.Turn.w };
            // The arguments follow Take's parameter order: id, kind, spot, born, fuse.
            via.RPC("RPC_FinalAscentSprout", to, one.Id, one.Kind, spot, one.Born, one.Fuse);
            n++;
        }
        return n;
    }

    /// <summary>Destroys every live stalk and forgets the bud ids.</summary>
    internal static int Clear()
    {
        int n = 0;
        for (int i = 0; i < _live.Count; i++)
            if (_live[i].Body != null) { Object.Destroy(_live[i].Body); n++; }
        _live.Clear();
        _ids.Clear();
        return n;
    }

    /// <summary>One frame of every budding stalk: plant, grow, swell + throb, burst on the
    /// fuse, then remove the emptied stalk a few seconds later. At most PlantPerFrame stalks
    /// are planted per frame.</summary>
    internal static void Grow()
    {
        if (_live.Count == 0) return;
        int budget = PlantPerFrame;
        int w = 0;
        for (int i = 0; i < _live.Count; i++)
        {
            Sprout one = _live[i];
            // Kept sprouts are compacted in order to the front. A retired one drops its id as
            // well.
            if (Step(one, ref budget)) _live[w++] = one;
            else _ids.Remove(one.Id);
        }
        if (w < _live.Count) _live.RemoveRange(w, _live.Count - w);
    }

    private static bool Step(Sprout one, ref int budget)
    {
        // Age comes from the shared clock, so every copy grows, throbs and bursts at the same
        // moment without further messages.
        float age = (float)FinalAscentWeatherCycle.Elapsed(one.Born);
        // A planted stalk that is gone, or a scene change, retires the sprout.
        if ((one.Planted && one.Body == null)
            || (int)SceneManager.GetActiveScene().handle != one.Scene)
        {
            if (one.Body != null) Object.Destroy(one.Body);
            return false;
        }
        // This is measured from birth: with a 6 s fuse the stalk goes at 9 s.
        if (age >= one.Fuse + AfterBurst) // the roots are gone a few seconds after the pop
        {
            if (one.Body != null) Object.Destroy(one.Body);
            return false;
        }
        if (!one.Planted)
        {
            // A bud never planted before its fuse is dropped unseen, with no burst.
            if (age >= one.Fuse) return false; // too late to plant: gone
            // A bud stays unplanted while its seed is not captured or its clone has no trigger. It
            // is retried each frame until its fuse runs out, and a failed plant costs no budget.
            if (budget <= 0 || !Plant(one)) return true; // its turn next frame
            budget--;
        }
        // A burst stalk keeps its last scale until AfterBurst removes it.
        if (one.Burst) return true;
        if (age >= one.Fuse) { Pop(one); return true; }
        one.Body.transform.localScale = one.Scale * Size(age, one.Fuse);
        return true;
    }

    /// <summary>The stalk grows to full size by ``GrownAt`` of the fuse, then the ripe bud
    /// swells and throbs harder as the burst nears.</summary>
    private static float Size(float age, float fuse)
    {
        // The fuse is at least 4 s, so there is no division by zero. The clamp holds a negative
        // age at the born size.
        float t = Mathf.Clamp01(age / fuse);
        // With a 10 s fuse at age 3.5 s, t is 0.5, so smoothstep(0.714) is about 0.80 and the size
        // about 0.83.
        if (t < GrownAt) return Mathf.Lerp(BornScale, 1f, Mathf.SmoothStep(0f, 1f, t / GrownAt));
        // Both branches give 1 at t = GrownAt, so there is no jump. At t = 0.85 swell is 0.5,
        // giving size 1.0875 with a ±3% throb. At the fuse it is 1.35 ±6%, from 1.269 to 1.431.
        float swell = (t - GrownAt) / (1 - GrownAt);
        // 26 rad/s is about 4.1 throbs a second.
        return Mathf.Lerp(1f, SwellScale, swell * swell)
            * (1f + Mathf.Sin(age * ThrobSpeed) * ThrobDepth * swell);
    }

    /// <summary>The burst: the shroom's own trigger fires; for the non-spore kinds the host
    /// (or an offline game) also records a poison deed.</summary>
    private static void Pop(Sprout one)
    {
        // Burst is set first, so a missing trigger or a throw never retries. The stalk just goes
        // at AfterBurst.
        one.Burst = true;
        if (one.Wick == null || GameUtils.instance == null) return; // no trigger to fire: just the vanish
        try { one.Wick.Trigger(); }
        catch (System.Exception exc)
        {
            Plugin.Log.LogWarning($"{Tag} Toxic sprout '{one.Body.name}' did not burst: {exc.Message}");
            return; // no burst, so no deed either
        }
        // Only the host, or an offline game, records the deed, so it counts once rather than once
        // per copy. Spore bursts record none.
        if (one.Kind != SporeKind && (!PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient))
            FinalAscentWeatherApi.Deed("x.poison", 202, 1f);
    }

    /// <summary>Clones the seed under the inactive nursery, strips the run-setting gates, the
    /// item-collision events and any bomb fuse, disables the trigger (Pop fires it), then
    /// places it at the bud's spot, small, in the bed.</summary>
    private static bool Plant(Sprout one)
    {
        GameObject seed = _seeds[one.Kind];
        if (seed == null) return false;
        Transform nursery = Nursery();
        // The nursery is inactive, so the clone wakes no component while it is stripped below. The
        // stalk first becomes active when it moves into the bed.
        GameObject clone = Object.Instantiate(seed, nursery, false); // inactive clone = inactive stalk
        if (clone == null) return false;
        clone.name = seed.name;
        // DestroyImmediate, not Destroy: a deferred destroy would leave these components on the
        // clone when it is activated in the bed this same frame.
        foreach (DisableBasedOnRunSettings gate in clone.GetComponentsInChildren<DisableBasedOnRunSettings>(true))
            Object.DestroyImmediate(gate);
        foreach (EventOnItemCollision net in clone.GetComponentsInChildren<EventOnItemCollision>(true))
            Object.DestroyImmediate(net);
        foreach (FinalAscentBombFuse kept in clone.GetComponentsInChildren<FinalAscentBombFuse>(true))
            Object.DestroyImmediate(kept);
        TriggerEvent wick = clone.GetComponent<TriggerEvent>();
        if (wick == null)
        {
            // Destroy is enough here, because the clone is still inactive under the nursery.
            Object.Destroy(clone);
            return false;
        }
        // Disabled so touching the stalk does not fire it. Pop calls Trigger directly at the fuse.
        wick.enabled = false; // fired by Pop instead
        clone.AddComponent<FinalAscentSproutMark>();
        // The seed sits under the attic with its local transform kept, so this is the prefab's
        // scale.
        one.Scale = seed.transform.localScale;
        // The lift of Rise is along the bud's own up, not world up.
        clone.transform.SetPositionAndRotation(one.Where + one.Turn * Vector3.up * Rise, one.Turn);
        clone.transform.localScale = one.Scale * BornScale;
        // Reparenting to the active bed is what activates the stalk. worldPositionStays keeps the
        // spot and size just set.
        clone.transform.SetParent(Bed(), true);
        foreach (LODGroup lod in clone.GetComponentsInChildren<LODGroup>(true))
            if (lod != null) lod.RecalculateBounds(); // bounds at the stalk's new place and size
        one.Body = clone;
        one.Wick = wick;
        one.Planted = true;
        return true;
    }

    private static Transform _bed;
    private static Transform Bed()
    {
        // The bed belongs to the scene. After a map change it reads null and a new one is made.
        if (_bed == null) _bed = new GameObject("FA_ToxicSprouts").transform;
        return _bed;
    }

    // ---- seeds: copies of the native shrooms, made at capture ----------

    private static Transform _attic;
    private static Transform Attic()
    {
        if (_attic == null)
        {
            var go = new GameObject("FA_ToxicSproutSeeds");
            go.SetActive(false); // inactive parent: the copies stay asleep
            // DontDestroyOnLoad keeps the seeds for the whole session across map changes.
            Object.DontDestroyOnLoad(go);
            _attic = go.transform;
        }
        return _attic;
    }
    private static Transform _nursery;
    private static Transform Nursery()
    {
        // Like the bed, the nursery is rebuilt after a map change.
        if (_nursery == null) { var go = new GameObject("FA_ToxicSproutNursery"); go.SetActive(false); _nursery = go.transform; }
        return _nursery;
    }

    private static readonly GameObject[] _seeds = new GameObject[Kinds.Length];
    private static int _lookScene;
    private static int _looks;                  // capture passes this scene
    private const float LookEvery = 8f;
    private const int MostLooks = 10;
    private static float _nextLook;
    private static bool _toldMissing;
    private static readonly List<byte> _have = new(2); // PickKind scratch

    /// <summary>Called before each bud: searches the current scene for the missing seeds, at
    /// most MostLooks passes per scene and LookEvery seconds apart unless ``now``.</summary>
    internal static void Look(bool now)
    {
        int scene = (int)SceneManager.GetActiveScene().handle;
        if (scene != _lookScene) { _lookScene = scene; _looks = 0; _toldMissing = false; }
        // ``now`` skips only the time gap, never the MostLooks cap. Ten passes 8 s apart end the
        // search about 72 s after the first.
        if (Complete() || _looks >= MostLooks || (!now && Time.unscaledTime < _nextLook)) return;
        _nextLook = Time.unscaledTime + LookEvery;
        _looks++;
        Capture(false);
        if (Spores) StandIn();
        // The search is over for this scene: say once what is missing.
        if (!Complete() && _looks >= MostLooks && !_toldMissing)
        {
            _toldMissing = true;
            Plugin.Log.LogWarning(Spores
                ? $"{Tag} Spore Bloom: neither the spore shroom nor the poison shroom (stand-in base) is loaded in scene '{SceneManager.GetActiveScene().name}' - no spore shrooms here until a map brings one (kept for the session from then on)."
                : $"{Tag} Toxic Sprouts: poison shroom {(_seeds[0] != null ? "found" : "missing")}, bomb shroom {(_seeds[1] != null ? "found" : "missing")} in scene '{SceneManager.GetActiveScene().name}' - search stopped for this map.");
        }
    }

    /// <summary>Copies, for each missing kind, a whole native shroom that carries a trigger.
    /// Our own stalks and bomb fuses are never captured. With ``all`` every missing kind is
    /// taken, else only the wanted ones.</summary>
    private static void Capture(bool all)
    {
        GameObject[] found = new GameObject[Kinds.Length];
        bool[] lived = new bool[Kinds.Length];
        foreach (TriggerEvent t in Resources.FindObjectsOfTypeAll<TriggerEvent>())
        {
            if (t == null || t.GetComponent<FinalAscentSproutMark>() != null
                || t.GetComponent<FinalAscentBombFuse>() != null) continue; // ours, or a bomb fuse
            GameObject go = t.gameObject;
            for (int i = 0; i < Kinds.Length; i++)
            {
                // once captured, never again
                if (_seeds[i] != null || !(all || Wanted(i) || BaseWanted(i))) continue;
                // Only exact names match, so an instance renamed with a "(Clone)" suffix is never
                // a seed.
                if (go.name != Kinds[i] || !Whole(go)) continue;
                bool fresh = go.scene.IsValid();
                // Resources.FindObjectsOfTypeAll also returns prefab assets, whose scene is not
                // valid. The first match is kept, except that a scene instance gives way to a
                // later asset.
                if (found[i] == null || (lived[i] && !fresh)) { found[i] = go; lived[i] = fresh; }
            }
        }
        for (int i = 0; i < Kinds.Length; i++)
        {
            if (found[i] == null) continue;
            // The copy goes under the inactive attic, so the seed never runs and the scene's own
            // shroom is left as it was.
            GameObject s = Object.Instantiate(found[i], Attic(), false);
            s.name = found[i].name + " (TFA)";
            _seeds[i] = s;
        }
    }

    // Spore Bloom without a spore shroom needs the poison shroom as the stand-in's base.
    private static bool BaseWanted(int i) =>
        Spores && i == 0 && _seeds[(int)SporeKind] == null;

    /// <summary>Every wanted kind is captured.</summary>
    private static bool Complete()
    {
        for (int i = 0; i < _seeds.Length; i++)
            if (_seeds[i] == null && Wanted(i)) return false;
        return true;
    }

    /// <summary>A shroom is captured only whole: active itself, with a SpawnGameObject and
    /// every child active.</summary>
    private static bool Whole(GameObject go)
    {
        if (!go.activeSelf || go.GetComponent<SpawnGameObject>() == null) return false;
        // Only direct children are checked.
        for (int c = 0; c < go.transform.childCount; c++)
            if (!go.transform.GetChild(c).gameObject.activeSelf) return false;
        return true;
    }

    // ---- capture-pass throttle -------------
    private static float _prepAt;
    private static int _prepScene;
    private static int _preps;              // capture passes this scene (two: mid-load + settled)
    private const float PrepareFirst = 3f;
    private const float PrepareAgain = 30f; // the settled re-look

    /// <summary>Spells call this ahead of their bud roll: up to two full capture passes per
    /// scene (PrepareFirst seconds after entering it, then PrepareAgain later), none at the
    /// airport or once every kind is kept.</summary>
    internal static void Prepare()
    {
        int scene = (int)SceneManager.GetActiveScene().handle;
        // The first pass comes 3 s after entering the scene and the second 30 s after the first.
        // There are never more than two.
        if (scene != _prepScene) { _prepScene = scene; _preps = 0; _prepAt = Time.unscaledTime + PrepareFirst; }
        if (_preps >= 2 || Time.unscaledTime < _prepAt || FinalAscentPlace.AtAirport() || AllKept()) return;
        _preps++;
        _prepAt = Time.unscaledTime + PrepareAgain;
        // With ``all``, every missing kind is taken whatever Spore Bloom is set to, so a later
        // toggle finds its kinds already kept.
        Capture(true);
        StandIn();
    }

    /// <summary>Every kind is captured.</summary>
    private static bool AllKept()
    {
        for (int i = 0; i < _seeds.Length; i++) if (_seeds[i] == null) return false;
        return true;
    }

    /// <summary>The spore shroom seed: with neither it nor a poison seed captured, the given
    /// poison shroom becomes the base; then the stand-in is built if needed. ``standIn`` tells
    /// whether the result is the stand-in.</summary>
    internal static GameObject SporeShroom(GameObject poison, out bool standIn)
    {
        // The given poison shroom is only a fallback. A captured seed always wins.
        if (_seeds[(int)SporeKind] == null && _seeds[0] == null && poison != null)
        {
            GameObject fix = Object.Instantiate(poison, Attic(), false);
            // The copy is named like Capture's copies.
            fix.name = Kinds[0] + " (TFA)";
            _seeds[0] = fix;
        }
        StandIn();
        GameObject got = _seeds[(int)SporeKind];
        standIn = got != null && got.name == StandInName;
        return got;
    }

    // ---- the spore shroom stand-in: a copy of the poison shroom with spore materials and
    // a cloud that inflicts Spores -----------------------
    private const string StandInName = "Forest_SporeFungus (TFA stand-in)";
    private const string CloudName = "VFX_SporeExplo (TFA)";
    private const string CloudShader = "SmokeParticle";
    private const string CloudPicture = "A_Texture 72";
    private const int CloudQueue = 3020;
    private static readonly KeyValuePair<string, Color>[] ShroomColors =
    {
        new("_BaseColor", new Color(0.2405f, 0.4057f, 0.1091f, 1f)),
        new("_Color1", new Color(0.4057f, 0.2383f, 0.0631f, 1f)),
        new("_Color21", new Color(0.4353f, 0.0997f, 0.0667f, 1f)),
        new("_Color3", new Color(0.8585f, 0.3037f, 0.4768f, 1f)),
        new("_HueShifts1", new Color(1.21f, -0.2f, -2.18f, -3.66f)),
        new("_Remap2", new Color(0.7094f, 0.94f, 0f, 0f)),
        new("_Remap3", new Color(0.1854f, 0.6004f, 0f, 0f)),
        new("_Tint", new Color(0.5943f, 0.5229f, 0.5186f, 1f))
    };
    private static readonly KeyValuePair<string, float>[] ShroomFloats =
    {
        new("_Flip2", 1f),
        new("_HueStr1", 0.281f)
    };
    private static readonly KeyValuePair<string, Color>[] CloudColors =
    {
        new("_AlphaRemap", new Color(0.5221f, 1f, 0f, 0f)),
        new("_BaseColor", new Color(1f, 1f, 1f, 1f)),
        new("_Color", new Color(1f, 0f, 0f, 1f)),
        new("_Color2", new Color(0.8191f, 0f, 1f, 1f)),
        new("_Color2Remap", new Color(0.7634f, 0.961f, 0f, 0f)),
        new("_Color3", new Color(2f, 0f, 0.3297f, 0.9569f)),
        new("_Color3Remap", new Color(0.0331f, 0.4295f, 0f, 0f)),
        new("_DistortionScroll", new Color(0f, 0.01f, 0f, 0f)),
        new("_FinalAlphaRemap", new Color(0f, 0.752f, 0f, 0f)),
        new("_TexScroll", new Color(0f, 0.01f, 0f, 0f)),
        new("_Tint", new Color(1f, 1f, 1f, 0f))
    };
    private static readonly KeyValuePair<string, float>[] CloudFloats =
    {
        new("_Alpha", 1f),
        new("_ClampAlpha", 1f),
        new("_Cull", 2f),
        new("_DebugCircleMask", 1f),
        new("_DepthFadeDistance", 4f),
        new("_Distortion", 0.05f),
        new("_DistortionScale", 5f),
        new("_Flip", 1f),
        new("_Opacity", 0.22f),
        new("_QueueOffset", 20f),
        new("_Roundness", 1.53f),
        new("_RoundnessExp", 4f),
        new("_ShadowStr", 0.249f),
        new("_SkyBrightnessValue", 0.97f),
        new("_SphereScale", 0f),
        new("_SunContribute", 0.66f),
        new("_SunGlowLighting", 2f),
        new("_TextureInfluence", 0.781f),
        new("_TextureRotateSpeed", 0.2f),
        new("_ZWrite", 1f)
    };
    private static readonly Color CloudTint = new(0.717f, 0.4343f, 0.4092f, 1f);
    /// <summary>
    /// This flag is only ever set, so one failed build stops every later try this session.
    /// </summary>
    private static bool _standInFailed;        // the build failed once; don't retry every pass

    private static void StandIn()
    {
        if (_seeds[(int)SporeKind] != null || _seeds[0] == null || _standInFailed) return;
        try
        {
            GameObject toxic = _seeds[0];
            GameObject stand = BuildStandIn(toxic, out string cloudLook);
            if (stand == null) { _standInFailed = true; return; }
            _seeds[(int)SporeKind] = stand;
            Plugin.Log.LogInfo($"{Tag} Spore shroom: not loaded in scene '{SceneManager.GetActiveScene().name}' - stand-in built from the poison shroom (spore material, spore cloud with status Spores, {cloudLook}).");
        }
        catch (System.Exception exc)
        {
            _standInFailed = true;
            Plugin.Log.LogWarning($"{Tag} Spore shroom: stand-in failed ({exc.GetType().Name}: {exc.Message}) - Spore Bloom grows no spore shrooms here.");
        }
    }

    private static GameObject BuildStandIn(GameObject poison, out string cloudLook)
    {
        cloudLook = "";
        SpawnGameObject sg = poison.GetComponent<SpawnGameObject>();
        if (sg == null || sg.toSpawn == null) { Plugin.Log.LogWarning($"{Tag} Spore shroom: the poison shroom has no cloud to copy - no stand-in."); return null; }
        Texture distortion = null;
        GameObject stand = Object.Instantiate(poison, Attic(), false);
        stand.name = StandInName;
        // Each original material gets one replacement, shared by every renderer that used it.
        Dictionary<Material, Material> seen = new();
        foreach (Renderer r in stand.GetComponentsInChildren<Renderer>(true))
        {
            Material[] mats = r.sharedMaterials;
            for (int i = 0; i < mats.Length; i++)
            {
                if (mats[i] == null) continue;
                if (!seen.TryGetValue(mats[i], out Material m))
                {
                    m = SporeShroomMaterial(mats[i]);
                    seen[mats[i]] = m;
                    if (distortion == null && mats[i].HasProperty("_Texture1"))
                        distortion = mats[i].GetTexture("_Texture1"); // the shroom's map, the cloud's distortion
                }
                mats[i] = m;
            }
            r.sharedMaterials = mats;
        }
        stand.GetComponent<SpawnGameObject>().toSpawn = SporeCloud(sg.toSpawn, distortion, out cloudLook);
        return stand;
    }

    /// <summary>A copy of the poison shroom's material with the spore colours and floats;
    /// its Texture2 takes its Texture1.</summary>
    private static Material SporeShroomMaterial(Material poison)
    {
        // HideAndDontSave also keeps the material from being unloaded as unused, so it lives on
        // with the seed that uses it.
        Material m = new(poison) { name = "M_SporeShroomSpores (TFA)", hideFlags = HideFlags.HideAndDontSave };
        // Properties the shader lacks are skipped, not added.
        foreach (var c in ShroomColors)
            if (m.HasProperty(c.Key)) m.SetColor(c.Key, c.Value);
        foreach (var f in ShroomFloats)
            if (m.HasProperty(f.Key)) m.SetFloat(f.Key, f.Value);
        if (m.HasProperty("_Texture1") && m.HasProperty("_Texture2"))
            m.SetTexture("_Texture2", m.GetTexture("_Texture1"));
        return m;
    }

    /// <summary>A copy of the poison cloud that inflicts Spores, tinted, fading by speed, with
    /// the spore cloud material. ``look`` names the material used.</summary>
    private static GameObject SporeCloud(GameObject poisonCloud, Texture distortion, out string look)
    {
        GameObject cloud = Object.Instantiate(poisonCloud, Attic(), false);
        cloud.name = CloudName;
        // Every AOE in the cloud, children included, now inflicts Spores.
        foreach (AOE aoe in cloud.GetComponentsInChildren<AOE>(true))
            aoe.statusType = CharacterAfflictions.STATUSTYPE.Spores;
        ParticleSystem ps = cloud.GetComponent<ParticleSystem>();
        if (ps != null)
        {
            ParticleSystem.MainModule main = ps.main;
            main.startColor = new ParticleSystem.MinMaxGradient(CloudTint);
            // White, fading to 0.353 alpha between speed 0 and 10.
            ParticleSystem.ColorBySpeedModule cbs = ps.colorBySpeed;
            Gradient grad = new();
            grad.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0.353f, 1f) });
            cbs.color = new ParticleSystem.MinMaxGradient(grad);
            // At speed 5 a particle's alpha is about 0.68, and from speed 10 up it is 0.353.
            cbs.range = new Vector2(0f, 10f);
            cbs.enabled = true;
        }
        ParticleSystemRenderer pr = cloud.GetComponent<ParticleSystemRenderer>();
        look = "poison cloud material";
        if (pr != null)
        {
            Material mat = SporeCloudMaterial(pr.sharedMaterial, distortion, out bool own);
            if (mat != null) { pr.sharedMaterial = mat; look = own ? "own 'Spore Clouds2'" : look; }
        }
        return cloud;
    }

    /// <summary>A new material on the "SmokeParticle" shader with the spore cloud settings,
    /// its picture and the shroom's distortion map; without the shader, the poison cloud's
    /// material is kept (``own`` false).</summary>
    private static Material SporeCloudMaterial(Material poisonMat, Texture distortion, out bool own)
    {
        own = false;
        // Shader.Find can miss a shader that is loaded, so every loaded shader is also searched.
        Shader sh = Shader.Find(CloudShader);
        if (sh == null)
        {
            foreach (Shader loaded in Resources.FindObjectsOfTypeAll<Shader>())
                if (loaded != null && loaded.name == CloudShader) { sh = loaded; break; }
        }
        if (sh == null)
        {
            Plugin.Log.LogWarning($"{Tag} Spore shroom: shader '{CloudShader}' not found - the spore cloud keeps the poison cloud's material.");
            return poisonMat;
        }
        Material m = new(sh) { name = "Spore Clouds2 (TFA)", hideFlags = HideFlags.HideAndDontSave };
        foreach (var c in CloudColors)
            if (m.HasProperty(c.Key)) m.SetColor(c.Key, c.Value);
        foreach (var f in CloudFloats)
            if (m.HasProperty(f.Key)) m.SetFloat(f.Key, f.Value);
        // The first loaded texture with that name is used, else the poison cloud's own picture.
        // With neither, the shader's default stays.
        Texture pic = Picture(CloudPicture);
        if (pic == null && poisonMat != null && poisonMat.HasProperty("_Textureu"))
            pic = poisonMat.GetTexture("_Textureu"); // the poison cloud's own picture
        if (pic != null && m.HasProperty("_Textureu")) m.SetTexture("_Textureu", pic);
        if (distortion != null && m.HasProperty("_DistortionTexture")) m.SetTexture("_DistortionTexture", distortion);
        m.EnableKeyword("_FLIP_ON");
        // 3020 is Unity's Transparent queue (3000) plus 20, the same offset as _QueueOffset.
        m.renderQueue = CloudQueue;
        own = true;
        return m;
    }

    /// <summary>A loaded Texture2D by name, or null.</summary>
    private static Texture Picture(string name)
    {
        foreach (Texture2D t in Resources.FindObjectsOfTypeAll<Texture2D>())
            if (t != null && t.name == name) return t;
        return null;
    }
}

/// <summary>Marks a spawned stalk and silences its audio sources.</summary>
internal sealed class FinalAscentSproutMark : MonoBehaviour
{
    private void Start()
    {
        // Start runs once the stalk is active in the bed.
        foreach (AudioSource source in GetComponentsInChildren<AudioSource>(true)) source.enabled = false;
    }
}
