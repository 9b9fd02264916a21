/*
 * Batches textured, vertex-colored triangles in memory and draws them with one indexed call.
 * Callers write vertices and indices into fixed arrays by position, set NumCrtVertices and
 * NumCrtIndices to the counts used, then call Draw. Draw uploads only that prefix into the dynamic
 * buffers, draws a triangle list with the given texture and resets both counts to zero. Dispose
 * releases the GPU buffers and the effect.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace BidWhist
{
    /// <summary>
    /// Represents a dynamic vertex buffer and dynamic index buffer.
    /// </summary>
    sealed class DynamicRenderer : IDisposable
    {

        #region Constants
        /// <summary>
        /// Capacity of the batch; any vertex or index position past these limits makes the array
        /// write throw.
        /// </summary>
        const int NumVertices = 2048;
        /// <summary>
        /// Six indices per four-vertex quad means 2048 vertices need 3072 indices, which fits
        /// inside this limit of 4096.
        /// </summary>
        const int NumIndices = NumVertices* 2;
        #endregion
        #region Fields
        DynamicVertexBuffer     vb;
        DynamicIndexBuffer      ib;
        VertexPositionColorTexture[] vertices;
        ushort[]                indices;
        BasicEffect             effect;
        /// <summary>
        /// Set by the caller as the length of the filled prefix of each array; Draw reads them and
        /// then resets them to zero.
        /// </summary>
        public int NumCrtVertices, NumCrtIndices;
        #endregion
        #region Construction
        /// <summary>
        /// Inits the object.
        /// </summary>
        public DynamicRenderer(IGraphicsAccess ga)
        {
            vb = new DynamicVertexBuffer(ga.GraphicsDevice, typeof(VertexPositionColorTexture), NumVertices, BufferUsage.WriteOnly);
            // MonoGame cannot size an index type given as typeof(ushort) on .NET 10; 16-bit elements are the same.
            ib = new DynamicIndexBuffer(ga.GraphicsDevice, IndexElementSize.SixteenBits, NumIndices, BufferUsage.WriteOnly);

            effect = new BasicEffect(ga.GraphicsDevice);
            effect.LightingEnabled = false;
            effect.TextureEnabled  = true;
            effect.VertexColorEnabled = true;

            // Staging arrays that the Insert methods write into; nothing reaches the GPU until
            // Draw copies them.
            vertices = new VertexPositionColorTexture[NumVertices];
            indices  = new ushort[NumIndices];
        }
        #endregion
        #region Cleanup


        public void Dispose()
        {
            // Nulling each field after disposing it makes a second Dispose call do nothing.
            if (vb != null) { vb.Dispose(); vb = null; }
            if (ib != null) { ib.Dispose(); ib = null; }
            if (effect != null) { effect.Dispose(); effect = null; }
        }

        #endregion
        #region InsertVertexXXXX

        /// <summary>
        /// Overloads without a color use white, which leaves the texture color unchanged because
        /// BasicEffect multiplies the texture by the vertex color.
        /// </summary>
        public void InsertVertex(int idxVertex, float x, float y, float z, float u, float v)
        {
            InsertVertex(idxVertex, new Vector3(x, y, z), new Vector2(u, v), Color.White);
        }
        public void InsertVertex(int idxVertex, float x, float y, float z, float u, float v, Color c)
        {
            InsertVertex(idxVertex, new Vector3(x, y, z), new Vector2(u, v), c);
        }
        public void InsertVertex(int idxVertex, Vector3 p, float u, float v)
        {
            InsertVertex(idxVertex, p, new Vector2(u,v), Color.White);
        }
        public void InsertVertex(int idxVertex, Vector3 p, float u, float v, Color c)
        {
            InsertVertex(idxVertex, p, new Vector2(u, v), c);
        }
        public void InsertVertex(int idxVertex, Vector3 p, Vector2 uv)
        {
            VertexPositionColorTexture v = new VertexPositionColorTexture(p, Color.White, uv);
            vertices[idxVertex] = v;
        }
        public void InsertVertex(int idxVertex, Vector3 p, Vector2 uv, Color c)
        {
            VertexPositionColorTexture v = new VertexPositionColorTexture(p, c, uv);
            vertices[idxVertex] = v;
        }


        public void InsertIndex(int idxIndex, int idxVertex)
        {
            // The cast keeps the low 16 bits, which is enough because the vertex buffer holds only
            // 2048 entries.
            indices[idxIndex] = (ushort)idxVertex;
        }
        /// <summary>
        /// With TriangleList, each run of three indices forms one triangle, so idxStartIndex should
        /// advance by 3 per triangle.
        /// </summary>
        public void InsertIndices(int idxStartIndex, int idxVertex1, int idxVertex2, int idxVertex3)
        {
            indices[idxStartIndex] = (ushort)idxVertex1;
            indices[idxStartIndex + 1] = (ushort)idxVertex2;
            indices[idxStartIndex + 2] = (ushort)idxVertex3;
        }

        #endregion
        #region Draw

        public void Draw(IGraphicsAccess ga, AssetsLibrary.Textures label)
        {
            // Set the new buffers and indices, and discard the old values.
            if (NumCrtVertices > 0 && NumCrtIndices > 0)
            {
                // Discard lets the driver hand back a fresh buffer instead of waiting for earlier
                // draws to finish with the old one.
                vb.SetData<VertexPositionColorTexture>(vertices, 0, NumCrtVertices, SetDataOptions.Discard);
                ib.SetData<ushort>(indices, 0, NumCrtIndices, SetDataOptions.Discard);

                // Draw the sprites.
                GraphicsDevice device = ga.GraphicsDevice;
                device.BlendState = BlendState.AlphaBlend;
                device.SamplerStates[0] = SamplerState.AnisotropicWrap;

                device.SetVertexBuffer(vb);
                device.Indices = ib;
                effect.View = ga.ViewMatrix;
                effect.Projection = ga.ProjMatrix;
                effect.Texture = AssetsLibrary.GetTexture(label);
                effect.CurrentTechnique.Passes[0].Apply();
                // The primitive count is the index count divided by three: for example, 12 indices
                // draw 4 triangles, and any leftover 1 or 2 indices are ignored.
                device.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, NumCrtVertices, 0, NumCrtIndices / 3);
                device.SetVertexBuffer(null);
                device.Indices = null;
            }
            // Both counts are reset even when nothing was drawn, so the next batch always starts
            // at position zero.
            NumCrtVertices = 0;
            NumCrtIndices = 0;
        }


        #endregion
    }
}
