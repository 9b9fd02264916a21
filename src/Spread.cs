/*
 * Holds a group of cards laid on the table that becomes either a run of one suit or a book,
 * depending on the first cards added. CanAdd checks a proposed group against the spread's kind and
 * its current cards. AddCards inserts the cards in value order, fixes the kind on the first add,
 * and then animates every card to a new place. The cards sit along a line through pos in direction
 * norm, spaced so the group stays within a fixed span. Hit-testing uses a rectangle rotated by the
 * same angle, and drawing uses the cached virtual-screen position.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;
using System.Collections.Generic;

namespace BidWhist
{
    internal sealed class Spread
    {
        #region Constants
        #region Arrangement
        const int MaxNumCards = 13;
        const float MinDistBetweenCards = 15;
        /// <summary>
        /// Gap used for up to three cards; larger groups are squeezed into a fixed 180-unit span.
        /// </summary>
        const float MaxDistBetweenCards = 61;
        #endregion
        #region Sprites
        public const float Length = 246;
        public const float LengthOver2 = 123;
        public const float Height = 92;
        public const float HeightOver2 = 46;
        public const float Border = 5;

        public const float TexBorderLength = 27;
        public const float TexBorderHeight = 16;
        public const float TexRealHeight = 100;
        #endregion
        #region Animation
        public const float HitRearrangeTime = 0.4f;
        #endregion
        #endregion

        #region Data
        private ArrayR<Card> cards;
        private SpreadKind kind;
        /// <summary>
        /// pos is in view coordinates and posScreen is the same point in virtual screen
        /// coordinates. norm is a unit vector opposite to the angle's direction.
        /// </summary>
        private Vector2 pos, posScreen, norm;
        private float angle, angleRadians;
        #endregion

        #region Properties
        public bool IsEmpty { get { return cards.Count == 0; } }
        #endregion

        #region Initialization
        public Spread(float x, float y, float angle)
        {
            kind = SpreadKind.None;
            pos = new Vector2(x, y);
            posScreen = Resolution.ViewToVirtScreen(x, y);
            this.angle = angle;
            angleRadians = MathHelper.ToRadians(angle);
            // Angle 0 gives norm (-1, 0), and angle 90 gives about (0, -1).
            norm = new Vector2((float)-Math.Cos(angleRadians), (float)-Math.Sin(angleRadians));
            cards = new ArrayR<Card>(0, MaxNumCards);
        }
        #endregion

        #region CanAdd / AddCards / RemoveAllCards
        public bool CanAdd(CardSuit suit, CardValue value, ArrayR<Card> newCards)
        {
            if (kind == SpreadKind.None)
            {
                // A new spread needs at least three cards and a fixed suit or value. A fixed suit
                // means a run, whose values are then checked. Otherwise it is a book and is
                // accepted here without looking at the card values.
                if (newCards.Count < 3 || (suit == CardSuit.Varies && value == CardValue.Varies))
                    return false;
                if (suit != CardSuit.Varies)
                    return VerifyConsecutiveCards(newCards);

                return true;
            }

            if (kind == SpreadKind.Book)
            {
                // For a book, only the requested value is compared with the stored cards; newCards
                // itself is not inspected.
                CardValue val = cards[0].Value;
                return val == value;
            }

            // Run
            if (suit == CardSuit.Varies || suit != cards[0].Suit)
                return false;

            return VerifyConsecutiveCards(newCards);
        }
        private bool VerifyConsecutiveCards(ArrayR<Card> newCards)
        {
            int start, e, i;
            // With no cards yet, the first new card seeds the range and the loop skips it by
            // starting at 1.
            if (cards.Count == 0)
            {
                start = 1;
                // Adding the first new cards: use the first as starting point
                CardValue value = newCards[0].Value;
                i = (int)value;
                e = (int)value;
            }
            else
            {
                start = 0;
                // Cards are kept sorted ascending, so e is the lowest value in the run and i is
                // the highest.
                e = (int)cards[0].Value;
                i = (int)cards.LastElement.Value;
            }

            // Get values of the new cards
            LinkedList<int> list = new LinkedList<int>();
            for (; start < newCards.Count; ++start)
                list.AddLast((int)newCards[start].Value);

            LinkedListNode<int> node = list.First;
            // Greedily attaches cards to either end, restarting after each match so order does not
            // matter. With range 5–7 and new {9, 8}: 9 fits neither end, 8 extends i to 8, and on
            // restart 9 extends it to 9, leaving the list empty. A duplicate or a gap stays in the
            // list and fails the check.
            while (node != null)
            {
                int crt = node.Value;
                // If it is attach to e, remove it from list and start over
                if (e - crt == 1)
                { e = crt; list.Remove(node); node = list.First; }
                // Otherwise, if it is attach to i, remove it from list and start over
                else if (crt - i == 1)
                { i = crt; list.Remove(node); node = list.First; }
                // Otherwise, check next item
                else node = node.Next;
            }

            // Valid if all cards were "removed" from the list, which means they were all attached
            // to the range formed by the existing cards
            return list.Count == 0;
        }
        public void AddCards(CardSuit suit, CardValue value, ArrayR<Card> newCards)
        {
            int i;
            // Add them sorted
            foreach (Card c in newCards)
            {
                CardValue cv = c.Value;
                // Inserts before the first strictly greater value, so equal values go after
                // existing ones: inserting 5 into [3, 5, 7] lands at index 2.
                for (i = 0; i < cards.Count; ++i)
                    if (cv < cards[i].Value)
                        break;

                cards.Insert(c, i);
            }

            // The kind is set only on the first add and does not change on later adds.
            if (kind == SpreadKind.None)
            {
                if (suit != CardSuit.Varies)
                    kind = SpreadKind.Run;
                else
                    kind = SpreadKind.Book;
            }

            // Compute new distance between cards
            float distBetweenCards;
            // Four cards give 180 / 3 = 60. Thirteen cards give 15, which equals
            // MinDistBetweenCards.
            if (cards.Count <= 3)
                distBetweenCards = MaxDistBetweenCards;
            else distBetweenCards = 180f / (cards.Count - 1);

            // Now that all are in, tell them where they must go
            for (i = 0; i < cards.Count; ++i)
            {
                Vector2 p = ComputeCardPos(i, distBetweenCards);
                Card c = cards[i];

                c.TranslateRotate(p.X, p.Y, Card.DefaultZ, angle, 0, HitRearrangeTime);
                // Each card gets a distinct render index that follows its sorted position.
                c.SetIndexRender(Card.IndexRender30BaseSpread + i);
            }
        }
        public void RemoveAllCards()
        {
            // Only the cards are cleared; kind keeps its value.
            cards.Clear();
        }
        #endregion

        #region Helper Methods
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity")]
        private Vector2 ComputeCardPos(int indexCard, float distBetweenCards)
        {
            // Offsets are centered on pos: with 3 cards at 61, indices 0, 1 and 2 get 61, 0 and
            // -61 along norm.
            float dist = distBetweenCards * ((cards.Count - 1) * 0.5f - indexCard);
            return pos + dist * norm;
        }
        #endregion

        #region Collision
        public bool MouseOverIt(Vector2 m)
        {
            Vector2 rel = m - pos;
            // The dot product with norm measures the long axis, limited to ±123. The cross product
            // measures the short axis, limited to ±46. Together they form a 246 × 92 box around
            // pos rotated by the angle.
            float proj = Useful.DotProd2D(rel.X, rel.Y, norm.X, norm.Y);
            if (proj > LengthOver2 || proj < -LengthOver2) return false;
            proj = Useful.CrossProd2D(rel.X, rel.Y, norm.X, norm.Y);
            if (proj > HeightOver2 || proj < -HeightOver2) return false;
            return true;
        }
        #endregion

        #region Render
        public void DrawSprites(IGraphicsAccess ga)
        {
            Texture2D texture = AssetsLibrary.GetTexture(AssetsLibrary.Textures.Spread);
            Vector2 org = new Vector2(texture.Width / 2, texture.Height / 2);
            // Stretches the texture horizontally to Length + TexBorderLength = 273 units, with a
            // fixed vertical scale.
            Vector2 scale = new Vector2((Length + TexBorderLength) / texture.Width, 1.080f);
            ga.SpriteBatch.Draw(texture, posScreen, null, Color.White, angleRadians,
                org, scale, SpriteEffects.None, 0);
        }
        #endregion
    }
}
