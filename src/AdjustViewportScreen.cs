/*
 * Shows a settings menu with a viewport-size entry and a Done entry. Input reaches the selected
 * entry only when it is a SliderMenuEntry. Done and cancel both save settings and return to the
 * main menu. Each frame it draws a pulsing border over the whole virtual screen, plus a note
 * beside the first entry while that entry is selected. A static flag records whether the screen
 * should be offered on first run.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using System;

namespace BidWhist
{
    #region AdjustViewportScreen
    sealed class AdjustViewportScreen : MenuScreen
    {
        #region Data
        /// <summary>
        /// Shared across all instances and changed only through SetShowFirstTime.
        /// </summary>
        static private bool showFirstTime = false;
        #endregion
        #region Public Methods
        static public void SetShowFirstTime(bool show)
        {
            // A true request sets the flag only when the title-safe area differs from the viewport
            // bounds, so Resolution.Initialize must have run before this call.
            if (!show) showFirstTime = false;
            else showFirstTime = !Resolution.SafeAreaSameAsBounds;
        }
        static public bool GetShowFirstTime()
        { return showFirstTime; }
        #endregion

        #region Initialization
        public AdjustViewportScreen() : base(Resources.AdjustViewportSize)
        {
            MenuEntries.Add(new ViewportMenuEntry(Resources.ViewportSize));

            MenuEntry doneMenuEntry = new MenuEntry(Resources.Done);
            // Done uses the same handler as cancel, so both paths save settings before leaving.
            doneMenuEntry.Selected += OnCancel;
            MenuEntries.Add(doneMenuEntry);
        }
        #endregion

        #region Handle Input

        public override void HandleInput(InputState input)
        {
            base.HandleInput(input);

            // The cast gives null for entries that are not a SliderMenuEntry, such as Done, and
            // those entries get no slider input.
            SliderMenuEntry e = menuEntries[selectedEntry] as SliderMenuEntry;

            if (e != null)
                e.ReceiveInput(input, ControllingPlayer);
        }
        protected override void OnCancel(PlayerIndex playerIndex)
        {
            ((BidWhistGame)ScreenManager.Game).SaveSettings(BidWhistGame.BidWhistSettingsFileName);
            ScreenManager.ReturnToMainMenu(null);
        }
        #endregion

        #region Draw
        public override void Draw(GameTime gameTime)
        {
            Rectangle rct = new Rectangle(0, 0, Resolution.VirtWidth, Resolution.VirtHeight);
            IGraphicsAccess ga = ScreenManager;
            Useful.BeginSpriteDraw(ga);

            Vector2 p;
            if (selectedEntry == 0)
            {
                p = menuEntries[0].Position;
                // Puts the note 280 virtual pixels to the right of the first entry's position.
                p.X += 280;
                Useful.DrawStringCentered(ga, Resources.ViewportSizeNote, ga.MenuFont, p, 0.6f,
                    GameScreen.SelectedEntryColor * TransitionAlpha);
            }

            Texture2D texture = AssetsLibrary.GetTexture(AssetsLibrary.Textures.ViewportBorder);
            double time = gameTime.TotalGameTime.TotalSeconds;
            // (1 + sin) / 2 stays in 0..1 and completes one pulse every 2π/10 ≈ 0.63 seconds. The
            // result is then scaled by the screen's transition fade.
            float alpha = (float)(TransitionAlpha * (1.0 + Math.Sin(time * 10)) * 0.5);
            ga.SpriteBatch.Draw(texture, rct, new Color(alpha, alpha, alpha, alpha));

            Useful.EndSpriteDraw(ga);
            // The menu entries are drawn only after this sprite batch has ended.
            base.Draw(gameTime);
        }
        #endregion
    }
    #endregion
}
