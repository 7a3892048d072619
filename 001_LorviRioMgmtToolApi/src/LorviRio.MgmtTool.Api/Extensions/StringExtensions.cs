/*
 * String helpers for splitting comma-separated lists and checking for blank strings.
 */
namespace LorviRio.MgmtTool.Api.Extensions
{
    public static class StringExtensions
    {
        public static List<string> SplitCsv(this string csvList, bool nullOrWhitespaceInputReturnsNull = false)
        {
            // Null, empty or whitespace-only input returns null when the flag is set and an empty
            // list otherwise.
            if (string.IsNullOrWhiteSpace(csvList))
            {
                return nullOrWhitespaceInputReturnsNull ? null : new List<string>();
            }

            // Removes all trailing commas, splits on commas, then trims each entry. " a, b ,,"
            // gives ["a", "b"], but "a,,b" keeps an empty middle entry and "a, ," gives ["a", ""].
            return csvList
                .TrimEnd(',')
                .Split(',')
                .AsEnumerable()
                .Select(s => s.Trim())
                .ToList();
        }

        /// <summary>
        /// Being an extension method, this can be called on a null string.
        /// </summary>
        public static bool IsNullOrWhitespace(this string s)
        {
            return string.IsNullOrWhiteSpace(s);
        }
    }
}
