/*
 * Converts a CSS color string into a seven-character upper-case hex color, or null when it cannot.
 * Input is lower-cased first, so the name table keys and the hex digit set need only lower-case
 * forms. Strings starting with '#' are checked digit by digit and expanded from three to six
 * digits when needed. Anything else is looked up in a static name-to-hex table, which the static
 * constructor builds once and the class only reads afterwards. The result is upper-cased at the
 * end whichever path produced it.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Service.Infrastructure
{
    /// <summary>
    /// Parses a CSS color, and converts it to an HTML color.
    /// </summary>
    /// <remarks>
    /// CSS3 supports the HTML4 named color set, as well as the extended set 
    /// supported by many browsers. The parser therefore supports also the extended
    /// set.
    /// 
    /// http://www.w3.org/TR/css3-color/#svg-color
    /// </remarks>
    public class CssColorParser
    {
        /// <summary>
        /// Table from color name to hex. All keys are lower case because FromString lower-cases
        /// input before the lookup.
        /// </summary>
        private static Dictionary<string, string> colorMap;

        /// <summary>
        /// Runs once, before the class is first used. Dictionary.Add throws on a repeated key, so
        /// each name may be added only once, even where two names share a value.
        /// </summary>
        static CssColorParser()
        {
            // Build the dictionary of named colors.
            colorMap = new Dictionary<string, string>();
            // Values are written in upper-case hex. FromString upper-cases every result anyway, so
            // an entry added in lower case would still come out upper case.
            colorMap.Add("aliceblue", "#F0F8FF");
            colorMap.Add("antiquewhite", "#FAEBD7");
            colorMap.Add("aqua", "#00FFFF");
            colorMap.Add("aquamarine", "#7FFFD4");
            colorMap.Add("azure", "#F0FFFF");
            colorMap.Add("beige", "#F5F5DC");
            colorMap.Add("bisque", "#FFE4C4");
            colorMap.Add("black", "#000000");
            colorMap.Add("blanchedalmond", "#FFEBCD");
            colorMap.Add("blue", "#0000FF");
            colorMap.Add("blueviolet", "#8A2BE2");
            colorMap.Add("brown", "#A52A2A");
            colorMap.Add("burlywood", "#DEB887");
            colorMap.Add("cadetblue", "#5F9EA0");
            colorMap.Add("chartreuse", "#7FFF00");
            colorMap.Add("chocolate", "#D2691E");
            colorMap.Add("coral", "#FF7F50");
            colorMap.Add("cornflowerblue", "#6495ED");
            colorMap.Add("cornsilk", "#FFF8DC");
            colorMap.Add("crimson", "#DC143C");
            // "cyan" and "aqua" map to the same value, as do "magenta" and "fuchsia". Both names
            // of each pair are separate keys, so either spelling resolves.
            colorMap.Add("cyan", "#00FFFF");
            colorMap.Add("darkblue", "#00008B");
            colorMap.Add("darkcyan", "#008B8B");
            colorMap.Add("darkgoldenrod", "#B8860B");
            colorMap.Add("darkgray", "#A9A9A9");
            colorMap.Add("darkgreen", "#006400");
            // Gray shades appear under both the "gray" and "grey" spellings, each as its own key
            // with an identical value.
            colorMap.Add("darkgrey", "#A9A9A9");
            colorMap.Add("darkkhaki", "#BDB76B");
            colorMap.Add("darkmagenta", "#8B008B");
            colorMap.Add("darkolivegreen", "#556B2F");
            colorMap.Add("darkorange", "#FF8C00");
            colorMap.Add("darkorchid", "#9932CC");
            colorMap.Add("darkred", "#8B0000");
            colorMap.Add("darksalmon", "#E9967A");
            colorMap.Add("darkseagreen", "#8FBC8F");
            colorMap.Add("darkslateblue", "#483D8B");
            colorMap.Add("darkslategray", "#2F4F4F");
            colorMap.Add("darkslategrey", "#2F4F4F");
            colorMap.Add("darkturquoise", "#00CED1");
            colorMap.Add("darkviolet", "#9400D3");
            colorMap.Add("deeppink", "#FF1493");
            colorMap.Add("deepskyblue", "#00BFFF");
            colorMap.Add("dimgray", "#696969");
            colorMap.Add("dimgrey", "#696969");
            colorMap.Add("dodgerblue", "#1E90FF");
            colorMap.Add("firebrick", "#B22222");
            colorMap.Add("floralwhite", "#FFFAF0");
            colorMap.Add("forestgreen", "#228B22");
            colorMap.Add("fuchsia", "#FF00FF");
            colorMap.Add("gainsboro", "#DCDCDC");
            colorMap.Add("ghostwhite", "#F8F8FF");
            colorMap.Add("gold", "#FFD700");
            colorMap.Add("goldenrod", "#DAA520");
            colorMap.Add("gray", "#808080");
            colorMap.Add("green", "#008000");
            colorMap.Add("greenyellow", "#ADFF2F");
            colorMap.Add("grey", "#808080");
            colorMap.Add("honeydew", "#F0FFF0");
            colorMap.Add("hotpink", "#FF69B4");
            colorMap.Add("indianred", "#CD5C5C");
            colorMap.Add("indigo", "#4B0082");
            colorMap.Add("ivory", "#FFFFF0");
            colorMap.Add("khaki", "#F0E68C");
            colorMap.Add("lavender", "#E6E6FA");
            colorMap.Add("lavenderblush", "#FFF0F5");
            colorMap.Add("lawngreen", "#7CFC00");
            colorMap.Add("lemonchiffon", "#FFFACD");
            colorMap.Add("lightblue", "#ADD8E6");
            colorMap.Add("lightcoral", "#F08080");
            colorMap.Add("lightcyan", "#E0FFFF");
            colorMap.Add("lightgoldenrodyellow", "#FAFAD2");
            colorMap.Add("lightgray", "#D3D3D3");
            colorMap.Add("lightgreen", "#90EE90");
            colorMap.Add("lightgrey", "#D3D3D3");
            colorMap.Add("lightpink", "#FFB6C1");
            colorMap.Add("lightsalmon", "#FFA07A");
            colorMap.Add("lightseagreen", "#20B2AA");
            colorMap.Add("lightskyblue", "#87CEFA");
            colorMap.Add("lightslategray", "#778899");
            colorMap.Add("lightslategrey", "#778899");
            colorMap.Add("lightsteelblue", "#B0C4DE");
            colorMap.Add("lightyellow", "#FFFFE0");
            // "lime" is #00FF00, while "green" above is #008000, so the two names give different
            // results.
            colorMap.Add("lime", "#00FF00");
            colorMap.Add("limegreen", "#32CD32");
            colorMap.Add("linen", "#FAF0E6");
            colorMap.Add("magenta", "#FF00FF");
            colorMap.Add("maroon", "#800000");
            colorMap.Add("mediumaquamarine", "#66CDAA");
            colorMap.Add("mediumblue", "#0000CD");
            colorMap.Add("mediumorchid", "#BA55D3");
            colorMap.Add("mediumpurple", "#9370DB");
            colorMap.Add("mediumseagreen", "#3CB371");
            colorMap.Add("mediumslateblue", "#7B68EE");
            colorMap.Add("mediumspringgreen", "#00FA9A");
            colorMap.Add("mediumturquoise", "#48D1CC");
            colorMap.Add("mediumvioletred", "#C71585");
            colorMap.Add("midnightblue", "#191970");
            colorMap.Add("mintcream", "#F5FFFA");
            colorMap.Add("mistyrose", "#FFE4E1");
            colorMap.Add("moccasin", "#FFE4B5");
            colorMap.Add("navajowhite", "#FFDEAD");
            colorMap.Add("navy", "#000080");
            colorMap.Add("oldlace", "#FDF5E6");
            colorMap.Add("olive", "#808000");
            colorMap.Add("olivedrab", "#6B8E23");
            colorMap.Add("orange", "#FFA500");
            colorMap.Add("orangered", "#FF4500");
            colorMap.Add("orchid", "#DA70D6");
            colorMap.Add("palegoldenrod", "#EEE8AA");
            colorMap.Add("palegreen", "#98FB98");
            colorMap.Add("paleturquoise", "#AFEEEE");
            colorMap.Add("palevioletred", "#DB7093");
            colorMap.Add("papayawhip", "#FFEFD5");
            colorMap.Add("peachpuff", "#FFDAB9");
            colorMap.Add("peru", "#CD853F");
            colorMap.Add("pink", "#FFC0CB");
            colorMap.Add("plum", "#DDA0DD");
            colorMap.Add("powderblue", "#B0E0E6");
            colorMap.Add("purple", "#800080");
            colorMap.Add("red", "#FF0000");
            colorMap.Add("rosybrown", "#BC8F8F");
            colorMap.Add("royalblue", "#4169E1");
            colorMap.Add("saddlebrown", "#8B4513");
            colorMap.Add("salmon", "#FA8072");
            colorMap.Add("sandybrown", "#F4A460");
            colorMap.Add("seagreen", "#2E8B57");
            colorMap.Add("seashell", "#FFF5EE");
            colorMap.Add("sienna", "#A0522D");
            colorMap.Add("silver", "#C0C0C0");
            colorMap.Add("skyblue", "#87CEEB");
            colorMap.Add("slateblue", "#6A5ACD");
            colorMap.Add("slategray", "#708090");
            colorMap.Add("slategrey", "#708090");
            colorMap.Add("snow", "#FFFAFA");
            colorMap.Add("springgreen", "#00FF7F");
            colorMap.Add("steelblue", "#4682B4");
            colorMap.Add("tan", "#D2B48C");
            colorMap.Add("teal", "#008080");
            colorMap.Add("thistle", "#D8BFD8");
            colorMap.Add("tomato", "#FF6347");
            colorMap.Add("turquoise", "#40E0D0");
            colorMap.Add("violet", "#EE82EE");
            colorMap.Add("wheat", "#F5DEB3");
            colorMap.Add("white", "#FFFFFF");
            colorMap.Add("whitesmoke", "#F5F5F5");
            colorMap.Add("yellow", "#FFFF00");
            colorMap.Add("yellowgreen", "#9ACD32");
        }


        /// <summary>
        /// Convert a css3 color string to a hex color.
        /// </summary>
        /// <param name="cssColor">A CSS3 3 or 6 digit hex color or a named color.
        /// Color names are case-insensitive.</param>
        /// <returns>A 7 character HTML hex color or null if the CSS3 color is invalid.</returns>
        public static string FromString(string cssColor)
        {
            // Null, empty or whitespace-only input skips all parsing and returns null.
            string result = null;
            if (!string.IsNullOrWhiteSpace(cssColor))
            {
                // Lower-casing makes color names case-insensitive. It also lets IsHexString accept
                // upper-case digits, since they are already lowered here.
                cssColor = cssColor.ToLower();
                // Any string starting with '#' is treated as hex; everything else goes to the name
                // table. For example, "Red" becomes "red" and then "#FF0000".
                if (cssColor.StartsWith("#"))
                {
                    result = ParseHex(cssColor);
                }
                else
                {
                    result = ParseColorName(cssColor);
                }

                // Upper-casing normalizes hex input: "#abc" expands to "#aabbcc" and is returned
                // as "#AABBCC".
                if (result != null)
                {
                    result = result.ToUpper();
                }
            }
            return result;
        }


        /// <summary>
        /// Parse a CSS color name.
        /// </summary>
        /// <param name="cssColor">The CSS color</param>
        /// <returns>The HTML color.</returns>
        private static string ParseColorName(string cssColor)
        {
            // Unknown names give null, and FromString passes that null through. Input is not
            // trimmed, so " red" is not found.
            string result = null;
            if (colorMap.ContainsKey(cssColor))
            {
                result = colorMap[cssColor];
            }
            return result;
        }

        /// <summary>
        /// Valid CSS3 hex digits.
        /// </summary>
        private const string hexDigits = "0123456789abcdef";

        /// <summary>
        /// Determine if this is a hex string, which only uses characters in the range
        /// grep [0-9a-f].
        /// </summary>
        /// <param name="hexString">The string to test for a hex string</param>
        /// <returns>True if this is a hex string or false </returns>
        private static bool IsHexString(string hexString)
        {
            // Every character must appear in hexDigits. An empty string passes because All is true
            // when there are no elements.
            return hexString.All(c => hexDigits.IndexOf(c) != -1);
        }

        /// <summary>
        /// Convert a css3 hex chunk to an html color chunk.
        /// </summary>
        /// <param name="cssColor">Color from css document.</param>
        /// <returns>The HTML hex color</returns>
        private static string ParseHex(string cssColor)
        {
            string result = null;
            // Tests everything after the '#'. A total length other than 7 or 4 gives null even
            // when every digit is valid, e.g. "#abcd"; a lone "#" passes the empty check but also
            // gives null on length.
            if (IsHexString(cssColor.Substring(1, cssColor.Length - 1)))
            {
                // The six-digit form is returned unchanged, still in lower case; FromString
                // upper-cases it.
                if (cssColor.Length == 7)
                {
                    result = cssColor;
                }
                else if (cssColor.Length == 4)
                {
                    // The three-digit form doubles each digit, so "#1a2" becomes "#11aa22".
                    StringBuilder builder = new StringBuilder();
                    builder.Append("#");
                    builder.Append(cssColor[1]);
                    builder.Append(cssColor[1]);
                    builder.Append(cssColor[2]);
                    builder.Append(cssColor[2]);
                    builder.Append(cssColor[3]);
                    builder.Append(cssColor[3]);
                    result = builder.ToString();
                }
            }
            return result;
        }
    }
}
