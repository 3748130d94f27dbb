/*
 * Sends one character's ghost-jet flame state to every client: Send finds the sync component above
 * the character and raises an RPC to all players, or calls the handler directly when not in a
 * room. The handler builds a downward particle cone on the first "on" and then plays or stops it.
 * LateUpdate moves the flame to its spot under the character every frame.
 */
using Photon.Pun;
using UnityEngine;

namespace TrueFinalAscent
{
    // Sits on every character's view (FinalAscentGhostJetAttach adds it) and shows the ghost
    // jetpack's flame under that character on every client.
    internal sealed class FinalAscentGhostJetSync : MonoBehaviourPun
    {
        /// <summary>
        /// Created lazily by the first "on" call and reused after that; stays null until then.
        /// </summary>
        private ParticleSystem _flame;
        private Character _who;

        /// <summary>Tells everyone that the character's jet burns or went out.</summary>
        internal static void Send(Character who, bool on)
        {
            // Searches from the character up its parents; a null character or no component means
            // nothing is sent.
            FinalAscentGhostJetSync sync = who != null ? who.GetComponentInParent<FinalAscentGhostJetSync>() : null;
            if (sync == null) return;
            // RpcTarget.All includes the sender, so the local flame changes too; offline the
            // handler runs directly, so single-player still sees it.
            if (PhotonNetwork.InRoom && sync.photonView != null)
                sync.photonView.RPC(nameof(RPC_FinalAscentGhostJet), RpcTarget.All, on);
            else
                sync.RPC_FinalAscentGhostJet(on);
        }

        [PunRPC]
        private void RPC_FinalAscentGhostJet(bool on)
        {
            // Found lazily here, so LateUpdate has nothing to follow until the first call arrives.
            if (_who == null) _who = GetComponentInChildren<Character>();
            // An "off" before any "on" builds nothing and returns on the next line.
            if (on && _flame == null) _flame = Build();
            if (_flame == null) return;
            if (on) _flame.Play();
            else _flame.Stop();
        }

        private ParticleSystem Build()
        {
            var made = new GameObject("FA_GhostJetFlame");
            // Parented to the character when one is found, else to this object; false keeps local
            // offsets as given.
            made.transform.SetParent(_who != null ? _who.transform : transform, false);
            ParticleSystem flame = made.AddComponent<ParticleSystem>();
            var main = flame.main;
            main.startColor = new Color(1f, 0.6f, 0.15f, 1f);
            main.startSize = 0.25f;
            main.startSpeed = 4f;
            main.startLifetime = 0.35f;
            main.loop = true;
            var emission = flame.emission;
            emission.rateOverTime = 60f;
            var shape = flame.shape;
            shape.shapeType = ParticleSystemShapeType.Cone;
            shape.angle = 12f;
            // A cone shape emits along local forward, so turning forward to world down makes the
            // flame point downward.
            made.transform.localRotation = Quaternion.LookRotation(Vector3.down);
            return flame;
        }

        private void LateUpdate()
        {
            // The flame hangs under the figure's hips.
            if (_flame != null && _who != null) _flame.transform.position = _who.Center - Vector3.up * 0.4f;
        }
    }
}
