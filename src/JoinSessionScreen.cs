/*
 * Fills a menu with one entry per session that a search found, plus a Back entry. Picking a
 * session starts an asynchronous join and pushes a NetworkBusyScreen that waits on it. When that
 * screen reports completion, the join is finished, the session component is created and the lobby
 * screens are loaded. The found-session collection is disposed after a successful join or on
 * cancel. A failure in either step shows a NetworkErrorScreen over this menu instead.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Net;

namespace BidWhist
{
    /// <summary>
    /// Lists the sessions a search found, one AvailableSessionMenuEntry each; selecting one joins
    /// it and goes on to the lobby.
    /// </summary>
    sealed class JoinSessionScreen : MenuScreen
    {
        /// <summary>
        /// Kept so it can be disposed when this screen is left, whether by joining or by backing
        /// out.
        /// </summary>
        private AvailableNetworkSessionCollection availableSessions;

        public JoinSessionScreen(AvailableNetworkSessionCollection availableSessions)
            : base(Resources.JoinSession)
        {
            this.availableSessions = availableSessions;

            foreach (AvailableNetworkSession availableSession in availableSessions)
            {
                MenuEntry menuEntry = new AvailableSessionMenuEntry(availableSession);
                menuEntry.Selected += AvailableSessionMenuEntrySelected;
                MenuEntries.Add(menuEntry);
            }

            MenuEntry backMenuEntry = new MenuEntry(Resources.Back);
            backMenuEntry.Selected += OnCancel;
            MenuEntries.Add(backMenuEntry);
        }

        void AvailableSessionMenuEntrySelected(object sender, PlayerIndexEventArgs e)
        {
            try
            {
                AvailableNetworkSession availableSession = ((AvailableSessionMenuEntry)sender).AvailableSession;
                // No callback is given: completion comes back through the busy screen's
                // OperationCompleted event, where EndJoin is called.
                IAsyncResult asyncResult = NetworkSession.BeginJoin(availableSession, null, null);

                NetworkBusyScreen busyScreen = new NetworkBusyScreen(asyncResult);
                busyScreen.OperationCompleted += JoinSessionOperationCompleted;
                ScreenManager.AddScreen(busyScreen, ControllingPlayer);
            }
            catch (Exception exception)
            {
                // This menu stays open beneath the error screen, so the player can pick again.
                ScreenManager.AddScreen(new NetworkErrorScreen(exception), ControllingPlayer);
            }
        }

        void JoinSessionOperationCompleted(object sender, OperationCompletedEventArgs e)
        {
            try
            {
                // EndJoin rethrows a failed join here, so a refused or vanished session ends in
                // the catch below.
                NetworkSession networkSession = NetworkSession.EndJoin(e.AsyncResult);
                NetworkSessionComponent.Create(ScreenManager, networkSession);
                // Disposed only once the join has succeeded; after a failure the list is still
                // needed for another try.
                availableSessions.Dispose();

                LoadingScreen.Load(ScreenManager, false, ControllingPlayer,
                                   new LobbyBackgroundScreen(),
                                   new LobbyScreen(networkSession));
            }
            catch (Exception exception)
            {
                ScreenManager.AddScreen(new NetworkErrorScreen(exception), ControllingPlayer);
            }
        }

        protected override void OnCancel(PlayerIndex playerIndex)
        {
            availableSessions.Dispose();
            base.OnCancel(playerIndex);
        }
    }
}
