/*
 * Defines a sprite vertex format of three Vector4 fields (texture, position and clip rectangle), a
 * packed color and a corner vector. The layout is built once as a static declaration and exposed
 * both directly and through IVertexType.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace GUISystem
{
    struct DrawSprite360Vertex : IVertexType
    {
        public Vector4 texture;
        public Vector4 position;
        public Vector4 clipRectangle;
        public Color color;
        public Vector2 corner; // (0,0) to (1,1): which corner of the sprite this vertex is

        private static VertexElement[] VertexElements
        {
            get
            {
                // Offsets follow the field order and sizes: Vector4s at 0, 16 and 32, the 4-byte
                // Color at 48, then the Vector2 at 52. All five are TextureCoordinate usages 0 to
                // 4, so reordering fields means changing these offsets.
                return (new VertexElement[]
                {
                    new VertexElement(0, VertexElementFormat.Vector4, VertexElementUsage.TextureCoordinate, 0),
                    new VertexElement(16, VertexElementFormat.Vector4, VertexElementUsage.TextureCoordinate, 1),
                    new VertexElement(32, VertexElementFormat.Vector4, VertexElementUsage.TextureCoordinate, 2),
                    new VertexElement(48, VertexElementFormat.Color, VertexElementUsage.TextureCoordinate, 3),
                    new VertexElement(52, VertexElementFormat.Vector2, VertexElementUsage.TextureCoordinate, 4),
                });
            }
        }

        private static VertexDeclaration s_VertexDeclaration = new VertexDeclaration(DrawSprite360Vertex.VertexElements);

        public static VertexDeclaration VertexDeclaration
        {
            get { return DrawSprite360Vertex.s_VertexDeclaration; }
        }

        VertexDeclaration IVertexType.VertexDeclaration
        {
            get { return DrawSprite360Vertex.VertexDeclaration; }
        }
    }
}
