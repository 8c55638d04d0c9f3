using System.Text;

namespace Landedex
{
    public static class StringExtensions
    {
        /// <summary>
        /// Lower-case letters and digits, with each run of other characters made one hyphen:
        /// "Ann Lee's Web" gives "ann-lee-s-web".
        /// </summary>
        public static string GenerateSlug(this string value)
        {
            var slug = new StringBuilder();
            foreach (var c in (value ?? "").ToLowerInvariant())
            {
                if (char.IsAsciiLetterOrDigit(c))
                    slug.Append(c);
                else if (slug.Length > 0 && slug[slug.Length - 1] != '-')
                    slug.Append('-');
            }
            return slug.ToString().Trim('-');
        }
    }
}
