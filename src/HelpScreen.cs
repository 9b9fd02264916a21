/*
 * Builds a help menu in which each topic entry on the left is paired with a slideshow of textures
 * drawn to its right. Each Topic adds its own menu entry while building its slides, so topics[i]
 * matches menuEntries[i]; Back is appended last and sits at index topics.Length. HandleInput lets
 * the Y button and the triggers, or the Y, A and D keys, control the highlighted topic's
 * slideshow. Draw restarts a slideshow when the selection changes, then slides the image with the
 * same transition offset as the entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace BidWhist
{
    sealed class HelpScreen : MenuScreen
    {
        /// <summary>
        /// 720 by 405 gives a 16:9 image area.
        /// </summary>
        const int ImageWidth = 720;
        const int ImageHeight = 405;

        private sealed class Topic
        {
            public Slideshow Slideshow;

            public Topic(string entryName, List<MenuEntry> menuEntries, params object[] slideParams)
            {
                // Adding the entry here, in construction order, is what keeps topic indexes equal
                // to menu entry indexes.
                menuEntries.Add(new MenuEntry(entryName));

                // Parameters come as texture/duration pairs, so four parameters give 4 / 2 + 1 = 3
                // as the count passed to Slideshow.
                int nSlides = slideParams.Length / 2 + 1;
                Slideshow = new Slideshow(nSlides);

                int i = 0;
                // A texture followed by a float gets that duration. A texture followed by anything
                // else uses AddSlide's default. Items that are not textures are skipped one at a
                // time.
                while (i < slideParams.Length)
                {
                    if (slideParams[i] is AssetsLibrary.Textures)
                    {
                        AssetsLibrary.Textures texture = (AssetsLibrary.Textures)slideParams[i];
                        ++i;
                        if (slideParams[i] is float)
                        {
                            float time = (float)slideParams[i];
                            Slideshow.AddSlide(texture, time);
                            ++i;
                        }
                        else
                            Slideshow.AddSlide(texture);
                    }
                    else
                        ++i;
                }
            }
        }

        private Topic[] topics;
        float entriesX;
        Rectangle rectangle;
        /// <summary>
        /// Starts at 0, so the first topic is not reset on the first Draw.
        /// </summary>
        int prevSelectedEntry;

        public HelpScreen()
            : base(Resources.Help)
        {
            {
                // Entries take the left quarter of the virtual width and start at an eighth of it.
                // The image is centred in the remaining width. For a virtual width of 1280:
                // menuLength 320, menuLeft 160, spaceLeft 960, imageLeft 320 + (960 - 720) / 2 =
                // 440.
                float menuLength = Resolution.VirtWidthOver2 / 2;
                float menuLeft = 0 + menuLength / 2;

                const float imageLength = ImageWidth;
                float spaceLeft = Resolution.VirtWidth - menuLength;
                float imageLeft = menuLength + (spaceLeft - imageLength) / 2;

                entriesX = menuLeft;
                int x = (int)imageLeft;

                const int y = 124;

                rectangle = new Rectangle(x, y, ImageWidth, ImageHeight);
            }

            // Each Topic appends its entry to menuEntries, so the order here is the on-screen
            // order of the topics.
            topics = new Topic[]
                {
                    new Topic(Resources.HelpControls, menuEntries,
                        AssetsLibrary.Textures.WhistControls, 2f,
                        AssetsLibrary.Textures.WhistControls, 3f
                    ),

                    new Topic(Resources.HelpPlayRules, menuEntries,
                        AssetsLibrary.Textures.WhistRules1, 20f,
                        AssetsLibrary.Textures.WhistRules2, 20f
                    ),

                    new Topic(Resources.HelpCredits, menuEntries,
                        AssetsLibrary.Textures.WhistCredits, 2f
                    ),

                    new Topic(Resources.HelpScore, menuEntries,
                        AssetsLibrary.Textures.WhistScore, 2f,
                        AssetsLibrary.Textures.WhistScore, 3f
                    )
                };


            // Back must be added after every topic; UpdateMenuEntryLocations positions the last
            // entry separately and the topics.Length checks exclude it.
            MenuEntry backMenuEntry = new MenuEntry(Resources.Back);
            backMenuEntry.Selected += OnCancel;
            menuEntries.Add(backMenuEntry);
        }

        public override void HandleInput(InputState input)
        {
            base.HandleInput(input);
            // Indexes at or past topics.Length belong to Back, which has no slideshow.
            if (selectedEntry < topics.Length)
            {
                Slideshow slideshow = topics[selectedEntry].Slideshow;

                PlayerIndex p;
                // The player index written to p is not used; only the press itself matters.
                if (input.IsNewButtonPress(Buttons.Y, ControllingPlayer, out p)
                    || input.IsNewKeyPress(Keys.Y, ControllingPlayer, out p))
                    slideshow.SetState(Slideshow.State.Toggle);

                if (input.IsNewButtonPress(Buttons.LeftTrigger, ControllingPlayer, out p)
                    || input.IsNewKeyPress(Keys.A, ControllingPlayer, out p))
                    slideshow.SetState(Slideshow.State.GoToPrev);

                if (input.IsNewButtonPress(Buttons.RightTrigger, ControllingPlayer, out p)
                    || input.IsNewKeyPress(Keys.D, ControllingPlayer, out p))
                    slideshow.SetState(Slideshow.State.GoToNext);
            }
        }

        /// <summary>
        /// Cancelling goes straight to the main menu instead of the base ExitScreen.
        /// </summary>
        protected override void OnCancel(PlayerIndex playerIndex)
        {
            ScreenManager.ReturnToMainMenu();
        }

        protected override void UpdateMenuEntryLocations()
        {
            // Squaring TransitionPosition eases the slide. Entries move up to 256 units left while
            // transitioning on and up to 512 right otherwise; Draw applies the same offset to the
            // image.
            float transitionOffset = (float)Math.Pow(TransitionPosition, 2);

            Vector2 position = new Vector2(entriesX, 150);

            if (ScreenState == ScreenState.TransitionOn)
                position.X -= transitionOffset * 256;
            else
                position.X += transitionOffset * 512;

            // Stacks every entry except the last by its height; Back then gets an extra 20-unit
            // gap below the topics.
            for (int i = 0; i < menuEntries.Count - 1; i++)
            {
                MenuEntry menuEntry = menuEntries[i];
                menuEntry.Position = position;
                position.Y += menuEntry.GetHeight(this);
            }
            position.Y += 20;
            menuEntries.Last().Position = position;
        }

        public override void Draw(GameTime gameTime)
        {
            base.Draw(gameTime);

            if (selectedEntry < topics.Length)
            {
                Slideshow slideshow = topics[selectedEntry].Slideshow;

                // A change of selection restarts the newly shown slideshow through Reset.
                if (prevSelectedEntry != selectedEntry)
                {
                    slideshow.Reset();
                    prevSelectedEntry = selectedEntry;
                }

                float transitionOffset = (float)Math.Pow(TransitionPosition, 2);

                float screenOffset = ScreenState == ScreenState.TransitionOn ? -transitionOffset * 256 : transitionOffset * 512;

                Rectangle rect = rectangle;
                // Shifts a copy, so the stored rectangle keeps its resting position.
                rect.X += (int)screenOffset;

                IGraphicsAccess IGA = ScreenManager;

                Useful.BeginSpriteDraw(IGA);

                slideshow.Draw(IGA, gameTime, ref rect, TransitionAlpha);

                Useful.DrawStringCentered(IGA,
                    "L Trigger - Previous Slide, R Trigger - Next Slide, Y - Toggle Auto",
                    IGA.MenuFont, new Vector2(rect.Center.X, rect.Bottom + 15), 0.8f, GameScreen.EntryColor);

                Useful.EndSpriteDraw(IGA);
            }
        }
    }
}
