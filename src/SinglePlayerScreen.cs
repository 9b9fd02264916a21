/*
 * Offers a menu of one, two or three opponents plus Back. Each opponent entry's handler calls
 * StartSinglePlayerGame with its own count and the index of the player who chose it, and that call
 * loads a new GameplayScreen through LoadingScreen. Cancelling returns to the main menu.
 */
using Microsoft.Xna.Framework;


namespace BidWhist
{
    //======================================================================
    /// <summary>
    /// The single player screen when choosing options.
    /// </summary>
    class SinglePlayerScreen : MenuScreen
    {
        public SinglePlayerScreen() : base(Resources.SinglePlayer)
        {
            // Create our menu entries.
            MenuEntry opponent1MenuEntry = new MenuEntry(Resources.OneOpponent);
            MenuEntry opponent2MenuEntry = new MenuEntry(Resources.TwoOpponents);
            MenuEntry opponent3MenuEntry = new MenuEntry(Resources.ThreeOpponents);
            MenuEntry backMenuEntry      = new MenuEntry(Resources.Back);

            // Hook up menu event handlers.
            opponent1MenuEntry.Selected += OneOpponentMenuEntrySelected;
            opponent2MenuEntry.Selected += TwoOpponentsMenuEntrySelected;
            opponent3MenuEntry.Selected += ThreeOpponentsMenuEntrySelected;
            backMenuEntry.Selected      += OnCancel;

            // Add entries to the menu.
            MenuEntries.Add(opponent1MenuEntry);
            MenuEntries.Add(opponent2MenuEntry);
            MenuEntries.Add(opponent3MenuEntry);
            MenuEntries.Add(backMenuEntry);
        }

        /// <summary>
        /// Cancelling asks ScreenManager.ReturnToMainMenu to leave, rather than calling ExitScreen
        /// on this screen alone.
        /// </summary>
        protected override void OnCancel(PlayerIndex playerIndex)
        {
            ScreenManager.ReturnToMainMenu();
        }

        /// <summary>
        /// The three handlers differ only in the count they pass: 1, 2 or 3.
        /// </summary>
        void OneOpponentMenuEntrySelected(object sender, PlayerIndexEventArgs e)
        {
            StartSinglePlayerGame(1, e.PlayerIndex);
        }

        void TwoOpponentsMenuEntrySelected(object sender, PlayerIndexEventArgs e)
        {
            StartSinglePlayerGame(2, e.PlayerIndex);
        }

        void ThreeOpponentsMenuEntrySelected(object sender, PlayerIndexEventArgs e)
        {
            StartSinglePlayerGame(3, e.PlayerIndex);
        }

        /// <summary>
        /// Every opponent choice ends here, with a screen list holding one new GameplayScreen and
        /// the chooser's index passed on to LoadingScreen.Load.
        /// </summary>
        void StartSinglePlayerGame(int numOpponents, PlayerIndex? playerIndex)
        {
            LoadingScreen.Load(ScreenManager, true, playerIndex, new GameScreen[] { new GameplayScreen() });
        }
    }
}
