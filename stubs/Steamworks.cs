// A stand-in for the Steamworks API that carries lobby messages between copies of the game
// running on this machine through a folder. There is no network: the folder takes the place of
// Steam's servers, so two copies started with their own STEAM_STANDIN_ID / STEAM_STANDIN_NAME and
// the same STEAM_STANDIN_DIR see each other's lobby chat and P2P packets. Only what the plug-in
// and its host call is here.
//
// Folder layout (STEAM_STANDIN_DIR, else "steam-standin" under the temp folder):
//   players/<id>.txt                       the player's name; its write time is their heartbeat
//   lobbies/<lobby>/members/<id>           empty; there while the player is in the lobby
//   lobbies/<lobby>/chat/<n>.msg           8-byte sender ID (little-endian) + body; n is the chat ID
//   p2p/<to>/<channel>/<from>-<n>.pkt      one packet body; the receiver deletes it once read
//   tmp/                                   files being written, moved into place once complete
//   .../chat/lock, .../<channel>/lock      held while a writer takes the next number
//
// Calls are meant for one thread (the game's main thread), as the game makes them.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace Steamworks
{
    public struct CSteamID
    {
        public static readonly CSteamID Nil = new CSteamID(0);

        public ulong m_SteamID;

        public CSteamID(ulong id) { m_SteamID = id; }

        public static bool operator ==(CSteamID a, CSteamID b) => a.m_SteamID == b.m_SteamID;
        public static bool operator !=(CSteamID a, CSteamID b) => a.m_SteamID != b.m_SteamID;
        public override bool Equals(object other) => other is CSteamID id && id.m_SteamID == m_SteamID;
        public override int GetHashCode() => m_SteamID.GetHashCode();
        public override string ToString() => m_SteamID.ToString();
    }

    // Every entry in the folder is a chat message, so one kind is enough.
    public enum EChatEntryType { k_EChatEntryTypeChatMsg = 1 }

    // A file is never lost or reordered, so every send is reliable.
    public enum EP2PSend { k_EP2PSendReliable }

    public enum EP2PSessionError { k_EP2PSessionErrorDestinationNotLoggedIn = 3 }

    public struct LobbyChatMsg_t
    {
        public ulong m_ulSteamIDLobby;
        public uint m_iChatID;
    }

    public struct LobbyChatUpdate_t
    {
        public ulong m_ulSteamIDLobby;
        public ulong m_ulSteamIDUserChanged;
        // 1 = entered, 2 = left (also for a member that went quiet).
        public uint m_rgfChatMemberStateChange;
    }

    public struct P2PSessionRequest_t
    {
        public CSteamID m_steamIDRemote;
    }

    public struct P2PSessionConnectFail_t
    {
        public CSteamID m_steamIDRemote;
        // An EP2PSessionError, kept as a byte because that is how the caller reads it.
        public byte m_eP2PSessionError;
    }

    // A handler for one kind of event. It belongs to the player current when it was made, and
    // SteamAPI.RunCallbacks calls it while that player is current.
    public sealed class Callback<T>
    {
        private readonly Action<T> _handler;

        private Callback(Action<T> handler) { _handler = handler; }

        public static Callback<T> Create(Action<T> handler)
        {
            var callback = new Callback<T>(handler);
            Folder.Register(callback);
            return callback;
        }

        internal void Invoke(T value) => _handler?.Invoke(value);
    }

    public static class SteamAPI
    {
        // Takes the player from STEAM_STANDIN_ID / STEAM_STANDIN_NAME; calling it again with other
        // values switches this process to that player, so one process can play several.
        public static bool Init() => Folder.Init();

        // The current player stops beating, as a copy that quits does, so the others drop them
        // after a few seconds; their state is kept in case Init brings them back.
        public static void Shutdown() => Folder.Shutdown();

        public static void RunCallbacks() => Folder.RunCallbacks();
    }

    public static class SteamUser
    {
        public static CSteamID GetSteamID()
        {
            var me = Folder.Me() ?? throw new InvalidOperationException("Steam isn't running (no SteamAPI.Init).");
            return new CSteamID(me.Id);
        }
    }

    public static class SteamFriends
    {
        // The name the player gave to Init; the number when nobody by that ID has been seen.
        public static string GetFriendPersonaName(CSteamID id)
        {
            Folder.Me();
            try
            {
                string name = File.ReadAllText(Folder.PlayerFile(id.m_SteamID));
                if (name.Length > 0) return name;
            }
            catch (Exception) { }
            return id.ToString();
        }
    }

    public static class SteamMatchmaking
    {
        // Any lobby ID can be joined; the first member makes it.
        public static void JoinLobby(CSteamID lobby) => Folder.Join(lobby.m_SteamID);

        public static void LeaveLobby(CSteamID lobby) => Folder.Leave(lobby.m_SteamID);

        // 0 unless the current player is in the lobby, which is how the caller tells it is in one.
        public static int GetNumLobbyMembers(CSteamID lobby) => Folder.JoinedMembers(lobby.m_SteamID).Count;

        public static CSteamID GetLobbyMemberByIndex(CSteamID lobby, int index)
        {
            var members = Folder.JoinedMembers(lobby.m_SteamID);
            return index >= 0 && index < members.Count ? new CSteamID(members[index]) : CSteamID.Nil;
        }

        public static bool SendLobbyChatMsg(CSteamID lobby, byte[] body, int length)
        {
            var me = Folder.Me();
            if (me == null || body == null || !me.Lobbies.ContainsKey(lobby.m_SteamID)) return false;
            length = Math.Clamp(length, 0, body.Length);
            var bytes = new byte[8 + length];
            BinaryPrimitives.WriteUInt64LittleEndian(bytes, me.Id);
            Array.Copy(body, 0, bytes, 8, length);
            // The chat ID is the file's number, taken by whoever moves their file in first, so all
            // members see one order.
            return Folder.Publish(Folder.ChatDir(lobby.m_SteamID), "", ".msg", bytes);
        }

        // Copies at most capacity bytes of the body and returns how many it copied; 0 when the
        // entry can't be read.
        public static int GetLobbyChatEntry(CSteamID lobby, int chatId, out CSteamID sender, byte[] data,
            int capacity, out EChatEntryType type)
        {
            sender = CSteamID.Nil;
            type = EChatEntryType.k_EChatEntryTypeChatMsg;
            if (Folder.Me() == null || data == null || chatId < 0) return 0;
            byte[] bytes;
            try { bytes = File.ReadAllBytes(Folder.ChatFile(lobby.m_SteamID, chatId)); }
            catch (Exception) { return 0; }
            if (bytes.Length < 8) return 0;
            sender = new CSteamID(BinaryPrimitives.ReadUInt64LittleEndian(bytes));
            int length = Math.Max(0, Math.Min(bytes.Length - 8, Math.Min(capacity, data.Length)));
            Array.Copy(bytes, 8, data, 0, length);
            return length;
        }
    }

    public static class SteamNetworking
    {
        // A packet for a player who isn't running is dropped and reported through
        // P2PSessionConnectFail_t on the next RunCallbacks, as an unreachable player would be.
        public static bool SendP2PPacket(CSteamID to, byte[] data, uint length, EP2PSend send, int channel)
        {
            var me = Folder.Me();
            if (me == null || data == null || to == CSteamID.Nil) return false;
            if (!Folder.Fresh(to.m_SteamID))
            {
                me.Failures.Add(new P2PSessionConnectFail_t
                {
                    m_steamIDRemote = to,
                    m_eP2PSessionError = (byte)EP2PSessionError.k_EP2PSessionErrorDestinationNotLoggedIn,
                });
                return true;
            }
            var body = new byte[Math.Min(length, (uint)data.Length)];
            Array.Copy(data, body, body.Length);
            return Folder.Publish(Folder.PacketDir(to.m_SteamID, channel), me.Id + "-", ".pkt", body);
        }

        // Only packets from accepted senders count.
        public static bool IsP2PPacketAvailable(out uint size, int channel)
        {
            size = 0;
            var me = Folder.Me();
            if (me == null) return false;
            // A few tries, because the file found may vanish before it is measured.
            for (int tries = 0; tries < 3; tries++)
            {
                string path = Folder.NextPacket(me, channel, out _);
                if (path == null) return false;
                try { size = (uint)new FileInfo(path).Length; return true; }
                catch (Exception) { }
            }
            return false;
        }

        // Copies at most capacity bytes; the rest of a longer packet is lost.
        public static bool ReadP2PPacket(byte[] dest, uint capacity, out uint read, out CSteamID sender, int channel)
        {
            read = 0;
            sender = CSteamID.Nil;
            var me = Folder.Me();
            if (me == null || dest == null) return false;
            for (int tries = 0; tries < 3; tries++)
            {
                string path = Folder.NextPacket(me, channel, out ulong from);
                if (path == null) return false;
                byte[] bytes;
                try { bytes = File.ReadAllBytes(path); }
                catch (Exception) { continue; }
                Folder.TryDelete(path);
                read = (uint)Math.Min(bytes.Length, Math.Min(capacity, (uint)dest.Length));
                Array.Copy(bytes, dest, (int)read);
                sender = new CSteamID(from);
                return true;
            }
            return false;
        }

        public static bool AcceptP2PSessionWithUser(CSteamID remote)
        {
            var me = Folder.Me();
            if (me == null) return false;
            me.Accepted.Add(remote.m_SteamID);
            return true;
        }

        // Nothing is relayed between copies on one machine, so this only reports whether Steam runs.
        public static bool AllowP2PPacketRelay(bool allow) => Folder.Me() != null;
    }

    // The state behind the calls above: the players this process has been, and the folder.
    internal static class Folder
    {
        // A member whose heartbeat is older than this has quit without leaving.
        private const double QuietSeconds = 5;
        // How often the live players' heartbeats are refreshed; well inside QuietSeconds.
        private const long BeatMilliseconds = 1000;

        internal sealed class Player
        {
            internal ulong Id;
            internal string Name;
            // False after Shutdown: the player's heartbeat stops.
            internal bool Live;
            internal readonly Dictionary<ulong, Lobby> Lobbies = new Dictionary<ulong, Lobby>();
            internal readonly HashSet<ulong> Accepted = new HashSet<ulong>();
            // Senders already announced with P2PSessionRequest_t, so each is announced once.
            internal readonly HashSet<ulong> Requested = new HashSet<ulong>();
            internal readonly List<object> Callbacks = new List<object>();
            internal readonly List<P2PSessionConnectFail_t> Failures = new List<P2PSessionConnectFail_t>();
        }

        internal sealed class Lobby
        {
            // The next chat ID to raise; starts past the entries sent before joining.
            internal long NextChat;
            // The members last raised, to tell who came and went since.
            internal HashSet<ulong> Known;
        }

        private static readonly Dictionary<ulong, Player> Players = new Dictionary<ulong, Player>();
        // Callbacks made while no player was current go to the next player Init makes current.
        private static readonly List<object> Unowned = new List<object>();
        private static Player _current;
        private static string _root;
        // Starts a full period back so the first call beats.
        private static long _lastBeat = -BeatMilliseconds;

        private static string Root => _root ??= DefaultRoot();

        private static string DefaultRoot()
        {
            string dir = Environment.GetEnvironmentVariable("STEAM_STANDIN_DIR");
            return string.IsNullOrEmpty(dir) ? Path.Combine(Path.GetTempPath(), "steam-standin") : dir;
        }

        internal static string PlayerFile(ulong id) => Path.Combine(Root, "players", id + ".txt");
        private static string MembersDir(ulong lobby) => Path.Combine(Root, "lobbies", lobby.ToString(), "members");
        internal static string ChatDir(ulong lobby) => Path.Combine(Root, "lobbies", lobby.ToString(), "chat");
        internal static string ChatFile(ulong lobby, long n) => Path.Combine(ChatDir(lobby), n.ToString("D10") + ".msg");
        internal static string PacketDir(ulong to, int channel) => Path.Combine(Root, "p2p", to.ToString(), channel.ToString());

        internal static bool Init()
        {
            _current = null;
            _root = DefaultRoot();
            string name = Environment.GetEnvironmentVariable("STEAM_STANDIN_NAME");
            if (!ulong.TryParse(Environment.GetEnvironmentVariable("STEAM_STANDIN_ID"), out ulong id) || id == 0
                || string.IsNullOrEmpty(name))
                return false;
            if (!Players.TryGetValue(id, out Player player))
            {
                Players[id] = player = new Player { Id = id };
                ForgetEarlierRun(id);
            }
            // Writing the name also starts the heartbeat; a folder that can't be written is a
            // Steam that can't be reached.
            if (!WriteAtomically(PlayerFile(id), Encoding.UTF8.GetBytes(name))) return false;
            player.Name = name;
            player.Live = true;
            player.Callbacks.AddRange(Unowned);
            Unowned.Clear();
            _current = player;
            return true;
        }

        internal static void Shutdown()
        {
            if (_current != null) _current.Live = false;
            _current = null;
        }

        // The current player, or null while Steam isn't running. Every call goes through here, so
        // any call keeps this process's players counted.
        internal static Player Me()
        {
            Beat();
            return _current;
        }

        internal static void Register(object callback)
        {
            if (_current != null) _current.Callbacks.Add(callback);
            else Unowned.Add(callback);
        }

        private static void Beat()
        {
            long now = Environment.TickCount64;
            if (now - _lastBeat < BeatMilliseconds) return;
            _lastBeat = now;
            foreach (Player player in Players.Values)
            {
                if (!player.Live) continue;
                try { File.SetLastWriteTimeUtc(PlayerFile(player.Id), DateTime.UtcNow); }
                catch (Exception) { WriteAtomically(PlayerFile(player.Id), Encoding.UTF8.GetBytes(player.Name)); }
            }
        }

        internal static bool Fresh(ulong id)
        {
            try { return (DateTime.UtcNow - File.GetLastWriteTimeUtc(PlayerFile(id))).TotalSeconds < QuietSeconds; }
            catch (Exception) { return false; }
        }

        // A copy that ended without leaving left its member files and unread packets behind;
        // a new run of that player starts in no lobby with nothing waiting.
        private static void ForgetEarlierRun(ulong id)
        {
            try
            {
                foreach (string lobby in Directory.GetDirectories(Path.Combine(Root, "lobbies")))
                    TryDelete(Path.Combine(lobby, "members", id.ToString()));
            }
            catch (Exception) { }
            try { Directory.Delete(Path.Combine(Root, "p2p", id.ToString()), true); }
            catch (Exception) { }
        }

        internal static void Join(ulong lobby)
        {
            var me = Me();
            if (me == null || lobby == 0 || me.Lobbies.ContainsKey(lobby)) return;
            try
            {
                Directory.CreateDirectory(MembersDir(lobby));
                File.WriteAllBytes(Path.Combine(MembersDir(lobby), me.Id.ToString()), Array.Empty<byte>());
            }
            catch (Exception) { return; }
            me.Lobbies[lobby] = new Lobby
            {
                NextChat = Highest(ChatDir(lobby), "", ".msg") + 1,
                Known = new HashSet<ulong>(Members(lobby)) { me.Id },
            };
        }

        internal static void Leave(ulong lobby)
        {
            var me = Me();
            if (me == null || !me.Lobbies.Remove(lobby)) return;
            TryDelete(Path.Combine(MembersDir(lobby), me.Id.ToString()));
        }

        // The lobby's members that are still beating, in ID order.
        private static List<ulong> Members(ulong lobby)
        {
            var ids = new List<ulong>();
            try
            {
                foreach (string path in Directory.GetFiles(MembersDir(lobby)))
                    if (ulong.TryParse(Path.GetFileName(path), out ulong id) && Fresh(id)) ids.Add(id);
            }
            catch (Exception) { }
            ids.Sort();
            return ids;
        }

        internal static List<ulong> JoinedMembers(ulong lobby)
        {
            var me = Me();
            return me != null && me.Lobbies.ContainsKey(lobby) ? Members(lobby) : new List<ulong>();
        }

        internal static void RunCallbacks()
        {
            var me = Me();
            if (me == null) return;
            // A copy, because handlers may join or leave.
            foreach (var (lobby, state) in me.Lobbies.ToArray())
            {
                var now = Members(lobby);
                foreach (ulong id in now)
                    if (id != me.Id && state.Known.Add(id)) RaiseUpdate(me, lobby, id, 1);
                foreach (ulong id in state.Known.ToArray())
                    if (id != me.Id && !now.Contains(id) && state.Known.Remove(id)) RaiseUpdate(me, lobby, id, 2);
                // Chat files are numbered without gaps, so the next one existing means a new entry.
                while (me.Lobbies.ContainsKey(lobby) && File.Exists(ChatFile(lobby, state.NextChat)))
                    Raise(me, new LobbyChatMsg_t { m_ulSteamIDLobby = lobby, m_iChatID = (uint)state.NextChat++ });
            }
            foreach (ulong from in Senders(me.Id))
                if (!me.Accepted.Contains(from) && me.Requested.Add(from))
                    Raise(me, new P2PSessionRequest_t { m_steamIDRemote = new CSteamID(from) });
            var failures = me.Failures.ToArray();
            me.Failures.Clear();
            foreach (var failure in failures) Raise(me, failure);
        }

        private static void RaiseUpdate(Player me, ulong lobby, ulong id, uint change) =>
            Raise(me, new LobbyChatUpdate_t { m_ulSteamIDLobby = lobby, m_ulSteamIDUserChanged = id, m_rgfChatMemberStateChange = change });

        private static void Raise<T>(Player me, T value)
        {
            // A copy, because a handler may make more callbacks.
            foreach (object callback in me.Callbacks.ToArray())
                if (callback is Callback<T> typed) typed.Invoke(value);
        }

        // Everyone with a packet waiting for this player, on any channel.
        private static HashSet<ulong> Senders(ulong to)
        {
            var senders = new HashSet<ulong>();
            try
            {
                foreach (string path in Directory.EnumerateFiles(Path.Combine(Root, "p2p", to.ToString()), "*.pkt", SearchOption.AllDirectories))
                    if (ParsePacket(path, out ulong from, out _)) senders.Add(from);
            }
            catch (Exception) { }
            return senders;
        }

        // The oldest packet on the channel from an accepted sender, or null. Each sender's packets
        // come in the order sent; senders are taken lowest ID first.
        internal static string NextPacket(Player me, int channel, out ulong from)
        {
            from = 0;
            string best = null;
            long bestN = 0;
            string[] paths;
            try { paths = Directory.GetFiles(PacketDir(me.Id, channel), "*.pkt"); }
            catch (Exception) { return null; }
            foreach (string path in paths)
            {
                if (!ParsePacket(path, out ulong sender, out long n) || !me.Accepted.Contains(sender)) continue;
                if (best == null || sender < from || sender == from && n < bestN)
                {
                    best = path;
                    from = sender;
                    bestN = n;
                }
            }
            return best;
        }

        private static bool ParsePacket(string path, out ulong from, out long n)
        {
            n = 0;
            from = 0;
            string[] parts = Path.GetFileNameWithoutExtension(path).Split('-');
            return parts.Length == 2 && ulong.TryParse(parts[0], out from) && long.TryParse(parts[1], out n);
        }

        // The highest number among dir's files named prefix + number + ext, or -1 for none.
        private static long Highest(string dir, string prefix, string ext)
        {
            long highest = -1;
            try
            {
                foreach (string path in Directory.GetFiles(dir, prefix + "*" + ext))
                {
                    string name = Path.GetFileName(path);
                    if (long.TryParse(name.Substring(prefix.Length, name.Length - prefix.Length - ext.Length), out long n))
                        highest = Math.Max(highest, n);
                }
            }
            catch (Exception) { }
            return highest;
        }

        // Writes the bytes as the number past the highest in dir, through a temporary file so a
        // reader never sees a half-written one. The number is taken and the file moved in while
        // holding dir's lock file, so two copies can never take the same number.
        internal static bool Publish(string dir, string prefix, string ext, byte[] bytes)
        {
            try
            {
                Directory.CreateDirectory(dir);
                using FileStream held = Lock(dir);
                return held != null
                    && WriteAtomically(Path.Combine(dir, prefix + (Highest(dir, prefix, ext) + 1).ToString("D10") + ext), bytes);
            }
            catch (Exception) { return false; }
        }

        // Holds dir's lock file open, or gives null after about two seconds of trying. .NET makes
        // FileShare.None an exclusive lock between processes, and the system lets go of it when
        // the holder ends, so a copy that dies mid-send blocks no one.
        private static FileStream Lock(string dir)
        {
            for (int tries = 0; tries < 2000; tries++)
            {
                try { return new FileStream(Path.Combine(dir, "lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
                catch (IOException) { Thread.Sleep(1); }
            }
            return null;
        }

        private static bool WriteAtomically(string path, byte[] bytes)
        {
            string tmp = Path.Combine(Root, "tmp", Guid.NewGuid().ToString("N"));
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(tmp));
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllBytes(tmp, bytes);
                File.Move(tmp, path, true);
                return true;
            }
            catch (Exception)
            {
                TryDelete(tmp);
                return false;
            }
        }

        internal static void TryDelete(string path)
        {
            try { File.Delete(path); }
            catch (Exception) { }
        }
    }
}
