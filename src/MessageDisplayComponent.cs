/*
 * Keeps a list of timed messages. ShowMessage formats and appends one, and Update ages every
 * message by the frame's elapsed game time and drops those past ShowTime. Draw stacks the rest
 * upward from the bottom of the virtual screen, each faded by its age. Drawing borrows the fonts
 * and sprite helpers of the first ScreenManager among the game's components, and draws nothing
 * while there is none.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;

namespace BidWhist
{
    /// <summary>
    /// Shows each message passed to ShowMessage for a while on top of the screens, newest at the
    /// bottom. It registers itself as the IMessageDisplay service.
    /// </summary>
    sealed class MessageDisplayComponent : DrawableGameComponent, IMessageDisplay
    {
        private static readonly TimeSpan ShowTime = TimeSpan.FromSeconds(3);
        private static readonly TimeSpan FadeTime = TimeSpan.FromSeconds(0.25);

        private sealed class Message
        {
            public string Text;
            public TimeSpan Age;
        }

        private List<Message> messages = new List<Message>();

        public MessageDisplayComponent(Game game) : base(game)
        {
            game.Services.AddService(typeof(IMessageDisplay), this);
        }

        public void ShowMessage(string message, params object[] parameters)
        {
            messages.Add(new Message { Text = string.Format(message, parameters) });
        }

        public override void Update(GameTime gameTime)
        {
            foreach (Message message in messages)
                message.Age += gameTime.ElapsedGameTime;
            // The removal happens on the first update where the age exceeds three seconds, so Draw
            // never sees a message with negative time left.
            messages.RemoveAll(m => m.Age > ShowTime);
        }

        public override void Draw(GameTime gameTime)
        {
            ScreenManager screenManager = Game.Components.OfType<ScreenManager>().FirstOrDefault();
            if (messages.Count == 0 || screenManager == null)
                return;

            IGraphicsAccess ga = screenManager;
            // The block is placed so its last line ends at the bottom: with three messages, the
            // first starts three line spacings above VirtHeight.
            float y = Resolution.VirtHeight - ga.MainFont.LineSpacing * messages.Count;
            Useful.BeginSpriteDraw(ga);
            foreach (Message message in messages)
            {
                TimeSpan left = ShowTime - message.Age;
                // Fades in over FadeTime and out over the last FadeTime.
                float alpha = (float)(Math.Min(message.Age.TotalSeconds, left.TotalSeconds) / FadeTime.TotalSeconds);
                // With the clamp, at age 0.1 s alpha is 0.1 / 0.25 = 0.4. From 0.25 s to 2.75 s
                // the ratio is at least 1, so the text draws at full colour.
                Useful.DrawStringCentered(ga, message.Text, ga.MainFont, Resolution.VirtWidthOver2, y,
                    1, GameScreen.SelectedEntryColor * MathHelper.Clamp(alpha, 0, 1));
                y += ga.MainFont.LineSpacing;
            }
            Useful.EndSpriteDraw(ga);
        }
    }
}
