namespace Tallavel.Utilities.Api
{
    /// <summary>
    ///     Supported versions of the api to send data to
    /// </summary>
    public enum ApiVersionTypes
    {
        /// <summary>
        /// Members take implicit values 0 to 2 by position, so reordering changes any stored
        /// numbers.
        /// </summary>
        V01Alpha,
        V1,
        VGeneric
    }
}
