/*
 * Checks that online PlayerMatch play is refused in trial mode and works once trial mode is off,
 * driving the game through GameHost. The first test asserts that trial mode starts on; the others
 * change process-wide state, the BIDWHIST_LIVE variable or Guide.SimulateTrialMode, and restore it
 * in finally blocks. This matters because the assembly runs one test at a time in a single
 * process, so a leftover value would change every later test.
 */
using System;
using System.Reflection;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Net;
using Xunit;

namespace BidWhist.Tests
{
    public class PlayerMatchTests
    {
        /// <summary>
        /// Loads the session menu for PlayerMatch over its lobby background and returns it once it
        /// is on top.
        /// </summary>
        static CreateOrFindSessionScreen PlayerMatchMenu(GameHost host)
        {
            return host.Open<CreateOrFindSessionScreen>(new LobbyBackgroundScreen(), new CreateOrFindSessionScreen(NetworkSessionType.PlayerMatch));
        }

        [Fact]
        public void InTrialModeCreatingAnOnlineSessionShowsTheTrialMessage()
        {
            Assert.True(Guide.IsTrialMode);
            using (GameHost host = new GameHost())
            {
                // Enter activates the menu's selected entry, and the game answers with an error
                // screen instead of a lobby.
                PlayerMatchMenu(host).HandleInput(GameHost.Press(Keys.Enter));
                Assert.True(host.RunUntil(() => host.Top<NetworkErrorScreen>() != null, 5));
                string message = (string)GameHost.Field(host.Top<NetworkErrorScreen>(), "message");
                Assert.Equal(Resources.ErrorTrialMode, message);
                Assert.Null(host.Top<LobbyScreen>());
                // The network layer refuses the search itself with GamerPrivilegeException, not
                // only the menu.
                Assert.Throws<GamerPrivilegeException>(() => NetworkSession.BeginFind(NetworkSessionType.PlayerMatch,
                    Gamer.SignedInGamers, new NetworkSessionProperties(), null, null));
            }
        }

        [Fact]
        public void AnOfflineProfileInTrialModeIsOfferedThePurchaseThenSentBack()
        {
            // "0" gives the offline profile this test needs; clearing it in finally leaves the
            // next GameHost with the variable unset.
            Environment.SetEnvironmentVariable("BIDWHIST_LIVE", "0");
            try
            {
                using (GameHost host = new GameHost())
                {
                    Assert.True(host.RunUntil(() => host.Top<MainMenuScreen>() != null, 20));
                    ProfileSignInScreen signIn = new ProfileSignInScreen(NetworkSessionType.PlayerMatch);
                    bool signedIn = false;
                    signIn.ProfileSignedIn += (s, e) => signedIn = true;
                    host.Screens.AddScreen(signIn, PlayerIndex.One);
                    // The sign-in screen removes itself once the purchase prompt is answered.
                    Assert.True(host.RunUntil(() => host.Top<ProfileSignInScreen>() == null, 5));
                    // The purchase prompt was answered (dismissed), and the profile never passed.
                    Assert.True((bool)GameHost.Field(signIn, "skipTrialStuff"));
                    Assert.False(signedIn);
                    Assert.True(host.RunUntil(() => host.Top<MainMenuScreen>() != null, 5));
                }
            }
            finally { Environment.SetEnvironmentVariable("BIDWHIST_LIVE", null); }
        }

        [Fact]
        public void WithTrialModeOffAPlayerMatchSessionIsCreatedAndFound()
        {
            // With simulated trial mode off, creating a session gets past the privilege check.
            Guide.SimulateTrialMode = false;
            try
            {
                using (GameHost host = new GameHost())
                {
                    PlayerMatchMenu(host).HandleInput(GameHost.Press(Keys.Enter));
                    Assert.True(host.RunUntil(() => host.Top<LobbyScreen>() != null, 20));

                    NetworkSessionProperties search = new NetworkSessionProperties();
                    // Only sessions whose GameMode property is 0 match, and the tests' own port
                    // keeps other copies of the game out, so the one session found is the lobby
                    // just hosted.
                    search[(int)SessionProp.GameMode] = 0;
                    IAsyncResult find = NetworkSession.BeginFind(NetworkSessionType.PlayerMatch, Gamer.SignedInGamers, search, null, null);
                    Assert.True(host.RunUntil(() => find.IsCompleted, 20));
                    AvailableNetworkSessionCollection found = NetworkSession.EndFind(find);
                    Assert.Equal(1, found.Count);
                    // Joining as a second gamer and reading the session type back shows the found
                    // session is a real PlayerMatch.
                    using (NetworkSession bob = host.JoinAs(found[0], "Bob"))
                        Assert.Equal(NetworkSessionType.PlayerMatch, bob.SessionType);

                    // The same search as SystemLink finds nothing, so the two session types stay
                    // apart.
                    find = NetworkSession.BeginFind(NetworkSessionType.SystemLink, Gamer.SignedInGamers, search, null, null);
                    Assert.True(host.RunUntil(() => find.IsCompleted, 20));
                    Assert.Equal(0, NetworkSession.EndFind(find).Count);
                }
            }
            finally { Guide.SimulateTrialMode = true; }
        }
    }
}
