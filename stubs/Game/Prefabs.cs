// Stand-in of the game's prefabs in Resources (Assembly-CSharp), written from the mod's callers in src/: the items it
// loads or network-instantiates from "0_Items/", the characters, and the other prefabs it loads by name. Each is a
// plain object with the components the mod reads from it; no meshes, art or sound (a sound the mod reads is a blank
// placeholder). They are registered when the game's assembly loads, as the game's Resources are there from its start,
// after the game's layer names (a project setting of the game) are given.
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;
using UnityEngine.StandIn;

internal static class Prefabs
{
    [ModuleInitializer]
    internal static void Register()
    {
        // The layers src/ names: Terrain, Map and OnlyCollideWithCharacter at the numbers the mod falls back to; the
        // others on free numbers of the stand-in's choosing.
        Host.SetLayerName(9, "OnlyCollideWithCharacter");
        Host.SetLayerName(20, "Terrain");
        Host.SetLayerName(21, "Map");
        Host.SetLayerName(10, "Character");
        Host.SetLayerName(11, "Hazard");
        Host.SetLayerName(12, "GhostCharacter");
        Host.SetLayerName(13, "Rope");
        Host.SetLayerName(14, "Item");

        // Food, drinks and remedies: an item with the action it is used by.
        Item("Airplane Food", typeof(Action_RestoreHunger));
        Item("Antidote", typeof(Action_ModifyStatus));
        Item("Sports Drink", typeof(Action_GiveExtraStamina));
        // The energy drink's use gives its energy (FasterBoi) for a while; the drowsiness it names for its end is data only.
        var energy = Item("Energy Drink", typeof(Action_ApplyAffliction)).GetComponent<Action_ApplyAffliction>();
        energy.OnCastFinished = true;
        energy.affliction = new Peak.Afflictions.Affliction_FasterBoi { totalTime = 5f, drowsyOnEnd = 0.1f };
        Item("Heat Pack", typeof(Action_ModifyStatus));
        // The sunscreen's use puts it on for a minute.
        var sunscreen = Item("Sunscreen", typeof(Action_ApplyAffliction)).GetComponent<Action_ApplyAffliction>();
        sunscreen.OnCastFinished = true;
        sunscreen.affliction = new Peak.Afflictions.Affliction_Sunscreen { totalTime = 60f };
        Item("Cure-All", typeof(Action_ClearAllStatus));
        Item("FortifiedMilk", typeof(Action_ModifyStatus));
        Item("AloeVera", typeof(Action_ModifyStatus));
        Item("Winterberry Yellow", typeof(Action_RestoreHunger));
        Item("Coconut");
        Item("Candle");
        // The flare's smoke, a plain particle system under the item.
        GameObject flare = Item("Flare", typeof(Flare));
        var smoke = new GameObject("FlareSmoke", typeof(ParticleSystem));
        smoke.transform.SetParent(flare.transform, false);
        smoke.SetActive(false);
        flare.GetComponent<Flare>().flareVFXPrefab = smoke;
        // The lantern's knocks and equip sound, which the oxygen tank borrows.
        GameObject lantern = Item("Lantern");
        lantern.AddComponent<ItemImpactSFX>().impact = new[] { Sound("SFX_LanternImpact") };
        lantern.AddComponent<ItemUseFeedback>().equip = new[] { Sound("SFX_LanternEquip") };
        // The dynamite's explosion, which it and its cooking set off: a blast that injures all round it as it appears.
        AOE blast = Prefab("DynamiteExplosion", typeof(AOE)).GetComponent<AOE>();
        blast.statusType = CharacterAfflictions.STATUSTYPE.Injury;
        blast.statusAmount = 1f;
        blast.explodeOnEnable = true;
        GameObject dynamite = Item("Dynamite", typeof(Dynamite));
        dynamite.GetComponent<Dynamite>().explosionPrefab = blast.gameObject;
        dynamite.GetComponent<ItemCooking>().explosionPrefab = blast.gameObject;
        Item("ClimbingSpike", typeof(ClimbingSpikeComponent));
        Item("CactusBall", typeof(CactusBall));
        Item("Scorpion", typeof(Scorpion));
        Item("Bugfix", typeof(Bugfix));
        Item("PandorasBox");
        Item("Frog", typeof(FrogTongue));
        Item("Parasol", typeof(Parasol));
        // The beehive, with the bee swarm it lets out: a body that flies (no gravity) and its stinger's poison field.
        BeeSwarm swarm = Prefab("BeeSwarm", typeof(PhotonView), typeof(Rigidbody), typeof(BeeSwarm)).GetComponent<BeeSwarm>();
        swarm.GetComponent<Rigidbody>().useGravity = false;
        var stinger = new GameObject("Stinger");
        stinger.transform.SetParent(swarm.transform, false);
        swarm.stingerField = stinger.AddComponent<StatusField>();
        swarm.stingerField.statusType = CharacterAfflictions.STATUSTYPE.Poison;
        Item("Beehive", typeof(Beehive)).GetComponent<Beehive>().beeSwarmPrefab = swarm;
        Plain("0_Items/HealingPuffShroomSpawn");
        Plain("0_Items/BounceShroomSpawn");
        // The mandrake, with the timer of its scream and the scream's sound.
        GameObject mandrake = Item("Mandrake", typeof(TimeEvent), typeof(Mandrake), typeof(AudioSource), typeof(MandrakeScreamFX));
        mandrake.GetComponent<MandrakeScreamFX>().source = mandrake.GetComponent<AudioSource>();
        typeof(MandrakeScreamFX).GetField("mandrake", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(mandrake.GetComponent<MandrakeScreamFX>(), mandrake.GetComponent<Mandrake>());
        // The shroom berries, eaten as the other berries.
        foreach (string colour in new[] { "Blue", "Green", "Purple", "Red", "Yellow" })
        {
            Item("Shroomberry_" + colour, typeof(Action_RestoreHunger));
        }
        // Where the items spawn from: the loot pools the spawners draw from (the statue's bag is NeverSpawn).
        foreach (var (name, pool) in new[]
        {
            ("Airplane Food", SpawnPool.Beach | SpawnPool.Resources), ("Coconut", SpawnPool.Beach), ("ClimbingSpike", SpawnPool.Beach | SpawnPool.Alpine),
            ("Antidote", SpawnPool.Tropics | SpawnPool.Resources), ("Sports Drink", SpawnPool.Alpine | SpawnPool.Resources),
            ("Energy Drink", SpawnPool.Mesa | SpawnPool.Resources), ("Heat Pack", SpawnPool.Alpine), ("Sunscreen", SpawnPool.Mesa),
            ("Lantern", SpawnPool.Caldera), ("Cure-All", SpawnPool.RespawnChest | SpawnPool.NeverSpawn), ("FortifiedMilk", SpawnPool.RespawnChest),
        })
        {
            Resources.Load<GameObject>("0_Items/" + name).GetComponent<LootData>().spawnLocations = pool;
        }
        // The luggage, each with the spots its loot spawns at, side by side over its lid.
        foreach (var (luggage, spots) in new[] { ("LuggageSmall", 0), ("LuggageBig", 3), ("LuggageEpic", 5) })
        {
            Luggage bag = Plain("0_Items/" + luggage, typeof(Luggage)).GetComponent<Luggage>();
            for (int i = 0; i < spots; i++)
            {
                var spot = new GameObject("SpawnSpot");
                spot.transform.SetParent(bag.transform, false);
                spot.transform.localPosition = new Vector3((i - (spots - 1) / 2f) * 0.5f, 0.5f, 0f);
                bag.spawnSpots.Add(spot.transform);
            }
        }

        Prefab("Player", typeof(PhotonView), typeof(Player));
        Body("Character");
        GameObject scoutmaster = Body("Character_Scoutmaster", typeof(Scoutmaster));
        scoutmaster.GetComponent<Character>().isBot = true;
        scoutmaster.GetComponent<Character>().isScoutmaster = true;
        GameObject skeleton = Prefab("Skeleton", typeof(Skelleton));
        Parts(skeleton.transform, false);
        Prefab("PetrifiedScout", typeof(PhotonView), typeof(Peak.PetrifiedScout)).GetComponent<Peak.PetrifiedScout>().breakSFX = Sound("SFX_PetrifiedBreak");
        GameObject zombie = Body("MushroomZombie", typeof(MushroomZombie));
        zombie.GetComponent<Character>().isBot = true;
        zombie.GetComponent<Character>().isZombie = true;
        Prefab("GhostBall", typeof(PhotonView), typeof(Peak.GhostBall));
        Prefab("Tornado", typeof(PhotonView), typeof(Tornado));
        Prefab("tumbleweed", typeof(PhotonView), typeof(Rigidbody), typeof(TumbleWeed));
        GameObject puff = Prefab("VFX_SporeExploExploEdibleSpawn_NoKnockback");
        new GameObject("Spores", typeof(ParticleSystem)).transform.SetParent(puff.transform, false);
    }

    /// <summary>A prefab asset: registered first, so that what is added to it is never woken.</summary>
    private static GameObject Prefab(string path, params Type[] components)
    {
        var go = new GameObject(path.Substring(path.LastIndexOf('/') + 1));
        Host.AddResource(path, go);
        foreach (Type t in components)
        {
            go.AddComponent(t);
        }
        return go;
    }

    private static GameObject Plain(string path, params Type[] components)
    {
        GameObject go = Prefab(path, typeof(PhotonView));
        foreach (Type t in components)
        {
            go.AddComponent(t);
        }
        return go;
    }

    private static GameObject Item(string name, params Type[] components)
    {
        GameObject go = Plain("0_Items/" + name, typeof(Rigidbody), typeof(Item), typeof(ItemCooking), typeof(LootData));
        // A plain box stands for the item's collider.
        go.AddComponent<BoxCollider>().size = Vector3.one * 0.4f;
        go.GetComponent<Item>().UIData.itemName = name;
        // The game's item database holds each of its items under its id.
        go.GetComponent<Item>().itemID = (ushort)ItemDatabase.Instance.itemLookup.Count;
        ItemDatabase.Instance.itemLookup[go.GetComponent<Item>().itemID] = go.GetComponent<Item>();
        foreach (Type t in components)
        {
            go.AddComponent(t);
        }
        return go;
    }

    private static SFX_Instance Sound(string name)
    {
        var sound = ScriptableObject.CreateInstance<SFX_Instance>();
        sound.name = name;
        return sound;
    }

    /// <summary>A climber: the character with its voice, its voice's source and recorder and its syncer on the root, and the ragdoll's parts under it.</summary>
    private static GameObject Body(string path, params Type[] components)
    {
        GameObject go = Plain(path, typeof(Character), typeof(AudioSource), typeof(Photon.Voice.Unity.Recorder), typeof(CharacterVoiceHandler), typeof(CharacterSyncer));
        foreach (Type t in components)
        {
            go.AddComponent(t);
        }
        var scout = new GameObject("Scout", typeof(Animator));
        scout.transform.SetParent(go.transform, false);
        Parts(scout.transform, true);
        return go;
    }

    // The ragdoll, in metres above the feet: each part a child of the part it hangs from, with its own body, a
    // capsule on the character layer, and a joint onto its parent's body.
    private static readonly (BodypartType part, BodypartType parent, float x, float y)[] Layout =
    {
        (BodypartType.Hip, BodypartType.Hip, 0f, 1.0f),
        (BodypartType.Mid, BodypartType.Hip, 0f, 1.2f),
        (BodypartType.Torso, BodypartType.Mid, 0f, 1.4f),
        (BodypartType.Head, BodypartType.Torso, 0f, 1.7f),
        (BodypartType.Arm_L, BodypartType.Torso, -0.25f, 1.45f),
        (BodypartType.Elbow_L, BodypartType.Arm_L, -0.45f, 1.45f),
        (BodypartType.Hand_L, BodypartType.Elbow_L, -0.65f, 1.45f),
        (BodypartType.Arm_R, BodypartType.Torso, 0.25f, 1.45f),
        (BodypartType.Elbow_R, BodypartType.Arm_R, 0.45f, 1.45f),
        (BodypartType.Hand_R, BodypartType.Elbow_R, 0.65f, 1.45f),
        (BodypartType.Leg_L, BodypartType.Hip, -0.12f, 0.75f),
        (BodypartType.Knee_L, BodypartType.Leg_L, -0.12f, 0.45f),
        (BodypartType.Foot_L, BodypartType.Knee_L, -0.12f, 0.1f),
        (BodypartType.Leg_R, BodypartType.Hip, 0.12f, 0.75f),
        (BodypartType.Knee_R, BodypartType.Leg_R, 0.12f, 0.45f),
        (BodypartType.Foot_R, BodypartType.Knee_R, 0.12f, 0.1f),
    };

    private static void Parts(Transform root, bool physical)
    {
        var made = new System.Collections.Generic.Dictionary<BodypartType, Transform>();
        int layer = LayerMask.NameToLayer("Character");
        foreach (var (part, parent, x, y) in Layout)
        {
            var go = new GameObject(part.ToString());
            Transform under = part == BodypartType.Hip ? root : made[parent];
            go.transform.SetParent(under, false);
            go.transform.position = root.TransformPoint(new Vector3(x, y, 0f));
            go.AddComponent<Bodypart>().partType = part;
            made[part] = go.transform;
            if (!physical)
            {
                continue;
            }
            go.layer = layer;
            // No engine gravity or damping: the character's movement pulls and drags its parts.
            go.AddComponent<Rigidbody>().useGravity = false;
            CapsuleCollider capsule = go.AddComponent<CapsuleCollider>();
            capsule.radius = 0.1f;
            capsule.height = 0.3f;
            if (part != BodypartType.Hip)
            {
                go.AddComponent<ConfigurableJoint>().connectedBody = under.GetComponent<Rigidbody>();
            }
        }
    }
}
