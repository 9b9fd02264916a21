/*
 * Runs a help menu that lists topics plus a Back entry, plays the selected topic's video clip
 * full-screen and then shows the topic's text columns once the clip ends. A change of selection is
 * noticed while drawing, which sets the ToChange state. Update then calls PrepareVideoThread to
 * stop the player and start the new clip, or to go straight to Stopped. Each draw polls the
 * player, moving Prepare to Playing and Playing to Stopped. Text is drawn only in Stopped. Topic
 * wraps its text lazily on first draw, using static column bounds that the screen's constructor
 * sets before any topic exists.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Input.Touch;
using Microsoft.Xna.Framework.Media;
using System.Collections.Generic;
using System.Linq;

namespace BidWhist
{
    /// <summary>
    /// The Help MenuScreen
    /// </summary>
    sealed class HelpScreenOLD : MenuScreen
    {
        #region Fields and Types

        /// <summary>
        /// One entry of the help screens
        /// </summary>
        sealed class Topic
        {
            /// <summary>
            /// Multiplies the measured width during wrapping; at 1 it leaves measurements
            /// unchanged.
            /// </summary>
            public const float TextFontScale = 1f;

            /// <summary>
            /// Shared by every Topic; the screen constructor overwrites both values before building
            /// topics, and a topic's texts split this width into equal columns.
            /// </summary>
            public static float MinTextX = 0f;
            public static float TotalTextWidth = 500f;
            public static readonly Color TextColor = EntryColor;

            /// <summary>
            /// Holds a private copy of the texts; GetText replaces entries in place with their
            /// wrapped versions.
            /// </summary>
            string[] texts;
            /// <summary>
            /// One flag for the whole topic: true means GetText returns stored strings unchanged,
            /// so topics built with textNeedsWrap false are never wrapped.
            /// </summary>
            bool wrapped;
            string videoFileName;


            public int NumTexts { get { return texts.Length; } }
            public string VideoFileName { get { return videoFileName; } }
            

            public Topic(string entryName,
                    List<MenuEntry> menuEntries, string videoFileName,
                    bool textNeedsWrap,
                    params string[] texts)
            {
                // Adding the menu entry here makes topic order match menu entry order, so
                // selectedEntry indexes topics directly.
                menuEntries.Add(new MenuEntry(entryName));
                this.texts = new string[texts.Length];
                for (int i = 0; i < texts.Length; i++)
                    this.texts[i] = texts[i];
                wrapped = !textNeedsWrap;
                this.videoFileName = videoFileName;
            }


            /// <summary>
            /// Returns text i and, through x, the left edge of its column; the first call on an
            /// unwrapped topic wraps the text and stores the result.
            /// </summary>
            public string GetText(int i, SpriteFont font, out float x)
            {
                // Wrap text if in portrait mode.
                if (!wrapped)
                {
                    // Greedy wrap: words are appended to the current line until the measured line
                    // would exceed the column width. A single word wider than the column is never
                    // split.
                    string[] words = texts[i].Split(' ');
                    string line = string.Empty;
                    string text = string.Empty;
                    // With TotalTextWidth 800 and two texts, each column is 400 units wide.
                    float lineWidth = TotalTextWidth / texts.Length;

                    foreach (string word in words)
                    {
                        // Measures the line with the candidate word but without its trailing
                        // space.
                        if (font.MeasureString(line + word).X * TextFontScale > lineWidth)
                        {
                            text += line + '\n';
                            line = word + ' ';
                        }
                        else
                        {
                            line += word + ' ';
                        }
                    }

                    // The final partial line is appended without a newline and keeps its trailing
                    // space.
                    texts[i] = text + line;
                    wrapped = true;
                }

                // Example: MinTextX 400, TotalTextWidth 800, two texts gives x = 400 for column 0
                // and 800 for column 1.
                x = MinTextX + i * TotalTextWidth / texts.Length;
                return texts[i];
            }
        }

        /// <summary>
        /// The video player state
        /// </summary>
        enum VideoState
        {
            /// <summary>
            /// Thread not running, no video player allocated
            /// </summary>
            Disposed,
            
            /// <summary>
            /// Waiting to play/show help text, action button not visible to 
            /// prevent player from selecting another topic before thread is 
            /// done
            /// </summary>
            Stopped,
            
            /// <summary>
            /// Waiting for new help to be ready to minimize latency
            /// </summary>
            Prepare,
            
            /// <summary>
            /// Video clip playing, overlays action button to show active 
            /// thread
            /// </summary>
            Playing,
            
            /// <summary>
            /// Change video clip waiting for video to stop.  Will change to
            /// prepare state after starting thread.
            /// </summary>
            ToChange
        }

        /// <summary>
        /// Content to show for each topic
        /// </summary>
        Topic[] topics;
        /// <summary>
        /// Left edge of the menu column, set once in the constructor.
        /// </summary>
        float entriesX;
        /// <summary>
        /// Starts at -1 so the first draw always counts as a selection change and starts the first
        /// topic's clip.
        /// </summary>
        int prevSelectedEntry;

        VideoPlayer player;
        /// <summary>
        /// Drives what DrawTopicContent shows; only Stopped shows topic text.
        /// </summary>
        VideoState videoState;

        /// <summary>
        /// Location of the first menu entry
        /// </summary>
        protected override Vector2 EntriesStartPos
        {
            // Uses the same y of 150 as UpdateMenuEntryLocations and the text baseline in
            // DrawTopicContent.
            get { return new Vector2(entriesX, 150); }
        }

        #endregion

        #region Initialization


        /// <summary>
        /// Create a new instance of this class
        /// </summary>
        public HelpScreenOLD()
            : base(Resources.Help)
        {
            // Set help text
            float halfWidth = Resolution.VirtWidthOver2 / 2 ;
            // Example: with VirtWidthOver2 640 and VirtWidth 1280, halfWidth is 320, entries start
            // at 160, text starts at 400 and spans 800.
            float rightMargin = 80;
            entriesX = 0f + halfWidth / 2;
            Topic.MinTextX = halfWidth + rightMargin;
            Topic.TotalTextWidth = Resolution.VirtWidth - Topic.MinTextX - rightMargin;

            // Each constructor call appends its menu entry, so this array order sets menu order;
            // only the controls topic has two columns and skips wrapping.
            topics = new Topic[] {
                new Topic(Resources.HelpControls, menuEntries,
                    CustomVideoPlayer.VideoHelpControlsXboxFileName,
                    false,
                    Resources.HelpControlsText1,
                    Resources.HelpControlsXboxText2),
                new Topic(Resources.HelpPlayRules, menuEntries,
                    CustomVideoPlayer.VideoHelpPlayRulesFileName,
                    true,
                    Resources.HelpPlayRulesText),
                new Topic(Resources.HelpCredits, menuEntries,
                    CustomVideoPlayer.VideoHelpCreditsFileName,
                    true,
                    Resources.HelpCreditsText),
            };

            // Back
            MenuEntry backEntry = new MenuEntry(Resources.Back);
            // Back must be added after every topic, because UpdateMenuEntryLocations treats the
            // last entry as Back and gives it extra spacing.
            backEntry.Selected += OnCancel;
            menuEntries.Add(backEntry);

            prevSelectedEntry = -1;
        }


        public override void LoadContent()
        {
            player = new VideoPlayer();
            // The player exists but stays idle until the first draw flags a change.
            videoState = VideoState.Disposed;

            base.LoadContent();
        }


        public override void UnloadContent()
        {
            if (player != null)
            {
                // State is set to Disposed before the player is released so a later draw does not
                // read a texture from it.
                videoState = VideoState.Disposed;
                player.Pause();
                player.Stop();
                player.Dispose();
                player = null;
            }

            base.UnloadContent();
        }


        #endregion

        #region Handle User Input


		/// <summary>
		/// Handles the back button being pressed.
		/// </summary>
		protected override void OnCancel(PlayerIndex playerIndex)
		{
			ScreenManager.ReturnToMainMenu(null);
		}


		/// <summary>
		/// Updates the locations of the menu entries.
		/// </summary>
		protected override void UpdateMenuEntryLocations()
		{
			// Squaring the transition position eases the slide. For example, a position of 0.5
			// gives 0.25, which is 64 units left while transitioning on or 128 units right while
			// transitioning off.
			float transitionOffset = (float)System.Math.Pow(TransitionPosition, 2);
            Vector2 pos = new Vector2(entriesX, 150);
            
            if (ScreenState == ScreenState.TransitionOn)
                pos.X -= transitionOffset * 256;
            else
                pos.X += transitionOffset * 512;

            // Stacks every entry except the last one (Back) using each entry's own height.
            for (int i = 0; i < menuEntries.Count - 1; i++)
            {
                MenuEntry entry = menuEntries[i];
                entry.Position = pos;
                pos.Y += entry.GetHeight(this);
            }

            pos.Y += 20;    // extra spacing before 'Back'
            menuEntries.Last().Position = pos;

        } // UpdateMenuEntryLocations


		#endregion

		#region Update and Draw


        public override void Update(GameTime gameTime, 
                bool otherScreenHasFocus, bool coveredByOtherScreen)
        {
            base.Update(gameTime, otherScreenHasFocus, coveredByOtherScreen);

            // Only ToChange is handled here; the draw pass sets that state and this loads and
            // starts the clip.
            if (videoState == VideoState.ToChange)
            {
                PrepareVideoThread();   // start thread
            }
        }


		/// <summary>
		/// Draws the help screens.
		/// </summary>
		public override void Draw(GameTime gameTime)
		{
            // Draw background
            DrawTopicContent(ScreenManager);

			// Draw the menu
			base.Draw(gameTime);
        }


        /// <summary>
        /// Besides drawing, this advances the video state by polling the player, so transitions
        /// happen only while the screen is drawn.
        /// </summary>
        private void DrawTopicContent(IGraphicsAccess ga)
        {
            if (prevSelectedEntry != selectedEntry)
            {
                // Change video
                videoState = VideoState.ToChange;
                prevSelectedEntry = selectedEntry;
            }

            // The Back entry has no topic, so nothing is drawn; the ToChange set above still lets
            // Update move the state to Stopped.
            if (selectedEntry >= topics.Length)
                return;

            Texture2D videoTex = null;
            if ((player != null) && (videoState != VideoState.Disposed))
            {
                // Any exception from GetTexture counts as no frame for this draw, and the method
                // goes on to the text and state checks.
                try
                {
                    videoTex = player.GetTexture();
                }
                catch
                {
                    videoTex = null;
                }
                if (videoTex != null)
                {
                    Useful.BeginSpriteDraw(ga);
                    // Stretches the frame over the whole virtual screen, faded with the screen
                    // transition.
                    ga.SpriteBatch.Draw(
                            videoTex,
                            new Rectangle(0, 0, Resolution.VirtWidth, Resolution.VirtHeight),
                            Color.White * TransitionAlpha);
                    Useful.EndSpriteDraw(ga);
                }
            }

            SpriteFont font = ga.MenuFont;
            float transitionOffset = (float)System.Math.Pow(TransitionPosition, 2);
            // Uses the same offsets as the menu entries, so the text slides with them.
            float firstTextPos = ScreenState == ScreenState.TransitionOn 
                    ? -transitionOffset * 256 
                    : transitionOffset * 512;
            // Raises the text by half a line from the menu's y of 150.
            float y = 150 - font.LineSpacing / 2;

            // Text is hidden while a clip is preparing or playing.
            if (videoState == VideoState.Stopped)  // not to show text during video
            {
                Useful.BeginSpriteDraw(ga);
                Topic topic = topics[selectedEntry];
                for (int i = 0; i < topic.NumTexts; i++)
                {
                    float x;
                    string text = topic.GetText(i, font, out x);
                    ga.SpriteBatch.DrawString(font, text, new Vector2(x + firstTextPos, y),
                            Topic.TextColor * TransitionAlpha);
                }
                Useful.EndSpriteDraw(ga);
            }
            else if (videoState == VideoState.Playing)
            {
                // The clip is not looped, so it reaching Stopped marks the end of playback.
                if (player.State == MediaState.Stopped)
                    videoState = VideoState.Stopped;    // not to show action button now
            }
            else if (videoState == VideoState.Prepare)
            {
                // Waits for the player to report Playing before polling for the clip's end.
                if (player.State == MediaState.Playing)
                    videoState = VideoState.Playing;
            } 

        } // DrawTopicContent


        #endregion

        #region Access Video File and Player


        void PrepareVideoThread()
        {
            // Stops any clip still running before the newly selected topic starts.
            if (player.State != MediaState.Stopped)
            {
                player.Stop();
            }

            if (selectedEntry < topics.Length)
            {
                string fileName = topics[selectedEntry].VideoFileName;
                if (fileName != null)
                {
                    Video video = ScreenManager.Content.Load<Video>(fileName);
                    player.IsLooped = false;
                    player.Play(video);
                    // Volume follows the game's music volume, set each time a clip starts.
                    player.Volume = SoundEngine.MusicVolume;

                    // Prepare makes DrawTopicContent poll until playback has actually begun.
                    videoState = VideoState.Prepare;    // start polling
                }
                else
                    videoState = VideoState.Stopped;    // show text content
            }
            else
                videoState = VideoState.Stopped;

        } // PrepareVideoThread


        #endregion
    }
}
