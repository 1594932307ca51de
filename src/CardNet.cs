/*
 * Carries one card game's text messages over Steam: Broadcast posts lobby chat to everyone, SendTo
 * sends a reliable P2P packet to one player, and both prefix the text with Tag. Update must run
 * every frame: Poll rechecks the game's lobby once a second and registers the Steam callbacks on
 * the first join, and ReadPackets drains P2P packets while in a lobby. Incoming chat entries and
 * packets both pass through Handle, which drops untagged text and hands the remaining words to
 * Broadcasted or Direct.
 */
using Steamworks;
using System;
using System.Text;
using UnityEngine;

namespace CardTable
{
    // Steam plumbing for one lobby game: lobby chat messages to everyone,
    // P2P packets to a single player.
    internal sealed class CardNet : ICardNet
    {
        private const string Tag = "OTCT1";
        /// <summary>
        /// Used for both sending and reading, so P2P traffic on other channels is left untouched.
        /// </summary>
        private const int Channel = 4207;
        /// <summary>
        /// Caps reads per Update; packets beyond it stay queued for the next frame.
        /// </summary>
        private const int MaxPacketsPerFrame = 64;

        private readonly byte[] _chatBuffer = new byte[4096];
        /// <summary>
        /// Grows to fit the largest packet seen and keeps that size.
        /// </summary>
        private byte[] _packet = new byte[8192];

        /// <summary>
        /// Held in fields so the registrations stay alive; created once, on the first lobby join,
        /// and kept after leaving.
        /// </summary>
        private Callback<LobbyChatMsg_t> _chatMsg;
        private Callback<LobbyChatUpdate_t> _chatUpdate;
        private Callback<P2PSessionRequest_t> _sessionRequest;
        private Callback<P2PSessionConnectFail_t> _connectFail;

        /// <summary>
        /// Compared with unscaled time, so pausing or a changed time scale doesn't slow polling.
        /// </summary>
        private float _nextPoll;
        private CSteamID _lobby = CSteamID.Nil;
        private ulong _me;

        public event Action<ulong, string[]> Broadcasted;
        public event Action<ulong, string[]> Direct;
        public event Action<ulong> MemberLeft;
        public event Action<bool> LobbyChanged;

        private static bool DebugLog => Plugin.Settings.DebugLog.Value;

        // Falls back to 1 while Steam can't tell who we are.
        public ulong Me
        {
            get
            {
                // Retried on every read while Steam throws or answers 0; the first non-zero id is
                // cached.
                if (_me == 0) try { _me = SteamUser.GetSteamID().m_SteamID; } catch (Exception) { }
                return _me == 0 ? 1 : _me;
            }
        }

        public bool InLobby => _lobby != CSteamID.Nil;

        public void Update()
        {
            Poll();
            if (InLobby) ReadPackets();
        }

        public void Broadcast(string message)
        {
            if (!InLobby) return;
            // Encoding.ASCII turns any non-ASCII character into '?', and a message "deal 5" goes
            // out as "OTCT1 deal 5".
            byte[] payload = Encoding.ASCII.GetBytes(Tag + " " + message);
            if (!SteamMatchmaking.SendLobbyChatMsg(_lobby, payload, payload.Length))
                Plugin.Log.LogWarning("Steam didn't send \"" + message + "\" to the session.");
            else if (DebugLog)
                Plugin.Log.LogInfo("Sent to all: " + message);
        }

        public void SendTo(ulong player, string message)
        {
            // Id 0 is dropped silently, as is any call made outside a lobby.
            if (!InLobby || player == 0) return;
            byte[] payload = Encoding.ASCII.GetBytes(Tag + " " + message);
            if (!SteamNetworking.SendP2PPacket(new CSteamID(player), payload, (uint)payload.Length,
                    EP2PSend.k_EP2PSendReliable, Channel))
                Plugin.Log.LogWarning("Steam didn't send \"" + message + "\" to " + NameOf(player) + ".");
            else if (DebugLog)
                Plugin.Log.LogInfo("Sent to " + NameOf(player) + ": " + message);
        }

        public static string NameOf(ulong id)
        {
            try { return SteamFriends.GetFriendPersonaName(new CSteamID(id)); }
            catch (Exception) { return id.ToString(); }
        }

        private void Poll()
        {
            if (Time.unscaledTime < _nextPoll) return;
            _nextPoll = Time.unscaledTime + 1f;
            CSteamID lobby = ReadLobby();
            if (lobby == _lobby) return;
            bool wasInLobby = InLobby;
            _lobby = lobby;
            if (InLobby && _chatMsg == null)
            {
                _chatMsg = Callback<LobbyChatMsg_t>.Create(OnChatMsg);
                _chatUpdate = Callback<LobbyChatUpdate_t>.Create(OnChatUpdate);
                _sessionRequest = Callback<P2PSessionRequest_t>.Create(OnSessionRequest);
                _connectFail = Callback<P2PSessionConnectFail_t>.Create(OnConnectFail);
                SteamNetworking.AllowP2PPacketRelay(true);
            }
            if (DebugLog) Plugin.Log.LogInfo(InLobby ? "In lobby " + _lobby + "." : "Left the lobby.");
            // Passes the state before the change; listeners read InLobby for the new one. Joining
            // passes false with InLobby now true, and switching lobbies passes true with InLobby
            // still true.
            LobbyChanged?.Invoke(wasInLobby);
        }

        private static CSteamID ReadLobby()
        {
            try
            {
                var manager = MonoSingleton<MultiplayerManager>.I;
                // A missing manager, a non-numeric or zero code, a lobby with no members, or any
                // exception all count as no lobby.
                if (manager == null || !ulong.TryParse(manager.LobbyCode, out ulong value) || value == 0)
                    return CSteamID.Nil;
                var id = new CSteamID(value);
                return SteamMatchmaking.GetNumLobbyMembers(id) > 0 ? id : CSteamID.Nil;
            }
            catch (Exception) { return CSteamID.Nil; }
        }

        private bool IsMember(CSteamID player)
        {
            int count = SteamMatchmaking.GetNumLobbyMembers(_lobby);
            for (int i = 0; i < count; i++)
                if (SteamMatchmaking.GetLobbyMemberByIndex(_lobby, i) == player) return true;
            return false;
        }

        private void ReadPackets()
        {
            for (int n = 0; n < MaxPacketsPerFrame; n++)
            {
                if (!SteamNetworking.IsP2PPacketAvailable(out uint size, Channel)) break;
                if (size > _packet.Length) _packet = new byte[(int)size];
                // A failed read ends the loop for this frame.
                if (!SteamNetworking.ReadP2PPacket(_packet, size, out uint read, out CSteamID sender, Channel)) break;
                Handle(sender, _packet, (int)read, Direct, "from");
            }
        }

        private void OnChatMsg(LobbyChatMsg_t msg)
        {
            if (msg.m_ulSteamIDLobby != _lobby.m_SteamID) return;
            CSteamID sender;
            int length = SteamMatchmaking.GetLobbyChatEntry(_lobby, (int)msg.m_iChatID, out sender,
                _chatBuffer, _chatBuffer.Length, out _);
            // Steam delivers lobby chat back to its sender too, so entries from Me are skipped
            // instead of handling our own broadcasts.
            if (length > 0 && sender.m_SteamID != Me)
                Handle(sender, _chatBuffer, length, Broadcasted, "to all from");
        }

        private void Handle(CSteamID sender, byte[] bytes, int length, Action<ulong, string[]> handler, string how)
        {
            // Trailing NULs are trimmed and the text split on single spaces, so "OTCT1 deal 5"
            // yields the words deal and 5, while two adjacent spaces yield an empty word.
            string raw = Encoding.ASCII.GetString(bytes, 0, length).TrimEnd('\0');
            string[] parts = raw.Split(' ');
            if (parts.Length < 2 || parts[0] != Tag) return;   // Another mod, or a stray chat message.
            if (DebugLog) Plugin.Log.LogInfo("Got " + how + " " + NameOf(sender.m_SteamID) + ": " + raw.Substring(Tag.Length + 1));
            // Handler exceptions are logged here instead of escaping into the packet loop or the
            // Steam callback.
            try
            {
                var words = new string[parts.Length - 1];
                Array.Copy(parts, 1, words, 0, words.Length);
                handler?.Invoke(sender.m_SteamID, words);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Failed to handle \"" + raw + "\" from " + NameOf(sender.m_SteamID) + ": " + e);
            }
        }

        private void OnChatUpdate(LobbyChatUpdate_t update)
        {
            if (update.m_ulSteamIDLobby != _lobby.m_SteamID) return;
            // Bits 2, 4, 8 and 16 are Steam's left, disconnected, kicked and banned states; a
            // plain join (1) raises nothing.
            if ((update.m_rgfChatMemberStateChange & (2 + 4 + 8 + 16)) != 0)
                MemberLeft?.Invoke(update.m_ulSteamIDUserChanged);
        }

        private void OnSessionRequest(P2PSessionRequest_t request)
        {
            // Only members of the current lobby get their session accepted; other requests go
            // unanswered.
            if (InLobby && IsMember(request.m_steamIDRemote))
                SteamNetworking.AcceptP2PSessionWithUser(request.m_steamIDRemote);
        }

        private void OnConnectFail(P2PSessionConnectFail_t fail)
        {
            // Only logs; the failure isn't passed to any listener.
            Plugin.Log.LogWarning("Couldn't reach " + NameOf(fail.m_steamIDRemote.m_SteamID) + " through Steam ("
                + (EP2PSessionError)fail.m_eP2PSessionError + ").");
        }
    }
}
