/*
 * Starts the game and checks that the intro screen gives way to the main menu over its background,
 * waiting through RunUntil, with no intro left.
 */
using Xunit;

namespace BidWhist.Tests
{
    public class StartTests
    {
        [Fact]
        public void IntroLeadsToTheMainMenu()
        {
            using (GameHost host = new GameHost())
            {
                Assert.NotNull(host.Top<IntroScreen>());
                Assert.True(host.RunUntil(() => host.Top<MainMenuScreen>() != null, 20));
                Assert.NotNull(host.Top<MainBackgroundScreen>());
                Assert.Null(host.Top<IntroScreen>());
            }
        }
    }
}
