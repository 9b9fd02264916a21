using System;
using System.Linq;
using System.Reflection;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Xunit;

namespace BidWhist.Tests
{
    public class SinglePlayerTests
    {
        /// <summary>A left click at a point of the virtual screen, in window pixels.</summary>
        static InputState Click(Vector2 virt)
        {
            Viewport viewport = (Viewport)typeof(Resolution).GetField("viewport", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            Point real = new Point((int)(viewport.X + virt.X * viewport.Width / Resolution.VirtWidth + 0.5f),
                (int)(viewport.Y + virt.Y * viewport.Height / Resolution.VirtHeight + 0.5f));
            InputState input = new InputState();
            input.CurrentMouseState = new MouseState(real.X, real.Y, 0, ButtonState.Pressed, ButtonState.Released, ButtonState.Released, ButtonState.Released, ButtonState.Released);
            return input;
        }

        /// <summary>Where the button shows on the virtual screen, or null while it is not offered.</summary>
        static Vector2? Find(BidInterface bid, BidType button)
        {
            for (int y = 0; y < Resolution.VirtHeight; y += 4)
                for (int x = 0; x < Resolution.VirtWidth; x += 4)
                    if (bid.MouseOver(new Vector2(x, y)) && (BidType)GameHost.Field(bid, "overBttn") == button)
                        return new Vector2(x, y);
            return null;
        }

        [Fact]
        public void TheHumanBidsByClickingTheBidButtons()
        {
            using (GameHost host = new GameHost())
            {
                host.Open<GameplayScreen>(new GameplayScreen());
                PlayTable table = (PlayTable)GameHost.Field(host.Top<GameplayScreen>(), "playTable");
                Player human = ((ArrayR<Player>)GameHost.Field(table, "players"))[0];

                // Deals until the bidding comes round to the human.
                TimeSpan step = TimeSpan.FromSeconds(0.05), total = TimeSpan.Zero;
                Func<bool> humansTurn = () => (int)GameHost.Field(table, "crtPlayerIdx") == 0 && (bool)GameHost.Field(table, "interactionEnabled")
                    && GameHost.Field(table, "playPhase").ToString() == "Bidding";
                for (int i = 0; i < 5000 && !humansTurn(); i++)
                {
                    total += step;
                    host.Top<GameplayScreen>().Update(new GameTime(total, step), false, false);
                }
                Assert.True(humansTurn());

                Vector2? pass = Find(human.BidInterface, BidType.Pass);
                if (pass != null)
                    table.HandlePlayerInput(Click(pass.Value), PlayerIndex.One);
                else
                {
                    // The last bidder may not pass: it bids the least it may, uptown.
                    BidType books, direction;
                    human.BidInterface.GetMinNextBidFirst(out books, out direction);
                    foreach (BidType button in new[] { books, BidType.DirUptown, BidType.Bid })
                        table.HandlePlayerInput(Click(Find(human.BidInterface, button).Value), PlayerIndex.One);
                }
                // The bid is made and the turn ends there, before the human's time runs out.
                Assert.True(human.BidInterface.HasBidded);
                Assert.False((bool)GameHost.Field(table, "interactionEnabled"));
                Assert.Equal(0f, (float)GameHost.Field(table, "timeGoToNext"));
            }
        }

        [Fact]
        public void ARoundAgainstTheAIReachesItsOutcome()
        {
            using (GameHost host = new GameHost())
            {
                host.Open<GameplayScreen>(new GameplayScreen());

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
                // Twelve tricks and the kitty's book; the bidders' score always moves.
                ArrayR<Player> players = (ArrayR<Player>)GameHost.Field(table, "players");
                Assert.Equal(13, players.Sum(p => p.NumBooksWon));
                Assert.Contains(players, p => p.TeamScore != 0);
                host.Game.RunOneFrame();
            }
        }
    }
}
