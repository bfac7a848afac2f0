/*
 * Reports whether a string contains any one of a comma-separated list of substrings.
 */
using System;

namespace QlikControl9
{
    public static class StringExtensions
    {
        public static bool ContainsAny(this string str, string valuesstr)
        {
            string[] values = valuesstr.Split(',');
            // A null or empty str returns false, while a null valuesstr fails at Split. For
            // example, "abc" with "x,bc" returns true on the second piece.
            if (!String.IsNullOrEmpty(str) && values.Length > 0)
            {
                foreach (var value in values)
                {
                    if (str.Contains(value))
                        return true;
                }
            }
            return false;
        }
    }
}
