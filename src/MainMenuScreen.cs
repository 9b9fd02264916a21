using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Net;

namespace BidWhist
{
    /// The main menu screen is the first thing displayed when the game starts up.
    class MainMenuScreen : MenuScreen
    {
        /// <summary>
        /// The column sits at one eighth of the virtual width instead of the centre.
        /// </summary>
        protected override Vector2 EntriesStartPos
        {
            get
            {
                return new Vector2(Resolution.VirtWidth / 8, 150);
            }
        }

        /// Constructor fills in the menu contents.
        public MainMenuScreen() : base(Resources.MainMenu)
        {
            // Create our menu entries.
            MenuEntry playSinglePlayerMenuEntry = new MenuEntry(Resources.SinglePlayer);
            MenuEntry playOnlineMenuEntry = new MenuEntry(Resources.PlayerMatch);
            MenuEntry playOnSystemLinkMenuEntry = new MenuEntry(Resources.SystemLink);
            MenuEntry optionsMenuEntry = new MenuEntry(Resources.Options);
            MenuEntry helpMenuEntry = new MenuEntry(Resources.Help);
            MenuEntry exitMenuEntry = new MenuEntry(Resources.Exit);

            // Hook up menu event handlers.
            playSinglePlayerMenuEntry.Selected += SinglePlayerMenuEntrySelected;
            playOnlineMenuEntry.Selected += LiveMenuEntrySelected;
            playOnSystemLinkMenuEntry.Selected += SystemLinkMenuEntrySelected;
            optionsMenuEntry.Selected += OptionsMenuEntrySelected;
            helpMenuEntry.Selected += HelpMenuEntrySelected;
            // Exit goes through OnCancel, which is overridden below, so both Exit and Back close
            // the game at once with no confirmation.
            exitMenuEntry.Selected += OnCancel;

            // Add entries to the menu.
            MenuEntries.Add(playSinglePlayerMenuEntry);
            MenuEntries.Add(playOnlineMenuEntry);
            MenuEntries.Add(playOnSystemLinkMenuEntry);
            MenuEntries.Add(optionsMenuEntry);
            MenuEntries.Add(helpMenuEntry);
            MenuEntries.Add(exitMenuEntry);
        }


        /// Event handler for when the Single-player menu entry is selected.
        void SinglePlayerMenuEntrySelected(object sender, PlayerIndexEventArgs e)
        {
            // Built without a session, so the gameplay screen runs solo.
            LoadingScreen.Load(ScreenManager, true, e.PlayerIndex,
                               new GameplayScreen());
        }


        /// Event handler for when the Play Online menu entry is selected.
        void LiveMenuEntrySelected(object sender, PlayerIndexEventArgs e)
        {
            CreateOrFindSession(NetworkSessionType.PlayerMatch, e.PlayerIndex);
        }


        /// Event handler for when the System Link menu entry is selected.
        void SystemLinkMenuEntrySelected(object sender, PlayerIndexEventArgs e)
        {
            CreateOrFindSession(NetworkSessionType.SystemLink, e.PlayerIndex);
        }


        /// Helper method shared by the Play Online and System Link menu event handlers.
        void CreateOrFindSession(NetworkSessionType sessionType, PlayerIndex playerIndex)
        {
            // Sign-in comes first. Only after a profile is signed in does the create-or-find
            // screen load, using the captured session type and player.
            ProfileSignInScreen profileScreen = new ProfileSignInScreen(sessionType);

            profileScreen.ProfileSignedIn += (object sender, System.EventArgs e) =>
            {
                GameScreen createOrFindSessionScreen = new CreateOrFindSessionScreen(sessionType);
                LoadingScreen.Load(ScreenManager, false, playerIndex, new LobbyBackgroundScreen(),
                                   createOrFindSessionScreen);
            };

            LoadingScreen.Load(ScreenManager, false, playerIndex, new MultiplayerBackgroundScreen(), profileScreen);
        }


        /// Event handler for when the Options menu entry is selected.
        void OptionsMenuEntrySelected(object sender, PlayerIndexEventArgs e)
        {
            OptionsScreen optionsMenuScreen = new OptionsScreen();
            LoadingScreen.Load(ScreenManager, false, e.PlayerIndex, new OptionsBackgroundScreen(), optionsMenuScreen);
        }


        /// Event handler for when the Help menu entry is selected.
        void HelpMenuEntrySelected(object sender, PlayerIndexEventArgs e)
        {
            HelpScreen helpMenuScreen = new HelpScreen();
            LoadingScreen.Load(ScreenManager, false, e.PlayerIndex, new BackgroundScreen(), helpMenuScreen);
        }


        /// When the user cancels the main menu, exit the game.
        protected override void OnCancel(PlayerIndex playerIndex)
        {
            // Backing out of the main menu closes the game rather than just this screen.
            ScreenManager.Game.Exit();
        }

        /// Event handler for when the user selects ok on the "are you sure
        /// you want to exit" message box.
        void ConfirmExitMessageBoxAccepted(object sender, PlayerIndexEventArgs e)
        {
            ScreenManager.Game.Exit();
        }
    }
}
