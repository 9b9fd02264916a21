/*
 * Tests the rules of a round by driving the game's own classes with hands built by hand.
 * BidInterface holds a bid, KittyOrSpread holds a trick and names its winner, and WinningAnim
 * scores the books that Player objects record. The AI's bid is reached through reflection into a
 * private nested type of PlayTable. Each test builds fresh objects through the helpers below, so
 * no test depends on another.
 */
using System;
using System.Reflection;
using Microsoft.Xna.Framework;
using Xunit;

namespace BidWhist.Tests
{
    /// <summary>The rules a round rests on: following a lead, taking a trick, scoring, the AI's bid.</summary>
    public class RulesTests
    {
        static BidInterface Bid(BidType books, BidType direction, BidType suit)
        {
            // The interface serves here only to hold the three parts of a bid, which
            // ComputeHighest and the scoring read back.
            BidInterface bid = new BidInterface(0, 0, 0);
            bid.SetBids(books, direction, suit);
            return bid;
        }

        /// <summary>The seat that takes a trick led from the given seat.</summary>
        static int Winner(BidInterface bid, int leaderSeat, params Card[] trick)
        {
            KittyOrSpread spread = new KittyOrSpread();
            // The play mode is set before any card is added, so the cards count as played in
            // order, starting from the leader's seat.
            spread.SetPlayMode(leaderSeat);
            foreach (Card card in trick)
                spread.AddCard(card, true);
            // The result is a seat counted on from the leader. Led from seat 2, a win by the third
            // card goes to seat (2 + 2) % 4 = 0.
            return spread.ComputeHighest(bid);
        }

        /// <summary>
        /// A shorthand that keeps the hands in the tests readable.
        /// </summary>
        static Card C(CardValue value, CardSuit suit) { return new Card(value, suit); }

        [Fact]
        public void WhoTakesATrick()
        {
            // All four bids are four books, so the cases differ only in direction and trump.
            BidInterface upSpades = Bid(BidType.BookFour, BidType.DirUptown, BidType.TrumpSpade);
            BidInterface downNoTrump = Bid(BidType.BookFour, BidType.DirDowntown, BidType.None);
            BidInterface upNoTrump = Bid(BidType.BookFour, BidType.DirUptown, BidType.None);
            BidInterface upHearts = Bid(BidType.BookFour, BidType.DirUptown, BidType.TrumpHeart);

            // Uptown: the highest of the led suit, unless a trump is played.
            Assert.Equal(1, Winner(upSpades, 0, C(CardValue.Five, CardSuit.Heart), C(CardValue.King, CardSuit.Heart),
                C(CardValue.Two, CardSuit.Club), C(CardValue.Queen, CardSuit.Heart)));
            // The two of spades trumps both hearts, including the ace played after it, so seat 2
            // takes the trick.
            Assert.Equal(2, Winner(upSpades, 0, C(CardValue.Five, CardSuit.Heart), C(CardValue.King, CardSuit.Heart),
                C(CardValue.Two, CardSuit.Spade), C(CardValue.Ace, CardSuit.Heart)));
            // Downtown: the lowest of the led suit, but the ace stays highest.
            Assert.Equal(1, Winner(downNoTrump, 0, C(CardValue.Five, CardSuit.Heart), C(CardValue.Two, CardSuit.Heart),
                C(CardValue.Nine, CardSuit.Heart), C(CardValue.Three, CardSuit.Club)));
            // Downtown the two of hearts would beat the five, but the ace played third outranks
            // both.
            Assert.Equal(2, Winner(downNoTrump, 0, C(CardValue.Five, CardSuit.Heart), C(CardValue.Two, CardSuit.Heart),
                C(CardValue.Ace, CardSuit.Heart), C(CardValue.Three, CardSuit.Club)));
            // Jokers: the big one wins with a trump suit; with no trump a joker never wins.
            Assert.Equal(2, Winner(upHearts, 0, C(CardValue.Five, CardSuit.Heart), C(CardValue.JokerLittle, CardSuit.Varies),
                C(CardValue.JokerBig, CardSuit.Varies), C(CardValue.Ace, CardSuit.Heart)));
            // The joker led sets no suit here. Of the clubs that follow, the four is highest
            // uptown, so seat 3 wins.
            Assert.Equal(3, Winner(upNoTrump, 0, C(CardValue.JokerBig, CardSuit.Varies), C(CardValue.Three, CardSuit.Club),
                C(CardValue.Two, CardSuit.Club), C(CardValue.Four, CardSuit.Club)));
            // The seats count on from the leader's.
            Assert.Equal(0, Winner(upSpades, 2, C(CardValue.Five, CardSuit.Heart), C(CardValue.King, CardSuit.Heart),
                C(CardValue.Two, CardSuit.Spade), C(CardValue.Queen, CardSuit.Heart)));
            // A trick holding a single card has no winner yet, which shows as -1.
            Assert.Equal(-1, Winner(upSpades, 0, C(CardValue.Five, CardSuit.Heart)));
        }

        [Fact]
        public void WhichSuitAFollowerMustPlay()
        {
            KittyOrSpread spread = new KittyOrSpread();
            spread.SetPlayMode(0);
            // With no card led, any suit may be played.
            Assert.Equal(CardSuit.Varies, spread.GetFollowSuit(CardSuit.Spade));
            spread.AddCard(C(CardValue.JokerBig, CardSuit.Varies), true);
            // A joker led in a trump game asks for trump; with no trump, for anything.
            Assert.Equal(CardSuit.Spade, spread.GetFollowSuit(CardSuit.Spade));
            Assert.Equal(CardSuit.Varies, spread.GetFollowSuit(CardSuit.None));
            // After a club follows a joker led with no trump, club becomes the suit that later
            // followers must play.
            spread.AddCard(C(CardValue.Four, CardSuit.Club), true);
            Assert.Equal(CardSuit.Club, spread.GetFollowSuit(CardSuit.None));
        }

        /// <summary>The round's added scores: bidders, then the other team.</summary>
        static int[] Score(BidType suit, int biddersBooks)
        {
            ArrayR<Player> seats = Seats();
            Round(seats, suit, biddersBooks);
            // Seat 1 bids, so its team score comes first, then the team score of seat 0 for the
            // other side.
            return new[] { seats[1].TeamScore, seats[0].TeamScore };
        }

        static ArrayR<Player> Seats()
        {
            ArrayR<Player> seats = new ArrayR<Player>(0, 4);
            for (int i = 0; i < 4; i++)
                seats.Add(new Player(new Point(0, 1), "P" + i));
            return seats;
        }

        /// <summary>A round bid by seat 1 (partner 3), the books split between the teams.</summary>
        static WinningAnim Round(ArrayR<Player> seats, BidType suit, int biddersBooks)
        {
            // Only seat 1's bid is set, because the scoring reads the bid from the bidder's seat.
            seats[1].BidInterface.SetBids(BidType.BookFour, BidType.DirUptown, suit);
            for (int book = 0; book < 13; book++)
                seats[book < biddersBooks ? (book % 2 == 0 ? 1 : 3) : (book % 2 == 0 ? 0 : 2)].SetNewBookWon();
            // Score reads the team scores right after this constructor returns, so the constructor
            // itself applies the round's result.
            return new WinningAnim(null, seats, 1, 3);
        }

        [Fact]
        public void TheBooksAndScoreARoundGives()
        {
            // Only books over six count. Ten books is four over six and meets the bid of four,
            // giving 4. With six books the other team's seven give it 1.
            Assert.Equal(new[] { 4, 0 }, Score(BidType.TrumpSpade, 10));     // made the bid
            Assert.Equal(new[] { -4, 1 }, Score(BidType.TrumpSpade, 6));     // set
            Assert.Equal(new[] { 10, 0 }, Score(BidType.None, 11));          // no trump doubles
            Assert.Equal(new[] { -8, 2 }, Score(BidType.None, 5));
            Assert.Equal(new[] { 7, 0 }, Score(BidType.TrumpSpade, 13));     // Boston
        }

        [Fact]
        public void TheOtherTeamReachingSevenEndsTheGame()
        {
            ArrayR<Player> players = Seats();
            players[0].AddTeamScore(6);
            players[2].AddTeamScore(6);
            // Five bidder books leave eight to the other team, two over six, which lifts its 6 to
            // 8 and past seven.
            WinningAnim anim = Round(players, BidType.TrumpSpade, 5);   // set: the other team takes 8 books
            Player winner1, winner2;
            anim.GetGameWinners(out winner1, out winner2);
            Assert.True(anim.IsGameOver);
            Assert.Equal(new[] { players[0], players[2] }, new[] { winner1, winner2 });
        }

        [Fact]
        public void APressOrAStepWithNoButtonHoveredKeepsTheBid()
        {
            BidInterface bid = new BidInterface(0, 0, 0);
            // The mode is set before the bids so that they apply to book and direction selection.
            bid.SetBidMode(BidMode.SelectBookAndDir);
            bid.SetBids(BidType.BookFive, BidType.DirUptown);

            // A press away from every button leaves the chosen book and direction.
            Assert.False(bid.PressButton(new Vector2(-5000, -5000)));
            BidType books, direction;
            bid.GetBids(out books, out direction);
            Assert.Equal(new[] { BidType.BookFive, BidType.DirUptown }, new[] { books, direction });

            // From no button, left goes to the last button and right to the first.
            System.Threading.Tasks.Task<BidType> prev = System.Threading.Tasks.Task.Run(() => bid.PrevButton());
            Assert.True(prev.Wait(2000));
            Assert.Equal(BidType.Pass, prev.Result);
            // Clearing the hovered button makes the next step start from no button, just as the
            // previous step did.
            bid.ResetOverButton();
            Assert.Equal(BidType.BookThree, bid.NextButton(false));
        }

        [Fact]
        public void TheAIBidsOnAKnownHand()
        {
            Player player = new Player(new Point(0, 1), "AI");
            foreach (CardValue value in new[] { CardValue.Ace, CardValue.King, CardValue.Queen, CardValue.Jack,
                CardValue.Ten, CardValue.Nine, CardValue.Eight })
                player.AddCard(C(value, CardSuit.Spade), false, false);
            foreach (CardValue value in new[] { CardValue.Ace, CardValue.King, CardValue.Queen })
                player.AddCard(C(value, CardSuit.Heart), false, false);
            // With seven spades, three hearts, the big joker and the ace of clubs, the hand holds
            // twelve cards.
            player.AddCard(C(CardValue.JokerBig, CardSuit.Varies), false, false);
            player.AddCard(C(CardValue.Ace, CardSuit.Club), false, false);

            Type ai = typeof(PlayTable).GetNestedType("AIHandProperties", BindingFlags.NonPublic);
            object hand = Activator.CreateInstance(ai, 0, player);
            // The three slots receive the method's out values, in the order books, direction and
            // suit, which Invoke writes back into the array.
            object[] args = new object[3];
            bool bids = (bool)ai.GetMethod("NewComputeBid").Invoke(hand, args);

            Assert.True(bids);
            Assert.Equal(BidType.DirUptown, args[1]);
            Assert.Equal(CardSuit.None, args[2]);
            Assert.Equal(BidType.BookSix, args[0]);
        }
    }
}
