// Small working replacement for XNA's Microsoft.Xna.Framework.Net, which MonoGame lacks: network
// sessions carried over TCP with .NET's System.Net. The host listens at the setting
// BIDWHIST_NET_ADDRESS (default 127.0.0.1, this machine's loopback) on the first free port of
// BIDWHIST_NET_PORT (default 31400) and the PortRange - 1 ports after it; a search asks each of
// those ports there. Every packet goes through the host, which relays it. Host migration is not
// carried out, and voice needs a device that is not here: HasVoice and IsTalking stay false.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Xna.Framework.GamerServices;

namespace Microsoft.Xna.Framework.Net
{
    public enum NetworkSessionType { Local, SystemLink, PlayerMatch, Ranked }
    public enum NetworkSessionState { Lobby, Playing, Ended }
    public enum NetworkSessionEndReason { ClientSignedOut, HostEndedSession, RemovedByHost, Disconnected }
    public enum NetworkSessionJoinError { SessionNotFound, SessionNotJoinable, SessionFull }
    /// <summary>
    /// Only ReliableInOrder is declared here, whereas XNA also offers None, Reliable, InOrder and
    /// Chat. SendData in this stub ignores the option, and every packet goes over TCP.
    /// </summary>
    public enum SendDataOptions { ReliableInOrder }

    public class NetworkSessionJoinException : NetworkException
    {
        public NetworkSessionJoinException(NetworkSessionJoinError joinError)
            : base("Joining the session failed: " + joinError) { JoinError = joinError; }

        public NetworkSessionJoinError JoinError { get; private set; }
    }

    public class GamerJoinedEventArgs : EventArgs
    {
        public GamerJoinedEventArgs(NetworkGamer gamer) { Gamer = gamer; }
        public NetworkGamer Gamer { get; private set; }
    }

    public class GamerLeftEventArgs : EventArgs
    {
        public GamerLeftEventArgs(NetworkGamer gamer) { Gamer = gamer; }
        public NetworkGamer Gamer { get; private set; }
    }

    public class NetworkSessionEndedEventArgs : EventArgs
    {
        public NetworkSessionEndedEventArgs(NetworkSessionEndReason endReason) { EndReason = endReason; }
        public NetworkSessionEndReason EndReason { get; private set; }
    }

    /// <summary>Invites need an online service; none is here, so this is never raised.</summary>
    public class InviteAcceptedEventArgs : EventArgs
    {
        public SignedInGamer Gamer { get; set; }
    }

    public class PacketWriter : BinaryWriter
    {
        public PacketWriter() : base(new MemoryStream()) { }

        internal byte[] TakeData()
        {
            MemoryStream stream = (MemoryStream)BaseStream;
            byte[] data = stream.ToArray();
            stream.SetLength(0);
            return data;
        }
    }

    public class PacketReader : BinaryReader
    {
        public PacketReader() : base(new MemoryStream()) { }

        public int Length { get { return (int)BaseStream.Length; } }

        internal void Load(byte[] data)
        {
            MemoryStream stream = (MemoryStream)BaseStream;
            stream.SetLength(0);
            stream.Write(data, 0, data.Length);
            stream.Position = 0;
        }
    }

    public class NetworkSessionProperties
    {
        /// <summary>
        /// Five slots in this stub, while XNA's session properties hold eight integers, so indexes
        /// 5 to 7 throw IndexOutOfRangeException here.
        /// </summary>
        internal const int Count = 5;
        readonly int?[] values = new int?[Count];

        public int? this[int index]
        {
            get { return values[index]; }
            set { values[index] = value; }
        }

        /// <summary>A slot left null in a search matches any value.</summary>
        internal bool Matches(NetworkSessionProperties search)
        {
            if (search == null) return true;
            for (int i = 0; i < Count; i++)
                if (search.values[i] != null && search.values[i] != values[i])
                    return false;
            return true;
        }

        internal void Write(BinaryWriter writer)
        {
            foreach (int? value in values)
            {
                writer.Write(value.HasValue);
                writer.Write(value ?? 0);
            }
        }

        internal static NetworkSessionProperties Read(BinaryReader reader)
        {
            NetworkSessionProperties properties = new NetworkSessionProperties();
            for (int i = 0; i < Count; i++)
            {
                bool hasValue = reader.ReadBoolean();
                int value = reader.ReadInt32();
                if (hasValue) properties.values[i] = value;
            }
            return properties;
        }
    }

    public class QualityOfService
    {
        internal QualityOfService(TimeSpan roundtrip) { AverageRoundtripTime = roundtrip; }
        /// <summary>
        /// Always true in this stub, with the time of the single query as the round trip. In XNA,
        /// IsAvailable stays false until the measurement has finished.
        /// </summary>
        public bool IsAvailable { get { return true; } }
        public TimeSpan AverageRoundtripTime { get; private set; }
    }

    public class AvailableNetworkSession
    {
        internal IPEndPoint EndPoint;
        internal NetworkSessionType SessionType;

        public int CurrentGamerCount { get; internal set; }
        public int OpenPublicGamerSlots { get; internal set; }
        public string HostGamertag { get; internal set; }
        public NetworkSessionProperties SessionProperties { get; internal set; }
        public QualityOfService QualityOfService { get; internal set; }
    }

    public class AvailableNetworkSessionCollection : IDisposable, IEnumerable<AvailableNetworkSession>
    {
        readonly List<AvailableNetworkSession> sessions;

        internal AvailableNetworkSessionCollection(List<AvailableNetworkSession> sessions) { this.sessions = sessions; }

        public int Count { get { return sessions.Count; } }
        public AvailableNetworkSession this[int index] { get { return sessions[index]; } }
        public IEnumerator<AvailableNetworkSession> GetEnumerator() { return sessions.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
        public void Dispose() { }
    }

    /// <summary>The machine a gamer plays on: one connection to the host.</summary>
    public class NetworkMachine
    {
        readonly NetworkSession session;
        internal readonly Link Link;

        internal NetworkMachine(NetworkSession session, Link link) { this.session = session; Link = link; }

        /// <summary>Only the host removes a machine; the removed one's session ends with RemovedByHost.</summary>
        public void RemoveFromSession()
        {
            if (session.IsHost && Link != null)
            {
                Link.Send(new byte[] { (byte)Message.Removed });
                Link.Close();
            }
        }
    }

    public class NetworkGamer : Gamer
    {
        internal readonly NetworkSession Session;
        internal bool ready;

        internal NetworkGamer(NetworkSession session, byte id, string gamertag, NetworkMachine machine)
            : base(gamertag)
        {
            Session = session;
            Id = id;
            Machine = machine;
        }

        public byte Id { get; private set; }
        public NetworkMachine Machine { get; private set; }
        public bool IsHost { get { return Session.HostId == Id; } }
        public virtual bool IsLocal { get { return false; } }
        public bool IsReady { get { return ready; } set { SetReady(value); } }
        public bool HasLeftSession { get; internal set; }
        public bool HasVoice { get { return false; } }
        public bool IsTalking { get { return false; } }
        /// <summary>
        /// Always false in this stub, since no voice is carried. In XNA it tells whether a local
        /// gamer has muted this one.
        /// </summary>
        public bool IsMutedByLocalUser { get { return false; } }

        internal virtual void SetReady(bool value)
        {
            throw new InvalidOperationException("Only a local gamer's ready state can be set.");
        }
    }

    public class LocalNetworkGamer : NetworkGamer
    {
        readonly Queue<KeyValuePair<NetworkGamer, byte[]>> inbox = new Queue<KeyValuePair<NetworkGamer, byte[]>>();
        readonly Dictionary<byte, bool> sendVoice = new Dictionary<byte, bool>();

        internal LocalNetworkGamer(NetworkSession session, byte id, SignedInGamer signedInGamer)
            : base(session, id, signedInGamer.Gamertag, new NetworkMachine(session, null))
        {
            SignedInGamer = signedInGamer;
        }

        public SignedInGamer SignedInGamer { get; private set; }
        public override bool IsLocal { get { return true; } }
        public bool IsDataAvailable { get { return inbox.Count > 0; } }

        internal override void SetReady(bool value)
        {
            ready = value;
            Session.SendReady(this);
        }

        internal void Deliver(NetworkGamer sender, byte[] data)
        {
            inbox.Enqueue(new KeyValuePair<NetworkGamer, byte[]>(sender, data));
        }

        /// <summary>To every gamer in the session, this one included.</summary>
        public void SendData(PacketWriter data, SendDataOptions options)
        {
            Session.SendData(Id, NetworkSession.Everyone, data.TakeData());
        }

        public void SendData(PacketWriter data, SendDataOptions options, NetworkGamer recipient)
        {
            Session.SendData(Id, recipient.Id, data.TakeData());
        }

        /// <summary>Loads one packet into the reader. The sender is the gamer that sent it, null only
        /// when it had left before its packet arrived.</summary>
        public int ReceiveData(PacketReader data, out NetworkGamer sender)
        {
            KeyValuePair<NetworkGamer, byte[]> packet = inbox.Dequeue();
            data.Load(packet.Value);
            sender = packet.Key;
            return packet.Value.Length;
        }

        /// <summary>No voice is carried: the choice is only recorded.</summary>
        public void EnableSendVoice(NetworkGamer remoteGamer, bool enable)
        {
            sendVoice[remoteGamer.Id] = enable;
        }
    }

    enum Message : byte { Query, Info, Join, Welcome, Refuse, Joined, Left, Ready, State, Data, Removed }

    /// <summary>One TCP connection; each message goes with its length in front.</summary>
    sealed class Link
    {
        readonly TcpClient client;
        readonly BinaryWriter writer;
        readonly BinaryReader reader;

        public Link(TcpClient client)
        {
            this.client = client;
            client.NoDelay = true;
            NetworkStream stream = client.GetStream();
            writer = new BinaryWriter(stream);
            reader = new BinaryReader(stream);
        }

        public static Link Connect(IPEndPoint endPoint)
        {
            TcpClient client = new TcpClient(endPoint.AddressFamily);
            client.Connect(endPoint);
            return new Link(client);
        }

        public void Send(byte[] message)
        {
            try
            {
                lock (writer)
                {
                    writer.Write(message.Length);
                    writer.Write(message);
                    writer.Flush();
                }
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is SocketException) { }
        }

        /// <summary>Null once the connection is closed.</summary>
        public byte[] Receive()
        {
            try { return reader.ReadBytes(reader.ReadInt32()); }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is SocketException) { return null; }
        }

        /// <summary>Reads on a thread of its own into the queue, ending with a null message.</summary>
        public void StartReading(ConcurrentQueue<KeyValuePair<Link, byte[]>> queue)
        {
            Thread thread = new Thread(() =>
            {
                byte[] message;
                do
                {
                    message = Receive();
                    queue.Enqueue(new KeyValuePair<Link, byte[]>(this, message));
                } while (message != null);
            });
            thread.IsBackground = true;
            thread.Start();
        }

        public void Close() { client.Close(); }
    }

    public sealed class NetworkSession : IDisposable
    {
        internal const byte Everyone = 255;
        const int PortRange = 16;
        static readonly TimeSpan ReplyTimeout = TimeSpan.FromSeconds(10);

        readonly List<NetworkGamer> allGamers = new List<NetworkGamer>();
        readonly List<LocalNetworkGamer> localGamers = new List<LocalNetworkGamer>();
        readonly ConcurrentQueue<KeyValuePair<Link, byte[]>> incoming = new ConcurrentQueue<KeyValuePair<Link, byte[]>>();
        readonly Queue<NetworkGamer> toAnnounce = new Queue<NetworkGamer>();
        readonly int maxGamers;
        readonly int privateGamerSlots;
        TcpListener listener;
        Link hostLink;
        byte nextId;
        bool removedByHost;
        bool disposed;

        /// <summary>
        /// Adding and removing handlers do nothing in this stub. XNA keeps the handlers and raises
        /// the event when a local gamer accepts an invitation.
        /// </summary>
        public static event EventHandler<InviteAcceptedEventArgs> InviteAccepted { add { } remove { } }

        public event EventHandler<GamerJoinedEventArgs> GamerJoined;
        public event EventHandler<GamerLeftEventArgs> GamerLeft;
        public event EventHandler<NetworkSessionEndedEventArgs> SessionEnded;

        NetworkSession(NetworkSessionType sessionType, int maxGamers, int privateGamerSlots,
            NetworkSessionProperties properties)
        {
            SessionType = sessionType;
            this.maxGamers = maxGamers;
            this.privateGamerSlots = privateGamerSlots;
            SessionProperties = properties ?? new NetworkSessionProperties();
        }

        public GamerCollection<NetworkGamer> AllGamers { get { return new GamerCollection<NetworkGamer>(allGamers); } }
        public GamerCollection<LocalNetworkGamer> LocalGamers { get { return new GamerCollection<LocalNetworkGamer>(localGamers); } }
        public NetworkGamer Host { get { return FindGamerById(HostId); } }
        public bool IsHost { get { return listener != null; } }
        public bool IsEveryoneReady { get { return allGamers.All(g => g.IsReady); } }
        public bool AllowHostMigration { get; set; }
        public bool AllowJoinInProgress { get; set; }
        public NetworkSessionProperties SessionProperties { get; private set; }
        public NetworkSessionState SessionState { get; private set; }
        public NetworkSessionType SessionType { get; private set; }
        internal byte HostId { get; private set; }

        #region Settings

        static IPAddress Address
        {
            get
            {
                string setting = Environment.GetEnvironmentVariable("BIDWHIST_NET_ADDRESS");
                return string.IsNullOrEmpty(setting) ? IPAddress.Loopback : IPAddress.Parse(setting);
            }
        }

        static int FirstPort
        {
            get
            {
                string setting = Environment.GetEnvironmentVariable("BIDWHIST_NET_PORT");
                return string.IsNullOrEmpty(setting) ? 31400 : int.Parse(setting);
            }
        }

        #endregion

        #region Create, find and join

        /// <summary>As XNA does, a game in trial mode may not use an online session.</summary>
        static void CheckPrivilege(NetworkSessionType sessionType)
        {
            if ((sessionType == NetworkSessionType.PlayerMatch || sessionType == NetworkSessionType.Ranked)
                && Guide.IsTrialMode)
                throw new GamerPrivilegeException();
        }

        /// <summary>The callback runs on the game thread, in GamerServicesComponent.Update.</summary>
        static IAsyncResult Start<T>(Func<T> work, AsyncCallback callback, object state)
        {
            Task<T> task = Task.Factory.StartNew(_ => work(), state, CancellationToken.None,
                TaskCreationOptions.LongRunning, TaskScheduler.Default);
            if (callback != null)
                task.ContinueWith(t => GamerServicesComponent.Queue(() => null, _ => callback(t), null));
            return task;
        }

        static T End<T>(IAsyncResult result)
        {
            return ((Task<T>)result).GetAwaiter().GetResult();
        }

        public static IAsyncResult BeginCreate(NetworkSessionType sessionType, IEnumerable<SignedInGamer> localGamers,
            int maxGamers, int privateGamerSlots, NetworkSessionProperties sessionProperties,
            AsyncCallback callback, object asyncState)
        {
            CheckPrivilege(sessionType);
            SignedInGamer[] gamers = localGamers.ToArray();
            return Start(() =>
            {
                NetworkSession session = new NetworkSession(sessionType, maxGamers, privateGamerSlots, sessionProperties);
                session.Listen();
                foreach (SignedInGamer gamer in gamers)
                    session.AddLocalGamer(session.nextId++, gamer);
                return session;
            }, callback, asyncState);
        }

        public static NetworkSession EndCreate(IAsyncResult result) { return End<NetworkSession>(result); }

        void Listen()
        {
            for (int port = FirstPort; port < FirstPort + PortRange; port++)
            {
                try
                {
                    listener = new TcpListener(Address, port);
                    listener.Start();
                    break;
                }
                catch (SocketException)
                {
                    listener = null;
                }
            }
            if (listener == null)
                throw new NetworkNotAvailableException("No free port to host a session.", null);

            TcpListener acceptor = listener;
            Thread thread = new Thread(() =>
            {
                try
                {
                    while (true)
                        new Link(acceptor.AcceptTcpClient()).StartReading(incoming);
                }
                catch (Exception e) when (e is SocketException || e is ObjectDisposedException) { }
            });
            thread.IsBackground = true;
            thread.Start();
        }

        public static IAsyncResult BeginFind(NetworkSessionType sessionType, IEnumerable<SignedInGamer> localGamers,
            NetworkSessionProperties searchProperties, AsyncCallback callback, object asyncState)
        {
            CheckPrivilege(sessionType);
            return Start(() => Find(sessionType, searchProperties), callback, asyncState);
        }

        public static AvailableNetworkSessionCollection EndFind(IAsyncResult result)
        {
            return End<AvailableNetworkSessionCollection>(result);
        }

        static AvailableNetworkSessionCollection Find(NetworkSessionType sessionType, NetworkSessionProperties search)
        {
            List<AvailableNetworkSession> found = new List<AvailableNetworkSession>();
            for (int port = FirstPort; port < FirstPort + PortRange; port++)
            {
                IPEndPoint endPoint = new IPEndPoint(Address, port);
                Stopwatch watch = Stopwatch.StartNew();
                Link link;
                try { link = Link.Connect(endPoint); }
                catch (SocketException) { continue; }

                link.Send(new byte[] { (byte)Message.Query });
                byte[] reply = ReceiveWithTimeout(link);
                link.Close();
                if (reply == null || reply[0] != (byte)Message.Info)
                    continue;

                BinaryReader reader = new BinaryReader(new MemoryStream(reply, 1, reply.Length - 1));
                AvailableNetworkSession session = new AvailableNetworkSession();
                session.EndPoint = endPoint;
                session.SessionType = (NetworkSessionType)reader.ReadByte();
                session.HostGamertag = reader.ReadString();
                session.CurrentGamerCount = reader.ReadInt32();
                session.OpenPublicGamerSlots = reader.ReadInt32();
                bool joinable = reader.ReadBoolean();
                session.SessionProperties = NetworkSessionProperties.Read(reader);
                session.QualityOfService = new QualityOfService(watch.Elapsed);

                if (session.SessionType == sessionType && joinable && session.SessionProperties.Matches(search))
                    found.Add(session);
            }
            return new AvailableNetworkSessionCollection(found);
        }

        static byte[] ReceiveWithTimeout(Link link)
        {
            Task<byte[]> receive = Task.Run(() => link.Receive());
            return receive.Wait(ReplyTimeout) ? receive.Result : null;
        }

        public static IAsyncResult BeginJoin(AvailableNetworkSession availableSession, AsyncCallback callback, object asyncState)
        {
            CheckPrivilege(availableSession.SessionType);
            // The join uses only the first signed-in profile. BeginFind ignores its localGamers
            // argument, whereas XNA joins with the local gamers given to the search.
            SignedInGamer gamer = Gamer.SignedInGamers.First();
            return Start(() => Join(availableSession, gamer), callback, asyncState);
        }

        public static NetworkSession EndJoin(IAsyncResult result) { return End<NetworkSession>(result); }

        static NetworkSession Join(AvailableNetworkSession availableSession, SignedInGamer gamer)
        {
            Link link;
            try { link = Link.Connect(availableSession.EndPoint); }
            catch (SocketException) { throw new NetworkSessionJoinException(NetworkSessionJoinError.SessionNotFound); }

            link.Send(Compose(Message.Join, w => w.Write(gamer.Gamertag)));
            byte[] reply = ReceiveWithTimeout(link);
            if (reply == null || reply[0] != (byte)Message.Welcome)
            {
                link.Close();
                throw new NetworkSessionJoinException(reply != null && reply[0] == (byte)Message.Refuse
                    ? (NetworkSessionJoinError)reply[1] : NetworkSessionJoinError.SessionNotFound);
            }

            BinaryReader reader = new BinaryReader(new MemoryStream(reply, 1, reply.Length - 1));
            NetworkSession session = new NetworkSession(availableSession.SessionType, reader.ReadInt32(), 0,
                NetworkSessionProperties.Read(reader));
            session.hostLink = link;
            session.HostId = reader.ReadByte();
            session.SessionState = (NetworkSessionState)reader.ReadByte();
            byte ownId = reader.ReadByte();
            int count = reader.ReadInt32();
            for (int i = 0; i < count; i++)
            {
                byte id = reader.ReadByte();
                string gamertag = reader.ReadString();
                bool ready = reader.ReadBoolean();
                NetworkGamer other = id == ownId ? session.AddLocalGamer(id, gamer) : session.AddGamer(id, gamertag, null);
                other.ready = ready;
            }
            link.StartReading(session.incoming);
            return session;
        }

        public static IAsyncResult BeginJoinInvited(IEnumerable<SignedInGamer> localGamers, AsyncCallback callback, object asyncState)
        {
            // Always fails with SessionNotFound in this stub, unlike XNA, which joins the session
            // that the accepted invitation names.
            return Start<NetworkSession>(() => { throw new NetworkSessionJoinException(NetworkSessionJoinError.SessionNotFound); },
                callback, asyncState);
        }

        public static NetworkSession EndJoinInvited(IAsyncResult result) { return End<NetworkSession>(result); }

        #endregion

        #region Gamers

        LocalNetworkGamer AddLocalGamer(byte id, SignedInGamer signedInGamer)
        {
            LocalNetworkGamer gamer = new LocalNetworkGamer(this, id, signedInGamer);
            localGamers.Add(gamer);
            allGamers.Add(gamer);
            toAnnounce.Enqueue(gamer);
            return gamer;
        }

        NetworkGamer AddGamer(byte id, string gamertag, Link link)
        {
            NetworkGamer gamer = new NetworkGamer(this, id, gamertag, new NetworkMachine(this, link));
            allGamers.Add(gamer);
            toAnnounce.Enqueue(gamer);
            return gamer;
        }

        void RemoveGamer(NetworkGamer gamer)
        {
            gamer.HasLeftSession = true;
            allGamers.Remove(gamer);
            if (GamerLeft != null)
                GamerLeft(this, new GamerLeftEventArgs(gamer));
        }

        public NetworkGamer FindGamerById(byte gamerId)
        {
            return allGamers.FirstOrDefault(g => g.Id == gamerId);
        }

        IEnumerable<Link> ClientLinks
        {
            get { return allGamers.Select(g => g.Machine.Link).Where(l => l != null); }
        }

        void Broadcast(byte[] message)
        {
            foreach (Link link in ClientLinks)
                link.Send(message);
        }

        #endregion

        #region Game state

        public void StartGame()
        {
            SetState(NetworkSessionState.Playing);
        }

        /// <summary>Back to the lobby, where every gamer starts not ready.</summary>
        public void EndGame()
        {
            SetState(NetworkSessionState.Lobby);
        }

        void SetState(NetworkSessionState state)
        {
            if (!IsHost)
                throw new InvalidOperationException("Only the host changes the session state.");
            ApplyState(state);
            Broadcast(new byte[] { (byte)Message.State, (byte)state });
        }

        void ApplyState(NetworkSessionState state)
        {
            SessionState = state;
            if (state == NetworkSessionState.Lobby)
                foreach (NetworkGamer gamer in allGamers)
                    gamer.ready = false;
        }

        internal void SendReady(NetworkGamer gamer)
        {
            byte[] message = new byte[] { (byte)Message.Ready, gamer.Id, (byte)(gamer.ready ? 1 : 0) };
            if (IsHost) Broadcast(message);
            else hostLink.Send(message);
        }

        internal void SendData(byte senderId, byte recipientId, byte[] data)
        {
            if (disposed) return;
            byte[] message = Compose(Message.Data, w => { w.Write(senderId); w.Write(recipientId); w.Write(data); });
            if (IsHost) Route(message, senderId, recipientId, data);
            else hostLink.Send(message);
        }

        void Route(byte[] message, byte senderId, byte recipientId, byte[] data)
        {
            foreach (NetworkGamer gamer in allGamers.ToArray())
            {
                if (recipientId != Everyone && recipientId != gamer.Id)
                    continue;
                LocalNetworkGamer local = gamer as LocalNetworkGamer;
                if (local != null) local.Deliver(FindGamerById(senderId), data);
                else gamer.Machine.Link.Send(message);
            }
        }

        static byte[] Compose(Message kind, Action<BinaryWriter> write)
        {
            MemoryStream stream = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(stream);
            writer.Write((byte)kind);
            write(writer);
            return stream.ToArray();
        }

        #endregion

        #region Update

        /// <summary>Handles what arrived since the last call; the events are raised here, on the caller's thread.</summary>
        public void Update()
        {
            while (toAnnounce.Count > 0)
            {
                NetworkGamer gamer = toAnnounce.Dequeue();
                if (GamerJoined != null && !gamer.HasLeftSession)
                    GamerJoined(this, new GamerJoinedEventArgs(gamer));
            }

            KeyValuePair<Link, byte[]> item;
            while (SessionState != NetworkSessionState.Ended && incoming.TryDequeue(out item))
            {
                if (IsHost) HandleAtHost(item.Key, item.Value);
                else HandleAtClient(item.Value);
            }
        }

        NetworkGamer GamerOf(Link link)
        {
            return allGamers.FirstOrDefault(g => g.Machine.Link == link);
        }

        void HandleAtHost(Link link, byte[] message)
        {
            NetworkGamer from = GamerOf(link);
            if (message == null)
            {
                if (from != null)
                {
                    RemoveGamer(from);
                    Broadcast(new byte[] { (byte)Message.Left, from.Id });
                }
                return;
            }

            BinaryReader reader = new BinaryReader(new MemoryStream(message, 1, message.Length - 1));
            switch ((Message)message[0])
            {
                case Message.Query:
                    link.Send(Compose(Message.Info, w =>
                    {
                        w.Write((byte)SessionType);
                        w.Write(Host.Gamertag);
                        w.Write(allGamers.Count);
                        w.Write(Math.Max(0, maxGamers - privateGamerSlots - allGamers.Count));
                        w.Write(SessionState == NetworkSessionState.Lobby || AllowJoinInProgress);
                        SessionProperties.Write(w);
                    }));
                    link.Close();
                    break;

                case Message.Join:
                    string gamertag = reader.ReadString();
                    if (SessionState == NetworkSessionState.Playing && !AllowJoinInProgress)
                        link.Send(new byte[] { (byte)Message.Refuse, (byte)NetworkSessionJoinError.SessionNotJoinable });
                    else if (allGamers.Count >= maxGamers)
                        link.Send(new byte[] { (byte)Message.Refuse, (byte)NetworkSessionJoinError.SessionFull });
                    else
                    {
                        byte[] announce = Compose(Message.Joined, w => { w.Write(nextId); w.Write(gamertag); });
                        Broadcast(announce);
                        NetworkGamer joined = AddGamer(nextId++, gamertag, link);
                        link.Send(Compose(Message.Welcome, w =>
                        {
                            w.Write(maxGamers);
                            SessionProperties.Write(w);
                            w.Write(HostId);
                            w.Write((byte)SessionState);
                            w.Write(joined.Id);
                            w.Write(allGamers.Count);
                            foreach (NetworkGamer gamer in allGamers)
                            {
                                w.Write(gamer.Id);
                                w.Write(gamer.Gamertag);
                                w.Write(gamer.ready);
                            }
                        }));
                        return;
                    }
                    link.Close();
                    break;

                case Message.Ready:
                    if (from != null)
                    {
                        reader.ReadByte();
                        from.ready = reader.ReadBoolean();
                        SendReady(from);
                    }
                    break;

                case Message.Data:
                    byte senderId = reader.ReadByte();
                    byte recipientId = reader.ReadByte();
                    Route(message, senderId, recipientId, reader.ReadBytes(message.Length - 3));
                    break;
            }
        }

        void HandleAtClient(byte[] message)
        {
            if (message == null)
            {
                End(removedByHost ? NetworkSessionEndReason.RemovedByHost : NetworkSessionEndReason.HostEndedSession);
                return;
            }

            BinaryReader reader = new BinaryReader(new MemoryStream(message, 1, message.Length - 1));
            switch ((Message)message[0])
            {
                case Message.Joined:
                    byte id = reader.ReadByte();
                    if (FindGamerById(id) == null)
                        AddGamer(id, reader.ReadString(), null);
                    break;

                case Message.Left:
                    NetworkGamer left = FindGamerById(reader.ReadByte());
                    if (left != null)
                        RemoveGamer(left);
                    break;

                case Message.Ready:
                    NetworkGamer gamer = FindGamerById(reader.ReadByte());
                    if (gamer != null)
                        gamer.ready = reader.ReadBoolean();
                    break;

                case Message.State:
                    ApplyState((NetworkSessionState)reader.ReadByte());
                    break;

                case Message.Data:
                    byte senderId = reader.ReadByte();
                    reader.ReadByte();
                    byte[] data = reader.ReadBytes(message.Length - 3);
                    foreach (LocalNetworkGamer local in localGamers)
                        local.Deliver(FindGamerById(senderId), data);
                    break;

                case Message.Removed:
                    removedByHost = true;
                    break;
            }
        }

        void End(NetworkSessionEndReason reason)
        {
            SessionState = NetworkSessionState.Ended;
            if (SessionEnded != null)
                SessionEnded(this, new NetworkSessionEndedEventArgs(reason));
        }

        #endregion

        /// <summary>Leaves the session; when the host leaves, the others' sessions end.</summary>
        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            if (listener != null)
            {
                listener.Stop();
                foreach (Link link in ClientLinks.ToArray())
                    link.Close();
            }
            if (hostLink != null)
                hostLink.Close();
        }
    }
}
