#region Using Statements
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Input.Touch;
#endregion

namespace BidWhist
{
    /// <summary>
    /// Helper for reading input from keyboard and gamepad. This class tracks both
    /// the current and previous state of the input devices, and implements query
    /// properties for high level input actions such as "move up through the menu"
    /// or "pause the game".
    /// </summary>
    public class InputState
    {
        /// <summary>
        /// Result of a pointer hit test. ZIndex is the depth of the item under the pointer, and the
        /// larger ZIndex is treated as the one on top.
        /// </summary>
        public struct Hover
        {
            /// <summary>
            /// int.MinValue is lower than every real ZIndex, so a "larger ZIndex wins" comparison
            /// never prefers an outside result over a hit.
            /// </summary>
            public const int NotInside = int.MinValue;
            public int ZIndex;
            public bool Selectable;

            #region creators
            public Hover(int zIndex, bool sel)
            {
                ZIndex = zIndex;
                Selectable = sel;
            }

            /// <summary>
            /// Starting value for hit tests. Any card that is actually hit replaces it.
            /// </summary>
            public static readonly Hover Empty = new Hover(Hover.NotInside, false);
            #endregion
        }

        #region Fields

        /// <summary>
        /// One slot per PlayerIndex value (One to Four). All per-player arrays are indexed with
        /// (int)PlayerIndex.
        /// </summary>
        public const int MaxInputs = 4;

        public readonly KeyboardState[] CurrentKeyboardStates =
            new KeyboardState[MaxInputs];

        public readonly GamePadState[] CurrentGamePadStates =
            new GamePadState[MaxInputs];

        readonly KeyboardState[] LastKeyboardStates =
            new KeyboardState[MaxInputs];

        readonly GamePadState[] LastGamePadStates =
            new GamePadState[MaxInputs];

        /// <summary>
        /// Only ever set to true, never cleared. A pad that is disconnected now but true here was
        /// unplugged during play, not just never attached.
        /// </summary>
        public readonly bool[] GamePadWasConnected = 
            new bool[MaxInputs];

        public MouseState CurrentMouseState;

        MouseState LastMouseState;

        public TouchCollection TouchState;

        public readonly List<GestureSample> Gestures = new List<GestureSample>();

        #endregion

        #region Creators

        public InputState()
        {
        }
        #endregion

        /// <summary>
        /// Mouse coordinates arrive in real window pixels. Resolution converts them into the
        /// virtual screen that layout is authored in.
        /// </summary>
        public Vector2 MousePosScreenSpace
        {
            get { return Resolution.RealScreenToVirtScreen(CurrentMouseState.X, CurrentMouseState.Y); }
        }

        public Vector2 MousePosViewSpace
        {
            get { return Resolution.RealScreenToView(CurrentMouseState.X, CurrentMouseState.Y); }
        }
        #region Public Methods


        /// <summary>
        /// Reads the latest state of the keyboard and gamepad.
        /// </summary>
        public void Update()
        {
            for (int i = 0; i < MaxInputs; i++)
            {
                // The previous state must be copied before the new read. Reversing the order makes
                // current and last equal, and no "new press" is ever detected.
                LastKeyboardStates[i] = CurrentKeyboardStates[i];
                LastGamePadStates[i] = CurrentGamePadStates[i];

                CurrentKeyboardStates[i] = Keyboard.GetState((PlayerIndex)i);
                CurrentGamePadStates[i] = GamePad.GetState((PlayerIndex)i);

                // Keep track of whether a gamepad has ever been
                // connected, so we can detect if it is unplugged.
                if (CurrentGamePadStates[i].IsConnected)
                {
                    GamePadWasConnected[i] = true;
                }
            }

            // Same order rule as the keyboard and gamepad. Without it IsLeftMouseButtonPress never
            // reports a change.
            LastMouseState = CurrentMouseState;

            CurrentMouseState = Mouse.GetState();

            TouchState = TouchPanel.GetState();

            // Holds only the gestures read during this Update. ReadGesture removes each gesture
            // from the TouchPanel queue, so a gesture is seen in one frame only.
            Gestures.Clear();
            while (TouchPanel.IsGestureAvailable)
            {
                Gestures.Add(TouchPanel.ReadGesture());
            }
        }


        /// <summary>
        /// Helper for checking if a key was newly pressed during this update. The
        /// controllingPlayer parameter specifies which player to read input for.
        /// If this is null, it will accept input from any player. When a keypress
        /// is detected, the output playerIndex reports which player pressed it.
        /// </summary>
        public bool IsNewKeyPress(Keys key, PlayerIndex? controllingPlayer, out PlayerIndex playerIndex)
        {
            if (controllingPlayer.HasValue)
            {
                // Read input from the specified player.
                playerIndex = controllingPlayer.Value;

                int i = (int)playerIndex;

                return (CurrentKeyboardStates[i].IsKeyDown(key) &&
                        LastKeyboardStates[i].IsKeyUp(key));
            }
            else
            {
                // Accept input from any player.
                return (IsNewKeyPress(key, PlayerIndex.One, out playerIndex) ||
                        IsNewKeyPress(key, PlayerIndex.Two, out playerIndex) ||
                        IsNewKeyPress(key, PlayerIndex.Three, out playerIndex) ||
                        IsNewKeyPress(key, PlayerIndex.Four, out playerIndex));
            }
        }


        /// <summary>
        /// Helper for checking if a button was newly pressed during this update.
        /// The controllingPlayer parameter specifies which player to read input for.
        /// If this is null, it will accept input from any player. When a button press
        /// is detected, the output playerIndex reports which player pressed it.
        /// </summary>
        public bool IsNewButtonPress(Buttons button, PlayerIndex? controllingPlayer,
                                                     out PlayerIndex playerIndex)
        {
            if (controllingPlayer.HasValue)
            {
                // Read input from the specified player.
                playerIndex = controllingPlayer.Value;

                int i = (int)playerIndex;

                return (CurrentGamePadStates[i].IsButtonDown(button) &&
                        LastGamePadStates[i].IsButtonUp(button));
            }
            else
            {
                // Accept input from any player.
                return (IsNewButtonPress(button, PlayerIndex.One, out playerIndex) ||
                        IsNewButtonPress(button, PlayerIndex.Two, out playerIndex) ||
                        IsNewButtonPress(button, PlayerIndex.Three, out playerIndex) ||
                        IsNewButtonPress(button, PlayerIndex.Four, out playerIndex));
            }
        }

        /// <summary>
        /// Returns whether the left button is down now. isNewState is true on the frame the button
        /// changed: the press edge when this returns true, the release edge when it returns false.
        /// </summary>
        public bool IsLeftMouseButtonPress(out bool isNewState)
        {
            if (CurrentMouseState.LeftButton == ButtonState.Pressed)
            {
                isNewState = (LastMouseState.LeftButton == ButtonState.Released);
                return true;
            }
            else
            {
                isNewState = (LastMouseState.LeftButton == ButtonState.Pressed);
                return false;
            }
        }

        #region Game Specific Methods

        /// <summary>
        /// Checks for a "menu select" input action.
        /// The controllingPlayer parameter specifies which player to read
        /// input for. If this is null, it will accept input from any player.
        /// </summary>
        public bool IsMenuSelect(PlayerIndex? controllingPlayer,
                                 out PlayerIndex playerIndex)
        {
            // Start also triggers IsPauseGame, and Escape and Back trigger both cancel and pause.
            // A screen checking more than one of these sees the same press in each.
            return (IsNewKeyPress(Keys.Space, controllingPlayer, out playerIndex) ||
                    IsNewKeyPress(Keys.Enter, controllingPlayer, out playerIndex) ||
                    IsNewButtonPress(Buttons.A, controllingPlayer, out playerIndex) ||
                    IsNewButtonPress(Buttons.Start, controllingPlayer, out playerIndex));
        }


        /// <summary>
        /// Checks for a "menu cancel" input action.
        /// The controllingPlayer parameter specifies which player to read
        /// input for. If this is null, it will accept input from any player.
        /// </summary>
        public bool IsMenuCancel(PlayerIndex? controllingPlayer,
                                 out PlayerIndex playerIndex)
        {
            return (IsNewKeyPress(Keys.Escape, controllingPlayer, out playerIndex) ||
                    IsNewButtonPress(Buttons.B, controllingPlayer, out playerIndex) ||
                    IsNewButtonPress(Buttons.Back, controllingPlayer, out playerIndex));
        }


        /// <summary>
        /// Checks for a "menu up" input action.
        /// The controllingPlayer parameter specifies which player to read input for.
        /// If this is null, it will accept input from any player.
        /// </summary>
        public bool IsMenuUp(PlayerIndex? controllingPlayer)
        {
            // Which player pressed does not matter for menu movement, so the index is discarded.
            PlayerIndex dummyIndex;

            return (IsNewKeyPress(Keys.Up, controllingPlayer, out dummyIndex) ||
                    IsNewButtonPress(Buttons.DPadUp, controllingPlayer, out dummyIndex) ||
                    IsNewButtonPress(Buttons.LeftThumbstickUp, controllingPlayer, out dummyIndex));
        }


        /// <summary>
        /// Checks for a "menu down" input action.
        /// The controllingPlayer parameter specifies which player to read input for.
        /// If this is null, it will accept input from any player.
        /// </summary>
        public bool IsMenuDown(PlayerIndex? controllingPlayer)
        {
            PlayerIndex dummyIndex;

            return (IsNewKeyPress(Keys.Down, controllingPlayer, out dummyIndex) ||
                    IsNewButtonPress(Buttons.DPadDown, controllingPlayer, out dummyIndex) ||
                    IsNewButtonPress(Buttons.LeftThumbstickDown, controllingPlayer, out dummyIndex));
        }


        public bool IsMenuLeft(PlayerIndex? controllingPlayer)
        {
            PlayerIndex dummyIndex;

            return (IsNewKeyPress(Keys.Left, controllingPlayer, out dummyIndex) ||
                    IsNewButtonPress(Buttons.DPadLeft, controllingPlayer, out dummyIndex) ||
                    IsNewButtonPress(Buttons.LeftThumbstickLeft, controllingPlayer, out dummyIndex));
        }

        public bool IsMenuRight(PlayerIndex? controllingPlayer)
        {
            PlayerIndex dummyIndex;

            return (IsNewKeyPress(Keys.Right, controllingPlayer, out dummyIndex) ||
                    IsNewButtonPress(Buttons.DPadRight, controllingPlayer, out dummyIndex) ||
                    IsNewButtonPress(Buttons.LeftThumbstickRight, controllingPlayer, out dummyIndex));
        }

        /// <summary>
        /// Checks for a "pause the game" input action.
        /// The controllingPlayer parameter specifies which player to read
        /// input for. If this is null, it will accept input from any player.
        /// </summary>
        public bool IsPauseGame(PlayerIndex? controllingPlayer)
        {
            PlayerIndex dummyIndex;

            return (IsNewKeyPress(Keys.Escape, controllingPlayer, out dummyIndex) ||
                    IsNewButtonPress(Buttons.Back, controllingPlayer, out dummyIndex) ||
                    IsNewButtonPress(Buttons.Start, controllingPlayer, out dummyIndex));
        }
        #endregion
        #endregion
    }
}
