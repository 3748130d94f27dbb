// Stand-in of Steamworks.NET (com.rlabrecque.steamworks.net), written from the mod's callers in src/.
// One local user is signed in; calls that need Steam's servers answer as Steam does when it cannot reach them.
using System;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace Steamworks
{
    public enum EResult
    {
        k_EResultNone = 0,
        k_EResultOK = 1,
        k_EResultFail = 2,
        k_EResultNoConnection = 3,
        k_EResultInvalidParam = 8,
    }

    public struct CSteamID : IEquatable<CSteamID>
    {
        public static readonly CSteamID Nil = new CSteamID();

        public ulong m_SteamID;

        public CSteamID(ulong ulSteamID)
        {
            m_SteamID = ulSteamID;
        }

        public bool Equals(CSteamID other) => m_SteamID == other.m_SteamID;
        public override bool Equals(object obj) => obj is CSteamID other && Equals(other);
        public override int GetHashCode() => m_SteamID.GetHashCode();
        public override string ToString() => m_SteamID.ToString();
        public static bool operator ==(CSteamID a, CSteamID b) => a.m_SteamID == b.m_SteamID;
        public static bool operator !=(CSteamID a, CSteamID b) => a.m_SteamID != b.m_SteamID;
    }

    public struct HAuthTicket : IEquatable<HAuthTicket>
    {
        public uint m_HAuthTicket;

        public HAuthTicket(uint value)
        {
            m_HAuthTicket = value;
        }

        public bool Equals(HAuthTicket other) => m_HAuthTicket == other.m_HAuthTicket;
        public override bool Equals(object obj) => obj is HAuthTicket other && Equals(other);
        public override int GetHashCode() => m_HAuthTicket.GetHashCode();
        public override string ToString() => m_HAuthTicket.ToString();
        public static bool operator ==(HAuthTicket a, HAuthTicket b) => a.m_HAuthTicket == b.m_HAuthTicket;
        public static bool operator !=(HAuthTicket a, HAuthTicket b) => a.m_HAuthTicket != b.m_HAuthTicket;
    }

    public struct GetTicketForWebApiResponse_t
    {
        public const int k_iCallback = 168;
        public const int k_nCubTicketMaxLength = 2560;

        public HAuthTicket m_hAuthTicket;
        public EResult m_eResult;
        public int m_cubTicket;
        public byte[] m_rgubTicket;
    }

    /// <summary>Registered handler for callbacks of type T, delivered by SteamAPI.RunCallbacks.</summary>
    public sealed class Callback<T> : IDisposable, ICallbackTarget where T : struct
    {
        public delegate void DispatchDelegate(T param);

        private DispatchDelegate m_Func;
        private bool m_bRegistered;

        public Callback(DispatchDelegate func)
        {
            Register(func);
        }

        public static Callback<T> Create(DispatchDelegate func)
        {
            return new Callback<T>(func);
        }

        public void Register(DispatchDelegate func)
        {
            if (func == null)
            {
                throw new Exception("Callback function must not be null.");
            }
            if (m_bRegistered)
            {
                Unregister();
            }
            m_Func = func;
            CallbackDispatcher.Register(typeof(T), this);
            m_bRegistered = true;
        }

        public void Unregister()
        {
            CallbackDispatcher.Unregister(typeof(T), this);
            m_bRegistered = false;
        }

        public void Dispose()
        {
            if (m_bRegistered)
            {
                Unregister();
            }
        }

        void ICallbackTarget.Invoke(object data)
        {
            m_Func?.Invoke((T)data);
        }
    }

    internal interface ICallbackTarget
    {
        void Invoke(object data);
    }

    internal static class CallbackDispatcher
    {
        private static readonly object Gate = new object();
        private static readonly Dictionary<Type, List<object>> Handlers = new Dictionary<Type, List<object>>();
        private static readonly Queue<object> Pending = new Queue<object>();

        public static void Register(Type type, object callback)
        {
            lock (Gate)
            {
                if (!Handlers.TryGetValue(type, out var list))
                {
                    list = new List<object>();
                    Handlers[type] = list;
                }
                list.Add(callback);
            }
        }

        public static void Unregister(Type type, object callback)
        {
            lock (Gate)
            {
                if (Handlers.TryGetValue(type, out var list))
                {
                    list.Remove(callback);
                }
            }
        }

        public static void Post(object data)
        {
            lock (Gate)
            {
                Pending.Enqueue(data);
            }
        }

        public static void RunCallbacks()
        {
            while (true)
            {
                object data;
                object[] targets;
                lock (Gate)
                {
                    if (Pending.Count == 0)
                    {
                        return;
                    }
                    data = Pending.Dequeue();
                    targets = Handlers.TryGetValue(data.GetType(), out var list) ? list.ToArray() : new object[0];
                }
                foreach (var target in targets)
                {
                    ((ICallbackTarget)target).Invoke(data);
                }
            }
        }
    }

    public static class SteamAPI
    {
        /// <summary>Starts the API for the local user (the game's SteamManager calls it).</summary>
        public static bool Init()
        {
            // Always succeeds here; Steamworks.NET returns false when the Steam client isn't
            // running or the app can't be identified.
            return true;
        }

        /// <summary>Delivers the callbacks queued since the last call to the registered Callback&lt;T&gt; handlers.</summary>
        public static void RunCallbacks()
        {
            CallbackDispatcher.RunCallbacks();
        }
    }

    public static class SteamUser
    {
        private static uint _nextTicket;

        /// <summary>Stand-in only: the local user's id (a 64-bit individual account id).</summary>
        public static ulong LocalSteamId { get; set; } = 76561198000000001UL;

        /// <summary>Stand-in only: whether the local user is signed in.</summary>
        public static bool LoggedOn { get; set; } = true;

        public static bool BLoggedOn() => LoggedOn;

        public static CSteamID GetSteamID() => LoggedOn ? new CSteamID(LocalSteamId) : CSteamID.Nil;

        /// <summary>Hands out a ticket handle; the ticket itself arrives through
        /// Callback&lt;GetTicketForWebApiResponse_t&gt; on the next SteamAPI.RunCallbacks().</summary>
        public static HAuthTicket GetAuthTicketForWebApi(string pchIdentity)
        {
            var handle = new HAuthTicket(++_nextTicket);
            var ticket = new byte[234];
            // The ticket is random bytes, so Steam's web API cannot validate it as it would a real
            // ticket.
            RandomNumberGenerator.Fill(ticket);
            var response = new GetTicketForWebApiResponse_t
            {
                m_hAuthTicket = handle,
                m_eResult = LoggedOn ? EResult.k_EResultOK : EResult.k_EResultNoConnection,
                m_cubTicket = LoggedOn ? ticket.Length : 0,
                m_rgubTicket = new byte[GetTicketForWebApiResponse_t.k_nCubTicketMaxLength],
            };
            if (LoggedOn)
            {
                Array.Copy(ticket, response.m_rgubTicket, ticket.Length);
            }
            CallbackDispatcher.Post(response);
            return handle;
        }

        // A ticket lives only in the answer already posted: there is nothing to cancel.
        public static void CancelAuthTicket(HAuthTicket hAuthTicket)
        {
        }
    }

    public static class SteamFriends
    {
        /// <summary>Stand-in only: the local user's persona name.</summary>
        public static string PersonaName { get; set; } = "Scout";

        public static string GetPersonaName() => PersonaName;
    }

    public static class SteamMatchmaking
    {
        private static readonly Dictionary<(ulong, string), string> LobbyData = new Dictionary<(ulong, string), string>();

        /// <summary>Sets lobby metadata; without Steam's servers there is no lobby the user joined, except one the
        /// stand-in knows of, so a Nil lobby is refused.</summary>
        public static bool SetLobbyData(CSteamID steamIDLobby, string pchKey, string pchValue)
        {
            // Any non-Nil id is accepted and kept in this process only; Steam refuses lobbies the
            // user doesn't own and shares the data with the lobby's members.
            if (steamIDLobby == CSteamID.Nil || pchKey == null)
            {
                return false;
            }
            LobbyData[(steamIDLobby.m_SteamID, pchKey)] = pchValue ?? "";
            return true;
        }

        /// <summary>Returns lobby metadata, or "" if none is known (as Steam does).</summary>
        public static string GetLobbyData(CSteamID steamIDLobby, string pchKey)
        {
            return pchKey != null && LobbyData.TryGetValue((steamIDLobby.m_SteamID, pchKey), out var value) ? value : "";
        }
    }
}
