/*
 * Indents every line of a string by a number of spaces, four by default.
 */
using System;

namespace AirfoilServer.ApplicationSupport.PList
{
    public class Utilities
    {
        private static string GetSpaces(int chars)
        {
            string str = string.Empty;
            for (int i = 0; i < chars; i++)
            {
                str += ' ';
            }
            return str;
        }

        public static string IndentAllLines(string lines)
        {
            return IndentAllLines(lines, 4);
        }

        public static string IndentAllLines(string lines, int chars)
        {
            string str = GetSpaces(chars);
            // Example with two spaces and NL as the newline: "aNLbNL" becomes "  aNL  bNL  ", and
            // TrimEnd then drops the dangling spaces after the last newline, along with any
            // trailing spaces of the text itself.
            str += lines.Replace(Environment.NewLine, Environment.NewLine + GetSpaces(chars));
            return str.TrimEnd(' ');
        }
    }
}
