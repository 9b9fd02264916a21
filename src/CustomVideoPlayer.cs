/*
 * Wraps an XNA VideoPlayer in a small state machine so a video can be loaded, started or held
 * paused, and read as a frame texture. LoadContent must run first: it loads a blank texture and
 * the video, creates the player and enters Loaded. Play, Stop and the constructor only record a
 * command or reset state. Update, called each frame, turns a Loaded player into a paused Prepared
 * one or a Playing one, and resumes a Prepared one once Play is requested.
 */
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Media;
using Microsoft.Xna.Framework;



namespace BidWhist
{
    sealed class CustomVideoPlayer
    {



        public static readonly string VideoIntroFileName = "MainComp";
        public static readonly string VideoMainFileName = "MainComp";
        public static readonly string VideoSinglePlayerFileName = "Placeholder";
        public static readonly string VideoLobbyFileName = "Placeholder";
        public static readonly string VideoOptionsFileName = "Placeholder";
        public static readonly string VideoHelpControlsPCFileName = "Placeholder";
        public static readonly string VideoHelpControlsXboxFileName = "Placeholder";
        public static readonly string VideoHelpPlayRulesFileName = "Placeholder";
        public static readonly string VideoHelpCreditsFileName = "Placeholder";





        enum State
        {
            Disposed, Loaded, Prepared, Playing
        }
        enum Command
        {
            None, ToPlay
        }

        string videoFileName;
        Video video;
        VideoPlayer player;

        State state;
        Command command;



        bool looped;
        Texture2D blank;
        

        /// <summary>
        /// Falls back to the blank texture whenever no frame can be shown: before playback, while
        /// Prepared, or when GetTexture returns null.
        /// </summary>
        public Texture2D FrameTex
        {
            get { if (state != State.Playing) return blank; else { Texture2D tex = player.GetTexture(); return (tex != null) ? tex : blank; } }
        }

        public bool Looped
        {
            get { return looped; }
            set { looped = value; }
        }

        public bool Finished
        {
            get { return ((state == State.Playing) && (player.State == MediaState.Stopped)); }
        }





        /// <summary>
        /// startImmediate true queues Play and turns looping on, so the first Update after
        /// LoadContent starts the video looping; false makes that Update start it paused until Play
        /// is called.
        /// </summary>
        public CustomVideoPlayer(string videoFileName, bool startImmediate)
        {
            this.videoFileName = videoFileName;
            state = State.Disposed;
            if (startImmediate)
            {
                command = Command.ToPlay;
                looped = true;
            }
            else
            {
                command = Command.None;
                looped = false;
            }
        }



        public void Play()
        {
            command = Command.ToPlay;
        }

        /// <summary>
        /// Returning to Loaded makes the next Update play the video again and, with the command
        /// cleared, pause it, so a later Play starts from the beginning.
        /// </summary>
        public void Stop()
        {
            if (player != null)
            {
                player.Stop();
                command = Command.None;
                state = State.Loaded;
            }
        }

        public void PrepareForNextTime()
        {
            if (player != null)
            {
                state = State.Loaded;
            }
        }

        public void LoadContent(ContentManager content)
        {
            blank = content.Load<Texture2D>(@"Textures\Blank");
            video = content.Load<Video>(videoFileName);
            player = new VideoPlayer();
            state = State.Loaded;
        }

        public void UnloadContent()
        {
            if (player != null)
            {
                state = State.Disposed;
                player.Pause(); player.Stop();
                player.Dispose(); player = null;
            }
        }

        /// <summary>
        /// Looping and volume are applied only when starting from Loaded, so later changes reach
        /// the player only after a return to Loaded; Disposed and Playing do nothing here.
        /// </summary>
        public void Update()
        {
            if (state == State.Loaded)
            {
                player.IsLooped = looped;
                player.Play(video);
                player.Volume = SoundEngine.MusicVolume;
                if (command == Command.None) 
                { 
                    player.Pause(); 
                    state = State.Prepared; 
                }
                else if (command == Command.ToPlay) 
                { 
                    state = State.Playing; 
                    command = Command.None; 
                }
            }
            else if (state == State.Prepared)
            {
                if (command == Command.ToPlay)
                {
                    player.Resume();
                    state = State.Playing;
                    command = Command.None;
                }
            }
        }
    }
}
