/*
 * Serializable header description: text as a list of lines, each line a list of strings, plus font
 * family, size and colour, all kept as strings.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace MsOfficeConverter.Data
{
    [DataContract]
    public class Header
    {
        /// <summary>
        /// The outer list holds the lines, and each inner list holds the strings of one line.
        /// </summary>
        private List<List<string>> _lines;
        private string _fontFamily;
        /// <summary>
        /// Held as text rather than a number, so its unit or format passes through unparsed.
        /// </summary>
        private string _fontSize;
        private string _color;

        [DataMember(Name = "lines")]
        public List<List<string>> Lines
        {
            get { return _lines; }
            set { _lines = value; }
        }

        [DataMember(Name = "fontFamily")]
        public string FontFamily
        {
            get { return _fontFamily; }
            set { _fontFamily = value; }
        }

        [DataMember(Name = "fontSize")]
        public string FontSize
        {
            get { return _fontSize; }
            set { _fontSize = value; }
        }

        [DataMember(Name = "color")]
        public string Color
        {
            get { return _color; }
            set { _color = value; }
        }
    }
}
