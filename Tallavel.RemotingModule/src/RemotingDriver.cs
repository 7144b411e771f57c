/*
 * Declares an agent module with priority 0.0 whose constructor forwards its path and metadata to
 * the AgentModule base.
 */
using NLog;
using Tallavel.Modules;
using Tallavel.RemotingModule.Storage;

namespace Tallavel.RemotingModule
{
    [ModulePriority(0.0f)]
    public class RemotingDriver : AgentModule
    {
        public RemotingDriver(string path, ModuleMetaInfo config) : base(path, config)
        {
        }
    }
}
