using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Net;
using Microsoft.Xna.Framework.GamerServices;

namespace BidWhist
{
    /// <summary>
    /// Screen can be used as a player host or server host.
    /// </summary>
    class CreateOrFindSessionScreen : MenuScreen
    {
        NetworkSessionType sessionType;


        public CreateOrFindSessionScreen(NetworkSessionType sessionType)
            : base(GetMenuTitle(sessionType))
        {
            this.sessionType = sessionType;
            // Create our menu entries.
            MenuEntry createSessionMenuEntry = new MenuEntry(Resources.CreateSession);

#if XBOX
            MenuEntry createTournamentMenuEntry = new MenuEntry(Resources.Tournament);
#endif

            MenuEntry findSessionsMenuEntry = new MenuEntry(Resources.FindSessions);

            MenuEntry backMenuEntry = new MenuEntry(Resources.Back);

            createSessionMenuEntry.Selected += CreateSessionMenuEntrySelected;

#if XBOX
            createTournamentMenuEntry.Selected += new EventHandler<PlayerIndexEventArgs>(TournamentMenuEntrySelected);
#endif

            findSessionsMenuEntry.Selected += FindSessionsMenuEntrySelected;
            backMenuEntry.Selected +=  OnCancel;
            
            // Add entries to the menu.
            MenuEntries.Add(createSessionMenuEntry);

#if XBOX
            MenuEntries.Add(createTournamentMenuEntry);
#endif
            
            MenuEntries.Add(findSessionsMenuEntry);
            MenuEntries.Add(backMenuEntry);
        }

        static string GetMenuTitle(NetworkSessionType sessionType)
        {

            switch (sessionType)
            {
                case NetworkSessionType.PlayerMatch:
                    return Resources.PlayerMatch;
                case NetworkSessionType.SystemLink:
                    return Resources.SystemLink;
                default:
                    throw new NotSupportedException();

            }
        }
        #region Handle Input

        protected override void OnCancel(PlayerIndex playerIndex)
        {
            ScreenManager.ReturnToMainMenu(null);
        }
        #endregion
        #region Create


        void CreateSessionMenuEntrySelected(object sender, PlayerIndexEventArgs e)
        {         
            try
            {
                IEnumerable<SignedInGamer> gamers = NetworkSessionComponent.ChooseGamers(sessionType, ControllingPlayer.Value);

                // Start creating a new network session.
                NetworkSessionProperties sessionProperties = DefineSessionSearchProp();
                IAsyncResult asyncResult = NetworkSession.BeginCreate(sessionType, gamers, NetworkSessionComponent.MaxGamers, 0, sessionProperties, null, null);

                NetworkBusyScreen busyScreen = new NetworkBusyScreen(asyncResult);
                ScreenManager.AddScreen(busyScreen, ControllingPlayer);

                busyScreen.OperationCompleted += CreateSessionOperationCompleted;
            }

            catch (Exception exception)
            {
                
                // Display an error message.
                NetworkErrorScreen errorScreen = new NetworkErrorScreen(exception);
                ScreenManager.AddScreen(errorScreen, ControllingPlayer);
            }
        }

        void CreateSessionOperationCompleted(object sender, OperationCompletedEventArgs e)
        {
            try
            {
                // End creating the new network session.
                NetworkSession newSession = NetworkSession.EndCreate(e.AsyncResult);
                newSession.AllowHostMigration = true;
                NetworkSessionComponent.Create(ScreenManager, newSession);

                // Proceed to the lobby screen.
                LoadingScreen.Load(ScreenManager, false,
                                   ControllingPlayer,
                                   new LobbyBackgroundScreen(),
                                   new LobbyScreen(newSession));

            }
            catch (Exception exception)
            {
                // Display an error message.
                NetworkErrorScreen errorScreen = new NetworkErrorScreen(exception);
                ScreenManager.AddScreen(errorScreen, ControllingPlayer);
            }
        }
        #endregion

        #region Find


        void FindSessionsMenuEntrySelected(object sender, PlayerIndexEventArgs e)
        {
            try
            {
                // Start searching for the list of network sessions.
                IEnumerable<SignedInGamer> gamers = NetworkSessionComponent.ChooseGamers(sessionType, ControllingPlayer.Value);

                NetworkSessionProperties sessionProperties = DefineSessionSearchProp();
                IAsyncResult asyncResult = NetworkSession.BeginFind(sessionType, gamers, sessionProperties, null, null);

                // Proceed to the search screen.
                NetworkBusyScreen busyScreen = new NetworkBusyScreen(asyncResult);
                ScreenManager.AddScreen(busyScreen, ControllingPlayer);
                busyScreen.OperationCompleted += FindSessionsOperationCompleted;
            }
            catch (Exception exception)
            {
                // Display an error message.
                NetworkErrorScreen errorScreen = new NetworkErrorScreen(exception);
                ScreenManager.AddScreen(errorScreen, ControllingPlayer);
            }
        }


        void FindSessionsOperationCompleted(object sender, OperationCompletedEventArgs e)
        {
            GameScreen nextScreen;
            try
            {
                // End the search for a network session.
                AvailableNetworkSessionCollection availableSessions;
                availableSessions = NetworkSession.EndFind(e.AsyncResult);

                // Whether or not we found any sessions, proceed to the
                // join screen which will display the results.
                if (availableSessions.Count == 0)
                {
                    availableSessions.Dispose();
                    nextScreen = new MessageBoxScreen(Resources.NoSessionsFound, false);
                }
                else
                {
                    nextScreen = new JoinSessionScreen(availableSessions);
                }
            }
            catch (Exception exception)
            {
                // Display an error message.
                nextScreen = new NetworkErrorScreen(exception);
            }


            ScreenManager.AddScreen(nextScreen, ControllingPlayer);
        }
        #endregion

        /// <summary>
        /// Event handler for when the Tournament menu entry is selected.
        /// </summary>
        void TournamentMenuEntrySelected(object sender, PlayerIndexEventArgs e)
        {
            LoadingScreen.Load(ScreenManager, false,
                               ControllingPlayer,
                               new LobbyBackgroundScreen(),
                               new CreateFindTournamentScreen(sessionType));
        }

        NetworkSessionProperties DefineSessionSearchProp()
        {
            NetworkSessionProperties sessionProperties = new NetworkSessionProperties();
            sessionProperties[(int)SessionProp.GameMode] = 0; // looking for non tournament sessions - this is for back compatibility

            return sessionProperties;
        }
    }
}
