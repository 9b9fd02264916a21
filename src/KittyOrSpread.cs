/*
 * Keeps the cards laid on the table and positions each one with a timed move, either in kitty or
 * first-book mode or as a trick in play. In kitty and first-book modes, cards alternate left and
 * right of the centre, pushed outward by an offset that MergeSides later removes. In play mode,
 * each card sits at a seat around the centre, rotated by 90 degrees per seat. The trick-winner
 * methods pick the winning card using the bid's trump and direction, then turn its index into a
 * seat using the seat stored by SetPlayMode. Reset returns to kitty mode and restores the full
 * offset.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;

namespace BidWhist
{
    sealed class KittyOrSpread
    {
        public const int TotalNumKittyCards = 6;
        public const int TotalNumPlayCards = 4;
        public const float ServeCardTime = 0.4f;

        private const float MergeAnimTime = 0.4f;
        private const float DistBetweenCards = 71;
        private const float DistOffset = 55.5f;

        private ArrayR<Card> cards;
        private Mode mode;
        private float distOffset;
        /// <summary>
        /// Seat that the next play-mode card is placed at. Once four cards are added it has wrapped
        /// back to the seat passed to SetPlayMode, which the winner computations rely on.
        /// </summary>
        private int crtCardPosIdx;
        
        public int NumCards { get { return cards.Count; } }

        public KittyOrSpread()
        {
            cards = new ArrayR<Card>(0, TotalNumKittyCards);
            Reset();
        }

        public void Reset()
        {
            cards.Clear();
            mode = Mode.Kitty;
            distOffset = DistOffset;
        }

        public void SetFirstBookMode()
        {
            mode = Mode.FirstBook;
        }

        public void SetPlayMode(int cardPosIdx)
        {
            mode = Mode.Play;
            crtCardPosIdx = cardPosIdx;
        }

        public void AddCard(Card card, bool faceUp)
        {
            if (mode != Mode.Play)
            {
                // I want this to work in 2 or 3 or 6
                int numCards = cards.Count;
                // Even counts go left and odd counts go right, and each pair moves one slot
                // further out. For example, counts 0, 1 and 2 give x of -91, +91 and -162 while
                // distOffset is 55.5.
                int crtPos = numCards / 2;
                float hor = crtPos * 2 == numCards ? -1 : 1;
                cards.Add(card);
                card.TranslateRotate(hor * (distOffset + (crtPos + 0.5f) * DistBetweenCards), 0, Card.DefaultZ, 0, faceUp ? 0 : 180, MergeAnimTime);
                
                if (mode == Mode.Kitty)
                    card.SetIndexRender(1);
                else
                    card.SetIndexRender(Card.IndexRender30BaseSpread + cards.Count - 1);
            }
            else
            {
                // The fixed offset (0, -46) is rotated by minus the seat angle, so each seat's
                // card lands at the same distance from the centre and faces its own seat.
                float angle = crtCardPosIdx * 90;
                Matrix matrix = Matrix.CreateRotationZ(MathHelper.ToRadians(-angle));
                Vector2 offset = new Vector2(0, -46);
                offset = Useful.TransformNormal(offset, ref matrix);
                cards.Add(card);
                card.TranslateRotate(offset.X, offset.Y, Card.DefaultZ, angle, 0, MergeAnimTime);
                // Advances to the next seat and wraps after seat 3.
                crtCardPosIdx++;
                crtCardPosIdx %= TotalNumPlayCards;
                card.SetIndexRender(Card.IndexRender30BaseSpread + cards.Count - 1);
            }
        }

        public void ClearAllCards()
        {
            cards.Clear();
        }

        public ArrayR<Card> GetAllCards()
        {
            return cards;
        }

        public void MergeSides()
        {
            // Even-indexed cards were placed left and odd-indexed cards right, so alternating the
            // sign of the shift moves each side inward by distOffset. Zeroing distOffset then
            // makes cards added later land without the gap.
            float fac = 1;
            for (int i = 0; i < cards.Count; i++, fac = -fac)
                cards[i].TranslateWith(fac * distOffset, 0, MergeAnimTime);
            distOffset = 0;
        }

        public int ComputeHighest(BidInterface highestBid)
        {
            if (cards.Count < TotalNumPlayCards)
                return -1;
            else
            {
                int cardIdx = ComputeHighestCardIdx(highestBid);
                // For example, after SetPlayMode(2) and four cards, crtCardPosIdx is back at 2. If
                // the card at index 1 wins, its seat is (1+2)%4 = 3, the seat that card was placed
                // at.
                return (cardIdx + crtCardPosIdx)%TotalNumPlayCards;
            }
        }

        public Card ComputeHighestCard(BidInterface highestBid, out int playerIdx)
        {
            int cardIdx = ComputeHighestCardIdx(highestBid);
            if (cardIdx < 0)
            {
                playerIdx = -1;
                return null;
            }
            else
            {
                playerIdx = (cardIdx + crtCardPosIdx)%TotalNumPlayCards;
                return cards[cardIdx];
            }
        }

        /// <summary>
        /// The current leader starts as card 0. An ace of the leading suit beats any other card of
        /// that suit in either direction. Otherwise, uptown keeps the higher value and downtown the
        /// lower. An off-suit trump takes the lead and becomes the suit to beat. Jokers are tracked
        /// apart, with the big joker beating the little one, and they win only when a trump suit
        /// exists.
        /// </summary>
        private int ComputeHighestCardIdx(BidInterface highestBid)
        {
            if (cards.Count == 0)
                return -1;
            else
            {
                BidType mainBid, dirBid;
                highestBid.GetBids(out mainBid, out dirBid);
                CardSuit trumpSuit = highestBid.GetBidTrumpSuit();
                int firstIndex = 0;

                CardValue firstValue = cards[firstIndex].Value;
                CardSuit firstSuit = cards[firstIndex].Suit;
                int jokerIndex = -1;
                CardValue jokerValue = CardValue.Num;
                if (firstSuit == CardSuit.Varies)
                {
                    jokerIndex = 0;
                    jokerValue = firstValue;
                }

                for (int i = 1; i < cards.Count; i++)
                {
                    Card curCard = cards[i];
                    CardSuit suit = curCard.Suit;
                    CardValue value = curCard.Value;

                    if (suit == CardSuit.Varies)
                    {
                        if (value == CardValue.JokerBig || (value == CardValue.JokerLittle && jokerValue != CardValue.JokerBig))
                        {
                            jokerIndex = i;
                            jokerValue = value;
                        }
                    }
                    else if (firstSuit == CardSuit.Varies)
                    {
                        firstIndex = i;
                        firstValue = value;
                        firstSuit = suit;
                    }
                    else if (suit == firstSuit)
                    {
                        if (value == CardValue.Ace)
                        {
                            firstIndex = i;
                            firstValue = value;
                        }
                        else if (firstValue != CardValue.Ace)
                        {
                            if ((dirBid == BidType.DirUptown && value > firstValue) || (dirBid == BidType.DirDowntown && value < firstValue))
                            {
                                firstIndex = i;
                                firstValue = value;
                            }
                        }
                        // else ignore card
                    }
                    else if (suit == trumpSuit)
                    {
                        firstIndex = i;
                        firstValue = value;
                        firstSuit = suit;
                    }
                    // else ignore card
                        
                }

                if (jokerIndex >= 0 && trumpSuit != CardSuit.None)
                    firstIndex = jokerIndex;

                return firstIndex;
            }
        }

        /// <summary>
        /// Returns the suit of the first non-joker card. A joker seen before it forces the trump
        /// suit, unless there is no trump. Varies is returned when the spread is empty or holds
        /// only jokers with no trump.
        /// </summary>
        public CardSuit GetFollowSuit(CardSuit trumpSuit)
        {
            for (int i = 0; i < cards.Count; i++)
            {
                CardSuit suit = cards[i].Suit;
                if (suit != CardSuit.Varies)
                    return suit;
                else
                {
                    // We found a joker
                    if (trumpSuit != CardSuit.None)
                        return trumpSuit;
                    // else ignore this joker
                }
            }
            return CardSuit.Varies;
        }

        public void Update(float dt)
        {
        }

        enum Mode
        {
            Kitty,
            FirstBook,
            Play
        }
    }
}
