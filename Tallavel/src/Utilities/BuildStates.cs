// ReSharper disable once CheckNamespace

namespace Tallavel.Utilities
{
    /// <summary>
    /// Build configuration; the numeric values are fixed at 0 and 1.
    /// </summary>
    public enum BuildStates
    {
        Debug = 0,
        Release = 1
    }
}
