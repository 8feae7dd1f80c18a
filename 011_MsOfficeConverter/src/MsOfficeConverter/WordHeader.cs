/*
 * Holds the rows and font settings for the table that ApplyWordHeader inserts at the top of a Word
 * document, converting them from a Header object that gives size and color as strings. The
 * constructor hands all setup to Copy, which can also be called later to load a different Header.
 */
using MsOfficeConverter.Data;
using MsOfficeConverter.Interfaces;
using MsOfficeConverter.Logging;
using System;
using System.Drawing;
using System.Text.RegularExpressions;
using Word = Microsoft.Office.Interop.Word;

namespace MsOfficeConverter
{
    public class WordHeader
    {
        // Компонуется из содержимого: тег file/header

        // Строки заголовка. Пример: {"Год выпуска;1994-", "Код по ОКСО;04.80.00.0000.02"}
        private System.Collections.Generic.List<System.Collections.Generic.List<string>> _fLines = null;
        // Семейство шрифта
        private string _fFontFamily = null;
        // Размер шрифта (17pt)
        private float _fFontSize = 0;
        // Цвет шрифта
        private Color _fFontColor = new Color();

        public WordHeader(Header hdr)
        {
            Copy(hdr);
        }

        public System.Collections.Generic.List<System.Collections.Generic.List<string>> Lines
        {
            get { return _fLines; }
            set { _fLines = value; }
        }

        public string FontFamily
        {
            get { return _fFontFamily; }
            set { _fFontFamily = value; }
        }

        public float FontSize
        {
            get { return _fFontSize; }
            set { _fFontSize = value; }
        }

        public Color FontColor
        {
            get { return _fFontColor; }
            set { _fFontColor = value; }
        }

        public void Copy(Header hdr)
        {
            // A null Header resets everything: no lines, no font family, size 0 (so
            // ApplyWordHeader keeps Word's size) and opaque black.
            if (hdr == null)
            {
                Lines = null;
                FontFamily = null;
                FontSize = 0;
                FontColor = global::System.Drawing.Color.FromArgb(0xff, 0, 0, 0);
                return;
            }

            Lines = hdr.Lines;
            FontFamily = hdr.FontFamily;

            // FontSize comes from the first regex match, converted with the current culture's
            // number format; without a match the previous value stays, which is 0 after
            // construction. A null hdr.FontSize makes Regex.Match throw ArgumentNullException.
            Match match = Regex.Match(hdr.FontSize, global::A.MD.B(34628));
            if (match.Success)
            {
                FontSize = Convert.ToSingle(match.Value);
            }

            if (string.IsNullOrEmpty(hdr.Color))
            {
                FontColor = global::System.Drawing.Color.FromArgb(0xff, 0, 0, 0);
            }
            else if (hdr.Color.StartsWith(global::A.MD.B(13958), StringComparison.Ordinal))
            {
                // Strings starting with the checked prefix are parsed by ColorTranslator.FromHtml,
                // which throws on values it cannot read.
                FontColor = System.Drawing.ColorTranslator.FromHtml(hdr.Color);
            }
            else
            {
                // Any other value is read as hexadecimal, so it must be valid hex or Convert
                // throws FormatException.
                uint iColor = Convert.ToUInt32(hdr.Color, 16);
                // Bits 16–23 give red, 8–15 green and 0–7 blue, with alpha forced to 255; e.g.
                // "FF8000" gives R 255, G 128, B 0. ApplyWordHeader later repacks these in
                // blue-green-red order.
                FontColor = global::System.Drawing.Color.FromArgb(0xff, (byte)((iColor >> 16) & 0xff), (byte)((iColor >> 8) & 0xff), (byte)(iColor  & 0xff));
            }
        }
    }
}
