/*
 * Static helpers for layout, math, drawing and input. Limits is an axis-aligned rectangle kept as
 * min/max corners, with constructors from a point, a centre and half-size, corners or an inset
 * box, plus translation, growth, overlap and point tests and a distance-to-edge query. The
 * remaining members cover random numbers from one shared generator, vector lengths, dot and cross
 * products, angles between unit vectors, XNA row-vector transforms, culture-invariant float
 * parsing, sprite-batch begin/end with Resolution.ScaleMatrix, centred text drawing, and one-shot
 * key press detection.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using System.Globalization;

namespace BidWhist
{
    /// <summary>
    /// A few useful functions to do new games.
    /// </summary>
    static class Useful
    {
        /// <summary>
        /// One generator shared by RandomInt and RandomFloat, so successive calls continue the same
        /// sequence instead of reseeding.
        /// </summary>
        static Random random = new Random();

        /// <summary>
        /// A mutable struct: methods such as TranslateWith change the copy they are called on, so
        /// calling them on a value read from a property or a readonly field leaves the stored
        /// rectangle unchanged.
        /// </summary>
        public struct Limits
        {
            public float MinX, MinY, MaxX, MaxY;
            public float Width { get { return MaxX - MinX; } }
            public float Height { get { return MaxY - MinY; } }
            public float CenterX { get { return (MaxX + MinX) * 0.5f; } }
            public float CenterY { get { return (MaxY + MinY) * 0.5f; } }

            /// <summary>
            /// Builds a zero-size box at the point, ready to be grown with IncreaseToFit.
            /// </summary>
            public Limits(float x, float y)
            {
                MinX = x;
                MinY = y;
                MaxX = x;
                MaxY = y;
            }

            /// <summary>
            /// dimP2 is applied to each side of the centre: cx = 10, dimP2 = 3 gives X from 7 to
            /// 13.
            /// </summary>
            public Limits(float cx, float cy, float dimP2)
            {
                MinX = cx - dimP2;
                MinY = cy - dimP2;
                MaxX = cx + dimP2;
                MaxY = cy + dimP2;
            }

            public Limits(float minX, float minY, float maxX, float maxY)
            {
                MinX = minX;
                MinY = minY;
                MaxX = maxX;
                MaxY = maxY;
            }

            /// <summary>
            /// offsetIn shrinks every side: minX = 0, width = 100, offsetIn = 5 gives X from 5 to
            /// 95; a negative offset grows the box.
            /// </summary>
            public Limits(float minX, float minY, float width, float height, float offsetIn)
            {
                MinX = minX + offsetIn;
                MinY = minY + offsetIn;
                MaxX = minX + width - offsetIn;
                MaxY = minY + height - offsetIn;
            }

            /// <summary>
            /// centered chooses whether the last two values are half-sizes around a centre or the
            /// max corner.
            /// </summary>
            public Limits(float cxOrMinX, float cyOrMinY, float dimXP2OrMaxX, float dimYP2OrMaxY, bool centered)
            {
                if (centered)
                {
                    MinX = cxOrMinX - dimXP2OrMaxX;
                    MinY = cyOrMinY - dimYP2OrMaxY;
                    MaxX = cxOrMinX + dimXP2OrMaxX;
                    MaxY = cyOrMinY + dimYP2OrMaxY;
                }
                else
                {
                    MinX = cxOrMinX;
                    MinY = cyOrMinY;
                    MaxX = dimXP2OrMaxX;
                    MaxY = dimYP2OrMaxY;
                }
            }

            public Limits(Limits src, float offsetX, float offsetY)
            {
                MinX = src.MinX + offsetX;
                MinY = src.MinY + offsetY;
                MaxX = src.MaxX + offsetX;
                MaxY = src.MaxY + offsetY;
            }

            public void TranslateWith(float dx, float dy)
            {
                MinX += dx;
                MinY += dy;
                MaxX += dx;
                MaxY += dy;
            }

            /// <summary>
            /// Keeps width and height and moves the centre to (x, y).
            /// </summary>
            public void TranslateTo(float x, float y)
            {
                float halfW = 0.5f * (MaxX - MinX);
                MinX = x - halfW;
                MaxX = x + halfW;
                float halfH = 0.5f * (MaxY - MinY);
                MinY = y - halfH;
                MaxY = y + halfH;
            }

            /// <summary>
            /// Each side moves outward by the amount given, so the width grows by 2 * sx.
            /// </summary>
            public void ModifySize(float sx, float sy)
            {
                MinX -= sx;
                MinY -= sy;
                MaxX += sx;
                MaxY += sy;
            }

            /// <summary>
            /// The else-if relies on Min &lt;= Max: a point left of MinX cannot also be right of
            /// MaxX. Example: Limits(2, 3) then IncreaseToFit(5, 1) gives X 2..5 and Y 1..3.
            /// </summary>
            public void IncreaseToFit(float x, float y)
            {
                if (MinX > x) MinX = x; else if (MaxX < x) MaxX = x;
                if (MinY > y) MinY = y; else if (MaxY < y) MaxY = y;
            }

            public void IncreaseWidth(float halfInc)
            {
                MinX -= halfInc;
                MaxX += halfInc;
            }

            public void IncreaseHeight(float halfInc)
            {
                MinY -= halfInc;
                MaxY += halfInc;
            }

            /// <summary>
            /// Edges are inclusive, so boxes that only touch count as overlapping.
            /// </summary>
            public bool Overlap(Limits limits)
            {
                if (MaxX < limits.MinX || MaxY < limits.MinY || MinX > limits.MaxX || MinY > limits.MaxY) return false; else return true;
            }

            public bool IsPointInside(float x, float y)
            {
                if (x < MinX || x > MaxX || y < MinY || y > MaxY) return false; else return true;
            }

            /// <summary>
            /// outerTolerance widens all four sides before testing.
            /// </summary>
            public bool IsPointInside(float x, float y, float outerTolerance)
            {
                if (x < MinX - outerTolerance || x > MaxX + outerTolerance || y < MinY - outerTolerance || y > MaxY + outerTolerance) return false; else return true;
            }

            public void ClipPointInside(ref float x, ref float y)
            {
                if (x < MinX) x = MinX; else if (x > MaxX) x = MaxX;
                if (y < MinY) y = MinY; else if (y > MaxY) y = MaxY;
            }

            /// <summary>
            /// Gets a distance from the point to the edge (from inside) AlONG the normal; returns -1 if the point is outside.
            /// </summary>
            public float DistToEdge(float x, float y, float normX, float normY)
            {
                // Only the direction's ratio matters, not its length. For box 0..10 by 0..10,
                // point (5, 5) and direction (1, 2): xe = 10, ye = 5 + 5 * 2 = 15 lies above MaxY,
                // so ye = 10 and xe = 5 + 5 * 1 / 2 = 7.5, giving sqrt(2.5² + 5²) ≈ 5.59.
                float dist;
                if (!IsPointInside(x, y)) return -1;
                else if (normX != 0f)
                {
                    if (normY == 0f) { dist = (normX > 0) ? (MaxX - x) : (x - MinX); }
                    else
                    {
                        float xe = (normX > 0) ? (MaxX) : (MinX);
                        float ye = y + ((xe - x) * normY / normX);
                        if (ye < MinY)
                        {
                            ye = MinY; xe = x + ((ye - y) * normX / normY);
                        }
                        else if (ye > MaxY)
                        {
                            ye = MaxY; xe = x + ((ye - y) * normX / normY);
                        }
                        dist = Useful.Length2D(xe - x, ye - y);
                    }
                }
                else
                {
                    // A zero direction also lands here and measures down to MinY.
                    dist = (normY > 0f) ? (MaxY - y) : (y - MinY);
                }
                return dist;
            }

        }
        /// <summary>
        /// The upper bound is exclusive as in Random.Next: RandomInt(1, 6) yields 1 to 5.
        /// </summary>
        public static int RandomInt(int min, int max) { return random.Next(min, max); }
        /// <summary>
        /// NextDouble is in [0, 1), so the result lies in [min, max).
        /// </summary>
        public static float RandomFloat(float min, float max)
        {
            float val = (float)random.NextDouble();
            return min + val * (max - min);
        }


        /// <summary>
        /// Testing the low bit also works for negatives: -3 &amp; 1 is 1.
        /// </summary>
        public static bool IsOdd(int number)
        {
            return ((number & 1) != 0);
        }



        public static float Length2D(float vx, float vy)
        {
            return (float)Math.Sqrt((vx * vx) + (vy * vy));
        }

        public static float Length3D(float vx, float vy, float vz)
        {
            return (float)Math.Sqrt((vx * vx) + (vy * vy) + (vz * vz));
        }

        public static float LengthSquare2D(float vx, float vy)
        {
            return ((vx * vx) + (vy * vy));
        }

        public static float LengthSquare3D(float vx, float vy, float vz)
        {
            return ((vx * vx) + (vy * vy) + (vz * vz));
        }

        /// <summary>
        /// Returns the original length; a zero vector is left as is and 0 is returned.
        /// </summary>
        public static float Normalize2D(ref float vx, ref float vy)
        {
            float length = Length2D(vx, vy);
            if (length > 0f)
            {
                float invLength = 1f / length;
                vx = vx * invLength;
                vy = vy * invLength;
            }
            return length;
        }

        public static float Normalize3D(ref float vx, ref float vy, ref float vz)
        {
            float length = Length3D(vx, vy, vz);
            if (length > 0f)
            {
                float invLength = 1f / length;
                vx = vx * invLength;
                vy = vy * invLength;
                vz = vz * invLength;
            }
            return length;
        }

        public static float DotProd2D(float vx1, float vy1, float vx2, float vy2)
        {
            return (vx1 * vx2) + (vy1 * vy2);
        }

        public static float CrossProd2D(float vx1, float vy1, float vx2, float vy2)
        {
            return (vx1 * vy2) - (vy1 * vx2);
        }

        /// <summary>
        /// X holds the dot product and Y the cross product, made non-negative when crossSigned is
        /// false.
        /// </summary>
        public  static Vector2 DotCross2D(float vx1, float vy1, float vx2, float vy2, bool crossSigned)
        {
            Vector2 dc = new Vector2();
            dc.X = (vx1 * vx2) + (vy1 * vy2);
            dc.Y = (vx1 * vy2) - (vy1 * vx2);
            if (!crossSigned && (dc.Y < 0)) dc.Y = -dc.Y;
            return dc;
        }

        /// <summary>
        /// Inputs are taken as unit vectors; clamping keeps rounding just past ±1 from making Acos
        /// return NaN.
        /// </summary>
        public static float DegBetweenNormals(Vector2 n1, Vector2 n2)
        {
            float dotProd = Vector2.Dot(n1, n2);
            if (dotProd < -1) dotProd = -1; else if (dotProd > 1) dotProd = 1;
            return MathHelper.ToDegrees((float)Math.Acos(dotProd));
        }

        public static float DegBetweenNormals(Vector3 n1, Vector3 n2)
        {
            float dotProd = Vector3.Dot(n1, n2);
            if (dotProd < -1) dotProd = -1; else if (dotProd > 1) dotProd = 1;
            return MathHelper.ToDegrees((float)Math.Acos(dotProd));
        }

        public static float RadBetweenNormals(Vector2 n1, Vector2 n2)
        {
            float dotProd = Vector2.Dot(n1, n2);
            if (dotProd < -1) dotProd = -1; else if (dotProd > 1) dotProd = 1;
            return (float)Math.Acos(dotProd);
        }

        public static float RadBetweenNormals(Vector3 n1, Vector3 n2)
        {
            float dotProd = Vector3.Dot(n1, n2);
            if (dotProd < -1) dotProd = -1; else if (dotProd > 1) dotProd = 1;
            return (float)Math.Acos(dotProd);
        }

        /// <summary>
        /// Uses XNA's row-vector layout: the vector multiplies the matrix from the left and
        /// translation sits in M41 and M42, which the normal versions skip.
        /// </summary>
        public static Vector2 TransformNormal(float nx, float ny, ref Matrix m)
        {
            return new Vector2((nx * m.M11) + (ny * m.M21), (nx * m.M12) + (ny * m.M22));
        }

        public static Vector2 TransformCoordinate(float x, float y, ref Matrix m)
        {
            return new Vector2((x * m.M11) + (y * m.M21) + m.M41, (x * m.M12) + (y * m.M22) + m.M42);
        }

        public static Vector2 TransformNormal(Vector2 n, ref Matrix m)
        {
            return new Vector2((n.X * m.M11) + (n.Y * m.M21), (n.X * m.M12) + (n.Y * m.M22));
        }

        public static Vector2 TransformCoordinate(Vector2 p, ref Matrix m)
        {
            return new Vector2((p.X * m.M11) + (p.Y * m.M21) + m.M41, (p.X * m.M12) + (p.Y * m.M22) + m.M42);
        }

        public static Vector3 TransformNormal(Vector3 n, ref Matrix m)
        {
            return new Vector3((n.X * m.M11) + (n.Y * m.M21) + (n.Z * m.M31), (n.X * m.M12) + (n.Y * m.M22) + (n.Z * m.M32), (n.X * m.M13) + (n.Y * m.M23) + (n.Z * m.M33));
        }

        public static Vector3 TransformCoordinate(Vector3 p, ref Matrix m)
        {
            return new Vector3((p.X * m.M11) + (p.Y * m.M21) + (p.Z * m.M31) + m.M41, (p.X * m.M12) + (p.Y * m.M22) + (p.Z * m.M32) + m.M42, (p.X * m.M13) + (p.Y * m.M23) + (p.Z * m.M33) + m.M43);
        }

        /// <summary>
        /// Writes the three axes into the first three rows and the position into the fourth,
        /// matching the layout the Transform methods read.
        /// </summary>
        public static Matrix MatrixFromPerpendicularNormals(Vector3 pos, Vector3 xAxis, Vector3 yAxis, Vector3 zAxis)
        {
            Matrix matrix = Matrix.Identity;
            matrix.M11 = xAxis.X; matrix.M12 = xAxis.Y; matrix.M13 = xAxis.Z;
            matrix.M21 = yAxis.X; matrix.M22 = yAxis.Y; matrix.M23 = yAxis.Z;
            matrix.M31 = zAxis.X; matrix.M32 = zAxis.Y; matrix.M33 = zAxis.Z;
            matrix.M41 = pos.X; matrix.M42 = pos.Y; matrix.M43 = pos.Z;
            return matrix;
        }

        /// <summary>
        /// Invariant formatting makes "1.5" parse the same under any system culture.
        /// </summary>
        public static bool TryParseFloat(string s, out float result)
        {
            return float.TryParse(s,
                NumberStyles.AllowLeadingSign |
                NumberStyles.Float,
                NumberFormatInfo.InvariantInfo, out result);
        }

        /// <summary>
        /// Every draw until EndSpriteDraw is transformed by Resolution.ScaleMatrix; each Begin must
        /// be paired with an End.
        /// </summary>
        public static void BeginSpriteDraw(IGraphicsAccess ga)
        {
            ga.SpriteBatch.Begin(SpriteSortMode.Deferred, null, null, null, null, null, Resolution.ScaleMatrix);
        }

        public static void EndSpriteDraw(IGraphicsAccess ga)
        {
            ga.SpriteBatch.End();
        }

        public static void BeginSpriteDraw(SpriteBatch spriteBatch)
        {
            spriteBatch.Begin(SpriteSortMode.Deferred, null, null, null, null, null, Resolution.ScaleMatrix);
        }

        public static void EndSpriteDraw(SpriteBatch spriteBatch)
        {
            spriteBatch.End();
        }

        /// <summary>
        /// The origin is half the unscaled measured size, so the text is centred on (x, y) and
        /// scaling by s happens about that centre.
        /// </summary>
        public static void DrawStringCentered(IGraphicsAccess ga, string str, SpriteFont font, float x, float y, float s, Color c)
        {
            Vector2 origin = font.MeasureString(str);
            ga.SpriteBatch.DrawString(font, str, new Vector2(x, y), c, 0f, origin * 0.5f, s, SpriteEffects.None, 0f);
        }

        public static void DrawStringCentered(IGraphicsAccess ga, string str, SpriteFont font, float x, float y, float s, Color c, bool yOnly)
        {
            Vector2 origin = font.MeasureString(str);
            // yOnly zeroes the X origin for vertical centring only; otherwise the Y origin is
            // zeroed for horizontal centring only.
            if (yOnly) origin.X = 0; else origin.Y = 0;
            ga.SpriteBatch.DrawString(font, str, new Vector2(x, y), c, 0f, origin * 0.5f, s, SpriteEffects.None, 0f);
        }

        public static void DrawStringCentered(IGraphicsAccess ga, string str, SpriteFont font, Vector2 p, float s, Color c)
        {
            Vector2 origin = font.MeasureString(str);
            ga.SpriteBatch.DrawString(font, str, p, c, 0f, origin * 0.5f, s, SpriteEffects.None, 0f);
        }

        public static void DrawStringToFit(IGraphicsAccess ga, string str, SpriteFont font, float x, float y, float s, Color c, float maxWidth, bool xyCentered)
        {
            Vector2 origin = font.MeasureString(str);
            // Shrinks the scale so the scaled width fits: width 200, s = 1, maxWidth 150 gives s =
            // 0.75. With xyCentered false only X is left-aligned; Y stays centred.
            if (origin.X * s > maxWidth) s = maxWidth / origin.X;
            if (!xyCentered) origin.X = 0f;

            ga.SpriteBatch.DrawString(font, str, new Vector2(x, y), c, 0f, origin * 0.5f, s, SpriteEffects.None, 0f);
        }

        /// <summary>
        /// Turns held keys into one-shot events: GetPressEvent returns true only on the first call
        /// that sees the key down, and the key stays recorded until a call sees it released. A
        /// release that happens between calls for that key is not seen.
        /// </summary>
        public static class KeyProcessor
        {
            static ArrayR<Keys> pressedKeys = new ArrayR<Keys>(0, 4);
            public static bool GetPressEvent(Keys key)
            {
                int index;
                if (Keyboard.GetState().IsKeyDown(key))
                {
                    if (pressedKeys.FindByValue(key) == -1)
                    {
                        pressedKeys.Add(key);
                        return true;
                    }
                    else return false;
                }
                else
                {
                    index = pressedKeys.FindByValue(key);
                    if (index >= 0) pressedKeys.ReplaceWithLast(index);
                    return false;
                }
            }
        }

    }
}
