/*
 * Shows a menu with one mute toggle for each remote gamer in the network session, followed by a
 * resume entry. Mute state is never stored here. Each entry asks the getMutedGamer delegate on
 * every Update to rebuild its label. Selecting an entry reads the current state and passes the
 * opposite of this player's own mute to the muteGamer delegate. Entries are keyed by gamer Id and
 * drawn as a taller button with the gamertag above and the action below.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Net;
using System;

namespace BidWhist
{
    #region VoiceSettingsScreen
    sealed class VoiceSettingsScreen : MenuScreen
    {
        #region Nested Class
        sealed class MutedMenuEntry : MenuEntry
        {
            #region Constants
            /// <summary>
            /// Stretches the button texture vertically so it fits two lines of text.
            /// </summary>
            const float VerticalScaleFactor = 1.4f;
            #endregion

            #region Data
            /// <summary>
            /// Passed to both delegates to name the gamer being queried or muted.
            /// </summary>
            public byte GamerId;
            private string gamertag;
            #endregion

            #region Initialization
            /// <summary>
            /// Starts with empty text; the real label is set on each Update.
            /// </summary>
            public MutedMenuEntry(byte gamerId, string gamertag) :
                base(string.Empty)
            {
                GamerId = gamerId;
                this.gamertag = gamertag;
            }
            #endregion

            #region Update and Draw
            public override void Update(MenuScreen screen, bool isSelected, GameTime gameTime)
            {
                base.Update(screen, isSelected, gameTime);

                // Update the label
                VoiceSettingsScreen vss = screen as VoiceSettingsScreen;
                bool mutedByHim, mutedByMe;
                // Only mutedByMe decides whether the action is Mute or Unmute.
                vss.getMutedGamer(GamerId, out mutedByHim, out mutedByMe);
                if (mutedByMe)
                {
                    const string BeenMuted = "Muted by Me";
                    if (mutedByHim) text = "Unmute (" + BeenMuted + " and Him)";
                    else text = "Unmute (" + BeenMuted + ")";
                }
                else if (mutedByHim) text = "Mute (Muted by Him)";
                else text = "Mute";
            }
            public override void Draw(MenuScreen screen, bool isSelected, GameTime gameTime)
            {
                // Modify the alpha to fade text out during transitions
                Color c;
                Rectangle rct;
                if (isSelected)
                {
                    c = GameScreen.SelectedEntryColor;
                    rct = SelBttnRct;
                }
                else
                {
                    c = GameScreen.EntryColor;
                    rct = BttnRct;
                }

                c *= screen.TransitionAlpha;

                double time = gameTime.TotalGameTime.TotalSeconds;
                // pulsate ranges over 0..2, so the scale reaches at most 1.1 when the inherited
                // selectionFade is 1.
                float pulsate = (float)Math.Sin(time * 6) + 1;

                float scale = 1 + pulsate * 0.05f * (selectionFade);

                // Draw text, centered on the middle of each line.
                ScreenManager screenManager = screen.ScreenManager;
                SpriteBatch spriteBatch = screenManager.SpriteBatch;
                SpriteFont font = screenManager.MenuFont;

                spriteBatch.Draw(AssetsLibrary.GetTexture(AssetsLibrary.Textures.MenuButtons), position, rct,
                    Color.White * screen.TransitionAlpha, 0, new Vector2(123, 28),
                    new Vector2(scale, scale * VerticalScaleFactor), SpriteEffects.None, 0);

                Vector2 origin = font.MeasureString(gamertag);
                // Text wider than 220 pixels is shrunk to fit; a width of 330 gives 220 / 330 ≈
                // 0.667.
                float scalex = origin.X <= 220 ? 1 : 220 / origin.X;
                // An origin at 5/6 of the height puts the gamertag mostly above position. The
                // action text below uses 1/6, so the two lines stack around the button center.
                origin = new Vector2(origin.X / 2, 5 * origin.Y / 6);
                spriteBatch.DrawString(font, gamertag, position, c, 0, origin,
                    scale * scalex, SpriteEffects.None, 0);

                origin = font.MeasureString(text);
                scalex = origin.X <= 220 ? 1 : 220 / origin.X;
                origin = new Vector2(origin.X / 2, origin.Y / 6);
                spriteBatch.DrawString(font, text, position, c, 0, origin,
                    scale * scalex, SpriteEffects.None, 0);
            }
            public override int GetHeight(MenuScreen screen)
            {
                // Fixed height that leaves room for the stretched two-line button.
                return 72;
            }
            #endregion
        }
        #endregion
        #region Data
        private PlayTable.GetMutedGamerDelegate getMutedGamer;
        private PlayTable.MuteGamerDelegate muteGamer;
        #endregion

        #region Initialization
        public VoiceSettingsScreen(NetworkSession networkSession,
            PlayTable.GetMutedGamerDelegate getMutedGamer, PlayTable.MuteGamerDelegate muteGamer) :
            base(Resources.VoiceSettings)
        {
            this.getMutedGamer = getMutedGamer;
            this.muteGamer = muteGamer;

            foreach (NetworkGamer gamer in networkSession.AllGamers)
            {
                // Local gamers are skipped, so only remote players can be muted.
                if (gamer.IsLocal) continue;

                MutedMenuEntry m = new MutedMenuEntry(gamer.Id, gamer.Gamertag);
                m.Selected += OnMute;
                MenuEntries.Add(m);
            }

            // Add an entry to let the user continue.
            MenuEntry continueGameMenuEntry = new MenuEntry(Resources.ResumeGame);
            // Resume uses the cancel handler, so it behaves the same as backing out.
            continueGameMenuEntry.Selected += OnCancel;
            MenuEntries.Add(continueGameMenuEntry);
        }
        #endregion

        #region Handle Input
        void OnMute(object sender, PlayerIndexEventArgs e)
        {
            // Only MutedMenuEntry instances subscribe to this handler, so the cast matches the
            // sender.
            MutedMenuEntry mme = sender as MutedMenuEntry;

            bool mutedByHim, mutedByMe;
            getMutedGamer(mme.GamerId, out mutedByHim, out mutedByMe);
            // Only this player's own mute is flipped; mutedByHim is read but not used.
            mutedByMe = !mutedByMe;
            muteGamer(mme.GamerId, mutedByMe);
        }
        #endregion
    }
    #endregion
}
