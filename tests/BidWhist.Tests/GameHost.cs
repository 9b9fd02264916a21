using System;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Net;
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

        /// <summary>From the main menu, loads the screens as the menus do and waits for the last one.</summary>
        public T Open<T>(params GameScreen[] screens) where T : GameScreen
        {
            Assert.True(RunUntil(() => Top<MainMenuScreen>() != null, 20));
            LoadingScreen.Load(Screens, false, PlayerIndex.One, screens);
            Assert.True(RunUntil(() => Top<T>() != null, 10));
            return Top<T>();
        }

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

        /// <summary>Joins as another gamer, as a second copy of the game would: every session of this
        /// one process has the same profile otherwise.</summary>
        public NetworkSession JoinAs(AvailableNetworkSession available, string gamertag)
        {
            MethodInfo join = typeof(NetworkSession).GetMethod("Join", BindingFlags.NonPublic | BindingFlags.Static);
            Task<NetworkSession> joining = Task.Run(() =>
                (NetworkSession)join.Invoke(null, new object[] { available, new SignedInGamer(gamertag, PlayerIndex.Two) }));
            Assert.True(RunUntil(() => joining.IsCompleted, 20));
            return joining.Result;
        }

        /// <summary>Input with the key down this frame and up the frame before.</summary>
        public static InputState Press(Microsoft.Xna.Framework.Input.Keys key)
        {
            InputState input = new InputState();
            input.CurrentKeyboardStates[0] = new Microsoft.Xna.Framework.Input.KeyboardState(key);
            return input;
        }

        /// <summary>A private field of the object or of a class it derives from.</summary>
        public static object Field(object owner, string name)
        {
            Type type = owner.GetType();
            while (type.GetField(name, BindingFlags.NonPublic | BindingFlags.Instance) == null)
                type = type.BaseType;
            return type.GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
        }

        public void Dispose() { Game.Dispose(); }
    }
}
