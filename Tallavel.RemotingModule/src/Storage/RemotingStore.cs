/*
 * Holds remoting settings in a SimpleStore section under one key, reached through a lazily created
 * shared instance; the download URL is read from that section's dictionary and written back
 * through Set.
 */
using System.Collections.Generic;
using Tallavel.Storage;

namespace Tallavel.RemotingModule.Storage
{
    public class RemotingStore : SimpleStore
    {
        private static readonly string _key = "remoting_module";
        private static RemotingStore _instance;
        public static RemotingStore Instance
        {
            get
            {
                // Creates the instance on first access unless the setter has already assigned one.
                if (_instance == null)
                {
                    _instance = new RemotingStore();
                }
                return _instance;
            }
            set
            {
                _instance = value;
            }
        }

        public string DownloadUrl
        {
            get
            {
                // On a read with no stored value, writes the default URL into the section so later
                // reads return it.
                if (!((IDictionary<string, object>)this.Get(_key)).ContainsKey("download_url"))
                {
                    ((IDictionary<string, object>)this.Get(_key))["download_url"] = "https://download.example/ResolveAgent/current/AgentShell.msi";
                }
                return (string)((IDictionary<string, object>)this.Get(_key))["download_url"];
            }
            set
            {
                this.Set(_key, "download_url", value);
            }
        }

        public RemotingStore() : this(null) { }
        public RemotingStore(string path) : base(path) { }
    }
}
