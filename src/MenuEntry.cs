/*
 * Draws menu entries as a button sprite with centred text that pulses while selected. The base
 * entry fades its selection state in Update, draws at Position in Draw, and raises Selected plus a
 * press sound from OnSelectEntry. GetHeight gives the spacing the menu uses between entries. The
 * slider subclass draws a taller button with a label above a value line and takes left/right input
 * through ReceiveInput. The viewport slider maps that input onto Resolution.InterpolationFactor.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace BidWhist
{
    /// <summary>
    /// Helper class represents a single entry in a MenuScreen. By default this
    /// just draws the entry text string, but it can be customized to display menu
    /// entries in different ways. This also provides an event that will be raised
    /// when the menu entry is selected.
    /// </summary>
    internal class MenuEntry
    {
        public const int BttnsSpacing = 52;

        protected const int BttnInsideWidth = 220;
        /// <summary>
        /// The button frame is 246 by 56 pixels and is drawn around its centre (123, 28); the
        /// selected frame sits at x = 256 in the same texture.
        /// </summary>
        protected const int WidthBttn = BttnInsideWidth + 26;
        protected const int WidthBttnOver2 = WidthBttn/2;
        protected const int HeightBttnOver2 = 56/2;

        protected static readonly Rectangle BttnRct         = new Rectangle(0, 0, WidthBttn, HeightBttnOver2*2);
        protected static readonly Rectangle SelBttnRct      = new Rectangle(256, 0, BttnRct.Width, BttnRct.Height);

        /// <summary>
        /// Gets or sets the text of this menu entry.
        /// </summary>
        public string Text
        {
            get { return text; }
            set { text = value; }
        }

        /// <summary>
        /// Property to get/set the position of this menu entry.
        /// </summary>
        public Vector2 Position
        {
            get { return position; }
            set { position = value; }
        }

        public float Width
        {
            // Turns a pixel width into a horizontal scale for the button sprite only, e.g. Width =
            // 492 gives widthScale 2; the text keeps its size.
            set { widthScale = value/WidthBttn; }
        }

        public bool SkipOver
        {
            get { return skipOver; }
            set { skipOver = value; }
        }

        protected string text;

        /// <summary>
        /// Runs from 0 (not selected) to 1 (fully selected) and sets how strongly the entry pulses.
        /// </summary>
        protected float selectionFade;

        protected Vector2 position;

        protected float widthScale;
        protected bool skipOver;

        public event EventHandler<PlayerIndexEventArgs> Selected;

        /// <summary>
        /// Subscribers run before the press sound, and the sound plays even when nobody is
        /// subscribed.
        /// </summary>
        protected internal virtual void OnSelectEntry(PlayerIndex playerIndex)
        {
            if (Selected != null)
                Selected(this, new PlayerIndexEventArgs(playerIndex));
            
            SoundEngine.PlaySFX(AssetsLibrary.SFX.ButtonPress);
        }

        public MenuEntry(string text)
        {
            this.text = text;
            widthScale = 1.0f;
        }

        public virtual void Update(MenuScreen screen, bool isSelected, GameTime gameTime)
        {
            // When the menu selection changes, entries gradually fade between
            // their selected and deselected appearance, rather than instantly
            // popping to the new state.
            float fadeSpeed = (float) gameTime.ElapsedGameTime.TotalSeconds*4;

            // At 4 units per second a full fade takes 0.25 s, and Min/Max keep the value within 0
            // to 1.
            if (isSelected)
                selectionFade = Math.Min(selectionFade + fadeSpeed, 1);
            else
                selectionFade = Math.Max(selectionFade - fadeSpeed, 0);
        }

        public virtual void Draw(MenuScreen screen, bool isSelected, GameTime gameTime)
        {
            Color entryColor;
            Rectangle bttnRct;

            if (isSelected)
            {
                entryColor = GameScreen.SelectedEntryColor;
                bttnRct = SelBttnRct;
            }
            else
            {
                entryColor = GameScreen.EntryColor;
                bttnRct = BttnRct;
            }

            double time = gameTime.TotalGameTime.TotalSeconds;

            // pulsate ranges from 0 to 2 with a period of about 1.05 s (2π/6), so a fully selected
            // entry scales between 1.0 and 1.1 while an unselected one stays at 1.
            float pulsate = (float) Math.Sin(time*6) + 1;

            float scale = 1 + pulsate*0.05f*selectionFade;

            ScreenManager screenManager = screen.ScreenManager;
            SpriteBatch spriteBatch = screenManager.SpriteBatch;
            SpriteFont font = screenManager.MenuFont;

            spriteBatch.Draw(AssetsLibrary.GetTexture(AssetsLibrary.Textures.MenuButtons),
                             position,
                             bttnRct,
                             Color.White*screen.TransitionAlpha,
                             0, // Rotation
                             new Vector2(WidthBttnOver2, HeightBttnOver2), // Origin
                             new Vector2(scale*widthScale, scale), // Scale
                             SpriteEffects.None,
                             0); // Depth

            // Using half the measured size as the origin centres the text on Position, the same
            // point the button is centred on.
            Vector2 origin = font.MeasureString(text)*0.5f;

            spriteBatch.DrawString(font, text, position, entryColor*screen.TransitionAlpha, 0, origin, scale, SpriteEffects.None, 0);
        }

        public virtual int GetHeight(MenuScreen screen)
        {
            return BttnsSpacing;
        }
    }

    internal abstract class SliderMenuEntry : MenuEntry
    {
        private const float VerticalScaleFactor = 1.4f;

        protected string baseName;

        /// <summary>
        /// Text starts empty and holds the value line; ViewportMenuEntry fills it in Update.
        /// </summary>
        public SliderMenuEntry(string baseName) : base (string.Empty)
        {
            this.baseName = baseName;
        }

        public override void Draw(MenuScreen screen, bool isSelected, GameTime gameTime)
        {
            Color entryColor;
            Rectangle bttnRct;

            if (isSelected)
            {
                entryColor = GameScreen.SelectedEntryColor;
                bttnRct = SelBttnRct;
            }
            else
            {
                entryColor = GameScreen.EntryColor;
                bttnRct = BttnRct;
            }

            entryColor *= screen.TransitionAlpha;

            double time = gameTime.TotalGameTime.TotalSeconds;

            float pulsate = (float) Math.Sin(time*6) + 1;

            float scale = 1 + pulsate*0.05f*selectionFade;

            ScreenManager screenManager = screen.ScreenManager;
            SpriteBatch spriteBatch = screenManager.SpriteBatch;
            SpriteFont font = screenManager.MenuFont;

            // The vertical scale is multiplied by 1.4 so the button is tall enough for the label
            // and value lines.
            spriteBatch.Draw(AssetsLibrary.GetTexture(AssetsLibrary.Textures.MenuButtons),
                             position,
                             bttnRct,
                             Color.White*screen.TransitionAlpha,
                             0, // Rotation
                             new Vector2(WidthBttnOver2, HeightBttnOver2), // Origin
                             new Vector2(scale, scale*VerticalScaleFactor), // Scale
                             SpriteEffects.None,
                             0); // Depth

            Vector2 origin = font.MeasureString(baseName);
            // The label's origin sits 5/6 of the way down its height and the value text's origin
            // only 1/6 down, so the label draws mostly above Position and the value mostly below
            // it.
            origin = new Vector2(origin.X/2, 5*origin.Y/6);
            spriteBatch.DrawString(font, baseName, position, entryColor, 0, origin, scale, SpriteEffects.None, 0);

            origin = font.MeasureString(text);
            origin = new Vector2(origin.X/2, origin.Y/6);
            spriteBatch.DrawString(font, text, position, entryColor, 0, origin, scale, SpriteEffects.None, 0);
        }

        public override int GetHeight(MenuScreen screen)
        {
            // 52 × 1.4 = 72.8, truncated to 72 pixels of spacing.
            return (int)(BttnsSpacing*VerticalScaleFactor);
        }

        public abstract void ReceiveInput(InputState input, PlayerIndex? controllingPlayer);
    }

    internal sealed class ViewportMenuEntry : SliderMenuEntry
    {
        public ViewportMenuEntry(string baseName) : base (baseName)
        {

        }

        public override void Update(MenuScreen screen, bool isSelected, GameTime gameTime)
        {
            base.Update(screen, isSelected, gameTime);

            // Shows the inverse of the factor as a whole percentage, e.g. InterpolationFactor 0.3
            // displays "< 70% >".
            float viewport = 1 - Resolution.InterpolationFactor;
            Text = string.Format("< {0:F0}% >", viewport*100);
        }

        public override void ReceiveInput(InputState input, PlayerIndex? controllingPlayer)
        {
            // Left raises the factor by 0.1, which lowers the shown percentage, and right lowers
            // it; both are clamped to 0 to 1, and only one direction applies per call, with left
            // checked first.
            float viewport = Resolution.InterpolationFactor; // Notice how the interpolation factor is inverted

            if (input.IsMenuLeft(controllingPlayer))
            {
                viewport += 0.10f;
                if (viewport > 1)
                    viewport = 1;

                Resolution.InterpolationFactor = viewport;
            }
            else if (input.IsMenuRight(controllingPlayer))
            {
                viewport -= 0.10f;
                if (viewport < 0)
                    viewport = 0;

                Resolution.InterpolationFactor = viewport;
            }
        }
    }
}
