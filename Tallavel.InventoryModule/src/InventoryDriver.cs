/*
 * Declares an agent module at priority 100 that only forwards its constructor arguments to its
 * base.
 */
namespace Tallavel.InventoryModule
{
    using Modules;

    [ModulePriority(100)]
    public class InventoryDriver : AgentModule
    {
        public InventoryDriver(string path, ModuleMetaInfo config) : base(path, config)
        {
        }
    }
}
