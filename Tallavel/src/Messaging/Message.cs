namespace Tallavel.Messaging
{
    /// <summary>
    /// One console command on its way through <see cref="Messenger"/>: the parsed options in, the answer out.
    /// </summary>
    public class Message
    {
        /// <summary>
        /// The endpoint's options object filled from the command's arguments; null when no arguments were given.
        /// </summary>
        public object Parameters { get; set; }

        /// <summary>
        /// The answer, set or appended to by the endpoint's handler.
        /// </summary>
        public string Output { get; set; }
    }
}
