using System;
using Microsoft.Xna.Framework;

namespace BidWhist
{
    /// <summary>
    /// Moves between screens: every screen then on the manager is told to exit, and once they are
    /// gone the screens to load are added for the controlling player. A slow load shows
    /// Resources.Loading while it waits.
    /// </summary>
    sealed class LoadingScreen : GameScreen
    {
        private bool loadingIsSlow;
        private bool otherScreensAreGone;
        private GameScreen[] screensToLoad;

        private LoadingScreen(bool loadingIsSlow, GameScreen[] screensToLoad)
        {
            this.loadingIsSlow = loadingIsSlow;
            this.screensToLoad = screensToLoad;

            TransitionOnTime = TimeSpan.FromSeconds(0.5);
        }

        public static void Load(ScreenManager screenManager, bool loadingIsSlow,
                                PlayerIndex? controllingPlayer, params GameScreen[] screensToLoad)
        {
            foreach (GameScreen screen in screenManager.GetScreens())
                screen.ExitScreen();

            screenManager.AddScreen(new LoadingScreen(loadingIsSlow, screensToLoad), controllingPlayer);
        }

        public override void Update(GameTime gameTime, bool otherScreenHasFocus, bool coveredByOtherScreen)
        {
            base.Update(gameTime, otherScreenHasFocus, coveredByOtherScreen);

            // The other screens are gone once this one is the only screen left.
            otherScreensAreGone = ScreenManager.GetScreens().Length == 1;

            if (otherScreensAreGone)
            {
                ScreenManager.RemoveScreen(this);

                foreach (GameScreen screen in screensToLoad)
                {
                    if (screen != null)
                        ScreenManager.AddScreen(screen, ControllingPlayer);
                }

                // A long load would otherwise make the game try to catch up.
                ScreenManager.Game.ResetElapsedTime();
            }
        }

        public override void Draw(GameTime gameTime)
        {
            if (loadingIsSlow && !otherScreensAreGone)
            {
                IGraphicsAccess ga = ScreenManager;
                Useful.BeginSpriteDraw(ga);
                Useful.DrawStringCentered(ga, Resources.Loading, ga.MenuFont, Resolution.VirtWidthOver2,
                    Resolution.VirtHeightOver2, 1, TitleColor * TransitionAlpha);
                Useful.EndSpriteDraw(ga);
            }
        }
    }
}
