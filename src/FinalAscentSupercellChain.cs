using System;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace TrueFinalAscent
{
    internal sealed partial class FinalAscentSupercell
    {
        internal const float MegaFactor = 2f;
        internal const float MegaInjury = 0.4f;
        internal const float AimFactor = 1.5f;     // the aim multiplier under an extreme storm

        internal const float DistantLeast = 110f, DistantMost = 260f;
        internal const float DistantEveryLeast = 1.5f, DistantEveryMost = 5f;

        // The storm's pull on metal: a carrier of metal is pulled this many times as hard.
        private const float MetalWeight = 3f;
        private const float MetalPullMeters = 40f; // the farthest a metal carrier can bend a spot
        private const float MetalPullChance = 0.5f; // the share of spots that feel the pull
        private const float MetalNearLeast = 2f; // a bent spot lands this far beside the carrier, at least
        private const float MetalNearMost = 7f;  // and at most
        private const float ChainMeters = 4f;       // arc between two characters at most this
        private const int ChainHops = 3;            // hops an arc makes, at most
        private const float ChainShare = 1f;        // the jolt each one takes
        private const float ChainFreeze = 4f;       // passed to the jolt with the share, as for a ball pop
        private const float SparkLeast = 3f, SparkMost = 7f; // seconds between sparks on one item, carried

        /// <summary>
        /// Both kinds of message share one event code and are told apart by the second int.
        /// </summary>
        private const byte EventCode = 163;         // the event this feature raises
        /// <summary>
        /// The first int must match this, so other events on the same code are ignored.
        /// </summary>
        private const int Magic = 1396920387;       // marks the event as this feature's
        private const int KindArc = 1;
        private const int KindPop = 2;

        /// <summary>Starts a chain from the local character: the shock it took conducts to the characters near it.</summary>
        internal static void Conduct(int seed, bool mega)
        {
            if (!On) return;
            Character local = Character.localCharacter;
            if (local == null || local.photonView == null) return;
            // The seed is taken first, so an arc passed back to this character later never jolts
            // it a second time.
            Take(seed); // each link in a given arc fires once, even when it names itself too
            Pass(local.photonView.ViewID, seed, 0, mega);
        }

        /// <summary>
        /// Tells the others that an arc left this character, then draws it here.
        /// </summary>
        private static void Pass(int view, int seed, int hop, bool mega)
        {
            if (PhotonNetwork.InRoom)
            {
                // The payload is Magic, kind, view, seed, hop and mega flag. It goes to others
                // only, because the sender draws locally just below.
                PhotonNetwork.RaiseEvent(EventCode,
                    new[] { Magic, KindArc, view, seed, hop, mega ? 1 : 0 },
                    new RaiseEventOptions { Receivers = ReceiverGroup.Others },
                    SendOptions.SendReliable);
            }
            Arced(view, seed, hop, mega);
        }

        /// <summary>An arc leaves this character: it reaches everyone near, and if it reached
        /// the local character, that one takes the jolt and passes it on.</summary>
        private static void Arced(int view, int seed, int hop, bool mega)
        {
            // If the view or its character is not known here, nothing is drawn.
            PhotonView at = PhotonView.Find(view);
            Character from = at != null ? at.GetComponent<Character>() : null;
            if (from == null) return;

            float reach = Units(ChainMeters);
            Character local = Character.localCharacter;
            bool reached = false;
            int arced = 0;

            foreach (Character other in Character.AllCharacters)
            {
                if (other == null || other == from || other.data == null || other.data.dead
                    || other.isBot || other.isZombie || other.data.isScoutmaster) continue;
                if (Vector3.Distance(other.Center, from.Center) > reach) continue;

                Arcs.Draw(from.Center, other.Center, mega); // from the struck one, not the original ball
                FinalAscentThunderSound.Crackle(other, 0.8f);
                reached |= other == local;
                arced++;
            }

            // The deed is credited only on the client whose character the arc left.
            if (arced > 0 && from == local) FinalAscentWeatherApi.Deed("x.thunder", 265, arced);

            // Only the local character takes the jolt, and at most once per seed.
            if (!reached || Taken.Contains(seed)) return;
            Take(seed);
            // If the strike does not land, the chain stops here.
            if (!FinalAscentThunder.Zap(ChainShare, ChainFreeze)) return;
            Plugin.Detail($"{Tag} Supercell: arc from '{from.characterName}' (jump {hop + 1}).");

            // Hops are counted from 0, so jumps 0, 1 and 2 are passed on: three in all.
            if (hop + 1 < ChainHops && local.photonView != null)
            {
                Pass(local.photonView.ViewID, seed, hop + 1, mega);
            }
        }

        /// <summary>
        /// Tells the others that a ball was discharged.
        /// </summary>
        private static void SendPop(int id)
        {
            if (PhotonNetwork.InRoom)
            {
                // The pop is padded to six ints to pass the receiver's length check.
                PhotonNetwork.RaiseEvent(EventCode,
                    new[] { Magic, KindPop, id, 0, 0, 0 },
                    new RaiseEventOptions { Receivers = ReceiverGroup.Others },
                    SendOptions.SendReliable);
            }
        }

        // Receives the arcs and pops raised by the other clients.
        private sealed class Ear : IOnEventCallback
        {
            public void OnEvent(EventData photonEvent)
            {
                if (photonEvent.Code != EventCode) return;
                int[] data = photonEvent.CustomData as int[];
                if (data == null || data.Length != 6 || data[0] != Magic) return;

                if (data[1] == KindArc)
                {
                    // Only the owner of the struck character may say an arc left it.
                    PhotonView view = PhotonView.Find(data[2]);
                    // The hop must be in range, and the sender must own the character the arc
                    // leaves.
                    if (On && data[4] >= 0 && data[4] < ChainHops
                        && view != null && view.OwnerActorNr == photonEvent.Sender)
                    {
                        Arced(data[2], data[3], data[4], data[5] != 0);
                    }
                }
                else if (data[1] == KindPop)
                {
                    Popped(data[2], false);
                }
            }
        }
    }
}
