/*
 * Models one card of a 54-card deck with two jokers: its value and suit, its position and two
 * rotation angles on the table, at most one running animation, and the draw order used for
 * rendering and mouse picking. Movement calls either set the pose at once or, given a positive
 * time, create an Anim that stores per-second rates. Update(dt) advances that Anim each frame
 * until it reports completion, and then it is dropped. RefreshAxis turns the two angles into width
 * and height axes, which SendToDraw uses to emit a shadow quad and a textured quad, and
 * MouseOverIt uses for hit-testing.
 */
using Microsoft.Xna.Framework;

namespace BidWhist
{
    sealed class Card : System.IComparable<Card>
    {
        public const int TotalNumCards = 54;
        public const int NumJokers = 2;

        public const float Width = 66.0f;
        public const float Height = 92.0f;

        /// <summary>
        /// Half sizes let quads be built outward from the centre point pos and let hit tests
        /// compare against a symmetric range.
        /// </summary>
        public const float WidthOver2 = Width * 0.5f;
        public const float HeightOver2 = Height * 0.5f;

        /// <summary>
        /// Used as the z whenever ResetPosAng is called without a z, and as the starting z of every
        /// new card.
        /// </summary>
        public const float DefaultZ = -200.0f;
        public const float IndentedZ = DefaultZ + 10.0f;

        /// <summary>
        /// Blink cycles per second: blinkAnim grows by dt * BlinkSpeed and wraps at 1, so 2.0 gives
        /// two full fades per second.
        /// </summary>
        public static float BlinkSpeed = 2.0f;

        /// <summary>
        /// Positive render indices mark a card as Rendered; CompareTo sorts ascending by them, and
        /// -1 or 0 means not drawn.
        /// </summary>
        public const int IndexRender01Deck = 1;
        public const int IndexRender02DeckDeal = 2;
        public const int IndexRender10BaseHand = 10;
        public const int IndexRender30BaseSpread = 30;

        const float TexWidthInv = 1.0f / 1024.0f;
        const float TexHeightInv = 1.0f / 512.0f;

        const float UDim = 0.076729886f;
        const float VDim = Height * TexHeightInv * 8.0f / 7.0f;

        /// <summary>
        /// Each CardValue step moves one cell along U, so a card's left edge is (int)value * UInc.
        /// </summary>
        const float UInc = UDim;
        const float VInc = 106.0f * TexHeightInv;

        /// <summary>
        /// Indexed by (int)suit, so its order has to follow the CardSuit enum; Varies (jokers) is
        /// never used as an index.
        /// </summary>
        static readonly float[] SuitV = new float[] {
            3.0f * VInc, // spade
            0.0f, // hearts
            2.0f * VInc, // dimonds
            VInc, // clubs
        };

        /// <summary>
        /// The back and joker rectangles are given by explicit corners and are emitted with VMax
        /// first, unlike face cards, which start from uv.
        /// </summary>
        const float BackUMin = 0.0f;
        const float BackVMin = 106.0f / 128;
        const float BackUMax = 0.11160713f;
        const float BackVMax = 0.99553573f;

        const float JokerUMin = 229.0f / 1024;
        const float JokerVMin = 106.0f / 128;
        const float JokerUMax = 0.33523995f;
        const float JokerVMax = 0.99553573f;
        /// <summary>
        /// The big joker uses the rectangle starting at JokerUMin; the other joker uses the same
        /// rectangle shifted right by this amount.
        /// </summary>
        const float JokerUOffset = 115.0f / 1024;

        /// <summary>
        /// The shadow quad reaches this far past every card edge, so at scale 1 it is 82 by 108
        /// units against the card's 66 by 92.
        /// </summary>
        const float ShadowPenumbra = 8.0f;

        const float ShadowUMin = 914.0f * TexWidthInv;
        const float ShadowVMin = 427.0f * TexHeightInv;
        const float ShadowUMax = 1021.0f * TexWidthInv;
        const float ShadowVMax = 510.0f * TexHeightInv;

        /// <summary>
        /// Scratch buffer shared by every card; it is filled and read within a single SendToDraw
        /// call.
        /// </summary>
        static Vector2[] tempUVs = new Vector2[4];

       CardValue value;
        readonly CardSuit suit;

        Vector3 pos;

        float angle; // degrees, counter-clockwise about the point
        float flipAngle; // degrees, clockwise as viewed from bottom
        /// <summary>
        /// Top-left texture coordinate of this card's face cell, fixed at construction; zero for
        /// jokers, whose UVs are chosen at draw time.
        /// </summary>
        readonly Vector2 uv;

        /// <summary>
        /// Derived from angle and flipAngle by RefreshAxis, so any change to either angle has to be
        /// followed by that call.
        /// </summary>
        Vector3 widthAxis;
        Vector3 heightAxis;

        /// <summary>
        /// Null when the card is still; starting a new timed move replaces whatever animation was
        /// running.
        /// </summary>
        Anim anim;

        int indexRender;
        public int IndexRender { get { return indexRender; } }

        /// <summary>
        /// Blink phase, kept in [0, 1) between draws.
        /// </summary>
        float blinkAnim;

        /// <summary>
        /// For example, value index 3 in a regular suit gets uv.X = 3 * UInc and uv.Y =
        /// SuitV[(int)suit].
        /// </summary>
        public Card(CardValue value, CardSuit suit)
        {
            this.value = value;
            this.suit = suit;
            pos = new Vector3(0.0f, 0.0f, DefaultZ);

            if (suit != CardSuit.Varies)
                uv = new Vector2((int)value * UInc, SuitV[(int)suit]);
            else
                uv = Vector2.Zero;

            RefreshAxis();
        }

        public void SetIndexRender(int newIndexRender)
        {
            indexRender = newIndexRender;
        }

        public CardValue Value { get { return value; } }
        public CardSuit Suit { get { return suit; } }
        public Vector3 Pos { get { return pos; } }
        public float Angle { get { return angle; } }
        public float FlipAngle { get { return flipAngle; } }
        public int Points { get { return GetPoints(value); } }
        /// <summary>
        /// Angles are not normalised: 180 is face down, 300 is face up, and -10 also counts as face
        /// up because it is below 90.
        /// </summary>
        public bool FaceUp { get { return flipAngle < 90.0f || flipAngle > 270.0f; } }
        public bool AnimOver { get { return anim == null; } }
        public bool Rendered { get { return indexRender > 0; } }

        /// <summary>
        /// While animating, this is the current position plus each rate times the time left, i.e.
        /// where the card will land.
        /// </summary>
        public Vector3 GetFinalPos()
        {
            if (anim != null)
                return anim.GetDestPos(this);

            return pos;
        }

        public Vector2 GetFinalAngles()
        {
            if (anim != null)
                return anim.GetDestAngles(this);

            return new Vector2(angle, flipAngle);
        }

        /// <summary>
        /// Only the pose changes; a running Anim keeps its stored rates and carries on moving from
        /// this new pose.
        /// </summary>
        public void ResetPosAng(Vector3 p, float ang, float flipAng)
        {
            pos = p;
            angle = ang;
            flipAngle = flipAng;
            RefreshAxis();
        }

        public void ResetPosAng(float x, float y, float z, float ang, float flipAng)
        {
            pos = new Vector3(x, y, z);
            angle = ang;
            flipAngle = flipAng;
            RefreshAxis();
        }

        public void ResetPosAng(float x, float y, float z, float ang)
        {
            ResetPosAng(x, y, z, ang, 0.0f);
        }

        public void ResetPosAng(float x, float y, float ang)
        {
            ResetPosAng(x, y, DefaultZ, ang, 0.0f);
        }

        public void RemoveAnim()
        {
            anim = null;
        }

        /// <summary>
        /// Position only, so no axis refresh is needed; Anim.Update uses this for steps that change
        /// no angle.
        /// </summary>
        public void TranslateTo(Vector3 p)
        {
            pos = p;
        }

        /// <summary>
        /// A positive time schedules a move that leaves z and both angles alone; otherwise x and y
        /// jump at once.
        /// </summary>
        public void TranslateTo(float x, float y, float animTime)
        {
            if (animTime > 0.0f)
                anim = new Anim(this, animTime, x, y);
            else
            {
                pos.X = x;
                pos.Y = y;
            }
        }

        public void TranslateTo(float x, float y, float z, float animTime)
        {
            if (animTime > 0.0f)
                anim = new Anim(this, animTime, x, y, z);
            else
            {
                pos.X = x;
                pos.Y = y;
                pos.Z = z;
            }
        }

        /// <summary>
        /// The target is fixed at call time: pos (100, 50) with dx 10 animates to (110, 50).
        /// </summary>
        public void TranslateWith(float dx, float dy, float animTime)
        {
            if (animTime > 0.0f)
                anim = new Anim(this, animTime, pos.X + dx, pos.Y + dy);
            else
            {
                pos.X += dx;
                pos.Y += dy;
            }
        }

        /// <summary>
        /// The flip angle is kept: read back as-is for an instant move, or marked InvalidValue so
        /// the animation never touches it.
        /// </summary>
        public void TranslateRotate(float x, float y, float z, float ang, float animTime)
        {
            if (animTime > 0.0f)
                anim = new Anim(this, animTime, x, y, z, ang);
            else
                ResetPosAng(x, y, z, ang, flipAngle);
        }

        public void TranslateRotate(float x, float y, float z, float ang, float flipAng, float animTime)
        {
            if (animTime > 0.0f)
                anim = new Anim(this, animTime, x, y, z, ang, flipAng);
            else
                ResetPosAng(x, y, z, ang, flipAng);
        }

        /// <summary>
        /// Has an effect only once an animation exists, so it must follow the move call; the card
        /// then shrinks to half size and stops rendering when the move ends.
        /// </summary>
        public void SetScaleTransformation()
        {
            if (anim != null)
                anim.SetScaleTrans();
        }

        sealed class Anim
        {
            /// <summary>
            /// Sentinel meaning "leave this component alone", compared exactly, so a real target of
            /// float.MinValue would be read as absent.
            /// </summary>
            public const float InvalidValue = float.MinValue;

            float xSpeed;
            float ySpeed;
            float zDest; // Unlike other values, this is not a speed - when the animation finishes this will be the new z value
            float angSpeed;
            float flipSpeed;
            float remainingTime;
            float scaleAnimTime;

            /// <summary>
            /// Targets become rates: a card at x = 0 moving to 300 over 0.5 gives xSpeed 600 per
            /// second. Angles are not wrapped, so 350 to 10 turns through -340 degrees, and z is
            /// not interpolated but jumps to zDest at the end.
            /// </summary>
            public Anim(Card card, float animTime, float xDest, float yDest, float zDest, float angDest, float flipAngDest)
            {
                remainingTime = animTime;

                xSpeed = (xDest - card.Pos.X) / animTime;
                ySpeed = (yDest - card.Pos.Y) / animTime;

                this.zDest = zDest;

                if(angDest != InvalidValue)
                    angSpeed = (angDest - card.Angle) / animTime;
                else
                    angSpeed = InvalidValue;

                if(flipAngDest != InvalidValue)
                    flipSpeed = (flipAngDest - card.FlipAngle) / animTime;
                else
                    flipSpeed = InvalidValue;

                // A negative value marks that no shrink effect is active.
                scaleAnimTime = -1.0f;
            }

            public Anim(Card card, float animTime, float xDest, float yDest, float zDest, float angDest)
            : this(card, animTime, xDest, yDest, zDest, angDest, InvalidValue)
            {
            }

            public Anim(Card card, float animTime, float xDest, float yDest, float zDest)
            : this(card, animTime, xDest, yDest, zDest, InvalidValue, InvalidValue)
            {
            }

            public Anim(Card card, float animTime, float xDest, float yDest)
            : this(card, animTime, xDest, yDest, InvalidValue, InvalidValue, InvalidValue)
            {
            }

            public void SetScaleTrans()
            {
                scaleAnimTime = remainingTime;
            }

            /// <summary>
            /// Goes linearly from 1 when SetScaleTrans was called to 0.5 at the end; with half that
            /// time left it returns 0.75.
            /// </summary>
            public float GetScaleTrans()
            {
                if (scaleAnimTime <= 0.0f)
                    return 1.0f;

                return 0.5f * ((remainingTime / scaleAnimTime) + 1);
            }

            /// <summary>
            /// Z is reported as zDest at once, because z only changes at the finish.
            /// </summary>
            public Vector3 GetDestPos(Card card)
            {
                Vector3 toReturn = card.Pos;

                toReturn.X += xSpeed * remainingTime;
                toReturn.Y += ySpeed * remainingTime;

                if(zDest != InvalidValue)
                    toReturn.Z = zDest;

                return toReturn;
            }

            public Vector2 GetDestAngles(Card card)
            {
                Vector2 toReturn = new Vector2(card.Angle, card.FlipAngle);

                if(angSpeed != InvalidValue)
                    toReturn.X += angSpeed * remainingTime;

                if(flipSpeed != InvalidValue)
                    toReturn.Y += flipSpeed * remainingTime;

                return toReturn;
            }

			/// <summary>
			/// Returns true on the step that completes the move, after which Card.Update drops this
			/// Anim; a non-positive dt does nothing.
			/// </summary>
			public bool Update(Card card, float dt)
			{
				if (dt <= 0.0f)
					return false;

				bool finish;

				Vector3 pos = card.Pos;

				if (remainingTime > dt)
				{
					finish = false;
					remainingTime -= dt;
				}
				else
				{
					finish = true;
					// Clamping the last step to the time left lands the card on its target instead
					// of overshooting by the excess of dt.
					dt = remainingTime;

					if (zDest != InvalidValue)
						pos.Z = zDest;

                    // A shrinking move ends by hiding the card, which makes Rendered false.
                    if (scaleAnimTime > 0.0f)
                        card.SetIndexRender(-1);
                }

				pos.X += xSpeed * dt;
				pos.Y += ySpeed * dt;

				// Moves that change no angle go through TranslateTo and skip the axis refresh that
				// ResetPosAng performs.
				if (angSpeed == InvalidValue)
				{
					if (flipSpeed == InvalidValue)
					{
						card.TranslateTo(pos);
					}
					else
					{
						float flipAng = card.FlipAngle + flipSpeed * dt;
						card.ResetPosAng(pos, card.Angle, flipAng);
					}
				}
				else
				{
					float angle = card.Angle + angSpeed * dt;
					if (flipSpeed == InvalidValue)
					{
						card.ResetPosAng(pos, angle, card.FlipAngle);
					}
					else
					{
						float flipAng = card.FlipAngle + flipSpeed * dt;
						card.ResetPosAng(pos, angle, flipAng);
					}
				}

				return finish;
			}
        }

        /// <summary>
        /// The width axis starts along -X and the height axis along +Y, both turned about Z by
        /// angle; the width axis is then turned about the height axis by flipAngle and flattened to
        /// z = 0, so it shrinks towards zero near 90 degrees. Negating it when face down means that
        /// at flip 0 and at flip 180 it is (-1, 0, 0) either way.
        /// </summary>
        void RefreshAxis()
        {
            widthAxis = new Vector3(-1.0f, 0.0f, 0.0f);
            heightAxis = new Vector3(0.0f, 1.0f, 0.0f);

            Matrix transformMatrix = Matrix.CreateRotationZ(MathHelper.ToRadians(angle));

            widthAxis = Useful.TransformNormal(widthAxis, ref transformMatrix);
            heightAxis = Useful.TransformNormal(heightAxis, ref transformMatrix);

            transformMatrix = Matrix.CreateFromAxisAngle(heightAxis, MathHelper.ToRadians(flipAngle));

            widthAxis = Useful.TransformNormal(widthAxis, ref transformMatrix);
            // oops - hurts my soul a bit, but if we get crazy flipAngles this may become a problem, and this is the only place I plan on using Useful.TransformNormal()
            widthAxis.Z = 0.0f;

            if (!FaceUp)
                widthAxis = -widthAxis;
        }

        /// <summary>
        /// Must be called every frame for animations to advance.
        /// </summary>
        public void Update(float dt)
        {
            if (anim != null)
            {
                if (anim.Update(this, dt))
                    anim = null;
            }
        }

        /// <summary>
        /// Appends eight vertices and twelve indices at the renderer's current counts: a shadow
        /// quad, then the card quad. A negative dt draws plain white and resets the blink;
        /// otherwise the card is tinted and its alpha pulses.
        /// </summary>
        public void SendToDraw(DynamicRenderer renderer, float dt)
        {
            if (!Rendered)
                return;

            int baseVertex = renderer.NumCrtVertices;
            int baseIndex = renderer.NumCrtIndices;

            if (FaceUp)
            {
                if (suit != CardSuit.Varies)
                {
                    tempUVs[0] = new Vector2(uv.X, uv.Y);
                    tempUVs[1] = new Vector2(uv.X + UInc, uv.Y);
                    tempUVs[2] = new Vector2(uv.X + UInc, uv.Y + VDim);
                    tempUVs[3] = new Vector2(uv.X, uv.Y + VDim);
                }
                else
                {
                    // Big joker takes the unshifted rectangle; the other joker takes the one
                    // offset by JokerUOffset.
                    float shiftFromJokerUMin = value == CardValue.JokerBig ? 0.0f : JokerUOffset;
                    tempUVs[0] = new Vector2(JokerUMin + shiftFromJokerUMin, JokerVMax);
                    tempUVs[1] = new Vector2(JokerUMin + shiftFromJokerUMin, JokerVMin);
                    tempUVs[2] = new Vector2(JokerUMax + shiftFromJokerUMin, JokerVMin);
                    tempUVs[3] = new Vector2(JokerUMax + shiftFromJokerUMin, JokerVMax);
                }
            }
            else
            {
                tempUVs[0] = new Vector2(BackUMin, BackVMax);
                tempUVs[1] = new Vector2(BackUMin, BackVMin);
                tempUVs[2] = new Vector2(BackUMax, BackVMin);
                tempUVs[3] = new Vector2(BackUMax, BackVMax);
            }

            // Only a shrinking animation returns less than 1; the quads scale about the card
            // centre.
            float scaleTrans = anim == null ?
                        1.0f : anim.GetScaleTrans();

            // The shadow sits one unit lower in z than the card.
            Vector3 centralPos = new Vector3(pos.X, pos.Y, pos.Z - 1.0f);

            Vector3 deltaPoint;

            // deltaPoint is one corner; the other three are reached by subtracting the full scaled
            // extents along each axis.
            deltaPoint = widthAxis * scaleTrans * (WidthOver2 + ShadowPenumbra);
            deltaPoint += heightAxis * scaleTrans * (HeightOver2 + ShadowPenumbra);

            renderer.InsertVertex(baseVertex, centralPos + deltaPoint, ShadowUMin, ShadowVMax);
            renderer.InsertVertex(baseVertex + 1, centralPos + deltaPoint - widthAxis * scaleTrans * (Width + 2.0f * ShadowPenumbra), ShadowUMin, ShadowVMin);
            renderer.InsertVertex(baseVertex + 2, centralPos + deltaPoint - widthAxis * scaleTrans * (Width + 2.0f * ShadowPenumbra) - heightAxis * scaleTrans * (Height + 2.0f * ShadowPenumbra), ShadowUMax, ShadowVMin);
            renderer.InsertVertex(baseVertex + 3, centralPos + deltaPoint - heightAxis * scaleTrans * (Height + 2.0f * ShadowPenumbra), ShadowUMax, ShadowVMax);

            renderer.InsertIndices(baseIndex, baseVertex, baseVertex + 1, baseVertex + 2);
            renderer.InsertIndices(baseIndex + 3, baseVertex, baseVertex + 2, baseVertex + 3);

            baseVertex += 4;
            baseIndex += 6;

            Color col;

            if (dt < 0.0f)
            {
                col = Color.White;
                blinkAnim = 0.0f;
            }
            else
            {
                // The modulo keeps the phase in [0, 1) after long frames: 0.9 plus 0.3 becomes
                // 0.2.
                blinkAnim += dt * BlinkSpeed;
                if (blinkAnim > 1.0f)
                    blinkAnim %= 1.0f;

                // Triangle wave used as alpha: phase 0 gives 1, 0.25 gives 0.5, 0.5 gives 0, 0.75
                // gives 0.5.
                float r = blinkAnim < 0.5f ? 1.0f - 2.0f * blinkAnim : 2.0f * blinkAnim - 1.0f;

                col = new Color(0.2f, 0.8f, 1.0f, r);
            }

            deltaPoint = widthAxis * scaleTrans * WidthOver2;
            deltaPoint += heightAxis * scaleTrans * HeightOver2;

            renderer.InsertVertex(baseVertex, pos + deltaPoint, tempUVs[0], col);
            renderer.InsertVertex(baseVertex + 1, pos + deltaPoint - widthAxis * scaleTrans * Width, tempUVs[1], col);
            renderer.InsertVertex(baseVertex + 2, pos + deltaPoint - widthAxis * scaleTrans * Width - heightAxis * scaleTrans * Height, tempUVs[2], col);
            renderer.InsertVertex(baseVertex + 3, pos + deltaPoint - heightAxis * scaleTrans * Height, tempUVs[3], col);

            renderer.InsertIndices(baseIndex, baseVertex, baseVertex + 1, baseVertex + 2);
            renderer.InsertIndices(baseIndex + 3, baseVertex, baseVertex + 2, baseVertex + 3);

            // Counters advance only after both quads are written from the bases read at entry.
            renderer.NumCrtVertices += 4 + 4;
            renderer.NumCrtIndices += 6 + 6;
        }

        /// <summary>
        /// Moves the mouse offset into the card's own frame, using a dot product with the height
        /// axis and a cross product for the other direction, so the test works at any angle; it
        /// compares against the full unscaled half sizes.
        /// </summary>
        public InputState.Hover MouseOverIt(Vector2 m)
        {
            if (!Rendered)
                return InputState.Hover.Empty;

            Vector2 fromPos = new Vector2(m.X - pos.X, m.Y - pos.Y);

            float xLen = Useful.DotProd2D(fromPos.X, fromPos.Y, heightAxis.X, heightAxis.Y);

            if (xLen > HeightOver2 || xLen < -HeightOver2)
                return InputState.Hover.Empty;

            float yLen = Useful.CrossProd2D(fromPos.X, fromPos.Y, heightAxis.X, heightAxis.Y);

            if (yLen > WidthOver2 || yLen < -WidthOver2)
                return InputState.Hover.Empty;

            return new InputState.Hover(indexRender, true);
        }

        /// <summary>
        /// Rendered cards sort before unrendered ones, two unrendered cards compare equal, and
        /// rendered cards order by ascending indexRender.
        /// </summary>
        public int CompareTo(Card other)
        {
            if (!Rendered)
            {
                if (!other.Rendered)
                    return 0;
                else // Or could it be without rendering but from deck and deal
                    return 1;
            }

            if (!other.Rendered)
                return -1;

            if (indexRender < other.indexRender)
                return -1;

            if (indexRender == other.indexRender)
                return 0;

            return 1;
        }

        public override string ToString()
        {
            return string.Format("{0} of {1} | {2}", value, suit, indexRender);
        }

        /// <summary>
        /// Values below Jack score their enum value plus one (enum value 0 scores 1), Jack through
        /// King score 10, and anything above King, such as the jokers, scores 0.
        /// </summary>
        static int GetPoints(CardValue cardValue)
        {
            if (cardValue < CardValue.Jack)
            {
                return (int)cardValue + 1;
            }

            if (cardValue > CardValue.King)
            {
                return 0;
            }

            // Anything from here should be 10 points
            return 10;
        }
    }
}
