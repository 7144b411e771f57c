using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Tallavel.Modules
{
    /// <summary>
    /// Binder class to allow loading agent/server classes into Email Alerts and Agent <= 1.15.8
    /// </summary>
    public class ModuleSerializationBinder : SerializationBinder
    {
        private static ModuleSerializationBinder _instance;
        public static ModuleSerializationBinder Instance => _instance ?? (_instance = new ModuleSerializationBinder());
        private readonly IDictionary<string, Type> _types;

        /// <summary>
        /// ctor
        /// </summary>
        private ModuleSerializationBinder()
        {
            _types = new Dictionary<string, Type>();
        }


        /// <summary>
        /// Method for casting a to serialized object to a specified type
        /// </summary>
        /// <param name="assemblyName"></param>
        /// <param name="typeName"></param>
        /// <returns></returns>
        public override Type BindToType(string assemblyName, string typeName)
        {
            // A registered type name takes precedence. Otherwise the name is resolved as
            // "typeName, assemblyName", and Type.GetType returns null when nothing matches.
            if (!_types.ContainsKey(typeName))
            {
                return Type.GetType($"{typeName}, {assemblyName}");
            }
            else
            {
                return _types[typeName];
            }
        }
    }
}
