/*
 * Checks that the built content loads through the readers and draws correctly. It tests that every
 * glyph name the game uses exists and that each named font covers printable ASCII. It tests that
 * the primitive batcher and influence grid effects expose the passes and parameters looked up by
 * name. It then renders a small control tree into an off-screen target and compares chosen pixels
 * with expected colours. Everything runs inside TestGame.Run, which hands the test a running game.
 */
using System.Collections.Generic;
using System.Linq;
using GUISystem;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Xunit;

namespace HedgeWizard.Tests
{
    public class ContentTests
    {
        // Every glyph name the game's code looks up, patterns expanded; the river tiles are generated below.
        const string GlyphNames =
            "WhitePoint smallBlankSquare bottomMore topMore timeClock saveLT saveRT spellSelectorBack ControllerA ControllerB ControllerX ControllerY " +
            "ControllerStart ControllerBack smallWizard wizardPointer spellSelector-Wind spellSelector-Wind-disabled spellHud-Wind spellSelector-Rain " +
            "spellSelector-Rain-disabled spellHud-Rain spellSelector-Fire spellSelector-Fire-disabled spellHud-Fire spellSelector-Earth " +
            "spellSelector-Earth-disabled spellHud-Earth menuGold menuGoldGray controllerLayout divider-vert popupCornerTopLeft popupCornerTopRight " +
            "popupCornerBottomLeft popupCornerBottomRight popupBorderLeft popupBorderTop popupBorderRight popupBorderBottom popupCornerTopLeft-Dark " +
            "popupCornerTopRight-Dark popupCornerBottomLeft-Dark popupCornerBottomRight-Dark popupBorderLeft-Dark popupBorderTop-Dark popupBorderRight-Dark " +
            "popupBorderBottom-Dark worldBackGrassTop-Left worldBackGrassTop-Right worldBack-grass squareSelect lostHighlight windOverlay rainMove windBlow " +
            "spellGlitter wavesSmall flyingPeasant Cloud-0 Cloud-1 Cloud-2 Cloud-3 Cloud-4 Cloud-5 Cloud-6 Cloud-7 peasant peasant-gold peasant-food girlPeasant " +
            "girlPeasant-gold girlPeasant-food peasant-unselected Forest-1 Forest-2 Forest-3 Forest-4 ForestRiver-1 ForestRiver-2 burntForest-1 burntForest-2 " +
            "burntForest-3 Mountains-1 Mountains-2 Mountains-3 Mountains-River-1 Forest-1-fire Forest-2-fire Forest-3-fire Forest-4-fire ForestRiver-1-fire " +
            "ForestRiver-2-fire Tower Altar Village Village-1 Village-2 Village-3 bridge-horizontal bridge-vertical Altar-a0 Altar-a1 Altar-a2 Altar-a3 Altar-a4 " +
            "Altar-a5 Altar-a6 Altar-a7 Altar-a8 Altar-a9 Altar-a10 res-Rain res-Wind res-Fire res-Earth res-Food res-Gold eff-Rain eff-Zombie eff-Smoke-0 " +
            "eff-Smoke-1 eff-Wind-Background eff-Wind-Bar zombie-dream-None zombie-dream-Village zombie-dream-Tower zombie-dream-Bridge zombie-dream-Altar soggy-0 " +
            "soggy-1 soggy-2 water-center water-grass water-corner-0 water-NW-bulge-0 water-NW-indent-0 water-NW-str-W-0 water-NW-str-N-0 water-NE-bulge-0 " +
            "water-NE-indent-0 water-NE-str-E-0 water-NE-str-N-0 water-SW-bulge-0 water-SW-indent-0 water-SW-str-W-0 water-SW-str-S-0 water-SE-bulge-0 " +
            "water-SE-indent-0 water-SE-str-E-0 water-SE-str-S-0 water-N-0 water-N-water-0 water-S-0 water-S-water-0 water-E-0 water-E-water-0 water-W-0 " +
            "water-W-water-0 levelWinBack wonGold-Fall wonGoldGray-Fall wonGold-Glow victoryWizard victoryWizardArm achWizard achWizardNot hedgeWizard-small " +
            "story-back story-heart story-wizard story-giantGold story-photo1 story-photo2 story-photo3 hedgeMaster hedgeMaster-left hedgeMaster-right curtainTop " +
            "curtain splashBack endingGold smallWizardSmiling end-pisa end-karate end-beach end-safari end-vegas end-australia end-hedgePhoto";

        /// <summary>
        /// Gold is the colour the pixel checks expect from the res-Gold placeholder. Clear is the
        /// colour the target is cleared to, so any pixel nothing drew on reads as Clear.
        /// </summary>
        static readonly Color Gold = new Color(240, 200, 30), Clear = Color.Transparent;

        /// <summary>
        /// Its visual list holds one item of each kind the pixel checks look for: an unclipped
        /// glyph, a glyph inside a clip context, a rounded rectangle and a line. The base class's
        /// items are appended last.
        /// </summary>
        class Drawing : Control
        {
            protected override void UpdateVisualList(List<RenderItem> visualList)
            {
                RenderSystem.Glyph(visualList, new Point(4, 4), "res-Gold");             // a 16x16 gold placeholder
                // The clip is pushed just before the second glyph and popped right after it. The
                // checks expect the rounded rect and the line, both outside this rectangle, to
                // show, and that needs the pop.
                RenderSystem.AdjustClipContext(visualList, new Rectangle(40, 4, 10, 10));
                // The checks expect gold at both (40,4) and (49,13), so this point is taken
                // relative to the clip rectangle. At (40-5, 4-5) = (35,-1), the 16x16 glyph runs
                // to (50,14) and covers the whole 10x10 clip.
                RenderSystem.Glyph(visualList, new Point(-5, -5), "res-Gold");           // clipped to 40..49 x 4..13
                RenderSystem.PopClipContext(visualList);
                // The pixel checks read Blue as the fill and White as the 2-pixel border, with
                // corner radius 8.
                RenderSystem.RoundedRect(visualList, new Vector2(4, 30), new Vector2(30, 20), 8, 2, Color.Blue, Color.White, Color.White);
                RenderSystem.Line(visualList, new Vector2(4, 60), new Vector2(50, 60), 1, Color.Lime);
                base.UpdateVisualList(visualList);
            }
        }

        [Fact]
        public void TheBuiltContentLoadsThroughTheReadersAndDraws()
        {
            TestGame.Run(game =>
            {
                // This makes 2 bases times 3^4 digit choices = 162 names. A direction whose digit
                // is '0' is dropped. For example, n=1, s=0, e=2, w=0 gives "river-N1,E2", and all
                // zeros gives just "river-".
                var rivers = from riverBase in new[] { "river-", "river-dry-" }
                             from n in "012" from s in "012" from e in "012" from w in "012"
                             select riverBase + string.Join(",", new[] { "N" + n, "S" + s, "E" + e, "W" + w }.Where(c => c[1] != '0'));
                // The name is the assertion message, so a failure says which glyph is missing.
                foreach (string name in GlyphNames.Split(' ').Concat(rivers))
                    Assert.True(RenderSystem.RenderableExists(name), name);
                foreach (string fontName in new[] { "smallTextBold", "mediumBold", "largeText", "hugeText", "hugeBold" })
                {
                    BitmapFont font = RenderSystem.GetFontByName(fontName);
                    Assert.True(font.LineHeight > 0 && font.LineAdvance >= font.LineHeight);
                    // This covers the 95 characters from space to tilde. A character that shares
                    // '?''s glyph is treated as missing from the font, so '?' itself is the only
                    // exemption.
                    for (char c = ' '; c <= '~'; c++)
                        Assert.True(c == '?' || font.GetGlyphOfChar(c) != font.GetGlyphOfChar('?'), fontName + " lacks " + c);
                }

                Effect batcher = game.Content.Load<Effect>("PrimitiveBatcherEffects");
                // Passes and parameters are looked up by name, so a renamed pass or parameter in
                // the effect source fails here.
                Assert.All(new[] { "Line", "RoundedRectWithBorder", "Sprite" }, pass => Assert.NotNull(batcher.Techniques["Primitive"].Passes[pass]));
                Assert.All(new[] { "ViewportSize", "TextureSize" }, p => Assert.NotNull(batcher.Parameters[p]));
                InfluenceGridControl.LoadStaticContent(game.GraphicsDevice, game.Content); // its five textures and its effect
                Effect grid = game.Content.Load<Effect>("InfluenceGridEffect");
                Assert.Single(grid.Techniques[0].Passes);
                Assert.All(new[] { "ViewportSize", "MipLerpAndScaling", "OffsetAdjustment", "MapSize", "Clip" }, p => Assert.NotNull(grid.Parameters[p]));

                // Draw into a render target of the virtual size (one pixel per virtual pixel).
                Size size = RenderSystem.ViewportVirtualSize;
                // Render level 0 makes this a main-level control like GUI's own, but it is
                // separate from GUI's tree and never passes through GUI.Render.
                var top = new TopLevelControl(size.Width, size.Height, 0);
                var drawing = new Drawing { Bounds = new Rectangle(0, 0, 64, 64), Parent = top };
                // Both visual lists are validated, parent first, before RenderList draws the tree.
                top.ValidateVisualList();
                drawing.ValidateVisualList();
                using var target = new RenderTarget2D(game.GraphicsDevice, size.Width, size.Height);
                game.GraphicsDevice.SetRenderTarget(target);
                // Clearing to transparent gives every undrawn pixel the Clear value the checks
                // compare against.
                game.GraphicsDevice.Clear(Clear);
                RenderSystem.RenderList(top);
                // The target is unbound before its pixels are read back into the array.
                game.GraphicsDevice.SetRenderTarget(null);
                // GetData fills the array row by row, so pixel (x, y) is at y * width + x.
                var pixels = new Color[size.Width * size.Height];
                target.GetData(pixels);
                void Expect(Color expected, int x, int y)
                {
                    Color actual = pixels[y * size.Width + x];
                    // Each channel may be off by up to 2, so a tiny blending difference does not
                    // fail an exact colour.
                    Assert.True(System.Math.Abs(expected.R - actual.R) <= 2 && System.Math.Abs(expected.G - actual.G) <= 2 &&
                        System.Math.Abs(expected.B - actual.B) <= 2 && System.Math.Abs(expected.A - actual.A) <= 2, $"({x},{y}) is {actual}, not {expected}");
                }
                // The glyph at (4,4) is 16x16, so its last pixel is 4+16-1 = 19. (3,4) and (20,19)
                // lie just outside it.
                Expect(Gold, 4, 4); Expect(Gold, 19, 19); Expect(Clear, 3, 4); Expect(Clear, 20, 19);
                // These check the clip edges: 40 and 49 are the first and last clipped columns,
                // and 13 the last row. Column 39, column 50 and row 14 are outside.
                Expect(Gold, 40, 4); Expect(Gold, 49, 13); Expect(Clear, 39, 8); Expect(Clear, 50, 8); Expect(Clear, 45, 14);
                // The corner pixel (4,30) falls outside the radius-8 corner. (4,40) is the left
                // border at mid-height (30+10), (19,49) is the bottom border row (30+20-1), and
                // (19,40) is inside the fill.
                Expect(Clear, 4, 30); Expect(Color.White, 4, 40); Expect(Color.White, 19, 49); Expect(Color.Blue, 19, 40);
                // Both endpoints are lime and the rows above and below are clear, so the line is
                // one pixel thick and includes its ends.
                Expect(Color.Lime, 4, 60); Expect(Color.Lime, 50, 60); Expect(Clear, 20, 59); Expect(Clear, 20, 61);
            });
        }
    }
}
