/*
 * Runs one game of the card table, either locally (no network session) or over a network session,
 * by driving a PlayTable that LoadContent creates and UnloadContent disposes. Each Update advances
 * the table. When the table reports it has finished, a networked game ends and a local game shows
 * the quit prompt. Update also watches the session and loads the lobby screens once the session
 * reaches the Lobby state. Input goes through HandlePlayerInput, which either opens a pause menu
 * or passes the input to the table. Draw paints a background, then the table, then a fade that
 * combines transition and pause darkening.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Net;
using System;

namespace BidWhist
{
    sealed class GameplayScreen : GameScreen
    {
        /// <summary>
        /// Hides the base property. With a network session the table keeps updating whatever screen
        /// has focus, and stops only once this screen is exiting. Without a session the base rule
        /// applies.
        /// </summary>
        private bool IsActive
        {
            get
            {
                return networkSession == null ? base.IsActive : !IsExiting;
            }
        }

        /// <summary>
        /// Null for a local single-player game; every branch below that differs between local and
        /// network play tests this field.
        /// </summary>
        private NetworkSession networkSession;
        private PlayTable playTable;
        /// <summary>
        /// Pause darkening from 0 to 1, stepped by 1/32 per Update while another screen covers this
        /// one, and back down when uncovered.
        /// </summary>
        private float pauseAlpha;

        /// <summary>
        /// Network constructor; the parameterless one below leaves networkSession null for local
        /// play.
        /// </summary>
        public GameplayScreen(NetworkSession networkSession)
        {
            this.networkSession = networkSession;

            TransitionOnTime = TimeSpan.FromSeconds(1.5);
            TransitionOffTime = TimeSpan.FromSeconds(0.5);
        }
        public GameplayScreen()
        {
            TransitionOnTime = TimeSpan.FromSeconds(1.5);
            TransitionOffTime = TimeSpan.FromSeconds(0.5);
        }

        public override void LoadContent()
        {
            // The table receives the session (null when local) and the controlling player.
            // PrepareStartGame sets up a game; OnRestartGame calls the same method to start over.
            playTable = new PlayTable(ScreenManager, networkSession, ControllingPlayer);
            playTable.PrepareStartGame();

            // Keeps the time spent loading from reaching the first Update as one large elapsed
            // step.
            ScreenManager.Game.ResetElapsedTime();
        }

        public override void UnloadContent()
        {
            playTable.Dispose();
        }

        public override void Update(GameTime gameTime, bool otherScreenHasFocus, bool coveredByOtherScreen)
        {
            // Always passes false for coveredByOtherScreen, so the base transition logic never
            // treats this screen as covered; the cover flag only drives pauseAlpha below.
            base.Update(gameTime, otherScreenHasFocus, false);

            // At 1/32 per Update, pauseAlpha goes from 0 to 1 in 32 updates, about half a second
            // at 60 updates per second.
            if (coveredByOtherScreen)
                pauseAlpha = Math.Min(pauseAlpha + 1f / 32, 1);
            else
                pauseAlpha = Math.Max(pauseAlpha - 1f / 32, 0);

            if (IsActive)
            {
                float dt = (float)gameTime.ElapsedGameTime.TotalSeconds;

                // A false result from the table means the game is over.
                if (!playTable.Update(dt))
                {
                    if (networkSession != null)
                    {
                        // Uses the first local gamer's controller index as the player who
                        // triggered the return.
                        PlayerIndexEventArgs e = new PlayerIndexEventArgs(networkSession.LocalGamers[0].SignedInGamer.PlayerIndex);
                        OnReturnToLobby(this, e);
                    }
                    else
                    {
                        // Falls back to PlayerIndex.One when no controlling player is set.
                        PlayerIndexEventArgs e = new PlayerIndexEventArgs(ControllingPlayer.HasValue ? ControllingPlayer.Value : PlayerIndex.One);
                        OnQuitGame(this, e);
                    }
                }
            }

            // Runs on the host and on other peers alike, so a peer follows the host back once
            // EndGame moves the session to Lobby; nothing happens once this screen is exiting.
            if (networkSession != null && !IsExiting)
            {
                // Once the session is back in the lobby, return to the lobby screen.
                if (networkSession.SessionState == NetworkSessionState.Lobby)
                {
                    LoadingScreen.Load(ScreenManager, true, ControllingPlayer,
                        new LobbyBackgroundScreen(), new LobbyScreen(networkSession));
                }
            }
        }

        public override void HandleInput(InputState input)
        {
            // A null input state is rejected before any per-player lookups.
            if (input == null)
                throw new ArgumentNullException("input");

            if (ControllingPlayer.HasValue)
            {
                // Local single player game
                HandlePlayerInput(input, ControllingPlayer.Value);
            }
            else if (networkSession != null)
            {
                // Local network game: go through all local gamers
                foreach (LocalNetworkGamer gamer in networkSession.LocalGamers)
                {
                    // Stops at the first gamer who opened a pause menu, so only one pause menu is
                    // added per frame and no later gamer's input reaches the table that frame.
                    if (!HandlePlayerInput(input, gamer.SignedInGamer.PlayerIndex))
                    {
                        break;
                    }
                }
            }
        }

        private bool HandlePlayerInput(InputState input, PlayerIndex playerIndex)
        {
            // Pause?
            GamePadState gpState = input.CurrentGamePadStates[(int)playerIndex];
            // A pad that now reads as disconnected while GamePadWasConnected is set for that index
            // counts as a pause request, just like the pause button.
            bool quickPause = !gpState.IsConnected && input.GamePadWasConnected[(int)playerIndex];

            if (input.IsPauseGame(playerIndex) || quickPause)
            {
                // Local play offers restart and quit. The host gets return-to-lobby, quit and
                // voice settings. Other peers get null for the lobby entry, because only the host
                // can end the game.
                if (networkSession == null)
                {
                    ScreenManager.AddScreen(new PauseMenuScreen(false, OnRestartGame, OnQuitGame), playerIndex);
                }
                else if (networkSession.IsHost)
                {
                    ScreenManager.AddScreen(new PauseMenuScreen(true, OnReturnToLobby, OnQuitSession, OnVoiceSettings), playerIndex);
                }
                else
                {
                    ScreenManager.AddScreen(new PauseMenuScreen(true, null, OnQuitSession, OnVoiceSettings), playerIndex);
                }

                // Returning false tells HandleInput to stop, and this frame's input is not passed
                // to the table.
                return false;
            }
            playTable.HandlePlayerInput(input, playerIndex);
            return true;
        }

        public override void Draw(GameTime gameTime)
        {
            IGraphicsAccess IGA = ScreenManager;

            Useful.BeginSpriteDraw(IGA);
            // The background is drawn in its own sprite batch over the whole virtual resolution,
            // before the table draws itself on top.
            Texture2D background = AssetsLibrary.GetTexture(AssetsLibrary.Textures.Background);
            Rectangle rect = new Rectangle(0, 0, Resolution.VirtWidth, Resolution.VirtHeight);
            IGA.SpriteBatch.Draw(background, rect, Color.White);
            Useful.EndSpriteDraw(IGA);

            playTable.Draw(IGA, gameTime);

            if ((TransitionPosition > 0) || (pauseAlpha > 0))
            {
                // While transitioning with no pause, pauseAlpha is 0 and the fade is 1 -
                // TransitionAlpha. Fully on and fully covered, it is Lerp(0, 1, 0.5) = 0.5, so the
                // table shows half-darkened behind the pause menu.
                float alpha = MathHelper.Lerp(1f - TransitionAlpha, 1f, pauseAlpha / 2);
                ScreenManager.FadeBackBufferToBlack(alpha);
            }
        }

        /// <summary>
        /// Searches the screen list from the end so the most recently added PauseMenuScreen is
        /// closed, then resets the table for a new game.
        /// </summary>
        private void OnRestartGame(object sender, PlayerIndexEventArgs e)
        {
            GameScreen[] screens = ScreenManager.GetScreens();

            for (int i = screens.Length - 1; i >= 0; i--)
            {
                if (screens[i] is PauseMenuScreen)
                {
                    screens[i].ExitScreen();
                    break;
                }
            }

            playTable.PrepareStartGame();
        }

        /// Asks the user to confirm quitting, then returns to the main menu.
        private void OnQuitGame(object sender, PlayerIndexEventArgs e)
        {
            // Only Accepted is handled, so declining the prompt leaves the game running.
            MessageBoxScreen confirmQuitMessageBox = new MessageBoxScreen(Resources.ConfirmQuitGame);
            confirmQuitMessageBox.Accepted += (object c, PlayerIndexEventArgs _e) =>
            {
                ScreenManager.ReturnToMainMenu();
            };
            ScreenManager.AddScreen(confirmQuitMessageBox, ControllingPlayer);
        }

        /// Leaves the network session.
        private void OnQuitSession(object sender, PlayerIndexEventArgs e)
        {
            // OnLeavingSession is handed to LeaveSession as its callback.
            NetworkSessionComponent.LeaveSession(ScreenManager, OnLeavingSession, e.PlayerIndex, true);
        }

        /// Ends the running game so the session goes back to the lobby.
        private void OnReturnToLobby(object sender, PlayerIndexEventArgs e)
        {
            // During a tournament, returning to the lobby leaves the session instead.
            if (!TournamentComponent.IsTournamentOn)
            {
                // EndGame puts the session in the Lobby state, which Update then acts on. Only the
                // host may end the game; another peer waits for the host's Lobby state.
                if (networkSession.IsHost && networkSession.SessionState == NetworkSessionState.Playing)
                {
                    OnLeavingSession(this, e);
                    networkSession.EndGame();
                }
            }
            else
                OnQuitSession(sender, e);
        }

        /// <summary>
        /// Closes the topmost pause menu the same way OnRestartGame does, then opens voice settings
        /// with the table's getter and setter for muted gamers.
        /// </summary>
        private void OnVoiceSettings(object sender, PlayerIndexEventArgs e)
        {
            GameScreen[] screens = ScreenManager.GetScreens();

            for (int i = screens.Length - 1; i >= 0; i--)
            {
                if (screens[i] is PauseMenuScreen)
                {
                    screens[i].ExitScreen();
                    break;
                }
            }

            ScreenManager.AddScreen(new VoiceSettingsScreen(networkSession,
                playTable.GetMutedGamer,
            playTable.MuteGamer), e.PlayerIndex);
        }

        /// <summary>
        /// Has an empty body, so passing it as a callback adds no work.
        /// </summary>
        void OnLeavingSession(object sender, EventArgs e)
        {
        }
    }
}
