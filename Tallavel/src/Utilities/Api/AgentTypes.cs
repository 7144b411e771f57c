namespace Tallavel.Utilities.Api
{
    /// <summary>
    ///     Supported agent api calls
    /// </summary>
    public enum AgentTypes
    {
        /// <summary>
        /// Members take implicit values 0 to 3 by position, so reordering changes any stored
        /// numbers.
        /// </summary>
        Configuration,
        Event,
        Heartbeat,
        Register
    }
}
