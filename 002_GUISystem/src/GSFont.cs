/*
 * Defines the data of a bitmap font and the content readers that rebuild it at load time. A glyph
 * names a texture region and a shading colour, a character entry gives a glyph name with width and
 * offsets, and a kerning pair gives an adjusted width for two characters. A font ties these
 * together with a default character, line metrics and lists of characters and kerning pairs. Each
 * reader reads fields in a fixed order that must match the order in which they were written.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;

namespace GUISystem
{
	public class GSIndividualGlyph
	{
		public string Name;
		public string TextureName;
		public Rectangle SourceRect;
		public Color ShadingColor;
	}

	public class GSIndividualGlyphReader : ContentTypeReader<GSIndividualGlyph>
	{
		/// <summary>
		/// The existingInstance argument is ignored; every call builds and returns a new object.
		/// </summary>
		protected override GSIndividualGlyph Read( ContentReader input, GSIndividualGlyph existingInstance ) {
			GSIndividualGlyph newObj = new GSIndividualGlyph();
			newObj.Name = input.ReadString();
			newObj.TextureName = input.ReadString();
			// Rectangle and Color go through ReadObject, so they are read by whichever reader is
			// registered for those types, not as raw fields.
			newObj.SourceRect = input.ReadObject<Rectangle>();
			newObj.ShadingColor = input.ReadObject<Color>();
			return newObj;
		}
	}

	public class GSCharacterInfo
	{
		public char Character;
		public string GlyphName;
		public int Width;
		public int OffsetX;
		public int OffsetY;
	}

	public class GSCharacterInfoReader : ContentTypeReader<GSCharacterInfo>
	{
		protected override GSCharacterInfo Read( ContentReader input, GSCharacterInfo existingInstance ) {
			GSCharacterInfo newObj = new GSCharacterInfo();
			// Character is read as a single char, followed by the glyph name and three 32-bit
			// integers in this exact order.
			newObj.Character = input.ReadChar();
			newObj.GlyphName = input.ReadString();
			newObj.Width = input.ReadInt32();
			newObj.OffsetX = input.ReadInt32();
			newObj.OffsetY = input.ReadInt32();
			return newObj;
		}
	}

	public class GSKerningPair
	{
		public char CharA;
		public char CharB;
		public int KernedWidth;
	}

	public class GSKerningPairReader : ContentTypeReader<GSKerningPair>
	{
		protected override GSKerningPair Read( ContentReader input, GSKerningPair existingInstance ) {
			GSKerningPair newObj = new GSKerningPair();
			newObj.CharA = input.ReadChar();
			newObj.CharB = input.ReadChar();
			newObj.KernedWidth = input.ReadInt32();
			return newObj;
		}
	}

	public class GSFont
	{
		public string Name;
		public char DefaultCharacter;
		public int LineAdvance;
		public int LineHeight;

		public List<GSCharacterInfo> Characters;
		public List<GSKerningPair> KerningPairs;
	}

	public class GSFontReader : ContentTypeReader<GSFont>
	{
		protected override GSFont Read( ContentReader input, GSFont existingInstance ) {
			GSFont newObj = new GSFont();
			newObj.Name = input.ReadString();
			newObj.DefaultCharacter = input.ReadChar();
			newObj.LineAdvance = input.ReadInt32();
			newObj.LineHeight = input.ReadInt32();
			// Both lists are read with ReadObject, so each element is decoded by the reader
			// registered for its element type, such as the character and kerning readers above.
			newObj.Characters = input.ReadObject<List<GSCharacterInfo>>();
			newObj.KerningPairs = input.ReadObject<List<GSKerningPair>>();
			return newObj;
		}
	}
}
