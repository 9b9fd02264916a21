using System;
using System.Linq;
using BidWhist;
using Microsoft.Xna.Framework;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BidWhist.Tests
{
    /// <summary>Runs the game frame by frame in the test's thread (under Xvfb).</summary>
    sealed class GameHost : IDisposable
    {
        public readonly BidWhistGame Game = new BidWhistGame();

        static GameHost()
        {
            // Sessions of the tests' own, apart from any copy of the game running here.
            Environment.SetEnvironmentVariable("BIDWHIST_NET_PORT", "31700");
        }

        public GameHost()
        {
            // Disposing a game clears MonoGame's reader table, where the video stand-in registers
            // once per process.
            Microsoft.Xna.Framework.Media.VideoReader.Register();
            Game.RunOneFrame();
        }

        public ScreenManager Screens { get { return Game.Components.OfType<ScreenManager>().Single(); } }

        public T Top<T>() where T : GameScreen { return Screens.GetScreens().OfType<T>().LastOrDefault(); }

        /// <summary>Runs frames until the condition holds, for at most the given seconds.</summary>
        public bool RunUntil(Func<bool> condition, double seconds)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.Now > end) return false;
                Game.RunOneFrame();
            }
            return true;
        }

        public void Dispose() { Game.Dispose(); }
    }
}
