using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace TrueFinalAscent;

/// <summary>
/// The oxygen tank: a hand-held item built from the sports drink's prefab.
/// While held and not empty it holds off poison and spores, and drowsiness
/// when it comes from the air, spending its reserve; breathing from it draws
/// on the same reserve.
/// </summary>
internal static partial class FinalAscentOxygen
{
    private const string Tag = "[FinalAscent]";

    /// <summary>
    /// The template's object name, also checked elsewhere to tell the tank apart from other items.
    /// </summary>
    internal const string Name = "FA_OxygenTank";
    private const string Display = "Oxygen Tank";

    private const string Base = "0_Items/Sports Drink";
    private const string Blast = "0_Items/Dynamite";
    private const string Can = "0_Items/Lantern";
    private const float ImpactPitch = 0.75f;
    private const float EquipPitch = 0.75f;
    private const float EquipLoud = 1.0f;
    private static bool _clanked;

    /// <summary>The tank's chance in the luggage loot, 3.5%.</summary>
    internal const float LuggageChance = 0.035f;

    /// <summary>
    /// The most seconds a single shielded call bills the bottle.
    /// </summary>
    private const float MaxCost = 2f;

    /// <summary>
    /// What a breath from the bottle is worth, in seconds.
    /// </summary>
    internal const float BreathHold = 1.5f;

    private const int CarryWeight = 2;

    private const float Mass = 18f;

    private const float BlastRange = 10f;

    private const float BlastInjury = 0.3f;
    private const float BlastHeat = 0.3f;

    /// <summary>
    /// Null until Build succeeds, and reset to null if registration throws, so null always means no
    /// tank exists.
    /// </summary>
    private static GameObject _template;
    private static GameObject _blast;

    /// <summary>
    /// Raised while a status comes from the player's own doing; any nonzero value stops the tank
    /// blocking poison and spores.
    /// </summary>
    internal static int OwnFault;
    /// <summary>
    /// Must be above zero for drowsiness to be held off; zero or less leaves it alone.
    /// </summary>
    internal static int FromAir;

    /// <summary>
    /// The bottle's size in seconds, by the flood setting: 30 under its
    /// nightmare, otherwise 120, 90, 75 or 60 by level. Read per call.
    /// </summary>
    internal static float Charge
    {
        get
        {
            // The nightmare check comes first, so it wins over any level.
            if (FinalAscentWeatherApi.Nightmare("flood")) return 30f;
            return FinalAscentWeatherApi.Level("flood") switch
            {
                ApoLevel.Relaxed => 120f,
                ApoLevel.Extreme => 75f,
                ApoLevel.Impossible => 60f,
                _ => 90f,
            };
        }
    }

    /// <summary>The loaded template, for the loot pool - null if the bottle failed to build.</summary>
    internal static GameObject Template { get { return _template; } }

    internal static void Register(BepInPlugin owner)
    {
        try
        {
            Build();
            if (_template == null) return;
            // Registered only once Build has given a template, so the library never sees a
            // half-made item.
            new PEAKLib.Items.ItemContent(_template.GetComponent<Item>())
                .Register(PEAKLib.Core.ModDefinition.GetOrCreate(owner));
        }
        catch (Exception ex)
        {
            _template = null;
            Plugin.Log.LogWarning($"{Tag} Oxygen tank: registration failed ({ex.Message}) - no tanks.");
        }
    }

    private static void Build()
    {
        var source = Resources.Load<GameObject>(Base);
        if (source == null)
        {
            Plugin.Log.LogWarning($"{Tag} Oxygen tank: template '{Base}' missing - no tanks.");
            return;
        }

        // The shelf is inactive, so the template underneath it never wakes or runs its own Start
        // or Update.
        var shelf = new GameObject("FA_OxygenShelf");
        shelf.SetActive(false);
        // Kept across scene loads, so the template outlives the first level.
        UnityEngine.Object.DontDestroyOnLoad(shelf);

        var made = UnityEngine.Object.Instantiate(source, shelf.transform);
        made.name = Name;

        // The drink's use actions go: the tank is not drunk.
        foreach (var action in made.GetComponentsInChildren<ItemActionBase>(true))
            UnityEngine.Object.DestroyImmediate(action);

        var item = made.GetComponent<Item>();
        if (item == null)
        {
            // Destroying the shelf also removes the copy under it.
            UnityEngine.Object.Destroy(shelf);
            Plugin.Log.LogWarning($"{Tag} Oxygen tank: '{Base}' is not an item.");
            return;
        }
        item.UIData.itemName = Display;
        item.UIData.hasMainInteract = false;
        item.UIData.hasSecondInteract = false;
        item.UIData.hideFuel = false; // the fill bar is the reserve - nothing else shows it
        item.canUseOnFriend = false;
        // A count of -1 keeps the game's use count from emptying the bottle; only the reserve
        // does.
        item.totalUses = -1; // the bottle is spent by breathing, not by the count
        // The field is written through reflection because it cannot be set directly.
        Traverse.Create(item).Field("carryWeight").SetValue(CarryWeight);
        item.mass = Mass;

        made.AddComponent<FinalAscentOxygenTank>();

        // Kept off the game's own spawn tables.
        var loot = made.GetComponent<LootData>();
        // With no spawn locations, the tank only comes from this mod's own luggage chance.
        if (loot != null) loot.spawnLocations = default;

        if (!FinalAscentOxygenLook.Dress(made, item))
        {
            // No bundle: a drawn icon and a blue tint stand in.
            item.UIData.icon = FinalAscentOxygenLook.Icon();
            FinalAscentOxygenLook.Paint(made);
        }

        // The finished template is passed in, after its looks are settled.
        Cookable(made, shelf.transform);
        _template = made;
    }

    /// <summary>
    /// Gives the tank the lantern's impact and equip sounds, pitched down.
    /// The tuned copies are made once, on the template; every live instance
    /// after that is given the template's sounds.
    /// </summary>
    internal static void Clanks(GameObject live)
    {
        if (!_clanked && _template != null)
        {
            var lantern = Resources.Load<GameObject>(Can);
            var source = lantern != null ? lantern.GetComponent<ItemImpactSFX>() : null;
            var use = lantern != null ? lantern.GetComponent<ItemUseFeedback>() : null;
            // Returning before _clanked is set lets a later call try again, once the lantern's
            // sounds have loaded.
            if (source == null || source.impact == null) return; // try again, once they are in
            _clanked = true;
            var impact = new List<SFX_Instance>();
            foreach (var s in source.impact)
                if (s != null) impact.Add(Tuned(s, ImpactPitch, 1f));
            var equip = new List<SFX_Instance>();
            if (use != null && use.equip != null)
                foreach (var s in use.equip)
                    if (s != null) equip.Add(Tuned(s, EquipPitch, EquipLoud));
            // Both sets of tuned sounds go on the template, so copies made from it afterwards
            // carry them too.
            Voice(_template, impact.ToArray(), equip.Count > 0 ? equip.ToArray() : null);
        }
        // Live instances take the template's arrays as they are; nothing is tuned a second time.
        if (_clanked && live != null && live != _template)
        {
            var source = _template.GetComponent<ItemImpactSFX>();
            var use = _template.GetComponent<ItemUseFeedback>();
            Voice(live, source != null ? source.impact : null, use != null ? use.equip : null);
        }
    }

    private static SFX_Instance Tuned(SFX_Instance source, float pitch, float loud)
    {
        // A copy is tuned, so the lantern's own sound stays unchanged.
        var voice = UnityEngine.Object.Instantiate(source);
        voice.name = source.name + " (Tank)";
        if (voice.settings != null)
        {
            // Scaled, not set: an impact at 1.2 pitch plays at 0.9 on the tank.
            voice.settings.pitch *= pitch;
            voice.settings.volume *= loud;
        }
        return voice;
    }

    private static void Voice(GameObject target, SFX_Instance[] impact, SFX_Instance[] equip)
    {
        if (impact != null)
            (target.GetComponent<ItemImpactSFX>() ?? target.AddComponent<ItemImpactSFX>()).impact = impact;
        if (equip != null)
        {
            // The sound only, with no use sound or animation.
            var use = target.GetComponent<ItemUseFeedback>() ?? target.AddComponent<ItemUseFeedback>();
            use.equip = equip;
            // Clearing these leaves the equip clank playing with no use animation and no use
            // sound.
            use.sfxUsed = null;
            use.useAnimation = "";
        }
    }

    // ------------------------------------------------------------------
    // What the bottle is held by
    // ------------------------------------------------------------------

    /// <summary>The local character's tank, if it is in hand and not empty.</summary>
    private static FinalAscentOxygenTank Held(Character me)
    {
        // Only the local, living character is checked; for anyone else the tank never shields or
        // gives air.
        if (me == null || !me.IsLocal || me.data == null || me.data.dead
            || me.data.currentItem == null)
            return null;
        var tank = me.data.currentItem.GetComponent<FinalAscentOxygenTank>();
        // An empty tank counts as not held, so both shielding and breathing stop once the reserve
        // reaches zero.
        return tank != null && tank.HasAir ? tank : null;
    }

    /// <summary>
    /// Whether a status shall be held off by the tank in hand. Poison and
    /// spores are held off while OwnFault is clear, drowsiness only while
    /// FromAir is raised; a ball gets none of it. Each held call bills the
    /// bottle the time since the last one, up to MaxCost.
    /// </summary>
    internal static bool Shields(Character who, CharacterAfflictions.STATUSTYPE type)
    {
        var tank = Held(who);
        if (tank == null) return false;

        // A ball character gets no shielding against poison, spores or drowsiness.
        var ball = FinalAscentBallBody.IsBall(who);
        switch (type)
        {
            case CharacterAfflictions.STATUSTYPE.Poison:
            case CharacterAfflictions.STATUSTYPE.Spores:
            case CharacterAfflictions.STATUSTYPE.Drowsy:
                if (ball) return false;
                break;
        }

        switch (type)
        {
            case CharacterAfflictions.STATUSTYPE.Poison:
            case CharacterAfflictions.STATUSTYPE.Spores:
                if (OwnFault != 0) return false; break;
            case CharacterAfflictions.STATUSTYPE.Drowsy:
                if (FromAir <= 0) return false; break;
            default:
                // Any other status type is never held off.
                return false;
        }

        // The bottle is billed for real time passed, capped at MaxCost. With calls 0.02 s apart,
        // each bills 0.02; after a 10 s pause the first call bills 2.
        float period = Mathf.Min(Time.time - _lastBlock, MaxCost);
        _lastBlock = Time.time;
        tank.Spend(period);
        // Marks the tank as in use; the tank reads this to start breathing sounds.
        LastProtected = Time.time;
        return true;
    }

    /// <summary>
    /// Breathing from the bottle: takes up to the given seconds of air from
    /// the tank in hand and returns what was actually taken.
    /// </summary>
    internal static float Breathe(Character me, float seconds)
    {
        var tank = Held(me);
        // Zero or negative requests take nothing and leave LastProtected as it was.
        if (tank == null || seconds <= 0f) return 0f;
        float used = tank.Give(seconds);
        if (used > 0f) LastProtected = Time.time;
        return used;
    }

    /// <summary>
    /// Starts far in the past, so the first shielded call bills the full MaxCost.
    /// </summary>
    private static float _lastBlock = -99f;

    internal static float LastProtected { get; private set; } = -99f;
}

/// <summary>
/// Rides the tank's prefab. Holds the bottle's reserve in the item's data,
/// shows it as the use-remaining bar, and plays the breathing sounds while
/// the tank is working.
/// </summary>
internal sealed class FinalAscentOxygenTank : ItemComponent
{
    /// <summary>
    /// The slot in the item's data where the reserve is stored, so it travels with the item
    /// instance.
    /// </summary>
    private const DataEntryKey EntryKey = (DataEntryKey)10;

    private const float BreathEvery = 3.4f;

    private const float ExhaleAfter = 1.5f;
    private const float Keep = 0.8f;  // the share of the clip played before the cut
    private const float Fade = 0.15f; // the fade-out at the cut
    private const string Inhale = "Au_Gas";
    private const float InhalePitch = 0.8f;
    private const float InhaleLoud = 0.14f;
    private const float ExhalePitch = 0.62f;
    private const float ExhaleLoud = 0.08f;
    private const float Muffle = 1600f;

    private bool _breathing;
    private bool _sent;
    private float _breathAt;
    private AudioSource _voice;
    private float _cutAt;
    private float _loudNow;

    /// <summary>
    /// Read from the local field, which Load refreshes from the item's data.
    /// </summary>
    internal bool HasAir { get { return _charge > 0f; } }

    /// <summary>A fresh bottle starts full.</summary>
    private static FloatItemData Full()
    {
        // Size is read at fill time, so a bottle made under a different flood setting keeps its
        // own fill.
        return new FloatItemData { Value = FinalAscentOxygen.Charge };
    }

    private void Start()
    {
        Load();
        // Every live copy takes the template's sounds here; the first such call also builds them.
        FinalAscentOxygen.Clanks(gameObject);
    }

    /// <summary>
    /// Reloads when the item's data is replaced, so an instance picked up from someone else shows
    /// their reserve.
    /// </summary>
    public override void OnInstanceDataSet() { Load(); }

    private void Load()
    {
        if (item == null) return;
        _charge = GetData<FloatItemData>(EntryKey, Full).Value;
        // The bar is a fraction of the current Charge, so a setting change can move the bar above
        // or below 100%.
        item.SetUseRemainingPercentage(_charge / FinalAscentOxygen.Charge);
    }

    /// <summary>
    /// Bills the bottle for the time a status was held off.
    /// </summary>
    internal void Spend(float seconds)
    {
        Give(seconds);
    }

    /// <summary>Takes seconds of air; the amount actually taken, for the lungs to bill.</summary>
    internal float Give(float seconds)
    {
        // Clamped to zero or more and to what is left: asking 5 with 3 left takes 3 and empties
        // the bottle.
        float used = Mathf.Min(Mathf.Max(seconds, 0f), _charge);
        if (used <= 0f) return 0f;
        _charge -= used;
        // Written back to the item's data so the reserve stays with this tank, not with the
        // component.
        GetData<FloatItemData>(EntryKey, Full).Value = _charge;
        item.SetUseRemainingPercentage(_charge / FinalAscentOxygen.Charge);
        return used;
    }

    private void Update()
    {
        // The breath state rides the photon view to everyone, the holder included.
        var holder = base.holderCharacter;
        // Only the holder's own client decides and sends the state; the others just play what they
        // receive.
        if (holder != null && holder.IsLocal && this.photonView != null)
        {
            // Breathing while the tank has air and has worked in the last moments.
            bool breating = HasAir && Time.time - FinalAscentOxygen.LastProtected < ExhaleAfter;
            // An RPC goes only on a change, not every frame.
            if (breating != _sent)
            {
                _sent = breating;
                this.photonView.RPC("RPC_FinalAscentBreath", RpcTarget.All, breating);
            }
        }
        else if (_sent && holder == null)
        {
            _sent = false; // dropped: switched off here, since no holder will send it
            if (this.photonView != null)
                this.photonView.RPC("RPC_FinalAscentBreath", RpcTarget.All, false);
        }

        Breath();
        Cut();
    }

    /// <summary>Fades the sound out toward its cut time, then stops it.</summary>
    private void Cut()
    {
        if (_voice == null || !_voice.isPlaying) return;
        float left = _cutAt - Time.time;
        if (left <= 0f) { _voice.Stop(); return; }
        // The volume falls linearly over the last 0.15 s before the cut.
        _voice.volume = _loudNow * Mathf.Clamp01(left / Fade);
    }

    [PunRPC]
    public void RPC_FinalAscentBreath(bool on)
    {
        _breathing = on;
        // A start after a pause breathes in at once.
        if (on && Time.time - _breathAt > BreathEvery)
            _breathAt = Time.time - BreathEvery;
    }

    /// <summary>
    /// The breathing cycle: an exhale after each inhale, and a new inhale
    /// every BreathEvery seconds while breathing is on.
    /// </summary>
    private void Breath()
    {
        // Nothing runs once breathing is off and the last exhale has played; an exhale still due
        // will play first.
        if (!_breathing && _exhaled) return;
        // The exhale comes first.
        if (!_exhaled && Time.time - _breathAt >= ExhaleAfter)
        {
            _exhaled = true;
            Play(Inhale, ExhalePitch, ExhaleLoud);
        }
        // Then the next inhale, only while breathing is on.
        if (_breathing && Time.time - _breathAt >= BreathEvery)
        {
            _breathAt = Time.time;
            _exhaled = false;
            Play(Inhale, InhalePitch, InhaleLoud);
        }
    }

    /// <summary>
    /// Plays a sound from the tank through a 3D, low-passed source, cut short
    /// after part of the clip.
    /// </summary>
    private void Play(string name, float pitch, float loud)
    {
        var clip = FinalAscentLarder.Sound(name);
        if (clip == null) return;
        if (_voice == null)
        {
            _voice = gameObject.AddComponent<AudioSource>();
            _voice.playOnAwake = false;
            _voice.spatialBlend = 1f;
            _voice.rolloffMode = AudioRolloffMode.Linear;
            _voice.minDistance = 2f;
            _voice.maxDistance = 25f;
            _voice.outputAudioMixerGroup = FinalAscentLarder.Bus();
            gameObject.AddComponent<AudioLowPassFilter>().cutoffFrequency = Muffle;
        }
        // A ±5% random pitch keeps breaths from sounding identical.
        _voice.pitch = pitch * UnityEngine.Random.Range(0.95f, 1.05f);
        _voice.clip = clip;
        _loudNow = loud;
        _voice.volume = loud;
        _voice.Play();
        // Cut after 80% of the clip, adjusted for pitch: a 2 s clip at pitch 0.8 is cut after 2 s;
        // the 0.1 floor keeps the division safe.
        _cutAt = Time.time + clip.length * Keep / Mathf.Max(_voice.pitch, 0.1f);
    }

    /// <summary>
    /// Only a default; Load replaces it before use.
    /// </summary>
    private float _charge = 90f;
    private bool _exhaled = true; // starts exhaled: the first breath opens the cycle
}

/// <summary>
/// The tank's look: a mesh and textures from the mod's asset bundle, sized to
/// the sports drink's bounds and placed at its grip. Without the bundle, the
/// stock drink stays with a blue tint and a drawn icon.
/// </summary>
internal static class FinalAscentOxygenLook
{
    private const string Tag = "[FinalAscent]";
    private const string BundleFile = "truefinalascent.oxygen.bundle";
    private const float Grow = 1.45f;
    /// <summary>
    /// The tank model is placed so the grip sits at 58% of its height.
    /// </summary>
    private const float GripAt = 0.58f; // fraction up the long axis, where he holds it
    private const float Girth = 0.105f;

    private static readonly Color Tank = new Color(0.25f, 0.55f, 0.95f, 1f);

    // Texture slot names differ between shaders, so each is tried.
    private static readonly string[] BaseSlots =
    {
        "_MainTex", "_BaseMap", "_BaseTexture", "_Texture", "_Albedo", "_BaseColorMap",
    };

    private static readonly string[] NormalSlots =
    {
        "_BumpMap", "_NormalMap", "_Normal",
    };

    private static Texture2D _icon;

    /// <summary>
    /// Loads the mesh and textures from the bundle, measures the drink's own
    /// meshes, removes them and its colliders, and puts the tank model in
    /// their place at the grip, with the hands moved around it and a capsule
    /// collider. False if anything is missing.
    /// </summary>
    internal static bool Dress(GameObject made, Item item)
    {
        // The bundle is looked for beside the mod's own assembly.
        string path = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(typeof(FinalAscentOxygenLook).Assembly.Location) ?? ".", BundleFile);
        if (!System.IO.File.Exists(path))
        {
            Plugin.Log.LogInfo($"{Tag} Oxygen tank: '{BundleFile}' not included - placeholder.");
            return false;
        }
        var bundle = AssetBundle.LoadFromFile(path);
        if (bundle == null)
        {
            Plugin.Log.LogWarning($"{Tag} Oxygen tank: '{BundleFile}' cannot be opened - placeholder.");
            return false;
        }
        Mesh mesh = null;
        Texture2D albedo = null, normal = null, icon = null;
        try
        {
            var meshes = bundle.LoadAllAssets<Mesh>();
            mesh = meshes.Length > 0 ? meshes[0] : null;
            foreach (var found in bundle.LoadAllAssets<Texture2D>())
            {
                if (found.name.EndsWith("_albedo")) albedo = found;
                else if (found.name.EndsWith("_normal")) normal = found;
                else if (found.name.EndsWith("_icon")) icon = found;
            }
        }
        finally
        {
            // The bundle is unloaded but its loaded assets are kept (false), so the mesh and
            // textures stay usable.
            bundle.Unload(false);
        }
        // Normal and icon are optional; the mesh and albedo are not.
        if (mesh == null || albedo == null)
        {
            Plugin.Log.LogWarning($"{Tag} Oxygen tank: bundle lacks mesh or texture - placeholder.");
            return false;
        }
        // The loaded assets are kept from being unloaded as unused.
        foreach (UnityEngine.Object asset in new UnityEngine.Object[] { mesh, albedo, normal, icon })
            if (asset != null) asset.hideFlags |= HideFlags.DontUnloadUnusedAsset;

        // The drink's own meshes, measured in the item's space, hands left out.
        var made_xf = made.transform;
        Bounds sleeve = default;
        bool found_sleeve = false;
        Material source = null;
        foreach (var drawn in made.GetComponentsInChildren<Renderer>(true))
        {
            if (drawn is ParticleSystemRenderer || Hand(drawn.transform, made_xf)) continue;
            Mesh fresh = drawn is SkinnedMeshRenderer skin
                ? skin.sharedMesh
                : drawn.GetComponent<MeshFilter>() != null ? drawn.GetComponent<MeshFilter>().sharedMesh : null;
            if (fresh == null) continue;
            if (source == null) source = drawn.sharedMaterial;
            var bounds = fresh.bounds;
            // All 8 corners of each mesh's box go into the item's space, so rotated or scaled
            // parts are measured correctly.
            for (int corner = 0; corner < 8; corner++)
            {
                var at = bounds.center + Vector3.Scale(bounds.extents,
                    new Vector3((corner & 1) == 0 ? -1 : 1, (corner & 2) == 0 ? -1 : 1, (corner & 4) == 0 ? -1 : 1));
                var local = made_xf.InverseTransformPoint(drawn.transform.TransformPoint(at));
                if (!found_sleeve) { sleeve = new Bounds(local, Vector3.zero); found_sleeve = true; }
                else sleeve.Encapsulate(local);
            }
        }
        if (!found_sleeve || source == null)
        {
            Plugin.Log.LogWarning($"{Tag} Oxygen tank: template has no mesh - placeholder.");
            return false;
        }

        // The drink's own renderers and mesh filters go; particles and hands stay.
        foreach (var drawn in made.GetComponentsInChildren<Renderer>(true))
            if (!(drawn is ParticleSystemRenderer) && !Hand(drawn.transform, made_xf))
            {
                var filter = drawn.GetComponent<MeshFilter>();
                // Everything on the template is destroyed at once, since it is never enabled and
                // has no frame to wait for.
                UnityEngine.Object.DestroyImmediate(drawn);
                if (filter != null) UnityEngine.Object.DestroyImmediate(filter);
            }
        // All colliders go, so the capsule added below is the item's only one.
        foreach (var stale in made.GetComponentsInChildren<Collider>(true))
            UnityEngine.Object.DestroyImmediate(stale);

        // The size, from the longest axis of the drink.
        var size = sleeve.size;
        // The drink is scaled by 1.45 on its longest side: a 0.3 length becomes a reach of 0.435,
        // used as the model's scale.
        var axis = size[Longest(sleeve.size)];
        float reach = axis * Grow;
        var right = made_xf.Find("Hand_R");
        var left = made_xf.Find("Hand_L");
        // Both hands: their midpoint; one hand: that hand; none: the center of the drink's box.
        var grip = right != null && left != null
            ? (right.localPosition + left.localPosition) * 0.5f
            : right != null ? right.localPosition : sleeve.center;

        var model = new GameObject("FA_TankModel");
        model.transform.SetParent(made_xf, false);
        // Placed first among the children, ahead of the hands.
        model.transform.SetSiblingIndex(0);
        model.transform.localRotation = Quaternion.identity;
        model.transform.localScale = Vector3.one * reach;
        model.transform.localPosition = new Vector3(grip.x, grip.y - reach * GripAt, grip.z);
        // Each hand moves sideways to the tank's girth: 0.435 × 0.105 ≈ 0.046 from the grip.
        Hug(right, grip, reach * Girth, Vector3.right);
        Hug(left, grip, reach * Girth, Vector3.left);

        model.AddComponent<MeshFilter>().sharedMesh = mesh;
        var renderer = model.AddComponent<MeshRenderer>();
        // A copy of the drink's material keeps its shader; only this copy is changed.
        var sheet = new Material(source);
        foreach (var slot in BaseSlots)
            if (sheet.HasProperty(slot)) sheet.SetTexture(slot, albedo);
        foreach (var slot in NormalSlots)
            if (normal != null && sheet.HasProperty(slot)) sheet.SetTexture(slot, normal);
        // Tint colours go white, so the albedo shows as it is.
        foreach (var slot in new[] { "_Tint", "_BaseColor", "_Color", "_Color1", "_Color21", "_Color3" })
            if (sheet.HasProperty(slot)) sheet.SetColor(slot, Color.white);
        // The extra texture slots are blacked out.
        foreach (var slot in new[] { "_Texture1", "_Texture2", "_Texture3" })
            if (sheet.HasProperty(slot)) sheet.SetTexture(slot, Texture2D.blackTexture);
        SetFloat(sheet, "_BaseTexAmount", 1f);
        SetFloat(sheet, "_UseUV2", 0f);
        SetFloat(sheet, "_INTERACTABLE", 1f);
        sheet.EnableKeyword("_INTERACTABLE_ON");
        renderer.sharedMaterial = sheet;

        // One capsule along the tank.
        var collider = model.AddComponent<CapsuleCollider>();
        // The model's own units: from its base to height 1, scaled by reach with the model; its
        // radius is just over the girth so the hands stay outside.
        collider.center = new Vector3(0f, 0.5f, 0f);
        collider.direction = 1;
        collider.height = 1f;
        collider.radius = Girth * 1.05f;
        collider.sharedMaterial = new PhysicsMaterial("FA_TankSteel")
        {
            bounciness = 0f,
            dynamicFriction = 0.8f,
            staticFriction = 0.9f,
            bounceCombine = PhysicsMaterialCombine.Minimum,
            frictionCombine = PhysicsMaterialCombine.Maximum,
        };

        item.mainRenderer = renderer;
        // The old renderers are gone, so only the new one is listed, or the game would reach
        // destroyed ones.
        item.addtlRenderers = new Renderer[0];
        item.colliders = new Collider[] { collider };
        if (icon != null) item.UIData.icon = icon;
        return true;
    }

    /// <summary>The index of the longest axis: 0 for x, 1 for y, 2 for z.</summary>
    private static int Longest(Vector3 v)
    {
        if (v.x >= v.y && v.x >= v.z) return 0;
        return v.y >= v.z ? 1 : 2;
    }

    /// <summary>
    /// Sets a float on the sheet where the shader has it.
    /// </summary>
    private static void SetFloat(Material sheet, string key, float value)
    {
        if (sheet.HasProperty(key)) sheet.SetFloat(key, value);
    }

    /// <summary>
    /// Whether a part belongs to a hand rather than to the tank body.
    /// </summary>
    private static bool Hand(Transform part, Transform root)
    {
        // The walk stops at the root, so names above the item never count.
        for (var up = part; up != null && up != root; up = up.parent)
            if (up.name == "Hand_R" || up.name == "Hand_L") return true;
        return false;
    }

    /// <summary>
    /// Moves a hand to the given distance from the grip, on the level the grip
    /// sits on, keeping its own direction.
    /// </summary>
    private static void Hug(Transform hand, Vector3 grip, float reach, Vector3 fallback)
    {
        if (hand == null) return;
        var away = hand.localPosition - grip;
        away.y = 0f;
        // A hand right at the grip has no direction, so the fixed fallback side is used.
        if (away.sqrMagnitude < 1e-6f) away = fallback;
        hand.localPosition = grip + away.normalized * reach;
    }

    /// <summary>
    /// Tints copies of the drink's materials blue, in whichever colour slots
    /// they have.
    /// </summary>
    internal static void Paint(GameObject made)
    {
        foreach (var renderer in made.GetComponentsInChildren<Renderer>(true))
        {
            if (renderer is ParticleSystemRenderer) continue;
            var sheets = renderer.sharedMaterials;
            for (int i = 0; i < sheets.Length; i++)
            {
                if (sheets[i] == null) continue;
                // Materials are copied so the stock drink's shared materials stay untinted.
                var fork = new Material(sheets[i]);
                foreach (var slot in new[] { "_Tint", "_BaseColor", "_Color", "_MainColor" })
                    if (fork.HasProperty(slot)) fork.SetColor(slot, Tank);
                sheets[i] = fork;
            }
            renderer.sharedMaterials = sheets;
        }
    }

    /// <summary>
    /// A drawn 128x128 icon: a blue cylinder with a grey collar and a light
    /// band across it. Made once.
    /// </summary>
    internal static Texture2D Icon()
    {
        if (_icon != null) return _icon;
        const int size = 128;
        var texture = new Texture2D(size, size, TextureFormat.RGBA32, false);
        var empty = new Color(0.08f, 0.18f, 0.35f, 1f);
        var chrome = new Color(0.92f, 0.96f, 1f, 1f);
        var collar = new Color(0.62f, 0.66f, 0.7f, 1f);
        var pixels = new Color[size * size];
        for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
            {
                float u = (x + 0.5f) / size, v = (y + 0.5f) / size;
                var shade = new Color(0f, 0f, 0f, 0f);
                // The body.
                float body = Box(u, v, 0.5f, 0.42f, 0.20f, 0.34f, 0.120f);
                // The collar just under the crown.
                float ring = Box(u, v, 0.5f, 0.84f, 0.06f, 0.06f, 0.02f);
                float top = Box(u, v, 0.5f, 0.91f, 0.11f, 0.03f, 0.02f);
                if (ring > 0f || top > 0f)
                {
                    shade = collar;
                    shade.a = Mathf.Max(ring, top);
                }
                if (body > 0f)
                {
                    // Brighter toward one side.
                    float round = Mathf.Lerp(1.15f, 0.75f, Mathf.Abs(u - 0.43f) / 0.20f);
                    shade = Tank * round;
                    // A band across the barrel.
                    if (Mathf.Abs(v - 0.55f) < 0.04f)
                        shade = chrome;
                    // Pixels along the edge blend toward the dark shade, giving the body a thin
                    // outline.
                    shade = Color.Lerp(empty, shade, Mathf.Clamp01(body * 3f));
                    shade.a = body;
                }
                pixels[y * size + x] = shade;
            }
        texture.SetPixels(pixels);
        texture.Apply(false, false);
        _icon = texture;
        return texture;
    }

    /// <summary>Coverage of a rounded rectangle, 0..1.</summary>
    private static float Box(float u, float v, float cx, float cy, float hx, float hy, float r)
    {
        float dx = Mathf.Max(Mathf.Abs(u - cx) - hx + r, 0f);
        float dy = Mathf.Max(Mathf.Abs(v - cy) - hy + r, 0f);
        float signed = Mathf.Sqrt(dx * dx + dy * dy) - r;
        // Turns the signed distance into about a one-pixel soft edge on the 128-pixel icon: half
        // coverage right on the edge.
        return Mathf.Clamp01(-signed * 128f + 0.5f);
    }
}
