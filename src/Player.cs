/*
 * Keeps one seat at the card table: its hand laid out as a fan, the books and team score it shows,
 * its abandoned state, and the gamer picture and name drawn there. The constructor turns a
 * direction such as (0,-1) into a view-space anchor (posView, origin at the table center, Y up)
 * and a screen-space anchor (posScreen). Every layout helper offsets from these anchors along
 * relPos. AddCard, RemoveCard(s) and SelectCard place cards through ComputeCardPosAng, and
 * RearrangeAll recomputes the fan spacing from the card count on each add or removal. The gamer
 * picture arrives in three steps: the constructor starts an asynchronous profile request,
 * OnGamerProfile swaps pendingProfile to the GamerProfile, and DrawSprites builds the texture on a
 * later draw, when a GraphicsDevice is at hand.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Net;
using Microsoft.Xna.Framework.GamerServices;

namespace BidWhist
{
    /// <summary>
    /// Owns the gamer picture texture that DrawSprites creates, which Dispose releases.
    /// </summary>
    sealed class Player : IDisposable
    {
        /// <summary>
        /// Durations handed to Card.TranslateRotate: ServeCardTime for a card dealt with animation,
        /// RearrangeTime for the rest of the hand sliding to new slots, SelectCardTime for a card
        /// moving in or out on selection.
        /// </summary>
        public const float ServeCardTime = 0.4f;
        public const float RearrangeTime = 0.4f;
        public const float SelectCardTime = 0.2f;

        /// <summary>
        /// Rotation origin, in texture pixels, of the BidPlayerItf and BidPlayerHighlight textures,
        /// which DrawSprites draws at posScreen turned by the seat angle.
        /// </summary>
        private static readonly Vector2 OriginItf = new Vector2(250, 110);
        /// <summary>
        /// Shifts the seat anchor along X; at 0 the side seats sit exactly on the virtual screen
        /// edges and CenteredX holds only when the X direction is 0.
        /// </summary>
        private const float HorizontalOffset = 0;
        public const float TagPos = 12;
        /// <summary>
        /// Widest the gamertag may be drawn; DrawSprites scales longer names down to fit.
        /// </summary>
        private const float TagBidWidth = 150;
        /// <summary>
        /// X is the distance along the seat edge from the anchor and Y the distance inward;
        /// GetTagAndBidPos puts the tag on one side and the bid on the other.
        /// </summary>
        private static readonly Vector2 TagBidPos = new Vector2(121, 17);
        /// <summary> Pos. of the texture player in viewSpace-independent view </summary>
        public const int PicPos = 45;
        private const int PicSize = 80;
        /// <summary> Pos. of the bid interface in viewSpace-independent view </summary>
        public const int BidItfPos = 210;

        /// <summary>
        /// Same layout as TagBidPos: books won and team score sit BooksWonPos.X away on either side
        /// of the anchor, BooksWonPos.Y inward.
        /// </summary>
        private static readonly Vector2 BooksWonPos = new Vector2(64, 58);
        /// <summary>
        /// Offsets for the talking icon, read by GetLocalPosEx: X along the edge, Y inward.
        /// </summary>
        private static readonly Vector2 MicPos = new Vector2(105, 50);

        private const float TimerPos = 25;

        /// <summary>
        /// The hand is an arc whose pivot lies 300 units outside the seat edge (negative along
        /// relPos), with cards CardsRotRad from it, so the middle card sits 142 units inside the
        /// edge; adjacent cards are 7 degrees apart until the spread would reach
        /// CardsMaxSumRotAngle.
        /// </summary>
        private const float CardsRotOrigin = -300;
        private static readonly float CardsRotRad = 442;
        private const float CardsMaxRotAngOver2 = 3.5f;
        private const float CardsMaxSumRotAngle = 60;
        
        /// <summary>
        /// Extra radius for a selected card, so it stands 13 units further toward the table than
        /// its neighbours.
        /// </summary>
        private const float SelectedCardIndent = 13;
        private string gamertag;
        private NetworkGamer networkGamer;
        private int numBooksWon, teamScore;
        /// <summary>
        /// -1 while the seat plays normally; SetAbandon raises it to AbandoningAnimOffset, and any
        /// value &gt;= 0 counts as abandoned.
        /// </summary>
        private float abandoned;

        private ArrayR<Card> cards;
        private BidInterface bidInterface;

        private Texture2D gamerPictureTex;
        /// <summary>
        /// Holds the Gamer while its profile request is pending, the GamerProfile once
        /// OnGamerProfile succeeds, and null after DrawSprites has consumed it or on failure.
        /// </summary>
        private object pendingProfile;

        /// <summary>
        /// posView is the seat anchor in view space (origin at the table center, Y up); posScreen
        /// is the same anchor in virtual screen space (origin top left, Y down).
        /// </summary>
        private Vector2 posView, posScreen;
        /// <summary>
        /// Unit direction from the seat edge toward the table in screen space: X is negated from
        /// the constructor argument and Y kept, because screen Y grows downward.
        /// </summary>
        private Point relPos;

        #region getters
        public string Gamertag { get { return gamertag; } }
        /// <summary>
        /// Null once abandoned, and also for a Gamer that is not a NetworkGamer or a seat built
        /// from a plain gamertag.
        /// </summary>
        public NetworkGamer Gamer { get { return Abandoned ? null : networkGamer; } }
        public Vector2 Pos { get { return posView; } }
        /// <summary>
        /// Tells the layout helpers whether "along the edge" means screen X (top and bottom seats)
        /// or screen Y.
        /// </summary>
        public bool CenteredX { get { return posView.X == 0; } }
        public int NumBooksWon { get { return numBooksWon; } }
        public int TeamScore { get { return teamScore; } }
        public int NumCards { get { return cards.Count; } }
        public BidInterface BidInterface { get { return bidInterface; } }
        public bool Abandoned { get { return abandoned >= 0; } }
        public bool AbandonedDelayed { get { return abandoned == 0; } }
        #endregion

        /// <summary>
        /// When true, every hand is treated as the local one: sorted by suit and given the local
        /// final rotation.
        /// </summary>
        private bool debugForceVisible = false;

        #region creators
        /// <param name="relativeViewSpacePos">
        /// Point indicating the general direction of the player's Ui.
        /// Both X and Y are either -1, 0 or 1, but never (0,0)
        /// </param>
        public Player(Point relativeViewSpacePos, object gamerOrGamertag)
        {
            // A Gamer supplies the tag and starts a profile request; any other argument is cast to
            // string, so a non-string, non-Gamer argument throws InvalidCastException.
            Gamer gamer = gamerOrGamertag as Gamer;

            if (gamer == null)
            {
                gamertag = (string)gamerOrGamertag;
            }
            else
            {
                gamertag = gamer.Gamertag;
                networkGamer = gamer as NetworkGamer;
                // pendingProfile holds the gamer before the request starts, so a callback that
                // completes at once finds it. If the request cannot be started, pendingProfile goes
                // back to null and the default picture is drawn.
                try
                {
                    pendingProfile = gamer;
                    gamer.BeginGetProfile(OnGamerProfile, null);
                }
                catch
                {
                    pendingProfile = null;
                }
            }

            ResetAbandon();

            cards = new ArrayR<Card>(0, PlayTable.NumCardsPerPlayer);

            // Bottom seat (0,-1): posView = (0, -VirtHeightOver2), relPos = (0,-1), posScreen =
            // (VirtWidthOver2, 2*VirtHeightOver2), the middle of the bottom edge.
            posView = new Vector2(relativeViewSpacePos.X * (Resolution.VirtWidthOver2 - HorizontalOffset),
                                            relativeViewSpacePos.Y * Resolution.VirtHeightOver2);
            relPos = new Point(-relativeViewSpacePos.X, relativeViewSpacePos.Y);
            posScreen = new Vector2((relativeViewSpacePos.X + 1) * Resolution.VirtWidthOver2 + relPos.X * HorizontalOffset,
                                            (1 - relativeViewSpacePos.Y) * Resolution.VirtHeightOver2);

            // The bid panel sits 210 units inward from the anchor, turned to face the seat; the
            // top seat gets 180 because upside-down is allowed here.
            Vector2 bidPos = GetLocalPos(BidItfPos, BidItfPos);
            bidInterface = new BidInterface(bidPos.X, bidPos.Y, GetLocalAngle(true));
        }
        #endregion

        #region Dispose Pattern
        /// <summary>
        /// Clearing pendingProfile also makes a late OnGamerProfile do nothing, because that
        /// callback acts only while the field holds a Gamer.
        /// </summary>
        public void Dispose()
        {
            if (gamerPictureTex != null)
            {
                gamerPictureTex.Dispose();
                gamerPictureTex = null;
            }

            if (pendingProfile != null)
                pendingProfile = null;
        }
        #endregion

        public void AddCard(Card card, bool localPlayer, bool withAnim)
        {
            if (debugForceVisible)
                localPlayer = true;

            int i;
            // The local hand stays ordered by suit, then value: the new card goes before the first
            // card of a higher suit, or of the same suit with an equal or higher value. Other
            // hands append at the end.
            if (localPlayer)
            {
                CardValue value = card.Value;
                i = 0;
                for (; i < cards.Count; i++)
                {
                    if (cards[i].Suit > card.Suit ||
                        cards[i].Suit == card.Suit && cards[i].Value >= card.Value)
                    {
                        break;
                    }
                }
                cards.Insert(card, i);
            }
            else
            {
                i = cards.Count;
                cards.Add(card);
            }

            // The new card moves to slot i over ServeCardTime, or at once when withAnim is false,
            // ending at rotation 0 for the local hand and 180 otherwise; RearrangeAll skips i so
            // this animation is not replaced.
            Vector3 toRot = ComputeCardPosAng(i, 0);
            float t = (withAnim) ? ServeCardTime : 0; // with/without animation
            float afterRot = localPlayer ? 0 : 180;
            card.TranslateRotate(toRot.X, toRot.Y, Card.DefaultZ, toRot.Z, afterRot, t);
            card.SetIndexRender(Card.IndexRender10BaseHand + i);
            RearrangeAll(localPlayer, i);
        }

        /// <summary>
        /// True only when every card's animation has finished; an empty hand gives true.
        /// </summary>
        public bool AllCardsAdded()
        {
            foreach (var card in cards)
            {
                if (!card.AnimOver)
                    return false;
            }
            return true;
        }

        public void RemoveCard(Card card, bool localPlayer)
        {
            if (debugForceVisible)
                localPlayer = true;

            cards.RemByValue(card, ArrayR<Card>.Occurence.FirstOnly);
            // -1 skips no card, so all remaining cards close the gap over RearrangeTime.
            RearrangeAll(localPlayer, -1);
        }

        public void RemoveCards(ArrayR<Card> remCards, bool localPlayer)
        {
            if (debugForceVisible)
                localPlayer = true;

            // Cards are removed one at a time, then the hand is rearranged once.
            foreach (var card in remCards)
                cards.RemByValue(card, ArrayR<Card>.Occurence.FirstOnly);
            RearrangeAll(localPlayer, -1);
        }

        public void RemAllCards()
        {
            // Empties the list only; the Card objects are neither moved nor animated.
            cards.Clear();
        }

        public void ShowAllCards()
        {
            // Insertion sort by value alone, suit ignored; the strict > places a card after others
            // of equal value, so ties keep hand order.
            LinkedList<Card> sorted = new LinkedList<Card>();
            foreach (Card card in cards)
            {
                LinkedListNode<Card> ln = sorted.First;
                for( ; ln != null; ln = ln.Next)
                    if (ln.Value.Value > card.Value)
                    {
                        sorted.AddBefore(ln, card);
                        break;
                    }
                if (ln == null) sorted.AddLast(card);
            }

            int i = 0;
            // origin is the middle of the fan, 142 units inward (CardsRotOrigin + CardsRotRad),
            // and dir runs along the seat edge, so the cards form a straight row centered there.
            Vector2 origin = new Vector2(posView.X + relPos.X * (CardsRotOrigin + CardsRotRad),
                                            posView.Y + -relPos.Y * (CardsRotOrigin + CardsRotRad));
            Vector2 dir = new Vector2(relPos.Y, relPos.X);
            // Same angle the fan gives its middle card: -relPos.X*90 for bottom and side seats,
            // 180 for the top seat.
            float afterRot = (relPos.Y < 1) ? -relPos.X * 90 : 180;
            float distInBetween = 59.4f;
            foreach (Card card in sorted)
            {
                // With 5 cards, i = 0 sits 118.8 units along dir, i = 2 at the center and i = 4 at
                // -118.8.
                float dist = distInBetween * ((cards.Count - 1) * 0.5f - i);
                Vector2 to = origin + dist * dir;
                card.TranslateRotate(to.X, to.Y, Card.DefaultZ, afterRot, 0, RearrangeTime);
                card.SetIndexRender(Card.IndexRender10BaseHand + i);
                i++;
            }
        }
        
        /// <returns>Null if not hovering on any card</returns>
        public Card MouseOverCard(Vector2 mView)
        {
            // Keeps the hit with the highest ZIndex; starting from Hover.Empty (int.MinValue) any
            // inside hit can win, and the strict < keeps the earlier card on ties. Selectable is
            // not consulted.
            InputState.Hover hoverTopCard = InputState.Hover.Empty;
            Card topCard = null;

            foreach (var c in cards)
            {
                InputState.Hover h = c.MouseOverIt(mView);
                if (h.ZIndex == InputState.Hover.NotInside) continue;

                if (hoverTopCard.ZIndex < h.ZIndex)
                {
                    hoverTopCard.ZIndex = h.ZIndex;
                    topCard = c;

                }
            }

            return topCard;
        }

        public Card GetCard(int indexCard)
        {
            // Returns null instead of throwing for an index outside 0..NumCards-1.
            if (indexCard < 0 || indexCard >= cards.Count)
                return null;

            return cards[indexCard];
        }

        public void SelectCard(Card card, bool select)
        {
            // Does nothing for a card not in this hand.
            int i = cards.FindByValue(card);
            if (i < 0)
                return; // card wasn't found

            // Selecting pushes the card 13 units further along its fan radius; deselecting returns
            // it. The card keeps its current final Z, so its depth does not change.
            float dist = (select) ? SelectedCardIndent : 0;
            Vector3 toRot = ComputeCardPosAng(i, dist);
            card.TranslateRotate(toRot.X, toRot.Y, card.GetFinalPos().Z, toRot.Z, SelectCardTime);
        }

        #region Caards suggestions and checking
        /// Gets top card in the suit 'suit' according to specified ordering.
        /// If there are no cards in the hand with the specified suit, it returns
        /// null.
        /// <param name="suit">the suit to look for</param>
        /// <param name="direction">0 to take the first card of the suit, 1 for the highest card, any other value for the lowest card.</param>

        public Card GetCardOfSuit(CardSuit suit, int direction)
        {
            // Scans in hand order: direction 0 stops at the first card of the suit, 1 keeps the
            // highest value and any other value the lowest, both keeping the earliest card on
            // ties. With hearts 3, 9, 9 in that order, 0 gives the 3, 1 the first 9 and 2 the 3.
            Card chosen = null;

            foreach (var card in cards)
            {
                if (card.Suit != suit)
                    continue;

                if (direction == 0)
                {
                    chosen = card;
                    break;
                }
                else if (direction == 1)
                {
                    if (chosen == null || chosen.Value < card.Value)
                        chosen = card;
                }
                else if (chosen == null || chosen.Value > card.Value)
                    chosen = card;
            }

            return chosen;
        }
        #endregion

        #region Train and logic
        public void SetNewBookWon()
        {
            // Rises by one per call and returns to 0 only through ResetBooksWon.
            numBooksWon++;
        }

        public void ResetBooksWon()
        {
            numBooksWon = 0;
        }

        public void AddTeamScore(int scoreAddition)
        {
            // Negative additions lower the score; no bound is applied.
            teamScore += scoreAddition;
        }

        public void SetAbandon()
        {
            // Only the first call takes effect: abandoned moves from -1 to AbandoningAnimOffset,
            // and later calls find it no longer below that. ResetAbandon clears the flag but
            // restores neither the network gamer nor the tag.
            if (abandoned < AbandoningAnimOffset)
            {
                abandoned = AbandoningAnimOffset;
                networkGamer = null;
                gamertag = Resources.AISubstitute;
            }
        }

        public void ResetAbandon()
        {
            abandoned = -1;
        }

        #endregion

        #region Drawing methods

        public void DrawSprites(IGraphicsAccess ga, bool isCurrent)
        {
            // Picture choice: the cached texture; else a GamerProfile left by OnGamerProfile,
            // turned into a texture once here, where a GraphicsDevice is available; else the Cat
            // texture, which also shows while the request is pending.
            Texture2D tex = null;

            if (gamerPictureTex != null)
            {
                tex = gamerPictureTex;
            }
            else if (pendingProfile != null && pendingProfile is GamerProfile)
            {
                try
                {
                    GamerProfile profile = pendingProfile as GamerProfile;
                    using (System.IO.Stream picture = profile.GetGamerPicture())
                        gamerPictureTex = Texture2D.FromStream(ga.GraphicsDevice, picture);
                    tex = gamerPictureTex;
                }
                catch
                {
                    tex = AssetsLibrary.GetTexture(AssetsLibrary.Textures.Cat);
                }
                // Cleared on success and failure alike, so a failed load is not retried and later
                // frames draw the Cat texture.
                pendingProfile = null;
            }
            else tex = AssetsLibrary.GetTexture(AssetsLibrary.Textures.Cat);

            // For the bottom seat the picture is centered 45 units above the middle of the bottom
            // edge, stretched to a PicSize square.
            Vector2 pos = GetLocalPos(PicPos, PicPos);
            Rectangle rect = new Rectangle((int)pos.X, (int)pos.Y, PicSize, PicSize);
            ga.SpriteBatch.Draw(tex, rect, tex.Bounds, Color.White, 0,
                                new Vector2(tex.Width / 2, tex.Height / 2), SpriteEffects.None, 0);

            // Seat angle in radians, matching GetLocalAngle(true): 0 for the bottom, plus or minus
            // PiOver2 for the sides, Pi for the top.
            float up = (relPos.Y < 1) ? relPos.X * MathHelper.PiOver2 : MathHelper.Pi;

            tex = AssetsLibrary.GetTexture(AssetsLibrary.Textures.BidPlayerItf);
            ga.SpriteBatch.Draw(tex, posScreen, null, Color.White, up, OriginItf, 1, SpriteEffects.None, 0);

            SpriteFont fnt = ga.MainFont;
            Color color = GameScreen.EntryColor;

            Vector2 textPos = GetBooksWonAndTeamScorePos(true);
            Useful.DrawStringCentered(ga, numBooksWon.ToString(), fnt, textPos, 0.8f, color);
            textPos = GetBooksWonAndTeamScorePos(false);
            Useful.DrawStringCentered(ga, teamScore.ToString(), fnt, textPos, 0.8f, color);

            textPos = GetTagAndBidPos(true);
            Vector2 fntSize = fnt.MeasureString(gamertag);
            // A tag 200 units wide gets scale 150/200 = 0.75 and is drawn 150 wide; the angle from
            // GetLocalAngle(false) keeps the top seat's text from being upside down.
            float maxTagBidWidth = 1;
            if (fntSize.X * maxTagBidWidth > TagBidWidth)
                maxTagBidWidth = TagBidWidth / fntSize.X;
            ga.SpriteBatch.DrawString(fnt, gamertag, textPos, color, MathHelper.ToRadians(GetLocalAngle(false)),
                                        fntSize * 0.5f, maxTagBidWidth, SpriteEffects.None, 0);

            // Needs a network gamer still in the session; after SetAbandon there is none.
            if (networkGamer != null && !networkGamer.HasLeftSession && networkGamer.IsTalking)
            {
                tex = AssetsLibrary.GetTexture(AssetsLibrary.Textures.Chat_Talking);
                ga.SpriteBatch.Draw(tex, GetLocalPosEx(MicPos.X, MicPos.Y), null, new Color(150, 180, 255), 0,
                                    new Vector2(tex.Width / 2, tex.Height / 2), 1, SpriteEffects.None, 0);
            }

            if (isCurrent)
            {
                tex = AssetsLibrary.GetTexture(AssetsLibrary.Textures.BidPlayerHighlight);
                ga.SpriteBatch.Draw(tex, posScreen, null, Color.White, up, OriginItf, 1, SpriteEffects.None, 0);
            }

            // The label is centered on the picture and turned relPos.X*90 degrees, so it stays
            // level for the top and bottom seats.
            if (Abandoned)
            {
                string ab = Resources.Abandoned;
                fntSize = fnt.MeasureString(ab);
                ga.SpriteBatch.DrawString(fnt, ab, pos, Color.Red, MathHelper.ToRadians(relPos.X * 90),
                                    (fntSize) * 0.5f, 0.8f, SpriteEffects.None, 0);
            }
        }

        public void DrawBidInterface(IGraphicsAccess ga)
        {
            bidInterface.Draw(ga, this);
        }
        #endregion

        /// <summary>
        /// Swaps pendingProfile from the Gamer to its GamerProfile. A failed completion leaves
        /// pendingProfile null, so the default picture is used.
        /// </summary>
        private void OnGamerProfile(IAsyncResult ar)
        {
            // Acts only while pendingProfile still holds a Gamer, so a callback after Dispose or
            // after a failed start does nothing.
            if (ar.IsCompleted)
            {
                Gamer g = pendingProfile as Gamer;
                if (g != null)
                {
                    try
                    {
                        GamerProfile profile = g.EndGetProfile(ar);
                        this.pendingProfile = profile;
                    }
                    catch
                    {
                        pendingProfile = null;
                    }
                }
            }
        }

        #region helpers
        public Vector2 GetLocalPos(float x, float y)
        {
            // Moves x inward horizontally and y inward vertically from posScreen; for a seat at
            // the middle of an edge one relPos component is 0, so only one argument moves the
            // point.
            return new Vector2(posScreen.X + relPos.X * x, posScreen.Y + relPos.Y * y);
        }

        public Vector2 GetLocalPosEx(float x, float y)
        {
            // x runs along the seat edge and y inward; the bottom seat's (105, 50) lands 105 right
            // of the anchor and 50 up.
            Vector2 v;
            if (CenteredX)
            {
                v = GetLocalPos(x, y);
                v.X = v.X - relPos.Y * x;
            }
            else
            {
                v = GetLocalPos(y, x);
                v.Y = v.Y + relPos.X * x;
            }
            return v;
        }

        public float GetLocalAngle(bool allowUpsideDown)
        {
            // Degrees: relPos.X*90 for the bottom and side seats (0, 90 or -90); for the top seat
            // 180 when upside-down is allowed, else 0.
            return (relPos.Y < 1) ? relPos.X * 90 :
                                allowUpsideDown ? 180 : 0;
        }

        public Vector2 GetBooksWonAndTeamScorePos(bool booksWonPos)
        {
            // For the bottom seat books land at X - 64 and score at X + 64, both 58 up.
            Vector2 v;
            if (CenteredX)
            {
                v = GetLocalPos(BooksWonPos.X, BooksWonPos.Y);
                v.X = booksWonPos ? v.X + relPos.Y * BooksWonPos.X : v.X - relPos.Y * BooksWonPos.X;
            }
            else
            {
                v = GetLocalPos(BooksWonPos.Y, BooksWonPos.X);
                v.Y = booksWonPos ? v.Y - relPos.X * BooksWonPos.X : v.Y + relPos.X * BooksWonPos.X;
            }
            return v;
        }

        public Vector2 GetTagAndBidPos(bool tagPos)
        {
            // Same pattern with TagBidPos: for the bottom seat the tag lands at X - 121 and the
            // bid at X + 121, both 17 up.
            Vector2 v;
            if (CenteredX)
            {
                v = GetLocalPos(TagBidPos.X, TagBidPos.Y);
                v.X = tagPos ? v.X + relPos.Y * TagBidPos.X : v.X - relPos.Y * TagBidPos.X;
            }
            else
            {
                v = GetLocalPos(TagBidPos.Y, TagBidPos.X);
                v.Y = tagPos ? v.Y - relPos.X * TagBidPos.X : v.Y + relPos.X * TagBidPos.X;
            }
            return v;
        }

        public Vector2 GetTimerPos()
        {
            return GetLocalPos(TimerPos, TimerPos);
        }

        public Vector2 GetPicPos()
        {
            return GetLocalPos(PicPos, PicPos);
        }

        public Texture2D GetGamerPicture()
        {
            // Never starts a load; until DrawSprites has built the texture this gives the Cat
            // texture.
            if (gamerPictureTex != null)
                return gamerPictureTex;
            return AssetsLibrary.GetTexture(AssetsLibrary.Textures.Cat);
        }
        #endregion

        private Vector3 ComputeCardPosAng(int indexCard, float indent)
        {
            // Returns view-space x, y and an angle in degrees for slot indexCard. The step is 3.5
            // while (count-1)*7 < 60, else 60/(2*(count-1)); the first branch keeps a lone card
            // from dividing by zero. Scaled by count-1-2*index, 12 cards give 2.73, so index 0
            // sits at +30 and index 11 at -30.
            float cardsRotRad = CardsRotRad + indent;
            // Points from the pivot toward the table with length CardsRotRad + indent; Y is
            // negated because view space Y grows upward.
            Vector2 dir = new Vector2(relPos.X * cardsRotRad, -relPos.Y * cardsRotRad);
            float rotAng;
            int count = cards.Count;
            if ((count - 1) * CardsMaxRotAngOver2 * 2 < CardsMaxSumRotAngle)
                rotAng = CardsMaxRotAngOver2;
            else
                rotAng = CardsMaxSumRotAngle / (2 * (count - 1));
            rotAng *= count - 1 - 2 * indexCard;
            Matrix rotate = Matrix.CreateRotationZ(MathHelper.ToRadians(rotAng));
            dir = Useful.TransformNormal(dir, ref rotate);

            float x = posView.X + CardsRotOrigin * relPos.X;
            float y = posView.Y + CardsRotOrigin * -relPos.Y;
            // Adds the seat's base angle: bottom and side seats subtract relPos.X*90, the top seat
            // adds 180.
            rotAng = (relPos.Y < 1) ? rotAng - relPos.X * 90 : rotAng + 180;

            return new Vector3(x + dir.X, y + dir.Y, rotAng);
        }

        private void RearrangeAll(bool localPlayer, int exceptIndex)
        {
            // Every slot is recomputed because the angle step depends on the card count;
            // exceptIndex skips the card AddCard is already animating, and -1 skips none.
            float afterRot = localPlayer ? 0 : 180;
            for (int i = 0; i < cards.Count; i++)
            {
                if (i == exceptIndex)
                    continue;

                Card card = cards[i];
                Vector3 toRot = ComputeCardPosAng(i, 0);
                card.TranslateRotate(toRot.X, toRot.Y, Card.DefaultZ, toRot.Z, afterRot, RearrangeTime);
                card.SetIndexRender(Card.IndexRender10BaseHand + i);
            }
        }

        #region animation methods

        /// <summary>
        /// SetAbandon stores AbandoningAnimOffset in abandoned, and being &gt;= 0 it makes
        /// Abandoned true.
        /// </summary>
        private const float AbandoningAnimOffset = 0.1f , AbandoningAnimFinish = 1.1f;
        private const float AbandoningAnimTime = 0.6f;
        #endregion
    }
}
