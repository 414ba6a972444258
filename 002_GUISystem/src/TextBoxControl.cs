/*
 * Editable text box. A left click takes focus, a key press with a character inserts it at the
 * caret, Left and Right move the caret, and Back and Delete remove a character. The visual list
 * draws the text wrapped to the control's bounds, plus a "|" caret while the caret is visible.
 * caretLocation is an index into Text, and its screen point comes from the per-character
 * measurements that DrawAndMeasureStringInBox writes into s_caretLocator.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;


namespace GUISystem
{
    public class TextBoxControl : Control
    {
        /// <summary>
        /// Always reports false, and the setter ignores assignments.
        /// </summary>
        public override bool MouseTransparent
        {
            get
            {
                return false;
            }

            set
            {
            }
        }

        /// <summary>
        /// Static, so it is shared by every text box. It holds this box's points only from the
        /// measuring call in UpdateVisualList until the caret is drawn.
        /// </summary>
        static List<Point> s_caretLocator = new List<Point>();
        /// <summary>
        /// Ranges from 0 to Text.Length; Text.Length means the caret is after the last character.
        /// </summary>
        int caretLocation = 0;

        protected override void OnMouseLDown(MouseEvent me)
        {
            base.OnMouseLDown(me);
            GUI.SetFocus(FocusStream.All, this);
        }

        protected override void OnMouseRDown(MouseEvent me)
        {
            base.OnMouseRDown(me);
        }

        protected internal override void OnCaretVisibleChange()
        {
            Invalidate();
            base.OnCaretVisibleChange();
        }

        protected internal override void OnKeyPress(KeyPressEvent kpe)
        {
            if (kpe.CharPressed != 0)
            {
                // Insertion happens at the caret, and the caret then moves past the new character.
                Text = Text.Insert(caretLocation, new string(kpe.CharPressed, 1));
                caretLocation++;
            }
            else
            {
                if (kpe.Key == GuiKeys.Left)
                {
                    if (caretLocation > 0)
                        caretLocation--;

                    Invalidate();
                }
                else if (kpe.Key == GuiKeys.Right)
                {
                    if (caretLocation < Text.Length)
                        caretLocation++;

                    Invalidate();
                }
                else if (kpe.Key == GuiKeys.Back)
                {
                    if (caretLocation > 0)
                    {
                        // Removes the character before the caret, so the caret moves back one.
                        Text = Text.Remove(caretLocation - 1, 1);
                        caretLocation--;
                    }
                }
                else if (kpe.Key == GuiKeys.Delete)
                {
                    if (caretLocation < Text.Length)
                        Text = Text.Remove(caretLocation, 1);
                }
            }

            base.OnKeyPress(kpe);
        }

        protected override void UpdateVisualList(List<RenderItem> visualList)
        {
            base.UpdateVisualList(visualList);

            if (Font == null)
                throw new NotSupportedException("Font not set");

            RenderSystem.DrawAndMeasureStringInBox(visualList, s_caretLocator,
                Font, Text, new Rectangle(0, 0, Bounds.Width, Bounds.Height), ForegroundColor);

            // The measurement list always has Text.Length + 1 entries, so every caret index from 0
            // to Text.Length has a point.
            if (GUI.GetCaretVisible(this))
                RenderSystem.DrawString(visualList, Font, "|", s_caretLocator[caretLocation], ForegroundColor);
        }
    }
}
