/*
 * Collects helpers shared across the game: a cached lookup that derives one image handle from
 * another by editing its name, random picks, rounding and clamping, number formatting including
 * Roman numerals and letter labels, lenient text parsing, colour edits and plane geometry with
 * lines and circles. Vector2d is a double-precision 2D point with value equality, used by the
 * geometry helpers. Two GUI controls sit alongside: ScrollingControl moves its children to scroll
 * and shows markers when children lie above or below it, and AutoSizedButton wraps a control or a
 * text label as a clickable button. The static Random and the image and subrenderable caches are
 * shared by every caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

using GUISystem;

namespace HedgeWizard
{
    /// <summary>
    /// A mutable key and data pair; the parameterless constructor leaves both at their type
    /// defaults.
    /// </summary>
    public class objPair<K, D>
    {
        public K key;
        public D data;

        public objPair()
        {
            key = default(K);
            data = default(D);
        }

        public objPair(K key, D data)
        {
            this.key = key;
            this.data = data;
        }

        public override string ToString()
        {
            return "K: '" + key + "', D: '" + data + "'";
        }
    }

    public static class g
    {
        public static int doubleClickTimeout = 250;
    }

    public class util
    {
        /// <summary>
        /// Builds the text for each ImageNameComponent, indexed by its numeric value; Empty maps to
        /// an empty string.
        /// </summary>
        static String[] GetImageNameComponentStrings()
        {
            String[] result = new String[5];
            result[(int)ImageNameComponent.River] = "river-";
            result[(int)ImageNameComponent.RiverDry] = "river-dry-";
            result[(int)ImageNameComponent.Fire] = "-fire";
            result[(int)ImageNameComponent.Disabled] = "-disabled";
            result[(int)ImageNameComponent.Empty] = "";
            return result;
        }

        /// <summary>
        /// Cache of derived images keyed by the packed key built in FindReplacementImage.
        /// </summary>
        static intDictionary<RenderableHandle> s_replacementImages = new intDictionary<RenderableHandle>();
        static string[] s_imageNameComponentToString = GetImageNameComponentStrings();

        public static RenderableHandle FindReplacementImage(RenderableHandle curImage, ImageNameComponent find, ImageNameComponent replace)
        {
            // The current handle sits in the low bits, the find component is shifted up 16 bits
            // and the replace component 24 bits, so each handle and pair of components gets its
            // own cache entry.
            int key = (int)curImage + ((int)find << 16) + ((int)replace << 24);
            RenderableHandle result = default(RenderableHandle);
            if (s_replacementImages.TryGetValue(key, out result)) {
                return result;
            }

            // Masking with 63 drops the flag bits, such as EndOfString, leaving the component's
            // index into the string table.
            string imageNameComponentToFindString = s_imageNameComponentToString[(int)find & 63];
            string imageNameComponentToReplaceString = s_imageNameComponentToString[(int)replace & 63];

            string curImageName = RenderSystem.GetRenderableName(curImage);

            string replacementImageName;
            if ((find & ImageNameComponent.EndOfString) != 0) {
                // EndOfString on its own appends the replacement text; combined with a component
                // it cuts the name at that component's first occurrence and appends the
                // replacement.
                if (find == ImageNameComponent.EndOfString) {
                    replacementImageName = curImageName + imageNameComponentToReplaceString;
                }
                else {
                    replacementImageName = curImageName.Substring(0, curImageName.IndexOf(imageNameComponentToFindString)) + imageNameComponentToReplaceString;
                }
            }
            else if (find == ImageNameComponent.SecondDashIndex){
                // Keeps the name up to, not including, its second dash and appends the
                // replacement.
                int firstDash = curImageName.IndexOf('-');
                int secondDash = curImageName.IndexOf('-', firstDash + 1);
                replacementImageName = curImageName.Substring(0, secondDash) + imageNameComponentToReplaceString;
            }
            else {
                // Every occurrence of the find text is replaced, for example "river-" with
                // "river-dry-".
                replacementImageName = curImageName.Replace(imageNameComponentToFindString, imageNameComponentToReplaceString);
            }
            
            // The derived handle is cached whatever RenderSystem returns, so a name is looked up
            // once per key.
            s_replacementImages[key] = result = RenderSystem.GetRenderableHandle(replacementImageName);
            return result;
        }

        /// <summary>
        /// The largest 32-bit signed integer, held as a double.
        /// </summary>
        public static double largeNumber = 2147483647;

        /// <summary>
        /// A line in slope-intercept form, y = m*x + b.
        /// </summary>
        public class MathLine
        {
            public double m;
            public double b;

            public MathLine(double m, double b)
            {
                this.m = m;
                this.b = b;
            }

            public MathLine(Vector2d start, Vector2d end)
            {
                // Example: from (0, 1) to (2, 5) gives m = 2 and b = 1; equal x values give an
                // infinite or NaN slope, since double division does not throw.
                this.m = (end.y - start.y) / (end.x - start.x);
                this.b = start.y - start.x * this.m;
            }

            public MathLine(Vector2 start, Vector2 end)
            {
                this.m = (end.Y - start.Y) / (end.X - start.X);
                this.b = start.Y - start.X * this.m;
            }

            public double getFromX(double x)
            {
                return this.m * x + this.b;
            }

            public double getFromY(double y)
            {
                // Inverts y = m*x + b; with m = 2 and b = 1, y = 7 gives x = 3.
                return (y - this.b) / this.m;
            }
        }


        /// <summary>
        /// A mutable boxed int, letting an optional position be passed as a reference or as null,
        /// as the cloud animation calls do.
        /// </summary>
        public class Integer
        {
            public int value;
            public Integer(int value)
            {
                this.value = value;
            }
        }


        public static int db_memory = 100;
        /// <summary>
        /// Averages the first db_memory entries, 100 by default, so the array needs at least that
        /// many.
        /// </summary>
        public static double getAverageCount(int[] array)
        {
            double avg = 0;
            for (int i = 0; i < util.db_memory; i++)
            {
                avg += array[i];
            }
            return avg / util.db_memory;
        }

        public static double getMaxCount(int[] array)
        {
            // Starts from 0, so an all-negative array reports 0.
            double max = 0;
            for (int i = 0; i < util.db_memory; i++)
            {
                if (array[i] > max)
                {
                    max = array[i];
                }
            }
            return max;
        }

        public static double abs(double val)
        {
            return Math.Abs(val);
        }

        public static Random rand = new Random();
        public static char randomLetter(bool upper)
        {
            if (upper)
            {
                // Uniform over the 26 letters of the chosen case.
                return Convert.ToChar(((int)'A') + rand.Next(26));
            }
            else
            {
                return Convert.ToChar(((int)'a') + rand.Next(26));
            }
        }
        
        public static char randomDigit()
        {
            return Convert.ToChar(((int)'0') + rand.Next(10));
        }

        public static bool flipDice(double chanceOfTrue)
        {
            // Example: a chance of 0.25 is true when a draw from 0 to 9,999,999 falls below
            // 2,500,000; 1 or more is always true and 0 or less never.
            return rand.Next(10000000) < (chanceOfTrue * 10000000);
        }

        public static double randomPercent()
        {
            // One of 0.000, 0.001 up to 0.999; 1.0 is never returned.
            return rand.Next(1000) / 1000.0;
        }

        public static int ceiling(double val)
        {
            // Example: 2.3 truncates to 2, which is below 2.3, so 3; -2.3 truncates to -2, which
            // is not below it, so -2 stays.
            int result = trunc(val);
            if (result < val)
            {
                return result + 1;
            }
            return result;
        }

        public static int round(double val)
        {
            // Math.Round rounds halves to the even neighbour by default, so 2.5 gives 2 and 3.5
            // gives 4.
            return trunc(Math.Round(val));
        }

        public static int sign(double val)
        {
            // Zero counts as positive and gives 1.
            if (val < 0)
            {
                return -1;
            }
            return 1;
        }

        public static int ifGreaterThan(int val, int compareTo)
        {
            // Returns the larger of the two values.
            if (val > compareTo)
            {
                return val;
            }
            return compareTo;
        }

        public static int ifLessThan(int val, int compareTo)
        {
            // Returns the smaller of the two values.
            if (val < compareTo)
            {
                return val;
            }
            return compareTo;
        }

        public static int round(float val)
        {
            return trunc(Math.Round(val));
        }

        public static int trunc(double val)
        {
            return (int)val;
        }

        public static int trunc(float val)
        {
            return (int)val;
        }
        public static bool glyphExists(string name)
        {
            return GUISystem.RenderSystem.RenderableExists(name);
        }

        /// <summary>
        /// Probes name-0, name-1 and so on until one is missing and caches the list; a missing
        /// name-0 stores null in slot 0 and probing goes on, so "tree" with only tree-1 and tree-2
        /// gives [null, tree-1, tree-2], and none at all gives [null].
        /// </summary>
        private static void populateSubrenderableList(string name)
        {
            List<string> list = new List<string>();
            int i = 0;
            while (true)
            {
                string cur = name + "-" + Convert.ToString(i);
                if (glyphExists(cur))
                {
                    list.Add(cur);
                    i++;
                }
                else
                {
                    if(i == 0)
                    {
                        list.Add(null);
                        i++;
                    } else {
                        break;
                    } 
                }
            }
            s_subRenderableLists[name] = list;
        }

        static Dictionary<string, List<string>> s_subRenderableLists = new Dictionary<string, List<string>>();
        /// <summary>
        /// Can return null when the list holds the null placeholder.
        /// </summary>
        public static string getRandomSubrenderable(string name)
        {
            if (!s_subRenderableLists.ContainsKey(name))
            {
                populateSubrenderableList(name);
            }
            List<string> list = s_subRenderableLists[name];
            return list[rand.Next(list.Count)];
        }

        /// <summary>
        /// Indexes the cached list directly; n past its end throws.
        /// </summary>
        public static string getSubrenderable(string name, int n)
        {
            if (!s_subRenderableLists.ContainsKey(name))
            {
                populateSubrenderableList(name);
            }
            List<string> list = s_subRenderableLists[name];
            return list[n];
        }

        public static Color invert(Color color)
        {
            // Inverts each colour channel and keeps alpha.
            return new Color(255 - color.R, 255 - color.G, 255 - color.B, color.A);
        }

        public static List<Vector2d> getLineCircleIsect(Vector2d linePos1,
                                                        Vector2d linePos2,
                                                        Vector2d circleCenter,
                                                        double radius)
        {
            List<Vector2d> isects = new List<Vector2d>();

            // Moving the circle to the origin lets the intersection formula work with the centre
            // at zero; results are shifted back by adding the centre.
            Vector2d shiftedPos1 = linePos1 - circleCenter;
            Vector2d shiftedPos2 = linePos2 - circleCenter;

            // Algorithm sourced from http://mathworld.wolfram.com/Circle-LineIntersection.html
            double dx = shiftedPos2.x - shiftedPos1.x;
            double dy = shiftedPos2.y - shiftedPos1.y;
            double dr = Math.Sqrt(dx * dx + dy * dy);
            double D = shiftedPos1.x * shiftedPos2.y - shiftedPos2.x * shiftedPos1.y;
            // The discriminant decides the count: negative means no intersection, zero a tangent
            // point, positive two points on the infinite line through both positions.
            double disc = (radius * radius) * (dr * dr) - (D * D);
            if (disc < 0) return isects;

            Vector2d vect = new Vector2d();
            vect.x = (D * dy + sign(dy) * dx * Math.Sqrt(disc)) / (dr * dr);
            vect.y = (-1 * D * dx + abs(dy) * Math.Sqrt(disc)) / (dr * dr);
            // Adding the centre creates a new Vector2d, so reusing vect for the second point does
            // not change the first.
            isects.Add(vect + circleCenter);

            if (disc == 0) return isects;

            vect.x = (D * dy - sign(dy) * dx * Math.Sqrt(disc)) / (dr * dr);
            vect.y = (-1 * D * dx - abs(dy) * Math.Sqrt(disc)) / (dr * dr);
            isects.Add(vect + circleCenter);

            return isects;
        }

        public static List<Vector2d> getLineCircleIsectBounded(Vector2d linePos1,
                                                               Vector2d linePos2,
                                                               Vector2d circleCenter,
                                                               double radius)
        {
            // Keeps only intersections inside the bounding box of the two positions; since the
            // points already lie on the line, this keeps those on the segment between them.
            List<Vector2d> basicIsects = getLineCircleIsect(linePos1, linePos2, circleCenter, radius);
            List<Vector2d> verifiedIsects = new List<Vector2d>();
            Vector2d minVals = new Vector2d();
            Vector2d maxVals = new Vector2d();

            if (linePos1.x < linePos2.x)
            {
                minVals.x = linePos1.x;
                maxVals.x = linePos2.x;
            }
            else
            {
                minVals.x = linePos2.x;
                maxVals.x = linePos1.x;
            }

            if (linePos1.y < linePos2.y)
            {
                minVals.y = linePos1.y;
                maxVals.y = linePos2.y;
            }
            else
            {
                minVals.y = linePos2.y;
                maxVals.y = linePos1.y;
            }

            foreach (Vector2d p in basicIsects)
            {
                if (p.x >= minVals.x && p.x <= maxVals.x &&
                    p.y >= minVals.y && p.y <= maxVals.y)
                {
                    // else discard the isection
                    verifiedIsects.Add(p);
                }
            }

            return verifiedIsects;
        }

        public static String fDbl(double val)
        {
            return String.Format("{0:0.0}", val);
        }
        /// <summary>
        /// sigDig zeros follow the point, so 3 gives "{0:0.000}" and 3.14159 prints as 3.142.
        /// </summary>
        public static String fDbl(double val, int sigDig)
        {
            String format = "{0:0.";
            for(int i = 0; i < sigDig; i++) {
                format += "0";
            }
            format += "}";
            return String.Format(format, val);
        }
        public static String fInt(double val)
        {
            return String.Format("{0:0}", val);
        }

        /// <summary>
        /// Below 100 shows one decimal place, such as 42.4; from 100 up shows a whole number.
        /// </summary>
        public static String fMagic(double val)
        {
            if (val < 100)
            {
                return fDbl(val);
            }
            return fInt(val);
        }

        /// <summary>
        /// Spreadsheet-style labels: 0 is A, 25 is Z, 26 is AA, 27 is AB and 52 is BA; only two
        /// letters are produced.
        /// </summary>
        public static String convertToChar(int i)
        {
            String result = "";
            if (i >= 26)
            {
                result += Convert.ToChar(((int)'A') + i / 26 - 1);
            }
            result += Convert.ToChar(((int)'A') + i % 26);
            return result;
        }

        static void decroMagic(ref int num, ref String str, int toSub, String toAdd)
        {
            num -= toSub;
            str += toAdd;
        }
        
        /// <summary>
        /// Roman numeral values in descending order, paired by index with their letters in rnl.
        /// </summary>
        static int[] rnn = new int[] {1000, 500, 100, 50, 10, 5, 1};
        static String[] rnl = new String[] {"M", "D", "C", "L", "X", "V", "I"};
        /// <summary>
        /// Returns the largest numeral value not above num.
        /// </summary>
        static int rn_getLowVal(int num)
        {
            for (int i = 0; i < rnn.Length; i++)
            {
                if(num >=rnn[i]) return rnn[i];
            }
            throw new Exception("Shouldn't get here");
        }
        /// <summary>
        /// Returns the power of ten that may be subtracted before the next larger numeral: 994
        /// gives 100, 94 gives 10, and anything below 5 gives 1.
        /// </summary>
        static int rn_getLowLowVal(int num)
        {
            if (num < rnn[rnn.Length - 2]) return 1;

            for (int i = 0; i < rnn.Length; i++)
            {
                if (num >= rnn[i]) return rnn[i + i % 2]; // the power of ten below the next larger numeral
            }
            throw new Exception("Shouldn't get here");
        }
        /// <summary>
        /// Returns the numeral just above num's largest numeral, or -1 at 1000 or more where none
        /// exists.
        /// </summary>
        static int rn_getUpVal(int num)
        {
            if (num >= rnn[0]) return -1;

            for (int i = 1; i < rnn.Length; i++)
            {
                if (num >= rnn[i]) return rnn[i-1];
            }
            throw new Exception("Shouldn't get here");
        }
        static String rn_numToChar(int num)
        {
            for (int i = 0; i < rnn.Length; i++)
            {
                if (rnn[i] == num) return rnl[i];
            }
            throw new Exception("Shouldn't get here");
        }
        /// <summary>
        /// Each pass either writes a subtractive pair when the value is within low of the next
        /// numeral, or writes the largest numeral; 1994 gives M, then CM for 900, XC for 90 and IV
        /// for 4, so MCMXCIV. Values below 1 reach the throw in rn_getLowVal.
        /// </summary>
        public static String romanNumeral(int val)
        {
            int localVal = val;
            String result = "";

            do
            {
                int low = rn_getLowLowVal(localVal);
                int baseVal = rn_getLowVal(localVal);
                int up = rn_getUpVal(localVal);

                if (up != -1 && up - localVal <= low)
                {
                    localVal -= (up - low);
                    result += rn_numToChar(low) + rn_numToChar(up);
                }
                else
                {
                    localVal -= baseVal;
                    
                    result += rn_numToChar(baseVal);
                }
            }
            while (localVal != 0);

            return result;
        }

        public static void assert(bool condition, String statement)
        {
        }

        //This masks exceptions and returns an invalid value
        public static int easyConvToInt(String value)
        {
            int result = -1;
            try
            {
                // Convert.ToInt32 returns 0 for a null string and throws on text that is not a
                // number or is out of range, which returns -1 here.
                result = Convert.ToInt32(value);
            }
            catch (Exception e)
            {
                int i = e.Message.Length; // Make this work in debug mode
                return -1;
            }
            return result;
        }

        public static double easyConvToDbl(String value)
        {
            double result = -1;
            try
            {
                result = Convert.ToDouble(value);
            }
            catch (Exception e)
            {
                int i = e.Message.Length; // Make this work in debug mode
                return -1;
            }
            return result;
        }

        public static bool easyConvToBool(String value)
        {
            // Matching ignores case, so "Yes" and "TRUE" are true; any other text gives false and
            // a null value throws on ToLower.
            value = value.ToLower();
            if (value == "yes" || value == "true")
            {
                return true;
            }
            if (value == "no" || value == "false")
            {
                return false;
            }
            assert(false, "Invalid boolean value");
            return false;
        }

        public static double snap(double val)
        {
            // Clamps to 0..1, so 1.7 gives 1 and -0.2 gives 0.
            return snapToRange(val, 0, 1);
        }

        public static double snapToRange(double value, double lower, double upper)
        {
            if (value < lower)
            {
                return lower;
            }
            else if (value > upper)
            {
                return upper;
            }
            else if (double.IsNaN(value))
            {
                return 0;
            }
            else
            {
                return value;
            }
        }

        public static Color SetColorAlpha(Color color, int alpha)
        {
            // Alpha is cast to byte, so values are meant to lie between 0 and 255.
            return new Color(color.R, color.G, color.B, (byte)alpha);
        }
        public static Color SetColorAlpha(Color color, float alpha)
        {
            // The float overload takes alpha on the 0..1 scale used by Vector4.
            var vec = color.ToVector4();
            vec.W = alpha;
            return new Color(vec);
        }
        public static double getDistance(Vector2 a, Vector2 b)
        {
            return Math.Sqrt(Math.Pow(a.X - b.X, 2) + Math.Pow(a.Y - b.Y, 2));
        }
    }

    /// <summary>
    /// A reference type with value equality; every operator returns a new instance and leaves its
    /// operands unchanged.
    /// </summary>
    public class Vector2d
    {
        public double x, y;

        public override string ToString()
        {
            return "V2: {" + util.fDbl(x) + ", " + util.fDbl(y) + "}";
        }

        public Vector2d(double x, double y)
        {
            this.set(x, y);
        }

        public Vector2d()
        {
            this.set(0, 0);
        }

        public Vector2d(Vector2d copy)
        {
            x = copy.x;
            y = copy.y;
        }

        public static Vector2d operator +(Vector2d a, Vector2d b)
        {
            return new Vector2d(a.x + b.x, a.y + b.y);
        }

        public static Vector2d operator +(Vector2d a, double b)
        {
            return new Vector2d(a.x + b, a.y + b);
        }

        public static Vector2d operator -(Vector2d a, Vector2d b)
        {
            return new Vector2d(a.x - b.x, a.y - b.y);
        }

        public static Vector2d operator *(Vector2d a, double b)
        {
            return new Vector2d(b * a.x, b * a.y);
        }
        public static Vector2d operator *(double b, Vector2d a)
        {
            return a * b;
        }
        public static Vector2d operator /(Vector2d a, double b)
        {
            return new Vector2d(a.x / b, a.y / b);
        }

        public void set(double x, double y)
        {
            this.x = x;
            this.y = y;
        }
        public static bool operator ==(Vector2d a, Vector2d b)
        {
            // Null-aware: two nulls are equal and one null is not equal to anything else.
            if (((object)a) == null && ((object)b) == null)
            {
                return true;
            }
            if (((object)a) == null || ((object)b) == null)
            {
                return false;
            }
            return a.x == b.x && a.y == b.y;
        }

        public static bool operator !=(Vector2d a, Vector2d b)
        {
            if (((object)a) == null && ((object)b) == null)
            {
                return false;
            }
            if (((object)a) == null || ((object)b) == null)
            {
                return true;
            }
            return !(a.x == b.x && a.y == b.y);
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }
            return ((Vector2d)obj).x == x && ((Vector2d)obj).y == y;
        }

        public override int GetHashCode()
        {
            // Built from the same two fields Equals compares, so equal vectors hash alike.
            return x.GetHashCode() ^ (y.GetHashCode() * 397);
        }

        public double length()
        {
            return Math.Sqrt(x * x + y * y);
        }

        public Vector2d getUnit() {
            return new Vector2d(x / length(), y / length());
        }

        public static double getDistance(Vector2d a, Vector2d b)
        {
            return Math.Sqrt(Math.Pow(a.x - b.x, 2) + Math.Pow(a.y - b.y, 2));
        }
    }

    /// <summary>
    /// Scrolls by shifting its children's locations, and shows bottomMore and topMore images when a
    /// child lies past the bottom or above the top.
    /// </summary>
    public class ScrollingControl : Control
    {
        /// <summary>
        /// Children with this set true keep their location during scrolling and are left out of the
        /// overflow check; both marker images carry it.
        /// </summary>
        public static ControlProperty sc_positionAbsolute = ControlProperties.RegisterProperty("sc_positionAbsolute");

        public ScrollingControl()
        {

        }

        // Scrolling is done by moving everything by the same amount.
        public Point scrollPosition;

        // Set whenever at least one item goes off the bottom or top.
        // scroll marker control will be created/destroyed appropriately.
        ImageControl bottomMoreInd;
        ImageControl topMoreInd;

        /// <summary>
        /// x and y are the scroll amounts: scrollPosition grows by them while every movable child
        /// shifts the opposite way, so scrolling down 20 moves children up 20 pixels.
        /// </summary>
        public void scroll(int x, int y)
        {
            bool topOverflow = false;
            bool bottomOverflow = false;

            scrollPosition.X += x;
            scrollPosition.Y += y;

            foreach (Control c in ChildControls)
            {
                if (!c.HasProperty(sc_positionAbsolute) || !c.GetProperty<bool>(sc_positionAbsolute))
                {
                    c.Location = new Point(c.Location.X - x, c.Location.Y - y);

                    // Only vertical overflow is tracked; children past the side edges show no
                    // marker.
                    if (c.Location.Y + c.Height > Height)
                    {
                        bottomOverflow = true;
                    }
                    if (c.Location.Y < 0)
                    {
                        topOverflow = true;
                    }
                }
            }

            if (bottomOverflow)
            {
                if(bottomMoreInd == null) {
                    bottomMoreInd = new ImageControl("bottomMore");
                    bottomMoreInd.Parent = this;
                    bottomMoreInd.SetProperty(sc_positionAbsolute, true);
                    // Created once and centered along the bottom edge; afterwards it is only
                    // reattached and brought to the front.
                    bottomMoreInd.Location = new Point(util.round((Width - bottomMoreInd.Width) / 2), Height - bottomMoreInd.Height);
                }

                bottomMoreInd.Parent = this;
                bottomMoreInd.BringToFront();
            }
            else
            {
                if (bottomMoreInd != null) {
                    bottomMoreInd.Parent = null;
                }
            }

            if (topOverflow)
            {
                if (topMoreInd == null)
                {
                    topMoreInd = new ImageControl("topMore");
                    topMoreInd.Parent = this;
                    topMoreInd.SetProperty(sc_positionAbsolute, true);
                    topMoreInd.Location = new Point(util.round((Width - topMoreInd.Width) / 2), 0);
                }

                topMoreInd.Parent = this;
                topMoreInd.BringToFront();
            }
            else
            {
                if (topMoreInd != null)
                {
                    topMoreInd.Parent = null;
                }
            }
        }

        public Point getAbsoluteChildPosition(Control child)
        {
            // Turns a scrolled location back into an unscrolled one by adding the accumulated
            // scroll.
            return new Point(child.Location.X + scrollPosition.X, child.Location.Y + scrollPosition.Y);
        }
        public void setChildPositionFromAbsolutePosition(Control child, Point absolutePosition)
        {
            child.Location = new Point(absolutePosition.X - scrollPosition.X, absolutePosition.Y - scrollPosition.Y);
        }
        public void ensureChildInView(Control child, int padding)
        {
            // Example: width 400, padding 10 and a child at x 390 with width 50 has its right edge
            // at 440, past 390, so x scrolls by 50 and the child ends at 340 with its edge on 390;
            // a child already in view causes a zero scroll.
            Point neededScroll = new Point(0, 0);
            if (child.Location.X < padding)
            {
                neededScroll.X = child.Location.X - padding;
            }
            else if (child.Location.X + child.Width > Width - padding)
            {
                neededScroll.X = child.Location.X + child.Width - (Width - padding);
            }

            if (child.Location.Y < padding)
            {
                neededScroll.Y = child.Location.Y - padding;
            }
            else if (child.Location.Y + child.Height > Height - padding)
            {
                neededScroll.Y = child.Location.Y + child.Height - (Height - padding);
            }

            scroll(neededScroll.X, neededScroll.Y);
        }
    }

    public class AutoSizedButton : ButtonControl
    {
        public String text;

        /// <summary>
        /// The label ignores the mouse so clicks on the text reach the button underneath.
        /// </summary>
        public void CreateFromText(String text, BitmapFont font, Color color, Action<Control> onClick)
        {
            LabelControl label = new LabelControl();
            label.Parent = this;
            label.Font = font;
            label.StandardColor = color;
            label.Text = text;
            label.MouseTransparent = true;
            Create(label, onClick);
        }

        public void Create(Control contents, Action<Control> onClick)
        {
            MouseTransparent = false;

            // The contents go in a single cell centered both ways in a TableLM on this button, and
            // onClick is added to Click, so each call adds another handler.
            TableLM sizeBox = new TableLM(this, 0, 0);
            sizeBox.addChild(new TableLM.CellRecord(contents, 0, 0, TableLM.Alignment.Center, TableLM.Alignment.Center));

            this.Click += onClick;
        }
    }
}
