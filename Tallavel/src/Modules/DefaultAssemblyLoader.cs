/*
 * Finds the module type inside a plugin assembly and creates it. One lazily created instance holds
 * BaseType, which starts as AgentModule and can be replaced by SetBaseType. GetAgentModuleType
 * returns the first type in the assembly that can be assigned to BaseType. The IsAgentAssembly
 * overloads test whether such a type exists. Instantiate then calls that type's (root, config)
 * constructor.
 */
using NLog;
using System;
using System.Linq;
using System.Reflection;

namespace Tallavel.Modules
{
    public class DefaultAssemblyLoader : IAssemblyLoader
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        private static DefaultAssemblyLoader _instance;

        public static DefaultAssemblyLoader Instance
        {
            get
            {
                return _instance ?? (_instance = new DefaultAssemblyLoader());
            }
        }

        private Type BaseType { get; set; }

        private DefaultAssemblyLoader()
        {
            BaseType = typeof(AgentModule);
        }

        public Type GetAgentModuleType(Assembly assembly)
        {
            // Returns null when no type matches. If several types match, the order of GetTypes
            // decides which one is used.
            return assembly.GetTypes().FirstOrDefault(BaseType.IsAssignableFrom);
        }

        public T Instantiate<T>(Assembly assembly, string root, ModuleMetaInfo config)
        {
            var type = GetAgentModuleType(assembly);

            if (IsAgentAssembly(type))
            {
                _logger.Debug("Assembly contains an assignable agent module type");
                // The two arguments must match a constructor taking (string, ModuleMetaInfo), like
                // AgentModule's.
                return (T)Activator.CreateInstance(type, root, config);
            }

            throw new InvalidOperationException("Cannot instantiate module " + config.Name);
        }

        public bool IsAgentAssembly(Assembly assembly)
        {
            return IsAgentAssembly(GetAgentModuleType(assembly));
        }

        public bool IsAgentAssembly(Type type)
        {
            return type != null && BaseType.IsAssignableFrom(type);
        }

        public Assembly Load(string path)
        {
            return Assembly.LoadFrom(path);
        }

        /// <summary>
        /// The instance is shared, so a new base type applies to every later lookup.
        /// </summary>
        public void SetBaseType(Type type)
        {
            BaseType = type;
        }
    }
}
