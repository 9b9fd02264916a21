using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Input.Touch;

namespace BidWhist
{
    /// <summary>
    /// An enum describing the current state of a screen transition.
    /// </summary>
    public enum ScreenState
    {
        TransitionOn,
        Active,
        TransitionOff,
        Hidden,
    }

    /// <summary>
    /// A screen is a single layer that has update and draw logic, and which
    /// can be combined with other layers to build up a complex menu system.
    /// For instance the main menu, the options menu, the "are you sure you
    /// want to quit" message box, and the main game itself are all implemented
    /// as screens.
    /// </summary>
    public abstract class GameScreen
    {
        #region Colours

        public static readonly Color TitleColor         = new Color(60, 80, 150);
        public static readonly Color EntryColor         = new Color(0, 60, 200);
        public static readonly Color SelectedEntryColor = new Color(255, 128, 0);

        #endregion

        protected const float DefaultTitleLocationY = 60;
        /// <summary>
        /// 60 - 20 = 40.
        /// </summary>
        protected const float DefaultTitleHighLocationY = DefaultTitleLocationY - 20;

        protected const float FirstMenuEntryY = 150;

        /// <summary>
        /// The consts used here are declared further down. That is fine for const values, but
        /// static readonly fields initialise in textual order.
        /// </summary>
        public static readonly Rectangle GamerEntryRct = new Rectangle(0, 56, GamerEntryWidth, GamerEntryHeight);

        public static readonly Vector2 GamerEntryOrigin = new Vector2(GamerEntryWidthOver2, GamerEntryHeightOver2);

        protected const float TitleScale = 1.25f;

        public const int GamerEntryWidth            = 500;
        public const int GamerEntryWidthOver2       = GamerEntryWidth / 2;
        public const int GamerEntryHeight           = 30;
        public const int GamerEntryHeightOver2      = GamerEntryHeight / 2;
        public const int GamerEntryBorder           = 8;

        bool isPopup = false;
        TimeSpan transitionOnTime = TimeSpan.Zero;
        TimeSpan transitionOffTime = TimeSpan.Zero;

        /// <summary>
        /// Starts at 1, fully off, so a new screen fades in from alpha 0. TransitionAlpha is 1
        /// minus this value.
        /// </summary>
        float transitionPosition = 1;
        ScreenState screenState = ScreenState.TransitionOn;
        bool isExiting = false;
        bool otherScreenHasFocus;
        ScreenManager screenManager;

        GestureType enabledGestures = GestureType.None;

        PlayerIndex? controllingPlayer;

        protected float titleLocationY = DefaultTitleLocationY;

        /// <summary>
        /// Indicates whether this screen is a popup that covers the screen behind it.
        /// </summary>
        public bool IsPopup
        {
            get { return isPopup; }
            protected set { isPopup = value; }
        }

        /// <summary>
        /// Gets the amount of time the screen takes to transition on when it is activated.
        /// </summary>
        public TimeSpan TransitionOnTime
        {
            get { return transitionOnTime; }
            protected set { transitionOnTime = value; }
        }

        /// <summary>
        /// Gets the amount of time the screen takes to transition off when it is deactivated.
        /// </summary>
        public TimeSpan TransitionOffTime
        {
            get { return transitionOffTime; }
            protected set { transitionOffTime = value; }
        }

        /// <summary>
        /// Gets the current position of the screen transition
        /// </summary>
        public float TransitionPosition
        {
            get { return transitionPosition; }
            protected set { transitionPosition = value; }
        }

        /// <summary>
        /// Gets the current alpha of the screen transition.
        /// </summary>
        public float TransitionAlpha
        {
            get { return 1f - TransitionPosition; }
        }

        /// <summary>
        /// Gets the current screen transition state.
        /// </summary>
        public ScreenState ScreenState
        {
            get { return screenState; }
            protected set { screenState = value; }
        }

        /// <summary>
        /// Gets whether or not this screen is exiting.
        /// </summary>
        public bool IsExiting
        {
            get { return isExiting; }
            protected internal set { isExiting = value; }
        }

        /// <summary>
        /// Checks whether this screen is active and can respond to user input.
        /// </summary>
        public bool IsActive
        {
            get
            {
                // A screen that is still transitioning on already counts as active and receives
                // input.
                return !otherScreenHasFocus &&
                    (screenState == ScreenState.TransitionOn ||
                     screenState == ScreenState.Active);
            }
        }

        /// <summary>
        /// Gets the manager that this screen belongs to.
        /// </summary>
        public ScreenManager ScreenManager
        {
            get { return screenManager; }
            internal set { screenManager = value; }
        }

        /// <summary>
        /// Gets the index of the player who is currently controlling this screen,
        /// or null if it is accepting input from any player.  This is used to lock
        /// the game to a specific player profile. The main menu responds to input from
        /// any connected gamepad, but whichever player makes a selection from this menu
        /// is given control over all subsequent screens, so other gamepads are inactive
        /// until the controlling player returns to the main menu.
        /// </summary>
        public PlayerIndex? ControllingPlayer
        {
            get { return controllingPlayer; }
            internal set { controllingPlayer = value; }
        }

        /// <summary>
        /// Gets the gestures the screen is interested in. Screens should be as
        /// specific as possible with gestures to increase the chance that they
        /// will work on all devices.
        ///
        /// Gestures are only valid for one update after they are generated so
        /// useful code uses the value of this in the Update method rather than
        /// the Draw method.
        ///
        /// Note that in all cases screens will get a Tap when there are no
        /// other gestures already present, regardless of whether Tap is
        /// specified. This is because Tap is necessary to get into for example
        /// a text box on Windows Phone. As a result screens should always
        /// handle the case where Tap is not otherwise expected.
        /// </summary>
        public GestureType EnabledGestures
        {
            get { return enabledGestures; }
            protected set
            {
                enabledGestures = value;

                // If we are the active screen, we should set it immediately. If not,
                // we'll set it whenever we become active.
                if (this.ScreenState == ScreenState.Active)
                {
                    TouchPanel.EnabledGestures = value;
                }
            }
        }
        /// <summary>
        /// Load graphics content for the screen.
        /// </summary>
        public virtual void LoadContent() { }

        /// <summary>
        /// Unload graphics content for the screen.
        /// </summary>
        public virtual void UnloadContent() { }

        /// <summary>
        /// Update the screen.
        /// </summary>
        /// <param name="gameTime"></param>
        /// <param name="otherScreenHasFocus">Whether the screen has focus from another</param>
        /// <param name="coveredByOtherScreen">Whether the screen is covered by another</param>
        public virtual void Update(GameTime gameTime, bool otherScreenHasFocus, bool coveredByOtherScreen)
        {
            // Stored every update so that IsActive reflects the latest focus state.
            this.otherScreenHasFocus = otherScreenHasFocus;

            // Exiting takes priority over being covered, so an exiting screen always fades to 1
            // and is then removed.
            if (isExiting)
            {
                // If the screen is going away to die, it should transition off.
                screenState = ScreenState.TransitionOff;

                // UpdateTransition returns false once the position reaches 1.
                if (!UpdateTransition(gameTime, transitionOffTime, 1))
                {
                    // When the transition finishes, remove the screen.
                    ScreenManager.RemoveScreen(this);
                }
            }
            else if (coveredByOtherScreen)
            {
                // If the screen is covered by another, it should transition off.
                if (UpdateTransition(gameTime, transitionOffTime, 1))
                {
                    // Still busy transitioning.
                    screenState = ScreenState.TransitionOff;
                }
                else
                {
                    // Transition finished!
                    screenState = ScreenState.Hidden;
                }
            }
            else
            {
                // Otherwise the screen should transition on and become active.
                if (UpdateTransition(gameTime, transitionOnTime, -1))
                {
                    // Still busy transitioning.
                    screenState = ScreenState.TransitionOn;
                }
                else
                {
                    // Transition finished!
                    screenState = ScreenState.Active;
                }
            }
        }

        /// <summary>
        /// Helper for updating the screen transition position.
        /// </summary>
        bool UpdateTransition(GameTime gameTime, TimeSpan time, int direction)
        {
            // How much should we move by?
            float transitionDelta;

            // A zero duration gives a delta of 1, so the transition completes in a single update.
            if (time == TimeSpan.Zero)
                transitionDelta = 1;
            else
                transitionDelta = (float)(gameTime.ElapsedGameTime.TotalMilliseconds / time.TotalMilliseconds);

            // Update the transition position.
            transitionPosition += transitionDelta * direction;

            // Did we reach the end of the transition?
            if (((direction < 0) && (transitionPosition <= 0)) || ((direction > 0) && (transitionPosition >= 1)))
            {
                // Removes the overshoot from the last step. For example, 1.02 becomes 1 and -0.01
                // becomes 0.
                transitionPosition = MathHelper.Clamp(transitionPosition, 0, 1);
                return false;
            }

            // Otherwise we are still busy transitioning.
            return true;
        }

        /// <summary>
        /// Allows the screen to handle user input. Unlike Update, this method
        /// is only called when the screen is active, and not when some other
        /// screen has taken the focus.
        /// </summary>
        public virtual void HandleInput(InputState input)
        {
        }

        /// <summary>
        /// This is called when the screen should draw itself.
        /// </summary>
        public virtual void Draw(GameTime gameTime)
        {
        }

        /// <summary>
        /// Tells the screen to go away. Unlike ScreenManager.RemoveScreen, which
        /// instantly kills the screen, this method respects the transition timings
        /// and will give the screen a chance to gradually transition off.
        /// </summary>
        public void ExitScreen()
        {
            // With a nonzero off time, IsExiting makes Update run the fade-off and remove the
            // screen only when it ends.
            if (TransitionOffTime == TimeSpan.Zero)
            {
                // If the screen has a zero transition time, remove it immediately.
                ScreenManager.RemoveScreen(this);
            }
            else
            {
                // Otherwise flag that it should transition off and then exit.
                isExiting = true;
            }
        }
    }
}
