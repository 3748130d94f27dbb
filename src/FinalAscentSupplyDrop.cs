using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Bootstrap;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using Zorro.Core;
using Hashtable = ExitGames.Client.Photon.Hashtable;

namespace TrueFinalAscent
{
    // A luggage crate falls in mid-climb: food, an oxygen tank or a cooling pack,
    // the occasional lantern, and some good medicine.
    //
    // On a schedule of its own - not a weather - so nobody keeps a weather mod just
    // for it. Every fifteen to thirty-five minutes a crate drops from high above
    // open ground near a living climber, and not twice on the same spot.
    //
    // One arrangement per wait, everyone's: the host decides the next moment and
    // puts it on the room as a timestamp together with the spots already served,
    // so a host who leaves hands the wait over instead of the next one laying a
    // fresh one.
    //
    // Every sound is a game sound, collected on each scene load from the loaded
    // clips and the sound sheets.
    internal static class FinalAscentSupplyDrop
    {
        private const string Tag = "[FinalAscent]";
        /// <summary>
        /// Herald rolls the drop height between these two, measured above the landing spot rather
        /// than above the climber.
        /// </summary>
        private const float LowDrop = 250f;
        private const float HighDrop = 300f;
        // How far from the chosen climber the crate may come down.
        private const float NearLeast = 40f;
        /// <summary>
        /// Ground also uses this as the height its ray starts at above the climber.
        /// </summary>
        private const float NearMost = 60f;

        // The cooling pack rides along only when its mod is loaded; it is resolved
        // by hand from the item database, like the oxygen tank.
        private const string CoolPack = "?CoolingPack";
        private const string CoolPackMod = "SampleAuthor.CoolingPack";
        private const string CoolPackPrefab = "Cooling Pack";
        private static GameObject _coolPack;

        // Every crate carries this as its instantiation data, so one that is missing
        // our components (spawned before a join, or by a previous host) is still
        // recognised as ours.
        private const string Badge = "FA_SUPPLY";

        // The notice goes out this many seconds before the crate drops.
        private const float Warning = 8f;

        // The chopper follows this many seconds behind the notice, while the crate
        // is still to come - engines first, then the drop.
        private const float Machine = 3f;

        // How long the notice stays on screen.
        private const float Standing = 7f;

        // The spacing between drops: one roll between fifteen and thirty-five minutes.
        private const float Soonest = 900f;
        private const float Latest = 2100f;

        // Host only: absolute Time.time of the next drop, or 0 when nothing is
        // owed right now - not in a run, or the apocalypse is off.
        private static float _due;

        // The room property that carries the wait and the spots already served.
        internal const string MemoKey = "APOSD";

        /// <summary>
        /// Set once by Install and never cleared, so a second Install call does nothing.
        /// </summary>
        private static GameObject _driver;

        private static GameObject CoolPackItem()
        {
            // Once found, the prefab is kept. With the mod absent this returns null without
            // searching. A search that finds nothing is not remembered, so it runs again on the
            // next call.
            if (_coolPack != null || !Chainloader.PluginInfos.ContainsKey(CoolPackMod))
                return _coolPack;
            var db = SingletonAsset<ItemDatabase>.Instance;
            if (db == null || db.itemLookup == null) return null;
            foreach (var kv in db.itemLookup)
            {
                var item = kv.Value;
                if (item != null && FinalAscentNames.Plain(item.gameObject.name)
                        .EndsWith(CoolPackPrefab, StringComparison.OrdinalIgnoreCase))
                {
                    _coolPack = item.gameObject;
                    break;
                }
            }
            return _coolPack;
        }

        // A pool entry's weight; the cooling pack weighs nothing when its mod is missing.
        private static int Weight(int i) =>
            Pool[i] == CoolPack && CoolPackItem() == null ? 0 : PoolWeight[i];

        // Slot for a stage of a chained build - past every plain place.
        private const int StageSlot = 1000;

        /// <summary>
        /// A chained build keys spots by stage instead of place. For example, ordinal 2 gives slot
        /// 1002. A negative ordinal falls back to the place.
        /// </summary>
        private static int Slot() =>
            FinalAscentBuilder.ChainBuild && FinalAscentSegments.CurrentStage is FinalAscentStage st
            && st.Ordinal >= 0 ? StageSlot + st.Ordinal : (int)FinalAscentPlace.Current();

        // Host only: puts the wait and the served spots on the room, when they changed.
        private static void PublishMemo()
        {
            if (!PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom == null || !PhotonNetwork.IsMasterClient) return;
            // Time.time differs on every client, so the remaining wait is moved onto the shared
            // clock. For example, Now() 5000 with 600 s left and slots 3 and 1002 gives
            // "5600;3,1002". "R" round-trips the double exactly.
            string memo = _due > 0f
                ? (FinalAscentWeatherCycle.Now() + (_due - Time.time)).ToString("R", CultureInfo.InvariantCulture)
                  + ";" + string.Join(",", Served)
                : "";
            // An unchanged memo is not sent again.
            if (memo == _memoSent) return;
            _memoSent = memo;
            var room = PhotonNetwork.CurrentRoom;
            // Setting a Photon custom property to null removes it from the room.
            room.SetCustomProperties(new Hashtable { [MemoKey] = memo.Length > 0 ? memo : null });
        }

        // A new host takes over the wait the previous one left on the room.
        private static bool AdoptMemo()
        {
            if (!PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom?.CustomProperties == null
                || !PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(MemoKey, out object raw)
                || !(raw is string memo))
                return false;
            // With nothing served the memo ends in ";". That still splits into two parts, and the
            // empty second part adds no slot.
            string[] parts = memo.Split(';');
            if (parts.Length != 2
                || !double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double at))
                return false;
            Served.Clear();
            foreach (string part in parts[1].Split(','))
            {
                if (int.TryParse(part, out int slot)) Served.Add(slot);
            }
            // Left turns the shared timestamp back into seconds. The floor of one second makes an
            // overdue memo fire about a second later: Left -30 gives a 1 s wait.
            _due = Time.time + Mathf.Max(1f, (float)FinalAscentWeatherCycle.Left(at));
            // Recorded as sent so the adopted memo is not published straight back.
            _memoSent = memo;
            Plugin.Log.LogInfo($"{Tag} Supply crate: taken over from the previous host - next attempt in " +
                               $"{(_due - Time.time) / 60f:0.0} min, {Served.Count} spot(s) served.");
            return true;
        }

        internal static void Install()
        {
            if (_driver != null) return;
            _driver = new GameObject("FA_SupplyDrop");
            // The driver survives scene loads, so the schedule, the pending drop and the sound
            // coroutines keep running.
            UnityEngine.Object.DontDestroyOnLoad(_driver);
            _driver.AddComponent<Driver>();
            SceneManager.sceneLoaded += (scene, mode) => Hoard();
        }

        // On every scene load: the sounds the crate uses, from the loaded clips first,
        // then the sound sheets, then the larder's store.
        private static void Hoard()
        {
            // Rebuilt on every load from what the new scene has loaded.
            Kept.Clear();
            foreach (var clip in Resources.FindObjectsOfTypeAll<AudioClip>())
            {
                if (clip == null) continue;
                for (int i = 0; i < Wanted.Length; i++)
                {
                    // When several clips share a name, the last one found wins.
                    if (clip.name == Wanted[i]) Kept[Wanted[i]] = clip;
                }
            }
            for (int i = 0; i < Wanted.Length; i++)
            {
                if (Kept.ContainsKey(Wanted[i])) continue;
                // A name that neither source provides stays absent, and Clip falls back to the
                // larder later.
                var found = FromSheet(Wanted[i]) ?? FinalAscentLarder.Stored(Wanted[i]);
                if (found != null) Kept[Wanted[i]] = found;
            }
            if (Kept.Count < Wanted.Length)
                Plugin.Log.LogInfo($"{Tag} Supply crate: {Kept.Count} of {Wanted.Length} sounds ready.");
            Warm();
        }

        // Cached prefabs, loaded once per scene: the luggage cases, the loot and the flare.
        private static void Warm()
        {
            Props.Clear();
            for (int i = 0; i < Cases.Length; i++) Keep("0_Items/" + Cases[i]);
            for (int i = 0; i < Pool.Length; i++)
            {
                // These two are not loaded from Resources; Prop resolves them through their own
                // lookups.
                if (Pool[i] != "FA_OxygenTank" && Pool[i] != CoolPack) Keep("0_Items/" + Pool[i]);
            }
            Keep("0_Items/Flare");
        }

        private static void Keep(string path)
        {
            var prefab = Resources.Load<GameObject>(path);
            if (prefab == null)
            {
                Plugin.Log.LogWarning($"{Tag} Supply crate: template '{path}' not found.");
                return;
            }
            // Only prefabs that were found are cached; a miss is retried by Prop.
            Props[path] = prefab;
        }

        internal static GameObject Prop(string path)
        {
            if (path == "0_Items/FA_OxygenTank") return FinalAscentOxygen.Template;
            if (path == "0_Items/" + CoolPack) return CoolPackItem();
            // A cached prefab that Unity has since destroyed compares equal to null and falls
            // through to a fresh load.
            if (Props.TryGetValue(path, out GameObject prefab) && prefab != null) return prefab;
            return Resources.Load<GameObject>(path);
        }

        internal static AudioClip Clip(string name)
        {
            // A stored null still counts as present, so the warning and the larder lookup happen
            // once per name per scene load.
            if (Kept.TryGetValue(name, out AudioClip clip)) return clip;
            Plugin.Log.LogWarning($"{Tag} Supply crate: '{name}' is not on the sound list.");
            Kept[name] = FinalAscentLarder.Sound(name);
            return Kept[name];
        }

        private static AudioClip FromSheet(string name)
        {
            foreach (var sheet in Resources.FindObjectsOfTypeAll<SFX_Instance>())
            {
                if (sheet == null || sheet.clips == null) continue;
                foreach (var clip in sheet.clips)
                {
                    if (clip != null && clip.name == name) return clip;
                }
            }
            return null;
        }

        private static void Tick()
        {
            // No schedule without the apocalypse on, and none outside a run.
            if (!FinalAscentPlace.InRun()) Served.Clear();
            // Clearing the local memo record makes the next publish go out even if its text
            // matches the old one.
            if (!FinalAscentApocalypse.Active || !FinalAscentPlace.InRun()) { _due = 0f; PublishMemo(); _memoSent = ""; return; }
            // Masterclient decides; everyone else just waits for the crate's RPCs.
            if (PhotonNetwork.InRoom && !PhotonNetwork.IsMasterClient) return;
            // A host with nothing owed yet first takes over the wait left on the
            // room, or every new host would lay a fresh one.
            if (_due <= 0.0f && AdoptMemo()) return;
            // The first pass after entering a run only rolls a wait; a crate never drops on
            // arrival.
            if (_due <= 0.0f || Time.time >= _due)
            {
                bool owed = _due > 0f;
                // The wait is rerolled before Due, so its log shows the new wait, and a spot that
                // gets skipped still costs a full wait.
                _due = Time.time + UnityEngine.Random.Range(Soonest, Latest);
                if (owed) Due();
                // This runs after Due so a slot it just served is included in the memo.
                PublishMemo();
            }
        }

        // The console's verb: drop one now, same show as the schedule, and start
        // the wait over.
        internal static void Summon()
        {
            // The same authority rule: a member's log must never claim a drop
            // that masterclient's schedule shows no trace of.
            if (PhotonNetwork.InRoom && !PhotonNetwork.IsMasterClient) return;
            // If Herald fails, the wait is left as it was. A summoned crate does not mark its spot
            // as served.
            if (Herald())
            {
                _due = Time.time + UnityEngine.Random.Range(Soonest, Latest);
                PublishMemo();
                Plugin.Log.LogInfo($"{Tag} Supply crate from the ghosts; next attempt in {(_due - Time.time) / 60f:0} min.");
            }
        }

        // The wait has run out: drop a crate, unless this spot already had one.
        private static void Due()
        {
            var where = FinalAscentPlace.Current();
            int slot = Slot();
            if (Served.Contains(slot))
            {
                Plugin.Log.LogInfo($"{Tag} Supply crate: {FinalAscentPlace.NameOf(where)} already had one - " +
                                   $"skipped, next attempt in {(_due - Time.time) / 60f:0} min.");
                return;
            }
            if (!Herald()) return;
            Served.Add(slot);
            Plugin.Log.LogInfo($"{Tag} Supply crate for {FinalAscentPlace.NameOf(where)}; " +
                               $"next attempt in {(_due - Time.time) / 60f:0} min.");
        }

        // The moment the crate announces itself: the notice for everyone, then the
        // crate itself once the warning has run.
        private static bool Herald()
        {
            Character who = Somebody();
            if (who == null) { Plugin.Log.LogWarning($"{Tag} Supply crate: nobody there to drop it over."); return false; }
            if (!Ground(who.Center, out Vector3 spot))
            {
                Plugin.Log.LogWarning($"{Tag} Supply crate: no ground found around {who.characterName} - no drop.");
                return false;
            }
            // The drop height is a roll between the two bounds.
            Vector3 sky = spot + Vector3.up * UnityEngine.Random.Range(LowDrop, HighDrop);
            // Everyone gets the warning, the host included.
            Character mine = Character.localCharacter;
            // RpcTarget.All includes the sender, so the host sees the notice through the same RPC.
            // Without a room or a local view the notice is shown directly.
            if (PhotonNetwork.InRoom && mine != null && mine.refs != null && mine.refs.view != null)
                mine.refs.view.RPC("RPC_FinalAscentCrateSoon", RpcTarget.All, sky.x, sky.y, sky.z);
            else
                Soon(sky);
            // Only the host drops the crate; the others see it as a room object.
            if (Driver.Live != null) Driver.Live.StartCoroutine(Later(sky));
            return true;
        }

        private static IEnumerator Later(Vector3 sky)
        {
            // Timeline: notice at 0 s, engines at 3 s, crate at 8 s.
            yield return new WaitForSeconds(Warning);
            Drop(sky);
        }

        // Everyone: the notice on screen, the fanfare and the engines.
        internal static void Soon(Vector3 sky)
        {
            // The banner needs no driver; the fanfare and the engines do.
            FinalAscentBanner.Show(FinalAscentText.Get("supply.soon"), Color.yellow, null, null, Standing, true);
            if (Driver.Live == null) return;
            Fanfare();
            Driver.Live.StartCoroutine(Engines(sky));
        }

        // A touch behind the notice - the chopper comes before the crate drops.
        private static IEnumerator Engines(Vector3 sky)
        {
            yield return new WaitForSeconds(Machine);
            FinalAscentSupplyCrate.Chopper(sky);
        }
        // Everyone hears the area fanfare when a crate is about to drop ANYWHERE.
        private static void Fanfare()
        {
            AudioClip clip = Intro();
            if (clip == null) return;
            var holder = new GameObject("FA_CrateFanfare");
            var source = holder.AddComponent<AudioSource>();
            source.clip = clip;
            source.volume = 0.9f;
            // Fully 2D, so the fanfare is equally loud at any distance from the crate.
            source.spatialBlend = 0f;
            source.outputAudioMixerGroup = FinalAscentLarder.Bus();
            holder.AddComponent<AudioReverbFilter>().reverbPreset = AudioReverbPreset.Hallway;
            source.Play();
            // The holder outlives the clip by three seconds so the reverb tail is not cut off.
            UnityEngine.Object.Destroy(holder, clip.length + 3f);
        }

        // The game's own area fanfare - the summit point's clip when the progress
        // list has one, the first one that has a clip otherwise.
        private static AudioClip Intro()
        {
            var barometer = Singleton<MountainProgressHandler>.Instance;
            if (barometer == null || barometer.progressPoints == null)
            {
                Plugin.Log.LogWarning($"{Tag} Supply crate: no progress point - announcement stays silent.");
                return null;
            }
            AudioClip first = null;
            foreach (var point in barometer.progressPoints)
            {
                if (point == null || point.clip == null) continue;
                // A summit point wins at once, even over an earlier point that has a clip.
                if (point.biome == Biome.BiomeType.Peak) return point.clip;
                first = first ?? point.clip;
            }
            if (first != null)
                Plugin.Log.LogWarning($"{Tag} Supply crate: no summit point found - announcement uses '{first.name}'.");
            return first;
        }

        // The crate itself: a luggage case spawned as a room object, badged as ours,
        // with its loot replaced.
        private static bool Drop(Vector3 sky)
        {
            // Which case falls is a luck of the draw of its own.
            string theCase = Cases[UnityEngine.Random.Range(0, Cases.Length)];
            // A room object belongs to the room and stays when the host leaves. The badge travels
            // as instantiation data, so every client and every late joiner can read it.
            var crate = PhotonNetwork.InstantiateRoomObject("0_Items/" + theCase, sky,
                UnityEngine.Random.rotationUniform, 0, new object[] { Badge });
            if (crate == null)
            {
                Plugin.Log.LogError($"{Tag} Supply crate: '{theCase}' could not be created.");
                return false;
            }
            Fill(crate);
            crate.AddComponent<FinalAscentSupplyCrate>();
            FinalAscentWeatherTally.Crate("drop");
            Plugin.Log.LogInfo($"{Tag} Supply crate '{theCase}' falls from {FinalAscentBuilder.Fmt(sky)}.");
            return true;
        }

        private static void Fill(GameObject crate)
        {
            var spawner = crate.GetComponent<Spawner>();
            if (spawner == null) { Plugin.Log.LogWarning($"{Tag} Supply crate without loot: no spawner on the luggage."); return; }
            // This mark is what makes FinalAscentSupplyLoot answer for this spawner. It also keeps
            // Adopt from treating the crate again.
            crate.AddComponent<FinalAscentSupplyMark>();
            // Set the fields directly; the actual loot is drawn by FinalAscentSupplyLoot.
            spawner.spawnMode = Spawner.SpawnMode.SingleItem;
            // The field only needs a valid prefab; the actual items come from Draw.
            spawner.spawnedObjectPrefab = FinalAscentSupplyDrop.Prop("0_Items/" + Pool[0]);
            spawner.spawnPool = SpawnPool.None;
            spawner.spawnOnStart = false;
            spawner.canRepeatSpawns = true;
        }

        // The crate's weighted pull: each pool entry at most once until the pool runs dry.
        internal static List<GameObject> Draw(int count)
        {
            var picked = new List<GameObject>();
            // Marks the entries already drawn in the current round.
            var taken = new bool[Pool.Length];
            for (int n = 0; n < count; n++)
            {
                int total = 0;
                // With every entry weighted the total is 89 (eight tens plus three threes);
                // without the cooling pack mod it is 79.
                for (int i = 0; i < Pool.Length; i++) if (!taken[i]) total += Weight(i);
                // Everything with weight drawn already: reopen the pool and draw again.
                if (total <= 0) { taken = new bool[Pool.Length]; n--; continue; }
                // Example: total 89 and roll 85. The first eight entries leave 5, the lantern
                // leaves 2, and Cure-All goes below zero, so Cure-All is drawn. A zero weight can
                // never take the roll below zero.
                int roll = UnityEngine.Random.Range(0, total);
                for (int i = 0; i < Pool.Length; i++)
                {
                    if (taken[i]) continue;
                    roll -= Weight(i);
                    if (roll < 0)
                    {
                        taken[i] = true;
                        var prefab = Prop("0_Items/" + Pool[i]);
                        if (prefab == null) Plugin.Log.LogWarning($"{Tag} Supply crate: '{Pool[i]}' not found.");
                        // A missing prefab is still added as null, so the list always has exactly
                        // count entries.
                        picked.Add(prefab);
                        break;
                    }
                }
            }
            return picked;
        }

        // A random living climber to drop the crate near.
        private static Character Somebody()
        {
            var all = PlayerHandler.GetAllPlayerCharacters();
            var alive = new List<Character>();
            for (int i = 0; all != null && i < all.Count; i++)
            {
                if (all[i] != null && all[i].data != null && !all[i].data.dead) alive.Add(all[i]);
            }
            // With every climber dead there is no drop, and Herald reports failure.
            if (alive.Count <= 0) return null;
            return alive[UnityEngine.Random.Range(0, alive.Count)];
        }

        // Open ground at a distance from the climber, flat enough to land on.
        private static bool Ground(Vector3 near, out Vector3 spot)
        {
            // After fourteen misses Herald gives up without a drop.
            for (int attempt = 0; attempt < 14; attempt++)
            {
                // Squaring before the roll and taking the root afterwards spreads spots evenly
                // over the ring's area. The roll covers 1600 to 3600, which maps back to 40 to 60.
                float distance = Mathf.Sqrt(UnityEngine.Random.Range(NearLeast * NearLeast, NearMost * NearMost));
                Vector2 offset = UnityEngine.Random.insideUnitCircle.normalized * distance;
                // The ray starts 60 above the climber and is 240 long, so it finds ground from 60
                // above to 180 below the climber's center. Triggers are ignored.
                if (Physics.Raycast(near + new Vector3(offset.x, NearMost, offset.y), Vector3.down, out RaycastHit hit,
                        240f, HelperFunctions.terrainMapMask, QueryTriggerInteraction.Ignore)
                    && Vector3.Angle(hit.normal, Vector3.up) <= 40f)
                {
                    spot = hit.point;
                    return true;
                }
            }
            spot = Vector3.zero;
            return false;
        }

        // The loot pool: food, the liquids, the two tanks, and the rarer lantern and medicine.
        private static readonly string[] Pool =
        {
            "Airplane Food", "Antidote", "Candle", "Sports Drink", "Heat Pack", "Sunscreen",
            "FA_OxygenTank", CoolPack, "Lantern", "Cure-All", "FortifiedMilk",
        };
        // Ten each for the everyday supplies, three each for the lantern and the medicine.
        private static readonly int[] PoolWeight =
        {
            10, 10, 10, 10, 10, 10, 10, 10,
            3, 3, 3,
        };

        // The cases a crate can be - which one falls is a luck of the draw between them.
        private static readonly string[] Cases = { "LuggageBig", "LuggageEpic" };

        // Prefabs loaded by Warm, by resource path.
        private static readonly Dictionary<string, GameObject> Props = new Dictionary<string, GameObject>();

        // Spots the crate has already visited in this run.
        private static readonly HashSet<int> Served = new HashSet<int>();

        // The memo last published, so the schedule publishes only when it actually
        // moves (a drop landing, or one skipped over a spot already served).
        private static string _memoSent = "";

        // Crates already down: view id -> where and how they lie, for late joiners.
        private static readonly Dictionary<int, Pose> Down = new Dictionary<int, Pose>();

        internal static void Report(int id, Vector3 at, Quaternion turn)
        {
            // Kept locally as well, so this client can replay the crate to later joiners.
            Down[id] = new Pose(at, turn);
            var mine = Character.localCharacter;
            if (mine != null && mine.refs != null && mine.refs.view != null && PhotonNetwork.InRoom)
                mine.refs.view.RPC("RPC_FinalAscentCrateDown", RpcTarget.Others,
                    id, at.x, at.y, at.z, turn.x, turn.y, turn.z, turn.w);
        }

        // Somebody reported a crate landed.
        internal static void Settle(int id, Vector3 at, Quaternion turn)
        {
            // If this client has no crate yet, the pose waits in Down until the crate reads it
            // back through Waiting.
            var view = PhotonNetwork.GetPhotonView(id);
            var crate = view != null ? view.GetComponent<FinalAscentSupplyCrate>() : null;
            if (crate != null) crate.Settle(at, turn);
            else Down[id] = new Pose(at, turn);
        }

        // A player just joined the room: replay the crates still lying around to them.
        internal static int CatchUp(PhotonView mine, Player to)
        {
            int sent = 0;
            foreach (var kv in Down)
            {
                // Crates no longer present are skipped, but their entries stay in Down.
                if (PhotonNetwork.GetPhotonView(kv.Key) == null) continue;
                mine.RPC("RPC_FinalAscentCrateDown", to, kv.Key, kv.Value.position.x, kv.Value.position.y,
                    kv.Value.position.z, kv.Value.rotation.x, kv.Value.rotation.y, kv.Value.rotation.z, kv.Value.rotation.w);
                sent++;
            }
            return sent;
        }

        internal static bool Waiting(int id, out Pose pose) => Down.TryGetValue(id, out pose);

        // Back to the beginning: nothing down, nothing served and no wait still
        // owed - the room's memo is cleared too.
        internal static void Forget()
        {
            Down.Clear();
            Served.Clear();
            _due = 0f;
            // Only a host that actually published a memo clears it from the room.
            if (_memoSent.Length > 0 && PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null
                && PhotonNetwork.IsMasterClient)
            {
                var room = PhotonNetwork.CurrentRoom;
                room.SetCustomProperties(new Hashtable { [MemoKey] = null });
            }
            _memoSent = "";
        }

        // The game sounds the crate uses.
        private static readonly string[] Wanted =
        {
            "Au_Ambience_WindRough", "Au_FlareLoop", "Au_Napberry_Pulse", "Au_FlashPlant", "bell-OneShot_1",
            "Au_Heliloop_Exterior", "Au_HeliLoop", "jetpack LOOP", "Au_SpinLoop", "Au_Stonehit9",
            "Au_Crate_Impact2", "Au_Destroy_Boulder1", "Au_Debris1",
        };

        private static readonly Dictionary<string, AudioClip> Kept = new Dictionary<string, AudioClip>();

        // Runs the schedule, and hands our components to badged crates that lack them.
        private sealed class Driver : MonoBehaviour
        {
            internal static Driver Live;
            private float _next;

            private void Awake()
            {
                Live = this;
            }

            private void Update()
            {
                Tick();
                // Tick runs every frame. Adopt runs every 0.1 s of unscaled time, so a changed
                // time scale does not slow it.
                if (Time.unscaledTime < _next) return;
                _next = Time.unscaledTime + 0.1f;
                Adopt();
            }

            private static void Adopt()
            {
                var all = Luggage.ALL_LUGGAGE;
                for (int i = 0; i < all.Count; i++)
                {
                    var luggage = all[i];
                    // Luggage that already has either of our components is left alone.
                    if (luggage == null || luggage.GetComponent<FinalAscentSupplyCrate>() != null
                        || luggage.GetComponent<FinalAscentSupplyMark>() != null) continue;
                    var view = luggage.GetComponent<PhotonView>();
                    // Only the badge marks a crate created by another client or before joining as
                    // ours.
                    if (view == null || !Ours(view)) continue;
                    // The mark is added too, so the loot prefix also applies on this client.
                    luggage.gameObject.AddComponent<FinalAscentSupplyCrate>();
                    if (luggage.GetComponent<FinalAscentSupplyMark>() == null)
                        luggage.gameObject.AddComponent<FinalAscentSupplyMark>();
                }
            }

            private static bool Ours(PhotonView view)
            {
                object[] data = view.InstantiationData;
                // Equals(object) returns false for a first element that is not a string.
                return data != null && data.Length != 0 && Badge.Equals(data[0]);
            }
        }
    }

    // Marks a luggage as a supply crate; Counted keeps its opening from being
    // tallied twice.
    internal sealed class FinalAscentSupplyMark : MonoBehaviour
    {
        internal bool Counted;
    }

    // A supply crate's loot is drawn from the crate's own pool instead of the
    // spawner's. The drawn list is kept aside and put back last, so no other
    // mod's postfix overwrites it.
    [HarmonyPatch(typeof(Spawner), "GetObjectsToSpawn")]
    [HarmonyAfter("com.github.OtherAuthor.UnnamedProducts")]
    internal static class FinalAscentSupplyLoot
    {
        /// <summary>
        /// Runs last and after the listed mod, so the saved list is the one that stays.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(List<GameObject> __state, ref List<GameObject> __result)
        {
            if (__state != null) __result = __state;
        }

        private static bool Prefix(Spawner __instance, int spawnCount, ref List<GameObject> __result,
                                   out List<GameObject> __state)
        {
            __state = null;
            var mark = __instance != null ? __instance.GetComponent<FinalAscentSupplyMark>() : null;
            // Spawners without the mark are left to the game.
            if (mark == null) return true;
            // A crate's opening is counted only once, however often its spawner is asked.
            if (!mark.Counted)
            {
                mark.Counted = true;
                FinalAscentWeatherTally.Crate("open");
            }
            __result = FinalAscentSupplyDrop.Draw(spawnCount);
            // A copy, so a postfix that changes the returned list leaves the saved one intact.
            __state = new List<GameObject>(__result);
            // Returning false skips the original method.
            return false;
        }
    }
}
