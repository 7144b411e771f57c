namespace Tallavel.Utilities
{
    /// <summary>
    ///     Knows all the possible platforms
    /// </summary>
    public enum Platform
    {
        /// <summary>
        /// Members take implicit values 0 to 2 by position, so reordering changes any stored
        /// numbers.
        /// </summary>
        Windows,
        Linux,
        MacOSX
    }
}
