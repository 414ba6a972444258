/*
 * Mutable integer width and height with value equality, used for client sizes, the viewport size
 * and the measured size of text.
 */
using System;
using Microsoft.Xna.Framework;

namespace GUISystem
{
    /// <summary>
    /// Stores size information.
    /// </summary>
    public struct Size : IEquatable<Size>
    {
        private int m_width;
        private int m_height;

        public Size(int width, int height)
        {
            m_width = width;
            m_height = height;
        }

        public int Width
        {
            get
            {
                return m_width;
            }
            set
            {
                m_width = value;
            }
        }

        public int Height
        {
            get
            {
                return m_height;
            }
            set
            {
                m_height = value;
            }
        }

        /// <summary>
        /// Both operators and both Equals overloads compare width and height together.
        /// Equals(object) returns false for null or any value that isn't a boxed Size.
        /// </summary>
        public static bool operator !=(Size a, Size b)
        {
            return (a.Height != b.Height ||
                    a.Width != b.Width);
        }

        public static bool operator ==(Size a, Size b)
        {
            return (a.Height == b.Height &&
                    a.Width == b.Width);
        }

        public static Size Zero
        {
            get
            {
                return new Size(0, 0);
            }
        }

        public override bool Equals(object obj)
        {
            if (!(obj is Size))
            {
                return false;
            }

            return this.Equals((Size)obj);
        }

        public bool Equals(Size other)
        {
            return (Height == other.Height &&
                    Width == other.Width);
        }

        /// <summary>
        /// XOR of the two dimensions: equal sizes always hash alike, but 3x5 and 5x3 both hash to
        /// 6, and every square hashes to 0.
        /// </summary>
        public override int GetHashCode()
        {
            return m_height ^ m_width;
        }
    }
}
