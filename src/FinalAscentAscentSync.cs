/*
 * Attaches a progress-sharing component to every Character so that each player's ascent progress
 * can be read on every client. The local player packs its cleared count, chosen name style and
 * five completion flags into one pipe-separated string and stores it as its Photon custom property
 * under Key. It also sends the first three values by RPC. On every client, each component reads
 * its owner's property lazily through the getters and parses it only when the string changes.
 * Values from the RPC apply only until a property string has been seen, after which the property
 * is the only source.
 */
using System;
using System.Collections;
using System.Globalization;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Hashtable = ExitGames.Client.Photon.Hashtable;

namespace TrueFinalAscent
{
    using Player = Photon.Realtime.Player;
    public class AscentSync : MonoBehaviour
    {
        const string Tag = "[FinalAscent]";
        /// <summary>
        /// Custom property name that both Publish and Refresh use, so the two must stay in step.
        /// </summary>
        const string Key = "FA_T";

        /// <summary>
        /// Last string written by Publish; it is static because only the local player publishes,
        /// whichever instance calls it.
        /// </summary>
        static string _published;

        Character _character;
        /// <summary>
        /// Last property string passed to Parse; once non-null, RPC_ReceiveTitle stops overwriting
        /// the fields.
        /// </summary>
        string _seen;
        int _cleared;
        NameStyle _style;
        bool _final;
        bool _apocalypse;
        bool _scoutmaster;
        bool _thunder;
        bool _cherry;

        /// <summary>
        /// Each getter calls Refresh first, so callers see the owner's latest stored property
        /// without any polling elsewhere.
        /// </summary>
        internal int Cleared { get { Refresh(); return _cleared; } }
        internal NameStyle Style { get { Refresh(); return _style; } }
        internal bool FinalDone { get { Refresh(); return _final; } }
        internal bool ApocalypseDone { get { Refresh(); return _apocalypse; } }
        internal bool ScoutmasterDone { get { Refresh(); return _scoutmaster; } }
        internal bool ThunderstormDone { get { Refresh(); return _thunder; } }
        internal bool CherryDone { get { Refresh(); return _cherry; } }

        void Awake()
        {
            _character = GetComponent<Character>();
        }

        void Start()
        {
            // Only the local player's own character announces; remote copies only read.
            if (_character != null && _character.IsLocal)
            {
                StartCoroutine(AnnounceRoutine());
            }
        }

        internal static void BroadcastLocal()
        {
            Publish();
            Courtesy();
        }

        static void Publish()
        {
            // For 3 cleared, style 2, final done and nothing else, this produces "3|2|1|0|0|0|0".
            string value = string.Format(
                CultureInfo.InvariantCulture,
                "{0}|{1}|{2}|{3}|{4}|{5}|{6}",
                AscentTitle.ClearedLocally(),
                (int)AscentTitle.Chosen,
                AscentTitle.FinalDone ? 1 : 0,
                AscentTitle.ApocalypseDone ? 1 : 0,
                AscentTitle.ScoutmasterDone ? 1 : 0,
                AscentTitle.ThunderstormDone ? 1 : 0,
                AscentTitle.CherryDone ? 1 : 0);
            // An unchanged string is not sent again, which keeps repeated calls from resetting the
            // property on the network.
            if (value == _published)
            {
                return;
            }
            _published = value;
            if (PhotonNetwork.LocalPlayer == null)
            {
                return;
            }
            Player local = PhotonNetwork.LocalPlayer;
            Hashtable stored = new Hashtable();
            stored.Add(Key, value);
            local.SetCustomProperties(stored);
            Plugin.Detail(Tag + " Name color stored in room: " + value + ".");
        }

        static void Courtesy()
        {
            Character local = Character.localCharacter;
            if (local != null && local.photonView != null && local.photonView.IsMine)
            {
                // Only the three leading values travel by RPC; the later flags are available only
                // through the custom property.
                local.photonView.RPC("RPC_ReceiveTitle", RpcTarget.Others, AscentTitle.ClearedLocally(), (int)AscentTitle.Chosen, AscentTitle.FinalDone);
            }
        }

        IEnumerator AnnounceRoutine()
        {
            float timeout = 5f;
            // Waits up to five seconds of frames for the view to become owned, then broadcasts
            // whether or not it did.
            while (timeout > 0f && (_character.photonView == null || !_character.photonView.IsMine))
            {
                timeout -= Time.deltaTime;
                yield return null;
            }
            BroadcastLocal();
            // A newcomer's character can spawn before its custom properties have landed; repeat for a while.
            for (int i = 0; i < 10; i++)
            {
                yield return new WaitForSeconds(1f);
                // Stops if the character has been destroyed; since Publish skips unchanged
                // strings, these repeats only store again when local progress changed.
                if (_character == null)
                {
                    yield break;
                }
                Publish();
            }
        }

        void Refresh()
        {
            // Any early return keeps the previously parsed values.
            if (_character == null || _character.photonView == null)
            {
                return;
            }
            Player owner = _character.photonView.Owner;
            if (owner == null || owner.CustomProperties == null)
            {
                return;
            }
            object value;
            if (!owner.CustomProperties.TryGetValue(Key, out value))
            {
                return;
            }
            string text = value as string;
            // A repeated string is not parsed again.
            if (text == null || text == _seen)
            {
                return;
            }
            _seen = text;
            Parse(text);
        }

        void Parse(string line)
        {
            string[] parts = line.Split('|');
            // With fewer than three fields, or if any of the first three fails to parse, the old
            // values are kept, although _seen already holds the new string.
            if (parts.Length < 3)
            {
                return;
            }
            int cleared;
            int style;
            int final;
            if (!int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out cleared)
                || !int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out style)
                || !int.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out final))
            {
                return;
            }
            _cleared = cleared;
            _style = (NameStyle)style;
            _final = final != 0;
            int apocalypse;
            // The later flags are optional: for "5|1|0" the cleared count is 5, the style is 1,
            // and final and all four later flags are false.
            _apocalypse = parts.Length >= 4 && int.TryParse(parts[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out apocalypse) && apocalypse != 0;
            int scoutmaster;
            _scoutmaster = parts.Length >= 5 && int.TryParse(parts[4], NumberStyles.Integer, CultureInfo.InvariantCulture, out scoutmaster) && scoutmaster != 0;
            int thunder;
            _thunder = parts.Length >= 6 && int.TryParse(parts[5], NumberStyles.Integer, CultureInfo.InvariantCulture, out thunder) && thunder != 0;
            int cherry;
            _cherry = parts.Length >= 7 && int.TryParse(parts[6], NumberStyles.Integer, CultureInfo.InvariantCulture, out cherry) && cherry != 0;
        }

        [PunRPC]
        void RPC_ReceiveTitle(int cleared, int style, bool final)
        {
            // Once a property has been parsed, the RPC is ignored so that it cannot override the
            // newer, fuller property data.
            if (_seen != null)
            {
                return;
            }
            _cleared = cleared;
            _style = (NameStyle)style;
            _final = final;
        }
    }

    [HarmonyPatch(typeof(Character), "Awake")]
    internal static class AscentSyncAttachPatch
    {
        /// <summary>
        /// Runs after every Character.Awake and adds the component only if one is not already
        /// present.
        /// </summary>
        private static void Postfix(Character __instance)
        {
            if (__instance.GetComponent<AscentSync>() == null)
            {
                __instance.gameObject.AddComponent<AscentSync>();
            }
        }
    }

}
