using System;

namespace Tallavel.Messaging
{
    /// <summary>
    /// A console command: its first word, the <see cref="CommandOptions"/> type its arguments are
    /// parsed into, and the handler that answers it.
    /// </summary>
    public class MessengerEndpoint
    {
        public MessengerEndpoint(string name, Type optionsType, Action<Message> handler)
        {
            Name = name;
            OptionsType = optionsType;
            Handler = handler;
        }

        public string Name { get; }

        public Type OptionsType { get; }

        public Action<Message> Handler { get; }
    }
}
