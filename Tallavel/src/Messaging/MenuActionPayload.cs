namespace Tallavel.Messaging
{
    /// <summary>
    /// The payload of an AddMenuItem <see cref="PipeMessage"/>: what the menu item runs and what it says.
    /// </summary>
    public class MenuActionPayload<T1, T2>
    {
        public MenuActionPayload(T1 actionCommand, T2 actionMessage)
        {
            ActionCommand = actionCommand;
            ActionMessage = actionMessage;
        }

        public T1 ActionCommand { get; set; }

        public T2 ActionMessage { get; set; }
    }
}
