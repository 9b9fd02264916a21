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
    sealed class CreateFindTournamentScreen : MenuScreen
    {
        const float TourBttnWidth = 380;
        const float DistBetweenColumns = 400;
        NetworkSessionType sessionType;


        public CreateFindTournamentScreen(NetworkSessionType sessionType) : base(Resources.Tournaments)
        {
            this.sessionType = sessionType;

            // Create our menu entries.
            MenuEntry createGenericEntry = new MenuEntry(Resources.CreateGenericTour);
            // Each button is 380 wide with columns 400 apart, which leaves a 20 gap between the
            // two columns.
            createGenericEntry.Width = TourBttnWidth;
            createGenericEntry.Selected += CreateGenericMenuEntrySelected;
            menuEntries.Add(createGenericEntry);

            MenuEntry createExclusiveEntry = new MenuEntry(Resources.CreateExclusiveTour);
            createExclusiveEntry.Width = TourBttnWidth;
            createExclusiveEntry.Selected += CreateExclusiveMenuEntrySelected;
            menuEntries.Add(createExclusiveEntry);

            MenuEntry findTourEntry = new MenuEntry(Resources.FindTournaments);
            findTourEntry.Width = TourBttnWidth;
            findTourEntry.Selected += FindMenuEntrySelected;
            menuEntries.Add(findTourEntry);

            // Create our menu entries.
            MenuEntry backMenuEntry = new MenuEntry(Resources.Back);           
            // Back and the cancel input both go through OnCancel, so they return to the same
            // create/find session screen.
            backMenuEntry.Selected += BackMenuEntrySelected; // event handler depends on menu entry
            MenuEntries.Add(backMenuEntry);
        }
        #region Handle Input

        protected override void OnCancel(PlayerIndex playerIndex)
        {
            ScreenManager.ReturnToCreateFindSession(sessionType, null);
        }
        #endregion
        #region Create


        void CreateGenericMenuEntrySelected(object sender, PlayerIndexEventArgs e)
        {
            CreateTournament(sender, SessionTournamentType.Generic);
        }

        void CreateExclusiveMenuEntrySelected(object sender, PlayerIndexEventArgs e)
        {
            CreateTournament(sender, SessionTournamentType.Exclusive);
        }

        void CreateTournament(object sender, SessionTournamentType tourType)
        {
            // This only opens the tournament setup screen. No network session is created from this
            // screen.
            LoadingScreen.Load(ScreenManager, false,
                               ControllingPlayer,
                               new LobbyBackgroundScreen(),
                               new TournamentScreen(sessionType, tourType, 4));
        }
        #endregion

        #region Find


        /// <summary>
        /// Tournaments are lounge-level sessions, because rooms are used to maintain teams within the tournament.
        /// </summary>
        void FindMenuEntrySelected(object sender, PlayerIndexEventArgs e)
        {
            try
            {
                IEnumerable<SignedInGamer> gamers = NetworkSessionComponent.ChooseGamers(sessionType, ControllingPlayer.Value);

                // The search uses the tournament lobby properties, so plain sessions created with
                // TourType 0 are not listed.
                NetworkSessionProperties sessionProperties = TournamentScreen.DefineLobbySessionProp(null);
                IAsyncResult asyncResult = NetworkSession.BeginFind(sessionType, gamers, sessionProperties, null, null);

                NetworkBusyScreen busyScreen = new NetworkBusyScreen(asyncResult);
                ScreenManager.AddScreen(busyScreen, ControllingPlayer);

                // ChooseGamers or BeginFind may throw; the catch shows an error and no busy screen
                // is added.
                busyScreen.OperationCompleted += FindSessionsOperationCompleted;
            }
            catch (Exception exception)
            {
                NetworkErrorScreen errorScreen = new NetworkErrorScreen(exception);
                ScreenManager.AddScreen(errorScreen, ControllingPlayer);
            }
        }


        void FindSessionsOperationCompleted(object sender, OperationCompletedEventArgs e)
        {
            GameScreen nextScreen;
            try
            {
                AvailableNetworkSessionCollection availableSessions;
                availableSessions = NetworkSession.EndFind(e.AsyncResult);

                if (availableSessions.Count == 0)
                {
                    // Only an empty result is disposed here. A non-empty one is handed to
                    // JoinTournamentScreen.
                    availableSessions.Dispose();
                    nextScreen = new MessageBoxScreen(Resources.NoSessionsFound, false);
                }
                else nextScreen = new JoinTournamentScreen(sessionType, availableSessions);
            }
            catch (Exception exception) { nextScreen = new NetworkErrorScreen(exception); }

            ScreenManager.AddScreen(nextScreen, ControllingPlayer);
        }
        #endregion End Find

        /// <summary>
        /// Updates the locations of the menu entries.
        /// </summary>
        protected override void UpdateMenuEntryLocations()
        {
            // Make the menu slide into place during transitions, using a
            // power curve to make things look more interesting (this makes
            // the movement slow down as it nears the end).
            float transitionOffset = (float)Math.Pow(TransitionPosition, 2);

            // With TransitionPosition 0.5 the offset is 0.25, giving -64 while transitioning on
            // and +128 while transitioning off.
            if (ScreenState == ScreenState.TransitionOn)
                transitionOffset *= -256;
            else transitionOffset *= 512;

            float distBetweenCols = DistBetweenColumns;
            int maxCols = 2;

            // Start at Y = 150; each X value is generated per entry.
            Vector2 position = new Vector2(Resolution.VirtWidthOver2 - distBetweenCols / 2 + transitionOffset, 150);

            // The last two entries, find and back, are placed centered below the grid. Every entry
            // before them goes into the two-column grid.
            int last = menuEntries.Count - 2;
            int crtCol = 0;
            float vertDist = 52;
            for (int i = 0; i < last; i++)
            {
                MenuEntry menuEntry = menuEntries[i];
                // With two grid entries, entry 0 sits at center-200, entry 1 at center+200, and
                // both are at Y 150. The wrap after entry 1 moves Y to 202.
                menuEntry.Position = position;

                // top row items are all the same height and vertical dist between them is vertDist
                // distance between left and right items is such that total width between both will fit screen == 800
                // we need to move half of the width between cols up and other half down to center the whole thing vertically
                // for right item
                if (crtCol + 1 < maxCols) { crtCol++; position.X += distBetweenCols; }

                // for left item
                else { crtCol = 0; position.X -= (maxCols - 1) * distBetweenCols; position.Y += vertDist; }
            }

            // find tournaments
            position.X = Resolution.VirtWidthOver2 + transitionOffset;
            // Y has advanced only if the last grid row was full. With an odd number of grid
            // entries, find would share the row of the last one.
            MenuEntry menuEntry1 = menuEntries[last];
            menuEntry1.Position = position;

            // move down for next entry
            position.Y += vertDist;
            menuEntry1 = menuEntries[last + 1];
            menuEntry1.Position = position;
        }
        void BackMenuEntrySelected(object sender, PlayerIndexEventArgs e)
        {
            OnCancel(e.PlayerIndex);
        }
    }
}
