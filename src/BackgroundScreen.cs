/*
 * Provides full-screen backdrop screens: a static texture version, and a video version that swaps
 * the texture for the current video frame. The video screens pass LoadContent, UnloadContent and
 * Update to their player before running the base logic. The intro screen moves on when its video
 * ends or on any select, cancel or left click.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace BidWhist
{
    internal class BackgroundScreen : GameScreen
    {
        protected virtual Texture2D Tex
        {
            get { return AssetsLibrary.GetTexture(AssetsLibrary.Textures.Background); }
         }

        public BackgroundScreen()
        {
            TransitionOnTime = TimeSpan.FromSeconds(.5);
            TransitionOffTime = TimeSpan.FromSeconds(.5);
        }

        public override void Update(GameTime gameTime, bool otherScreenHasFocus, bool coveredByOtherScreen)
        {
            // Passes false for coveredByOtherScreen, so the background keeps transitioning on and
            // stays Active under other screens instead of fading to Hidden.
            base.Update(gameTime, otherScreenHasFocus, false);
        }

        public override void Draw(GameTime gameTime)
        {
            Rectangle rct = new Rectangle(0, 0, Resolution.VirtWidth, Resolution.VirtHeight);
            IGraphicsAccess g = ScreenManager;

            Useful.BeginSpriteDraw(ScreenManager);
            // Scales the three colour channels by TransitionAlpha and leaves alpha at 1, so the
            // image fades from black rather than turning transparent; at TransitionAlpha 0.5 it
            // draws at half brightness.
            g.SpriteBatch.Draw(Tex, rct, new Color(TransitionAlpha, TransitionAlpha, TransitionAlpha));
            Useful.EndSpriteDraw(ScreenManager);
        }
    }

    internal class VideoBackgroundScreen : BackgroundScreen
    {
        protected CustomVideoPlayer videoPlayer;

        protected override Texture2D Tex
        {
            get { return videoPlayer.FrameTex; }
        }

        public VideoBackgroundScreen(string videoFileName)
        {
            videoPlayer = new CustomVideoPlayer(videoFileName, true);
        }

        public override void LoadContent()
        {
            videoPlayer.LoadContent(ScreenManager.Content);

            base.LoadContent();
        }

        public override void UnloadContent()
        {
            videoPlayer.UnloadContent();

            base.UnloadContent();
        }

        public override void Update(GameTime gameTime, bool otherScreenHasFocus, bool coveredByOtherScreen)
        {
            videoPlayer.Update();

            base.Update(gameTime, otherScreenHasFocus, coveredByOtherScreen);

        }
    }

    internal sealed class IntroScreen : VideoBackgroundScreen
    {
        /// <summary>
        /// Overrides the looped setting that the base constructor passed, because this screen waits
        /// for the video to finish.
        /// </summary>
        public IntroScreen() : base(CustomVideoPlayer.VideoIntroFileName)
        {
            videoPlayer.Looped = false;
        }

        public override void Update(GameTime gameTime, bool otherScreenHasFocus, bool coveredByOtherScreen)
        {
            base.Update(gameTime, otherScreenHasFocus, coveredByOtherScreen);

            if (videoPlayer.Finished)
                GoToNextScreen();
        }

        public override void HandleInput(InputState input)
        {
            bool mouseButton;
            PlayerIndex playerIndex;

            // A null player accepts input from any player; the out values are discarded, and only
            // whether one of the three inputs happened matters.
            if (input.IsMenuCancel(null, out playerIndex)
                || input.IsMenuSelect(null, out playerIndex)
                || input.IsLeftMouseButtonPress(out mouseButton))
            {
                GoToNextScreen();
            }
        }

        private void GoToNextScreen()
        {
            // Shows the viewport adjustment screen over an options background when
            // AdjustViewportScreen asks for it, and otherwise returns straight to the main menu.
            if (!AdjustViewportScreen.GetShowFirstTime())
            {
                ScreenManager.ReturnToMainMenu(null);
            }
            else
            {
                LoadingScreen.Load(ScreenManager, false, ControllingPlayer, new OptionsBackgroundScreen(), new AdjustViewportScreen());
            }
        }
    }

    internal sealed class MainBackgroundScreen : VideoBackgroundScreen
    {
        public MainBackgroundScreen() : base(CustomVideoPlayer.VideoMainFileName)
        {

        }
    }
}
