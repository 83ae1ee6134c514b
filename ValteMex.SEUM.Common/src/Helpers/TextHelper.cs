using System;
using System.Text.RegularExpressions;
using System.Net;

namespace ValteMex.SEUM.Common.Helpers
{
    /// <summary>
    /// Text positions in editable elements. A position counts characters of the plain text, with
    /// a new line as one character and HTML tags not counted.
    /// </summary>
    public static class TextHelper
    {
        private static readonly Regex tagRegex = new Regex("<[^>]*>");

        /// <summary>
        /// The text of an HTML fragment: tags left out, entities decoded.
        /// </summary>
        public static string GetCleanTextFromHtml(string html)
        {
            return WebUtility.HtmlDecode(tagRegex.Replace(html, string.Empty));
        }

        /// <summary>
        /// Inserts the character at the position (clamped to the text). With
        /// specialHandlingNewLine the text's CRLF line ends count as one character and are kept.
        /// </summary>
        public static string WriteCharToString(string text, int position, char c, bool specialHandlingNewLine)
        {
            string value = specialHandlingNewLine ? text.Replace("\r\n", "\n") : text;
            position = Math.Max(0, Math.Min(position, value.Length));
            value = value.Insert(position, c.ToString());
            return specialHandlingNewLine ? value.Replace("\n", "\r\n") : value;
        }

        /// <summary>
        /// Maps a position in the plain text to the index in the HTML where that character stands,
        /// skipping tags and counting an entity as one character.
        /// </summary>
        public static int GetInputPositionWithHTMLTags(string html, int position)
        {
            int index = 0;
            int count = 0;
            while (index < html.Length)
            {
                if (html[index] == '<')
                {
                    int end = html.IndexOf('>', index);
                    index = end < 0 ? html.Length : end + 1;
                    continue;
                }
                if (count == position)
                {
                    return index;
                }
                if (html[index] == '&')
                {
                    int end = html.IndexOf(';', index);
                    index = end < 0 ? index + 1 : end + 1;
                }
                else
                {
                    index++;
                }
                count++;
            }
            return html.Length;
        }

        /// <summary>
        /// Removes textToDelete when it stands at the position; otherwise the text is unchanged.
        /// With multiline the text's CRLF line ends count as one character and are kept.
        /// </summary>
        public static string DeleteTextOnPosition(string text, string textToDelete, int position, bool multiline)
        {
            string value = multiline ? text.Replace("\r\n", "\n") : text;
            if (position >= 0 && position <= value.Length && string.CompareOrdinal(value, position, textToDelete, 0, textToDelete.Length) == 0)
            {
                value = value.Remove(position, Math.Min(textToDelete.Length, value.Length - position));
            }
            return multiline ? value.Replace("\n", "\r\n") : value;
        }
    }
}
