/*
 * Provides modal text popups. The message box shows its text on a gradient panel over a darkened
 * screen, raises Accepted or Cancelled on select or cancel input, and then exits. The network
 * error variant turns an exception into a resource message, chosen by exception type and join
 * error, and shows it without the usage hint.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace BidWhist
{
    internal class MessageBoxScreen : GameScreen
    {
        private string message;

        public event EventHandler<PlayerIndexEventArgs> Accepted;
        public event EventHandler<PlayerIndexEventArgs> Cancelled;
        /// <summary>
        /// Constructs a new message box screen (use default usage text).
        /// </summary>
        public MessageBoxScreen(string message) : this(message, true)
        {
        }

        public MessageBoxScreen(string message, bool includeUsageText)
        {
            if (includeUsageText)
            {
                // The usage text is appended with nothing in between, so any spacing must come
                // from the resource string.
                this.message = message + Resources.MessageBoxUsage;
            }
            else
            {
                this.message = message;
            }

            IsPopup = true;
            // Because the off time is not zero, ExitScreen marks the screen as exiting so it fades
            // out over 0.2 s instead of vanishing at once.
            TransitionOnTime = TimeSpan.FromSeconds(.2);
            TransitionOffTime = TimeSpan.FromSeconds(.2);
        }

        public override void HandleInput(InputState input)
        {
            PlayerIndex playerIndex;

            // Select is tested first, so if select and cancel arrive in the same update only
            // Accepted fires; handlers run before ExitScreen is called.
            if (input.IsMenuSelect(ControllingPlayer, out playerIndex))
            {
                if (Accepted != null)
                    Accepted(this, new PlayerIndexEventArgs(playerIndex));
                
                ExitScreen();
            }
            else if (input.IsMenuCancel(ControllingPlayer, out playerIndex))
            {
                if (Cancelled != null)
                    Cancelled(this, new PlayerIndexEventArgs(playerIndex));

                ExitScreen();
            }
        }

        public override void Draw(GameTime gameTime)
        {
            IGraphicsAccess g = ScreenManager;
            SpriteFont font = g.MenuFont;

            // Darken down any other screens that were drawn beneath the popup.
            ScreenManager.FadeBackBufferToBlack(TransitionAlpha*2/3);

            // Center the message text in the viewport.
            Vector2 txtSize = font.MeasureString(message);
            // Centres the text in the virtual resolution, e.g. a 400×100 message on an 800×600
            // area starts at (200, 250).
            Vector2 txtPos = new Vector2((Resolution.VirtWidth - txtSize.X)/2, (Resolution.VirtHeight - txtSize.Y) / 2);
            // Pads the panel 32 px left and right and 16 px above and below, so that example gives
            // a 464×132 panel at (168, 234).
            Rectangle backgroundRectangle = new Rectangle((int)txtPos.X - 32, (int)txtPos.Y - 16, (int)txtSize.X + 64, (int)txtSize.Y + 32);

            Useful.BeginSpriteDraw(g);

            Texture2D gradientTexture = AssetsLibrary.GetTexture(AssetsLibrary.Textures.Gradient);
            g.SpriteBatch.Draw(gradientTexture, backgroundRectangle, Color.White * TransitionAlpha);

            g.SpriteBatch.DrawString(font, message, txtPos, EntryColor * TransitionAlpha);

            Useful.EndSpriteDraw(g);
        }
    }

    internal class NetworkErrorScreen : MessageBoxScreen
    {
        public NetworkErrorScreen (Exception exception)
            : base (GetErrorMessage (exception), false)
        {}

        private static string GetErrorMessage (Exception exception)
        {
            // Writes the full exception to the debug output before mapping it to a message.
            System.Diagnostics.Debug.WriteLine ("Network operation threw " + exception);
            // Privilege errors are checked first and split by trial mode, then the three known
            // join errors; any other join error falls through to the general checks below.
            if (exception is Microsoft.Xna.Framework.GamerServices.GamerPrivilegeException)
            {
                if (Microsoft.Xna.Framework.GamerServices.Guide.IsTrialMode)
                    return Resources.ErrorTrialMode;
                else
                    return Resources.ErrorGamerPrivilege;
            }
            Microsoft.Xna.Framework.Net.NetworkSessionJoinException
                joinException =
                exception as Microsoft.Xna.Framework.Net.NetworkSessionJoinException;
            if (joinException != null)
            {
                // Custom messages for known exception conditions
                switch (joinException.JoinError)
                {
                    case Microsoft.Xna.Framework.Net.NetworkSessionJoinError.SessionFull:
                        return Resources.ErrorSessionFull;
                    case Microsoft.Xna.Framework.Net.NetworkSessionJoinError.SessionNotFound:
                        return Resources.ErrorSessionNotFound;
                    case Microsoft.Xna.Framework.Net.NetworkSessionJoinError.SessionNotJoinable:
                        return Resources.ErrorSessionNotJoinable;
                }
            }
            // NetworkNotAvailableException is tested before NetworkException so it keeps its own
            // message; any other exception gets the unknown-error text.
            if (exception is Microsoft.Xna.Framework.GamerServices.NetworkNotAvailableException)
                return Resources.ErrorNetworkNotAvailable;
            else if (exception is Microsoft.Xna.Framework.GamerServices.NetworkException)
                return Resources.ErrorNetwork;
            else
                return Resources.ErrorUnknown;
        } // method GetErrorMessage
    }
}
