using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace BidWhist
{
    internal sealed class OptionsScreen : MenuScreen
    {
        private int indexViewportSlider;

        /// <summary>
        /// Constructor.
        /// </summary>
        public OptionsScreen()
            : base(Resources.Options)
        {
            // The screen-area slider only appears when the safe area differs from the full bounds;
            // it is then always entry 0, and -1 means it is not there.
            if (!Resolution.SafeAreaSameAsBounds)
            {
                MenuEntry entry = new ViewportMenuEntry(Resources.ViewportSize);
                MenuEntries.Add(entry);
                indexViewportSlider = 0;
            }
            else indexViewportSlider = -1;

            MenuEntry soundsVolumeEntry = new VolumeMenuEntry(Resources.SoundVolume, true);
            MenuEntries.Add(soundsVolumeEntry);

            MenuEntry musicVolumeEntry = new VolumeMenuEntry(Resources.MusicVolume, false);
            MenuEntries.Add(musicVolumeEntry);

            // We need to create an entry for taking us back to the previous menu screen.
            MenuEntry back = new MenuEntry(Resources.Back);
            back.Selected += OnCancel;
            MenuEntries.Add(back);
        }

        /// <summary>
        /// Responds to user input, changing the selected entry and accepting
        /// or cancelling the menu.
        /// </summary>
        public override void HandleInput(InputState input)
        {
            // Let superclass process the standard menu controls.
            base.HandleInput(input);

            // Look for input to the slider menu entries.
            SliderMenuEntry entry = menuEntries[selectedEntry] as SliderMenuEntry;

            if (entry != null)
                entry.ReceiveInput(input, ControllingPlayer);
        }

        protected override void OnCancel(PlayerIndex playerIndex)
        {
            // We don't need to show any confirmation dialog - the player can return at any time.
            ((BidWhistGame)ScreenManager.Game).SaveSettings(BidWhistGame.BidWhistSettingsFileName);
            ScreenManager.ReturnToMainMenu(null);
        }

        public override void Draw(GameTime gameTime)
        {
            // The border and note are only drawn when there is a screen-area slider to adjust.
            if (indexViewportSlider >= 0)
            {
                Rectangle fullscreen = new Rectangle(0, 0, Resolution.VirtWidth, Resolution.VirtHeight);

                IGraphicsAccess gAccess = ScreenManager;

                Useful.BeginSpriteDraw(gAccess);

                Vector2 position;
                if (selectedEntry == indexViewportSlider)
                {
                    position = menuEntries[indexViewportSlider].Position;
                    position.X += 280;
                    Useful.DrawStringCentered(gAccess, Resources.ViewportSizeNote, gAccess.MenuFont, position, 0.6f, SelectedEntryColor * TransitionAlpha);
                }

                // Draw border around the safe area
                Texture2D border = AssetsLibrary.GetTexture(AssetsLibrary.Textures.ViewportBorder);
                double s = gameTime.TotalGameTime.TotalSeconds;
                // Fades 0 to 1 and back about 1.6 times a second (sine at 10 rad/s), scaled by the
                // transition alpha.
                float pulsate = (float)(TransitionAlpha * (1.0 + Math.Sin(s * 10.0)) * 0.5);
                gAccess.SpriteBatch.Draw(border, fullscreen, new Color(pulsate, pulsate, pulsate, pulsate));

                Useful.EndSpriteDraw(gAccess);
            }
            // The menu is drawn last so its entries appear above the pulsing border.
            base.Draw(gameTime);
        }
    }
}
