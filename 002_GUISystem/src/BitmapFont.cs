/*
 * Holds the metrics of a bitmap font: for each character an advance width, a render handle for its
 * glyph image and a drawing offset, plus advances for specific ordered character pairs.
 * AddCharacter writes one entry into each of three maps keyed by the same char, and AddKerningPair
 * fills the pair table. DistanceBetweenChars, GetGlyphOfChar and GlyphOffset look the character up
 * and otherwise use the entry of DefaultCharacter, so that fallback only works once
 * DefaultCharacter has itself been added.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace GUISystem
{
	//contains information about a font.
    public class BitmapFont
    {
        private readonly string fontName;
        private readonly char defaultCharacter;
        private readonly int lineAdvance;
        private readonly int lineHeight;

        //maps chars->widths
        private readonly CharDictionary<int> charWidths = new CharDictionary<int>();

        //kerning pairs
        private readonly Dictionary<TwoChar, int> kerningPairs = new Dictionary<TwoChar, int>();

        //char->glyph handle
        private readonly CharDictionary<RenderableHandle> glyphHandles = new CharDictionary<RenderableHandle>();

        //font glyph offsets
        private readonly CharDictionary<Point> glyphOffsets = new CharDictionary<Point>();

        /// <summary>
        /// The font starts with no characters; glyphs and widths arrive later through AddCharacter.
        /// </summary>
        public BitmapFont(string name, int lineAdvance, int lineHeight, char defaultCharacter)
        {
            this.fontName = name;
            this.lineAdvance = lineAdvance;
            this.lineHeight = lineHeight;
            this.defaultCharacter = defaultCharacter;
        }

        /// <summary>
        /// A null glyph name or a second add of the same character throws. Only charWidths is
        /// checked for duplicates, which is enough because all three maps receive each character
        /// together.
        /// </summary>
        public void AddCharacter(char charToAdd, int width, string glyphName, Point glyphOffset)
        {
            if (glyphName == null) throw new ArgumentNullException("glyphName");
            if (charWidths.ContainsKey(charToAdd)) throw new ArgumentException("charToAdd");

            charWidths.Add(charToAdd, width);
            // The glyph name is turned into a handle here, at add time, not on each lookup.
            glyphHandles.Add(charToAdd, RenderSystem.GetRenderableHandle(glyphName));
            glyphOffsets.Add(charToAdd, glyphOffset);  
        }

        /// <summary>
        /// Pairs are ordered: ('A','V') and ('V','A') are different keys because TwoChar.Equals
        /// compares the two fields in order, so adding one does not block the other.
        /// </summary>
        public void AddKerningPair(char charLeft, char charRight, int offset)
        {
            if (kerningPairs.ContainsKey(new TwoChar(charLeft, charRight))) throw new ArgumentException("kerning pair already specified");

            kerningPairs.Add(new TwoChar(charLeft, charRight), offset);
        }

        public string Name
        {
            get { return fontName; }
        }

        //default character font should display
        public char DefaultCharacter
        {
            get { return defaultCharacter; }
        }

        public int LineAdvance
        {
            get { return lineAdvance; }
        }

        public int LineHeight
        {
            get { return lineHeight; }
        }

        /// <summary>
        /// A kerning value replaces the width; it is not added to it. With pair ('A','V') = 10 and
        /// width('A') = 14, the result is 10 for "AV" and 14 for "AB"; an unknown first character
        /// gets the width of DefaultCharacter.
        /// </summary>
        public int DistanceBetweenChars(char a, char b)
        {
            //if there is a kerning pair use that distance
            if (kerningPairs.ContainsKey(new TwoChar(a, b)))
                return kerningPairs[new TwoChar(a, b)];

            //otherwise use the distance specified for 'a'
            if (charWidths.ContainsKey(a))
                return charWidths[a];

            //otherwise use the default character's distance
            return charWidths[DefaultCharacter];
        }

        public RenderableHandle GetGlyphOfChar(char a)
        {
            if (glyphHandles.ContainsKey(a))
                return glyphHandles[a];

            return glyphHandles[DefaultCharacter];
        }

        public Point GlyphOffset(char a)
        {
            if (glyphOffsets.ContainsKey(a))
                return glyphOffsets[a];

            return glyphOffsets[DefaultCharacter];
        }

        /// <summary>
        /// Key type for kerningPairs; Equals and GetHashCode are overridden so the dictionary
        /// matches keys by their two characters.
        /// </summary>
        private struct TwoChar
        {
            public char a;
            public char b;

            public TwoChar(char inA, char inB)
            {
                a = inA;
                b = inB;
            }

            public override bool Equals(object obj)
            {
                if (obj is TwoChar)
                {
                    TwoChar two = (TwoChar)obj;
                    return (two.a == a && two.b == b);
                }

                return false;
            }

            public override int GetHashCode()
            {
                // Summing the codes gives ('A','V') and ('V','A') the same hash, 65 + 86 = 151;
                // Equals still tells them apart.
                return (int)a + (int)b;
            }
        }
    }
}
