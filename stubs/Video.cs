// Stand-in for XNA's video renderer: MonoGame's Video and VideoPlayer throw on DesktopGL. These
// types, compiled into the game, take the place of MonoGame's (warning CS0436). A video plays for
// its duration, read from its .xnb, and has no frames: GetTexture returns null, so the caller
// draws its blank texture.
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace Microsoft.Xna.Framework.Media
{
    public sealed class Video
    {
        internal Video(TimeSpan duration) { Duration = duration; }

        public TimeSpan Duration { get; private set; }
    }

    /// <summary>Reads what the content builder writes for a video, each value as an object: its file
    /// name, duration in ms, width, height, frames per second and soundtrack type.</summary>
    sealed class VideoReader : ContentTypeReader<Video>
    {
        [ModuleInitializer]
        internal static void Register()
        {
            ContentTypeReaderManager.AddTypeCreator("Microsoft.Xna.Framework.Content.VideoReader", () => new VideoReader());
        }

        protected override Video Read(ContentReader input, Video existingInstance)
        {
            input.ReadObject<string>();
            Video video = new Video(TimeSpan.FromMilliseconds(input.ReadObject<int>()));
            input.ReadObject<int>();
            input.ReadObject<int>();
            input.ReadObject<float>();
            input.ReadObject<int>();
            return video;
        }
    }

    public sealed class VideoPlayer : IDisposable
    {
        readonly Stopwatch clock = new Stopwatch();
        Video video;

        public bool IsLooped { get; set; }
        public float Volume { get; set; }

        public MediaState State
        {
            get
            {
                if (video != null && !IsLooped && clock.Elapsed >= video.Duration)
                    Stop();
                return video == null ? MediaState.Stopped : clock.IsRunning ? MediaState.Playing : MediaState.Paused;
            }
        }

        public void Play(Video video)
        {
            this.video = video;
            clock.Restart();
        }

        public void Pause() { clock.Stop(); }

        public void Resume() { if (video != null) clock.Start(); }

        public void Stop()
        {
            clock.Reset();
            video = null;
        }

        public Texture2D GetTexture() { return null; }

        public void Dispose() { Stop(); }
    }
}
