using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace BidWhist
{
    /// <summary>
    /// Background screen that draws a slideshow over the full screen. The user can
    /// toggle the slideshow or step to the previous or next slide.
    /// </summary>
    internal abstract class SlideshowBackScreen : GameScreen
    {
        protected Slideshow slideshow;

        public SlideshowBackScreen()
        {
            TransitionOnTime = TimeSpan.FromSeconds(0.5);
            TransitionOffTime = TimeSpan.FromSeconds(0.5);
            // Every derived screen adds its slides to this slideshow in its own constructor.
            slideshow = new Slideshow(4);
        }

        public override void Update(GameTime gameTime, bool otherScreenHasFocus, bool coveredByOtherScreen)
        {
            // Execute base method with coveredByOtherScreen set to false, as we always stay visible
            base.Update(gameTime, otherScreenHasFocus, false);

            // Slideshow keys are read only while the screen is active, so they do not act during
            // transitions.
            if (ScreenState == ScreenState.Active)
            {
                InputState input = ScreenManager.GetInputState();
                PlayerIndex currentPlayer;

                // When button Y or key Y is pressed
                if (input.IsNewButtonPress(Buttons.Y, ControllingPlayer, out currentPlayer) || input.IsNewKeyPress(Keys.Y, ControllingPlayer, out currentPlayer))
                    slideshow.SetState(Slideshow.State.Toggle);

                // When the left trigger or key A is pressed
                if (input.IsNewButtonPress(Buttons.LeftTrigger, ControllingPlayer, out currentPlayer) || input.IsNewKeyPress(Keys.A, ControllingPlayer, out currentPlayer))
                    slideshow.SetState(Slideshow.State.GoToPrev);

                // When the right trigger or key D is pressed
                if (input.IsNewButtonPress(Buttons.RightTrigger, ControllingPlayer, out currentPlayer) || input.IsNewKeyPress(Keys.D, ControllingPlayer, out currentPlayer))
                    slideshow.SetState(Slideshow.State.GoToNext);
            }
        }

        public override void Draw(GameTime gameTime)
        {
            // Drawn on the full virtual screen, so the slide covers the whole area behind the
            // menus.
            Rectangle fullscreen = new Rectangle(0, 0, Resolution.VirtWidth, Resolution.VirtHeight);

            IGraphicsAccess gAccess = ScreenManager;

            Useful.BeginSpriteDraw(gAccess);
            slideshow.Draw(gAccess, gameTime, ref fullscreen, TransitionAlpha);
            Useful.EndSpriteDraw(gAccess);
        }
    }
}
