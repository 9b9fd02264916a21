using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Net;


namespace BidWhist
{
    //======================================================================
    /// <summary>
    /// The join search screen lets the user see a progressively updated
    /// list of available network sessions, which can be joined.
    /// </summary>
    class JoinTournamentScreen : MenuScreen
    {
        /// <summary>
        /// At most this many sessions are listed, and the Back entry comes on top of them.
        /// </summary>
        private const int MaxSearchResults = 24; 
        
        /// <summary>
        /// With 23 or 24 sessions, the grid starts one line higher to make room.
        /// </summary>
        private const int NumEntriesNormal = 22;
        
        NetworkSessionType sessionType;
        AvailableNetworkSessionCollection availableTournaments;

        //------------------------------------------------------------------
        public JoinTournamentScreen(NetworkSessionType sessionType, AvailableNetworkSessionCollection availableTournaments) : base(Resources.JoinTournament)
        {
            this.sessionType = sessionType;
            // This screen now owns the collection. It is disposed and set to null on join or on
            // cancel, so it is disposed only once.
            this.availableTournaments = availableTournaments; // release it at the end of this class

            titleLocationY = 40;

            foreach (AvailableNetworkSession session in availableTournaments)
            {
                MenuEntry entry = new JoinTournamentMenuEntry(session);

                entry.Selected += AvailableTournamentMenuEntrySelected;
                MenuEntries.Add(entry);

                // Only session entries exist at this point, so the count equals the number of
                // sessions added.
                if (MenuEntries.Count >= MaxSearchResults)
                    break;
            }

            MenuEntry backMenuEntry = new MenuEntry(Resources.Back);

            backMenuEntry.Selected += BackMenuEntrySelected;

            MenuEntries.Add(backMenuEntry);
        }

        //------------------------------------------------------------------
        /// <summary>
        /// Event handler for when the user selects a tournament entry.
        /// </summary>
        void AvailableTournamentMenuEntrySelected(object sender, PlayerIndexEventArgs e)
        {
            // Only session entries use this handler, so the cast holds.
            JoinTournamentMenuEntry entry = (JoinTournamentMenuEntry)sender;

            // Currently selecting session entry; try and join it
            AvailableNetworkSession tournamentSession = entry.TournamentSession;

            // Go to the lobby screen
            LoadingScreen.Load(ScreenManager, false, ControllingPlayer,
                               new GameScreen[] { new LobbyBackgroundScreen(), new TournamentScreen(sessionType, tournamentSession) });

            // Release ressources
            if (availableTournaments != null)
            {
                availableTournaments.Dispose();
                availableTournaments = null;
            }
        }

        //------------------------------------------------------------------
        protected override void OnCancel(PlayerIndex playerIndex)
        {
            // Release ressources
            if (availableTournaments != null)
            {
                availableTournaments.Dispose();
                availableTournaments = null;
            }

            ExitScreen();
        }

        //------------------------------------------------------------------
        void BackMenuEntrySelected(object sender, PlayerIndexEventArgs e)
        {
            OnCancel(e.PlayerIndex);
        }

        //------------------------------------------------------------------
        protected override void UpdateMenuEntryLocations()
        {
            // Make the menu slide into place during transitions, using a
            // power curve to make things look more interesting (this makes
            // the movement slow down as it nears the end).
            float transitionOffset = (float)Math.Pow(TransitionPosition, 2);

            // Entries come in from the left (up to -256) and leave to the right (up to +512),
            // scaled by the squared transition position.
            if (ScreenState == ScreenState.TransitionOn)
                transitionOffset *= -256;
            else
                transitionOffset *= 512;

            int menuEntriesPerLine = 2;
            // There are two columns, each half the screen wide; the first is centered at a quarter
            // of the width.
            int entryOffset = Resolution.VirtWidth / menuEntriesPerLine;
            int lineHeight = ScreenManager.MenuFont.LineSpacing;

            // Start at Y = 150; Each X value is generated per entry
            Vector2 position = new Vector2(entryOffset/2 + transitionOffset, (150 - (lineHeight/2)));

            // This is the index of the Back entry, which also equals the number of session
            // entries.
            int iMenuOne = MenuEntries.Count - 1;
            
            if (iMenuOne > NumEntriesNormal)
                position.Y -= lineHeight;

            int c = 0;
            for (int i = 0 ; i < iMenuOne ; i++)
            {
                MenuEntry entry = MenuEntries[i];

                entry.Position = position;

                // Entries fill left to right. After the second column, position returns to the
                // first column one line lower.
                if ((c + 1) < menuEntriesPerLine)
                {
                    c++;
                    position.X += entryOffset;
                }
                else
                {
                    c = 0;
                    position.X -= (menuEntriesPerLine - 1) * entryOffset;
                    position.Y += lineHeight;
                }
            }

            // Last entry is back!
            MenuEntry backEntry = MenuEntries[iMenuOne];
            position.X = Resolution.VirtWidthOver2 + transitionOffset;

            // Accordingly, move back accordingly down
            position.Y += (Useful.IsOdd(iMenuOne) ? 1.5f : 0.5f) * lineHeight;

            backEntry.Position = position;
        }

        //------------------------------------------------------------------

        // Helper class represents a single entry in a search results screen.
        class JoinTournamentMenuEntry : MenuEntry
        {
            AvailableNetworkSession tournamentSession;

            //------------------------------------------------------------------
            /// <summary>
            /// Gets the network session associated with this menu entry.
            /// </summary>
            public AvailableNetworkSession TournamentSession { get { return tournamentSession; } }

            //------------------------------------------------------------------
            /// <summary>
            /// Constructs a new entry, containing details of the specified session.
            /// </summary>
            public JoinTournamentMenuEntry(AvailableNetworkSession tournamentSession) : base(GetMenuItemText(tournamentSession))
            {
                this.tournamentSession = tournamentSession;
            }

            //------------------------------------------------------------------
            /// <summary>
            /// Chooses the text that will be displayed for a particular session.
            /// </summary>
            static string GetMenuItemText(AvailableNetworkSession session)
            {
                NetworkSessionProperties prop = session.SessionProperties;

                // The maximum counts present gamers plus open public slots only.
                int maxNumGamers = session.CurrentGamerCount + session.OpenPublicGamerSlots;

                // Get tournament type
                int? tournamentTypeVal = prop[(int)SessionProp.TournamentType];
                string tournamentType = "";
                if (tournamentTypeVal.HasValue)
                    tournamentType = ((SessionTournamentType)tournamentTypeVal.Value).ToString();

                string entry = String.Format("{0} {1}/{2} {3}",
                                    session.HostGamertag,
                                    session.CurrentGamerCount,
                                    maxNumGamers,
                                    tournamentType);

                return entry;
            }

            //------------------------------------------------------------------
            /// <summary>
            /// Draws this menu entry.
            /// </summary>
            public override void Draw(MenuScreen screen, bool isSelected, GameTime gameTime)
            {
                Color color = isSelected ? GameScreen.SelectedEntryColor : GameScreen.EntryColor;
                color *= screen.TransitionAlpha;

                ScreenManager screenManager = screen.ScreenManager;
                SpriteBatch spriteBatch = screenManager.SpriteBatch;
                SpriteFont font = screenManager.MenuFont;

                Texture2D texture = AssetsLibrary.GetTexture(AssetsLibrary.Textures.MenuButtons);

                // The button is stretched 1.4 times vertically to fit the entry text.
                spriteBatch.Draw(texture, position, GameScreen.GamerEntryRct, color, 0,
                    GameScreen.GamerEntryOrigin, new Vector2(1, 1.4f), SpriteEffects.None, 0);

                Useful.DrawStringToFit(screenManager, text, font, position.X, position.Y, 1, color, 468, true);
            }
        }
    }
}
