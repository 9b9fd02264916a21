using System;
using System.Reflection;
using Microsoft.Xna.Framework;
using Xunit;

namespace BidWhist.Tests
{
    public class SinglePlayerTests
    {
        [Fact]
        public void ARoundAgainstTheAIReachesItsOutcome()
        {
            using (GameHost host = new GameHost())
            {
                Assert.True(host.RunUntil(() => host.Top<MainMenuScreen>() != null, 20));
                LoadingScreen.Load(host.Screens, true, PlayerIndex.One, new GameplayScreen());
                Assert.True(host.RunUntil(() => host.Top<GameplayScreen>() != null, 10));

                GameplayScreen gameplay = host.Top<GameplayScreen>();
                PlayTable table = (PlayTable)GameHost.Field(gameplay, "playTable");
                // Steps of a quarter second let the AI play the human's seat when its time runs out.
                TimeSpan step = TimeSpan.FromSeconds(0.25), total = TimeSpan.Zero;
                for (int i = 0; i < 20000 && GameHost.Field(table, "state").ToString() != "RoundOver"; i++)
                {
                    total += step;
                    gameplay.Update(new GameTime(total, step), false, false);
                    if (i % 50 == 0) host.Game.RunOneFrame();
                }

                Assert.Equal("RoundOver", GameHost.Field(table, "state").ToString());
                Assert.NotNull(GameHost.Field(table, "winningAnim"));
                host.Game.RunOneFrame();
            }
        }
    }
}
