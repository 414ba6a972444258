/*
 * Batches 2D lines, rounded or bordered rectangles and textured sprites into CPU-side vertex
 * arrays and draws them with passes of the "PrimitiveBatcherEffects" shader. Callers run Begin,
 * then any mix of DrawLine, DrawRoundedRectInternal and DrawSprite, then End. Each Draw call
 * flushes the pending batch first when the array is full or the primitive type changes, and for
 * sprites also when the texture changes. Flush applies render states, sampler state and the
 * matching pass only when the primitive type differs from the last one applied, then issues one
 * draw call. Lines and rects use six unindexed vertices per primitive; sprites use four vertices
 * and a shared, precomputed index array.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;

namespace GUISystem
{
    internal class PrimitiveBatcher
    {
        #region Private helper structures and enum
        /// <summary>
        /// Local to this class and separate from the XNA PrimitiveType, which is why Flush names
        /// that one in full. None means nothing has been queued or applied since Begin.
        /// </summary>
        enum PrimitiveType
        {
            None,
            Line,
            RoundedRect,
            Sprite,
        }

        // Used for drawing filled or outline rect.
        private struct Vertex2DPositionTexture4DTexture2DTexture4DColorColorColor : IVertexType
        {
            public Vector2 Position; // xy = pixel coords of the corner
            public Vector4 Texture; // xy = offset from center of rect, z = radius, w = thickness
            public Vector2 Texture2; // half size of the rect plus half a pixel
            public Vector4 Texture3; // xy is top left of bounding rect, zw is bottom right of bounding rect
            public Color Color; // fill
            public Color Color2; // outer line
            public Color Color3; // inner line

            public Vertex2DPositionTexture4DTexture2DTexture4DColorColorColor(Vector2 _Position, Vector4 _Texture, Vector2 _Texture2,
                Vector4 _Texture3, Color _Color, Color _Color2, Color _Color3)
            {
                Position = _Position;
                Texture = _Texture;
                Texture2 = _Texture2;
                Texture3 = _Texture3;
                Color = _Color;
                Color2 = _Color2;
                Color3 = _Color3;
            }

            #region VertexElements

            /// <summary>
            /// Offsets follow the field order: Vector2 takes 8 bytes and Vector4 16, giving 0, 8,
            /// 24 and 32, then three packed 4-byte colors at 48, 52 and 56, for a 60-byte vertex.
            /// Usage indices 0 to 2 tell the three TEXCOORD and three COLOR inputs apart.
            /// </summary>
            private static VertexElement[] VertexElements
            {
                get
                {
                    return new VertexElement[]
                    {
                        new VertexElement(0,VertexElementFormat.Vector2,VertexElementUsage.Position,0),
                            new VertexElement(8, VertexElementFormat.Vector4, VertexElementUsage.TextureCoordinate,0),
                            new VertexElement(24, VertexElementFormat.Vector2, VertexElementUsage.TextureCoordinate,1),
                            new VertexElement(32, VertexElementFormat.Vector4, VertexElementUsage.TextureCoordinate,2),
                            new VertexElement(48, VertexElementFormat.Color, VertexElementUsage.Color, 0),
                            new VertexElement(52, VertexElementFormat.Color, VertexElementUsage.Color, 1),
                            new VertexElement(56, VertexElementFormat.Color, VertexElementUsage.Color, 2),

                    };
                }
            }

            /// <summary>
            /// Built once for the struct type; the static property and the IVertexType
            /// implementation both hand out this one instance.
            /// </summary>
            static VertexDeclaration s_VertexDeclaration = new VertexDeclaration(VertexElements);
            public static VertexDeclaration VertexDeclaration
            {
                get
                {
                    return s_VertexDeclaration;
                }
            }
            /// <summary>
            /// DrawUserPrimitives reads the layout through this interface member, so it has to
            /// return the same declaration as the static property.
            /// </summary>
            VertexDeclaration IVertexType.VertexDeclaration
            {
                get
                {
                    return VertexDeclaration;
                }
            }

            #endregion
        }

        // Used for drawing lines
        private struct Vertex2DPositionTexture4DTexture1DTexture4DColor : IVertexType
        {
            public Vector2 Position; // screen space, corner of the line's bounding rect
            public Vector4 Texture;  // x and y are offset from center of bounding rect, z is length of line, w is thickness of line
            public float Texture2; // radians
            public Vector4 Texture3; // xy is top left of bounding rect, zw is bottom right of bounding rect
            public Color Color;

            public Vertex2DPositionTexture4DTexture1DTexture4DColor(Vector2 _Position, Vector4 _Texture, float _Texture2,
                Vector4 _Texture3, Color _Color)
            {
                Position = _Position;
                Texture = _Texture;
                Texture2 = _Texture2;
                Texture3 = _Texture3;
                Color = _Color;
            }

            #region VertexElements

            /// <summary>
            /// Offsets are 0 and 8 for the Vector2 and Vector4, 24 for the single-float angle, then
            /// 28 for the Vector4 clip box and 44 for the packed color, for a 48-byte vertex.
            /// </summary>
            private static VertexElement[] VertexElements
            {
                get
                {
                    return new VertexElement[]
                    {
                        new VertexElement(0,VertexElementFormat.Vector2,VertexElementUsage.Position,0),
                            new VertexElement(8, VertexElementFormat.Vector4, VertexElementUsage.TextureCoordinate,0),
                            new VertexElement(24, VertexElementFormat.Single, VertexElementUsage.TextureCoordinate,1),
                            new VertexElement(28, VertexElementFormat.Vector4, VertexElementUsage.TextureCoordinate,2),
                            new VertexElement(44, VertexElementFormat.Color, VertexElementUsage.Color, 0),
                    };
                }
            }

            /// <summary>
            /// One declaration per struct type, shared by the static property and the IVertexType
            /// member below.
            /// </summary>
            static VertexDeclaration s_VertexDeclaration = new VertexDeclaration(VertexElements);
            public static VertexDeclaration VertexDeclaration
            {
                get
                {
                    return s_VertexDeclaration;
                }
            }
            VertexDeclaration IVertexType.VertexDeclaration
            {
                get
                {
                    return VertexDeclaration;
                }
            }

            #endregion
        }
        #endregion

        /// <summary>
        /// Capacity of a batch in primitives. The constructor sets it to 2^13 = 8192, and every
        /// vertex and index array is sized from it.
        /// </summary>
        private int MaxPrimitivesPerBatch;
        /// <summary>
        /// Six entries per rectangle: two triangles drawn as an unindexed list, with corners TL and
        /// BR stored twice.
        /// </summary>
        private Vertex2DPositionTexture4DTexture2DTexture4DColorColorColor[] VerticesRect;
        private Vertex2DPositionTexture4DTexture1DTexture4DColor[] VerticesLine;
        /// <summary>
        /// Four entries per sprite. IndicesSprite turns them into two triangles, so sprite vertex i
        /// sits at slot m_curPrimitive * 4 + i.
        /// </summary>
        private DrawSprite360Vertex[] VerticesSprite;
        /// <summary>
        /// Unit-square corners in the order TL, TR, BR, BL. DrawSprite writes them into the corner
        /// field, so the four copies of a sprite differ only in which corner they are.
        /// </summary>
        private static readonly Vector2[] SpriteCorners = { new Vector2(0, 0), new Vector2(1, 0), new Vector2(1, 1), new Vector2(0, 1) };
        private short[] IndicesSprite;
        private GraphicsDevice GraphicsDevice;
        /// <summary>
        /// Number of primitives queued in the current batch. Vertex offsets are this value times 6
        /// (lines, rects) or times 4 (sprites), and Flush resets it to 0.
        /// </summary>
        private int m_curPrimitive;
        /// <summary>
        /// API is the type the latest Draw call queued; Rendering is the type whose pass was last
        /// applied. Flush switches pass and states only when the two differ.
        /// </summary>
        private PrimitiveType m_curPrimitiveTypeAPI, m_curPrimitiveTypeRendering;
        private Effect m_effect;
        private EffectTechnique m_primitiveTechnique;
        /// <summary>
        /// m_curPass stays null from Begin until the first Flush. SetViewport and texture changes
        /// reapply it only when it is set, so new parameter values reach the device in the middle
        /// of a batch.
        /// </summary>
        private EffectPass m_linePass, m_rectPass, m_spritePass, m_curPass;
        SamplerState m_samplerState;
        BlendState m_blendState;
        /// <summary>
        /// Cleared by Begin, so the clamped linear sampler is bound again the first time sprites
        /// are flushed in each Begin/End pair.
        /// </summary>
        bool m_fSamplerStatesSet;
        /// <summary>
        /// Texture of the queued sprites. Begin sets it to null, so the first DrawSprite always
        /// binds its texture and sets TextureSize.
        /// </summary>
        private Texture2D m_curTexture;

        private EffectParameter m_paramViewportSize;
        private EffectParameter m_paramTextureSampler, m_paramTextureSize;
        /// <summary>
        /// Set to the whole texture, (0, 0, width, height), each time DrawSprite switches texture.
        /// </summary>
        private Vector4 m_curDefaultTextureRect;

        /// <summary>
        /// Flush calls this only when it applies the first pass after Begin. It sets
        /// counter-clockwise culling, this batcher's blend state and no depth testing.
        /// </summary>
        public void SetRenderStates()
        {
            GraphicsDevice.RasterizerState = RasterizerState.CullCounterClockwise;
            GraphicsDevice.BlendState = m_blendState;
            GraphicsDevice.DepthStencilState = DepthStencilState.None;
        }

        /// <summary>
        /// Binds the clamped linear sampler to slot 0, the slot DrawSprite binds the texture to,
        /// and records that it has been done.
        /// </summary>
        public void SetSamplerStates()
        {
            GraphicsDevice.SamplerStates[0] = m_samplerState;
            m_fSamplerStatesSet = true;
        }

        public PrimitiveBatcher(GraphicsDevice _graphicsDevice, ContentManager Content)
        {
            ////////////////////
            // Setup Graphics Device
            ////////////////////

            m_samplerState = new SamplerState();
            // Clamp addressing keeps samples near a sprite's edge from wrapping to the opposite
            // side of the texture.
            m_samplerState.AddressU = TextureAddressMode.Clamp;
            m_samplerState.AddressV = TextureAddressMode.Clamp;
            m_samplerState.Filter = TextureFilter.Linear;
            m_samplerState.MipMapLevelOfDetailBias = 0f;
            m_samplerState.MaxMipLevel = 0;

            // The source blend factors keep their default of One and the destination is scaled by
            // inverse source alpha. This is the blend for premultiplied-alpha colors, which
            // RenderSystem.Premultiply produces.
            m_blendState = new BlendState();
            m_blendState.AlphaBlendFunction = BlendFunction.Add;
            m_blendState.ColorDestinationBlend = Blend.InverseSourceAlpha;
            m_blendState.ColorBlendFunction = BlendFunction.Add;
            m_blendState.AlphaDestinationBlend = Blend.InverseSourceAlpha;
            ////////////////////
            // Initialize Variables
            ////////////////////

            GraphicsDevice = _graphicsDevice;
            // 8192 primitives at four sprite vertices each use indices 0 to 32767, which is
            // exactly the range of the short values in IndicesSprite.
            MaxPrimitivesPerBatch = (int)Math.Pow(2, 13);

            // Lines and rects share no vertices between triangles, so each needs a full six-vertex
            // triangle list.
            VerticesRect = new Vertex2DPositionTexture4DTexture2DTexture4DColorColorColor[MaxPrimitivesPerBatch * 6];

            VerticesLine = new Vertex2DPositionTexture4DTexture1DTexture4DColor[MaxPrimitivesPerBatch * 6];

            VerticesSprite = new DrawSprite360Vertex[MaxPrimitivesPerBatch * 4]; // four corners per sprite
            IndicesSprite = new short[MaxPrimitivesPerBatch * 6];

            // For sprite i, vertices 4i to 4i+3 (TL, TR, BR, BL) form triangles (0,1,2) and
            // (0,2,3). Example: sprite 2 gets indices 8, 9, 10, 8, 10, 11.
            for (short i = 0; i < MaxPrimitivesPerBatch; ++i)
            {
                IndicesSprite[i * 6] = (short)(i * 4);
                IndicesSprite[i * 6 + 1] = (short)(i * 4 + 1);
                IndicesSprite[i * 6 + 2] = (short)(i * 4 + 2);
                IndicesSprite[i * 6 + 3] = (short)(i * 4 + 0);
                IndicesSprite[i * 6 + 4] = (short)(i * 4 + 2);
                IndicesSprite[i * 6 + 5] = (short)(i * 4 + 3);
            }
            m_curPrimitive = 0;
            m_curPrimitiveTypeAPI = PrimitiveType.None;
            m_curPrimitiveTypeRendering = PrimitiveType.None;

            ////////////////////
            // Setup Effects
            ////////////////////


            m_effect = Content.Load<Effect>("PrimitiveBatcherEffects");
            // Technique and pass lookups are by name, so the effect asset has to define
            // "Primitive" with passes "Line", "RoundedRectWithBorder" and "Sprite", and parameters
            // "ViewportSize", "TextureSampler" and "TextureSize".
            m_primitiveTechnique = m_effect.Techniques["Primitive"];

            m_linePass = m_primitiveTechnique.Passes["Line"];
            m_rectPass = m_primitiveTechnique.Passes["RoundedRectWithBorder"];
            m_spritePass = m_primitiveTechnique.Passes["Sprite"];

            m_paramViewportSize = m_effect.Parameters["ViewportSize"];
            m_paramTextureSampler = m_effect.Parameters["TextureSampler"];
            m_paramTextureSize = m_effect.Parameters["TextureSize"];
        }

        /// <summary>
        /// Stores the viewport size as a shader parameter. If a pass has already been applied in
        /// this batch it is applied again, because parameter changes reach the device only on
        /// Apply.
        /// </summary>
        public void SetViewport(Size viewportSize)
        {
            m_paramViewportSize.SetValue(new Vector2(viewportSize.Width, viewportSize.Height));

            if (m_curPass != null)
                m_curPass.Apply();
        }

        /// <summary>
        /// Resets the counters, the state flags and the current pass, so the next Flush sets render
        /// states, sampler state and the pass again. Clearing m_curTexture makes the first
        /// DrawSprite rebind its texture.
        /// </summary>
        public void Begin()
        {
            m_curPrimitive = 0;
            m_curPrimitiveTypeAPI = PrimitiveType.None;
            m_curPrimitiveTypeRendering = PrimitiveType.None;
            m_fSamplerStatesSet = false;

            m_effect.CurrentTechnique = m_primitiveTechnique;
            m_curPass = null;
            m_curTexture = null;
        }

        /// <summary>
        /// Draws anything still queued. Dropping m_curPass afterwards keeps SetViewport and
        /// DrawSprite from applying a pass outside Begin/End.
        /// </summary>
        public void End()
        {
            if (m_curPrimitive > 0)
            {
                Flush();
            }

            if (m_curPass != null)
                m_curPass = null;
        }

        /// <summary>
        /// Submits the queued primitives with one draw call. If nothing was queued since Begin,
        /// both type fields are None, so no pass is applied and the switch draws nothing.
        /// </summary>
        public void Flush()
        {
            // Two flushes in a row of the same type skip this block, for example sprites split by
            // a texture change. The pass applied earlier stays in use.
            if (m_curPrimitiveTypeRendering != m_curPrimitiveTypeAPI)
            {
                // Render states are needed only when moving from no pass to the first pass after
                // Begin.
                if (m_curPrimitiveTypeRendering == PrimitiveType.None)
                    SetRenderStates();

                // should always be set for sprite drawing.
                // i cant just take it from the "end call" because it might draw more sprites.
                // it has to be set again each new begin().
                if (m_curPrimitiveTypeAPI == PrimitiveType.Sprite && !m_fSamplerStatesSet)
                    SetSamplerStates();

                switch (m_curPrimitiveTypeAPI)
                {
                    case PrimitiveType.Line:
                        m_curPass = m_linePass;
                        break;
                    case PrimitiveType.RoundedRect:
                        m_curPass = m_rectPass;
                        break;
                    case PrimitiveType.Sprite:
                        m_curPass = m_spritePass;
                        break;
                }
                // Apply sends the pass's shaders and the current parameter values to the device.
                // It must happen before the draw call below.
                m_curPass.Apply();
                m_curPrimitiveTypeRendering = m_curPrimitiveTypeAPI;
            }

            // Each primitive is two triangles. Example: 10 queued lines draw VerticesLine[0..59]
            // as 20 triangles; 10 sprites draw 40 vertices through 60 indices as 20 triangles.
            switch (m_curPrimitiveTypeAPI)
            {
                case PrimitiveType.Line:
                    GraphicsDevice.DrawUserPrimitives(
                        Microsoft.Xna.Framework.Graphics.PrimitiveType.TriangleList,
                        VerticesLine,
                        0,
                        m_curPrimitive * 2); // 2 triangles per line
                    break;
                case PrimitiveType.RoundedRect:
                    GraphicsDevice.DrawUserPrimitives(
                        Microsoft.Xna.Framework.Graphics.PrimitiveType.TriangleList,
                        VerticesRect,
                        0,
                        m_curPrimitive * 2); // 2 triangles per rect
                    break;
                case PrimitiveType.Sprite:
                    GraphicsDevice.DrawUserIndexedPrimitives<DrawSprite360Vertex>(
                        Microsoft.Xna.Framework.Graphics.PrimitiveType.TriangleList,
                        VerticesSprite,
                        0,
                        m_curPrimitive * 4,
                        IndicesSprite,
                        0,
                        m_curPrimitive * 2); // 2 triangles per rect
                    break;
            }

            // reset for next batch
            m_curPrimitive = 0;
        }

        /// <summary>
        /// The geometry is only a rectangle bounding the line, with a margin. The line itself is
        /// described by per-vertex values: offset from the rectangle's center, padded length,
        /// padded thickness, angle and clip box.
        /// </summary>
        public void DrawLine(Vector2 A, Vector2 B, float thickness, Color color, Vector4 boundingBox)
        {
            // flush if out of space, or different types are mixed
            if (m_curPrimitive == MaxPrimitivesPerBatch ||
                (m_curPrimitive > 0 && m_curPrimitiveTypeAPI != PrimitiveType.Line))
                Flush();

            m_curPrimitiveTypeAPI = PrimitiveType.Line;

            // Both endpoints move by half a pixel; (10,20) becomes (10.5,20.5).
            A += new Vector2(0.5f);
            B += new Vector2(0.5f);

            Vector2 L, R;
            // L is the endpoint with the smaller X, so vec.X is never negative and the Atan2 angle
            // stays within -π/2 to π/2.
            if (A.X > B.X)
            {
                L = B;
                R = A;
            }
            else
            {
                L = A;
                R = B;
            }

            Vector2 vec = R - L;

            Vector4 lineSize = new Vector4();
            // Length and thickness are padded, by 2 and 1. Example: endpoints (0,0) and (3,4) give
            // length 5, stored as 7; thickness 2 is stored as 3.
            lineSize.Z = Vector2.Dot(vec, vec);
            lineSize.Z = (float)Math.Sqrt(lineSize.Z);
            lineSize.Z = lineSize.Z + 2;
            lineSize.W = thickness + 1;
            // The padded thickness is also the margin around the endpoints when the rectangle is
            // built below.
            thickness = lineSize.W;

            float angle = (float)Math.Atan2(vec.Y, vec.X);

            float t, b;
            // t takes the larger Y and b the smaller, so b - thickness is the top edge of the
            // rectangle.
            if (A.Y > B.Y)
            {
                t = A.Y;
                b = B.Y;
            }
            else
            {
                t = B.Y;
                b = A.Y;
            }

            // Continuing the example, shifted endpoints (0.5,0.5) and (3.5,4.5) with padded
            // thickness 3 give TL (-2.5,-2.5), BR (6.5,7.5) and halfVec (4.5,5).
            Vector2 locationTopLeft = new Vector2(L.X - thickness, b - thickness);
            Vector2 locationBottomRight = new Vector2(R.X + thickness, t + thickness);

            vec = locationBottomRight - locationTopLeft;
            Vector2 halfVec = vec / 2;

            int i = m_curPrimitive * 6;

            // Vertex order TL, TR, BR, TL, BR, BL makes the two triangles (TL,TR,BR) and
            // (TL,BR,BL). Each vertex's xy offset is its corner relative to the rectangle's
            // center.
            VerticesLine[i] = new Vertex2DPositionTexture4DTexture1DTexture4DColor(
                locationTopLeft,
                new Vector4(-halfVec.X, -halfVec.Y, lineSize.Z, lineSize.W),
                angle,
                boundingBox,
                color);

            VerticesLine[i + 1] = new Vertex2DPositionTexture4DTexture1DTexture4DColor(
                new Vector2(locationBottomRight.X, locationTopLeft.Y),
                new Vector4(halfVec.X, -halfVec.Y, lineSize.Z, lineSize.W),
                angle,
                boundingBox,
                color);

            VerticesLine[i + 2] = new Vertex2DPositionTexture4DTexture1DTexture4DColor(
                locationBottomRight,
                new Vector4(halfVec.X, halfVec.Y, lineSize.Z, lineSize.W),
                angle,
                boundingBox,
                color);

            VerticesLine[i + 3] = VerticesLine[i];
            VerticesLine[i + 4] = VerticesLine[i + 2];

            VerticesLine[i + 5] = new Vertex2DPositionTexture4DTexture1DTexture4DColor(
                new Vector2(locationTopLeft.X, locationBottomRight.Y),
                new Vector4(-halfVec.X, halfVec.Y, lineSize.Z, lineSize.W),
                angle,
                boundingBox,
                color);

            ++m_curPrimitive;
        }

        /// <summary>
        /// Uses the same six-vertex layout as DrawLine, but the quad is exactly the given rectangle
        /// with no margin. The parameters take the inner color before the outer one, while the
        /// vertex stores the outer color in Color2 and the inner color in Color3.
        /// </summary>
        internal void DrawRoundedRectInternal(Vector2 locationTopLeft, Vector2 size, float radius, float lineThickness, Color fillColor, Color lineColorInner, Color lineColorOuter, Vector4 boundingBox)
        {
            // flush if out of space, or different types are mixed
            if (m_curPrimitive == MaxPrimitivesPerBatch ||
                (m_curPrimitive > 0 && m_curPrimitiveTypeAPI != PrimitiveType.RoundedRect))
                Flush();

            m_curPrimitiveTypeAPI = PrimitiveType.RoundedRect;

            Vector2 halfVec = size / 2;
            // Example: size (100,40) gives halfVec (50,20) and halfVecPlusHalfPixel (50.5,20.5).
            // The same Texture2 value goes into all six vertices.
            Vector2 halfVecPlusHalfPixel = halfVec + new Vector2(0.5f);

            int i = m_curPrimitive * 6;

            VerticesRect[i] = new Vertex2DPositionTexture4DTexture2DTexture4DColorColorColor(
                new Vector2(locationTopLeft.X, locationTopLeft.Y),
                new Vector4(-halfVec.X, -halfVec.Y, radius, lineThickness),
                halfVecPlusHalfPixel,
                boundingBox,
                fillColor, lineColorOuter, lineColorInner);

            VerticesRect[i + 1] = new Vertex2DPositionTexture4DTexture2DTexture4DColorColorColor(
                new Vector2(locationTopLeft.X + size.X, locationTopLeft.Y),
              new Vector4(halfVec.X, -halfVec.Y, radius, lineThickness),
              halfVecPlusHalfPixel,
                boundingBox,
              fillColor, lineColorOuter, lineColorInner);

            VerticesRect[i + 2] = new Vertex2DPositionTexture4DTexture2DTexture4DColorColorColor(
                new Vector2(locationTopLeft.X + size.X, locationTopLeft.Y + size.Y),
              new Vector4(halfVec.X, halfVec.Y, radius, lineThickness),
               halfVecPlusHalfPixel,
                 boundingBox,
             fillColor, lineColorOuter, lineColorInner);

            VerticesRect[i + 3] = VerticesRect[i];
            VerticesRect[i + 4] = VerticesRect[i + 2];

            VerticesRect[i + 5] = new Vertex2DPositionTexture4DTexture2DTexture4DColorColorColor(
                new Vector2(locationTopLeft.X, locationTopLeft.Y + size.Y),
              new Vector4(-halfVec.X, halfVec.Y, radius, lineThickness),
              halfVecPlusHalfPixel,
                boundingBox,
              fillColor, lineColorOuter, lineColorInner);

            ++m_curPrimitive;
        }

        /// <summary>
        /// The caller fills one DrawSprite360Vertex. It is copied into four consecutive vertex
        /// slots that differ only in their corner, and those slots match the precomputed indices.
        /// </summary>
        public void DrawSprite(
            Texture2D texture,
            ref DrawSprite360Vertex drawSprite
            )
        {
            // flush if out of space, or different types are mixed, or different textures are mixed
            if (m_curPrimitive == MaxPrimitivesPerBatch ||
                (m_curPrimitive > 0 &&
                    (m_curPrimitiveTypeAPI != PrimitiveType.Sprite ||
                         m_curTexture != texture)))
                Flush();

            m_curPrimitiveTypeAPI = PrimitiveType.Sprite;

            // This runs after the flush above, so sprites already queued drew with the old
            // texture. Applying the pass again pushes the new TextureSize when a pass is active.
            if (m_curTexture != texture)
            {
                m_curTexture = texture;
                GraphicsDevice.Textures[0] = texture;
                m_paramTextureSize.SetValue(new Vector2(m_curTexture.Width, m_curTexture.Height));
                m_curDefaultTextureRect = new Vector4(0, 0, m_curTexture.Width, m_curTexture.Height);
                if (m_curPass != null)
                    m_curPass.Apply();
            }

            for (int i = 0; i < 4; ++i)
            {
                VerticesSprite[m_curPrimitive * 4 + i] = drawSprite;
                VerticesSprite[m_curPrimitive * 4 + i].corner = SpriteCorners[i];
            }
            ++m_curPrimitive;
        }
    }
}
