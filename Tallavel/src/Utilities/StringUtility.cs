namespace Tallavel.Utilities
{
    public static class StringUtility
    {
        private const char BOM = '\uFEFF';

        /// <summary>
        /// Removes the byte order marks that lead <paramref name="value"/> and, when
        /// <paramref name="trimWhiteSpace"/> is set, the white space around it.
        /// </summary>
        public static string TrimBom(string value, bool trimWhiteSpace)
        {
            if (value == null)
            {
                return null;
            }

            value = value.TrimStart(BOM);
            return trimWhiteSpace ? value.Trim() : value;
        }
    }
}
