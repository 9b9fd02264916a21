using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Net;
using System.IO;
using System.Diagnostics;
using Microsoft.Xna.Framework.GamerServices;
using System.Net.NetworkInformation;
using Microsoft.Xna.Framework.Input;

namespace BidWhist
{
    /// <summary>
    /// This component wraps a NetworkSession object, and simplifies common
    /// multiplayer game programming tasks as much as possible.
    /// </summary>
    class NetworkSessionComponent : GameComponent
    {
        // Allowed gamer counts.
        public const int MaxGamers = 4;
        /// <summary>
        /// With a limit of 1, ChooseGamers returns only the triggering player; the loop below
        /// breaks on its first pass.
        /// </summary>
        public const int MaxLocalGamers = 1;

        // The screen manager provides our interface with GamerServices.
        ScreenManager screenManager;

        // NetworkSessionComponent wraps a NetworkSession.
        Microsoft.Xna.Framework.Net.NetworkSession networkSession;

        // Optional UI component used to display messages, for
        // instance when new people join the session.
        IMessageDisplay messageDisplay;

        // Whether to show a message when players join or leave.
        bool notifyWhenPlayersJoinOrLeave;

        // Stores the reason why the current game session ended.
        string sessionEndMessage;

        #region Constructor

        /// <summary>
        /// Constructs a new NetworkSessionComponent, and hooks up
        /// events so it will be able to respond to signals from
        /// the underlying NetworkSession object.
        /// </summary>
        private NetworkSessionComponent(ScreenManager screenManager,
            Microsoft.Xna.Framework.Net.NetworkSession networkSession)
            : base(screenManager.Game)
        {
            this.screenManager = screenManager;
            this.networkSession = networkSession;

            // Register for gamer join and leave events.
            networkSession.GamerJoined += GamerJoined;
            // Handlers stay attached for the session's lifetime; the session is disposed together
            // with this component.
            networkSession.GamerLeft += GamerLeft;

            // Register for the session end event.
            networkSession.SessionEnded += NetworkSessionEnded;
        }

        /// <summary>
        /// Constructs a new NetworkSessionComponent, and adds it
        /// to the ScreenManager services and components collections.
        /// </summary>
        public static void Create(ScreenManager screenManager,
            Microsoft.Xna.Framework.Net.NetworkSession networkSession)
        {
            // GameServiceContainer.AddService throws if a NetworkSession service already exists,
            // so any previous component must be disposed first, as InviteAccepted does.
            Game game = screenManager.Game;

            // Register the NetworkSession object as a service, so other
            // system entities such as NetworkGameComponent can retrieve it.
            game.Services.AddService(typeof(NetworkSession), networkSession);

            // Make sure the NetworkSessionComponent will be updated to do
            // background message processing.
            NetworkSessionComponent component;

            component = new NetworkSessionComponent(screenManager, networkSession);

            // Finally, add this to the ScreenManager component collection.
            game.Components.Add(component);
        }



        #endregion

        #region Initialization

        /// <summary>
        /// Initializing the game component gets a reference to the
        /// only IMessageDisplay service.
        /// </summary>
        public override void Initialize()
        {
            base.Initialize();

            // The display is optional; without it join and leave messages are never shown.
            messageDisplay = (IMessageDisplay)
                Game.Services.GetService(typeof(IMessageDisplay));

            if (messageDisplay != null)
            {
                notifyWhenPlayersJoinOrLeave = true;
            }
        }

        #endregion

        #region Cleanup

        /// <summary>
        /// Cleans up the networking session.
        /// </summary>
        protected override void Dispose(Boolean disposing)
        {
            if (disposing)
            {
                // Removing itself stops further Update calls and keeps FindSessionComponent from
                // returning a disposed component.
                Game.Components.Remove(this);
                Game.Services.RemoveService(typeof(NetworkSession));

                if (networkSession != null)
                {
                    networkSession.Dispose();
                    // Nulling makes a second Dispose skip the session, and makes Update return
                    // early.
                    networkSession = null;
                }
            }

            base.Dispose(disposing);
        }

        #endregion

        #region Update

        /// <summary>
        /// Pumps the underlying NetworkSession, processes incoming
        /// network packets, and sends any local commands that the
        /// user interface code has queued up.
        /// </summary>
        public override void Update(GameTime gameTime)
        {
            // If the network session has not yet been established, or became invalid, we can stop here.
            if (networkSession == null)
            {
                return;
            }

            // As long as the network session is ongoing, we want to update it to allow
            // it to process incoming and outgoing data. This may also cause the underlying
            // session to change; if this happens, we simply continue the loop until we get
            // to a state where we can continue.
            try
            {
                // Update can raise GamerJoined, GamerLeft and SessionEnded synchronously, so
                // sessionEndMessage may be set before the check below.
                networkSession.Update();

                // This network session probably ended. Make sure the network session object is still available.
                if (networkSession.SessionState == NetworkSessionState.Ended)
                {
                    // LeaveSession disposes this component, so nothing after it may touch
                    // networkSession.
                    LeaveSession();
                }
            }
            catch (Exception e)
            {
                Debug.WriteLine("NetworkSession.Update threw " + e);

                // Update some text and leave the session.

                sessionEndMessage = Resources.ErrorNetwork;
                LeaveSession();
            }
        }

        #endregion

        #region Event Handlers

        /// <summary>
        /// Event handler notifies us when a new gamer has joined the session.
        /// </summary>
        void GamerJoined(object sender, GamerJoinedEventArgs e)
        {
            if (notifyWhenPlayersJoinOrLeave)
            {
                messageDisplay.ShowMessage(Resources.MessageGamerJoined, e.Gamer.Gamertag);
            }
        }


        /// <summary>
        /// Event handler notifies us when a gamer has left the session.
        /// </summary>
        void GamerLeft(object sender, GamerLeftEventArgs e)
        {
            if (notifyWhenPlayersJoinOrLeave)
            {
                messageDisplay.ShowMessage(Resources.MessageGamerLeft, e.Gamer.Gamertag);
            }
        }

        /// <summary>
        /// Event handler notifies us when the network session has ended.
        /// </summary>
        void NetworkSessionEnded(object sender, NetworkSessionEndedEventArgs e)
        {
            // Figure out why the session ended.
            switch (e.EndReason)
            {
                case NetworkSessionEndReason.ClientSignedOut:
                    // Signing out is user-initiated, so no message box is shown afterwards.
                    sessionEndMessage = null;
                    break;

                case NetworkSessionEndReason.HostEndedSession:
                    sessionEndMessage = Resources.ErrorHostEndedSession;
                    break;

                case NetworkSessionEndReason.RemovedByHost:
                    sessionEndMessage = Resources.ErrorRemovedByHost;
                    break;

                default:
                    sessionEndMessage = Resources.ErrorDisconnected;
                    break;
            }

            // Stops join and leave notices for gamers dropped while the session tears down.
            notifyWhenPlayersJoinOrLeave = false;
        }

        #endregion

        #region Lobby Helper Methods
        
        /// <summary>
        /// Joins the current session if an invite was accepted.
        /// </summary>
        public static void InviteAccepted(ScreenManager screenManager,
            InviteAcceptedEventArgs e)
        {
            // Only one session component may exist; disposing the old one also removes its
            // NetworkSession service so Create can register the new one.
            NetworkSessionComponent oldComponent = FindSessionComponent(screenManager.Game);
            if (oldComponent != null)
            {
                oldComponent.Dispose();
            }

            try
            {
                // Find out who asked for this invite.
                PlayerIndex playerIndex = e.Gamer.PlayerIndex;

                // Choose which local players will take part in the session.
                IEnumerable<SignedInGamer> gamers = NetworkSessionComponent.ChooseGamers(NetworkSessionType.PlayerMatch, playerIndex);

                // Join the network session we were just invited to.
                IAsyncResult asyncResult = NetworkSession.BeginJoinInvited(gamers, null, null);
                // The busy screen polls the async result and raises OperationCompleted once it
                // finishes.
                NetworkBusyScreen busyScreen = new NetworkBusyScreen(asyncResult);
                busyScreen.OperationCompleted += JoinInvitedOperationCompleted;

                // Switch to the busy screen (loadingscreen)
                LoadingScreen.Load(screenManager, false, e.Gamer.PlayerIndex,
                                   new MultiplayerBackgroundScreen(),
                                   busyScreen);
            }
            catch (Exception error)
            {
                NetworkErrorScreen errorScreen = new NetworkErrorScreen(error);
                screenManager.ReturnToMainMenu(errorScreen);
            }
        }

        /// <summary>
        /// Event handler for NetworkBusyScreen.OperationCompleted.
        /// </summary>
        static void JoinInvitedOperationCompleted(object sender, OperationCompletedEventArgs e)
        {
            // The sender is the busy screen, whose ScreenManager was set when it was added.
            ScreenManager screenManager = ((GameScreen)sender).ScreenManager;

            try
            {
                // Complete the attempt to join the network session.
                Microsoft.Xna.Framework.Net.NetworkSession networkSession = NetworkSession.EndJoinInvited(e.AsyncResult);

                // Register the NetworkSession object as a service, so other
                // system entities such as NetworkGameComponent can retrieve it.
                NetworkSessionComponent.Create(screenManager, networkSession);

                // Switch to the lobby screen.
                LoadingScreen.Load(screenManager, false, ((GameScreen)sender).ControllingPlayer,
                                   new LobbyBackgroundScreen(),
                                   new LobbyScreen(networkSession));
            }
            catch (Exception error)
            {
                NetworkErrorScreen errorScreen = new NetworkErrorScreen(error);
                screenManager.ReturnToMainMenu(errorScreen);
            }
        }

        public static bool IsOnlineSessionType(NetworkSessionType sessionType)
        {
            switch (sessionType)
            {
                case NetworkSessionType.SystemLink:
                case NetworkSessionType.Local:
                    return false;
                case NetworkSessionType.PlayerMatch:
                case NetworkSessionType.Ranked:
                    return true;
                default:
                    // Any session type not listed is rejected rather than guessed.
                    throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Helper chooses which local players will take part in a network session.
        /// We start by always choosing the player who triggered the original
        /// command, then pick up to three other local players to add to the session.
        /// </summary>
        public static IEnumerable<SignedInGamer> ChooseGamers(NetworkSessionType sessionType, PlayerIndex playerIndex)
        {
            // Always start with the player who pressed the key.
            List<SignedInGamer> gamers = new List<SignedInGamer>();

            // The triggering player must be signed in; otherwise nobody can join.
            SignedInGamer guest = Gamer.SignedInGamers[playerIndex];
            if (guest == null)
                throw new GamerPrivilegeException();

            gamers.Add(guest);

            // Look for other signed in gamers who can also join this session.
            foreach (SignedInGamer gamer in Gamer.SignedInGamers)
            {
                if (gamers.Count >= MaxLocalGamers)
                {
                    break;
                }

                if (gamer == guest)
                {
                    continue;
                }

                if (IsOnlineSessionType(sessionType))
                {
                    if (!gamer.IsSignedInToLive)
                    {
                        continue;
                    }

                    if (!gamer.Privileges.AllowOnlineSessions)
                    {
                        continue;
                    }
                }

                // Yup, this user can join the session!
                // If this gamer is not a guest, we want to insert him before a guest of the host.
                if (!gamer.IsGuest && guest.IsGuest && gamers[0] == guest)
                    gamers.Insert(0, gamer);
                else
                    gamers.Add(gamer);
            }

            return gamers;
        }

        /// <summary>
        /// To leave a session simply calls NetworkSessionComponent.Dispose.
        /// </summary>
        public static bool LeaveSession(ScreenManager screenManager, EventHandler onLeaving,
            PlayerIndex playerIndex, bool askConfirm)
        {
            // Returns false when no session is active, so the caller can handle that case itself.
            NetworkSessionComponent self = FindSessionComponent(screenManager.Game);
            if (self != null)
            {
                if (askConfirm)
                {
                    MessageBoxScreen confirmScreen = new MessageBoxScreen(Resources.ConfirmLeaveSession);
                    confirmScreen.Accepted += delegate(object sender, PlayerIndexEventArgs e)
                    {
                        // onLeaving runs before disposal, with the component as sender and null
                        // event args.
                        if (onLeaving != null)
                            onLeaving(self, null);
                        self.LeaveSession();
                    };
                    // Without confirmation nothing happens; leaving only runs in the Accepted
                    // handler.
                    screenManager.AddScreen(confirmScreen, playerIndex);
                }
                else
                {
                    self.LeaveSession();
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Helper used when leaving a network session. This restarts what we were
        /// doing before we touched live multiplayer, either a tournament or the
        /// host/join GUI.
        /// </summary>
        private void LeaveSession()
        {
            // Read before Dispose, which sets networkSession to null.
            NetworkSessionType sessionType = networkSession.SessionType;	// Preserve the network type.
            // Dispose will leave the session.
            Dispose();

            // Explain why we are now back in the menu.
            
            MessageBoxScreen messageBox;
            // A null or empty reason shows no message box.
            if (!String.IsNullOrEmpty(sessionEndMessage))
            {
                messageBox = new MessageBoxScreen(sessionEndMessage, false);
            }
            else
                messageBox = null;

            // Do we relaunch the host/join GUI screen or the Main menu?
            if (!screenManager.ReturnToCreateFindSession(sessionType, messageBox))
                screenManager.ReturnToMainMenu(messageBox);
        }


        // Helper returning our NetworkSessionComponent if it exists, otherwise null.
        static NetworkSessionComponent FindSessionComponent(Game game)
        {
            return game.Components.OfType<NetworkSessionComponent>().FirstOrDefault();
        }


        #endregion
    }
}
