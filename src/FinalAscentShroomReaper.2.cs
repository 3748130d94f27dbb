/*
 * Keeps one persistent object that tends bomb shrooms, bounce shrooms and cacti. Every frame it
 * lets bombs rot and flushes pending bounce shroom and cactus work. Once per second of unscaled
 * time it prunes all three kinds. On the master client it also gathers the positions of living
 * players and reaps props by stage key and distance. The static helpers give stage keys, network
 * ids, a 40 m distance test and an RPC broadcast through the local character.
 */
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;

namespace TrueFinalAscent
{
    internal sealed class FinalAscentShroomReaper : MonoBehaviour
    {
        internal const float Spare = 40f;
        private const float Every = 1f;

        private static FinalAscentShroomReaper _instance;
        private static int _counter;
        private static readonly List<Vector3> _people = new List<Vector3>();

        private float _due;

        internal static void Wake()
        {
            if (_instance != null) return;
            GameObject scroll = new GameObject("FA_ShroomReaper");
            DontDestroyOnLoad(scroll);
            _instance = scroll.AddComponent<FinalAscentShroomReaper>();
        }

        private void Update()
        {
            FinalAscentShroomBombs.Rot();
            if (FinalAscentBounceShrooms.Pending)
            {
                FinalAscentShroomTrees.Tick();
                FinalAscentBounceShrooms.Flush();
            }
            if (FinalAscentCacti.Pending)
            {
                FinalAscentCactusStock.Tick();
                FinalAscentCacti.Flush();
            }

            // Unscaled time keeps the one-second beat even when the time scale is changed or is
            // zero.
            if (Time.unscaledTime < _due) return;
            _due = Time.unscaledTime + Every;

            FinalAscentShroomBombs.Prune();
            FinalAscentBounceShrooms.Prune();
            FinalAscentCacti.Prune();

            if (!PhotonNetwork.IsMasterClient) return;

            _people.Clear();
            List<Character> all = PlayerHandler.GetAllPlayerCharacters();
            for (int i = 0; i < all.Count; i++)
            {
                Character who = all[i];
                if (who == null || who.data == null || who.data.dead) continue;
                _people.Add(who.Center);
            }
            if (_people.Count == 0) return;

            int stage = StageKey();
            FinalAscentShroomBombs.Reap(stage, _people);
            FinalAscentBounceShrooms.Reap(stage, _people);
            FinalAscentCacti.Reap(stage, _people);
        }

        /// <summary>
        /// Returns -1 when there is no map or when reading the stage throws. Otherwise the
        /// base-game key is the segment index × 16.
        /// </summary>
        internal static int StageKey()
        {
            MapHandler map = Singleton<MapHandler>.Instance;
            if (map == null) return -1;
            try
            {
                return FinalAscent.Active
                    ? FinalAscentSegments.KeyOf(FinalAscentSegments.CurrentStage)
                    : (int)map.GetCurrentSegment() * 16;
            }
            catch (System.Exception) { return -1; }
        }

        /// <summary>
        /// True only when both keys are known and the sown stage comes before the current one, so a
        /// key of -1 never counts as left behind.
        /// </summary>
        internal static bool Left(int sown, int now)
        {
            return sown >= 0 && now >= 0 && sown < now;
        }

        /// <summary>
        /// Puts the actor number in bits 20 to 30 and the counter in the low 20 bits, then reserves
        /// many ids, at least one. Example: actor 3 with counter 5 gives (3 &lt;&lt; 20) | 5 =
        /// 3145733.
        /// </summary>
        internal static int Ids(int many)
        {
            int actor = PhotonNetwork.InRoom && PhotonNetwork.LocalPlayer != null
                ? PhotonNetwork.LocalPlayer.ActorNumber & 2047 : 0;
            int id = (actor << 20) | (_counter & 1048575);
            _counter += Mathf.Max(many, 1);
            return id;
        }

        /// <summary>
        /// True when nobody is within 40 m, and also when the list is empty.
        /// </summary>
        internal static bool Far(Vector3 where, List<Vector3> people)
        {
            float gap = Spare * Spare;
            for (int i = 0; i < people.Count; i++)
                if ((people[i] - where).sqrMagnitude < gap) return false;
            return true;
        }

        /// <summary>
        /// Sends the RPC to every client, this one included, through the local character's view. It
        /// returns false and sends nothing when there is no room or no local view.
        /// </summary>
        internal static bool Broadcast(string rpc, params object[] args)
        {
            Character mine = Character.localCharacter;
            if (mine != null && mine.refs != null && mine.refs.view != null
                && PhotonNetwork.InRoom)
            {
                mine.refs.view.RPC(rpc, RpcTarget.All, args);
                return true;
            }
            return false;
        }
    }
}
