/*
 * Reads the built RenderSystem asset. It takes glyphs, fonts and textures from the content stream
 * in that order. It initialises RenderSystem with the graphics device and content manager, then
 * hands the three sets to RenderSystem's static loaders. It returns an empty subclass instance to
 * the content manager.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;

namespace GUISystem
{
    internal class GSGlyphData // comes from content pipeline
    {
        public List<GSIndividualGlyph> Glyphs;
        public List<GSFont> Fonts;
        public Dictionary<string, Texture2D> Textures;
    }

    public class RenderSystemReader : ContentTypeReader<RenderSystem>
    {
        protected override RenderSystem Read(ContentReader input, RenderSystem existingInstance)
        {
            GSGlyphData glyphData = new GSGlyphData();
            // The stream is read in sequence, so these ReadObject calls must keep the order in
            // which the content writer stored the three collections.
            glyphData.Glyphs = input.ReadObject<List<GSIndividualGlyph>>();
            glyphData.Fonts = input.ReadObject<List<GSFont>>();
            glyphData.Textures = input.ReadObject<Dictionary<string, Texture2D>>();

            // The device comes from the IGraphicsDeviceService in the content manager's service
            // provider. InitRenderSystem runs before any of the Load calls below.
            IGraphicsDeviceService service = (IGraphicsDeviceService)input.ContentManager.ServiceProvider.GetService(typeof(IGraphicsDeviceService));
            RenderSystem.InitRenderSystem(service.GraphicsDevice, input.ContentManager);

            RenderSystem.LoadTextureSet(glyphData.Textures);
            RenderSystem.LoadGlyphSet(glyphData.Glyphs);
            RenderSystem.LoadFontSet(glyphData.Fonts);

            // Every load above goes through RenderSystem's static methods, so the returned object
            // carries no data of its own.
            return new LoadedRenderSystem();
        }
    }

    internal sealed class LoadedRenderSystem : RenderSystem { } // Content.Load throws when a reader returns null
}
