using System.Text.RegularExpressions;

namespace DaldeVia
{
    public static class Strings
    {
        /// <summary>
        /// Replaces every occurrence of Find, ignoring case. Find and Replacement are taken
        /// literally. Example: ("A,ou=B", ",OU=", "|") gives "A|B".
        /// </summary>
        static public string ReplaceInsensitive(string Text, string Find, string Replacement)
        {
            return Regex.Replace(Text, Regex.Escape(Find), Replacement.Replace("$", "$$"), RegexOptions.IgnoreCase);
        }
    }
}
