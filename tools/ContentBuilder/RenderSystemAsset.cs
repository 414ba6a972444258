/*
 * Builds the single asset that GUISystem's RenderSystemReader loads: a list of named glyphs
 * (source rectangles in named textures), a list of fonts that map characters to glyphs, and a
 * dictionary of textures. Write first expands the Placeholders specs into one flat-colour texture
 * per category and its glyphs, then adds the selection marker and 162 river tiles. It then calls
 * RasteriseFonts, which appends each font's character glyphs and the shared fontAtlas texture to
 * the same two lists. Only after that is everything serialised, each object prefixed by the
 * 1-based index of its reader in the reader list given to Xnb.Write.
 */
using System.Text.RegularExpressions;
using StbTrueTypeSharp;

// Writes RenderSystem.xnb, read by GUISystem.RenderSystemReader: the glyphs (placeholder art), the five fonts and their textures.
static class RenderSystemAsset
{
    /// <summary>
    /// Assembly suffix appended to the GUISystem type names in the reader list, so those readers
    /// are looked up in the GUISystem assembly.
    /// </summary>
    const string GS = ", GUISystem";

    // Placeholder art: one 4x4 solid texture per category (straight-alpha RGBA). Each glyph's source rect starts at (0,0) and has the
    // glyph's display size; the sprite sampler clamps, so every glyph shows as a plain rectangle of its category's colour.
    // "WxH" sets the size of the names that follow; "name3..5" stands for name3, name4, name5.
    static readonly (string Texture, uint Rgba, string Glyphs)[] Placeholders =
    [
        ("white", 0xFFFFFFFF, "4x4 WhitePoint"),
        ("clear", 0x00000000, "30x30 smallBlankSquare"),
        ("hud", 0x323C50FF, "16x16 bottomMore topMore 40x40 timeClock 30x40 saveLT saveRT 260x70 spellSelectorBack 590x540 controllerLayout " +
            "4x400 divider-vert 30x6 eff-Wind-Background"),
        ("popup", 0xEBDCB4FF, "12x12 popupCornerTopLeft popupCornerTopRight popupCornerBottomLeft popupCornerBottomRight " +
            "popupBorderLeft popupBorderTop popupBorderRight popupBorderBottom"),
        ("popupDark", 0x3C3228FF, "12x12 popupCornerTopLeft-Dark popupCornerTopRight-Dark popupCornerBottomLeft-Dark popupCornerBottomRight-Dark " +
            "popupBorderLeft-Dark popupBorderTop-Dark popupBorderRight-Dark popupBorderBottom-Dark"),
        ("buttonA", 0x3CB43CFF, "24x24 ControllerA"),
        ("buttonB", 0xC83232FF, "24x24 ControllerB"),
        ("buttonX", 0x325AD2FF, "24x24 ControllerX"),
        ("buttonY", 0xE6C828FF, "24x24 ControllerY"),
        ("gray", 0x8C8C8CFF, "24x24 ControllerStart ControllerBack menuGoldGray 50x50 spellSelector-Wind-disabled spellSelector-Rain-disabled " +
            "spellSelector-Fire-disabled spellSelector-Earth-disabled achWizardNot 40x40 wonGoldGray-Fall"),
        ("wind", 0xAAE6F0FF, "50x50 spellSelector-Wind 24x24 spellHud-Wind 16x16 res-Wind 20x12 windBlow 28x4 eff-Wind-Bar"),
        ("rain", 0x285ADCFF, "50x50 spellSelector-Rain 24x24 spellHud-Rain 16x16 res-Rain"),
        ("fire", 0xF07814FF, "50x50 spellSelector-Fire 24x24 spellHud-Fire 16x16 res-Fire 26x26 Forest-1-fire Forest-2-fire Forest-3-fire " +
            "Forest-4-fire ForestRiver-1-fire ForestRiver-2-fire"),
        ("earth", 0x8C5A28FF, "50x50 spellSelector-Earth 24x24 spellHud-Earth 16x16 res-Earth"),
        ("gold", 0xF0C81EFF, "24x24 menuGold 16x16 res-Gold 40x40 wonGold-Fall endingGold 56x36 wonGold-Glow 200x200 story-giantGold"),
        ("food", 0xDCC878FF, "16x16 res-Food"),
        ("wizard", 0x783CAAFF, "20x30 smallWizard smallWizardSmiling 12x16 wizardPointer 280x300 victoryWizard 60x20 victoryWizardArm " +
            "50x50 achWizard 60x80 hedgeWizard-small 200x300 story-wizard 100x150 hedgeMaster 60x150 hedgeMaster-left hedgeMaster-right"),
        ("peasant", 0xE1B482FF, "10x16 peasant peasant-gold peasant-food 16x16 flyingPeasant"),
        ("girlPeasant", 0xF08CB4FF, "10x16 girlPeasant girlPeasant-gold girlPeasant-food"),
        ("peasantIdle", 0xAA9682FF, "10x16 peasant-unselected"),
        ("grass", 0x3A963CFF, "640x40 worldBackGrassTop-Left worldBackGrassTop-Right 1280x600 worldBack-grass 22x22 water-grass"),
        ("forest", 0x1E5A28FF, "26x26 Forest-1..4 ForestRiver-1..2"),
        ("burnt", 0x3C2D23FF, "26x26 burntForest-1..3"),
        ("mountain", 0x828287FF, "28x28 Mountains-1..3 Mountains-River-1"),
        ("water", 0x1E64C8FF, "8x8 water-center 11x11 water-corner-0 water-NW-bulge-0 water-NE-bulge-0 water-SW-bulge-0 water-SE-bulge-0 " +
            "water-NW-indent-0 water-NE-indent-0 water-SW-indent-0 water-SE-indent-0 water-NW-str-W-0 water-NW-str-N-0 water-NE-str-E-0 " +
            "water-NE-str-N-0 water-SW-str-W-0 water-SW-str-S-0 water-SE-str-E-0 water-SE-str-S-0 " +
            "8x11 water-N-0 water-S-0 water-N-water-0 water-S-water-0 11x8 water-E-0 water-W-0 water-E-water-0 water-W-water-0"),
        ("waves", 0x78AAE6FF, "20x10 wavesSmall"),
        ("river", 0x3C82DCFF, ""),
        ("riverDry", 0xAA8C5AFF, ""),
        ("tower", 0xB43C3CFF, "24x30 Tower"),
        ("altar", 0xC850C8FF, "24x24 Altar Altar-a0..10"),
        ("village", 0xBE783CFF, "24x20 Village Village-1..3"),
        ("bridge", 0x785028FF, "30x12 bridge-horizontal 12x30 bridge-vertical"),
        ("lost", 0xDC282878, "30x30 lostHighlight"),
        ("windArea", 0xAAE6F05A, "150x150 windOverlay"),
        ("rainArea", 0x285ADC6E, "30x30 rainMove eff-Rain 40x40 soggy-0..2"),
        ("zombie", 0x6EA03CC8, "30x30 eff-Zombie 24x24 zombie-dream-None zombie-dream-Village zombie-dream-Tower zombie-dream-Bridge zombie-dream-Altar"),
        ("smoke", 0x6E6E6E8C, "30x30 eff-Smoke-0..1"),
        ("glitter", 0xFFF09696, "30x30 spellGlitter"),
        ("cloud", 0xFFFFFFC8, "120x50 Cloud-0..7"),
        ("night", 0x141E3CFF, "1280x720 levelWinBack"),
        ("parchment", 0xF0E1BEFF, "1280x720 story-back"),
        ("sky", 0x87C8EBFF, "1280x720 splashBack"),
        ("curtain", 0x96141EFF, "1280x80 curtainTop 640x720 curtain"),
        ("heart", 0xDC283CFF, "40x40 story-heart"),
        ("photo", 0xAA8C64FF, "300x220 story-photo1..3 end-pisa end-karate end-beach end-safari end-vegas end-australia end-hedgePhoto"),
    ];

    // The fonts the game's ft_* constants name: (name, bold, pixel height).
    static readonly (string Name, bool Bold, int Size)[] Fonts =
        [("smallTextBold", true, 14), ("mediumBold", true, 18), ("largeText", false, 24), ("hugeText", false, 36), ("hugeBold", true, 40)];

    /// <summary>
    /// A named source rectangle (X, Y, W, H) inside the texture named Texture; placeholder glyphs
    /// use (0, 0, W, H), font glyphs their atlas cell.
    /// </summary>
    record Glyph(string Name, string Texture, int X, int Y, int W, int H);
    /// <summary>
    /// Maps character C to the glyph named Glyph, with the pen advance and the draw offset in
    /// pixels.
    /// </summary>
    record Character(char C, string Glyph, int Advance, int OffsetX, int OffsetY);
    record Font(string Name, int LineAdvance, int LineHeight, List<Character> Characters);

    public static void Write(string path)
    {
        var glyphs = new List<Glyph>();
        var textures = new List<(string Name, int W, int H, byte[] Rgba)>();
        foreach (var (texture, rgba, spec) in Placeholders)
        {
            // Each category's 4x4 texture is the premultiplied colour repeated for all 16 pixels
            // (64 bytes), named with a "ph-" prefix; a category with an empty spec, such as river,
            // gets its texture here and no glyphs.
            textures.Add(("ph-" + texture, 4, 4, Enumerable.Repeat(Premultiply(rgba), 16).SelectMany(p => p).ToArray()));
            // The current size carries from token to token within one spec and restarts at 0x0 for
            // the next entry, so a name before any size token would get a 0x0 glyph.
            int w = 0, h = 0;
            foreach (var token in spec.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                // The size pattern is tested first; the range pattern takes the digits just before
                // ".." as the first number, so "Altar-a0..10" gives Altar-a0 through Altar-a10,
                // eleven glyphs, and a start above the end gives none.
                var size = Regex.Match(token, @"^(\d+)x(\d+)$");
                var range = Regex.Match(token, @"^(.*?)(\d+)\.\.(\d+)$");
                if (size.Success)
                    (w, h) = (int.Parse(size.Groups[1].Value), int.Parse(size.Groups[2].Value));
                else if (range.Success)
                    for (int i = int.Parse(range.Groups[2].Value); i <= int.Parse(range.Groups[3].Value); i++)
                        glyphs.Add(new(range.Groups[1].Value + i, "ph-" + texture, 0, 0, w, h));
                else
                    glyphs.Add(new(token, "ph-" + texture, 0, 0, w, h));
            }
        }
        // WorldGraph draws squareSelect at the selected square's position plus (-30, -21): a 90x72 glyph marking only the 30x30 square at its centre.
        textures.Add(("ph-select", 90, 72, Enumerable.Range(0, 90 * 72)
            .SelectMany(i => i % 90 is >= 30 and < 60 && i / 90 is >= 21 and < 51 ? Premultiply(0xFFFFFF6E) : new byte[4]).ToArray()));
        // The marker glyph spans the whole 90x72 texture; only the centre 30x30 (columns 30..59,
        // rows 21..50) is filled, with premultiplied white at alpha 110, and the rest is fully
        // transparent.
        glyphs.Add(new("squareSelect", "ph-select", 0, 0, 90, 72));
        // River tiles: base + "-" + the connectors N,S,E,W (strength 1 or 2) that are present, comma-separated.
        foreach (var (riverBase, texture) in new[] { ("river", "ph-river"), ("river-dry", "ph-riverDry") })
            for (int i = 0; i < 81; i++)
            {
                // i runs over 81 = 3^4 values read as four base-3 digits, digit k giving the
                // strength of direction "NSEW"[k], with 0 meaning absent; i = 23 gives digits 2,
                // 1, 2, 0 and the name river-N2,S1,E2, while i = 0 gives just "river-".
                var connectors = "NSEW".Select((dir, k) => (dir, val: i / (int)Math.Pow(3, k) % 3)).Where(c => c.val > 0).Select(c => $"{c.dir}{c.val}");
                glyphs.Add(new(riverBase + "-" + string.Join(",", connectors), texture, 0, 0, 30, 30));
            }

        // Must run before the write, because it appends the font glyphs and the fontAtlas texture
        // to glyphs and textures.
        var fonts = RasteriseFonts(glyphs, textures);

        Xnb.Write(path,
        [
            "GUISystem.RenderSystemReader" + GS,
            "Microsoft.Xna.Framework.Content.ListReader`1[[GUISystem.GSIndividualGlyph" + GS + "]]",
            "GUISystem.GSIndividualGlyphReader" + GS,
            "Microsoft.Xna.Framework.Content.RectangleReader",
            "Microsoft.Xna.Framework.Content.ColorReader",
            "Microsoft.Xna.Framework.Content.ListReader`1[[GUISystem.GSFont" + GS + "]]",
            "GUISystem.GSFontReader" + GS,
            "Microsoft.Xna.Framework.Content.ListReader`1[[GUISystem.GSCharacterInfo" + GS + "]]",
            "GUISystem.GSCharacterInfoReader" + GS,
            "Microsoft.Xna.Framework.Content.ListReader`1[[GUISystem.GSKerningPair" + GS + "]]",
            "GUISystem.GSKerningPairReader" + GS,
            "Microsoft.Xna.Framework.Content.DictionaryReader`2[[System.String, mscorlib],[Microsoft.Xna.Framework.Graphics.Texture2D, Microsoft.Xna.Framework.Graphics]]",
            "Microsoft.Xna.Framework.Content.StringReader",
            "Microsoft.Xna.Framework.Content.Texture2DReader",
        ], w =>
        {
            // Object prefixes are reader indices counted from 1 in the list above: 1 is the root
            // RenderSystemReader, 2 the glyph list, 3 each glyph, 4 its rectangle and 5 its
            // colour.
            w.Write7BitEncodedInt(1);
            w.Write7BitEncodedInt(2);
            w.Write(glyphs.Count);
            foreach (var g in glyphs)
            {
                w.Write7BitEncodedInt(3);
                w.Write(g.Name);
                w.Write(g.Texture);
                w.Write7BitEncodedInt(4);
                // The rectangle as four Int32 values in X, Y, width, height order.
                foreach (int v in new[] { g.X, g.Y, g.W, g.H })
                    w.Write(v);
                w.Write7BitEncodedInt(5);
                w.Write(0xFFFFFFFF); // opaque white shading
            }
            // 6 and 7 are the font list and each font, then 8 and 9 its character list and
            // characters, and 10 its kerning list.
            w.Write7BitEncodedInt(6);
            w.Write(fonts.Count);
            foreach (var font in fonts)
            {
                w.Write7BitEncodedInt(7);
                w.Write(font.Name);
                w.Write('?');
                w.Write(font.LineAdvance);
                w.Write(font.LineHeight);
                w.Write7BitEncodedInt(8);
                w.Write(font.Characters.Count);
                foreach (var c in font.Characters)
                {
                    w.Write7BitEncodedInt(9);
                    // BinaryWriter writes a char in its UTF-8 encoding; every character here is
                    // ASCII (32..126 and the line break), so each takes one byte.
                    w.Write(c.C);
                    w.Write(c.Glyph);
                    w.Write(c.Advance);
                    w.Write(c.OffsetX);
                    w.Write(c.OffsetY);
                }
                w.Write7BitEncodedInt(10);
                w.Write(0); // no kerning pairs
            }
            // 12 is the texture dictionary; each key is prefixed 13 (string) and each value 14
            // (Texture2D); the names are distinct, one per category plus ph-select and fontAtlas.
            w.Write7BitEncodedInt(12);
            w.Write(textures.Count);
            foreach (var t in textures)
            {
                w.Write7BitEncodedInt(13);
                w.Write(t.Name);
                w.Write7BitEncodedInt(14);
                Xnb.Texture(w, t.W, t.H, t.Rgba);
            }
        });
    }

    /// <summary>
    /// Input is packed R, G, B, A from the high byte down; each colour byte is scaled by alpha/255
    /// with truncation, e.g. 0xDC282878 (alpha 120) gives 220*120/255 = 103 and 40*120/255 = 18, so
    /// [103, 18, 18, 120]; opaque colours come out unchanged.
    /// </summary>
    static byte[] Premultiply(uint rgba)
    {
        uint a = rgba & 0xFF;
        return [(byte)((rgba >> 24) * a / 255), (byte)((rgba >> 16 & 0xFF) * a / 255), (byte)((rgba >> 8 & 0xFF) * a / 255), (byte)a];
    }

    // Rasterises characters 32..126 of each font into one atlas (premultiplied white, 1 px apart). A character is drawn at
    // (pen + OffsetX, top of line + OffsetY) with its bitmap's size, and the pen then moves by Advance.
    static unsafe List<Font> RasteriseFonts(List<Glyph> glyphs, List<(string, int, int, byte[])> textures)
    {
        // Fixed atlas width; characters are packed left to right in rows, and the height is worked
        // out once all are placed.
        const int atlasWidth = 512;
        var bitmaps = new List<(int X, int Y, int W, int H, byte[] Coverage)>();
        var fonts = new List<Font>();
        // The pen and row state is shared by all five fonts, so every font lands in the same
        // atlas; starting at 1 leaves a 1 px margin at the top and left.
        int penX = 1, penY = 1, rowHeight = 0;
        foreach (var (name, bold, size) in Fonts)
        {
            // The TrueType file is read from a fixed system path for each font; File.ReadAllBytes
            // throws if it is absent.
            var info = StbTrueType.CreateFont(File.ReadAllBytes(bold ? "/usr/share/fonts/truetype/dejavu/DejaVuSans-Bold.ttf"
                : "/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf"), 0);
            // Scale from font units to pixels such that ascent minus descent equals the requested
            // pixel height.
            float scale = StbTrueType.stbtt_ScaleForPixelHeight(info, size);
            int ascent, descent, lineGap;
            StbTrueType.stbtt_GetFontVMetrics(info, &ascent, &descent, &lineGap);
            // Distance of the baseline below the top of the line, in whole pixels.
            int baseline = (int)Math.Round(ascent * scale);
            var characters = new List<Character>();
            for (char c = ' '; c <= '~'; c++)
            {
                int advance, bearing, x0, y0, x1, y1;
                StbTrueType.stbtt_GetCodepointHMetrics(info, c, &advance, &bearing);
                // The bitmap box is relative to the baseline with y growing downwards, so y0 is
                // negative above it; OffsetY = baseline + y0 makes it an offset from the line top,
                // e.g. baseline 19 and y0 = -17 give 2.
                StbTrueType.stbtt_GetCodepointBitmapBox(info, c, scale, scale, &x0, &y0, &x1, &y1);
                // A blank character such as the space has an empty box; it still gets a 1x1 cell
                // so every character has a glyph, and its coverage stays 0, which is transparent.
                int w = Math.Max(x1 - x0, 1), h = Math.Max(y1 - y0, 1);
                var coverage = new byte[w * h];
                // Only non-empty boxes are rasterised, one coverage byte per pixel with a row
                // stride of w.
                if (x1 > x0 && y1 > y0)
                    fixed (byte* p = coverage)
                        StbTrueType.stbtt_MakeCodepointBitmap(info, p, w, h, w, scale, scale, c);
                // Wrap when the glyph plus its 1 px gap would pass the right edge: the new row
                // starts 1 px below the tallest glyph of the previous one.
                if (penX + w + 1 > atlasWidth)
                    (penX, penY, rowHeight) = (1, penY + rowHeight + 1, 0);
                bitmaps.Add((penX, penY, w, h, coverage));
                // Glyph names are the font name and the character code, e.g. "largeText-65" for
                // 'A'.
                string glyphName = name + "-" + (int)c;
                glyphs.Add(new(glyphName, "fontAtlas", penX, penY, w, h));
                // Advance is rounded to whole pixels; OffsetX is the box's left edge relative to
                // the pen.
                characters.Add(new(c, glyphName, (int)Math.Round(advance * scale), x0, baseline + y0));
                penX += w + 1;
                rowHeight = Math.Max(rowHeight, h);
            }
            // The line break reuses the font's space glyph, name + "-32".
            characters.Add(new('\n', name + "-32", 0, 0, 0)); // RenderSystem draws each line's break too: blank, no advance
            // LineAdvance includes the font's line gap and LineHeight does not; both are rounded
            // up to whole pixels.
            fonts.Add(new(name, (int)Math.Ceiling((ascent - descent + lineGap) * scale), (int)Math.Ceiling((ascent - descent) * scale), characters));
        }
        // Bottom of the last row plus a 1 px margin, rounded up to a multiple of 4: penY 200 and
        // rowHeight 30 give 231, then 232.
        int atlasHeight = (penY + rowHeight + 1 + 3) & ~3;
        var rgba = new byte[atlasWidth * atlasHeight * 4];
        foreach (var (x, y, w, h, coverage) in bitmaps)
            for (int j = 0; j < h; j++)
                for (int i = 0; i < w; i++)
                    Array.Fill(rgba, coverage[j * w + i], ((y + j) * atlasWidth + x + i) * 4, 4);
        // The one texture that every font glyph refers to by the name fontAtlas.
        textures.Add(("fontAtlas", atlasWidth, atlasHeight, rgba));
        return fonts;
    }
}
