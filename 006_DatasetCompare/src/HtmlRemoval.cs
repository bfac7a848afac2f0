using System.Text.RegularExpressions;

namespace DatasetCompare
{
    /// <summary>
    /// Removes HTML tags from text, e.g. "<b>Failed</b>" becomes "Failed".
    /// </summary>
    internal static class HtmlRemoval
    {
        public static string StripTagsRegex(string source)
        {
            return Regex.Replace(source, "<.*?>", string.Empty);
        }
    }
}
