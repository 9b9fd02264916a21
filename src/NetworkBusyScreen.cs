using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Net;

namespace BidWhist
{
    /// <summary>
    /// This screen shows a text message to indicate that some kind of network access is in progress.
    /// We abort the screen when the async operation completes, and fire an event so our constructor's
    /// caller can find out the results.
    /// </summary>
    class NetworkBusyScreen : GameScreen
    {
        // The async operation we are waiting for. We abort the screen when this operation completes.
        IAsyncResult asyncResult;

        // Event fired when the async operation completes.
        public event EventHandler<OperationCompletedEventArgs> OperationCompleted;

        public NetworkBusyScreen(IAsyncResult asyncResult)
        {
            this.asyncResult = asyncResult;

            // As a popup, the screens below keep drawing and are not treated as covered.
            IsPopup = true;
            TransitionOnTime = TimeSpan.FromSeconds(0.1);
            TransitionOffTime = TimeSpan.FromSeconds(0.2);
        }

        public override void Update(GameTime gameTime, bool otherScreenHasFocus, bool coveredByOtherScreen)
        {
            base.Update(gameTime, otherScreenHasFocus, coveredByOtherScreen);

            // Check whether the async operation has completed.
            if(asyncResult != null && asyncResult.IsCompleted)
            {
                // Fire the completion event.
                if (OperationCompleted != null)
                {
                    // Fired before ExitScreen, so the handler can load new screens while this one
                    // still holds the manager.
                    OperationCompleted(this, new OperationCompletedEventArgs(asyncResult));
                }

                ExitScreen();
                // Clearing the result makes the event fire only once, even though the screen keeps
                // updating while it transitions off.
                asyncResult = null;
            }
        }

        public override void Draw(GameTime gameTime)
        {
            SpriteFont font = ScreenManager.MenuFont;
            string message = Resources.NetworkBusy;
            Texture2D texture = AssetsLibrary.GetTexture(AssetsLibrary.Textures.Gradient);
            Texture2D icon = AssetsLibrary.GetTexture(AssetsLibrary.Textures.Cat);
            // The icon is treated as square: its width is used for both dimensions.
            Vector2 iconSize = new Vector2(icon.Width);

            Vector2 textSize = font.MeasureString(message);
            textSize.X = Math.Max(textSize.X, iconSize.X);
            // Block height is text plus icon plus a 16 px gap; width is the wider of the text and
            // the icon.
            textSize.Y += iconSize.Y + 16;
            
            Vector2 position = new Vector2(
                (Resolution.VirtWidth - textSize.X) / 2,
                (Resolution.VirtHeight - textSize.Y) / 2);

            // Center the message text in the viewport.
            Rectangle background = new Rectangle(
                (int)position.X - 32, (int)position.Y - 16,
                (int)textSize.X + 64, (int)textSize.Y + 32);
            Color color = Color.White * TransitionAlpha;
            IGraphicsAccess graphics = ScreenManager;
            Useful.BeginSpriteDraw(graphics);
            graphics.SpriteBatch.Draw(texture, background, color);

            // Draw the text itself.
            graphics.SpriteBatch.DrawString(font, message, position, EntryColor * TransitionAlpha);

            // Also draw a rotating cat.
            float actionAngle = (float)gameTime.TotalGameTime.TotalSeconds * 3f;
            // The cat sits centred under the text; the origin of iconSize / 2 makes it rotate
            // about its own centre.
            Vector2 catPosition = new Vector2(
                position.X + textSize.X / 2,
                position.Y + textSize.Y - iconSize.Y / 2
                );
            graphics.SpriteBatch.Draw(icon, catPosition, null, color,
                actionAngle, iconSize / 2, 1f, SpriteEffects.None, 0);
            Useful.EndSpriteDraw(graphics);
        }
    }
}
