using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Peak;
using Peak.Island;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace TrueFinalAscent;
using Player = Photon.Realtime.Player;

/// <summary>
/// Mobs, spiders, zombies, bee swarms, ravens, capybaras, antlions and condors in the timestop. A
/// creature inside the holding zone is frozen where it stands: its rigidbody is parked, its animators
/// are stopped, its sounds and particles are paused. It is put back as it was when the zone lets go
/// or when it drifts out.
///
/// Touching a frozen mob, zombie, bee swarm, raven or capybara shatters it. The shatter is asked for
/// through the sync RPC so every client breaks the same body, and the shattered ones are remembered so
/// a player who joins later is sent them too.
/// </summary>
internal static class FinalAscentShockFrostCreatures
{
    private const string Tag = "[FinalAscent] Flash Freeze:";

    // What a creature is, for the wire.
    internal const byte MobKind = 1, SpiderKind = 2, ZombieKind = 3, BeeKind = 4, RavenKind = 5, CapyKind = 6, AntlionKind = 7, CondorKind = 8;
    /// <summary>
    /// Indexed by kind byte; slot 0 has no kind. A new kind needs its name at the matching index.
    /// </summary>
    private static readonly string[] KindNames = { "-", "mob", "spider", "zombie", "bee swarm", "raven", "capybara", "antlion", "condor" };
    // What lies over a bee's colour shader while the swarm is frozen (the shader reads _BaseColor).
    private static readonly Color Ice = new(0.72f, 0.88f, 1f, 1f);
    /// <summary>
    /// The property IDs are looked up once and reused for every swarm.
    /// </summary>
    private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
    private static readonly int ColorId = Shader.PropertyToID("_Color");

    /// <summary>
    /// Recheck and TouchEvery are in seconds; TouchReach, Margin, ZombieTouch and SpotReach are in
    /// world units; AskAgain is in seconds.
    /// </summary>
    private const float Recheck = 0.25f;
    private const float TouchEvery = 0.1f;
    private const float TouchReach = 4f;
    private const float Margin = 0.15f;
    private const float ZombieTouch = 0.4f;
    private const float AskAgain = 1f;
    private const float SpotReach = 0.75f;

    private sealed class Held
    {
        internal Component Who;
        internal GameObject Root;
        internal byte Kind;
        internal int Id;                                // the photon view; 0 when the creature has none to name
        internal Rigidbody Rig;
        internal bool SetKin, SetCon;
        internal RigidbodyConstraints Con;
        internal Animator[] Anims;
        internal float[] Speeds;
        internal Renderer[] Looks;                       // cached for the player contact test
        internal Character Figure;                       // a zombie's ragdoll, while it is frozen
        internal bool RagKin;
        internal float Force;
        internal MobItem Item;                           // a mob's carry half, while it is frozen
        internal StatusFieldBase Field;                  // a bee swarm's sting, while it is frozen
        internal bool PausedParts;
        internal List<AudioSource> Paused;
        internal ParticleSystemRenderer Tinted;          // the swarm's renderer, tinted while frozen
        internal MaterialPropertyBlock Block;            // ... and the property block it had before
        /// <summary>
        /// Asked starts at -10, so the AskAgain pause never blocks the first request: now - (-10)
        /// is at least 10 when now is 0.
        /// </summary>
        internal float Next, Asked = -10f;
        internal bool Gone;                              // the object is destroyed; do not put it back
    }

    // What is held now, and the ones turned down with the time to ask about them again.
    private static readonly Dictionary<Component, Held> Frozen = new();
    private static readonly Dictionary<Component, float> Waiting = new();
    // How every shattered creature is known: a live object's view ID, or for one without a view,
    // a key made from where it was and what it was.
    private static readonly Dictionary<int, Spot> Gone = new();
    // Sent by another player, waiting until the camp is not being built.
    private static readonly List<Spot> Pending = new();

    private static readonly HashSet<Character> Figures = new();
    private static readonly HashSet<Item> FrozenItems = new();
    private static readonly HashSet<StatusFieldBase> StillFields = new();
    private static readonly Dictionary<MushroomZombie, Character> ZombieFigures = new();
    /// <summary>
    /// Keyed by the wobble's instance ID; the value may be null.
    /// </summary>
    private static readonly Dictionary<int, Capybara> Wobbles = new();
    private static readonly Dictionary<int, float> LetGoAt = new();
    /// <summary>
    /// Scratch buffers reused on every pass; they are emptied after each use.
    /// </summary>
    private static readonly List<Held> Hits = new();
    private static readonly List<Renderer> Found = new();

    /// <summary>
    /// Any of these may be null, and every use checks first.
    /// </summary>
    private static readonly AccessTools.FieldRef<Mob, Rigidbody> MobRig = FinalAscentShockFrost.SafeRef<Mob, Rigidbody>("rig");
    private static readonly AccessTools.FieldRef<Mob, bool> MobAttacking = FinalAscentShockFrost.SafeRef<Mob, bool>("attacking");
    private static readonly AccessTools.FieldRef<FrogTongue, Character> FrogTarget = FinalAscentShockFrost.SafeRef<FrogTongue, Character>("_targetCharacter");
    private static readonly AccessTools.FieldRef<FrogTongue, bool> FrogThrown = FinalAscentShockFrost.SafeRef<FrogTongue, bool>("_thrown");
    private static readonly AccessTools.FieldRef<FrogTongue, float> FrogTongueLength = FinalAscentShockFrost.SafeRef<FrogTongue, float>("_tongueLength");
    private static readonly AccessTools.FieldRef<Spider, Character> SpiderTarget = FinalAscentShockFrost.SafeRef<Spider, Character>("targetPlayer");
    private static readonly AccessTools.FieldRef<MushroomZombie, Character> ZombieSource = FinalAscentShockFrost.SafeRef<MushroomZombie, Character>("spawnedFromCharacter");
    private static readonly AccessTools.FieldRef<Condor, Condor.CondorState> CondorStateOf = FinalAscentShockFrost.SafeRef<Condor, Condor.CondorState>("_state");
    private static readonly AccessTools.FieldRef<Condor, Character> CondorTarget = FinalAscentShockFrost.SafeRef<Condor, Character>("_targetChar");
    private static readonly AccessTools.FieldRef<CharacterAnimations, float> AnimForce = FinalAscentShockFrost.SafeRef<CharacterAnimations, float>("forceSpeed");
    /// <summary>
    /// A method that cannot be found leaves null here, and each call site checks for it.
    /// </summary>
    private static readonly MethodInfo FrogLetGo = AccessTools.Method(typeof(FrogTongue), "LetGo");
    private static readonly MethodInfo CondorGiveUp = AccessTools.Method(typeof(Condor), "GiveUp");
    private static readonly MethodInfo MobStateOf = AccessTools.PropertyGetter(typeof(Mob), "mobState");
    private static readonly MethodInfo InputReset = AccessTools.Method(typeof(CharacterInput), "ResetInput");

    private static bool _holding;
    private static int _froze, _released, _shattered, _letGo, _drops;

    private struct Spot
    {
        internal int Id;
        internal Vector3 At;
        internal byte Kind;
        internal bool Runtime;                           // instantiated at run time rather than part of the scene
        internal int Inst;                               // whose body this spot was - so a recycled view ID is not it
    }

    internal static void Listen()
    {
        // A second call does nothing, so the handlers are subscribed only once.
        if (_listening) return;
        _listening = true;
        FinalAscentShockFrost.PhaseChanged += OnPhase;
        SceneManager.sceneLoaded += OnScene;
    }

    private static void OnPhase(FrostPhase from, FrostPhase to)
    {
        // Any phase but Off starts the clock.
        if (to != FrostPhase.Off) Wake();

        if (FinalAscentShockFrost.Holds && !_holding)
        {
            _holding = true;
            // The counters cover a single hold, from its start to the release summary.
            _froze = _released = _shattered = _letGo = _drops = 0;
        }
        else if (!FinalAscentShockFrost.Holds && _holding)
        {
            _holding = false;
            ReleaseAll();
            Plugin.Log.LogInfo($"{Tag} creatures back - {_froze} frozen, {_released} thawed, {_shattered} shattered, " +
                $"{_letGo} spider grab(s) and {_drops} condor carry(s) let go.");
        }

        // The storm is over: forget the lists too, so no stale reference survives.
        if (to == FrostPhase.Off)
        {
            // Bodies are put back before the lists are dropped. Gone and Pending are kept here;
            // only a scene load or the camp being built clears them.
            ReleaseAll();
            Frozen.Clear();
            Waiting.Clear();
            Figures.Clear();
            FrozenItems.Clear();
            StillFields.Clear();
            ZombieFigures.Clear();
            Wobbles.Clear();
            LetGoAt.Clear();
        }
    }

    /// <summary>
    /// Nothing is released here; the entries are dropped without touching their objects.
    /// </summary>
    private static void OnScene(Scene scene, LoadSceneMode mode)
    {
        // New objects on the far side - nothing to release, they were never touched - but a stale
        // reference is never worth trusting.
        Frozen.Clear();
        Waiting.Clear();
        Figures.Clear();
        FrozenItems.Clear();
        StillFields.Clear();
        ZombieFigures.Clear();
        Wobbles.Clear();
        Forget();
    }

    /// <summary>Start over: forget what we shattered.</summary>
    internal static void Forget()
    {
        Gone.Clear();
        Pending.Clear();
    }

    // --- the clock ---

    private static FinalAscentShockFrostCreatureClock _clock;
    private static bool _wasBuilding;
    private static bool _listening;

    private static void Wake()
    {
        if (_clock == null)
        {
            GameObject go = new("FA_ShockFrostCreatures");
            UnityEngine.Object.DontDestroyOnLoad(go);
            _clock = go.AddComponent<FinalAscentShockFrostCreatureClock>();
            _clock.enabled = false;                      // it costs nothing until there is something to watch
        }
        if (!_clock.enabled)
        {
            // Taken when the clock starts, so the first Tick does not see a change in building and
            // call Forget.
            _wasBuilding = FinalAscentBuilder.Building;
            _clock.enabled = true;
        }
    }

    internal static void Tick()
    {
        bool building = FinalAscentBuilder.Building;
        if (building != _wasBuilding)
        {
            _wasBuilding = building;
            // Only the switch into building clears what was shattered; a building phase that is
            // already running does not clear it again.
            if (building) Forget();                      // the camp is going up - a new disaster
        }
        if (Pending.Count > 0 && !building) ApplyPending();

        if (!FinalAscentShockFrost.Holds)
        {
            if (Frozen.Count > 0) ReleaseAll();
            // The clock keeps running while anything is remembered or queued, so pending catch-up
            // still gets applied.
            if (!FinalAscentShockFrost.On && Gone.Count == 0 && Pending.Count == 0 && _clock != null) _clock.enabled = false;
            return;
        }

        // Dropping the destroyed ones now and then, and the contact test on its own shorter beat.
        float now = Time.time;
        // Destroyed bodies are dropped every 2 seconds.
        if (now >= _nextPrune)
        {
            _nextPrune = now + 2f;
            Prune();
        }
        if (now >= _nextTouch)
        {
            _nextTouch = now + TouchEvery;
            try { Touch(); }
            catch (Exception ex) { Threw("contact test", ex); }
        }
    }

    private static float _nextTouch, _nextPrune;
    private static bool _threw;                          // one warning is enough

    /// <summary>Say once that a creature's entry point is gone, instead of per creature per sweep.</summary>
    private static void Threw(string what, Exception ex)
    {
        // Nothing resets this, so only the first failure of any kind is logged.
        if (_threw) return;
        _threw = true;
        Plugin.Log.LogWarning($"{Tag} creature {what} threw (more are silent): {ex}");
    }

    // --- what the world asks of us ---

    internal static bool Holding(Component who) => Frozen.Count > 0 && who != null && Frozen.ContainsKey(who);
    internal static bool HoldingFigure(Character who) => Figures.Count > 0 && who != null && Figures.Contains(who);
    internal static bool HoldingItem(Item item) => FrozenItems.Count > 0 && item != null && FrozenItems.Contains(item);

    internal static bool Shatters(Item item) => FinalAscentShockFrost.Holds && item is MobItem && HoldingItem(item);

    internal static bool Stilled(StatusFieldBase field) => StillFields.Count > 0 && StillFields.Contains(field);

    // A spider, an antlion or a condor is only held; the rest shatter on contact.
    private static bool Breakable(byte kind) => kind is MobKind or ZombieKind or BeeKind or RavenKind or CapyKind;

    // --- asked by the patches whether a creature is held ---

    internal static bool MobHeld(Mob one) => Check(one, MobKind, one.transform.position);
    internal static bool SpiderHeld(Spider one) => Check(one, SpiderKind, one.transform.position);
    internal static bool BeesHeld(BeeSwarm one) => Check(one, BeeKind, one.transform.position);
    internal static bool AntlionHeld(Antlion one) => Check(one, AntlionKind, one.transform.position);
    internal static bool CondorHeld(Condor one) => Check(one, CondorKind, one.transform.position);
    internal static bool RavenHeld(VoiceThief one) => Check(one, RavenKind, one.transform.position);

    /// <summary>A capybara's wobble asks for the capybara it belongs to, looked up once per wobble.</summary>
    internal static bool WobbleHeld(WobbleSpinBounce wobble)
    {
        int id = wobble.GetInstanceID();
        if (!Wobbles.TryGetValue(id, out Capybara who))
        {
            who = wobble.GetComponentInParent<Capybara>();
            if (who == null) who = wobble.GetComponentInChildren<Capybara>();
            // A missing capybara is cached as null too, so a wobble with none is not searched for
            // again.
            Wobbles[id] = who;
        }
        return who != null && Check(who, CapyKind, who.transform.position);
    }

    /// <summary>Whether a zombie is held; a held one that came from a living player is destroyed by its owner.</summary>
    internal static bool ZombieHeld(MushroomZombie zombie)
    {
        Character figure = FigureOf(zombie);
        // A zombie is placed by its figure's centre, not its transform.
        if (figure == null || !Check(zombie, ZombieKind, figure.Center)) return false;

        // Only the owner acts: a zombie spawned from a player who is still alive is destroyed, any
        // other one has its input reset.
        PhotonView view = zombie.photonView;
        if (view != null && view.IsMine)
        {
            Character source = ZombieSource != null ? ZombieSource(zombie) : null;
            if (source != null && source.data != null && !source.data.dead)
            {
                // Marked gone before the destroy, so Release never touches the destroyed object.
                if (Frozen.TryGetValue(zombie, out Held h)) h.Gone = true;
                PhotonNetwork.Destroy(zombie.gameObject);
            }
            else ResetInput(figure);
        }
        // Still reported as held after the destroy, so this call does not resume the zombie.
        return true;
    }

    /// <summary>A spider that has caught the local player inside the zone lets go, at most once a second.</summary>
    internal static void SpiderLetGo(Spider spider)
    {
        if (SpiderTarget == null || spider.photonView == null) return;
        Character target = SpiderTarget(spider);
        // Only a spider that has caught the local player, inside the zone, lets go.
        if (target == null || !target.IsLocal || !FinalAscentShockFrost.HoldsAt(spider.transform.position)) return;

        int id = spider.GetInstanceID();
        // At most one let-go per spider per second.
        if (LetGoAt.TryGetValue(id, out float last) && Time.time - last < 1f) return;
        LetGoAt[id] = Time.time;

        // Sent to every client, so the grab ends everywhere.
        spider.photonView.RPC("RPCA_LetGo", RpcTarget.All);
        _letGo++;
    }

    private static Character FigureOf(MushroomZombie zombie)
    {
        // A cached figure that has since been destroyed compares equal to null and is looked up
        // again.
        if (!ZombieFigures.TryGetValue(zombie, out Character f) || f == null)
        {
            f = zombie.GetComponent<Character>();
            ZombieFigures[zombie] = f;
        }
        return f;
    }

    private static void ResetInput(Character figure)
    {
        if (InputReset != null && figure.input != null) InputReset.Invoke(figure.input, null);
    }

    // --- telling the two apart ---

    private static bool Check(Component who, byte kind, Vector3 at)
    {
        try
        {
            float now = Time.time;
            if (Frozen.TryGetValue(who, out Held h))
            {
                // A shattered or destroyed body stays held until pruned. Between rechecks the
                // cached answer stands, so the zone is tested at most every Recheck seconds per
                // creature.
                if (h.Gone || now < h.Next) return true;
                h.Next = now + Recheck;

                if (FinalAscentShockFrost.HoldsAt(at)) return true;

                // Out from under the storm - let it go, quietly, and ask again in a moment.
                Release(h);
                Frozen.Remove(who);
                // A creature that drifted out is not frozen again for Recheck seconds.
                Waiting[who] = now + Recheck;
                return false;
            }

            if (Waiting.TryGetValue(who, out float wait) && now < wait) return false;
            // Set before the zone test, so a creature that is turned down is tested again at most
            // every Recheck seconds.
            Waiting[who] = now + Recheck;

            if (!FinalAscentShockFrost.HoldsAt(at) || !MayFreeze(who, kind)) return false;

            // A frozen creature is tracked in Frozen only, never in both maps.
            Waiting.Remove(who);
            Wake();
            Freeze(who, kind);
            return true;
        }
        catch (Exception ex) { Threw("freeze", ex); return false; }
    }

    /// <summary>
    /// Not every creature in the zone is ours to hold: a sleeping, carried, cooked or killed mob, a
    /// spider that is not idle and a zombie that is held or not visible are left alone.
    /// </summary>
    private static bool MayFreeze(Component who, byte kind)
    {
        switch (kind)
        {
            case MobKind:
            {
                Mob mob = (Mob)who;
                if (mob.sleeping) return false;
                MobItem item = mob.GetComponent<MobItem>();
                if (item != null && (item.itemState != ItemState.Ground || (item.cooking != null && item.cooking.timesCookedLocal > 0))) return false;
                // The state arrives boxed, so it is converted before the compare. When the getter
                // is missing, this check is skipped.
                return MobStateOf == null || Convert.ToInt32(MobStateOf.Invoke(mob, null)) != 3;
            }
            case SpiderKind:  return ((Spider)who).spiderState == Spider.SpiderState.Idle;
            case ZombieKind:
            {
                MushroomZombie zombie = (MushroomZombie)who;
                return zombie.currentState != MushroomZombie.State.Held && zombie.visible;
            }
            default: return true;
        }
    }

    private static void Freeze(Component who, byte kind)
    {
        // Next is set ahead, so the first Check after freezing does not test the zone again
        // straight away.
        Held h = new() { Who = who, Root = who.gameObject, Kind = kind, Next = Time.time + Recheck };
        PhotonView my = ViewOf(who, kind);
        // Id 0 sends Shattered to the position key instead of a view ID.
        h.Id = my != null ? my.ViewID : 0;
        Frozen[who] = h;
        _froze++;

        switch (kind)
        {
            case MobKind:    FreezeMob((Mob)who, h); break;
            case ZombieKind: FreezeZombie((MushroomZombie)who, h); break;
            case BeeKind:    FreezeBees((BeeSwarm)who, h); break;
            case CondorKind: FreezeCondor((Condor)who, h); break;
            case RavenKind:
            {
                VoiceThief him = (VoiceThief)who;
                if (him.CurrentlyStealing) him.SetActivelyStealing(false);
                break;
            }
        }
        // A zombie's animation is stopped through CharacterAnimations.ForceSpeed in FreezeZombie.
        if (kind != ZombieKind) StopAnimators(h);

        // What it looks like, for the player-contact test. A bee swarm is tested by its field and a
        // zombie by its ragdoll parts.
        if (kind != ZombieKind && kind != BeeKind) h.Looks = LooksOf(h.Root);

        if (Plugin.Diagnosing)
            Plugin.Detail($"{Tag} {KindNames[kind]} '{who.name}' (view {h.Id}) frozen.");
    }

    private static void FreezeMob(Mob mob, Held h)
    {
        h.Item = mob.GetComponent<MobItem>();

        Rigidbody rig = MobRig != null ? MobRig(mob) : null;
        if (rig == null) rig = mob.GetComponent<Rigidbody>();
        if (rig != null)
        {
            h.Rig = rig;
            // Velocities are only written while the body is simulated.
            if (!rig.isKinematic) { rig.linearVelocity = Vector3.zero; rig.angularVelocity = Vector3.zero; }
            if (h.Item != null)
            {
                // A mob that can be picked up is parked under frozen constraints instead of being
                // switched to kinematic.
                h.Con = rig.constraints;
                h.SetCon = true;
                rig.constraints = RigidbodyConstraints.FreezePosition | RigidbodyConstraints.FreezeRotation;
            }
            else if (!rig.isKinematic) { h.SetKin = true; rig.isKinematic = true; }
        }

        // The attack check is gated on it: a frozen body snaps at whatever comes into reach.
        if (MobAttacking != null) MobAttacking(mob) = false;

        if (h.Item != null) FrozenItems.Add(h.Item);

        // A frog's tongue lets go of whoever it has caught, and its throw is stopped and pulled in.
        if (mob is FrogTongue tongue)
        {
            if (FrogTarget != null && FrogTarget(tongue) != null) FrogLetGo?.Invoke(tongue, null);
            // Stops every coroutine on the tongue component, not just the throw.
            tongue.StopAllCoroutines();
            if (FrogThrown != null) FrogThrown(tongue) = false;
            if (FrogTongueLength != null) FrogTongueLength(tongue) = 0f;
        }
    }

    private static void FreezeZombie(MushroomZombie zombie, Held h)
    {
        Character figure = FigureOf(zombie);
        h.Figure = figure;
        if (figure != null && figure.data != null && figure.refs != null)
        {
            h.RagKin = figure.data.isKinecmatic;
            if (figure.refs.ragdoll != null) figure.refs.ragdoll.ToggleKinematic(true);
            if (figure.refs.animations != null)
            {
                // -1 is what release hands back to ForceSpeed when the field cannot be read.
                h.Force = AnimForce != null ? AnimForce(figure.refs.animations) : -1f;
                figure.refs.animations.ForceSpeed(0f);
            }
            Figures.Add(figure);
            // The owner clears the zombie's input so it does not keep steering.
            if (zombie.photonView != null && zombie.photonView.IsMine) ResetInput(figure);
        }
        // The bite collider is turned off while the zombie is frozen.
        if (zombie.biteColliderObject != null) zombie.biteColliderObject.SetActive(false);
    }

    private static void FreezeBees(BeeSwarm bees, Held h)
    {
        Hold(bees.GetComponent<Rigidbody>(), h);

        ParticleSystem cloud = bees.beeParticles;
        if (cloud != null)
        {
            // Only a cloud that was playing is marked, so release never starts one that was
            // stopped.
            if (cloud.isPlaying) { cloud.Pause(); h.PausedParts = true; }
            // The cloud is tinted icy; the block it had is kept to put back on release.
            ParticleSystemRenderer tintable = cloud.GetComponent<ParticleSystemRenderer>();
            if (tintable != null)
            {
                h.Tinted = tintable;
                if (tintable.HasPropertyBlock())
                {
                    // h.Block stays null when the renderer had no block of its own, and release
                    // sets that null back.
                    h.Block = new MaterialPropertyBlock();
                    tintable.GetPropertyBlock(h.Block);
                }
                MaterialPropertyBlock frost = new();
                // The frost block starts as a copy of the old one, so its other properties survive
                // the tint.
                if (h.Block != null) tintable.GetPropertyBlock(frost);
                // Both colour names are set, so the tint shows whichever of the two the shader
                // reads.
                frost.SetColor(BaseColorId, Ice);
                frost.SetColor(ColorId, Ice);
                tintable.SetPropertyBlock(frost);
            }
        }
        PauseSound(bees.beeIdleLoop, h);
        PauseSound(bees.beeAngryLoop, h);

        if (bees.stingerField != null)
        {
            h.Field = bees.stingerField;
            StillFields.Add(bees.stingerField);
        }
    }

    private static void FreezeCondor(Condor condor, Held h)
    {
        Hold(condor.rb, h);

        // A condor carrying a player drops them. Only the master client sends it, so it is sent once.
        if (PhotonNetwork.IsMasterClient && condor.view != null && CondorStateOf != null && CondorTarget != null
            && CondorStateOf(condor) == Condor.CondorState.Carrying)
        {
            Character carried = CondorTarget(condor);
            if (carried != null && carried.photonView != null)
            {
                condor.view.RPC("RPCA_CondorAction", RpcTarget.All, new object[] { carried.photonView, Condor.CondorActionType.Drop });
                _drops++;
            }
        }
    }

    private static void Hold(Rigidbody rig, Held h)
    {
        if (rig == null) return;
        h.Rig = rig;
        if (!rig.isKinematic)
        {
            rig.linearVelocity = Vector3.zero;
            rig.angularVelocity = Vector3.zero;
            rig.isKinematic = true;
            h.SetKin = true;
        }
    }

    private static void PauseSound(AudioSource sound, Held h)
    {
        // Only a source that is playing is paused and recorded, so release resumes only what was
        // paused here.
        if (sound == null || !sound.isPlaying) return;
        sound.Pause();
        (h.Paused ??= new List<AudioSource>()).Add(sound);
    }

    private static void StopAnimators(Held h)
    {
        // Inactive children are included. Speeds lines up with Anims by index, and release relies
        // on that order.
        h.Anims = h.Root.GetComponentsInChildren<Animator>(true);
        h.Speeds = new float[h.Anims.Length];
        for (int i = 0; i < h.Anims.Length; i++)
        {
            h.Speeds[i] = h.Anims[i].speed;
            h.Anims[i].speed = 0f;
        }
    }

    private static Renderer[] LooksOf(GameObject root)
    {
        // Only active renderers are collected, and only mesh and skinned ones. The shared buffer
        // is emptied after use so it keeps no references.
        root.GetComponentsInChildren(false, Found);
        List<Renderer> seen = new(Found.Count);
        for (int i = 0; i < Found.Count; i++)
            if (Found[i] is MeshRenderer || Found[i] is SkinnedMeshRenderer) seen.Add(Found[i]);
        Found.Clear();
        return seen.ToArray();
    }

    // --- letting go ---

    /// <summary>The zone lifted. Every body is put back as it was.</summary>
    private static void ReleaseAll()
    {
        if (Frozen.Count == 0) return;
        // Frozen is cleared after the loop, because a dictionary cannot be changed while it is
        // walked.
        foreach (KeyValuePair<Component, Held> entry in Frozen) Release(entry.Value);
        Frozen.Clear();
        Waiting.Clear();
        LetGoAt.Clear();
    }

    private static void Release(Held h)
    {
        if (h.Gone) return;

        try
        {
            if (h.Rig != null)
            {
                if (h.SetCon) h.Rig.constraints = h.Con;
                // Restored only while still kinematic, and only when this code set it.
                if (h.SetKin && h.Rig.isKinematic) h.Rig.isKinematic = false;
            }
            if (h.Anims != null)
                for (int i = 0; i < h.Anims.Length; i++)
                    if (h.Anims[i] != null) h.Anims[i].speed = h.Speeds[i];

            if (h.Item != null) FrozenItems.Remove(h.Item);

            if (h.Figure != null)
            {
                Figures.Remove(h.Figure);
                if (h.Figure.refs != null)
                {
                    h.Figure.refs.ragdoll?.ToggleKinematic(h.RagKin);
                    h.Figure.refs.animations?.ForceSpeed(h.Force);
                }
            }
            if (h.Field != null) StillFields.Remove(h.Field);
            if (h.Tinted != null) h.Tinted.SetPropertyBlock(h.Block);
            // Particles restart only if this code paused them.
            if (h.PausedParts && h.Who is BeeSwarm bees && bees.beeParticles != null) bees.beeParticles.Play();
            if (h.Paused != null)
                for (int i = 0; i < h.Paused.Count; i++)
                    if (h.Paused[i] != null) h.Paused[i].UnPause();

            // A condor gives up what it was doing before the freeze.
            if (h.Kind == CondorKind && h.Who != null && CondorGiveUp != null) CondorGiveUp.Invoke(h.Who, null);

            _released++;
        }
        catch (Exception ex) { Threw("release", ex); }
    }

    /// <summary>Scratch list for letting go of bodies that were destroyed between ticks.</summary>
    private static readonly List<Component> Scratch = new();

    private static void Prune()
    {
        Scratch.Clear();
        foreach (KeyValuePair<Component, Held> entry in Frozen)
            if (entry.Key == null) Scratch.Add(entry.Key);
        for (int i = 0; i < Scratch.Count; i++)
        {
            Held h = Frozen[Scratch[i]];
            if (h.Item != null) FrozenItems.Remove(h.Item);
            if (h.Figure != null) Figures.Remove(h.Figure);
            if (h.Field != null) StillFields.Remove(h.Field);
            Frozen.Remove(Scratch[i]);
        }
        Scratch.Clear();
        foreach (KeyValuePair<Component, float> entry in Waiting)
            if (entry.Key == null) Scratch.Add(entry.Key);
        for (int i = 0; i < Scratch.Count; i++) Waiting.Remove(Scratch[i]);
        Scratch.Clear();

        // The sets may hold destroyed objects that never had a Frozen entry.
        Figures.RemoveWhere(f => f == null);
        FrozenItems.RemoveWhere(i => i == null);
        StillFields.RemoveWhere(f => f == null);
    }

    /// <summary>
    /// The local player's contact test against every breakable frozen creature within reach; a
    /// creature touched is asked to shatter.
    /// </summary>
    private static void Touch()
    {
        Character me = Character.localCharacter;
        // Only a living, non-bot, non-zombie local player with a ragdoll and a view tests contact.
        if (Frozen.Count == 0 || me == null || me.data == null || me.data.dead || me.isBot || me.isZombie
            || me.refs == null || me.refs.ragdoll == null || me.refs.view == null) return;
        List<Bodypart> parts = me.refs.ragdoll.partList;
        Vector3 at = me.Center;
        float now = Time.time;

        // Collected first and asked after: a shatter may change the dictionary being walked.
        Hits.Clear();
        foreach (KeyValuePair<Component, Held> entry in Frozen)
        {
            Held h = entry.Value;
            if (h.Gone || entry.Key == null) continue;
            if (!Breakable(h.Kind)) continue;

            // One already asked for is asked again only after a pause.
            if (now - h.Asked < AskAgain) continue;
            // A squared-distance cull: with TouchReach 4, anything more than 16 squared units from
            // the player's centre is skipped before the per-part test.
            if ((Anchor(h) - at).sqrMagnitude > TouchReach * TouchReach) continue;

            if (Touches(h, parts, me)) Hits.Add(h);
        }
        for (int i = 0; i < Hits.Count; i++) Request(Hits[i], me.refs.view);
        Hits.Clear();
    }

    /// <summary>Where a held creature is - a zombie's is its figure's centre.</summary>
    private static Vector3 Anchor(Held h) => h.Figure != null ? h.Figure.Center : h.Root != null ? h.Root.transform.position : Vector3.zero;

    /// <summary>Whether any part of the player is within arm's reach of the creature as it is now.</summary>
    private static bool Touches(Held h, List<Bodypart> parts, Character me)
    {
        if (h.Kind == ZombieKind)
        {
            // Each of the zombie's ragdoll parts against each of the player's.
            if (h.Figure == null || h.Figure.refs == null || h.Figure.refs.ragdoll == null) return false;
            List<Bodypart> theirs = h.Figure.refs.ragdoll.partList;
            for (int i = 0; i < parts.Count; i++)
            {
                Vector3 mine = parts[i].transform.position;
                for (int j = 0; j < theirs.Count; j++)
                    if ((theirs[j].transform.position - mine).sqrMagnitude < ZombieTouch * ZombieTouch) return true;
            }
            return false;
        }

        if (h.Kind == BeeKind)
        {
            // A bee swarm's contact is its own sting field.
            return h.Field != null && h.Field.CharacterInField(me);
        }

        if (h.Looks == null) return false;
        bool inited = false;
        // The hull is the world bounds of every visible renderer combined; disabled or inactive
        // ones add nothing.
        Bounds hull = default;
        for (int i = 0; i < h.Looks.Length; i++)
        {
            Renderer look = h.Looks[i];
            if (look == null || !look.enabled || !look.gameObject.activeInHierarchy) continue;
            if (!inited)
            {
                hull = look.bounds;
                inited = true;
            }
            else hull.Encapsulate(look.bounds);
        }
        if (!inited) return false;

        for (int i = 0; i < parts.Count; i++)
            if (hull.SqrDistance(parts[i].transform.position) <= Margin * Margin) return true;
        return false;
    }

    /// <summary>Asked through the player's connection, so every client shatters it.</summary>
    private static void Request(Held h, PhotonView via)
    {
        // Stamped before sending, so touches in the next AskAgain second do not send again.
        h.Asked = Time.time;
        Vector3 at = Anchor(h);
        // Nothing to send through - shatter it here.
        if (!FinalAscentShockFrostSync.SendCreature(via, h.Id, at, h.Kind)) Shattered(h.Id, at, h.Kind, true);
    }

    // --- a held mob as an item ---

    /// <summary>
    /// Grabbing a frozen mob shatters it instead of picking it up; the grab is refused.
    /// </summary>
    internal static bool Grab(Item item, Character interactor)
    {
        if (!(item is MobItem) || !FinalAscentShockFrost.Holds || interactor == null || interactor.refs == null) return false;
        Mob mob = item.GetComponent<Mob>();
        if (mob == null || !Frozen.TryGetValue(mob, out Held h)) return false;

        // The grab is always refused while the mob is held; a new shatter request goes out at most
        // once per AskAgain second.
        if (!h.Gone && Time.time - h.Asked >= AskAgain) Request(h, interactor.refs.view);
        return true;
    }

    /// <summary>Refused for a mob already shattered here, or one that is held - which is asked to shatter.</summary>
    internal static bool Refuse(Item item, PhotonView grabber)
    {
        if (!(item is MobItem) || item.photonView == null) return false;

        // Shattered here already, and it is the same body.
        if (Gone.TryGetValue(item.photonView.ViewID, out Spot spot) && spot.Inst == item.gameObject.GetInstanceID()) return true;

        if (!FinalAscentShockFrost.Holds) return false;
        Mob mob = item.GetComponent<Mob>();
        // Check may freeze the mob here.
        if (mob == null || !Check(mob, MobKind, mob.transform.position)) return false;
        if (!Frozen.TryGetValue(mob, out Held h)) return false;

        if (!h.Gone && Time.time - h.Asked >= AskAgain) Request(h, grabber);
        return true;
    }

    // --- shattering ---

    /// <summary>
    /// Shattered - here, or told to by another player. A creature with a view is named by its view ID;
    /// one without is found by its kind near where it was.
    /// </summary>
    internal static void Shattered(int id, Vector3 at, byte kind, bool mine)
    {
        // Spiders, antlions and condors are never recorded as shattered.
        if (!Breakable(kind)) return;
        // Kind is part of the address: two kinds sharing a corner are different bodies.
        int key = id > 0 ? id : SpotKey(at, kind);
        Component body;
        if (Gone.TryGetValue(key, out Spot spot))
        {
            // A position-keyed entry cannot tell two bodies apart, so a repeat is always dropped.
            if (id <= 0) return;
            // A view ID may have been reused by a new body; the recorded body itself is never shattered
            // twice - the instance id tells them apart.
            body = Resolve(id, at, kind);
            // Goes on only when a different, living body now carries the recorded view ID. A
            // missing body, a record made without a body (Inst 0), or the same body again all stop
            // here.
            if (body == null || spot.Inst == 0 || body.gameObject.GetInstanceID() == spot.Inst) return;
        }
        else body = Resolve(id, at, kind);
        PhotonView view = body != null ? ViewOf(body, kind) : null;
        // Recorded before breaking, and even when no body is found, so a repeated RPC for the same
        // creature is ignored. Runtime decides whether CatchUp sends it.
        Gone[key] = new Spot { Id = id, At = at, Kind = kind, Runtime = view != null && view.isRuntimeInstantiated, Inst = body != null ? body.gameObject.GetInstanceID() : 0 };
        Wake();
        _shattered++;

        // The effect plays at the reported spot even when no body is found here.
        try { FinalAscentShockFrostAudio.Shatter(at); }
        catch (Exception ex) { Threw("shatter effect", ex); }

        // Only the player who shattered it is credited.
        if (mine) FinalAscentWeatherApi.Deed("shockfrost", 241, 1f);

        if (body == null)
        {
            // Already gone, or the view ID no longer names one. Nothing to break.
            Plugin.Log.LogInfo($"{Tag} {KindNames[kind]} (view {id}) shattered - not found here.");
            return;
        }

        Plugin.Log.LogInfo($"{Tag} {KindNames[kind]} '{body.name}' (view {id}, {(view != null && view.isRuntimeInstantiated ? "runtime" : "scene")}) shattered{(mine ? " by us" : "")}.");
        Break(body, kind, view);
    }

    private static int SpotKey(Vector3 at, byte kind) =>
        -((((kind * 31 + Mathf.RoundToInt(at.x)) * 31 + Mathf.RoundToInt(at.y)) * 31 + Mathf.RoundToInt(at.z)) & 0x7fffffff) - 1;

    /// <summary>
    /// The body meant: by its view ID where it has one, otherwise the nearest living one of its kind
    /// within reach of where it was - first among the tracked living creatures, then among every
    /// object of that type in the world.
    /// </summary>
    private static Component Resolve(int id, Vector3 at, byte kind)
    {
        if (id > 0)
        {
            PhotonView view = PhotonView.Find(id);
            return view != null ? PartOf(view.gameObject, kind) : null;
        }

        Type type = TypeOf(kind);
        if (type == null) return null;

        Component nearest = null;
        // Only bodies within SpotReach count: 0.75 units, 0.5625 squared. On a tie, the later one
        // wins.
        float best = SpotReach * SpotReach;
        int of = FinalAscentShockFrostLiving.KindOf(type);
        // The tracked living list is searched first; the search over every object of the type runs
        // only when it finds nothing.
        if (of >= 0)
        {
            List<Component> living = FinalAscentShockFrostLiving.Of(of);
            for (int i = 0; i < living.Count; i++)
            {
                Component one = living[i];
                if (one == null || !one.gameObject.activeInHierarchy || !type.IsInstanceOfType(one)) continue;
                float d = (one.transform.position - at).sqrMagnitude;
                if (d <= best) { best = d; nearest = one; }
            }
            if (nearest != null) return nearest;
        }

        Component found = null;
        foreach (UnityEngine.Object candidate in UnityEngine.Object.FindObjectsByType(type, FindObjectsSortMode.None))
        {
            if (candidate is not Component one) continue;
            float d = (one.transform.position - at).sqrMagnitude;
            if (d <= best) { best = d; found = one; }
        }
        return found;
    }

    /// <summary>What type to look for, for a creature without a view ID.</summary>
    private static Type TypeOf(byte kind) => kind switch
    {
        MobKind => typeof(Mob),
        ZombieKind => typeof(MushroomZombie),
        BeeKind => typeof(BeeSwarm),
        RavenKind => typeof(VoiceThief),
        CapyKind => typeof(Capybara),
        _ => null,
    };

    /// <summary>The component on a view's object that is this creature's own kind.</summary>
    private static Component PartOf(GameObject go, byte kind) => kind switch
    {
        MobKind => go.GetComponent<Mob>(),
        ZombieKind => go.GetComponent<MushroomZombie>(),
        BeeKind => go.GetComponent<BeeSwarm>(),
        RavenKind => go.GetComponent<VoiceThief>(),
        CapyKind => go.GetComponent<Capybara>(),
        // A spider's component may sit below its view object.
        SpiderKind => go.GetComponent<Spider>() ?? go.GetComponentInChildren<Spider>(true),
        _ => null,
    };
    /// <summary>A spider and a zombie use their own photon view; the others the one on their object.</summary>
    private static PhotonView ViewOf(Component who, byte kind) =>
        kind == SpiderKind ? ((Spider)who).photonView :
        kind == ZombieKind ? ((MushroomZombie)who).photonView :
        who.GetComponent<PhotonView>();

    /// <summary>
    /// Hide, silence and disarm the body, then destroy it: a runtime object by its owner over the
    /// network, a scene object locally.
    /// </summary>
    private static void Break(Component who, byte kind, PhotonView view)
    {
        try
        {
            // Marked gone so Release, Touch and Check leave it alone.
            if (Frozen.TryGetValue(who, out Held h)) h.Gone = true;

            GameObject go = who.gameObject;
            // Everything is hidden and disarmed first. A runtime body that this client does not
            // own stays in the world until its owner destroys it, and Destroy itself waits for the
            // end of the frame.
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
            foreach (Collider c in go.GetComponentsInChildren<Collider>(true)) c.enabled = false;
            foreach (AudioSource s in go.GetComponentsInChildren<AudioSource>(true)) s.Stop();

            if (who is BeeSwarm swarm)
            {
                if (swarm.beeParticles != null) swarm.beeParticles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                if (swarm.stingerField != null) swarm.stingerField.enabled = false;
            }
            else if (who is MushroomZombie headless && headless.biteColliderObject != null) headless.biteColliderObject.SetActive(false);

            if (view != null && view.isRuntimeInstantiated)
            {
                // Only the owner may destroy a runtime object over the network.
                if (view.IsMine) PhotonNetwork.Destroy(view);
            }
            else UnityEngine.Object.Destroy(go);
        }
        catch (Exception ex) { Threw("shatter", ex); }
    }

    // --- catching up, for anyone joining late ---

    /// <summary>
    /// Sends the shattered scene creatures to a player who joined late, each with its view ID, position
    /// and kind. Runtime-instantiated ones are left out.
    /// </summary>
    internal static int CatchUp(PhotonView via, Player to)
    {
        if (Gone.Count == 0 || via == null || to == null) return 0;
        List<int> ids = new();
        List<float> spots = new();
        List<byte> kinds = new();
        foreach (KeyValuePair<int, Spot> entry in Gone)
        {
            // Only scene creatures are sent.
            if (entry.Value.Runtime) continue;
            ids.Add(entry.Value.Id);
            spots.Add(entry.Value.At.x); spots.Add(entry.Value.At.y); spots.Add(entry.Value.At.z);
            kinds.Add(entry.Value.Kind);
        }
        // Nothing is sent unless the view carries the sync component that receives the RPC.
        if (ids.Count == 0 || via.GetComponent<FinalAscentShockFrostSync>() == null) return 0;
        via.RPC("RPC_FinalAscentCreaturesGone", to, ids.ToArray(), spots.ToArray(), kinds.ToArray());
        Plugin.Log.LogInfo($"{Tag} sent {ids.Count} shattered creature(s) to '{to.NickName}'.");
        return ids.Count;
    }

    /// <summary>A late client's backlog - queued, and applied now unless the camp is being built.</summary>
    internal static void Adopt(int[] ids, float[] spots, byte[] kinds)
    {
        if (ids == null || spots == null || kinds == null) return;
        // Each entry takes three floats. With 2 ids, 2 kinds and 5 floats, n is min(2, 2, 1) = 1
        // and the rest is dropped.
        int n = Mathf.Min(ids.Length, kinds.Length, spots.Length / 3);
        for (int i = 0; i < n; i++)
            Pending.Add(new Spot { Id = ids[i], At = new Vector3(spots[3 * i], spots[3 * i + 1], spots[3 * i + 2]), Kind = kinds[i] });
        Wake();
        if (!FinalAscentBuilder.Building) ApplyPending();
    }

    /// <summary>Breaks every queued creature not already shattered here.</summary>
    private static void ApplyPending()
    {
        int removed = 0, missing = 0;
        for (int i = 0; i < Pending.Count; i++)
        {
            Spot spot = Pending[i];
            int key = spot.Id > 0 ? spot.Id : SpotKey(spot.At, spot.Kind);
            if (!Breakable(spot.Kind) || Gone.ContainsKey(key)) continue;

            Component body = Resolve(spot.Id, spot.At, spot.Kind);
            // Adopted spots never set Runtime, so they are always passed on when CatchUp runs for
            // a later player.
            spot.Inst = body != null ? body.gameObject.GetInstanceID() : 0;
            // Recorded even when no body was found, so the same entry is not tried again.
            Gone[key] = spot;

            if (body == null) { missing++; continue; }
            Break(body, spot.Kind, ViewOf(body, spot.Kind));
            removed++;
        }
        // Cleared whole, including the entries skipped above.
        Pending.Clear();
        Plugin.Log.LogInfo($"{Tag} catch-up: {removed} shattered creature(s) removed, {missing} not found.");
    }
}
