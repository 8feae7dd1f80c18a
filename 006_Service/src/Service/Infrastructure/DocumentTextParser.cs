/*
 * A hand-written scanner that takes the page entries out of a JSON document-text reply without
 * building an object model. All helpers share one character array and advance a single index
 * passed by reference. At the top level only the keys data, pages and error are accepted. The
 * pages array is cut into raw substrings, one per page object, by counting braces outside quoted
 * strings, and an error key raises an exception carrying its string value. For a single page, the
 * first page's number value is then rewritten, after a second scan over that page's own text finds
 * it.
 */
using CommonCode;
using System.Collections.Generic;
using System.Globalization;

namespace Service.Infrastructure
{
    public class DocumentTextParser
    {
        /// <summary>
        /// Structural characters that MoveToNextToken recognises. None means either the end of the
        /// input or any other character.
        /// </summary>
        private enum JsonToken
        {
            None = 0,
            OpenCurlyBracket,
            ClosedCurlyBracket,
            OpenSquareBracket,
            CloseSquareBracket,
            Comma,
            Colon,
            Quote,
        }

        /// <summary>
        /// Returns null for null input and for any parse failure. It also returns null when the
        /// object closes without a pages key. The success flag stays local, so a caller sees
        /// failure only as null.
        /// </summary>
        public static List<string> ParseDocument(string json)
        {
            bool success = true;
            if (json == null)
            {
                return null;
            }

            int index = 0;
            return ParseDocumentText(json.ToCharArray(), ref index, ref success);
        }

        public static List<string> ParseSinglePageDocument(string json, int newPageNumber)
        {
            bool success = true;
            if (json == null)
            {
                return null;
            }
            int index = 0;
            List<string> pages = ParseDocumentText(json.ToCharArray(), ref index, ref success);
            // Only the first page is renumbered, and a null or empty result is returned unchanged.
            // ReplacePageNumber throws when that page does not begin with a number key.
            if (pages != null && pages.Count > 0)
            {
                pages[0] = ReplacePageNumber(pages[0], newPageNumber);
            }
            return pages;
        }

        /// <summary>
        /// Parses the json returned from Core.Document.DocumentService.GetText or Core.Document.DocumentService.GetPages (unwrapped from the 'data' key)
        /// </summary>
        /// <param name="json">JSON that contains a pages array of page text and the total number of pages.</param>
        /// <param name="index">Index within the JSON that is currently being parsed.</param>
        /// <param name="success">Whether the parse was successful.</param>
        /// <returns>Pages within the document.</returns>
        private static List<string> ParseDocumentText(char[] json, ref int index, ref bool success)
        {
            // pages stays null until a pages key is read, so an object without one returns null.
            List<string> pages = null;
            // Consumes the opening brace of the top-level object.
            MoveToNextToken(json, ref index);
            bool parsing = false;
            while (!parsing)
            {
                JsonToken token = Peek(json, index);
                if (token == JsonToken.None)
                {
                    success = false;
                    return null;
                }
                else if (token == JsonToken.Comma)
                {
                    MoveToNextToken(json, ref index);
                }
                else if (token == JsonToken.ClosedCurlyBracket)
                {
                    MoveToNextToken(json, ref index);
                    return pages;
                }
                else
                {
                    string propName = ParseString(json, ref index);
                    // Any key other than these three ends the parse with null, so extra top-level
                    // properties are not allowed.
                    if (propName != "data" && propName != "pages" && propName != "error")
                    {
                        success = false;
                        return null;
                    }

                    token = MoveToNextToken(json, ref index);
                    if (token != JsonToken.Colon)
                    {
                        success = false;
                        return null;
                    }

                    if (propName == "pages")
                    {
                        pages = ParsePages(json, ref index, ref success);
                        if (!success)
                        {
                            success = false;
                            return null;
                        }
                    }
                    else if (propName == "error")
                    {
                        // The error value must be a JSON string. Its raw text, escapes included,
                        // becomes the exception message.
                        string errorObj = ParseString(json, ref index);
                        if (!success)
                        {
                            success = false;
                            return null;
                        }
                        throw new System.Exception(errorObj);
                    }
                    else if (propName == "data")
                    {
                        // Consumes the token after "data:", normally the opening brace of the
                        // nested object. Its keys are then read by this same loop, and its closing
                        // brace returns. For example, {"data":{"pages":[...]}} returns at the
                        // inner '}'.
                        MoveToNextToken(json, ref index);
                    }
                }
            }
            return pages;
        }

        /// <summary>
        /// Parses the json for the page data within the data element
        /// </summary>
        /// <param name="json">JSON that contains the page texts for a document that has been parsed already</param>
        /// <param name="index">Index within the JSON that is currently being parsed.</param>
        /// <param name="success">Whether the parse was successful.</param>
        /// <returns>Page strings for each page within the document.</returns>
        private static List<string> ParsePages(char[] json, ref int index, ref bool success)
        {
            List<string> pages = new List<string>();
            // Consumes the '[' that opens the array.
            MoveToNextToken(json, ref index);
            bool parsing = false;
            while (!parsing)
            {
                JsonToken token = Peek(json, index);
                if (token == JsonToken.None)
                {
                    success = false;
                    return null;
                }
                if (token == JsonToken.Comma)
                {
                    MoveToNextToken(json, ref index);
                }
                else if (token == JsonToken.CloseSquareBracket)
                {
                    MoveToNextToken(json, ref index);
                    break;
                }
                else
                {
                    // Every element that is not a comma or ']' is read as one page object.
                    string page = ParsePage(json, ref index, ref success);
                    if (!success)
                    {
                        return null;
                    }
                    pages.Add(page);
                }
            }
            return pages;
        }

        /// <summary>
        /// Parses an entire page of JSON
        /// </summary>
        /// <param name="json">JSON that contains a page</param>
        /// <param name="index">Index within the JSON that is currently being parsed.</param>
        /// <param name="success">Whether the parse was successful.</param>
        /// <returns>JSON page string</returns>
        private static string ParsePage(char[] json, ref int index, ref bool success)
        {
            string returnStr = string.Empty;
            // The substring starts where the index stands, so any whitespace before the page's
            // opening brace stays in the returned text.
            int beginingIndex = index;
            int endIndex = index;

            // Counts the nesting depth of braces outside quotes. The first '{' brings the count to
            // 1, and a '}' at depth 1 ends the page. For {"a":{"b":1}}, the count goes 1, 2, back
            // to 1, and the page ends at the last brace.
            int curlyBracesCount = 0;
            bool inQuotes = false;

            bool parsing = false;
            while (!parsing)
            {
                if (index == json.Length)
                {
                    break;
                }

                // Braces inside quoted strings are ignored so that text containing '{' or '}' does
                // not end the page early.
                if (json[index] == '}' && inQuotes == false)
                {
                    if (curlyBracesCount > 1)
                    {
                        curlyBracesCount--;
                    }
                    else
                    {
                        endIndex = index;
                        index++;
                        parsing = true;
                        break;
                    }
                }
                else if (json[index] == '{' && inQuotes == false)
                {
                    curlyBracesCount++;
                }
                else if (json[index] == '\\' && inQuotes && index + 1 < json.Length)
                {
                    index++;
                }
                else if (json[index] == '"')
                {
                    inQuotes = !inQuotes;
                }

                index++;
            }

            // If the text ends before the closing brace, an empty string is returned and success
            // is left unchanged. In ParsePages, the next Peek then finds no token and the whole
            // parse fails.
            if (parsing)
            {
                returnStr = new string(json, beginingIndex, endIndex - beginingIndex + 1);
            }
            return returnStr;
        }

        private static string ParseString(char[] json, ref int index)
        {
            SkipWhitespace(json, ref index);
            // Expects the index, after whitespace, to be on the opening quote. That character is
            // skipped without being checked.
            index++;   // past quote
            int beginingIndex = index;
            int endIndex = index;
            bool parsing = false;
            while (!parsing)
            {
                if (index == json.Length)
                {
                    break;
                }

                if (json[index] == '\\' && index + 1 < json.Length)
                {
                    index++;
                }
                else if (json[index] == '"')
                {
                    // Escapes are kept as written, not decoded. For an empty string "", endIndex
                    // is one less than beginingIndex, which gives a length of 0.
                    endIndex = index - 1;
                    index++;   // pas quote
                    parsing = true;
                    break;
                }
                index++;
            }

            // An unterminated string gives an empty result.
            string str = string.Empty;
            if (parsing)
            {
                str = new string(json, beginingIndex, endIndex - beginingIndex + 1);
            }
            return str;
        }

        private static double ParseNumber(char[] json, ref int index)
        {
            SkipWhitespace(json, ref index);
            int i = index;
            while (i < json.Length)
            {
                // Accepts any run of signs, digits, dots and exponent letters, without checking
                // their order.
                if ((json[i] == '+' || json[i] == '-') || (json[i] == '0' || json[i] == '1'
                     || json[i] == '2' || json[i] == '3' || json[i] == '4' || json[i] == '5'
                     || json[i] == '6' || json[i] == '7' || json[i] == '8' || json[i] == '9')
                     || (json[i] == '.' || json[i] == 'E' || json[i] == 'e'))
                {
                    i++;
                    continue;
                }
                break;
            }
            int charLength = i - index;
            double num;
            // Text that does not parse, such as a lone "-" or nothing at all, gives 0. The index
            // still moves past every scanned character, which is all that FindPageNumber needs.
            if (!double.TryParse(new string(json, index, charLength), NumberStyles.Any, CultureInfo.InvariantCulture, out num))
            {
                num = 0;
            }
            index = i;
            return num;
        }

        private static JsonToken Peek(char[] json, int index)
        {
            // Works on a copy of the index, so it reads the next token without consuming it.
            int copyIndex = index;
            return MoveToNextToken(json, ref copyIndex);
        }

        private static JsonToken MoveToNextToken(char[] json, ref int index)
        {
            SkipWhitespace(json, ref index);
            if (index == json.Length)
            {
                return JsonToken.None;
            }

            char ch = json[index]; index++;
            switch (ch)
            {
                case '{':
                    return JsonToken.OpenCurlyBracket;
                case '}':
                    return JsonToken.ClosedCurlyBracket;
                case '[':
                    return JsonToken.OpenSquareBracket;
                case ']':
                    return JsonToken.CloseSquareBracket;
                case ',':
                    return JsonToken.Comma;
                case '"':
                    return JsonToken.Quote;
                case ':':
                    return JsonToken.Colon;
                default:
                    // A character that is not structural is put back, so the caller can read it as
                    // a string or a number.
                    index--;
                    return JsonToken.None;
            }
        }

        private static void SkipWhitespace(char[] json, ref int index)
        {
            while (index < json.Length)
            {
                // Only space, tab, newline and carriage return count as whitespace.
                if (!(json[index] == ' ' || json[index] == '\t' || json[index] == '\n' || json[index] == '\r'))
                {
                    break;
                }
                index++;
            }
        }

        private static string ReplacePageNumber(string jsonPageText, int newPageNumber)
        {
            int pageNumberOffset = 0;
            int pageNumberCount = 0;
            string updatedPageText = string.Empty;
            if (FindPageNumber(jsonPageText, ref pageNumberOffset, ref pageNumberCount))
            {
                // Removes the old digits and inserts the new number at the same offset. For
                // example, in {"number": 12, ...} with offset at '1', count 2 and new number 3,
                // the result is {"number": 3, ...}.
                updatedPageText = jsonPageText.Remove(pageNumberOffset, pageNumberCount);
                updatedPageText = updatedPageText.Insert(pageNumberOffset, newPageNumber.ToString());
            }
            else
            {
                throw new System.Exception("Could not find number to replace in page text for page " + newPageNumber);
            }

            return updatedPageText;
        }
        /// <summary>
        /// Finds the page number within the JSON so that it can be replaced afterwards
        /// </summary>
        /// <param name="jsonPageText">JSON string from which to find the page number</param>
        /// <param name="startOffset">Offset into the string where the page number is located</param>
        /// <param name="count">Character length of the page number</param>
        /// <returns></returns>
        private static bool FindPageNumber(string jsonPageText, ref int startOffset, ref int count)
        {
            int index = 0;
            bool success = true;
            char[] json = jsonPageText.ToCharArray();

            // Consumes the page's opening brace.
            MoveToNextToken(json, ref index);
            bool parsing = false;
            while (!parsing)
            {
                JsonToken token = Peek(json, index);
                if (token == JsonToken.None)
                {
                    success = false;
                    return success;
                }
                else if (token == JsonToken.Comma)
                {
                    MoveToNextToken(json, ref index);
                    continue;
                }
                else if (token == JsonToken.ClosedCurlyBracket)
                {
                    MoveToNextToken(json, ref index);
                    return success;
                }

                string propName = ParseString(json, ref index);
                // Only a page whose first key is "number" is accepted. Any other first key fails,
                // even if number appears later.
                if (propName != "number")
                {
                    success = false;
                    return success;
                }

                token = MoveToNextToken(json, ref index);
                if (token != JsonToken.Colon)
                {
                    success = false;

                    return success;
                }

                // The offset is taken after skipping whitespace, so the span covers only the
                // number's characters, sign included: "-12" gives a count of 3.
                SkipWhitespace(json, ref index);
                startOffset = index;
                ParseNumber(json, ref index);
                count = (index - startOffset);
                parsing = true;
            }

            return success;
        }
    }
}
