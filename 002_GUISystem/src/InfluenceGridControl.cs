/*
 * Draws a grid of 4-bit cell values as one textured quad that can be zoomed, and maps mouse points
 * back to grid nodes. Values written through the indexer are packed into a node array one larger
 * than the grid in each dimension, and that array is uploaded to a Bgra4444 texture on the next
 * render. Rendering picks two mip textures from the scaling factor and gives the map, the mips and
 * a 16-colour palette to a shared effect. Static resources load on first render and are shared by
 * all instances; only the map texture belongs to each control.
 */
using System;
using System.Linq;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Content;

namespace GUISystem
{
	public class InfluenceGridControl : CustomRenderingControl
	{
		#region Vertex declaration

		/// <summary>
		/// Vertex that holds only a 2D position; VertexElements describes it as one Vector2 at
		/// offset 0, and s_vertexDecl is built from that.
		/// </summary>
		private struct Vertex2DPosition
		{
			public Vector2 Position;

			public Vertex2DPosition (Vector2 _Position)
			{
				this.Position = _Position;
			}

			public static VertexElement[] VertexElements {
				get {
					VertexElement[] retVal = new VertexElement[1];
					retVal[0] = new VertexElement (0, VertexElementFormat.Vector2,
						VertexElementUsage.Position, 0);
					return retVal;
				}
			}
		}

		private static Vertex2DPosition[] s_vertices = new Vertex2DPosition[]{
			new Vertex2DPosition(new Vector2(0, 0)),
			new Vertex2DPosition(new Vector2(1, 0)),
			new Vertex2DPosition(new Vector2(1, 1)),
			new Vertex2DPosition(new Vector2(0, 1)),
		};
		private static short[] s_indices = new short[] { 0, 1, 2, 0, 2, 3 };

		#endregion
		#region static Resources

		/// <summary>
		/// Pixels per tile at a scaling factor of 1; the tile size on screen is this divided by
		/// ScalingFactor.
		/// </summary>
		private const int s_TileSize = 32;
		static Texture2D[] s_elementTexture;
		static Texture2D s_colorPalette;

		static Effect s_mapEffect;
		static VertexDeclaration s_vertexDecl;
		static EffectPass s_mapPass;

		static EffectParameter s_paramViewportSize;
		static EffectParameter s_paramMipLerpAndScaling;
		static EffectParameter s_paramOffsetAdjustment;
		static EffectParameter s_paramMapSize;
		static EffectParameter s_paramClip;

		#endregion

		#region dynamic Resources

		Texture2D m_mapTexture;

		#endregion

		#region Data

		Size m_influenceMapSize;
		byte[] m_map;
		bool m_fMapsDirty = true; // Set when the maps change, to write the data on the next draw

		/// <summary>
		/// Node counts and their reciprocals, (W+1, H+1, 1/(W+1), 1/(H+1)), passed to the effect as
		/// MapSize.
		/// </summary>
		Vector4 m_mapSize;

		/// <summary>
		/// Larger values shrink the drawn grid and select coarser mip textures.
		/// </summary>
		float m_scalingFactor = 1.0f;

		#endregion


		private InfluenceGridControl ()
		{ }

		public InfluenceGridControl (Size influenceMapSize)
		{
			m_influenceMapSize = influenceMapSize;
			int influenceMapSizeX = influenceMapSize.Width + 1;
			int influenceMapSizeY = influenceMapSize.Height + 1;
			m_mapSize = new Vector4 (influenceMapSizeX, influenceMapSizeY, 1.0f / influenceMapSizeX, 1.0f / influenceMapSizeY);
			// Two bytes per node give four 4-bit slots; a 10x10 grid needs 11*11*2 = 242 bytes.
			m_map = new byte[influenceMapSizeX * influenceMapSizeY * 2];
		}
		public float ScalingFactor {
			get { return m_scalingFactor; }
			set { m_scalingFactor = value; }
		}
		public Size InfluenceMapSize {
			get { return m_influenceMapSize; }
		}

		/// <summary>
		/// Cells are addressed 0..Width-1 by 0..Height-1. Values must fit in 4 bits (0..15) because
		/// each one is stored in a nibble.
		/// </summary>
		public byte this[int x, int y]
		{
			get
			{
				if (x >= m_influenceMapSize.Width || y >= m_influenceMapSize.Height || x < 0 || y < 0) {
					throw new ArgumentOutOfRangeException ();
				}
				// Reads slot 2 of node (x+1, y+1), which is the slot ArrayHelper writes at that
				// node for this cell.
				return GetFromArrayHelper (m_map, x + 1, y + 1, m_influenceMapSize.Width + 1);
			}
			set
			{
				if (x >= m_influenceMapSize.Width || y >= m_influenceMapSize.Height || x < 0 || y < 0 || value > 15) {
					throw new ArgumentOutOfRangeException ();
				}
				// The value is copied into all four corner nodes. The dirty flag defers the
				// texture upload to OnCustomRender.
				ArrayHelper (m_map, x + 1, y + 1, value, m_influenceMapSize.Width + 1);
				m_fMapsDirty = true;
			}
		}

		/// <summary>
		/// Returns the map cell the given screen point corresponds to, or null if none.
		/// </summary>
		public Point? HitTest (Microsoft.Xna.Framework.Point mouseLocation)
		{
			Size mapSize = this.InfluenceMapSize;
			Vector2 windowSize = new Vector2 (mapSize.Width - 1, mapSize.Height - 1); // remove virtual nodes to the left and the bottom
			// windowSize becomes half the drawn size, in screen pixels, of the (W-1)x(H-1) tile
			// area, so corner is that area's top-left when it is centred. Example: W=H=10, scale 1
			// and a 400x400 control give windowSize 144 and corner (56, 56).
			windowSize *= s_TileSize / (2 * ScalingFactor);
			Vector2 virtualOffset = new Vector2 (this.Width / 2, this.Height / 2);
			Vector2 corner = virtualOffset - windowSize;
			Vector2 mouseLoc = new Vector2 (mouseLocation.X, mouseLocation.Y);
			mouseLoc -= corner;
			mouseLoc *= ScalingFactor;

			if (mouseLoc.X < 0.0f || mouseLoc.Y < 0.0f) { return null; }

			Vector2 elementBounds =
				new Vector2 ((m_influenceMapSize.Width - 1) * s_TileSize, (m_influenceMapSize.Height - 1) * s_TileSize);
			if (mouseLoc.X > elementBounds.X || mouseLoc.Y > elementBounds.Y) { return null; }

			// Adding half a tile before dividing rounds to the nearest node. In the example, mouse
			// (96, 56) becomes (40, 0), then (56, 16)/32 = (1, 0).
			mouseLoc += new Vector2 (s_TileSize / 2, s_TileSize / 2);  // snap onto blocks
			mouseLoc /= s_TileSize;

			return new Point ((int) mouseLoc.X, (int) mouseLoc.Y);
		}

		/// <summary>
		/// Give me back my video memory!
		/// </summary>
		public override void Dispose ()
		{
			// Only the per-instance map texture is released; the static textures and effect stay
			// loaded for other instances.
			if (m_mapTexture != null) {
				m_mapTexture.Dispose ();
			}
			m_mapTexture = null;
			base.Dispose ();
		}

		/// <summary>
		/// Loads video memory
		/// </summary>
		/// <param name="device"></param>
		/// <param name="content"></param>
		private void LoadDynamicContent (GraphicsDevice device, ContentManager content)
		{
			if (s_mapEffect == null) { LoadStaticContent (device, content); }

			// One texel per node, matching the two bytes per node in m_map, so SetData can copy
			// the array directly.
			this.m_mapTexture = new Texture2D (device, this.InfluenceMapSize.Width + 1,
				this.InfluenceMapSize.Height + 1, false, SurfaceFormat.Bgra4444);
		}

		public static void LoadStaticContent (GraphicsDevice device, ContentManager content)
		{
			s_elementTexture = new Texture2D[5];
			s_elementTexture[0] = content.Load<Texture2D> ("InfluenceGridTexture");
			s_elementTexture[1] = content.Load<Texture2D> ("InfluenceGridTexture_mip1");
			s_elementTexture[2] = content.Load<Texture2D> ("InfluenceGridTexture_mip2");
			s_elementTexture[3] = content.Load<Texture2D> ("InfluenceGridTexture_mip3");
			s_elementTexture[4] = content.Load<Texture2D> ("InfluenceGridTexture_mip4");

			// Sixteen entries, the number of values a 4-bit cell can hold; the first entry is
			// fully transparent.
			s_colorPalette = new Texture2D (device, 16, 1, false, SurfaceFormat.Color);
			s_colorPalette.SetData (new Color[]{
				new Color(0,0,0,0),
				Color.Green,
				Color.Blue,
				Color.Pink,
				Color.Plum,
				Color.PowderBlue,
				Color.Purple,
				Color.Yellow,
				Color.Turquoise,
				Color.Violet,
				Color.White,
				Color.Aqua,
				Color.Blue,
				Color.Brown,
				Color.CadetBlue,
				Color.BlueViolet,
			});

			s_mapEffect = content.Load<Effect> ("InfluenceGridEffect");
			s_mapEffect.CurrentTechnique = s_mapEffect.Techniques[0];
			s_mapPass = s_mapEffect.CurrentTechnique.Passes[0];
			s_paramViewportSize = s_mapEffect.Parameters["ViewportSize"];
			s_paramMipLerpAndScaling = s_mapEffect.Parameters["MipLerpAndScaling"];
			s_paramOffsetAdjustment = s_mapEffect.Parameters["OffsetAdjustment"];
			s_paramMapSize = s_mapEffect.Parameters["MapSize"];
			s_paramClip = s_mapEffect.Parameters["Clip"];

			s_vertexDecl = new VertexDeclaration (Vertex2DPosition.VertexElements);
		}

		#region Indexing into double length arrays

		private static void ArrHelpWorker (byte[] map, int x, int y, byte val, int width, int color)
		{
			// color picks one of four nibble slots in a node: 0 and 1 are the low and high nibble
			// of the first byte, and 2 and 3 are the low and high nibble of the second.
			int colorIsHigh = ((color & 1) == 1) ? 1 : 0;
			int index = (x + y * width) * 2;
			int inboundValue = map[index + color / 2];
			int bitMask = 0xF << 4 * colorIsHigh;
			// Clears the target nibble and ORs in val, leaving the other nibble of the byte
			// intact; color 3 with val 5 sets the high nibble of byte index+1 to 5.
			int newValue = (inboundValue & ~bitMask) | (val << 4 * colorIsHigh);
			map[index + color / 2] = (byte) newValue;
		}

		private static void ArrayHelper (byte[] map, int x, int y, byte val, int width)
		{
			// The four nodes (x-1..x, y-1..y) around the cell each get the value in a different
			// slot, so one node collects the values of up to four cells that meet at it.
			ArrHelpWorker (map, x - 1, y - 1, val, width, 3);
			ArrHelpWorker (map, x, y - 1, val, width, 0);
			ArrHelpWorker (map, x - 1, y, val, width, 1);
			ArrHelpWorker (map, x, y, val, width, 2);
		}
		private static byte GetFromArrayHelper (byte[] map, int x, int y, int width)
		{
			int index = (x + y * width) * 2;
			return (byte) (map[index + 1] & 0xF);
		}

		#endregion

		protected override void OnCustomRender (RenderItemType riType, GraphicsDevice graphics, Vector2 offset,
			Vector4 clip, Vector4 param1, Vector4 param2)
		{
			if (m_mapTexture == null) { this.LoadDynamicContent (graphics, RenderSystem.Content); }
			if (m_fMapsDirty) {
				// Slot 0 is cleared first because XNA does not allow SetData on a texture that is
				// set on the device.
				graphics.Textures[0] = null;
				m_mapTexture.SetData<byte> (m_map);
				m_fMapsDirty = false;
			}

			Size mapSize = this.InfluenceMapSize;
			Vector2 extentPerUnitZoom = new Vector2 (mapSize.Width + 1, mapSize.Height + 1);
			extentPerUnitZoom *= s_TileSize / ScalingFactor;
			Vector2 drawSize = new Vector2 (this.Width, this.Height);
			// Shifts the offset so the (W+1)x(H+1) tile extent is centred in the control. Example:
			// W=H=10, scale 2 and a 100x100 control give an extent of 176, so the offset moves by
			// (38, 38).
			Vector2 virtualMoveOffset = (extentPerUnitZoom - drawSize) / 2.0f;
			offset -= virtualMoveOffset;

			s_paramViewportSize.SetValue (new Vector2 (RenderSystem.ViewportVirtualSize.Width, RenderSystem.ViewportVirtualSize.Height));

			// mipKey is log2 of the scale, clamped at 0 for scales below 1. Scale 3 gives 1.58, so
			// mips 1 and 2 are blended with a factor of 0.58.
			double mipKey = Math.Max (Math.Log ((double) this.m_scalingFactor) / Math.Log (2.0), 0);

			int whichMipToDraw = (int) mipKey;
			int whichNextMipToDraw = whichMipToDraw + 1;
			// Past the last mip both slots use texture 4, which keeps the indices inside the
			// five-entry array; scale 20 gives mipKey 4.32 and puts texture 4 in both slots.
			if (whichMipToDraw > 3) { whichMipToDraw = 4; whichNextMipToDraw = 4; }
			float mipLevelLerpValue = (float) (mipKey - whichMipToDraw);
			s_paramMipLerpAndScaling.SetValue (new Vector2 (mipLevelLerpValue, this.m_scalingFactor));
			s_paramOffsetAdjustment.SetValue (offset);
			s_paramClip.SetValue (clip);
			s_paramMapSize.SetValue (m_mapSize);

			s_mapPass.Apply (); // first: Apply binds the effect's unset texture parameters to the sampler slots

			TextureCollection graphicsTexturesCollection = graphics.Textures;
			graphicsTexturesCollection[0] = this.m_mapTexture;
			graphicsTexturesCollection[1] = s_elementTexture[whichMipToDraw];
			graphicsTexturesCollection[2] = s_elementTexture[whichNextMipToDraw];
			graphicsTexturesCollection[3] = s_colorPalette;

			graphics.BlendState = BlendState.AlphaBlend;
			graphics.DrawUserIndexedPrimitives (PrimitiveType.TriangleList, s_vertices, 0, 4, s_indices, 0, 2, s_vertexDecl);
		}
	}
}
