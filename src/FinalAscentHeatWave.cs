using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using System;
using System.Collections.Generic;
using UnityEngine;
using Hashtable = ExitGames.Client.Photon.Hashtable;

namespace TrueFinalAscent
{
    // Heatstroke while the HotSun is extreme: water turns to lava, plants
    // scorch, and food lying in the sun cooks. The global haze follows the
    // red sky share.
    internal sealed class FinalAscentHeatWave : MonoBehaviour
    {
        private const string Tag = "[FinalAscent] Heatstroke:";
        private const string Key = "sun";

        private static FinalAscentHeatWave _instance;

        private const float CookAfter = 4f;        // sunlit seconds until done
        private const float CookEvery = 0.5f;
        private const float CookReach = 80f;       // the local viewer's patch only
        private const float SpotRadius = 1f;
        private const float SpotFor = 3f;

        private const float Reach = 1000f;
        private const float HazeMost = 1f;

        private static readonly int HazeId = Shader.PropertyToID("_GlobalHazeAmount");

        private bool _on;                          // HotSun extreme, last frame
        private int _scene;                        // active scene handle
        private float _hazeWrote = float.NaN;      // the haze slot's last own value
        private float _hazeBase;

        private void Update()
        {
            // A new scene drops lava, scorch, sun timers, cooked sets, unsent GUIDs and spots.
            int scene = UnityEngine.SceneManagement.SceneManager.GetActiveScene().handle;
            if (scene != _scene)
            {
                _scene = scene;
                _on = false;
                _hazeWrote = float.NaN;
                FinalAscentHeatLava.Drop();
                FinalAscentHeatScorch.Drop();
                _sunned.Clear();                // a new scene's items start fresh
                _cooked.Clear();
                _cookedGuids.Clear();
                _unsent.Clear();
                _spots.Clear();
            }

            bool loud = FinalAscentHotSun.Extreme;
            if (loud != _on)
            {
                _on = loud;
                if (loud)
                {
                    // Each new extreme spell starts with empty cooked sets, so items can cook
                    // again. Sun timers are kept, and they are cleared when the spell ends.
                    _cooked.Clear();
                    _cookedGuids.Clear();
                    _unsent.Clear();
                    _spots.Clear();
                    _toldCook = false;
                    FinalAscentHeatLava.Begin();
                    Plugin.Log.LogInfo(Tag + " on - water turns to lava, plants scorch, food in the sun cooks.");
                }
                else
                {
                    FinalAscentHeatLava.End();
                    _sunned.Clear();
                    Plugin.Log.LogInfo(Tag + $" off ({_cooked.Count} item(s) cooked in the sun).");
                }
            }

            if (_on)
            {
                FinalAscentHeatLava.Tick();
                CookLying();
            }

            // Ticks every frame with the current state, so scorch also sees the off state.
            FinalAscentHeatScorch.Tick(_on);
        }

        private void FixedUpdate()
        {
            // Lava pushes run in the physics step.
            FinalAscentHeatLava.Push();
        }

        // Late in the frame, so the haze slot gets our value on top of the
        // others' writes.
        private void LateUpdate()
        {
            // The red share of the lifted sky.
            float seen = FinalAscentHotSunSky.Lift;
            float red = FinalAscentHotSunSky.Red * seen;
            // Nothing to write or restore.
            if ((red <= 0f) && float.IsNaN(_hazeWrote)) { return; }

            // Anything but our own last write becomes the new base.
            float now = Shader.GetGlobalFloat(HazeId);
            // A value other than our own last write means someone else wrote the slot, and it
            // becomes the base.
            if (float.IsNaN(_hazeWrote) || !Mathf.Approximately(now, _hazeWrote))
            {
                _hazeBase = now;
            }

            // Fully faded: end on our base.
            if (red <= 0f)
            {
                Shader.SetGlobalFloat(HazeId, _hazeBase);
                _hazeWrote = float.NaN;
                return;
            }
            // Never below the base. Base 0.2 with red 0.5 gives 0.6.
            float hazeNow = Mathf.Max(_hazeBase, Mathf.Lerp(_hazeBase, HazeMost, red));
            Shader.SetGlobalFloat(HazeId, hazeNow);
            _hazeWrote = hazeNow;
        }

        // Room property with the cooked items' GUIDs, stamped with the sun's sequence.
        internal const string CookedKey = "APXESK";
        private const int CookedMost = 128;

        private readonly Dictionary<Item, float> _sunned = new Dictionary<Item, float>();
        private float _cookAt;
        private readonly HashSet<int> _cooked = new HashSet<int>();
        private readonly HashSet<int> _cookedGuids = new HashSet<int>();

        // Cooked GUIDs shared through the room's custom properties.
        private readonly HashSet<int> _roomGuids = new HashSet<int>();
        private readonly List<int> _roomOrder = new List<int>();
        private readonly HashSet<int> _unsent = new HashSet<int>();
        private object _roomSeen;
        private float _resendAt;
        private int _roomSeq = -1;   // last applied generation (-1 = none yet)

        private readonly List<Item> _due = new List<Item>();
        private readonly List<Item> _gone = new List<Item>();
        // Where items were just cooked, and when.
        private readonly List<KeyValuePair<Vector3, float>> _spots = new List<KeyValuePair<Vector3, float>>();

        private bool _toldCook;

        internal static void Ensure()
        {
            if (_instance != null) { return; }
            GameObject go = new GameObject("FA_HeatWave");
            UnityEngine.Object.DontDestroyOnLoad(go);
            _instance = go.AddComponent<FinalAscentHeatWave>();
            _instance._scene = UnityEngine.SceneManagement.SceneManager.GetActiveScene().handle;
        }

        private void CookLying()
        {
            if (Time.time < _cookAt) { return; }
            // Elapsed since the last pass.
            float step = Time.time - (_cookAt - CookEvery);
            _cookAt = Time.time + CookEvery;

            DayNightManager day = DayNightManager.instance;
            // Only while the sun is bright and lifted, and the sun isn't harmless.
            if (FinalAscentWeatherApi.Harmless(Key) || (day == null) || (day.sun == null)
                || (day.sun.intensity < 5f) || (FinalAscentHotSunSky.Lift <= 0f))
            {
                // Any break in bright sun resets every item's timer to zero.
                _sunned.Clear();
                return;
            }
            // The light's forward points away from the sun, so the negation points toward it.
            Vector3 toSun = -day.sun.transform.forward;
            // Only food near the local viewer.
            Vector3 ear = FinalAscentViewer.Ear;
            float now = Time.time;
            // Spots older than SpotFor seconds expire.
            _spots.RemoveAll(s => now - s.Value > SpotFor);
            ReadRoom();
            // Unsent GUIDs are retried no sooner than two seconds after the last send.
            if ((_unsent.Count > 0) && (now >= _resendAt)) { Flush(); }
            _due.Clear();

            foreach (Item item in Item.ALL_ITEMS)
            {
                // Only grounded items this client controls, within 80 m of the viewer.
                if ((item == null) || (item.itemState != ItemState.Ground)
                    || (item.photonView == null) || !item.photonView.AmController
                    || (item.transform.position - ear).sqrMagnitude > CookReach * CookReach)
                {
                    continue;
                }

                if (!Food(item) || Cooked(item) || Fresh(item.transform.position)
                    || !Sunlit(item, toSun))
                {
                    // An item that is not food, already cooked, near a fresh spot or shaded loses
                    // its timer.
                    _sunned.Remove(item);
                    continue;
                }

                _sunned.TryGetValue(item, out float accrued);
                // Each pass adds at most 1 s, so a hitch or the first pass cannot cook at once. At
                // 0.5 s steps, cooking takes 8 passes.
                accrued += Mathf.Min(step, CookEvery * 2f);
                if (accrued >= CookAfter)
                {
                    _due.Add(item);
                    _sunned.Remove(item);
                }
                else
                {
                    _sunned[item] = accrued;
                }
            }

            foreach (Item item in _due)
            {
                Cook(item);
            }
            _due.Clear();

            // Despawned items drop out.
            _gone.Clear();
            // Null keys are gathered first, since removing from the dictionary while enumerating
            // its keys throws.
            foreach (Item item in _sunned.Keys)
            {
                if (item == null) { _gone.Add(item); }
            }
            foreach (Item item in _gone)
            {
                _sunned.Remove(item);
            }
        }

        private static bool Food(Item item)
        {
            return (item.cooking != null) && item.cooking.canBeCooked
                && (item.GetComponent<Action_RestoreHunger>() != null);
        }

        private bool Fresh(Vector3 at)
        {
            // Within 1 m of an item cooked in the last 3 s counts as fresh and is skipped.
            for (int i = 0; i < _spots.Count; i++)
            {
                if ((_spots[i].Key - at).sqrMagnitude < SpotRadius * SpotRadius)
                {
                    return true;
                }
            }
            return false;
        }

        // The item counts only while the sun sees it: a line from far along
        // the sun's direction down to its center meets nothing, or only the
        // item itself. Our fog walls don't shade it (the shelter's rule);
        // food under our flood doesn't cook.
        private static bool Sunlit(Item item, Vector3 toSun)
        {
            Vector3 center = item.Center();
            if (FinalAscentFlood.Covers(center))
            {
                return false;
            }

            // The ray starts 1000 m out along the sun's direction.
            Vector3 at = center + (toSun * Reach);
            RaycastHit shading = FinalAscentSunShelter.LineCheck(at, center, HelperFunctions.LayerType.AllPhysical);
            // Hitting any part of the item's own root still counts as sunlit.
            return (shading.transform == null) || (shading.transform.root == item.transform.root);
        }

        // Cooked here (by view ID or GUID), or listed in the room's set.
        private bool Cooked(Item item)
        {
            // View IDs only cover this client's cooks; GUIDs also match the room's shared set.
            if (_cooked.Contains(item.photonView.ViewID)) { return true; }
            return GuidOf(item, out int guid) && (_cookedGuids.Contains(guid) || _roomGuids.Contains(guid));
        }

        private static bool GuidOf(Item item, out int guid)
        {
            guid = 0;
            if ((item.data == null) || (item.data.guid == Guid.Empty)) { return false; }
            // Reduced to a hash, so two items whose GUIDs share a hash both count as cooked.
            guid = item.data.guid.GetHashCode();
            return true;
        }

        // Re-reads the room's cooked set when the value or the sequence changed;
        // a set stamped with another sequence counts as empty.
        private void ReadRoom()
        {
            int seq = FinalAscentWeatherApi.SeqOf(Key);
            RoomInfo room = PhotonNetwork.CurrentRoom;
            object value = null;
            room?.CustomProperties?.TryGetValue((object)CookedKey, out value);
            // The value is compared by reference, so only a new array or a new sequence triggers a
            // re-read.
            if (!((value != _roomSeen) || (seq != _roomSeq))) { return; }

            _roomSeen = value;
            _roomSeq = seq;
            _roomGuids.Clear();
            _roomOrder.Clear();
            // Layout is [sequence, guid, guid, ...]. Duplicates are kept once in first-seen order.
            if (value is int[] pack && (pack.Length > 0) && (pack[0] == seq))
            {
                for (int i = 1; i < pack.Length; i++)
                {
                    if (_roomGuids.Add(pack[i]))
                    {
                        _roomOrder.Add(pack[i]);
                    }
                }
            }
        }

        // Queues a GUID for the room and sends at once (online only).
        private void WriteRoom(int guid)
        {
            // Offline or outside a room, nothing is queued.
            if (!PhotonNetwork.InRoom || PhotonNetwork.OfflineMode || PhotonNetwork.CurrentRoom == null) { return; }
            _unsent.Add(guid);
            Flush();
        }

        private void Flush()
        {
            // Leaving the room drops the queue.
            if (!PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom == null) { _unsent.Clear(); return; }
            ReadRoom();
            // GUIDs already in the room's set need no resend.
            _unsent.RemoveWhere(_roomGuids.Contains);
            if (_unsent.Count == 0) { return; }
            List<int> all = new List<int>(_roomOrder);
            all.AddRange(_unsent);
            // Always a fresh array: the latest CookedMost, oldest first,
            // stamped with the current sequence.
            int have = Mathf.Max(0, all.Count - CookedMost);
            int[] pack = new int[all.Count - have + 1];
            pack[0] = FinalAscentWeatherApi.SeqOf(Key);
            all.CopyTo(have, pack, 1, all.Count - have);
            PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { [CookedKey] = pack });
            _resendAt = Time.time + 2f;
        }

        private void Cook(Item item)
        {
            // Control may have changed since the scan.
            if ((item == null) || (item.photonView == null) || !item.photonView.AmController) { return; }

            _cooked.Add(item.photonView.ViewID);
            if (GuidOf(item, out int guid))
            {
                _cookedGuids.Add(guid);
                WriteRoom(guid);
            }
            _spots.Add(new KeyValuePair<Vector3, float>(item.transform.position, Time.time));
            item.cooking.FinishCooking();

            FinalAscentWeatherApi.Deed("x.sun");
            if (!_toldCook)
            {
                _toldCook = true;
                Plugin.Log.LogInfo(Tag + $" '{item.name}' cooked in the sun ({(PhotonNetwork.IsMasterClient ? "host" : "guest")} controls it).");
            }
        }

    }
}
