/*
 * Contract for loading an assembly from a path, testing it with IsAgentAssembly, and creating a T
 * from it with module metadata.
 */
using System;
using System.Reflection;

namespace Tallavel.Modules
{
    public interface IAssemblyLoader
    {
        void SetBaseType(Type type);
        T Instantiate<T>(Assembly assembly, string root, ModuleMetaInfo config);
        bool IsAgentAssembly(Assembly assembly);
        Assembly Load(string path);
    }
}
