/*
 * Static rendering front end for the GUI. It keeps registries of textures (by name and index),
 * named renderables with integer handles, bitmap fonts, and custom render callbacks. Controls fill
 * lists of RenderItem values through helpers such as Glyph, Rectangle, Line, DrawString and
 * AdjustClipContext. RenderList walks the top control's list, descends into child controls at
 * JumpToChildren markers, adds up offsets and clip rectangles, and passes primitives to one shared
 * PrimitiveBatcher or to a registered custom delegate. InitRenderSystem must run before
 * RenderList, and textures must be added before any renderable that names them.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework;

namespace GUISystem
{
  /// <summary>
  /// Every member is static, so all registries and stacks are shared by every caller in the
  /// process.
  /// </summary>
  public abstract class RenderSystem
  {
    #region Fields & Properties

    /// <summary>
    /// Renderable templates by name. The glyph helpers read an entry, set its placement, and add
    /// the result to a caller's list.
    /// </summary>
    static Dictionary<string, RenderItem> renderables = new Dictionary<string, RenderItem>();
    /// <summary>
    /// A handle is an index into renderableHandleTable and renderableHandleToStringTable. The two
    /// lists grow together, one entry per name that has been given a handle.
    /// </summary>
    static Dictionary<string, RenderableHandle> renderableHandles = new Dictionary<string, RenderableHandle>();
    static List<RenderItem> renderableHandleTable = new List<RenderItem>();
    static List<string> renderableHandleToStringTable = new List<string>();
    /// <summary>
    /// Texture name mapped to its index in textureList; RenderItem.index refers to these indices.
    /// </summary>
    static Dictionary<string, int> textures = new Dictionary<string, int>();
    static Dictionary<string, string> textureReloadInfo = new Dictionary<string, string>();
    static List<Texture2D> textureList = new List<Texture2D>();
    static Dictionary<string, BitmapFont> fonts = new Dictionary<string, BitmapFont>();
    /// <summary>
    /// Scratch lists shared by the measuring calls. Each call clears them, so their contents are
    /// valid only until the next measurement.
    /// </summary>
    static List<int> s_extents = new List<int>();
    static List<int> s_moreextents = new List<int>();
    static GraphicsDevice device;
    static ContentManager content;

    static Size s_viewport;
    /// <summary>
    /// Setting this before InitRenderSystem still takes effect, because InitRenderSystem passes the
    /// stored size to the new batcher.
    /// </summary>
    public static Size ViewportVirtualSize
    {
      get
      {
        return s_viewport;
      }
      set
      {
        s_viewport = value;
        if (renderingBatch != null)
        {
          renderingBatch.SetViewport(value);
        }
      }
    }

    static PrimitiveBatcher renderingBatch;

    /// <summary>
    /// Used only inside RenderList. renderStack holds where to resume a parent's list; clipStack
    /// holds the offset and clip to restore at PopClipContext.
    /// </summary>
    static Stack<RenderState> renderStack = new Stack<RenderState>();
    static Stack<Pair<Vector2, Vector4>> clipStack = new Stack<Pair<Vector2, Vector4>>();
    /// <summary>
    /// Scale that the Glyph overloads apply to a glyph's registered width and height.
    /// </summary>
    public static float scalingFactor = 1.0f;

    #endregion

    #region Initialization
    internal static void InitRenderSystem(GraphicsDevice deviceParam, ContentManager Content)
    {
      device = deviceParam;
      content = Content;
      renderingBatch = new PrimitiveBatcher(device, Content);
      renderingBatch.SetViewport(s_viewport);
    }

    public static GraphicsDevice GraphicsDevice { get { return device; } }

    public static ContentManager Content { get { return content; } }

    /// <summary>
    /// Disposes each texture and empties its slot. The names and indices stay registered.
    /// </summary>
    public static void Dispose()
    {
      for (int x = 0; x < RenderSystem.textureList.Count; x++)
      {
        RenderSystem.textureList[x].Dispose();
        RenderSystem.textureList[x] = null;
      }
    }
    #endregion

    #region Renderables methods

    public static bool RenderableExists(string name)
    {
      return renderables.ContainsKey(name);
    }

    /// <summary>
    /// Builds a sprite item for a named texture without registering it. An unknown texture name
    /// makes the dictionary indexer throw. The destination starts equal to the source rectangle:
    /// source (16,32,8,8) gives destination (16,32,8,8), whose X and Y the placement helpers later
    /// replace.
    /// </summary>
    public static RenderItem CreateRenderable(string textureName,
      Rectangle? sourceRect,
        Color shadingColor)
    {
      RenderItem ri = new RenderItem();
      ri.type = RenderItemType.Sprite;
      ri.destRect = new Vector4();
      ri.shadedColor = shadingColor;
      ri.index = textures[textureName];

      if (sourceRect.HasValue)
      {
        Rectangle src = sourceRect.Value;
        ri.destRect = ri.sourceRect = new Vector4(src.X, src.Y, src.Width, src.Height);
      }
      else
      {
        Texture2D t = textureList[ri.index];
        ri.destRect = ri.sourceRect = new Vector4(0, 0, t.Width, t.Height);
      }

      return ri;
    }

    /// <summary>
    /// Registers under a unique name; Dictionary.Add throws on a duplicate. Names starting with
    /// "WhitePoint" become SolidColor items, which RenderList still draws through the sprite path.
    /// </summary>
    public static void AddRenderable(string name,
      string textureName,
        Rectangle? sourceRect,
          Color shadingColor)
    {
      RenderItem ri = new RenderItem();
      ri.type = RenderItemType.Sprite;
      if (name.StartsWith("WhitePoint")) { ri.type = RenderItemType.SolidColor; }
      ri.destRect = new Vector4();
      ri.shadedColor = shadingColor;
      ri.index = textures[textureName];

      if (sourceRect.HasValue)
      {
        Rectangle src = sourceRect.Value;
        ri.destRect = ri.sourceRect = new Vector4(src.X, src.Y, src.Width, src.Height);
      }
      else
      {
        Texture2D t = textureList[ri.index];
        ri.destRect = ri.sourceRect = new Vector4(0, 0, t.Width, t.Height);
      }
      RenderSystem.renderables.Add(name, ri);
    }

    /// <summary>
    /// Replaces or adds the named entry. A handle created earlier keeps the entry the handle table
    /// captured.
    /// </summary>
    public static void SetRenderable(string name, RenderItem ri)
    {
      renderables[name] = ri;
    }

    /// <summary>
    /// The first request for a name appends it to both tables; later requests return the stored
    /// handle. Example: the first two distinct names get handles 0 and 1. A name that was never
    /// registered makes the renderables lookup throw.
    /// </summary>
    public static RenderableHandle GetRenderableHandle(string name)
    {
      RenderableHandle handle = RenderableHandle.None;
      if (renderableHandles.TryGetValue(name, out handle) == true) {
        return handle;
      }
      RenderSystem.renderableHandleTable.Add(renderables[name]);
      RenderSystem.renderableHandleToStringTable.Add(name);
      handle = (RenderableHandle)(RenderSystem.renderableHandleTable.Count - 1);
      renderableHandles[name] = handle;
      return handle;
    }

    public static RenderItem GetRenderable(RenderableHandle handle)
    {
      return RenderSystem.renderableHandleTable[(int)handle];
    }

    public static string GetRenderableName(RenderableHandle handle)
    {
      return RenderSystem.renderableHandleToStringTable[(int)handle];
    }

    /// <summary>
    /// Sprite becomes FlippedSprite; any other type becomes Sprite. Source X moves by 65536 in one
    /// direction or the other, so flipping twice restores it (10 → 65546 → 10). Destination width
    /// and height are swapped.
    /// </summary>
    public static RenderItem FlipRenderable(RenderItem riToFlip)
    {
      RenderItem riFlipped = riToFlip;
      if (riFlipped.type == RenderItemType.Sprite)
      {
        riFlipped.type = RenderItemType.FlippedSprite;
      }
      else
      {
        riFlipped.type = RenderItemType.Sprite;
      }

      if (riFlipped.sourceRect.X > 65535)
      {
        riFlipped.sourceRect.X -= 65536;
      }
      else
      {
        riFlipped.sourceRect.X += 65536;
      }

      riFlipped.destRect.Z = riFlipped.destRect.W;
      riFlipped.destRect.W = riToFlip.destRect.Z;
      return riFlipped;
    }

    /// <summary>
    /// For a Sprite, the source X moves to the right edge and the width is negated: (10,0,20,8)
    /// becomes (30,0,-20,8). Any other type has Y and height mirrored instead.
    /// </summary>
    public static RenderItem MirrorHorizontal(RenderItem riToMirror)
    {
      RenderItem m = riToMirror;
      if (m.type == RenderItemType.Sprite)
      {
        m.sourceRect.X = riToMirror.sourceRect.X + riToMirror.sourceRect.Z;
        m.sourceRect.Z = 0 - riToMirror.sourceRect.Z;
      }
      else
      {
        m.sourceRect.Y = riToMirror.sourceRect.Y + riToMirror.sourceRect.W;
        m.sourceRect.W = 0 - riToMirror.sourceRect.W;
      }
      return m;
    }

    /// <summary>
    /// Same as MirrorHorizontal with the axes exchanged: a FlippedSprite mirrors along X, and any
    /// other type mirrors along Y.
    /// </summary>
    public static RenderItem MirrorVertical(RenderItem riToMirror)
    {
      RenderItem m = riToMirror;
      if (m.type == RenderItemType.FlippedSprite)
      {
        m.sourceRect.X = riToMirror.sourceRect.X + riToMirror.sourceRect.Z;
        m.sourceRect.Z = 0 - riToMirror.sourceRect.Z;
      }
      else
      {
        m.sourceRect.Y = riToMirror.sourceRect.Y + riToMirror.sourceRect.W;
        m.sourceRect.W = 0 - riToMirror.sourceRect.W;
      }
      return m;
    }

    public static RenderItem AdjustGlyphSize(RenderItem glyphToAdjust, float width, float height)
    {
      RenderItem ri = glyphToAdjust;
      ri.destRect.Z = width;
      ri.destRect.W = height;
      return ri;
    }

    /// <summary>
    /// Flips first, then mirrors the flipped item. The two rotations differ only in which mirror
    /// follows the flip.
    /// </summary>
    public static RenderItem Rotate90CounterClockwise(RenderItem riToRotate)
    {
      return MirrorVertical(FlipRenderable(riToRotate));
    }

    public static RenderItem Rotate90Clockwise(RenderItem riToRotate)
    {
      return MirrorHorizontal(FlipRenderable(riToRotate));
    }

    #endregion

    #region Texture methods

    /// <summary>
    /// Returns the new texture's index, the value stored in RenderItem.index. A duplicate name
    /// makes the dictionary Add throw.
    /// </summary>
    public static int AddTexture(string textureName, Texture2D texture)
    {
      RenderSystem.textureList.Add(texture);
      RenderSystem.textures.Add(textureName, RenderSystem.textureList.Count - 1);
      return textureList.Count - 1;
    }
    
    /// <summary>
    /// Replaces the texture in place, so every renderable that already holds this index draws the
    /// new texture.
    /// </summary>
    public static void SetTexture(string textureName, Texture2D texture)
    {
      textureList[textures[textureName]] = texture;
    }

    #endregion

    #region Load Methods

    /// <summary>
    /// Textures have to be loaded before LoadGlyphSet, whose renderables look up textures by name.
    /// </summary>
    internal static void LoadTextureSet(Dictionary<string, Texture2D> textureSet)
    {
      foreach (var item in textureSet)
      {
        RenderSystem.AddTexture(item.Key, item.Value);
      }
    }

    internal static void LoadGlyphSet(List<GSIndividualGlyph> glyphSet)
    {
      foreach (var item in glyphSet)
      {
        RenderSystem.AddRenderable(item.Name, item.TextureName, item.SourceRect, item.ShadingColor);
      }
    }

    /// <summary>
    /// Builds each font from its character table (width, glyph name and draw offset) and kerning
    /// pairs. Font names must be unique, since fonts.Add throws on a duplicate.
    /// </summary>
    internal static void LoadFontSet(List<GSFont> fontSet)
    {
      foreach (var item in fontSet)
      {
        BitmapFont font = new BitmapFont(item.Name, item.LineAdvance, item.LineHeight, item.DefaultCharacter);
        foreach (var charInfo in item.Characters)
        {
          font.AddCharacter(charInfo.Character, charInfo.Width, charInfo.GlyphName, new Point(charInfo.OffsetX, charInfo.OffsetY));
        }

        foreach (var kernInfo in item.KerningPairs)
        {
          font.AddKerningPair(kernInfo.CharA, kernInfo.CharB, kernInfo.KernedWidth);
        }
        RenderSystem.fonts.Add(font.Name, font);
      }
    }
    #endregion

    #region Rendering Methods

    /// <summary>
    /// Rectangles are (x, y, width, height). When they don't overlap, the minimum is clamped to the
    /// maximum, giving zero size. Example: (0,0,100,100) and (80,90,50,50) give (80,90,20,10);
    /// (0,0,10,10) and (20,0,5,5) give (10,0,0,5).
    /// </summary>
    static void IntersectRectangles(ref Vector4 a, ref Vector4 b, ref Vector4 result)
    {
      double minx = a.X;
      double minx2 = b.X;
      double miny = a.Y;
      double miny2 = b.Y;
      double maxx = minx + a.Z;
      double maxx2 = minx2 + b.Z;
      if (minx2 > minx)
        minx = minx2;
      if (maxx2 < maxx)
        maxx = maxx2;
      double maxy = miny + a.W;
      double maxy2 = miny2 + b.W;
      if (miny2 > miny)
        miny = miny2;
      if (maxy2 < maxy)
        maxy = maxy2;
      if (minx > maxx)
        minx = maxx;
      if (miny > maxy)
        miny = maxy;
      result.X = (float)minx;
      result.Y = (float)miny;
      result.Z = (float)(maxx - minx);
      result.W = (float)(maxy - miny);
    }

    private struct Pair<X, Y>
    {
      public X val1;
      public Y val2;

      public Pair(X v1, Y v2)
      {
        this.val1 = v1;
        this.val2 = v2;
      }
    }

    /// <summary>
    /// Where to resume a parent: its list, the index just past its JumpToChildren marker, and which
    /// child of its own parent it was.
    /// </summary>
    private struct RenderState
    {
      public List<RenderItem> m_list;
      public int m_curListPos;
      public int m_curChild;
      public RenderState(List<RenderItem> list, int curListPos, int curChild)
      {
        m_list = list;
        m_curListPos = curListPos;
        m_curChild = curChild;
      }
    }

    /// <summary>
    /// Walks the control tree depth-first without recursion. A list descends into its control's
    /// children only at a JumpToChildren marker. After a list ends, the walk moves to the next
    /// sibling, or after the last sibling pops back to the parent's saved position. The batcher is
    /// begun lazily and ended around custom items.
    /// </summary>
    internal static void RenderList(TopLevelControl topControl)
    {
      bool began = false;
      Vector2 offset = new Vector2();
      // The starting clip is effectively unbounded, so only clip contexts restrict drawing.
      Vector4 clip = new Vector4(0, 0, 1000000.0f, 1000000.0f); //1000,000 a large value that works. Could use viewport constraint

      // One vertex template is reused for every sprite. DrawSprite copies it into the vertex
      // array, so overwriting it for the next item is fine.
      DrawSprite360Vertex spriteInfo = new DrawSprite360Vertex();

      List<RenderItem> listToRender = topControl.VisualList;
      int curListPos = 0;
      int curChild = 0;
      Control currentControl = topControl;
      while (listToRender != null)
      {
        while (curListPos < listToRender.Count)
        {

          RenderItem ri = listToRender[curListPos];

          switch (ri.type)
          {
            case RenderItemType.Sprite:
            case RenderItemType.FlippedSprite:
            case RenderItemType.SolidColor:
              if (!began)
              {
                renderingBatch.Begin();
                began = true;
              }
              // Item positions are relative to the enclosing clip contexts; the accumulated offset
              // turns them into viewport positions.
              ri.destRect.X += offset.X;
              ri.destRect.Y += offset.Y;
              spriteInfo.texture = ri.sourceRect;
              spriteInfo.clipRectangle = clip;
              spriteInfo.color = ri.shadedColor;
              spriteInfo.position = ri.destRect;
              renderingBatch.DrawSprite(textureList[ri.index], ref spriteInfo);
              break;
            case RenderItemType.RoundedRect:
              if (!began)
              {
                renderingBatch.Begin();
                began = true;
              }
              ri.RectTopLeft = new Vector2(ri.RectTopLeft.X + offset.X, ri.RectTopLeft.Y + offset.Y);
              renderingBatch.DrawRoundedRectInternal(ri.RectTopLeft, ri.RectSize, ri.RectRadius, ri.LineThickness, ri.FillColor, ri.LineColorInner, ri.LineColorOuter, clip);
              break;
            case RenderItemType.Line:
              if (!began)
              {
                renderingBatch.Begin();
                began = true;
              }
              ri.LineA = new Vector2(ri.LineA.X + offset.X, ri.LineA.Y + offset.Y);
              ri.LineB = new Vector2(ri.LineB.X + offset.X, ri.LineB.Y + offset.Y);
              renderingBatch.DrawLine(ri.LineA, ri.LineB, ri.LineThickness, ri.LineColor, clip);
              break;
            // Saves the current offset and clip, moves the offset by the item's X and Y, and
            // intersects a box of the item's size at the new offset with the current clip.
            // Example: offset (10,10) and item (5,5,100,50) give offset (15,15) and clip
            // (15,15,100,50).
            case RenderItemType.AdjustClipContext:
              clipStack.Push(new Pair<Vector2, Vector4>(offset, clip));

              offset.X += ri.destRect.X;
              offset.Y += ri.destRect.Y;
              //Instead do destrect clipped to current clip rect.
              Vector4 newClip = clip;
              newClip.X = offset.X;
              newClip.Y = offset.Y;
              newClip.Z = ri.destRect.Z;
              newClip.W = ri.destRect.W;
              Vector4 r = new Vector4();
              IntersectRectangles(ref newClip, ref clip, ref r);
              clip = r;
              break;
            // Has to be balanced with an earlier AdjustClipContext; Peek on an empty stack throws
            // InvalidOperationException.
            case RenderItemType.PopClipContext:
              offset = clipStack.Peek().val1;
              clip = clipStack.Peek().val2;
              clipStack.Pop();
              break;
            // With no children the marker is skipped. Otherwise the resume point after the marker
            // is saved and the first child's list starts; -1 becomes 0 at the bottom of the loop.
            case RenderItemType.JumpToChildren:
              if (currentControl.ChildControls.Count > 0)
              {
                renderStack.Push(new RenderState(listToRender, curListPos + 1, curChild));
                curChild = 0;
                currentControl = currentControl.ChildControls[0];
                listToRender = currentControl.VisualList;
                curListPos = -1; //Start of list. Will be incremented to 0 at bottom of loop.
              }
              break;
            // Custom item: the batch is ended first so the delegate draws on the device by itself.
            // The type must be registered, otherwise the dictionary lookup throws.
            default:
              if (began)
              {
                began = false;
                renderingBatch.End();
              }
              s_customRenderTypes[ri.type](ri.type, device, offset, clip, ri.param1, ri.param2);
              break;
          }

          curListPos++;
        }

        // The top control has no parent, so finishing its list ends the walk.
        Control parent = currentControl.Parent;
        if (parent != null)
        {
          curChild++;
          if (parent.ChildControls.Count > curChild)
          {
            currentControl = parent.ChildControls[curChild];
            listToRender = currentControl.VisualList;
            curListPos = 0;
          }
          else
          {
            RenderState popState = renderStack.Pop();
            listToRender = popState.m_list;
            curListPos = popState.m_curListPos;
            curChild = popState.m_curChild;
            currentControl = parent;
          }
        }
        else { listToRender = null; }
      }

      if (began)
      {
        renderingBatch.End();
      }
      // Discards pushes that were never popped so they don't carry into the next call.
      clipStack.Clear();
    }

    /// <summary>
    /// Scales R, G and B by A/255 and truncates. Example: (200,100,50,128) becomes (100,50,25,128).
    /// </summary>
    public static Color Premultiply(Color clr)
    {
      float percentage = (float)clr.A / 255;
      int r = (int)((float)clr.R * percentage);
      int g = (int)((float)clr.G * percentage);
      int b = (int)((float)clr.B * percentage);
      return new Color((byte)r, (byte)g, (byte)b, clr.A);
    }

    /// <summary>
    /// Stretches the "WhitePoint" renderable over dest, so that name has to be registered first.
    /// </summary>
    public static void Rectangle(List<RenderItem> renderItems, Rectangle dest, Color color)
    {
      RenderItem ri = renderables["WhitePoint"];
      ri.destRect = new Vector4(dest.X, dest.Y, dest.Width, dest.Height);

      ri.shadedColor = Premultiply(color);
      renderItems.Add(ri);
    }

    public static RenderItem GetRenderItem(string name)
    {
      return renderables[name];
    }

    public static void Glyph(List<RenderItem> renderItems, Point dest, RenderableHandle handle)
    {
      ScaledGlyph(renderItems, dest, handle, scalingFactor);
    }

    /// <summary>
    /// Multiplies the registered size. Example: a 16x16 glyph at scale 1.5 becomes 24x24, placed at
    /// dest.
    /// </summary>
    public static void ScaledGlyph(List<RenderItem> renderItems, Point dest, RenderableHandle handle, float scale)
    {
      RenderItem ri = renderableHandleTable[(int)handle];
      ri.destRect = new Vector4(dest.X, dest.Y, ri.destRect.Z * scale, ri.destRect.W * scale);
      renderItems.Add(ri);
    }

    /// <summary>
    /// Uses the size given instead of the registered one; the shading color stays as registered.
    /// </summary>
    public static void SpecifiedSizeGlyph(List<RenderItem> renderItems, Point dest, RenderableHandle handle, int width, int height)
    {
      RenderItem ri = renderableHandleTable[(int)handle];
      ri.destRect = new Vector4(dest.X, dest.Y, width, height);
      renderItems.Add(ri);
    }

    public static void SpecifiedSizeGlyph(List<RenderItem> renderItems, Point dest, RenderableHandle handle, int width, int height, Color shading)
    {
      RenderItem ri = renderableHandleTable[(int)handle];
      ri.destRect = new Vector4(dest.X, dest.Y, width, height);
      ri.shadedColor = Premultiply(shading);
      renderItems.Add(ri);
    }

    /// <summary>
    /// Premultiplies the given color. ShadedGlyphColorPremultiplied instead takes a color that is
    /// already premultiplied.
    /// </summary>
    public static void ShadedGlyph(List<RenderItem> renderItems, Point dest, RenderableHandle handle, Color shading)
    {
      RenderItem ri = renderableHandleTable[(int)handle];
      ri.destRect = new Vector4(dest.X, dest.Y, ri.destRect.Z, ri.destRect.W);
      ri.shadedColor = Premultiply(shading);
      renderItems.Add(ri);
    }

    public static void ShadedGlyphColorPremultiplied(List<RenderItem> renderItems, Point dest, RenderableHandle handle, Color shading)
    {
      RenderItem ri = renderableHandleTable[(int)handle];
      ri.destRect = new Vector4(dest.X, dest.Y, ri.destRect.Z, ri.destRect.W);
      ri.shadedColor = shading;
      renderItems.Add(ri);
    }

    /// <summary>
    /// The tiles sit inside a clip context at dest, so their positions are relative to dest and the
    /// overflow is clipped. Example: dest 50x20 with a 16x16 glyph places columns 0, 16, 32, 48 and
    /// rows 0, 16, for 8 tiles. The glyph width and height are the loop steps, so each must be at
    /// least 1 after truncation.
    /// </summary>
    public static void TiledGlyph(List<RenderItem> renderItems, Rectangle dest, RenderableHandle handle, Color shading)
    {
      RenderItem ri = renderableHandleTable[(int)handle];
      Color c = Premultiply(shading);
      AdjustClipContext(renderItems, dest);
      for (int x = 0; x < dest.Width; x += (int)(ri.destRect.Z))
      {
        for (int y = 0; y < dest.Height; y += (int)(ri.destRect.W))
        {
          ri.destRect = new Vector4(x, y, ri.destRect.Z, ri.destRect.W);
          ri.shadedColor = c;
          renderItems.Add(ri);
        }
      }
      PopClipContext(renderItems);
    }

    /// <summary>
    /// The name overloads below match the handle overloads but look up the renderables dictionary
    /// on every call.
    /// </summary>
    public static void Glyph(List<RenderItem> renderItems, Point dest, string name)
    {
      ScaledGlyph(renderItems, dest, name, scalingFactor);
    }

    public static void ScaledGlyph(List<RenderItem> renderItems, Point dest, string name, float scale)
    {
      RenderItem ri = renderables[name];
      ri.destRect = new Vector4(dest.X, dest.Y, ri.destRect.Z * scale, ri.destRect.W * scale);
      renderItems.Add(ri);
    }

    public static void SpecifiedSizeGlyph(List<RenderItem> renderItems, Point dest, string name, int width, int height)
    {
      RenderItem ri = renderables[name];
      ri.destRect = new Vector4(dest.X, dest.Y, width, height);
      renderItems.Add(ri);
    }

    public static void ShadedGlyph(List<RenderItem> renderItems, Point dest, string name, Color shading)
    {
      RenderItem ri = renderables[name];
      ri.destRect = new Vector4(dest.X, dest.Y, ri.destRect.Z, ri.destRect.W);
      ri.shadedColor = Premultiply(shading);
      renderItems.Add(ri);
    }

    public static void ShadedGlyphColorPremultiplied(List<RenderItem> renderItems, Point dest, string name, Color shading)
    {
      RenderItem ri = renderables[name];
      ri.destRect = new Vector4(dest.X, dest.Y, ri.destRect.Z, ri.destRect.W);
      ri.shadedColor = shading;
      renderItems.Add(ri);
    }

    public static void TiledGlyph(List<RenderItem> renderItems, Rectangle dest, string name, Color shading)
    {
      RenderItem ri = renderables[name];
      Color c = Premultiply(shading);
      AdjustClipContext(renderItems, dest);
      for (int x = 0; x < dest.Width; x += (int)(ri.destRect.Z))
      {
        for (int y = 0; y < dest.Height; y += (int)(ri.destRect.W))
        {
          ri.destRect = new Vector4(x, y, ri.destRect.Z, ri.destRect.W);
          ri.shadedColor = c;
          renderItems.Add(ri);
        }
      }
      PopClipContext(renderItems);
    }

    /// <summary>
    /// A rounded rect whose radius is half its size, centered on location. Example: location
    /// (50,50) with radius 10 gives top-left (40,40) and size 20x20.
    /// </summary>
    public static void Circle(List<RenderItem> renderItems, Vector2 location, float radius, float lineThickness, Color fillColor, Color lineColorInner, Color lineColorOuter)
    {
      location.X -= radius;
      location.Y -= radius;
      RenderItem r = new RenderItem();
      r.type = RenderItemType.RoundedRect;
      r.RectTopLeft = location;
      r.RectSize = new Vector2(radius * 2, radius * 2);
      r.RectRadius = radius;
      r.LineThickness = lineThickness;
      r.FillColor = fillColor;
      r.LineColorInner = lineColorInner;
      r.LineColorOuter = lineColorOuter;
      renderItems.Add(r);
    }

    public static void RoundedRect(List<RenderItem> renderItems, Vector2 locationTopLeft, Vector2 size, float radius, float lineThickness, Color fillColor, Color lineColorInner, Color lineColorOuter)
    {
      RenderItem r = new RenderItem();
      r.type = RenderItemType.RoundedRect;
      r.RectTopLeft = locationTopLeft;
      r.RectSize = size;
      r.RectRadius = radius;
      r.LineThickness = lineThickness;
      r.FillColor = fillColor;
      r.LineColorInner = lineColorInner;
      r.LineColorOuter = lineColorOuter;
      renderItems.Add(r);
    }

    /// <summary>
    /// Same as RoundedRect except the radius stored is -(lineThickness + 0.5), e.g. -2.5 for a
    /// thickness of 2.
    /// </summary>
    public static void BorderRect(List<RenderItem> renderItems, Vector2 locationTopLeft, Vector2 size, float lineThickness, Color fillColor, Color lineColorInner, Color lineColorOuter)
    {
      float radius = -(lineThickness + 0.5f);
      RenderItem r = new RenderItem();
      r.type = RenderItemType.RoundedRect;
      r.RectTopLeft = locationTopLeft;
      r.RectSize = size;
      r.RectRadius = radius;
      r.LineThickness = lineThickness;
      r.FillColor = fillColor;
      r.LineColorInner = lineColorInner;
      r.LineColorOuter = lineColorOuter;
      renderItems.Add(r);
    }

    /// <summary>
    /// Endpoints are relative to the current offset; the color is passed as given, without
    /// premultiplying.
    /// </summary>
    public static void Line(List<RenderItem> renderItems, Vector2 A, Vector2 B, float thickness, Color color)
    {
      RenderItem l = new RenderItem();
      l.type = RenderItemType.Line;
      l.LineA = A;
      l.LineB = B;
      l.LineThickness = thickness;
      l.LineColor = color;
      renderItems.Add(l);
    }

    /// <summary>
    /// Width and height are truncated from the registered destination size. Any type other than
    /// Sprite or FlippedSprite, including SolidColor, throws ArgumentException.
    /// </summary>
    public static void GetGlyphInfo(string glyphName, out GlyphInfo glyphInfo)
    {
      glyphInfo = new GlyphInfo();

      RenderItem ri = renderables[glyphName];
      if (ri.type != RenderItemType.Sprite && ri.type != RenderItemType.FlippedSprite)
      {
        throw new System.ArgumentException("glyphName matches non sprite renderable.");
      }

      glyphInfo.Width = (int)ri.destRect.Z;
      glyphInfo.Height = (int)ri.destRect.W;
      glyphInfo.ShadingColor = ri.shadedColor;
    }

    public static void GetGlyphInfo(RenderableHandle glyphHandle, out GlyphInfo glyphInfo)
    {
      glyphInfo = new GlyphInfo();

      RenderItem ri = GetRenderable(glyphHandle);
      if (ri.type != RenderItemType.Sprite && ri.type != RenderItemType.FlippedSprite)
      {
        throw new System.ArgumentException("glyphName matches non sprite renderable.");
      }

      glyphInfo.Width = (int)ri.destRect.Z;
      glyphInfo.Height = (int)ri.destRect.W;
      glyphInfo.ShadingColor = ri.shadedColor;
    }

    public static int MeasureString(BitmapFont bitmapFont, string str)
    {
      return MeasureString(bitmapFont, str, RenderSystem.s_extents);
    }

    /// <summary>
    /// A null string clears the extents and measures 0; otherwise the whole string is measured
    /// using an inclusive last index.
    /// </summary>
    public static int MeasureString(BitmapFont bitmapFont, string str, List<int> extents)
    {
      if (str == null) { extents.Clear(); return 0; }
      return MeasureString(bitmapFont, str, 0, str.Length - 1, extents);
    }

    /// <summary>
    /// endPos is inclusive. extents[k] is the X where character startPos + k starts, and the last
    /// entry is the total width, with the final character spaced against DefaultCharacter. Example:
    /// "ab" gives [0, d(a,b), d(a,b) + d(b,default)]. An empty range gives just [0] and returns 0.
    /// </summary>
    public static int MeasureString(BitmapFont bitmapFont, string str, int startPos, int endPos, List<int> extents)
    {
      if (str == null) { extents.Clear(); return 0; }
      int w = 0;
      extents.Clear();
      extents.Add(0);
      for (int x = startPos; x < endPos; x++)
      {
        extents.Add(w += bitmapFont.DistanceBetweenChars(str[x], str[x + 1]));
      }
      if (endPos + 1 > startPos)
      {
        extents.Add(w += bitmapFont.DistanceBetweenChars(str[endPos], bitmapFont.DefaultCharacter));
      }

      return w;
    }

    /// <summary>
    /// Draws the whole string; unlike MeasureString, the private overload takes an exclusive end.
    /// </summary>
    public static void DrawString(List<RenderItem> renderItems, BitmapFont bitmapFont, string str, Point location, Color color)
    {
      if (str == null) { return; }
      DrawString(renderItems, bitmapFont, str, location, 0, str.Length, color);
    }

    /// <summary>
    /// Draws characters startPos to endPos - 1 with one premultiplied color, each at its font
    /// offset from the pen position.
    /// </summary>
    private static void DrawString(List<RenderItem> renderItems, BitmapFont bitmapFont, string str, Point location, int startPos, int endPos, Color color)
    {
      Color c = Premultiply(color);
      for (int x = startPos; x < endPos; x++)
      {
        Point offset = bitmapFont.GlyphOffset(str[x]);
        Point l = new Point(location.X + offset.X, location.Y + offset.Y);
        ShadedGlyphColorPremultiplied(renderItems, l, bitmapFont.GetGlyphOfChar(str[x]), c);
        // The pen advances by the kerned distance to the next character in the whole string, even
        // past endPos. The string's last character does not advance it.
        if (x < str.Length - 1)
        {
          location.X += bitmapFont.DistanceBetweenChars(str[x], str[x + 1]);
        }
      }
    }

    /// <summary>
    /// Only the space character counts as whitespace when wrapping; tabs don't.
    /// </summary>
    private static bool IsWhitespace(char c)
    {
      switch (c)
      {
        case ' ':
          return true;
        default:
          return false;
      }
    }

    /// <summary>
    /// Only '\n' forces a line break.
    /// </summary>
    private static bool IsLineBreak(char c)
    {
      switch (c)
      {
        case '\n':
          return true;
        default:
          return false;
      }
    }

    //Measurements gets filled with character start positions, the height is where the following character would start.
    //The last character of the measurements is where a character after the end of the string would start and the last character
    //  of the lines. Should be fine for measuring string in box, it's the whole string width, and the start and end points
    //  of the characters.
    public static Size DrawAndMeasureStringInBox(List<RenderItem> renderItems, List<Point> measurements, BitmapFont bitmapFont, string str, Rectangle box, Color color)
    {
      // Works in the shared s_extents, so any earlier MeasureString result there is overwritten.
      List<int> extents = s_extents;
      int curPos = 0;
      if (measurements != null)
        measurements.Clear();
      // For null or empty text, measurements holds just the box location, which is what the caret
      // uses at index 0.
      if (string.IsNullOrEmpty(str))
      {
        if (measurements != null)
          measurements.Add(box.Location);
        return new Size(0, 0);
      }
      // Extents for the whole string: extents[e + 1] - extents[s] is the width of characters s
      // through e.
      MeasureString(bitmapFont, str, extents);
      Point curPoint = box.Location;
      Point prevPoint = box.Location;
      // Lines are started only while their top is at or above Bottom minus one LineAdvance.
      // Example: box at Y 0, height 40, advance 16: lines start at 0 and 16, and 32 is rejected.
      box.Height -= bitmapFont.LineAdvance;

      // Each pass lays out one line, from startPos up to curPos (exclusive).
      while (curPoint.Y <= box.Bottom && curPos < str.Length)
      {
        int lastSpace;
        int startPos;
        bool whiteSpaceFound;
        int endPos;
        //Ensure we advance. We can have a new position and no drawing if the lastSpace is 0, we need to have it
        //exceed the box width for at least one character.
        lastSpace = -1;
        startPos = curPos;
        whiteSpaceFound = false;
        // A '\n' ends the line and is included in it. On overflow, the first overflowing space is
        // allowed to hang; after that the line breaks after the last space, or at the overflowing
        // character when the line has no space. Example: if "hello" exactly fills the box, "hello
        // world" draws "hello " and starts the next line at "world".
        for (endPos = curPos; endPos < str.Length; endPos++)
        {
          bool lineBreak = false;
          char c = str[endPos];
          if (IsWhitespace(c)) { lastSpace = endPos; }
          lineBreak = IsLineBreak(c);
          if (lineBreak)
          {
            curPos = endPos + 1;
            break;
          }
          if ((extents[endPos + 1] - extents[startPos]) > box.Width)
          {
            if (IsWhitespace(c) && !whiteSpaceFound)
            {
              whiteSpaceFound = true;
              continue;
            }

            if (lastSpace != -1)
            {
              curPos = lastSpace + 1;
              lineBreak = true;
            }
            else
            {
              curPos = endPos;
              lineBreak = true;
            }
          }
          if (lineBreak)
          {
            break;
          }
          else //No line break, keep moving.
          {
            curPos = endPos;
          }
        }
        // The scan reached the end of the string without breaking, so the line takes the rest of
        // the text.
        if (endPos == str.Length)
        {
          curPos = str.Length;
        }
        if (renderItems != null)
        {
          DrawString(renderItems, bitmapFont, str, curPoint, startPos, curPos, color);
        }
        if (measurements != null)
        {
          // Per-character X offsets for this line alone, using inclusive end curPos - 1, so the
          // list has one entry more than the line has characters.
          MeasureString(bitmapFont, str, startPos, curPos - 1, s_moreextents);
          // Keeps measurements indexed by character: entry i is where character i starts.
          while (measurements.Count < startPos)
          {
            measurements.Add(prevPoint);
          }
          // Adds one point per character of the line. The last extent, the end of the line, goes
          // into prevPoint instead.
          for (int i = 0; i < s_moreextents.Count - 1; i++)
          {
            Point m = curPoint;
            m.X += s_moreextents[i];
            measurements.Add(m);
          }
          prevPoint = curPoint;
          if (s_moreextents.Count > 0)
            prevPoint.X += s_moreextents[s_moreextents.Count - 1];
        }
        curPoint.Y += bitmapFont.LineAdvance;
      }
      // Adds the point just past the last laid-out character, shifted down by LineHeight minus
      // LineAdvance. Characters that didn't fit in the box are then given the start of the
      // following line, so the list always ends with Text.Length + 1 entries.
      if (measurements != null)
      {
        Point lastBottom = prevPoint;
        lastBottom.Y += (bitmapFont.LineHeight - bitmapFont.LineAdvance);
        measurements.Add(lastBottom);
      }
      Point next = prevPoint;
      next.Y += bitmapFont.LineAdvance;
      if (measurements != null)
      {
        while (measurements.Count < str.Length + 1)
        {
          measurements.Add(next);
        }
      }
      // The returned size is the largest X and Y among the measured points plus one LineAdvance.
      // Without a measurements list it returns (-1,-1).
      if (measurements != null)
      {
        Size sz = new Size(0, 0);
        foreach (var p in measurements)
        {
          if (p.X > sz.Width)
          {
            sz.Width = p.X;
          }
          if (p.Y > sz.Height)
          {
            sz.Height = p.Y;
          }
        }
        sz.Height += bitmapFont.LineAdvance;
        return sz;
      }
      return new Size(-1, -1);
    }

    public static BitmapFont GetFontByName(string fontName)
    {
      return fonts[fontName];
    }

    /// <summary>
    /// The rectangle's X and Y become an offset for the items that follow, and its size becomes
    /// their clip box. Each call must be matched by PopClipContext in the same list.
    /// </summary>
    public static void AdjustClipContext(List<RenderItem> renderItems, Rectangle newOffsetAndClip)
    {
      RenderItem r = new RenderItem();
      r.type = RenderItemType.AdjustClipContext;
      r.destRect = new Vector4(newOffsetAndClip.X, newOffsetAndClip.Y, newOffsetAndClip.Width, newOffsetAndClip.Height);
      renderItems.Add(r);
    }

    public static void PopClipContext(List<RenderItem> renderItems)
    {
      RenderItem r = new RenderItem();
      r.type = RenderItemType.PopClipContext;
      renderItems.Add(r);
    }

    /// <summary>
    /// Marks where the control's children are drawn within its own list. Without this marker,
    /// RenderList never descends into them.
    /// </summary>
    public static void ListJump(List<RenderItem> renderItems)
    {
      RenderItem r = new RenderItem();
      r.type = RenderItemType.JumpToChildren;
      renderItems.Add(r);
    }

    /// <summary>
    /// The type must come from RegisterCustomRenderItemType. param1 and param2 reach the delegate
    /// unchanged, together with the current offset and clip.
    /// </summary>
    public static void CustomRender(List<RenderItem> renderItems, RenderItemType customType, Vector4 param1, Vector4 param2)
    {
      RenderItem r = new RenderItem();
      r.type = customType;
      r.param1 = param1;
      r.param2 = param2;
      renderItems.Add(r);
    }

    public delegate void CustomRenderItemDelegate(RenderItemType renderType, GraphicsDevice device, Vector2 offset, Vector4 clip, Vector4 param1, Vector4 param2);

    static Dictionary<RenderItemType, CustomRenderItemDelegate> s_customRenderTypes = new Dictionary<RenderItemType, CustomRenderItemDelegate>();
    /// <summary>
    /// Custom ids are handed out upward from the value after JumpToChildren: the first registration
    /// gets JumpToChildren + 1, the next + 2, unless a freed id is available.
    /// </summary>
    static RenderItemType s_lastAssignedRenderItemType = RenderItemType.JumpToChildren;
    static List<RenderItemType> s_freeTypes = new List<RenderItemType>();

    /// <summary>
    /// Returns the most recently freed id first, and otherwise a new id.
    /// </summary>
    public static RenderItemType RegisterCustomRenderItemType(CustomRenderItemDelegate customDelegate)
    {//User needs to note both rendertype and delegate, this method doesn't guarantee same renderType for different RenderSystem instances.
      RenderItemType ret;
      if (s_freeTypes.Count > 0)
      {
        ret = s_freeTypes[s_freeTypes.Count - 1];
        s_freeTypes.RemoveAt(s_freeTypes.Count - 1);
      }
      else
      {
        ret = (RenderItemType)((short)s_lastAssignedRenderItemType + 1);
        s_lastAssignedRenderItemType = ret;
      }
      s_customRenderTypes.Add(ret, customDelegate);

      return ret;
    }

    /// <summary>
    /// Removes the delegate and makes the id reusable. Free each id only once: a repeated free
    /// lists it twice, and handing it out while it is still registered makes Dictionary.Add throw.
    /// </summary>
    public static void FreeCustomRenderItemType(RenderItemType oldType)
    {
      s_customRenderTypes.Remove(oldType);
      s_freeTypes.Add(oldType);
    }
    #endregion
  }
}
