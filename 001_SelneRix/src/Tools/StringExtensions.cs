/*
 * Strips every character Char.IsWhiteSpace accepts from a string, e.g. " a b\t" becomes "ab"; null
 * input throws.
 */
using System;
using System.Linq;

namespace SelneRix.Tools
{
    public static class StringExtensions
    {
        public static string RemoveWhitespace(this string input)
        {
            return new string(input.ToCharArray()
                .Where(c => !Char.IsWhiteSpace(c))
                .ToArray());
        }
    }
}
