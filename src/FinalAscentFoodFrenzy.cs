using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using UnityEngine;

namespace TrueFinalAscent;

/// <summary>
/// APO level 33 "Food Frenzy": food rains from the sky around every player and grows near the living,
/// hunger drains all the time, and every bite takes some of it away.
///
/// Rain is rolled by the host and sent to everyone in batched messages. Offline it spawns locally.
/// The garden is the other half: the host sprouts food near the living on a shared interval.
/// In the airport food still falls, but nothing grows.
///
/// Tiers: Extreme drains hunger twice as fast, Impossible makes toxic food poison whoever eats it,
/// and Nightmare swaps the rare cure in the rain for a rare explosive that hurts the eater.
/// When the level ends the rain tails off, the leftovers linger a while, and then everything is cleared.
/// </summary>
internal sealed class FinalAscentFoodFrenzy : MonoBehaviour
{
    private const string Tag = "[FinalAscent]";
    internal const string Key = "foodfrenzy";

    private const float HungerSlow = 0.025f;           // hunger per second, ~40s to full
    private const float HungerFast = 0.050f;           // at Extreme, ~20s
    private const float BiteRelaxed = 0.10f;           // relaxed tier: a bite takes away more hunger
    private const float BiteNormal = 0.075f;           // hunger a bite takes away
    private const float RainRelaxed = 1.3f;            // relaxed tier spawns a little more food
    private const float Venom = 0.05f;                 // toxic bite: a little poison
    private const float BoomHurt = 0.25f;              // injury from an explosive bite
    internal const float BoomRain = 0.02f;             // chance a rained piece is an explosive (Nightmare)
    internal const float BoomGarden = 0.03f;           // chance a garden piece is an explosive
    private const float CureRain = 0.02f;              // chance a rained piece is a cure (below Nightmare)
    private const float PerSecond = 2.5f;              // rain pieces per second, per player
    private const int FallingPerPlayer = 60;           // most rain pieces alive at once, per player...
    private const int MostFalling = 240;               // ...and most overall
    private const float SendEvery = 0.2f;              // at most one rain message a fifth of a second
    private const float GrowLeast = 0.55f;             // sprout interval range
    private const float GrowMost = 1.1f;
    private const float Tail = 3f;                     // the rain keeps going this long after the level ends
    private const float Leftover = 10f;                // then the leftovers stay this long before clearing
    private const float HungerDelay = 3f;              // grace before hunger starts on a fresh rain
    private static float _hungerFrom;

    private const float Late = 5f;                     // Closed stays true this long after the clear-up
    private static float _leftUntil = -1f;

    internal static float HungerNow => FinalAscentWeatherApi.F(Key, "hunger", FinalAscentWeatherApi.AtLeast(Key, ApoLevel.Extreme) ? HungerFast : HungerSlow);
    internal static float BiteNow => FinalAscentWeatherApi.F(Key, "bite", FinalAscentWeatherApi.Relaxed(Key) ? BiteRelaxed : BiteNormal);
    /// <summary>
    /// Returned as a multiplier of PerSecond, not as a rate. With no override, relaxed gives 3.25 /
    /// 2.5 = 1.3, and otherwise it is 1.
    /// </summary>
    private static float RainNow => FinalAscentWeatherApi.F(Key, "food", PerSecond * (FinalAscentWeatherApi.Relaxed(Key) ? RainRelaxed : 1f)) / PerSecond;
    private static bool VenomNow => FinalAscentWeatherApi.AtLeast(Key, ApoLevel.Impossible);
    internal static bool BoomNow => FinalAscentWeatherApi.Nightmare(Key);
    /// <summary>
    /// This stays true through the tail after the level ends, so rain keeps falling then. Hunger
    /// does not, because Update checks Wanted for that.
    /// </summary>
    internal static bool Active => Wanted || _tailUntil > 0f;
    /// <summary>
    /// _closedAt starts at -100, so this stays false until the first clear-up.
    /// </summary>
    internal static bool Closed => !Wanted && Time.time - _closedAt < Late;
    private static float _tailUntil = -1f;
    private static float _closedAt = -100f;

    internal static readonly string[] Growl = { "Au_DMG_Hunger1", "Au_DMG_Hunger2", "Au_DMG_Hunger3", "Au_DMG_Hunger4", "Au_DMG_Hunger5", "Au_DMG_Hunger6", "Au_DMG_Hunger7", "Au_DMG_Hunger8" };

    internal static void Run(bool on)
    {
        Ensure();
        bool was = Wanted;
        Wanted = on;
        if (on)
        {
            FinalAscentFoodBushStock.Warm();

            _tailUntil = -1f; _leftUntil = -1f;   // rain back on: cancel any pending clear-up
            if (!was)                          // a new rain: fresh counts, and a beat before hunger
            {
                _instance._owed.Clear();
                _instance._nextGrow = Time.time + Random.Range(GrowLeast, GrowMost);
                double secs = FinalAscentWeatherApi.RunningFor(Key);   // a late start's clock is already running
                // For example, a run already 1s old gets 2s of grace, and one 3s or older gets
                // none.
                _hungerFrom = Time.time + Mathf.Max(0f, HungerDelay - (secs > 0 ? (float)secs : 0f));
                if (FinalAscentPlace.AtAirport()) Note("in the airport - food falls under the roof, nothing grows (no natural ground there).");
            }
        }
        else if (was) _tailUntil = Time.time + Tail;     // level over: the rain tails off
        FinalAscentRavenous.Run(on);
    }

    // Nothing running and the level not wanted: start a tail so leftovers get cleared.
    internal static void Linger()
    {
        // Skipped while a leftover wait is pending, so it can't restart a clear-up countdown
        // already under way.
        if (!Active && _leftUntil <= 0f && !FinalAscentWeatherApi.Wants(Key)) _tailUntil = Time.time + Tail;
    }

    private static FinalAscentFoodFrenzy _instance;

    internal static void Ensure()
    {
        if (_instance != null) return;
        var go = new GameObject("FA_FoodFrenzy");
        // Kept across scene loads. Run calls Ensure before it touches _instance.
        Object.DontDestroyOnLoad(go);
        _instance = go.AddComponent<FinalAscentFoodFrenzy>();
    }

    private readonly Dictionary<Character, float> _owed = new();   // per player, rain pieces owed (fractions carried over)
    /// <summary>
    /// Each piece takes ten floats in this order: 3 position, 4 rotation, 3 sway. _looks, _ids and
    /// _items hold one entry per piece in the same order.
    /// </summary>
    private readonly List<float> _spots = new();      // pending rain message: position, rotation and sway per piece
    private readonly List<byte> _looks = new();
    private readonly List<int> _ids = new();
    private readonly List<int> _items = new();        // custom item per piece, -1 for plain food
    private bool _anyItem;
    private float _nextGrow;
    private float _sendAt;

    internal static bool Wanted;
    private static readonly List<Character> LivingNow = new();

    private void Update()
    {
        FinalAscentFoodLook.Prepare();
        FinalAscentFoodBushStock.Tick();
        FinalAscentFoodGarden.Flush();

        // Shutdown chain: Run(false) at time t starts the tail, the leftover wait begins at t+3,
        // and Close clears everything at t+13. Closed then stays true until t+18. A Run(true)
        // anywhere in between cancels it.
        if (_tailUntil > 0 && !Wanted && Time.time >= _tailUntil) { _tailUntil = -1f; _leftUntil = Time.time + Leftover; }
        if (_leftUntil > 0 && !Wanted && Time.time >= _leftUntil) Close();
        FinalAscentRavenousLook.Tick();
        bool working = Active && !FinalAscentWeatherCalm.Now && (FinalAscentPlace.InRun() || (FinalAscentPlace.AtAirport() && FinalAscentWeatherApi.Owns(Key)));
        // Ticked every frame, even when idle, and told false then.
        FinalAscentRavenous.Tick(Wanted && working);
        if (!working) return;         // nothing new happens outside a run

        // During the tail only the rain goes on. Hunger stops as soon as the level is no longer
        // wanted.
        if (Wanted) Hunger();
        Rain();
        if (!PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient)
            if (!FinalAscentPlace.AtAirport()) Grow();
    }

    private static void Close()
    {
        _tailUntil = -1f; _leftUntil = -1f;
        _closedAt = Time.time;
        int fallen = FinalAscentFood.FadeRain();
        int rooted = FinalAscentFoodGarden.Clear();
        FinalAscentRavenous.Clear();
        Note($"Tail over - {fallen} rain foods and {rooted} garden plants vanish. {FinalAscentFoodLook.Counted()}");
    }

    private static void Hunger()
    {
        var cr = Character.localCharacter;
        if (cr == null || cr.data == null || cr.data.dead || cr.refs == null || cr.refs.afflictions == null
            || Time.time < _hungerFrom || FinalAscentWeatherApi.Spares(cr, Key)) return;
        // Ravenous takes over the drain instead of adding to it.
        if (FinalAscentRavenous.Live)
        {
            FinalAscentRavenous.Starve(cr.refs.afflictions, Time.deltaTime);
            return;
        }
        // Scaled by frame time, so 0.025 per second is about 0.0004 a frame at 60 fps.
        FinalAscentWeatherApi.AddStatus(Key, cr.refs.afflictions, CharacterAfflictions.STATUSTYPE.Hunger, HungerNow * Time.deltaTime);
    }

    private void Rain()
    {
        if (!FinalAscentFoodLook.Ready) return;                      // the rain belongs to the host alone
        if (PhotonNetwork.InRoom && !PhotonNetwork.IsMasterClient) return;

        var livingAll = FinalAscentShroomRain.Living(LivingNow);
        float combo = FinalAscentRavenous.More;
        // The cap counts both pieces already alive and ones queued but not yet sent. For example,
        // 3 living gives 180, and 5 or more gives 240. This is then scaled by the combo, so 5
        // players at 1.5 gives 360.
        int cap = Mathf.RoundToInt(Mathf.Min(MostFalling, FallingPerPlayer * Mathf.Max(1, livingAll.Count)) * combo);
        foreach (var cr in livingAll)
        {
            // Dropping the owed fraction means no backlog pours down when they step out.
            if (FinalAscentFoodLook.Sheltered(cr)) { _owed.Remove(cr); continue; }   // nothing falls on you under cover
            _owed.TryGetValue(cr, out float due);
            // Per player at 60 fps with no multipliers, this adds 2.5 / 60 ≈ 0.042 a frame, or a
            // piece about every 24 frames.
            due += Time.deltaTime * PerSecond * RainNow * combo;
            while (due >= 1f)
            {
                // A piece that can't be placed is still paid off, so it is dropped rather than
                // tried again next frame.
                due -= 1f;
                if (FinalAscentFood.Falling + _ids.Count >= cap || !FinalAscentFoodLook.Aim(cr.Center, out Vector3 at)) continue;   // full sky or nowhere to aim: this piece is skipped
                var dir = Random.rotationUniform;
                var sway = Random.onUnitSphere * Random.Range(1f, 5f);
                _spots.Add(at.x); _spots.Add(at.y); _spots.Add(at.z);
                _spots.Add(dir.x); _spots.Add(dir.y); _spots.Add(dir.z); _spots.Add(dir.w);
                _spots.Add(sway.x); _spots.Add(sway.y); _spots.Add(sway.z);
                int item = FinalAscentRavenous.Scenery ? FinalAscentRavenousLook.PickFall() : -1;
                _looks.Add(item >= 0 ? FinalAscentFoodLook.AnyFall() : RainLook());
                _items.Add(item);
                _anyItem |= item >= 0;
                _ids.Add(FinalAscentShroomReaper.Ids(1));
            }
            _owed[cr] = due;
        }

        // Between sends the pieces pile up. For example, 4 players at 2.5 each over 0.2s make
        // about 2 pieces a message.
        if (_ids.Count > 0 && Time.time >= _sendAt)    // several pieces, one message
        {
            _sendAt = Time.time + SendEvery;
            // Copied out first because the lists are cleared and reused straight after.
            var spots = _spots.ToArray();
            var looks = _looks.ToArray();
            var ids = _ids.ToArray();
            var items = _anyItem ? _items.ToArray() : null;   // plain rain keeps the shorter message
            _spots.Clear(); _looks.Clear(); _ids.Clear(); _items.Clear(); _anyItem = false;
            if (!(items != null
                ? FinalAscentShroomReaper.Broadcast("RPC_FinalAscentFoodRainX", spots, looks, ids, items)
                : FinalAscentShroomReaper.Broadcast("RPC_FinalAscentFoodRain", spots, looks, ids)))
                FinalAscentFoodLook.Spawn(spots, looks, ids, items);   // offline or solo: here, now
        }
    }

    // A rare roll in the rain: an explosive at Nightmare, a cure below it.
    private static byte RainLook()
    {
        // The same 2% roll applies either way. If the chosen special isn't ready, the piece falls
        // back to ordinary food rather than rolling again.
        if (Random.value < (BoomNow ? BoomRain : CureRain))
        {
            if (BoomNow) { if (FinalAscentFoodLook.BoomReady) return FinalAscentFoodLook.BoomKey; }
            else { if (FinalAscentFoodLook.CureReady) return FinalAscentFoodLook.CureKey; }
        }
        return FinalAscentFoodLook.AnyFall();
    }

    private void Grow()
    {
        if (Time.time < _nextGrow) return;
        var roots = FinalAscentShroomRain.Living();
        var shelter = new List<Character>(roots);
        // shelter starts as a copy of every living player, and sheltered players are then added
        // again, so each of them counts twice.
        foreach (var cr in roots) if (FinalAscentFoodLook.Sheltered(cr)) shelter.Add(cr);
        int skim = Mathf.Max(1, shelter.Count);
        // For example, 3 living with 1 of them sheltered gives 4, so the 0.55–1.1s interval
        // becomes about 0.14–0.28s before GardenMore divides it further. With nobody alive the
        // timer still advances, but nothing sprouts.
        _nextGrow = Time.time + Random.Range(GrowLeast, GrowMost) / (skim * FinalAscentRavenous.GardenMore);   // one sprout an interval, shared across everyone
        if (roots.Count > 0) FinalAscentFoodGarden.Sprout(shelter, roots);
    }

    // A local bite of rained or garden food: the effect, the sounds, and telling the others
    internal static void Eat(FinalAscentFood food, Character who)
    {
        // Only the eating client applies the effects. The others learn of it through the RPC below
        // and run Heard.
        if (food == null || who == null || !who.IsLocal) return;
        if (who.refs == null || who.refs.afflictions == null) return;
        if (FinalAscentWeatherApi.Immune(who, Key)) return;
        // Custom items, and any food while Ravenous is live, are never explosive or toxic.
        bool item = food.Item >= 0 || FinalAscentRavenous.Live;
        bool boom = !item && FinalAscentFoodLook.IsBoom(food.name);
        FinalAscentWeatherApi.Deed(Key, 239, 1f);
        var at = food.Middle();
        if (boom)
        {
            FinalAscentWeatherApi.AddStatus(Key, who.refs.afflictions, CharacterAfflictions.STATUSTYPE.Injury, BoomHurt);
            FinalAscentFoodLook.Boom(at);
            FinalAscentBadges.Earn("explosivemeal");
        }
        else
        {
            who.refs.afflictions.SubtractStatus(CharacterAfflictions.STATUSTYPE.Hunger, BiteNow, false, false);
            if (!item && VenomNow && FinalAscentFoodLook.IsToxic(food.name))
                FinalAscentWeatherApi.AddStatus(Key, who.refs.afflictions, CharacterAfflictions.STATUSTYPE.Poison, Venom);
            // This checks food.Item, not item, so a plain cure still works while Ravenous is live.
            if (food.Item < 0 && FinalAscentFoodLook.IsCure(food.name))
                FinalAscentFoodLook.Sip(who, item);
            FinalAscentFoodLook.Chomp(at);
            FinalAscentFoodLook.Puff(at);
        }
        int id = food.Id, slot = food.Slot;
        // Rain pieces are nibbled away, while garden pieces are handed back to the garden by slot.
        if (slot == FinalAscentFood.RainSlot)
        {
            if (food.Nibble()) food.Vanish();
        }
        else FinalAscentFoodGarden.Eaten(id, slot);
        // The boom flag lets the others play the explosion instead of the chomp.
        if (PhotonNetwork.InRoom && who.refs.view != null)
            who.refs.view.RPC("RPC_FinalAscentFoodEaten", RpcTarget.Others, id, slot, at, boom);   // everyone else sees it go
    }

    // Someone else's bite: play it here and take the piece away
    internal static void Heard(int id, int slot, Vector3 at, bool boom)
    {
        if (boom) FinalAscentFoodLook.Boom(at);
        else FinalAscentFoodLook.Chomp(at);
        // Rain pieces get their puff inside RainEaten, so it is only added here for garden pieces.
        if (slot == FinalAscentFood.RainSlot) FinalAscentFood.RainEaten(id);
        else
        {
            FinalAscentFoodLook.Puff(at);
            FinalAscentFoodGarden.Eaten(id, slot);
        }
    }

    internal static void Note(string what) => Plugin.Log.LogInfo($"{Tag} Food Frenzy: {what}");
    internal static void Warn(string what) => Plugin.Log.LogWarning($"{Tag} Food Frenzy: {what}");
}
