using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace BidWhist
{
    /// Base class for screens that contain a menu of options. The user can
    /// move up and down to select an entry, or cancel to back out of the screen.
    abstract class MenuScreen : GameScreen
    {
        #region Fields

        /// <summary>
        /// Exposes the same list as menuEntries, so adding through either one fills the menu.
        /// </summary>
        protected IList<MenuEntry> MenuEntries
        {
            get { return menuEntries; }
        }
        protected List<MenuEntry> menuEntries = new List<MenuEntry>();
        /// <summary>
        /// Starts on the first entry, so that entry should not be SkipOver.
        /// </summary>
        protected int selectedEntry = 0;
        protected string menuTitle;

        #endregion

        #region Constructor

        /// Constructor.
        public MenuScreen(string menuTitle)
        {
            this.menuTitle = menuTitle;

            TransitionOnTime = TimeSpan.FromSeconds(0.5);
            TransitionOffTime = TimeSpan.FromSeconds(0.5);
        }

        #endregion

        #region Input Handling

        public override void HandleInput(InputState input)
        {
            // Move to the previous menu entry?
            if (input.IsMenuUp(ControllingPlayer))
            {
                // Wraps around past the ends. This needs at least one entry without SkipOver, or
                // the loop never ends.
                do
                {
                    selectedEntry--;

                    if (selectedEntry < 0)
                        selectedEntry = menuEntries.Count - 1;
                } while (menuEntries[selectedEntry].SkipOver);

                SoundEngine.PlaySFX(AssetsLibrary.SFX.ButtonHighlight);
            }

            // Move to the next menu entry?
            if (input.IsMenuDown(ControllingPlayer))
            {
                do
                {
                    selectedEntry++;

                    if (selectedEntry >= menuEntries.Count)
                        selectedEntry = 0;
                } while (menuEntries[selectedEntry].SkipOver);

                SoundEngine.PlaySFX(AssetsLibrary.SFX.ButtonHighlight);
            }

            // Accept or cancel the menu? We pass in our ControllingPlayer, which may
            // either be null (to accept input from any player) or a specific index.
            // If we pass a null controlling player, the InputState helper returns to
            // us which player actually provided the input. We pass that through to
            // OnSelectEntry and OnCancel, so they can tell which player triggered them.
            PlayerIndex playerIndex;
            // Select is checked first, so select wins when select and cancel are pressed on the
            // same frame.
            if (input.IsMenuSelect(ControllingPlayer, out playerIndex))
            {
                OnSelectEntry(selectedEntry, playerIndex);
            }
            else if (input.IsMenuCancel(ControllingPlayer, out playerIndex))
            {
                OnCancel(playerIndex);
            }
        }

        /// Handler for when the user has chosen a menu entry.
        protected virtual void OnSelectEntry(int entryIndex, PlayerIndex playerIndex)
        {
            menuEntries[entryIndex].OnSelectEntry(playerIndex);
        }

        /// Handler for when the user has cancelled the menu.
        protected virtual void OnCancel(PlayerIndex playerIndex)
        {
            ExitScreen();
        }

        /// Helper overload makes it easy to use OnCancel as a MenuEntry event handler.
        protected void OnCancel(object sender, PlayerIndexEventArgs e)
        {
            OnCancel(e.PlayerIndex);
        }

        #endregion

        #region Update and Draw

        /// Update Menu Entry Locations
        protected virtual void UpdateMenuEntryLocations()
        {
            // Squaring eases the slide. Example: a TransitionPosition of 0.5 gives 0.25, which is
            // 64 units to the left on the way in or 128 to the right on the way out.
            float transitionOffset = (float)Math.Pow(TransitionPosition, 2);

            // start at the entries' start position
            Vector2 position = EntriesStartPos;

            // update each menu entry's location in turn
            for (int i = 0; i < menuEntries.Count; i++)
            {
                MenuEntry menuEntry = menuEntries[i];

                // each entry starts at the same X
                position.X = EntriesStartPos.X;

                // Entries come in from the left and leave to the right, travelling twice as far
                // when leaving.
                if (ScreenState == ScreenState.TransitionOn)
                    position.X -= transitionOffset * 256;
                else
                    position.X += transitionOffset * 512;

                // set entry's position
                menuEntry.Position = position;

                // move down for next entry the size of this entry
                position.Y += menuEntry.GetHeight(this);
            }
        }


        /// Updates the menu.
        public override void Update(GameTime gameTime, bool otherScreenHasFocus, bool coveredByOtherScreen)
        {
            base.Update(gameTime, otherScreenHasFocus, coveredByOtherScreen);

            for (int i = 0; i < menuEntries.Count; i++)
            {
                // No entry is highlighted while another screen has focus.
                bool isSelected = IsActive && (i == selectedEntry);

                menuEntries[i].Update(this, isSelected, gameTime);
            }
        }

        /// <summary>
        /// Derived menus override this to move the whole column.
        /// </summary>
        protected virtual Vector2 EntriesStartPos
        {
            get
            {
                return new Vector2(Resolution.VirtWidthOver2, 150);
            }
        }

        /// Draws the menu.
        public override void Draw(GameTime gameTime)
        {
            // Positions depend on the transition, so they are recomputed on every draw.
            UpdateMenuEntryLocations();

            IGraphicsAccess IGA = ScreenManager;
            SpriteFont font = IGA.MenuFont;

            Useful.BeginSpriteDraw(IGA);

            // Draw each menu entry in turn.
            for (int i = 0; i < menuEntries.Count; ++i)
            {
                MenuEntry menuEntry = menuEntries[i];

                bool isSelected = IsActive && (i == selectedEntry);

                menuEntry.Draw(this, isSelected, gameTime);
            }

            float transitionOffset = (float)Math.Pow(TransitionPosition, 2);

            // Make the menu slide into place during transitions, using a
            // power curve to make things look more interesting (this makes
            // the movement slow down as it nears the end).
            float menuX = EntriesStartPos.X;
            // The title rises by up to 100 units during a transition.
            float menuY = titleLocationY - transitionOffset * 100;

            Useful.DrawStringCentered(IGA, menuTitle, font, menuX, menuY,
                GameScreen.TitleScale, GameScreen.TitleColor * TransitionAlpha);

            Useful.EndSpriteDraw(IGA);
        }

        #endregion
    }
}
