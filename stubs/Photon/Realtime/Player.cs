// Stand-in of Photon.Realtime.Player (Photon PUN 2, assembly PhotonUnityNetworking), written from the mod's callers in src/.
using ExitGames.Client.Photon;

namespace Photon.Realtime
{
    public class Player
    {
        private string nickName = string.Empty;

        public Player(string nickName, int actorNumber, bool isLocal) : this(nickName, actorNumber, isLocal, null)
        {
        }

        public Player(string nickName, int actorNumber, bool isLocal, Hashtable playerProperties)
        {
            IsLocal = isLocal;
            ActorNumber = actorNumber;
            NickName = nickName;
            CustomProperties = new Hashtable();
            if (playerProperties != null)
            {
                // Only string keys are copied; Photon's constructor also reads the nickname, user
                // id and inactive flag from the table's byte keys.
                CustomProperties.MergeStringKeys(playerProperties);
            }
        }

        protected internal Room RoomReference { get; set; }

        public int ActorNumber { get; internal set; }

        public readonly bool IsLocal;

        public string NickName
        {
            get => nickName;
            set
            {
                if (!string.IsNullOrEmpty(nickName) && nickName.Equals(value))
                {
                    return;
                }
                // Photon also sends a local player's new name to the room as a player property;
                // here it is only stored.
                nickName = value;
            }
        }

        public string UserId { get; internal set; }

        public bool IsMasterClient => RoomReference != null && ActorNumber == RoomReference.MasterClientId;

        public bool IsInactive { get; protected internal set; }

        public Hashtable CustomProperties { get; set; }

        /// <summary>Sets the player's custom properties. Offline they apply at once (a null value removes the key)
        /// and IInRoomCallbacks.OnPlayerPropertiesUpdate is called.</summary>
        public bool SetCustomProperties(Hashtable propertiesToSet, Hashtable expectedValues = null, WebFlags webFlags = null)
        {
            if (propertiesToSet == null || propertiesToSet.Count == 0)
            {
                return false;
            }
            Hashtable customProps = propertiesToSet.StripToStringKeys();
            // Changes are merged locally in any room or none; Photon does this only in an offline
            // room and otherwise sends them to the server, applying them when the properties event
            // comes back.
            CustomProperties.Merge(customProps);
            CustomProperties.StripKeysWithNullValues();
            RoomReference?.LoadBalancingClient?.InRoomCallbackTargets.OnPlayerPropertiesUpdate(this, customProps);
            return true;
        }

        public override string ToString()
        {
            return $"#{ActorNumber:00} '{NickName}'";
        }

        public override bool Equals(object p)
        {
            return p is Player pp && GetHashCode() == pp.GetHashCode();
        }

        public override int GetHashCode()
        {
            return ActorNumber;
        }
    }

    public class WebFlags
    {
        public static readonly WebFlags Default = new WebFlags(0);

        public byte WebhookFlags;

        public WebFlags(byte webhookFlags)
        {
            WebhookFlags = webhookFlags;
        }
    }

    /// <summary>Photon's helpers for property tables.</summary>
    public static class Extensions
    {
        public static void Merge(this System.Collections.IDictionary target, System.Collections.IDictionary addHash)
        {
            if (addHash == null || target.Equals(addHash))
            {
                return;
            }
            foreach (object key in addHash.Keys)
            {
                target[key] = addHash[key];
            }
        }

        public static void MergeStringKeys(this System.Collections.IDictionary target, System.Collections.IDictionary addHash)
        {
            if (addHash == null || target.Equals(addHash))
            {
                return;
            }
            foreach (object key in addHash.Keys)
            {
                if (key is string)
                {
                    target[key] = addHash[key];
                }
            }
        }

        public static Hashtable StripToStringKeys(this System.Collections.IDictionary original)
        {
            var target = new Hashtable();
            if (original != null)
            {
                foreach (object key in original.Keys)
                {
                    if (key is string)
                    {
                        target[key] = original[key];
                    }
                }
            }
            return target;
        }

        public static void StripKeysWithNullValues(this System.Collections.IDictionary original)
        {
            var keys = new System.Collections.ArrayList(original.Keys);
            foreach (object key in keys)
            {
                if (original[key] == null)
                {
                    original.Remove(key);
                }
            }
        }
    }
}
