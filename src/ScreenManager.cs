using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Input.Touch;
using Microsoft.Xna.Framework.Content;
using System.Diagnostics;
using System.Linq;

namespace BidWhist
{
    /// <summary>
    /// The screen manager is a component which manages one or more GameScreen
    /// instances. It maintains a stack of screens, calls their Update and Draw
    /// methods at the appropriate times, and automatically routes input to the
    /// topmost active screen.
    /// </summary>
    public sealed class ScreenManager : DrawableGameComponent, IGraphicsAccess
    {
        //-----------------------------------------------------------
        // Partial IGraphicsAccess
        //-----------------------------------------------------------
        public ContentManager Content
        {
            get
            {
                return base.Game.Content;
            }
        }

        public SpriteBatch SpriteBatch
        {
            get
            {
                return spriteBatch;
            }
        }

        public SpriteFont MainFont
        {
            get
            {
                return mainFont;
            }
        }

        public SpriteFont GameFont
        {
            get
            {
                return gameFont;
            }
        }

        public SpriteFont MenuFont
        {
            get
            {
                return menuFont;
            }
        }

        public Matrix ViewMatrix
        {
            get
            {
                return viewMatrix;
            }
        }

        public Matrix ProjMatrix
        {
            get
            {
                return projMatrix;
            }
        }

        public Vector3 LightDirection0
        {
            get
            {
                return lightDirection0;
            }
        }

        public Vector3 LightDirection1
        {
            get
            {
                return lightDirection1;
            }
        }

        public Vector3 LightDirection2
        {
            get
            {
                return lightDirection2;
            }
        }

        public Vector3 LightColor0
        {
            get
            {
                return lightColor0;
            }
        }

        public Vector3 LightColor1
        {
            get
            {
                return lightColor1;
            }
        }

        public Vector3 LightColor2
        {
            get
            {
                return lightColor2;
            }
        }
        
        #region Constants
        /// <summary>
        /// Depth layers for drawing, all inside the ZNear..ZFar clip range of projMatrix; anything
        /// outside that range is clipped.
        /// </summary>
        public const float ZNear = 1f;
        public const float ZText = 10f;
        public const float ZUI = 50f;
        public const float ZFrontShadows = 80f;
        public const float ZObjects = 200f;
        public const float ZBackShadows = 400f;
        public const float ZBackground = 900f;
        public const float ZFar = 1000f;
        #endregion
        #region Fields
        private List<GameScreen> screens = new List<GameScreen>();
        private List<GameScreen> screensToUpdate = new List<GameScreen>();

        private InputState input = new InputState();

        private SpriteBatch spriteBatch;
        private SpriteFont mainFont;
        private SpriteFont gameFont;
        private SpriteFont menuFont;

        private Matrix viewMatrix;
        private Matrix projMatrix;
        private Vector3 lightDirection0;
        private Vector3 lightDirection1;
        private Vector3 lightDirection2;
        private Vector3 lightColor0;
        private Vector3 lightColor1;
        private Vector3 lightColor2;

        private bool isInitialized;

        private bool traceEnabled;
        #endregion

        #region Properties
        /// <summary>
        /// A flag that specifies whether Debug.WriteLine debugging output is enabled.
        /// When this flag is true, run-time state changes are logged as trace output,
        /// providing additional information about control flow and performance.
        /// It is off by default to avoid spamming the console in release builds.
        /// </summary>
        public bool TraceEnabled
        {
            get { return traceEnabled; }
            set { traceEnabled = value; }
        }
        #endregion

        #region Initialization
        /// <summary>
        /// Constructs a new screen manager component.
        /// </summary>
        public ScreenManager(Game game) : base(game)
        {
            // we must set EnabledGestures before we can query for them, but
            // we don't assume the game wants to read them.
            TouchPanel.EnabledGestures = GestureType.None;
        }

        /// <summary>
        /// Initializes the screen manager component.
        /// </summary>
        public override void Initialize()
        {
            base.Initialize();

            // Camera sits at z = 1 looking at the origin with +Y up, so depth grows away from the
            // viewer along -Z.
            viewMatrix = Matrix.CreateLookAt(new Vector3(0, 0, 1f), Vector3.Zero, new Vector3(0f, 1, 0));
            // The orthographic volume is exactly the virtual resolution, so one world unit is one
            // virtual pixel and the origin is the screen centre.
            projMatrix = Matrix.CreateOrthographic(Resolution.VirtWidth, Resolution.VirtHeight, ZNear, ZFar);

            // Key light comes from above and in front; lighting expects unit vectors, hence the
            // Normalize calls.
            lightDirection0 = new Vector3(0f, -0.5f, -1f);
            lightDirection0.Normalize();
            lightColor0 = Color.White.ToVector3();

            // Two faint side lights of colour (0.1, 0.05, 0), one from each side, add a weak warm
            // rim.
            float intensity = 0.1f;
            lightDirection1 = new Vector3(1f, 0f, 0f);
            lightDirection1.Normalize();
            lightColor1 = new Vector3(intensity, intensity / 2, 0f);

            lightDirection2 = new Vector3(-1f, 0f, 0f);
            lightDirection2.Normalize();
            lightColor2 = new Vector3(intensity, intensity / 2, 0f);

            // Set only after base.Initialize, which runs LoadContent and loads the screens added
            // so far; from here on AddScreen and RemoveScreen load and unload content themselves.
            isInitialized = true;
        }

        /// <summary>
        /// Load your graphics content.
        /// </summary>
        protected override void LoadContent()
        {
            // Load content belonging to the screen manager.
            spriteBatch = new SpriteBatch(GraphicsDevice);
            mainFont = Content.Load<SpriteFont>(@"Fonts\MainFont");
            gameFont = Content.Load<SpriteFont>(@"Fonts\GameFont");
            menuFont = Content.Load<SpriteFont>(@"Fonts\MenuFont");

            // Tell each of the screens to load their content.
            foreach (GameScreen screen in screens)
            {
                screen.LoadContent();
            }
        }

        /// <summary>
        /// Unload your graphics content.
        /// </summary>
        protected override void UnloadContent()
        {
            // Tell each of the screens to unload their content.
            foreach (GameScreen screen in screens)
            {
                screen.UnloadContent();
            }
        }

        #endregion

        #region Update and Draw
        /// <summary>
        /// Allows each screen to run logic.
        /// </summary>
        public override void Update(Microsoft.Xna.Framework.GameTime gameTime)
        {
            // Read the keyboard and gamepad.
            input.Update();

            // Make a copy of the master screen list, to avoid confusion if
            // the process of updating one screen adds or removes others.
            screensToUpdate.Clear();

            // Index 0 is the bottom screen and the last entry is the top one.
            foreach (GameScreen screen in screens)
            {
                screensToUpdate.Add(screen);
            }

            // When the game window is inactive, this starts as true, so no screen receives input
            // this frame.
            bool otherScreenHasFocus = !Game.IsActive;
            bool coveredByOtherScreen = false;

            // Loop as long as there are screens waiting to be updated.
            while (screensToUpdate.Count > 0)
            {
                // Pop the topmost screen off the waiting list.
                GameScreen screen = screensToUpdate[screensToUpdate.Count - 1];

                // Taking from the end visits screens top-down, so the first eligible screen found
                // is the topmost one.
                screensToUpdate.RemoveAt(screensToUpdate.Count - 1);

                // Update the screen.
                screen.Update(gameTime, otherScreenHasFocus, coveredByOtherScreen);

                // Only screens transitioning on or active can take input or cover others; screens
                // transitioning off or hidden are still updated but skipped here.
                if (screen.ScreenState == ScreenState.TransitionOn ||
                    screen.ScreenState == ScreenState.Active)
                {
                    // If this is the first active screen we came across,
                    // give it a chance to handle input.
                    if (!otherScreenHasFocus)
                    {
                        screen.HandleInput(input);

                        // At most one screen, the topmost eligible one, gets HandleInput per
                        // frame.
                        otherScreenHasFocus = true;
                    }

                    // If this is an active non-popup, inform any subsequent
                    // screens that they are covered by it.
                    if (!screen.IsPopup)
                        coveredByOtherScreen = true;
                }
            }

            // Print debug trace?
            if (traceEnabled)
                TraceScreens();
        }

        /// <summary>
        /// Tells each screen to draw itself.
        /// </summary>
        public override void Draw(Microsoft.Xna.Framework.GameTime gameTime)
        {
            // Drawing bottom-up makes the topmost screen paint last, over the others.
            foreach (GameScreen screen in screens)
            {
                if (screen.ScreenState == ScreenState.Hidden)
                    continue;

                screen.Draw(gameTime);
            }
        }
        #endregion
        #region Public Methods

        /// <summary>
        /// Adds a new screen to the screen manager.
        /// </summary>
        public void AddScreen(GameScreen screen, Microsoft.Xna.Framework.PlayerIndex? controllingPlayer)
        {
            // These are set before LoadContent so the screen can use its ScreenManager while
            // loading.
            screen.ControllingPlayer = controllingPlayer;
            screen.ScreenManager = this;
            screen.IsExiting = false;

            // If we have a graphics device, tell the screen to load content.
            if (isInitialized)
            {
                screen.LoadContent();
            }

            screens.Add(screen);

            // Gestures always follow the most recently added screen, even a popup.
            TouchPanel.EnabledGestures = screen.EnabledGestures;
        }

        /// <summary>
        /// Removes a screen from the screen manager. You should normally
        /// use GameScreen.ExitScreen instead of calling this directly, so
        /// the screen can gradually transition off rather than just being
        /// instantly removed.
        /// </summary>
        public void RemoveScreen(GameScreen screen)
        {
            // If we have a graphics device, tell the screen to unload content.
            if (isInitialized)
            {
                screen.UnloadContent();
            }

            screens.Remove(screen);
            // Also dropping it from the pending list keeps a screen removed during Update from
            // being updated later in the same frame.
            screensToUpdate.Remove(screen);

            // if there is a screen still in the manager, update TouchPanel
            // to respond to gestures that screen is interested in.
            if (screens.Count > 0)
            {
                // Gestures revert to the new top screen; with no screens left, the previous
                // setting stays in force.
                TouchPanel.EnabledGestures = screens[screens.Count - 1].EnabledGestures;
            }
        }

        /// <summary>
        /// Expose an array holding all the screens. We return a copy rather
        /// than the real master list, because screens should only ever be added
        /// or removed using the AddScreen and RemoveScreen methods.
        /// </summary>
        public GameScreen[] GetScreens()
        {
            // A copy, so callers iterating it are unaffected by later adds or removes.
            return screens.ToArray();
        }

        /// <summary>
        /// Helper draws a translucent black fullscreen sprite, used for fading
        /// screens in and out, and for darkening the background behind popups.
        /// </summary>
        public void FadeBackBufferToBlack(float alpha)
        {
            Useful.BeginSpriteDraw(this);
            // Covers the whole virtual screen; alpha 0 leaves the frame unchanged and 1 makes it
            // fully black.
            spriteBatch.Draw(AssetsLibrary.GetTexture(AssetsLibrary.Textures.Blank), new Rectangle(0, 0, Resolution.VirtWidth, Resolution.VirtHeight), Color.Black * alpha);
            Useful.EndSpriteDraw(this);
        }

        public void ReturnToMainMenu(GameScreen messageBox = null)
        {
            // A message box, when given, is loaded last and so sits on top of the main menu.
            if (messageBox == null)
            {
                LoadingScreen.Load(this, false, null, 
                    new MainBackgroundScreen(),
                    new MainMenuScreen());
            }
            else
            {
                LoadingScreen.Load(this, false, null,
                    new MainBackgroundScreen(),
                    new MainMenuScreen(),
                    messageBox);
            }
        }

        public bool ReturnToCreateFindSession(Microsoft.Xna.Framework.Net.NetworkSessionType sessionType, GameScreen messageBox)
        {
            PlayerIndex? playerIndex = null;
            GameScreen[] temp = GetScreens();
            // Searches top-down for a screen with a controlling player; without one this returns
            // false and the caller must pick another path.
            for (int i = temp.Length - 1; i >= 0; i--)
            {
                PlayerIndex? test = temp[i].ControllingPlayer;
                if (test != null)
                {
                    playerIndex = test;
                    break;
                }
            }
            if (playerIndex != null)
            {
                // Tournament mode returns to the tournament screen instead of the host/join
                // screen.
                GameScreen newScreen = TournamentComponent.IsTournamentOn ? new TournamentScreen(sessionType)
                    : (GameScreen)new CreateOrFindSessionScreen(sessionType);
                if (messageBox == null)
                {
                    LoadingScreen.Load(this, false, playerIndex,
                        new LobbyBackgroundScreen(),
                        newScreen);
                }
                else
                {
                    LoadingScreen.Load(this, false, playerIndex,
                        new LobbyBackgroundScreen(),
                        newScreen,
                        messageBox);
                }
                return true;
            }
            return false;
        }
        #endregion
        #region Internal Methods
        /// <summary>
        /// Returns the live shared instance that Update refreshes each frame.
        /// </summary>
        public InputState GetInputState()
        {
            return input;
        }

        GraphicsDevice IGraphicsAccess.GraphicsDevice
        {
            get
            {
                return base.GraphicsDevice;
            }
        }

        /// <summary>
        /// Logs a human readable trace of the current screen state.
        /// </summary>
        private void TraceScreens()
        {
            List<string> screenNames = new List<string>();

            foreach (GameScreen screen in screens)
            {
                screenNames.Add(screen.GetType().Name);
            }

            // Names are listed bottom screen first.
            Debug.WriteLine(string.Join(", ", screenNames.ToArray()));
        }

        #endregion
    }
}
