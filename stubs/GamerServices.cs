// Stand-in for XNA's Microsoft.Xna.Framework.GamerServices, the sign-in service and Guide that
// MonoGame lacks. One profile is signed in at PlayerIndex.One; its gamertag is the setting
// BIDWHIST_GAMERTAG, else the user's name; it is on LIVE unless BIDWHIST_LIVE is 0. Nothing is
// bought here, so Guide.IsTrialMode stays true unless a test calls Guide.SimulateTrialMode.
// Begin* calls finish in GamerServicesComponent.Update, on the game thread.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace Microsoft.Xna.Framework.GamerServices
{
    public class GamerServicesComponent : GameComponent
    {
        static readonly List<AsyncOperation> pending = new List<AsyncOperation>();

        public GamerServicesComponent(Game game) : base(game) { }

        internal static IAsyncResult Queue(Func<object> work, AsyncCallback callback, object state)
        {
            AsyncOperation op = new AsyncOperation(work, callback, state);
            lock (pending) pending.Add(op);
            return op;
        }

        public override void Update(GameTime gameTime)
        {
            AsyncOperation[] ready;
            lock (pending) { ready = pending.ToArray(); pending.Clear(); }
            foreach (AsyncOperation op in ready)
                op.Complete();
            base.Update(gameTime);
        }
    }

    /// <summary>An operation run later on the game thread; End* rethrows its failure.</summary>
    sealed class AsyncOperation : IAsyncResult
    {
        readonly Func<object> work;
        readonly AsyncCallback callback;
        object result;
        Exception error;

        public AsyncOperation(Func<object> work, AsyncCallback callback, object state)
        {
            this.work = work;
            this.callback = callback;
            AsyncState = state;
        }

        public object AsyncState { get; private set; }
        public System.Threading.WaitHandle AsyncWaitHandle { get { return null; } }
        public bool CompletedSynchronously { get { return false; } }
        public bool IsCompleted { get; private set; }

        public void Complete()
        {
            try { result = work(); }
            catch (Exception e) { error = e; }
            IsCompleted = true;
            if (callback != null)
                callback(this);
        }

        public static T End<T>(IAsyncResult asyncResult)
        {
            AsyncOperation op = (AsyncOperation)asyncResult;
            if (op.error != null)
                throw op.error;
            return (T)op.result;
        }
    }

    public abstract class Gamer
    {
        static readonly SignedInGamerCollection signedInGamers = new SignedInGamerCollection();

        protected Gamer(string gamertag) { Gamertag = gamertag; }

        public string Gamertag { get; private set; }
        public object Tag { get; set; }
        public static SignedInGamerCollection SignedInGamers { get { return signedInGamers; } }

        public IAsyncResult BeginGetProfile(AsyncCallback callback, object state)
        {
            return GamerServicesComponent.Queue(() => new GamerProfile(), callback, state);
        }

        public GamerProfile EndGetProfile(IAsyncResult result)
        {
            return AsyncOperation.End<GamerProfile>(result);
        }
    }

    public sealed class SignedInGamer : Gamer
    {
        internal SignedInGamer(string gamertag, PlayerIndex playerIndex) : base(gamertag)
        {
            PlayerIndex = playerIndex;
            Privileges = new GamerPrivileges();
        }

        public PlayerIndex PlayerIndex { get; private set; }
        /// <summary>The setting BIDWHIST_LIVE=0 keeps the profile off LIVE, as an offline profile.</summary>
        public bool IsSignedInToLive { get { return Environment.GetEnvironmentVariable("BIDWHIST_LIVE") != "0"; } }
        public bool IsGuest { get { return false; } }
        public GamerPrivileges Privileges { get; private set; }
    }

    public sealed class GamerPrivileges
    {
        public bool AllowOnlineSessions { get { return true; } }
        public bool AllowPurchaseContent { get { return true; } }
    }

    public sealed class SignedInGamerCollection : IEnumerable<SignedInGamer>
    {
        readonly SignedInGamer profile = new SignedInGamer(
            Environment.GetEnvironmentVariable("BIDWHIST_GAMERTAG") ?? Environment.UserName, PlayerIndex.One);

        public SignedInGamer this[PlayerIndex index]
        {
            get { return index == profile.PlayerIndex ? profile : null; }
        }

        public IEnumerator<SignedInGamer> GetEnumerator() { yield return profile; }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class GamerCollection<T> : IEnumerable<T> where T : Gamer
    {
        readonly IList<T> gamers;

        internal GamerCollection(IList<T> gamers) { this.gamers = gamers; }

        public int Count { get { return gamers.Count; } }
        public T this[int index] { get { return gamers[index]; } }
        public IEnumerator<T> GetEnumerator() { return gamers.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public sealed class GamerProfile
    {
        /// <summary>The blank picture: a white 1x1 PNG.</summary>
        public Stream GetGamerPicture()
        {
            return new MemoryStream(Convert.FromBase64String(
                "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAAAAAA6fptVAAAACklEQVR4nGP4DwABAQEAsTj2FAAAAABJRU5ErkJggg=="));
        }
    }

    public enum MessageBoxIcon { Warning }

    public static class Guide
    {
        static bool isTrialMode = true;
        static int visibleCount;

        public static bool IsVisible { get { return visibleCount > 0; } }
        public static bool IsTrialMode { get { return isTrialMode; } }

        /// <summary>As in XNA, for tests only: no start, setting or stand-in calls it.</summary>
        public static bool SimulateTrialMode { set { isTrialMode = value; } }

        /// <summary>The profile at PlayerIndex.One is always signed in, so there is nobody else to sign in.</summary>
        public static void ShowSignIn(int paneCount, bool onlineOnly) { }

        /// <summary>The marketplace sells nothing here: the game stays in trial mode.</summary>
        public static void ShowMarketplace(PlayerIndex player) { }

        /// <summary>No system UI can be shown: the box is dismissed, as by the B button.</summary>
        public static IAsyncResult BeginShowMessageBox(PlayerIndex player, string title, string text,
            IEnumerable<string> buttons, int focusButton, MessageBoxIcon icon, AsyncCallback callback, object state)
        {
            visibleCount++;
            return GamerServicesComponent.Queue(() => { visibleCount--; return (int?)null; }, callback, state);
        }

        public static int? EndShowMessageBox(IAsyncResult result)
        {
            return AsyncOperation.End<int?>(result);
        }
    }

    public class GamerPrivilegeException : Exception
    {
        public GamerPrivilegeException() : base("The gamer lacks the privilege for this operation.") { }
    }

    public class NetworkException : Exception
    {
        public NetworkException(string message) : base(message) { }
        public NetworkException(string message, Exception inner) : base(message, inner) { }
    }

    public class NetworkNotAvailableException : NetworkException
    {
        public NetworkNotAvailableException(string message, Exception inner) : base(message, inner) { }
    }
}
