// Towing in the flood: a swimmer who holds sprint next to a wet team-mate in front of them pulls that
// team-mate along (FinalAscentFlood's Tow* constants), and soft climbing in the water. Written from the
// callers in FinalAscentFlood.11/12.cs, CharacterInput.cs and FinalAscentTraceLand.cs.
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

namespace TrueFinalAscent
{
    internal sealed partial class FinalAscentFlood
    {
        private const string TowRpc = "RPC_FinalAscentTow";
        private const float TowEvery = 0.1f;     // how often a tower re-sends the pull (guess)
        private const float TowHeldFor = 0.35f;  // a pull heard this recently still counts as towing (guess)

        // Per towed character (instance id): until when the last pull holds, and where it pulls to.
        private static readonly Dictionary<int, float> TowUntil = new Dictionary<int, float>();
        private static readonly Dictionary<int, Vector3> TowTo = new Dictionary<int, Vector3>();

        // The local swimmer tows the nearest wet, living team-mate within TowReach and TowCone ahead while
        // sprint is held, paying TowCost stamina per second; the pull is sent to the towed player's machine.
        private void Tow(Character local)
        {
            if (Time.time >= _towPruneAt)
            {
                _towPruneAt = Time.time + 5f;
                List<int> stale = new List<int>();
                foreach (KeyValuePair<int, float> one in TowUntil) if (one.Value < Time.time) stale.Add(one.Key);
                foreach (int id in stale) { TowUntil.Remove(id); TowTo.Remove(id); }
            }
            if (!local.input.sprintIsPressed || !Wet(local.Center) || local.GetTotalStamina() <= 0f) return;
            Vector3 ahead = local.data.lookDirection;
            ahead.y = 0f;
            if (ahead.sqrMagnitude < 1e-4f) return;
            ahead.Normalize();
            Character best = null;
            float bestSq = TowReach * TowReach;
            foreach (Character one in Character.AllCharacters)
            {
                if (one == null || one == local || !Living(one) || !Wet(one.Center)) continue;
                Vector3 to = one.Center - local.Center;
                if (to.sqrMagnitude > bestSq) continue;
                Vector3 flat = new Vector3(to.x, 0f, to.z);
                if (flat.sqrMagnitude > 1e-4f && Vector3.Angle(ahead, flat) > TowCone) continue;
                best = one;
                bestSq = to.sqrMagnitude;
            }
            if (best == null) return;
            local.UseStamina(TowCost * Time.deltaTime);
            if (Time.time - _towSentAt < TowEvery) return;
            _towSentAt = Time.time;
            // The towed one is drawn to a spot TowAhead in front of the tower, at the tower's height.
            Vector3 spot = local.Center + ahead * TowAhead;
            PhotonView view = best.GetComponentInParent<PhotonView>();
            if (view != null && view.GetComponent<FinalAscentFloodTowSync>() != null)
                view.RPC(TowRpc, view.Owner, spot);
            else
                HearTow(best, spot);
        }

        // A pull for one of this machine's characters: held for TowHeldFor and applied as a force toward the
        // spot, growing with the distance (TowGain per unit) and capped at TowFast; past TowLoose it lets go.
        internal static void HearTow(Character who, Vector3 spot)
        {
            if (who == null || !Active) return;
            int id = who.GetInstanceID();
            Vector3 to = spot - who.Center;
            if (to.magnitude > TowLoose)
            {
                TowUntil.Remove(id);
                return;
            }
            TowUntil[id] = Time.time + TowHeldFor;
            TowTo[id] = spot;
            Vector3 pull = Vector3.ClampMagnitude(to * TowGain, TowFast);
            who.AddForce(pull);
        }

        // Whether a pull holds this character now.
        private static bool Towed(Character who)
        {
            return who != null && TowUntil.TryGetValue(who.GetInstanceID(), out float until) && Time.time < until;
        }
    }

    // Added to every character's PhotonView (CharacterInput.cs), so a tower's pull reaches the towed
    // player's own machine.
    public class FinalAscentFloodTowSync : MonoBehaviour
    {
        [PunRPC]
        public void RPC_FinalAscentTow(Vector3 spot, PhotonMessageInfo info)
        {
            Character me = GetComponent<Character>();
            if (me == null) me = GetComponentInChildren<Character>();
            FinalAscentFlood.HearTow(me, spot);
        }
    }

    // Climbing and falling in flood water is soft: what the water covers does not hurt.
    internal static class FinalAscentFloodSoftClimb
    {
        internal static bool Hurts(Character who)
        {
            return who == null || !FinalAscentFlood.Covers(who.Center);
        }
    }
}
