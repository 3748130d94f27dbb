/*
 * Harmony patches and helpers for a flood hazard, working through the static state and handlers on
 * FinalAscentFlood. While the local player is gripped, sampled input is turned into struggle calls
 * and then cleared. Each day-cycle update feeds a daylight level to the flood, and remote sync
 * data feeds it vertical speeds. Jetpack use and stamina cost change inside the water, and each
 * character's PhotonView gets a tow-sync component. A procedural eel mesh and an RPC receiver pass
 * sea-creature events on to the flood, but only when the view's owner sent them.
 */
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace TrueFinalAscent;

[HarmonyPatch(typeof(CharacterInput), nameof(CharacterInput.Sample))]
static class FinalAscentClampInput
{
    static void Postfix(CharacterInput __instance)
    {
        // After the game has sampled this frame's input, the local player's jump and stick input
        // become struggle effort, and then all movement, jump and sprint input is cleared so the
        // character cannot move on its own.
        if (!FinalAscentFlood.Gripped) { return; }
        Character me = Character.localCharacter;
        // Only the local character's own input is touched; other CharacterInput instances and a
        // missing local character are left alone.
        if (me == null || me.input != __instance) { return; }
        // 0.09 is 0.3 squared, so the stick counts as pushed above 0.3 length; (0.2, 0.2) gives
        // 0.08 and does not count.
        FinalAscentFlood.Struggle(__instance.jumpWasPressed,
            __instance.movementInput.sqrMagnitude > 0.09f);
        __instance.movementInput = Vector2.zero;
        __instance.jumpWasPressed = false;
        __instance.jumpIsPressed = false;
        __instance.sprintIsPressed = false;
        __instance.sprintWasPressed = false;
        __instance.sprintToggleIsPressed = false;
        __instance.sprintToggleWasPressed = false;
    }
}

[HarmonyPatch(typeof(DayNightManager), nameof(DayNightManager.UpdateCycle))]
static class FinalAscentFloodDaylight
{
    /// <summary>
    /// One below Priority.First, so this postfix runs after postfixes at First and before those
    /// with lower priority.
    /// </summary>
    [HarmonyPriority(Priority.First - 1)]
    static void Postfix()
    {
        // UpdateCycle has already set the global sky colour, so this reads the value for the
        // current frame.
        float day = FinalAscentFlood.DayOf(Shader.GetGlobalColor(LowKey));
        // At night the level is scaled down; a NightWeight of 0.75 leaves a quarter of it.
        if (FinalAscentShockFrostGalaxy.Night) { day *= 1f - FinalAscentShockFrostGalaxy.NightWeight(); }
        FinalAscentFlood.Day = day;
    }

    private static readonly int LowKey = Shader.PropertyToID("SkyBottomColor");
}

[HarmonyPatch(typeof(CharacterMovement), "TryJetpack")]
static class FinalAscentFloodJetpack
{
    /// <summary>
    /// Returning false skips the original TryJetpack, and the method then reports false.
    /// </summary>
    static bool Prefix(Character ___character, ref bool __result)
    {
        if (!Blocks(___character)) { return true; }
        __result = false; return false;
    }

    internal static bool Blocks(Character who)
    {
        if (!FinalAscentFlood.Active || who == null || !who.IsLocal) { return false; }
        // A block lasts into the next frame even when uncovered. A block on frame 100 still holds
        // on a call at 101, which stamps 101 again. It releases only on a call at least two frames
        // after the last block, for example 100 then 102.
        if (!FinalAscentFlood.Covers(who.Center) && _blockedFrame < Time.frameCount - 1) { return false; }
        _blockedFrame = Time.frameCount;
        return true;
    }

    /// <summary>
    /// Starts far in the past, so the first uncovered call is not held by the one-frame carry-over.
    /// </summary>
    private static int _blockedFrame = -10;
}

[HarmonyPatch(typeof(CharacterSyncer), nameof(CharacterSyncer.OnDataReceived))]
static class FinalAscentFloodHeard
{
    static void Postfix(CharacterSyncData data, Character ___m_character)
    {
        if (!FinalAscentFlood.Active) { return; }
        // Called after each remote sync packet, handing the flood the sender's averaged vertical
        // speed.
        FinalAscentFlood.Hear(___m_character, data.averageVelocity.y);
    }
}

[HarmonyPatch(typeof(Character), nameof(Character.UseStamina))]
static class FinalAscentFloodClimbCost
{
    private static void Prefix(Character __instance, ref float usage)
    {
        if (!FinalAscentFloodClimbMark.Wet) { return; }
        // In water, small positive costs under 0.05 while on a rope become free; any other cost is
        // quartered, so 0.2 becomes 0.05.
        usage *= usage > 0f && usage < 0.05f && FinalAscentCanyonClimb.OnRope(__instance) ? 0f : 0.25f;
    }
}

[HarmonyPatch(typeof(Character), "Awake")]
static class FinalAscentFloodTowAttach
{
    static void Postfix(Character __instance)
    {
        PhotonView view = __instance.GetComponentInParent<PhotonView>();
        // Adds at most one tow-sync component per PhotonView, even if several characters share it.
        if (view == null || view.GetComponent<FinalAscentFloodTowSync>() != null) { return; }
        view.gameObject.AddComponent<FinalAscentFloodTowSync>();
        // PUN caches the components that hold RPC methods, so the cache is refreshed for the new
        // component's RPCs to be found.
        view.RefreshRpcMonoBehaviourCache();
    }
}

sealed class FinalAscentEelSink : MonoBehaviour
{
    private FinalAscentFlood _flood;

    private void FixedUpdate()
    {
        // The flood is looked up again on each physics step until it is found on this GameObject.
        if (_flood == null) { _flood = GetComponent<FinalAscentFlood>(); }
        if (_flood != null) { _flood.EelSinkStep(); }
    }
}

static class FinalAscentEelLook
{
    private static Mesh _mesh;

    /// <summary>
    /// Built once and cached. A destroyed mesh compares equal to null, so it is rebuilt.
    /// </summary>
    internal static Mesh MeshOf() => _mesh != null ? _mesh : _mesh = Raw().Done();

    private static Color C(float r, float g, float b) => new(r, g, b);

    /// <summary>
    /// Returns the unfinished builder. The body is lofted through ten rings between nose and tail
    /// points at ±H.
    /// </summary>
    internal static FinalAscentSeaLife.Builder Raw()
    {
        Color back   = C(0.16f, 0.15f, 0.11f);
        Color flank  = C(0.30f, 0.27f, 0.20f);
        Color throat = C(0.92f, 0.50f, 0.14f);
        Color belly  = C(0.52f, 0.36f, 0.20f);
        Color fin    = C(0.26f, 0.22f, 0.16f);
        Color lamp   = C(0.45f, 0.32f, 0.18f);
        Color rust   = C(0.60f, 0.55f, 0.36f);

        const float H = 0.50f;
        var b = new FinalAscentSeaLife.Builder { BendFrom = 0.32f, Tail = -0.5f };
        var rings = new[]
        {
            new FinalAscentSeaLife.Ring( 0.485f, 0.016f, 0.011f, 0.011f, -0.004f, back, throat),
            new FinalAscentSeaLife.Ring( 0.460f, 0.028f, 0.020f, 0.019f, -0.002f, back, throat),
            new FinalAscentSeaLife.Ring( 0.420f, 0.035f, 0.028f, 0.027f,  0.000f, back, throat),
            new FinalAscentSeaLife.Ring( 0.360f, 0.037f, 0.032f, 0.033f,  0.000f, back, throat),
            new FinalAscentSeaLife.Ring( 0.250f, 0.036f, 0.034f, 0.037f,  0.000f, back, belly),
            new FinalAscentSeaLife.Ring( 0.100f, 0.034f, 0.034f, 0.038f,  0.000f, back, belly),
            new FinalAscentSeaLife.Ring(-0.050f, 0.030f, 0.031f, 0.034f,  0.000f, back, belly),
            new FinalAscentSeaLife.Ring(-0.200f, 0.024f, 0.026f, 0.028f,  0.000f, back, belly),
            new FinalAscentSeaLife.Ring(-0.330f, 0.017f, 0.020f, 0.020f,  0.000f, back, belly),
            new FinalAscentSeaLife.Ring(-0.440f, 0.009f, 0.012f, 0.012f,  0.000f, back, belly),
        };
        var hull = b.Loft(rings, sides: 10,
            nose: new Vector3(0f, -0.004f, H), tail: new Vector3(0f,  0f, -H),
            noseColor: back, tailColor: back,
            (r, k, a) =>
            {
                // Colour by the cosine of the ring angle: above 0.35 it blends from flank to back,
                // reaching the midpoint at 0.675. Between -0.45 and 0.35 it stays flank, and below
                // that it blends toward the low colour, reaching it fully at -0.85.
                float c = Mathf.Cos(a);
                // The first four rings use the throat colour, as in the ring list above.
                Color low = r < 4 ? throat : belly;
                if (c > 0.35f)  { return Color.Lerp(flank, back, (c - 0.35f) / 0.65f); }
                if (c > -0.45f) { return flank; }
                return Color.Lerp(flank, low, Mathf.InverseLerp(-0.45f, -0.85f, c));
            });

            for (int i = 0; i < 6; i++)
            {
                // Six spots from 0.28 down to -0.37 in steps of 0.13, with the second value
                // alternating between 1.2 and 1.5.
                b.Spot(hull, 0.28f - 0.13f * i, 1.2f + 0.3f * (i % 2), 0.011f, 0.008f, rust, 5, 1f, true);
            }
            b.Eye(hull, 0.452f, 0.95f, 0.0055f, new Color(0.36f, 0.30f, 0.16f), 1f);

            b.Ribbon(hull, new Vector2[] {
                new Vector2(+0.492f, +2.1f), new Vector2(+0.445f, +1.95f),
            }, half: 0.0016f, C(0.07f, 0.05f, 0.04f),
               steps: 2, taper: false, mirror: true, lift: 1.5f);

        // side takes -1 then 1, mirroring the fin outline across x.
        for (int side = -1; side <= 1; side += 2)
        {
            Vector3[] outline =
            {
                new Vector3(side * 0.034f, -0.005f, 0.375f),
                new Vector3(side * 0.060f, -0.010f, 0.360f),
                new Vector3(side * 0.058f, -0.016f, 0.335f),
                new Vector3(side * 0.033f, -0.014f, 0.345f),
            };
            b.Fin(outline, fin, null);
        }

        // tk is the first vertex index of a strip of 17 vertex pairs from z 0.28 to -0.49, hanging
        // below the hull at angle PI.
        int tk = b.V.Count;
        for (int i = 0; i <= 16; i++)
        {
            float t = i / 16f, z = Mathf.Lerp(H - 0.22f, -H + 0.01f, t);
            float cy = hull.At(z, Mathf.PI).y + 0.004f;
            // The width ramps from 0.0048 at t = 0 to full by about t = 0.14, then tapers to
            // 0.0144 at the tail.
            float sw = 0.032f * Mathf.Clamp01(t * 6f + 0.15f) * (1f - 0.55f * t);
            b.Add(new Vector3(0f, cy, z),        fin, 0f);
            b.Add(new Vector3(0f, cy - sw, z),   lamp, 0f);
        }
        for (int i = 0; i < 16; i++)
        {
            // Pair i holds vertices k and k+1, and pair i+1 holds k+2 and k+3; two triangles fill
            // each of the 16 gaps.
            int k = tk + 2 * i;
            b.Tri(k, k + 1, k + 3);
            b.Tri(k, k + 3, k + 2);
        }
        b.Name = "FA_SeaLife_Eel";
        return b;
    }
}

public class FinalAscentSeaHazardSync : MonoBehaviour
{
    [PunRPC]
    public void RPC_FinalAscentEelShock(int place, int slot, Vector3 at, PhotonMessageInfo info)
    {
        PhotonView view = GetComponent<PhotonView>();
        // Calls are ignored unless the sender owns this PhotonView.
        if (view == null || info.Sender == null || info.Sender != view.Owner) { return; }
        FinalAscentFlood.HearEel(place, slot, at);
    }

    [PunRPC]
    public void RPC_FinalAscentClamSnap(int place, int find, float hold, PhotonMessageInfo info)
    {
        PhotonView view = GetComponent<PhotonView>();
        if (view == null || info.Sender == null || info.Sender != view.Owner) { return; }
        FinalAscentFlood.HearClam(place, find, hold);
    }

    [PunRPC]
    public void RPC_FinalAscentJellyPull(int seed, PhotonMessageInfo info)
    {
        PhotonView view = GetComponent<PhotonView>();
        if (view == null || info.Sender == null || info.Sender != view.Owner) { return; }
        Character me = GetComponent<Character>();
        // Falls back to a Character in the children when none is on this object.
        if (me == null) { me = GetComponentInChildren<Character>(); }
        FinalAscentFlood.HearJellyPull(me, seed);
    }
}
